/*
 * Defines the shared types for a remote license check: lowercase string state codes, a decision
 * outcome, a management mode, and a provider interface whose two Try methods take a request plus
 * the current LicenseStatus and return either an update or an error message through out
 * parameters.
 */
namespace EvviLin.Licensing
{
    internal static class RemoteLicenseState
    {
        public const string Unknown = "unknown";
        public const string Active = "active";
        public const string Suspended = "suspended";
        public const string Revoked = "revoked";
        public const string Expired = "expired";
        public const string Blocked = "blocked";
    }

    internal enum RemoteLicenseDecision
    {
        /// <summary>
        /// NotConfigured has value 0, so it is the default of an uninitialized decision.
        /// </summary>
        NotConfigured,
        Neutral,
        Authorized,
        Blocked
    }

    internal enum RemoteManagementMode
    {
        /// <summary>
        /// Disabled has value 0, so it is the default of an uninitialized mode.
        /// </summary>
        Disabled,
        Observe,
        Enforce
    }

    internal interface IRemoteLicenseProvider
    {
        bool IsConfigured { get; }

        bool TryCheck(
            RemoteLicenseCheckRequest request,
            LicenseStatus currentStatus,
            out RemoteLicenseUpdate update,
            out string errorMessage);

        bool TryActivate(
            RemoteLicenseActivateRequest request,
            LicenseStatus currentStatus,
            out RemoteLicenseUpdate update,
            out string errorMessage);
    }
}
