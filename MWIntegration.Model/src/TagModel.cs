using System;

namespace MWIntegration.Model
{
    public class TagModel
    {
        /// <summary>
        /// Tag_ID
        /// </summary>
        public int? TagId { get; set; } // TagID (Primary key)

        /// <summary>
        /// TagExt
        /// </summary>
        public string TagExtId { get; set; } // TagExtID (length: 64)

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; } // Name (length: 64)

        /// <summary>
        /// TagGroupId
        /// </summary>
        public int? TagGroupId { get; set; } // TagGroupID

        /// <summary>
        /// TagGroupExt
        /// </summary>
        public string TagGroupExtId { get; set; } // TagGroupExtID (length: 64)

        /// <summary>
        /// IsActive
        /// </summary>
        public bool? IsActive { get; set; } // IsActive

        /// <summary>
        /// CreateDate
        /// </summary>
        public DateTime? CreateDate { get; set; } // CreateDate

        /// <summary>
        /// ModifyDate
        /// </summary>
        public DateTimeOffset? ModifyDate { get; set; } // ModifyDate
    }
}
