using System;

namespace MWIntegration.Model
{
    public class UserGroupModel
    {
        /// <summary>
        /// UserGroup Id
        /// </summary>
        public int? UserGroupId { get; set; } // UserGroupID (Primary key)

        /// <summary>
        /// UserGroupExt
        /// </summary>
        public string UserGroupExtId { get; set; } // UserGroupExtID (length: 64)

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; } // Name (length: 64)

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
