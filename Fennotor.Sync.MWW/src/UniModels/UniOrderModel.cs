/*
 * Flat order record made only of auto-properties. Customer address fields, order dates, status and
 * dimension values sit side by side, and nothing checks them against each other. Ordrenr, Kundenr,
 * Selgernr1, ProjectID and Status are plain ints that read 0 when unset; every date, id and
 * dimension that may be absent is nullable.
 */
using System;

namespace Fennotor.Sync.MWW.UniModels 
{
    public class UniOrderModel
    {
        public int Ordrenr { get; set; }
        public int Kundenr { get; set; }
        public string Kommentarer { get; set; }
        public int Selgernr1 { get; set; }
        public string Levering { get; set; }
        public string Fritekst { get; set; }
        public string jobbBeskrivelse { get; set; }
        public int ProjectID { get; set; }
        public bool ms_avsluttet { get; set; }
        public DateTime? LastEdit { get; set; }
        public string CustomerAddress { get; set; }
        public string CustomerAddress2 { get; set; }
        public string CustomerCity { get; set; }
        public string CustomerCountry { get; set; }
        public string CustomerPostalCode { get; set; }
        public string Kundenavn { get; set; }
        public DateTime?FinishedDate { get; set; }
        public DateTime? Leveringsdato { get; set; }
        public DateTime? Ordredato { get; set; }
        public int Status { get; set; }

        public int? RegHistoryId { get; set; }
        public int? MwId { get; set; }

        /// <summary>
        /// DownloadedAt carries an offset but LastEdit does not, so comparing them needs a
        /// conversion such as LocalDateTime.
        /// </summary>
        public DateTimeOffset? DownloadedAt { get; set; }

        /// <summary>
        /// LastEditDateTime is a separate property from LastEdit, and nothing here keeps the two
        /// equal, so each must be set on its own.
        /// </summary>
        public DateTime? LastEditDateTime { get; set; }

        public int? ProjectRHId { get; set; }
        public int? DepartmentId { get; set; }

        /// <summary>
        /// Dimensions start at Dim2. Each is int?, so an unused dimension stays null instead of 0.
        /// </summary>
        public int? Dim2 { get; set; }
        public int? Dim3 { get; set; }
        public int? Dim4 { get; set; }
        public int? Dim5 { get; set; }
        public int? Dim6 { get; set; }
        public int? Dim7 { get; set; }
        public int? Dim8 { get; set; }
        public int? Dim9 { get; set; }
        public int? Dim10 { get; set; }

        public int? SupervisorId { get; set; }

        #region MWIntegration Beta columns
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// Budget and threshold are nullable decimals, so a missing value is null and stays
        /// distinct from a zero budget.
        /// </summary>
        public decimal? HourBudget { get; set; }
        public decimal? NotificationThreshold { get; set; }
        #endregion
    }
}
