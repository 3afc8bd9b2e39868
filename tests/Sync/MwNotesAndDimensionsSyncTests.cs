/*
 * Tests for order notes, order lines and dimensions that travel between the ERP and MW in both
 * directions. MW-side changes are made through an MWClient pointed at the store folder, as a user
 * would make them. The host's handlers then carry them over, and the tests check the ERP tables,
 * the registry and the MW rows. Download and import handlers run in pairs (270/280, 160/170), and
 * deletions on each side are picked up by handlers 290, 291 and 116.
 */
using System;
using System.Linq;
using Fennotor.Sync;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Global.Model;
using MWIntegrationClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests.Sync
{
    /// <summary>Order notes, order lines and dimensions as tags between the ERP and MW, run as the host runs the handlers.</summary>
    [Collection("MWAPI_PRODUCTION")] // the order lines' MW client finds its store by that process-wide variable: one class at a time
    public class MwNotesAndDimensionsSyncTests : SyncHostTestBase
    {
        /// <summary>
        /// Client that writes to the MW store directly, to make changes on the MW side.
        /// </summary>
        private readonly MWClient _mwUser;

        public MwNotesAndDimensionsSyncTests()
        {
            _mwUser = new MWClient(_mw, null, null);
        }

        /// <summary>
        /// Finds one MW row by its numeric id; it fails if none or several match.
        /// </summary>
        private JObject MwRow(string entity, string idName, int id) =>
            StoreRows(entity).Single(r => (int)r[idName] == id);

        private void NotesMadeInMw(int count)
        {
            Settings(s => s.SyncOrderNotes = true);
            // MW order 1 carries ERP order 5001 as its key and its ext id, so notes can be tied to
            // it.
            Store("Orders", "[{\"orderId\":1,\"orderExtId\":\"77:5001\",\"orderKey\":\"5001\"}]");
            for (int i = 0; i < count; i++)
                _mwUser.POST("OrderNotes", new { orderId = 1, title = "Lapp " + i, note = "Ring kunden", userId = 3, modifyTimestamp = DateTimeOffset.Now });
        }

        [Fact]
        public void NoteMadeInMwIsImportedOnceAndGetsTheErpIdAsExtId()
        {
            NotesMadeInMw(1);
            var manager = Started();

            // The second pass must not import the same note again.
            for (int run = 0; run < 2; run++)
            {
                manager.RunSyncHandler(270);
                Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(280).Status);
            }

            Assert.Equal(1, _erp.GetSQL<int>("SELECT COUNT(*) FROM c..Notes WHERE FK_ID = '5001' AND Title = 'Lapp 0'"));
            int noteId = _erp.GetSQL<int>("SELECT ID FROM c..Notes");
            // After import, the MW note carries the new ERP note id as its ext id, with the
            // company prefix.
            Assert.Equal("77:" + noteId, (string)MwRow("OrderNotes", "orderNoteId", 1)["orderNoteExtId"]);
        }

        [Fact]
        public void NoteDeletedOnOneSideIsDeletedOnTheOther()
        {
            NotesMadeInMw(2);
            var manager = Started();
            manager.RunSyncHandler(270);
            manager.RunSyncHandler(280);
            // Substring(3) strips the "77:" prefix and leaves the ERP note id.
            string erpIdOfFirst = ((string)MwRow("OrderNotes", "orderNoteId", 1)["orderNoteExtId"]).Substring(3);
            string erpIdOfSecond = ((string)MwRow("OrderNotes", "orderNoteId", 2)["orderNoteExtId"]).Substring(3);
            // Note 1 is removed on the ERP side, and note 2 on the MW side.
            _erp.Execute("DELETE FROM c..Notes WHERE ID = @1", erpIdOfFirst);
            Assert.True(_mwUser.DELETE("OrderNotes/2", null).Success);

            manager.RunSyncHandler(290);
            // Handler 290 is expected to carry the ERP deletion to MW, and handler 291 the MW
            // deletion to the ERP. Handler 291 reports Done.
            var remoteDelete = manager.RunSyncHandler(291);

            Assert.Equal(SyncHandlerStatus.Done, remoteDelete.Status);
            Assert.NotEqual(JTokenType.Null, MwRow("OrderNotes", "orderNoteId", 1)["deleteDate"]?.Type ?? JTokenType.Null);
            Assert.Equal(0, _erp.GetSQL<int>("SELECT COUNT(*) FROM c..Notes"));
            // Both notes end up flagged Deleted in the registry, whichever side removed them.
            Assert.Equal(2, _erp.GetSQL<int>("SELECT COUNT(*) FROM t..MobileWorkerRegistryHistory WHERE TypeRef = 26 AND Deleted = 1 AND IDRef IN (@1, @2)", erpIdOfFirst, erpIdOfSecond));
        }

        [Fact]
        public void OrderLineDeletedInTheErpIsGoneFromMw()
        {
            Settings(s => { s.ProductsRegisteringActivated = true; s.UploadOrderProductsToMobileWorker = true; });
            _erp.Execute("INSERT INTO c..VARER (Varenr, Varenavn1) VALUES ('V1', 'Kabel')");
            _erp.Execute("INSERT INTO c..VARELNORDRE (Ordrenr, Varenr, Varetekst, Antall, enhet) VALUES (5001, 'V1', 'Kabel', 2, 'm')");
            // Order 5001 is marked for export together with its order lines.
            _erp.Execute("INSERT INTO t..mw_OrdreHead (OrdreNr, Export, ExportOrderLines) VALUES (5001, 1, 1)");
            _erp.Execute("INSERT INTO t..MobileWorkerRegistryHistory (ID, IDRef, TypeRef, MWId) VALUES (1, '5001', @1, 1), (2, 'V1', @2, 4)",
                (int)RegistryHistoryTypes.Order, (int)RegistryHistoryTypes.Product);
            var manager = Started();
            // The variable is set only around handler 300 and restored in finally, so it never
            // outlives this test.
            var previousStore = Environment.GetEnvironmentVariable("MWAPI_PRODUCTION");
            Environment.SetEnvironmentVariable("MWAPI_PRODUCTION", _mw);
            try
            {
                Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(300).Status);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MWAPI_PRODUCTION", previousStore);
            }
            // Handler 300 uploaded the line, and MW marks it as synchronized.
            Assert.True((bool)MwRow("ProductRegistration", "productRegistrationId", 1)["isSynchronized"]);
            // The line inserted above is expected to have TrackingID 1, the id its ext id "77:1"
            // uses.
            _erp.Execute("DELETE FROM c..VARELNORDRE WHERE TrackingID = 1");

            // Handler 116 is expected to give the MW line a delete date and flag its registry row
            // Deleted.
            manager.RunSyncHandler(116);

            var line = MwRow("ProductRegistration", "productRegistrationId", 1);
            Assert.Equal("77:1", (string)line["productRegistrationExtId"]);
            Assert.NotEqual(JTokenType.Null, line["auditDeleteDate"]?.Type ?? JTokenType.Null);
            Assert.Equal(1, _erp.GetSQL<int>("SELECT COUNT(*) FROM t..MobileWorkerRegistryHistory WHERE TypeRef = @1 AND IDRef = '1' AND Deleted = 1", (int)RegistryHistoryTypes.OrderProduct));
        }

        [Fact]
        public void TagMadeInMwInAnUploadedGroupBecomesADimensionAndItsRenameFollows()
        {
            // Dimension type 2 goes up as a tag group and is also downloaded back into the ERP.
            Settings(s => s.DimensionAsTagGroupUploadList = new System.Collections.Generic.List<DimensionAsTagGroupIntegrationSettingModel>
                { new DimensionAsTagGroupIntegrationSettingModel { DimensionTypeId = 2, DownloadToUni = true } });
            _erp.Execute("INSERT INTO y..Dimensjonstype (ID, Navn) VALUES (2, 'Prosjekt')");
            _erp.Execute("INSERT INTO y..Dimensjon (ID, DimTall, DimType, Navn, Ended) VALUES (1, 1, 2, 'Bygg', 0)");
            var manager = Started();
            // Handlers 130 and 140 are expected to create the tag group in MW.
            manager.RunSyncHandler(130);
            manager.RunSyncHandler(140);
            int groupId = (int)JArray.Parse(StoreText("TagGroups")).Single()["tagGroupId"];
            Settings(s => s.DimensionAsTagGroupUploadList[0].TagGroupId = groupId); // the settings window links the uploaded group
            // A new host is needed so the linked group id is read from the saved setting.
            manager = Started();
            int tagId = (int)_mwUser.POST<MWIntegration.Model.TagModel>("Tags", new { tagGroupId = groupId, name = "Anlegg", isActive = true }).Data.TagId;

            manager.RunSyncHandler(160);
            Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(170).Status);
            // The MW tag becomes dimension 2, the next number after the existing dimension 1.
            Assert.Equal("Anlegg", _erp.GetSQL<string>("SELECT Navn FROM y..Dimensjon WHERE DimType = 2 AND DimTall = 2"));
            Assert.Equal("77:dimtype2dim2", (string)MwRow("Tags", "tagId", tagId)["tagExtId"]);

            _mwUser.PATCH("Tags/" + tagId, new { name = "Anlegg Nord" });
            manager.RunSyncHandler(160); // the host hands in the first run's LastChange
            manager.RunSyncHandler(170);

            Assert.Equal("Anlegg Nord", _erp.GetSQL<string>("SELECT Navn FROM y..Dimensjon WHERE DimType = 2 AND DimTall = 2"));
            // The rename updated dimension 2 in place; no third dimension was added.
            Assert.Equal(2, _erp.GetSQL<int>("SELECT COUNT(*) FROM y..Dimensjon"));
        }
    }
}
