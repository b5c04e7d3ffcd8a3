/*
 * Works out which phase conductors a wiring label is drawn with, and adjusts traveller (parallel)
 * conductor counts on lighting segments. Phase lookups read a shared map keyed by panel element ID
 * or panel name plus circuit. The single-circuit lookup and the panel-wide list feed the two
 * summary resolvers, which try explicit phases first, then map phases, then picks by position,
 * then a fixed A/B/C fill. A breadth-first search over physically connected run carriers decides
 * whether a segment lies between two matching control devices, and segments off that path lose
 * their parallel count. Most methods catch every exception and return what they have built so far,
 * or their input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// v2.5.47: recupera as fases do painel usando a aba Circuitos.
        /// Sem usar Carga, default, ordem alfabetica improvisada ou fallback ABC.
        /// Para circuitos multiplos como "3 ,4 ,5 B", retorna as fases dos circuitos nessa ordem.
        /// </summary>
        private List<string> ObterFasesQdcFiacaoParaCircuito(string circuito, long painelElementId, string painelNome)
        {
            // Result list: it stays empty when the map is missing or empty, or when anything
            // throws before phases are found. No default phase is ever invented here.
            List<string> fases = new List<string>();

            try
            {
                if (_belravelMapaFasesQdcFiacao == null || _belravelMapaFasesQdcFiacao.Count == 0)
                {
                    return fases;
                }

                string circuitoNormalizado = NormalizarCircuitoQdcFiacao(circuito);

                // Helper for one circuit key. It builds up to two map keys, one by panel element
                // ID and one by panel name. It appends every valid phase found under them, keeping
                // first-seen order and skipping case-insensitive duplicates. An exception inside
                // it drops only that one candidate.
                Action<string> adicionarCandidatos = delegate(string circuitoChave)
                {
                    try
                    {
                        circuitoChave = NormalizarCircuitoQdcFiacao(circuitoChave);

                        if (string.IsNullOrWhiteSpace(circuitoChave))
                            return;

                        List<string> chaves = new List<string>();
                        // The ID key gets an empty name and the name key gets -1 as ID, so each
                        // key carries just one identity. A blank key is skipped below.
                        string chaveId = ChaveFasesQdcFiacao(painelElementId, string.Empty, circuitoChave);
                        string chaveNome = ChaveFasesQdcFiacao(-1L, painelNome, circuitoChave);

                        if (!string.IsNullOrWhiteSpace(chaveId))
                            chaves.Add(chaveId);

                        if (!string.IsNullOrWhiteSpace(chaveNome))
                            chaves.Add(chaveNome);

                        // Distinct stops the same map entry from being read twice when both keys
                        // come out equal.
                        foreach (string chave in chaves.Distinct(StringComparer.OrdinalIgnoreCase))
                        {
                            List<string> encontradas;

                            if (!_belravelMapaFasesQdcFiacao.TryGetValue(chave, out encontradas) || encontradas == null)
                                continue;

                            foreach (string fase in encontradas)
                            {
                                // Map values are normalized and then filtered with
                                // EhFaseCondutorQdcFiacao, so only entries it accepts as phases
                                // reach the result.
                                string faseNormalizada = NormalizarCondutorParametroFiacao(fase);

                                if (EhFaseCondutorQdcFiacao(faseNormalizada) &&
                                    !fases.Contains(faseNormalizada, StringComparer.OrdinalIgnoreCase))
                                {
                                    fases.Add(faseNormalizada);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                };

                adicionarCandidatos(circuitoNormalizado);

                // A circuit with a trailing letter, such as "12B", with no phases of its own is
                // also looked up as "12" so phases stored under the bare number are still found.
                string circuitoSemLetra = Regex.Replace(
                    circuitoNormalizado,
                    "[A-Z]+$",
                    "");

                // The bare-number lookup runs only when the first lookup found nothing and
                // stripping the letter actually changed the text.
                if (fases.Count == 0 && !string.Equals(circuitoSemLetra, circuitoNormalizado, StringComparison.OrdinalIgnoreCase))
                {
                    adicionarCandidatos(circuitoSemLetra);
                }

                // For a multi-circuit label such as "3 ,4 ,5 B", the regex yields "3", "4" and
                // "5". The space keeps the B off the 5. Each number is looked up in label order,
                // with and without any attached letter.
                if (circuitoNormalizado.Contains(","))
                {
                    MatchCollection matches = Regex.Matches(
                        circuitoNormalizado,
                        "\\d+[A-Za-z]?");

                    foreach (Match m in matches)
                    {
                        adicionarCandidatos(m.Value);

                        string semLetra = Regex.Replace(
                            m.Value,
                            "[A-Z]+$",
                            "");

                        // When the match had no letter, semLetra equals it and the lookup simply
                        // repeats. Duplicates are already filtered inside the helper.
                        adicionarCandidatos(semLetra);
                    }
                }

                // The final list is ranked by OrdemCondutorFiacao. OrderBy is stable, so phases
                // with equal rank keep the order in which they were found.
                fases = fases
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => OrdemCondutorFiacao(x))
                    .ToList();
            }
            catch
            {
            }

            return fases;
        }

        /// <summary>
        /// Gathers every phase stored under any circuit of one panel. It does this by scanning all
        /// map keys for an ID prefix or a name prefix, and it uses the same normalize, filter and
        /// ordering steps as the single-circuit lookup.
        /// </summary>
        private List<string> ObterFasesDisponiveisPainelQdcFiacao(long painelElementId, string painelNome)
        {
            List<string> fases = new List<string>();

            try
            {
                if (_belravelMapaFasesQdcFiacao == null || _belravelMapaFasesQdcFiacao.Count == 0)
                {
                    return fases;
                }

                List<string> prefixos = new List<string>();

                // The ID prefix is added only for positive IDs, so a panel passed as -1 or 0 is
                // matched by name alone.
                if (painelElementId > 0)
                {
                    prefixos.Add("ID:" + painelElementId.ToString(CultureInfo.InvariantCulture) + "|");
                }

                string painelNomeNormalizado = NormalizarPainelQdcFiacao(painelNome);

                if (!string.IsNullOrWhiteSpace(painelNomeNormalizado))
                {
                    prefixos.Add("NM:" + painelNomeNormalizado + "|");
                }

                foreach (KeyValuePair<string, List<string>> kv in _belravelMapaFasesQdcFiacao)
                {
                    if (kv.Value == null)
                        continue;

                    // A key that starts with either prefix contributes, compared
                    // case-insensitively. Entries with a null list were skipped just above.
                    if (!prefixos.Any(p => kv.Key.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    foreach (string fase in kv.Value)
                    {
                        string faseNormalizada = NormalizarCondutorParametroFiacao(fase);

                        if (EhFaseCondutorQdcFiacao(faseNormalizada) &&
                            !fases.Contains(faseNormalizada, StringComparer.OrdinalIgnoreCase))
                        {
                            fases.Add(faseNormalizada);
                        }
                    }
                }

                fases = fases
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => OrdemCondutorFiacao(x))
                    .ToList();
            }
            catch
            {
            }

            return fases;
        }

        /// <summary>
        /// Resolution order for a summary: no hot conductors gives an empty list. Explicit phases
        /// are used if they supply exactly Hot entries. Next comes the command-letter rule.
        /// Everything else goes to the label-based overload below.
        /// </summary>
        private List<string> ResolverFasesDoResumoFiacao(ConductorSummary summary)
        {
            List<string> fases = new List<string>();

            try
            {
                if (summary == null)
                {
                    return fases;
                }

                // A negative Hot count is treated as zero, so it also returns an empty list.
                int hotCount = Math.Max(0, summary.Hot);

                if (hotCount <= 0)
                {
                    return fases;
                }

                string label = SafeString(summary.DisplayLabel).Trim();

                if (!string.IsNullOrWhiteSpace(summary.FasesExplicitas))
                {
                    // Splits on '|', ';' or ','. It keeps only valid phases, without duplicates,
                    // and takes at most Hot of them. "Fase A;Fase B" with Hot 2 is returned as is.
                    // With Hot 3 it has too few entries and falls through.
                    List<string> fasesExplicitas = summary.FasesExplicitas
                        .Split(new[] { '|', ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => NormalizarCondutorParametroFiacao(x))
                        .Where(x => EhFaseCondutorQdcFiacao(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(hotCount)
                        .ToList();

                    if (fasesExplicitas.Count == hotCount)
                        return fasesExplicitas;
                }

                // This lookup serves only the letter rule below. The overload called at the end
                // repeats it for the general case.
                List<string> fasesNoPainel = ObterFasesQdcFiacaoParaCircuito(
                    label,
                    summary.PanelElementId,
                    summary.PanelName);

                // The letter rule needs all of these: one hot conductor, some return, no neutral,
                // the letter preference set, and at least two mapped phases to choose from. The
                // traveller correction further down sets exactly this shape for non-biphasic
                // command-to-light segments.
                if (hotCount == 1 &&
                    summary.PreferirFaseComandoPorLetra &&
                    Math.Max(0, summary.Return) > 0 &&
                    Math.Max(0, summary.Neutral) <= 0 &&
                    fasesNoPainel != null &&
                    fasesNoPainel.Count >= 2)
                {
                    // Matches two or more comma-separated numbers followed by one letter, such as
                    // "3,4,5 B", and captures the letter.
                    Match rotaComCircuitosEFase = Regex.Match(
                        label,
                        @"^\s*\d+(?:\s*,\s*\d+)+\s*([A-Za-z])\s*$",
                        RegexOptions.CultureInvariant);

                    if (rotaComCircuitosEFase.Success)
                    {
                        char faseRota = char.ToUpperInvariant(rotaComCircuitosEFase.Groups[1].Value[0]);

                        if (faseRota >= 'A' && faseRota <= 'Z')
                        {
                            // The letter picks a mapped phase by position and wraps around. If the
                            // list were [Fase A, Fase B, Fase C], B gives index 1, Fase B. D gives
                            // 3 % 3 = 0, Fase A.
                            int indiceRota = (faseRota - 'A') % fasesNoPainel.Count;
                            string faseDaRota = fasesNoPainel[indiceRota];

                            if (!string.IsNullOrWhiteSpace(faseDaRota))
                            {
                                fases.Add(faseDaRota);
                                return fases;
                            }
                        }
                    }
                }

                // Labels that don't fit the letter rule, or whose picked phase is blank, are
                // resolved by label, Hot count and panel.
                return ResolverFasesDoResumoFiacao(
                    label,
                    hotCount,
                    summary.PanelElementId,
                    summary.PanelName);
            }
            catch
            {
            }

            return fases;
        }

        /// <summary>
        /// Fills up to hot phases in stages: first map phases for the circuit, then panel phases
        /// picked by circuit number, then a fixed A/B/C rotation. Each stage stops as soon as the
        /// count is reached.
        /// </summary>
        private List<string> ResolverFasesDoResumoFiacao(
            string label,
            int hot,
            long painelElementId,
            string painelNome)
        {
            List<string> fases = new List<string>();

            try
            {
                if (hot <= 0)
                {
                    return fases;
                }

                List<string> fasesResolvidasPeloQdc = ObterFasesQdcFiacaoParaCircuito(
                    label,
                    painelElementId,
                    painelNome);

                // Map phases are taken in their sorted order and capped at hot. An exact match
                // returns at once. A partial list is kept and topped up by the stages below.
                if (fasesResolvidasPeloQdc != null && fasesResolvidasPeloQdc.Count > 0)
                {
                    foreach (string faseQdc in fasesResolvidasPeloQdc)
                    {
                        if (fases.Count >= hot)
                            break;

                        if (string.IsNullOrWhiteSpace(faseQdc))
                            continue;

                        if (!fases.Contains(faseQdc, StringComparer.OrdinalIgnoreCase))
                            fases.Add(faseQdc);
                    }

                    if (fases.Count == hot)
                        return fases;
                }

                // Every phase the panel has anywhere in the map; this drives the positional pick.
                List<string> fasesDisponiveis = ObterFasesDisponiveisPainelQdcFiacao(painelElementId, painelNome);

                string upper = SafeString(label).Trim().ToUpperInvariant();
                // After uppercasing, a trailing letter run is removed. "12b" becomes "12", and "3
                // ,4 ,5 B" becomes "3 ,4 ,5".
                upper = Regex.Replace(upper, "[A-Z]+$", "").Trim();

                List<int> circuitos = new List<int>();

                MatchCollection matches = Regex.Matches(upper, "\\d+");

                foreach (Match m in matches)
                {
                    int circuito = 0;

                    // Zero and numbers that fail to parse as int, such as ones too long for int,
                    // are skipped.
                    if (int.TryParse(m.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out circuito) && circuito > 0)
                    {
                        circuitos.Add(circuito);
                    }
                }

                if (fasesDisponiveis != null && fasesDisponiveis.Count > 0)
                {
                    foreach (int circuito in circuitos)
                    {
                        if (fases.Count >= hot)
                            break;

                        // Circuit n maps to panel phase (n-1) mod count. With three available
                        // phases, circuit 4 gives index 0 and circuit 5 gives index 1. Only
                        // positive circuits reach this point, so the index is never negative.
                        int indice = (circuito - 1) % fasesDisponiveis.Count;
                        string faseCircuito = fasesDisponiveis[indice];

                        if (!fases.Contains(faseCircuito, StringComparer.OrdinalIgnoreCase))
                            fases.Add(faseCircuito);
                    }

                    // Any slots still open are filled with the panel's remaining phases in their
                    // listed order.
                    foreach (string faseDisponivel in fasesDisponiveis)
                    {
                        if (fases.Count >= hot)
                            break;

                        if (!fases.Contains(faseDisponivel, StringComparer.OrdinalIgnoreCase))
                            fases.Add(faseDisponivel);
                    }

                    // This returns whatever was gathered, so a panel listing fewer phases than hot
                    // yields a shorter list, and the A/B/C fill below is not reached.
                    if (fases.Count > 0)
                        return fases.Take(hot).ToList();
                }

                // When the panel has no mapped phases at all, each circuit number picks from the
                // fixed A/B/C rotation instead.
                foreach (int circuito in circuitos)
                {
                    if (fases.Count >= hot)
                        break;

                    string fasePorNumero = FasePorNumeroCircuito(circuito);

                    if (!fases.Contains(fasePorNumero, StringComparer.OrdinalIgnoreCase))
                        fases.Add(fasePorNumero);
                }

                // Last fill. With an empty list and hot 2 it adds Fase A, then Fase B. With hot 4
                // it adds A, B and C. After that the index clamps to Fase C, which is already
                // present, and the loop ends once the index passes 10, leaving three phases.
                string[] fallback = new[] { "Fase A", "Fase B", "Fase C" };
                int fallbackIndex = 0;

                while (fases.Count < hot)
                {
                    string item = fallback[Math.Min(fallbackIndex, fallback.Length - 1)];

                    if (!fases.Contains(item, StringComparer.OrdinalIgnoreCase) || fases.Count == 0)
                        fases.Add(item);

                    fallbackIndex++;

                    if (fallbackIndex > 10)
                        break;
                }
            }
            catch
            {
            }

            return fases;
        }

        /// <summary>
        /// Rotates through three phases by circuit number: 1 gives A, 2 gives B, 3 gives C and 4
        /// gives A again. Zero or negative numbers leave a negative remainder in C#, so they land
        /// on Fase C.
        /// </summary>
        private string FasePorNumeroCircuito(int circuito)
        {
            try
            {
                int mod = (circuito - 1) % 3;

                if (mod == 0)
                    return "Fase A";

                if (mod == 1)
                    return "Fase B";

                return "Fase C";
            }
            catch
            {
                return "Fase A";
            }
        }

        /// <summary>
        /// Strips diacritics. The text is decomposed to FormD, combining marks are dropped, and the
        /// rest is recomposed to FormC, so "Fiação" becomes "Fiacao". Blank input returns "".
        /// </summary>
        private string RemoverAcentosFiacaoParametro(string texto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto))
                    return "";

                string normalized = texto.Normalize(NormalizationForm.FormD);
                StringBuilder sb = new StringBuilder();

                foreach (char ch in normalized)
                {
                    UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(ch);

                    if (category != UnicodeCategory.NonSpacingMark)
                        sb.Append(ch);
                }

                return sb.ToString().Normalize(NormalizationForm.FormC);
            }
            catch
            {
                return SafeString(texto);
            }
        }

        /// <summary>
        /// Shortens a cable size to "#number" form. "2,5 mm²" becomes "2,5" and then "#2,5". "#10.0
        /// AWG" keeps "#10.0" and then drops the ".0", giving "#10". A blank size, or one with no
        /// digits, returns "".
        /// </summary>
        private string SimplifyCableSize(string raw)
        {
            raw = SafeString(raw).Trim();
            if (string.IsNullOrWhiteSpace(raw)) return "";

            raw = raw.Replace("mm²", "").Replace("mm2", "").Trim();

            // With a '#', only the digits, commas and periods right after the first '#' are kept,
            // stopping at the first other character.
            if (raw.Contains("#"))
            {
                int idx = raw.IndexOf('#');
                StringBuilder sb = new StringBuilder();
                sb.Append('#');
                for (int i = idx + 1; i < raw.Length; i++)
                {
                    char c = raw[i];
                    if (char.IsDigit(c) || c == ',' || c == '.')
                        sb.Append(c);
                    else
                        break;
                }
                string simple = sb.ToString().Trim();
                // A bare "#" means no digits followed it.
                if (simple == "#") return "";
                // Only one trailing ",0" or ".0" is removed, so whole sizes lose their zero
                // decimal.
                if (simple.EndsWith(",0")) simple = simple.Substring(0, simple.Length - 2);
                if (simple.EndsWith(".0")) simple = simple.Substring(0, simple.Length - 2);
                return simple;
            }

            // Without a '#', every digit, comma and period in the text is kept, in order, and a
            // '#' is put in front.
            string numeric = new string(raw.Where(c => char.IsDigit(c) || c == ',' || c == '.').ToArray()).Trim();
            if (string.IsNullOrWhiteSpace(numeric)) return "";
            if (numeric.EndsWith(",0")) numeric = numeric.Substring(0, numeric.Length - 2);
            if (numeric.EndsWith(".0")) numeric = numeric.Substring(0, numeric.Length - 2);
            return "#" + numeric;
        }

        /// <summary>
        /// Joins the phase size with the ground size in parentheses. For example, phase "#2,5",
        /// ground "#1,5" and Ground &gt; 0 give "#2,5 (1,5)". With no ground conductors, no usable
        /// ground size, or no summary, only the phase size is shown.
        /// </summary>
        private string BuildDisplayedCableSize(string phaseSize, string groundSize, ConductorSummary summary)
        {
            phaseSize = SafeString(phaseSize).Trim();
            groundSize = SafeString(groundSize).Trim();
            if (string.IsNullOrWhiteSpace(phaseSize) && string.IsNullOrWhiteSpace(groundSize)) return "";
            if (summary == null) return phaseSize;

            if (summary.Ground > 0 && !string.IsNullOrWhiteSpace(groundSize))
            {
                string groundNum = groundSize.Replace("#", "").Trim();
                if (string.IsNullOrWhiteSpace(groundNum)) return phaseSize;
                // With only a ground size present, the result is just "(1,5)".
                if (string.IsNullOrWhiteSpace(phaseSize)) return "(" + groundNum + ")";
                return phaseSize + " (" + groundNum + ")";
            }

            return phaseSize;
        }

        /// <summary>
        /// Prefers the exact picked point and falls back to the element centre. Either one is moved
        /// onto the view origin's Z. Null is returned when neither is available, and an exception
        /// while reading the reference leads to the fallback.
        /// </summary>
        private XYZ GetPickedPointOnElement(Reference pickedRef, Element element, View view)
        {
            try
            {
                if (pickedRef != null && pickedRef.GlobalPoint != null)
                {
                    XYZ p = pickedRef.GlobalPoint;
                    return new XYZ(p.X, p.Y, view.Origin.Z);
                }
            }
            catch
            {
            }

            XYZ center = GetElementCenter(element);
            if (center != null)
                return new XYZ(center.X, center.Y, view.Origin.Z);

            return null;
        }

        // v2.5.58: CSV paralelo de diagnóstico foi desligado; o caminho fica nulo e nada é gravado.
        private void BelravelV258IniciarCsvParalelos(Document doc, View view)
        {
            // Both arguments are ignored.
            _belravelV258CsvPath = null;
        }

        /// <summary>
        /// Appends one diagnostic row per segment. The row holds the path tests, the conductor
        /// counts, the physically connected element IDs, the anchor controls and the paths between
        /// each pair of anchors.
        /// </summary>
        private void BelravelV258RegistrarParalelo(
            GraphBuildResult graph,
            Element segmento,
            string rawLabel,
            ConductorSummary summary,
            bool entreComandosFisicos,
            string etapa)
        {
            try
            {
                // Nothing is written while the path is empty, which it always is after
                // BelravelV258IniciarCsvParalelos.
                if (graph == null || segmento == null || summary == null || string.IsNullOrWhiteSpace(rawLabel) || string.IsNullOrWhiteSpace(_belravelV258CsvPath))
                {
                    return;
                }

                // These four path tests only fill the row. They don't change the summary.
                bool noPainelParaComando = IsSegmentOnPanelToControlPathForLabel(graph, segmento, rawLabel);
                bool exatoComandoParaLuminaria = IsExactControlToLightPathSegment(graph, segmento, rawLabel);
                bool exatoParaleloParaParalelo = IsExactParallelToParallelPathSegment(graph, segmento, rawLabel);
                bool terminalLuminariaAbertaNoComando = IsTerminalLightingEndSegment(graph, segmento, rawLabel);

                string snap = "";
                try
                {
                    // Lists the distinct IDs of physically connected elements, comma-separated. If
                    // this throws, the field stays empty.
                    snap = string.Join(",", BelravelV252ElementosFisicamenteConectados(segmento)
                        .Where(e => e != null)
                        .Select(e => BelravelIdInt(e.Id))
                        .Distinct());
                }
                catch
                {
                }

                // Ancoras reais entre comandos fisicos desta mesma familia.
                List<Element> comandosAncorados = new List<Element>();
                try
                {
                    Document doc = segmento.Document;
                    // Anchors are control devices that are parallel or intermediate and match the
                    // label, de-duplicated by element ID. The filter is the same one the
                    // between-controls test below uses.
                    comandosAncorados = graph.Terminals
                        .Where(t => t != null && t.IsControlDevice &&
                            (t.IsParallelControl || BelravelV257TerminalEhIntermediario(doc, t.TerminalId)) &&
                            ControlMatchesLightingLabelScoped(graph, t, rawLabel))
                        .Select(t => doc.GetElement(BelravelElementId(t.TerminalId)))
                        .Where(e => e != null)
                        .GroupBy(e => BelravelIdInt(e.Id))
                        .Select(g => g.First())
                        .ToList();
                }
                catch
                {
                }

                string anchorGenericos = string.Join(",", comandosAncorados.Select(e => BelravelIdInt(e.Id)));
                List<string> pathSummary = new List<string>();
                try
                {
                    // Covers every unordered pair once, n(n-1)/2 paths, so three anchors give
                    // three paths.
                    for (int i = 0; i < comandosAncorados.Count; i++)
                    {
                        for (int j = i + 1; j < comandosAncorados.Count; j++)
                        {
                            List<long> caminho = BelravelV257EncontrarCaminhoFisicoEntreComandos(comandosAncorados[i], comandosAncorados[j], rawLabel);
                            pathSummary.Add(BelravelIdInt(comandosAncorados[i].Id) + "->" + BelravelIdInt(comandosAncorados[j].Id) + ":" + string.Join(",", caminho));
                        }
                    }
                }
                catch
                {
                }

                // The lock makes appends from concurrent callers happen one at a time, so rows
                // don't interleave. The file is reopened in append mode with UTF-8 for each row.
                lock (BELRAVEL_V258_CSV_LOCK)
                {
                    using (StreamWriter sw = new StreamWriter(_belravelV258CsvPath, true, Encoding.UTF8))
                    {
                        // Fields are joined with ';', which is why text fields go through
                        // BelravelV258CsvSafe. The trailing empty string leaves a final separator.
                        // The timestamp is local time with milliseconds.
                        sw.WriteLine(string.Join(";",
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                            BelravelV258CsvSafe(etapa),
                            BelravelIdInt(segmento.Id).ToString(CultureInfo.InvariantCulture),
                            BelravelV258CsvSafe(rawLabel),
                            entreComandosFisicos ? "1" : "0",
                            noPainelParaComando ? "1" : "0",
                            exatoComandoParaLuminaria ? "1" : "0",
                            exatoParaleloParaParalelo ? "1" : "0",
                            terminalLuminariaAbertaNoComando ? "1" : "0",
                            summary.Hot.ToString(CultureInfo.InvariantCulture),
                            summary.Neutral.ToString(CultureInfo.InvariantCulture),
                            summary.Return.ToString(CultureInfo.InvariantCulture),
                            summary.Parallel.ToString(CultureInfo.InvariantCulture),
                            summary.Ground.ToString(CultureInfo.InvariantCulture),
                            BelravelV258CsvSafe(snap),
                            BelravelV258CsvSafe(anchorGenericos),
                            BelravelV258CsvSafe(string.Join(" | ", pathSummary)),
                            ""));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns semicolons into commas and line breaks into spaces, so a value stays in one field
        /// on one line. Null becomes "".
        /// </summary>
        private static string BelravelV258CsvSafe(string texto)
        {
            return (texto ?? "").Replace(";", ",").Replace("\r", " ").Replace("\n", " ");
        }

        // v2.5.57: trava física para viajantes.
        // Fora do caminho físico entre comandos, o segmento não conta condutores paralelos.
        private ConductorSummary BelravelV257CorrigirViajantesForaDoCaminhoFisico(
            GraphBuildResult graph,
            Element segmento,
            string rawLabel,
            ConductorSummary summary)
        {
            try
            {
                // The summary is changed in place and the same object is returned. Labels with no
                // letter suffix and summaries with no parallel conductors pass through untouched.
                if (summary == null || graph == null || segmento == null ||
                    string.IsNullOrWhiteSpace(rawLabel) || !HasLetterSuffix(rawLabel) ||
                    summary.Parallel <= 0)
                {
                    return summary;
                }

                // A segment on a physical path between two matching controls keeps its travellers
                // and all other counts.
                if (BelravelV257SegmentoEstaEntreComandosFisicos(graph, segmento, rawLabel))
                {
                    return summary;
                }

                // Off the path, travellers are cleared first. The branches below then set the
                // remaining conductors.
                summary.Parallel = 0;

                bool noPainelParaComando = IsSegmentOnPanelToControlPathForLabel(graph, segmento, rawLabel);
                bool exatoComandoParaLuminaria = IsExactControlToLightPathSegment(graph, segmento, rawLabel);

                if (noPainelParaComando)
                {
                    ApplyLightingBaseConductors(summary, rawLabel);

                    // Único caso que pode desenhar condutor de retorno: o pedaço final comando -> luminária.
                    if (exatoComandoParaLuminaria)
                    {
                        // A biphasic command gets 2 hot and 2 return. Otherwise it gets 1 hot and
                        // 1 return with the letter preference on. That is the shape the letter
                        // rule in the summary resolver checks for.
                        bool biphasico = IsBiphasicLightingCommandLabel(rawLabel);
                        summary.Hot = biphasico ? 2 : 1;
                        summary.Neutral = 0;
                        summary.Return = biphasico ? 2 : 1;
                        summary.PreferirFaseComandoPorLetra = !biphasico;
                    }
                    else
                    {
                        summary.Return = 0;
                    }

                    summary.Ground = 0;
                    summary.GroundCableSize = "";
                    return summary;
                }

                // A command-to-light piece that is not on the panel-to-control path carries no hot
                // conductor. It gets returns as above, and a neutral only for non-biphasic
                // circuits that LightingCircuitShouldHaveNeutral says need one.
                if (exatoComandoParaLuminaria)
                {
                    bool biphasico = IsBiphasicLightingCommandLabel(rawLabel);
                    int fasesLabel = InferLightingHotCount(rawLabel, summary.DistributionSystem);
                    bool comNeutro = LightingCircuitShouldHaveNeutral(rawLabel, summary.DistributionSystem, fasesLabel);

                    summary.Hot = 0;
                    summary.Neutral = (!biphasico && comNeutro) ? 1 : 0;
                    summary.Return = biphasico ? 2 : 1;
                    summary.Ground = 0;
                    summary.GroundCableSize = "";
                    summary.PreferirFaseComandoPorLetra = !biphasico;
                    return summary;
                }

                // Segments in neither case keep their counts, with only the travellers set to
                // zero.
                return summary;
            }
            catch
            {
                return summary;
            }
        }

        /// <summary>
        /// True when the segment's ID lies on the physical path between any pair of matching
        /// parallel or intermediate controls. With fewer than two such controls it returns false.
        /// </summary>
        private bool BelravelV257SegmentoEstaEntreComandosFisicos(
            GraphBuildResult graph,
            Element segmento,
            string rawLabel)
        {
            try
            {
                if (graph == null || segmento == null || string.IsNullOrWhiteSpace(rawLabel) || graph.Terminals == null)
                    return false;

                // Grouping by TerminalId counts a device with several attachments only once.
                List<TerminalAttachment> comandos = graph.Terminals
                    .Where(t => t != null && t.IsControlDevice &&
                        (t.IsParallelControl || BelravelV257TerminalEhIntermediario(segmento.Document, t.TerminalId)) &&
                        ControlMatchesLightingLabelScoped(graph, t, rawLabel))
                    .GroupBy(t => t.TerminalId)
                    .Select(g => g.First())
                    .ToList();

                if (comandos.Count < 2)
                    return false;

                long alvo = BelravelIdInt(segmento.Id);

                for (int i = 0; i < comandos.Count; i++)
                {
                    for (int j = i + 1; j < comandos.Count; j++)
                    {
                        List<long> caminho = BelravelV259EncontrarCaminhoFisicoEntreAncorasDeComando(
                            graph,
                            comandos[i],
                            comandos[j]);

                        // The first pair whose path contains the segment decides the result.
                        if (caminho.Contains(alvo))
                            return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Breadth-first search from all run carriers anchored to A at once. It stops at the first
        /// element anchored to B, so the path has the fewest hops. It moves only through run
        /// carriers or pass-through nodes that are not panels or terminal devices, so it never
        /// crosses another device.
        /// </summary>
        private List<long> BelravelV259EncontrarCaminhoFisicoEntreAncorasDeComando(
            GraphBuildResult graph,
            TerminalAttachment comandoA,
            TerminalAttachment comandoB)
        {
            List<long> path = new List<long>();

            try
            {
                if (graph == null || comandoA == null || comandoB == null)
                    return path;

                HashSet<long> anchorsA = BelravelV259ObterRunCarriersAncoradosAoTerminal(graph, comandoA);
                HashSet<long> anchorsB = BelravelV259ObterRunCarriersAncoradosAoTerminal(graph, comandoB);

                // If either control has no anchored carriers, no path is possible and the result
                // is empty.
                if (anchorsA.Count == 0 || anchorsB.Count == 0)
                    return path;

                Queue<long> queue = new Queue<long>();
                Dictionary<long, long> previous = new Dictionary<long, long>();
                HashSet<long> visited = new HashSet<long>();

                foreach (long start in anchorsA)
                {
                    queue.Enqueue(start);
                    visited.Add(start);
                    // -1 marks a start node for the walk back.
                    previous[start] = -1;
                }

                long found = -1;

                while (queue.Count > 0)
                {
                    long current = queue.Dequeue();

                    // If the two anchor sets share an element, the path is that single element.
                    if (anchorsB.Contains(current))
                    {
                        found = current;
                        break;
                    }

                    Element currentElement;
                    // Elements missing from graph.Elements are dead ends: they can still be
                    // matched against B, but they are never expanded.
                    if (!graph.Elements.TryGetValue(current, out currentElement) || currentElement == null)
                        continue;

                    foreach (Element next in BelravelV252ElementosFisicamenteConectados(currentElement))
                    {
                        if (next == null)
                            continue;

                        if (!(IsRunCarrier(next) || IsPassThroughNode(next)) ||
                            IsPanelLike(next) || IsTerminalDevice(next))
                        {
                            continue;
                        }

                        long nextId = BelravelIdInt(next.Id);
                        // IDs of zero or below are ignored, which keeps the -1 start marker and
                        // the found test unambiguous.
                        if (nextId <= 0 || visited.Contains(nextId))
                            continue;

                        visited.Add(nextId);
                        previous[nextId] = current;
                        queue.Enqueue(nextId);
                    }
                }

                // found stays -1 when the queue empties without reaching any anchor of B.
                if (found <= 0)
                {
                    // Última alternativa: usa o grafo de cabos entre as mesmas âncoras.
                    return BelravelV262EncontrarCaminhoNoGrafoEntreAncoras(graph, anchorsA, anchorsB);
                }

                // Walks back through previous until it hits the start marker, then reverses. With
                // 101 (A) to 205 to 310 (B), it collects [310, 205, 101], which is returned as
                // [101, 205, 310].
                long cursor = found;
                while (cursor > 0)
                {
                    path.Add(cursor);

                    long old;
                    if (!previous.TryGetValue(cursor, out old) || old <= 0)
                        break;

                    cursor = old;
                }

                path.Reverse();
                return path;
            }
            catch
            {
                return path;
            }
        }
    }
}
