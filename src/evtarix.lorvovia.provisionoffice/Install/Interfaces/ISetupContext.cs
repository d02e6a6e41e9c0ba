using System.Collections.Generic;

/// <summary>
/// Defines a basic setup context abstraction for a setup process.
/// </summary>
namespace evtarix.lorvovia.provisionoffice.Install.Interfaces
{
  /// <summary>
  /// Represents the setup context
  /// </summary>
  public interface ISetupContext
  {
    /// <summary>
    /// Gets or sets the variables values.
    /// </summary>
    /// <value>
    /// The variables dictionary.
    /// </value>
    IDictionary<string, object> Variables { get; set; }

    /// <summary>
    /// Gets the environment settings path to use, either DEV, PREPROD or PROD.
    /// </summary>
    /// <value>
    /// The environment settings used.
    /// </value>
    string EnvSettings { get; }

    /// <summary>
    /// Gets the authentication settings.
    /// </summary>
    /// <value>
    /// The authentication settings.
    /// </value>
    Settings.AuthenticationSettings AuthSettings { get; }

    /// <summary>
    /// Gets the public API endpoint and audience.
    /// </summary>
    /// <value>
    /// The public API endpoint and audience.
    /// </value>
    Settings.LorvoviacApiSettings ApiSettings { get; }
  }
}
