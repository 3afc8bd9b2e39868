/*
 * Kinds of FieldModel value, numbered 0 (Number) to 6 (Time) in declared order.
 */
namespace MWIntegration.Model.Enums
{
    public enum FieldTypeEnum
    {
        Number,
        Text,
        CheckBox,
        List,
        DateAndTime,
        Date,
        Time
    }
}
