/*
 * Creates and migrates the trial part of LicenseStatus. EnsureTrialStarted stamps a 28-day trial
 * only on a status whose trial has not started. ApplyCurrentPolicy upgrades a stored status to
 * schema version 5 and reports whether it changed anything. TryCreateLegacyExtensionFromSentinel
 * builds a fresh 21-day trial when TrialSentinel reports a legacy installation. TrialSentinel
 * keeps the record that the legacy extension was used, outside the status object.
 */
using System;

namespace EvviLin.Licensing
{
    public static class TrialManager
    {
        public const int TrialDays = 28;

        /// <summary>
        /// A null status is replaced by a new one. A status whose trial has already started is
        /// returned unchanged, so repeated calls never extend the trial.
        /// </summary>
        public static LicenseStatus EnsureTrialStarted(LicenseStatus status, string machineId)
        {
            if (status == null)
                status = new LicenseStatus();

            if (!status.IsTrialStarted)
            {
                var now = DateTime.UtcNow;
                status.SchemaVersion = 5;
                status.MachineId = machineId ?? string.Empty;
                status.RemoteMachineId = MachineFingerprint.GetRemoteMachineId();
                status.TrialStartUtc = now;
                status.TrialEndUtc = now.AddDays(TrialDays);
            }

            return status;
        }

        /// <summary>
        /// A trial counts as legacy when its stored length is positive and at most 7.25 days.
        /// Example: exactly 7 days is legacy and 28 days is not. Missing dates, or an end before
        /// the start, are not legacy.
        /// </summary>
        public static bool IsLegacySevenDayTrial(LicenseStatus status)
        {
            if (status == null || !status.TrialStartUtc.HasValue || !status.TrialEndUtc.HasValue)
                return false;

            var duration = (status.TrialEndUtc.Value - status.TrialStartUtc.Value).TotalDays;
            return duration > 0 && duration <= 7.25;
        }

        public static bool ApplyCurrentPolicy(LicenseStatus status, string machineId)
        {
            if (status == null)
                return false;

            var changed = false;
            var legacyMigrationAlreadyConsumed = TrialSentinel.IsLegacyMigrationConsumed();
            var hadLegacySevenDayTrial = IsLegacySevenDayTrial(status);

            // Only unactivated statuses with a legacy trial get this extension, and only while the
            // sentinel shows it unused; the sentinel is then marked so it happens once.
            if (!status.IsActivated && hadLegacySevenDayTrial && !legacyMigrationAlreadyConsumed)
            {
                var now = DateTime.UtcNow;

                // A legacy trial still running is stretched to 28 days from its original start,
                // and one already over restarts with 21 days from now. Example: started 3 days ago
                // and due to end in 4 days, it now ends in 25 days.
                if (status.TrialEndUtc.HasValue && now <= status.TrialEndUtc.Value)
                {
                    status.TrialEndUtc = status.TrialStartUtc.Value.AddDays(TrialDays);
                }
                else
                {
                    status.TrialStartUtc = now;
                    status.TrialEndUtc = now.AddDays(21);
                }

                TrialSentinel.MarkLegacyMigrationConsumed(machineId);
                changed = true;
            }

            if (string.IsNullOrWhiteSpace(status.RemoteMachineId))
            {
                status.RemoteMachineId = MachineFingerprint.GetRemoteMachineId();
                changed = true;
            }

            // Statuses below schema 4 that were remotely validated get LastRemoteSuccessUtc
            // back-filled from the last check. Unless they are revoked or in a blocking state,
            // they are also marked authorized, and changed is set even if no field moved.
            if (status.SchemaVersion < 4 && status.RemoteEverValidated)
            {
                if (!status.LastRemoteSuccessUtc.HasValue && status.LastRemoteCheckUtc.HasValue)
                    status.LastRemoteSuccessUtc = status.LastRemoteCheckUtc;

                var remoteStatus = (status.RemoteStatus ?? string.Empty).Trim().ToLowerInvariant();
                var hasExplicitBlockingState = status.RemoteRevoked ||
                                               remoteStatus == "revoked" ||
                                               remoteStatus == "blocked" ||
                                               remoteStatus == "suspended" ||
                                               remoteStatus == "expired";

                if (!hasExplicitBlockingState && !status.RemoteAuthorized)
                    status.RemoteAuthorized = true;

                changed = true;
            }

            if (status.SchemaVersion != 5)
            {
                status.SchemaVersion = 5;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Returns false with a null status when no legacy sentinel exists. Otherwise it builds an
        /// unactivated 21-day trial starting now and marks the legacy migration consumed.
        /// </summary>
        public static bool TryCreateLegacyExtensionFromSentinel(string machineId, out LicenseStatus status)
        {
            status = null;
            if (!TrialSentinel.IsLegacySentinel())
                return false;

            var now = DateTime.UtcNow;
            status = new LicenseStatus
            {
                SchemaVersion = 5,
                IsActivated = false,
                MachineId = machineId ?? string.Empty,
                RemoteMachineId = MachineFingerprint.GetRemoteMachineId(),
                TrialStartUtc = now,
                TrialEndUtc = now.AddDays(21),
                LastCheckUtc = now
            };

            TrialSentinel.MarkLegacyMigrationConsumed(machineId);
            return true;
        }

        /// <summary>
        /// A null status is invalid; otherwise LicenseStatus.IsTrialActive decides, using the
        /// current UTC time.
        /// </summary>
        public static bool IsTrialValid(LicenseStatus status)
        {
            if (status == null) return false;
            return status.IsTrialActive(DateTime.UtcNow);
        }
    }
}
