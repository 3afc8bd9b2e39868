/*
 * Uploads changed employees from the source database to the remote integration API as one sync
 * handler step. DoSync configures an EmployeeRepository from the connection settings and runs the
 * two retrigger methods before any rows are read, so the lastedit values they refresh are already
 * in place. It then loads changed and previously failed employees. Each row is either skipped, or
 * mapped to a remote id, uploaded through EmployeeSyncService and recorded in registry history,
 * and AddRecordResult collects each outcome into the shared recordResults list. The returned
 * LastChange is the newest LastEdit seen, or the starting date when nothing was read or an
 * exception stopped the run.
 */
using Dapper;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.SyncService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.Data.UniModels;
using MWIntegration.Model.Models;
using MWIntegration.Model;
using MWIntegrationClient;

namespace Fennotor.Sync.MWW
{
    internal class MWWEmployeesUploadHandler : MWSyncCommonHandler
    {
        public override int Type => (int)RegistryTypes.MWWEmployeesUpload;
        /// <summary>
        /// Outcome per employee number for the current run. DoSync replaces the list at the start
        /// and AddRecordResult appends to it, so results from an earlier run are never returned
        /// again.
        /// </summary>
        List<SyncRecordResult> recordResults = new List<SyncRecordResult>();

        public MWWEmployeesUploadHandler(ISyncManager syncManager) : base(syncManager)
        {
            this.Name = "MWWEmployeesUploadHandler";
            this.DisplayName = "Ansatte - Opplasting";
            this.Description = this.DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            MWWSyncManager sm = this.SyncManager as MWWSyncManager;
            recordResults = new List<SyncRecordResult>();
            var employeeRepository = new Fennotor.Sync.MWW.Data.Repositories.EmployeeRepository(sm.Connection, sm.UniConnectionInfo);
            // The repository filters out invalid records only when both settings are off. With
            // separate messages off and upload-without-email off the flag is true; turning on
            // either setting makes it false and lets those rows through.
            employeeRepository.ExcludeNotValidRecords = !sm.SyncConnectionInfo.ShowSeparateMessagesForNotHandledRecords && !sm.SyncConnectionInfo.UploadEmployeesWithoutEMail;
            // The department dimension id is passed only when department upload is on and a
            // configured dimension is not deactivated. Otherwise DimensionTypeAsDepartamentId
            // keeps the repository's default.
            if(sm.SyncConnectionInfo.UploadEmployeeDepartment && sm.SyncConnectionInfo.DimensionAsDepartament != null && !sm.SyncConnectionInfo.DimensionAsDepartament.Deactivated)
            {
                employeeRepository.DimensionTypeAsDepartamentId = sm.SyncConnectionInfo.DimensionAsDepartament?.DimensionTypeId;
            }

            //Here we will trigger updates for Employees In Uni that previously did not show upp due to mail filtering. Avoid need to manually change these employees versjon!
            TriggerUploademployeesWithoutMailOnceOnSettingEnabled(sm.Connection, sm.SyncConnectionInfo.UploadEmployeesWithoutEMail);
            // Both triggers run before GetSyncData so that any lastedit values they reset are in
            // place when rows are selected. Each one touches the whole employee table at most once
            // per enabling of its setting.
            TriggerUploadEmployeesOnSyncDepartmentSettingEnabled(sm.Connection, sm.SyncConnectionInfo.UploadEmployeeDepartment);

            // IncludeIDs must be a List<object> of SyncFailedRecord items; a null list or another
            // element type throws here, outside the try block. DefaultIfEmpty keeps the id list
            // non-empty: with no failed records it holds only -1.
            List<object> failedIds = (args.IncludeIDs as List<object>).Cast<SyncFailedRecord>().Select(x => x.ID).DefaultIfEmpty(-1).ToList();

            // The normalized date is both the starting watermark and the value returned when no
            // rows are found or the run fails, so neither case moves the watermark forward.
            DateTime normalizedLastModifyDate = employeeRepository.GetNormalizedLastModifyDate(args.LastChange);
            DateTime BiggestDT = normalizedLastModifyDate;

            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, 1, 1, this.DisplayName)));

            try
            {
                

                // The count of employees without email is reported only under the same condition
                // that sets ExcludeNotValidRecords, since only then are they left out of rows.
                if (!sm.SyncConnectionInfo.ShowSeparateMessagesForNotHandledRecords && !sm.SyncConnectionInfo.UploadEmployeesWithoutEMail)
                {
                    var countExcludeDueToMissingMail = employeeRepository.GetCountEmployeesWithoutMail(args.LastChange, failedIds);
                    if (countExcludeDueToMissingMail > 0)
                    {
                        OnMessage($"{countExcludeDueToMissingMail} ansatte mangler e-post, og vil hoppet for opplasting");
                    }
                }

                var rows = employeeRepository.GetSyncData(args.LastChange, failedIds, sm.SyncConnectionInfo);

                if (rows.Count > 0)
                {
                    EmployeeSyncService employeeSyncService = new EmployeeSyncService(sm.Connection, sm.SyncConnectionInfo, sm.integrationClient, sm.MobileWorker_CompanyNumber, sm.MobileWorker_CompanyID);
                    if (sm.SyncConnectionInfo.SetSellersAsSupervisors) OnMessage("INFO: Brukere registrert som selgere blir lastet opp som supervisor/ansvarlig på MobileWorker");
                    int counter = 0;
                    foreach (UniEmployeeModel employee in rows)
                    {
                        counter++;
                        // Progress counts every row, including ones that SkipEmployeeUpload passes
                        // over, so the total always equals rows.Count.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, counter, rows.Count, this.DisplayName)));

                        // Only inactive employees can be skipped, and a skipped row gets no
                        // message and no record result.
                        if (!SkipEmployeeUpload(employee))
                        {
                            // A missing registry history row means the employee has no upload
                            // history, so Upload is told to create rather than update.
                            bool newItem = employee.RegHistoryId == null;
                            int? userId = employee.MwId;
                            
                            // A new helper is built per employee from the same connection and
                            // client; it performs the id mapping and the history writes for that
                            // employee.
                            MWW.History.RegistryHistoryHelpLib historyItemHelper = new MWW.History.RegistryHistoryHelpLib(sm.Connection, sm.integrationClient, sm.SyncConnectionInfo, sm.MobileWorker_CompanyNumber);

                            // Mapping to MobileWorker ID if it is missing for an existing item.
                            if (!newItem && (userId == null || userId == 0))
                            {
                                MWW.History.RegistryHistoryHelpLib.MappingResult mapping = historyItemHelper.MapMwId(employee.EmployeeNumber.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Employee);
                                // A mapping error marks the record failed and moves on without
                                // uploading.
                                if (mapping.IsError)
                                {
                                    OnMessage(mapping.ErrorMessage);
                                    AddRecordResult(employee.EmployeeNumber.ToString(), false);
                                    continue;
                                }
                                else if (mapping.IsNoDataReturned)
                                {
                                    // When the remote side returns no data, the history row is
                                    // deleted and the record counts as successful, so it is not
                                    // reported back as failed.
                                    historyItemHelper.DeleteRegistryHistoryItem(employee.EmployeeNumber.ToString(), (int)Global.Common.RegistryHistoryTypes.Employee);
                                    string msg = $"FEIL: {employee.EmployeeNumber} - {employee.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                    OnMessage(msg);
                                    AddRecordResult(employee.EmployeeNumber.ToString(), true);
                                    continue;
                                }
                                userId = mapping.MwId;
                            }

                            // userId is the stored or freshly mapped remote id for existing items;
                            // for new items it is passed through as read.
                            ExecuteResult<UserModel> result = employeeSyncService.Upload(employee, newItem, userId, historyItemHelper);

                            if (result.Success)
                            {
                                OnMessage($"Ansatt {employee.EmployeeNumber} - {employee.Name} - {employee.MailAdr} oppdatert.", MSLogType.Information);
                                
                                // On success the history row gets the uploaded-at flag plus the
                                // remote UserId and ModifyDate.
                                historyItemHelper.UpdateOrInsertRegistryHistoryItem(employee.EmployeeNumber.ToString(), (int)Global.Common.RegistryHistoryTypes.Employee, "1", "", MWW.History.UpdateRegistryHistoryOptions.SetUploadedAt,
                                    result.Data.UserId, result.Data.ModifyDate);


                                
                            }
                            else if (result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists) == true)
                            {
                                OnMessage($"Opplasting av ansatt {employee.EmployeeNumber} - {employee.Name} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");
                                // ItemAlreadyExists means the remote item exists but no history
                                // does. A history row without ids is written, so the next run
                                // takes the existing-item path and maps the id, while this record
                                // still ends as failed below.
                                historyItemHelper.UpdateOrInsertRegistryHistoryItem(employee.EmployeeNumber.ToString(), (int)Global.Common.RegistryHistoryTypes.Employee, "1", "");
                            }
                            else
                            {
                                // An inactive employee that is unknown on the remote side is
                                // logged as information and counted as successful, because it
                                // cannot be updated until it is reactivated.
                                if (employee.NotActive && result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ValidationMsgItemNotExists) == true)
                                {
                                    OnMessage($"INFO: Ansatt {employee.EmployeeNumber} - {employee.Name} kunne ikke oppdateres i Mobile Worker da bruker ikke finnes og er deaktivert i Uni Økonomi V3. For å synkronisere endringer vennligst sett ansatt som aktivert i Uni.", MSLogType.Information);
                                    AddRecordResult(employee.EmployeeNumber.ToString(), true);
                                    continue;
                                }

                                OnMessage($"Ansatt {employee.EmployeeNumber} - {employee.Name} opplasting feilet. {result.Message}", MSLogType.Error);
                                // The |= operator keeps an earlier fatal flag set: one fatal
                                // result disables the remaining handlers for the session, and
                                // later successes never clear it.
                                sm.DisableAllHandlersinThisSession |= result.FatalError;
                            }

                            // Reached after success, after the ItemAlreadyExists branch and after
                            // plain failures. The ItemAlreadyExists case records false because
                            // result.Success is false.
                            AddRecordResult(employee.EmployeeNumber.ToString(), result.Success);

                            // Every tenth row that reaches this point renews the settings lock,
                            // and a failure here is only logged so the upload continues. A
                            // multiple-of-ten row that was skipped or left through continue does
                            // not renew it.
                            if (counter % 10 == 0)
                            {
                                try
                                {
                                    sm.SettingProvider.GetLock();
                                }
                                catch (Exception ex)
                                {
                                    OnMessage(ex.Message, MSLogType.Error);
                                }
                            }
                        }
                    }

                    // The watermark advances to the newest LastEdit across all read rows, failed
                    // and skipped ones included, and a null LastEdit counts as the current
                    // watermark. Example: a start of 10:00 with rows at 09:00, null and 11:30
                    // gives 11:30, while rows all before 10:00 keep 10:00.
                    DateTime maxDate = rows.Max(x => x.LastEdit ?? BiggestDT);
                    BiggestDT = maxDate > BiggestDT ? maxDate : BiggestDT;
                }
                else
                {
                    // Nothing was read: the run reports success with the unchanged normalized date
                    // and an empty result list.
                    return new SyncRegisterResult()
                    {
                        Status = SyncHandlerStatus.Success,
                        StatusDescription = "",
                        LastChange = normalizedLastModifyDate,
                        RecordResults = recordResults
                    };
                }
            }
            catch (Exception ex)
            {
                OnMessage(ex.ToString(), MSLogType.Error);
                // Any exception aborts the remaining rows and disables all handlers for this
                // session. Results gathered so far are still returned with the starting watermark.
                sm.DisableAllHandlersinThisSession = true;
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Error,
                    StatusDescription = ex.Message.ToString(),
                    RecordResults = recordResults,
                    LastChange = normalizedLastModifyDate
                };
            }

            return new SyncRegisterResult()
            {
                Status = SyncHandlerStatus.Success,
                StatusDescription = "",
                RecordResults = recordResults,
                LastChange = BiggestDT
            };
        }

        /// <summary>
        /// Forces one full re-upload when uploads without email are turned on: touching lastedit on
        /// every employee makes them all count as changed, and the MSSettings marker keeps this
        /// from repeating on later runs. Turning the setting off deletes the marker, so enabling it
        /// again triggers once more.
        /// </summary>
        private void TriggerUploademployeesWithoutMailOnceOnSettingEnabled(IUniClientConnection conn, bool uploademployeesWithoutMail)
        {
            //If setting is false, we should clean out the MSSetting if it exists
            if (!uploademployeesWithoutMail)
            {
                conn.Execute("delete from t..MSSettings where SKey = 'MobileWorker_EmployeeswithoutMailsTriggered' ");
                return;
            }

            // if we already have triggered, do not trigger again!
            if (conn.GetSQL<int>("select count(0) from t..MSSettings where SKey = 'MobileWorker_EmployeeswithoutMailsTriggered'") > 0)
                return;

            //We must retrigger the update
            conn.Execute("update c..tl_employee set lastedit = getdate() ");
            conn.Execute("insert into t..MSSettings (SKey,SValue,TimeStamp,Enabled) values ('MobileWorker_EmployeeswithoutMailsTriggered','1',getdate(),1) ");
        }

        /// <summary>
        /// Uses the same once-per-enabling pattern as the email trigger, keyed by its own
        /// MSSettings marker, so every employee is marked changed once when department upload is
        /// turned on.
        /// </summary>
        private void TriggerUploadEmployeesOnSyncDepartmentSettingEnabled(IUniClientConnection conn, bool uploadEmployeeDepartment)
        {
            //If setting is false, we should clean out the MSSetting if it exists
            if (!uploadEmployeeDepartment)
            {
                conn.Execute("delete from t..MSSettings where SKey = 'MobileWorker_EmployeeDepartmentSyncTriggered' ");
                return;
            }

            // if we already have triggered, do not trigger again!
            if (conn.GetSQL<int>("select count(0) from t..MSSettings where SKey = 'MobileWorker_EmployeeDepartmentSyncTriggered'") > 0)
                return;

            //We must retrigger the update
            conn.Execute("update c..tl_employee set lastedit = getdate() ");
            conn.Execute("insert into t..MSSettings (SKey,SValue,TimeStamp,Enabled) values ('MobileWorker_EmployeeDepartmentSyncTriggered','1',getdate(),1) ");
        }

        private void CheckEmployeesUploadedToMW(MWWSyncManager sm)
        {
        }

        /// <summary>
        /// Active employees are never skipped. An inactive one is skipped when its email fails
        /// ValidateEmail or when it has no registry history, so an inactive employee without
        /// history is not created remotely.
        /// </summary>
        private bool SkipEmployeeUpload(UniEmployeeModel employee)
        {
            if (employee.NotActive)
            {
                if (!Fennotor.Sync.MWW.Helpers.HelpFunctions.ValidateEmail(employee.MailAdr))
                {
                    return true;
                }

                //just check that we have a mapping between uni an mw. If not, do not re-upload an inactive employee!
                if (!employee.RegHistoryId.HasValue)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps the flag to Success with "OK" or Error with "Failed", keyed by the employee number
        /// string.
        /// </summary>
        private void AddRecordResult(string pk, bool status)
        {
            SyncRecordResult recordResult = new SyncRecordResult();
            recordResult.PK = pk;
            recordResult.Status = status ? SyncHandlerStatus.Success : SyncHandlerStatus.Error;
            recordResult.StatusDescription = status ? "OK" : "Failed";
            recordResults.Add(recordResult);
        }
    }

    internal class UserExt
    {

        public int? UserId { get; set; }
        public string UserExtId { get; set; }
        public string EmployeeNumber { get; set; }


    }
}
