/*
 * Settings for one dimension type used as cost centers. The group id is nullable, so a group may
 * be given only by name.
 */
namespace Fennotor.Sync.MWW.Global.Model
{
    public class DimensionAsCostCenterIntegrationSettingModel
    {
        public int DimensionTypeId { get; set; }
        public bool Deactivated { get; set; }
        public bool DownloadToUni { get; set; }
        public bool FixedMWCostCenterGroup { get; set; }
        public int? MobileWorkerCostCenterGroupId { get; set; }
        public string MobileWorkerCostCenterGroupName { get; set; }
    }
}
