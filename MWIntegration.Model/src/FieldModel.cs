/*
 * One typed field value listed in ProductRegistrationModel.Fields; Value is held as a string for
 * every Type.
 */
using MWIntegration.Model.Enums;
using System;

namespace MWIntegration.Model
{
    public class FieldModel
    {
        public int FieldId { get; set; }
        public int FieldHeaderId { get; set; }
        public string Name { get; set; }
        public FieldTypeEnum Type { get; set; }
        public int Version { get; set; }
        public string Value { get; set; }
    }
}
