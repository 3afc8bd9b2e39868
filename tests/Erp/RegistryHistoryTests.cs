/*
 * Exercises RegistryHistoryHelpLib, which keeps the mapping between ERP ids and MobileWorker ids
 * in t..MobileWorkerRegistryHistory. There is one row per id and type, with an optional second id
 * for dimensions. Writes insert or update that row, deletes only mark it, and lookups work in
 * either direction. The MW-side lookups read from the folder given as the company address.
 */
using System;
using System.IO;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.History;
using Xunit;

namespace BackEnd.Tests.Erp
{
    public class RegistryHistoryTests : IDisposable
    {
        /// <summary>
        /// In raw SQL, Order rows appear with TypeRef 8 and dimension rows with TypeRef 18.
        /// </summary>
        const int Order = (int)RegistryHistoryTypes.Order, Tag = (int)RegistryHistoryTypes.Dimension;
        readonly ErpDb _db = new ErpDb();
        readonly string _mwFolder = Path.Combine(Path.GetTempPath(), "mw-" + Guid.NewGuid().ToString("N"));
        readonly RegistryHistoryHelpLib _lib;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own databases and its
        /// own empty MW folder.
        /// </summary>
        public RegistryHistoryTests()
        {
            Directory.CreateDirectory(_mwFolder);
            _lib = new RegistryHistoryHelpLib(_db.Client, null, new MWWSyncConnectionInfo { CompanyMwwGUID = new Uri(_mwFolder).AbsoluteUri, ApiKey = "k" }, "co1");
        }

        public void Dispose()
        {
            _db.Dispose();
            Directory.Delete(_mwFolder, true);
        }

        /// <summary>
        /// Counts the mapping rows that match a raw SQL condition, which is appended exactly as
        /// given.
        /// </summary>
        int Rows(string where) => _db.Client.GetSQL<int>("SELECT COUNT(*) FROM t..MobileWorkerRegistryHistory WHERE " + where);

        [Fact]
        public void MappingIsInsertedUpdatedAndFoundBothWays()
        {
            Assert.Equal(1, _lib.UpdateOrInsertRegistryHistoryItem("1001", Order, "1", "", UpdateRegistryHistoryOptions.SetUploadedAt, 55));
            // The padded " 1001 " still updates the same row. That row then has both timestamps
            // and status 'ok', and its MW id moves from 55 to 56.
            Assert.Equal(1, _lib.UpdateOrInsertRegistryHistoryItem(" 1001 ", Order, "1", "ok", UpdateRegistryHistoryOptions.SetDownloadedAt, 56));
            // The same ERP id under the Customer type is a separate mapping, so this also returns
            // 1.
            Assert.Equal(1, _lib.UpdateOrInsertRegistryHistoryItem("1001", (int)RegistryHistoryTypes.Customer, "1", "", UpdateRegistryHistoryOptions.None, 900));

            Assert.Equal(1, Rows("TypeRef = 8 AND UploadedAt IS NOT NULL AND DownloadedAt IS NOT NULL AND StatusDescription = 'ok'"));
            Assert.Equal(56, _lib.FindMwIdFromUniId("1001", "", Order));
            Assert.Equal("1001", _lib.FindUniIdFromMwId(56));
            // 900 belongs to the Customer row, and the single-argument lookup does not return that
            // row.
            Assert.Null(_lib.FindUniIdFromMwId(900));
            Assert.Null(_lib.FindMwIdFromUniId("1002", "", Order));
        }

        [Fact]
        public void SecondIdKeepsOneMappingPerDimensionType()
        {
            // One ERP id with two second ids makes two rows, so lookups must pass both the second
            // id and the type.
            _lib.UpdateOrInsertRegistryHistoryItem2("5", "1", Tag, "1", "", UpdateRegistryHistoryOptions.None, 70);
            _lib.UpdateOrInsertRegistryHistoryItem2("5", "2", Tag, "1", "", UpdateRegistryHistoryOptions.None, 71);

            Assert.Equal(70, _lib.FindMwIdFromUniId("5", "1", Tag));
            Assert.Equal(71, _lib.FindMwIdFromUniId("5", "2", Tag));
            Assert.Equal("5", _lib.FindUniIdFromMwId(71, "2", Tag));
            // MW id 71 is tied to second id "2", so asking with second id "1" finds nothing.
            Assert.Null(_lib.FindUniIdFromMwId(71, "1", Tag));
        }

        [Fact]
        public void DeletedMappingIsRestoredByTheNextWrite()
        {
            _lib.UpdateOrInsertRegistryHistoryItem("1001", Order, "1", "", UpdateRegistryHistoryOptions.None, 55);
            _lib.UpdateOrInsertRegistryHistoryItem2("5", "1", Tag, "1", "", UpdateRegistryHistoryOptions.None, 70);
            _lib.UpdateOrInsertRegistryHistoryItem2("5", "2", Tag, "1", "", UpdateRegistryHistoryOptions.None, 71);

            Assert.Equal("1", _lib.DeleteRegistryHistoryItem("1001", Order));
            Assert.Equal("1", _lib.DeleteRegistryHistoryItem2("5", "2", Tag));
            // Deleting returns "1" and only sets Deleted = 1, so both rows stay in the table.
            Assert.Equal(2, Rows("Deleted = 1 AND ((TypeRef = 8 AND IDRef = '1001') OR (TypeRef = 18 AND IDRef2 = '2'))"));

            // A later write clears the Deleted mark, and its null MW id leaves the stored 55 in
            // place.
            _lib.UpdateOrInsertRegistryHistoryItem("1001", Order, "1", "", UpdateRegistryHistoryOptions.None, null);
            Assert.Equal(0, Rows("Deleted = 1 AND TypeRef = 8"));
            Assert.Equal(55, _lib.FindMwIdFromUniId("1001", "", Order));
        }

        [Fact]
        public void FlagRecordForSyncTouchesTheErpRow()
        {
            _db.Client.Execute("INSERT INTO c..ORDRE (Ordrenr, LastEdit) VALUES (1001, '2001-01-01')");

            Assert.Contains("er flagget", _lib.FlagRecordForSync("1001", "", Order));
            // Flagging moves the order's LastEdit from 2001 to the current time. An ERP id with no
            // order row gives a failure message instead.
            Assert.True(_db.Client.GetSQL<DateTime>("SELECT LastEdit FROM c..ORDRE WHERE Ordrenr = 1001") > DateTime.Now.AddDays(-1));
            Assert.StartsWith("Kunne ikke flagge 1002", _lib.FlagRecordForSync("1002", "", Order));
        }

        [Fact]
        public void MapMwIdAsksMwForTheExtId()
        {
            // MapMwId reads Orders.json in the MW folder and matches the ext id "co1:1001" to
            // order 77. It finds nothing for 1002, and MapMwIdFromKey matches the order key K1.
            File.WriteAllText(Path.Combine(_mwFolder, "Orders.json"), "[{\"orderId\":76,\"orderExtId\":\"co1:1000\"},{\"orderId\":77,\"orderExtId\":\"co1:1001\",\"orderKey\":\"K1\"}]");

            var found = _lib.MapMwId("1001", "", Order);
            Assert.True(found.IsRetrievedSuccessfully);
            Assert.Equal(77, found.MwId);
            Assert.True(_lib.MapMwId("1002", "", Order).IsNoDataReturned);
            Assert.Equal(77, _lib.MapMwIdFromKey("K1", Order).MwId);
        }
    }
}
