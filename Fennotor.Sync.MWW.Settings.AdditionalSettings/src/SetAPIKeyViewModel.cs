/*
 * Checks an API key against the Mobile Worker service and keeps the linked company in step with
 * the client's MSSettings table. The constructor reads the three stored company settings once, and
 * finding none marks this as a first setup. Every assignment to ApiKey resets the displayed fields
 * and reruns the lookup: format check, configuration call, company call, then a comparison with
 * the stored company id unless this is a first setup. SaveCompanyToMSSettings then inserts the
 * settings, but only in the first-setup case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Fennotor.Connections.Uni;
using static Fennotor.Connections.Uni.Extensions.UniConnectionInfoExtensions;
using Fennotor.Connections.Uni.SQLServer;
using System.Windows;
using System.Dynamic;
using Dapper;
using MWIntegrationClient;
using MWIntegration.Model;
using PropertyChanged;

namespace Fennotor.Sync.MWW.Settings.AdditionalSettings
{
    /// <summary>
    /// ViewModel for SetAPIKeyWindow
    /// </summary>
    public class SetAPIKeyViewModel : INotifyPropertyChanged
    {
        private UniConnectionInfo _uniClient;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Read by LoadFromKey when building the service client, so it must hold the right URL
        /// before ApiKey is assigned.
        /// </summary>
        public string ApiUrl { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string CompanyGuid { get; set; }
        public string KeyOwner { get; set; }
        /// <summary>
        /// Shown to the user; LoadFromKey overwrites it at each step and ends at "OK" only on
        /// success.
        /// </summary>
        public string Status { get; set; } = "Legg til API nøkkel..";
        public bool IsApiKeyValid { get; set; }

        class MSSettings
        {
            public string SKey { get; set; }
            public string SValue { get; set; }
        }

        /// <summary>
        /// Holds the stored setting rows; it is assigned only when at least one row was found.
        /// </summary>
        List<MSSettings> _msSettings;
        /// <summary>
        /// True when the constructor found none of the three company settings; it turns off the
        /// stored-id check in LoadFromKey and turns on the insert in SaveCompanyToMSSettings.
        /// </summary>
        bool _InitialSetup;
        private string _ApiKey;

        /// <summary>
        /// Kalles når en endring på apikey skjer, skal kalles så fort brukeren legger inn en ny key
        /// </summary>
        public string ApiKey { 
            get
            {
                return _ApiKey;
            }
            set
            {
                _ApiKey = value;
                // Runs the whole check, network calls included, synchronously on every assignment.
                LoadFromKey();
            }
        }

        /// <summary>
        /// Konstruktør for viewmodel
        /// </summary>
        /// <param name="connectionInfo"></param>
        public SetAPIKeyViewModel(UniConnectionInfo connectionInfo)
        {
            _uniClient = connectionInfo;
            // Runs once per view model, so _InitialSetup is fixed for the dialog's lifetime.
            LoadMSSettings();
        }

        private void LoadMSSettings()
        {
            var query = @"
SELECT Skey, SValue
FROM t..MSSettings
WHERE SKey IN (@CompanyIdKey, @CompanyGuidKey, @CompanyNumberKey)
";

            using (var cn = (_uniClient as IUniConnectionInfo).OpenConnection())
            {

                var rs = cn.Query<MSSettings>(query, new
                {
                    CompanyIdKey = "MobileWorker_CompanyID",
                    CompanyGuidKey = "MobileWorker_CompanyGUID",
                    CompanyNumberKey = "MobileWorker_CompanyNumber"
                }).ToList();
                // Zero rows means none of the three keys exist, so the client has never been
                // linked and _msSettings is left unset.
                if (rs != null && rs.Count == 0)
                {
                    // No records exist. we are likely setting up the company for the first time:
                    _InitialSetup = true;
                    // we can bypass checks that require settings to exist
                    return;
                }
                _msSettings = rs;
            }
        }



        private void LoadFromKey()
        {
            // Clears the previous result first so a failed or blank key never leaves stale company
            // details or a true IsApiKeyValid behind.
            CompanyId = 0;
            CompanyName = string.Empty;
            CompanyGuid = string.Empty;
            KeyOwner = string.Empty;
            IsApiKeyValid = false;
            Status = "Legg til API nøkkel..";
            if (string.IsNullOrEmpty(_ApiKey))
            {
                return;
            }
            Guid tempKey;
            // The key must parse as a GUID before any network call is made.
            if (!Guid.TryParse(_ApiKey, out tempKey))
            {
                Status = "API nøkkel må være i et gyldig format.";
                return;
            }

            Status = "Laster inn detaljer fra API nøkkel...";


            try
            {
                // A new service client is built from ApiUrl and the key on each check; the same
                // client serves both GET calls below.
                var apiService = new MobileWorkerApiService.MobileWorkerApiService(this.ApiUrl, string.Empty, _ApiKey);

                //retrieve ConfigurationInformation for company associated with apikey
                var apiClient = apiService.GetApiClient();

                // Fetches the configuration tied to the key; on failure the status shows the
                // numeric HTTP status code and the message.
                var configRs = apiClient.GET<MobileWorker.Api.Models.ConfigurationApiModel>("Configuration");
                if (!configRs.Success)
                {
                    Status = string.Format("En feil oppstod ved innhenting av Mobile Worker nøkkel konfigurasjon.\n{0} - {1}",
                        (int)configRs.StatusCode,
                        configRs.Message);
                    return;
                }

                // Only external system id 1 is accepted; any other value is rejected with a
                // message telling the user which system type to choose.
                if (configRs.Data.ExternalSystemId != 1)
                {
                    //uni økonomi v3 customer
                    Status = "API nøkkel er av feil type. Vennligst lag ny API nøkkel med 'Eksternt system' satt til 'Uni Økonomi V3'";
                    return;
                }

                var config = configRs.Data;

                // Queries Users/Companies filtered to the company id from the configuration, then
                // takes the first match.
                var companyRs = apiClient.GET<List<UserCompanyModel>>(MWIntegrationClient.OQuery.From("Users/Companies")
                .Let("companyId", config.CompanyId)
                .Where("item => item.CompanyId eq $companyId").ToString());

                if (!companyRs.Success)
                {
                    Status = string.Format("En feil oppstod ved innhenting av Mobile Worker bedrift.\n{0} - {1}",
                        (int)companyRs.StatusCode,
                        companyRs.Message);
                    return;
                }

                var company = companyRs.Data.FirstOrDefault();

                // For example, company id 42 named Demo gives the display text "42 - Demo".
                CompanyName =  $"{config.CompanyId} - {company.CompanyName}";
                CompanyGuid = company.CompanyGUID;
                CompanyId = config.CompanyId;
                KeyOwner = config.UserName;
            }
            catch (Exception ex)
            {
                // Any exception from the calls above ends the check with IsApiKeyValid still
                // false; the message box also shows the inner exception and stack trace.
                Status = "En feil oppstod under innhentaing av data fra Mobile Worker.\n" + ex.Message;
                //we display the full error here because it's not possible from the API itself?? so we shortcut it here
                MessageBox.Show($"{Status}\n{ex.InnerException}\n{ex.StackTrace}");
                return;
            }

            // Skipped on first setup, since there is no stored id to compare against.
            if (!_InitialSetup)
            {
                //check that mapping from msSettings is the same as in the API key.
                //to stop a change in company id which will create a lot more problems to fix.
                //this relies on this being called early in the workflow and before actual sync.

                var mwCompanyIdSetting = _msSettings
                            .FirstOrDefault(x => x.SKey == "MobileWorker_CompanyID");

                // Compares as strings: a stored "42" matches company id 42, but a stored value
                // with padding or leading zeros would not.
                if (mwCompanyIdSetting != null && mwCompanyIdSetting.SValue != this.CompanyId.ToString())
                {
                    // If there is no existing company id stored - we simply want to lock the mapping to the id specified by the api key
                    // If there is an existing company id stored - we want to throw an exception to prevent uploading data to the wrong company on mobile worker.

                    Status = "Bedrift '" + this.CompanyName + "' er i konflikt med tidligere lagret bedrift id og kan derfor ikke brukes på denne klienten. Kontakt support om dette ikke stemmer eller hent API nøkkel fra korrekt bedrift.";
                    return;
                }
            }

            // Reached only when every check has passed; IsApiKeyValid is set last.
            Status = "OK";
            IsApiKeyValid = true;


        }

        /// <summary>
        /// Lagre Company info fra API Key til MSSettings
        /// Skal KUN kalles når man lagrer nye Company Settings fra ny API nøkkel
        /// </summary>
        public void SaveCompanyToMSSettings()
        { 
            // On an existing setup nothing is written, so the stored company id is never
            // overwritten from here.
            if (!_InitialSetup)
            {
                return;
            }


            // Inserts three rows in one statement; the company-number row takes the GUID as its
            // value, as its description states.
            var updateQuery = @"
INSERT INTO t..MSSettings (SKey, SValue, Enabled, TimeStamp, Description)
VALUES (@CompanyIdKey, @CompanyId, 1, GETDATE(), 'Mobile Worker Company ID retrieved from the first saved API key. Used to ensure CompanyId does not change between API key saves.'),
(@CompanyGuidKey, @CompanyGuid, 1, GETDATE(), 'Mobile Worker GUID used to generate legacy syncpoint mapping.'),
(@CompanyNumberKey, @CompanyGuid, 1, GETDATE(), 'Legacy Company Mvanr + GUID. Should be the same as CompanyGUID in newer installations. Used to set Syncpoint.')
";

            using (var cn = (_uniClient as IUniConnectionInfo).OpenConnection())
            {

                // Opens a fresh connection through the same Uni connection info as LoadMSSettings
                // and passes all keys and values as parameters.
                cn.Execute(updateQuery, 
                    new
                    {
                        CompanyIdKey = "MobileWorker_CompanyID",
                        CompanyGuidKey = "MobileWorker_CompanyGUID",
                        CompanyNumberKey = "MobileWorker_CompanyNumber",
                        CompanyId = this.CompanyId.ToString(),
                        CompanyGuid = this.CompanyGuid
                    });
            }
        }
    }
}
