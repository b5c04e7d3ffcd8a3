/*
 * Downloads an update installer and returns a result object instead of throwing. It checks that
 * the URL is HTTPS and that the published hash is 64 hex digits, then picks a per-version folder
 * under local application data. An installer already there is reused if its SHA-256 matches.
 * Otherwise the response is streamed into a .partial file under a 512 MiB cap, its hash is
 * verified, and only then is it renamed to the final .exe name. Failures remove the partial file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace EvviLin.Updates
{
    /// <summary>
    /// On success InstallerPath is set; on failure ErrorMessage is set, and the notifier shows it.
    /// </summary>
    internal sealed class UpdateDownloadResult
    {
        public bool Success { get; set; }
        public string InstallerPath { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// Baixa o instalador com validação HTTPS e SHA-256 antes de se tornar disponível para execução.
    /// </summary>
    internal static class UpdateDownloader
    {
        private const int TimeoutMilliseconds = 30000;
        /// <summary>
        /// 512 × 1024 × 1024 = 536,870,912 bytes. The cap is checked against Content-Length and
        /// again while streaming.
        /// </summary>
        private const long MaxInstallerBytes = 512L * 1024L * 1024L;

        public static UpdateDownloadResult DownloadInstaller(UpdateInfo update)
        {
            try
            {
                if (update == null)
                {
                    return Fail("Metadados da atualização não informados.");
                }

                Uri uri;
                if (!Uri.TryCreate(update.DownloadUrl, UriKind.Absolute, out uri) ||
                    !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    return Fail("O endereço do instalador não é HTTPS válido.");
                }

                string expectedSha256 = NormalizeSha256(update.Sha256);
                // NormalizeSha256 returns empty for anything that is not exactly 64 hex digits, so
                // this one length check covers both bad length and bad characters.
                if (expectedSha256.Length != 64)
                {
                    return Fail("SHA-256 da atualização é inválido.");
                }

                // The version becomes both a folder name and part of the file name, so invalid
                // file-name characters are replaced first.
                string safeVersion = SafePathPart(update.LatestVersion);
                if (string.IsNullOrWhiteSpace(safeVersion)) safeVersion = "unknown";

                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string root = Path.Combine(localApp, "BELRAVEL Electric Tools", "Updates", safeVersion);
                Directory.CreateDirectory(root);

                string finalPath = Path.Combine(root, "BELRAVEL_Electric_Tools_Setup_" + safeVersion + ".exe");
                string tempPath = finalPath + ".partial";

                // A matching installer from an earlier session is returned without downloading
                // again. A mismatching one falls through and is replaced after the new download
                // passes its hash check.
                if (File.Exists(finalPath) &&
                    string.Equals(ComputeSha256(finalPath), expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return new UpdateDownloadResult { Success = true, InstallerPath = finalPath };
                }

                // Clears any partial file left by an interrupted earlier attempt before a new one
                // is created.
                TryDelete(tempPath);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                request.UserAgent = "BELRAVEL-Electric-Tools-Updater/" + BelravelVersion.CurrentText;
                request.Timeout = TimeoutMilliseconds;
                request.ReadWriteTimeout = TimeoutMilliseconds;
                request.KeepAlive = false;
                request.AllowAutoRedirect = true;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    int statusCode = (int)response.StatusCode;
                    if (statusCode < 200 || statusCode > 299)
                    {
                        return Fail("Servidor de download respondeu HTTP " + statusCode.ToString(CultureInfo.InvariantCulture) + ".");
                    }

                    // ContentLength is -1 when the server sends no length, which passes this
                    // check; the running total below still enforces the cap.
                    if (response.ContentLength > MaxInstallerBytes)
                    {
                        return Fail("O pacote de atualização excede o limite permitido.");
                    }

                    long totalRead = 0;
                    byte[] buffer = new byte[128 * 1024];

                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        if (input == null)
                        {
                            return Fail("O servidor não retornou o conteúdo do instalador.");
                        }

                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            totalRead += read;
                            // Checked before writing each chunk, so the partial file never holds
                            // more than the cap before it is deleted.
                            if (totalRead > MaxInstallerBytes)
                            {
                                TryDelete(tempPath);
                                return Fail("O pacote de atualização excede o limite permitido.");
                            }

                            output.Write(buffer, 0, read);
                        }
                    }
                }

                // The hash is computed after both streams are disposed, so the file is complete
                // and closed when it is read.
                if (!string.Equals(ComputeSha256(tempPath), expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(tempPath);
                    return Fail("Falha de integridade: o SHA-256 do arquivo baixado não corresponde ao publicado no servidor.");
                }

                // File.Move throws when the destination exists, so a final file whose hash did not
                // match above is removed first.
                TryDelete(finalPath);
                File.Move(tempPath, finalPath);

                return new UpdateDownloadResult { Success = true, InstallerPath = finalPath };
            }
            catch (WebException ex)
            {
                // A WebException that carries a response means the server returned an error
                // status, since GetResponse throws for those. The status number is reported
                // instead of the raw message.
                TryDeletePartialFor(update);

                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    using (response)
                    {
                        return Fail("Servidor de download respondeu HTTP " +
                            ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + ".");
                    }
                }

                return Fail("Não foi possível baixar a atualização: " + ex.Message);
            }
            catch (Exception ex)
            {
                TryDeletePartialFor(update);
                return Fail("Falha ao baixar a atualização: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the file's hash as 64 lowercase hex digits. BitConverter yields "AB-CD-..."
        /// form, so the dashes are removed to match the normalized expected value.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Trims, drops inner spaces and lowercases, so a hash pasted with spaces or uppercase
        /// still matches. Any non-hex character or a length other than 64 yields an empty string.
        /// </summary>
        private static string NormalizeSha256(string value)
        {
            string normalized = (value ?? string.Empty).Trim().Replace(" ", string.Empty).ToLowerInvariant();
            if (normalized.Length != 64) return string.Empty;

            foreach (char c in normalized)
            {
                bool isHex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!isHex) return string.Empty;
            }

            return normalized;
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore, e.g. "1.2/3" becomes
        /// "1.2_3"; null becomes empty.
        /// </summary>
        private static string SafePathPart(string value)
        {
            string safe = (value ?? string.Empty).Trim();
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalid.Length; i++)
            {
                safe = safe.Replace(invalid[i], '_');
            }

            return safe;
        }

        /// <summary>
        /// Rebuilds the partial file path from the update's version, because the catch blocks
        /// cannot see the local variables of the try block.
        /// </summary>
        private static void TryDeletePartialFor(UpdateInfo update)
        {
            try
            {
                if (update == null) return;
                string safeVersion = SafePathPart(update.LatestVersion);
                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string path = Path.Combine(
                    localApp,
                    "BELRAVEL Electric Tools",
                    "Updates",
                    safeVersion,
                    "BELRAVEL_Electric_Tools_Setup_" + safeVersion + ".exe.partial");
                TryDelete(path);
            }
            catch
            {
                // Limpeza de artefato temporário nunca deve interromper o BELRAVEL.
            }
        }

        /// <summary>
        /// Swallows errors so that cleanup never replaces the failure being reported.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path);
            }
            catch
            {
                // Tentativa silenciosa; a integridade do arquivo será validada novamente antes da execução.
            }
        }

        private static UpdateDownloadResult Fail(string message)
        {
            return new UpdateDownloadResult
            {
                Success = false,
                ErrorMessage = message ?? string.Empty
            };
        }
    }
}
