/*
 * Imports one order whose XML in Data deserializes to OrderModel. An existing order is updated
 * through direct SQL; a new one is created through a UniOrder object. DoImport validates the data,
 * parses ExternalID as the remote order id and loads sync settings. It then resolves the local
 * order number from registry history or from an existing ordrenr in the XML, and picks a save
 * path. Each path runs its own ManageUSTransaction: it may save the linked order contract first,
 * then writes the mw_OrdreHead and t..Reporting_MW_Order rows and the Order mapping, and rolls
 * back on failure. Only the new-order path patches the remote order with its new number and name,
 * after the commit.
 */
using Fennotor.Import.Data;
using System;
using System.Collections.Generic;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Interop.UniV3.UserConnections.ConnectionExtensions;
using System.Data;
using Fennotor.Interop.UniV3.Extentions;
using Fennotor.Import.Data.UniV3.Orders;
using Fennotor.Import.MWW.Model;
using System.Text;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Interop.UniV3.Extensions;
using ADODB;
using ADO.NetWrapper;
using Fennotor.Import.Data.UniV3.OrderContracts;

using MobileWorker.Api.Client;
using MobileWorker.Api.Models;
using MWIntegrationClient;
namespace Fennotor.Import.MWW
{
    public class ImportOrderHandler : IImportOrderHandler, IImportHandler
    {
        /// <summary>
        /// Connection, Data and ExternalID must be set before DoImport. A preset InternalID marks
        /// the order as existing, and afterwards InternalID holds the local order number and Error
        /// any failure text.
        /// </summary>
        public IUniClientConnection Connection { get; set; }
        public DataTable ImportData { get; set; }
        public string InternalID { get; set; }
        public string ExternalID { get; set; }
        public string Data { get; set; }
        public string Error { get; set; }
        public int DataID { get; set; }
        public int Import_HandlerRef { get; set; }
        public int Import_SourceRef { get; set; }

        public ImportOrderHandler()
        {
        }

        public void ShowDetails()
        {
        }

        /// <summary>
        /// Fails when Data does not deserialize, or when kundenr is set but no c..DEBITOR account
        /// matches. The &amp;&amp; means the count query runs only for a non-null kundenr. An
        /// exception stores only its message.
        /// </summary>
        public bool Validate()
        {
            //Data is DEDICATED XML!!!
            bool result = true;
            StringBuilder sb = new StringBuilder();
            try
            {
                
                    OrderModel objOrderModel = Fennotor.Import.Data.StringsSerializationMethods.DeserializeFromString<OrderModel>(Data);
                if (objOrderModel != null)
                {
                    
                    if (objOrderModel.kundenr != null && Connection.GetSQL<int>($"select count(0) from c..DEBITOR where Kontonr = {objOrderModel.kundenr};") == 0)
                    {
                        sb.AppendLine($"Customer with ID: {objOrderModel.kundenr} not exist in Uni!");
                        result = false;
                    }           
                }
                else
                {
                    result = false;
                    sb.AppendLine("Could not load XML to object!");
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return false;
            }

            Error = sb.ToString();
            return result;
        }

        public bool DoImport()
        {
            // Validation failures return before any settings, client or transaction are created.
            if (Validate() == false)
                return false;
                
        //Get uni_mw ID 
            int mwId;
            // ExternalID must be the integer remote id; it keys the mapping lookup, the reporting
            // row and the PATCH.
            if (!int.TryParse(ExternalID, out mwId))
            {
                Error = $"FEIL: Klarte ikke å parse MwId {ExternalID} og kan derfor ikke mappe basert på denne verdien. Avbryter import for kunder.";
                return false;
            }
            var SyncSettings = new MobileWorkerSyncSettings(Connection);
            if (SyncSettings.Setting == null)
            {
                Error = SyncSettings.Error;
                return false;
            }
            // The client and history helper are built once here and passed into whichever save
            // path runs.
            MWIntegrationClient.MWClient client = new MWIntegrationClient.MWClient(SyncSettings.Setting.CompanyMwwGUID, SyncSettings.IntegrationCompanyId, SyncSettings.Setting.ApiKey);
            RegistryHistoryHelpLib objRHHL = new RegistryHistoryHelpLib(Connection, client, SyncSettings.Setting, SyncSettings.MobileWorker_CompanyNumber);

            //Do import
            Error = "";
            try
            {

                var objOrderModel = StringsSerializationMethods.DeserializeFromString<OrderModel>(Data);
                if (objOrderModel != null)
                {
                    var isNewOrder = false;
                    var successful = true;

                    // A numeric mapped id overrides any ordrenr from the XML; a non-numeric one
                    // leaves it unchanged.
                    var uniId = objRHHL.FindUniIdFromMwId(mwId);
                    if (!string.IsNullOrWhiteSpace(uniId))
                    {
                        int orderNr;
                        if (int.TryParse(uniId, out orderNr))
                        {
                            objOrderModel.ordrenr = orderNr;
                        }

                    }
                    else if (objOrderModel.ordrenr != null)
                    {
                        string sql;
                        // Without a mapping, an XML ordrenr is kept only if c..ORDRE already has
                        // it, otherwise it is cleared. Example: ordrenr 500 with no such order
                        // becomes null, and with no InternalID the order is created as new.
                        sql = $"\r\nSELECT Ordrenr AS it\r\nFROM c..ORDRE\r\nWHERE Ordrenr = {objOrderModel.ordrenr}\r\n";
   
                        var res = Connection.US.db.GetSql(sql, "it", 0);
                        objOrderModel.ordrenr = res > 0 ? objOrderModel.ordrenr : null;
                    }

                    // The order is new only when both ordrenr and InternalID are empty; otherwise
                    // it goes down the SQL update path.
                    if (objOrderModel.ordrenr == null && string.IsNullOrEmpty(InternalID))
                        isNewOrder = true;

                    if (!isNewOrder)
                        successful = SaveOrderViaSql(objOrderModel, SyncSettings, objRHHL, mwId);
                    else
                        successful = SaveNewOrderViaUniObject(objOrderModel, SyncSettings, client, objRHHL, mwId);

                 
                    // Each save path sets Error and handles its own rollback, so a failure only
                    // needs to be passed up.
                    if (!successful)
                        return false;
                }
                else
                {
                    Error = "Failed load XML to OrderModel: Import_Data.ID " + DataID.ToString();
                    return false;
                }
            }
            catch (Exception ex)
            {
                Error = ex.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Updates an existing order in its own transaction. The steps run in order: optional
        /// contract save, lock check, column update through ADONetWrapper, then mw_OrdreHead, the
        /// reporting row and the registry mapping. Any exception is caught, reported with the order
        /// number and rolled back, including the bare Exception thrown by SaveOrderContract.
        /// </summary>
        private bool SaveOrderViaSql(OrderModel objOrderModel, MobileWorkerSyncSettings SyncSettings, RegistryHistoryHelpLib objRHHL, int mwId)
        {
            int? orderContractNumber = null;
            var u = new Import.MWW.HelpClasses.ManageUSTransaction(Connection);
            u.beginTransaction();
            try
            {

                // A null ordrenr compares false, so InternalID keeps its preset value; 0 does the
                // same.
                if (objOrderModel.ordrenr > 0)
                {
                    InternalID = objOrderModel.ordrenr.ToString();
                }

                if (SyncSettings.Setting.ClientNotUseContractingModule == false)
                {
                    // SaveOrderContract returns OrderContractNumber even when it saved nothing,
                    // and that value fills dim1 below when the order has none.
                    orderContractNumber = SaveOrderContract(objOrderModel);
                }

                //if order to dim1 not set use order contract number from OrderContract module
                if (objOrderModel.dim1 == null || objOrderModel.dim1 <= 0 )
                    objOrderModel.dim1 = orderContractNumber;

                //Check order can view it with Uni objects
                var sql = $"select top 1 username + ' ' + cast(stamp as varchar(20)) as it from c..syncUser where register = 'ordre' and fkey={InternalID}";

                // A c..syncUser row for this order is treated as a lock held by that user, so the
                // import is rolled back and skipped. The "" default means no row was found.
                var userUsingOrder = Convert.ToString(Connection.US.db.GetSql(sql, "it", ""));
                if (!string.IsNullOrEmpty(userUsingOrder))
                {
                    Error = $"Order {InternalID} is locked by {userUsingOrder}. Import skipped!";
                    u.rollbackTransaction();
                    return false;
                }
                var ht = new Dictionary<string, object>();
                // The wrapper uses the ADODB connection underlying Connection.US.db.
                var adoNewWrapper = new ADONetWrapper((ADODB.Connection)Connection.US.db.Connection1);


                // finishedDate is always added, either as the DateTime2StringDMY string or as
                // null, which ADONetWrapper writes as NULL. So ht always has at least one entry
                // and a missing date clears the column.
                if (objOrderModel.finishedDate != null)
                {
                    ht.Add("finishedDate", HelpFunctions.DateTime2StringDMY((DateTime)objOrderModel.finishedDate));
                }
                else
                {
                    ht.Add("finishedDate", null);
                }


                // The remaining header fields are copied only when
                // EnableDownloadOrderNewAndUpdatesFromMW is on. Ids are taken only when positive
                // and text only when non-null; columns left out of ht keep their stored values.
                if (SyncSettings.Setting.EnableDownloadOrderNewAndUpdatesFromMW == true)
                {
                    if (objOrderModel.kundenr > 0)
                        ht.Add("kundenr", (int)objOrderModel.kundenr);

                    if (objOrderModel.Ordredato != null)
                        ht.Add("Ordredato", HelpFunctions.DateTime2StringDMY((DateTime)objOrderModel.Ordredato));

                    if (objOrderModel.deres_ref != null)
                        ht.Add("deres_ref", objOrderModel.deres_ref);

                    if (objOrderModel.vaar_ref != null)
                        ht.Add("vaar_ref", objOrderModel.vaar_ref);

                    if (objOrderModel.levering != null)
                        ht.Add("levering", objOrderModel.levering);

                    // A missing delivery date clears the column only when delivery dates are not
                    // synced from the MW tab; otherwise the stored date stays.
                    if (objOrderModel.leveringsdato != null)
                    {
                        ht.Add("leveringsdato", HelpFunctions.DateTime2StringDMY((DateTime)objOrderModel.leveringsdato));
                    }
                    else if (SyncSettings.Setting.SyncMWOrderDeliveryDateWithUOOrderMWTabDeliveryDate == false)
                    {
                        ht.Add("leveringsdato", null);
                    }


                    if (objOrderModel.kommentarer != null)
                        ht.Add("kommentarer", HelpFunctions.TruncateString(objOrderModel.kommentarer, 100));

                    if (objOrderModel.fritekst != null)
                        ht.Add("fritekst", objOrderModel.fritekst);

                    if (objOrderModel.Jobbeskrivelse != null)
                        ht.Add("jobbBeskrivelse", objOrderModel.Jobbeskrivelse);

                    if (objOrderModel.selgernr1 > 0)
                        ht.Add("selgernr1", (int)objOrderModel.selgernr1);

                    //Nr på prosjektet jobben gjelder',
                    if (objOrderModel.dim1 > 0)
                        ht.Add("dim1", (int)objOrderModel.dim1);

                    //Dim2: 'Nr på etasje/avdeling/fase pr prosjekt',
                    if (objOrderModel.dim2 != null)
                        ht.Add("dim2", (int)objOrderModel.dim2);

                    //Dim3: Nr på type entreprise/jobb pr prosjekt',
                    if (objOrderModel.dim3 != null)
                        ht.Add("dim3", (int)objOrderModel.dim3);

                    //Dim4:'Nr på rom/rompost pr prosjekt'
                    if (objOrderModel.dim4 != null)
                        ht.Add("dim4", (int)objOrderModel.dim4);
                }

                //Update order,  check if there data for update
                //update only if object is loaded from MW MWheader
                if (ht.Count > 0)
                {
                    // InternalID is passed as a string, so the OrdreNr key parameter is typed
                    // adVarChar. An update that touches 0 rows fails the import.
                    string tableName = "uni_" + Connection.ClientNo + "..ORDRE";
                    if (adoNewWrapper.Update(tableName, ht, "OrdreNr", InternalID) <= 0)
                    {
                        Error = "Failed save in c..ORDRE via SQL: " + Connection.US.db.m_error;
                        u.rollbackTransaction();
                        return false;
                    }
                }

                // int.Parse throws if InternalID is not numeric, and the catch below then rolls
                // back.
                if (SaveToMW_OrdreHead(objOrderModel, int.Parse(InternalID)) == false)
                {
                    u.rollbackTransaction();
                    return false;
                }

                //Save to mw reporting table
                if (SaveToMW_Reporting(objOrderModel, int.Parse(InternalID), mwId) == false)
                {
                    u.rollbackTransaction();
                    return false;
                }

                //Add to reference
                if (objRHHL.UpdateOrInsertRegistryHistoryItem(InternalID, (int)Fennotor.Sync.MWW.Global.Common.RegistryHistoryTypes.Order, "1", "", UpdateRegistryHistoryOptions.SetDownloadedAt, mwId) <= 0)
                {
                    Error = string.Format("Import feilet å lagre mapping for ordrenummer {0}. Avbryter import", objOrderModel.ordrenr);
                    u.rollbackTransaction();
                    return false;
                }

            }
            catch (Exception ex)
            {
                // GetValueOrDefault prints 0 when ordrenr is null.
                Error =
                "Ordrenr " + objOrderModel.ordrenr.GetValueOrDefault() + " klarte ikke å importeres. \n" + ex;
                u.rollbackTransaction();
                return false;
            }
            u.commitTransaction();
            return true;
        }

        /// <summary>
        /// Upserts the row keyed by MobileWorkerId = mwId with the local order number and
        /// WorkStatusMW, adding ResponsibleEmpNo only when a supervisor is set. Success means
        /// UpdateOrInsert returned more than 0.
        /// </summary>
        private bool SaveToMW_Reporting(OrderModel objOrderModel, int ordrenr, int mwId)
        {
            var dict = new Dictionary<string, object> {
                {"UniOrderNo", ordrenr},
                {"Status", objOrderModel.WorkStatusMW }
            };

            //Sync resposible
            if (objOrderModel.SupervisorId != null)
            {
                dict.Add("ResponsibleEmpNo", objOrderModel.SupervisorId);
            }

            return Connection.UpdateOrInsert("t..Reporting_MW_Order", "MobileWorkerId", mwId, dict) > 0;
        }

        /// <summary>
        /// Creates a new order through UniOrder and then writes, in the same transaction, what Save
        /// does not: status via SQL, the t..OrderLink row and its name, mw_OrdreHead, the reporting
        /// row and the mapping. Existing orders are rejected. After the commit, the remote order is
        /// patched with the new number and name.
        /// </summary>
        private bool SaveNewOrderViaUniObject(OrderModel objOrderModel, MobileWorkerSyncSettings SyncSettings, MWIntegrationClient.MWClient client, RegistryHistoryHelpLib objRHHL, int mwId)
        {
            bool boolResult;
            bool isNewOrder = true;
            int? orderContractNumber = null;
            // Captured before saving and written afterwards by a direct UPDATE of c..ORDRE; a null
            // status becomes 0.
            int status = objOrderModel.status ?? 0;

            var u = new Import.MWW.HelpClasses.ManageUSTransaction(Connection);
            u.beginTransaction();
            if (SyncSettings.Setting.ClientNotUseContractingModule == false)
            {
                try
                {
                    // SaveOrderContract sets Error before throwing, so that message is what the
                    // caller sees after this rollback.
                    orderContractNumber = SaveOrderContract(objOrderModel);
                }
                catch (Exception)
                {
                    u.rollbackTransaction();
                    return false;
                }
            }

            //if order to dim1 not set use order contract number from OrderContract module
            if (objOrderModel.dim1 == null || objOrderModel.dim1 <= 0 )
                objOrderModel.dim1 = orderContractNumber;

            var uniOrder = new UniOrder(Connection);
            uniOrder.IsOrderDelivery = false;

            //Add Ordne r header data ----------  -----------------------
            if (objOrderModel.ordrenr != null)
            {
                // Either an ordrenr or a preset InternalID marks the order as existing, which is
                // rejected below. DoImport calls this only when both are empty.
                uniOrder.Header["ordrenr"] = objOrderModel.ordrenr;
                InternalID = objOrderModel.ordrenr.ToString();
                isNewOrder = false;
            }
            else if (InternalID != null && InternalID != "")
            {
                uniOrder.Header["ordrenr"] = InternalID;
                isNewOrder = false;
            }
                                   
            if (isNewOrder == false)
            {
                Error = "Existing order will be not saved via uni object!";
                u.rollbackTransaction();
                return false;
            }

            if (objOrderModel.kundenr != null)
            {
                uniOrder.Header["kundenr"] = (int)objOrderModel.kundenr;

            }

            if (objOrderModel.Ordredato != null)
            {
                uniOrder.Header["Ordredato"] = HelpFunctions.DateTime2StringDMY((DateTime)objOrderModel.Ordredato);
            }

            if (objOrderModel.deres_ref != null)
            {
                uniOrder.Header["deres_ref"] = objOrderModel.deres_ref;
            }

            if (objOrderModel.vaar_ref != null)
            {
                uniOrder.Header["vaar_ref"] = objOrderModel.vaar_ref;
            }

            if (objOrderModel.levering != null)
            {
                uniOrder.Header["levering"] = objOrderModel.levering;
            }

            if (objOrderModel.leveringsdato != null)
            {
                uniOrder.Header["leveringsdato"] = HelpFunctions.DateTime2StringDMY((DateTime)objOrderModel.leveringsdato);
            }
            else if (SyncSettings.Setting.SyncMWOrderDeliveryDateWithUOOrderMWTabDeliveryDate == false)
            {
                // Unless delivery dates sync from the MW tab, a missing date is set to an empty
                // string.
                uniOrder.Header["leveringsdato"] = "";
            }

            if (objOrderModel.kommentarer != null)
            {
                uniOrder.Header["kommentarer"] = HelpFunctions.TruncateString(objOrderModel.kommentarer, 100);

            }

            if (objOrderModel.fritekst != null)
            {
                uniOrder.Header["fritekst"] = objOrderModel.fritekst;
            }

            if (objOrderModel.Jobbeskrivelse != null)
            {
                uniOrder.Header["jobbBeskrivelse"] = objOrderModel.Jobbeskrivelse;
            }

            // Unlike the SQL update path, selgernr1 and dim1 are copied whenever non-null,
            // including zero or negative values.
            if (objOrderModel.selgernr1 != null)
            {
                //Selger nr1',
                uniOrder.Header["selgernr1"] = (int)objOrderModel.selgernr1;
            }

            if (objOrderModel.status != null)
            {
                //status er deprecated bruk MWTab_OrderConfirmation'
                uniOrder.Header["status"] = (int)objOrderModel.status;
            }

            if (objOrderModel.dim1 != null)
            {
                //Nr på prosjektet jobben gjelder',
                uniOrder.Header["dim1"] = (int)objOrderModel.dim1;
            }

            if (objOrderModel.dim2 != null)
            {
                //Dim2: 'Nr på etasje/avdeling/fase pr prosjekt',
                uniOrder.Header["dim2"] = (int)objOrderModel.dim2;
            }

            //Dim3: 'Nr på type entreprise/jobb pr prosjekt',
            if (objOrderModel.dim3 != null)
                uniOrder.Header["dim3"] = (int)objOrderModel.dim3;

            //Dim4:'Nr på rom/rompost pr prosjekt'
            if (objOrderModel.dim4 != null)
                uniOrder.Header["dim4"] = (int)objOrderModel.dim4;

            if (objOrderModel.finishedDate != null)
            {
                uniOrder.Header["finishedDate"] = HelpFunctions.DateTime2StringDMY((DateTime)objOrderModel.finishedDate);
            }
            else
            {
                uniOrder.Header["finishedDate"] = "";
            }

            // Price collection, discount agreement and totals are written only here; the SQL
            // update path never sets them.
            if (objOrderModel.ms_pricecollectionref != null)
                uniOrder.Header["ms_pricecollectionref"] = objOrderModel.ms_pricecollectionref;

            if (objOrderModel.Rabattavtalenr != null)
                uniOrder.Header["rabattavtalenr"] = objOrderModel.Rabattavtalenr;

            if (objOrderModel.totalsum != null)
                uniOrder.Header["totalsum"] = objOrderModel.totalsum;

            if (objOrderModel.mvagrunnlag != null)
                uniOrder.Header["mvagrunnlag"] = objOrderModel.mvagrunnlag;

            if (objOrderModel.moms != null)
                uniOrder.Header["moms"] = objOrderModel.moms;

            if (objOrderModel.nettosum != null)
                uniOrder.Header["nettosum"] = objOrderModel.nettosum;

            if (objOrderModel.valutasum != null)
                uniOrder.Header["valutasum"] = objOrderModel.valutasum;

            //---------------------------------------------------------

            switch (SyncSettings.Setting.OrderNumberStyle)
            {
                // Standard installs NullOrderNumberProvider, Contracting keeps UniOrder's default
                // provider, and any other value throws to DoImport's catch.
                case Fennotor.Sync.MWW.Global.Enum.OrderNumberStyle.Standard:
                    {
                        uniOrder.OrderNumberProvider = new Fennotor.Import.Data.UniV3.Orders.OrderNumberProviders.NullOrderNumberProvider();
                        break;
                    }

                case Fennotor.Sync.MWW.Global.Enum.OrderNumberStyle.Contracting:
                    {
                        break;
                    }

                default:
                    {
                        throw new Exception("Invalid OrderNumberStyle. This is a programmer error.");
                    }
            }

            try
            {
                // Save can throw or return false with m_error, and both roll back.
                boolResult = uniOrder.Save();
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                u.rollbackTransaction();
                return false;
            }

            //if save fail return error exception
            if (boolResult == false)
            {
                Error = uniOrder.m_error;
                u.rollbackTransaction();
                return false;
            }

            //Set internal ID with saved order number
            InternalID = uniOrder.OrderNumber.ToString();

            //Determine order Status
            if (Connection.US.db.Execute($"update c..ORDRE set Status={status} where Ordrenr={InternalID}") != true)
            {
                Error = "Failed save in c..ORDRE Status: " + Connection.US.db.m_error;
                u.rollbackTransaction();
                return false;
            }

            
            //Add InternalID to OrderLink
            var sql = " Declare @ID int, @OrdreNr int, @MS_PriceCollectionRef int ";
            // The batch reuses this order's t..OrderLink row or inserts one with ID max(ID)+1 (1
            // when the table is empty). It then sets OrderRef and copies MS_PriceCollectionRef
            // from the just-saved c..Ordre row.
            sql += " set @OrdreNr = " + InternalID + " ";
            sql += " set @MS_PriceCollectionRef = (Select top 1 MS_PriceCollectionRef from c..Ordre where Ordrenr =  @OrdreNr) ";
            sql += " set @ID = isnull((select top 1 ID from t..OrderLink where OrderRef = @OrdreNr),0) ";
            sql += " if @ID = 0 ";
            sql += " begin ";
            sql += "   set @ID = isnull((select max(ID) from t..OrderLink),0) + 1 ";
            sql += "   insert into t..OrderLink (ID) values (@ID) ";
            sql += " end ";
            sql += " update t..OrderLink set ID = @ID ";
            sql += " ,OrderRef = @OrdreNr ";
            sql += " ,MS_PriceCollectionRef = @MS_PriceCollectionRef ";
            sql += " where ID = @ID ";

            if (Connection.US.db.Execute(sql) != true)
            {
                Error = "Failed save in t..OrderLink SQL: " + Connection.US.db.m_error;
                u.rollbackTransaction();
                return false;
            }

            // OrderName is set in a separate parameterised update from kommentarer, cut to 254
            // characters and passed through RemoveSQLNotCompatableSymbols. It matches on OrderRef,
            // so 0 rows fails the import.
            var orderLinkWrapper = new ADONetWrapper((ADODB.Connection)Connection.US.db.Connection1);
            var orderLinkValues = new Dictionary<string, object>
            {
                { "OrderName", HelpFunctions.RemoveSQLNotCompatableSymbols(HelpFunctions.TruncateString(objOrderModel.kommentarer ?? "", 254)) }
            };
            if (orderLinkWrapper.Update($"unit_{Connection.ClientNo}..OrderLink", orderLinkValues, "OrderRef", InternalID) <= 0)
            {
                Error = "Failed save in t..OrderLink SQL: " + Connection.US.db.m_error;
                u.rollbackTransaction();
                return false;
            }

            //Save in MW order head
            if (SaveToMW_OrdreHead(objOrderModel, uniOrder.OrderNumber, true) == false)
            {
                u.rollbackTransaction();
                return false;
            }

            // The reporting row uses the number assigned by Save rather than anything from the
            // XML.
            if (SaveToMW_Reporting(objOrderModel, uniOrder.OrderNumber, mwId) == false)
            {
                u.rollbackTransaction();
                return false;
            }

            //Add InternalID as refrense
            if (objRHHL.UpdateOrInsertRegistryHistoryItem(InternalID, (int)Fennotor.Sync.MWW.Global.Common.RegistryHistoryTypes.Order, "1", "", UpdateRegistryHistoryOptions.SetDownloadedAt, mwId) <= 0)
            {
                Error = string.Format("Import feilet å lagre mapping for ordrenummer {0}. Avbryter import", objOrderModel.ordrenr);
                u.rollbackTransaction();
                return false;
            }

            // The commit comes before the PATCH, so a PATCH that throws leaves the local order
            // saved, and DoImport's catch then returns false.
            u.commitTransaction();
            if (isNewOrder)
            {
                // NormalizeOrderName reads InternalID, so it must run after the saved number is
                // stored there.
                var newName = NormalizeOrderName(objOrderModel, SyncSettings);
                client.PATCH($"Orders/{mwId}", new OrderExt
                {
                    OrderExtId = HelpFunctions.MakeExtId(InternalID, SyncSettings.MobileWorker_CompanyNumber),
                    Name = newName,
                    OrderKey = InternalID
                });
            }


            return true;
        }

        /// <summary>
        /// The five base fields are always added, so null values are written as NULL on update and
        /// left out on insert. Each Is...Set flag is added only when its field has content, and
        /// budget and threshold only when they have values. A new order also gets Ordrenr, Export
        /// and Exported of -1 and SyncDate, and its row is updated if present or inserted
        /// otherwise. An existing order is only updated, so a missing row gives 0 and fails.
        /// </summary>
        private bool SaveToMW_OrdreHead(OrderModel order, int orderNr, bool isNew = false)
        {
            var adoWrapper = new ADONetWrapper((ADODB.Connection)Connection.US.db.Connection1);
            var ht = new Dictionary<string, object>();
            var tableName = $"unit_{Connection.ClientNo}..mw_OrdreHead";

            ht.Add("SupervisorId", order.SupervisorId);
            ht.Add("Name", HelpFunctions.TruncateString(order.MWTabOrderName, 100));
            ht.Add("Description", order.MWTabDescription);
            ht.Add("Location", order.MWTabLocation);
            ht.Add("DeliveryDate", order.MWTabDeliveryDate);

            if (!string.IsNullOrEmpty(order.MWTabOrderName)) ht.Add("IsNameSet", 1);
            if (!string.IsNullOrEmpty(order.MWTabDescription)) ht.Add("IsDescriptionSet", 1);
            if (!string.IsNullOrEmpty(order.MWTabLocation)) ht.Add("IsLocationSet", 1);
            if (order.MWTabDeliveryDate != null) ht.Add("IsDeliveryDateSet", 1);

            if (order.MWTabHourBudget.HasValue)
                ht.Add("HourBudget", order.MWTabHourBudget);
            if (order.MWTabNotificationThreshold.HasValue)
                ht.Add("NotificationThreshold", order.MWTabNotificationThreshold);

            int result = 0;
            if (isNew)
            {
                ht.Add("Ordrenr", orderNr);
                ht.Add("Export", -1);
                ht.Add("Exported", -1);
                ht.Add("SyncDate", DateTime.Now);


                string sql = $"SELECT COUNT(0) FROM t..mw_OrdreHead WHERE Ordrenr = {orderNr}";
                // GetSQL<int?> may yield null, and null > 0 is false, so that case inserts.
                if (Connection.GetSQL<int?>(sql) > 0)
                {
                    result = adoWrapper.Update(tableName, ht, "OrdreNr", orderNr);
                }
                else
                {
                    result = adoWrapper.Insert(tableName, ht);
                }
            }
            else
            {
                result = adoWrapper.Update(tableName, ht, "OrdreNr", orderNr);
            }

            if (result <= 0)
            {
                Error = $"Failed save in c..mw_OrdreHead via SQL for order {orderNr}: " + Connection.US.db.m_error;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Example: InternalID 1500 and name Pump with AddOrderNumberToOrderName on give "1500
        /// Pump" when ProjectOrderNumLocation is "2", and "Pump (1500)" otherwise.
        /// </summary>
        private string NormalizeOrderName(OrderModel order, MobileWorkerSyncSettings settings)
        {
            // If is Settings.Setting.SyncMWOrderNameWithUOOrderMWTabOrderName then use OrderModel.MWTabOrderName ELSE use OrderModel.Kommentarer
            string newName = "";
            if (settings.Setting.SyncMWOrderNameWithUOOrderMWTabOrderName)
                newName = HelpFunctions.TruncateString(order.MWTabOrderName, 100);
            else
                newName = HelpFunctions.TruncateString(order.kommentarer, 100);

            // If AddOrderNumberToOrderName then add InternalId to order name
            // if (2) InternalId is set as the first word in OrderName
            // else InternalId is set as the last word in OrderName and in brackets

            if (settings.Setting.AddOrderNumberToOrderName)
            {
                if (settings.Setting.ProjectOrderNumLocation == "2")
                {
                    newName = InternalID + " " + newName;
                }
                else
                {
                    newName = newName + " (" + InternalID + ")";
                }
            }
            return newName;
        }

        /// <summary>
        /// Saves only the finish date of the contract whose id is dim1, and only when dim1 is
        /// positive and ProjectFinishDate is set. A failed save sets Error and throws a bare
        /// Exception so the callers roll back. In every case that does not throw it returns
        /// OrderContractNumber, even when nothing was saved.
        /// </summary>
        private int SaveOrderContract(OrderModel objOrderModel)
        {
            var uniOrderContract = new UniOrderContract(Connection);
            if (objOrderModel.dim1 > 0)
            {
                if (objOrderModel.ProjectFinishDate != null)
                {
                    uniOrderContract.Header["id"] = objOrderModel.dim1;
                    uniOrderContract.Header["finishdate"] = objOrderModel.ProjectFinishDate;

                    //save new order contact or alter
                    if (uniOrderContract.Save() == false)
                    {
                        Error = uniOrderContract.m_error;
                        throw new Exception();
                    }
                }
            }

            return uniOrderContract.OrderContractNumber;
        }
    }
}
