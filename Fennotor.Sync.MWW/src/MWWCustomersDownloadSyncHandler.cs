/*
 * Downloads customers changed in the Mobile Worker integration since the last run and queues each
 * one as a customer import into the Uni database. The constructor takes the Uni connection and the
 * record-sync lookup from the manager, which must be an MWWSyncManager. DoSync first reads the
 * newest ModifyDate as the next watermark, then pages through customers changed after the previous
 * watermark, and adds any requested IDs that are missing. It then drops customers whose last
 * download or upload is already as recent as their change. Each remaining customer is mapped onto
 * existing email, address, phone and contact rows and passed to one shared ImportDataItem.
 */
using Fennotor.Common.Utils.MSLog;
using Fennotor.Import.Data;
using Fennotor.Import.MWW.Model;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Global.Common;
using MWIntegration.Model;
using MWIntegrationClient;
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Connections.Uni;
using System.Dynamic;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.Services;
using Fennotor.Sync.MWW.Data;
using CustomerModel = MWIntegration.Model.CustomerModel;

namespace Fennotor.Sync.MWW
{
    /// <summary>
    /// MWWCustomersDownloadSyncHandler
    /// </summary>
    internal class MWWCustomersDownloadSyncHandler : MWSyncCommonHandler
    {
        /// <summary>
        /// Registry type key that ties this handler to the customer-download registry.
        /// </summary>
        public override int Type => (int)RegistryTypes.MWWCustomersDownload;

        private readonly IUniConnectionInfo _uniConnectionInfo;
        private readonly RecordSyncInfoService _recordSyncInfoService;

        public MWWCustomersDownloadSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DownloadCustomerRegistriesSync";
            DisplayName = "Kunder - Nedlasting";
            Description = DisplayName;

            // The `as` cast yields null for any other manager type, so this line throws unless the
            // manager is an MWWSyncManager.
            _uniConnectionInfo = (syncManager as MWWSyncManager).UniConnectionInfo;
            // Reads download and upload times per account. DoSync uses it to skip customers whose
            // change is already in Uni.
            _recordSyncInfoService = new RecordSyncInfoService(_uniConnectionInfo);
        }

        /// <summary>
        /// DoSync
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            MWWSyncManager syncManager = SyncManager as MWWSyncManager;

            SyncHandlerStatus status = SyncHandlerStatus.Successful;
            string statusDescription = "Status description";
            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();

            // A first run with no stored watermark uses 1999-01-01 so that the modify-date filter
            // matches every customer.
            DateTime lastChange = args.LastChange ?? new DateTime(1999, 1, 1, 0, 0, 0, 0);
            // Starts as the previous watermark. It only moves forward when the newest-ModifyDate
            // query succeeds and returns a row. Every failure path sets it back to lastChange.
            DateTimeOffset utcLastChange = lastChange;

            // A disabled handler returns the incoming lastChange untouched, so no changes are
            // skipped once it is enabled.
            if (!syncManager.SyncConnectionInfo.EnableDownloadCustomerNewAndUpdatesFromMW)
            {
                statusDescription = "Handler ikke aktivert!";

                OnMessage(statusDescription, MSLogType.Warning);

                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Failed,
                    StatusDescription = statusDescription,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = lastChange
                };
            }

            try
            {
                OnMessage($"{DisplayName} fra {lastChange.ToString("yyyy/MM/dd HH:mm:ss.fff")}", MSLogType.Warning);

                MWClient mWClient = syncManager.integrationClient;

                List<CustomerModel> customersList = new List<CustomerModel>();

                // Sorting by ModifyDate descending and taking one row gives the newest change time
                // among all customers. This is read before paging and becomes the watermark
                // returned on success.
                var queryString = OQuery.From("Customers")
                                        .OrderbyDesc("ModifyDate").Take(1);

                // Get the biggest ModifyDate
                ExecuteResult<List<CustomerModel>> fetchCustomerResult = mWClient.GET<List<CustomerModel>>(queryString.ToString());
                if (fetchCustomerResult.Success)
                {
                    var customerList = fetchCustomerResult.Data;
                    if (customerList != null && customerList.Count > 0)
                        utcLastChange = customerList.Max(t => t.ModifyDate).Value;
                    else
                        utcLastChange = lastChange;

                    //Sjekk om hele lista ble returnert.
                    bool overflown = false;
                    int currentSkip = 0;
                    // Stops on a short page, on a failed request, or after 500 pages (skip values
                    // 0 to 499), which is at most 250,000 customers.
                    while (!overflown)
                    {
                        // The filter is strictly greater than the old watermark, compared in UTC.
                        // Ordering by CustomerId keeps Skip/Take pages stable. For example, 1,234
                        // changed customers arrive as pages of 500, 500 and 234, and the loop ends
                        // after the third page.
                        queryString = OQuery.From("Customers").Let("modifyDate", lastChange.ToUniversalTime()).Where("item => item.ModifyDate > $modifyDate").OrderbyDesc("CustomerId").Skip(500 * currentSkip).Take(500);

                        var fetchPageResult = mWClient.GET<List<CustomerModel>>(queryString.ToString());
                        // Pages fetched before the failure stay in customersList and are still
                        // imported. The watermark is reset so that the next run asks for the same
                        // range again.
                        if (!fetchPageResult.Success)
                        {
                            OnMessage("Failed download customers by modify date. Error: " + fetchPageResult.Message, MSLogType.Error);
                            utcLastChange = lastChange;
                            status = SyncHandlerStatus.Failed;
                            statusDescription = fetchPageResult.Message;
                            break;
                        }
                        // A successful response with null Data adds nothing and does not end the
                        // loop. The next skip is requested instead.
                        if (fetchPageResult.Success && fetchPageResult.Data != null)
                        {
                            fetchPageResult.Data.ForEach(t => customersList.Add(t));
                            if (fetchPageResult.Data.Count < 500)
                                break;
                        }

                        currentSkip++;
                        if (currentSkip >= 500)
                        {
                            overflown = true;
                        }
                    }

                    // IncludeIDs carries records the caller wants retried. Each one is fetched by
                    // CustomerId unless it parses as an int and is already in the page results. A
                    // failed fetch is only logged and does not change the overall status.
                    if (args.IncludeIDs.Count > 0)
                    {
                        foreach (SyncFailedRecord notAdded in args.IncludeIDs)
                        {
                            int failId = 0;
                            if (int.TryParse(notAdded.ID.ToString(), out failId) && customersList.Where(t => t.CustomerId == failId).Any() == false)
                            {
                                queryString = OQuery.From("Customers").Let("failId", failId).Where("item => item.CustomerId eq $failId");
                                var fetchFailedCustomerResult = mWClient.GET<List<CustomerModel>>(queryString.ToString());
                                if (fetchFailedCustomerResult.Success == false)
                                {
                                    OnMessage("Failed download customers by CustomerId. Error: " + fetchFailedCustomerResult.Message, MSLogType.Error);
                                }
                                if (fetchFailedCustomerResult.Success && fetchFailedCustomerResult.Data != null)
                                {
                                    fetchFailedCustomerResult.Data.ForEach(t => customersList.Add(t));
                                }
                            }
                        }
                    }

                }
                else
                {
                    // When the newest-date query fails, customersList stays empty, so nothing is
                    // imported and the watermark remains lastChange.
                    status = SyncHandlerStatus.Failed;
                    statusDescription = fetchCustomerResult.Message;
                }

                if (customersList != null && customersList.Count > 0)
                {
                    OnMessage("Nedlasting Kunde registre startet.", MSLogType.Warning);

                    // Processes customers in descending CustomerId order, the same order the pages
                    // use, so merged retry records fall into place.
                    customersList = customersList.OrderByDescending(t => t.CustomerId).ToList();

                    var kontoIds = new List<int>();
                    foreach (var customer in customersList)
                    {
                        // The account number comes from CustomerKey when numeric, otherwise from
                        // the ID extracted out of CustomerExtId. Customers with neither are left
                        // out of the sync-info lookup.
                        if (int.TryParse(customer.CustomerKey, out var id) || int.TryParse(HelpFunctions.ExtractIdFromExtId(customer.CustomerExtId), out id))
                        {
                            kontoIds.Add(id);
                        }
                    }

                    // Fetched once for all accounts so the per-customer skip check below needs no
                    // further queries.
                    var recordSyncInfos = _recordSyncInfoService.FetchRecordSyncInfos(kontoIds, RegistryHistoryTypes.Customer);

                    // One item serves the whole batch. Description and ExternalID are overwritten
                    // for each customer before AddToImportData.
                    var importDataItem = new ImportDataItem();

                    importDataItem.Connection = syncManager.Connection;
                    importDataItem.Import_SourceRef = syncManager.ImportSourceRef;
                    importDataItem.ImportAgentRef = Global.Constants.MobileWorkerIntegrationImportAgent;
                    importDataItem.Import_HandlerRef = (int)Global.ImportHandlersEnum.ImportCustomer;

                    int progressCount = 0;
                    int totalCount = customersList.Count;

                    foreach (CustomerModel customer in customersList)
                    {

                        bool addSuccess = true;
                        string addMessage = "";
                        int CustomerNr = 0;

                        progressCount++;

                        // Progress counts every customer in the list, including those that the
                        // check below skips.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, progressCount, totalCount, DisplayName)));

                        var customerModel = new Import.MWW.Model.CustomerModel();

                        // When both parses fail, TryParse leaves CustomerNr at 0 and Kontonr is
                        // not set. The customer is then treated as new.
                        if (int.TryParse(customer.CustomerKey, out CustomerNr) || int.TryParse(HelpFunctions.ExtractIdFromExtId(customer.CustomerExtId), out CustomerNr))
                        {
                            customerModel.Kontonr = CustomerNr;
                        }


                        // A known account is skipped when any sync record for it shows a download
                        // or upload at or after this ModifyDate. For example, ModifyDate 10:00
                        // with UploadedAt 10:05 is skipped. New customers (CustomerNr 0) are
                        // always imported. Skipped customers add no record result.
                        if (CustomerNr == 0 || !recordSyncInfos.Any(x =>
                            x.Id == CustomerNr &&
                            (x.DownloadedAt >= customer.ModifyDate || x.UploadedAt >= customer.ModifyDate))
                        )
                        {
                            //Add status
                            SyncRecordResult recordItem = new SyncRecordResult();
                            recordItem.PK = customer.CustomerId;
                            // Starts as Failed and turns Successful only when AddToImportData
                            // accepts the model.
                            recordItem.Status = SyncHandlerStatus.Failed;
                            recordItem.StatusDescription = "Failed!";

                            customerModel.Name = customer.Name;

                            if (!string.IsNullOrEmpty(customer.OrganizationNumber))
                                customerModel.MVANr = customer.OrganizationNumber;

                            if (!string.IsNullOrEmpty(customer.Email))
                            {
                                int? emailID = null;
                                // Looks up the account's existing default email so the import can
                                // target that row. With no account number or no match, id stays
                                // null.
                                if (customerModel.Kontonr != null)
                                    emailID = syncManager.Connection.GetSQL<int?>($"Select top 1 em.id from c..c_email em inner join c..DEBITOR d on d.nameid = em.namelink where standard <> 0 and d.Kontonr = {customerModel.Kontonr}");

                                customerModel.Email = new EmailModel()
                                {
                                    id = emailID,
                                    mailadr = customer.Email,
                                    standard = 1
                                };
                            }

                            int? deliveryAdrID = null;
                            int? mailAdrID = null;
                            if (customerModel.Kontonr != null)
                            {
                                // Existing delivery and mail address IDs are looked up separately.
                                // Only the delivery ID is written onto the address object.
                                deliveryAdrID = syncManager.Connection.GetSQL<int?>($"Select top 1 adr.id from c..c_Address adr inner join c..DEBITOR d on d.nameid = adr.namelink where adr.delivery <> 0 and d.Kontonr = {customerModel.Kontonr}");
                                mailAdrID = syncManager.Connection.GetSQL<int?>($"Select top 1 adr.id from c..c_Address adr inner join c..DEBITOR d on d.nameid = adr.namelink where adr.mail <> 0 and d.Kontonr = {customerModel.Kontonr}");
                            }

                            customerModel.AddressObject = new AddressModel();

                            if (deliveryAdrID != null)
                                customerModel.AddressObject.ID = deliveryAdrID.Value;

                            if (!string.IsNullOrEmpty(customer.Street))
                                customerModel.AddressObject.Address = customer.Street;

                            if (!string.IsNullOrEmpty(customer.PostCode))
                                customerModel.AddressObject.Postal_code = customer.PostCode;

                            if (!string.IsNullOrEmpty(customer.City))
                                customerModel.AddressObject.City = customer.City;

                            if (!string.IsNullOrWhiteSpace(customer.CountryCode))
                                customerModel.AddressObject.Country_code = customer.CountryCode;

                            // The delivery flag is set only when the account has no delivery
                            // address yet, and the mail flag below works the same way, so an
                            // existing flagged address keeps its role.
                            if (deliveryAdrID == null)
                                customerModel.AddressObject.delivery = 1;

                            if (mailAdrID == null)
                                customerModel.AddressObject.mail = 1;

                            if (!string.IsNullOrEmpty(customer.Phone))
                            {
                                int? PhoneID = null;
                                // Uses the same phonetype value that is written on the new
                                // PhoneObject, so the lookup and the import refer to the same kind
                                // of phone.
                                if (customerModel.Kontonr != null)
                                    PhoneID = syncManager.Connection.GetSQL<int?>($"Select top 1 ph.id from c..c_phone ph inner join c..DEBITOR d on d.nameid = ph.namelink where ph.standard <> 0 and ph.phonetype = 150101 and d.Kontonr = {customerModel.Kontonr}");

                                customerModel.PhoneObject = new PhoneModel()
                                {
                                    id = PhoneID,
                                    Phone = customer.Phone,
                                    phonetype = 150101,
                                    standard = 1
                                };
                            }

                            // Test-132860 hindre import av kontaktperson
                            if (!syncManager.SyncConnectionInfo.DisableSyncOfCustomerContactPerson)
                            {
                                // Contact persons are imported only while
                                // DisableSyncOfCustomerContactPerson is off. The lookup matches
                                // the account's standard contact whose FK_Type is 0 or null.
                                if (!string.IsNullOrEmpty(customer.ContactPerson))
                                {
                                    int? contactNameID = null;
                                    if (customerModel.Kontonr != null)
                                        contactNameID = syncManager.Connection.GetSQL<int?>($@"SELECT TOP 1 ID
                                                            FROM c..c_Contacts
                                                            WHERE ISNULL(FK_Type,0) = 0 AND FK_ID = {customerModel.Kontonr} AND standard <> 0");
                                    // standard is -1 here, while the email and phone models use 1.
                                    customerModel.ContactObject = new ContactModel()
                                    {
                                        ID = contactNameID,
                                        Name = customer.ContactPerson,
                                        standard = -1
                                    };
                                }
                            }

                            importDataItem.Description = "Mobile Worker -> Uni customer import.";
                            // The Mobile Worker CustomerId is stored as the external reference on
                            // each import row.
                            importDataItem.ExternalID = customer.CustomerId.ToString();
                            // On rejection, m_error on the shared item holds the reason, which is
                            // copied before the next customer reuses the item.
                            if (!importDataItem.AddToImportData(customerModel))
                            {
                                addSuccess = false;
                                addMessage = importDataItem.m_error;
                            }

                            if (addSuccess == false)
                            {
                                // "NEW!!!" marks customers that had no numeric account number.
                                OnMessage("Kunde UO: " + (CustomerNr > 0 ? CustomerNr.ToString() : "NEW!!!") + " MW: " + customer.CustomerId.ToString() + " nedlastet for import failet! ERROR: " + addMessage, MSLogType.Error);
                            }
                            else
                            {
                                OnMessage("Kunde UO: " + (CustomerNr > 0 ? CustomerNr.ToString() : "NEW!!!") + " MW: " + customer.CustomerId.ToString() + " nedlastet for import ok", MSLogType.Warning);
                                recordItem.Status = SyncHandlerStatus.Successful;
                            }

                            // Per-record failures appear only here. The handler's overall status
                            // stays Successful unless a fetch fails or an exception occurs.
                            recordResults.Add(recordItem);
                        }
                    }

                    OnMessage("Nedlasting Kunde registre ferdig.", MSLogType.Warning);
                }

            }
            catch (Exception ex)
            {
                // Record results gathered before the exception are still returned. The watermark
                // goes back to the previous value so the same range is fetched again.
                status = SyncHandlerStatus.Failed;
                statusDescription = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLogType.Error);
                utcLastChange = lastChange;

                // Stops the manager's other handlers for the rest of this session after any
                // unexpected error here.
                syncManager.DisableAllHandlersinThisSession = true;
            }

            // The watermark is returned in local time. On the next run, args.LastChange brings it
            // back and the page filter converts it to UTC again.
            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = recordResults,
                LastChange = utcLastChange.LocalDateTime
            };

        }
    }
}
