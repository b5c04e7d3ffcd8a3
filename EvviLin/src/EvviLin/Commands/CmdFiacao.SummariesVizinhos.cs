/*
 * Recovers a conductor summary list for an element from the conduits and fittings around it. There
 * are four strategies. The first scans the graph and returns the nearest neighbour that has direct
 * wiring data. The second requires every graph or connector neighbour to share one summary
 * signature. The third reads Extensible Storage text from direct physical neighbours and requires
 * at least two of them to agree. The fourth tries the third first, then checks that both sides of
 * a segment with two connections reach storage with the same signature. Every path catches its own
 * exceptions and falls back to an empty list, and the agreement-based paths also report their
 * outcome through a Portuguese message.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinFormsColor = System.Windows.Media.Color;
using WinFormsComboBox = System.Windows.Controls.ComboBox;
using WinFormsForm = System.Windows.Controls.UserControl;
using WinFormsLabel = System.Windows.Controls.Label;
using WinFormsPanel = System.Windows.Controls.Panel;
using WinFormsTextBox = System.Windows.Controls.TextBox;
using static Autodesk.Revit.DB.SpecTypeId;
using Element = Autodesk.Revit.DB.Element;
using FillPatternElement = Autodesk.Revit.DB.FillPatternElement;
using Path = System.IO.Path;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Picks neighbours from shared graph nodes, or from every graph element when none share a
        /// node. Keeps only conduits and conduit fittings whose closest connection point lies
        /// within the tolerance. Then returns the summaries of the first neighbour, in priority
        /// order, that MontarSummariesLevantamentoFiacaoDireto fills.
        /// </summary>
        private List<ConductorSummary> MontarSummariesPorVizinhoConectado(GraphBuildResult graph, Element conexao)
        {

            List<ConductorSummary> saida =
                new List<ConductorSummary>();

            try
            {
                if (graph == null ||
                    conexao == null ||
                    graph.Elements == null ||
                    graph.Elements.Count == 0)
                {
                    // With no graph elements there is nothing to compare, so the empty list is
                    // returned before any point lookup.
                    return saida;
                }

                // Distances are measured between these cached connection points, so a connection
                // without points cannot match any neighbour.
                var pontosConexao =
                    BelravelV274ObterPontosConexaoCache(conexao);

                if (pontosConexao.Count == 0)
                {
                    return saida;
                }

                // The leader pullback constant doubles as the adjacency threshold. A candidate
                // counts as touching when its nearest point pair is no farther apart than this.
                double tolerancia =
                    LEADER_END_PULLBACK_FT;

                List<Tuple<double, Element>> vizinhosProximos =
                    new List<Tuple<double, Element>>();

                // A HashSet, so a neighbour that shares two nodes with the connection is
                // considered once.
                HashSet<long> vizinhosDirigidosPorNo =
                    new HashSet<long>();

                // If the node lookup throws midway, the ids gathered so far are still used. If
                // none were gathered, the code falls back to scanning all elements.
                try
                {
                    long conexaoId =
                        BelravelIdInt(conexao.Id);

                    List<string> nosDaConexao;

                    if (graph.ElementNodes != null &&
                        graph.ElementNodes.TryGetValue(conexaoId, out nosDaConexao) &&
                        nosDaConexao != null)
                    {
                        foreach (string noConexao in nosDaConexao)
                        {
                            // Every ElementNodes entry is scanned for each node of the connection,
                            // so the cost grows with nodes times elements.
                            foreach (KeyValuePair<long, List<string>> par in graph.ElementNodes)
                            {
                                if (par.Key == conexaoId)
                                    continue;

                                if (par.Value == null)
                                    continue;

                                if (par.Value.Contains(noConexao))
                                {
                                    vizinhosDirigidosPorNo.Add(par.Key);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

                // Node-sharing neighbours are limited to ids still present in Elements. If
                // ElementNodes has no entry for the connection, every graph element is tested and
                // the distance check alone decides.
                IEnumerable<Element> candidatos =
                    vizinhosDirigidosPorNo.Count > 0
                        ? vizinhosDirigidosPorNo
                            .Where(id => graph.Elements.ContainsKey(id))
                            .Select(id => graph.Elements[id])
                        : graph.Elements.Values;

                foreach (Element candidato in candidatos)
                {
                    try
                    {
                        if (candidato == null)
                            continue;

                        // Ids are compared rather than references, so the connection itself is
                        // skipped even when a different Element object represents it.
                        if (BelravelIdInt(candidato.Id) ==
                            BelravelIdInt(conexao.Id))
                        {
                            continue;
                        }

                        // A candidate must pass IsRunCarrier and also be either a Conduit or a
                        // conduit fitting or curve; failing either test excludes it.
                        if (!IsRunCarrier(candidato))
                            continue;

                        bool ehEletroduto =
                            candidato is Conduit;

                        bool ehConexaoOuCurva =
                            EhConexaoOuCurvaEletroduto(
                                candidato);

                        if (!ehEletroduto && !ehConexaoOuCurva)
                            continue;

                        var pontosCandidato =
                            BelravelV274ObterPontosConexaoCache(
                                candidato);

                        if (pontosCandidato.Count == 0)
                            continue;

                        // Takes the minimum over every point pair. Two connection points and two
                        // candidate points give four distances, and the smallest one is kept.
                        double menorDistancia =
                            double.MaxValue;

                        foreach (XYZ pConexao in pontosConexao)
                        {
                            foreach (XYZ pCandidato in pontosCandidato)
                            {
                                try
                                {
                                    double dist =
                                        pConexao.DistanceTo(pCandidato);

                                    if (dist < menorDistancia)
                                    {
                                        menorDistancia =
                                            dist;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }

                        // The comparison is inclusive. A candidate whose distances all threw stays
                        // at MaxValue and is dropped.
                        if (menorDistancia <= tolerancia)
                        {
                            vizinhosProximos.Add(
                                Tuple.Create(
                                    menorDistancia,
                                    candidato));
                        }
                    }
                    catch
                    {
                    }
                }

                // false sorts before true, so conduits come before fittings, with distance
                // breaking ties. A fitting at 0.01 and a conduit at 0.05 yield the conduit first.
                IEnumerable<Element> vizinhosOrdenados =
                    vizinhosProximos
                        .OrderBy(x => !(x.Item2 is Conduit))
                        .ThenBy(x => x.Item1)
                        .Select(x => x.Item2);

                // The first neighbour with non-empty direct summaries wins and later neighbours
                // are not consulted. A neighbour that throws is skipped.
                foreach (
                    Element vizinho in
                    vizinhosOrdenados
                )
                {
                    try
                    {
                        List<ConductorSummary> temp =
                            MontarSummariesLevantamentoFiacaoDireto(
                                graph,
                                vizinho);

                        if (temp != null && temp.Count > 0)
                        {
                            return
                                ClonarSummariesFiacao(temp);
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

            // Reached when no neighbour produced data or when an exception aborted the whole scan.
            return saida;
        }

        /// <summary>
        /// Gathers neighbour ids from physical connector references and from shared graph nodes.
        /// For each it takes summaries, preferring the direct cache over the graph, and computes a
        /// signature. Data is returned only when all valid neighbours share one signature. The
        /// reason for the outcome is always written to motivo.
        /// </summary>
        private List<ConductorSummary> BelravelV281ObterSummariesVizinhosConcordantes(
            GraphBuildResult graph,
            Element elemento,
            out string motivo)
        {
            // motivo is an out parameter, so it starts empty and every exit below sets or keeps
            // it.
            motivo = string.Empty;
            List<ConductorSummary> saida = new List<ConductorSummary>();

            try
            {
                if (graph == null || elemento == null || graph.ElementNodes == null)
                {
                    motivo = "Grafo ou elemento inválido.";
                    return saida;
                }

                long elementoId = BelravelIdInt(elemento.Id);
                List<string> nosDoElemento;
                // The element must have graph nodes even though physical discovery below does not
                // use them; an element missing from ElementNodes returns early.
                if (!graph.ElementNodes.TryGetValue(elementoId, out nosDoElemento) || nosDoElemento == null || nosDoElemento.Count == 0)
                {
                    motivo = "Elemento sem nós no grafo.";
                    return saida;
                }

                // Descoberta física: usa connectors diretos do elemento.
                // Esta busca não depende apenas de ElementNodes/snapping,
                // que podem estar desatualizados quando a fiação é atualizada/recalculada.
                HashSet<long> candidatosFisicosIds = new HashSet<long>();
                try
                {
                    // Connectors come from the MEPCurve connector manager for curves, or from the
                    // family instance MEPModel for fittings. Any other element gets none and
                    // relies only on shared graph nodes.
                    ConnectorSet conectoresDoElemento = null;
                    MEPCurve mepCurveElemento = elemento as MEPCurve;
                    if (mepCurveElemento != null && mepCurveElemento.ConnectorManager != null)
                    {
                        conectoresDoElemento = mepCurveElemento.ConnectorManager.Connectors;
                    }
                    else
                    {
                        FamilyInstance fiElemento = elemento as FamilyInstance;
                        if (fiElemento != null
                            && fiElemento.MEPModel != null
                            && fiElemento.MEPModel.ConnectorManager != null)
                        {
                            conectoresDoElemento = fiElemento.MEPModel.ConnectorManager.Connectors;
                        }
                    }

                    if (conectoresDoElemento != null)
                    {
                        foreach (Connector conectorDoElemento in conectoresDoElemento)
                        {
                            if (conectorDoElemento == null || conectorDoElemento.AllRefs == null)
                                continue;

                            // AllRefs yields the connectors joined to this one. Their owners
                            // become candidates, except the element itself and owners with an id
                            // of zero or below.
                            foreach (Connector conectorRef in conectorDoElemento.AllRefs)
                            {
                                try
                                {
                                    Element dono = conectorRef == null ? null : conectorRef.Owner;
                                    if (dono == null)
                                        continue;

                                    long idDono = BelravelIdInt(dono.Id);
                                    if (idDono > 0 && idDono != elementoId)
                                    {
                                        candidatosFisicosIds.Add(idDono);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

                // Também respeita candidatos que compartilham nós no grafo.
                foreach (string no in nosDoElemento.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    // Node-sharing neighbours go into the same set, so an element found both
                    // physically and through the graph is evaluated once.
                    foreach (KeyValuePair<long, List<string>> par in graph.ElementNodes)
                    {
                        if (par.Key == elementoId || par.Value == null)
                            continue;
                        if (par.Value.Contains(no))
                        {
                            candidatosFisicosIds.Add(par.Key);
                        }
                    }
                }

                List<Tuple<long, List<ConductorSummary>, string>> vizinhosConcordantes =
                    new List<Tuple<long, List<ConductorSummary>, string>>();

                foreach (long vizinhoId in candidatosFisicosIds)
                {
                    try
                    {
                        Element vizinho;
                        // Physically connected owners missing from graph.Elements are skipped, so
                        // physical discovery only adds elements the graph already holds.
                        if (!graph.Elements.TryGetValue(vizinhoId, out vizinho) || vizinho == null)
                            continue;

                        // O vizinho precisa ser um carrier elétrico ou uma conexão/curva de eletroduto.
                        if (!IsRunCarrier(vizinho) && !EhConexaoOuCurvaEletroduto(vizinho))
                            continue;

                        List<ConductorSummary> temp = null;

                        // Preferência: summaries montados diretamente ao atualizar a fiação.
                        try
                        {
                            List<ConductorSummary> tempDiretos;
                            // The direct summaries cache is keyed by element id and is consulted
                            // before rebuilding from the graph.
                            if (_belravelV274SummariesDiretos != null &&
                                _belravelV274SummariesDiretos.TryGetValue(vizinhoId, out tempDiretos) &&
                                tempDiretos != null &&
                                tempDiretos.Count > 0)
                            {
                                temp = ClonarSummariesFiacao(tempDiretos);
                            }
                        }
                        catch
                        {
                        }

                        // Fallback: grafo já populado.
                        if (temp == null || temp.Count == 0)
                        {
                            // Used only when the cache has no non-empty entry for this neighbour.
                            temp = MontarSummariesLevantamentoFiacao(graph, vizinho);
                        }
                        if (temp == null || temp.Count == 0)
                            continue;

                        // Neighbours are compared by this signature, and a blank signature
                        // excludes the neighbour from the vote.
                        string assinatura = BelravelV281AssinaturaSummaries(temp);
                        if (string.IsNullOrWhiteSpace(assinatura))
                            continue;

                        // Each tuple holds the neighbour id, its cloned summaries and its
                        // signature.
                        vizinhosConcordantes.Add(Tuple.Create(vizinhoId, ClonarSummariesFiacao(temp), assinatura));
                    }
                    catch
                    {
                    }
                }

                if (vizinhosConcordantes.Count == 0)
                {
                    motivo = "Nenhum vizinho conectado possui dados técnicos válidos.";
                    return saida;
                }

                // Signatures are grouped ignoring case. A single valid neighbour is enough here,
                // whereas the storage-based method below needs two.
                List<IGrouping<string, Tuple<long, List<ConductorSummary>, string>>> grupos =
                    vizinhosConcordantes
                        .GroupBy(x => x.Item3, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                // Two or more groups mean the neighbours disagree, as at a branch where each side
                // carries a different circuit, so nothing is returned.
                if (grupos.Count != 1)
                {
                    motivo = "Vizinhos conectados possuem circuitos diferentes; recuperação bloqueada para evitar propagação em derivação.";
                    return saida;
                }

                // All members of the group share a signature, so the lowest id is taken only to
                // make the choice deterministic.
                Tuple<long, List<ConductorSummary>, string> escolhido = grupos[0]
                    .OrderBy(x => x.Item1)
                    .FirstOrDefault();

                if (escolhido == null || escolhido.Item2 == null || escolhido.Item2.Count == 0)
                    return saida;

                // The message names the chosen neighbour and how many valid neighbours agreed.
                motivo =
                    "Dados herdados do vizinho conectado ID " +
                    escolhido.Item1.ToString(CultureInfo.InvariantCulture) +
                    "; " + vizinhosConcordantes.Count.ToString(CultureInfo.InvariantCulture) +
                    " vizinho(s) válido(s) concordante(s).";

                return ClonarSummariesFiacao(escolhido.Item2);
            }
            catch (Exception ex)
            {
                // An unexpected failure is reported through motivo, and the empty list is
                // returned.
                motivo = "Erro na recuperação: " + ex.Message;
                return saida;
            }
        }


        // Recuperação direta via Extensible Storage do próprio vizinho.
        // Não reconstrói pelo grafo e não soma ramais paralelos/derivações.
        private List<ConductorSummary> BelravelV293LerSummariesDoStorage(Element elemento)
        {
            // Parses the storage text line by line, splitting on CR or LF and then on tabs. QDC
            // and QDC_ID lines set the current panel name and id. REG3 lines with at least eight
            // fields add conductor counts to a per-panel, per-label summary.
            List<ConductorSummary> saida = new List<ConductorSummary>();

            try
            {
                if (elemento == null)
                    return saida;

                // Schema.Lookup returns null when the schema is not registered in the session, in
                // which case no element can hold the data.
                Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                if (schema == null)
                    return saida;

                Field campo = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                if (campo == null)
                    return saida;

                Entity entidade = elemento.GetEntity(schema);
                // GetEntity gives an invalid entity when the element has no data for this schema.
                if (!entidade.IsValid())
                    return saida;

                string texto = entidade.Get<string>(campo);
                if (string.IsNullOrWhiteSpace(texto))
                    return saida;

                // The text must contain the meta marker somewhere, ignoring case; otherwise it is
                // not treated as this format.
                if (texto.IndexOf(
                    BELRAVEL_FIACAO_QUANT_META,
                    StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return saida;
                }

                // Keys ignore case, so REG3 lines for the same label on the same panel merge into
                // one summary.
                Dictionary<string, ConductorSummary> mapa =
                    new Dictionary<string, ConductorSummary>(
                        StringComparer.OrdinalIgnoreCase);

                // These running defaults apply only to REG3 lines that come after the matching QDC
                // or QDC_ID line, so line order matters.
                string qdcAtual = string.Empty;
                long qdcIdAtual = 0;

                foreach (string rawLinha in
                    texto.Split(
                        new[] { '\r', '\n' },
                        StringSplitOptions.RemoveEmptyEntries))
                {
                    string linha = SafeString(rawLinha).Trim();
                    if (linha.Length == 0)
                        continue;

                    string[] partes = linha.Split('\t');
                    if (partes.Length == 0)
                        continue;

                    if (string.Equals(
                        partes[0],
                        "QDC",
                        StringComparison.OrdinalIgnoreCase) &&
                        partes.Length >= 2)
                    {
                        qdcAtual = SafeString(partes[1]).Trim();
                        continue;
                    }

                    if (string.Equals(
                        partes[0],
                        "QDC_ID",
                        StringComparison.OrdinalIgnoreCase) &&
                        partes.Length >= 2)
                    {
                        // A failed parse sets qdcIdAtual to 0, so a malformed QDC_ID line clears
                        // the current panel id.
                        long.TryParse(
                            SafeString(partes[1]).Trim(),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out qdcIdAtual);
                        continue;
                    }

                    // At least eight fields are required even though only indices one through six
                    // are read.
                    if (!string.Equals(
                        partes[0],
                        "REG3",
                        StringComparison.OrdinalIgnoreCase) ||
                        partes.Length < 8)
                    {
                        continue;
                    }

                    // REG3 <label> <fase|neutro|terra|retorno|paralelo> <seção> <qtd> <quadroId> <quadroNome>
                    string label = SafeString(partes[1]).Trim();
                    string comp = SafeString(partes[2]).Trim();
                    string bitola = SimplifyCableSize(SafeString(partes[3]).Trim());

                    int qtd = 0;
                    // An unparsable or negative quantity becomes 0, and such lines are dropped by
                    // the check below.
                    int.TryParse(
                        SafeString(partes[4]).Trim(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out qtd);
                    qtd = Math.Max(0, qtd);

                    long qdcId = 0;
                    long.TryParse(
                        SafeString(partes[5]).Trim(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out qdcId);

                    string qdcNome = SafeString(partes[6]).Trim();

                    // A REG3 line without its own panel id or name inherits the header values. If
                    // neither is set, the id stays 0 and the name stays blank.
                    if (qdcId <= 0)
                        qdcId = qdcIdAtual;

                    if (string.IsNullOrWhiteSpace(qdcNome))
                        qdcNome = qdcAtual;

                    if (string.IsNullOrWhiteSpace(label) || qtd <= 0)
                        continue;

                    // A panel id of 1234 with label C1 gives the key "1234::C1". The same label
                    // under another panel forms a separate summary.
                    string chaveQuadro =
                        qdcId.ToString(CultureInfo.InvariantCulture) + "::" + label;

                    ConductorSummary item;
                    // A new summary takes the first line's size as both its cable size and its
                    // ground size.
                    if (!mapa.TryGetValue(chaveQuadro, out item) || item == null)
                    {
                        item = new ConductorSummary();
                        item.DisplayLabel = label;
                        item.CableSize = bitola;
                        item.GroundCableSize = bitola;
                        item.PanelElementId = qdcId;
                        item.PanelName = qdcNome;
                        mapa[chaveQuadro] = item;
                    }

                    // Later lines fill a size only while it is still blank, so the first non-blank
                    // size sticks.
                    if (string.IsNullOrWhiteSpace(item.CableSize) &&
                        !string.IsNullOrWhiteSpace(bitola))
                    {
                        item.CableSize = bitola;
                    }

                    if (string.IsNullOrWhiteSpace(item.GroundCableSize) &&
                        !string.IsNullOrWhiteSpace(bitola))
                    {
                        item.GroundCableSize = bitola;
                    }

                    // Any component starting with Fase counts as a phase. Distinct phase names
                    // accumulate in FasesExplicitas, Hot becomes their count, and
                    // PowerParallelPerPhase keeps the largest quantity seen instead of a sum. For
                    // Fase A with quantity 2, then Fase B with quantity 2, this gives "Fase A|Fase
                    // B", Hot 2 and parallel 2.
                    if (comp.StartsWith(
                        "Fase",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        List<string> fases = SafeString(item.FasesExplicitas)
                            .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(x => x.Trim())
                            .Where(x => x.Length > 0)
                            .ToList();

                        if (!fases.Contains(
                            comp,
                            StringComparer.OrdinalIgnoreCase))
                        {
                            fases.Add(comp);
                        }

                        item.FasesExplicitas = string.Join("|", fases);
                        item.Hot = Math.Max(1, fases.Count);
                        item.PowerParallelPerPhase = Math.Max(Math.Max(1, item.PowerParallelPerPhase), qtd);
                    }
                    else if (comp.Equals("Neutro", StringComparison.OrdinalIgnoreCase))
                    {
                        // Neutral, ground, return and parallel counts are summed across lines.
                        // These names must match exactly, ignoring case, and any other component
                        // adds nothing.
                        item.Neutral += qtd;
                    }
                    else if (comp.Equals("Terra", StringComparison.OrdinalIgnoreCase))
                    {
                        // A ground line's size overrides the ground size, so the last non-blank
                        // ground line wins.
                        item.Ground += qtd;

                        if (!string.IsNullOrWhiteSpace(bitola))
                            item.GroundCableSize = bitola;
                    }
                    else if (comp.Equals("Retorno", StringComparison.OrdinalIgnoreCase))
                    {
                        item.Return += qtd;
                    }
                    else if (comp.Equals("Paralelo", StringComparison.OrdinalIgnoreCase))
                    {
                        item.Parallel += qtd;
                    }
                }

                // Summaries whose conductor total is zero are dropped, for example ones that only
                // saw unrecognised components. The rest are ordered by panel id and then by label.
                saida = mapa.Values
                    .Where(x =>
                        x != null &&
                        (x.Hot + x.Neutral + x.Ground + x.Return + x.Parallel) > 0)
                    .OrderBy(x => x.PanelElementId)
                    .ThenBy(x => x.DisplayLabel, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
            }

            // If parsing throws, saida has not been reassigned, so the empty list is returned.
            return saida;
        }

        private List<Element> BelravelV293ObterVizinhosFisicosDiretos(Element elemento)
        {
            // Lists the distinct owners of connectors joined to this element's connectors. It
            // excludes the element itself and owners with an id of zero or below, and keeps only
            // run carriers or conduit fittings and curves.
            List<Element> saida = new List<Element>();

            try
            {
                if (elemento == null)
                    return saida;

                // Connectors are taken the same way as in the signature-based method, from
                // MEPCurve or from the family instance MEPModel.
                ConnectorSet conectores = null;
                MEPCurve mep = elemento as MEPCurve;

                if (mep != null && mep.ConnectorManager != null)
                {
                    conectores = mep.ConnectorManager.Connectors;
                }
                else
                {
                    FamilyInstance fi = elemento as FamilyInstance;
                    if (fi != null &&
                        fi.MEPModel != null &&
                        fi.MEPModel.ConnectorManager != null)
                    {
                        conectores = fi.MEPModel.ConnectorManager.Connectors;
                    }
                }

                if (conectores == null)
                    return saida;

                long elementoId = BelravelIdInt(elemento.Id);

                HashSet<long> vistos = new HashSet<long>();

                foreach (Connector conector in conectores)
                {
                    if (conector == null || conector.AllRefs == null)
                        continue;

                    foreach (Connector refConector in conector.AllRefs)
                    {
                        try
                        {
                            Element dono = refConector?.Owner;
                            if (dono == null)
                                continue;

                            long donoId = BelravelIdInt(dono.Id);

                            if (donoId <= 0 || donoId == elementoId)
                                continue;

                            // The id is marked as seen before the type test, so an owner rejected
                            // once is not examined again through another connector.
                            if (!vistos.Add(donoId))
                                continue;

                            if (!IsRunCarrier(dono) &&
                                !EhConexaoOuCurvaEletroduto(dono))
                            {
                                continue;
                            }

                            // Neighbours appear in the order their connectors are enumerated.
                            saida.Add(dono);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            return saida;
        }

        private List<ConductorSummary> BelravelV293ObterSummariesStorageVizinhosFisicosConcordantes(
            Element elemento,
            out string motivo)
        {
            // Reads storage from every direct physical neighbour and keeps those with non-empty
            // summaries and a signature. Data is returned only when at least two remain and all
            // share one signature.
            motivo = string.Empty;
            List<ConductorSummary> saida = new List<ConductorSummary>();

            try
            {
                List<Element> vizinhos =
                    BelravelV293ObterVizinhosFisicosDiretos(elemento);

                List<Tuple<long, List<ConductorSummary>, string>> vizinhosValidos =
                    new List<Tuple<long, List<ConductorSummary>, string>>();

                foreach (Element vizinho in vizinhos)
                {
                    try
                    {
                        List<ConductorSummary> summaries =
                            BelravelV293LerSummariesDoStorage(vizinho);

                        if (summaries == null || summaries.Count == 0)
                            continue;

                        string assinatura =
                            BelravelV281AssinaturaSummaries(summaries);

                        if (string.IsNullOrWhiteSpace(assinatura))
                            continue;

                        vizinhosValidos.Add(
                            Tuple.Create(
                                (long)BelravelIdInt(vizinho.Id),
                                ClonarSummariesFiacao(summaries),
                                assinatura));
                    }
                    catch
                    {
                    }
                }

                // A single neighbour with storage is not enough, so the end of a run with one
                // stored neighbour recovers nothing.
                if (vizinhosValidos.Count < 2)
                {
                    motivo =
                        "Menos de dois vizinhos físicos com storage técnico válido.";
                    return saida;
                }

                List<IGrouping<string, Tuple<long, List<ConductorSummary>, string>>> grupos =
                    vizinhosValidos
                        .GroupBy(
                            x => x.Item3,
                            StringComparer.OrdinalIgnoreCase)
                        .ToList();

                if (grupos.Count != 1)
                {
                    motivo =
                        "Storages dos vizinhos físicos divergem; cópia bloqueada para evitar mistura de circuitos/QDCs.";
                    return saida;
                }

                // The group is unanimous, so the lowest id just makes the pick deterministic.
                Tuple<long, List<ConductorSummary>, string> escolhido =
                    grupos[0]
                        .OrderBy(x => x.Item1)
                        .FirstOrDefault();

                if (escolhido == null ||
                    escolhido.Item2 == null ||
                    escolhido.Item2.Count == 0)
                {
                    return saida;
                }

                // The ids are sorted as strings, so 100 is listed before 99.
                motivo =
                    vizinhosValidos.Count.ToString(CultureInfo.InvariantCulture) +
                    " vizinhos físicos concordantes por storage. IDs: " +
                    string.Join(
                        ",",
                        vizinhosValidos
                            .Select(x => x.Item1.ToString(CultureInfo.InvariantCulture))
                            .OrderBy(x => x));

                return ClonarSummariesFiacao(escolhido.Item2);
            }
            catch (Exception ex)
            {
                motivo =
                    "Erro ao ler storage dos vizinhos físicos: " +
                    ex.Message;

                // Failures are reported through motivo, and the empty list is returned.
                return saida;
            }
        }

        private List<ConductorSummary> BelravelV296ObterSummariesTrechoMinimoEntreCurvas(
            Element elemento,
            out string motivo)
        {
            // First tries the two-neighbour storage agreement. Failing that, it requires exactly
            // two connected connectors and asks BelravelV296BuscarPrimeiroStoragePorLado for the
            // first storage reached on each side. Data is copied only when both sides carry the
            // same signature.
            motivo = string.Empty;
            List<ConductorSummary> saida = new List<ConductorSummary>();

            try
            {
                // Preferência: se existirem vizinhos físicos diretos com storage técnico, usa-os.
                string motivoVizinhos;
                List<ConductorSummary> resVizinhos =
                    BelravelV293ObterSummariesStorageVizinhosFisicosConcordantes(elemento, out motivoVizinhos);

                // When this path returns nothing, its motivo is discarded and only the fallback's
                // reason is reported.
                if (resVizinhos != null && resVizinhos.Count > 0)
                {
                    motivo = motivoVizinhos;
                    return resVizinhos;
                }

                // Fallback conservador: conexão faltante em trecho delimitado por duas curvas.
                ConnectorSet conectores = null;
                MEPCurve mep = elemento as MEPCurve;

                if (mep != null && mep.ConnectorManager != null)
                {
                    conectores = mep.ConnectorManager.Connectors;
                }
                else
                {
                    FamilyInstance fi = elemento as FamilyInstance;
                    if (fi != null && fi.MEPModel != null && fi.MEPModel.ConnectorManager != null)
                    {
                        conectores = fi.MEPModel.ConnectorManager.Connectors;
                    }
                }

                if (conectores == null)
                {
                    motivo = "Elemento sem conectores para analisar os dois lados.";
                    return saida;
                }

                // Only connected connectors count, so a free end does not stand for a side.
                List<Connector> connected = conectores
                    .Cast<Connector>()
                    .Where(x => x != null && x.IsConnected)
                    .ToList();

                // A tee with three connected connectors, or an element connected on one side only,
                // is rejected here.
                if (connected.Count != 2)
                {
                    motivo = "Recuperação de trecho mínimo exige exatamente dois conectores conectados; encontrados " +
                             connected.Count.ToString(CultureInfo.InvariantCulture) + ".";
                    return saida;
                }

                List<Tuple<long, List<ConductorSummary>, string, string>> candidatos =
                    new List<Tuple<long, List<ConductorSummary>, string, string>>();

                for (int i = 0; i < connected.Count; i++)
                {
                    long donoId;
                    string motivoLado;
                    List<ConductorSummary> ladoSummaries =
                        BelravelV296BuscarPrimeiroStoragePorLado(elemento, connected[i], out donoId, out motivoLado);

                    // The first side without storage stops the search before the second side is
                    // examined, and the message names which side failed.
                    if (ladoSummaries == null || ladoSummaries.Count == 0)
                    {
                        motivo = "Não foi encontrado storage válido no lado " +
                                 (i + 1).ToString(CultureInfo.InvariantCulture) + ". " + motivoLado;
                        return saida;
                    }

                    string assinatura = BelravelV281AssinaturaSummaries(ladoSummaries);
                    if (string.IsNullOrWhiteSpace(assinatura))
                    {
                        motivo = "Storage sem assinatura válida no lado " +
                                 (i + 1).ToString(CultureInfo.InvariantCulture) + ".";
                        return saida;
                    }

                    candidatos.Add(Tuple.Create(
                        donoId,
                        ClonarSummariesFiacao(ladoSummaries),
                        assinatura,
                        motivoLado));
                }

                // Signatures from the two sides are compared ignoring case, and the per-side
                // reasons are joined into the message when they differ.
                if (candidatos.Count != 2 ||
                    !string.Equals(candidatos[0].Item3, candidatos[1].Item3, StringComparison.OrdinalIgnoreCase))
                {
                    motivo = "Os dois lados do trecho mínimo chegam a storages diferentes; cópia bloqueada. " +
                             string.Join(" | ", candidatos.Select(x => x.Item4));
                    return saida;
                }

                motivo = "Trecho mínimo confirmado entre duas curvas. Fontes concordantes: " +
                         candidatos[0].Item1.ToString(CultureInfo.InvariantCulture) + " e " +
                         candidatos[1].Item1.ToString(CultureInfo.InvariantCulture) + ". " +
                         candidatos[0].Item4 + " | " + candidatos[1].Item4;

                // Both sides agree, so the first side's summaries stand for the segment.
                return ClonarSummariesFiacao(candidatos[0].Item2);
            }
            catch (Exception ex)
            {
                // An unexpected failure is reported through motivo, and the empty list is
                // returned.
                motivo = "Erro na recuperação do trecho mínimo: " + ex.Message;
                return saida;
            }
        }

    }
}
