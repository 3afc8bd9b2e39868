/*
 * Loads, fills in defaults for and saves one order's mobile-worker head row for a WPF tab. Setting
 * OrderNo runs Refresh, which clears every field, reads the order joined to its optional head row
 * plus a list of eligible supervisors, and fills the bound properties. Each text or date comes
 * from the head row once it is marked as set, and from the order itself before that. Export flags
 * and supervisor fall back to sync settings and the order's seller. Save writes the properties
 * back as one insert-or-update batch, and Refresh calls it at once when no head row existed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using Dapper;
using Fennotor.Connections.Uni;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.Global.Common;
using MWUniSyncSettingsHelper = MobileWorkerUniIntegrationSyncSettingsHelper.MWUniSyncSettingsHelper;
using PropertyChanged;

namespace TimMobileWorkerOrderTabWindow.ViewModel
{
    /// <summary>
    /// Shows one order at a time: OrderNo is the only input, and every other property is rebuilt
    /// from the database whenever it changes.
    /// </summary>
    public class TimMobileWorkerOrderTabWindowViewModel : INotifyPropertyChanged
    {
        private readonly IUniConnectionInfo _uniConnectionInfo;
        /// <summary>
        /// Read once in the constructor, so settings changed later are not seen by this instance.
        /// </summary>
        private readonly MWWSyncConnectionInfo _syncSettings;
        /// <summary>
        /// Last loaded row. Save reads its Is*Set flags and ProjectNo, so Save depends on a prior
        /// successful Refresh.
        /// </summary>
        private OrderHeadData orderHeadData;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Holds the order number shown before the latest change. Refresh uses it to tell a tab
        /// that had no order from a switch between existing orders.
        /// </summary>
        private int previousOrderNo { get; set; }
        private int _OrderNo { get; set; }

        public int OrderNo
        {
            get { return _OrderNo; }
            set
            {
                // Skipping equal values keeps an unchanged assignment from reloading the tab and
                // from overwriting previousOrderNo.
                if (OrderNo == value) return;
                // Recorded before Refresh runs, because Refresh reads it when choosing the export
                // defaults.
                previousOrderNo = _OrderNo;
                _OrderNo = value;
                Refresh();
            }
        }

        public int ProjectNo { get; set; }
        public bool OrderHeadExists { get; set; }
        public string OrderName { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string SyncDate { get; set; }
        public string EndDate { get; set; }
        public string Location { get; set; }
        public int Supervisor { get; set; }
        public decimal HourBudget { get; set; }
        public decimal NotificationThreshold { get; set; }
        /// <summary>
        /// Replaced only when a load reaches the supervisor query. ClearValues leaves it alone, so
        /// a failed load keeps the previous list.
        /// </summary>
        public ObservableCollection<ResponsibleViewModel> OrderResponsibles { get; private set; }
        public DateTime? DeliveryDate { get; set; }
        public bool Export { get; set; }

        public bool ExportAllOrderProducts { get; set; }

        public bool Exported { get; set; }

        //Readonly
        public bool OrderNameEnabled
        {
            // The enabled flags are computed on each read. The order-derived fields are editable
            // only for a real order and only when the matching sync setting is on.
            get { return OrderNo > 0 && _syncSettings.SyncMWOrderNameWithUOOrderMWTabOrderName; }
        }

        public bool DescriptionEnabled
        {
            get { return OrderNo > 0 && _syncSettings.SyncMWOrderDescriptionWithUOOrderMWTabDescription; }
        }

        public bool LocationEnabled
        {
            get { return OrderNo > 0 && _syncSettings.SyncMWOrderLocationWithUOOrderMWTabLocation; }
        }

        public bool DeliveryDateEnabled
        {
            get { return OrderNo > 0 && _syncSettings.SyncMWOrderDeliveryDateWithUOOrderMWTabDeliveryDate; }
        }

        public bool ExportAllOrderProductsEnabled
        {
            // Depends on the sync settings alone, not on whether an order is loaded.
            get { return _syncSettings.UploadOrderProductsToMobileWorker && _syncSettings.ProductsRegisteringActivated; }
        }

        public bool HourBudgetEnabled
        {
            get { return OrderNo > 0; }
        }

        public bool NotificationThresholdEnabled
        {
            get { return OrderNo > 0; }
        }

        public bool SupervisorEnabled
        {
            get { return OrderNo > 0; }
        }

        public bool NotSavedWarningEnabled
        {
            // True while the order has no head row, which Refresh normally ends by creating.
            get { return !OrderHeadExists; }
        }

        //End Readonly

        public TimMobileWorkerOrderTabWindowViewModel(IUniConnectionInfo uniConnectionInfo)
        {
            _uniConnectionInfo = uniConnectionInfo;
            _syncSettings = new MWUniSyncSettingsHelper(uniConnectionInfo).GetSettings();
        }
        public void Refresh()
        {
            // The export choices are captured before ClearValues resets them, so the new-order
            // branch below can restore them.
            bool previousExport = Export;
            bool previousExportAllOrderProducts = ExportAllOrderProducts;
            ClearValues();

            if (OrderNo <= 0)
                return;

            string sql = @"
SELECT TOP 1
 oh.Ordrenr AS OrderNo
, oh.export AS Export
, ISNULL(oh.exported, 0) AS Exported
, oh.SyncDate AS SyncDate
, oh.exportOrderLines AS ExportOrderLines
, o.finishedDate AS FinishedDate
, o.dim1 AS ProjectNo
, o.Ordredato AS CreationDate
, oh.SupervisorId AS SupervisorId
, oh.Name AS OrderHeadName
, oh.Description AS OrderHeadDescription
, oh.DeliveryDate AS OrderHeadDeliveryDate
, oh.Location AS OrderHeadLocation
, ISNULL(oh.IsNameSet, 0) AS IsNameSet
, ISNULL(oh.IsDescriptionSet, 0) AS IsDescriptionSet
, ISNULL(oh.IsDeliveryDateSet, 0) AS IsDeliveryDateSet
, ISNULL(oh.IsLocationSet, 0) AS IsLocationSet
, RTRIM(o.Kommentarer) AS UniOrderName
,o.Fritekst 
,o.jobbBeskrivelse AS UniOrderDescription
,o.Leveringsdato AS UniOrderDeliveryDate
,o.Levering AS UniLocation
,oh.HourBudget AS HourBudget
,oh.NotificationThreshold AS NotificationThreshold
FROM c..Ordre o
LEFT JOIN t..mw_OrdreHead oh ON  o.OrdreNr = oh.OrdreNr
WHERE o.OrdreNr = @OrderNo
";

            string responsiblesSql = $@"
SELECT
    0 AS EmployeeNumber
    ,'' AS Name UNION
SELECT
    m.EmployeeNumber
    , m.Name
FROM
    (SELECT
        em.EmployeeNumber
        ,na.Name
    FROM c..tl_Employee em
    INNER JOIN c..c_Name na
        ON em.NameID = na.ID
    INNER JOIN t..MobileWorkerRegistryHistory rh
        ON rh.IDRef = em.EmployeeNumber AND rh.TypeRef = {(int) RegistryHistoryTypes.Employee}
    WHERE NOT EXISTS(SELECT * FROM y..LN_EmployeeDetails ed1 WHERE ed1.EmpNo = EmployeeNumber AND ed1.EmpStatus <> 0)
    ) m ORDER BY Name
";

            try
            {
                using (var connection = _uniConnectionInfo.OpenConnection())
                {
                    // The LEFT JOIN returns the order even without a head row. The joined Ordrenr
                    // is then NULL, Dapper leaves OrderNo at 0, and OrderHeadExists ends up false.
                    orderHeadData = connection.QueryFirstOrDefault<OrderHeadData>(sql,
                        new {OrderNo = OrderNo});

                    if (orderHeadData == null)
                    {
                        // An unknown order number goes back through the setter. That records the
                        // missing number as previousOrderNo and runs Refresh again, which clears
                        // the tab and stops at the OrderNo check.
                        OrderNo = 0;
                        return;
                    }

                    //Data
                    IEnumerable<ResponsibleViewModel> orderResponsibles = connection.Query<ResponsibleViewModel>(responsiblesSql,
                        buffered: true);

                    OrderResponsibles = new ObservableCollection<ResponsibleViewModel>(orderResponsibles);
                }
            }
            catch (Exception ex)
            {
                // Errors are only shown, not rethrown. If the order query failed, orderHeadData is
                // still null from ClearValues and the method stops below. If only the supervisor
                // query failed, loading continues with the order data.
                MessageBox.Show($"Failed to fetch MWOrderHead: {ex}");
            }

            if (orderHeadData == null)
                return;

            OrderHeadExists = orderHeadData.OrderNo > 0;
            ProjectNo = orderHeadData.ProjectNo ?? 0;
            // The head value is used only once its flag is set. Otherwise the order's own value is
            // the starting text, and the flag is turned on so the next Save marks it as set. For
            // example, an order whose head row has IsNameSet 0 shows the order's comment text, and
            // after saving it shows the stored head name instead.
            OrderName = orderHeadData.IsNameSet
                ? orderHeadData.OrderHeadName
                : orderHeadData.UniOrderName;
            orderHeadData.IsNameSet = true;

            Description = orderHeadData.IsDescriptionSet
                ? orderHeadData.OrderHeadDescription
                : orderHeadData.UniOrderDescription;
            orderHeadData.IsDescriptionSet = true;

            Location = orderHeadData.IsLocationSet
                ? orderHeadData.OrderHeadLocation
                : orderHeadData.UniLocation;
            orderHeadData.IsLocationSet = true;

            DeliveryDate = orderHeadData.IsDeliveryDateSet
                ? orderHeadData.OrderHeadDeliveryDate
                : orderHeadData.UniOrderDeliveryDate;
            orderHeadData.IsDeliveryDateSet = true;

            // Runs while Supervisor is still 0 from ClearValues, so a seller lookup can fill it
            // when the head row has no supervisor.
            SetOrderResponsibleFromSeller();

            if (Supervisor <= 0)
            {
                // If both the stored supervisor and the seller lookup are empty, this gives -1. A
                // stored SupervisorId of -1 or 0 ends up here as well.
                Supervisor = orderHeadData.SupervisorId ?? -1;
            }

            // A tab that had no order, opening an order created today with no head row yet, keeps
            // the export choices made before the number was assigned. Any other case takes the
            // stored flags, or the sync-setting defaults when those are NULL.
            if (previousOrderNo<=0 && !OrderHeadExists && orderHeadData.CreationDate.Date == DateTime.Now.Date)
            {
                Export = previousExport;
                ExportAllOrderProducts = previousExportAllOrderProducts;
            }
            else
            {
                Export = orderHeadData.Export != null
                    ? orderHeadData.Export ?? false
                    : _syncSettings.EnableSetExportOrderDefaultOn;

                ExportAllOrderProducts = orderHeadData.ExportOrderLines != null
                    ? orderHeadData.ExportOrderLines ?? false
                    : _syncSettings.UploadOrderProductsToMobileWorkerByDefaultOn;
            }


            EndDate = !orderHeadData.FinishedDate.HasValue
                ? string.Empty
                : orderHeadData.FinishedDate.Value.Date.ToShortDateString();

            Exported = orderHeadData.Exported;
            // The label is a fixed string shown only for exported orders.
            Status = orderHeadData.Exported ? "Synkronisert" : string.Empty;
            // A NULL SyncDate becomes an empty string, because Nullable ToString returns empty
            // when there is no value.
            SyncDate = orderHeadData.SyncDate.ToString();
            HourBudget = orderHeadData.HourBudget ?? default(decimal);
            NotificationThreshold = orderHeadData.NotificationThreshold ?? default(decimal);


            if (!OrderHeadExists)
            {
                // Opening an order without a head row writes one at once, using the defaults just
                // computed; a successful Save sets OrderHeadExists.
                Save();
            }
        }

        /// <summary>
        /// Fills Supervisor with the employee number of the order's first seller, but only when
        /// that seller is registered as a mobile contact. A null setting counts as enabled, and the
        /// lookup runs only when neither the head row nor the current value has a supervisor.
        /// </summary>
        private void SetOrderResponsibleFromSeller()
        {
            if (_syncSettings.EnableSetOrderResponsibleFromSeller.GetValueOrDefault(true) &&
                ((orderHeadData.SupervisorId is null) && Supervisor<=0))
            {
                string sellerEmployeeSql = $@"SELECT TOP 1
   s.Ansatt_nr
FROM c..Ordre AS o
INNER JOIN c..Selger AS s
    ON o.Selgernr1 = s.Nr
INNER JOIN t..MobileWorkerRegistryHistory rhe
    ON rhe.IDRef collate Danish_Norwegian_CI_AS = s.Ansatt_nr collate Danish_Norwegian_CI_AS AND rhe.TypeRef = {(int) RegistryHistoryTypes.Employee}
WHERE o.OrdreNr = @Ordernr";

                using (var connection = _uniConnectionInfo.OpenConnection())
                {
                    // No matching row yields 0, which leaves Supervisor unset for the fallback in
                    // Refresh.
                    Supervisor = connection.QueryFirstOrDefault<int>(sellerEmployeeSql, new {Ordernr = OrderNo});
                }

            }
        }

        /// <summary>
        /// Resets every field to the settings defaults. Supervisor returns to 0 here, and that
        /// value is what lets the seller lookup run again.
        /// </summary>
        private void ClearValues()
        {
            OrderHeadExists = false;

            OrderName = null;
            ProjectNo = 0;
            Description = null;
            Status = null;
            SyncDate = null;
            EndDate = null;
            Location = null;
            DeliveryDate = null;
            Export = _syncSettings.EnableSetExportOrderDefaultOn;
            // Order products default to exported only when upload, product registering and the
            // by-default setting are all on.
            ExportAllOrderProducts = _syncSettings.UploadOrderProductsToMobileWorker && _syncSettings.ProductsRegisteringActivated && _syncSettings.UploadOrderProductsToMobileWorkerByDefaultOn;
            Exported = false;
           
            orderHeadData = null;
            Supervisor = 0;
            HourBudget = 0;
            NotificationThreshold = 0;
        }

        public void Save()
        {
            // No order, or its load failed: there is no loaded row to save.
            if (OrderNo <= 0 || orderHeadData == null)
                return;

            // Fills a missing threshold with 80 percent of the budget. For example, a HourBudget
            // of 50 with a threshold of 0 saves a threshold of 40.
            if (NotificationThreshold == 0 && HourBudget != 0)
                NotificationThreshold = (HourBudget)*0.8M;

            string sql = "";

            // Orders with a project also touch that project's LastEdit. The table depends on
            // whether the contracting module is in use, and the update runs in the same batch as
            // the head row write.
            if (orderHeadData.ProjectNo != null && orderHeadData.ProjectNo > 0)
            {
                if (_syncSettings.ClientNotUseContractingModule)
                    sql += "update y..Dimensjon set LastEdit = getdate() where DimType=1 and DimTall= @ProjectNo";
                else
                    sql += " update c..OrderContract set LastEdit = getdate() where ID = @ProjectNo";
            }

            // Gives the seller lookup another chance before writing, in case no supervisor has
            // been picked yet.
            SetOrderResponsibleFromSeller();

            // An existence check chooses between insert and update, so repeated saves keep a
            // single head row per order number.
            sql += @"
DECLARE @ID INT;
SET @ID = (SELECT TOP 1 Ordrenr FROM t..mw_OrdreHead WHERE Ordrenr = @OrderNo);

IF @ID IS NULL
BEGIN
    SET @ID = @OrderNo

    INSERT INTO t..mw_OrdreHead (OrdreNr, Export, ExportOrderLines, SupervisorId, Name, Description, DeliveryDate, Location, IsNameSet, IsDescriptionSet, IsDeliveryDateSet, IsLocationSet, HourBudget, NotificationThreshold)
    VALUES (@ID, @Export, @ExportOrderLines, @SuperVisorId, @Name, @Description, @DeliveryDate, @Location, @IsNameSet, @IsDescriptionSet, @IsDeliveryDateSet, @IsLocationSet, @HourBudget, @NotificationThreshold);
END
ELSE
BEGIN
    UPDATE t..mw_OrdreHead
    SET Export = @Export
    , ExportOrderLines = @ExportOrderLines
    , SupervisorId = @SuperVisorId
    , Name = @Name
    , Description = @Description
    , DeliveryDate = @DeliveryDate
    , Location = @Location
    , IsNameSet = @IsNameSet
    , IsDescriptionSet = @IsDescriptionSet
    , IsDeliveryDateSet = @IsDeliveryDateSet
    , IsLocationSet = @IsLocationSet
    , HourBudget = @HourBudget
    , NotificationThreshold = @NotificationThreshold
    WHERE OrdreNr = @ID;
END
";
            try
            {
                using (var connection = _uniConnectionInfo.OpenConnection())
                {

                    connection.Execute(sql,
                        new
                        {
                            OrderNo = OrderNo,
                            Export = Export,
                            ExportOrderLines = ExportAllOrderProducts,
                            SuperVisorId = Supervisor,
                            Name = OrderName,
                            Description = Description,
                            DeliveryDate = DeliveryDate,
                            Location = Location,
                            IsNameSet = orderHeadData.IsNameSet,
                            IsDescriptionSet = orderHeadData.IsDescriptionSet,
                            IsLocationSet = orderHeadData.IsLocationSet,
                            IsDeliveryDateSet = orderHeadData.IsDeliveryDateSet,
                            ProjectNo = orderHeadData.ProjectNo,
                            HourBudget = HourBudget,
                            NotificationThreshold = NotificationThreshold
                        });
                    OrderHeadExists = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Save failed! Something went wrong while attempting to save mw_OrderHeader for OrderNo {OrderNo}: {ex}");
            }
        }

        /// <summary>
        /// Dapper maps the order query onto this class by column alias, and columns with no
        /// matching property are ignored. Export and ExportOrderLines are nullable so that an unset
        /// value can fall back to the sync settings. The Is*Set columns are wrapped in ISNULL in
        /// the query, so they always arrive as booleans.
        /// </summary>
        public class OrderHeadData
        {
            public int OrderNo { get; set; }
            public bool? Export { get; set; }
            public bool Exported { get; set; }
            public DateTime? SyncDate { get; set; }
            public bool? ExportOrderLines { get; set; }
            public DateTime? FinishedDate { get; set; }
            public int? ProjectNo { get; set; }
            public int? SupervisorId { get; set; }
            public string OrderHeadName { get; set; }
            public string OrderHeadDescription { get; set; }
            public DateTime? OrderHeadDeliveryDate { get; set; }
            public string OrderHeadLocation { get; set; }
            public string UniOrderName { get; set; }
            public string UniOrderDescription { get; set; }
            public DateTime? UniOrderDeliveryDate { get; set; }
            public string UniLocation { get; set; }
            public decimal? HourBudget { get; set; }
            public decimal? NotificationThreshold { get; set; }
            public bool IsNameSet { get; set; }
            public bool IsDescriptionSet { get; set; }
            public bool IsDeliveryDateSet { get; set; }
            public bool IsLocationSet { get; set; }
            public DateTime CreationDate { get; set; }
        }
    }
}
