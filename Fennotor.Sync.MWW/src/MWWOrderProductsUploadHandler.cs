/*
 * Order product upload handler that performs no upload. DoSync only checks the
 * product-registration settings, logs whether the handler is inactive or deprecated, and returns
 * SyncDone with no record results.
 */
using System;
using System.Collections.Generic;
using MSLog = Fennotor.Common.Utils.MSLog;
using Fennotor.Sync.MWW.Data.Repositories;
using Fennotor.Sync.MWW.Global.Enum;
using Fennotor.Sync.MWW.History;

namespace Fennotor.Sync.MWW
{
    internal class MWWOrderProductsUploadHandler : MWSyncCommonHandler
    {
        /// <summary>
        /// SyncType identifier.
        /// </summary>
        public override int Type { get { return (int)RegistryTypes.MMWOrderProductsUpload; } }

        public MWWOrderProductsUploadHandler(ISyncManager syncManager)
                : base(syncManager)
        {
            Name = "MWWProductUploadHandler";
            DisplayName = "Ordrelinjer - Opplasting";
            Description = DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // The as-cast yields null if SyncManager is not an MWWSyncManager.
            MWWSyncManager syncManager = SyncManager as MWWSyncManager;
            var orderProductRepo = new OrderProductRepository(syncManager.Connection, syncManager.UniConnectionInfo);
            var rhHelpLib = new RegistryHistoryHelpLib(syncManager.Connection, syncManager.integrationClient, syncManager.SyncConnectionInfo, syncManager.MobileWorker_CompanyNumber);
            // Unlike the order notes handler's early exit, the result returns this normalized date
            // rather than args.LastChange.
            DateTime date = orderProductRepo.GetNormalizedLastModifyDate(args.LastChange);

            #region Checks

            string uploadString = string.Empty;

            // Handler not in use or product registration is not activated.
            if (!syncManager.SyncConnectionInfo.ProductsRegisteringActivated ||
                !syncManager.SyncConnectionInfo.UploadOrderProductsToMobileWorker ||
                syncManager.SyncConnectionInfo.OrderProductMobileWorkerSource != OrderProductMobileWorkerSourceEnum.OrderProduct)
            {
                // Any one of the three settings being off or pointing elsewhere counts as not
                // activated.
                uploadString = "Handler ikke aktivert!";
            }
            else
            {
                // Reached only when every setting selects this handler; it still uploads nothing
                // and asks for the V2 registration instead.
                uploadString = "Handler er deprekert. Vennligst bytt til ProduktregistreringV2 eller deaktiver produktregistrering.";
            }

            OnMessage(uploadString, MSLog.MSLogType.Notification);
            #endregion Checks

            // Both branches end here with the message as status text.
            return new SyncRegisterResult
            {
                Status = SyncHandlerStatus.SyncDone,
                StatusDescription = uploadString,
                RecordResults = new List<SyncRecordResult>(),
                LastChange = date
            };
        }
    }
}
