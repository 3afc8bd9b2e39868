// Stand-in for the import framework's ERP customer writer (Fennotor.Import.Data.UniV3.Customers.UniCustomer):
// c..DEBITOR with its name (c..c_Name), address (c..C_Address), phones (c..C_Phone), e-mail (c..C_Email) and contact person (c..c_Contacts).
using System;
using System.Collections.Generic;
using Fennotor.Import.Data.UniV3;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Import.Data.UniV3.Customers
{
    public class UniCustomerException : Exception
    {
        public UniCustomerException(string message) : base(message) { }
    }

    public class UniCustomer
    {
        readonly IUniClientConnection _conn;
        int _kontonr;
        int _nameId;

        public UniCustomer(IUniClientConnection conn)
        {
            _conn = conn;
        }

        /// <summary>First number of the customer number series; a new customer gets the next free number from it.</summary>
        public string NumberSerie { get; set; }
        public Dictionary<string, object> Header { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, object> Address { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, object> Phone { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, object> Mail { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, object> Contact { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Creates or updates the customer; returns its Kontonr.</summary>
        public int Save()
        {
            object kontonr;
            Header.TryGetValue("kontonr", out kontonr);
            int? nameId = kontonr == null ? null : _conn.GetSQL<int?>("SELECT NameId FROM c..DEBITOR WHERE Kontonr = @1", kontonr);
            if (nameId == null)
            {
                int serieStart;
                _kontonr = kontonr != null ? Convert.ToInt32(kontonr)
                    : Math.Max(TableWriter.NextId(_conn, "c..DEBITOR", "Kontonr"), int.TryParse(NumberSerie, out serieStart) ? serieStart : 1);
                nameId = TableWriter.NextId(_conn, "c..c_Name", "ID");
            }
            else
            {
                _kontonr = Convert.ToInt32(kontonr);
            }
            _nameId = nameId.Value;

            object name;
            if (Header.TryGetValue("Name", out name))
                TableWriter.Upsert(_conn, "c..c_Name", "ID", _nameId, new Dictionary<string, object> { { "Name", name } });
            var values = new Dictionary<string, object>(Header, StringComparer.OrdinalIgnoreCase);
            values.Remove("Name");
            values["NameId"] = _nameId;
            values["Sist_Oppdatert"] = DateTime.Now;
            TableWriter.Upsert(_conn, "c..DEBITOR", "Kontonr", _kontonr, values);
            return _kontonr;
        }

        public void SaveAddress()
        {
            SaveLinked("c..C_Address", Address, _nameId);
        }

        public void SavePhone()
        {
            SaveLinked("c..C_Phone", Phone, _nameId);
        }

        public void SaveMail()
        {
            SaveLinked("c..C_Email", Mail, _nameId);
        }

        /// <summary>The contact person: a c_Contacts row of the customer with its own name, phones and e-mail.</summary>
        public void SaveContact()
        {
            object id;
            Contact.TryGetValue("id", out id);
            int? nameLink = id == null ? null : _conn.GetSQL<int?>("SELECT Namelink FROM c..c_Contacts WHERE ID = @1", id);
            if (nameLink == null) nameLink = TableWriter.NextId(_conn, "c..c_Name", "ID");
            TableWriter.Upsert(_conn, "c..c_Name", "ID", nameLink.Value, new Dictionary<string, object> { { "Name", Contact["name"] } });

            var values = new Dictionary<string, object>(Contact, StringComparer.OrdinalIgnoreCase);
            values.Remove("id");
            values["FK_ID"] = _kontonr;
            values["FK_Type"] = 0;
            values["Namelink"] = nameLink.Value;
            TableWriter.Upsert(_conn, "c..c_Contacts", "ID", id ?? TableWriter.NextId(_conn, "c..c_Contacts", "ID"), values);

            SaveContactItem("c..C_Phone", "phone", "phonetype = 150101", nameLink.Value, new Dictionary<string, object> { { "Phone", Value("phone") }, { "phonetype", 150101 }, { "Standard", -1 } });
            SaveContactItem("c..C_Phone", "phonemobil", "phonetype = 150102", nameLink.Value, new Dictionary<string, object> { { "Phone", Value("phonemobil") }, { "phonetype", 150102 }, { "Standard", -1 } });
            SaveContactItem("c..C_Email", "email", "1=1", nameLink.Value, new Dictionary<string, object> { { "MailAdr", Value("email") }, { "Standard", -1 } });
        }

        object Value(string key)
        {
            object v;
            return Contact.TryGetValue(key, out v) ? v : null;
        }

        void SaveContactItem(string table, string key, string filter, int nameLink, Dictionary<string, object> values)
        {
            if (Value(key) == null) return;
            int? id = _conn.GetSQL<int?>($"SELECT TOP 1 id FROM {table} WHERE NameLink = @1 AND {filter}", nameLink);
            values["NameLink"] = nameLink;
            TableWriter.Upsert(_conn, table, "id", id ?? TableWriter.NextId(_conn, table, "id"), values);
        }

        void SaveLinked(string table, Dictionary<string, object> item, int nameLink)
        {
            object id;
            item.TryGetValue("id", out id);
            var values = new Dictionary<string, object>(item, StringComparer.OrdinalIgnoreCase);
            values.Remove("id");
            values["NameLink"] = nameLink;
            TableWriter.Upsert(_conn, table, "id", TableWriter.Exists(_conn, table, "id", id) ? id : TableWriter.NextId(_conn, table, "id"), values);
        }
    }
}
