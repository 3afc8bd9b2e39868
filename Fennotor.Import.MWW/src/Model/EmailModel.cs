/*
 * Serializable e-mail record nested in CustomerModel, with nullable id and standard values.
 */
using Fennotor.Import.Data;
using System;

namespace Fennotor.Import.MWW.Model
{
    [Serializable]
    public class EmailModel
    {
        public int? id { get; set; }
        public int? standard { get; set; }
        public string mailadr { get; set; }
        public string description { get; set; }
    }
}
