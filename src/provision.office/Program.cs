using evtarix.lorvovia.adalclient;
using evtarix.lorvovia.provisionoffice;
using evtarix.lorvovia.provisionoffice.Install;
using evtarix.lorvovia.provisionoffice.Configuration;
using CommandLine;
using System;
using System.Configuration;

namespace provision.office
{
    internal class Program
    {
        #region Constantes

        /// <summary>
        /// Every path out of Main calls Environment.Exit with one of these two codes.
        /// </summary>
        private const int ERROR_RETURN_CODE = -1;
        private const int SUCCESS_RETURN_CODE = 0;

        #endregion


        [STAThread]
        private static void Main(string[] args)
        {
            // The exits inside the try end the process directly and are not caught below.
            try
            {
                // Process command line parameters
                var parser = new Parser((s) =>
                {
                    s.CaseSensitive = true;
                    s.HelpWriter = Console.Out;
                    s.IgnoreUnknownArguments = false;
                    s.ParsingCulture = System.Globalization.CultureInfo.CurrentCulture;
                });

                Options options = new Options();
                if (parser.ParseArguments<Options>(args).WithParsed(o => options = o).Tag != ParserResultType.Parsed)
                {
                    Console.Error.WriteLine(Localization.Errors.ParseCommandLineArgumentsFailed);
                    Environment.Exit(ERROR_RETURN_CODE);
                }

                // Vérification de la variable Environment définie dans le fichier app.config
                string deployEnv = ConfigurationManager.AppSettings["Environment"];
                // A missing Environment setting defaults to Production. An empty value is kept as
                // is.
                if (deployEnv == null)
                {
                    deployEnv = DeployEnvironment.PROD.ToString();
                }


                // Initialisation du contexte
                var context = new SetupContext(deployEnv);

                // The cache is stored in the context before any clearing, so the setup classes
                // receive the same instance that Clear empties.
                var cache = AdalTokenCacheFactory.CreateDefaultTokenCache();
                context.Variables["tokenCache"] = cache;

                // Forcer le nettoyage du cache des tokens relatifs à l'authentification OAuth
                // destiné à l'API
                if (options.ClearOAuthCache)
                {
                    context.AuthSettings.ClearTokenCache = true;
                    cache.Clear();
                }

                // Permet de vérifier que l'application Azure AD App Proxy
                // est déjà installée
                if (options.CheckAppProxy)
                {
                    // Prints the result of the existence check and exits before any install step,
                    // so checkAppProxy overrides all other options.
                    Console.WriteLine(new ApplicationProxySetup(context, null).IsExistAzureAppProxyApp());

                    Environment.Exit(SUCCESS_RETURN_CODE);
                }


                // Etape 1 :
                // Création de l'application AAD App Proxy sur le tenant AAD
                if (!string.IsNullOrWhiteSpace(options.ApiPublicEndpoint))
                {
                    // replaceAppProxy only has an effect together with apiPublicEndpoint.
                    if (options.ReplaceAppProxy)
                    {
                        context.Variables["replaceAppProxy"] = true;
                    }

                    // Step 1 runs before Step 2 stores apiPublicEndpoint, so creating the App
                    // Proxy application does not depend on that variable.
                    new ApplicationProxySetup(context, null).Install();
                }


                // Etape 2 :
                // Ce traitement est à utiliser quand l'environnement est en local
                if (!string.IsNullOrWhiteSpace(options.ApiPublicEndpoint))
                {
                    context.Variables["apiPublicEndpoint"] = options.ApiPublicEndpoint;

                    new AzureADExtensionSetupOnPremise(context, null).Install();

                    // Exiting here means display is ignored whenever an endpoint is given.
                    Environment.Exit(SUCCESS_RETURN_CODE);
                }


                // Etape 3 :
                // Affiche les données relatives à l'environnement paramétrables dans AAD
                if (options.Display)
                {
                    context.Variables["display"] = options.Display;

                    new AzureADExtensionSetupOnPremise(context, null).Install();

                    Environment.Exit(SUCCESS_RETURN_CODE);
                }
            }
            catch (Exception ex)
            {
                // GetBaseException shows the innermost exception's message rather than that of a
                // wrapper.
                Console.Error.WriteLine(ex.GetBaseException().Message);

                Environment.Exit(ERROR_RETURN_CODE);
            }

            // This is reached only when no action was selected, for example clearOAuthCache alone,
            // and it reports failure.
            Environment.Exit(ERROR_RETURN_CODE);
        }
    }
}
