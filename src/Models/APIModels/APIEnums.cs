/*
 * HTTP verbs for requests and the categories an API response failure is sorted into.
 */
using System.Net.Http;
using System.Net.Quic;
using System.Text.Json.Nodes;
using System.Web;
using Newtonsoft.Json;
using selnetor.Core.ConfigManager;

namespace selnetor.Models.APIModels
{
    /// <summary>
    /// Inside this namespace, HttpMethod resolves to this enum rather than
    /// System.Net.Http.HttpMethod, because namespace members take precedence over using imports.
    /// </summary>
    public enum HttpMethod
    {
        GET,
        POST,
        PUT,
        DELETE
    }

    // API响应错误类型
    public enum APIResponseErrorType
    {
        ServerError,
        ParsingError,
        UnknownError,
        NetworkError,
        Timeout
    }
}
