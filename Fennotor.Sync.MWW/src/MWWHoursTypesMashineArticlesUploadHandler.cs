/*
 * Uploads changed machine articles from the source database to the remote AdditionalHourTypes
 * endpoint, but only when the UseMaskin setting is on. DoSync builds two SQL queries. One selects
 * articles of ArticleType 3 that changed since the last sync or are listed as failed, joined to
 * their registry history; the other lists articles of that type whose number matches an Activities
 * id, and these are only reported. Each selected row becomes an AdditionalHourTypeModel, which is
 * PATCHed when history exists, or POSTed and then PATCHed with its ExtId when it is new. Successes
 * are written back to registry history, and the returned LastChange is the newest LastEdit read,
 * or the starting date on failure.
 */
using Dapper;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Import.MWW;
using Fennotor.Sync.MWW;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.SyncService;
using Fennotor.Sync.MWW.UniModels;
using MWIntegration.Model;
using MWIntegration.Model.Models;
using MWIntegrationClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Fennotor.Sync.MWW
{
    internal class MWWHoursTypesMashineArticlesUploadHandler : MWSyncCommonHandler
    {
        public override int Type => (int)RegistryTypes.MWWHoursTypesMashineArticlesUpload;

        public MWWHoursTypesMashineArticlesUploadHandler(ISyncManager syncManager) : base(syncManager)
        {
            this.Name = "MWWHoursTypesMashineArticlesUploadHandler";
            this.DisplayName = "Maskinvarer - Opplasting";
            this.Description = this.DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            MWWSyncManager sm = this.SyncManager as MWWSyncManager;

            SyncHandlerStatus status = SyncHandlerStatus.Success;
            string statusDescription = "Status description";
            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            string sqlScript = "";
            string sqlScriptIdsWithIssues = "";
            // A missing or earlier last-change value is raised to this base date, so the SQL
            // comparison always receives a usable date; a null args.LastChange becomes the base
            // date.
            DateTime baseDate = new DateTime(1999, 1, 1, 0, 0, 0, 0);
            DateTime lastSync = args.LastChange ?? DateTime.MinValue;
            DateTime BiggestDT = DateTime.Now;
            if (lastSync < baseDate) { lastSync = baseDate; }
            // The initial DateTime.Now is always overwritten here. BiggestDT starts at the clamped
            // lastSync, which is the watermark returned when the handler is disabled, finds no
            // rows or catches an exception.
            BiggestDT = lastSync;
            int progressCounter = 0;

            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, 1, 1, this.DisplayName)));
            // A disabled handler returns success without querying, with the clamped lastSync as
            // LastChange, so a null start comes back as the base date.
            if (!sm.SyncConnectionInfo.UseMaskin)
            {
                OnMessage(this.DisplayName + " deaktivert", MSLogType.Information);
                return new SyncRegisterResult()
                {
                    Status = status,
                    StatusDescription = "Handler deaktivert",
                    RecordResults = recordResults,
                    LastChange = BiggestDT
                };
            }

            // IncludeIDs must be a List<object> of SyncFailedRecord items. DefaultIfEmpty keeps at
            // least one element in the list, so the IN @FailedIds clause always has values to
            // expand.
            var IncludeIDs = (args.IncludeIDs as List<object>).Cast<SyncFailedRecord>().Select(x => x.ID).DefaultIfEmpty("").ToList();

            // lastSync is sent as a string from DateTime2CustomStringFormat, and both sides of the
            // comparison are converted with style 121 on the server. Failed ids are selected
            // regardless of their LastEdit.
            string sqlWhere = $"AND (convert(datetime,vr.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR vr.Varenr IN @FailedIds)";
            // set dateformat dmy fixes how day and month are read from date strings. COLLATE
            // DATABASE_DEFAULT on both join sides avoids a collation conflict between the two
            // databases. RegHistoryId is null for an article without history, which selects the
            // POST path below. Articles whose number appears in Activities and history rows marked
            // deleted are excluded, and ascending LastEdit uploads the oldest first.
            sqlScript += $@"set dateformat dmy;
select vr.Varenr
    , vr.Varenavn1
    , vr.LastEdit
    , isnull(vr.status,0) status
    , rh.ID RegHistoryId
    , rh.MwId
from c..varer vr
left join t..MobileWorkerRegistryHistory rh on rh.IDRef COLLATE DATABASE_DEFAULT = vr.Varenr COLLATE DATABASE_DEFAULT AND rh.TypeRef = {(int)Global.Common.RegistryHistoryTypes.HourType}
where ISNULL(vr.ArticleType,-1)=3
    and vr.Varenr not in (select cast(ActivityID as varchar(25)) from t..Activities)
    AND ISNULL(rh.Deleted, 0) <> 1
    {sqlWhere}
order by vr.LastEdit asc;";

            // This query uses the same article type but keeps only numbers that do appear in
            // Activities; the main query leaves these out, and they are only reported.
            sqlScriptIdsWithIssues = $@"select Varenr,Varenavn1 from c..varer where ISNULL(ArticleType,-1)=3 and Varenr in (select cast(ActivityID as varchar(25)) from t..Activities);";

            try
            {

                List<UniHourTypeMachineModel> data = new List<UniHourTypeMachineModel>();
                List<UniHourTypeMachineModel> dataIdsWithIssues = new List<UniHourTypeMachineModel>();

                // Both queries share one connection, which is closed before any remote call.
                using (IDbConnection conn = sm.UniConnectionInfo.OpenConnection())
                {
                    data = conn.Query<UniHourTypeMachineModel>(sqlScript,
                        new
                        {
                            LastRegisterCompleted = Helpers.HelpFunctions.DateTime2CustomStringFormat(lastSync),
                            FailedIds = IncludeIDs
                        }).ToList();
                    dataIdsWithIssues = conn.Query<UniHourTypeMachineModel>(sqlScriptIdsWithIssues).ToList();
                }

                if (dataIdsWithIssues.Count > 0)
                {
                    foreach (var item in dataIdsWithIssues)
                    {
                        OnMessage($"Maskin vare " + item.Varenr + " - " + item.Varenavn1 + " har dårlig id.", MSLogType.Information);
                    }
                }

                if(data.Count > 0)
                {

                    MWIntegrationClient.MWClient integrationClient = sm.integrationClient;
                    MWW.History.RegistryHistoryHelpLib historyItemHelper = new MWW.History.RegistryHistoryHelpLib(sm.Connection, integrationClient, sm.SyncConnectionInfo, sm.MobileWorker_CompanyNumber);

                    foreach (var row in data)
                    {
                        progressCounter++;
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, progressCounter, data.Count, this.DisplayName)));

                        // Each record starts as failed. Only the success path and the two no-data
                        // paths set Status to Success.
                        SyncRecordResult recordResult = new SyncRecordResult();
                        recordResult.PK = row.Varenr;
                        recordResult.Status = SyncHandlerStatus.Error;
                        recordResult.StatusDescription = "Failed!";

                        AdditionalHourTypeModel model = new AdditionalHourTypeModel();
                        model.AdditionalHourTypeKey = row.Varenr;
                        // A null name becomes empty, and a name over 128 characters is cut to its
                        // first 128, so a 150-character name loses its last 22.
                        model.Name = row.Varenavn1 ?? string.Empty;
                        model.Name = model.Name.Length > 128 ? model.Name.Substring(0, 128) : model.Name;
                        // isnull(status,0) in the query turns a missing status into 0, so only
                        // rows whose status equals 280101 are sent as inactive.
                        model.IsActive = row.Status != 280101;

                        int? id = row.MwId;
                        int? regHistoryId = row.RegHistoryId;
                        ExecuteResult<AdditionalHourTypeModel> hourTypeResult;
                        // A history row leads to an update by id. A missing or zero MwId is first
                        // resolved through MapMwId, with the same error and no-data handling as
                        // the employee upload.
                        if (regHistoryId.HasValue)
                        {
                            if(!id.HasValue || id == 0)
                            {
                                MWW.History.RegistryHistoryHelpLib.MappingResult mapping = historyItemHelper.MapMwId(row.Varenr, string.Empty, (int)Global.Common.RegistryHistoryTypes.HourType);
                                if (mapping.IsError)
                                {
                                    OnMessage(mapping.ErrorMessage);
                                    recordResult.StatusDescription = mapping.ErrorMessage;
                                    recordResult.Status = SyncHandlerStatus.Error;
                                    recordResults.Add(recordResult);
                                    continue;
                                }
                                else if (mapping.IsNoDataReturned)
                                {
                                    // The remote side returned no data, so the history row is
                                    // deleted and the record counts as successful.
                                    historyItemHelper.DeleteRegistryHistoryItem(row.Varenr, (int)Global.Common.RegistryHistoryTypes.HourType);
                                    string msg = $"FEIL: {row.Varenr} - {model.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                    OnMessage(msg);
                                    recordResult.StatusDescription = msg;
                                    recordResult.Status = SyncHandlerStatus.Success;
                                    recordResults.Add(recordResult);
                                    continue;
                                }
                                id = mapping.MwId;
                            }

                            hourTypeResult = integrationClient.PATCH<AdditionalHourTypeModel>($"AdditionalHourTypes/{id}", model); //Update
                        }
                        else
                        {
                            // New items are POSTed. When the remote side reports the ExtId as
                            // already used, MapMwIdFromKey looks up the existing item by key so it
                            // can be adopted instead of failing.
                            hourTypeResult = integrationClient.POST<AdditionalHourTypeModel>("AdditionalHourTypes", model); //Insert
                            MWW.History.RegistryHistoryHelpLib.MappingResult mwIdFromKey = new MWW.History.RegistryHistoryHelpLib.MappingResult();
                            if (!hourTypeResult.Success && hourTypeResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ExtIdAlreadyUsed) == true)
                            {
                                OnMessage($"INFO: Prøvde å opprette {model.AdditionalHourTypeKey} - {model.Name} men nøkkelen er allerede i bruk. Forsøker å mappe data opp mot eksisterende Key på Mobile Worker.");
                                mwIdFromKey = historyItemHelper.MapMwIdFromKey(model.AdditionalHourTypeKey, (int)Global.Common.RegistryHistoryTypes.HourType);
                                if (mwIdFromKey.IsError)
                                {
                                    OnMessage(mwIdFromKey.ErrorMessage);
                                    recordResult.StatusDescription = mwIdFromKey.ErrorMessage;
                                    recordResult.Status = SyncHandlerStatus.Error;
                                    recordResults.Add(recordResult);
                                    continue;
                                }
                                else if (mwIdFromKey.IsNoDataReturned)
                                {
                                    // Unlike the mapping path above, no history row is deleted
                                    // here, since regHistoryId is null on this path.
                                    string msg = $"FEIL: {model.AdditionalHourTypeKey} - {model.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                    OnMessage(msg);
                                    recordResult.StatusDescription = msg;
                                    recordResult.Status = SyncHandlerStatus.Success;
                                    recordResults.Add(recordResult);
                                    continue;
                                }
                            }

                            // Runs when the POST created the item or the key lookup reported
                            // success. mwIdFromKey keeps its freshly constructed values when the
                            // POST failed for any other reason.
                            if (hourTypeResult.Success || mwIdFromKey.IsRetrievedSuccessfully)
                            {
                                // The ExtId is built from the article number and company number,
                                // then sent in a second PATCH to the id taken from the POST result
                                // or from the key lookup.
                                model.AdditionalHourTypeExtId = HelpFunctions.MakeExtId(row.Varenr, sm.MobileWorker_CompanyNumber); //Set the extid! Vital for patch!

                                if (hourTypeResult.Success) id = hourTypeResult.Data.AdditionalHourTypeId;
                                else id = mwIdFromKey.MwId;

                                ExecuteResult<AdditionalHourTypeModel> patchExtidResult = integrationClient.PATCH<AdditionalHourTypeModel>($"AdditionalHourTypes/{id}", model);
                                // If the POST succeeded but the ExtId PATCH failed, the POST
                                // result stays in hourTypeResult and the item still counts as
                                // uploaded. A successful PATCH replaces the result, which turns an
                                // adopted item into a success; if the PATCH for an adopted item
                                // fails, the failed POST result remains and the row ends in the
                                // error branch.
                                if(hourTypeResult.Success && !patchExtidResult.Success)
                                {
                                    OnMessage($"INFO: {model.AdditionalHourTypeKey} - {model.Name} ble eksportert men feilet å sette ExtId for SyncPoint");
                                }else if (patchExtidResult.Success)
                                {
                                    hourTypeResult = patchExtidResult;
                                }
                            }
                        }

                        if (hourTypeResult.Success)
                        {
                            OnMessage($"Maskinvare " + row.Varenr + " - " + row.Varenavn1 + " oppdatert.", MSLogType.Information);
                            recordResult.Status = SyncHandlerStatus.Success;
                            recordResult.StatusDescription = "OK";
                            // The history row gets the uploaded-at flag plus the remote id and
                            // modify date from whichever result ended up in hourTypeResult.
                            historyItemHelper.UpdateOrInsertRegistryHistoryItem(row.Varenr, (int)Global.Common.RegistryHistoryTypes.HourType, "1", "", MWW.History.UpdateRegistryHistoryOptions.SetUploadedAt,
                                hourTypeResult.Data.AdditionalHourTypeId, hourTypeResult.Data.ModifyDate);
                        } else if (hourTypeResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists) == true)
                        {
                            // A history row without ids is written so that the next run takes the
                            // update path and maps the id, but Status stays Error for this run.
                            recordResult.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";
                            OnMessage($"Opplasting av maskinvare {row.Varenr} - {row.Varenavn1} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");
                            historyItemHelper.UpdateOrInsertRegistryHistoryItem(row.Varenr, (int)Global.Common.RegistryHistoryTypes.HourType, "1", "");
                        }
                        else 
                        {
                            OnMessage("Maskin vare " + row.Varenr + " - " + row.Varenavn1 + " opplasting feilet. " + hourTypeResult.Message, MSLogType.Error);
                            // The |= operator keeps any earlier fatal flag, so one fatal result
                            // disables the other handlers for the rest of the session.
                            sm.DisableAllHandlersinThisSession |= hourTypeResult.FatalError;
                        }

                        recordResults.Add(recordResult);
                        // Every tenth row that reaches this point renews the settings lock, and a
                        // failure is only logged. A row that leaves through continue does not
                        // renew it.
                        if (progressCounter % 10 == 0)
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
                    // The watermark moves to the newest LastEdit over all queried rows, failed
                    // ones included, and a null LastEdit counts as the current value. Example: a
                    // lastSync of 08:00 with rows at 07:00 and 09:15 gives 09:15. With no rows,
                    // the clamped lastSync is returned.
                    DateTime maxDate = data.Max(x => x.LastEdit ?? BiggestDT);
                    BiggestDT = maxDate > BiggestDT ? maxDate : BiggestDT;
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the loop, disables all handlers for the session and resets
                // the watermark to lastSync, so the next run reads the same range. Results
                // collected before the failure are still returned.
                status = SyncHandlerStatus.Error;
                statusDescription = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLogType.Error);
                sm.DisableAllHandlersinThisSession = true;
                BiggestDT = lastSync;

            }

            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = recordResults,
                LastChange = BiggestDT
            };
        }
    }
}
