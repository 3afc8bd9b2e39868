using System;

namespace MWIntegration.Model
{
    public class ExpenseTypeModel
    {
        /// <summary>
        /// ExpenseType Id
        /// </summary>
        public int? ExpenseTypeId { get; set; } // ExpenseTypeID (Primary key)

        /// <summary>
        /// ExpenseTypeExt
        /// </summary>
        public string ExpenseTypeExtId { get; set; } // ExpenseTypeExtID (length: 64)

        /// <summary>
        /// ExpenseTypeKey
        /// </summary>
        public string ExpenseTypeKey { get; set; } // ExpenseTypeKey (length: 64)

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; } // Name (length: 64)

        /// <summary>
        /// ShortName
        /// </summary>
        public string ShortName { get; set; } // ShortName (length: 32)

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
        /// IsShowQuantity
        /// </summary>
        public bool? IsShowQuantity { get; set; } // IsShowQuantity

        /// <summary>
        /// DefaultPrice
        /// </summary>
        public double? DefaultPrice { get; set; } // DefaultPrice (length: 53)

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
