/*
 * Stores two SyncSettings rows and checks that GetSettings reads the one with SyncTypeRef 200 by
 * deserializing its XML ConnectionInfo. The other row's ApiKey "other" must not appear. The
 * repeated TimeartsAsHourStatusesList elements become one list, 5 then 7.
 */
using MobileWorkerUniIntegrationSyncSettingsHelper;
using Xunit;

namespace BackEnd.Tests.Erp
{
    public class SyncSettingsTests
    {
        [Fact]
        public void GetSettingsReadsTheMobileWorkerSyncSettingsRow()
        {
            using (var db = new ErpDb())
            {
                db.Client.Execute("INSERT INTO t..SyncSettings (SyncTypeRef, ConnectionInfo) VALUES (100, @1)", "<ConnectionInfo><ApiKey>other</ApiKey></ConnectionInfo>");
                // The XML declares utf-16 while it is held as a .NET string, and the settings must
                // still read.
                db.Client.Execute("INSERT INTO t..SyncSettings (SyncTypeRef, ConnectionInfo) VALUES (200, @1)",
                    "<?xml version=\"1.0\" encoding=\"utf-16\"?><ConnectionInfo><CompanyMwwGUID>http://localhost/mw</CompanyMwwGUID><ApiKey>key-1</ApiKey>" +
                    "<TimeartsAsHourStatusesList>5</TimeartsAsHourStatusesList><TimeartsAsHourStatusesList>7</TimeartsAsHourStatusesList><SyncOrderNotes>true</SyncOrderNotes></ConnectionInfo>");

                var settings = new MWUniSyncSettingsHelper(db.Info).GetSettings();

                Assert.Equal("http://localhost/mw", settings.CompanyMwwGUID);
                Assert.Equal("key-1", settings.ApiKey);
                Assert.Equal(new[] { 5, 7 }, settings.TimeartsAsHourStatusesList);
                Assert.True(settings.SyncOrderNotes);
            }
        }
    }
}
