using System;

namespace MWIntegration.Model
{
    public class CostCenterModel
    {
        /// <summary>
        /// CostCenter Id
        /// </summary>
        public int? CostCenterId { get; set; } // CostCenterID (Primary key)

        /// <summary>
        /// CostCenterExt
        /// </summary>
        public string CostCenterExtId { get; set; } // CostCenterExtID (length: 64)

        /// <summary>
        /// CostCenterKey
        /// </summary>
        public string CostCenterKey { get; set; } // CostCenterKey (length: 64)

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; } // Name (length: 64)

        /// <summary>
        /// GroupId
        /// </summary>
        public int? GroupId { get; set; } // GroupID

        /// <summary>
        /// GroupExt
        /// </summary>
        public string GroupExtId { get; set; } // GroupExtID (length: 64)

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
