/*
 * Turns a deploy-environment name into fixed authentication or API settings for that stage. Each
 * method parses the string into DeployEnvironment, then switches on it and builds a new settings
 * object on every call, so a caller can change the result without affecting later calls.
 * SetupContext passes the same string to both methods, so a name must work for both.
 */
using System;
using evtarix.lorvovia.provisionoffice.Exceptions;
using evtarix.lorvovia.provisionoffice.Localization;
using evtarix.lorvovia.provisionoffice.Settings;

namespace evtarix.lorvovia.provisionoffice.Configuration
{
  /// <summary>
  /// Provides a mecanism to create authentication settings and API settings objects
  /// </summary>
  public class ConfigurationFactory
  {
    /// <summary>
    /// Gets the authentication settings.
    /// </summary>
    /// <param name="environment">The environment.</param>
    /// <returns>The authentication settings instance</returns>
    /// <exception cref="DeployEnvironmentNotFoundException">The deploy environment must be found</exception>
    /// <exception cref="NotSupportedException">The deploy environment must be supported</exception>
    public static AuthenticationSettings GetAuthSettings(string environment)
    {
      #region --> Control the environment settings
      DeployEnvironment env;
      // Parsing is case-sensitive and also accepts numbers: "PROD" and "2" both give PROD, while
      // "prod", an empty string or null end here.
      if (!Enum.TryParse<DeployEnvironment>(environment, out env))
      {
        throw new DeployEnvironmentNotFoundException();
      }
      #endregion

      // Every branch shares the same authority and both Graph resources; only the redirect URI and
      // client id change per stage.
      switch (env)
      {
      // DEV uses the out-of-band redirect URI meant for native clients, while the other stages
      // redirect to a web page.
      case DeployEnvironment.DEV:
        return new AuthenticationSettings()
        {
          AuthURI = @"https://login.microsoftonline.com/common/",
          AuthResource = @"https://graph.microsoft.com",
          AuthResourceOld = @"https://graph.windows.net",
          AppRedirectURI = @"urn:ietf:wg:oauth:2.0:oob",
          ClientId = "YOUR_DEV_CLIENT_ID"
        };
      case DeployEnvironment.PREPROD:
        return new AuthenticationSettings()
        {
          AuthURI = @"https://login.microsoftonline.com/common/",
          AuthResource = @"https://graph.microsoft.com",
          AuthResourceOld = @"https://graph.windows.net",
          AppRedirectURI = @"https://provisioning-preprod.example/provision",
          ClientId = "YOUR_PREPROD_CLIENT_ID"
        };

      case DeployEnvironment.PROD:
        return new AuthenticationSettings()
        {
          AuthURI = @"https://login.microsoftonline.com/common/",
          AuthResource = @"https://graph.microsoft.com",
          AuthResourceOld = @"https://graph.windows.net",
          AppRedirectURI = @"https://provisioning.example/provision",
          ClientId = "YOUR_PROD_CLIENT_ID"
        };

      // Reached by numeric strings outside the defined values, such as "5", which TryParse still
      // accepts.
      default:
        throw new NotSupportedException(Errors.NotSupportedDeployEnvironment);
      }
    }

    /// <summary>
    /// Gets the API settings.
    /// </summary>
    /// <param name="environment">The environment.</param>
    /// <returns>The API settings instance</returns>
    /// <exception cref="DeployEnvironmentNotFoundException">The deploy environment must be found</exception>
    /// <exception cref="NotSupportedException">The deploy environment must be supported</exception>
    public static LorvoviacApiSettings GetApiSettings(string environment)
    {
      #region --> Control the environment settings
      DeployEnvironment env;
      // Same parse rules as GetAuthSettings, so the two methods accept and reject the same names.
      if (!Enum.TryParse<DeployEnvironment>(environment, out env))
      {
        throw new DeployEnvironmentNotFoundException();
      }
      #endregion

      // DEV and PREPROD return identical values; only PROD changes the audience, and all three use
      // the same local InternalUrl.
      switch (env)
      {
      case DeployEnvironment.DEV:
        return new LorvoviacApiSettings()
        {
          Audience = "https://tenant-test.example/YOUR_TEST_API_APP_ID",
          InternalUrl = "http://localhost/LorvoviacAPI/",
        };
      case DeployEnvironment.PREPROD:
        return new LorvoviacApiSettings()
        {
          Audience = "https://tenant-test.example/YOUR_TEST_API_APP_ID",
          InternalUrl = "http://localhost/LorvoviacAPI/",
        };

      case DeployEnvironment.PROD:
        return new LorvoviacApiSettings()
        {
          Audience = "https://tenant-live.example/YOUR_LIVE_API_APP_ID",
          InternalUrl = "http://localhost/LorvoviacAPI/"
        };

      default:
        // As in GetAuthSettings, numbers outside the enum's defined values end up here.
        throw new NotSupportedException(Errors.NotSupportedDeployEnvironment);
      }
    }
  }
}
