using System;
using evtarix.lorvovia.provisionoffice.Localization;

namespace evtarix.lorvovia.provisionoffice.Exceptions
{
  /// <summary>
  /// Exception used to throw if the OS version is not supported, ie: less than Windows Server 2012r2.
  /// </summary>
  [Serializable]
  public class UnsupportedOSVersionException : ApplicationException
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="UnsupportedOSVersionException" /> class.
    /// </summary>
    public UnsupportedOSVersionException() : base(Errors.UnsupportedOSVersionException) { }
  }
}
