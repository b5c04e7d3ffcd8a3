/*
 * Narrows the circuit labels that a conduit-like element would receive when it sits at or next to
 * a panel (QDC), replacing them with a strictly smaller set taken from the circuit side away from
 * the panel. The main filter first checks whether the element is near the panel at all. It then
 * tries, in order, a reverse cut of the graph at the element, a copy from an immediate fitting, a
 * circuit-path filter and finally a scored scan of immediate neighbours, and it stops at the first
 * of these that yields fewer labels. Results are stored per element id in a shared cache. A shared
 * in-progress set stops the recursion that happens when neighbours are filtered through the same
 * method. The remaining methods are geometric helpers that measure endpoint distances between
 * elements and pick the conduit endpoint facing away from the nearest panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        // ==========================================================
        // V194 - QDC inteligente por vizinho imediato seguro
        // ----------------------------------------------------------
        // Estratégia conservadora:
        // 1) Calcula labels do elemento atual.
        // 2) Se o elemento estiver conectado ao QDC/painel, ou for curva/fitting
        //    tocando o QDC com os mesmos nós do QDC, procura vizinhos imediatos.
        // 3) Se existir vizinho imediato com labels EXATAMENTE subconjunto menor,
        //    mantém os labels do vizinho. Isso corrige E34/E33 -> E34.
        // 4) Evita vizinho em paralelo exatamente no mesmo conjunto de nós,
        //    porque isso pode aumentar labels indevidamente.
        // 5) Usa cache/stack para não recalcular em cascata devastadora.
        // ----------------------------------------------------------
        // IMPORTANTE: não altera cálculo de material, cabos, dutos, peças,
        // malha, coordenadas, Forma de Dutos nem BELRAVEL_Exportar_ModeloFiliCaboMalha.
        // Apenas prioriza o label local antes de atualizar parâmetros.
        // ==========================================================

        // V196 - QDC saída inteligente conservadora.
        // Evita vizinho paralelo amarrado demais ao painel e
        // tenta localizar o conjunto reverso pelo ramo downstream
        // mais provável antes das regras gerais de conexões/seções.
        // ==========================================================

        private List<string> BelravelV194FiltrarLabelsQdcPorVizinhoSeguro(GraphBuildResult graph, Autodesk.Revit.DB.Element elemento, List<string> labelsOriginais, string etapa)
        {
            // These three lists are created before the try so that the outer catch can still log
            // the nodes and labels gathered up to the point of failure.
            List<string> originais = new List<string>();
            List<string> nodesAtuais = new List<string>();
            List<string> depuracao = new List<string>();

            try
            {
                // Labels are trimmed, blanks are dropped and duplicates are removed ignoring case.
                // Every later size comparison counts against this normalized list, so a reduction
                // always means fewer distinct labels.
                originais = (labelsOriginais ?? new List<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Without a graph or an element nothing can be analysed, so the normalized labels
                // are returned and nothing is cached or pushed on the stack.
                if (graph == null || elemento == null)
                    return originais;

                long idAtual = BelravelIdInt(elemento.Id);

                // The cache and the in-progress set are instance fields shared across calls and
                // created lazily on first use.
                if (_belravelV194QdcLabelsCache == null)
                    _belravelV194QdcLabelsCache = new Dictionary<long, List<string>>();

                if (_belravelV194QdcLabelsStack == null)
                    _belravelV194QdcLabelsStack = new HashSet<long>();

                // A null cache entry counts as a miss. A hit returns a copy so that callers can
                // change their list without altering the stored one.
                List<string> cache;
                if (_belravelV194QdcLabelsCache.TryGetValue(idAtual, out cache) && cache != null)
                    return cache.ToList();

                // The id is still on the stack when a neighbour scan recurses back into an element
                // that is being analysed. Returning the plain labels here ends that cycle instead
                // of recursing without end.
                if (_belravelV194QdcLabelsStack.Contains(idAtual))
                    return originais;

                // From here on every return path must remove idAtual from the stack again; the
                // outer catch also does this.
                _belravelV194QdcLabelsStack.Add(idAtual);

                // A missing or null node list becomes empty, which later sends the element to the
                // exit for elements without nodes.
                if (!graph.ElementNodes.TryGetValue(idAtual, out nodesAtuais) || nodesAtuais == null)
                    nodesAtuais = new List<string>();

                nodesAtuais = nodesAtuais
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // BelravelV194PanelNodes supplies the node names that belong to panels. tocaPainel
                // means the element itself shares at least one of those nodes.
                HashSet<string> panelNodes = BelravelV194PanelNodes(graph);
                bool tocaPainel = nodesAtuais.Any(n => panelNodes.Contains(n));
                bool ehConexaoCurva = EhConexaoOuCurvaEletroduto(elemento);
                bool tocaConexaoQdc = false;

                try
                {
                    // tocaConexaoQdc becomes true when any other element sharing a node with this
                    // one itself touches a panel, that is, when the element is one step away from
                    // the panel.
                    foreach (string nAtual in nodesAtuais)
                    {
                        if (string.IsNullOrWhiteSpace(nAtual)) continue;
                        if (!graph.Adjacency.ContainsKey(nAtual)) continue;
                        if (graph.Adjacency[nAtual] == null) continue;

                        foreach (var ea in graph.Adjacency[nAtual])
                        {
                            if (ea == null) continue;
                            // Edges owned by the element itself are skipped so that it cannot
                            // count as its own neighbour.
                            if (ea.OwnerElementId == idAtual) continue;
                            if (!BelravelV194ElementoTocaPainel(graph, ea.OwnerElementId, panelNodes)) continue;
                            tocaConexaoQdc = true;
                            break;
                        }
                        if (tocaConexaoQdc) break;
                    }
                }
                catch
                {
                    // Any failure in this probe is treated as not touching, which only makes the
                    // filter less likely to act.
                    tocaConexaoQdc = false;
                }

                // V195: propaga o label para trechos que nascem antes do bloco QDC/caixa
                // e passam pelo painel, mas dependem de uma curva conectada ao cluster QDC.
                // Sem aceitar ramos somente de alimentação/alimentador antes do QDC.
                bool ligadoCurvaDoClusterQdc = BelravelV195ElementoLigadoACurvaDoClusterQdc(graph, idAtual, panelNodes);

                // Only three kinds of element go on: those touching the panel, fittings one step
                // from it, and elements tied to a fitting of the panel cluster. Everything else
                // keeps its labels.
                if (!(tocaPainel || (ehConexaoCurva && tocaConexaoQdc) || ligadoCurvaDoClusterQdc))
                {
                    // A "_CASCATA" suffix on etapa means the call came from a neighbour scan,
                    // where any element already on the stack short-circuits to its own labels. For
                    // that reason an unchanged cascade result is not stored as final, while an
                    // unchanged top-level result is cached.
                    if (string.IsNullOrEmpty(etapa) || etapa.IndexOf("_CASCATA", StringComparison.OrdinalIgnoreCase) < 0)
                        _belravelV194QdcLabelsCache[idAtual] = originais.ToList();

                    _belravelV194QdcLabelsStack.Remove(idAtual);
                    return originais;
                }

                // depuracao collects one diagnostic row per decision. The rows are written only at
                // exits that call BelravelV194GravarDiagFiltroQdcPontual.
                depuracao.Add(BelravelV194LinhaDiagFiltroQdc(
                    "INICIO", etapa, elemento, idAtual, tocaPainel, ehConexaoCurva, tocaConexaoQdc,
                    nodesAtuais, originais, null, -1, "", "", "", "", "", "Elemento em foco QDC/curva. Analisando vizinhos imediatos."));

                // V202: corte reverso pelo nó na saída do quadro, antes da cópia da curva imediata.
                if (BELRAVEL_V202_QDC_REVERSO_POR_CORTE_ATIVO && !ehConexaoCurva && originais.Count > 0 && (tocaPainel || tocaConexaoQdc || ligadoCurvaDoClusterQdc))
                {
                    // The reverse cut runs only when its switch is on, the element is not itself a
                    // fitting or curve, and it has labels. The panel condition repeats the gate
                    // above.
                    string reversoMotivo = "";
                    string reversoDetalhe = "";

                    List<string> labelsReverso = BelravelV202LabelsPorCorteReversoDoDispositivo(
                        graph, elemento, idAtual, originais, nodesAtuais,
                        out reversoMotivo, out reversoDetalhe);

                    // The cut result is accepted only if it is non-empty and strictly smaller than
                    // the current set; the cut method applies the same size rule itself.
                    bool reversoAceito = labelsReverso != null && labelsReverso.Count > 0 && labelsReverso.Count < originais.Count;

                    depuracao.Add(BelravelV194LinhaDiagFiltroQdc(
                        reversoAceito ? "APLICOU_REVERSO_CORTE" : "NAO_APLICOU_REVERSO_CORTE",
                        etapa, elemento, idAtual, tocaPainel, ehConexaoCurva, tocaConexaoQdc,
                        nodesAtuais, originais, labelsReverso ?? originais, -1, "", "", "",
                        "V202_REVERSO_CORTE", reversoDetalhe, reversoMotivo));

                    // An accepting stage logs its rows, caches the reduced set, pops the stack and
                    // returns the labels through CleanupAcceptedLabels. Each later accepting stage
                    // follows the same order.
                    if (reversoAceito)
                    {
                        BelravelV194GravarDiagFiltroQdcPontual(depuracao);
                        _belravelV194QdcLabelsCache[idAtual] = labelsReverso.ToList();
                        _belravelV194QdcLabelsStack.Remove(idAtual);
                        return CleanupAcceptedLabels(labelsReverso);
                    }
                }

                // =====================================================
                // V200 - CORREÇÃO CURVA IMEDIATA NA SAÍDA QDC
                // -----------------------------------------------------
                // Regra provada no caso Pavimento Tipo:
                // - A incidência na saída do quadro é feita por eletroduto + curva curta.
                // - O segmento em E24/E25 é medido; a curva diz: "tenho acima+esquerda atrás".
                // - Para montar E25_1L + 3IP + 3IN + T do ramo atual,
                //   devemos copiar o conjunto labels->nodes da curva imediata.
                // - Isso evita seguir o caminho inverso ao clicar em E25 e evita herdar
                //   conjuntos quaternários de tronco por preferência muito cedo.
                // =====================================================
                if (BELRAVEL_V200_QDC_SAIDA_COPIA_CURVA_IMEDIATA_ATIVO && !ehConexaoCurva && originais.Count > 0 && (tocaPainel || tocaConexaoQdc || ligadoCurvaDoClusterQdc))
                {
                    // The immediate-fitting stage reports the fitting's element id, the path it
                    // followed and a detail text. An id of zero or less means no fitting was used,
                    // which also skips the shared-node lookup in the diagnostic row.
                    long depCurvaOwnerId;
                    string depCurvaDetalhe;
                    List<string> depCurvaCaminho;

                    List<string> labelsCurvaImediata = BelravelV200LabelsDaCurvaImediataNaSaidaQdc(
                        graph, elemento, idAtual, originais, nodesAtuais, panelNodes, etapa,
                        out depCurvaOwnerId, out depCurvaCaminho, out depCurvaDetalhe);

                    depuracao.Add(BelravelV194LinhaDiagFiltroQdc(
                        labelsCurvaImediata != null && labelsCurvaImediata.Count > 0 ? "APLICOU_CURVA_IMEDIATA" : "NAO_APLICOU_CURVA_IMEDIATA",
                        etapa,
                        elemento,
                        idAtual,
                        tocaPainel,
                        ehConexaoCurva,
                        tocaConexaoQdc,
                        nodesAtuais,
                        originais,
                        labelsCurvaImediata ?? originais,
                        depCurvaOwnerId,
                        "Conexão/curva imediata",
                        "",
                        depCurvaCaminho != null ? string.Join(" | ", depCurvaCaminho) : "",
                        "V200_CURVA_IMEDIATA",
                        depCurvaOwnerId > 0 ? BelravelV187SharedNodes(graph, idAtual, depCurvaOwnerId) : "",
                        depCurvaDetalhe));

                    // As with the cut, only a strictly smaller set is taken. An equal or larger
                    // fitting set is only logged, and the next stage runs.
                    if (labelsCurvaImediata != null && labelsCurvaImediata.Count > 0 && labelsCurvaImediata.Count < originais.Count)
                    {
                        // The fitting's id is recorded as the source of the reduced labels for
                        // this element. A failure here is ignored so it cannot block the
                        // reduction.
                        try { if (depCurvaOwnerId > 0) _belravelV203QdcSummarySourceByOwner[idAtual] = depCurvaOwnerId; } catch { }
                        BelravelV194GravarDiagFiltroQdcPontual(depuracao);
                        _belravelV194QdcLabelsCache[idAtual] = labelsCurvaImediata.ToList();
                        _belravelV194QdcLabelsStack.Remove(idAtual);
                        return CleanupAcceptedLabels(labelsCurvaImediata);
                    }
                }

                // V198 diagnóstico: mantém rastreio.
                if (BELRAVEL_V199_FILTRO_CAMINHO_CIRCUITO_ATIVO)
                {
                    // The circuit-path filter reports through v198Aplicou whether it acted. Both
                    // that flag and a strictly smaller set are required for acceptance.
                    bool v198Aplicou;
                    string v198Detalhe;

                    List<string> labelsV198 = BelravelV199FiltrarLabelsPorCaminhoCircuitoSeguro(
                        graph,
                        elemento,
                        originais,
                        etapa,
                        out v198Aplicou,
                        out v198Detalhe);

                    if (v198Aplicou && labelsV198 != null && labelsV198.Count > 0 && labelsV198.Count < originais.Count)
                    {
                        depuracao.Add(BelravelV194LinhaDiagFiltroQdc(
                            "APLICOU_CAMINHO", etapa, elemento, idAtual, tocaPainel, ehConexaoCurva, tocaConexaoQdc,
                            nodesAtuais, originais, labelsV198, -1, "", "", "", "", "",
                            v198Detalhe));

                        BelravelV194GravarDiagFiltroQdcPontual(depuracao);
                        _belravelV194QdcLabelsCache[idAtual] = labelsV198.ToList();
                        _belravelV194QdcLabelsStack.Remove(idAtual);
                        return CleanupAcceptedLabels(labelsV198);
                    }

                    // A rejected path result is logged only when the filter gave a reason.
                    if (!string.IsNullOrWhiteSpace(v198Detalhe))
                    {
                        depuracao.Add(BelravelV194LinhaDiagFiltroQdc(
                            "NAO_APLICOU_CAMINHO", etapa, elemento, idAtual, tocaPainel, ehConexaoCurva, tocaConexaoQdc,
                            nodesAtuais, originais, labelsV198 ?? originais, -1, "", "", "", "", "",
                            v198Detalhe));
                    }
                }

                // The neighbour scan needs at least six labels; with five, for example, the
                // element keeps them. The earlier stages have no such threshold and can still
                // reduce smaller sets.
                if (originais.Count < 6)
                {
                    depuracao.Add(BelravelV194LinhaDiagFiltroQdc(
                        "NAO_APLICOU", etapa, elemento, idAtual, tocaPainel, ehConexaoCurva, tocaConexaoQdc,
                        nodesAtuais, originais, originais, -1, "", "", "", "", "",
                        "Poucos labels no elemento atual para correção conservadora V196 (<6)."));
                    BelravelV194GravarDiagFiltroQdcPontual(depuracao);

                    if (string.IsNullOrEmpty(etapa) || etapa.IndexOf("_CASCATA", StringComparison.OrdinalIgnoreCase) < 0)
                        _belravelV194QdcLabelsCache[idAtual] = originais.ToList();

                    _belravelV194QdcLabelsStack.Remove(idAtual);
                    return originais;
                }

                // V195: usa os nodes locais já lidos pelo grafo, sem depender do método privado
                // ColetarNodesDoElementoAtual, que varia conforme a versão/assinatura.
                if (nodesAtuais.Count == 0)
                {
                    // Without nodes no neighbour can be found, so the labels are kept, and cached
                    // unless this is a cascade call.
                    depuracao.Add(BelravelV194LinhaDiagFiltroQdc(
                        "NAO_APLICOU", etapa, elemento, idAtual, tocaPainel, ehConexaoCurva, tocaConexaoQdc,
                        nodesAtuais, originais, originais, -1, "", "", "", "", "", "Elemento sem nodes no grafo."));
                    BelravelV194GravarDiagFiltroQdcPontual(depuracao);
                    if (string.IsNullOrEmpty(etapa) || etapa.IndexOf("_CASCATA", StringComparison.OrdinalIgnoreCase) < 0)
                        _belravelV194QdcLabelsCache[idAtual] = originais.ToList();
                    _belravelV194QdcLabelsStack.Remove(idAtual);
                    return originais;
                }

                // This case-insensitive set is used for the subset test of each neighbour.
                HashSet<string> setOriginal = new HashSet<string>(originais, StringComparer.OrdinalIgnoreCase);

                // Objetivo aqui não é qualquer ramo menor: é o menor ramo downstream antes do QDC,
                // incluindo casos em que o ramo E24_2 toca painel por ser branch direto do QDC.
                List<string> melhorLabels = null;
                // A lower score wins, and Int32.MaxValue means no candidate has been found yet.
                int melhorScore = Int32.MaxValue;
                long melhorOwner = -1;
                string melhorMotivo = "";
                // Neighbour ids already analysed are tracked here, so an element sharing two nodes
                // with the current one is scored only once.
                HashSet<long> visitadosViz = new HashSet<long>();

                foreach (string node in nodesAtuais)
                {
                    if (string.IsNullOrWhiteSpace(node)) continue;
                    if (!graph.Adjacency.ContainsKey(node)) continue;
                    if (graph.Adjacency[node] == null) continue;

                    foreach (var edge in graph.Adjacency[node])
                    {
                        try
                        {
                            if (edge == null) continue;
                            if (edge.OwnerElementId == idAtual) continue; // evita branches do eletroduto no mesmo elemento

                            long idViz = edge.OwnerElementId;
                            // Ids of zero or less are skipped. An id is marked before it is
                            // analysed, so even a neighbour that later throws is not retried.
                            if (idViz <= 0 || visitadosViz.Contains(idViz)) continue;
                            visitadosViz.Add(idViz);

                            Autodesk.Revit.DB.Element vizinho;
                            if (!graph.Elements.TryGetValue(idViz, out vizinho) || vizinho == null)
                            {
                                depuracao.Add(BelravelV194LinhaDiagFiltroQdc(
                                    "VIZINHO", etapa, elemento, idAtual, tocaPainel, ehConexaoCurva, tocaConexaoQdc,
                                    nodesAtuais, originais, null, idViz, "", "", "", "", "",
                                    "Vizinho não encontrado em graph.Elements."));
                                continue;
                            }

                            // Panels and terminal devices are refused outright; only conduits and
                            // fittings may lend their labels.
                            bool vizinhoPainel = IsPanelLike(vizinho);
                            bool vizinhoTerminal = IsTerminalDevice(vizinho);
                            bool vizinhoCurva = EhConexaoOuCurvaEletroduto(vizinho);
                            bool vizinhoTocaPainel = BelravelV194ElementoTocaPainel(graph, idViz, panelNodes);

                            List<string> nodesViz;
                            graph.ElementNodes.TryGetValue(idViz, out nodesViz);
                            nodesViz = (nodesViz ?? new List<string>())
                                .Where(x => !string.IsNullOrWhiteSpace(x))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            string motivo = "";
                            List<string> labsLimpos = new List<string>();

                            if (vizinhoPainel)
                            {
                                motivo = "Recusado: vizinho é painel/QDC.";
                            }
                            else if (vizinhoTerminal)
                            {
                                motivo = "Recusado: vizinho é terminal/dispositivo.";
                            }
                            else
                            {
                                SegmentAnalysisResult sVizLimpo = null;
                                // The neighbour's labels come from the strict segment analysis. If
                                // that analysis throws or gives no labels, labsLimpos stays empty
                                // and the neighbour is refused.
                                try { sVizLimpo = AnalyzeSelectedSegmentStrict(graph, vizinho); } catch { }
                                if (sVizLimpo != null && sVizLimpo.FinalLabels != null)
                                {
                                    labsLimpos = sVizLimpo.FinalLabels
                                        .Where(x => !string.IsNullOrWhiteSpace(x))
                                        .Select(x => x.Trim())
                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                        .ToList();

                                    // V195: vizinho também passa pela regra anti-alimentador+IN.
                                    // Ex.: no C_Pavimento_Tipo, um vizinho E7 resolvia "A + IN",
                                    // e poderia contaminar descendentes como E24_2L + 1A + 2IP + 1IN.
                                    // A N não entra no label do eletroduto, mas pode ser usada como seção.
                                    try { labsLimpos = BelravelV194FiltrarLabelsQdcPorVizinhoSeguro(graph, vizinho, labsLimpos, etapa + "_CASCATA"); } catch { }
                                }

                                // After the recursive cascade pass the neighbour's set may itself
                                // have shrunk. A failed recursion leaves the set from the segment
                                // analysis.
                                if (labsLimpos.Count == 0)
                                {
                                    motivo = "Recusado: vizinho sem labels.";
                                }
                                else if (labsLimpos.Count >= originais.Count)
                                {
                                    motivo = "Recusado: vizinho não tem conjunto menor.";
                                }
                                else
                                {
                                    // Every neighbour label must appear in the current set; a
                                    // single extra label rejects the neighbour.
                                    bool subset = true;
                                    foreach (string lb in labsLimpos)
                                    {
                                        if (!setOriginal.Contains(lb)) { subset = false; break; }
                                    }

                                    if (!subset)
                                    {
                                        motivo = "Recusado: labels do vizinho não são subconjunto EXATO do atual.";
                                    }
                                    else
                                    {
                                        // "Same nodes" means equal distinct node counts with every
                                        // current node found in the neighbour's list ignoring
                                        // case, that is, a parallel run between the same points.
                                        bool mesmosNos = nodesAtuais.Count == nodesViz.Count && nodesAtuais.All(x => nodesViz.Contains(x, StringComparer.OrdinalIgnoreCase));

                                        // A parallel run is refused when either side touches the
                                        // panel, so the +5000 below only ever applies to parallel
                                        // runs away from the panel.
                                        if (mesmosNos && (tocaPainel || vizinhoTocaPainel))
                                        {
                                            motivo = "Recusado: vizinho paralelo com os mesmos nós perto do QDC.";
                                        }
                                        else
                                        {
                                            // The score is 100 per label plus penalties: +5000 for
                                            // a parallel run, +30 for a fitting and +500 for
                                            // touching the panel. For example, a 3-label fitting
                                            // touching the panel scores 300+30+500 = 830 and loses
                                            // to a 4-label conduit away from it, which scores 400.
                                            int score = labsLimpos.Count * 100;
                                            if (mesmosNos) score += 5000;
                                            if (vizinhoCurva) score += 30;
                                            if (vizinhoTocaPainel) score += 500;

                                            motivo = "Aceito como candidato exato. Score=" + score.ToString(System.Globalization.CultureInfo.InvariantCulture);

                                            // Strict less-than keeps the first neighbour met on a
                                            // tie, so adjacency order decides between equal
                                            // scores.
                                            if (score < melhorScore)
                                            {
                                                melhorScore = score;
                                                melhorLabels = labsLimpos.ToList();
                                                melhorOwner = idViz;
                                                melhorMotivo = motivo;
                                            }
                                        }
                                    }
                                }
                            }

                            // Every neighbour, whether accepted or refused, gets a diagnostic row
                            // with its category, name, nodes, flags, shared nodes and reason.
                            depuracao.Add(BelravelV194LinhaDiagFiltroQdc(
                                "VIZINHO", etapa, elemento, idAtual, tocaPainel, ehConexaoCurva, tocaConexaoQdc,
                                nodesAtuais, originais, labsLimpos, idViz,
                                vizinho.Category != null ? vizinho.Category.Name : "", vizinho.Name,
                                string.Join(" | ", nodesViz),
                                (vizinhoPainel ? "PAINEL " : "") + (vizinhoTerminal ? "TERMINAL " : "") + (vizinhoCurva ? "CURVA " : "") + (vizinhoTocaPainel ? "TOCA_QDC" : ""),
                                BelravelV187SharedNodes(graph, idAtual, idViz),
                                motivo));
                        }
                        catch (Exception exViz)
                        {
                            // An error on one neighbour is logged, and the scan moves on to the
                            // next edge.
                            depuracao.Add(BelravelV194LinhaDiagFiltroQdc(
                                "ERRO_VIZINHO", etapa, elemento, idAtual, tocaPainel, ehConexaoCurva, tocaConexaoQdc,
                                nodesAtuais, originais, null, edge != null ? edge.OwnerElementId : -1, "", "", "", "", "",
                                exViz.Message));
                        }
                    }
                }

                // The best neighbour list must still be non-empty and strictly smaller. It is then
                // cached and returned directly.
                if (melhorLabels != null && melhorLabels.Count > 0 && melhorLabels.Count < originais.Count)
                {
                    depuracao.Add(BelravelV194LinhaDiagFiltroQdc(
                        "APLICOU", etapa, elemento, idAtual, tocaPainel, ehConexaoCurva, tocaConexaoQdc,
                        nodesAtuais, originais, melhorLabels, melhorOwner, "", "", "", "", "",
                        "Escolhido vizinho imediato. " + melhorMotivo));
                    BelravelV194GravarDiagFiltroQdcPontual(depuracao);
                    _belravelV194QdcLabelsCache[idAtual] = melhorLabels.ToList();
                    _belravelV194QdcLabelsStack.Remove(idAtual);
                    return melhorLabels;
                }

                // Reaching this point means no stage reduced the set.
                depuracao.Add(BelravelV194LinhaDiagFiltroQdc(
                    "NAO_APLICOU", etapa, elemento, idAtual, tocaPainel, ehConexaoCurva, tocaConexaoQdc,
                    nodesAtuais, originais, originais, -1, "", "", "", "", "",
                    "Nenhum vizinho imediato aceito como subconjunto menor."));
                BelravelV194GravarDiagFiltroQdcPontual(depuracao);

                if (string.IsNullOrEmpty(etapa) || etapa.IndexOf("_CASCATA", StringComparison.OrdinalIgnoreCase) < 0)
                    _belravelV194QdcLabelsCache[idAtual] = originais.ToList();

                _belravelV194QdcLabelsStack.Remove(idAtual);
                return originais;
            }
            catch (Exception exGeral)
            {
                try
                {
                    // This diagnostic row is best effort; a failure while writing it is swallowed.
                    depuracao.Add(BelravelV194LinhaDiagFiltroQdc(
                        "ERRO_GERAL", etapa, elemento, elemento != null ? BelravelIdInt(elemento.Id) : -1, false, false, false,
                        nodesAtuais, originais, originais, -1, "", "", "", "", "", exGeral.Message));
                    BelravelV194GravarDiagFiltroQdcPontual(depuracao);
                }
                catch { }

                try
                {
                    // The id is popped so that a later call for this element is not mistaken for a
                    // cycle.
                    if (elemento != null)
                        _belravelV194QdcLabelsStack.Remove(BelravelIdInt(elemento.Id));
                }
                catch { }

                // The caller's list is returned exactly as passed, not the normalized copy, or an
                // empty list when it was null. Nothing is cached on this path.
                return labelsOriginais ?? new List<string>();
            }
        }



        // V202 - CORTE REVERSO POR NÓ NA SAÍDA DO QUADRO
        // Correção conservadora apenas para o caso físico em que o “eletroduto” da saída do QDC
        // pertence ao lado downstream/dispositivos, e não ao lado onde está o bloco QDC.
        //
        // Regra: remove o eletroduto temporariamente do grafo e compara os dois lados derivados
        // do nó usado pelo elemento. O lado que contém o painel é o lado QDC. Os labels do outro
        // lado podem ser herdados SOMENTE se forem menos que os labels atuais e formarem
        // subconjunto deles ou uma redução forte.
        private List<string> BelravelV202LabelsPorCorteReversoDoDispositivo(GraphBuildResult graph, Autodesk.Revit.DB.Element elemento, long ownerId, List<string> labelsAtuais, List<string> nodesAtuais, out string motivo, out string detalhe)
        {
            // The method always returns a list, which is empty when nothing is accepted. motivo
            // and detalhe explain the outcome for the caller's diagnostic row.
            motivo = "V202: não aplicado.";
            detalhe = "";
            List<string> vazio = new List<string>();

            try
            {
                // A cut needs at least two nodes on the element, because it splits the graph
                // between them.
                if (graph == null || elemento == null || labelsAtuais == null || labelsAtuais.Count == 0 || nodesAtuais == null || nodesAtuais.Count < 2)
                {
                    motivo = "V202: dados insuficientes para corte reverso.";
                    return vazio;
                }

                // Labels are compared as a trimmed, case-insensitive set, so its count is the
                // number of distinct labels.
                HashSet<string> labelsOrigSet = new HashSet<string>(
                    labelsAtuais.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()),
                    StringComparer.OrdinalIgnoreCase);

                if (labelsOrigSet.Count == 0)
                {
                    motivo = "V202: labels atuais vazios.";
                    return vazio;
                }

                List<string> nodesBase = nodesAtuais
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The node count is checked again after blanks and duplicates are removed, since
                // that can leave fewer than two.
                if (nodesBase.Count < 2)
                {
                    motivo = "V202: elemento sem dois nós para cortar.";
                    return vazio;
                }

                List<string> melhorLabels = null;
                int melhorScore = Int32.MaxValue;
                string melhorDetalhe = "";
                string melhorMotivo = "";

                // Every unordered pair of the element's nodes is tried. Three nodes, for example,
                // give the pairs (0,1), (0,2) and (1,2).
                for (int xa = 0; xa < nodesBase.Count; xa++)
                {
                    for (int xb = xa + 1; xb < nodesBase.Count; xb++)
                    {
                        string nodeA = nodesBase[xa];
                        string nodeB = nodesBase[xb];

                        // Each side is the set of nodes reachable from one end while skipping
                        // edges owned by the element, as if the element were removed. The end
                        // itself is added in case the walk returns nothing.
                        HashSet<string> compA = CollectReachableNodesSkippingOwner(graph, nodeA, ownerId);
                        HashSet<string> compB = CollectReachableNodesSkippingOwner(graph, nodeB, ownerId);

                        if (compA == null) compA = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        if (compB == null) compB = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        compA.Add(nodeA);
                        compB.Add(nodeB);

                        bool aTocaPainel = ComponentHasAnyPanel(graph, compA);
                        bool bTocaPainel = ComponentHasAnyPanel(graph, compB);

                        // The terminal labels found on each side are the sets the conduit could
                        // inherit.
                        HashSet<string> labelsA = ColetarLabelsTerminaisNosNodes(graph, compA);
                        HashSet<string> labelsB = ColetarLabelsTerminaisNosNodes(graph, compB);

                        // If exactly one side holds a panel, the other side's labels become the
                        // candidate. If neither side does, the side with fewer labels is used. If
                        // both sides hold a panel, or the counts are equal, the pair yields
                        // nothing.
                        List<string> candidato = null;
                        string ladoEscolhido = "";

                        // O lado QDC é o que toca painel. O lado sem painel é candidato ao label downstream.
                        if (aTocaPainel && !bTocaPainel && labelsB.Count > 0)
                        {
                            candidato = labelsB.ToList();
                            ladoEscolhido = "B_SEM_PAINEL";
                        }
                        else if (bTocaPainel && !aTocaPainel && labelsA.Count > 0)
                        {
                            candidato = labelsA.ToList();
                            ladoEscolhido = "A_SEM_PAINEL";
                        }
                        else if (!aTocaPainel && !bTocaPainel && labelsA.Count > 0 && labelsB.Count > 0)
                        {
                            // Fallback conservador: se nenhum lado toca painel, usa o lado com menos labels.
                            // Isso ajuda casos de corte em eletroduto intermediário; a validação abaixo
                            // ainda exige subconjunto ou redução forte.
                            if (labelsA.Count < labelsB.Count)
                            {
                                candidato = labelsA.ToList();
                                ladoEscolhido = "A_MENOR_SEM_PAINEL_CLARO";
                            }
                            else if (labelsB.Count < labelsA.Count)
                            {
                                candidato = labelsB.ToList();
                                ladoEscolhido = "B_MENOR_SEM_PAINEL_CLARO";
                            }
                        }

                        // A pair without a candidate only adds a note to detalhe, which
                        // accumulates across pairs.
                        if (candidato == null || candidato.Count == 0)
                        {
                            detalhe += "Par " + nodeA + "/" + nodeB + ": sem candidato; A_Painel=" + aTocaPainel + ";B_Painel=" + bTocaPainel + ";A_Labels=" + labelsA.Count + ";B_Labels=" + labelsB.Count + " | ";
                            continue;
                        }

                        // The candidate is cleaned, deduplicated and sorted with
                        // NaturalLabelComparer, so an accepted list comes back in natural order.
                        List<string> candidatoLimpo = CleanupAcceptedLabels(candidato)
                            .Where(x => !string.IsNullOrWhiteSpace(x))
                            .Select(x => x.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(x => x, new NaturalLabelComparer())
                            .ToList();

                        // As in the caller, the candidate must be strictly smaller than the
                        // current set.
                        if (candidatoLimpo.Count == 0 || candidatoLimpo.Count >= labelsOrigSet.Count)
                        {
                            detalhe += "Par " + nodeA + "/" + nodeB + ": candidato recusado por tamanho; Candidato=" + string.Join("/", candidatoLimpo) + " | ";
                            continue;
                        }

                        bool subset = candidatoLimpo.All(x => labelsOrigSet.Contains(x));
                        // A strong reduction means at most max(2, n/2) labels, using integer
                        // division. With 7 current labels, a 3-label candidate qualifies because
                        // max(2,3) = 3, but a 4-label one does not.
                        bool reducaoForte = candidatoLimpo.Count <= Math.Max(2, labelsOrigSet.Count / 2);

                        // Segurança principal: só aceita label que é subconjunto do elemento atual
                        // ou que represente uma redução forte; fora do subconjunto o score é penalizado.
                        if (!subset && !reducaoForte)
                        {
                            detalhe += "Par " + nodeA + "/" + nodeB + ": candidato recusado; Subset=" + subset + ";ReducaoForte=" + reducaoForte + ";Candidato=" + string.Join("/", candidatoLimpo) + " | ";
                            continue;
                        }

                        // The score is 100 per label, +60 if the candidate is not a subset, -25
                        // for the side tag, plus the label-count gap between the two sides. All
                        // four side tags set above contain SEM_PAINEL, so the -25 applies to every
                        // scored candidate. For example, a 2-label subset with sides of 2 and 6
                        // labels scores 200-25+4 = 179.
                        int score = candidatoLimpo.Count * 100;
                        if (!subset) score += 60;
                        if (ladoEscolhido.IndexOf("SEM_PAINEL", StringComparison.OrdinalIgnoreCase) >= 0) score -= 25;
                        score += Math.Abs(labelsA.Count - labelsB.Count);

                        // Strict less-than keeps the earliest node pair on a tie.
                        if (score < melhorScore)
                        {
                            melhorScore = score;
                            melhorLabels = candidatoLimpo;
                            melhorDetalhe = "Par=" + nodeA + "/" + nodeB
                                + ";Lado=" + ladoEscolhido
                                + ";A_Painel=" + aTocaPainel
                                + ";B_Painel=" + bTocaPainel
                                + ";A_Labels=" + string.Join("/", labelsA.OrderBy(x => x, new NaturalLabelComparer()))
                                + ";B_Labels=" + string.Join("/", labelsB.OrderBy(x => x, new NaturalLabelComparer()))
                                + ";Subset=" + subset
                                + ";Score=" + score.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            melhorMotivo = "V202: aplicado corte reverso. O eletroduto herdou os labels do lado downstream/dispositivos, não do lado QDC.";
                        }
                    }
                }

                // On success detalhe is replaced by the winning pair's summary, and the per-pair
                // notes are dropped.
                if (melhorLabels != null && melhorLabels.Count > 0)
                {
                    motivo = melhorMotivo;
                    detalhe = melhorDetalhe;
                    return melhorLabels;
                }

                // This fallback detail is used only when no pair added a note.
                if (string.IsNullOrWhiteSpace(detalhe))
                    detalhe = "Nenhum par de nós gerou lado downstream menor.";

                motivo = "V202: nenhum corte reverso aceito.";
                return vazio;
            }
            catch (Exception ex)
            {
                // Any exception yields an empty list with its type and message in motivo, so the
                // caller moves on to its next stage.
                motivo = "V202_ERRO: " + ex.GetType().Name + " - " + ex.Message;
                return vazio;
            }
        }


        // V206 - SELEÇÃO DE VIZINHO FÍSICO DA SAÍDA PARA NÓS NÃO COMPARTILHADOS
        // Calcula a menor distância geométrica entre os pontos extremos do elemento atual e o outro eletroduto.
        private double BelravelV206DistanciaMinimaEntrePontosDoElementoFt(Autodesk.Revit.DB.Element a, Autodesk.Revit.DB.Element b)
        {
            // Every point of one element is compared with every point of the other, and the
            // smallest distance is kept, in Revit internal units (feet). double.MaxValue means no
            // distance could be measured, so it compares as farther than any real distance.
            try
            {
                if (a == null || b == null) return double.MaxValue;

                List<Autodesk.Revit.DB.XYZ> pontosA = BelravelV206PontosBasicosElemento(a);
                List<Autodesk.Revit.DB.XYZ> pontosB = BelravelV206PontosBasicosElemento(b);
                if (pontosA == null || pontosB == null || pontosA.Count == 0 || pontosB.Count == 0)
                    return double.MaxValue;

                double melhor = double.MaxValue;
                foreach (Autodesk.Revit.DB.XYZ pa in pontosA)
                {
                    if (pa == null) continue;
                    foreach (Autodesk.Revit.DB.XYZ pb in pontosB)
                    {
                        if (pb == null) continue;
                        double d = pa.DistanceTo(pb);
                        if (d < melhor) melhor = d;
                    }
                }

                return melhor;
            }
            catch { return double.MaxValue; }
        }

        /// <summary>
        /// Collects the points used for distance checks: both curve ends for line-based elements,
        /// the location point for point-based ones, and the element centre only when neither gave a
        /// point. Errors leave whatever was already collected, and the list is never null.
        /// </summary>
        private List<Autodesk.Revit.DB.XYZ> BelravelV206PontosBasicosElemento(Autodesk.Revit.DB.Element e)
        {
            List<Autodesk.Revit.DB.XYZ> pts = new List<Autodesk.Revit.DB.XYZ>();
            try
            {
                if (e == null) return pts;

                Autodesk.Revit.DB.LocationCurve locCurve = e.Location as Autodesk.Revit.DB.LocationCurve;
                if (locCurve != null && locCurve.Curve != null)
                {
                    try
                    {
                        Autodesk.Revit.DB.XYZ p0 = locCurve.Curve.GetEndPoint(0);
                        Autodesk.Revit.DB.XYZ p1 = locCurve.Curve.GetEndPoint(1);
                        if (p0 != null) pts.Add(p0);
                        if (p1 != null) pts.Add(p1);
                    }
                    catch { }
                }

                Autodesk.Revit.DB.LocationPoint locPt = e.Location as Autodesk.Revit.DB.LocationPoint;
                if (locPt != null && locPt.Point != null)
                    pts.Add(locPt.Point);

                if (pts.Count == 0)
                {
                    Autodesk.Revit.DB.XYZ c = GetElementCenter(e);
                    if (c != null) pts.Add(c);
                }
            }
            catch { }
            return pts;
        }


        // V208 - ANCORAGEM GEOMÉTRICA DO PONTO DE SAÍDA DO QDC
        // Com um QDC localizado, usa a extremidade do eletroduto mais afastada do centro do QDC.
        // Sem QDC, usa a extremidade mais alta, pois o eletroduto sobe a prumada.
        private Autodesk.Revit.DB.XYZ BelravelV208ObterCentroPainelMaisProximo(GraphBuildResult graph, Autodesk.Revit.DB.Element elemento, HashSet<string> panelNodes, List<string> nodesAtuais)
        {
            // Picks the panel centre nearest to the element's centre, preferring panels that share
            // a node with the element. Returns null when there are no panel entries or the element
            // has no centre.
            try
            {
                if (graph == null || elemento == null || graph.PanelNodes == null || graph.PanelNodes.Count == 0)
                    return null;

                Autodesk.Revit.DB.XYZ pPecaUltra = GetElementCenter(elemento);
                if (pPecaUltra == null)
                    return null;

                Autodesk.Revit.DB.XYZ melhor = null;
                double melhorDist = double.MaxValue;

                // graph.PanelNodes maps a panel element id to its node names. The id is used to
                // fetch the panel element so its centre can be measured.
                foreach (var kv in graph.PanelNodes)
                {
                    Autodesk.Revit.DB.Element panelElem = null;
                    if (graph.Elements == null || !graph.Elements.TryGetValue(kv.Key, out panelElem) || panelElem == null)
                        continue;

                    Autodesk.Revit.DB.XYZ pPainelScan = GetElementCenter(panelElem);
                    if (pPainelScan == null)
                        continue;

                    bool candidatoTocaNoQdc = false;
                    try
                    {
                        // A panel counts as touching when any of its nodes appears among the
                        // element's nodes, compared ignoring case.
                        if (nodesAtuais != null && kv.Value != null)
                        {
                            foreach (string n in kv.Value)
                            {
                                if (!string.IsNullOrWhiteSpace(n) && nodesAtuais.Contains(n, StringComparer.OrdinalIgnoreCase))
                                {
                                    candidatoTocaNoQdc = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch { }

                    double d = pPecaUltra.DistanceTo(pPainelScan);
                    // A touching panel has 1000 mm, converted to feet (about 3.28 ft), taken off
                    // its distance. For example, a non-touching panel 2.0 ft away loses to a
                    // touching one 4.5 ft away, since 4.5 - 3.28 = 1.22.
                    if (candidatoTocaNoQdc)
                        d -= MmToFeet(1000.0);

                    // Strict less-than keeps the first panel found on a tie.
                    if (d < melhorDist)
                    {
                        melhorDist = d;
                        melhor = pPainelScan;
                    }
                }

                return melhor;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the conduit end taken as the panel exit: the endpoint farther from the nearest
        /// panel centre or, when no panel is found, the higher endpoint, with ties going to the
        /// start point. Elements without a location curve or with missing endpoints fall back to
        /// their centre, as does any exception.
        /// </summary>
        private Autodesk.Revit.DB.XYZ BelravelV208ObterPontoSaidaVerticalQdc(GraphBuildResult graph, Autodesk.Revit.DB.Element elemento, HashSet<string> panelNodes, List<string> nodesAtuais)
        {
            try
            {
                Autodesk.Revit.DB.LocationCurve lc = elemento != null ? elemento.Location as Autodesk.Revit.DB.LocationCurve : null;
                if (lc == null || lc.Curve == null)
                    return GetElementCenter(elemento);

                Autodesk.Revit.DB.XYZ p0 = lc.Curve.GetEndPoint(0);
                Autodesk.Revit.DB.XYZ p1 = lc.Curve.GetEndPoint(1);
                if (p0 == null || p1 == null)
                    return GetElementCenter(elemento);

                Autodesk.Revit.DB.XYZ painel = BelravelV208ObterCentroPainelMaisProximo(graph, elemento, panelNodes, nodesAtuais);
                if (painel != null)
                {
                    double d0 = p0.DistanceTo(painel);
                    double d1 = p1.DistanceTo(painel);
                    // For example, ends lying 0.5 ft and 3 ft from the panel centre give the 3 ft
                    // end, the one facing away from the panel.
                    return (d0 >= d1) ? p0 : p1;
                }

                // Fallback: o ramo da saída sempre sobe a prumada; usa a extremidade mais alta.
                return (p0.Z >= p1.Z) ? p0 : p1;
            }
            catch
            {
                return GetElementCenter(elemento);
            }
        }

    }
}
