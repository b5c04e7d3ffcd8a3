/*
 * Decides how wires around a pair of parallel (three-way) light switches are classified, and
 * recognises control devices from their category, names or parameters. ObterMapaZonasParalelo
 * picks the panel for a lighting label. It finds exactly two parallel controls for that label and
 * chooses the feed one with ObterParaleloMaisProximoDoQdc. It then collects the owner ids on three
 * paths (panel to feed, feed to traveller, traveller to panel terminals) and caches the map in
 * _belravelParallelZoneMapCache under panel id plus uppercased label. TryGetParallelZoneFlags and
 * the two TryClassify methods read that topology for one wire element and report whether it
 * belongs to the feed branch. The string helpers at the end pull a short command letter from
 * parameters or label text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
        /// Returns the first non-blank of the two panel-name parameters and the element name,
        /// trimmed; a null panel gives "".
        /// </summary>
        private string GetPanelName(Element panel)
        {
            if (panel == null) return "";
            string panelName = FirstNonEmpty(
                ReadStringLikeParameter(panel, "Nome do painel"),
                ReadStringLikeParameter(panel, "Panel Name"),
                SafeString(panel.Name));
            return SafeString(panelName).Trim();
        }

        /// <summary>
        /// Skips null and whitespace-only entries but returns the match untrimmed, so callers trim
        /// it themselves; no match or a null array gives "".
        /// </summary>
        private string FirstNonEmpty(params string[] values)
        {
            if (values == null) return "";
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return "";
        }

        /// <summary>
        /// Only a FamilyInstance with an MEPModel can have systems here; any exception from the API
        /// is swallowed and reported as null, as if there were no system.
        /// </summary>
        private ElectricalSystem GetPrimaryElectricalSystem(Element e)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi != null && fi.MEPModel != null)
                {
                    ICollection<ElectricalSystem> systems = fi.MEPModel.GetElectricalSystems();
                    if (systems != null && systems.Count > 0)
                    {
                        // With several circuits, the system whose CircuitNumber sorts first under
                        // NaturalLabelComparer is taken as the primary one, so the choice does not
                        // depend on the collection's order.
                        return systems.OrderBy(x => SafeString(x.CircuitNumber), new NaturalLabelComparer()).FirstOrDefault();
                    }
                }
            }
            catch { }

            return null;
        }

        private bool HasElectricalSystemInfo(Element e)
        {
            return GetPrimaryElectricalSystem(e) != null;
        }

        /// <summary>
        /// The category id is converted with BelravelIdInt and compared as a long against the
        /// built-in enum value, so only Lighting Fixtures count; elements with no category are
        /// rejected.
        /// </summary>
        private bool IsLightingElement(Element e)
        {
            if (e == null || e.Category == null) return false;
            return BelravelIdInt(e.Category.Id) == (long)BuiltInCategory.OST_LightingFixtures;
        }

        /// <summary>
        /// A Lighting Devices category is enough; otherwise the element counts as a control if the
        /// keywords appear anywhere in its category, family, type or name.
        /// </summary>
        private bool IsControlDevice(Element e)
        {
            if (e == null) return false;

            if (e.Category != null && BelravelIdInt(e.Category.Id) == (long)BuiltInCategory.OST_LightingDevices)
            {
                return true;
            }

            // The four parts are joined with spaces and lowercased, so a keyword can match inside
            // a longer word in any of them, e.g. a family named "Switchboard" also matches
            // "switch".
            string txt = (SafeCategory(e) + " " + SafeFamily(e) + " " + SafeType(e) + " " + SafeName(e)).ToLowerInvariant();
            if (txt.Contains("interruptor")) return true;
            if (txt.Contains("switch")) return true;
            if (txt.Contains("comando")) return true;
            if (txt.Contains("tecla")) return true;
            return false;
        }

        /// <summary>
        /// Builds or fetches the parallel-switch zone map for one label and panel. The object
        /// returned is the same instance kept in the cache, so every caller for that key shares it.
        /// An invalid map (Valid false) is also cached, which stops the search being repeated for
        /// that key.
        /// </summary>
        private BelravelParallelZoneMap ObterMapaZonasParalelo(GraphBuildResult graph, string label, long painelElementId)
        {
            string normalizedLabel = SafeString(label).Trim();
            BelravelParallelZoneMap vazio = new BelravelParallelZoneMap();

            try
            {
                // A blank label or a graph without terminals gives an empty map that is not
                // cached.
                if (string.IsNullOrWhiteSpace(normalizedLabel) || graph == null || graph.Terminals == null)
                {
                    return vazio;
                }

                long painelEscopo = painelElementId;
                // With no panel given, a panel is inferred only when all terminals that have a
                // panel agree on a single one. With two or more distinct panels painelEscopo stays
                // at or below zero, so no path search runs and the map remains invalid.
                if (painelEscopo <= 0)
                {
                    List<long> paineisCandidatos = graph.Terminals
                        .Where(t => t != null && t.HasPanel)
                        .Select(t => t.PanelElementId)
                        .Distinct()
                        .ToList();

                    if (paineisCandidatos.Count == 1)
                    {
                        painelEscopo = paineisCandidatos[0];
                    }
                }

                vazio.PanelElementId = painelEscopo;

                // The key joins the panel id and the uppercased label, e.g. panel 4021 and label "
                // l1 " give "4021|L1". An unresolved panel gives keys such as "0|L1".
                string cacheKey = painelEscopo.ToString(CultureInfo.InvariantCulture) + "|" + normalizedLabel.ToUpperInvariant();
                try
                {
                    BelravelParallelZoneMap cached;
                    // A cache failure is ignored so that the map is simply rebuilt.
                    if (_belravelParallelZoneMapCache != null && _belravelParallelZoneMapCache.TryGetValue(cacheKey, out cached) && cached != null)
                    {
                        return cached;
                    }
                }
                catch { }

                if (painelEscopo > 0)
                {
                    // Collects label-matched controls whose target panel resolves to this panel,
                    // deduplicated by TerminalId. Unlike the direct classifier, this does not
                    // filter on IsParallelControl.
                    List<TerminalAttachment> paralelosLabel = graph.Terminals
                        .Where(t => t != null && t.IsControlDevice && ControlMatchesLightingLabelScoped(graph, t, label))
                        .Where(t => ResolverPainelAlvoDoLabelParaControle(graph, t, label) == painelEscopo)
                        .GroupBy(t => t.TerminalId)
                        .Select(g => g.First())
                        .ToList();

                    var paralelos = paralelosLabel;

                    // Zones are built only when exactly two controls qualify; with one, three or
                    // more, the map stays invalid.
                    if (paralelos.Count == 2)
                    {
                        // The feed control is the one nearer to the panel by path length, then
                        // distance, then id. The other control of the pair becomes the traveller
                        // side.
                        TerminalAttachment feed = ObterParaleloMaisProximoDoQdc(graph, paralelos, label, painelEscopo);
                        TerminalAttachment traveller = paralelos.FirstOrDefault(p => feed == null || p.TerminalId != feed.TerminalId);

                        if (feed != null && traveller != null)
                        {
                            vazio.FeedControlId = feed.TerminalId;
                            vazio.ReturnControlId = traveller.TerminalId;

                            // FeedOwners holds every positive owner id on the path from the feed
                            // control's nodes to the panel.
                            PathSearchResult caminhoFeedReal = BelravelV284EncontrarCaminhoAtePainelReal(graph, feed.NodeKeys, painelEscopo);
                            if (caminhoFeedReal != null && caminhoFeedReal.Found && caminhoFeedReal.OwnerPath != null)
                            {
                                foreach (long id in caminhoFeedReal.OwnerPath.Where(x => x > 0))
                                {
                                    vazio.FeedOwners.Add(id);
                                }
                            }

                            // TravellerOwners holds the owner ids on the shortest path between the
                            // two controls.
                            PathSearchResult caminhoFeedParaTraveller = FindShortestPathBetweenNodeSets(graph, feed.NodeKeys, traveller.NodeKeys);
                            if (caminhoFeedParaTraveller != null && caminhoFeedParaTraveller.Found && caminhoFeedParaTraveller.OwnerPath != null)
                            {
                                foreach (long id in caminhoFeedParaTraveller.OwnerPath.Where(x => x > 0))
                                {
                                    vazio.TravellerOwners.Add(id);
                                }
                            }

                            // ReturnOwners gathers the ids on the paths from the traveller control
                            // to every distinct terminal flagged HasPanel. Ids shared by several
                            // paths are added once per path, so the collection type decides
                            // whether duplicates remain.
                            foreach (TerminalAttachment lamp in graph.Terminals
                                .Where(t => t != null && t.HasPanel)
                                .GroupBy(t => t.TerminalId)
                                .Select(g => g.First())
                                .ToList())
                            {
                                PathSearchResult caminhoTraveller = FindShortestPathBetweenNodeSets(graph, traveller.NodeKeys, lamp.NodeKeys);
                                if (caminhoTraveller != null && caminhoTraveller.Found && caminhoTraveller.OwnerPath != null)
                                {
                                    foreach (long id in caminhoTraveller.OwnerPath.Where(x => x > 0))
                                    {
                                        vazio.ReturnOwners.Add(id);
                                    }
                                }
                            }

                            // The map is usable if any one of the three paths produced an owner
                            // id, even if the other searches failed.
                            vazio.Valid = vazio.FeedOwners.Count > 0 || vazio.TravellerOwners.Count > 0 || vazio.ReturnOwners.Count > 0;
                        }
                    }
                }

                try
                {
                    if (_belravelParallelZoneMapCache == null)
                    {
                        _belravelParallelZoneMapCache = new Dictionary<string, BelravelParallelZoneMap>(StringComparer.OrdinalIgnoreCase);
                    }
                    // The dictionary is case-insensitive and the key is rebuilt the same way as
                    // for the lookup, so a later call with the label in other casing hits this
                    // entry.
                    string cacheKeyFinal = painelEscopo.ToString(CultureInfo.InvariantCulture) + "|" + normalizedLabel.ToUpperInvariant();
                    _belravelParallelZoneMapCache[cacheKeyFinal] = vazio;
                }
                catch { }
            }
            catch
            {
                // Any failure in the build replaces the partly filled map with an empty, invalid
                // one that keeps the caller's panel id; in this case nothing is cached.
                vazio = new BelravelParallelZoneMap() { PanelElementId = painelElementId };
            }

            return vazio;
        }

        /// <summary>
        /// Returns true only when a valid zone map exists. The out flags then tell whether the
        /// start element's id is among the feed, traveller or return owners, and more than one flag
        /// can be true. On false, all three flags are false.
        /// </summary>
        private bool TryGetParallelZoneFlags(GraphBuildResult graph, Element start, string label, long painelElementId, out bool feed, out bool travellers, out bool retorno)
        {
            feed = false;
            travellers = false;
            retorno = false;

            try
            {
                if (graph == null || start == null || string.IsNullOrWhiteSpace(label))
                {
                    return false;
                }

                BelravelParallelZoneMap mapa = ObterMapaZonasParalelo(graph, label, painelElementId);
                if (mapa == null || !mapa.Valid)
                {
                    return false;
                }

                // The map is rejected when both panel ids are positive and differ.
                if (painelElementId > 0 && mapa.PanelElementId > 0 && mapa.PanelElementId != painelElementId)
                {
                    return false;
                }

                long startId = BelravelIdInt(start.Id);
                feed = mapa.FeedOwners.Contains(startId);
                travellers = mapa.TravellerOwners.Contains(startId);
                retorno = mapa.ReturnOwners.Contains(startId);
                return true;
            }
            catch
            {
                feed = false;
                travellers = false;
                retorno = false;
                return false;
            }
        }

        /// <summary>
        /// Decides whether wire segment start sits on the feed control's branch, for a label with
        /// exactly two parallel controls and no other controls taken into account. Returns false
        /// whenever the nearer control cannot be told apart without ambiguity; isFeedBranch is
        /// meaningful only when the method returns true.
        /// </summary>
        private bool TryClassifyDirectParallelBranchByControlRole(GraphBuildResult graph, Element start, string label, long painelElementId, out bool isFeedBranch)
        {
            isFeedBranch = false;

            try
            {
                if (graph == null || start == null || string.IsNullOrWhiteSpace(label))
                {
                    return false;
                }

                // Only controls flagged IsParallelControl, with graph nodes, matching the label
                // and, when a panel is given, resolving to that panel are counted. An exception
                // while resolving a control's panel excludes that control instead of failing the
                // whole query.
                List<TerminalAttachment> paralelosLabel = graph.Terminals
                    .Where(t => t != null &&
                                t.IsControlDevice &&
                                t.IsParallelControl &&
                                ControlMatchesLightingLabelScoped(graph, t, label) &&
                                t.NodeKeys != null &&
                                t.NodeKeys.Count > 0)
                    .Where(t =>
                    {
                        try
                        {
                            return painelElementId <= 0 || ResolverPainelAlvoDoLabelParaControle(graph, t, label) == painelElementId;
                        }
                        catch
                        {
                            return false;
                        }
                    })
                    .GroupBy(t => t.TerminalId)
                    .Select(g => g.First())
                    .ToList();

                var paralelos = paralelosLabel;

                if (paralelos.Count != 2)
                {
                    return false;
                }

                // The feed is chosen with the same panel preference, so it agrees with the one
                // ObterMapaZonasParalelo picks for that panel.
                TerminalAttachment feedDoPar = ObterParaleloMaisProximoDoQdc(graph, paralelos, label, painelElementId);
                if (feedDoPar == null)
                {
                    return false;
                }

                // A segment missing from ElementNodes gets an empty node set, which sends it to
                // the geometric fallback below.
                List<string> nodesSegmentoList = null;
                graph.ElementNodes.TryGetValue(BelravelIdInt(start.Id), out nodesSegmentoList);
                HashSet<string> nodesDoSegmento = new HashSet<string>(
                    nodesSegmentoList ?? new List<string>(),
                    StringComparer.OrdinalIgnoreCase);

                // A control sharing a graph node with the segment is attached to it directly. If
                // both controls share a node, the segment connects them and cannot be assigned to
                // one side, so the method gives up.
                List<TerminalAttachment> paralelosNoneIntermediario = paralelos
                    .Where(p => p.NodeKeys != null && p.NodeKeys.Any(n => nodesDoSegmento.Contains(n)))
                    .GroupBy(p => p.TerminalId)
                    .Select(g => g.First())
                    .ToList();

                TerminalAttachment terminalBloco = null;
                if (paralelosNoneIntermediario.Count == 1)
                {
                    terminalBloco = paralelosNoneIntermediario[0];
                }
                else if (paralelosNoneIntermediario.Count > 1)
                {
                    return false;
                }
                else
                {
                    // Without shared nodes, the segment must be a curve-based element so that its
                    // two endpoints can be measured against the control centres.
                    LocationCurve locCurve = start.Location as LocationCurve;
                    Curve curveSeg = locCurve != null ? locCurve.Curve : null;
                    if (curveSeg == null)
                    {
                        return false;
                    }

                    XYZ segPontoA = null;
                    XYZ segPontoB = null;
                    try
                    {
                        segPontoA = curveSeg.GetEndPoint(0);
                        segPontoB = curveSeg.GetEndPoint(1);
                    }
                    catch
                    {
                        return false;
                    }

                    // Each control gets the distance from its centre to the segment's nearer
                    // endpoint; a control with no centre is left out.
                    List<Tuple<TerminalAttachment, double>> porDistancia = new List<Tuple<TerminalAttachment, double>>();
                    foreach (TerminalAttachment t in paralelos)
                    {
                        Element elemTerm = null;
                        graph.Elements.TryGetValue(t.TerminalId, out elemTerm);
                        XYZ centroTerm = GetElementCenter(elemTerm);
                        if (centroTerm == null) continue;

                        double dA = Distancia2D(centroTerm, segPontoA);
                        double dB = Distancia2D(centroTerm, segPontoB);
                        double minDist = Math.Min(dA, dB);
                        porDistancia.Add(Tuple.Create(t, minDist));
                    }

                    // Ties in distance are broken by the lower TerminalId so the order is stable.
                    porDistancia = porDistancia
                        .OrderBy(x => x.Item2)
                        .ThenBy(x => x.Item1.TerminalId)
                        .ToList();

                    // The nearest control must be within 2.0 of an endpoint, in Distancia2D units,
                    // or the segment is treated as not belonging to either control.
                    if (porDistancia.Count == 0 || porDistancia[0].Item2 > 2.0)
                    {
                        return false;
                    }

                    // If the runner-up is within MmToFeet(100.0) of the nearest, e.g. both at the
                    // same distance, the segment is ambiguous and no classification is made.
                    if (porDistancia.Count > 1 && Math.Abs(porDistancia[1].Item2 - porDistancia[0].Item2) <= MmToFeet(100.0))
                    {
                        return false;
                    }

                    terminalBloco = porDistancia[0].Item1;
                }

                if (terminalBloco == null) return false;

                // The segment is on the feed branch exactly when its attached control is the
                // pair's feed control.
                isFeedBranch = terminalBloco.TerminalId == feedDoPar.TerminalId;
                return true;
            }
            catch
            {
                isFeedBranch = false;
                return false;
            }
        }

        /// <summary>
        /// Same idea as the direct classifier, but for labels whose controls include at least one
        /// non-parallel control besides exactly two parallel ones. No panel filter is applied, and
        /// the feed is resolved without a preferred panel.
        /// </summary>
        private bool TryClassifyParallelBranchInIntermediateGroup(GraphBuildResult graph, Element start, string label, out bool isFeedBranch)
        {
            isFeedBranch = false;

            try
            {
                if (graph == null || start == null || string.IsNullOrWhiteSpace(label))
                {
                    return false;
                }

                List<TerminalAttachment> paralelosLabel = graph.Terminals
                    .Where(t => t != null && t.IsControlDevice && ControlMatchesLightingLabelScoped(graph, t, label))
                    .GroupBy(t => t.TerminalId)
                    .Select(g => g.First())
                    .ToList();

                var terminaisComLabel = paralelosLabel;

                // Requires exactly two parallel controls and at least three controls in total. For
                // example, two parallel plus one other passes, while two parallel alone fails.
                if (terminaisComLabel.Count(t => t.IsParallelControl) != 2 || terminaisComLabel.Count < 3)
                {
                    return false;
                }

                List<TerminalAttachment> paralelos = terminaisComLabel
                    .Where(t => t.IsParallelControl)
                    .ToList();

                List<string> nodesSegmentoList = null;
                graph.ElementNodes.TryGetValue(BelravelIdInt(start.Id), out nodesSegmentoList);
                HashSet<string> nodesDoSegmento = new HashSet<string>(
                    nodesSegmentoList ?? new List<string>(),
                    StringComparer.OrdinalIgnoreCase);

                LocationCurve locCurve = start.Location as LocationCurve;
                Curve curveSeg = locCurve != null ? locCurve.Curve : null;

                // Starts at double.MaxValue so that the first control within tolerance replaces
                // it.
                TerminalAttachment terminalMaisProximo = null;
                double melhorDist = double.MaxValue;

                foreach (TerminalAttachment p in paralelos)
                {
                    bool compartilhaNo = p.NodeKeys != null &&
                        p.NodeKeys.Any(n => nodesDoSegmento.Contains(n));

                    Element elemTerm = null;
                    graph.Elements.TryGetValue(p.TerminalId, out elemTerm);

                    double dist = double.MaxValue;
                    // A shared graph node counts as distance 0. Otherwise the nearer curve
                    // endpoint is measured, and a segment that is not a curve leaves the distance
                    // at MaxValue.
                    if (compartilhaNo)
                    {
                        dist = 0.0;
                    }
                    else
                    {
                        XYZ centroTerm = GetElementCenter(elemTerm);
                        if (centroTerm != null && curveSeg != null)
                        {
                            try
                            {
                                XYZ a = curveSeg.GetEndPoint(0);
                                XYZ b = curveSeg.GetEndPoint(1);
                                dist = Math.Min(Distancia2D(centroTerm, a), Distancia2D(centroTerm, b));
                            }
                            catch { }
                        }
                    }

                    // The comparison is strict, so among controls at equal distance (e.g. both
                    // sharing a node at 0) the first in Terminals order wins. Anything beyond 2.0
                    // is ignored.
                    if (dist <= 2.0 && dist < melhorDist)
                    {
                        melhorDist = dist;
                        terminalMaisProximo = p;
                    }
                }

                if (terminalMaisProximo == null)
                {
                    return false;
                }

                // Passing 0 makes the feed selection resolve each control's own target panel for
                // the label.
                TerminalAttachment feedoDoPar = ObterParaleloMaisProximoDoQdc(graph, paralelos, label, 0L);
                if (feedoDoPar == null)
                {
                    return false;
                }

                isFeedBranch = terminalMaisProximo.TerminalId == feedoDoPar.TerminalId;
                return true;
            }
            catch
            {
                isFeedBranch = false;
                return false;
            }
        }

        /// <summary>
        /// Picks the control nearest to the panel, comparing in order: the count of distinct
        /// positive owner ids on its path to the panel, then the smallest 2D distance from its
        /// centre to any reference panel centre, then the lowest TerminalId. Example: step counts 5
        /// and 7 pick the first; with both at 5 and distances 3.2 and 1.1, the second wins.
        /// </summary>
        private TerminalAttachment ObterParaleloMaisProximoDoQdc(GraphBuildResult graph, IList<TerminalAttachment> paralelos, string label, long painelPreferencial = 0)
        {
            if (graph == null || paralelos == null || paralelos.Count == 0)
            {
                return null;
            }

            TerminalAttachment melhor = null;
            int melhorPassos = int.MaxValue;
            double melhorDistanciaQdc = double.MaxValue;
            List<XYZ> centrosPaineisReferencia = new List<XYZ>();

            try
            {
                // Reference panels are the preferred one if given; otherwise each control's
                // resolved target panel. If none resolves, every panel in PanelNodes is used.
                HashSet<long> paineisReferencia = new HashSet<long>();
                if (painelPreferencial > 0)
                {
                    paineisReferencia.Add(painelPreferencial);
                }
                else
                {
                    foreach (TerminalAttachment parallel in paralelos)
                    {
                        long painelParallel = ResolverPainelAlvoDoLabelParaControle(graph, parallel, label);
                        if (painelParallel > 0) paineisReferencia.Add(painelParallel);
                    }
                }

                // The cast lets the two different collection types share one branch of the
                // conditional.
                IEnumerable<long> listaPaineis = paineisReferencia.Count > 0
                    ? (IEnumerable<long>)paineisReferencia
                    : graph.PanelNodes.Keys;

                foreach (long idPainel in listaPaineis)
                {
                    Element elPainel = null;
                    graph.Elements.TryGetValue(idPainel, out elPainel);
                    XYZ centroPainel = GetElementCenter(elPainel);
                    if (centroPainel != null)
                    {
                        centrosPaineisReferencia.Add(centroPainel);
                    }
                }
            }
            catch { }

            // Controls with no graph nodes are skipped entirely, so null is returned if every
            // control lacks nodes.
            foreach (TerminalAttachment paralelo in paralelos)
            {
                if (paralelo == null || paralelo.NodeKeys == null || paralelo.NodeKeys.Count == 0)
                {
                    continue;
                }

                // A control whose path is not found keeps int.MaxValue steps and loses to any
                // control with a path.
                int passos = int.MaxValue;
                try
                {
                    PathSearchResult pathControl = painelPreferencial > 0
                        ? BelravelV284EncontrarCaminhoAtePainelReal(graph, paralelo.NodeKeys, painelPreferencial)
                        : ObterCaminhoControleAtePainelDoLabel(graph, paralelo, label);

                    if (pathControl != null && pathControl.Found && pathControl.OwnerPath != null)
                    {
                        passos = pathControl.OwnerPath
                            .Where(x => x > 0)
                            .Distinct()
                            .Count();
                    }
                }
                catch { }

                // Without a centre or reference panels the distance stays at MaxValue, which
                // leaves the choice to the step count and the id.
                double distPainelMin = double.MaxValue;
                try
                {
                    Element elParallel = null;
                    graph.Elements.TryGetValue(paralelo.TerminalId, out elParallel);
                    XYZ centroDispositivo = GetElementCenter(elParallel);

                    if (centroDispositivo != null && centrosPaineisReferencia.Count > 0)
                    {
                        distPainelMin = centrosPaineisReferencia
                            .Min(p => Distancia2D(p, centroDispositivo));
                    }
                }
                catch { }

                bool melhorPorContagem = passos < melhorPassos;
                bool melhorPorDistancia = passos == melhorPassos && distPainelMin < melhorDistanciaQdc;
                // The id tie-break applies only when step counts match and distances agree within
                // 0.000001, so a lower id never overrides a strictly shorter distance.
                bool melhorPorId = passos == melhorPassos &&
                    Math.Abs(distPainelMin - melhorDistanciaQdc) < 0.000001 &&
                    (melhor == null || paralelo.TerminalId < melhor.TerminalId);

                // The first control with nodes is always accepted as a starting value, even when
                // it has no path and no distance.
                if (melhor == null ||
                    melhorPorContagem ||
                    melhorPorDistancia ||
                    melhorPorId)
                {
                    melhor = paralelo;
                    melhorPassos = passos;
                    melhorDistanciaQdc = distPainelMin;
                }
            }

            return melhor;
        }

        /// <summary>
        /// Recognises an intermediate (four-way) switch by keywords in its lowercased category,
        /// family, type and name, including accented and unaccented Portuguese spellings.
        /// </summary>
        private bool IsIntermediateControlDevice(Element e)
        {
            if (e == null) return false;

            string txt = (SafeCategory(e) + " " + SafeFamily(e) + " " + SafeType(e) + " " + SafeName(e)).ToLowerInvariant();
            if (txt.Contains("intermediário")) return true;
            if (txt.Contains("intermediario")) return true;
            if (txt.Contains("interruptor intermediário")) return true;
            if (txt.Contains("interruptor intermediario")) return true;
            if (txt.Contains("four way")) return true;
            if (txt.Contains("4 way")) return true;
            if (txt.Contains("four-way")) return true;
            if (txt.Contains("intermediate switch")) return true;
            if (txt.Contains("crossover switch")) return true;

            // When no keyword matches, the value TryReadAnyParameter returns for the listed
            // parameter names is normalised with NormalizeScheduleHeader. That value is then
            // checked for the uppercase tokens without spaces shown below.
            string valor = TryReadAnyParameter(e, new string[] {
                "Tipo de interruptor",
                "Tipo Interruptor",
                "Tipo de comando",
                "Tipo Comando",
                "Modelo",
                "Função",
                "Funcao",
                "Intermediário",
                "Intermediario"
            });

            string hdr = NormalizeScheduleHeader(valor);
            return hdr.Contains("INTERMEDIARIO") || hdr.Contains("FOURWAY") || hdr.Contains("4WAY") || hdr.Contains("INTERMEDIATESWITCH") || hdr.Contains("CROSSOVERSWITCH");
        }

        /// <summary>
        /// True when the segment touches an intermediate control of the label. Touching means the
        /// two share a graph node, or the control's centre lies within 2.0 of the curve and within
        /// 2.0 of one of its endpoints. Any exception yields false.
        /// </summary>
        private bool IsSegmentDirectlyAttachedToIntermediateControlLabel(GraphBuildResult graph, Element start, string label)
        {
            try
            {
                if (graph == null || start == null || string.IsNullOrWhiteSpace(label))
                {
                    return false;
                }

                List<string> nodesListSeg = null;
                graph.ElementNodes.TryGetValue(BelravelIdInt(start.Id), out nodesListSeg);
                HashSet<string> nodes = new HashSet<string>(
                    nodesListSeg ?? new List<string>(),
                    StringComparer.OrdinalIgnoreCase);

                List<TerminalAttachment> todosTerminaisComLabel = graph.Terminals
                    .Where(t => t != null && t.IsControlDevice && ControlMatchesLightingLabelScoped(graph, t, label))
                    .GroupBy(t => t.TerminalId)
                    .Select(g => g.First())
                    .ToList();

                // The topology rule treats every non-parallel control as intermediate when the
                // label has at least three controls and at least two of them are parallel, even if
                // its name says nothing about it.
                int qtdParalelos = todosTerminaisComLabel.Count(t => t.IsParallelControl);
                bool existeIntermediarioPorTopologia = todosTerminaisComLabel.Count >= 3 && qtdParalelos >= 2;

                LocationCurve locCurve = start.Location as LocationCurve;
                Curve curveSeg = locCurve != null ? locCurve.Curve : null;
                double tol = 2.0;

                foreach (TerminalAttachment tIntermediario in todosTerminaisComLabel)
                {
                    Element elIntermediario = null;
                    graph.Elements.TryGetValue(tIntermediario.TerminalId, out elIntermediario);

                    bool xmlIntermediario = IsIntermediateControlDevice(elIntermediario);
                    // A control qualifies as intermediate by its own text or parameters, or by the
                    // topology rule; controls meeting neither are skipped.
                    bool topologicoIntermediario = existeIntermediarioPorTopologia && !tIntermediario.IsParallelControl;

                    if (!xmlIntermediario && !topologicoIntermediario)
                    {
                        continue;
                    }

                    // A shared graph node is accepted at once, before any geometry is checked.
                    if (tIntermediario.NodeKeys != null)
                    {
                        bool compartilhaNo = tIntermediario.NodeKeys.Any(nd => nodes.Contains(nd));
                        if (compartilhaNo)
                        {
                            return true;
                        }
                    }

                    XYZ centroIntermediario = GetElementCenter(elIntermediario);
                    if (centroIntermediario != null && curveSeg != null)
                    {
                        try
                        {
                            // The projection gives the closest point on the curve. Checking the
                            // nearer endpoint as well keeps a control beside the middle of a long
                            // segment from counting, because only controls near an end are
                            // accepted.
                            IntersectionResult projecaoIntermediario = curveSeg.Project(centroIntermediario);
                            if (projecaoIntermediario != null && projecaoIntermediario.XYZPoint != null)
                            {
                                double distProjecao = Distancia2D(projecaoIntermediario.XYZPoint, centroIntermediario);
                                if (distProjecao <= tol)
                                {
                                    XYZ a = curveSeg.GetEndPoint(0);
                                    XYZ b = curveSeg.GetEndPoint(1);
                                    double distSegA = Distancia2D(a, centroIntermediario);
                                    double distSegB = Distancia2D(b, centroIntermediario);

                                    if (Math.Min(distSegA, distSegB) <= tol)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Mirrors the intermediate check for parallel (three-way) switches, first by keywords and
        /// then by the normalised parameter value.
        /// </summary>
        private bool IsParallelControlDevice(Element e)
        {
            if (e == null) return false;

            string txt = (SafeCategory(e) + " " + SafeFamily(e) + " " + SafeType(e) + " " + SafeName(e)).ToLowerInvariant();
            if (txt.Contains("paralelo")) return true;
            if (txt.Contains("three way")) return true;
            if (txt.Contains("3 way")) return true;
            if (txt.Contains("three-way")) return true;
            if (txt.Contains("interruptor paralelo")) return true;

            string valor = TryReadAnyParameter(e, new string[] {
                "Tipo de interruptor",
                "Tipo Interruptor",
                "Tipo de comando",
                "Tipo Comando",
                "Modelo",
                "Função",
                "Funcao",
                "Paralelo"
            });

            string hdr = NormalizeScheduleHeader(valor);
            if (hdr.Contains("PARALELO") || hdr.Contains("THREEWAY") || hdr.Contains("3WAY")) return true;

            return false;
        }

        /// <summary>
        /// Reads a command identifier from the first matching parameter name. Only values of up to
        /// three characters after trimming are accepted and uppercased, e.g. " a " gives "A", while
        /// "Sala" gives "".
        /// </summary>
        private string TryResolveCommandSuffix(Element e)
        {
            List<string> headers = new List<string>() {
                "ID do comando",
                "Id do comando",
                "ID COMANDO",
                "COMANDO",
                "Command",
                "Command ID",
                "Switch ID",
                "Interruptor",
                "Tecla",
                "ID",
                "Letra"
            };

            string valor = TryReadAnyParameter(e, headers.ToArray());
            if (!string.IsNullOrWhiteSpace(valor))
            {
                valor = valor.Trim();
                if (valor.Length <= 3)
                {
                    return valor.ToUpperInvariant();
                }
            }

            return "";
        }

        /// <summary>
        /// Takes the last run of letters in the label, uppercased. Example "L1-ab2": the trailing
        /// '2' is skipped because no letter has been seen yet, then 'b' and 'a' give "AB", and '-'
        /// stops the scan. A label with no letters, such as "12", gives "".
        /// </summary>
        private string ExtractCommandSuffixFromLabel(string raw)
        {
            raw = SafeString(raw).Trim();
            if (string.IsNullOrWhiteSpace(raw)) return "";

            StringBuilder sb = new StringBuilder();
            // The loop runs from the end and inserts at the front so that the letters keep their
            // original order.
            for (int i = raw.Length - 1; i >= 0; i--)
            {
                char c = raw[i];
                if (char.IsLetter(c))
                {
                    sb.Insert(0, char.ToUpperInvariant(c));
                }
                else if (sb.Length > 0)
                {
                    break;
                }
            }

            return sb.ToString().Trim();
        }
    }
}
