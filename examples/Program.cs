using evtarix.lorvovia.adalclient;
using evtarix.lorvovia.commonsetup.Security;
using evtarix.lorvovia.provisionoffice;
using evtarix.lorvovia.provisionoffice.Configuration;
using evtarix.lorvovia.provisionoffice.Install;
using evtarix.lorvovia.provisionoffice.Install.Interfaces;
using System;

namespace provision.example
{
    /// <summary>
    /// Exemple d'installateur: installation en ligne (application App Proxy puis extension Azure AD),
    /// enregistrement du connecteur et déploiement de l'API, avec les classes de
    /// evtarix.lorvovia.provisionoffice.
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage : provision.example <dossier Web Deploy> <dossier de l'API> <dossier de destination>");
                return 1;
            }
            try
            {
                // Contexte PROD, avec le cache des jetons enregistré comme dans provision.office
                var context = new SetupContext(DeployEnvironment.PROD.ToString());
                var cache = AdalTokenCacheFactory.CreateDefaultTokenCache();
                context.Variables["tokenCache"] = cache;
                StepEventHandler progress = (sender, e) => Console.WriteLine(e.StepMessage);

                // 1. Installation en ligne: l'application App Proxy, puis l'extension de
                // l'organisation sur son adresse externe
                var proxySetup = new ApplicationProxySetup(context);
                proxySetup.StepEvent += progress;
                proxySetup.Install();
                var extensionSetup = new AzureADExtensionSetupOnline(context);
                extensionSetup.StepEvent += progress;
                extensionSetup.Install();
                Console.WriteLine("Point de terminaison enregistré : " + context.Variables["apiPublicEndpoint"]);

                // 2. Enregistrement du connecteur App Proxy sur le tenant
                string graphToken, aadToken;
                proxySetup.AcquireGraphAPITokens(context.AuthSettings, out graphToken, out aadToken, null, cache);
                var proxyInfo = proxySetup.PreCheckAzureProxy(proxySetup.ScriptPath, graphToken, aadToken, TokenUtils.GetUPN(graphToken));
                proxySetup.RegisterAppProxy(proxySetup.AcquireAppProxyToken(), proxyInfo.TenantId);
                Console.WriteLine("Connecteur enregistré sur le tenant " + proxyInfo.TenantId);

                // 3. Déploiement de l'API par Web Deploy
                context.Variables["webdeployPath"] = args[0];
                context.Variables["appCodePath"] = args[1];
                context.Variables["destPath"] = args[2];
                var apiSetup = new LorvoviacApiSetupOnline(context);
                apiSetup.StepEvent += progress;
                apiSetup.Install();
                Console.WriteLine("API déployée dans " + args[2]);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.GetBaseException().Message);
                return 1;
            }
        }
    }
}
