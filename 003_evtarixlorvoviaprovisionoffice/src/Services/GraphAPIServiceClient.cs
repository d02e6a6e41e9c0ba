using Microsoft.Graph;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace evtarix.lorvovia.provisionoffice.Services
{
    public class GraphAPIServiceClient
    {
        GraphServiceClient _graphClient;

        private GraphAPIServiceClient() { }

        public GraphAPIServiceClient(string accessToken)
        {
            _graphClient = new GraphServiceClient(
               new DelegateAuthenticationProvider(async (requestMessage) =>
               {
                   // The same token is attached to every request; it is never refreshed, so the
                   // client stops working once the token expires.
                   requestMessage.Headers.Authorization =
                       new AuthenticationHeaderValue("bearer", accessToken);
               }));
        }

        public Organization GetOrganization()
        {
            // Expands extensions so the org extension can be read in the same call; null is
            // returned if the tenant lists no organization.
            return Task.Run(async () => { return await _graphClient.Organization
                         .Request().Expand("extensions").GetAsync(); })
                        .Result.FirstOrDefault();
        }

        /// <summary>
        /// Add Org Extension to Tenant by Graph API
        /// </summary>
        /// <param name="organizationId">full organization ID</param>
        /// <param name="extension">extension</param>
        public async Task AddOrganizationExtensionAsync(string organizationId, OpenTypeExtension extension)
        {
             await _graphClient.Organization[organizationId].Extensions
                .Request()
                .AddAsync(extension);
        }

        /// <summary>
        /// Update Organizational Extension by Graph API
        /// </summary>
        /// <param name="organizationId">full organization ID</param>
        /// <param name="extensionName">extension name</param>
        /// <param name="extension">extension</param>
        public async Task UpdateOrganizationExtensionAsync(string organizationId, string extensionName, OpenTypeExtension extension)
        {
            await _graphClient.Organization[organizationId].Extensions[extensionName]
                .Request()
                .UpdateAsync(extension);
        }
    }
}
