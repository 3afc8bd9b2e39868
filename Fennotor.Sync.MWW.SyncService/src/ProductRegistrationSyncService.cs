/*
 * Imports product registrations from Mobile Worker into the Uni import buffer.
 * GetProductRegistrations pages through every registration not yet marked as synchronized. For
 * each one, the caller then uses ImportToBuffer, which converts, validates and buffers it, and
 * marks it synchronized in Mobile Worker only after the buffer write succeeds. A registration that
 * fails is left unsynchronized, so the next fetch picks it up again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MWIntegrationClient;
using MWIntegration.Model;
using Fennotor.Import.Data;
using Fennotor.Import.MWW.Model;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.ModelValidator;
using Fennotor.Sync.MWW.ModelConverter;
using MobileWorkerFieldMapper;

namespace Fennotor.Sync.MWW.SyncService
{
    public class ProductRegistrationSyncService : SyncServiceCommon
    {
        private IUniClientConnection _connection;
        private MWWSyncConnectionInfo _settings;
        private MWClient _client;
        private string _companyNumber;

        private MWProductRegistrationToUniOrderProductConverter _modelConverter;
        private MWProductRegistrationToUniOrderProductValidator _modelValidator;

        private ImportDataItem _importData;

        private Mapper _mapper;

        /// <summary>
        /// Serves as both the page size and the maximum number of pages, which caps one fetch at
        /// 500 × 500 = 250,000 rows.
        /// </summary>
        private const int _take = 500;

        public ProductRegistrationSyncService(IUniClientConnection connection, MWClient client, ImportDataItem importData, MWWSyncConnectionInfo settings, string companyNumber)
            : base(connection, client, settings, companyNumber)
        {
            _connection = connection;
            _client = client;
            _settings = settings;
            _companyNumber = companyNumber;
            _importData = importData;
            _mapper = new Mapper(_connection, _client);
            _modelConverter = new MWProductRegistrationToUniOrderProductConverter(_connection, _settings, _companyNumber, _mapper, _client);
            _modelValidator = new MWProductRegistrationToUniOrderProductValidator(_connection, _settings, _importData.Import_SourceRef);
        }

        /// <summary>
        /// Any exception from conversion, validation or buffering is caught and returned as a
        /// failed result with its message.
        /// </summary>
        public ExecuteResult<object> ImportToBuffer(ProductRegistrationModel item)
        {

            var result = new ExecuteResult<object>()
            {
                Success = true
            };

            try
            {
                var convertedItem = _modelConverter.Convert(item);

                // Reading ProductRegistrationId.Value throws when the id is null, and the catch
                // below turns that into a failed result.
                var validate = Validate<object>(() => _modelValidator.Validate(convertedItem, item.ProductRegistrationId.Value));
                if (!validate.Success)
                    return validate;

                // ExternalID must be set before AddToImportData so the buffered row carries the
                // Mobile Worker id.
                _importData.ExternalID = item.ProductRegistrationId.ToString();

                if (!_importData.AddToImportData(convertedItem))
                {
                    result.Success = false;
                    result.Message = _importData.m_error;
                }
                else
                {
                    // This runs only after a successful buffer write, so a registration that fails
                    // to buffer stays unsynchronized and is fetched again next time.
                    result = _client.POST("/productregistration/MarkAsSynchronized", new { ProductRegistrationId = item.ProductRegistrationId });
                }

            }
            catch(Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }

        public ExecuteResult<List<ProductRegistrationModel>> GetProductRegistrations()
        {
            var productRegistrations = new List<ProductRegistrationModel>();
            var hasError = false;
            int page = 0;

            // The loop ends on the first short page. For example, 1,234 pending rows give pages 0
            // and 1 with 500 each, and page 2 returns 234 and breaks. The loop also ends once the
            // page cap sets hasError.
            while (!hasError)
            {
                var queryFilter = OQuery.From("productregistration")
                    .Where("m => m.IsSynchronized eq false")
                    .OrderbyDesc("ProductRegistrationId")
                    .Skip(_take * page)
                    .Take(_take);

                //Hent rader vi skal importere
                var getResults = _client.GET<List<ProductRegistrationModel>>(queryFilter.ToString());
                // A failed GET is returned as is, and any rows gathered from earlier pages are
                // dropped.
                if (!getResults.Success)
                    return getResults;

                // A successful response with null Data does not break the loop, so the next page
                // is requested.
                if (getResults.Success && getResults.Data != null)
                {
                    getResults.Data.ForEach(t => productRegistrations.Add(t));

                    if (getResults.Data.Count < _take)
                        break;
                }

                page++;
                // Reaching the cap only stops the loop, and the rows gathered so far are still
                // returned as a success.
                if (page >= _take)
                    hasError = true;
            }

            // Sorts the combined list by id, newest first, across all the fetched pages.
            productRegistrations = productRegistrations.OrderByDescending(t => t.ProductRegistrationId).ToList();

            return GetSuccessExecuteResult(productRegistrations);
        }
    }
}
