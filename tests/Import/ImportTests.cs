/*
 * Imports MobileWorker models through the ERP's import pipeline. Each test creates an item in the
 * MW folder to get its id, buffers a model under a handler ref and runs DataImporter. It then
 * checks the ERP rows, the registry history mapping and the ext id written back to MW. The
 * constructor stores the connection settings and the company number and id that the import reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using BackEnd.Tests.Erp;
using Fennotor.Import.Data;
using Fennotor.Import.MWW.Model;
using Fennotor.Sync.MWW.Global.Common;
using MWIntegrationClient;
using Xunit;

namespace BackEnd.Tests.Import
{
    /// <summary>MW rows buffered in t..Import_Data, imported by DataImporter through the Fennotor.Import.MWW plug-in registered for their Import_HandlerRef.</summary>
    public sealed class ImportTests : IDisposable
    {
        readonly ErpDb _db = new ErpDb();
        readonly string _mwFolder = Path.Combine(Path.GetTempPath(), "mw-" + Guid.NewGuid().ToString("N"));
        readonly MWClient _mw;
        /// <summary>
        /// Holds one entry per imported row, filled by the RowImported handler in BufferAndImport.
        /// </summary>
        readonly List<ImportDataRowEventArgs> _rows = new List<ImportDataRowEventArgs>();

        public ImportTests()
        {
            Directory.CreateDirectory(_mwFolder);
            // The client talks to the same folder that CompanyMwwGUID points to in the stored
            // settings.
            _mw = new MWClient(_mwFolder, "c1", "key");
            var xml = new StringWriter();
            // The settings are serialized with XmlSerializer and stored as SyncSettings row 200,
            // the row the settings helper reads.
            new XmlSerializer(typeof(MWWSyncConnectionInfo)).Serialize(xml, new MWWSyncConnectionInfo { CompanyMwwGUID = new Uri(_mwFolder).AbsoluteUri, ApiKey = "key" });
            _db.Client.Execute("INSERT INTO t..SyncSettings (SyncTypeRef, ConnectionInfo) VALUES (200, @1)", xml.ToString());
            // The company number "co1" becomes the prefix of the ext ids written back to MW.
            _db.Client.Execute("INSERT INTO t..MSSettings (SKey, SValue) VALUES ('MobileWorker_CompanyNumber', 'co1')");
            _db.Client.Execute("INSERT INTO t..MSSettings (SKey, SValue) VALUES ('MobileWorker_CompanyID', 'c1')");
        }

        public void Dispose()
        {
            _db.Dispose();
            Directory.Delete(_mwFolder, true);
        }

        /// <summary>
        /// Posts the item to MW and returns the created item with the id MW assigned.
        /// </summary>
        T NewInMw<T>(string resource, T item) => _mw.POST<T>(resource, item).Data;

        void BufferAndImport(int handlerRef, object model, int mwId)
        {
            // ExternalID carries the MW id that the new ERP row gets mapped to, and
            // AddToImportData must report success.
            Assert.True(new ImportDataItem { Connection = _db.Client, ImportAgentRef = 1100, Import_SourceRef = 0, Import_HandlerRef = handlerRef, ExternalID = mwId.ToString(), Description = "MW row" }.AddToImportData(model));
            // The filter restricts the importer to rows from source 0 with this handler ref.
            var importer = new DataImporter { Connection = _db.Client, AdditionalFilter = new List<string> { "Import_SourceRef = 0", "Import_HandlerRef = " + handlerRef } };
            importer.RowImported += (s, e) => _rows.Add(e);
            // FetchData loads the buffered rows that Import then processes.
            importer.FetchData();
            importer.Import();
        }

        string Sql(string sql) => _db.Client.GetSQL<string>(sql);

        [Fact]
        public void CustomerRowBecomesAnErpCustomerMappedToItsMwId()
        {
            // The customer is created in MW first, and the last assertion reads back its ext id.
            int mwId = NewInMw("Customers", new MWIntegration.Model.CustomerModel { Name = "Fjord AS" }).CustomerId.Value;
            BufferAndImport(2004, new CustomerModel
            {
                Name = "Fjord AS", MVANr = "987654321",
                AddressObject = new AddressModel { Address = "Kaia 1", Postal_code = "5003", City = "Bergen", delivery = 1, mail = 1 },
                PhoneObject = new PhoneModel { Phone = "55 00 00 00", phonetype = 150101, standard = 1 },
                Email = new EmailModel { mailadr = "post@fjord.no", standard = 1 },
                ContactObject = new ContactModel { Name = "Kari Nordmann", standard = -1 }
            }, mwId);

            Assert.Single(_rows);
            Assert.Equal((short)ImportDataStatusCode.ImportedSuccsess, _rows[0].Status);
            // InternalID is the new customer's Kontonr in DEBITOR.
            string kontonr = _rows[0].InternalID;
            // The join checks the name, MVA number, delivery address, phone of type 150101, e-mail
            // and contact person, each linked through the customer's NameId or Kontonr.
            Assert.Equal("Fjord AS|987654321|Kaia 1|5003|Bergen|55 00 00 00|post@fjord.no|Kari Nordmann", Sql($@"SELECT n.Name + '|' + d.MVANr + '|' + a.Address + '|' + a.Postal_code + '|' + a.City + '|' + p.Phone + '|' + e.MailAdr + '|' + cn.Name
FROM c..DEBITOR d JOIN c..c_Name n ON n.ID = d.NameId JOIN c..C_Address a ON a.NameLink = d.NameId AND a.Delivery <> 0
JOIN c..C_Phone p ON p.NameLink = d.NameId AND p.phonetype = 150101 JOIN c..C_Email e ON e.NameLink = d.NameId
JOIN c..c_Contacts c ON c.FK_ID = d.Kontonr JOIN c..c_Name cn ON cn.ID = c.Namelink WHERE d.Kontonr = {kontonr}"));
            // Customers are mapped with TypeRef 12, from the ERP Kontonr to the MW id.
            Assert.Equal(mwId.ToString(), Sql($"SELECT MWId FROM t..MobileWorkerRegistryHistory WHERE TypeRef = 12 AND IDRef = '{kontonr}'"));
            // Status 1 on the buffered row marks it as imported.
            Assert.Equal("1", Sql("SELECT Status FROM t..Import_Data"));
            // The ext id is the company number, a colon and the Kontonr.
            Assert.Equal("co1:" + kontonr, _mw.GET<MWIntegration.Model.CustomerModel>("Customers/" + mwId).Data.CustomerExtId);
        }

        [Fact]
        public void NewOrderRowBecomesAnErpOrderMappedToItsMwId()
        {
            // The order refers to customer 10, which is inserted here.
            _db.Client.Execute("INSERT INTO c..DEBITOR (Kontonr) VALUES (10)");
            int mwId = NewInMw("Orders", new MWIntegration.Model.OrderModel { Name = "Montering" }).OrderId.Value;
            BufferAndImport(2002, new OrderModel { kundenr = 10, kommentarer = "Montering", Ordredato = new DateTime(2024, 3, 1), MWTabOrderName = "Montering" }, mwId);

            Assert.Equal((short)ImportDataStatusCode.ImportedSuccsess, _rows[0].Status);
            string ordrenr = _rows[0].InternalID;
            // The order gets its comment, an OrderLink row with MWTabOrderName and an mw_OrdreHead
            // row with Export -1.
            Assert.Equal("10|Montering|Montering|-1", Sql($@"SELECT CAST(o.Kundenr AS varchar(10)) + '|' + o.Kommentarer + '|' + l.OrderName + '|' + CAST(h.Export AS varchar(10))
FROM c..ORDRE o JOIN t..OrderLink l ON l.OrderRef = o.Ordrenr JOIN t..mw_OrdreHead h ON h.Ordrenr = o.Ordrenr WHERE o.Ordrenr = {ordrenr}"));
            // Orders are mapped with TypeRef 8.
            Assert.Equal(ordrenr, Sql($"SELECT IDRef FROM t..MobileWorkerRegistryHistory WHERE TypeRef = 8 AND MWId = {mwId}"));
            Assert.Equal("co1:" + ordrenr, _mw.GET<MWIntegration.Model.OrderModel>("Orders/" + mwId).Data.OrderExtId);
        }

        [Fact]
        public void OrderNoteRowBecomesAnErpNoteOfTheOrder()
        {
            int mwId = NewInMw("OrderNotes", new MWIntegration.Model.OrderNoteModel { Note = "Ring kunden" }).OrderNoteId.Value;
            BufferAndImport(2009, new OrderNoteModel { FK_ID = 100, FK_Type = "ordre.ordrenr", Title = "Gul lapp", Message = "Ring kunden", Dato = new DateTime(2024, 3, 1) }, mwId);

            Assert.Equal((short)ImportDataStatusCode.ImportedSuccsess, _rows[0].Status);
            // The first note gets ID 1 and keeps FK_ID 100 from the model.
            Assert.Equal("1|100|Gul lapp|Ring kunden", Sql("SELECT CAST(ID AS varchar(10)) + '|' + FK_ID + '|' + Title + '|' + Message FROM c..Notes"));
            // Order notes are mapped with TypeRef 26 under the note ID.
            Assert.Equal(mwId.ToString(), Sql("SELECT MWId FROM t..MobileWorkerRegistryHistory WHERE TypeRef = 26 AND IDRef = '1'"));
        }

        [Fact]
        public void CostCenterRowFailsWithTheSettingsErrorWhenTheSettingCannotBeRead()
        {
            _db.Client.Execute("INSERT INTO y..Dimensjonstype (ID, Navn) VALUES (3, 'Kostnadssted')");
            // The stored settings are replaced with text that is not XML, so reading them throws.
            _db.Client.Execute("UPDATE t..SyncSettings SET ConnectionInfo = 'ikke xml'");
            BufferAndImport(2007, new DimensionModel { DimensionTypeId = 3, Name = "Lager" }, 5);

            Assert.Equal((short)ImportDataStatusCode.ImportedFailed, _rows[0].Status);
            // The row error starts with the full type name of the exception,
            // InvalidOperationException.
            Assert.StartsWith(typeof(InvalidOperationException).FullName, _rows[0].Error);
        }

        [Fact]
        public void RowThatFailsValidationGetsItsErrorWrittenBack()
        {
            // Kontonr 999 names a customer that is not in DEBITOR.
            BufferAndImport(2004, new CustomerModel { Kontonr = 999, Name = "Ukjent" }, 7);

            Assert.Equal((short)ImportDataStatusCode.ImportedFailed, _rows[0].Status);
            Assert.Contains("999 not exist", _rows[0].Error);
            // The buffered row gets Status -1 and the error as its StatusText, and no customer is
            // created.
            Assert.Equal("-1", Sql("SELECT Status FROM t..Import_Data"));
            Assert.Contains("999 not exist", Sql("SELECT StatusText FROM t..Import_Data"));
            Assert.Equal("0", Sql("SELECT COUNT(0) FROM c..DEBITOR"));
        }
    }
}
