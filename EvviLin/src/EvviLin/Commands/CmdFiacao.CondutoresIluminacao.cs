/*
 * Fills the conductor summary of a lighting circuit in a Revit wiring graph and decides whether a
 * wiring segment belongs to a given command label. Cable sections are completed only when empty,
 * first from the panel's schedules and then by a default rule. Hot and neutral counts are derived
 * from the circuit label and the distribution-system text. Segments are classified by cutting the
 * graph at the segment's own element and checking which labelled terminals each side can still
 * reach. When `_belravelV286ModoPreliminar` is set, both section fields are blanked instead of
 * filled. Diagnostic CSV rows are appended only while `_belravelV254CsvPath` holds a path.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using SdColor = System.Drawing.Color;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Completes an empty `CableSize` from the panel schedule. The panel is found by element id
        /// first, then by normalized panel name among the graph's elements. Each lookup label is
        /// tried in order, and the first schedule value that survives normalization wins. Every
        /// exception is swallowed, so the summary is left as far as it got.
        /// </summary>
        private void GarantirSecaoPorTabelaQdcSeVazia(GraphBuildResult graph, Element start, ConductorSummary summary, string rawLabel)
        {
            try
            {
                // This branch runs before any null check, so in preliminary mode the sections are
                // cleared even when `start` or `rawLabel` is missing.
                if (_belravelV286ModoPreliminar)
                {
                    // v2.86: section is filled before scoring/selection, not after per-circuit decision.
                    if (summary != null) { summary.CableSize = string.Empty; summary.GroundCableSize = string.Empty; }
                    return;
                }

                // The emptiness test uses the normalized form, so a value that normalization
                // rejects counts as empty and may be replaced.
                if (summary == null || start == null || string.IsNullOrWhiteSpace(rawLabel)) return;

                // V23: a preenchimento por QDC/tabela só pode completar o que ficou vazio.
                // Se a seção já veio da análise elétrica (InferCableSize / meta / origem do circuito),
                // não sobrescreve por tabela nem aplica maior seção da fiação. Fiação pode somar/conferir,
                // mas respeita a bitola do circuito quando já existe valor válido.
                if (!string.IsNullOrWhiteSpace(NormalizarSecaoParametroFiacao(SimplifyCableSize(summary.CableSize)))) return;

                Document doc = null;
                // A failure reading the document ends the method silently, with `summary`
                // unchanged.
                try { doc = start.Document; } catch { doc = null; }
                if (doc == null) return;

                Element panel = null;
                // An id of zero or less is treated as unset, and the name-based search below is
                // used instead.
                if (summary.PanelElementId > 0)
                {
                    try { panel = doc.GetElement(BelravelElementId(summary.PanelElementId)); } catch { panel = null; }
                }
                if (panel == null && graph != null && !string.IsNullOrWhiteSpace(summary.PanelName))
                {
                    try
                    {
                        // Both names go through `NormalizeScheduleHeader`, so differences that
                        // normalization removes do not block a match. The first matching
                        // panel-like element in dictionary order is taken.
                        string panelKey = NormalizeScheduleHeader(summary.PanelName);
                        foreach (Element e in graph.Elements.Values)
                        {
                            if (e == null || !IsPanelLike(e)) continue;
                            string key = NormalizeScheduleHeader(GetPanelName(e));
                            if (!string.IsNullOrWhiteSpace(key) && key == panelKey) { panel = e; break; }
                        }
                    }
                    catch { }
                }
                if (panel == null) return;

                // The order of the lookup labels matters, because the loop returns on the first
                // label that yields a valid section.
                foreach (string lookup in BuildCircuitLookupLabels(rawLabel))
                {
                    string found = ReadCircuitCableSizeFromSchedules(doc, panel, lookup);
                    // The simplified text is what gets stored. Normalization is used only to test
                    // whether that text is valid.
                    string clean = SimplifyCableSize(found);
                    if (!string.IsNullOrWhiteSpace(NormalizarSecaoParametroFiacao(clean)))
                    {
                        summary.CableSize = clean;
                        // The ground section is copied from the phase section only when the
                        // summary has ground conductors and its own ground section is empty.
                        if (summary.Ground > 0 && string.IsNullOrWhiteSpace(NormalizarSecaoParametroFiacao(SimplifyCableSize(summary.GroundCableSize))))
                            summary.GroundCableSize = clean;
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Second-stage fallback that runs after the schedule lookup. It fills an empty phase
        /// section, then fills an empty ground section from the phase section, or from the same
        /// default rule when the phase section is still empty.
        /// </summary>
        private void GarantirSecaoPadraoResumoFiacao(ConductorSummary summary, string rawLabel)
        {
            try
            {
                if (_belravelV286ModoPreliminar)
                {
                    // v2.86: no post-scoring section fallback belongs in the preliminary stage.
                    if (summary != null) { summary.CableSize = string.Empty; summary.GroundCableSize = string.Empty; }
                    return;
                }

                if (summary == null) return;
                // `InferirSecaoPadraoFiacao` returns an empty string as shown, so a blank phase
                // section stays blank here.
                if (string.IsNullOrWhiteSpace(NormalizarSecaoParametroFiacao(SimplifyCableSize(summary.CableSize))))
                    summary.CableSize = InferirSecaoPadraoFiacao(rawLabel, summary);

                string gtxt = NormalizarSecaoParametroFiacao(SimplifyCableSize(summary.GroundCableSize));
                if (summary.Ground > 0 && string.IsNullOrWhiteSpace(gtxt))
                {
                    string cable = NormalizarSecaoParametroFiacao(SimplifyCableSize(summary.CableSize));
                    // Ground gets the already-normalized phase value when there is one. Otherwise
                    // it gets the default rule's result, which is empty as shown.
                    summary.GroundCableSize = string.IsNullOrWhiteSpace(cable) ? InferirSecaoPadraoFiacao(rawLabel, summary) : cable;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty string for every input, so callers that rely on it leave the section
        /// blank.
        /// </summary>
        private string InferirSecaoPadraoFiacao(string rawLabel, ConductorSummary summary)
        {
            try
            {
                // v2.85: tensões e valores do label de fiação podem conter ponto/vírgula
                // de formatação, como "220.0". Isso não é seção e não pode virar maior seção
                // nem entrar em parâmetro. A seção só deve vir de INT_BitolaCircuito via
                // NormalizarSecaoParametroFiacao/SimplifyCableSize.
                return string.Empty;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Overwrites the summary's conductor counts with the lighting base. Hot and neutral come
        /// from the label and the distribution system. Return and ground are reset to zero and the
        /// ground section is cleared, so this must run before any step that adds returns or ground.
        /// </summary>
        private void ApplyLightingBaseConductors(ConductorSummary summary, string rawLabel)
        {
            if (summary == null) return;

            // The hot count is computed first because the neutral decision depends on it.
            int hot = InferLightingHotCount(rawLabel, summary.DistributionSystem);
            bool hasNeutral = LightingCircuitShouldHaveNeutral(rawLabel, summary.DistributionSystem, hot);

            summary.Hot = hot;
            summary.Neutral = hasNeutral ? 1 : 0;
            summary.Return = 0;
            summary.Ground = 0;
            summary.GroundCableSize = "";
        }

        /// <summary>
        /// Hot-conductor count for a lighting circuit. The number of distinct parts in the base
        /// circuit takes priority and is capped at 3; for example, four parts gives 3. Otherwise
        /// keywords in the normalized distribution text decide, and 1 is the default for an empty
        /// label or unrecognised text.
        /// </summary>
        private int InferLightingHotCount(string rawLabel, string distributionSystem)
        {
            string baseCircuit = ExtractBaseCircuit(rawLabel);
            int parts = CountCircuitParts(baseCircuit);
            // A single-part base circuit falls through to the distribution text instead of
            // returning 1 here.
            if (parts >= 2) return Math.Min(parts, 3);

            string ds = NormalizeScheduleHeader(distributionSystem);
            // Three-phase keywords are tested before two-phase ones, so text that matches both
            // yields 3.
            if (ds.Contains("3F") || ds.Contains("TRIFAS") || ds.Contains("TRIPOLAR")) return 3;
            if (ds.Contains("2F") || ds.Contains("BIFAS") || ds.Contains("BIPOLAR") || ds.Contains("FF")) return 2;
            return 1;
        }

        /// <summary>
        /// Decides the neutral. Any `N` in the normalized distribution text forces a neutral,
        /// including an `N` that is part of a longer word. Otherwise a single-part, single-hot
        /// circuit gets a neutral, and any multi-part or multi-hot circuit does not.
        /// </summary>
        private bool LightingCircuitShouldHaveNeutral(string rawLabel, string distributionSystem, int hotCount)
        {
            string ds = NormalizeScheduleHeader(distributionSystem);
            if (ds.Contains("N")) return true;

            string baseCircuit = ExtractBaseCircuit(rawLabel);
            int parts = CountCircuitParts(baseCircuit);

            // V19: a iluminação individual normalmente vai de A1 até A24 e é monofásica.
            // Por isso, um comando sem sufixo para iluminação deve contar o trecho real como FN/fase+neutro,
            // mesmo quando o label não declara N. Circuitos com letra/fase múltipla (A/B/C) seguem a lógica
            // da distribuição de força/bifásico/trifásico.
            if (parts >= 2 || hotCount >= 2) return false;
            return true;
        }

        /// <summary>
        /// True only for a label with a letter suffix whose base circuit has exactly two distinct
        /// parts.
        /// </summary>
        private bool IsBiphasicLightingCommandLabel(string rawLabel)
        {
            if (string.IsNullOrWhiteSpace(rawLabel) || !HasLetterSuffix(rawLabel)) return false;
            string b = ExtractBaseCircuit(rawLabel);
            return CountCircuitParts(b) == 2;
        }

        /// <summary>
        /// Counts distinct circuit parts after `NormalizeCircuitKey`. Semicolon, hyphen, slash and
        /// comma all act as separators, and repeats are ignored without regard to case. For
        /// example, if normalization leaves "1-3/1", the parts are {1, 3} and the count is 2. Blank
        /// input gives 0.
        /// </summary>
        private int CountCircuitParts(string circuitText)
        {
            circuitText = NormalizeCircuitKey(circuitText);
            if (string.IsNullOrWhiteSpace(circuitText)) return 0;
            return circuitText.Replace(";", ",").Replace("-", ",").Replace("/", ",")
                .Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        }

        private LightingSegmentKind ClassifyLightingSegmentKind(GraphBuildResult graph, Element start, string rawLabel)
        {
            // V22: o parâmetro de fiação 1F/2F/3F, quedas e correção de cálculo do Unifilar não pertencem
            // ao recálculo PRELIMINAR. Este método fica restrito exatamente ao corte/ramo real do comando/circuito
            // em análise e nunca usa origem final de ramo, metadado antigo ou resíduo quente/neutro do grafo inteiro.
            if (graph == null || start == null || string.IsNullOrWhiteSpace(rawLabel)) return LightingSegmentKind.None;
            // `SafeString` guards the text before trimming, so a label made only of whitespace
            // still ends as `None`.
            string label = SafeString(rawLabel).Trim();
            if (string.IsNullOrWhiteSpace(label)) return LightingSegmentKind.None;

            // V19: ordem segura. Primeiro usa somente o corte real do componente.
            // Se não houver ramo lateral de paralelos, usa casos explícitos de segmento exato do comando/circuito.
            LightingSegmentKind byCut = ClassifyLightingSegmentByCut(graph, start, label);
            // A cut result is final. The two explicit path tests run only when the cut finds
            // nothing, and `ControlToLight` is checked before `LightToLightSameCommand`.
            if (byCut != LightingSegmentKind.None) return byCut;

            if (IsExactControlToLightPathSegment(graph, start, label)) return LightingSegmentKind.ControlToLight;
            if (IsExactLightToLightPathSegment(graph, start, label)) return LightingSegmentKind.LightToLightSameCommand;
            return LightingSegmentKind.None;
        }

        /// <summary>
        /// Cut-based classification. For each pair of the segment's distinct nodes, each node is
        /// flood-filled without crossing edges owned by the segment, which gives the two sides. The
        /// flags for each side are then tested against rules in a fixed order, and the first rule
        /// that matches on any pair decides.
        /// </summary>
        private LightingSegmentKind ClassifyLightingSegmentByCut(GraphBuildResult graph, Element start, string label)
        {
            if (graph == null || start == null || string.IsNullOrWhiteSpace(label)) return LightingSegmentKind.None;
            if (!graph.ElementNodes.ContainsKey(BelravelIdInt(start.Id))) return LightingSegmentKind.None;

            List<string> nodes = graph.ElementNodes[BelravelIdInt(start.Id)].Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // With fewer than two distinct nodes there is no pair to split, so no cut can be made.
            if (nodes.Count < 2) return LightingSegmentKind.None;

            long skippedOwner = BelravelIdInt(start.Id);
            for (int i = 0; i < nodes.Count; i++)
            {
                for (int j = i + 1; j < nodes.Count; j++)
                {
                    // Both sides are recomputed for every pair. A segment with n nodes runs
                    // n·(n−1) searches; for example, a two-node segment runs two.
                    HashSet<string> sideA = CollectReachableNodesSkippingOwner(graph, nodes[i], skippedOwner);
                    HashSet<string> sideB = CollectReachableNodesSkippingOwner(graph, nodes[j], skippedOwner);
                    // A node with no adjacency entry yields an empty side, and that pair is
                    // skipped.
                    if (sideA.Count == 0 || sideB.Count == 0) continue;

                    bool aCommand = ComponentHasExactControlLabel(graph, sideA, label);
                    bool bCommand = ComponentHasExactControlLabel(graph, sideB, label);
                    bool aParallel = ComponentHasExactParallelControlLabel(graph, sideA, label);
                    bool bParallel = ComponentHasExactParallelControlLabel(graph, sideB, label);
                    bool aLight = ComponentHasExactLightingLabel(graph, sideA, label);
                    bool bLight = ComponentHasExactLightingLabel(graph, sideB, label);
                    bool aPanel = ComponentHasAnyPanel(graph, sideA);
                    bool bPanel = ComponentHasAnyPanel(graph, sideB);
                    bool aAnyLight = ComponentHasAnyLighting(graph, sideA);
                    bool bAnyLight = ComponentHasAnyLighting(graph, sideB);

                    // A side counts as parallel-only when it holds a parallel control of this
                    // label but no panel and no lighting of any label.
                    bool aOnlyParallel = aParallel && !aPanel && !aAnyLight;
                    bool bOnlyParallel = bParallel && !bPanel && !bAnyLight;
                    // When exactly one side is parallel-only, the segment carries travellers. It
                    // is a feed when that side holds the parallel control nearest to the panel,
                    // and a return otherwise.
                    if (aOnlyParallel && !bOnlyParallel)
                    {
                        return ComponentHasNearestParallelControlLabel(graph, sideA, label)
                            ? LightingSegmentKind.ParallelFeedWithTravellers
                            : LightingSegmentKind.ParallelReturnWithTravellers;
                    }
                    if (bOnlyParallel && !aOnlyParallel)
                    {
                        return ComponentHasNearestParallelControlLabel(graph, sideB, label)
                            ? LightingSegmentKind.ParallelFeedWithTravellers
                            : LightingSegmentKind.ParallelReturnWithTravellers;
                    }

                    // Rule order matters. For example, a segment with lights of this label on both
                    // sides is `LightToLightSameCommand` even if parallels are also present.
                    if (aLight && bLight) return LightingSegmentKind.LightToLightSameCommand;
                    if (aParallel && bParallel && !aPanel && !bPanel) return LightingSegmentKind.ParallelToParallel;
                    if ((aPanel && bParallel) || (bPanel && aParallel)) return LightingSegmentKind.PanelToParallel;
                    if ((aParallel && bLight) || (bParallel && aLight)) return LightingSegmentKind.ParallelToLight;
                    if ((aCommand && bLight) || (bCommand && aLight)) return LightingSegmentKind.ControlToLight;
                    // One-sided case: lights of this label on one side, and a side with no panel
                    // and no lighting at all, such as a dead-end box, on the other.
                    if (aLight && !bPanel && !bAnyLight) return LightingSegmentKind.ControlToLight;
                    if (bLight && !aPanel && !aAnyLight) return LightingSegmentKind.ControlToLight;
                }
            }

            return LightingSegmentKind.None;
        }

        /// <summary>
        /// Breadth-first search over `graph.Adjacency` that never follows an edge owned by
        /// `skippedOwnerId`. The result is the connected part on one side of that element. Node
        /// keys are matched without regard to case. A start node missing from the adjacency gives
        /// an empty set, not a set holding just that node.
        /// </summary>
        private HashSet<string> CollectReachableNodesSkippingOwner(GraphBuildResult graph, string startNode, long skippedOwnerId)
        {
            var outSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (graph == null || string.IsNullOrWhiteSpace(startNode) || !graph.Adjacency.ContainsKey(startNode)) return outSet;
            var q = new Queue<string>();
            q.Enqueue(startNode);
            outSet.Add(startNode);
            while (q.Count > 0)
            {
                string n = q.Dequeue();
                if (!graph.Adjacency.ContainsKey(n)) continue;
                foreach (AdjEdge e in graph.Adjacency[n])
                {
                    if (e == null || e.OwnerElementId == skippedOwnerId || string.IsNullOrWhiteSpace(e.ToNode)) continue;
                    // `Add` returning false marks an already visited node, which stops cycles from
                    // being re-queued.
                    if (outSet.Add(e.ToNode)) q.Enqueue(e.ToNode);
                }
            }
            return outSet;
        }

        /// <summary>
        /// Only clears the CSV path. While the path is null or blank, both register methods return
        /// without writing.
        /// </summary>
        private void BelravelV254IniciarCsvComandos(Document doc, View view)
        {
            _belravelV254CsvPath = null;
        }

        private void BelravelV254RegistrarDecisaoComando(GraphBuildResult graph, Element segmento, string label, bool aceito, string etapa)
        {
            try
            {
                // Only labels with a letter suffix are logged, and the accepted flag is written as
                // "SIM" or "NAO".
                if (segmento == null || string.IsNullOrWhiteSpace(label) || !HasLetterSuffix(label) || string.IsNullOrWhiteSpace(_belravelV254CsvPath)) return;
                BelravelV254EscreverLinha(etapa, segmento, null, label, aceito ? "SIM" : "NAO", graph, null, "");
            }
            catch { }
        }

        private void BelravelV254RegistrarResumoComando(GraphBuildResult graph, Element segmento, Element fonte, string label, ConductorSummary summary, string etapa)
        {
            try
            {
                if (segmento == null || string.IsNullOrWhiteSpace(label) || !HasLetterSuffix(label) || string.IsNullOrWhiteSpace(_belravelV254CsvPath)) return;
                // The detail column records the source element id as `FonteResumo=<id>`, or an
                // empty id when there is no source.
                BelravelV254EscreverLinha(etapa, segmento, fonte, label, "", graph, summary, "FonteResumo=" + (fonte != null ? BelravelIdInt(fonte.Id).ToString(CultureInfo.InvariantCulture) : ""));
            }
            catch { }
        }

        /// <summary>
        /// Builds one diagnostic row. Each extra column is computed inside its own try block, so a
        /// failure leaves only that column blank. The row is appended to the file at
        /// `_belravelV254CsvPath`, with the column order fixed by the array below.
        /// </summary>
        private void BelravelV254EscreverLinha(string etapa, Element segmento, Element fonte, string label, string aceito, GraphBuildResult graph, ConductorSummary summary, string detalhe)
        {
            try
            {
                // These path checks are the same ones `SegmentoPertenceAoCaminhoRealDoComando`
                // uses, so the row shows which of them accepted the segment.
                bool onPath = IsSegmentOnPanelToControlPathForLabel(graph, segmento, label);
                bool c2l = IsExactControlToLightPathSegment(graph, segmento, label);
                bool p2p = IsExactParallelToParallelPathSegment(graph, segmento, label);
                bool terminal = IsTerminalLightingEndSegment(graph, segmento, label);
                bool attachedControl = IsSegmentDirectlyAttachedToIntermediateControlLabel(graph, segmento, label);
                string kind = "";
                try { kind = ClassifyLightingSegmentKind(graph, segmento, label).ToString(); } catch { }
                long id = BelravelIdInt(segmento.Id);
                string nodes = "";
                try
                {
                    List<string> ns;
                    if (graph != null && graph.ElementNodes != null && graph.ElementNodes.TryGetValue(id, out ns) && ns != null)
                        nodes = string.Join(",", ns);
                }
                catch { }
                string conn = "";
                try
                {
                    // Ids of physically connected elements are listed once each, with null
                    // elements dropped.
                    conn = string.Join(",", BelravelV252ElementosFisicamenteConectados(segmento).Where(e => e != null).Select(e => BelravelIdInt(e.Id)).Distinct());
                }
                catch { }
                string terms = "";
                try
                {
                    if (graph != null && graph.Terminals != null)
                        terms = string.Join(",", graph.Terminals.Where(t => t != null && StringEquals(t.Label, label)).Select(t => t.TerminalId).Distinct());
                }
                catch { }

                // The file is opened in append mode for every row. The lock keeps concurrent
                // writers from interleaving or clashing on the open.
                lock (BELRAVEL_V254_CSV_LOCK)
                {
                    using (StreamWriter sw = new StreamWriter(_belravelV254CsvPath, true, Encoding.UTF8))
                    {
                        // The timestamp is local time, formatted with the invariant culture so the
                        // row layout does not depend on the machine's locale.
                        sw.WriteLine(string.Join(";", new string[] {
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                            BelravelV254CsvSafe(etapa),
                            id.ToString(CultureInfo.InvariantCulture),
                            fonte != null ? BelravelIdInt(fonte.Id).ToString(CultureInfo.InvariantCulture) : "",
                            BelravelV254CsvSafe(label),
                            BelravelV254CsvSafe(aceito),
                            onPath ? "1" : "0",
                            c2l ? "1" : "0",
                            p2p ? "1" : "0",
                            terminal ? "1" : "0",
                            attachedControl ? "1" : "0",
                            BelravelV254CsvSafe(kind),
                            summary != null ? summary.Hot.ToString(CultureInfo.InvariantCulture) : "",
                            summary != null ? summary.Neutral.ToString(CultureInfo.InvariantCulture) : "",
                            summary != null ? summary.Return.ToString(CultureInfo.InvariantCulture) : "",
                            summary != null ? summary.Parallel.ToString(CultureInfo.InvariantCulture) : "",
                            summary != null ? summary.Ground.ToString(CultureInfo.InvariantCulture) : "",
                            BelravelV254CsvSafe(nodes),
                            BelravelV254CsvSafe(conn),
                            BelravelV254CsvSafe(terms),
                            BelravelV254CsvSafe(detalhe)
                        }));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Makes a value fit in one CSV cell. Null becomes empty, semicolons become commas, and
        /// line breaks become spaces, so one value never splits a row or a column.
        /// </summary>
        private static string BelravelV254CsvSafe(string texto)
        {
            return (texto ?? "").Replace(";", ",").Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Keeps labels without a letter suffix unconditionally. Labels with a suffix are kept only
        /// if the segment lies on that command's real path. The result has blanks removed and
        /// case-insensitive duplicates removed.
        /// </summary>
        private List<string> FiltrarComandosPeloRamoReal(GraphBuildResult graph, Element segmento, IEnumerable<string> labels)
        {
            var outLabels = new List<string>();
            try
            {
                if (labels == null) return outLabels;
                foreach (string label in labels)
                {
                    if (string.IsNullOrWhiteSpace(label)) continue;
                    // QDC/origem/ramo paralelo sozinhos não são motivo para aceitar o rótulo.
                    // O preliminar aceita o comando/circuito somente se ele passa por este componente físico.
                    if (!HasLetterSuffix(label) || SegmentoPertenceAoCaminhoRealDoComando(graph, segmento, label))
                        outLabels.Add(label);
                }
            }
            catch
            {
                // Fallback conservador: preserva o comportamento anterior em caso de erro do diagnóstico/geometria.
                return labels != null ? labels.Where(x => !string.IsNullOrWhiteSpace(x)).ToList() : outLabels;
            }
            return outLabels.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Path check used by the filter. It returns true on any stricter explicit path match, on
        /// missing inputs or node data, on fewer than two nodes, or on an exception. It returns
        /// false only when every cut pair fails the light/control test.
        /// </summary>
        private bool SegmentoPertenceAoCaminhoRealDoComando(GraphBuildResult graph, Element segmento, string label)
        {
            // V23: separa duas situações que antes eram tratadas como iguais:
            // 1) o segmento está dentro de um COMPONENTE ELÉTRICO que sai do QDC e chega a uma carga
            //    do comando/circuito atual — esse caso pode aceitar o label para iluminação;
            // 2) o segmento apenas encosta fisicamente em um shared parameter de iluminação.
            // O segundo caso ficou perigoso: um shared parameter pode ficar pendurado em caixa/ponta de um ramo
            // serial já finalizado (ex.: carga direta, ramo paralelo, condulete aberta) e isso fazia o preliminar
            // aprovar o próximo circuito com cabo/lance diferente. Para comandos com sufixo, conexão direta com a
            // tag de iluminação correta não basta: é preciso estar no caminho QDC -> comando -> carga do mesmo label.
            try
            {
                if (graph == null || segmento == null || string.IsNullOrWhiteSpace(label)) return true;

                // Casos geométrico-topológicos explícitos do comando.
                if (IsSegmentOnPanelToControlPathForLabel(graph, segmento, label)) return true;
                if (IsExactControlToLightPathSegment(graph, segmento, label)) return true;
                if (IsExactParallelToParallelPathSegment(graph, segmento, label)) return true;
                if (IsTerminalLightingEndSegment(graph, segmento, label)) return true;

                long skippedOwner = BelravelIdInt(segmento.Id);
                // An element that is absent from `ElementNodes` is accepted, not rejected.
                if (!graph.ElementNodes.TryGetValue(skippedOwner, out List<string> nodes) || nodes == null) return true;
                nodes = nodes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (nodes.Count < 2) return true;

                for (int i = 0; i < nodes.Count; i++)
                {
                    for (int j = i + 1; j < nodes.Count; j++)
                    {
                        var sideA = CollectReachableNodesSkippingOwner(graph, nodes[i], skippedOwner);
                        // Empty sides need no skip here, because both component tests return false
                        // for an empty set.
                        var sideB = CollectReachableNodesSkippingOwner(graph, nodes[j], skippedOwner);
                        // Fallback test: one side of a cut through the segment reaches a light
                        // carrying exactly this label and the other side reaches a control of the
                        // same label. The explicit path checks above run first because they are stricter.
                        if ((ComponentHasExactLightingLabel(graph, sideA, label) && ComponentHasExactControlLabel(graph, sideB, label)) ||
                            (ComponentHasExactLightingLabel(graph, sideB, label) && ComponentHasExactControlLabel(graph, sideA, label)))
                            return true;
                    }
                }

                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Detects the final tail of a command. It is true when, for some cut pair, one side holds
        /// exactly one lighting terminal of this label and nothing that disqualifies it, and the
        /// other side holds lighting of the same label. Exceptions give false.
        /// </summary>
        private bool IsTerminalLightingEndSegment(GraphBuildResult graph, Element start, string label)
        {
            try
            {
                if (graph == null || start == null || string.IsNullOrWhiteSpace(label)) return false;
                if (!graph.ElementNodes.ContainsKey(BelravelIdInt(start.Id))) return false;

                List<string> nodes = graph.ElementNodes[BelravelIdInt(start.Id)].Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (nodes.Count < 2) return false;

                long skippedOwner = BelravelIdInt(start.Id);
                for (int i = 0; i < nodes.Count; i++)
                {
                    for (int j = i + 1; j < nodes.Count; j++)
                    {
                        HashSet<string> sideA = CollectReachableNodesSkippingOwner(graph, nodes[i], skippedOwner);
                        HashSet<string> sideB = CollectReachableNodesSkippingOwner(graph, nodes[j], skippedOwner);
                        if (sideA.Count == 0 || sideB.Count == 0) continue;

                        // V19: deduz o rabicho final. Se um lado é uma carga isolada e o outro lado é um componente
                        // com a iluminação exata, o vão que liga os dois é a ponta final do comando/circuito.
                        bool oneEndIsSingleCarga = ComponentIsOnlyOneLightingOfLabel(graph, sideA, label) &&
                                                   ComponentHasExactLightingLabel(graph, sideB, label);
                        bool otherEndIsSingleCarga = ComponentIsOnlyOneLightingOfLabel(graph, sideB, label) &&
                                                     ComponentHasExactLightingLabel(graph, sideA, label);

                        if (oneEndIsSingleCarga || otherEndIsSingleCarga) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True when the path from a matching control to its panel, returned by
        /// `ObterCaminhoControleAtePainelDoLabel`, passes through this segment's owner. Controls
        /// are matched with scoped label matching, and only one terminal per `TerminalId` is kept.
        /// </summary>
        private bool IsSegmentOnPanelToControlPathForLabel(GraphBuildResult graph, Element start, string label)
        {
            // v3.0: para sufixos A/B/C/Z e iluminação, o label é escopado pelo comando/interruptor.
            // Cargas/paralelos genéricos do mesmo grupo não autorizam aceitar o resumo cru de outro comando.
            try
            {
                if (graph == null || start == null || string.IsNullOrWhiteSpace(label)) return false;
                long skippedOwner = BelravelIdInt(start.Id);

                List<TerminalAttachment> controls = graph.Terminals
                    .Where(t => t != null && t.IsControlDevice && ControlMatchesLightingLabelScoped(graph, t, label) && t.NodeKeys != null && t.NodeKeys.Count > 0)
                    .GroupBy(t => t.TerminalId)
                    .Select(g => g.First())
                    .ToList();
                if (controls.Count == 0) return false;

                List<TerminalAttachment> paralelosDiretos = controls.Where(t => t.IsParallelControl).GroupBy(t => t.TerminalId).Select(g => g.First()).ToList();
                List<TerminalAttachment> controlesParaTeste = controls;
                // With exactly two parallel controls, only the one nearest the panel is tested,
                // and the non-parallel controls are dropped too. If no nearest control is found,
                // nothing is tested and the result is false.
                if (paralelosDiretos.Count == 2)
                {
                    TerminalAttachment preferido = ObterParaleloMaisProximoDoQdc(graph, paralelosDiretos, label, 0);
                    controlesParaTeste = preferido != null ? new List<TerminalAttachment> { preferido } : new List<TerminalAttachment>();
                }

                foreach (TerminalAttachment ctrl in controlesParaTeste)
                {
                    PathSearchResult pathPanel = ObterCaminhoControleAtePainelDoLabel(graph, ctrl, label);
                    if (pathPanel != null && pathPanel.Found && pathPanel.OwnerPath != null)
                    {
                        // Any one control whose panel path contains the segment is enough to
                        // return true.
                        if (PathContainsOwner(pathPanel.OwnerPath, skippedOwner)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True when the side holds no panel and no control or parallel control of this label, and
        /// exactly one distinct lighting terminal of this label, and no lighting of any other
        /// label. A side with two fixtures of this label, for example, gives false.
        /// </summary>
        private bool ComponentIsOnlyOneLightingOfLabel(GraphBuildResult graph, HashSet<string> componentNodes, string label)
        {
            try
            {
                if (graph == null || componentNodes == null || componentNodes.Count == 0 || string.IsNullOrWhiteSpace(label)) return false;
                if (ComponentHasAnyPanel(graph, componentNodes)) return false;
                if (ComponentHasExactControlLabel(graph, componentNodes, label) || ComponentHasExactParallelControlLabel(graph, componentNodes, label)) return false;

                int count = graph.Terminals
                    .Where(t => t != null && t.IsLighting && StringEquals(t.Label, label) && t.NodeKeys != null && t.NodeKeys.Any(n => componentNodes.Contains(n)))
                    .Select(t => t.TerminalId)
                    .Distinct()
                    .Count();
                // The count is over distinct terminal ids, so one fixture attached at several
                // nodes of the side still counts once.
                if (count != 1) return false;

                bool anyOtherCircuitLighting = graph.Terminals.Any(t => t != null && t.IsLighting && !StringEquals(t.Label, label) && t.NodeKeys != null && t.NodeKeys.Any(n => componentNodes.Contains(n)));
                return !anyOtherCircuitLighting;
            }
            catch { return false; }
        }

        /// <summary>
        /// Lighting is matched on the exact label through `StringEquals`. A terminal belongs to the
        /// side if any one of its nodes is in the side.
        /// </summary>
        private bool ComponentHasExactLightingLabel(GraphBuildResult graph, HashSet<string> componentNodes, string label)
        {
            if (graph == null || componentNodes == null || componentNodes.Count == 0 || string.IsNullOrWhiteSpace(label)) return false;
            return graph.Terminals.Any(t => t != null && t.IsLighting && StringEquals(t.Label, label) && t.NodeKeys != null && t.NodeKeys.Any(n => componentNodes.Contains(n)));
        }

        /// <summary>
        /// Controls use `ControlMatchesLightingLabelScoped` instead of plain string equality, so
        /// which controls match a label is decided by that scoped rule.
        /// </summary>
        private bool ComponentHasExactControlLabel(GraphBuildResult graph, HashSet<string> componentNodes, string label)
        {
            if (graph == null || componentNodes == null || componentNodes.Count == 0 || string.IsNullOrWhiteSpace(label)) return false;
            return graph.Terminals.Any(t => t != null && t.IsControlDevice && ControlMatchesLightingLabelScoped(graph, t, label) && t.NodeKeys != null && t.NodeKeys.Any(n => componentNodes.Contains(n)));
        }
    }
}
