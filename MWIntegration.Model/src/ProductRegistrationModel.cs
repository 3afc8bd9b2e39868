using MWIntegration.Model.Enums;
using System;
using System.Collections.Generic;

namespace MWIntegration.Model
{
    public class ProductRegistrationModel
    {
        /// <summary>
        /// ProductRegistrationHeaderId
        /// </summary>
        public int? ProductRegistrationHeaderId { get; set; } // ProductRegistrationHeaderID (Primary key)

        /// <summary>
        /// ProductRegistrationHeaderExt
        /// </summary>
        public string ProductRegistrationHeaderExtId { get; set; } // ProductRegistrationHeaderExtID (length: 64)

        /// <summary>
        /// ProductRegistrationId
        /// </summary>
        public int? ProductRegistrationId { get; set; } // ProductRegistrationID

        /// <summary>
        /// ProductTypeId
        /// </summary>
        public int? ProductTypeId { get; set; } // ProductTypeID

        /// <summary>
        /// ProductTypeExt
        /// </summary>
        public string ProductTypeExtId { get; set; } // ProductTypeExtID (length: 64)

        /// <summary>
        /// ProductType
        /// </summary>
        public string ProductType { get; set; } // ProductType (length: 64)

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; } // Description (length: 128)

        /// <summary>
        /// OrderId
        /// </summary>
        public int? OrderId { get; set; } // OrderID

        /// <summary>
        /// OrderExt
        /// </summary>
        public string OrderExtId { get; set; } // OrderExtID (length: 64)

        /// <summary>
        /// Order
        /// </summary>
        public string Order { get; set; } // Order (length: 64)

        /// <summary>
        /// UserId
        /// </summary>
        public int? UserId { get; set; } // UserID

        /// <summary>
        /// UserCompanyExt
        /// </summary>
        public string UserCompanyExtId { get; set; } // UserCompanyExtID (length: 64)

        /// <summary>
        /// EmployeeNumber
        /// </summary>
        public string EmployeeNumber { get; set; } // EmployeeNumber (length: 64)

        /// <summary>
        /// LocationId
        /// </summary>
        public int? LocationId { get; set; } // LocationID

        /// <summary>
        /// Location
        /// </summary>
        public string Location { get; set; } // Location (length: 64)

        /// <summary>
        /// LocationExt
        /// </summary>
        public string LocationExtId { get; set; } // LocationExtID (length: 64)

        /// <summary>
        /// AuditCreateDate
        /// </summary>
        public DateTime? AuditCreateDate { get; set; } // AuditCreateDate

        /// <summary>
        /// AuditModifyDate
        /// </summary>
        public DateTimeOffset? AuditModifyDate { get; set; } // AuditModifyDate

        /// <summary>
        /// IsExported
        /// </summary>
        public bool? IsExported { get; set; } // IsExported

        /// <summary>
        /// IsSynchronized
        /// </summary>
        public bool? IsSynchronized { get; set; } // IsSynchronized

        /// <summary>
        /// Fields
        /// </summary>
        public List<Model.FieldModel> Fields { get; set; } // [ProductRegistrationFieldValue]

        /// <summary>
        /// Quantity
        /// </summary>
        public double? Quantity { get; set; } // Quantity

        /// <summary>
        /// Unit
        /// </summary>
        public string Unit { get; set; } // Unit (length: 64)

        /// <summary>
        /// DeliveryDate
        /// </summary>
        public DateTimeOffset? DeliveryDate { get; set; } // DeliveryDate

        /// <summary>
        /// DeliveryTime
        /// </summary>
        public DateTimeOffset? DeliveryTime { get; set; } // DeliveryTime
        public string ProductRegistrationExtId { get; set; }
    }
}
