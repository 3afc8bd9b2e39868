/*
 * Deactivates product types on the remote side for products that are still in the registry history
 * table but gone from the products table, and deletes them when a setting asks for it. Rows are
 * read with Dapper into DeletedUniProductModel. A missing stored MwId is looked up through
 * RegistryHistoryHelpLib.MapMwId. Each product type is patched with IsActive false, optionally
 * deleted, and then its history entry is removed, provided each step succeeded or reported that
 * the item does not exist. Any exception ends the loop, marks the result as Error and sets the
 * manager's flag to disable all handlers for the session.
 */
using Dapper;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.History;
using MWIntegration.Model;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Fennotor.Sync.MWW
{
    internal class MWWProductDeleteSyncHandler : MWSyncCommonHandler
    {
        public MWWProductDeleteSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DeleteProductRegistriesSync";
            DisplayName = "Varer - Behandler slettet data i Uni";
            Description = DisplayName;
        }

        public override int Type
        {
            get
            {
                return (int)RegistryTypes.MWWProductsDelete;
            }
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var syncManager = SyncManager as MWWSyncManager;
            var recordResults = new List<SyncRecordResult>();

            string statusDescription = "";
            SyncHandlerStatus status = SyncHandlerStatus.Idle;
            DateTime lastChange = DateTime.Now;

            // Only ProductsRegisteringActivated gates this handler; when it is off, the handler
            // returns Error with a not-activated message.
            if (!syncManager.SyncConnectionInfo.ProductsRegisteringActivated)
            {
                statusDescription = "Handler ikke aktivert!";
                OnMessage(statusDescription, MSLogType.Info);
                return new SyncRegisterResult() { Status = SyncHandlerStatus.Error, StatusDescription = statusDescription, RecordResults = new List<SyncRecordResult>(), LastChange = lastChange };
            }

            #region Sql
            // Both sides of the join are forced to the database default collation so Varenr and
            // IDRef can be compared even if the two databases use different collations. Rows
            // flagged Deleted = 1 are skipped, and a null Deleted counts as 0.
            var sql = @"
SELECT IDRef AS ProductID, srh.MwId FROM t..MobileWorkerRegistryHistory srh
LEFT JOIN c..VARER v ON v.Varenr Collate Database_Default = srh.IDRef Collate Database_Default
WHERE v.Varenr IS NULL
    AND ISNULL(Srh.Deleted, 0) <> 1
    AND TypeRef=6";
            #endregion

            try
            {
                List<DeletedUniProductModel> deletedUniProducts = new List<DeletedUniProductModel>();
                // The query uses its own connection from UniConnectionInfo, and the using block
                // disposes it before any remote call is made.
                using (DbConnection connection = syncManager.UniConnectionInfo.OpenConnection())
                {
                    deletedUniProducts = connection.Query<DeletedUniProductModel>(sql).ToList();
                }

                if (deletedUniProducts.Count > 0)
                {
                    OnMessage("Håndtering av ikke eksisterende Varer registre startet.", MSLogType.Info);

                    var iClient = syncManager.integrationClient;

                    var registryLib = new RegistryHistoryHelpLib(syncManager.Connection, iClient, syncManager.SyncConnectionInfo, syncManager.MobileWorker_CompanyNumber);

                    var i = 0; var cnt = deletedUniProducts.Count;

                    foreach (var deletedUniProduct in deletedUniProducts)
                    {
                        i++;

                        var model = new MWIntegration.Model.ProductTypeModel();
                        // IsActive = false is the only change the PATCH below carries.
                        model.IsActive = false;
                        RegistryHistoryHelpLib.MappingResult result;
                        if (!deletedUniProduct.MwId.HasValue)
                        {
                            result = registryLib.MapMwId(deletedUniProduct.ProductID, "", (int)Global.Common.RegistryHistoryTypes.Product);

                            // A mapping error leaves the history row in place, so the product is
                            // picked up again on the next run.
                            if (result.IsError)
                            {
                                OnMessage(result.ErrorMessage);
                                continue;
                            }
                            else if (result.IsNoDataReturned)
                            {
                                //idref er tom, vil være null, feilet eller tom, tilgjengelig.. Ingenting å gjøre, slett registry og neste
                                registryLib.DeleteRegistryHistoryItem(deletedUniProduct.ProductID, (int)Global.Common.RegistryHistoryTypes.Product);
                                continue;
                            }

                            // The looked-up ID is used only for this run and is not written back
                            // here.
                            model.ProductTypeId = result.MwId;
                        }
                        else
                        {
                            model.ProductTypeId = deletedUniProduct.MwId.Value;
                        }


                        // The product type ID goes into the path; MwId 42, for example, patches
                        // "ProductTypes/42".
                        var patchResult = iClient.PATCH($"ProductTypes/{model.ProductTypeId}", model);

                        // Only a failure without the item-not-exists code stops this product. A
                        // missing item has nothing left to deactivate, so processing continues.
                        if (!patchResult.Success
                            && patchResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ValidationMsgItemNotExists) != true)
                        {
                            OnMessage($"Deaktivering av ID: {deletedUniProduct.ProductID} feilet: HTTP kode: {patchResult.StatusCode}\nMW Melding: {patchResult.Message}", MSLogType.Error);
                            continue;
                        }

                        // The delete runs only when the setting is on and the patch did not report
                        // the item as missing. A successful patch has no such error and qualifies;
                        // a missing item goes straight to history removal.
                        if (syncManager.SyncConnectionInfo.DeleteMwProductTypeOnUoProductTypeDelete && (patchResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ValidationMsgItemNotExists) != true))
                        {

                            // The same model is sent, so the delete is identified by
                            // ProductTypeId.
                            var deleteResult = iClient.DELETE("ProductTypes", model);

                            if (!deleteResult.Success)
                            {
                                //Do not throw an error if uni product type with mw id not found on mw
                                if (deleteResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ValidationMsgItemNotExists) != true)
                                {
                                    OnMessage($"Sletting av ID: {deletedUniProduct.ProductID} feilet: {deleteResult.Message}", MSLogType.Error);
                                    continue;
                                }
                            }
                        }

                        // Reached only when the patch, and any delete, succeeded or reported
                        // item-not-exists. Removing the history row keeps the product out of the
                        // next query.
                        registryLib.DeleteRegistryHistoryItem(deletedUniProduct.ProductID, (int)Global.Common.RegistryHistoryTypes.Product);

                        OnMessage($"Håndtering ID: {deletedUniProduct.ProductID} - OK", MSLogType.Info);

                        // Progress is reported only here, so products left by continue do not
                        // advance it.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, i, cnt, "Varer")));
                    }

                    OnMessage("Håndtering av ikke eksisterende Varer ferdig.", MSLogType.Info);

                }
            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Error;
                statusDescription = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLogType.Error);

                syncManager.DisableAllHandlersinThisSession = true;
            }

            return new SyncRegisterResult() { Status = status, StatusDescription = statusDescription, RecordResults = recordResults, LastChange = lastChange };
        }
        /// <summary>
        /// Dapper fills these properties from the ProductID and MwId columns by name. MwId is
        /// nullable because the history row may have no value for it.
        /// </summary>
        private class DeletedUniProductModel
        {
            public string ProductID { get; set; }
            public int? MwId { get; set; }
        }

    }
}
