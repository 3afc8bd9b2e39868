/*
 * Downloads product registrations from the MobileWorker V3 API and queues each one as an
 * order-line row in Import_Data. DoSync blocks on the async worker, which pages through
 * registrations that are unexported, unsynchronized, have no external id and were changed since
 * the last run, then adds any retry IDs from the arguments. For each record it skips rows already
 * imported, maps the order, product, storage and employee to Uni ids through registry history or
 * external ids, and builds and saves the import row. It then marks the registration synchronized
 * so later queries exclude it. It returns one result per record and the newest modify date as the
 * next starting point.
 */
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Import.Data;
using Fennotor.Import.MWW.Model;
using Fennotor.Sync.MWW.Global.Enum;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.Helpers;
using MobileWorker.Api.Client;
using MWIntegration.Model;
using MWIntegrationClient;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Fennotor.Connections.Uni;
using Dapper;

namespace Fennotor.Sync.MWW.Download
{
    /// <summary>
    /// Handler for handling downloading of Mobileworker order products. Using API url "/ProductRegistration"
    /// </summary>
    [System.ComponentModel.Description("OrdrelinjerV2 - Nedlasting")]
    internal class MWWOrderProductRegistrationDownloadSyncHandlerV2 : MWSyncCommonHandler
    {
        #region model

        /// <summary>
        /// Registry type id for this handler, taken from the RegistryTypes enum value.
        /// </summary>
        public override int Type
        {
            get
            {
                return (int)RegistryTypes.MWWOrderProductRegistrationDownloadV2;
            }
        }

        #endregion

        #region constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="syncManager">Instance of the synchronisation manager</param>
        public MWWOrderProductRegistrationDownloadSyncHandlerV2(ISyncManager syncManager)
            : base(syncManager)
        {
            // Name is the internal key, while DisplayName also labels the progress events raised
            // per record.
            Name = "DownloadOrderProductsRegistriesSyncV2";
            DisplayName = "OrdrelinjerV2 - Nedlasting";
            Description = DisplayName;
        }

        #endregion

        #region methods

        /// <summary>
        /// Preform the actual synchronisation
        /// </summary>
        /// <param name="args">SyncRegisterArgs</param>
        /// <returns></returns>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // The base class expects a synchronous result, so this blocks until the async worker
            // finishes and returns its result.
            return DoSyncAsynchorniously(args).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Does the whole run and never throws out: errors before or between records are caught
        /// below and reported through the returned status.
        /// </summary>
        private async Task<SyncRegisterResult> DoSyncAsynchorniously(SyncRegisterArgs args)
        {
            MWWSyncManager sm = SyncManager as MWWSyncManager;

            SyncHandlerStatus status = SyncHandlerStatus.OK;
            string statusdescription = "Status description";
            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            // With no stored last change, the first run uses 1999-01-01 and so fetches every
            // matching registration.
            DateTime lastChange = args.LastChange ?? new DateTime(1999, 1, 1, 0, 0, 0, 0);

            // Runs only when product registering is on and the order-product source is
            // ProductRegistrationV2. Otherwise it returns Failed with no records and leaves the
            // last change as it was.
            if (!sm.SyncConnectionInfo.ProductsRegisteringActivated || sm.SyncConnectionInfo.OrderProductMobileWorkerSource != OrderProductMobileWorkerSourceEnum.ProductRegistrationV2)
            {
                statusdescription = "Handler ikke aktivert!";
                OnMessage(statusdescription, MSLogType.Information);
                return new SyncRegisterResult { Status = SyncHandlerStatus.Failed, StatusDescription = statusdescription, RecordResults = new List<SyncRecordResult>(), LastChange = lastChange };
            }

            try
            {
                MwConnectionInfo mwConnectionInfo = new MwConnectionInfo();
                mwConnectionInfo.ApiKey = sm.SyncConnectionInfo.ApiKey;
                // The environment is Sit when the company GUID string contains "api-sit", and
                // Production otherwise.
                mwConnectionInfo.Environment = sm.SyncConnectionInfo.CompanyMwwGUID.Contains("api-sit") ? MwEnvironment.Sit : MwEnvironment.Production;

                var newClient = new MobileWorker.Api.Client.MwPublicApiClient(mwConnectionInfo);

                //Regninger (products that has not been exported (ProductRegistration)
                List<ProductRegistrationModel> productRegistrationList = new List<ProductRegistrationModel>();
                var finishLoop = false;
                var steps = 0;
                var lastChangeUtc = lastChange.ToUniversalTime();
                while (!finishLoop)
                {
                    // Pages are 500 rows, newest registration id first, so step 2 skips 1000 rows
                    // and takes the next 500. The four filters leave out rows already exported,
                    // already marked synchronized or already linked to an external id.
                    ApiResult<List<ProductRegistrationModel>> RegistrationResult = await newClient.GetAsync<List<ProductRegistrationModel>>("V3",
                            OQuery.From("ProductRegistration")
                            .Let("modifyDate", lastChangeUtc)
                            .Where("item => item.AuditModifyDate > $modifyDate")
                            .Where("item => item.IsExported eq false")
                            .Where("item => item.IsSynchronized eq false")
                            .Where("item => item.ProductRegistrationExtId eq null")
                            .OrderbyDesc("ProductRegistrationId")
                            .Skip(500 * steps)
                            .Take(500)
                            .ToString());

                    // A failed page stops paging and marks the run Failed. Rows from earlier pages
                    // are still imported, but the last change is not moved forward.
                    if (!RegistrationResult.IsOk)
                    {
                        OnMessage("Failed download order products. Error: " + RegistrationResult.ErrorMessage, MSLogType.Error);
                        status = SyncHandlerStatus.Failed;
                        break;
                    }

                    if (RegistrationResult.IsOk && RegistrationResult.Data != null)
                    {
                        RegistrationResult.Data.ForEach(t => productRegistrationList.Add(t));

                        // A page shorter than 500 rows is the last one, so paging stops.
                        if (RegistrationResult.Data.Count < 500)
                        {
                            break;
                        }
                    }
                    steps++;
                    // Paging is capped at 500 pages, which is at most 250,000 registrations per
                    // run.
                    if (steps >= 500)
                    {
                        finishLoop = true;
                    }
                }

                // IncludeIDs are records to retry. Each one that parses as an int and is not
                // already in the list is fetched by id, whatever its modify date or flags.
                if (args.IncludeIDs.Count > 0)
                {
                    foreach (SyncFailedRecord failed in args.IncludeIDs)
                    {
                        var failId = 0;

                        if (int.TryParse(failed.ID.ToString(), out failId))
                        {
                            if (!productRegistrationList.Where(t => t.ProductRegistrationId == failId).Any())
                            {
                                ApiResult<List<ProductRegistrationModel>> RegistrationResult = await newClient.GetAsync<List<ProductRegistrationModel>>("V3",
                                    OQuery.From("ProductRegistration")
                                    .Let("failId", failId)
                                    .Where("item => item.ProductRegistrationId eq $failId")
                                    .ToString());

                                if (!RegistrationResult.IsOk)
                                {
                                    // A failed single fetch is only logged and does not change the
                                    // run status.
                                    OnMessage("Failed download order products by ProductId. Error: " + RegistrationResult.ErrorMessage, MSLogType.Error);
                                }

                                if (RegistrationResult.IsOk && RegistrationResult.Data != null)
                                {
                                    RegistrationResult.Data.ForEach(t => productRegistrationList.Add(t));
                                }
                            }
                        }
                    }
                }

                // With nothing downloaded, the run returns its current status with no record
                // results and the last change unchanged.
                if (productRegistrationList != null && productRegistrationList.Count > 0)
                {
                    OnMessage($"Nedlasting Vare Ln Ordre registre startet.", MSLogType.Information);

                    // Sorting again puts retried records fetched one by one into the same
                    // newest-first order as the paged ones.
                    productRegistrationList = productRegistrationList.OrderByDescending(t => t.ProductRegistrationId).ToList();

                    // The newest AuditModifyDate among the downloaded rows becomes the starting
                    // point for the next run.
                    DateTimeOffset? lastChangeDtOffset = productRegistrationList.Max(x => x.AuditModifyDate);
                    if (status == SyncHandlerStatus.OK) // after a page that failed, the next run starts where this one did
                        lastChange = lastChangeDtOffset.Value.LocalDateTime;

                    ImportDataItem importData = new ImportDataItem();
                    importData.Connection = sm.Connection;
                    importData.Import_SourceRef = sm.ImportSourceRef;
                    importData.ImportAgentRef = Global.Constants.MobileWorkerIntegrationImportAgent;
                    importData.Import_HandlerRef = (int)Global.ImportHandlersEnum.ImportOrderProduct;
                    importData.Description = $"Mobile Worker -> Uni order product import V2.";

                    int counter = 0;
                    int counterMax = productRegistrationList.Count();

                    foreach (var orderProduct in productRegistrationList)
                    {
                        counter++;

                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, counter, counterMax, DisplayName)));

                        var infomessage = string.Empty;
                        // The result is keyed by registration id and added in the finally block
                        // for every record. A record skipped as already imported is added with its
                        // status left unset.
                        var result = new SyncRecordResult { PK = orderProduct.ProductRegistrationId };
                        try
                        {
                            var orderProductExists = false;

                            //Sjekk om registeret allerede har blitt importert.
                            string query = string.Empty;
                            using (DbConnection connection = sm.UniConnectionInfo.OpenConnection())
                            {
                                query = @"
SELECT COUNT(0)
FROM t..Import_Data
WHERE ImportAgentRef=@ImportAgentRef
AND Import_SourceRef=@Import_SourceRef
AND (Import_HandlerRef=@Import_HandlerRef OR Import_HandlerRef = @Import_HandlerRef2)
AND ExternalID=@ExternalId";

                                orderProductExists = connection.QueryFirst<int>(query,
                                    new
                                    {
                                        ImportAgentRef = Global.Constants.MobileWorkerIntegrationImportAgent,
                                        Import_SourceRef = sm.ImportSourceRef,
                                        Import_HandlerRef = (int)Global.ImportHandlersEnum.ImportOrderProduct,
                                        Import_HandlerRef2 = (int)Global.ImportHandlersEnum.ImportProductRegistration,
                                        ExternalId = orderProduct.ProductRegistrationId
                                    }) > 0;
                            }

                            if (orderProductExists)
                            {
                                infomessage = $"INFO: Varelinje med MWID {orderProduct.ProductRegistrationId} er allerede vert lastet ned. Hopper over nedlastning";
                                OnMessage(infomessage);
                                continue;
                            }

                            Fennotor.Import.MWW.Model.OrderProductModel importOrderProduct = new Fennotor.Import.MWW.Model.OrderProductModel();

                            // The helper maps MobileWorker ids to Uni ids through the registry
                            // history and is created anew for each record.
                            var registryHistoryHelp = new RegistryHistoryHelpLib(sm.Connection, sm.integrationClient, sm.SyncConnectionInfo, sm.MobileWorker_CompanyNumber);

                            // The Uni order number comes from registry history first, then from
                            // the id extracted from OrderExtId. If neither parses as an int, the
                            // line is failed and tried again on the next sync.
                            if (!int.TryParse(registryHistoryHelp.FindUniIdFromMwId(orderProduct.OrderId.Value, string.Empty, (int)Global.Common.RegistryHistoryTypes.Order), out int orderUniId)
                                && !int.TryParse(HelpFunctions.ExtractIdFromExtId(orderProduct.OrderExtId), out orderUniId))
                            {
                                infomessage = $"INFO: Hopper over nedlastning av varelinje med MWId {orderProduct.ProductRegistrationId} med varenavn {orderProduct.ProductType} da ordre med MWId {orderProduct.OrderId} kunne ikke finne en tilhørende Uni id i register historien. Prøver igjen ved neste synk.";
                                OnMessage(infomessage, MSLogType.Information);

                                result.Status = SyncHandlerStatus.Failed;
                                result.StatusDescription = infomessage;
                                continue;
                            }

                            // The product number stays a string: registry history first, otherwise
                            // the id extracted from ProductTypeExtId.
                            string productUniId = registryHistoryHelp.FindUniIdFromMwId((int)orderProduct.ProductTypeId, string.Empty, (int)Global.Common.RegistryHistoryTypes.Product);

                            string uniproductNumber = !string.IsNullOrEmpty(productUniId) ? productUniId : HelpFunctions.ExtractIdFromExtId(orderProduct.ProductTypeExtId);

                            if (string.IsNullOrEmpty(uniproductNumber))
                            {
                                infomessage = $"INFO: Hopper over nedlastning av varelinje med MWId {orderProduct.ProductRegistrationId} og varenavn {orderProduct.ProductType} da vare med MWId {orderProduct.ProductTypeId} kunne ikke finne en tilhørende Uni id i register historien. Prøver igjen ved neste synk.";
                                OnMessage(infomessage, MSLogType.Information);

                                result.Status = SyncHandlerStatus.Failed;
                                result.StatusDescription = infomessage;
                                continue;
                            }

                            // Storage is mapped only when the setting does not force the product's
                            // default storage and a location is given. If neither lookup parses,
                            // lager stays unset.
                            if (!sm.SyncConnectionInfo.AlwaysUseDefaultStorageFromProductInUni && orderProduct.LocationId != null)
                            {
                                string storageProductUniId = registryHistoryHelp.FindUniIdFromMwId((int)orderProduct.LocationId, string.Empty, (int)Global.Common.RegistryHistoryTypes.Storage);

                                if (int.TryParse(storageProductUniId, out int storageUniId)
                                    || int.TryParse(HelpFunctions.ExtractIdFromExtId(orderProduct.LocationExtId), out storageUniId))
                                {
                                    importOrderProduct.lager = storageUniId;
                                }
                            }

                            importOrderProduct.ordrenr = orderUniId;
                            importOrderProduct.varenr = uniproductNumber;
                            // The text is built by SetOrderLineDescription and then cut to 150
                            // characters.
                            importOrderProduct.varetekst = HelpFunctions.TruncateString(SetOrderLineDescription(orderProduct, sm), 150);
                            importOrderProduct.antall = (float)orderProduct.Quantity.Value;
                            importOrderProduct.enhet = orderProduct.Unit;

                            // Optionally copies the item number from an existing line on the same
                            // order and sets a 100 discount. See SetOrderLineItemNr.
                            if (sm.SyncConnectionInfo.LinkImportedOrderProductToFirstItem)
                            {
                                SetOrderLineItemNr(sm, ref importOrderProduct);
                            }

                            if (sm.SyncConnectionInfo.EnableOnImportSetOrderProductDeliveryDate)
                            {
                                // Uses the local date of DeliveryDate if it is set, otherwise the
                                // date part of AuditCreateDate.
                                importOrderProduct.leveringsdato = orderProduct.DeliveryDate.HasValue ? orderProduct.DeliveryDate.Value.LocalDateTime.Date : orderProduct.AuditCreateDate.Value.Date;
                            }

                            // The employee is set only when the configured user-defined field
                            // exists and the registration has a positive UserId. If no Uni
                            // employee id is found, the whole line is skipped, not imported
                            // without it.
                            if (ValidateUserDefFieldExists(sm, sm.SyncConnectionInfo.EmployeeToOrderLineUserDefField) && orderProduct.UserId != null && orderProduct.UserId > 0)
                            {
                                if (!int.TryParse(registryHistoryHelp.FindUniIdFromMwId((int)orderProduct.UserId, string.Empty, (int)Global.Common.RegistryHistoryTypes.Employee), out int uniUserId) &&
                                    !int.TryParse(HelpFunctions.ExtractIdFromExtId(orderProduct.UserCompanyExtId), out uniUserId))
                                {
                                    infomessage = $"INFO: Hopper over nedlastning av varelinje med MWId {orderProduct.ProductRegistrationId} med varenavn {orderProduct.ProductType} da Ansatt med MWId {orderProduct.UserId} kunne ikke finne en tilhørende Uni id i register historien. Prøver igjen ved neste synk.";
                                    OnMessage(infomessage, MSLogType.Information);

                                    result.Status = SyncHandlerStatus.Failed;
                                    result.StatusDescription = infomessage;
                                    continue;
                                }

                                importOrderProduct.UserdefField_EmployeeNumber = uniUserId;
                            }

                            // Header sums are zeroed, so the import carries only the line values.
                            importOrderProduct.header_moms = 0;
                            importOrderProduct.header_mvagrunnlag = 0;
                            importOrderProduct.header_nettosum = 0;
                            importOrderProduct.header_totalsum = 0;
                            importOrderProduct.header_valutasum = 0;

                            importData.ExternalID = orderProduct.ProductRegistrationId.ToString();

                            // When the row cannot be added, the error text from m_error is logged
                            // and the registration is not marked synchronized, so it can be
                            // fetched again.
                            if (!importData.AddToImportData(importOrderProduct))
                            {
                                infomessage = $"FEIL: En feil oppstod ved nedlastning av varelinjer for MwId {orderProduct.ProductRegistrationId} til ordre {importOrderProduct.ordrenr} med varenummer {importOrderProduct.varenr} under forsåk å legge data til Import Data: {importData.m_error}";
                                OnMessage(infomessage, MSLogType.Error);

                                result.Status = SyncHandlerStatus.Failed;
                                result.StatusDescription = infomessage;
                                continue;
                            }

                            sm.integrationClient.POST("/ProductRegistration/MarkAsSynchronized", new
                            {
                                RegistrationId = orderProduct.ProductRegistrationId
                            });

                            OnMessage($"Varelinje med MWID {orderProduct.ProductRegistrationId} til ordre {importOrderProduct.ordrenr} med varenummer {importOrderProduct.varenr} lasted ned OK");

                            result.Status = SyncHandlerStatus.OK;
                            result.StatusDescription = string.IsNullOrEmpty(statusdescription) ? "OK" : "OK - " + statusdescription;
                            continue;
                        }
                        catch (Exception e)
                        {
                            // A per-record exception fails only that record, and the loop goes on
                            // with the next one.
                            infomessage = $"FEIL: En feil oppstod ved nedlastning av varelinjer for MwId {orderProduct.ProductRegistrationId} {e}";
                            OnMessage(infomessage);

                            result.Status = SyncHandlerStatus.Failed;
                            result.StatusDescription = infomessage;
                            continue;
                        }
                        finally
                        {
                            // Runs for every record, including those that leave early through
                            // continue, so each processed record gets exactly one result.
                            recordResults.Add(result);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors outside the per-record handling fail the whole run, but the results
                // collected so far are still returned.
                status = SyncHandlerStatus.Failed;
                statusdescription = e.Message.ToString();
                OnMessage(e.ToString(), MSLogType.Error);
            }
            // LastChange is the stored value or, when no page failed, the newest modify date
            // downloaded.
            return new SyncRegisterResult { Status = status, StatusDescription = statusdescription, RecordResults = recordResults, LastChange = lastChange };
        }

        /// <summary>
        /// Builds the line text from the configured source. For Description, a blank description
        /// gives null. For ProductNameAndDescription, the result is "ProductType - Description", or
        /// just ProductType when the description is blank. Any other setting leaves an empty
        /// string.
        /// </summary>
        private string SetOrderLineDescription(ProductRegistrationModel orderProduct, MWWSyncManager sm)
        {
            string description = string.Empty;

            switch (sm.SyncConnectionInfo.OrderLineTextSource)
            {
                case OrderLineTextSource.Description:
                    description = String.IsNullOrWhiteSpace(orderProduct.Description) ? null : orderProduct.Description;
                    break;

                case OrderLineTextSource.ProductName:
                    description = orderProduct.ProductType;
                    break;

                case OrderLineTextSource.ProductNameAndDescription:
                    description = String.IsNullOrWhiteSpace(orderProduct.Description) ? orderProduct.ProductType : orderProduct.ProductType + " - " + orderProduct.Description;
                    break;
            }

            // Appends ", " plus the delivery date as dd.MM.yyyy, and then " " plus HH:mm when a
            // delivery time exists, both in local time. A null description still gets the date
            // suffix.
            if (sm.SyncConnectionInfo.AppendDeliveryDateTimeToOrderLineDescription)
            {
                if (orderProduct.DeliveryDate != null)
                {
                    DateTime deliveryDate = orderProduct.DeliveryDate.Value.LocalDateTime;
                    description = string.Format("{0}, {1:dd.MM.yyyy}", description, deliveryDate);

                    if (orderProduct.DeliveryTime != null)
                    {
                        var deliveryTime = orderProduct.DeliveryTime.Value.LocalDateTime;
                        description = string.Format("{0} {1:HH:mm}", description, deliveryTime);
                    }
                }
            }

            return description;
        }

        /// <summary>
        /// Looks up an item number from a line on the same order that has a non-null itemnr and
        /// anbudtype above 0, taking a matching row. If one is found, it copies the itemnr and sets
        /// rabatt to 100. If none is found, the model is left unchanged.
        /// </summary>
        private void SetOrderLineItemNr(MWWSyncManager sm, ref Fennotor.Import.MWW.Model.OrderProductModel orderProduct)
        {
            string itemnr = string.Empty;
            string query = @"
SELECT TOP 1 itemnr AS it
FROM c..VARELNORDRE
WHERE itemnr IS NOT NULL
AND ISNULL(anbudtype, 0) > 0
AND OrdreNr = @OrdreNr
";

            using (DbConnection connection = sm.UniConnectionInfo.OpenConnection())
            {
                itemnr = connection.QueryFirstOrDefault<string>(query, new { OrdreNr = orderProduct.ordrenr });
            }

            if (!string.IsNullOrEmpty(itemnr))
            {
                orderProduct.itemnr = itemnr;
                orderProduct.rabatt = 100;
            }
        }

        /// <summary>
        /// Returns false at once for id 0, with no warning. Otherwise it finds the name of the int
        /// user-defined field with that id on varelnordre and checks that VARELNORDRE has a column
        /// of that name. A result of 1 means it exists.
        /// </summary>
        private bool ValidateUserDefFieldExists(MWWSyncManager sm, int userDefFieldId)
        {
            if (userDefFieldId == 0)
                return false;

            string checkUserdefFieldExistsData = @"
USE c..

DECLARE @EmployeeColumnName VARCHAR(100) = (SELECT Navn AS ColumnName
FROM userdefFields AS uf
INNER JOIN UserdefType As ut ON uf.datatype = ut.ID AND ut.Type = 'int' AND uf.tabell = 'varelnordre'
WHERE uf.ID = @1)

SELECT 1 FROM sys.columns
WHERE Name = @EmployeeColumnName
AND Object_id = Object_Id('VARELNORDRE')
";
            bool exists = sm.Connection.GetSQL<int>(checkUserdefFieldExistsData, new object[] { userDefFieldId }).Equals(1);

            if (!exists)
            {
                string msgStatus = $@"INFO: Innstilling 'Sett ansattnr på varelinje ved import' er aktivert, men brukerdefinerte feltet som er angitt i innstillingen finnes ikke.
Varelinje vil bli importert uten ansattnummer, men innstilling bør endres til en eksisterende brukerdefinert heltall felt eller deaktiveres.";
                // This is called once per record, so a missing field logs this warning for each
                // line that has a user.
                OnMessage(msgStatus, MSLogType.Warning);
            }

            return exists;
        }

        #endregion
    }
}
