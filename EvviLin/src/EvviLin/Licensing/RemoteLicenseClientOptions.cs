/*
 * Holds the connection settings for the license server and loads them from a flat JSON file in the
 * same common application data folder as the license file. Load fills defaults for blank paths,
 * clamps the timeout and may read the server public key from a separate file. Any failure,
 * including a malformed file, returns default options, which are unconfigured because BaseUrl is
 * empty. IsConfigured decides whether the factory builds the HTTP provider.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EvviLin.Licensing
{
    internal sealed class RemoteLicenseClientOptions
    {
        public string BaseUrl { get; set; } = string.Empty;
        public string CheckPath { get; set; } = "/api/v1/licenses/check";
        public string ActivatePath { get; set; } = "/api/v1/licenses/activate";
        public int TimeoutSeconds { get; set; } = 5;
        public string ServerPublicKeyXml { get; set; } = string.Empty;
        public string ServerPublicKeyXmlPath { get; set; } = string.Empty;

        public bool IsConfigured
        {
            get
            {
                Uri uri;
                return Uri.TryCreate(BaseUrl, UriKind.Absolute, out uri) &&
                    (uri.IsLoopback
                        ? uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps
                        : uri.Scheme == Uri.UriSchemeHttps);
            }
        }

        /// <summary>
        /// Uses the same folder name as LicenseStorage, but unlike GetLicenseFilePath it does not
        /// create the folder.
        /// </summary>
        public static string GetConfigPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BELRAVEL Electric Tools",
                "remote-license.json");
        }

        public static RemoteLicenseClientOptions Load()
        {
            try
            {
                string path = GetConfigPath();
                if (!File.Exists(path))
                    return new RemoteLicenseClientOptions();

                Dictionary<string, string> values = RemoteLicenseJson.ParseFlatObject(File.ReadAllText(path));
                // Values read here replace the property defaults, so the steps below restore the
                // defaults when a value comes back blank.
                RemoteLicenseClientOptions options = new RemoteLicenseClientOptions
                {
                    BaseUrl = RemoteLicenseJson.GetString(values, "BaseUrl"),
                    CheckPath = RemoteLicenseJson.GetString(values, "CheckPath"),
                    ActivatePath = RemoteLicenseJson.GetString(values, "ActivatePath"),
                    TimeoutSeconds = RemoteLicenseJson.GetInt(values, "TimeoutSeconds", 5),
                    ServerPublicKeyXml = RemoteLicenseJson.GetString(values, "ServerPublicKeyXml"),
                    ServerPublicKeyXmlPath = RemoteLicenseJson.GetString(values, "ServerPublicKeyXmlPath")
                };

                options.BaseUrl = (options.BaseUrl ?? string.Empty).Trim();
                options.CheckPath = string.IsNullOrWhiteSpace(options.CheckPath)
                    ? "/api/v1/licenses/check" : options.CheckPath.Trim();
                options.ActivatePath = string.IsNullOrWhiteSpace(options.ActivatePath)
                    ? "/api/v1/licenses/activate" : options.ActivatePath.Trim();
                // Clamps the timeout to 2 to 15 seconds: 1 becomes 2, 30 becomes 15, and a missing
                // key gives 5.
                options.TimeoutSeconds = Math.Max(2, Math.Min(15, options.TimeoutSeconds));

                // An inline key takes precedence, and the key path is read only when the inline
                // key is blank.
                if (string.IsNullOrWhiteSpace(options.ServerPublicKeyXml) &&
                    !string.IsNullOrWhiteSpace(options.ServerPublicKeyXmlPath))
                {
                    string keyPath = options.ServerPublicKeyXmlPath.Trim();
                    if (!Path.IsPathRooted(keyPath))
                        keyPath = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, keyPath);
                    // A missing key file leaves the key blank without raising an error.
                    if (File.Exists(keyPath))
                        options.ServerPublicKeyXml = File.ReadAllText(keyPath);
                }

                return options;
            }
            catch
            {
                return new RemoteLicenseClientOptions();
            }
        }
    }
}
