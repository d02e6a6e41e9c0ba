using evtarix.lorvovia.provisionoffice.Install.Interfaces;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System;
using System.Linq;
using evtarix.lorvovia.provisionoffice.Install;

namespace evtarix.lorvovia.provisionoffice
{
    /// <summary>
    /// Configure l'extension Org pour le clients On Premise
    /// </summary>
    public class AzureADExtensionSetupOnPremise : AbsAzureADExtensionSetup
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AzureADExtensionSetupOnPremise(ISetupContext setupContext, ISetupLogger setupLogger = null) : base(setupContext, setupLogger)
        {
            
        }

        /// <summary>
        /// Install Azure Active Directory extension on Office 365
        /// </summary>
        public override void Install()
        {
            // With "display" set, the existing extension is only printed; an absent extension
            // prints empty values.
            if (SetupContext.Variables.ContainsKey("display"))
            {
                Console.WriteLine(string.Format( "endpoint : {0}", Organization.Extensions?.FirstOrDefault(e => e.Id == ORG_EXTENSION_NAME)?.AdditionalData["endpoint"]));
                Console.WriteLine(string.Format("schema : {0}", Organization.Extensions?.FirstOrDefault(e => e.Id == ORG_EXTENSION_NAME)?.AdditionalData["schema"]));
            }
            else
            {
                // Without "display" the endpoint key must be present, otherwise the indexer throws
                // KeyNotFoundException.
                string apiPublicEndpoint = (SetupContext.Variables["apiPublicEndpoint"]).ToString();
                SageADExtensionSetup(apiPublicEndpoint);
                
            }
            Console.WriteLine(DisplayName);
        }


    }
}
