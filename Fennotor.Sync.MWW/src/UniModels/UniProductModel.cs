/*
 * Product record with no behaviour, keyed by a string ProductID. PriceOut and PriceIn are
 * non-nullable decimals, so an unset price reads 0. UploadedAt and DownloadedAt are separate
 * offset timestamps, and each stays null until set.
 */
using System;

namespace Fennotor.Sync.MWW.UniModels 
{
    public class UniProductModel
    {
        public string ProductID { get; set; }
        public string ProductName { get; set; }
        public string EANCode { get; set; }
        public string Unit { get; set; }
        public string CategoryID { get; set; }
        public decimal PriceOut {get;set;}
        public decimal PriceIn { get; set; }

        public int status { get; set; }

        public int? RegHistoryId { get; set; }
        public int? MwId { get; set; }

        public DateTimeOffset? UploadedAt { get; set; }
        public DateTimeOffset? DownloadedAt { get; set; }

        public DateTime? LastEdit { get; set; }

       
    }

}
