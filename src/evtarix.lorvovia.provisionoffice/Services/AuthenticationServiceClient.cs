/*
 * Wraps an ADALClient built from an optional tenant and token cache, and returns only the access
 * token string from its authentication result.
 */
using evtarix.lorvovia.adalclient;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Threading.Tasks;

namespace evtarix.lorvovia.provisionoffice.Services
{
    /// <summary>
    /// Construit le client pour le service d'authentification
    /// </summary>
    public class AuthenticationServiceClient
    {
        private ADALClient _adalClient;

        public AuthenticationServiceClient(string tenantId = null, TokenCache tokenCache = null)
        {
            _adalClient = new ADALClient(tenantId, tokenCache);
        }

        /// <summary>
        /// Retourne le jeton d'accès depuis un web service
        /// </summary>
        public async Task<string> GetAccessTokenAsync(string clientId, string resource, string redirectUrl)
        {
            var authenticationResult = await _adalClient.GetAuthenticationResultAsync(
                    clientId: clientId,
                    resource: resource,
                    redirectUrl: redirectUrl);

            // Only the token text is kept. The callers in ApplicationProxySetup block on this task
            // with Task.Run(...).Result, so failures reach them wrapped in AggregateException.
            return authenticationResult.AccessToken;
        }
    }
}
