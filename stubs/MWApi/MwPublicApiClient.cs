// Stand-in for the newer MW API client library "MobileWorker.Api.Client" / "MobileWorker.Api.Models"
// (MwPublicApiClient, MwConnectionInfo, MwEnvironment, ApiResult<T>, ApiErrorCodes, ConfigurationApiModel, ExceptionApiModel):
// the calls go to the JSON-file store (Store.cs) in the folder that the environment names instead of over the network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MobileWorker.Api.Models;
using MWApiStandIn;

namespace MobileWorker.Api.Client
{
    public class MwEnvironment
    {
        internal readonly string Folder;

        /// <param name="baseUri">The API address: a store folder (file: URI or path), or an http(s) URL, which stands for the store in setting MWAPI_STORE.</param>
        public MwEnvironment(Uri baseUri)
        {
            Folder = baseUri.IsFile ? baseUri.LocalPath : MwStore.ResolveFolder(baseUri.OriginalString);
        }

        private MwEnvironment(string address)
        {
            Folder = MwStore.ResolveFolder(address);
        }

        /// <summary>The test environment: the address in setting MWAPI_SIT, else the store in setting MWAPI_STORE.</summary>
        public static MwEnvironment Sit => new MwEnvironment(Environment.GetEnvironmentVariable("MWAPI_SIT"));

        /// <summary>The production environment: the address in setting MWAPI_PRODUCTION, else the store in setting MWAPI_STORE.</summary>
        public static MwEnvironment Production => new MwEnvironment(Environment.GetEnvironmentVariable("MWAPI_PRODUCTION"));
    }

    public class MwConnectionInfo
    {
        public string ApiKey { get; set; }
        public MwEnvironment Environment { get; set; }
    }

    public class ApiResult<T>
    {
        public bool IsOk { get; set; }
        public T Data { get; set; }
        public string ErrorMessage { get; set; }
        public ExceptionApiModel MwException { get; set; }
    }

    /// <summary>MW error codes as the client names them.</summary>
    public static class ApiErrorCodes
    {
        public const int NO_REG_HISTORY_FOUND = 10011;
        public const int WRONG_COMPANY = 10029;
    }

    public class MwPublicApiClient
    {
        private readonly MwConnectionInfo _connection;

        public MwPublicApiClient(MwConnectionInfo connection)
        {
            _connection = connection;
        }

        public ApiResult<T> Get<T>(string apiVersion, string query) => Send<T>("GET", query, null);

        public Task<ApiResult<T>> GetAsync<T>(string apiVersion, string query) => Task.FromResult(Get<T>(apiVersion, query));

        public ApiResult<TResponse> Post<TResponse, TRequest>(string apiVersion, string path, TRequest body) => Send<TResponse>("POST", path, body);

        public Task<ApiResult<TResponse>> PostAsync<TResponse, TRequest>(string apiVersion, string path, TRequest body) =>
            Task.FromResult(Post<TResponse, TRequest>(apiVersion, path, body));

        public ApiResult<TResponse> Patch<TResponse, TRequest>(string apiVersion, string path, TRequest body) => Send<TResponse>("PATCH", path, body);

        public Task<ApiResult<TResponse>> PatchAsync<TResponse, TRequest>(string apiVersion, string path, TRequest body) =>
            Task.FromResult(Patch<TResponse, TRequest>(apiVersion, path, body));

        private ApiResult<T> Send<T>(string method, string path, object body)
        {
            var folder = (_connection?.Environment ?? MwEnvironment.Production).Folder;
            var r = MwStore.Send(folder, method, path, body);
            var result = new ApiResult<T> { IsOk = r.Ok };
            if (r.Ok) result.Data = MwStore.ToData<T>(r.Data);
            else
            {
                result.ErrorMessage = (int)r.Status + " " + r.Status + ": " + r.Message;
                result.MwException = new ExceptionApiModel { Errors = r.Errors.Select(e => new ErrorApiModel { ErrorCode = e.Code, MemberName = e.Member, Message = e.Message }).ToList() };
            }
            return result;
        }
    }
}

namespace MobileWorker.Api.Models
{
    public class ConfigurationApiModel
    {
        public int CompanyId { get; set; }
        public int ExternalSystemId { get; set; }
        public string UserName { get; set; }
    }

    public class ExceptionApiModel
    {
        public List<ErrorApiModel> Errors { get; set; } = new List<ErrorApiModel>();
        public string ExceptionTag { get; set; }
    }

    public class ErrorApiModel
    {
        public int ErrorCode { get; set; }
        public string MemberName { get; set; }
        public string Message { get; set; }
    }
}
