/*
 * Builds a map from circuit to phase names ("Fase A", "Fase B", "Fase C") out of QDC schedule
 * tables, then uses it and other circuit-keyed data to fill in wiring records in place.
 * LerFasesDeTabelaPorReflexao fetches the table's sections by method name and hands each to
 * LerFasesDeSecaoTabela, which locates the header columns and calls RegistrarFasesCircuito for
 * each row that has a load. AplicarFasesDoQdc later reads that same dictionary through
 * ObterFasesQdcParaCircuito to replace generic "Fase" conductors. CorrigirSecoesVaziasPorCircuito
 * and AplicarTipoCaboDoQdc patch the same records' section and cable type. Most methods swallow
 * exceptions, so a failure leaves the map or the records only partly updated rather than stopping
 * the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;


namespace EvviLin.Commands
{
    public partial class CmdTabelaFiacao : IExternalCommand
    {

        // ============================================================
        // Leitura das tabelas QDC por reflexão
        // Cabeçalhos de fase aceitos: A/B/C, Fase A/B/C, L1/L2/L3, R/S/T
        // ============================================================
        private static void LerFasesDeTabelaPorReflexao(
            Element tabela,
            Dictionary<string, List<string>> mapa)
        {
            // The outer catch keeps a bad table from aborting the caller; whatever was already
            // registered in mapa stays there.
            try
            {
                if (tabela == null || mapa == null) return;

                object msTable = Invocar(tabela, "GetTableData");
                if (msTable == null) return;

                try
                {
                    // Body is read before Header, and both write into the same mapa.
                    // RegistrarFasesCircuito merges entries, so a circuit found in both sections
                    // ends up with the union of its phases. Each section has its own try, so a
                    // failure in one does not skip the other.
                    var body = Invocar(msTable, "GetSectionData", SectionType.Body);
                    if (body != null)
                        LerFasesDeSecaoTabela(tabela, body, SectionType.Body, mapa);
                }
                catch { }

                try
                {
                    var header = Invocar(msTable, "GetSectionData", SectionType.Header);
                    if (header != null)
                        LerFasesDeSecaoTabela(tabela, header, SectionType.Header, mapa);
                }
                catch { }
            }
            catch { }
        }

        private static void LerFasesDeSecaoTabela(
            Element tabela,
            object body,
            SectionType sectionType,
            Dictionary<string, List<string>> mapa)
        {
            try
            {
                if (body == null || mapa == null) return;

                // Row and column bounds fall back to count minus one when the Last* properties
                // can't be read. If neither property is available, lastRow or lastCol becomes -1
                // and the range check below returns.
                int firstRow = GetIntProp(body, "FirstRowNumber", 0);
                int lastRow = GetIntProp(body, "LastRowNumber", GetIntProp(body, "NumberOfRows", 0) - 1);
                int firstCol = GetIntProp(body, "FirstColumnNumber", 0);
                int lastCol = GetIntProp(body, "LastColumnNumber", GetIntProp(body, "NumberOfColumns", 0) - 1);

                if (lastRow < firstRow || lastCol < firstCol) return;

                int colCircuito = -1;
                int colA = -1;
                int colB = -1;
                int colC = -1;

                // Headers are searched only in the first 31 rows of the section (firstRow through
                // firstRow + 30), or fewer if the section is shorter.
                int maxHeader = Math.Min(lastRow, firstRow + 30);

                for (int r = firstRow; r <= maxHeader; r++)
                {
                    for (int c = firstCol; c <= lastCol; c++)
                    {
                        // Each cell is stripped of accents, upper-cased and trimmed before it is
                        // matched, so case and accent variants of a header compare equal.
                        string h = RemoverAcentos(TextoCelulaTabela(tabela, body, sectionType, r, c))
                            .ToUpperInvariant()
                            .Trim();

                        // The first column that matches wins; a later duplicate header in the same
                        // or a lower row is ignored.
                        if (colCircuito < 0 && EhCabecalhoCircuito(h))
                            colCircuito = c;

                        if (colA < 0 && EhCabecalhoFaseQdc(h, "A")) colA = c;
                        if (colB < 0 && EhCabecalhoFaseQdc(h, "B")) colB = c;
                        if (colC < 0 && EhCabecalhoFaseQdc(h, "C")) colC = c;
                    }

                    // The check runs only after a full row has been scanned, so every phase column
                    // in the row that completes the match is still picked up before the loop
                    // stops.
                    if (colCircuito >= 0 && (colA >= 0 || colB >= 0 || colC >= 0))
                        break;
                }

                // At least the circuit column and one phase column are required; without them the
                // section is ignored.
                if (colCircuito < 0 || (colA < 0 && colB < 0 && colC < 0))
                    return;

                // Data rows are read from firstRow again, so header rows are also visited. Their
                // circuit cell is either blank or the header text itself, and the next two checks
                // skip both cases.
                for (int r = firstRow; r <= lastRow; r++)
                {
                    string circuitoRaw = TextoCelulaTabela(tabela, body, sectionType, r, colCircuito);
                    string circuito = NormalizarCircuito(circuitoRaw);
                    if (string.IsNullOrWhiteSpace(circuito)) continue;
                    if (EhCabecalhoCircuito(RemoverAcentos(circuitoRaw).ToUpperInvariant())) continue;

                    var fases = new List<string>();

                    if (colA >= 0 && CelulaQdcIndicaFaseAtiva(TextoCelulaTabela(tabela, body, sectionType, r, colA)))
                        fases.Add("Fase A");

                    if (colB >= 0 && CelulaQdcIndicaFaseAtiva(TextoCelulaTabela(tabela, body, sectionType, r, colB)))
                        fases.Add("Fase B");

                    if (colC >= 0 && CelulaQdcIndicaFaseAtiva(TextoCelulaTabela(tabela, body, sectionType, r, colC)))
                        fases.Add("Fase C");

                    // A circuit whose phase cells all read as empty contributes nothing, so it
                    // gets no entry from this row.
                    if (fases.Count == 0) continue;

                    RegistrarFasesCircuito(mapa, circuito, fases);

                    // Trailing upper-case letters are stripped so the phases are also reachable by
                    // the base number, e.g. "12A" is also registered as "12". A circuit made only
                    // of letters strips to empty and is not registered twice.
                    string circuitoSemSufixo = Regex.Replace(circuito, "[A-Z]+$", "");
                    if (!string.IsNullOrWhiteSpace(circuitoSemSufixo) &&
                        !string.Equals(circuitoSemSufixo, circuito, StringComparison.OrdinalIgnoreCase))
                    {
                        RegistrarFasesCircuito(mapa, circuitoSemSufixo, fases);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts a bare letter, "FASE x" or "PHASE x", and the L1/L2/L3 and R/S/T equivalents.
        /// For "B", the matches are "B", "FASE B", "PHASE B", "L2" and "S".
        /// </summary>
        private static bool EhCabecalhoFaseQdc(string n, string fase)
        {
            try
            {
                n = RemoverAcentos(Safe(n)).ToUpperInvariant().Trim();
                fase = Safe(fase).ToUpperInvariant().Trim();
                // Blank input on either side is never treated as a phase header.
                if (string.IsNullOrWhiteSpace(n) || string.IsNullOrWhiteSpace(fase)) return false;

                if (n == fase) return true;
                if (n == "FASE " + fase || n == "PHASE " + fase) return true;

                if (fase == "A")
                {
                    if (n == "L1" || n == "R") return true;
                }

                if (fase == "B")
                {
                    if (n == "L2" || n == "S") return true;
                }

                if (fase == "C")
                {
                    if (n == "L3" || n == "T") return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// A cell counts as an active phase when it holds any text other than a known empty marker.
        /// For example, "1200" returns true, while "0,00", "-" or "W" return false.
        /// </summary>
        private static bool CelulaQdcIndicaFaseAtiva(string valor)
        {
            try
            {
                string original = Safe(valor).Trim();
                if (string.IsNullOrWhiteSpace(original)) return false;

                string v = RemoverAcentos(original).ToUpperInvariant().Trim();

                // Células consideradas como "fase vazia" na tabela QDC.
                // O sufixo da fase deve ser gerado apenas quando houver carga/demanda.
                if (v == "-" || v == "--" || v == "0" || v == "0,00" || v == "0.00" || v == "VA" || v == "W")
                    return false;

                // Cells that contain error text or repeat a phase label (such as "FASE A" or a
                // bare "B") are header or echo content, not load, and are rejected.
                if (v.Contains("ERRO") || v.Contains("FASE") || v.Contains("PHASE") ||
                    v == "A" || v == "B" || v == "C")
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Merges phases into the entry for circuito and keeps each stored list free of duplicates
        /// and in OrdemCondutor order.
        /// </summary>
        private static void RegistrarFasesCircuito(
            Dictionary<string, List<string>> mapa,
            string circuito,
            List<string> fases)
        {
            try
            {
                if (mapa == null || fases == null || fases.Count == 0) return;

                circuito = NormalizarCircuito(circuito);
                if (string.IsNullOrWhiteSpace(circuito)) return;

                // Input names are normalized and filtered to phase conductors, so anything that
                // EhFaseCondutor rejects never reaches the map.
                var fasesNorm = fases
                    .Select(NormalizarCondutorParametro)
                    .Where(x => EhFaseCondutor(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => OrdemCondutor(x))
                    .ToList();

                if (fasesNorm.Count == 0) return;

                // A missing or null entry is replaced by the new list. An existing list is
                // extended in place and then rebuilt, so repeated calls for the same circuit only
                // add phases.
                if (!mapa.TryGetValue(circuito, out var lista) || lista == null)
                {
                    mapa[circuito] = fasesNorm;
                    return;
                }

                foreach (string f in fasesNorm)
                {
                    if (!lista.Contains(f, StringComparer.OrdinalIgnoreCase))
                        lista.Add(f);
                }

                mapa[circuito] = lista
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => OrdemCondutor(x))
                    .ToList();
            }
            catch { }
        }

        /// <summary>
        /// Generic "FASE" is accepted alongside A/B/C, so callers that need only the specific
        /// phases must check for them separately.
        /// </summary>
        private static bool EhFaseCondutor(string condutor)
        {
            string c = RemoverAcentos(Safe(condutor)).ToUpperInvariant().Trim();
            return c == "FASE A" || c == "FASE B" || c == "FASE C" || c == "FASE";
        }

        /// <summary>
        /// Looks up phases for a circuit in up to three steps and returns a deduplicated, ordered
        /// list. The list is empty when the map is empty or nothing matches.
        /// </summary>
        private static List<string> ObterFasesQdcParaCircuito(
            string circuito,
            Dictionary<string, List<string>> mapa)
        {
            var fases = new List<string>();

            try
            {
                if (mapa == null || mapa.Count == 0) return fases;

                string c = NormalizarCircuito(circuito);

                // The local function adds its results to the shared fases list, so every lookup
                // attempt below builds on the earlier ones instead of replacing them.
                void TentarChave(string key)
                {
                    try
                    {
                        key = NormalizarCircuito(key);
                        if (string.IsNullOrWhiteSpace(key)) return;

                        if (mapa.TryGetValue(key, out var lista) && lista != null)
                        {
                            foreach (string f in lista)
                            {
                                string nf = NormalizarCondutorParametro(f);
                                if (EhFaseCondutor(nf) &&
                                    !fases.Contains(nf, StringComparer.OrdinalIgnoreCase))
                                {
                                    fases.Add(nf);
                                }
                            }
                        }
                    }
                    catch { }
                }

                // 1) Circuito exatamente igual.
                TentarChave(c);

                // 2) Circuito sem sufixo alfabético, ex.: 12A -> 12.
                string semSufixo = Regex.Replace(c, "[A-Z]+$", "");
                // The suffix-free key is tried only when the exact key gave nothing and stripping
                // actually changed the circuit.
                if (fases.Count == 0 && !string.Equals(semSufixo, c, StringComparison.OrdinalIgnoreCase))
                    TentarChave(semSufixo);

                // 3) Circuito combinado/compartilhado, ex.: 14,150.
                // Se o circuito tiver mais de um número, tenta todos os números isolados.
                if (c.Contains(",") || c.Contains("/") || c.Contains("+"))
                {
                    foreach (Match m in Regex.Matches(c, @"\d+"))
                        TentarChave(m.Value);
                }

                // Results from several keys can arrive out of order, so the list is sorted again
                // by conductor order.
                fases = fases
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => OrdemCondutor(x))
                    .ToList();
            }
            catch { }

            return fases;
        }

        /// <summary>
        /// Fills each record whose section is blank, "-" or "0" with the most common valid section
        /// among matching records. It tries keys from most to least specific: panel, room, circuit
        /// and conductor; then panel, room and circuit; then panel and circuit.
        /// </summary>
        private static void CorrigirSecoesVaziasPorCircuito(List<RegistroFiacaoNovo> registros)
        {
            try
            {
                if (registros == null || registros.Count == 0) return;

                bool SecaoValida(string s)
                {
                    string ss = NormalizarSecao(s);
                    return !string.IsNullOrWhiteSpace(ss) &&
                           !string.Equals(ss, "-", StringComparison.OrdinalIgnoreCase) &&
                           !string.Equals(ss, "0", StringComparison.OrdinalIgnoreCase);
                }

                string ChaveCondutor(RegistroFiacaoNovo r)
                    => NormalizarQdc(r.Qdc) + "|" +
                       NormalizarAmbiente(r.Ambiente) + "|" +
                       NormalizarCircuito(r.Circuito) + "|" +
                       NormalizarCondutorParametro(r.Condutor);

                string ChaveCircuito(RegistroFiacaoNovo r)
                    => NormalizarQdc(r.Qdc) + "|" +
                       NormalizarAmbiente(r.Ambiente) + "|" +
                       NormalizarCircuito(r.Circuito);

                string ChaveCircuitoSemAmbiente(RegistroFiacaoNovo r)
                    => NormalizarQdc(r.Qdc) + "|" +
                       NormalizarCircuito(r.Circuito);

                // For each key, sections are counted and the most frequent one wins, with ties
                // broken by the lowest OrdemSecao. For example, sections 2.5, 2.5 and 4 give 2.5.
                var porChaveCondutor = registros
                    .Where(r => r != null && SecaoValida(r.Secao))
                    .GroupBy(ChaveCondutor, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        g => g.Key,
                        g => g
                            .GroupBy(x => NormalizarSecao(x.Secao), StringComparer.OrdinalIgnoreCase)
                            .OrderByDescending(gg => gg.Count())
                            .ThenBy(gg => OrdemSecao(gg.Key))
                            .Select(gg => gg.Key)
                            .FirstOrDefault() ?? "",
                        StringComparer.OrdinalIgnoreCase);

                var porChaveCircuito = registros
                    .Where(r => r != null && SecaoValida(r.Secao))
                    .GroupBy(ChaveCircuito, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        g => g.Key,
                        g => g
                            .GroupBy(x => NormalizarSecao(x.Secao), StringComparer.OrdinalIgnoreCase)
                            .OrderByDescending(gg => gg.Count())
                            .ThenBy(gg => OrdemSecao(gg.Key))
                            .Select(gg => gg.Key)
                            .FirstOrDefault() ?? "",
                        StringComparer.OrdinalIgnoreCase);

                var porChaveCircuitoSemAmbiente = registros
                    .Where(r => r != null && SecaoValida(r.Secao))
                    .GroupBy(ChaveCircuitoSemAmbiente, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        g => g.Key,
                        g => g
                            .GroupBy(x => NormalizarSecao(x.Secao), StringComparer.OrdinalIgnoreCase)
                            .OrderByDescending(gg => gg.Count())
                            .ThenBy(gg => OrdemSecao(gg.Key))
                            .Select(gg => gg.Key)
                            .FirstOrDefault() ?? "",
                        StringComparer.OrdinalIgnoreCase);

                foreach (var r in registros)
                {
                    try
                    {
                        // Records that already have a valid section are never changed. All three
                        // lookups were built before this loop, so a section filled here never
                        // spreads to other records.
                        if (r == null || SecaoValida(r.Secao)) continue;

                        if (porChaveCondutor.TryGetValue(ChaveCondutor(r), out var s1) && SecaoValida(s1))
                        {
                            r.Secao = s1;
                            continue;
                        }

                        if (porChaveCircuito.TryGetValue(ChaveCircuito(r), out var s2) && SecaoValida(s2))
                        {
                            r.Secao = s2;
                            continue;
                        }

                        if (porChaveCircuitoSemAmbiente.TryGetValue(ChaveCircuitoSemAmbiente(r), out var s3) && SecaoValida(s3))
                        {
                            r.Secao = s3;
                            continue;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces generic "Fase" conductors with the specific phases that the QDC map gives for
        /// their circuit. Work is done per group of phase records that share panel, room, circuit,
        /// section and conduit.
        /// </summary>
        private static void AplicarFasesDoQdc(
            List<RegistroFiacaoNovo> registros,
            Dictionary<string, List<string>> mapaFasesQdc)
        {
            try
            {
                if (registros == null || registros.Count == 0) return;
                if (mapaFasesQdc == null || mapaFasesQdc.Count == 0) return;

                // Only phase conductors are grouped. Section and conduit id are part of the key,
                // so runs of the same circuit in different conduits get their own assignment.
                var grupos = registros
                    .Where(r => r != null && EhFaseCondutor(r.Condutor))
                    .GroupBy(r => new
                    {
                        Qdc = NormalizarQdc(r.Qdc),
                        Ambiente = NormalizarAmbiente(r.Ambiente),
                        Circuito = NormalizarCircuito(r.Circuito),
                        Secao = NormalizarSecao(r.Secao),
                        Eletroduto = Safe(r.EletrodutoId)
                    })
                    .ToList();

                foreach (var grupo in grupos)
                {
                    var linhas = grupo.OrderBy(r => OrdemCondutor(r.Condutor))
                                      .ThenBy(r => Safe(r.Condutor), StringComparer.OrdinalIgnoreCase)
                                      .ToList();

                    if (linhas.Count == 0) continue;

                    bool jaTemFaseEspecifica = linhas.Any(r =>
                    {
                        string nf = NormalizarCondutorParametro(r.Condutor);
                        return string.Equals(nf, "Fase A", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(nf, "Fase B", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(nf, "Fase C", StringComparison.OrdinalIgnoreCase);
                    });

                    bool temFaseGenerica = linhas.Any(r => string.Equals(
                        NormalizarCondutorParametro(r.Condutor), "Fase", StringComparison.OrdinalIgnoreCase));

                    // Grupos que já têm fases A/B/C e nenhuma fase genérica ficam como estão.
                    if (jaTemFaseEspecifica && !temFaseGenerica)
                        continue;

                    List<string> fasesQdc = ObterFasesQdcParaCircuito(grupo.Key.Circuito, mapaFasesQdc);
                    if (fasesQdc == null || fasesQdc.Count == 0) continue;

                    var genericas = linhas.Where(r =>
                        string.Equals(NormalizarCondutorParametro(r.Condutor), "Fase", StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    if (genericas.Count == 0) continue;

                    // With a single QDC phase, every generic row in the group gets that phase.
                    if (fasesQdc.Count == 1)
                    {
                        foreach (var r in genericas)
                            r.Condutor = fasesQdc[0];
                        continue;
                    }

                    // Para mais de uma fase, distribui as fases do QDC em ordem pelas fases genéricas;
                    // as genéricas excedentes recebem a última fase.
                    for (int i = 0; i < genericas.Count; i++)
                    {
                        // Clamping the index makes extra rows reuse the last phase. For example,
                        // three generic rows with QDC phases [Fase A, Fase B] become A, B, B.
                        int idx = Math.Min(i, fasesQdc.Count - 1);
                        genericas[i].Condutor = fasesQdc[idx];
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Unlike the other methods, this one has no try/catch, and it overwrites TipoCabo on every
        /// non-null record. When mapa is null or no key matches, the value written is empty.
        /// </summary>
        private static void AplicarTipoCaboDoQdc(List<RegistroFiacaoNovo> registros, Dictionary<string, string> mapa)
        {
            if (registros == null) return;

            foreach (var reg in registros)
            {
                if (reg == null) continue;

                string tipo = "";
                if (mapa != null)
                {
                    string chaveCircuito = NormalizarCircuito(reg.Circuito);
                    // Lookups go from the exact circuit, to the circuit without its trailing
                    // letters, to each comma-separated part. A later step runs only when the
                    // earlier one produced blank text.
                    mapa.TryGetValue(chaveCircuito, out tipo);

                    if (string.IsNullOrWhiteSpace(tipo))
                    {
                        string semSufixo = Regex.Replace(chaveCircuito, "[A-Z]+$", "");
                        mapa.TryGetValue(semSufixo, out tipo);
                    }
                    // Only commas split combined circuits here, whereas the phase lookup also
                    // splits on "/" and "+".
                    if (string.IsNullOrWhiteSpace(tipo) && chaveCircuito.Contains(","))
                    {
                        foreach (string part in chaveCircuito.Split(','))
                        {
                            string p = NormalizarCircuito(part);
                            if (string.IsNullOrWhiteSpace(p)) continue;
                            mapa.TryGetValue(p, out tipo);
                            if (string.IsNullOrWhiteSpace(tipo))
                            {
                                string pSemSufixo = Regex.Replace(p, "[A-Z]+$", "");
                                mapa.TryGetValue(pSemSufixo, out tipo);
                            }
                            // The first part that yields a non-blank type wins, and the remaining
                            // parts are not consulted.
                            if (!string.IsNullOrWhiteSpace(tipo)) break;
                        }
                    }
                }

                // Types rejected by TipoCaboInvalido are stored as empty rather than kept.
                reg.TipoCabo = TipoCaboInvalido(tipo) ? "" : Safe(tipo);
            }
        }
    }
}
