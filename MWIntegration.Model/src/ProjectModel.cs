using MWIntegration.Model.Enums;
using System;

namespace MWIntegration.Model
{
    public class ProjectModel
    {
        /// <summary>
        /// Project ID
        /// </summary>
        public int? ProjectId { get; set; } // ProjectID (Primary key)

        /// <summary>
        /// ProjectExt
        /// </summary>
        public string ProjectExtId { get; set; } // ProjectExtID (length: 64)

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
        /// Customer ID
        /// </summary>
        public int? CustomerId { get; set; } // CustomerID

        /// <summary>
        /// CustomerExt
        /// </summary>
        public string CustomerExtId { get; set; } // CustomerExtID (length: 64)

        /// <summary>
        /// Supervisor Id
        /// </summary>
        public int? SupervisorId { get; set; } // SupervisorID

        /// <summary>
        /// SupervisorExt
        /// </summary>
        public string SupervisorExtId { get; set; } // SupervisorExtID (length: 64)

        /// <summary>
        /// WorkStatus
        /// </summary>
        public WorkStatusEnum? WorkStatus { get; set; } // WorkStatus

        /// <summary>
        /// CreateDate
        /// </summary>
        public DateTime? CreateDate { get; set; } // CreateDate

        /// <summary>
        /// ModifyDate
        /// </summary>
        public DateTimeOffset? ModifyDate { get; set; } // ModifyDate

        /// <summary>
        /// ProjectNumber
        /// </summary>
        public int? ProjectNumber { get; set; } // ProjectNumber

        /// <summary>
        /// ProjectKey
        /// </summary>
        public string ProjectKey { get; set; } // ProjectKey (length: 64)
    }
}
