/*
 * Holds one order note: nullable ID and FK_ID, FK_Type, title, message and a nullable date.
 */
namespace Fennotor.Import.MWW.Model
{
    using System;

    public class OrderNoteModel
    {
        public int? ID { get; set; }
        public int? FK_ID { get; set; }
        public string FK_Type { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public DateTime? Dato { get; set; }
    }
}
