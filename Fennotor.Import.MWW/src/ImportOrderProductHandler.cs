/*
 * Imports one order product line from a serialized OrderProductModel into the local order tables,
 * then marks it as exported on the remote side. DoImport runs Validate and then blocks on the
 * async sync routine. That routine loads sync settings, builds the order through
 * ImportOrderProductManager, adds the line inside a ManageUSTransaction, checks the created row by
 * tracking ID, writes registry history and sends the new external ID back through the public API
 * client. Every failure after the transaction starts rolls it back and puts its reason in Error.
 * The commit runs only after the remote call succeeds.
 */
using Fennotor.Import.Data;
using Fennotor.Import.Data.UniV3.Orders;
using Fennotor.Import.MWW.Manager;
using Fennotor.Import.MWW.HelpClasses;
using Fennotor.Import.MWW.Model;
using Fennotor.Interop.UniV3.UserConnections;
using MWIntegrationClient;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Data;
using System.Text;
using MobileWorker.Api.Client;
using MobileWorker.Api.Models;
using MWIntegration.Model;
using Fennotor.Sync.MWW.History;
using System.Threading.Tasks;

namespace Fennotor.Import.MWW
{
    public class ImportOrderProductHandler : IImportOrderProductHandler
    {
        /// <summary>
        /// Used for every SQL lookup, for the settings and manager objects, and as the connection
        /// the transaction wraps.
        /// </summary>
        public IUniClientConnection Connection { get; set; }
        public DataTable ImportData { get; set; }
        /// <summary>
        /// Empty until a line is created; it then holds the new row's tracking ID as text, and
        /// keeps that value even if a later step rolls back.
        /// </summary>
        public string InternalID { get; set; }
        /// <summary>
        /// Must parse as an int; the parsed value is the remote record ID used for history and for
        /// the export call.
        /// </summary>
        public string ExternalID { get; set; }
        /// <summary>
        /// Serialized OrderProductModel; Validate and the sync routine each deserialize it
        /// separately.
        /// </summary>
        public string Data { get; set; }
        /// <summary>
        /// Holds newline-separated validation messages or an exception text, or is empty after a
        /// successful run.
        /// </summary>
        public string Error { get; set; }
        public int DataID { get; set; }
        public int Import_HandlerRef { get; set; }
        public int Import_SourceRef { get; set; }
        public void ShowDetails()
        {

        }

        /// <summary>
        /// Collects every problem rather than stopping at the first. A missing order number, a
        /// missing or unknown product number, and a positive storage ID with no Lager row each add
        /// a line and make the result false. Error ends up as the joined messages, an empty string
        /// when all checks pass.
        /// </summary>
        public bool Validate()
        {
            bool result;

            StringBuilder sb = new StringBuilder();
            result = true;
            try
            {
                var data = StringsSerializationMethods.DeserializeFromString<Fennotor.Import.MWW.Model.OrderProductModel>(this.Data);
                if (data != null)
                {
                    if (data.ordrenr == null)
                    {
                        sb.AppendLine("OrdreNr is missing!");
                        result = false;
                    }
                    if (data.varenr != null)
                    {
                        // count(0) gives the number of matching product rows, so zero means the
                        // product number is unknown locally.
                        if (Connection.GetSQL<int>("select count(0) from c..VARER where varenr = @1;", data.varenr) <= 0)
                        {
                            sb.AppendLine("Product with ID: " + data.varenr + " not exist in Uni!");
                            result = false;
                        }
                    }
                    else
                    {
                        sb.AppendLine("Varenr is missing!");
                        result = false;
                    }
                    // A null or non-positive storage ID skips the lookup, so lager 0 passes
                    // without any check.
                    if (data.lager != null && data.lager > 0)
                        if (Connection.GetSQL<int>("select count(0) from c..Lager where ID = @1;", data.lager) <= 0)
                        {
                            sb.AppendLine(string.Format("Storage with ID: {0} not exist in Uni!", data.lager));
                            result = false;
                        }
                }
                else
                {
                    result = false;
                    sb.AppendLine("Could not load XML to object!");
                }
            }
            catch (Exception e)
            {
                // An exception replaces any collected messages with its own text.
                Error = e.Message;
                return false;
            }
            Error = sb.ToString();
            return result;
        }
        /// <summary>
        /// Validation runs first, so nothing is created or sent for input that fails the checks.
        /// </summary>
        public bool DoImport()
        {
            if (!Validate())
                return false;

            // Blocks the calling thread until the async routine finishes; GetAwaiter().GetResult()
            // rethrows a task exception directly rather than wrapped in AggregateException.
            return DoSyncAsynchorniously().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns true only when the line is added, confirmed, logged and marked on the remote
        /// side, each step running only after the previous one succeeded.
        /// </summary>
        private async Task<bool> DoSyncAsynchorniously()
        {
            MWIntegrationClient.MWClient client;
            MobileWorkerSyncSettings syncSettings;
            var MUSTran = new ManageUSTransaction(Connection);

            int orderNr = 0;
            string orderProductNr = "";
            bool result;

            syncSettings = new MobileWorkerSyncSettings(Connection);
            if (syncSettings.Setting == null)
            {
                Error = syncSettings.Error;
                return false;
            }

            // In this routine this integration client is only passed to registry history logging;
            // the export call goes through the public API client below.
            client = new MWIntegrationClient.MWClient(syncSettings.Setting.CompanyMwwGUID,
                syncSettings.IntegrationCompanyId, syncSettings.Setting.ApiKey);
            // The environment comes from the company setting text: if it contains "api-sit" the
            // Sit environment is used, otherwise Production.
            var apiClientConfiguration = new MwConnectionInfo
            {
                ApiKey = syncSettings.Setting.ApiKey,
                Environment = syncSettings.Setting.CompanyMwwGUID.Contains("api-sit") ? MwEnvironment.Sit : MwEnvironment.Production
            };

            var apiClient = new MobileWorker.Api.Client.MwPublicApiClient(apiClientConfiguration);


            int mwId;
            // The remote ID is parsed before any local work; a value such as "12a" stops the
            // import before any transaction is started.
            bool ok = int.TryParse(this.ExternalID, out mwId);
            if (!ok)
            {
                Error =
                        "FEIL: Klarte ikke å parse MwId " + this.ExternalID + " og kan derfor ikke mappe basert på denne verdien. Avbryter import for varelinje.";
                return false;
            }

            Error = "";
            try
            {

                // Deserialized again here; a null result is reported with DataID in the else
                // branch.
                var data = StringsSerializationMethods.DeserializeFromString<Fennotor.Import.MWW.Model.OrderProductModel>(this.Data);
                if (data != null)
                {
                    var impManager = new ImportOrderProductManager(Connection, syncSettings);

                    UniOrder uniorder = impManager.GetUniOrder(data);

                    // Null order or product numbers fall back to 0 and empty text; an empty
                    // product number skips the product history entry.
                    orderNr = data.ordrenr ?? 0;
                    orderProductNr = data.varenr ?? "";

                    // The employee number is copied onto the line only when a target user-defined
                    // field is configured (ID above 0) and the input carries a number.
                    if (syncSettings.Setting.EmployeeToOrderLineUserDefField > 0 && data.UserdefField_EmployeeNumber != null)
                    {
                        // Resolves the configured field ID to its column name, matching only
                        // fields whose data type is int; a null or blank name skips the copy.
                        string columnNameSql =
                            "SELECT Navn AS ColumnName\r\nFROM c..userdefFields AS uf\r\nINNER JOIN c..UserdefType As ut ON uf.datatype = ut.ID AND ut.Type = 'int'\r\nWHERE uf.ID = @1";
                        string strFld =
                            Connection.GetSQL<string>(columnNameSql, syncSettings.Setting.EmployeeToOrderLineUserDefField);

                        // The column must also exist in the order's row table; Product is accessed
                        // as a string-keyed dictionary, so the value is set by column name.
                        if (!string.IsNullOrWhiteSpace(strFld) && uniorder.Rows.Columns.Contains(strFld))
                        {
                            ((IDictionary<string, object>)uniorder.Product)[strFld] = data.UserdefField_EmployeeNumber;
                        }
                    }

                    // Everything from here to the commit at the end runs inside one local
                    // transaction.
                    MUSTran.beginTransaction();

                    try
                    {
                        // Only SyncCreateFailedUniOrderException is handled here; other exceptions
                        // reach the outer catch, which also rolls back.
                        result = uniorder.AddProduct();
                    }
                    catch (SyncCreateFailedUniOrderException e)
                    {
                        this.Error = e.Message;
                        MUSTran.rollbackTransaction();
                        return false;
                    }

                    if (!result)
                    {
                        this.Error = uniorder.m_error;
                        MUSTran.rollbackTransaction();
                        return false;
                    }

                    // A non-positive tracking ID gives no usable row key, so the line fails even
                    // when AddProduct returned true.
                    if (uniorder.TrackinID <= 0)
                    {
                        this.Error = "Wrong TrackingID: " + uniorder.TrackinID + " !";
                        MUSTran.rollbackTransaction();
                        return false;
                    }
                    InternalID = uniorder.TrackinID.ToString();

                    // Re-reads varelnordre by tracking ID to confirm the row exists before history
                    // and the remote update depend on it.
                    if ((int)Connection.US.db.GetSql("select count(0) as it from c..varelnordre where trackingid = " + this.InternalID + ";", "it", 0) == 0)
                    {
                        this.Error = "Order product with TrackingID: " + this.InternalID + " was not found in database after creation!";
                        MUSTran.rollbackTransaction();
                        return false;
                    }

                    // A false result from any history write aborts and rolls back.
                    if (!LogItemToHistory(orderNr, orderProductNr, client, syncSettings, mwId))
                    {
                        this.Error = "FEIL: Klarte ikke å mappe varelinje med MWId " + this.ExternalID + " til register historie. Avbryter import";
                        MUSTran.rollbackTransaction();
                        return false;
                    }


                    // Set order product as imported in Mww
                    if (syncSettings.Setting.OrderProductMobileWorkerSource == Fennotor.Sync.MWW.Global.Enum.OrderProductMobileWorkerSourceEnum.OrderProduct)
                    {
                        // For the OrderProduct source the line is patched through the v2 Products
                        // endpoint, which sets the external ID built from the tracking ID and
                        // company number and flags the line as exported.
                        var res = await apiClient.PatchAsync<ProductRegistrationModel, object>("v2", $"Products/{mwId}", new OrderMaterialExt
                        {
                            ProductExtId = Sync.MWW.Helpers.HelpFunctions.MakeExtId(this.InternalID, syncSettings.MobileWorker_CompanyNumber),
                            IsExported = true
                        });

                        if (!res.IsOk)
                        {
                            var msgStr = $"Vare ln ordre med MWId {ExternalID} som tilhører Ordrenr {orderNr} med Varenr {orderProductNr} feilet importen under forsøk å sette ekstern id til MW: {res.ErrorMessage}";

                            // Each remote error is appended on its own line as code, member and
                            // message; two errors give the summary line plus two more.
                            foreach (var error in res.MwException.Errors)
                            {
                                msgStr =
                                    $"{msgStr} \n{error.ErrorCode} - {error.MemberName} - {error.Message}";
                            }

                            this.Error = msgStr;
                            MUSTran.rollbackTransaction();
                            return false;
                        }
                    }
                    else
                    {
                        // Any other source setting uses the v3 SetExternalId call with the remote
                        // ID, the same external ID and the exported flag.
                        var res = await apiClient.PostAsync<ProductRegistrationModel, object>("v3", "ProductRegistration/SetExternalId",
                            new { id = mwId, extId = Sync.MWW.Helpers.HelpFunctions.MakeExtId(this.InternalID, syncSettings.MobileWorker_CompanyNumber), isExported = true });

                        if (!res.IsOk)
                        {
                            var msgStr = $"Vare ln ordre med MWId {ExternalID} som tilhører Ordrenr {orderNr} med Varenr {orderProductNr} feilet importen under forsøk å sette ekstern id til MW: {res.ErrorMessage}";

                            foreach (var error in res.MwException.Errors)
                            {
                                msgStr =
                                    $"{msgStr} \n{error.ErrorCode} - {error.MemberName} - {error.Message}";
                            }

                            this.Error = msgStr;
                            MUSTran.rollbackTransaction();
                            return false;
                        }
                    }
                }
                else
                {
                    this.Error = "Failed load XML to OrderProductModel: Import_Data.ID " + DataID;
                    MUSTran.rollbackTransaction();
                    return false;
                }
            }
            catch (Exception e)
            {
                Error = e.ToString();
                MUSTran.rollbackTransaction();
                return false;
            }

            // Reached only when every step, including the remote update, succeeded.
            MUSTran.commitTransaction();
            return true;


        }

        /// <summary>
        /// Writes three registry history entries: the order line keyed by InternalID with the
        /// remote ID, the order keyed by its number, and the product keyed by its number when that
        /// is not blank.
        /// </summary>
        private bool LogItemToHistory(int orderNr, string orderProductNr, MWClient client,
            MobileWorkerSyncSettings syncSettings, int mwId)
        {
            var helpLib = new RegistryHistoryHelpLib(Connection, client, syncSettings.Setting, syncSettings.MobileWorker_CompanyNumber);
            // Each write counts as success when it returns above 0, and the 0/1 results are
            // combined with &=, which still evaluates every later write. Returns of 3, 0, 2 give
            // 1, then 1&0=0, then 0&1=0, so the method returns false even though the third write
            // ran.
            var result = 0;
            // Log order material
            result = helpLib.UpdateOrInsertRegistryHistoryItem(InternalID,
                (int)Fennotor.Sync.MWW.Global.Common.RegistryHistoryTypes.OrderProduct, "1", "", UpdateRegistryHistoryOptions.SetDownloadedAt,
                mwId) > 0
                ? 1
                : 0;

            //Log order
            result &= helpLib.UpdateOrInsertRegistryHistoryItem(orderNr.ToString(),
                (int)Fennotor.Sync.MWW.Global.Common.RegistryHistoryTypes.Order, "1", "", UpdateRegistryHistoryOptions.SetDownloadedAt) > 0
                ? 1
                : 0;

            // Update product
            if (!string.IsNullOrWhiteSpace(orderProductNr))
                result &= helpLib.UpdateOrInsertRegistryHistoryItem(orderProductNr,
                    (int)Fennotor.Sync.MWW.Global.Common.RegistryHistoryTypes.Product, "1", "", UpdateRegistryHistoryOptions.SetDownloadedAt) > 0
                    ? 1
                    : 0;

            return result > 0;
        }
    }

    /// <summary>
    /// Request body for the v2 PATCH call; its two properties carry the exported flag and the
    /// external ID.
    /// </summary>
    class OrderMaterialExt
    {
        public bool IsExported { get; set; }
        public string ProductExtId { get; set; }
    }
}
