using System;
using System.Collections.Generic;

namespace MWIntegration.Model
{
    public class TaskModel
    {
        public TaskModel()
        {
            TaskEvents = new List<TaskEventModel>();
            Tags = new List<TaskTagModel>();
        }
        /// <summary>
        /// Task ID
        /// </summary>
        public int? TaskId { get; set; } // TaskID (Primary key)

        /// <summary>
        /// TaskExt
        /// </summary>
        public string TaskExtId { get; set; } // TaskExtID (length: 64)

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; } // Name (length: 64)

        /// <summary>
        /// Start
        /// </summary>
        public DateTime? Start { get; set; } // Start

        /// <summary>
        /// End
        /// </summary>
        public DateTime? End { get; set; } // End

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; } // Description (length: 250)

        /// <summary>
        /// Location
        /// </summary>
        public string Location { get; set; } // Location (length: 128)

        /// <summary>
        /// GeoLocation
        /// </summary>
        public string GeoLocation { get; set; } // GeoLocation (length: 64)

        /// <summary>
        /// Order_ID
        /// </summary>
        public int? OrderId { get; set; } // OrderID

        /// <summary>
        /// OrderExt
        /// </summary>
        public string OrderExtId { get; set; } // OrderExtID (length: 64)

        /// <summary>
        /// Project_ID
        /// </summary>
        public int? ProjectId { get; set; } // ProjectID

        /// <summary>
        /// ProjectExt
        /// </summary>
        public string ProjectExtId { get; set; } // ProjectExtID (length: 64)

        /// <summary>
        /// User ID
        /// </summary>
        public int UserId { get; set; } // UserID

        /// <summary>
        /// UserExt
        /// </summary>
        public string UserExtId { get; set; } // UserExtID (length: 64)

        /// <summary>
        /// ApprovedBy (UserID)
        /// </summary>
        public int? ApprovedByUserId { get; set; } // ApprovedByUserID

        /// <summary>
        /// ApprovedBy (UserExt)
        /// </summary>
        public string ApprovedByUserExtId { get; set; } // ApprovedByUserExtID (length: 64)

        /// <summary>
        /// IsExported
        /// </summary>
        public bool? IsExported { get; set; } // IsExported

        /// <summary>
        /// IsApproved
        /// </summary>
        public bool? IsApproved { get; set; } // IsApproved

        /// <summary>
        /// CreateDate
        /// </summary>
        public DateTime? CreateDate { get; set; } // CreateDate

        /// <summary>
        /// ModifyDate
        /// </summary>
        public DateTimeOffset? ModifyDate { get; set; } // ModifyDate

        /// <summary>
        /// CostCenterID
        /// </summary>
        public int? CostCenterId { get; set; } // CostCenterID

        /// <summary>
        /// DepartamentID
        /// </summary>
        public int? DepartamentId { get; set; } // DepartamentID

        /// <summary>
        /// TaskEvents
        /// </summary>
        public virtual List<TaskEventModel> TaskEvents { get; set; }

        /// <summary>
        /// Tags
        /// </summary>
        public virtual List<TaskTagModel> Tags { get; set; }

    }
}
