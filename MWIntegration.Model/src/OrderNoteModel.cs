using System;

namespace MWIntegration.Model
{
    public class OrderNoteModel
    {
        /// <summary>
        /// OrderNoteId
        /// </summary>
        public int? OrderNoteId { get; set; } // OrderNoteID (Primary key)

        /// <summary>
        /// OrderNoteExt
        /// </summary>
        public string OrderNoteExtId { get; set; } // OrderNoteExtID (length: 64)

        /// <summary>
        /// Title
        /// </summary>
        public string Title { get; set; } // Title (length: 64)

        /// <summary>
        /// Note
        /// </summary>
        public string Note { get; set; } // Note

        /// <summary>
        /// OrderId
        /// </summary>
        public int? OrderId { get; set; } // OrderID

        /// <summary>
        /// OrderExt
        /// </summary>
        public string OrderExtId { get; set; } // OrderExtID (length: 64)

        /// <summary>
        /// ModifyTimestamp
        /// </summary>
        public DateTimeOffset? ModifyTimestamp { get; set; } // ModifyTimestamp

        /// <summary>
        /// ModifyDate
        /// </summary>
        public DateTimeOffset? ModifyDate { get; set; } // ModifyDate

        /// <summary>
        /// CreateDate
        /// </summary>
        public DateTimeOffset? CreateDate { get; set; } // CreateDate

        /// <summary>
        /// DeleteDate
        /// </summary>
        public DateTimeOffset? DeleteDate { get; set; } // DeleteDate

        /// <summary>
        /// UserExt
        /// </summary>
        public string UserExtId { get; set; } // UserExtID (length: 64)

        /// <summary>
        /// UserId
        /// </summary>
        public int UserId { get; set; } // UserID
    }
}
