/*
 * Imports one dimension, carried in Data as a serialized DimensionModel, into a client's Dimensjon
 * table and links it to a Mobile Worker tag. DoImport first runs Validate, which checks that Data
 * deserializes and that its dimension type exists. It then parses ExternalID as the tag id and
 * loads sync settings. Inside one transaction it inserts or updates the row, saves a registry
 * history mapping and, for new rows, patches the tag's external id. Every failure sets Error and
 * returns false; success commits and leaves the row ID in InternalID.
 */
using ADO.NetWrapper;
using MWIntegrationClient;
using Fennotor.Import.Data;
using Fennotor.Import.MWW.HelpClasses;
using Fennotor.Import.MWW.Model;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.Global.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Fennotor.Import.MWW
{
    public class ImportDimensionHandler : IImportDimensionHandler, IImportHandler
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

        #region Constructors

        public ImportDimensionHandler()
        {

        }
        #endregion

        #region public methods

        public void ShowDetails()
        {

        }

        public bool Validate()
        {
            bool ret;
            StringBuilder sb = new StringBuilder();
            ret = true;
            try
            {
                DimensionModel dm = StringsSerializationMethods.DeserializeFromString<DimensionModel>(Data);
                if (dm != null)
                {
                    // A count of zero means no Dimensjonstype row has the model's type ID, so
                    // validation fails with a message instead of an exception.
                    if (Connection.GetSQL<int>($"select count(0) from y..Dimensjonstype where ID = {dm.DimensionTypeId};") == 0)
                    {
                        sb.AppendLine($"Dimension type with ID: {dm.DimensionTypeId} not exist in Uni!");
                        ret = false;
                    }
                }
                else
                {
                    ret = false;
                    sb.AppendLine("Could not load XML to object!");
                }
            }
            catch (Exception ex)
            {
                // An exception replaces Error with just its message, dropping any text already
                // gathered in sb.
                Error = ex.Message;
                return false;
            }
            // When every check passes, Error ends up as an empty string.
            Error = sb.ToString();
            return ret;
        }

        public bool DoImport()
        {
            //fetch data and apply import to Uni
            if (Validate() == false)
                return false;

            int dimensionId, dimType, dimTall, mwId, resultInsert, resultInsertReg;
            // The parsed tag id is used both for the history mapping and in the PATCH path further
            // down.
            if (!int.TryParse(ExternalID, out mwId))
            {
                Error = $"FEIL: Klarte ikke å parse MwId {ExternalID} og kan derfor ikke mappe basert på denne verdien. Avbryter import for tags.";
                return false;
            }

            ManageUSTransaction manageTransaction = new ManageUSTransaction(Connection);

            //get integration api key from connection:
            var mwws = new MobileWorkerSyncSettings(Connection);
            // A null Setting means the settings could not be loaded, and mwws.Error carries the
            // reason.
            if (mwws.Setting == null)
            {
                Error = mwws.Error;
                return false;
            }

            var integrationClient = new MWClient(mwws.Setting.CompanyMwwGUID, mwws.IntegrationCompanyId, mwws.Setting.ApiKey);

            Error = "";
            try
            {
                // Data is deserialized again here, separately from the copy checked in Validate.
                DimensionModel importData = StringsSerializationMethods.DeserializeFromString<DimensionModel>(Data);
                if (importData != null)
                {
                    ADONetWrapper dbw = new ADONetWrapper(Connection.US.db.Connection1);

                    Dictionary<string, object> columns = new Dictionary<string, object>();
                    // The table name is built from the connection, e.g. ClientNo 5 and ClientYear
                    // 7 give uni_5_7..Dimensjon.
                    string table = $"uni_{Connection.ClientNo}_{Connection.ClientYear}..Dimensjon";

                    manageTransaction.beginTransaction();

                    // DimensionId holds a DimTall value, not the row ID, as the lookup in the
                    // update branch shows; null selects the insert path.
                    bool isNewDim = importData.DimensionId == null; // use uni dimension ID if exist, else not exist so crate one

                    dimType = importData.DimensionTypeId;

                    columns.Add("Navn", importData.Name);

                    //Active and Ended column not in sequence so re-map here:
                    if (importData.IsActive != null)
                        columns.Add("Ended", (bool)importData.IsActive ? 0 : -1);

                    if (isNewDim)
                    {
                        //Get an ID from Dimensjon
                        dimensionId = Connection.US.db.GetSql("select (isnull((select max(ID) from y..Dimensjon),0) + 1) as it", "it", 0);
                        // DimTall is numbered per type; if type 3 has a maximum DimTall of 14, the
                        // new row gets 15.
                        dimTall = Connection.US.db.GetSql($"select (isnull((select max(DimTall) from y..Dimensjon where DimType = {dimType}),0) + 1) as it", "it", 0);
                        columns.Add("DimTall", dimTall);
                        columns.Add("DimType", dimType);
                        columns.Add("ID", dimensionId);

                        resultInsert = dbw.Insert(table, columns);

                        // An affected-row result of zero or less counts as failure and undoes the
                        // transaction.
                        if (resultInsert <= 0)
                        {
                            Error = "Failed save in y..Dimensjon via SQL: " + Connection.US.db.m_error;
                            manageTransaction.rollbackTransaction();
                            return false;
                        }
                    }
                    else
                    {
                        //Get skeid ID
                        dimensionId = Connection.US.db.GetSql($"select ID as it from y..Dimensjon where DimTall = {importData.DimensionId} and DimType = {dimType} ", "it", 0);
                        dimTall = (int)importData.DimensionId;
                        // Only the collected columns are written (Navn and optionally Ended), so
                        // DimTall and DimType of an existing row stay unchanged.
                        resultInsert = dbw.Update(table, columns, "ID", dimensionId);

                        if (resultInsert <= 0)
                        {
                            Error = "Failed save in y..Dimensjon via SQL: " + Connection.US.db.m_error;
                            manageTransaction.rollbackTransaction();
                            return false;
                        }
                    }

                    //Set this to internal ID
                    InternalID = dimensionId.ToString();

                    RegistryHistoryHelpLib historyLib = new RegistryHistoryHelpLib(Connection, integrationClient, mwws.Setting, mwws.MobileWorker_CompanyNumber);
                    // The mapping is keyed by DimTall and DimType rather than the row ID, tied to
                    // tag id mwId and marked with SetDownloadedAt.
                    resultInsertReg = historyLib.UpdateOrInsertRegistryHistoryItem2(
                          dimTall.ToString(),
                          dimType.ToString(),
                          (int)RegistryHistoryTypes.Dimension,
                          "1",
                          "",
                          UpdateRegistryHistoryOptions.SetDownloadedAt,
                          mwId,
                          null);

                    if (resultInsertReg <= 0)
                    {
                        Error = $"Import feilet å lagre mapping for kundenr {ExternalID}. Avbryter import";
                        //RollBack
                        manageTransaction.rollbackTransaction();
                        return false;
                    }

                    //Must update dimension ext id if it's new Dimension
                    if (isNewDim)
                    {
                        //create mw ext id for tag
                        string dimExtId = $"dimtype{importData.DimensionTypeId}dim{dimTall}";
                        dimExtId = Fennotor.Sync.MWW.Helpers.HelpFunctions.MakeExtId(dimExtId, mwws.MobileWorker_CompanyNumber);


                        // This remote call runs inside the open database transaction. A failure
                        // rolls back the local rows, but a successful PATCH is not undone if the
                        // commit later fails.
                        ExecuteResult<object> setDim = integrationClient.PATCH($"Tags/{mwId}", new TagExtIdDTO { TagExtId = dimExtId });

                        if(!setDim.Success)
                        {
                            Error = $"Failed set idext to mobile worker tag: {ExternalID} {setDim.Message}";
                            manageTransaction.rollbackTransaction();
                            return false;
                        }
                    }

                    // The commit is reached only after the row, the mapping and, for new rows, the
                    // tag update have all succeeded.
                    manageTransaction.commitTransaction();
                    return true;
                }
                else
                {
                    Error = "Failed load XML to Dimension model: Import_Data.ID " + DataID.ToString();
                    manageTransaction.rollbackTransaction();
                    return false;
                }

            }
            catch (Exception ex)
            {
                // Here Error holds the full exception text, unlike Validate, which keeps only the
                // message.
                Error = ex.ToString();
                manageTransaction.rollbackTransaction();
                return false;
            }

        }

        #endregion

        /// <summary>
        /// This is the PATCH request body, which carries only the tag's new external id.
        /// </summary>
        private class TagExtIdDTO
        {
            public string TagExtId { get; set; }
        }
    }
}
