using evtarix.lorvovia.provisionoffice.Localization;
using System;

namespace evtarix.lorvovia.provisionoffice.Settings
{
    /// <summary>
    /// Gestion de la validation des settings
    /// </summary>
    public static class ValidatorSettings
    {
        /// <summary>
        /// Valide que l'uri de correctement formaté
        /// </summary>
        /// <param name="apiPublicEndpoint"></param>
        public static void ValidateApiPublicEndpoint(string apiPublicEndpoint)
        {
            Uri publicEndpoint;
            // The endpoint is used as a format string with "svc" in place of {0}; a stray brace
            // makes string.Format throw before validation.
            if (!Uri.TryCreate(string.Format(apiPublicEndpoint,"svc"), UriKind.Absolute, out publicEndpoint))
            {
                throw new FormatException(Errors.MalformedEndpoint);
            }
        }
    }
}
