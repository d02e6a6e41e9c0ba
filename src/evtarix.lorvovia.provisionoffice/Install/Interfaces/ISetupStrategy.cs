namespace evtarix.lorvovia.provisionoffice.Install.Interfaces
{
  /// <summary>
  /// Defines a basic setup strategy contract for a setup process.
  /// </summary>
  public interface ISetupStrategy
  {
    /// <summary>
    /// Occurs when a setup step is performed.
    /// </summary>
    event StepEventHandler StepEvent;

    /// <summary>
    /// Gets the setup context.
    /// </summary>
    /// <value>
    /// The setup context.
    /// </value>
    ISetupContext SetupContext { get; }

    /// <summary>
    /// Gets or sets the logger.
    /// </summary>
    /// <value>
    /// The logger.
    /// </value>
    ISetupLogger SetupLogger { get; set; }

    /// <summary>
    /// Installs this instance.
    /// </summary>
    void Install();
  }
}
