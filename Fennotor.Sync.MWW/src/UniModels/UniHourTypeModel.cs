/*
 * Property bag with no behaviour. NotActive and the two mw_is_ flags are plain bools, so any flag
 * left unset reads false; the ids stay null until assigned.
 */
using System;

namespace Fennotor.Sync.MWW.UniModels 
{
    public class UniHourTypeModel
    {
        public int ActivityID { get; set; }
        public string ActivityName { get; set; }
        public bool NotActive { get; set; }
        public bool mw_is_hour_status { get; set; }
        public bool mw_is_expense_status { get; set; }
        public int? RegHistoryId { get; set; }
        public int? MwId { get; set; }
        public DateTime? LastEdit { get; set; }
    }

}
