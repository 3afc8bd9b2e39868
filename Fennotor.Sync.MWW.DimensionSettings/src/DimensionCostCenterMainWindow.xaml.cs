using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.DimensionSettings.CostCenter;
using Fennotor.Sync.MWW.DimensionSettings.Models;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Global.Model;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Fennotor.Sync.MWW.DimensionSettings
{
    /// <summary>
    /// Interaction logic for DimensionCostCenterMainWindow.xaml
    /// </summary>
    public partial class DimensionCostCenterMainWindow : Window
    {

        /// <summary>
        /// DimensionAsCostCenter configured in this window
        /// </summary>
        public DimensionAsCostCenterIntegrationSettingModel DimensionAsCostCenter { get; protected set; }
        /// <summary>
        /// List of values for the lisbox datagrid
        /// </summary>
        private List<DimensionTypeListBoxItem> ListBoxItemSource = new List<DimensionTypeListBoxItem>();
        /// <summary>
        /// List of dimension types configured in UNI
        /// </summary>
        private List<DimensionTypeModel> _dimensionTypes;
        /// <summary>
        /// Uni app server connection
        /// </summary>
        private IUniClientConnection _conn;

        public DimensionCostCenterMainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initial setup of the main window
        /// </summary>
        /// <param name="connection">Uni app server connection</param>
        /// <param name="dimensionTypes">List of avaialble dimensios from UNI</param>
        /// <param name="dimensionAsCostCenter">The dimension as costcenter configured for the insance</param>
        public void Setup(IUniClientConnection connection, List<DimensionTypeModel> dimensionTypes, DimensionAsCostCenterIntegrationSettingModel dimensionAsCostCenter)
        {
            // save received setup info
            _conn = connection;
            _dimensionTypes = dimensionTypes;
            // save our configured setting, the settings may not exist that is the reason for the null
            DimensionAsCostCenter = dimensionAsCostCenter;

            SetupControls();
        }

        /// <summary>
        /// Format and prepare grid and eye candy
        /// </summary>
        private void SetupControls()
        {
            if (CkeckDimensionTypeAsCosCenterAlreadyInUse())
            {
                btAdd.IsEnabled = false;
                btDelete.IsEnabled = false;
            }
            SetupGrid();
        }

        /// <summary>
        /// Setup the grid 
        /// </summary>
        private void SetupGrid()
        {
            ListBoxItemSource.Clear();
            if (DimensionAsCostCenter != null && DimensionAsCostCenter.DimensionTypeId > 0)
            {
                string dimensionTypeName = _dimensionTypes.Where(t => t.Id == DimensionAsCostCenter.DimensionTypeId).Select(a => a.Name).FirstOrDefault();
                ListBoxItemSource.Add(new DimensionTypeListBoxItem()
                {
                    DimensionTypeId = DimensionAsCostCenter.DimensionTypeId,
                    DimensionTypeName = dimensionTypeName,
                    Disabled = DimensionAsCostCenter.Deactivated,
                    DownloadToUni = DimensionAsCostCenter.DownloadToUni,
                    FixedMWCostCenterGroup = DimensionAsCostCenter.FixedMWCostCenterGroup,
                    MobileWorkerCostCenterGroupId = DimensionAsCostCenter.MobileWorkerCostCenterGroupId,
                    MobileWorkerCostCenterGroupName = DimensionAsCostCenter.MobileWorkerCostCenterGroupName
                });
            }
            datagrid.ItemsSource = ListBoxItemSource;
            if (ListBoxItemSource.Count > 0)
                datagrid.SelectedItem = ListBoxItemSource.Last();
            datagrid.Items.Refresh();
        }

        /// <summary>
        /// Close the window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonWindowExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Set Deactivated
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnChecked(object sender, RoutedEventArgs e)
        {
            SetDymensionTypeSyncEnableDisable(true);
        }

        /// <summary>
        /// Clear status
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnUnchecked(object sender, RoutedEventArgs e)
        {
            SetDymensionTypeSyncEnableDisable(false);
        }

        /// <summary>
        /// Set Download to UNI
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_DownloadToUni_Click(object sender, RoutedEventArgs e)
        {
            bool Checked = ((CheckBox)sender).IsChecked.Value;
            SetDymensionTypeDownloadEnableDisable(Checked);
        }

        private void CheckBox_FixedMWCostCenterGroup_Click(object sender, RoutedEventArgs e)
        {
            if (CheckDimensionsSyncedAsCostCenter() && System.Windows.Forms.Control.ModifierKeys != System.Windows.Forms.Keys.Alt)
            {
                MessageBox.Show("Det er registrert dimensjoner eksportert til MobileWorker som Kostnadssted og innstillingen er derfor blokkert fra å endres.\r\n" +
                                "Hvis en ønsker likevel å endre innstillingen, kontakt Mobile Worker for å arrangere en migreringsprosess for å klargjøre dataene til å eksporteres med den nye innstillingen.",
                               "Endring av innstilling blokkert!", MessageBoxButton.OK, MessageBoxImage.Hand);
                SetupGrid();
                return;
            }

            bool Checked = ((CheckBox)sender).IsChecked.Value;
            if (Checked)
            {
                //ediable the selction of and existing mw worker related cost center
                DimensionAsCostCenterSelectMWGroup winSelectGroup = new DimensionAsCostCenterSelectMWGroup(_conn);
                winSelectGroup.ShowDialog();
                if (!winSelectGroup.ActionSave)
                {
                    SetupGrid();
                    return;
                }
                DimensionAsCostCenter.MobileWorkerCostCenterGroupId = winSelectGroup.CostCenterGroup.CostCenterGroupId;
                DimensionAsCostCenter.MobileWorkerCostCenterGroupName = winSelectGroup.CostCenterGroup.Name;

            }
            else
            {
                // clear existing data and disable further actions
                DimensionAsCostCenter.MobileWorkerCostCenterGroupId = null;
                DimensionAsCostCenter.MobileWorkerCostCenterGroupName = string.Empty;

            }
            DimensionAsCostCenter.FixedMWCostCenterGroup = Checked;
            SetupGrid();
        }

        /// <summary>
        /// Set enable/disable show in sync
        /// </summary>
        /// <param name="Checked"></param>
        private void SetDymensionTypeSyncEnableDisable(bool Checked)
        {
            DimensionAsCostCenter.Deactivated = Checked;
        }

        /// <summary>
        /// Seet enable/diable show in download
        /// </summary>
        /// <param name="Checked"></param>
        private void SetDymensionTypeDownloadEnableDisable(bool Checked)
        {
            DimensionAsCostCenter.DownloadToUni = Checked;
        }

        /// <summary>
        /// Button Click on Insert
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btAdd_Click(object sender, RoutedEventArgs e)
        {
            if (CkeckDimensionTypeAsCosCenterAlreadyInUse())
            {
                MessageBox.Show("Dimension type is in use already and can not be changed!", "Warning");
                return;
            }

            // add fails if exists already
            if (DimensionAsCostCenter?.DimensionTypeId > 0)
            {
                MessageBox.Show("Modify not allowed. Delete existing configuration and add new!", "Warning");
            }
            else
            {
                DimensionAsCostCenterModifyWindow win = new DimensionAsCostCenterModifyWindow();
                win.DimensionTypeComboList = GetAvailableDimensionTypes();
                win.ShowDialog();

                if (win.ActionSave)
                {
                    // set new values
                    int DimensionType = win.DimensionTypeId;
                    if (DimensionAsCostCenter == null)
                        DimensionAsCostCenter = new DimensionAsCostCenterIntegrationSettingModel();
                    DimensionAsCostCenter.DimensionTypeId = DimensionType;
                    DimensionAsCostCenter.DownloadToUni = false;
                    DimensionAsCostCenter.Deactivated = false;
                    DimensionAsCostCenter.FixedMWCostCenterGroup = false;
                    DimensionAsCostCenter.MobileWorkerCostCenterGroupId = null;
                    DimensionAsCostCenter.MobileWorkerCostCenterGroupName = string.Empty;


                    // trick app server to make sure we get refreshed cache on dimension types
                    _conn.Execute($"update y..Dimensjonstype set systemnavn = systemnavn where ID ={DimensionType};");

                    // trick app server to make sure we get refreshed cache on dimension 
                    _conn.Execute($"update y..Dimensjon set ParentID = ParentID where DimType = {DimensionType};");
                    SetupGrid();
                }

            }
        }

        /// <summary>
        /// Get available dimension types for the selection
        /// </summary>
        /// <returns></returns>
        private List<DimensionTypeComboItem> GetAvailableDimensionTypes()
        {
            List<DimensionTypeComboItem> lst = new List<DimensionTypeComboItem>();
            foreach (var typ in _dimensionTypes)
            {
                if (DimensionAsCostCenter?.DimensionTypeId != typ.Id)
                    lst.Add(new DimensionTypeComboItem()
                    { DimensionTypeId = typ.Id, Name = typ.Name });
            }
            return lst;
        }

        /// <summary>
        /// Button Click on Delete
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btDelete_Click(object sender, RoutedEventArgs e)
        {
            DeleteSetting();
        }

        /// <summary>
        /// Delete a setting 
        /// </summary>
        private void DeleteSetting()
        {
            if (CkeckDimensionTypeAsCosCenterAlreadyInUse())
            {
                MessageBox.Show("Dimension type is in use already and can not be deleted!", "Warning");
                return;
            }

            if (DimensionAsCostCenter != null && System.Windows.Forms.MessageBox.Show("Are you sure want delete?", "Attention", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            {
                DimensionAsCostCenter.DimensionTypeId = 0;
                SetupGrid();
            }

        }

        /// <summary>
        /// Check if already in use
        /// </summary>
        /// <returns></returns>
        private bool CkeckDimensionTypeAsCosCenterAlreadyInUse()
        {
            return _conn.GetSQL<int>($"select count(0) from t..MobileWorkerRegistryHistory WHERE TypeRef = {(int)RegistryHistoryTypes.CostCenterAsDimension}") > 0;
        }

        /// <summary>
        /// Check if dimensions are already exported as cost center
        /// </summary>
        /// <returns></returns>
        private bool CheckDimensionsSyncedAsCostCenter()
        {
            return _conn.GetSQL<int>($"select count(0) from t..MobileWorkerRegistryHistory WHERE TypeRef = {(int)RegistryHistoryTypes.CostCenterGroupAsDimension}") > 0;
        }
    }
}
