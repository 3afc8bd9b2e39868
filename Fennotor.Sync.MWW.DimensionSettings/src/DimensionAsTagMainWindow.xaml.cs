/*
 * Lets a user map dimension types, read through a SQL connection, to tag groups fetched from a
 * remote service, by editing an in-memory list of settings. Set IntegrationHost and ApiKey before
 * calling Setup, which reads the company id, builds an MWClient, loads the tag groups and fills
 * the grid. Adding goes through DimensionAsTagModifyWindow, whose combo lists are filtered so each
 * dimension type and each real tag group is used by at most one setting. Checkbox clicks copy the
 * grid state back into the list, and deleting is refused for types that have registry history. The
 * list is the caller's own instance, so every edit is visible through DimensionTagGroupList.
 */
using MWIntegration.Model;
using MWIntegrationClient;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.DimensionSettings.Models;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Global.Model;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;

namespace Fennotor.Sync.MWW.DimensionSettings
{
    /// <summary>
    /// Interaction logic for DimensionAsTagMainWindow.xaml
    /// </summary>
    public partial class DimensionAsTagMainWindow : Window
    {
        /// <summary>
        /// Connection supplied by Setup; used for the company id lookup, the row updates after an
        /// add and the in-use check before a delete.
        /// </summary>
        IUniClientConnection _conn;
        /// <summary>
        /// Settings being edited; this is the same list object passed to Setup, so changes reach
        /// the caller without copying.
        /// </summary>
        private List<DimensionAsTagGroupIntegrationSettingModel> _selectedDimensionTagGroupList;
        private List<DimensionTypeModel> _dimensionTypes;
        /// <summary>
        /// Rows bound to the grid; SetupGrid rebuilds them in place, so the grid always holds this
        /// one list instance.
        /// </summary>
        List<DimensionTypeListBoxItem> _listBoxItemSource = new List<DimensionTypeListBoxItem>();

        public List<DimensionAsTagGroupIntegrationSettingModel> DimensionTagGroupList
        {
            get { return _selectedDimensionTagGroupList; }
            protected set { _selectedDimensionTagGroupList = value; }
        }

        private MWClient _client;
        /// <summary>
        /// IntegrationHost and ApiKey are read when Setup builds the client, so they must be set
        /// before Setup is called.
        /// </summary>
        public string IntegrationHost { get; set; }
        private string _integrationCompanyId = "";
        /// <summary>
        /// Tag groups from the service plus a "None" entry with id 0, sorted by id; stays empty if
        /// the request returned no data.
        /// </summary>
        private List<TagGroupModel> _tagGroups = new List<TagGroupModel>();

        public string ApiKey { get; set; }

        public DimensionAsTagMainWindow()
        {
            InitializeComponent();
        }

        private void ButtonWindowExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btAdd_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the dialog closes; ActionSave is true only when its save
            // button was used.
            var dimensionTagMWItemAddWin = new DimensionAsTagModifyWindow();
            dimensionTagMWItemAddWin.DimensionTypeComboList = GetAvailableDimensionTypes();
            dimensionTagMWItemAddWin.TagGroupComboList = GetAvailableTagGroups();
            dimensionTagMWItemAddWin.ShowDialog();
            if (dimensionTagMWItemAddWin.ActionSave == true)
            {
                bool downloadToUni = dimensionTagMWItemAddWin.DownloadToUni;
                int dimensionTypeId = dimensionTagMWItemAddWin.DimensionTypeId;
                int tagGroupId = dimensionTagMWItemAddWin.TagGroupId;

                // The dialog leaves out dimension types that are already mapped, so each add keeps
                // one setting per type, and the lookups by DimensionTypeId elsewhere rely on that.
                _selectedDimensionTagGroupList.Add(new DimensionAsTagGroupIntegrationSettingModel()
                {
                    DimensionTypeId = dimensionTypeId,
                    TagGroupId = tagGroupId,
                    Deactivated = false,
                    DownloadToUni = downloadToUni
                });

                // Each statement sets a column to its own value, so no data changes; they only
                // touch the type row and its dimension rows for the chosen id.
                _conn.Execute($"update y..Dimensjonstype set systemnavn = systemnavn where ID ={dimensionTypeId.ToString()};");
                _conn.Execute($"update y..Dimensjon set ParentID = ParentID where DimType = {dimensionTypeId.ToString()};");

                // The rebuild selects the last row, which is the setting just added.
                SetupGrid();
            }
        }

        private void btDelete_Click(object sender, RoutedEventArgs e)
        {
            DeleteSetting();
        }

        private void CheckBox_Disable_Click(object sender, RoutedEventArgs e)
        {
            UpdateSelectedDimensionTagGroupListOnUIChanges();
        }

        private void CheckBox_DownloadToUni_Click(object sender, RoutedEventArgs e)
        {
            UpdateSelectedDimensionTagGroupListOnUIChanges();
        }

        /// <summary>
        /// The values are stored first because the client and the grid both need them, and the
        /// company id must be read before the tag groups are fetched.
        /// </summary>
        public void Setup(IUniClientConnection connection, List<DimensionTypeModel> dimensionTypes, List<DimensionAsTagGroupIntegrationSettingModel> dimensionTagGroupList)
        {
            _conn = connection;
            _dimensionTypes = dimensionTypes;
            DimensionTagGroupList = dimensionTagGroupList;
            try
            {
                _integrationCompanyId = _conn.GetSQL<string>("select SValue from t..MSSettings where SKey='MobileWorker_CompanyID';");
            }
            catch (System.Exception ex)
            {
                // The full exception text is shown, then the window is closed through the exit
                // handler.
                MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ButtonWindowExit_Click(null, null);
            }

            GetTagGroupsFromMobileWorker();
            SetupGrid();
        }

        #region Private Methods
        /// <summary>
        /// Rebuilds the grid rows from the settings list and resolves names by id; an unmatched id
        /// gives a null name, while tag group id 0 resolves to the "None" entry.
        /// </summary>
        private void SetupGrid()
        {
            _listBoxItemSource.Clear();

            foreach (DimensionAsTagGroupIntegrationSettingModel item in _selectedDimensionTagGroupList)
            {
                // To get saved TagGroupId is not balidate for regions with different Dimension types and tags. 
                if (item.TagGroupId == 0)
                {
                    // For a setting without a tag group, a group whose external id ends with
                    // ":dimtype" plus the type id is adopted, e.g. type 7 matches "x:dimtype7" but
                    // not "x:dimtype17"; the found id is written into the setting itself.
                    string tagGroupExtId = string.Format("dimtype{0}", item.DimensionTypeId);
                    // External ids were changed from null to an empty string when loaded, so
                    // EndsWith is never called on null here.
                    TagGroupModel tagGroup = _tagGroups.Where(t => t.TagGroupExtId.EndsWith(":" + tagGroupExtId)).FirstOrDefault();
                    if (tagGroup != null) item.TagGroupId = tagGroup.TagGroupId.Value;
                }

                string dtName = _dimensionTypes.Where(t => t.Id == item.DimensionTypeId).Select(a => a.Name).FirstOrDefault();
                string tgName = _tagGroups.Where(t => t.TagGroupId == item.TagGroupId).Select(a => a.Name).FirstOrDefault();

                _listBoxItemSource.Add(new DimensionTypeListBoxItem()
                {
                    DimensionTypeId = item.DimensionTypeId,
                    DimensionTypeName = dtName,
                    TagGroupName = tgName,
                    Disabled = item.Deactivated,
                    DownloadToUni = item.DownloadToUni
                });
            }

            datagrid.ItemsSource = _listBoxItemSource;
            // The same list is assigned to ItemsSource each time, so Refresh makes the grid
            // re-read its rows.
            if (_listBoxItemSource.Count > 0)
                datagrid.SelectedItem = _listBoxItemSource.Last();
            datagrid.Items.Refresh();
        }

        /// <summary>
        /// Fetches the tag groups with the stored host, company id and key; on failure it shows the
        /// message, closes the window and leaves _tagGroups unchanged.
        /// </summary>
        private void GetTagGroupsFromMobileWorker()
        {
            _client = new MWClient(IntegrationHost, _integrationCompanyId, ApiKey);
            OQuery q = OQuery.From("TagGroups");
            var res = _client.GET<List<TagGroupModel>>(q.ToString());
            if (res.Success == false)
            {
                MessageBox.Show("Failed get tag groups! " + res.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ButtonWindowExit_Click(null, null);
                return;
            }
            if (res.Data != null)
            {
                _tagGroups = res.Data;
                // The id 0 "None" entry gives unmapped settings a display name in SetupGrid and
                // sorts first.
                _tagGroups.Add(new TagGroupModel() { TagGroupId = 0, Name = "None" });
                _tagGroups = _tagGroups.OrderBy(t => t.TagGroupId).ToList();
                foreach (var item in _tagGroups)
                {
                    item.TagGroupExtId = item.TagGroupExtId == null ? "" : item.TagGroupExtId;
                }
            }
        }

        /// <summary>
        /// Copies the Disabled and DownloadToUni values of every grid row into the setting with the
        /// same dimension type, so each click resyncs all rows and not only the clicked one.
        /// </summary>
        private void UpdateSelectedDimensionTagGroupListOnUIChanges()
        {
            for (int i = 0; i < datagrid.Items.Count; i++)
            {
                DimensionTypeListBoxItem listItem = (DimensionTypeListBoxItem)datagrid.Items[i];
                DimensionAsTagGroupIntegrationSettingModel selItem = _selectedDimensionTagGroupList.Where(t => t.DimensionTypeId == listItem.DimensionTypeId).FirstOrDefault();
                if (selItem != null)
                {
                    selItem.Deactivated = listItem.Disabled;
                    selItem.DownloadToUni = listItem.DownloadToUni;
                }
            }
        }

        private void DeleteSetting()
        {
            if (datagrid.SelectedIndex >= 0)
            {
                DimensionTypeListBoxItem item = (DimensionTypeListBoxItem)datagrid.SelectedItem;
                // A dimension type with any registry history row of the dimension-as-tag kind is
                // refused before the confirmation prompt.
                if (_conn.GetSQL<int>(string.Format("select count(0) from t..MobileWorkerRegistryHistory WHERE IDRef = '{0}' AND TypeRef = {1}", item.DimensionTypeId, (int)RegistryHistoryTypes.DimensionTypeAsTag)) > 0)
                {
                    MessageBox.Show("Dimension type is in use already and can not be deleted!", "Warning");
                    return;
                }
                // Confirmation uses the Windows Forms message box; removal changes only the
                // in-memory list and runs no database statement.
                if (System.Windows.Forms.MessageBox.Show("Are you sure want delete?", "Attention", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                {
                    DimensionAsTagGroupIntegrationSettingModel deleteItem = _selectedDimensionTagGroupList.Where(t => t.DimensionTypeId == item.DimensionTypeId).FirstOrDefault();
                    _selectedDimensionTagGroupList.Remove(deleteItem);
                    SetupGrid();
                }
            }
        }

        /// <summary>
        /// Offers only dimension types that no setting uses yet, which keeps one setting per type.
        /// </summary>
        private List<DimensionTypeComboItem> GetAvailableDimensionTypes()
        {
            List<DimensionTypeComboItem> list = new List<DimensionTypeComboItem>();
            foreach (var dtItem in _dimensionTypes)
            {
                if (_selectedDimensionTagGroupList.Where(t => t.DimensionTypeId == dtItem.Id).Any() == false)
                {
                    list.Add(new DimensionTypeComboItem() { DimensionTypeId = dtItem.Id, Name = dtItem.Name });
                }
            }
            return list;
        }

        /// <summary>
        /// Offers only tag groups that no setting maps and whose id is above 0, so the "None" entry
        /// and null ids are left out; the dialog adds its own id 0 choice.
        /// </summary>
        private List<TagGroupComboItem> GetAvailableTagGroups()
        {
            List<TagGroupComboItem> list = new List<TagGroupComboItem>();
            foreach (var tgItem in _tagGroups)
            {
                if (_selectedDimensionTagGroupList.Where(t => t.TagGroupId == tgItem.TagGroupId).Any() == false)
                {
                    if (tgItem.TagGroupId > 0)
                        list.Add(new TagGroupComboItem() { TagGroupId = tgItem.TagGroupId.Value, Name = tgItem.Name });
                }
            }
            return list;
        }
        #endregion
    }
}
