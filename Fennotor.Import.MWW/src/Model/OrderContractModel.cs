/*
 * Adds optional start and finish dates to OrderContractStandardModel; both stay null when not set.
 */
using System;
using Fennotor.Import.Data.Model;

namespace Fennotor.Import.MWW.Model
{
    [Serializable]
    public class OrderContractModel : OrderContractStandardModel
    {
        public DateTime? startdate { get; set; }
        public DateTime? finishdate { get; set; }
    }
}
