// Stand-in for Xamarin.Auth (not served), cross-platform part: OAuth2 code flow, requests and accounts over HttpClient.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace Xamarin.Auth
{
    public class Account
    {
        public Dictionary<string, string> Properties { get; private set; } = new Dictionary<string, string>();

        /// <summary>
        /// Only Properties is kept, and it is serialized as a JSON object. Xamarin.Auth's Account
        /// also holds a username and cookies, and it serializes to a URL-encoded form.
        /// </summary>
        public string Serialize()
        {
            return JsonSerializer.Serialize(Properties);
        }

        public static Account Deserialize(string serializedString)
        {
            return new Account { Properties = JsonSerializer.Deserialize<Dictionary<string, string>>(serializedString) };
        }
    }

    public class AuthenticatorCompletedEventArgs : EventArgs
    {
        public AuthenticatorCompletedEventArgs(Account account)
        {
            Account = account;
        }

        public Account Account { get; }

        public bool IsAuthenticated => Account != null;
    }

    public class AuthenticatorErrorEventArgs : EventArgs
    {
        public AuthenticatorErrorEventArgs(string message, Exception exception = null)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }

        public Exception Exception { get; }
    }

    public partial class OAuth2Authenticator
    {
        internal static readonly HttpClient Http = new HttpClient();
        private readonly string scope;
        private readonly Uri authorizeUrl;
        private readonly Uri redirectUrl;
        private readonly Uri accessTokenUrl;
        private string state;

        /// <summary>
        /// isUsingNativeUI is ignored here. In Xamarin.Auth it picks the system browser UI over the
        /// embedded web view.
        /// </summary>
        public OAuth2Authenticator(string clientId, string clientSecret, string scope, Uri authorizeUrl, Uri redirectUrl, Uri accessTokenUrl, bool isUsingNativeUI = false)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            this.scope = scope;
            this.authorizeUrl = authorizeUrl;
            this.redirectUrl = redirectUrl;
            this.accessTokenUrl = accessTokenUrl;
        }

        public event EventHandler<AuthenticatorCompletedEventArgs> Completed;

        public event EventHandler<AuthenticatorErrorEventArgs> Error;

        public string ClientId { get; }

        public string ClientSecret { get; }

        public bool HasCompleted { get; private set; }

        public Uri GetInitialUrl()
        {
            state = Guid.NewGuid().ToString("N");
            var query = new Dictionary<string, string>
            {
                { "response_type", "code" },
                { "client_id", ClientId },
                { "redirect_uri", redirectUrl.OriginalString },
                { "scope", scope },
                { "state", state },
            };
            var separator = string.IsNullOrEmpty(authorizeUrl.Query) ? "?" : "&";
            return new Uri(authorizeUrl.OriginalString + separator + string.Join("&", query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value))));
        }

        public async void OnPageLoading(Uri url)
        {
            var address = url.OriginalString;
            if (!address.StartsWith(redirectUrl.OriginalString, StringComparison.OrdinalIgnoreCase))
                return;
            var query = HttpUtility.ParseQueryString(address.Substring(address.IndexOf('?') + 1));
            try
            {
                if (query["error"] != null)
                    throw new Exception("OAuth error: " + query["error"]);
                if (state != null && query["state"] != state)
                    throw new Exception("OAuth error: the state does not match");
                if (query["code"] == null)
                    throw new Exception("OAuth error: the redirect carries no code");
                var values = new Dictionary<string, string>
                {
                    { "grant_type", "authorization_code" },
                    { "code", query["code"] },
                    { "client_id", ClientId },
                    { "redirect_uri", redirectUrl.OriginalString },
                };
                if (!string.IsNullOrEmpty(ClientSecret))
                    values.Add("client_secret", ClientSecret);
                string text;
                using (var response = await Http.PostAsync(accessTokenUrl, new FormUrlEncodedContent(values)))
                {
                    text = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                        throw new Exception("OAuth error: the token endpoint answered " + (int)response.StatusCode + " " + text);
                }
                var account = new Account();
                using (var document = JsonDocument.Parse(text))
                {
                    foreach (var property in document.RootElement.EnumerateObject())
                        account.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText();
                }
                if (!account.Properties.ContainsKey("access_token"))
                    throw new Exception("OAuth error: the token response has no access_token");
                HasCompleted = true;
                Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(account));
            }
            catch (Exception exception)
            {
                Error?.Invoke(this, new AuthenticatorErrorEventArgs(exception.Message, exception));
            }
        }
    }

    public class OAuth2Request
    {
        private readonly string method;
        private readonly Uri url;
        private readonly IDictionary<string, string> parameters;
        private readonly Account account;

        public OAuth2Request(string method, Uri url, IDictionary<string, string> parameters, Account account)
        {
            this.method = method;
            this.url = url;
            this.parameters = parameters;
            this.account = account;
        }

        public async Task<Response> GetResponseAsync()
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            // Parameters are sent only as the form body of a POST, and the method match is
            // case-sensitive. For any other method they are dropped, whereas Xamarin.Auth's
            // requests append them to the URL query.
            if (method == "POST" && parameters != null)
                request.Content = new FormUrlEncodedContent(parameters);
            if (account != null && account.Properties.TryGetValue("access_token", out var token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return new Response(await OAuth2Authenticator.Http.SendAsync(request).ConfigureAwait(false));
        }
    }

    public class Response
    {
        private readonly HttpResponseMessage message;

        internal Response(HttpResponseMessage message)
        {
            this.message = message;
        }

        public Task<string> GetResponseTextAsync()
        {
            return message.Content.ReadAsStringAsync();
        }
    }
}
