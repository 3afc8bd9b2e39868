/*
 * Gathers shared string keys, base addresses and numeric identifiers as compile-time constants, so
 * every component reads the same values.
 */
namespace Fennotor.Sync.MWW.Global
{
    /// <summary>
    /// Constants which are used for integration which are static in code compilation or 
    /// need to be shared across components.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Kept as a string rather than an int. A const is copied into each assembly that uses it
        /// when that assembly is compiled, so changing any value here needs those assemblies
        /// rebuilt.
        /// </summary>
        public const string ITEM_DOES_NOT_EXIST = "10012";
        public const string MOBILE_WORKER_COMPANY_ID = "MobileWorker_CompanyID";
        public const string MOBILE_WORKER_COMPANY_GUID = "MobileWorker_CompanyGUID";
        public const string MOBILE_WORKER_COMPANY_NUMBER = "MobileWorker_CompanyNumber";
        public const string MOBILE_WORKER_LAST_UNI_YEAR = "MobileWorker_LastUniYear";
        /// <summary>
        /// Both base addresses are written without a trailing slash.
        /// </summary>
        public const string MOBILE_WORKER_WEB_URL = "https://my.mworker.com";
        public const string MOBILE_WORKER_API_URL = "https://api-internal-uo.mworker.com";
        public const string INTEGRATION_MSLOG_ENTRY_MESSAGE = "MW UO integration message";
        public const int INTEGRATION_MSLOG_AGENT_ID = 1800;
        public const string INTEGRATION_VERSION_DB_KEY = "MWUOIntegrationVersion";
        public const string EMPLOYEES_DEPARAMENT_SYNC_TRIGGERED = "MobileWorker_EmployeeDepartmentSyncTriggered";

        /// <summary>
        /// Plain int constants like the ones above, despite the different naming style.
        /// </summary>
        public const int MobileWorkerIntegrationImportAgent = 1100;
        public const int MobileWorkerIntegrationSyncTypeId = 200;
    }
}
