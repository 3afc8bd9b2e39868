// Stands in for the outside sync framework (Fennotor.Sync): the base class of every sync handler a plug-in offers.
using System;

namespace Fennotor.Sync
{
    public abstract class SyncHandler : ISyncHandler
    {
        protected SyncHandler(ISyncManager syncManager)
        {
            SyncManager = syncManager;
        }

        public ISyncManager SyncManager { get; }

        public abstract int Type { get; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }

        protected abstract SyncRegisterResult DoSync(SyncRegisterArgs args);

        internal SyncRegisterResult Run(SyncRegisterArgs args)
        {
            return DoSync(args);
        }

        protected void OnMessage(string message)
        {
            (SyncManager as SyncManager)?.RaiseMessage(this, message);
        }

        protected void OnProgress(SyncProgressEventArgs e)
        {
            (SyncManager as SyncManager)?.RaiseProgress(this, e);
        }
    }
}
