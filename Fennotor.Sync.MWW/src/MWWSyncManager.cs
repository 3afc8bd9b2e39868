/*
 * Holds the state that the MWW handlers share during a sync run and creates those handlers.
 * SyncStarting deserializes the XML connection settings into SyncConnectionInfo. The setup handler
 * then fills in the company identifiers, the Uni connection info, the log object and the API
 * client on this same instance. Every handler receives this instance in its constructor.
 * GetSupportedSyncHandlerTypes lists the register types this manager offers, and
 * GetSyncRegisterHandler turns one of those type numbers into a new handler instance.
 */
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Download;
using Fennotor.Sync.MWW.Upload;

namespace Fennotor.Sync.MWW
{
    public class MWWSyncManager : SyncManager
    {
        /// <summary>
        /// Set in SyncStarting from the base ConnectionInfo XML. Outside code can read it but not
        /// replace it, though the setup handler changes its members, such as CompanyMwwGUID.
        /// </summary>
        public MWWSyncConnectionInfo SyncConnectionInfo { get; protected set; }

        /// <summary>
        /// The setup handler creates this only while it is null, so one client, with its base
        /// address, company ID and API key, is reused for as long as this manager lives.
        /// </summary>
        public MWIntegrationClient.MWClient integrationClient { get; set; }

        /// <summary>
        /// Read from MSSettings by the setup handler; if any of the three is empty, the setup
        /// handler disables all handlers for the session.
        /// </summary>
        public string MobileWorker_CompanyNumber { get; set; }
        public string MobileWorker_CompanyGUID { get; set; }
        /// <summary>
        /// Kept as text and compared as text with the company ID returned by the API key check.
        /// </summary>
        public string MobileWorker_CompanyID { get; set; }

        public string LastTimeFailedProjectsIdCsv { get; set; }
        public string[] AvoidDeleteOrderNotes { get; set; }

        /// <summary>
        /// Set by the setup handler from the US part of the connection at the start of its DoSync.
        /// </summary>
        public IUniConnectionInfo UniConnectionInfo { get; set; }

        public MWWSyncManager()
            : base()
        {
        }

        /// <summary>
        /// Each type in this array has a matching case in GetSyncRegisterHandler; the factory also
        /// accepts MWWSettingsUpload, which this array does not contain.
        /// </summary>
        public override int[] GetSupportedSyncHandlerTypes()
        {
            return new int[]
                { (int)RegistryTypes.MWWSetup,
                (int)RegistryTypes.MWWHoursTypesUpload,
                (int)RegistryTypes.MWWHoursTypesMashineArticlesUpload,

                (int)RegistryTypes.MWWCustomersUpload,
                (int)RegistryTypes.MWWCustomersDownload,
                (int)RegistryTypes.MWWCustomersImport,

                (int)RegistryTypes.MWWPositionsUpload,
                (int)RegistryTypes.MWWDepartmentToUserGroupUpload,
                (int)RegistryTypes.MWWDimensionAsDepartamentUpload,

                (int)RegistryTypes.MWWEmployeesUpload,
                (int)RegistryTypes.MWWAssignEmployeeToUserGroupUpload,

                (int)RegistryTypes.MWWProductsUpload,
                (int)RegistryTypes.MWWProductsDelete,
                (int)RegistryTypes.MWWStoragesUpload,
                (int)RegistryTypes.MWWStoragesDelete,

                (int)RegistryTypes.MWWAutoCheckOrdersForUploadToMW,
                (int)RegistryTypes.MWWProjectUpload,
                (int)RegistryTypes.MWWOrdersUpload,
                (int)RegistryTypes.MWWOrderNotesUpload,

                (int)RegistryTypes.DimensjonAsTagGroup,
                (int)RegistryTypes.DimensjonAsTag,
                (int)RegistryTypes.MWWDimensionAsTagDownload,
                (int)RegistryTypes.MWWImportDimension,
                (int)RegistryTypes.MWWDimensionAsCostCenterGroupUpload,
                (int)RegistryTypes.MWWDimensionAsCostCenterUpload,
                (int)RegistryTypes.MWWCostCenterGroupAsDimensionDownload,
                (int)RegistryTypes.MWWImportCostCenterGroupAsDimension,
                (int)RegistryTypes.MWWCostCenterAsDimensionDownload,
                (int)RegistryTypes.MWWImportCostCenterAsDimension,

                (int)RegistryTypes.MWWProjectsDownload,
                (int)RegistryTypes.MWWProjectsImport,
                (int)RegistryTypes.MWWOrdersDownload,
                (int)RegistryTypes.MWWImportOrder,

                (int)RegistryTypes.MWWOrderNotesDownload,
                (int)RegistryTypes.MWWOrderNotesImport,
                (int)RegistryTypes.MWWOrderNoteDelete,
                (int)RegistryTypes.MWWOrderNoteRemoteDelete,

                (int)RegistryTypes.MWWHoursDownload,
                (int)RegistryTypes.MWWTransImportSync,
                (int)RegistryTypes.MMWOrderProductsUpload,
                (int)RegistryTypes.MMWOrderProductRegistrationUpload,
                (int)RegistryTypes.MWWDeleteOrderProduct,
                (int)RegistryTypes.MWWOrderProductDownload,
                (int)RegistryTypes.MWWOrderProductRegistrationDownloadV2,
                (int)RegistryTypes.MWWOrderProductRegistrationDownload,
                (int)RegistryTypes.MWWImportOrderProduct,
                };
        }

        /// <summary>
        /// Returns a new handler on every call, each holding this manager. Handlers therefore share
        /// the state above but not their own fields, such as the per-handler record result list.
        /// </summary>
        public override ISyncHandler GetSyncRegisterHandler(int type)
        {
            switch (type)
            {
                case (int)RegistryTypes.MWWSetup:
                    return new MWWSetupHandler(this);
                case (int)RegistryTypes.MWWHoursTypesUpload:
                    return new MWWHoursTypesUploadSyncHandler(this);

                case (int)RegistryTypes.MWWCustomersUpload:
                    return new MWWCustomersUploadHandler(this);
                case (int)RegistryTypes.MWWCustomersDownload:
                    return new MWWCustomersDownloadSyncHandler(this);
                case (int)RegistryTypes.MWWCustomersImport:
                    return new MWWImportCustomerSyncHandler(this);

                case (int)RegistryTypes.MWWPositionsUpload:
                    return new MWWPositionsUploadHandler(this);

                case (int)RegistryTypes.MWWDepartmentToUserGroupUpload:
                    return new MWWDepartmentToUserGroupUploadSyncHandler(this);

                case (int)RegistryTypes.MWWEmployeesUpload:
                    return new MWWEmployeesUploadHandler(this);
                case (int)RegistryTypes.MWWAssignEmployeeToUserGroupUpload:
                    return new MWWAssignEmployeeToUserGroupSyncHandler(this);

                case (int)RegistryTypes.MWWAutoCheckOrdersForUploadToMW:
                    return new MWWAutoCheckOrdersForUploadHandler(this);

                case (int)RegistryTypes.MWWProductsUpload:
                    return new MWWProductUploadHandler(this);
                case (int)RegistryTypes.MWWStoragesUpload:
                    return new MWWStorageUploadHandler(this);

                case (int)RegistryTypes.MWWProjectUpload:
                    return new MWWProjectUploadHandler(this);
                case (int)RegistryTypes.MWWOrdersUpload:
                    return new MWWOrdersUploadHandler(this);
                case (int)RegistryTypes.MWWHoursDownload:
                    return new MWWHoursDownloadSyncHandler(this);
                case (int)RegistryTypes.MWWTransImportSync:
                    return new TransImportSyncHandler(this);

                case (int)RegistryTypes.MMWOrderProductsUpload:
                    return new MWWOrderProductsUploadHandler(this);
                case (int)RegistryTypes.MMWOrderProductRegistrationUpload:
                    // The namespace prefix selects the class from the Upload namespace explicitly.
                    return new Upload.MWWOrderProductRegistrationUploadHandler(this);
                case (int)RegistryTypes.MWWDeleteOrderProduct:
                    return new MWWOrderProductDeleteSyncHandler(this);
                case (int)RegistryTypes.MWWOrderProductDownload:
                    return new MWWOrderProductDownloadSyncHandler(this);
                case (int)RegistryTypes.MWWOrderProductRegistrationDownloadV2:
                    // The namespace prefix selects the class from the Download namespace
                    // explicitly.
                    return new Download.MWWOrderProductRegistrationDownloadSyncHandlerV2(this);
                case (int)RegistryTypes.MWWOrderProductRegistrationDownload:
                    return new MWWOrderProductRegistrationDownloadSyncHandler(this);
                case (int)RegistryTypes.MWWImportOrderProduct:
                    return new MWWImportOrderProductSyncHandler(this);

                case (int)RegistryTypes.MWWHoursTypesMashineArticlesUpload:
                    return new MWWHoursTypesMashineArticlesUploadHandler(this);
                case (int)RegistryTypes.MWWProjectsDownload:
                    return new MWWProjectsDownloadSyncHandler(this);
                case (int)RegistryTypes.MWWProjectsImport:
                    return new MWWImportOrderContractSyncHandler(this);
                case (int)RegistryTypes.MWWOrdersDownload:
                    return new MWWOrdersDownloadSyncHandler(this);
                case (int)RegistryTypes.MWWImportOrder:
                    return new MWWImportOrderSyncHandler(this);

                case (int)RegistryTypes.DimensjonAsTagGroup:
                    return new MWWDimensjonAsTagGroupUploadHandler(this);
                case (int)RegistryTypes.DimensjonAsTag:
                    return new MWWDimensjonAsTagUploadHandler(this);
                case (int)RegistryTypes.MWWDimensionAsTagDownload:
                    return new MWWTagToDimensionDownloadSyncHandler(this);
                case (int)RegistryTypes.MWWImportDimension:
                    return new MWWImportDimensionSyncHandler(this);
                case (int)RegistryTypes.MWWDimensionAsCostCenterGroupUpload:
                    return new MWWDimensionToCostCenterGroupUploadSyncHandler(this);
                case (int)RegistryTypes.MWWDimensionAsCostCenterUpload:
                    return new MWWDimensionToCostCenterUploadSyncHandler(this);

                case (int)RegistryTypes.MWWCostCenterGroupAsDimensionDownload:
                    return new MWWCostCenterGroupToDimensionDownloadSyncHandler(this);
                case (int)RegistryTypes.MWWImportCostCenterGroupAsDimension:
                    return new MWWImportCostCenterGroupAsDimensionSyncHandler(this);

                case (int)RegistryTypes.MWWCostCenterAsDimensionDownload:
                    return new MWWCostCenterToDimensionDownloadSyncHandler(this);
                case (int)RegistryTypes.MWWImportCostCenterAsDimension:
                    return new MWWImportCostCenterAsDimensionSyncHandler(this);
                case (int)RegistryTypes.MWWDimensionAsDepartamentUpload:
                    return new MWWDimensionToDepartamentUploadSyncHandler(this);

                case (int)RegistryTypes.MWWProductsDelete:
                    return new MWWProductDeleteSyncHandler(this);
                case (int)RegistryTypes.MWWStoragesDelete:
                    return new MWWStorageDeleteSyncHandler(this);
                case (int)RegistryTypes.MWWSettingsUpload:
                    return new MWWSettingsUploadHandler(this);

                case (int)RegistryTypes.MWWOrderNotesUpload:
                    return new MWWOrderNotesUploadHandler(this);
                case (int)RegistryTypes.MWWOrderNotesDownload:
                    return new MWWOrderNotesDownloadSyncHandler(this);
                case (int)RegistryTypes.MWWOrderNotesImport:
                    return new MWWImportOrderNoteSyncHandler(this);
                case (int)RegistryTypes.MWWOrderNoteDelete:
                    return new MWWOrderNoteDeleteSyncHandler(this);
                case (int)RegistryTypes.MWWOrderNoteRemoteDelete:
                    return new MWWOrderNoteRemoteDeleteSyncHandler(this);
                // Any type number not matched above throws SyncHandlerTypeNotSupportedException.
                default:
                    throw new SyncHandlerTypeNotSupportedException();
            }
        }

        /// <summary>
        /// Must run before any OnMessage call with a log type while LogErrorsToDB is on, since that
        /// call writes through MSLog. The log is created with the integration agent ID, the same ID
        /// the setup handler's cleanup filters on.
        /// </summary>
        public void InitLogObject()
        {
            MSLog = new MSLog(this.Connection, Global.Constants.INTEGRATION_MSLOG_AGENT_ID, "1.0");
        }

        /// <summary>
        /// Returns true whenever deserialization completes; nothing here catches a failure from it,
        /// and until this runs SyncConnectionInfo is unset.
        /// </summary>
        protected override bool SyncStarting()
        {
            SyncConnectionInfo = Fennotor.Common.Utils.SerializeUtils.FromXmlString<MWWSyncConnectionInfo>(base.ConnectionInfo);
            return true;
        }

        /// <summary>
        /// Returns an empty string when the query yields null, otherwise the value's ToString text,
        /// so callers never receive null from here.
        /// </summary>
        public string GetSingleStringBySql(string inSQL)
        {
            string val = string.Empty;

            object obj_val = Connection.GetSQL(inSQL);

            if (obj_val != null)
                val = obj_val.ToString();

            return val;
        }
    }
}
