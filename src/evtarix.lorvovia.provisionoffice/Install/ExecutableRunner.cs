using System.Diagnostics;

namespace evtarix.lorvovia.provisionoffice.Install
{
  /// <summary>
  /// Helper for executable file execution (.exe)
  /// </summary>
  public static class ExecutableRunner
  {
    /// <summary>
    /// Runs a .exe file by running it with a given arguments.
    /// </summary>
    /// <param name="fileName">Path to the .exe file to execute</param>
    /// <param name="arguments">Paramaters passed to the .exe file</param>
    public static int Perform(string fileName, string arguments)
    {
      using (Process proc = new Process())
      {
        proc.StartInfo.FileName = fileName;
        proc.StartInfo.Arguments = arguments;
        proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

        #region --> Decline UAC privilege elevation to the .exe process
        // With UseShellExecute off the process starts directly, with no elevation prompt, and
        // inherits the caller's rights.
        proc.StartInfo.UseShellExecute = false;
        #endregion

        proc.Start();
        // Blocks with no time limit until the process ends; the exit code is returned to the
        // caller to interpret.
        proc.WaitForExit();

        return proc.ExitCode;
      }      
    }
  }
}
