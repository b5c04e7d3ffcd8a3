/*
 * Finds where a meter's feeder should physically arrive, using a prebuilt connection graph, and
 * assigns each meter system one occupied port on that target box. The target box is the nearest
 * generic pass-through element whose graph nodes lie within 12 ft of the meter's connection
 * points. When several meter systems share one box, a Hungarian assignment on meter-to-port
 * distances gives each its own port. The results go into two dictionaries keyed by system id,
 * _belravelV307ConectorAlvoPorSistema and _belravelV307CaixaAlvoPorSistema, which the preparation
 * method clears and refills. Further helpers build connector keys and directions, decide which
 * elements may be crossed, and price a crossing from one connector to another; most swallow
 * exceptions and return double.MaxValue, empty, null or false.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Data;

using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using ProgressBar = System.Windows.Controls.ProgressBar;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Returns the smallest straight-line distance from any non-null reference point to the
        /// position of any listed node found in graph.Nodes. Blank ids, unknown ids and nodes
        /// without a position are skipped. Null inputs, no usable point, no usable node or any
        /// exception give double.MaxValue, which callers compare against their 12 ft limit as "too
        /// far".
        /// </summary>
        private double BelravelDistanciaMinimaAosNos(
            GraphBuildResult graph,
            IEnumerable<XYZ> referencias,
            IEnumerable<string> nos)
        {
            try
            {
                if (graph == null || referencias == null || nos == null)
                    return double.MaxValue;

                // Materialized once because the point list is walked again for every node.
                var refs = referencias
                    .Where(p => p != null)
                    .ToList();

                if (refs.Count == 0)
                    return double.MaxValue;

                double melhor = double.MaxValue;

                foreach (string nodeId in nos.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    if (!graph.Nodes.TryGetValue(nodeId, out NodeInfo node) ||
                        node == null ||
                        node.Position == null)
                    {
                        continue;
                    }

                    foreach (XYZ ponto in refs)
                    {
                        double dist = ponto.DistanceTo(node.Position);
                        if (dist < melhor)
                            melhor = dist;
                    }
                }

                return melhor;
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Resolves the graph node ids a meter's feeder should aim at, trying three sources in
        /// order. First come the nodes of the closest generic pass-through element within 12 ft of
        /// the meter, then the meter's PanelNodes entry, then the nearest existing node to each
        /// meter point. Any exception returns the empty list.
        /// </summary>
        private List<string> BelravelObterNosAlvoFisicoDoMedidor(
            GraphBuildResult graph,
            Element medidor)
        {
            var resultado = new List<string>();

            try
            {
                if (graph == null || medidor == null)
                    return resultado;

                // PRINCÍPIO OPERACIONAL v3.0.7:
                // O alvo físico do alimentador é a caixa de passagem genérica na qual o
                // MED realmente recebe infraestrutura.

                var pontosMed = GetElementConnectionPointsSafe(medidor)
                    .Where(p => p != null)
                    .ToList();

                // With no connection points, the element centre becomes the only reference. If
                // that is also null the list stays empty, every distance below is double.MaxValue,
                // no box qualifies and control falls through to the fallbacks.
                if (pontosMed.Count == 0)
                {
                    XYZ centroMed = GetElementCenter(medidor);
                    if (centroMed != null)
                        pontosMed.Add(centroMed);
                }

                Element melhorCaixa = null;
                double melhorDist = double.MaxValue;

                // Every graph element is tried; a failure on one candidate is swallowed so the
                // rest are still considered.
                foreach (Element candidata in graph.Elements.Values)
                {
                    try
                    {
                        if (!BelravelEhNoPassagemGenericoMedQdc(candidata))
                            continue;

                        long candidataId = BelravelIdInt(candidata.Id);
                        // Candidates with no entry in ElementNodes have nothing to route to, so
                        // they are skipped before any distance is measured.
                        if (!graph.ElementNodes.TryGetValue(candidataId, out List<string> nosCandidata) ||
                            nosCandidata == null ||
                            nosCandidata.Count == 0)
                        {
                            continue;
                        }

                        double dist = BelravelDistanciaMinimaAosNos(graph, pontosMed, nosCandidata);
                        // Distance is measured to the candidate's graph node positions, not to its
                        // geometry, so a box whose nodes all lie farther than 12 ft is excluded.
                        if (dist > 12.0) // 12 ft ≈ 3,66 m
                            continue;

                        // A candidate closer by more than 1e-9 ft replaces the current best;
                        // within that tolerance the lower element id wins, so the result does not
                        // depend on dictionary enumeration order. Example: boxes 812 and 540, both
                        // at 3.0 ft, resolve to 540.
                        if (dist < melhorDist - 1e-9 ||
                            (Math.Abs(dist - melhorDist) <= 1e-9 &&
                             (melhorCaixa == null || BelravelIdInt(candidata.Id) < BelravelIdInt(melhorCaixa.Id))))
                        {
                            melhorDist = dist;
                            melhorCaixa = candidata;
                        }
                    }
                    catch
                    {
                    }
                }

                if (melhorCaixa != null &&
                    graph.ElementNodes.TryGetValue(BelravelIdInt(melhorCaixa.Id), out List<string> nosCaixa) &&
                    nosCaixa != null &&
                    nosCaixa.Count > 0)
                {
                    // Node ids are returned without blanks and de-duplicated case-insensitively.
                    return nosCaixa
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                // Fallback para dados antigos sem caixa genérica: usa o registro
                // PanelNodes do MED.
                long medidorId = BelravelIdInt(medidor.Id);
                if (graph.PanelNodes.TryGetValue(medidorId, out List<string> nosMedidor) &&
                    nosMedidor != null &&
                    nosMedidor.Count > 0)
                {
                    return nosMedidor
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                // Last resort: each meter point contributes its nearest existing node within 12
                // ft, if any. An empty point list gives an empty result.
                var nosProximos = new List<string>();
                foreach (XYZ ponto in pontosMed)
                {
                    string nodeId = FindNearestExistingNode(graph, ponto, 12.0);
                    if (!string.IsNullOrWhiteSpace(nodeId))
                        nosProximos.Add(nodeId);
                }

                return nosProximos
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                return resultado;
            }
        }
        /// <summary>
        /// Uses the same selection as BelravelObterNosAlvoFisicoDoMedidor but returns the box
        /// element itself, or null when none lies within 12 ft. It also rejects candidates whose id
        /// is not positive and checks graph.Elements for null up front.
        /// </summary>
        private Element BelravelEncontrarCaixaAlvoFisicoDoMedidor(
            GraphBuildResult graph,
            Element medidor)
        {
            try
            {
                if (graph == null || medidor == null || graph.Elements == null)
                    return null;

                var pontosMed = GetElementConnectionPointsSafe(medidor)
                    .Where(p => p != null)
                    .ToList();

                if (pontosMed.Count == 0)
                {
                    XYZ centroMed = GetElementCenter(medidor);
                    if (centroMed != null)
                        pontosMed.Add(centroMed);
                }

                Element melhorCaixa = null;
                double melhorDist = double.MaxValue;
                foreach (Element candidata in graph.Elements.Values)
                {
                    try
                    {
                        if (!BelravelEhNoPassagemGenericoMedQdc(candidata))
                            continue;

                        long candidataId = BelravelIdInt(candidata.Id);
                        if (candidataId <= 0 ||
                            !graph.ElementNodes.TryGetValue(candidataId, out List<string> nos) ||
                            nos == null || nos.Count == 0)
                            continue;

                        double dist = BelravelDistanciaMinimaAosNos(graph, pontosMed, nos);
                        if (dist > 12.0)
                            continue;

                        // Same tie rule: closer by more than 1e-9 ft wins, otherwise the lower id.
                        if (dist < melhorDist - 1e-9 ||
                            (Math.Abs(dist - melhorDist) <= 1e-9 &&
                             (melhorCaixa == null || BelravelIdInt(candidata.Id) < BelravelIdInt(melhorCaixa.Id))))
                        {
                            melhorDist = dist;
                            melhorCaixa = candidata;
                        }
                    }
                    catch
                    {
                    }
                }

                return melhorCaixa;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true as soon as any connector of the element is joined to a conduit run or
        /// conduit fitting owned by another element. A null element, no such connector or an
        /// exception give false.
        /// </summary>
        private bool BelravelV307ElementoTemReferenciaFisicaInfraestrutura(Element elemento)
        {
            try
            {
                if (elemento == null)
                    return false;

                foreach (Connector connector in GetConnectorList(elemento))
                {
                    if (connector == null)
                        continue;
                    if (BelravelMedQdcTemReferenciaFisicaDeInfraestrutura(connector))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Collects reference points for distance measurement: the element's connection points, or
        /// its centre when it has none. Returns an empty list for null input or on exception.
        /// </summary>
        private List<XYZ> BelravelV307ReferenciasElemento(Element elemento)
        {
            var refs = new List<XYZ>();
            try
            {
                if (elemento == null)
                    return refs;

                refs = GetElementConnectionPointsSafe(elemento)
                    .Where(p => p != null)
                    .ToList();

                if (refs.Count == 0)
                {
                    XYZ centro = GetElementCenter(elemento);
                    if (centro != null)
                        refs.Add(centro);
                }
            }
            catch
            {
            }
            return refs;
        }

        /// <summary>
        /// Gives the shortest distance from any reference point of the element to the connector
        /// origin, or double.MaxValue when nothing can be measured. Used to rank a box's ports for
        /// each meter.
        /// </summary>
        private double BelravelV307DistanciaElementoConector(Element elemento, Connector conector)
        {
            try
            {
                if (elemento == null || conector == null)
                    return double.MaxValue;

                XYZ alvo = conector.Origin;
                if (alvo == null)
                    return double.MaxValue;

                double melhor = double.MaxValue;
                foreach (XYZ referencia in BelravelV307ReferenciasElemento(elemento))
                {
                    if (referencia == null)
                        continue;
                    double dist = referencia.DistanceTo(alvo);
                    if (dist < melhor)
                        melhor = dist;
                }
                return melhor;
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Builds a comma-separated list of the distinct conduit runs and conduit fittings or bends
        /// attached to this connector, as ascending invariant-culture ids. The connector's own
        /// owner and non-positive ids are excluded. Example: refs owned by 305, 120, 305 and the
        /// owner itself give "120,305". Returns empty on null input or exception.
        /// </summary>
        private string BelravelV307PortadorExternoDoConector(Connector conector)
        {
            try
            {
                if (conector == null || conector.Owner == null || conector.AllRefs == null)
                    return string.Empty;

                long donoId = BelravelIdInt(conector.Owner.Id);
                var portadores = new List<Element>();
                foreach (Connector outro in conector.AllRefs)
                {
                    try
                    {
                        if (outro == null || outro.Owner == null)
                            continue;
                        Element portador = outro.Owner;
                        long portadorId = BelravelIdInt(portador.Id);
                        if (portadorId <= 0 || portadorId == donoId)
                            continue;
                        if (IsRunCarrier(portador) || EhConexaoOuCurvaEletroduto(portador))
                            portadores.Add(portador);
                    }
                    catch
                    {
                    }
                }
                // Grouping by id removes repeats when several refs belong to the same carrier.
                return string.Join(",", portadores
                    .Where(e => e != null)
                    .GroupBy(e => BelravelIdInt(e.Id))
                    .Select(g => g.First())
                    .OrderBy(e => BelravelIdInt(e.Id))
                    .Select(e => BelravelIdInt(e.Id).ToString(CultureInfo.InvariantCulture)));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Diagnostic hook called at each mapping step with an event name, the system, meter, QDC,
        /// box, connector, distance in feet, ranking and free text.
        /// </summary>
        private void BelravelV307DiagAlvoMedQdc(
            string evento,
            ElectricalSystem sistema,
            Element medidor,
            Element qdc,
            Element caixa,
            Connector conector,
            double distanciaFt,
            int ranking,
            string detalhe)
        {
        }

        /// <summary>
        /// Assigns rows to distinct columns at minimum total cost using the Hungarian method with
        /// dual potentials, in a 1-based layout where column 0 is a sentinel. Returns the
        /// zero-based column for each row. It needs at least one row and no more rows than columns;
        /// otherwise it returns an empty array, which the caller treats as a signal to fall back.
        /// Example: costs [[1,2],[1,5]] give [1,0] for a total of 3, whereas each row taking its
        /// own cheapest column would need column 0 twice.
        /// </summary>
        private int[] BelravelV307AtribuicaoHungara(double[,] custos)
        {
            if (custos == null)
                return new int[0];

            int rows = custos.GetLength(0);
            int cols = custos.GetLength(1);
            if (rows <= 0 || cols <= 0 || rows > cols)
                return new int[0];

            // u and v are row and column potentials. p[j] holds the row currently matched to
            // column j (0 for none), and way[j] holds the previous column on the augmenting path,
            // used to flip matches afterwards.
            double[] u = new double[rows + 1];
            double[] v = new double[cols + 1];
            int[] p = new int[cols + 1];
            int[] way = new int[cols + 1];

            for (int i = 1; i <= rows; i++)
            {
                // Row i is parked on sentinel column 0, and a shortest augmenting path is grown
                // from there.
                p[0] = i;
                int j0 = 0;
                var minv = Enumerable.Repeat(double.MaxValue, cols + 1).ToArray();
                var used = new bool[cols + 1];
                do
                {
                    used[j0] = true;
                    int i0 = p[j0];
                    double delta = double.MaxValue;
                    int j1 = 0;
                    for (int j = 1; j <= cols; j++)
                    {
                        if (used[j])
                            continue;
                        double custo = custos[i0 - 1, j - 1];
                        // NaN, infinite and near-MaxValue costs become 1e12, so the reduced-cost
                        // arithmetic cannot overflow or spread NaN. Such pairs are chosen only
                        // when nothing cheaper fits.
                        if (double.IsNaN(custo) || double.IsInfinity(custo) || custo >= double.MaxValue / 4)
                            custo = 1e12;
                        double cur = custo - u[i0] - v[j];
                        if (cur < minv[j] - 1e-12)
                        {
                            minv[j] = cur;
                            way[j] = j0;
                        }
                        // Picks the unused column with the smallest reduced cost. Values within
                        // 1e-12 go to the lowest column index, so equal inputs always produce the
                        // same matching.
                        if (minv[j] < delta - 1e-12 || (Math.Abs(minv[j] - delta) <= 1e-12 && (j1 == 0 || j < j1)))
                        {
                            delta = minv[j];
                            j1 = j;
                        }
                    }
                    // Returns empty when no unused column could be chosen; the caller then
                    // switches to its greedy fallback.
                    if (j1 == 0 || delta == double.MaxValue)
                        return new int[0];
                    // Shifting by delta keeps reduced costs non-negative on the tree's columns and
                    // lowers the pending minima of all other columns by the same amount.
                    for (int j = 0; j <= cols; j++)
                    {
                        if (used[j])
                        {
                            u[p[j]] += delta;
                            v[j] -= delta;
                        }
                        else
                        {
                            minv[j] -= delta;
                        }
                    }
                    j0 = j1;
                } while (p[j0] != 0);

                // Walks way back from the free column just reached, moving each row one column
                // along the path; this grows the matching by one.
                do
                {
                    int j1 = way[j0];
                    p[j0] = p[j1];
                    j0 = j1;
                } while (j0 != 0);
            }

            // Columns matched to a real row are written back as zero-based indexes; a row left
            // unmatched stays -1.
            int[] assignment = Enumerable.Repeat(-1, rows).ToArray();
            for (int j = 1; j <= cols; j++)
            {
                if (p[j] > 0 && p[j] <= rows)
                    assignment[p[j] - 1] = j - 1;
            }
            return assignment;
        }

        /// <summary>
        /// Rebuilds the per-system maps: _belravelV307ConectorAlvoPorSistema maps system id to port
        /// key, and _belravelV307CaixaAlvoPorSistema maps system id to box id. Only systems whose
        /// base equipment is a meter, that feed a QDC, and whose meter has a target box take part.
        /// Systems sharing a box compete for its occupied ports. Both maps are cleared first, so
        /// after null input or an exception they can be empty or partly filled.
        /// </summary>
        private void BelravelV307PrepararMapeamentoPortasAlvoMedQdc(
            GraphBuildResult graph,
            IEnumerable<ElectricalSystem> sistemas)
        {
            try
            {
                // Clearing comes before the null checks so assignments from an earlier call never
                // survive a later one.
                _belravelV307ConectorAlvoPorSistema.Clear();
                _belravelV307CaixaAlvoPorSistema.Clear();

                if (graph == null || sistemas == null)
                    return;

                var itens = new List<BelravelV307AlvoSistemaInfo>();
                foreach (ElectricalSystem sistema in sistemas)
                {
                    try
                    {
                        if (sistema == null)
                            continue;

                        Element medSistema = null;
                        // BaseEquipment is read in its own guard so a failure there only skips
                        // that system.
                        try { medSistema = sistema.BaseEquipment; } catch { }
                        if (!BelravelV264EhMedidor(medSistema))
                            continue;

                        Element qdcSistema = BelravelV264EncontrarQdcAlimentado(sistema);
                        if (qdcSistema == null)
                            continue;

                        Element caixaSistema = BelravelEncontrarCaixaAlvoFisicoDoMedidor(graph, medSistema);
                        if (caixaSistema == null)
                            continue;

                        itens.Add(new BelravelV307AlvoSistemaInfo
                        {
                            Sistema = sistema,
                            Medidor = medSistema,
                            Qdc = qdcSistema,
                            Caixa = caixaSistema
                        });
                    }
                    catch
                    {
                    }
                }

                // Boxes are processed in ascending id order, and meters within a box by meter id
                // then system id. This fixes the row order of the cost matrix, so the assignment
                // repeats exactly between calls.
                foreach (var grupo in itens
                    .GroupBy(i => (long)BelravelIdInt(i.Caixa.Id))
                    .OrderBy(g => g.Key))
                {
                    var medidores = grupo
                        .OrderBy(i => BelravelIdInt(i.Medidor.Id))
                        .ThenBy(i => BelravelIdInt(i.Sistema.Id))
                        .ToList();
                    // Every item in the group has the same box id, so the first item's box stands
                    // for the group.
                    Element caixa = medidores[0].Caixa;

                    // Ports are the box connectors attached to conduit infrastructure,
                    // de-duplicated by their position and direction key (first one kept) and
                    // sorted ordinally by that key. This fixes the column order.
                    var portas = GetConnectorList(caixa)
                        .Where(BelravelMedQdcTemReferenciaFisicaDeInfraestrutura)
                        .Select(c => new
                        {
                            Conector = c,
                            Chave = BelravelMedQdcChaveConector(c)
                        })
                        .Where(x => x.Conector != null && !string.IsNullOrWhiteSpace(x.Chave))
                        .GroupBy(x => x.Chave, StringComparer.Ordinal)
                        .Select(g => g.First())
                        .OrderBy(x => x.Chave, StringComparer.Ordinal)
                        .Select(x => x.Conector)
                        .ToList();

                    // A box with no occupied port gets no assignment, and its systems stay absent
                    // from both maps.
                    if (portas.Count == 0)
                    {
                        foreach (var info in medidores)
                            BelravelV307DiagAlvoMedQdc("SEM_PORTAS_FISICAS", info.Sistema, info.Medidor, info.Qdc, info.Caixa, null, double.MaxValue, 0, "Caixa-alvo sem conectores ocupados por infraestrutura.");
                        continue;
                    }

                    var custos = new double[medidores.Count, portas.Count];
                    for (int i = 0; i < medidores.Count; i++)
                    {
                        var candidatas = new List<Tuple<int, double>>();
                        for (int j = 0; j < portas.Count; j++)
                        {
                            double dist = BelravelV307DistanciaElementoConector(medidores[i].Medidor, portas[j]);
                            // The j * 1e-10 term breaks exact distance ties in favour of the
                            // lower-keyed port. Example: two ports both 2.0 ft away cost 2.0 and
                            // 2.0000000001. A port that cannot be measured costs 1e12, so any real
                            // distance beats it.
                            double custoTecnico = dist < double.MaxValue
                                ? dist + (j * 1e-10)
                                : 1e12;
                            custos[i, j] = custoTecnico;
                            candidatas.Add(Tuple.Create(j, dist));
                        }

                        // Ranks every port for this meter by distance, then key, for the
                        // diagnostic output only; the ranking does not feed the assignment.
                        int ranking = 0;
                        foreach (var item in candidatas
                            .OrderBy(x => x.Item2)
                            .ThenBy(x => BelravelMedQdcChaveConector(portas[x.Item1]), StringComparer.Ordinal))
                        {
                            ranking++;
                            BelravelV307DiagAlvoMedQdc(
                                "CANDIDATO_PORTA",
                                medidores[i].Sistema,
                                medidores[i].Medidor,
                                medidores[i].Qdc,
                                medidores[i].Caixa,
                                portas[item.Item1],
                                item.Item2,
                                ranking,
                                "Porta física ocupada da caixa-alvo.");
                        }
                    }

                    int[] atribuicao = new int[0];
                    // The one-to-one assignment is attempted only when every meter can have its
                    // own port.
                    if (medidores.Count <= portas.Count)
                        atribuicao = BelravelV307AtribuicaoHungara(custos);

                    // Fallback for more meters than ports, or for an empty result from the solver:
                    // each meter independently takes its cheapest port, lowest index first, so
                    // several meters can share one port here.
                    if (atribuicao.Length != medidores.Count)
                    {
                        atribuicao = new int[medidores.Count];
                        for (int i = 0; i < medidores.Count; i++)
                        {
                            int melhorJ = 0;
                            double melhorCusto = double.MaxValue;
                            for (int j = 0; j < portas.Count; j++)
                            {
                                double custo = custos[i, j];
                                if (custo < melhorCusto - 1e-12 ||
                                    (Math.Abs(custo - melhorCusto) <= 1e-12 && j < melhorJ))
                                {
                                    melhorCusto = custo;
                                    melhorJ = j;
                                }
                            }
                            atribuicao[i] = melhorJ;
                        }
                    }

                    for (int i = 0; i < medidores.Count; i++)
                    {
                        int j = atribuicao[i];
                        // Skips rows the solver left at -1.
                        if (j < 0 || j >= portas.Count)
                            continue;
                        Connector conector = portas[j];
                        string chave = BelravelMedQdcChaveConector(conector);
                        if (string.IsNullOrWhiteSpace(chave))
                            continue;

                        long sistemaId = BelravelIdInt(medidores[i].Sistema.Id);
                        long caixaId = BelravelIdInt(medidores[i].Caixa.Id);
                        _belravelV307ConectorAlvoPorSistema[sistemaId] = chave;
                        _belravelV307CaixaAlvoPorSistema[sistemaId] = caixaId;

                        double dist = BelravelV307DistanciaElementoConector(medidores[i].Medidor, conector);
                        BelravelV307DiagAlvoMedQdc(
                            "ATRIBUICAO_FINAL",
                            medidores[i].Sistema,
                            medidores[i].Medidor,
                            medidores[i].Qdc,
                            medidores[i].Caixa,
                            conector,
                            dist,
                            0,
                            "Atribuição global um-para-um por menor distância MED->porta da caixa.");
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a text key "ownerId|x|y|z|dx|dy|dz" from the connector's owner id, origin and
        /// unit direction, each coordinate rounded to 7 decimals with invariant formatting. A
        /// missing origin or direction becomes an NA or ND triple. Example: owner 123, origin (1,
        /// 2, 0), direction (0, 0, 1) give
        /// "123|1.0000000|2.0000000|0.0000000|0.0000000|0.0000000|1.0000000". Returns empty for a
        /// null connector, a null owner or on exception; callers drop empty keys.
        /// </summary>
        private string BelravelMedQdcChaveConector(Connector conector)
        {
            try
            {
                if (conector == null || conector.Owner == null)
                    return string.Empty;

                long ownerId = BelravelIdInt(conector.Owner.Id);

                XYZ origem = null;
                try { origem = conector.Origin; } catch { }

                XYZ dir = BelravelMedQdcDirecaoConector(conector);

                // Invariant culture keeps the decimal point the same in every locale, so keys
                // compare and sort consistently with ordinal comparison.
                Func<double, string> fmt = valor =>
                    Math.Round(valor, 7).ToString("0.0000000", CultureInfo.InvariantCulture);

                string origemKey = origem != null
                    ? fmt(origem.X) + "|" + fmt(origem.Y) + "|" + fmt(origem.Z)
                    : "NA|NA|NA";

                string dirKey = dir != null
                    ? fmt(dir.X) + "|" + fmt(dir.Y) + "|" + fmt(dir.Z)
                    : "ND|ND|ND";

                return ownerId.ToString(CultureInfo.InvariantCulture) + "|" + origemKey + "|" + dirKey;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the connector's unit direction: the Z axis of its coordinate system, normalized.
        /// Returns null when the coordinate system is missing, the axis is shorter than 1e-9, or an
        /// exception occurs.
        /// </summary>
        private XYZ BelravelMedQdcDirecaoConector(Connector conector)
        {
            try
            {
                if (conector == null)
                    return null;

                Transform cs = conector.CoordinateSystem;
                if (cs == null || cs.BasisZ == null)
                    return null;

                XYZ z = cs.BasisZ;
                double len = Math.Sqrt(z.X * z.X + z.Y * z.Y + z.Z * z.Z);
                if (len < 1e-9)
                    return null;

                return new XYZ(z.X / len, z.Y / len, z.Z / len);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true when some connector joined to this one belongs to another element with a
        /// positive id that is a conduit run or conduit fitting or bend. This is the test for a
        /// port being occupied by infrastructure. A failure on one ref only skips that ref.
        /// </summary>
        private bool BelravelMedQdcTemReferenciaFisicaDeInfraestrutura(Connector conector)
        {
            try
            {
                if (conector == null || conector.Owner == null || conector.AllRefs == null)
                    return false;

                long donoId = BelravelIdInt(conector.Owner.Id);
                foreach (Connector outro in conector.AllRefs)
                {
                    try
                    {
                        if (outro == null || outro.Owner == null)
                            continue;

                        Element portador = outro.Owner;
                        long portadorId = BelravelIdInt(portador.Id);
                        if (portadorId <= 0 || portadorId == donoId)
                            continue;

                        if (IsRunCarrier(portador))
                            return true;

                        if (EhConexaoOuCurvaEletroduto(portador))
                            return true;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Decides whether an element counts as a generic pass-through box. A recognised feeder
        /// target box is accepted before any other test. Otherwise MEP curves, conduit runs and
        /// fittings are rejected, as are elements with fewer than two connectors or with electrical
        /// system info. What remains must have at least one connector attached to conduit
        /// infrastructure.
        /// </summary>
        private bool BelravelEhNoPassagemGenericoMedQdc(Element elemento)
        {
            try
            {
                if (elemento == null)
                    return false;

                if (BelravelEhCaixaPassagemAlvoAlimentador(elemento))
                    return true;

                if (elemento is MEPCurve)
                    return false;

                if (IsRunCarrier(elemento) || EhConexaoOuCurvaEletroduto(elemento))
                    return false;

                var conectores = GetConnectorList(elemento)
                    .Where(c => c != null)
                    .ToList();

                // With a single connector nothing can pass through, so an entry and an exit are
                // both required.
                if (conectores.Count < 2)
                    return false;

                // Equipamentos elétricos que já possuem sistema não são passagem genérica.
                if (HasElectricalSystemInfo(elemento))
                    return false;

                // TRAVA v3.0.6: critério físico, independente de categoria.
                // Só é passagem genérica se realmente recebe infraestrutura real.
                int conectoresComInfraestrutura = conectores.Count(BelravelMedQdcTemReferenciaFisicaDeInfraestrutura);
                return conectoresComInfraestrutura > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether a path between the origin and target ids may cross this element. The
        /// endpoints, conduit runs and fittings, generic pass-through boxes, and pass-through nodes
        /// without electrical system info are crossable. Anything else, a non-positive id or a
        /// failure gives false.
        /// </summary>
        private bool BelravelMedQdcPodeAtravessarElementoPorConector(
            Element elemento,
            long origemId,
            long alvoId)
        {
            try
            {
                if (elemento == null)
                    return false;

                long elementoId = BelravelIdInt(elemento.Id);
                if (elementoId <= 0)
                    return false;

                // The endpoints are always allowed, so a path can start and end on equipment the
                // later checks would reject.
                if (elementoId == alvoId || elementoId == origemId)
                    return true;

                if (IsRunCarrier(elemento) || EhConexaoOuCurvaEletroduto(elemento))
                    return true;

                // Passagens genéricas também podem conter energia passante de outros
                // alimentadores, portanto podem ser atravessadas.
                if (BelravelEhNoPassagemGenericoMedQdc(elemento))
                    return true;

                // TRAVA v3.0.4: equipamentos elétricos ligados ao próprio sistema não entram
                // como passagem.
                if (IsPassThroughNode(elemento) && !HasElectricalSystemInfo(elemento))
                    return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Prices entering an element through one connector and leaving through another. The base
        /// is the distance between the two origins, never less than 1 mm. Elements with more than
        /// two connectors add an angular penalty, so going straight through costs less than
        /// turning. Null arguments or exceptions give double.MaxValue.
        /// </summary>
        private double BelravelMedQdcCustoTransicaoInternaConector(
            Element dono,
            Connector entrada,
            Connector saida,
            int quantidadeConectores)
        {
            try
            {
                if (dono == null || entrada == null || saida == null)
                    return double.MaxValue;

                XYZ inOrigem = null;
                XYZ outOrigem = null;
                try { inOrigem = entrada.Origin; } catch { }
                try { outOrigem = saida.Origin; } catch { }

                // The 1 mm floor applies even when an origin is unknown or both connectors share
                // an origin, so a crossing is never free.
                double custoGeometrico = MmToFeet(1d);
                if (inOrigem != null && outOrigem != null)
                    custoGeometrico = Math.Max(MmToFeet(1d), inOrigem.DistanceTo(outOrigem));

                // Derivação simples: apenas o deslocamento geométrico entre os conectores.
                if (quantidadeConectores <= 2)
                    return custoGeometrico;

                XYZ dirIn = BelravelMedQdcDirecaoConector(entrada);
                XYZ dirOut = BelravelMedQdcDirecaoConector(saida);

                if (dirIn == null || dirOut == null)
                {
                    // Fallback conservador: sem informação de direção, aplica uma
                    // penalidade fixa sobre o custo geométrico.
                    return custoGeometrico + MmToFeet(3000d);
                }

                // The incoming direction is negated, so connectors facing opposite ways (a
                // straight pass) give cos 1 and theta 0. Example: in (1,0,0) with out (-1,0,0)
                // gives penalty 0; out (0,1,0) gives theta 90° and 15000 mm; out equal to in gives
                // theta 180° and 30000 mm.
                double cosTheta = (-dirIn.X * dirOut.X) + (-dirIn.Y * dirOut.Y) + (-dirIn.Z * dirOut.Z);
                // Clamping keeps Math.Acos from returning NaN when rounding pushes the dot product
                // just outside [-1, 1].
                cosTheta = Math.Max(-1d, Math.Min(1d, cosTheta));
                double theta = Math.Acos(cosTheta);

                // O custo interno da travessia cresce com o ângulo entre a entrada e a
                // saída: a penalidade base é atingida a 90° e dobra para saída contrária.
                double penalidadeMaximaTravessia = MmToFeet(15000d);
                double penalidadeAngular = penalidadeMaximaTravessia * (theta / (Math.PI / 2));

                return custoGeometrico + penalidadeAngular;
            }
            catch
            {
                return double.MaxValue;
            }
        }
    }
}
