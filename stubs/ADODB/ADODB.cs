// Stand-in for the ADODB COM library (Microsoft ActiveX Data Objects): the types that ADO.NetWrapper's interop copy lacks.
// A Command runs its text with its `?` parameters on the connection's SQL Server stand-in, inside the connection's transaction;
// as in ADO, a parameter without a type (adEmpty) is refused.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.InteropServices;

namespace ADODB
{
    // ADO.NetWrapper's copy marks its declarations as embedded interop types; here they are compiled as the library's own types.
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Enum)]
    internal sealed class TypeIdentifierAttribute : Attribute
    {
        public TypeIdentifierAttribute() { }
        public TypeIdentifierAttribute(string scope, string identifier) { }
    }

    public interface _ADO { }

    public interface _DynaCollection { }

    [ComImport, Guid("986761E8-7269-4890-AA65-AD7C03697A6D"), CoClass(typeof(CommandClass))]
    public interface Command : _Command { }

    /// <summary>The ERP's ADO connection: one open database connection and the transaction running on it.</summary>
    public class Connection
    {
        public Connection(DbConnection connection) { DbConnection = connection; }

        public DbConnection DbConnection { get; }

        public DbTransaction Transaction { get; set; }

        public DbCommand CreateCommand(string sql)
        {
            var cmd = DbConnection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = Transaction;
            return cmd;
        }
    }

    public class Parameter
    {
        public string Name { get; set; }
        public DataTypeEnum Type { get; set; }
        public ParameterDirectionEnum Direction { get; set; }
        public int Size { get; set; }
        public byte Precision { get; set; }
        public byte NumericScale { get; set; }
        public object Value { get; set; }
    }

    public class Recordset { }

    [Guid("00000507-0000-0010-8000-00AA006D2EA4")]
    public class CommandClass : Command
    {
        readonly ParameterList _parameters = new ParameterList();

        public Connection ActiveConnection { get; set; }
        public string CommandText { get; set; }
        public CommandTypeEnum CommandType { get; set; }
        public Parameters Parameters => _parameters;

        public Parameter CreateParameter(string Name, DataTypeEnum Type, ParameterDirectionEnum Direction, int Size, object Value)
            => new Parameter { Name = Name, Type = Type, Direction = Direction, Size = Size, Value = Value };

        public Recordset Execute(out object RecordsAffected, ref object Parameters, int Options = -1)
        {
            using (var cmd = ActiveConnection.CreateCommand(CommandText))
            {
                foreach (var p in _parameters.Items)
                {
                    if (p.Type == DataTypeEnum.adEmpty)
                        throw new COMException("Parameter object is improperly defined. Inconsistent or incomplete information was provided.", unchecked((int)0x800A0E7C));
                    var dp = cmd.CreateParameter();
                    dp.ParameterName = "__p" + (cmd.Parameters.Count + 1);
                    dp.Value = p.Value ?? DBNull.Value;
                    cmd.Parameters.Add(dp);
                }
                RecordsAffected = cmd.ExecuteNonQuery();
            }
            return null;
        }

        class ParameterList : Parameters
        {
            public readonly List<Parameter> Items = new List<Parameter>();
            public void Append(object Object) => Items.Add((Parameter)Object);
        }
    }
}
