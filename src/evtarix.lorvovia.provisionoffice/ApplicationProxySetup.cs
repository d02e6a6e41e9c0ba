using evtarix.lorvovia.commonsetup;
using evtarix.lorvovia.commonsetup.Security;
using evtarix.lorvovia.provisionoffice.Configuration;
using evtarix.lorvovia.provisionoffice.Exceptions;
using evtarix.lorvovia.provisionoffice.Install;
using evtarix.lorvovia.provisionoffice.Install.Interfaces;
using evtarix.lorvovia.provisionoffice.Services;
using evtarix.lorvovia.provisionoffice.Settings;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Threading.Tasks;

namespace evtarix.lorvovia.provisionoffice
{
    /// <summary>
    /// Classe d'installation pour la configuration de la proxy application Azure AD
    /// </summary>
    public class ApplicationProxySetup : AbsSetup
    {
        /// <summary>
        /// Path to the scripts folder
        /// </summary>
        public string ScriptPath
        {
            get { return new PSScriptExecutor().ScriptPath; }
        }

        /// <summary>
        /// Constructeur par défaut du composant d'installation
        /// </summary>
        /// <param name="setupContext">Contexte d'installation</param>
        /// <param name="logger">Gestionnaire des logs</param>
        public ApplicationProxySetup(ISetupContext setupContext, ISetupLogger logger = null) : base(setupContext, logger)
        {
        }

        /// <summary>
        /// Lance la configuration de l'application proxy
        /// 1. Authentifie l'utilisateur
        /// 2. Vérifie si l'utilisateur est administrateur global
        /// 3. Lance la configuration de l'application proxy
        /// </summary>
        public override void Install()
        {
            // Install needs both tokens twice over: graphToken gives the UPN and, with aadToken,
            // feeds the admin check; ConfigureProxy then acquires fresh tokens itself.
            string graphToken, aadToken;

            OnStepEvent(new StepEventArgs { StepMessage = "Authentification à Microsoft Office 365..." });
            TokenCache tcache = null;
            // A token cache placed in the context by an earlier step is reused so the
            // administrator is not asked to sign in again; without it a null cache is passed on.
            if (SetupContext.Variables.ContainsKey("tokenCache"))
            {
                tcache = (TokenCache)SetupContext.Variables["tokenCache"];
            }
            AcquireGraphAPITokens(SetupContext.AuthSettings, out graphToken, out aadToken, null, tcache);
            var upn = TokenUtils.GetUPN(graphToken);

            OnStepEvent(new StepEventArgs { StepMessage = "Vérification du compte Office 365..." });
            // The admin check must run before ConfigureProxy, which may delete and recreate the
            // tenant's proxy application.
            if (!IsGlobalAdmin(ScriptPath, graphToken, aadToken, upn))
            {
                throw new NotAdministratorException();
            }

            // Config de l'application proxy
            ConfigureProxy(graphToken, aadToken, upn, null, tcache);
        }

        /// <summary>
        /// Vérifie si l'application proxy azure est déja installé
        /// </summary>
        public bool IsExistAzureAppProxyApp()
        {
            string graphToken, aadToken;
            OnStepEvent(new StepEventArgs { StepMessage = "Authentification à Microsoft Office 365..." });
            TokenCache tcache = null;
            if (SetupContext.Variables.ContainsKey("tokenCache"))
            {
                tcache = (TokenCache)SetupContext.Variables["tokenCache"];
            }
            AcquireGraphAPITokens(SetupContext.AuthSettings, out graphToken, out aadToken, null, tcache);
            var upn = TokenUtils.GetUPN(graphToken);
            var internalUrl = SetupContext.ApiSettings.InternalUrl;
            // Throws rather than returning false when the script reports an ApplicationException.
            AzureAppProxyInfo result = CheckAzureProxyApplication(ScriptPath, graphToken, aadToken, upn, internalUrl);

            return result.IsExist;
        }

        /// <summary>
        /// Valide si la version de l'OS est compatible 
        /// </summary>
        public void CheckOSVersion()
        {
            OnStepEvent(new StepEventArgs { StepMessage = "Vérification de la version de l'OS..." });
            var osVersion = Environment.OSVersion;
            // Only major and minor are compared, formatted with the invariant culture so "6.2"
            // parses as 6.2 on a French system. Windows 8 / Server 2012 is 6.2 and passes, 6.1 is
            // rejected. Version 10.0 gives 10.0 and passes.
            double dOsVersion = Convert.ToDouble(string.Format("{0}.{1}", osVersion.Version.Major, osVersion.Version.Minor), CultureInfo.InvariantCulture);
            if (osVersion.Platform != PlatformID.Win32NT || dOsVersion < 6.2)
            {
                throw new UnsupportedOSVersionException();
            }
        }

        /// <summary>
        /// Downloads and installs the Azure Application Proxy connector
        /// </summary>
        /// <returns>The installer exit code</returns>
        public int DownloadAndInstall()
        {
            OnStepEvent(new StepEventArgs { StepMessage = "Téléchargement du connecteur Azure Application Proxy..." });
            // The temp folder is sanitized and must exist; the file itself is not required to
            // exist yet, so verifyExists is false.
            string installerLocation = Security.PathSecurity.SanitizeFile(System.IO.Path.Combine(Security.PathSecurity.SanitizePath(System.IO.Path.GetTempPath()), ApplicationProxyConfig.INSTALL_PROXY_EXE), false);
            using (var webClient = new WebClient())
            {
                webClient.DownloadFile(ApplicationProxyConfig.PROXY_DOWNLOAD_URL, installerLocation);
            }
            // Called again after the download with verifyExists true so a missing file fails here,
            // before the signature check.
            Security.PathSecurity.SanitizeFile(installerLocation, true);
            // The signature must be checked before the installer runs; a failure throws and
            // nothing is executed.
            VerifyAuthenticodeSignature(installerLocation);

            OnStepEvent(new StepEventArgs { StepMessage = "Installation du connecteur Azure Application Proxy..." });
            // Runs the installer with the /q switch; its exit code is returned to the caller, not
            // checked here.
            return ExecutableRunner.Perform(installerLocation, ApplicationProxyConfig.INSTALL_ARGUMENTS);
        }

        /// <summary>
        /// Vérifie que le fichier porte une signature Authenticode valide
        /// </summary>
        private static void VerifyAuthenticodeSignature(string filePath)
        {
            using (var powerShell = PowerShell.Create())
            {
                var signature = powerShell.AddCommand("Get-AuthenticodeSignature")
                    .AddParameter("FilePath", filePath)
                    .Invoke<System.Management.Automation.Signature>()
                    .FirstOrDefault();
                // Any status other than Valid is rejected, and so is an empty result from the
                // cmdlet or a file whose signer is not Microsoft Corporation.
                if (signature == null || signature.Status != System.Management.Automation.SignatureStatus.Valid
                    || signature.SignerCertificate?.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false) != "Microsoft Corporation")
                {
                    throw new System.Security.SecurityException("La signature du connecteur Azure Application Proxy est invalide.");
                }
            }
        }

        /// <summary>
        /// Configure l'application d'accès distant
        /// </summary>
        public void ConfigureProxy(string msGraphToken, string aadGraphToken, string upn, string tenantId = null, TokenCache tokenCache = null)
        {
            string internalUri = SetupContext.ApiSettings.InternalUrl;
            if (string.IsNullOrWhiteSpace(internalUri))
            {
                throw new ConfigurationMissingException("internalUrl");
            }
            string scriptPath = ScriptPath;

            // The token arguments passed in are overwritten here, so callers' tokens are never
            // used past this point.
            AcquireGraphAPITokens(SetupContext.AuthSettings, out msGraphToken, out aadGraphToken, tenantId, tokenCache);

            // Recherche application d'accès à distance
            AzureAppProxyInfo appProxyApp = CheckAzureProxyApplication(scriptPath, msGraphToken, aadGraphToken, upn, internalUri);

            // Pré-vérification de l'app proxy
            OnStepEvent(new StepEventArgs { StepMessage = "Vérification de l'installation du connecteur..." });

            // Runs even when no application will be created; its ProductGroupId is needed only for
            // creation.
            AzureProxyInfo proxyInfo = PreCheckAzureProxy(scriptPath, msGraphToken, aadGraphToken, upn);

            // Supprime l'application d'accès à distance
            if (SetupContext.Variables.ContainsKey("replaceAppProxy") && Convert.ToBoolean(SetupContext.Variables["replaceAppProxy"]))
            {
                // When replaceAppProxy is true the existing application is deleted after the
                // connector pre-check has passed, then always recreated below.
                RemoveAzureProxyApplication(scriptPath, msGraphToken, aadGraphToken, upn, appProxyApp.AADAppProxyId);
            }

            // Crée l'app proxy
            if (!appProxyApp.IsExist || (SetupContext.Variables.ContainsKey("replaceAppProxy") && Convert.ToBoolean(SetupContext.Variables["replaceAppProxy"])))
            {
                OnStepEvent(new StepEventArgs { StepMessage = "Création de l'application Azure Application Proxy..." });
                // A failed creation throws; the external URL recorded below comes from the lookup
                // made before creation, or from a new lookup when that one gave none.
                CreateAzureProxyApplication(scriptPath, msGraphToken, aadGraphToken, upn, proxyInfo.ProductGroupId, internalUri, false);
                if (appProxyApp.ExternalUrl == null)
                {
                    appProxyApp = CheckAzureProxyApplication(scriptPath, msGraphToken, aadGraphToken, upn, internalUri);
                }
            }
            // AzureADExtensionSetupOnline.Install relies on this key and throws if it is absent.
            SetupContext.Variables["apiPublicEndpoint"] = appProxyApp.ExternalUrl;
            SetupContext.Variables["msGraphToken"] = msGraphToken;
        }

        /// <summary>
        /// Vérifie si le service acces distant est installé en local
        /// </summary>
        public bool IsInstalled()
        {
            return SCHelper.CheckExistingService(ApplicationProxyConfig.PROXY_SERVICE_NAME);
        }

        /// <summary>
        /// Active le service AppProxy
        /// </summary>
        public void ActivateService()
        {
            OnStepEvent(new StepEventArgs { StepMessage = "Démarrage du service App Proxy connector..." });
            SCHelper.ActivateService(ApplicationProxyConfig.PROXY_SERVICE_NAME);
        }

        /// <summary>
        /// Redémarre le service AppProxy
        /// </summary>
        public void RestartService()
        {
            OnStepEvent(new StepEventArgs { StepMessage = "Redémarrage du service App Proxy connector..." });
            // Waits up to 60000 ms, i.e. one minute, for the restart.
            SCHelper.RestartService(ApplicationProxyConfig.PROXY_SERVICE_NAME, ApplicationProxyConfig.PROXY_SERVICE_RESTART_TIMEOUT);
        }

        public void AcquireGraphAPITokens(AuthenticationSettings authSettings, out string msGraphToken, out string aadGraphToken, string tenantId = null, TokenCache tokenCache = null)
        {
            var authServiceClient = new AuthenticationServiceClient(tenantId, tokenCache);

            try
            {
                // Acquisition du token 
                // New resource from Microsoft Apis
                msGraphToken = Task.Run(async () => { return await authServiceClient.GetAccessTokenAsync(
                    authSettings.ClientId,
                    authSettings.AuthResource,
                    authSettings.AppRedirectURI); }).Result;
                //Old resource from Microsoft Apis
                aadGraphToken = Task.Run(async () => { return await authServiceClient.GetAccessTokenAsync(
                    authSettings.ClientId,
                    authSettings.AuthResourceOld,
                    authSettings.AppRedirectURI); }).Result;
            }
            catch (AggregateException err)
            {
                // Tokens are nulled so the out parameters are assigned on every path.
                msGraphToken = null;
                aadGraphToken = null;
                // A non-cancel ADAL service error is swallowed here and both tokens stay null; any
                // other inner exception is rethrown.
                if (err.InnerException is AdalServiceException)
                {
                    var adalErr = (AdalServiceException)err.InnerException;
                    if (adalErr.ErrorCode == "authentication_canceled")
                    {
                        throw new AuthUserCancelException(adalErr);
                    }
                }
                else
                    throw;
            }
        }

        /// <summary>
        /// Authentification pour l'application d'accès distant
        /// </summary>
        public string AcquireAppProxyToken()
        {
            var authServiceClient = new AuthenticationServiceClient();

            string appProxyToken = null;
            try
            {
                // An ADAL service error other than a cancel is swallowed and null is returned.
                appProxyToken = Task.Run(async () => { return await authServiceClient.GetAccessTokenAsync("00000000-0000-0000-0000-000000000000", ApplicationProxyConfig.PROXY_RESOURCE, ApplicationProxyConfig.PROXY_REDIRECT_URL); }).Result;
            }
            catch (AggregateException err)
            {
                if (err.InnerException is AdalServiceException)
                {
                    var adalErr = (AdalServiceException)err.InnerException;
                    if (adalErr.ErrorCode == "authentication_canceled")
                    {
                        throw new AuthUserCancelException(adalErr);
                    }
                }
                else
                    throw;
            }

            return appProxyToken;
        }

        /// <summary>
        /// Vérifie si l'utilisateur est un compte administrateur
        /// </summary>
        /// <param name="scriptPath">Path du dossier de scripts</param>
        public bool IsGlobalAdmin(string scriptPath, string msGraphToken, string aadGraphToken, string upn)
        {
            var isGlobalAdmin = false;

            // Initialize the path to the Pre Requisites script file.
            var scriptExecutor = new PSScriptExecutor();

            // Inputs for cmdlet to check the permission of the authenticated user to set up the connector.
            var scriptParameters = new Dictionary<string, object>()
            {
                { "path", scriptPath },
                {"msGraphToken", msGraphToken },
                {"aadGraphToken", aadGraphToken },
                {"upn", upn }
            };

            Collection<PSObject> results = scriptExecutor.GetExecutePSResults("CheckAdminAzureProxy.ps1", scriptParameters);
            // The script signals failure by writing an ApplicationException as its last output
            // object; an empty result collection makes this throw a NullReferenceException.
            var objError = results.LastOrDefault();
            if (objError.BaseObject is ApplicationException)
                throw (ApplicationException)objError.BaseObject;

            int lastResult = results.Count - 1;
            // Only the last output is read; anything that is not the text "True", ignoring case,
            // means not an admin.
            isGlobalAdmin = (results[lastResult]?.ToString().Equals(true.ToString(), StringComparison.OrdinalIgnoreCase)) ?? false;

            return isGlobalAdmin;
        }

        /// <summary>
        /// Valide que tenant puisse accueillir l'app proxy
        /// </summary>
        public AzureProxyInfo PreCheckAzureProxy(string scriptPath, string msGraphToken, string aadGraphToken, string upn)
        {
            // Initialize the path to the Pre Requisites script file.
            var scriptExecutor = new PSScriptExecutor();

            //// Inputs for cmdlet to check the eligibility of the domain to set up the connector.
            var scriptParameters = new Dictionary<string, object>()
            {
                { "path", scriptPath },
                {"msGraphToken", msGraphToken },
                {"aadGraphToken", aadGraphToken },
                {"upn", upn }
            };

            Collection<PSObject> results = scriptExecutor.GetExecutePSResults("PreCheckAzureProxy.ps1", scriptParameters);
            var objError = results.LastOrDefault();
            if (objError.BaseObject is ApplicationException)
                throw (ApplicationException)objError.BaseObject;

            int lastResult = results.Count - 1;
            // Outputs are read from the end: last is the configured flag, then product group id,
            // then tenant id. Example: outputs [tid, pgid, True] give IsConfigured true,
            // ProductGroupId pgid, TenantId tid.
            bool isConfigured = (results[lastResult--]?.ToString().Equals(true.ToString(), StringComparison.OrdinalIgnoreCase)) ?? false;
            string productGroupId = results[lastResult--]?.ToString();
            string tenantId = results[lastResult--]?.ToString();

            return new AzureProxyInfo
            {
                TenantId = tenantId,
                ProductGroupId = productGroupId,
                IsConfigured = isConfigured
            };
        }

        /// <summary>
        /// Effectue les commandes qui permettent d'enregistrer le service cloud webappproxy pour le tenant de l'utilisateur couramment logué
        /// </summary>
        /// <param name="appProxyToken">jeton d'autorisation pour le cloud web app proxy</param>
        /// <param name="tenantId">le tenant pour enregistrer l'application du connecteur</param>
        public void RegisterAppProxy(string appProxyToken, string tenantId)
        {
            var parameters = new Dictionary<string, object>()
            {
                { "token", appProxyToken },
                { "tenantId", tenantId }
            };

            new PSScriptExecutor().ExecutePS("RegisterAzureProxy.ps1", parameters);
        }

        /// <summary>
        /// Check existing Azure proxy application
        /// </summary>
        public AzureAppProxyInfo CheckAzureProxyApplication(string path, string msGraphToken, string aadGraphToken, string upn, string internalUrl)
        {
            var scriptExecutor = new PSScriptExecutor();

            var scriptParameters = new Dictionary<string, object>()
            {
                { "path", path },
                {"msGraphToken", msGraphToken },
                {"aadGraphToken", aadGraphToken },
                {"upn", upn },
                {"internalUrl", internalUrl }
            };

            Collection<PSObject> results = scriptExecutor.GetExecutePSResults("CheckAzureProxyApp.ps1", scriptParameters);
            var objError = results.LastOrDefault();
            if (objError.BaseObject is ApplicationException)
                throw (ApplicationException)objError.BaseObject;

            int lastResult = results.Count - 1;
            // Same reading from the end: existence flag, then external URL, then application id.
            bool isExist = (results[lastResult--]?.ToString().Equals(true.ToString(), StringComparison.OrdinalIgnoreCase)) ?? false;
            string externalUrl = results[lastResult--]?.ToString();
            string aadAppProxyId = results[lastResult--]?.ToString();
            // No external URL yet (no application published) gives no API URL.
            var apiUrl = string.IsNullOrEmpty(externalUrl) ? null : new Uri(new Uri(externalUrl), "api/v1");

            return new AzureAppProxyInfo
            {
                IsExist = isExist,
                ExternalUrl = apiUrl?.ToString(),
                AADAppProxyId = aadAppProxyId,
            };
        }

        /// <summary>
        /// Create an Azure Proxy Application
        /// </summary>
        public void CreateAzureProxyApplication(string path, string msGraphToken, string aadGraphToken, string upn, object productGroupId, string internalUrl, bool bInline)
        {
            var scriptExecutor = new PSScriptExecutor();

            var scriptParameters = new Dictionary<string, object>()
            {
                { "path", path },
                {"msGraphToken", msGraphToken },
                {"aadGraphToken", aadGraphToken },
                {"upn", upn },
                {"productGroupId", productGroupId },
                {"internalUrl", internalUrl }
            };


            // bInline chooses between collecting script results, where an ApplicationException that
            // the script reports is thrown, and inline execution, which fails only on a non-zero exit
            // code.
            if (!bInline)
            {
                var objError = scriptExecutor.GetExecutePSResults("CreateAzureProxyApp.ps1", scriptParameters).LastOrDefault();
                if (objError?.BaseObject is ApplicationException)
                    throw (ApplicationException)objError.BaseObject;
            }
            else
            {
                scriptExecutor.ExecutePSInline("CreateAzureProxyApp.ps1", scriptParameters);
            }
        }

        /// <summary>
        /// Remove the current Azure application proxy
        /// </summary>
        public void RemoveAzureProxyApplication(string path, string msGraphToken, string aadGraphToken, string upn, string currentAppId)
        {
            var scriptExecutor = new PSScriptExecutor();

            var scriptParameters = new Dictionary<string, object>()
            {
                { "path", path },
                {"msGraphToken", msGraphToken },
                {"aadGraphToken", aadGraphToken },
                {"upn", upn },
                {"currentAppId", currentAppId }
            };

            var objError = scriptExecutor.GetExecutePSResults("RemoveAzureProxyApp.ps1", scriptParameters).LastOrDefault();
            if (objError?.BaseObject is ApplicationException)
                throw (ApplicationException)objError.BaseObject;
        }

    }
}
