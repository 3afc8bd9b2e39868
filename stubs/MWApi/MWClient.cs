// Stand-in for the MW API REST client library "MWIntegrationClient" (MWClient, OQuery, ExecuteResult<T>, MWConstants):
// the calls go to the JSON-file store (Store.cs) in the folder that the host names instead of over the network.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using MWApiStandIn;
using Newtonsoft.Json.Linq;

namespace MWIntegrationClient
{
    public class MWClient
    {
        private readonly string _folder;

        /// <param name="host">The API address: a store folder (path or file: URI), or an http(s) URL, which stands for the store in setting MWAPI_STORE.</param>
        public MWClient(string host, string companyId, string apiKey)
        {
            _folder = MwStore.ResolveFolder(host);
        }

        public ExecuteResult<T> GET<T>(string query) => Send<T>("GET", query, null);

        public ExecuteResult<object> POST(string path, object body) => Send<object>("POST", path, body);

        public ExecuteResult<T> POST<T>(string path, object body) => Send<T>("POST", path, body);

        public ExecuteResult<object> PATCH(string path, object body) => Send<object>("PATCH", path, body);

        public ExecuteResult<T> PATCH<T>(string path, object body) => Send<T>("PATCH", path, body);

        public ExecuteResult<object> PUT(string path, object body) => Send<object>("PUT", path, body);

        public ExecuteResult<object> DELETE(string path, object body) => Send<object>("DELETE", path, body);

        public ExecuteResult<T> DELETE<T>(string path, object body) => Send<T>("DELETE", path, body);

        private ExecuteResult<T> Send<T>(string method, string path, object body)
        {
            var r = MwStore.Send(_folder, method, path, body);
            var result = new ExecuteResult<T>
            {
                Success = r.Ok,
                StatusCode = r.Status,
                Message = r.Message,
                Raw = r.Data,
                FatalError = r.Status == HttpStatusCode.Unauthorized || r.Status == HttpStatusCode.InternalServerError
            };
            if (r.Ok) result.Data = MwStore.ToData<T>(r.Data);
            else result.Exception = new MWException { Errors = r.Errors.Select(e => new MWError { ErrorCode = e.Code, MemberName = e.Member, Message = e.Message }).ToList() };
            return result;
        }
    }

    public class ExecuteResult<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
        public bool FatalError { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public MWException Exception { get; set; }

        internal JToken Raw;

        /// <summary>An untyped result (POST/PATCH without a type argument) read as the type its caller keeps it in.</summary>
        public static implicit operator ExecuteResult<T>(ExecuteResult<object> r)
        {
            if (r == null) return null;
            return new ExecuteResult<T>
            {
                Success = r.Success,
                Message = r.Message,
                Data = r.Success && r.Raw != null ? MwStore.ToData<T>(r.Raw) : r.Data is T t ? t : default(T),
                FatalError = r.FatalError,
                StatusCode = r.StatusCode,
                Exception = r.Exception,
                Raw = r.Raw
            };
        }
    }

    public class MWException
    {
        public List<MWError> Errors { get; set; } = new List<MWError>();
        public string ExceptionTag { get; set; }
    }

    public class MWError
    {
        public int ErrorCode { get; set; }
        public string MemberName { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Mutable builder of the query text: From(resource), Where(lambda text), Let($name value), order, skip, take.</summary>
    public class OQuery
    {
        private readonly string _from;
        private readonly List<string> _parts = new List<string>();

        private OQuery(string from) { _from = from; }

        public static OQuery From(string resource) => new OQuery(resource);

        public OQuery Where(string lambda) { _parts.Add("where=" + lambda); return this; }

        public OQuery Let(string name, object value) { _parts.Add("let." + name + "=" + Uri.EscapeDataString(Literal(value))); return this; }

        public OQuery OrderbyDesc(string field) { _parts.Add("orderbydesc=" + field); return this; }

        public OQuery Skip(int count) { _parts.Add("skip=" + count.ToString(CultureInfo.InvariantCulture)); return this; }

        public OQuery Take(int count) { _parts.Add("take=" + count.ToString(CultureInfo.InvariantCulture)); return this; }

        public OQuery Select(string fields) { _parts.Add("select=" + fields); return this; }

        public override string ToString() => _parts.Count == 0 ? _from : _from + "?" + string.Join("&", _parts);

        private static string Literal(object value)
        {
            switch (value)
            {
                case null: return "null";
                case string s: return "'" + s.Replace("'", "''") + "'";
                case bool b: return b ? "true" : "false";
                case DateTime d: return "'" + d.ToString("o", CultureInfo.InvariantCulture) + "'";
                case DateTimeOffset o: return "'" + o.ToString("o", CultureInfo.InvariantCulture) + "'";
                case Enum e: return Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return "'" + value.ToString().Replace("'", "''") + "'";
            }
        }
    }

    public static class MWConstants
    {
        public static class FeatureFlags
        {
            public const string ProductRegistrationFieldsSettings = "ProductRegistrationFieldsSettings";
        }
    }
}

// Namespaces of the client library that the program imports without using a member of them.
namespace MWIntegrationClient.Uni
{
    internal static class NamespaceMarker { }
}

namespace MWIntegrationClient.Eshop
{
    internal static class NamespaceMarker { }
}
