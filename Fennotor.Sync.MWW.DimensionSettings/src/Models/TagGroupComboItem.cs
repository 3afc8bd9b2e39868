/*
 * Tag group id and name offered as one choice in the add dialog.
 */
using System;

namespace Fennotor.Sync.MWW.DimensionSettings.Models
{
    public class TagGroupComboItem
    {
        public int TagGroupId { get; set; }
        public String Name { get; set; }
    }
}
