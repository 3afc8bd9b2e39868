/*
 * Downloads Mobile Worker tags that belong to tag groups configured as dimension types and stages
 * each one as a DimensionModel in Uni's import data for the tag-as-dimension import handler. The
 * run stops early if the year check fails or no tag group is configured. The download window
 * starts at the previous LastChange and ends at the newest ModifyDate across all tags. Each group
 * is paged in blocks of 500, and previously failed tag IDs are fetched one by one. Tags whose
 * dimension Uni has already downloaded or uploaded since the tag's ModifyDate are skipped, and the
 * end of the window is returned as the next LastChange.
 */
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni;
using Fennotor.Import;
using Fennotor.Import.Data;
using Fennotor.Import.MWW;
using Fennotor.Import.MWW.Model;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.Services;
using Fennotor.Utils.Caching;
using MWIntegration.Model;
using MWIntegrationClient;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace Fennotor.Sync.MWW
{
    /// <summary>
    /// This handler downloads tags from Mobile Worker and stages them for import as dimensions.
    /// </summary>
    public class MWWTagToDimensionDownloadSyncHandler : MWSyncCommonHandler
    {
        /// <summary>
        /// Both are set once in the constructor; the service supplies per-dimension download and
        /// upload timestamps that are used to skip tags already synced.
        /// </summary>
        private readonly IUniConnectionInfo _uniConnectionInfo;
        private readonly RecordSyncInfoService _recordSyncInfoService;
        public override int Type
        {
            get { return (int)RegistryTypes.MWWDimensionAsTagDownload; }
        }

        public MWWTagToDimensionDownloadSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "DownloadDimensionAsTagRegistriesSync";
            DisplayName = "Dimensjon som etikett - Nedlasting";
            Description = DisplayName;
            // The explicit cast throws InvalidCastException if the manager is not an
            // MWWSyncManager.
            this._uniConnectionInfo = ((MWWSyncManager)syncManager).UniConnectionInfo;
            _recordSyncInfoService = new RecordSyncInfoService(_uniConnectionInfo);
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            MWWSyncManager sm = (MWWSyncManager)SyncManager;
            SyncHandlerStatus status = SyncHandlerStatus.OK;
            string statusDesc = "Status description";
            List<SyncRecordResult> result = new List<SyncRecordResult>();

            // With no earlier LastChange the window starts now, so the first run only finds tags
            // modified after now or that have no TagExtId.
            DateTimeOffset fromDt = args.LastChange != null
                ? args.LastChange.Value
                : DateTimeOffset.UtcNow;

            // toDt begins equal to fromDt, so any path that never moves it returns an unchanged
            // LastChange and the same window is read again next run.
            DateTimeOffset toDt = fromDt;

            bool skip = false;

            List<DownloadTagGroupItem> tagGroups = new List<DownloadTagGroupItem>();

            // A failed year check does not return at once; the tag group list is still built, and
            // if it is empty its message replaces the year-check text.
            SystemHelpLib lib = new SystemHelpLib(SyncManager.Connection);
            string res = lib.CheckYearEndingAndCompleting();

            if (res.Trim() != "OK")
            {
                skip = true;
                statusDesc = "Handler har stoppet! Grunnet: " + res;
            }


            tagGroups = GetTagGroupsDownloadItemsAsDimensionsList(sm);


            if (tagGroups.Count == 0)
            {
                skip = true;
                statusDesc = "Handler ikke aktivert!";
            }

            if (skip)
            {
                OnMessage(statusDesc, MSLogType.Info);

                // Skipping returns Failed with LastChange set to fromDt, so the download window
                // does not advance.
                var res2 = new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.Failed,
                    StatusDescription = statusDesc,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = fromDt.LocalDateTime
                };

                return res2;
            }

            try
            {
                OnMessage(DisplayName + " fra " + fromDt.LocalDateTime.ToString("yyyy/MM/dd HH:mm:ss.fff"), MSLogType.Info);

                MWClient client = sm.integrationClient;

                List<TagModel> tagList = new List<TagModel>();

                //get max date
                var maxResult = client.GET<List<TagModel>>(OQuery.From("tags").OrderbyDesc("ModifyDate").Take(1).ToString());

                // The newest tag by ModifyDate, with no group filter, becomes the end of the
                // window and the next LastChange; a tag changed after this query has a later
                // ModifyDate and falls into the next run.
                if (maxResult.Success)
                {
                    List<TagModel> maxData = maxResult.Data!;

                    if (maxData != null && maxData.Count > 0)
                    {
                        DateTimeOffset? maxModifyDate = maxData.Max(t => t.ModifyDate);
                        toDt = maxModifyDate!.Value;
                    }
                    else
                    {
                        // With no tags in Mobile Worker at all, the window end becomes the current
                        // time.
                        toDt = DateTimeOffset.UtcNow;
                    }

                    bool softFailed = false;
                    int takeCount = 0;
                    string filterTagGroup = "";

                    foreach (var tagGroup in tagGroups)
                    {
                        // A positive TagGroupId filters by id; otherwise the ext id built in
                        // GetTagGroupsDownloadItemsAsDimensionsList is used as a quoted string.
                        if (tagGroup.TagGroupId > 0)
                        {
                            filterTagGroup = " TagGroupId eq " + tagGroup.TagGroupId;
                        }
                        else
                        {
                            filterTagGroup = $" TagGroupExtId eq '{tagGroup.TagGroupExtId}'";
                        }

                        softFailed = false;
                        takeCount = 0;
                        // Selects tags changed after fromDt, which is bound through Let as
                        // $modifyDate, or tags that have no TagExtId yet.
                        string filterLamda = $"item => (item.ModifyDate > $modifyDate or item.TagExtId eq null) and {filterTagGroup}";

                        // Pages of 500 ordered by TagId descending, with Skip equal to takeCount
                        // times 500, so the third request skips 1000. Paging ends on a short page,
                        // on a failed request, or after 500 pages, which sets softFailed without
                        // changing the status.
                        while (!softFailed)
                        {
                            var tagsResult = client.GET<List<TagModel>>(OQuery.From("tags")
                                .Let("modifyDate", fromDt.UtcDateTime)
                                .Where(filterLamda)
                                .OrderbyDesc("TagId")
                                .Skip(takeCount * 500)
                                .Take(500)
                                .ToString());

                            // A failed page marks the run Failed and pulls toDt back to fromDt,
                            // but break leaves only this group's loop, so later groups are still
                            // fetched and the tags gathered so far are still staged.
                            if (!tagsResult.Success)
                            {
                                OnMessage("Failed download tags by modify date. Error: " + tagsResult.Message, MSLogType.ApplicationError);
                                toDt = fromDt;
                                status = SyncHandlerStatus.Failed;
                                statusDesc = tagsResult.Message;
                                break;
                            }

                            // A successful reply with null Data does not end the loop; the next
                            // page is requested.
                            if (tagsResult.Success && tagsResult.Data != null)
                            {
                                tagsResult.Data.ForEach(t => { tagList.Add(t); });

                                if (tagsResult.Data.Count < 500)
                                {
                                    break;
                                }
                            }

                            takeCount++;

                            if (takeCount >= 500)
                            {
                                softFailed = true;
                                break;
                            }
                        }
                    }


                    //Download all failed entries
                    int failId = 0;

                    // IncludeIDs are previously failed records. Each numeric ID not already in
                    // tagList is fetched by TagId alone, whatever its group or date; non-numeric
                    // IDs are skipped, and a failed fetch is only logged.
                    if (args.IncludeIDs.Count > 0)
                    {
                        foreach (SyncFailedRecord entry in args.IncludeIDs)
                        {
                            if (int.TryParse(entry.ID.ToString(), out failId))
                            {
                                if (!tagList.Where(t => t.TagId == failId).Any())
                                {
                                    var failedTagsResult = client.GET<List<TagModel>>(OQuery.From("tags").Let("failId", failId).Where("item => item.TagId eq $failId").ToString());
                                    if (!failedTagsResult.Success)
                                    {
                                        OnMessage("Failed download tag by tagId. Error: " + failedTagsResult.Message, MSLogType.ApplicationError);
                                    }

                                    if (failedTagsResult.Success && failedTagsResult.Data != null)
                                    {
                                        failedTagsResult.Data.ForEach(t => { tagList.Add(t); });
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // If the max-date query fails, no tags are requested, so tagList stays empty
                    // and toDt stays at fromDt.
                    status = SyncHandlerStatus.Failed;
                    statusDesc = maxResult.Message;
                }

                if (tagList.Count > 0)
                {
                    OnMessage("Nedlasting dimensjon som etikett registre startet.", MSLogType.Info);

                    tagList = tagList.OrderByDescending(t => t.TagId).ToList();


                    // One ImportDataItem is shared by all tags; Description and ExternalID are set
                    // again for each tag before AddToImportData.
                    ImportDataItem iDataItem = new ImportDataItem();
                    iDataItem.Connection = sm.Connection;
                    iDataItem.Import_SourceRef = sm.ImportSourceRef;
                    iDataItem.ImportAgentRef = Global.Constants.MobileWorkerIntegrationImportAgent;
                    iDataItem.Import_HandlerRef = (int)Global.ImportHandlersEnum.ImportTagAsDimension;

                    int i = 0;
                    int tagCount = tagList.Count();

                    //Go through all tags retrived
                    foreach (TagModel currTag in tagList)
                    {
                        i++;

                        string err = "";

                        // Progress counts every tag, including those skipped or failed.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, i, tagCount, DisplayName)));


                        // Each record result starts as Failed and is set to OK only once the tag
                        // has been staged.
                        SyncRecordResult recordResult = new SyncRecordResult();
                        recordResult.PK = currTag.TagId;
                        recordResult.Status = SyncHandlerStatus.Failed;
                        recordResult.StatusDescription = "Failed!";

                        int dimensionTypeInt = 0;
                        // The id part of TagGroupExtId, with "dimtype" removed, must parse as the
                        // dimension type (the group form is "dimtype" plus the type id, as built
                        // below); if it does not parse, the tag is reported as failed and left for
                        // a later run.
                        bool tryParsDimensionType = int.TryParse(currTag.TagGroupExtId.ExtractIdFromExtId().Replace("dimtype", ""), out dimensionTypeInt);
                        if (!tryParsDimensionType)
                        {
                            err = $"Skipping download dimension {currTag.Name} as it's dimension type is not imported yet. Will try next time.";

                            OnMessage(err, MSLogType.ApplicationError);
                        }

                        if (tryParsDimensionType)
                        {
                            DimensionModel dimensionItem = new DimensionModel();
                            dimensionItem.DimensionTypeId = dimensionTypeInt;

                            int DimensionId;

                            // The tag's id part is expected to read "dimtype<type>dim<id>", so
                            // "dimtype3dim42" with type 3 gives 42; when the rest is not numeric,
                            // TryParse leaves DimensionId at 0 and the dimension is staged without
                            // an id.
                            var dimensionIdString = currTag.TagExtId.ExtractIdFromExtId().Replace($"dimtype{dimensionTypeInt}dim", "");

                            if (int.TryParse(dimensionIdString, out DimensionId))
                            {
                                dimensionItem.DimensionId = DimensionId;
                            }

                            // Holds the same parsed id for the sync-info lookup, and is empty when
                            // the id does not parse.
                            List<int> tempIdList = new List<int>();
                            int tempId;
                            if (int.TryParse(dimensionIdString, out tempId))
                            {
                                tempIdList.Add(tempId);
                            }


                            RecordSyncInfo[] data = _recordSyncInfoService.FetchRecordSyncInfosDimType(tempIdList, RegistryHistoryTypes.Dimension, dimensionTypeInt);

                            // A known dimension whose recorded download or upload time is at or
                            // after the tag's ModifyDate has nothing new; continue skips it
                            // without adding any record result.
                            if (DimensionId != 0 && data.Any(x => x.Id == DimensionId && (x.DownloadedAt >= currTag.ModifyDate || x.UploadedAt >= currTag.ModifyDate)))
                            {
                                continue;

                            }

                            dimensionItem.Name = currTag.Name!;
                            dimensionItem.IsActive = currTag.IsActive;

                            iDataItem.Description = "Mobile Worker -> Uni dimension import.";
                            iDataItem.ExternalID = currTag.TagId.ToString();

                            // When staging fails, the importer's m_error becomes the reported
                            // error and the record stays Failed.
                            if (!iDataItem.AddToImportData(dimensionItem))
                            {
                                tryParsDimensionType = false;
                                err = iDataItem.m_error!;
                            }
                        }

                        // Both parse failures and staging failures end here, so a parse failure is
                        // logged both above and here.
                        if (!tryParsDimensionType)
                        {
                            OnMessage("Error download tag " + currTag.TagId.ToString() + " ERROR: " + err, MSLogType.ApplicationError);
                        }
                        else
                        {
                            recordResult.Status = SyncHandlerStatus.OK;
                            OnMessage("Etikett til dimensjon " + currTag.TagId.ToString() + " nedlastet for import ok", MSLogType.Info);
                        }

                        result.Add(recordResult);
                    }

                    OnMessage("Nedlasting dimensjon som etikett registre ferdig.", MSLogType.Info);
                }
            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Failed;
                statusDesc = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLogType.ApplicationError);
                // Any exception also sets DisableAllHandlersinThisSession on the shared manager,
                // which affects more than this handler.
                sm.DisableAllHandlersinThisSession = true;
            }

            // toDt is returned as local time; on the next run it becomes fromDt, and only later
            // changes match the filter.
            var r1 = new SyncRegisterResult
            {
                Status = status,
                StatusDescription = statusDesc,
                RecordResults = result,
                LastChange = toDt.LocalDateTime //Same date will be retrived from MW next time
            };

            return r1;
        }

        /// <summary>
        /// return all tag group as dimensions from mw
        /// </summary>
        /// <param name="sm"></param>
        /// <returns></returns>
        private List<DownloadTagGroupItem> GetTagGroupsDownloadItemsAsDimensionsList(MWWSyncManager sm)
        {
            // Only settings entries that are not deactivated and have DownloadToUni produce a
            // group; each ext id is "dimtype" plus the dimension type id, passed through MakeExtId
            // with the Mobile Worker company number.
            var tagGroupDownload = new List<DownloadTagGroupItem>();

            foreach (var item in sm.SyncConnectionInfo.DimensionAsTagGroupUploadList
                .Where(t => !t.Deactivated && t.DownloadToUni).ToList())
            {
                var tagGroupExtId = ("dimtype" + item.DimensionTypeId.ToString()).MakeExtId(sm.MobileWorker_CompanyNumber);

                tagGroupDownload.Add(new DownloadTagGroupItem()
                {
                    TagGroupId = item.TagGroupId,
                    TagGroupExtId = tagGroupExtId
                });
            }

            return tagGroupDownload;
        }

    }


    /// <summary>
    /// Pairs a tag group id with its ext id; the download filter uses the id when it is positive
    /// and the ext id otherwise.
    /// </summary>
    internal class DownloadTagGroupItem
    {
        public int TagGroupId { get; set; }
        public string TagGroupExtId { get; set; }
    }
}
