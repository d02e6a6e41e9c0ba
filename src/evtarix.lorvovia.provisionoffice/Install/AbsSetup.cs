using evtarix.lorvovia.provisionoffice.Install.Interfaces;
using System.Runtime.CompilerServices;

/// <summary>
/// Provides an abstraction for the creation of setup strategies.
/// </summary>
namespace evtarix.lorvovia.provisionoffice.Install
{
  /// <summary>
  /// This class implements basic setup strategy behavior
  /// </summary>
  public abstract class AbsSetup : ISetupStrategy
  {
    /// <summary>
    /// Occurs when a setup step is performed.
    /// </summary>
    public event StepEventHandler StepEvent;

    /// <summary>
    /// Gets the setup instance context.
    /// </summary>
    /// <value>
    /// The setup context.
    /// </value>
    public ISetupContext SetupContext { get; private set; }

    /// <summary>
    /// Gets or sets the logger.
    /// </summary>
    /// <value>
    /// The logger.
    /// </value>
    public ISetupLogger SetupLogger { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="AbsSetup"/> class.
    /// </summary>
    /// <param name="setupContext">The setup context.</param>
    /// <param name="logger">The logger.</param>
    public AbsSetup(ISetupContext setupContext, ISetupLogger logger = null)
    {
      SetupContext = setupContext;
      SetupLogger = logger;
    }

    /// <summary>
    /// Called when a setup progress step is performed.
    /// </summary>
    /// <param name="e">The <see cref="StepEventArgs"/> instance containing the event data.</param>
    protected virtual void OnStepEvent(StepEventArgs e)
    {
      #region --> Firing the event
      // Subscribers are notified before the message is logged.
      StepEvent?.Invoke(this, e);
      #endregion

      #region --> Logging the progress
      // Logging is optional; blank step messages are raised as events but never logged.
      if(SetupLogger != null && !string.IsNullOrWhiteSpace(e.StepMessage))
        SetupLogger.LogInfo(e.StepMessage);
      #endregion
    }

    /// <summary>
    /// Executes the necessary steps in order to install the targeted object (e.g the API...).
    /// </summary>
    public abstract void Install();
  }
}
