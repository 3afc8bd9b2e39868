using System;

namespace MWIntegration.Model
{
    public class TagGroupModel
    {
        /// <summary>
        /// TagGroupId
        /// </summary>
        public int? TagGroupId { get; set; } // TagGroupId (Primary key)

        /// <summary>
        /// TagGroupExt
        /// </summary>
        public string TagGroupExtId { get; set; } // TagGroupExtID (length: 64)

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
