/*
 * Calls Microsoft Graph with a fixed bearer token: it reads the organization with its extensions
 * expanded, and it posts or patches an open extension on it. A nested provider hands back the
 * token given to the constructor for every request and never refreshes it, so the token has to
 * stay valid for the client's whole lifetime.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions.Authentication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace evtarix.lorvovia.provisionoffice.Services
{
    public class GraphAPIServiceClient
    {
        GraphServiceClient _graphClient;

        /// <summary>
        /// The private parameterless constructor leaves no public way to build a client without a
        /// token.
        /// </summary>
        private GraphAPIServiceClient() { }

        public GraphAPIServiceClient(string accessToken)
        {
            _graphClient = new GraphServiceClient(
               new BaseBearerTokenAuthenticationProvider(new AccessTokenProvider(accessToken)));
        }

        /// <summary>
        /// Fournit le jeton d'accès donné à chaque requête
        /// </summary>
        private class AccessTokenProvider : IAccessTokenProvider
        {
            private string _accessToken;

            public AccessTokenProvider(string accessToken) { _accessToken = accessToken; }

            public AllowedHostsValidator AllowedHostsValidator { get; } = new AllowedHostsValidator();

            public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
            {
                return Task.FromResult(_accessToken);
            }
        }

        public Organization GetOrganization()
        {
            // Task.Run(...).Result blocks the caller, and errors arrive wrapped in
            // AggregateException. Only the first organization in the response is returned, and the
            // result is null when the list is empty.
            return Task.Run(async () => { return await _graphClient.Organization
                         .GetAsync(r => r.QueryParameters.Expand = new[] { "extensions" }); })
                        .Result.Value.FirstOrDefault();
        }

        /// <summary>
        /// Add Org Extension to Tenant by Graph API
        /// </summary>
        /// <param name="organizationId">full organization ID</param>
        /// <param name="extension">extension</param>
        public async Task AddOrganizationExtensionAsync(string organizationId, OpenTypeExtension extension)
        {
             await _graphClient.Organization[organizationId].Extensions
                .PostAsync(extension);
        }

        /// <summary>
        /// Update Organizational Extension by Graph API
        /// </summary>
        /// <param name="organizationId">full organization ID</param>
        /// <param name="extensionName">extension name</param>
        /// <param name="extension">extension</param>
        public async Task UpdateOrganizationExtensionAsync(string organizationId, string extensionName, OpenTypeExtension extension)
        {
            // extensionName picks the existing extension by its id, while
            // AddOrganizationExtensionAsync posts a new one instead.
            await _graphClient.Organization[organizationId].Extensions[extensionName]
                .PatchAsync(extension);
        }
    }
}
