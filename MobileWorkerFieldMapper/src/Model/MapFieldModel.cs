namespace MobileWorkerFieldMapper.Model
{
    /// <summary>
    /// One row of a map: the MW field and the ERP-side field mapped to it (null when unmapped).
    /// </summary>
    public class MapFieldModel
    {
        public FieldModel DestinationField { get; set; }
        public FieldModel SourceField { get; set; }
    }
}
