/*
 * Imports one customer record, passed in as serialized text in Data, into the Uni customer
 * register (DEBITOR) and links it to the mobile-worker customer id given in ExternalID. DoImport
 * first calls Validate, then loads the sync settings and works out which account number to use,
 * from the stored registry-history mapping or from the number in the payload. It then saves the
 * header, address, phones, mail and contact inside one transaction and writes the mapping row. A
 * customer that was newly created, rather than found, is then patched on the remote side with its
 * new external id and key. Every failure sets Error and returns false.
 */
using System;
using System.Data;
using System.Text;
using System.Xml.Serialization;
using Fennotor.Import.Data;
using Fennotor.Import.MWW.HelpClasses;
using Fennotor.Import.MWW.Model;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.Global.Common;

namespace Fennotor.Import.MWW
{
    public class ImportCustomerHandler : IImportCustomerHandler
    {
        public IUniClientConnection Connection { get; set; }
        public DataTable ImportData { get; set; }
        /// <summary>
        /// Set by DoImport to the account number returned by the header save; the mapping row and
        /// the remote patch both read it afterwards.
        /// </summary>
        public string InternalID { get; set; }
        /// <summary>
        /// Must parse as an int; DoImport uses it as the remote customer id for the mapping lookup,
        /// the mapping write and the patch URL.
        /// </summary>
        public string ExternalID { get; set; }
        /// <summary>
        /// Serialized CustomerModel; Validate and DoImport each deserialize it separately, so no
        /// object is shared between the two calls.
        /// </summary>
        public string Data { get; set; }
        /// <summary>
        /// Holds the outcome message; Validate sets it to the collected text, which is an empty
        /// string when validation passes.
        /// </summary>
        public string Error { get; set; }
        /// <summary>
        /// Only used to identify the record in the error message when deserialization fails.
        /// </summary>
        public int DataID { get; set; }
        public int Import_HandlerRef { get; set; }
        public int Import_SourceRef { get; set; }

        public ImportCustomerHandler()
        {
        }

        public void ShowDetails()
        {
        }

        /// <summary>
        /// Passes when Data deserializes and either carries no Kontonr (a new customer) or a
        /// Kontonr already present in DEBITOR; returns false on any exception.
        /// </summary>
        public bool Validate()
        {
            var result = true;
            StringBuilder sb = new StringBuilder();
            result = true;
            try
            {
                CustomerModel m = StringsSerializationMethods.DeserializeFromString<CustomerModel>(Data);
                if (m != null)
                {
                    // HasValue short-circuits, so no query runs for a new customer; for example,
                    // Kontonr 1001 with no DEBITOR row gives a count of 0 and fails.
                    if (m.Kontonr.HasValue && Connection.GetSQL<int>($"select count(0) from c..DEBITOR where Kontonr = {m.Kontonr};") == 0)
                    {
                        sb.AppendLine($"Customer with ID: {m.Kontonr} not exist in Uni!");
                        result = false;
                    }
                }
                else
                {
                    result = false;
                    sb.AppendLine("Could not load XML to object!");
                }
            }
            catch (Exception x)
            {
                // The exception message replaces any text already collected in sb.
                Error = x.Message;
                return false;
            }
            Error = sb.ToString();
            return result;
        }

        public bool DoImport()
        {
            // A validation failure returns with the Error that Validate set, before any settings
            // are loaded or any transaction object is created.
            if (!Validate())
            {
                return false;
            }
            // Constructed here but only begun right before the first write; the failure paths
            // after this point call rollbackTransaction on it.
            var tr = new ManageUSTransaction(this.Connection);
            var mwwConfigWrapper = new MobileWorkerSyncSettings(this.Connection);
            // A null Setting means the sync configuration could not be loaded; the wrapper's own
            // error text is passed on.
            if (mwwConfigWrapper.Setting == null)
            {
                Error = mwwConfigWrapper.Error;
                return false;
            }

            // The client is used by the history helper and for the final patch that sends the new
            // external id back.
            var client = new MWIntegrationClient.MWClient(mwwConfigWrapper.Setting.CompanyMwwGUID,
                mwwConfigWrapper.IntegrationCompanyId, mwwConfigWrapper.Setting.ApiKey);

            var rgHistLib = new RegistryHistoryHelpLib(this.Connection, client, mwwConfigWrapper.Setting,
                mwwConfigWrapper.MobileWorker_CompanyNumber);

            // A non-numeric ExternalID stops the import before anything is written, because every
            // mapping step keys on this int.
            var resultParse = int.TryParse(ExternalID, out var mwWId);
            if (!resultParse)
            {
                Error = "FEIL: Klarte ikke å parse MwId " + ExternalID + " og kan derfor ikke mappe basert på denne verdien. Avbryter import for kunder.";
                return false;
            }

            // Cleared so that on success the handler ends with an empty Error.
            Error = "";
            try
            {
                CustomerModel m = StringsSerializationMethods.DeserializeFromString<CustomerModel>(Data);
                if (m != null)
                {
                    // Becomes true only when no account number could be resolved, i.e. a new
                    // customer will be created and the remote side must learn its new id.
                    var setExtIdToMWW = false; //Ved nye kunder opprettes kundekortet først før vi har Kundeekstidentifikaton

                    // Fields are placed in the customer's Header, Address, Phone, Mail and Contact
                    // sets, and each set is written by its matching Save call.
                    Fennotor.Import.Data.UniV3.Customers.UniCustomer customer = new Data.UniV3.Customers.UniCustomer(Connection);
                    // The number series is only assigned when one is configured.
                    if (!String.IsNullOrEmpty(mwwConfigWrapper.Setting.CustomerNumberSerie))
                    {
                        customer.NumberSerie = mwwConfigWrapper.Setting.CustomerNumberSerie;
                    }

                    // An existing mapping takes precedence over the payload: payload Kontonr 500
                    // with a mapping of "1200" becomes 1200; a mapping that is not numeric leaves
                    // the payload value unchanged.
                    string uniIdFromMapping = rgHistLib.FindUniIdFromMwId(mwId: mwWId, idRef2: string.Empty, typeRef: (int)RegistryHistoryTypes.Customer);
                    if (!string.IsNullOrWhiteSpace(uniIdFromMapping))
                    {
                        if (int.TryParse(uniIdFromMapping, out var uniIdKey))
                        {
                            m.Kontonr = uniIdKey;
                        }
                    }
                    else
                    {
                        //Har vi fått kontonr ser vi først om dette finnes, ellers henter vi nytt
                        if (m.Kontonr != null)
                        {
                            // With no mapping, the supplied Kontonr is kept only if a DEBITOR row
                            // exists; the default 0 is returned when there is none, so Kontonr 700
                            // without a row becomes null and a new customer is created.
                            var existingKontonr = Connection.US.db.GetSql($@"
SELECT Kontonr AS it
FROM c..DEBITOR
WHERE Kontonr = {m.Kontonr}
", "it", 0);
                            m.Kontonr = existingKontonr > 0 ? m.Kontonr : null;
                        }
                    }
                    // With kontonr in the header, Save works on that account; leaving it out lets
                    // Save allocate a new one.
                    if (m.Kontonr != null)
                    {
                        customer.Header["kontonr"] = m.Kontonr.Value;
                    }
                    else
                    {
                        // Id er null, sender null for å opprette nytt
                        setExtIdToMWW = true;
                    }

                    if (!String.IsNullOrEmpty(m.Name))
                    {
                        // Name is cut to 50 characters; empty values are simply not put in the
                        // header.
                        customer.Header["Name"] = HelpFunctions.TruncateString(m.Name, 50);
                    }
                    if (!String.IsNullOrEmpty(m.MVANr))
                    {
                        customer.Header["mvanr"] = m.MVANr;
                    }

                    if (!String.IsNullOrEmpty(m.Kommentar))
                    {
                        customer.Header["kommentar"] = m.Kommentar;
                    }

                    // The header is saved first so that InternalID holds the account number before
                    // the sub-records and the mapping are written.
                    tr.beginTransaction();
                    try
                    {
                        int newCustomerKey = customer.Save();
                        // A zero or negative key from Save counts as failure and undoes the
                        // transaction.
                        if (newCustomerKey <= 0)
                        {
                            Error = $"Failed create/update customer. KontoNr after save {newCustomerKey}!";
                            tr.rollbackTransaction();
                            return false;
                        }

                        InternalID = newCustomerKey.ToString();
                    }
                    catch (Fennotor.Import.Data.UniV3.Customers.UniCustomerException e)
                    {
                        Error = e.Message;
                        tr.rollbackTransaction();
                        return false;
                    }

                    try
                    {
                        // Each address field is written only when present, and the whole address
                        // is saved once after all fields are set.
                        if (m.AddressObject != null)
                        {
                            if (m.AddressObject.ID != null)
                            {
                                customer.Address["id"] = m.AddressObject.ID;
                            }

                            if (!String.IsNullOrEmpty(m.AddressObject.Address))
                            {
                                customer.Address["address"] = m.AddressObject.Address;
                            }

                            if (!String.IsNullOrEmpty(m.AddressObject.Address2))
                            {
                                customer.Address["address2"] = m.AddressObject.Address2;
                            }

                            if (!String.IsNullOrEmpty(m.AddressObject.Postal_code))
                            {
                                customer.Address["postal_code"] = m.AddressObject.Postal_code;
                            }

                            if (!String.IsNullOrEmpty(m.AddressObject.City))
                            {
                                customer.Address["city"] = m.AddressObject.City;
                            }

                            if (m.AddressObject.delivery != null)
                            {
                                customer.Address["delivery"] = m.AddressObject.delivery;
                            }

                            if (!String.IsNullOrEmpty(m.AddressObject.Country_code))
                            {
                                customer.Address["country_code"] = m.AddressObject.Country_code;
                                // The country name is looked up by code with a bound parameter;
                                // when no row matches, an empty string is stored instead of null.
                                customer.Address["country"] =
                                    Connection.GetSQL<string>("SELECT TOP 1 Land FROM utool..Landkoder WHERE Landkode = @1", m.AddressObject.Country_code) ?? string.Empty;
                            }

                            if (m.AddressObject.mail != null)
                            {
                                customer.Address["mail"] = m.AddressObject.mail;
                            }

                            customer.SaveAddress();
                        }

                        //Phone
                        if (m.PhoneObject != null && !String.IsNullOrEmpty(m.PhoneObject.Phone))
                        {
                            // Phone, mobile and fax share the one Phone set, so it is cleared
                            // before each number; otherwise an id or type from the previous number
                            // would carry into the next save.
                            customer.Phone.Clear();

                            customer.Phone["phone"] = m.PhoneObject.Phone;
                            if (m.PhoneObject.id != null)
                            {
                                customer.Phone["id"] = m.PhoneObject.id;
                            }

                            if (m.PhoneObject.phonetype != null)
                            {
                                customer.Phone["phonetype"] = m.PhoneObject.phonetype;
                            }

                            if (m.PhoneObject.standard != null)
                            {
                                customer.Phone["standard"] = m.PhoneObject.standard;
                            }

                            if (m.PhoneObject.Status != null)
                            {
                                customer.Phone["status"] = m.PhoneObject.Status;
                            }

                            customer.SavePhone();
                        }

                        if (m.MobileObject != null && !String.IsNullOrEmpty(m.MobileObject.Phone))
                        {
                            // Cleared again so that the phone entry's fields do not mix into the
                            // mobile entry.
                            customer.Phone.Clear();
                            customer.Phone["phone"] = m.MobileObject.Phone;
                            if (m.MobileObject.id != null)
                            {
                                customer.Phone["id"] = m.MobileObject.id;
                            }

                            if (m.MobileObject.phonetype != null)
                            {
                                customer.Phone["phonetype"] = m.MobileObject.phonetype;
                            }

                            if (m.MobileObject.standard != null)
                            {
                                customer.Phone["standard"] = m.MobileObject.standard;
                            }

                            if (m.MobileObject.Status != null)
                            {
                                customer.Phone["status"] = m.MobileObject.Status;
                            }

                            customer.SavePhone();
                        }

                        if (m.FaxObject != null && !String.IsNullOrEmpty(m.FaxObject.Phone))
                        {
                            // Cleared so that the fax entry is saved without fields left over from
                            // the phone or mobile entry.
                            customer.Phone.Clear();
                            customer.Phone["phone"] = m.FaxObject.Phone;
                            if (m.FaxObject.id != null)
                            {
                                customer.Phone["id"] = m.FaxObject.id;
                            }

                            if (m.FaxObject.phonetype != null)
                            {
                                customer.Phone["phonetype"] = m.FaxObject.phonetype;
                            }

                            if (m.FaxObject.standard != null)
                            {
                                customer.Phone["standard"] = m.FaxObject.standard;
                            }

                            if (m.FaxObject.Status != null)
                            {
                                customer.Phone["status"] = m.FaxObject.Status;
                            }

                            customer.SavePhone();
                        }

                        //Epost
                        if (m.Email != null && !String.IsNullOrEmpty(m.Email.mailadr))
                        {
                            // The Mail set is filled only once, so it is not cleared first; a mail
                            // entry is saved only when an address is given.
                            customer.Mail["mailadr"] = m.Email.mailadr;
                            if (m.Email.id != null)
                            {
                                customer.Mail["id"] = m.Email.id;
                            }

                            if (m.Email.standard != null)
                            {
                                // standard is nullable here and is unwrapped before storing,
                                // unlike the other optional fields.
                                customer.Mail["standard"] = m.Email.standard.Value;
                            }

                            customer.SaveMail();
                        }

                        //kontaktperson
                        if (!mwwConfigWrapper.Setting.DisableSyncOfCustomerContactPerson && m.ContactObject != null && !String.IsNullOrEmpty(m.ContactObject.Name))
                        {
                            // This block runs only when contact sync is not disabled in the
                            // settings and the contact has a name.
                            customer.Contact["name"] = m.ContactObject.Name;
                            if (m.ContactObject.ID != null)
                            {
                                customer.Contact["id"] = m.ContactObject.ID;
                            }

                            if (m.ContactObject.standard != null)
                            {
                                customer.Contact["standard"] = m.ContactObject.standard;
                            }

                            if (!String.IsNullOrEmpty(m.ContactObject.Phone))
                            {
                                customer.Contact["phone"] = m.ContactObject.Phone;
                            }

                            if (!String.IsNullOrEmpty(m.ContactObject.PhoneMobil))
                            {
                                customer.Contact["phonemobil"] = m.ContactObject.PhoneMobil;
                            }

                            if (!String.IsNullOrEmpty(m.ContactObject.Email))
                            {
                                customer.Contact["email"] = m.ContactObject.Email;
                            }

                            customer.SaveContact();
                        }

                        // Records the link between the Uni account number and mwWId, with the
                        // downloaded-at time set; a result of zero or less rolls back everything
                        // saved so far.
                        if (rgHistLib.UpdateOrInsertRegistryHistoryItem(InternalID, (int)RegistryHistoryTypes.Customer, "1", String.Empty, UpdateRegistryHistoryOptions.SetDownloadedAt, mwId: mwWId) <= 0)
                        {
                            Error = $"Import feilet å lagre mapping for kundenr {m.Kontonr}. Avbryter import";
                            tr.rollbackTransaction();
                            return false;
                        }

                        // The patch runs before the commit; an exception from it that is not a
                        // UniCustomerException reaches the outer catch, which rolls back the Uni
                        // changes.
                        if (setExtIdToMWW)
                        {
                            client.PATCH($"Customers/{mwWId}",
                                new CustomerExtIdModel
                                {
                                    CustomerExtId = HelpFunctions.MakeExtId(InternalID, mwwConfigWrapper.MobileWorker_CompanyNumber),
                                    CustomerKey = InternalID
                                });
                        }
                    }
                    catch (Fennotor.Import.Data.UniV3.Customers.UniCustomerException e)
                    {
                        Error = e.Message;
                        tr.rollbackTransaction();
                        return false;
                    }
                }
                else
                {
                    // A payload that fails to deserialize here aborts the import, and its
                    // Import_Data id is named in the message.
                    Error = "Failed load XML to CustomerModel: Import_Data.ID " + DataID.ToString();
                    tr.rollbackTransaction();
                    return false;
                }
            }
            catch (Exception x)
            {
                // Stores the full exception text, including the stack, rather than only the
                // message as Validate does.
                Error = x.ToString();
                tr.rollbackTransaction();
                return false;
            }

            // Reached only after every save, the mapping write and any patch have finished without
            // failing.
            tr.commitTransaction();
            return true;
        }
    }
}
