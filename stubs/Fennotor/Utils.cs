// Stand-in for the outside libraries Fennotor.Common.Utils (serialization, object extensions, MSLog), Fennotor.Utils.Caching,
// Fennotor.UniT.Data and Fennotor.Global. MSLog writes its rows into t..MSLog.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Common.Utils
{
    public static class SerializeUtils
    {
        public static T FromXmlString<T>(this string xml)
        {
            using (var reader = new StringReader(xml)) return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        public static string ToXmlString(object obj)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                return writer.ToString();
            }
        }
    }
}

namespace Fennotor.Common.Utils.ObjectExtensions
{
    public static class ObjectExtensions
    {
        public static bool IsNull(this object obj) => obj == null;
    }
}

namespace Fennotor.Common.Utils.DataRowExtensions
{
    internal static class DataRowExtensionsNamespace { }
}

namespace Fennotor.Common.Utils.MSLog
{
    /// <summary>Each meaning has one value; the names are the spellings the callers use.</summary>
    public enum MSLogType
    {
        Info = 1, Information = Info, Informational = Info, Informative = Info, Notification = Info, Success = Info,
        Warning = 2, ApplicationWarning = Warning,
        Error = 3, ApplicationError = Error, DisplayError = Error, Failure = Error, Critical = Error, Exception = Error,
        Important = 4,
        Debug = 5
    }

    public class MSLogEntry
    {
        public string Description { get; set; }
    }

    public class MSLog
    {
        readonly IUniClientConnection _connection;
        readonly int _agentId;

        public MSLog(IUniClientConnection conn, int agentId, string version)
        {
            _connection = conn;
            _agentId = agentId;
        }

        public void Write(MSLogType type, int level, int category, string message, MSLogEntry entry)
        {
            _connection.Execute("INSERT INTO t..MSLog (AgentID, LogType, Message, Description, Workstation, LogDate) VALUES (@1, @2, @3, @4, @5, GETDATE())",
                _agentId, (int)type, message, entry?.Description, Environment.MachineName);
        }
    }
}

namespace Fennotor.Utils.Caching
{
    public class CacheFetchException : Exception
    {
        public CacheFetchException(string message, Exception inner) : base(message, inner) { }
    }

    public abstract class Cache<TKey, TValue>
    {
        readonly Dictionary<TKey, TValue> _items = new Dictionary<TKey, TValue>();

        protected Cache(string name) { Name = name; }

        public string Name { get; }

        protected abstract TValue Fetch(TKey key);

        public TValue Get(TKey key)
        {
            if (_items.TryGetValue(key, out var value)) return value;
            try
            {
                value = Fetch(key);
            }
            catch (Exception e)
            {
                throw new CacheFetchException($"{Name}: could not fetch {key}", e);
            }
            _items[key] = value;
            return value;
        }
    }

    /// <summary>A cache that fetches a missing key with the function it is given.</summary>
    public class QCache<TKey, TValue> : Cache<TKey, TValue>
    {
        readonly Func<TKey, TValue> _fetch;

        public QCache(string name, Func<TKey, TValue> fetch) : base(name) { _fetch = fetch; }

        protected override TValue Fetch(TKey key) => _fetch(key);
    }
}

namespace Fennotor.UniT.Data
{
    internal static class UniTDataNamespace { }
}

namespace Fennotor.UniT.Data.OleDb
{
    internal static class OleDbNamespace { }
}

namespace Fennotor.Global
{
    internal static class GlobalNamespace { }
}
