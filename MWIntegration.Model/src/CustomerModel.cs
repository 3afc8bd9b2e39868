using System;

namespace MWIntegration.Model
{
    public class CustomerModel
    {
        /// <summary>
        /// Customer ID
        /// </summary>
        public int? CustomerId { get; set; } // CustomerID (Primary key)

        /// <summary>
        /// CustomerExt
        /// </summary>
        public string CustomerExtId { get; set; } // CustomerExtID (length: 64)

        /// <summary>
        /// CustomerKey
        /// </summary>
        public string CustomerKey { get; set; } // CustomerKey (length: 64)

        /// <summary>
        /// OrganizationNumber
        /// </summary>
        public string OrganizationNumber { get; set; } // OrganizationNumber (length: 32)

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; } // Name (length: 250)

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; } // Description (length: 250)

        /// <summary>
        /// Phone
        /// </summary>
        public string Phone { get; set; } // Phone (length: 64)

        /// <summary>
        /// MobilePhone
        /// </summary>
        public string MobilePhone { get; set; } // MobilePhone (length: 64)

        /// <summary>
        /// Email
        /// </summary>
        public string Email { get; set; } // Email (length: 128)

        /// <summary>
        /// ContactPerson
        /// </summary>
        public string ContactPerson { get; set; } // ContactPerson (length: 128)

        /// <summary>
        /// ContactPersonPhone
        /// </summary>
        public string ContactPersonPhone { get; set; } // ContactPersonPhone (length: 64)

        /// <summary>
        /// City
        /// </summary>
        public string City { get; set; } // City (length: 64)

        /// <summary>
        /// Street
        /// </summary>
        public string Street { get; set; } // Street (length: 64)

        /// <summary>
        /// PostCode
        /// </summary>
        public string PostCode { get; set; } // PostCode (length: 64)

        /// <summary>
        /// GeoLocation
        /// </summary>
        public string GeoLocation { get; set; } // GeoLocation (length: 64)

        /// <summary>
        /// CountryCode
        /// </summary>
        public string CountryCode { get; set; } // CountryCode (length: 2)

        /// <summary>
        /// IsActive
        /// </summary>
        public bool? IsActive { get; set; } // IsActive

        /// <summary>
        /// ModifyDate
        /// </summary>
        public DateTimeOffset? ModifyDate { get; set; } // ModifyDate

        /// <summary>
        /// CreateDate
        /// </summary>
        public DateTime? CreateDate { get; set; } // CreateDate

        /// <summary>
        /// Notes
        /// </summary>
        public string Notes { get; set; } // Notes

        /// <summary>
        /// CreditStatus
        /// </summary>
        public MWIntegration.Model.Enums.CreditStatusEnum CreditStatus { get; set; } // CreditStatus
    }
}
