/*
 * The Mobile Worker window for the ERP. The host sets the ERP's object `us`; Setup() reads the company's Mobile Worker
 * keys (t..MSSettings) and the web app's address (the integration's sync settings, type 200); CreateWindow() returns
 * the initialised MainForm, whose "sync now" runs the integration's sync; SetCurrent(no) selects the ERP's current
 * project on the page.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW;
using Fennotor.Sync.MWW.Global;
using Fennotor.Sync.MWW.Global.Common;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace MobileWorkerUniIntegration
{
    public class MobileWorkerUniIntegration
    {
        /// <summary>The ERP (V3) as the Mobile Worker web app knows it.</summary>
        public const int ErpExternalSystemId = 1;

        readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MobileWorkerUniIntegration));
        private bool _setupDone;
        private MainForm _mainForm;

        public object us { get; set; }

        public string CompanyNumber { get; private set; } = "";
        public string CompanyGuid { get; private set; } = "";
        public string CompanyId { get; private set; } = "";
        public MWWSyncConnectionInfo SyncSettings { get; private set; }

        /// <summary>The sync the page asked for last (see <see cref="StartSync"/>).</summary>
        public Task Sync { get; private set; }

        public void Setup()
        {
            dynamic db = ((dynamic)us).db;
            CompanyNumber = Convert.ToString(db.GetSql("select SValue from t..MSSettings where SKey='" + Constants.MOBILE_WORKER_COMPANY_NUMBER + "';", "SValue", ""));
            CompanyGuid = Convert.ToString(db.GetSql("select SValue from t..MSSettings where SKey='" + Constants.MOBILE_WORKER_COMPANY_GUID + "';", "SValue", ""));
            CompanyId = Convert.ToString(db.GetSql("select SValue from t..MSSettings where SKey='" + Constants.MOBILE_WORKER_COMPANY_ID + "';", "SValue", ""));
            string connectionInfo = Convert.ToString(db.GetSql("select top 1 ConnectionInfo from t..SyncSettings where SyncTypeRef = 200", "ConnectionInfo", ""));
            if (!string.IsNullOrWhiteSpace(connectionInfo))
            {
                using (var reader = new StringReader(connectionInfo))
                {
                    SyncSettings = (MWWSyncConnectionInfo)new XmlSerializer(typeof(MWWSyncConnectionInfo)).Deserialize(reader);
                }
            }
            _setupDone = true;
            log.Debug("Setup(): CompanyNumber=" + CompanyNumber + "; CompanyGuid=" + CompanyGuid + "; CompanyId=" + CompanyId);
        }

        public Form CreateWindow()
        {
            if (!_setupDone)
            {
                Setup();
            }
            _mainForm = new MainForm
            {
                showDialog = true,
                CompanyNo = CompanyNumber,
                CompanyMobileWorkerGUID = CompanyGuid,
                CompanyMobileWorkerID = CompanyId,
                ExternalSystemId = ErpExternalSystemId,
                MobileWorkerWebAppUrl = SyncSettings?.MobileWorkerWebSiteURL
            };
            _mainForm.StartSyncInvoke += () => StartSync();
            _mainForm.InitializeForm();
            return _mainForm;
        }

        /// <summary>
        /// The page's "sync with the external system": runs the integration's sync setting (t..SyncSettings, type 200)
        /// once, each handler type of the sync plug-in in its order, away from the window's thread; not twice at a time.
        /// </summary>
        public Task StartSync()
        {
            if (Sync == null || Sync.IsCompleted)
            {
                object erp = us;
                Sync = Task.Run(() =>
                {
                    try
                    {
                        var manager = new MWWSyncManager();
                        manager.OpenSetting(new UniClientConnection(erp), Constants.MobileWorkerIntegrationSyncTypeId);
                        manager.Message += (sender, message) => log.Info(message);
                        foreach (int type in manager.GetSupportedSyncHandlerTypes())
                        {
                            var result = manager.RunSyncHandler(type);
                            log.Info("Sync handler " + type + ": " + result.Status + " - " + result.StatusDescription);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Sync failed: " + e);
                    }
                });
            }
            return Sync;
        }

        /// <summary>Selects the ERP's current project (its number) on the page.</summary>
        public bool SetCurrent(int no)
        {
            if (_mainForm == null)
            {
                return false;
            }
            _mainForm.SetProject(no, "");
            return true;
        }
    }
}
