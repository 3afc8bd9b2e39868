// Stands in for the outside sync framework (Fennotor.Sync): the base class of every sync handler a plug-in offers.

namespace Fennotor.Sync
{
    public class SyncHandler : ISyncHandler
    {
        protected SyncHandler(ISyncManager syncManager)
        {
            SyncManager = syncManager;
        }

        public ISyncManager SyncManager { get; }

        public virtual int Type
        {
            get { return 0; }
        }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }

        protected virtual SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            return new SyncRegisterResult { Status = SyncHandlerStatus.Idle, StatusDescription = "Nothing to do", LastChange = args.LastChange };
        }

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
