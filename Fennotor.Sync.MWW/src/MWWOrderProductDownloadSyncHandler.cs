/*
 * Registers the order-line download handler, which performs no download. On both of its paths,
 * DoSync returns Succeeded with no record results and the incoming LastChange. If product
 * registration is off or the configured source is not OrderProduct, it logs a not-activated
 * message. Otherwise it logs a message pointing users to ProduktregistreringV2 or to turning
 * product registration off.
 */
using Fennotor.Common.Utils.MSLog;
using System;
using System.Collections.Generic;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Global.Enum;
using Fennotor.Sync.MWW.SyncService;

namespace Fennotor.Sync.MWW
{
    internal class MWWOrderProductDownloadSyncHandler : MWSyncCommonHandler
    {
        public override int Type
        {
            get { return (int)RegistryTypes.MWWOrderProductDownload; }
        }

        public MWWOrderProductDownloadSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "DownloadOrderProductsRegistriesSync";
            DisplayName = "Ordrelinjer - Nedlasting";
            Description = DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var sm = (MWWSyncManager) this.SyncManager;
            // status is never changed from Succeeded, so every run reports success.
            var status = SyncHandlerStatus.Succeeded;
            var statusDescription = "Status description";
            var recordResults = new List<SyncRecordResult>();

            // Both settings must match for the handler to count as active; a mismatch in either
            // one takes this early return.
            if (!sm.SyncConnectionInfo.ProductsRegisteringActivated || 
                sm.SyncConnectionInfo.OrderProductMobileWorkerSource != OrderProductMobileWorkerSourceEnum.OrderProduct)
            {
                statusDescription = "Handler ikke aktivert!";
                OnMessage(statusDescription);
                return new SyncRegisterResult
                {
                    Status = status,
                    StatusDescription = statusDescription,
                    RecordResults = recordResults,
                    LastChange = args.LastChange
                };
            }

            statusDescription = "Handler er deprekert. Vennligst bytt til ProduktregistreringV2 eller deaktiver produktregistrering.";
            OnMessage(statusDescription);
            return new SyncRegisterResult
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = recordResults,
                LastChange = args.LastChange
            };
        }
    }
}
