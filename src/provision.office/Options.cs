namespace provision.office
{
    /// <summary>
    /// Classe définissant les options admises en ligne de commande
    /// </summary>
    public class Options
    {
        /// <summary>
        /// When this is non-blank, the program creates the App Proxy application, registers this
        /// address and exits, so display is never reached in the same run.
        /// </summary>
        [CommandLine.Option("apiPublicEndpoint", Required = false, HelpText = "Endpoint public de l'API")]
        public string ApiPublicEndpoint { get; set; }

        [CommandLine.Option("display", Required = false, HelpText = "Visualise la configuration")]
        public bool Display { get; set; }

        [CommandLine.Option("checkAppProxy", Required = false, HelpText = "Vérifie que l'application AAD App Proxy existe")]
        public bool CheckAppProxy { get; set; }

        /// <summary>
        /// Permet de remplacer l'application App Proxy existante sur le tenant AAD
        /// </summary>
        [CommandLine.Option("replaceAppProxy", Required = false, HelpText = "Remplace l'application AAD App Proxy existante")]
        public bool ReplaceAppProxy { get; set; }

        /// <summary>
        /// Given alone, this clears the cache but selects no action, so the process still ends with
        /// the error code.
        /// </summary>
        [CommandLine.Option("clearOAuthCache", Required = false, HelpText = "Supprime le cache contenant le token OAuth")]
        public bool ClearOAuthCache { get; set; }
    }
}
