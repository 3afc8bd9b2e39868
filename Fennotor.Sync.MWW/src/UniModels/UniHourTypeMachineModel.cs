/*
 * Property bag keyed by the string Varenr. Status is a plain int that reads 0 when unset, and the
 * two ids read null.
 */
using System;

namespace Fennotor.Sync.MWW.UniModels
{
    public class UniHourTypeMachineModel
    {



        public string Varenr { get; set; }
        public string Varenavn1 { get; set; }
        public DateTime? LastEdit { get; set; }

        public int Status { get; set; }

        public int? RegHistoryId { get; set; }
        public int? MwId { get; set;}
        
    }
}
