using Fennotor.Interop.UniV3.UserConnections;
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
    /// Interaction logic for DimensionDepartamentMainWindow.xaml
    /// </summary>
    public partial class DimensionDepartamentMainWindow : Window
    {

        /// <summary>
        /// DimensionAsDepartament configured in this window
        /// </summary>
        public DimensionAsDepartamentIntegrationSettingModel DimensionAsDepartament { get; protected set; }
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

        public DimensionDepartamentMainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initial setup of the main window
        /// </summary>
        /// <param name="connection">Uni app server connection</param>
        /// <param name="dimensionTypes">List of avaialble dimensios from UNI</param>
        /// <param name="dimensionAsDepartament">The dimension as departament configured for the insttance</param>
        public void Setup(IUniClientConnection connection, List<DimensionTypeModel> dimensionTypes, DimensionAsDepartamentIntegrationSettingModel dimensionAsDepartament)
        {
            // save received setup info
            _conn = connection;
            _dimensionTypes = dimensionTypes;
            // save our configured setting, the settings may not exist that is the reason for the null
            DimensionAsDepartament = dimensionAsDepartament;

            SetupControls();
        }

        /// <summary>
        /// Format and prepare grid and eye candy
        /// </summary>
        private void SetupControls()
        {
            if (CkeckDimensionTypeAsDepartamentAlreadyInUse())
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
            if (DimensionAsDepartament != null && DimensionAsDepartament.DimensionTypeId > 0)
            {
                string dimensionTypeName = _dimensionTypes.Where(t => t.Id == DimensionAsDepartament.DimensionTypeId).Select(a => a.Name).FirstOrDefault();
                ListBoxItemSource.Add(new DimensionTypeListBoxItem()
                {
                    DimensionTypeId = DimensionAsDepartament.DimensionTypeId,
                    DimensionTypeName = dimensionTypeName,
                    Disabled = DimensionAsDepartament.Deactivated,
                    DownloadToUni = DimensionAsDepartament.DownloadToUni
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
        /// SetDeactivated
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnChecked(object sender, RoutedEventArgs e)
        {
            SetDymensionTypeSyncEnableDisable(true);
        }

        /// <summary>
        /// Clear Deactivated
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnUnchecked(object sender, RoutedEventArgs e)
        {
            SetDymensionTypeSyncEnableDisable(false);
        }

        /// <summary>
        /// Set Download To UNI
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_DownloadToUni_Click(object sender, RoutedEventArgs e)
        {
            bool Checked = ((CheckBox)sender).IsChecked.Value;
            SetDymensionTypeDownloadEnableDisable(Checked);
        }

        /// <summary>
        /// Set enable/disable show in sync
        /// </summary>
        /// <param name="Checked"></param>
        private void SetDymensionTypeSyncEnableDisable(bool Checked)
        {
            DimensionAsDepartament.Deactivated = Checked;
        }

        /// <summary>
        /// Seet enable/diable show in download
        /// </summary>
        /// <param name="Checked"></param>
        private void SetDymensionTypeDownloadEnableDisable(bool Checked)
        {
            DimensionAsDepartament.DownloadToUni = Checked;
        }

        /// <summary>
        /// Button Click on Insert
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btAdd_Click(object sender, RoutedEventArgs e)
        {
            if (CkeckDimensionTypeAsDepartamentAlreadyInUse())
            {
                MessageBox.Show("Dimension type is in use already and can not be changed!", "Warning");
                return;
            }

            // add fails if exists already
            if (DimensionAsDepartament?.DimensionTypeId > 0)
            {
                MessageBox.Show("Modify not allowed. Delete existing configuration and add new!", "Warning");
            }
            else
            {
                DimensionAsDepartamentModifyWindow win = new DimensionAsDepartamentModifyWindow();
                win.DimensionTypeComboList = GetAvailableDimensionTypes();
                win.ShowDialog();

                if (win.ActionSave)
                {
                    // set new values
                    int DimensionType = win.DimensionTypeId;
                    if (DimensionAsDepartament == null)
                        DimensionAsDepartament = new DimensionAsDepartamentIntegrationSettingModel();
                    DimensionAsDepartament.DimensionTypeId = DimensionType;
                    DimensionAsDepartament.DownloadToUni = false;
                    DimensionAsDepartament.Deactivated = false;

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
                if (DimensionAsDepartament?.DimensionTypeId != typ.Id)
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
            if (CkeckDimensionTypeAsDepartamentAlreadyInUse())
            {
                MessageBox.Show("Dimension type is in use already and can not be deleted!", "Warning");
                return;
            }

            if (DimensionAsDepartament != null && System.Windows.Forms.MessageBox.Show("Are you sure want delete?", "Attention", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            {
                DimensionAsDepartament.DimensionTypeId = 0;
                SetupGrid();
            }
            
        }

        /// <summary>
        /// Check if already in use
        /// </summary>
        /// <returns></returns>
        private bool CkeckDimensionTypeAsDepartamentAlreadyInUse()
        {
            return _conn.GetSQL<int>($"select count(0) from t..MobileWorkerRegistryHistory WHERE TypeRef = {(int)RegistryHistoryTypes.DepartamentAsDimension}") > 0;
        }

    }
}
