/*
 * Holds the sign-in values: AcquireGraphAPITokens reads ClientId and AppRedirectURI, and uses
 * AuthResource and AuthResourceOld to get its two tokens.
 */
namespace evtarix.lorvovia.provisionoffice.Settings
{
    public class AuthenticationSettings
    {
        public string AuthURI { get; set; }

        public string AuthResource { get; set; }

        public string AuthResourceOld { get; set; }

        public string AppRedirectURI { get; set; }

        public string ClientId { get; set; }

        public bool ClearTokenCache { get; set; }
    }
}
