/*
 * Downloads cost centers changed in Mobile Worker since the last sync, plus requested failed IDs,
 * and queues each one as a dimension of the configured type for import into Uni. DoSync reads the
 * dimension type, then stops early through ContinueExecuteHandler when that type is 0 or the
 * year-end check fails. GetCostCentersFromMobileWorker fetches cost centers page by page and adds
 * a group condition when a fixed Mobile Worker group is configured. Each cost center is mapped to
 * a Uni dimension id from its CostCenterKey or external id. It is skipped when the record sync
 * info shows it already synced; otherwise it goes into one shared ImportDataItem. Without a fixed
 * group, each dimension also needs its group's Uni dimension as a parent, resolved through
 * registry history.
 */
using Dapper;
using Microsoft.Win32;
using Fennotor.Connections.Uni;
using Fennotor.Import.Data;
using Fennotor.Import.MWW.Model;
using Fennotor.Sync.MWW.Global;
using Fennotor.Sync.MWW.Global.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Sync.MWW.HelpClasses;
using MobileWorker.Api.Models;
using MWIntegration.Model;
using MWIntegrationClient;
using System.Data;
using System.Data.SqlClient;
using FennotorSync = Fennotor.Sync;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.SyncService;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.Services;

namespace Fennotor.Sync.MWW
{
    /// <summary>
    /// MWW Download Cost Center Handler
    /// </summary>
    public class MWWCostCenterToDimensionDownloadSyncHandler : MWSyncCommonHandler
    {
        public override int Type { get { return (int)RegistryTypes.MWWCostCenterAsDimensionDownload; } }

        /// <summary>
        /// Uni connection from the MWW sync manager; here it only feeds _recordSyncInfoService.
        /// </summary>
        private readonly IUniConnectionInfo _uniConnectionInfo;
        /// <summary>
        /// Supplies the download and upload timestamps per dimension id that decide which cost
        /// centers are skipped.
        /// </summary>
        private readonly RecordSyncInfoService _recordSyncInfoService;

        public MWWCostCenterToDimensionDownloadSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "DownloadCostCenterAsDimensionRegistriesSync";
            DisplayName = @"Dimensjon som kostnadssted - Nedlasting";
            Description = DisplayName;
            // The as-cast yields null for a sync manager of any other type, and reading
            // UniConnectionInfo then throws NullReferenceException.
            _uniConnectionInfo = (syncManager as MWWSyncManager).UniConnectionInfo;
            _recordSyncInfoService = new RecordSyncInfoService(_uniConnectionInfo);
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var sm = this.SyncManager as MWWSyncManager;

            // Unlike the group download, this type id does not depend on FixedMWCostCenterGroup; a
            // fixed group changes only the fetch filter and the parent lookup.
            int DimensionTypeIdCostCenterDownloadTo = GetDimensionTypeIdFromSyncSettings(sm);

            var preExecuteResult = ContinueExecuteHandler(DimensionTypeIdCostCenterDownloadTo);
            // On a stop the run is Failed with no records, and args.LastChange is passed back
            // unchanged so the next run starts at the same point.
            if (!preExecuteResult.Continue)
            {
                OnMessage(preExecuteResult.Message, MSLogType.Info);
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.Failed,
                    StatusDescription = preExecuteResult.Message,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = args.LastChange
                };
            }

            SyncHandlerStatus status = SyncHandlerStatus.OK;
            string statusDescription = "Status description";
            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();

            // args.LastChange is cast to DateTime here and is later converted in the fetch with
            // ToUniversalTime, so its Kind decides the conversion. Without it, the fallback is 1
            // January 1999.
            var syncFromDate = args.LastChange != null ? (DateTime)args.LastChange : new DateTime(1999, 1, 1);
            // Implicit conversion to DateTimeOffset; it is kept as the next LastChange when
            // nothing is fetched.
            DateTimeOffset lastChange = syncFromDate;

            var client = sm.integrationClient;

            try
            {
                // The fetch below also takes the sync manager, so it can read the fixed-group
                // settings, and it requires args.IncludeIDs to be a List<object>.
                OnMessage($"{DisplayName} fra {syncFromDate.ToString("yyyy/MM/dd HH:mm:ss.fff")}", MSLogType.Info);

                /* Innhent kostnadssted fra MW */
                var costCenterList = GetCostCentersFromMobileWorker(client, syncFromDate, (List<object>)args.IncludeIDs, sm);
                if (costCenterList.Count > 0)
                {
                    OnMessage("Nedlasting dimensjon som kostnadssted registre startet.", MSLogType.Info);

                    // Max ignores null ModifyDate values; if all are null, .Value throws into the
                    // catch. The value is set before the loop, so a later failure still returns
                    // it.
                    var latestModifyDate = costCenterList.Max(t => t.ModifyDate);
                    lastChange = latestModifyDate.Value;

                    List<int> ids = new List<int>();
                    foreach (var costCenter in costCenterList)
                    {
                        int dimensionId;
                        // The Uni id comes from CostCenterKey when that parses as an int, and
                        // otherwise from the id in the external id. Example: key "120" gives 120.
                        // Unlike groups, cost centers are not looked up in registry history.
                        if (int.TryParse(costCenter.CostCenterKey, out dimensionId) || int.TryParse(HelpFunctions.ExtractIdFromExtId(costCenter.CostCenterExtId), out dimensionId))
                        {
                            ids.Add(dimensionId);
                        }
                    }
                    // One call fetches sync timestamps for all mapped ids under the
                    // CostCenterAsDimension history type.
                    var recordSyncInfos = _recordSyncInfoService.FetchRecordSyncInfosDimType(ids, RegistryHistoryTypes.CostCenterAsDimension, DimensionTypeIdCostCenterDownloadTo);

                    // Configured once and shared by all cost centers; ExternalID is reset per item
                    // before AddToImportData.
                    ImportDataItem multiItem = new ImportDataItem();
                    multiItem.Connection = sm.Connection;
                    multiItem.Import_SourceRef = sm.ImportSourceRef;
                    multiItem.ImportAgentRef = Global.Constants.MobileWorkerIntegrationImportAgent;
                    multiItem.Import_HandlerRef = (int)Global.ImportHandlersEnum.ImportCostCenterAsDimension;
                    multiItem.Description = "Mobile Worker -> MW cost center as dimension import.";

                    int progressIndex = 0;
                    int progressLength = costCenterList.Count();
                    foreach (var currCostCenter in costCenterList)
                    {
                        progressIndex++;
                        string sLastError = "";
                        bool res = true;

                        // Counts every fetched cost center, including skipped ones.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, progressIndex, progressLength, DisplayName)));

                        var record = new SyncRecordResult();
                        record.PK = currCostCenter.CostCenterId;
                        // A record becomes OK only after AddToImportData succeeds below.
                        record.Status = SyncHandlerStatus.Failed;
                        record.StatusDescription = "Failed!";
                        DimensionModel dim = new DimensionModel();
                        dim.DimensionTypeId = DimensionTypeIdCostCenterDownloadTo;

                        int dimensionId;
                        // When neither value parses, dimensionId is 0 and dim.DimensionId is left
                        // unset.
                        if (int.TryParse(currCostCenter.CostCenterKey, out dimensionId) || int.TryParse(HelpFunctions.ExtractIdFromExtId(currCostCenter.CostCenterExtId), out dimensionId))
                        {
                            dim.DimensionId = dimensionId;
                        }

                        // A cost center is imported when it has no Uni id (0), or when no sync
                        // info for its id shows a download or upload at or after its ModifyDate.
                        // Example: ModifyDate 09:00 with UploadedAt 09:30 skips it. A null
                        // ModifyDate makes both comparisons false, so that cost center is
                        // imported.
                        bool isToBeUploaded = dimensionId == 0 || !recordSyncInfos.Any(x => x.Id == dimensionId && ((x.DownloadedAt >= currCostCenter.ModifyDate) || (x.UploadedAt >= currCostCenter.ModifyDate)));

                        if (isToBeUploaded)
                        {
                            // The settings cannot be null here, because a non-zero type id only
                            // comes from non-null settings.
                            if (!sm.SyncConnectionInfo.DimensionAsCostCenter.FixedMWCostCenterGroup)
                            {
                                int parentDimId;
                                // A new RegistryHistoryHelpLib is built for each cost center that
                                // needs a parent.
                                var regHistoryHelpLib = new RegistryHistoryHelpLib(sm.Connection, sm.integrationClient, sm.SyncConnectionInfo, sm.MobileWorker_CompanyNumber);


                                // The parent is the Uni dimension of the cost center's group,
                                // looked up under CostCenterGroupAsDimension history for this same
                                // dimension type, with a null GroupId looked up as 0. GroupExtId
                                // is the fallback. If neither parses, a warning is logged and the
                                // record is added as Failed without being queued.
                                if (!int.TryParse(regHistoryHelpLib.FindUniIdFromMwId(currCostCenter.GroupId ?? 0, DimensionTypeIdCostCenterDownloadTo.ToString(), (int)RegistryHistoryTypes.CostCenterGroupAsDimension), out parentDimId) && !int.TryParse(HelpFunctions.ExtractIdFromExtId(currCostCenter.GroupExtId), out parentDimId))
                                {
                                    sLastError = $"Cost center's {currCostCenter.CostCenterKey} - {currCostCenter.Name} group is not imported to Uni Økonomi yet! Skipping import, will try next time!";
                                    OnMessage(sLastError, MSLogType.Warning);
                                    record.Status = SyncHandlerStatus.Failed;
                                    recordResults.Add(record);
                                    continue;
                                }
                                // Links the dimension under its group's dimension in Uni.
                                dim.ParentDimTall = parentDimId;
                            }

                            dim.Name = currCostCenter.Name;
                            dim.IsActive = currCostCenter.IsActive; 
                            // ExternalID carries the Mobile Worker cost center id, not the Uni
                            // dimension id.
                            multiItem.ExternalID = currCostCenter.CostCenterId.ToString();

                            // On rejection m_error holds the reason and the record stays Failed.
                            if (!multiItem.AddToImportData(dim))
                            {
                                res = false;
                                sLastError = multiItem.m_error;
                            }

                            if (!res)
                            {
                                OnMessage("Error download cost center group " + currCostCenter.CostCenterId.ToString() + " ERROR: " + sLastError);
                            }
                            else
                            {
                                record.Status = SyncHandlerStatus.OK;
                                OnMessage("Kostnadssted til dimensjon " + currCostCenter.CostCenterId.ToString() + " nedlastet for import ok", MSLogType.Info);
                            }
                            // Only cost centers that were not skipped reach this point and get a
                            // record entry.
                            recordResults.Add(record);
                        }
                    }
                    OnMessage("Nedlasting dimensjon som kostnadssted registre ferdig.", MSLogType.Info);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the run as Failed, keeps the records gathered so far and sets
                // DisableAllHandlersinThisSession on the shared sync manager.
                status = SyncHandlerStatus.Failed;
                statusDescription = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLogType.Error);
                sm.DisableAllHandlersinThisSession = true;
            }

            // LastChange goes back as local time; the early-exit path returns args.LastChange
            // instead.
            return new SyncRegisterResult
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = recordResults,
                LastChange = lastChange.LocalDateTime
            };
        }

        /// <summary>
        /// Returns the dimension type when settings exist, are not deactivated and have
        /// DownloadToUni on; otherwise it returns 0, which DoSync treats as disabled.
        /// </summary>
        private int GetDimensionTypeIdFromSyncSettings(MWWSyncManager sm)
        {
            int dimensionTypeId = 0;

            var settings = sm.SyncConnectionInfo.DimensionAsCostCenter;
            if (settings != null && !settings.Deactivated && settings.DownloadToUni)
            {
                dimensionTypeId = settings.DimensionTypeId;
            }

            return dimensionTypeId;
        }

        /// <summary>
        /// Collects cost centers modified after LastCompletedValue, adds requested IDs not yet
        /// collected, and returns the list sorted by CostCenterId descending.
        /// </summary>
        private List<MWIntegration.Model.CostCenterModel> GetCostCentersFromMobileWorker(MWClient client, DateTime LastCompletedValue, List<object> IncludeIDs, MWWSyncManager sm)
        {
            List<MWIntegration.Model.CostCenterModel> costCenterList = new List<MWIntegration.Model.CostCenterModel>();

            // Read without a null check; DoSync only calls this method after the non-zero type id
            // has shown the settings exist.
            bool fixedGroup = sm.SyncConnectionInfo.DimensionAsCostCenter.FixedMWCostCenterGroup;

            /* Innhent ved dato */
            bool pageLimitReached = false;
            int i = 0;
            // Pages of 500 ordered by CostCenterId descending are read with Skip 500 * i. A short
            // page ends the loop, and at most 500 pages are read.
            while (!pageLimitReached)
            {
                OQuery query = OQuery.From("CostCenters")
                    .Let("modifyDate", LastCompletedValue.ToUniversalTime())
                    .Where("item => item.ModifyDate > $modifyDate")
                    .OrderbyDesc("CostCenterId")
                    .Skip(500 * i)
                    .Take(500);

                // With a fixed group, Let and Where are called on the same query object with the
                // configured MobileWorkerCostCenterGroupId before ToString renders it.
                if (fixedGroup)
                {
                    query.Let("groupId", sm.SyncConnectionInfo.DimensionAsCostCenter.MobileWorkerCostCenterGroupId)
                        .Where("item => item.GroupId == $groupId");
                }
                var resultModifyDates = client.GET<List<MWIntegration.Model.CostCenterModel>>(query.ToString());

                // A failed request throws, and DoSync's catch ends the run as Failed.
                if (!resultModifyDates.Success)
                {
                    throw new Exception($"Failed download cost center by modify date. Error: {resultModifyDates.Message}");
                }

                if (resultModifyDates.Success && resultModifyDates.Data != null)
                {
                    //Handle response
                    resultModifyDates.Data.ForEach(t => { costCenterList.Add(t); });

                    // Example: 730 matching rows give pages of 500 and 230, and the loop stops
                    // after the second.
                    if (resultModifyDates.Data.Count < 500) break;
                }
                i++;
                if (i >= 500) pageLimitReached = true;
            }

            /* Innhent med rekordnummer */
            if (IncludeIDs.Count > 0)
            {
                // The explicit SyncFailedRecord type casts each element, so any other element type
                // throws InvalidCastException.
                foreach (SyncFailedRecord include in IncludeIDs)
                {
                    int failId = 0;
                    // IDs that do not parse as integers are skipped, and IDs already collected are
                    // not fetched again.
                    if (int.TryParse($"{include.ID}", out failId))
                    {
                        if (!costCenterList.Any(t => t.CostCenterId == failId))
                        {
                            // The by-ID query has no group condition, so the fixed-group setting
                            // does not filter what it returns.
                            var resultIds = client.GET<List<MWIntegration.Model.CostCenterModel>>
                            (
                                OQuery.From("CostCenters")
                                    .Let("failId", failId)
                                    .Where("item => item.CostCenterId eq $failId")
                                    .ToString()
                            );
                            if (!resultIds.Success)
                            {
                                throw new Exception($"Failed download cost center by CostCenterId. Error: {resultIds.Message}");
                            }

                            if (resultIds.Success && resultIds.Data != null)
                            {
                                //Handle response
                                resultIds.Data.ForEach(t => { costCenterList.Add(t); });
                            }
                        }
                    }
                }
            }

            // Sorting again merges the cost centers fetched by ID into the descending order.
            costCenterList = costCenterList.OrderByDescending(t => t.CostCenterId).ToList();

            return costCenterList;
        }

        /// <summary>
        /// Stops the run with a message when the type id is 0, or when the trimmed year-end check
        /// result is not "OK". On the passing path Continue is not set here, so it keeps the value
        /// a new ContinueExecuteResult starts with.
        /// </summary>
        private ContinueExecuteResult ContinueExecuteHandler(int DimensionTypeIdCostCenterDownloadTo)
        {
            ContinueExecuteResult res = new ContinueExecuteResult();

            if (DimensionTypeIdCostCenterDownloadTo == 0)
            {
                res.Continue = false;
                res.Message = "Handler ikke aktivert!";
                return res;
            }

            //Check if we are allowed to continue executing, not in locked year etc.
            var sysHelpLib = new SystemHelpLib(SyncManager.Connection);
            // Checked on the sync manager's connection, and only after the type id check has
            // passed.
            var yearEndStatus = sysHelpLib.CheckYearEndingAndCompleting();

            if (yearEndStatus.Trim() != "OK")
            {
                res.Continue = false;
                res.Message = "Handler har stoppet! Grunnet: " + yearEndStatus;
            }

            return res;
        }
    }
}
