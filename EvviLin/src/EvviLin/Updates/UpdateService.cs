/*
 * Asks the update server for the latest release for the running Revit year and channel, and turns
 * the reply into an UpdateCheckResult. The base address comes from the remote license options. The
 * request is a GET with a four-second timeout, and the flat JSON body is read field by field,
 * accepting alternate key names. A 404 counts as no release published rather than a failure; other
 * errors and exceptions become a failed result with a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using EvviLin.Licensing;

namespace EvviLin.Updates
{
    internal static class UpdateService
    {
        private const string DefaultUpdatePath = "/api/v1/releases/latest";
        private const string DefaultChannel = "stable";
        private const int TimeoutSeconds = 4;

        public static UpdateCheckResult CheckLatest(string revitVersion)
        {
            // Without a configured remote server no request is made, and a failed result with a
            // message is returned.
            RemoteLicenseClientOptions options = RemoteLicenseClientOptions.Load();
            if (options == null || !options.IsConfigured)
            {
                return new UpdateCheckResult
                {
                    Success = false,
                    ErrorMessage = "Servidor remoto do BELRAVEL não configurado."
                };
            }

            return CheckLatest(options.BaseUrl, DefaultUpdatePath, revitVersion, UpdateChannelResolver.Current);
        }

        /// <summary>
        /// Takes every input explicitly; the public overload supplies the configured base URL, the
        /// default path and the current channel.
        /// </summary>
        internal static UpdateCheckResult CheckLatest(string baseUrl, string updatePath, string revitVersion, string channel)
        {
            try
            {
                // The trailing slash makes the relative path append to the base: with a base
                // ending in /svc, a missing slash would make the path replace "svc" instead of
                // following it.
                Uri baseUri = new Uri((baseUrl ?? string.Empty).TrimEnd('/') + "/", UriKind.Absolute);
                string path = string.IsNullOrWhiteSpace(updatePath) ? DefaultUpdatePath : updatePath.Trim();
                int revitYear;
                // Non-numeric versions and years outside 2024 to 2099 fail before any request;
                // "2023", for example, fails here.
                if (!int.TryParse((revitVersion ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out revitYear) ||
                    revitYear < 2024 || revitYear > 2099)
                {
                    return Fail("Versão do Revit inválida para consulta de atualização.");
                }
                string normalizedChannel = string.IsNullOrWhiteSpace(channel) ? DefaultChannel : channel.Trim();
                string query =
                    "?channel=" + Uri.EscapeDataString(normalizedChannel) +
                    "&revitYear=" + revitYear.ToString(CultureInfo.InvariantCulture);
                // The leading slash is stripped so the path stays relative to the base instead of
                // replacing its whole path. With base .../svc/ and year 2025 on the stable
                // channel, the request goes to .../svc/ followed by the path and
                // ?channel=stable&revitYear=2025.
                Uri requestUri = new Uri(baseUri, path.TrimStart('/') + query);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri);
                request.Method = "GET";
                request.Accept = "application/json";
                request.UserAgent = "BELRAVEL-Electric-Tools/" + BelravelVersion.CurrentText;
                request.Timeout = TimeoutSeconds * 1000;
                request.ReadWriteTimeout = TimeoutSeconds * 1000;
                request.KeepAlive = false;

                string body;
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        int statusCode = (int)response.StatusCode;
                        if (statusCode < 200 || statusCode > 299)
                        {
                            return Fail("Servidor de atualização respondeu HTTP " + statusCode.ToString(CultureInfo.InvariantCulture) + ".");
                        }

                        // A null stream is read as empty text.
                        using (Stream stream = response.GetResponseStream())
                        using (StreamReader reader = new StreamReader(stream ?? Stream.Null, Encoding.UTF8))
                        {
                            body = reader.ReadToEnd();
                        }
                    }
                }
                catch (WebException wex)
                {
                    // Ausência de release para o canal/Revit é um estado normal, não um erro.
                    HttpWebResponse errorResponse = wex.Response as HttpWebResponse;
                    if (errorResponse != null)
                    {
                        using (errorResponse)
                        {
                            // Treated as a success with no update, so the notifier shows nothing
                            // instead of an error.
                            if (errorResponse.StatusCode == HttpStatusCode.NotFound)
                            {
                                return new UpdateCheckResult
                                {
                                    Success = true,
                                    NoReleasePublished = true,
                                    Update = null,
                                    ErrorMessage = string.Empty
                                };
                            }

                            return Fail("Servidor de atualização respondeu HTTP " +
                                ((int)errorResponse.StatusCode).ToString(CultureInfo.InvariantCulture) + ".");
                        }
                    }

                    return Fail("Não foi possível consultar atualizações: " + wex.Message);
                }

                // A null or empty dictionary is reported as an empty response.
                Dictionary<string, string> values = RemoteLicenseJson.ParseFlatObject(body);
                if (values == null || values.Count == 0)
                {
                    return Fail("Resposta vazia do servidor de atualização.");
                }

                // For each field the first key wins when it has text, e.g. "version" over
                // "latestVersion". The channel falls back to the one requested.
                UpdateInfo update = new UpdateInfo
                {
                    LatestVersion = FirstNotEmpty(RemoteLicenseJson.GetString(values, "version"),
                        RemoteLicenseJson.GetString(values, "latestVersion")),
                    MinimumVersion = FirstNotEmpty(RemoteLicenseJson.GetString(values, "minimumSupportedVersion"),
                        RemoteLicenseJson.GetString(values, "minimumVersion")),
                    DownloadUrl = RemoteLicenseJson.GetString(values, "downloadUrl"),
                    Sha256 = RemoteLicenseJson.GetString(values, "sha256"),
                    ReleaseNotes = FirstNotEmpty(RemoteLicenseJson.GetString(values, "notes"),
                        RemoteLicenseJson.GetString(values, "releaseNotes")),
                    Channel = FirstNotEmpty(RemoteLicenseJson.GetString(values, "channel"), normalizedChannel),
                    Mandatory = GetBool(values, "mandatory")
                };

                if (string.IsNullOrWhiteSpace(update.LatestVersion))
                {
                    return Fail("Servidor não informou a versão da release.");
                }

                // A missing minimum becomes 0.0.0. No parsable installed version is below it, so
                // the installed-below-minimum flag stays false.
                if (string.IsNullOrWhiteSpace(update.MinimumVersion))
                {
                    update.MinimumVersion = "0.0.0";
                }

                return new UpdateCheckResult
                {
                    Success = true,
                    NoReleasePublished = false,
                    Update = update
                };
            }
            catch (Exception ex)
            {
                return Fail("Falha ao consultar atualizações: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the trimmed first value unless it is null or whitespace; otherwise the trimmed
        /// second value, or empty.
        /// </summary>
        private static string FirstNotEmpty(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first)) return (second ?? string.Empty).Trim();
            return first.Trim();
        }

        /// <summary>
        /// Accepts "true" and "false" in any case, and also "1", "yes" and "sim" as true. A missing
        /// key or any other text gives false.
        /// </summary>
        private static bool GetBool(IDictionary<string, string> values, string key)
        {
            if (values == null || string.IsNullOrWhiteSpace(key)) return false;

            string raw;
            if (!values.TryGetValue(key, out raw)) return false;

            bool parsed;
            if (bool.TryParse(raw, out parsed)) return parsed;
            return string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(raw, "sim", StringComparison.OrdinalIgnoreCase);
        }

        private static UpdateCheckResult Fail(string message)
        {
            return new UpdateCheckResult
            {
                Success = false,
                NoReleasePublished = false,
                ErrorMessage = message ?? string.Empty
            };
        }
    }
}
