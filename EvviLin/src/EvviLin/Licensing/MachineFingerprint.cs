/*
 * Derives machine identifiers by hashing the Windows MachineGuid, read from the local-machine
 * registry, with fixed suffixes into upper-case SHA-256 hex strings. The legacy id also mixes in
 * the computer name, so renaming the machine changes it. The remote id uses only the normalized
 * GUID and falls back to the legacy id when the GUID cannot be read. GetMachineId returns the
 * legacy form.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace EvviLin.Licensing
{
    public static class MachineFingerprint
    {
        public static string GetMachineId()
        {
            return GetLegacyMachineId();
        }

        public static string GetLegacyMachineId()
        {
            string machineGuid = ReadMachineGuid();
            string machineName = Environment.MachineName ?? string.Empty;

            string raw = string.Format(
                "{0}|{1}|BELRAVEL_ELECTRIC_TOOLS",
                machineGuid,
                machineName
            );

            // Always 64 upper-case hex characters, since SHA-256 yields 32 bytes.
            return Sha256Hex(raw);
        }

        public static string GetRemoteMachineId()
        {
            string machineGuid = ReadMachineGuid();

            // ReadMachineGuid returns this placeholder on every failure, so the check catches the
            // unreadable case.
            if (string.IsNullOrWhiteSpace(machineGuid) ||
                string.Equals(machineGuid, "UNKNOWN_MACHINE_GUID", StringComparison.OrdinalIgnoreCase))
            {
                return GetLegacyMachineId();
            }

            string raw = string.Format(
                "{0}|BELRAVEL_ELECTRIC_TOOLS|REMOTE_V2",
                machineGuid.Trim().ToUpperInvariant()
            );

            return Sha256Hex(raw);
        }

        private static string ReadMachineGuid()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography"))
                {
                    object value = key?.GetValue("MachineGuid");
                    // A missing key or value gives the same placeholder as an exception does, so
                    // callers see every failure the same way.
                    return value?.ToString() ?? "UNKNOWN_MACHINE_GUID";
                }
            }
            catch
            {
                return "UNKNOWN_MACHINE_GUID";
            }
        }

        private static string Sha256Hex(string text)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                return BytesToHex(bytes);
            }
        }

        private static string BytesToHex(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return string.Empty;

            StringBuilder sb = new System.Text.StringBuilder(bytes.Length * 2);

            for (int i = 0; i < bytes.Length; i++)
            {
                // The "X2" format gives two upper-case digits per byte; for example, 10 becomes
                // "0A".
                sb.Append(bytes[i].ToString("X2"));
            }

            return sb.ToString();
        }
    }
}
