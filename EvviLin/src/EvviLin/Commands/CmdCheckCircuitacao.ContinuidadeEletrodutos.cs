/*
 * Runs model checks on a Revit document's conduits, electrical circuits and electrical equipment.
 * Each check appends CheckCircuitacaoAlerta entries to the shared resultado.Alertas list and
 * swallows its own exceptions, so a failing check stops adding alerts without interrupting the
 * caller. The continuity check builds an undirected graph whose nodes are merged conduit end
 * points, then numbers its connected islands by breadth-first search. It then maps every element
 * of each circuit to the island of the closest conduit curve in plan. The other checks flag
 * conduits without a diameter, rigid conduits that run along more than one axis, circuits with no
 * breaker or cable value, duplicate panel/number pairs, and equipment missing feeder, DR or DPS
 * data. The checks share no state beyond resultado, so they can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCheckCircuitacao : IExternalCommand
    {
        /// <summary>
        /// Reports circuits whose elements sit on different conduit islands, and circuit elements
        /// near no conduit at all. Example: a circuit whose elements fall 3 on island 0 and 1 near
        /// no conduit gets no "disconnected" alert, because only one island is present, but it does
        /// get one "no continuity" alert for the stray element.
        /// </summary>
        private static void VerificarCircuitosComEletrodutosSemContinuidade(Document doc, CheckCircuitacaoResultado resultado)
        {
            // Any exception ends the whole check quietly, and the alerts already added stay in
            // resultado.
            try
            {
                if (doc == null || resultado == null) return;

                List<Conduit> condutos = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Conduit>()
                    .ToList();

                // A graph needs at least two conduits before islands can be told apart, so smaller
                // models are skipped.
                if (condutos.Count < 2) return;

                // Conduit end points closer than this 160 mm tolerance are merged into one graph
                // node, and merging is what links consecutive runs.
                BelravelConduitGraph grafo = ConstruirGrafoEletrodutos(condutos, MmToFeetCheck(160.0));
                // An empty CurvaComponentes means no conduit survived graph building, so no
                // element could be placed on an island.
                if (grafo == null || grafo.Curvas.Count == 0 || grafo.CurvaComponentes.Count == 0) return;

                List<ElectricalSystem> circuitos = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null && !IsCircuitoVazioOuReserva(s))
                    .ToList();

                // This 750 mm tolerance is the largest plan distance between an element reference
                // point and a conduit curve that still counts as "on" that conduit. It is much
                // looser than the node tolerance.
                double toleranciaPonto = MmToFeetCheck(750.0);
                int avisos = 0;
                // The cap counts both alert kinds across all circuits, and reaching it returns
                // from the whole method, not just from the current circuit.
                int maximoAvisos = 80;

                foreach (ElectricalSystem circuito in circuitos)
                {
                    List<Element> elementos = ObterElementosDoCircuito(circuito)
                        .Where(e => e != null && !DeveIgnorarElementoSemCircuito(e))
                        .ToList();

                    // A single element cannot be split across islands, so circuits with fewer than
                    // two members are skipped.
                    if (elementos.Count < 2) continue;

                    // Maps island number to the circuit's elements found on that island; elements
                    // with no conduit within tolerance go to semComponente instead.
                    Dictionary<int, List<Element>> elementosPorComponente = new Dictionary<int, List<Element>>();
                    List<Element> semComponente = new List<Element>();

                    foreach (Element elemento in elementos)
                    {
                        int componente = ObterComponenteEletrodutoMaisProxima(grafo, elemento, toleranciaPonto);
                        if (componente < 0)
                        {
                            semComponente.Add(elemento);
                            continue;
                        }

                        if (!elementosPorComponente.ContainsKey(componente))
                            elementosPorComponente[componente] = new List<Element>();

                        elementosPorComponente[componente].Add(elemento);
                    }

                    // Two or more keys means the circuit's members touch at least two separate
                    // conduit islands.
                    if (elementosPorComponente.Keys.Count > 1)
                    {
                        // Sorting by descending group size and then taking Last picks the smallest
                        // island group. Example: groups {0: 5 elements, 3: 1 element} give the
                        // element on island 3 as the one the alert points to.
                        Element exemplo = elementosPorComponente
                            .OrderByDescending(kv => kv.Value.Count)
                            .Last().Value
                            .FirstOrDefault();

                        // Falls back to the circuit's first element, and then to the circuit's own
                        // id, so the alert always carries some id.
                        if (exemplo == null)
                            exemplo = elementos.FirstOrDefault();

                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Circuito com eletrodutos desconectados",
                            Elemento = ObterNomeCircuito(circuito),
                            ElementIdValue = exemplo != null ? BelravelIdInt(exemplo.Id) : BelravelIdInt(circuito.Id),
                            Descricao = "Elementos do mesmo circuito parecem estar em trechos/ilhas diferentes de eletrodutos. Verifique se algum trecho de eletroduto foi apagado ou ficou desconectado."
                        });

                        avisos++;
                        if (avisos >= maximoAvisos) return;
                    }

                    // Stray elements are reported only when at least one other member of the
                    // circuit did land on an island. A circuit with no member near any conduit
                    // produces no alert here.
                    if (semComponente.Count > 0 && elementosPorComponente.Keys.Count > 0)
                    {
                        // At most three stray elements are reported per circuit, to keep one badly
                        // modelled circuit from flooding the list.
                        foreach (Element elemento in semComponente.Take(3))
                        {
                            resultado.Alertas.Add(new CheckCircuitacaoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "Elemento circuitado sem continuidade de eletroduto",
                                Elemento = ObterNomeElemento(elemento),
                                ElementIdValue = BelravelIdInt(elemento.Id),
                                Descricao = "O elemento está em circuito, mas não foi encontrado conectado/próximo a uma malha contínua de eletrodutos. Verifique se falta um trecho de eletroduto."
                            });

                            avisos++;
                            // Returning here also drops any stray elements still left in this
                            // circuit.
                            if (avisos >= maximoAvisos) return;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the non-null members of the circuit's ElementSet into a new list. If reading the
        /// set throws, the partial list gathered so far is returned instead of null.
        /// </summary>
        private static List<Element> ObterElementosDoCircuito(ElectricalSystem sistema)
        {
            List<Element> resultado = new List<Element>();

            try
            {
                if (sistema == null) return resultado;

                ElementSet conjunto = sistema.Elements;
                if (conjunto != null)
                {
                    foreach (Element elemento in conjunto)
                    {
                        if (elemento != null)
                            resultado.Add(elemento);
                    }
                }
            }
            catch
            {
            }

            return resultado;
        }

        /// <summary>
        /// Builds the conduit graph in two passes. The first pass adds nodes, edges and one curve
        /// per usable conduit, with a placeholder island of -1. The second pass numbers the islands
        /// and writes each curve's island into CurvaComponentes. Curvas and CurvaComponentes are
        /// filled in step, so index i refers to the same conduit in both. Returns null on any
        /// exception, which makes the caller skip the continuity check.
        /// </summary>
        private static BelravelConduitGraph ConstruirGrafoEletrodutos(List<Conduit> eletrodutos, double toleranciaNo)
        {
            try
            {
                BelravelConduitGraph grafo = new BelravelConduitGraph();

                foreach (Conduit conduto in eletrodutos)
                {
                    // Conduits without a LocationCurve, and those whose end points are missing,
                    // are left out of the graph and can never match an element.
                    if (conduto == null) continue;

                    LocationCurve lc = conduto.Location as LocationCurve;
                    if (lc == null || lc.Curve == null) continue;

                    Curve curva = lc.Curve;
                    XYZ p0 = curva.GetEndPoint(0);
                    XYZ p1 = curva.GetEndPoint(1);

                    if (p0 == null || p1 == null) continue;
                    // Conduits shorter than 20 mm are skipped before any node is created, so they
                    // add no stray nodes.
                    if (p0.DistanceTo(p1) < MmToFeetCheck(20.0)) continue;

                    // Each end point either reuses a node already within tolerance or becomes a
                    // new node. The order of conduits in the list therefore decides which point
                    // represents a merged node.
                    int n0 = ObterOuCriarNoGrafo(grafo, p0, toleranciaNo);
                    int n1 = ObterOuCriarNoGrafo(grafo, p1, toleranciaNo);

                    // When both ends resolve to the same node, the conduit is not added as a
                    // curve, so it cannot be matched to any element.
                    if (n0 < 0 || n1 < 0 || n0 == n1) continue;

                    // The Contains checks keep neighbour lists free of duplicates when parallel
                    // conduits join the same two nodes.
                    if (!grafo.Nodes[n0].Vizinhos.Contains(n1)) grafo.Nodes[n0].Vizinhos.Add(n1);
                    if (!grafo.Nodes[n1].Vizinhos.Contains(n0)) grafo.Nodes[n1].Vizinhos.Add(n0);

                    grafo.Curvas.Add(curva);
                    grafo.CurvaComponentes.Add(-1);
                }

                // Maps node index to island number for every node reached by the breadth-first
                // search.
                Dictionary<int, int> componentesPorNo = CalcularComponentesGrafo(grafo);

                for (int i = 0; i < grafo.Curvas.Count; i++)
                {
                    Curve curva = grafo.Curvas[i];
                    // The island is taken from the node found near end point 0. The same lookup
                    // placed that end point when the conduit was added, so a node within tolerance
                    // is expected; a failed lookup leaves -1.
                    int indice = ObterNoExistenteMaisProximo(grafo, curva.GetEndPoint(0), toleranciaNo);

                    int componente;
                    if (indice >= 0 && componentesPorNo.TryGetValue(indice, out componente))
                        grafo.CurvaComponentes[i] = componente;
                }

                return grafo;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the index of the first existing node within tolerance of ponto, or appends a new
        /// node. The new node's Index equals its position in Nodes, which the breadth-first search
        /// relies on when it indexes Nodes by neighbour index. Returns -1 on exception, and the
        /// caller then drops the conduit.
        /// </summary>
        private static int ObterOuCriarNoGrafo(BelravelConduitGraph grafo, XYZ ponto, double tolerancia)
        {
            try
            {
                int indice = ObterNoExistenteMaisProximo(grafo, ponto, tolerancia);
                if (indice >= 0) return indice;

                int novoIndice = grafo.Nodes.Count;
                grafo.Nodes.Add(new BelravelConduitGraphNode { Index = novoIndice, Ponto = ponto });
                return novoIndice;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Despite the nearest-node wording in its name, this returns the first node, in insertion
        /// order, that lies within tolerancia in plan and within 400 mm in height, and -1 when none
        /// does. The separate height limit keeps conduits on different levels with the same plan
        /// position from merging. Example: two points 100 mm apart in plan but 3000 mm apart in
        /// height stay separate nodes.
        /// </summary>
        private static int ObterNoExistenteMaisProximo(BelravelConduitGraph grafo, XYZ ponto, double tolerancia)
        {
            try
            {
                if (grafo == null || ponto == null) return -1;

                foreach (BelravelConduitGraphNode no in grafo.Nodes)
                {
                    if (no == null || no.Ponto == null) continue;
                    if (DistanciaEmPlanta(no.Ponto, ponto) <= tolerancia && Math.Abs(no.Ponto.Z - ponto.Z) <= MmToFeetCheck(400.0))
                        return no.Index;
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Breadth-first search that gives every node an island number. Islands are numbered 0, 1,
        /// 2 in the order their first node appears in Nodes. A node with no neighbours still gets
        /// its own island. On exception, the partial map is returned, and nodes missing from it
        /// leave their curves at -1.
        /// </summary>
        private static Dictionary<int, int> CalcularComponentesGrafo(BelravelConduitGraph grafo)
        {
            Dictionary<int, int> resultado = new Dictionary<int, int>();

            try
            {
                if (grafo == null || grafo.Nodes == null) return resultado;

                int componenteAtual = 0;

                foreach (BelravelConduitGraphNode inicial in grafo.Nodes)
                {
                    if (inicial == null) continue;
                    // Nodes already reached from an earlier start belong to an island that has
                    // been numbered already, so they are not restarted.
                    if (resultado.ContainsKey(inicial.Index)) continue;

                    Queue<int> fila = new Queue<int>();
                    fila.Enqueue(inicial.Index);
                    // The start node is marked before it is dequeued, and neighbours are marked as
                    // they are enqueued. This way no node enters the queue twice, even on cycles.
                    resultado[inicial.Index] = componenteAtual;

                    while (fila.Count > 0)
                    {
                        int atual = fila.Dequeue();
                        foreach (int viz in grafo.Nodes[atual].Vizinhos)
                        {
                            if (resultado.ContainsKey(viz)) continue;
                            resultado[viz] = componenteAtual;
                            fila.Enqueue(viz);
                        }
                    }

                    componenteAtual++;
                }
            }
            catch
            {
            }

            return resultado;
        }

        /// <summary>
        /// Returns the island of the closest curve within tolerancia, checking every reference
        /// point of the element against every curve. Only a strictly smaller distance replaces the
        /// current best, so on ties the earlier point and earlier curve win. Returns -1 when no
        /// reference points exist, when nothing is within tolerance, or when the best curve's
        /// island was never assigned.
        /// </summary>
        private static int ObterComponenteEletrodutoMaisProxima(BelravelConduitGraph grafo, Element e, double tolerancia)
        {
            try
            {
                if (grafo == null || e == null) return -1;

                List<XYZ> pontos = ObterPontosReferenciaElemento(e);
                if (pontos.Count == 0) return -1;

                double melhorDistancia = double.MaxValue;
                int melhorComponente = -1;

                foreach (XYZ p in pontos)
                {
                    if (p == null) continue;

                    for (int i = 0; i < grafo.Curvas.Count; i++)
                    {
                        Curve curva = grafo.Curvas[i];
                        if (curva == null) continue;

                        double d = DistanciaPontoCurvaEmPlanta(p, curva);
                        if (d <= tolerancia && d < melhorDistancia)
                        {
                            melhorDistancia = d;
                            // The bounds check guards against an index past CurvaComponentes, in
                            // which case the match counts as no island.
                            melhorComponente = i < grafo.CurvaComponentes.Count ? grafo.CurvaComponentes[i] : -1;
                        }
                    }
                }

                return melhorComponente;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Horizontal distance that ignores Z. Example: (0,0,0) to (3,4,10) gives 5. A null point
        /// yields double.MaxValue, so it never passes a tolerance test.
        /// </summary>
        private static double DistanciaEmPlanta(XYZ a, XYZ b)
        {
            try
            {
                if (a == null || b == null) return double.MaxValue;
                double dx = a.X - b.X;
                double dy = a.Y - b.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }
            catch
            {
                return double.MaxValue;
            }
        }



        /// <summary>
        /// Flags each conduit whose diameter parameter is missing or not above 1 mm. The inner try
        /// lets one unreadable conduit be skipped without stopping the rest.
        /// </summary>
        private static void VerificarEletrodutosSemDiametro(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<Conduit> conduites = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Conduit>()
                    .ToList();

                foreach (Conduit c in conduites)
                {
                    try
                    {
                        Parameter p = c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                        if (p == null || p.AsDouble() <= MmToFeetCheck(1.0))
                        {
                            resultado.Alertas.Add(new CheckCircuitacaoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "Eletroduto sem diâmetro",
                                Elemento = ObterNomeElemento(c),
                                ElementIdValue = BelravelIdInt(c.Id),
                                Descricao = "O eletroduto não possui diâmetro válido definido."
                            });
                        }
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
        /// Flags rigid conduits whose straight run changes position along more than one axis by
        /// over 10 mm. Example: dx 2000 mm, dy 0, dz 500 mm counts two axes and raises an alert. A
        /// purely vertical or purely horizontal-along-one-axis run counts one axis and passes.
        /// </summary>
        private static void VerificarEletrodutoRigidoComDiagonal(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<Conduit> conduites = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Conduit>()
                    .ToList();

                double tolerancia = MmToFeetCheck(10.0);

                foreach (Conduit c in conduites)
                {
                    try
                    {
                        Element tipo = doc.GetElement(c.GetTypeId());
                        // The type name is lowercased before TipoEletrodutoEhRigido sees it. A
                        // conduit with no type element passes an empty name.
                        string nomeTipo = tipo != null ? (tipo.Name ?? string.Empty).ToLowerInvariant() : string.Empty;
                        if (!TipoEletrodutoEhRigido(nomeTipo)) continue;

                        LocationCurve lc = c.Location as LocationCurve;
                        if (lc == null || lc.Curve == null) continue;

                        // Only the two end points are compared, so an arc-shaped location curve is
                        // judged by its chord.
                        XYZ p0 = lc.Curve.GetEndPoint(0);
                        XYZ p1 = lc.Curve.GetEndPoint(1);

                        double dx = Math.Abs(p1.X - p0.X);
                        double dy = Math.Abs(p1.Y - p0.Y);
                        double dz = Math.Abs(p1.Z - p0.Z);

                        int eixosComDesenvolvimento = 0;
                        if (dx > tolerancia) eixosComDesenvolvimento++;
                        if (dy > tolerancia) eixosComDesenvolvimento++;
                        if (dz > tolerancia) eixosComDesenvolvimento++;

                        if (eixosComDesenvolvimento > 1)
                        {
                            resultado.Alertas.Add(new CheckCircuitacaoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "Eletroduto rígido em diagonal",
                                Elemento = ObterNomeElemento(c),
                                ElementIdValue = BelravelIdInt(c.Id),
                                Descricao = "O eletroduto rígido/roscável está em diagonal. Para rígido, prefira rota ortogonal com curvas de 90°."
                            });
                        }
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
        /// Flags circuits that have a panel, judged by DeveIgnorarCircuitoSemPainel, but no breaker
        /// value. The candidate names mix plugin-specific, English and Portuguese parameters, and
        /// the text returned for them must pass ValorEletricoParecePreenchido.
        /// </summary>
        private static void VerificarCircuitosSemDisjuntor(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .ToList();

                foreach (ElectricalSystem s in sistemas)
                {
                    if (s == null) continue;
                    if (DeveIgnorarCircuitoSemPainel(s)) continue;

                    string disjuntor = ObterPrimeiroParametroPreenchido(s,
                        "BELRAVEL_Disjuntor_A",
                        "BELRAVEL_DJ_A",
                        "V8_DJ_A",
                        "V8C_Dj_Label",
                        "Rating",
                        "Trip",
                        "Disjuntor",
                        "Disjuntor (A)",
                        "DJ",
                        "Disj.",
                        "Breaker",
                        "Breaker Size",
                        "Circuit Breaker",
                        "Ampacidade",
                        "Proteção",
                        "Protecao",
                        "Proteção (A)",
                        "Corrente do disjuntor",
                        "Corrente do Disjuntor",
                        "Corrente Nominal do Disjuntor",
                        "In",
                        "In Disjuntor");

                    if (!ValorEletricoParecePreenchido(disjuntor))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Circuito sem disjuntor",
                            Elemento = ObterNomeCircuito(s),
                            ElementIdValue = BelravelIdInt(s.Id),
                            Descricao = "Não foi encontrado valor de disjuntor/rating para o circuito."
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same pattern as the breaker check, using cable or cross-section parameter names. Broad
        /// names such as "Size" and "Cabo" are in the list, so any parameter with those names and a
        /// value that passes ValorEletricoParecePreenchido satisfies the check.
        /// </summary>
        private static void VerificarCircuitosSemCaboOuSecao(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .ToList();

                foreach (ElectricalSystem s in sistemas)
                {
                    if (s == null) continue;
                    if (DeveIgnorarCircuitoSemPainel(s)) continue;

                    string cabo = ObterPrimeiroParametroPreenchido(s,
                        "BELRAVEL_Secao_mm2",
                        "BELRAVEL_Condutor_Adotado_mm2",
                        "BELRAVEL_Cabo_mm2",
                        "BELRAVEL_Bitola",
                        "V8_Cabo_mm2",
                        "V8C_Cabo_mm2",
                        "Wire Size",
                        "Cable Size",
                        "Conductor Size",
                        "Wire Gauge",
                        "AWG",
                        "Size",
                        "Seção",
                        "Secao",
                        "Seção Fase",
                        "Secao Fase",
                        "Seção Cabo",
                        "Secao Cabo",
                        "Seção do Condutor",
                        "Secao do Condutor",
                        "Seção do Condutor Adotado",
                        "Secao do Condutor Adotado",
                        "Tamanho do cabo",
                        "Tamanho Cabo",
                        "Cabo",
                        "Condutor",
                        "Bitola",
                        "Bitola Fase");

                    if (!ValorEletricoParecePreenchido(cabo))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Circuito sem cabo/seção",
                            Elemento = ObterNomeCircuito(s),
                            ElementIdValue = BelravelIdInt(s.Id),
                            Descricao = "Não foi encontrado valor de cabo/seção do condutor para o circuito."
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Groups circuits by panel and circuit number and alerts on every member of each group
        /// with more than one circuit. A duplicated pair therefore yields two alerts, one per
        /// circuit.
        /// </summary>
        private static void VerificarCircuitosDuplicados(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null && !DeveIgnorarCircuitoSemPainel(s))
                    .ToList();

                Dictionary<string, List<ElectricalSystem>> grupos = new Dictionary<string, List<ElectricalSystem>>();

                foreach (ElectricalSystem s in sistemas)
                {
                    string numero = ObterParametroTexto(s, "Circuit Number");
                    // English parameter names are tried first, then Portuguese ones, so models in
                    // either language give a number and a panel.
                    if (string.IsNullOrWhiteSpace(numero)) numero = ObterParametroTexto(s, "Número do circuito");
                    string painel = ObterParametroTexto(s, "Panel");
                    if (string.IsNullOrWhiteSpace(painel)) painel = ObterParametroTexto(s, "Panel Name");
                    if (string.IsNullOrWhiteSpace(painel)) painel = ObterParametroTexto(s, "Painel");

                    // Circuits without a number cannot be compared and are left out of the
                    // grouping. A blank panel does not exclude a circuit.
                    if (string.IsNullOrWhiteSpace(numero)) continue;

                    // The key is trimmed and lowercased as a whole. Example: panel "QD1" and
                    // number "3" give "qd1|3", matching "qd1" with "3". When every panel lookup
                    // comes back blank, circuits are grouped by number alone under the leading
                    // separator.
                    string chave = (painel + "|" + numero).Trim().ToLowerInvariant();
                    if (!grupos.ContainsKey(chave)) grupos[chave] = new List<ElectricalSystem>();
                    grupos[chave].Add(s);
                }

                foreach (KeyValuePair<string, List<ElectricalSystem>> kv in grupos)
                {
                    if (kv.Value.Count <= 1) continue;

                    foreach (ElectricalSystem s in kv.Value)
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Circuito duplicado",
                            Elemento = ObterNomeCircuito(s),
                            ElementIdValue = BelravelIdInt(s.Id),
                            Descricao = "Existe mais de um circuito com o mesmo número no mesmo painel/quadro."
                        });
                    }
                }
            }
            catch
            {
            }
        }




        /// <summary>
        /// Flags electrical equipment that looks like a panel or a meter by its search text but has
        /// no feeder cable value. The search is a substring test, so any of the listed fragments
        /// anywhere in the text qualifies the element.
        /// </summary>
        private static void VerificarQdcMedAlimentadorIncompleto(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<Element> equipamentos = ColetarElementos(doc, BuiltInCategory.OST_ElectricalEquipment);

                foreach (Element e in equipamentos)
                {
                    if (e == null) continue;

                    string texto = GetElementSearchText(e);
                    bool pareceQuadro = texto.Contains("qdc") || texto.Contains("quadro") || texto.Contains("qgbt") || texto.Contains("painel");
                    bool pareceMed = texto.Contains("med") || texto.Contains("medidor") || texto.Contains("medição") || texto.Contains("medicao") || texto.Contains("padrão") || texto.Contains("padrao");

                    if (!pareceQuadro && !pareceMed) continue;

                    string alimentador = ObterPrimeiroParametroPreenchido(e,
                        "BELRAVEL_Secao_mm2",
                        "BELRAVEL_Condutor_Adotado_mm2",
                        "BELRAVEL_Cabo_mm2",
                        "BELRAVEL_Bitola",
                        "V8_Cabo_mm2",
                        "V8C_Cabo_mm2",
                        "Seção do Condutor Adotado",
                        "Secao do Condutor Adotado",
                        "Seção do Condutor",
                        "Secao do Condutor",
                        "Seção Alimentador",
                        "Secao Alimentador",
                        "Cabo",
                        "Condutor",
                        "Bitola",
                        "Bitola Fase",
                        "Alimentador",
                        "Feeder",
                        "Feeder Size",
                        "Main Feeder",
                        "Wire Size",
                        "Cable Size");

                    if (!ValorEletricoParecePreenchido(alimentador))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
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
            catch
            {
            }
        }

        /// <summary>
        /// For each panel-like element that is not classed as a meter or service entrance, adds up
        /// to two informational alerts, one for a missing DR and one for a missing DPS. Meters are
        /// excluded before the panel test, so a meter whose text also mentions "painel" is never
        /// flagged.
        /// </summary>
        private static void VerificarPaineisSemDrOuDps(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<Element> equipamentos = ColetarElementos(doc, BuiltInCategory.OST_ElectricalEquipment);

                foreach (Element e in equipamentos)
                {
                    if (e == null) continue;

                    string texto = GetElementSearchText(e);

                    if (EhMedidorOuPadraoEntrada(e)) continue;

                    bool pareceQuadro = texto.Contains("qdc") || texto.Contains("quadro") || texto.Contains("qgbt") || texto.Contains("painel");
                    if (!pareceQuadro) continue;

                    // Despite the ocultar naming, a true value only means the device was found,
                    // and that suppresses the matching alert.
                    bool ocultarDrPorParametroElétrico = PainelPossuiDispositivoProtecao(e, true);
                    bool ocultarDpsPorParametroElétrico = PainelPossuiDispositivoProtecao(e, false);

                    if (!ocultarDrPorParametroElétrico)
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "Quadro sem DR informado",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "Não foi encontrada informação de DR/IDR no quadro. Verifique se é aplicável."
                        });
                    }

                    if (!ocultarDpsPorParametroElétrico)
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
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
            catch
            {
            }
        }




        /// <summary>
        /// Classifies equipment as a meter or service entrance by collecting name, mark and
        /// panel-name parameters and the type's name and search text into one lowercase string. The
        /// name lookups each have their own try, while the five parameter reads share one try, so a
        /// failure on "Mark" skips the later names. An exception outside those inner blocks makes
        /// the method return false.
        /// </summary>
        private static bool EhMedidorOuPadraoEntrada(Element e)
        {
            try
            {
                if (e == null) return false;

                string texto = string.Empty;

                try { texto += " " + (e.Name ?? string.Empty); } catch {}
                try { texto += " " + ObterNomeElemento(e); } catch {}
                try
                {
                    texto += " " + ObterParametroTexto(e, "Mark");
                    texto += " " + ObterParametroTexto(e, "Marca");
                    texto += " " + ObterParametroTexto(e, "Panel Name");
                    texto += " " + ObterParametroTexto(e, "Nome do painel");
                    texto += " " + ObterParametroTexto(e, "Nome");
                }
                catch {}

                try
                {
                    Element tipo = e.Document.GetElement(e.GetTypeId());
                    if (tipo != null)
                    {
                        texto += " " + (tipo.Name ?? string.Empty);
                        texto += " " + GetElementSearchText(tipo);
                    }
                }
                catch {}

                texto += " " + GetElementSearchText(e);

                // Padding with spaces on both sides lets " med " match "med" when it is the first
                // or last word of the collected text.
                string n = (" " + texto + " ").ToLowerInvariant();

                // Palavras isoladas/compostas são intencionais: evita confundir "med" dentro de outras palavras incomuns.
                if (n.Contains(" med ") ||
                    n.Contains("- med") ||
                    n.Contains("med -") ||
                    n.Contains("_med") ||
                    n.Contains("med_") ||
                    n.Contains("medidor") ||
                    n.Contains("medição") ||
                    n.Contains("medicao") ||
                    n.Contains("padrão de entrada") ||
                    n.Contains("padrao de entrada") ||
                    n.Contains("entrada de energia") ||
                    n.Contains("concessionária") ||
                    n.Contains("concessionaria"))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Checks the instance's search text first and, failing that, the type's. The procurarDr
        /// flag chooses between the DR and DPS word tests. Any exception or missing type results in
        /// false.
        /// </summary>
        private static bool PainelPossuiDispositivoProtecao(Element painel, bool procurarDr)
        {
            try
            {
                if (painel == null) return false;

                string textoPainel = GetElementSearchText(painel);

                if (procurarDr)
                {
                    if (ContemDrValido(textoPainel))
                        return true;
                }
                else
                {
                    if (ContemDpsValido(textoPainel))
                        return true;
                }

                Element tipo = null;
                try { tipo = painel.Document.GetElement(painel.GetTypeId()); } catch { tipo = null; }

                if (tipo != null)
                {
                    string textoTipo = GetElementSearchText(tipo);

                    if (procurarDr)
                    {
                        if (ContemDrValido(textoTipo))
                            return true;
                    }
                    else
                    {
                        if (ContemDpsValido(textoTipo))
                            return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive substring test. The short fragments "dps", "surto" and "surge" are
        /// enough alone, so the longer phrases only matter when written without them.
        /// </summary>
        private static bool ContemDpsValido(string texto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto)) return false;

                string n = texto.ToLowerInvariant();

                if (n.Contains("dps") ||
                    n.Contains("dispositivo de proteção contra surto") ||
                    n.Contains("dispositivo de protecao contra surto") ||
                    n.Contains("surto") ||
                    n.Contains("surge"))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Any text containing "residual" or "idr" counts as DR present. " dr " needs surrounding
        /// spaces, so "dr" at the very start or end of the text only matches through the "dr_"
        /// form.
        /// </summary>
        private static bool ContemDrValido(string texto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto)) return false;

                string n = texto.ToLowerInvariant();

                // Importante: não incluir "res" diretamente, pois gera falso positivo em "RESERVA", "SOBRE", "RESTAURANTE", etc.
                // Palavras isoladas/sufixos que aceitamos como tokens fortes.
                if (n.Contains("idr") ||
                    n.Contains("dr_") ||
                    n.Contains(" dr ") ||
                    n.Contains("interruptor diferencial") ||
                    n.Contains("diferencial residual") ||
                    n.Contains("dispositivo diferencial") ||
                    n.Contains("residual"))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
