using evtarix.lorvovia.adalclient;
using evtarix.lorvovia.provisionoffice.Configuration;
using evtarix.lorvovia.provisionoffice.Exceptions;
using evtarix.lorvovia.provisionoffice.Install.Interfaces;
using evtarix.lorvovia.provisionoffice.Settings;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace evtarix.lorvovia.provisionoffice.Install
{
  /// <summary>
  /// Represents the base class for Azure AD extension installation
  /// </summary>
  /// <seealso cref="AbsSetup" />
  public abstract class AbsAzureADExtensionSetup : AbsSetup
  {
    #region --> Constants
    /// <summary>
    /// Open type extension name; it is both the extension id looked up on the organization and the
    /// name used when adding or updating it.
    /// </summary>
    protected const string ORG_EXTENSION_NAME = "evtarix.organization";
    #endregion

    #region --> Properties
    /// <summary>
    /// Gets or sets the access token used to retrieve the data from the Microsoft Graph API Service.
    /// </summary>
    /// <value>
    /// The access token.
    /// </value>
    public string AccessToken { private get; set; }

    /// <summary>
    /// Gets or sets the Microsoft Graph API service client instance.
    /// </summary>
    /// <value>
    /// The Microsoft Graph API service client instance.
    /// </value>
    public Services.GraphAPIServiceClient GraphAPIServiceClient { get; set; }

    /// <summary>
    /// Gets or sets the organization resource.
    /// </summary>
    /// <value>
    /// The organization resource.
    /// </value>
    public Organization Organization { get; set; }

    /// <summary>
    /// Gets or sets the display name of the organization. Its equal to the verified domain.
    /// </summary>
    /// <value>
    /// The display name of the organization.
    /// </value>
    public string DisplayName { get; set; }

    /// <summary>
    /// The Microsoft Graph API service endpoint name.
    /// </summary>
    /// <value>
    /// The name of the endpoint.
    /// </value>
    public string EndpointName { get; set; }

    /// <summary>
    /// Represents the organization extension instance.
    /// </summary>
    /// <value>
    /// The organization extension instance.
    /// </value>
    public Extension Extension { get; set; }
    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="AbsAzureADExtensionSetup"/> class.
    /// </summary>
    /// <param name="setupContext">The setup context.</param>
    /// <param name="setupLogger">The setup logger.</param>
    public AbsAzureADExtensionSetup(ISetupContext setupContext, ISetupLogger setupLogger = null) : base(setupContext, setupLogger)
    {
      OnStepEvent(new Interfaces.StepEventArgs { 
        StepMessage = "Authentification à Microsoft Graph API..."
      });

      #region --> Retrieve the access token context (if any exist)
      // A token already stored in the context under "msGraphToken" is reused, so no sign-in prompt
      // is shown; otherwise a fresh one is fetched.
      if (!setupContext.Variables.ContainsKey("msGraphToken"))
      {
        var authSettings = setupContext.AuthSettings;
        // Runs the async sign-in on a pool thread and blocks on Result, because a constructor
        // cannot await; failures surface wrapped in an AggregateException.
        AccessToken = Task.Run(async () =>
        {
          return await GetFreshMsGraphAccessTokenAsync(authSettings);

        }).Result;
      }
      else
        AccessToken = setupContext.Variables["msGraphToken"].ToString();
      #endregion

      #region --> Configure the HTTP client
      GraphAPIServiceClient = new Services.GraphAPIServiceClient(AccessToken);
      // The organization is read once here; later steps work from this snapshot, not from a fresh
      // read.
      Organization = GraphAPIServiceClient.GetOrganization();
      #endregion

      #region --> Retrieve the organization display name (it corresponds to the primary verified domain)
      DisplayName = GetOrganizationDomain(Organization);
      // The endpoint name is the initial domain without its suffix, e.g. "contoso.onmicrosoft.com"
      // gives "contoso".
      EndpointName = DisplayName.Replace(".onmicrosoft.com", "");
      #endregion

      #region --> Add the tenant info to the setup context
      // Later steps can read the tenant from the context variables under "tenant".
      setupContext.Variables["tenant"] = DisplayName;
      #endregion

      #region --> Retrieve the current organization extension
      // Extensions may be null on the organization; Extension then stays null and
      // SageADExtensionSetup adds the extension instead of updating it.
      Extension = Organization.Extensions?.FirstOrDefault(e => e.Id == ORG_EXTENSION_NAME);
      #endregion
    }

    #region --> Tools private methods
    /// <summary>
    /// Gets a fresh access token.
    /// </summary>
    /// <param name="authSettings">The authentication settings.</param>
    /// <returns>
    /// The value for the access token.
    /// </returns>
    private async Task<string> GetFreshMsGraphAccessTokenAsync(AuthenticationSettings authSettings)
    {
      var tokenCache = AdalTokenCacheFactory.CreateDefaultTokenCache();
      // Clearing the cache makes the next token request ignore any earlier signed-in account.
      if (authSettings.ClearTokenCache)
      {
        tokenCache.Clear();
      }
      var authServiceClient = new Services.AuthenticationServiceClient(null, tokenCache);
      return await authServiceClient.GetAccessTokenAsync(authSettings.ClientId, authSettings.AuthResource, authSettings.AppRedirectURI);
    }
    #endregion

    #region --> Protected methods
    /// <summary>
    /// Base method used to retrive the organization verfifed domain instance.
    /// </summary>
    /// <param name="organization">The organization resource.</param>
    /// <returns>The organization verified domain instance.</returns>
    /// <exception cref="AADOrganizationDomainNotFoundException"></exception>
    protected virtual string GetOrganizationDomain(Organization organization)
    {
      // SingleOrDefault throws if more than one domain is marked initial; none found raises
      // AADOrganizationDomainNotFoundException.
      var verifiedDomain = organization.VerifiedDomains.SingleOrDefault(p => p.IsInitial == true);
      if (verifiedDomain == null)
      {
        throw new AADOrganizationDomainNotFoundException();
      }
      return verifiedDomain.Name;
    }

    /// <summary>
    /// Execute the operation used to configure the open type extension in the Azure AD instane.
    /// </summary>
    /// <param name="apiPublicEndpoint">API publish endpoint</param>
    protected void SageADExtensionSetup(string apiPublicEndpoint)
    {
      OnStepEvent(new Interfaces.StepEventArgs
      {
        StepMessage = "Vérification de la validité du point de terminaison..."
      });
      // Validation comes before any Graph call so an invalid endpoint leaves the directory
      // unchanged.
      ValidatorSettings.ValidateApiPublicEndpoint(apiPublicEndpoint);

      // Build the extension metadata
      var metadata = new OpenTypeExtension
      {
        ExtensionName = ORG_EXTENSION_NAME,
        AdditionalData = new System.Collections.Generic.Dictionary<string, object>()
        {
          { "endpoint", String.Format(apiPublicEndpoint, EndpointName).ToLower() },
          { "schema", "sage-200-fr-accounts" }
        }
      };
      OnStepEvent(new Interfaces.StepEventArgs
      {
        StepMessage = "Enregistrement de l'extension Azure Active Directory..."
      });

      // Whether to add or update depends on the extension read in the constructor, so a call made
      // twice on one instance adds again.
      if (Extension == null)
      {
        Task.Run(async () => {
          await GraphAPIServiceClient.AddOrganizationExtensionAsync(Organization.Id, metadata);
        }).Wait();
      }
      else
      {
        Task.Run(async () => {
          await GraphAPIServiceClient.UpdateOrganizationExtensionAsync(Organization.Id, ORG_EXTENSION_NAME, metadata);
        }).Wait();
      }
    }
    #endregion
  }
}
