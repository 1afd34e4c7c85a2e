// Stand-in for the Dropbox .NET SDK (Dropbox.Api): the API client and the current account of the users routes.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Dropbox.Api.Users;

namespace Dropbox.Api
{
    public sealed class DropboxClient : IDisposable
    {
        public DropboxClient(string oauth2AccessToken)
        {
            Users = new UsersUserRoutes(oauth2AccessToken);
        }

        public UsersUserRoutes Users { get; }

        /// <summary>
        /// Dispose does nothing in this stub, whereas the real DropboxClient releases the HTTP
        /// client it created.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
    }
}

namespace Dropbox.Api.Users
{
    public class FullAccount
    {
        [JsonPropertyName("email")]
        public string Email { get; set; }
    }

    public class UsersUserRoutes
    {
        private readonly string accessToken;

        internal UsersUserRoutes(string accessToken)
        {
            this.accessToken = accessToken;
        }

        /// <summary>The signed-in account (POST 2/users/get_current_account, body <c>null</c>).</summary>
        public async Task<FullAccount> GetCurrentAccountAsync()
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, "https://api.dropboxapi.com/2/users/get_current_account")
            {
                Content = new StringContent("null", Encoding.UTF8, "application/json"),
            };
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await DropboxOAuth2Helper.Client.SendAsync(message).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new ApiException("Dropbox account lookup failed: " + content);
            return JsonSerializer.Deserialize<FullAccount>(content);
        }
    }
}
