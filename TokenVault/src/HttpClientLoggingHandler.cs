using TokenVault.Core;

namespace TokenVault;

/// <summary>
/// Extended HttpMessageHandler capable of logging all HTTP traffic.
/// </summary>
public class HttpClientLoggingHandler : DelegatingHandler
{
    /// <summary>
    /// The instance of TokenVault.Core.ILogger that must implement the logging mechanism.
    /// </summary>
    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="HttpClientLoggingHandler"/> class.
    /// </summary>
    /// <param name="innerHandler">The innerHandler of the Http communication chain.</param>
    /// <param name="logger">TokenVault.Core.ILogger object is used to log the traffic.</param>
    public HttpClientLoggingHandler(HttpMessageHandler innerHandler, ILogger logger)
    : base(innerHandler)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Sends an HTTP request to the inner handler to send to the server.
    /// </summary>
    /// <param name="request">The HTTP request message to send to the server.</param>
    /// <param name="cancellationToken">A cancellation token to cancel operation.</param>
    /// <returns>A task object representing the asynchronous operation.</returns>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        logger.WriteLine(await GetRequestLog(request));
        var response = await base.SendAsync(request, cancellationToken);
        // The request URI goes through the same parameter masking as the request log, so query
        // secrets are hidden in both lines.
        logger.WriteLine($"Response for [{request.Method} {RemoveSensitiveParameters(request.RequestUri.ToString())}]: {await GetResponseLog(response)}");
        return response;
    }

    /// <summary>
    /// List all parameter names that needs to be obscured when logging.
    /// </summary>
    private static readonly string[] sensitiveParameters = { "client_id", "client_secret", "code", "refresh_token" };

    /// <summary>
    /// List all JSON response fields that carry tokens and need to be obscured when logging.
    /// </summary>
    private static readonly string[] sensitiveResponseFields = { "access_token", "refresh_token", "id_token" };

    /// <summary>
    /// List all header names that needs to be obscured when logging.
    /// </summary>
    private static readonly string[] sensitiveHeaders = { "Authorization", "X-Auth-Token" };

    /// <summary>
    /// Creates a formatted log with the value and possibly obscured header value.
    /// </summary>
    /// <param name="header">The key value pair of the HTTP request header.</param>
    /// <returns>A log text with the value and possibly obscured header value.</returns>
    private static string GetHeaderValueLog(KeyValuePair<string, IEnumerable<string>> header)
    {
        // Header names compare without case, so "authorization" is hidden as well.
        var isSensitiveHeader = sensitiveHeaders.Any(h => string.Equals(h, header.Key, StringComparison.OrdinalIgnoreCase));
        return $"{header.Key}: {(isSensitiveHeader ? "[REMOVED]" : string.Join('|', header.Value))}";
    }

    /// <summary>
    /// Creates a formatted log with the values of the header collection with possibly obscured values in the withdrawn headers.
    /// </summary>
    /// <param name="messageHeaders">Message headers collection</param>
    /// <param name="contentHeaders">Content headers collection</param>
    /// <returns>A formatted log string</returns>
    private static string GetHeadersLog(System.Net.Http.Headers.HttpHeaders messageHeaders, System.Net.Http.Headers.HttpHeaders contentHeaders)
    {
        // Content headers are merged in, so content-type and similar headers appear with the
        // request headers.
        return string.Join(Environment.NewLine, (messageHeaders ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()).Union(contentHeaders ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()).Select(h => $"                    {GetHeaderValueLog(h)}"));
    }

    /// <summary>
    /// Creates a formatted log with the HTTP request method, URI, header values and also possibly the request body.
    /// </summary>
    /// <param name="request">The request object to collect the logged data from.</param>
    /// <returns>A formatted log string of the HTTP request traffic</returns>
    private static async Task<string> GetRequestLog(HttpRequestMessage request)
    {
        return $@"
            {request.Method} {RemoveSensitiveParameters(request.RequestUri.ToString())}{Environment.NewLine}{Environment.NewLine}{GetHeadersLog(request.Headers, request.Content?.Headers)}

            {(request.Content != null ? RemoveSensitiveParameters(await request.Content.ReadAsStringAsync()) : "-- no request body --")}";
    }

    /// <summary>
    /// Creates a formatted log with the HTTP response header status, values and also possibly the response body.
    /// </summary>
    /// <param name="response">The response object to collect the logged data from.</param>
    /// <returns>A formatted log string of the HTTP response traffic</returns>
    private static async Task<string> GetResponseLog(HttpResponseMessage response)
    {
        return $@"
            HTTP {(int)response.StatusCode} ({response.StatusCode}){Environment.NewLine}{Environment.NewLine}{GetHeadersLog(response.Headers, response.Content?.Headers)}

            {(response.Content != null ? RemoveSensitiveFields(await response.Content.ReadAsStringAsync()) : "-- no response body --")}";
    }

    /// <summary>
    /// Removes the values of the token fields from the specified JSON response body.
    /// </summary>
    /// <param name="data">The http response body content</param>
    /// <returns>The http response body content with obfuscated token values.</returns>
    private static string RemoveSensitiveFields(string data)
    {
        return System.Text.RegularExpressions.Regex.Replace(
            data,
            "\"(" + string.Join('|', sensitiveResponseFields) + ")\"\\s*:\\s*\"[^\"]*\"",
            "\"$1\":\"[REMOVED]\"");
    }

    /// <summary>
    /// Removes a list of sensitive parameters from the specified http request data.
    /// </summary>
    /// <param name="data">The http request URI or body content</param>
    /// <returns>The http request URI or body content with removed and obfuscated sensitive parameters.</returns>
    private static string RemoveSensitiveParameters(string data)
    {
        // Every parameter pattern is applied in turn to the output of the previous one.
        return sensitiveParameters.Aggregate(
            data,
            (requestBody, paramName)
                => System.Text.RegularExpressions.Regex.Replace(
                    requestBody,
                    "(&|\\?|^)" + paramName + @"=.+?(?=&|$)",
                    $"&{paramName}=[REMOVED]"
                )
        );
    }
}
