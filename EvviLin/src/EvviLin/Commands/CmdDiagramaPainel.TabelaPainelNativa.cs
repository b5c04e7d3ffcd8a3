/*
 * Collects the circuits fed by one electrical panel and fills or corrects their values from that
 * panel's Revit panel schedule view. GetPanelCircuits filters every ElectricalSystem in the
 * document through BelongsToPanel, skips reserve spaces and builds a CircuitData for each.
 * ApplyNativePanelSchedulePower then replaces Power with figures indexed from the schedule. The
 * Read...FromPanelSchedule helpers each fetch one value for one circuit number in the same way:
 * FindPanelScheduleViewForPanel picks the view, the first rows of its Body section are scanned for
 * header text folded by NormalizeScheduleHeader, and the circuit's row is the first whose CIRCUITO
 * cell gives the same NormalizeCircuitKey. No state is kept between calls, so every helper call
 * locates the view and rescans the headers again.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace EvviLin.Commands
{
    public partial class CmdDiagramaPainel : IExternalCommand
    {
        /// <summary>
        /// Returns one CircuitData per electrical system of the panel, in collector order, with
        /// Power overwritten from the schedule where the schedule has a usable figure. Systems for
        /// which BuildCircuitData returns null are dropped, so the list can be shorter than the
        /// panel's system count. The list is empty, not null, when nothing matches.
        /// </summary>
        private static List<CircuitData> GetPanelCircuits(
            Document doc,
            Element panel)
        {
            var list = new List<CircuitData>();

            // Every electrical system in the document is enumerated and tested one by one, because
            // no collector filter ties a system to the panel.
            var systems = new FilteredElementCollector(doc)
                .OfClass(typeof(ElectricalSystem))
                .Cast<ElectricalSystem>();

            foreach (var es in systems)
            {
                // Matching is by base equipment id first and by panel name as a fallback; see
                // BelongsToPanel.
                if (!BelongsToPanel(es, panel))
                    continue;

                // Nunca usar espaços BELRAVEL como circuitos normais no diagrama.
                if (SistemaEhReservaBelravelNativa(es))
                    continue;

                // A null result means the system could not be turned into a row, and it is left
                // out.
                var cd = BuildCircuitData(doc, es);
                if (cd != null)
                    list.Add(cd);
            }

            // Fonte direta da Revit Panel Schedule.
            ApplyNativePanelSchedulePower(doc, panel, list);

            return list;
        }

        /// <summary>
        /// Runs after the circuit list is built and changes only Power. For each circuit the
        /// normalised number is looked up in the schedule map, which is built once for the panel.
        /// An exact hit wins; otherwise a multi-pole number such as "1,3" is resolved from its
        /// single-pole rows. Circuits with no match keep the Power that BuildCircuitData gave them.
        /// </summary>
        private static void ApplyNativePanelSchedulePower(
            Document doc,
            Element panel,
            List<CircuitData> circuits)
        {
            // With no circuits the schedule is not read at all.
            if (doc == null || panel == null || circuits == null || circuits.Count == 0)
                return;

            // Read once here rather than per circuit, because building it walks every body row of
            // the schedule.
            var nativePowerByCircuit = ReadNativePanelSchedulePowerMap(doc, panel);
            if (nativePowerByCircuit.Count == 0)
                return;

            foreach (var cd in circuits)
            {
                if (cd == null || string.IsNullOrWhiteSpace(cd.CircuitNumber))
                    continue;

                // Must be normalised the same way as the map keys: "1-3", "1 - 3" and "1.3" all
                // become "1,3" and so hit the same entry, and the map ignores case.
                string key = NormalizeCircuitKey(cd.CircuitNumber);
                if (nativePowerByCircuit.TryGetValue(key, out string nativeValue)
                    && !string.IsNullOrWhiteSpace(nativeValue))
                {
                    cd.Power = nativeValue;
                    continue;
                }

                // Reached when there is no exact row, for example when the schedule lists the
                // poles of a multi-pole circuit on separate rows. A single-pole key yields null
                // here, and Power stays unchanged.
                string groupedValue = BuildGroupedNativePowerText(key, nativePowerByCircuit);

                if (!string.IsNullOrWhiteSpace(groupedValue))
                    cd.Power = groupedValue;
            }
        }

        /// <summary>
        /// Returns the largest positive power among the single-pole entries of a multi-pole key,
        /// not their sum. For "1,3,5", with map values that parse as 1200 for 1, 1500 for 3 and
        /// nothing for 5, the result is 1500 formatted with no decimals and a " VA" suffix. Returns
        /// null when the key has only one part or when no part has a positive parseable entry.
        /// </summary>
        private static string BuildGroupedNativePowerText(
        string normalizedKey,
        Dictionary<string, string> nativePowerByCircuit)
        {
            if (string.IsNullOrWhiteSpace(normalizedKey) || nativePowerByCircuit == null || nativePowerByCircuit.Count == 0)
                return null;

            var parts = normalizedKey.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // A key without a comma was already tried as an exact lookup, so there is nothing to
            // group.
            if (parts.Length <= 1)
                return null;

            double best = 0.0;
            bool found = false;

            foreach (var part in parts)
            {
                string normalizedPart = NormalizeCircuitKey(part);
                if (string.IsNullOrWhiteSpace(normalizedPart))
                    continue;

                if (nativePowerByCircuit.TryGetValue(normalizedPart, out string nativeValue)
                    && TryParseDoubleLoose(nativeValue, out double parsedValue)
                    && parsedValue > 0.0)
                {
                    if (parsedValue > best)
                        best = parsedValue;

                    found = true;
                }
            }

            if (!found)
                return null;

            return FormatNumber(best, 0, " VA");
        }

        /// <summary>
        /// Shared locator used by the breaker, power, phase and description readers. On success,
        /// psv, body and the column range describe the schedule's Body section, colCircuit is the
        /// column headed CIRCUITO, and row is the first body row whose circuit cell normalises to
        /// the same key as circuitNumber. On false the out values hold whatever was found so far,
        /// so callers only use them after a true result.
        /// </summary>
        private static bool TryFindCircuitRowInPanelSchedule(
        Document doc,
        Element panel,
        string circuitNumber,
        out PanelScheduleView psv,
        out TableSectionData body,
        out int row,
        out int firstCol,
        out int lastCol,
        out int colCircuit)
        {
            // Every out parameter is assigned before any early return, as C# requires; -1 marks a
            // column or row that was not found.
            psv = null;
            body = null;
            row = -1;
            firstCol = -1;
            lastCol = -1;
            colCircuit = -1;

            if (doc == null || panel == null || string.IsNullOrWhiteSpace(circuitNumber))
                return false;

            psv = FindPanelScheduleViewForPanel(doc, panel);
            if (psv == null)
                return false;

            body = psv.GetSectionData(SectionType.Body);
            if (body == null)
                return false;

            firstCol = body.FirstColumnNumber;
            lastCol = body.LastColumnNumber;

            int firstRow = body.FirstRowNumber;
            int lastRow = body.LastRowNumber;

            // Only the first 11 body rows are searched for headers, and Math.Min keeps a shorter
            // body inside its bounds. Rows are scanned in order and columns left to right, so the
            // first CIRCUITO cell in the earliest row wins.
            for (int r = firstRow; r <= System.Math.Min(lastRow, firstRow + 10); r++)
            {
                for (int col = firstCol; col <= lastCol; col++)
                {
                    string header = NormalizeScheduleHeader(SafeString(psv.GetCellText(SectionType.Body, r, col)));

                    // The match is exact after folding, so "Circuito" or "CIRCUITO " qualifies but
                    // "Nº Circuito" (folded to "NºCIRCUITO") does not.
                    if (header == "CIRCUITO")
                    {
                        colCircuit = col;
                        break;
                    }
                }

                if (colCircuit >= 0)
                    break;
            }

            if (colCircuit < 0)
                return false;

            string wanted = NormalizeCircuitKey(circuitNumber);

            // Every body row is checked, header rows included, and the first match is returned;
            // later rows with the same number are never seen.
            for (int r = firstRow; r <= lastRow; r++)
            {
                string circuitCell = SafeString(psv.GetCellText(SectionType.Body, r, colCircuit));
                if (string.IsNullOrWhiteSpace(circuitCell))
                    continue;

                string current = NormalizeCircuitKey(circuitCell);

                // Both sides go through NormalizeCircuitKey, so "1 - 3" in the schedule matches a
                // circuit numbered "1,3".
                if (string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    row = r;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds breaker text for the circuit's row. Columns accepted by LooksLikeBreakerHeader
        /// within the first 13 body rows are tried in the order found, and the first positive
        /// number wins. If none gives one, the first cell outside the circuit column holding a
        /// number above 0 and at most 300 is used. Either way the result has the fixed form "C
        /// &lt;amps&gt; - 3 kA"; 16 amps formatted as "16 A" reads "C 16 A - 3 kA". Returns null
        /// when the row is missing or no cell qualifies.
        /// </summary>
        private static string ReadCircuitBreakerFromPanelSchedule(
            Document doc,
            Element panel,
            string circuitNumber)
        {
            if (!TryFindCircuitRowInPanelSchedule(
                    doc,
                    panel,
                    circuitNumber,
                    out var psv,
                    out var body,
                    out var row,
                    out var firstCol,
                    out var lastCol,
                    out var colCircuit))
            {
                return null;
            }

            int firstRow = body.FirstRowNumber;

            // A list rather than a single column, because several header rows or sub-columns may
            // qualify; the Contains check keeps each column only once.
            var breakerColumns = new List<int>();

            // The header window here is 13 rows, two more than the other readers use.
            for (int r = firstRow; r <= System.Math.Min(body.LastRowNumber, firstRow + 12); r++)
            {
                for (int col = firstCol; col <= lastCol; col++)
                {
                    string header = NormalizeScheduleHeader(SafeString(psv.GetCellText(SectionType.Body, r, col)));

                    if (string.IsNullOrWhiteSpace(header))
                        continue;

                    if (LooksLikeBreakerHeader(header) && !breakerColumns.Contains(col))
                        breakerColumns.Add(col);
                }
            }

            foreach (int bc in breakerColumns)
            {
                string value = SafeString(psv.GetCellText(SectionType.Body, row, bc)).Trim();

                if (TryParseDoubleLoose(value, out double amps) && amps > 0)
                    return $"C {FormatNumber(amps, 0, " A")} - 3 kA";
            }

            // This pass ignores headers, so any value above 0 and up to 300 in the row is taken as
            // the rating, whichever column holds it, scanning left to right.
            for (int col = firstCol; col <= lastCol; col++)
            {
                if (col == colCircuit)
                    continue;

                string value = SafeString(psv.GetCellText(SectionType.Body, row, col)).Trim();

                if (TryParseDoubleLoose(value, out double amps) && amps > 0 && amps <= 300)
                    return $"C {FormatNumber(amps, 0, " A")} - 3 kA";
            }

            return null;
        }

        /// <summary>
        /// Returns the circuit's power as text. The first column whose folded header matches one of
        /// the Portuguese or English power or load names is read first. There, a positive number is
        /// formatted as "&lt;n&gt; VA" and other non-blank text is returned trimmed as it stands. A
        /// row scan for the first positive number outside the circuit column runs only when that
        /// column is missing or its cell is blank.
        /// </summary>
        private static string ReadCircuitPowerFromPanelSchedule(
            Document doc,
            Element panel,
            string circuitNumber)
        {
            if (!TryFindCircuitRowInPanelSchedule(
                    doc, panel, circuitNumber,
                    out var psv, out var body, out var row, out var firstCol, out var lastCol, out var colCircuit))
                return null;

            int firstRow = body.FirstRowNumber;

            int colPower = -1;

            // The header search covers the first 11 body rows; the first matching column in the
            // earliest row wins.
            for (int r = firstRow; r <= System.Math.Min(body.LastRowNumber, firstRow + 10); r++)
            {
                for (int col = firstCol; col <= lastCol; col++)
                {
                    string header = NormalizeScheduleHeader(SafeString(psv.GetCellText(SectionType.Body, r, col)));

                    // These are substring tests on folded headers: "Potência total (VA)" folds to
                    // "POTENCIATOTAL(VA)" and matches POTENCIATOTAL. Any header containing LOAD
                    // qualifies unless it also contains NAME, which keeps a "Load Name" column
                    // out. A bare "VA" header must match exactly.
                    if (!string.IsNullOrWhiteSpace(header) &&
                        (header.Contains("POTENCIATOTAL") ||
                         header.Contains("POTENCIAVA") ||
                         header.Contains("POTENCIAAPARENTE") ||
                         header.Contains("CARGAVA") ||
                         header.Contains("CARGATOTAL") ||
                         header.Contains("TOTALVA") ||
                         header.Contains("APPARENTLOAD") ||
                         header.Contains("CONNECTEDLOAD") ||
                         header.Contains("TOTALLOAD") ||
                         (header.Contains("LOAD") && !header.Contains("NAME")) ||
                         header == "VA"))
                    {
                        colPower = col;
                        break;
                    }
                }

                if (colPower >= 0)
                    break;
            }

            if (colPower >= 0)
            {
                string value = SafeString(psv.GetCellText(SectionType.Body, row, colPower));

                if (TryParseDoubleLoose(value, out double power) && power > 0)
                    return FormatNumber(power, 0, " VA");

                // Non-blank text that does not parse to a positive number is returned unchanged,
                // so the row scan below runs only when the power cell is blank or no power column
                // exists.
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            // Fallback row scan, left to right. It checks no unit other than kVA, so the first
            // positive number in the row is taken as volt-amperes, whatever its column.
            for (int col = firstCol; col <= lastCol; col++)
            {
                if (col == colCircuit)
                    continue;

                string value = SafeString(psv.GetCellText(SectionType.Body, row, col));

                if (!TryParseDoubleLoose(value, out double numeric) || numeric <= 0)
                    continue;

                // A value in kVA is scaled up: "2,5 kVA" becomes "2500 VA".
                if (value.ToUpperInvariant().Contains("KVA"))
                    return FormatNumber(numeric * 1000.0, 0, " VA");

                return FormatNumber(numeric, 0, " VA");
            }

            return null;
        }

        /// <summary>
        /// Returns the phases the circuit occupies as letters in A, B, C order. A letter is
        /// included when the column headed exactly with that letter has a non-blank cell in the
        /// circuit's row, so filled A and C cells give "AC". If the row exists but none of those
        /// cells is filled, the phases are inferred from the circuit number. If the schedule or row
        /// is not found, the result is null and no inference is made.
        /// </summary>
        private static string ReadCircuitPhasesFromPanelSchedule(
            Document doc,
            Element panel,
            string circuitNumber)
        {
            if (!TryFindCircuitRowInPanelSchedule(
                    doc, panel, circuitNumber,
                    out var psv, out var body, out var row, out var firstCol, out var lastCol, out _))
                return null;

            int firstRow = body.FirstRowNumber;

            int colA = -1;
            int colB = -1;
            int colC = -1;

            // Unlike the other header scans, this loop never breaks early. All 11 rows are
            // searched, and each of colA, colB and colC keeps the first column whose header is
            // exactly that letter.
            for (int r = firstRow; r <= System.Math.Min(body.LastRowNumber, firstRow + 10); r++)
            {
                for (int col = firstCol; col <= lastCol; col++)
                {
                    string header = NormalizeScheduleHeader(SafeString(psv.GetCellText(SectionType.Body, r, col)));

                    // The else-if chain gives each column to at most one letter.
                    if (colA < 0 && header == "A")
                        colA = col;
                    else if (colB < 0 && header == "B")
                        colB = col;
                    else if (colC < 0 && header == "C")
                        colC = col;
                }
            }

            string phases = "";

            if (colA >= 0 && !string.IsNullOrWhiteSpace(SafeString(psv.GetCellText(SectionType.Body, row, colA))))
                phases += "A";
            if (colB >= 0 && !string.IsNullOrWhiteSpace(SafeString(psv.GetCellText(SectionType.Body, row, colB))))
                phases += "B";
            if (colC >= 0 && !string.IsNullOrWhiteSpace(SafeString(psv.GetCellText(SectionType.Body, row, colC))))
                phases += "C";

            if (!string.IsNullOrWhiteSpace(phases))
                return phases;

            // Also reached when the schedule has no A, B or C columns at all.
            return InferPhasesFromCircuitNumber(circuitNumber);
        }

        /// <summary>
        /// Guesses phases from the number alone. Three or more comma-separated parts give "ABC" and
        /// two give "AB", whatever the numbers are, so "3,5" also yields "AB". A single integer
        /// cycles through the phases: 1 gives A, 2 gives B, 3 gives C, 4 gives A, 7 gives A.
        /// Anything else, including an empty key, gives an empty string.
        /// </summary>
        private static string InferPhasesFromCircuitNumber(string circuitNumber)
        {
            string key = NormalizeCircuitKey(circuitNumber);
            if (string.IsNullOrWhiteSpace(key))
                return "";

            if (key.Contains(","))
            {
                string[] parts = key.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3)
                    return "ABC";
                if (parts.Length == 2)
                    return "AB";
            }

            // A key such as "5," splits into one part and falls through to this parse, which
            // rejects the trailing comma and leads to "".
            if (int.TryParse(key, out int single))
            {
                // Remainder 0 covers 0 and every multiple of 3, all mapped to C. Negative numbers
                // cannot reach here, because NormalizeCircuitKey turns every '-' into a comma and
                // "-5" becomes ",5", which fails the parse.
                int mod = single % 3;
                if (mod == 1) return "A";
                if (mod == 2) return "B";
                return "C";
            }

            return "";
        }

        /// <summary>
        /// Reads the conductor section for the circuit. It prefers the conductor-section column. If
        /// that cell is empty, it returns the first non-blank cell in the row outside the circuit
        /// column. colEarth is found here but not read.
        /// </summary>
        private static string ReadCircuitCableSectionFromPanelSchedule(
            Document doc,
            Element panel,
            string circuitNumber)
        {
            // Repeats the header and row search of TryFindCircuitRowInPanelSchedule inline,
            // collecting the section column in the same pass.
            if (doc == null || panel == null || string.IsNullOrWhiteSpace(circuitNumber))
                return null;

            PanelScheduleView psv = FindPanelScheduleViewForPanel(doc, panel);
            if (psv == null)
                return null;

            TableSectionData body = psv.GetSectionData(SectionType.Body);
            if (body == null)
                return null;

            int firstRow = body.FirstRowNumber;
            int lastRow = body.LastRowNumber;
            int firstCol = body.FirstColumnNumber;
            int lastCol = body.LastColumnNumber;

            int colCircuit = -1;
            int colSize = -1;
            int colEarth = -1;

            // Descobrir headers
            for (int r = firstRow; r <= System.Math.Min(lastRow, firstRow + 10); r++)
            {
                // Each header cell takes at most one role, checked in this order: CIRCUITO
                // (exact), then a conductor-section name, then earth. The first column found for
                // each role is kept.
                for (int col = firstCol; col <= lastCol; col++)
                {
                    string header = NormalizeScheduleHeader(SafeString(psv.GetCellText(SectionType.Body, r, col)));
                    if (string.IsNullOrWhiteSpace(header))
                        continue;

                    // The earth test is a substring test, so any folded header containing the
                    // letters PE in sequence is taken as the earth column.
                    if (colCircuit < 0 && header == "CIRCUITO")
                        colCircuit = col;
                    else if (colSize < 0 &&
                             (header.Contains("SECAODOCONDUTORADOTADO") ||
                              header.Contains("SECAODOCONDUTOR")))
                        colSize = col;
                    else if (colEarth < 0 &&
                             (header.Contains("TERRA") || header.Contains("PE")))
                        colEarth = col;
                }
            }

            if (colCircuit < 0)
                return null;

            string wanted = NormalizeCircuitKey(circuitNumber);

            // Procurar linha do circuito
            for (int r = firstRow; r <= lastRow; r++)
            {
                string circuitCell = SafeString(psv.GetCellText(SectionType.Body, r, colCircuit));
                if (string.IsNullOrWhiteSpace(circuitCell))
                    continue;

                string current = NormalizeCircuitKey(circuitCell);

                // Rows with a different key are skipped. A matching row that yields only blank
                // text does not end the search, so a later row with the same number can still
                // supply the section.
                if (!string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Priorizar coluna específica de secção do condutor
                if (colSize >= 0)
                {
                    // NormalizeCableText runs before the blank test, so a cell that normalises to
                    // blank counts as empty.
                    string size = NormalizeCableText(SafeString(psv.GetCellText(SectionType.Body, r, colSize)));
                    if (!string.IsNullOrWhiteSpace(size))
                        return size;
                }

                // Fallback: varrer todas as colunas da linha
                for (int col = firstCol; col <= lastCol; col++)
                {
                    // The circuit column is skipped so that the circuit number itself is never
                    // returned as a section.
                    if (col == colCircuit)
                        continue;

                    string txt = NormalizeCableText(SafeString(psv.GetCellText(SectionType.Body, r, col)));
                    if (string.IsNullOrWhiteSpace(txt))
                        continue;

                    return txt;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the earth conductor text for the circuit. Within the first 11 body rows it finds
        /// the CIRCUITO column and the first column whose folded header contains TERRA or PE. It
        /// then reads that column in each row whose circuit key matches and returns the first
        /// non-blank normalised value. Without an earth column, or when every matching row has it
        /// blank, the result is null; there is no row-wide fallback as in
        /// ReadCircuitCableSectionFromPanelSchedule.
        /// </summary>
        private static string ReadCircuitGroundCableSectionFromPanelSchedule(
            Document doc,
            Element panel,
            string circuitNumber)
        {
            if (doc == null || panel == null || string.IsNullOrWhiteSpace(circuitNumber))
                return null;

            PanelScheduleView psv = FindPanelScheduleViewForPanel(doc, panel);
            if (psv == null)
                return null;

            TableSectionData body = psv.GetSectionData(SectionType.Body);
            if (body == null)
                return null;

            int firstRow = body.FirstRowNumber;
            int lastRow = body.LastRowNumber;
            int firstCol = body.FirstColumnNumber;
            int lastCol = body.LastColumnNumber;

            int colCircuit = -1;
            int colEarth = -1;

            for (int r = firstRow; r <= System.Math.Min(lastRow, firstRow + 10); r++)
            {
                for (int col = firstCol; col <= lastCol; col++)
                {
                    string header = NormalizeScheduleHeader(SafeString(psv.GetCellText(SectionType.Body, r, col)));
                    if (string.IsNullOrWhiteSpace(header))
                        continue;

                    if (colCircuit < 0 && header == "CIRCUITO")
                        colCircuit = col;
                    else if (colEarth < 0 && (header.Contains("TERRA") || header.Contains("PE")))
                        colEarth = col;
                }
            }

            if (colCircuit < 0)
                return null;

            string wanted = NormalizeCircuitKey(circuitNumber);

            for (int r = firstRow; r <= lastRow; r++)
            {
                string circuitCell = SafeString(psv.GetCellText(SectionType.Body, r, colCircuit));
                if (string.IsNullOrWhiteSpace(circuitCell))
                    continue;

                string current = NormalizeCircuitKey(circuitCell);
                if (!string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (colEarth >= 0)
                {
                    string earth = NormalizeCableText(SafeString(psv.GetCellText(SectionType.Body, r, colEarth)));
                    if (!string.IsNullOrWhiteSpace(earth))
                        return earth;
                }
            }

            return null;
        }

        /// <summary>
        /// Decides whether a schedule cell can serve as the circuit's description. It rejects blank
        /// text, the circuit's own number (also written twice around a hyphen, en dash or em dash,
        /// as in "3-3"), a bare phase token, conductor or earth text, power or breaker text, and
        /// cells made only of digits and number punctuation. Any exception during the checks also
        /// gives false, so a cell that cannot be tested counts as not useful.
        /// </summary>
        private static bool IsUsefulScheduleDescription(string raw, string circuitNumber)
        {
            try
            {
                if (raw == null)
                    return false;

                raw = raw.Trim();
                if (string.IsNullOrWhiteSpace(raw))
                    return false;

                string normalized = SafeString(Normalize(raw));
                string wanted = SafeString(NormalizeCircuitKey(circuitNumber));

                if (string.IsNullOrWhiteSpace(normalized))
                    return false;

                // Evitar usar o próprio número do circuito como descrição
                if (!string.IsNullOrWhiteSpace(wanted))
                {
                    if (string.Equals(normalized, wanted, StringComparison.OrdinalIgnoreCase))
                        return false;

                    // The loose forms drop commas, and spaces on the cell side. A two-pole key
                    // "1,3" becomes "13", and a cell whose normalised form is "1,3-1,3" reduces to
                    // "13-13", which equals "13" + "-" + "13", so it is rejected.
                    string wantedLoose = wanted.Replace(",", "");
                    string normalizedLoose = normalized.Replace(",", "").Replace(" ", "");

                    if (string.Equals(normalized, wanted + "-" + wanted, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(normalized, wanted + "–" + wanted, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(normalized, wanted + "—" + wanted, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(normalizedLoose, wantedLoose + "-" + wantedLoose, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(normalizedLoose, wantedLoose + "–" + wantedLoose, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(normalizedLoose, wantedLoose + "—" + wantedLoose, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                // Evitar tokens de fases como descrição
                if (string.Equals(normalized, "A", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "B", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "C", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "AB", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "BC", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "AC", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "ABC", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Evitar textos típicos de condutor / terra como descrição
                if (normalized.IndexOf("MM2", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalized.IndexOf("#", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    Regex.IsMatch(normalized, @"(?<!\p{L})PE(?!\p{L})", RegexOptions.IgnoreCase) ||
                    Regex.IsMatch(normalized, @"(?<!\p{L})TERRA(?!\p{L})", RegexOptions.IgnoreCase))
                {
                    // The lookarounds count PE and TERRA only as stand-alone words,
                    // case-insensitively. "PE 2,5" or "Terra" is rejected, while a word that
                    // merely contains those letters, such as "PERSIANA", is kept. "MM2" and "#"
                    // reject the cell wherever they appear.
                    return false;
                }

                // Evitar valores de potência / breaker
                if (Regex.IsMatch(normalized, @"(?<!\p{L})VA(?!\p{L})", RegexOptions.IgnoreCase) ||
                    normalized.IndexOf("KVA", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalized.IndexOf("A-3KA", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    normalized.IndexOf("3KA", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // VA counts only when not joined to other letters, so a standalone "VA" in the
                    // normalised text rejects the cell but "VARANDA" does not. KVA and 3KA reject
                    // the cell wherever they appear.
                    return false;
                }

                // Evitar célula totalmente numérica
                bool allNumeric = true;
                // This check runs on the trimmed raw cell, not the normalised one. Text made only
                // of digits plus comma, dot, hyphen, space, slash and semicolon, such as "10/12"
                // or "1,3; 5", counts as numeric and is rejected.
                foreach (char ch in raw)
                {
                    if (!char.IsDigit(ch) && ch != ',' && ch != '.' && ch != '-' && ch != ' ' && ch != '/' && ch != ';')
                    {
                        allNumeric = false;
                        break;
                    }
                }

                if (allNumeric)
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when every character is a digit or one of , . - space / ; which is the same
        /// set used by the numeric check in IsUsefulScheduleDescription. "1,3-5" gives true, "A1"
        /// gives false, and an empty string gives true because there is nothing to reject. A null
        /// argument throws, since foreach over null does.
        /// </summary>
        private static bool TrueForAllDescriptionChars(string text)
        {
            foreach (char ch in text)
            {
                if (!char.IsDigit(ch) && ch != ',' && ch != '.' && ch != '-' && ch != ' ' && ch != '/' && ch != ';')
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a description for the circuit from its schedule row, or null. Candidate columns
        /// from the first 16 body rows fall into three tiers: exact load-name headers, description
        /// headers, and any other header containing NOME, CARGA or LOAD. Tiers are tried in that
        /// order, and columns within a tier in the order found. The first cell that
        /// IsUsefulScheduleDescription accepts is returned trimmed.
        /// </summary>
        private static string ReadCircuitDescriptionFromPanelSchedule(
            Document doc,
            Element panel,
            string circuitNumber)
        {
            if (doc == null || panel == null || string.IsNullOrWhiteSpace(circuitNumber))
                return null;

            PanelScheduleView psv;
            TableSectionData body;
            int row;
            int firstCol;
            int lastCol;

            if (!TryFindCircuitRowInPanelSchedule(
                    doc,
                    panel,
                    circuitNumber,
                    out psv,
                    out body,
                    out row,
                    out firstCol,
                    out lastCol,
                    out _))
            {
                return null;
            }

            int firstRow = body.FirstRowNumber;
            int lastRow = body.LastRowNumber;

            var colsLoadName = new List<int>();
            var colsDescription = new List<int>();
            var colsGeneric = new List<int>();

            // The header window is 16 rows here, wider than in the other readers.
            for (int r = firstRow; r <= System.Math.Min(lastRow, firstRow + 15); r++)
            {
                for (int col = firstCol; col <= lastCol; col++)
                {
                    string header = NormalizeScheduleHeader(SafeString(psv.GetCellText(SectionType.Body, r, col)));

                    if (string.IsNullOrWhiteSpace(header))
                        continue;

                    // Each cell's header lands in the first tier it fits, so "NOMEDACARGA" goes to
                    // the exact tier even though it also contains NOME and CARGA.
                    if (header == "NOMEDACARGA" || header == "LOADNAME" || header == "NOMECARGA")
                    {
                        if (!colsLoadName.Contains(col))
                            colsLoadName.Add(col);
                    }
                    else if (header == "DESCRICAO" || header == "DESCRIÇÃO" || header.Contains("DESCRIPTION") || header.Contains("DESCR"))
                    {
                        if (!colsDescription.Contains(col))
                            colsDescription.Add(col);
                    }
                    else if (header.Contains("NOME") || header.Contains("CARGA") || header.Contains("LOAD"))
                    {
                        if (!colsGeneric.Contains(col))
                            colsGeneric.Add(col);
                    }
                }
            }

            foreach (int col in colsLoadName)
            {
                string txt = SafeString(psv.GetCellText(SectionType.Body, row, col)).Trim();
                if (IsUsefulScheduleDescription(txt, circuitNumber))
                    return txt;
            }

            foreach (int col in colsDescription)
            {
                string txt = SafeString(psv.GetCellText(SectionType.Body, row, col)).Trim();
                if (IsUsefulScheduleDescription(txt, circuitNumber))
                    return txt;
            }

            // The generic tier can also collect a power column whose header folds to something
            // like "CARGATOTAL". Its numeric or VA values are refused by
            // IsUsefulScheduleDescription, so a load figure does not come back as a description.
            foreach (int col in colsGeneric)
            {
                string txt = SafeString(psv.GetCellText(SectionType.Body, row, col)).Trim();
                if (IsUsefulScheduleDescription(txt, circuitNumber))
                    return txt;
            }

            return null;
        }

        /// <summary>
        /// Indexes the panel schedule by circuit number, mapping each normalised circuit cell to
        /// "&lt;n&gt; VA" text. Power comes from a column whose folded header is exactly
        /// "POTENCIATOTAL(VA)" or "POTENCIATOTALVA". When that column is missing or its cell is not
        /// positive, the positive values of the A, B and C phase columns on the same row are
        /// summed. Rows with neither get no entry, and an empty map is returned when no view, body
        /// or CIRCUITO column is found.
        /// </summary>
        private static Dictionary<string, string> ReadNativePanelSchedulePowerMap(
            Document doc,
            Element panel)
        {
            // Keys are case-insensitive, matching the OrdinalIgnoreCase comparisons used for
            // circuit numbers elsewhere.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            PanelScheduleView psv = FindPanelScheduleViewForPanel(doc, panel);
            if (psv == null)
                return map;

            TableSectionData body = psv.GetSectionData(SectionType.Body);
            if (body == null)
                return map;

            int firstRow = body.FirstRowNumber;
            int lastRow = body.LastRowNumber;
            int firstCol = body.FirstColumnNumber;
            int lastCol = body.LastColumnNumber;

            int colCircuit = -1;
            int colPowerVA = -1;
            int colA = -1;
            int colB = -1;
            int colC = -1;

            // 1) Descobrir colunas base da schedule
            for (int r = firstRow; r <= System.Math.Min(lastRow, firstRow + 10); r++)
            {
                // Each header takes at most one role, and the first column per role is kept. The
                // power header must match exactly here, unlike the substring tests in
                // ReadCircuitPowerFromPanelSchedule.
                for (int col = firstCol; col <= lastCol; col++)
                {
                    string header = NormalizeScheduleHeader(SafeString(psv.GetCellText(SectionType.Body, r, col)));

                    if (string.IsNullOrWhiteSpace(header))
                        continue;

                    if (colCircuit < 0 && header == "CIRCUITO")
                        colCircuit = col;
                    else if (colPowerVA < 0 &&
                             (header == "POTENCIATOTAL(VA)" ||
                              header == "POTENCIATOTALVA"))
                        colPowerVA = col;
                    else if (colA < 0 && header == "A")
                        colA = col;
                    else if (colB < 0 && header == "B")
                        colB = col;
                    else if (colC < 0 && header == "C")
                        colC = col;
                }
            }

            if (colCircuit < 0)
                return map;

            // 2) Indexar a schedule inteira por número de circuito
            for (int r = firstRow; r <= lastRow; r++)
            {
                string circuitCell = SafeString(psv.GetCellText(SectionType.Body, r, colCircuit));
                // LooksLikeCircuitKey accepts one number or two joined by a comma, dot or hyphen.
                // Header rows, blank cells and cells with three numbers such as "1,3,5" are
                // therefore not indexed, and a three-pole circuit then gets its power from
                // BuildGroupedNativePowerText using its single-pole rows.
                if (!LooksLikeCircuitKey(circuitCell))
                    continue;

                string key = NormalizeCircuitKey(circuitCell);
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                string powerVA = null;

                if (colPowerVA >= 0)
                {
                    string raw = SafeString(psv.GetCellText(SectionType.Body, r, colPowerVA));
                    if (TryParseDoubleLoose(raw, out double vaVal) && vaVal > 0)
                        powerVA = FormatNumber(vaVal, 0, " VA");
                }

                if (string.IsNullOrWhiteSpace(powerVA))
                {
                    double vaA = 0.0;
                    double vaB = 0.0;
                    double vaC = 0.0;
                    bool foundAny = false;

                    if (colA >= 0)
                    {
                        string rawA = SafeString(psv.GetCellText(SectionType.Body, r, colA));
                        if (TryParseDoubleLoose(rawA, out double parsedA) && parsedA > 0)
                        {
                            vaA = parsedA;
                            foundAny = true;
                        }
                    }

                    if (colB >= 0)
                    {
                        string rawB = SafeString(psv.GetCellText(SectionType.Body, r, colB));
                        if (TryParseDoubleLoose(rawB, out double parsedB) && parsedB > 0)
                        {
                            vaB = parsedB;
                            foundAny = true;
                        }
                    }

                    if (colC >= 0)
                    {
                        string rawC = SafeString(psv.GetCellText(SectionType.Body, r, colC));
                        if (TryParseDoubleLoose(rawC, out double parsedC) && parsedC > 0)
                        {
                            vaC = parsedC;
                            foundAny = true;
                        }
                    }

                    if (foundAny)
                    {
                        // Phase loads are added: a row whose A and B cells parse as 1200 each
                        // gives 2400, formatted with no decimals and a " VA" suffix.
                        double total = vaA + vaB + vaC;
                        powerVA = FormatNumber(total, 0, " VA");
                    }
                }

                // A repeated circuit number overwrites the earlier entry, so the last row with a
                // given key wins.
                if (!string.IsNullOrWhiteSpace(powerVA))
                    map[NormalizeCircuitKey(key)] = powerVA;
            }

            return map;
        }

        /// <summary>
        /// Finds the schedule linked to the panel by its element id. Failing that, it returns the
        /// first non-template schedule not linked to another panel whose normalised name contains
        /// the normalised panel name, which must not be empty.
        /// That match is by containment, so panel "Q1" also matches an unlinked "Q10" view.
        /// </summary>
        private static PanelScheduleView FindPanelScheduleViewForPanel(Document doc, Element panel)
        {
            // First pass: returns the first non-template view whose GetPanel id equals the panel's
            // id.
            var psvs = new FilteredElementCollector(doc)
                .OfClass(typeof(PanelScheduleView))
                .Cast<PanelScheduleView>();

            foreach (var psv in psvs)
            {
                // An exception from one view skips that view without ending the search.
                try
                {
                    // Ignorar templates
                    if (psv.IsPanelScheduleTemplate())
                        continue;

                    ElementId linkedPanelId = psv.GetPanel();

                    if (linkedPanelId != null &&
                        linkedPanelId != ElementId.InvalidElementId &&
                        linkedPanelId == panel.Id)
                    {
                        return psv;
                    }
                }
                catch
                {
                    // ignora e continua
                }
            }

            // fallback pelo nome do painel
            string wanted = Normalize(GetPanelName(panel));

            var psvs2 = new FilteredElementCollector(doc)
                .OfClass(typeof(PanelScheduleView))
                .Cast<PanelScheduleView>();

            foreach (var psv in psvs2)
            {
                try
                {
                    if (psv.IsPanelScheduleTemplate())
                        continue;

                    ElementId otherPanelId = psv.GetPanel();
                    // Views linked to a different panel are skipped. Views with no valid link, or
                    // linked to this panel, remain candidates.
                    if (otherPanelId != null &&
                        otherPanelId != ElementId.InvalidElementId &&
                        otherPanelId != panel.Id)
                        continue;

                    string name = Normalize(psv.Name);
                    if (!string.IsNullOrWhiteSpace(wanted) && name.Contains(wanted))
                        return psv;
                }
                catch
                {
                    // ignora e continua
                }
            }

            return null;
        }

        /// <summary>
        /// Folds header text for comparison: trims, upper-cases invariantly, removes spaces, CR and
        /// LF, and maps the listed accented capitals to plain letters. "Potência total (VA)"
        /// becomes "POTENCIATOTAL(VA)" and "Descrição" becomes "DESCRICAO". Because upper-casing
        /// runs first, lower-case accented letters are folded too. Accents not listed, and tabs
        /// inside the text, are kept. Blank or null input gives an empty string.
        /// </summary>
        private static string NormalizeScheduleHeader(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return string.Empty;

            return s.Trim()
                .ToUpperInvariant()
                .Replace(" ", "")
                .Replace("\r", "")
                .Replace("\n", "")
                .Replace("Ç", "C")
                .Replace("Ã", "A")
                .Replace("Á", "A")
                .Replace("À", "A")
                .Replace("Â", "A")
                .Replace("É", "E")
                .Replace("Ê", "E")
                .Replace("Í", "I")
                .Replace("Ó", "O")
                .Replace("Õ", "O")
                .Replace("Ô", "O")
                .Replace("Ú", "U");
        }

        /// <summary>
        /// Accepts a whole cell holding one integer, or two integers separated by a comma, dot or
        /// hyphen with optional spaces around it. "7", "1,3", "1 - 3" and "1.3" pass; "1,3,5", "A1"
        /// and "7A" do not. Leading and trailing spaces are trimmed first.
        /// </summary>
        private static bool LooksLikeCircuitKey(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return false;

            string t = s.Trim();

            return System.Text.RegularExpressions.Regex.IsMatch(
                t,
                @"^\d+(\s*[,.-]\s*\d+)?$");
        }

        /// <summary>
        /// Turns any spelling of a circuit number into a comma-separated key. All whitespace is
        /// removed, every hyphen becomes a comma, a dot between two digits becomes a comma, and
        /// runs of commas collapse to one. "1 - 3" and "1.3" both give "1,3", and "1,,3" gives
        /// "1,3". Letters and case are left as they are, so callers compare keys ignoring case. A
        /// leading comma survives, so "-5" gives ",5". Applying it twice gives the same key.
        /// </summary>
        private static string NormalizeCircuitKey(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return string.Empty;

            string t = s.Trim();
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\s+", "");
            t = t.Replace("-", ",");
            t = System.Text.RegularExpressions.Regex.Replace(
                t,
                @"(?<=\d)\.(?=\d)",
                ",");

            t = System.Text.RegularExpressions.Regex.Replace(t, @",+", ",");

            return t;
        }

        /// <summary>
        /// Decides whether an electrical system is fed by the panel. A base equipment from
        /// GetPropertyValue that is an Element with the panel's id settles it. Otherwise, the text
        /// FirstNonEmpty picks from four English and Portuguese panel-name parameters is compared
        /// with GetPanelName, after Normalize on both sides, ignoring case. Returns false when
        /// either argument is null, the panel has no name, or nothing matches.
        /// </summary>
        private static bool BelongsToPanel(ElectricalSystem es, Element panel)
        {
            if (es == null || panel == null)
                return false;

            var baseEquipmentObj = GetPropertyValue(es, "BaseEquipment");
            // A base equipment that is some other element does not return false here; the name
            // test below still runs.
            if (baseEquipmentObj is Element baseEquip && baseEquip.Id == panel.Id)
                return true;

            string wanted = GetPanelName(panel);
            if (string.IsNullOrWhiteSpace(wanted))
                return false;

            string sysPanel = FirstNonEmpty(
                GetStringParameter(es, "Panel"),
                GetStringParameter(es, "Panel Name"),
                GetStringParameter(es, "Nome do painel"),
                GetStringParameter(es, "Painel")
            );

            if (!string.IsNullOrWhiteSpace(sysPanel) &&
                string.Equals(Normalize(sysPanel), Normalize(wanted), StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }
    }
}
