/*
 * Turns one imported order line, an OrderProductModel, into a UniOrder bound to the stored
 * connection by filling its Header and Product field maps. Each optional model value is copied
 * under its field name only when present, so an absent value leaves that entry unset; antall is
 * the one field always written. Order-level totals go to the header only when the line carries an
 * order number, and the delivery mode comes from the sync settings given to the constructor.
 */
using Fennotor.Import.Data.UniV3.Orders;
using Fennotor.Import.MWW.Model;
using Fennotor.Sync.MWW.Helpers;
using RestSharp.Extensions;
namespace Fennotor.Import.MWW.Manager
{
    public class ImportOrderProductManager
    {
        private Fennotor.Interop.UniV3.UserConnections.IUniClientConnection _connection;
        public string Error { get; protected set; }
        /// <summary>
        /// Supplies the ImportOrderProductAsNotDelivered flag that GetUniOrder reads.
        /// </summary>
        private MobileWorkerSyncSettings _syncSettings;
        public ImportOrderProductManager(Fennotor.Interop.UniV3.UserConnections.IUniClientConnection connection, MobileWorkerSyncSettings syncSettings)
        {
            _connection = connection;
            _syncSettings = syncSettings;
        }

        /// <summary>
        /// Builds a new UniOrder on every call, so nothing carries over between lines.
        /// </summary>
        public UniOrder GetUniOrder(OrderProductModel objOrderProductModel)
        {
            UniOrder uniOrder = new UniOrder(_connection);
            // The setting is inverted: when ImportOrderProductAsNotDelivered is true the order
            // gets IsOrderDelivery false, otherwise it is treated as a delivery.
            uniOrder.IsOrderDelivery = !_syncSettings.Setting.ImportOrderProductAsNotDelivered;

            // Totals depend on the order number: a line with header_totalsum 100 but no ordrenr
            // leaves the Header without totalsum as well as without ordrenr.
            if (objOrderProductModel.ordrenr.HasValue)
            {
                uniOrder.Header["ordrenr"] = objOrderProductModel.ordrenr.Value;
                
                if (objOrderProductModel.header_totalsum.HasValue)
                {
                    uniOrder.Header["totalsum"] = objOrderProductModel.header_totalsum;
                }

                if (objOrderProductModel.header_mvagrunnlag.HasValue)
                {
                    uniOrder.Header["mvagrunnlag"] = objOrderProductModel.header_mvagrunnlag;
                }

                if (objOrderProductModel.header_moms.HasValue)
                {
                    uniOrder.Header["moms"] = objOrderProductModel.header_moms;
                }

                if (objOrderProductModel.header_nettosum.HasValue)
                {
                    uniOrder.Header["nettosum"] = objOrderProductModel.header_nettosum;
                }

                if (objOrderProductModel.header_valutasum.HasValue)
                {
                    uniOrder.Header["valutasum"] = objOrderProductModel.header_valutasum;
                }
            }

            // String fields such as varenr are checked only for null here, so an empty string is
            // still copied.
            if(objOrderProductModel.varenr != null)
            {
                uniOrder.Product["varenr"] = objOrderProductModel.varenr;
            }

            if (objOrderProductModel.varetekst != null)
            {
                // Text goes through HelpFunctions.TruncateString with a limit of 150; itemnr below
                // uses 20 and enhet uses 10.
                uniOrder.Product["varetekst"] = HelpFunctions.TruncateString(objOrderProductModel.varetekst, 150);
            }

            if (objOrderProductModel.trackingid.HasValue)
            {
                uniOrder.Product["trackingid"] = objOrderProductModel.trackingid;
            }

            if (objOrderProductModel.pris.HasValue)
            {
                uniOrder.Product["pris"] = objOrderProductModel.pris;
            }

            // Written even when missing: a null antall becomes 0 through GetValueOrDefault, so the
            // product always has a quantity entry.
            uniOrder.Product["antall"] = objOrderProductModel.antall.GetValueOrDefault();

            if (objOrderProductModel.lager.HasValue)
            {
                uniOrder.Product["lager"] = objOrderProductModel.lager;
            }

            if (objOrderProductModel.itemnr != null)
            {
                uniOrder.Product["itemnr"] = HelpFunctions.TruncateString(objOrderProductModel.itemnr, 20);
            }

            if (objOrderProductModel.leveringsdato.HasValue)
            {
                uniOrder.Product["leveringsdato"] = objOrderProductModel.leveringsdato;
            }

            if (objOrderProductModel.rabatt.HasValue)
            {
                uniOrder.Product["rabatt"] = objOrderProductModel.rabatt;
            }

            #region Dimension
            // Dim2 to Dim10 and dimension_x to dimension_n are copied one to one under lower-case
            // keys, each only when it has a value.
            if (objOrderProductModel.Dim2.HasValue)
            {
                uniOrder.Product["dim2"] = objOrderProductModel.Dim2;
            }

            if (objOrderProductModel.Dim3.HasValue)
            {
                uniOrder.Product["dim3"] = objOrderProductModel.Dim3;
            }

            if (objOrderProductModel.Dim4.HasValue)
            {
                uniOrder.Product["dim4"] = objOrderProductModel.Dim4;
            }

            if (objOrderProductModel.Dim5.HasValue)
            {
                uniOrder.Product["dim5"] = objOrderProductModel.Dim5;
            }

            if (objOrderProductModel.Dim6.HasValue)
            {
                uniOrder.Product["dim6"] = objOrderProductModel.Dim6;
            }

            if (objOrderProductModel.Dim7.HasValue)
            {
                uniOrder.Product["dim7"] = objOrderProductModel.Dim7;
            }

            if (objOrderProductModel.Dim8.HasValue)
            {
                uniOrder.Product["dim8"] = objOrderProductModel.Dim8;
            }

            if (objOrderProductModel.Dim9.HasValue)
            {
                uniOrder.Product["dim9"] = objOrderProductModel.Dim9;
            }

            if (objOrderProductModel.Dim10.HasValue)
            {
                uniOrder.Product["dim10"] = objOrderProductModel.Dim10;
            }

            if (objOrderProductModel.dimension_x.HasValue)
            {
                uniOrder.Product["dimension_x"] = objOrderProductModel.dimension_x;
            }

            if (objOrderProductModel.dimension_y.HasValue)
            {
                uniOrder.Product["dimension_y"] = objOrderProductModel.dimension_y;
            }

            if (objOrderProductModel.dimension_z.HasValue)
            {
                uniOrder.Product["dimension_z"] = objOrderProductModel.dimension_z;
            }

            if (objOrderProductModel.dimension_p.HasValue)
            {
                uniOrder.Product["dimension_p"] = objOrderProductModel.dimension_p;
            }

            if (objOrderProductModel.dimension_n.HasValue)
            {
                uniOrder.Product["dimension_n"] = objOrderProductModel.dimension_n;
            }

            // Uses the HasValue string extension from RestSharp.Extensions instead of the plain
            // null check used for the other strings.
            if (objOrderProductModel.enhet.HasValue())
            {
                uniOrder.Product["enhet"] = HelpFunctions.TruncateString(objOrderProductModel.enhet, 10);
            }
            #endregion

            return uniOrder;
        }
    }
}
