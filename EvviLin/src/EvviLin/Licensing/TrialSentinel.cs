/*
 * Records and checks whether a trial has been used, keeping the mark in two places: values under a
 * current-user registry key and a sentinel file in the machine-wide application data folder. A
 * trial counts as consumed if either store says so. Every reader catches its own exceptions and
 * falls back to "not consumed" or 0, so a missing key or unreadable file does not throw from these
 * readers. A separate pair of marks records a one-time legacy migration. IsLegacySentinel combines
 * both to find trials marked under a policy version below 3 that have not yet been migrated.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace EvviLin.Licensing
{
    internal static class TrialSentinel
    {
        private const string RegistryKeyPath = @"Software\BELRAVEL Electric Tools";
        private const string TrialConsumedValueName = "TrialConsumed";
        private const string FirstMachineIdValueName = "FirstMachineId";
        private const string FirstTrialUtcValueName = "FirstTrialUtc";
        private const string TrialPolicyVersionValueName = "TrialPolicyVersion";
        private const string LegacyMigrationConsumedValueName = "Trial28MigrationConsumed";
        private const string LegacyMigrationUtcValueName = "Trial28MigrationUtc";
        private const string SentinelFileName = "trial.sentinel";
        private const string MigrationSentinelFileName = "trial28.migration";

        /// <summary>
        /// Creates the folder on every call so later writes to the sentinel paths find it;
        /// CreateDirectory does nothing if the folder already exists.
        /// </summary>
        private static string GetDataFolder()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BELRAVEL Electric Tools");

            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string GetSentinelFilePath()
        {
            return Path.Combine(GetDataFolder(), SentinelFileName);
        }

        private static string GetMigrationSentinelFilePath()
        {
            return Path.Combine(GetDataFolder(), MigrationSentinelFileName);
        }

        public static bool IsTrialConsumed()
        {
            return ReadRegistryConsumed() || ReadFileConsumed();
        }

        public static void MarkTrialConsumed(string machineId)
        {
            // Defaults to policy version 3, the same version MarkLegacyMigrationConsumed writes
            // and the threshold IsLegacySentinel compares against.
            MarkTrialConsumed(machineId, 3);
        }

        public static void MarkTrialConsumed(string machineId, int policyVersion)
        {
            // The round-trip "O" format keeps the full UTC timestamp, and the same string goes to
            // both the registry and the file.
            var utcNow = DateTime.UtcNow.ToString("O");
            var safeMachineId = machineId ?? string.Empty;

            using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
            {
                key.SetValue(TrialConsumedValueName, "1");

                // The first machine id and first trial time are written only when blank, so repeat
                // calls keep the originals while still overwriting TrialConsumed and the policy
                // version.
                if (string.IsNullOrWhiteSpace(key.GetValue(FirstMachineIdValueName)?.ToString()))
                {
                    key.SetValue(FirstMachineIdValueName, safeMachineId);
                }

                if (string.IsNullOrWhiteSpace(key.GetValue(FirstTrialUtcValueName)?.ToString()))
                {
                    key.SetValue(FirstTrialUtcValueName, utcNow);
                }

                // Negative versions are stored as 0, so -2 becomes 0; the file below uses the same
                // clamp.
                key.SetValue(TrialPolicyVersionValueName, Math.Max(0, policyVersion));
            }

            var sentinelPath = GetSentinelFilePath();
            // An empty file is treated as unwritten, matching ReadFileConsumed, and is filled with
            // three lines: machine id, timestamp, version. A non-empty file is left as is, even
            // though the registry version above was just overwritten.
            if (!File.Exists(sentinelPath) || new FileInfo(sentinelPath).Length == 0)
            {
                File.WriteAllText(
                    sentinelPath,
                    safeMachineId + Environment.NewLine + utcNow + Environment.NewLine + Math.Max(0, policyVersion));
            }
        }

        /// <summary>
        /// The registry value wins. The file's third line is read only when the key or value is
        /// missing or does not parse, and 0 means no version could be read.
        /// </summary>
        public static int GetTrialPolicyVersion()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    var val = key?.GetValue(TrialPolicyVersionValueName);
                    if (val != null && int.TryParse(val.ToString(), out int version))
                    {
                        return Math.Max(0, version);
                    }
                }
            }
            catch { }

            try
            {
                var path = GetSentinelFilePath();
                if (!File.Exists(path))
                {
                    return 0;
                }

                var lines = File.ReadAllLines(path);
                if (lines.Length >= 3 && int.TryParse(lines[2], out int version))
                {
                    return Math.Max(0, version);
                }
            }
            catch { }

            return 0;
        }

        public static bool IsLegacyMigrationConsumed()
        {
            return ReadRegistryMigrationConsumed() || ReadMigrationFileConsumed();
        }

        public static void MarkLegacyMigrationConsumed(string machineId)
        {
            var utcNow = DateTime.UtcNow.ToString("O");
            var safeMachineId = machineId ?? string.Empty;

            using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
            {
                key.SetValue(LegacyMigrationConsumedValueName, "1");
                key.SetValue(LegacyMigrationUtcValueName, utcNow);
                // Unlike MarkTrialConsumed, this overwrites the timestamp and the migration file
                // on every call and always sets the version to 3.
                key.SetValue(TrialPolicyVersionValueName, 3);
            }

            File.WriteAllText(
                GetMigrationSentinelFilePath(),
                safeMachineId + Environment.NewLine + utcNow + Environment.NewLine + 3);
        }

        public static bool IsLegacySentinel()
        {
            // True only when a trial is consumed, its readable version is below 3 (0 when none is
            // found), and neither store holds a migration mark; after MarkLegacyMigrationConsumed
            // succeeds it returns false.
            return IsTrialConsumed() && GetTrialPolicyVersion() < 3 && !IsLegacyMigrationConsumed();
        }

        private static bool ReadRegistryConsumed()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    // Only the exact string "1" counts; a missing key or value, or any exception
                    // such as denied access, reads as false.
                    return string.Equals(
                        key?.GetValue(TrialConsumedValueName)?.ToString(),
                        "1",
                        StringComparison.Ordinal);
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool ReadFileConsumed()
        {
            try
            {
                var path = GetSentinelFilePath();
                // Any non-empty file counts as consumed; its content is never parsed here.
                return File.Exists(path) && new FileInfo(path).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool ReadRegistryMigrationConsumed()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    return string.Equals(
                        key?.GetValue(LegacyMigrationConsumedValueName)?.ToString(),
                        "1",
                        StringComparison.Ordinal);
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool ReadMigrationFileConsumed()
        {
            try
            {
                var path = GetMigrationSentinelFilePath();
                return File.Exists(path) && new FileInfo(path).Length > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
