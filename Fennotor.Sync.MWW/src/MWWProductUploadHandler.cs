/*
 * Uploads products from the Uni database to Mobile Worker as product types and keeps the registry
 * history table in step. DoSync stops at once if product registration is not activated. Otherwise
 * it writes the MobileWorker_InitExportAllProducts setting to match the exportAllProducts option,
 * then builds a product query whose filter depends on that option and on the configured product
 * groups. Each selected product is skipped if it was downloaded after its last edit, or validated
 * and then patched when a history row exists or posted when not. If the external id is already
 * taken, it falls back to mapping an existing Mobile Worker item. Outcomes go into per-record
 * results, and the returned LastChange advances to the newest LastEdit unless an exception aborts
 * the run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using MWIntegrationClient;
using MSLog = Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.UniModels;

namespace Fennotor.Sync.MWW
{
    class MWWProductUploadHandler : MWSyncCommonHandler
    {
        public override int Type
        {
            get { return (int)RegistryTypes.MWWProductsUpload; }
        }

        public MWWProductUploadHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "MWWProductUploadHandler";
            DisplayName = "Varer - Opplasting";
            Description = DisplayName;
        }

        /// <summary>
        /// Returns Success even when single products fail, since those failures appear only in
        /// RecordResults. Status becomes Error only when registration is not activated or when an
        /// exception escapes the main block.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var syncManager = this.SyncManager as MWWSyncManager;

            var recordResults = new List<SyncRecordResult>();
            var syncStatusText = string.Empty;
            var syncStatus = SyncHandlerStatus.Success;

            var BiggestDT = DateTime.Now;
            var registerProcessed = new DateTime(1999, 01, 01, 0, 0, 0, 0);
            var lastChange = args.LastChange ?? DateTime.MinValue;
            #region AllProducts en eller enkeltvis

            #region Enkeltvis

            // A missing LastChange becomes DateTime.MinValue and is raised here to 1 January 1999,
            // so a first run selects products edited after that date.
            if (lastChange < registerProcessed)
            {
                lastChange = registerProcessed;
            }
            BiggestDT = lastChange;

            // With registration off, the handler returns Error with no record results and hands
            // back the clamped watermark, so nothing is queried or uploaded.
            if (!syncManager.SyncConnectionInfo.ProductsRegisteringActivated)
            {
                syncStatusText = "Handler ikke aktivert!";
                OnMessage(syncStatusText, MSLog.MSLogType.Informational);
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Error,
                    StatusDescription = syncStatusText,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = lastChange
                };
            }
            #endregion

            var exportAllProducts = syncManager.SyncConnectionInfo.exportAllProducts;
            #region settup event trigger for registering all products once.
            // This connection only maintains the setting; it is closed before the product query
            // opens its own.
            using (var uniConnection = syncManager.UniConnectionInfo.OpenConnection())
            {

                if (exportAllProducts)
                {
                    // isnull turns a missing setting row into '0', so an absent key is treated
                    // like a stored '0'.
                    var sql_prod_init = @"select isnull((select SValue from t..MSSettings where SKey = 'MobileWorker_InitExportAllProducts'),'0')";
                    // The key is written only when it currently reads '0'; a key already holding
                    // another value is left as it is.
                    if (uniConnection.QueryFirstOrDefault<string>(sql_prod_init) == "0")
                    {
                        // Inserts the row when the key does not exist and then runs the update in
                        // every case, so afterwards the row exists and holds '1'.
                        string sql_prod_eventtrigger = @"
if(select count(0) from t..MSSettings where SKey = 'MobileWorker_InitExportAllProducts') = 0 insert into t..MSSettings (SKey,SValue,TimeStamp,Enabled) values ('MobileWorker_InitExportAllProducts','1',getdate(),1)
update t..MSSettings set SValue = '1' where SKey = 'MobileWorker_InitExportAllProducts' ";
                        uniConnection.Execute(sql_prod_eventtrigger);
                    }
                }
                else
                {
                    // With the option off, the key is inserted if absent and set to '0' on every
                    // run.
                    string sql_prod_eventtrigger = @"
if(select count(0) from t..MSSettings where SKey = 'MobileWorker_InitExportAllProducts') = 0 insert into t..MSSettings (SKey,SValue,TimeStamp,Enabled) values ('MobileWorker_InitExportAllProducts','0',getdate(),1)
update t..MSSettings set SValue = '0' where SKey = 'MobileWorker_InitExportAllProducts' ";
                    uniConnection.Execute(sql_prod_eventtrigger);
                }
            }

            #endregion
            #endregion


            // Failed product numbers are strings; when none are passed, the list holds one empty
            // string rather than being empty, so IN @FailedIds always has an element.
            var IDTosync = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => x.ID).ToList().DefaultIfEmpty(string.Empty).ToList();

            var whereIn = string.Empty;
            // LastEdit and the parameter are both converted with style 121 before the comparison.
            whereIn = @"AND (convert(datetime,vr.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR vr.Varenr IN @FailedIds)";//some items failed because of some missing link records, those records now exists in the db and this will pick them to tryregister

            var list = new List<string>();
            // With exportAllProducts on, no further filter is added, so every changed or failed
            // product is selected; otherwise the selection is narrowed below.
            if (!exportAllProducts)
            {
                // When product groups are configured, only products in those groups qualify, and
                // the group list becomes the ProductGroupsFilter parameter. In the other cases the
                // list stays empty and the SQL does not reference it.
                if (syncManager.SyncConnectionInfo.UploadProductsFromProductGroups != null && syncManager.SyncConnectionInfo.UploadProductsFromProductGroups.Count > 0)
                {
                    list = syncManager.SyncConnectionInfo.UploadProductsFromProductGroups.DefaultIfEmpty(string.Empty).ToList();
                    whereIn += @"
AND vr.Varegruppe IN @ProductGroupsFilter";
                }
                else
                {
                    // Without configured groups, only product numbers that appear as a non-empty
                    // vareident in c..varelager are uploaded.
                    whereIn += @"
AND (vr.Varenr in (SELECT distinct vareident FROM c..varelager WHERE vareident <> '')) ";
                }
            }
            // The history join uses COLLATE DATABASE_DEFAULT on both sides so text keys from the
            // two databases can be compared. isnull gives each text column at least an empty
            // string and the prices 0.0, and EANCode takes one matching row from c..ean_nr.
            var sqlGetProduct = $@"
set dateformat dmy;
SELECT vr.varenr ProductID
    , vr.varenavn1 ProductName
    , isnull((SELECT TOP 1 isnull(e.ean,'') FROM c..ean_nr as e WHERE e.varenr=vr.varenr),'') as EANCode
    , isnull(vr.enhet,'') Unit
    , isnull(vr.varegruppe,'') CategoryID
    , isnull(vr.pris1,0.0) PriceOut
    , isnull(vr.Innpris_selvkost, 0.0) PriceIn
    , isnull(vr.status,0) status
    , rh.ID RegHistoryId
    , rh.MwId
    , rh.UploadedAt
    , rh.DownloadedAt
    , vr.LastEdit AS LastEdit
FROM c..Varer as vr
left join t..MobileWorkerRegistryHistory rh on rh.IDRef COLLATE DATABASE_DEFAULT = vr.varenr COLLATE DATABASE_DEFAULT AND rh.TypeRef = {(int)Global.Common.RegistryHistoryTypes.Product}
where (1=1)
    AND ISNULL(rh.Deleted, 0) <> 1
    {whereIn}
";

            try
            {

                var products = new List<UniProductModel>();

                using (var uniConnection = syncManager.UniConnectionInfo.OpenConnection())
                {

                    products = uniConnection.Query<UniProductModel>(sqlGetProduct, new { LastRegisterCompleted = lastChange.DateTime2CustomStringFormat(), FailedIds = IDTosync, ProductGroupsFilter = list }).ToList();
                }

                if (products.Count > 0)
                {
                    OnMessage("Opplasting av Varer startet.", MSLog.MSLogType.Informational);
                    #region Product Loop
                    var client = syncManager.integrationClient;
                    var historyHelper = new RegistryHistoryHelpLib(syncManager.Connection, client, syncManager.SyncConnectionInfo, syncManager.MobileWorker_CompanyNumber);

                    var index = 0;
                    var progrssTotalCount = products.Count;
                    foreach (var p in products)
                    {
                        // index counts every fetched product, skipped ones included, so progress
                        // and the every-tenth check follow the position in the fetched list.
                        index++;

                        // Skip already uploaded products that doesnt have any changes
                        if (p.DownloadedAt != null && p.DownloadedAt.Value.LocalDateTime >= p.LastEdit)
                        {
                            // Products whose history DownloadedAt, taken as local time, is at or
                            // after LastEdit are skipped with no record result. When LastEdit is
                            // null the lifted comparison is false, so the product is processed.
                            continue;
                        }

                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, index, progrssTotalCount, DisplayName)));
                        // Starts as an error, so each path that leaves before a success assignment
                        // reports failure.
                        var syncRecordResult = new SyncRecordResult();

                        syncRecordResult.PK = p.ProductID;
                        syncRecordResult.Status = SyncHandlerStatus.Error;
                        syncRecordResult.StatusDescription = "failed!";


                        MWIntegration.Model.ProductTypeModel mwvare = new MWIntegration.Model.ProductTypeModel();
                        mwvare.ProductTypeNumber = p.ProductID;
                        // An empty product name falls back to the product number; for example,
                        // product A100 with no name is sent with Name A100.
                        mwvare.Name = string.IsNullOrEmpty(p.ProductName) ? p.ProductID : p.ProductName;
                        mwvare.Unit = p.Unit;
                        // Any status other than 280101, including the 0 that isnull supplies, is
                        // sent as active.
                        mwvare.IsActive = (p.status != 280101);
                        mwvare.GTIN = p.EANCode;
                        mwvare.CostPrice = p.PriceIn;
                        mwvare.SalesPrice = p.PriceOut;


                        // EANCode is never null here because of the query's isnull. A GTIN longer
                        // than 20 characters rejects the product with an error before any call to
                        // Mobile Worker.
                        if (mwvare.GTIN.Length > 20)
                        {
                            var EANlengthError = $"FEIL: Varen {mwvare.ProductTypeNumber} - {mwvare.Name} sit GTIN(EAN) overstiger maks størrelse på 20 tegn. Opplasting av vare avbrutt.";
                            OnMessage(EANlengthError);
                            syncRecordResult.Status = SyncHandlerStatus.Error;
                            syncRecordResult.StatusDescription = EANlengthError;

                            recordResults.Add(syncRecordResult);
                            continue;
                        }
                        // Starts from the stored id; the branches below may replace it with a
                        // mapped or newly created id before a PATCH URL is built.
                        int? mwProductId = p.MwId;

                        #region Try to Post the record
                        ExecuteResult<MWIntegration.Model.ProductTypeModel> result;

                        // Three cases: a history row without a usable id (null or 0) is first
                        // mapped through MapMwId and then patched; a history row with an id is
                        // patched directly; a product without a history row is posted as new.
                        if (p.RegHistoryId != null && (p.MwId == null || p.MwId == 0))
                        {
                            var historyResult = historyHelper.MapMwId(mwvare.ProductTypeNumber, string.Empty, (int)Global.Common.RegistryHistoryTypes.Product);

                            if (historyResult.IsError)
                            {
                                OnMessage(historyResult.ErrorMessage);
                                syncRecordResult.StatusDescription = historyResult.ErrorMessage;
                                syncRecordResult.Status = SyncHandlerStatus.Error;
                                recordResults.Add(syncRecordResult);
                                continue;
                            }

                            // When the mapping finds nothing, the history row is deleted and the
                            // product is reported as OK with a message rather than as a failure.
                            if (historyResult.IsNoDataReturned)
                            {
                                historyHelper.DeleteRegistryHistoryItem(mwvare.ProductTypeNumber, (int)Global.Common.RegistryHistoryTypes.Product);

                                var historyNotDeletedError = $"FEIL: {mwvare.ProductTypeNumber} - {mwvare.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                OnMessage(historyNotDeletedError);
                                syncRecordResult.StatusDescription = historyNotDeletedError;
                                syncRecordResult.Status = SyncHandlerStatus.OK;
                                recordResults.Add(syncRecordResult);
                                continue;

                            }

                            mwProductId = historyResult.MwId;
                            result = client.PATCH<MWIntegration.Model.ProductTypeModel>($"ProductTypes/{mwProductId}", mwvare);
                        }
                        else if (p.RegHistoryId != null)
                        {
                            // Uses the MwId read from the history row; for example, MwId 42 gives
                            // ProductTypes/42.
                            result = client.PATCH<MWIntegration.Model.ProductTypeModel>($"ProductTypes/{mwProductId}", mwvare);
                        }
                        else
                        {
                            result = client.POST<MWIntegration.Model.ProductTypeModel>("ProductTypes", mwvare);

                            // A fresh MappingResult, so its flags can be read at the check below
                            // even when no key mapping was attempted.
                            var keyIssue = new RegistryHistoryHelpLib.MappingResult() { };

                            // If it failes because key is already in use, let's try to map existing data
                            if (!result.Success && result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ExtIdAlreadyUsed) == true)
                            {
                                OnMessage($"INFO: Prøvde å opprette {mwvare.ProductTypeNumber} - {mwvare.Name} men nøkkelen er allerede i bruk. Forsøker å mappe data opp mot eksisterende Key på Mobile Worker.");
                                // Looks up the existing Mobile Worker item by product number. An
                                // error ends the product as a failure, no data ends it as OK with
                                // a message, and a successful mapping goes on to the PATCH below.
                                keyIssue = historyHelper.MapMwIdFromKey(mwvare.ProductTypeNumber, (int)Global.Common.RegistryHistoryTypes.Product);

                                if (keyIssue.IsError)
                                {
                                    OnMessage(keyIssue.ErrorMessage);
                                    syncRecordResult.StatusDescription = keyIssue.ErrorMessage;
                                    syncRecordResult.Status = SyncHandlerStatus.Error;
                                    recordResults.Add(syncRecordResult);
                                    continue;
                                }

                                if (keyIssue.IsNoDataReturned)
                                {
                                    var historyNotDeletedError = $"FEIL: {mwvare.ProductTypeNumber} - {mwvare.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                    OnMessage(historyNotDeletedError);
                                    syncRecordResult.StatusDescription = historyNotDeletedError;
                                    syncRecordResult.Status = SyncHandlerStatus.OK;
                                    recordResults.Add(syncRecordResult);
                                    continue;

                                }
                            }

                            // Reached after a successful POST or a successful key mapping; the
                            // ExtId is set and a PATCH is sent to the new or mapped id.
                            if (result.Success || keyIssue.IsRetrievedSuccessfully)
                            {
                                // We need to set the SyncPoint ExtId aswell as the ProductId
                                // We need to use a patch as it does not save SyncPointNumber otherwise
                                mwvare.ProductTypeExtId = HelpFunctions.MakeExtId(p.ProductID, syncManager.MobileWorker_CompanyNumber);

                                // The id comes from the POST response when the POST succeeded,
                                // otherwise from the key mapping.
                                mwProductId = result.Success ? result.Data.ProductTypeId : keyIssue.MwId;

                                // Outcomes: if the POST succeeded and the PATCH failed, the POST
                                // result is kept and the product is still reported OK. If the
                                // PATCH succeeded, it replaces the result. If the POST failed, the
                                // mapping succeeded and the PATCH failed, the failed POST result
                                // remains and goes to the error branch below.
                                var externalIdResult = client.PATCH<MWIntegration.Model.ProductTypeModel>($"ProductTypes/{mwProductId}", mwvare);

                                // If we get an error, continue like we never tried updating this
                                if (result.Success && externalIdResult.Success == false)
                                {
                                    OnMessage($"INFO: {mwvare.ProductTypeNumber} - {mwvare.Name} ble eksportert men feilet å sette ExtId for SyncPoint");
                                }
                                // if success, overwrite the result, as this should be marked as success
                                else if (externalIdResult.Success)
                                {
                                    result = externalIdResult;
                                }
                            }
                        }

                        #endregion

                        // On success, the ProductTypeId and ModifyDate of the result that counts
                        // are stored in history with SetUploadedAt.
                        if (result.Success)
                        {
                            syncRecordResult.Status = SyncHandlerStatus.OK;
                            syncRecordResult.StatusDescription = "OK";
                            OnMessage($"Varer {p.ProductID} lastet opp ok", MSLog.MSLogType.Informational);
                            // Update the registry history table
                            historyHelper.UpdateOrInsertRegistryHistoryItem(p.ProductID, (int)Global.Common.RegistryHistoryTypes.Product, "1", "", UpdateRegistryHistoryOptions.SetUploadedAt, result.Data.ProductTypeId, result.Data.ModifyDate);
                        }
                        else
                        {

                            /// failed MW refhistory foreign key mapping 
                            /// the item might exist in t..MobileWorkerRegistryHistory table, 
                            /// but one of the items might be missing on the other side (mw, uni)
                            var recordNoLongerExists = result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists) == true;
                            // Only ItemAlreadyExists leads to a history row written with a null
                            // id. An ExtIdAlreadyUsed error that reaches here falls to the general
                            // error branch.
                            if (recordNoLongerExists)
                            {
                                syncRecordResult.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";
                                OnMessage($"Opplasting av vare {p.ProductID} failet på grun av Register historie mangler. Prøver igjen ved neste synk");
                                historyHelper.UpdateOrInsertRegistryHistoryItem(p.ProductID, (int)Global.Common.RegistryHistoryTypes.Product, "1", "", UpdateRegistryHistoryOptions.None, null);
                            }
                            else
                            {
                                OnMessage($"Error syncronizing product ID: {p.ProductID} {result.Message}", MSLog.MSLogType.Error);
                                // The |= keeps the session flag set once any product or earlier
                                // step has set it; a non-fatal error never clears it.
                                syncManager.DisableAllHandlersinThisSession |= result.FatalError;
                            }
                        }

                        recordResults.Add(syncRecordResult);

                        // Every tenth index calls GetLock and only logs an exception from it.
                        // Because index also counts skipped products and this check sits after
                        // every continue, an index of 10 or 20 reached by a skipped or rejected
                        // product makes no call.
                        if (index % 10 == 0)
                        {
                            // Report back locked status
                            try
                            {
                                syncManager.SettingProvider.GetLock();
                            }
                            catch (Exception ex)
                            {
                                OnMessage(ex.Message, MSLog.MSLogType.Error);
                            }

                        }

                    }
                    #endregion



                    // The maximum runs over all fetched products, skipped ones included. A null
                    // LastEdit counts as the current watermark, and the watermark never moves
                    // backward.
                    var maxChange = products.Max(x => x.LastEdit.GetValueOrDefault(BiggestDT));
                    BiggestDT = maxChange > BiggestDT ? maxChange : BiggestDT;
                    OnMessage("Opplasting av Varer ferdig.", MSLog.MSLogType.Informational);
                }
            }
            catch (Exception ex)
            {

                syncStatus = SyncHandlerStatus.Error;
                syncStatusText = ex.Message;
                OnMessage(ex.ToString(), MSLog.MSLogType.Error);
                // Any exception disables all handlers for the session and resets the watermark to
                // lastChange, so the same products are selected next time. Record results
                // collected before the exception are still returned.
                syncManager.DisableAllHandlersinThisSession = true;
                BiggestDT = lastChange;

            }

            return new SyncRegisterResult()
            {
                Status = syncStatus,
                StatusDescription = syncStatusText,
                RecordResults = recordResults,
                LastChange = BiggestDT
            };
        }

    }
}
