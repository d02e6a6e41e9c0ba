using System.Collections.Generic;
using evtarix.lorvovia.commonsetup;
using evtarix.lorvovia.provisionoffice.Install.Interfaces;

namespace evtarix.lorvovia.provisionoffice.Install
{
  /// <summary>
  /// Represents the installation service for the API
  /// </summary>
  public class LorvoviacApiSetupOnline : AbsSetup
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="LorvoviacApiSetupOnline"/> class.
    /// </summary>
    /// <param name="setupContext">The setup context.</param>
    /// <param name="logger">The logger.</param>
    public LorvoviacApiSetupOnline(ISetupContext setupContext, ISetupLogger logger = null) : base(setupContext, logger) { }

    /// <summary>
    /// Installs this instance.
    /// </summary>
    public override void Install()
    {
      // The three paths must already be in the context variables; a missing key throws
      // KeyNotFoundException before any script runs.
      var webDeployPath = SetupContext.Variables["webdeployPath"].ToString();
      var appCodePath = SetupContext.Variables["appCodePath"].ToString();
      var destPath = SetupContext.Variables["destPath"].ToString();

      var scriptExecutor = new PSScriptExecutor();
      // The dictionary keys are the parameter names handed to the WebDeployApi.ps1 script.
      scriptExecutor.ExecutePS("WebDeployApi.ps1", new Dictionary<string, object>()
      {
        { "webdeployPath", webDeployPath },
        { "appCodePath", appCodePath },
        { "destPath", destPath }
      });
    }
  }
}
