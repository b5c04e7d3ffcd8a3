/*
 * HttpWebRequest posts a JSON licence check or activation request to a configured server and turns
 * the reply into a RemoteLicenseUpdate. Both public methods follow the same path: build the URL
 * from the base address and a path, serialize the request, POST it with the configured timeout,
 * read the body, reject non-2xx replies, and parse a flat JSON object. A signed payload checked by
 * RemoteLicenseSignatureVerifier against the request's remote machine id is preferred. When that
 * payload is absent or fails verification, LicensePolicy.RemoteEnforcementEnabled decides the
 * outcome: the call fails, or the unsigned top-level fields are used with SignatureValid false.
 * Errors raised while building, sending or parsing the request come back as false plus a
 * user-facing message instead of propagating.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace EvviLin.Licensing
{
    internal sealed class HttpRemoteLicenseProvider : IRemoteLicenseProvider
    {
        private readonly RemoteLicenseClientOptions _options;

        public HttpRemoteLicenseProvider(RemoteLicenseClientOptions options)
        {
            // Null options are replaced by a default instance, and IsConfigured then reports
            // whatever those defaults say.
            _options = options ?? new RemoteLicenseClientOptions();
        }

        public bool IsConfigured => _options.IsConfigured;

        public bool TryCheck(RemoteLicenseCheckRequest request, LicenseStatus currentStatus, out RemoteLicenseUpdate update, out string errorMessage)
        {
            // Both out values are assigned first so every failure path returns false with update
            // left null.
            update = null;
            errorMessage = string.Empty;

            if (!IsConfigured)
            {
                errorMessage = "Servidor remoto não configurado.";
                return false;
            }

            try
            {
                // The base gets exactly one trailing slash and the path loses its leading slashes,
                // so a base ending in segment api plus path /check resolves to api/check; without
                // the trailing slash, relative resolution would replace the api segment.
                Uri uri = new Uri(new Uri(_options.BaseUrl.TrimEnd('/') + "/", UriKind.Absolute), _options.CheckPath.TrimStart('/'));
                string requestBody = RemoteLicenseJson.SerializeCheckRequest(request);
                byte[] bodyBytes = Encoding.UTF8.GetBytes(requestBody);

                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpRequest.Method = "POST";
                httpRequest.ContentType = "application/json; charset=utf-8";
                httpRequest.Accept = "application/json";
                // The plugin version from the request is embedded in the User-Agent, and "unknown"
                // is used when it is null.
                httpRequest.UserAgent = "BELRAVEL-Electric-Tools/" + (request.PluginVersion ?? "unknown");
                // TimeoutSeconds is converted to milliseconds, for example 15 to 15000, and
                // applies both to obtaining the response and to stream reads and writes.
                httpRequest.Timeout = _options.TimeoutSeconds * 1000;
                httpRequest.ReadWriteTimeout = _options.TimeoutSeconds * 1000;
                // The exact byte count of the UTF-8 body goes into the header before the stream is
                // opened, so the body written next must match it.
                httpRequest.ContentLength = bodyBytes.Length;
                httpRequest.KeepAlive = false;

                using (Stream requestStream = httpRequest.GetRequestStream())
                    requestStream.Write(bodyBytes, 0, bodyBytes.Length);

                string responseText;
                HttpStatusCode statusCode;

                // GetResponse throws WebException for error statuses, so the inner catch recovers
                // the attached response to report its numeric HTTP code.
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)httpRequest.GetResponse())
                    {
                        statusCode = response.StatusCode;
                        responseText = ReadResponseText(response);
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse httpResponse = ex.Response as HttpWebResponse;

                    if (httpResponse != null)
                    {
                        // The error response is disposed here, so the connection is released even
                        // though the method then returns.
                        using (httpResponse)
                        {
                            statusCode = httpResponse.StatusCode;
                            responseText = ReadResponseText(httpResponse);
                        }

                        errorMessage = "Servidor de licença respondeu HTTP " + ((int)statusCode).ToString(CultureInfo.InvariantCulture) + ".";
                        return false;
                    }

                    // No HTTP response at all, such as a timeout or refused connection, is
                    // reported with the exception's own message.
                    errorMessage = "Não foi possível consultar o servidor de licença: " + ex.Message;
                    return false;
                }

                int numericStatusCode = (int)statusCode;

                // A status outside 200–299 that reached this point without throwing is also
                // treated as a failure.
                if (numericStatusCode < 200 || numericStatusCode > 299)
                {
                    errorMessage = "Servidor de licença respondeu HTTP " + numericStatusCode.ToString(CultureInfo.InvariantCulture) + ".";
                    return false;
                }

                var values = RemoteLicenseJson.ParseFlatObject(responseText);

                // A reply whose body parses to nothing or to an empty object is rejected rather
                // than read as an unauthorized licence.
                if (values == null || values.Count == 0)
                {
                    errorMessage = "Resposta vazia do servidor de licença.";
                    return false;
                }

                string signedPayload = RemoteLicenseJson.GetString(values, "signedPayload");
                string serverSignature = RemoteLicenseJson.GetString(values, "serverSignature");

                // The signed route needs both fields non-blank; the request's remote machine id
                // and the options are handed to the verifier along with them.
                if (!string.IsNullOrWhiteSpace(signedPayload) && !string.IsNullOrWhiteSpace(serverSignature))
                {
                    RemoteSignedLicensePayload signedValues;
                    string signatureError;

                    if (RemoteLicenseSignatureVerifier.TryReadSignedPayload(signedPayload, serverSignature, request.RemoteMachineId, _options, out signedValues, out signatureError))
                    {
                        // Fields come from the verified payload, with null strings turned into
                        // empty ones, and the raw payload and signature are kept alongside
                        // SignatureValid true.
                        update = new RemoteLicenseUpdate
                        {
                            Authorized = signedValues.Authorized,
                            Revoked = signedValues.Revoked,
                            LicenseId = signedValues.LicenseId ?? string.Empty,
                            Status = signedValues.Status ?? string.Empty,
                            Plan = signedValues.Plan ?? string.Empty,
                            Message = signedValues.Message ?? string.Empty,
                            TrialStartUtc = signedValues.TrialStartUtc,
                            ValidUntilUtc = signedValues.ValidUntilUtc,
                            SignedPayload = signedPayload,
                            ServerSignature = serverSignature,
                            SignatureValid = true,
                            ServerIssuedAtUtc = signedValues.IssuedAtUtc
                        };

                        return true;
                    }

                    // When signed fields were present but verification failed, enforcement returns
                    // the verifier's message; without enforcement, control falls through to the
                    // unsigned fields below.
                    if (LicensePolicy.RemoteEnforcementEnabled)
                    {
                        errorMessage = signatureError;
                        return false;
                    }
                }
                else if (LicensePolicy.RemoteEnforcementEnabled)
                {
                    errorMessage = "Resposta remota não assinada; bloqueio remoto não pode ser aplicado com segurança.";
                    return false;
                }

                // The fallback reads the top-level JSON fields directly and marks SignatureValid
                // false; any payload and signature strings received are still copied even though
                // they were not verified.
                update = new RemoteLicenseUpdate
                {
                    Authorized = RemoteLicenseJson.GetBool(values, "authorized"),
                    Revoked = RemoteLicenseJson.GetBool(values, "revoked"),
                    LicenseId = RemoteLicenseJson.GetString(values, "licenseId"),
                    Status = RemoteLicenseJson.GetString(values, "status"),
                    Plan = RemoteLicenseJson.GetString(values, "plan"),
                    Message = RemoteLicenseJson.GetString(values, "message"),
                    TrialStartUtc = RemoteLicenseJson.GetNullableDateTime(values, "trialStartUtc"),
                    ValidUntilUtc = RemoteLicenseJson.GetNullableDateTime(values, "validUntilUtc"),
                    SignedPayload = signedPayload,
                    ServerSignature = serverSignature,
                    SignatureValid = false,
                    ServerIssuedAtUtc = RemoteLicenseJson.GetNullableDateTime(values, "serverIssuedAtUtc")
                };

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Não foi possível consultar o servidor de licença: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// This mirrors TryCheck but uses ActivatePath and the activate serializer. On an HTTP
        /// error status it shows the server's own message when the body carries one.
        /// </summary>
        public bool TryActivate(RemoteLicenseActivateRequest request, LicenseStatus currentStatus, out RemoteLicenseUpdate update, out string errorMessage)
        {
            update = null;
            errorMessage = string.Empty;

            if (!IsConfigured)
            {
                errorMessage = "Servidor remoto não configurado.";
                return false;
            }

            try
            {
                Uri uri = new Uri(new Uri(_options.BaseUrl.TrimEnd('/') + "/", UriKind.Absolute), _options.ActivatePath.TrimStart('/'));
                string requestBody = RemoteLicenseJson.SerializeActivateRequest(request);
                byte[] bodyBytes = Encoding.UTF8.GetBytes(requestBody);

                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpRequest.Method = "POST";
                httpRequest.ContentType = "application/json; charset=utf-8";
                httpRequest.Accept = "application/json";
                httpRequest.UserAgent = "BELRAVEL-Electric-Tools/" + (request.PluginVersion ?? "unknown");
                httpRequest.Timeout = _options.TimeoutSeconds * 1000;
                httpRequest.ReadWriteTimeout = _options.TimeoutSeconds * 1000;
                httpRequest.ContentLength = bodyBytes.Length;
                httpRequest.KeepAlive = false;

                using (Stream requestStream = httpRequest.GetRequestStream())
                    requestStream.Write(bodyBytes, 0, bodyBytes.Length);

                string responseText;
                HttpStatusCode statusCode;

                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)httpRequest.GetResponse())
                    {
                        statusCode = response.StatusCode;
                        responseText = ReadResponseText(response);
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse httpResponse = ex.Response as HttpWebResponse;

                    if (httpResponse != null)
                    {
                        using (httpResponse)
                        {
                            statusCode = httpResponse.StatusCode;
                            responseText = ReadResponseText(httpResponse);
                        }
                        // The error body is parsed as flat JSON, so a 403 reply whose message
                        // field is set shows that text; a blank message falls back to "Servidor de
                        // licença respondeu HTTP 403.".
                        var errorValues = RemoteLicenseJson.ParseFlatObject(responseText);
                        string message = RemoteLicenseJson.GetString(errorValues, "message");

                        errorMessage = !string.IsNullOrWhiteSpace(message)
                            ? message
                            : "Servidor de licença respondeu HTTP " + ((int)statusCode).ToString(CultureInfo.InvariantCulture) + ".";

                        return false;
                    }

                    // Failures with no HTTP response use a connection-specific wording, unlike the
                    // consultation wording TryCheck uses.
                    errorMessage = "Não foi possível conectar ao servidor de licença: " + ex.Message;
                    return false;
                }

                int numericStatusCode = (int)statusCode;

                if (numericStatusCode < 200 || numericStatusCode > 299)
                {
                    errorMessage = "Servidor de licença respondeu HTTP " + numericStatusCode.ToString(CultureInfo.InvariantCulture) + ".";
                    return false;
                }

                var values = RemoteLicenseJson.ParseFlatObject(responseText);

                if (values == null || values.Count == 0)
                {
                    errorMessage = "Resposta vazia do servidor de licença.";
                    return false;
                }

                string signedPayload = RemoteLicenseJson.GetString(values, "signedPayload");
                string serverSignature = RemoteLicenseJson.GetString(values, "serverSignature");

                if (!string.IsNullOrWhiteSpace(signedPayload) && !string.IsNullOrWhiteSpace(serverSignature))
                {
                    RemoteSignedLicensePayload signedValues;
                    string signatureError;

                    // The machine id comes from the activation request, so the signed reply is
                    // checked against the same machine that sent the key.
                    if (RemoteLicenseSignatureVerifier.TryReadSignedPayload(signedPayload, serverSignature, request.RemoteMachineId, _options, out signedValues, out signatureError))
                    {
                        update = new RemoteLicenseUpdate
                        {
                            Authorized = signedValues.Authorized,
                            Revoked = signedValues.Revoked,
                            LicenseId = signedValues.LicenseId ?? string.Empty,
                            Status = signedValues.Status ?? string.Empty,
                            Plan = signedValues.Plan ?? string.Empty,
                            Message = signedValues.Message ?? string.Empty,
                            TrialStartUtc = signedValues.TrialStartUtc,
                            ValidUntilUtc = signedValues.ValidUntilUtc,
                            SignedPayload = signedPayload,
                            ServerSignature = serverSignature,
                            SignatureValid = true,
                            ServerIssuedAtUtc = signedValues.IssuedAtUtc
                        };

                        return true;
                    }

                    // Same rule as in TryCheck: enforcement turns a failed verification into a
                    // failed activation carrying the verifier's message.
                    if (LicensePolicy.RemoteEnforcementEnabled)
                    {
                        errorMessage = signatureError;
                        return false;
                    }
                }
                else if (LicensePolicy.RemoteEnforcementEnabled)
                {
                    errorMessage = "Resposta remota não assinada.";
                    return false;
                }

                // Unsigned fallback, taken only when enforcement is off; the strings are used as
                // GetString returns them, without the empty-string coalescing the signed branch
                // applies.
                update = new RemoteLicenseUpdate
                {
                    Authorized = RemoteLicenseJson.GetBool(values, "authorized"),
                    Revoked = RemoteLicenseJson.GetBool(values, "revoked"),
                    LicenseId = RemoteLicenseJson.GetString(values, "licenseId"),
                    Status = RemoteLicenseJson.GetString(values, "status"),
                    Plan = RemoteLicenseJson.GetString(values, "plan"),
                    Message = RemoteLicenseJson.GetString(values, "message"),
                    TrialStartUtc = RemoteLicenseJson.GetNullableDateTime(values, "trialStartUtc"),
                    ValidUntilUtc = RemoteLicenseJson.GetNullableDateTime(values, "validUntilUtc"),
                    SignedPayload = signedPayload,
                    ServerSignature = serverSignature,
                    SignatureValid = false,
                    ServerIssuedAtUtc = RemoteLicenseJson.GetNullableDateTime(values, "serverIssuedAtUtc")
                };

                return true;
            }
            catch (Exception ex)
            {
                // Any other exception, such as an invalid base URL or a serialization error, is
                // reported as an activation failure with its message.
                errorMessage = "Não foi possível ativar a licença remota: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A null response or null stream yields an empty string. Passing true enables
        /// byte-order-mark detection, so a body that starts with a BOM for another encoding is
        /// decoded with that encoding instead of UTF-8.
        /// </summary>
        private static string ReadResponseText(HttpWebResponse response)
        {
            if (response == null)
                return string.Empty;

            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null)
                    return string.Empty;

                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                    return reader.ReadToEnd();
            }
        }
    }
}
