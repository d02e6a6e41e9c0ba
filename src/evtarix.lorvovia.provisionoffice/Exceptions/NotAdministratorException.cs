using System;
using evtarix.lorvovia.provisionoffice.Localization;

namespace evtarix.lorvovia.provisionoffice.Exceptions
{
  /// <summary>
  /// Exception used to throw when the user doesn't have the administrator rights
  /// </summary>
  [Serializable]
  public class NotAdministratorException : ApplicationException
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="NotAdministratorException" /> class.
    /// </summary>
    public NotAdministratorException() : base(Errors.NotAdministratorException) { }
  }
}
