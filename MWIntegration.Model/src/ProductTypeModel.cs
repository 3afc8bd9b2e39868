using System;

namespace MWIntegration.Model
{
    public class ProductTypeModel
    {
        /// <summary>
        /// MaterialType Id
        /// </summary>
        public int? ProductTypeId { get; set; } // MaterialTypeID (Primary key)

        /// <summary>
        /// MaterialTypeExt
        /// </summary>
        public string ProductTypeExtId { get; set; } // MaterialTypeExtID (length: 64)

        /// <summary>
        /// MaterialTypeNumber
        /// </summary>
        public string ProductTypeNumber { get; set; } // MaterialTypeNumber (length: 64)

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; } // Name (length: 64)

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; } // Description

        /// <summary>
        /// Unit
        /// </summary>
        public string Unit { get; set; } // Unit (length: 64)

        /// <summary>
        /// IsActive
        /// </summary>
        public bool? IsActive { get; set; } // IsActive

        /// <summary>
        /// GTIN
        /// </summary>
        public string GTIN { get; set; } // GTIN (length: 64)

        /// <summary>
        /// CreateDate
        /// </summary>
        public DateTime? CreateDate { get; set; } // CreateDate

        /// <summary>
        /// ModifyDate
        /// </summary>
        public DateTimeOffset? ModifyDate { get; set; } // ModifyDate

        public decimal CostPrice { get; set; }

        public decimal SalesPrice { get; set; }

    }
}
