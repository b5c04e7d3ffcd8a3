/*
 * Holds the release data parsed from the update server and the outcome of a check, and compares
 * the release's versions with the installed one.
 */
using System;
using System.Linq;

namespace EvviLin.Updates
{
    internal sealed class UpdateInfo
    {
        public string LatestVersion { get; set; } = string.Empty;
        public string MinimumVersion { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        public string ReleaseNotes { get; set; } = string.Empty;
        public string Channel { get; set; } = string.Empty;
        public bool Mandatory { get; set; }

        /// <summary>
        /// Both sides are padded to four parts because Version treats missing parts as -1, so "2.1"
        /// would compare below "2.1.0". If either string fails to parse, the result is false.
        /// </summary>
        public bool IsNewerThanInstalled
        {
            get
            {
                Version latest;
                Version installed;
                return Version.TryParse(NormalizeVersion(LatestVersion), out latest) &&
                       Version.TryParse(NormalizeVersion(BelravelVersion.CurrentText), out installed) &&
                       latest > installed;
            }
        }

        public bool InstalledVersionBelowMinimum
        {
            get
            {
                Version minimum;
                Version installed;
                return Version.TryParse(NormalizeVersion(MinimumVersion), out minimum) &&
                       Version.TryParse(NormalizeVersion(BelravelVersion.CurrentText), out installed) &&
                       installed < minimum;
            }
        }

        private static string NormalizeVersion(string value)
        {
            string normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0) return "0.0.0.0";
            string[] parts = normalized.Split('.');
            for (int i = Math.Max(0, 4 - parts.Length); i > 0; i--) normalized += ".0";
            return normalized;
        }
    }

    /// <summary>
    /// Success with NoReleasePublished means the server had no release (HTTP 404). Success with
    /// Update set means a release was found.
    /// </summary>
    internal sealed class UpdateCheckResult
    {
        public bool Success { get; set; }
        public bool NoReleasePublished { get; set; }
        public UpdateInfo Update { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
