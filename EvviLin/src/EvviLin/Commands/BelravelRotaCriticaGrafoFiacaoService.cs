/*
 * Computes critical route lengths and electrical moments for one electrical circuit over a wiring
 * graph passed in as a GraphBuildResult. Each public entry point finds the panel's origin nodes,
 * keeps the graph terminals whose normalized circuit number and panel match the circuit, and runs
 * shortest-path searches whose edge weights are real element lengths in meters. Calcular takes the
 * farthest terminal reached by a single multi-source search. CalcularTugTuePorRamos and
 * CalcularIluminacaoSimples build explicit paths instead, split the circuit current by apparent
 * power, add those currents per shared edge and keep the path with the largest
 * current-times-length sum. Nothing is stored between calls, and the Diagnostico text reports the
 * stage where a calculation stopped.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace EvviLin.Commands
{
    /// <summary>
    /// Static helpers with no fields; every method works only on the document, circuit and graph
    /// passed to it.
    /// </summary>
    internal static class BelravelRotaCriticaGrafoFiacaoService
    {
        /// <summary>
        /// Returns the longest of the shortest panel-to-terminal distances, in meters, for the
        /// circuit's terminals. For example, if two terminals are reached at 12.5 m and 30.2 m,
        /// ComprimentoM is 30.2 and TerminaisAlcancados is 2.
        /// </summary>
        public static BelravelRotaCriticaResultado Calcular(
            Document doc,
            ElectricalSystem circuito,
            GraphBuildResult graph)
        {
            // This failure value is what every early return hands back; later stages only replace
            // Diagnostico before returning it, so Encontrada stays false on every exit except the
            // last one.
            var resultado = new BelravelRotaCriticaResultado
            {
                Encontrada = false,
                ComprimentoM = 0.0,
                TerminaisAlcancados = 0,
                Diagnostico = "Grafo compartilhado indisponível"
            };

            // A null argument keeps the initial diagnostic, which names the graph as unavailable
            // even when the document or circuit is the null one.
            if (doc == null || circuito == null || graph == null)
                return resultado;

            FamilyInstance painelEquip = null;
            // Any exception from reading BaseEquipment is treated the same as a circuit with no
            // panel.
            try { painelEquip = circuito.BaseEquipment; } catch { }

            if (painelEquip == null)
            {
                resultado.Diagnostico = "Circuito sem equipamento-base/painel";
                return resultado;
            }

            // The panel's node list comes from PanelNodes first; when that entry is missing, null
            // or empty, ElementNodes is tried. On a miss, the second TryGetValue sets origens to
            // null, and the check below catches that.
            var painelId = RevitCompatibility.ObterValorId(painelEquip.Id);
            if (!graph.PanelNodes.TryGetValue(painelId, out var origens) || origens == null || origens.Count == 0)
                graph.ElementNodes.TryGetValue(painelId, out origens);

            if (origens == null || origens.Count == 0)
            {
                resultado.Diagnostico = "Painel não anexado ao grafo da Fiação Automática";
                return resultado;
            }

            // The circuit number and each terminal's BaseCircuit go through the same
            // NormalizarCircuito routine, so terminals match on the normalized form. A getter that
            // throws produces an empty string.
            var circuitoNumero = BelravelFiacaoDataService.NormalizarCircuito(
                ObterTextoSeguro(() => circuito.CircuitNumber));

            // Para a rota crítica TUE/TUG, usamos os terminais reais do circuito.
            var terminais = graph.Terminals
                .Where(t => t != null)
                .Where(t => string.Equals(
                    BelravelFiacaoDataService.NormalizarCircuito(t.BaseCircuit),
                    circuitoNumero,
                    StringComparison.OrdinalIgnoreCase))
                .Where(t => t.PanelElementId <= 0 || t.PanelElementId == painelId)
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .GroupBy(t => t.TerminalId)
                .Select(g => g.First())
                .ToList();

            // Terminals were kept above when PanelElementId is zero or negative (no panel
            // recorded) or equals this panel, and only the first entry per TerminalId survives. An
            // empty list here triggers the fallback built from the circuit's own elements.
            if (terminais.Count == 0)
            {
                // Fallback: inclui todos os elementos do circuito anexados ao grafo
                // quando a lista Terminals não traz nenhum terminal do circuito.
                try
                {
                    // The whole loop sits inside one try, so an exception while enumerating keeps
                    // the terminals already added and silently drops the rest.
                    foreach (Element element in circuito.Elements)
                    {
                        if (element == null)
                            continue;

                        // Only elements that already have nodes in ElementNodes become synthetic
                        // terminals. Their node list is copied into a new List, so the terminal
                        // does not share the graph's list instance.
                        var elementId = RevitCompatibility.ObterValorId(element.Id);
                        if (graph.ElementNodes.TryGetValue(elementId, out var nosElemento) &&
                            nosElemento != null &&
                            nosElemento.Count > 0)
                        {
                            terminais.Add(new TerminalAttachment
                            {
                                TerminalId = elementId,
                                BaseCircuit = circuitoNumero,
                                PanelElementId = painelId,
                                NodeKeys = new List<string>(nosElemento),
                                DeviceName = element.Name ?? string.Empty
                            });
                        }
                    }
                }
                catch { }

                // Keeps the first entry per TerminalId in case circuit.Elements yields the same
                // element more than once.
                terminais = terminais
                    .GroupBy(t => t.TerminalId)
                    .Select(g => g.First())
                    .ToList();
            }

            if (terminais.Count == 0)
            {
                resultado.Diagnostico = "Nenhum terminal do circuito foi encontrado no grafo compartilhado";
                return resultado;
            }

            // One search from all panel nodes together gives each graph node its distance to the
            // nearest panel node; nodes it cannot reach keep positive infinity.
            var distancias = DijkstraComPesosReais(doc, graph, origens);

            double maxDist = 0.0;
            int alcancados = 0;

            foreach (var terminal in terminais)
            {
                // A terminal counts at the distance of its nearest reached node. For example,
                // nodes at 8.0 m and 9.5 m give 8.0 m.
                var menor = double.PositiveInfinity;

                foreach (var noDestino in terminal.NodeKeys)
                {
                    if (distancias.TryGetValue(noDestino, out var dist) && dist < menor)
                        menor = dist;
                }

                // Terminals with no reached node are skipped and are not counted in
                // TerminaisAlcancados.
                if (double.IsInfinity(menor))
                    continue;

                alcancados++;

                if (menor > maxDist)
                    maxDist = menor;
            }

            resultado.TerminaisAlcancados = alcancados;

            if (alcancados == 0)
            {
                resultado.Diagnostico = "Nenhum terminal foi alcançado no grafo original da Fiação";
                return resultado;
            }

            // Every edge weighs at least 0.0001 during the search, so a distance near zero means
            // every reached terminal sits on a panel node. That case is reported as a null length
            // instead of a route.
            if (maxDist <= 0.0001)
            {
                resultado.Diagnostico = "O caminho encontrado possui comprimento nulo ou inválido";
                return resultado;
            }

            resultado.Encontrada = true;
            resultado.ComprimentoM = maxDist;
            // The count is formatted with the current culture because this text is shown to the
            // user.
            resultado.Diagnostico =
                $"Maior caminho no grafo original até {alcancados.ToString(CultureInfo.CurrentCulture)} terminal(is)";

            return resultado;
        }

        /// <summary>
        /// For single-phase receptacle circuits, splits correnteTotalA among the power points in
        /// proportion to apparent power, adds each point's share onto every edge of its own panel
        /// path, and reports the path with the largest sum of edge current times edge length. That
        /// maximum is doubled before it is returned in MomentoEletricoAm.
        /// </summary>
        public static BelravelTugTueRamosResultado CalcularTugTuePorRamos(
            Document doc,
            ElectricalSystem circuito,
            GraphBuildResult graph,
            double correnteTotalA,
            int polos)
        {
            var resultado = new BelravelTugTueRamosResultado
            {
                Encontrado = false,
                Diagnostico = "TUG/TUE por ramos não calculado"
            };

            // A total current at or below 0.0001 A returns the default "not calculated" result,
            // because the shares below would all be zero.
            if (doc == null || circuito == null || graph == null || correnteTotalA <= 0.0001)
                return resultado;

            // Quedas por ramos somente se aplicam a circuitos monofásicos.
            // Trifásicos permanecem no cálculo convencional do circuito.
            if (polos >= 3)
            {
                resultado.Diagnostico = "Circuito trifásico permanece no cálculo convencional";
                return resultado;
            }

            FamilyInstance painelEquip = null;
            try { painelEquip = circuito.BaseEquipment; } catch { }

            // This early return and the one below keep the initial diagnostic instead of naming
            // the failing stage.
            if (painelEquip == null)
                return resultado;

            var painelId = RevitCompatibility.ObterValorId(painelEquip.Id);
            if (!graph.PanelNodes.TryGetValue(painelId, out var origens) || origens == null || origens.Count == 0)
                graph.ElementNodes.TryGetValue(painelId, out origens);

            if (origens == null || origens.Count == 0)
                return resultado;

            var circuitoNumero = BelravelFiacaoDataService.NormalizarCircuito(
                ObterTextoSeguro(() => circuito.CircuitNumber));

            // The filter matches the one in Calcular and also drops control devices and lighting
            // terminals, so only power points remain.
            var pontosPotencia = graph.Terminals
                .Where(t => t != null)
                .Where(t => string.Equals(
                    BelravelFiacaoDataService.NormalizarCircuito(t.BaseCircuit),
                    circuitoNumero,
                    StringComparison.OrdinalIgnoreCase))
                .Where(t => t.PanelElementId <= 0 || t.PanelElementId == painelId)
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .Where(t => !t.IsControlDevice && !t.IsLighting)
                .GroupBy(t => t.TerminalId)
                .Select(g => g.First())
                .ToList();

            if (pontosPotencia.Count == 0)
            {
                resultado.Diagnostico = "Nenhum ponto TUG/TUE encontrado no grafo";
                return resultado;
            }

            // These three maps are keyed by TerminalId. A point enters them only if a panel path
            // to it exists.
            var caminhos = new Dictionary<long, CaminhoGrafo>();
            var potenciaPorPonto = new Dictionary<long, double>();
            double potenciaTotal = 0.0;

            foreach (var ponto in pontosPotencia)
            {
                // Each point gets its own full shortest-path search from the panel nodes, so the
                // cost grows with the number of points.
                var caminho = EncontrarMenorCaminho(doc, graph, origens, ponto.NodeKeys);
                if (!caminho.Encontrado)
                    continue;

                caminhos[ponto.TerminalId] = caminho;
                var potenciaVA = ObterPotenciaAparenteElementoVA(doc, ponto.TerminalId);
                // A missing or zero apparent power counts as 1 VA, so such points still take a
                // small share. For example, points of 1000 VA and 0 VA weigh 1000 and 1, out of a
                // total of 1001.
                var potenciaUsar = potenciaVA > 0.0001 ? potenciaVA : 1.0;

                potenciaPorPonto[ponto.TerminalId] = potenciaUsar;
                potenciaTotal += potenciaUsar;
            }

            if (caminhos.Count == 0 || potenciaTotal <= 0.0001)
            {
                resultado.Diagnostico = "Nenhum caminho TUG/TUE foi alcançado";
                return resultado;
            }

            var correntePorPonto = new Dictionary<long, double>();

            foreach (var id in caminhos.Keys)
            {
                var potencia = potenciaPorPonto.ContainsKey(id) ? potenciaPorPonto[id] : 1.0;
                // Proportional split. For example, with 10 A and points of 1000 VA and 500 VA, the
                // shares are 6.667 A and 3.333 A.
                correntePorPonto[id] = correnteTotalA * potencia / potenciaTotal;
            }

            // Edges are identified by PassoGrafo.Chave, which ignores direction. A trunk edge
            // shared by several paths therefore ends up carrying the sum of their currents.
            var correntePorAresta = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in caminhos)
            {
                var corrente = correntePorPonto.ContainsKey(kv.Key) ? correntePorPonto[kv.Key] : 0.0;
                AcumularCorrente(correntePorAresta, kv.Value, corrente);
            }

            double momentoMax = 0.0;
            long pontoCriticoId = 0;
            double rotaCritica = 0.0;

            foreach (var kv in caminhos)
            {
                // A path's moment uses the accumulated current on each of its edges, not only the
                // point's own share. For example, a 5 m trunk at 10 A plus a 3 m branch at 3.333 A
                // gives 50 + 10 = 60 A·m.
                var momento = CalcularMomentoNoCaminho(kv.Value, correntePorAresta);

                // The comparison is strict, so when two points tie, the first one in dictionary
                // enumeration order stays critical.
                if (momento > momentoMax)
                {
                    momentoMax = momento;
                    pontoCriticoId = kv.Key;
                    rotaCritica = kv.Value.ComprimentoM;
                }
            }

            // A point ID of zero or less also counts as invalid here, together with a moment too
            // small to use.
            if (momentoMax <= 0.0001 || pontoCriticoId <= 0)
            {
                resultado.Diagnostico = "Momento elétrico TUG/TUE inválido";
                return resultado;
            }

            resultado.Encontrado = true;
            // The largest path moment is multiplied by two before it is stored.
            resultado.MomentoEletricoAm = momentoMax * 2.0; // monofásico apenas
            resultado.RotaCriticaM = rotaCritica;
            resultado.PontoCriticoId = pontoCriticoId;
            resultado.PontosAnalisados = caminhos.Count;
            resultado.Diagnostico =
                $"Queda por ramos em {caminhos.Count.ToString(CultureInfo.CurrentCulture)} ponto(s)";

            return resultado;
        }

        /// <summary>
        /// Writes one path as a semicolon-separated block: a header naming the segment, a column
        /// header, one row per step with a running total, a TOTAL row and a blank line. Numbers use
        /// comma decimals through NumeroCsv.
        /// </summary>
        private static void AdicionarCaminhoCsv(StringBuilder csv, string trecho, CaminhoGrafo caminho)
        {
            csv.AppendLine("CAMINHO;" + Csv(trecho));
            csv.AppendLine("Ordem;Elemento ID;No inicial;No final;Comprimento do passo (m);Acumulado (m)");

            // A missing, failed or empty path still writes a single zero row, so every block has
            // the same shape.
            if (caminho == null || !caminho.Encontrado || caminho.Passos == null || caminho.Passos.Count == 0)
            {
                csv.AppendLine("0;;;;0,0000;0,0000");
                csv.AppendLine();
                return;
            }

            // The accumulated value is the running sum of step lengths, so the last row and the
            // TOTAL row both equal the path length.
            double acumulado = 0.0;
            int ordem = 0;
            foreach (var passo in caminho.Passos)
            {
                ordem++;
                acumulado += passo.ComprimentoM;
                csv.Append(ordem.ToString(CultureInfo.InvariantCulture)); csv.Append(';');
                csv.Append(passo.ElementoId.ToString(CultureInfo.InvariantCulture)); csv.Append(';');
                csv.Append(Csv(passo.NoA)); csv.Append(';');
                csv.Append(Csv(passo.NoB)); csv.Append(';');
                csv.Append(NumeroCsv(passo.ComprimentoM)); csv.Append(';');
                csv.AppendLine(NumeroCsv(acumulado));
            }
            csv.AppendLine("TOTAL;;;;;" + NumeroCsv(acumulado));
            csv.AppendLine();
        }

        /// <summary>
        /// The pt-BR culture writes a comma as the decimal separator, and the format has four
        /// decimals and no grouping. For example, 1234.5 becomes "1234,5000".
        /// </summary>
        private static string NumeroCsv(double valor)
        {
            return valor.ToString("0.0000", new CultureInfo("pt-BR"));
        }

        /// <summary>
        /// Fields containing a semicolon, a quote or a line break are wrapped in quotes with inner
        /// quotes doubled. For example, a"b becomes "a""b"; other text is returned unchanged.
        /// </summary>
        private static string Csv(string valor)
        {
            var texto = valor ?? string.Empty;
            if (texto.Contains(";") || texto.Contains("\"") || texto.Contains("\r") || texto.Contains("\n"))
                return "\"" + texto.Replace("\"", "\"\"") + "\"";
            return texto;
        }

        /// <summary>
        /// Replaces every character the platform rejects in file names, plus comma, semicolon and
        /// space, with an underscore.
        /// </summary>
        private static string SanitizarNomeArquivo(string valor)
        {
            var texto = valor ?? string.Empty;
            foreach (var c in Path.GetInvalidFileNameChars())
                texto = texto.Replace(c, '_');
            texto = texto.Replace(',', '_').Replace(';', '_').Replace(' ', '_');
            // The fallback name is returned only when nothing non-blank remains, for example for
            // null or empty input.
            return string.IsNullOrWhiteSpace(texto) ? "SEM_VALOR" : texto;
        }

        /// <summary>
        /// Builds the one-line topology text: the number of branch nodes in the union of
        /// panel-to-command and panel-to-luminaire paths, followed by the command and luminaire
        /// counts supplied by the caller.
        /// </summary>
        private static string MontarResumoTopologiaCircuito(
            GraphBuildResult graph,
            IEnumerable<string> nosPainel,
            ISet<long> elementosComFaseDoCircuito,
            IEnumerable<CaminhoGrafo> caminhosPainelComando,
            IEnumerable<CaminhoGrafo> caminhosPainelLuminaria,
            int comandosValidos,
            int luminariasAnalisadas)
        {
            // Panel nodes are excluded from the branch count, because many paths leave from them
            // without forming a branch.
            var nosPainelSet = new HashSet<string>(
                (nosPainel ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)),
                StringComparer.OrdinalIgnoreCase);

            // The first step seen for each direction-independent key is kept, so an edge shared by
            // several paths enters the circuit subgraph once.
            var passosCircuito = new Dictionary<string, PassoGrafo>(StringComparer.OrdinalIgnoreCase);

            foreach (var caminho in (caminhosPainelComando ?? Enumerable.Empty<CaminhoGrafo>())
                .Concat(caminhosPainelLuminaria ?? Enumerable.Empty<CaminhoGrafo>()))
            {
                if (caminho == null || !caminho.Encontrado)
                    continue;

                foreach (var passo in caminho.Passos)
                {
                    if (passo == null)
                        continue;

                    if (!passosCircuito.ContainsKey(passo.Chave))
                        passosCircuito[passo.Chave] = passo;
                }
            }

            // This is an undirected neighbor map built from the unique steps. A node's degree is
            // its number of distinct neighbor nodes, so two edges joining the same pair of nodes
            // count once.
            var grafoCircuito = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var passo in passosCircuito.Values)
            {
                var noA = passo.NoA ?? string.Empty;
                var noB = passo.NoB ?? string.Empty;

                if (!grafoCircuito.TryGetValue(noA, out var setA))
                {
                    setA = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    grafoCircuito[noA] = setA;
                }
                setA.Add(noB);

                if (!grafoCircuito.TryGetValue(noB, out var setB))
                {
                    setB = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    grafoCircuito[noB] = setB;
                }
                setB.Add(noA);
            }

            var arestasSaidaPorNo = new Dictionary<string, HashSet<long>>(StringComparer.OrdinalIgnoreCase);
            var grausSaidaPorNo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var passoSaidaPorNo = new Dictionary<string, PassoGrafo>(StringComparer.OrdinalIgnoreCase);

            foreach (var caminho in caminhosPainelComando ?? Enumerable.Empty<CaminhoGrafo>())
            {
                if (caminho == null || !caminho.Encontrado || caminho.Passos == null || caminho.Passos.Count == 0)
                    continue;

                var passo0 = caminho.Passos[0];
                var chave = string.IsNullOrWhiteSpace(caminho.NoOrigem) ? (passo0.NoA ?? string.Empty) : caminho.NoOrigem;
                if (string.IsNullOrWhiteSpace(chave))
                    continue;

                if (!arestasSaidaPorNo.TryGetValue(chave, out var arestas))
                {
                    arestas = new HashSet<long>();
                    arestasSaidaPorNo[chave] = arestas;
                }

                if (passo0.ElementoId > 0)
                    arestas.Add(passo0.ElementoId);

                grausSaidaPorNo.TryGetValue(chave, out var grauAtual);
                grausSaidaPorNo[chave] = grauAtual + 1;

                if (!passoSaidaPorNo.ContainsKey(chave))
                    passoSaidaPorNo[chave] = passo0;
            }

            var derivacoesCircuito = new HashSet<long>();
            foreach (var kv in arestasSaidaPorNo)
            {
                var noSaida = kv.Key;
                foreach (var idAresta in kv.Value)
                    derivacoesCircuito.Add(idAresta);

                if (!passoSaidaPorNo.TryGetValue(noSaida, out var primeiroPasso) || primeiroPasso == null)
                    continue;

                if (graph == null || graph.Adjacency == null)
                    continue;

                var grau = grausSaidaPorNo.TryGetValue(noSaida, out var grauEncontrado) ? grauEncontrado : 0;
                var grauMax = grausSaidaPorNo.Count > 0 ? grausSaidaPorNo.Values.Max() : 0;

                if (comandosValidos > 1 && (arestasSaidaPorNo.Count == 1 || grau == grauMax))
                {
                    if (graph.Adjacency.TryGetValue(primeiroPasso.NoA ?? noSaida, out var adjJust) && adjJust != null)
                    {
                        foreach (var aresta in adjJust)
                        {
                            if (aresta == null || aresta.OwnerElementId <= 0)
                                continue;

                            if (string.Equals(aresta.ToNode ?? string.Empty, primeiroPasso.NoB ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                                derivacoesCircuito.Add(aresta.OwnerElementId);
                        }
                    }
                }
            }

            // A branch is any non-panel node with three or more distinct neighbors. For example, a
            // node joined to a trunk and to two separate branches counts as one.
            var bifurcacoesCircuito = grafoCircuito.Count(kv =>
                !nosPainelSet.Contains(kv.Key) && kv.Value.Count >= 3);

            return
                $"Bifurcações {bifurcacoesCircuito.ToString(CultureInfo.CurrentCulture)} | " +
                $"Comandos {comandosValidos.ToString(CultureInfo.CurrentCulture)} | " +
                $"Luminárias {luminariasAnalisadas.ToString(CultureInfo.CurrentCulture)}";
        }

        /// <summary>
        /// Reads one built-in double parameter of the element, chosen by a fixed numeric id, and
        /// converts it from internal units to volt-amperes. It returns 0.0 for a bad id, a missing
        /// element, a missing or non-double parameter, a non-positive value or any exception.
        /// </summary>
        private static double ObterPotenciaAparenteElementoVA(Document doc, long elementoId)
        {
            if (doc == null || elementoId <= 0)
                return 0.0;

            try
            {
                var element = doc.GetElement(RevitCompatibility.CriarElementId(elementoId));
                if (element == null)
                    return 0.0;

                var builtIn = unchecked((BuiltInParameter)(-1140004));
                var param = element.get_Parameter(builtIn);
                if (param == null || param.StorageType != StorageType.Double)
                    return 0.0;

                var valorInterno = param.AsDouble();
                if (valorInterno <= 0.0)
                    return 0.0;

                try
                {
                    return UnitUtils.ConvertFromInternalUnits(valorInterno, UnitTypeId.VoltAmperes);
                }
                catch
                {
                    // If unit conversion throws, the raw internal value is returned unconverted
                    // instead of 0.0.
                    return valorInterno;
                }
            }
            catch
            {
                return 0.0;
            }
        }


        /// <summary>
        /// For lighting circuits, pairs each switch group with the luminaires that share its
        /// command suffix. For each luminaire it builds three legs: panel to switch, switch to
        /// luminaire (through the return parallel and any intermediates) and luminaire back to
        /// panel. Currents come from each luminaire's apparent power and are added per edge, in a
        /// separate map for each leg kind. The luminaire with the largest three-leg moment is
        /// reported, with a per-command breakdown and a topology summary.
        /// </summary>
        public static BelravelIluminacaoSimplesResultado CalcularIluminacaoSimples(
            Document doc,
            ElectricalSystem circuito,
            GraphBuildResult graph,
            double correnteTotalA)
        {
            var resultado = new BelravelIluminacaoSimplesResultado
            {
                Encontrada = false,
                ComprimentoM = 0.0,
                MomentoEletricoAm = 0.0,
                Diagnostico = "Aguardando laço de iluminação"
            };

            if (doc == null || circuito == null || graph == null)
                return resultado;

            FamilyInstance painelEquip = null;
            try { painelEquip = circuito.BaseEquipment; } catch { }
            if (painelEquip == null)
                return resultado;

            var painelId = RevitCompatibility.ObterValorId(painelEquip.Id);
            if (!graph.PanelNodes.TryGetValue(painelId, out var origens) || origens == null || origens.Count == 0)
                graph.ElementNodes.TryGetValue(painelId, out origens);
            if (origens == null || origens.Count == 0)
                return resultado;

            var circuitoNumero = BelravelFiacaoDataService.NormalizarCircuito(
                ObterTextoSeguro(() => circuito.CircuitNumber));

            // Para a rota crítica de iluminação, usa os terminais reais do circuito.
            var terminaisCatalogo = graph.Terminals
                .Where(t => t != null)
                .Where(t => string.Equals(
                    BelravelFiacaoDataService.NormalizarCircuito(t.BaseCircuit),
                    circuitoNumero,
                    StringComparison.OrdinalIgnoreCase))
                .Where(t => t.PanelElementId <= 0 || t.PanelElementId == painelId)
                .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                .GroupBy(t => t.TerminalId)
                .Select(g => g.First())
                .ToList();

            // A terminal flagged as both a control device and lighting is treated only as a
            // command, because luminaires exclude control devices.
            var comandos = terminaisCatalogo.Where(t => t.IsControlDevice).ToList();
            var lamps = terminaisCatalogo.Where(t => t.IsLighting && !t.IsControlDevice).ToList();
            if (comandos.Count == 0 || lamps.Count == 0)
            {
                resultado.Diagnostico = "Comando ou luminária não encontrado";
                return resultado;
            }

            var potenciaPorLuminaria = new Dictionary<long, double>();
            double potenciaTotalLuminarias = 0.0;

            foreach (var lamp in lamps)
            {
                var potencia = ObterPotenciaAparenteElementoVA(doc, lamp.TerminalId);
                // As in the receptacle case, a luminaire without apparent power data counts as 1
                // VA.
                var potenciaUsar = potencia > 0.0001 ? potencia : 1.0;
                potenciaPorLuminaria[lamp.TerminalId] = potenciaUsar;
                potenciaTotalLuminarias += potenciaUsar;
            }

            // Distribuição individual por potência aparente: cada luminária recebe somente sua porção
            // da corrente total do circuito.
            var correntePorLuminaria = new Dictionary<long, double>();
            foreach (var lamp in lamps)
            {
                var potencia = potenciaPorLuminaria[lamp.TerminalId];
                // For example, 2 A shared by luminaires of 100 VA and 60 VA gives 1.25 A and 0.75
                // A. A zero total current gives every luminaire 0 A, so every moment is zero and
                // the result is rejected later.
                correntePorLuminaria[lamp.TerminalId] = correnteTotalA > 0.0001 && potenciaTotalLuminarias > 0.0001
                    ? correnteTotalA * potencia / potenciaTotalLuminarias
                    : 0.0;
            }

            // Each leg kind keeps its own edge sums. An edge used by both a panel-to-switch leg
            // and a panel-to-luminaire leg carries a separate current in each map and adds to each
            // leg's moment separately.
            var correntePainelComandoPorAresta = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var correnteComandoLuminariaPorAresta = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var correntePainelLuminariaPorAresta = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var caminhosPainelLuminaria = new Dictionary<long, CaminhoGrafo>();
            var caminhosComandoLuminaria = new Dictionary<long, CaminhoGrafo>();
            var caminhosPainelComando = new Dictionary<string, CaminhoGrafo>(StringComparer.OrdinalIgnoreCase);

            // These maps are keyed by normalized command ID, and entries are written only for
            // groups that pass every path check below.
            var interruptorPorComando = new Dictionary<string, TerminalAttachment>(StringComparer.OrdinalIgnoreCase);
            var interruptorRetornoPorComando = new Dictionary<string, TerminalAttachment>(StringComparer.OrdinalIgnoreCase);
            var intermediariosPorComando = new Dictionary<string, List<TerminalAttachment>>(StringComparer.OrdinalIgnoreCase);

            // Control devices are grouped by trimmed, upper-cased suffix. Groups with a blank
            // suffix are ignored, so their luminaires never find a command.
            foreach (var grupo in comandos.GroupBy(c => NormalizarIdComando(c.CommandSuffix), StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrWhiteSpace(g.Key)))
            {
                var arestasComando = grupo.ToList();
                var idComando = grupo.Key;

                // Paralelo é identificado por ParallelControl.
                var paralelos = arestasComando.Where(c => c.IsParallelControl).ToList();
                var simples = arestasComando.Where(c => !c.IsParallelControl).ToList();

                // Quando o grupo possui 2 paralelos e também outros terminais, estes são
                // intermediários no percurso entre os paralelos, e a rota precisa atravessar todos eles.
                bool interruptorSimples = (arestasComando.Count == 1 && paralelos.Count == 0);
                bool interruptorParaleloClaro = (arestasComando.Count == 2 && paralelos.Count == 2);
                bool interruptorParaleloComIntermediario =
                    (arestasComando.Count >= 3 && paralelos.Count == 2 && simples.Count >= 1);

                // Only three shapes are accepted: one non-parallel switch, exactly two parallels,
                // or two parallels plus at least one other switch. For example, a group of two
                // with only one flagged as parallel is skipped.
                if (!(interruptorSimples || interruptorParaleloClaro || interruptorParaleloComIntermediario))
                    continue;

                var lampsDoComando = lamps
                    .Where(l => string.Equals(NormalizarIdComando(l.CommandSuffix), idComando, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // A command with no luminaires of the same suffix adds nothing, so it does not
                // appear in the results.
                if (lampsDoComando.Count == 0)
                    continue;

                TerminalAttachment comandoEntrada;
                TerminalAttachment comandoSaida = null;
                CaminhoGrafo caminhoPainelParaComando;
                CaminhoGrafo caminhoEntradaParaSaida = null;

                if (interruptorSimples)
                {
                    comandoEntrada = arestasComando[0];
                    caminhoPainelParaComando = EncontrarMenorCaminho(doc, graph, origens, comandoEntrada.NodeKeys);
                }
                else
                {
                    var paraleloEntradaCandidato = paralelos[0];
                    var paraleloSaidaCandidato = paralelos[1];
                    var caminhoE = EncontrarMenorCaminho(doc, graph, origens, paraleloEntradaCandidato.NodeKeys);
                    var caminhoS = EncontrarMenorCaminho(doc, graph, origens, paraleloSaidaCandidato.NodeKeys);
                    if (!caminhoE.Encontrado || !caminhoS.Encontrado)
                        continue;

                    // The parallel with the shorter panel path becomes the entry, and on a tie the
                    // first listed one wins. For example, 7.2 m against 9.8 m makes the 7.2 m
                    // switch the entry.
                    if (caminhoE.ComprimentoM <= caminhoS.ComprimentoM)
                    {
                        comandoEntrada = paraleloEntradaCandidato;
                        comandoSaida = paraleloSaidaCandidato;
                        caminhoPainelParaComando = caminhoE;
                    }
                    else
                    {
                        comandoEntrada = paraleloSaidaCandidato;
                        comandoSaida = paraleloEntradaCandidato;
                        caminhoPainelParaComando = caminhoS;
                    }

                    // Quando o paralelo inclui interruptores intermediários no mesmo sufixo,
                    // a rota entre os paralelos passa obrigatoriamente por todos eles.
                    if (interruptorParaleloComIntermediario)
                    {
                        // The chain runs from the entry parallel through every intermediate to the
                        // exit parallel, with the order chosen by
                        // EncontrarCaminhoObrigatorioPorIntermediarios.
                        caminhoEntradaParaSaida = EncontrarCaminhoObrigatorioPorIntermediarios(
                            doc,
                            graph,
                            comandoEntrada,
                            comandoSaida,
                            simples);
                    }
                    else
                    {
                        // With exactly two parallels, the link is simply the shortest path between
                        // their node sets.
                        caminhoEntradaParaSaida = EncontrarMenorCaminho(doc, graph, comandoEntrada.NodeKeys, comandoSaida.NodeKeys);
                    }

                    if (!caminhoEntradaParaSaida.Encontrado)
                        continue;
                }

                // In the simple-switch case, this is the only check on the panel path. The
                // parallel branch already required both panel paths to exist.
                if (!caminhoPainelParaComando.Encontrado)
                    continue;

                interruptorPorComando[idComando] = comandoEntrada;
                caminhosPainelComando[idComando] = caminhoPainelParaComando;

                if (comandoSaida != null)
                    interruptorRetornoPorComando[idComando] = comandoSaida;

                // Intermediates are stored sorted by TerminalId, so the IDs joined in the
                // diagnostic appear in a stable order.
                if (interruptorParaleloComIntermediario)
                    intermediariosPorComando[idComando] = simples.OrderBy(x => x.TerminalId).ToList();

                // O trecho QD -> comando conduz a soma das correntes das luminárias do comando.
                var correnteComando = lampsDoComando.Sum(l =>
                    correntePorLuminaria.ContainsKey(l.TerminalId) ? correntePorLuminaria[l.TerminalId] : 0.0);
                // The panel-to-switch leg carries the sum of the currents of every luminaire on
                // this command, because all of them are fed through it.
                AcumularCorrente(correntePainelComandoPorAresta, caminhoPainelParaComando, correnteComando);

                foreach (var lamp in lampsDoComando)
                {
                    CaminhoGrafo caminhoComandoParaLamp;

                    if (interruptorSimples)
                    {
                        // With a simple switch, the switch-to-luminaire leg is a direct shortest
                        // path from the switch's nodes.
                        caminhoComandoParaLamp = EncontrarMenorCaminho(doc, graph, comandoEntrada.NodeKeys, lamp.NodeKeys);
                    }
                    else
                    {
                        var caminhoSaidaParaLamp = EncontrarMenorCaminho(doc, graph, comandoSaida.NodeKeys, lamp.NodeKeys);

                        if (!caminhoSaidaParaLamp.Encontrado)
                            continue;

                        // With parallels, the leg is the entry-to-exit chain followed by exit to
                        // luminaire, so its length and steps cover the whole switched route.
                        caminhoComandoParaLamp = CombinarCaminhos(caminhoEntradaParaSaida, caminhoSaidaParaLamp);
                    }

                    // The luminaire-to-panel leg is computed as a separate shortest path from the
                    // panel nodes, independent of the switch legs.
                    var caminhoPainelParaLamp = EncontrarMenorCaminho(doc, graph, origens, lamp.NodeKeys);

                    // If either leg is missing, the luminaire is dropped and none of its current
                    // is added to the switch-to-luminaire or luminaire-to-panel maps.
                    if (!caminhoComandoParaLamp.Encontrado || !caminhoPainelParaLamp.Encontrado)
                        continue;

                    caminhosComandoLuminaria[lamp.TerminalId] = caminhoComandoParaLamp;
                    caminhosPainelLuminaria[lamp.TerminalId] = caminhoPainelParaLamp;

                    var correnteLamp = correntePorLuminaria.ContainsKey(lamp.TerminalId)
                        ? correntePorLuminaria[lamp.TerminalId]
                        : 0.0;

                    AcumularCorrente(correnteComandoLuminariaPorAresta, caminhoComandoParaLamp, correnteLamp);
                    AcumularCorrente(correntePainelLuminariaPorAresta, caminhoPainelParaLamp, correnteLamp);
                }
            }

            var momentoResultadoPorComando = new Dictionary<string, BelravelComandoIluminacaoDiagnostico>(StringComparer.OrdinalIgnoreCase);
            double momentoMax = 0.0;
            double comprimentoMax = 0.0;
            TerminalAttachment comandoCritico = null;
            TerminalAttachment lampCritica = null;
            CaminhoGrafo caminhoComandoMax = null;
            CaminhoGrafo caminhoLampMax = null;
            CaminhoGrafo caminhoPainelLampMax = null;

            // Second pass: the edge-current maps are complete only after the first loop, so each
            // luminaire's moment can now use the currents of every path that shares its edges.
            foreach (var lamp in lamps)
            {
                var idComandoRef = NormalizarIdComando(lamp.CommandSuffix);
                if (!interruptorPorComando.TryGetValue(idComandoRef, out var comando))
                    continue;
                if (!caminhosPainelComando.TryGetValue(idComandoRef, out var caminhoPainelComando))
                    continue;
                if (!caminhosComandoLuminaria.TryGetValue(lamp.TerminalId, out var caminhoComandoLamp))
                    continue;
                if (!caminhosPainelLuminaria.TryGetValue(lamp.TerminalId, out var caminhoPainelLamp))
                    continue;

                // Each leg is weighted with the map of its own leg kind. For example, legs of 20,
                // 15 and 25 A·m give 60 A·m.
                var momentoPorCaminho =
                    CalcularMomentoNoCaminho(caminhoPainelComando, correntePainelComandoPorAresta) +
                    CalcularMomentoNoCaminho(caminhoComandoLamp, correnteComandoLuminariaPorAresta) +
                    CalcularMomentoNoCaminho(caminhoPainelLamp, correntePainelLuminariaPorAresta);
                // For example, legs of 8 m, 6 m and 10 m make a 24 m loop.
                var comprimentoCaminho = caminhoPainelComando.ComprimentoM + caminhoComandoLamp.ComprimentoM + caminhoPainelLamp.ComprimentoM;

                // The first luminaire of a command creates its diagnostic entry, and a later one
                // replaces the critical luminaire only with a strictly larger moment.
                if (!momentoResultadoPorComando.TryGetValue(idComandoRef, out var resumoComando))
                {
                    interruptorRetornoPorComando.TryGetValue(idComandoRef, out var comandoRetorno);
                    var temIntermediario = intermediariosPorComando.TryGetValue(idComandoRef, out var intermediarios)
                        && intermediarios != null && intermediarios.Count > 0;

                    resumoComando = new BelravelComandoIluminacaoDiagnostico
                    {
                        Comando = idComandoRef,
                        Paralelo = comandoRetorno != null,
                        Intermediario = temIntermediario,
                        IntermediariosIds = temIntermediario
                            ? string.Join("/", intermediarios.Select(i => i.TerminalId.ToString(CultureInfo.InvariantCulture)))
                            : string.Empty,
                        Interruptor1Id = comando.TerminalId,
                        Interruptor2Id = comandoRetorno != null ? comandoRetorno.TerminalId : 0,
                        LuminariaCriticaId = lamp.TerminalId,
                        MomentoEletricoAm = momentoPorCaminho,
                        LacoGeometricoM = comprimentoCaminho
                    };
                    momentoResultadoPorComando[idComandoRef] = resumoComando;
                }
                else if (momentoPorCaminho > resumoComando.MomentoEletricoAm)
                {
                    resumoComando.LuminariaCriticaId = lamp.TerminalId;
                    resumoComando.MomentoEletricoAm = momentoPorCaminho;
                    resumoComando.LacoGeometricoM = comprimentoCaminho;
                }

                var momento = momentoPorCaminho;

                // Ties keep the luminaire that comes first in the lamps list.
                if (momento > momentoMax)
                {
                    momentoMax = momento;
                    comprimentoMax = comprimentoCaminho;
                    comandoCritico = comando;
                    lampCritica = lamp;
                    caminhoComandoMax = caminhoPainelComando;
                    caminhoLampMax = caminhoComandoLamp;
                    caminhoPainelLampMax = caminhoPainelLamp;
                }
            }

            // Fails when no luminaire had all three legs, or when every moment was negligible, for
            // example because correnteTotalA was zero.
            if (comandoCritico == null || lampCritica == null || momentoMax <= 0.0001)
            {
                resultado.Diagnostico = "Nenhum ramo simples pôde ser calculado";
                return resultado;
            }

            resultado.Encontrada = true;
            resultado.ComprimentoM = comprimentoMax;
            resultado.MomentoEletricoAm = momentoMax;
            // The normalized suffix is the same key used to store the return parallel, so the
            // lookup below finds the second switch for parallel commands.
            resultado.ComandoCritico = NormalizarIdComando(comandoCritico.CommandSuffix);
            resultado.InterruptorId = comandoCritico.TerminalId;
            if (interruptorRetornoPorComando.TryGetValue(resultado.ComandoCritico, out var comandoRetornoCritico) && comandoRetornoCritico != null)
                resultado.Interruptor2Id = comandoRetornoCritico.TerminalId;
            resultado.LuminariaId = lampCritica.TerminalId;
            // The three reported lengths are the legs of the critical luminaire: panel to switch,
            // switch to luminaire, and luminaire to panel.
            resultado.QdcAteInterruptorM = caminhoComandoMax != null ? caminhoComandoMax.ComprimentoM : 0.0;
            resultado.InterruptorAteLuminariaM = caminhoLampMax != null ? caminhoLampMax.ComprimentoM : 0.0;
            resultado.LuminariaAteQdcM = caminhoPainelLampMax != null ? caminhoPainelLampMax.ComprimentoM : 0.0;

            // The set of phase elements is gathered from the stored summary by panel name and
            // circuit number. Any failure leaves it empty, and the result is returned either way.
            var idsComFaseDoCircuito = new HashSet<long>();
            try
            {
                var resumosFase = BelravelFiacaoDataService.LerResumoPorCircuito(doc);
                var painelNomeRef = string.Empty;

                try
                {
                    var painelEquipResumo = circuito.BaseEquipment;
                    if (painelEquipResumo != null)
                        painelNomeRef = painelEquipResumo.Name ?? string.Empty;
                }
                catch
                {
                    painelNomeRef = string.Empty;
                }

                if (BelravelFiacaoDataService.TentarObterResumo(resumosFase, painelNomeRef, circuitoNumero, out var resumoCircuitoFase) && resumoCircuitoFase != null)
                {
                    foreach (var idComFase in resumoCircuitoFase.ElementosComFase)
                        idsComFaseDoCircuito.Add(idComFase);
                }
            }
            catch
            {
                // mantém diagnóstico mesmo se a leitura auxiliar da Fiação falhar
            }

            // The command count covers only commands whose paths were all found. The luminaire
            // count covers luminaires with a stored panel path.
            resultado.TopologiaCircuitoTexto = MontarResumoTopologiaCircuito(
                graph,
                origens,
                idsComFaseDoCircuito,
                caminhosPainelComando.Values,
                caminhosPainelLuminaria.Values,
                interruptorPorComando.Count,
                caminhosPainelLuminaria.Count);

            // Per-command diagnostics are ordered by command ID, ignoring case, so the list order
            // does not depend on dictionary order.
            resultado.ComandosDiagnostico = momentoResultadoPorComando.Values
                .OrderBy(x => x.Comando, StringComparer.OrdinalIgnoreCase)
                .ToList();
            resultado.Diagnostico = "Queda por ramos compartilhados com potência individual das luminárias";
            return resultado;
        }


        /// <summary>
        /// Result of one path search or a concatenation of several. When Encontrado is false, the
        /// other members keep their defaults. Passos run in order from NoOrigem to the target, and
        /// ComprimentoM is the sum of the parts that formed the path.
        /// </summary>
        private sealed class CaminhoGrafo
        {
            public bool Encontrado { get; set; }
            public double ComprimentoM { get; set; }
            public string NoOrigem { get; set; }
            public List<PassoGrafo> Passos { get; set; } = new List<PassoGrafo>();
        }

        /// <summary>
        /// One traversed edge: the owning element, the node it left, the node it reached, and its
        /// length in meters.
        /// </summary>
        private sealed class PassoGrafo
        {
            public string NoA { get; set; }
            public string NoB { get; set; }
            public long ElementoId { get; set; }
            public double ComprimentoM { get; set; }

            /// <summary>
            /// The key is the same in both directions because the two node names are ordered,
            /// ignoring case, before joining. For example, ElementoId 42 with NoA "n7" and NoB "n3"
            /// gives "42|n3|n7".
            /// </summary>
            public string Chave
            {
                get
                {
                    var a = NoA ?? string.Empty;
                    var b = NoB ?? string.Empty;
                    if (string.Compare(a, b, StringComparison.OrdinalIgnoreCase) > 0)
                    {
                        var tmp = a;
                        a = b;
                        b = tmp;
                    }
                    return ElementoId.ToString(CultureInfo.InvariantCulture) + "|" + a + "|" + b;
                }
            }
        }

        /// <summary>
        /// Builds a route from the entry parallel to the exit parallel that visits every
        /// intermediate switch. With up to eight intermediates it tries every visiting order (8! =
        /// 40320 orders, each with n+1 searches); with more, it chooses the order greedily.
        /// </summary>
        private static CaminhoGrafo EncontrarCaminhoObrigatorioPorIntermediarios(
            Document doc,
            GraphBuildResult graph,
            TerminalAttachment paraleloEntrada,
            TerminalAttachment paraleloSaida,
            IList<TerminalAttachment> intermediarios)
        {
            var vazio = new CaminhoGrafo();

            if (doc == null || graph == null || paraleloEntrada == null || paraleloSaida == null)
                return vazio;

            if (intermediarios == null || intermediarios.Count == 0)
                return vazio;

            // Caso comum: até 8 intermediários, testa permutações para escolher a ordem
            // que gera menor comprimento total de rota. Acima disso, usa estratégia gulosa.
            if (intermediarios.Count <= 8)
            {
                var melhor = new CaminhoGrafo();
                var menor = double.PositiveInfinity;
                var ordemAtual = new List<TerminalAttachment>();
                var usados = new HashSet<long>();

                AvaliarPermutacoesIntermediarios(
                    doc,
                    graph,
                    paraleloEntrada,
                    paraleloSaida,
                    intermediarios,
                    ordemAtual,
                    usados,
                    ref melhor,
                    ref menor);

                return melhor;
            }

            return EncontrarCaminhoIntermediariosGuloso(
                doc,
                graph,
                paraleloEntrada,
                paraleloSaida,
                intermediarios);
        }

        /// <summary>
        /// Depth-first enumeration of orderings with backtracking. A complete order is turned into
        /// a chain, and the shortest found chain is kept through the ref parameters.
        /// </summary>
        private static void AvaliarPermutacoesIntermediarios(
            Document doc,
            GraphBuildResult graph,
            TerminalAttachment paraleloEntrada,
            TerminalAttachment paraleloSaida,
            IList<TerminalAttachment> intermediarios,
            IList<TerminalAttachment> ordemAtual,
            ISet<long> usados,
            ref CaminhoGrafo melhor,
            ref double menor)
        {
            if (ordemAtual.Count == intermediarios.Count)
            {
                var candidato = MontarCadeiaObrigatoria(
                    doc,
                    graph,
                    paraleloEntrada,
                    paraleloSaida,
                    ordemAtual);

                // The comparison is strict, so among equal lengths the first order tried is kept.
                if (candidato.Encontrado && candidato.ComprimentoM < menor)
                {
                    menor = candidato.ComprimentoM;
                    melhor = candidato;
                }

                return;
            }

            foreach (var inter in intermediarios)
            {
                if (inter == null || usados.Contains(inter.TerminalId))
                    continue;

                usados.Add(inter.TerminalId);
                ordemAtual.Add(inter);

                AvaliarPermutacoesIntermediarios(
                    doc,
                    graph,
                    paraleloEntrada,
                    paraleloSaida,
                    intermediarios,
                    ordemAtual,
                    usados,
                    ref melhor,
                    ref menor);

                // Undoing both additions restores the shared list and set, so the next candidate
                // at this depth starts from the same state.
                ordemAtual.RemoveAt(ordemAtual.Count - 1);
                usados.Remove(inter.TerminalId);
            }
        }

        /// <summary>
        /// Chains shortest paths from the entry parallel through each intermediate in the given
        /// order and then to the exit parallel. Any unreachable leg returns an empty, not-found
        /// path.
        /// </summary>
        private static CaminhoGrafo MontarCadeiaObrigatoria(
            Document doc,
            GraphBuildResult graph,
            TerminalAttachment paraleloEntrada,
            TerminalAttachment paraleloSaida,
            IEnumerable<TerminalAttachment> intermediariosOrdenados)
        {
            CaminhoGrafo combinado = null;
            var nosAtuais = paraleloEntrada.NodeKeys;

            foreach (var inter in intermediariosOrdenados)
            {
                var trecho = EncontrarMenorCaminho(doc, graph, nosAtuais, inter.NodeKeys);
                if (!trecho.Encontrado)
                    return new CaminhoGrafo();

                combinado = combinado == null
                    ? trecho
                    : CombinarCaminhos(combinado, trecho);

                // The next leg starts from all nodes of the intermediate just reached, not only
                // the node where the previous leg ended, so consecutive legs may join at different
                // nodes of the same terminal.
                nosAtuais = inter.NodeKeys;
            }

            var trechoFinal = EncontrarMenorCaminho(doc, graph, nosAtuais, paraleloSaida.NodeKeys);
            if (!trechoFinal.Encontrado)
                return new CaminhoGrafo();

            // With no intermediates, the chain reduces to the direct entry-to-exit path.
            if (combinado == null)
                return trechoFinal;

            return CombinarCaminhos(combinado, trechoFinal);
        }

        /// <summary>
        /// Nearest-neighbor ordering: starting at the entry parallel, it repeatedly moves to the
        /// remaining intermediate with the shortest path from the current terminal. The final order
        /// is then rebuilt into a chain with MontarCadeiaObrigatoria, which repeats those searches.
        /// </summary>
        private static CaminhoGrafo EncontrarCaminhoIntermediariosGuloso(
            Document doc,
            GraphBuildResult graph,
            TerminalAttachment paraleloEntrada,
            TerminalAttachment paraleloSaida,
            IList<TerminalAttachment> intermediarios)
        {
            var restantes = intermediarios.Where(x => x != null).ToList();
            var ordenados = new List<TerminalAttachment>();
            var nosAtuais = paraleloEntrada.NodeKeys;

            while (restantes.Count > 0)
            {
                TerminalAttachment proximo = null;
                var menor = double.PositiveInfinity;

                foreach (var inter in restantes)
                {
                    var trecho = EncontrarMenorCaminho(doc, graph, nosAtuais, inter.NodeKeys);
                    if (trecho.Encontrado && trecho.ComprimentoM < menor)
                    {
                        menor = trecho.ComprimentoM;
                        proximo = inter;
                    }
                }

                // If none of the remaining intermediates can be reached, the whole route is
                // reported as not found.
                if (proximo == null)
                    return new CaminhoGrafo();

                ordenados.Add(proximo);
                restantes.Remove(proximo);
                nosAtuais = proximo.NodeKeys;
            }

            return MontarCadeiaObrigatoria(
                doc,
                graph,
                paraleloEntrada,
                paraleloSaida,
                ordenados);
        }

        /// <summary>
        /// Appends the second path's steps to the first path's steps in a new list, so neither
        /// input's list is modified. If either input is missing or not found, the result is not
        /// found.
        /// </summary>
        private static CaminhoGrafo CombinarCaminhos(CaminhoGrafo primeiro, CaminhoGrafo segundo)
        {
            var combinado = new CaminhoGrafo();

            if (primeiro == null || segundo == null || !primeiro.Encontrado || !segundo.Encontrado)
                return combinado;

            combinado.Encontrado = true;
            combinado.NoOrigem = primeiro.NoOrigem;
            combinado.Passos = new List<PassoGrafo>();

            if (primeiro.Passos != null)
                combinado.Passos.AddRange(primeiro.Passos);

            if (segundo.Passos != null)
                combinado.Passos.AddRange(segundo.Passos);

            combinado.ComprimentoM = primeiro.ComprimentoM + segundo.ComprimentoM;
            return combinado;
        }

        /// <summary>
        /// Adds the current to every step key of the path. If a combined path repeats an edge, that
        /// edge receives the current once per occurrence.
        /// </summary>
        private static void AcumularCorrente(IDictionary<string, double> mapa, CaminhoGrafo caminho, double correnteA)
        {
            if (mapa == null || caminho == null || !caminho.Encontrado)
                return;

            foreach (var passo in caminho.Passos)
            {
                mapa.TryGetValue(passo.Chave, out var atual);
                mapa[passo.Chave] = atual + correnteA;
            }
        }

        /// <summary>
        /// Sums current times length over the path's steps. Steps with no entry in the map
        /// contribute nothing.
        /// </summary>
        private static double CalcularMomentoNoCaminho(CaminhoGrafo caminho, IDictionary<string, double> correntePorAresta)
        {
            if (caminho == null || !caminho.Encontrado)
                return 0.0;

            double soma = 0.0;
            foreach (var passo in caminho.Passos)
            {
                if (correntePorAresta.TryGetValue(passo.Chave, out var corrente))
                    soma += corrente * passo.ComprimentoM;
            }

            return soma;
        }

        /// <summary>
        /// Multi-source Dijkstra that scans all nodes linearly each round and stops at the first
        /// target it removes, which is the target nearest to any origin. The path is then rebuilt
        /// from the predecessor maps.
        /// </summary>
        private static CaminhoGrafo EncontrarMenorCaminho(
            Document doc,
            GraphBuildResult graph,
            IEnumerable<string> origens,
            IEnumerable<string> destinos)
        {
            var vazio = new CaminhoGrafo();
            var alvos = new HashSet<string>((destinos ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
            if (alvos.Count == 0)
                return vazio;

            // Only keys of graph.Nodes receive distances. Origins missing from Nodes are ignored,
            // and edges leading outside Nodes are skipped below.
            var dist = graph.Nodes.Keys.ToDictionary(k => k, k => double.PositiveInfinity, StringComparer.OrdinalIgnoreCase);
            var prevNo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var prevAresta = new Dictionary<string, AdjEdge>(StringComparer.OrdinalIgnoreCase);
            var finalizados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var origem in origens ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(origem) && dist.ContainsKey(origem))
                    dist[origem] = 0.0;
            }

            string noFinal = null;

            while (finalizados.Count < dist.Count)
            {
                string atual = null;
                var menor = double.PositiveInfinity;

                foreach (var kv in dist)
                {
                    if (!finalizados.Contains(kv.Key) && kv.Value < menor)
                    {
                        atual = kv.Key;
                        menor = kv.Value;
                    }
                }

                // When no unfinished node has a finite distance, the remaining nodes, targets
                // included, cannot be reached.
                if (atual == null || double.IsInfinity(menor))
                    break;

                // A target is accepted when it is removed, not when it is first relaxed, so its
                // distance is already final. An origin that is also a target gives a zero-step
                // path of length 0.
                if (alvos.Contains(atual))
                {
                    noFinal = atual;
                    break;
                }

                finalizados.Add(atual);

                if (!graph.Adjacency.TryGetValue(atual, out var arestas) || arestas == null)
                    continue;

                foreach (var aresta in arestas)
                {
                    if (aresta == null || string.IsNullOrWhiteSpace(aresta.ToNode))
                        continue;

                    var peso = ObterPesoRealM(doc, graph, atual, aresta);
                    // The weight floor keeps every edge positive, so zero-length edges still cost
                    // something and the search cannot loop on them.
                    if (peso < 0.0001)
                        peso = 0.0001;

                    var nova = menor + peso;
                    // Ties keep the first predecessor found.
                    if (!dist.TryGetValue(aresta.ToNode, out var antiga) || nova >= antiga)
                        continue;

                    dist[aresta.ToNode] = nova;
                    prevNo[aresta.ToNode] = atual;
                    prevAresta[aresta.ToNode] = aresta;
                }
            }

            if (noFinal == null)
                return vazio;

            var passosInvertidos = new List<PassoGrafo>();
            var cursor = noFinal;

            // Walks back from the target to a node without a predecessor. Each step's length is
            // the real weight computed again, not the floored search weight, so a step can be
            // shorter than 0.0001.
            while (prevNo.ContainsKey(cursor))
            {
                var origemPasso = prevNo[cursor];
                var aresta = prevAresta[cursor];
                var peso = ObterPesoRealM(doc, graph, origemPasso, aresta);

                passosInvertidos.Add(new PassoGrafo
                {
                    NoA = origemPasso,
                    NoB = cursor,
                    ElementoId = aresta.OwnerElementId,
                    ComprimentoM = peso
                });

                cursor = origemPasso;
            }

            passosInvertidos.Reverse();

            var caminho = new CaminhoGrafo();
            caminho.Encontrado = true;
            // After the walk, cursor is the origin where this path starts.
            caminho.NoOrigem = cursor;
            caminho.Passos = passosInvertidos;
            caminho.ComprimentoM = passosInvertidos.Sum(x => x.ComprimentoM);
            return caminho;
        }

        /// <summary>
        /// Edge weight in meters, tried in order: the element's fixed built-in length parameter if
        /// it is positive, then its location curve length, then the straight distance between the
        /// two node positions, then 0.0001. An exception in one stage moves on to the next.
        /// </summary>
        private static double ObterPesoRealM(
            Document doc,
            GraphBuildResult graph,
            string noOrigem,
            AdjEdge aresta)
        {
            try
            {
                Element elem = null;
                graph.Elements.TryGetValue(aresta.OwnerElementId, out elem);

                if (elem != null)
                {
                    var builtIn = unchecked((BuiltInParameter)(-1004005));
                    var p = elem.get_Parameter(builtIn);

                    if (p != null &&
                        p.StorageType == StorageType.Double)
                    {
                        var mm = UnitUtils.ConvertFromInternalUnits(
                            p.AsDouble(),
                            UnitTypeId.Meters);

                        if (mm > 0.000001)
                            return mm;
                    }

                    if (elem.Location is LocationCurve lc &&
                        lc.Curve != null)
                    {
                        var mm = UnitUtils.ConvertFromInternalUnits(
                            lc.Curve.Length,
                            UnitTypeId.Meters);

                        if (mm > 0.000001)
                            return mm;
                    }
                }
            }
            catch { }

            try
            {
                if (graph.Nodes.TryGetValue(noOrigem, out var noA) &&
                    graph.Nodes.TryGetValue(aresta.ToNode, out var noB))
                {
                    var dm = noA.Position.DistanceTo(noB.Position);
                    return UnitUtils.ConvertFromInternalUnits(dm, UnitTypeId.Meters);
                }
            }
            catch { }

            return 0.0001;
        }

        /// <summary>
        /// Trims and upper-cases with the invariant culture, and null becomes empty. For example, "
        /// l1 " becomes "L1".
        /// </summary>
        private static string NormalizarIdComando(string valor)
        {
            return (valor ?? string.Empty).Trim().ToUpperInvariant();
        }


        /// <summary>
        /// Returns the smallest known distance among the given nodes, or positive infinity when no
        /// node has a distance or when either argument is null.
        /// </summary>
        private static double MenorDistancia(
            IDictionary<string, double> distancias,
            IEnumerable<string> nos)
        {
            double menor = double.PositiveInfinity;
            if (distancias == null || nos == null)
                return menor;

            foreach (var no in nos)
            {
                if (distancias.TryGetValue(no, out var dist) && dist < menor)
                    menor = dist;
            }

            return menor;
        }


        /// <summary>
        /// Multi-source Dijkstra over the whole graph that returns every node's distance without
        /// recording predecessors. Origins are stripped of blanks and deduplicated, ignoring case,
        /// before being set to zero.
        /// </summary>
        private static Dictionary<string, double> DijkstraComPesosReais(
            Document doc,
            GraphBuildResult graph,
            IEnumerable<string> origens)
        {
            var dist = graph.Nodes.Keys.ToDictionary(
                k => k,
                k => double.PositiveInfinity,
                StringComparer.OrdinalIgnoreCase);

            var finalizados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var origem in origens.Where(x => !String.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (dist.ContainsKey(origem))
                    dist[origem] = 0.0;
            }

            // Each round finalizes one node, so the loop stops after every node is finalized or
            // when only unreachable nodes remain.
            while (finalizados.Count < dist.Count)
            {
                string atual = null;
                var menor = double.PositiveInfinity;

                foreach (var kv in dist)
                {
                    if (!finalizados.Contains(kv.Key) && kv.Value < menor)
                    {
                        atual = kv.Key;
                        menor = kv.Value;
                    }
                }

                if (atual == null || double.IsInfinity(menor))
                    break;

                finalizados.Add(atual);

                if (!graph.Adjacency.TryGetValue(atual, out var arestas) || arestas == null)
                    continue;

                foreach (var aresta in arestas)
                {
                    if (aresta == null || String.IsNullOrWhiteSpace(aresta.ToNode))
                        continue;

                    var peso = ObterPesoArestaM(doc, graph, atual, aresta);
                    if (peso < 0.0001)
                        peso = 0.0001;

                    var candidato = menor + peso;
                    // An edge leading to a node outside graph.Nodes is ignored because TryGetValue
                    // fails.
                    if (dist.TryGetValue(aresta.ToNode, out var atualDist) && candidato < atualDist)
                        dist[aresta.ToNode] = candidato;
                }
            }

            return dist;
        }

        /// <summary>
        /// Same fallback order as ObterPesoRealM, but the element stage goes through
        /// ObterComprimentoElementoM, and null nodes or null positions are checked before measuring
        /// the straight distance.
        /// </summary>
        private static double ObterPesoArestaM(
            Document doc,
            GraphBuildResult graph,
            string noOrigem,
            AdjEdge aresta)
        {
            try
            {
                Element elem = null;
                graph.Elements.TryGetValue(aresta.OwnerElementId, out elem);
                var comprimentoElemento = ObterComprimentoElementoM(elem);
                if (comprimentoElemento > 0.000001)
                    return comprimentoElemento;
            }
            catch { }

            try
            {
                if (graph.Nodes.TryGetValue(noOrigem, out var noA) &&
                    graph.Nodes.TryGetValue(aresta.ToNode, out var noB) &&
                    noA != null && noB != null &&
                    noA.Position != null && noB.Position != null)
                {
                    var dm = noA.Position.DistanceTo(noB.Position);
                    return UnitUtils.ConvertFromInternalUnits(dm, UnitTypeId.Meters);
                }
            }
            catch { }

            return 0.0001;
        }

        /// <summary>
        /// Length in meters from the element's fixed built-in length parameter when it has a
        /// positive value, otherwise from its location curve. A missing element or a failure in
        /// both stages returns 0.
        /// </summary>
        private static double ObterComprimentoElementoM(Element elemento)
        {
            if (elemento == null)
                return 0.0;

            try
            {
                var builtIn = unchecked((BuiltInParameter)(-1004005));
                var p = elemento.get_Parameter(builtIn);
                if (p != null && p.StorageType == StorageType.Double && p.HasValue)
                {
                    var mm = p.AsDouble();
                    if (mm > 0.0)
                        return UnitUtils.ConvertFromInternalUnits(mm, UnitTypeId.Meters);
                }
            }
            catch { }

            try
            {
                var lc = elemento.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                    return UnitUtils.ConvertFromInternalUnits(lc.Curve.Length, UnitTypeId.Meters);
            }
            catch { }

            return 0.0;
        }

        /// <summary>
        /// Wraps a getter so that a null getter, a null return or any exception all produce an
        /// empty string.
        /// </summary>
        private static string ObterTextoSeguro(Func<string> getter)
        {
            try
            {
                return getter?.Invoke() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
