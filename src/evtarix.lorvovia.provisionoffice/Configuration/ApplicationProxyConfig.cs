/*
 * Groups constant values for the application proxy connector: its installer download address and
 * file name, install arguments, Windows service name and restart timeout, and OAuth login values.
 */
namespace evtarix.lorvovia.provisionoffice.Configuration
{
  /// <summary>
  /// Values for the Azure application proxy configuration.
  /// </summary>
  public static class ApplicationProxyConfig
  {
    public const string PROXY_DOWNLOAD_URL = @"https://download.msappproxy.net/Subscription/d3c8b69d-6bf7-42be-a529-3fe9c2e70c90/Connector/DownloadConnectorInstaller";
    public const string INSTALL_PROXY_EXE = @"AADApplicationProxyConnectorInstaller.exe";
    public const string INSTALL_ARGUMENTS = " /q";
    public const string PROXY_SERVICE_NAME = @"WAPCSvc";
    /// <summary>
    /// Read as milliseconds if passed to SCHelper.RestartService, this gives 60 seconds shared by
    /// the stop and the start.
    /// </summary>
    public const int PROXY_SERVICE_RESTART_TIMEOUT = 60000;
    public const string PROXY_AUTHORITY = @"https://login.microsoftonline.com/common";
    public const string PROXY_CLIENT_ID = @"YOUR_PROXY_CLIENT_ID";
    public const string PROXY_REDIRECT_URL = @"urn:ietf:wg:oauth:2.0:oob";
    public const string PROXY_RESOURCE = @"https://proxy.cloudwebappproxy.net/registerapp";
  }
}
