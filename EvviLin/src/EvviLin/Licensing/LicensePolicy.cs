/*
 * Central licensing constants: schema and protocol versions, trial lengths, the server's RSA
 * public key in XML form, and the timing windows for remote checks, offline grace and failure
 * backoff. The three read-only properties take their flags from RemoteMode alone, so changing that
 * one field switches remote management and enforcement together.
 */
namespace EvviLin.Licensing
{
    internal static class LicensePolicy
    {
        public const int CurrentSchemaVersion = 5;
        public const int TrialDays = 28;
        public const int TrialPolicyVersion = 3;
        public const int LegacyTrialDays = 7;
        public const int LegacyTrialExtensionDays = 21;
        public const int RemoteProtocolVersion = 1;
        /// <summary>
        /// RSA public key in the .NET XML key format, with modulus and exponent each in Base64;
        /// RemoteEnforcementReady only checks that this text is non-blank.
        /// </summary>
        public const string RemoteServerPublicKeyXml =
            "<RSAKeyValue><Modulus>0QqPB6eLl9ZoCSTjU0KjoWWjkq0PP7r3EEJYrJkxYj/cyTsCs6TtTpq7DlfGMZwVegOrWsTXhVZD" +
            "SzONDi0O394wNTdupQg1L+p0XEZbJ3y9QumnmVd/kgwlTdhSrmqarGTGsiLVlP88bpvEpcshbnISfJAFCYHJY2yFCRX+d5E0iNHT" +
            "FbDYHec0vnAUUm2nofpsQ1AGNMX4q24b3j9jDPfe0LgedY3FWg19ZJByF/0NCSdDS5OfMj6omAaWyRl7Gw94L2f26WkHb+NMX15/" +
            "CLGYnbQIIQ39QVQqox+MOZrtfpA8qQQ9+cR+PnGI313lyjG8VjM8j6tODHflmzT+/8gJUmwwHOZdzSIdTdKweeyVkDdH2JA1tSTY" +
            "+/K9/bfFvox32CdI4gls+IruvMAgIjU44uORYdMf8DtlitvFk27Lpng3t0J7NAV/HnYeT9Nf3u9KybHQqI6KlbOru8W5Bv+fEX8O" +
            "KZ6aY5hoY841o+2up4tvw31wUnP704VBamGT</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Enforce turns on both RemoteManagementEnabled and RemoteEnforcementEnabled; Disabled
        /// disables both.
        /// </summary>
        public static readonly RemoteManagementMode RemoteMode = RemoteManagementMode.Enforce;
        public static readonly System.TimeSpan RemoteCheckInterval = System.TimeSpan.FromHours(24);
        /// <summary>
        /// Shorter interval than RemoteCheckInterval, 1 hour against 24, for checks made while on
        /// trial.
        /// </summary>
        public static readonly System.TimeSpan TrialRemoteCheckInterval = System.TimeSpan.FromHours(1);
        public static readonly System.TimeSpan OfflineGracePeriod = System.TimeSpan.FromDays(7);
        public static readonly System.TimeSpan RemoteFailureBackoffInitial = System.TimeSpan.FromMinutes(15);
        /// <summary>
        /// Upper limit on the delay between remote attempts after failures, 24 times the 15-minute
        /// initial value.
        /// </summary>
        public static readonly System.TimeSpan RemoteFailureBackoffMaximum = System.TimeSpan.FromHours(6);

        public static bool RemoteManagementEnabled
        {
            // True for every mode except Disabled, whereas enforcement below needs exactly
            // Enforce.
            get { return RemoteMode != RemoteManagementMode.Disabled; }
        }

        public static bool RemoteEnforcementEnabled
        {
            get { return RemoteMode == RemoteManagementMode.Enforce; }
        }

        public static bool RemoteEnforcementReady
        {
            get
            {
                // Both conditions hold with the current constants: RemoteMode is Enforce and the
                // key text is non-blank.
                return RemoteEnforcementEnabled &&
                       !string.IsNullOrWhiteSpace(RemoteServerPublicKeyXml);
            }
        }
    }
}
