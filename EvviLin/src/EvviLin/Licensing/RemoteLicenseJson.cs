/*
 * Converts between flat JSON text and string dictionaries for the licence client. ParseFlatObject
 * turns a reply or configuration text into a case-insensitive map of top-level simple values, each
 * stored as invariant-culture text. The Get helpers read typed values from that map and fall back
 * to empty text, false, a caller default or null when a key is missing or its text does not parse.
 * The Serialize methods build compact request bodies. In those bodies null strings become empty
 * text, and dates pass through FormatarData, which writes them as round-trip UTC text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvviLin.Licensing
{
    /// <summary>
    /// Leitura e escrita do JSON plano trocado com o servidor de licença e lido de remote-license.json.
    /// Só as propriedades de primeiro nível com valor simples entram no dicionário; objetos e listas
    /// aninhados são ignorados.
    /// </summary>
    internal static class RemoteLicenseJson
    {
        public static Dictionary<string, string> ParseFlatObject(string json)
        {
            // Keys ignore case, so "Authorized" and "authorized" reach the same entry. If a reply
            // holds two names that differ only by case, the later property overwrites the earlier
            // one in the loop below.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(json))
                return values;

            try
            {
                using (var reader = new JsonTextReader(new StringReader(json)))
                {
                    // Datas ficam como texto, para GetNullableDateTime ler o valor enviado.
                    reader.DateParseHandling = DateParseHandling.None;
                    // Decimal keeps a number as it was written, so 0.1 is stored as "0.1" and does
                    // not go through a double.
                    reader.FloatParseHandling = FloatParseHandling.Decimal;

                    // Throws when the root is not an object, for example an array or a bare
                    // string, and the catch below then returns an empty map.
                    JObject root = JObject.Load(reader);

                    foreach (JProperty property in root.Properties())
                    {
                        JValue value = property.Value as JValue;
                        // A JSON null is skipped, so GetString gives empty text for it, the same
                        // as for an absent key.
                        if (value == null || value.Type == JTokenType.Null)
                            continue;

                        // Booleans become "True" or "False" and integers plain digits such as
                        // "30", which GetBool and GetInt parse back.
                        values[property.Name] = Convert.ToString(value.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    }
                }
            }
            catch
            {
                // Texto que não é um objeto JSON conta como resposta vazia.
                values.Clear();
            }

            return values;
        }

        public static string GetString(IDictionary<string, string> values, string key)
        {
            string value;
            // A null map, a null or empty key, and a missing key all give empty text, so the typed
            // readers never see null.
            if (values == null || string.IsNullOrEmpty(key) || !values.TryGetValue(key, out value))
                return string.Empty;

            return value ?? string.Empty;
        }

        public static bool GetBool(IDictionary<string, string> values, string key)
        {
            bool parsed;
            // Only text that parses as true gives true. Values such as "yes", "1" or a missing key
            // give false.
            return bool.TryParse(GetString(values, key).Trim(), out parsed) && parsed;
        }

        public static int GetInt(IDictionary<string, string> values, string key, int defaultValue)
        {
            int parsed;
            // "30" gives 30. "30.5", empty text, or a value beyond int such as "3000000000" gives
            // defaultValue.
            return int.TryParse(GetString(values, key).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : defaultValue;
        }

        public static DateTime? GetNullableDateTime(IDictionary<string, string> values, string key)
        {
            DateTime parsed;
            // Text without an offset is taken as UTC. Text with an offset is shifted to UTC, so a
            // value at +02:00 comes back two hours earlier.
            if (!DateTime.TryParse(
                    GetString(values, key).Trim(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out parsed))
            {
                return null;
            }

            // Guarantees a Kind of Utc, so the value compares directly with DateTime.UtcNow.
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        public static string SerializeCheckRequest(RemoteLicenseCheckRequest request)
        {
            // A null request is written as a default request instead of throwing.
            if (request == null)
                request = new RemoteLicenseCheckRequest();

            // Every key is always present. Missing strings are sent as "" and missing dates as
            // JSON null, never omitted.
            var json = new JObject
            {
                ["protocolVersion"] = request.ProtocolVersion,
                ["schemaVersion"] = request.SchemaVersion,
                ["legacyMachineId"] = request.LegacyMachineId ?? string.Empty,
                ["remoteMachineId"] = request.RemoteMachineId ?? string.Empty,
                ["localLicenseCode"] = request.LocalLicenseCode ?? string.Empty,
                ["remoteLicenseId"] = request.RemoteLicenseId ?? string.Empty,
                ["pluginVersion"] = request.PluginVersion ?? string.Empty,
                ["revitVersion"] = request.RevitVersion ?? string.Empty,
                ["localTrialStartUtc"] = FormatarData(request.LocalTrialStartUtc),
                ["localTrialEndUtc"] = FormatarData(request.LocalTrialEndUtc),
                ["trialConsumed"] = request.TrialConsumed
            };

            // Formatting.None gives a single-line body with no indentation.
            return json.ToString(Formatting.None);
        }

        public static string SerializeActivateRequest(RemoteLicenseActivateRequest request)
        {
            if (request == null)
                request = new RemoteLicenseActivateRequest();

            var json = new JObject
            {
                ["licenseKey"] = request.LicenseKey ?? string.Empty,
                ["remoteMachineId"] = request.RemoteMachineId ?? string.Empty,
                ["legacyMachineId"] = request.LegacyMachineId ?? string.Empty,
                ["pluginVersion"] = request.PluginVersion ?? string.Empty,
                ["revitVersion"] = request.RevitVersion ?? string.Empty
            };

            return json.ToString(Formatting.None);
        }

        private static JToken FormatarData(DateTime? value)
        {
            if (!value.HasValue)
                return JValue.CreateNull();

            // A Local time is converted to UTC. An Unspecified time is taken as already UTC
            // without shifting, so an Unspecified 10:00 is sent as 10:00Z.
            DateTime utc = value.Value.Kind == DateTimeKind.Local
                ? value.Value.ToUniversalTime()
                : DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);

            // "O" is the round-trip format, with seven fractional digits and a trailing Z, which
            // GetNullableDateTime reads back unchanged.
            return utc.ToString("O", CultureInfo.InvariantCulture);
        }
    }
}
