/*
 * Runs the sign-in dependent jobs of provision.office and aadregister against a Tenant and counts
 * sign-in prompts. This shows when the token cache is used, cleared or bypassed by a cancelled
 * sign-in. The aadregister tests follow the application through creation, check, reply URL updates
 * and re-creation. A run's exit code and messages depend on the state earlier runs left in the
 * same Tenant.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The jobs of both programs that need only the sign-in and Graph, on a fresh tenant stand-in.
    /// </summary>
    public class SignInJobTests
    {
        [Fact]
        public void Display_PrintsTheEmptyExtension_ThenSignsInSilently_UntilTheCacheIsCleared()
        {
            using (var tenant = new Tenant())
            {
                var run = tenant.Run("provision.office", "--display");
                Assert.True(run.ExitCode == 0, run.ToString());
                // With no extension stored, endpoint and schema print with nothing after the
                // colon; the first run prompts once to sign in.
                Assert.Equal(new[] { "endpoint :", "schema :", "contoso.onmicrosoft.com" }, run.Lines);
                Assert.Equal(1, run.Prompts);

                // The second run signs in from the cache, with no prompt.
                run = tenant.Run("provision.office", "--display");
                Assert.True(run.ExitCode == 0 && run.Prompts == 0, run.ToString());

                // Clearing the cache forces one new prompt.
                run = tenant.Run("provision.office", "--display --clearOAuthCache");
                Assert.True(run.ExitCode == 0 && run.Prompts == 1, run.ToString());

                // The cancelled sign-in exits -1 with the French message and prints nothing to
                // standard output.
                run = tenant.Run("provision.office", "--clearOAuthCache --display", cancel: true);
                Assert.Equal(-1, (sbyte)run.ExitCode);
                Assert.Contains("La connexion a été annulée.", run.Err);
                Assert.Equal("", run.Out);
            }
        }

        [Fact]
        public void AadRegister_CreatesChecksAndRecreatesTheApplication()
        {
            using (var tenant = new Tenant())
            {
                // Registration prints the new appId and then a 44-character secret.
                var run = tenant.Run("aadregister", "");
                Assert.True(run.ExitCode == 0, run.ToString());
                var appId = run.Lines[0];
                Assert.Equal(44, run.Lines[1].Length);
                var app = tenant.State()["applications"].AsArray().Single();
                Assert.Equal(appId, (string)app["appId"]);
                // The identifier URI is built from the tenant's initial domain.
                Assert.Equal("https://contoso.onmicrosoft.com/o365connector/config", (string)app["identifierUris"][0]);
                var access = app["requiredResourceAccess"][0];
                Assert.Equal("<PROD_SERVICE_PRINCIPAL_APP_ID>", (string)access["resourceAppId"]);
                // The two permission ids are expected in this order.
                Assert.Equal(new[] { "72cfd922-1639-4c9c-b452-b91463f77827", "4ad7854e-d0e9-4d90-a471-f660fa887816" },
                    access["resourceAccess"].AsArray().Select(r => (string)r["id"]));

                // --check prints only the appId and uses the cached sign-in.
                run = tenant.Run("aadregister", "--check");
                Assert.True(run.ExitCode == 0 && run.Prompts == 0, run.ToString());
                Assert.Equal(new[] { appId }, run.Lines);

                // A reply URL is set before re-running registration, to show it is carried over to
                // the new application.
                Assert.Equal(0, tenant.Run("aadregister", "--replyurl https://app.example/callback").ExitCode);
                run = tenant.Run("aadregister", "");
                Assert.True(run.ExitCode == 0, run.ToString());
                app = tenant.State()["applications"].AsArray().Single();
                // Re-running registration replaces the application: a new appId, still a single
                // application, with the reply URL kept.
                Assert.NotEqual(appId, run.Lines[0]);
                Assert.Equal(run.Lines[0], (string)app["appId"]);
                Assert.Equal("https://app.example/callback", (string)app["replyUrls"].AsArray().Single());
            }
        }

        [Fact]
        public void AadRegister_ReplyUrl_IsAddedOnce_AndRefusedWhenMalformedOrWithoutApplication()
        {
            using (var tenant = new Tenant())
            {
                // Before any registration, --replyurl exits -2 with this message.
                var run = tenant.Run("aadregister", "--replyurl https://app.example/callback");
                Assert.Equal(-2, (sbyte)run.ExitCode);
                Assert.Contains("The Azure Active Directory application already exist", run.Err);

                tenant.Run("aadregister", "");
                run = tenant.Run("aadregister", "--replyurl https://app.example/callback");
                Assert.True(run.ExitCode == 0, run.ToString());
                Assert.Equal(new[] { "The reply URL of your Azure Active Directory application has been updated." }, run.Lines);
                // Adding the same reply URL again changes nothing and reports that it already
                // exists.
                run = tenant.Run("aadregister", "--replyurl https://app.example/callback");
                Assert.Equal(new[] { "The new reply URL already exist, no need to update it." }, run.Lines);

                run = tenant.Run("aadregister", "--replyurl notaurl");
                // A malformed reply URL exits -3.
                Assert.Equal(-3, (sbyte)run.ExitCode);
                Assert.Contains("The reply URL is not well formed.", run.Err);
            }
        }

        [Fact]
        public void AadRegister_WithoutServicePrincipal_ExitsMinus4_AndDebugAddsTheStackTrace()
        {
            // The seed has no service principals, so registration stops at -4 before creating an
            // application.
            using (var tenant = new Tenant(seed => { seed["servicePrincipals"] = new JsonArray(); return seed; }))
            {
                var run = tenant.Run("aadregister", "");
                Assert.Equal(-4, (sbyte)run.ExitCode);
                Assert.Contains("The service principal cannot be found.", run.Err);
                Assert.Empty(tenant.State()["applications"].AsArray());

                // A fresh data home leaves no cached sign-in, so the run reaches the prompt that
                // cancel stops.
                tenant.DataHome = System.IO.Directory.CreateTempSubdirectory().FullName;
                run = tenant.Run("aadregister", "--debug", cancel: true);
                Assert.Equal(-1, (sbyte)run.ExitCode);
                Assert.Contains("La connexion a été annulée.", run.Err);
                // With --debug the error output also carries stack trace lines, which start with "
                // at ".
                Assert.Contains("   at ", run.Err);
            }
        }
    }
}
