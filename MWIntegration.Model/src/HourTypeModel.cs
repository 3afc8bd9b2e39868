using System;

namespace MWIntegration.Model
{
    public class HourTypeModel
    {
        /// <summary>
        /// HourType Id
        /// </summary>
        public int? HourTypeId { get; set; } // HourTypeID (Primary key)

        /// <summary>
        /// HourTypeExt
        /// </summary>
        public string HourTypeExtId { get; set; } // HourTypeExtID (length: 64)

        /// <summary>
        /// HourTypeKey
        /// </summary>
        public string HourTypeKey { get; set; } // HourTypeKey (length: 64)

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; } // Name (length: 32)

        /// <summary>
        /// ShortName
        /// </summary>
        public string ShortName { get; set; } // ShortName (length: 32)

        /// <summary>
        /// ColorCode
        /// </summary>
        public int? ColorCode { get; set; } // ColorCode

        /// <summary>
        /// IsActive
        /// </summary>
        public bool? IsActive { get; set; } // IsActive

        /// <summary>
        /// IsWorkHour
        /// </summary>
        public bool? IsWorkHour { get; set; } // IsWorkHour

        /// <summary>
        /// IsStartStatus
        /// </summary>
        public bool? IsStartStatus { get; set; } // IsStartStatus

        /// <summary>
        /// IsFavorite
        /// </summary>
        public bool? IsFavorite { get; set; } // IsFavorite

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
