/*
 * Backs the cost center group picker. The constructor turns the ERP client connection into
 * connection info and loads the sync settings with it, and GetCostCenterGroups then uses those
 * settings to query the workforce service. The two constructor steps must run in that order
 * because the settings helper reads the connection info. PropertyChanged.Fody raises change
 * notifications for the public properties, so replacing CostCenterGroups refreshes the bound list.
 */
using Fennotor.Connections.Uni;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Global.Common;
using MWIntegration.Model;
using MWIntegrationClient;
using MobileWorkerUniIntegrationSyncSettingsHelper;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace Fennotor.Sync.MWW.DimensionSettings.CostCenter
{
    public class DimensionAsCostCenterSelectMWGroupViewModel : INotifyPropertyChanged
    {
        private UniConnectionInfo _connectionInfo;
        private MWWSyncConnectionInfo _syncSettings;
        public ObservableCollection<CostCenterGroupModel> CostCenterGroups { get; private set; }
        /// <summary>
        /// A value of -1 marks no selection, and the dialog will not save while it holds that
        /// value.
        /// </summary>
        public int SelectedCostCenterGroupMwId { get; set; } = -1;

        public event PropertyChangedEventHandler PropertyChanged;

        public DimensionAsCostCenterSelectMWGroupViewModel(IUniClientConnection conn)
        {
            SetConnectionInfoFromClientConnection(conn);
            GetSettings();
        }

        void SetConnectionInfoFromClientConnection(IUniClientConnection clientConnection)
        {
            _connectionInfo = new UniConnectionInfo()
            {
                ClientNo = clientConnection.ClientNo,
                ClientYear = clientConnection.ClientYear,
                ModuleId = clientConnection.ModuleID,
                UserId = clientConnection.UserID,
                Password = clientConnection.Password,
                DataSource = clientConnection.DataSource,
                UniUserId = clientConnection.UniUserID
            };
        }

        private void GetSettings()
        {
            MWUniSyncSettingsHelper settingsHelper = new MWUniSyncSettingsHelper(_connectionInfo);
            _syncSettings = settingsHelper.GetSettings();
        }

        public void GetCostCenterGroups()
        {
            // Needs _syncSettings from the constructor for the company GUID and API key. Each call
            // builds a new collection from the response data instead of refilling the old one; a
            // failed call is shown and, like a call with no data, leaves an empty list.
            MWClient mwc = new MWClient(_syncSettings.CompanyMwwGUID, string.Empty, _syncSettings.ApiKey);
            var query = OQuery.From("/CostCenterGroups");

            ExecuteResult<System.Collections.Generic.List<CostCenterGroupModel>> response
                = mwc.GET<System.Collections.Generic.List<CostCenterGroupModel>>(query.ToString());

            if (response.Success == false)
                MessageBox.Show("Failed get cost center groups! " + response.Message);
            CostCenterGroups = new ObservableCollection<CostCenterGroupModel>(response.Data ?? new System.Collections.Generic.List<CostCenterGroupModel>());
        }
    }
}
