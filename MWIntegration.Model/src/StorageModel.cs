using System;

namespace MWIntegration.Model
{
    public class StorageModel
    {
        /// <summary>
        /// Location Id
        /// </summary>
        public int? LocationId { get; set; } // LocationID (Primary key)

        /// <summary>
        /// LocationExt
        /// </summary>
        public string LocationExtId { get; set; } // LocationExtID (length: 64)

        /// <summary>
        /// LocationKey
        /// </summary>
        public string LocationKey { get; set; } // LocationKey (length: 64)

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; } // Name (length: 64)

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; } // Description (length: 250)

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
    }
}
