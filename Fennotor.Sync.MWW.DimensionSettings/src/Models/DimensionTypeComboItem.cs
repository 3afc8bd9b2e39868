/*
 * Dimension type id and name shown as one choice in the add dialog.
 */
using System;

namespace Fennotor.Sync.MWW.DimensionSettings.Models
{
    public class DimensionTypeComboItem
    {
        public int DimensionTypeId { get; set; }
        public String Name { get; set; }
    }
}
