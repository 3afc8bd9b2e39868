/*
 * Dimension type id and name as handed to the main window by Setup.
 */
using System;

namespace Fennotor.Sync.MWW.DimensionSettings.Models
{
    public class DimensionTypeModel
    {
        public int Id { get; set; }
        public String Name { get; set; }
    }
}
