/*
 * Works over a connectivity graph of node keys, adjacency edges owned by element ids, per-element
 * node lists and per-panel node lists, and uses it for three jobs: finding panel-to-terminal paths
 * that must leave the panel through a real first element, testing whether an element reaches panel
 * nodes directly or through a neighbouring conduit fitting or curve, and adjusting a conduit's
 * conductor summaries from other run carriers that share one of its nodes. One adjustment copies
 * conductor counts from a neighbour whose label set matches exactly; the other narrows the
 * summaries to the largest neighbour label subset. Label helpers, a semicolon-separated diagnostic
 * line builder and a per-element cache of connection points support these paths. Most methods
 * catch every exception and fall back to an empty or unchanged result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        // ================================================================
        //  BELRAVEL v199 - CAMINHOS INTERMEDIÁRIOS REAIS ENTRE PAINEL E MESMO TERMINAL
        // ================================================================
        private List<PathSearchResult> BelravelV199CaminhosPainelTerminalLimitados(GraphBuildResult graph, TerminalAttachment terminal, long elementoEmTeste, int limitePrimeirasSaidas)
        {
            // Holds every path that ties for the lowest weight found so far; any exception below
            // leaves whatever it holds at that moment and returns it.
            List<PathSearchResult> resultados = new List<PathSearchResult>();
            try
            {
                // Without at least one terminal node key no path can end at the terminal, so the
                // search stops with an empty list.
                if (graph == null || terminal == null || terminal.NodeKeys == null || terminal.NodeKeys.Count == 0)
                    return resultados;

                List<string> panelNodes = new List<string>();
                try
                {
                    // Start points come first from the terminal's own panel; the try/catch lets a
                    // failed lookup fall through to the all-panels fallback below.
                    if (terminal.PanelElementId > 0 && graph.PanelNodes != null && graph.PanelNodes.ContainsKey(terminal.PanelElementId))
                        panelNodes.AddRange(graph.PanelNodes[terminal.PanelElementId]);
                }
                catch { }

                // When the terminal's panel gave no nodes, the nodes of every panel in the graph
                // become candidate start points.
                if (panelNodes.Count == 0 && graph.PanelNodes != null)
                {
                    foreach (var kv in graph.PanelNodes)
                        if (kv.Value != null) panelNodes.AddRange(kv.Value);
                }

                // Blank keys are dropped, duplicates removed case-insensitively and each side
                // capped at 16 nodes, so each first edge tries at most 16 terminal nodes.
                panelNodes = panelNodes.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).Take(16).ToList();
                List<string> terminalNodes = terminal.NodeKeys.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).Take(16).ToList();
                if (panelNodes.Count == 0 || terminalNodes.Count == 0) return resultados;

                // Ideia correta para MESMO TOMADA:
                // PAINEL -> após painel -> intermediário -> antes do terminal -> TOMADA.
                // Isso evita o caminho degenerado PAINEL -> TOMADA, que não existe fisicamente.
                double melhorPesoLocal = double.MaxValue;
                foreach (string panelNode in panelNodes)
                {
                    if (string.IsNullOrWhiteSpace(panelNode)) continue;
                    if (graph.Adjacency == null || !graph.Adjacency.ContainsKey(panelNode) || graph.Adjacency[panelNode] == null) continue;

                    // First exits are edges with a real owner that do not loop back onto the same
                    // panel node, taken in adjacency order; a limit of zero or less still allows
                    // one edge.
                    List<AdjEdge> primeiras = graph.Adjacency[panelNode]
                        .Where(a => a != null && a.OwnerElementId > 0)
                        .Where(a => !StringEquals(a.ToNode, panelNode))
                        .Take(Math.Max(1, limitePrimeirasSaidas))
                        .ToList();

                    foreach (AdjEdge e1 in primeiras)
                    {
                        if (e1 == null || e1.OwnerElementId <= 0) continue;

                        Element elAposPainel = null;
                        try { graph.Elements.TryGetValue(e1.OwnerElementId, out elAposPainel); } catch { }
                        // A first element that is itself panel-like is skipped, so every path
                        // leaves the panel through some other element; an owner missing from
                        // graph.Elements is not skipped.
                        if (elAposPainel != null && IsPanelLike(elAposPainel)) continue;

                        foreach (string termNode in terminalNodes)
                        {
                            try
                            {
                                if (string.IsNullOrWhiteSpace(termNode)) continue;

                                PathSearchResult segFinal;
                                // When the first edge already lands on the terminal node, the
                                // remaining segment is empty but counted as found, giving a path
                                // made only of the first edge's owner.
                                if (StringEquals(e1.ToNode, termNode))
                                {
                                    // Sobe / continuidade vertical: nao existe subida intermediaria entre os dois pontos.
                                    segFinal = new PathSearchResult
                                    {
                                        Found = true,
                                        OwnerPath = new List<long>()
                                    };
                                }
                                else
                                {
                                    // Encontra o trecho dentro da MESMA prumada/conexao: no apos painel ate no final do terminal.
                                    // Se este trecho nao existir no grafo, NAO inventa caminho e NAO gera falso positivo.
                                    segFinal = FindShortestPathOwners(graph, e1.ToNode, termNode);
                                }

                                // A missing segment drops this panel/terminal pair; no direct
                                // panel-to-terminal path is substituted.
                                if (segFinal == null || !segFinal.Found) continue;

                                List<long> pathOwners = new List<long>();
                                pathOwners.Add(e1.OwnerElementId);
                                if (segFinal.OwnerPath != null) pathOwners.AddRange(segFinal.OwnerPath);
                                // Non-positive ids from the segment are removed, so only real
                                // owners count toward the weight.
                                pathOwners = pathOwners.Where(id => id > 0).ToList();
                                if (pathOwners.Count == 0) continue;

                                // Weight is 1000 per distinct owner, e.g. owners [10, 20, 20, 30]
                                // give 3 distinct and 3000; a path through elementoEmTeste is
                                // lowered by NODE_MERGE_TOL_FT, which with a positive value below
                                // the 1000 step only reorders paths with the same owner count.
                                double peso = pathOwners.Distinct().Count() * 1000.0;
                                if (PathContainsOwner(pathOwners, elementoEmTeste))
                                    peso -= NODE_MERGE_TOL_FT; // desempate estável

                                // The best weight is shared across all panel nodes and first
                                // edges; a strictly lighter path (beyond the 1e-6 tolerance)
                                // clears earlier results, while one within the tolerance is
                                // appended as a tie.
                                if (peso + 0.000001 < melhorPesoLocal)
                                {
                                    melhorPesoLocal = peso;
                                    resultados.Clear();
                                    resultados.Add(new PathSearchResult { Found = true, OwnerPath = pathOwners });
                                }
                                else if (Math.Abs(peso - melhorPesoLocal) <= 0.000001)
                                {
                                    // Mantém empate real.
                                    resultados.Add(new PathSearchResult { Found = true, OwnerPath = pathOwners });
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            return resultados;
        }



        // v194: diagnóstico focado no botão Calcular.
        private string BelravelV194LinhaDiagFiltroQdc(string acao, string etapa, Element elemento, long elementoId, bool tocaPainel, bool curvaOuConexao, bool vizinhoTocaPainel, List<string> nodes, List<string> labelsAntes, List<string> labelsDepoisOuVizinho, long vizinhoId, string vizinhoCategoria, string vizinhoNome, string vizinhoNodes, string flagsVizinho, string sharedNodes, string motivo)
        {
            // Builds one semicolon-separated line of 21 fields: local timestamp, action, stage,
            // element id, category, name, three 0/1 flags, nodes joined by " | ", the two label
            // lists joined by " / ", visible parameters, storage registration, then the
            // neighbour's id, category, name, nodes, flags, shared nodes and reason.
            try
            {
                string cat = elemento != null && elemento.Category != null ? elemento.Category.Name : "";
                string nome = elemento != null ? elemento.Name : "";
                string parametros = BelravelV187ParametrosVisiveis(elemento);
                string regAlvo = BelravelV187StorageReg(elemento);
                // Text fields pass through EscapeCsvFiacaoDiagnostico and null strings or lists
                // become empty fields; the timestamp and ids use the invariant culture so the
                // output is the same on any machine locale.
                return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ";"
                    + EscapeCsvFiacaoDiagnostico(acao ?? "") + ";"
                    + EscapeCsvFiacaoDiagnostico(etapa ?? "") + ";"
                    + elementoId.ToString(CultureInfo.InvariantCulture) + ";"
                    + EscapeCsvFiacaoDiagnostico(cat) + ";"
                    + EscapeCsvFiacaoDiagnostico(nome) + ";"
                    + (tocaPainel ? "1" : "0") + ";"
                    + (curvaOuConexao ? "1" : "0") + ";"
                    + (vizinhoTocaPainel ? "1" : "0") + ";"
                    + EscapeCsvFiacaoDiagnostico(nodes != null ? string.Join(" | ", nodes) : "") + ";"
                    + EscapeCsvFiacaoDiagnostico(labelsAntes != null ? string.Join(" / ", labelsAntes) : "") + ";"
                    + EscapeCsvFiacaoDiagnostico(labelsDepoisOuVizinho != null ? string.Join(" / ", labelsDepoisOuVizinho) : "") + ";"
                    + EscapeCsvFiacaoDiagnostico(parametros) + ";"
                    + EscapeCsvFiacaoDiagnostico(regAlvo) + ";"
                    + vizinhoId.ToString(CultureInfo.InvariantCulture) + ";"
                    + EscapeCsvFiacaoDiagnostico(vizinhoCategoria ?? "") + ";"
                    + EscapeCsvFiacaoDiagnostico(vizinhoNome ?? "") + ";"
                    + EscapeCsvFiacaoDiagnostico(vizinhoNodes ?? "") + ";"
                    + EscapeCsvFiacaoDiagnostico(flagsVizinho ?? "") + ";"
                    + EscapeCsvFiacaoDiagnostico(sharedNodes ?? "") + ";"
                    + EscapeCsvFiacaoDiagnostico(motivo ?? "");
            }
            catch
            {
                // Any failure while reading the element or formatting still yields a timestamped
                // line, with ERRO_LINHA_DIAG in the action field.
                return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ";ERRO_LINHA_DIAG;;;;;;;;;;;;;;;";
            }
        }

        private void BelravelV194GravarDiagFiltroQdcPontual(List<string> linhas)
        {
        }

        private void BelravelV196FlushDiagFiltroQdc()
        {
        }


        // v195: normaliza label para agrupar comandos iguais, inclusive 4,5L -> 4,5
        private string BelravelV195NormalizarLabelCircuitoBase(string label)
        {
            try
            {
                // Blank or null input normalizes to an empty string.
                if (string.IsNullOrWhiteSpace(label)) return "";
                string txt = label.Trim().ToUpperInvariant();
                // Only a label made of digits and comma-separated digit groups followed directly
                // by letters loses the letters, e.g. "4,5L" becomes "4,5"; "4,5 L" does not match
                // because of the space, so after the whitespace removal below it becomes "4,5L".
                string semLetra = System.Text.RegularExpressions.Regex.Replace(txt, @"^([0-9]+(?:\s*,\s*[0-9]+)*)([A-Z]+)$", "$1", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // All whitespace is then removed, e.g. " 3, 4 " becomes "3,4"; on an exception the
                // original label, or "" for null, is returned.
                return System.Text.RegularExpressions.Regex.Replace(semLetra, @"\s+", "");
            }
            catch { return label ?? ""; }
        }

        // v195: detecta se o elemento toca uma caixinha/conexão cuja curva está no cluster do painel.
        private bool BelravelV195ElementoLigadoACurvaDoClusterQdc(GraphBuildResult graph, long ownerId, HashSet<string> panelNodes)
        {
            try
            {
                // True when a node of the element is shared with a conduit fitting or curve that
                // touches a panel node, or that fitting's nodes are shared with another element
                // touching a panel node; a null Adjacency ends in the catch and yields false.
                if (graph == null || ownerId <= 0 || panelNodes == null) return false;
                List<string> nodes;
                if (!graph.ElementNodes.TryGetValue(ownerId, out nodes) || nodes == null) return false;

                foreach (string n in nodes)
                {
                    if (string.IsNullOrWhiteSpace(n) || !graph.Adjacency.ContainsKey(n) || graph.Adjacency[n] == null) continue;
                    foreach (AdjEdge a in graph.Adjacency[n])
                    {
                        if (a == null || a.OwnerElementId == ownerId) continue;
                        Element vizinho;
                        if (!graph.Elements.TryGetValue(a.OwnerElementId, out vizinho) || vizinho == null) continue;
                        // Only fittings and curves are followed; other neighbours are neither
                        // tested against the panel nor expanded.
                        if (!EhConexaoOuCurvaEletroduto(vizinho)) continue;
                        if (BelravelV194ElementoTocaPainel(graph, a.OwnerElementId, panelNodes)) return true;

                        // A vizinha direta já pode ser curva/conexão;
                        // procura o painel um nó além.
                        List<string> n2;
                        // Second hop: every element on any node of the fitting is tested, except
                        // the starting element and the fitting itself.
                        if (!graph.ElementNodes.TryGetValue(a.OwnerElementId, out n2) || n2 == null) continue;
                        foreach (string nn in n2)
                        {
                            if (string.IsNullOrWhiteSpace(nn) || !graph.Adjacency.ContainsKey(nn) || graph.Adjacency[nn] == null) continue;
                            foreach (AdjEdge a2 in graph.Adjacency[nn])
                            {
                                if (a2 == null || a2.OwnerElementId == ownerId || a2.OwnerElementId == a.OwnerElementId) continue;
                                if (BelravelV194ElementoTocaPainel(graph, a2.OwnerElementId, panelNodes)) return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }
        private HashSet<string> BelravelV194PanelNodes(GraphBuildResult graph)
        {
            // Union of all panel node keys, case-insensitive, so the touch tests below can use one
            // set lookup per node.
            HashSet<string> res = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (graph == null || graph.PanelNodes == null) return res;
                foreach (List<string> lst in graph.PanelNodes.Values)
                {
                    if (lst == null) continue;
                    foreach (string n in lst)
                    {
                        if (!string.IsNullOrWhiteSpace(n)) res.Add(n);
                    }
                }
            }
            catch { }
            return res;
        }

        private bool BelravelV194ElementoTocaPainel(GraphBuildResult graph, long ownerId, HashSet<string> panelNodes)
        {
            try
            {
                // An empty panel set or an element with no node list can never touch a panel.
                if (graph == null || ownerId <= 0 || panelNodes == null || panelNodes.Count == 0) return false;
                List<string> nodes;
                if (!graph.ElementNodes.TryGetValue(ownerId, out nodes) || nodes == null) return false;
                foreach (string n in nodes)
                {
                    // One shared node key is enough; comparison follows the set's comparer, which
                    // is case-insensitive when it comes from BelravelV194PanelNodes.
                    if (!string.IsNullOrWhiteSpace(n) && panelNodes.Contains(n)) return true;
                }
            }
            catch { }
            return false;
        }

        private void BelravelV194DiagFiltroQdcLeve(Element elemento, string etapa, List<string> antes, List<string> depois, long vizinhoId, List<string> nodes)
        {
        }
        private List<ConductorSummary> CorrigirCondutoresPorContinuidadeMesmoNo(GraphBuildResult graph, Element eletroduto, List<ConductorSummary> summaries)
        {
            try
            {
                // Fewer than two summaries leaves nothing to reconcile; a null list comes back as
                // a new empty list.
                if (graph == null || eletroduto == null || summaries == null || summaries.Count < 2) return summaries ?? new List<ConductorSummary>();

                long ownerId = BelravelIdInt(eletroduto.Id);
                List<string> nodes;
                if (!graph.ElementNodes.TryGetValue(ownerId, out nodes) || nodes == null || nodes.Count == 0)
                    return summaries;

                HashSet<string> nodesSet = new HashSet<string>(nodes.Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
                if (nodesSet.Count == 0) return summaries;

                // BELRAVEL v260: a correção por continuidade só pode ajudar o eletroduto que esta
                // ligado no QDC/painel.
                bool tocaPainelParaCorrecao = IsTrechoPertoDePainelParaCorrecaoContinuidade(graph, ownerId, nodesSet);
                // Only conduits that share a node with some panel are corrected; any other conduit
                // gets its summaries back untouched.
                if (!tocaPainelParaCorrecao) return summaries;

                // Distinct trimmed labels of the current summaries, compared case-insensitively;
                // fewer than two distinct labels stops the correction.
                List<string> labelsAtuais = summaries.Where(s => s != null).Select(s => SafeString(s.DisplayLabel).Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (labelsAtuais.Count < 2) return summaries;

                HashSet<string> setAtual = new HashSet<string>(labelsAtuais, StringComparer.OrdinalIgnoreCase);
                // The first flag is true when any label is not a numbers-plus-letter label (e.g.
                // "3"), the second when any label is one (e.g. "3,4P"); both must hold, so the set
                // has to mix both kinds.
                bool atualTemComandoComLetra = labelsAtuais.Any(x => !EhLabelComandoComLetra(x));
                bool atualTemLabelXPR = labelsAtuais.Any(x => EhLabelComandoComLetra(x));

                // v202: só faz merge quando a mesma fiação geral tente aparecer dividida
                // entre labels de comando normais e labels de PR/RET no mesmo ramo.
                if (!atualTemLabelXPR || !atualTemComandoComLetra) return summaries;

                foreach (ConductorSummary s in summaries.ToList())
                {
                    try
                    {
                        if (s == null) continue;
                        string label = SafeString(s.DisplayLabel).Trim();
                        // Only numbers-plus-letter labels with exactly one hot conductor and at
                        // least one return are candidates for correction.
                        if (!EhLabelComandoComLetra(label)) continue;
                        if (s.Hot != 1 || s.Return <= 0) continue;

                        // Procura outro eletroduto no mesmo nó lógico com exatamente o mesmo conjunto de labels
                        // e cujo resumo para este label seja fase sem retorno.
                        ConductorSummary melhorAtual = null;
                        int melhorScoreAtual = -1;

                        // Scans every graph element that shares at least one node key with this
                        // conduit and is a run carrier, re-running the strict segment analysis on
                        // each.
                        foreach (var item in graph.ElementNodes)
                        {
                            try
                            {
                                long otherId = item.Key;
                                if (otherId == ownerId || item.Value == null || item.Value.Count == 0) continue;

                                bool sharedNode = item.Value.Any(n => !string.IsNullOrWhiteSpace(n) && nodesSet.Contains(n));
                                if (!sharedNode) continue;

                                Element other;
                                if (!graph.Elements.TryGetValue(otherId, out other) || other == null) continue;
                                if (!IsRunCarrier(other)) continue;

                                SegmentAnalysisResult an = AnalyzeSelectedSegmentStrict(graph, other);
                                if (an == null || an.FinalLabels == null || an.FinalLabels.Count == 0) continue;

                                HashSet<string> setOutro = new HashSet<string>(CleanupAcceptedLabels(an.FinalLabels).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
                                // The neighbour's cleaned, trimmed final labels must equal the
                                // current label set exactly, ignoring case; a superset or subset
                                // is not enough.
                                if (!setOutro.SetEquals(setAtual)) continue;

                                ConductorSummary candidato = BuildConductorSummaryForSegment(graph, other, label);
                                if (candidato == null) continue;

                                // Mantém a regra do núcleo XPR: comandos com PR/RET continuam 2P por fase + Terra.
                                if (candidato.Hot < 2 || candidato.Return != 0) continue;

                                // Score favours hot count over neutral and ground, e.g. 2 hot, 0
                                // neutral, 1 ground scores 21 and 3 hot with 1 ground scores 31;
                                // with equal scores the first donor met in ElementNodes order is
                                // kept.
                                int score = candidato.Hot * 10 + Math.Max(0, candidato.Neutral) + Math.Max(0, candidato.Ground);
                                if (score > melhorScoreAtual)
                                {
                                    melhorScoreAtual = score;
                                    melhorAtual = candidato;
                                }
                            }
                            catch { }
                        }

                        if (melhorAtual == null) continue;

                        // The counts are written into the existing summary object, so the returned
                        // list, which holds the same objects, carries the change;
                        // PowerParallelPerPhase is raised to at least 1.
                        s.Hot = melhorAtual.Hot;
                        s.Neutral = melhorAtual.Neutral;
                        s.Ground = melhorAtual.Ground;
                        s.Return = melhorAtual.Return;
                        s.Parallel = melhorAtual.Parallel;
                        s.PowerParallelPerPhase = Math.Max(1, melhorAtual.PowerParallelPerPhase);
                        s.GroundCableSize = melhorAtual.GroundCableSize;
                        s.PreferirFaseComandoPorLetra = melhorAtual.PreferirFaseComandoPorLetra;
                        s.FasesExplicitas = melhorAtual.FasesExplicitas;
                    }
                    catch { }
                }
            }
            catch { }
            return summaries ?? new List<ConductorSummary>();
        }

        private bool EhLabelComandoComLetra(string label)
        {
            try
            {
                // Matches two or more comma-separated integers followed by exactly one letter,
                // spaces allowed: "3,4P" and "3, 4 p" match, "4P" (no comma) and "3,4PR" (two
                // letters) do not.
                if (string.IsNullOrWhiteSpace(label)) return false;
                // v202: PR/RET segue no mesmo elemento. Ex.: 3,4P.
                return System.Text.RegularExpressions.Regex.IsMatch(
                    label.Trim(),
                    @"^\d+(?:\s*,\s*\d+)+\s*[A-Za-z]\s*$",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            }
            catch { return false; }
        }

        private bool IsTrechoPertoDePainelParaCorrecaoContinuidade(GraphBuildResult graph, long ownerId, HashSet<string> nodesSet)
        {
            try
            {
                // Missing graph, empty node set or no panel node lists means the segment cannot be
                // near a panel.
                if (graph == null || nodesSet == null || nodesSet.Count == 0 || graph.PanelNodes == null || graph.PanelNodes.Count == 0)
                    return false;

                // Panel keys are trimmed and compared case-insensitively; the candidate keys are
                // trimmed before lookup as well.
                HashSet<string> panelNodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in graph.PanelNodes)
                {
                    if (kv.Value == null) continue;
                    foreach (string n in kv.Value)
                        if (!string.IsNullOrWhiteSpace(n)) panelNodes.Add(n.Trim());
                }

                if (panelNodes.Count == 0) return false;

                foreach (string n in nodesSet)
                {
                    if (!string.IsNullOrWhiteSpace(n) && panelNodes.Contains(n.Trim()))
                        return true;
                }
            }
            catch { }
            return false;
        }

        private List<ConductorSummary> FiltrarSummariesPorContinuidadeNoMesmoNo(GraphBuildResult graph, Element eletroduto, List<ConductorSummary> summaries)
        {
            try
            {
                // Needs at least three summaries and, below, at least three distinct labels, since
                // the result must keep two or more labels while dropping at least one.
                if (graph == null || eletroduto == null || summaries == null || summaries.Count < 3)
                    return summaries ?? new List<ConductorSummary>();

                List<string> labelsAtuais = summaries
                    .Where(s => s != null)
                    .Select(s => SafeString(s.DisplayLabel).Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (labelsAtuais.Count < 3) return summaries;

                // Só atua quando existe label de comando com letra.
                if (!labelsAtuais.Any(x => System.Text.RegularExpressions.Regex.IsMatch(x, @"^\s*\d+(?:\s*,\s*\d+)+\s*[A-Za-z]\s*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)))
                    return summaries;

                long ownerId = BelravelIdInt(eletroduto.Id);
                List<string> nodes;
                if (!graph.ElementNodes.TryGetValue(ownerId, out nodes) || nodes == null || nodes.Count == 0)
                    return summaries;

                HashSet<string> nodesSet = new HashSet<string>(nodes.Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
                if (nodesSet.Count == 0) return summaries;

                List<HashSet<string>> subConjuntosMesmoNo = new List<HashSet<string>>();
                // Collects the label sets of run carriers sharing a node with this conduit that
                // are proper subsets of the current labels, have at least two labels and include a
                // numbers-plus-letter label.
                foreach (var item in graph.ElementNodes)
                {
                    try
                    {
                        long otherId = item.Key;
                        if (otherId == ownerId || item.Value == null || item.Value.Count == 0) continue;

                        bool sharedNode = item.Value.Any(n => !string.IsNullOrWhiteSpace(n) && nodesSet.Contains(n));
                        if (!sharedNode) continue;

                        Element other;
                        if (!graph.Elements.TryGetValue(otherId, out other) || other == null) continue;
                        if (!IsRunCarrier(other)) continue;

                        SegmentAnalysisResult an = AnalyzeSelectedSegmentStrict(graph, other);
                        if (an == null || an.FinalLabels == null || an.FinalLabels.Count == 0) continue;

                        HashSet<string> cand = new HashSet<string>(CleanupAcceptedLabels(an.FinalLabels).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
                        // Sets with fewer than two labels, or as many labels as the current set or
                        // more, cannot be a proper subset worth keeping.
                        if (cand.Count < 2 || cand.Count >= labelsAtuais.Count) continue;

                        // Só corrige quando o trecho vizinho é claramente subconjunto da fiação atual.
                        HashSet<string> intersec = new HashSet<string>(cand, StringComparer.OrdinalIgnoreCase);
                        intersec.IntersectWith(labelsAtuais);
                        // The intersection must keep every neighbour label, meaning each one also
                        // appears in the current labels (ignoring case).
                        if (intersec.Count != cand.Count) continue;

                        if (!cand.Any(x => System.Text.RegularExpressions.Regex.IsMatch(x, @"^\s*\d+(?:\s*,\s*\d+)+\s*[A-Za-z]\s*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)))
                            continue;

                        subConjuntosMesmoNo.Add(cand);
                    }
                    catch { }
                }

                if (subConjuntosMesmoNo.Count == 0) return summaries;

                // Duplicate sets are merged by their naturally sorted joined key; the largest set
                // wins, and ties go to the key that sorts first case-insensitively. Example:
                // current {1, 2, 3, 4P} with neighbours {2, 3, 4P} and {3, 4P} picks {2, 3, 4P}.
                List<HashSet<string>> candidatos = subConjuntosMesmoNo
                    .GroupBy(c => string.Join("|", c.OrderBy(x => x, new NaturalLabelComparer())), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderByDescending(c => c.Count)
                    .ThenBy(c => string.Join("|", c.OrderBy(x => x, new NaturalLabelComparer())), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                HashSet<string> escolhido = candidatos.FirstOrDefault();
                if (escolhido == null || escolhido.Count == 0 || escolhido.Count >= labelsAtuais.Count)
                    return summaries;

                // Keeps summaries whose trimmed label is in the chosen set; several summaries with
                // the same label all stay.
                List<ConductorSummary> filtrados = summaries
                    .Where(s => s != null && escolhido.Contains(SafeString(s.DisplayLabel).Trim()))
                    .ToList();

                // The filtered list is used only if it keeps at least two summaries and drops at
                // least one; otherwise the original list is returned.
                if (filtrados.Count >= 2 && filtrados.Count < summaries.Count)
                    return filtrados;
            }
            catch { }
            return summaries ?? new List<ConductorSummary>();
        }


        // ================================================================
        //  BELRAVEL v274 - CACHE DE PONTOS DE CONEXÃO
        // ================================================================
        private List<XYZ> BelravelV274ObterPontosConexaoCache(Element elemento)
        {
            try
            {
                // A null element returns a fresh empty list that is not cached.
                if (elemento == null) return new List<XYZ>();
                long id = BelravelIdInt(elemento.Id);
                List<XYZ> cached;
                // A cache hit returns the cached list instance itself, so a caller that modifies
                // it changes what later calls for the same id receive.
                if (_belravelV274PontosConexao.TryGetValue(id, out cached)) return cached;

                List<XYZ> pontos = GetElementConnectionPointsSafe(elemento)
                    .Where(p => p != null)
                    .ToList();

                // Failsafe: se a Revit API não devolver conectores para o elemento,
                // mantém o centro como ponto único.
                if (pontos.Count == 0)
                {
                    XYZ c = GetElementCenter(elemento);
                    if (c != null) pontos.Add(c);
                }

                _belravelV274PontosConexao[id] = pontos;
                return pontos;
            }
            catch
            {
                // An exception returns a fresh empty list and caches nothing, so a later call for
                // the same element tries again.
                return new List<XYZ>();
            }
        }
    }
}
