/*
 * Shows business database activities and lets staff map each one to an event, hour or expense
 * type. The choices are kept in a dictionary keyed by activity ID that MainGUI supplies and reads
 * back. Setup reads two company settings, fills the list and then builds the integration client.
 * Each radio button's GroupName holds the activity ID, so its Checked handler passes that ID and
 * the new type to ManageTimeartAsTypeDictionary. That method may check remote usage and ask the
 * service to convert the type, and it reloads the list whenever a change is refused.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Global;
using MWIntegrationClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Fennotor.Sync.MWW.TimeartsSettings
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaced with a new list on each successful load, and bound as the ListBox source.
        /// </summary>
        public List<TimeartItem> TimeartItemList { get; set; }
        private IUniClientConnection conn;
        

        /// <summary>
        /// Shared with MainGUI by reference, so entries added or changed here are visible to the
        /// caller without copying.
        /// </summary>
        private Dictionary<int, TimeartTypeGroupEnum> _TimeartsAsTypesDictionary { get; set; }
        public Dictionary<int, TimeartTypeGroupEnum> TimeartsAsTypesListDictionary
        {
            set { _TimeartsAsTypesDictionary = value; }
            get
            {
                return _TimeartsAsTypesDictionary;
            }
        }

        /// <summary>
        /// Created at the end of Setup; the remote checks and conversions below rely on it.
        /// </summary>
        MWIntegrationClient.MWClient client;
        public string IntegrationHost { get; set; }
        public string ApiKey { get; set; }

        /// <summary>
        /// Both values stay empty unless the settings query succeeds. When either is empty, the
        /// usage check is skipped and ChangeTimeartTaskEventType returns true without contacting
        /// the service.
        /// </summary>
        private string conf_CompanyMwExternalStringId = "";
        private string IntegrationCompanyId = "";

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must run after TimeartsAsTypesListDictionary, IntegrationHost and ApiKey are assigned.
        /// The load below reads the dictionary, and the client is built from the host and key.
        /// </summary>
        public void Setup(IUniClientConnection connection)
        {
            conn = connection;

            try
            {
                // Reads the external company number and the integration company ID from the
                // settings table. The number prefixes every external ID sent to the service.
                conf_CompanyMwExternalStringId = conn.GetSQL<string>("select SValue from t..MSSettings where SKey='MobileWorker_CompanyNumber';");
                IntegrationCompanyId = conn.GetSQL<string>("select SValue from t..MSSettings where SKey='MobileWorker_CompanyID';");
            }
            catch (Exception ex)
            {
                // Shows the full exception text, then closes the window through the exit handler.
                MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.ButtonWindowExit_Click(null, null);
            }

            LoadDataFromUni();

            client = new MWClient(IntegrationHost, IntegrationCompanyId, ApiKey);
        }
        

        private void ButtonWindowExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Rebuilds the whole list from the database and the dictionary. Every rejected change
        /// calls this, so the radio buttons return to the stored mapping.
        /// </summary>
        private void LoadDataFromUni()
        {
            // Clears the list first, so an empty result or a caught error leaves no stale rows on
            // screen.
            datagridTimearts.ItemsSource = new List<TimeartItem>();

            if (_TimeartsAsTypesDictionary == null)
            {
                _TimeartsAsTypesDictionary = new Dictionary<int, TimeartTypeGroupEnum>();
            }

            if (conn != null)
            {
                try
                {
                    // Returns activities whose ID does not match any numeric article number of
                    // article type 3. Appending '.0e0' makes ISNUMERIC reject values that already
                    // contain a decimal point or an exponent. Each remaining value is converted to
                    // DECIMAL(38,0) for the comparison with ActivityID.
                    string InfoDataInOneTimeArt = @"
SET DATEFORMAT dmy;
SELECT ActivityID, ActivityName
FROM t..Activities
WHERE ActivityID NOT IN (
    SELECT TRY_CONVERT(DECIMAL(38,0),Varenr) AS Varenr
    FROM c..varer
    WHERE ISNULL(ArticleType,-1)=3
    AND Varenr <> '-'
    AND (ISNUMERIC(Varenr + '.0e0')=1))
ORDER BY ActivityID ASC;";

                    DataTable dt2 = conn.ExecuteDataTable(InfoDataInOneTimeArt);
                    if (dt2 != null && dt2.Rows.Count > 0)
                    {

                        TimeartItemList = new List<TimeartItem>();

                        int timeartID = 0;

                        bool isTimeartHour = false;
                        bool isTimeartEvent = false;
                        bool isTimeartExpense = false;

                        foreach (DataRow reader_row in dt2.Rows)
                        {
                            
                            // The flags are reset for every row, so one activity's type never
                            // carries over to the next.
                            isTimeartHour = false;
                            isTimeartEvent = false;
                            isTimeartExpense = false;

                            // A value that is not an integer makes int.Parse throw here.
                            timeartID = int.Parse(reader_row["ActivityID"].ToString());

                            // For example, with a dictionary of {5: HourType}, row 5 gets only the
                            // Hour flag set. Row 7 has no entry and falls to the else branch as
                            // Event.
                            if (_TimeartsAsTypesDictionary.ContainsKey(timeartID))
                            {
                                switch (_TimeartsAsTypesDictionary[timeartID])
                                {
                                    case TimeartTypeGroupEnum.EventType:
                                        isTimeartEvent = true;
                                        break;
                                    case TimeartTypeGroupEnum.HourType:
                                        isTimeartHour = true;
                                        break;
                                    case TimeartTypeGroupEnum.ExpenseType:
                                        isTimeartExpense = true;
                                        break;
                                    // Any other stored value is shown as Event, so each row always
                                    // has exactly one flag set.
                                    default:
                                        isTimeartEvent = true;
                                        break;
                                }
                            }
                            else
                            {
                                isTimeartEvent = true;
                            }

                            TimeartItemList.Add(new TimeartItem(
                                timeartID,
                                reader_row["ActivityName"].ToString(),
                                isTimeartHour,
                                isTimeartEvent,
                                isTimeartExpense
                                ));
                        }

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

                    MessageBox.Show(ex.Message.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Connection\tobject\tis\tnull.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        private void RadioButtonEvent_Checked(object sender, RoutedEventArgs e)
        {
            // GroupName is bound to TimeartID in the item template, so it carries the activity ID
            // as a string.
            string strID = ((RadioButton)sender).GroupName;
            ManageTimeartAsTypeDictionary(strID, TimeartTypeGroupEnum.EventType);
        }

        private void RadioButtonHour_Checked(object sender, RoutedEventArgs e)
        {
            string strID = ((RadioButton)sender).GroupName;
            ManageTimeartAsTypeDictionary(strID, TimeartTypeGroupEnum.HourType);
        }

        private void RadioButtonExpense_Checked(object sender, RoutedEventArgs e)
        {
            string strID = ((RadioButton)sender).GroupName;
            ManageTimeartAsTypeDictionary(strID, TimeartTypeGroupEnum.ExpenseType);
        }

        /// <summary>
        /// A zero or non-numeric ID does nothing. With the toggle off and both company settings
        /// present, the activity is checked first. It asks the statistics endpoint that matches the
        /// activity's current type, refuses if NumberOfUses is above zero, and then asks the
        /// service to convert. With the toggle on, it only converts. A type is stored and the row
        /// updated only after every step succeeds.
        /// </summary>
        private void ManageTimeartAsTypeDictionary(string strID, TimeartTypeGroupEnum typeGroup)
        {
            int timeartID = StringToInt(strID);

            if (timeartID > 0)
            {
                if (!_AllowChangeGroupType)
                {
                    if (!string.IsNullOrEmpty(conf_CompanyMwExternalStringId) && !string.IsNullOrEmpty(IntegrationCompanyId))
                    {
                        // An activity with no entry counts as EventType, matching how
                        // LoadDataFromUni displays it.
                        TimeartTypeGroupEnum prevTimeartType = _TimeartsAsTypesDictionary.ContainsKey(timeartID) ? _TimeartsAsTypesDictionary[timeartID] : TimeartTypeGroupEnum.EventType;

                        ExecuteResult<List<HourTypeStatistic>> result;
                        if (prevTimeartType == TimeartTypeGroupEnum.EventType)
                        {
                            // The external ID filter combines the company number and the activity
                            // ID. For example, company number 12 and ID 5 produce '12:5'.
                            result = client.GET<List<HourTypeStatistic>>(MWIntegrationClient.OQuery.From("AdditionalHourTypes/Statistics").Where($"m => m.HourTypeExtId eq '{conf_CompanyMwExternalStringId}:{strID}'").Select("NumberOfUses").ToString());
                        }
                        else if (prevTimeartType == TimeartTypeGroupEnum.ExpenseType)
                        {
                            result = client.GET<List<HourTypeStatistic>>(MWIntegrationClient.OQuery.From("ExpenseTypes/Statistics").Where($"m => m.HourTypeExtId eq '{conf_CompanyMwExternalStringId}:{strID}'").Select("NumberOfUses").ToString());
                        }
                        else if (prevTimeartType == TimeartTypeGroupEnum.HourType)
                        {
                            result = client.GET<List<HourTypeStatistic>>(MWIntegrationClient.OQuery.From("HourTypes/Statistics").Where($"m => m.HourTypeExtId eq '{conf_CompanyMwExternalStringId}:{strID}'").Select("NumberOfUses").ToString());
                        }
                        else
                        {
                            // Any other stored type gets a freshly constructed result, and its
                            // Success value decides the branch below.
                            result = new ExecuteResult<List<HourTypeStatistic>>();
                        }

                        // Each refusal reloads the list before returning, so the radio button the
                        // user just clicked reverts to the stored type.
                        if (!result.Success)
                        {
                            LoadDataFromUni();
                            MessageBox.Show("Check allow change type failed: " + result.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        else
                        {
                            if (result.Data != null)
                            {
                                List<HourTypeStatistic> hourTypeStatistics = result.Data;
                                // Only the first statistic is checked. An empty list, or a null
                                // Data, lets the change go ahead.
                                if (hourTypeStatistics.Count > 0 && hourTypeStatistics[0].NumberOfUses > 0)
                                {
                                    LoadDataFromUni();
                                    MessageBox.Show($"Current timeart have registerred hours in Mobile Worker system.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }
                            }
                        }

                        if (!ChangeTimeartTaskEventType(strID, typeGroup))
                        {
                            LoadDataFromUni();
                            return;
                        }
                    }
                }
                else
                {
                    // The toggle skips the usage check but still asks for confirmation and
                    // converts remotely.
                    if (!ChangeTimeartTaskEventType(strID, typeGroup))
                    {
                        LoadDataFromUni();
                        return;
                    }
                }

                // Updates an existing entry or adds a new one, so each activity ID appears in the
                // dictionary at most once.
                if (_TimeartsAsTypesDictionary.ContainsKey(timeartID))
                {
                    _TimeartsAsTypesDictionary[timeartID] = typeGroup;
                }
                else
                {
                    _TimeartsAsTypesDictionary.Add(timeartID, typeGroup);
                }

                conn.Execute($"update t..Activities set ActivityId=" + timeartID + " where ActivityId=" + timeartID + ";");

            }
        }

        /// <summary>
        /// Returns true with no remote call when either company setting is empty. Otherwise it asks
        /// the user to confirm and posts a conversion request whose external ID is the company
        /// number, a colon and the activity ID. Event and any type other than hour or expense use
        /// the additional hour type endpoint.
        /// </summary>
        private bool ChangeTimeartTaskEventType(string strID, TimeartTypeGroupEnum typeGroup)
        {

            if (string.IsNullOrEmpty(conf_CompanyMwExternalStringId) || string.IsNullOrEmpty(IntegrationCompanyId))
            {
                return true;
            }

            ExecuteResult<object> result;
            bool success = false;

            if (MessageBox.Show("Are you sure want change type?\nChange of type will remove properties of previous type configuration.","", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                switch (typeGroup)
                {
                    case TimeartTypeGroupEnum.HourType:
                        MWIntegration.Model.HourTypeModel hourTypeModel = new MWIntegration.Model.HourTypeModel();
                        hourTypeModel.HourTypeExtId = conf_CompanyMwExternalStringId + ":" + strID;
                        result = client.POST("ChangeToHourTypes", hourTypeModel);
                        break;

                    case TimeartTypeGroupEnum.ExpenseType:
                        MWIntegration.Model.ExpenseTypeModel expenseTypeModel = new MWIntegration.Model.ExpenseTypeModel();
                        expenseTypeModel.ExpenseTypeExtId = conf_CompanyMwExternalStringId + ":" + strID;
                        result = client.POST("ChangeToExpenseTypes", expenseTypeModel);
                        break;

                    default:
                        MWIntegration.Model.AdditionalHourTypeModel additionalHourTypeModel = new MWIntegration.Model.AdditionalHourTypeModel();
                        additionalHourTypeModel.AdditionalHourTypeExtId = conf_CompanyMwExternalStringId + ":" + strID;
                        result = client.POST("ChangeToAdditionalHourTypes", additionalHourTypeModel);
                        break;
                }

                // A failure whose message contains the code checked below still counts as success,
                // so the mapping is kept. Any other failure is reported and returns false.
                if (!result.Success)
                {
                    if (result.Message.Contains("10012"))
                    {
                        // not changed, continue the task;
                        success = true;
                        return true;
                    }
                    else
                    {
                        MessageBox.Show("Change timeart to other task event type failed. Error: " + result.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
                else
                {
                    success = true;
                }
            }

            // Stays false when the user answers No, so the caller reloads the list and leaves the
            // mapping unchanged.
            return success;
        }

        /// <summary>
        /// Non-numeric input returns 0, which ManageTimeartAsTypeDictionary treats as no activity.
        /// </summary>
        private int StringToInt(string value)
        {
            int intValue = 0;
            if (int.TryParse(value, out intValue))
            {
                return intValue;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// When false, which is the default, a type change requires the remote usage check. When
        /// true, that check is skipped.
        /// </summary>
        private bool _AllowChangeGroupType = false;

        /// <summary>
        /// Ctrl+Shift+Tab switches the toggle each time it is pressed and reports the new state in
        /// a message box.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift))
            {

                if (!_AllowChangeGroupType)
                {
                    _AllowChangeGroupType = true;
                    MessageBox.Show("Allow change timeart group type enabled!");
                }
                else
                {
                    _AllowChangeGroupType = false;
                    MessageBox.Show("Allow change timeart group type disbled!");
                }
            }
        }
    }

    /// <summary>
    /// One list row. The three flags drive the radio buttons, and LoadDataFromUni always sets
    /// exactly one of them.
    /// </summary>
    public class TimeartItem
    {
        public int TimeartID { get; set; }
        public string TimeartName { get; set; }
        public bool TimeartIsMwHourStatus { get; set; }
        public bool TimeartIsMwEventType { get; set; }
        public bool TimeartIsMwExpenseType { get; set; }
        public TimeartItem(int inTimeartID, string inTimeartName, bool inTimeartIsMwHourStatus, bool inTimeartIsMwEventType, bool inTimeartIsMwExpenseType)
        {
            TimeartID = inTimeartID;
            TimeartName = inTimeartName;
            TimeartIsMwHourStatus = inTimeartIsMwHourStatus;
            TimeartIsMwEventType = inTimeartIsMwEventType;
            TimeartIsMwExpenseType = inTimeartIsMwExpenseType;
        }
    }

    /// <summary>
    /// Shape of each statistics record returned by the service. Only NumberOfUses is requested and
    /// read.
    /// </summary>
    public class HourTypeStatistic
    {
        public int HourTypeId { get; set; }
        public string HourTypeExtId { get; set; }
        public string HourType { get; set; }
        public int NumberOfUses { get; set; }

    }
}
