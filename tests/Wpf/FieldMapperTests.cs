/*
 * Drives the field mapper through its non-public window handlers. The tests check that a saved map
 * is read back, applied to an object's properties and replaced by the next save, and that the map
 * offers the right MW and ERP fields. The constructor selects the Order template first, so each
 * test's saves through OnSaveMapFields go to that template and are read back with
 * GetSavedMapTemplate(Order).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Fennotor.Interop.UniV3.UserConnections;
using MobileWorkerFieldMapper;
using MobileWorkerFieldMapper.Enum;
using MobileWorkerFieldMapper.Model;
using MWIntegrationClient;
using Xunit;

namespace BackEnd.Tests.Wpf
{
    /// <summary>The field mapper's map, saved as MapperWindow's Save does and applied by MapValues.</summary>
    public class FieldMapperTests : WpfTestBase
    {
        /// <summary>
        /// Target for MapValues: the property names match the ERP field names used in the maps, and
        /// the nullable types check conversion of text to float, DateTime and string.
        /// </summary>
        public class OrderLine
        {
            public float? dimension_x { get; set; }
            public DateTime? leveringsdato { get; set; }
            public string enhet { get; set; }
        }

        readonly Mapper _mapper;

        public FieldMapperTests()
        {
            // The tables and the Order template come from the field mapper's sql script, which the database stand-in runs.
            _mapper = new Mapper(new UniClientConnection(Info), new MWClient(Dir, "", ""));
            // What TemplateWindow raises when the user picks the Order template.
            Call("OnMapTemplateSelected", new MobileWorkerFieldMapperTemplateTypeModel { MobileWorkerFieldMapperTemplateId = 1, Name = "Order", ApiUrl = "ProductRegistrationFields" });
        }

        /// <summary>
        /// Picks the overload whose parameter types equal the runtime types of the arguments
        /// exactly, so a null argument fails in GetType and an argument of a derived type finds no
        /// match.
        /// </summary>
        object Call(string method, params object[] args) =>
            typeof(Mapper).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(_mapper, args);

        /// <summary>
        /// A null property gives an MW field with no ERP field, as when the user leaves a field
        /// unmapped.
        /// </summary>
        static MapFieldModel Map(string mwFieldId, string property) => new MapFieldModel
        {
            DestinationField = new FieldModel { FieldName = mwFieldId, FieldLabel = "MW " + mwFieldId },
            SourceField = property == null ? null : new FieldModel { FieldName = property, FieldLabel = property }
        };

        /// <summary>
        /// FieldId is matched to the map's string FieldName, so 7 finds the map built with "7".
        /// </summary>
        static MWIntegration.Model.FieldModel Value(int fieldId, string value) => new MWIntegration.Model.FieldModel { FieldId = fieldId, Value = value };

        [Fact]
        public void Map_saved_by_Save_is_read_back_and_applied_by_MapValues()
        {
            // Field 10 has no source field, which is why only 7, 8 and 9 are read back.
            Call("OnSaveMapFields", new List<MapFieldModel> { Map("7", "dimension_x"), Map("8", "leveringsdato"), Map("9", "enhet"), Map("10", null) });

            Assert.Equal(new[] { "7", "8", "9" }, _mapper.GetSavedMapTemplate(MobileWorkerFieldMapperTemplateEnum.Order).Select(m => m.DestinationField.FieldName));
            var line = new OrderLine();
            // Value 11 has no map and is skipped without error. The empty text for 9 leaves enhet
            // null, not an empty string.
            _mapper.MapValues(MobileWorkerFieldMapperTemplateEnum.Order, new List<MWIntegration.Model.FieldModel> { Value(7, "1.5"), Value(8, "2024-05-01"), Value(9, ""), Value(11, "x") }, line);
            Assert.Equal(1.5f, line.dimension_x);
            Assert.Equal(new DateTime(2024, 5, 1), line.leveringsdato);
            Assert.Null(line.enhet);

            // Save again from the still open window: the new map replaces the old one.
            Call("OnSaveMapFields", new List<MapFieldModel> { Map("9", "enhet") });
            line = new OrderLine();
            _mapper.MapValues(MobileWorkerFieldMapperTemplateEnum.Order, new List<MWIntegration.Model.FieldModel> { Value(7, "1.5"), Value(9, "m") }, line);
            // Field 7 is still sent, but it is no longer mapped after the second save, so
            // dimension_x stays null.
            Assert.Null(line.dimension_x);
            Assert.Equal("m", line.enhet);
        }

        [Fact]
        public void Map_lists_MW_fields_of_usable_types_and_ERP_fields_not_yet_mapped()
        {
            // Three MW fields of types 0, 5 and 6. Field 12 is left out of the mapped list, and
            // field 8, of type 5, comes back as Date.
            StoreFile("ProductRegistrationFields", @"[{""fieldId"":7,""name"":""Width"",""type"":0},{""fieldId"":8,""name"":""Delivered"",""type"":5},{""fieldId"":12,""name"":""Started"",""type"":6}]");
            Call("OnSaveMapFields", new List<MapFieldModel> { Map("7", "dimension_x") });

            // The steps of Map() between the two windows.
            var saved = (List<MapFieldModel>)typeof(Mapper).GetMethod("GetSavedMapTemplate", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null).Invoke(_mapper, null);
            var mapped = (List<MapFieldModel>)Call("GetMapFieldList", saved);
            var source = (List<FieldModel>)Call("GetSourceFieldList", mapped);

            // Field 8 appears with an empty source because it is not yet mapped, while 7 keeps its
            // saved ERP field.
            Assert.Equal(new[] { "7:dimension_x", "8:" }, mapped.Select(m => m.DestinationField.FieldName + ":" + m.SourceField?.FieldName));
            Assert.Equal(FieldTypeEnum.Date, mapped[1].DestinationField.FieldType);
            // dimension_x is absent because the saved map already uses it. Both sides are sorted
            // because the order is not part of the check.
            Assert.Equal(new[] { "leveringsdato", "dimension_y", "dimension_z", "rabatt", "enhet" }.OrderBy(n => n), source.Select(f => f.FieldName).OrderBy(n => n));
        }
    }
}
