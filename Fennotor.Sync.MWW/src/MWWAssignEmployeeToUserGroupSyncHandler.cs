/*
 * Uploads employee-to-user-group assignments to Mobile Worker. DoSync selects employees whose
 * LastEdit is newer than the stored watermark, or whose department dimension ID is in the retry
 * list. It resolves both the employee and the group to their Mobile Worker IDs through registry
 * history and POSTs each pair. Each pair's outcome becomes a SyncRecordResult keyed by the
 * department dimension ID, and successful posts are written back to registry history. The returned
 * LastChange is the later of the incoming watermark and the newest LastEdit read. If an exception
 * occurs, the incoming watermark is kept and every handler in the session is disabled.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Dapper;
using MWIntegration.Model;
using MWIntegrationClient;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.UniModels;
using Fennotor.Sync.MWW.Helpers;

namespace Fennotor.Sync.MWW
{
    public class MWWAssignEmployeeToUserGroupSyncHandler : MWSyncCommonHandler
    {
        public override int Type => (int)RegistryTypes.MWWAssignEmployeeToUserGroupUpload;

        public MWWAssignEmployeeToUserGroupSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            this.Name = nameof(MWWAssignEmployeeToUserGroupSyncHandler);
            this.DisplayName = "Ansatte til ansatt gruppe - Opplasting";
            this.Description = this.DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var syncManager = this.SyncManager as MWWSyncManager;
            List<SyncRecordResult> resultRecords = new List<SyncRecordResult>();
            string statusDescription = string.Empty;
            SyncHandlerStatus status = SyncHandlerStatus.Ok;
            DateTime? LastChange;
            // BiggestDT is overwritten with the floored watermark before any use, and it only
            // moves forward when rows are read.
            DateTime BiggestDT = DateTime.Now;
            DateTime oldestDateAllowed = new DateTime(1999, 1, 1, 0, 0, 0, 0);

            // A missing watermark becomes DateTime.MinValue, and anything before the start of 1999
            // is raised to that floor, since year 1 lies outside SQL Server's datetime range.
            LastChange = args.LastChange ?? DateTime.MinValue;
            if (LastChange < oldestDateAllowed) { LastChange = oldestDateAllowed; }
            BiggestDT = LastChange.Value;

            // This check runs before the try block. When the department-to-user-group option is
            // off, nothing is queried and the result is Error with no records and the floor date
            // as LastChange.
            if (!syncManager.SyncConnectionInfo.DepartmetToUserGroupActivated)
            {
                statusDescription = "Handler ikke aktivert!";
                this.OnMessage(statusDescription, MSLogType.Info);
                return new SyncRegisterResult() { Status = SyncHandlerStatus.Error, StatusDescription = statusDescription, RecordResults = new List<SyncRecordResult>(), LastChange = oldestDateAllowed };
            }

            // Each IncludeIDs entry must be a SyncFailedRecord, otherwise Cast throws here,
            // outside the try. DefaultIfEmpty(-1) gives the IN list at least one value when no
            // failed records are being retried.
            List<object> IncludeIDsAsList = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => x.ID).DefaultIfEmpty(-1).ToList();
            // A row qualifies when its employee was edited after the watermark or its department
            // dimension ID is in the retry list. Both sides convert with style 121, so the
            // comparison does not depend on the dmy dateformat set in the query.
            var updateIfStatement = "AND (convert(datetime,tle.LastEdit,121)>convert(datetime,@LastRegisterCompleted,121) OR d2.ID IN @FailedIdList)";
            // The inner joins keep only employees whose Dim2 department has a
            // DepartmentToUserGroup history row and who have an Employee history row themselves.
            // Pairs where either side was never registered are not selected at all.
            var queryString = $@"
set dateformat dmy;
select tle.EmployeeNumber
, d2.ID Dim2GroupId
, tle.LastEdit
from c..tl_Employee tle
inner join y..Dimensjon d2 ON d2.DimTall = tle.Dim2 AND d2.DimType = 2
inner join t..MobileWorkerRegistryHistory Dim2RH on Dim2RH.IDRef = d2.ID AND Dim2RH.TypeRef = {(int)Global.Common.RegistryHistoryTypes.DepartmentToUserGroup}
inner join t..MobileWorkerRegistryHistory EmpRH on EmpRH.IDRef = tle.EmployeeNumber AND EmpRH.TypeRef = {(int)Global.Common.RegistryHistoryTypes.Employee}
where 1 = 1
{updateIfStatement}";

            try
            {
                List<UniUserAssignToUserGroupModel> dataList = new List<UniUserAssignToUserGroupModel>();
                // The Uni connection is disposed right after the read; the registry helper below
                // works on the sync manager's own Connection.
                using (DbConnection conn = syncManager.UniConnectionInfo.OpenConnection())
                {
                    dataList = conn.Query<UniUserAssignToUserGroupModel>(queryString, new { LastRegisterCompleted = LastChange.Value.DateTime2CustomStringFormat(), FailedIDList = IncludeIDsAsList }).ToList();
                }

                if (dataList.Count > 0)
                {
                    this.OnMessage("Opplasting av ansatt till ansatt gruppe startet.", MSLogType.Info);

                    MWClient client = syncManager.integrationClient;
                    RegistryHistoryHelpLib registryHelpLib = new RegistryHistoryHelpLib(syncManager.Connection, client, syncManager.SyncConnectionInfo, syncManager.MobileWorker_CompanyNumber);

                    int progressCounter = 0;
                    int progressMaster = dataList.Count;

                    // Each pair produces one result record, preset to Error, which becomes Ok only
                    // after a successful POST.
                    foreach (UniUserAssignToUserGroupModel s in dataList)
                    {
                        progressCounter++;
                        this.OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, progressCounter, progressMaster, this.DisplayName)));

                        SyncRecordResult resultRecord = new SyncRecordResult();
                        resultRecord.PK = s.Dim2GroupId;
                        resultRecord.Status = SyncHandlerStatus.Error;

                        var uploadItem = new UserAssignToUserGroupModel();
                        int? employeeMwId = registryHelpLib.FindMwIdFromUniId(s.EmployeeNumber.ToString(), typeRef: (int)Global.Common.RegistryHistoryTypes.Employee);

                        // A missing employee MwId flags the employee for a later sync and records
                        // an Error for this pair without contacting Mobile Worker.
                        if (!employeeMwId.HasValue)
                        {
                            var failedDesc = registryHelpLib.FlagRecordForSync(s.EmployeeNumber.ToString(), typeRef: (int)Global.Common.RegistryHistoryTypes.Employee);
                            var descr = $"FEIL: Kunne ikke finne eller parse ansattnummer {s.EmployeeNumber} sin MwId for opplasting til ansattgruppe {s.Dim2GroupId}: {failedDesc}";
                            this.OnMessage(descr);
                            resultRecord.StatusDescription = descr;
                            resultRecord.Status = SyncHandlerStatus.Error;
                            resultRecords.Add(resultRecord);
                            continue;
                        }

                        uploadItem.UserId = employeeMwId;

                        int? employeeGroupMwId = registryHelpLib.FindMwIdFromUniId(s.Dim2GroupId.ToString(), typeRef: (int)Global.Common.RegistryHistoryTypes.DepartmentToUserGroup);

                        // A group without an MwId gets the same handling, flagging the group's
                        // DepartmentToUserGroup entry instead.
                        if (!employeeGroupMwId.HasValue)
                        {
                            var failedDesc = registryHelpLib.FlagRecordForSync(s.Dim2GroupId.ToString(), typeRef: (int)Global.Common.RegistryHistoryTypes.DepartmentToUserGroup);
                            var descr = $"FEIL: Kunne ikke finne eller parse ansattgruppenummer {s.Dim2GroupId} sin MwId for opplasting for ansatt {s.EmployeeNumber}: {failedDesc}";
                            this.OnMessage(descr);
                            resultRecord.StatusDescription = descr;
                            resultRecord.Status = SyncHandlerStatus.Error;
                            resultRecords.Add(resultRecord);
                            continue;
                        }

                        uploadItem.UserGroupId = employeeGroupMwId;

                        var result = client.POST("UserGroups/User", uploadItem);
                        if (result.Success)
                        {
                            resultRecord.Status = SyncHandlerStatus.Ok;
                            resultRecord.StatusDescription = "OK";

                            this.OnMessage($"Ansatt {s.EmployeeNumber} til ansatt gruppe {s.Dim2GroupId} lastet opp ok", MSLogType.Info);

                            // Success is recorded under the EmployeeAssignToUserGroup type, keyed
                            // by the group ID alone, so every employee of the same group writes to
                            // the same key.
                            registryHelpLib.UpdateOrInsertRegistryHistoryItem(s.Dim2GroupId.ToString(), (int)Global.Common.RegistryHistoryTypes.EmployeeAssignToUserGroup, "1", "", options: UpdateRegistryHistoryOptions.SetUploadedAt);
                        }
                        else
                        {
                            // ItemAlreadyExists or ExtIdAlreadyUsed writes a history row without
                            // SetUploadedAt and leaves the record at Error.
                            var unableToUploadBecauseMissingItemsInRegisterHistory = result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists || x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ExtIdAlreadyUsed);
                            if (unableToUploadBecauseMissingItemsInRegisterHistory == true)
                            {
                                resultRecord.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";
                                this.OnMessage($"Opplasting av ansatt {s.EmployeeNumber} til ansatt gruppe {s.Dim2GroupId} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");
                                registryHelpLib.UpdateOrInsertRegistryHistoryItem(s.Dim2GroupId.ToString(), (int)Global.Common.RegistryHistoryTypes.EmployeeAssignToUserGroup, "1", "", options: UpdateRegistryHistoryOptions.None);
                            }
                            else
                            {
                                resultRecord.StatusDescription = "failed!";
                                this.OnMessage($"FEIL: Opplasting av ansatt {s.EmployeeNumber} til ansatt gruppe id {s.Dim2GroupId}: {result.Message}", MSLogType.Error);
                                // The flag is ORed in, so one fatal response disables the
                                // remaining handlers for this session and a later non-fatal one
                                // cannot clear it.
                                syncManager.DisableAllHandlersinThisSession |= result.FatalError;
                            }
                        }

                        resultRecords.Add(resultRecord);
                    }

                    // The watermark advances to the newest LastEdit among all selected rows,
                    // failed ones included. Unless a failed pair is edited again, it comes back
                    // only through the retry list. Example: watermark T with rows edited at T+1
                    // and T+3 gives T+3.
                    var dtmax = dataList.Max(x => x.LastEdit);
                    BiggestDT = dtmax > BiggestDT ? dtmax : BiggestDT;

                    this.OnMessage("Opplasting av ansatt til ansatt gruppe ferdig.", MSLogType.Info);
                }
            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Error;
                // Returning the incoming watermark unchanged discards the progress of rows already
                // uploaded in this run.
                BiggestDT = (DateTime)LastChange;
                statusDescription = ex.Message.ToString();
                this.OnMessage(ex.ToString(), MSLogType.Error);
                syncManager.DisableAllHandlersinThisSession = true;
            }

            return new SyncRegisterResult() { Status = status, StatusDescription = statusDescription, RecordResults = resultRecords, LastChange = BiggestDT };
        }
    }
}
