/*
 * Uploads dimension rows of type 2 from y..Dimensjon to the integration client's UserGroups
 * endpoint and records each upload in the registry history. DoSync first checks the activation
 * flag. It then reads rows edited since the last completed run, plus previously failed IDs,
 * left-joined to their history row. Rows that have a history row are PATCHed to the stored MW id,
 * resolving a missing id through MapMwId first; all other rows are POSTed. Successful uploads
 * write the returned id and modify date back to history. The returned LastChange moves forward to
 * the newest LastEdit, and any exception resets it and sets DisableAllHandlersinThisSession on the
 * shared sync manager.
 */
using Dapper;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni;
using Fennotor.Connections.Uni.Extensions;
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
    public class MWWDepartmentToUserGroupUploadSyncHandler : MWSyncCommonHandler
    {
        /// <summary>
        /// Identifies this handler to the sync manager by its registry type.
        /// </summary>
        public override int Type { get { return (int)RegistryTypes.MWWDepartmentToUserGroupUpload; } }

        public MWWDepartmentToUserGroupUploadSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            this.Name = "MWWDepartmentToUserGroupUploadHandler";
            this.DisplayName = "Avdeling til ansatt gruppe - Opplasting";
            this.Description = this.DisplayName;
        }


        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var syncManager = this.SyncManager as MWWSyncManager;

            List<SyncRecordResult> results = new List<SyncRecordResult>();

            string msg = string.Empty;
            SyncHandlerStatus status = SyncHandlerStatus.OK;

            // This starting value is replaced below by the clamped last-change time, so a normal
            // run never returns a LastChange earlier than the point the query started from.
            DateTime BiggestDT = DateTime.Now;
            var DefaultDateTimeFrom = new DateTime(1999, 1, 1);

            // A null or very old LastChange is raised to the 1999 floor, so a first run reads
            // every row edited after that floor.
            DateTime dateTimeLastChange = args.LastChange ?? DateTime.MinValue;
            if (dateTimeLastChange < DefaultDateTimeFrom)
            {
                dateTimeLastChange = DefaultDateTimeFrom;
            }

            BiggestDT = dateTimeLastChange;

            if (!syncManager.SyncConnectionInfo.DepartmetToUserGroupActivated)
            {
                msg = "Handler ikke aktivert!";
                OnMessage(msg, MSLogType.Info);
                // The disabled path returns the floor rather than the incoming LastChange, with no
                // record results.
                return new SyncRegisterResult() { Status = SyncHandlerStatus.Error, StatusDescription = msg, RecordResults = new List<SyncRecordResult>(), LastChange = DefaultDateTimeFrom };
            }

            // Each included entry is cast to SyncFailedRecord, so the caller must supply only that
            // type. An empty set becomes a single -1, so the list bound to IN always has at least
            // one element.
            var includedIds = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => x.ID).DefaultIfEmpty(-1).ToList();

            // Selects rows edited after the last completed run, or rows listed for retry. Both
            // sides are converted with style 121, and the parameter is passed as a formatted
            // string.
            var filter = @"AND (convert(datetime,d.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR d.Id IN @FailedIds)";

            // The history type is placed in the join. Rows with no history get a null
            // RegHistoryId, and rows whose history is marked Deleted are left out.
            var sql = string.Format(@"
set dateformat dmy;
Select d.ID
, d.DimTall
, d.DimType
, d.Navn
, isnull(d.Ended,0) Ended
, rh.ID RegHistoryId
, rh.mwId
, d.LastEdit
from y..Dimensjon d
left join t..MobileWorkerRegistryHistory rh on rh.IDRef = d.ID AND rh.TypeRef = {0}
where d.DimType = 2
AND ISNULL(rh.Deleted, 0) <> 1
{1}
ORDER BY d.DimType, d.DimTall ", (int)Global.Common.RegistryHistoryTypes.DepartmentToUserGroup, filter);

            try
            {
                var allData = new List<UniDepartmentToUserGroupModel>();

                using (var conn = syncManager.UniConnectionInfo.OpenConnection())
                {
                    allData = conn.Query<UniDepartmentToUserGroupModel>(sql, new
                    {
                        LastRegisterCompleted = dateTimeLastChange.DateTime2CustomStringFormat(),
                        FailedIds = includedIds
                    }).ToList();
                }

                // With no rows, the result is OK with no record results and a LastChange equal to
                // the clamped start time.
                if (allData.Count > 0)
                {
                    OnMessage("Opplasting av avdeling till ansatt gruppe startet.", MSLogType.Info);

                    var client = syncManager.integrationClient;
                    // A single history helper serves every row in this run.
                    var registryHistoryHelper = new RegistryHistoryHelpLib(syncManager.Connection, client, syncManager.SyncConnectionInfo, syncManager.MobileWorker_CompanyNumber);

                    int recordCount = 0;
                    int allRecordNumber = allData.Count;

                    foreach (var item in allData)
                    {
                        recordCount++;
                        base.OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, recordCount, allRecordNumber, this.DisplayName)));

                        //result
                        var recordResult = new SyncRecordResult();
                        recordResult.PK = item.Id;
                        // Each record starts as Error and is set to OK only on a successful upload
                        // or on a deleted-history cleanup.
                        recordResult.Status = SyncHandlerStatus.Error;

                        UserGroupModel mo = new UserGroupModel();
                        mo.Name = item.Navn;
                        mo.IsActive = !item.Ended;
                        // The external id is built from the row Id and the company number.
                        mo.UserGroupExtId = Helpers.HelpFunctions.MakeExtId(item.Id, syncManager.MobileWorker_CompanyNumber);

                        var registryHistoryMWId = item.MwId;

                        ExecuteResult<MWIntegration.Model.UserGroupModel> executeResult;
                        //Hvis register historien eksisterte, men ikke MWId, sjekk i MW om ressursen eksisterer
                        if (item.RegHistoryId != null)
                        {
                            if (registryHistoryMWId == null || registryHistoryMWId == 0)
                            {
                                // The history row has no MW id, so the helper is asked to look it
                                // up by row Id, with an empty second key.
                                var registryItemCheck = registryHistoryHelper.MapMwId(item.Id.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.DepartmentToUserGroup);

                                if (registryItemCheck.IsError)
                                {
                                    OnMessage(registryItemCheck.ErrorMessage);

                                    recordResult.StatusDescription = registryItemCheck.ErrorMessage;
                                    recordResult.Status = SyncHandlerStatus.Error;
                                    results.Add(recordResult);
                                    continue;
                                }
                                else if (registryItemCheck.IsNoDataReturned)
                                {
                                    // The group no longer exists remotely. Deleting the history
                                    // row makes the next run POST the row again, and the record
                                    // counts as OK.
                                    registryHistoryHelper.DeleteRegistryHistoryItem(item.Id.ToString(), (int)Global.Common.RegistryHistoryTypes.DepartmentToUserGroup);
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

                            executeResult = client.PATCH<UserGroupModel>($"UserGroups/{registryHistoryMWId}", mo);
                        }
                        else
                        {
                            // No history row exists, so a new user group is created.
                            executeResult = client.POST<UserGroupModel>("UserGroups", mo);
                        }

                        if (executeResult.Success)
                        {
                            recordResult.Status = SyncHandlerStatus.OK;
                            recordResult.StatusDescription = "OK";
                            OnMessage($"Avdeling till ansatt gruppe {item.DimTall} - {item.Navn} lastet opp ok", MSLogType.Info);
                            // Stores the MW user group id and modify date returned by the call,
                            // with the SetDownloadedAt option.
                            registryHistoryHelper.UpdateOrInsertRegistryHistoryItem(
                                  item.Id.ToString()
                                , (int)Global.Common.RegistryHistoryTypes.DepartmentToUserGroup
                                , "1"
                                , ""
                                , UpdateRegistryHistoryOptions.SetDownloadedAt
                                , executeResult.Data.UserGroupId

                                , executeResult.Data.ModifyDate
                                 );
                        }
                        else
                        {
                            // The remote side already has the item, but there was no history row.
                            // A history row without an MW id is written, so the next run takes the
                            // PATCH path and resolves the id through MapMwId. This record stays
                            // Error.
                            if (executeResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists) == true)
                            {
                                recordResult.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";
                                OnMessage($"Opplasting av avdeling til ansatt gruppe {item.DimTall} - {item.Navn} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");
                                registryHistoryHelper.UpdateOrInsertRegistryHistoryItem(
                                item.Id.ToString()
                                , (int)Global.Common.RegistryHistoryTypes.DepartmentToUserGroup
                                , "1"
                                , ""
                                , UpdateRegistryHistoryOptions.None);
                            }
                            else
                            {
                                recordResult.StatusDescription = "failed!";
                                OnMessage($"Error syncronizing department to user group ID: {item.DimTall} - {item.Navn}: " + executeResult.Message, MSLogType.Error);
                                // The flag is ORed, so one fatal error disables the remaining
                                // handlers for the session, and later successes here do not clear
                                // it.
                                syncManager.DisableAllHandlersinThisSession |= executeResult.FatalError;
                            }

                        }
                        results.Add(recordResult);
                    }

                    // Rows with a null LastEdit count as the current value, and the value only
                    // moves forward. Example: starting at the floor, rows with LastEdit null and a
                    // later time yield that later time.
                    var tempMax = allData.Max(x => x.LastEdit ?? BiggestDT);
                    BiggestDT = tempMax > BiggestDT ? tempMax : BiggestDT;

                    this.OnMessage("Opplasting av avdeling till ansatt gruppe ferdig.", MSLogType.Info);
                }
            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Error;
                // On any exception, LastChange falls back to the clamped start, so the next run
                // reads the same rows again.
                BiggestDT = dateTimeLastChange;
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

    }
}
