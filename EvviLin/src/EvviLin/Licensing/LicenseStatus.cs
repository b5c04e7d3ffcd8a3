/*
 * Holds the persisted license state: the activation flag, the trial window, the local code and
 * machine id, and the outcome and timing of remote checks. LicenseStorage protects and unprotects
 * it through LicenseCrypto. The trial helpers compare TrialEndUtc against a UTC time supplied by
 * the caller, so they can be evaluated for any moment.
 */
using System;

namespace EvviLin.Licensing
{
    public class LicenseStatus
    {
        public int SchemaVersion { get; set; }
        public bool IsActivated { get; set; }
        public DateTime? TrialStartUtc { get; set; }
        public DateTime? TrialEndUtc { get; set; }
        public string LicenseCode { get; set; } = string.Empty;
        public DateTime? LastCheckUtc { get; set; }
        public string MachineId { get; set; } = string.Empty;

        public bool RemoteEverValidated { get; set; }
        public bool RemoteAuthorized { get; set; }
        public bool RemoteRevoked { get; set; }
        public string RemoteMachineId { get; set; } = string.Empty;
        public string RemoteLicenseId { get; set; } = string.Empty;
        public string RemoteStatus { get; set; } = string.Empty;
        public string RemotePlan { get; set; } = string.Empty;
        public string RemoteMessage { get; set; } = string.Empty;
        public bool RemoteSignatureValid { get; set; }
        public DateTime? RemoteServerIssuedAtUtc { get; set; }
        public bool RemoteEnforcementAuthorityEstablished { get; set; }
        public DateTime? RemoteEnforcementEstablishedUtc { get; set; }
        public DateTime? LastRemoteCheckUtc { get; set; }
        public DateTime? LastRemoteAttemptUtc { get; set; }
        public DateTime? LastRemoteSuccessUtc { get; set; }
        public DateTime? NextRemoteAttemptUtc { get; set; }
        public int ConsecutiveRemoteFailures { get; set; }
        public DateTime? RemoteValidUntilUtc { get; set; }
        public DateTime? OfflineGraceUntilUtc { get; set; }
        public string RemoteLastDecision { get; set; } = string.Empty;

        public bool IsTrialStarted
        {
            get { return TrialStartUtc.HasValue; }
        }

        public bool IsTrialActive(DateTime utcNow)
        {
            // An activated license never reports an active trial, even if the trial end is still
            // in the future.
            if (IsActivated) return false;
            if (!TrialEndUtc.HasValue) return false;

            // The end instant itself still counts as inside the trial.
            return utcNow <= TrialEndUtc.Value;
        }

        public int RemainingTrialDays(DateTime utcNow)
        {
            // Unlike IsTrialActive, this ignores IsActivated and looks only at the end date.
            if (!TrialEndUtc.HasValue) return 0;

            TimeSpan remaining = TrialEndUtc.Value - utcNow;

            // Covers both an expired trial and the exact end moment.
            if (remaining.TotalDays <= 0) return 0;

            // Partial days round up: 1.2 days left gives 2, and 0.01 days gives 1.
            return (int)Math.Ceiling(remaining.TotalDays);
        }
    }
}
