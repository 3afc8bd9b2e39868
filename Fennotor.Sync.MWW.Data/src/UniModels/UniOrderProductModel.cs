/*
 * Row shape for the order line sync query; StorageId receives the query's StorageID column because
 * Dapper matches names without regard to case, and registry history values are null for lines not
 * yet recorded.
 */
using System;

namespace Fennotor.Sync.MWW.Data.UniModels {
    public class UniOrderProductModel {
        public int TrackingID { get; set; }
        public string Varetekst { get; set; }
        public string Varenr { get; set; }
        public double Antall { get; set; }
        public int Ordrenr { get; set; }
        public string enhet { get; set; }
        public string varenavn1 { get; set; }
        public DateTime? LastEdit { get; set; }
        public int? RegHistoryId { get; set; }
        public int? MwId { get; set; }
        public DateTimeOffset? DownloadedAt { get; set; }
        public int? StorageId { get; set; }
        public string Varegruppe { get; set; }
    }
}
