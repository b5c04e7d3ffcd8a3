/*
 * Decides whether a remotely managed license may be used. It combines a pluggable provider that
 * talks to the license server with a LicenseStatus that caches the server's last answer.
 * TryActivateRemote does a one-off activation. EvaluateAndRefresh is the recurring check: it
 * contacts the provider only when the schedule stored in the status allows, records either the
 * answer or a failure with exponential backoff, then derives the decision from the cached fields
 * alone. Both paths change the status object passed in, so any saving must happen after they
 * return. LicensePolicy flags choose between a mode where Blocked is softened to Neutral and an
 * enforce mode that judges strictly once a signed answer has established authority.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using Autodesk.Revit.ApplicationServices;

namespace EvviLin.Licensing
{
    internal static class RemoteLicenseService
    {
        /// <summary>
        /// Shared by every call: set by the factory when the type initializes and replaceable
        /// through SetProvider.
        /// </summary>
        private static IRemoteLicenseProvider _provider = RemoteLicenseProviderFactory.CreateDefault();

        /// <summary>
        /// Passing null installs a DisabledRemoteLicenseProvider, so this method never leaves the
        /// field null.
        /// </summary>
        public static void SetProvider(IRemoteLicenseProvider provider)
        {
            _provider = provider ?? new DisabledRemoteLicenseProvider();
        }

        /// <summary>
        /// True only when policy enables remote management and the current provider reports itself
        /// configured; TryActivateRemote checks the same three conditions first.
        /// </summary>
        public static bool IsConfiguredForActivation
        {
            get
            {
                return LicensePolicy.RemoteManagementEnabled &&
                       _provider != null &&
                       _provider.IsConfigured;
            }
        }

        /// <summary>
        /// Activates a key on the server and, on success, writes the answer into status. It returns
        /// false with a user-facing Portuguese message at the first failed precondition, provider
        /// failure or refusal.
        /// </summary>
        public static bool TryActivateRemote(
            string licenseKey,
            LicenseStatus status,
            string legacyMachineId,
            string remoteMachineId,
            out string errorMessage)
        {
            errorMessage = string.Empty;

            if (!LicensePolicy.RemoteManagementEnabled ||
                _provider == null ||
                !_provider.IsConfigured)
            {
                errorMessage = "Servidor remoto de licença não configurado.";
                return false;
            }

            if (status == null)
            {
                errorMessage = "Estado local da licença indisponível.";
                return false;
            }

            // In enforce mode activation is refused until RemoteEnforcementReady holds, matching
            // the message that a trusted RSA public key must be compiled into the plugin.
            if (LicensePolicy.RemoteEnforcementEnabled &&
                !LicensePolicy.RemoteEnforcementReady)
            {
                errorMessage = "O modo Enforce não está pronto: a chave pública RSA confiável precisa estar compilada no plugin.";
                return false;
            }

            // The key is trimmed and null ids become empty strings, so these request fields are
            // never null.
            var request = new RemoteLicenseActivateRequest
            {
                LicenseKey = (licenseKey ?? string.Empty).Trim(),
                LegacyMachineId = legacyMachineId ?? string.Empty,
                RemoteMachineId = remoteMachineId ?? string.Empty,
                PluginVersion = GetPluginVersion(),
                RevitVersion = GetRevitVersion()
            };

            RemoteLicenseUpdate update;
            string error;
            // A provider failure without error text falls back to a generic message.
            if (!_provider.TryActivate(request, status, out update, out error))
            {
                errorMessage = error ?? "Não foi possível ativar a licença remota.";
                return false;
            }

            if (update == null)
            {
                errorMessage = "O servidor não retornou o estado da licença.";
                return false;
            }

            // A denied, revoked or blocking answer (suspended, revoked, expired or blocked after
            // normalization) is rejected before ApplyUpdate, so none of the fields set below are
            // written for a refused activation.
            var remoteStatus = NormalizeStatus(update);
            if (!update.Authorized || update.Revoked || IsBlockingStatus(remoteStatus))
            {
                errorMessage = string.IsNullOrWhiteSpace(update.Message)
                    ? "Licença remota não autorizada."
                    : update.Message;
                return false;
            }

            var now = DateTime.UtcNow;
            ApplyUpdate(status, update, now);
            // Written after ApplyUpdate, which does not touch RemoteMachineId, so the id sent in
            // the request is the one recorded.
            status.RemoteMachineId = remoteMachineId ?? string.Empty;
            // Authority is set only when enforce mode is ready and the answer is signature-valid
            // with a license id.
            EstablishEnforcementAuthorityIfTrusted(status, update, now);
            status.RemoteLastDecision = RemoteLicenseDecision.Authorized.ToString();
            return true;
        }

        /// <summary>
        /// Returns NotConfigured when remote management is off and Blocked for a null status.
        /// Otherwise it may contact the server, then judges the cached status. The decision is
        /// always stored as text in RemoteLastDecision before returning.
        /// </summary>
        public static RemoteLicenseDecision EvaluateAndRefresh(
            LicenseStatus status,
            string legacyMachineId,
            string remoteMachineId,
            out string message)
        {
            message = string.Empty;

            if (!LicensePolicy.RemoteManagementEnabled)
                return RemoteLicenseDecision.NotConfigured;

            if (status == null)
                return RemoteLicenseDecision.Blocked;

            var now = DateTime.UtcNow;

            // Enforce mode without a trusted key never contacts the server. It judges the cache
            // strictly only if an earlier signed answer established authority; otherwise it uses
            // the migration rules, which return only Authorized or Neutral.
            if (LicensePolicy.RemoteEnforcementEnabled &&
                !LicensePolicy.RemoteEnforcementReady)
            {
                message = "O modo Enforce não está pronto: a chave pública RSA confiável não está compilada no plugin.";
                var cachedOrMigration = status.RemoteEnforcementAuthorityEstablished
                    ? EvaluateCachedState(status, now)
                    : EvaluatePreEnforcementMigrationState(status, now);
                status.RemoteLastDecision = cachedOrMigration.ToString();
                return cachedOrMigration;
            }

            // With no usable provider, a status that already has a remote license id is still
            // judged from the cache in enforce mode, instead of being reported as NotConfigured.
            if (_provider == null || !_provider.IsConfigured)
            {
                if (LicensePolicy.RemoteEnforcementEnabled && IsRemotelyManaged(status))
                {
                    message = BuildOfflineFailureMessage(status, now);
                    var blocked = status.RemoteEnforcementAuthorityEstablished
                        ? EvaluateCachedState(status, now)
                        : EvaluatePreEnforcementMigrationState(status, now);
                    status.RemoteLastDecision = blocked.ToString();
                    return blocked;
                }

                return RemoteLicenseDecision.NotConfigured;
            }

            // The first stored remote id is kept. A later, different remoteMachineId does not
            // replace it here, though BuildRequest still sends the new value.
            if (string.IsNullOrWhiteSpace(status.RemoteMachineId))
                status.RemoteMachineId = remoteMachineId ?? string.Empty;

            if (ShouldAttemptRemoteCheck(status, now))
            {
                // ApplyUpdate and RegisterFailure both set this again; setting it first means the
                // attempt is recorded even if the provider throws.
                status.LastRemoteAttemptUtc = now;

                RemoteLicenseUpdate update;
                string error;
                var request = BuildRequest(status, legacyMachineId, remoteMachineId);

                // A reported success without an update object counts as a failure and feeds the
                // backoff.
                if (_provider.TryCheck(request, status, out update, out error) &&
                    update != null)
                {
                    ApplyUpdate(status, update, now);
                    EstablishEnforcementAuthorityIfTrusted(status, update, now);
                    message = update.Message ?? string.Empty;
                }
                else
                {
                    RegisterFailure(status, now);
                    message = error ?? string.Empty;
                }
            }
            else if (!string.IsNullOrWhiteSpace(status.RemoteMessage))
            {
                message = status.RemoteMessage;
            }

            RemoteLicenseDecision decision;
            // In enforce mode, until a signed answer has established authority, the migration
            // rules apply and can never produce Blocked.
            if (LicensePolicy.RemoteEnforcementEnabled && !status.RemoteEnforcementAuthorityEstablished)
                decision = EvaluatePreEnforcementMigrationState(status, now);
            else
                decision = EvaluateCachedState(status, now);

            // A Blocked result not explained by revocation, a blocking status or a passed validity
            // date gets the offline explanation, replacing any server or provider text.
            if (LicensePolicy.RemoteEnforcementEnabled &&
                decision == RemoteLicenseDecision.Blocked &&
                !HasExplicitBlockingState(status, now))
            {
                message = BuildOfflineFailureMessage(status, now);
            }

            status.RemoteLastDecision = decision.ToString();

            // Outside enforce mode the caller receives Neutral, while RemoteLastDecision still
            // records Blocked.
            if (!LicensePolicy.RemoteEnforcementEnabled && decision == RemoteLicenseDecision.Blocked)
                return RemoteLicenseDecision.Neutral;

            return decision;
        }

        /// <summary>
        /// A null status yields empty ids, null trial dates and schema version 5. TrialConsumed is
        /// read from TrialSentinel on every request.
        /// </summary>
        private static RemoteLicenseCheckRequest BuildRequest(
            LicenseStatus status,
            string legacyMachineId,
            string remoteMachineId)
        {
            return new RemoteLicenseCheckRequest
            {
                ProtocolVersion = 1,
                SchemaVersion = status != null ? status.SchemaVersion : 5,
                LegacyMachineId = legacyMachineId ?? string.Empty,
                RemoteMachineId = remoteMachineId ?? string.Empty,
                LocalLicenseCode = status == null ? string.Empty : (status.LicenseCode ?? string.Empty),
                RemoteLicenseId = status == null ? string.Empty : (status.RemoteLicenseId ?? string.Empty),
                PluginVersion = GetPluginVersion(),
                RevitVersion = GetRevitVersion(),
                LocalTrialStartUtc = status == null ? (DateTime?)null : status.TrialStartUtc,
                LocalTrialEndUtc = status == null ? (DateTime?)null : status.TrialEndUtc,
                TrialConsumed = TrialSentinel.IsTrialConsumed()
            };
        }

        /// <summary>
        /// A scheduled NextRemoteAttemptUtc takes precedence. Otherwise the interval is measured
        /// from the last success, else from the last check, and a status never checked is due at
        /// once. Example: with a 12-hour interval and a last success at 08:00, a call at 19:00
        /// skips the check and one at 20:00 makes it.
        /// </summary>
        private static bool ShouldAttemptRemoteCheck(LicenseStatus status, DateTime now)
        {
            if (status == null)
                return false;

            if (status.NextRemoteAttemptUtc.HasValue)
                return now >= status.NextRemoteAttemptUtc.Value;

            DateTime? baseline = status.LastRemoteSuccessUtc ?? status.LastRemoteCheckUtc;
            if (!baseline.HasValue) return true;

            return (now - baseline.Value) >= LicensePolicy.RemoteCheckInterval;
        }

        /// <summary>
        /// Copies a successful answer into status and schedules the next check, using
        /// TrialRemoteCheckInterval when the plan is "trial" (case-insensitive). Resetting the
        /// failure counter ends any backoff.
        /// </summary>
        private static void ApplyUpdate(
            LicenseStatus status,
            RemoteLicenseUpdate update,
            DateTime now)
        {
            // Every successful update marks the status as validated and stamps check, attempt and
            // success with the same instant.
            status.RemoteEverValidated = true;
            status.LastRemoteCheckUtc = now;
            status.LastRemoteAttemptUtc = now;
            status.LastRemoteSuccessUtc = now;
            bool isTrial = string.Equals(update.Plan ?? string.Empty, "trial", StringComparison.OrdinalIgnoreCase);
            status.NextRemoteAttemptUtc = now + (isTrial ? LicensePolicy.TrialRemoteCheckInterval : LicensePolicy.RemoteCheckInterval);
            status.ConsecutiveRemoteFailures = 0;
            status.RemoteRevoked = update.Revoked;
            // Revocation overrides authorization, so the cached flag is false for a revoked
            // license even when the server sent authorized.
            status.RemoteAuthorized = update.Authorized && !update.Revoked;
            // A blank license id keeps the stored one, so a single reply without an id does not
            // make the license unmanaged.
            if (!string.IsNullOrWhiteSpace(update.LicenseId))
                status.RemoteLicenseId = update.LicenseId.Trim();
            status.RemoteSignatureValid = update.SignatureValid;
            status.RemoteServerIssuedAtUtc = update.ServerIssuedAtUtc;
            status.RemoteStatus = NormalizeStatus(update);
            status.RemotePlan = update.Plan ?? string.Empty;
            status.RemoteMessage = update.Message ?? string.Empty;

            // Trial dates are taken only from signed trial answers that carry a validity date. If
            // the answer has no start, the local start is kept, or now is used when there is none.
            if (isTrial && update.SignatureValid && update.ValidUntilUtc.HasValue)
            {
                if (update.TrialStartUtc.HasValue)
                    status.TrialStartUtc = update.TrialStartUtc;
                else if (!status.TrialStartUtc.HasValue)
                    status.TrialStartUtc = now;

                status.TrialEndUtc = update.ValidUntilUtc;

                // The sentinel is marked only when the status carries a local machine id.
                if (!string.IsNullOrWhiteSpace(status.MachineId))
                    TrialSentinel.MarkTrialConsumed(status.MachineId, 3);
            }

            status.RemoteValidUntilUtc = update.ValidUntilUtc;

            // Grace lasts OfflineGracePeriod from now only for an authorized, non-blocking answer.
            // Otherwise it ends now, and EvaluateCachedState already blocks such a status before
            // it looks at grace.
            if (status.RemoteAuthorized && !IsBlockingStatus(status.RemoteStatus))
                status.OfflineGraceUntilUtc = now + LicensePolicy.OfflineGracePeriod;
            else
                status.OfflineGraceUntilUtc = now;
        }

        /// <summary>
        /// Counts a failed check and schedules the next attempt after an exponential delay; a
        /// negative stored count is treated as zero before incrementing.
        /// </summary>
        private static void RegisterFailure(LicenseStatus status, DateTime now)
        {
            status.LastRemoteAttemptUtc = now;
            status.ConsecutiveRemoteFailures = Math.Max(0, status.ConsecutiveRemoteFailures) + 1;
            TimeSpan delay = CalculateFailureBackoff(status.ConsecutiveRemoteFailures);
            status.NextRemoteAttemptUtc = now + delay;
        }

        /// <summary>
        /// The delay is RemoteFailureBackoffInitial times 2^(failures−1), with the exponent capped
        /// at 10 and the result capped at RemoteFailureBackoffMaximum. Example: with a 5-minute
        /// initial value, failures 1, 2 and 3 give 5, 10 and 20 minutes. Zero or negative counts
        /// are treated as 1.
        /// </summary>
        private static TimeSpan CalculateFailureBackoff(int consecutiveFailures)
        {
            int safeFailures = Math.Max(1, consecutiveFailures);
            double multiplier = Math.Pow(2, Math.Min(10, safeFailures - 1));
            return TimeSpan.FromMinutes(Math.Min(LicensePolicy.RemoteFailureBackoffInitial.TotalMinutes * multiplier, LicensePolicy.RemoteFailureBackoffMaximum.TotalMinutes));
        }

        /// <summary>
        /// Revocation always yields "revoked". A recognised status is kept after trimming and
        /// lower-casing. Anything else, including empty, becomes "active" or "suspended" depending
        /// on Authorized. Example: " Expired " becomes "expired", and "pending" with Authorized
        /// false becomes "suspended".
        /// </summary>
        private static string NormalizeStatus(RemoteLicenseUpdate update)
        {
            if (update == null) return "unknown";
            if (update.Revoked) return "revoked";

            string status = (update.Status ?? string.Empty).Trim().ToLowerInvariant();
            if (status == "unknown" || status == "active" || status == "suspended" ||
                status == "revoked" || status == "expired" || status == "blocked")
                return status;

            return update.Authorized ? "active" : "suspended";
        }

        /// <summary>
        /// Comparison is case-insensitive; null, "active" and "unknown" are not blocking.
        /// </summary>
        private static bool IsBlockingStatus(string status)
        {
            return string.Equals(status, "suspended", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(status, "revoked", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(status, "blocked", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strict evaluation of the cache, checked in this order. A status without a remote license
        /// id is Neutral. Revocation or a blocking status is Blocked. A never-validated status is
        /// Neutral. Missing authorization or a passed validity date is Blocked. Only a status still
        /// inside its offline grace is Authorized.
        /// </summary>
        private static RemoteLicenseDecision EvaluateCachedState(LicenseStatus status, DateTime now)
        {
            if (status == null) return RemoteLicenseDecision.Blocked;

            if (!IsRemotelyManaged(status))
                return RemoteLicenseDecision.Neutral;

            if (status.RemoteRevoked || IsBlockingStatus(status.RemoteStatus))
                return RemoteLicenseDecision.Blocked;

            if (!status.RemoteEverValidated)
                return RemoteLicenseDecision.Neutral;

            if (!status.RemoteAuthorized)
                return RemoteLicenseDecision.Blocked;

            if (status.RemoteValidUntilUtc.HasValue && now > status.RemoteValidUntilUtc.Value)
                return RemoteLicenseDecision.Blocked;

            if (status.OfflineGraceUntilUtc.HasValue && now <= status.OfflineGraceUntilUtc.Value)
                return RemoteLicenseDecision.Authorized;

            return RemoteLicenseDecision.Blocked;
        }

        private static bool IsRemotelyManaged(LicenseStatus status)
        {
            return status != null && !string.IsNullOrWhiteSpace(status.RemoteLicenseId);
        }

        /// <summary>
        /// Sets the authority flag once all conditions hold. Nothing here ever clears it, so later
        /// evaluations keep using the strict cached rules.
        /// </summary>
        private static void EstablishEnforcementAuthorityIfTrusted(
            LicenseStatus status,
            RemoteLicenseUpdate update,
            DateTime now)
        {
            if (status == null || update == null)
                return;

            if (!LicensePolicy.RemoteEnforcementEnabled ||
                !LicensePolicy.RemoteEnforcementReady ||
                !update.SignatureValid ||
                string.IsNullOrWhiteSpace(update.LicenseId))
            {
                return;
            }

            status.RemoteEnforcementAuthorityEstablished = true;
            status.RemoteEnforcementEstablishedUtc = now;
        }

        /// <summary>
        /// Evaluation used in enforce mode before authority exists. Only a signed, authorized,
        /// non-blocking cached answer that is within its validity and its offline grace gives
        /// Authorized. Every other case, including revoked or expired ones, is Neutral.
        /// </summary>
        private static RemoteLicenseDecision EvaluatePreEnforcementMigrationState(
            LicenseStatus status,
            DateTime now)
        {
            if (status == null || !IsRemotelyManaged(status))
                return RemoteLicenseDecision.Neutral;

            if (status.RemoteAuthorized &&
                !status.RemoteRevoked &&
                !IsBlockingStatus(status.RemoteStatus) &&
                status.RemoteSignatureValid)
            {
                if (status.RemoteValidUntilUtc.HasValue && now > status.RemoteValidUntilUtc.Value)
                    return RemoteLicenseDecision.Neutral;

                if (status.OfflineGraceUntilUtc.HasValue && now <= status.OfflineGraceUntilUtc.Value)
                    return RemoteLicenseDecision.Authorized;
            }

            return RemoteLicenseDecision.Neutral;
        }

        /// <summary>
        /// True when the block comes from the server's own recorded state (revocation, a blocking
        /// status or a passed validity date) rather than from missing contact.
        /// </summary>
        private static bool HasExplicitBlockingState(LicenseStatus status, DateTime now)
        {
            if (status == null)
                return false;

            if (status.RemoteRevoked || IsBlockingStatus(status.RemoteStatus))
                return true;

            return status.RemoteValidUntilUtc.HasValue && now > status.RemoteValidUntilUtc.Value;
        }

        /// <summary>
        /// Picks the explanation in priority order: passed validity, then exhausted offline grace,
        /// then still within grace. A status with neither date set gets the last message.
        /// </summary>
        private static string BuildOfflineFailureMessage(LicenseStatus status, DateTime now)
        {
            if (status == null)
                return "Não foi possível validar a licença remota.";

            if (status.RemoteValidUntilUtc.HasValue && now > status.RemoteValidUntilUtc.Value)
                return "A validade da licença remota expirou.";

            if (status.OfflineGraceUntilUtc.HasValue && now > status.OfflineGraceUntilUtc.Value)
                return "Não foi possível validar a licença no servidor e o período offline permitido foi esgotado. Conecte este computador à Internet e tente novamente.";

            return "Não foi possível consultar o servidor de licença. A licença continua válida dentro do período offline permitido.";
        }

        /// <summary>
        /// Reads the version of the assembly that defines the Revit Application type; any exception
        /// yields an empty string, so building a request does not fail here.
        /// </summary>
        private static string GetRevitVersion()
        {
            try
            {
                var version = typeof(Autodesk.Revit.ApplicationServices.Application).Assembly.GetName().Version;
                return version != null ? version.ToString() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetPluginVersion()
        {
            // The same plugin version text is sent in both activation and check requests.
            return EvviLin.Updates.BelravelVersion.CurrentText;
        }
    }
}
