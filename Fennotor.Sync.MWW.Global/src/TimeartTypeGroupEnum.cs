/*
 * Groups Timeart types as hour, event or expense, numbered zero to two.
 */
namespace Fennotor.Sync.MWW.Global
{
    public enum TimeartTypeGroupEnum
    {
        HourType = 0,
        EventType = 1,
        ExpenseType = 2
    }
}
