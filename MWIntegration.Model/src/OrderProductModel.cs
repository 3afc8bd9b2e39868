using System;
using System.Collections.Generic;

namespace MWIntegration.Model
{
    public class OrderProductModel
    {
        public OrderProductModel()
        {
            Tags = new List<ProductTagModel>();
        }

        /// <summary>
        /// Product ID
        /// </summary>
        public int? ProductId { get; set; } // ProductID (Primary key)

        /// <summary>
        /// ProductExt
        /// </summary>
        public string ProductExtId { get; set; } // ProductExtID (length: 64)

        /// <summary>
        /// ProductNumber
        /// </summary>
        public string ProductNumber { get; set; } // ProductNumber (length: 64)

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; } // Name (length: 64)

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; } // Description (length: 250)

        /// <summary>
        /// Quantity
        /// </summary>
        public double? Amount { get; set; } // Amount (length: 53)

        /// <summary>
        /// Unit
        /// </summary>
        public string Unit { get; set; } // Unit (length: 64)

        /// <summary>
        /// OrderID
        /// </summary>
        public int? OrderId { get; set; } // OrderID

        /// <summary>
        /// OrderExt
        /// </summary>
        public string OrderExtId { get; set; } // OrderExtID (length: 64)

        /// <summary>
        /// LocationID
        /// </summary>
        public int? LocationId { get; set; } // LocationID

        /// <summary>
        /// LocationExt
        /// </summary>
        public string LocationExtId { get; set; } // LocationExtID (length: 64)

        /// <summary>
        /// IsExported
        /// </summary>
        public bool? IsExported { get; set; } // IsExported

        /// <summary>
        /// IsActive
        /// </summary>
        public bool? IsActive { get; set; } // IsActive

        /// <summary>
        /// UserId
        /// </summary>
        public int? UserId { get; set; } // UserID

        /// <summary>
        /// UserCompanyExt
        /// </summary>
        public string UserCompanyExtId { get; set; } // UserCompanyExtID (length: 64)

        /// <summary>
        /// CreateDate
        /// </summary>
        public DateTime? CreateDate { get; set; } // CreateDate

        /// <summary>
        /// ModifyDate
        /// </summary>
        public DateTimeOffset? ModifyDate { get; set; } // ModifyDate

        /// <summary>
        /// Tags
        /// </summary>
        public virtual List<Model.ProductTagModel> Tags { get; set; }

        public int ProductTypeId { get; set; }
    }
}
