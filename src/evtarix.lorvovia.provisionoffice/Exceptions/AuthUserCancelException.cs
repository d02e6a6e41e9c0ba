using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;
using evtarix.lorvovia.provisionoffice.Localization;

namespace evtarix.lorvovia.provisionoffice.Exceptions
{
  /// <summary>
  /// Exception used to throw an AdalServiceException when a user cancel a consent action during the installation process.
  /// </summary>
  [Serializable]
  public class AuthUserCancelException : ApplicationException
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="AuthUserCancelException" /> class.
    /// </summary>
    /// <param name="innerException">The inner AdalServiceException that will provide an access to the original calls stack.</param>
    public AuthUserCancelException(AdalServiceException innerException) : base(Errors.AuthUserCancelException, innerException) { }
  }
}
