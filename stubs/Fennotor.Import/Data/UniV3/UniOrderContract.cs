// Stand-in for the import framework's ERP project writer (Fennotor.Import.Data.UniV3.OrderContracts.UniOrderContract): c..OrderContract.
using System;
using System.Collections.Generic;
using Fennotor.Import.Data.UniV3;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Import.Data.UniV3.OrderContracts
{
    public class UniOrderContractException : Exception
    {
        public UniOrderContractException(string message) : base(message) { }
    }

    public class UniOrderContract
    {
        readonly IUniClientConnection _conn;

        public UniOrderContract(IUniClientConnection conn)
        {
            _conn = conn;
        }

        public Dictionary<string, object> Header { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public string m_error;
        public int OrderContractNumber { get; private set; }

        /// <summary>Creates (next free ID; status open, 111200) or updates the project.</summary>
        public bool Save()
        {
            try
            {
                object id;
                Header.TryGetValue("id", out id);
                OrderContractNumber = id != null ? Convert.ToInt32(id) : TableWriter.NextId(_conn, "c..OrderContract", "ID");
                var values = new Dictionary<string, object>(Header, StringComparer.OrdinalIgnoreCase);
                values["LastEdit"] = DateTime.Now;
                if (!TableWriter.Exists(_conn, "c..OrderContract", "ID", OrderContractNumber) && !values.ContainsKey("SystemStatus"))
                    values["SystemStatus"] = 111200; // the ERP opens a new project
                TableWriter.Upsert(_conn, "c..OrderContract", "ID", OrderContractNumber, values);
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
