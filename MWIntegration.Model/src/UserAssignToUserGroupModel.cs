namespace MWIntegration.Model
{
    public class UserAssignToUserGroupModel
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
        /// User Id
        /// </summary>
        public int? UserId { get; set; } // UserID (Primary key)

        /// <summary>
        /// UserExt
        /// </summary>
        public string UserExtId { get; set; } // UserExtID (length: 64)
    }
}
