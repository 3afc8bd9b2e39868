/*
 * Checks an order product from the import model before it is written, yielding one
 * ValidationResult per problem found: a product number with no row in VARER, an order number not
 * yet set, or an external id already recorded in Import_Data for this import source and the
 * product-registration handler. The unit field is also shortened in place, so validation edits the
 * item. Validate is an iterator, so its SQL queries and the edit run only as the caller enumerates
 * the results, and a caller that stops early skips the later steps.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Import.MWW.Model;
using System.Collections.Generic;
using Fennotor.Sync.MWW.Helpers;

namespace Fennotor.Sync.MWW.ModelValidator
{
    /// <summary>
    /// Logic object. Do validations
    /// </summary>
    public class MWProductRegistrationToUniOrderProductValidator
    {
        private IUniClientConnection _connection;
        private MWWSyncConnectionInfo _settings;
        /// <summary>
        /// Scopes the duplicate check to a single import source.
        /// </summary>
        private int _importSourceRef;
        public MWProductRegistrationToUniOrderProductValidator(IUniClientConnection connection,
                                        MWWSyncConnectionInfo settings, int importSourceRef)
        {
            _connection = connection;
            _settings = settings;
            _importSourceRef = importSourceRef;
        }

        public IEnumerable<ValidationResult> Validate(OrderProductModel item, int externalId)
        {
            // Make sure that the product exist!
            if (_connection.GetSQL<int>(string.Format("SELECT COUNT(0) FROM c..VARER WHERE VareNr = '{0}'", item.varenr?.Replace("'", "''"))) == 0)
            {
                yield return new ValidationResult(true, string.Format("Product {0} not exist.", item.varenr));
            }
            #region Trim for too long values

            // Values longer than 10 characters are passed to TruncateString with a limit of 10;
            // null, empty or shorter values are left unchanged.
            if (!string.IsNullOrEmpty(item.enhet))
            {
                // Enhet has max 10 chars
                if (item.enhet.Length > 10)
                {
                    item.enhet = HelpFunctions.TruncateString(item.enhet, 10);
                }
            }
            #endregion
            #region Validering

            // Make sure order are imported already!
            if (item.ordrenr == null)
            {
                // yield return does not end the method, so the duplicate check below still runs
                // after this result.
                yield return new ValidationResult(true, $"Skipping download product {item.varenr} as it's order is not imported yet. Will try next time.");
            }

            string sqlDoubleCheck = $@"SELECT
                            COUNT(0) it
                        FROM t..Import_Data
                        WHERE
                            ImportAgentRef={Global.Constants.MobileWorkerIntegrationImportAgent} AND
                            Import_SourceRef={_importSourceRef} AND
                            Import_HandlerRef={(int)Global.ImportHandlersEnum.ImportProductRegistration} AND
                            ExternalID='{externalId}'";
            // Any matching row, even one, means this external id was already downloaded.
            if (_connection.GetSQL<int>(sqlDoubleCheck) > 0)
            {
                yield return new ValidationResult(true, $"Skipping download order product {item.varenr} as it is already downloaded!");
            }
            #endregion        
        }
    }
}
