/*
 * Uploads top-level dimension rows of one configured dimension type to the integration client's
 * CostCenterGroups endpoint, with registry history keyed on DimTall and DimType. DoSync reads the
 * type id from the sync settings and lets ContinueExecuteHandler stop the run when no type is set
 * or the year-end check fails. GetData returns rows edited since the last run or listed for retry,
 * each joined to this handler's history and to cost-center history. The loop skips rows whose
 * history was downloaded at or after their last edit, and rows already uploaded as cost centers.
 * Every other row is PATCHed or POSTed and then written to history. LastChange advances to the
 * newest LastEdit, and an exception resets it and disables the remaining handlers for the session.
 */
using Dapper;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Connections.USInterop;
using Fennotor.Sync;
using Fennotor.Sync.MWW;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.UniModels;
using MWIntegration.Model;
using MWIntegrationClient;
using System;
using System.Collections.Generic;
using System.Linq;
using static Fennotor.Sync.MWW.Helpers.HelpFunctions;

namespace Fennotor.Sync.MWW
{
    internal class MWWDimensionToCostCenterGroupUploadSyncHandler : MWSyncCommonHandler
    {
        /// <summary>
        /// Identifies this handler to the sync manager by its registry type.
        /// </summary>
        public override int Type { get { return (int)RegistryTypes.MWWDimensionAsCostCenterGroupUpload; } }

        public MWWDimensionToCostCenterGroupUploadSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            this.Name = "MWWDimensjonAsCostCenterGroupUploadHandler";
            this.DisplayName = "Dimensjon som kostnadssted gruppe - Opplasting";
            this.Description = this.DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var syncManager = SyncManager as MWWSyncManager;

            // A value of 0 means the feature is off and is handled by ContinueExecuteHandler.
            int DimensionTypeIdCostCenterGroupDownloadTo = GetDimensionTypeIdFromSyncSettings(syncManager);

            var continueExecute = ContinueExecuteHandler(DimensionTypeIdCostCenterGroupDownloadTo);

            if (!continueExecute.Continue)
            {
                OnMessage(continueExecute.Message, MSLogType.Info);
                // When stopped, the incoming LastChange is returned unchanged, which may be null,
                // and no records are reported.
                return new SyncRegisterResult() { Status = SyncHandlerStatus.Error, StatusDescription = continueExecute.Message, RecordResults = new List<SyncRecordResult>(), LastChange = args.LastChange };
            }


            List<SyncRecordResult> results = new List<SyncRecordResult>();

            string msg = string.Empty;
            SyncHandlerStatus status = SyncHandlerStatus.OK;

            // This stays the returned LastChange when no rows are found. The maximum below only
            // replaces it with a LastEdit later than the current time.
            DateTime BiggestDT = DateTime.Now;

            try
            {
                var allData = GetData(DimensionTypeIdCostCenterGroupDownloadTo, args, syncManager);

                if (allData.Count > 0)
                {
                    int recordCount = 0;
                    int allRecordNumber = allData.Count;

                    foreach (var item in allData)
                    {
                        var client = syncManager.integrationClient;
                        var registryHistoryHelper = new RegistryHistoryHelpLib(syncManager.Connection, client, syncManager.SyncConnectionInfo, syncManager.MobileWorker_CompanyNumber);

                        var currentItemText = "";

                        // The count rises before the skip checks, so skipped rows still count
                        // toward the total shown in progress.
                        recordCount++;

                        // The row is skipped when the history's DownloadedAt, converted to local
                        // time, is at or after LastEdit. No record result is added, and this
                        // applies to retried IDs too.
                        if (item.DownloadedAt != null && item.LastEdit != null && item.DownloadedAt.Value.LocalDateTime >= item.LastEdit)
                        {
                            continue;
                        }

                        base.OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, recordCount, allRecordNumber, this.DisplayName)));

                        // A dimension that already has cost-center history is not also uploaded as
                        // a cost center group, and no record result is added for it.
                        if (item.IsUploadedAsCostCenter)
                        {
                            OnMessage($"Dimension {item.DimTall} - {item.Navn} is uploaded as cost center and will be skipped upload to cost center group", MSLogType.Info);
                            continue;
                        }

                        //result
                        var recordResult = new SyncRecordResult();
                        recordResult.PK = item.Id;
                        // Each record starts as Error and is set to OK only on success or on a
                        // deleted-history cleanup.
                        recordResult.Status = SyncHandlerStatus.Error;

                        CostCenterGroupModel mo = new CostCenterGroupModel();
                        mo.Name = item.Navn;
                        mo.IsActive = !item.Ended;
                        // The external id is built from DimTall, not the row Id, and the company
                        // number.
                        mo.CostCenterGroupExtId = Helpers.HelpFunctions.MakeExtId(item.DimTall, syncManager.MobileWorker_CompanyNumber);

                        var registryHistoryMWId = item.MwId;

                        currentItemText = $@"Dimensjon som kostnadssted grupper {item.DimTall} - ""{item.Navn}""";
                        ExecuteResult<CostCenterGroupModel> executeResult;
                        //Hvis register historien eksisterte, men ikke MWId, sjekk i MW om ressursen eksisterer
                        if (item.RegHistoryId != null)
                        {
                            if (registryHistoryMWId == null || registryHistoryMWId == 0)
                            {
                                // The history row lacks an MW id, so the helper looks it up by
                                // DimTall and DimType under the cost-center-group history type.
                                var registryItemCheck = registryHistoryHelper.MapMwId(item.DimTall.ToString(), item.DimType.ToString(), (int)Global.Common.RegistryHistoryTypes.CostCenterGroupAsDimension);

                                if (registryItemCheck.IsError == true)
                                {
                                    OnMessage(registryItemCheck.ErrorMessage);

                                    recordResult.StatusDescription = registryItemCheck.ErrorMessage;
                                    recordResult.Status = SyncHandlerStatus.Error;
                                    results.Add(recordResult);
                                    continue;
                                }
                                else if (registryItemCheck.IsNoDataReturned == true)
                                {
                                    // The group no longer exists remotely. Removing the two-key
                                    // history row makes the next run POST the row again, and the
                                    // record counts as OK.
                                    registryHistoryHelper.DeleteRegistryHistoryItem2(item.DimTall.ToString(), item.DimType.ToString(), (int)Global.Common.RegistryHistoryTypes.CostCenterGroupAsDimension);
                                    var msg2 = $"FEIL: {item.DimTall} - {mo.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                    OnMessage(msg2);

                                    recordResult.StatusDescription = msg2;
                                    recordResult.Status = SyncHandlerStatus.OK;
                                    results.Add(recordResult);
                                    continue;
                                }
                                else
                                {
                                    registryHistoryMWId = registryItemCheck.MwId;
                                }
                            }

                            executeResult = client.PATCH<CostCenterGroupModel>($"CostCenterGroups/{registryHistoryMWId}", mo);
                        }
                        else
                        {
                            //MWId er ikke utfylt i MobileWorkerRegistryHistory tabel -> Post til MW
                            executeResult = client.POST<CostCenterGroupModel>("CostCenterGroups", mo);
                        }

                        if (executeResult.Success)
                        {
                            OnMessage(currentItemText + " oppdatert.", MSLogType.Info);
                            recordResult.Status = SyncHandlerStatus.OK;
                            recordResult.StatusDescription = "OK";
                            // Stores the MW cost center group id and modify date returned by the
                            // call, with SetDownloadedAt. The next run's DownloadedAt check can
                            // then skip the row until it is edited again.
                            registryHistoryHelper.UpdateOrInsertRegistryHistoryItem2(item.DimTall.ToString(), item.DimType.ToString(), (int)Global.Common.RegistryHistoryTypes.CostCenterGroupAsDimension, "1", "", UpdateRegistryHistoryOptions.SetDownloadedAt, executeResult.Data.CostCenterGroupId, executeResult.Data.ModifyDate);
                        }
                        else
                        {
                            // The item already exists remotely without a history row. A history
                            // row without an MW id is written, so the next run takes the PATCH
                            // path and resolves the id through MapMwId. The record stays Error.
                            if (executeResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists) == true)
                            {
                                recordResult.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";
                                OnMessage($"Opplasting av dimensjon some kostnadsted grupper {item.DimTall} - {item.Navn} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");
                                registryHistoryHelper.UpdateOrInsertRegistryHistoryItem2(item.DimTall.ToString(), item.DimType.ToString(), (int)Global.Common.RegistryHistoryTypes.CostCenterGroupAsDimension, "1", "", UpdateRegistryHistoryOptions.None);
                            }
                            else
                            {
                                OnMessage(currentItemText + " opplasting feilet: " + executeResult.Message, MSLogType.Error);
                                recordResult.StatusDescription = executeResult.Message;
                                // The flag is ORed, so one fatal error disables the remaining
                                // handlers for the session.
                                syncManager.DisableAllHandlersinThisSession |= executeResult.FatalError;
                            }
                        }
                        results.Add(recordResult);
                    }

                    // Rows with a null LastEdit count as the current value, and the value only
                    // moves forward.
                    var tempMax = allData.Max(x => x.LastEdit ?? BiggestDT);
                    BiggestDT = tempMax > BiggestDT ? tempMax : BiggestDT;
                }
            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Error;
                // Unlike GetData, this fallback is not clamped to the 1999 floor. A null
                // LastChange becomes DateTime.MinValue.
                BiggestDT = args.LastChange ?? DateTime.MinValue;
                msg = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLogType.Error);
                syncManager.DisableAllHandlersinThisSession = true;
            }

            SyncRegisterResult result = new SyncRegisterResult();
            result.Status = status;
            result.StatusDescription = msg;
            result.RecordResults = results;
            result.LastChange = BiggestDT;

            return result;
        }

        /// <summary>
        /// Runs the change query for one dimension type on its own connection. A LastChange at or
        /// before the floor, or a null one, is raised to 1999-01-01.
        /// </summary>
        private List<UniDimensionToCostCenterGroupModel> GetData(int DimensionTypeId, SyncRegisterArgs args, MWWSyncManager sm)
        {

            var DefaultDateTimeFrom = new DateTime(1999, 1, 1);
            DateTime dateTimeLastChange = args.LastChange ?? DateTime.MinValue;
            if (dateTimeLastChange <= DefaultDateTimeFrom)
            {
                dateTimeLastChange = DefaultDateTimeFrom;
            }

            // Each included entry must be a SyncFailedRecord. An empty set becomes a single -1, so
            // the IN list always has at least one element.
            var includedIds = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => x.ID).DefaultIfEmpty(-1).ToList();


            var filter = @"AND (convert(datetime,d.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR d.Id IN @FailedIds)";

            // Only rows of the requested type with no parent are read, and rows whose
            // cost-center-group history is marked Deleted are excluded. The second join sets
            // IsUploadedAsCostCenter when a cost-center history row with a positive ID exists for
            // the same DimTall and DimType.
            var sql = $@" SET DATEFORMAT dmy;
Select
    d.ID
    , d.DimTall
    , d.DimType
    , d.Navn
    , d.LastEdit
    , d.Ended
    , rh.ID RegHistoryId
    , CASE WHEN rh2.ID > 0 THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END IsUploadedAsCostCenter
    , rh.DownloadedAt
    , rh.MwId
FROM y..Dimensjon d
LEFT JOIN t..MobileWorkerRegistryHistory rh
    ON rh.IDRef = d.DimTall AND rh.IDRef2 = d.DimType AND rh.TypeRef = {(int)Global.Common.RegistryHistoryTypes.CostCenterGroupAsDimension}
LEFT JOIN t..MobileWorkerRegistryHistory rh2
    ON rh2.IDRef = d.DimTall AND rh2.IDRef2 = d.DimType AND rh2.TypeRef = {(int)Global.Common.RegistryHistoryTypes.CostCenterAsDimension}
WHERE d.DimType = @DimType AND
    ISNULL(d.ParentID,0) = 0
    AND ISNULL(rh.Deleted, 0) <> 1
    {filter}
 ORDER BY d.DimTall ";
            var allData = new List<UniDimensionToCostCenterGroupModel>();
            using (var conn = sm.UniConnectionInfo.OpenConnection())
            {
                allData = conn.Query<UniDimensionToCostCenterGroupModel>(sql, new
                {
                    LastRegisterCompleted = dateTimeLastChange.DateTime2CustomStringFormat(),
                    FailedIds = includedIds,
                    DimType = DimensionTypeId
                }).ToList();
            }
            return allData;
        }

        /// <summary>
        /// Returns the configured dimension type only when the DimensionAsCostCenter settings
        /// exist, are not deactivated and do not use a fixed MW cost center group. Otherwise it
        /// returns 0.
        /// </summary>
        private int GetDimensionTypeIdFromSyncSettings(MWWSyncManager sm)
        {
            int DimensionTypeIdCostCenterGroupDownloadTo = 0;
            if (sm.SyncConnectionInfo.DimensionAsCostCenter != null
                && !sm.SyncConnectionInfo.DimensionAsCostCenter.Deactivated
                && !sm.SyncConnectionInfo.DimensionAsCostCenter.FixedMWCostCenterGroup)
            {
                DimensionTypeIdCostCenterGroupDownloadTo = sm.SyncConnectionInfo.DimensionAsCostCenter.DimensionTypeId;
            }

            return DimensionTypeIdCostCenterGroupDownloadTo;
        }

        /// <summary>
        /// Returns Continue false with "Handler ikke aktivert!" for type 0. For any other type it
        /// runs the year-end check, and any trimmed answer other than "OK" stops the run with that
        /// answer in the message. Otherwise the result is returned as constructed.
        /// </summary>
        private HelpClasses.ContinueExecuteResult ContinueExecuteHandler(int DimensionTypeIdCostCenterGroupDownloadTo)
        {
            HelpClasses.ContinueExecuteResult result = new HelpClasses.ContinueExecuteResult();

            if (DimensionTypeIdCostCenterGroupDownloadTo == 0)
            {
                result.Continue = false;
                result.Message = "Handler ikke aktivert!";
                return result;
            }
            else
            {
                var sh = new SystemHelpLib(SyncManager.Connection);
                var yearEndStatus = sh.CheckYearEndingAndCompleting();

                if (yearEndStatus.Trim() != "OK")
                {
                    result.Continue = false;
                    result.Message = $"Handler har stoppet! Grunnet: {yearEndStatus}";
                }
            }
            return result;
        }
    }
}
