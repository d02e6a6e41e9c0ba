using System;
using evtarix.lorvovia.provisionoffice.Localization;

namespace evtarix.lorvovia.provisionoffice.Exceptions
{
  /// <summary>
  /// Exception used to throw when an API configuration parameter has not been set.
  /// </summary>
  [Serializable]
  public class ConfigurationMissingException : ApplicationException
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ConfigurationMissingException"/> class.
    /// </summary>
    /// <param name="parameterName">The name of the missing configuration parameter.</param>
    public ConfigurationMissingException(string parameterName) : base(string.Format(Errors.ConfigurationMissingException, parameterName)) { }
  }
}
