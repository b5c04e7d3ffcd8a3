/*
 * Works out which electrical panel, by element id or by name, a wire segment or circuit label
 * belongs to, by walking the connectivity graph in GraphBuildResult outward from the start
 * element's nodes. The label resolvers try several strategies in turn: a label that points to a
 * single panel, the panel nearest the segment, a majority vote of matching terminals whose path
 * passes through the segment, and the nearest matching terminal. "Nearest" always means fewest
 * graph hops first, from BuildNodeDistanceMap, then straight-line distance. Terminal lookups,
 * terminal-to-panel paths and panel names are cached in instance fields, so they persist between
 * calls. Any failure becomes 0 or an empty string instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Returns the panel element id for a label, or 0 when no strategy finds one. The order is:
        /// a unique exact terminal match, then the panel nearest the start segment, then the
        /// nearest terminal that matches one of the lookup variants.
        /// </summary>
        private long ResolvePanelElementIdForLabel(GraphBuildResult graph, Element start, string rawLabel)
        {
            // A null graph or start yields 0 at once, so callers only need to test for a positive
            // result.
            if (graph == null || start == null) return 0;

            try
            {
                // Se a própria etiqueta já resolve para um painel único, use isso.
                if (!string.IsNullOrWhiteSpace(rawLabel) && graph.Terminals != null)
                {
                    // Terminals without a positive PanelElementId are ignored. Distinct makes
                    // several terminals on the same panel count as one: two "P1C30" terminals both
                    // on panel 501 give [501] and return 501, while terminals on 501 and 502 are
                    // ambiguous and fall through to the next stage.
                    var termMatches = graph.Terminals
                        .Where(t => t != null &&
                                    t.PanelElementId > 0 &&
                                    StringEquals(SafeString(t.Label).Trim(), SafeString(rawLabel).Trim()))
                        .Select(t => t.PanelElementId)
                        .Distinct()
                        .ToList();

                    if (termMatches.Count == 1)
                        return termMatches[0];
                }

                // Depois, use o segmento foco.
                long elained = ResolveNearestPanelElementIdForSegment(graph, start);
                // elained is 0 when the start has no graph nodes or no panel can be reached or
                // measured, so only a positive id ends the search here.
                if (elained > 0) return elained;

                // Por fim, cruza as etiquetas de busca com painéis/terminais próximos.
                if (!string.IsNullOrWhiteSpace(rawLabel))
                {
                    // The lookup variants are compared with both Label and BaseCircuit of each
                    // terminal, not only with the raw text.
                    var lookupLabels = BuildCircuitLookupLabels(rawLabel);
                    long fromLabel = ResolvePanelElementIdByNearestMatchingTerminal(graph, start, lookupLabels);
                    if (fromLabel > 0) return fromLabel;
                }
            }
            catch { }

            // An exception in any stage ends up here and looks the same to the caller as finding
            // no panel.
            return 0;
        }

        /// <summary>
        /// Returns the display name of an already resolved panel id and memoizes it per id in
        /// _belravelNomePainelPorIdCache. The element comes from graph.Elements if present,
        /// otherwise from the start element's document. The name comes from GetPanelName, falling
        /// back to the element's Name. Empty results are cached too, so an unnamed panel is not
        /// looked up again.
        /// </summary>
        private string BelravelV325ObterNomePainelPorIdResolvido(GraphBuildResult graph, Element start, long panelElementId)
        {
            try
            {
                // Non-positive ids are rejected before the cache is read or written.
                if (panelElementId <= 0) return string.Empty;

                string cached;
                // A cached empty string counts as a hit, so a panel that had no name once stays
                // empty for as long as the cache lives.
                if (_belravelNomePainelPorIdCache != null && _belravelNomePainelPorIdCache.TryGetValue(panelElementId, out cached))
                    return cached ?? string.Empty;

                Element panelEl = null;
                Element tmp;
                // The graph's own element map is used before asking the document, which avoids a
                // document lookup for panels already collected.
                if (graph != null && graph.Elements != null && graph.Elements.TryGetValue(panelElementId, out tmp))
                    panelEl = tmp;

                if (panelEl == null && start != null && start.Document != null)
                {
                    try { panelEl = start.Document.GetElement(BelravelElementId(panelElementId)); }
                    catch { panelEl = null; }
                }

                string name = string.Empty;
                if (panelEl != null)
                {
                    try { name = SafeString(GetPanelName(panelEl)).Trim(); }
                    catch { name = string.Empty; }
                    // GetPanelName may return blank for an element, so the element's Name is used
                    // as the second choice.
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        try { name = SafeString(panelEl.Name).Trim(); }
                        catch { name = string.Empty; }
                    }
                }

                // The cache is created on first store, which is why the read above checks for
                // null.
                if (_belravelNomePainelPorIdCache == null)
                    _belravelNomePainelPorIdCache = new Dictionary<long, string>();
                _belravelNomePainelPorIdCache[panelElementId] = name ?? string.Empty;
                return name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns a panel name for a label. Unlike the id resolver it needs a non-blank label, and
        /// it tries the nearest panel for the segment first, then the majority of matching
        /// terminals whose path to their panel passes through the start element, then the nearest
        /// matching terminal. Returns "" when all of these fail.
        /// </summary>
        private string ResolvePanelNameForLabel(GraphBuildResult graph, Element start, string rawLabel)
        {
            if (graph == null || start == null || string.IsNullOrWhiteSpace(rawLabel)) return "";

            try
            {
                var lookupLabels = BuildCircuitLookupLabels(rawLabel);
                var candidates = new List<string>();
                // startInt is the owner id checked against each terminal's path, so a terminal
                // only votes when its wiring runs through this element.
                long startInt = BelravelIdInt(start.Id);

                // A etiqueta P1C30 fica amarrada ao painel P1, mas o trecho 30VA.1 mais
                // próximo pode pertencer fisicamente a outro painel. Por isso o nome do
                // painel vem primeiro do segmento/trajeto caminhado.
                string nearest = ResolveNearestPanelNameForSegment(graph, start);
                if (!string.IsNullOrWhiteSpace(nearest)) return nearest;

                foreach (TerminalAttachment t in graph.Terminals)
                {
                    if (t == null) continue;
                    // A terminal qualifies when its Label or its BaseCircuit equals any lookup
                    // variant.
                    if (!lookupLabels.Any(x => StringEquals(t.Label, x) || StringEquals(t.BaseCircuit, x))) continue;

                    // The terminal-to-panel path comes from the per-terminal cache, so repeated
                    // label resolutions do not search the graph again.
                    PathSearchResult path = BelravelV277ObterCaminhoTerminalPainel(graph, t);
                    // Terminals without a found path, or without a panel name, add no vote.
                    if (path != null && path.Found && PathContainsOwner(path.OwnerPath, startInt) && !string.IsNullOrWhiteSpace(t.PanelName))
                        candidates.Add(t.PanelName.Trim());
                }

                // Picks the most frequent name. For example, candidates ["P1", "p1", "P2"] give
                // "P1" with two votes.
                string selected = SelecionarPainelMaisProvavel(candidates);
                if (!string.IsNullOrWhiteSpace(selected)) return selected;

                string fallback = ResolvePanelNameByNearestMatchingTerminal(graph, start, lookupLabels);
                if (!string.IsNullOrWhiteSpace(fallback)) return fallback;
            }
            catch { }

            return "";
        }


        /// <summary>
        /// Returns the id of the panel closest to the start element. A breadth-first walk of up to
        /// 120 hops from the start's nodes gives each panel its smallest hop count over its nodes.
        /// The smallest straight-line distance to any positioned panel node is kept as well, and
        /// candidates are ranked by hops, then distance, then id. Returns 0 when nothing qualifies.
        /// </summary>
        private long ResolveNearestPanelElementIdForSegment(GraphBuildResult graph, Element start)
        {
            try
            {
                if (graph == null || start == null || graph.PanelNodes == null || graph.PanelNodes.Count == 0) return 0;
                long startInt = BelravelIdInt(start.Id);
                // The start element must own at least one graph node, because the hop search has
                // nowhere to begin otherwise.
                if (!graph.ElementNodes.ContainsKey(startInt) || graph.ElementNodes[startInt] == null || graph.ElementNodes[startInt].Count == 0) return 0;

                // Node keys are deduplicated without regard to case, matching the comparer of the
                // distance map.
                var startNodes = graph.ElementNodes[startInt].Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (startNodes.Count == 0) return 0;
                var depthByNode = BuildNodeDistanceMap(graph, startNodes, 120);
                XYZ startCenter = GetElementCenter(start);
                var candidates = new List<Tuple<int, double, long>>();

                foreach (var kv in graph.PanelNodes)
                {
                    try
                    {
                        Element el = null;
                        if (graph.Elements != null && graph.Elements.ContainsKey(kv.Key)) el = graph.Elements[kv.Key];
                        // int.MaxValue and double.MaxValue act as "not reached" and "not measured"
                        // until a node improves them.
                        int nodeHops = int.MaxValue;
                        double distalsafo = double.MaxValue;
                        foreach (string nodeKey in kv.Value ?? new List<string>())
                        {
                            try
                            {
                                if (string.IsNullOrWhiteSpace(nodeKey)) continue;
                                int hops;
                                if (depthByNode.TryGetValue(nodeKey, out hops)) nodeHops = Math.Min(nodeHops, hops);
                                if (startCenter != null && graph.Nodes.ContainsKey(nodeKey) && graph.Nodes[nodeKey] != null && graph.Nodes[nodeKey].Position != null)
                                {
                                    double d = startCenter.DistanceTo(graph.Nodes[nodeKey].Position);
                                    if (d < distalsafo) distalsafo = d;
                                }
                            }
                            catch { }
                        }
                        // When none of the panel's nodes has a position, the distance to the panel
                        // element's center is used instead, so a panel out of hop range can still
                        // be ranked by geometry.
                        if (distalsafo == double.MaxValue && el != null && startCenter != null)
                        {
                            try
                            {
                                var center = GetElementCenter(el);
                                if (center != null) distalsafo = startCenter.DistanceTo(center);
                            }
                            catch { }
                        }
                        // A panel stays a candidate if it was reached or measured. Unreached
                        // panels keep int.MaxValue hops and therefore sort after every reached
                        // one.
                        if (nodeHops < int.MaxValue || distalsafo < double.MaxValue)
                            candidates.Add(Tuple.Create(nodeHops, distalsafo, kv.Key));
                    }
                    catch { }
                }

                // Example: A has 3 hops and distance 10, B has 3 hops and distance 4, C is
                // unreached and 1 away; the result is B. With no candidates, FirstOrDefault gives
                // 0.
                return candidates.OrderBy(x => x.Item1).ThenBy(x => x.Item2).ThenBy(x => x.Item3).Select(x => x.Item3).FirstOrDefault();
            }
            catch { return 0; }
        }

        /// <summary>
        /// Ranks terminals instead of panels. Only terminals matching a lookup label and carrying a
        /// positive PanelElementId are considered, hops are searched only up to 80, and the
        /// winner's panel id is returned. There is no element-center fallback, so a terminal needs
        /// a reachable or positioned node to qualify.
        /// </summary>
        private long ResolvePanelElementIdByNearestMatchingTerminal(GraphBuildResult graph, Element start, List<string> lookupLabels)
        {
            try
            {
                if (graph == null || start == null || lookupLabels == null || lookupLabels.Count == 0) return 0;
                long startInt = BelravelIdInt(start.Id);
                if (!graph.ElementNodes.ContainsKey(startInt) || graph.ElementNodes[startInt] == null || graph.ElementNodes[startInt].Count == 0) return 0;

                var startNodes = graph.ElementNodes[startInt].Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (startNodes.Count == 0) return 0;
                var depthByNode = BuildNodeDistanceMap(graph, startNodes, 80);
                var candidates = new List<Tuple<int, double, long>>();
                XYZ startCenter = GetElementCenter(start);

                foreach (TerminalAttachment t in graph.Terminals)
                {
                    try
                    {
                        if (t == null || t.PanelElementId <= 0 || t.NodeKeys == null || t.NodeKeys.Count == 0) continue;
                        if (!lookupLabels.Any(x => StringEquals(t.Label, x) || StringEquals(t.BaseCircuit, x))) continue;
                        int nodeHops = int.MaxValue;
                        double distalsafo = double.MaxValue;
                        foreach (string nodeKey in t.NodeKeys)
                        {
                            try
                            {
                                if (string.IsNullOrWhiteSpace(nodeKey)) continue;
                                int hops;
                                if (depthByNode.TryGetValue(nodeKey, out hops)) nodeHops = Math.Min(nodeHops, hops);
                                if (startCenter != null && graph.Nodes.ContainsKey(nodeKey) && graph.Nodes[nodeKey] != null && graph.Nodes[nodeKey].Position != null)
                                {
                                    double d = startCenter.DistanceTo(graph.Nodes[nodeKey].Position);
                                    if (d < distalsafo) distalsafo = d;
                                }
                            }
                            catch { }
                        }
                        if (nodeHops < int.MaxValue || distalsafo < double.MaxValue)
                            candidates.Add(Tuple.Create(nodeHops, distalsafo, t.PanelElementId));
                    }
                    catch { }
                }

                // When hops and distance tie, the smaller panel id wins, so the result does not
                // depend on the order of the terminals.
                return candidates.OrderBy(x => x.Item1).ThenBy(x => x.Item2).ThenBy(x => x.Item3).Select(x => x.Item3).FirstOrDefault();
            }
            catch { return 0; }
        }

        /// <summary>
        /// Name counterpart of ResolveNearestPanelElementIdForSegment, with the same 120-hop
        /// ranking. Panels missing from graph.Elements, or whose GetPanelName is blank, are skipped
        /// before any distance work. Final ties are broken by name, ignoring case.
        /// </summary>
        private string ResolveNearestPanelNameForSegment(GraphBuildResult graph, Element start)
        {
            try
            {
                if (graph == null || start == null || graph.PanelNodes == null || graph.PanelNodes.Count == 0) return "";
                long startInt = BelravelIdInt(start.Id);
                if (!graph.ElementNodes.ContainsKey(startInt) || graph.ElementNodes[startInt] == null || graph.ElementNodes[startInt].Count == 0) return "";

                var startNodes = graph.ElementNodes[startInt].Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (startNodes.Count == 0) return "";
                var depthByNode = BuildNodeDistanceMap(graph, startNodes, 120);
                XYZ startCenter = GetElementCenter(start);
                var candidates = new List<Tuple<int, double, string>>();

                foreach (var kv in graph.PanelNodes)
                {
                    try
                    {
                        Element el = null;
                        if (graph.Elements != null && graph.Elements.ContainsKey(kv.Key)) el = graph.Elements[kv.Key];
                        // Without an element in graph.Elements the name is empty, and the next
                        // line drops the panel.
                        string name = SafeString(el != null ? GetPanelName(el) : "");
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        int nodeHops = int.MaxValue;
                        double distalsafo = double.MaxValue;
                        foreach (string nodeKey in kv.Value ?? new List<string>())
                        {
                            try
                            {
                                if (string.IsNullOrWhiteSpace(nodeKey)) continue;
                                int hops;
                                if (depthByNode.TryGetValue(nodeKey, out hops)) nodeHops = Math.Min(nodeHops, hops);
                                if (startCenter != null && graph.Nodes.ContainsKey(nodeKey) && graph.Nodes[nodeKey] != null && graph.Nodes[nodeKey].Position != null)
                                {
                                    double d = startCenter.DistanceTo(graph.Nodes[nodeKey].Position);
                                    if (d < distalsafo) distalsafo = d;
                                }
                            }
                            catch { }
                        }
                        if (distalsafo == double.MaxValue && el != null && startCenter != null)
                        {
                            try
                            {
                                var center = GetElementCenter(el);
                                if (center != null) distalsafo = startCenter.DistanceTo(center);
                            }
                            catch { }
                        }
                        if (nodeHops < int.MaxValue || distalsafo < double.MaxValue)
                            candidates.Add(Tuple.Create(nodeHops, distalsafo, name));
                    }
                    catch { }
                }

                // The blank filter and the ?? "" ensure the caller gets "" rather than null when
                // no panel qualifies.
                return candidates.Where(x => !string.IsNullOrWhiteSpace(x.Item3)).OrderBy(x => x.Item1).ThenBy(x => x.Item2).ThenBy(x => x.Item3, StringComparer.OrdinalIgnoreCase).Select(x => x.Item3).FirstOrDefault() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Name counterpart of ResolvePanelElementIdByNearestMatchingTerminal. It uses the
        /// terminal's own trimmed PanelName instead of an element id, so terminals without a panel
        /// name are skipped.
        /// </summary>
        private string ResolvePanelNameByNearestMatchingTerminal(GraphBuildResult graph, Element start, List<string> lookupLabels)
        {
            try
            {
                if (graph == null || start == null || lookupLabels == null || lookupLabels.Count == 0) return "";
                long startInt = BelravelIdInt(start.Id);
                if (!graph.ElementNodes.ContainsKey(startInt) || graph.ElementNodes[startInt] == null || graph.ElementNodes[startInt].Count == 0) return "";
                var startNodes = graph.ElementNodes[startInt].Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (startNodes.Count == 0) return "";
                var depthByNode = BuildNodeDistanceMap(graph, startNodes, 80);
                var candidates = new List<Tuple<int, double, string>>();
                XYZ startCenter = GetElementCenter(start);

                foreach (TerminalAttachment t in graph.Terminals)
                {
                    try
                    {
                        // Terminals need a panel name and at least one node key to take part in
                        // the ranking.
                        if (t == null || string.IsNullOrWhiteSpace(t.PanelName) || t.NodeKeys == null || t.NodeKeys.Count == 0) continue;
                        if (!lookupLabels.Any(x => StringEquals(t.Label, x) || StringEquals(t.BaseCircuit, x))) continue;
                        int nodeHops = int.MaxValue;
                        double distalsafo = double.MaxValue;
                        foreach (string nodeKey in t.NodeKeys)
                        {
                            try
                            {
                                if (string.IsNullOrWhiteSpace(nodeKey)) continue;
                                int hops;
                                if (depthByNode.TryGetValue(nodeKey, out hops)) nodeHops = Math.Min(nodeHops, hops);
                                if (startCenter != null && graph.Nodes.ContainsKey(nodeKey) && graph.Nodes[nodeKey] != null && graph.Nodes[nodeKey].Position != null)
                                {
                                    double d = startCenter.DistanceTo(graph.Nodes[nodeKey].Position);
                                    if (d < distalsafo) distalsafo = d;
                                }
                            }
                            catch { }
                        }
                        if (nodeHops < int.MaxValue || distalsafo < double.MaxValue)
                            candidates.Add(Tuple.Create(nodeHops, distalsafo, t.PanelName.Trim()));
                    }
                    catch { }
                }

                // Same ranking as the id version, but ties on hops and distance are settled
                // alphabetically, ignoring case.
                return candidates.Where(x => !string.IsNullOrWhiteSpace(x.Item3)).OrderBy(x => x.Item1).ThenBy(x => x.Item2).ThenBy(x => x.Item3, StringComparer.OrdinalIgnoreCase).Select(x => x.Item3).FirstOrDefault() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Multi-source breadth-first search over graph.Adjacency that maps each reached node key
        /// to its hop count from the nearest start node. Keys are case-insensitive. Nodes at
        /// maxDepth are recorded but not expanded, so for A→B→C starting at A with maxDepth 1 the
        /// map is {A:0, B:1}. On bad input it returns a partial or empty map.
        /// </summary>
        private Dictionary<string, int> BuildNodeDistanceMap(GraphBuildResult graph, List<string> startNodes, int maxDepth)
        {
            var dist = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (graph == null || graph.Adjacency == null || startNodes == null) return dist;
                var queue = new Queue<string>();
                foreach (string n in startNodes)
                {
                    // Duplicate or blank start nodes are skipped, so each start node enters the
                    // queue once with distance 0.
                    if (string.IsNullOrWhiteSpace(n) || dist.ContainsKey(n)) continue;
                    dist[n] = 0;
                    queue.Enqueue(n);
                }
                while (queue.Count > 0)
                {
                    string cur = queue.Dequeue();
                    int d = dist[cur];
                    // Stopping expansion at maxDepth bounds the walk on large models.
                    if (d >= maxDepth) continue;
                    List<AdjEdge> edges;
                    if (!graph.Adjacency.TryGetValue(cur, out edges) || edges == null) continue;
                    foreach (AdjEdge e in edges)
                    {
                        try
                        {
                            if (e == null || string.IsNullOrWhiteSpace(e.ToNode)) continue;
                            // The first visit is kept. Breadth-first order guarantees it carries
                            // the smallest hop count, and it also stops cycles from re-queuing
                            // nodes.
                            if (dist.ContainsKey(e.ToNode)) continue;
                            dist[e.ToNode] = d + 1;
                            queue.Enqueue(e.ToNode);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return dist;
        }

        /// <summary>
        /// Majority vote over panel names, ignoring case and blanks, with ties broken
        /// alphabetically: ["P2", "P1"] gives "P1". Returns "" for an empty list.
        /// </summary>
        private string SelecionarPainelMaisProvavel(List<string> candidates)
        {
            try
            {
                if (candidates == null || candidates.Count == 0) return "";
                return candidates
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.Key)
                    .FirstOrDefault() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Builds _belravelV277TerminaisPorLabel, which maps each terminal's Label, BaseCircuit and
        /// their NormalizeCircuitKey forms to the terminals carrying them. The prepared flag is set
        /// before any work, so the index is built on the first call only and is reused for every
        /// later graph argument. The time spent is added to the timing report in finally, even when
        /// it returns early.
        /// </summary>
        private void BelravelV277PrepararIndiceTerminais(GraphBuildResult graph)
        {
            if (_belravelV277IndiceTerminaisPreparado) return;
            _belravelV277IndiceTerminaisPreparado = true;

            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                if (graph == null || graph.Terminals == null) return;

                foreach (TerminalAttachment t in graph.Terminals)
                {
                    if (t == null) continue;

                    // Both the raw and the normalized keys are indexed, so a lookup by either form
                    // finds the terminal.
                    BelravelV277AdicionarTerminalAoIndice(t.Label, t);
                    BelravelV277AdicionarTerminalAoIndice(t.BaseCircuit, t);

                    string normLabel = NormalizeCircuitKey(t.Label);
                    BelravelV277AdicionarTerminalAoIndice(normLabel, t);

                    string normBase = NormalizeCircuitKey(t.BaseCircuit);
                    BelravelV277AdicionarTerminalAoIndice(normBase, t);
                }
            }
            catch
            {
            }
            finally
            {
                sw.Stop();
                BelravelV272SomarTempo("84 - Cache: preparar índice de terminais", sw.ElapsedMilliseconds,
                    graph != null && graph.Terminals != null ? graph.Terminals.Count : 0);
            }
        }

        /// <summary>
        /// Adds one terminal under a trimmed key, skipping blank keys and null terminals. The
        /// Contains check stops a terminal from being listed twice when, for example, its Label and
        /// its normalized Label are the same string.
        /// </summary>
        private void BelravelV277AdicionarTerminalAoIndice(string chave, TerminalAttachment terminal)
        {
            chave = SafeString(chave).Trim();
            if (string.IsNullOrWhiteSpace(chave) || terminal == null) return;

            List<TerminalAttachment> lista;
            if (!_belravelV277TerminaisPorLabel.TryGetValue(chave, out lista))
            {
                lista = new List<TerminalAttachment>();
                _belravelV277TerminaisPorLabel[chave] = lista;
            }

            if (!lista.Contains(terminal)) lista.Add(terminal);
        }

        /// <summary>
        /// Returns the distinct terminals indexed under any of the labels, either exactly or after
        /// NormalizeCircuitKey. The HashSet merges terminals found through several labels or both
        /// key forms, and its order is not a ranking.
        /// </summary>
        private List<TerminalAttachment> BelravelV277ObterTerminaisParaLabels(GraphBuildResult graph, IEnumerable<string> labels)
        {
            // Preparing the index comes first, so the index exists even when labels is null.
            BelravelV277PrepararIndiceTerminais(graph);

            var output = new HashSet<TerminalAttachment>();
            if (labels == null) return new List<TerminalAttachment>();

            foreach (string rawLabel in labels)
            {
                string label = SafeString(rawLabel).Trim();
                if (string.IsNullOrWhiteSpace(label)) continue;

                List<TerminalAttachment> exatos;
                if (_belravelV277TerminaisPorLabel.TryGetValue(label, out exatos))
                {
                    foreach (TerminalAttachment t in exatos)
                        if (t != null) output.Add(t);
                }

                string norm = NormalizeCircuitKey(label);
                // The normalized lookup runs only when normalization changed the label, which
                // avoids reading the same list twice.
                if (!StringEquals(norm, label))
                {
                    List<TerminalAttachment> porNormalizacao;
                    if (_belravelV277TerminaisPorLabel.TryGetValue(norm, out porNormalizacao))
                    {
                        foreach (TerminalAttachment t in porNormalizacao)
                            if (t != null) output.Add(t);
                    }
                }
            }

            return output.ToList();
        }

        /// <summary>
        /// Finds the shortest owner path from a terminal to one given panel. It tries every pair of
        /// a distinct panel node and a distinct terminal node through FindShortestPathOwners, at a
        /// cost that grows with the product of the two counts. It keeps the path with the fewest
        /// distinct owners. If no pair connects, it returns a new empty PathSearchResult.
        /// </summary>
        private PathSearchResult BelravelV284EncontrarCaminhoAtePainelReal(GraphBuildResult graph, IEnumerable<string> terminalNodes, long panelElementId)
        {
            PathSearchResult best = new PathSearchResult();
            int bestLength = int.MaxValue;

            try
            {
                if (graph == null || terminalNodes == null || panelElementId <= 0) return best;

                List<string> panelNodes;
                if (graph.PanelNodes == null || !graph.PanelNodes.TryGetValue(panelElementId, out panelNodes) || panelNodes == null || panelNodes.Count == 0)
                    return best;

                var panelNodeSet = panelNodes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                foreach (string panelNode in panelNodeSet)
                {
                    foreach (string terminalNode in terminalNodes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        var path = FindShortestPathOwners(graph, panelNode, terminalNode);
                        if (path == null || !path.Found) continue;

                        // Length is counted in distinct owners, so an owner that repeats along the
                        // path is counted once. A null OwnerPath gets int.MaxValue and can never
                        // replace best.
                        int len = path.OwnerPath != null ? path.OwnerPath.Distinct().Count() : int.MaxValue;
                        // The strict comparison keeps the first path found when two have equal
                        // length.
                        if (len < bestLength)
                        {
                            bestLength = len;
                            best = path;
                        }
                    }
                }
            }
            catch { }

            return best ?? new PathSearchResult();
        }

        /// <summary>
        /// Returns the path from a terminal to its panel, memoized per terminal object in
        /// _belravelV277CaminhoPainelPorTerminal. Cache hits and fresh searches are both counted in
        /// the timing report, hits with zero elapsed time.
        /// </summary>
        private PathSearchResult BelravelV277ObterCaminhoTerminalPainel(GraphBuildResult graph, TerminalAttachment terminal)
        {
            if (terminal == null) return new PathSearchResult();

            PathSearchResult cached;
            if (_belravelV277CaminhoPainelPorTerminal.TryGetValue(terminal, out cached))
            {
                BelravelV272SomarTempo("85 - Cache: caminho Terminal-Painel reutilizado", 0, 1);
                return cached;
            }

            Stopwatch sw = Stopwatch.StartNew();
            PathSearchResult result;

            // O caminho-base do terminal deve terminar no painel resolvido pela
            // etiqueta, e não em qualquer painel; sem painel resolvido, vale o
            // painel mais próximo.
            if (terminal.PanelElementId > 0)
                result = BelravelV284EncontrarCaminhoAtePainelReal(graph, terminal.NodeKeys, terminal.PanelElementId);
            else
                result = FindShortestPathToAnyPanel(graph, terminal.NodeKeys);

            sw.Stop();
            // A null search result is stored as an empty PathSearchResult, so later hits never
            // return null and a failed search is not repeated.
            _belravelV277CaminhoPainelPorTerminal[terminal] = result ?? new PathSearchResult();
            BelravelV272SomarTempo("86 - Cache: caminho Terminal-Painel calculado", sw.ElapsedMilliseconds, 1);
            return _belravelV277CaminhoPainelPorTerminal[terminal];
        }
    }
}
