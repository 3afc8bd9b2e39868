/*
 * Imports a cost center group, supplied as a serialized dimension model in Data, as a row in the
 * client's Dimensjon table. It then records a mapping in registry history and, for new rows,
 * writes an external ID back to the remote cost center group. DoImport calls Validate first, and
 * each method deserializes Data on its own. DoImport does its writes between beginTransaction and
 * commitTransaction and rolls back on each failure after the transaction object exists. It reports
 * results only through its return value, Error and InternalID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using Fennotor.Import.Data;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.History;

using MWIntegrationClient;


namespace Fennotor.Import.MWW
{
    public class ImportCostCenterGroupAsDimensionHandler : IImportCostCenterGroupAsDimensionHandler
    {
        public IUniClientConnection Connection { get; set; }
        public DataTable ImportData { get; set; }
        /// <summary>
        /// Set by DoImport to the Dimensjon row ID before the history and PATCH steps, so it keeps
        /// that value even when a later step fails.
        /// </summary>
        public string InternalID { get; set; }
        /// <summary>
        /// Must parse as an int; that number is the remote cost center group id used in the history
        /// entry and the PATCH path.
        /// </summary>
        public string ExternalID { get; set; }
        /// <summary>
        /// Serialized DimensionModel text read by both Validate and DoImport.
        /// </summary>
        public string Data { get; set; }
        public string Error { get; set; }
        public int DataID { get; set; }
        public int Import_HandlerRef { get; set; }
        public int Import_SourceRef { get; set; }

        public ImportCostCenterGroupAsDimensionHandler() { }

        /// <summary>
        /// Allows to your handler to bring any customized detail window with extra information about
        /// the import item.
        /// </summary>
        public void ShowDetails()
        {
        }

        /// <summary>
        /// In charge to perform the requested validations previous to the write step
        /// </summary>
        /// <returns>true if the item is ready to be imported to its final destination</returns>
        public bool Validate()
        {
            bool isValid;
            System.Text.StringBuilder _sbErrors = new System.Text.StringBuilder();

            isValid = true;
            try
            {
                Fennotor.Import.MWW.Model.DimensionModel _DimensionModel = StringsSerializationMethods.DeserializeFromString<Fennotor.Import.MWW.Model.DimensionModel>(Data);


                // A null result means the text did not deserialize, which is reported as a
                // validation error instead of an exception.
                if (_DimensionModel != null)
                {
                    //kontroll Dimensjonstype
                    if (Connection.GetSQL<int>($"select count(0) from y..Dimensjonstype where ID = {_DimensionModel.DimensionTypeId};") == 0)
                    {
                        _sbErrors.AppendLine($"Dimension type with ID: {_DimensionModel.DimensionTypeId} not exist in Uni!");
                        isValid = false;
                    }

                }
                else { isValid = false; _sbErrors.AppendLine("Could not load XML to object!"); }

            }
            catch (Exception x)
            {
                // An exception replaces any collected messages with just its Message.
                Error = x.Message;
                return false;
            }
            // When every check passed, the builder is empty, so Error is set to an empty string.
            Error = _sbErrors.ToString();
            return isValid;
        }

        /// <summary>
        /// In charge to perform the import into the target destination
        /// </summary>
        /// <returns>true if the process ends successfully</returns>
        public bool DoImport()
        {
            if (!Validate()) { return false; }

            int DimensionId;
            int DimensionTypeID;
            int UniDimCode;
            int MwId;
            // The id is parsed before any settings or database work, so a bad ExternalID fails
            // without side effects.
            if (!int.TryParse(ExternalID, out MwId))
            {
                Error = "FEIL: Klarte ikke å parse MwId " + ExternalID +
                    " og kan derfor ikke mappe basert på denne verdien. Avbryter import for kostsenter.";
                return false;
            }

            Fennotor.Import.MWW.HelpClasses.ManageUSTransaction trans = new Fennotor.Import.MWW.HelpClasses.ManageUSTransaction(Connection);
            var settingHandler = new MobileWorkerSyncSettings(Connection);


            // Without settings there are no credentials for the integration client, so the
            // handler's error is passed through.
            if (settingHandler.Setting == null)
            {
                Error = settingHandler.Error;
                return false;
            }

            var integrationClient = new MWIntegrationClient.MWClient(
                settingHandler.Setting.CompanyMwwGUID,
                settingHandler.IntegrationCompanyId,
                settingHandler.Setting.ApiKey);


            // Clears whatever Validate left in Error before the write steps start.
            Error = "";


            try
            {
                var _DimensionModel = StringsSerializationMethods.DeserializeFromString<Fennotor.Import.MWW.Model.DimensionModel>(Data);

                if (_DimensionModel != null)
                {
                    ADODB.Connection usConnection = Connection.US.db.Connection1;
                    ADO.NetWrapper.ADONetWrapper db = new ADO.NetWrapper.ADONetWrapper(usConnection);

                    Dictionary<string, object> valueSet = new Dictionary<string, object>();

                    string tableName = $"uni_{Connection.ClientNo}_{Connection.ClientYear}..Dimensjon";

                    trans.beginTransaction();
                    // A model without DimensionId is a new dimension; otherwise DimensionId names
                    // an existing row by its DimTall code.
                    bool isInsert = !_DimensionModel.DimensionId.HasValue;

                    DimensionTypeID = _DimensionModel.DimensionTypeId;
                    valueSet.Add("Navn", _DimensionModel.Name);
                    if (_DimensionModel.IsActive.HasValue)
                        valueSet.Add("Ended", (_DimensionModel.IsActive.Value ? 0 : -1));


                    if (isInsert)
                    {
                        // The new row ID is one past the current maximum, for example a max of 41
                        // gives 42, and an empty table gives 1.
                        DimensionId = Connection.US.db.GetSql("select (isnull((select max(ID) from y..Dimensjon),0) + 1) as it", "it", 0);
                        // DimTall is numbered separately per dimension type, so if type 3 has a
                        // max DimTall of 7, the new code is 8.
                        UniDimCode = Connection.US.db.GetSql($"select (isnull((select max(DimTall) from y..Dimensjon where DimType = {DimensionTypeID}),0) + 1) as it", "it", 0);

                        valueSet.Add("DimTall", UniDimCode);
                        valueSet.Add("DimType", DimensionTypeID);
                        valueSet.Add("ID", DimensionId);

                        if (db.Insert(tableName, valueSet) <= 0)
                        {
                            Error = "Failed save in y..Dimensjon via SQL: " + Connection.US.db.m_error;
                            trans.rollbackTransaction();
                            return false;
                        }
                    }
                    else
                    {
                        // The incoming DimensionId is matched against DimTall within the type, and
                        // the row's ID found this way keys the update.
                        DimensionId = Connection.US.db.GetSql($"select ID as it from y..Dimensjon where DimTall = {_DimensionModel.DimensionId} and DimType = {DimensionTypeID} ", "it", 0);
                        UniDimCode = _DimensionModel.DimensionId.Value;

                        if (db.Update(tableName, valueSet, "ID", DimensionId) <= 0)
                        {
                            Error = "Failed save in y..Dimensjon via SQL: " + Connection.US.db.m_error;
                            trans.rollbackTransaction();
                            return false;
                        }
                    }



                    InternalID = DimensionId.ToString();

                    //opprett/update history
                    var lib = new Fennotor.Sync.MWW.History.RegistryHistoryHelpLib(Connection, integrationClient, settingHandler.Setting, settingHandler.MobileWorker_CompanyNumber);
                    // History is keyed by the DimTall code and dimension type and linked to the
                    // remote id MwId, so later runs can map between the two.
                    int _ret = lib.UpdateOrInsertRegistryHistoryItem2(UniDimCode.ToString(), DimensionTypeID.ToString(), (int)Fennotor.Sync.MWW.Global.Common.RegistryHistoryTypes.CostCenterGroupAsDimension, "1", "",
                        Fennotor.Sync.MWW.History.UpdateRegistryHistoryOptions.SetDownloadedAt, MwId, null);

                    if (_ret <= 0)
                    {
                        Error = "Import feilet å lagre mapping for Notat med MWId " + ExternalID + ". Avbryter import";
                        trans.rollbackTransaction();
                        return false;
                    }

                    if (isInsert)
                    {

                        // The external id is built from the new DimTall code and company number;
                        // only inserts send it, since an update already arrived with a code.
                        string extId = Fennotor.Sync.MWW.Helpers.HelpFunctions.MakeExtId(UniDimCode, settingHandler.MobileWorker_CompanyNumber);

                        var res = integrationClient.PATCH(
                                $"CostCenterGroups/{MwId}",
                                new CostCenterGroupExtIdDTO { CostCenterGroupExtId = extId }
                        );

                        // A failed PATCH rolls back the local insert and history entry, so neither
                        // side keeps a half-made mapping.
                        if (!res.Success)
                        {

                            Error = "Failed set idext to mobile worker cost center group: " + ExternalID + " " + res.Message;
                            trans.rollbackTransaction();

                            return false;
                        }
                    }



                }
                else { Error = "Failed load XML to Dimension model: Import_Data.ID " + this.DataID.ToString(); trans.rollbackTransaction(); return false; }
            }
            catch (Exception x)
            {
                // Here the full exception text is kept, unlike Validate, which stores only the
                // message.
                Error = x.ToString();
                trans.rollbackTransaction();
                return false;
            }

            trans.commitTransaction();
            return true;
        }

        /// <summary>
        /// Request body for the PATCH; it carries only the external id field.
        /// </summary>
        private class CostCenterGroupExtIdDTO
        {
            public string CostCenterGroupExtId { get; set; }
        }
    }
}
