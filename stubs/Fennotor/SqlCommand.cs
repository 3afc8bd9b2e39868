// Stand-in for System.Data.SqlClient.SqlCommand as IUniClientConnection.GetCommand gives it: a command in the ERP's open
// transaction, which a real SqlCommand runs on the ERP's SQL Server; this one runs its text with its named parameters on the
// connection's SQL Server stand-in. It sits in namespace Fennotor so that the callers (in namespaces under Fennotor, with
// `using System.Data.SqlClient;`) find it first: enclosing namespaces are searched before a file's using directives.
using System;
using System.Data;
using System.Data.Common;

namespace Fennotor
{
    public class SqlCommand : IDisposable
    {
        readonly DbCommand _command;

        internal SqlCommand(DbCommand command)
        {
            _command = command;
            Parameters = new SqlParameterCollection(command);
        }

        public CommandType CommandType { get => _command.CommandType; set => _command.CommandType = value; }
        public SqlParameterCollection Parameters { get; }

        public int ExecuteNonQuery() => _command.ExecuteNonQuery();

        public void Dispose() => _command.Dispose();
    }

    public class SqlParameterCollection
    {
        readonly DbCommand _command;

        internal SqlParameterCollection(DbCommand command) { _command = command; }

        public DbParameter AddWithValue(string parameterName, object value)
        {
            var p = _command.CreateParameter();
            p.ParameterName = parameterName;
            p.Value = value;
            _command.Parameters.Add(p);
            return p;
        }
    }
}
