/*
 * Imports one order product registration from a serialized OrderProductModel into the local order
 * tables, then reports the new external ID back through the integration client. DoImport
 * validates, parses the remote ID and loads sync settings. Inside a ManageUSTransaction it then
 * adds the line, confirms it by tracking ID and writes registry history before the remote
 * SetExternalId call. Any failure after the transaction starts rolls it back and puts its reason
 * in Error; the commit runs only once the remote call reports success.
 */
using System;
using System.Data;
using System.Text;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Import.Data;
using Fennotor.Import.Data.UniV3.Orders;
using Fennotor.Import.MWW.Manager;
using Fennotor.Import.MWW.HelpClasses;
using Fennotor.Import.MWW.Model;
using MWIntegrationClient;
using Fennotor.Sync.MWW.History;

namespace Fennotor.Import.MWW
{
    public class ImportOrderProductRegistrationHandler : IImportOrderProductHandler
    {
        public IUniClientConnection Connection { get; set; }
        public DataTable ImportData { get; set; }
        public string InternalID { get; set; }
        public string ExternalID { get; set; }
        public string Data { get; set; }
        public string Error { get; set; }
        public int DataID { get; set; }
        public int Import_HandlerRef { get; set; }
        public int Import_SourceRef { get; set; }
        public void ShowDetails()
        {

        }

        /// <summary>
        /// Empty Data fails at once; otherwise every check runs and adds its own line, so one call
        /// can report both a missing order number and an unknown product.
        /// </summary>
        public bool Validate()
        {
            bool result;

            StringBuilder sb = new StringBuilder();
            result = true;
            try
            {
                if (string.IsNullOrEmpty(this.Data))
                {
                    Error = "Deserialize XML to object data is empty!";
                    return false;
                }

                var data = StringsSerializationMethods.DeserializeFromString<OrderProductModel>(this.Data);
                if (data != null)
                {
                    if (data.ordrenr == null)
                    {
                        sb.AppendLine("OrdreNr is missing!");
                        result = false;
                    }
                    if (data.varenr != null)
                    {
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
                    // Storage is checked only when the ID is set and above 0; lager 3, for
                    // example, needs a Lager row with ID 3.
                    if (data.lager != null && data.lager > 0)
                        if (Connection.GetSQL<int>(string.Format("select count(0) from c..Lager where ID = {0};", data.lager)) <= 0)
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
                Error = e.Message;
                return false;
            }
            // On success this leaves Error as an empty string.
            Error = sb.ToString();
            return result;
        }
        public bool DoImport()
        {
            bool result;
            int orderNr = 0;
            string orderProductNr = "";

            // Nothing is created or sent when validation fails.
            if (!Validate())
                return false;

            int mwId;
            // The remote ID is parsed before settings load and before any transaction, so a
            // non-numeric ExternalID fails with nothing to roll back.
            bool ok = int.TryParse(this.ExternalID, out mwId);
            if (!ok)
            {
                Error =
                        "FEIL: Klarte ikke å parse MwId " + this.ExternalID + " og kan derfor ikke mappe basert på denne verdien. Avbryter import for varelinje.";
                return false;
            }

            var MUSTran = new ManageUSTransaction(Connection);

            MobileWorkerSyncSettings syncSettings;

            syncSettings = new MobileWorkerSyncSettings(Connection);
            if (syncSettings.Setting == null)
            {
                Error = syncSettings.Error;
                return false;
            }

            // This client is passed to the history helper and also makes the SetExternalId call.
            var client = new MWIntegrationClient.MWClient(syncSettings.Setting.CompanyMwwGUID,
                syncSettings.IntegrationCompanyId, syncSettings.Setting.ApiKey);

            Error = "";

            try
            {

                // Validate has already rejected data that does not load, so the result is used
                // directly.
                var data = StringsSerializationMethods.DeserializeFromString<OrderProductModel>(this.Data);

                var impManager = new ImportOrderProductManager(Connection, syncSettings);

                UniOrder uniorder = impManager.GetUniOrder(data);

                // Null numbers fall back to 0 and empty text; an empty product number skips the
                // product history entry.
                orderNr = data.ordrenr ?? 0;
                orderProductNr = data.varenr ?? "";

                // From here until the commit, every failure path calls rollbackTransaction.
                MUSTran.beginTransaction();

                try
                {
                    // A SyncCreateFailedUniOrderException is reported with its message; any other
                    // exception reaches the outer catch with its full text.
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

                // A tracking ID of 0 or below fails the line even when AddProduct returned true.
                if (uniorder.TrackinID <= 0)
                {
                    this.Error = "Wrong TrackingID: " + uniorder.TrackinID + " !";
                    MUSTran.rollbackTransaction();
                    return false;
                }
                // InternalID is set here and keeps this value if a later step rolls back.
                InternalID = uniorder.TrackinID.ToString();

                // Confirms the created varelnordre row by tracking ID, compared as a quoted value,
                // before history and the remote call depend on it.
                if ((int)Connection.US.db.GetSql("select count(0) as it from c..varelnordre where trackingid = '" + this.InternalID + "'", "it", 0) == 0)
                {
                    this.Error = "Order product with TrackingID: " + this.InternalID + " was not found in database after creation!";
                    MUSTran.rollbackTransaction();
                    return false;
                }

                // A failure in any history write aborts the import.
                if (!LogItemToHistory(orderNr, orderProductNr, client, syncSettings, mwId))
                {
                    this.Error = "FEIL: Klarte ikke å mappe varelinje med MWId " + this.ExternalID + " til register historie. Avbryter import";
                    MUSTran.rollbackTransaction();
                    return false;
                }
                // Set order product as imported in Mww
                var setExtIdResult = client.POST("productregistration/SetExternalId", new
                {
                    id = mwId,
                    extId = Sync.MWW.Helpers.HelpFunctions.MakeExtId(this.InternalID, syncSettings.MobileWorker_CompanyNumber),
                    isExported = true
                });

                // A failed remote call rolls back the local transaction and puts the client's
                // message in Error.
                if (!setExtIdResult.Success)
                {
                    this.Error = "Failed set idext to mobile worker order material: " + ExternalID + " " + setExtIdResult.Message;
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

            // Commit happens only after the remote call succeeded.
            MUSTran.commitTransaction();
            return true;
        }

        /// <summary>
        /// Writes history for the line (type OrderProductRegistration, keyed by InternalID with the
        /// remote ID), for the order and, when the product number is not blank, for the product.
        /// </summary>
        private bool LogItemToHistory(int orderNr, string orderProductNr, MWClient client,
            MobileWorkerSyncSettings syncSettings, int mwId)
        {
            var helpLib = new RegistryHistoryHelpLib(Connection, client, syncSettings.Setting, syncSettings.MobileWorker_CompanyNumber);
            // Results are combined as 0/1 with &=, so every write runs, but one non-positive
            // return makes the method false; returns of 1, 1, 0 give false.
            var result = 0;
            // Log order material
            result = helpLib.UpdateOrInsertRegistryHistoryItem(InternalID,
                (int)Fennotor.Sync.MWW.Global.Common.RegistryHistoryTypes.OrderProductRegistration, "1", "", UpdateRegistryHistoryOptions.SetDownloadedAt,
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
}
