/*
 * Corrects wiring data on the short vertical elements that leave a panel (QDC) by copying values
 * from the conduit fitting or curve next to them, and supplies helpers that pick or filter circuit
 * labels for such elements. The main post-process collects the direct wiring elements visible in a
 * view and keeps the vertical or short ones that touch a panel node, directly or through one
 * neighbour. It scores each fitting beside them that already holds recorded wiring data within 450
 * mm of the exit point, then pairs verticals and fittings one-to-one, lowest score first. Inside a
 * single transaction it clears each chosen vertical's conductor parameters and copies the
 * fitting's mm²/QDC parameters and its extensible-storage JSON. The label helpers use the same
 * graph (node keys per element, adjacency edges, terminals, panel node set) and report why they
 * returned what they did through an out string.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        #region QUANTITATIVO / PROJETO

        // BELRAVEL_V210_COPIA_FORCADA_FIXA_2026:
        // regra fixa: QDC + saída curta vertical com filhos baratos sempre usa os dados reais da curva subida/descida.
        private void BelravelV210PosProcessarVerticaisQdcCopiandoCurvaReal(Document doc, Autodesk.Revit.DB.View view, GraphBuildResult graph)
        {
            // Every stage is wrapped in catches, so a bad element only drops itself; an exception
            // that escapes between Start and Commit leaves the transaction uncommitted, and
            // disposing it rolls the model back.
            try
            {
                // With any input missing nothing is read or written.
                if (doc == null || view == null || graph == null) return;

                // Only elements visible in this view qualify; views, electrical symbols, panels
                // and elements whose name marks them as conduit fittings or curves are excluded,
                // and the rest must be real wiring segments or direct circuits.
                List<Element> diretosVisiveis = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e =>
                        e != null &&
                        !(e is View) &&
                        !IsElectricalSymbol(e) &&
                        !IsPanelLike(e) &&
                        !EhNomeConexaoOuCurvaEletroduto(e) &&
                        IsRealFiacaoSegmentOrDirectCircuit(e))
                    .ToList();

                // No visible wiring elements means no verticals and no candidate fittings, so the
                // method ends before any graph work.
                if (diretosVisiveis.Count == 0) return;

                // Ids of this visible set, with non-positive ids dropped; a neighbour is accepted
                // as a candidate fitting only if its id is in this set, which keeps pairing to
                // elements shown in the view.
                HashSet<long> diretosIds = new HashSet<long>(
                    diretosVisiveis.Select(e => (long)BelravelIdInt(e.Id)).Where(id => id > 0));

                // Panel node keys are computed once and reused for every vertical and every
                // neighbour test below.
                HashSet<string> panelNodes = BelravelV194PanelNodes(graph);

                // All candidate pairs across all verticals are gathered first, so the final choice
                // compares scores globally rather than per vertical.
                List<BelravelV210ParVerticalCurva> pares = new List<BelravelV210ParVerticalCurva>();

                foreach (Element vertical in diretosVisiveis)
                {
                    // A failure while examining one vertical skips only that vertical.
                    try
                    {
                        if (vertical == null) continue;
                        if (EhConexaoOuCurvaEletroduto(vertical)) continue;

                        // Only steep runs or short exits go on; see the helper below for the
                        // thresholds.
                        if (!BelravelV204ElementoEhVerticalOuSaidaCurta(vertical))
                            continue;

                        long verticalId = BelravelIdInt(vertical.Id);
                        if (verticalId <= 0) continue;

                        // Missing graph entries become an empty list; blank keys are dropped and
                        // duplicates removed ignoring case, and a vertical with no nodes is
                        // skipped.
                        List<string> nodesVertical = null;
                        graph.ElementNodes.TryGetValue(verticalId, out nodesVertical);
                        nodesVertical = (nodesVertical ?? new List<string>())
                            .Where(n => !string.IsNullOrWhiteSpace(n))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        if (nodesVertical.Count == 0) continue;

                        // A vertical counts as panel-side if one of its own nodes is a panel node,
                        // or, in the loop below, if an element sharing one of its nodes touches a
                        // panel.
                        bool verticalTocaPainel = nodesVertical.Any(n => panelNodes.Contains(n));
                        bool verticalTemVizinhoDiretoTocandoPainel = false;

                        // The search stops at the first neighbouring element found touching a
                        // panel; edges owned by the vertical itself are ignored.
                        foreach (string nodeVertical in nodesVertical)
                        {
                            if (string.IsNullOrWhiteSpace(nodeVertical)) continue;
                            if (graph.Adjacency == null || !graph.Adjacency.ContainsKey(nodeVertical)) continue;
                            if (graph.Adjacency[nodeVertical] == null) continue;

                            foreach (AdjEdge edge in graph.Adjacency[nodeVertical])
                            {
                                if (edge == null) continue;
                                if (edge.OwnerElementId == verticalId) continue;

                                if (BelravelV194ElementoTocaPainel(graph, edge.OwnerElementId, panelNodes))
                                {
                                    verticalTemVizinhoDiretoTocandoPainel = true;
                                    break;
                                }
                            }

                            if (verticalTemVizinhoDiretoTocandoPainel)
                                break;
                        }

                        // Verticals with no panel contact at either level are not QDC exits and
                        // get no pair.
                        if (!verticalTocaPainel && !verticalTemVizinhoDiretoTocandoPainel)
                            continue;

                        // Distances to candidate fittings are measured from this exit point,
                        // computed from the panel nodes and the vertical's own nodes.
                        XYZ pontoSaidaVertical = BelravelV208ObterPontoSaidaVerticalQdc(graph, vertical, panelNodes, nodesVertical);
                        // Neighbour ids seen for this vertical; one fitting reached through
                        // several shared nodes is evaluated only once.
                        HashSet<long> vizinhosIds = new HashSet<long>();

                        foreach (string nodeVertical in nodesVertical)
                        {
                            if (string.IsNullOrWhiteSpace(nodeVertical)) continue;
                            if (graph.Adjacency == null || !graph.Adjacency.ContainsKey(nodeVertical)) continue;
                            if (graph.Adjacency[nodeVertical] == null) continue;

                            foreach (AdjEdge edge in graph.Adjacency[nodeVertical])
                            {
                                try
                                {
                                    if (edge == null) continue;
                                    if (edge.OwnerElementId == verticalId) continue;

                                    long curvaId = edge.OwnerElementId;
                                    if (curvaId <= 0) continue;
                                    // The id is marked as seen before the filters below, so a
                                    // neighbour rejected once is not tested again through another
                                    // node.
                                    if (vizinhosIds.Contains(curvaId)) continue;
                                    vizinhosIds.Add(curvaId);

                                    if (!diretosIds.Contains(curvaId))
                                        continue;

                                    Element curva = null;
                                    // The fitting must be an element known to the graph so its own
                                    // nodes can be read later.
                                    if (graph.Elements == null || !graph.Elements.TryGetValue(curvaId, out curva) || curva == null)
                                        continue;

                                    if (!EhConexaoOuCurvaEletroduto(curva))
                                        continue;

                                    // A fitting without recorded wiring data has nothing real to
                                    // copy and is skipped.
                                    if (!BelravelV210TemDadosFiacaoGravados(curva))
                                        continue;

                                    // double.MaxValue is the value that marks an unavailable
                                    // distance; when the distance from the exit point is
                                    // unavailable, the smallest distance between the two elements
                                    // is used instead, and if both are unavailable the fitting is
                                    // dropped.
                                    double distanciaSaidaVerticalFt = BelravelV208DistanciaMinimaDePontoAElementoFt(pontoSaidaVertical, curva);
                                    double distanciaGeralFt = BelravelV206DistanciaMinimaEntrePontosDoElementoFt(vertical, curva);

                                    if (distanciaSaidaVerticalFt == double.MaxValue)
                                        distanciaSaidaVerticalFt = distanciaGeralFt;

                                    if (distanciaSaidaVerticalFt == double.MaxValue)
                                        continue;

                                    // QDC real fica um pouco acima do ponto fino de elevação por causa das medidas menu lateral/horizontal.
                                    if (distanciaSaidaVerticalFt > MmToFeet(450.0))
                                        continue;

                                    // Counts node keys the fitting shares with the vertical; if
                                    // reading them fails the count stays 0 and the pair only takes
                                    // the score penalty below.
                                    int sharedNodesComVertical = 0;
                                    try
                                    {
                                        List<string> nodesCurva = null;
                                        graph.ElementNodes.TryGetValue(curvaId, out nodesCurva);
                                        nodesCurva = (nodesCurva ?? new List<string>())
                                            .Where(n => !string.IsNullOrWhiteSpace(n))
                                            .Distinct(StringComparer.OrdinalIgnoreCase)
                                            .ToList();

                                        foreach (string n in nodesCurva)
                                        {
                                            if (nodesVertical.Contains(n, StringComparer.OrdinalIgnoreCase))
                                                sharedNodesComVertical++;
                                        }
                                    }
                                    catch { }

                                    // Feet to millimetres (304.8 mm per foot), so the score
                                    // weights below act on millimetres.
                                    double saidaMm = distanciaSaidaVerticalFt * 304.8;
                                    // 999999 mm stands in for an unavailable general distance,
                                    // which can happen only when the exit-point distance was
                                    // available.
                                    double geralMm = distanciaGeralFt == double.MaxValue ? 999999.0 : distanciaGeralFt * 304.8;

                                    // Lower is better and the exit distance dominates: exit 100
                                    // mm, general 50 mm, one shared node gives 100000 + 1000 + 0 =
                                    // 101000; the same pair with no shared node gives 111000, so
                                    // lacking a shared node costs as much as 10 mm more exit
                                    // distance.
                                    double score =
                                        saidaMm * 1000.0 +
                                        geralMm * 20.0 +
                                        Math.Max(0, 1 - sharedNodesComVertical) * 10000.0;

                                    // Motivo only carries the measured values into the diagnostic
                                    // calls; it has no effect on the choice.
                                    pares.Add(new BelravelV210ParVerticalCurva
                                    {
                                        Vertical = vertical,
                                        Curva = curva,
                                        Score = score,
                                        Motivo = "V210_CANDIDATO_POSPROCESSO; DistSaidaMm=" + saidaMm.ToString("0.###", CultureInfo.InvariantCulture) +
                                                 "; DistGeralMm=" + geralMm.ToString("0.###", CultureInfo.InvariantCulture) +
                                                 "; SharedNodes=" + sharedNodesComVertical.ToString(CultureInfo.InvariantCulture) +
                                                 "; TocaPainel=" + verticalTocaPainel.ToString() +
                                                 "; VizinhoTocaPainel=" + verticalTemVizinhoDiretoTocandoPainel.ToString()
                                    });
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }

                // No candidates means no transaction is opened and nothing changes.
                if (pares.Count == 0)
                {
                    BelravelV210DiagCopiaReal("SEM_CANDIDATOS", null, null, "Nenhum par vertical-curva encontrado para pós-processo.");
                    return;
                }

                List<BelravelV210ParVerticalCurva> escolhidos = new List<BelravelV210ParVerticalCurva>();
                HashSet<long> usadosVertical = new HashSet<long>();
                HashSet<long> usadosCurva = new HashSet<long>();

                // Greedy one-to-one choice in ascending score; OrderBy is stable, so equal scores
                // keep the order the pairs were found in.
                foreach (BelravelV210ParVerticalCurva p in pares.OrderBy(p => p.Score))
                {
                    try
                    {
                        if (p == null || p.Vertical == null || p.Curva == null) continue;

                        long verticalId = BelravelIdInt(p.Vertical.Id);
                        long curvaId = BelravelIdInt(p.Curva.Id);

                        if (verticalId <= 0 || curvaId <= 0) continue;

                        // Because pairs arrive cheapest first, the pair a vertical already got is
                        // its lowest-scoring one, and later pairs for it are refused.
                        if (usadosVertical.Contains(verticalId))
                        {
                            BelravelV210DiagCopiaReal("RECUSOU_VERTICAL_JA_PAREADO", p.Vertical, p.Curva, p.Motivo);
                            continue;
                        }

                        // Em QDC, na prática cada curva QDC visível serve para um único elemento vertical/sem saída.
                        // Usar a mesma curva de novo em outro vertical pertencente ao mesmo cluster infla painel.
                        if (usadosCurva.Contains(curvaId))
                        {
                            BelravelV210DiagCopiaReal("RECUSOU_CURVA_JA_USADA_REGRA_FIXA", p.Vertical, p.Curva, p.Motivo);
                            continue;
                        }

                        // Both ends are marked only after both checks pass, so a refused pair does
                        // not block its fitting or vertical for later pairs.
                        usadosVertical.Add(verticalId);
                        usadosCurva.Add(curvaId);
                        escolhidos.Add(p);
                    }
                    catch { }
                }

                // All candidates can be refused only if every pair failed the id checks; then no
                // transaction is opened.
                if (escolhidos.Count == 0) return;

                // One transaction covers every copy; Revit lets a Transaction start only when no
                // other transaction is open on the document, so the caller must not hold one.
                using (Transaction tBelravel = new Transaction(doc, "BELRAVEL - Corrigir verticais do QDC pela curva real"))
                {
                    tBelravel.Start();

                    foreach (BelravelV210ParVerticalCurva p in escolhidos)
                    {
                        // A failed copy is reported and skipped, and the transaction still commits
                        // the pairs that succeeded.
                        try
                        {
                            // The copy clears the vertical first and then writes values, so it
                            // needs the open transaction above.
                            bool aplicou = BelravelV210CopiarDadosReaisDaCurvaParaVertical(p.Curva, p.Vertical);

                            BelravelV210DiagCopiaReal(
                                aplicou ? "APLICOU_COPIA_REAL_POSPROCESSO" : "FALHOU_COPIA_REAL_POSPROCESSO",
                                p.Vertical,
                                p.Curva,
                                p.Motivo);
                        }
                        catch (Exception exP)
                        {
                            BelravelV210DiagCopiaReal(
                                "ERRO_COPIA_REAL_POSPROCESSO",
                                p.Vertical,
                                p.Curva,
                                exP.GetType().Name + ": " + exP.Message + "; " + p.Motivo);
                        }
                    }

                    // Commit happens even when every copy reported failure, keeping the clearing
                    // done inside the copy.
                    tBelravel.Commit();
                }
            }
            catch (Exception ex)
            {
                // Errors here cover graph reading and the transaction itself; nothing is rethrown
                // to the caller.
                BelravelV210DiagCopiaReal("ERRO_GERAL", null, null, ex.GetType().Name + ": " + ex.Message);
            }
        }

        private bool BelravelV210TemDadosFiacaoGravados(Element e)
        {
            // Checks two sources in order: a JSON string in the fiação extensible-storage field
            // that contains the text REG (case-insensitive), then any parameter whose name
            // contains mm² or mm2 holding a non-zero integer, a double above 1e-7 in magnitude, or
            // a non-blank string.
            try
            {
                if (e == null) return false;

                // Lookup returns null when the schema is not loaded in this session, and the check
                // then falls through to the parameters.
                Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                if (schema != null)
                {
                    Field f = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                    if (f != null)
                    {
                        Entity ent = e.GetEntity(schema);
                        // GetEntity returns an invalid entity when the element stores nothing
                        // under this schema, so the value is read only after IsValid.
                        if (ent.IsValid())
                        {
                            string json = ent.Get<string>(f);
                            if (!string.IsNullOrWhiteSpace(json) && json.IndexOf("REG", StringComparison.OrdinalIgnoreCase) >= 0)
                                return true;
                        }
                    }
                }

                // fallback: parâmetro visível de lançamento com mm²
                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null) continue;

                        string nome = p.Definition.Name ?? "";
                        if (nome.IndexOf("mm²", StringComparison.OrdinalIgnoreCase) < 0 &&
                            nome.IndexOf("mm2", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        // Only integer, double and string storage are checked; parameters stored
                        // as element ids or with no storage never count.
                        if (p.StorageType == StorageType.Integer)
                        {
                            if (p.AsInteger() != 0) return true;
                        }
                        else if (p.StorageType == StorageType.Double)
                        {
                            if (Math.Abs(p.AsDouble()) > 0.0000001) return true;
                        }
                        else if (p.StorageType == StorageType.String)
                        {
                            if (!string.IsNullOrWhiteSpace(p.AsString())) return true;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // False on null input, on no matching data, or when any error was caught.
            return false;
        }

        private bool BelravelV210CopiarDadosReaisDaCurvaParaVertical(Element curva, Element vertical)
        {
            // Reports whether anything real was written; the clearing step alone does not set it,
            // so a false result can still leave the vertical's conductor parameters cleared.
            bool copiou = false;

            try
            {
                if (curva == null || vertical == null) return false;

                // Sempre zera antes de aplicar real. Assim sobra 120 aproximado desaparece e, se o parâmetro real for 0,
                // o elemento fica vazio como esperado.
                try { ZerarParametrosCondutoresFiacaoVisiveis(vertical); } catch { }

                // Parameters are matched between the two elements by name alone.
                foreach (Parameter pOrigem in curva.Parameters)
                {
                    try
                    {
                        if (pOrigem == null || pOrigem.Definition == null) continue;

                        string nome = pOrigem.Definition.Name ?? "";

                        bool ehParametroMm =
                            nome.IndexOf("mm²", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nome.IndexOf("mm2", StringComparison.OrdinalIgnoreCase) >= 0;

                        // Any name containing QDC, ignoring case, qualifies, which already covers
                        // the two exact names tested first.
                        bool ehParametroQdc =
                            nome.Equals("BELRAVEL_QDC", StringComparison.OrdinalIgnoreCase) ||
                            nome.Equals("BELRAVEL_QDC_ID", StringComparison.OrdinalIgnoreCase) ||
                            nome.IndexOf("QDC", StringComparison.OrdinalIgnoreCase) >= 0;

                        if (!ehParametroMm && !ehParametroQdc)
                            continue;

                        // The vertical must have a writable parameter with the same name; missing
                        // or read-only ones are skipped without error.
                        Parameter pDestino = vertical.LookupParameter(nome);
                        if (pDestino == null || pDestino.IsReadOnly) continue;

                        // Values are copied only when both sides use the same storage type; a
                        // mismatch is skipped and does not set copiou.
                        if (pOrigem.StorageType == StorageType.Integer && pDestino.StorageType == StorageType.Integer)
                        {
                            pDestino.Set(pOrigem.AsInteger());
                            copiou = true;
                        }
                        else if (pOrigem.StorageType == StorageType.Double && pDestino.StorageType == StorageType.Double)
                        {
                            pDestino.Set(pOrigem.AsDouble());
                            copiou = true;
                        }
                        else if (pOrigem.StorageType == StorageType.String && pDestino.StorageType == StorageType.String)
                        {
                            // A null source string is written as empty, which also clears the
                            // target.
                            pDestino.Set(pOrigem.AsString() ?? string.Empty);
                            copiou = true;
                        }
                    }
                    catch { }
                }
                try
                {
                    // Besides the parameters, the fiação JSON stored on the fitting is copied as a
                    // new entity, replacing any entity the vertical held under this schema.
                    Schema schemaLev = ObterOuCriarSchemaLevantamentoFiacao();
                    if (schemaLev != null)
                    {
                        Field fLev = schemaLev.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                        if (fLev != null)
                        {
                            Entity entLev = curva.GetEntity(schemaLev);
                            if (entLev.IsValid())
                            {
                                string jsonLev = entLev.Get<string>(fLev);
                                Entity novoLev = new Entity(schemaLev);
                                novoLev.Set<string>(fLev, jsonLev ?? string.Empty);
                                vertical.SetEntity(novoLev);
                                // An empty JSON is still written to the vertical but does not
                                // count as copied data.
                                if (!string.IsNullOrWhiteSpace(jsonLev))
                                    copiou = true;
                            }
                        }
                    }
                }
                catch { }

            }
            catch { }

            // True when at least one parameter was set or a non-blank JSON was copied.
            return copiou;
        }

        private void BelravelV210DiagCopiaReal(string etapa, Element vertical, Element curva, string motivo)
        {
            // Diagnóstico desativado nesta versão BELRAVEL. Mantido apenas como ponto de compatibilidade.
        }

        private bool BelravelV204ElementoEhVerticalOuSaidaCurta(Element elemento)
        {
            // True for steep runs or short pieces: a rise over 80 mm that is at least 1.5 times
            // the horizontal offset (300 mm up over 100 mm across qualifies, since 300 ≥ 150), or
            // any curve no longer than 900 mm in any direction; a flat 1000 mm run fails both, and
            // elements without a location curve are never vertical.
            try
            {
                if (elemento == null) return false;

                LocationCurve lc = elemento.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    XYZ p0 = lc.Curve.GetEndPoint(0);
                    XYZ p1 = lc.Curve.GetEndPoint(1);

                    if (p0 != null && p1 != null)
                    {
                        double dx = p1.X - p0.X;
                        double dy = p1.Y - p0.Y;
                        double dz = p1.Z - p0.Z;

                        double horizontal = Math.Sqrt(dx * dx + dy * dy);
                        double vertical = Math.Abs(dz);

                        // Condutora vertical/saída de teto normalmente tem grande variação Z
                        // em relação ao deslocamento horizontal.
                        if (vertical > MmToFeet(80.0) && vertical >= horizontal * 1.50)
                            return true;

                        // Saída curta residual também é coerente com cluster QDC de abertura/desligamento.
                        double comprimento = lc.Curve.Length;
                        // Zero length is excluded, so degenerate curves that failed the slope test
                        // stay false.
                        if (comprimento > 0 && comprimento <= MmToFeet(900.0))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        private void BelravelV204DiagCopiaTotal(
            string etapa,
            Element elemento,
            Element curvaFonte,
            List<string> labelsAntes,
            List<string> labelsDepois,
            string motivo)
        {
            // Diagnóstico desativado nesta versão BELRAVEL. Mantido apenas como ponto de compatibilidade.
        }
        private Element BelravelV203ObterElementoFonteResumo(GraphBuildResult graph, Element elementoAtual)
        {
            // Follows the owner-to-source map kept in _belravelV203QdcSummarySourceByOwner; the
            // given element comes back unchanged when the map is absent, the id is non-positive,
            // no entry exists, the entry points to itself or to a non-positive id, or the source
            // is not in the graph.
            try
            {
                if (graph == null || elementoAtual == null || _belravelV203QdcSummarySourceByOwner == null)
                    return elementoAtual;

                long ownerId = BelravelIdInt(elementoAtual.Id);
                if (ownerId <= 0) return elementoAtual;

                long sourceId;
                if (!_belravelV203QdcSummarySourceByOwner.TryGetValue(ownerId, out sourceId))
                    return elementoAtual;

                if (sourceId <= 0 || sourceId == ownerId)
                    return elementoAtual;

                Element source;
                if (graph.Elements != null && graph.Elements.TryGetValue(sourceId, out source) && source != null)
                    return source;
            }
            catch { }

            return elementoAtual;
        }
        private List<string> BelravelV200LabelsDaCurvaImediataNaSaidaQdc(
            GraphBuildResult graph,
            Element elemento,
            long ownerId,
            List<string> labelsAtuais,
            List<string> nodesAtuais,
            HashSet<string> panelNodes,
            string etapa,
            out long curvaEscolhidaId,
            out List<string> nodesCurvaEscolhida,
            out string motivo)
        {
            // Out values are set first so every return path, including errors, leaves them
            // defined; null means no label set was inherited and motivo says why.
            curvaEscolhidaId = -1;
            nodesCurvaEscolhida = new List<string>();
            motivo = "V200: não encontrou curva/conexão imediata válida.";

            try
            {
                // Both the element's labels and its node keys are needed; without them there is no
                // set to compare against and no edges to follow.
                if (graph == null || elemento == null || labelsAtuais == null || labelsAtuais.Count == 0 || nodesAtuais == null || nodesAtuais.Count == 0)
                {
                    motivo = "V200: dados insuficientes para buscar curva imediata.";
                    return null;
                }

                // Labels are trimmed and compared ignoring case, matching the normalisation
                // applied to the fitting's labels below.
                HashSet<string> labelsSet = new HashSet<string>(
                    labelsAtuais.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()),
                    StringComparer.OrdinalIgnoreCase);

                if (labelsSet.Count == 0)
                {
                    motivo = "V200: labels atuais vazios.";
                    return null;
                }

                // Only a strictly lower score replaces the best, so among equal scores the first
                // fitting met, in node then edge order, wins.
                List<string> melhorLabels = null;
                int melhorScore = int.MaxValue;
                HashSet<long> visitados = new HashSet<long>();

                foreach (string node in nodesAtuais)
                {
                    if (string.IsNullOrWhiteSpace(node)) continue;
                    if (!graph.Adjacency.ContainsKey(node)) continue;
                    if (graph.Adjacency[node] == null) continue;

                    foreach (AdjEdge edge in graph.Adjacency[node])
                    {
                        try
                        {
                            if (edge == null) continue;
                            if (edge.OwnerElementId == ownerId) continue;

                            long curvaId = edge.OwnerElementId;
                            if (curvaId <= 0) continue;
                            // Each neighbouring element is examined once even when it shares
                            // several nodes with this element.
                            if (visitados.Contains(curvaId)) continue;
                            visitados.Add(curvaId);

                            Element curva;
                            if (!graph.Elements.TryGetValue(curvaId, out curva) || curva == null)
                                continue;

                            if (!EhConexaoOuCurvaEletroduto(curva))
                                continue;

                            // Panels and terminal devices are never used as the label source, even
                            // when their geometry passes the fitting test.
                            if (IsPanelLike(curva) || IsTerminalDevice(curva))
                                continue;

                            List<string> nodesVizinho;
                            graph.ElementNodes.TryGetValue(curvaId, out nodesVizinho);
                            nodesVizinho = (nodesVizinho ?? new List<string>())
                                .Where(x => !string.IsNullOrWhiteSpace(x))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            // Curva do cluster/painel direto não serve como fonte da saída.
                            if (nodesAtuais.Count == nodesVizinho.Count &&
                                nodesAtuais.All(x => nodesVizinho.Contains(x, StringComparer.OrdinalIgnoreCase)))
                                continue;

                            SegmentAnalysisResult analise = null;
                            try
                            {
                                // A failing or empty segment analysis is treated as a fitting with
                                // no labels and skipped.
                                analise = AnalyzeSelectedSegmentStrict(graph, curva);
                            }
                            catch { }

                            if (analise == null || analise.FinalLabels == null)
                                continue;

                            List<string> labelsCurva = analise.FinalLabels
                                .Where(x => !string.IsNullOrWhiteSpace(x))
                                .Select(x => x.Trim())
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            if (labelsCurva.Count == 0)
                                continue;

                            // A curva da saída normalmente tem MENOS labels do que o vertical.
                            if (labelsCurva.Count >= labelsSet.Count)
                                continue;

                            // Labels outside the element's own set are allowed, but cost a penalty
                            // below instead of excluding the fitting.
                            bool subconjuntoExato = labelsCurva.All(x => labelsSet.Contains(x));

                            int sharedNodes = 0;
                            foreach (string n in nodesVizinho)
                            {
                                if (nodesAtuais.Contains(n, StringComparer.OrdinalIgnoreCase))
                                    sharedNodes++;
                            }

                            // Fewer labels, more shared nodes (up to two) and an exact subset win:
                            // two labels, one shared node, exact subset gives 200 + 50 + 0 = 250,
                            // while one label, no shared node, not a subset gives 100 + 100 + 35 =
                            // 235 and is chosen; touching a panel adds 1000.
                            int score = labelsCurva.Count * 100;
                            score += Math.Max(0, 2 - sharedNodes) * 50;
                            if (!subconjuntoExato) score += 35;

                            // Curva com ponta no painel é penalizada como fonte.
                            if (BelravelV194ElementoTocaPainel(graph, curvaId, panelNodes))
                                score += 1000;

                            if (score < melhorScore)
                            {
                                melhorScore = score;
                                melhorLabels = labelsCurva;
                                curvaEscolhidaId = curvaId;
                                nodesCurvaEscolhida = nodesVizinho;
                                motivo =
                                    "V201: vertical/cluster QDC herdou labels da curva imediata. " +
                                    "SubsetExato=" + subconjuntoExato.ToString() +
                                    "; Score=" + score.ToString(CultureInfo.InvariantCulture);
                            }
                        }
                        catch { }
                    }
                }

                // Returns the normalised label list of the winning fitting; its id and nodes were
                // set in the out values when it won.
                if (melhorLabels != null && melhorLabels.Count > 0)
                    return melhorLabels;

                motivo = "V200: nenhuma curva imediata com labels menores e subconjunto exato.";
                return null;
            }
            catch (Exception ex)
            {
                motivo = "V200_ERRO: " + ex.GetType().Name + " - " + ex.Message;
                return null;
            }
        }

        private List<string> BelravelV199FiltrarLabelsPorCaminhoCircuitoSeguro(
            GraphBuildResult graph,
            Element elemento,
            List<string> labelsOriginais,
            string etapa,
            out bool aplicado,
            out string motivo)
        {
            // Keeps a label unless path evidence shows the element is off that circuit: for each
            // label, up to 24 terminals carrying it are tried, and the helper is asked for paths
            // from the panel to each terminal with a limit of 8.
            aplicado = false;
            motivo = "";

            // Trimmed, distinct labels in their original order; every fallback below returns this
            // list, so callers get input order unless filtering applies.
            List<string> originais = (labelsOriginais ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            try
            {
                // The checks below need at least six labels, so elements with fewer never change.
                if (graph == null || elemento == null || originais.Count < 2)
                {
                    motivo = "V199: sem grafo/elemento ou poucos labels.";
                    return originais;
                }

                long ownerId = BelravelIdInt(elemento.Id);
                if (ownerId <= 0)
                {
                    motivo = "V199: ownerId inválido.";
                    return originais;
                }

                if (graph.Terminals == null || graph.Terminals.Count == 0)
                {
                    motivo = "V199: graph.Terminals vazio.";
                    return originais;
                }

                if (originais.Count < 6)
                {
                    motivo = "V199: poucos labels; não aplica caminho.";
                    return originais;
                }

                List<string> mantidos = new List<string>();
                List<string> removidos = new List<string>();

                int avaliados = 0;
                int semTerminal = 0;
                int semCaminho = 0;

                foreach (string label in originais)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(label)) continue;

                        // Only terminals whose label matches and that have node keys can yield a
                        // path.
                        List<TerminalAttachment> terminais = (graph.Terminals ?? new List<TerminalAttachment>())
                            .Where(t => t != null)
                            .Where(t => !string.IsNullOrWhiteSpace(t.Label))
                            .Where(t => StringEquals(t.Label.Trim(), label.Trim()))
                            .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                            .Take(24)
                            .ToList();

                        // A label with no usable terminal cannot be judged and is kept; it is not
                        // counted as evaluated.
                        if (terminais.Count == 0)
                        {
                            semTerminal++;
                            // Sem terminal associado não podemos inferir. Preferir manter.
                            mantidos.Add(label);
                            continue;
                        }

                        avaliados++;

                        bool algumCaminhoContemCurvaAtual = false;
                        bool algumCaminhoExistia = false;

                        foreach (TerminalAttachment term in terminais)
                        {
                            // One path through this element for one terminal is enough to keep the
                            // label, and the loops stop there.
                            List<PathSearchResult> achados = BelravelV199CaminhosPainelTerminalLimitados(graph, term, ownerId, 8);
                            if (achados != null && achados.Count > 0)
                                algumCaminhoExistia = true;

                            foreach (PathSearchResult pr in achados)
                            {
                                if (pr != null && pr.OwnerPath != null && PathContainsOwner(pr.OwnerPath, ownerId))
                                {
                                    algumCaminhoContemCurvaAtual = true;
                                    break;
                                }
                            }

                            if (algumCaminhoContemCurvaAtual)
                                break;
                        }

                        // A label is removed only when paths were found and none of them passes
                        // through this element; a label with no path at all is kept.
                        if (algumCaminhoContemCurvaAtual)
                        {
                            mantidos.Add(label);
                        }
                        else if (!algumCaminhoExistia)
                        {
                            semCaminho++;
                            // Não achou rota válida. Por segurança, manter para evitar perda por falso negativo.
                            mantidos.Add(label);
                        }
                        else
                        {
                            removidos.Add(label);
                        }
                    }
                    catch
                    {
                        // Any error while judging a label keeps it.
                        mantidos.Add(label);
                    }
                }

                // Natural ordering applies only to the filtered result, and only that result is
                // returned sorted.
                mantidos = mantidos
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, new NaturalLabelComparer())
                    .ToList();

                removidos = removidos
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, new NaturalLabelComparer())
                    .ToList();

                // When no label reached the path test, the filter had no evidence and returns the
                // input list.
                if (avaliados == 0)
                {
                    motivo = "V199: nenhum label avaliado por caminho; manteve original.";
                    return originais;
                }

                if (removidos.Count == 0)
                {
                    motivo =
                        "V199: caminho não removeu labels. Avaliados=" + avaliados.ToString(CultureInfo.InvariantCulture) +
                        "; semTerminal=" + semTerminal.ToString(CultureInfo.InvariantCulture) +
                        "; semCaminho=" + semCaminho.ToString(CultureInfo.InvariantCulture) + ".";
                    return originais;
                }

                // Removing every label is refused; the input list is returned and the labels that
                // would have gone are listed in motivo.
                if (mantidos.Count == 0)
                {
                    motivo =
                        "V199: filtro zeraria labels; manteve original por segurança. " +
                        "Removeria=" + string.Join(" / ", removidos);
                    return originais;
                }

                // aplicado is true only on this path, where at least one label was removed and at
                // least one kept.
                aplicado = true;
                motivo =
                    "V199: removidos por caminho painel-terminal: " +
                    string.Join(" / ", removidos) +
                    ". Mantidos: " + string.Join(" / ", mantidos) + ".";

                return mantidos;
            }
            catch (Exception ex)
            {
                aplicado = false;
                motivo = "V199_ERRO: " + ex.GetType().Name + " - " + ex.Message;
                return originais;
            }
        }
        #endregion
    }
}
