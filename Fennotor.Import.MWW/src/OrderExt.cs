/*
 * Holds a name together with an order extension id and key.
 */
using Fennotor.Import.Data.UniV3.Orders;

namespace Fennotor.Import.MWW
{
    public class OrderExt
    {
        public string Name { get; set; }
        public string OrderExtId { get; set; }
        public string OrderKey { get; set; }
    }
}
