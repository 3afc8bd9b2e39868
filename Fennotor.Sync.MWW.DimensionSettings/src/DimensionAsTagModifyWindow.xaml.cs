/*
 * Dialog that picks one dimension type, one tag group and the download flag for a new mapping. The
 * caller fills both combo lists before ShowDialog, and on load the lists are bound with the first
 * item of each selected. Save copies the selections into the properties and sets ActionSave before
 * closing, while the exit button closes with ActionSave still false.
 */
using Fennotor.Sync.MWW.DimensionSettings.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Fennotor.Sync.MWW.DimensionSettings
{
    /// <summary>
    /// Interaction logic for DimensionAsTagModifyWindow.xaml
    /// </summary>
    public partial class DimensionAsTagModifyWindow : Window
    {
        public bool ActionSave { get; protected set; }
        public int DimensionTypeId { get; protected set; }
        public int TagGroupId { get; protected set; }
        public bool DownloadToUni { get; protected set; }
        public List<DimensionTypeComboItem> DimensionTypeComboList { get; set; }
        public List<TagGroupComboItem> TagGroupComboList { get; set; }

        public DimensionAsTagModifyWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ActionSave = false;
            SetupControls();
        }

        #region Private Methods
        /// <summary>
        /// Adds an id 0 "no mapping" choice to the caller's list, then sorts by id, so next to the
        /// caller's positive ids it becomes the default at index 0.
        /// </summary>
        public void SetupControls()
        {
            TagGroupComboList.Add(new TagGroupComboItem() { TagGroupId = 0, Name = "Not map towards Tag Group" });
            TagGroupComboList = TagGroupComboList.OrderBy(t => t.TagGroupId).ToList();
            cbDimensionType.ItemsSource = DimensionTypeComboList;
            cbDimensionType.SelectedIndex = 0;
            cbTagGroups.ItemsSource = TagGroupComboList;
            cbTagGroups.SelectedIndex = 0;
        }

        private void ButtonWindowExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            normalizeSaveData();
            ButtonWindowExit_Click(null, null);
        }

        private void normalizeSaveData()
        {
            ActionSave = true;
            DownloadToUni = cbDownloadToUni.IsChecked.Value;
            TagGroupId = ((TagGroupComboItem)cbTagGroups.SelectedItem).TagGroupId;
            DimensionTypeId = ((DimensionTypeComboItem)cbDimensionType.SelectedItem).DimensionTypeId;
        }
        #endregion
    }
}
