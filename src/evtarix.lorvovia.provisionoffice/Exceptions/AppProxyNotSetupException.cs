/*
 * Exception raised with the localized AppProxyNotSetupException message and no inner exception or
 * extra data.
 */
using System;
using evtarix.lorvovia.provisionoffice.Localization;

namespace evtarix.lorvovia.provisionoffice.Exceptions
{
  [Serializable]
  public class AppProxyNotSetupException : ApplicationException
  {
    public AppProxyNotSetupException() : base(Errors.AppProxyNotSetupException) { }
  }
}
