/*
 * Runs the MW sync services against SvcEnv. The services upload employees and order notes, delete
 * order lines, and download order notes and product registrations into the Import_Data buffer. The
 * tests seed MW data as JSON entity files and ERP-to-MW links as registry-history rows, then read
 * the results back from those files and from the buffer's serialized Data column. The upload
 * methods take an MW id: null creates a record, and an existing id updates that record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fennotor.Import.Data;
using Fennotor.Sync;
using Fennotor.Sync.MWW.Data.Repositories;
using Fennotor.Sync.MWW.Data.UniModels;
using Fennotor.Sync.MWW.SyncService;
using MWIntegration.Model;
using Xunit;

namespace BackEnd.Tests.SyncService
{
    public class SyncServiceTests : IDisposable
    {
        readonly SvcEnv _env = new SvcEnv();

        public void Dispose() => _env.Dispose();

        /// <summary>
        /// A buffer target on the test ERP client with source 3 and agent 1100; each test passes
        /// the handler number it buffers under.
        /// </summary>
        ImportDataItem Buffer(int handler) => new ImportDataItem { Connection = _env.Db.Client, Import_SourceRef = 3, ImportAgentRef = 1100, Import_HandlerRef = handler };

        /// <summary>
        /// Reads the Data column of the buffered row with this ExternalID and deserializes it into
        /// the given import model.
        /// </summary>
        T Buffered<T>(string externalId) =>
            StringsSerializationMethods.DeserializeFromString<T>(_env.Db.Client.GetSQL<string>("SELECT Data FROM t..Import_Data WHERE ExternalID = @1", externalId));

        [Fact]
        public void EmployeeUploadCreatesUpdatesAndDeactivatesUsers()
        {
            // MW already has user 1, whose user name equals the email of employee 11 below.
            _env.Mw("Users", "[{\"userId\":1,\"userName\":\"kari@x.no\",\"firstName\":\"K\"}]");
            var service = new EmployeeSyncService(_env.Db.Client, _env.Settings, _env.Client, SvcEnv.Co, "5");
            // With SetSellersAsSupervisors off, SelgerNr 3 no longer makes the user a supervisor.
            _env.Settings.SetSellersAsSupervisors = false;

            var created = service.Upload(new UniEmployeeModel { EmployeeNumber = 10, Name = "Ola Nordmann", MailAdr = "ola@x.no", SelgerNr = 3 }, true, null, _env.History);
            Assert.True(created.Success, created.Message);
            var ola = _env.MwRow("Users", "userId", created.Data.UserId.Value);
            // The new user gets external id 77:10, the email as user name, and the last word of
            // the name as last name.
            Assert.Equal(("77:10", "ola@x.no", "Nordmann", false), ((string)ola["userExtId"], (string)ola["userName"], (string)ola["lastName"], (bool)ola["isSupervisor"]));

            // The employee's email matches existing user 1, so that user is updated with external
            // id 77:11 instead of a new user being created.
            var mapped = service.Upload(new UniEmployeeModel { EmployeeNumber = 11, Name = "Kari Nord", MailAdr = "kari@x.no" }, true, null, _env.History);
            Assert.True(mapped.Success, mapped.Message);
            Assert.Equal(("77:11", "Nord"), ((string)_env.MwRow("Users", "userId", 1)["userExtId"], (string)_env.MwRow("Users", "userId", 1)["lastName"]));

            // An employee without an email cannot be uploaded.
            var noMail = service.Upload(new UniEmployeeModel { EmployeeNumber = 12, Name = "Per Hansen" }, true, null, _env.History);
            Assert.False(noMail.Success);

            // Passing the created MW id together with NotActive updates that user to status 3.
            var gone = service.Upload(new UniEmployeeModel { EmployeeNumber = 10, Name = "Ola Nordmann", MailAdr = "ola@x.no", NotActive = true, RegHistoryId = 1 }, false, created.Data.UserId, _env.History);
            Assert.True(gone.Success, gone.Message);
            Assert.Equal(3, (int)_env.MwRow("Users", "userId", created.Data.UserId.Value)["status"]);
        }

        [Fact]
        public void EmployeeWithUnmappedPositionIsFlaggedNotUploaded()
        {
            // Title 7 exists with an old LastEdit. The upload fails, and LastEdit is moved
            // forward.
            _env.Sql("INSERT INTO c..tl_EmployeeTitles (Id, LastEdit) VALUES (7, '2001-01-01')");
            var result = new EmployeeSyncService(_env.Db.Client, _env.Settings, _env.Client, SvcEnv.Co, "5")
                .Upload(new UniEmployeeModel { EmployeeNumber = 10, Name = "Ola Nordmann", MailAdr = "ola@x.no", TitleRef = 7 }, true, null, _env.History);

            Assert.False(result.Success);
            Assert.True(_env.Db.Client.GetSQL<DateTime>("SELECT LastEdit FROM c..tl_EmployeeTitles WHERE Id = 7") > new DateTime(2020, 1, 1));
        }

        [Fact]
        public void OrderNoteUploadPostsThenPatches()
        {
            // The notes employee 4 maps to MW user 7 and order 1001 maps to MW order 30, and both
            // records exist in the store.
            _env.Settings.OrderNotesEmployee = "4";
            _env.Mapped(3, "4", 7);
            _env.Mapped(8, "1001", 30);
            _env.Mw("Users", "[{\"userId\":7}]");
            _env.Mw("Orders", "[{\"orderId\":30}]");
            var service = new OrderNoteSyncService(_env.Db.Client, _env.Settings, _env.Client, SvcEnv.Co, "5", null);
            var note = new UniOrderNoteModel { ID = 3, Title = "Nøkkel", Message = "Under matta", OrderRef = 1001, Dato = DateTime.Now };

            // With no MW id the note is posted, carrying external id 77:3, user 7 and order 30.
            var posted = service.Upload(note, null, _env.History);
            Assert.True(posted.Success, posted.Message);
            var row = _env.MwRow("OrderNotes", "orderNoteId", posted.Data.OrderNoteId.Value);
            Assert.Equal(("77:3", 7, 30), ((string)row["orderNoteExtId"], (int)row["userId"], (int)row["orderId"]));

            // With RegHistoryId set and the posted id passed, the same note is updated in place.
            note.RegHistoryId = 1;
            note.Message = "I postkassen";
            Assert.True(service.Upload(note, posted.Data.OrderNoteId, _env.History).Success);
            Assert.Equal("I postkassen", (string)_env.MwRow("OrderNotes", "orderNoteId", posted.Data.OrderNoteId.Value)["note"]);

            // Order 1002 has no MW mapping, so the upload fails.
            note.OrderRef = 1002;
            Assert.False(service.Upload(note, null, _env.History).Success);
        }

        [Fact]
        public void OrderNotesChangedSinceOrFailedOrNewInMwAreDownloadedAndBuffered()
        {
            _env.Mapped(8, "1001", 30);
            // Six notes: 1 changed after the since-time, 2 and 3 changed earlier, 4 changed
            // earlier but with no external id, 5 deleted after the since-time with an external id,
            // and 6 deleted with no external id or order.
            _env.Mw("OrderNotes", "[" +
                "{\"orderNoteId\":1,\"orderNoteExtId\":\"77:1\",\"modifyTimestamp\":\"2024-03-02T10:00:00+00:00\",\"orderId\":30}," +
                "{\"orderNoteId\":2,\"orderNoteExtId\":\"77:2\",\"modifyTimestamp\":\"2024-02-01T10:00:00+00:00\",\"orderId\":30}," +
                "{\"orderNoteId\":3,\"orderNoteExtId\":\"77:3\",\"modifyTimestamp\":\"2024-02-01T10:00:00+00:00\",\"orderId\":30}," +
                "{\"orderNoteId\":4,\"title\":\"Ny\",\"note\":\"fra MW\",\"modifyTimestamp\":\"2024-02-01T10:00:00+00:00\",\"orderId\":30}," +
                "{\"orderNoteId\":5,\"orderNoteExtId\":\"77:5\",\"modifyTimestamp\":\"2024-03-02T10:00:00+00:00\",\"auditDeleteDate\":\"2024-03-02T10:00:00+00:00\",\"orderExtId\":\"77:1001\"}," +
                "{\"orderNoteId\":6,\"modifyTimestamp\":\"2024-03-02T10:00:00+00:00\",\"auditDeleteDate\":\"2024-03-02T10:00:00+00:00\"}]");
            var service = new OrderNoteSyncService(_env.Db.Client, _env.Settings, _env.Client, SvcEnv.Co, "5", Buffer(2009));
            var since = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);

            // Listing failed record 2 brings note 2 back even though it is old, while note 3 stays
            // out. The result comes back as 4, 2, 1.
            var notes = service.GetOrderNotes(since, new List<object> { new SyncFailedRecord { ID = 2 } });
            Assert.Equal(new int?[] { 4, 2, 1 }, notes.Data.Select(n => n.OrderNoteId));
            // Of the two deleted notes, only note 5 is returned.
            Assert.Equal(new int?[] { 5 }, service.GetDeletedOrderNotes(since).Data.Select(n => n.OrderNoteId));

            // Note 4 is buffered under its MW id. Through the order-30 mapping its FK_ID is 1001,
            // its title and text are kept, and its ID stays null.
            var buffered = service.ImportToBuffer(notes.Data[0], _env.History);
            Assert.True(buffered.Success, buffered.Message);
            var row = Buffered<Fennotor.Import.MWW.Model.OrderNoteModel>("4");
            Assert.Equal((1001, "Ny", "fra MW", null), (row.FK_ID.Value, row.Title, row.Message, row.ID));
            // Order 31 has no mapping, so the note cannot be buffered.
            Assert.False(service.ImportToBuffer(new OrderNoteModel { OrderNoteId = 7, OrderId = 31, ModifyTimestamp = DateTimeOffset.Now }, _env.History).Success);
        }

        [Fact]
        public void OrderLinesGoneFromErpAreDeletedInMw()
        {
            // Two MW order lines exist, but only 501 has a registry-history row.
            _env.Mw("Products", "[{\"productId\":1,\"productExtId\":\"77:501\"},{\"productId\":2,\"productExtId\":\"77:502\"}]");
            _env.Mapped(10, "501", 1);
            var deleted = new OrderProductRepository(_env.Db.Client, _env.Db.Info).GetDeleteData().Rows.Cast<DataRow>().Single();

            Assert.True(new OrderProductSyncService(_env.Db.Client, _env.Settings, _env.Client, SvcEnv.Co, "5").Delete(deleted).Success);
            // Delete stamps auditDeleteDate on product 1 only.
            Assert.NotNull((string)_env.MwRow("Products", "productId", 1)["auditDeleteDate"]);
            Assert.Null(_env.MwRow("Products", "productId", 2)["auditDeleteDate"]);
        }

        [Fact]
        public void ProductRegistrationsNotSynchronizedAreBufferedOnceAndMarked()
        {
            // Order 30 and product type 40 are mapped and product V1 exists in the ERP, while
            // registration 3 uses the unmapped type 41.
            _env.Mapped(8, "1001", 30);
            _env.Mapped(6, "V1", 40);
            _env.Sql("INSERT INTO c..VARER (Varenr) VALUES ('V1')");
            _env.Mw("ProductRegistration", "[{\"productRegistrationId\":1,\"isSynchronized\":false,\"orderId\":30,\"productTypeId\":40,\"fields\":[]}," +
                "{\"productRegistrationId\":2,\"isSynchronized\":true},{\"productRegistrationId\":3,\"isSynchronized\":false,\"orderId\":30,\"productTypeId\":41,\"fields\":[]}]");
            var service = new ProductRegistrationSyncService(_env.Db.Client, _env.Client, Buffer(2008), _env.Settings, SvcEnv.Co);

            // Only the unsynchronized registrations come back, 3 before 1.
            var items = service.GetProductRegistrations().Data;
            Assert.Equal(new int?[] { 3, 1 }, items.Select(i => i.ProductRegistrationId));

            // items[1] is registration 1. It is buffered as an order line for order 1001 and
            // product V1, and it is marked synchronized in MW.
            Assert.True(service.ImportToBuffer(items[1]).Success);
            Assert.Equal((1001, "V1"), (Buffered<Fennotor.Import.MWW.Model.OrderProductModel>("1").ordrenr.Value, Buffered<Fennotor.Import.MWW.Model.OrderProductModel>("1").varenr));
            Assert.True((bool)_env.MwRow("ProductRegistration", "productRegistrationId", 1)["isSynchronized"]);
            // Registration 1 is now buffered, so a second attempt fails. Registration 3 fails as
            // well, because its product type is unmapped.
            Assert.False(service.ImportToBuffer(items[1]).Success);
            Assert.False(service.ImportToBuffer(items[0]).Success);
        }
    }
}
