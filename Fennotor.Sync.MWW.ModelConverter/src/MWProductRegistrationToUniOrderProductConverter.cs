/*
 * Builds an import order line from a product registration. It resolves the order, product and
 * storage numbers through registry history lookups, falling back to the ids embedded in the
 * external ids. Settings then choose the line text, whether storage is filled in, whether the line
 * is linked to an item on the order, and whether a delivery date is set. Header sums are zeroed,
 * and the field mapper runs last over the registration's custom fields. A history helper is
 * created on every Convert call, and the connection, client, settings and company number are
 * shared with it.
 */
using Fennotor.Import.MWW.Model;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Global.Enum;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.History;
using MWIntegration.Model;
using System;
using System.Linq;
using Fennotor.Interop.UniV3.UserConnections;
using MobileWorkerFieldMapper;
using MobileWorkerFieldMapper.Enum;
using MWIntegrationClient;
using MWIntegration.Model.Models;

namespace Fennotor.Sync.MWW.ModelConverter
{
    /// <summary>
    /// Converts a product registration into an import order product model, using lookups against
    /// the Uni connection.
    /// </summary>
    public class MWProductRegistrationToUniOrderProductConverter
    {
        IUniClientConnection _connection;
        MWWSyncConnectionInfo _settings;
        private string _companyNumber;
        private Mapper _mapper;
        public MWClient _client;

        public MWProductRegistrationToUniOrderProductConverter(IUniClientConnection connection, MWWSyncConnectionInfo settings, string companyNumber, Mapper mapper, MWClient client)
        {
            this._connection = connection;
            this._companyNumber = companyNumber;
            this._settings = settings;
            this._mapper = mapper;
            _client = client;
        }


        public Fennotor.Import.MWW.Model.OrderProductModel Convert(ProductRegistrationModel item)
        {
            Fennotor.Import.MWW.Model.OrderProductModel modelConvert = new Fennotor.Import.MWW.Model.OrderProductModel();
            // The helper is built from the same connection, client, settings and company number
            // held by this converter.
            var hlp = new RegistryHistoryHelpLib(_connection, _client, _settings, _companyNumber);

            int ordrenr;
            // OrderId must have a value. If the history lookup does not give a parsable number,
            // the order number in OrderExtId is tried next. If neither parses, ordrenr stays
            // unset.
            if (int.TryParse(hlp.FindUniIdFromMwId(item.OrderId.Value, string.Empty, (int)RegistryHistoryTypes.Order), out ordrenr))
                modelConvert.ordrenr = ordrenr;
            else if (int.TryParse(HelpFunctions.ExtractIdFromExtId(item.OrderExtId), out ordrenr))
                modelConvert.ordrenr = ordrenr;

            // ProductTypeId must have a value. A blank history result falls back to the id
            // extracted from ProductTypeExtId, which is used as text and is not parsed.
            string varenrFromUni = hlp.FindUniIdFromMwId(item.ProductTypeId.Value, string.Empty, (int)RegistryHistoryTypes.Product);
            modelConvert.varenr = string.IsNullOrWhiteSpace(varenrFromUni) ? HelpFunctions.ExtractIdFromExtId(item.ProductTypeExtId) : varenrFromUni;
            // For a setting value not handled below, varetekst stays unset, and only truncation
            // and mapping touch it afterwards.
            switch (this._settings.OrderLineTextSource)
            {
                case OrderLineTextSource.Description:
                    modelConvert.varetekst = string.IsNullOrWhiteSpace(item.Description) ? null : item.Description; break;
                case OrderLineTextSource.ProductName:
                    modelConvert.varetekst = item.ProductType; break;
                case OrderLineTextSource.ProductNameAndDescription:
                    // For example, a ProductType of "Pipe" with a Description of "cut to 2 m"
                    // gives "Pipe - cut to 2 m". A blank description gives just "Pipe".
                    modelConvert.varetekst = string.IsNullOrWhiteSpace(item.Description) ? item.ProductType : (item.ProductType + " - " + item.Description); break;
            }
            // The text is cut to 150 characters after the combined text is built, so a long
            // description can lose its end.
            modelConvert.varetekst = HelpFunctions.TruncateString(modelConvert.varetekst, 150);
            // With no LocationId, "none" does not parse as a number, so the storage falls through
            // to the id in LocationExtId.
            var lagerFromUni = item.LocationId.HasValue ? hlp.FindUniIdFromMwId(item.LocationId.Value, string.Empty, (int)RegistryHistoryTypes.Storage) : "none";
            // When the setting is on, lager is never assigned here and stays as the new model left
            // it.
            if (!this._settings.AlwaysUseDefaultStorageFromProductInUni)
            {
                int lager;
                if (int.TryParse(lagerFromUni, out lager))
                    modelConvert.lager = lager;
                else if (int.TryParse(HelpFunctions.ExtractIdFromExtId(item.LocationExtId), out lager))
                    modelConvert.lager = lager;
            }
            if (this._settings.LinkImportedOrderProductToFirstItem)
            {
                if (modelConvert.ordrenr.HasValue)
                {
                    // Uses the order number resolved above. The query picks one non-null itemnr
                    // from that order's lines where anbudtype is greater than zero.
                    var relatedItem = _connection.GetSQL<string>($@" select top 1 itemnr as it from c..VARELNORDRE where itemnr is not null and isnull(anbudtype,0) > 0 and OrdreNr = {ordrenr} ");
                    if (!string.IsNullOrEmpty(relatedItem))
                    {
                        modelConvert.itemnr = relatedItem;
                        // When the line is linked to an item, it also gets a 100 percent discount.
                        modelConvert.rabatt = 100;
                    }
                }
            }
            if (this._settings.EnableOnImportSetOrderProductDeliveryDate)
            {
                if (item.AuditCreateDate.HasValue)
                {
                    // The registration time is converted to the machine's local zone before the
                    // date part is taken. A late-evening UTC time can therefore fall on the next
                    // local day.
                    modelConvert.leveringsdato = TimeZone.CurrentTimeZone.ToLocalTime(item.AuditCreateDate.Value).Date;
                }
            }
           
            // All header totals are set to zero on the line.
            modelConvert.header_moms = 0;
            modelConvert.header_mvagrunnlag = 0;
            modelConvert.header_nettosum = 0;
            modelConvert.header_totalsum = 0;
            modelConvert.header_valutasum = 0;

            // Runs after every fixed assignment above, so any property the mapper writes holds the
            // mapped value in the returned model.
            this._mapper.MapValues(MobileWorkerFieldMapperTemplateEnum.Order, item.Fields, modelConvert);
            return modelConvert;
        }
    }
}
