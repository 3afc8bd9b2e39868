using System;

namespace MWIntegration.Model
{
    public class TaskEventModel
    {
        /// <summary>
        /// TaskEvent ID
        /// </summary>
        public int? TaskEventId { get; set; } // TaskEventID

        /// <summary>
        /// TaskEventExt
        /// </summary>
        public string TaskEventExtId { get; set; } // TaskEventExtID (length: 64)

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; } // Description (length: 128)

        /// <summary>
        /// Quantity
        /// </summary>
        public double? Quantity { get; set; } // Quantity (length: 53)

        /// <summary>
        /// Rate
        /// </summary>
        public double? Rate { get; set; } // Rate (length: 53)

        /// <summary>
        /// Start
        /// </summary>
        public DateTime? Start { get; set; } // Start

        /// <summary>
        /// End
        /// </summary>
        public DateTime? End { get; set; } // End

        /// <summary>
        /// TaskEvent Type (TaskEventTypeID)
        /// </summary>
        public int TaskEventTypeId { get; set; } // TaskEventTypeID

        /// <summary>
        /// TaskEvent Type (TaskEventTypeExt)
        /// </summary>
        public string TaskEventTypeExtId { get; set; } // TaskEventTypeExtID (length: 64)

        /// <summary>
        /// Task_ID
        /// </summary>
        public int? TaskId { get; set; } // TaskID

        /// <summary>
        /// IsExported
        /// </summary>
        public bool? IsExported { get; set; } // IsExported

        /// <summary>
        /// CreateDate
        /// </summary>
        public DateTime? CreateDate { get; set; } // CreateDate

        /// <summary>
        /// ModifyDate
        /// </summary>
        public DateTimeOffset? ModifyDate { get; set; } // ModifyDate

        /// <summary>
        /// IsExpense
        /// </summary>
        public bool IsExpense { get; set; } // IsExpense (length: 1)

        /// <summary>
        /// IsHours
        /// </summary>
        public bool IsHours { get; set; } // IsHours (length: 1)

        /// <summary>
        /// IsEvent
        /// </summary>
        public bool IsEvent { get; set; } // IsEvent (length: 1)

        /// <summary>
        /// IsWorkHours
        /// </summary>
        public bool IsWorkHours { get; set; } // IsWorkHours (length: 1)
    }
}
