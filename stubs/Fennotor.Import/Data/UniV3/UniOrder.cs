// Stand-in for the import framework's ERP order writer (Fennotor.Import.Data.UniV3.Orders.UniOrder): the c..ORDRE header and its c..VARELNORDRE lines.
using System;
using System.Collections.Generic;
using System.Data;
using Fennotor.Import.Data.UniV3;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Import.Data.UniV3.Orders
{
    public class SyncCreateFailedUniOrderException : Exception
    {
        public SyncCreateFailedUniOrderException(string message) : base(message) { }
    }

    public class UniOrder
    {
        readonly IUniClientConnection _conn;
        DataTable _rows;

        public UniOrder(IUniClientConnection conn)
        {
            _conn = conn;
        }

        public bool IsOrderDelivery { get; set; }
        public object OrderNumberProvider { get; set; }
        public Dictionary<string, object> Header { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, object> Product { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public string m_error;
        public int OrderNumber { get; private set; }
        public int TrackinID { get; private set; }

        /// <summary>The order-line table's columns.</summary>
        public DataTable Rows
        {
            get { return _rows ?? (_rows = _conn.ExecuteDataTable("SELECT * FROM c..VARELNORDRE WHERE 1=0")); }
        }

        /// <summary>Creates (next free Ordrenr; the customer's name as Kundenavn) or updates the order header.</summary>
        public bool Save()
        {
            try
            {
                object nr;
                Header.TryGetValue("ordrenr", out nr);
                OrderNumber = nr != null && nr.ToString() != "" ? Convert.ToInt32(nr) : TableWriter.NextId(_conn, "c..ORDRE", "Ordrenr");
                var values = new Dictionary<string, object>(Header, StringComparer.OrdinalIgnoreCase);
                object customer;
                if (!TableWriter.Exists(_conn, "c..ORDRE", "Ordrenr", OrderNumber) && !values.ContainsKey("kundenavn") && values.TryGetValue("kundenr", out customer))
                    values["kundenavn"] = _conn.GetSQL<string>("SELECT n.Name FROM c..DEBITOR d INNER JOIN c..c_Name n ON n.ID = d.NameId WHERE d.Kontonr = @1", customer);
                TableWriter.Upsert(_conn, "c..ORDRE", "Ordrenr", OrderNumber, values);
                return true;
            }
            catch (Exception e)
            {
                m_error = e.Message;
                return false;
            }
        }

        /// <summary>Adds the product as a line of the existing order given in the header, and writes the header's sums.</summary>
        public bool AddProduct()
        {
            object nr;
            Header.TryGetValue("ordrenr", out nr);
            if (!TableWriter.Exists(_conn, "c..ORDRE", "Ordrenr", nr))
                throw new SyncCreateFailedUniOrderException($"Order {nr} does not exist.");
            if (!Save()) return false;
            try
            {
                object tid;
                Product.TryGetValue("trackingid", out tid);
                TrackinID = tid != null ? Convert.ToInt32(tid) : TableWriter.NextId(_conn, "c..VARELNORDRE", "TrackingID");
                var values = new Dictionary<string, object>(Product, StringComparer.OrdinalIgnoreCase);
                values["Ordrenr"] = OrderNumber;
                TableWriter.Upsert(_conn, "c..VARELNORDRE", "TrackingID", TrackinID, values);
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

namespace Fennotor.Import.Data.UniV3.Orders.OrderNumberProviders
{
    /// <summary>Leaves the order number to the ERP (the next free Ordrenr).</summary>
    public class NullOrderNumberProvider
    {
    }
}
