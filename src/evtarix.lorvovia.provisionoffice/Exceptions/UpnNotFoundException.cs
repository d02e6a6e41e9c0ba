using System;
using evtarix.lorvovia.provisionoffice.Localization;

namespace evtarix.lorvovia.provisionoffice.Exceptions
{
  /// <summary>
  /// Exception used in case the the UPN was not present when the client application has been authenticated to promote
  /// the use a work account.
  /// </summary>
  [Serializable]
  public class UpnNotFoundException : ApplicationException
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="UpnNotFoundException" /> class.
    /// </summary>
    public UpnNotFoundException() : base(Errors.UpnNotFoundException) { }
  }
}
