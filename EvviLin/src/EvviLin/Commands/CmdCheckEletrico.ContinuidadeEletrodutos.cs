/*
 * Checks the electrical model for conduit and circuit problems and adds CheckEletricoAlerta
 * entries to the shared resultado.Alertas list. The continuity check first merges conduit
 * endpoints into graph nodes. A breadth-first search then labels each conduit curve with the
 * connected component of its start node. Finally, each circuit element is matched to the nearest
 * curve in plan, and circuits that touch different components, or have elements near no conduit,
 * are flagged. The other checks look at conduit diameter and direction, breaker and cable values
 * on circuits, repeated panel and number pairs, and the text of electrical equipment for meter,
 * feeder, DR and DPS hints. Every check swallows exceptions, so a failure silently ends or skips
 * that check.
 */
using System;
using System.Linq;

namespace EvviLin.Commands
{
    public partial class CmdCheckEletrico : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// Uses a node merge tolerance of MmToFeetCheck(160.0) and an element-to-conduit search
        /// radius of MmToFeetCheck(750.0). It stops emitting alerts as soon as 80 have been added
        /// by this method. Alerts added before an exception stay in resultado, because the catch
        /// only stops the remaining work.
        /// </summary>
        private static void VerificarCircuitosComEletrodutosSemContinuidade(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                // A null document or result ends the check with no alerts rather than throwing.
                if (doc == null || resultado == null) return;

                var eletrodutos = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Autodesk.Revit.DB.Electrical.Conduit>()
                    .ToList();

                // Sem eletrodutos 2D/3D não há como validar continuidade física.
                if (eletrodutos.Count < 2) return;

                // The 160 value is the radius inside which two conduit endpoints count as the same
                // node. Raising it joins more runs into one component and hides gaps; lowering it
                // splits runs whose fittings leave small endpoint offsets.
                var grafo = ConstruirGrafoEletrodutos(eletrodutos, MmToFeetCheck(160.0));
                // ConstruirGrafoEletrodutos returns null when it throws. An empty curve list means
                // every conduit was skipped, so no component labels exist to compare.
                if (grafo == null || grafo.Curvas.Count == 0 || grafo.CurvaComponentes.Count == 0) return;

                // Empty or spare circuits, as judged by IsCircuitoVazioOuReserva, are excluded
                // before any association work.
                var circuitos = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem))
                    .Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>()
                    .Where(s => s != null && !IsCircuitoVazioOuReserva(s))
                    .ToList();

                // Elements farther than this plan distance from every conduit curve are treated as
                // having no conduit at all.
                double raioAssociacao = MmToFeetCheck(750.0);
                int avisosEmitidos = 0;
                // The counter covers both alert kinds in this method, across all circuits, not per
                // circuit.
                int maximoAvisos = 80;

                foreach (var sistema in circuitos)
                {
                    // ObterElementosDoCircuito never returns null, so the Where can be chained
                    // directly. Elements accepted by DeveIgnorarElementoSemCircuito are left out
                    // of both the grouping and the unassociated list.
                    var elementos = ObterElementosDoCircuito(sistema)
                        .Where(e => e != null && !DeveIgnorarElementoSemCircuito(e))
                        .ToList();

                    // Trabalhamos apenas com circuitos que têm pelo menos dois elementos físicos.
                    if (elementos.Count < 2) continue;

                    // Maps a component number to the elements of the current circuit that were
                    // matched to it. More than one key means the circuit spans separate conduit
                    // islands.
                    var componentesUsados = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Autodesk.Revit.DB.Element>>();
                    var semAssociacao = new System.Collections.Generic.List<Autodesk.Revit.DB.Element>();

                    foreach (var e in elementos)
                    {
                        // A result of -1 covers no curve within 750, a curve whose component is
                        // -1, or an exception.
                        int comp = ObterComponenteEletrodutoMaisProxima(grafo, e, raioAssociacao);
                        if (comp < 0)
                        {
                            semAssociacao.Add(e);
                            continue;
                        }

                        if (!componentesUsados.ContainsKey(comp))
                            componentesUsados[comp] = new System.Collections.Generic.List<Autodesk.Revit.DB.Element>();

                        componentesUsados[comp].Add(e);
                    }

                    // Alerta principal: pelo menos dois elementos do mesmo circuito
                    // estão associados a ilhas/componentes diferentes de eletroduto.
                    if (componentesUsados.Keys.Count > 1)
                    {
                        // Sorting by group size in descending order and taking Last yields the
                        // smallest group. In the example above, that is the outlet alone on
                        // component 3, which is the likeliest detached element to point the user
                        // at. The sort is stable, so on a tie the last of the tied groups in
                        // dictionary order is chosen.
                        var exemplo = componentesUsados.OrderByDescending(kv => kv.Value.Count).Last().Value.FirstOrDefault();
                        // Falls back to the circuit's first element, and then to the circuit id,
                        // so the alert always carries some id.
                        if (exemplo == null) exemplo = elementos.FirstOrDefault();

                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Circuito com eletrodutos desconectados",
                            Elemento = ObterNomeCircuito(sistema),
                            ElementIdValue = exemplo != null ? BelravelIdInt(exemplo.Id) : BelravelIdInt(sistema.Id),
                            Descricao = "Elementos do mesmo circuito parecem estar em trechos/ilhas diferentes de eletrodutos. Verifique se algum trecho de eletroduto foi apagado ou ficou desconectado."
                        });

                        avisosEmitidos++;
                        // Returning here ends the whole check, so circuits later in the list are
                        // never examined once the cap is reached.
                        if (avisosEmitidos >= maximoAvisos) return;
                    }

                    // Aviso complementar para elementos sem associação numérica ao eletroduto.
                    // Evita falso positivo em luminárias/interruptores/caixas sem eletroduto direto.
                    if (semAssociacao.Count > 0 && componentesUsados.Keys.Count > 0)
                    {
                        // At most three unassociated elements are reported per circuit, to keep
                        // one badly drawn circuit from filling the cap.
                        foreach (var e in semAssociacao.Take(3))
                        {
                            resultado.Alertas.Add(new CheckEletricoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "Elemento circuitado sem continuidade de eletroduto",
                                Elemento = ObterNomeElemento(e),
                                ElementIdValue = BelravelIdInt(e.Id),
                                Descricao = "O elemento está em circuito, mas não foi encontrado conectado/próximo a uma malha contínua de eletrodutos. Verifique se falta um trecho de eletroduto."
                            });

                            avisosEmitidos++;
                            if (avisosEmitidos >= maximoAvisos) return;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies the circuit's Elements set into a list, dropping nulls. It returns an empty list
        /// for a null circuit or on an exception, never null.
        /// </summary>
        private static System.Collections.Generic.List<Autodesk.Revit.DB.Element> ObterElementosDoCircuito(Autodesk.Revit.DB.Electrical.ElectricalSystem sistema)
        {
            var lista = new System.Collections.Generic.List<Autodesk.Revit.DB.Element>();
            try
            {
                if (sistema == null) return lista;
                var elementos = sistema.Elements;
                if (elementos != null)
                {
                    foreach (Autodesk.Revit.DB.Element e in elementos)
                    {
                        if (e != null) lista.Add(e);
                    }
                }
            }
            catch { }
            return lista;
        }

        /// <summary>
        /// Builds an undirected graph in which each conduit curve is an edge between two endpoint
        /// nodes. Curvas and CurvaComponentes are kept as parallel lists: index i of one describes
        /// index i of the other. Every curve starts with component -1 until the labelling pass
        /// below. It returns null if anything throws.
        /// </summary>
        private static BelravelConduitGraph ConstruirGrafoEletrodutos(System.Collections.Generic.List<Autodesk.Revit.DB.Electrical.Conduit> eletrodutos, double toleranciaNo)
        {
            try
            {
                var grafo = new BelravelConduitGraph();

                foreach (var conduit in eletrodutos)
                {
                    if (conduit == null) continue;
                    var lc = conduit.Location as Autodesk.Revit.DB.LocationCurve;
                    // Conduits without a curve location contribute nothing to the graph.
                    if (lc == null || lc.Curve == null) continue;

                    var curva = lc.Curve;
                    var p0 = curva.GetEndPoint(0);
                    var p1 = curva.GetEndPoint(1);
                    if (p0 == null || p1 == null) continue;

                    // Ignora trechos de dimensão praticamente zero.
                    if (p0.DistanceTo(p1) < MmToFeetCheck(20.0)) continue;

                    // Endpoints are matched against existing nodes, or appended as new ones, in
                    // conduit order. The first conduit's endpoints therefore become nodes 0 and 1
                    // unless they merge.
                    int a = ObterOuCriarNoGrafo(grafo, p0, toleranciaNo);
                    int b = ObterOuCriarNoGrafo(grafo, p1, toleranciaNo);

                    // When both ends fall into the same node, the run is shorter than the merge
                    // tolerance in plan. It is skipped and adds no self-loop.
                    if (a < 0 || b < 0 || a == b) continue;

                    // The Contains checks keep each neighbour list free of duplicates when two
                    // parallel conduits join the same pair of nodes. Both curves are still added
                    // below.
                    if (!grafo.Nodes[a].Vizinhos.Contains(b)) grafo.Nodes[a].Vizinhos.Add(b);
                    if (!grafo.Nodes[b].Vizinhos.Contains(a)) grafo.Nodes[b].Vizinhos.Add(a);

                    grafo.Curvas.Add(curva);
                    grafo.CurvaComponentes.Add(-1);
                }

                // Returns a node index to component number map. It must run after all edges exist,
                // otherwise later conduits could join components that were already numbered.
                var componentes = CalcularComponentesGrafo(grafo);

                for (int i = 0; i < grafo.Curvas.Count; i++)
                {
                    var curva = grafo.Curvas[i];
                    // Re-querying the start point finds the same node used during insertion,
                    // because nodes are only appended and the lookup returns the first match.
                    int nodeA = ObterNoExistenteMaisProximo(grafo, curva.GetEndPoint(0), toleranciaNo);
                    int comp;
                    // If the node cannot be found or has no component, the curve keeps -1, and
                    // elements near it are treated as unassociated.
                    if (nodeA >= 0 && componentes.TryGetValue(nodeA, out comp))
                        grafo.CurvaComponentes[i] = comp;
                }

                return grafo;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the index of an existing node that matches the point, or appends a new node. The
        /// new node's Index is set to its list position, which CalcularComponentesGrafo relies on
        /// when it indexes Nodes by neighbour number. Returns -1 on an exception.
        /// </summary>
        private static int ObterOuCriarNoGrafo(BelravelConduitGraph grafo, Autodesk.Revit.DB.XYZ ponto, double tolerancia)
        {
            try
            {
                int existente = ObterNoExistenteMaisProximo(grafo, ponto, tolerancia);
                if (existente >= 0) return existente;

                int idx = grafo.Nodes.Count;
                grafo.Nodes.Add(new BelravelConduitGraphNode { Index = idx, Ponto = ponto });
                return idx;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Despite the name, it returns the first node in insertion order that is within tolerance,
        /// not the closest one. A node matches when its plan distance is within tolerancia and its
        /// height differs by no more than MmToFeetCheck(400.0). Example: two endpoints 100 apart in
        /// plan and 300 apart in height merge at tolerance 160. At a height difference of 500 they
        /// stay separate.
        /// </summary>
        private static int ObterNoExistenteMaisProximo(BelravelConduitGraph grafo, Autodesk.Revit.DB.XYZ ponto, double tolerancia)
        {
            try
            {
                if (grafo == null || ponto == null) return -1;

                foreach (var n in grafo.Nodes)
                {
                    if (n == null || n.Ponto == null) continue;
                    if (DistanciaEmPlanta(n.Ponto, ponto) <= tolerancia && Math.Abs(n.Ponto.Z - ponto.Z) <= MmToFeetCheck(400.0))
                        return n.Index;
                }
            }
            catch { }
            // -1 means no match, a null graph or point, or an exception, and callers treat all of
            // these the same way.
            return -1;
        }

        /// <summary>
        /// Labels connected components by breadth-first search. Each unvisited node starts a new
        /// component, and the number is assigned before the node is queued, so no node is enqueued
        /// twice. Example: edges 0–1 and 1–2 plus an isolated node 3 give {0:0, 1:0, 2:0, 3:1}.
        /// </summary>
        private static System.Collections.Generic.Dictionary<int, int> CalcularComponentesGrafo(BelravelConduitGraph grafo)
        {
            var comp = new System.Collections.Generic.Dictionary<int, int>();
            try
            {
                if (grafo == null || grafo.Nodes == null) return comp;

                int atual = 0;
                foreach (var n in grafo.Nodes)
                {
                    // Nodes already reached from an earlier start are skipped, so component
                    // numbers run 0, 1, 2 in order of each component's lowest node index.
                    if (n == null || comp.ContainsKey(n.Index)) continue;

                    var fila = new System.Collections.Generic.Queue<int>();
                    fila.Enqueue(n.Index);
                    comp[n.Index] = atual;

                    while (fila.Count > 0)
                    {
                        int idx = fila.Dequeue();
                        // Indexing Nodes by neighbour number is valid only because each node's
                        // Index equals its position in the list.
                        foreach (int viz in grafo.Nodes[idx].Vizinhos)
                        {
                            if (comp.ContainsKey(viz)) continue;
                            comp[viz] = atual;
                            fila.Enqueue(viz);
                        }
                    }

                    // On an exception, the map returned so far is partial. Nodes missing from it
                    // leave their curves at component -1.
                    atual++;
                }
            }
            catch { }
            return comp;
        }

        /// <summary>
        /// Tests every reference point of the element against every curve and keeps the single
        /// smallest plan distance within tolerance. It returns that curve's component, so the
        /// answer comes from the closest curve overall, not from a vote. Cost grows with points
        /// times curves for each element.
        /// </summary>
        private static int ObterComponenteEletrodutoMaisProxima(BelravelConduitGraph grafo, Autodesk.Revit.DB.Element e, double tolerancia)
        {
            try
            {
                if (grafo == null || e == null) return -1;

                var pontos = ObterPontosReferenciaElemento(e);
                // An element with no reference points cannot be placed, and it counts as
                // unassociated.
                if (pontos.Count == 0) return -1;

                double melhorDist = double.MaxValue;
                int melhorComp = -1;

                foreach (var p in pontos)
                {
                    if (p == null) continue;

                    for (int i = 0; i < grafo.Curvas.Count; i++)
                    {
                        var curva = grafo.Curvas[i];
                        if (curva == null) continue;

                        double d = DistanciaPontoCurvaEmPlanta(p, curva);
                        // The strict less-than keeps the first curve found when two curves are
                        // equally close.
                        if (d <= tolerancia && d < melhorDist)
                        {
                            melhorDist = d;
                            // The bounds check guards the parallel lists. An out-of-range index
                            // yields -1.
                            melhorComp = i < grafo.CurvaComponentes.Count ? grafo.CurvaComponentes[i] : -1;
                        }
                    }
                }

                return melhorComp;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Horizontal distance only: Z is ignored, so a point directly above a conduit at any
        /// height is at distance zero. A null point gives double.MaxValue, which fails every
        /// tolerance test.
        /// </summary>
        private static double DistanciaEmPlanta(Autodesk.Revit.DB.XYZ a, Autodesk.Revit.DB.XYZ b)
        {
            try
            {
                if (a == null || b == null) return double.MaxValue;
                double dx = a.X - b.X;
                double dy = a.Y - b.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }
            catch { return double.MaxValue; }
        }

        /// <summary>
        /// Adds one alert for each conduit whose diameter is missing or at most MmToFeetCheck(1.0).
        /// The inner try lets one conduit's failure skip only that conduit.
        /// </summary>
        private static void VerificarEletrodutosSemDiametro(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                var lista = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Autodesk.Revit.DB.Electrical.Conduit>()
                    .ToList();

                foreach (var c in lista)
                {
                    try
                    {
                        // The diameter parameter is preferred. The calculated size is read only
                        // when the conduit has no diameter parameter at all, not when the diameter
                        // value is zero.
                        var p = c.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)
                              ?? c.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_CALCULATED_SIZE);
                        if (p == null || p.AsDouble() <= MmToFeetCheck(1.0))
                        {
                            resultado.Alertas.Add(new CheckEletricoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "Eletroduto sem diâmetro",
                                Elemento = ObterNomeElemento(c),
                                ElementIdValue = BelravelIdInt(c.Id),
                                Descricao = "O eletroduto não possui diâmetro válido definido."
                            });
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Flags conduits whose type name, lowercased, is accepted by TipoEletrodutoEhRigido and
        /// whose ends differ by more than MmToFeetCheck(10.0) along two or more axes.
        /// </summary>
        private static void VerificarEletrodutoRigidoComDiagonal(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                var lista = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Autodesk.Revit.DB.Electrical.Conduit>()
                    .ToList();

                double tol = MmToFeetCheck(10.0);

                foreach (var c in lista)
                {
                    try
                    {
                        var t = doc.GetElement(c.GetTypeId());
                        // A missing type gives an empty name, and TipoEletrodutoEhRigido decides
                        // how that case is handled.
                        var n = t != null ? (t.Name ?? string.Empty).ToLowerInvariant() : string.Empty;
                        if (!TipoEletrodutoEhRigido(n)) continue;

                        var lc = c.Location as Autodesk.Revit.DB.LocationCurve;
                        if (lc == null || lc.Curve == null) continue;

                        var p0 = lc.Curve.GetEndPoint(0);
                        var p1 = lc.Curve.GetEndPoint(1);
                        double dx = Math.Abs(p1.X - p0.X);
                        double dy = Math.Abs(p1.Y - p0.Y);
                        double dz = Math.Abs(p1.Z - p0.Z);

                        // Counts the axes with a real offset. A horizontal run along X, or a
                        // vertical riser, gives 1. A run with dx of 3 ft and dz of 2 ft gives 2
                        // and is reported. Offsets up to the 10 tolerance are ignored as drafting
                        // noise.
                        int eixos = 0;
                        if (dx > tol) eixos++;
                        if (dy > tol) eixos++;
                        if (dz > tol) eixos++;

                        // Conduíte rígido em diagonal costuma indicar curva mal configurada.
                        if (eixos > 1)
                        {
                            resultado.Alertas.Add(new CheckEletricoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "Eletroduto rígido em diagonal",
                                Elemento = ObterNomeElemento(c),
                                ElementIdValue = BelravelIdInt(c.Id),
                                Descricao = "O eletroduto rígido/roscável está em diagonal. Para rígido, prefira rota ortogonal com curvas de 90°."
                            });
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Skips circuits selected by DeveIgnorarCircuitoSemPainel. It looks up a breaker value
        /// under many candidate parameter names and raises one alert per circuit when
        /// ValorEletricoParecePreenchido rejects the value found.
        /// </summary>
        private static void VerificarCircuitosSemDisjuntor(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                var circuitos = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem))
                    .Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>()
                    .ToList();

                foreach (var sistema in circuitos)
                {
                    if (sistema == null) continue;
                    if (DeveIgnorarCircuitoSemPainel(sistema)) continue;

                    // The name list is the only place that decides which parameters count as a
                    // breaker rating. To accept a new naming convention, add its name here.
                    var valor = ObterPrimeiroParametroPreenchido(sistema, new[]
                    {
                        "BELRAVEL_Disjuntor_A", "BELRAVEL_DJ_A", "V8_DJ_A", "V8C_Dj_Label", "Rating", "Trip", "Disjuntor", "Disjuntor (A)",
                        "DJ", "Disj.", "Breaker", "Breaker Size", "Circuit Breaker", "Ampacidade", "Proteção", "Protecao", "Proteção (A)",
                        "Corrente do disjuntor", "Corrente do Disjuntor", "Corrente Nominal do Disjuntor", "In", "In Disjuntor"
                    });

                    if (!ValorEletricoParecePreenchido(valor))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Circuito sem disjuntor",
                            Elemento = ObterNomeCircuito(sistema),
                            ElementIdValue = BelravelIdInt(sistema.Id),
                            Descricao = "Não foi encontrado valor de disjuntor/rating para o circuito."
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Works the same way as the breaker check, but uses cable and section parameter names. The
        /// project-specific names are listed before the standard and regional ones.
        /// </summary>
        private static void VerificarCircuitosSemCaboOuSecao(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                var circuitos = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem))
                    .Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>()
                    .ToList();

                foreach (var sistema in circuitos)
                {
                    if (sistema == null) continue;
                    if (DeveIgnorarCircuitoSemPainel(sistema)) continue;

                    var valor = ObterPrimeiroParametroPreenchido(sistema, new[]
                    {
                        // V8 EvviLin_V8C e versões posteriores.
                        "BELRAVEL_Secao_mm2", "BELRAVEL_Condutor_Adotado_mm2", "BELRAVEL_Cabo_mm2", "BELRAVEL_Bitola", "V8_Cabo_mm2", "V8C_Cabo_mm2",

                        // Parâmetros padrão/regionais usados na validação anterior.
                        "Wire Size", "Cable Size", "Conductor Size", "Wire Gauge", "AWG", "Size",
                        "Seção", "Secao", "Seção Fase", "Secao Fase", "Seção Cabo", "Secao Cabo", "Seção do Condutor", "Secao do Condutor",
                        "Seção do Condutor Adotado", "Secao do Condutor Adotado", "Tamanho do cabo", "Tamanho Cabo", "Cabo", "Condutor", "Bitola", "Bitola Fase"
                    });

                    if (!ValorEletricoParecePreenchido(valor))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Circuito sem cabo/seção",
                            Elemento = ObterNomeCircuito(sistema),
                            ElementIdValue = BelravelIdInt(sistema.Id),
                            Descricao = "Não foi encontrado valor de cabo/seção do condutor para o circuito."
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Groups the circuits that have panels by a key made from the panel text and circuit
        /// number. Every member of a group with two or more circuits gets its own alert, so a
        /// repeated pair produces one alert per circuit.
        /// </summary>
        private static void VerificarCircuitosDuplicados(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                var circuitos = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem))
                    .Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>()
                    .Where(s => s != null && !DeveIgnorarCircuitoSemPainel(s))
                    .ToList();

                var grupos = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Autodesk.Revit.DB.Electrical.ElectricalSystem>>();

                foreach (var sistema in circuitos)
                {
                    string numero = ObterParametroTexto(sistema, "Circuit Number");
                    // English parameter names are tried first, and Portuguese ones are the
                    // fallback for each field.
                    if (string.IsNullOrWhiteSpace(numero)) numero = ObterParametroTexto(sistema, "Número do circuito");

                    string painel = ObterParametroTexto(sistema, "Panel");
                    if (string.IsNullOrWhiteSpace(painel)) painel = ObterParametroTexto(sistema, "Panel Name");
                    if (string.IsNullOrWhiteSpace(painel)) painel = ObterParametroTexto(sistema, "Painel");

                    // Circuits without a number are never grouped, so they cannot be reported as
                    // duplicates.
                    if (string.IsNullOrWhiteSpace(numero)) continue;

                    // A null panel text concatenates as empty. Circuits with no panel text but the
                    // same number therefore share a key such as "|5". Lowercasing makes "QDC-1|5"
                    // and "qdc-1|5" the same key. Trim only affects the outer ends of the combined
                    // key.
                    string chave = (painel + "|" + numero).Trim().ToLowerInvariant();
                    if (!grupos.ContainsKey(chave)) grupos[chave] = new System.Collections.Generic.List<Autodesk.Revit.DB.Electrical.ElectricalSystem>();
                    grupos[chave].Add(sistema);
                }

                foreach (var g in grupos)
                {
                    if (g.Value.Count <= 1) continue;

                    foreach (var sistema in g.Value)
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Circuito duplicado",
                            Elemento = ObterNomeCircuito(sistema),
                            ElementIdValue = BelravelIdInt(sistema.Id),
                            Descricao = "Existe mais de um circuito com o mesmo número no mesmo painel/quadro."
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds electrical equipment whose search text looks like a panel or meter and reports
        /// those where no feeder or cable value passes ValorEletricoParecePreenchido.
        /// </summary>
        private static void VerificarQdcMedAlimentadorIncompleto(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                var lista = ColetarElementos(doc, Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipment);
                foreach (var e in lista)
                {
                    if (e == null) continue;
                    string texto = GetElementSearchText(e);

                    bool pareceQuadro = texto.Contains("qdc") || texto.Contains("quadro") || texto.Contains("qgbt") || texto.Contains("painel");
                    // V8C chama o quadro/medidor assim; a detecção antiga só procurava "medidor".
                    bool pareceMedidor = texto.Contains("med") || texto.Contains("medidor") || texto.Contains("medição") || texto.Contains("medicao") || texto.Contains("padrão") || texto.Contains("padrao");

                    // Equipment matching neither pattern is ignored, however many parameters it
                    // lacks.
                    if (!pareceQuadro && !pareceMedidor) continue;

                    // V8C grava o cabo do quadro/medidor no mesmo campo usado pelos circuitos.
                    // Por isso primeiro busca os parâmetros específicos e, se não encontrar, aceita também os padrões.
                    var cabo = ObterPrimeiroParametroPreenchido(e, new[]
                    {
                        "BELRAVEL_Secao_mm2", "BELRAVEL_Condutor_Adotado_mm2", "BELRAVEL_Cabo_mm2", "BELRAVEL_Bitola", "V8_Cabo_mm2", "V8C_Cabo_mm2",
                        "Seção do Condutor Adotado", "Secao do Condutor Adotado", "Seção do Condutor", "Secao do Condutor",
                        "Seção Alimentador", "Secao Alimentador", "Cabo", "Condutor", "Bitola", "Bitola Fase",
                        "Alimentador", "Feeder", "Feeder Size", "Main Feeder", "Wire Size", "Cable Size"
                    });

                    if (!ValorEletricoParecePreenchido(cabo))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "QDC/MED sem alimentador",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "O quadro/medidor parece não possuir informação de cabo/seção do alimentador."
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reports panels with no detectable DR or no detectable DPS. A panel can receive both
        /// informational alerts. Elements accepted by EhMedidorOuPadraoEntrada are excluded before
        /// the panel text test.
        /// </summary>
        private static void VerificarPaineisSemDrOuDps(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                var lista = ColetarElementos(doc, Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipment);
                foreach (var e in lista)
                {
                    if (e == null) continue;

                    // Medidor/padrão de entrada não deve ser tratado como QDC interno.
                    // O V8C pode usar parâmetros BELRAVEL_DR_* no medidor/padrão; se tratarmos
                    // esse elemento como painel, ele aparece como falso negativo.
                    if (EhMedidorOuPadraoEntrada(e)) continue;

                    string texto = GetElementSearchText(e);
                    bool pareceQuadro = texto.Contains("qdc") || texto.Contains("quadro") || texto.Contains("qgbt") || texto.Contains("painel");
                    if (!pareceQuadro) continue;

                    // Each device is searched in the instance text first and then in the type
                    // text.
                    bool temDr = PainelPossuiDispositivoProtecao(e, procurarDr: true);
                    bool temDps = PainelPossuiDispositivoProtecao(e, procurarDr: false);

                    if (!temDr)
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "Quadro sem DR informado",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "Não foi encontrada informação de DR/IDR no quadro. Verifique se é aplicável."
                        });
                    }
                    if (!temDps)
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "Quadro sem DPS informado",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "Não foi encontrada informação de DPS no quadro. Verifique se é aplicável."
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds one search string from the name, display name, several mark and panel-name
        /// parameters, the type name and the type and instance search texts. Each source is read in
        /// its own try, so a failing read drops only that piece.
        /// </summary>
        private static bool EhMedidorOuPadraoEntrada(Autodesk.Revit.DB.Element e)
        {
            try
            {
                if (e == null) return false;

                string texto = string.Empty;
                try { texto += " " + (e.Name ?? string.Empty); } catch { }
                try { texto += " " + ObterNomeElemento(e); } catch { }

                // Parâmetros típicos usados em medidor/padrão: MARK/NOME/EQUIPAMENTO/DESCRIÇÃO.
                // Alguns projetos também usam Mark = MED, mesmo quando o texto longo é "QUADRO MEDIDOR".
                try
                {
                    texto += " " + ObterParametroTexto(e, "Mark");
                    texto += " " + ObterParametroTexto(e, "Marca");
                    texto += " " + ObterParametroTexto(e, "Panel Name");
                    texto += " " + ObterParametroTexto(e, "Nome do painel");
                    texto += " " + ObterParametroTexto(e, "Nome");
                }
                catch { }

                // Também recupera o tipo da família: FMG QGBT - MED / MED - UN.
                try
                {
                    var t = e.Document.GetElement(e.GetTypeId());
                    if (t != null)
                    {
                        texto += " " + (t.Name ?? string.Empty);
                        texto += " " + GetElementSearchText(t);
                    }
                }
                catch { }

                texto += " " + GetElementSearchText(e);

                // Padding with spaces lets " med " match a standalone MED at the very start or end
                // of the text. Example: Mark "MED" yields " ... med ... ", which matches. "QGBT -
                // MED" matches through "- med".
                string n = " " + (texto ?? string.Empty).ToLowerInvariant() + " ";

                // Evita falso positivo de "medidor" inteiro. Mas aceita MED isolado,
                // porque o V8C usa isso para localizar medidor/padrão.
                if (n.Contains(" med ") || n.Contains("- med") || n.Contains("med -") || n.Contains("_med") || n.Contains("med_")
                    || n.Contains("medidor") || n.Contains("medição") || n.Contains("medicao")
                    || n.Contains("padrão de entrada") || n.Contains("padrao de entrada")
                    || n.Contains("entrada de energia") || n.Contains("concessionária") || n.Contains("concessionaria"))
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns true as soon as the instance text or the type text contains the requested
        /// device. procurarDr selects between the DR test and the DPS test. A null panel or an
        /// exception gives false.
        /// </summary>
        private static bool PainelPossuiDispositivoProtecao(Autodesk.Revit.DB.Element painel, bool procurarDr)
        {
            try
            {
                if (painel == null) return false;

                string textoInstancia = GetElementSearchText(painel);
                if (procurarDr && ContemDrValido(textoInstancia)) return true;
                if (!procurarDr && ContemDpsValido(textoInstancia)) return true;

                Autodesk.Revit.DB.Element tipo = null;
                try { tipo = painel.Document.GetElement(painel.GetTypeId()); }
                catch { tipo = null; }

                if (tipo != null)
                {
                    string textoTipo = GetElementSearchText(tipo);
                    if (procurarDr && ContemDrValido(textoTipo)) return true;
                    if (!procurarDr && ContemDpsValido(textoTipo)) return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// "surto" alone covers both long Portuguese phrases. Any text containing dps, surto or
        /// surge is accepted.
        /// </summary>
        private static bool ContemDpsValido(string texto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto)) return false;
                string n = texto.ToLowerInvariant();
                if (n.Contains("dps") || n.Contains("dispositivo de proteção contra surto") || n.Contains("dispositivo de protecao contra surto") || n.Contains("surto") || n.Contains("surge"))
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// "residual" already covers "diferencial residual". " dr " needs a space on each side, and
        /// the text is not padded here, so a bare "DR" at the very start or end of the text does
        /// not match that test.
        /// </summary>
        private static bool ContemDrValido(string texto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto)) return false;
                string n = texto.ToLowerInvariant();

                // Evita falso positivo com a palavra muito comercial "dr" isolada.
                if (n.Contains("idr") || n.Contains("dr_") || n.Contains(" dr ") || n.Contains("interruptor diferencial") || n.Contains("diferencial residual") || n.Contains("dispositivo diferencial") || n.Contains("residual"))
                    return true;
            }
            catch { }
            return false;
        }
    }


}
