using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;
using System.IO;

namespace evtarix.lorvovia.adalclient
{
    /// <summary>
    /// Fabrique du cache des jetons ADAL, enregistré dans un fichier du profil local de
    /// l'utilisateur afin qu'une exécution suivante se connecte sans invite.
    /// </summary>
    public static class AdalTokenCacheFactory
    {
        /// <summary>
        /// Fichier du cache dans le dossier des données d'application locales de l'utilisateur
        /// </summary>
        public static string CacheFilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                    "evtarix.lorvovia", "TokenCache.dat");
            }
        }

        private static readonly object FileLock = new object();

        /// <summary>
        /// Crée un cache lu depuis le fichier avant chaque accès et enregistré après chaque
        /// modification (Clear compris).
        /// </summary>
        public static TokenCache CreateDefaultTokenCache()
        {
            var path = CacheFilePath;
            var cache = new TokenCache();
            cache.BeforeAccess = args =>
            {
                lock (FileLock)
                {
                    cache.DeserializeAdalV3(File.Exists(path) ? File.ReadAllBytes(path) : null);
                }
            };
            cache.AfterAccess = args =>
            {
                if (cache.HasStateChanged)
                {
                    lock (FileLock)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllBytes(path, cache.SerializeAdalV3());
                    }
                    cache.HasStateChanged = false;
                }
            };
            return cache;
        }
    }
}
