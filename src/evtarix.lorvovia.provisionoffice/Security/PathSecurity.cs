using System;
using System.IO;
using System.Linq;

namespace evtarix.lorvovia.provisionoffice.Security
{
    /// <summary>
    /// Centralizes path and file name sanitization
    /// </summary>
    public static class PathSecurity
    {
        /// <summary>
        /// Sanitizes an absolute path by verifying it exists and removing all the invalid path characters.
        /// </summary>
        /// <param name="pathName">An absolute path</param>
        /// <returns>An absolute path sanitized of all invalid path characters</returns>
        public static string SanitizePath(string pathName)
        {
            if (string.IsNullOrEmpty(pathName))
            {
                throw new DirectoryNotFoundException();
            }

            // Invalid characters are removed, not rejected: "C:\te|mp" becomes "C:\temp". Rooted
            // and existence checks run on the stripped result.
            var sanitizedPath = string.Join(string.Empty, pathName.Split(Path.GetInvalidPathChars()));
            if (!Directory.Exists(sanitizedPath))
            {
                throw new DirectoryNotFoundException();
            }
            // A relative path that happens to exist under the working directory is still refused.
            if (!Path.IsPathRooted(sanitizedPath))
            {
                throw new DirectoryNotFoundException();
            }
            return sanitizedPath;
        }

        /// <summary>
        /// Sanitizes an absolute file name by extracting the file name and the path and sanitizing them separately. If <paramref name="verifyExists"/> is true, checks if the file exists (is not guaranteed without resource locking measures).
        /// </summary>
        /// <param name="fileName">An absolute file name</param>
        /// <param name="verifyExists">Should the method check if the file exists?</param>
        /// <returns>An absolute file name sanitized of all invalid path and file name characters</returns>
        public static string SanitizeFile(string fileName, bool verifyExists)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new FileNotFoundException();
            }
            var baseName = Path.GetFileName(fileName);
            var basePath = Path.GetDirectoryName(fileName);

            if (string.IsNullOrEmpty(baseName))
            {
                throw new FileNotFoundException();
            }
            if (string.IsNullOrEmpty(basePath))
            {
                throw new DirectoryNotFoundException();
            }

            // Directory and file name are cleaned separately because file names forbid more
            // characters, such as ':' and '\', than paths do.
            var sanitizedPath = SanitizePath(basePath);
            var sanitizedBaseName = string.Join(string.Empty, baseName.Split(Path.GetInvalidFileNameChars()));

            var combinedName = Path.Combine(sanitizedPath, sanitizedBaseName);

            // Non-short-circuit &: File.Exists always runs, but only matters when verifyExists is
            // true.
            if (!File.Exists(combinedName) & verifyExists)
            {
                throw new FileNotFoundException();
            }
            
            return combinedName;
        }
    }
}
