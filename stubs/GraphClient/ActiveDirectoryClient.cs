// Stand-in replacement for the Azure AD Graph client library, used because no package registry serves it.
// Only the members evtarix.lorvovia.aadregister calls, over the Azure AD Graph REST API (api-version 1.6).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Microsoft.Azure.ActiveDirectory.GraphClient
{
    /// <summary>Entry point: the tenant's Azure AD Graph service root and a bearer token source.</summary>
    public class ActiveDirectoryClient
    {
        private static readonly HttpClient Http = new HttpClient();
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new UtcDateConverter() }
        };

        private readonly string _root;
        private readonly Func<Task<string>> _accessTokenGetter;

        public ActiveDirectoryClient(Uri serviceRoot, Func<Task<string>> accessTokenGetter)
        {
            _root = serviceRoot.AbsoluteUri.TrimEnd('/');
            _accessTokenGetter = accessTokenGetter;
            TenantDetails = new TenantDetailCollection(this);
            Applications = new ApplicationCollection(this);
            ServicePrincipals = new ServicePrincipalCollection(this);
        }

        public TenantDetailCollection TenantDetails { get; }
        public ApplicationCollection Applications { get; }
        public ServicePrincipalCollection ServicePrincipals { get; }

        /// <summary>Sends one request to serviceRoot/path (relative, may hold a query); null for an empty answer.</summary>
        internal async Task<JsonNode> SendAsync(HttpMethod method, string path, JsonNode body = null)
        {
            string url = _root + "/" + path + (path.Contains('?') ? "&" : "?") + "api-version=1.6";
            using (var request = new HttpRequestMessage(method, url))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _accessTokenGetter());
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (body != null)
                    request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                using (var response = await Http.SendAsync(request))
                {
                    string text = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        string message = null;
                        try { message = (string)JsonNode.Parse(text)?["odata.error"]?["message"]?["value"]; }
                        catch (Exception) { }
                        throw new InvalidOperationException(message ?? $"{(int)response.StatusCode} {response.ReasonPhrase}: {method} {url}");
                    }
                    return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
                }
            }
        }

        internal async Task<IPagedCollection<T>> GetPageAsync<T, TImpl>(string path) where TImpl : T
        {
            JsonNode page = await SendAsync(HttpMethod.Get, path);
            var items = new List<T>();
            foreach (JsonNode node in page["value"]?.AsArray() ?? new JsonArray())
            {
                var item = node.Deserialize<TImpl>(Json);
                (item as Application)?.Attach(this);
                items.Add(item);
            }
            return new PagedCollection<T>(items, (string)page["odata.nextLink"], next => GetPageAsync<T, TImpl>(next));
        }

        internal static JsonObject ToJson(object entity) => JsonSerializer.SerializeToNode(entity, entity.GetType(), Json).AsObject();

        private sealed class UtcDateConverter : JsonConverter<DateTime>
        {
            public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
                DateTime.Parse(reader.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

            public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
                writer.WriteStringValue(value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        }
    }

    public interface IPagedCollection<T>
    {
        IReadOnlyList<T> CurrentPage { get; }
        /// <summary>The next page, or null after the last one.</summary>
        Task<IPagedCollection<T>> GetNextPageAsync();
    }

    internal sealed class PagedCollection<T> : IPagedCollection<T>
    {
        private readonly string _nextLink;
        private readonly Func<string, Task<IPagedCollection<T>>> _fetch;

        internal PagedCollection(IReadOnlyList<T> page, string nextLink, Func<string, Task<IPagedCollection<T>>> fetch)
        {
            CurrentPage = page;
            _nextLink = nextLink;
            _fetch = fetch;
        }

        public IReadOnlyList<T> CurrentPage { get; }

        public Task<IPagedCollection<T>> GetNextPageAsync() =>
            string.IsNullOrEmpty(_nextLink) ? Task.FromResult<IPagedCollection<T>>(null) : _fetch(_nextLink);
    }

    public class TenantDetailCollection
    {
        private readonly ActiveDirectoryClient _client;
        internal TenantDetailCollection(ActiveDirectoryClient client) { _client = client; }

        public Task<IPagedCollection<ITenantDetail>> ExecuteAsync() => _client.GetPageAsync<ITenantDetail, TenantDetail>("tenantDetails");
    }

    public class ApplicationCollection
    {
        private readonly ActiveDirectoryClient _client;
        internal ApplicationCollection(ActiveDirectoryClient client) { _client = client; }

        public Task<IPagedCollection<IApplication>> ExecuteAsync() => _client.GetPageAsync<IApplication, Application>("applications");

        /// <summary>Creates the application; the ObjectId and AppId the service assigned are set on it.</summary>
        public async Task AddApplicationAsync(IApplication application)
        {
            var app = (Application)application;
            JsonObject body = ActiveDirectoryClient.ToJson(app);
            body.Remove("objectId");
            body.Remove("appId");
            JsonNode created = await _client.SendAsync(HttpMethod.Post, "applications", body);
            app.ObjectId = (string)created["objectId"];
            app.AppId = (string)created["appId"];
            app.Attach(_client);
        }
    }

    public class ServicePrincipalCollection
    {
        private readonly ActiveDirectoryClient _client;
        internal ServicePrincipalCollection(ActiveDirectoryClient client) { _client = client; }

        /// <summary>Only `sp => sp.Property == value` is understood: it becomes $filter=property eq 'value'.</summary>
        public ServicePrincipalQuery Where(Expression<Func<IServicePrincipal, bool>> predicate)
        {
            // Only a single equality between one property and a value is translated into a filter
            // here, and anything else throws NotSupportedException. The real Graph client's LINQ
            // provider also translates other filter expressions.
            if (!(predicate.Body is BinaryExpression eq) || eq.NodeType != ExpressionType.Equal)
                throw new NotSupportedException("Only sp => sp.Property == value is supported.");
            bool left = eq.Left is MemberExpression m && m.Expression == predicate.Parameters[0];
            var member = (MemberExpression)(left ? eq.Left : eq.Right);
            Expression valueExpression = left ? eq.Right : eq.Left;
            object value = Expression.Lambda<Func<object>>(Expression.Convert(valueExpression, typeof(object))).Compile()();
            string name = JsonNamingPolicy.CamelCase.ConvertName(member.Member.Name);
            string filter = $"{name} eq '{Convert.ToString(value, CultureInfo.InvariantCulture)?.Replace("'", "''")}'";
            return new ServicePrincipalQuery(_client, "servicePrincipals?$filter=" + Uri.EscapeDataString(filter));
        }
    }

    public class ServicePrincipalQuery
    {
        private readonly ActiveDirectoryClient _client;
        private readonly string _path;
        internal ServicePrincipalQuery(ActiveDirectoryClient client, string path) { _client = client; _path = path; }

        /// <summary>The first match; with none, the task faults with a NullReferenceException.</summary>
        public async Task<IServicePrincipal> ExecuteSingleAsync()
        {
            IPagedCollection<IServicePrincipal> page = await _client.GetPageAsync<IServicePrincipal, ServicePrincipal>(_path);
            return page.CurrentPage.FirstOrDefault()
                ?? throw new NullReferenceException("No service principal matches the query " + Uri.UnescapeDataString(_path) + ".");
        }
    }
}
