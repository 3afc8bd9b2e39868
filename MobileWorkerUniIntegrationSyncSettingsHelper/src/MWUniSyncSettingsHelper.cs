/*
 * Turns a stored sync connection description into a MWWSyncConnectionInfo object: GetSettings
 * opens a connection from the injected connection info, reads one text value and deserializes it
 * with FromXmlString.
 */
using Dapper;
using Fennotor.Connections.Uni;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Common.Utils;
using Fennotor.Sync.MWW.Global.Common;

namespace MobileWorkerUniIntegrationSyncSettingsHelper
{
    public class MWUniSyncSettingsHelper
    {
        private IUniConnectionInfo _uniConnectionInfo;
        public MWUniSyncSettingsHelper(IUniConnectionInfo conn)
        {
            _uniConnectionInfo = conn;
        }
        public MWWSyncConnectionInfo GetSettings()
        {
            string syncSettingsConnStr;
            using (var conn = _uniConnectionInfo.OpenConnection())
            {
                // Dapper's ExecuteScalar takes the first column of the first row returned for
                // SyncTypeRef 200; with no matching row the string is null.
                syncSettingsConnStr = conn.ExecuteScalar<string>("select top 1 ConnectionInfo from t..SyncSettings where SyncTypeRef = 200");
            }
            return syncSettingsConnStr.FromXmlString<MWWSyncConnectionInfo>();
        }
    }
}
