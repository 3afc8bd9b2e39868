/*
 * Modal picker that loads cost center groups from the workforce service when it is shown and
 * reports the user's choice back to the caller. The view model is created in the constructor and
 * fetches the group list on Loaded. On Save, the selected group ID is resolved to a group object
 * before the window closes. Callers read ActionSave and CostCenterGroup after the dialog has
 * closed.
 */
using Fennotor.Interop.UniV3.UserConnections;
using MWIntegration.Model;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Fennotor.Sync.MWW.DimensionSettings.CostCenter
{
    /// <summary>
    /// Interaction logic for DimensionAsCostCenterSelectMWGroup.xaml
    /// </summary>
    public partial class DimensionAsCostCenterSelectMWGroup : Window
    {
        private readonly DimensionAsCostCenterSelectMWGroupViewModel _viewModel;

        public bool ActionSave { get; protected set; }
        public CostCenterGroupModel CostCenterGroup { get; protected set; }

        public DimensionAsCostCenterSelectMWGroup(IUniClientConnection conn)
        {
            InitializeComponent();
            _viewModel = new DimensionAsCostCenterSelectMWGroupViewModel(conn);
            DataContext = _viewModel;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ActionSave = false;
            SetupControls();
        }

        private void ButtonWindowExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            normalizeSaveData();

            ButtonWindowExit_Click(null, null);
        }

        public void SetupControls()
        {
            _viewModel.GetCostCenterGroups();
        }

        #region Private functions

        private void normalizeSaveData()
        {
            // Nothing is saved when the list is empty or the selection is still the -1 default, so
            // ActionSave stays false. Single throws if no group, or more than one group, has the
            // selected ID.
            if (_viewModel.CostCenterGroups.Count == 0 || _viewModel.SelectedCostCenterGroupMwId == -1)
                return;

            ActionSave = true;
            CostCenterGroup = _viewModel.CostCenterGroups.Single(x => x.CostCenterGroupId == _viewModel.SelectedCostCenterGroupMwId);
        }

        #endregion
    }
}
