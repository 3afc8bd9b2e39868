/*
 * Minimal property bag of ID, Description and LastEdit, with two nullable ids that read null until
 * assigned.
 */
using System;

namespace Fennotor.Sync.MWW.UniModels 
{
    public class UniPositionModel
    {
        public int ID { get; set; }
        public string Description { get; set; }
        public DateTime? LastEdit { get; set; }
        public int? RegHistoryId { get; set; }
        public int? MwId { get; set; }
    }
}
