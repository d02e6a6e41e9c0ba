using evtarix.lorvovia.commonsetup;
using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace evtarix.lorvovia.provisionoffice.Install
{
  /// <summary>
  /// Helper for system.serviceprocess.serviceController class and other
  /// functions dealing with service process
  /// </summary>
  public static class SCHelper
  {
    /// <summary>
    /// Restarts a Windows service.<br />
    /// The <paramref name="timeout"/> is shared between stopping and starting.
    /// </summary>
    /// <param name="serviceName">Name of the windows service as it appears in the services panel</param>
    /// <param name="timeout">Timeout in milliseconds (default 120000)</param>
    public static void RestartService(string serviceName, double timeout = 120000)
    {
      //Initialize service with specified service name
      using ServiceController service = new ServiceController(serviceName);

      // One timeout is shared by stop and start: with 120000 ms, a stop taking 30000 ms leaves
      // 90000 ms to start.
      int tickCount = Environment.TickCount;

      //If service is running stop it and wait till it is stopped
      if (service.Status == ServiceControllerStatus.Running)
      {
        service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(timeout));
      }

      // TickCount is a wrapping int, but the difference stays correct across one wrap.
      int elapsed = Environment.TickCount - tickCount;
      //Restart the service
      service.Start();
      service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(timeout - elapsed));
    }

    /// <summary>
    /// Checks for the presence of a windows service in the host
    /// </summary>
    /// <param name="serviceName">The windows service name as it appears in the services panel</param>
    public static bool CheckExistingService(string serviceName)
    {
      //Initialize service with specified service name
      using ServiceController service = new ServiceController(serviceName);
      try
      {
        // Reading ServiceName queries the service control manager and throws
        // InvalidOperationException when no such service exists.
        return service.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase);
      }
      catch (InvalidOperationException)
      {
        return false;
      }
    }

    /// <summary>
    /// Activates a windows service
    /// </summary>
    /// <param name="serviceName"></param>
    public static void ActivateService(string serviceName)
    {
      PSScriptExecutor scriptExecutor = new PSScriptExecutor();

      // Enabling the service is done through a script, not through ServiceController.
      scriptExecutor.ExecutePS("ActivateService.ps1", new Dictionary<string, object>()
      {
         { "serviceName", serviceName }
      });
    }

    /// <summary>
    /// Deactivate a windows service
    /// </summary>
    /// <param name="serviceName">The service name.</param>
    public static void DeactivateAndStopService(string serviceName)
    {
      PSScriptExecutor scriptExecutor = new PSScriptExecutor();

      scriptExecutor.ExecutePS("DeactivateService.ps1", new Dictionary<string, object>()
      {
         { "serviceName", serviceName }
      });
    }
  }
}
