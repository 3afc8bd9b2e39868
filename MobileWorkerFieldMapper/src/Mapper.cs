/*
 * Lets a user pick an active mapping template and pair source fields with Mobile Worker
 * destination fields in a drag-and-drop dialog. The result is stored as XML per template. A stored
 * map is later applied to copy incoming values onto an object's properties by reflection. Map runs
 * in a fixed order: the template dialog sets _selectedTemplate through its event, the saved map is
 * loaded, each destination field from the template's API is added as a slot, already-mapped
 * sources are hidden, and the mapper dialog saves through OnSaveMapFields. MapValues opens no
 * dialog and reads the map by enum id.
 */
using Fennotor.Common.Utils;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Interop.UniV3.UserConnections.ConnectionExtensions;
using MWIntegrationClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace MobileWorkerFieldMapper
{
    public class Mapper
    {
        private IUniClientConnection _connection;
        private MWClient _client;
        // The two windows are locals of ShowMapperWindow/ShowTempateWindow: a field of a WPF type would keep Mapper
        // from loading where there is no WPF (Mono), and MapValues runs there.

        private List<Model.MapFieldModel> _mappedFields;
        /// <summary>
        /// Supplies source fields, looked up by the selected template's id.
        /// </summary>
        private UniFieldsBuilder _uoFieldsBuilder;
        /// <summary>
        /// Supplies destination fields, fetched from the selected template's API URL.
        /// </summary>
        private MobileWorkerFieldsBuilder _mwFieldsBuilder;

        /// <summary>
        /// Convert data row to the MobileWorkerFieldMapperTemplateTypeModel
        /// </summary>
        private readonly Func<System.Data.DataRow, Model.MobileWorkerFieldMapperTemplateTypeModel> ConvertTemplate = (s => {
            return FieldConvertFactory.ConvertTemplate(s);
        });

        /// <summary>
        /// Set only by OnMapTemplateSelected; it stays null if the template dialog closes without
        /// raising its selection event, and Map then does nothing.
        /// </summary>
        private Model.MobileWorkerFieldMapperTemplateTypeModel _selectedTemplate;

        /// <summary>
        /// Mapper constructor.
        /// </summary>
        /// <param name="connection">Integra connection object.</param>
        /// <param name="client">Mobile Worker client object.</param>
        public Mapper(IUniClientConnection connection, MWClient client) {
            _connection = connection;
            _client = client;
            _uoFieldsBuilder = new UniFieldsBuilder(_connection);
            _mwFieldsBuilder = new MobileWorkerFieldsBuilder(_client);
        }

        /// <summary>
        /// Run mapper. Show dialog.
        /// </summary>
        public void Map() {
            // ShowDialog blocks, so any selection has already been stored when the null check
            // below runs.
            ShowTempateWindow();
            if (_selectedTemplate != null) { 
                var savedMap = GetSavedMapTemplate();
                // Saved pairs come first, and each destination field the API returns that has no
                // slot yet is appended as an empty slot.
                var mappedFields = GetMapFieldList(savedMap);
                // Source fields already used in a saved pair are hidden, so each source can be
                // mapped only once.
                var sourceFields = GetSourceFieldList(mappedFields);
     
                ShowMapperWindow(sourceFields, mappedFields);
            }
        }

        /// <summary>
        /// Show mapping window.
        /// </summary>
        /// <param name="source">Source fields</param>
        /// <param name="destination">Destination fields</param>
        private void ShowMapperWindow(List<Model.FieldModel> source, List<Model.MapFieldModel> destination) {
            var window = new MapperWindow(source, destination);
            // Saving happens while the modal dialog is open, so the handler must be attached
            // before ShowDialog.
            window.SaveMapFieldsInvoke += OnSaveMapFields;
            window.ShowDialog();
        }

        /// <summary>
        /// Show selected template window.
        /// </summary>
        private void ShowTempateWindow() {
            var items = GetTemplates();
            var templateWindow = new TemplateWindow(items);
            templateWindow.MapTemplateInvoke += OnMapTemplateSelected;
            templateWindow.ShowDialog();
        }

        private void OnMapTemplateSelected(Model.MobileWorkerFieldMapperTemplateTypeModel item) {
            _selectedTemplate = item;
        }

        /// <summary>
        /// Remove fields with empty source
        /// </summary>
        /// <param name="items">Map field list</param>
        private void RemoveMapFieldsWithEmptySource(ref List<Model.MapFieldModel> items) {
            // ToList takes a snapshot of the matches first; removing from items while the lazy
            // Where query is still enumerating it would throw.
            foreach (var item in items.Where(t => t.SourceField == null).ToList())
            {
                items.Remove(item);
            }
        }

        private List<Model.MapFieldModel> GetMapFieldList(List<Model.MapFieldModel> savedMappedFields) {
            List<Model.MapFieldModel> mappedFields = null;
            if (savedMappedFields == null)
            {
                mappedFields = new List<Model.MapFieldModel>();
            }
            else {
                mappedFields = savedMappedFields;
            }

            // Matching is by FieldName, so saved slots keep their sources. For example, saved
            // [{Dest "7", Source X}] plus API fields "7" and "9" gives slot "7"→X and an empty
            // slot "9".
            _mwFieldsBuilder.GetFields(_selectedTemplate.ApiUrl).ForEach(t => {

                AddUniqueDestinationFieldToMapList(ref mappedFields, t);

            });

            return mappedFields;
        }
        /// <summary>
        /// Get mapping template from Database.
        /// </summary>
        /// <returns></returns>
        private List<Model.MapFieldModel> GetSavedMapTemplate()
        {
            return GetMapFromDatabase(_selectedTemplate.MobileWorkerFieldMapperTemplateId);
        }

        /// <summary>
        /// Get mapping template from Database by Enum.
        /// </summary>
        /// <param name="type">Mapping template type</param>
        /// <returns></returns>
        public List<Model.MapFieldModel> GetSavedMapTemplate(Enum.MobileWorkerFieldMapperTemplateEnum type) {
            // The enum's integer value is used directly as the database template id, so the two
            // must agree.
            return GetMapFromDatabase((int)type);
        }

        /// <summary>
        /// Save mapping template to Database.
        /// </summary>
        /// <param name="templates">Mapping template to save.</param>
        private void SaveMapTemplate(List<Model.MapFieldModel> templates) {
            if (templates != null)
            {
                try
                {
                    // The whole list, with full source and destination field details, goes into
                    // one XML string for the Template column.
                    var xmlContent = SerializeUtils.ToXmlString(templates);

                    var values = new Dictionary<string, object>();
                    values.Add("Template", xmlContent);

                    // The row is addressed by the selected template's id column, which is the same
                    // key GetMapFromDatabase reads back with TOP 1.
                    _connection.UpdateOrInsert("t..MobileWorkerFieldMapperTemplateDetails", "MobileWorkerFieldMapperTemplateId", _selectedTemplate.MobileWorkerFieldMapperTemplateId, values, null);

                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        private List<Model.FieldModel> GetSourceFieldList(List<Model.MapFieldModel> mappedFields) { 
            // Loads all source fields for the template; the loop below removes those already
            // paired.
            var sourceFields = _uoFieldsBuilder.GetFields(_selectedTemplate.MobileWorkerFieldMapperTemplateId);
            var mappedSourceFields = new List<Model.FieldModel>();

            foreach (var sourceField in sourceFields) { 
                // The ?. makes empty slots compare as null, so they never claim a source field.
                if (mappedFields.Any(t => t.SourceField?.FieldName == sourceField.FieldName)) {
                    mappedSourceFields.Add(sourceField);
                }
            }

            // Removal happens after the loop because removing from sourceFields inside its own
            // foreach would throw. For example, sources A, B, C with a saved pair using B returns
            // A, C.
            mappedSourceFields.ForEach(t => sourceFields.Remove(t));

            return sourceFields;

        }

        /// <summary>
        /// Add to list unique destination field.
        /// </summary>
        /// <param name="destination">Destination items.</param>
        /// <param name="field">Field model added to list.</param>
        public static void AddUniqueDestinationFieldToMapList(ref List<Model.MapFieldModel> destination, Model.FieldModel field) {
            // Only DestinationField.FieldName is compared, so adding a field named "9" twice
            // leaves a single slot.
            if (!destination.Any(t => t.DestinationField.FieldName == field.FieldName)) {
                destination.Add(new Model.MapFieldModel() { DestinationField = field });
            }
        }

        /// <summary>
        /// Save Mapping items
        /// </summary>
        /// <param name="items"></param>
        private void OnSaveMapFields(List<Model.MapFieldModel> items)
        {
            // Drops slots that are still empty, so only real pairs are stored. The list is the
            // copy built by the window, so the slots shown in the dialog stay.
            RemoveMapFieldsWithEmptySource(ref items);

            _mappedFields = items;
            // Each Save click writes at once, and the dialog stays open for further edits.
            SaveMapTemplate(_mappedFields);
        }
        /// <summary>
        /// Get templates from database.
        /// </summary>
        /// <returns>List of template</returns>
        private List<Model.MobileWorkerFieldMapperTemplateTypeModel> GetTemplates() {
            var items = new List<Model.MobileWorkerFieldMapperTemplateTypeModel>();
            // Only rows with IsActive = 1 are offered, and each is converted through
            // ConvertTemplate.
            foreach (System.Data.DataRow item in _connection.ExecuteDataTable(@"SELECT
                                    MobileWorkerFieldMapperTemplateId
                                    ,Name
                                    , ApiUrl
                                    FROM t..MobileWorkerFieldMapperTemplate
                                    WHERE IsActive = 1").Rows)
            {
                items.Add(ConvertTemplate(item));
            }
            return items;
        }

        /// <summary>
        /// Get mapped list from the data base.
        /// </summary>
        /// <param name="templateId">Template id in the database</param>
        /// <returns></returns>
        private List<Model.MapFieldModel> GetMapFromDatabase(int templateId) {
            var items = new List<Model.MapFieldModel>();

            // With no row or an empty Template, the method returns the empty list created above
            // instead of deserializing.
            var templateXml = _connection.GetSQL<string>($@"SELECT TOP 1
                                     Template
                                    FROM t..MobileWorkerFieldMapperTemplateDetails
                                    WHERE MobileWorkerFieldMapperTemplateId = {templateId}");
            if (!string.IsNullOrEmpty(templateXml))
            {
                items = SerializeUtils.FromXmlString<List<Model.MapFieldModel>>(templateXml);

            }

            return items;
        }

        /// <summary>
        /// For each incoming value, its FieldId text finds the slot whose destination has that
        /// name. That slot's source FieldName names the property on target to set.
        /// </summary>
        public void MapValues(MobileWorkerFieldMapper.Enum.MobileWorkerFieldMapperTemplateEnum type, List<MWIntegration.Model.FieldModel> valuesSource, object target) {
            var template = GetSavedMapTemplate(type);
            // With no stored map for the type, target is left untouched.
            if (template.Count > 0) { 
                foreach (var item in valuesSource) {

                    // Null or empty values are skipped, so the target's existing property values
                    // remain.
                    if (!string.IsNullOrEmpty(item.Value))
                    {
                        var fieldId = item.FieldId.ToString();
                        // For example, a value with FieldId 12 and Value "3.5" finds destination
                        // "12". If that slot's source is "Amount", target.Amount receives 3.5
                        // converted to the property's type.
                        var sourceField = template.Where(t => t.DestinationField.FieldName == fieldId).FirstOrDefault()?.SourceField;

                        if (sourceField != null) {
                            // The property is looked up by exact name; when no matching public
                            // property exists, the value is ignored.
                            var property = target.GetType().GetProperty(sourceField.FieldName);
                            if (property != null)
                            {
                                // Uses the property type's converter with the invariant culture,
                                // so "3.5" parses with a dot whatever the machine's locale. Text
                                // the converter cannot parse throws out of MapValues.
                                var value = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(null, CultureInfo.InvariantCulture, item.Value);

                                property.SetValue(target, value);
                            }

                        }

                    }
                }
            }
        }
        
    }
}
