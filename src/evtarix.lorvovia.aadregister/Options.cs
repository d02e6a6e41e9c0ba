/*
 * Command-line switches parsed into Options: --replyurl adds a reply URL, --check prints an
 * existing app id, --secret issues a new credential, and --debug adds stack traces to errors.
 */
using CommandLine;

namespace evtarix.lorvovia.aadregister
{
    public class Options
    {
        [Option("replyurl", Required = false)]
        public string ReplyURL { get; set; }

        [Option("check", Required = false)]
        public bool CheckExistingApp { get; set; }

        [Option("debug", Required = false)]
        public bool Debug { get; set; }

        [Option("secret", Required = false)]
        public bool GenerateNewPasswordCredential { get; set; }
    }
}
