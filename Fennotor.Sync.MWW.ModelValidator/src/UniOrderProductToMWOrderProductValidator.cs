/*
 * Validates an order product on its way to the MW model. Validate ignores the item and always
 * yields exactly one ValidationResult, with false and an empty message. The stored connection is
 * never read.
 */
using System.Collections.Generic;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Global.Common;
using MWIntegration.Model;

namespace Fennotor.Sync.MWW.ModelValidator
{
    /// <summary>
    /// Logic object. Do validations
    /// </summary>
    public class UniOrderProductToMWOrderProductValidator
    {

        private IUniClientConnection _connection;
        public UniOrderProductToMWOrderProductValidator(IUniClientConnection connection)
        {
            _connection = connection;
        }

        public IEnumerable<ValidationResult> Validate(OrderProductModel item)
        {
            yield return new ValidationResult(false, "");
        }
    }
}
