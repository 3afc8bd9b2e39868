/*
 * Shows one row per activity, read from the database with its optional mobile workforce link, and
 * lets the user pick one group per row with radio buttons. Setup must run before ShowDialog,
 * because it reads the company settings, loads the rows and creates the service client. Each radio
 * change goes through ManageTimeartAsTypeDictionary. For linked activities it first checks remote
 * usage of the current type, then asks the service to change the type, and only then records the
 * new group in the shared dictionary. Any refusal or failure reloads the rows, so the radio
 * buttons show the stored group again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using Fennotor.Connections.Uni;
using Fennotor.Connections.Uni.Extensions;
using System.Collections.Generic;
using Dapper;
using MWIntegrationClient;
using Fennotor.Sync.MWW.Global;
using Fennotor.Sync.MWW.Global.Common;
using MWIntegration.Model;
using System.Windows.Input;

namespace Fennotor.Sync.MWW.TimeartsSettings
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
      
        /// <summary>
        /// Connection details copied from the caller's connection in Setup; every later database
        /// call opens a fresh connection from them.
        /// </summary>
        private UniConnectionInfo _uniClient;
        public List<TimeartItem> TimeartItemList { get;set; }
        /// <summary>
        /// Map from activity id to chosen group. The caller passes its own instance, so changes
        /// made here are visible to it after the dialog closes.
        /// </summary>
        private Dictionary<int,TimeartTypeGroupEnum> _TimeartsAsTypesDictionary;
        public Dictionary<int,TimeartTypeGroupEnum> TimeartsAsTypesListDictionary
        {
            get
            {
                return _TimeartsAsTypesDictionary;
            }
            set
            {
                _TimeartsAsTypesDictionary = value;
            }
        }
        public string IntegrationHost { get; set; }
        public string ApiKey { get; set; }

        private MWClient client;
        /// <summary>
        /// Company number and company id, read from settings in Setup. While either is empty, the
        /// usage check refuses every change of a linked activity and the remote type change is
        /// skipped.
        /// </summary>
        private string conf_CompanyMwExternalStringId = "";
        private string IntegrationCompanyId = "";

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns false, and the caller then never shows the dialog, when the settings cannot be
        /// read or when some activity is already linked remotely but no API key is set.
        /// </summary>
        public bool Setup(Fennotor.Interop.UniV3.UserConnections.IUniClientConnection conn)
        {
            _uniClient = new UniConnectionInfo
            {
                ClientNo = conn.ClientNo,
                ClientYear = conn.ClientYear,
                DataSource = conn.DataSource,
                ModuleId = conn.ModuleID,
                Password = conn.Password,
                UniUserId = conn.UniUserID,
                UserId = conn.UserID
            };

            try
            {
                conf_CompanyMwExternalStringId = conn.GetSQL<string>(
                    "select SValue from t..MSSettings where SKey='MobileWorker_CompanyNumber';");
                IntegrationCompanyId = conn.GetSQL<string>("select SValue from t..MSSettings where SKey='MobileWorker_CompanyID';");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ButtonWindowExit_Click(null, null);
                return false;
            }

            LoadDataFromUni();
            if (string.IsNullOrEmpty(ApiKey) && TimeartItemList != null && TimeartItemList.Any(x => x.MwId != null && x.MwId > 0))
            {
                MessageBox.Show("Vennligst lagre API nøkkel og prøv igjen.");
                return false;
            }
            client = new MWClient(IntegrationHost,IntegrationCompanyId,ApiKey);
            return true;
        }

        private void ButtonWindowExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Rebuilds the row list from the database and the dictionary. Besides the first load, it
        /// is also called to undo a rejected radio change, because rebuilding the rows resets every
        /// radio button from its OneWay binding.
        /// </summary>
        private void LoadDataFromUni()
        {
            datagridTimearts.ItemsSource = new List<TimeartItem>();

            if (_TimeartsAsTypesDictionary == null)
            {
                _TimeartsAsTypesDictionary = new Dictionary<int, TimeartTypeGroupEnum>();
            }
            try
            {
                // Dapper maps these columns to TimeartItem properties by name without regard to
                // case, so MobileWorkerRegistryHistoryId fills MobileWorkerRegistryhistoryId. The
                // left join keeps activities without a history row, and those get null ids.
                // Activities whose id equals a numeric article number of ArticleType 3 are left
                // out.
                string query = string.Format(@"
SET DATEFORMAT dmy;
SELECT ActivityId AS HourTypeId,
ActivityName AS HourTypeName,
rh.Id AS MobileWorkerRegistryHistoryId,
rh.MwId
FROM t..Activities AS ac
left join t..MobileWorkerRegistryHistory rh on rh.IDRef = cast(ac.ActivityID as varchar) AND rh.TypeRef = {0}
WHERE ActivityID NOT IN (
SELECT TRY_CONVERT(DECIMAL(38,0),Varenr) AS Varenr
FROM c..varer
WHERE ISNULL(ArticleType,-1)=3
AND Varenr <> '-'
AND (ISNUMERIC(Varenr + '.0e0')=1))
ORDER BY ActivityID ASC;", (int)RegistryHistoryTypes.HourType);
                List<TimeartItem> tempList = new List<TimeartItem>();
                using (var conn = _uniClient.OpenConnection())
                {
                    tempList = conn.Query<TimeartItem>(query).ToList();
                }
                if (tempList.Any())
                {
                    // Exactly one of the three flags is set per row, and the radio buttons display
                    // it. An activity missing from the dictionary, or mapped to any other value,
                    // shows as Event.
                    foreach(TimeartItem hType in tempList)
                    {
                        if (_TimeartsAsTypesDictionary.ContainsKey(hType.HourTypeId))
                        {
                            switch(_TimeartsAsTypesDictionary[hType.HourTypeId])
                            {
                                case TimeartTypeGroupEnum.EventType:
                                    hType.TimeartIsMwEventType = true;
                                    break;
                                case TimeartTypeGroupEnum.HourType:
                                    hType.TimeartIsMwHourStatus = true;
                                    break;
                                case TimeartTypeGroupEnum.ExpenseType:
                                    hType.TimeartIsMwExpenseType = true;
                                    break;
                                default:
                                    hType.TimeartIsMwEventType = true;
                                    break;
                            }
                        } else
                        {
                            hType.TimeartIsMwEventType = true;
                        }
                    }
                    TimeartItemList = tempList;
                    datagridTimearts.ItemsSource = TimeartItemList;
                    datagridTimearts.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("No timearts found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (System.Data.EvaluateException ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// GroupName carries the row's HourTypeId as text, which also keeps the three buttons of
        /// one row in their own group; it is parsed back to find the row.
        /// </summary>
        private void RadioButtonEvent_Checked(object sender, RoutedEventArgs e)
        {
            var ID = ((RadioButton)sender).GroupName;
            ManageTimeartAsTypeDictionary(TimeartItemList.First(x => x.HourTypeId == StringToInt(ID)), TimeartTypeGroupEnum.EventType);
        }

        private void RadioButtonHour_Checked(object sender, RoutedEventArgs e)
        {
            var ID = ((RadioButton)sender).GroupName;
            ManageTimeartAsTypeDictionary(TimeartItemList.First(x => x.HourTypeId == StringToInt(ID)), TimeartTypeGroupEnum.HourType);
        }

        private void RadioButtonExpense_Checked(object sender, RoutedEventArgs e)
        {
            var ID = ((RadioButton)sender).GroupName;
            ManageTimeartAsTypeDictionary(TimeartItemList.First(x => x.HourTypeId == StringToInt(ID)), TimeartTypeGroupEnum.ExpenseType);
        }

        /// <summary>
        /// Applies a group change in order: usage check, remote change, then the local record. The
        /// local dictionary is updated only when the earlier steps pass. Rows without a registry
        /// history id skip both remote steps and are recorded directly.
        /// </summary>
        private void ManageTimeartAsTypeDictionary(TimeartItem hourType, TimeartTypeGroupEnum typeGroup)
        {
            if (hourType == null || hourType.HourTypeId <= 0)
                return;

            // The usage check can be switched off with Ctrl+Shift+Tab; the remote type change
            // below still runs for linked rows.
            if (!_SkipRegisteredHoursValidation && hourType.MobileWorkerRegistryhistoryId > 0)
            {
                if (!CanChangeHourTypeDictionary(hourType, typeGroup))
                {
                    return;
                }
            }

            // A declined confirmation or a failed remote change reloads the rows, so the clicked
            // radio button returns to the stored group.
            if (hourType.MobileWorkerRegistryhistoryId > 0
                && !ChangeTimeartTaskEventType(hourType, typeGroup))
            {
                LoadDataFromUni();
                return;
            }

            if (_TimeartsAsTypesDictionary.ContainsKey(hourType.HourTypeId))
            {
                _TimeartsAsTypesDictionary[hourType.HourTypeId] = typeGroup;
            }
            else
            {
                _TimeartsAsTypesDictionary.Add(hourType.HourTypeId, typeGroup);
            }
            using (var conn = _uniClient.OpenConnection())
            {
                conn.Execute($"update t..Activities set ActivityId={hourType.HourTypeId} where ActivityId={hourType.HourTypeId};", null);
            }
        }

        /// <summary>
        /// Asks the service how often the activity has been used under its current group, taken
        /// from the dictionary or Event when absent. The change is allowed only if the request
        /// succeeds and no statistic reports a use above zero; an empty or null statistics list
        /// counts as unused.
        /// </summary>
        private bool CanChangeHourTypeDictionary(TimeartItem hourType,TimeartTypeGroupEnum typeGroup)
        {
            if (string.IsNullOrEmpty(conf_CompanyMwExternalStringId)
                || string.IsNullOrEmpty(IntegrationCompanyId))
            {
              LoadDataFromUni();
              return false;
            }

            TimeartTypeGroupEnum currentTypeGroup = TimeartsAsTypesListDictionary.ContainsKey(hourType.HourTypeId) ? TimeartsAsTypesListDictionary[hourType.HourTypeId] : TimeartTypeGroupEnum.EventType;            

            var response = FetchTypeChangeStatistics(hourType, currentTypeGroup);
            
            if (!response.Success 
                || (response.Data != null && response.Data.Any(stat => stat.NumberOfUses > 0)))
            {
                LoadDataFromUni();
                MessageBox.Show(response.Success == false ? 
                    "Spørring etter timeregistrerings statestikk mot MobileWorker feilet:\n" + response.Message
                    : "Timearten har registrerte timer på MobileWorker og kan derfor ikke endres.", 
                    "Feilmelding", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a query string against the statistics endpoint of the given group. It filters on
        /// the remote id when MwId is above zero, with a null MwId counting as not above zero, and
        /// otherwise on the external id. For example, MwId 42 gives m =&gt; m.HourTypeId eq 42,
        /// while no MwId with company number 100 and activity 7 gives m =&gt; m.HourTypeExtId eq
        /// '100:7'.
        /// </summary>
        private ExecuteResult<List<HourTypeStatistic>> FetchTypeChangeStatistics(TimeartItem hourType, TimeartTypeGroupEnum typeGroup)
        {
            string filter = (hourType.MwId > 0) ? $"Id eq {hourType.MwId}" : $"ExtId eq '{conf_CompanyMwExternalStringId}:{hourType.HourTypeId}'";
            
            string queryUrl;
            
            if (typeGroup == TimeartTypeGroupEnum.HourType)
            {
                queryUrl = "HourTypes/Statistics";
            } 
            else if (typeGroup == TimeartTypeGroupEnum.ExpenseType)
            {
                queryUrl = "ExpenseTypes/Statistics";
            }
            else
            {
                queryUrl = "AdditionalHourTypes/Statistics";
            }

            return client.GET<List<HourTypeStatistic>>(OQuery.From(queryUrl)
                .Where("m => m.HourType" + filter)
                .Select("NumberOfUses").ToString());
        }

        /// <summary>
        /// Asks the user to confirm, then posts the change to the endpoint for the new group. The
        /// remote type is addressed by MwId when above zero, or else by the same company:activity
        /// external id used for statistics. Returns true when the service accepted the change or
        /// when company settings are empty. Returns false when the user answers No or the request
        /// fails.
        /// </summary>
        private bool ChangeTimeartTaskEventType(TimeartItem hourType, TimeartTypeGroupEnum typeGroup)
        {
            if (string.IsNullOrEmpty(conf_CompanyMwExternalStringId)
                || string.IsNullOrEmpty(IntegrationCompanyId))
                return true;

            bool wasChanged = false;
            if(MessageBox.Show("Are you sure want change type?\nChange of type will remove properties of previous type configuration.","",MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                ExecuteResult<Object> response;
                switch (typeGroup)
                {
                    case TimeartTypeGroupEnum.HourType:
                        HourTypeModel hourTypeUpdate = new HourTypeModel();
                        if(hourType.MwId > 0)
                        {
                            hourTypeUpdate.HourTypeId = hourType.MwId;
                        }
                        else
                        {
                            hourTypeUpdate.HourTypeExtId = conf_CompanyMwExternalStringId + ":" + hourType.HourTypeId;
                        }
                        // For Hour, the id returned by the change request is used to patch the
                        // resulting hour type with IsWorkHour set. The final response is the patch
                        // result, so a failed patch counts as a failed change.
                        response = client.POST("ChangeToHourTypes",hourTypeUpdate);
                        if (response.Success)
                        {
                            hourTypeUpdate.IsWorkHour = true;
                            response = client.PATCH($"HourTypes/{response.Data}", hourTypeUpdate);
                        }
                        break;
                    case TimeartTypeGroupEnum.ExpenseType:
                        ExpenseTypeModel expenseTypeUpdate = new ExpenseTypeModel();
                        if (hourType.MwId > 0)
                        {
                            expenseTypeUpdate.ExpenseTypeId = hourType.MwId;
                        }
                        else
                        {
                            expenseTypeUpdate.ExpenseTypeExtId = conf_CompanyMwExternalStringId + ":" + hourType.HourTypeId;
                        }
                        response = client.POST("ChangeToExpenseTypes",expenseTypeUpdate);
                        break;
                    default:
                        AdditionalHourTypeModel additionalHourTypeUpdate = new AdditionalHourTypeModel();
                        if (hourType.MwId > 0)
                        {
                            additionalHourTypeUpdate.AdditionalHourTypeId = hourType.MwId;
                        }
                        else
                        {
                            additionalHourTypeUpdate.AdditionalHourTypeExtId = conf_CompanyMwExternalStringId + ":" + hourType.HourTypeId;
                        }
                        response = client.POST("ChangeToAdditionalHourTypes", additionalHourTypeUpdate);
                        break;
                }
                if (!response.Success)
                {
                    // A failure whose message contains this code is treated the same as success.
                    if(response.Message.Contains(Constants.ITEM_DOES_NOT_EXIST))
                    {
                        wasChanged = true;
                    } 
                    else
                    {
                        MessageBox.Show("Change timeart to other task event type failed. Error: "
                        + response.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    wasChanged = true;
                }
            }
            return wasChanged;
        }

        /// <summary>
        /// Off by default; toggled by Window_KeyDown and read only by
        /// ManageTimeartAsTypeDictionary.
        /// </summary>
        private bool _SkipRegisteredHoursValidation;

        private int StringToInt(string value)
        {
            int returnValue = 0;
            if (int.TryParse(value, out returnValue))
            {
                return returnValue;
            }
            return 0;
        }

        /// <summary>
        /// Ctrl+Shift+Tab flips the usage-check bypass and reports the new state in a message box;
        /// each press toggles it again.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                if (!_SkipRegisteredHoursValidation)
                {
                    _SkipRegisteredHoursValidation = true;
                    MessageBox.Show("Allow change timeart group type enabled!");
                    return;
                }
                _SkipRegisteredHoursValidation = false;
                MessageBox.Show("Allow change timeart group type disbled!");
            }
        }
    }
    /// <summary>
    /// external list class
    /// </summary>
    public class TimeartItem
    {
        public int HourTypeId { get; set; }
        public string HourTypeName { get; set; }
        public bool TimeartIsMwHourStatus { get; set; }
        public bool TimeartIsMwEventType { get; set; }
        public bool TimeartIsMwExpenseType { get; set; }
        /// <summary>
        /// Null when no registry history row was joined. A null id is not above zero, so such rows
        /// skip both remote steps.
        /// </summary>
        public int? MobileWorkerRegistryhistoryId { get; set; }
        /// <summary>
        /// Remote id from the history row; when it is null or zero, the service is addressed by
        /// external id instead.
        /// </summary>
        public int? MwId { get; set; }

     
    }
    /// <summary>
    /// Row shape of the statistics response. Only NumberOfUses is selected in the query and read by
    /// the usage check.
    /// </summary>
    public class HourTypeStatistic
    {
        /// <summary>
        /// Unique identifier
        /// </summary>
        public int HourTypeId { get; set; }

        /// <summary>
        /// External key for the hour type
        /// </summary>
        public string HourTypeExtId { get; set; }

        /// <summary>
        /// Name of hour type
        /// </summary>
        public string HourType { get; set; }

        /// <summary>
        /// Number of times this hour type has been registered in a registration
        /// </summary>
        public int NumberOfUses { get; set; }
    }
}
