/*
 * Helpers for a Revit external command that draws a panel diagram in a drafting view. The reader
 * methods pull circuit values (power, phase, breaker, description) from ElectricalSystem
 * parameters and properties, usually by passing an ordered list of candidates to FirstNonEmpty so
 * the first non-blank one wins. Parameter and reflection reads catch exceptions and return null,
 * so a missing or unreadable source just moves the search to the next candidate. Formatting and
 * parsing helpers turn numbers into invariant-culture text and read loosely written numbers back.
 * The view, deletion and text-type helpers add or remove elements, so Revit requires them to run
 * inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdDiagramaPainel : IExternalCommand
    {
        /// <summary>
        /// Adds up the circuit's per-phase load columns and returns null when none holds a positive
        /// value. For example, A = 1200 and B = 800 with no C column gives 2000.
        /// </summary>
        private static double? BuildPowerFromPhaseColumnsValue(ElectricalSystem es)
        {
            // Fonte preferida: soma das colunas de fase da tabela nativa do circuito.
            double sum = 0.0;
            bool any = false;

            // Every name in this list is tried and each positive value found is added, so the
            // single-letter, Portuguese and English column labels are all covered.
            string[] phaseNames = { "A", "B", "C", "Fase A", "Fase B", "Fase C", "Phase A", "Phase B", "Phase C" };
            foreach (string pn in phaseNames)
            {
                double? v = GetNumericParameter(es, pn);
                // Zero and negative readings are skipped, so a table with only zeros returns null
                // rather than 0 and lets callers fall back to the saved totals.
                if (v.HasValue && v.Value > 0)
                {
                    sum += v.Value;
                    any = true;
                }
            }

            return any ? (double?)sum : null;
        }

        /// <summary>
        /// Returns the power as text such as "2000 VA", or null when no source has a value.
        /// </summary>
        private static string GetNativePowerText(ElectricalSystem es)
        {
            // ORDEM V8/DIAGRAMA: primeiro a coluna grande de Fase A + Fase B + Fase C da tabela.
            // Depois parâmetros salvos pelo módulo de cálculo como fallback.
            string sum = BuildPowerFromPhaseColumnsValue(es) is double vSum
                ? FormatPowerVA(vSum) : null;

            // Every candidate is evaluated before FirstNonEmpty picks one, because the values are
            // passed as params arguments. A phase sum of 1500.4 becomes "1500 VA", and the total
            // parameters are then ignored.
            string textTotals = FirstNonEmpty(

                sum,

                FormatNumber(GetNumericParameter(es, "Potência Total (VA)"), 0, " VA"),
                FormatNumber(GetNumericParameter(es, "Potencia Total (VA)"), 0, " VA"),
                FormatNumber(GetNumericParameter(es, "Potência Total"), 0, " VA"),
                FormatNumber(GetNumericParameter(es, "Potencia Total"), 0, " VA"),
                FormatNumber(GetNumericParameter(es, "Carga Aparente"), 0, " VA"),
                FormatNumber(GetNumericParameter(es, "Apparent Load"), 0, " VA"),
                FormatNumber(GetNumericParameter(es, "Potência Aparente"), 0, " VA"),
                FormatNumber(GetNumericParameter(es, "Potencia Aparente"), 0, " VA"));

            return textTotals;
        }

        /// <summary>
        /// Returns the phase read from the circuit's phase or scheme parameters, normalized, and
        /// otherwise one derived from the circuit number. Since GetPhaseLetters always returns
        /// letters, the result is never null for a circuit that has a number or not.
        /// </summary>
        private static string GetNativePhaseText(ElectricalSystem es)
        {
            // Prioriza a fase encontrada na tabela do circuito (A, B, C, AB, BC, CA, ABC)
            string pt = NormalizePhaseValue(FirstNonEmpty(
                GetStringParameter(es, "Phases"),
                GetStringParameter(es, "Fases"),
                GetStringParameter(es, "Esquema")));

            if (!string.IsNullOrWhiteSpace(pt))
                return pt;

            return GetPhaseLetters(es);
        }

        /// <summary>
        /// Maps a phase text to a distribution code. One phase gives "FNT", a pair gives "2F" and
        /// "ABC" gives "3F". The input is normalized first, so "b a" becomes "AB" and gives "2F",
        /// and "auto" becomes "ABC" and gives "3F". Any other text, and blank input, gives an empty
        /// string.
        /// </summary>
        private static string DeriveDistributionSystemFromPhaseText(string phaseText)
        {
            string pt = NormalizePhaseValue(phaseText);
            if (string.IsNullOrWhiteSpace(pt))
                return string.Empty;

            if (pt == "A" || pt == "B" || pt == "C")
                return "FNT";

            if (pt == "AB" || pt == "BA" || pt == "BC" || pt == "CA")
                return "2F";

            if (pt == "ABC")
                return "3F";

            return string.Empty;
        }

        /// <summary>
        /// Turns kVA into a whole VA figure, for example 2.5 into "2500 VA". Null input gives null.
        /// </summary>
        private static string FormatKvaAsVa(double? kva)
        {
            if (!kva.HasValue)
                return null;

            return FormatNumber(kva.Value * 1000.0, 0, " VA");
        }

        /// <summary>
        /// Reads a public instance property by name, ignoring case, through reflection. A double is
        /// returned as it is. Any other value is parsed from its ToString, first with the invariant
        /// culture and then with the current culture. A missing property, a null value, an
        /// unparsable value or any exception, including an ambiguous case-insensitive match, gives
        /// null.
        /// </summary>
        private static double? TryGetPropertyDouble(Element e, string propertyName)
        {
            if (e == null || string.IsNullOrWhiteSpace(propertyName))
                return null;

            try
            {
                PropertyInfo prop = e.GetType().GetProperty(propertyName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

                if (prop == null)
                    return null;

                object value = prop.GetValue(e);

                if (value == null)
                    return null;

                if (value is double d)
                    return d;

                if (double.TryParse(value.ToString(), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out double v1))
                    return v1;

                if (double.TryParse(value.ToString(), NumberStyles.Any,
                    CultureInfo.CurrentCulture, out double v2))
                    return v2;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Builds a breaker label from three breaker parameter names. Each name is tried as a
        /// numeric parameter, then as a reflected property, then as raw parameter text, in that
        /// order. A value of 32 gives "32 A" and then "C 32 A - 3 kA". The "C" prefix and "3 kA"
        /// suffix are fixed text. A blank result or "-" gives null.
        /// </summary>
        private static string TryBuildBreakerLabelFromV8(ElectricalSystem es)
        {
            if (es == null)
                return null;

            string label = FirstNonEmpty(
                FormatNumber(GetNumericParameter(es, "BELRAVEL_Disjuntor_A"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "BELRAVEL_DJ_A"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "V8_DJ_A"), 0, " A"),
                TryGetPropertyFormatted(es, "BELRAVEL_Disjuntor_A", 0, " A"),
                TryGetPropertyFormatted(es, "BELRAVEL_DJ_A", 0, " A"),
                TryGetPropertyFormatted(es, "V8_DJ_A", 0, " A"),
                SafeString(GetStringParameter(es, "BELRAVEL_Disjuntor_A")),
                SafeString(GetStringParameter(es, "BELRAVEL_DJ_A")),
                SafeString(GetStringParameter(es, "V8_DJ_A"))
            );

            if (string.IsNullOrWhiteSpace(label) || label == "-")
                return null;

            label = label.Trim();

            // Numeric candidates already end in " A". Raw text such as "40" gets the unit added
            // here, while "40A" is left as it is.
            if (!label.EndsWith("A", StringComparison.OrdinalIgnoreCase))
                label += " A";

            return "C " + label + " - 3 kA";
        }

        /// <summary>
        /// Unlike GetNativePhaseText, this first checks the two dedicated phase parameters and does
        /// not read the scheme parameter. It then tries the circuit table's phase parameters, and
        /// finally derives the phase from the circuit number.
        /// </summary>
        private static string GetPreferredPhaseText(ElectricalSystem es)
        {
            string v8 = NormalizePhaseValue(FirstNonEmpty(
                GetStringParameter(es, "V8_Fase"),
                GetStringParameter(es, "Fase")));

            if (!string.IsNullOrWhiteSpace(v8))
                return v8;

            string nativeText = NormalizePhaseValue(FirstNonEmpty(
                GetStringParameter(es, "Phases"),
                GetStringParameter(es, "Fases")));

            if (!string.IsNullOrWhiteSpace(nativeText))
                return nativeText;

            return GetPhaseLetters(es);
        }

        /// <summary>
        /// Uppercases the text and removes every space. Blank text or "-" gives null, and "AUTO"
        /// means all three phases. Reversed pairs are made canonical, so "b a" gives "AB" and "c b"
        /// gives "BC". Anything else, such as "ABC" or "A,B", passes through unchanged.
        /// </summary>
        private static string NormalizePhaseValue(string phaseText)
        {
            string pt = (phaseText ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", "");

            if (string.IsNullOrWhiteSpace(pt) || pt == "-")
                return null;

            if (pt == "AUTO")
                return "ABC";

            // Normaliza sequências
            if (pt == "BA") return "AB";
            if (pt == "CB") return "BC";
            if (pt == "AC") return "CA";

            return pt;
        }

        /// <summary>
        /// Infers phases from circuit numbering. Three or more slot numbers joined by commas or
        /// dashes give "ABC". Two numbers give "AB" when the first is odd and "BA" when it is even,
        /// so "1,3" gives "AB" and "2-4" gives "BA". A single number gives "A" when odd and "B"
        /// when even, so "7" gives A and "8" gives B. A blank circuit number, or one with no
        /// digits, gives "A".
        /// </summary>
        private static string GetPhaseLetters(ElectricalSystem es)
        {
            string circuit = SafeString(es.CircuitNumber);

            if (string.IsNullOrWhiteSpace(circuit))
                return "A";

            // Ex.: 1,3 ou 1-3 na tabela de circuitos
            if (circuit.Contains(","))
            {
                // A comma list that leaves a single part, such as "5,", falls through to the
                // single-number rule below, so it gives "A".
                var parts = circuit.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3) return "ABC";

                if (parts.Length == 2)
                {
                    // SafeInt takes the first run of digits, so stray spaces or letters around a
                    // slot number do not matter.
                    int n1 = SafeInt(parts[0]);
                    return (n1 % 2 == 1) ? "AB" : "BA";
                }
            }

            if (circuit.Contains("-"))
            {
                var parts = circuit.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3) return "ABC";

                if (parts.Length >= 2)
                {
                    int n1 = SafeInt(parts[0]);
                    return (n1 % 2 == 1) ? "AB" : "BA";
                }
            }

            int n = SafeInt(circuit);

            if (n <= 0)
                return "A";

            if (n % 2 == 1)
                return "A";

            return "B";
        }

        /// <summary>
        /// Tries the LoadName property first and then Name, both read through reflection.
        /// </summary>
        private static string TryGetCircuitDescription(ElectricalSystem es)
        {
            return FirstNonEmpty(
                TryGetPropertyString(es, "LoadName"),
                TryGetPropertyString(es, "Name")
            );
        }

        /// <summary>
        /// Walks the system's Elements property through reflection and returns the first connected
        /// element's description, comment or display name. Items can be ElementIds, which are
        /// resolved in doc, or Elements. Anything else is skipped. Because GetElementDisplayName
        /// returns non-blank text for any element, the first element that resolves decides the
        /// result. If the property is missing, is not enumerable, or an exception is thrown, the
        /// result is null.
        /// </summary>
        private static string GetConnectedLoadDescription(Document doc, ElectricalSystem es)
        {
            try
            {
                object elementsObj = GetPropertyValue(es, "Elements");
                if (elementsObj == null)
                    return null;

                IEnumerable enumerable = elementsObj as IEnumerable;
                if (enumerable == null)
                    return null;

                foreach (object item in enumerable)
                {
                    if (item == null)
                        continue;

                    Element connected = null;

                    if (item is ElementId eid)
                    {
                        connected = doc.GetElement(eid);
                    }
                    else if (item is Element el)
                    {
                        connected = el;
                    }

                    if (connected == null)
                        continue;

                    string desc = FirstNonEmpty(
                        GetStringParameter(connected, "Descrição"),
                        GetStringParameter(connected, "Descricao"),
                        GetStringParameter(connected, "Description"),
                        GetStringParameter(connected, "Comments"),
                        GetStringParameter(connected, "Comentários"),
                        GetStringParameter(connected, "Comentarios"),
                        GetElementDisplayName(connected)
                    );

                    if (!string.IsNullOrWhiteSpace(desc))
                        return desc;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Reuses a drafting view whose name matches, ignoring case. Otherwise it creates a view
        /// from the first drafting ViewFamilyType. The result is null when the document has no
        /// drafting view type.
        /// </summary>
        private static ViewDrafting GetOrCreateDraftingView(Document doc, string desiredName)
        {
            ViewDrafting existing = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewDrafting))
                .Cast<ViewDrafting>()
                .FirstOrDefault(v => string.Equals(v.Name, desiredName, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
                return existing;

            ViewFamilyType vft = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == ViewFamily.Drafting);

            if (vft == null)
                return null;

            ViewDrafting view = ViewDrafting.Create(doc, vft.Id);
            if (view == null)
                return null;

            // The name check below covers every view type, not only drafting views. So if a view
            // of another kind already holds desiredName, the new drafting view gets a suffix such
            // as "_2".
            view.Name = EnsureUniqueViewName(doc, desiredName);
            return view;
        }

        /// <summary>
        /// Returns baseName when no view uses it, comparing without regard to case. Otherwise it
        /// appends the first free number starting at 2. For example, if "Q1" and "Q1_2" are taken,
        /// the result is "Q1_3".
        /// </summary>
        private static string EnsureUniqueViewName(Document doc, string baseName)
        {
            HashSet<string> existingNames = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Select(v => v.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (!existingNames.Contains(baseName))
                return baseName;

            int i = 2;
            while (true)
            {
                string candidate = baseName + "_" + i.ToString(CultureInfo.InvariantCulture);
                if (!existingNames.Contains(candidate))
                    return candidate;
                i++;
            }
        }

        /// <summary>
        /// Builds the view name from the trimmed panel name. File-name-invalid characters, "/", "\"
        /// and ":" become "_", and each run of whitespace becomes one "_". So "QD 01/A" gives
        /// "QD_01_A". A name that ends up empty becomes "PAINEL". DRAFTING_VIEW_PREFIX is always
        /// prepended.
        /// </summary>
        private static string BuildSafeDraftingViewName(string panelName)
        {
            // Usa o nome puro do painel, apenas com sanitização mínima
            string clean = panelName.Trim();

            foreach (char c in Path.GetInvalidFileNameChars())
                clean = clean.Replace(c.ToString(), "_");

            clean = clean
                .Replace("/", "_")
                .Replace("\\", "_")
                .Replace(":", "_");

            clean = System.Text.RegularExpressions.Regex.Replace(clean, @"\s+", "_");

            if (string.IsNullOrWhiteSpace(clean))
                clean = "PAINEL";

            return DRAFTING_VIEW_PREFIX + clean;
        }

        /// <summary>
        /// Deletes every text note and curve element owned by the view, whether generated or added
        /// by hand, so the diagram can be redrawn on a clean view. Distinct keeps each id from
        /// being passed twice to Delete.
        /// </summary>
        private static void DeleteExistingGeneratedElements(Document doc, ViewDrafting view)
        {
            var cleanupIds = new List<ElementId>();

            // Remove textos do diagrama que já existam na própria view
            cleanupIds.AddRange(
                new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(TextNote))
                    .Select(e => e.Id));

            // Remove curvas de desenho da própria view
            cleanupIds.AddRange(
                new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(CurveElement))
                    .Select(e => e.Id));

            if (cleanupIds.Count > 0)
                doc.Delete(cleanupIds.Distinct().ToList());
        }

        /// <summary>
        /// Reuses a text type with this name, ignoring case. Otherwise it duplicates the type that
        /// comes first by name and sets its size. If duplication does not give a TextNoteType, the
        /// base type is returned with its own size unchanged. The result is null only when the
        /// document has no text types at all.
        /// </summary>
        private static TextNoteType GetOrCreateTextType(Document doc, string name, double sizeMm)
        {
            TextNoteType existing = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
                return existing;

            TextNoteType baseType = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .OrderBy(t => t.Name)
                .FirstOrDefault();

            if (baseType == null)
                return null;

            TextNoteType dup = baseType.Duplicate(name) as TextNoteType;
            if (dup == null)
                return baseType;

            // TEXT_SIZE is stored in Revit's internal feet, so the millimetre size is converted
            // first. A read-only parameter keeps the duplicated type's size.
            Parameter p = dup.get_Parameter(BuiltInParameter.TEXT_SIZE);
            if (p != null && !p.IsReadOnly)
                p.Set(MmToFt(sizeMm));

            return dup;
        }

        /// <summary>
        /// Tries the English and Portuguese panel-name parameters, then falls back to the element's
        /// display name.
        /// </summary>
        private static string GetPanelName(Element panel)
        {
            return FirstNonEmpty(
                GetStringParameter(panel, "Panel Name"),
                GetStringParameter(panel, "Nome do painel"),
                GetStringParameter(panel, "Painel"),
                GetElementDisplayName(panel)
            );
        }

        /// <summary>
        /// Returns the element name, else its type's name, else "ElementId" followed by the id
        /// number. Each step has its own exception guard, so a failing Name read still reaches the
        /// type lookup.
        /// </summary>
        private static string GetElementDisplayName(Element e)
        {
            if (e == null)
                return string.Empty;

            try
            {
                if (!string.IsNullOrWhiteSpace(e.Name))
                    return e.Name;
            }
            catch
            {
            }

            try
            {
                Autodesk.Revit.DB.ElementType et = e.Document.GetElement(e.GetTypeId()) as Autodesk.Revit.DB.ElementType;
                if (et != null && !string.IsNullOrWhiteSpace(et.Name))
                    return et.Name;
            }
            catch
            {
            }

            return $"ElementId {BelravelIdInt(e.Id)}";
        }

        /// <summary>
        /// Returns a parameter as text according to its storage type. Strings are trimmed, or null
        /// when blank. Integers use invariant digits. Doubles use the display string with document
        /// units, or else the raw internal value. ElementIds give their number only when it is
        /// positive. A missing parameter, an unhandled type or any exception gives null.
        /// </summary>
        private static string GetStringParameter(Element e, string paramName)
        {
            if (e == null || string.IsNullOrWhiteSpace(paramName))
                return null;

            try
            {
                Parameter p = e.LookupParameter(paramName);
                if (p == null)
                    return null;

                switch (p.StorageType)
                {
                    case StorageType.String:
                        return SafeString(p.AsString());

                    case StorageType.Integer:
                        return p.AsInteger().ToString(CultureInfo.InvariantCulture);

                    case StorageType.Double:
                        string vs = p.AsValueString();
                        if (!string.IsNullOrWhiteSpace(vs))
                            return vs;
                        return p.AsDouble().ToString(CultureInfo.InvariantCulture);

                    case StorageType.ElementId:
                        ElementId id = p.AsElementId();
                        if (id != null && BelravelIdInt(id) > 0)
                            return BelravelIdInt(id).ToString(CultureInfo.InvariantCulture);
                        break;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns null when the parameter is missing or when reading it throws.
        /// </summary>
        private static double? GetNumericParameter(Element e, string paramName)
        {
            if (e == null || string.IsNullOrWhiteSpace(paramName))
                return null;

            try
            {
                Parameter p = e.LookupParameter(paramName);
                if (p == null)
                    return null;

                // AsValueString comes first, so a Double parameter yields the number as displayed,
                // in display units. The raw AsDouble is reached only when no display text parses.
                // For example, a display of "1.500,00 VA" parses as 1500, with the "." read as a
                // thousands separator.
                if (TryParseDoubleLoose(p.AsValueString(), out double vs))
                    return vs;

                if (p.StorageType == StorageType.String && TryParseDoubleLoose(p.AsString(), out double vd))
                    return vd;

                if (p.StorageType == StorageType.Integer)
                    return p.AsInteger();

                if (p.StorageType == StorageType.Double)
                    return p.AsDouble();

                if (p.StorageType == StorageType.String && TryParseDoubleLoose(p.AsValueString(), out double vd2))
                    return vd2;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Unlike TryGetPropertyDouble, this lookup is case-sensitive. A missing property or any
        /// exception while reading it gives null.
        /// </summary>
        private static object GetPropertyValue(object obj, string propertyName)
        {
            if (obj == null || string.IsNullOrWhiteSpace(propertyName))
                return null;

            try
            {
                PropertyInfo pi = obj.GetType().GetProperty(propertyName);
                if (pi == null)
                    return null;

                return pi.GetValue(obj, null);
            }
            catch
            {
                return null;
            }
        }

        private static string TryGetPropertyString(object obj, string propertyName)
        {
            object v = GetPropertyValue(obj, propertyName);
            return v?.ToString();
        }

        /// <summary>
        /// Formats doubles, floats and ints directly. Other values are parsed loosely from their
        /// text. So an int 25 with 0 decimals and " A" gives "25 A". Unparsable values give null.
        /// </summary>
        private static string TryGetPropertyFormatted(object obj, string propertyName, int decimals, string suffix)
        {
            object v = GetPropertyValue(obj, propertyName);
            if (v == null)
                return null;

            if (v is double d)
                return FormatNumber(d, decimals, suffix);

            if (v is float f)
                return FormatNumber(f, decimals, suffix);

            if (v is int i)
                return FormatNumber(i, decimals, suffix);

            if (TryParseDoubleLoose(v.ToString(), out double dd))
                return FormatNumber(dd, decimals, suffix);

            return null;
        }

        private static double MmToFt(double mm)
        {
            return mm * MM_TO_FT;
        }

        /// <summary>
        /// Blank text becomes null, and anything else is trimmed, so FirstNonEmpty skips blank
        /// values.
        /// </summary>
        private static string SafeString(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        /// <summary>
        /// Blank text becomes "-", the placeholder shown in diagram cells.
        /// </summary>
        private static string SafeText(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? "-" : s.Trim();
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or null when all are blank or the array is
        /// null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
                return null;

            foreach (string v in values)
            {
                if (!string.IsNullOrWhiteSpace(v))
                    return v.Trim();
            }

            return null;
        }

        private static string Normalize(string s)
        {
            return (s ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Rounds to the given number of decimals using invariant formatting, with no group
        /// separators. For example, 12.7 with 0 decimals and " VA" gives "13 VA", and 3.14159 with
        /// 2 decimals gives "3.14".
        /// </summary>
        private static string FormatNumber(double? value, int decimals, string suffix)
        {
            if (!value.HasValue)
                return null;

            string fmt = decimals <= 0 ? "0" : "0." + new string('0', decimals);
            return value.Value.ToString(fmt, CultureInfo.InvariantCulture) + suffix;
        }

        /// <summary>
        /// Rounds to a whole number with no group separators, for example 1499.6 becomes "1500 VA".
        /// </summary>
        private static string FormatPowerVA(double? value)
        {
            return value.HasValue ? $"{value.Value:0} VA" : null;
        }

        private static string FormatPowerW(double? value)
        {
            return value.HasValue ? $"{value.Value:0} W" : null;
        }

        /// <summary>
        /// Returns false, with value 0, for blank text or text with no digits.
        /// </summary>
        private static bool TryParseDoubleLoose(string s, out double value)
        {
            value = 0.0;

            if (string.IsNullOrWhiteSpace(s))
                return false;

            // Only the first number in the text is taken. The last separator is the decimal point
            // unless it repeats or is a lone culture group separator before three digits. So
            // "12,5 mm" becomes 12.5, and "1.234,5" becomes 1234.5.
            System.Text.RegularExpressions.Match m =
                System.Text.RegularExpressions.Regex.Match(
                    s.Trim(),
                    @"[-+]?\d+([.,]\d+)*");

            if (!m.Success)
                return false;

            string num = m.Value;
            // Traces, with "1.234": when the current culture groups digits with ".", the lone
            // separator before three digits is dropped and the result is 1234. Otherwise it is the
            // decimal point, giving 1.234. In "1,234.5" the last separator "." is unique, so the
            // "," is removed and the result is 1234.5. In "1.2.3" the "." repeats, so every
            // separator is removed and the result is 123.
            int last = num.LastIndexOfAny(new[] { '.', ',' });
            if (last >= 0)
            {
                char dec = num[last];
                bool single = num.IndexOfAny(new[] { '.', ',' }) == last;
                if (num.IndexOf(dec) != last ||
                    (single && num.Length - last == 4 &&
                     CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator == dec.ToString()))
                    num = num.Replace(".", "").Replace(",", "");
                else
                    num = num.Replace(dec == ',' ? "." : ",", "").Replace(',', '.');
            }

            return double.TryParse(
                num,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Reads the first run of digits and ignores any sign, so "-3" gives 3 and "C12" gives 12.
        /// No digits, blank text, or a run too large for int gives 0.
        /// </summary>
        private static int SafeInt(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return 0;

            var m = System.Text.RegularExpressions.Regex.Match(s, @"\d+");
            if (!m.Success)
                return 0;

            int.TryParse(m.Value, out int v);
            return v;
        }

        /// <summary>
        /// Strips the "mm²" or "mm2" unit and any leading "#" marks, so "#2,5 mm²" becomes "2,5".
        /// Blank input gives null.
        /// </summary>
        private static string NormalizeCableText(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            s = s.Trim();
            s = s.Replace("mm²", "").Replace("mm2", "").Trim();

            while (s.StartsWith("#"))
                s = s.Substring(1).Trim();

            return s;
        }

        /// <summary>
        /// Uppercases and removes spaces, so "2 f" becomes "2F". Blank input gives an empty string.
        /// </summary>
        private static string NormalizeDistributionSystem(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return string.Empty;

            return s.Trim().ToUpperInvariant().Replace(" ", "");
        }

        /// <summary>
        /// Shows the ground size in parentheses only when the circuit has ground conductors and a
        /// ground size. For example, a cable of "2,5 mm²" with ground "#2,5" gives "2,5 (2,5)".
        /// With no phase size the result is "(2,5)" or empty. With no ground shown it is just the
        /// phase size.
        /// </summary>
        private static string BuildDisplayedCableText(CircuitData c)
        {
            string phase = NormalizeCableText(c?.Cable);
            string ground = NormalizeCableText(c?.GroundCable);

            bool hasGroundDisplay =
                GetGroundConductorsCount(c) > 0 &&
                !string.IsNullOrWhiteSpace(ground);

            if (string.IsNullOrWhiteSpace(phase) && string.IsNullOrWhiteSpace(ground))
                return string.Empty;

            if (string.IsNullOrWhiteSpace(phase))
                return hasGroundDisplay ? "(" + ground + ")" : string.Empty;

            if (!hasGroundDisplay)
                return phase ?? string.Empty;

            return phase + " (" + ground + ")";
        }

        /// <summary>
        /// Adds up only power strings that contain "VA" in any case. So "1500 VA" counts and "1200
        /// W" is skipped. A "kVA" value also contains "VA" and is added as its bare number. Blank
        /// and unparsable entries are ignored.
        /// </summary>
        private static double SumTotalVA(List<CircuitData> circuits)
        {
            double total = 0.0;

            foreach (CircuitData c in circuits)
            {
                if (string.IsNullOrWhiteSpace(c.Power))
                    continue;

                string p = c.Power.ToUpperInvariant();
                if (!p.Contains("VA"))
                    continue;

                if (TryParseDoubleLoose(c.Power, out double val))
                    total += val;
            }

            return total;
        }

        /// <summary>
        /// Returns the circuit description without a leading circuit number, or "-" when nothing is
        /// left. For example, circuit "13" with "13 - ILUMINAÇÃO" gives "ILUMINAÇÃO".
        /// </summary>
        private static string BuildDescriptionText(CircuitData c)
        {
            if (c == null)
                return "-";

            string desc = SafeText(c.Description).Trim();
            string circNo = SafeText(c.CircuitNumber).Trim();

            // Se a descrição estiver vazia, não duplica o número do circuito na terceira coluna.
            if (string.IsNullOrWhiteSpace(desc))
                return "-";

            if (string.IsNullOrWhiteSpace(circNo))
                return desc;

            string descNorm = Normalize(desc);
            string circKey = NormalizeCircuitKey(circNo);

            // Remove o prefixo com o número do circuito:
            // "13 - DESCRIÇÃO" -> "DESCRIÇÃO".
            if (!string.IsNullOrWhiteSpace(circKey))
            {
                string[] prefixes =
                {
                    circNo + " - ",
                    circNo + "-",
                    circNo + " – ",
                    circNo + "–",
                    circNo + " — ",
                    circNo + "—"
                };

                foreach (string pref in prefixes)
                {
                    if (desc.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
                        return desc.Substring(pref.Length).Trim();
                }

                // Catches prefixes written with different spacing. Circuit "1,3" with "1, 3 - TUG"
                // fails the exact prefixes above, but "1,3-TUG" matches here, and the text after
                // the first dash gives "TUG".
                string descNoSpace = desc.Replace(" ", "");
                string circNoSpace = circNo.Replace(" ", "");

                if (descNoSpace.StartsWith(circNoSpace + "-", StringComparison.OrdinalIgnoreCase) ||
                    descNoSpace.StartsWith(circNoSpace + "–", StringComparison.OrdinalIgnoreCase) ||
                    descNoSpace.StartsWith(circNoSpace + "—", StringComparison.OrdinalIgnoreCase))
                {
                    int sep = desc.IndexOfAny(new[] { '-', '–', '—' });
                    if (sep >= 0 && sep + 1 < desc.Length)
                        return desc.Substring(sep + 1).Trim();
                }

                // Também trata caso a descrição seja literalmente só o número do circuito.
                if (descNorm == circKey)
                    return "-";
            }

            return desc;
        }

        /// <summary>
        /// Builds a sort key from the first number in the circuit text and the letters or dashes
        /// right after it. "12B" gives (12, "B"), "3 a" gives (3, "A") and "3-A" gives (3, "-A").
        /// Text before the digits is ignored. Blank text, or text with no digits, gets
        /// int.MaxValue, so when keys are compared number first these entries fall after the
        /// numbered circuits.
        /// </summary>
        private static Tuple<int, string> ParseCircuitNumberKey(string circuitNumber)
        {
            if (string.IsNullOrWhiteSpace(circuitNumber))
                return Tuple.Create(int.MaxValue, string.Empty);

            Match m = Regex.Match(circuitNumber.Trim(), @"(\d+)\s*([A-Za-z\-]*)");
            if (m.Success)
            {
                int num = int.MaxValue;
                int.TryParse(m.Groups[1].Value, out num);
                string suffix = (m.Groups.Count > 2 ? m.Groups[2].Value : string.Empty) ?? string.Empty;
                return Tuple.Create(num, suffix.ToUpperInvariant());
            }

            return Tuple.Create(int.MaxValue, circuitNumber.ToUpperInvariant());
        }
        /// <summary>
        /// Instance state of the command, not static, so each command instance starts with an empty
        /// set and an invalid panel id.
        /// </summary>
        private readonly HashSet<int> _belravelBatchPanelsToUpdate = new HashSet<int>();
        private ElementId _belravelBatchPanelId = ElementId.InvalidElementId;



        private sealed partial class BelravelUnifilarProgressWindow : Window
        {
            /// <summary>
            /// These controls are readonly, so only a constructor of this window class can assign
            /// them.
            /// </summary>
            private readonly System.Windows.Controls.ProgressBar _bar;
            private readonly System.Windows.Controls.TextBlock _txtEtapa;
            private readonly System.Windows.Controls.TextBlock _txtDetalhe;
            private readonly System.Windows.Controls.TextBlock _txtPercentual;
            private readonly System.Windows.Controls.TextBlock _txtAnimacao;
            private System.Windows.Threading.DispatcherTimer _animTimer;
            private int _animFrame;
        }

        /// <summary>
        /// Fixed GUID constants, parsed once when the class is initialized.
        /// </summary>
        private static readonly Guid BELRAVEL_DIMENSIONAMENTO_SCHEMA_GUID = new Guid("2A9A3D87-1D7A-4E39-83F2-9D2EA9F84E61");
        private static readonly Guid BELRAVEL_RESERVAS_PAINEL_SCHEMA_GUID = new Guid("25070606-95EA-469E-B8E0-DB47654C7421");
        private static readonly Guid BELRAVEL_CURTO_CIRCUITO_SCHEMA_GUID = new Guid("87B1EB93-F2CB-48D8-BC9C-FDD9B2465D45");

        private static readonly Guid BELRAVEL_IDR_SCHEMA_GUID = new Guid("7C2467E5-1D88-4F49-AC36-89E3A7A4E821");
        private static readonly Guid BELRAVEL_IDR_PRINCIPAL_SCHEMA_GUID = new Guid("D2A9DAA1-0B58-4D52-8A2B-0EAC1F279B41");

        private static readonly Guid BELRAVEL_DPS_COMPLETO_SCHEMA_GUID = new Guid("9C5C8B4E-6F3C-46A4-9E2B-39E82A4B738D");
        /// <summary>
        /// Each list holds the same field name spelled with an em dash, with a hyphen, and without
        /// a prefix, so a lookup that tries every entry matches any of these spellings.
        /// </summary>
        private static readonly string[] BELRAVEL_DPS_TIPO_NAMES = { "BELRAVEL — DPS Tipo", "BELRAVEL - DPS Tipo", "DPS Tipo" };
        private static readonly string[] BELRAVEL_DPS_UC_NAMES = { "BELRAVEL — DPS Uc (V)", "BELRAVEL - DPS Uc (V)", "DPS Uc (V)" };
        private static readonly string[] BELRAVEL_DPS_IN_NAMES = { "BELRAVEL — DPS In (kA)", "BELRAVEL - DPS In (kA)", "DPS In (kA)" };
        private static readonly string[] BELRAVEL_DPS_IMAX_NAMES = { "BELRAVEL — DPS Imax (kA)", "BELRAVEL - DPS Imax (kA)", "DPS Imax (kA)" };
    }
}
