/*
 * Finds the conduit runs that carry a feeder between two panels, or between a medidor and a QDC,
 * by shortest-path search over a prebuilt GraphBuildResult. It then writes a feeder
 * ConductorSummary to each of those runs inside one Revit transaction. The writing routine gathers
 * the document's ElectricalSystems and keeps those whose BaseEquipment passes IsPanelLike. For
 * each, it resolves the fed panel and the runs between them, writes the summary, reads the storage
 * back for diagnostics and refreshes the run's tag. Per-segment summaries come from a label and
 * are cached under the start element id and normalised label, and callers always receive clones.
 * The core builder fills sizes, distribution system and panel, then sets hot, neutral, return,
 * parallel and ground counts from where the segment sits among the lighting controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DB = Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Returns the run-carrier elements between medidor and qdc, one per integer id and in path
        /// order. It first asks BelravelEncontrarCaminhoFisicoMedQdc for the physical path. Only
        /// when that yields nothing does it search from the qdc's panel nodes to the medidor's
        /// target nodes. Null input, no path found, or any exception all give an empty list.
        /// </summary>
        private List<Element> BelravelV311ResolverTrechosAlimentadorMedQdc(
            GraphBuildResult graph,
            ElectricalSystem sistema,
            Element qdc,
            Element medidor)
        {
            List<Element> resultado = new List<Element>();
            try
            {
                if (graph == null || sistema == null || qdc == null || medidor == null)
                    return resultado;

                List<Element> caminhoFisico =
                    BelravelEncontrarCaminhoFisicoMedQdc(graph, sistema, qdc, medidor);

                if (caminhoFisico == null || caminhoFisico.Count == 0)
                {
                    // The fallback search needs the qdc's own node set as its start; a qdc with no
                    // PanelNodes entry gives up here with an empty list.
                    long qdcIdInicial = BelravelIdInt(qdc.Id);

                    if (!graph.PanelNodes.ContainsKey(qdcIdInicial))
                        return resultado;

                    List<string> alvosFisicos =
                        BelravelObterNosAlvoFisicoDoMedidor(graph, medidor);

                    if (alvosFisicos == null || alvosFisicos.Count == 0)
                        return resultado;

                    // Only OwnerPath, the element ids along the shortest path, is used from the
                    // result; the search itself runs from the qdc nodes toward any of the
                    // medidor's physical target nodes.
                    PathSearchResult fallbackPath =
                        FindShortestPathBetweenNodeSets(
                            graph,
                            graph.PanelNodes[qdcIdInicial],
                            alvosFisicos);

                    if (fallbackPath == null ||
                        !fallbackPath.Found ||
                        fallbackPath.OwnerPath == null ||
                        fallbackPath.OwnerPath.Count == 0)
                    {
                        return resultado;
                    }

                    // Ids are made distinct, and ids missing from graph.Elements are dropped
                    // before the indexer can throw. Non run carriers are removed, and grouping by
                    // BelravelIdInt keeps the first element per integer id. LINQ Distinct and
                    // GroupBy keep first-occurrence order, so the result follows the path.
                    List<Element> trechosFallback = fallbackPath.OwnerPath
                        .Distinct()
                        .Where(id => graph.Elements.ContainsKey(id))
                        .Select(id => graph.Elements[id])
                        .Where(e => e != null && IsRunCarrier(e))
                        .GroupBy(e => BelravelIdInt(e.Id))
                        .Select(g => g.First())
                        .ToList();

                    return trechosFallback;
                }

                // Reached only with a non-empty physical path; it gets the same run-carrier filter
                // and one-per-id grouping as the fallback, so both sources return the same shape.
                return (caminhoFisico ?? resultado)
                    .Where(e => e != null && IsRunCarrier(e))
                    .GroupBy(e => BelravelIdInt(e.Id))
                    .Select(g => g.First())
                    .ToList();
            }
            catch
            {
                // Any failure returns the empty list, so the caller cannot tell an exception from
                // "no path". In the write routine this ends as the SEM_TRECHOS_FINAL diagnostic.
                return resultado;
            }
        }

        /// <summary>
        /// Returns the runs between an origin panel and the panel it feeds. A medidor origin is
        /// handed to the medidor–QDC resolver with the fed panel in the qdc role. Any other origin
        /// needs positive, distinct ids, both with non-empty PanelNodes lists, else the result is
        /// empty.
        /// </summary>
        private List<Element> BelravelV312ResolverTrechosAlimentadorPainelPainel(
            GraphBuildResult graph,
            ElectricalSystem sistema,
            Element painelAlimentado,
            Element origem)
        {
            List<Element> resultado = new List<Element>();
            try
            {
                if (graph == null || sistema == null || painelAlimentado == null || origem == null)
                    return resultado;

                if (BelravelV264EhMedidor(origem))
                    return BelravelV311ResolverTrechosAlimentadorMedQdc(graph, sistema, painelAlimentado, origem);

                long origemId = BelravelIdInt(origem.Id);
                long destinoId = BelravelIdInt(painelAlimentado.Id);
                // Ids of zero or less are rejected, and a panel equal to itself is not treated as
                // a feeder pair.
                if (origemId <= 0 || destinoId <= 0 || origemId == destinoId)
                    return resultado;

                List<string> sourceNodes;
                List<string> targetNodes;
                if (!graph.PanelNodes.TryGetValue(origemId, out sourceNodes) || sourceNodes == null || sourceNodes.Count == 0)
                    return resultado;

                if (!graph.PanelNodes.TryGetValue(destinoId, out targetNodes) || targetNodes == null || targetNodes.Count == 0)
                    return resultado;

                // The search starts at the fed panel's nodes and ends at the origin's nodes; this
                // is the same direction as the medidor fallback, which starts at the qdc.
                PathSearchResult directPath = FindShortestPathBetweenNodeSets(graph, targetNodes, sourceNodes);
                if (directPath == null || !directPath.Found || directPath.OwnerPath == null || directPath.OwnerPath.Count == 0)
                    return resultado;

                // Same filter chain as the medidor fallback: distinct ids, ids known to the graph,
                // run carriers only, and the first element per integer id in path order.
                return directPath.OwnerPath
                    .Distinct()
                    .Where(id => graph.Elements.ContainsKey(id))
                    .Select(id => graph.Elements[id])
                    .Where(e => e != null && IsRunCarrier(e))
                    .GroupBy(e => BelravelIdInt(e.Id))
                    .Select(g => g.First())
                    .ToList();
            }
            catch
            {
                return resultado;
            }
        }

        /// <summary>
        /// Writes one feeder summary onto every run between each panel-like origin and the panel it
        /// feeds. Each step is logged through BelravelV302DiagMedQdc with a stage tag. A failure in
        /// one system is logged and skipped, and the transaction still commits the rest.
        /// </summary>
        private void BelravelV264GravarAlimentadoresMedQdc(Document doc, View view, GraphBuildResult graph)
        {
            try
            {
                // A feeder joins two panels, so fewer than two PanelNodes entries means no
                // panel-to-panel path can exist and the routine stops before opening a
                // transaction.
                if (doc == null || graph == null || graph.PanelNodes == null || graph.PanelNodes.Count < 2)
                {
                    BelravelV302DiagMedQdc("ROTINA_ABORTADA", null, null, null, null, "doc/graph inválido ou PanelNodes<2.");
                    return;
                }

                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(x => x != null)
                    .ToList();

                BelravelV302DiagMedQdc(
                    "ROTINA_INICIO",
                    null,
                    null,
                    null,
                    null,
                    "ElectricalSystems=" + sistemas.Count.ToString(CultureInfo.InvariantCulture) +
                    "; PanelNodes=" + graph.PanelNodes.Count.ToString(CultureInfo.InvariantCulture));

                // Runs once with the complete system list, before the transaction opens and before
                // any path is resolved in the loop.
                BelravelV307PrepararMapeamentoPortasAlvoMedQdc(graph, sistemas);

                // A single transaction wraps every system, so all run writes for all feeders
                // commit together.
                using (Transaction tx = new Transaction(doc, "BELRAVEL - Gravar alimentadores entre paineis"))
                {
                    tx.Start();

                    foreach (ElectricalSystem sistema in sistemas)
                    {
                        try
                        {
                            Element baseEquip = null;
                            // Reading BaseEquipment is guarded on its own; if it throws, the
                            // system is treated as having no origin and is skipped by the next
                            // check.
                            try { baseEquip = sistema.BaseEquipment; } catch { }

                            // Systems whose origin is not panel-like are skipped without a
                            // diagnostic entry, so the log only lists feeder candidates.
                            if (baseEquip == null || !IsPanelLike(baseEquip))
                            {
                                continue;
                            }

                            BelravelV302DiagMedQdc("ORIGEM_ALIMENTADOR_ENCONTRADA", sistema, baseEquip, null, null, "BaseEquipment reconhecido como origem de alimentador entre painéis.");

                            Element qdcAlimentado = BelravelV264EncontrarQdcAlimentado(sistema);
                            if (qdcAlimentado == null)
                            {
                                BelravelV302DiagMedQdc("QDC_NAO_ENCONTRADO", sistema, baseEquip, null, null, "BelravelV264EncontrarQdcAlimentado retornou null.");
                                continue;
                            }

                            // panelNodesQdc is used only in the QDC_ENCONTRADO message. A value of
                            // 0 means the fed panel has no graph nodes, and the resolver below
                            // will return an empty list.
                            long qdcKey = BelravelIdInt(qdcAlimentado.Id);
                            int panelNodesQdc = 0;
                            List<string> nosQdc;
                            if (graph.PanelNodes.TryGetValue(qdcKey, out nosQdc) && nosQdc != null)
                                panelNodesQdc = nosQdc.Count;

                            BelravelV302DiagMedQdc("QDC_ENCONTRADO", sistema, baseEquip, qdcAlimentado, null,
                                "PanelNodesQDC=" + panelNodesQdc.ToString(CultureInfo.InvariantCulture));

                            // The fed panel goes first and the origin second, matching the
                            // parameter order of
                            // BelravelV312ResolverTrechosAlimentadorPainelPainel.
                            List<Element> trechos = BelravelV312ResolverTrechosAlimentadorPainelPainel(graph, sistema, qdcAlimentado, baseEquip);
                            BelravelV302DiagMedQdc(
                                "RESULTADO_CAMINHO_COMPARTILHADO",
                                sistema,
                                baseEquip,
                                qdcAlimentado,
                                trechos,
                                trechos != null && trechos.Count > 0
                                    ? "Caminho resolvido pelo resolvedor único V311."
                                    : "Resolvedor único V311 não confirmou caminho.");

                            if (trechos == null || trechos.Count == 0)
                            {
                                BelravelV302DiagMedQdc("SEM_TRECHOS_FINAL", sistema, baseEquip, qdcAlimentado, null, "Nenhum trecho para gravar após físico+fallback.");
                                continue;
                            }

                            // Built once per system and written unchanged to every run of that
                            // feeder; a null summary skips the whole feeder, leaving its runs
                            // unwritten.
                            ConductorSummary feederSummary = BelravelV264CriarResumoAlimentador(sistema, baseEquip, qdcAlimentado);
                            if (feederSummary == null)
                            {
                                BelravelV302DiagMedQdc("RESUMO_NULO", sistema, baseEquip, qdcAlimentado, trechos, "BelravelV264CriarResumoAlimentador retornou null.");
                                continue;
                            }

                            List<ConductorSummary> feederSummaries = new List<ConductorSummary> { feederSummary };
                            BelravelV302DiagMedQdc("ANTES_GRAVACAO", sistema, baseEquip, qdcAlimentado, trechos, "Resumo=" + BelravelV281AssinaturaSummaries(feederSummaries));

                            // Each distinct run is written, then its storage is read back. The
                            // APOS_GRAVACAO_TRECHO signature can then be compared with the
                            // ANTES_GRAVACAO one, after which the run's visual tag is refreshed
                            // from the same summary.
                            foreach (Element e in trechos.Where(x => x != null && IsRunCarrier(x)).GroupBy(x => BelravelIdInt(x.Id)).Select(g => g.First()))
                            {
                                GravarLevantamentoFiacaoNoEletroduto(e, feederSummaries);

                                List<ConductorSummary> lidos = BelravelV293LerSummariesDoStorage(e);
                                string assinaturaLida = BelravelV281AssinaturaSummaries(lidos);
                                BelravelV302DiagMedQdc("APOS_GRAVACAO_TRECHO", sistema, baseEquip, qdcAlimentado, new[] { e }, "Storage=" + assinaturaLida);
                                BelravelV270AtualizarTagVisualDoTrecho(doc, view, e, feederSummary);
                            }

                            BelravelV302DiagMedQdc("ALIMENTADOR_FINALIZADO", sistema, baseEquip, qdcAlimentado, trechos, "Finalização concluída.");
                        }
                        catch (Exception exSistema)
                        {
                            // The exception is logged and the loop continues. Writes already made
                            // for this system's earlier runs stay in the open transaction and are
                            // committed with everything else.
                            BelravelV302DiagMedQdc("EXCECAO_SISTEMA", sistema, null, null, null, exSistema.ToString());
                        }
                    }

                    // Committing after the loop means a per-system failure never rolls back other
                    // feeders.
                    tx.Commit();
                }

                BelravelV302DiagMedQdc("ROTINA_FIM", null, null, null, null, "Transaction commit concluído.");
            }
            catch (Exception ex)
            {
                // Catches failures from the collector, the port preparation or Commit. If the
                // transaction was started but not committed, disposing it through the using block
                // discards its changes.
                BelravelV302DiagMedQdc("ROTINA_EXCECAO", null, null, null, null, ex.ToString());
            }
        }

        /// <summary>
        /// Cache key is the start element's integer id, a bar, and the trimmed upper-invariant
        /// label. For example, id 123456 with label " l2a " gives "123456|L2A". A null start uses
        /// -1, and labels differing only in case or outer spaces share one entry.
        /// </summary>
        private string BelravelV274ChaveSummary(Element start, string rawLabel)
        {
            long startId = start != null ? BelravelIdInt(start.Id) : -1;
            string labelKey = SafeString(rawLabel).Trim().ToUpperInvariant();
            return startId.ToString(CultureInfo.InvariantCulture) + "|" + labelKey;
        }

        /// <summary>
        /// Field-by-field copy so the cached instance and the caller's instance can be edited
        /// independently. PowerParallelPerPhase is raised to at least 1, so a source value of 0 or
        /// -3 becomes 1. A null source gives null.
        /// </summary>
        private ConductorSummary BelravelV274ClonarSummary(ConductorSummary s)
        {
            if (s == null) return null;
            return new ConductorSummary()
            {
                Hot = s.Hot,
                Neutral = s.Neutral,
                Ground = s.Ground,
                Return = s.Return,
                Parallel = s.Parallel,
                PowerParallelPerPhase = Math.Max(1, s.PowerParallelPerPhase),
                PreferirFaseComandoPorLetra = s.PreferirFaseComandoPorLetra,
                DisplayLabel = s.DisplayLabel,
                CableSize = s.CableSize,
                GroundCableSize = s.GroundCableSize,
                DistributionSystem = s.DistributionSystem,
                FasesExplicitas = s.FasesExplicitas,
                PanelName = s.PanelName,
                PanelElementId = s.PanelElementId
            };
        }

        /// <summary>
        /// Memoised front for BuildConductorSummaryForSegmentCore. On a hit it records a zero-time
        /// timing entry and returns a clone of the cached summary. On a miss it computes, stores a
        /// clone only when the result is non-null, and returns another clone. Null results are
        /// never cached and are recomputed on every call.
        /// </summary>
        private ConductorSummary BuildConductorSummaryForSegment(GraphBuildResult graph, Element start, string rawLabel)
        {
            try
            {
                string chave = BelravelV274ChaveSummary(start, rawLabel);
                ConductorSummary cached;
                if (_belravelV274SummaryPorTrechoLabel.TryGetValue(chave, out cached))
                {
                    BelravelV272SomarTempo("62 - Cache: ConductorSummary reutilizado", 0, 1);
                    return BelravelV274ClonarSummary(cached);
                }

                Stopwatch swResumo = Stopwatch.StartNew();
                ConductorSummary resultado = BuildConductorSummaryForSegmentCore(graph, start, rawLabel);
                swResumo.Stop();

                if (resultado != null)
                    _belravelV274SummaryPorTrechoLabel[chave] = BelravelV274ClonarSummary(resultado);

                BelravelV272SomarTempo("63 - Cache: ConductorSummary calculado", swResumo.ElapsedMilliseconds, 1);
                // Cloning a null result returns null, so a failed computation passes through
                // unchanged.
                return BelravelV274ClonarSummary(resultado);
            }
            catch
            {
                // Any exception in the cached path falls back to an uncached computation. An
                // exception raised by the core itself is thrown again from here to the caller.
                return BuildConductorSummaryForSegmentCore(graph, start, rawLabel);
            }
        }

        /// <summary>
        /// Builds the summary for one segment and label. It takes the base conductors from the
        /// label, then resolves sizes, distribution system, panel id and panel name. It then
        /// applies the counting rules for unlettered shared supply, lettered lighting commands, or
        /// the ground rule for everything else. Each rule set returns as soon as one case matches.
        /// </summary>
        private ConductorSummary BuildConductorSummaryForSegmentCore(GraphBuildResult graph, Element start, string rawLabel)
        {
            Stopwatch swBase = Stopwatch.StartNew();
            // The result is used without a null check, so BuildConductorSummaryForSingleLabel must
            // return an instance; its fields are overwritten below.
            ConductorSummary result = BuildConductorSummaryForSingleLabel(rawLabel);
            swBase.Stop();
            BelravelV272SomarTempo("70 - ConductorSummary: resumo-base do label", swBase.ElapsedMilliseconds, 1);

            // Preliminary mode blanks both sizes instead of resolving them. Zero-time entries are
            // still recorded so every timing category appears in both modes.
            if (_belravelV286ModoPreliminar)
            {
                result.CableSize = string.Empty;
                result.GroundCableSize = string.Empty;
                BelravelV272SomarTempo("71 - ConductorSummary: resolver seção", 0, 1);
                BelravelV272SomarTempo("72 - ConductorSummary: resolver seção do terra", 0, 1);
            }
            else
            {
                Stopwatch sw;
                sw = Stopwatch.StartNew();
                result.CableSize = ResolveCableSizeForLabel(graph, start, rawLabel);
                sw.Stop();
                BelravelV272SomarTempo("71 - ConductorSummary: resolver seção", sw.ElapsedMilliseconds, 1);

                sw = Stopwatch.StartNew();
                result.GroundCableSize = ResolveGroundCableSizeForLabel(graph, start, rawLabel);
                sw.Stop();
                BelravelV272SomarTempo("72 - ConductorSummary: resolver seção do terra", sw.ElapsedMilliseconds, 1);
            }

            Stopwatch swDist = Stopwatch.StartNew();
            result.DistributionSystem = ResolveDistributionSystemForLabel(graph, start, rawLabel);
            swDist.Stop();
            BelravelV272SomarTempo("73 - ConductorSummary: resolver sistema de distribuição", swDist.ElapsedMilliseconds, 1);

            Stopwatch swPainelId = Stopwatch.StartNew();
            result.PanelElementId = ResolvePanelElementIdForLabel(graph, start, rawLabel);
            swPainelId.Stop();
            BelravelV272SomarTempo("74 - ConductorSummary: resolver ID do painel", swPainelId.ElapsedMilliseconds, 1);

            Stopwatch swPainel = Stopwatch.StartNew();
            // The name from the already-resolved panel id is preferred. The label-based lookup
            // runs only when that name is null, empty or whitespace, so PanelElementId must be set
            // before this line.
            result.PanelName = BelravelV325ObterNomePainelPorIdResolvido(graph, start, result.PanelElementId);
            if (string.IsNullOrWhiteSpace(result.PanelName))
                result.PanelName = ResolvePanelNameForLabel(graph, start, rawLabel);
            swPainel.Stop();
            BelravelV272SomarTempo("75 - ConductorSummary: resolver nome do painel", swPainel.ElapsedMilliseconds, 1);

            // Outside preliminary mode three sizing steps run in fixed order on the same result:
            // dimensioning, then the QDC table fallback, then the default fallback. All of them
            // see the panel id and name resolved above.
            if (!_belravelV286ModoPreliminar)
            {
                Stopwatch swAplicarTabelas = Stopwatch.StartNew();
                BelravelV264AplicarDimensionamentoAoResumo(graph, start, rawLabel, result);
                swAplicarTabelas.Stop();
                BelravelV272SomarTempo("76 - ConductorSummary: aplicar Dimensionamento", swAplicarTabelas.ElapsedMilliseconds, 1);

                Stopwatch swFallback = Stopwatch.StartNew();
                GarantirSecaoPorTabelaQdcSeVazia(graph, start, result, rawLabel);
                swFallback.Stop();
                BelravelV272SomarTempo("77 - ConductorSummary: fallback de seção pela tabela QDC", swFallback.ElapsedMilliseconds, 1);

                Stopwatch swPadrao = Stopwatch.StartNew();
                GarantirSecaoPadraoResumoFiacao(result, rawLabel);
                swPadrao.Stop();
                BelravelV272SomarTempo("78 - ConductorSummary: fallback padrão de seção", swPadrao.ElapsedMilliseconds, 1);
            }
            else
            {
                BelravelV272SomarTempo("76 - ConductorSummary: aplicar Dimensionamento", 0, 1);
                BelravelV272SomarTempo("77 - ConductorSummary: fallback de seção pela tabela QDC", 0, 1);
                BelravelV272SomarTempo("78 - ConductorSummary: fallback padrão de seção", 0, 1);
            }

            // An unlettered label whose base circuit has more than one distinct lighting terminal
            // label is checked for a shared supply segment. Labels are compared ignoring case, so
            // two terminals labelled differently give a count of 2. On a match it keeps only the
            // base lighting conductors and skips the ground rule at the end.
            if (!HasLetterSuffix(rawLabel) && graph != null && start != null)
            {
                string baseCircuitLighting = ExtractBaseCircuit(rawLabel);
                if (!string.IsNullOrWhiteSpace(baseCircuitLighting))
                {
                    List<string> irmaosDiretosSemLetra = graph.Terminals
                        .Where(t => t != null &&
                                    t.IsLighting &&
                                    StringEquals(t.BaseCircuit, baseCircuitLighting) &&
                                    !string.IsNullOrWhiteSpace(t.Label))
                        .Select(t => t.Label.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (irmaosDiretosSemLetra.Count > 1 &&
                        IsSharedLightingSupplySegmentForBase(graph, start, baseCircuitLighting, irmaosDiretosSemLetra))
                    {
                        ApplyLightingBaseConductors(result, rawLabel);
                        return result;
                    }
                }
            }

            // Lettered labels start from the base lighting conductors. The checks then run in
            // order, and the first that matches decides the counts: zone flags, direct parallel
            // branch, intermediate group, segment attached to an intermediate control, then
            // ClassifyLightingSegmentKind.
            if (HasLetterSuffix(rawLabel))
            {
                ApplyLightingBaseConductors(result, rawLabel);

                // A two-phase command doubles the phase wires in every branch below: hot and
                // return go from 1 to 2, and parallel goes from 2 to 4.
                bool comandoBifasico = IsBiphasicLightingCommandLabel(rawLabel);

                bool zonaIda = false;
                bool zonaParalelo = false;
                bool zonaVolta = false;
                // Used only when the lookup succeeds and at least one flag is set. For example,
                // ida and paralelo true with volta false on a single-phase command gives Hot 1,
                // Return 0, Parallel 2; a two-phase command gives Hot 2, Return 0, Parallel 4.
                if (TryGetParallelZoneFlags(graph, start, rawLabel, result.PanelElementId, out zonaIda, out zonaParalelo, out zonaVolta) &&
                    (zonaIda || zonaParalelo || zonaVolta))
                {
                    result.Hot = zonaIda ? (comandoBifasico ? 2 : 1) : 0;
                    result.Neutral = 0;
                    result.Return = zonaVolta ? (comandoBifasico ? 2 : 1) : 0;
                    result.Ground = 0;
                    result.Parallel = zonaParalelo ? (comandoBifasico ? 4 : 2) : 0;
                    result.GroundCableSize = "";
                    result.PreferirFaseComandoPorLetra = false;
                    return result;
                }

                bool retornoParalelo = false;
                // Hot and Return are exclusive here. retornoParalelo puts the phase wires in Hot,
                // otherwise they go in Return, and Parallel is set to 2 or 4 either way.
                if (TryClassifyDirectParallelBranchByControlRole(graph, start, rawLabel, result.PanelElementId, out retornoParalelo))
                {
                    result.Hot = retornoParalelo ? (comandoBifasico ? 2 : 1) : 0;
                    result.Neutral = 0;
                    result.Return = retornoParalelo ? 0 : (comandoBifasico ? 2 : 1);
                    result.Ground = 0;
                    result.Parallel = comandoBifasico ? 4 : 2;
                    result.GroundCableSize = "";
                    result.PreferirFaseComandoPorLetra = false;
                    return result;
                }

                bool chegaNoGrupoIntermediario = false;
                // Same split as the direct branch, keyed on whether the segment reaches the
                // intermediate group. This branch leaves PreferirFaseComandoPorLetra as
                // ApplyLightingBaseConductors set it.
                if (TryClassifyParallelBranchInIntermediateGroup(graph, start, rawLabel, out chegaNoGrupoIntermediario))
                {
                    result.Hot = chegaNoGrupoIntermediario ? (comandoBifasico ? 2 : 1) : 0;
                    result.Neutral = 0;
                    result.Return = chegaNoGrupoIntermediario ? 0 : (comandoBifasico ? 2 : 1);
                    result.Ground = 0;
                    result.Parallel = comandoBifasico ? 4 : 2;
                    result.GroundCableSize = "";
                    return result;
                }

                // A segment attached directly to an intermediate control carries only the parallel
                // conductors; all other counts are zeroed.
                if (IsSegmentDirectlyAttachedToIntermediateControlLabel(graph, start, rawLabel))
                {
                    result.Hot = 0;
                    result.Neutral = 0;
                    result.Return = 0;
                    result.Ground = 0;
                    result.Parallel = comandoBifasico ? 4 : 2;
                    result.GroundCableSize = "";
                    return result;
                }

                Stopwatch swClassificar = Stopwatch.StartNew();
                LightingSegmentKind kind = ClassifyLightingSegmentKind(graph, start, rawLabel);
                swClassificar.Stop();
                BelravelV272SomarTempo("79 - ConductorSummary: classificar trecho de iluminação", swClassificar.ElapsedMilliseconds, 1);

                if (kind == LightingSegmentKind.ParallelToParallel)
                {
                    result.Hot = 0;
                    result.Neutral = 0;
                    result.Return = 0;
                    result.Ground = 0;
                    result.Parallel = comandoBifasico ? 4 : 2;
                    result.GroundCableSize = "";
                    return result;
                }

                // PanelToParallel keeps the Hot and Neutral from the base conductors and clears
                // the rest.
                if (kind == LightingSegmentKind.PanelToParallel)
                {
                    result.Return = 0;
                    result.Ground = 0;
                    result.Parallel = 0;
                    result.GroundCableSize = "";
                    return result;
                }

                if (kind == LightingSegmentKind.ParallelFeedWithTravellers)
                {
                    result.Hot = comandoBifasico ? 2 : 1;
                    result.Neutral = 0;
                    result.Return = 0;
                    result.Ground = 0;
                    result.Parallel = comandoBifasico ? 4 : 2;
                    result.GroundCableSize = "";
                    return result;
                }

                if (kind == LightingSegmentKind.ParallelReturnWithTravellers)
                {
                    result.Hot = 0;
                    result.Neutral = 0;
                    result.Return = comandoBifasico ? 2 : 1;
                    result.Ground = 0;
                    result.Parallel = comandoBifasico ? 4 : 2;
                    result.GroundCableSize = "";
                    return result;
                }

                if (kind == LightingSegmentKind.ParallelToLight)
                {
                    result.Hot = 0;
                    result.Neutral = 0;
                    result.Return = comandoBifasico ? 2 : 1;
                    result.Ground = 0;
                    result.Parallel = 0;
                    result.GroundCableSize = "";
                    // Phase-by-letter preference is turned on only for a single-phase command; a
                    // two-phase command turns it off.
                    result.PreferirFaseComandoPorLetra = !comandoBifasico;
                    return result;
                }

                if (kind == LightingSegmentKind.ControlToLight)
                {
                    if (IsBiphasicLightingCommandLabel(rawLabel))
                    {
                        // A two-phase command always returns 2 wires here, and adds 2 hots only
                        // when the segment also lies on the panel-to-control path.
                        bool voltaParaPainelBifasica = IsSegmentOnPanelToControlPathForLabel(graph, start, rawLabel);

                        result.Hot = voltaParaPainelBifasica ? 2 : 0;
                        result.Neutral = 0;
                        result.Return = 2;
                        result.Ground = 0;
                        result.Parallel = 0;
                        result.GroundCableSize = "";
                        result.PreferirFaseComandoPorLetra = false;
                        return result;
                    }

                    // Single-phase case: a segment on the panel-to-control path carries one hot,
                    // while one off that path carries a neutral only if the label requires it. For
                    // example, off path with a required neutral gives Hot 0, Neutral 1, Return 1.
                    bool voltaParaPainel = IsSegmentOnPanelToControlPathForLabel(graph, start, rawLabel);

                    int hotsDoLabel = InferLightingHotCount(rawLabel, result.DistributionSystem);
                    bool neutroDoLabel = LightingCircuitShouldHaveNeutral(rawLabel, result.DistributionSystem, hotsDoLabel);

                    result.Hot = voltaParaPainel ? 1 : 0;
                    result.Neutral = (!voltaParaPainel && neutroDoLabel) ? 1 : 0;
                    result.Return = 1;
                    result.Ground = 0;
                    result.Parallel = 0;
                    result.GroundCableSize = "";
                    result.PreferirFaseComandoPorLetra = true;
                    return result;
                }

                if (kind == LightingSegmentKind.LightToLightSameCommand)
                {
                    // The base hot count and whether the base had a neutral are captured before
                    // any field is overwritten, since the rules below branch on them.
                    int hotsBase = result.Hot;
                    bool base2F = result.Neutral > 0;

                    Stopwatch swParalelo = Stopwatch.StartNew();
                    bool paraleloExato = IsExactParallelToParallelPathSegment(graph, start, rawLabel);
                    swParalelo.Stop();
                    BelravelV272SomarTempo("80 - ConductorSummary: caminho paralelo exato", swParalelo.ElapsedMilliseconds, 1);

                    long painelDoSegmento = result.PanelElementId;

                    // True when any parallel control device matches the label and belongs to the
                    // same panel. A panel id of zero or less on either side counts as a match, so
                    // an unresolved panel does not exclude a control.
                    bool comandoIntermediario = graph != null && graph.Terminals != null &&
                        graph.Terminals.Any(t =>
                        {
                            if (t == null || !t.IsControlDevice || !t.IsParallelControl) return false;
                            if (!ControlMatchesLightingLabelScoped(graph, t, rawLabel)) return false;
                            long painelTerminal = ResolverPainelAlvoDoLabelParaControle(graph, t, rawLabel);
                            return painelDoSegmento <= 0 || painelTerminal <= 0 || painelDoSegmento == painelTerminal;
                        });

                    if (comandoIntermediario && comandoBifasico)
                    {
                        bool saiUmPar = IsSegmentOnPanelToControlPathForLabel(graph, start, rawLabel);
                        bool entraUmPar = IsExactParallelControlToLightPathSegment(graph, start, rawLabel);

                        result.Hot = saiUmPar ? 2 : 0;
                        result.Neutral = 0;
                        result.Return = entraUmPar ? 2 : 0;
                        // When the segment is on neither the outgoing nor the return path, Return
                        // is forced to 2 so the segment still carries the command pair.
                        if (result.Hot == 0 && result.Return == 0)
                            result.Return = 2;
                        result.Ground = 0;
                        result.Parallel = paraleloExato ? 4 : 0;
                        result.GroundCableSize = "";
                        result.PreferirFaseComandoPorLetra = false;
                        return result;
                    }

                    // With no intermediate control, the counts depend on three path tests: the
                    // segment is a terminal end, it lies on the panel-to-control path, or it lies
                    // on the exact control-to-light path.
                    if (!comandoIntermediario)
                    {
                        Stopwatch swTerminal = Stopwatch.StartNew();
                        bool terminalFinal = IsTerminalLightingEndSegment(graph, start, rawLabel);
                        swTerminal.Stop();
                        BelravelV272SomarTempo("81 - ConductorSummary: detectar fim de iluminação", swTerminal.ElapsedMilliseconds, 1);

                        Stopwatch swPainelControle = Stopwatch.StartNew();
                        bool partePainelControle = IsSegmentOnPanelToControlPathForLabel(graph, start, rawLabel);
                        swPainelControle.Stop();
                        BelravelV272SomarTempo("82 - ConductorSummary: caminho painel-controle", swPainelControle.ElapsedMilliseconds, 1);

                        Stopwatch swControleFinal = Stopwatch.StartNew();
                        bool voltaPorControleFinal = IsExactControlToLightPathSegment(graph, start, rawLabel);
                        swControleFinal.Stop();
                        BelravelV272SomarTempo("83 - ConductorSummary: caminho controle-luminária", swControleFinal.ElapsedMilliseconds, 1);

                        if (IsBiphasicLightingCommandLabel(rawLabel))
                        {
                            // A two-phase command on the panel-to-control path, and not at the
                            // end, carries 2 hots plus 2 returns only on the control-to-light
                            // path. Everywhere else it carries just the 2 returns.
                            if (partePainelControle && !terminalFinal)
                            {
                                result.Hot = 2;
                                result.Return = voltaPorControleFinal ? 2 : 0;
                            }
                            else
                            {
                                result.Hot = 0;
                                result.Return = 2;
                            }

                            result.Neutral = 0;
                            result.Ground = 0;
                            result.Parallel = 0;
                            result.GroundCableSize = "";
                            result.PreferirFaseComandoPorLetra = false;
                            return result;
                        }

                        // A base with a neutral keeps the neutral on every segment and adds one
                        // hot only on a non-terminal panel-to-control segment.
                        if (base2F)
                        {
                            if (terminalFinal || !partePainelControle)
                            {
                                result.Hot = 0;
                                result.Neutral = 1;
                            }
                            else
                            {
                                result.Hot = 1;
                                result.Neutral = 1;
                            }
                        }
                        else if (hotsBase >= 2)
                        {
                            if (partePainelControle && !terminalFinal)
                            {
                                result.Hot = Math.Max(2, hotsBase);
                                result.Neutral = 0;
                                result.Return = voltaPorControleFinal ? 1 : 0;
                            }
                            else
                            {
                                result.Hot = 1;
                                result.Neutral = 0;
                                result.Return = 1;
                            }
                        }
                        else
                        {
                            result.Hot = (partePainelControle && !terminalFinal) ? 1 : 0;
                            result.Neutral = 0;
                        }

                        // Return becomes 1 unless the base has two or more hots and the segment is
                        // a non-terminal part of the panel-to-control path. For example, with
                        // hotsBase 1 Return is always 1. With hotsBase 2 on such a segment, Return
                        // stays 0 unless it is also on the control-to-light path.
                        if ((!((hotsBase >= 2) && partePainelControle) || terminalFinal))
                        {
                            result.Return = 1;
                        }

                        if ((hotsBase >= 2) && partePainelControle && !terminalFinal && voltaPorControleFinal)
                        {
                            result.Return = 1;
                        }

                        result.Ground = 0;
                        result.Parallel = 0;
                        result.GroundCableSize = "";
                        return result;
                    }
                    else if (base2F)
                    {
                        // With an intermediate control on a single-phase command, a base with a
                        // neutral carries only the neutral, two or more base hots carry one hot,
                        // and otherwise neither. Return is then 1 in every case, and Parallel is 2
                        // only on the exact parallel path.
                        result.Hot = 0;
                        result.Neutral = 1;
                    }
                    else if (hotsBase >= 2)
                    {
                        result.Hot = 1;
                        result.Neutral = 0;
                    }
                    else
                    {
                        result.Hot = 0;
                        result.Neutral = 0;
                    }

                    result.Return = 1;
                    result.Ground = 0;
                    result.Parallel = paraleloExato ? 2 : 0;
                    result.GroundCableSize = "";
                }
                else
                {
                    // Other segment kinds keep the base hot, neutral and parallel counts but drop
                    // return and ground.
                    result.Return = 0;
                    result.Ground = 0;
                    result.GroundCableSize = "";
                }

                return result;
            }

            // Applies only to labels without a letter suffix that fall through. Ground is removed
            // when DistributionSystem is non-empty and contains no "T" in any case. An empty or
            // whitespace value keeps the ground, and so does any value containing "t" anywhere.
            if (!string.IsNullOrWhiteSpace(result.DistributionSystem) &&
                result.DistributionSystem.IndexOf("T", StringComparison.OrdinalIgnoreCase) < 0)
            {
                result.Ground = 0;
                result.GroundCableSize = "";
            }

            return result;
        }
    }
}
