using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fennotor.Interop.UniV3.UserConnections;

namespace MobileWorkerFieldMapper
{
    /// <summary>
    /// The Builder class lists the ERP-side fields of a template (t..MobileWorkerFieldMapperTemplateFields).
    /// </summary>
    internal class UniFieldsBuilder
    {
        private readonly IUniClientConnection _connection;

        /// <summary>
        /// Builder constructor.
        /// </summary>
        /// <param name="connection">Integra connection object.</param>
        public UniFieldsBuilder(IUniClientConnection connection) {
            _connection = connection;
        }

        /// <summary>
        /// Generate field list.
        /// </summary>
        /// <param name="templateId">Template id in the database</param>
        /// <returns></returns>
        public List<Model.FieldModel> GetFields(int templateId) {
            return _connection.ExecuteDataTable(@"SELECT MobileWorkerFieldMapperTemplateId, Label, Name, FieldType, CastType
                                    FROM t..MobileWorkerFieldMapperTemplateFields
                                    ORDER BY Label").Rows.Cast<DataRow>()
                .Where(t => t.Field<int>("MobileWorkerFieldMapperTemplateId") == templateId)
                .Select(t => FieldConvertFactory.Convert(t)).ToList();
        }
    }
}
