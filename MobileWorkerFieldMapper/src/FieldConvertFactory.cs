/*
 * Turns external field descriptions and database rows into the mapper's own models. A Mobile
 * Worker field becomes a FieldModel keyed by its numeric id. A row from the template table becomes
 * a template model, and a field row becomes a FieldModel. A stored cast code picks the CLR type
 * used later for values.
 */
using MobileWorkerFieldMapper.Enum;
using MobileWorkerFieldMapper.Model;
using System;
using System.Data;

namespace MobileWorkerFieldMapper
{
    public static class FieldConvertFactory
    {
        public static FieldModel Convert(MWIntegration.Model.FieldModel model)
        {
            return new FieldModel()
            {
                FieldLabel  =  model.Name,
                FieldName = model.FieldId.ToString(),
                FieldType = (FieldTypeEnum)model.Type
            };
        }

        public static FieldModel Convert(DataRow item)
        {
            return new FieldModel()
            {
                FieldLabel = item.Field<string>("Label"),
                FieldName = item.Field<string>("Name"),
                FieldType = (FieldTypeEnum)item.Field<int>("FieldType"),
                CastType = GetCastType((FieldCastTypeEnum)item.Field<int>("CastType"))
            };
        }

        public static MobileWorkerFieldMapperTemplateTypeModel ConvertTemplate(DataRow item)
        {
            return new MobileWorkerFieldMapperTemplateTypeModel()
            {
                MobileWorkerFieldMapperTemplateId = item.Field<int>("MobileWorkerFieldMapperTemplateId"), 
                Name = item.Field<string>("Name"),
                ApiUrl = item.Field<string>("ApiUrl")

            };
        }

        private static Type GetCastType(FieldCastTypeEnum typeEnum) {

            // Date, DateTime and Time all become DateTime. Any code not listed, including an
            // unknown integer, falls back to string.
            return typeEnum switch
            {
                FieldCastTypeEnum.Bool=> typeof(bool),
                FieldCastTypeEnum.Date => typeof(DateTime),
                FieldCastTypeEnum.DateTime => typeof(DateTime),
                FieldCastTypeEnum.Time => typeof(DateTime),
                FieldCastTypeEnum.Float => typeof(float),
                FieldCastTypeEnum.Int => typeof(int),
                _ => typeof(string),
            };

            
        }
        


    }
}
