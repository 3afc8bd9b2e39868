using MWIntegration.Model.Enums;
using System;

namespace MWIntegration.Model.Models
{
    public class UserModelNoSupervisor
    {
        /// <summary>
        /// User ID
        /// </summary>
        public int? UserId { get; set; } // UserID (Primary key)

        /// <summary>
        /// UserExt
        /// </summary>
        public string UserExtId { get; set; } // UserExtID (length: 64)

        /// <summary>
        /// UserKey
        /// </summary>
        public string UserKey { get; set; } // UserKey (length: 64)

        /// <summary>
        /// Email
        /// </summary>
        public string Email { get; set; } // Email (length: 128)

        /// <summary>
        /// EmployeeEmail
        /// </summary>
        public string EmployeeEmail { get; set; } // EmployeeEmail (length: 128)

        /// <summary>
        /// UserName
        /// </summary>
        public string UserName { get; set; } // UserName (length: 128)

        /// <summary>
        /// FirstName
        /// </summary>
        public string FirstName { get; set; } // FirstName (length: 64)

        /// <summary>
        /// LastName
        /// </summary>
        public string LastName { get; set; } // LastName (length: 128)

        public string Password { get; set; }

        /// <summary>
        /// HomePhoneNumber
        /// </summary>
        public string HomePhoneNumber { get; set; } // HomePhoneNumber (length: 64)

        /// <summary>
        /// WorkMobilePhoneNumber
        /// </summary>
        public string WorkMobilePhoneNumber { get; set; } // WorkMobilePhoneNumber (length: 64)

        /// <summary>
        /// HourRate
        /// </summary>
        public double? HourRate { get; set; } // HourRate (length: 53)

        /// <summary>
        /// Position ID
        /// </summary>
        public int? PositionId { get; set; } // PositionID

        /// <summary>
        /// PositionExt
        /// </summary>
        public string PositionExtId { get; set; } // PositionExtID (length: 64)

        /// <summary>
        /// EmployeeNumber
        /// </summary>
        public string EmployeeNumber { get; set; } // EmployeeNumber (length: 64)

        /// <summary>
        /// EmployeePIN
        /// </summary>
        public string EmployeePIN { get; set; } // EmployeePIN (length: 64)

        /// <summary>
        /// Status
        /// </summary>
        public UserStatusEnum? Status { get; set; } // Status

        /// <summary>
        /// DepartmentId
        /// </summary>
        public int DepartmentId { get; set; } // DepartmentID

        /// <summary>
        /// Department_Ext
        /// </summary>
        public string DepartmentExtId { get; set; } // DepartmentExtID (length: 64)

        /// <summary>
        /// CreateDate
        /// </summary>
        public DateTime? CreateDate { get; set; } // CreateDate

        /// <summary>
        /// ModifyDate
        /// </summary>
        public DateTimeOffset? ModifyDate { get; set; } // ModifyDate

        /// <summary>
        /// DateOfBirth
        /// </summary>
        public DateTime? DateOfBirth { get; set; } // DateOfBirth

        /// <summary>
        /// IsUser
        /// </summary>
        public bool? IsUser { get; set; }
    }
}
