using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace TokenVaultClient
{
	/// <summary>
	/// PasscodeApi response from IdP provider.
	/// </summary>
	[DataContract]
	public class PasscodeResponse
	{
		/// <summary>
		/// Gets email address of the user tied to passcode.
		/// </summary>
		[DataMember(Name = "email")]
		public string EmailAddress { get; set; }

		/// <summary>
		/// Gets a value indicating whether the passcode is valid.
		/// </summary>
		[IgnoreDataMember]
		public bool IsValid { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="PasscodeResponse"/> class.
		/// </summary>
		/// <param name="isValid">if set to <c>true</c> passcode is valid.</param>
		private PasscodeResponse(bool isValid)
		{
			this.IsValid = isValid;
		}

		/// <summary>
		/// Retrieve information about passcode (synchronous).
		/// </summary>
		/// <param name="baseUri">Token Vault service's base URI (e.g. "https://vault.example").</param>
		/// <param name="userPrincipalName">This is the logon name (e.g. "user@domain.example").</param>
		/// <param name="passcode">Passcode provided by user.</param>
		/// <param name="timeout">HTTP request timeout in milliseconds</param>
		/// <returns>Passcode response.</returns>
		public static PasscodeResponse Get(string baseUri, string userPrincipalName, string passcode, int timeout = 100000)
		{
			// Running the async call on the thread pool avoids deadlocking callers that have a
			// synchronization context, at the cost of blocking the calling thread.
			return Task.Run<PasscodeResponse>(() => PasscodeResponse.GetAsync(baseUri, userPrincipalName, passcode, timeout)).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Check passcode (asynchronous).
		/// </summary>
		public static async Task<PasscodeResponse> GetAsync(string baseUri, string userPrincipalName, string passcode, int timeout = 100000)
		{
			if (string.IsNullOrEmpty(baseUri))
			{
				throw new ArgumentNullException(nameof(baseUri));
			}
			// A null passcode is not rejected here; NetworkCredential turns it into an empty
			// string before it is posted.
			if (string.IsNullOrEmpty(userPrincipalName))
			{
				throw new ArgumentNullException(nameof(userPrincipalName));
			}

			// The timeout is in milliseconds; the default of 100000 is 100 seconds.
			using (var httpClient = new HttpClient() { Timeout = TimeSpan.FromMilliseconds(timeout) })
			using (var response = await httpClient.PostAsync(
				$"{baseUri}/api/passcode",
				new FormUrlEncodedContent(new KeyValuePair<string, string>[]
				{
					new KeyValuePair<string, string>("user", userPrincipalName),
					new KeyValuePair<string, string>("passcode", new NetworkCredential("", passcode).Password)
				})))
			{
				var jsonSerializer = new DataContractJsonSerializer(typeof(PasscodeResponse));
				if (response.IsSuccessStatusCode)
				{
					using (var stream = await response.Content.ReadAsStreamAsync())
					{
						var passcodeResponse = (PasscodeResponse)jsonSerializer.ReadObject(stream);
						// This branch runs only for a success status, so IsValid is always true
						// here; the flag comes from the status code, never from the body.
						passcodeResponse.IsValid = response.IsSuccessStatusCode;
						return passcodeResponse;
					}
				}
				else
				{
					// Any non-success status counts as an invalid passcode, with no email, and the
					// body is not read.
					return new PasscodeResponse(isValid: false);
				}
			}
		}
	}
}
