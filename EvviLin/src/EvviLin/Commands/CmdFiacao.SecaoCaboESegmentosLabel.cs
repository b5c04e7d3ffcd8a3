/*
 * Works out wiring details for one run element (`start`) and one circuit label from a prebuilt
 * `GraphBuildResult`. Cable size, ground size and distribution system come from a majority vote
 * over terminals whose path to their panel passes through `start`. Cable size can fall back to
 * panel schedules. Conductor counts come from the label text alone. For labels ending in a letter,
 * shortest paths between control, lighting and panel terminals decide which kind of segment
 * `start` lies on. A bounded breadth-first walk decides whether a node is on a panel's load side,
 * using a per-run cache of stored panel ids that the caller owns and passes in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Color = Autodesk.Revit.DB.Color;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Resolves cable size in two tiers and returns "" when both fail. The first tier uses the
        /// `CableSize` of every terminal linked to `start`. The second tier runs only when the
        /// first gives nothing, and reads panel schedules for those same linked terminals. Each
        /// tier picks its winner through `SelectMostLikelyCableSize`.
        /// </summary>
        private string ResolveCableSizeForLabel(GraphBuildResult graph, Element start, string rawLabel)
        {
            if (graph == null || start == null || string.IsNullOrWhiteSpace(rawLabel))
                return "";

            Document doc = null;
            // Reading `Document` is guarded so that a failure only switches off the schedule tier
            // instead of aborting the lookup.
            try { doc = start.Document; } catch { doc = null; }

            // Terminals are fetched under every lookup form (raw, normalized and split parts), so
            // a terminal recorded under any of those forms still matches.
            List<string> baseLabels = BuildCircuitLookupLabels(rawLabel);
            List<string> candidates = new List<string>();
            List<TerminalAttachment> linkedTerminals = new List<TerminalAttachment>();

            foreach (TerminalAttachment terminal in BelravelV277ObterTerminaisParaLabels(graph, baseLabels))
            {
                if (terminal == null)
                    continue;

                PathSearchResult path = BelravelV277ObterCaminhoTerminalPainel(graph, terminal);
                // A terminal counts only when its panel path is found and that path contains
                // `start`'s id, so terminals on the same circuit but routed elsewhere are ignored.
                if (!path.Found || !PathContainsOwner(path.OwnerPath, BelravelIdInt(start.Id)))
                    continue;

                // A terminal is linked even when its `CableSize` is blank, so the schedule tier
                // can still reach its panel.
                linkedTerminals.Add(terminal);

                if (!string.IsNullOrWhiteSpace(terminal.CableSize))
                    candidates.Add(terminal.CableSize.Trim());
            }

            if (candidates.Count > 0)
            {
                string chosenFromVault = SelectMostLikelyCableSize(candidates, rawLabel);
                if (!string.IsNullOrWhiteSpace(chosenFromVault))
                    return chosenFromVault;
            }

            // Reaching here means `candidates` is empty, because any non-empty candidate list
            // always gives a non-blank winner above; this tier therefore fills it only from
            // schedules.
            if (doc != null && linkedTerminals.Count > 0)
            {
                foreach (TerminalAttachment terminal in linkedTerminals)
                {
                    Element panel = ResolvePanelElementForTerminal(doc, graph, terminal);
                    if (panel == null)
                        continue;

                    // Each lookup form is queried against each linked panel, so the same size
                    // found through several forms or terminals adds several votes.
                    foreach (string lookup in baseLabels)
                    {
                        string fromSchedule = ReadCircuitCableSizeFromSchedules(doc, panel, lookup);
                        if (!string.IsNullOrWhiteSpace(fromSchedule))
                            candidates.Add(fromSchedule.Trim());
                    }
                }

                if (candidates.Count > 0)
                {
                    string chosenFromSchedule = SelectMostLikelyCableSize(candidates, rawLabel);
                    if (!string.IsNullOrWhiteSpace(chosenFromSchedule))
                        return chosenFromSchedule;
                }
            }

            return "";
        }

        /// <summary>
        /// Builds de-duplicated lookup keys in this order: the trimmed raw label, the
        /// `NormalizeCircuitKey` result, then each piece of the normalized text. Duplicates are
        /// dropped with `StringEquals`, so the first form seen keeps its place.
        /// </summary>
        private List<string> BuildCircuitLookupLabels(string rawLabel)
        {
            List<string> result = new List<string>();
            rawLabel = SafeString(rawLabel).Trim();
            if (!string.IsNullOrWhiteSpace(rawLabel))
                result.Add(rawLabel);

            string normalized = NormalizeCircuitKey(rawLabel);
            if (!string.IsNullOrWhiteSpace(normalized) && !result.Any(x => StringEquals(x, normalized)))
                result.Add(normalized);

            // The separators ";", "-" and "/" are all turned into commas so that one split handles
            // them. For example, a normalized "12;14-16" adds "12", "14" and "16".
            // `RemoveEmptyEntries` drops the gaps left by adjacent separators.
            foreach (string part in normalized.Replace(";", ",").Replace("-", ",").Replace("/", ",").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string clean = part.Trim();
                if (!string.IsNullOrWhiteSpace(clean) && !result.Any(x => StringEquals(x, clean)))
                    result.Add(clean);
            }

            return result;
        }

        /// <summary>
        /// Finds the panel first by the stored element id and then by matching names among
        /// panel-like elements of the graph; returns null when neither works.
        /// </summary>
        private Element ResolvePanelElementForTerminal(Document doc, GraphBuildResult graph, TerminalAttachment terminal)
        {
            if (doc == null || terminal == null)
                return null;

            try
            {
                // An id of zero or less is treated as unset. Any exception from the lookup is
                // swallowed, so resolution falls through to the name match.
                if (terminal.PanelElementId > 0)
                {
                    Element panel = doc.GetElement(BelravelElementId(terminal.PanelElementId));
                    if (panel != null)
                        return panel;
                }
            }
            catch { }

            if (graph != null && !string.IsNullOrWhiteSpace(terminal.PanelName))
            {
                // Both names pass through `NormalizeScheduleHeader` before an exact comparison.
                // The first match in the enumeration order of `graph.Elements` wins.
                string panelName = NormalizeScheduleHeader(terminal.PanelName);
                foreach (Element el in graph.Elements.Values)
                {
                    if (el == null || !IsPanelLike(el))
                        continue;

                    string candidate = NormalizeScheduleHeader(GetPanelName(el));
                    if (!string.IsNullOrWhiteSpace(candidate) && candidate == panelName)
                        return el;
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps the candidates that look like a size: those passing `LooksLikeRealCableSize`, or
        /// containing "#", "mm" in any case, a comma or a dot. It then returns the most frequent
        /// value, ignoring case, with ties broken alphabetically. For example, ["2.5mm", "2.5MM",
        /// "4mm"] gives two votes to "2.5mm" and returns "2.5mm", which is the first spelling seen
        /// in the group.
        /// </summary>
        private string SelectMostLikelyCableSize(List<string> candidates, string rawLabel)
        {
            if (candidates == null || candidates.Count == 0)
                return "";

            List<string> ranked = candidates
                .Select(x => SafeString(x).Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Where(x => LooksLikeRealCableSize(x, rawLabel) || x.Contains("#") || x.IndexOf("mm", StringComparison.OrdinalIgnoreCase) >= 0 || x.Contains(",") || x.Contains("."))
                .ToList();

            // When nothing passes the filter, every non-blank candidate takes part in the vote, so
            // an odd-looking value still beats returning "".
            if (ranked.Count == 0)
            {
                ranked = candidates
                    .Select(x => SafeString(x).Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList();
            }

            return ranked
                .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Key)
                .FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Uses the same terminal filter as the first cable-size tier but reads `GroundCableSize`,
        /// and it has no schedule fallback. Terminals with a blank ground size are skipped before
        /// the path search, which saves that search.
        /// </summary>
        private string ResolveGroundCableSizeForLabel(GraphBuildResult graph, Element start, string rawLabel)
        {
            if (graph == null || start == null || string.IsNullOrWhiteSpace(rawLabel))
                return "";

            List<string> baseLabels = BuildCircuitLookupLabels(rawLabel);
            List<string> candidates = new List<string>();

            foreach (TerminalAttachment terminal in BelravelV277ObterTerminaisParaLabels(graph, baseLabels))
            {
                if (terminal == null || string.IsNullOrWhiteSpace(terminal.GroundCableSize))
                    continue;

                PathSearchResult path = BelravelV277ObterCaminhoTerminalPainel(graph, terminal);
                if (!path.Found || !PathContainsOwner(path.OwnerPath, BelravelIdInt(start.Id)))
                    continue;

                candidates.Add(terminal.GroundCableSize.Trim());
            }

            if (candidates.Count == 0)
                return "";

            // Majority vote that ignores case; when counts tie, the alphabetically first value
            // wins.
            return candidates
                .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Key)
                .FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Uses the same vote over the terminals linked to `start` as the ground size, but reads
        /// `DistributionSystem`; it returns "" when no linked terminal carries one.
        /// </summary>
        private string ResolveDistributionSystemForLabel(GraphBuildResult graph, Element start, string rawLabel)
        {
            if (graph == null || start == null || string.IsNullOrWhiteSpace(rawLabel))
                return "";

            List<string> baseLabels = BuildCircuitLookupLabels(rawLabel);
            List<string> candidates = new List<string>();

            foreach (TerminalAttachment terminal in BelravelV277ObterTerminaisParaLabels(graph, baseLabels))
            {
                if (terminal == null || string.IsNullOrWhiteSpace(terminal.DistributionSystem))
                    continue;

                PathSearchResult path = BelravelV277ObterCaminhoTerminalPainel(graph, terminal);
                if (!path.Found || !PathContainsOwner(path.OwnerPath, BelravelIdInt(start.Id)))
                    continue;

                candidates.Add(terminal.DistributionSystem.Trim());
            }

            if (candidates.Count == 0)
                return "";

            return candidates
                .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Key)
                .FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Derives conductor counts from the label text only. An empty label gives 1 hot and
        /// nothing else. A label ending in a letter, such as "3A", gives hot, neutral and return
        /// but no ground. A comma list with at least two non-blank entries gives one hot per entry,
        /// capped at 3, plus a ground; "1,3,5,7" gives 3 hot and 1 ground. Anything else gives 1
        /// hot, 1 neutral and 1 ground.
        /// </summary>
        private ConductorSummary BuildConductorSummaryForSingleLabel(string rawLabel)
        {
            ConductorSummary summary = new ConductorSummary();
            summary.DisplayLabel = SafeString(rawLabel).Trim();

            string normalized = summary.DisplayLabel.ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(normalized))
            {
                summary.Hot = 1;
                summary.Neutral = 0;
                summary.Return = 0;
                summary.Ground = 0;
                return summary;
            }

            // The letter check runs before the comma check, so "1,3A" is treated as a command
            // label, not a multi-circuit list.
            if (HasLetterSuffix(normalized))
            {
                summary.Hot = 1;
                summary.Neutral = 1;
                summary.Return = 1;
                summary.Ground = 0;
                return summary;
            }

            if (normalized.Contains(","))
            {
                int knownCount = normalized
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Count();

                // A single entry such as "1," falls through to the default hot, neutral and ground
                // set.
                if (knownCount >= 2)
                {
                    summary.Hot = Math.Min(knownCount, 3);
                    summary.Neutral = 0;
                    summary.Return = 0;
                    summary.Ground = 1;
                    return summary;
                }
            }

            summary.Hot = 1;
            summary.Neutral = 1;
            summary.Return = 0;
            summary.Ground = 1;
            return summary;
        }

        /// <summary>
        /// Returns true when `start` lies on a shortest path from a nearby matching control to any
        /// lighting terminal of the same base circuit. A control counts as nearby when its owner
        /// distance to `start`'s nodes is between 0 and 2.
        /// </summary>
        private bool IsFirstRunFromControlToLightForLabel(GraphBuildResult graph, Element start, string label)
        {
            if (graph == null || start == null || string.IsNullOrWhiteSpace(label))
                return false;

            if (!graph.ElementNodes.ContainsKey(BelravelIdInt(start.Id)))
                return false;

            if (!HasLetterSuffix(label))
                return false;

            string baseCircuit = ExtractBaseCircuit(label);
            if (string.IsNullOrWhiteSpace(baseCircuit))
                return false;

            List<string> startNodes = graph.ElementNodes[BelravelIdInt(start.Id)];
            if (startNodes == null || startNodes.Count == 0)
                return false;

            // The label already ends in a letter here, so any control on the base circuit with a
            // non-blank `CommandSuffix` qualifies, not only controls with exactly this label.
            List<TerminalAttachment> matchingControls = graph.Terminals
                .Where(t => t.IsControlDevice)
                .Where(t => StringEquals(t.BaseCircuit, baseCircuit))
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .Where(t => StringEquals(t.Label, label) || (!string.IsNullOrWhiteSpace(t.CommandSuffix) && HasLetterSuffix(label)))
                .ToList();

            List<TerminalAttachment> lightingTerminals = graph.Terminals
                .Where(t => t.IsLighting)
                .Where(t => StringEquals(t.BaseCircuit, baseCircuit))
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .ToList();

            if (matchingControls.Count == 0 || lightingTerminals.Count == 0)
                return false;

            foreach (TerminalAttachment control in matchingControls)
            {
                int ownerDistance = ShortestOwnerDistanceBetweenNodeSets(graph, startNodes, control.NodeKeys);
                // A negative distance is skipped the same way as one above 2, so only controls
                // close to `start` are tried.
                if (ownerDistance < 0 || ownerDistance > 2)
                    continue;

                foreach (TerminalAttachment lighting in lightingTerminals)
                {
                    PathSearchResult pathToLighting = FindShortestPathBetweenNodeSets(graph, control.NodeKeys, lighting.NodeKeys);
                    if (!pathToLighting.Found)
                        continue;

                    if (!PathContainsOwner(pathToLighting.OwnerPath, BelravelIdInt(start.Id)))
                        continue;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A light-to-light segment needs a lettered label, must not be a control-side segment, and
        /// needs at least two lighting terminals. Every unordered pair is searched, so 5 lights
        /// cost 10 path searches.
        /// </summary>
        private bool IsLightToLightSegmentForLabel(GraphBuildResult graph, Element start, string label)
        {
            if (graph == null || start == null || string.IsNullOrWhiteSpace(label))
                return false;

            if (!HasLetterSuffix(label))
                return false;

            // The control-side check comes first, so a run near a control is never also classed as
            // light-to-light.
            if (IsAnyControlSideSegmentForLabel(graph, start, label))
                return false;

            string baseCircuit = ExtractBaseCircuit(label);
            if (string.IsNullOrWhiteSpace(baseCircuit))
                return false;

            List<TerminalAttachment> lightingTerminals = graph.Terminals
                .Where(t => t.IsLighting)
                .Where(t => StringEquals(t.BaseCircuit, baseCircuit))
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .ToList();

            if (lightingTerminals.Count < 2)
                return false;

            for (int i = 0; i < lightingTerminals.Count; i++)
            {
                for (int j = i + 1; j < lightingTerminals.Count; j++)
                {
                    PathSearchResult segment = FindShortestPathBetweenNodeSets(graph, lightingTerminals[i].NodeKeys, lightingTerminals[j].NodeKeys);
                    if (!segment.Found)
                        continue;

                    if (!PathContainsOwner(segment.OwnerPath, BelravelIdInt(start.Id)))
                        continue;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when any matching control of the base circuit lies within owner distance 0
        /// to 2 of `start`'s nodes. There is no letter-suffix check here, so the `CommandSuffix`
        /// alternative in the filter applies only when the label itself ends in a letter.
        /// </summary>
        private bool IsAnyControlSideSegmentForLabel(GraphBuildResult graph, Element start, string label)
        {
            if (graph == null || start == null || string.IsNullOrWhiteSpace(label))
                return false;

            if (!graph.ElementNodes.ContainsKey(BelravelIdInt(start.Id)))
                return false;

            string baseCircuit = ExtractBaseCircuit(label);
            if (string.IsNullOrWhiteSpace(baseCircuit))
                return false;

            List<string> startNodes = graph.ElementNodes[BelravelIdInt(start.Id)];
            if (startNodes == null || startNodes.Count == 0)
                return false;

            List<TerminalAttachment> allControls = graph.Terminals
                .Where(t => t.IsControlDevice)
                .Where(t => StringEquals(t.BaseCircuit, baseCircuit))
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .Where(t => StringEquals(t.Label, label) || (!string.IsNullOrWhiteSpace(t.CommandSuffix) && HasLetterSuffix(label)))
                .ToList();

            foreach (TerminalAttachment control in allControls)
            {
                int ownerDistance = ShortestOwnerDistanceBetweenNodeSets(graph, startNodes, control.NodeKeys);
                if (ownerDistance >= 0 && ownerDistance <= 2)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Among controls with exactly this label, keeps the found path to the first lighting
        /// terminal that has the fewest distinct owners, then tests whether `start` is on that
        /// single best path.
        /// </summary>
        private bool IsControlToFirstLightingPathSegmentForLabel(GraphBuildResult graph, Element start, string label)
        {
            if (graph == null || start == null || string.IsNullOrWhiteSpace(label))
                return false;

            if (!graph.ElementNodes.ContainsKey(BelravelIdInt(start.Id)))
                return false;

            if (!HasLetterSuffix(label))
                return false;

            TerminalAttachment firstLighting = GetFirstLightingForCommandLabel(graph, label);
            if (firstLighting == null)
                return false;

            string baseCircuit = ExtractBaseCircuit(label);
            List<TerminalAttachment> matchingControls = graph.Terminals
                .Where(t => t.IsControlDevice)
                .Where(t => StringEquals(t.BaseCircuit, baseCircuit))
                .Where(t => StringEquals(t.Label, label))
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .ToList();

            if (matchingControls.Count == 0)
                return false;

            int bestCount = int.MaxValue;
            PathSearchResult best = null;

            foreach (TerminalAttachment control in matchingControls)
            {
                PathSearchResult path = FindShortestPathBetweenNodeSets(graph, control.NodeKeys, firstLighting.NodeKeys);
                if (!path.Found)
                    continue;

                // An owner that appears more than once on the path is counted once. The strict
                // less-than comparison keeps the earliest control when counts tie.
                int immediateCount = path.OwnerPath.Distinct().Count();
                if (immediateCount < bestCount)
                {
                    bestCount = immediateCount;
                    best = path;
                }
            }

            if (best == null || !best.Found)
                return false;

            return PathContainsOwner(best.OwnerPath, BelravelIdInt(start.Id));
        }

        /// <summary>
        /// Returns true when, for a lettered label that is not on the control side, `start` lies on
        /// the panel path of the first lighting terminal for that label.
        /// </summary>
        private bool IsPanelToFirstLightSegmentForLabel(GraphBuildResult graph, Element start, string label)
        {
            if (graph == null || start == null || string.IsNullOrWhiteSpace(label))
                return false;

            if (!HasLetterSuffix(label))
                return false;

            if (IsAnyControlSideSegmentForLabel(graph, start, label))
                return false;

            TerminalAttachment firstLighting = GetFirstLightingForCommandLabel(graph, label);
            if (firstLighting == null)
                return false;

            PathSearchResult fromPanel = BelravelV277ObterCaminhoTerminalPainel(graph, firstLighting);
            if (fromPanel == null || !fromPanel.Found)
                return false;

            return PathContainsOwner(fromPanel.OwnerPath, BelravelIdInt(start.Id));
        }

        /// <summary>
        /// The first lighting terminal is the one reachable from any control with exactly this
        /// label through the fewest distinct owners. On a tie, the lighting terminal that comes
        /// first in `graph.Terminals` order wins because of the outer loop. Returns null when no
        /// path is found at all.
        /// </summary>
        private TerminalAttachment GetFirstLightingForCommandLabel(GraphBuildResult graph, string label)
        {
            if (graph == null || string.IsNullOrWhiteSpace(label))
                return null;

            string baseCircuit = ExtractBaseCircuit(label);
            if (string.IsNullOrWhiteSpace(baseCircuit))
                return null;

            List<TerminalAttachment> matchingControls = graph.Terminals
                .Where(t => t.IsControlDevice)
                .Where(t => StringEquals(t.BaseCircuit, baseCircuit))
                .Where(t => StringEquals(t.Label, label))
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .ToList();

            List<TerminalAttachment> lightingTerminals = graph.Terminals
                .Where(t => t.IsLighting)
                .Where(t => StringEquals(t.BaseCircuit, baseCircuit))
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .ToList();

            if (matchingControls.Count == 0 || lightingTerminals.Count == 0)
                return null;

            TerminalAttachment chosen = null;
            int bestScore = int.MaxValue;

            foreach (TerminalAttachment lighting in lightingTerminals)
            {
                foreach (TerminalAttachment control in matchingControls)
                {
                    PathSearchResult path = FindShortestPathBetweenNodeSets(graph, control.NodeKeys, lighting.NodeKeys);
                    if (!path.Found)
                        continue;

                    int immediateCount = path.OwnerPath.Distinct().Count();
                    if (immediateCount < bestScore)
                    {
                        bestScore = immediateCount;
                        chosen = lighting;
                    }
                }
            }

            return chosen;
        }

        /// <summary>
        /// Only the last character is checked: "12A" is true and "A12" is false. An untrimmed "12A
        /// " is also false, because its last character is a space.
        /// </summary>
        private bool HasLetterSuffix(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
                return false;

            return char.IsLetter(label[label.Length - 1]);
        }

        /// <summary>
        /// Returns the panel ids stored on a run, memoized per run id in the caller's cache. The
        /// set returned from the cache is the cached instance itself. When `cache` is null nothing
        /// is stored. An exception returns a fresh empty set that is not cached.
        /// </summary>
        private HashSet<long> BelravelObterPaineisGravadosNoTrecho(Element trecho, Dictionary<long, HashSet<long>> cache)
        {
            HashSet<long> resultado = new HashSet<long>();

            try
            {
                if (trecho == null)
                    return resultado;

                long ownerId = BelravelIdInt(trecho.Id);
                HashSet<long> gravado;
                if (cache != null && cache.TryGetValue(ownerId, out gravado))
                    return gravado;

                // Only summaries with a positive `PanelElementId` contribute; duplicate ids
                // collapse in the set.
                HashSet<long> resolved = new HashSet<long>(
                    BelravelV293LerSummariesDoStorage(trecho)
                        .Where(x => x != null && x.PanelElementId > 0)
                        .Select(x => x.PanelElementId));

                if (cache != null)
                    cache[ownerId] = resolved;

                return resolved;
            }
            catch
            {
                return resultado;
            }
        }

        /// <summary>
        /// Runs a breadth-first walk from `nodeKey` over `graph.Adjacency`. It returns true as soon
        /// as an edge owned by a run carrier has `painelId` among that run's stored panels.
        /// Carriers are checked but never walked past. Only pass-through owners are followed, to at
        /// most 2 hops. Any failure ends in false.
        /// </summary>
        private bool BelravelNoPertenceAoLadoDeCargaDoPainel(GraphBuildResult graph, string nodeKey, long painelId, Dictionary<long, HashSet<long>> cache)
        {
            try
            {
                if (graph == null || string.IsNullOrWhiteSpace(nodeKey) || painelId <= 0)
                    return false;

                Queue<Tuple<string, int>> fila = new Queue<Tuple<string, int>>();
                HashSet<string> visitados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                fila.Enqueue(Tuple.Create(nodeKey, 0));
                visitados.Add(nodeKey);

                while (fila.Count > 0)
                {
                    Tuple<string, int> atual = fila.Dequeue();
                    List<AdjEdge> edges;
                    if (!graph.Adjacency.TryGetValue(atual.Item1, out edges) || edges == null)
                        continue;

                    foreach (AdjEdge edge in edges)
                    {
                        try
                        {
                            if (edge == null)
                                continue;

                            Element owner = null;
                            graph.Elements.TryGetValue(edge.OwnerElementId, out owner);
                            if (owner == null)
                                continue;

                            if (IsRunCarrier(owner))
                            {
                                HashSet<long> escritos = BelravelObterPaineisGravadosNoTrecho(owner, cache);
                                if (escritos.Contains(painelId))
                                    return true;

                                // A carrier without the panel stops that branch, so the search
                                // never continues along runs.
                                continue;
                            }

                            // This depth check comes after the carrier check, so nodes at depth 2
                            // still test their adjacent carriers but are not expanded further. For
                            // example, start at depth 0, cross two pass-through owners to reach
                            // depth 2, then inspect only carriers from there.
                            if (atual.Item2 >= 2)
                                continue;

                            if (!IsPassThroughNode(owner))
                                continue;

                            string nextNode = edge.ToNode;
                            // `visitados.Add` returns false for a node already seen, ignoring
                            // case, so each node is queued at most once even in cyclic graphs.
                            if (string.IsNullOrWhiteSpace(nextNode) || !visitados.Add(nextNode))
                                continue;

                            fila.Enqueue(Tuple.Create(nextNode, atual.Item2 + 1));
                        }
                        catch
                        {
                            // A failing edge is skipped on its own, and the walk goes on with the
                            // remaining edges.
                            continue;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
