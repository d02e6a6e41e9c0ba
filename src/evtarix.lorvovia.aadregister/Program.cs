/*
 * Registers or maintains an Azure AD application through the Azure AD Graph API. Main signs in via
 * GetGraphClient, which also keeps the access token in a static field. It then finds the tenant's
 * initial verified domain to build an identifier URI, and searches the tenant's applications first
 * under a fixed legacy URI and then under the domain URI. Depending on the switches, it prints the
 * found app id, issues a new secret through a PowerShell script, adds a reply URL, or deletes the
 * found app and creates a fresh one that inherits its reply URLs. Every outcome ends in
 * Environment.Exit, and failures write the numeric code and a message to standard error.
 */
using evtarix.lorvovia.adalclient;
using evtarix.lorvovia.commonsetup;
using evtarix.lorvovia.commonsetup.Security;

using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

using System;
using System.Configuration;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CommandLine;



namespace evtarix.lorvovia.aadregister
{
    internal class Program
    {
        /// <summary>
        /// Each failure writes its numeric value on one line of standard error, then a message, and
        /// exits with that value, so a caller can read either the exit code or the first stderr
        /// line.
        /// </summary>
        private enum ReturnedErrorCode
        {
            ERROR_GENERIC = -1,
            ERROR_ALREADYEXISTAPP = -2,
            ERROR_NOTWELLFORMEDREPLYURL = -3,
            ERROR_SPRINCIPALNOTFOUND = -4
        }

        private enum ReturnedSuccessCode
        {
            SUCCESS_GENERIC = 0
        }

        /// <summary>
        /// This is the resource requested at sign-in and the base for the per-tenant Graph endpoint
        /// built in GetGraphClient.
        /// </summary>
        private const string RESOURCE_URL = "https://graph.windows.net/";
        private const string TENANT_BEFOREV8 = "legacycloud.example";
        /// <summary>
        /// BuildNewAppId fills this with a domain as host to form an identifier URI.
        /// </summary>
        private const string _appIdUri_Fmt = "https://{0}/o365connector/config";
        /// <summary>
        /// Main sets both URI fields before GetExistingApp and CreateAADApplication read them;
        /// CreateAADApplication registers only the domain-based one.
        /// </summary>
        private static string _appId_Uri_V8;
        private static string _appId_Uri_BeforeV8;

        /// <summary>
        /// GetGraphClient sets this at sign-in. Both the Graph client's token delegate and the
        /// --secret path read it, so sign-in must happen first.
        /// </summary>
        private static string _accessToken = "";

        static void Main(string[] args)
        {
            Options options = new Options();
            try
            {
                Console.OutputEncoding = Encoding.UTF8;
                // The culture is set before any parsing because DateTime.Parse in
                // CreatePasswordCredential reads its end date with the current culture.
                CultureInfo.CurrentCulture = CultureInfo.CreateSpecificCulture("fr-FR");
                // If parsing fails, the generic code and a message go to standard error before the
                // process exits with -1.
                if (Parser.Default.ParseArguments<Options>(args).WithParsed(o => options = o).Tag != ParserResultType.Parsed)
                {
                    Console.Error.WriteLine((int)ReturnedErrorCode.ERROR_GENERIC);
                    Console.Error.WriteLine(Resource.ERROR_COMMANDLINEPARSE);
                    Environment.Exit((int)ReturnedErrorCode.ERROR_GENERIC);
                }

                // A missing Environment key arrives here as null and makes GetEnvSetting fail
                // inside the generic handler with exit -1. The "PROD" default of GetEnvSetting
                // applies only when the argument is omitted.
                string env = ConfigurationManager.AppSettings["Environment"];

                EnvSetting envSetting = GetEnvSetting(env);

                ActiveDirectoryClient graphClient = GetGraphClient(envSetting);

                string verifiedDomain = GetVerifiedDomain(graphClient);
                _appId_Uri_V8 = BuildNewAppId(verifiedDomain);
                _appId_Uri_BeforeV8 = BuildNewAppId(TENANT_BEFOREV8);
                // The legacy URI is tried first, so an app registered under it wins over one under
                // the domain URI. A later recreate registers only the domain URI.
                IApplication alreadyExistApp = GetExistingApp(graphClient, _appId_Uri_BeforeV8);
                if (alreadyExistApp == null)
                {
                    alreadyExistApp = GetExistingApp(graphClient, _appId_Uri_V8); 
                }

                // With --check and no existing app, the run does not stop here and continues to
                // the steps below.
                if (options.CheckExistingApp && alreadyExistApp != null)
                {
                    Console.WriteLine(alreadyExistApp.AppId);
                    Environment.Exit((int)ReturnedSuccessCode.SUCCESS_GENERIC);
                }

                // The user principal name is read from the token kept at sign-in. Standard output
                // gets the app id and then the script's first result, one per line.
                if (options.GenerateNewPasswordCredential && alreadyExistApp != null)
                {
                    var accountId = TokenUtils.GetUPN(_accessToken);
                    var passwordCredential = GenerateAzureADApplicationCredential(alreadyExistApp.AppId, _accessToken, accountId);

                    Console.WriteLine(alreadyExistApp.AppId);
                    Console.WriteLine(passwordCredential);
                    Environment.Exit((int)ReturnedSuccessCode.SUCCESS_GENERIC);
                }

                // Reply URL mode needs an existing app. The URL must be an absolute, well-formed
                // URI (otherwise exit -3), and an app must have been found (otherwise exit -2).
                // The URL is added only if not already present, so repeating the command leaves
                // the app unchanged, and both branches exit 0.
                if (!string.IsNullOrWhiteSpace(options.ReplyURL))
                {
                    if (!Uri.IsWellFormedUriString(options.ReplyURL, UriKind.Absolute))
                    {
                        Console.Error.WriteLine((int)ReturnedErrorCode.ERROR_NOTWELLFORMEDREPLYURL);
                        Console.Error.WriteLine(Resource.ERROR_NOTWELLFORMEDREPLYURL);
                        Environment.Exit((int)ReturnedErrorCode.ERROR_NOTWELLFORMEDREPLYURL);
                    }

                    if (alreadyExistApp == null)
                    {
                        Console.Error.WriteLine((int)ReturnedErrorCode.ERROR_ALREADYEXISTAPP);
                        Console.Error.WriteLine(Resource.ERROR_ALREADYEXISTAPP);
                        Environment.Exit((int)ReturnedErrorCode.ERROR_ALREADYEXISTAPP);
                    }

                    // InvariantCulture comparison is case-sensitive, so a URL that differs only in
                    // letter case is added as a new entry.
                    if (!alreadyExistApp.ReplyUrls.Contains(options.ReplyURL, StringComparer.InvariantCulture))
                    {
                        alreadyExistApp.ReplyUrls.Add(options.ReplyURL);
                        alreadyExistApp.UpdateAsync().Wait();
                        Console.WriteLine(Resource.SUCCESS_REPLYURLUPDATE);
                    }
                    else
                    {
                        Console.WriteLine(Resource.SUCCESS_NONEEDREPLYURLUPDATE);
                    }

                    Environment.Exit((int)ReturnedSuccessCode.SUCCESS_GENERIC);
                }

                // On the default path, the found app's reply URLs are copied before it is deleted,
                // and the replacement created below reuses them. If no app was found, the new one
                // starts with an empty list. Example: an app with two reply URLs is deleted and
                // recreated with the same two URLs and a new secret.
                List<string> existingReplyURLs = new List<string>();
                if (alreadyExistApp != null)
                {
                    existingReplyURLs.AddRange(alreadyExistApp.ReplyUrls);

                    alreadyExistApp.DeleteAsync().Wait();
                }

                CreateAADApplication(graphClient, envSetting, existingReplyURLs);

                Environment.Exit((int)ReturnedSuccessCode.SUCCESS_GENERIC);
            }
            catch (Exception exp)
            {
                Console.Error.WriteLine((int)ReturnedErrorCode.ERROR_GENERIC);
                // Waits and Results wrap failures in AggregateException, which GetBaseException
                // unwraps. If that base still holds an inner exception, the inner exception's base
                // is reported instead, and --debug adds that exception's stack trace.
                var unwrappedEx = exp.GetBaseException();
                var innerException = unwrappedEx.InnerException?.GetBaseException();
                string message = (innerException ?? unwrappedEx).Message;
                Console.Error.WriteLine(message);
                if (options.Debug)
                {
                    Console.Error.WriteLine((innerException ?? unwrappedEx).StackTrace);
                }

                Environment.Exit((int)ReturnedErrorCode.ERROR_GENERIC);

            }
        }


        /// <summary>
        /// Builds a single-tenant, non-public application under the domain-based identifier URI. It
        /// carries one password credential made from a fresh 32-byte secret, the delegated scopes
        /// of the resource service principal, and the given reply URLs. After the add completes,
        /// standard output gets the app id and the plaintext secret on two lines.
        /// </summary>
        private static IApplication CreateAADApplication(ActiveDirectoryClient graphClient, EnvSetting envSetting, IList<string> existingReplyURLs)
        {
            string secretKey = GenerateRandomSecretKey(32);
            IApplication newApp = new Application 
                                        { 
                                            DisplayName = "Connecteur Northwind",
                                            IdentifierUris = new string[] { _appId_Uri_V8 },
                                            PasswordCredentials = new List<PasswordCredential>() { CreatePasswordCredential(secretKey) },
                                            RequiredResourceAccess = GetScopes(graphClient, envSetting.ServicePrincipalId).ToList(),
                                            Homepage = "https://www.vendor.example/fr-fr/",
                                            AvailableToOtherTenants = false,
                                            PublicClient = false,
                                            ReplyUrls = existingReplyURLs
                                        };

            graphClient.Applications.AddApplicationAsync(newApp).Wait();
            Console.WriteLine($"{newApp.AppId}\n{secretKey}");

            return newApp;
        }

        /// <summary>
        /// Signs in through ADALClient for the Graph resource using the environment's client id and
        /// redirect URL, and keeps the access token in _accessToken. It returns a Graph client
        /// whose service root is the resource URL with the signed-in tenant id appended as a path
        /// segment, since the base ends in a slash.
        /// </summary>
        private static ActiveDirectoryClient GetGraphClient(EnvSetting envSetting)
        {
            TokenCache cache = AdalTokenCacheFactory.CreateDefaultTokenCache();
            ADALClient adalClient = new ADALClient(null, cache);
            var authResult = adalClient.GetAuthenticationResultAsync(envSetting.ClientId, RESOURCE_URL, envSetting.AppRedirectURL).Result;

            string tenantId = authResult.TenantId;
            _accessToken = authResult.AccessToken;
            var graphUri = new Uri(new Uri(RESOURCE_URL), tenantId);

            // The token delegate returns the token captured at sign-in and never
            // refreshes it, so a long run can outlive the token.
            return new ActiveDirectoryClient(graphUri, () => Task.FromResult(_accessToken));
        }

        /// <summary>
        /// Fills keyLength bytes from the cryptographic random generator and returns them as
        /// Base64. The 32 bytes used here give 44 characters, the last of which is '=' padding.
        /// </summary>
        private static string GenerateRandomSecretKey(int keyLength)
        {
            using (var rngCryptoServiceProvider = new RNGCryptoServiceProvider())
            {
                byte[] secretKey = new byte[keyLength];
                rngCryptoServiceProvider.GetBytes(secretKey);
                return Convert.ToBase64String(secretKey);
            }
        }

        /// <summary>
        /// Each credential gets two fresh GUIDs, one as the 16-byte custom key identifier and one
        /// as KeyId. StartDate is the local current time. The end date string parses as
        /// day/month/year only because Main sets the culture to fr-FR.
        /// </summary>
        private static PasswordCredential CreatePasswordCredential(string secretKey)
        {
            PasswordCredential passwordCredential = new PasswordCredential
            {
                CustomKeyIdentifier = Guid.NewGuid().ToByteArray(),
                KeyId = Guid.NewGuid(),
                Value = secretKey,
                StartDate = DateTime.Now,
                EndDate = DateTime.Parse("31/12/2299")
            };

            return passwordCredential;
        }

        /// <summary>
        /// Maps the environment name, case-insensitively, to fixed settings for PREPROD or PROD.
        /// Any other name throws, which Main reports as the generic error.
        /// </summary>
        private static EnvSetting GetEnvSetting(string env = "PROD")
        {
            switch (env.ToUpperInvariant())
            {
                case "PREPROD":
                    return new EnvSetting()
                    {
                        ClientId = "<PREPROD_CLIENT_ID>",
                        AppRedirectURL = "https://capi-preprod.example/provision",
                        ServicePrincipalId = "<PREPROD_SERVICE_PRINCIPAL_APP_ID>",
                    };
                case "PROD":
                    return new EnvSetting()
                    {
                        ClientId = "<PROD_CLIENT_ID>",
                        AppRedirectURL = "https://capi.example/provision",
                        ServicePrincipalId = "<PROD_SERVICE_PRINCIPAL_APP_ID>",
                    };
                     
                default:
                    throw new Exception("Unsupported environment");
            }
        }

        /// <summary>
        /// Returns at most one RequiredResourceAccess: the service principal whose AppId equals
        /// servicePrincipalId, with each of its OAuth2 permissions requested as a delegated "Scope"
        /// entry. If the principal or its permission list is null, the list is empty and the app
        /// requests no resource access.
        /// </summary>
        private static IEnumerable<RequiredResourceAccess> GetScopes(ActiveDirectoryClient graphClient, string servicePrincipalId)
        {
            List<RequiredResourceAccess> result = new List<RequiredResourceAccess>();

            IServicePrincipal servicePrincipal = null;
            try
            {
                servicePrincipal = graphClient.ServicePrincipals.Where(sp => sp.AppId == servicePrincipalId).ExecuteSingleAsync().Result;
            }
            catch (Exception exp)
            {
                // A lookup failure whose base exception is NullReferenceException is reported as
                // -4 and ends the process. Any other failure goes up to Main.
                if (exp.GetBaseException() is NullReferenceException)
                {
                    Console.Error.WriteLine((int)ReturnedErrorCode.ERROR_SPRINCIPALNOTFOUND);
                    Console.Error.WriteLine(Resource.ERROR_SPRINCIPALNOTFOUND);
                    Environment.Exit((int)ReturnedErrorCode.ERROR_SPRINCIPALNOTFOUND);
                }
                else
                    throw;
            }

            if (servicePrincipal != null)
            {
                var oauth2Permissions = servicePrincipal.Oauth2Permissions;
                if (oauth2Permissions != null)
                {
                    List<ResourceAccess> permissions = new List<ResourceAccess>();
                    foreach (OAuth2Permission oauth2Permission in oauth2Permissions)
                    {
                        permissions.Add(
                            new ResourceAccess
                            {
                                Id = oauth2Permission.Id,
                                Type = "Scope"
                            });
                    }

                    result.Add(new RequiredResourceAccess
                    {
                        ResourceAppId = servicePrincipalId,
                        ResourceAccess = permissions
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// For a domain d, the result is the format string with d as host, followed by the fixed
        /// config path.
        /// </summary>
        private static string BuildNewAppId(string domain)
        {
            return string.Format(_appIdUri_Fmt, domain);
        }

        /// <summary>
        /// Returns the name of the first domain flagged Initial in the tenant details' current
        /// page. That name becomes the host of the domain-based identifier URI.
        /// </summary>
        private static string GetVerifiedDomain(ActiveDirectoryClient graphClient)
        {
            string verifiedDomain = null;
            var tenantDetails = graphClient.TenantDetails.ExecuteAsync().Result;
            while (tenantDetails != null)
            {
                foreach (var verifiedDomains in tenantDetails.CurrentPage.Select(td => td.VerifiedDomains))
                {
                    verifiedDomain = verifiedDomains.Where(vd => vd.Initial == true).FirstOrDefault().Name;
                    if (!string.IsNullOrEmpty(verifiedDomain))
                    {
                        return verifiedDomain;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Scans the tenant's applications page by page for one whose IdentifierUris include
        /// appUriId by exact, case-sensitive match. It stops at the first page with a match, or
        /// when the next-page call yields null, and returns null if nothing matched.
        /// SingleOrDefault throws if two apps on the same page carry the URI.
        /// </summary>
        private static IApplication GetExistingApp(ActiveDirectoryClient graphClient, string appUriId)
        {
            IApplication existingApp = null;
            var pagedApplications = graphClient.Applications.ExecuteAsync().Result;
            while (pagedApplications != null)
            {
                var applications = pagedApplications.CurrentPage;
                if (applications != null)
                {
                    existingApp = applications.SingleOrDefault(app =>
                    {
                        if (app.IdentifierUris != null)
                        {
                            if (app.IdentifierUris.Any(i => i == appUriId))
                                return true;
                        }

                        return false;
                    }
                    );
                    if (existingApp != null)
                    {
                        break;
                    }
                }

                pagedApplications = pagedApplications.GetNextPageAsync().Result;
            }

            return existingApp;
        }

        /// <summary>
        /// Runs GenerateAzureAppCredential.ps1 from the executor's script folder with the sign-in
        /// token, account id and app id, and returns the first output object as text. An empty
        /// output makes First throw, which Main reports as the generic error.
        /// </summary>
        private static string GenerateAzureADApplicationCredential(string appId, string accessToken, string accountId)
        {

            var scriptExecutor = new PSScriptExecutor();
            string scriptRoot = scriptExecutor.ScriptPath;


            var results = scriptExecutor.GetExecutePSResults(@"GenerateAzureAppCredential.ps1", new Dictionary<string, object>
            {
                { "path", scriptRoot },
                { "accessToken", accessToken },
                { "accountId", accountId },
                { "appId", appId }
            });

            return results.First().ToString();
        }

    }

    /// <summary>
    /// Sign-in audience names as used in Azure AD application registrations.
    /// </summary>
    public enum SignInAudience
    {
        AzureADMyOrg,
        AzureADMultipleOrgs,
        AzureADandPersonalMicrosoftAccount,
    }

}
