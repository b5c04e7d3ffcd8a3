/*
 * Builds the per-circuit rows of a Revit drafting-view panel diagram and fills feeder circuits
 * with data taken from the panel they feed. ApplyDownstreamPanelFeederData finds the fed panel by
 * matching panel names inside the circuit description. It then rewrites the feeder's phases,
 * distribution system, cable and power from that panel's own circuits. DrawCircuitRow and
 * DrawReserveRow lay out each row at fixed millimetre positions, converted with MmToFt, and choose
 * line segments and offsets by IDR mode. They place breaker, IDR and wire annotation families
 * whose parameters come from helpers that parse power text and derive phase, neutral and ground
 * conductor counts. Every drawing method changes the document, so it must run while a transaction
 * is open, as Revit requires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdDiagramaPainel : IExternalCommand
    {
        /// <summary>
        /// Rewrites a feeder circuit's Phases, DistributionSystem, Cable and Power in place from
        /// the panel it feeds. When no fed panel is found the record is left untouched. Each value
        /// is overwritten only when its downstream source yields something usable, except
        /// DistributionSystem, which is always set once a panel is found.
        /// </summary>
        private static void ApplyDownstreamPanelFeederData(Document doc, CircuitData data)
        {
            if (doc == null || data == null)
                return;

            Element downstreamPanel = FindDownstreamPanelFromCircuitData(doc, data);
            if (downstreamPanel == null)
                return;

            // The downstream circuits are read once and shared by the phase summary, the pole
            // count and the power total.
            List<CircuitData> downCircuits = GetPanelCircuits(doc, downstreamPanel);

            string downstreamPhases = BuildFeederPhasesFromDownstreamCircuits(downCircuits);
            if (!string.IsNullOrWhiteSpace(downstreamPhases))
            {
                data.Phases = downstreamPhases;
            }

            // Pole count maps to the system label: 3 or more gives "3F+N+T", 2 gives "2F+N+T", and
            // anything else, including 0 for an empty panel, gives "F+N+T". Every label contains N
            // and T, which the conductor-count helpers below read as one neutral and one ground.
            int poleCount = GetHeadPoleCount(downCircuits);
            if (poleCount >= 3)
                data.DistributionSystem = "3F+N+T";
            else if (poleCount == 2)
                data.DistributionSystem = "2F+N+T";
            else
                data.DistributionSystem = "F+N+T";

            string downstreamCableSection = ReadOwnPanelCableSectionFromSchedule(doc, downstreamPanel);
            if (HasUsefulCableText(downstreamCableSection))
                data.Cable = downstreamCableSection;

            // Power is replaced only by a positive total. The VA suffix passed to FormatNumber
            // lets ParseCircuitPowerToVa read the text back as volt-amperes instead of scaling it
            // as kVA.
            double totalVA = GetPanelDisplayTotalVa(doc, downstreamPanel, downCircuits);
            if (totalVA > 0.0)
                data.Power = FormatNumber(totalVA, 0, " VA");
        }

        /// <summary>
        /// Merges the phases of all downstream circuits into one feeder phase string. Phase letters
        /// are collected as a union, while the widest child pole count limits how many letters the
        /// result holds. Example: children "AB" and "C" give "ABC". Children "B" and "C" with one
        /// pole each give "B", because single-pole results take the first letter present in A, B, C
        /// order. Null or empty input returns an empty string, which the caller treats as "keep the
        /// old phases".
        /// </summary>
        private static string BuildFeederPhasesFromDownstreamCircuits(List<CircuitData> downstreamCircuits)
        {
            if (downstreamCircuits == null || downstreamCircuits.Count == 0)
                return string.Empty;

            bool hasA = false;
            bool hasB = false;
            bool hasC = false;
            int maxPoleCount = 1;

            foreach (CircuitData child in downstreamCircuits)
            {
                if (child == null)
                    continue;

                // Spaces are stripped and the text upper-cased, so "a b c" still matches "ABC".
                string childPhases = SafeText(child.Phases).ToUpperInvariant().Replace(" ", "");
                if (childPhases.Contains("ABC"))
                {
                    hasA = hasB = hasC = true;
                }
                else
                {
                    if (childPhases.Contains("A")) hasA = true;
                    if (childPhases.Contains("B")) hasB = true;
                    if (childPhases.Contains("C")) hasC = true;
                }

                int poleCount = GetPoleCountFromPhases(child.Phases, child.CircuitNumber);
                if (poleCount > maxPoleCount)
                    maxPoleCount = poleCount;
            }

            // The result is three-phase if any child reports 3 or more poles, or if the letters
            // together cover A, B and C.
            if (maxPoleCount >= 3 || (hasA && hasB && hasC))
                return "ABC";

            // A two-pole result picks the first pair present in AB, BC, AC order. It defaults to
            // "AB" when the letters don't form a pair, for example when only "C" was seen.
            if (maxPoleCount == 2)
            {
                if (hasA && hasB) return "AB";
                if (hasB && hasC) return "BC";
                if (hasA && hasC) return "AC";
                return "AB";
            }

            // Single pole: the first letter found wins, with "A" as the default when no letter was
            // seen.
            if (hasA) return "A";
            if (hasB) return "B";
            if (hasC) return "C";
            return "A";
        }


        /// <summary>
        /// Finds the panel a circuit feeds by reading its description. In the first pass, every
        /// electrical-equipment instance whose normalized panel name appears inside the normalized
        /// description is a candidate; the element name is used when the panel name is blank. The
        /// longest matching name wins, so a longer, more specific name beats a shorter one also
        /// contained in the text. Ties keep the first element found, because the comparison is
        /// strict. Only when nothing matches does it fall back to a generic tag lookup.
        /// </summary>
        private static Element FindDownstreamPanelFromCircuitData(Document doc, CircuitData c)
        {
            if (doc == null || c == null)
                return null;

            string description = SafeText(c.Description).Trim();
            if (string.IsNullOrWhiteSpace(description))
                return null;

            string normalizedDescription = Normalize(description);

            // Caminho preferencial FASE 3: pega o QD/QDC/CCM presente na descrição do ramal,
            // inclusive quando o texto traz algo como "[[QD-MV INCENDIO QD-IOE-30.6]]".
            Element bestByText = null;
            // bestScore holds the length of the best match so far; starting at 0 means any
            // non-empty match is accepted.
            int bestScore = 0;

            FilteredElementCollector panelCollector = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment);

            foreach (Element e in panelCollector.Cast<Element>())
            {
                string panelName = Normalize(GetPanelName(e));
                if (string.IsNullOrWhiteSpace(panelName))
                    panelName = Normalize(SafeText(e.Name));

                if (string.IsNullOrWhiteSpace(panelName))
                    continue;

                if (normalizedDescription.Contains(panelName) && panelName.Length > bestScore)
                {
                    bestByText = e;
                    bestScore = panelName.Length;
                }
            }

            if (bestByText != null)
                return bestByText;

            // Fallback por padrão simples extraído da descrição.
            string extracted = ExtractDownstreamPanelNameFromDescription(description);
            if (!string.IsNullOrWhiteSpace(extracted))
                return FindElectricalPanelByName(doc, extracted);

            return null;
        }

        /// <summary>
        /// Sums circuit powers in VA through ParseCircuitPowerToVa. Null entries and values that
        /// parse to zero or less are skipped, and a null or empty list gives 0.
        /// </summary>
        private static double SumTotalVARobust(List<CircuitData> circuits)
        {
            if (circuits == null || circuits.Count == 0)
                return 0.0;

            double total = 0.0;

            foreach (CircuitData c in circuits)
            {
                if (c == null)
                    continue;

                double va = ParseCircuitPowerToVa(c.Power);
                if (va > 0.0)
                    total += va;
            }

            return total;
        }

        /// <summary>
        /// Converts free-form power text into VA. Explicit units decide the scaling: "2.5 kVA"
        /// becomes 2500 and "150 VA" stays 150. Without a unit, small values are assumed to be kVA.
        /// A value with a decimal separator below 1000 is multiplied by 1000 ("1,5" gives 1500),
        /// and so is an integer from 1 to 99 ("45" gives 45000), while "1500" stays 1500. Blank,
        /// "-", non-numeric or non-positive input returns 0.
        /// </summary>
        private static double ParseCircuitPowerToVa(string raw)
        {
            string txt = SafeText(raw).Trim();
            if (string.IsNullOrWhiteSpace(txt) || txt == "-")
                return 0.0;

            string upper = txt.ToUpperInvariant();
            bool hasKva = upper.Contains("KVA");
            // hasVa is also true whenever hasKva is, so the kVA check must come first below.
            bool hasVa = upper.Contains("VA");

            // "KVA" is removed before "VA" so that no stray "K" is left behind.
            string n = upper.Replace("KVA", "").Replace("VA", "").Replace(" ", "").Trim();
            if (string.IsNullOrWhiteSpace(n))
                return 0.0;

            // Keeps only digits, separators and minus signs, dropping any other letters or
            // symbols.
            n = new string(n.Where(ch => char.IsDigit(ch) || ch == ',' || ch == '.' || ch == '-').ToArray());
            if (string.IsNullOrWhiteSpace(n))
                return 0.0;

            double val;
            // Dots become commas and the text is parsed as pt-BR, so "2.5" and "2,5" both read as
            // 2.5. A thousands-style "1.500" reads as 1.5 and is then raised to 1500 by the
            // decimal rule below. If this parse fails, the loose parser is tried on the original
            // text.
            if (!double.TryParse(n.Replace('.', ','), NumberStyles.Any, new CultureInfo("pt-BR"), out val) || val <= 0.0)
            {
                if (!TryParseDoubleLoose(txt, out val) || val <= 0.0)
                    return 0.0;
            }

            if (hasKva)
                return val * 1000.0;

            if (hasVa)
                return val;

            // No BELRAVEL os ramais chegam normalmente como valor nominal em kVA, mesmo sem escrever "kVA".
            if (n.Contains(",") || n.Contains("."))
            {
                if (val < 1000.0)
                    return val * 1000.0;

                return val;
            }

            if (val > 0 && val <= 99)
                return val * 1000.0;

            return val;
        }

        /// <summary>
        /// True when the breaker text holds a positive number. The loose parser is tried on the
        /// whole text first. If that fails, the first number found by the regex is parsed, for
        /// example 20 in "C 20 - 3 kA". A "-" or text with no digits is not useful.
        /// </summary>
        private static bool HasUsefulBreakerLabel(string breaker)
        {
            string txt = SafeText(breaker).Trim();
            if (string.IsNullOrWhiteSpace(txt) || txt == "-")
                return false;

            double val;
            if (TryParseDoubleLoose(txt, out val))
                return val > 0.0;

            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(txt, @"(\d+[\.,]?\d*)");
            if (!m.Success)
                return false;

            double parsed;
            return double.TryParse(m.Value.Replace(".", ","), NumberStyles.Any, new CultureInfo("pt-BR"), out parsed) && parsed > 0.0;
        }

        /// <summary>
        /// Returns the first electrical-equipment instance whose normalized panel name, or its
        /// element name when that is blank, equals the normalized target exactly. Returns null when
        /// nothing matches or an input is missing.
        /// </summary>
        private static Element FindElectricalPanelByName(Document doc, string panelName)
        {
            if (doc == null || string.IsNullOrWhiteSpace(panelName))
                return null;

            string target = Normalize(panelName);

            return new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .Cast<Element>()
                .FirstOrDefault(e =>
                {
                    string name = Normalize(GetPanelName(e));
                    if (string.IsNullOrWhiteSpace(name))
                        name = Normalize(SafeText(e.Name));
                    return name == target;
                });
        }

        /// <summary>
        /// Maps a description to a generic panel tag. The order matters: QDC and QDB are checked
        /// before the bare QD rule, because " QD" would also match " QDC". QD only matches as the
        /// whole text or after a space. Returns null when no tag is found.
        /// </summary>
        private static string ExtractDownstreamPanelNameFromDescription(string description)
        {
            string raw = SafeText(description).Trim();
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            string n = Normalize(raw);

            if (n.Contains("QGBT")) return "QGBT";
            if (n.Contains("QDC")) return "QDC";
            if (n.Contains("QDB")) return "QDB";
            if (n.Contains("CCM")) return "CCM";
            if (n == "QD" || n.Contains(" QD")) return "QD";

            // Evita extrair números/sufixos do nome do ramal, porque isso pode puxar casos indevidos.
            return null;
        }

        /// <summary>
        /// Builds a comparison key: the text is decomposed to FormD, combining accents are dropped,
        /// and only upper-cased letters and digits are kept. For example, "Proteção 30 mA" becomes
        /// "PROTECAO30MA", and null becomes an empty key. If normalization throws, a simpler key is
        /// made by stripping spaces, hyphens and underscores from Normalize's output.
        /// </summary>
        private static string NormalizeIdrRuleText(string value)
        {
            try
            {
                string normalized = (value ?? string.Empty).Normalize(NormalizationForm.FormD);
                System.Text.StringBuilder sb = new System.Text.StringBuilder(normalized.Length);
                foreach (char ch in normalized)
                {
                    if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                        continue;
                    if (char.IsLetterOrDigit(ch))
                        sb.Append(char.ToUpperInvariant(ch));
                }
                return sb.ToString();
            }
            catch
            {
                return Normalize(value).Replace(" ", string.Empty).Replace("-", string.Empty).Replace("_", string.Empty);
            }
        }

        /// <summary>
        /// A null circuit returns false.
        /// </summary>
        private static bool CircuitNeedsDr30mA(CircuitData c)
        {
            // DR verde exige dois atributos:
            // 1) DR configurado/classe exigir proteção diferencial;
            // 2) char/idr configurado como IDR.
            // Não usar sensibilidade > 0 isolada como substituto de IDR, senão vira floor hardcoded.
            return c != null && c.IdrConfigurado && c.UsaIdr;
        }

        /// <summary>
        /// Chooses the IDR family by pole count: the circuit's PolosIdr when positive, otherwise
        /// the count derived from its phases. Three or more poles prefer the four-pole symbol and
        /// fewer prefer the two-pole one. Each falls back to the other when missing, so null is
        /// returned only when both are null. A null circuit counts as 0 poles and gets the two-pole
        /// choice.
        /// </summary>
        private static FamilySymbol SelecionarSimboloIdrRamal(CircuitData circuito, FamilySymbol idrBipolarSymbol, FamilySymbol idrTetrapolarSymbol)
        {
            int poleCount = circuito != null ? circuito.PolosIdr : 0;
            if (poleCount <= 0 && circuito != null)
                poleCount = GetPoleCountFromPhases(circuito.Phases, circuito.CircuitNumber);
            return poleCount >= 3 ? idrTetrapolarSymbol ?? idrBipolarSymbol : idrBipolarSymbol ?? idrTetrapolarSymbol;
        }

        /// <summary>
        /// Places one IDR family instance in the drafting view and fills its current, residual
        /// sensitivity, type and circuit parameters. Current and sensitivity values at or below
        /// 0.0001 are written as 0. Missing inputs skip placement, and any exception is swallowed,
        /// so a failed instance does not stop the rest of the diagram.
        /// </summary>
        private static void PlaceIdrRamalFamily(Document doc, ViewDrafting view, FamilySymbol idrSymbol, XYZ point, CircuitData c)
        {
            try
            {
                if (doc == null || view == null || idrSymbol == null || point == null)
                    return;

                // Revit requires a family symbol to be activated before instances of it can be
                // created.
                if (!idrSymbol.IsActive)
                    idrSymbol.Activate();

                FamilyInstance inst = doc.Create.NewFamilyInstance(point, idrSymbol, view);
                if (inst == null)
                    return;

                double currentA = c != null && c.CorrenteIdrA > 0.0001 ? c.CorrenteIdrA : 0.0;
                SetHeadIdrCurrentParameters(inst, currentA);

                double residualMa = c != null && c.SensibilidadeIdrMa > 0.0001 ? c.SensibilidadeIdrMa : 0.0;
                SetHeadIdrResidualParameters(inst, residualMa);

                // Several candidate parameter names are passed, so families using either
                // Portuguese or English names still receive the value.
                SetFirstWritableParameter(inst,
                    c != null ? SafeText(c.TipoIdr) : string.Empty,
                    "Tipo IDR", "Tipo do IDR", "IDR Tipo", "Type");

                SetIdrLeftConnection(inst, true);
                SetFirstWritableParameter(inst, BelravelCircuitDisplayPreference.Format(doc, SafeText(c != null ? c.CircuitNumber : string.Empty)), "Circuito", "Circuit", "Circuit Number", "Número do Circuito", "Numero do Circuito");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws a stand-alone 30 mm square centred on the given point, with "DR" in the upper part
        /// and "30mA" in the lower part. Millimetre offsets are converted to feet, and any failure
        /// is swallowed.
        /// </summary>
        private static void DrawDrRamalSimples(Document doc, ViewDrafting view, TextNoteType textType, CircuitData c, double centerX, double centerY)
        {
            try
            {
                double boxW = MmToFt(30.0);
                double boxH = MmToFt(30.0);

                double left = centerX - boxW / 2.0;
                double right = centerX + boxW / 2.0;
                double top = centerY + boxH / 2.0;
                double bottom = centerY - boxH / 2.0;

                DrawRectangle(doc, view, left, bottom, right, top);

                CreateText(doc, view, textType,
                    new XYZ(centerX - MmToFt(8.5), centerY + MmToFt(8.0), 0.0),
                    "DR",
                    24.0);

                CreateText(doc, view, textType,
                    new XYZ(centerX - MmToFt(13.0), centerY - MmToFt(7.5), 0.0),
                    "30mA",
                    34.0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws a reserve row at height y: a feed line split around a breaker annotation, then the
        /// circuit number, a pole label and a description box. IndividualPorCircuito lowers the row
        /// by 5.83 mm and shifts the right-hand part by 485.829 mm. All three IDR modes start the
        /// lead at -46.005 mm instead of 27 mm. A null document, view or circuit draws nothing.
        /// </summary>
        private static void DrawReserveRow(
            Document doc,
            ViewDrafting view,
            TextNoteType textType,
            CircuitData c,
            double y,
            FamilySymbol diSymbol,
            IdrDiagramOptions idrOptions)
        {
            if (doc == null || view == null || c == null)
                return;

            bool multipleIdrMode = idrOptions != null && idrOptions.Mode == IdrDiagramMode.IndividualPorCircuito;
            bool sharedIdrMode = idrOptions != null && (idrOptions.Mode == IdrDiagramMode.ConjuntoCompartilhado || idrOptions.Mode == IdrDiagramMode.MultiplosConjuntos);
            if (multipleIdrMode)
                y -= MmToFt(5.83);

            double leftStart = (multipleIdrMode || sharedIdrMode) ? MmToFt(-46.005) : MmToFt(27.0);
            double diCenterX = MmToFt(27.0) + MmToFt(100.0 + (multipleIdrMode ? 20.0 : 0.0));
            double diLeadGap = MmToFt(22.0);
            double titleOffset = multipleIdrMode ? 485.829 : 0.0;
            double rightEnd = MmToFt(690.0 + titleOffset);
            double boxX = MmToFt(1410.0 + titleOffset);
            double boxTop = y + MmToFt(17.5);
            double boxBottom = y - MmToFt(17.5);

            // The line is broken 22 mm on each side of the breaker centre, leaving room for the
            // breaker annotation placed next.
            DrawLine(doc, view, new XYZ(leftStart, y, 0.0), new XYZ(diCenterX - diLeadGap, y, 0.0));
            DrawLine(doc, view, new XYZ(diCenterX + diLeadGap, y, 0.0), new XYZ(rightEnd, y, 0.0));
            PlaceDiAnnotation(doc, view, diSymbol, new XYZ(diCenterX, y, 0.0), c);

            // titleYOffset is added to the X position of the circuit-number text: -30 mm in
            // MultiplosConjuntos and -147 mm otherwise.
            double titleYOffset = idrOptions != null && idrOptions.Mode == IdrDiagramMode.MultiplosConjuntos ? -30.0 : -147.0;

            CreateText(doc, view, textType,
                new XYZ(MmToFt(X_CIRCUIT_NO_MM + titleOffset + titleYOffset), y + MmToFt(58.0), 0.0),
                BelravelCircuitDisplayPreference.Format(doc, SafeText(c.CircuitNumber)),
                TITLE_X_MM);

            // ReservaPolos is clamped to 1..3 for the label, so 0 prints "1P" and 4 prints "3P".
            CreateText(doc, view, textType,
                new XYZ(MmToFt(X_PHASE_TEXT_MM + titleOffset), y - MmToFt(7.0), 0.0),
                Math.Max(1, Math.Min(3, c.ReservaPolos)).ToString(CultureInfo.InvariantCulture) + "P",
                DESC_BOX_HEIGHT_MM);

            DrawRectangle(doc, view,
                rightEnd,
                boxBottom,
                boxX,
                boxTop);

            // A blank description prints "RESERVA".
            CreateText(doc, view, textType,
                new XYZ(MmToFt(720.0 + titleOffset), y + MmToFt(15.0), 0.0),
                string.IsNullOrWhiteSpace(c.Description) ? "RESERVA" : c.Description,
                DESC_TEXT_WIDTH_MM);
        }
        /// <summary>
        /// Draws one circuit row at height y, and the order of the branches decides the wiring. A
        /// circuit belonging to a shared IDR layout draws only its last 333 mm and takes its
        /// breaker X from that layout. Otherwise, a circuit needing a 30 mA DR gets its own supply
        /// segments and an IDR family. Otherwise, IndividualPorCircuito draws the same segments
        /// plus a 223 mm link, with no IDR family. Otherwise, a plain line is split around the
        /// breaker. The breaker annotation, power, phases and description box follow in every
        /// branch.
        /// </summary>
        private static void DrawCircuitRow(
            Document doc,
            ViewDrafting view,
            TextNoteType textType,
            CircuitData c,
            double y,
            FamilySymbol diSymbol,
            FamilySymbol idrBipolarSymbol,
            FamilySymbol idrTetrapolarSymbol,
            IdrDiagramOptions idrOptions,
            List<SharedIdrLayout> sharedLayouts)
        {
            double x0 = MmToFt(27.0);
            double phaseX = MmToFt(27.0);
            double rightEndX = MmToFt(690.0);
            bool multipleIdrMode = idrOptions != null && idrOptions.Mode == IdrDiagramMode.IndividualPorCircuito;
            bool needsSupplyDr30mA = CircuitNeedsDr30mA(c);
            SharedIdrLayout sharedLayout = FindSharedLayoutForCircuit(sharedLayouts, c);
            bool sharedIdrCircuit = idrOptions != null
                && (idrOptions.Mode == IdrDiagramMode.ConjuntoCompartilhado || idrOptions.Mode == IdrDiagramMode.MultiplosConjuntos)
                && sharedLayout != null;
            // Shifted rows move 5.83 mm down. Their line end moves 375.829 mm right, and their
            // texts and description box move 485.829 mm right, matching the offset DrawReserveRow
            // uses.
            bool shiftSupplyTitle = multipleIdrMode || (needsSupplyDr30mA && !sharedIdrCircuit && idrOptions != null && idrOptions.Mode == IdrDiagramMode.MultiplosConjuntos);

            if (shiftSupplyTitle)
            {
                y -= MmToFt(5.83);
                rightEndX += MmToFt(375.829);
            }

            string breaker = SafeText(c.Breaker);
            // Power is re-parsed so any input form prints as whole VA, for example "1,5" prints
            // "1500VA". Zero or unreadable text prints "-".
            double powerVa = ParseCircuitPowerToVa(c != null ? c.Power : null);
            string power = powerVa > 0.0
                ? string.Format(CultureInfo.InvariantCulture, "{0:0}VA", powerVa)
                : "-";

            string phases = SafeText(c.Phases);
            string desc = BuildDescriptionText(c);

            // Breaker centre: the shared layout's X, or 27 + 100 = 127 mm, or 147 mm on shifted
            // rows.
            double diCenterX = sharedIdrCircuit ? sharedLayout.DjCenterX : x0 + MmToFt(100.0 + (shiftSupplyTitle ? 20.0 : 0.0));
            double diLeadGap = MmToFt(22.0);

            // Shared-layout circuits only draw the final 333 mm before the row's right end here.
            if (sharedIdrCircuit)
            {
                double boxLeftEnd = rightEndX - MmToFt(333.0);
                DrawLine(doc, view, new XYZ(boxLeftEnd, y, 0.0), new XYZ(rightEndX, y, 0.0));
            }
            else if (needsSupplyDr30mA)
            {
                double supplyStart = MmToFt(-46.005);
                double supplyIdrX = phaseX + MmToFt(428.793);
                double supplyIdrLeadGap = MmToFt(24.0);
                double circuitNoX = MmToFt(X_PHASE_BAR_MM) + MmToFt(485.829);

                DrawLine(doc, view, new XYZ(supplyStart, y, 0.0), new XYZ(phaseX + MmToFt(21.0), y, 0.0));

                double djRightStart = diCenterX + diLeadGap + MmToFt(78.0);
                DrawLine(doc, view, new XYZ(djRightStart, y, 0.0), new XYZ(djRightStart + MmToFt(98.30), y, 0.0));

                DrawLine(doc, view, new XYZ(supplyIdrX + supplyIdrLeadGap + MmToFt(88.0), y, 0.0), new XYZ(supplyIdrX + supplyIdrLeadGap + MmToFt(88.0) + MmToFt(188.0), y, 0.0));

                double circuitNoLeftEnd = circuitNoX - MmToFt(10.0);
                DrawLine(doc, view, new XYZ(circuitNoLeftEnd, y, 0.0), new XYZ(circuitNoLeftEnd + MmToFt(222.0), y, 0.0));

                // The IDR sits 428.793 mm right of the 27 mm phase start. Its pole count picks the
                // two- or four-pole symbol.
                FamilySymbol idrSymbol = SelecionarSimboloIdrRamal(c, idrBipolarSymbol, idrTetrapolarSymbol);
                PlaceIdrRamalFamily(doc, view, idrSymbol, new XYZ(supplyIdrX, y, 0.0), c);
            }
            else if (multipleIdrMode)
            {
                double supplyStart = MmToFt(-46.005);
                double supplyIdrX = phaseX + MmToFt(428.793);
                double supplyIdrLeadGap = MmToFt(24.0);
                double circuitNoX = MmToFt(X_PHASE_BAR_MM) + MmToFt(485.829);

                DrawLine(doc, view, new XYZ(supplyStart, y, 0.0), new XYZ(phaseX + MmToFt(21.0), y, 0.0));

                double djRightStart = diCenterX + diLeadGap + MmToFt(78.0);
                DrawLine(doc, view, new XYZ(djRightStart, y, 0.0), new XYZ(djRightStart + MmToFt(98.30), y, 0.0));

                double idrLeftStart = djRightStart + MmToFt(98.30);
                DrawLine(doc, view,
                    new XYZ(idrLeftStart, y, 0.0),
                    new XYZ(idrLeftStart + MmToFt(223.0), y, 0.0));

                DrawLine(doc, view,
                    new XYZ(supplyIdrX + supplyIdrLeadGap + MmToFt(88.0), y, 0.0),
                    new XYZ(supplyIdrX + supplyIdrLeadGap + MmToFt(88.0) + MmToFt(188.0), y, 0.0));

                double circuitNoLeftEnd = circuitNoX - MmToFt(10.0);
                DrawLine(doc, view, new XYZ(circuitNoLeftEnd, y, 0.0), new XYZ(circuitNoLeftEnd + MmToFt(222.0), y, 0.0));
            }
            else
            {
                // The first row is detected by y lying within 0.5 mm of ORIGIN_Y_MM. The first
                // row, and every row in the shared modes, ends the left segment 71.25 mm earlier
                // and starts the right segment 76 mm after the breaker gap.
                bool firstRow = Math.Abs(y - MmToFt(ORIGIN_Y_MM)) < MmToFt(0.5);
                bool secondaryIdrFirstRowRule = idrOptions != null && (idrOptions.Mode == IdrDiagramMode.ConjuntoCompartilhado || idrOptions.Mode == IdrDiagramMode.MultiplosConjuntos);
                double leftStart = secondaryIdrFirstRowRule ? MmToFt(-46.005) : (firstRow ? phaseX - MmToFt(71.25) : phaseX);
                double leftEnd = (firstRow || secondaryIdrFirstRowRule) ? diCenterX - diLeadGap - MmToFt(71.25) : diCenterX - diLeadGap;
                double rightStart = (firstRow || secondaryIdrFirstRowRule) ? diCenterX + diLeadGap + MmToFt(76.0) : diCenterX + diLeadGap;

                DrawLine(doc, view, new XYZ(leftStart, y, 0.0), new XYZ(leftEnd, y, 0.0));
                DrawLine(doc, view, new XYZ(rightStart, y, 0.0), new XYZ(rightEndX, y, 0.0));


                // In the shared modes, rows after the first get a solid node at -46.005 mm, where
                // their lead starts.
                if (secondaryIdrFirstRowRule && !firstRow)
                    DrawSolidConnectionNode(doc, view, new XYZ(MmToFt(-46.005), y, 0.0));
            }

            PlaceDiAnnotation(doc, view, diSymbol, new XYZ(diCenterX, y, 0.0), c);

            // Shifted rows place the wire annotation at 853.829 mm. Other rows place it through
            // DrawCircuitMark at the phase-bar X.
            if (shiftSupplyTitle)
            {
                XYZ wireCenter = new XYZ(MmToFt(853.829), y, 0.0);
                FamilySymbol wireSymbol = GetOrLoadWireSymbolForCircuit(doc, c);
                PlaceWireAnnotation(doc, view, wireSymbol, wireCenter, c);
            }
            else
            {
                DrawCircuitMark(doc, view, textType, c, y);
            }
            double titleOffset = shiftSupplyTitle ? 485.829 : 0.0;

            CreateText(doc, view, textType,
                new XYZ(MmToFt(X_POWER_MM + titleOffset), y + MmToFt(28.0), 0.0),
                power,
                65.0);

            CreateText(doc, view, textType,
                new XYZ(MmToFt(X_PHASE_TEXT_MM + titleOffset), y - MmToFt(7.0), 0.0),
                phases,
                20.0);

            double descLeftShifted = MmToFt(690.0 + titleOffset);
            double descRightShifted = MmToFt(1410.0 + titleOffset);

            double descTopY = y + MmToFt(17.5);
            double descBottomY = y - MmToFt(17.5);

            DrawRectangle(doc, view,
                descLeftShifted,
                descBottomY,
                descRightShifted,
                descTopY);

            CreateText(doc, view, textType,
                new XYZ(MmToFt(720.0 + titleOffset), y + MmToFt(15.0), 0.0),
                desc,
                DESC_TEXT_WIDTH_MM);
        }


        /// <summary>
        /// Places the breaker annotation and fills its parameters. Pole count comes from the
        /// phases. Current comes from the breaker text with "C " and " - 3 kA" removed, so "C 20 -
        /// 3 kA" gives "20". Type is set to "C". Breaking capacity is written in amperes: 6 kA
        /// becomes "6000 A", and a missing or near-zero capacity defaults to 3000 A. Returns the
        /// instance, or null when inputs are missing or creation fails.
        /// </summary>
        private static FamilyInstance PlaceDiAnnotation(Document doc, ViewDrafting view, FamilySymbol diSymbol, XYZ point, CircuitData c)
        {
            if (doc == null || view == null || diSymbol == null)
                return null;

            if (!diSymbol.IsActive)
                diSymbol.Activate();

            FamilyInstance inst = doc.Create.NewFamilyInstance(point, diSymbol, view);
            if (inst == null)
                return null;

            int polos = GetPoleCountFromPhases(c.Phases, c.CircuitNumber);
            SetParamInt(inst, "Qtde_Polos", polos);
            SetFirstWritableParameter(inst, SafeText(c.Breaker).Replace("C ", "").Replace(" - 3 kA", ""), "Corrente");
            double curtoA = c != null && c.CapacidadeInterrupcaoDisjuntorKa > 0.0001 ? c.CapacidadeInterrupcaoDisjuntorKa * 1000.0 : 3000.0;
            // Formatted with the current culture, so the decimal separator follows the user's
            // settings.
            SetFirstWritableParameter(inst, curtoA.ToString("0.##", CultureInfo.CurrentCulture) + " A", "Curto");
            SetFirstWritableParameter(inst, "C", "Tipo");

            return inst;
        }

        /// <summary>
        /// Places the wire annotation on the row at X_PHASE_BAR_MM; symbol lookup or loading is
        /// delegated to GetOrLoadWireSymbolForCircuit.
        /// </summary>
        private static void DrawCircuitMark(Document doc, ViewDrafting view, TextNoteType textType, CircuitData c, double y)
        {
            XYZ wireCenter = new XYZ(MmToFt(X_PHASE_BAR_MM), y, 0.0);
            FamilySymbol wireSymbol = GetOrLoadWireSymbolForCircuit(doc, c);
            PlaceWireAnnotation(doc, view, wireSymbol, wireCenter, c);
        }

        /// <summary>
        /// Fallback phase mark: one 10 mm vertical tick per phase letter. A sits 2.2 mm left of x,
        /// B at x and C 2.2 mm right, so "AB" draws the left and centre ticks. Matching is
        /// case-insensitive. Text with no A, B or C, including null, still draws a single centre
        /// tick.
        /// </summary>
        private static void DrawPhaseBars(Document doc, View view, double x, double y, string phases)
        {
            double verticalLen = MmToFt(10.0);
            double barSpacing = MmToFt(2.20);
            bool hasA = !string.IsNullOrWhiteSpace(phases) && phases.ToUpperInvariant().Contains("A");
            bool hasB = !string.IsNullOrWhiteSpace(phases) && phases.ToUpperInvariant().Contains("B");
            bool hasC = !string.IsNullOrWhiteSpace(phases) && phases.ToUpperInvariant().Contains("C");

            if (hasA)
                DrawLine(doc, view, new XYZ(x - barSpacing, y - verticalLen / 2.0, 0.0), new XYZ(x - barSpacing, y + verticalLen / 2.0, 0.0));

            if (hasB)
                DrawLine(doc, view, new XYZ(x, y - verticalLen / 2.0, 0.0), new XYZ(x, y + verticalLen / 2.0, 0.0));

            if (hasC)
                DrawLine(doc, view, new XYZ(x + barSpacing, y - verticalLen / 2.0, 0.0), new XYZ(x + barSpacing, y + verticalLen / 2.0, 0.0));

            if (!hasA && !hasB && !hasC)
                DrawLine(doc, view, new XYZ(x, y - verticalLen / 2.0, 0.0), new XYZ(x, y + verticalLen / 2.0, 0.0));
        }

        /// <summary>
        /// Places the wire annotation and fills circuit number, conductor counts and cable section
        /// texts; with no symbol it draws phase bars instead. The neutral section and insulation
        /// are always written empty. The ground section is wrapped in parentheses and uses
        /// GroundCable when present, otherwise the phase cable. It stays empty when no ground
        /// conductor is counted.
        /// </summary>
        private static void PlaceWireAnnotation(Document doc, ViewDrafting view, FamilySymbol symbol, XYZ point, CircuitData c)
        {
            if (symbol == null)
            {
                DrawPhaseBars(doc, view, point.X, point.Y, c.Phases);
                return;
            }

            if (!symbol.IsActive)
                symbol.Activate();

            FamilyInstance inst = doc.Create.NewFamilyInstance(point, symbol, view);
            if (inst == null)
                return;

            string circuitNo = BelravelCircuitDisplayPreference.Format(doc, SafeText(c.CircuitNumber));
            int hotCount = GetHotConductorsCount(c);
            int neutralCount = GetNeutralConductorsCount(c);
            int groundCount = GetGroundConductorsCount(c);
            string hotCableText = NormalizeCableText(c?.Cable);
            string neutralCableText = string.Empty;
            string groundCableRaw = NormalizeCableText(c?.GroundCable);
            string groundCableText = string.Empty;

            if (groundCount > 0)
            {
                string cabo = !string.IsNullOrWhiteSpace(groundCableRaw) ? groundCableRaw : hotCableText;
                if (!string.IsNullOrWhiteSpace(cabo))
                    groundCableText = "(" + cabo + ")";
            }

            SetFirstWritableParameter(inst, circuitNo, "Circuito");
            SetParamInt(inst, hotCount, "Fase");
            SetParamInt(inst, neutralCount, "Neutro");
            SetParamInt(inst, groundCount, "Terra");
            SetFirstWritableParameter(inst, hotCableText, "S_Fase");
            SetFirstWritableParameter(inst, neutralCableText, "S_Neutro");
            SetFirstWritableParameter(inst, groundCableText, "S_Terra");
            SetFirstWritableParameter(inst, string.Empty, "Isolação");
        }

        /// <summary>
        /// Hot conductor count, in order. The distribution system wins when present: "3F" gives 3,
        /// "2F" gives 2, any other F gives 1, checked widest first because "3F" also contains "F".
        /// Otherwise distinct A/B/C letters are counted, so "BC" gives 2. Then a circuit number
        /// with a comma or hyphen, such as "1,3", gives 2. Anything else gives 1.
        /// </summary>
        private static int GetHotConductorsCount(CircuitData c)
        {
            string ds = NormalizeDistributionSystem(c?.DistributionSystem);
            if (!string.IsNullOrWhiteSpace(ds))
            {
                if (ds.Contains("3F")) return 3;
                if (ds.Contains("2F")) return 2;
                if (ds.Contains("F")) return 1;
            }

            string phasesText = (c?.Phases ?? string.Empty).ToUpperInvariant().Replace(" ", "");
            string circuitNo = c?.CircuitNumber ?? string.Empty;

            if (phasesText.Contains("ABC"))
                return 3;

            bool hasA = phasesText.Contains("A");
            bool hasB = phasesText.Contains("B");
            bool hasC = phasesText.Contains("C");
            int phaseCount = 0;
            if (hasA) phaseCount++;
            if (hasB) phaseCount++;
            if (hasC) phaseCount++;
            if (phaseCount > 0)
                return phaseCount;

            if (!string.IsNullOrWhiteSpace(circuitNo))
            {
                if (circuitNo.Contains(",") || circuitNo.Contains("-"))
                    return 2;
            }

            return 1;
        }

        /// <summary>
        /// Neutral count, in order. A description naming QGBT, QDC, QD, CCM or PAINEL gets 1.
        /// Otherwise the distribution system decides: 1 if it contains N, else 0. Otherwise
        /// single-phase circuits get 1 and multi-phase circuits get 0.
        /// </summary>
        private static int GetNeutralConductorsCount(CircuitData c)
        {
            int hotCount = GetHotConductorsCount(c);
            string desc = (c?.Description ?? string.Empty).ToUpperInvariant();
            if (desc.Contains("QGBT") || desc.Contains("QDC") || desc.Contains("QD") || desc.Contains("CCM") || desc.Contains("PAINEL"))
                return 1;

            string ds = NormalizeDistributionSystem(c?.DistributionSystem);
            if (!string.IsNullOrWhiteSpace(ds))
                return ds.Contains("N") ? 1 : 0;

            return hotCount >= 2 ? 0 : 1;
        }

        /// <summary>
        /// Ground count, in order. Lighting circuits get 0. Circuits with sized return sections get
        /// 1 only when GroundCable is filled. Panel descriptions get 1, as does a distribution
        /// system containing T, which every label set by ApplyDownstreamPanelFeederData does. A
        /// filled GroundCable gives 1. Otherwise the count is 1 for two or more hot conductors and
        /// 0 for one.
        /// </summary>
        private static int GetGroundConductorsCount(CircuitData c)
        {
            if (IsLightingCircuit(c))
                return 0;

            if (c != null && c.SecoesRetornoDimensionadas)
                return !string.IsNullOrWhiteSpace(c.GroundCable) ? 1 : 0;

            string desc = (c?.Description ?? string.Empty).ToUpperInvariant();
            if (desc.Contains("QGBT") || desc.Contains("QDC") || desc.Contains("QD") || desc.Contains("CCM") || desc.Contains("PAINEL"))
                return 1;

            string ds = NormalizeDistributionSystem(c?.DistributionSystem);
            if (!string.IsNullOrWhiteSpace(ds) && ds.Contains("T"))
                return 1;

            if (!string.IsNullOrWhiteSpace(c?.GroundCable))
                return 1;

            return GetHotConductorsCount(c) >= 2 ? 1 : 0;
        }
    }
}
