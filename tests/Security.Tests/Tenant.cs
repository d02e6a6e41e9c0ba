/*
 * Starts the Python tenant server as a child process and reads its proxy address and
 * certificate-file path from the first two lines it prints, so the constructor must finish before
 * State or Run is used. Run launches a built dotnet program with HTTPS_PROXY, SSL_CERT_FILE and
 * XDG_DATA_HOME pointing at that server. It reads the program's stderr line by line and answers
 * each sign-in prompt on stdin with the redirect address the server returns. Output, exit code and
 * prompt count are collected in a Run, and Dispose stops the server and its child processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Security.Tests
{
    /// <summary>
    /// A fresh tenant stand-in (stubs/tenant), and the built programs run on it as a user would:
    /// the sign-in prompt is answered with the address the stand-in's sign-in page sends to.
    /// </summary>
    public sealed class Tenant : IDisposable
    {
        /// <summary>
        /// Walks up from the test binary folder until a folder holding Security.sln is found; if
        /// none exists, the walk reaches a null directory and Path.Combine throws.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// For a base directory such as bin/Debug/net10.0/, the parent's name is "Debug", which is
        /// put into the {0} slot of the program paths in Run.
        /// </summary>
        private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        private readonly Process _server;
        private readonly string _proxy, _certFile;

        /// <summary>Private token cache folder (XDG_DATA_HOME) of the programs run on this tenant.</summary>
        public string DataHome = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// The seed function receives the parsed default stubs/tenant/seed.json, and its result is
        /// written into DataHome for the server to load.
        /// </summary>
        public Tenant(Func<JsonNode, JsonNode> seed = null)
        {
            var args = "stubs/tenant/tenant.py --port 0 --quiet";
            if (seed != null)
            {
                var file = Path.Combine(DataHome, "seed.json");
                File.WriteAllText(file, seed(JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "stubs/tenant/seed.json")))).ToJsonString());
                args += " --seed " + file;
            }
            _server = Process.Start(new ProcessStartInfo("python3", args) { WorkingDirectory = Root, RedirectStandardOutput = true });
            // Each line is read as key=value and everything after the first '=' is kept, so
            // "x=a=b" yields "a=b"; the proxy line must come before the certificate line.
            _proxy = _server.StandardOutput.ReadLine().Split('=', 2)[1];
            _certFile = _server.StandardOutput.ReadLine().Split('=', 2)[1];
        }

        /// <summary>
        /// Connects to the server's /state directly, without the proxy, and blocks until the JSON
        /// arrives.
        /// </summary>
        public JsonNode State()
        {
            using (var http = new HttpClient(new HttpClientHandler { UseProxy = false }))
            {
                return JsonNode.Parse(http.GetStringAsync(_proxy + "/state").Result);
            }
        }

        /// <summary>
        /// Runs a built program; each sign-in prompt is answered as <paramref name="user"/> (the
        /// seed's default user when null), or cancelled with a blank line when <paramref name="cancel"/>.
        /// </summary>
        public Run Run(string program, string arguments, string user = null, bool cancel = false)
        {
            // Any program name other than the two named ones falls back to the examples build.
            var dll = program == "provision.office" ? "src/provision.office/bin/{0}/net10.0/provision.office.dll"
                : program == "aadregister" ? "src/evtarix.lorvovia.aadregister/bin/{0}/net10.0/evtarix.lorvovia.aadregister.dll"
                : "examples/bin/{0}/net10.0/provision.example.dll";
            // The quotes keep a Root path containing spaces as one argument.
            var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(Root, string.Format(dll, Configuration)) + "\" " + arguments)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = DataHome
            };
            info.Environment["HTTPS_PROXY"] = _proxy;
            info.Environment["SSL_CERT_FILE"] = _certFile;
            info.Environment["XDG_DATA_HOME"] = DataHome;
            var run = new Run { Command = info.FileName + " " + info.Arguments };
            using (var process = Process.Start(info))
            {
                // Stdout is drained in the background while stderr is read here, so a full stdout
                // pipe cannot stall the child while this loop waits.
                var output = process.StandardOutput.ReadToEndAsync();
                string line;
                while ((line = process.StandardError.ReadLine()) != null)
                {
                    run.Err += line + "\n";
                    // Each prompt is answered before the next stderr line is read, and Prompts
                    // counts them.
                    if (line.StartsWith("https://login.microsoftonline.com/"))
                    {
                        run.Prompts++;
                        process.StandardInput.WriteLine(cancel ? "" : Browse(line, user));
                    }
                }
                // After stderr closes, the wait is capped at 120 seconds before the process tree
                // is killed.
                if (!process.WaitForExit(120000)) process.Kill(true);
                run.Out = output.Result;
                run.ExitCode = process.ExitCode;
            }
            return run;
        }

        /// <summary>Where the stand-in's sign-in page sends the browser, fetched through the proxy.</summary>
        private string Browse(string address, string user)
        {
            // Turning off automatic redirects makes the first response's Location header the
            // result, rather than the page it points to.
            var handler = new HttpClientHandler
            {
                Proxy = new WebProxy(_proxy), AllowAutoRedirect = false,
                ServerCertificateCustomValidationCallback = (m, c, ch, e) => true
            };
            using (var http = new HttpClient(handler))
            {
                // The hint is added with '&' because the prompted address already carries a query;
                // a user "a b" becomes "&login_hint=a%20b".
                var response = http.GetAsync(address + (user == null ? "" : "&login_hint=" + Uri.EscapeDataString(user))).Result;
                return response.Headers.Location.OriginalString;
            }
        }

        private static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Security.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public void Dispose()
        {
            _server.Kill(true);
            _server.WaitForExit();
        }
    }

    public class Run
    {
        public int ExitCode;
        public string Out = "", Err = "";
        public int Prompts;

        /// <summary>
        /// TrimEntries also strips '\r', so "a\r\n\n b\n" gives ["a", "b"], and empty output gives
        /// an empty array.
        /// </summary>
        public string[] Lines => Out.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        public string Command;

        public override string ToString() => $"{Command}\nexit {ExitCode}\n--- out\n{Out}--- err\n{Err}";
    }
}
