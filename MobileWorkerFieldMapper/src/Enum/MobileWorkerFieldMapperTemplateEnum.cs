namespace MobileWorkerFieldMapper.Enum
{
    /// <summary>
    /// Template ids of t..MobileWorkerFieldMapperTemplate.
    /// </summary>
    public enum MobileWorkerFieldMapperTemplateEnum
    {
        Order = 1
    }
}
