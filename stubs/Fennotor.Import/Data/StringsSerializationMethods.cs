// Stand-in for the import framework's XML helpers (Fennotor.Import.Data.StringsSerializationMethods): the model XML held in t..Import_Data.Data.
using System.IO;
using System.Xml.Serialization;

namespace Fennotor.Import.Data
{
    public static class StringsSerializationMethods
    {
        public static T DeserializeFromString<T>(string xmlString)
        {
            if (string.IsNullOrWhiteSpace(xmlString)) return default(T);
            using (var reader = new StringReader(xmlString))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        internal static string SerializeToString(object obj)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                return writer.ToString();
            }
        }
    }
}
