/*
 * Builds an undirected, weighted routing graph from a list of Revit elements and then locates
 * where other elements attach to it. Each connector whose origin can be read becomes a node keyed
 * by its owner id and a running index. Edges join the connectors of one element, connectors that
 * reference each other, and connectors of different elements lying within 2 mm. Open fitting
 * connectors are then tied sideways to the nearest cable tray run through virtual nodes, and that
 * run's edges are rebuilt in order along its curve. Fixture and lighting families anchored exactly
 * at two or more nodes get pass-through edges, and every edge in this code enters through AddEdge.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace EvviLin.Commands
{
    public partial class CmdEletrocalhas : IExternalCommand
    {
        /// <summary>
        /// Works in three passes over the connector records: edges inside each element, edges from
        /// connector references, and edges from coincident positions. It finishes with virtual
        /// lateral links and fixture pass-throughs, and keeps the records on the graph.
        /// </summary>
        private static TrayGraph ConstruirGrafoEletrocalhas(Document doc, IList<Element> elementos)
        {
            TrayGraph graph = new TrayGraph();
            // A null list yields an empty graph rather than an exception.
            if (elementos == null) return graph;

            // Positive ids of every input element; references to elements outside this set are
            // ignored later, so the graph stays within the given selection.
            HashSet<long> idsValidos = new HashSet<long>(
                elementos.Where(x => x != null)
                         .Select(x => IdLong(x.Id))
                         .Where(x => x > 0));

            List<ConnectorRecord> registros = new List<ConnectorRecord>();

            foreach (Element e in elementos)
            {
                if (e == null) continue;

                long ownerId = IdLong(e.Id);
                if (ownerId <= 0) continue;

                // Every element is registered even when it has no usable connectors, so the
                // lateral pass can still find tray runs in graph.Elements.
                graph.Elements[ownerId] = e;

                List<Connector> conectores = ObterConectoresFisicosDeInfra(e);
                if (conectores.Count == 0) continue;

                List<ConnectorRecord> registrosDoElemento = new List<ConnectorRecord>();
                // The index advances only for connectors whose origin was read, so keys stay
                // contiguous: element 123 with three connectors, the second unreadable, gets
                // E123_C0 and E123_C1.
                int localIdx = 0;

                foreach (Connector c in conectores)
                {
                    XYZ p;
                    if (!TentarObterOrigem(c, out p)) continue;

                    string nodeKey = "E" + ownerId.ToString(CultureInfo.InvariantCulture) + "_C" + localIdx.ToString(CultureInfo.InvariantCulture);
                    localIdx++;

                    RouteNode node = new RouteNode
                    {
                        Key = nodeKey,
                        Point = p,
                        OwnerElementId = ownerId
                    };

                    graph.Nodes[nodeKey] = node;

                    ConnectorRecord rec = new ConnectorRecord
                    {
                        OwnerElementId = ownerId,
                        Connector = c,
                        Point = p,
                        NodeKey = nodeKey
                    };

                    registros.Add(rec);
                    registrosDoElemento.Add(rec);
                }

                // ElementNodeKeys gets an entry only for elements that produced at least one node.
                if (registrosDoElemento.Count > 0)
                    graph.ElementNodeKeys[ownerId] = registrosDoElemento.Select(x => x.NodeKey).ToList();

                // An element with one node has nothing to join internally, but its node can still
                // be linked by the later passes.
                if (registrosDoElemento.Count < 2) continue;

                double comprimentoReal = ObterComprimentoElementoFt(e);
                bool trechoInfraLinear = EhTrechoInfraLinear(e);

                // A linear run with exactly two nodes and a positive length is weighted by its
                // real element length instead of the straight chord between its ends.
                if (trechoInfraLinear && registrosDoElemento.Count == 2 && comprimentoReal > 1e-6)
                {
                    AddEdge(graph, registrosDoElemento[0].NodeKey, registrosDoElemento[1].NodeKey, Math.Max(MIN_EDGE_FT, comprimentoReal), ownerId);
                    continue;
                }

                // Any other element gets a complete graph among its own nodes with straight-line
                // weights; a tee with three nodes gets three edges, each floored at MIN_EDGE_FT.
                for (int i = 0; i < registrosDoElemento.Count; i++)
                {
                    for (int j = i + 1; j < registrosDoElemento.Count; j++)
                    {
                        double w = registrosDoElemento[i].Point.DistanceTo(registrosDoElemento[j].Point);
                        AddEdge(graph, registrosDoElemento[i].NodeKey, registrosDoElemento[j].NodeKey, Math.Max(MIN_EDGE_FT, w), ownerId);
                    }
                }
            }

            // Owner id 0 marks joint edges that belong to no element, so the rebuild of a tray's
            // own edges leaves them in place.
            foreach (ConnectorRecord a in registros)
            {
                ConnectorSet refs = null;
                // Reading AllRefs can throw; that case is treated as a connector with no
                // references.
                try { refs = a.Connector.AllRefs; } catch { refs = null; }
                if (refs == null) continue;

                foreach (Connector refConn in refs)
                {
                    if (refConn == null || refConn.Owner == null) continue;

                    long outroOwner = IdLong(refConn.Owner.Id);
                    if (outroOwner <= 0 || outroOwner == a.OwnerElementId || !idsValidos.Contains(outroOwner)) continue;

                    XYZ pOutro;
                    if (!TentarObterOrigem(refConn, out pOutro)) continue;

                    // The referenced connector is matched by position to the nearest recorded
                    // connector of its owner instead of by object identity.
                    ConnectorRecord bMaisProximo = registros
                        .Where(x => x.OwnerElementId == outroOwner)
                        .OrderBy(x => x.Point.DistanceTo(pOutro))
                        .FirstOrDefault();

                    if (bMaisProximo == null) continue;
                    // Revit connector origins are in feet; MM_PER_FOOT converts to millimetres, so a
                    // referenced connector only links when the nearest recorded connector of that
                    // owner lies within 5 mm of it, e.g. 0.01 ft = 3.048 mm passes.
                    if (bMaisProximo.Point.DistanceTo(pOutro) * MM_PER_FOOT > CONNECTOR_MATCH_TOL_MM) continue;

                    AddEdge(graph, a.NodeKey, bMaisProximo.NodeKey, MIN_EDGE_FT, 0);
                }
            }

            // Third pass: any two connectors of different elements within 2 mm are joined even
            // without a reference between them. It compares every pair, so cost grows with the
            // square of the record count.
            double joinTolFt = 2.0 / MM_PER_FOOT;
            for (int i = 0; i < registros.Count; i++)
            {
                for (int j = i + 1; j < registros.Count; j++)
                {
                    ConnectorRecord a = registros[i];
                    ConnectorRecord b = registros[j];
                    // Connectors of the same element are skipped here because they were already
                    // joined in the first pass.
                    if (a.OwnerElementId == b.OwnerElementId) continue;
                    if (a.Point.DistanceTo(b.Point) > joinTolFt) continue;

                    AddEdge(graph, a.NodeKey, b.NodeKey, MIN_EDGE_FT, 0);
                }
            }

            CriarConexoesLateraisVirtuais(graph, registros, idsValidos);
            // Runs after the lateral pass, so the graph it receives already holds the virtual tray
            // nodes.
            CriarPassagensInternasPorDispositivosELuminarias(doc, graph);
            // Only real connector records are stored here; virtual nodes exist only in Nodes and
            // ElementNodeKeys.
            graph.ConnectorRecords = registros;
            return graph;
        }

        /// <summary>
        /// Adds edges through fixtures or luminaires that touch the network at two or more distinct
        /// nodes, and records each one as a pass-through link.
        /// </summary>
        private static void CriarPassagensInternasPorDispositivosELuminarias(Document doc, TrayGraph graph)
        {
            // An empty graph gives nothing to anchor to, so the document scan is skipped.
            if (doc == null || graph == null || graph.Nodes.Count == 0) return;

            // Scans the whole document, not only the input elements, and keeps one element per id.
            List<Element> familias = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .Where(EhElementoPassagemInternaPermitido)
                .GroupBy(x => IdLong(x.Id))
                .Select(g => g.First())
                .ToList();

            foreach (Element fam in familias)
            {
                if (fam == null) continue;

                // Only found, exact anchors whose node exists are kept, with one anchor per node
                // key compared case-insensitively.
                List<AttachmentResult> ancoragens = ObterAncoragensFisicasExatas(fam, graph)
                    .Where(x => x != null && x.Found && x.ExactConnection && !string.IsNullOrWhiteSpace(x.NodeKey) && graph.Nodes.ContainsKey(x.NodeKey))
                    .GroupBy(x => x.NodeKey, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();

                // A family needs two distinct anchored nodes before any path can run through it.
                if (ancoragens.Count < 2) continue;

                // Every pair of anchors gets an owner-0 edge weighted by straight distance and its
                // own record; a fixture anchored at three nodes yields three edges and three
                // records.
                for (int i = 0; i < ancoragens.Count; i++)
                {
                    for (int j = i + 1; j < ancoragens.Count; j++)
                    {
                        string a = ancoragens[i].NodeKey;
                        string b = ancoragens[j].NodeKey;
                        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) continue;
                        if (!graph.Nodes.TryGetValue(a, out RouteNode na) || !graph.Nodes.TryGetValue(b, out RouteNode nb)) continue;
                        if (na == null || nb == null || na.Point == null || nb.Point == null) continue;

                        double dist = na.Point.DistanceTo(nb.Point);
                        AddEdge(graph, a, b, Math.Max(MIN_EDGE_FT, dist), 0);
                        graph.PassThroughLinks.Add(new PassThroughLinkRecord
                        {
                            FamilyElementId = IdLong(fam.Id),
                            CategoryName = fam.Category != null ? Safe(fam.Category.Name) : string.Empty,
                            FamilyName = Safe(NomeElemento(fam)),
                            FromNodeKey = a,
                            ToNodeKey = b,
                            DistanceMm = dist * MM_PER_FOOT
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Accepts only elements whose category id is electrical fixtures or lighting fixtures; a
        /// null element or category is rejected.
        /// </summary>
        private static bool EhElementoPassagemInternaPermitido(Element e)
        {
            if (e == null || e.Category == null) return false;
            long catId = IdLong(e.Category.Id);
            return catId == (long)BuiltInCategory.OST_ElectricalFixtures ||
                   catId == (long)BuiltInCategory.OST_LightingFixtures;
        }

        /// <summary>
        /// For each fitting connector with no reference to another input element, picks the nearest
        /// tray run whose interior lies within that run's lateral tolerance. It links the connector
        /// to a virtual node on that run, then rebuilds each touched run once.
        /// </summary>
        private static void CriarConexoesLateraisVirtuais(TrayGraph graph, IList<ConnectorRecord> registros, ISet<long> idsValidos)
        {
            if (graph == null || registros == null || registros.Count == 0) return;

            // Candidate runs come from graph.Elements, so only input elements with a location
            // curve are considered.
            List<Element> trechos = graph.Elements.Values
                .Where(x => x != null && EhTrechoCableTray(x) && x.Location is LocationCurve)
                .ToList();
            if (trechos.Count == 0) return;

            HashSet<long> trechosModificados = new HashSet<long>();

            foreach (ConnectorRecord rec in registros)
            {
                if (rec == null || rec.Connector == null || rec.Point == null) continue;
                if (!graph.Elements.TryGetValue(rec.OwnerElementId, out Element owner)) continue;
                if (!EhCableTrayFitting(owner)) continue;

                // A connector already referencing another input element is joined by the earlier
                // passes and is left alone.
                bool temReferenciaInfra = ConectorPossuiReferenciaInfraValida(rec.Connector, idsValidos, rec.OwnerElementId);
                if (temReferenciaInfra) continue;

                Element melhorTray = null;
                XYZ melhorProjetado = null;
                double melhorParametro = 0.0;
                double melhorDist = double.PositiveInfinity;

                foreach (Element tray in trechos)
                {
                    if (tray == null) continue;

                    long trayId = IdLong(tray.Id);
                    if (trayId <= 0 || trayId == rec.OwnerElementId) continue;

                    XYZ projetado;
                    double paramNorm;
                    double distMm;
                    if (!TentarProjetarNoTrechoCableTray(tray, rec.Point, out projetado, out paramNorm, out distMm)) continue;

                    double distExtremosMm = DistanciaAteExtremidadeDoTrechoMm(tray, projetado);
                    // A projection less than 8 mm from either end of the run is rejected, so
                    // lateral links land only in the run's interior.
                    if (distExtremosMm < 8.0) continue;

                    double toleranciaMm = ObterToleranciaConexaoLateralMm(tray);
                    if (distMm > toleranciaMm) continue;
                    // A run must be strictly nearer than the best so far, so on equal distance the
                    // first run in the list wins.
                    if (distMm >= melhorDist) continue;

                    melhorTray = tray;
                    melhorProjetado = projetado;
                    melhorParametro = paramNorm;
                    melhorDist = distMm;
                }

                if (melhorTray == null || melhorProjetado == null) continue;

                long trayIdSelecionado = IdLong(melhorTray.Id);
                string trayNodeKey = ObterOuCriarNoVirtualNoTrecho(graph, melhorTray, melhorProjetado, melhorParametro);
                if (string.IsNullOrWhiteSpace(trayNodeKey)) continue;

                // The distance is held in millimetres and is converted back to feet for the edge
                // weight.
                AddEdge(graph, rec.NodeKey, trayNodeKey, Math.Max(MIN_EDGE_FT, melhorDist / MM_PER_FOOT), 0);
                // Runs are collected and rebuilt after all links are made, so a run touched by
                // several fittings is rebuilt once with all its virtual nodes.
                trechosModificados.Add(trayIdSelecionado);

                graph.VirtualLinks.Add(new VirtualLinkRecord
                {
                    TrayElementId = trayIdSelecionado,
                    FittingElementId = rec.OwnerElementId,
                    FittingNodeKey = rec.NodeKey,
                    TrayNodeKey = trayNodeKey,
                    DistanceMm = melhorDist,
                    NormalizedParameter = melhorParametro
                });
            }

            // Rebuilding chains the run's real and virtual nodes in order along its curve.
            foreach (long trayId in trechosModificados)
            {
                if (!graph.Elements.TryGetValue(trayId, out Element tray) || tray == null) continue;
                ReconstruirArestasDoTrechoComNosVirtuais(graph, tray);
            }
        }

        private static bool EhCableTrayFitting(Element e)
        {
            if (e == null || e.Category == null) return false;
            return IdLong(e.Category.Id) == (long)BuiltInCategory.OST_CableTrayFitting;
        }

        /// <summary>
        /// Returns true as soon as any reference's owner is a different element in idsValidos; any
        /// exception while reading references gives false.
        /// </summary>
        private static bool ConectorPossuiReferenciaInfraValida(Connector connector, ISet<long> idsValidos, long proprioOwnerId)
        {
            if (connector == null || idsValidos == null) return false;
            try
            {
                ConnectorSet refs = connector.AllRefs;
                if (refs == null) return false;
                foreach (Connector r in refs)
                {
                    if (r == null || r.Owner == null) continue;
                    long id = IdLong(r.Owner.Id);
                    if (id <= 0 || id == proprioOwnerId) continue;
                    if (idsValidos.Contains(id)) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Projects the point onto the run's bound curve and normalises the curve parameter to
        /// 0..1. With end parameters 2 and 12 and a projected parameter of 7, the result is (7 - 2)
        /// / 10 = 0.5.
        /// </summary>
        private static bool TentarProjetarNoTrechoCableTray(Element tray, XYZ ponto, out XYZ projetado, out double parametroNormalizado, out double distanciaMm)
        {
            projetado = null;
            parametroNormalizado = 0.0;
            distanciaMm = double.PositiveInfinity;
            // The outputs are reset before any early return, so a false result always carries a
            // null point and infinite distance.
            if (tray == null || ponto == null || !EhTrechoCableTray(tray)) return false;

            try
            {
                LocationCurve lc = tray.Location as LocationCurve;
                Curve curve = lc != null ? lc.Curve : null;
                if (curve == null || !curve.IsBound) return false;

                IntersectionResult res = curve.Project(ponto);
                if (res == null || res.XYZPoint == null) return false;

                double p0 = curve.GetEndParameter(0);
                double p1 = curve.GetEndParameter(1);
                double span = p1 - p0;
                // A curve whose end parameters coincide cannot be normalised, so the projection is
                // refused.
                if (Math.Abs(span) < 1e-12) return false;

                double param = (res.Parameter - p0) / span;
                // Clamping keeps the parameter within the run even if the projection reports a
                // value past an end.
                param = Math.Max(0.0, Math.Min(1.0, param));

                projetado = res.XYZPoint;
                parametroNormalizado = param;
                // The distance runs from the original point to its projection, in millimetres.
                distanciaMm = ponto.DistanceTo(projetado) * MM_PER_FOOT;
                return true;
            }
            catch
            {
                projetado = null;
                parametroNormalizado = 0.0;
                distanciaMm = double.PositiveInfinity;
                return false;
            }
        }

        /// <summary>
        /// Returns the smaller distance, in millimetres, from the point to either end of the run.
        /// Any failure gives infinity, so the 8 mm end check in its caller does not reject the
        /// candidate.
        /// </summary>
        private static double DistanciaAteExtremidadeDoTrechoMm(Element tray, XYZ ponto)
        {
            if (tray == null || ponto == null) return double.PositiveInfinity;
            try
            {
                LocationCurve lc = tray.Location as LocationCurve;
                Curve curve = lc != null ? lc.Curve : null;
                if (curve == null || !curve.IsBound) return double.PositiveInfinity;

                XYZ p0 = curve.GetEndPoint(0);
                XYZ p1 = curve.GetEndPoint(1);
                if (p0 == null || p1 == null) return double.PositiveInfinity;

                return Math.Min(ponto.DistanceTo(p0), ponto.DistanceTo(p1)) * MM_PER_FOOT;
            }
            catch
            {
                return double.PositiveInfinity;
            }
        }

        /// <summary>
        /// The tolerance is half the larger of width and height plus VIRTUAL_LATERAL_EXTRA_MM, e.g.
        /// a 300 x 100 mm tray gives 150 mm plus the extra. The result is clamped between the
        /// minimum and maximum constants.
        /// </summary>
        private static double ObterToleranciaConexaoLateralMm(Element tray)
        {
            double w = LerDimensaoElementoMm(tray, new string[] { "Width", "Largura" });
            double h = LerDimensaoElementoMm(tray, new string[] { "Height", "Altura" });
            double maior = Math.Max(w, h);

            // When neither dimension reads as positive, the minimum tolerance is used.
            double tol = maior > 0.0
                ? (maior * 0.5) + VIRTUAL_LATERAL_EXTRA_MM
                : VIRTUAL_LATERAL_MIN_TOL_MM;

            return Math.Max(VIRTUAL_LATERAL_MIN_TOL_MM, Math.Min(VIRTUAL_LATERAL_MAX_TOL_MM, tol));
        }

        /// <summary>
        /// Returns the key of a node already on this run within 2 mm of the projected point;
        /// otherwise it creates a virtual node there and adds it to the run's key list.
        /// </summary>
        private static string ObterOuCriarNoVirtualNoTrecho(TrayGraph graph, Element tray, XYZ pontoProjetado, double parametroNormalizado)
        {
            if (graph == null || tray == null || pontoProjetado == null) return string.Empty;

            long trayId = IdLong(tray.Id);
            if (trayId <= 0) return string.Empty;

            // A run with no recorded nodes gets a fresh key list, so the new virtual node is still
            // found by the rebuild.
            if (!graph.ElementNodeKeys.TryGetValue(trayId, out List<string> chavesTrecho))
            {
                chavesTrecho = new List<string>();
                graph.ElementNodeKeys[trayId] = chavesTrecho;
            }

            double limiar = 2.0 / MM_PER_FOOT;
            foreach (string key in chavesTrecho)
            {
                if (!graph.Nodes.TryGetValue(key, out RouteNode node) || node == null || node.Point == null) continue;
                if (node.Point.DistanceTo(pontoProjetado) <= limiar) return key;
            }

            // The counter is shared by the whole graph, so virtual keys stay unique across runs,
            // e.g. E77_V0 then E91_V1.
            int idx = graph.VirtualNodeCounter++;
            string novoKey = "E" + trayId.ToString(CultureInfo.InvariantCulture) + "_V" + idx.ToString(CultureInfo.InvariantCulture);

            graph.Nodes[novoKey] = new RouteNode
            {
                Key = novoKey,
                Point = pontoProjetado,
                OwnerElementId = trayId,
                IsVirtual = true,
                NormalizedParameter = parametroNormalizado
            };

            chavesTrecho.Add(novoKey);
            return novoKey;
        }

        /// <summary>
        /// Removes every edge owned by the run, projects each of its nodes onto the curve, sorts
        /// them by parameter, and chains neighbours. Nodes C0 at 0, V at 0.4 and C1 at 1 give edges
        /// C0–V and V–C1 in place of C0–C1.
        /// </summary>
        private static void ReconstruirArestasDoTrechoComNosVirtuais(TrayGraph graph, Element tray)
        {
            if (graph == null || tray == null || !EhTrechoCableTray(tray)) return;

            long trayId = IdLong(tray.Id);
            if (trayId <= 0) return;
            if (!graph.ElementNodeKeys.TryGetValue(trayId, out List<string> chaves) || chaves == null || chaves.Count < 2) return;

            LocationCurve lc = tray.Location as LocationCurve;
            Curve curve = lc != null ? lc.Curve : null;
            if (curve == null || !curve.IsBound) return;

            // Only edges owned by this run are removed; owner-0 joint and lateral edges on its
            // nodes remain.
            foreach (RouteNode node in graph.Nodes.Values)
            {
                if (node == null || node.Edges == null) continue;
                node.Edges.RemoveAll(e => e != null && e.OwnerElementId == trayId);
            }

            List<Tuple<string, double, XYZ>> ordenados = new List<Tuple<string, double, XYZ>>();
            double p0 = curve.GetEndParameter(0);
            double p1 = curve.GetEndParameter(1);
            double span = p1 - p0;
            if (Math.Abs(span) < 1e-12) return;

            foreach (string key in chaves)
            {
                if (!graph.Nodes.TryGetValue(key, out RouteNode node) || node == null || node.Point == null) continue;
                try
                {
                    IntersectionResult res = curve.Project(node.Point);
                    if (res == null) continue;

                    double param = (res.Parameter - p0) / span;
                    param = Math.Max(0.0, Math.Min(1.0, param));
                    ordenados.Add(Tuple.Create(key, param, res.XYZPoint ?? node.Point));
                }
                catch
                {
                }
            }

            // Equal parameters are ordered by key, case-insensitively, so the chain is the same on
            // every run.
            ordenados = ordenados.OrderBy(x => x.Item2).ThenBy(x => x.Item1, StringComparer.OrdinalIgnoreCase).ToList();
            if (ordenados.Count < 2) return;

            for (int i = 0; i < ordenados.Count - 1; i++)
            {
                string a = ordenados[i].Item1;
                string b = ordenados[i + 1].Item1;
                XYZ p = ordenados[i].Item3;
                XYZ q = ordenados[i + 1].Item3;
                // The weight is the straight distance between projected points, floored at
                // MIN_EDGE_FT.
                double dist = p != null && q != null ? p.DistanceTo(q) : 0.0;
                AddEdge(graph, a, b, Math.Max(MIN_EDGE_FT, dist), trayId);
            }
        }

        /// <summary>
        /// Stores each edge in both directions so the graph is undirected; self-loops and unknown
        /// keys are ignored. A pair may hold parallel edges with different owners, but a repeat
        /// with the same owner keeps the first weight.
        /// </summary>
        private static void AddEdge(TrayGraph graph, string a, string b, double weightFt, long ownerElementId)
        {
            if (graph == null || string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b) || string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return;
            if (!graph.Nodes.ContainsKey(a) || !graph.Nodes.ContainsKey(b)) return;

            RouteNode na = graph.Nodes[a];
            RouteNode nb = graph.Nodes[b];

            if (!na.Edges.Any(e => string.Equals(e.ToNode, b, StringComparison.OrdinalIgnoreCase) && e.OwnerElementId == ownerElementId))
            {
                na.Edges.Add(new RouteEdge
                {
                    ToNode = b,
                    WeightFt = Math.Max(MIN_EDGE_FT, weightFt),
                    OwnerElementId = ownerElementId
                });
            }

            if (!nb.Edges.Any(e => string.Equals(e.ToNode, a, StringComparison.OrdinalIgnoreCase) && e.OwnerElementId == ownerElementId))
            {
                nb.Edges.Add(new RouteEdge
                {
                    ToNode = a,
                    WeightFt = Math.Max(MIN_EDGE_FT, weightFt),
                    OwnerElementId = ownerElementId
                });
            }
        }

        /// <summary>
        /// Tries an exact attachment first, through a cable-tray-domain connector referencing an
        /// element that has graph nodes. Failing that, it takes the nearest node to any connector
        /// origin or the element centre, or a tray-body anchor when that is strictly closer.
        /// </summary>
        private static AttachmentResult EncontrarAncoragemNaRede(Element elemento, TrayGraph graph)
        {
            AttachmentResult r = new AttachmentResult();
            if (elemento == null || graph == null || graph.Nodes.Count == 0) return r;

            foreach (Connector c in ObterConectoresFisicos(elemento))
            {
                string domain = DominioConector(c);
                if (domain.IndexOf("CableTrayConduit", StringComparison.OrdinalIgnoreCase) < 0 &&
                    domain.IndexOf("CableTray", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                ConnectorSet refs = null;
                try { refs = c.AllRefs; } catch { refs = null; }
                if (refs == null) continue;

                foreach (Connector other in refs)
                {
                    if (other == null || other.Owner == null) continue;
                    long owner = IdLong(other.Owner.Id);
                    XYZ p;

                    if (graph.ElementNodeKeys.ContainsKey(owner) && TentarObterOrigem(other, out p))
                    {
                        // The chosen node is the one of the referenced owner nearest that
                        // reference's origin, and it is reported at distance 0.
                        string key = graph.ElementNodeKeys[owner]
                            .OrderBy(k => graph.Nodes[k].Point.DistanceTo(p))
                            .FirstOrDefault();

                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            r.Found = true;
                            r.ExactConnection = true;
                            r.NodeKey = key;
                            r.DistanceMm = 0.0;
                            return r;
                        }
                    }
                }
            }

            // The fallback measures from every readable connector origin plus the element centre,
            // so an element with no connectors can still attach.
            List<XYZ> pontos = new List<XYZ>();
            foreach (Connector c in ObterConectoresFisicos(elemento))
            {
                XYZ p;
                if (TentarObterOrigem(c, out p)) pontos.Add(p);
            }

            XYZ centro = ObterCentroElemento(elemento);
            if (centro != null) pontos.Add(centro);
            if (pontos.Count == 0) return r;

            // Every point is compared with every node, keeping the single closest pair.
            double best = double.MaxValue;
            string bestKey = string.Empty;

            foreach (XYZ pt in pontos)
            {
                foreach (RouteNode node in graph.Nodes.Values)
                {
                    double d = pt.DistanceTo(node.Point);
                    if (d < best)
                    {
                        best = d;
                        bestKey = node.Key;
                    }
                }
            }

            AttachmentResult viaCorpo = EncontrarOuCriarAncoragemNoCorpoCableTray(pontos, graph, null);
            // The body anchor is in millimetres and best is in feet, so best is converted before
            // comparing; on a tie the nearest node wins.
            if (viaCorpo.Found && viaCorpo.DistanceMm < best * MM_PER_FOOT)
                return viaCorpo;

            // Without a nearest key the default result, not found, is returned.
            if (!string.IsNullOrWhiteSpace(bestKey))
            {
                r.Found = true;
                r.ExactConnection = false;
                r.NodeKey = bestKey;
                r.DistanceMm = best * MM_PER_FOOT;
            }

            return r;
        }
    }
}
