using System;

namespace MWIntegration.Model
{
    public class CostCenterGroupModel
    {
        /// <summary>
        /// CostCenterGroup Id
        /// </summary>
        public int? CostCenterGroupId { get; set; } // CostCenterGroupID (Primary key)

        /// <summary>
        /// CostCenterGroupExt
        /// </summary>
        public string CostCenterGroupExtId { get; set; } // CostCenterGroupExtID (length: 64)

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; } // Name (length: 64)

        /// <summary>
        /// IsActive
        /// </summary>
        public bool? IsActive { get; set; } // IsActive

        /// <summary>
        /// ModifyDate
        /// </summary>
        public DateTimeOffset? ModifyDate { get; set; } // ModifyDate

        /// <summary>
        /// CreateDate
        /// </summary>
        public DateTime? CreateDate { get; set; } // CreateDate
    }
}
