/*
 * Customer credit states numbered 0 to 2; an unset CustomerModel.CreditStatus defaults to OK.
 */
namespace MWIntegration.Model.Enums
{
    public enum CreditStatusEnum
    {
        OK,
        Warning,
        Block
    }
}
