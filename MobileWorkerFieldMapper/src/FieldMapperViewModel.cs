/*
 * Holds two observable collections, each pre-filled with a fixed "Amount" number field. One holds
 * it as a source field, and the other wraps an equal but separate instance as the destination of a
 * slot. The static generators run from the field initializers, so each new instance gets its own
 * fresh lists. The setters let a caller replace them.
 */
using MobileWorkerFieldMapper.Enum;
using MobileWorkerFieldMapper.Model;
using System.Collections.ObjectModel;

namespace MobileWorkerFieldMapper
{
    public class FieldMapperViewModel
    {
        private ObservableCollection<FieldModel> fieldSource = GenerateSource();
        public ObservableCollection<FieldModel> FieldSource { get { return fieldSource; } set { fieldSource = value; } }

        private ObservableCollection<MapFieldModel> fieldDestination = GenerateDestination();
        public ObservableCollection<MapFieldModel> FieldDestination { get { return fieldDestination; } set { fieldDestination = value; } }

        private static ObservableCollection<FieldModel> GenerateSource()
        {
            return new ObservableCollection<FieldModel>()
            {
                new FieldModel(){ FieldName = "aa", FieldLabel = "Amount", FieldType = FieldTypeEnum.Number, CastTypeEnum = FieldCastTypeEnum.Float}
                

            };
        }

        private static ObservableCollection<MapFieldModel> GenerateDestination()
        {
            return new ObservableCollection<MapFieldModel>()
            {
                new MapFieldModel(){
                    // SourceField is left unset, so this slot starts out unmapped.
                    DestinationField = new FieldModel(){ FieldName = "aa", FieldLabel = "Amount", FieldType = FieldTypeEnum.Number, CastTypeEnum = FieldCastTypeEnum.Float}
                }
            };
        }
    }
}
