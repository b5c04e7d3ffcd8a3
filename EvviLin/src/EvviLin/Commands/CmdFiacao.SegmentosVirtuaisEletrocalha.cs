/*
 * Parses a block of tab-separated text lines stored for one element and rebuilds the "TRAYSEGDATA"
 * lines in it. The element's length runs from 0 to 1. It is cut at every segment boundary and at
 * every return, phase or neutral range boundary held in the shared dictionaries
 * _belravelV381RetornosPorFaixa and _belravelV379Fluxos, so those must be filled before the call.
 * For each sub-range it gathers the active segments, moves return conductors from base circuits to
 * switch-command entries, and totals quantities and occupied area. The full text is then written
 * back as one extensible storage entity, and any exception is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Interop;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;


namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
#pragma warning disable 0169
        /// <summary>
        /// Uses dadosStorage as the current stored text. It returns without writing when the
        /// element or its category is missing, the category id differs from the fixed value, the
        /// text is blank, no valid segment is parsed, or the schema or field cannot be found.
        /// </summary>
        private void BelravelV340SincronizarSegmentosVirtuaisCableTray(Element elemento, string dadosStorage)
        {
            try
            {
                // The category id is compared through BelravelIdInt as a long, so only elements of
                // that one category are processed.
                if (elemento == null || elemento.Category == null || BelravelIdInt(elemento.Category.Id) != -2008130L)
                    return;

                if (string.IsNullOrWhiteSpace(dadosStorage))
                    return;

                // Splitting on both '\r' and '\n' with RemoveEmptyEntries accepts CRLF or LF text.
                // Blank and whitespace-only lines are dropped, and every kept line is trimmed
                // before parsing or re-saving.
                List<string> linhas = dadosStorage
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => SafeString(x).Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList();

                // The three record kinds are read in one pass. "TRAYSEG" gives segments, "TRAYREG"
                // gives areas keyed by id, and "REG3" rows marked "FINAL" give conductor rows.
                List<BelravelV340Seg> segmentos = new List<BelravelV340Seg>();
                Dictionary<long, double> areas = new Dictionary<long, double>();
                List<BelravelV340Reg3> reg3 = new List<BelravelV340Reg3>();

                foreach (string linha in linhas)
                {
                    // Fields are split on tabs only. Each field read below is passed through
                    // SafeString, and only some are trimmed.
                    string[] campos = linha.Split(new[] { '\t' });

                    if (campos.Length >= 6 && string.Equals(campos[0], "TRAYSEG", StringComparison.OrdinalIgnoreCase))
                    {
                        long systemId = 0;
                        long painelId = 0;
                        double inicioSeg = 0;
                        double fimSeg = 0;

                        // A failed TryParse leaves 0. A zero system id drops the row, and an
                        // unparsable start or end becomes 0.
                        long.TryParse(SafeString(campos[1]), NumberStyles.Integer, CultureInfo.InvariantCulture, out systemId);
                        long.TryParse(SafeString(campos[3]), NumberStyles.Integer, CultureInfo.InvariantCulture, out painelId);
                        double.TryParse(SafeString(campos[4]), NumberStyles.Float, CultureInfo.InvariantCulture, out inicioSeg);
                        double.TryParse(SafeString(campos[5]), NumberStyles.Float, CultureInfo.InvariantCulture, out fimSeg);

                        // Positions are fractions of the element length clamped to [0,1]. For
                        // example, -0.2 becomes 0 and 1.5 becomes 1.
                        inicioSeg = Math.Max(0.0, Math.Min(1.0, inicioSeg));
                        fimSeg = Math.Max(0.0, Math.Min(1.0, fimSeg));
                        // Reversed ranges are swapped, so a start of 0.8 with an end of 0.3
                        // becomes 0.3..0.8.
                        if (fimSeg < inicioSeg)
                        {
                            double troca = inicioSeg;
                            inicioSeg = fimSeg;
                            fimSeg = troca;
                        }

                        // Segments with a non-positive system id or a length of 1e-8 or less are
                        // discarded.
                        if (systemId > 0 && (fimSeg - inicioSeg) > 0.00000001)
                        {
                            segmentos.Add(new BelravelV340Seg
                            {
                                SystemId = systemId,
                                Circuito = SafeString(campos[2]).Trim(),
                                PainelId = painelId,
                                Start = inicioSeg,
                                End = fimSeg
                            });
                        }
                    }
                    else if (campos.Length >= 13 && string.Equals(campos[0], "TRAYREG", StringComparison.OrdinalIgnoreCase))
                    {
                        // In a "TRAYREG" row, field 1 is the id and field 12 is the area. This
                        // block is reached only when the row has at least 13 fields.
                        long trayId = 0;
                        double areaTray = 0;

                        long.TryParse(SafeString(campos[1]), NumberStyles.Integer, CultureInfo.InvariantCulture, out trayId);
                        double.TryParse(SafeString(campos[12]), NumberStyles.Float, CultureInfo.InvariantCulture, out areaTray);

                        // A later row with the same id overwrites an earlier one. Negative areas
                        // are ignored, but an unparsable area parses as 0 and is still stored.
                        if (trayId > 0 && areaTray >= 0)
                            areas[trayId] = areaTray;
                    }
                    else if (campos.Length >= 8 && string.Equals(campos[0], "REG3", StringComparison.OrdinalIgnoreCase) && string.Equals(SafeString(campos[7]).Trim(), "FINAL", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only "REG3" rows with at least 8 fields whose field 7 is "FINAL" reach
                        // here. Field 1 is the circuit, 2 the conductor, 3 the section, 4 the
                        // quantity and 5 the panel.
                        int quantidade = 0;
                        long painelReg = 0;

                        int.TryParse(SafeString(campos[4]), NumberStyles.Integer, CultureInfo.InvariantCulture, out quantidade);
                        long.TryParse(SafeString(campos[5]), NumberStyles.Integer, CultureInfo.InvariantCulture, out painelReg);

                        // Rows with zero, negative or unparsable quantities are not kept.
                        // Conductor and section names are normalized here so later string
                        // comparisons match.
                        if (quantidade > 0)
                        {
                            reg3.Add(new BelravelV340Reg3
                            {
                                Circuito = SafeString(campos[1]).Trim(),
                                PainelId = painelReg,
                                Condutor = NormalizarCondutorParametroFiacao(SafeString(campos[2])),
                                Secao = NormalizarSecaoParametroFiacao(SafeString(campos[3])),
                                Quantidade = quantidade
                            });
                        }
                    }
                }

                // With no valid segment the method stops before touching storage, so any old
                // "TRAYSEGDATA" lines stay as they were.
                if (segmentos.Count == 0)
                    return;

                long elementoId = BelravelIdInt(elemento.Id);
                Dictionary<string, List<BelravelV381Faixa>> retornosPorFaixa = null;
                // retornosPorFaixa stays null when this element has no return ranges, and every
                // later use checks for that.
                _belravelV381RetornosPorFaixa.TryGetValue(elementoId, out retornosPorFaixa);

                // Old computed lines are removed before new ones are added, so repeated runs do
                // not pile up. All other lines are written back unchanged.
                linhas.RemoveAll(x => x.StartsWith("TRAYSEGDATA\t", StringComparison.OrdinalIgnoreCase));

                // Candidate cut points are every segment start and end, plus every return-range
                // start and end on this element.
                List<double> meio = segmentos.SelectMany(x => new[] { x.Start, x.End }).ToList();
                if (retornosPorFaixa != null)
                {
                    foreach (List<BelravelV381Faixa> faixasRet in retornosPorFaixa.Values)
                        meio.AddRange(faixasRet.Where(f => f != null).SelectMany(f => new[] { f.Inicio, f.Fim }));
                }

                foreach (BelravelV340Seg segmento in segmentos)
                {
                    BelravelV379Fluxo fluxo;
                    // Only flows marked Completo add their phase and neutral range limits on this
                    // element as cut points. This matches the coverage test used later per
                    // circuit.
                    if (_belravelV379Fluxos.TryGetValue(BelravelV379Chave(segmento.PainelId, segmento.Circuito), out fluxo) && fluxo != null && fluxo.Completo)
                    {
                        List<BelravelV381Faixa> faixasFase_ = null;
                        if (fluxo.FaseFaixas.TryGetValue(elementoId, out faixasFase_))
                            meio.AddRange(faixasFase_.Where(f => f != null).SelectMany(f => new[] { f.Inicio, f.Fim }));

                        List<BelravelV381Faixa> faixasNeutro_ = null;
                        if (fluxo.NeutroFaixas.TryGetValue(elementoId, out faixasNeutro_))
                            meio.AddRange(faixasNeutro_.Where(f => f != null).SelectMany(f => new[] { f.Inicio, f.Fim }));
                    }
                }

                // Sorted points closer than 1e-7 to the last kept point are merged. For example,
                // segments 0..0.5 and 0.3..1 give the cuts [0, 0.3, 0.5, 1] and the sub-ranges
                // 0–0.3, 0.3–0.5 and 0.5–1.
                meio = meio.OrderBy(x => x).ToList();
                List<double> corte = new List<double>();
                foreach (double valor in meio)
                {
                    if (corte.Count == 0 || Math.Abs(corte[corte.Count - 1] - valor) > 0.0000001)
                        corte.Add(valor);
                }

                // Width and height are read in millimetres from either parameter name. Their
                // product is the cross-section area used as the denominator of the fill fraction.
                double largura = BelravelV337LerDimensaoMm(elemento, "Width", "Largura");
                double altura = BelravelV337LerDimensaoMm(elemento, "Height", "Altura");
                double areaTotal_ = largura * altura;

                // Each pair of neighbouring cuts forms one sub-range. Every valid segment is
                // longer than 1e-8, so there are at least two cuts.
                for (int ex = 0; ex < corte.Count - 1; ex++)
                {
                    double inicio = corte[ex];
                    double fim = corte[ex + 1];
                    if (fim - inicio < 0.00000001) continue;
                    // A segment is active when the sub-range midpoint falls inside it. In the
                    // 0.3–0.5 example the midpoint 0.4 activates both segments.
                    double meioFaixa = (inicio + fim) / 2.0;

                    // Duplicate segments with the same system id count once, with the first kept.
                    // Ordering by the first number in the circuit name puts "2" before "10", and
                    // ties fall back to the name itself.
                    List<BelravelV340Seg> ativos = segmentos
                        .Where(x => meioFaixa >= x.Start - 0.00000001 && meioFaixa <= x.End + 0.00000001)
                        .GroupBy(x => x.SystemId)
                        .Select(g => g.First())
                        .OrderBy(x => BelravelV337PrimeiroNumeroCircuito(x.Circuito))
                        .ThenBy(x => x.Circuito, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Gaps covered by no segment produce no output line.
                    if (ativos.Count == 0)
                        continue;

                    // These accumulators belong to one sub-range and collect the results of all
                    // its active segments.
                    List<string> circuitos = new List<string>();
                    List<string> descricoes = new List<string>();
                    int quantidadeTotal = 0;
                    double areaOcupada = 0.0;

                    foreach (BelravelV340Seg seg in ativos)
                    {
                        string circuito = SafeString(seg.Circuito).Trim();

                        // This block only writes a diagnostic CSV listing "REG3" return rows that
                        // share the circuit's base. Any I/O failure is ignored, so the calculation
                        // continues.
                        try
                        {
                            List<BelravelV340Reg3> retornosFamilia = reg3.Where(r => r != null && r.Condutor != null
                                    && r.Condutor.IndexOf("Retorno", StringComparison.OrdinalIgnoreCase) >= 0
                                    && string.Equals(ExtractBaseCircuit(SafeString(r.Circuito).Trim()), ExtractBaseCircuit(circuito), StringComparison.OrdinalIgnoreCase))
                                .ToList();

                            if (BELRAVEL_GERAR_CSV_DIAGNOSTICO && retornosFamilia.Count > 0)
                            {
                                string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BELRAVEL Electric Tools", "Diagnosticos", "Fiacao");
                                Directory.CreateDirectory(pasta);
                                string arquivo = Path.Combine(pasta, "BELRAVEL_V377_SegmentosRetornos.csv");
                                if (!File.Exists(arquivo))
                                    File.WriteAllText(arquivo, "ElementId;Inicio;Fim;CircuitoSegmento;SistemaId;RetornosReg3NoElemento;Observacao\r\n", new UTF8Encoding(true));

                                string retornosTexto = string.Join(" | ", retornosFamilia
                                    .Select(r => SafeString(r.Circuito) + ":" + SafeString(r.Condutor) + "=" + r.Quantidade.ToString(CultureInfo.InvariantCulture))
                                    .Distinct());
                                File.AppendAllText(arquivo,
                                    BelravelIdInt(elemento.Id).ToString(CultureInfo.InvariantCulture) + ";"
                                    + inicio.ToString("0.######", CultureInfo.InvariantCulture) + ";"
                                    + fim.ToString("0.######", CultureInfo.InvariantCulture) + ";"
                                    + circuito.Replace(";", " ") + ";"
                                    + seg.SystemId.ToString(CultureInfo.InvariantCulture) + ";"
                                    + retornosTexto.Replace(";", " ")
                                    + ";REG3 no elemento nao prova cobertura em toda a faixa\r\n", new UTF8Encoding(true));
                            }
                        }
                        catch { }

                        // A panel id of zero or below on either the segment or the row acts as a
                        // wildcard. Otherwise the panels must be equal.
                        List<BelravelV340Reg3> regsCircuito = reg3.Where(r =>
                                string.Equals(NormalizeCircuitKey(r.Circuito), NormalizeCircuitKey(circuito), StringComparison.OrdinalIgnoreCase)
                                && (seg.PainelId <= 0L || r.PainelId <= 0L || r.PainelId == seg.PainelId))
                            .ToList();

                        BelravelV379Fluxo fluxo;
                        if (_belravelV379Fluxos.TryGetValue(BelravelV379Chave(seg.PainelId, circuito), out fluxo) && fluxo != null && fluxo.Completo)
                        {
                            List<BelravelV381Faixa> faixasFase_ = null;
                            // Coverage is tested at the sub-range midpoint against this element's
                            // phase and neutral ranges for the circuit's completed flow.
                            bool cobreFase = fluxo.FaseFaixas.TryGetValue(elementoId, out faixasFase_) && BelravelV381FaixaContem(faixasFase_, meioFaixa);

                            List<BelravelV381Faixa> faixasNeutro_ = null;
                            bool cobreNeutro = fluxo.NeutroFaixas.TryGetValue(elementoId, out faixasNeutro_) && BelravelV381FaixaContem(faixasNeutro_, meioFaixa);

                            if (cobreFase || cobreNeutro)
                            {
                                // Filtering happens only when at least one of the two is covered.
                                // "Fase" rows stay only if the phase is covered, "Neutro" rows
                                // only if the neutral is covered, and all other conductors, such
                                // as returns, always stay.
                                regsCircuito = regsCircuito.Where(r =>
                                {
                                    if (r == null) return false;
                                    string cod = SafeString(r.Condutor);
                                    if (cod.StartsWith("Fase", StringComparison.OrdinalIgnoreCase)) return cobreFase;
                                    return !StringEquals(cod, "Neutro") || cobreNeutro;
                                }).ToList();
                            }
                        }

                        // Collects return rows of switch commands whose return ranges cover this
                        // midpoint and that share this circuit's base. Keys are built by
                        // BelravelV381ChaveComando; only two-part keys of the form "panel|command"
                        // are used later.
                        Dictionary<string, List<BelravelV340Reg3>> retornosPorComando = new Dictionary<string, List<BelravelV340Reg3>>(StringComparer.OrdinalIgnoreCase);
                        if (retornosPorFaixa != null)
                        {
                            foreach (KeyValuePair<string, List<BelravelV381Faixa>> faixaRetorno in retornosPorFaixa)
                            {
                                // Return-range keys must be exactly "panel|command" with a numeric
                                // panel. Other keys are skipped.
                                string[] chavePartes = faixaRetorno.Key.Split('|');
                                if (chavePartes.Length != 2) continue;
                                long painelRet;
                                if (!long.TryParse(chavePartes[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out painelRet)) continue;

                                string comando = chavePartes[1];
                                // A command counts only when its base matches this circuit's base,
                                // its panel matches whenever the segment has a panel, and its
                                // return range covers the midpoint.
                                if (!StringEquals(ExtractBaseCircuit(comando), ExtractBaseCircuit(circuito))) continue;
                                if (seg.PainelId > 0L && painelRet != seg.PainelId) continue;
                                if (!BelravelV381FaixaContem(faixaRetorno.Value, meioFaixa)) continue;

                                // Return rows for the command need an exact panel match, unlike
                                // the wildcard rule above, and a positive quantity.
                                List<BelravelV340Reg3> retornosComando = reg3.Where(r => r != null &&
                                        StringEquals(NormalizeCircuitKey(r.Circuito), NormalizeCircuitKey(comando)) &&
                                        r.PainelId == painelRet &&
                                        SafeString(r.Condutor).IndexOf("Retorno", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                        r.Quantidade > 0)
                                    .ToList();
                                if (retornosComando.Count == 0) continue;

                                string chaveComando = BelravelV381ChaveComando(painelRet, comando);
                                // When two range keys map to the same command key, the first list
                                // found is kept.
                                if (!retornosPorComando.ContainsKey(chaveComando))
                                    retornosPorComando[chaveComando] = retornosComando;
                            }
                        }

                        // The keys are copied to a list first because entries are replaced inside
                        // the loop, and changing the dictionary while enumerating Keys would
                        // throw.
                        foreach (string chave in retornosPorComando.Keys.ToList())
                        {
                            List<BelravelV340Reg3> lista = retornosPorComando[chave];
                            if (lista == null || lista.Count == 0) continue;

                            string[] partes = chave.Split('|');
                            // Only command names made of digits followed by letters, such as
                            // "12a", are consolidated. Other entries keep their original rows.
                            if (partes.Length != 2 || !Regex.IsMatch(partes[1], "^\\d+[A-Za-z]+$")) continue;

                            // When BelravelV387UnicoControle rejects the key, the event is logged
                            // and the rows are left as they are.
                            if (!BelravelV387UnicoControle(elementoId, chave))
                            {
                                BelravelV381Log(partes[1], seg.PainelId, "", "", "V387_MULTIPLOS_CONTROLES_OU_SEM_FONTE", elementoId, inicio, fim, "Consolidacao automatica ignorada");
                                continue;
                            }

                            string comando = partes[1];
                            int quantidadeAntes = lista.Sum(x => x != null ? Math.Max(0, x.Quantidade) : 0);
                            // The command's return rows collapse to a total of 2 when the command
                            // is biphasic and to 1 otherwise. For example, three rows of quantity
                            // 1 on a single-phase command become one row of quantity 1, which is
                            // logged as 3 → 1.
                            int quantidadeDepois = IsBiphasicLightingCommandLabel(comando) ? 2 : 1;
                            List<string> secoes = lista
                                .Where(x => x != null && x.Quantidade > 0)
                                .Select(x => SafeString(x.Secao).Trim())
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            // Consolidation needs exactly one distinct section among the positive
                            // rows. With none, or with several, the case is logged and left
                            // unchanged.
                            if (secoes.Count != 1)
                            {
                                BelravelV381Log(comando, seg.PainelId, "", "", "V387_BITOLAS_AMBIGUAS", elementoId, inicio, fim, string.Join("|", secoes));
                                continue;
                            }

                            // The replacement row copies the panel, conductor and section of the
                            // first positive row, so it takes a single conductor label.
                            BelravelV340Reg3 modelo = lista.First(x => x != null && x.Quantidade > 0);
                            retornosPorComando[chave] = new List<BelravelV340Reg3>
                            {
                                new BelravelV340Reg3 { Circuito = comando, PainelId = modelo.PainelId, Condutor = modelo.Condutor, Secao = modelo.Secao, Quantidade = quantidadeDepois }
                            };
                            if (quantidadeAntes != quantidadeDepois)
                                BelravelV381Log(comando, seg.PainelId, "", "", "V387_CONSOLIDOU_RETORNO", elementoId, inicio, fim, "Antes=" + quantidadeAntes.ToString() + " | Depois=" + quantidadeDepois.ToString() + " | Comando=" + comando);
                        }

                        // Returns now assigned to commands are subtracted from the base circuit's
                        // return rows, up to the number the base holds. Base returns of 3 against
                        // command returns of 2 remove 2.
                        int retornosComandos = retornosPorComando.Values.SelectMany(x => x).Sum(x => Math.Max(0, x.Quantidade));
                        int retornosNoBase = regsCircuito
                            .Where(x => x != null && SafeString(x.Condutor).IndexOf("Retorno", StringComparison.OrdinalIgnoreCase) >= 0)
                            .Sum(x => Math.Max(0, x.Quantidade));
                        int retornosRetirados = Math.Min(retornosNoBase, retornosComandos);

                        if (retornosRetirados > 0)
                        {
                            List<BelravelV340Reg3> restantes = new List<BelravelV340Reg3>();
                            int aRetirar = retornosRetirados;
                            // Rows are walked in order, and the quota is taken from return rows
                            // only. For example, with rows Retorno×1 and Retorno×2 and 2 to
                            // remove, the first row is dropped and the second is kept as
                            // Retorno×1. Null rows are dropped in this pass.
                            foreach (BelravelV340Reg3 reg in regsCircuito)
                            {
                                if (reg == null) continue;
                                if (aRetirar <= 0 || SafeString(reg.Condutor).IndexOf("Retorno", StringComparison.OrdinalIgnoreCase) < 0)
                                {
                                    restantes.Add(reg);
                                    continue;
                                }

                                int retirado = Math.Min(Math.Max(0, reg.Quantidade), aRetirar);
                                aRetirar -= retirado;
                                int sobra = reg.Quantidade - retirado;
                                if (sobra > 0)
                                    restantes.Add(new BelravelV340Reg3 { Circuito = reg.Circuito, PainelId = reg.PainelId, Condutor = reg.Condutor, Secao = reg.Secao, Quantidade = sobra });
                            }
                            regsCircuito = restantes;
                        }

                        // When exactly one command is present and the base circuit has only
                        // neutral rows left, those neutrals are folded into the command's entry.
                        // The base circuit is then not listed by itself.
                        bool unificouNeutro = retornosPorComando.Count == 1 && regsCircuito.Count > 0
                            && regsCircuito.All(x => x != null && StringEquals(SafeString(x.Condutor), "Neutro"));

                        // Otherwise the remaining base rows add to the total and produce a summary
                        // under the base circuit name.
                        if (!unificouNeutro && regsCircuito.Count > 0)
                        {
                            quantidadeTotal += regsCircuito.Sum(x => Math.Max(0, x.Quantidade));
                            if (!string.IsNullOrWhiteSpace(circuito) && !circuitos.Contains(circuito, StringComparer.OrdinalIgnoreCase)) circuitos.Add(circuito);
                            List<BelravelV337Reg3Item> itens = regsCircuito
                                .Select(x => new BelravelV337Reg3Item { Circuito = circuito, Condutor = x.Condutor, Secao = x.Secao, Quantidade = x.Quantidade })
                                .ToList();
                            string descricao = BelravelV337ResumoCircuito(circuito, itens);
                            if (!string.IsNullOrWhiteSpace(descricao)) descricoes.Add(descricao);
                        }

                        // Commands are emitted in key order, each under its own name. Their
                        // quantities are added to the same sub-range total as the base circuit's.
                        foreach (KeyValuePair<string, List<BelravelV340Reg3>> par in retornosPorComando.OrderBy(x => x.Key))
                        {
                            string[] partes = par.Key.Split('|');
                            if (partes.Length != 2) continue;

                            string comando = partes[1];
                            List<BelravelV337Reg3Item> itensComando = par.Value
                                .Select(r => new BelravelV337Reg3Item { Circuito = comando, Condutor = r.Condutor, Secao = r.Secao, Quantidade = r.Quantidade })
                                .ToList();
                            if (unificouNeutro)
                                itensComando.AddRange(regsCircuito.Select(r => new BelravelV337Reg3Item { Circuito = comando, Condutor = r.Condutor, Secao = r.Secao, Quantidade = r.Quantidade }));

                            quantidadeTotal += itensComando.Sum(r => Math.Max(0, r.Quantidade));
                            if (!circuitos.Contains(comando, StringComparer.OrdinalIgnoreCase)) circuitos.Add(comando);
                            string resumo = BelravelV337ResumoCircuito(comando, itensComando);
                            if (!string.IsNullOrWhiteSpace(resumo)) descricoes.Add(resumo);
                        }

                        // This is a second optional diagnostic log with one row per active segment
                        // per sub-range. Write failures are ignored.
                        if (BELRAVEL_GERAR_CSV_DIAGNOSTICO)
                        {
                            try
                            {
                                string pastaDiag = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BELRAVEL Electric Tools", "Diagnosticos", "Fiacao");
                                Directory.CreateDirectory(pastaDiag);
                                string arquivoDiag = Path.Combine(pastaDiag, "BELRAVEL_V385_ComposicaoSegmentada.csv");
                                bool novoArquivo = !File.Exists(arquivoDiag);
                                using (StreamWriter writer = new StreamWriter(arquivoDiag, true, new UTF8Encoding(true)))
                                {
                                    if (novoArquivo)
                                        writer.WriteLine("Portador;Inicio;Fim;CircuitoBase;Painel;RetornoNoBase;RetornosConfirmados;RetornoDuplicadoRetirado;UnificouNeutro;ResumoDaFaixa");
                                    writer.WriteLine(string.Join(";", new[]
                                    {
                                        elementoId.ToString(CultureInfo.InvariantCulture),
                                        inicio.ToString("0.######", CultureInfo.InvariantCulture),
                                        fim.ToString("0.######", CultureInfo.InvariantCulture),
                                        circuito.Replace(";", " "),
                                        seg.PainelId.ToString(CultureInfo.InvariantCulture),
                                        retornosNoBase.ToString(CultureInfo.InvariantCulture),
                                        string.Join("|", retornosPorComando.Keys),
                                        retornosRetirados.ToString(CultureInfo.InvariantCulture),
                                        unificouNeutro ? "SIM" : "NAO",
                                        string.Join(" | ", descricoes).Replace(";", " ")
                                    }));
                                }
                            }
                            catch { }
                        }

                        // The area is looked up by the segment's system id, so a "TRAYREG" row
                        // contributes only when its field 1 holds that same id. Segments without
                        // an area add nothing.
                        double areaSistema;
                        if (areas.TryGetValue(seg.SystemId, out areaSistema))
                            areaOcupada += Math.Max(0.0, areaSistema);
                    }
                    // The fill is a fraction, not a percentage. For example, 1500 mm² occupied in
                    // a 100 × 50 mm section gives 0.3. An area of 0.0001 or less yields 0.
                    double porcentagem = areaTotal_ > 0.0001 ? areaOcupada / areaTotal_ : 0.0;

                    string circuitosSegmento = string.Join(" | ", circuitos);
                    // Summaries are joined with "¦", circuit names with " | ", and system ids with
                    // "|". The fields of the stored line are tab-separated.
                    string resumoSegmento = string.Join("¦", descricoes);
                    string linhasSegmento = string.Join("|", ativos.Select(x => x.SystemId.ToString(CultureInfo.InvariantCulture)));
                    // Output fields are tag, start, end, circuits, total quantity, fill fraction,
                    // summaries and active system ids. Numbers are written invariantly with up to
                    // six decimals.
                    linhas.Add(string.Join("\t", new[]
                    {
                        "TRAYSEGDATA",
                        inicio.ToString("0.######", CultureInfo.InvariantCulture),
                        fim.ToString("0.######", CultureInfo.InvariantCulture),
                        circuitosSegmento,
                        quantidadeTotal.ToString(CultureInfo.InvariantCulture),
                        porcentagem.ToString("0.######", CultureInfo.InvariantCulture),
                        resumoSegmento,
                        linhasSegmento
                    }));
                }

                // If the schema or field is not registered, the method returns without saving
                // anything computed here.
                Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                if (schema == null) return;
                Field field = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                if (field == null) return;
                // A new entity replaces what was stored, and the lines are rejoined with "\n"
                // only, so CRLF line endings are not kept.
                Entity entity = new Entity(schema);
                entity.Set(field, string.Join("\n", linhas));
                elemento.SetEntity(entity);
            }
            catch { }
        }
#pragma warning restore 0169
    }
}
