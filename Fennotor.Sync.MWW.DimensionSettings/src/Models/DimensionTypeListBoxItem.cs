/*
 * One row of the settings grid: the dimension type with its resolved type and tag group names,
 * plus two checkbox values that are copied back into the matching setting. SetupGrid leaves the
 * three cost center fields at their defaults.
 */
using System;

namespace Fennotor.Sync.MWW.DimensionSettings.Models
{
    public class DimensionTypeListBoxItem
    {
        public int DimensionTypeId { get; set; }
        public String DimensionTypeName { get; set; }
        public String TagGroupName { get; set; }
        public bool Disabled { get; set; }
        public bool DownloadToUni { get; set; }

        public bool FixedMWCostCenterGroup { get; set; }
        public int? MobileWorkerCostCenterGroupId { get; set; }
        public String MobileWorkerCostCenterGroupName { get; set; }
    }
}
