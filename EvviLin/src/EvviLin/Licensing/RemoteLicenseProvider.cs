/*
 * Chooses the remote license provider and defines the data it exchanges. The factory loads client
 * options and returns the HTTP provider only when they are configured; otherwise it returns a
 * provider whose calls always fail with a message. A check request reports local state and both
 * machine ids, and an activate request sends a license key. An update carries the server's
 * decision, validity dates, issue time and signature data.
 */
using System;

namespace EvviLin.Licensing
{
    internal static class RemoteLicenseProviderFactory
    {
        /// <summary>
        /// Reads the config file on every call, so a changed file takes effect the next time a
        /// provider is created.
        /// </summary>
        public static IRemoteLicenseProvider CreateDefault()
        {
            RemoteLicenseClientOptions options = RemoteLicenseClientOptions.Load();
            // Covers a missing file, a malformed file and a BaseUrl that fails the scheme rule.
            if (!options.IsConfigured)
                return new DisabledRemoteLicenseProvider();

            return new HttpRemoteLicenseProvider(options);
        }
    }

    internal sealed class RemoteLicenseCheckRequest
    {
        public int ProtocolVersion { get; set; }
        public int SchemaVersion { get; set; }
        public string LegacyMachineId { get; set; } = string.Empty;
        public string RemoteMachineId { get; set; } = string.Empty;
        public string LocalLicenseCode { get; set; } = string.Empty;
        public string RemoteLicenseId { get; set; } = string.Empty;
        public string PluginVersion { get; set; } = string.Empty;
        public string RevitVersion { get; set; } = string.Empty;
        public DateTime? LocalTrialStartUtc { get; set; }
        public DateTime? LocalTrialEndUtc { get; set; }
        public bool TrialConsumed { get; set; }
    }

    internal sealed class RemoteLicenseActivateRequest
    {
        public string LicenseKey { get; set; } = string.Empty;
        public string RemoteMachineId { get; set; } = string.Empty;
        public string LegacyMachineId { get; set; } = string.Empty;
        public string PluginVersion { get; set; } = string.Empty;
        public string RevitVersion { get; set; } = string.Empty;
    }

    internal sealed class RemoteLicenseUpdate
    {
        public bool Authorized { get; set; }
        public bool Revoked { get; set; }
        public string LicenseId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Plan { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public DateTime? TrialStartUtc { get; set; }
        public DateTime? ValidUntilUtc { get; set; }
        public string SignedPayload { get; set; } = string.Empty;
        public string ServerSignature { get; set; } = string.Empty;
        public bool SignatureValid { get; set; }
        public DateTime? ServerIssuedAtUtc { get; set; }
    }

    internal sealed class DisabledRemoteLicenseProvider : IRemoteLicenseProvider
    {
        public bool IsConfigured
        {
            // Always false, which matches the factory's reason for choosing this class.
            get { return false; }
        }

        public bool TryCheck(
            RemoteLicenseCheckRequest request,
            LicenseStatus currentStatus,
            out RemoteLicenseUpdate update,
            out string errorMessage)
        {
            // Returns false with a null update and a Portuguese message meaning remote management
            // is not yet configured, so callers must check the result before using update.
            update = null;
            errorMessage = "Gestão remota ainda não configurada.";
            return false;
        }

        public bool TryActivate(
            RemoteLicenseActivateRequest request,
            LicenseStatus currentStatus,
            out RemoteLicenseUpdate update,
            out string errorMessage)
        {
            // Fails the same way as TryCheck, with a message meaning the remote server is not
            // configured.
            update = null;
            errorMessage = "Servidor remoto não configurado.";
            return false;
        }
    }
}
