/*
 * Drives the provision.office and aadregister programs against a Tenant and checks the published
 * application, the stored extension and the exit codes. Each test opens its own Tenant and may
 * seed it first. Calls made with the same Tenant follow each other and see what the earlier ones
 * wrote. So a test's steps must stay in order: --checkAppProxy, --display and --replaceAppProxy
 * each rely on the application the previous run created. Results are read through run.Lines,
 * run.Err and tenant.State().
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The jobs that run the embedded PowerShell scripts, on a fresh tenant stand-in.
    /// </summary>
    public class AppProxyJobTests
    {
        private const string Endpoint = "--apiPublicEndpoint \"https://{0}.example.com/api\"";

        [Fact]
        public void ApiPublicEndpoint_CreatesTheAppProxyApplicationAndTheExtension_ThenReplacesIt()
        {
            using (var tenant = new Tenant())
            {
                var run = tenant.Run("provision.office", "--checkAppProxy");
                Assert.True(run.ExitCode == 0, run.ToString());
                Assert.Equal(new[] { "False" }, run.Lines);

                run = tenant.Run("provision.office", Endpoint);
                Assert.True(run.ExitCode == 0, run.ToString());
                Assert.Equal(new[] { "contoso.onmicrosoft.com" }, run.Lines);
                var state = tenant.State();
                var app = state["applications"].AsArray().Single();
                Assert.Equal("LorvoviacAPI", (string)app["displayName"]);
                Assert.Equal("http://localhost/LorvoviacAPI/", (string)app["onPremisesPublishing"]["internalUrl"]);
                // The external URL combines the lower-cased display name and the tenant name:
                // LorvoviacAPI in contoso gives lorvoviacapi-contoso.msappproxy.net.
                Assert.Equal("https://lorvoviacapi-contoso.msappproxy.net/", (string)app["onPremisesPublishing"]["externalUrl"]);
                // The application must be bound to the first connector group of the tenant's
                // state, so the seed needs at least one group; the second test empties them to
                // make this fail.
                Assert.Equal((string)state["connectorGroups"][0]["id"], (string)app["connectorGroupId"]);
                var extension = state["extensions"].AsArray().Single();
                Assert.Equal("https://contoso.example.com/api", (string)extension["endpoint"]);
                var schema = (string)extension["schema"];
                Assert.False(string.IsNullOrEmpty(schema));

                Assert.Equal(new[] { "True" }, tenant.Run("provision.office", "--checkAppProxy").Lines);
                // --display prints the stored endpoint and schema, then the domain, so the schema
                // read from state must match what the program reports.
                Assert.Equal(new[] { "endpoint : https://contoso.example.com/api", "schema : " + schema, "contoso.onmicrosoft.com" },
                    tenant.Run("provision.office", "--display").Lines);

                run = tenant.Run("provision.office", Endpoint + " --replaceAppProxy");
                Assert.True(run.ExitCode == 0, run.ToString());
                var replaced = tenant.State()["applications"].AsArray().Single();
                Assert.NotEqual((string)app["objectId"], (string)replaced["objectId"]);
                Assert.Equal("https://lorvoviacapi-contoso.msappproxy.net/", (string)replaced["onPremisesPublishing"]["externalUrl"]);
            }
        }

        [Fact]
        public void ApiPublicEndpoint_FailsOnAFailedScript_AndKeepsTheApplicationToReplace()
        {
            // Another application already uses the external URL: the creation script fails.
            using (var tenant = new Tenant(seed => Published(seed, "http://apphost/LorvoviacAPI/")))
            {
                var run = tenant.Run("provision.office", Endpoint);
                // The exit code is cast to sbyte so that a process code of 255 reads as -1, the
                // value the program returns on failure.
                Assert.Equal(-1, (sbyte)run.ExitCode);
                Assert.Contains("is already used by another application.", run.Err);
                // The seeded application is left alone and no extension is written when the
                // creation script fails.
                Assert.Single(tenant.State()["applications"].AsArray());
                Assert.Empty(tenant.State()["extensions"].AsArray());
            }

            // No connector group: the pre-check fails, before the application is deleted.
            using (var tenant = new Tenant(seed => { seed["connectorGroups"] = new JsonArray(); return Published(seed, "http://localhost/LorvoviacAPI/"); }))
            {
                var run = tenant.Run("provision.office", Endpoint + " --replaceAppProxy");
                Assert.Equal(-1, (sbyte)run.ExitCode);
                Assert.Contains("No App Proxy connector group found.", run.Err);
                // The internal URL is still the seeded one, which shows the application was not
                // deleted before the check for a connector group failed.
                Assert.Equal("http://localhost/LorvoviacAPI/", (string)tenant.State()["applications"][0]["onPremisesPublishing"]["internalUrl"]);
            }
        }

        /// <summary>The seed with one application already published from <paramref name="internalUrl"/>.</summary>
        private static JsonNode Published(JsonNode seed, string internalUrl)
        {
            // The seeded application already owns the external URL the job computes for
            // LorvoviacAPI. Only its internal URL varies between the two cases of the test above.
            seed["applications"] = new JsonArray(JsonNode.Parse(
                "{\"objectId\": \"4b1f4c52-1d6e-4f4e-9a43-3d0c8e2f7a10\", \"appId\": \"9c2d2b7e-5b8a-4a51-8d1e-6f3a0b4c2d91\", \"displayName\": \"LorvoviacAPI\"," +
                " \"identifierUris\": [], \"replyUrls\": [], \"passwordCredentials\": [], \"homepage\": null, \"connectorGroupId\": null," +
                " \"onPremisesPublishing\": {\"internalUrl\": \"" + internalUrl + "\", \"externalUrl\": \"https://lorvoviacapi-contoso.msappproxy.net/\"}}"));
            return seed;
        }

        [Fact]
        public void ApiPublicEndpoint_RefusesAPlainUser_AndAMalformedEndpoint()
        {
            using (var tenant = new Tenant())
            {
                // A non-administrator account is refused before any application is created.
                var run = tenant.Run("provision.office", Endpoint, user: "user@contoso.onmicrosoft.com");
                Assert.Equal(-1, (sbyte)run.ExitCode);
                Assert.Contains("L'utilisateur qui effectue le provisionning doit être administrateur", run.Err);
                Assert.Empty(tenant.State()["applications"].AsArray());

                // A fresh data home, so the next run does not reuse what the plain user's run left
                // behind.
                tenant.DataHome = System.IO.Directory.CreateTempSubdirectory().FullName;
                run = tenant.Run("provision.office", "--apiPublicEndpoint notaurl");
                Assert.Equal(-1, (sbyte)run.ExitCode);
                Assert.Contains("La valeur attnendue du point de terminaison n'est pas correcte.", run.Err);
                // A malformed endpoint is refused and leaves the extensions empty.
                Assert.Empty(tenant.State()["extensions"].AsArray());
            }
        }

        [Fact]
        public void Secret_AddsAPasswordCredentialToTheApplication()
        {
            using (var tenant = new Tenant())
            {
                // Registration runs first, since --secret adds to the existing application and
                // prints its appId on the first line.
                var appId = tenant.Run("aadregister", "").Lines[0];
                var run = tenant.Run("aadregister", "--secret");
                Assert.True(run.ExitCode == 0, run.ToString());
                Assert.Equal(appId, run.Lines[0]);
                // The new secret is 44 characters long, the same length as the one registration
                // prints.
                Assert.Equal(44, run.Lines[1].Length);
                var credentials = tenant.State()["applications"][0]["passwordCredentials"].AsArray();
                // Two credentials: the one made at registration plus the one --secret added.
                Assert.Equal(2, credentials.Count);
                Assert.Contains(run.Lines[1], credentials.Select(c => (string)c["value"]));
            }
        }
    }
}
