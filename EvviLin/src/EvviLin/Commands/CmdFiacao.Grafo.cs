/*
 * Builds an electrical connection graph from a Revit document, refines it, and uses it to decide
 * which circuit labels pass through a selected element. BuildHybridGraph first turns run carriers
 * and pass-through elements into nodes at their connection points, joining every pair of an
 * element's nodes with edges tagged by that element's id. It then attaches terminals and
 * panel-like elements to nodes that already exist and records each approved terminal circuit. The
 * shared build then re-targets meter and panel node lists. Path searches measure distance as the
 * number of distinct owner elements crossed, and AnalyzeSelectedSegmentStrict falls back to
 * comparing the two sides of the selected element when no terminal-to-panel path proves a label.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        #region V6.8.1 - build compartilhado com validação real dos nós de medidor

        /// <summary>
        /// Gate for the first build pass: only elements passing it create nodes and edges.
        /// Terminals and panels are handled in the second pass without this check, and they only
        /// attach to nodes that already exist.
        /// </summary>
        private bool CanParticipateAsGraphCarrier(Element e)
        {

            if (e == null)
                return false;

            return IsRunCarrier(e) || IsPassThroughNode(e);
        }

        /// <summary>
        /// Refinement has to run after the full build because it reads Elements and PanelNodes,
        /// which both build passes fill. The returned graph is the same object, changed in place.
        /// </summary>
        internal GraphBuildResult BelravelBuildSharedGraph(Document doc)
        {
            GraphBuildResult graph = BuildHybridGraph(doc);
            BelravelRefinarGrafoCompartilhadoPelaFiacao(graph);
            return graph;
        }

        /// <summary>
        /// Works in two passes: meters get their physical target nodes, then other panels keep only
        /// load-side nodes. A failure on one item is swallowed and leaves that entry unchanged. A
        /// failure outside the loops stops refinement midway, and the partly refined graph is still
        /// used.
        /// </summary>
        private void BelravelRefinarGrafoCompartilhadoPelaFiacao(GraphBuildResult graph)
        {
            try
            {
                if (graph == null || graph.Elements == null || graph.PanelNodes == null)
                    return;

                var medidores = graph.Elements.Values.ToList();

                foreach (Element medidor in medidores)
                {
                    try
                    {
                        if (!BelravelV264EhMedidor(medidor))
                            continue;

                        // For a meter, a non-empty result replaces its PanelNodes entry, or
                        // creates one if the meter had none. A null or empty result keeps whatever
                        // was there before.
                        List<string> candidatos = BelravelObterNosAlvoFisicoDoMedidor(graph, medidor);
                        if (candidatos != null && candidatos.Count > 0)
                        {
                            // Repeated node keys collapse, ignoring case.
                            graph.PanelNodes[BelravelIdInt(medidor.Id)] = candidatos
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();
                        }
                    }
                    catch
                    {
                    }
                }

                // One cache is shared by every load-side check in this pass, so work done for one
                // panel can be reused for the next. Its contents are managed entirely by
                // BelravelNoPertenceAoLadoDeCargaDoPainel.
                var meterCache = new Dictionary<long, HashSet<long>>();
                // The snapshot is required because the body assigns graph.PanelNodes[par.Key].
                // Changing a Dictionary while enumerating it directly throws
                // InvalidOperationException.
                foreach (var par in graph.PanelNodes.ToList())
                {
                    try
                    {
                        Element meter = null;
                        graph.Elements.TryGetValue(par.Key, out meter);
                        // Meters are skipped because pass one already set their nodes. Entries
                        // whose id is missing from Elements are skipped as well.
                        if (meter == null || BelravelV264EhMedidor(meter))
                            continue;

                        var candidatos = (par.Value ?? new List<string>())
                            .Where(x => !string.IsNullOrWhiteSpace(x))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        if (candidatos.Count == 0)
                            continue;

                        // The cache must be the same instance across panels to be reused, so it is
                        // passed rather than created per call.
                        var filtrados = candidatos
                            .Where(no => BelravelNoPertenceAoLadoDeCargaDoPainel(graph, no, par.Key, meterCache))
                            .ToList();

                        // If the filter rejects every node, the original list stays, so this step
                        // never leaves a panel with no nodes. Example: candidates [N3, N7] with
                        // only N7 passing become [N7]; with none passing they stay [N3, N7].
                        if (filtrados.Count > 0)
                            graph.PanelNodes[par.Key] = filtrados;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The order of passes matters. Pass two never creates nodes, so terminals and panels can
        /// only join nodes made by carriers in pass one. ResolveLightingCommandSuffixes runs last
        /// because it needs every terminal and edge.
        /// </summary>
        private GraphBuildResult BuildHybridGraph(Document doc)
        {
            var graph = new GraphBuildResult();

            // Collects instance elements only, excluding element types. Both passes reuse this
            // list, so the document is queried once.
            var allElements = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();

            foreach (var e in allElements)
            {
                if (e == null)
                    continue;

                if (!CanParticipateAsGraphCarrier(e))
                    continue;

                // The element is registered even when it yields no connection points and therefore
                // gets no nodes.
                graph.Elements[BelravelIdInt(e.Id)] = e;

                List<XYZ> cps = GetElementConnectionPointsSafe(e);
                if (cps.Count == 0) continue;

                var nodesForElement = new List<string>();
                foreach (var p in cps)
                {
                    // A point within NODE_MERGE_TOL_FT of an existing node reuses that node. This
                    // is how separate elements touching at a connector come to share a node and
                    // become connected.
                    string nodeKey = FindOrCreateNode(graph, p, NODE_MERGE_TOL_FT);
                    nodesForElement.Add(nodeKey);
                }

                // Two points of one element can land on the same node. Example: points resolving
                // to N5, N5 and N9 give [N5, N9].
                nodesForElement = nodesForElement.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (nodesForElement.Count == 0) continue;

                graph.ElementNodes[BelravelIdInt(e.Id)] = nodesForElement;

                // A single-node element adds no edge but is still recorded in ElementNodes.
                if (nodesForElement.Count == 1)
                {
                    EnsureNode(graph, nodesForElement[0]);
                    continue;
                }

                // Every pair of nodes is joined, and each edge is tagged with this element's id.
                // With 3 nodes the pairs (0,1), (0,2) and (1,2) give 3 undirected edges. The tags
                // let path searches report which elements a path crosses.
                for (int i = 0; i < nodesForElement.Count; i++)
                {
                    for (int j = i + 1; j < nodesForElement.Count; j++)
                    {
                        AddAdjacency(graph, nodesForElement[i], nodesForElement[j], BelravelIdInt(e.Id));
                    }
                }
            }

            foreach (var e in allElements)
            {
                if (e == null) continue;

                // An element can be both a terminal and a panel; it is then handled in both roles.
                bool isTerminal = IsTerminalDevice(e);
                bool isPanel = IsPanelLike(e);

                if (!isTerminal && !isPanel)
                    continue;

                graph.Elements[BelravelIdInt(e.Id)] = e;

                // The tolerance of 2.0 is in the same units as node positions. No node is created
                // here, so a terminal or panel far from every carrier gets no nodes and
                // contributes no terminal entries.
                var attached = AttachElementToExistingNodes(graph, e, 2.0);
                // For an element that was also a carrier in pass one, a non-empty result
                // overwrites its pass-one node list; an empty result leaves that list in place.
                if (attached.Count > 0)
                    graph.ElementNodes[BelravelIdInt(e.Id)] = attached;

                // An existing panel entry is never overwritten here, so the first writer wins.
                if (isPanel && attached.Count > 0 && !graph.PanelNodes.ContainsKey(BelravelIdInt(e.Id)))
                    graph.PanelNodes[BelravelIdInt(e.Id)] = new List<string>(attached);

                if (isTerminal)
                {
                    // One device can yield several circuit infos. Each approved info becomes its
                    // own TerminalAttachment, and all of them share the same attached nodes.
                    var infos = BuildDeviceCircuitInfos(doc, e);
                    foreach (var d in infos)
                    {
                        if (!d.IsApproved || attached.Count == 0)
                            continue;

                        // NodeKeys gets its own copy of the list, so editing one terminal's keys
                        // does not affect the others or the ElementNodes entry.
                        var item = new TerminalAttachment
                        {
                            TerminalId = BelravelIdInt(e.Id),
                            Label = d.Label,
                            BaseCircuit = d.BaseCircuit,
                            CommandSuffix = d.CommandSuffix,
                            PanelName = d.PanelName,
                            PanelElementId = d.PanelElementId,
                            NodeKeys = new List<string>(attached),
                            DeviceName = SafeCategory(e) + " | " + SafeName(e),
                            IsLighting = d.IsLighting,
                            IsControlDevice = d.IsControlDevice,
                            IsParallelControl = d.IsParallelControl,
                            CableSize = d.CableSize,
                            GroundCableSize = d.GroundCableSize,
                            DistributionSystem = d.DistributionSystem
                        };

                        graph.Terminals.Add(item);
                    }
                }
            }

            ResolveLightingCommandSuffixes(graph);

            return graph;
        }

        /// <summary>
        /// Returns the first node within tol in dictionary enumeration order, not necessarily the
        /// nearest one. The scan is linear, so total build cost grows with the square of the node
        /// count.
        /// </summary>
        private string FindOrCreateNode(GraphBuildResult graph, XYZ p, double tol)
        {
            foreach (var kv in graph.Nodes)
            {
                var node = kv.Value;
                if (node.Position.DistanceTo(p) <= tol)
                    return node.Key;
            }

            // Keys are numbered from count + 1: with 4 nodes the new key is "N5". Keys stay unique
            // because this code never removes nodes. InvariantCulture keeps the digits independent
            // of locale.
            string key = "N" + (graph.Nodes.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var info = new NodeInfo { Key = key, Position = p };
            graph.Nodes[key] = info;
            // Each new node gets an adjacency list at once, which AddAdjacency relies on when it
            // indexes Adjacency directly.
            graph.Adjacency[key] = new List<AdjEdge>();
            return key;
        }

        /// <summary>
        /// Does nothing for a key unknown to Nodes, so it never creates adjacency for a node that
        /// has no position.
        /// </summary>
        private void EnsureNode(GraphBuildResult graph, string key)
        {
            if (!graph.Nodes.ContainsKey(key)) return;
            if (!graph.Adjacency.ContainsKey(key))
                graph.Adjacency[key] = new List<AdjEdge>();
        }

        /// <summary>
        /// Stores one undirected edge as two directed entries, deduplicated by target and owner.
        /// Two different elements joining the same two nodes therefore give two parallel edges,
        /// told apart by owner. EdgeCount only rises on the a-to-b side, so each undirected edge
        /// counts once, and a repeat call with (b, a) and the same owner adds nothing.
        /// </summary>
        private void AddAdjacency(GraphBuildResult graph, string a, string b, long ownerElementId)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return;
            // Self-loops are ignored.
            if (a == b) return;

            EnsureNode(graph, a);
            EnsureNode(graph, b);

            if (!graph.Adjacency[a].Any(x => x.ToNode == b && x.OwnerElementId == ownerElementId))
            {
                graph.Adjacency[a].Add(new AdjEdge { ToNode = b, OwnerElementId = ownerElementId });
                graph.EdgeCount++;
            }

            if (!graph.Adjacency[b].Any(x => x.ToNode == a && x.OwnerElementId == ownerElementId))
            {
                graph.Adjacency[b].Add(new AdjEdge { ToNode = a, OwnerElementId = ownerElementId });
            }
        }

        /// <summary>
        /// Connection points are tried first. The element center is used only when none of the
        /// points lands within tol of a node.
        /// </summary>
        private List<string> AttachElementToExistingNodes(GraphBuildResult graph, Element e, double tol)
        {
            var result = new List<string>();

            foreach (XYZ p in GetElementConnectionPointsSafe(e))
            {
                string nearest = FindNearestExistingNode(graph, p, tol);
                if (!string.IsNullOrWhiteSpace(nearest))
                    result.Add(nearest);
            }

            result = result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (result.Count > 0)
                return result;

            XYZ center = GetElementCenter(e);
            if (center != null)
            {
                string nearest = FindNearestExistingNode(graph, center, tol);
                if (!string.IsNullOrWhiteSpace(nearest))
                    result.Add(nearest);
            }

            return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The strict less-than keeps the earliest node on a tie. When no node lies within tol, the
        /// key stays blank, and callers skip it through IsNullOrWhiteSpace.
        /// </summary>
        private string FindNearestExistingNode(GraphBuildResult graph, XYZ p, double tol)
        {
            string best = "";
            double bestDist = double.MaxValue;

            foreach (var kv in graph.Nodes)
            {
                double d = kv.Value.Position.DistanceTo(p);
                if (d < bestDist && d <= tol)
                {
                    bestDist = d;
                    best = kv.Key;
                }
            }

            return best;
        }

        /// <summary>
        /// Gives each lighting terminal that has no suffix the suffix of the nearest
        /// command-capable terminal. A terminal counts as command-capable when it is neither
        /// lighting nor a control device but still carries a suffix.
        /// </summary>
        private void ResolveLightingCommandSuffixes(GraphBuildResult graph)
        {
            if (graph == null || graph.Terminals.Count == 0)
                return;

            var commandCapableTerminals = graph.Terminals
                .Where(t => t != null && !t.IsLighting && !t.IsControlDevice && !string.IsNullOrWhiteSpace(t.CommandSuffix))
                .ToList();

            if (commandCapableTerminals.Count == 0)
                return;

            var lightingTerminals = graph.Terminals
                .Where(t => t != null && t.IsLighting)
                .ToList();

            foreach (var lighting in lightingTerminals)
            {
                if (lighting == null)
                    continue;

                // A light that already has a suffix keeps it.
                if (!string.IsNullOrWhiteSpace(lighting.CommandSuffix))
                    continue;

                // A light without a base circuit cannot get a final label, so it is skipped.
                if (string.IsNullOrWhiteSpace(lighting.BaseCircuit))
                    continue;

                string chosenSuffix = "";
                int chosenDistance = int.MaxValue;

                foreach (var control in commandCapableTerminals)
                {
                    PathSearchResult pathCtrlToLight = FindShortestPathBetweenNodeSets(graph, control.NodeKeys, lighting.NodeKeys);
                    if (!pathCtrlToLight.Found)
                        continue;

                    // Distance is the number of distinct owners on the path. Example: control A's
                    // path crosses elements 10, 11, 11, 12, giving 3; control B's path crosses 10
                    // and 13, giving 2; B wins. On a tie the earlier control wins because the
                    // comparison is strict.
                    int dist = pathCtrlToLight.OwnerPath.Distinct().Count();
                    if (dist < chosenDistance)
                    {
                        chosenDistance = dist;
                        chosenSuffix = control.CommandSuffix;
                    }
                }

                // If no control reaches the light, its suffix and label stay unchanged.
                if (!string.IsNullOrWhiteSpace(chosenSuffix))
                {
                    lighting.CommandSuffix = chosenSuffix;
                    lighting.Label = BuildFinalLabel(lighting.BaseCircuit, chosenSuffix);
                }
            }
        }

        /// <summary>
        /// Runs one search for every start/end pair, so the cost is starts times ends. Returns a
        /// fresh PathSearchResult when inputs are null or no pair connects; callers test Found.
        /// </summary>
        private PathSearchResult FindShortestPathBetweenNodeSets(GraphBuildResult graph, IEnumerable<string> startNodes, IEnumerable<string> endNodes)
        {
            var best = new PathSearchResult();
            int bestDistance = int.MaxValue;

            if (graph == null || startNodes == null || endNodes == null)
                return best;

            foreach (string start in startNodes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (string end in endNodes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    PathSearchResult r = FindShortestPathOwners(graph, start, end);
                    if (!r.Found)
                        continue;

                    // Uses the same distinct-owner metric; on a tie the first pair found is kept.
                    int dist = r.OwnerPath.Distinct().Count();
                    if (dist < bestDistance)
                    {
                        bestDistance = dist;
                        best = r;
                    }
                }
            }

            return best;
        }


        /// <summary>
        /// Searches from every node of every panel to every terminal node and keeps the path with
        /// the fewest distinct owners. Only the path is returned, not the id of the panel it
        /// started from.
        /// </summary>
        private PathSearchResult FindShortestPathToAnyPanel(GraphBuildResult graph, IEnumerable<string> terminalNodes)
        {
            var best = new PathSearchResult();
            int bestDistance = int.MaxValue;

            if (graph == null || terminalNodes == null)
                return best;

            foreach (var panelInfo in graph.PanelNodes)
            {
                var panelNodes = panelInfo.Value;
                if (panelNodes == null || panelNodes.Count == 0)
                    continue;

                foreach (string panelStart in panelNodes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    foreach (string terminal in terminalNodes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        var r = FindShortestPathOwners(graph, panelStart, terminal);
                        if (!r.Found)
                            continue;

                        int dist = r.OwnerPath.Distinct().Count();
                        if (dist < bestDistance)
                        {
                            bestDistance = dist;
                            best = r;
                        }
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Accepts a terminal's label when that terminal's path to a panel crosses the selected
        /// element. graph and start are dereferenced without checks, so both must be non-null.
        /// </summary>
        private SegmentAnalysisResult AnalyzeSelectedSegmentStrict(GraphBuildResult graph, Element start)
        {
            var id = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new SegmentAnalysisResult();

            // Counts every terminal in the graph, not just the accepted ones. For a graph from
            // BuildHybridGraph this equals the approved count, since only approved infos were
            // stored.
            result.ApprovedTerminalCount = graph.Terminals.Count;

            foreach (var t in graph.Terminals)
            {
                PathSearchResult pathToPanel = BelravelV277ObterCaminhoTerminalPainel(graph, t);
                if (!pathToPanel.Found)
                    continue;

                // A terminal whose panel path does not include the selected element's id
                // contributes nothing.
                if (!PathContainsOwner(pathToPanel.OwnerPath, BelravelIdInt(start.Id)))
                    continue;

                id.Add(t.Label);
                var info0 = new AcceptedLabelInfo();
                info0.Label = t.Label;
                info0.BaseCircuit = t.BaseCircuit;
                info0.TerminalId = t.TerminalId;
                info0.PanelName = t.PanelName;
                info0.PanelElementId = t.PanelElementId;
                info0.DeviceName = t.DeviceName;
                info0.Reason = "Terminal->Panel";
                info0.PathOwnersPreview = BuildOwnersPreview(pathToPanel.OwnerPath);
                result.Accepted.Add(info0);
            }

            // The fallback runs only when the strict pass leaves no label after cleanup. Lighting
            // resolution and bypass removal then apply, in that order, to whichever set survived.
            var cleaned = CleanupAcceptedLabels(id);

            if (cleaned.Count == 0)
            {
                var fallbackComponente = ColetarLabelsFallbackSemCaminhoPainel(graph, start, result);
                if (fallbackComponente != null && fallbackComponente.Count > 0)
                    cleaned = CleanupAcceptedLabels(fallbackComponente);
            }

            cleaned = ApplyLightingSpecificLabelResolution(graph, start, cleaned);
            cleaned = RemoveLabelsFromRedundantBypassSegment(graph, start, cleaned, result);

            // Sorted with NaturalLabelComparer so the final list has a fixed order.
            result.FinalLabels = cleaned
                .OrderBy(x => x, new NaturalLabelComparer())
                .ToList();

            return result;
        }



        /// <summary>
        /// Used when no terminal-to-panel path crosses start. For each pair of start's nodes it
        /// explores both sides with start's own edges cut, then picks labels by where panels and
        /// terminals lie. Each pick must still pass FallbackSemPainelLabelTemEvidenciaNoOwner. A
        /// whole-component pass runs only under narrower conditions.
        /// </summary>
        private List<string> ColetarLabelsFallbackSemCaminhoPainel(GraphBuildResult graph, Element start, SegmentAnalysisResult result)
        {
            var labels = new List<string>();

            try
            {
                if (graph == null || start == null || result == null)
                    return labels;

                long ownerId = BelravelIdInt(start.Id);
                if (!graph.ElementNodes.ContainsKey(ownerId) || graph.ElementNodes[ownerId] == null || graph.ElementNodes[ownerId].Count == 0)
                    return labels;

                var ownerNodes = graph.ElementNodes[ownerId]
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (ownerNodes.Count == 0)
                    return labels;

                // Corta o trecho no owner e compara os dois lados.
                for (int i = 0; i < ownerNodes.Count; i++)
                {
                    for (int j = i + 1; j < ownerNodes.Count; j++)
                    {
                        // Because edges owned by start are skipped, each side sees only the
                        // network beyond start on that side. If start is the only link, the two
                        // sides are disjoint.
                        var ladoA = CollectReachableNodesSkippingOwner(graph, ownerNodes[i], ownerId);
                        var ladoB = CollectReachableNodesSkippingOwner(graph, ownerNodes[j], ownerId);
                        if (ladoA.Count == 0 && ladoB.Count == 0)
                            continue;

                        HashSet<string> labelsA = ColetarLabelsTerminaisNosNodes(graph, ladoA);
                        HashSet<string> labelsB = ColetarLabelsTerminaisNosNodes(graph, ladoB);
                        bool painelA = ComponentHasAnyPanel(graph, ladoA);
                        bool painelB = ComponentHasAnyPanel(graph, ladoB);

                        var escolhidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        // When exactly one side reaches a panel, the labels of the other side are
                        // taken. Example: side A reaches a panel and holds {1, 2}; side B has no
                        // panel and holds {3}; the result is {3}.
                        if (painelA && !painelB)
                        {
                            escolhidos.UnionWith(labelsB);
                        }
                        else if (painelB && !painelA)
                        {
                            escolhidos.UnionWith(labelsA);
                        }
                        else if (labelsA.Count > 0 && labelsB.Count == 0)
                        {
                            // This branch is only reached when both sides or neither side reach a
                            // panel. A lone labelled side is therefore kept only when both sides
                            // have panels; with no panel on either side it is dropped.
                            if (painelB)
                                escolhidos.UnionWith(labelsA);
                        }
                        else if (labelsB.Count > 0 && labelsA.Count == 0)
                        {
                            if (painelA)
                                escolhidos.UnionWith(labelsB);
                        }
                        else if (labelsA.Count > 0 && labelsB.Count > 0)
                        {
                            // When both sides carry labels, labels found on both sides are
                            // preferred. Otherwise the smaller set wins, and equal sizes take
                            // both. Example: A {1, 2} and B {3} share nothing, so {3} is chosen.
                            var comuns = new HashSet<string>(labelsA, StringComparer.OrdinalIgnoreCase);
                            comuns.IntersectWith(labelsB);

                            if (comuns.Count > 0)
                            {
                                escolhidos.UnionWith(comuns);
                            }
                            else if (labelsA.Count < labelsB.Count)
                            {
                                escolhidos.UnionWith(labelsA);
                            }
                            else if (labelsB.Count < labelsA.Count)
                            {
                                escolhidos.UnionWith(labelsB);
                            }
                            else
                            {
                                escolhidos.UnionWith(labelsA);
                                escolhidos.UnionWith(labelsB);
                            }
                        }

                        // Every chosen label still needs evidence on start. Rejected labels are
                        // only written to the debug log.
                        foreach (string label in escolhidos)
                        {
                            string motivo;
                            if (FallbackSemPainelLabelTemEvidenciaNoOwner(graph, start, label, out motivo))
                            {
                                AdicionarLabelFallbackSemPainel(graph, result, labels, label, "FallbackSemPainelPorCorteValidado:" + motivo, ownerId);
                                continue;
                            }

                            try
                            {
                                if (result.DebugLines != null)
                                {
                                    result.DebugLines.Add(
                                        "BELRAVEL_V326_REJEITA_FALLBACK_SEM_CAMINHO;Owner=" + ownerId.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                        ";Label=" + SafeString(label) +
                                        ";Motivo=" + SafeString(motivo));
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // Once the cut accepts any label, the component fallback is skipped.
                if (labels.Count > 0)
                    return labels.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                // An element for which EhConexaoOuCurvaEletroduto is false and that has two or
                // more nodes stops here with no labels.
                if (!EhConexaoOuCurvaEletroduto(start) && ownerNodes.Count >= 2)
                    return labels.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                int totalPaineis = 0;
                try
                {
                    // Counts distinct panels with a positive id and a non-empty node list. A
                    // failure while counting is treated as zero panels.
                    totalPaineis = graph.PanelNodes != null
                        ? graph.PanelNodes
                            .Where(kv => kv.Key > 0 && kv.Value != null && kv.Value.Count > 0)
                            .Select(kv => kv.Key)
                            .Distinct()
                            .Count()
                        : 0;
                }
                catch
                {
                    totalPaineis = 0;
                }

                // With more than one such panel, the component fallback is refused, logged, and
                // the result is empty.
                if (totalPaineis > 1)
                {
                    try
                    {
                        if (result.DebugLines != null)
                        {
                            result.DebugLines.Add(
                                "BELRAVEL_V285_BLOCK_COMPONENT_FALLBACK_MULTIPANEL;Owner=" + ownerId.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                ";Paineis=" + totalPaineis.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                    catch
                    {
                    }

                    return labels.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                }

                var componente = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string no in ownerNodes)
                {
                    // -999999 takes the place of a real owner, so start's edges are followed too.
                    // The walk then covers the whole connected component, and the Add below
                    // includes the start node itself.
                    var alcancaveis = CollectReachableNodesSkippingOwner(graph, no, -999999L);
                    componente.UnionWith(alcancaveis);
                    componente.Add(no);
                }

                // Every terminal label in the component is added here without the evidence check
                // used by the cut.
                foreach (string label in ColetarLabelsTerminaisNosNodes(graph, componente))
                {
                    AdicionarLabelFallbackSemPainel(graph, result, labels, label, "FallbackSemPainelComponente", ownerId);
                }
            }
            catch
            {
            }

            return labels.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }






        /// <summary>
        /// Every return path sets motivo, so the caller always gets a reason code. A path proof is
        /// tried first; only labels with a letter suffix get the narrower segment checks.
        /// </summary>
        private bool FallbackSemPainelLabelTemEvidenciaNoOwner(GraphBuildResult graph, Element start, string label, out string motivo)
        {
            motivo = "SEM_EVIDENCIA";

            try
            {
                if (graph == null || start == null || string.IsNullOrWhiteSpace(label))
                {
                    motivo = "ENTRADA_INVALIDA";
                    return false;
                }

                long ownerId = BelravelIdInt(start.Id);
                if (ownerId <= 0)
                {
                    motivo = "OWNER_INVALIDO";
                    return false;
                }

                // Terminals are matched by trimmed label through StringEquals, and terminals
                // without nodes are excluded. At most 32 are checked, which bounds the cost.
                var terminais = graph.Terminals != null
                    ? graph.Terminals
                        .Where(t => t != null &&
                                    !string.IsNullOrWhiteSpace(t.Label) &&
                                    StringEquals(t.Label.Trim(), label.Trim()) &&
                                    t.NodeKeys != null &&
                                    t.NodeKeys.Count > 0)
                        .Take(32)
                        .ToList()
                    : new List<TerminalAttachment>();

                foreach (TerminalAttachment terminal in terminais)
                {
                    // Up to 12 panel-to-terminal paths are considered per terminal. Any one of
                    // them crossing the owner is enough to accept the label.
                    var caminhos = BelravelV199CaminhosPainelTerminalLimitados(graph, terminal, ownerId, 12);
                    if (caminhos != null)
                    {
                        foreach (PathSearchResult pr in caminhos)
                        {
                            if (pr != null && pr.Found && pr.OwnerPath != null && PathContainsOwner(pr.OwnerPath, ownerId))
                            {
                                motivo = "PAINEL_TERMINAL";
                                return true;
                            }
                        }
                    }
                }

                // Última validação conservadora.
                if (HasLetterSuffix(label))
                {
                    // Reached only when HasLetterSuffix holds. The checks run in the order
                    // control-to-light, light-to-light, then panel-to-control, and the first match
                    // sets the reason.
                    if (IsExactControlToLightPathSegment(graph, start, label))
                    {
                        motivo = "CONTROLE_LUZ";
                        return true;
                    }
                    if (IsExactLightToLightPathSegment(graph, start, label))
                    {
                        motivo = "LUZ_LUZ";
                        return true;
                    }
                    if (IsSegmentOnPanelToControlPathForLabel(graph, start, label))
                    {
                        motivo = "PAINEL_CONTROLE";
                        return true;
                    }
                }
                // The failure reason separates labels with no matching terminal from labels whose
                // proven paths all miss the owner.
                if (terminais.Count == 0)
                    motivo = "SEM_TERMINAL_EXATO";
                else
                    motivo = "OWNER_FORA_DOS_CAMINHOS_COMPROVADOS";

                return false;
            }
            catch (Exception ex)
            {
                // The exception type is placed in the reason, so the caller's rejection log shows
                // the failure instead of a plain rejection.
                motivo = "ERRO_VALIDACAO:" + ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Collects the label of each terminal that has at least one node in the set. Membership
        /// uses the set's own comparer, while the output ignores case, so "L1" and "l1" count once.
        /// A failure on one terminal skips only that terminal.
        /// </summary>
        private HashSet<string> ColetarLabelsTerminaisNosNodes(GraphBuildResult graph, HashSet<string> nodes)
        {
            var out1 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (graph == null || graph.Terminals == null || nodes == null || nodes.Count == 0)
                    return out1;

                foreach (var t in graph.Terminals)
                {
                    try
                    {
                        if (t == null || string.IsNullOrWhiteSpace(t.Label) || t.NodeKeys == null)
                            continue;

                        bool hit = t.NodeKeys.Any(n => !string.IsNullOrWhiteSpace(n) && nodes.Contains(n));
                        if (hit)
                            out1.Add(t.Label);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return out1;
        }

        #endregion

    }
}
