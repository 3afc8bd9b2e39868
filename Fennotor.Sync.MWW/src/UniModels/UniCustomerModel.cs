/*
 * Plain customer record made only of auto-properties, with no behaviour of its own. Non-nullable
 * members such as Kontonr, Ikke_Aktiv and CreditStatus read 0 or false when unset, while the int?
 * ids and both timestamps read null.
 */
using System;

namespace Fennotor.Sync.MWW.UniModels 
{
    public class UniCustomerModel 
    {
        public int Kontonr { get; set; }
        public string Name { get; set; }
        public string MVANr { get; set; }
        public string Kommentar { get; set; }
        public bool Ikke_Aktiv { get; set; }

        public string Address { get; set; }
        public string Address2 { get; set; }
        public string Postal_Code { get; set; }
        public string City { get; set; }

        public string Country_Code { get; set; }

        public string Phone { get; set; }
        public string MobilePhone { get; set; }

        public string MailAdr { get; set; }
        public string ContactName { get; set; }

        public int? RegHistoryId { get; set; }
        public int? MwId { get; set; }

        /// <summary>
        /// DownloadedAt carries an offset but LastEdit does not, so comparing the two needs a
        /// conversion first, such as DownloadedAt.Value.LocalDateTime.
        /// </summary>
        public DateTimeOffset? DownloadedAt { get; set; }
        public DateTime? LastEdit { get; set; } 

        public string Obs_Text { get; set; }

        public int CreditStatus { get; set; }
    }
}
