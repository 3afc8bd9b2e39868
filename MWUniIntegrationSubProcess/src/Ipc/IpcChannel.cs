/*
 * The link between master and sub-process: a TCP connection on the loopback interface, whose port the master gives the
 * sub-process as its one argument. Each message is its name followed by its fields, written with BinaryWriter.
 */
using System.IO;
using System.Xml.Serialization;

namespace MWUniIntegrationSubProcess.Ipc
{
    internal static class IpcChannel
    {
        // master -> sub-process
        public const string Arguments = "Arguments";
        public const string SetCurrent = "SetCurrent";
        // sub-process -> master
        public const string Log = "Log";
        public const string Startup = "Startup";

        public static string ToXml(SubProcessArguments arguments)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(SubProcessArguments)).Serialize(writer, arguments);
                return writer.ToString();
            }
        }

        public static SubProcessArguments FromXml(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (SubProcessArguments)new XmlSerializer(typeof(SubProcessArguments)).Deserialize(reader);
            }
        }
    }
}
