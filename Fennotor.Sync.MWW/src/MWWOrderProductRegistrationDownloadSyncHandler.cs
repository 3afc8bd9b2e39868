/*
 * Holds a handler for the custom-field order-line download and a small OrderMaterialExported
 * holder with a nullable IsExported flag. Like the OrderProduct handler, this one downloads
 * nothing. DoSync logs a message and returns Succeeded with StatusDescription "Done", an empty
 * record list and the incoming LastChange. The logged text is a not-activated notice unless
 * product registration is on and the source is ProductRegistration. In that case it asks users to
 * switch to ProduktregistreringV2 or turn product registration off.
 */
using Fennotor.Common.Utils.MSLog;
using System;
using System.Collections.Generic;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Global.Enum;

namespace Fennotor.Sync.MWW
{
    internal class OrderMaterialExported
    {
        public bool? IsExported { get; set; }
    }

    internal class MWWOrderProductRegistrationDownloadSyncHandler : MWSyncCommonHandler
    {
        public override int Type
        {
            get { return (int)RegistryTypes.MWWOrderProductRegistrationDownload; }
        }

        public MWWOrderProductRegistrationDownloadSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "DownloadOrderProductRegistrationRegistriesSync";
            DisplayName = "Ordrelinjer - Nedlasting (Egendefinert felt)";
            Description = DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var sm = (MWWSyncManager) this.SyncManager;
            
            // Only used for the logged message; the returned StatusDescription is always "Done".
            string statusDescription = "Status description";

            if (!sm.SyncConnectionInfo.ProductsRegisteringActivated ||
                sm.SyncConnectionInfo.OrderProductMobileWorkerSource != OrderProductMobileWorkerSourceEnum.ProductRegistration)
            {
                statusDescription = "Handler ikke aktivert!";
                OnMessage(statusDescription);
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.Succeeded,
                    StatusDescription = "Done",
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = args.LastChange
                };
            }

            statusDescription = "Handler er deprekert. Vennligst bytt til ProduktregistreringV2 eller deaktiver produktregistrering.";
            OnMessage(statusDescription);
            return new SyncRegisterResult
            {
                Status = SyncHandlerStatus.Succeeded,
                StatusDescription = "Done",
                RecordResults = new List<SyncRecordResult>(),
                LastChange = args.LastChange
            };
        }
    }
}
