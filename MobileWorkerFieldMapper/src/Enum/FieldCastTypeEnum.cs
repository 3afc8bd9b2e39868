namespace MobileWorkerFieldMapper.Enum
{
    /// <summary>
    /// Value of the CastType column of an ERP-side field; String and any other value are cast as text.
    /// </summary>
    public enum FieldCastTypeEnum
    {
        String = 0,
        Bool = 1,
        Date = 2,
        DateTime = 3,
        Time = 4,
        Float = 5,
        Int = 6
    }
}
