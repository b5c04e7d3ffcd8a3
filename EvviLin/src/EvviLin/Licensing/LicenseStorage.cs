/*
 * Persists LicenseStatus as protected text in a file under the common application data folder and
 * keeps an identical copy in the current user's registry. Save stamps LastCheckUtc, protects the
 * status and writes both copies. Load unprotects the file and then requires the registry copy to
 * match it exactly, so a file present without the matching registry value is rejected. Any failure
 * inside Load surfaces as one InvalidOperationException that wraps the cause.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace EvviLin.Licensing
{
    public static class LicenseStorage
    {
        private const string CompanyFolderName = "BELRAVEL Electric Tools";
        private const string LicenseFileName = "license.dat";

        private const string RegistryKeyPath = @"Software\BELRAVEL Electric Tools";
        private const string RegistryValueName = "LicenseMirror";

        public static string GetLicenseFilePath()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                CompanyFolderName
            );

            // CreateDirectory does nothing if the folder already exists, so every call, including
            // the read-only ExistsOnDisk, leaves the folder in place.
            Directory.CreateDirectory(folder);

            return Path.Combine(folder, LicenseFileName);
        }

        public static bool ExistsOnDisk()
        {
            return File.Exists(GetLicenseFilePath());
        }

        public static bool ExistsInRegistry()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    if (key == null) return false;

                    object value = key.GetValue(RegistryValueName);

                    // A value that is present but blank counts as absent.
                    return value != null && !string.IsNullOrWhiteSpace(value.ToString());
                }
            }
            catch
            {
                // Any registry error is reported as the mirror being absent rather than thrown.
                return false;
            }
        }

        public static LicenseStatus Load()
        {
            string path = GetLicenseFilePath();

            if (!File.Exists(path))
            {
                // A missing file yields a default status (not activated, no trial) instead of an
                // error, and the registry mirror is not consulted in that case.
                return new LicenseStatus();
            }

            try
            {
                string protectedText = File.ReadAllText(path);

                string error;
                LicenseStatus status;
                if (!LicenseCrypto.TryUnprotect(protectedText, out status, out error))
                {
                    throw new InvalidOperationException(error);
                }

                // Runs after unprotecting, so a file that cannot be unprotected reports that error
                // rather than a mirror mismatch.
                ValidateRegistryMirror(protectedText);

                return status;
            }
            catch (Exception ex)
            {
                // Wraps both unprotect and mirror errors behind a Portuguese prefix meaning
                // invalid or tampered license, keeping the original exception as the inner one.
                throw new InvalidOperationException(
                    "Licença inválida ou adulterada. " + ex.Message,
                    ex
                );
            }
        }

        public static void Save(LicenseStatus status)
        {
            // A null status is ignored without writing anything.
            if (status == null) return;

            // Set on the caller's object before protecting, so the timestamp is both stored and
            // visible to the caller.
            status.LastCheckUtc = DateTime.UtcNow;

            string protectedText = LicenseCrypto.Protect(status);

            // The file is written before the registry copy; if the mirror write throws, the file
            // already holds the new text and the next Load fails the mirror comparison.
            File.WriteAllText(GetLicenseFilePath(), protectedText);

            SaveRegistryMirror(protectedText);
        }

        private static void SaveRegistryMirror(string protectedText)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
            {
                key.SetValue(RegistryValueName, protectedText);
            }
        }

        private static void ValidateRegistryMirror(string fileValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
            {
                string registryValue = key?.GetValue(RegistryValueName)?.ToString();

                if (string.IsNullOrWhiteSpace(registryValue))
                {
                    throw new InvalidOperationException(
                        "Espelho da licença não encontrado no Registro do Windows."
                    );
                }

                // Ordinal comparison of the whole protected text, so any character difference
                // fails.
                if (!string.Equals(fileValue, registryValue, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Os dados da licença divergem do espelho de segurança."
                    );
                }
            }
        }
    }
}
