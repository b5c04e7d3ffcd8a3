/*
 * Finds the longest physical wiring run of one circuit. It loads the phase-carrying segments
 * listed in the wiring summary and builds an undirected graph: nodes are merged connector and
 * endpoint positions, and edges are weighted by segment length in meters. Nodes near the circuit's
 * base equipment become sources for a multi-source Dijkstra, and the reported length is the
 * largest shortest distance to any reachable circuit element. Nodes are string keys "N1", "N2", …
 * stored in Pontos with edge lists in Adjacencias, and every created node also gets an adjacency
 * list. Each failing stage returns early with Encontrada false and its own diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    internal static class BelravelRotaCriticaService
    {
        // Tolerância para mesclar pontos quase coincidentes dos grafos dos trechos.
        // Em pés: 0.25 ft ≈ 7.6 cm.
        private const double ToleranciaMesclagemFt = 0.25;

        // Tolerância para casar a posição de um dispositivo com um nó do grafo.
        // Em pés: 2 ft ≈ 0.6 m.
        private const double ToleranciaAnexoFt = 2.0;

        /// <summary>
        /// The result starts as not found. Each stage (segments, graph, panel attachment,
        /// terminals, reach) can stop early and overwrite the diagnostic text, so the returned
        /// diagnostic names the first stage that failed.
        /// </summary>
        public static BelravelRotaCriticaResultado Calcular(
            Document doc,
            ElectricalSystem circuito,
            BelravelFiacaoCircuitoResumo resumo)
        {
            var resultado = new BelravelRotaCriticaResultado
            {
                Encontrada = false,
                ComprimentoM = 0.0,
                TerminaisAlcancados = 0,
                Diagnostico = "Sem dados físicos da Fiação BELRAVEL"
            };

            if (doc == null || circuito == null || resumo == null)
            {
                return resultado;
            }

            // Trechos BELRAVEL que efetivamente carregam fase, restritos ao escopo deste circuito.
            var trechos = new List<Element>();
            // Distinct drops repeated ids; invalid ids, missing elements and lookups that throw
            // are skipped silently.
            foreach (long elementIdLong in resumo.ElementosComFase.Distinct())
            {
                try
                {
                    ElementId id = CriarElementId(elementIdLong);
                    Element trecho = id != ElementId.InvalidElementId ? doc.GetElement(id) : null;
                    if (trecho != null)
                    {
                        trechos.Add(trecho);
                    }
                }
                catch
                {
                }
            }

            if (trechos.Count == 0)
            {
                resultado.Diagnostico = "Nenhum trecho com condutor de fase foi encontrado";
                return resultado;
            }

            BelravelRotaGrafo grafo = ConstruirGrafo(trechos);
            // No nodes means no segment yielded connectors, location or bounding box.
            if (grafo.Pontos.Count == 0)
            {
                resultado.Diagnostico = "Os trechos BELRAVEL não formaram nós físicos";
                return resultado;
            }

            FamilyInstance quadro = null;
            try
            {
                quadro = circuito.BaseEquipment;
            }
            catch
            {
            }

            // Sources are graph nodes within 2 ft of any point of the base equipment. A null base
            // equipment yields no points, so it is reported as not connected.
            List<string> origens = EncontrarNosProximos(grafo, ObterPontosElemento(quadro), ToleranciaAnexoFt);
            if (origens.Count == 0)
            {
                resultado.Diagnostico = "QDC não conectado aos trechos BELRAVEL deste circuito";
                return resultado;
            }

            List<Element> terminais = ObterElementosCircuito(circuito);
            if (terminais.Count == 0)
            {
                resultado.Diagnostico = "Circuito sem dispositivos/cargas acessíveis";
                return resultado;
            }

            // Distances are in meters from the nearest source, because edge weights are meters.
            Dictionary<string, double> distancias = DijkstraMultiOrigem(grafo, origens);

            double maiorDistanciaFt = 0.0;
            int terminaisAlcancados = 0;

            // Each terminal uses the smallest distance among its attached nodes. Terminals with no
            // node within 2 ft, or only unreachable ones, are skipped and not counted.
            foreach (Element terminal in terminais)
            {
                List<string> nosTerminal = EncontrarNosProximos(grafo, ObterPontosElemento(terminal), ToleranciaAnexoFt);
                double melhor = double.PositiveInfinity;

                foreach (string no in nosTerminal)
                {
                    double d;
                    if (distancias.TryGetValue(no, out d) && d < melhor)
                    {
                        melhor = d;
                    }
                }

                if (double.IsInfinity(melhor))
                {
                    continue;
                }

                terminaisAlcancados++;
                if (melhor > maiorDistanciaFt)
                {
                    maiorDistanciaFt = melhor;
                }
            }

            resultado.TerminaisAlcancados = terminaisAlcancados;

            // A longest distance near zero, for example a device sitting on the panel's own node,
            // is treated as no route.
            if (terminaisAlcancados == 0 || maiorDistanciaFt <= 0.0001)
            {
                resultado.Diagnostico = "Nenhum dispositivo foi alcançado pelo grafo físico BELRAVEL";
                return resultado;
            }

            resultado.Encontrada = true;
            // maiorDistanciaFt holds meters here, since it comes from Dijkstra sums of meter
            // weights; no conversion is applied.
            resultado.ComprimentoM = maiorDistanciaFt;
            resultado.Diagnostico = "Maior caminho entre o QDC e " + terminaisAlcancados.ToString(CultureInfo.CurrentCulture) + " dispositivo(s) alcançado(s)";
            return resultado;
        }

        /// <summary>
        /// Each segment's points are merged into nodes. A segment touching a single node only
        /// registers that node. Otherwise every pair of its nodes gets an edge weighted with the
        /// full segment length; for example, a segment with three connector nodes gets three edges
        /// of that same length. An element that throws is skipped.
        /// </summary>
        private static BelravelRotaGrafo ConstruirGrafo(IEnumerable<Element> elementos)
        {
            var grafo = new BelravelRotaGrafo();

            foreach (Element elemento in elementos)
            {
                try
                {
                    List<XYZ> pontos = ObterPontosElemento(elemento);
                    if (pontos.Count == 0)
                    {
                        continue;
                    }

                    var chavesDoElemento = new List<string>();
                    foreach (XYZ ponto in pontos)
                    {
                        string chave = ObterOuCriarNo(grafo, ponto);
                        if (!chavesDoElemento.Contains(chave, StringComparer.OrdinalIgnoreCase))
                        {
                            chavesDoElemento.Add(chave);
                        }
                    }

                    if (chavesDoElemento.Count == 1)
                    {
                        GarantirAdjacencia(grafo, chavesDoElemento[0]);
                        continue;
                    }

                    double comprimentoM = ObterComprimentoElementoM(elemento);

                    for (int i = 0; i < chavesDoElemento.Count; i++)
                    {
                        for (int j = i + 1; j < chavesDoElemento.Count; j++)
                        {
                            // Without a length parameter or curve, the straight-line distance
                            // between the two nodes is used, converted from feet to meters.
                            double pesoM = comprimentoM;
                            if (pesoM <= 0.000001)
                            {
                                XYZ p1 = grafo.Pontos[chavesDoElemento[i]];
                                XYZ p2 = grafo.Pontos[chavesDoElemento[j]];
                                pesoM = UnitUtils.ConvertFromInternalUnits(p1.DistanceTo(p2), UnitTypeId.Meters);
                            }

                            // A 0.0001 m floor keeps every edge positive, so coincident nodes
                            // still get a distinct edge.
                            if (pesoM < 0.0001)
                            {
                                pesoM = 0.0001;
                            }

                            AdicionarAresta(grafo, chavesDoElemento[i], chavesDoElemento[j], pesoM);
                        }
                    }
                }
                catch
                {
                }
            }

            return grafo;
        }

        /// <summary>
        /// Collects the circuit's elements with nulls dropped. If reading the set throws, whatever
        /// was gathered so far is kept, and duplicates are removed by id value, keeping the first.
        /// </summary>
        private static List<Element> ObterElementosCircuito(ElectricalSystem circuito)
        {
            var lista = new List<Element>();
            try
            {
                ElementSet conjunto = circuito.Elements;
                if (conjunto != null)
                {
                    foreach (Element item in conjunto)
                    {
                        if (item != null)
                        {
                            lista.Add(item);
                        }
                    }
                }
            }
            catch
            {
            }

            // Deduplica (um elemento pode aparecer mais de uma vez).
            return lista
                .GroupBy(e => RevitCompatibility.ObterValorId(e.Id))
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Gathers points from MEPCurve connectors, or from FamilyInstance MEPModel connectors when
        /// there are none. LocationCurve endpoints and the LocationPoint are then added as well.
        /// The bounding box centre is used only when nothing else was found. Each step has its own
        /// try, so a failure in one step does not lose the points of the others.
        /// </summary>
        private static List<XYZ> ObterPontosElemento(Element elemento)
        {
            var pontos = new List<XYZ>();
            if (elemento == null)
            {
                return pontos;
            }

            try
            {
                // 1) Conectores MEP — pontos físicos de junção dos trechos BELRAVEL.
                ConnectorSet conectores = null;
                MEPCurve mepCurve = elemento as MEPCurve;
                if (mepCurve != null && mepCurve.ConnectorManager != null)
                {
                    conectores = mepCurve.ConnectorManager.Connectors;
                }

                FamilyInstance instancia = elemento as FamilyInstance;
                if (conectores == null && instancia != null && instancia.MEPModel != null && instancia.MEPModel.ConnectorManager != null)
                {
                    conectores = instancia.MEPModel.ConnectorManager.Connectors;
                }

                if (conectores != null)
                {
                    foreach (Connector conector in conectores)
                    {
                        if (conector != null && conector.Origin != null)
                        {
                            AdicionarPontoUnico(pontos, conector.Origin);
                        }
                    }
                }
            }
            catch
            {
            }

            // 2) LocationCurve — fallback para elementos sem conectores acessíveis.
            try
            {
                LocationCurve locationCurve = elemento.Location as LocationCurve;
                if (locationCurve != null && locationCurve.Curve != null)
                {
                    AdicionarPontoUnico(pontos, locationCurve.Curve.GetEndPoint(0));
                    AdicionarPontoUnico(pontos, locationCurve.Curve.GetEndPoint(1));
                }
            }
            catch
            {
            }

            // 3) LocationPoint (dispositivos pontuais).
            try
            {
                LocationPoint locationPoint = elemento.Location as LocationPoint;
                if (locationPoint != null && locationPoint.Point != null)
                {
                    AdicionarPontoUnico(pontos, locationPoint.Point);
                }
            }
            catch
            {
            }

            // 4) BoundingBox como último recurso — dá um ponto único aproximado.
            try
            {
                if (pontos.Count == 0)
                {
                    // get_BoundingBox(null) gives the model-space box; its centre is a single
                    // approximate point.
                    BoundingBoxXYZ bbox = elemento.get_BoundingBox(null);
                    if (bbox != null)
                    {
                        XYZ centro = (bbox.Min + bbox.Max) * 0.5;
                        AdicionarPontoUnico(pontos, centro);
                    }
                }
            }
            catch
            {
            }

            return pontos;
        }

        /// <summary>
        /// Linear scan; a point within 0.001 ft of an existing one is not added again. A null point
        /// is ignored.
        /// </summary>
        private static void AdicionarPontoUnico(IList<XYZ> pontos, XYZ ponto)
        {
            if (ponto == null)
            {
                return;
            }

            foreach (XYZ existente in pontos)
            {
                if (existente.DistanceTo(ponto) <= 0.001)
                {
                    return;
                }
            }

            pontos.Add(ponto);
        }

        /// <summary>
        /// Returns the first existing node within 0.25 ft in dictionary order, not necessarily the
        /// nearest. Otherwise it creates key "N" + (count+1), which stays unique because nodes are
        /// never removed.
        /// </summary>
        private static string ObterOuCriarNo(BelravelRotaGrafo grafo, XYZ ponto)
        {
            foreach (KeyValuePair<string, XYZ> par in grafo.Pontos)
            {
                if (par.Value.DistanceTo(ponto) <= ToleranciaMesclagemFt)
                {
                    return par.Key;
                }
            }

            string chave = "N" + (grafo.Pontos.Count + 1).ToString(CultureInfo.InvariantCulture);
            grafo.Pontos[chave] = ponto;
            GarantirAdjacencia(grafo, chave);
            return chave;
        }

        private static void GarantirAdjacencia(BelravelRotaGrafo grafo, string chave)
        {
            if (!grafo.Adjacencias.ContainsKey(chave))
            {
                grafo.Adjacencias[chave] = new List<BelravelRotaAresta>();
            }
        }

        private static void AdicionarAresta(BelravelRotaGrafo grafo, string a, string b, double pesoM)
        {
            GarantirAdjacencia(grafo, a);
            GarantirAdjacencia(grafo, b);

            grafo.Adjacencias[a].Add(new BelravelRotaAresta { Destino = b, PesoM = pesoM });
            grafo.Adjacencias[b].Add(new BelravelRotaAresta { Destino = a, PesoM = pesoM });
        }

        /// <summary>
        /// For each point, picks the nearest node within the tolerance; points with none add
        /// nothing. The returned keys are unique.
        /// </summary>
        private static List<string> EncontrarNosProximos(BelravelRotaGrafo grafo, IEnumerable<XYZ> pontos, double toleranciaFt)
        {
            var resultado = new List<string>();

            if (pontos == null)
            {
                return resultado;
            }

            foreach (XYZ ponto in pontos)
            {
                string melhor = null;
                double melhorDist = double.MaxValue;

                foreach (KeyValuePair<string, XYZ> no in grafo.Pontos)
                {
                    double d = no.Value.DistanceTo(ponto);
                    if (d <= toleranciaFt && d < melhorDist)
                    {
                        melhorDist = d;
                        melhor = no.Key;
                    }
                }

                if (!string.IsNullOrWhiteSpace(melhor) && !resultado.Contains(melhor, StringComparer.OrdinalIgnoreCase))
                {
                    resultado.Add(melhor);
                }
            }

            return resultado;
        }

        /// <summary>
        /// Simple Dijkstra that selects the closest unvisited node by a full scan on each pass,
        /// with no priority queue. Example: a source N1 with edges N1–N2 3 m, N2–N3 2 m and N1–N3 6
        /// m ends with N3 = 5. Unreachable nodes keep infinity.
        /// </summary>
        private static Dictionary<string, double> DijkstraMultiOrigem(BelravelRotaGrafo grafo, IEnumerable<string> origens)
        {
            // Distância inicial infinita para todos os nós; as origens (QDC) partem com 0.
            Dictionary<string, double> distancias = grafo.Pontos.Keys.ToDictionary(k => k, k => double.PositiveInfinity, StringComparer.OrdinalIgnoreCase);
            var visitados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string origem in origens)
            {
                // Unknown source keys are ignored rather than added.
                if (distancias.ContainsKey(origem))
                {
                    distancias[origem] = 0.0;
                }
            }

            while (visitados.Count < distancias.Count)
            {
                string atual = null;
                double menorDist = double.PositiveInfinity;

                foreach (KeyValuePair<string, double> par in distancias)
                {
                    if (visitados.Contains(par.Key))
                    {
                        continue;
                    }

                    if (par.Value < menorDist)
                    {
                        menorDist = par.Value;
                        atual = par.Key;
                    }
                }

                // Only unreachable nodes remain, so the loop stops early.
                if (atual == null || double.IsInfinity(menorDist))
                {
                    break;
                }

                visitados.Add(atual);

                List<BelravelRotaAresta> vizinhos;
                if (!grafo.Adjacencias.TryGetValue(atual, out vizinhos))
                {
                    continue;
                }

                foreach (BelravelRotaAresta aresta in vizinhos)
                {
                    double novaDistancia = menorDist + aresta.PesoM;
                    // Destino is always a key of distancias, because edges are only created
                    // between keys of Pontos.
                    if (novaDistancia < distancias[aresta.Destino])
                    {
                        distancias[aresta.Destino] = novaDistancia;
                    }
                }
            }

            return distancias;
        }

        /// <summary>
        /// Reads CURVE_ELEM_LENGTH, then the location curve length, both converted from feet to
        /// meters. A result of 0 makes ConstruirGrafo fall back to the straight-line distance.
        /// </summary>
        private static double ObterComprimentoElementoM(Element elemento)
        {
            if (elemento == null)
            {
                return 0.0;
            }

            try
            {
                Parameter parametro = elemento.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                if (parametro != null && parametro.StorageType == StorageType.Double && parametro.HasValue)
                {
                    return UnitUtils.ConvertFromInternalUnits(parametro.AsDouble(), UnitTypeId.Meters);
                }
            }
            catch
            {
            }

            try
            {
                LocationCurve locationCurve = elemento.Location as LocationCurve;
                if (locationCurve != null && locationCurve.Curve != null)
                {
                    return UnitUtils.ConvertFromInternalUnits(locationCurve.Curve.Length, UnitTypeId.Meters);
                }
            }
            catch
            {
            }

            return 0.0;
        }

        private static ElementId CriarElementId(long valor)
        {
            return RevitCompatibility.CriarElementId(valor);
        }
    }
}
