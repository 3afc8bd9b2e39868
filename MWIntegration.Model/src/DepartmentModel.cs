using System;

namespace MWIntegration.Model
{
    public class DepartmentModel
    {
        /// <summary>
        /// Department Id
        /// </summary>
        public int? DepartmentId { get; set; } // DepartmentID (Primary key)

        /// <summary>
        /// DepartmentExt
        /// </summary>
        public string DepartmentExtId { get; set; } // DepartmentExtID (length: 64)

        /// <summary>
        /// DepartmentKey
        /// </summary>
        public string DepartmentKey { get; set; } // DepartmentKey (length: 64)

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; } // Name (length: 64)

        /// <summary>
        /// ParentDepartmentId
        /// </summary>
        public int? ParentDepartmentId { get; set; } // ParentDepartmentID

        /// <summary>
        /// ParentDepartmentExt
        /// </summary>
        public string ParentDepartmentExtId { get; set; } // ParentDepartmentExtID (length: 64)

        /// <summary>
        /// IsActive
        /// </summary>
        public bool? IsActive { get; set; } // IsActive

        /// <summary>
        /// ModifyDate
        /// </summary>
        public DateTimeOffset ModifyDate { get; set; } // ModifyDate

        /// <summary>
        /// CreateDate
        /// </summary>
        public DateTimeOffset CreateDate { get; set; } // CreateDate
    }
}
