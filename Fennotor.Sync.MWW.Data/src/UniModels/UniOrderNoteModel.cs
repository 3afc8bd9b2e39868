/*
 * Row shape for the order note sync query; OrderRef holds the note's FK_ID, and registry history
 * columns are null for notes not yet recorded there.
 */
using System;

namespace Fennotor.Sync.MWW.Data.UniModels {
    public class UniOrderNoteModel {
        public int ID { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public int OrderRef { get; set; }
        public int? RegHistoryId { get; set; }
        public int? MwId { get; set; }
        public DateTimeOffset? DownloadedAt { get; set; }
        public DateTime? LastEdit { get; set; }
        public DateTime? Dato { get; set; }
    }
}
