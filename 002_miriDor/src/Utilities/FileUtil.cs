using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using miriDor.Controller.API.Exceptions;
using miriDor.Settings;

namespace miriDor.Utilities
{
    static class FileUtil
    {
        /// <summary>
        /// SHA-1 of the file's content as lower-case hex string (the form the store publishes).
        /// </summary>
        public static string GetSHA1Hash(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(stream);
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }

        /// <summary>
        /// Path of a file inside the folder of an app (apps\&lt;appNamespace&gt;\&lt;relativePath&gt;).
        /// Check the path with CheckAppPathForTraversal before using it.
        /// </summary>
        public static string getAppFilePath(string appNamespace, string relativePath)
        {
            return Path.Combine(Constants.AppsFolder, appNamespace, relativePath ?? "");
        }

        /// <summary>
        /// Throws an APIException when the relative path (or the namespace) leads out of the app's
        /// folder, e.g. "..\..\data\velvetoData.db3".
        /// </summary>
        public static void CheckAppPathForTraversal(string appNamespace, string relativePath)
        {
            if (string.IsNullOrEmpty(appNamespace))
                throw new APIException("Invalid app namespace for path " + relativePath);

            string appsFolder = AddSeparator(Path.GetFullPath(NormalizeSeparators(Constants.AppsFolder)));
            string appFolder = AddSeparator(Path.GetFullPath(Path.Combine(appsFolder, NormalizeSeparators(appNamespace))));
            string target = Path.GetFullPath(Path.Combine(appFolder, NormalizeSeparators(relativePath ?? "")));

            if (!appFolder.StartsWith(appsFolder, StringComparison.OrdinalIgnoreCase) || appFolder.Length == appsFolder.Length
                || !AddSeparator(target).StartsWith(appFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new APIException("Path " + relativePath + " is outside of the folder of app " + appNamespace);
            }
        }

        /// <summary>
        /// Both separators are treated as separators, whatever the platform.
        /// </summary>
        private static string NormalizeSeparators(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        private static string AddSeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }
    }
}
