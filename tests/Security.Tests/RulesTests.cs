/*
 * Checks the library rules one at a time, with no tenant or program run: environment settings,
 * endpoint validation, path sanitizing, reading the UPN claim, step events and the ADAL token
 * cache. The token cache test signs in through ADAL against FakeTokenService and CodeWebUi. These
 * two answer the authorization and token calls locally, and Jwt builds the unsigned tokens they
 * return. Some tests change process-wide state (the current directory and XDG_DATA_HOME), so they
 * affect any code running alongside in the same process.
 */
using evtarix.lorvovia.adalclient;
using evtarix.lorvovia.commonsetup.Security;
using evtarix.lorvovia.provisionoffice;
using evtarix.lorvovia.provisionoffice.Configuration;
using evtarix.lorvovia.provisionoffice.Exceptions;
using evtarix.lorvovia.provisionoffice.Install;
using evtarix.lorvovia.provisionoffice.Install.Interfaces;
using evtarix.lorvovia.provisionoffice.Localization;
using evtarix.lorvovia.provisionoffice.Security;
using evtarix.lorvovia.provisionoffice.Settings;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.IdentityModel.Clients.ActiveDirectory.Extensibility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, without any service.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Each environment has its own client id and redirect URI, while DEV and PREPROD share the
        /// test audience and all three share the Graph resources and the internal URL.
        /// </summary>
        [Theory]
        [InlineData("DEV", "YOUR_DEV_CLIENT_ID", "urn:ietf:wg:oauth:2.0:oob", "https://tenant-test.example/YOUR_TEST_API_APP_ID")]
        [InlineData("PREPROD", "YOUR_PREPROD_CLIENT_ID", "https://provisioning-preprod.example/provision", "https://tenant-test.example/YOUR_TEST_API_APP_ID")]
        [InlineData("PROD", "YOUR_PROD_CLIENT_ID", "https://provisioning.example/provision", "https://tenant-live.example/YOUR_LIVE_API_APP_ID")]
        public void ConfigurationFactory_GivesEachEnvironmentItsSettings(string env, string clientId, string redirect, string audience)
        {
            var context = new SetupContext(env);
            Assert.Equal(clientId, context.AuthSettings.ClientId);
            Assert.Equal(redirect, context.AuthSettings.AppRedirectURI);
            Assert.Equal("https://graph.microsoft.com", context.AuthSettings.AuthResource);
            Assert.Equal("https://graph.windows.net", context.AuthSettings.AuthResourceOld);
            Assert.Equal(audience, context.ApiSettings.Audience);
            Assert.Equal("http://localhost/LorvoviacAPI/", context.ApiSettings.InternalUrl);
        }

        [Fact]
        public void ConfigurationFactory_RejectsUnknownNamesAndUndefinedNumbers()
        {
            // Names are matched case-sensitively: PROD works in the theory above, but prod throws.
            // A null name throws the same exception.
            var notFound = Assert.Throws<DeployEnvironmentNotFoundException>(() => ConfigurationFactory.GetAuthSettings("prod"));
            Assert.Equal(Errors.DeployEnvironmentNotFoundException, notFound.Message);
            Assert.Throws<DeployEnvironmentNotFoundException>(() => ConfigurationFactory.GetApiSettings(null));

            // A numeric string selects an environment by number: 2 gives the PROD settings, while
            // 7 names none and throws NotSupportedException with its own message.
            var auth = Assert.Throws<NotSupportedException>(() => ConfigurationFactory.GetAuthSettings("7"));
            Assert.Equal("L'environnement de déploiement n'est pas correcte.", auth.Message);
            Assert.Throws<NotSupportedException>(() => ConfigurationFactory.GetApiSettings("7"));
            Assert.Equal("YOUR_PROD_CLIENT_ID", ConfigurationFactory.GetAuthSettings("2").ClientId);
        }

        [Fact]
        public void ValidatorSettings_AcceptsAbsoluteEndpointsOnly()
        {
            // Passing means no exception is thrown for a template with {0}.
            ValidatorSettings.ValidateApiPublicEndpoint("https://{0}.example.com/api");
            var malformed = Assert.Throws<FormatException>(() => ValidatorSettings.ValidateApiPublicEndpoint("notaurl"));
            Assert.Equal("La valeur attnendue du point de terminaison n'est pas correcte.", malformed.Message);
            // A stray brace fails in string.Format, before the URI check.
            Assert.NotEqual(malformed.Message, Assert.Throws<FormatException>(() => ValidatorSettings.ValidateApiPublicEndpoint("https://{1}.example.com")).Message);
        }

        [Fact]
        public void PathSecurity_StripsInvalidCharactersAndRefusesMissingOrRelativePaths()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            // The NUL character is stripped and the existing directory is returned unchanged.
            Assert.Equal(dir, PathSecurity.SanitizePath(dir + "\0"));
            Assert.Throws<DirectoryNotFoundException>(() => PathSecurity.SanitizePath(""));
            Assert.Throws<DirectoryNotFoundException>(() => PathSecurity.SanitizePath(Path.Combine(dir, "missing")));
            // With the current directory set to the parent, the bare name resolves to an existing
            // directory. The throw on the next line therefore shows that relative paths are
            // refused, not just missing ones.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(dir));
            Assert.Throws<DirectoryNotFoundException>(() => PathSecurity.SanitizePath(Path.GetFileName(dir)));

            // With false the file need not exist, but the NUL is still removed from the name.
            Assert.Equal(Path.Combine(dir, "ab.exe"), PathSecurity.SanitizeFile(Path.Combine(dir, "a\0b.exe"), false));
            // With true the file must exist; it is only created on the next lines.
            Assert.Throws<FileNotFoundException>(() => PathSecurity.SanitizeFile(Path.Combine(dir, "ab.exe"), true));
            // A path ending in a separator has no file name and throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => PathSecurity.SanitizeFile(dir + "/", false));
            // A missing parent directory throws DirectoryNotFoundException even when the file
            // itself may be missing.
            Assert.Throws<DirectoryNotFoundException>(() => PathSecurity.SanitizeFile(Path.Combine(dir, "missing", "a.exe"), false));
            File.WriteAllText(Path.Combine(dir, "ab.exe"), "");
            Assert.Equal(Path.Combine(dir, "ab.exe"), PathSecurity.SanitizeFile(Path.Combine(dir, "ab.exe"), true));
        }

        [Fact]
        public void TokenUtils_ReadsTheUpnClaim()
        {
            Assert.Equal("admin@contoso.onmicrosoft.com", Jwt("{\"upn\":\"admin@contoso.onmicrosoft.com\",\"tid\":\"t\"}").GetUPN());
            // A whitespace-only token throws ArgumentNullException, not a format error.
            Assert.Throws<ArgumentNullException>(() => TokenUtils.GetUPN(" "));
        }

        [Fact]
        public void StepEvent_ReachesSubscribersAndTheLogger()
        {
            var logger = new ListLogger();
            // The PROD context is enough here, since only the OS check runs.
            var setup = new ApplicationProxySetup(new SetupContext("PROD"), logger);
            var steps = new List<string>();
            setup.StepEvent += (s, e) => steps.Add(e.StepMessage);

            // Not a supported Windows version here: the step is announced, then refused.
            Assert.Throws<UnsupportedOSVersionException>(() => setup.CheckOSVersion());
            Assert.Equal(new[] { "Vérification de la version de l'OS..." }, steps);
            // The logger gets each step message as an info entry, in the same order the
            // subscribers see them.
            Assert.Equal(steps, logger.Infos);
        }

        [Fact]
        public async Task TokenCache_IsSavedReadBackAndCleared()
        {
            // The cache file goes under XDG_DATA_HOME, so a fresh directory starts the test with
            // no cached tokens.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
            var first = AdalTokenCacheFactory.CreateDefaultTokenCache();
            // CodeWebUi answers the authorization prompt and FakeTokenService answers the token
            // request, so the sign-in runs without a network.
            var signedIn = await Context(first).AcquireTokenAsync("https://graph.microsoft.com", "client", new Uri("https://app.example/"),
                new PlatformParameters(PromptBehavior.Auto, new CodeWebUi()));
            Assert.True(File.Exists(AdalTokenCacheFactory.CacheFilePath));

            // A second instance reads the file: no prompt (the UI is null) and the same token.
            var silent = await Context(AdalTokenCacheFactory.CreateDefaultTokenCache()).AcquireTokenSilentAsync("https://graph.microsoft.com", "client");
            Assert.Equal(signedIn.AccessToken, silent.AccessToken);

            // Clearing through the first instance also empties the file, so a new instance built
            // from it holds no tokens.
            first.Clear();
            Assert.Equal(0, AdalTokenCacheFactory.CreateDefaultTokenCache().Count);
        }

        /// <summary>
        /// Builds an unsigned token: a header with alg none and the payload, each Base64url-encoded
        /// without padding, then a dot with an empty signature. For example the bytes "ab" encode
        /// to YWI= and appear as YWI.
        /// </summary>
        internal static string Jwt(string payload)
        {
            string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return B64("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + B64(payload) + ".";
        }

        private static AuthenticationContext Context(TokenCache cache)
        {
            // The authority is not validated, and every HTTP call goes through FakeTokenService.
            return new AuthenticationContext("https://login.microsoftonline.com/common", false, cache, new FakeTokenService());
        }

        /// <summary>
        /// Only info messages are kept; errors and warnings are dropped.
        /// </summary>
        private class ListLogger : ISetupLogger
        {
            public List<string> Infos = new List<string>();
            public void LogInfo(string message) => Infos.Add(message);
            public void LogError(string message) { }
            public void LogWarning(string message) { }
        }

        private class CodeWebUi : ICustomWebUi
        {
            /// <summary>
            /// ADAL checks the state it sent, so the reply copies it from the authorization URI and
            /// adds the fixed code c1.
            /// </summary>
            public Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri)
            {
                var state = System.Web.HttpUtility.ParseQueryString(authorizationUri.Query)["state"];
                return Task.FromResult(new Uri(redirectUri + "?code=c1&state=" + state));
            }
        }

        /// <summary>
        /// Answers ADAL's token request for the code c1, for the test only.
        /// </summary>
        private class FakeTokenService : HttpMessageHandler, IHttpClientFactory
        {
            /// <summary>
            /// The handler is passed with disposeHandler false, so disposing one client leaves the
            /// shared handler usable for the next.
            /// </summary>
            public HttpClient GetHttpClient() => new HttpClient(this, false);

            /// <summary>
            /// Every request gets the same answer whatever it asks. The id token carries the UPN,
            /// tenant and object ids, and the access token carries the Graph audience. expires_in
            /// is sent as a string of seconds.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var idToken = Jwt("{\"upn\":\"admin@contoso.onmicrosoft.com\",\"tid\":\"t1\",\"oid\":\"o1\"}");
                var body = "{\"token_type\":\"Bearer\",\"access_token\":\"" + Jwt("{\"aud\":\"https://graph.microsoft.com\"}") +
                    "\",\"id_token\":\"" + idToken + "\",\"refresh_token\":\"r1\",\"resource\":\"https://graph.microsoft.com\",\"expires_in\":\"3599\"}";
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
            }
        }
    }
}
