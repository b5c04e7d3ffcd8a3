/*
 * Supports wiring diagnostics for conduits in a Revit command. It walks one side of a conduit run
 * to find the first element with conductor summaries in Extensible Storage. It builds
 * order-independent signatures and copies of summary lists, and classifies elements as conduit
 * fittings or pull boxes by their category and name text. It also assembles fixed-column
 * diagnostic rows. DetalharDiagnosticoEletroduto writes text with "Graph=" and "Nodes=" segments,
 * which AdicionarDiagnosticoGravacaoFiacao parses back out of its observacao argument. The
 * per-element columns read the graph and document from the fields _belravelV283DiagGraph and
 * _belravelV283DiagDoc, so these must be set first for node-based columns to be filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        // ============================================================
        // V296 — BUSCA DO PRIMEIRO STORAGE AO LONGO DE UM LADO
        // ------------------------------------------------------------
        // Segue a partir do conector de origem pelos eletrodutos/curvas
        // até encontrar um elemento com summaries gravados no Storage.
        // A busca para em derivações/ramificações e após 8 saltos.
        private List<ConductorSummary> BelravelV296BuscarPrimeiroStoragePorLado(
            Element origem,
            Connector conectorOrigem,
            out long fonteId,
            out string caminhoTexto)
        {
            // The outputs are reset first, so every early return or caught error reports fonteId 0
            // and an empty list; fonteId is only set when a source is actually found.
            fonteId = 0L;
            caminhoTexto = string.Empty;
            var vazio = new List<ConductorSummary>();

            try
            {
                long origemId = BelravelIdInt(origem.Id);
                // Each queue item holds the element to inspect, the id of the element it was
                // reached from (used to avoid walking back), its hop count from the origin, and
                // the id path so far.
                var fila = new Queue<Tuple<Element, long, int, List<long>>>();
                // The origin is marked visited up front, so no chain can loop back into it.
                var visitados = new HashSet<long> { origemId };

                if (conectorOrigem == null || conectorOrigem.AllRefs == null)
                    return vazio;

                // Only elements attached to this one connector seed the search, which keeps it on
                // one side of the origin; every seed starts at depth 1 with path [origin,
                // neighbour].
                foreach (Connector refCon in conectorOrigem.AllRefs)
                {
                    Element vizinho = refCon?.Owner;
                    if (vizinho == null)
                        continue;

                    long vizinhoId = BelravelIdInt(vizinho.Id);
                    // Ids that are not positive, the origin itself, and ids already queued through
                    // another reference are skipped.
                    if (vizinhoId > 0L && vizinhoId != origemId && visitados.Add(vizinhoId))
                        fila.Enqueue(Tuple.Create(vizinho, origemId, 1, new List<long> { origemId, vizinhoId }));
                }

                // Each dequeued element enqueues at most one successor, so every seed grows a
                // single chain; chains from different seeds advance in turn, and the nearest
                // storage by hop count wins.
                while (fila.Count > 0)
                {
                    var item = fila.Dequeue();
                    Element atual = item.Item1;
                    long anteriorId = item.Item2;
                    int profundidade = item.Item3;
                    List<long> caminho = item.Item4;

                    // Storage is checked before the depth and type filters, so an element at depth
                    // 8 or a non-conduit element can still be the source. Example: origin 100,
                    // conduit 200 without data, fitting 300 with summaries gives fonteId 300 and
                    // "Caminho=100>200>300".
                    List<ConductorSummary> summaries = BelravelV293LerSummariesDoStorage(atual);
                    if (summaries != null && summaries.Count > 0)
                    {
                        fonteId = BelravelIdInt(atual.Id);
                        caminhoTexto = "Caminho=" + string.Join(">", caminho.Select(x => x.ToString(CultureInfo.InvariantCulture)));
                        return summaries;
                    }

                    // Elements at depth 8 are inspected but not expanded, which caps the walk at 8
                    // hops from the origin.
                    if (profundidade >= 8)
                        continue;

                    // The search only passes through run carriers and conduit fittings or bends;
                    // any other element without storage ends that chain.
                    if (!IsRunCarrier(atual) && !EhConexaoOuCurvaEletroduto(atual))
                        continue;

                    // The element just left is excluded, and neighbours are deduplicated by id
                    // because one element can be reached through several connectors.
                    List<Element> saidas = BelravelV293ObterVizinhosFisicosDiretos(atual)
                        .Where(x => x != null && BelravelIdInt(x.Id) != anteriorId)
                        .GroupBy(x => BelravelIdInt(x.Id))
                        .Select(g => g.First())
                        .ToList();

                    long atualId = BelravelIdInt(atual.Id);

                    // Zero exits (a dead end) and two or more exits (a branch) both stop the chain
                    // with the same message. Because the loop continues, another seed's chain can
                    // still succeed and overwrite this text; otherwise the last stop message is
                    // what the caller sees.
                    if (saidas.Count != 1)
                    {
                        caminhoTexto = "Busca interrompida em derivação/ramificação no ID " +
                            atualId.ToString(CultureInfo.InvariantCulture) +
                            " (saídas=" + saidas.Count.ToString(CultureInfo.InvariantCulture) + ").";
                        continue;
                    }

                    Element proximo = saidas[0];
                    long proximoId = BelravelIdInt(proximo.Id);
                    // An exit that was already visited ends the chain without a message, which
                    // prevents cycles.
                    if (proximoId > 0L && visitados.Add(proximoId))
                    {
                        var novoCaminho = new List<long>(caminho) { proximoId };
                        fila.Enqueue(Tuple.Create(proximo, atualId, profundidade + 1, novoCaminho));
                    }
                }
            }
            catch (Exception ex)
            {
                // On any exception the method still returns the empty list, with the error text in
                // caminhoTexto.
                caminhoTexto = "Erro na busca lateral: " + ex.Message;
            }

            return vazio;
        }

        /// <summary>
        /// Produces a canonical string so two summary lists can be compared regardless of order.
        /// Each summary becomes 11 "|"-joined fields: label and panel name are trimmed and
        /// upper-cased, counts are clamped at 0, power parallels at 1, and cable sizes are
        /// simplified. The entries are then sorted case-insensitively and joined with "||".
        /// DistributionSystem, FasesExplicitas and PreferirFaseComandoPorLetra are not part of it,
        /// so lists that differ only there compare equal.
        /// </summary>
        private string BelravelV281AssinaturaSummaries(List<ConductorSummary> summaries)
        {
            try
            {
                // A null or empty list, and any exception, both give an empty string, so a failure
                // cannot be told apart from an empty list by the signature alone.
                if (summaries == null || summaries.Count == 0)
                    return string.Empty;

                return string.Join("||", summaries
                    .Where(x => x != null)
                    .Select(x => string.Join("|", new string[]
                    {
                        SafeString(x.DisplayLabel).Trim().ToUpperInvariant(),
                        Math.Max(0, x.Hot).ToString(CultureInfo.InvariantCulture),
                        Math.Max(0, x.Neutral).ToString(CultureInfo.InvariantCulture),
                        Math.Max(0, x.Ground).ToString(CultureInfo.InvariantCulture),
                        Math.Max(0, x.Return).ToString(CultureInfo.InvariantCulture),
                        Math.Max(0, x.Parallel).ToString(CultureInfo.InvariantCulture),
                        Math.Max(1, x.PowerParallelPerPhase).ToString(CultureInfo.InvariantCulture),
                        SimplifyCableSize(x.CableSize),
                        SimplifyCableSize(x.GroundCableSize),
                        SafeString(x.PanelName).Trim().ToUpperInvariant(),
                        x.PanelElementId.ToString(CultureInfo.InvariantCulture)
                    }))
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds new ConductorSummary objects, assigning each property from the source as is, so
        /// that replacing properties on the copy does not touch the original objects. Null entries
        /// are dropped, and an item that throws is skipped silently. The result is never null.
        /// </summary>
        private List<ConductorSummary> ClonarSummariesFiacao(List<ConductorSummary> origem)
        {
            var copia = new List<ConductorSummary>();

            try
            {
                if (origem == null)
                    return copia;

                foreach (ConductorSummary s in origem)
                {
                    try
                    {
                        if (s == null)
                            continue;

                        var c = new ConductorSummary();
                        c.DisplayLabel = s.DisplayLabel;
                        c.Hot = s.Hot;
                        c.Neutral = s.Neutral;
                        c.Ground = s.Ground;
                        c.Return = s.Return;
                        c.Parallel = s.Parallel;
                        // A PowerParallelPerPhase of 0 or below becomes 1 in the copy, matching
                        // the clamp used in the signature.
                        c.PowerParallelPerPhase = Math.Max(1, s.PowerParallelPerPhase);
                        c.PreferirFaseComandoPorLetra = s.PreferirFaseComandoPorLetra;
                        c.CableSize = s.CableSize;
                        c.GroundCableSize = s.GroundCableSize;
                        c.DistributionSystem = s.DistributionSystem;
                        c.FasesExplicitas = s.FasesExplicitas;
                        c.PanelName = s.PanelName;
                        c.PanelElementId = s.PanelElementId;
                        copia.Add(c);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return copia;
        }

        /// <summary>
        /// The category id test against OST_ConduitFitting comes first. Otherwise it falls back to
        /// a case-insensitive substring match on the combined category, family, type and name text,
        /// so any name containing a listed word, such as "Conexão", counts. Null elements, elements
        /// without a category, and errors give false.
        /// </summary>
        private bool EhConexaoOuCurvaEletroduto(Element e)
        {
            try
            {
                if (e == null || e.Category == null)
                    return false;

                if (BelravelIdInt(e.Category.Id) == (int)BuiltInCategory.OST_ConduitFitting)
                    return true;

                string texto = (SafeCategory(e) + " " + SafeFamily(e) + " " + SafeType(e) + " " + SafeName(e)).ToLowerInvariant();

                return texto.Contains("curva") ||
                       texto.Contains("conex") ||
                       texto.Contains("fitting") ||
                       texto.Contains("elbow") ||
                       texto.Contains("bend") ||
                       texto.Contains("luva") ||
                       texto.Contains("cotovelo");
            }
            catch
            {
                return false;
            }
        }

        // ============================================================
        // V283 — COLETA COMPLETA DATA SET + STORAGE/SCEMETA
        // ------------------------------------------------------------
        // Captura:
        // - parâmetros do eletroduto;
        // - nós vizinhos diretos no grafo FIACAO;
        // - painéis e terminais nos nós;
        // - caixas de passagem vizinhas;
        // - conectores físicos totais/conectados;
        // - quantidade/confirmação de Storage SCEMETA.
        private void AdicionarDiagnosticoGravacaoFiacao(
            List<string[]> diag,
            string etapa,
            string origem,
            Element eletroduto,
            List<ConductorSummary> summaries,
            bool gravou,
            bool recebeuAnotacao,
            string observacao)
        {
            try
            {
                // Nothing is recorded without a target list, and every failure below is swallowed,
                // so diagnostics never interrupt the caller.
                if (diag == null)
                    return;

                // A null conduit gives an empty id column; the Safe* helpers supply the category
                // and name text.
                string eletrodutoId = eletroduto != null ? BelravelIdInt(eletroduto.Id).ToString(CultureInfo.InvariantCulture) : "";
                string categoria = SafeCategory(eletroduto);
                string nome = SafeName(eletroduto);
                string labels = "";
                string condutores = "";
                string paineis = "";
                string paineisIds = "";
                string circuitosPorPainel = "";
                string qtdPaineis = "0";
                string labelEmVariosPaineis = "NAO";

                // The summary-derived columns keep their defaults ("" and "0" / "NAO") when no
                // summaries are given.
                if (summaries != null && summaries.Count > 0)
                {
                    List<ConductorSummary> validos = summaries.Where(x => x != null).ToList();

                    labels = string.Join(", ", validos
                        .Select(x => SafeString(x.DisplayLabel))
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase));

                    condutores = string.Join(" | ", validos
                        .Select(x => ResumoCondutoresDiagnostico(x))
                        .Where(x => !string.IsNullOrWhiteSpace(x)));

                    List<string> nomesPaineis = validos
                        .Select(x => SafeString(x.PanelName))
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(x => x)
                        .ToList();

                    List<long> idsPaineis = validos
                        .Select(x => x.PanelElementId)
                        .Where(x => x > 0L)
                        .Distinct()
                        .OrderBy(x => x)
                        .ToList();

                    paineis = string.Join(" | ", nomesPaineis);
                    paineisIds = string.Join(" | ", idsPaineis.Select(x => x.ToString(CultureInfo.InvariantCulture)));
                    // The panel count takes the larger of distinct names and distinct positive
                    // ids, because a summary may carry only one of them. Example: names {QD1} and
                    // ids {501, 502} give "2".
                    qtdPaineis = Math.Max(nomesPaineis.Count, idsPaineis.Count).ToString(CultureInfo.InvariantCulture);

                    // Each entry pairs a panel key (the id when positive, otherwise the name) with
                    // the label, for example "501::C1", deduplicated case-insensitively.
                    circuitosPorPainel = string.Join(" | ", validos
                        .Select(x => (x.PanelElementId > 0L ? x.PanelElementId.ToString(CultureInfo.InvariantCulture) : SafeString(x.PanelName)) + "::" + SafeString(x.DisplayLabel))
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase));

                    // Labels que aparecem vinculados a mais de um painel.
                    List<string> labelsRepetidos = validos
                        .Where(x => !string.IsNullOrWhiteSpace(SafeString(x.DisplayLabel)))
                        .GroupBy(x => SafeString(x.DisplayLabel), StringComparer.OrdinalIgnoreCase)
                        .Where(g => g
                            .Select(x => x.PanelElementId > 0L ? x.PanelElementId.ToString(CultureInfo.InvariantCulture) : SafeString(x.PanelName))
                            .Where(x => !string.IsNullOrWhiteSpace(x))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Count() > 1)
                        .Select(g => g.Key)
                        .ToList();

                    // Example: label C1 appearing with panel ids 501 and 502 gives "SIM: C1".
                    // Labels are grouped case-insensitively, and blank panel keys do not count
                    // toward the distinct panels.
                    if (labelsRepetidos.Count > 0)
                        labelEmVariosPaineis = "SIM: " + string.Join(",", labelsRepetidos);
                }

                string nodes = "";
                string graphResumo = "";

                try
                {
                    // The regexes capture everything after "Nodes=" or "Graph=" up to the next
                    // "|". This matches the layout built by DetalharDiagnosticoEletroduto.
                    // "NodesTotal=" and "ElementNodesCount=" do not match, because "Nodes" must be
                    // followed directly by "=".
                    string texto = observacao ?? "";

                    Match mNodes = Regex.Match(texto, "Nodes=([^|]+)");
                    if (mNodes.Success)
                        nodes = mNodes.Groups[1].Value.Trim();

                    Match mGraph = Regex.Match(texto, "Graph=([^|]+)");
                    if (mGraph.Success)
                        graphResumo = mGraph.Groups[1].Value.Trim();
                }
                catch
                {
                }

                // These defaults match the ones the helper assigns at its start.
                string paineisNosNodes = "";
                string terminaisNosNodes = "";
                string vizinhosDiretos = "";
                string caixasPassagem = "";
                string qtdCaixasPassagem = "0";
                string conectoresTotal = "0";
                string conectoresConectados = "0";
                string storageConfirmado = "NAO";
                string storageCaracteres = "0";
                string parametrosCondutoresComValor = "0";

                try
                {
                    // The helper takes its graph and document from instance fields, not from
                    // parameters. If those fields are unset, the panel, terminal and neighbour
                    // columns stay empty while the connector, storage and parameter columns are
                    // still filled.
                    BelravelV283PreencherDiagnosticoElemento(
                        eletroduto,
                        out paineisNosNodes,
                        out terminaisNosNodes,
                        out vizinhosDiretos,
                        out caixasPassagem,
                        out qtdCaixasPassagem,
                        out conectoresTotal,
                        out conectoresConectados,
                        out storageConfirmado,
                        out storageCaracteres,
                        out parametrosCondutoresComValor);
                }
                catch
                {
                }

                // Column positions are defined only by the order of this 27-value array, so
                // inserting or moving a value shifts every later column.
                diag.Add(new string[]
                {
                    SafeString(etapa),
                    SafeString(origem),
                    eletrodutoId,
                    SafeString(categoria),
                    SafeString(nome),
                    labels,
                    condutores,
                    gravou ? "SIM" : "NAO",
                    recebeuAnotacao ? "SIM" : "NAO",
                    SafeString(nodes),
                    SafeString(graphResumo),
                    paineis,
                    paineisIds,
                    circuitosPorPainel,
                    qtdPaineis,
                    labelEmVariosPaineis,
                    paineisNosNodes,
                    terminaisNosNodes,
                    vizinhosDiretos,
                    caixasPassagem,
                    qtdCaixasPassagem,
                    conectoresTotal,
                    conectoresConectados,
                    storageConfirmado,
                    storageCaracteres,
                    parametrosCondutoresComValor,
                    SafeString(observacao)
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// The outputs are assigned defaults first, and each section below has its own try block,
        /// so a failing section leaves its own columns at their defaults while the others are still
        /// filled.
        /// </summary>
        private void BelravelV283PreencherDiagnosticoElemento(
            Element elemento,
            out string paineisNosNodes,
            out string terminaisNosNodes,
            out string vizinhosDiretos,
            out string caixasPassagem,
            out string qtdCaixasPassagem,
            out string conectoresTotal,
            out string conectoresConectados,
            out string storageConfirmado,
            out string storageCaracteres,
            out string parametrosCondutoresComValor)
        {
            paineisNosNodes = "";
            terminaisNosNodes = "";
            vizinhosDiretos = "";
            caixasPassagem = "";
            qtdCaixasPassagem = "0";
            conectoresTotal = "0";
            conectoresConectados = "0";
            storageConfirmado = "NAO";
            storageCaracteres = "0";
            parametrosCondutoresComValor = "0";

            if (elemento == null)
                return;

            GraphBuildResult graph = _belravelV283DiagGraph;
            // When the diagnostic document field is null, the element's own document is used to
            // resolve neighbours.
            Document doc = _belravelV283DiagDoc ?? elemento.Document;
            long elementoId = BelravelIdInt(elemento.Id);

            List<string> nodes = new List<string>();
            // The element's graph node keys are deduplicated case-insensitively; with no graph, or
            // an element absent from the graph, the list is empty and the node-based columns come
            // out empty.
            if (graph != null && graph.ElementNodes.ContainsKey(elementoId) && graph.ElementNodes[elementoId] != null)
            {
                nodes = graph.ElementNodes[elementoId]
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            try
            {
                paineisNosNodes = BelravelV187PanelsAtNodes(doc, graph, nodes);
            }
            catch
            {
            }

            try
            {
                terminaisNosNodes = BelravelV187TerminalsAtNodes(graph, nodes);
            }
            catch
            {
            }

            // Vizinhos diretos: donos das arestas que partem dos nós do elemento.
            var vizinhosIds = new HashSet<long>();
            // Neighbours are the owners of edges leaving this element's own nodes; edges the
            // element owns itself are excluded, and the set removes duplicates from shared nodes.
            if (graph != null)
            {
                foreach (string node in nodes)
                {
                    if (graph.Adjacency.TryGetValue(node, out List<AdjEdge> arestas) && arestas != null)
                    {
                        foreach (AdjEdge aresta in arestas)
                        {
                            if (aresta != null && aresta.OwnerElementId > 0L && aresta.OwnerElementId != elementoId)
                                vizinhosIds.Add(aresta.OwnerElementId);
                        }
                    }
                }
            }

            var vizinhos = new List<string>();
            var caixas = new List<string>();

            // Ids are sorted so the text is stable between runs. Each id is resolved from the
            // graph first and then from the document; an unresolved id is still listed, with
            // whatever the Safe* helpers return for null.
            foreach (long vizinhoId in vizinhosIds.OrderBy(x => x))
            {
                Element vizinho = null;

                try
                {
                    if (graph != null && graph.Elements.ContainsKey(vizinhoId))
                        vizinho = graph.Elements[vizinhoId];

                    if (vizinho == null && doc != null)
                        vizinho = doc.GetElement(BelravelElementId(vizinhoId));
                }
                catch
                {
                }

                string descricao = vizinhoId.ToString(CultureInfo.InvariantCulture) + ":" +
                    SafeCategory(vizinho) + ":" + SafeFamily(vizinho) + ":" + SafeType(vizinho) + ":" + SafeName(vizinho);

                vizinhos.Add(descricao);

                // Pull boxes also stay in the general neighbour list, so the box list is always a
                // subset of it.
                if (BelravelV283EhCaixaPassagem(vizinho))
                    caixas.Add(descricao);
            }

            vizinhosDiretos = string.Join(" | ", vizinhos);
            caixasPassagem = string.Join(" | ", caixas);
            qtdCaixasPassagem = caixas.Count.ToString(CultureInfo.InvariantCulture);

            // Conectores físicos do elemento.
            try
            {
                ConnectorSet conectores = null;

                // Conduit-like MEPCurve connectors are tried first, then a family instance's
                // MEPModel connectors; any other element reports 0 total and 0 connected.
                MEPCurve curva = elemento as MEPCurve;
                if (curva != null && curva.ConnectorManager != null)
                    conectores = curva.ConnectorManager.Connectors;

                FamilyInstance instancia = elemento as FamilyInstance;
                if (conectores == null && instancia != null && instancia.MEPModel != null && instancia.MEPModel.ConnectorManager != null)
                    conectores = instancia.MEPModel.ConnectorManager.Connectors;

                int total = 0;
                int conectados = 0;

                if (conectores != null)
                {
                    foreach (Connector conector in conectores)
                    {
                        if (conector == null)
                            continue;

                        total++;

                        try
                        {
                            // A connector whose IsConnected throws still counts toward the total
                            // but not as connected.
                            if (conector.IsConnected)
                                conectados++;
                        }
                        catch
                        {
                        }
                    }
                }

                conectoresTotal = total.ToString(CultureInfo.InvariantCulture);
                conectoresConectados = conectados.ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
            }

            // Storage SCEMETA.
            try
            {
                // There are three states. "SIM" means the stored text contains the
                // BELRAVEL_FIACAO_QUANT_META marker, "SIM_SEM_META" means there is text without
                // the marker, and "NAO" means the text is empty. An unregistered schema, a missing
                // entity or a missing field leave "NAO" with length 0.
                Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                if (schema != null)
                {
                    Field campo = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                    Entity entidade = elemento.GetEntity(schema);

                    if (entidade != null && entidade.IsValid() && campo != null)
                    {
                        string dados = entidade.Get<string>(campo) ?? "";
                        storageCaracteres = dados.Length.ToString(CultureInfo.InvariantCulture);
                        storageConfirmado = dados.Contains(BELRAVEL_FIACAO_QUANT_META)
                            ? "SIM"
                            : dados.Length > 0 ? "SIM_SEM_META" : "NAO";
                    }
                }
            }
            catch
            {
            }

            // Parâmetros visíveis de condutores com valor preenchido.
            try
            {
                int comValor = 0;

                // Only parameters whose names TentarLerParametroCondutorFiacaoVisivel recognises
                // are considered, and a parameter counts only when its value is positive. That
                // means an integer above 0, a double above 1e-6, or text that parses to a number
                // above 0.
                foreach (Parameter parametro in elemento.Parameters)
                {
                    if (parametro == null || parametro.Definition == null)
                        continue;

                    if (!TentarLerParametroCondutorFiacaoVisivel(parametro.Definition.Name, out string _, out string _))
                        continue;

                    bool temValor = false;

                    if (parametro.HasValue)
                    {
                        if (parametro.StorageType == StorageType.Integer)
                        {
                            temValor = parametro.AsInteger() > 0;
                        }
                        else if (parametro.StorageType == StorageType.Double)
                        {
                            temValor = parametro.AsDouble() > 1e-06;
                        }
                        else if (parametro.StorageType == StorageType.String)
                        {
                            // The decimal comma becomes a dot before parsing with the invariant
                            // culture. Example: "2,5" parses as 2.5 and counts, while "0", "" or
                            // "abc" do not.
                            temValor = double.TryParse(
                                           SafeString(parametro.AsString()).Replace(',', '.'),
                                           NumberStyles.Any,
                                           CultureInfo.InvariantCulture,
                                           out double valor) && valor > 0d;
                        }
                    }

                    if (temValor)
                        comValor++;
                }

                parametrosCondutoresComValor = comValor.ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Classification is a case-insensitive substring match on the combined category, family,
        /// type and name text. Accented and unaccented spellings are both listed because the text
        /// is not normalised. Null elements and errors give false.
        /// </summary>
        private bool BelravelV283EhCaixaPassagem(Element e)
        {
            try
            {
                if (e == null)
                    return false;

                string texto = (SafeCategory(e) + " " + SafeFamily(e) + " " + SafeType(e) + " " + SafeName(e)).ToLowerInvariant();

                return texto.Contains("caixa de passagem") ||
                       texto.Contains("caixa passagem") ||
                       texto.Contains("junction box") ||
                       texto.Contains("pull box") ||
                       texto.Contains("caixa 4x2") ||
                       texto.Contains("caixa 4x4") ||
                       texto.Contains("caixa octogonal") ||
                       texto.Contains("caixa elétrica") ||
                       texto.Contains("caixa eletrica") ||
                       texto.Contains("caixa de derivação") ||
                       texto.Contains("caixa de derivacao");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds " | "-separated text whose "Graph=" and "Nodes=" segments are later parsed back
        /// when the text is passed as observacao. Each later section (terminals, adjacency, segment
        /// analysis, endpoint devices) appends its own part and catches its own errors, so one
        /// failure does not drop the rest.
        /// </summary>
        private string DetalharDiagnosticoEletroduto(GraphBuildResult graph, Element eletroduto)
        {
            try
            {
                if (graph == null)
                    return "Graph=NULO";

                // A null conduit gives id -1, so the node lookup is skipped and the text reports
                // "SEM_NODES".
                long eletId = eletroduto != null ? BelravelIdInt(eletroduto.Id) : -1;

                List<string> nodes = new List<string>();
                if (eletId > 0L && graph.ElementNodes.ContainsKey(eletId) && graph.ElementNodes[eletId] != null)
                {
                    nodes = graph.ElementNodes[eletId]
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                string resumoGraph =
                    "NodesTotal=" + graph.Nodes.Count.ToString(CultureInfo.InvariantCulture) +
                    ",Edges=" + graph.EdgeCount.ToString(CultureInfo.InvariantCulture) +
                    ",Elements=" + graph.Elements.Count.ToString(CultureInfo.InvariantCulture) +
                    ",Terminals=" + graph.Terminals.Count.ToString(CultureInfo.InvariantCulture) +
                    ",Panels=" + graph.PanelNodes.Count.ToString(CultureInfo.InvariantCulture);

                string detalhe =
                    "Graph=" + resumoGraph +
                    " | Nodes=" + (nodes.Count > 0 ? string.Join(",", nodes) : "SEM_NODES") +
                    " | ElementNodesCount=" + nodes.Count.ToString(CultureInfo.InvariantCulture);

                try
                {
                    if (nodes.Count > 0)
                    {
                        // Terminals sharing any of the conduit's nodes are capped at 12, and
                        // adjacency entries further down at 20, to keep the text bounded.
                        List<TerminalAttachment> terminais = graph.Terminals
                            .Where(t => t != null && t.NodeKeys != null && t.NodeKeys.Any(n => nodes.Contains(n)))
                            .Take(12)
                            .ToList();

                        if (terminais.Count > 0)
                        {
                            detalhe = detalhe + " | TerminaisMesmoNode=" + string.Join(" / ", terminais.Select(t =>
                                SafeString(t.Label) + " [" + t.TerminalId.ToString(CultureInfo.InvariantCulture) + "] " + SafeString(t.DeviceName)));
                        }

                        var adjacencias = new List<string>();
                        foreach (string node in nodes)
                        {
                            try
                            {
                                if (graph.Adjacency.ContainsKey(node) && graph.Adjacency[node] != null)
                                {
                                    foreach (AdjEdge aresta in graph.Adjacency[node])
                                    {
                                        if (aresta != null)
                                            adjacencias.Add(node + "->" + SafeString(aresta.ToNode) + " owner=" + aresta.OwnerElementId.ToString(CultureInfo.InvariantCulture));
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                        if (adjacencias.Count > 0)
                            detalhe = detalhe + " | Adj=" + string.Join(" / ", adjacencias.Take(20));
                    }
                }
                catch
                {
                }

                try
                {
                    // A null analysis or an analysis error is written inline as "Analysis=NULO" or
                    // "AnalysisErro=…" instead of ending the text.
                    SegmentAnalysisResult analise = AnalyzeSelectedSegmentStrict(graph, eletroduto);
                    if (analise != null)
                    {
                        detalhe = detalhe +
                            " | ApprovedTerminals=" + analise.ApprovedTerminalCount.ToString(CultureInfo.InvariantCulture) +
                            " | Accepted=" + (analise.Accepted != null ? analise.Accepted.Count.ToString(CultureInfo.InvariantCulture) : "0") +
                            " | FinalLabels=" + (analise.FinalLabels != null && analise.FinalLabels.Count > 0 ? string.Join(",", analise.FinalLabels) : "SEM_LABEL");

                        if (analise.Accepted != null && analise.Accepted.Count > 0)
                        {
                            detalhe = detalhe + " | AcceptedDetalhe=" + string.Join(" / ", analise.Accepted.Take(12).Select(a =>
                                SafeString(a.Label) +
                                " terminal=" + a.TerminalId.ToString(CultureInfo.InvariantCulture) +
                                " painel=" + SafeString(a.PanelName) +
                                " path=" + SafeString(a.PathOwnersPreview)));
                        }
                    }
                    else
                    {
                        detalhe += " | Analysis=NULO";
                    }
                }
                catch (Exception exAnalise)
                {
                    detalhe = detalhe + " | AnalysisErro=" + exAnalise.Message;
                }

                try
                {
                    // Endpoint device details are appended only when the helper returns non-blank
                    // text.
                    string pontas = BelravelV284DetalharDispositivosProximosDasPontas(graph, eletroduto);
                    if (!string.IsNullOrWhiteSpace(pontas))
                        detalhe = detalhe + " | " + pontas;
                }
                catch (Exception exPontas)
                {
                    detalhe = detalhe + " | PontasErro=" + exPontas.Message;
                }

                return detalhe;
            }
            catch (Exception ex)
            {
                // Only an error from the early steps reaches here, and then just the error message
                // is returned, without any partial detail.
                return "ErroDetalhe=" + ex.Message;
            }
        }
    }
}
