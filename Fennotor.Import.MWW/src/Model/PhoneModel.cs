/*
 * Holds one phone entry: nullable id, standard, status and phonetype codes, plus the number as
 * text.
 */
namespace Fennotor.Import.MWW.Model
{
    using System;

    [Serializable]
    public class PhoneModel
    {
        public int? id { get; set; }
        public int? standard { get; set; }
        public string Phone { get; set; }
        public int? Status { get; set; }
        public int? phonetype { get; set; }
    }
}
