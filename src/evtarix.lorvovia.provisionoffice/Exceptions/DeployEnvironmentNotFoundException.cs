using System;
using evtarix.lorvovia.provisionoffice.Localization;

namespace evtarix.lorvovia.provisionoffice.Exceptions
{
  /// <summary>
  /// Represents the exception that is thrown when a deploy environment can not be found.
  /// </summary>
  [Serializable]
  public class DeployEnvironmentNotFoundException : ApplicationException
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="DeployEnvironmentNotFoundException" /> class.
    /// </summary>
    public DeployEnvironmentNotFoundException() : base(Errors.DeployEnvironmentNotFoundException) { }
  }
}
