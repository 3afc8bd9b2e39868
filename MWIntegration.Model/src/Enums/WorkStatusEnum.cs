/*
 * Order and project work states numbered 0 to 2; both models hold them as nullable values.
 */
namespace MWIntegration.Model.Enums
{
    public enum WorkStatusEnum
    {
        New,
        InProgress,
        Closed
    }
}
