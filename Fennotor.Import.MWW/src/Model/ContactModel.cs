/*
 * Serializable contact person record nested in CustomerModel. ID is a public nullable field
 * defaulting to null, and standard is a nullable int.
 */
using Fennotor.Import.Data;
using System;

namespace Fennotor.Import.MWW.Model
{
    [Serializable]
    public class ContactModel
    {
        public int? ID = null;
        public string Name { get; set; }
        public string Title { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string Phone { get; set; }
        public string PhoneMobil { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public int? standard { get; set; }
    }
}
