/*
 * Picks where a circuit's route enters and leaves the cable-tray graph, and gathers the cable data
 * used for tray fill. The load's own tray connections give exact anchor nodes. For each one, the
 * panel is anchored inside the same connected component by direct connection, the nearest node, or
 * a virtual node projected onto a tray segment. A Dijkstra search then measures the path, and the
 * best pair favours exact panel connections, then the closest panel anchor, then the shortest
 * path. The panel search can add virtual nodes and rebuild edges in the shared graph. Separately,
 * circuit data comes from extensible storage with parameter fallbacks, and conductor counts and
 * external diameters give the total cable cross-section area.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Xml;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Formatting = Newtonsoft.Json.Formatting;
using JsonConvert = Newtonsoft.Json.JsonConvert;

namespace EvviLin.Commands
{
    public partial class CmdEletrocalhas : IExternalCommand
    {
        /// <summary>
        /// Tenta descobrir as ancoragens pelas conexões físicas da própria carga.
        /// </summary>
        private static bool TentarEscolherAncoragensCompativeisPorConexoesDaCarga(
            Element painel,
            Element carga,
            TrayGraph graph,
            out AttachmentResult origemEscolhida,
            out AttachmentResult destinoEscolhido)
        {
            // Both outputs stay null on every false return.
            origemEscolhida = null;
            destinoEscolhido = null;

            if (painel == null || carga == null || graph == null || graph.Nodes.Count == 0)
                return false;

            // A load with fewer than two distinct tray nodes is rejected here, even if one of its
            // nodes could be routed.
            List<AttachmentResult> origensCarga = ObterAncoragensFisicasExatas(carga, graph);
            if (origensCarga.Count < 2)
                return false;

            AttachmentResult melhorOrigem = null;
            AttachmentResult melhorDestino = null;
            // 0 means the panel anchor is an exact connection and 1 means a geometric one; lower
            // wins.
            int melhorPrioridadeExata = int.MaxValue;
            // Holds the best path length in feet found so far, while the origin distance below is
            // in millimetres.
            double melhorDistanciaDestino = double.PositiveInfinity;
            double melhorDistanciaOrigem = double.PositiveInfinity;

            foreach (AttachmentResult destino in origensCarga)
            {
                if (destino == null || !destino.Found || string.IsNullOrWhiteSpace(destino.NodeKey) || !graph.Nodes.ContainsKey(destino.NodeKey))
                    continue;

                // The panel is searched only in the component holding this load node, so a path
                // between them can exist. This call may also add a virtual node to the graph.
                AttachmentResult origem = EncontrarAncoragemNaMesmaRede(painel, graph, destino.NodeKey);
                // Panel anchors farther than MAX_AUTO_ATTACH_MM are not used.
                if (origem == null || !origem.Found || origem.DistanceMm > MAX_AUTO_ATTACH_MM)
                    continue;
                if (string.IsNullOrWhiteSpace(origem.NodeKey) || !graph.Nodes.ContainsKey(origem.NodeKey))
                    continue;

                PathResult caminho = EncontrarMenorCaminho(graph, origem.NodeKey, destino.NodeKey);
                if (caminho == null || !caminho.Found)
                    continue;

                int prioridadeExata = origem.ExactConnection ? 0 : 1;
                bool melhora = false;

                if (melhorDestino == null || prioridadeExata < melhorPrioridadeExata)
                {
                    melhora = true;
                }
                else if (prioridadeExata == melhorPrioridadeExata)
                {
                    // Origin distances within 0.1 mm count as equal. For example, 5.00 mm and 5.05
                    // mm let the shorter path decide, but 5 mm beats 8 mm whatever the paths. A
                    // full tie keeps the earlier candidate.
                    if (origem.DistanceMm < melhorDistanciaOrigem - 0.1)
                        melhora = true;
                    else if (Math.Abs(origem.DistanceMm - melhorDistanciaOrigem) <= 0.1 &&
                             caminho.DistanceFt < melhorDistanciaDestino - 1e-9)
                        melhora = true;
                }

                if (!melhora)
                    continue;

                melhorOrigem = origem;
                melhorDestino = destino;
                melhorPrioridadeExata = prioridadeExata;
                melhorDistanciaDestino = caminho.DistanceFt;
                melhorDistanciaOrigem = origem.DistanceMm;
            }

            if (melhorOrigem == null || melhorDestino == null)
                return false;

            origemEscolhida = melhorOrigem;
            destinoEscolhido = melhorDestino;
            return true;
        }

        /// <summary>
        /// For each tray connector of the element, takes every connected peer whose owner is in the
        /// graph and keeps that owner's node nearest the peer connector. Each result is exact with
        /// zero distance. A node reached through several connectors is kept once, with keys
        /// compared ignoring case.
        /// </summary>
        private static List<AttachmentResult> ObterAncoragensFisicasExatas(Element elemento, TrayGraph graph)
        {
            var lista = new List<AttachmentResult>();
            if (elemento == null || graph == null || graph.Nodes.Count == 0)
                return lista;

            var chavesUsadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Connector c in ObterConectoresFisicos(elemento))
            {
                string dominio = DominioConector(c);
                // The test passes when the domain text contains CableTray, which also covers
                // CableTrayConduit.
                if (dominio.IndexOf("CableTrayConduit", StringComparison.OrdinalIgnoreCase) < 0 &&
                    dominio.IndexOf("CableTray", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                ConnectorSet refs = null;
                // If reading AllRefs throws, that connector is skipped instead of failing the
                // whole search.
                try { refs = c.AllRefs; } catch { refs = null; }
                if (refs == null)
                    continue;

                foreach (Connector peer in refs)
                {
                    if (peer == null || peer.Owner == null)
                        continue;

                    long peerId = IdLong(peer.Owner.Id);
                    if (!graph.ElementNodeKeys.TryGetValue(peerId, out List<string> chaves) || chaves == null || chaves.Count == 0)
                        continue;
                    if (!TentarObterOrigem(peer, out XYZ ptPeer))
                        continue;

                    // For a segment with nodes at both ends, a peer connector at one end picks
                    // that end's node.
                    string nodeMaisProximo = chaves
                        .Where(k => !string.IsNullOrWhiteSpace(k) && graph.Nodes.ContainsKey(k))
                        .OrderBy(k => graph.Nodes[k].Point.DistanceTo(ptPeer))
                        .FirstOrDefault();

                    if (string.IsNullOrWhiteSpace(nodeMaisProximo))
                        continue;
                    if (!chavesUsadas.Add(nodeMaisProximo))
                        continue;

                    lista.Add(new AttachmentResult
                    {
                        Found = true,
                        ExactConnection = true,
                        NodeKey = nodeMaisProximo,
                        DistanceMm = 0.0
                    });
                }
            }

            return lista;
        }

        private static AttachmentResult EncontrarAncoragemNaMesmaRede(Element elemento, TrayGraph graph, string nodeReferencia)
        {
            AttachmentResult result = new AttachmentResult();
            if (elemento == null || graph == null || graph.Nodes.Count == 0 || string.IsNullOrWhiteSpace(nodeReferencia) || !graph.Nodes.ContainsKey(nodeReferencia))
                return result;

            HashSet<string> componente = ObterComponenteConectada(graph, nodeReferencia);
            if (componente.Count == 0)
                return result;

            // First pass: the first connected peer whose owner has a node in the component wins.
            // This follows connector order, not the smallest distance among several peers.
            foreach (Connector c in ObterConectoresFisicos(elemento))
            {
                string dominio = DominioConector(c);
                if (dominio.IndexOf("CableTrayConduit", StringComparison.OrdinalIgnoreCase) < 0 &&
                    dominio.IndexOf("CableTray", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                ConnectorSet refs = null;
                try { refs = c.AllRefs; } catch { refs = null; }
                if (refs == null)
                    continue;

                foreach (Connector peer in refs)
                {
                    if (peer == null || peer.Owner == null)
                        continue;

                    long peerId = IdLong(peer.Owner.Id);
                    if (!graph.ElementNodeKeys.ContainsKey(peerId))
                        continue;

                    if (!TentarObterOrigem(peer, out XYZ ptPeer))
                        continue;

                    // Only component nodes count, so the anchor lies on the same network as the
                    // reference node.
                    string nodeMaisProximo = graph.ElementNodeKeys[peerId]
                        .Where(k => componente.Contains(k))
                        .OrderBy(k => graph.Nodes[k].Point.DistanceTo(ptPeer))
                        .FirstOrDefault();

                    if (string.IsNullOrWhiteSpace(nodeMaisProximo))
                        continue;

                    result.Found = true;
                    result.ExactConnection = true;
                    result.NodeKey = nodeMaisProximo;
                    result.DistanceMm = 0.0;
                    return result;
                }
            }

            // carga sem conexão direta: usa o ponto geométrico mais próximo da rede
            var pontos = new List<XYZ>();
            foreach (Connector c in ObterConectoresFisicos(elemento))
            {
                if (TentarObterOrigem(c, out XYZ pc))
                    pontos.Add(pc);
            }

            // The element centre is added so elements without usable connector origins can still
            // be anchored.
            XYZ centro = ObterCentroElemento(elemento);
            if (centro != null)
                pontos.Add(centro);

            if (pontos.Count == 0)
                return result;

            // Distances here are in Revit internal feet. They become millimetres only when stored
            // in the result.
            double melhorDist = double.MaxValue;
            string melhorNo = string.Empty;
            foreach (XYZ pt in pontos)
            {
                foreach (string key in componente)
                {
                    if (!graph.Nodes.ContainsKey(key))
                        continue;

                    RouteNode n = graph.Nodes[key];
                    double d = pt.DistanceTo(n.Point);
                    // A strict comparison means a tie keeps the first point and node visited.
                    if (d < melhorDist)
                    {
                        melhorDist = d;
                        melhorNo = key;
                    }
                }
            }

            // Projeta a carga sobre o corpo do CableTray da mesma rede e cria um nó virtual.
            AttachmentResult ancoragemNoCorpo = EncontrarOuCriarAncoragemNoCorpoCableTray(pontos, graph, componente);
            // A body projection wins only when strictly closer than the nearest node in
            // millimetres. The projection call has already created the virtual node and rebuilt
            // edges, so the graph changes even when the existing node is returned.
            if (ancoragemNoCorpo != null && ancoragemNoCorpo.Found && ancoragemNoCorpo.DistanceMm < (melhorDist * MM_PER_FOOT))
                return ancoragemNoCorpo;

            // If the component had no usable node, the result stays not found.
            if (!string.IsNullOrWhiteSpace(melhorNo))
            {
                result.Found = true;
                result.ExactConnection = false;
                result.NodeKey = melhorNo;
                result.DistanceMm = melhorDist * MM_PER_FOOT;
            }

            return result;
        }

        /// <summary>
        /// Projects each point onto every tray segment in the graph and keeps the closest
        /// projection. It then gets or creates a virtual node there and rebuilds that segment's
        /// edges. The result is never an exact connection.
        /// </summary>
        private static AttachmentResult EncontrarOuCriarAncoragemNoCorpoCableTray(IList<XYZ> pontos, TrayGraph graph, ISet<string> componentePermitida)
        {
            AttachmentResult result = new AttachmentResult();
            if (pontos == null || pontos.Count == 0 || graph == null)
                return result;

            Element melhorElemento = null;
            XYZ melhorProjecao = null;
            double melhorDist = double.PositiveInfinity;
            double melhorParametro = 0.0;

            // Only elements accepted by EhTrechoCableTray and with a positive id are considered.
            foreach (Element e in graph.Elements.Values.Where(EhTrechoCableTray))
            {
                if (e == null)
                    continue;

                long eid = IdLong(e.Id);
                if (eid <= 0)
                    continue;

                // With a null set, segments from any component are allowed. Otherwise a segment
                // needs at least one node in the set.
                if (componentePermitida != null)
                {
                    if (!graph.ElementNodeKeys.TryGetValue(eid, out List<string> keys) || keys == null)
                        continue;

                    if (!keys.Any(k => componentePermitida.Contains(k)))
                        continue;
                }

                foreach (XYZ pt in pontos)
                {
                    if (pt == null)
                        continue;
                    if (!TentarProjetarNoTrechoCableTray(e, pt, out XYZ projetado, out double parametro, out double dist))
                        continue;
                    // Equal distances keep the first segment and point found.
                    if (dist >= melhorDist)
                        continue;

                    melhorElemento = e;
                    melhorProjecao = projetado;
                    melhorParametro = parametro;
                    melhorDist = dist;
                }
            }

            if (melhorElemento == null || melhorProjecao == null)
                return result;

            // The node must exist before the segment's edges are rebuilt, so the rebuild can take
            // it into account.
            string nomeNo = ObterOuCriarNoVirtualNoTrecho(graph, melhorElemento, melhorProjecao, melhorParametro);
            if (string.IsNullOrWhiteSpace(nomeNo))
                return result;

            ReconstruirArestasDoTrechoComNosVirtuais(graph, melhorElemento);

            result.Found = true;
            result.ExactConnection = false;
            result.NodeKey = nomeNo;
            // Holds the distance reported by TentarProjetarNoTrechoCableTray for the chosen
            // projection.
            result.DistanceMm = melhorDist;
            return result;
        }

        /// <summary>
        /// Breadth-first search from the start node, following each edge's ToNode only. Returns an
        /// empty set for an invalid start, otherwise a set that contains the start node. Keys are
        /// compared ignoring case.
        /// </summary>
        private static HashSet<string> ObterComponenteConectada(TrayGraph graph, string nodeInicial)
        {
            HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (graph == null || string.IsNullOrWhiteSpace(nodeInicial) || !graph.Nodes.ContainsKey(nodeInicial))
                return vistos;

            Queue<string> fila = new Queue<string>();
            fila.Enqueue(nodeInicial);
            vistos.Add(nodeInicial);

            while (fila.Count > 0)
            {
                string atual = fila.Dequeue();
                if (!graph.Nodes.ContainsKey(atual))
                    continue;

                foreach (RouteEdge e in graph.Nodes[atual].Edges)
                {
                    if (e == null || string.IsNullOrWhiteSpace(e.ToNode) || !graph.Nodes.ContainsKey(e.ToNode))
                        continue;
                    if (vistos.Contains(e.ToNode))
                        continue;

                    vistos.Add(e.ToNode);
                    fila.Enqueue(e.ToNode);
                }
            }

            return vistos;
        }

        /// <summary>
        /// Dijkstra search between two nodes, with a linear scan for the closest unvisited node on
        /// each round. Returns a not-found result when either key is missing, the end is
        /// unreachable, or the predecessor chain breaks.
        /// </summary>
        private static PathResult EncontrarMenorCaminho(TrayGraph graph, string start, string end)
        {
            PathResult result = new PathResult();
            if (graph == null || string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end) ||
                !graph.Nodes.ContainsKey(start) || !graph.Nodes.ContainsKey(end))
                return result;

            Dictionary<string, double> dist = graph.Nodes.Keys.ToDictionary(x => x, _ => double.PositiveInfinity, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> prev = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, RouteEdge> prevEdge = new Dictionary<string, RouteEdge>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> visitados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            dist[start] = 0.0;

            // Each round scans all distances, so the cost grows with the square of the node count.
            while (visitados.Count < graph.Nodes.Count)
            {
                string atual = null;
                double menor = double.PositiveInfinity;
                foreach (KeyValuePair<string, double> kv in dist)
                {
                    if (visitados.Contains(kv.Key))
                        continue;
                    if (kv.Value < menor)
                    {
                        menor = kv.Value;
                        atual = kv.Key;
                    }
                }

                // No reachable unvisited node remains, so the search ends.
                if (string.IsNullOrWhiteSpace(atual) || double.IsInfinity(menor))
                    break;
                // When the end is selected, its distance is final, so the search stops early.
                if (string.Equals(atual, end, StringComparison.OrdinalIgnoreCase))
                    break;

                visitados.Add(atual);
                foreach (RouteEdge e in graph.Nodes[atual].Edges)
                {
                    if (e == null || string.IsNullOrWhiteSpace(e.ToNode))
                        continue;

                    // Edge weights are raised to at least MIN_EDGE_FT, so zero-length edges still
                    // add cost.
                    double candidato = menor + Math.Max(MIN_EDGE_FT, e.WeightFt);
                    // Only a gain larger than 1e-9 ft replaces a distance, so float noise cannot
                    // flip predecessors.
                    if (candidato + 1e-9 < dist[e.ToNode])
                    {
                        dist[e.ToNode] = candidato;
                        prev[e.ToNode] = atual;
                        prevEdge[e.ToNode] = e;
                    }
                }
            }

            if (!dist.ContainsKey(end) || double.IsInfinity(dist[end]))
                return result;

            List<string> nodeKeys = new List<string>();
            List<long> ownerIds = new List<long>();
            List<PathStep> steps = new List<PathStep>();

            // The path is rebuilt backwards from the end through prev and then reversed into
            // start-to-end order.
            string atualReconstrucao = end;
            nodeKeys.Add(atualReconstrucao);
            int guard = 0;
            while (!string.Equals(atualReconstrucao, start, StringComparison.OrdinalIgnoreCase))
            {
                // A missing predecessor means the chain cannot reach the start, so an empty result
                // is returned.
                if (!prev.TryGetValue(atualReconstrucao, out string antigo))
                    return new PathResult();

                if (prevEdge.TryGetValue(atualReconstrucao, out RouteEdge edge) && edge != null)
                {
                    if (edge.OwnerElementId > 0)
                        ownerIds.Add(edge.OwnerElementId);
                    // A step stores the raw edge weight, while DistanceFt sums the floored
                    // weights.
                    steps.Add(new PathStep
                    {
                        FromNode = antigo,
                        ToNode = atualReconstrucao,
                        OwnerElementId = edge.OwnerElementId,
                        WeightFt = edge.WeightFt
                    });
                }

                atualReconstrucao = antigo;
                nodeKeys.Add(atualReconstrucao);
                guard++;
                // Caps the walk at the node count plus 10 in case the predecessor links loop.
                if (guard >= graph.Nodes.Count + 10)
                    break;
            }

            nodeKeys.Reverse();
            ownerIds.Reverse();
            steps.Reverse();

            result.Found = true;
            result.NodeKeys = nodeKeys;
            result.Steps = steps;
            // Distinct keeps the first occurrence of each positive owner id, in path order.
            result.OwnerElementIds = ownerIds.Where(x => x > 0).Distinct().ToList();
            // When start equals end, the first round selects it and breaks. The result has one
            // node key, no steps and a distance of 0.
            result.DistanceFt = dist[end];
            return result;
        }

        /// <summary>
        /// Lê os dados técnicos do circuito: dados gravados do dimensionamento,
        /// seções de fase e terra, fases, polos, sistema de distribuição e neutro.
        /// </summary>
        private static CircuitTechnicalData LerDadosTecnicosCircuito(Document doc, ElectricalSystem sistema, Element painel)
        {
            CircuitTechnicalData d = new CircuitTechnicalData();
            // Ids default to -1 when the panel or system is null.
            d.CircuitNumber = SafeCircuitNumber(sistema);
            d.PanelName = painel != null ? NomeElemento(painel) : string.Empty;
            d.PanelElementId = painel != null ? IdLong(painel.Id) : -1;
            d.SystemElementId = sistema != null ? IdLong(sistema.Id) : -1;

            DimensionStorageData dimensionado = LerStorageDimensionamento(sistema);
            d.CableTypeName = dimensionado.CableTypeName;
            d.PhaseSectionMm2 = dimensionado.PhaseSectionMm2;
            // Stored parallel counts below 1 become 1.
            d.PowerParallelPerPhase = Math.Max(1, dimensionado.PowerParallelPerPhase);

            // With no usable stored section, the phase section comes from the first matching
            // parameter name in this list.
            if (d.PhaseSectionMm2 <= 0.0001)
            {
                d.PhaseSectionMm2 = LerNumeroParametroMm2(sistema,
                    "BELRAVEL_Secao_mm2", "BELRAVEL_Condutor_Adotado_mm2", "BELRAVEL_Cabo_mm2",
                    "V8_Cabo_mm2", "V8C_Cabo_mm2", "Seção do Condutor Adotado (mm²)",
                    "Secao do Condutor Adotado (mm²)", "Bitola Fase", "Seção Fase", "Secao Fase");
            }
            d.GroundSectionMm2 = LerNumeroParametroMm2(sistema,
                "V8_Terra_PE_mm2", "BELRAVEL_Terra_PE_mm2", "BELRAVEL_Secao_Terra_mm2",
                "Seção Terra", "Secao Terra", "PE");

            d.PhaseLabels = LerFasesReais(sistema);
            d.Poles = Math.Max(0, LerNumeroPolos(sistema));
            // With no phase labels but a pole count, up to three labels are made. For example, 2
            // poles give Fase A and Fase B, and 5 poles still give only three.
            if (d.PhaseLabels.Count == 0 && d.Poles > 0)
            {
                if (d.Poles >= 1) d.PhaseLabels.Add("Fase A");
                if (d.Poles >= 2) d.PhaseLabels.Add("Fase B");
                if (d.Poles >= 3) d.PhaseLabels.Add("Fase C");
            }
            // With no pole count, poles follow the label count, at least 1. For example, three
            // labels and 0 poles give 3.
            if (d.Poles <= 0)
                d.Poles = Math.Max(1, d.PhaseLabels.Count);

            d.DistributionSystem = LerTextoParametro(sistema,
                "V8_Sistema_distribuicao", "Sistema de distribuição", "Sistema de distribuicao",
                "Distribution System", "System Type");
            d.HasNeutral = InferirNeutro(d.DistributionSystem, sistema);
            d.HasGround = d.GroundSectionMm2 > 0.0001;
            // The state is FINAL only when a phase section is known; otherwise it is PRELIMINAR.
            d.State = d.PhaseSectionMm2 > 0.0001 ? "FINAL" : "PRELIMINAR";

            // The description is built after the recalculation, so it sees the diameters and any
            // ground section set there.
            RecalcularDadosGeometricosCircuito(doc, d);
            d.ConductorDescription = MontarDescricaoCondutores(d);
            return d;
        }

        /// <summary>
        /// Clears the diameters, source and area, then rebuilds them from the sections and
        /// conductor counts. Repeated calls give the same result for the same input.
        /// </summary>
        private static void RecalcularDadosGeometricosCircuito(Document doc, CircuitTechnicalData d)
        {
            if (d == null)
                return;

            d.ExternalDiameterPhaseMm = 0.0;
            d.ExternalDiameterGroundMm = 0.0;
            d.ExternalDiameterSource = string.Empty;
            d.CableAreaMm2 = 0.0;

            if (d.PhaseSectionMm2 > 0.0001)
            {
                d.ExternalDiameterPhaseMm = ResolverDiametroExternoCaboMm(doc, d.PanelElementId, d.CircuitNumber,
                    d.CableTypeName, d.PhaseSectionMm2, out string origemFase);
                d.ExternalDiameterSource = origemFase;
            }

            // When ground is flagged but has no section, the phase section is used for it.
            if (d.HasGround && d.GroundSectionMm2 <= 0.0001 && d.PhaseSectionMm2 > 0.0001)
                d.GroundSectionMm2 = d.PhaseSectionMm2;

            if (d.HasGround && d.GroundSectionMm2 > 0.0001)
            {
                d.ExternalDiameterGroundMm = ResolverDiametroExternoCaboMm(doc, d.PanelElementId, d.CircuitNumber,
                    d.CableTypeName, d.GroundSectionMm2, out string origemPE);
                // The phase diameter source has priority. The ground source is used only when the
                // phase gave none.
                if (string.IsNullOrWhiteSpace(d.ExternalDiameterSource))
                    d.ExternalDiameterSource = origemPE;
            }

            // For example, three phase labels with 2 parallels give 6 phase conductors. No labels
            // still count as 1.
            int conductoresFase = Math.Max(1, d.PhaseLabels.Count) * Math.Max(1, d.PowerParallelPerPhase);
            // A null HasNeutral counts as no neutral. A flagged neutral counts at least 1.
            int neutro = d.HasNeutral.GetValueOrDefault() ? Math.Max(1, d.NeutralQuantity) : 0;
            int terra = d.HasGround ? Math.Max(1, d.GroundQuantity) : 0;

            if (d.ExternalDiameterPhaseMm > 0)
            {
                // Neutral conductors use the phase diameter. For example, 3 phases plus neutral at
                // 10 mm give 4 × 78.54 = 314.16 mm². One ground at 8 mm adds 50.27, for a total of
                // 364.42 mm².
                double areaFaseMm2 = Math.PI * d.ExternalDiameterPhaseMm * d.ExternalDiameterPhaseMm / 4.0;
                d.CableAreaMm2 += (conductoresFase + neutro) * areaFaseMm2;
            }

            if (terra > 0 && d.ExternalDiameterGroundMm > 0)
            {
                double areaTerraMm2 = Math.PI * d.ExternalDiameterGroundMm * d.ExternalDiameterGroundMm / 4.0;
                d.CableAreaMm2 += terra * areaTerraMm2;
            }
        }

        /// <summary>
        /// Reads the sizing record kept in extensible storage on the circuit. It is a tab-separated
        /// string whose first field must match BELRAVEL_DIMENSIONAMENTO_META. Field 2 is the cable
        /// type, field 8 the phase section and field 29 the parallel count.
        /// </summary>
        private static DimensionStorageData LerStorageDimensionamento(Element circuito)
        {
            DimensionStorageData result = new DimensionStorageData();
            // Any exception returns what was filled so far, and a zero section sends the caller to
            // its parameter fallbacks.
            try
            {
                if (circuito == null)
                    return result;

                Schema schema = Schema.Lookup(BELRAVEL_DIMENSIONAMENTO_SCHEMA_GUID);
                if (schema == null)
                    return result;

                Field field = schema.GetField(BELRAVEL_DIMENSIONAMENTO_FIELD);
                if (field == null)
                    return result;

                Entity store = circuito.GetEntity(schema);
                if (!store.IsValid())
                    return result;

                string raw = store.Get<string>(field);
                if (string.IsNullOrWhiteSpace(raw))
                    return result;

                string[] p = raw.Split(new[] { '\t' }, StringSplitOptions.None);
                // Records with fewer than 9 fields or another marker are ignored.
                if (p.Length < 9 || !string.Equals(p[0], BELRAVEL_DIMENSIONAMENTO_META, StringComparison.OrdinalIgnoreCase))
                    return result;

                result.CableTypeName = p.Length > 2 ? Safe(p[2]).Trim() : string.Empty;
                // Parsing uses the invariant culture, so a decimal point is expected. A failed
                // parse leaves the section at 0.
                double.TryParse(p.Length > 8 ? p[8] : string.Empty, NumberStyles.Float, CultureInfo.InvariantCulture, out double bitola);
                result.PhaseSectionMm2 = bitola;
                int paralelos = 1;
                // A failed parse sets paralelos to 0. The clamp then turns it into 1, and values
                // above 8 become 8.
                if (p.Length > 29)
                    int.TryParse(p[29], NumberStyles.Integer, CultureInfo.InvariantCulture, out paralelos);
                result.PowerParallelPerPhase = Math.Max(1, Math.Min(8, paralelos));
            }
            catch
            {
                // fallback silencioso para o método antigo por parâmetros do circuito
            }

            return result;
        }
    }
}
