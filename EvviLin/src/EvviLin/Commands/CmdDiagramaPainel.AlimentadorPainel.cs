/*
 * Pulls a panel's feeder and main-breaker data out of Revit for the panel diagram and picks
 * standard ratings when none can be found. Panel schedule views are scanned cell by cell. Header
 * texts, after NormalizeScheduleHeader, are matched against fixed label fragments to find a label
 * cell or a column, and the numbers come from cells to the right or below. Feeder data is read
 * from the circuits' BELRAVEL sizing parameters first and from the upstream panel's schedule row
 * that names this panel second. Lookup tables map current to a breaker rating, a breaker to a
 * cable section, and a supply system to a DPS voltage. A helper writes Yes/No flags into family
 * parameters whose names vary by language and accent.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvviLin.Commands;

public partial class CmdDiagramaPainel
{
    /// <summary>
    /// Returns the largest breaker value found among the circuits, not a sum. For example, breakers
    /// "20", "32" and "16" give 32. Null circuits and breaker texts that TryParseDoubleLoose
    /// rejects are skipped. Null or empty input gives 0.
    /// </summary>
    private static double EstimateDemandedCurrentFromCircuits(List<CircuitData> circuits)
    {
        if (circuits == null || circuits.Count == 0)
            return 0.0;

        double maxBreaker = 0.0;

        foreach (CircuitData circuit in circuits)
        {
            double breaker;
            if (circuit == null)
                continue;

            if (TryParseDoubleLoose(circuit.Breaker, out breaker) && breaker > maxBreaker)
                maxBreaker = breaker;
        }

        return maxBreaker;
    }

    /// <summary>
    /// Searches the panel's schedule for the "total demanded current" label and returns the first
    /// positive number to its right on the same row. Returns 0 when there is no schedule or no such
    /// value.
    /// </summary>
    private static double ReadDemandedCurrentFromPanelSchedule(Document doc, Element panel)
    {
        PanelScheduleView psv = FindPanelScheduleViewForPanel(doc, panel);
        if (psv == null)
            return 0.0;

        // The sections are searched in this order, so a label in the Summary wins over the same
        // label in the Body.
        SectionType[] sections = new SectionType[]
        {
        SectionType.Summary,
        SectionType.Footer,
        SectionType.Body,
        SectionType.Header
        };

        foreach (SectionType sec in sections)
        {
            // Any exception while reading a section drops only that section, and the search goes
            // on with the next one.
            try
            {
                TableSectionData sd = psv.GetSectionData(sec);
                if (sd == null)
                    continue;

                for (int r = sd.FirstRowNumber; r <= sd.LastRowNumber; r++)
                {
                    for (int c = sd.FirstColumnNumber; c <= sd.LastColumnNumber; c++)
                    {
                        string raw = SafeString(psv.GetCellText(sec, r, c));
                        string n = NormalizeScheduleHeader(raw);
                        if (!n.Contains("CORRENTETOTALDEMANDADA"))
                            continue;

                        // Only cells after the label cell on the same row are tried. Empty or
                        // non-numeric cells are passed over until a positive number turns up.
                        for (int c2 = c + 1; c2 <= sd.LastColumnNumber; c2++)
                        {
                            string valor = SafeString(psv.GetCellText(sec, r, c2));
                            double parsed;
                            if (TryParseDoubleLoose(valor, out parsed) && parsed > 0.0)
                                return parsed;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        return 0.0;
    }

    /// <summary>
    /// Gets the panel's installed apparent power in VA. The native total-load parameter is tried
    /// first, and the schedule's labelled cells are used only when that yields nothing above 1e-4.
    /// </summary>
    private static double ReadNativeTotalPowerFromPanelSchedule(Document doc, Element panel)
    {
        try
        {
            Parameter p = panel != null
                ? panel.get_Parameter((BuiltInParameter)BuiltInParameterExtFallback.RBS_ELEC_PANEL_TOTALLOAD_PARAM)
                : null;

            if (p != null && p.StorageType == StorageType.Double && p.HasValue)
            {
                double raw = p.AsDouble();
                if (raw > 0.0)
                {
                    // The parameter is stored in Revit internal units, so it is converted to
                    // volt-amperes. If the conversion throws, the raw stored value is returned
                    // unchanged as a fallback.
                    try
                    {
                        double va = UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.VoltAmperes);
                        if (va > 1e-4)
                            return va;
                    }
                    catch
                    {
                        if (raw > 1e-4)
                            return raw;
                    }
                }
            }
        }
        catch
        {
        }

        // This is reached when the parameter is missing, is not a double, has no value, is zero or
        // less, or made the outer try fail.
        PanelScheduleView psv = FindPanelScheduleViewForPanel(doc, panel);
        if (psv == null)
            return 0.0;

        // This order differs from the demanded-current search: the Header is checked first here.
        SectionType[] sections = new SectionType[]
        {
        SectionType.Header,
        SectionType.Summary,
        SectionType.Body,
        SectionType.Footer
        };

        foreach (SectionType sec in sections)
        {
            try
            {
                TableSectionData sd = psv.GetSectionData(sec);
                if (sd == null)
                    continue;

                for (int r = sd.FirstRowNumber; r <= sd.LastRowNumber; r++)
                {
                    for (int c = sd.FirstColumnNumber; c <= sd.LastColumnNumber; c++)
                    {
                        string raw = SafeString(psv.GetCellText(sec, r, c));
                        string n = NormalizeScheduleHeader(raw);
                        if (string.IsNullOrWhiteSpace(n))
                            continue;

                        // Portuguese and English label fragments are both accepted. The first cell
                        // in section, row and column order that holds any of them decides which
                        // row the value is read from.
                        bool isPowerTotal =
                            n.Contains("POTENCIATOTAL") ||
                            n.Contains("POTENCIAINSTALADA") ||
                            n.Contains("TOTALVA") ||
                            n.Contains("CARGAINSTALADA") ||
                            n.Contains("APPARENTLOAD") ||
                            n.Contains("CONNECTEDLOAD");

                        if (!isPowerTotal)
                            continue;

                        for (int c2 = c + 1; c2 <= sd.LastColumnNumber; c2++)
                        {
                            string valor = SafeString(psv.GetCellText(sec, r, c2));
                            double parsed;
                            if (TryParseDoubleLoose(valor, out parsed) && parsed > 0.0)
                                return parsed;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        return 0.0;
    }

    /// <summary>
    /// Tells whether a normalized header names a breaker column. The tests are substring checks, so
    /// any header containing "DJ", "BREAKER" or "CURRENT" qualifies. "IN" counts only as the whole
    /// text or as the prefix "IN:".
    /// </summary>
    private static bool IsBreakerScheduleHeader(string norm)
    {
        if (string.IsNullOrWhiteSpace(norm))
            return false;

        return norm.Contains("DISJUNTOR") ||
               norm.Contains("DJ") ||
               norm.Contains("BREAKER") ||
               norm.Contains("CURRENT") ||
               norm == "IN" ||
               norm.StartsWith("IN:");
    }

    /// <summary>
    /// Tells whether a normalized header names a conductor or cable column. It accepts any header
    /// holding one of the listed Portuguese or English fragments.
    /// </summary>
    private static bool IsCableScheduleHeader(string norm)
    {
        if (string.IsNullOrWhiteSpace(norm))
            return false;

        return
            norm.Contains("SECAODOCONDUTORADOTADO") ||
            norm.Contains("SECAODOCONDUTOR") ||
            norm.Contains("CONDUTORCALCULADO") ||
            norm.Contains("CAPACIDADEDECONDUCAO") ||
            norm.Contains("CAPACIDADEDECONDUCAODECORRENTE") ||
            norm.Contains("CONDUTOR") ||
            norm.Contains("CABO") ||
            norm.Contains("CABLE") ||
            norm.Contains("WIRE");
    }

    /// <summary>
    /// Reads a breaker current in amperes from free text. A number directly followed by "A" is
    /// preferred. For example, "3x40A" yields 40, because "3" is followed by "x" and not by "A".
    /// Otherwise the whole text is parsed loosely. Results outside (0, 1000] give 0.
    /// </summary>
    private static double ExtractBreakerAmpsFromText(string raw)
    {
        string txt = SafeString(raw);
        if (string.IsNullOrWhiteSpace(txt))
            return 0.0;

        Match m = Regex.Match(txt, @"(\d+[\.,]?\d*)\s*A", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            double parsedA;
            // The dot is turned into a comma before parsing with pt-BR culture, so "12.5A" and
            // "12,5A" both read as 12.5.
            if (double.TryParse(m.Groups[1].Value.Replace(".", ","), System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("pt-BR"), out parsedA) && parsedA > 0.0 && parsedA <= 1000.0)
                return parsedA;
        }

        double parsed;
        if (TryParseDoubleLoose(txt, out parsed) && parsed > 0.0 && parsed <= 1000.0)
            return parsed;

        return 0.0;
    }

    /// <summary>
    /// Reads a conductor section from text such as "3#16(16)T16" and returns it as number text, or
    /// null if none is found. Three patterns are tried in turn and the first that yields a positive
    /// value wins.
    /// </summary>
    private static string ExtractCableSectionFromConductorText(string raw)
    {
        string txt = SafeString(raw);
        if (string.IsNullOrWhiteSpace(txt))
            return null;

        txt = txt.Trim();

        double bestMm2 = 0.0;

        // In the first pattern, every number after a "#" is considered and the largest is kept. In
        // "3#16(16)T16" only "#16" matches, which gives "16".
        foreach (Match m in Regex.Matches(txt, @"#\s*(\d+[\.,]?\d*)", RegexOptions.IgnoreCase))
        {
            double parsedMm2;
            if (double.TryParse(m.Groups[1].Value.Replace(".", ","), System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("pt-BR"), out parsedMm2) && parsedMm2 > bestMm2)
                bestMm2 = parsedMm2;
        }

        // FormatNumber is asked for no decimals when the value is whole and one decimal otherwise,
        // so 16 gives "16" and 2.5 gives a one-decimal text.
        if (bestMm2 > 0.0)
            return FormatNumber(bestMm2, bestMm2 == Math.Truncate(bestMm2) ? 0 : 1, string.Empty);

        // The second pattern is a number followed by "mm", used only when no "#" pattern matched;
        // the largest value again wins.
        foreach (Match m in Regex.Matches(txt, @"(\d+[\.,]?\d*)\s*mm", RegexOptions.IgnoreCase))
        {
            double parsedMm;
            if (double.TryParse(m.Groups[1].Value.Replace(".", ","), System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("pt-BR"), out parsedMm) && parsedMm > bestMm2)
                bestMm2 = parsedMm;
        }

        if (bestMm2 > 0.0)
            return FormatNumber(bestMm2, bestMm2 == Math.Truncate(bestMm2) ? 0 : 1, string.Empty);

        // Last resort: the whole text is cleaned by NormalizeCableText and parsed. It is accepted
        // only in (0, 240], so a bare current or length outside that range does not pass for a
        // section.
        string normalized = NormalizeCableText(txt);
        double fallbackParsed;
        if (!string.IsNullOrWhiteSpace(normalized) && TryParseDoubleLoose(normalized, out fallbackParsed) && fallbackParsed > 0.0 && fallbackParsed <= 240.0)
            return FormatNumber(fallbackParsed, fallbackParsed == Math.Truncate(fallbackParsed) ? 0 : 1, string.Empty);

        return null;
    }

    /// <summary>
    /// Finds the breaker column in the first 11 rows of the panel's own schedule body, then returns
    /// the largest ampere value read from any row of that column. Returns 0 if the schedule, body
    /// or column is missing.
    /// </summary>
    private static double ReadOwnPanelMainBreakerFromSchedule(Document doc, Element panel)
    {
        PanelScheduleView psv = FindPanelScheduleViewForPanel(doc, panel);
        if (psv == null)
            return 0.0;

        TableSectionData sd = psv.GetSectionData(SectionType.Body);
        if (sd == null)
            return 0.0;

        int firstRow = sd.FirstRowNumber;
        int lastRow = sd.LastRowNumber;
        int firstCol = sd.FirstColumnNumber;
        int lastCol = sd.LastColumnNumber;

        int colBreaker = -1;

        // Headers are looked for only in rows firstRow to firstRow+10. The earliest row wins, then
        // the leftmost column, because later matches are ignored once colBreaker is set.
        for (int r = firstRow; r <= Math.Min(lastRow, firstRow + 10); r++)
        {
            for (int c = firstCol; c <= lastCol; c++)
            {
                string norm = NormalizeScheduleHeader(SafeString(psv.GetCellText(SectionType.Body, r, c)));
                if (string.IsNullOrWhiteSpace(norm))
                    continue;

                if (colBreaker < 0 && IsBreakerScheduleHeader(norm))
                    colBreaker = c;
            }
        }

        if (colBreaker < 0)
            return 0.0;

        double bestA = 0.0;

        // Every body row is read, header rows included; ExtractBreakerAmpsFromText returns 0 for
        // text without a usable number, so those rows never raise the maximum.
        for (int r = firstRow; r <= lastRow; r++)
        {
            string raw = SafeString(psv.GetCellText(SectionType.Body, r, colBreaker));
            double parsedA = ExtractBreakerAmpsFromText(raw);
            if (parsedA > bestA)
                bestA = parsedA;
        }

        return bestA;
    }

    /// <summary>
    /// Same scan as ReadOwnPanelMainBreakerFromSchedule, but for the cable column. It returns the
    /// section text whose numeric value is largest, for example "25" over "16" and "10".
    /// </summary>
    private static string ReadOwnPanelCableSectionFromSchedule(Document doc, Element panel)
    {
        PanelScheduleView psv = FindPanelScheduleViewForPanel(doc, panel);
        if (psv == null)
            return null;

        TableSectionData sd = psv.GetSectionData(SectionType.Body);
        if (sd == null)
            return null;

        int firstRow = sd.FirstRowNumber;
        int lastRow = sd.LastRowNumber;
        int firstCol = sd.FirstColumnNumber;
        int lastCol = sd.LastColumnNumber;

        int colCable = -1;

        for (int r = firstRow; r <= Math.Min(lastRow, firstRow + 10); r++)
        {
            for (int c = firstCol; c <= lastCol; c++)
            {
                string norm = NormalizeScheduleHeader(SafeString(psv.GetCellText(SectionType.Body, r, c)));
                if (string.IsNullOrWhiteSpace(norm))
                    continue;

                if (colCable < 0 && IsCableScheduleHeader(norm))
                    colCable = c;
            }
        }

        if (colCable < 0)
            return null;

        string bestSection = null;
        double bestNumeric = 0.0;

        for (int r = firstRow; r <= lastRow; r++)
        {
            string raw = SafeString(psv.GetCellText(SectionType.Body, r, colCable));
            string section = ExtractCableSectionFromConductorText(raw);
            if (string.IsNullOrWhiteSpace(section))
                continue;

            double parsed;
            // Sections are compared by their parsed value, not as text, so "10" is not ranked
            // below "2,5" by string order.
            if (TryParseDoubleLoose(section, out parsed) && parsed > bestNumeric)
            {
                bestNumeric = parsed;
                bestSection = section;
            }
        }

        return bestSection;
    }

    /// <summary>
    /// This finds the row in the upstream panel's schedule whose description contains this panel's
    /// normalized name as a whole name, and returns its conductor text. The first such row wins.
    /// </summary>
    private static string ReadFeederCableSectionForCurrentPanel(Document doc, Element panel)
    {
        // In practice the row chosen is the first whole-name match whose cable cell, after
        // NormalizeCableText, is not blank. Matching rows with an empty cable cell are passed
        // over.
        if (doc == null || panel == null)
            return null;

        // The upstream panel name is taken from the first of these Portuguese or English
        // parameters that has a value, in this order.
        string upstreamName = FirstNonEmpty(
            GetStringParameter(panel, "Alimentado por"),
            GetStringParameter(panel, "Fed by"),
            GetStringParameter(panel, "Alimentador"),
            GetStringParameter(panel, "Source Panel")
        );

        if (string.IsNullOrWhiteSpace(upstreamName))
            return null;

        PanelScheduleView upstreamPsv = FindPanelScheduleViewByPanelName(doc, upstreamName);
        if (upstreamPsv == null)
            return null;

        TableSectionData sd = upstreamPsv.GetSectionData(SectionType.Body);
        if (sd == null)
            return null;

        int firstRow = sd.FirstRowNumber;
        int lastRow = sd.LastRowNumber;
        int firstCol = sd.FirstColumnNumber;
        int lastCol = sd.LastColumnNumber;

        int colDescricao = -1;
        int colCabo = -1;

        for (int r = firstRow; r <= Math.Min(lastRow, firstRow + 10); r++)
        {
            for (int c = firstCol; c <= lastCol; c++)
            {
                string norm = NormalizeScheduleHeader(SafeString(upstreamPsv.GetCellText(SectionType.Body, r, c)));
                if (string.IsNullOrWhiteSpace(norm))
                    continue;

                // The description column must be exactly "DESCRICAO". The continue keeps that same
                // cell from also being checked as a cable header.
                if (colDescricao < 0 && norm == "DESCRICAO")
                {
                    colDescricao = c;
                    continue;
                }

                if (colCabo < 0 &&
                    (norm.Contains("SECAODOCONDUTORADOTADO") || norm.Contains("SECAODOCONDUTOR")))
                {
                    colCabo = c;
                }
            }
        }

        // Both columns are required; without either one no row can be matched or read.
        if (colDescricao < 0 || colCabo < 0)
            return null;

        string panelName = Normalize(GetPanelName(panel));

        for (int r = firstRow; r <= lastRow; r++)
        {
            string txtDesc = SafeString(upstreamPsv.GetCellText(SectionType.Body, r, colDescricao));
            if (string.IsNullOrWhiteSpace(txtDesc))
                continue;

            if (!ContainsWholeName(Normalize(txtDesc), panelName))
                continue;

            string txtCabo = SafeString(upstreamPsv.GetCellText(SectionType.Body, r, colCabo));
            string value = NormalizeCableText(txtCabo);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return null;
    }

    /// <summary>
    /// Picks the circuit most likely to be the metered supply feeding the panel and copies its
    /// sized breaker, cable section and apparent power into a new UpstreamFeederData. Any exception
    /// returns the data filled so far.
    /// </summary>
    private static UpstreamFeederData LerSaidaDimensionadaDoMedidor(Document doc, List<CircuitData> circuits)
    {
        UpstreamFeederData data = new UpstreamFeederData();
        try
        {
            if (doc == null || circuits == null || circuits.Count == 0)
                return data;

            CircuitData bestCircuit = null;
            int bestScore = int.MinValue;

            // Only circuits with a System and a readable BELRAVEL sizing are scored. For example,
            // a circuit feeding a downstream panel with both breaker and section set, whose
            // description holds "QUADRO", scores 200+80+80+40 = 400.
            foreach (CircuitData c in circuits)
            {
                try
                {
                    if (c == null || c.System == null)
                        continue;

                    BelravelDimensionamentoAdotado dim = LerDimensionamentoAdotado(c.System);
                    if (dim == null)
                        continue;

                    Element downstreamPanel = FindDownstreamPanelFromCircuitData(doc, c);
                    int score = 0;

                    if (downstreamPanel != null) score += 200;
                    if (dim.DisjuntorA > 1e-4) score += 80;
                    if (dim.SecaoMm2 > 1e-4) score += 80;

                    string desc = Normalize(SafeText(c.Description));
                    if (desc.Contains("QDC") || desc.Contains("QUADRO")) score += 40;

                    // The comparison is strict, so on a tie the earlier circuit in the list is
                    // kept. Starting from int.MinValue lets even a score of 0 win when it is the
                    // only candidate.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestCircuit = c;
                    }
                }
                catch
                {
                }
            }

            if (bestCircuit == null || bestCircuit.System == null)
                return data;

            // The native apparent power of the electrical system is preferred. The circuit's Power
            // text is parsed only when that gives nothing above 1e-4.
            double systemVa = GetNativeCircuitApparentPowerVa(bestCircuit.System);
            if (systemVa <= 1e-4)
                systemVa = ParseCircuitPowerToVa(bestCircuit.Power);

            if (systemVa > 1e-4)
                data.ApparentPowerVa = systemVa;

            BelravelDimensionamentoAdotado belravelDim = LerDimensionamentoAdotado(bestCircuit.System);
            if (belravelDim != null)
            {
                if (belravelDim.DisjuntorA > 1e-4)
                    data.BreakerCurrentA = belravelDim.DisjuntorA;

                if (belravelDim.SecaoMm2 > 1e-4)
                    data.CableSection = FormatarSecaoDimensionamento(belravelDim.SecaoMm2);
            }

            // Explicit section parameters override the sizing section set just above. Names with
            // and without dashes and accents are tried in turn, numeric values first and string
            // values second.
            double? cableMm2 = GetNumericParameter(bestCircuit.System, "BELRAVEL — Entrada — Seção das Fases (mm²)");
            if (!cableMm2.HasValue)
                cableMm2 = GetNumericParameter(bestCircuit.System, "BELRAVEL - Entrada - Secao das Fases (mm2)");
            if (!cableMm2.HasValue)
                cableMm2 = GetNumericParameter(bestCircuit.System, "BELRAVEL — Seção do Condutor Adotado (mm²)");
            if (!cableMm2.HasValue)
                cableMm2 = GetNumericParameter(bestCircuit.System, "BELRAVEL - Secao do Condutor Adotado (mm2)");

            string cableText = NormalizeCableText(cableMm2.HasValue && cableMm2.Value > 1e-4
                ? FormatarSecaoDimensionamento(cableMm2.Value)
                : FirstNonEmpty(
                    GetStringParameter(bestCircuit.System, "BELRAVEL — Entrada — Seção das Fases (mm²)"),
                    GetStringParameter(bestCircuit.System, "BELRAVEL - Entrada - Secao das Fases (mm2)"),
                    GetStringParameter(bestCircuit.System, "BELRAVEL — Seção do Condutor Adotado (mm²)"),
                    GetStringParameter(bestCircuit.System, "BELRAVEL - Secao do Condutor Adotado (mm2)")
                ));

            if (!string.IsNullOrWhiteSpace(cableText))
                data.CableSection = cableText;

            // Fallbacks from the circuit's own Breaker and Cable texts apply only to fields still
            // empty after the BELRAVEL data.
            double breakerParsed;
            if (data.BreakerCurrentA <= 1e-4 && TryParseDoubleLoose(bestCircuit.Breaker, out breakerParsed) && breakerParsed > 1e-4)
                data.BreakerCurrentA = breakerParsed;

            if (string.IsNullOrWhiteSpace(data.CableSection))
                data.CableSection = NormalizeCableText(bestCircuit.Cable);
        }
        catch
        {
        }

        return data;
    }

    /// <summary>
    /// Collects the feeder breaker and cable section for a panel. The sizing on the panel's feeder
    /// circuit is used first, and the upstream panel's schedule row that names this panel fills
    /// whatever is still missing.
    /// </summary>
    private static UpstreamFeederData ReadUpstreamFeederData(Document doc, Element panel)
    {
        UpstreamFeederData data = new UpstreamFeederData();

        try
        {
            BelravelDimensionamentoAdotado schCb = LerDimensionamentoAdotado(EncontrarCircuitoAlimentadorDoPainel(doc, panel));
            if (schCb != null)
            {
                if (schCb.DisjuntorA > 1e-4)
                    data.BreakerCurrentA = schCb.DisjuntorA;
                if (schCb.SecaoMm2 > 1e-4)
                    data.CableSection = FormatarSecaoDimensionamento(schCb.SecaoMm2);

                // The schedule is skipped only when both values came from the feeder circuit. A
                // partly filled result is kept and completed below.
                if (data.BreakerCurrentA > 1e-4 && !string.IsNullOrWhiteSpace(data.CableSection))
                    return data;
            }
        }
        catch
        {
        }

        string upstreamName = FirstNonEmpty(
            GetStringParameter(panel, "Alimentado por"),
            GetStringParameter(panel, "Fed by"),
            GetStringParameter(panel, "Alimentador"),
            GetStringParameter(panel, "Source Panel")
        );

        if (string.IsNullOrWhiteSpace(upstreamName))
            return data;

        PanelScheduleView upstreamPsv = FindPanelScheduleViewByPanelName(doc, upstreamName);
        if (upstreamPsv == null)
            return data;

        string panelName = Normalize(GetPanelName(panel));

        TableSectionData sd = upstreamPsv.GetSectionData(SectionType.Body);
        if (sd == null)
            return data;

        int firstRow = sd.FirstRowNumber;
        int lastRow = sd.LastRowNumber;
        int firstCol = sd.FirstColumnNumber;
        int lastCol = sd.LastColumnNumber;

        int iColDescricao = -1;
        int iColDisjuntor = -1;
        int iColCabo = -1;

        for (int r = firstRow; r <= Math.Min(lastRow, firstRow + 10); r++)
        {
            for (int c = firstCol; c <= lastCol; c++)
            {
                string txt = SafeString(upstreamPsv.GetCellText(SectionType.Body, r, c));
                string norm = NormalizeScheduleHeader(txt);

                if (string.IsNullOrWhiteSpace(norm))
                    continue;

                // The if/else chain lets one header cell set at most one column, and the first
                // cell found for each column wins. Only the description column is mandatory; the
                // breaker and cable columns are optional.
                if (iColDescricao < 0 && norm == "DESCRICAO")
                    iColDescricao = c;
                else if (
                    iColDisjuntor < 0 &&
                    (
                        norm.Contains("INDISJUNTOR") ||
                        norm == "DISJUNTOR(A)" ||
                        norm == "INDISJUNTOR(A)" ||
                        norm.Contains("DJ")
                    )
                )
                    iColDisjuntor = c;
                else if (
                    iColCabo < 0 &&
                    (
                        norm.Contains("SECAODOCONDUTORADOTADO") ||
                        norm.Contains("SECAODOCONDUTOR")
                    )
                )
                    iColCabo = c;
            }
        }

        if (iColDescricao < 0)
            return data;

        // The first row whose description holds the panel name as a whole name is found first, so
        // that it takes priority over rows that merely contain the name.
        int matchRow = -1;
        for (int r = firstRow; r <= lastRow && matchRow < 0; r++)
        {
            if (ContainsWholeName(Normalize(SafeString(upstreamPsv.GetCellText(SectionType.Body, r, iColDescricao))), panelName))
                matchRow = r;
        }

        for (int r = firstRow; r <= lastRow; r++)
        {
            string txtDesc = SafeString(upstreamPsv.GetCellText(SectionType.Body, r, iColDescricao));
            if (string.IsNullOrWhiteSpace(txtDesc))
                continue;

            // With a whole-name row, only that row passes. Without one, the first row whose
            // normalized description contains the name anywhere is used instead.
            if (!Normalize(txtDesc).Contains(panelName) || (matchRow >= 0 && r != matchRow))
                continue;

            if (iColDisjuntor >= 0)
            {
                string txtDj = SafeString(upstreamPsv.GetCellText(SectionType.Body, r, iColDisjuntor));
                double parsedA;
                // Schedule values never overwrite a breaker already taken from the feeder
                // circuit's sizing.
                if (data.BreakerCurrentA <= 1e-4 && TryParseDoubleLoose(txtDj, out parsedA) && parsedA > 0.0)
                    data.BreakerCurrentA = parsedA;
            }

            if (iColCabo >= 0 && string.IsNullOrWhiteSpace(data.CableSection))
            {
                string txtCabo = SafeString(upstreamPsv.GetCellText(SectionType.Body, r, iColCabo));
                data.CableSection = NormalizeCableText(txtCabo);
            }

            // Only one matching row is used, preferring a row where the name stands alone, even
            // if some fields stay empty.
            break;
        }

        return data;
    }

    /// <summary>
    /// Finds the non-template panel schedule view for a panel name. A view whose linked panel has
    /// the same normalized name is returned at once. A view whose own name contains the target is
    /// the fallback. Views that throw are skipped.
    /// </summary>
    private static PanelScheduleView FindPanelScheduleViewByPanelName(Document doc, string panelName)
    {
        string target = Normalize(panelName);
        PanelScheduleView fallback = null;

        foreach (PanelScheduleView psv in new FilteredElementCollector(doc).OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>())
        {
            try
            {
                if (psv.IsPanelScheduleTemplate())
                    continue;

                ElementId pid = psv.GetPanel();
                if (pid != null && pid != ElementId.InvalidElementId)
                {
                    Element pnl = doc.GetElement(pid);
                    if (pnl != null && Normalize(GetPanelName(pnl)) == target)
                        return psv;
                }

                // If no panel name matches exactly, the first view whose name contains the target
                // is used. An empty target would match the first view.
                if (fallback == null && Normalize(psv.Name).Contains(target))
                    fallback = psv;
            }
            catch
            {
            }
        }

        return fallback;
    }

    /// <summary>
    /// Tests whether the name occurs in the text without a letter or digit right before or after
    /// it. With IgnoreCase the letter class also covers lowercase. For example, "QD1" is found in
    /// "QD1-COZINHA" but not in "QD10". Empty text or name gives false.
    /// </summary>
    private static bool ContainsWholeName(string text, string name)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(name))
            return false;

        return Regex.IsMatch(text, "(?<![A-Z0-9])" + Regex.Escape(name) + "(?![A-Z0-9])", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Builds the Portuguese multi-line report of how the main breaker was sized. It shows the
    /// candidate currents and powers, the source chosen and the final rating from
    /// BuildQdcHeadSizingDiagnostic. Poles use invariant culture; the other numbers go through
    /// FormatNumber with fixed decimals and units.
    /// </summary>
    private static string FormatHeadSizingDiagnosticMessage(Document doc, Element panel, List<CircuitData> circuits)
    {
        var diag = BuildQdcHeadSizingDiagnostic(doc, panel, circuits);

        return
            "Diagnóstico do disjuntor geral\n\n" +
            "Painel: " + SafeText(GetPanelName(panel)) + "\n" +
            "Alimentação / sistema: " + SafeText(diag.SupplyText) + "\n" +
            "Polos considerados: " + diag.Poles.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
            "Tensão nominal usada no cálculo: " + FormatNumber(diag.NominalVoltageUsedV, 0, " V") + "\n\n" +
            "Corrente total demandada da tabela: " + FormatNumber(diag.DemandedCurrentFromTablesA, 2, " A") + "\n" +
            "Potência demandada / carga demandada: " + FormatNumber(diag.DemandedPowerFromTablesVa, 0, " VA") + "\n" +
            "Corrente estimada pela potência demandada: " + FormatNumber(diag.EstimatedCurrentFromDemandedPowerA, 2, " A") + "\n" +
            "Corrente do alimentador a montante: " + FormatNumber(diag.UpstreamFeederCurrentA, 2, " A") + "\n" +
            "Potência total instalada considerada: " + FormatNumber(diag.InstalledPowerVa, 0, " VA") + "\n" +
            "Corrente estimada pela potência instalada: " + FormatNumber(diag.EstimatedCurrentFromInstalledPowerA, 2, " A") + "\n\n" +
            "Fonte escolhida: " + SafeText(diag.SelectedSource) + "\n" +
            "Corrente de entrada usada: " + FormatNumber(diag.SelectedInputCurrentA, 2, " A") + "\n" +
            "Disjuntor final selecionado: " + FormatNumber(diag.FinalBreakerA, 0, " A");
    }

    /// <summary>
    /// Returns the smallest standard rating at or above the current. For example, 45 A gives 50 and
    /// 63 gives 63. Zero or negative input gives 70, and anything above 300 is capped at 300.
    /// </summary>
    private static double SelectStandardBreaker(double currentA)
    {
        double[] breakers =
        {
        6, 10, 16, 20, 25, 32, 40, 50, 63, 70, 80, 100,
        125, 150, 160, 175, 200, 225, 250, 300
    };

        if (currentA <= 0.0)
            return 70.0;

        foreach (double b in breakers)
        {
            if (b >= currentA)
                return b;
        }

        return breakers[breakers.Length - 1];
    }

    /// <summary>
    /// Maps a breaker rating to a section text by upper bounds. For example, 50 A gives "16", 70 A
    /// gives "25" and 63 gives "16". Above 225 it always returns "150". Decimals use a comma, as in
    /// "2,5".
    /// </summary>
    private static string SelectCableSectionForBreaker(double breakerA)
    {
        if (breakerA <= 20) return "2,5";
        if (breakerA <= 25) return "4";
        if (breakerA <= 32) return "6";
        if (breakerA <= 40) return "10";
        if (breakerA <= 63) return "16";
        if (breakerA <= 80) return "25";
        if (breakerA <= 100) return "35";
        if (breakerA <= 125) return "50";
        if (breakerA <= 150) return "70";
        if (breakerA <= 175) return "95";
        if (breakerA <= 225) return "120";
        return "150";
    }

    /// <summary>
    /// Picks the DPS voltage from the supply text. The panel's Alimentação parameter, with or
    /// without the accent, is tried first, then the first circuit's distribution system.
    /// </summary>
    private static double SelectDpsVoltage(Document doc, Element panel, List<CircuitData> circuits)
    {
        string alim = Normalize(FirstNonEmpty(
            GetStringParameter(panel, "Alimentação"),
            GetStringParameter(panel, "Alimentacao"),
            circuits != null && circuits.Count > 0 ? circuits[0].DistributionSystem : null
        ));

        // The 127/220 and two-phase markers are checked before 380, so a text holding both returns
        // 275. Anything unrecognized, including no supply text at all, also gives 275.
        if (alim.Contains("127/220") || alim.Contains("2F+N+T") || alim.Contains("FNT"))
            return 275.0;

        if (alim.Contains("220/380") || alim.Contains("380"))
            return 460.0;

        return 275.0;
    }

    /// <summary>
    /// Turns the left connection of an IDR symbol on or off through whichever of these Portuguese
    /// or English parameter names the element has. Failures are swallowed and the result is not
    /// reported.
    /// </summary>
    private static void SetIdrLeftConnection(Element e, bool ligar)
    {
        try
        {
            if (e == null)
                return;

            SetFirstWritableYesNoParameter(
                e,
                ligar,
                "Ligar Conexão",
                "Ligar Conexao",
                "Ligar conexão",
                "Ligar conexao",
                "Conexão Esquerda",
                "Conexao Esquerda",
                "Ligação Esquerda",
                "Ligacao Esquerda",
                "Left Connection",
                "Show Left Connection",
                "Connect Left");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sets the first writable parameter with Integer or String storage found by exact name, trying
    /// the names in the order given. Otherwise it falls back to comparing normalized names for
    /// equality. Returns true once one value is
    /// written. Errors on individual parameters are skipped.
    /// </summary>
    private static bool SetFirstWritableYesNoParameter(Element e, bool value, params string[] names)
    {
        // Pass one goes by the caller's name order using LookupParameter. A found parameter with
        // another storage type, such as Double, is skipped, and the next name is tried.
        try
        {
            if (e == null || names == null || names.Length == 0)
                return false;

            foreach (string name in names)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(name))
                        continue;

                    Parameter p = e.LookupParameter(name);
                    if (p == null || p.IsReadOnly)
                        continue;

                    if (p.StorageType == StorageType.Integer)
                    {
                        // Yes/No parameters are stored as integers, so true is written as 1 and
                        // false as 0. String parameters get the text "1" or "0".
                        p.Set(value ? 1 : 0);
                        return true;
                    }

                    if (p.StorageType == StorageType.String)
                    {
                        p.Set(value ? "1" : "0");
                        return true;
                    }
                }
                catch
                {
                }
            }

            // Pass two follows the element's parameter order, not the name order, and catches
            // names that differ only in what NormalizeScheduleHeader removes, such as accents or
            // spacing.
            foreach (Parameter p in e.Parameters)
            {
                try
                {
                    if (p == null || p.IsReadOnly || p.Definition == null)
                        continue;

                    string defName = NormalizeScheduleHeader(p.Definition.Name);
                    if (string.IsNullOrWhiteSpace(defName))
                        continue;

                    foreach (string requested in names)
                    {
                        string req = NormalizeScheduleHeader(requested);
                        if (string.IsNullOrWhiteSpace(req))
                            continue;

                        bool match = defName == req;
                        if (!match)
                            continue;

                        if (p.StorageType == StorageType.Integer)
                        {
                            p.Set(value ? 1 : 0);
                            return true;
                        }

                        if (p.StorageType == StorageType.String)
                        {
                            p.Set(value ? "1" : "0");
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Tries the element's own parameters first. If none can be set, it tries the type: the symbol
    /// of a FamilyInstance, or the element itself when it is a FamilySymbol. Type parameters affect
    /// every instance of that type.
    /// </summary>
    private static bool SetFirstWritableYesNoParameterInstanceOrType(Element e, bool value, params string[] names)
    {
        if (e == null)
            return false;

        if (SetFirstWritableYesNoParameter(e, value, names))
            return true;

        try
        {
            FamilyInstance fi = e as FamilyInstance;
            FamilySymbol sym = fi != null ? fi.Symbol : e as FamilySymbol;
            if (sym != null && SetFirstWritableYesNoParameter(sym, value, names))
                return true;
        }
        catch
        {
        }

        return false;
    }
}
