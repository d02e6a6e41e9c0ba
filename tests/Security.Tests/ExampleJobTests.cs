/*
 * Runs the example installer end to end on a Tenant. It checks three results: the extension's
 * endpoint, the registered connector's status and the files copied to the destination.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The provisionoffice library's jobs, through the example installer, on a fresh tenant stand-in.
    /// </summary>
    public class ExampleJobTests
    {
        [Fact]
        public void Example_SetsUpOnline_RegistersTheConnector_AndDeploysTheApi()
        {
            using (var tenant = new Tenant())
            {
                // A minimal web application source, with Web.config at the root and bin/api.dll,
                // whose content is checked after the copy.
                var source = Directory.CreateTempSubdirectory().FullName;
                Directory.CreateDirectory(Path.Combine(source, "bin"));
                File.WriteAllText(Path.Combine(source, "Web.config"), "<configuration/>");
                File.WriteAllText(Path.Combine(source, "bin", "api.dll"), "api");
                var dest = Path.Combine(tenant.DataHome, "LorvoviacAPI");

                // Each path is quoted so that spaces survive argument parsing; the first one
                // points the installer at the webdeploy folder under Tenant.Root.
                var run = tenant.Run("example", $"\"{Path.Combine(Tenant.Root, "stubs/webdeploy")}\" \"{source}\" \"{dest}\"");
                Assert.True(run.ExitCode == 0, run.ToString());
                Assert.Contains("Création de l'application Azure Application Proxy...", run.Lines);

                var state = tenant.State();
                // The endpoint is the App Proxy external URL followed by api/v1.
                Assert.Equal("https://lorvoviacapi-contoso.msappproxy.net/api/v1", (string)state["extensions"][0]["endpoint"]);
                // Exactly one connector must be registered, and it must be active.
                Assert.Equal("active", (string)state["connectors"].AsArray().Single()["status"]);
                Assert.Equal("api", File.ReadAllText(Path.Combine(dest, "bin", "api.dll")));
                Assert.True(File.Exists(Path.Combine(dest, "Web.config")));
            }
        }
    }
}
