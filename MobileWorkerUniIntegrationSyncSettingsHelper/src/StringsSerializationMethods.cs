/*
 * Converts objects to and from XML text with XmlSerializer.
 */
using System.Xml.Serialization;
using System.IO;
using System.Text;

namespace MobileWorkerUniIntegrationSyncSettingsHelper
{
    public static class StringsSerializationMethods
    {
        public static string SerializeToString(object obj)
        {
            // The serializer is built from the runtime type, so a null obj throws here.
            XmlSerializer xsSubmit = new XmlSerializer(obj.GetType());
            using (var sww = new StringWriter())
            {
                xsSubmit.Serialize(sww, obj);
                // StringWriter reports UTF-16, so any XML declaration written names utf-16.
                return sww.ToString();
            }
        }
        public static T DeserializeFromString<T>(string xmlString)
        {
            // Null, empty or whitespace input returns default(T) instead of throwing.
            if (string.IsNullOrWhiteSpace(xmlString)) return default(T);
            T result;
            // Re-encoding as UTF-16 bytes matches the encoding SerializeToString declares.
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(xmlString)))
            {
                var serializer = new XmlSerializer(typeof(T));
                result = (T)serializer.Deserialize(stream);
            }
            return result;
        }
    }
}
