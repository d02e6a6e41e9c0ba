namespace evtarix.lorvovia.provisionoffice.Install.Interfaces
{
  /// <summary>
  /// Base definition for a logger used in the setup process
  /// </summary>
  public interface ISetupLogger
  {
    /// <summary>
    /// Logs an information message
    /// </summary>
    /// <param name="message">Text message</param>
    void LogInfo(string message);

    /// <summary>
    /// Logs an error message
    /// </summary>
    /// <param name="message">Text message</param>
    void LogError(string message);

    /// <summary>
    /// Logs a warning message
    /// </summary>
    /// <param name="message">Text message</param>
    void LogWarning(string message);
  }
}
