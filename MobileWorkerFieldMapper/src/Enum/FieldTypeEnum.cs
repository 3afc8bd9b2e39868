namespace MobileWorkerFieldMapper.Enum
{
    /// <summary>
    /// Field types, numbered as MWIntegration.Model.Enums.FieldTypeEnum so an MW field's type casts over.
    /// </summary>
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
