/*
 * Declares the customer import handler contract, plus the two-field body that
 * ImportCustomerHandler sends when patching a remote customer.
 */
using Fennotor.Import.Data;

namespace Fennotor.Import.MWW
{
    public interface IImportCustomerHandler: IImportHandler
    {
        bool DoImport();
    }
    internal class CustomerExtIdModel
    {
        public string CustomerExtId { get; set; }
        public string CustomerKey { get; set;  }
    }
}
