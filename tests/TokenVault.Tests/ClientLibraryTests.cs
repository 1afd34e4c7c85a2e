/*
 * Tests the client library's token and passcode requests against an HttpListener on a free
 * loopback port that answers once. Serve starts the listener and answers one request through a
 * callback that can record the query, a header or the form body. It then stops, so each call to
 * Serve backs one client request. The tests check the parsed reply, how the request was encoded,
 * and the error messages built for service errors and for a port with no listener.
 */
using System.Net;
using System.Text;
using TokenVaultClient;
using Xunit;

namespace TokenVault.Tests;

/// <summary>The client library's jobs against a small listener that answers as the service does.</summary>
public class ClientLibraryTests
{
    /// <summary>
    /// A successful token reply with a UTC expiry and one claim, used by the plain reply test.
    /// </summary>
    private const string TokenJson = "{\"accessToken\":\"AT-1\",\"tokenType\":\"Bearer\",\"userEmail\":\"u@contoso.example\",\"errorCode\":0,\"validUntilUtc\":\"2030-01-01T00:00:00.0000000Z\",\"userClaims\":[{\"name\":\"oid\",\"value\":\"42\"}]}";

    [Fact]
    public void TokenVaultResponse_Get_PlainReply()
    {
        string? query = null, auth = null;
        // The callback records the query and header before the reply is written, so both are set
        // by the time Get has its answer.
        var baseUri = Serve(ctx => { query = ctx.Request.Url!.Query; auth = ctx.Request.Headers["Authorization"]; return (200, TokenJson); });

        var response = TokenVaultResponse.Get(baseUri, "provider-1", "u@contoso.example", "files", cultureName: "en-US");

        Assert.Equal(TokenVaultErrorCode.Ok, response.ErrorCode);
        Assert.Equal("AT-1", response.AccessToken);
        Assert.Equal("42", response.UserClaims.Single(c => c.Name == "oid").Value);
        // The tuple compares value and Kind, so the parsed time must come back as UTC, not
        // converted to local time.
        Assert.Equal((new DateTime(2030, 1, 1), DateTimeKind.Utc), (response.ValidUntilUtc, response.ValidUntilUtc.Kind));
        // The '@' is percent-encoded and the culture "en-US" is reduced to its language part,
        // "en".
        Assert.Equal("?user=u%40contoso.example&scopeSetName=files&lang=en", query);
        // The provider id is sent as Basic credentials: the Base64 of its UTF-8 bytes, with no
        // colon or password added.
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("provider-1")), auth);
    }

    /// <summary>
    /// RefreshTokenNotFound gets a hint to authorize the provider at the service address.
    /// ProviderIsDisabled puts the address before the service's own message.
    /// </summary>
    [Theory]
    [InlineData(TokenVaultErrorCode.RefreshTokenNotFound, "No token. Please authorize Box in Token Vault: {0}")]
    [InlineData(TokenVaultErrorCode.ProviderIsDisabled, "Cannot get a token from Token Vault ({0}): No token.")]
    public void TokenVaultResponse_Get_ErrorComposesMessage(TokenVaultErrorCode code, string expected)
    {
        // The error arrives with HTTP 400 and the code as a JSON number; {0} in the expected text
        // is replaced with the base address.
        var baseUri = Serve(_ => (400, $"{{\"errorCode\":{(int)code},\"errorMessage\":\"No token.\",\"authProviderDisplayName\":\"Box\"}}"));

        var response = TokenVaultResponse.Get(baseUri, "provider-1", "u@contoso.example", cultureName: "en");

        Assert.Equal(code, response.ErrorCode);
        Assert.Equal(string.Format(expected, baseUri), response.ErrorMessage);
    }

    [Fact]
    public void TokenVaultResponse_Get_ConnectionFailure()
    {
        // A port with nothing listening, so the connection is refused and the library builds its
        // own message.
        var baseUri = $"http://127.0.0.1:{SqlServerFixture.FreePort()}";

        var response = TokenVaultResponse.Get(baseUri, "provider-1", "u@contoso.example", cultureName: "en");

        Assert.Equal(TokenVaultErrorCode.ConnectionFailure, response.ErrorCode);
        Assert.Equal($"Cannot get a token from Token Vault ({baseUri}): Cannot connect to Token Vault ({baseUri}).", response.ErrorMessage);
    }

    [Theory]
    [InlineData("123456", true, "u@contoso.example")]
    [InlineData("000000", false, null)]
    public void PasscodeResponse_Get(string passcode, bool valid, string? email)
    {
        var baseUri = Serve(ctx =>
        {
            var form = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            // The form body must match exactly, with the '@' encoded and the fields in this order;
            // anything else gets 401 with an empty body.
            return form == "user=u%40contoso.example&passcode=123456" ? (200, "{\"email\":\"u@contoso.example\"}") : (401, "");
        });

        var response = PasscodeResponse.Get(baseUri, "u@contoso.example", passcode);

        Assert.Equal(valid, response.IsValid);
        Assert.Equal(email, response.EmailAddress);
    }

    /// <summary>Answers one request on a loopback port with what <paramref name="answer"/> returns.</summary>
    private static string Serve(Func<HttpListenerContext, (int Status, string Body)> answer)
    {
        var baseUri = $"http://127.0.0.1:{SqlServerFixture.FreePort()}";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUri + "/");
        listener.Start();
        // The task is discarded; it serves one request, then stops the listener so the port is
        // released.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var (status, body) = answer(context);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            // Closing the response sends it, so the client's read finishes.
            context.Response.Close();
            listener.Stop();
        });
        return baseUri;
    }
}
