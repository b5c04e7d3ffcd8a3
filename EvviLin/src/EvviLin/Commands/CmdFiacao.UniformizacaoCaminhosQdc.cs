/*
 * Makes conductor data uniform along each run that leaves a panel, using two separate walks. One
 * walk follows physical MEP connectors outward from every panel-like element in graph.Elements.
 * The other follows node adjacency in the logical graph, starting from the panel nodes. Each walk
 * follows a single chain of run carriers and stops at a terminal device, a branch, a dead end or
 * an element already visited. Unique paths, keyed by their id sequence, are then processed inside
 * one transaction: a source element is chosen per path, its data is copied onto the other
 * elements, and CSV rows record each element before and after the copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using AView = Autodesk.Revit.DB.View;
using SetElement = Autodesk.Revit.DB.Element;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        // ------------------------------------------------------------------
        // v2.5.2 - Uniformização física por conector antes do grafo lógico.
        // Varre os QDCs (e painéis similares), percorre os condutores físicos
        // conectados pelos MEP Connectors, para na primeira carga/dispositivo e
        // replica os dados da mesma fonte escolhida em todo caminho.
        // ------------------------------------------------------------------
        private void BelravelV252UniformizarPorConectoresFisicos(Document doc, AView view, GraphBuildResult graph)
        {
            try
            {
                if (doc == null || graph == null || graph.Elements == null) return;

                // Panels are deduplicated by integer id, so a panel reachable through several
                // dictionary entries is scanned once; GroupBy keeps the first occurrence.
                List<SetElement> paineisVarredura = graph.Elements.Values
                    .Where(e => e != null && IsPanelLike(e))
                    .GroupBy(e => BelravelIdInt(e.Id))
                    .Select(g => g.First())
                    .ToList();

                if (paineisVarredura.Count == 0) return;

                var caminhosParaUniformizar = new List<List<SetElement>>();
                // A path's signature is its ids joined by commas in walk order, such as
                // "101,102,103". The same run reached again, from another connector or another
                // panel, is therefore processed only once.
                var assinaturasCaminhos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (SetElement painel in paineisVarredura)
                {
                    long painelId = BelravelIdInt(painel.Id);

                    foreach (SetElement primeiro in BelravelV252ElementosFisicamenteConectados(painel))
                    {
                        // Only run carriers touching the panel directly start a walk; a device
                        // wired straight to the panel is skipped here.
                        if (primeiro == null || !IsRunCarrier(primeiro)) continue;

                        List<SetElement> caminho = BelravelV252PercorrerAtePrimeiroDispositivo(painel, primeiro);
                        // A single-element path has nothing to copy onto, so at least two elements
                        // are required.
                        if (caminho == null || caminho.Count < 2) continue;

                        string assinatura = string.Join(",", caminho.Select(e => BelravelIdInt(e.Id).ToString(CultureInfo.InvariantCulture)));
                        if (!assinaturasCaminhos.Add(assinatura)) continue;

                        caminhosParaUniformizar.Add(caminho);
                        BelravelV250Csv("CAMINHO_FISICO_ENCONTRADO", painelId, -1, "", "", caminho.Count.ToString(CultureInfo.InvariantCulture), assinatura);
                    }
                }

                if (caminhosParaUniformizar.Count == 0) return;

                // The copies for all paths share one transaction that is committed after the loop.
                // An exception in one path is caught inside the loop, so the remaining paths are
                // still copied and committed.
                using (Transaction tx = new Transaction(doc, "BELRAVEL - Uniformizar continuidade física do QDC"))
                {
                    tx.Start();
                    foreach (List<SetElement> caminho in caminhosParaUniformizar)
                    {
                        try
                        {
                            // Reversing and then taking the first match picks the element nearest
                            // the device end that already has stored wiring data. For a path A,B,C
                            // where A and B hold data, B is chosen.
                            SetElement fonte = caminho.AsEnumerable().Reverse().FirstOrDefault(e => e != null && BelravelV210TemDadosFiacaoGravados(e));
                            if (fonte == null)
                                fonte = caminho.Where(e => e != null).OrderByDescending(e => BelravelV249PontuacaoCondutores(e)).FirstOrDefault();
                            if (fonte == null) continue;

                            BelravelV250CsvElemento("FONTE_FISICA_ESCOLHIDA", fonte, -1, "", "");
                            foreach (SetElement fisico in caminho)
                            {
                                if (fisico == null) continue;
                                BelravelV250CsvElemento("FISICO_ANTES_COPIA", fisico, BelravelIdInt(fonte.Id), "", "");
                                // Ids are compared rather than references, so the source is never
                                // copied onto itself even when it appears as a different object
                                // instance.
                                if (BelravelIdInt(fisico.Id) != BelravelIdInt(fonte.Id))
                                    BelravelV210CopiarDadosReaisDaCurvaParaVertical(fonte, fisico);
                                BelravelV250CsvElemento("FISICO_DEPOIS_COPIA", fisico, BelravelIdInt(fonte.Id), "", "");
                            }
                        }
                        catch { }
                    }
                    tx.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Walks away from the panel through run carriers, starting at primeiro. The panel itself
        /// is never added, so the returned list holds only the carriers in order.
        /// </summary>
        private List<SetElement> BelravelV252PercorrerAtePrimeiroDispositivo(SetElement painel, SetElement primeiro)
        {
            var caminho = new List<SetElement>();
            try
            {
                // Null arguments yield an empty path, which the caller discards because it needs
                // at least two elements.
                if (painel == null || primeiro == null) return caminho;

                // anterior starts as the panel, so the first carrier's connection back to the
                // panel is not mistaken for a continuation.
                SetElement anterior = painel;
                SetElement atual = primeiro;
                var visitados = new HashSet<long>();

                while (atual != null)
                {
                    long atualId = BelravelIdInt(atual.Id);
                    // A non-positive id or a repeated id ends the walk; the visited set breaks
                    // loops in circular connections.
                    if (atualId <= 0 || !visitados.Add(atualId)) break;
                    // The first element that is not a run carrier ends the walk and is not added
                    // to the path.
                    if (!IsRunCarrier(atual)) break;

                    caminho.Add(atual);

                    // Neighbours exclude the element itself and the element just left, and are
                    // deduplicated by id, so only forward connections remain.
                    List<SetElement> conectados = BelravelV252ElementosFisicamenteConectados(atual)
                        .Where(e => e != null && BelravelIdInt(e.Id) != atualId && (anterior == null || BelravelIdInt(e.Id) != BelravelIdInt(anterior.Id)))
                        .GroupBy(e => BelravelIdInt(e.Id))
                        .Select(g => g.First())
                        .ToList();

                    // If any non-panel terminal device is connected, the current carrier is the
                    // last element of the path. This check runs before the continuation check, so
                    // a carrier that feeds both a device and another run still stops here.
                    List<SetElement> dispositivos = conectados
                        .Where(e => e != null && !IsRunCarrier(e) && IsTerminalDevice(e) && !IsPanelLike(e))
                        .ToList();

                    if (dispositivos.Count > 0)
                    {
                        BelravelV250Csv("PARADA_DISPOSITIVO_FISICO", atualId, -1, "", "", dispositivos.Count.ToString(CultureInfo.InvariantCulture), string.Join(",", dispositivos.Select(e => BelravelIdInt(e.Id))));
                        break;
                    }

                    List<SetElement> proximos = conectados.Where(e => e != null && IsRunCarrier(e)).ToList();
                    // Exactly one continuing carrier is required. Zero is logged as a dead end and
                    // two or more as a branch, together with the candidate ids, and neither case
                    // guesses a direction.
                    if (proximos.Count != 1)
                    {
                        BelravelV250Csv(proximos.Count == 0 ? "PARADA_FISICA_SEM_CONTINUACAO" : "PARADA_FISICA_BIFURCACAO",
                            atualId, -1, "", "", proximos.Count.ToString(CultureInfo.InvariantCulture), string.Join(",", proximos.Select(e => BelravelIdInt(e.Id))));
                        break;
                    }

                    anterior = atual;
                    atual = proximos[0];
                }
            }
            catch { }
            return caminho;
        }

        /// <summary>
        /// Gathers the owners of every connector referenced by any connector of the element,
        /// skipping the element itself. The nested try blocks mean a failing connector drops only
        /// its own references.
        /// </summary>
        private List<SetElement> BelravelV252ElementosFisicamenteConectados(SetElement elemento)
        {
            var resultado = new List<SetElement>();
            try
            {
                if (elemento == null) return resultado;

                foreach (Connector c in GetConnectorList(elemento))
                {
                    try
                    {
                        if (c == null || c.AllRefs == null) continue;
                        foreach (Connector refConector in c.AllRefs)
                        {
                            try
                            {
                                if (refConector == null || refConector.Owner == null) continue;
                                if (BelravelIdInt(refConector.Owner.Id) == BelravelIdInt(elemento.Id)) continue;
                                resultado.Add(refConector.Owner);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // An owner linked through two connectors, for example a fitting joined to the same
            // conduit twice, would appear twice; grouping by id keeps the first one seen.
            return resultado.Where(e => e != null).GroupBy(e => BelravelIdInt(e.Id)).Select(g => g.First()).ToList();
        }

        // ------------------------------------------------------------------
        // v2.4.9 - Varredura por QDC/painel.
        // Usa o grafo lógico (nós e arestas) para copiar os dados reais de uma
        // curva válida para outras curvas consecutivas do mesmo caminho até o
        // primeiro dispositivo/carga.
        // ------------------------------------------------------------------
        private void BelravelV249UniformizarCaminhosQdcAtePrimeiroDispositivo(Document doc, GraphBuildResult graph)
        {
            try
            {
                // The logical pass needs adjacency, the element-to-node map and the element map;
                // if any of them is missing, nothing changes.
                if (doc == null || graph == null || graph.Adjacency == null || graph.ElementNodes == null || graph.Elements == null) return;

                var panelNodes = BelravelV194PanelNodes(graph);
                if (panelNodes == null || panelNodes.Count == 0) return;

                // Node keys where terminals attach. A walk stops before crossing one of these
                // nodes unless it is also a panel node.
                var terminalNodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (TerminalAttachment t in graph.Terminals ?? new List<TerminalAttachment>())
                {
                    if (t == null || t.NodeKeys == null) continue;
                    foreach (string nk in t.NodeKeys)
                    {
                        if (!string.IsNullOrWhiteSpace(nk)) terminalNodes.Add(nk);
                    }
                }

                var caminhosParaUniformizar = new List<List<long>>();
                var assinaturasCaminhos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string panelNode in panelNodes)
                {
                    // The edges of each panel node are the starting points. Edges with a
                    // non-positive owner, or whose owner is unknown or not a run carrier, are
                    // skipped.
                    if (string.IsNullOrWhiteSpace(panelNode) || !graph.Adjacency.TryGetValue(panelNode, out List<AdjEdge> edgesPainel) || edgesPainel == null) continue;

                    foreach (AdjEdge primeiraEdge in edgesPainel)
                    {
                        if (primeiraEdge == null || primeiraEdge.OwnerElementId <= 0) continue;
                        if (!graph.Elements.TryGetValue(primeiraEdge.OwnerElementId, out SetElement primeiroElemento) || primeiroElemento == null || !IsRunCarrier(primeiroElemento)) continue;

                        List<long> caminho = BelravelV249PercorrerCaminhoContinuo(graph, panelNode, primeiraEdge.OwnerElementId, panelNodes, terminalNodes);
                        if (caminho == null || caminho.Count < 2) continue;

                        string assinatura = string.Join(",", caminho.Select(id => id.ToString(CultureInfo.InvariantCulture)));
                        if (!assinaturasCaminhos.Add(assinatura)) continue;

                        caminhosParaUniformizar.Add(caminho);
                        BelravelV250Csv("CAMINHO_ENCONTRADO", -1, -1, panelNode, "", caminho.Count.ToString(CultureInfo.InvariantCulture), assinatura);
                    }
                }

                if (caminhosParaUniformizar.Count == 0) return;

                using (Transaction tx = new Transaction(doc, "BELRAVEL - Uniformizar fiação contínua do QDC"))
                {
                    tx.Start();

                    foreach (List<long> caminho in caminhosParaUniformizar)
                    {
                        try
                        {
                            // The path stores only ids, so they are mapped back to elements and
                            // filtered again. Fewer than two remaining carriers leaves nothing to
                            // copy.
                            List<SetElement> curvas = caminho
                                .Where(id => graph.Elements.ContainsKey(id))
                                .Select(id => graph.Elements[id])
                                .Where(e => e != null && IsRunCarrier(e))
                                .ToList();

                            if (curvas.Count < 2) continue;

                            // A fonte é a última curva do caminho que realmente tenha dados calculados.
                            // Se nenhuma tiver dados ainda, escolhe a que pareça mais completa.
                            SetElement fonte = curvas.AsEnumerable().Reverse().FirstOrDefault(e => BelravelV210TemDadosFiacaoGravados(e));
                            if (fonte == null)
                                fonte = curvas.OrderByDescending(e => BelravelV249PontuacaoCondutores(e)).FirstOrDefault();
                            if (fonte == null)
                            {
                                BelravelV250Csv("SEM_FONTE", -1, -1, "", "", "", string.Join(",", caminho));
                                continue;
                            }

                            BelravelV250CsvElemento("FONTE_ESCOLHIDA", fonte, -1, "", "");
                            foreach (SetElement curva in curvas)
                            {
                                if (curva == null) continue;
                                BelravelV250CsvElemento("ANTES_COPIA", curva, BelravelIdInt(fonte.Id), "", "");
                                if (BelravelIdInt(curva.Id) != BelravelIdInt(fonte.Id))
                                    BelravelV210CopiarDadosReaisDaCurvaParaVertical(fonte, curva);
                                BelravelV250CsvElemento("DEPOIS_COPIA", curva, BelravelIdInt(fonte.Id), "", "");
                            }
                        }
                        catch { }
                    }

                    tx.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Follows the logical graph one element at a time. Each step enters an element through
        /// nodeAtual, leaves through another of its nodes, and moves to the single unvisited run
        /// carrier attached to that exit node. Owner ids are returned in walk order.
        /// </summary>
        private List<long> BelravelV249PercorrerCaminhoContinuo(GraphBuildResult graph, string nodePainel, long primeiroOwnerId, HashSet<string> panelNodes, HashSet<string> terminalNodes)
        {
            var caminho = new List<long>();
            try
            {
                string nodeAtual = nodePainel;
                long ownerAtual = primeiroOwnerId;
                var ownersVisitados = new HashSet<long>();

                // The loop ends on a non-positive owner id or on an owner that was already
                // visited.
                while (ownerAtual > 0 && ownersVisitados.Add(ownerAtual))
                {
                    BelravelV250Csv("PERCURSO_ENTRA", ownerAtual, -1, nodeAtual, "", caminho.Count.ToString(CultureInfo.InvariantCulture), "");
                    // An owner that is unknown or not a run carrier ends the walk without being
                    // added.
                    if (!graph.Elements.TryGetValue(ownerAtual, out SetElement elemento) || elemento == null || !IsRunCarrier(elemento)) break;

                    caminho.Add(ownerAtual);

                    if (!graph.ElementNodes.TryGetValue(ownerAtual, out List<string> nodes) || nodes == null) break;

                    // Lists the element's nodes other than the entry node, without duplicates and
                    // ignoring case. An element with nodes N1 and N2 that is entered at N1 gives
                    // [N2].
                    List<string> outrosNodes = nodes
                        .Where(n => !string.IsNullOrWhiteSpace(n) && !string.Equals(n, nodeAtual, StringComparison.OrdinalIgnoreCase))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (outrosNodes.Count == 0) { BelravelV250Csv("PARADA_SEM_PROXIMO_NO", ownerAtual, -1, nodeAtual, "", "", ""); break; }

                    // A próxima ponta é o primeiro nó do elemento diferente do nó atual.
                    string nextNode = outrosNodes[0];

                    // Para no primeiro dispositivo/carga: o nó do próximo símbolo não deve ser atravessado.
                    if (terminalNodes != null && terminalNodes.Contains(nextNode) && (panelNodes == null || !panelNodes.Contains(nextNode)))
                    { BelravelV250Csv("PARADA_PRIMEIRO_DISPOSITIVO", ownerAtual, -1, nodeAtual, nextNode, "", ""); break; }

                    if (!graph.Adjacency.TryGetValue(nextNode, out List<AdjEdge> edgesNext) || edgesNext == null) break;

                    // Candidates are unvisited run carriers on the exit node other than the
                    // current one. Already-visited elements and the element just left are
                    // therefore never re-entered.
                    List<long> candidatos = edgesNext
                        .Where(a => a != null && a.OwnerElementId > 0 && a.OwnerElementId != ownerAtual
                            && !ownersVisitados.Contains(a.OwnerElementId)
                            && graph.Elements.ContainsKey(a.OwnerElementId)
                            && graph.Elements[a.OwnerElementId] != null
                            && IsRunCarrier(graph.Elements[a.OwnerElementId]))
                        .Select(a => a.OwnerElementId)
                        .Distinct()
                        .ToList();

                    // Se houver bifurcação ou nenhuma continuação, não adivinhar; para o caminho aqui.
                    if (candidatos.Count != 1) { BelravelV250Csv(candidatos.Count == 0 ? "PARADA_SEM_CONTINUACAO" : "PARADA_BIFURCACAO", ownerAtual, -1, nodeAtual, nextNode, candidatos.Count.ToString(CultureInfo.InvariantCulture), string.Join(",", candidatos)); break; }

                    // The exit node becomes the entry node of the next element, which keeps the
                    // direction of travel.
                    nodeAtual = nextNode;
                    ownerAtual = candidatos[0];
                }
            }
            catch { }
            return caminho;
        }

        /// <summary>
        /// Sums the values of parameters whose names contain "mm²" or "mm2". Integers are added
        /// directly, doubles are rounded, and negative values count as zero. Math.Round uses
        /// banker's rounding, so values 2.5 and 4 give 2 + 4 = 6.
        /// </summary>
        private int BelravelV249PontuacaoCondutores(SetElement elemento)
        {
            int pontos = 0;
            try
            {
                if (elemento == null) return pontos;
                foreach (Parameter p in elemento.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null) continue;
                        string nome = p.Definition.Name ?? string.Empty;
                        if (nome.IndexOf("mm²", StringComparison.OrdinalIgnoreCase) < 0 && nome.IndexOf("mm2", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // Parameters of other storage types add nothing even when their names
                        // match.
                        if (p.StorageType == StorageType.Integer) pontos += Math.Max(0, p.AsInteger());
                        else if (p.StorageType == StorageType.Double) pontos += Math.Max(0, (int)Math.Round(p.AsDouble()));
                    }
                    catch { }
                }
            }
            catch { }
            // An element with no matching parameters scores zero, which makes it the least
            // preferred source.
            return pontos;
        }
    }
}
