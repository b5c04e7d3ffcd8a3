/*
 * Finds lighting segments whose return conductors run through a panel instead of going straight
 * from control to light, logs them for diagnosis and repairs them. A snapshot routine walks the
 * run carriers of a built graph and writes one diagnostic row per segment and label through
 * BelravelV316EscreverLinha, mixing stored conductor summaries with freshly computed
 * classifications. The transit test pairs qualifying control devices with lights of the same label
 * and asks whether the segment lies on a control-to-panel or panel-to-light shortest path; a
 * looser diagnostic form of that test feeds only the snapshot. The restore routine runs the
 * transit test inside one Revit transaction to add or rewrite summaries, store them on the segment
 * and copy them into tags whose type name carries the segment id and a summary index. A last
 * helper decides from the circuits of a panel whether it needs a neutral.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows;
using EvviLin.Commands;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Writes a diagnostic snapshot of the graph for stage etapa. analiseCompleta turns on the
        /// per-label analysis; when it is false, rows carry only stored summaries, the computed
        /// text columns stay empty and the flag columns read 0.
        /// </summary>
        private void BelravelV316RegistrarSnapshot(
            Document doc,
            View view,
            GraphBuildResult graph,
            string etapa,
            bool analiseCompleta)
        {
            try
            {
                // Returning here, before anything is collected, skips all graph and storage reads
                // when no diagnostic path is set.
                if (string.IsNullOrWhiteSpace(_belravelV316DiagCompletoPath))
                    return;

                if (graph == null)
                    return;

                // Keeps only run carriers from the graph's elements, one per integer id (the first
                // one seen), sorted by id so rows come out in a stable order from one snapshot to
                // the next.
                List<Element> trechos = graph.Elements.Values
                    .Where(e => e != null && IsRunCarrier(e))
                    .GroupBy(e => BelravelIdInt(e.Id))
                    .Select(g => g.First())
                    .OrderBy(e => BelravelIdInt(e.Id))
                    .ToList();

                foreach (Element trecho in trechos)
                {
                    // Each segment has its own try, so a failing segment produces an ERRO_SEGMENTO
                    // row and the loop goes on with the next one.
                    try
                    {
                        // A null result from storage counts as no summaries, so the label list
                        // then depends only on the strict analysis.
                        List<ConductorSummary> summaries = BelravelV293LerSummariesDoStorage(trecho) ?? new List<ConductorSummary>();

                        SegmentAnalysisResult analise = null;
                        if (analiseCompleta)
                        {
                            // A failing strict analysis is swallowed and treated as absent, so the
                            // row still records the stored labels.
                            try { analise = AnalyzeSelectedSegmentStrict(graph, trecho); }
                            catch { analise = null; }
                        }

                        List<string> labels = new List<string>();
                        labels.AddRange(summaries
                            .Where(x => x != null)
                            .Select(x => SafeString(x.DisplayLabel)));

                        if (analise != null && analise.FinalLabels != null)
                            labels.AddRange(analise.FinalLabels);

                        // Labels from storage and from analysis are merged, blanks are dropped and
                        // case-insensitive duplicates are removed; the first spelling seen wins,
                        // which is the stored one when both exist.
                        labels = labels
                            .Where(x => !string.IsNullOrWhiteSpace(x))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        // analiseLabels keeps the raw analysis labels in their order, without
                        // deduplication, joined by '|', so the row shows what the analysis alone
                        // produced.
                        string analiseLabels = analise != null && analise.FinalLabels != null
                            ? string.Join("|", analise.FinalLabels)
                            : string.Empty;

                        string assinaturaSummaries = BelravelV281AssinaturaSummaries(summaries);
                        string rawStorage = BelravelV316StorageRaw(trecho);
                        string nosTrecho = BelravelV316NosDoElemento(graph, trecho);
                        string vizinhos = BelravelV316VizinhosDoElemento(graph, trecho);
                        string paramsRelevantes = BelravelV316ParametrosRelevantes(trecho);

                        // A segment with no label still gets one SEGMENT row tagged SEM_LABEL. Its
                        // label and conductor columns are left empty so that the trailing columns
                        // stay in the same positions as in SEGMENT_LABEL rows.
                        if (labels.Count == 0)
                        {
                            BelravelV316EscreverLinha(
                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                                "SEGMENT",
                                etapa,
                                BelravelIdInt(trecho.Id).ToString(CultureInfo.InvariantCulture),
                                SafeCategory(trecho),
                                SafeName(trecho),
                                SafeFamily(trecho),
                                SafeType(trecho),
                                "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
                                nosTrecho,
                                vizinhos,
                                analiseLabels,
                                assinaturaSummaries,
                                rawStorage,
                                paramsRelevantes,
                                "",
                                "",
                                "",
                                "",
                                "",
                                "SEM_LABEL");
                            continue;
                        }

                        foreach (string label in labels)
                        {
                            // Takes the stored summary whose display label matches this label
                            // after trimming; when there are duplicates, the first one in storage
                            // order is used.
                            ConductorSummary resumo = summaries.FirstOrDefault(x =>
                                x != null &&
                                StringEquals(SafeString(x.DisplayLabel).Trim(), SafeString(label).Trim()));

                            ConductorSummary resumoCalculado = null;
                            if (analiseCompleta)
                            {
                                try { resumoCalculado = BuildConductorSummaryForSegment(graph, trecho, label); }
                                catch { resumoCalculado = null; }
                            }

                            // Stored data takes precedence over computed data, and the last column
                            // of the row records which source was used.
                            ConductorSummary resumoFinal = resumo ?? resumoCalculado;

                            string segmentKind = "";
                            bool onControlToPanel = false;
                            bool exactControl = false;
                            bool passaQdc = false;
                            bool terminalFinal = false;
                            bool exactLight = false;
                            bool transito = false;
                            long elementIdPainel = 0L;
                            string pathLightByControl = "";

                            // Each classification runs in its own try, so a failing check keeps
                            // its default (empty kind, false, 0) without hiding the others.
                            if (analiseCompleta)
                            {
                                try { segmentKind = ClassifyLightingSegmentKind(graph, trecho, label).ToString(); } catch { }
                                try { onControlToPanel = IsSegmentOnPanelToControlPathForLabel(graph, trecho, label); } catch { }
                                try { exactControl = IsExactControlToLightPathSegment(graph, trecho, label); } catch { }
                                try { passaQdc = BelravelV316TrechoEstaNoCaminhoControleLuzViaQdcDiagnostico(graph, trecho, label); } catch { }
                                try { terminalFinal = IsTerminalLightingEndSegment(graph, trecho, label); } catch { }
                                try { exactLight = IsExactLightToLightPathSegment(graph, trecho, label); } catch { }
                                try { transito = BelravelV314TrechoRequerTransitoNoQdc(graph, trecho, label); } catch { }
                                try { elementIdPainel = ResolvePanelElementIdForLabel(graph, trecho, label); } catch { }

                                try
                                {
                                    // Rebuilds every control-to-light shortest path for this label
                                    // with the same node and label filters as the transit test,
                                    // except that parallel and intermediate controls are not
                                    // excluded here.
                                    List<TerminalAttachment> controles = graph.Terminals
                                        .Where(t => t != null &&
                                                    t.IsControlDevice &&
                                                    ControlMatchesLightingLabelScoped(graph, t, label) &&
                                                    t.NodeKeys != null &&
                                                    t.NodeKeys.Count > 0)
                                        .ToList();

                                    List<TerminalAttachment> lampadas = graph.Terminals
                                        .Where(t => t != null &&
                                                    t.IsLighting &&
                                                    StringEquals(t.Label, label) &&
                                                    t.NodeKeys != null &&
                                                    t.NodeKeys.Count > 0)
                                        .ToList();

                                    List<string> caminhos = new List<string>();
                                    foreach (TerminalAttachment c in controles)
                                    {
                                        foreach (TerminalAttachment l in lampadas)
                                        {
                                            // Each path found is written as
                                            // controlId->lightId=owner>owner..., and all pairs are
                                            // joined with ' | '. Pairs without a path are left
                                            // out, so an empty column can mean either no matching
                                            // terminals or no connection.
                                            PathSearchResult p = FindShortestPathBetweenNodeSets(graph, c.NodeKeys, l.NodeKeys);
                                            if (p != null && p.Found && p.OwnerPath != null)
                                                caminhos.Add(c.TerminalId.ToString() + "->" + l.TerminalId.ToString() + "=" + string.Join(">", p.OwnerPath));
                                        }
                                    }

                                    pathLightByControl = string.Join(" | ", caminhos);
                                }
                                catch { }
                            }

                            // Numbers are written in invariant culture, booleans become 1 or 0,
                            // and a resolved panel id of zero or less is written as an empty
                            // field.
                            BelravelV316EscreverLinha(
                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                                "SEGMENT_LABEL",
                                etapa,
                                BelravelIdInt(trecho.Id).ToString(CultureInfo.InvariantCulture),
                                SafeCategory(trecho),
                                SafeName(trecho),
                                SafeFamily(trecho),
                                SafeType(trecho),
                                label,
                                ExtractBaseCircuit(label),
                                ExtractCommandSuffixFromLabel(label),
                                resumoFinal != null ? resumoFinal.PanelElementId.ToString(CultureInfo.InvariantCulture) : "",
                                resumoFinal != null ? SafeString(resumoFinal.PanelName) : "",
                                resumoFinal != null ? SafeString(resumoFinal.DistributionSystem) : "",
                                resumoFinal != null ? resumoFinal.Hot.ToString(CultureInfo.InvariantCulture) : "",
                                resumoFinal != null ? resumoFinal.Neutral.ToString(CultureInfo.InvariantCulture) : "",
                                resumoFinal != null ? resumoFinal.Ground.ToString(CultureInfo.InvariantCulture) : "",
                                resumoFinal != null ? resumoFinal.Return.ToString(CultureInfo.InvariantCulture) : "",
                                resumoFinal != null ? resumoFinal.Parallel.ToString(CultureInfo.InvariantCulture) : "",
                                resumoFinal != null ? resumoFinal.PowerParallelPerPhase.ToString(CultureInfo.InvariantCulture) : "",
                                resumoFinal != null ? SafeString(resumoFinal.FasesExplicitas) : "",
                                resumoFinal != null ? SafeString(resumoFinal.CableSize) : "",
                                resumoFinal != null ? SafeString(resumoFinal.GroundCableSize) : "",
                                segmentKind,
                                onControlToPanel ? "1" : "0",
                                exactControl ? "1" : "0",
                                passaQdc ? "1" : "0",
                                terminalFinal ? "1" : "0",
                                exactLight ? "1" : "0",
                                transito ? "1" : "0",
                                elementIdPainel > 0 ? elementIdPainel.ToString(CultureInfo.InvariantCulture) : "",
                                nosTrecho,
                                vizinhos,
                                analiseLabels,
                                assinaturaSummaries,
                                rawStorage,
                                paramsRelevantes,
                                "",
                                "",
                                "",
                                "",
                                pathLightByControl,
                                resumo != null ? "FONTE=STORAGE" : (resumoCalculado != null ? "FONTE=CALCULADO" : "SEM_SUMMARY"));
                        }
                    }
                    catch (Exception exSeg)
                    {
                        // The error row reads the graph and storage columns again, because the
                        // failure may have happened before they were captured. If one of these
                        // calls throws, the outer catch reports the whole snapshot as failed and
                        // the remaining segments are not written.
                        BelravelV316EscreverLinha(
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                            "ERRO_SEGMENTO",
                            etapa,
                            BelravelIdInt(trecho.Id).ToString(CultureInfo.InvariantCulture),
                            SafeCategory(trecho),
                            SafeName(trecho),
                            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
                            BelravelV316NosDoElemento(graph, trecho),
                            BelravelV316VizinhosDoElemento(graph, trecho),
                            "",
                            "",
                            BelravelV316StorageRaw(trecho),
                            BelravelV316ParametrosRelevantes(trecho),
                            "",
                            "",
                            "",
                            "",
                            "",
                            exSeg.GetType().Name + ": " + exSeg.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure outside a segment's own try, including one raised while writing an
                // error row, ends the snapshot with a single ERRO_SNAPSHOT row that carries the
                // exception type and message.
                BelravelV316EscreverLinha(
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    "ERRO_SNAPSHOT",
                    etapa,
                    "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when the segment is needed only for a route through a panel: for some
        /// control/light pair of this label, the direct shortest path skips the segment, yet a
        /// control-to-panel or panel-to-light leg passes through it. Any failure returns false.
        /// </summary>
        private bool BelravelV314TrechoRequerTransitoNoQdc(GraphBuildResult graph, Element trecho, string label)
        {
            try
            {
                if (graph == null || trecho == null || string.IsNullOrWhiteSpace(label) || graph.Terminals == null)
                    return false;

                long trechoId = BelravelIdInt(trecho.Id);
                if (trechoId <= 0L)
                    return false;

                // Controls qualify when they are control devices, not parallel, not intermediate
                // terminals, scoped to this label and attached to at least one graph node. Lights
                // need the exact label and at least one node.
                List<TerminalAttachment> controles = graph.Terminals
                    .Where(t => t != null &&
                                t.IsControlDevice &&
                                !t.IsParallelControl &&
                                !BelravelV257TerminalEhIntermediario(trecho.Document, t.TerminalId))
                    .Where(t => ControlMatchesLightingLabelScoped(graph, t, label))
                    .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                    .ToList();

                List<TerminalAttachment> lampadas = graph.Terminals
                    .Where(t => t != null && t.IsLighting && StringEquals(t.Label, label))
                    .Where(t => t.NodeKeys != null && t.NodeKeys.Count > 0)
                    .ToList();

                if (controles.Count == 0 || lampadas.Count == 0)
                    return false;

                foreach (TerminalAttachment control in controles)
                {
                    foreach (TerminalAttachment light in lampadas)
                    {
                        PathSearchResult path = FindShortestPathBetweenNodeSets(
                            graph,
                            control.NodeKeys,
                            light.NodeKeys);

                        // When the direct control-to-light path already uses the segment, this
                        // pair is not a transit case and the next pair is tried.
                        if (path != null && path.Found && PathContainsOwner(path.OwnerPath, trechoId))
                            continue;

                        long panelId = 0L;
                        // When both terminals report the same positive panel, that panel is used.
                        // Otherwise the panel is resolved from the control and dropped if the
                        // light names a different one: a control resolved to 50 with a light on 60
                        // skips the pair, while a light with 0 accepts 50.
                        if (control.PanelElementId > 0L && light.PanelElementId > 0L && control.PanelElementId == light.PanelElementId)
                        {
                            panelId = control.PanelElementId;
                        }
                        else
                        {
                            panelId = ResolverPainelAlvoDoLabelParaControle(graph, control, label);
                            if (panelId > 0L && light.PanelElementId > 0L && light.PanelElementId != panelId)
                                panelId = 0L;
                        }

                        if (panelId > 0L && BelravelV315TrechoEstaNoCaminhoControleLuzViaQdc(graph, control, light, panelId, trechoId))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Looser diagnostic form of the transit test, used by the snapshot. It does not skip pairs
        /// whose direct path already uses the segment, so it reports whether the segment lies on
        /// any route through a panel at all.
        /// </summary>
        private bool BelravelV316TrechoEstaNoCaminhoControleLuzViaQdcDiagnostico(GraphBuildResult graph, Element trecho, string label)
        {
            try
            {
                if (graph == null || trecho == null || string.IsNullOrWhiteSpace(label) || graph.Terminals == null)
                    return false;

                long trechoId = BelravelIdInt(trecho.Id);
                if (trechoId <= 0L)
                    return false;

                List<TerminalAttachment> controles = graph.Terminals
                    .Where(t => t != null &&
                                t.IsControlDevice &&
                                !t.IsParallelControl &&
                                !BelravelV257TerminalEhIntermediario(trecho.Document, t.TerminalId) &&
                                ControlMatchesLightingLabelScoped(graph, t, label) &&
                                t.NodeKeys != null &&
                                t.NodeKeys.Count > 0)
                    .ToList();

                List<TerminalAttachment> lampadas = graph.Terminals
                    .Where(t => t != null &&
                                t.IsLighting &&
                                StringEquals(t.Label, label) &&
                                t.NodeKeys != null &&
                                t.NodeKeys.Count > 0)
                    .ToList();

                if (controles.Count == 0 || lampadas.Count == 0)
                    return false;

                foreach (TerminalAttachment control in controles)
                {
                    foreach (TerminalAttachment light in lampadas)
                    {
                        long panelId = 0L;
                        // Panel resolution differs from the transit test: the control's resolved
                        // panel is tried first, then the light's own panel, and a light with no
                        // panel accepts whichever panel was found.
                        try { panelId = ResolverPainelAlvoDoLabelParaControle(graph, control, label); } catch { panelId = 0L; }
                        if (panelId <= 0L)
                        {
                            try { panelId = light.PanelElementId; } catch { panelId = 0L; }
                        }

                        if (panelId > 0L &&
                            (light.PanelElementId <= 0L || light.PanelElementId == panelId) &&
                            BelravelV315TrechoEstaNoCaminhoControleLuzViaQdc(graph, control, light, panelId, trechoId))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Checks whether the segment appears on a shortest path from the control to one panel
        /// node, or on one from another panel node to the light. Returns false for any missing
        /// input, for a panel absent from graph.PanelNodes, or when the panel has fewer than two
        /// distinct nodes.
        /// </summary>
        private bool BelravelV315TrechoEstaNoCaminhoControleLuzViaQdc(
            GraphBuildResult graph,
            TerminalAttachment control,
            TerminalAttachment light,
            long painelElementId,
            long trechoId)
        {
            try
            {
                if (graph == null || control == null || light == null || painelElementId <= 0L || trechoId <= 0L ||
                    control.NodeKeys == null || control.NodeKeys.Count == 0 ||
                    light.NodeKeys == null || light.NodeKeys.Count == 0)
                    return false;

                List<string> painelNodes;
                if (graph.PanelNodes == null ||
                    !graph.PanelNodes.TryGetValue(painelElementId, out painelNodes) ||
                    painelNodes == null)
                    return false;

                List<string> qdcNodes = painelNodes
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Two distinct nodes are the minimum because exit and entry must differ. With
                // nodes A and B, the pairs tried are A out with B in, then B out with A in.
                if (qdcNodes.Count < 2)
                    return false;

                // The path from the control is searched once per exit node, and exits the control
                // cannot reach are skipped before any light path is searched.
                foreach (string saidaControle in qdcNodes)
                {
                    PathSearchResult pathControleParaSaida = FindShortestPathBetweenNodeSets(
                        graph,
                        control.NodeKeys,
                        new List<string> { saidaControle });

                    if (pathControleParaSaida == null || !pathControleParaSaida.Found)
                        continue;

                    foreach (string entradaLuz in qdcNodes)
                    {
                        // An exit node is never reused as the entry, so a route must leave and
                        // re-enter the panel at different nodes.
                        if (StringEquals(saidaControle, entradaLuz))
                            continue;

                        PathSearchResult pathSaidaParaLuz = FindShortestPathBetweenNodeSets(
                            graph,
                            new List<string> { entradaLuz },
                            light.NodeKeys);

                        if (pathSaidaParaLuz == null || !pathSaidaParaLuz.Found)
                            continue;

                        // The two legs are searched independently, so the segment counts when it
                        // lies on either leg; the first pair that includes it returns true.
                        bool passaPorTrecho = PathContainsOwner(pathControleParaSaida.OwnerPath, trechoId) ||
                                              PathContainsOwner(pathSaidaParaLuz.OwnerPath, trechoId);

                        if (passaPorTrecho)
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Rewrites the stored conductor summaries of visible run carriers whose lighting return
        /// passes through a panel. Exceptions raised for one segment are swallowed, and the
        /// transaction is still committed with the changes made to the other segments.
        /// </summary>
        private void BelravelV314RestaurarRetornosAtravessandoQdc(
            Document doc,
            View view,
            GraphBuildResult graph)
        {
            try
            {
                if (doc == null || view == null || graph == null)
                    return;

                // Segments come from the elements visible in the given view rather than from the
                // graph, deduplicated by integer id.
                List<Element> trechos = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e => e != null && IsRunCarrier(e))
                    .GroupBy(e => BelravelIdInt(e.Id))
                    .Select(g => g.First())
                    .ToList();

                if (trechos.Count == 0)
                    return;

                // One transaction wraps all segments, so the storage writes and tag updates of the
                // whole pass are committed together.
                using (Transaction tx = new Transaction(doc, "BELRAVEL - Restaurar retornos atraves do QDC"))
                {
                    tx.Start();

                    foreach (Element trecho in trechos)
                    {
                        try
                        {
                            List<ConductorSummary> summaries = BelravelV293LerSummariesDoStorage(trecho);
                            if (summaries == null)
                                summaries = new List<ConductorSummary>();

                            // Candidate labels are lighting labels with a letter suffix, trimmed
                            // and made distinct without regard to case, and kept only when this
                            // segment is a transit case for them.
                            List<string> labelsCandidatos = graph.Terminals
                                .Where(t => t != null &&
                                            t.IsLighting &&
                                            !string.IsNullOrWhiteSpace(t.Label) &&
                                            HasLetterSuffix(t.Label))
                                .Select(t => t.Label.Trim())
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .Where(label => BelravelV314TrechoRequerTransitoNoQdc(graph, trecho, label))
                                .ToList();

                            foreach (string labelEspecial in labelsCandidatos)
                            {
                                // A label already present in storage keeps its existing summary,
                                // which the loop below rewrites; only missing labels get a new
                                // summary.
                                bool jaRepresentado = summaries.Any(x =>
                                    x != null &&
                                    StringEquals(SafeString(x.DisplayLabel).Trim(), labelEspecial));

                                if (jaRepresentado)
                                    continue;

                                // Builds the summary from the segment's graph context and falls
                                // back to a label-only summary; when both return null, the label
                                // is skipped.
                                ConductorSummary resumoCalculado = BuildConductorSummaryForSegment(
                                    graph,
                                    trecho,
                                    labelEspecial);

                                if (resumoCalculado == null)
                                    resumoCalculado = BuildConductorSummaryForSingleLabel(labelEspecial);

                                if (resumoCalculado == null)
                                    continue;

                                // The label is forced onto DisplayLabel so that the rewrite loop
                                // and the tag update find the new summary under this label.
                                resumoCalculado.DisplayLabel = labelEspecial;
                                // Appending keeps the index of every existing summary unchanged.
                                // BelravelV314AtualizarTagsExistentesDoTrecho relies on this,
                                // because tag types point at summaries by position.
                                summaries.Add(resumoCalculado);
                            }

                            if (summaries.Count == 0)
                                continue;

                            bool alterado = false;
                            foreach (ConductorSummary resumo in summaries)
                            {
                                if (resumo == null)
                                    continue;

                                string labelResumo = SafeString(resumo.DisplayLabel).Trim();
                                if (string.IsNullOrWhiteSpace(labelResumo))
                                    continue;

                                // Only labels with a letter suffix that this segment carries in
                                // transit are rewritten; every other summary stays as it was.
                                if (!HasLetterSuffix(labelResumo))
                                    continue;

                                bool transito = BelravelV314TrechoRequerTransitoNoQdc(graph, trecho, labelResumo);
                                if (!transito)
                                    continue;

                                // The panel is replaced only when an exact panel is found for the
                                // label. Its name comes from GetPanelName, or else from the
                                // element's Name, and the element is looked up in the graph before
                                // the document. If the lookup fails, the new id is kept with the
                                // old name.
                                long painelIdCorreto = BelravelV317ResolverPainelExatoDoLabel(graph, labelResumo);
                                if (painelIdCorreto > 0L)
                                {
                                    resumo.PanelElementId = painelIdCorreto;

                                    try
                                    {
                                        Element painelCorreto = null;
                                        if (graph.Elements != null)
                                            graph.Elements.TryGetValue(painelIdCorreto, out painelCorreto);

                                        if (painelCorreto == null && trecho.Document != null)
                                            painelCorreto = trecho.Document.GetElement(BelravelElementId(painelIdCorreto));

                                        if (painelCorreto != null)
                                        {
                                            resumo.PanelName = SafeString(GetPanelName(painelCorreto));
                                            if (string.IsNullOrWhiteSpace(resumo.PanelName))
                                                resumo.PanelName = SafeString(painelCorreto.Name);
                                        }
                                    }
                                    catch { }
                                }

                                // pertencePainelFiltrado decides whether this segment carries
                                // phase conductors: on the panel-to-control stretch it gets hots,
                                // elsewhere only returns and possibly a neutral.
                                bool pertencePainelFiltrado = IsSegmentOnPanelToControlPathForLabel(
                                    graph,
                                    trecho,
                                    labelResumo);

                                // Biphasic command labels get 2 hots only on the panel-to-control
                                // path, never a neutral, always 2 returns, and phase selection by
                                // letter is turned off.
                                if (IsBiphasicLightingCommandLabel(labelResumo))
                                {
                                    resumo.Hot = pertencePainelFiltrado ? 2 : 0;
                                    resumo.Neutral = 0;
                                    resumo.Return = 2;
                                    resumo.PreferirFaseComandoPorLetra = false;
                                }
                                else
                                {
                                    // Other labels get 1 hot on the panel-to-control path. Off
                                    // that path, a neutral is added only when the label and the
                                    // distribution system call for one. Return is always 1 and
                                    // phase selection by letter is on. For example, a segment off
                                    // the path with a neutral distribution ends with Hot 0,
                                    // Neutral 1, Return 1.
                                    int hotMaximo = InferLightingHotCount(labelResumo, resumo.DistributionSystem);
                                    bool distributionIndicaNeutro = LightingCircuitShouldHaveNeutral(
                                        labelResumo,
                                        resumo.DistributionSystem,
                                        hotMaximo);

                                    resumo.Hot = pertencePainelFiltrado ? 1 : 0;
                                    resumo.Neutral = (!pertencePainelFiltrado && distributionIndicaNeutro) ? 1 : 0;
                                    resumo.Return = 1;
                                    resumo.PreferirFaseComandoPorLetra = true;
                                }

                                // Ground and parallel counts and the ground size are cleared for
                                // every rewritten summary, whichever branch ran.
                                resumo.Ground = 0;
                                resumo.Parallel = 0;
                                resumo.GroundCableSize = "";
                                alterado = true;
                            }

                            // Storage and tags are written only when at least one summary was
                            // rewritten.
                            if (!alterado)
                                continue;

                            // The full list is stored on the segment first, then the tag types and
                            // instances that point at it are updated.
                            GravarLevantamentoFiacaoNoEletroduto(trecho, summaries);
                            BelravelV314AtualizarTagsExistentesDoTrecho(doc, view, trecho, summaries);
                        }
                        catch { }
                    }

                    tx.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies summaries onto the tags in the view whose type name contains _&lt;segmentId&gt;_
        /// followed by a summary index. For example, with segment 12345, a type named ..._12345_2
        /// receives summaries[2]; any text after the digits makes the parse fail, and that tag is
        /// skipped.
        /// </summary>
        private void BelravelV314AtualizarTagsExistentesDoTrecho(
            Document doc,
            View view,
            Element trecho,
            List<ConductorSummary> summaries)
        {
            try
            {
                if (doc == null || view == null || trecho == null || summaries == null || summaries.Count == 0)
                    return;

                long trechoId = BelravelIdInt(trecho.Id);
                if (trechoId <= 0L)
                    return;

                string token = "_" + trechoId.ToString(CultureInfo.InvariantCulture) + "_";

                List<Element> elementos = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(el =>
                    {
                        // Elements that have no type element are excluded before the name test.
                        if (!(doc.GetElement(el.GetTypeId()) is ElementType type))
                            return false;

                        string typeName = SafeString(type.Name);
                        return typeName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
                    })
                    .ToList();

                foreach (Element tag in elementos)
                {
                    try
                    {
                        ElementType type = doc.GetElement(tag.GetTypeId()) as ElementType;
                        if (type == null)
                            continue;

                        string typeName = SafeString(type.Name);
                        // The last occurrence of the token is used, so an earlier match in the
                        // name does not shift where the index is read.
                        int pos = typeName.LastIndexOf(token, StringComparison.OrdinalIgnoreCase);
                        if (pos < 0)
                            continue;

                        string indiceTexto = typeName.Substring(pos + token.Length);
                        int index;
                        if (!int.TryParse(indiceTexto, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
                            continue;

                        // Indices outside the list, and indices that point at a null entry, are
                        // ignored.
                        if (index < 0 || index >= summaries.Count)
                            continue;

                        ConductorSummary summary = summaries[index];
                        if (summary == null)
                            continue;

                        // The type is written before the instance. Several tags can share one
                        // type, so each of them writes the same values to that type again.
                        SetBestParameters(type, summary);
                        SetBestParameters(tag, summary);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true when some electrical system whose BaseEquipment is this element is
        /// single-pole, or names one of the listed neutral markers in its normalized distribution
        /// text. Returns false otherwise, including on any error.
        /// </summary>
        private bool BelravelV314PainelAlimentadoRequerNeutro(Element painelAlimentado)
        {
            try
            {
                if (painelAlimentado == null || painelAlimentado.Document == null)
                    return false;

                long paineladoId = BelravelIdInt(painelAlimentado.Id);
                if (paineladoId <= 0L)
                    return false;

                // Uses the shared electrical system cache when it holds entries and queries the
                // document only when the cache is null or empty; this method reads the cache but
                // never fills it.
                List<ElectricalSystem> sistemas = _belravelV271SistemasCache != null && _belravelV271SistemasCache.Count > 0
                    ? _belravelV271SistemasCache
                    : new FilteredElementCollector(painelAlimentado.Document)
                        .OfClass(typeof(ElectricalSystem))
                        .Cast<ElectricalSystem>()
                        .Where(x => x != null)
                        .ToList();

                foreach (ElectricalSystem es in sistemas)
                {
                    try
                    {
                        if (es == null)
                            continue;

                        Element baseEquipment = null;
                        try { baseEquipment = es.BaseEquipment; } catch { }

                        // Systems are matched by the integer id of their base equipment, so
                        // systems belonging to other equipment are skipped.
                        if (baseEquipment == null || BelravelIdInt(baseEquipment.Id) != paineladoId)
                            continue;

                        // The first matching system that is single-pole or names a marker decides
                        // the result; a multi-pole system without a marker just moves the search
                        // on to the next system.
                        if (BelravelV266LerNumeroPolosSistema(es) == 1)
                            return true;

                        string distributionText = BelravelV265NormalizarTexto(
                            ReadDistributionSystemFromElectricalSystem(es));

                        if (distributionText.Contains("127") ||
                            distributionText.Contains("NEUTRO") ||
                            distributionText.Contains("NEUTRAL") ||
                            distributionText.Contains("1FN") ||
                            distributionText.Contains("1P2W"))
                            return true;
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }
    }
}
