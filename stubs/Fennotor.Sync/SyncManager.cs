// Stands in for the outside sync framework (Fennotor.Sync): the base class of a sync plug-in, and the host's way of running
// one handler type on a sync setting (a row of t..SyncSettings), keeping what each run hands to the next (t..SyncHandlerRuns).
using System;
using System.Collections.Generic;
using System.Linq;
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

        /// <summary>Runs one handler type as the host does: SyncStarting once per session, then the handler's DoSync. What the caller
        /// does not give, the handler gets from this setting's last run of the type (t..SyncHandlerRuns): that result's LastChange and
        /// the records that failed in it; the result is kept there for the next run.</summary>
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
            lastChange = lastChange ?? Connection.GetSQL<DateTime?>("SELECT LastChange FROM t..SyncHandlerRuns WHERE SyncSettingsRef = @1 AND HandlerType = @2", ImportSourceRef, type);
            includeIDs = includeIDs ?? (Connection.GetSQL<string>("SELECT FailedIDs FROM t..SyncHandlerRuns WHERE SyncSettingsRef = @1 AND HandlerType = @2", ImportSourceRef, type) ?? "")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(id => (object)new SyncFailedRecord { ID = id }).ToList();
            var result = handler.Run(new SyncRegisterArgs { LastChange = lastChange, IncludeIDs = includeIDs });
            var failed = string.Join("\n", result.RecordResults.Where(r => r.Status == SyncHandlerStatus.Error && r.PK != null).Select(r => r.PK.ToString()).Distinct());
            if (Connection.Execute("UPDATE t..SyncHandlerRuns SET LastChange = @3, FailedIDs = @4 WHERE SyncSettingsRef = @1 AND HandlerType = @2", ImportSourceRef, type, result.LastChange, failed) == 0)
                Connection.Execute("INSERT INTO t..SyncHandlerRuns (SyncSettingsRef, HandlerType, LastChange, FailedIDs) VALUES (@1, @2, @3, @4)", ImportSourceRef, type, result.LastChange, failed);
            return result;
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
