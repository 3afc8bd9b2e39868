/*
 * Pairs a dimension type id with its display name.
 */
using System;

namespace Fennotor.Sync.MWW.DimensionSettings.Models
{
    public class DimensionTypeItem
    {
        public int DimensionTypeId { get; set; }
        public String Name { get; set; }
    }
}
