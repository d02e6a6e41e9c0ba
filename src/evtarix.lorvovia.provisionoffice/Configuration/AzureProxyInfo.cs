namespace evtarix.lorvovia.provisionoffice.Configuration
{
  /// <summary>
  /// Class that represents the status of the Azure AD registration identifier for application proxy.
  /// </summary>
  public class AzureProxyInfo
  {
    /// <summary>
    /// Gets or sets the Azure product group identifier.
    /// </summary>
    /// <value>
    /// The Azure product group identifier.
    /// </value>
    public string ProductGroupId { get; set; }

    /// <summary>
    /// Gets or sets the Azure tenant identifier.
    /// </summary>
    /// <value>
    /// The Azure tenant identifier.
    /// </value>
    public string TenantId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this instance is configured.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is configured; otherwise, <c>false</c>.
    /// </value>
    public bool IsConfigured { get; set; }
  }
}
