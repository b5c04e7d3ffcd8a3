/*
 * Decides whether a control terminal belongs to a lighting label, and whether a given element lies
 * on a wiring path between matched controls, lights and panels of that label. Matching first
 * compares full labels, then command suffixes. A control with no base circuit of its own is
 * settled through graph paths, scored by the number of distinct owner elements each path crosses.
 * Two dictionaries are created lazily on first write and then reused across calls.
 * _belravelEscopoComandoSemCircuitoCache keeps the label resolved per control and suffix, and
 * _belravelPainelAlvoComandoCache keeps the target panel per control and label. The segment tests
 * run path searches between every candidate pair and report true as soon as one path passes
 * through the start element's owner id.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Graph-free match: true on an equal full label, or when the suffixes extracted from both
        /// sides agree and the control either has no BaseCircuit or has the same base as the wanted
        /// label.
        /// </summary>
        private bool ControlMatchesLightingLabel(TerminalAttachment control, string lightingLabel)
        {
            if (control == null || string.IsNullOrWhiteSpace(lightingLabel))
                return false;

            string wantedLabel = SafeString(lightingLabel).Trim();
            string wantedBase = ExtractBaseCircuit(wantedLabel);
            string wantedSuffix = ExtractCommandSuffixFromLabel(wantedLabel);

            // A full-label match wins before any suffix logic, so a control carrying the exact
            // label needs no base or suffix data.
            if (!string.IsNullOrWhiteSpace(control.Label) && StringEquals(control.Label, wantedLabel))
                return true;

            // An empty control BaseCircuit is accepted here for any base with the same suffix; the
            // scoped variant below narrows that case using the graph.
            return !string.IsNullOrWhiteSpace(wantedSuffix)
                && !string.IsNullOrWhiteSpace(control.CommandSuffix)
                && StringEquals(control.CommandSuffix, wantedSuffix)
                && (string.IsNullOrWhiteSpace(control.BaseCircuit)
                    || StringEquals(control.BaseCircuit, wantedBase));
        }

        /// <summary>
        /// Same rules as ControlMatchesLightingLabel, except that a control with a matching suffix
        /// but no BaseCircuit must be tied to one light label through the graph. Any exception
        /// yields false.
        /// </summary>
        private bool ControlMatchesLightingLabelScoped(GraphBuildResult graph, TerminalAttachment control, string lightingLabel)
        {
            try
            {
                if (control == null || string.IsNullOrWhiteSpace(lightingLabel))
                    return false;

                string wantedLabel = SafeString(lightingLabel).Trim();
                string wantedBase = ExtractBaseCircuit(wantedLabel);
                string targetSuffix = ExtractCommandSuffixFromLabel(wantedLabel);

                if (!string.IsNullOrWhiteSpace(control.Label) && StringEquals(control.Label, wantedLabel))
                    return true;

                // Without a suffix on both sides, no further match is possible once the full
                // labels differ.
                if (string.IsNullOrWhiteSpace(targetSuffix) || string.IsNullOrWhiteSpace(control.CommandSuffix) || !StringEquals(control.CommandSuffix, targetSuffix))
                    return false;

                // A control that has its own base circuit is decided only by comparing bases, with
                // no graph work.
                if (!string.IsNullOrWhiteSpace(control.BaseCircuit))
                    return StringEquals(control.BaseCircuit, wantedBase);

                // V2.6.0: comando sem extensão local não pode herdar circuito de um
                // mapeamento da mesma etiqueta em outro ambiente/cômodo. Primeiro tenta
                // resolver por conectividade real (etiqueta base → caminho da luz). Se a
                // rede ainda não resolver de forma única, usa a etiqueta completa do painel
                // mais próximo como fallback.
                if (graph == null || graph.Terminals == null || control.NodeKeys == null || control.NodeKeys.Count == 0)
                    return false;

                // The key uses terminal id and upper-cased suffix, not the wanted label. One
                // resolution per control therefore serves every later label query with that
                // suffix, and each query is compared against the cached label.
                string cacheKey = control.TerminalId.ToString(CultureInfo.InvariantCulture) + "|" + SafeString(control.CommandSuffix).Trim().ToUpperInvariant();
                string cachedTarget;
                if (_belravelEscopoComandoSemCircuitoCache != null && _belravelEscopoComandoSemCircuitoCache.TryGetValue(cacheKey, out cachedTarget))
                {
                    // A cached empty string records an unresolved or ambiguous control, which then
                    // fails every label without a second search.
                    return !string.IsNullOrWhiteSpace(cachedTarget) && StringEquals(cachedTarget, wantedLabel);
                }

                // Candidates are lighting terminals whose own label yields the same suffix and
                // which have nodes to search from.
                var lightCandidates = graph.Terminals
                    .Where(t => t != null && t.IsLighting && t.NodeKeys != null && t.NodeKeys.Count > 0 && StringEquals(ExtractCommandSuffixFromLabel(t.Label), targetSuffix))
                    .ToList();

                // V2.7.3: quando existe algum label exato na mesma rede/mesmo painel do comando,
                // a escolha do comando sem extensão local deve comparar essa etiqueta exata
                // com outras candidatas E usar a posição real do comando. Não basta pegar qualquer
                // etiqueta exata do painel; se o comando está mais perto da outra extensão no mesmo
                // circuito base, ele deve herdar essa extensão mais próxima.
                if (control.PanelElementId > 0
                    && lightCandidates.Any(t => t.PanelElementId == control.PanelElementId))
                {
                    // The narrowing applies only when at least one candidate shares the control's
                    // panel. Otherwise every candidate with the suffix stays in play.
                    lightCandidates = lightCandidates.Where(t => t.PanelElementId == control.PanelElementId).ToList();
                }

                // Holds the best score per distinct light label, compared case-insensitively,
                // where several lights with one label keep their smallest score.
                var bestByLabel = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var light in lightCandidates)
                {
                    string lightLabel = SafeString(light.Label).Trim();
                    if (string.IsNullOrWhiteSpace(lightLabel)) continue;

                    // Lights with no found path or no owner list are skipped and take no part in
                    // the scoring.
                    PathSearchResult pathToExactLabel = FindShortestPathBetweenNodeSets(graph, control.NodeKeys, light.NodeKeys);
                    if (pathToExactLabel == null || !pathToExactLabel.Found || pathToExactLabel.OwnerPath == null)
                        continue;

                    // Score is the number of distinct positive owner ids on the path. For example,
                    // owners [12, 12, 40, 0] give 2.
                    int ownerHops = pathToExactLabel.OwnerPath.Where(x => x > 0).Distinct().Count();
                    int oldScore;
                    if (!bestByLabel.TryGetValue(lightLabel, out oldScore) || ownerHops < oldScore)
                        bestByLabel[lightLabel] = ownerHops;
                }

                // Stays empty when no unique winner exists, so the method returns false for every
                // label.
                string resolvedLabel = string.Empty;

                // Se mesmo com filtro por painel não houver conectividade medida, bestByLabel pode vir vazio.
                // Nesse estado, podemos aceitar o label exato compatível do mesmo circuito/painel.
                if (bestByLabel.Count > 0)
                {
                    // A tie at the lowest score leaves the label unresolved. Scores {A:2, B:5}
                    // pick A, while {A:2, B:2} pick nothing.
                    int melhorScore = bestByLabel.Values.Min();
                    var melhoresRotulos = bestByLabel
                        .Where(kv => kv.Value == melhorScore)
                        .Select(kv => kv.Key)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    if (melhoresRotulos.Count == 1)
                    {
                        resolvedLabel = melhoresRotulos[0];
                    }
                }
                else
                {
                    // Fallback when no path was found at all: the control is tied to a label only
                    // if all remaining candidates carry that one label.
                    var uniqueCandidateLabels = lightCandidates
                        .Select(t => SafeString(t.Label).Trim())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (uniqueCandidateLabels.Count == 1)
                        resolvedLabel = uniqueCandidateLabels[0];
                }

                if (_belravelEscopoComandoSemCircuitoCache == null)
                    _belravelEscopoComandoSemCircuitoCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The result is stored even when empty, so an ambiguous outcome is also remembered
                // for this terminal and suffix.
                _belravelEscopoComandoSemCircuitoCache[cacheKey] = resolvedLabel ?? string.Empty;

                return !string.IsNullOrWhiteSpace(resolvedLabel) && StringEquals(resolvedLabel, wantedLabel);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the panel element id a control should be tied to for a label, or 0 when that
        /// cannot be settled. Results are cached per terminal and label, and any exception returns
        /// 0.
        /// </summary>
        private long ResolverPainelAlvoDoLabelParaControle(GraphBuildResult graph, TerminalAttachment control, string lightingLabel)
        {
            try
            {
                if (control == null) return 0;
                // A control already bound to a panel returns that panel at once, without using or
                // filling the cache.
                if (control.PanelElementId > 0) return control.PanelElementId;
                if (graph == null || graph.Terminals == null || string.IsNullOrWhiteSpace(lightingLabel)) return 0;

                // The label is upper-cased and the dictionary also ignores case, so labels
                // differing only in case share one entry.
                string cacheKey = control.TerminalId.ToString(CultureInfo.InvariantCulture) + "|" + SafeString(lightingLabel).Trim().ToUpperInvariant();
                long cachedPanel;
                if (_belravelPainelAlvoComandoCache != null && _belravelPainelAlvoComandoCache.TryGetValue(cacheKey, out cachedPanel))
                    return cachedPanel;

                // Only lights with exactly this label, a known panel and searchable nodes count
                // toward the choice.
                var lightsWithLabel = graph.Terminals
                    .Where(t => t != null && t.IsLighting)
                    .Where(t => t.PanelElementId > 0)
                    .Where(t => StringEquals(t.Label, lightingLabel))
                    .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                    .ToList();

                long resolvedPanel = 0;
                // One distinct panel settles the answer directly. Several panels are ranked by
                // path length from the control, and zero panels leave 0.
                var panelIds = lightsWithLabel.Select(t => t.PanelElementId).Distinct().ToList();

                // Regra segura: se o mesmo rótulo existe em apenas um painel no grafo,
                // o comando sem circuito herda esse painel. Isso impede, por exemplo,
                // comando na sala ser amarrado a uma extensão do mesmo rótulo no dormitório.
                if (panelIds.Count == 1)
                {
                    resolvedPanel = panelIds[0];
                }
                else if (panelIds.Count > 1 && control.NodeKeys != null && control.NodeKeys.Count > 0)
                {
                    // Each panel keeps the smallest distinct-owner count over its lights that the
                    // control can reach.
                    var scoreByPanel = new Dictionary<long, int>();
                    foreach (var light in lightsWithLabel)
                    {
                        var path = FindShortestPathBetweenNodeSets(graph, control.NodeKeys, light.NodeKeys);
                        if (path == null || !path.Found || path.OwnerPath == null)
                            continue;
                        int ownerHops = path.OwnerPath.Where(x => x > 0).Distinct().Count();
                        int old;
                        if (!scoreByPanel.TryGetValue(light.PanelElementId, out old) || ownerHops < old)
                            scoreByPanel[light.PanelElementId] = ownerHops;
                    }
                    if (scoreByPanel.Count > 0)
                    {
                        int melhor = scoreByPanel.Values.Min();
                        var candidatos = scoreByPanel.Where(kv => kv.Value == melhor).Select(kv => kv.Key).Distinct().ToList();
                        // As with labels, a tie between panels at the best score leaves the result
                        // at 0.
                        if (candidatos.Count == 1) resolvedPanel = candidatos[0];
                    }
                }

                if (_belravelPainelAlvoComandoCache == null)
                    _belravelPainelAlvoComandoCache = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                // A result of 0 is cached as well, so an unresolved control is not searched again
                // for this label.
                _belravelPainelAlvoComandoCache[cacheKey] = resolvedPanel;
                return resolvedPanel;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Picks the path search for a control. When a target panel resolves, the search runs only
        /// toward that panel; otherwise it reaches for any panel.
        /// </summary>
        private PathSearchResult ObterCaminhoControleAtePainelDoLabel(GraphBuildResult graph, TerminalAttachment control, string lightingLabel)
        {
            // Null input gives a fresh PathSearchResult instead of null, so callers can read it
            // without a null check.
            if (graph == null || control == null) return new PathSearchResult();
            long alvo = ResolverPainelAlvoDoLabelParaControle(graph, control, lightingLabel);
            if (alvo > 0)
            {
                // V2.8.4: truncamento real por QDC de destino.
                // Se o comando aponta para etiqueta exata no QDC X, o caminho
                // corta em X. Sem ramo fantasma: não usa painel genérico.
                return BelravelV284EncontrarCaminhoAtePainelReal(graph, control.NodeKeys, alvo);
            }
            return FindShortestPathToAnyPanel(graph, control.NodeKeys);
        }

        /// <summary>
        /// True if some parallel control device matching the label under the scoped rules has at
        /// least one node inside the given node set.
        /// </summary>
        private bool ComponentHasExactParallelControlLabel(GraphBuildResult graph, HashSet<string> componentNodes, string label)
        {
            if (graph == null || componentNodes == null || componentNodes.Count == 0 || string.IsNullOrWhiteSpace(label))
                return false;

            // ControlMatchesLightingLabelScoped runs before the NodeKeys test, so its graph search
            // and caching happen even for terminals later rejected for lacking nodes.
            return graph.Terminals.Any(t => t != null && t.IsControlDevice && t.IsParallelControl && ControlMatchesLightingLabelScoped(graph, t, label) && t.NodeKeys != null && t.NodeKeys.Any(n => componentNodes.Contains(n)));
        }

        /// <summary>
        /// Like ComponentHasExactParallelControlLabel, but only the single parallel control chosen
        /// by ObterParaleloMaisProximoDoQdc is tested against the node set.
        /// </summary>
        private bool ComponentHasNearestParallelControlLabel(GraphBuildResult graph, HashSet<string> componentNodes, string label)
        {
            if (graph == null || componentNodes == null || componentNodes.Count == 0 || string.IsNullOrWhiteSpace(label))
                return false;

            try
            {
                // Grouping by TerminalId keeps one entry per terminal when the graph lists the
                // same terminal more than once.
                var parallelControls = graph.Terminals
                    .Where(t => t != null && t.IsControlDevice && t.IsParallelControl)
                    .Where(t => ControlMatchesLightingLabelScoped(graph, t, label))
                    .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                    .GroupBy(t => t.TerminalId)
                    .Select(g => g.First())
                    .ToList();

                if (parallelControls.Count == 0)
                    return false;

                // Regra de paralelo: o paralelo pode estar em componente intermediário sem painel direto.
                // Como o circuito principal é tratado pela etiqueta exata, o paralelo oportunista não pode
                // ser descartado antes de saber se ele pode servir a um ramo da mesma etiqueta.
                TerminalAttachment feed = ObterParaleloMaisProximoDoQdc(graph, parallelControls, label, 0);
                // No chosen control, or one without nodes, counts as not present in the component.
                if (feed == null || feed.NodeKeys == null)
                    return false;

                return feed.NodeKeys.Any(n => componentNodes.Contains(n));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when any lighting terminal has a node in the set, whatever its label.
        /// </summary>
        private bool ComponentHasAnyLighting(GraphBuildResult graph, HashSet<string> componentNodes)
        {
            if (graph == null || componentNodes == null || componentNodes.Count == 0)
                return false;
            return graph.Terminals.Any(t => t != null && t.IsLighting && t.NodeKeys != null && t.NodeKeys.Any(n => componentNodes.Contains(n)));
        }

        /// <summary>
        /// True when any panel's node list shares a node with the set. Panels with a null list are
        /// skipped.
        /// </summary>
        private bool ComponentHasAnyPanel(GraphBuildResult graph, HashSet<string> componentNodes)
        {
            if (graph == null || componentNodes == null || componentNodes.Count == 0)
                return false;
            foreach (var panel in graph.PanelNodes)
            {
                List<string> nodes = panel.Value;
                if (nodes == null) continue;
                if (nodes.Any(n => componentNodes.Contains(n))) return true;
            }
            return false;
        }

        /// <summary>
        /// True when the start element's owner id lies on a path between some pair of parallel
        /// controls that match the label.
        /// </summary>
        private bool IsExactParallelToParallelPathSegment(GraphBuildResult graph, Element start, string label)
        {
            if (graph == null || start == null || string.IsNullOrWhiteSpace(label))
                return false;

            var parallelControls = graph.Terminals
                .Where(t => t != null && t.IsControlDevice && t.IsParallelControl)
                .Where(t => ControlMatchesLightingLabelScoped(graph, t, label))
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .ToList();

            // At least two matching controls are needed to form a pair.
            if (parallelControls.Count < 2)
                return false;

            // Every unordered pair is searched once (j starts after i), so n controls cost
            // n·(n−1)/2 path searches.
            for (int i = 0; i < parallelControls.Count; i++)
            {
                for (int j = i + 1; j < parallelControls.Count; j++)
                {
                    // The list is not grouped by terminal, so duplicate entries of one terminal
                    // are skipped here instead of being searched against themselves.
                    if (parallelControls[i].TerminalId == parallelControls[j].TerminalId)
                        continue;

                    PathSearchResult pathBetweenParallels = FindShortestPathBetweenNodeSets(graph, parallelControls[i].NodeKeys, parallelControls[j].NodeKeys);
                    if (pathBetweenParallels.Found && PathContainsOwner(pathBetweenParallels.OwnerPath, BelravelIdInt(start.Id)))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the start element lies on a path from a label-matched parallel control to a
        /// light carrying exactly that label.
        /// </summary>
        private bool IsExactParallelControlToLightPathSegment(GraphBuildResult graph, Element start, string label)
        {
            if (graph == null || start == null || string.IsNullOrWhiteSpace(label))
                return false;

            var parallelControls = graph.Terminals
                .Where(t => t != null && t.IsControlDevice && t.IsParallelControl)
                .Where(t => ControlMatchesLightingLabelScoped(graph, t, label))
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .GroupBy(t => t.TerminalId)
                .Select(g => g.First())
                .ToList();

            var lightsWithLabel = graph.Terminals
                .Where(t => t != null && t.IsLighting)
                .Where(t => StringEquals(t.Label, label))
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .ToList();

            if (parallelControls.Count == 0 || lightsWithLabel.Count == 0)
                return false;

            // Regra exata de paralelo: se a luz tem dois controles paralelos possíveis,
            // o controle que efetivamente abre/fecha o ramo é o primeiro controle encontrado na
            // árvore vinda do QDC de conforto. A etiqueta apenas define quais controles são candidatos.
            // O outro controle da mesma etiqueta deve parar no paralelo/barramento e não herdar sozinho o ramo.
            if (parallelControls.Count == 2)
            {
                // With exactly two matching controls, the one chosen by
                // ObterParaleloMaisProximoDoQdc is removed and only the other is tested against
                // the lights. If no choice is made, both stay. With three or more, all are tested.
                TerminalAttachment feed = ObterParaleloMaisProximoDoQdc(graph, parallelControls, label, 0);
                if (feed != null)
                {
                    var other = parallelControls.FirstOrDefault(t => t.TerminalId != feed.TerminalId);
                    if (other != null)
                        parallelControls = new List<TerminalAttachment>() { other };
                }
            }

            // Each remaining control is paired with each light, and the first path through the
            // start element returns true.
            foreach (var control in parallelControls)
            {
                foreach (var light in lightsWithLabel)
                {
                    PathSearchResult pathBetweenExactControlAndLight = FindShortestPathBetweenNodeSets(graph, control.NodeKeys, light.NodeKeys);
                    if (pathBetweenExactControlAndLight.Found && PathContainsOwner(pathBetweenExactControlAndLight.OwnerPath, BelravelIdInt(start.Id)))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the start element lies on a path from a non-parallel control that matches the
        /// label to a light with exactly that label. Terminals that
        /// BelravelV257TerminalEhIntermediario flags for the start's document are left out.
        /// </summary>
        private bool IsExactControlToLightPathSegment(GraphBuildResult graph, Element start, string label)
        {
            if (graph == null || start == null || string.IsNullOrWhiteSpace(label))
                return false;

            // Comando por etiqueta: NÃO usar paralelo.
            var controls = graph.Terminals
                .Where(t => t != null && t.IsControlDevice && !t.IsParallelControl && !BelravelV257TerminalEhIntermediario(start.Document, t.TerminalId))
                .Where(t => ControlMatchesLightingLabelScoped(graph, t, label))
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .ToList();

            var lightsWithLabel = graph.Terminals
                .Where(t => t != null && t.IsLighting)
                .Where(t => StringEquals(t.Label, label))
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .ToList();

            // Both a matching control and a labelled light are required, or no control-to-light
            // path exists to test.
            if (controls.Count == 0 || lightsWithLabel.Count == 0)
                return false;

            foreach (var control in controls)
            {
                foreach (var light in lightsWithLabel)
                {
                    // The path from BelravelV320EncontrarCaminhoControleLuzPreferido is tried
                    // first for each control and light pair.
                    var pathCmdLuz = BelravelV320EncontrarCaminhoControleLuzPreferido(graph, control, light, label);
                    if (pathCmdLuz != null && pathCmdLuz.Found)
                    {
                        // Contém start? → destaca.
                        if (PathContainsOwner(pathCmdLuz.OwnerPath, BelravelIdInt(start.Id)))
                            return true;
                        // Once that path is found, the panel-transit search below is skipped for
                        // this pair, even if the found path misses the start element.
                        continue;
                    }

                    // Target panel choice: a panel shared by control and light is used directly.
                    // Otherwise the resolved panel is used, unless the light sits on a different
                    // known panel, which cancels it.
                    long painelAlvo = 0;
                    if (control.PanelElementId > 0 && light.PanelElementId > 0 && control.PanelElementId == light.PanelElementId)
                    {
                        painelAlvo = control.PanelElementId;
                    }
                    else
                    {
                        painelAlvo = ResolverPainelAlvoDoLabelParaControle(graph, control, label);
                        if (painelAlvo > 0 && light.PanelElementId > 0 && light.PanelElementId != painelAlvo)
                            painelAlvo = 0;
                    }

                    PathSearchResult pathCmd = null;
                    if (painelAlvo > 0)
                    {
                        // The panel-transit search runs only with a target panel, so pairs without
                        // one are never tested here.
                        pathCmd = BelravelV313EncontrarCaminhoComTransitoNoPainel(graph, control.NodeKeys, light.NodeKeys, painelAlvo);
                        if (pathCmd != null && pathCmd.Found && PathContainsOwner(pathCmd.OwnerPath, BelravelIdInt(start.Id)))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Searches every distinct non-blank start node against every distinct non-blank end node,
        /// allowing jumps between nodes of the given panel. Returns the candidate with the fewest
        /// distinct positive owners.
        /// </summary>
        private PathSearchResult BelravelV313EncontrarCaminhoComTransitoNoPainel(GraphBuildResult graph, IEnumerable<string> startNodes, IEnumerable<string> endNodes, long painelElementId)
        {
            PathSearchResult best = new PathSearchResult();
            // Starts at int.MaxValue, so a candidate with a null OwnerPath (scored int.MaxValue)
            // can never be chosen.
            int bestScore = int.MaxValue;

            try
            {
                List<string> nosPainelLista;
                if (graph == null || startNodes == null || endNodes == null || painelElementId <= 0)
                    return best;
                if (graph.PanelNodes == null || !graph.PanelNodes.TryGetValue(painelElementId, out nosPainelLista) || nosPainelLista == null || nosPainelLista.Count < 2)
                    return best;

                // Blank panel node names are dropped, and the set ignores case. At least two
                // distinct nodes are needed for a jump inside the panel to mean anything.
                HashSet<string> nosPainel = new HashSet<string>(nosPainelLista.Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
                if (nosPainel.Count < 2)
                    return best;

                foreach (string startNode in startNodes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    foreach (string endNode in endNodes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        PathSearchResult candidate = BelravelV313EncontrarCaminhoOwnersComTransitoNoPainel(graph, startNode, endNode, nosPainel);
                        if (candidate == null || !candidate.Found)
                            continue;

                        int score = candidate.OwnerPath == null ? int.MaxValue : candidate.OwnerPath.Where(id => id > 0).Distinct().Count();
                        // The strict less-than keeps the first candidate found among equal scores,
                        // so the order of the input nodes decides ties.
                        if (score < bestScore)
                        {
                            bestScore = score;
                            best = candidate;
                        }
                    }
                }
            }
            catch
            {
                // Any exception discards a partial best and returns a fresh result.
                return new PathSearchResult();
            }

            return best;
        }

        /// <summary>
        /// Breadth-first search from one node to another over graph.Adjacency. Reaching any panel
        /// node lets the search jump to the panel's other nodes. Only the owner ids of the
        /// traversed edges are returned, in start-to-end order.
        /// </summary>
        private PathSearchResult BelravelV313EncontrarCaminhoOwnersComTransitoNoPainel(GraphBuildResult graph, string startNode, string endNode, HashSet<string> nosPainel)
        {
            PathSearchResult result = new PathSearchResult();

            try
            {
                if (graph == null || string.IsNullOrWhiteSpace(startNode) || string.IsNullOrWhiteSpace(endNode) || nosPainel == null || nosPainel.Count < 2)
                    return result;
                // Both end nodes must exist as adjacency keys. Otherwise no path is attempted.
                if (!graph.Adjacency.ContainsKey(startNode) || !graph.Adjacency.ContainsKey(endNode))
                    return result;

                Queue<string> queue = new Queue<string>();
                HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, string> prev = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // For each reached node, maps the node it came from and the owner of the edge used
                // to enter it. Together these let the path be rebuilt backward from the end.
                Dictionary<string, long> ownerUsed = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

                queue.Enqueue(startNode);
                // Nodes are marked visited when queued rather than when dequeued, so each node
                // enters the queue at most once and keeps its first (shortest-hop) parent.
                visited.Add(startNode);
                bool found = false;

                while (queue.Count > 0)
                {
                    string cur = queue.Dequeue();
                    // The goal is tested on dequeue. A start equal to the end is found at once
                    // with an empty owner list.
                    if (StringEquals(cur, endNode))
                    {
                        found = true;
                        break;
                    }

                    List<AdjEdge> outs;
                    if (graph.Adjacency.TryGetValue(cur, out outs) && outs != null)
                    {
                        foreach (AdjEdge edge in outs)
                        {
                            if (edge == null || string.IsNullOrWhiteSpace(edge.ToNode) || visited.Contains(edge.ToNode))
                                continue;
                            // Blank targets and nodes already seen are skipped, which keeps the
                            // search from looping on cycles.
                            visited.Add(edge.ToNode);
                            prev[edge.ToNode] = cur;
                            ownerUsed[edge.ToNode] = edge.OwnerElementId;
                            queue.Enqueue(edge.ToNode);
                        }
                    }

                    // Gateway do QDC: quando chega no barramento de um QDC, permite atravessar o aparelho
                    // do próprio painel para chegar até o terminal análogo no lado oposto/circuito do meio.
                    if (nosPainel.Contains(cur))
                    {
                        // Every other unvisited panel node that is also an adjacency key is queued
                        // in one step from the current panel node.
                        foreach (string painelNode in nosPainel)
                        {
                            if (string.IsNullOrWhiteSpace(painelNode) || StringEquals(painelNode, cur) || visited.Contains(painelNode))
                                continue;
                            if (!graph.Adjacency.ContainsKey(painelNode))
                                continue;
                            visited.Add(painelNode);
                            prev[painelNode] = cur;
                            // Owner 0 marks a jump inside the panel, so the reconstruction below
                            // leaves it out of the owner path.
                            ownerUsed[painelNode] = 0;
                            queue.Enqueue(painelNode);
                        }
                    }
                }

                if (!found)
                    return result;

                // Example: S reaches panel node P1 by owner 10, jumps to P2 with owner 0, then
                // reaches E by owner 20. Walking back from E collects [20, 10], which reverses to
                // [10, 20].
                List<long> owners = new List<long>();
                string nodeCur = endNode;
                while (!StringEquals(nodeCur, startNode))
                {
                    // A broken parent chain returns a fresh result instead of a partial path.
                    if (!prev.ContainsKey(nodeCur))
                        return new PathSearchResult();
                    long ownerUsedNow;
                    // Only positive owner ids are recorded, so panel jumps and edges without an
                    // owner add no entries.
                    if (ownerUsed.TryGetValue(nodeCur, out ownerUsedNow) && ownerUsedNow > 0)
                        owners.Add(ownerUsedNow);
                    nodeCur = prev[nodeCur];
                }
                owners.Reverse();

                result.Found = true;
                result.OwnerPath = owners;
                return result;
            }
            catch
            {
                return new PathSearchResult();
            }
        }

        /// <summary>
        /// True when the start element's owner id lies on a path between any two lights carrying
        /// exactly the label.
        /// </summary>
        private bool IsExactLightToLightPathSegment(GraphBuildResult graph, Element start, string label)
        {
            if (graph == null || start == null || string.IsNullOrWhiteSpace(label))
                return false;

            var lightsWithLabel = graph.Terminals
                .Where(t => t != null && t.IsLighting)
                .Where(t => StringEquals(t.Label, label))
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .ToList();

            // A single labelled light has no partner, so there is no light-to-light segment to
            // test.
            if (lightsWithLabel.Count < 2)
                return false;

            for (int i = 0; i < lightsWithLabel.Count; i++)
            {
                for (int j = i + 1; j < lightsWithLabel.Count; j++)
                {
                    // Each unordered pair of lights is searched once, and the first path through
                    // the start element ends the scan.
                    PathSearchResult pathBetweenLights = FindShortestPathBetweenNodeSets(graph, lightsWithLabel[i].NodeKeys, lightsWithLabel[j].NodeKeys);
                    if (pathBetweenLights.Found && PathContainsOwner(pathBetweenLights.OwnerPath, BelravelIdInt(start.Id)))
                        return true;
                }
            }

            return false;
        }
    }
}
