using System;

namespace MWIntegration.Model
{
    public class PositionModel
    {
        /// <summary>
        /// Position ID
        /// </summary>
        public int? PositionId { get; set; } // PositionID (Primary key)

        /// <summary>
        /// PositionExt
        /// </summary>
        public string PositionExtId { get; set; } // PositionExtID (length: 64)

        /// <summary>
        /// Title
        /// </summary>
        public string Name { get; set; } // Title (length: 32)

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; } // Description (length: 250)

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
