/*
 * Carries one imported order line on top of OrderProductStandardModel, with nullable extras that
 * GetUniOrder in ImportOrderProductManager copies into a UniOrder when they have a value.
 */
namespace Fennotor.Import.MWW.Model
{
    using System;

    public class OrderProductModel : Fennotor.Import.Data.Model.OrderProductStandardModel
    {
        /// <summary>
        /// Not read by GetUniOrder.
        /// </summary>
        public int? SC_JobNrRef { get; set; }

        public DateTime? leveringsdato { get; set; }

        /// <summary>
        /// Gets or Set rabatt
        /// </summary>
        public int? rabatt { get; set; }

        #region Header 
        /// <summary>
        /// Order-level totals carried on each line; they reach the order header only when the line
        /// also has an ordrenr.
        /// </summary>
        public float? header_totalsum { get; set; }

        public float? header_mvagrunnlag { get; set; }

        public float? header_moms { get; set; }

        public float? header_nettosum { get; set; }

        public float? header_valutasum { get; set; }
        #endregion

        #region Dimension
        /// <summary>
        /// Dim2 to Dim10 feed the dim2 to dim10 product fields.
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

        public float? dimension_x { get; set; }

        public float? dimension_y { get; set; }

        public float? dimension_z { get; set; }

        public float? dimension_p { get; set; }

        public float? dimension_n { get; set; }

        /// <summary>
        /// Cut to 10 characters when copied to the product.
        /// </summary>
        public string enhet { get; set; }
        #endregion

        #region Employee
        /// <summary>
        /// Not read by GetUniOrder.
        /// </summary>
        public int? UserdefField_EmployeeNumber { get; set; }

        #endregion
    }
}
