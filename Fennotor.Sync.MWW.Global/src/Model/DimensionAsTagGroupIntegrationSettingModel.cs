/*
 * Links one dimension type id to a tag group id, with deactivation and download flags.
 */
namespace Fennotor.Sync.MWW.Global.Model
{
    public class DimensionAsTagGroupIntegrationSettingModel
    {
        public int DimensionTypeId { get; set; }
        public int TagGroupId { get; set; }
        public bool Deactivated { get; set; }
        public bool DownloadToUni { get; set; }
    }
}
