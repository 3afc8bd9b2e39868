/*
 * Imports one project record whose XML in Data deserializes to OrderContractModel. It stores the
 * record either as an order contract or, when the client does not use the contracting module, as a
 * type-1 row in y..Dimensjon. DoImport runs Validate, parses ExternalID as the remote id and
 * builds an MWClient and RegistryHistoryHelpLib from the sync settings. It then resolves the local
 * id from registry history, or keeps the XML id only if it exists, and saves inside a
 * ManageUSTransaction. It also records the id mapping and, for newly created projects, patches the
 * remote project with its new key. Failures set Error and return false, and once the transaction
 * has begun they also roll it back.
 */
namespace Fennotor.Import.MWW
{
    using System;
    using System.Data;
    using Fennotor.Import.Data;
    using Fennotor.Import.Data.UniV3.OrderContracts;
    using System.Text;
    using Fennotor.Interop.UniV3.UserConnections;
    using Fennotor.Import.MWW.Model;
    using Fennotor.Import.Data.UniV3.Customers;
    using Fennotor.Import.MWW.HelpClasses;
    using MWIntegrationClient;
    using Fennotor.Sync.MWW.History;
    using Fennotor.Sync.MWW.Helpers;

    /// <summary>
    /// Summary description for ImportOrderContractHandler Version 3.
    /// </summary>
    internal class ImportOrderContractHandler : IImportOrderContractHandler
    {
        /// <summary>
        /// Connection  to Uni.
        /// </summary>
        public IUniClientConnection Connection
        {
            get;
            set;
        }

        /// <summary>
        /// The data to import.
        /// </summary>
        public DataTable ImportData
        {
            get;
            set;
        }

        /// <summary>
        /// Internal id to UNI.
        /// </summary>
        public string InternalID
        {
            get;
            set;
        }

        /// <summary>
        /// External ID or reference.
        /// </summary>
        public string ExternalID
        {
            get;
            set;
        }

        /// <summary>
        /// The String data in XML format.
        /// </summary>
        public string Data
        {
            get;
            set;
        }

        /// <summary>
        /// String containing the possible errors.
        /// </summary>
        public string Error
        {
            get;
            set;
        }

        /// <summary>
        /// The unique ID from table Import_Data.
        /// </summary>
        public int DataID
        {
            get;
            set;
        }

        /// <summary>
        /// The Handler ID from Import_Handler.
        /// </summary>
        public int Import_HandlerRef
        {
            get;
            set;
        }

        /// <summary>
        /// The Source ID From Import_Source.
        /// </summary>
        public int Import_SourceRef
        {
            get;
            set;
        }

        /// <summary>
        /// Has no body, so calling it has no effect.
        /// </summary>
        public void ShowDetails()
        {
        }

        /// <summary>
        /// Fails when Data does not deserialize, or when maincustomerno is set but no c..DEBITOR
        /// account has that number. An exception returns false with only its message in Error.
        /// Otherwise Error receives the collected messages, which is empty when all checks pass.
        /// </summary>
        public bool Validate()
        {
            var checkValue = true;
            var errorbuilder = new System.Text.StringBuilder();
            
            checkValue = true;
            try
            {
                var model = StringsSerializationMethods.DeserializeFromString<OrderContractModel>(this.Data);
                if (model != null)
                {
                    if (model.maincustomerno != null)
                    {
                        // GetSQL<int> returns the scalar count; zero means the customer number is
                        // unknown locally.
                        var exCustomers = Connection.GetSQL<int>(string.Format("select count(0) from c..DEBITOR where Kontonr = {0};",model.maincustomerno.Value));
                        if(exCustomers == 0)
                        {
                            errorbuilder.AppendLine(string.Format("Customer with ID: {0} not exist in Uni!",model.maincustomerno.Value));
                            checkValue = false;
                        }
                    }
                }
                else
                {
                    checkValue = false;
                    errorbuilder.AppendLine("Could not load XML to object!");
                }
            }
            catch (Exception ex)
            {
                this.Error = ex.Message;
                return false;
            }         

            this.Error = errorbuilder.ToString();
            return checkValue;
        }

        /// <summary>
        /// Returns true only after the local transaction commits. Validate deserializes Data on its
        /// own, so the XML is read twice.
        /// </summary>
        public bool DoImport()
        {
            var isOk = false;
            // Set only when a new local id is produced; it decides whether the remote project is
            // patched at the end.
            var createOrUdpatingInMw = false;
            if(!this.Validate())
            {
                return false;
            }

            int mwId;
            // ExternalID must be the integer remote id, because it is both the registry-history
            // lookup key and the PATCH target.
            if(!int.TryParse(ExternalID, out mwId))
            {
                Error = $"FEIL: Klarte ikke å parse MwId {ExternalID} og kan derfor ikke mappe basert på denne verdien. Avbryter import for kunder.";
                return false;
            }

            var mTransaction = new ManageUSTransaction(Connection);
            var mwSetting = new MobileWorkerSyncSettings(Connection);
            // A null Setting means the settings could not be loaded, and their Error is passed on.
            if (mwSetting.Setting == null)
            {
                Error = mwSetting.Error;
                return false;
            }
            var mw = new MWIntegrationClient.MWClient(mwSetting.Setting.CompanyMwwGUID, mwSetting.IntegrationCompanyId, mwSetting.Setting.ApiKey);
            
            var rhistory = new RegistryHistoryHelpLib(Connection, mw, mwSetting.Setting, mwSetting.MobileWorker_CompanyNumber);



            this.Error = "";
            try
            {
                var model = StringsSerializationMethods.DeserializeFromString<OrderContractModel>(this.Data);
                if(model != null)
                {

                    //sjekk uni først
                    var uniId = rhistory.FindUniIdFromMwId(mwId, "", (int)Fennotor.Sync.MWW.Global.Common.RegistryHistoryTypes.Project);
                    // An existing Project-type mapping for this remote id overrides any id in the
                    // XML. A non-numeric mapped id leaves model.id unchanged.
                    if (!string.IsNullOrWhiteSpace(uniId))
                    {
                        int existingID = 0;
                        if (int.TryParse(uniId, out existingID))
                        {
                            model.id = existingID;
                        }
                    }
                    else
                    {
                        // Without a mapping, an XML id is kept only if it already exists. The
                        // lookup is in c..OrderContract, or in type-1 dimensions when the
                        // contracting module is off. Example: model.id 42 with no row 42 becomes
                        // null, so a new record is created.
                        if (model.id != null)
                        {
                            var formatedExistForCheck = string.Format(@"
SELECT Id AS it
FROM c..OrderContract
WHERE Id = {0}
", model.id);
                            var formatedExistForCheckDim = string.Format(@"
SELECT DimTall AS it
FROM y..Dimensjon
WHERE DimTall = {0}
AND DimType = 1
", model.id);
                            // A result above 0 counts as found.
                            var existForCheck = this.Connection.US.db.GetSql(mwSetting.Setting.ClientNotUseContractingModule ? formatedExistForCheckDim : formatedExistForCheck, "it",0);
                            model.id = existForCheck > 0 ? model.id : null;
                        }
                    }
                    

                    // The local writes and the mapping from here to the commit succeed or roll
                    // back together.
                    mTransaction.beginTransaction();
                    if (!mwSetting.Setting.ClientNotUseContractingModule)
                    {
                        // Contracting-module path. Only model fields that are present are set on
                        // the header. Without an id, Save creates a new contract, and the remote
                        // project must then be patched.
                        var oc = new UniOrderContract(this.Connection);
                        if (model.id != null)
                        {
                            oc.Header["id"] = (int)model.id;
                        }
                        else
                        {
                            createOrUdpatingInMw = true;
                        }
                        if (model.name != null)
                        {
                            oc.Header["name"] = model.name.TruncateString(100);
                        }

                        if (mwSetting.Setting.SyncProjectDescription && model.description != null)
                        {
                            oc.Header["Description"] = model.description;
                        }

                        if (model.maincustomerno != null)
                            oc.Header["maincustomerno"] = (int)model.maincustomerno;

                        if (model.caseworker != null)
                            oc.Header["caseworker"] = (int)model.caseworker;

                        if (model.startdate != null)
                            oc.Header["startdate"] = (DateTime)model.startdate;

                        if (model.finishdate != null)
                            oc.Header["finishdate"] = (DateTime)model.finishdate;

                        try
                        {
                            // Save can fail by throwing UniOrderContractException or by returning
                            // false with m_error, and both roll back. Other exceptions reach the
                            // outer catch.
                            isOk = oc.Save();
                        }
                        catch (UniOrderContractException ex)
                        {
                            this.Error = ex.Message;
                            mTransaction.rollbackTransaction();
                            return false;
                        }

                        if (!isOk)
                        {
                            Error = oc.m_error;
                            mTransaction.rollbackTransaction();
                            return false;
                        }

                        // The saved contract number becomes InternalID, which is the new number
                        // when no id was given.
                        this.InternalID = oc.OrderContractNumber.ToString();
                    }
                    else
                    {
                        // Dimension path: an existing id is reused, otherwise a fresh number comes
                        // from GetProjectNumber. There 0 means failure, and GetProjectNumber has
                        // already set Error.
                        if (model.id != null)
                        {
                            this.InternalID = ((int)model.id).ToString();
                        }
                        else
                        {
                            var projectNumber = GetProjectNumber();
                            if (projectNumber == 0)
                            {
                                mTransaction.rollbackTransaction();
                                return false;
                            }
                            this.InternalID = projectNumber.ToString();
                            createOrUdpatingInMw = true;
                        }

                        // The batch finds the type-1 dimension row for the project number, or
                        // inserts a row with ID max(ID)+1 (1 in an empty table). A single UPDATE
                        // then sets number, type and name, so both cases share one path.
                        string sqlDp = " Declare @ID int, @ProjectNr int ";
                        sqlDp += " set @ProjectNr = {0} ";
                        sqlDp += " set @ID = isnull((select top 1 ID from y..Dimensjon where DimTall = @ProjectNr and DimType = 1),0) ";
                        sqlDp += " if @ID = 0 ";
                        sqlDp += " begin ";
                        sqlDp += " set @ID = isnull((select max(ID) from y..Dimensjon),0) + 1 ";
                        sqlDp += " insert into y..Dimensjon (ID) values (@ID) ";
                        sqlDp += " end ";
                        sqlDp += " update  y..Dimensjon  ";
                        sqlDp += " set DimTall = @ProjectNr ";
                        sqlDp += " ,DimType = 1 ";
                        sqlDp += " ,Navn = '{1}' ";
                        sqlDp += " where ID = @ID ";
                        // The name is cut to 50 characters, passed through
                        // RemoveSQLNotCompatableSymbols and has single quotes doubled, because it
                        // sits inside the '{1}' literal. InternalID goes in unquoted as a number.
                        sqlDp = string.Format(sqlDp, this.InternalID,(model.name ?? "").TruncateString(50).RemoveSQLNotCompatableSymbols().Replace("'", "''"));
                        if (!Connection.US.db.Execute(sqlDp))
                        {
                            Error = "Failed create/update project: " + Connection.US.db.m_error;
                            mTransaction.rollbackTransaction();
                            return false;
                        }
                    }


                    // Stores the InternalID to mwId mapping as type Project with SetDownloadedAt;
                    // a result of 0 or less undoes the local save.
                    var resRegistryHistory  = rhistory.UpdateOrInsertRegistryHistoryItem(InternalID, (int)Fennotor.Sync.MWW.Global.Common.RegistryHistoryTypes.Project, "1", "", UpdateRegistryHistoryOptions.SetDownloadedAt, mwId, null);
                    if(resRegistryHistory <= 0)
                    {
                        Error = $"Import feilet å lagre mapping for prosjektnummer {this.InternalID}. Avbryter import";
                        mTransaction.rollbackTransaction();
                        return false;
                    }


                    // Only newly created records are pushed back. The name gets the number in
                    // front when ProjectOrderNumLocation is "2" and in brackets after it
                    // otherwise. Example: InternalID 1234 and name Roof give "1234 Roof" or "Roof
                    // (1234)", and an empty name becomes "missing".
                    if (createOrUdpatingInMw)
                    {
                        var nameOfProject = !string.IsNullOrEmpty(model.name) ? model.name : "missing";
                        if(mwSetting.Setting.AddProjectNumberToProjectName)
                        {
                            if(mwSetting.Setting.ProjectOrderNumLocation == "2")
                            {
                                nameOfProject = $"{this.InternalID} {nameOfProject}";
                            }
                            else
                            {
                                nameOfProject = $"{nameOfProject} ({this.InternalID})";
                            }
                        }
                        // The PATCH runs before the commit, so if it throws, the outer catch rolls
                        // the local transaction back.
                        mw.PATCH(string.Format("Projects/{0}", mwId), new ProjectExt
                        {
                            ProjectExtId = HelpFunctions.MakeExtId(this.InternalID, mwSetting.MobileWorker_CompanyNumber),
                            Name = nameOfProject,
                            ProjectKey = this.InternalID
                        });

                    }


                }
                else
                {
                    this.Error = "Failed load XML to OrderContractModel: Import_Data.ID " + this.DataID.ToString();
                    mTransaction.rollbackTransaction();
                    return false;
                }

            }
            catch (Exception ex)
            {
                // ex.ToString keeps the stack trace in Error, whereas Validate stores only the
                // message.
                this.Error = ex.ToString();
                mTransaction.rollbackTransaction();
                return false;
            }

            mTransaction.commitTransaction();
            return true;
        }


        /// <summary>
        /// Draws numbers from the ordre series until one is used neither as a type-1 dimension nor
        /// as an order number. Setup failure returns 0. After 101 unsuccessful draws it sets Error
        /// to "failed to get new project number 101" and returns 0, which DoImport treats as
        /// failure.
        /// </summary>
        private int GetProjectNumber()
        {
            // If the ProgID is not registered, GetTypeFromProgID returns null and CreateInstance
            // throws, which reaches DoImport's catch and rolls back.
            dynamic uniSync = System.Activator.CreateInstance(System.Type.GetTypeFromProgID("uniSyncLib.uniSync"));
            if (!uniSync.Setup(Connection.US))
            {
                this.Error = "Could not create uniSyncLib.uniSync";
                return 0;
            }

            int maxTry = 1;
            dynamic newProNo = 0;
            while(true) {

            newProNo = uniSync.GetSerie("ordre", 5, 0, "c..ordre,ordrenr");
            // Release(true) follows every draw, including draws that are then rejected.
            uniSync.Release(true);

                if(!(Connection.US.db.GetSql("select count(0) as it from y..Dimensjon where DimTall = " + newProNo.ToString() + " and DimType = 1 ", "it", 0) > 0
                    || Connection.US.db.GetSql("select count(0) as it from c..Ordre where OrdreNr = " + newProNo.ToString(), "it", 0) > 0)) {
                    break;
                }

                if(maxTry > 100)
                {
                    Error = "failed to get new project number " + maxTry.ToString();
                    newProNo = 0;
                    break;
                }

                maxTry++;

            }

            // newProNo is dynamic, so this cast converts whatever GetSerie returned at run time.
            return (int)newProNo;
        }


    }
}
