/*
 * Minimal property bag holding ID, Navn and LastEdit, plus two nullable ids that read null until
 * assigned.
 */
using System;

namespace Fennotor.Sync.MWW.UniModels
{
    public class UniDimensionAsTagGroupModel
    {
        public int ID { get; set; }
        public string Navn { get; set; }
        public DateTime? LastEdit { get; set; }

        public int? RegHistoryId { get; set; }

        public int? MwId { get; set; }
    }
}
