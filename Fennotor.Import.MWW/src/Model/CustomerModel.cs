/*
 * Extends CustomerStandardModel with a contact first name plus nested email, phone, mobile, fax,
 * address and contact objects; the phone, mobile and fax slots share PhoneModel.
 */
using Fennotor.Import.Data.Model;
using System;

namespace Fennotor.Import.MWW.Model
{
    [Serializable]
    public class CustomerModel : CustomerStandardModel
    {
        public string ContactFirstname { get; set; }
        public EmailModel Email { get; set; }
        public PhoneModel PhoneObject { get; set; }
        public PhoneModel MobileObject { get; set; }
        public PhoneModel FaxObject { get; set; }
        public AddressModel AddressObject { get; set; }
        public ContactModel ContactObject { get; set; }
    }
}
