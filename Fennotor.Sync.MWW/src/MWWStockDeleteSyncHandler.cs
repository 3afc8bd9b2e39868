/*
 * Handles the stock registry delete type without any database or remote work. When products
 * registering is off it returns Error with a not-activated message. Otherwise it returns Idle with
 * an empty description, an empty record list and the run's start time as LastChange.
 */
using MWIntegration.Model;
using System;
using System.Collections.Generic;

namespace Fennotor.Sync.MWW
{
    internal class MWWStockDeleteSyncHandler : MWSyncCommonHandler
    {
        public override int Type
        {
            get
            {
                return (int)RegistryTypes.MWWStorageProductDelete;
            }
        }
        public MWWStockDeleteSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DeleteStockRegistriesSync";
            DisplayName = "Håndtering av ikke eksisterende VareLager registre";
            Description = DisplayName;
        }
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {

            var syncManager = SyncManager as MWWSyncManager;
            var recordResults = new List<SyncRecordResult>();

            string statusDescription = "";
            SyncHandlerStatus status = SyncHandlerStatus.Idle;
            // LastChange is the time this call started, and it is used by both returns.
            DateTime lastChange = DateTime.Now;

            if (!syncManager.SyncConnectionInfo.ProductsRegisteringActivated)
            {
                statusDescription = "Handler ikke aktivert!";
                // The message is logged without a log type, unlike the other handlers.
                OnMessage(statusDescription);
                return new SyncRegisterResult() { Status = SyncHandlerStatus.Error, StatusDescription = statusDescription, RecordResults = new List<SyncRecordResult>(), LastChange = lastChange };
            }


            // Reached whenever the setting is on; status is still Idle because nothing after
            // initialization changes it.
            return new SyncRegisterResult() { Status = status, StatusDescription = statusDescription, RecordResults = recordResults, LastChange = lastChange };
        }
    }
}
