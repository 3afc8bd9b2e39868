/*
 * Downloads orders changed in Mobile Worker since the last sync and queues them for import into
 * Uni Økonomi as order records. DoSync first reads the newest ModifyDate as the next watermark,
 * then pages through orders modified after the previous watermark and adds any explicitly
 * requested IDs not already fetched. Each order is matched to a Uni order number, project and
 * customer. Orders already synced at or after their modify date are skipped. Each remaining order
 * is turned into an import order model, filled with defaults or Mobile Worker fields depending on
 * connection settings, and added to one shared ImportDataItem. The per-record results and the new
 * watermark go back in a SyncRegisterResult; any exception keeps the old watermark.
 */
using Fennotor.Common.Utils.MSLog;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Sync;
using Fennotor.Sync.MWW.Services;
using MWIntegration.Model;
using MWIntegration.Model.Enums;
using MWIntegrationClient;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Import.Data;
using Fennotor.Import.Data.Model;
using Fennotor.Import.MWW;
using Fennotor.Connections.Uni;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.History;

namespace Fennotor.Sync.MWW
{
    /// <summary>
    /// Sync handler registered under RegistryTypes.MWWOrdersDownload. It only reads from Mobile
    /// Worker and writes import rows; it never changes the Mobile Worker orders themselves.
    /// </summary>
    internal class MWWOrdersDownloadSyncHandler : MWSyncCommonHandler
    {
        /// <summary>
        /// Connection info for the Uni database, taken from the owning MWWSyncManager. It is opened
        /// fresh with a using block for each Dapper default-value query.
        /// </summary>
        private readonly IUniConnectionInfo _uniConnectionInfo;
        /// <summary>
        /// Built once per handler from _uniConnectionInfo. It supplies the download and upload
        /// timestamps used to skip orders that have not changed since they were last synced.
        /// </summary>
        private readonly RecordSyncInfoService _recordSyncInfoService;
        public override int Type
        {
            get
            {
                return (int)RegistryTypes.MWWOrdersDownload;
            }
        }

        /// <summary>
        /// The sync manager must be an MWWSyncManager; the "as" cast would otherwise yield null and
        /// the UniConnectionInfo access would throw.
        /// </summary>
        public MWWOrdersDownloadSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = nameof(MWWOrdersDownloadSyncHandler);
            this.DisplayName = "Ordrer - Nedlasting";
            this.Description = DisplayName;

            _uniConnectionInfo = (syncManager as MWWSyncManager).UniConnectionInfo;
            _recordSyncInfoService = new RecordSyncInfoService(_uniConnectionInfo);
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            MWWSyncManager manager = SyncManager as MWWSyncManager;
            SyncHandlerStatus status = SyncHandlerStatus.OK;
            string statusDesc = "Status description";
            List<SyncRecordResult> results = new List<SyncRecordResult>();
            // With no previous sync, every order modified after 1 January 1999 is treated as new.
            DateTime lastchangedin = args.LastChange ?? new DateTime(1999, 1, 1);
            // The outgoing watermark starts equal to the incoming one, so every failure path that
            // leaves it alone makes the next run retry the same window.
            DateTimeOffset lastChangeOut = lastchangedin;

            try
            {
                OnMessage($"{DisplayName} fra {lastchangedin.ToString("yyyy/MM/dd HH:mm:ss.fff")}", MSLogType.Information);

                MWClient client = manager.integrationClient;

                // get updated orders
                List<OrderModel> ordersList = new List<OrderModel>();
                // One order, the most recently modified, is fetched only to read its ModifyDate as
                // the watermark for the next run before any paging starts.
                ExecuteResult<List<OrderModel>> res = client.GET<List<OrderModel>>(OQuery
                                                                                .From("Orders")
                                                                                .OrderbyDesc("ModifyDate")
                                                                                .Take(1).ToString());
                if (res.Success)
                {
                    List<OrderModel> list = res.Data;
                    if (list != null && list.Count > 0)
                        lastChangeOut = (DateTimeOffset)list.Max(t => t.ModifyDate);
                    else
                        lastChangeOut = lastchangedin;

                    bool finish = false;

                    int pageCounter = 0;
                    // The filter uses the $modifyDate placeholder, which the Let call on each page
                    // request binds to the previous watermark in UTC.
                    string where = "item => item.ModifyDate > $modifyDate";
                    while (!finish)
                    {
                        // Pages of 500 ordered by OrderId descending; page n skips 500*n records,
                        // so page 2 returns records 1001 to 1500.
                        ExecuteResult<List<OrderModel>> response = client.GET<List<OrderModel>>(OQuery
                                                                                .From("Orders")
                                                                                .Let("modifyDate", lastchangedin.ToUniversalTime())
                                                                                .Where(where)
                                                                                .OrderbyDesc("OrderId")
                                                                                .Skip(500 * pageCounter)
                                                                                .Take(500).ToString());
                        // A failed page stops paging and resets the watermark, so the whole window
                        // is fetched again next time. Orders already collected from earlier pages
                        // are still processed below.
                        if (!response.Success)
                        {
                            OnMessage($"Failed download orders by modify date. Error: {response.Message}", MSLogType.Error);
                            lastChangeOut = lastchangedin;
                            status = SyncHandlerStatus.Failed;
                            statusDesc = response.Message;
                            break;

                        }
                        else if (response.Success && response.Data != null)
                        {
                            response.Data.ForEach(t => ordersList.Add(t));
                            // A short page (fewer than 500 rows) is the last one. For example,
                            // 1,234 matching orders give pages of 500, 500 and 234, and the loop
                            // stops after the third.
                            if (response.Data.Count < 500)
                            {
                                break;
                            }
                        }

                        pageCounter++;
                        // Hard cap of 500 pages, which is 250,000 orders per run.
                        if (pageCounter >= 500)
                        {
                            finish = true;
                        }
                    }

                    // IncludeIDs carries records the caller wants retried. Each one is fetched by
                    // OrderId unless the modify-date pages already returned it, so no order is
                    // queued twice.
                    if (args.IncludeIDs.Count > 0)
                    {
                        foreach (SyncFailedRecord failed in args.IncludeIDs)
                        {
                            int failId = 0;
                            // The ID is parsed from its string form; IDs that are not integers are
                            // silently ignored.
                            if (int.TryParse(failed.ID.ToString(), out failId))
                            {
                                if (!ordersList.Where(t => t.OrderId == failId).Any())
                                {
                                    ExecuteResult<List<OrderModel>> response = client.GET<List<OrderModel>>(OQuery
                                                                                .From("Orders")
                                                                                .Let("failId", failId)
                                                                                .Where(@"item => item.OrderId eq $failId").ToString());
                                    // A failed single-order fetch is only logged; it does not
                                    // change the handler status or the watermark.
                                    if (!response.Success)
                                    {
                                        OnMessage($"Failed download orderr by OrderId. Error: {response.Message}", MSLogType.Error);
                                    }
                                    if (response.Success && response.Data != null)
                                    {
                                        response.Data.ForEach(t => ordersList.Add(t));
                                    }
                                }


                            }
                        }
                    }


                }
                else
                {
                    // If the watermark query fails, no orders are downloaded and the watermark
                    // stays at its incoming value.
                    status = SyncHandlerStatus.Failed;
                    statusDesc = res.Message;
                }


                if (ordersList != null && ordersList.Count > 0)
                {
                    // Orders are processed from highest OrderId down, which also fixes the order
                    // of progress events and results.
                    ordersList = ordersList.OrderByDescending(t => t.OrderId).ToList();

                    #region ProssecOrders
                    // Uni order numbers are collected first so the sync info for all of them can
                    // be loaded in one batch call instead of one lookup per order.
                    List<int> ids = new List<int>();
                    foreach (OrderModel order in ordersList)
                    {
                        // The Uni number comes from OrderKey when it is numeric, otherwise from
                        // the id embedded in OrderExtId; orders with neither are left out of the
                        // batch.
                        if (int.TryParse(order.OrderKey, out int orderId) || int.TryParse(HelpFunctions.ExtractIdFromExtId(order.OrderExtId), out orderId))
                        {
                            ids.Add(orderId);
                        }
                    }
                    RecordSyncInfo[] recordSyncInfos = _recordSyncInfoService.FetchRecordSyncInfos(ids, RegistryHistoryTypes.Order);

                    int count = 0;
                    int total = ordersList.Count;

                    // One ImportDataItem is shared by every order. Only Description and ExternalID
                    // are overwritten per order before each AddToImportData call.
                    ImportDataItem importDataItem = new ImportDataItem();
                    importDataItem.Connection = manager.Connection;
                    importDataItem.Import_SourceRef = manager.ImportSourceRef;
                    importDataItem.ImportAgentRef = Global.Constants.MobileWorkerIntegrationImportAgent;
                    importDataItem.Import_HandlerRef = (int)Global.ImportHandlersEnum.ImportOrder;

                    foreach (OrderModel order in ordersList)
                    {
                        count++;

                        // Cleared as soon as any lookup or the import call fails; it decides
                        // whether the record result is OK or Failed.
                        bool addToImportData = true;
                        int UOOrderNr = 0;


                        int appCustomerId = 0;
                        int appProjectId = 0;
                        string message = "";

                        // Becomes true only when no Uni order number can be parsed. In that case
                        // the order is handled as new: today's date and project or customer
                        // defaults are applied, and the existing-order checks are skipped.
                        bool addToHistory = false;

                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, count, total, DisplayName)));

                        //-----------------------------------------------------------------
                        // Check loaded & upload sync info

                        Fennotor.Import.MWW.Model.OrderModel order_ = new Fennotor.Import.MWW.Model.OrderModel();

                        // Same two-step parse as above. A failed TryParse leaves UOOrderNr at 0,
                        // which is how "NEW!!!" is chosen in the log messages.
                        if (int.TryParse(order.OrderKey, out UOOrderNr) || int.TryParse(HelpFunctions.ExtractIdFromExtId(order.OrderExtId), out UOOrderNr))
                        {
                            order_.ordrenr = UOOrderNr;

                        }
                        else
                        {
                            addToHistory = true;
                        }

                        // The already-synced check runs only for orders that have a Uni number.
                        if (!(UOOrderNr == 0 && addToHistory))
                        {
                            // An order is skipped when its sync info shows a download or upload at
                            // or after its ModifyDate. Closed orders are always processed, so
                            // closing an order still reaches Uni. Skipped orders produce no record
                            // result.
                            if (recordSyncInfos.Any(x => x.Id == UOOrderNr && ((x.DownloadedAt >= order.ModifyDate || (x.UploadedAt >= order.ModifyDate)))))
                            {
                                if (order.WorkStatus != WorkStatusEnum.Closed)
                                {
                                    continue;
                                }
                            }
                        }

                        // A new helper is created per order; it resolves Uni ids from Mobile
                        // Worker ids through the registry history for orders, projects, customers
                        // and employees.
                        RegistryHistoryHelpLib registryHistoryHelpLib = new RegistryHistoryHelpLib(manager.Connection, manager.integrationClient, manager.SyncConnectionInfo, manager.MobileWorker_CompanyNumber);


                        // When the connection does not allow new orders from Mobile Worker, an
                        // order with no history link to a Uni order is skipped without a record
                        // result.
                        if (!manager.SyncConnectionInfo.EnableDownloadOrderNewAndUpdatesFromMW 
                            && String.IsNullOrEmpty(registryHistoryHelpLib.FindUniIdFromMwId((int)order.OrderId, string.Empty, (int)RegistryHistoryTypes.Order)))
                        {
                            OnMessage($"Ordre UO: {(UOOrderNr > 0 ? UOOrderNr.ToString() : "NEW!!!")} MW: {order.OrderId.ToString()} integration is not configured to import new orders created on Mobile Worker!", MSLogType.Information);
                            continue;

                        }

                        // The result starts as Failed and is switched to OK only after the order
                        // has been added to the import data.
                        SyncRecordResult result = new SyncRecordResult();
                        result.PK = order.OrderId;
                        result.Status = SyncHandlerStatus.Failed;
                        result.StatusDescription = "Failed!";

                        #region Get id from history

                        // get proj
                        if (int.TryParse(registryHistoryHelpLib.FindUniIdFromMwId(order.ProjectId ?? 0, string.Empty, (int)RegistryHistoryTypes.Project), out appProjectId) || int.TryParse(HelpFunctions.ExtractIdFromExtId(order.ProjectExtId), out appProjectId))
                        {
                            // The project comes from the history mapping of the MW ProjectId (0
                            // when null), otherwise from the id in ProjectExtId. If neither
                            // resolves, the order is not imported and the message says whether the
                            // project is unmapped or missing.
                            order_.dim1 = appProjectId;
                        }
                        else
                        {
                            addToImportData = false;

                            if (order.ProjectId.HasValue)
                            {
                                message = "Order: \"" + order.Name + "\" project MW ID:  " + ((int)order.ProjectId).ToString() + " is not imported to Uni Økonomi yet! Skipping import order!";
                            }
                            else
                            {
                                message = "Order: \"" + order.Name + "\" is not assigned to project! Skipping import order!";
                            }
                        }

                        //get cust
                        if (addToImportData)
                        {
                            // The customer is resolved the same way, but only when the project
                            // lookup succeeded, so the message always names the first missing
                            // link.
                            if (int.TryParse(registryHistoryHelpLib.FindUniIdFromMwId(order.CustomerId ?? 0, string.Empty, (int)RegistryHistoryTypes.Customer), out appCustomerId) || int.TryParse(HelpFunctions.ExtractIdFromExtId(order.CustomerExtId), out appCustomerId))
                            {
                                order_.kundenr = appCustomerId;
                            }
                            else
                            {
                                addToImportData = false;

                                if (order.CustomerId.HasValue)
                                {
                                    message = "Order: \"" + order.Name + "\" customer MW ID: + " + ((int)order.CustomerId).ToString() + " is not imported to Uni Økonomi yet! Skipping import order!";
                                }
                                else
                                {
                                    message = "Order: \"" + order.Name + "\" is not assigned to customer! Skipping import order!";
                                }
                            }
                        }

                        // For an order that already exists in Uni, Uni's customer and project win.
                        // A differing Mobile Worker value is replaced and a warning is logged, so
                        // manual alignment is needed.
                        if (addToImportData && !addToHistory)
                        {
                            int? customerNo = manager.Connection.GetSQL<int?>($"select top 1 kundenr from c..Ordre where Ordrenr = {order_.ordrenr}");
                            if (customerNo.HasValue && customerNo.Value != order_.kundenr.Value)
                            {
                                order_.kundenr = customerNo;
                                message = $"Detected order customer change, please compare customer on Uni Økonomi and Mobile Worker and set them equal manually!";
                                OnMessage($"Ordre UO: {(UOOrderNr > 0 ? UOOrderNr.ToString() : "NEW!!!")} MW: {order.OrderId.ToString()} {message}", MSLogType.Warning);

                            }

                            int? dim1 = manager.Connection.GetSQL<int?>($"select top 1 Dim1 from c..Ordre where Ordrenr = {order_.ordrenr}");
                            // dim1 always has a value here because it was set from appProjectId
                            // when the project lookup succeeded.
                            if (dim1.HasValue && order_.dim1.Value != dim1)
                            {
                                order_.dim1 = dim1;
                                message = $"Detected order project change, please compare project on Uni Økonomi and Mobile Worker and set them equal manually!";
                                OnMessage($"Ordre UO: {(UOOrderNr > 0 ? UOOrderNr.ToString() : "NEW!!!")} MW: {order.OrderId.ToString()} {message}", MSLogType.Warning);
                            }

                        }

                        #endregion

                        if (addToImportData)
                        {

                            // Defaults from project and customer are applied only to new orders,
                            // so settings on orders already in Uni are not overwritten.
                            if (addToHistory)
                            {
                                //--------------------
                                // not to history, configure any default order values form customer or project
                                order_.Ordredato = DateTime.Now.Date;

                                // With the contracting module in use, the project row in
                                // OrderContract (ID = dim1) supplies the remaining dimensions,
                                // price collection, discount agreement and seller.
                                if (!manager.SyncConnectionInfo.ClientNotUseContractingModule)
                                {
                                    #region Get price collection and other defaul values from project (only not to order histort skaping to update it for already imported orders)

                                    string sql1 = @"
SELECT TOP 1 dim2
, dim3
, dim4
, MS_PriceCollectionRef AS PriceCollectionRef
, maindiscountgroupno
, CaseWorker AS ProjectSeller
FROM c..OrderContract AS oc
WHERE ID = @OrderContractId
";

                                    DefaultOrderValuesFromProject defaultOrderValuesFromProject;
                                    using (var uniconn = _uniConnectionInfo.OpenConnection())
                                    {
                                        // When no OrderContract row matches, an empty object is
                                        // used, so all these fields become null.
                                        defaultOrderValuesFromProject = uniconn.QuerySingleOrDefault<DefaultOrderValuesFromProject>(
                                            sql1,
                                            new
                                            {
                                                OrderContractId = order_.dim1
                                            }) ?? new DefaultOrderValuesFromProject();
                                    }

                                    order_.dim2 = defaultOrderValuesFromProject.dim2;
                                    order_.dim3 = defaultOrderValuesFromProject.dim3;
                                    order_.dim4 = defaultOrderValuesFromProject.dim4;
                                    order_.ms_pricecollectionref = defaultOrderValuesFromProject.PriceCollectionRef;
                                    order_.Rabattavtalenr = defaultOrderValuesFromProject.maindiscountgroupno;
                                    order_.selgernr1 = defaultOrderValuesFromProject.ProjectSeller;
                                    #endregion
                                }

                                // Runs when the project gave no price collection (null or 0). The
                                // customer's collection is used only if the company-level
                                // CustomerOrderLike setting is non-zero.
                                if (!(order_.ms_pricecollectionref > 0))
                                {
                                    #region Get pricecollection form customer
                                    // Both values are scalar subqueries without an outer FROM, so
                                    // the query returns exactly one row and the result is never
                                    // null. Missing data shows up as 0 or a null collection.
                                    string sql2 = @"
SELECT (SELECT top 1 ISNULL(CustomerOrderLike, 0) FROM t..Company) AS SetDiscountGroupFromCustomer
, (SELECT TOP 1 PriceCollectionRef FROM c..DEBITOR WHERE KontoNr = @CustomerNo) AS CustomerPriceCollectionRef
";
                                    CustomerPriceCollectionInfo customerPriceCollectionInfo;
                                    using (var uniconn = _uniConnectionInfo.OpenConnection())
                                    {
                                        customerPriceCollectionInfo = uniconn.QuerySingleOrDefault<CustomerPriceCollectionInfo>(
                                            sql2,
                                            new
                                            {
                                                CustomerNo = order_.kundenr
                                            });
                                    }
                                    if (customerPriceCollectionInfo.SetDiscountGroupFromCustomer != 0)
                                    {
                                        order_.ms_pricecollectionref = customerPriceCollectionInfo.CustomerPriceCollectionRef;
                                    }

                                    #endregion
                                }

                            }


                            // For existing orders, the Uni order number that Mobile Worker shows
                            // in the name is removed. With location "2" the prefix "123 " is
                            // removed, so "123 Roof" becomes "Roof"; otherwise the suffix " (123)"
                            // is removed, so "Roof (123)" becomes "Roof".
                            if (manager.SyncConnectionInfo.AddOrderNumberToOrderName && !addToHistory)
                            {
                                string order_number = "";
                                if (manager.SyncConnectionInfo.ProjectOrderNumLocation == "2")
                                {
                                    order_number = $"{order_.ordrenr} {order_number}";
                                }
                                else
                                {
                                    order_number += $" ({order_.ordrenr})";
                                }
                                order_.kommentarer = order.Name.Replace(order_number, "");
                            }
                            else
                            {
                                order_.kommentarer = order.Name;
                            }

                            // With this option, the cleaned name goes into the MW tab field and
                            // the comments field is cleared instead of being filled.
                            if (manager.SyncConnectionInfo.SyncMWOrderNameWithUOOrderMWTabOrderName)
                            {
                                order_.MWTabOrderName = order_.kommentarer;
                                order_.kommentarer = null;
                            }

                            // The next three settings each send a Mobile Worker field either into
                            // its MW tab column or into the standard order column, never both.
                            if (manager.SyncConnectionInfo.SyncMWOrderDescriptionWithUOOrderMWTabDescription)
                            {
                                order_.MWTabDescription = order.Description;
                            }
                            else
                            {
                                order_.Jobbeskrivelse = order.Description;
                            }

                            // The delivery date is converted from UTC to this machine's local time
                            // before it is stored.
                            DateTime? deliveryDate = (!order.DeliveryDate.HasValue) ? (DateTime?)null : TimeZone.CurrentTimeZone.ToLocalTime(order.DeliveryDate.Value);

                            if (manager.SyncConnectionInfo.SyncMWOrderDeliveryDateWithUOOrderMWTabDeliveryDate)
                            {
                                order_.MWTabDeliveryDate = deliveryDate;
                            }
                            else
                            {
                                order_.leveringsdato = deliveryDate;
                            }

                            if (manager.SyncConnectionInfo.SyncMWOrderLocationWithUOOrderMWTabLocation)
                            {
                                order_.MWTabLocation = order.Location;

                            }
                            else
                            {
                                order_.levering = order.Location;
                            }


                            // A budget or notification threshold of zero or null is not copied, so
                            // an existing value in Uni is not overwritten with zero.
                            if (order.Budget != null && order.Budget != 0)
                            {
                                order_.MWTabHourBudget = order.Budget;
                            }
                            if (order.NotificationThreshold != null && order.NotificationThreshold != 0)
                            {
                                order_.MWTabNotificationThreshold = order.NotificationThreshold;
                            }
                            if (order.WorkStatus != null)
                            {
                                order_.WorkStatusMW = (WorkStatusEnum)order.WorkStatus;
                            }


                            if (order.SupervisorId != null)
                            {
                                // The supervisor is mapped from a Mobile Worker employee id to a
                                // Uni employee id through the registry history.
                                string idCompare = registryHistoryHelpLib.FindUniIdFromMwId((int)order.SupervisorId, string.Empty, (int)RegistryHistoryTypes.Employee);
                                order_.SupervisorId = HelpFunctions.StringToInt(idCompare);
                            }

                            if (!manager.SyncConnectionInfo.ClientNotUseContractingModule)
                            {
                                if (order.End != null)
                                {
                                    // Convert to local time
                                    DateTime? finishTime = TimeZone.CurrentTimeZone.ToLocalTime(order.End.Value);

                                    // The project finish date only moves forward. It is set when
                                    // the contract has no finish date or when the order ends on a
                                    // later calendar day.
                                    DateTime? ms_OrderFinishDate = manager.Connection.GetSQL<DateTime?>($"Select top 1 FinishDate as it from c..ordercontract where ID = {order_.dim1} ");
                                    if (ms_OrderFinishDate.HasValue)
                                    {
                                        if (finishTime.Value.Date > ms_OrderFinishDate.Value.Date)
                                        {
                                            order_.ProjectFinishDate = finishTime;
                                        }
                                    }
                                    else
                                    {
                                        order_.ProjectFinishDate = finishTime;

                                    }

                                }

                            }

                            // The order's own finish date is set from End whether or not the
                            // contracting module is used.
                            if (order.End != null)
                            {
                                // Convert to local time
                                DateTime? finishTime = TimeZone.CurrentTimeZone.ToLocalTime(order.End.Value);

                                order_.finishedDate = finishTime;

                            }

                            // Amount fields are zeroed; only header data is imported here.
                            order_.moms = 0f;
                            order_.mvagrunnlag = 0f;
                            order_.nettosum = 0f;
                            order_.totalsum = 0f;
                            order_.valutasum = 0f;

                            importDataItem.Description = "Mobile Worker -> Uni order import.";
                            importDataItem.ExternalID = order.OrderId.ToString();

                            // On failure, ImportDataItem holds the reason in m_error, which
                            // becomes the logged message and marks the result Failed.
                            if (!importDataItem.AddToImportData(order_))
                            {
                                addToImportData = false;
                                message = importDataItem.m_error;
                            }

                        }


                        if (addToImportData)
                        {
                            result.Status = SyncHandlerStatus.OK;
                            OnMessage($"Ordre UO: {(UOOrderNr > 0 ? UOOrderNr.ToString() : "NEW!!!")} MW: {order.OrderId.ToString()} nedlastet for import ok", MSLogType.Information);
                        }
                        else
                        {
                            result.Status = SyncHandlerStatus.Failed;
                            OnMessage($"Error download order UO: {(UOOrderNr > 0 ? UOOrderNr.ToString() : "NEW!!!")} MW: {order.OrderId.ToString()} ERROR: {message}", MSLogType.Error);
                        }

                        // Only orders that passed the skip checks reach this point, so the results
                        // count can be smaller than the number downloaded.
                        results.Add(result);
                    }

                    #endregion


                }
                else
                {
                    // Logged when neither the paged query nor the included IDs returned any order.
                    OnMessage("Ikke funnet ny/oppdatert ordre.", MSLogType.Information);
                }


            }
            catch (Exception ex)
            {
                // Any exception fails the run, resets the watermark and sets
                // DisableAllHandlersinThisSession on the manager, which the manager uses for all
                // handlers in this session.
                status = SyncHandlerStatus.Failed;
                statusDesc = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLogType.Error);
                manager.DisableAllHandlersinThisSession = true;
                lastChangeOut = lastchangedin;
            }

            // The watermark is returned as a local DateTime, matching the local value read from
            // args.LastChange at the start.
            return new SyncRegisterResult
            {
                Status = status,
                StatusDescription = statusDesc,
                RecordResults = results,
                LastChange = lastChangeOut.LocalDateTime
            };
        }
    }



    /// <summary>
    /// Dapper maps the single row of the customer price-collection query onto this type by column
    /// alias.
    /// </summary>
    internal class CustomerPriceCollectionInfo
    {
        /// <summary>
        /// Holds the company setting; non-zero means a customer's price collection is applied to
        /// new orders that have none from the project.
        /// </summary>
        public int SetDiscountGroupFromCustomer { get; set; }
        public int? CustomerPriceCollectionRef { get; set; }
    }
    /// <summary>
    /// Dapper maps the OrderContract row onto this type; property names match the aliases in that
    /// query, and nullable types leave absent values as null.
    /// </summary>
    internal class DefaultOrderValuesFromProject
    {
        public int? dim2 { get; set; }
        public int? dim3 { get; set; }
        public int? dim4 { get; set; }
        public int? PriceCollectionRef { get; set; }
        public int? maindiscountgroupno { get; set; }
        public int? ProjectSeller { get; set; }

    }
}
