// Stands in for the outside sync framework (Fennotor.Sync): the state of one sync setting (its row in t..SyncSettings).
using System;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync
{
    public class SettingProvider
    {
        private readonly IUniClientConnection connection;
        private readonly int settingId;

        public SettingProvider(IUniClientConnection connection, int settingId)
        {
            this.connection = connection;
            this.settingId = settingId;
        }

        /// <summary>Renews this machine's hold on the setting.</summary>
        public void GetLock()
        {
            connection.Execute("UPDATE t..SyncSettings SET LockedBy = @2, LockedAt = GETDATE() WHERE ID = @1", settingId, Environment.MachineName);
        }

        public void ResetAuthorizationRetryCount()
        {
            connection.Execute("UPDATE t..SyncSettings SET AuthorizationRetryCount = 0 WHERE ID = @1", settingId);
        }

        public int IncrementAuthorizationRetryCount()
        {
            connection.Execute("UPDATE t..SyncSettings SET AuthorizationRetryCount = ISNULL(AuthorizationRetryCount,0) + 1 WHERE ID = @1", settingId);
            return connection.GetSQL<int>("SELECT AuthorizationRetryCount FROM t..SyncSettings WHERE ID = @1", settingId);
        }

        /// <summary>Turns the setting off (the host runs no disabled setting) and logs why.</summary>
        public void DisableSetting(string reason)
        {
            connection.Execute("UPDATE t..SyncSettings SET Enabled = 0 WHERE ID = @1", settingId);
            connection.Execute("INSERT INTO t..MSLog (AgentID, Message, Description, Workstation) VALUES (0, 'Sync setting disabled', @1, @2)", reason, Environment.MachineName);
        }
    }
}
