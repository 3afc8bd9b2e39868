using Fennotor.Sync.MWW.DimensionSettings.Models;
using System.Collections.Generic;
using System.Windows;

namespace Fennotor.Sync.MWW.DimensionSettings
{
    /// <summary>
    /// Interaction logic for DimensionAsCostCenterModifyWindow.xaml
    /// </summary>
    public partial class DimensionAsCostCenterModifyWindow : Window
    {
        /// <summary>
        /// bool indicating if save action started
        /// </summary>
        public bool ActionSave { get; protected set; }
        /// <summary>
        /// Id of the saved dimension type
        /// </summary>
        public int DimensionTypeId { get; protected set; }
        /// <summary>
        /// List of available dimension type taht is recceived from the calling instance
        /// </summary>
        public List<DimensionTypeComboItem> DimensionTypeComboList { get; set; }

        public DimensionAsCostCenterModifyWindow()
        {
            InitializeComponent();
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

        /// <summary>
        /// Setup the windows controls
        /// </summary>
        public void SetupControls()
        {
            cbDimensionType.ItemsSource = DimensionTypeComboList;
            cbDimensionType.SelectedIndex = 0;
        }

        /// <summary>
        /// Normalize and save the infromation 
        /// </summary>
        private void normalizeSaveData()
        {
            if (!(cbDimensionType.SelectedItem is DimensionTypeComboItem selected))
                return;
            ActionSave = true;
            DimensionTypeId = selected.DimensionTypeId;
        }
    }
}
