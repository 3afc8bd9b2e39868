/*
 * Loads the settings for a mobile worker sync from the database as soon as an instance is built.
 * The constructor stores the connection and calls GetSettings, which deserializes the
 * ConnectionInfo of one SyncSettings row with SyncTypeRef 200 into Setting and reads two
 * MSSettings values. Any exception is caught and its text is kept in Error, so fields after the
 * failing step stay unset.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Global.Common;
using System;
using System.Data;

namespace Fennotor.Import.MWW
{
    public class MobileWorkerSyncSettings
    {
        IUniClientConnection Connection;

        public MWWSyncConnectionInfo Setting;

        public string MobileWorker_CompanyNumber { get; set; }
        public string IntegrationCompanyId { get; set; }

        public string Error { get; protected set; }

        public MobileWorkerSyncSettings(IUniClientConnection conn)
        {
            this.Connection = conn;
            GetSettings();
        }

        void GetSettings()
        {
            try
            {
                string connectionInfoXml = Connection.GetSQL<string>("select top 1 ConnectionInfo from t..SyncSettings where SyncTypeRef = 200");
                Setting = Data.StringsSerializationMethods.DeserializeFromString<MWWSyncConnectionInfo>(connectionInfoXml);
                MobileWorker_CompanyNumber = Connection.GetSQL<string>("select SValue from t..MSSettings where SKey='MobileWorker_CompanyNumber';");
                IntegrationCompanyId = Connection.GetSQL<string>("select SValue from t..MSSettings where SKey='MobileWorker_CompanyID';");
            }
            catch (Exception e)
            {
                Error = e.ToString();
            }
        }

        /// <summary>
        /// Looks up a key regardless of case and returns its trimmed value, or an empty string when
        /// no row matches or the query throws.
        /// </summary>
        private string GetMSSettings(string SKey)
        {
            string sql = "";
            DataTable dt = null;

            // Single quotes are doubled, so the key a'b becomes 'a''b' inside the literal, and a
            // null key becomes an empty one.
            sql = "select top 1 SValue as it from t..MSSettings where LOWER(SKey) = LOWER('" + (SKey ?? "").Replace("'", "''") + "');";

            try
            {
                dt = Connection.ExecuteDataTable(sql);
                if (dt != null && dt.Rows.Count > 0)
                {
                    return dt.Rows[0]["it"].ToString().Trim();
                }
                else
                {
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
