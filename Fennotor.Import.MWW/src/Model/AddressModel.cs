/*
 * Serializable address record nested in CustomerModel. ID is a public nullable field rather than a
 * property and defaults to null; mail and delivery are nullable ints.
 */
using Fennotor.Import.Data;
using System;

namespace Fennotor.Import.MWW.Model
{
    [Serializable]
    public class AddressModel
    {
        public int? ID = null;
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Country_code { get; set; }
        public string description { get; set; }
        public string Postal_code { get; set; }

        public string phone { get; set; }

        public int? mail { get; set; }
        public int? delivery { get; set; }
    }
}
