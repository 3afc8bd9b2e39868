/*
 * Project record made only of auto-properties. Dim1 through Dim10, the dates, SystemStatus and
 * CaseWorker are all nullable, so absent values stay null; MainCustomerNo is a plain int and reads
 * 0 when unset.
 */
using System;

namespace Fennotor.Sync.MWW.UniModels
{
    public class UniProjectModel
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? SystemStatus { get; set; }
        public DateTime? DateCreated { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? FinishDate { get; set; }
        public DateTime? LastEdit { get; set; }
        public int? Dim1 { get; set; }
        public int? Dim2 { get; set; }
        public int? Dim3 { get; set; }
        public int? Dim4 { get; set; }
        public int? Dim5 { get; set; }
        public int? Dim6 { get; set; }
        public int? Dim7 { get; set; }
        public int? Dim8 { get; set; }
        public int? Dim9 { get; set; }
        public int? Dim10 { get; set; }
        public int MainCustomerNo { get; set; }

        public int? CaseWorker { get; set; }

        public int? RegHistoryId { get; set; }
        public int? MwId { get; set; }
        /// <summary>
        /// DownloadedAt carries an offset while LastEdit does not, so comparing them needs a
        /// conversion such as LocalDateTime first.
        /// </summary>
        public DateTimeOffset? DownloadedAt { get; set; }
    }
}
