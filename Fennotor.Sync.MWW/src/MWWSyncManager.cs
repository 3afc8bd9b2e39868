using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Download;
using Fennotor.Sync.MWW.Upload;

namespace Fennotor.Sync.MWW
{
    public class MWWSyncManager : SyncManager
    {
        public MWWSyncConnectionInfo SyncConnectionInfo { get; protected set; }

        public MWIntegrationClient.MWClient integrationClient { get; set; }

        public string MobileWorker_CompanyNumber { get; set; }
        public string MobileWorker_CompanyGUID { get; set; }
        public string MobileWorker_CompanyID { get; set; }

        public string LastTimeFailedProjectsIdCsv { get; set; }
        public string[] AvoidDeleteOrderNotes { get; set; }

        public IUniConnectionInfo UniConnectionInfo { get; set; }

        public MWWSyncManager()
            : base()
        {
        }

        public override int[] GetSupportedSyncHandlerTypes()
        {
            return new int[]
                { 10,
                20,
                30,

                40,
                45,
                47,

                50,
                53,
                240,

                60,
                65,

                94,
                95,
                92,
                93,

                75,
                80,
                90,
                260,

                130,
                140,
                160,
                170,
                220,
                230,
                180,
                190,
                200,
                210,

                117,
                119,
                120,
                125,

                270,
                280,
                290,
                291,

                100,
                110,
                111,
                300,
                116,
                112,
                113,
                114,
                115,
                };
        }

        public override ISyncHandler GetSyncRegisterHandler(int type)
        {
            switch (type)
            {
                case 10:
                    return new MWWSetupHandler(this);
                case 20:
                    return new MWWHoursTypesUploadSyncHandler(this);

                case 40:
                    return new MWWCustomersUploadHandler(this);
                case 45:
                    return new MWWCustomersDownloadSyncHandler(this);
                case 47:
                    return new MWWImportCustomerSyncHandler(this);

                case 50:
                    return new MWWPositionsUploadHandler(this);

                case 53:
                    return new MWWDepartmentToUserGroupUploadSyncHandler(this);

                case 60:
                    return new MWWEmployeesUploadHandler(this);
                case 65:
                    return new MWWAssignEmployeeToUserGroupSyncHandler(this);

                case 75:
                    return new MWWAutoCheckOrdersForUploadHandler(this);

                case 94:
                    return new MWWProductUploadHandler(this);
                case 92:
                    return new MWWStorageUploadHandler(this);

                case 80:
                    return new MWWProjectUploadHandler(this);
                case 90:
                    return new MWWOrdersUploadHandler(this);
                case 100:
                    return new MWWHoursDownloadSyncHandler(this);
                case 110:
                    return new TransImportSyncHandler(this);

                case 111:
                    return new MWWOrderProductsUploadHandler(this);
                case 300:
                    return new Upload.MWWOrderProductRegistrationUploadHandler(this);
                case 116:
                    return new MWWOrderProductDeleteSyncHandler(this);
                case 112:
                    return new MWWOrderProductDownloadSyncHandler(this);
                case 113:
                    return new Download.MWWOrderProductRegistrationDownloadSyncHandlerV2(this);
                case 114:
                    return new MWWOrderProductRegistrationDownloadSyncHandler(this);
                case 115:
                    return new MWWImportOrderProductSyncHandler(this);

                case 30:
                    return new MWWHoursTypesMashineArticlesUploadHandler(this);
                case 117:
                    return new MWWProjectsDownloadSyncHandler(this);
                case 119:
                    return new MWWImportOrderContractSyncHandler(this);
                case 120:
                    return new MWWOrdersDownloadSyncHandler(this);
                case 125:
                    return new MWWImportOrderSyncHandler(this);

                case 130:
                    return new MWWDimensjonAsTagGroupUploadHandler(this);
                case 140:
                    return new MWWDimensjonAsTagUploadHandler(this);
                case 160:
                    return new MWWTagToDimensionDownloadSyncHandler(this);
                case 170:
                    return new MWWImportDimensionSyncHandler(this);
                case 220:
                    return new MWWDimensionToCostCenterGroupUploadSyncHandler(this);
                case 230:
                    return new MWWDimensionToCostCenterUploadSyncHandler(this);

                case 180:
                    return new MWWCostCenterGroupToDimensionDownloadSyncHandler(this);
                case 190:
                    return new MWWImportCostCenterGroupAsDimensionSyncHandler(this);

                case 200:
                    return new MWWCostCenterToDimensionDownloadSyncHandler(this);
                case 210:
                    return new MWWImportCostCenterAsDimensionSyncHandler(this);
                case 240:
                    return new MWWDimensionToDepartamentUploadSyncHandler(this);

                case 95:
                    return new MWWProductDeleteSyncHandler(this);
                case 93:
                    return new MWWStorageDeleteSyncHandler(this);
                case 250:
                    return new MWWSettingsUploadHandler(this);

                case 260:
                    return new MWWOrderNotesUploadHandler(this);
                case 270:
                    return new MWWOrderNotesDownloadSyncHandler(this);
                case 280:
                    return new MWWImportOrderNoteSyncHandler(this);
                case 290:
                    return new MWWOrderNoteDeleteSyncHandler(this);
                case 291:
                    return new MWWOrderNoteRemoteDeleteSyncHandler(this);
                default:
                    throw new SyncHandlerTypeNotSupportedException();
            }
        }

        public void InitLogObject()
        {
            MSLog = new MSLog(this.Connection, Global.Constants.INTEGRATION_MSLOG_AGENT_ID, "1.0");
        }

        protected override bool SyncStarting()
        {
            SyncConnectionInfo = Fennotor.Common.Utils.SerializeUtils.FromXmlString<MWWSyncConnectionInfo>(base.ConnectionInfo);
            return true;
        }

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
