// Stand-in for the ERP's COM object `us` (reached late-bound): its user properties and its database object `db`,
// whose SQL and ADO connection (Connection1) run on the SQL Server stand-in, sharing one transaction.
using System;
using System.Collections.Generic;
using Fennotor.Connections.Uni;

namespace UniStandIn
{
    public class US
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public US(IUniConnectionInfo info)
        {
            DataSource = info.DataSource;
            UserId = info.UserId;
            Password = info.Password;
            ClientNo = info.ClientNo;
            ClientYear = info.ClientYear;
            ModuleId = info.ModuleId;
            UniUserId = info.UniUserId;
            db = new USDb(new ADODB.Connection(UniConnectionInfo.Open(info.DataSource)));
        }

        public string DataSource { get; }
        public string UserId { get; }
        public string Password { get; }
        public int ClientNo { get; }
        public int ClientYear { get; }
        public MelvivexModuleId ModuleId { get; }
        public int UniUserId { get; }

        public USDb db { get; }

        public object getProp(string name, object dflt) => _props.TryGetValue(name, out var value) ? value : dflt;

        public void addprop(object value, string name) => _props[name] = value;
    }

    public class USDb
    {
        public string m_error = "";

        public USDb(ADODB.Connection connection) { Connection1 = connection; }

        public ADODB.Connection Connection1 { get; }

        public bool transActive => Connection1.Transaction != null;

        public void beginTrans() => Connection1.Transaction = Connection1.DbConnection.BeginTransaction();

        public void commitTrans()
        {
            Connection1.Transaction.Commit();
            Connection1.Transaction = null;
        }

        public void rollBack()
        {
            Connection1.Transaction.Rollback();
            Connection1.Transaction = null;
        }

        /// <summary>The value of <paramref name="column"/> in the first row, or <paramref name="dflt"/>.</summary>
        public object GetSql(string sql, string column, object dflt)
        {
            m_error = "";
            try
            {
                using (var cmd = Connection1.CreateCommand(sql))
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read()) return dflt;
                    var value = reader[column];
                    return value is DBNull ? dflt : value;
                }
            }
            catch (Exception e)
            {
                m_error = e.Message;
                return dflt;
            }
        }

        public bool Execute(string sql)
        {
            m_error = "";
            try
            {
                using (var cmd = Connection1.CreateCommand(sql)) cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                m_error = e.Message;
                return false;
            }
        }
    }
}
