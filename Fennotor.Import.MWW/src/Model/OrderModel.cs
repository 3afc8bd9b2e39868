/*
 * Carries one imported order, adding to OrderStandardModel the schedule times, phone numbers,
 * references, descriptions, responsible people, totals, MWTab values and a work status. Every
 * value-type property is nullable, so a missing source value stays null instead of becoming zero
 * or a default date; the class is marked Serializable.
 */
namespace Fennotor.Import.MWW.Model
{
    using MWIntegration.Model.Enums;
    using System;

    [Serializable]
    public class OrderModel : Fennotor.Import.Data.Model.OrderStandardModel
    {
        public DateTime? StartDateTime { get; set; }

        public DateTime? EndDateTime { get; set; }

        public string message { get; set; }

        public string Telephone1 { get; set; }

        public string Telephone2 { get; set; }

        public string Sted { get; set; }

        public string Ref1 { get; set; }

        public string Ref2 { get; set; }

        public bool? Completed { get; set; }

        public string Beskrivelse { get; set; }

        public string Jobbeskrivelse { get; set; }

        public int? scOrdreNo { get; set; }

        public DateTime? hiddenfinishdate { get; set; }

        public int? manager { get; set; }

        public int? CaseWorker { get; set; }

        public DateTime? ProjectFinishDate { get; set; }

        public int? EmployeeInCharge { get; set; }

        /// <summary>
        /// The same five totals that OrderProductModel carries with a header_ prefix, here as
        /// nullable floats.
        /// </summary>
        public float? totalsum { get; set; }

        public float? mvagrunnlag { get; set; }

        public float? moms { get; set; }

        public float? nettosum { get; set; }

        public float? valutasum { get; set; }

        public int? SupervisorId { get; set; }

        public string MWTabOrderName { get; set; }

        public string MWTabDescription { get; set; }

        public string MWTabLocation { get; set; }

        public DateTime? MWTabDeliveryDate { get; set; }

        /// <summary>
        /// Hour budget and notification threshold use decimal, unlike the float totals above.
        /// </summary>
        public decimal? MWTabHourBudget { get; set; }

        public decimal? MWTabNotificationThreshold { get; set; }

        /// <summary>
        /// Nullable so an order can arrive without a status.
        /// </summary>
        public WorkStatusEnum? WorkStatusMW { get; set; }
    }
}
