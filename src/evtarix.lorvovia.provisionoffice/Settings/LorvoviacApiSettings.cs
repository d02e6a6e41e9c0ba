namespace evtarix.lorvovia.provisionoffice.Settings
{
    /// <summary>
    /// Settings relatives à l'API
    /// </summary>
    public class LorvoviacApiSettings
    {
        /// <summary>
        /// Id de l'application
        /// </summary>
        public string Audience { get; set; }

        /// <summary>
        /// Internal URL pour la communication entre l'application d'accès distant (Azure Application Proxy Connector on-premise) et le serveur WebApi
        /// Ce champs est obligatoire pour l'installation en mode PME.
        /// </summary>
        public string InternalUrl { get; set; }
    }
}
