/*
 * Uploads one Uni order line to Mobile Worker as an order product, or deletes one. Upload converts
 * and validates the line, then resolves the Mobile Worker ids of its storage, order, the
 * configured employee and its product through the registry history helper passed in. A failed
 * lookup stops the upload with a failure result, and except for storage 0 it first flags the
 * missing Uni record for sync. Only when every id is found does it POST a new product or PATCH an
 * existing one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using MWIntegrationClient;
using MWIntegration.Model;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.ModelValidator;
using Fennotor.Sync.MWW.ModelConverter;
using Fennotor.Sync.MWW.Data.UniModels;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.History;


namespace Fennotor.Sync.MWW.SyncService
{

    public class OrderProductSyncService : SyncServiceCommon
    {
         private IUniClientConnection _connection;
         private MWWSyncConnectionInfo _settings;
         private MWClient _client;
        private string _companyNumber;
        private string _companyId;
        private int? _defaultStorage;
        private int? _employeeNumber;
        private UniOrderProductToMWOrderProductConverter _modelConverter;
        private UniOrderProductToMWOrderProductValidator _modelValidator;


        public OrderProductSyncService(IUniClientConnection connection, MWWSyncConnectionInfo settings, MWClient client, string companyNumber, string companyId)
            :base(connection, client, settings, companyNumber)  
        {
            _connection = connection;
            _settings = settings;
            _client = client;
            _companyId = companyId;
            _companyNumber = companyNumber;
            // Both settings are parsed once here and shared by the converter and by Upload, which
            // uses them for the storage fallback and for the user lookup.
            _defaultStorage = HelpFunctions.StringToInt(settings.DefaultStorageForOrderProduct);
            _employeeNumber = HelpFunctions.StringToInt(settings.EmployeeNrForSetNewOrderProductsOnUploadToMW);
            _modelConverter = new UniOrderProductToMWOrderProductConverter(_companyNumber, _companyId, _defaultStorage, _employeeNumber);
            _modelValidator = new UniOrderProductToMWOrderProductValidator(_connection);
        }

        public ExecuteResult<OrderProductModel> Upload(UniOrderProductModel uniOrderProduct, int? mwId, RegistryHistoryHelpLib objRHHL)
        {
            // A line without a registry history id has never been uploaded, so this flag later
            // chooses POST over PATCH.
            bool isNew = uniOrderProduct.RegHistoryId == null;
            var item = _modelConverter.Convert(uniOrderProduct);

            // Validate only fails when a validation result has SkipExecution set. Messages that do
            // not block the upload stay in validate and are not copied into the result built
            // below.
            var validate = Validate<OrderProductModel>(() => _modelValidator.Validate(item));
            if (!validate.Success)
                return validate;
            var result = new ExecuteResult<OrderProductModel>();

            // The line's own storage wins over the configured default. For example, StorageId null
            // with default 3 gives 3, and StorageId 5 gives 5 whatever the default is.
            var usedStorageId = uniOrderProduct.StorageId ?? _defaultStorage;

            // Null storage, or a negative one from either source, goes to the else branch and
            // cancels the upload.
            if (usedStorageId != null && usedStorageId >= 0)
            {
                // The -1 fallback cannot be used here, because the condition above has already
                // ruled out null.
                int? lookupResult = objRHHL.FindMwIdFromUniId(usedStorageId.GetValueOrDefault(-1).ToString(), "", (int)RegistryHistoryTypes.Storage);
                if (lookupResult == null)
                {
                    string resultMessage;
                    // Storage 0 is not flagged for sync. Its message instead advises a full resync
                    // of the storage register.
                    if (usedStorageId == 0)
                    {
                        resultMessage = string.Format("FEIL: Kunne ikke finne eller parse lager 0 sin MWid for varelinje med TrackingId {0} som ligger på Ordrenummer {1}. For å få mappet lager 0 sin MWId anbefales det å resynkronisere lager registeret i sin helhet gjennom Resynkroniser -> Opplasting - Lager", uniOrderProduct.TrackingID, uniOrderProduct.Ordrenr);
                    }
                    else
                    {
                        // Any other missing storage is flagged so a later sync can create its
                        // mapping, and the flag call's message is appended to the error.
                        string flagResultMsg = objRHHL.FlagRecordForSync(usedStorageId.ToString(), "", (int)RegistryHistoryTypes.Storage);
                        resultMessage = string.Format("FEIL: Kunne ikke finne eller parse lager {0} sin MwId for varelinje med TrackingId {1} som ligger på Ordrenummer {2}: {3}", usedStorageId, uniOrderProduct.TrackingID, uniOrderProduct.Ordrenr, flagResultMsg);
                    }
                    result.Success = false;
                    result.Message = resultMessage;
                    return result;
                }
                // The Mobile Worker storage id becomes the product's location.
                item.LocationId = lookupResult;
            }
            else
            {
                // This upload path cannot send a line without storage, so it returns a failure
                // that lists the ways to supply one.
                string resultMessage = string.Format("FEIL: Mobile Worker krever at lager er definert på ordrelinjer ved bruk av varelinje opplasting V1. Opplasting av varelinjen er kansellert.\r\n" +
                        "Varelinje med TrackingId {0} under ordrenummer {1} mangler lagertilhørighet og ingen gyldig standardlager er funnet i innstillingene.\r\n" +
                        "Vennligst gjør et av følgende for å kunne eksportere varen.\r\n" +
                        "1. Legg til lager på varelinjen.\r\n" +
                        "2. Definer et standardlager under innstillingen Ordrelinjer -> 'Standard lager for eksporterte varer fra ordre'.\r\n" +
                        "3. (Anbefalt) Kontakt support for å oppgradere til å bruke varelinje opplasting V2 hvor lager ikke er påkrevd.",uniOrderProduct.TrackingID, uniOrderProduct.Ordrenr);
                result.Success = false;
                result.Message = resultMessage;
                return result;
            }

            // The order must already be mapped in Mobile Worker. If it is not, the order is
            // flagged and this line is left for a later run.
            int? orderId = objRHHL.FindMwIdFromUniId(uniOrderProduct.Ordrenr.ToString(), "", (int)RegistryHistoryTypes.Order);
            if (orderId == null)
            {
                string resultFlag = objRHHL.FlagRecordForSync(uniOrderProduct.Ordrenr.ToString(), "", (int)RegistryHistoryTypes.Order);
                string resultMessage = string.Format("FEIL: Kunne ikke finne eller parse ordre {0} sin MwId for varelinje med TrackingId {1}: {2}", uniOrderProduct.Ordrenr, uniOrderProduct.TrackingID, resultFlag);

                result.Success = false;
                result.Message = resultMessage;
                return result;
            }
            item.OrderId = orderId;

            // The user is always the configured employee from settings, never a value taken from
            // the order line.
            int? userId = objRHHL.FindMwIdFromUniId(_employeeNumber.ToString(), "", (int)RegistryHistoryTypes.Employee);
            if (userId == null)
            {
                string resultFlag = objRHHL.FlagRecordForSync(_employeeNumber.ToString(), "", (int)RegistryHistoryTypes.Employee);
                string resultMessage = string.Format("FEIL: Kunne ikke finne eller parse ansatt {0} sin MwId for varelinje med TrackingId {1} som ligger på Ordrenummer {2}: {3}", _employeeNumber, uniOrderProduct.TrackingID, uniOrderProduct.Ordrenr, resultFlag);

                result.Success = false;
                result.Message = resultMessage;
                return result;
            }
            item.UserId = userId;

            // The item number is used as the Uni key as it stands, since it is already a string.
            int? uniProductMWId = objRHHL.FindMwIdFromUniId(uniOrderProduct.Varenr, "", (int)RegistryHistoryTypes.Product);
            if (uniProductMWId == null)
            {
                string resultFlag = objRHHL.FlagRecordForSync(uniOrderProduct.Varenr, "", (int)RegistryHistoryTypes.Product);
                string resultMessage = string.Format("FEIL: Kunne ikke finne eller parse varenr {0} sin MwId for varelinje med TrackingId {1} som ligger på Ordrenummer {2}: {3}", uniOrderProduct.Varenr, uniOrderProduct.TrackingID, uniOrderProduct.Ordrenr, resultFlag);

                result.Success = false;
                result.Message = resultMessage;
                return result;
            }
            // The cast cannot fail, because null was handled just above.
            item.ProductTypeId = (int)uniProductMWId;

            if (isNew) //Send post med MWIntegrationClient
            {
                // IsExported is set only when the product is created. A PATCH sends whatever the
                // converter produced.
                item.IsExported = true;
                result = _client.POST<OrderProductModel>("Products", item);
            }
            else
            {
                // The PATCH targets the Mobile Worker id supplied by the caller, not an id found
                // through the registry lookups above.
                result = _client.PATCH<OrderProductModel>(string.Format("Products/{0}", mwId.ToString()), item);
            }

            return result;
        }

        /// <summary>
        /// Delete skips validation and registry lookups and sends the converted row straight to the
        /// Products endpoint.
        /// </summary>
        public ExecuteResult<object> Delete(DataRow drItem)
        {
            var item = _modelConverter.ConvertForDelete(drItem);
            return _client.DELETE<object>("Products", item);
        }
    }
}
