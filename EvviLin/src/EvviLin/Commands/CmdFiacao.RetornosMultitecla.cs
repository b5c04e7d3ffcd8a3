/*
 * Repairs multi-gang lighting control wiring. It finds switch controls whose different labels
 * share a graph node and base circuit, routes each such control to the lights with the same label
 * through the graph, and writes return (Retorno) conductor summaries onto the runs, cable trays
 * and tray fittings the path crosses, all inside one transaction. When no graph path exists, a
 * proximity fallback ties a light to the nearest cable tray that the control can reach and retries
 * the route. The corrected run ids are shared state: BelravelV320CorrigirRetornosMultitecla fills
 * them and BelravelV320RecriarTagsTrechosMultitecla reads them to rebuild those runs' tags, so the
 * correction must run first. A separate method snapshots the return summaries of every run in the
 * view into a per-run dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Text.RegularExpressions;
using System.Globalization;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Returns graph nodes that can stand in for a light's own nodes when the light has no
        /// graph route to its control. The light is linked to the closest cable tray, within 0.3 m,
        /// that has a node reachable from the control. An empty list means no association, and the
        /// caller checks only Count. Most exits log a reason code through
        /// BelravelV366RegistrarProximidadeLuminaria. On success the chosen tray id is also
        /// remembered in _belravelV386PerfiladosProximos.
        /// </summary>
        private List<string> BelravelV364NosIluminacaoPorProximidade(Document doc, GraphBuildResult graph, TerminalAttachment controle, TerminalAttachment luminaria)
        {
            var nodes = new List<string>();
            // The light must be a lighting terminal that is not itself a control device, and it
            // must share the control's label and base circuit. Without control nodes or graph maps
            // there is nothing to search from, so the result stays empty.
            if (doc == null || graph == null || controle == null || luminaria == null || !luminaria.IsLighting || luminaria.IsControlDevice || !StringEquals(controle.Label, luminaria.Label) || !StringEquals(controle.BaseCircuit, luminaria.BaseCircuit) || controle.NodeKeys == null || controle.NodeKeys.Count == 0 || graph.Adjacency == null || graph.ElementNodes == null || graph.Elements == null)
            {
                // A tray id of 0 and a distance of double.MaxValue are logged whenever no tray was
                // measured.
                BelravelV366RegistrarProximidadeLuminaria(controle, luminaria, "V367_PRECONDICAO", 0, double.MaxValue, "");
                return nodes;
            }
            Element elemento = null;
            // Lookup failures are swallowed. A missing element returns empty without logging a
            // reason.
            try { elemento = doc.GetElement(new ElementId(luminaria.TerminalId)); } catch { }
            if (elemento == null) return nodes;
            FamilyInstance instance = elemento as FamilyInstance;
            if (instance != null)
            {
                // V359: uma luminária com conector de eletroduto/eletrocalha já é tratada pelo grafo;
                // não associa por proximidade.
                try
                {
                    // MEPModel can be null for a family instance with no MEP data, so the
                    // connector manager is guarded. A single conduit or cable tray domain
                    // connector is enough to leave the light to the graph.
                    ConnectorManager manager = instance.MEPModel == null ? null : instance.MEPModel.ConnectorManager;
                    if (manager != null && manager.Connectors != null)
                    {
                        foreach (Connector conn in manager.Connectors)
                        {
                            if (conn != null && conn.Domain == Domain.DomainCableTrayConduit) { BelravelV366RegistrarProximidadeLuminaria(controle, luminaria, "V367_POSSUI_CONECTOR_INFRA", 0, double.MaxValue, ""); return nodes; }
                        }
                    }
                }
                catch { }
            }
            BoundingBoxXYZ luminariaBox = null;
            // Passing a null view yields the model-space bounding box, which is later compared
            // against the tray boxes.
            try { luminariaBox = elemento.get_BoundingBox(null); } catch { }
            if (luminariaBox == null) { BelravelV366RegistrarProximidadeLuminaria(controle, luminaria, "V367_SEM_CAIXA_LUZ", 0, double.MaxValue, ""); return nodes; }

            // V362: nós alcançáveis a partir do controle pelo grafo.
            var semente = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Breadth-first search from the control's nodes. Because semente.Add returns false for
            // a node already seen, each node is enqueued once and cycles in the adjacency cannot
            // loop forever.
            var fila = new Queue<string>();
            foreach (string node in controle.NodeKeys)
            {
                // Blank node keys are dropped so they never become search roots.
                if (!string.IsNullOrWhiteSpace(node) && semente.Add(node)) fila.Enqueue(node);
            }
            while (fila.Count > 0)
            {
                string atual = fila.Dequeue();
                List<AdjEdge> edges;
                // A node with no adjacency entry is treated as a dead end, not an error.
                if (!graph.Adjacency.TryGetValue(atual, out edges) || edges == null) continue;
                foreach (AdjEdge aresta in edges)
                {
                    if (aresta == null || string.IsNullOrWhiteSpace(aresta.ToNode)) continue;
                    if (semente.Add(aresta.ToNode)) fila.Enqueue(aresta.ToNode);
                }
            }

            // If any of the light's own nodes is already reachable from the control, a real
            // electrical path exists and no virtual association is made. This exit is silent.
            if (luminaria.NodeKeys != null && luminaria.NodeKeys.Any(semente.Contains)) return nodes; // mantém o caminho elétrico principal

            // Each candidate holds its distance in feet, its element id and the graph nodes of
            // that element.
            var candidatos = new List<Tuple<double, long, List<string>>>();
            var diagnosticoProximidade = new List<string>();
            foreach (var de in graph.ElementNodes)
            {
                // Only elements with at least one node reachable from the control are considered.
                // This is why the final result can never be empty once a tray is chosen.
                if (de.Value == null || !de.Value.Any(semente.Contains)) continue;
                Element candidate;
                // Straight cable trays only. Tray fittings and other categories are skipped here.
                if (!graph.Elements.TryGetValue(de.Key, out candidate) || candidate == null || candidate.Category == null || BelravelIdInt(candidate.Category.Id) != (int)BuiltInCategory.OST_CableTray) continue;
                BoundingBoxXYZ b = null;
                try { b = candidate.get_BoundingBox(null); } catch { }
                if (b == null) continue;
                // Each axis gives the gap between the two axis-aligned boxes, or 0 when they
                // overlap on that axis. Example: light X range [10, 12] and tray X range [12.5,
                // 20] give max(0, max(10 - 20, 12.5 - 12)) = 0.5 ft.
                double dx = Math.Max(0, Math.Max(luminariaBox.Min.X - b.Max.X, b.Min.X - luminariaBox.Max.X));
                double dy = Math.Max(0, Math.Max(luminariaBox.Min.Y - b.Max.Y, b.Min.Y - luminariaBox.Max.Y));
                double dz = Math.Max(0, Math.Max(luminariaBox.Min.Z - b.Max.Z, b.Min.Z - luminariaBox.Max.Z));
                // Euclidean distance between the two boxes. It is 0 when they touch or intersect.
                double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // Revit lengths are in feet. 0.98425… ft is 0.3 m, matching the 30CM reason code
                // used when no tray passes.
                if (d <= 0.9842519685039369)
                {
                    candidatos.Add(Tuple.Create(d, de.Key, de.Value));
                    // Diagnostic entries read as "elementId|distance", with the distance converted
                    // to metres (×0.3048) and given to three decimals.
                    diagnosticoProximidade.Add(de.Key.ToString(CultureInfo.InvariantCulture) + "|" + (d * 0.3048).ToString("F3", CultureInfo.InvariantCulture));
                }
            }
            // Ascending distance, so the first candidate is the closest tray.
            candidatos = candidatos.OrderBy(x => x.Item1).ToList();
            if (candidatos.Count == 0) { BelravelV366RegistrarProximidadeLuminaria(controle, luminaria, "V367_SEM_PERFILADO_CONECTADO_30CM", 0, double.MaxValue, ""); return nodes; }
            // Se houver dois perfilados muito próximos sem relação topológica comum, não escolhe na sorte.
            if (candidatos.Count > 1 && candidatos[1].Item1 - candidatos[0].Item1 < 0.16404199475065617 && !candidatos[0].Item3.Intersect(candidatos[1].Item3, StringComparer.OrdinalIgnoreCase).Any())
            {
                // The log lists at most the first ten diagnostic entries, taken in graph
                // enumeration order, not sorted order.
                BelravelV366RegistrarProximidadeLuminaria(controle, luminaria, "V367_AMBIGUIDADE", candidatos[0].Item2, candidatos[0].Item1, string.Join(" / ", diagnosticoProximidade.Take(10)));
                return nodes;
            }
            var escolhido = candidatos[0];
            // Keyed per control and light pair. A later call for the same pair overwrites the
            // earlier tray.
            _belravelV386PerfiladosProximos[BelravelV386Chave(controle, luminaria)] = escolhido.Item2;
            BelravelV366RegistrarProximidadeLuminaria(controle, luminaria, "V367_ASSOCIACAO_VIRTUAL", escolhido.Item2, escolhido.Item1, string.Join(" / ", diagnosticoProximidade.Take(10)));
            // Only the tray nodes the control can reach are returned, deduplicated
            // case-insensitively, so the retried path search stays within the control's component.
            return escolhido.Item3.Where(semente.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Corrects multi-gang return conductors and returns how many elements had their stored
        /// summaries actually changed. Any exception ends the method with the count reached so far.
        /// Exceptions on a single element are skipped, and the loop moves on to the next one.
        /// </summary>
        private int BelravelV320CorrigirRetornosMultitecla(Document doc,
                                                      GraphBuildResult graph)
        {
            int count = 0;

            try
            {
                // Reset on every call, so tag recreation only sees runs marked in this execution.
                // It stays empty on every early return.
                _belravelV320TrechosMultiteclaCorrigidos =
                    new HashSet<long>();

                if (doc == null ||
                    graph == null ||
                    graph.Terminals == null)
                {
                    return 0;
                }

                // Controles (não paralelos) com nós, label e circuito base.
                var controles = graph.Terminals
                    .Where(t =>
                        t != null &&
                        t.IsControlDevice &&
                        !t.IsParallelControl &&
                        t.NodeKeys != null &&
                        t.NodeKeys.Count > 0 &&
                        !string.IsNullOrWhiteSpace(t.Label) &&
                        !string.IsNullOrWhiteSpace(t.BaseCircuit))
                    .ToList();

                // Maps "node|BASE CIRCUIT" to the set of control labels at that node. Example:
                // controls "1a" and "1b" both on node N5 with circuit " c1 " land in key "N5|C1",
                // giving {1a, 1b}.
                var labelsPorNoECircuito =
                    new Dictionary<string, HashSet<string>>(
                        StringComparer.OrdinalIgnoreCase);

                foreach (var controle in controles)
                {
                    // Distinct nodes per control, so a control listing the same node twice does
                    // not revisit it.
                    foreach (var node in controle.NodeKeys.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        // The circuit is trimmed and upper-cased so that spacing or case
                        // differences still group controls together.
                        string key = node + "|" +
                                     (SafeString(controle.BaseCircuit).Trim().ToUpperInvariant());

                        HashSet<string> labels;
                        if (!labelsPorNoECircuito.TryGetValue(key, out labels))
                        {
                            labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            labelsPorNoECircuito[key] = labels;
                        }

                        labels.Add(SafeString(controle.Label).Trim());
                    }
                }

                // A label is multi-gang when it shares a node and circuit with at least one other
                // distinct label. In the example above, both 1a and 1b qualify.
                HashSet<string> labelsMultitecla =
                    new HashSet<string>(
                        labelsPorNoECircuito
                            .Where(kv => kv.Value != null && kv.Value.Count >= 2)
                            .SelectMany(kv => kv.Value),
                        StringComparer.OrdinalIgnoreCase);

                if (labelsMultitecla.Count == 0)
                    return 0;

                Dictionary<long, List<ConductorSummary>> novos =
                    new Dictionary<long, List<ConductorSummary>>();

                foreach (string label in labelsMultitecla)
                {
                    // One control per TerminalId, because the same terminal can appear several
                    // times in graph.Terminals.
                    var controlesDoLabel = controles
                        .Where(t => StringEquals(
                            SafeString(t.Label).Trim(),
                            label))
                        .GroupBy(t => t.TerminalId)
                        .Select(g => g.First())
                        .ToList();

                    // Lights are matched by label only, not by base circuit. The proximity
                    // fallback, however, also requires the circuits to match.
                    var luminariasDoLabel = graph.Terminals
                        .Where(t =>
                            t != null &&
                            t.IsLighting &&
                            StringEquals(
                                SafeString(t.Label).Trim(),
                                label) &&
                            t.NodeKeys != null &&
                            t.NodeKeys.Count > 0)
                        .GroupBy(t => t.TerminalId)
                        .Select(g => g.First())
                        .ToList();

                    if (controlesDoLabel.Count == 0 ||
                        luminariasDoLabel.Count == 0)
                    {
                        continue;
                    }

                    foreach (var controle in controlesDoLabel)
                    {
                        foreach (var lum in luminariasDoLabel)
                        {
                            // The preferred control-to-light search is tried first. Panel transit
                            // and proximity are fallbacks, tried only while no path is found.
                            PathSearchResult path =
                                BelravelV320EncontrarCaminhoControleLuzPreferido(
                                    graph,
                                    controle,
                                    lum,
                                    label);

                            if (path == null || !path.Found)
                            {
                                // Panel transit is tried only when a target panel resolves for
                                // this label and the light either has no panel or is on that same
                                // panel.
                                long painelAlvoLabel = ResolverPainelAlvoDoLabelParaControle(graph, controle, label);

                                if (painelAlvoLabel > 0 &&
                                    (lum.PanelElementId <= 0 || lum.PanelElementId == painelAlvoLabel))
                                {
                                    path =
                                        BelravelV313EncontrarCaminhoComTransitoNoPainel(
                                            graph,
                                            controle.NodeKeys,
                                            lum.NodeKeys,
                                            painelAlvoLabel);
                                }
                            }

                            // V365: sem caminho, tenta associar a luminária ao
                            // perfilado próximo alcançável pelo controle.
                            if (path == null || !path.Found)
                            {
                                // The proximity nodes are placed on a new attachment that replaces
                                // the light's node keys, leaving lum unchanged. A path is adopted
                                // only if the retried search finds one.
                                if (lum != null && lum.IsLighting)
                                {
                                    List<string> nosVisuais = BelravelV364NosIluminacaoPorProximidade(doc, graph, controle, lum);
                                    if (nosVisuais.Count > 0)
                                    {
                                        var nosAssociados = new TerminalAttachment
                                        {
                                            TerminalId = lum.TerminalId,
                                            NodeKeys = nosVisuais,
                                            Label = lum.Label,
                                            BaseCircuit = lum.BaseCircuit,
                                            CommandSuffix = lum.CommandSuffix,
                                            PanelName = lum.PanelName,
                                            PanelElementId = lum.PanelElementId,
                                            DeviceName = lum.DeviceName,
                                            IsLighting = true,
                                            CableSize = lum.CableSize,
                                            GroundCableSize = lum.GroundCableSize,
                                            DistributionSystem = lum.DistributionSystem
                                        };
                                        PathSearchResult pathAssociado = BelravelV320EncontrarCaminhoControleLuzPreferido(graph, controle, nosAssociados, label);
                                        if (pathAssociado != null && pathAssociado.Found) path = pathAssociado;
                                    }
                                }
                            }

                            // Logged for every control and light pair, including those with no
                            // path (path may be null here).
                            BelravelV361RegistrarCaminhoComando(graph, controle, lum, label, path);

                            if (path == null ||
                                !path.Found ||
                                path.OwnerPath == null)
                            {
                                continue;
                            }

                            // Non-positive ids are dropped, and each owner element is processed
                            // once per path.
                            var owners =
                                path.OwnerPath
                                    .Where(x => x > 0)
                                    .Distinct()
                                    .ToList();

                            foreach (long ownerId in owners)
                            {
                                Element element;

                                if (!graph.Elements.TryGetValue(
                                        ownerId,
                                        out element) ||
                                    element == null)
                                {
                                    continue;
                                }

                                // V372: considera trechos de fiação,
                                // eletrocalhas e suas conexões.
                                if (!IsRunCarrier(element) &&
                                    (element.Category == null ||
                                     (BelravelIdInt(element.Category.Id) !=
                                        (int)BuiltInCategory.OST_CableTray &&
                                      BelravelIdInt(element.Category.Id) !=
                                        (int)BuiltInCategory.OST_CableTrayFitting)))
                                {
                                    continue;
                                }

                                // Only wiring runs are marked for tag recreation. Trays and
                                // fittings get summaries but no rebuilt tag.
                                if (IsRunCarrier(element))
                                {
                                    _belravelV320TrechosMultiteclaCorrigidos.Add(
                                        ownerId);
                                }

                                // Caminho de controle de um botão multitecla:
                                // a fase deve ser Retorno.
                                ConductorSummary s = null;

                                try
                                {
                                    // A failed or null summary skips just this element, not the
                                    // whole path.
                                    s = BuildConductorSummaryForSegment(
                                        graph,
                                        element,
                                        label);
                                }
                                catch
                                {
                                    s = null;
                                }

                                if (s == null)
                                    continue;

                                // Biphasic command labels need at least two return conductors and
                                // carry no neutral or ground. Other labels only need at least one
                                // return and keep their neutral and ground counts.
                                if (IsBiphasicLightingCommandLabel(label))
                                {
                                    s.Return = Math.Max(2, s.Return);
                                    s.Neutral = 0;
                                    s.Ground = 0;
                                    s.GroundCableSize = "";
                                    s.PreferirFaseComandoPorLetra = false;
                                }
                                else
                                {
                                    s.Return = Math.Max(1, s.Return);
                                }

                                List<ConductorSummary> list;
                                if (!novos.TryGetValue(ownerId, out list))
                                {
                                    list = new List<ConductorSummary>();
                                    novos[ownerId] = list;
                                }

                                // At most one summary per label per element. If two paths of the
                                // same label cross an element, the later path's summary replaces
                                // the earlier one.
                                int existingIndex =
                                    list.FindIndex(x =>
                                        x != null &&
                                        StringEquals(
                                            SafeString(x.DisplayLabel).Trim(),
                                            label));

                                if (existingIndex >= 0)
                                    list[existingIndex] = s;
                                else
                                    list.Add(s);
                            }
                        }
                    }
                }

                if (novos.Count == 0)
                    return 0;

                // All stored summary writes share this one transaction. If an exception escapes
                // before Commit, the outer catch runs and the transaction is disposed uncommitted.
                using (Transaction t = new Transaction(
                    doc,
                    "BELRAVEL - Corrigir retornos multitecla"))
                {
                    t.Start();

                    foreach (var kv in novos)
                    {
                        try
                        {
                            Element trecho = doc.GetElement(BelravelElementId(kv.Key));

                            if (trecho == null)
                                continue;

                            // New summaries are merged into what is already stored. Entries for
                            // other labels are kept, and matching labels (trimmed,
                            // case-insensitive) are replaced.
                            List<ConductorSummary> summaries =
                                BelravelV293LerSummariesDoStorage(trecho) ??
                                new List<ConductorSummary>();

                            // Signatures taken before and after the merge let an unchanged element
                            // be skipped without writing or counting.
                            string before =
                                BelravelV281AssinaturaSummaries(summaries);

                            foreach (ConductorSummary add in kv.Value.Where(x => x != null))
                            {
                                string label = SafeString(add.DisplayLabel).Trim();
                                int idx = summaries.FindIndex(x => x != null && StringEquals(SafeString(x.DisplayLabel).Trim(), label));
                                if (idx >= 0) summaries[idx] = add; else summaries.Add(add);
                            }
                            // V326: remove condutores base duplicados nos comandos antes de gravar.
                            summaries = BelravelV326RemoverCondutoresBaseDuplicadosNosComandos(summaries);

                            // Taken after the duplicate base-conductor cleanup, so a merge that
                            // only adds what the cleanup removes counts as unchanged.
                            string after =
                                BelravelV281AssinaturaSummaries(summaries);

                            if (StringEquals(before, after))
                                continue;

                            GravarLevantamentoFiacaoNoEletroduto(
                                trecho,
                                summaries);

                            count++;
                        }
                        catch
                        {
                            // segue para os demais trechos sem falhar todo o lote
                        }
                    }

                    t.Commit();
                }
            }
            catch
            {
                // correção defensiva: nunca impede a publicação geral
            }

            return count;
        }

        /// <summary>
        /// Returns true for a straight run with a positive length no greater than
        /// AUTO_COMPRIMENTO_MINIMO_ELETRODUTO_MM that carries at least two return labels sharing
        /// one numeric prefix. Example: "3a" and "3b" group under "3", giving true; "3a" and "4a"
        /// give false. Bends, fittings and any exception give false.
        /// </summary>
        private bool BelravelV369TrechoCurtoComDoisComandosConfirmados(Element trecho, List<ConductorSummary> summaries)
        {
            try
            {
                if (trecho == null || summaries == null || EletrodutoEhCurvaOuConexaoDeEletroduto(trecho)) return false;
                double len = ObterComprimentoEletrodutoMm(trecho);
                if (len <= 0 || len > AUTO_COMPRIMENTO_MINIMO_ELETRODUTO_MM) return false;
                // Only summaries with returns and labels made of digits followed by letters count,
                // such as "12B". A label like "L1" is ignored.
                var labels = summaries.Where(x => x != null && x.Return > 0).Select(x => SafeString(x.DisplayLabel).Trim()).Where(x => Regex.IsMatch(x, @"^\d+[A-Za-z]+$")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return labels.Count >= 2 && labels.GroupBy(x => Regex.Match(x, @"^\d+").Value).Any(g => g.Count() >= 2);
            }
            catch { return false; }
        }
        /// <summary>
        /// Deletes and re-creates the wiring tags of the runs marked by the multi-gang correction
        /// in this execution. It does nothing when no run was marked or the style is Cancelar.
        /// </summary>
        private int BelravelV320RecriarTagsTrechosMultitecla(Document doc,
                                                        View view,
                                                        GraphBuildResult graph,
                                                        FiacaoEstiloAutomatico estilo)
        {
            int count = 0;

            try
            {
                // Without runs marked by the correction in this execution there is nothing to
                // rebuild, so the correction must run earlier in the same execution.
                if (doc == null ||
                    view == null ||
                    graph == null ||
                    estilo == FiacaoEstiloAutomatico.Cancelar ||
                    _belravelV320TrechosMultiteclaCorrigidos == null ||
                    _belravelV320TrechosMultiteclaCorrigidos.Count == 0)
                {
                    return 0;
                }

                // The same leader flag drives the annotation permission check, the annotation
                // point and the tag creation, so all three agree.
                bool comLeaderPadrao =
                    estilo == FiacaoEstiloAutomatico.ComLeader;

                using (Transaction tx = new Transaction(
                    doc,
                    "BELRAVEL - Sincronizar tags multitecla"))
                {
                    tx.Start();

                    // Gathered once per call: every view element whose type is a family symbol of
                    // the target or legacy tag family. This list is reused for every run.
                    var tags =
                        new FilteredElementCollector(doc, view.Id)
                            .WhereElementIsNotElementType()
                            .ToElements()
                            .Where(e =>
                            {
                                try
                                {
                                    if (e == null)
                                        return false;

                                    ElementType et =
                                        doc.GetElement(e.GetTypeId())
                                            as ElementType;

                                    if (et == null)
                                        return false;

                                    string fam = string.Empty;

                                    try
                                    {
                                        FamilySymbol fs =
                                            et as FamilySymbol;

                                        if (fs != null)
                                            fam = SafeString(fs.FamilyName);
                                    }
                                    catch
                                    {
                                        fam = string.Empty;
                                    }

                                    return
                                        StringEquals(
                                            fam,
                                            TARGET_FAMILY_NAME) ||
                                        StringEquals(
                                            fam,
                                            LEGACY_FAMILY_NAME);
                                }
                                catch
                                {
                                    return false;
                                }
                            })
                            .ToList();

                    // Ascending ids make the processing order repeatable between runs.
                    foreach (long ownerId in _belravelV320TrechosMultiteclaCorrigidos
                                                 .OrderBy(x => x))
                    {
                        try
                        {
                            Element trecho =
                                doc.GetElement(
                                    BelravelElementId(ownerId));

                            // Bends and fittings are not retagged, even when they carry summaries.
                            if (trecho == null ||
                                !IsRunCarrier(trecho) ||
                                EletrodutoEhCurvaOuConexaoDeEletroduto(
                                    trecho))
                            {
                                continue;
                            }

                            List<ConductorSummary> summaries =
                                BelravelV293LerSummariesDoStorage(trecho);

                            if (summaries == null ||
                                summaries.Count == 0)
                            {
                                continue;
                            }

                            // Normally excluded runs can still be tagged when they are short and
                            // carry two confirmed commands of the same switch number.
                            if (!EletrodutoPermiteAnotacaoAutomatica(
                                    trecho,
                                    view,
                                    comLeaderPadrao) &&
                                !BelravelV369TrechoCurtoComDoisComandosConfirmados(trecho, summaries))
                            {
                                continue;
                            }

                            // Tags are linked to a run by its id embedded in the tag type name.
                            // Example: id 1234 gives "_1234_", which matches "…_1234_…" but not
                            // "…_12345_…" thanks to the closing underscore.
                            string token = "_" + ownerId
                                .ToString(CultureInfo.InvariantCulture) + "_";

                            var ids =
                                tags
                                    .Where(e =>
                                    {
                                        try
                                        {
                                            if (e == null)
                                                return false;

                                            ElementType et =
                                                doc.GetElement(
                                                    e.GetTypeId())
                                                    as ElementType;

                                            return
                                                et != null &&
                                                SafeString(et.Name)
                                                    .IndexOf(
                                                        token,
                                                        StringComparison.OrdinalIgnoreCase) >= 0;
                                        }
                                        catch
                                        {
                                            return false;
                                        }
                                    })
                                    .Select(e => e.Id)
                                    .Where(id =>
                                        id != null &&
                                        id != ElementId.InvalidElementId)
                                    .ToList();

                            // All old tags of this run are deleted in one call. If deletion fails,
                            // no new tag is added for the run, so it never ends up with both.
                            if (ids.Count > 0)
                            {
                                try
                                {
                                    doc.Delete(ids);
                                }
                                catch
                                {
                                    // Se a exclusão falhar, preserva
                                    // as tags existentes do trecho.
                                    continue;
                                }
                            }

                            XYZ trechoCenter =
                                GetElementCenter(trecho);

                            // Offset index 0 asks for the first automatic annotation position on
                            // the run.
                            XYZ anotacaoPoint =
                                GetAutomaticAnnotationPointOnConduit(
                                    trecho,
                                    view,
                                    0,
                                    comLeaderPadrao);

                            if (trechoCenter == null ||
                                anotacaoPoint == null)
                            {
                                continue;
                            }

                            // The tag is drawn from the summaries just read from storage, so it
                            // reflects what the correction wrote. Only successful creations are
                            // counted and recorded as annotated in this execution.
                            if (BelravelV308CriarTagVisualPorStorage(
                                    doc,
                                    view,
                                    trecho,
                                    trechoCenter,
                                    anotacaoPoint,
                                    comLeaderPadrao,
                                    summaries))
                            {
                                _belravelV308AnotacoesCriadasNestaExecucao
                                    .Add(ownerId);

                                count++;
                            }
                        }
                        catch
                        {
                            // continua para o próximo trecho
                        }
                    }

                    // Committed even when some runs failed, because per-run exceptions are caught
                    // inside the loop.
                    tx.Commit();
                }
            }
            catch
            {
                // não derruba a renderização geral
            }

            return count;
        }

        /// <summary>
        /// Builds a per-run snapshot, keyed by run id, of the stored summaries that carry returns
        /// on every run carrier in the view. Both shared fields are reset on each call, and the
        /// restored-runs set is only emptied here, never filled.
        /// </summary>
        private void BelravelV318CapturarRetornosAntesAlimentadores(Document doc, View view)
        {
            try
            {
                _belravelV318RetornosAntesAlimentadores = new Dictionary<long, List<ConductorSummary>>();
                _belravelV318TrechosRetornoRestaurado = new HashSet<long>();
                if (doc == null || view == null) return;

                // Grouping by id keeps one element per id, so each run is read once.
                var elements = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e => e != null && IsRunCarrier(e))
                    .GroupBy(e => BelravelIdInt(e.Id))
                    .Select(g => g.First())
                    .ToList();

                foreach (Element element in elements)
                {
                    try
                    {
                        long id = BelravelIdInt(element.Id);
                        // Non-positive ids cannot serve as snapshot keys and are skipped.
                        if (id <= 0) continue;

                        List<ConductorSummary> summaries = BelravelV293LerSummariesDoStorage(element);
                        if (summaries == null || summaries.Count == 0) continue;

                        // Only summaries with at least one return and a non-blank label are kept.
                        // Runs without any such summary get no snapshot entry.
                        List<ConductorSummary> retornos = summaries
                            .Where(s => s != null && s.Return > 0 && !string.IsNullOrWhiteSpace(SafeString(s.DisplayLabel)))
                            .ToList();
                        if (retornos.Count == 0) continue;

                        _belravelV318RetornosAntesAlimentadores[id] = ClonarSummariesFiacao(retornos);
                    }
                    catch
                    {
                        // continua para os demais
                    }
                }
            }
            catch
            {
                // On a failure outside the per-element loop, both fields are reset to empty rather
                // than left partly filled.
                _belravelV318RetornosAntesAlimentadores = new Dictionary<long, List<ConductorSummary>>();
                _belravelV318TrechosRetornoRestaurado = new HashSet<long>();
            }
        }
    }
}
