// Stand-in for the Box .NET SDK (Box.V2): the request, its fluent extensions and the service that sends it.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Box.V2.Converter;

namespace Box.V2.Request
{
    public enum RequestMethod { Get, Post }

    public class BoxRequest
    {
        public BoxRequest(Uri host, string path)
        {
            AbsoluteUri = new Uri(host, path);
        }

        public Uri AbsoluteUri { get; }
        public RequestMethod Method { get; set; } = RequestMethod.Get;
        public Dictionary<string, string> PayloadParameters { get; } = new Dictionary<string, string>();
    }

    /// <summary>Sends requests over HTTP; the system proxy settings apply.</summary>
    public class HttpRequestHandler
    {
        internal static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// This stub sends once and maps any non-2xx status to Error, whereas the real SDK's
        /// handler retries rate-limited and server-error responses with backoff.
        /// </summary>
        public async Task<IBoxResponse<T>> ExecuteAsync<T>(BoxRequest request) where T : class
        {
            using var message = new HttpRequestMessage(request.Method == RequestMethod.Post ? HttpMethod.Post : HttpMethod.Get, request.AbsoluteUri);
            if (request.Method == RequestMethod.Post)
                message.Content = new FormUrlEncodedContent(request.PayloadParameters);
            using var response = await Client.SendAsync(message).ConfigureAwait(false);
            return new BoxResponse<T>
            {
                Status = response.IsSuccessStatusCode ? ResponseStatus.Success : ResponseStatus.Error,
                ContentString = await response.Content.ReadAsStringAsync().ConfigureAwait(false),
            };
        }
    }

    /// <summary>
    /// Only two statuses exist here; the real SDK's ResponseStatus also has values such as
    /// Unauthorized and Pending.
    /// </summary>
    public enum ResponseStatus { Success, Error }

    public interface IBoxResponse<T> where T : class
    {
        ResponseStatus Status { get; }
        string ContentString { get; }
        T ResponseObject { get; set; }
    }

    internal sealed class BoxResponse<T> : IBoxResponse<T> where T : class
    {
        public ResponseStatus Status { get; set; }
        public string ContentString { get; set; }
        public T ResponseObject { get; set; }
    }
}

namespace Box.V2.Services
{
    using Box.V2.Request;

    public class BoxService
    {
        private readonly HttpRequestHandler handler;

        public BoxService(HttpRequestHandler handler)
        {
            this.handler = handler;
        }

        public Task<IBoxResponse<T>> ToResponseAsync<T>(BoxRequest request) where T : class => handler.ExecuteAsync<T>(request);
    }
}

namespace Box.V2.Extensions
{
    using Box.V2.Request;

    public static class BoxRequestExtensions
    {
        public static BoxRequest Method(this BoxRequest request, RequestMethod method)
        {
            request.Method = method;
            return request;
        }

        public static BoxRequest Payload(this BoxRequest request, string name, string value)
        {
            request.PayloadParameters[name] = value;
            return request;
        }

        /// <summary>Reads the response body into <see cref="IBoxResponse{T}.ResponseObject"/>.</summary>
        public static IBoxResponse<T> ParseResults<T>(this IBoxResponse<T> response, BoxJsonConverter converter) where T : class
        {
            response.ResponseObject = converter.Parse<T>(response.ContentString);
            return response;
        }
    }
}

namespace Box.V2.Converter
{
    using System.Text.Json;

    public class BoxJsonConverter
    {
        public T Parse<T>(string content) => JsonSerializer.Deserialize<T>(content);
    }
}
