using System;

namespace MWIntegration.Model
{
    public class AdditionalHourTypeModel
    {
        /// <summary>
        /// AdditionalHourType Id
        /// </summary>
        public int? AdditionalHourTypeId { get; set; } // AdditionalHourTypeID (Primary key)

        /// <summary>
        /// AdditionalHourTypeExt
        /// </summary>
        public string AdditionalHourTypeExtId { get; set; } // AdditionalHourTypeExtID (length: 64)

        /// <summary>
        /// AdditionalHourTypeKey
        /// </summary>
        public string AdditionalHourTypeKey { get; set; } // AdditionalHourTypeKey (length: 64)

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; } // Name (length: 64)

        /// <summary>
        /// ShortName
        /// </summary>
        public string ShortName { get; set; } // ShortName (length: 16)

        /// <summary>
        /// ColorCode
        /// </summary>
        public int? ColorCode { get; set; } // ColorCode

        /// <summary>
        /// IsFavorite
        /// </summary>
        public bool? IsFavorite { get; set; } // IsFavorite

        /// <summary>
        /// IsRequireDescription
        /// </summary>
        public bool? IsRequireDescription { get; set; } // IsRequireDescription

        /// <summary>
        /// IsShowRate
        /// </summary>
        public bool? IsShowRate { get; set; } // IsShowRate

        /// <summary>
        /// IsTimeUnit
        /// </summary>
        public bool? IsTimeUnit { get; set; } // IsTimeUnit

        /// <summary>
        /// IsActive
        /// </summary>
        public bool? IsActive { get; set; } // IsActive

        /// <summary>
        /// InputMask
        /// </summary>
        public string InputMask { get; set; } // InputMask (length: 64)

        /// <summary>
        /// Unit
        /// </summary>
        public string Unit { get; set; } // Unit (length: 64)

        /// <summary>
        /// AdditionalHourTypeGroup ID
        /// </summary>
        public int? AdditionalHourTypeGroupId { get; set; } // AdditionalHourTypeGroupID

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
