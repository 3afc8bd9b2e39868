/*
 * A plain data holder; TemplateWindow lists these and passes the chosen one to its
 * MapTemplateInvoke subscribers.
 */
namespace MobileWorkerFieldMapper.Model
{
    /// <summary>
    /// One row of t..MobileWorkerFieldMapperTemplate.
    /// </summary>
    public class MobileWorkerFieldMapperTemplateTypeModel
    {
        public int MobileWorkerFieldMapperTemplateId { get; set; }
        public string Name { get; set; }
        public string ApiUrl { get; set; }
    }
}
