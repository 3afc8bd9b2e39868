/*
 * Holds one MWClient, supplied directly or built from a host, company id and API key, and returns
 * that same cached instance from GetApiClient.
 */
using MWIntegrationClient;

namespace MobileWorkerApiService
{
    public class MobileWorkerApiService
    {
        private MWClient _client;

        private string _host;

        private string _companyId;

        private readonly string _apiKey;


        private const int _take = 5000;

        public MobileWorkerApiService(string host, string companyId, string apiKey)
        {
            _host = host;

            _companyId = companyId;

            _apiKey = apiKey;

            // This must run after the three fields are assigned, because GetApiClient builds the
            // client from them.
            _client = GetApiClient();

        }

        public MobileWorkerApiService(MWClient client)
        {

            _client = client;

        }

        public MWClient GetApiClient()
        {
            if (_client == null)
            {
                _client = new MWClient(_host, _companyId, _apiKey);
            }
            return _client;
        }
    }
}
