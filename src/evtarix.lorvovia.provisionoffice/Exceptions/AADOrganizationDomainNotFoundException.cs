using System;
using evtarix.lorvovia.provisionoffice.Localization;

namespace evtarix.lorvovia.provisionoffice.Exceptions
{
  /// <summary>
  /// Exception used to throw the error if the organization domain could not be found in the user account
  /// </summary>
  [Serializable]
  public class AADOrganizationDomainNotFoundException : ApplicationException
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="AADOrganizationDomainNotFoundException" /> class.
    /// </summary>
    public AADOrganizationDomainNotFoundException() : base(Errors.AADOrganizationDomainNotFoundException) { }
  }
}
