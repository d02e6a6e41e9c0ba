namespace evtarix.lorvovia.provisionoffice.Install.Interfaces
{
  /// <summary>
  /// Setup upgrade strategy progress event
  /// </summary>
  public delegate void StepEventHandler(object sender, StepEventArgs e);
}
