using Fennotor.Sync.MWW.Global.Enum;
using Fennotor.Sync.MWW.Global.Model;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Fennotor.Sync.MWW.Global.Common
{
    [XmlType("ConnectionInfo")]
    public class MWWSyncConnectionInfo
    {
        /// <summary>
        /// Mobile Worker Guid
        /// </summary>
        [XmlElement]
        public string CompanyMwwGUID { get; set; }

        /// <summary>
        /// Flag to use Maskiner(hours on machine) and assign employee hours on uni machine.
        /// </summary>
        [XmlElement]
        public bool UseMaskin { get; set; }
        [XmlElement]
        public string StandardTimeartID { get; set; }

        /// <summary>
        /// Recalculate invoice hours(trinnet) based on Subtask in mobile worker. Set invoiceHours to total time multiplay with Subtask done.
        /// </summary>
        [XmlElement]
        public bool RecalcInvoiceHoursBasedOnMachine { get; set; }

        [XmlElement]
        public bool AddProjectNumberToProjectName { get; set; }

        [XmlElement]
        public bool AddOrderNumberToOrderName { get; set; }

        [XmlElement]
        public string ProjectOrderNumLocation { get; set; }

        [XmlElement]
        public List<int> TimeartsAsHourStatusesList { get; set; }

        [XmlElement]
        public List<int> DimensionsList { get; set; }

        [XmlElement]
        public List<int> TimeartAsExpenseTypeList { get; set; }

        /// <summary>
        /// Flag to disable creating project from mobile worker, only existing project can be uploaded to mobile worker.
        /// </summary>
        [XmlElement]
        public bool ClientNotUseContractingModule { get; set; }

        /// <summary>
        /// Set task description on uploading tasks.
        /// </summary>
        [XmlElement]
        public bool SyncProjectDescription { get; set; }

        /// <summary>
        /// Set project customer equal first order customer.
        /// </summary>
        [XmlElement]
        public bool SetProjectCustomerEqualFirstOrderCustomer { get; set; }

        /// <summary>
        /// Set project supervisor equal first order supervisor.
        /// </summary>
        [XmlElement]
        public bool SetProjectSupervisorEqualFirstOrderSupervisor { get; set; }

        /// <summary>
        /// Enable option EnableSetExportToMW and set default on.
        /// </summary>
        [XmlElement]
        public bool EnableSetExportOrderDefaultOn { get; set; }

        /// <summary>
        /// When import order, handle all products even if there is no article numbers on the product. 
        /// </summary>
        [XmlElement]
        public bool exportAllProducts { get; set; }

        /// <summary>
        /// Import product as not delivered products on download orders, so setcomplete will be disabled on mobile worker
        /// </summary>
        [XmlElement]
        public bool ImportOrderProductAsNotDelivered { get; set; }

        /// <summary>
        /// When new customer will be exported to mobile worker, its getting customer number from defined table. Modified number will be updated in table.
        /// </summary>
        [XmlElement]
        public string CustomerNumberSerie { get; set; }

        /// <summary>
        /// Send products to mobile worker on confirm product registration while on siteGui add registration.
        /// </summary>
        [XmlElement]
        public bool ProductsRegisteringActivated { get; set; } = false;

        public string ApiKey { get; set; }

        /// <summary>
        /// Enable to mirror all modules users from user department to new created user on upload employee settings.
        /// </summary>
        [XmlElement]
        public bool DepartmetToUserGroupActivated { get; set; }


        [XmlElement]
        public bool EnableDownloadOrderNewAndUpdatesFromMW { get; set; }

        [XmlElement]
        public bool EnableDownloadProjectNewAndUpdatesFromMW { get; set; }

        [XmlElement]
        public bool EnableDownloadCustomerNewAndUpdatesFromMW { get; set; }

        [XmlElement]
        public string autoCheckOrderToUploadToMWFromDate { get; set; }

        [XmlElement]
        public bool LinkImportedOrderProductToFirstItem { get; set; }

        [XmlElement]
        public bool LinkImportedHourRecordToFirstOrderItem { get; set; }

        [XmlElement]
        public int EmployeeToOrderLineUserDefField { get; set; }

        [XmlElement]
        public List<DimensionAsTagGroupIntegrationSettingModel> DimensionAsTagGroupUploadList { get; set; }

        [XmlElement]
        public DimensionAsCostCenterIntegrationSettingModel DimensionAsCostCenter { get; set; }

        [XmlElement]
        public List<string> UploadProductsFromProductGroups { get; set; }

        [XmlElement]
        public DimensionAsDepartamentIntegrationSettingModel DimensionAsDepartament { get; set; }

        [XmlElement]
        public bool UploadOrderDepartament { get; set; }

        [XmlElement]
        public bool ExcludeAllInactiveEmployees { get; set; }

        [XmlElement]
        public bool UploadEmployeesWithoutEMail { get; set; }

        [XmlElement]
        public bool EnableOnImportSetOrderProductDeliveryDate { get; set; }

        [XmlElement]
        public bool UploadOrderProductsToMobileWorker { get; set; }

        [XmlElement]
        public bool UploadOrderProductsToMobileWorkerByDefaultOn { get; set; }

        [XmlElement]
        public string DefaultStorageForOrderProduct { get; set; }

        [XmlElement]
        public bool AlwaysUseDefaultStorageFromProductInUni { get; set; }

        [XmlElement]
        public bool? EnableSetOrderResponsibleFromSeller { get; set; }

        [XmlElement]
        public string EmployeeNrForSetNewOrderProductsOnUploadToMW { get; set; }
        [XmlElement]
        public string MobileWorkerWebSiteURL { get; set; }

        [XmlElement]
        public bool LogErrorsToDB { get; set; }

        [XmlElement]
        public bool ShowSeparateMessagesForNotHandledRecords { get; set; }

        [XmlElement]
        public bool UploadEmployeeDepartment { get; set; }

        [XmlElement]
        public bool SyncMWOrderNameWithUOOrderMWTabOrderName { get; set; }

        [XmlElement]
        public bool SyncMWOrderDescriptionWithUOOrderMWTabDescription { get; set; }

        [XmlElement]
        public bool SyncMWOrderDeliveryDateWithUOOrderMWTabDeliveryDate { get; set; }

        [XmlElement]
        public bool SyncMWOrderLocationWithUOOrderMWTabLocation { get; set; }

        [XmlElement]
        public bool SyncOrderNotes { get; set; }

        [XmlElement]
        public string OrderNotesEmployee { get; set; }

        [XmlElement]
        public bool AppendDeliveryDateTimeToOrderLineDescription { get; set; }

        [XmlElement]
        public bool DisableSyncOfCustomerContactPerson { get; set; }

        [XmlElement]
        public System.Guid Guid { get; set; } = System.Guid.NewGuid();

        /// <summary>
        /// Setting to disable syncing of meta data -> Project.Responsible in MW.
        /// </summary>
        [XmlElement]
        public bool SyncProjectResponsible { get; set; } = true;

        /// <summary>
        /// Setting to define order number style for upload to MW.
        /// </summary>
        [XmlElement]
        public OrderNumberStyle OrderNumberStyle { get; set; } = OrderNumberStyle.Contracting;

        /// <summary>
        /// Define what fields will be set as Order line text on import orders to MW UI.
        /// </summary>
        [XmlElement]
        public OrderLineTextSource OrderLineTextSource { get; set; } = OrderLineTextSource.Description;

        /// <summary>
        /// Set sellers as default suppervisors in projects. Also include in import filters.
        /// </summary>
        [XmlElement]
        public bool SetSellersAsSupervisors { get; set; } = true;

        /// <summary>
        /// On import, it will check what what employee has registration with the orderProduct, and use employee as responsible to register with mw.
        /// </summary>
        [XmlElement]
        public OrderProductMobileWorkerSourceEnum OrderProductMobileWorkerSource { get; set; } = OrderProductMobileWorkerSourceEnum.ProductRegistrationV2;

        /// <summary>
        /// Automatically delete mobile worker product type on deletion of MobileWorkerProduct type in UO
        /// </summary>
        [XmlElement]
        public bool DeleteMwProductTypeOnUoProductTypeDelete { get; set; } = true;
    }
}
