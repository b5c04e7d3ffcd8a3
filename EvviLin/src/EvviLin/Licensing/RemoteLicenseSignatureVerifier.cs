/*
 * Verifies a license answer signed by the server and turns it into a RemoteSignedLicensePayload.
 * TryReadSignedPayload decodes the base64 payload and signature and builds an RSA key from the XML
 * public key chosen by GetTrustedPublicKey. It then checks an RSA PKCS#1 v1.5 signature over the
 * SHA-256 hash of the raw payload bytes, and only after that parses those bytes as UTF-8 JSON. A
 * correctly signed payload is still rejected when it names a machine other than the expected one.
 * Failures come back as false with a Portuguese message instead of an exception.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace EvviLin.Licensing
{
    /// <summary>
    /// Holder for the fields read from a verified payload; the string properties start as empty
    /// strings and the dates as null.
    /// </summary>
    internal sealed class RemoteSignedLicensePayload
    {
        public bool Authorized { get; set; }
        public bool Revoked { get; set; }
        public string LicenseId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Plan { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string MachineId { get; set; } = string.Empty;
        public DateTime? TrialStartUtc { get; set; }
        public DateTime? ValidUntilUtc { get; set; }
        public DateTime? IssuedAtUtc { get; set; }
    }

    internal static class RemoteLicenseSignatureVerifier
    {
        /// <summary>
        /// Public key in the .NET RSA XML format; only its Modulus and Exponent elements are read.
        /// </summary>
        private const string TrustedServerPublicKeyXml = "<RSAKeyValue><Modulus>0QqPB6eLl9ZoCSTjU0KjoWWjkq0PP7r3EEJYrJkxYj/cyTsCs6TtTpq7DlfGMZwVegOrWsTXhVZDSzONDi0O394wNTdupQg1L+p0XEZbJ3y9QumnmVd/kgwlTdhSrmqarGTGsiLVlP88bpvEpcshbnISfJAFCYHJY2yFCRX+d5E0iNHTFbDYHec0vnAUUm2nofpsQ1AGNMX4q24b3j9jDPfe0LgedY3FWg19ZJByF/0NCSdDS5OfMj6omAaWyRl7Gw94L2f26WkHb+NMX15/CLGYnbQIIQ39QVQqox+MOZrtfpA8qQQ9+cR+PnGI313lyjG8VjM8j6tODHflmzT+/8gJUmwwHOZdzSIdTdKweeyVkDdH2JA1tSTY+/K9/bfFvox32CdI4gls+IruvMAgIjU44uORYdMf8DtlitvFk27Lpng3t0J7NAV/HnYeT9Nf3u9KybHQqI6KlbOru8W5Bv+fEX8OKZ6aY5hoY841o+2up4tvw31wUnP704VBamGT</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Every failure leaves payload null and puts a message in error. An empty or blank
        /// expectedMachineId skips the machine check.
        /// </summary>
        public static bool TryReadSignedPayload(
            string signedPayloadBase64,
            string signatureBase64,
            string expectedMachineId,
            RemoteLicenseClientOptions options,
            out RemoteSignedLicensePayload payload,
            out string error)
        {
            payload = null;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(signedPayloadBase64) ||
                string.IsNullOrWhiteSpace(signatureBase64))
            {
                error = "Resposta remota sem assinatura.";
                return false;
            }

            var publicKey = GetTrustedPublicKey(options);

            if (string.IsNullOrWhiteSpace(publicKey))
            {
                error = "Chave pública do servidor ainda não configurada.";
                return false;
            }

            // Decoding, key parsing, verification and JSON parsing share one try block, so
            // malformed base64 or any other exception becomes a false return with the exception
            // message appended.
            try
            {
                var payloadBytes = Convert.FromBase64String(signedPayloadBase64);
                var signatureBytes = Convert.FromBase64String(signatureBase64);

                RSAParameters parameters;
                if (!TryParseRsaPublicKeyXml(publicKey, out parameters, out error))
                    return false;

                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(parameters);

                    // The signature covers the exact decoded bytes, and the JSON is parsed only
                    // after this check, from those same bytes.
                    if (!rsa.VerifyData(
                            payloadBytes,
                            signatureBytes,
                            HashAlgorithmName.SHA256,
                            RSASignaturePadding.Pkcs1))
                    {
                        error = "Assinatura remota inválida.";
                        return false;
                    }
                }

                var json = Encoding.UTF8.GetString(payloadBytes);
                var values = RemoteLicenseJson.ParseFlatObject(json);

                // A payload that parses to nothing is rejected even when correctly signed.
                if (values == null || values.Count == 0)
                {
                    error = "Payload remoto assinado inválido.";
                    return false;
                }

                payload = new RemoteSignedLicensePayload
                {
                    Authorized = RemoteLicenseJson.GetBool(values, "authorized"),
                    Revoked = RemoteLicenseJson.GetBool(values, "revoked"),
                    LicenseId = RemoteLicenseJson.GetString(values, "licenseId"),
                    Status = RemoteLicenseJson.GetString(values, "status"),
                    Plan = RemoteLicenseJson.GetString(values, "plan"),
                    Message = RemoteLicenseJson.GetString(values, "message"),
                    MachineId = RemoteLicenseJson.GetString(values, "machineId"),
                    TrialStartUtc = RemoteLicenseJson.GetNullableDateTime(values, "trialStartUtc"),
                    ValidUntilUtc = RemoteLicenseJson.GetNullableDateTime(values, "validUntilUtc"),
                    IssuedAtUtc = RemoteLicenseJson.GetNullableDateTime(values, "issuedAtUtc")
                };

                // The comparison ignores case. A payload without a machineId fails whenever an
                // expected id is given.
                if (!string.IsNullOrWhiteSpace(expectedMachineId) &&
                    !string.Equals(payload.MachineId ?? string.Empty, expectedMachineId, StringComparison.OrdinalIgnoreCase))
                {
                    error = "A resposta remota pertence a outra máquina.";
                    payload = null;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Falha ao validar assinatura remota: " + ex.Message;
                payload = null;
                return false;
            }
        }

        /// <summary>
        /// A non-blank compiled key always wins. A key from options is used only outside Enforce
        /// mode, so configuration alone cannot supply the key used for enforce decisions.
        /// </summary>
        private static string GetTrustedPublicKey(RemoteLicenseClientOptions options)
        {
            if (!string.IsNullOrWhiteSpace(TrustedServerPublicKeyXml))
                return TrustedServerPublicKeyXml;

            if (LicensePolicy.RemoteMode != RemoteManagementMode.Enforce &&
                options != null &&
                !string.IsNullOrWhiteSpace(options.ServerPublicKeyXml))
            {
                return options.ServerPublicKeyXml;
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads the base64 Modulus and Exponent with a plain tag search rather than an XML parser.
        /// Other RSAKeyValue elements are ignored, since a public key needs only these two values.
        /// </summary>
        private static bool TryParseRsaPublicKeyXml(
            string xml,
            out RSAParameters parameters,
            out string error)
        {
            parameters = new RSAParameters();
            error = string.Empty;

            try
            {
                var modulus = ExtractXmlTag(xml, "Modulus");
                var exponent = ExtractXmlTag(xml, "Exponent");

                if (string.IsNullOrWhiteSpace(modulus) || string.IsNullOrWhiteSpace(exponent))
                {
                    error = "Chave pública RSA inválida.";
                    return false;
                }

                parameters.Modulus = Convert.FromBase64String(modulus.Trim());
                parameters.Exponent = Convert.FromBase64String(exponent.Trim());
                return true;
            }
            catch (Exception ex)
            {
                error = "Chave pública RSA inválida: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the trimmed text between the first opening tag and the next closing tag, matched
        /// case-insensitively. A missing or blank argument or a missing tag yields an empty string.
        /// Example: "&lt;Exponent&gt; abc &lt;/Exponent&gt;" with "Exponent" gives "abc".
        /// </summary>
        private static string ExtractXmlTag(string xml, string tagName)
        {
            if (string.IsNullOrWhiteSpace(xml) || string.IsNullOrWhiteSpace(tagName))
                return string.Empty;

            var start = "<" + tagName + ">";
            var end = "</" + tagName + ">";

            var startIndex = xml.IndexOf(start, StringComparison.OrdinalIgnoreCase);
            if (startIndex < 0) return string.Empty;

            startIndex += start.Length;
            // The search starts after the opening tag, so an earlier closing tag is ignored.
            // IndexOf returns −1 when nothing is found, which is below startIndex and gives an
            // empty result.
            var endIndex = xml.IndexOf(end, startIndex, StringComparison.OrdinalIgnoreCase);
            if (endIndex < startIndex) return string.Empty;

            return xml.Substring(startIndex, endIndex - startIndex).Trim();
        }
    }
}
