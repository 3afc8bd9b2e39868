/*
 * Uploads activity rows from the source database to a remote integration service as hour types,
 * expense types or additional hour types, and records each outcome in a registry history bridge
 * table. DoSync runs one SQL query that picks activities changed since the last sync or listed as
 * failed, joined with their bridge rows and with the configured id lists that choose each
 * activity's endpoint. Each row then either has its remote id resolved and is PATCHed, or is
 * POSTed as new, with key-based mapping when the key is already in use. Per-record results are
 * collected, and the returned LastChange is the newest LastEdit seen.
 */
using Dapper;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.UniModels;
using MWIntegration.Model;
using MWIntegrationClient;
using System;
using System.Collections.Generic;
using System.Linq;
using RestSharp.Extensions;
using static Fennotor.Sync.MWW.Helpers.HelpFunctions;
using ExpenseTypeModel = MWIntegration.Model.ExpenseTypeModel;

namespace Fennotor.Sync.MWW
{
    /// <summary>
    /// Sync handler that pushes activities one way, from the source database to the integration
    /// client; everything happens inside DoSync, and the base class supplies OnProgress, OnMessage
    /// and the SyncManager.
    /// </summary>
    class MWWHoursTypesUploadSyncHandler : MWWSetupHandler
    {
        /// <summary>
        /// Bridge type reference used for this handler's rows in the registry history table: it
        /// filters the SQL join and is passed to every mapping, delete and upsert call below,
        /// whichever endpoint the activity goes to.
        /// </summary>
        private const int HourTypeBridgeRef = (int)Global.Common.RegistryHistoryTypes.HourType;

        /// <summary>
        /// Registry type key under which the sync manager keeps this handler's watermark and failed
        /// records.
        /// </summary>
        public override int Type => (int)RegistryTypes.MWWHoursTypesUpload;
        /// <summary>
        /// DisplayName doubles as the description and as the label on every progress event raised
        /// in DoSync.
        /// </summary>
        public MWWHoursTypesUploadSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "MWWHoursTypesUploadSyncHandler";
            DisplayName = "Timearter - Opplasting";
            Description = DisplayName;
        }

        /// <summary>
        /// Works in three stages: it builds the query parameters and watermark, reads the candidate
        /// activities and the machine article numbers on one connection, then uploads row by row
        /// and collects a SyncRecordResult for each row that gets past the skip checks. The
        /// returned LastChange is the watermark the next run passes back in as args.LastChange.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var syncManager = SyncManager as MWWSyncManager;
            SyncHandlerStatus status = SyncHandlerStatus.Success;
            string statusDescription = "Status description";
            var results = new List<SyncRecordResult>();
            string sql = string.Empty;
            string sqlWhere = string.Empty;
            // Floor date for the watermark: a null LastChange, which becomes DateTime.MinValue, or
            // any value older than this counts as a first run.
            var zeroDate = new DateTime(1999, 1, 1, 0, 0, 0, 0);
            DateTime lastSync = args.LastChange ?? DateTime.MinValue;
            bool hasLastSync = true;
            DateTime BiggestDT = DateTime.Now;
            // On a first run hasLastSync turns false, which adds the active-only filter further
            // down, and lastSync is raised to the floor, so the returned LastChange is never below
            // the floor date.
            if (lastSync < zeroDate)
            {
                hasLastSync = false;
                lastSync = zeroDate;
            }

            // The watermark starts at the effective last sync and only moves forward, after all
            // rows have been processed.
            BiggestDT = lastSync;

            int record = 0;

            // Shows the progress bar as one step of one before the database queries run; the
            // per-record loop later replaces this with record counts.
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, 1, 1, DisplayName))); //Start the progress bar

            // Failed records from earlier runs come in as SyncFailedRecord objects inside a
            // List<object>; their IDs are collected, and an empty list becomes a single -1 so the
            // IN clause always has at least one value. This line sits outside the try block, so a
            // cast failure here reaches the caller.
            var includedid = ((List<object>)args.IncludeIDs).Cast<SyncFailedRecord>().Select(x => x.ID).ToList().DefaultIfEmpty(-1).ToList();
            // A row qualifies if its LastEdit is later than the watermark or if its id is in the
            // failed list, so failed records are retried even when they have not been edited. Both
            // sides are converted with style 121 before they are compared.
            var IncludeIdsSql = "AND (convert(datetime,ac.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR ac.ActivityId IN @FailedIds)";
            var TimeArtAsHourStatusesList = new List<int>();
            // A null or empty configured list is replaced with a single 0, so the SQL IN clause is
            // never empty; the hour type flag is then set only for an activity whose id is 0.
            if (syncManager.SyncConnectionInfo.TimeartsAsHourStatusesList != null && syncManager.SyncConnectionInfo.TimeartsAsHourStatusesList.Count > 0)
            {
                TimeArtAsHourStatusesList = syncManager.SyncConnectionInfo.TimeartsAsHourStatusesList;
            }
            else
            {
                TimeArtAsHourStatusesList.Add(0);
            }

            // Same fallback for the expense type list: an empty or missing setting leaves
            // mw_is_expense_status at 0 for every activity except id 0.
            var TimeartAsExpenseTypeList = new List<int>();
            if (syncManager.SyncConnectionInfo.TimeartAsExpenseTypeList != null && syncManager.SyncConnectionInfo.TimeartAsExpenseTypeList.Count > 0)
            {
                TimeartAsExpenseTypeList = syncManager.SyncConnectionInfo.TimeartAsExpenseTypeList;
            }
            else
            {
                TimeartAsExpenseTypeList.Add(0);
            }
            // Left joins keep every activity: rh holds the bridge row for this type, matched by
            // the activity id cast to varchar, and each subquery yields Enabled 1 only for ids in
            // its list, so the ISNULL columns become 0/1 flags. Bridge rows marked Deleted are
            // filtered out. abs() normalises NotActive to a non-negative value. HourTypeBridgeRef
            // is a constant integer, so interpolating it does not depend on user input.
            sql += $@"set dateformat dmy;
select ActivityID
    , ActivityName
    , ActivityType
    , ArticleRef
    , ActivityGroups
    , PriceCollectionRef
    , ToInvoice
    , GroupLevelInvoice
    , abs(ISNULL(NotActive,0)) as NotActive
    , PriceFromArticle
    , NeedExplaination
    , IsMachineActivity
    , ISNULL(TimeartsHourStatuses.Enabled,0) as mw_is_hour_status
    , ISNULL(TimeartsAsExpense.Enabled,0) as mw_is_expense_status
    , rh.ID RegHistoryId
    , rh.MwId
    , ac.LastEdit
from t..Activities ac
left join t..MobileWorkerRegistryHistory rh on rh.IDRef = cast(ac.ActivityID as varchar) AND rh.TypeRef = {HourTypeBridgeRef}
left join (select ActivityID as TID,1 as Enabled from t..Activities WHERE ActivityID IN @TimeArtAsHourStatusesList) as TimeartsHourStatuses on ac.ActivityID = TimeartsHourStatuses.TID
left join (select ActivityID as TID,1 as Enabled from t..Activities WHERE ActivityID IN @TimeartAsExpenseTypeList) as TimeartsAsExpense on ac.ActivityID = TimeartsAsExpense.TID
where 1=1
AND ISNULL(rh.Deleted, 0) <> 1
{IncludeIdsSql}";

            // On a first run inactive activities are left out, so items are never created remotely
            // only to be inactive; later runs do include them, so deactivations are still sent.
            if (!hasLastSync)
            {
                sql += @"
and ISNULL(NotActive,0)=0 ";
            }
            try
            {
                var machineArticleNumbers = new List<string>();
                var hourTypes = new List<UniHourTypeModel>();
                // Both queries share one connection, which is disposed before any REST call is
                // made.
                using (var cnn = syncManager.UniConnectionInfo.OpenConnection())
                {
                    // Dapper expands the three list parameters into IN lists; the watermark is
                    // passed as a formatted string, which the SQL converts with style 121.
                    hourTypes = cnn.Query<UniHourTypeModel>(sql, new {
                        LastRegisterCompleted = HelpFunctions.DateTime2CustomStringFormat(lastSync),
                        FailedIds = includedid, TimeArtAsHourStatusesList,TimeartAsExpenseTypeList}).ToList();
                    // Article numbers of the configured article type; an activity whose id matches
                    // one of them is skipped in the loop.
                    string articleSql = "select Varenr from c..varer where ArticleType = 3";
                    machineArticleNumbers = cnn.Query<string>(articleSql).ToList();
                }

                // With no candidate rows the loop and the watermark update are both skipped, so
                // LastChange stays equal to lastSync.
                if (hourTypes.Count > 0)
                {
                    var integrationClient = syncManager.integrationClient;
                    // One helper instance handles all bridge reads and writes and remote id
                    // lookups for this run, using the sync connection, the integration client, the
                    // connection settings and the company number.
                    var regHistoryHelpLib =
                        new RegistryHistoryHelpLib(syncManager.Connection, integrationClient, syncManager.SyncConnectionInfo,
                            syncManager.MobileWorker_CompanyNumber);
                    //Do stuff for each ordertype
                    foreach (var uniHourType in hourTypes)
                    {
                        // record counts every row, skipped ones included, so the progress reaches
                        // hourTypes.Count and the every-tenth check below also counts skipped
                        // rows.
                        record++;
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, record, hourTypes.Count, DisplayName)));

                        // The comparison ignores case, on the string form of the id. A match is
                        // logged and skipped without adding a record result, so the row counts
                        // neither as success nor as failure.
                        if (machineArticleNumbers.Any(t => t.ToLower() == uniHourType.ActivityID.ToString().ToLower()))
                        {
                            OnMessage($"Timeart \"{uniHourType.ActivityID} - {uniHourType.ActivityName}\" har dårlig id.", MSLogType.Success);
                            continue;
                        }

                        // Rows with a null or empty name are skipped with a message and no record
                        // result; this check is also what lets the 128-character truncation below
                        // read Name.Length without a null check.
                        if (!uniHourType.ActivityName.HasValue())
                        {
                            OnMessage($"Timeart med id {uniHourType.ActivityID} mangler navn og vil ikke synkroniseres. For å synkronisere denne timearten, vennligst legg til navn.");
                            continue;
                        }

                        // The activity id as a string is the primary key of the record result, the
                        // key sent to the remote side and the IDRef of the bridge row.
                        string keyValue = uniHourType.ActivityID.ToString();
                        int? mwId = uniHourType.MwId;

                        
                        // The result starts as a warning, so any path that ends without setting a
                        // status, including the catch block, is reported as failed.
                        var recordResult = new SyncRecordResult { PK = keyValue, Status = SyncHandlerStatus.Warning, StatusDescription = "Failed!" };
                        
                        try
                        {
                            // A bridge row that exists without a usable remote id (null or 0) has
                            // its id looked up first, because the PATCH below needs it. Every
                            // early exit here adds its own result before continue, because
                            // continue skips the shared results.Add at the end of the loop.
                            if (uniHourType.RegHistoryId != null && (mwId == null || mwId == 0))
                            {
                                var mappingResult = regHistoryHelpLib.MapMwId(keyValue, string.Empty, HourTypeBridgeRef);
                                if (mappingResult.IsError)
                                {
                                    OnMessage(mappingResult.ErrorMessage);
                                    recordResult.StatusDescription = mappingResult.ErrorMessage;
                                    recordResult.Status = SyncHandlerStatus.Warning;
                                    results.Add(recordResult);
                                    continue;
                                }

                                // The lookup found nothing: the bridge row is deleted and the
                                // record is reported as success. If the activity is selected again
                                // later, RegHistoryId will be null and the item is created with a
                                // POST.
                                if (mappingResult.IsNoDataReturned)
                                {
                                    regHistoryHelpLib.DeleteRegistryHistoryItem(keyValue, HourTypeBridgeRef);
                                    var msg = $"FEIL: {keyValue} - {uniHourType.ActivityName} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                    OnMessage(msg);
                                    recordResult.StatusDescription = msg;
                                    recordResult.Status = SyncHandlerStatus.Success;
                                    results.Add(recordResult);
                                    continue;
                                }

                                mwId = mappingResult.MwId;
                            }

                            // Each of the three branches sets uploadResult and idName, the key
                            // under which the response dictionary carries the new remote id.
                            ExecuteResult<object> uploadResult;
                            string idName;
                            // The hour type flag is checked first, so an activity listed in both
                            // configured lists goes to HourTypes; one listed in neither goes to
                            // AdditionalHourTypes.
                            if (uniHourType.mw_is_hour_status)
                            {
                                var model = new HourTypeModel();
                                model.HourTypeKey = keyValue;
                                model.Name = uniHourType.ActivityName;
                                // Names are cut to their first 128 characters; for example, a
                                // 150-character name is sent as its first 128 characters.
                                model.Name = model.Name.Length > 128 ? model.Name.Substring(0, 128) : model.Name;
                                model.IsActive = !uniHourType.NotActive;
                                idName = "hourTypeId";
                                // Having a bridge row means the item already exists remotely, so
                                // it is updated in place at the id resolved above.
                                if (uniHourType.RegHistoryId != null)
                                {
                                    uploadResult = integrationClient.PATCH<object>($"HourTypes/{mwId}", model);
                                }
                                else
                                {
                                    // IsWorkHour is set only when the item is created, so later
                                    // PATCHes leave that remote setting as it is.
                                    model.IsWorkHour = true;
                                    uploadResult =  integrationClient.POST<object>($"HourTypes", model);

                                    // Stays at its default unless the key-based mapping below
                                    // runs.
                                    RegistryHistoryHelpLib.MappingResult mappingResult = default;
                                    if (!uploadResult.Success)
                                    {
                                        // Only an ExtIdAlreadyUsed validation error triggers
                                        // mapping by key; any other POST failure goes on to the
                                        // shared failure handling after the branches.
                                        if (uploadResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ExtIdAlreadyUsed) == true)
                                        {
                                            OnMessage($"INFO: Prøvde å opprette {model.HourTypeKey} - {model.Name} men nøkkelen er allerede i bruk. Forsøker å mappe data opp mot eksisterende Key på Mobile Worker.");

                                            // Looks the item up by key to adopt it. An error ends
                                            // the record as a warning; no data ends it as success
                                            // with a message and no bridge write.
                                            mappingResult = regHistoryHelpLib.MapMwIdFromKey(model.HourTypeKey, HourTypeBridgeRef);
                                            if (mappingResult.IsError)
                                            {
                                                OnMessage(mappingResult.ErrorMessage);
                                                recordResult.StatusDescription = mappingResult.ErrorMessage;
                                                recordResult.Status = SyncHandlerStatus.Warning;
                                                results.Add(recordResult);
                                                continue;
                                            }
                                            else if (mappingResult.IsNoDataReturned)
                                            {
                                                var msg = $"FEIL: {model.HourTypeKey} - {model.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                                OnMessage(msg);
                                                recordResult.StatusDescription = msg;
                                                recordResult.Status = SyncHandlerStatus.Success;
                                                results.Add(recordResult);
                                                continue;
                                            }
                                        }
                                    }

                                    // Reached when the POST created the item or the key mapping
                                    // found it. A second call is needed because the ext id is set
                                    // only after creation, through a PATCH.
                                    if (uploadResult.Success || mappingResult.IsRetrievedSuccessfully)
                                    {
                                        model.HourTypeExtId = HelpFunctions.MakeExtId(keyValue, syncManager.MobileWorker_CompanyNumber); //Setting ext_id is used for SyncPoint Integration

                                        if (uploadResult.Success)
                                        {
                                            (uploadResult.Data as Dictionary<string, object>).TryGetValue(idName, out var idValue);
                                            // The new id is read from the POST response under
                                            // idName; if it cannot be parsed, mwId becomes 0 and
                                            // the PATCH targets that id.
                                            int.TryParse(idValue.ToString(), out var newMwId);
                                            mwId = newMwId;
                                        }
                                        else
                                        {
                                            mwId = mappingResult.MwId;
                                        }

                                        // If the POST succeeded but this PATCH fails, only an info
                                        // message is written and uploadResult stays the successful
                                        // POST. If the PATCH succeeds, its response replaces
                                        // uploadResult, so the id and ModifyDate below come from
                                        // it. For a mapped item whose PATCH fails, uploadResult
                                        // remains the failed POST and the record ends on the
                                        // failure path.
                                        var patchResult = integrationClient.PATCH<object>($"HourTypes/{mwId}", model);
                                        if (uploadResult.Success && !patchResult.Success)
                                        {
                                            OnMessage($"INFO: {model.HourTypeKey} - {model.Name} ble eksportert men feilet å sette ExtId for SyncPoint"); // Don't interupt
                                        }
                                        else if (patchResult.Success)
                                        {
                                            uploadResult = patchResult;
                                        }
                                    }
                                }
                            }
                            else if (uniHourType.mw_is_expense_status)
                            {
                                // Same create-or-update and ext-id sequence as the hour type
                                // branch, against the ExpenseTypes endpoint with expenseTypeId as
                                // the response key.
                                var model = new ExpenseTypeModel();
                                model.ExpenseTypeKey = keyValue;
                                model.Name = uniHourType.ActivityName;
                                model.Name = model.Name.Length > 128 ? model.Name.Substring(0, 128) : model.Name;
                                model.IsActive = !uniHourType.NotActive;
                                idName = "expenseTypeId";

                                if (uniHourType.RegHistoryId != null)
                                {
                                    uploadResult = integrationClient.PATCH<object>($"ExpenseTypes/{mwId}", model);
                                }
                                else
                                {
                                    uploadResult =  integrationClient.POST<object>($"ExpenseTypes", model);

                                    RegistryHistoryHelpLib.MappingResult mappingResult = default;
                                    if (!uploadResult.Success)
                                    {
                                        if (uploadResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ExtIdAlreadyUsed) == true)
                                        {
                                            OnMessage($"INFO: Prøvde å opprette {model.ExpenseTypeKey} - {model.Name} men nøkkelen er allerede i bruk. Forsøker å mappe data opp mot eksisterende Key på Mobile Worker.");

                                            // Key mapping here passes the same bridge type
                                            // reference as hour types, so bridge rows for all
                                            // three endpoints share one type.
                                            mappingResult = regHistoryHelpLib.MapMwIdFromKey(model.ExpenseTypeKey, HourTypeBridgeRef);
                                            if (mappingResult.IsError)
                                            {
                                                OnMessage(mappingResult.ErrorMessage);
                                                recordResult.StatusDescription = mappingResult.ErrorMessage;
                                                recordResult.Status = SyncHandlerStatus.Warning;
                                                results.Add(recordResult);
                                                continue;
                                            }
                                            else if (mappingResult.IsNoDataReturned)
                                            {
                                                var msg = $"FEIL: {model.ExpenseTypeKey} - {model.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                                OnMessage(msg);
                                                recordResult.StatusDescription = msg;
                                                recordResult.Status = SyncHandlerStatus.Success;
                                                results.Add(recordResult);
                                                continue;
                                            }
                                        }
                                    }
                                    // Created or adopted: the ext id is set with a follow-up
                                    // PATCH, and the same rules about which result is kept apply
                                    // as in the hour type branch.
                                    if (uploadResult.Success || mappingResult.IsRetrievedSuccessfully)
                                    {
                                        model.ExpenseTypeExtId = HelpFunctions.MakeExtId(keyValue, syncManager.MobileWorker_CompanyNumber); //Setting ext_id is used for SyncPoint Integration

                                        if (uploadResult.Success)
                                        {
                                            (uploadResult.Data as Dictionary<string, object>).TryGetValue(idName, out var idValue);
                                            int.TryParse(idValue.ToString(), out var newMwId);
                                            mwId = newMwId;
                                        }
                                        else
                                        {
                                            mwId = mappingResult.MwId;
                                        }

                                        var patchResult = integrationClient.PATCH<object>($"ExpenseTypes/{mwId}", model);
                                        if (uploadResult.Success && !patchResult.Success)
                                        {
                                            OnMessage($"INFO: {model.ExpenseTypeKey} - {model.Name} ble eksportert men feilet å sette ExtId for SyncPoint"); // Don't interupt
                                        }
                                        else if (patchResult.Success)
                                        {
                                            uploadResult = patchResult;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Fallback branch for activities flagged as neither hour type nor
                                // expense type; it follows the same sequence against
                                // AdditionalHourTypes.
                                var model = new AdditionalHourTypeModel();
                                model.AdditionalHourTypeKey = keyValue;
                                model.Name = uniHourType.ActivityName;
                                model.Name = model.Name.Length > 128 ? model.Name.Substring(0, 128) : model.Name;
                                model.IsActive = !uniHourType.NotActive;
                                idName = "additionalHourTypeId";

                                if (uniHourType.RegHistoryId != null)
                                {
                                    uploadResult = integrationClient.PATCH<object>($"AdditionalHourTypes/{mwId}", model);
                                }
                                else
                                {
                                    uploadResult =  integrationClient.POST<object>($"AdditionalHourTypes", model);

                                    RegistryHistoryHelpLib.MappingResult mappingResult = default;
                                    if (!uploadResult.Success)
                                    {
                                        if (uploadResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ExtIdAlreadyUsed) == true)
                                        {
                                            OnMessage($"INFO: Prøvde å opprette {model.AdditionalHourTypeKey} - {model.Name} men nøkkelen er allerede i bruk. Forsøker å mappe data opp mot eksisterende Key på Mobile Worker.");

                                            mappingResult = regHistoryHelpLib.MapMwIdFromKey(model.AdditionalHourTypeKey, HourTypeBridgeRef);
                                            if (mappingResult.IsError)
                                            {
                                                OnMessage(mappingResult.ErrorMessage);
                                                recordResult.StatusDescription = mappingResult.ErrorMessage;
                                                recordResult.Status = SyncHandlerStatus.Warning;
                                                results.Add(recordResult);
                                                continue;
                                            }
                                            else if (mappingResult.IsNoDataReturned)
                                            {
                                                var msg = $"FEIL: {model.AdditionalHourTypeKey} - {model.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                                OnMessage(msg);
                                                recordResult.StatusDescription = msg;
                                                recordResult.Status = SyncHandlerStatus.Success;
                                                results.Add(recordResult);
                                                continue;
                                            }
                                        }
                                    }
                                    // As in the other branches, a successful POST is followed by
                                    // an ext-id PATCH, and a failed PATCH after a successful POST
                                    // does not fail the record.
                                    if (uploadResult.Success || mappingResult.IsRetrievedSuccessfully)
                                    {
                                        model.AdditionalHourTypeExtId = HelpFunctions.MakeExtId(keyValue, syncManager.MobileWorker_CompanyNumber); //Setting ext_id is used for SyncPoint Integration

                                        if (uploadResult.Success)
                                        {
                                            (uploadResult.Data as Dictionary<string, object>).TryGetValue(idName, out var idValue);
                                            int.TryParse(idValue.ToString(), out var newMwId);
                                            mwId = newMwId;
                                        }
                                        else
                                        {
                                            mwId = mappingResult.MwId;
                                        }

                                        var patchResult = integrationClient.PATCH<object>($"AdditionalHourTypes/{mwId}", model);
                                        if (uploadResult.Success && !patchResult.Success)
                                        {
                                            OnMessage($"INFO: {model.AdditionalHourTypeKey} - {model.Name} ble eksportert men feilet å sette ExtId for SyncPoint"); // Don't interupt
                                        }
                                        else if (patchResult.Success)
                                        {
                                            uploadResult = patchResult;
                                        }
                                    }
                                }
                            }


                            // Success path: the remote id and modification time are taken from the
                            // final response, which is the PATCH response whenever the PATCH
                            // succeeded.
                            if (uploadResult.Success)
                            {
                                OnMessage($"Timeart {keyValue} - {uniHourType.ActivityName} oppdatert.", MSLogType.Success);
                                
                                recordResult.Status = SyncHandlerStatus.Success;
                                recordResult.StatusDescription = "OK";

                                // The response is expected to be a dictionary. An unparsable id
                                // gives newMwId 0, which is then stored in the bridge row.
                                var responseObj = uploadResult.Data as Dictionary<string, object>;
                                responseObj.TryGetValue(idName,out var objId);
                                int.TryParse(objId.ToString(), out var newMwId);

                                DateTimeOffset? modifyDate = null;
                                if (responseObj.TryGetValue("ModifyDate", out var modifyDateObject))
                                {
                                    // Unboxing requires the stored value to be a DateTimeOffset;
                                    // any other type throws, and the per-record catch turns that
                                    // into a warning after the message above has already been
                                    // logged.
                                    modifyDate = (DateTimeOffset)modifyDateObject;
                                }

                                // Upserts the bridge row with the remote id, the modification time
                                // and the upload marker, so the next run takes the PATCH path for
                                // this activity.
                                regHistoryHelpLib.UpdateOrInsertRegistryHistoryItem(uniHourType.ActivityID.ToString(), HourTypeBridgeRef, "1", "", UpdateRegistryHistoryOptions.SetUploadedAt, newMwId, modifyDate); //Update the Registry Bridge file. 
                            }
                            else
                            {
                                
                                // ItemAlreadyExists means the item exists remotely but has no
                                // bridge row. A bridge row is written without a remote id, so on
                                // the next run the RegHistoryId-without-MwId path looks the id up,
                                // provided the row is selected again.
                                if (uploadResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists) == true)
                                {
                                    recordResult.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";
                                    OnMessage($"Opplasting av timeart {uniHourType.ActivityID} - {uniHourType.ActivityName} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");
                                    regHistoryHelpLib.UpdateOrInsertRegistryHistoryItem(uniHourType.ActivityID.ToString(), HourTypeBridgeRef,"1","",UpdateRegistryHistoryOptions.None);
                                }
                                else
                                {
                                    // Any other failure is logged and left as a warning; a fatal
                                    // error is ORed into the session flag, so once it is set,
                                    // later records cannot clear it.
                                    OnMessage($"Timeart {keyValue} - {uniHourType.ActivityName} opplasting feilet: {uploadResult.Message}", MSLogType.Error);
                                    syncManager.DisableAllHandlersinThisSession |= uploadResult.FatalError;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A per-record exception is logged with its full details, the record
                            // stays a warning with the exception's message, and the loop moves on
                            // to the next activity.
                            string exMsg =
                                $"FEIL: En generell feil oppstod under opplastning av ordre {uniHourType.ActivityID}: {ex.ToString()}";
                            OnMessage(exMsg);
                            recordResult.StatusDescription = ex.Message;
                            recordResult.Status = SyncHandlerStatus.Warning;
                        }

                        // Shared add for every record that reaches the end of the loop body
                        // without an early continue.
                        results.Add(recordResult);

                        // On records 10, 20, 30 and so on, the setting provider's GetLock is
                        // called; an exception from it is logged and does not stop the loop.
                        if (record % 10 == 0)
                        {
                            try
                            {
                                syncManager.SettingProvider.GetLock();
                            }
                            catch (Exception ex)
                            {
                                OnMessage(ex.Message, MSLogType.Error);
                            }
                        }
                    }

                    // Rows with no LastEdit count as the current watermark, so they cannot lower
                    // it. For example, with watermark T and rows edited at T+5 minutes and with
                    // null, maxDate is T+5 minutes and LastChange moves to it.
                    var maxDate = hourTypes.Max(x => x.LastEdit ?? BiggestDT);
                    BiggestDT = maxDate > BiggestDT ? maxDate : BiggestDT;
                }
            }
            catch (Exception ex)
            {
                // A general failure, such as a query or connection error, marks the run as a
                // warning, stops the other handlers in this session and rolls the watermark back
                // to lastSync, so the same rows are selected next time. Results gathered before
                // the failure are still returned.
                status = SyncHandlerStatus.Warning;
                statusDescription = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLogType.Error);
                syncManager.DisableAllHandlersinThisSession = true;
                
                BiggestDT = lastSync;
            }
            // LastChange is stored as the next run's starting point; RecordResults holds one entry
            // for every processed row except the skipped ones.
            return new SyncRegisterResult() // Update all the values in the HandlerRegBridge
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = results,
                LastChange = BiggestDT
            };
        }
    }
}
