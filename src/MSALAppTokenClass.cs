/*
 * Obtains app-only access tokens for Exchange Web Services via MSAL client-credential flow and
 * returns them as "Bearer " strings through the EWS CustomTokenCredentials hook.
 * SetAuthenticationScope can change the scope by asking the configured autodiscover endpoint for
 * the mailbox's server and taking its host. Each GetCustomToken call reads the scope then current,
 * so SetAuthenticationScope must run first for its scope to be used.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Security;
using Microsoft.Exchange.WebServices.Data.Credentials;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
namespace office365lib
{
    public class MSALAppTokenClass : CustomTokenCredentials
    {
        private string ClientId { get; set; }
        private string TenantId { get; set; }
        private SecureString ClientSecret { get; set; }
        private string EWSAuthScope { get; set; } = "https://outlook.office.com/.default";

        public MSALAppTokenClass(string clientId, string tenantid, SecureString clientSecret)
        {
            this.ClientId = clientId;
            this.TenantId = tenantid;
            this.ClientSecret = clientSecret;
        }

        /// <summary>
        /// Built lazily on the first GetCustomToken call and reused afterwards, unless a caller
        /// assigns it first.
        /// </summary>
        public IConfidentialClientApplication app { get; set; }

        public override string GetCustomToken()
        {
            if (this.app == null)
            {
                // The SecureString secret is turned into a plain string through
                // NetworkCredential.Password, because the builder takes a string.
                this.app = ConfidentialClientApplicationBuilder.Create(this.ClientId)
                                                        .WithClientSecret(new System.Net.NetworkCredential(string.Empty, this.ClientSecret).Password)
                                                        .WithTenantId(this.TenantId)
                                                        .Build();
            }

            AuthenticationResult result = null;

            try
            {
                // Blocks on the async call; failures from Result come wrapped in an
                // AggregateException, which the catch rethrows unchanged.
                result = this.app.AcquireTokenForClient(new[] { EWSAuthScope })
                .ExecuteAsync().Result;
            }
            catch(Exception er)
            {
                throw;
            }

            // Adds the "Bearer " scheme ahead of the raw access token.
            string tokenValue = "Bearer " + result.AccessToken;

            return tokenValue;
        }
        public string SetAuthenticationScope(string emailAddress)
        {
            // The request URL is the AutodiscoverUrl app setting with the email address and
            // "?Protocol=EWS" appended, so the setting must end where the address begins.
            string autoDiscoverData = ConfigurationManager.AppSettings["AutodiscoverUrl"] + emailAddress + "?Protocol=EWS";
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; AcmeInc/1.0)");
                // Sends a synchronous GET and parses the body as a JSON object; a non-JSON body
                // makes Parse throw.
                dynamic jObject = JObject.Parse(httpClient.GetAsync(autoDiscoverData).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult());
                if (jObject.Url != null)
                {
                    // Only the host of the returned Url is kept, followed by "/.default", so the
                    // path part of that Url has no effect on the scope.
                    EWSAuthScope = "https://" + new Uri(jObject.Url.ToString()).Host + "/.default";
                }

                // Returns the Url value, or null when the response has none; the scope is then
                // left as it was.
                return jObject.Url;
            }
        }
    }
}
