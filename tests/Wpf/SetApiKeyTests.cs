/*
 * Checks how SetAPIKeyViewModel judges a key against the company and configuration JSON in the
 * test folder and any company already in t..MSSettings, and what SaveCompanyToMSSettings writes.
 * CheckKey sets the URL before the key, because the tests read the result right after setting
 * ApiKey, which means the setter runs the check.
 */
using System.Linq;
using Dapper;
using Fennotor.Sync.MWW.Settings.AdditionalSettings;
using Xunit;

namespace BackEnd.Tests.Wpf
{
    /// <summary>API key settings: the API key checked against the MW stand-in and the company written to t..MSSettings on first setup.</summary>
    public class SetApiKeyTests : WpfTestBase
    {
        /// <summary>
        /// A well-formed GUID; the format case uses "not-a-key" instead.
        /// </summary>
        const string Key = "0b8e6a52-8f52-4bb0-9a43-5a1f1a0c2f11";

        public SetApiKeyTests()
        {
            WpfMessageBoxShim.Install();
            // Two companies, so the lookup of company 42 must pick the right one and give "42 -
            // Demo".
            StoreFile("UserCompanies", @"[{""companyId"":41,""companyName"":""Other"",""companyGUID"":""guid-41""},{""companyId"":42,""companyName"":""Demo"",""companyGUID"":""guid-42""}]");
        }

        SetAPIKeyViewModel CheckKey(string key, int externalSystemId, string storedCompanyId)
        {
            StoreFile("Configuration", $@"{{""companyId"":42,""externalSystemId"":{externalSystemId},""userName"":""ola""}}");
            // Null means no company is stored yet, which is the first-setup case.
            if (storedCompanyId != null)
                using (var cn = Info.OpenConnection())
                    cn.Execute("INSERT INTO t..MSSettings (SKey, SValue, Enabled) VALUES ('MobileWorker_CompanyID', @v, 1)", new { v = storedCompanyId });
            var viewModel = new SetAPIKeyViewModel(Info) { ApiUrl = Dir };
            viewModel.ApiKey = key;
            return viewModel;
        }

        /// <summary>
        /// A stored ID must equal the configured 42, so 41 conflicts. An externalSystemId of 2
        /// instead of 1 gives the wrong-type status. StartsWith allows extra text after each
        /// message.
        /// </summary>
        [Theory]
        [InlineData(Key, 1, null, true, "OK")]
        [InlineData(Key, 1, "42", true, "OK")]
        [InlineData("not-a-key", 1, null, false, "API nøkkel må være i et gyldig format.")]
        [InlineData(Key, 2, null, false, "API nøkkel er av feil type.")]
        [InlineData(Key, 1, "41", false, "Bedrift '42 - Demo' er i konflikt")]
        public void Key_is_checked_against_MW(string key, int externalSystemId, string storedCompanyId, bool valid, string status)
        {
            var viewModel = CheckKey(key, externalSystemId, storedCompanyId);

            Assert.Equal(valid, viewModel.IsApiKeyValid);
            Assert.StartsWith(status, viewModel.Status);
        }

        [Fact]
        public void Stored_company_number_and_guid_without_company_id_are_no_conflict()
        {
            using (var cn = Info.OpenConnection())
                cn.Execute("INSERT INTO t..MSSettings (SKey, SValue, Enabled) VALUES ('MobileWorker_CompanyNumber', 'guid-42', 1), ('MobileWorker_CompanyGUID', 'guid-42', 1)");

            var viewModel = CheckKey(Key, 1, null);

            // Without MobileWorker_CompanyID, the two other keys do not count as a stored company.
            Assert.Equal(("42 - Demo", "OK", true), (viewModel.CompanyName, viewModel.Status, viewModel.IsApiKeyValid));
        }

        [Fact]
        public void First_setup_saves_the_company_and_later_keys_are_held_to_it()
        {
            var viewModel = CheckKey(Key, 1, null);
            Assert.Equal("42 - Demo", viewModel.CompanyName);
            viewModel.SaveCompanyToMSSettings();

            // Rows are sorted by SKey. The number and GUID keys both hold the company GUID.
            using (var cn = Info.OpenConnection())
                Assert.Equal(new[] { "MobileWorker_CompanyGUID=guid-42", "MobileWorker_CompanyID=42", "MobileWorker_CompanyNumber=guid-42" },
                    cn.Query<string>("SELECT SKey + '=' + SValue FROM t..MSSettings ORDER BY SKey").ToArray());

            // The next dialog finds the stored company: a key of another company is refused, and nothing more is written.
            StoreFile("Configuration", @"{""companyId"":41,""externalSystemId"":1,""userName"":""ola""}");
            // The configuration now names 41 while 42 is stored, so the key is refused and the
            // save that follows adds no row.
            var next = new SetAPIKeyViewModel(Info) { ApiUrl = Dir };
            next.ApiKey = Key;
            Assert.False(next.IsApiKeyValid);
            next.SaveCompanyToMSSettings();
            using (var cn = Info.OpenConnection())
                Assert.Equal(3, cn.ExecuteScalar<int>("SELECT COUNT(*) FROM t..MSSettings"));
        }
    }
}
