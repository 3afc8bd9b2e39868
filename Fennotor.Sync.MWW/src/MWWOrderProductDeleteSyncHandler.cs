/*
 * Removes order product lines on the remote side when OrderProductRepository.GetDeleteData lists
 * them as deleted. Each row is passed to OrderProductSyncService.Delete. A success or an
 * item-not-exists error leads to deleting the row's registry history entry by TrackingID, while
 * other failures are logged and the entry is kept. An exception for one row is logged and the loop
 * moves on. An exception outside the loop, such as one from reading the delete data, sets the
 * manager's flag to disable all handlers for the session and returns Error.
 * SettingProvider.GetLock is called after every tenth row.
 */
using Dapper;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.Data.Repositories;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.SyncService;
using MWIntegration.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
namespace Fennotor.Sync.MWW
{
    internal class MWWOrderProductDeleteSyncHandler : MWSyncCommonHandler
    {
        #region Properties
        public override int Type
        {
            get
            {
                return (int)RegistryTypes.MWWDeleteOrderProduct;
            }
        }

        #endregion

        #region Constructor
        public MWWOrderProductDeleteSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DeleteOrderProductRegistriesSync";
            DisplayName = "Ordrelinjer - Behandler slettet data i Uni";
            Description = DisplayName;
        }
        #endregion

        #region Functions
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var syncManager = SyncManager as MWWSyncManager;
            var repository = new OrderProductRepository(syncManager.Connection, syncManager.UniConnectionInfo);

            string statusDescription = "";

            // Three settings must allow the work: products registering on, order product upload
            // on, and a source other than PurchaseOrder. Otherwise the handler returns Error with
            // a not-activated message and does no work.
            if (!syncManager.SyncConnectionInfo.ProductsRegisteringActivated || !syncManager.SyncConnectionInfo.UploadOrderProductsToMobileWorker || syncManager.SyncConnectionInfo.OrderProductMobileWorkerSource == Global.Enum.OrderProductMobileWorkerSourceEnum.PurchaseOrder)
            {
                statusDescription = "Handler ikke aktivert!";
                OnMessage(statusDescription, MSLogType.Info);
                return new SyncRegisterResult() { Status = SyncHandlerStatus.Error, StatusDescription = statusDescription, RecordResults = new List<SyncRecordResult>(), LastChange = DateTime.Now };
            }

            try
            {
                // A null or empty table skips the loop and ends in the Idle result below.
                var deletedRows = repository.GetDeleteData();
                if (deletedRows != null && deletedRows.Rows.Count > 0)
                {
                    var registryHistoryLib = new RegistryHistoryHelpLib(syncManager.Connection, syncManager.integrationClient, syncManager.SyncConnectionInfo, syncManager.MobileWorker_CompanyNumber);
                    // Both helpers are built once per run and shared by every row.
                    var orderProductSyncService = new OrderProductSyncService(syncManager.Connection, syncManager.SyncConnectionInfo, syncManager.integrationClient, syncManager.MobileWorker_CompanyNumber, syncManager.MobileWorker_CompanyID);
                    var counter = 0; var total = deletedRows.Rows.Count;
                    foreach (DataRow dr in deletedRows.Rows)
                    {
                        counter++;
                        // Progress is reported before the row is processed; with 25 rows, the
                        // counter shows 1 while the first row is still being deleted.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, counter, total, DisplayName)));
                        // TrackingID keys both the log messages and the history entry to remove. A
                        // DBNull value becomes an empty string through ToString.
                        string trackingId = dr["TrackingID"].ToString();
                        try
                        {
                            var response = orderProductSyncService.Delete(dr);
                            if (!response.Success)
                            {
                                // Item-not-exists counts as already deleted, so control falls
                                // through to the history removal below.
                                if (response.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ValidationMsgItemNotExists) == true)
                                {
                                    OnMessage($"INFO: Vare ln ordre {trackingId} finnes ikke eller er allerede slettet på Mobile Worker");
                                }
                                else
                                {
                                    OnMessage($"Vare ln ordre {trackingId} slett feilet. {response.Message}", MSLogType.Error);
                                    // continue skips the history removal, so the row is offered
                                    // again on the next run.
                                    continue;
                                }

                            }
                            // This is reached after a successful delete or an item-not-exists
                            // error.
                            registryHistoryLib.DeleteRegistryHistoryItem(trackingId, (int)Global.Common.RegistryHistoryTypes.OrderProduct);
                            OnMessage($"Vare ln ordre {trackingId} slett ok", MSLogType.Info);
                        }
                        catch (Exception ex)
                        {
                            // The exception is logged with the default log type and the loop
                            // carries on with the next row.
                            OnMessage($"En feil har oppstått ved sletting av varelinje med TrackingId {trackingId}: \n {ex}");
                            continue;
                        }
                        finally
                        {
                            // finally runs even after continue, so GetLock is called at counter
                            // 10, 20, 30 and so on whether that row succeeded or not; 25 rows give
                            // two calls. A failure in GetLock is only logged.
                            if (counter % 10 == 0)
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

                    }
                }
            }
            catch (Exception ex)
            {
                OnMessage(ex.ToString(), MSLogType.Error);
                syncManager.DisableAllHandlersinThisSession = true;

                return new SyncRegisterResult() { Status = SyncHandlerStatus.Error, StatusDescription = ex.Message, RecordResults = new List<SyncRecordResult>(), LastChange = DateTime.Now };
            }

            // Reached when there is nothing to delete or when the loop ends, no matter how many
            // rows failed.
            return EmptySyncRegisterResult();
        }

        /// <summary>
        /// Builds an Idle result with an empty description, no records and the current time as
        /// LastChange.
        /// </summary>
        private SyncRegisterResult EmptySyncRegisterResult()
        {
            return new SyncRegisterResult() { Status = SyncHandlerStatus.Idle, StatusDescription = "", RecordResults = new List<SyncRecordResult>(), LastChange = DateTime.Now };
        }

        #endregion
    }
}
