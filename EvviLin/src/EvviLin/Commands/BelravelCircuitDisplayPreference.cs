/*
 * Keeps a per-project on/off preference in Revit extensible storage on the project information
 * element and uses it to reshape circuit numbers for display. The schema is found by a fixed GUID;
 * writing creates it if absent, while reading never does, so a project that was never set reads as
 * off. When the preference is on, a comma-separated pole list collapses to its first number plus
 * any letter suffix.
 */
using System;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    internal static class BelravelCircuitDisplayPreference
    {
        private static readonly Guid SchemaGuid = new Guid("6F84BCE7-7415-4B99-A268-21FD7E55B89A");
        private const string SchemaName = "BELRAVEL_Preferencias_Representacao";
        private const string FieldName = "CircuitoMultipolarNumeroUnico";

        private static Schema GetSchema(bool createIfMissing)
        {
            Schema schema = Schema.Lookup(SchemaGuid);
            // A null result here means no project has stored the preference yet, which
            // UseSingleNumber reads as off.
            if (schema != null || !createIfMissing)
            {
                return schema;
            }

            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(FieldName, typeof(bool));
            return builder.Finish();
        }

        internal static bool UseSingleNumber(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                if (doc == null || doc.ProjectInformation == null)
                {
                    return false;
                }

                Schema schema = GetSchema(false);
                if (schema == null)
                {
                    return false;
                }

                Field field = schema.GetField(FieldName);
                if (field == null)
                {
                    return false;
                }

                // GetEntity gives an invalid entity when nothing was stored under this schema,
                // which also counts as off.
                Entity entity = doc.ProjectInformation.GetEntity(schema);
                if (!entity.IsValid())
                {
                    return false;
                }

                return entity.Get<bool>(field);
            }
            catch
            {
                // Any failure while reading falls back to off, so Format then returns the number
                // unchanged.
                return false;
            }
        }

        internal static void SetSingleNumber(Autodesk.Revit.DB.Document doc, bool enabled)
        {
            if (doc == null || doc.ProjectInformation == null)
            {
                return;
            }

            Schema schema = GetSchema(true);
            Field field = schema != null ? schema.GetField(FieldName) : null;
            if (schema == null || field == null)
            {
                return;
            }

            // A new entity replaces whatever value this schema held on the element.
            Entity entity = new Entity(schema);
            entity.Set<bool>(field, enabled);
            doc.ProjectInformation.SetEntity(entity);
        }

        internal static string Format(Autodesk.Revit.DB.Document doc, string circuitNumber)
        {
            if (!UseSingleNumber(doc))
            {
                // With the preference off, null becomes empty but the text is otherwise left as
                // is, untrimmed.
                return circuitNumber ?? string.Empty;
            }

            return FormatRaw(circuitNumber);
        }

        internal static string FormatRaw(string circuitNumber)
        {
            string value = (circuitNumber ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            // For example "1, 3, 5 B" gives group 1 "1" and group 2 "B", so the result is "1B". At
            // least one comma is required, so "7A" does not match and comes back trimmed.
            Match match = Regex.Match(
                value,
                @"^\s*(\d+)\s*(?:,\s*\d+\s*)+([A-Za-z]+)?\s*$");

            if (!match.Success)
            {
                return value;
            }

            string number = match.Groups[1].Value;
            string suffix = match.Groups[2].Success ? match.Groups[2].Value : string.Empty;
            return number + suffix;
        }
    }
}
