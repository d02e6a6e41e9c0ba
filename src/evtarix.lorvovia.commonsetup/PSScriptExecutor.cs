/*
 * Runs PowerShell scripts that are embedded as manifest resources named
 * "<namespace>.Scripts.<name>". ExecutePS and GetExecutePSResults read the script text with
 * LoadScript, bind the parameters and run it in process. A thrown exception is wrapped in
 * PSScriptException, and OnError turns any error records that were written into an
 * ApplicationException. ExecutePSInline instead copies the resource to the temp folder with
 * LoadScriptToFile and runs it in a child powershell.exe started through cmd.exe. It deletes that
 * file afterwards.
 */
using evtarix.lorvovia.commonsetup.Exceptions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.IO;
using System.Reflection;
using System.Text;

namespace evtarix.lorvovia.commonsetup
{
    public class PSScriptExecutor
    {
        /// <summary>
        /// The first placeholder is this class's namespace and the second is the resource name, so
        /// "Deploy.ps1" becomes "evtarix.lorvovia.commonsetup.Scripts.Deploy.ps1".
        /// </summary>
        private const string ScriptNameSpace = "{0}.Scripts.{1}";
        /// <summary>
        /// Path to use for scripts that will be executed
        /// </summary>
        public string ScriptPath
        {
            get
            {
                // This is the application domain's base directory, not the temp folder that
                // LoadScriptToFile writes to.
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        /// <summary>
        /// Loads the script from the embedded resources
        /// </summary>
        private string LoadScript(string resourceName)
        {
            if (string.IsNullOrWhiteSpace(resourceName))
                throw new ArgumentNullException(nameof(resourceName));

            var embeddedFileName = string.Format(ScriptNameSpace, typeof(PSScriptExecutor).Namespace, resourceName);
            var assembly = Assembly.GetExecutingAssembly();

            // If no resource has this exact name, GetManifestResourceStream returns null and the
            // StreamReader constructor throws ArgumentNullException.
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(embeddedFileName)))
            {
                // Read the whole script, whatever its length.
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Writes the embedded script to a file in the temp folder.
        /// Note that temp should have write permission for current domain users
        /// </summary>
        public string LoadScriptToFile(string resourceName)
        {
            if (string.IsNullOrWhiteSpace(resourceName))
                throw new ArgumentNullException(nameof(resourceName));
            // The file is named after the resource, so calls with the same name share one path,
            // and any existing file there is removed first.
            var filePath = Path.Combine(Path.GetTempPath(), resourceName);

            if (File.Exists(filePath))
                File.Delete(filePath);

            var embeddedFileName = string.Format(ScriptNameSpace, typeof(PSScriptExecutor).Namespace, resourceName);
            var assembly = Assembly.GetExecutingAssembly();
            using (var fileSrc = assembly.GetManifestResourceStream(embeddedFileName))
            {
                using (var file = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    fileSrc.CopyTo(file);
                }
            }
            // The caller owns the returned file; ExecutePSInline deletes it in its finally block.
            return filePath;
        }

        /// <summary>
        /// Exceute powershell code. Note that only first script's parameters can be set. 
        /// </summary>
        public void ExecutePS(string script, IDictionary<string, object> parameters = null)
        {
            if (string.IsNullOrWhiteSpace(script))
                throw new ArgumentNullException(nameof(script));

            using (var powershell = PowerShell.Create())
            {
                // The argument is a resource name, not script text.
                powershell.AddScript(LoadScript(script));
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        powershell.AddParameter(parameter.Key, parameter.Value);
                    }
                }

                try
                {
                    // Terminating errors throw here and are wrapped. Non-terminating errors only
                    // set HadErrors, which is checked next.
                    powershell.Invoke();
                }
                catch (Exception ex)
                {
                    throw new PSScriptException(ex);
                }

                if (powershell.HadErrors)
                {
                    // OnError throws if the error stream holds any records, so the method returns
                    // normally only when none were written.
                    this.OnError(powershell);
                }
            }
        }

        /// <summary>
        /// Executes script in a child powershell process. This is useful for
        /// powershell scripts that don't support in-code execution.
        /// </summary>
        public void ExecutePSInline(string script, IDictionary<string, object> parameters = null)
        {
            string filePath = null;
            try
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = "cmd.exe";
                string cmdLine = "";
                if (parameters != null)
                {
                    // Each entry becomes -Key 'value', with single quotes doubled for a PowerShell
                    // literal and null turned into an empty string. For example, Name = "O'Neil"
                    // gives -Name 'O''Neil'. Every value therefore reaches the script as a string.
                    cmdLine = string.Join(" ", parameters.Select(e => "-" + e.Key + " '" + (e.Value?.ToString() ?? "").Replace("'", "''") + "'"));
                }
                filePath = LoadScriptToFile(script);
                // The call operator & runs the script file, whose path is quoted the same way.
                var command = "& '" + filePath.Replace("'", "''") + "' " + cmdLine;
                // -EncodedCommand takes base64 of UTF-16LE text, which Encoding.Unicode produces,
                // so the quotes pass through cmd.exe unparsed.
                info.Arguments = "/C powershell.exe -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                info.UseShellExecute = false;
                info.CreateNoWindow = true;

                using Process p = new Process { StartInfo = info };
                p.Start();
                // Standard error is read asynchronously while standard output is drained
                // synchronously, so neither redirected pipe fills up and stalls the child. The
                // output itself is discarded.
                var errorOutput = p.StandardError.ReadToEndAsync();
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Only the exit code decides failure; text on standard error with exit code 0 is
                // ignored.
                if (p.ExitCode != 0)
                {
                    throw new Exception(errorOutput.Result);
                }
            }
            finally
            {
                // filePath stays null if LoadScriptToFile was never reached or threw.
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
        }

        /// <summary>
        /// Executes script and returns results as collection for evaluation at top level
        /// </summary>
        public System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> GetExecutePSResults(string script, IDictionary<string, object> parameters = null)
        {
            // This follows the same steps as ExecutePS but keeps the pipeline output. A blank name
            // still fails inside LoadScript.
            using (var powershell = PowerShell.Create())
            {
                powershell.AddScript(LoadScript(script));
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        powershell.AddParameter(parameter.Key, parameter.Value);
                    }
                }
                System.Collections.ObjectModel.Collection<PSObject> output = null;
                try
                {
                    output = powershell.Invoke();
                }
                catch (Exception ex)
                {
                    throw new PSScriptException(ex);
                }

                if (powershell.HadErrors)
                {
                    this.OnError(powershell);
                }
                // Output is returned only when no error records were found.
                return output;
            }
        }

        private void OnError(PowerShell script)
        {
            if (script == null)
                return;

            if (!script.HadErrors)
                return;

            // ReadAll drains the error stream, so each record is reported once.
            var errors = script?.Streams?.Error?.ReadAll();
            if (errors == null || errors.Count == 0)
                return;

            var errorMessage = new StringBuilder();

            foreach (var error in errors)
            {
                errorMessage.AppendLine(error.ToString());
            }
            // This is a plain ApplicationException with one line per error record, not a
            // PSScriptException.
            throw new ApplicationException(errorMessage.ToString());
        }
    }
}
