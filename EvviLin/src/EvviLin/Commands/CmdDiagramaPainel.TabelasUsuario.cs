/*
 * Builds the diagram data for one electrical circuit: description, breaker label, phase cable,
 * ground cable, phases, distribution system and power. BuildCircuitData reads the circuit's own
 * parameters first, in a fixed priority order. It then fills any field still missing from the
 * panel schedule, and after that from any user schedule that seems to belong to the circuit's
 * panel. Each schedule reader first calls TryFindCircuitRowInAnyUserSchedule to get a schedule,
 * row and circuit column. It then picks columns whose header cells, in the top 26 body rows, match
 * a keyword predicate, and reads the circuit row in those columns before trying any other column.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvviLin.Commands
{
public partial class CmdDiagramaPainel : IExternalCommand
    {
        /// <summary>
        /// Returns a load description for the circuit from a user schedule, or null. Header-named
        /// columns are tried first; every other column of the matched row is tried after them.
        /// </summary>
        private static string ReadCircuitDescriptionFromAnyUserSchedule(Document doc, Element panel, string circuitNumber)
        {
            // When no schedule row matches the circuit, there is nothing to read, so the method
            // returns null at once.
            if (!TryFindCircuitRowInAnyUserSchedule(doc, panel, circuitNumber, out ViewSchedule vs, out TableSectionData body, out int row, out int firstCol, out int lastCol, out int colCircuit))
                return null;

            // Holds each matching column once, in the order its first matching header cell is
            // found while scanning row by row.
            var candidateCols = new List<int>();
            int headerScanFirst = body.FirstRowNumber;
            // Headers are looked for only in the first 26 body rows. For body rows 0..100 the scan
            // covers rows 0..25; for rows 0..10 it covers all eleven.
            int headerScanLast = Math.Min(body.LastRowNumber, headerScanFirst + 25);
            for (int r = headerScanFirst; r <= headerScanLast; r++)
            {
                for (int c = firstCol; c <= lastCol; c++)
                {
                    string hn = NormalizeScheduleHeader(SafeString(vs.GetCellText(SectionType.Body, r, c)));
                    if (string.IsNullOrWhiteSpace(hn)) continue;
                    // Accepts a header that equals one of four names, or that contains any listed
                    // fragment. For example, "NOMEDACARGA" is accepted by equality and would also
                    // be accepted through "NOME" or "CARGA".
                    if ((hn == "NOMEDACARGA" || hn == "LOADNAME" || hn == "NOMECARGA" || hn == "DESCRICAO" ||
                         hn.Contains("DESCRIPTION") || hn.Contains("DESCR") || hn.Contains("NOME") || hn.Contains("CARGA") || hn.Contains("LOAD"))
                        && !candidateCols.Contains(c))
                    {
                        candidateCols.Add(c);
                    }
                }
            }

            // The circuit column is skipped, so the circuit number in the same row is never taken
            // for the description. The first cell that IsUsefulScheduleDescription accepts wins.
            foreach (int col in candidateCols)
            {
                if (col == colCircuit) continue;
                string txt = SafeString(vs.GetCellText(SectionType.Body, row, col)).Trim();
                if (IsUsefulScheduleDescription(txt, circuitNumber))
                    return txt;
            }

            // Fallback when no header-named column gives a usable text: every other column of the
            // row is tried, from left to right.
            for (int c = firstCol; c <= lastCol; c++)
            {
                if (c == colCircuit) continue;
                string txt = SafeString(vs.GetCellText(SectionType.Body, row, c)).Trim();
                if (IsUsefulScheduleDescription(txt, circuitNumber))
                    return txt;
            }

            // Null lets BuildCircuitData keep the value it already has.
            return null;
        }

        /// <summary>
        /// Returns a breaker label for the circuit from a user schedule, or null. It uses the same
        /// row lookup and the same 26-row header window as the description reader.
        /// </summary>
        private static string ReadCircuitBreakerFromAnyUserSchedule(Document doc, Element panel, string circuitNumber)
        {
            if (!TryFindCircuitRowInAnyUserSchedule(doc, panel, circuitNumber, out ViewSchedule vs, out TableSectionData body, out int row, out int firstCol, out int lastCol, out int colCircuit))
                return null;

            var candidateCols = new List<int>();
            int hs = body.FirstRowNumber;
            int he = Math.Min(body.LastRowNumber, hs + 25);
            for (int r = hs; r <= he; r++)
            {
                for (int c = firstCol; c <= lastCol; c++)
                {
                    string hn = NormalizeScheduleHeader(SafeString(vs.GetCellText(SectionType.Body, r, c)));
                    // Any header that LooksLikeBreakerHeader accepts makes its column a candidate,
                    // even when it is found after other candidates.
                    if (LooksLikeBreakerHeader(hn) && !candidateCols.Contains(c))
                        candidateCols.Add(c);
                }
            }

            // The columns are read in discovery order. The first cell that
            // TryExtractBreakerFromRowText turns into a label wins.
            foreach (int col in candidateCols)
            {
                string raw = SafeString(vs.GetCellText(SectionType.Body, row, col));
                string parsed = TryExtractBreakerFromRowText(raw);
                if (!string.IsNullOrWhiteSpace(parsed)) return parsed;
            }

            for (int c = firstCol; c <= lastCol; c++)
            {
                if (c == colCircuit) continue;
                string raw = SafeString(vs.GetCellText(SectionType.Body, row, c));
                // The fallback reads only cells that hold a digit followed by an "A" not followed
                // by another letter. For example, "20A" and "16 a" pass, but "3 kA" does not,
                // because the "A" there follows "k".
                if (!Regex.IsMatch(raw, @"\d\s*A(?![A-Za-z])", RegexOptions.IgnoreCase)) continue;
                string parsed = TryExtractBreakerFromRowText(raw);
                if (!string.IsNullOrWhiteSpace(parsed)) return parsed;
            }

            return null;
        }

        /// <summary>
        /// Returns the phase conductor section for the circuit from a user schedule, or null. Any
        /// exception from the Revit calls is swallowed and also gives null.
        /// </summary>
        private static string ReadCircuitCableSectionFromAnyUserSchedule(Document doc, Element panel, string circuitNumber)
        {
            try
            {
                if (!TryFindCircuitRowInAnyUserSchedule(doc, panel, circuitNumber, out ViewSchedule vs, out TableSectionData body, out int row, out int firstCol, out int lastCol, out int colCircuit))
                    return null;

                // Extra guard on the out values, which matters because the lookup reports failure
                // with null and -1.
                if (vs == null || body == null || row < 0)
                    return null;

                List<int> colsPhase = new List<int>();
                int hs = body.FirstRowNumber;
                int he = Math.Min(body.LastRowNumber, hs + 25);
                for (int r = hs; r <= he; r++)
                {
                    for (int c = firstCol; c <= lastCol; c++)
                    {
                        string hn = NormalizeScheduleHeader(SafeString(vs.GetCellText(SectionType.Body, r, c)));
                        if (string.IsNullOrWhiteSpace(hn)) continue;
                        // LooksLikeCableHeader rejects breaker headers before it tests the cable
                        // fragments.
                        if (LooksLikeCableHeader(hn))
                        {
                            if (!colsPhase.Contains(c)) colsPhase.Add(c);
                        }
                    }
                }

                // Each cable-header column is tried twice. First the whole normalized cell is
                // tried; if that is not a positive size, the number pulled out by
                // TryExtractPhaseSectionFromRowText is tried.
                foreach (int c in colsPhase)
                {
                    string raw = SafeString(vs.GetCellText(SectionType.Body, row, c)).Trim();
                    string phase = NormalizeCableText(raw);
                    if (HasUsefulCableText(phase)) return phase;
                    string parsedPhase = TryExtractPhaseSectionFromRowText(raw);
                    if (HasUsefulCableText(parsedPhase)) return parsedPhase;
                }

                for (int c = firstCol; c <= lastCol; c++)
                {
                    if (c == colCircuit) continue;
                    string raw = SafeString(vs.GetCellText(SectionType.Body, row, c)).Trim();
                    // The fallback reads only cells mentioning "mm" (any case) or '#'. For
                    // example, "4 mm²" and "#10" are read, while "Tomadas" is skipped.
                    if (raw.IndexOf("mm", StringComparison.OrdinalIgnoreCase) < 0 && raw.IndexOf('#') < 0) continue;
                    string phase = NormalizeCableText(raw);
                    if (HasUsefulCableText(phase)) return phase;
                    string parsedPhase = TryExtractPhaseSectionFromRowText(raw);
                    if (HasUsefulCableText(parsedPhase)) return parsedPhase;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Decides whether a normalized header names the circuit-number column. A header is
        /// accepted if it equals a short form such as "CKT", or contains one of the listed
        /// fragments.
        /// </summary>
        private static bool LooksLikeCircuitHeader(string norm)
        {
            if (string.IsNullOrWhiteSpace(norm)) return false;
            // The last two clauses accept a broad "CIRCUIT" or "CIRCUITO" header as long as it
            // does not contain the given description fragment. For example, "NUMERODOCIRCUITO" is
            // accepted, and so is plain "CIRCUITO".
            return norm == "CIRCUITO" || norm == "CIRCUIT" || norm == "CKT" || norm == "CCT" || norm == "CIRC" ||
                   norm.Contains("NUMERODOCIRCUITO") || norm.Contains("NROCIRCUITO") || norm.Contains("NRCIRCUITO") ||
                   norm.Contains("NºCIRCUITO") || norm.Contains("CIRCUITNUMBER") ||
                   norm.Contains("CIRCUITO/CKT") || norm.Contains("CKTNO") || norm.Contains("CIRNO") ||
                   (norm.Contains("CIRCUIT") && !norm.Contains("DESCRIPTION")) ||
                   (norm.Contains("CIRCUITO") && !norm.Contains("DESCR"));
        }

        /// <summary>
        /// Decides whether a normalized header names a breaker column. The test is mostly by
        /// substring, so "DISJUNTOR(A)" matches through "DISJ" as well as by its own exact rule.
        /// </summary>
        private static bool LooksLikeBreakerHeader(string norm)
        {
            if (string.IsNullOrWhiteSpace(norm)) return false;
            // Only "IN" and "INA" must equal the whole header. Every other entry matches anywhere
            // in the header, including short ones such as "DJ", "TRIP" and "CURRENT".
            return norm.Contains("INDISJUNTOR") || norm == "DISJUNTOR(A)" || norm == "INDISJUNTOR(A)" || norm.Contains("DISJUNTOR") ||
                   norm.Contains("DISJ") || norm.Contains("BREAKER") || norm.Contains("CIRCUITBREAKER") || norm.Contains("BREAKERSIZE") ||
                   norm.Contains("DJ") || norm.Contains("PROTECAO") || norm.Contains("PROTEÇÃO") || norm.Contains("PROTECAODISJUNTOR") ||
                   norm.Contains("AMPACIDADE") || norm.Contains("CORRENTEDODISJUNTOR") || norm.Contains("CORRENTENOMINALDISJUNTOR") ||
                   norm.Contains("CORRENTENOMINAL") || norm.Contains("RATING") || norm.Contains("TRIP") ||
                   norm == "IN" || norm == "INA" || norm.Contains("CURRENT");
        }


        /// <summary>
        /// Decides whether a normalized header names a phase-cable column, mostly by substring.
        /// </summary>
        private static bool LooksLikeCableHeader(string norm)
        {
            if (string.IsNullOrWhiteSpace(norm)) return false;
            // Breaker headers are rejected before the cable fragments are tested. Without this, a
            // header like "BREAKERSIZE" would pass through the generic "SIZE" fragment.
            if (norm.Contains("BREAKER") || norm.Contains("DISJ")) return false;
            return norm.Contains("SCESECAOMM2") || norm.Contains("SCECONDUTORADOTADOMM2") ||
                   norm.Contains("SECAODOCONDUTORADOTADO") || norm.Contains("SECAODOCONDUTOR") || norm.Contains("SEÇÃODOCONDUTORADOTADO") || norm.Contains("SEÇÃODOCONDUTOR") ||
                   norm.Contains("SECAOFASE") || norm.Contains("SEÇÃOFASE") || norm.Contains("SECAOCABO") || norm.Contains("SEÇÃOCABO") ||
                   norm.Contains("CONDUTORPRE-DIMENSIONADO") || norm.Contains("CONDUTORPREDIMENSIONADO") || norm.Contains("CABOPRE-DIMENSIONADO") || norm.Contains("CABOPREDIMENSIONADO") ||
                   norm.Contains("TAMANHODOCABO") || norm.Contains("TAMANHOCABO") || norm.Contains("TAMANHODOCONDUTOR") ||
                   norm.Contains("BITOLA") || norm.Contains("BITOLAFASE") ||
                   norm.Contains("SECAO") || norm.Contains("SEÇÃO") || norm.Contains("CONDUTOR") || norm.Contains("CABO") ||
                   norm.Contains("CONDUCTORSIZE") || norm.Contains("CABLESIZE") || norm.Contains("WIREGAUGE") || norm.Contains("WIRE") || norm.Contains("CABLE") || norm.Contains("AWG") || norm.Contains("SIZE");
        }

        /// <summary>
        /// True only when the cable text, after NormalizeCableText, holds a number greater than
        /// zero. Empty text, "-" and "0" are not useful.
        /// </summary>
        private static bool HasUsefulCableText(string cable)
        {
            string norm = NormalizeCableText(cable);
            if (string.IsNullOrWhiteSpace(norm)) return false;
            // When the whole text parses as a number, its sign alone decides.
            if (TryParseDoubleLoose(norm, out double pure)) return pure > 0;
            // Otherwise the first number inside the text is used. Dots become commas and the value
            // is parsed as pt-BR, so "1.5" and "1,5" both give 1.5.
            var m = Regex.Match(norm, @"(\d+[\.,]?\d*)");
            if (m.Success && double.TryParse(m.Value.Replace(".", ","), NumberStyles.Any, new CultureInfo("pt-BR"), out double val))
                return val > 0;
            return false;
        }

        /// <summary>
        /// Pulls a section number out of free cell text. Three patterns are tried in order, and the
        /// first hit is returned through NormalizeCableText.
        /// </summary>
        private static string TryExtractPhaseSectionFromRowText(string raw)
        {
            string txt = SafeString(raw).Trim();
            if (string.IsNullOrWhiteSpace(txt)) return null;

            // First pattern: the number after '#'. For example, "# 10" gives "10".
            var m = Regex.Match(txt, @"#\s*(\d+[.,]?\d*)");
            if (m.Success)
                return NormalizeCableText(m.Groups[1].Value);

            // Second pattern: the number before "mm". For example, "2,5mm²" gives "2,5".
            m = Regex.Match(txt, @"(\d+[.,]?\d*)\s*mm", RegexOptions.IgnoreCase);
            if (m.Success)
                return NormalizeCableText(m.Groups[1].Value);

            // Third pattern: a number not preceded by a digit and followed by "(", a comma or the
            // end of the text. For example, "3x2,5" gives "2,5", because the match starts at the
            // 'x'.
            m = Regex.Match(txt, @"(^|[^\d])(\d+[.,]?\d*)(?=\s*(?:\(|$|,))");
            if (m.Success)
                return NormalizeCableText(m.Groups[2].Value);

            return null;
        }

        /// <summary>
        /// Turns cell text into a breaker label of the form "C &lt;amps&gt; - 3 kA". It returns
        /// null when no current between 0 (exclusive) and 300 (inclusive) is found.
        /// </summary>
        private static string TryExtractBreakerFromRowText(string raw)
        {
            string txt = SafeString(raw).Trim();
            if (string.IsNullOrWhiteSpace(txt)) return null;

            // The first amperage followed by "A" is taken, in any case. For example, "DJ 20A"
            // gives 20, and the comma-decimal parse accepts "1.5A" as 1.5.
            var m = Regex.Match(txt, @"(\d+[\.,]?\d*)\s*A(?![A-Za-z])", RegexOptions.IgnoreCase);
            if (m.Success && double.TryParse(m.Groups[1].Value.Replace(".", ","), NumberStyles.Any, new CultureInfo("pt-BR"), out double aVal))
            {
                // Values outside (0, 300] are not turned into a label here. For example, "400 A"
                // goes on to the whole-text parse, which keeps the same range.
                if (aVal > 0 && aVal <= 300)
                    return $"C {FormatNumber(aVal, 0, " A")} - 3 kA";
            }

            // A bare number such as "25" counts as an amperage when the whole text parses as one.
            if (TryParseDoubleLoose(txt, out double pure))
            {
                if (pure > 0 && pure <= 300)
                    return $"C {FormatNumber(pure, 0, " A")} - 3 kA";
            }

            return null;
        }

        /// <summary>
        /// Compares a schedule cell with a target that is already a circuit key. Each tier is
        /// looser than the one before: an exact case-insensitive match, then a match with spaces
        /// removed, then a match with separators unified.
        /// </summary>
        private static bool CircuitCellMatches(string rawCircuit, string target)
        {
            string raw = SafeString(rawCircuit);
            if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrWhiteSpace(target)) return false;
            string key = NormalizeCircuitKey(raw);
            if (string.IsNullOrWhiteSpace(key)) return false;

            if (string.Equals(key, target, StringComparison.OrdinalIgnoreCase))
                return true;

            string keyNoSpace = key.Replace(" ", "");
            string targetNoSpace = target.Replace(" ", "");
            if (string.Equals(keyNoSpace, targetNoSpace, StringComparison.OrdinalIgnoreCase))
                return true;

            // "-", "/" and ";" all become commas, and runs of commas are collapsed. For example,
            // "1--3" becomes "1,,3" and then "1,3", which matches a target of "1,3" or "1/3".
            string keyNorm = keyNoSpace.Replace("-", ",").Replace("/", ",").Replace(";", ",");
            while (keyNorm.Contains(",,")) keyNorm = keyNorm.Replace(",,", ",");
            string targetNorm = targetNoSpace.Replace("-", ",").Replace("/", ",").Replace(";", ",");
            while (targetNorm.Contains(",,")) targetNorm = targetNorm.Replace(",,", ",");

            return string.Equals(keyNorm, targetNorm, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Treats a schedule as the panel's when its normalized name, or one of its first body
        /// cells, contains the normalized panel name.
        /// </summary>
        private static bool ScheduleLikelyBelongsToPanel(ViewSchedule vs, Element panel)
        {
            if (vs == null || panel == null) return false;
            string panelNorm = Normalize(GetPanelName(panel));
            // An empty panel name would be contained in every string, so it is rejected before any
            // Contains test.
            if (string.IsNullOrWhiteSpace(panelNorm)) return false;

            if (Normalize(vs.Name).Contains(panelNorm))
                return true;

            // An error while reading the table data means the schedule is not taken as the
            // panel's.
            try
            {
                TableSectionData body = vs.GetTableData().GetSectionData(SectionType.Body);
                if (body == null) return false;
                int r0 = body.FirstRowNumber;
                int r1 = body.LastRowNumber;
                int c0 = body.FirstColumnNumber;
                int c1 = body.LastColumnNumber;
                // Only the first nine body rows are searched, across all columns: rows r0 to r0+8.
                for (int r = r0; r <= Math.Min(r1, r0 + 8); r++)
                {
                    for (int c = c0; c <= c1; c++)
                    {
                        string txt = Normalize(SafeString(vs.GetCellText(SectionType.Body, r, c)));
                        if (txt.Contains(panelNorm)) return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Finds the first body row, across the non-template schedules that seem to belong to the
        /// panel, whose circuit cell matches circuitNumber. On failure it returns false with row and column indices set to -1 and
        /// schedule and body set to null.
        /// </summary>
        private static bool TryFindCircuitRowInAnyUserSchedule(Document doc, Element panel, string circuitNumber,
            out ViewSchedule schedule, out TableSectionData body, out int row, out int firstCol, out int lastCol, out int colCircuit)
        {
            schedule = null;
            body = null;
            row = -1;
            firstCol = -1;
            lastCol = -1;
            colCircuit = -1;

            // Returns false with the reset outputs when any input is missing.
            if (doc == null || panel == null || string.IsNullOrWhiteSpace(circuitNumber)) return false;
            // The circuit number is normalized once here. CircuitCellMatches relies on receiving
            // this key as its target.
            string target = NormalizeCircuitKey(circuitNumber);
            if (string.IsNullOrWhiteSpace(target)) return false;

            // Collects every non-template schedule in the document that
            // ScheduleLikelyBelongsToPanel accepts.
            var schedules = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(vs => vs != null && !vs.IsTemplate)
                .Where(vs => ScheduleLikelyBelongsToPanel(vs, panel))
                .OrderByDescending(vs => ScheduleLikelyBelongsToPanel(vs, panel))
                .ToList();

            // The first schedule in the list with a matching row wins. An exception in one
            // schedule skips only that schedule.
            foreach (ViewSchedule vs in schedules)
            {
                try
                {
                    TableSectionData bd = vs.GetTableData().GetSectionData(SectionType.Body);
                    if (bd == null) continue;

                    int firstRow = bd.FirstRowNumber;
                    int lastRow = bd.LastRowNumber;
                    int firstColIdx = bd.FirstColumnNumber;
                    int lastColIdx = bd.LastColumnNumber;

                    int circuitCol = -1;
                    int headerScanFirst = firstRow;
                    // The circuit header is searched in the same 26-row window that the readers
                    // use.
                    int headerScanLast = Math.Min(lastRow, firstRow + 25);
                    for (int r = headerScanFirst; r <= headerScanLast; r++)
                    {
                        for (int c = firstColIdx; c <= lastColIdx; c++)
                        {
                            string h = NormalizeScheduleHeader(SafeString(vs.GetCellText(SectionType.Body, r, c)));
                            // The first accepted header in row-major order fixes the circuit
                            // column. Both loops stop there, so later candidates in the same row
                            // or in lower rows are ignored.
                            if (LooksLikeCircuitHeader(h))
                            {
                                circuitCol = c;
                                break;
                            }
                        }
                        if (circuitCol >= 0) break;
                    }

                    // A circuit row is accepted only by an exact key match in the circuit column.
                    // If there is no such column, the code falls back to searching every cell of
                    // the body; if no row matches in it, the schedule is skipped.
                    if (circuitCol >= 0)
                    {
                        // Every body row is compared, header rows included.
                        for (int r = firstRow; r <= lastRow; r++)
                        {
                            string cell = SafeString(vs.GetCellText(SectionType.Body, r, circuitCol));
                            if (!CircuitCellMatches(cell, target)) continue;

                            schedule = vs;
                            body = bd;
                            row = r;
                            firstCol = firstColIdx;
                            lastCol = lastColIdx;
                            colCircuit = circuitCol;
                            return true;
                        }
                    }

                    if (circuitCol >= 0) continue;

                    // In this whole-body scan, colCircuit becomes the column of the matching cell.
                    // The readers then skip that cell instead of returning the circuit number.
                    for (int r = firstRow; r <= lastRow; r++)
                    {
                        for (int c = firstColIdx; c <= lastColIdx; c++)
                        {
                            string raw = SafeString(vs.GetCellText(SectionType.Body, r, c));
                            if (!CircuitCellMatches(raw, target)) continue;

                            schedule = vs;
                            body = bd;
                            row = r;
                            firstCol = firstColIdx;
                            lastCol = lastColIdx;
                            colCircuit = c;
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }
            // Reached when no schedule gave a row. The outputs keep the null and -1 values set at
            // the top.
            return false;
        }

        /// <summary>
        /// Builds the CircuitData for one circuit; returns null for a null system. Each field takes
        /// the first candidate from a priority list of parameters. Fields still missing are filled
        /// from schedules and from the later dimensioning steps. Fixed defaults are applied last.
        /// </summary>
        private static CircuitData BuildCircuitData(Document doc, ElectricalSystem es)
        {
            if (es == null) return null;

            var cd = new CircuitData
            {
                System = es,
                CircuitNumber = SafeString(es.CircuitNumber),
            };

            // Runs before any of the fields below is filled.
            LerProtecaoIdrDimensionada(es, cd);

            // Candidates are passed to FirstNonEmpty in priority order: named parameters, then the
            // circuit's own description, then the connected load.
            cd.Description = FirstNonEmpty(
                GetNativeCircuitDescription(doc, es),
                TryGetCircuitDescription(es),
                GetConnectedLoadDescription(doc, es));

            // The native label, including reflected Rating and CurrentRating properties, is tried
            // first. The parameter-only label comes after it.
            cd.Breaker = FirstNonEmpty(
                TryBuildNativeBreakerLabel(es),
                TryBuildBreakerLabel(es), TryBuildBreakerLabelFromV8(es));

            // Named cable parameters are tried first, then the normalized V8_Cabo_mm2 text.
            cd.Cable = FirstNonEmpty(
                GetNativeCableText(es),
                NormalizeCableText(GetStringParameter(es, "V8_Cabo_mm2")));

            cd.GroundCable = FirstNonEmpty(
                GetNativeGroundCableText(es),
                NormalizeCableText(GetStringParameter(es, "V8_Terra_PE_mm2")));

            // "-" is the last candidate, so Phases always ends up with some text.
            cd.Phases = FirstNonEmpty(
                GetNativePhaseText(es),
                GetPreferredPhaseText(es), "-");
            // DeriveDistributionSystemFromPhaseText reads cd.Phases. Phases must therefore be set
            // before this line.
            cd.DistributionSystem = FirstNonEmpty(
                GetNativeDistributionSystem(es),
                NormalizeDistributionSystem(GetStringParameter(es, "V8_Sistema_distribuicao")),
                DeriveDistributionSystemFromPhaseText(cd.Phases));
            // The kVA value is read first as a parameter and then as a reflected property, each
            // formatted by FormatKvaAsVa. "-" is the last resort.
            cd.Power = FirstNonEmpty(
                GetNativePowerText(es),
                FormatKvaAsVa(GetNumericParameter(es, "V8_S_kVA")),
                FormatKvaAsVa(TryGetPropertyDouble(es, "V8_S_kVA")),
                "-");

            Element panel = null;
            // The panel comes from the reflected BaseEquipment property. Any failure leaves it
            // null, and then every schedule lookup below is skipped.
            try { panel = GetPropertyValue(es, "BaseEquipment") as Element; } catch { panel = null; }

            if (panel != null)
            {
                // An exception in any lookup ends the rest of this block. Fields already filled
                // are kept.
                try
                {
                    // A description counts as missing when it is empty, "-", or only the circuit
                    // number. For example, a description "5" on circuit "5" has the same
                    // normalized key, so it is replaced.
                    if (string.IsNullOrWhiteSpace(cd.Description) || cd.Description == "-" ||
                        string.Equals(NormalizeCircuitKey(cd.Description), NormalizeCircuitKey(cd.CircuitNumber), StringComparison.OrdinalIgnoreCase))
                    {
                        // The panel schedule is consulted before any user schedule.
                        string desc = ReadCircuitDescriptionFromPanelSchedule(doc, panel, cd.CircuitNumber);
                        if (!string.IsNullOrWhiteSpace(desc))
                            cd.Description = desc;
                    }

                    if (!HasUsefulBreakerLabel(cd.Breaker))
                    {
                        string br = ReadCircuitBreakerFromPanelSchedule(doc, panel, cd.CircuitNumber);
                        if (HasUsefulBreakerLabel(br)) cd.Breaker = br;
                    }

                    if (!HasUsefulCableText(cd.Cable))
                    {
                        string cab = ReadCircuitCableSectionFromPanelSchedule(doc, panel, cd.CircuitNumber);
                        if (HasUsefulCableText(cab)) cd.Cable = cab;
                    }

                    // The ground cable comes from the panel schedule only; no user-schedule reader
                    // is used for it.
                    if (!HasUsefulCableText(cd.GroundCable))
                    {
                        string gtxt = ReadCircuitGroundCableSectionFromPanelSchedule(doc, panel, cd.CircuitNumber);
                        if (HasUsefulCableText(gtxt)) cd.GroundCable = gtxt;
                    }

                    // The same missing-description test is repeated, because the panel schedule
                    // may have filled the value.
                    if (string.IsNullOrWhiteSpace(cd.Description) || cd.Description == "-" ||
                        string.Equals(NormalizeCircuitKey(cd.Description), NormalizeCircuitKey(cd.CircuitNumber), StringComparison.OrdinalIgnoreCase))
                    {
                        string anyDesc = ReadCircuitDescriptionFromAnyUserSchedule(doc, panel, cd.CircuitNumber);
                        if (!string.IsNullOrWhiteSpace(anyDesc))
                            cd.Description = anyDesc;
                    }

                    if (!HasUsefulBreakerLabel(cd.Breaker))
                    {
                        string anyBreaker = ReadCircuitBreakerFromAnyUserSchedule(doc, panel, cd.CircuitNumber);
                        if (HasUsefulBreakerLabel(anyBreaker)) cd.Breaker = anyBreaker;
                    }

                    if (!HasUsefulCableText(cd.Cable))
                    {
                        string anyCable = ReadCircuitCableSectionFromAnyUserSchedule(doc, panel, cd.CircuitNumber);
                        if (HasUsefulCableText(anyCable)) cd.Cable = anyCable;
                    }

                    // Runs after every schedule lookup, and only when a panel was found.
                    ApplyDownstreamPanelFeederData(doc, cd);
                }
                catch
                {
                }
            }

            // These run whether or not a panel was found, before the fixed defaults below.
            AplicarDimensionamentoAdotado(cd);
            AplicarProtecaoCurtoDimensionada(cd);

            // Last-resort values: the circuit number as the description, "-" as the breaker, and
            // "2,5" (comma decimal) as the cable when none is useful.
            if (string.IsNullOrWhiteSpace(cd.Description)) cd.Description = cd.CircuitNumber;
            if (!HasUsefulBreakerLabel(cd.Breaker)) cd.Breaker = "-";
            if (!HasUsefulCableText(cd.Cable)) cd.Cable = "2,5";

            return cd;
        }

        /// <summary>
        /// Builds a breaker label from the first numeric parameter in the list that gives formatted
        /// text. Unlike TryBuildNativeBreakerLabel, it returns "-" instead of null when none does.
        /// </summary>
        private static string TryBuildBreakerLabel(ElectricalSystem es)
        {
            string amps = FirstNonEmpty(
                FormatNumber(GetNumericParameter(es, "BELRAVEL_Disjuntor_A"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "BELRAVEL_DJ_A"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "V8_DJ_A"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Disjuntor"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Disjuntor (A)"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "In Disjuntor"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Corrente do Disjuntor"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Corrente Nominal do Disjuntor"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Rating"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Trip"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Breaker"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Breaker Size"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Circuit Breaker"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Corrente nominal"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Current Rating"), 0, " A"));

            if (string.IsNullOrWhiteSpace(amps)) return "-";
            return $"C {amps} - 3 kA";
        }
       

        /// <summary>
        /// Returns the first non-empty description, trying the prefixed parameters first, then
        /// Portuguese and English names, then comment fields. The derived circuit and
        /// connected-load descriptions come last.
        /// </summary>
        private static string GetNativeCircuitDescription(Document doc, ElectricalSystem es)
        {
            return FirstNonEmpty(
                GetStringParameter(es, "BELRAVEL_Descricao_Circuito"),
                GetStringParameter(es, "BELRAVEL_Descricao"),
                GetStringParameter(es, "V8_Descricao_Circuito"),
                GetStringParameter(es, "Descrição"),
                GetStringParameter(es, "Descricao"),
                GetStringParameter(es, "Description"),
                GetStringParameter(es, "Circuit Description"),
                GetStringParameter(es, "Load Description"),
                GetStringParameter(es, "Load Name"),
                GetStringParameter(es, "Nome da carga"),
                GetStringParameter(es, "Nome da Carga"),
                GetStringParameter(es, "Descrição da Carga"),
                GetStringParameter(es, "Descricao da Carga"),
                GetStringParameter(es, "Uso"),
                GetStringParameter(es, "Ambiente"),
                GetStringParameter(es, "Comments"),
                GetStringParameter(es, "Comentários"),
                GetStringParameter(es, "Comentarios"),
                TryGetCircuitDescription(es),
                GetConnectedLoadDescription(doc, es));
        }

        /// <summary>
        /// Uses the same parameter list as TryBuildBreakerLabel, then the reflected Rating and
        /// CurrentRating properties. It returns null when nothing is found, so the next candidate
        /// in BuildCircuitData can be tried.
        /// </summary>
        private static string TryBuildNativeBreakerLabel(ElectricalSystem es)
        {
            string amps = FirstNonEmpty(
                FormatNumber(GetNumericParameter(es, "BELRAVEL_Disjuntor_A"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "BELRAVEL_DJ_A"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "V8_DJ_A"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Disjuntor"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Disjuntor (A)"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "In Disjuntor"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Corrente do Disjuntor"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Corrente Nominal do Disjuntor"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Rating"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Trip"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Breaker"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Breaker Size"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Circuit Breaker"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Corrente nominal"), 0, " A"),
                FormatNumber(GetNumericParameter(es, "Current Rating"), 0, " A"),
                TryGetPropertyFormatted(es, "Rating", 0, " A"),
                TryGetPropertyFormatted(es, "CurrentRating", 0, " A"));

            // "-" is treated as no value.
            if (string.IsNullOrWhiteSpace(amps) || amps == "-") return null;

            amps = amps.Trim();
            // A value without an "A" suffix gets one. For example, "20" gives "C 20 A - 3 kA",
            // while "20 A" is kept as it is.
            if (!amps.EndsWith("A", StringComparison.OrdinalIgnoreCase))
                amps = amps + " A";

            return $"C {amps} - 3 kA";
        }

        /// <summary>
        /// Each phase-cable parameter is normalized before the first non-empty one is chosen. The
        /// generic names "Size", "Condutor" and "Cabo" come last, so specific names take priority.
        /// </summary>
        private static string GetNativeCableText(ElectricalSystem es)
        {
            return FirstNonEmpty(
                NormalizeCableText(GetStringParameter(es, "BELRAVEL_Secao_mm2")),
                NormalizeCableText(GetStringParameter(es, "BELRAVEL_Condutor_Adotado_mm2")),
                NormalizeCableText(GetStringParameter(es, "BELRAVEL_Cabo_mm2")),
                NormalizeCableText(GetStringParameter(es, "BELRAVEL_Bitola")),
                NormalizeCableText(GetStringParameter(es, "V8_Cabo_mm2")),
                NormalizeCableText(GetStringParameter(es, "V8C_Cabo_mm2")),
                NormalizeCableText(GetStringParameter(es, "Seção do Condutor Adotado (mm²)")),
                NormalizeCableText(GetStringParameter(es, "Secao do Condutor Adotado (mm²)")),
                NormalizeCableText(GetStringParameter(es, "Seção do Condutor Adotado")),
                NormalizeCableText(GetStringParameter(es, "Secao do Condutor Adotado")),
                NormalizeCableText(GetStringParameter(es, "Seção do Condutor")),
                NormalizeCableText(GetStringParameter(es, "Secao do Condutor")),
                NormalizeCableText(GetStringParameter(es, "Seção Fase")),
                NormalizeCableText(GetStringParameter(es, "Secao Fase")),
                NormalizeCableText(GetStringParameter(es, "Seção Cabo")),
                NormalizeCableText(GetStringParameter(es, "Secao Cabo")),
                NormalizeCableText(GetStringParameter(es, "Tamanho do cabo")),
                NormalizeCableText(GetStringParameter(es, "Tamanho Cabo")),
                NormalizeCableText(GetStringParameter(es, "Tamanho do Condutor")),
                NormalizeCableText(GetStringParameter(es, "Bitola")),
                NormalizeCableText(GetStringParameter(es, "Bitola Fase")),
                NormalizeCableText(GetStringParameter(es, "Conductor Size")),
                NormalizeCableText(GetStringParameter(es, "Cable Size")),
                NormalizeCableText(GetStringParameter(es, "Wire Size")),
                NormalizeCableText(GetStringParameter(es, "Wire Gauge")),
                NormalizeCableText(GetStringParameter(es, "AWG")),
                NormalizeCableText(GetStringParameter(es, "Size")),
                NormalizeCableText(GetStringParameter(es, "Condutor")),
                NormalizeCableText(GetStringParameter(es, "Cabo")));
        }

        /// <summary>
        /// Ground-conductor parameters are normalized the same way and tried in this order.
        /// </summary>
        private static string GetNativeGroundCableText(ElectricalSystem es)
        {
            return FirstNonEmpty(
                NormalizeCableText(GetStringParameter(es, "BELRAVEL_Terra_mm2")),
                NormalizeCableText(GetStringParameter(es, "BELRAVEL_PE_mm2")),
                NormalizeCableText(GetStringParameter(es, "V8_Terra_PE_mm2")),
                NormalizeCableText(GetStringParameter(es, "Terra_PE_mm2")),
                NormalizeCableText(GetStringParameter(es, "Terra")),
                NormalizeCableText(GetStringParameter(es, "PE")),
                NormalizeCableText(GetStringParameter(es, "Seção Terra")),
                NormalizeCableText(GetStringParameter(es, "Secao Terra")),
                NormalizeCableText(GetStringParameter(es, "Seção do Terra")),
                NormalizeCableText(GetStringParameter(es, "Secao do Terra")),
                NormalizeCableText(GetStringParameter(es, "Ground")),
                NormalizeCableText(GetStringParameter(es, "Ground Size")),
                NormalizeCableText(GetStringParameter(es, "Ground Conductor Size")),
                NormalizeCableText(GetStringParameter(es, "Protective Earth")));
        }

        /// <summary>
        /// Distribution-system parameters are passed through NormalizeDistributionSystem and tried
        /// in this order.
        /// </summary>
        private static string GetNativeDistributionSystem(ElectricalSystem es)
        {
            return FirstNonEmpty(
                NormalizeDistributionSystem(GetStringParameter(es, "Sistema_distribuicao")),
                NormalizeDistributionSystem(GetStringParameter(es, "Sistema de distribuicao")),
                NormalizeDistributionSystem(GetStringParameter(es, "Sistema de distribuição")),
                NormalizeDistributionSystem(GetStringParameter(es, "Distribution System")),
                NormalizeDistributionSystem(GetStringParameter(es, "Wiring Type")));
        }

    }
}
