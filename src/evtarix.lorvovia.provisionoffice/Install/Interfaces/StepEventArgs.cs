using System;

namespace evtarix.lorvovia.provisionoffice.Install.Interfaces
{
  /// <summary>
  /// Setup upgrade strategy progress event arguments
  /// </summary>
  public class StepEventArgs : EventArgs
  {
    /// <summary>
    /// Gets or sets the step message.
    /// </summary>
    /// <value>
    /// The step message.
    /// </value>
    public string StepMessage { get; set; }

    /// <summary>
    /// Gets or set the step progress.
    /// </summary>
    /// <value>
    /// The step progress.
    /// </value>
    public int StepProgress { get; set; }
  }
}
