/*
 * Imports one cost center, carried as serialized XML in Data, into the Dimensjon table as a
 * dimension row and records a mapping from the external numeric id to that row. DoImport first
 * runs Validate, which deserializes Data into a DimensionModel and checks that its dimension type
 * exists. It then builds sync settings, an integration client and a registry history helper. It
 * picks the row to update from the stored mapping, the given dimension number or InternalID, and
 * inserts a new row only when none of these applies, all inside one transaction that also writes
 * the mapping. After commit, a newly inserted row is sent back to the cost center with its
 * generated ext id and key.
 */
using Fennotor.Import.Data;
using Fennotor.Import.MWW.HelpClasses;
using Fennotor.Import.MWW.Model;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.Global.Common;
using MWIntegrationClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Fennotor.Import.MWW
{
    /// <summary>
    /// <para>
    /// Inherits from the <see cref="IImportHandler"></see> Interface
    /// </para>
    /// </summary>
    public class ImportCostCenterAsDimensionHandler : IImportCostCenterAsDimensionHandler, IImportHandler
    {
        #region Properties from Import_Framework Import_Data table

        /// <summary>
        /// Used for every SQL read in both methods; its underlying ADODB connection is also wrapped
        /// for the insert and update.
        /// </summary>
        public IUniClientConnection Connection { get; set; }
        public DataTable ImportData { get; set; }

        /// <summary>
        /// If this is non-empty on input, DoImport updates that row ID instead of inserting; on
        /// success it is overwritten with the Dimensjon row ID.
        /// </summary>
        public string InternalID { get; set; }
        /// <summary>
        /// Must parse as an integer; it is the key for the mapping and the id in the PATCH path.
        /// </summary>
        public string ExternalID { get; set; }

        // Felt for Import data xml data
        public string Data { get; set; }

        /// <summary>
        /// Validate overwrites this with its collected messages, or an empty string when nothing
        /// failed, and DoImport sets it on each false return.
        /// </summary>
        public string Error { get; set; }
        /// <summary>
        /// Read only to build the error text when Data cannot be deserialized.
        /// </summary>
        public int DataID { get; set; }

        #endregion Properties from Import_Framework Import_Data table

        #region Plugin handler mapping field Ref, this is from Import_HandlerDetail table and linked in Import_Handler

        public int Import_HandlerRef { get; set; }
        public int Import_SourceRef { get; set; }

        #endregion Plugin handler mapping field Ref, this is from Import_HandlerDetail table and linked in Import_Handler

        /// <summary>
        /// Class constructor
        /// </summary>
        public ImportCostCenterAsDimensionHandler()
        {
        }

        /// <summary>
        /// Function that is used to display details of the Import_Data rows
        /// </summary>
        public void ShowDetails()
        {
        }

        /// <summary>
        /// <para>Function that Validates the information in the <see cref="IImportHandler"></see> properties</para>
        /// Checks that the dimension type of the cost center exists.
        /// </summary>
        /// <returns>True on no validation problems and returns false on any validation problems</returns>
        public bool Validate()
        {
            bool result = true;
            StringBuilder sbError = new StringBuilder();
            result = true;
            try
            {
                // A null result means the XML could not be mapped to a DimensionModel.
                DimensionModel objDim = StringsSerializationMethods.DeserializeFromString<DimensionModel>(Data);

                if (objDim != null)
                {
                    // A count of zero means no Dimensjonstype row has the model's type id.
                    if (Connection.GetSQL<int>($"select count(0) from y..Dimensjonstype where ID = {objDim.DimensionTypeId};") == 0)
                    {
                        sbError.AppendLine($@"Dimension type with ID: {objDim.DimensionTypeId} not exist in Uni!");
                        result = false;
                    }
                }
                else
                {
                    result = false;
                    sbError.AppendLine("Could not load XML to object!");
                }
            }
            catch (Exception ex)
            {
                // Any exception returns false with only the exception message, so lines already
                // collected in sbError are dropped.
                this.Error = ex.Message;
                return false;
            }
            this.Error = sbError.ToString();
            return result;
        }

        /// <summary>
        /// <para>Function that does the actual import</para>
        /// Inserts or updates the cost center as a dimension and stores the mapping to the external id.
        /// </summary>
        /// <returns>True on no problems with import, else returns false</returns>
        public bool DoImport()
        {
            // Validate has already set Error, so a failed validation returns its message
            // unchanged; Data is deserialized again below.
            if (Validate() == false)
                return false;

            // internalId is the Dimensjon row ID and tmpDimTall the dimension number within its
            // type; both outlive the try block for the mapping and the PATCH.
            int internalId = 0;
            int tmpDimTall = 0;
            ManageUSTransaction objTransaction = new ManageUSTransaction(Connection);
            MobileWorkerSyncSettings objMwwSetting = new MobileWorkerSyncSettings(Connection);
            if (objMwwSetting.Setting == null)
            {
                Error = objMwwSetting.Error;
                return false;
            }
            // The client is shared by the registry helper and the final PATCH.
            MWClient integrationClient = new MWClient(objMwwSetting.Setting.CompanyMwwGUID, objMwwSetting.IntegrationCompanyId, objMwwSetting.Setting.ApiKey);
            Error = "";
            var needsInsert = false;


            RegistryHistoryHelpLib objUnit4RegistryHistory = new RegistryHistoryHelpLib(Connection, integrationClient, objMwwSetting.Setting, objMwwSetting.MobileWorker_CompanyNumber);

            // This check runs before any database write, so for example ExternalID "abc" stops the
            // import with nothing changed.
            if(!int.TryParse(this.ExternalID, out var mwId))
            {
                this.Error += $@"FEIL: Klarte ikke å parse MwId {ExternalID} og kan derfor ikke mappe basert på denne verdien. Avbryter import for kostsenter.";
                return false;
            }

            try
            {
                DimensionModel objDim = StringsSerializationMethods.DeserializeFromString<DimensionModel>(Data);

                if (objDim != null)
                {
                    //return False if there is some errors
                    if (objMwwSetting.Setting == null)
                    {

                        Error = objMwwSetting.Error;
                        return false;
                    }
                
                    ADO.NetWrapper.ADONetWrapper adoWrapper = new ADO.NetWrapper.ADONetWrapper((ADODB.Connection)Connection.US.db.Connection1);
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    var tableName = $"uni_{Connection.ClientNo}_{Connection.ClientYear}..Dimensjon";

                    // The mapping stores DimTall values, so a found value becomes the model's
                    // dimension number; a non-integer value leaves DimensionId as it was.
                    var uniId = objUnit4RegistryHistory.FindUniIdFromMwId(mwId, objDim.DimensionTypeId.ToString(), (int)RegistryHistoryTypes.CostCenterAsDimension);

                    if (!String.IsNullOrWhiteSpace(uniId))
                    {
                        if (int.TryParse(uniId, out int uniIntId))
                        {
                            objDim.DimensionId = uniIntId;
                        }
                    }
                    else if (objDim.DimensionId != null)
                    {
                        // With no mapping but a given dimension number, that number is kept only
                        // if a row with it exists under this type.
                        string sql = $@"
SELECT DimTall AS it
FROM y..Dimensjon
WHERE DimType = {objDim.DimensionTypeId}
AND DimTall = {objDim.DimensionId}
";
                        var existingDimTall = Connection.US.db.GetSql(sql, "it", 0);

                        // GetSql returns its default 0 when no row exists, so for example
                        // DimensionId 15 with no such row becomes null and is treated as new.
                        objDim.DimensionId = existingDimTall > 0 ? objDim.DimensionId : null;
                    }

                    objTransaction.beginTransaction();

                    // An insert happens only when there is neither a dimension number nor an
                    // InternalID; for example, DimensionId null with InternalID "42" updates row
                    // 42.
                    needsInsert = objDim.DimensionId == null && String.IsNullOrWhiteSpace(InternalID);

                    var dimTypeId = objDim.DimensionTypeId;

                    // Navn is always written; Ended is written only when IsActive is set, as 0 for
                    // true and -1 for false.
                    d.Add("Navn", objDim.Name);
                    if (objDim.IsActive != null)
                        d.Add("Ended", objDim.IsActive == true ? 0 : -1);

                    if (needsInsert)
                    {
                        // The new ID is the table-wide maximum plus one, and DimTall is the
                        // maximum within the type plus one. For example, a type whose highest
                        // DimTall is 120 gets 121, and isnull makes an empty set start at 1.
                        internalId = Connection.US.db.GetSql("select (isnull((select max(ID) from y..Dimensjon),0) + 1) as it", "it", 0);

                        tmpDimTall = Connection.US.db.GetSql($@"select (isnull((select max(DimTall) from y..Dimensjon where DimType = {dimTypeId}),0) + 1) as it", "it", 0);

                        d.Add("DimTall", tmpDimTall);
                        d.Add("DimType", dimTypeId);
                        d.Add("ID", internalId);

                        // The parent is found by its DimTall within the same type, and Path
                        // becomes \parentId\internalId\. For example, parent 7 and new row 58 give
                        // \7\58\.
                        if (objDim.ParentDimTall != null)
                        {
                            object parentId = Connection.US.db.GetSql($@"select ID as it from y..Dimensjon where DimTall = {objDim.ParentDimTall} and DimType = {dimTypeId} ", "it", 0);

                            d.Add("ParentID", parentId);
                            d.Add("Path", string.Format(@"\{0}\{1}\", parentId, internalId));
                        }

                        // A result of zero or less counts as failure; the database's last error is
                        // reported and the transaction is rolled back.
                        if (adoWrapper.Insert(tableName, d) <= 0)
                        {
                            Error = "Failed save in y..Dimensjon via SQL: " + Connection.US.db.m_error;
                            objTransaction.rollbackTransaction();

                            return false;
                        }
                    }
                    else
                    {
                        // With a dimension number, the row ID is looked up by DimTall and type;
                        // otherwise InternalID is taken as the row ID and its DimTall is read
                        // back.
                        if (objDim.DimensionId != null)
                        {
                            internalId = this.Connection.US.db.GetSql($@"select ID as it from y..Dimensjon where DimTall = {objDim.DimensionId} and DimType = {dimTypeId} ", "it", 0);
                            tmpDimTall = (int)objDim.DimensionId;
                        }
                        else
                        {
                            int.TryParse(this.InternalID, out internalId);
                            tmpDimTall = this.Connection.US.db.GetSql($"SELECT DimTall AS it FROM y..Dimensjon WHERE Id = {internalId}", "it", 0);
                        }

                        if (objDim.ParentDimTall != null)
                        {
                            object parentId = Connection.US.db.GetSql($@"select ID as it from y..Dimensjon where DimTall = {objDim.ParentDimTall} and DimType = {dimTypeId} ", "it", 0);

                            d.Add("ParentID", parentId);
                            d.Add("Path", string.Format(@"\{0}\{1}\", parentId, internalId));
                        }
                        // The update is keyed on the ID column and writes only the fields gathered
                        // in d.
                        if (adoWrapper.Update(tableName, d, "ID", internalId) <= 0)
                        {
                            Error = "Failed save in y..Dimensjon via SQL: " + Connection.US.db.m_error;
                            objTransaction.rollbackTransaction();

                            return false;
                        }
                    }

                    // Exposes the resolved row ID to the caller.
                    InternalID = internalId.ToString();

                    // Opprett eller oppdater mapping for kostnadsstedet
                    var registryResult = objUnit4RegistryHistory.UpdateOrInsertRegistryHistoryItem2(tmpDimTall.ToString(), dimTypeId.ToString(), (int)RegistryHistoryTypes.CostCenterAsDimension, "1", "", UpdateRegistryHistoryOptions.SetDownloadedAt, mwId);
                    // The call above stores tmpDimTall, not the row ID, against mwId and the type
                    // id, which is what FindUniIdFromMwId returns on the next import of the same
                    // cost center. A result of zero or less rolls back the transaction that holds
                    // the dimension write.
                    if(registryResult <= 0)
                    {
                        Error = $"Import feilet å lagre mapping for kostnadssted {tmpDimTall} under dimensjonstype {dimTypeId}. Avbryter import";
                        objTransaction.rollbackTransaction();
                        return false;
                    }

                }
                else
                {
                    this.Error = "Failed load XML to Dimension model: Import_Data.ID " + DataID.ToString();
                    objTransaction.rollbackTransaction();
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Unlike Validate, this keeps the full exception text.
                this.Error = ex.ToString();
                objTransaction.rollbackTransaction();
                return false;
            }

            // Commit is reached only when every step above succeeded.
            objTransaction.commitTransaction();

            // Only newly inserted rows are sent back to CostCenters/{mwId}. The call happens after
            // commit, so the stored row and mapping are already saved when it runs.
            if(needsInsert)
            {
                // Annotere kostnadsstedet med UniExtId
                var uniExtId = HelpFunctions.MakeExtId(tmpDimTall, objMwwSetting.MobileWorker_CompanyNumber);
                integrationClient.PATCH<object>($"CostCenters/{mwId}", new CostCenterExtIdDTO { CostCenterExtId = uniExtId, CostCenterKey = tmpDimTall.ToString() });
            }
            
            return true;



        }

        /// <summary>
        /// Body of the PATCH, carrying the ext id built from DimTall and the company number, and
        /// the DimTall itself as the key.
        /// </summary>
        private class CostCenterExtIdDTO
        {
            public string CostCenterExtId { get; set; }

            public string CostCenterKey { get; set; }
        }
    }
}
