namespace evtarix.lorvovia.provisionoffice.Configuration
{
  /// <summary>
  /// Deploy environment values
  /// </summary>
  public enum DeployEnvironment
  {
    /// <summary>
    /// Member names must match the EnvSettings text exactly, since parsing is case sensitive.
    /// </summary>
    DEV,
    PREPROD,
    PROD
  }
}
