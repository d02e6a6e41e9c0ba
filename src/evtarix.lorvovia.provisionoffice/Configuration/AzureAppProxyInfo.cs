namespace evtarix.lorvovia.provisionoffice.Configuration
{
  /// <summary>
  /// Represents the Azure Application Proxy endpoint that will be registered with the
  /// organization extension.
  /// </summary>
  public class AzureAppProxyInfo
  {
    /// <summary>
    /// Gets or sets a value indicating whether the application proxy is already registered with the directory.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is exist; otherwise, <c>false</c>.
    /// </value>
    public bool IsExist { get; set; }

    /// <summary>
    /// Gets or sets the external URL accessible from the outside world.
    /// </summary>
    /// <value>
    /// The external URL.
    /// </value>
    public string ExternalUrl { get; set; }

    /// <summary>
    /// Gets or sets the Azure AD application identifier.
    /// </summary>
    /// <value>
    /// The Azure AD application identifier.
    /// </value>
    public string AADAppProxyId { get; set; }
  }
}
