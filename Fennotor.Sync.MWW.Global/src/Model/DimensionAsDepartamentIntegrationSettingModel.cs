/*
 * Settings for one dimension type used as departments: type id, deactivation and download flags.
 */
namespace Fennotor.Sync.MWW.Global.Model
{
    public class DimensionAsDepartamentIntegrationSettingModel
    {
        public int DimensionTypeId { get; set; }
        public bool Deactivated { get; set; }
        public bool DownloadToUni { get; set; }
    }
}
