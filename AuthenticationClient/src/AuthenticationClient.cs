/*
 * Wraps an HTTP authentication service. Each public method checks or escapes its arguments, builds
 * a path relative to the "/service/" base, and passes it to one shared helper. The helper sends a
 * GET, or a form-encoded POST when credentials must travel in the body. A successful response is
 * deserialized from JSON into the requested response type, and any other status becomes a
 * RequestFailedException. Every call shares one HttpClient, which Dispose cancels, disposes and
 * sets to null, so the client must not be used after Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AuthenticationServiceTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace AuthenticationClient
{
    /// <summary>
    /// This exception gets thrown when a http request fails.
    /// </summary>
    public class RequestFailedException : System.Exception
    {
        /// <summary>
        /// The message joins the numeric status, its enum name and the body. For a 404 it starts
        /// "code: 404 (NotFound)", then a newline, "response:", another newline and the raw body
        /// text.
        /// </summary>
        public RequestFailedException(System.Net.HttpStatusCode code, string response) : base("code: " + ((int)code).ToString() + " (" + code.ToString() + ")" + "\nresponse:\n" + response)
        {

        }
    }

    /// <summary>
    /// This is the class that can be used to connect to the authentication service.
    /// Its lifetime should extend over several requests in order to reuse existing connections.
    /// </summary>
    public class AuthenticationClient : IDisposable
    {
        /// <summary>
        /// One instance serves every request so that connections are reused. It is null only after
        /// Dispose.
        /// </summary>
        private HttpClient httpClient;

        /// <summary>
        /// Creates a new authentication client
        /// </summary>
        /// <param name="serviceBaseURL"> The URL of the authentication service </param>
        public AuthenticationClient(string serviceBaseURL)
        {
            httpClient = new HttpClient();
            // Trailing slashes are trimmed before "/service/" is appended, so a base ending in
            // "/api" or "/api/" both become ".../api/service/". The final slash matters because
            // relative paths such as "authenticate" resolve against it. Without that slash, the
            // last segment of the base would be replaced.
            httpClient.BaseAddress = new Uri(serviceBaseURL.TrimEnd('/') + "/service/");
        }

        /// <summary>
        /// Implements the IDisposable pattern
        /// </summary>
        public void Dispose()
        {
            // The null check lets Dispose run more than once. A second call only reassigns null.
            if (httpClient != null)
            {
                // In-flight requests are cancelled before the client is disposed, so pending calls
                // end instead of continuing on a disposed client.
                httpClient.CancelPendingRequests();
                httpClient.Dispose();
            }
            httpClient = null;
        }

        /// <summary>
        /// Sends a get request usign the internal HttpClient, or a post request when a form is given
        /// </summary>
        /// <typeparam name="T"> Type to parse </typeparam>
        /// <param name="URL">complete URL excluding the base URL</param>
        /// <param name="form">fields sent in the request body, so that passwords stay out of the URL</param>
        private async Task<T> DoGetRequest<T>(string URL, Dictionary<string, string> form = null)
        {
            using HttpResponseMessage message = form == null ? await httpClient.GetAsync(URL) : await httpClient.PostAsync(URL, new FormUrlEncodedContent(form));
            // Only 2xx statuses reach deserialization. Every other status falls through to the
            // throw below.
            if (message.IsSuccessStatusCode)
            {
                // The body is read as a stream and parsed straight from the reader, without first
                // being copied into a string.
                Stream responseStream = message.Content.ReadAsStreamAsync().Result;
                JsonSerializer serializer = new JsonSerializer();
                using JsonTextReader jsonTextReader = new JsonTextReader(new StreamReader(responseStream));
                // Newtonsoft maps the JSON properties onto T's members.
                return serializer.Deserialize<T>(jsonTextReader);
            }
            
            // if the request was not successful simply throw an exception that is of type RequestFailedException
            string responseString = message.Content.ReadAsStringAsync().Result;
            // The raw body text is put into the exception, so callers can inspect the service's
            // error payload.
            throw new RequestFailedException(message.StatusCode, responseString);
            
        }

        /// <summary>
        /// Requests authentication using the service.
        /// </summary>
        /// <param name="userName"> The identifier of the user that validates itself / bounds a binding to the token </param>
        /// <param name="password"> The proof of identity </param>
        /// <returns> Task that contains a response</returns>
        public async Task<AuthenticationResponse> authenticate(string userName, string password)
        {
            // Null, empty or whitespace-only credentials are rejected locally and never reach the
            // service. For example, the password "  " yields a false response with INVALID_INPUT
            // and a null third field.
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            {
                return new AuthenticationResponse(false, ErrorCode.INVALID_INPUT, null);
            }

            // Credentials go in a form-encoded POST body under the keys "username" and "password",
            // so they stay out of the URL.
            return await DoGetRequest<AuthenticationResponse>("authenticate", new Dictionary<string, string> { ["username"] = userName, ["password"] = password });
        }

        /// <summary>
        /// Requests authentication for a token obtained from an authenticate call.
        /// </summary>
        /// <param name="token"> The token obtained from an authenticate response</param>
        /// <returns> Task that contains a response</returns>
        public async Task<AuthenticateTokenResponse> authenticateToken(string token)
        {
            // There is no local check here. The token is escaped so that characters such as '+',
            // '&' or '=' survive inside the query string, and Uri.EscapeDataString throws on a
            // null token.
            return await DoGetRequest<AuthenticateTokenResponse>("authenticateToken?token=" + Uri.EscapeDataString(token));
        }

        /// <summary>
        /// Requests the password policy
        /// </summary>
        /// <returns> Task that contains a response</returns>
        public async Task<PasswordPolicyResponse> getPasswordPolicy()
        {
            // This is a plain GET with no parameters.
            return await DoGetRequest<PasswordPolicyResponse>("getPasswordPolicy");
        }

        /// <summary>
        /// Requests a password change
        /// </summary>
        /// <param name="userName"> the identifier of the user whose password shall be changed</param>
        /// <param name="currentPassword"> the current password</param>
        /// <param name="newPassword"> the new password</param>
        /// <returns> Task that contains a response</returns>
        public async Task<ChangePasswordResponse> changePassword(string userName, string currentPassword, string newPassword)
        {
            // All three values must be non-blank, otherwise INVALID_INPUT is returned without a
            // request.
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(currentPassword) || string.IsNullOrWhiteSpace(newPassword))
            {
                return new ChangePasswordResponse(false, ErrorCode.INVALID_INPUT);
            }


            // The passwords travel in the POST body under the keys "userName", "currentPassword"
            // and "newPassword".
            return await DoGetRequest<ChangePasswordResponse>("changePassword", new Dictionary<string, string> { ["userName"] = userName, ["currentPassword"] = currentPassword, ["newPassword"] = newPassword });
        }

        /// <summary>
        /// Requests whether a certain user is in a certain group
        /// </summary>
        /// <param name="userName"> the identifier of the user</param>
        /// <param name="groupName"> the name of the group</param>
        /// <returns> Task that contains a response</returns>
        public async Task<BoolResponse> isUserInGroup(string userName, string groupName)
        {
            // Each value is escaped separately, so an '&' inside a group name cannot start a new
            // query parameter.
            return await DoGetRequest<BoolResponse>("isUserInGroup?userName=" + Uri.EscapeDataString(userName) + "&groupName=" + Uri.EscapeDataString(groupName));
        }

        /// <summary>
        /// Requests whether a user is allowed to use a certain application. Tokens store user identifiers and therefore act as proxies.
        /// </summary>
        /// <param name="token"> the token</param>
        /// <param name="applicationIdentifier"> the identifier of the application</param>
        /// <returns> Task that contains a response</returns>
        public async Task<BoolResponse> canUseApplication(string token, string applicationIdentifier)
        {
            // The token stands in for the user, so no user name is sent.
            return await DoGetRequest<BoolResponse>("canUseApplication?token=" + Uri.EscapeDataString(token) + "&applicationIdentifier=" + Uri.EscapeDataString(applicationIdentifier));
        }

        /// <summary>
        /// Requests a user's membership 
        /// </summary>
        /// <param name="token"> the token that makes the request agnostic against name changes</param>
        /// <param name="forceRefresh"> whether a refresh of the membership data should be forced. This parameter should generally be false. Use only with care.</param>
        /// <returns> Task that contains a response</returns>
        public async Task<UserMembershipResponse> getUserMembership(string token, bool forceRefresh = false)
        {
            // bool.ToString gives "True" or "False" with a capital letter, so the default call
            // sends "forceRefresh=False".
            return await DoGetRequest<UserMembershipResponse>("getUserMembership?token=" + Uri.EscapeDataString(token) + "&forceRefresh=" + forceRefresh.ToString());
        }

        /// <summary>
        /// Requests a user's details (default: empty)
        /// </summary>
        /// <param name="token">the token that makes the request agnostic against name changes</param>
        /// <returns> Task that contains a response</returns>
        public async Task<UserDetailsResponse> getUserDetails(string token)
        {
            // This is a GET with the escaped token as its only parameter.
            return await DoGetRequest<UserDetailsResponse>("getUserDetails?token=" + Uri.EscapeDataString(token));
        }
    }
}
