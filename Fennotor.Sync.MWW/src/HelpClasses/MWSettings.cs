/*
 * Checks whether a company has the product registration fields settings feature flag by querying
 * the FeatureFlags resource through the client passed to the constructor. The outcome comes back
 * as a ClientSettingResult rather than an exception, so callers check QueryFailed before trusting
 * SettingIsTrue.
 */
using Fennotor.Connections.Uni;
using MWIntegrationClient;
using MWIntegrationClient.Eshop;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fennotor.Sync.MWW.HelpClasses
{
    public class MWSettings
    {
        private MWClient _client;
        public MWSettings(MWClient client)
        {
            _client = client;
        }


        /// <summary>
        /// Måtte lage en egen klasse for å hente innstillingen. Får feil på ExpandoObject['Endpoint']
        /// Typen går an å styre her: Fennotor.Sync.MWW/MWAPIClientSync_v4.12.1/MWIntegrationClient/MWClient.cs
        /// </summary>
        private class FeatureFlag
        {
            public int FeatureFlagId { get; set; }
            public int CompanyId { get; set; }
            public int? UserID { get; set; }
            public bool IsEnabledGlobally { get; set; }
            public string Key { get; set; }
        }

        public ClientSettingResult DoClientHaveProductRegistrationFieldSettingsFlag()
        {
            try
            {
                ExecuteResult<List<FeatureFlag>> query = _client.GET<List<FeatureFlag>>($"{OQuery.From("FeatureFlags").Where($"item => item.Key eq '{MWConstants.FeatureFlags.ProductRegistrationFieldsSettings}'").Take(1)}");
                if (!query.Success)
                    return new ClientSettingResult() { QueryFailed = true, ErrorMessage = $"Kunne ikke kontrollere om selskapet har feature flagget {MWConstants.FeatureFlags.ProductRegistrationFieldsSettings} aktivert på Mobile Worker. Årsak fra MW: {query.Message}" };

                // Finding any row with the matching key is enough to report the flag as set.
                if (query.Data != null && query.Data.Count > 0)
                    return new ClientSettingResult() { SettingIsTrue = true };

                // Null or empty data means the flag is absent: both QueryFailed and SettingIsTrue
                // stay false.
                return new ClientSettingResult();
            }
            catch (Exception e)
            {
                // Any exception becomes a failed result carrying the full exception text, so this
                // method does not throw.
                return new ClientSettingResult() { QueryFailed = true, ErrorMessage = $"En generisk feil oppstod.\n{e}" };
            }
        }

        /// <summary>
        /// As filled in here, QueryFailed and SettingIsTrue are never both true.
        /// </summary>
        public class ClientSettingResult
        {
            public bool QueryFailed { get; set; }
            public bool SettingIsTrue { get; set; }
            public string ErrorMessage { get; set; }
        }
    }
}
