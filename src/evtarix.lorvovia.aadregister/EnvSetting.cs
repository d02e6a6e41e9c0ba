/*
 * Holds per-environment settings: the sign-in client id and redirect URL, plus the resource app id
 * whose permissions a new application requests.
 */
using System.Collections.Generic;

namespace evtarix.lorvovia.aadregister
{
    public class EnvSetting
    {
        public string ClientId { get; set; }

        public string AppRedirectURL { get; set; }

        public string ServicePrincipalId { get; set; }

        public IEnumerable<string> ReplyURLs { get; set; }
    }
}
