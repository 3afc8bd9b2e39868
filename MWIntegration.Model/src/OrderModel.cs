using MWIntegration.Model.Enums;
using System;

namespace MWIntegration.Model
{
    public class OrderModel
    {
        /// <summary>
        /// Order ID
        /// </summary>
        public int? OrderId { get; set; } // OrderID (Primary key)

        /// <summary>
        /// OrderExt
        /// </summary>
        public string OrderExtId { get; set; } // OrderExtID (length: 64)

        /// <summary>
        /// OrderKey
        /// </summary>
        public string OrderKey { get; set; } // OrderKey (length: 64)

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
        /// DeliveryDate
        /// </summary>
        public DateTime? DeliveryDate { get; set; } // DeliveryDate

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
        /// ProjectID
        /// </summary>
        public int? ProjectId { get; set; } // ProjectID

        /// <summary>
        /// ProjectExt
        /// </summary>
        public string ProjectExtId { get; set; } // ProjectExtID (length: 64)

        /// <summary>
        /// CustomerId
        /// </summary>
        public int? CustomerId { get; set; } // CustomerID

        /// <summary>
        /// CustomerExt
        /// </summary>
        public string CustomerExtId { get; set; } // CustomerExtID (length: 64)

        /// <summary>
        /// Supervisor (UserId)
        /// </summary>
        public int? SupervisorId { get; set; } // SupervisorID

        /// <summary>
        /// Supervisor (UserExtId)
        /// </summary>
        public string SupervisorExtId { get; set; } // SupervisorExtID (length: 64)

        /// <summary>
        /// WorkStatus
        /// </summary>
        public WorkStatusEnum? WorkStatus { get; set; } // WorkStatus

        /// <summary>
        /// ModifyDate
        /// </summary>
        public DateTimeOffset? ModifyDate { get; set; } // ModifyDate

        /// <summary>
        /// CreateDate
        /// </summary>
        public DateTime? CreateDate { get; set; } // CreateDate

        /// <summary>
        /// UserGroupId
        /// </summary>
        public int? UserGroupId { get; set; } // UserGroupID

        /// <summary>
        /// UserGroupExt
        /// </summary>
        public string UserGroupExtId { get; set; } // UserGroupExtID (length: 64)

        /// <summary>
        /// DepartmentId
        /// </summary>
        public int? DepartmentId { get; set; } // DepartmentID

        /// <summary>
        /// DepartmentExt
        /// </summary>
        public string DepartmentExtId { get; set; } // DepartmentExtID (length: 64)

        /// <summary>
        /// OrderNumber
        /// </summary>
        public string OrderNumber { get; set; } // OrderNumber (length: 32)

        /// <summary>
        /// Budget
        /// </summary>
        public decimal? Budget { get; set; } // Budget

        /// <summary>
        /// NotificationThreshold
        /// </summary>
        public decimal? NotificationThreshold { get; set; } // NotificationThreshold
    }
}
