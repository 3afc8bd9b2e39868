/*
 * Property bag for one dimension entry with no logic. Ended is a plain bool, so an unset value
 * reads false; RegHistoryId and MwId stay null until assigned.
 */
using System;

namespace Fennotor.Sync.MWW.UniModels
{
    public class UniDepartmentToUserGroupModel
    {
        public int Id { get; set; }
        public int DimTall { get; set; }
        public int DimType { get; set; }
        public string Navn { get; set; }
        public bool Ended { get; set; }

        public int? RegHistoryId { get; set; }

        public int? MwId { get; set; }

        public DateTime? LastEdit { get; set; }
    }
}
