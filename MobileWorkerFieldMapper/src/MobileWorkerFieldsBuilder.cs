/*
 * Fetches a template's destination fields from the Mobile Worker API at the given URL. Only
 * supported field kinds are kept, and each is converted to the mapper's FieldModel through
 * FieldConvertFactory. A failed response becomes an exception carrying the URL and the service's
 * message, rather than an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MobileWorkerFieldMapper.Model;
using MWIntegrationClient;

namespace MobileWorkerFieldMapper
{
    /// <summary>
    /// The Builder class generates Mapped fields List.
    /// </summary>
    internal class MobileWorkerFieldsBuilder
    {
        private readonly MWClient _client;
        /// <summary>
        /// Wraps the factory overload for API fields so the Select below can call it directly.
        /// </summary>
        private readonly Func<MWIntegration.Model.FieldModel, Model.FieldModel> convert = (s => {
           return FieldConvertFactory.Convert(s);
        });

        /// <summary>
        /// Builder constructor.
        /// </summary>
        /// <param name="client">Mobile Worker client object.</param>
        public MobileWorkerFieldsBuilder(MWClient client) { 
            _client = client;
        }

        /// <summary>
        /// Generete field list.
        /// </summary>
        /// <param name="apiUrl"></param>
        /// <returns></returns>
        public List<Model.FieldModel> GetFields(string apiUrl) {

            var result = new List<Model.FieldModel>();

            // The response carries Success, Data and Message, and Data is read only when Success
            // is true.
            var fields = _client.GET<List<MWIntegration.Model.FieldModel>>(apiUrl);
           
            if (fields.Success)
            {
                // Kinds other than Date, Number, Text, List and CheckBox are dropped before
                // conversion, so they never become mapping slots.
                result = fields.Data.Where(t=> 
                t.Type == MWIntegration.Model.Enums.FieldTypeEnum.Date ||
                t.Type == MWIntegration.Model.Enums.FieldTypeEnum.Number ||
                t.Type == MWIntegration.Model.Enums.FieldTypeEnum.Number ||
                t.Type == MWIntegration.Model.Enums.FieldTypeEnum.Text ||
                t.Type == MWIntegration.Model.Enums.FieldTypeEnum.List ||
                t.Type == MWIntegration.Model.Enums.FieldTypeEnum.CheckBox
                ).ToList().Select(t => convert(t)).ToList();
            }
            else {
                // The exception passes through Mapper.GetMapFieldList and Map, so the mapper
                // dialog is not shown.
                throw new MobileWorkerFieldMapperException($"Failed get fields from {apiUrl}: {fields.Message}");
            }
            return result;
        }


    }
}
