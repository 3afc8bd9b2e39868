/*
 * Downloads cost center groups changed in Mobile Worker since the last sync, plus any requested
 * failed IDs, and queues each one as a dimension of a configured dimension type for import into
 * Uni. DoSync first reads the dimension type from the sync settings. It then runs
 * ContinueExecuteHandler, which stops the run when that type is 0 or the year-end check does not
 * return OK. Next it fetches the groups through GetCostCenterGroupsFromMobileWorker and maps each
 * to an existing Uni dimension id through registry history or its external id. Groups the record
 * sync info shows as already synced are skipped, and the rest go into one shared ImportDataItem.
 * The result carries a status per record and the newest ModifyDate seen, which becomes the next
 * LastChange.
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
    /// MWW Download Cost Center Group Handler
    /// </summary>
    public class MWWCostCenterGroupToDimensionDownloadSyncHandler : MWSyncCommonHandler
    {
        public override int Type { get { return (int)RegistryTypes.MWWCostCenterGroupAsDimensionDownload; } }

        /// <summary>
        /// Uni connection taken from the MWW sync manager; here it is used only to build
        /// _recordSyncInfoService.
        /// </summary>
        private readonly IUniConnectionInfo _uniConnectionInfo;
        /// <summary>
        /// Supplies the download and upload timestamps per dimension id that DoSync uses to skip
        /// groups already in sync.
        /// </summary>
        private readonly RecordSyncInfoService _recordSyncInfoService;

        public MWWCostCenterGroupToDimensionDownloadSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "DownloadCostCenterGroupAsDimensionRegistriesSync";
            DisplayName = @"Dimensjon som kostnadssted gruppe - Nedlasting";
            Description = DisplayName;
            // The as-cast yields null for any sync manager that is not an MWWSyncManager, and
            // reading UniConnectionInfo then throws NullReferenceException.
            _uniConnectionInfo = (syncManager as MWWSyncManager).UniConnectionInfo;
            _recordSyncInfoService = new RecordSyncInfoService(_uniConnectionInfo);
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var sm = this.SyncManager as MWWSyncManager;

            // A value of 0 means the handler is switched off; ContinueExecuteHandler turns that
            // into an early stop.
            int DimensionTypeIdCostCenterGroupDownloadTo = GetDimensionTypeIdFromSyncSettings(sm);

            var preExecuteResult = ContinueExecuteHandler(DimensionTypeIdCostCenterGroupDownloadTo);
            // On a stop the run is reported Failed with no records, and the incoming LastChange is
            // returned unchanged, so the next run starts from the same point.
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

            // Without a previous LastChange, everything modified after 1 January 1999 is fetched;
            // that DateTime fallback converts implicitly to a DateTimeOffset using the local
            // offset.
            var syncFromDate = args.LastChange != null ? (DateTimeOffset)args.LastChange : new DateTime(1999, 1, 1);
            // Stays at the start point unless groups are found, so an empty fetch returns the same
            // LastChange.
            DateTimeOffset lastChange = syncFromDate;

            var client = sm.integrationClient;

            try
            {
                // The fetch below is given UtcDateTime, so its ModifyDate filter gets a UTC value;
                // the cast requires args.IncludeIDs to be a List<object>.
                OnMessage($"{DisplayName} fra {syncFromDate.ToString("yyyy/MM/dd HH:mm:ss.fff")}", MSLogType.Info);

                /* Innhent kostnadssted gruppe fra MW */
                var costCenterGroupList = GetCostCenterGroupsFromMobileWorker(client, syncFromDate.UtcDateTime, (List<object>)args.IncludeIDs);
                if (costCenterGroupList.Count > 0)
                {
                    OnMessage("Nedlasting dimensjon som kostnadssted gruppe registre startet.", MSLogType.Info);

                    // Max ignores null ModifyDate values and the newest one becomes the next
                    // LastChange. If every group has a null ModifyDate, Max returns null and
                    // .Value throws into the catch below. The value is set before any record is
                    // processed, so a failure later in the loop still returns it.
                    var latestModifyDate = costCenterGroupList.Max(t => t.ModifyDate);
                    lastChange = latestModifyDate.Value;

                    // Resolves Mobile Worker group ids to Uni dimension ids through the stored
                    // registry history for this dimension type.
                    var regHistoryHelpLib = new RegistryHistoryHelpLib(sm.Connection, sm.integrationClient, sm.SyncConnectionInfo, sm.MobileWorker_CompanyNumber);
                    List<int> ids = new List<int>();
                    foreach (var costCenterGroup in costCenterGroupList)
                    {
                        int dimensionId;
                        // The registry history lookup is tried first, then the id carried in the
                        // external id. A group where neither parses as an int is left out of ids
                        // and counts as new below.
                        if (int.TryParse(regHistoryHelpLib.FindUniIdFromMwId((int)costCenterGroup.CostCenterGroupId, DimensionTypeIdCostCenterGroupDownloadTo.ToString(), (int)RegistryHistoryTypes.CostCenterGroupAsDimension), out dimensionId) || int.TryParse(HelpFunctions.ExtractIdFromExtId(costCenterGroup.CostCenterGroupExtId), out dimensionId))
                        {
                            ids.Add(dimensionId);
                        }
                    }
                    // Fetches sync timestamps for all mapped ids in one call, so the skip check in
                    // the loop below runs against this list.
                    var recordSyncInfos = _recordSyncInfoService.FetchRecordSyncInfosDimType(ids, RegistryHistoryTypes.CostCenterGroupAsDimension, DimensionTypeIdCostCenterGroupDownloadTo);

                    // Configured once and reused for every group; only ExternalID changes per
                    // group before each AddToImportData call.
                    ImportDataItem multiItem = new ImportDataItem();
                    multiItem.Connection = sm.Connection;
                    multiItem.Import_SourceRef = sm.ImportSourceRef;
                    multiItem.ImportAgentRef = Global.Constants.MobileWorkerIntegrationImportAgent;
                    multiItem.Import_HandlerRef = (int)Global.ImportHandlersEnum.ImportCostCenterGroupAsDimension;
                    multiItem.Description = "Mobile Worker -> MW cost center as dimension import.";

                    int progressIndex = 0;
                    int progressLength = costCenterGroupList.Count();
                    foreach (var currCostCenterGroup in costCenterGroupList)
                    {
                        progressIndex++;
                        string sLastError = "";
                        bool res = true;

                        // Progress counts every fetched group, including ones skipped as already
                        // in sync, so progressIndex ends equal to progressLength.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, progressIndex, progressLength, DisplayName)));

                        var record = new SyncRecordResult();
                        record.PK = currCostCenterGroup.CostCenterGroupId;
                        // A record stays Failed unless AddToImportData succeeds below.
                        record.Status = SyncHandlerStatus.Failed;
                        record.StatusDescription = "Failed!";
                        DimensionModel dim = new DimensionModel();
                        dim.DimensionTypeId = DimensionTypeIdCostCenterGroupDownloadTo;

                        int DimensionId;
                        // Same lookup as in the first pass, repeated per group. When both TryParse
                        // calls fail, DimensionId is 0 and dim.DimensionId is left unset.
                        if (int.TryParse(regHistoryHelpLib.FindUniIdFromMwId((int)currCostCenterGroup.CostCenterGroupId, DimensionTypeIdCostCenterGroupDownloadTo.ToString(), (int)RegistryHistoryTypes.CostCenterGroupAsDimension), out DimensionId) || int.TryParse(HelpFunctions.ExtractIdFromExtId(currCostCenterGroup.CostCenterGroupExtId), out DimensionId))
                        {
                            dim.DimensionId = DimensionId;
                        }

                        // A group is imported when it has no Uni id (0), or when no sync info for
                        // its id shows a download or upload at or after its Mobile Worker
                        // ModifyDate. Example: ModifyDate 10:00 with DownloadedAt 10:05 skips the
                        // group, while ModifyDate 10:10 imports it again. A null ModifyDate makes
                        // both comparisons false, so that group is imported.
                        bool isToBeUploaded = DimensionId == 0 || !recordSyncInfos.Any(x => x.Id == DimensionId && ((x.DownloadedAt >= currCostCenterGroup.ModifyDate) || (x.UploadedAt >= currCostCenterGroup.ModifyDate)));

                        // Skipped groups add no entry to recordResults.
                        if (isToBeUploaded)
                        {
                            dim.Name = currCostCenterGroup.Name;
                            dim.IsActive = currCostCenterGroup.IsActive;
                            // ExternalID carries the Mobile Worker group id, not the Uni dimension
                            // id.
                            multiItem.ExternalID = currCostCenterGroup.CostCenterGroupId.ToString();

                            // On rejection m_error holds the reason, which goes into the error log
                            // line while the record stays Failed.
                            if (!multiItem.AddToImportData(dim))
                            {
                                res = false;
                                sLastError = multiItem.m_error;
                            }

                            if (!res)
                            {
                                OnMessage("Error download cost center group " + currCostCenterGroup.CostCenterGroupId.ToString() + " ERROR: " + sLastError, MSLogType.Error);
                            }
                            else
                            {
                                record.Status = SyncHandlerStatus.OK;
                                OnMessage("kostnadssted gruppe til dimensjon " + currCostCenterGroup.CostCenterGroupId.ToString() + " nedlastet for import ok", MSLogType.Info);
                            }
                            recordResults.Add(record);
                        }
                    }
                    OnMessage("Nedlasting dimensjon som kostnadssted gruppe registre ferdig.", MSLogType.Info);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed fetch, ends the run as Failed. The records
                // processed so far are still returned, and DisableAllHandlersinThisSession is set
                // on the shared sync manager.
                status = SyncHandlerStatus.Failed;
                statusDescription = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLogType.Error);
                sm.DisableAllHandlersinThisSession = true;
            }

            // LastChange is returned as local time here, whereas the early-exit path returns
            // args.LastChange as received.
            return new SyncRegisterResult
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = recordResults,
                LastChange = lastChange.LocalDateTime
            };
        }

        /// <summary>
        /// Returns the configured dimension type only when DimensionAsCostCenter settings exist,
        /// are not deactivated, have DownloadToUni on and do not use a fixed Mobile Worker cost
        /// center group. Otherwise it returns 0, which DoSync treats as disabled.
        /// </summary>
        private int GetDimensionTypeIdFromSyncSettings(MWWSyncManager sm)
        {
            int dimensionTypeId = 0;

            var settings = sm.SyncConnectionInfo.DimensionAsCostCenter;
            if (settings != null && !settings.FixedMWCostCenterGroup && !settings.Deactivated && settings.DownloadToUni)
            {
                dimensionTypeId = settings.DimensionTypeId;
            }

            return dimensionTypeId;
        }

        /// <summary>
        /// Collects groups whose ModifyDate is after LastCompletedValue, adds requested IDs not
        /// already collected, and returns the whole list sorted by CostCenterGroupId descending.
        /// </summary>
        private List<MWIntegration.Model.CostCenterGroupModel> GetCostCenterGroupsFromMobileWorker(MWClient client, DateTime LastCompletedValue, List<object> IncludeIDs)
        {
            List<MWIntegration.Model.CostCenterGroupModel> costCenterGroupList = new List<MWIntegration.Model.CostCenterGroupModel>();

            /* Innhent ved dato */
            bool pageLimitReached = false;
            // Pages of 500 are ordered by CostCenterGroupId descending and requested with Skip 500
            // * i.
            int i = 0;
            while (!pageLimitReached)
            {
                var resultModifyDates = client.GET<List<MWIntegration.Model.CostCenterGroupModel>>
                    (
                        OQuery.From("CostCenterGroups")
                            .Let("modifyDate", LastCompletedValue.ToUniversalTime())
                            .Where("item => item.ModifyDate > $modifyDate")
                            .OrderbyDesc("CostCenterGroupId")
                            .Skip(500 * i)
                            .Take(500)
                            .ToString()
                    );
                // A failed request throws, and DoSync's catch turns that into a failed run.
                if (!resultModifyDates.Success)
                {
                    throw new Exception($"Failed download cost center groups by modify date. Error: {resultModifyDates.Message}");
                }

                if (resultModifyDates.Success && resultModifyDates.Data != null)
                {
                    //Handle response
                    resultModifyDates.Data.ForEach(t => { costCenterGroupList.Add(t); });

                    // A page shorter than 500 rows is the last page. Example: 1,230 matching
                    // groups give pages of 500, 500 and 230, and the loop ends after the third.
                    if (resultModifyDates.Data.Count < 500) break;
                }
                i++;
                // Caps the loop at 500 pages, which is 250,000 rows.
                if (i >= 500) pageLimitReached = true;
            }

            /* Innhent med rekordnummer */
            if (IncludeIDs.Count > 0)
            {
                // A foreach with an explicit SyncFailedRecord type casts each element, so an
                // element of any other type throws InvalidCastException.
                foreach (SyncFailedRecord include in IncludeIDs)
                {
                    int failId = 0;
                    // The ID is formatted as a string and parsed; IDs that are not integers are
                    // skipped. An ID already in the list is not fetched again, so a repeated ID is
                    // only fetched once.
                    if (int.TryParse($"{include.ID}", out failId))
                    {
                        if (!costCenterGroupList.Any(t => t.CostCenterGroupId == failId))
                        {
                            var resultIds = client.GET<List<MWIntegration.Model.CostCenterGroupModel>>
                            (
                                OQuery.From("CostCenterGroups")
                                    .Let("failId", failId)
                                    .Where("item => item.CostCenterGroupId eq $failId")
                                    .ToString()
                            );
                            if (!resultIds.Success)
                            {
                                throw new Exception($"Failed download cost center group by CostCenterGroupId. Error: {resultIds.Message}");
                            }

                            if (resultIds.Success && resultIds.Data != null)
                            {
                                //Handle response
                                resultIds.Data.ForEach(t => { costCenterGroupList.Add(t); });
                            }
                        }
                    }
                }
            }

            // Sorting again puts the groups fetched by ID in order with the paged ones.
            costCenterGroupList = costCenterGroupList.OrderByDescending(t => t.CostCenterGroupId).ToList();

            return costCenterGroupList;
        }

        /// <summary>
        /// Returns Continue false with a message when the handler is not configured (type id 0), or
        /// when the trimmed year-end check result is anything but "OK". That message becomes the
        /// run's status description. On the passing path Continue is not set here, so it keeps the
        /// value a new ContinueExecuteResult starts with.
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
            // Runs on the sync manager's connection, and only after the type id check has passed.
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
