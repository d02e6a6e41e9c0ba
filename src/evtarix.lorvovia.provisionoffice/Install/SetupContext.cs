using evtarix.lorvovia.provisionoffice.Configuration;
using evtarix.lorvovia.provisionoffice.Install.Interfaces;
using evtarix.lorvovia.provisionoffice.Settings;
using System.Collections.Generic;

/// <summary>
/// This class represents the setup context for the Housing factory.
/// </summary>
namespace evtarix.lorvovia.provisionoffice.Install
{
  // Single responsability : responsible for storing the process context variables
  /// <summary>
  /// Represents the setup context
  /// </summary>
  /// <seealso cref="ISetupContext" />
  public class SetupContext : ISetupContext
  {
    /// <summary>
    /// Gets or sets the variables values.
    /// </summary>
    /// <value>
    /// The variables dictionary.
    /// </value>
    public IDictionary<string, object> Variables { get; set; }

    /// <summary>
    /// Gets the environment settings path to use, either DEV, PREPROD or PROD.
    /// </summary>
    /// <value>
    /// The environment settings used.
    /// </value>
    public string EnvSettings { get; private set; }

    /// <summary>
    /// Gets the authentication settings.
    /// </summary>
    /// <value>
    /// The authentication settings.
    /// </value>
    public AuthenticationSettings AuthSettings { get; private set; }

    /// <summary>
    /// Gets the public API endpoint and audience.
    /// </summary>
    /// <value>
    /// The public API endpoint and audience.
    /// </value>
    public LorvoviacApiSettings ApiSettings { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="SetupContext"/> class.
    /// </summary>
    public SetupContext()
    {
      // Variables starts empty with either constructor; the parameterless one leaves the
      // environment and settings null.
      Variables = new Dictionary<string, object>();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SetupContext"/> class.
    /// </summary>
    /// <param name="envSettings">The environment settings.</param>
    public SetupContext(string envSettings) : this()
    {
      EnvSettings = envSettings;
      // An unknown environment name throws DeployEnvironmentNotFoundException here, so an instance
      // never holds invalid settings.
      AuthSettings = ConfigurationFactory.GetAuthSettings(EnvSettings);
      ApiSettings = ConfigurationFactory.GetApiSettings(EnvSettings);
    }
  }
}
