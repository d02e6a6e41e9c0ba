/*
 * Writes the API public endpoint into the organization extension for online tenants, taking the
 * value from the shared setup variables, which ApplicationProxySetup.ConfigureProxy fills in, so
 * that step has to run first.
 */
using evtarix.lorvovia.provisionoffice.Install.Interfaces;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using evtarix.lorvovia.provisionoffice.Install;
using evtarix.lorvovia.provisionoffice.Exceptions;
using evtarix.lorvovia.commonsetup.Security;
using System.Management.Automation;
using evtarix.lorvovia.provisionoffice.Services;
using Microsoft.Graph;
using System.Net.Http.Headers;
using System.Net.Http;

namespace evtarix.lorvovia.provisionoffice
{
    /// <summary>
    /// Configure l'extension Org pour le clients Online Office 365
    /// </summary>
    public class AzureADExtensionSetupOnline : AbsAzureADExtensionSetup
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AzureADExtensionSetupOnline(ISetupContext setupContext, ISetupLogger setupLogger = null):base(setupContext, setupLogger)
        {

        }

        public override void Install()
        {
            // When the key is missing, the proxy configuration has not run, so the install stops
            // with AppProxyNotSetupException before any extension call.
            if (!SetupContext.Variables.ContainsKey("apiPublicEndpoint"))
            {
                throw new AppProxyNotSetupException();
            }
            string apiPublicEndpoint = (SetupContext.Variables["apiPublicEndpoint"]).ToString();
            SageADExtensionSetup(apiPublicEndpoint);
        }
    }
}
