using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.IdentityModel.Clients.ActiveDirectory.Extensibility;
using System;
using System.Threading.Tasks;

namespace evtarix.lorvovia.adalclient
{
    /// <summary>
    /// Client d'authentification Azure AD (ADAL) pour les programmes console
    /// </summary>
    public class ADALClient
    {
        /// <summary>
        /// Autorité de connexion, complétée par le tenant ou par "common"
        /// </summary>
        private const string AUTHORITY_URI = "https://login.microsoftonline.com/";

        private AuthenticationContext _authContext;

        /// <summary>
        /// Initialise le client sur le tenant donné (ou "common") et le cache de jetons donné
        /// (ou le cache partagé du processus).
        /// </summary>
        /// <param name="tenantId">Identifiant du tenant Azure AD</param>
        /// <param name="tokenCache">Cache des jetons</param>
        public ADALClient(string tenantId = null, TokenCache tokenCache = null)
        {
            _authContext = new AuthenticationContext(AUTHORITY_URI + (tenantId ?? "common"), tokenCache ?? TokenCache.DefaultShared);
        }

        /// <summary>
        /// Retourne le résultat de l'authentification: depuis le cache quand c'est possible,
        /// sinon par une connexion interactive dans la console.
        /// </summary>
        public Task<AuthenticationResult> GetAuthenticationResultAsync(string clientId, string resource, string redirectUrl)
        {
            return _authContext.AcquireTokenAsync(resource, clientId, new Uri(redirectUrl),
                new PlatformParameters(PromptBehavior.Auto, new ConsoleWebUi()));
        }
    }

    /// <summary>
    /// Connexion interactive en console: l'adresse de connexion est écrite sur la sortie d'erreur,
    /// l'adresse atteinte par le navigateur est lue sur l'entrée standard.
    /// </summary>
    internal class ConsoleWebUi : ICustomWebUi
    {
        public Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri)
        {
            Console.Error.WriteLine("Ouvrez l'adresse suivante dans un navigateur pour vous connecter :");
            Console.Error.WriteLine(authorizationUri.AbsoluteUri);
            Console.Error.WriteLine("Puis collez ici l'adresse affichée par le navigateur à la fin de la connexion (vide pour annuler) :");

            var answer = Console.In.ReadLine();
            if (string.IsNullOrWhiteSpace(answer))
            {
                throw new AdalServiceException(AdalError.AuthenticationCanceled, "La connexion a été annulée.");
            }
            return Task.FromResult(new Uri(answer.Trim()));
        }
    }
}
