using MobileWorkerFieldMapper.Enum;
using System;
using System.Xml.Serialization;

namespace MobileWorkerFieldMapper.Model
{
    /// <summary>
    /// One field of a map: an MW field (FieldName = its FieldId) or an ERP-side field (FieldName = the property it sets).
    /// </summary>
    public class FieldModel
    {
        public string FieldLabel { get; set; }
        public string FieldName { get; set; }
        public FieldTypeEnum FieldType { get; set; }
        public FieldCastTypeEnum CastTypeEnum { get; set; }

        [XmlIgnore]
        public Type CastType { get; set; }

        [XmlIgnore]
        public string FieldTypeName => FieldType.ToString();
    }
}
