// Stand-in replacement for the Azure AD Graph client library, used because no package registry serves it.
// The directory objects evtarix.lorvovia.aadregister reads and writes, named as Azure AD Graph names them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Microsoft.Azure.ActiveDirectory.GraphClient
{
    /// <summary>
    /// Models directory objects as plain property holders, with Application alone able to write
    /// back to the directory. Attach stores a client and a JSON snapshot of the application.
    /// UpdateAsync sends a PATCH holding only the fields whose JSON differs from that snapshot,
    /// apart from objectId and appId, and then takes the current state as the new snapshot. Both
    /// UpdateAsync and DeleteAsync throw InvalidOperationException if no client was attached.
    /// </summary>
    public interface IApplication
    {
        string ObjectId { get; set; }
        string AppId { get; set; }
        string DisplayName { get; set; }
        IList<string> IdentifierUris { get; set; }
        IList<string> ReplyUrls { get; set; }
        IList<PasswordCredential> PasswordCredentials { get; set; }
        IList<RequiredResourceAccess> RequiredResourceAccess { get; set; }
        string Homepage { get; set; }
        bool? AvailableToOtherTenants { get; set; }
        bool? PublicClient { get; set; }
        /// <summary>PATCHes the fields changed since the application was read or created.</summary>
        Task UpdateAsync();
        Task DeleteAsync();
    }

    public class Application : IApplication
    {
        private ActiveDirectoryClient _client;
        private JsonObject _saved;

        public string ObjectId { get; set; }
        public string AppId { get; set; }
        public string DisplayName { get; set; }
        public IList<string> IdentifierUris { get; set; } = new List<string>();
        public IList<string> ReplyUrls { get; set; } = new List<string>();
        public IList<PasswordCredential> PasswordCredentials { get; set; } = new List<PasswordCredential>();
        public IList<RequiredResourceAccess> RequiredResourceAccess { get; set; } = new List<RequiredResourceAccess>();
        public string Homepage { get; set; }
        public bool? AvailableToOtherTenants { get; set; }
        public bool? PublicClient { get; set; }

        internal void Attach(ActiveDirectoryClient client)
        {
            _client = client;
            _saved = ActiveDirectoryClient.ToJson(this);
        }

        public async Task UpdateAsync()
        {
            JsonObject current = ActiveDirectoryClient.ToJson(this);
            var patch = new JsonObject();
            foreach (var field in current.Where(f => f.Key != "objectId" && f.Key != "appId").ToList())
                if (!JsonNode.DeepEquals(field.Value, _saved?[field.Key]))
                    patch[field.Key] = field.Value?.DeepClone();
            if (patch.Count > 0)
                await Client().SendAsync(HttpMethod.Patch, "applications/" + ObjectId, patch);
            _saved = current;
        }

        public Task DeleteAsync() => Client().SendAsync(HttpMethod.Delete, "applications/" + ObjectId);

        private ActiveDirectoryClient Client() =>
            _client ?? throw new InvalidOperationException("The application is not tracked by an ActiveDirectoryClient.");
    }

    public class PasswordCredential
    {
        public byte[] CustomKeyIdentifier { get; set; }
        public Guid? KeyId { get; set; }
        public string Value { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    public class RequiredResourceAccess
    {
        public string ResourceAppId { get; set; }
        public IList<ResourceAccess> ResourceAccess { get; set; } = new List<ResourceAccess>();
    }

    public class ResourceAccess
    {
        public Guid? Id { get; set; }
        public string Type { get; set; }
    }

    public interface IServicePrincipal
    {
        string AppId { get; }
        IList<OAuth2Permission> Oauth2Permissions { get; }
    }

    internal class ServicePrincipal : IServicePrincipal
    {
        public string AppId { get; set; }
        public IList<OAuth2Permission> Oauth2Permissions { get; set; } = new List<OAuth2Permission>();
    }

    public class OAuth2Permission
    {
        public Guid? Id { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
    }

    public interface ITenantDetail
    {
        IList<VerifiedDomain> VerifiedDomains { get; }
    }

    internal class TenantDetail : ITenantDetail
    {
        public IList<VerifiedDomain> VerifiedDomains { get; set; } = new List<VerifiedDomain>();
    }

    public class VerifiedDomain
    {
        public string Name { get; set; }
        public bool? Initial { get; set; }
    }
}
