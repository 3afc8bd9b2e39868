// Stands in for the outside sync framework (Fennotor.Sync): the base class of a sync plug-in, and the host's way of running
// one handler type on a sync setting (a row of t..SyncSettings).
using System;
using System.Collections.Generic;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync
{
    public abstract class SyncManager : ISyncManager
    {
        private bool started;

        public IUniClientConnection Connection { get; set; }

        /// <summary>The setting's ConnectionInfo (XML) that the plug-in reads in <see cref="SyncStarting"/>.</summary>
        public string ConnectionInfo { get; set; }

        /// <summary>The sync setting's id: the source of the rows its handlers buffer for import.</summary>
        public int ImportSourceRef { get; set; }

        public MSLog MSLog { get; set; }

        public SettingProvider SettingProvider { get; set; }

        /// <summary>Set by a handler to stop the rest of this session's handlers.</summary>
        public bool DisableAllHandlersinThisSession { get; set; }

        public event EventHandler<string> Message;
        public event EventHandler<SyncProgressEventArgs> Progress;

        public virtual int[] GetSupportedSyncHandlerTypes()
        {
            return new int[0];
        }

        public virtual ISyncHandler GetSyncRegisterHandler(int type)
        {
            throw new SyncHandlerTypeNotSupportedException();
        }

        protected virtual bool SyncStarting()
        {
            return true;
        }

        /// <summary>Takes the sync setting of type <paramref name="syncTypeRef"/> from t..SyncSettings on the ERP connection.</summary>
        public void OpenSetting(IUniClientConnection connection, int syncTypeRef)
        {
            Connection = connection;
            var id = connection.GetSQL<int?>("SELECT ID FROM t..SyncSettings WHERE SyncTypeRef = @1 AND ISNULL(Enabled,1) <> 0", syncTypeRef);
            if (id == null)
                throw new InvalidOperationException("No enabled sync setting of type " + syncTypeRef);
            ImportSourceRef = id.Value;
            ConnectionInfo = connection.GetSQL<string>("SELECT ConnectionInfo FROM t..SyncSettings WHERE ID = @1", id.Value);
            SettingProvider = new SettingProvider(connection, ImportSourceRef);
        }

        /// <summary>Runs one handler type as the host does: SyncStarting once per session, then the handler's DoSync.</summary>
        public SyncRegisterResult RunSyncHandler(int type, DateTime? lastChange = null, List<object> includeIDs = null)
        {
            if (Array.IndexOf(GetSupportedSyncHandlerTypes(), type) < 0)
                throw new SyncHandlerTypeNotSupportedException();
            if (!started)
            {
                if (!SyncStarting())
                    return new SyncRegisterResult { Status = SyncHandlerStatus.Idle, StatusDescription = "Sync not started", LastChange = lastChange };
                started = true;
            }
            if (DisableAllHandlersinThisSession)
                return new SyncRegisterResult { Status = SyncHandlerStatus.Idle, StatusDescription = "Handlers disabled in this session", LastChange = lastChange };

            var handler = (SyncHandler)GetSyncRegisterHandler(type);
            return handler.Run(new SyncRegisterArgs { LastChange = lastChange, IncludeIDs = includeIDs ?? new List<object>() });
        }

        internal void RaiseMessage(SyncHandler handler, string message)
        {
            Message?.Invoke(handler, message);
        }

        internal void RaiseProgress(SyncHandler handler, SyncProgressEventArgs e)
        {
            Progress?.Invoke(handler, e);
        }
    }
}
