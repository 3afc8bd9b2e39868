/*
 * Uploads the dimensions of one configured dimension type as departments to a remote integration
 * API and records each outcome in a registry history table. DoSync checks the settings and the
 * year-end status, then loads changed or previously failed dimension rows through GetData. For
 * each row it either creates the department with POST, falling back to mapping an existing key, or
 * updates it with PATCH using a stored or looked-up remote id. Successful uploads are written back
 * to registry history through RegistryHistoryHelpLib, and the handler returns per-record results
 * plus a new LastChange watermark. Errors can set the sync manager's
 * DisableAllHandlersinThisSession flag, which other handlers share.
 */
using Dapper;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.HelpClasses;
using Fennotor.Sync.MWW.UniModels;
using MWIntegrationClient;
using MWIntegration.Model;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Fennotor.Sync.MWW
{
    class MWWDimensionToDepartamentUploadSyncHandler : MWSyncCommonHandler
    {
        /// <summary>
        /// History type key used for every registry history lookup, flag, insert and delete, and in
        /// the SQL join, so dimension-as-department rows stay apart from other history types.
        /// </summary>
        private const int DimensionRegHistType = (int)Global.Common.RegistryHistoryTypes.DepartamentAsDimension;

        public override int Type { get { return (int)RegistryTypes.MWWDimensionAsDepartamentUpload; } }

        /// <summary>
        /// Name, DisplayName and Description are fixed here; DisplayName also labels progress
        /// events during DoSync.
        /// </summary>
        public MWWDimensionToDepartamentUploadSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "MWWDimensjonAsDepartamentUploadHandler";
            DisplayName = "Dimensjon som avdeling - Opplasting";
            Description = DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // Requires SyncManager to be an MWWSyncManager; otherwise sm is null and the settings
            // lookup on the next line throws before the try block is reached.
            MWWSyncManager sm = SyncManager as MWWSyncManager;
            int DimensionTypeId = GetDimensionTypeIdFromSyncSettings(sm);
            // A stopped handler returns Failed with no record results and hands back
            // args.LastChange unchanged, so the next run covers the same change window again.
            ContinueExecuteResult continueResult = ContinueExecuteHandler(DimensionTypeId);
            if (!continueResult.Continue)
            {
                OnMessage(continueResult.Message, MSLogType.Info);
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Failed,
                    StatusDescription = continueResult.Message,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = args.LastChange
                };

            }
            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            string statusDescription = "";
            SyncHandlerStatus status = SyncHandlerStatus.Done;
            // The watermark starts at the current time, and the code after the loop can only raise
            // it, never lower it.
            DateTime BiggestDT = DateTime.Now;
            List<string> UploadedItems = new List<string>();
            try
            {
                List<UniDimensionToDepartmentModel> lstDims = GetData(DimensionTypeId, args, sm);
                if (lstDims.Count > 0)
                {
                    var client = sm.integrationClient;

                    // One helper instance serves the whole loop for parent lookups, key mapping
                    // and all history writes.
                    var regHisHelper = new RegistryHistoryHelpLib(sm.Connection, client, sm.SyncConnectionInfo, sm.MobileWorker_CompanyNumber);

                    int progress = 0;
                    int total = lstDims.Count;
                    string logPrefix = string.Empty;
                    foreach (var item in lstDims)
                    {
                        progress += 1;
                        // Skips rows whose history DownloadedAt is at or after LastEdit, meaning
                        // nothing changed since the last upload; skipped rows add no record result
                        // and send no progress event.
                        if (item.DownloadedAt != null
                            && item.LastEdit != null
                            && item.DownloadedAt.Value.LocalDateTime >= item.LastEdit.Value)
                        {
                            continue;
                        }
                        // progress is counted before the skip check, so the reported position
                        // jumps past skipped rows.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, progress, total, DisplayName)));
                        SyncRecordResult rs = new SyncRecordResult();
                        rs.PK = item.Id;
                        // Each record starts as Failed, and only the branches that explicitly set
                        // Done change that.
                        rs.Status = SyncHandlerStatus.Failed;
                        var mwItem = new DepartmentModel();
                        // The DimTall text becomes the department key, which is also what
                        // MapMwIdFromKey searches for when the key is already taken.
                        mwItem.DepartmentKey = item.DimTall.ToString();
                        mwItem.Name = item.Navn;
                        mwItem.IsActive = !item.Ended;

                        // A parent that has no remote id yet is flagged for sync, and this child
                        // is reported Failed without any API call, because a department cannot
                        // point to an unknown parent id.
                        if (item.DimensionParentDimTall != null)
                        {
                            var mwId = regHisHelper.FindMwIdFromUniId(item.DimensionParentDimTall.ToString(), item.DimType.ToString(), DimensionRegHistType);
                            if (mwId == null)
                            {
                                string failReason = regHisHelper.FlagRecordForSync(item.DimensionParentDimTall.ToString(), item.DimType.ToString(), DimensionRegHistType);
                                string err = $"FEIL: Kunne ikke finne eller parse foreldreavdeling {item.DimensionParentDimTall } sin MWId for avdeling {mwItem.DepartmentKey} - {mwItem.Name}: {failReason}";
                                OnMessage(err);
                                rs.StatusDescription = err;
                                rs.Status = SyncHandlerStatus.Failed;
                                recordResults.Add(rs);
                                continue;
                            }
                            else
                            {
                                mwItem.ParentDepartmentId = mwId;
                            }
                        }

                        int? itemMwId = item.MwId;
                        logPrefix = string.Format("Dimensjon som avdeling {0} - \"{1}\"", item.DimTall, item.Navn);
                        ExecuteResult<DepartmentModel> MwApiResponse;

                        RegistryHistoryHelpLib.MappingResult mapRes;

                        // No history row came back from the LEFT JOIN, so the department is
                        // created rather than updated.
                        if (item.RegHistoryId == null)
                        {
                            MwApiResponse = client.POST<DepartmentModel>("Departments", mwItem);
                            // mapRes is created empty so the check further down can read it even
                            // when no key mapping was attempted.
                            mapRes = new RegistryHistoryHelpLib.MappingResult();
                            if (MwApiResponse.Success == false)
                            {
                                // An ExtIdAlreadyUsed validation error means the key already
                                // exists remotely, so the existing department is mapped instead of
                                // treating the POST as a plain failure.
                                var multipleKeysFound = MwApiResponse.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ExtIdAlreadyUsed) ?? false;
                                if (multipleKeysFound)
                                {
                                    OnMessage("INFO: Prøvde å opprette " + mwItem.DepartmentKey + " - " + mwItem.Name + " men nøkkelen er allerede i bruk. Forsøker å mappe data opp mot eksisterende Key på Mobile Worker.");
                                    mapRes = regHisHelper.MapMwIdFromKey(mwItem.DepartmentKey, DimensionRegHistType);
                                    if (mapRes.IsError)
                                    {
                                        OnMessage(mapRes.ErrorMessage);
                                        rs.StatusDescription = mapRes.ErrorMessage;
                                        rs.Status = SyncHandlerStatus.Failed;
                                        recordResults.Add(rs);
                                        continue;
                                    }
                                    else if (mapRes.IsNoDataReturned)
                                    {
                                        string err2 = $"FEIL: {item.DimTall} - {mwItem.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                        OnMessage(err2);
                                        rs.StatusDescription = err2;
                                        // A department deleted on the remote side is reported Done
                                        // rather than Failed.
                                        rs.Status = SyncHandlerStatus.Done;
                                        recordResults.Add(rs);
                                        continue;
                                    }
                                }
                            }

                            // Reached after a successful POST or a successful key mapping; any
                            // other POST failure falls through to the shared failure handling
                            // below.
                            if (MwApiResponse.Success || mapRes.IsRetrievedSuccessfully)
                            {
                                // DepartmentExtId combines DimTall with the company number and is
                                // sent only in this follow-up PATCH, not in the POST.
                                mwItem.DepartmentExtId = HelpFunctions.MakeExtId(item.DimTall, sm.MobileWorker_CompanyNumber);
                                if (MwApiResponse.Success)
                                {
                                    itemMwId = MwApiResponse.Data.DepartmentId;
                                }
                                else
                                {
                                    itemMwId = mapRes.MwId;
                                }
                                // The id comes from the POST response or from the mapping, so the
                                // same PATCH serves both the create path and the
                                // recovered-conflict path.
                                var patchResult = client.PATCH<DepartmentModel>(string.Format("Departments/{0}", itemMwId), mwItem);

                                //Patching the item makes sure the record has the DepartmentExtId set

                                if (MwApiResponse.Success && !patchResult.Success)
                                {
                                    OnMessage($"INFO: {mwItem.DepartmentKey} - {mwItem.Name} ble eksportert men feilet å sette ExtId for SyncPoint");
                                }
                                else if (patchResult.Success)
                                    MwApiResponse = patchResult;
                            }
                        }
                        else
                        {
                            // A history row exists but holds no usable remote id (null or zero),
                            // so the id is looked up by DimTall and DimType before patching.
                            if (!itemMwId.HasValue || itemMwId == 0)
                            {
                                var mapResTemp = regHisHelper.MapMwId(
                                                    item.DimTall.ToString(),
                                                    item.DimType.ToString(),
                                                    DimensionRegHistType);

                                if (mapResTemp.IsError)
                                {
                                    OnMessage(mapResTemp.ErrorMessage);
                                    rs.StatusDescription = mapResTemp.ErrorMessage;
                                    rs.Status = SyncHandlerStatus.Failed;
                                    recordResults.Add(rs);
                                    continue;
                                }
                                else if (mapResTemp.IsNoDataReturned)
                                {
                                    // The history entry is deleted before the record is reported
                                    // Done, because the department no longer exists remotely.
                                    regHisHelper.DeleteRegistryHistoryItem2(item.DimTall.ToString(),
                                                                          item.DimType.ToString(),
                                        DimensionRegHistType);
                                    string err = $"FEIL: {item.DimTall} - {mwItem.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                    OnMessage(err);
                                    rs.StatusDescription = err;
                                    rs.Status = SyncHandlerStatus.Done;
                                    recordResults.Add(rs);
                                    continue;
                                }
                                else
                                {
                                    itemMwId = mapResTemp.MwId;
                                }
                            }

                            // The update path always uses PATCH on the resolved id; any error is
                            // handled in the shared block below.
                            MwApiResponse = client.PATCH<DepartmentModel>(string.Format("Departments/{0}", itemMwId), mwItem);
                        }

                        if (MwApiResponse.Success)
                        {
                            OnMessage(logPrefix + " oppdatert.", MSLogType.Info);
                            rs.Status = SyncHandlerStatus.Done;
                            rs.StatusDescription = "OK";
                            UploadedItems.Add(item.DimTall.ToString());

                            // Stores the returned DepartmentId and ModifyDate and sets
                            // DownloadedAt; that DownloadedAt is what the skip check compares with
                            // LastEdit on later runs.
                            regHisHelper.UpdateOrInsertRegistryHistoryItem2(item.DimTall.ToString(),
                                                                          item.DimType.ToString(),
                                                                          DimensionRegHistType,
                                                                          "1",
                                                                          "",
                                                                          UpdateRegistryHistoryOptions.SetDownloadedAt,
                                                                          MwApiResponse.Data.DepartmentId,
                                                                          MwApiResponse.Data.ModifyDate);
                        }
                        else
                        {
                            // On an ItemAlreadyExists error a history row is written without an
                            // id, so on the next run the LEFT JOIN returns a RegHistoryId and the
                            // row takes the update branch with id mapping.
                            var itemDoesNotExist = MwApiResponse.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists) ?? false;
                            if (itemDoesNotExist)
                            {
                                rs.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";
                                OnMessage($"Opplasting av dimensjon til som avdeling {item.DimTall} - {item.Navn} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");
                                regHisHelper.UpdateOrInsertRegistryHistoryItem2(item.DimTall.ToString(),
                                                                                item.DimType.ToString(),
                                                                                DimensionRegHistType,
                                                                                "1",
                                                                                "",
                                                                                UpdateRegistryHistoryOptions.None);
                            }
                            else
                            {
                                OnMessage(logPrefix + " opplasting feilet: " + MwApiResponse.Message, MSLogType.Error);
                                rs.StatusDescription = MwApiResponse.Message;
                                // |= makes the disable flag sticky: one fatal response disables
                                // the remaining handlers for this session, and later non-fatal
                                // responses do not clear it.
                                sm.DisableAllHandlersinThisSession |= MwApiResponse.FatalError;
                            }
                        }
                        recordResults.Add(rs);
                    }
                    // Rows with no LastEdit count as the current time. Example: Now is 10:00 and
                    // the latest LastEdit is 09:30, so the watermark stays 10:00; a LastEdit of
                    // 10:05 raises it to 10:05.
                    var dimsLastEditMax = lstDims.Max(x => x.LastEdit ?? BiggestDT);
                    BiggestDT = dimsLastEditMax > BiggestDT ? dimsLastEditMax : BiggestDT;
                }
            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Failed;
                statusDescription = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLogType.Error);
                sm.DisableAllHandlersinThisSession = true;
                // On an unexpected exception the old watermark is returned, or MinValue if there
                // was none, so the next run reloads everything this run may have missed.
                BiggestDT = args.LastChange ?? DateTime.MinValue;
            }
            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = recordResults,
                LastChange = BiggestDT
            };
        }

        private List<UniDimensionToDepartmentModel> GetData(int DimensionTypeId, SyncRegisterArgs args, MWWSyncManager sm)
        {
            // Lower bound for the change filter; a missing or earlier LastChange is raised to this
            // value. Example: a null LastChange becomes MinValue, which is then replaced by
            // defaultDate.
            DateTime defaultDate = new DateTime(1999, 1, 1, 0, 0, 0, 0);
            var lastRegisterCompleted = args.LastChange ?? DateTime.MinValue;

            if (lastRegisterCompleted <= defaultDate)
                lastRegisterCompleted = defaultDate;

            // Cast requires every IncludeIDs entry to be a SyncFailedRecord. DefaultIfEmpty keeps
            // the list non-empty, so with no failed records the IN clause is expanded with the
            // single value -1.
            var failedIds = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => x.ID).DefaultIfEmpty(-1).ToList();

            // Loads rows edited after the watermark, plus previously failed rows whatever their
            // edit time.
            string filter = "AND (convert(datetime,d.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR d.Id IN @FailedIds)";
            // SET DATEFORMAT dmy applies to date text conversion in this batch. The LEFT JOINs
            // keep dimensions that have no history row or no parent, and rows whose history is
            // marked Deleted are excluded. In SQL Server, NULL ParentID sorts first, so top-level
            // dimensions come before their children.
            string SQL = $@" SET DATEFORMAT dmy;
Select
    d.ID
    , d.DimTall
    , d.DimType
    , d.Navn
    , d.LastEdit
    , d.Ended
    , rh.ID RegHistoryId
    , rh.DownloadedAt
    , rh.MwId
    ,dp.DimTall DimensionParentDimTall
FROM y..Dimensjon d
LEFT JOIN t..MobileWorkerRegistryHistory rh
    ON rh.IDRef = d.DimTall AND rh.IDRef2 = d.DimType AND rh.TypeRef = {DimensionRegHistType}
LEFT JOIN y..Dimensjon dp ON dp.ID = d.ParentID
WHERE d.DimType = @DimType
    AND ISNULL(rh.Deleted, 0) <> 1
    {filter}
ORDER BY d.ParentID";
            var lstItems = new List<UniDimensionToDepartmentModel>();
            // The connection is opened per call and disposed when the query finishes; Dapper maps
            // the columns to the model by name, including the RegHistoryId and
            // DimensionParentDimTall aliases.
            using (DbConnection cn = sm.UniConnectionInfo.OpenConnection())
            {
                lstItems = cn.Query<UniDimensionToDepartmentModel>(SQL, new
                {
                    LastRegisterCompleted = HelpFunctions.DateTime2CustomStringFormat(lastRegisterCompleted),
                    FailedIds = failedIds,
                    DimType = DimensionTypeId
                }).ToList();
            }
            return lstItems;

        }

        /// <summary>
        /// Returns 0 when the dimension-as-department setting is missing or deactivated, and
        /// ContinueExecuteHandler treats 0 as "not activated".
        /// </summary>
        private int GetDimensionTypeIdFromSyncSettings(MWWSyncManager sm)
        {
            int DimensionTypeId = 0;
            if ((sm.SyncConnectionInfo.DimensionAsDepartament != null && !sm.SyncConnectionInfo.DimensionAsDepartament.Deactivated))
            {
                DimensionTypeId = sm.SyncConnectionInfo.DimensionAsDepartament.DimensionTypeId;
            }
            return (DimensionTypeId);
        }

        /// <summary>
        /// Returns Continue false for an unset dimension type, or when the year-end check reports
        /// anything other than "OK". Otherwise Continue keeps the default it was given when
        /// ContinueExecuteResult was constructed.
        /// </summary>
        private ContinueExecuteResult ContinueExecuteHandler(int DimensionTypeIdDepartamentDownloadTo)
        {
            ContinueExecuteResult ce = new ContinueExecuteResult();

            if (DimensionTypeIdDepartamentDownloadTo == 0)
            {
                ce.Continue = false;
                ce.Message = "Handler ikke aktivert!";
                return (ce);
            }

            SystemHelpLib sh = new SystemHelpLib(SyncManager.Connection);
            // The status text is trimmed before the comparison, so surrounding whitespace around
            // "OK" still lets the handler continue.
            string statusMessage = sh.CheckYearEndingAndCompleting();
            if (statusMessage.Trim() != "OK")
            {
                ce.Continue = false;
                ce.Message = "Handler har stoppet! Grunnet: " + statusMessage;
            }

            return (ce);
        }

        private ExecuteResult<Object> SendActivateDeactivateItem(MWClient client, DepartmentModel item)
        {
            // Chooses the activate or deactivate route from IsActive and sends the whole
            // department model with PUT.
            string subRoute = (item.IsActive.Value) ? "DepartmentsActivate" : "DepartmentsDeactivate";
            var response = client.PUT(subRoute, item);
            return response;
        }
    }
}
