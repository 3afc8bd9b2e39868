// Stand-in for the import framework's standard models (Fennotor.Import.Data.Model): the ERP fields that plug-in models inherit.
using System;

namespace Fennotor.Import.Data.Model
{
    [Serializable]
    public class CustomerStandardModel
    {
        public int? Kontonr { get; set; }
        public string Name { get; set; }
        public string MVANr { get; set; }
        public string Kommentar { get; set; }
    }

    [Serializable]
    public class OrderStandardModel
    {
        public int? ordrenr { get; set; }
        public int? kundenr { get; set; }
        public int? status { get; set; }
        public DateTime? Ordredato { get; set; }
        public DateTime? leveringsdato { get; set; }
        public DateTime? finishedDate { get; set; }
        public string deres_ref { get; set; }
        public string vaar_ref { get; set; }
        public string levering { get; set; }
        public string kommentarer { get; set; }
        public string fritekst { get; set; }
        public int? selgernr1 { get; set; }
        public int? dim1 { get; set; }
        public int? dim2 { get; set; }
        public int? dim3 { get; set; }
        public int? dim4 { get; set; }
        public int? ms_pricecollectionref { get; set; }
        public int? Rabattavtalenr { get; set; }
    }

    [Serializable]
    public class OrderContractStandardModel
    {
        public int? id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public int? maincustomerno { get; set; }
        public int? caseworker { get; set; }
    }

    [Serializable]
    public class OrderProductStandardModel
    {
        public int? ordrenr { get; set; }
        public string varenr { get; set; }
        public string varetekst { get; set; }
        public int? trackingid { get; set; }
        public float? pris { get; set; }
        public float? antall { get; set; }
        public int? lager { get; set; }
        public string itemnr { get; set; }
    }
}
