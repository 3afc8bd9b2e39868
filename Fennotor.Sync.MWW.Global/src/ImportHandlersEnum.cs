/*
 * Gives each import handler a fixed number from 2001 to 2009. Declaration order differs from
 * numeric order: ImportOrderProduct is 2001.
 */
namespace Fennotor.Sync.MWW.Global
{
    public enum ImportHandlersEnum
    {
        ImportOrder = 2002,
        ImportOrderProduct = 2001,
        ImportOrderContract = 2003,
        ImportCustomer = 2004,
        ImportTagAsDimension = 2005,
        ImportCostCenterGroupAsDimension = 2006,
        ImportCostCenterAsDimension = 2007,
        ImportProductRegistration = 2008,
        ImportOrderNote = 2009
    }
}
