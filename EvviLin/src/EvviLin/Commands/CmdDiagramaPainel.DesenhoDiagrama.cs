/*
 * Draws a panel's one-line diagram into a drafting view. It orders the circuit rows, groups
 * circuits that need a 30 mA residual device into shared IDR blocks, and computes each row's Y
 * with extra gaps before blocks. It then places the header families, one IDR symbol per block and
 * the per-circuit rows. DrawDiagram builds the drawing order first and derives both the block
 * layouts and the row positions from that same list, so block headers and rows line up.
 * IdrDiagramMode.IndividualPorCircuito turns off block ordering, block gaps and shared layouts
 * entirely, and meter-entrance panels get only the top assemblies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdDiagramaPainel : IExternalCommand
    {
        /// <summary>
        /// Counts shared blocks that begin at or before inclusiveIndex. A block begins where a
        /// circuit has a positive group that differs from the previous circuit's group. Example:
        /// groups [0,1,1,0,1,2] through index 5 give starts at 1, 4 and 5, so the result is 3.
        /// Returns 0 in individual mode or on null or negative input.
        /// </summary>
        private static int CountSharedBlockStartsThroughIndex(List<CircuitData> circuits, IdrDiagramOptions options, int inclusiveIndex)
        {
            if (circuits == null || options == null || inclusiveIndex < 0 || options.Mode == IdrDiagramMode.IndividualPorCircuito)
            {
                return 0;
            }

            int blockStarts = 0;
            int previousGroup = 0;
            // Clamps the index to the list, so a larger index does not throw; on an empty list
            // lastIndex is -1 and the loop never runs.
            int lastIndex = Math.Min(inclusiveIndex, circuits.Count - 1);
            for (int i = 0; i <= lastIndex; i++)
            {
                int currentGroup = GetConfiguredSharedGroupId(circuits[i], options);
                // Comparing with the previous row's group lets consecutive rows of one group share
                // a single gap. A group that follows a different group directly (1 then 2), or
                // resumes after a zero row, still counts as a new start.
                if (currentGroup > 0 && currentGroup != previousGroup)
                {
                    blockStarts++;
                }

                previousGroup = currentGroup;
            }

            return blockStarts;
        }

        /// <summary>
        /// Returns the row's Y in feet, below originY. Each row index steps down ROW_STEP_MM, and
        /// every block started up to and including this row adds SHARED_BLOCK_VERTICAL_GAP_MM. A
        /// block's first row therefore already sits below its own gap. Example: index 4 with 2
        /// starts is 4*ROW_STEP_MM + 2*gap mm down.
        /// </summary>
        private static double GetCircuitDrawingY(List<CircuitData> circuits, double originY, IdrDiagramOptions options, int circuitIndex)
        {
            int blockStarts = CountSharedBlockStartsThroughIndex(circuits, options, circuitIndex);
            double verticalMm = circuitIndex * ROW_STEP_MM + blockStarts * SHARED_BLOCK_VERTICAL_GAP_MM;
            return originY - MmToFt(verticalMm);
        }

        /// <summary>
        /// Builds the geometry of one shared block. Returns null outside the shared modes, for an
        /// empty or all-null block, or when none of its circuits is found in circuits.
        /// </summary>
        private static SharedIdrLayout BuildSharedIdrLayout(
            List<CircuitData> circuits,
            double originY,
            IdrDiagramOptions options,
            List<CircuitData> circuitosDoBloco,
            int logicalGroupId,
            int visualBlockIndex)
        {
            bool layoutCompartilhado = options != null &&
                (options.Mode == IdrDiagramMode.ConjuntoCompartilhado ||
                 options.Mode == IdrDiagramMode.MultiplosConjuntos);

            if (!layoutCompartilhado) return null;

            List<CircuitData> circuitosDoBlocoSafe = (circuitosDoBloco ?? new List<CircuitData>()).Where(c => c != null).ToList();
            if (circuitosDoBlocoSafe.Count == 0 || circuits == null) return null;

            // Rows are located by position in the selected/filtered circuit list, not by panel breaker number.
            List<int> circuitIndicesDoBloco = circuitosDoBlocoSafe
                .Select(c => circuits.IndexOf(c))
                .Where(i => i >= 0)
                .OrderBy(i => i)
                .ToList();
            if (circuitIndicesDoBloco.Count == 0) return null;

            // BuildSharedIdrLayouts passes runs of consecutive rows, so the first and last indices
            // span exactly the block's rows.
            int firstCircuitIndex = circuitIndicesDoBloco.First();
            int lastCircuitIndex = circuitIndicesDoBloco.Last();
            double firstY = GetCircuitDrawingY(circuits, originY, options, firstCircuitIndex);
            double lastY = GetCircuitDrawingY(circuits, originY, options, lastCircuitIndex);
            // The header sits one block gap above the first row, inside the space
            // GetCircuitDrawingY reserved before the block.
            double headerY = firstY + MmToFt(SHARED_BLOCK_VERTICAL_GAP_MM);

            // The fixed x positions are given in millimetres; the main bus works out to 27 −
            // 73.005 = −46.005 mm, the same value DrawDiagram uses for its main bus.
            double mainBusX = MmToFt(27.0 - 73.005);
            double idrCenterX = MmToFt(55.0);
            double idrGapHalf = MmToFt(24.0);
            double secondaryBusX = MmToFt(157.0);
            double djCenterX = MmToFt(257.0);

            return new SharedIdrLayout
            {
                LogicalGroupId = logicalGroupId,
                VisualBlockIndex = visualBlockIndex,
                CircuitosProtegidos = new HashSet<CircuitData>(circuitosDoBlocoSafe),
                FirstCircuitIndex = firstCircuitIndex,
                LastCircuitIndex = lastCircuitIndex,
                FirstY = firstY,
                LastY = lastY,
                HeaderY = headerY,
                MainBusX = mainBusX,
                IdrCenterX = idrCenterX,
                IdrGapHalf = idrGapHalf,
                SecondaryBusX = secondaryBusX,
                DjCenterX = djCenterX
            };
        }


        /// <summary>
        /// Returns the shared group of a circuit, with 0 meaning no block. Circuits that do not
        /// need a 30 mA device always get 0. ConjuntoCompartilhado puts every such circuit in group
        /// 1. MultiplosConjuntos looks the circuit up by its number text, and a missing key or a
        /// value below 1 gives 0.
        /// </summary>
        private static int GetConfiguredSharedGroupId(CircuitData circuit, IdrDiagramOptions options)
        {
            if (circuit == null || options == null || !CircuitNeedsDr30mA(circuit)) return 0;
            if (options.Mode == IdrDiagramMode.ConjuntoCompartilhado) return 1;
            if (options.Mode != IdrDiagramMode.MultiplosConjuntos || options.GrupoPorCircuito == null) return 0;

            int groupId;
            // The key is SafeText(CircuitNumber), so GrupoPorCircuito keys must match that text
            // form exactly.
            return options.GrupoPorCircuito.TryGetValue(SafeText(circuit.CircuitNumber), out groupId) && groupId >= 1
                ? groupId
                : 0;
        }

        /// <summary>
        /// Returns the row order, always without nulls. Individual mode or null options keep the
        /// input order. Otherwise ordinary rows come first, then residual rows without a group,
        /// then grouped rows by group id and original position. Example: A ordinary, B g2, C g1, D
        /// unmatched, E g1 gives A, D, C, E, B.
        /// </summary>
        private static List<CircuitData> BuildCircuitDrawingOrder(List<CircuitData> circuits, IdrDiagramOptions options)
        {
            var source = (circuits ?? new List<CircuitData>()).Where(c => c != null).ToList();
            if (options == null || options.Mode == IdrDiagramMode.IndividualPorCircuito) return source;

            var ordinaryRows = source.Where(c => !CircuitNeedsDr30mA(c)).ToList();
            var unmatchedResidualRows = source
                .Where(c => CircuitNeedsDr30mA(c) && GetConfiguredSharedGroupId(c, options) <= 0)
                .ToList();
            // Sorting by group id makes each group one contiguous run, so BuildSharedIdrLayouts
            // sees it as a single block.
            var configuredSharedRows = source
                .Where(c => GetConfiguredSharedGroupId(c, options) > 0)
                .OrderBy(c => GetConfiguredSharedGroupId(c, options))
                .ThenBy(c => source.IndexOf(c))
                .ToList();

            // Keep the normal CD/CA rows first, then create a clean final block for residual-current circuits.
            return ordinaryRows.Concat(unmatchedResidualRows).Concat(configuredSharedRows).ToList();
        }

        /// <summary>
        /// Walks circuits in order and cuts them into runs of consecutive rows with the same
        /// positive group, producing one layout per run. A group that appears in separate runs gets
        /// visual indices 1, 2, and so on. Example: groups [1,1,0,1] give two layouts for group 1,
        /// numbered 1 and 2.
        /// </summary>
        private static List<SharedIdrLayout> BuildSharedIdrLayouts(
            List<CircuitData> circuits,
            double originY,
            IdrDiagramOptions options)
        {
            var layouts = new List<SharedIdrLayout>();
            if (circuits == null || options == null ||
                (options.Mode != IdrDiagramMode.ConjuntoCompartilhado &&
                 options.Mode != IdrDiagramMode.MultiplosConjuntos))
            {
                return layouts;
            }

            int currentGroupId = 0;
            var currentBlock = new List<CircuitData>();
            var visualCountByGroup = new Dictionary<int, int>();

            // The closure reads the captured currentGroupId and currentBlock. It must run before
            // currentGroupId changes, or the finished run would be tagged with the next group.
            Action flushCurrentBlock = () =>
            {
                if (currentGroupId <= 0 || currentBlock.Count == 0) return;
                int visualIndex = visualCountByGroup.ContainsKey(currentGroupId)
                    ? visualCountByGroup[currentGroupId] + 1
                    : 1;
                // The visual counter is advanced before the layout is built, so a run that yields
                // a null layout still uses up its index.
                visualCountByGroup[currentGroupId] = visualIndex;
                var layout = BuildSharedIdrLayout(
                    circuits,
                    originY,
                    options,
                    new List<CircuitData>(currentBlock),
                    currentGroupId,
                    visualIndex);
                if (layout != null) layouts.Add(layout);
                // The buffer is reused for the next run; the layout received its own copy.
                currentBlock.Clear();
            };

            foreach (var circuit in circuits)
            {
                int groupId = GetConfiguredSharedGroupId(circuit, options);
                if (groupId <= 0)
                {
                    flushCurrentBlock();
                    currentGroupId = 0;
                    continue;
                }

                if (currentGroupId != groupId)
                {
                    flushCurrentBlock();
                    currentGroupId = groupId;
                }

                currentBlock.Add(circuit);
            }

            // Flushes the run that reaches the end of the list.
            flushCurrentBlock();
            return layouts;
        }

        /// <summary>
        /// Returns the first layout whose protected set contains the circuit, or null when no
        /// layout contains it or layouts is null.
        /// </summary>
        private static SharedIdrLayout FindSharedLayoutForCircuit(
            IEnumerable<SharedIdrLayout> layouts,
            CircuitData circuit)
        {
            return (layouts ?? Enumerable.Empty<SharedIdrLayout>())
                .FirstOrDefault(l => l != null &&
                    l.CircuitosProtegidos != null &&
                    l.CircuitosProtegidos.Contains(circuit));
        }

        /// <summary>
        /// Draws one block: a secondary bus line from the header down to the last row, and a single
        /// IDR instance at the header. The symbol follows the circuit with the most poles, using
        /// PolosIdr when it is positive and otherwise the phase count. Current, sensitivity and
        /// type all come from the first circuit found in the set with CorrenteIdrA above 0.0001.
        /// </summary>
        private static void DrawSharedIdrGroup(
            Document doc,
            ViewDrafting view,
            FamilySymbol idrBipolarSymbol,
            FamilySymbol idrTetrapolarSymbol,
            SharedIdrLayout layout,
            IdrDiagramOptions options)
        {
            if (doc == null || view == null || layout == null) return;

            CircuitData representativo = (layout.CircuitosProtegidos ?? new HashSet<CircuitData>())
                .Where(c => c != null)
                .OrderByDescending(c => c.PolosIdr > 0 ? c.PolosIdr : GetPoleCountFromPhases(c.Phases, c.CircuitNumber))
                .FirstOrDefault();

            FamilySymbol idrSymbol = SelecionarSimboloIdrRamal(representativo, idrBipolarSymbol, idrTetrapolarSymbol);
            // Without a symbol nothing is drawn for the block, not even the bus line.
            if (idrSymbol == null) return;

            // O trecho deste barramento secundário é do CONJUNTO, não de cada
            // circuito individual.
            DrawLine(doc, view,
                new XYZ(layout.SecondaryBusX, layout.HeaderY, 0),
                new XYZ(layout.SecondaryBusX, layout.LastY, 0));

            // Revit requires a family symbol to be active before an instance of it can be placed.
            if (!idrSymbol.IsActive) idrSymbol.Activate();

            FamilyInstance idr = doc.Create.NewFamilyInstance(
                new XYZ(layout.IdrCenterX, layout.HeaderY, 0),
                idrSymbol,
                view);

            if (idr == null) return;

            CircuitData circuitoComCorrente = (layout.CircuitosProtegidos ?? new HashSet<CircuitData>())
                .Where(c => c != null && c.CorrenteIdrA > 0.0001)
                .FirstOrDefault();

            double correnteIdr = circuitoComCorrente != null
                ? circuitoComCorrente.CorrenteIdrA
                : 0.0;

            // Sensitivity comes only from that same circuit; with no such circuit, both current
            // and sensitivity are written as 0.
            double residualConjuntoMa = circuitoComCorrente != null &&
                circuitoComCorrente.SensibilidadeIdrMa > 0.0001
                    ? circuitoComCorrente.SensibilidadeIdrMa
                    : 0.0;

            SetHeadIdrCurrentParameters(idr, correnteIdr);
            SetHeadIdrResidualParameters(idr, residualConjuntoMa);
            // TIPO DO IDR: personalizado no cabeçalho.
            SetFirstWritableParameter(
                idr,
                circuitoComCorrente != null ? SafeText(circuitoComCorrente.TipoIdr) : string.Empty,
                "Tipo IDR",
                "Tipo do IDR",
                "IDR Tipo",
                "Type");

            // Shared-block IDRs use the left-connection profile, unlike the principal IDRs in
            // PlaceTopAssemblies, which pass false.
            SetIdrLeftConnection(idr, true);

            // Circuit numbers are sorted as text, ordinally and ignoring case, then joined with
            // ";". Example: 2, 10, 1 become "1;10;2".
            string circuitos = string.Join(";", layout.CircuitosProtegidos
                .OrderBy(c => SafeText(c.CircuitNumber), StringComparer.OrdinalIgnoreCase)
                .Select(c => SafeText(c.CircuitNumber)));

            SetFirstWritableParameter(idr, circuitos,
                "Circuito",
                "Circuit",
                "Circuit Number",
                "Número do Circuito",
                "Numero do Circuito");
        }

        /// <summary>
        /// Adds up the breaker ratings that parse to a positive number and skips the rest. With no
        /// usable rating it assumes 40 A. The sum is passed to SelectStandardBreaker; for example
        /// 16 + 20 + 25 sends 61.
        /// </summary>
        private static double CalcularCorrenteIdrConjunto(IEnumerable<CircuitData> circuits)
        {
            // Conjunto secundário compartilhado: o IDR recebe uma derivação (TAP) logo após
            // o disjuntor geral do cabeçalho. Portanto a corrente do IDR usa a soma dos
            // disjuntores dos circuitos protegidos e não a corrente efetivamente
            // consumida por esses circuitos.
            double somaDisjuntores = 0.0;
            foreach (CircuitData c in circuits ?? Enumerable.Empty<CircuitData>())
            {
                double breakerA;
                if (TryParseDoubleLoose(c?.Breaker, out breakerA) && breakerA > 0.0)
                {
                    somaDisjuntores += breakerA;
                }
            }

            if (somaDisjuntores <= 0.0) somaDisjuntores = 40.0;
            return SelectStandardBreaker(somaDisjuntores);
        }

        private static void DrawDiagram(
            Document doc,
            ViewDrafting view,
            TextNoteType textTypeSmall,
            TextNoteType textTypeTitle,
            Element panel,
            List<CircuitData> circuits,
            FamilySymbol diSymbol,
            FamilySymbol entrySymbol,
            FamilySymbol qdcHeadSymbol,
            FamilySymbol idrBipolarSymbol,
            FamilySymbol idrTetrapolarSymbol,
            FamilySymbol idrPrincipalSymbol,
            FamilySymbol medDpsSymbol,
            IdrDiagramOptions idrOptions)
        {
            // originY is the Y of row 0, the top of the row area.
            double originY = MmToFt(ORIGIN_Y_MM);
            List<CircuitData> circuitsDrawingOrder = BuildCircuitDrawingOrder(circuits, idrOptions);
            // Reserves are excluded from the totals, the counts and the meter branch, but they
            // stay in circuitsDrawingOrder and get drawn as reserve rows.
            List<CircuitData> realCircuits = (circuits ?? new List<CircuitData>()).Where(c => c != null && !c.IsReserva).ToList();
            int reserveCount = (circuits ?? new List<CircuitData>()).Count(c => c != null && c.IsReserva);

            string rawPanelName = GetPanelName(panel);
            if (string.IsNullOrWhiteSpace(rawPanelName)) rawPanelName = "PAINEL";

            bool medidorEntrante = IsMeterEntrancePanel(panel);
            // A meter-entrance panel gets only its top assemblies, built from non-reserve
            // circuits; no title, bus or rows are drawn.
            if (medidorEntrante)
            {
                PlaceTopAssemblies(
                    doc,
                    view,
                    panel,
                    realCircuits,
                    entrySymbol,
                    qdcHeadSymbol,
                    idrPrincipalSymbol,
                    medDpsSymbol,
                    idrOptions);
                return;
            }

            string panelName = rawPanelName;

            double displayTotalVa = GetPanelDisplayTotalVa(doc, panel, realCircuits);

            // Example: 3 real circuits, 2 reserves and 4500.4 VA give "(4500 VA) - 3 circuitos + 2
            // reserva(s)".
            string subtitle = reserveCount > 0
                ? $"({displayTotalVa:0} VA) - {realCircuits.Count} circuitos + {reserveCount} reserva(s)"
                : $"({displayTotalVa:0} VA) - {realCircuits.Count} circuitos";

            CreateText(doc, view, textTypeTitle, new XYZ(MmToFt(TITLE_X_MM), MmToFt(TITLE_Y_MM), 0), panelName, 80.0);
            CreateText(doc, view, textTypeSmall, new XYZ(MmToFt(TITLE_X_MM), MmToFt(SUBTITLE_Y_MM), 0), subtitle, 160.0);

            double rowsY = originY;

            double fixedMainBusVisiblePovoamentoX = MmToFt(27.0) - MmToFt(73.005);
            bool separateIdrMainBusMode = idrOptions != null &&
                idrOptions.Mode == IdrDiagramMode.IndividualPorCircuito;
            double mainBusX = separateIdrMainBusMode
                ? MmToFt(-46.005)
                : fixedMainBusVisiblePovoamentoX;

            var sharedLayouts = BuildSharedIdrLayouts(circuitsDrawingOrder, originY, idrOptions);
            // In individual mode the bus runs to the last row plus 5.83 mm; no block gaps exist in
            // that mode. Otherwise it stops at the header with the smallest Y, the lowest on the
            // sheet. With no layouts it stays at rowsY, a zero-length line.
            double mainBusBottomY = rowsY;
            if (separateIdrMainBusMode)
            {
                mainBusBottomY = rowsY
                    - MmToFt(Math.Max(circuitsDrawingOrder.Count - 1, 0) * ROW_STEP_MM)
                    - MmToFt(5.83);
            }
            else
            {
                var firstHead = sharedLayouts
                    .Where(l => l != null)
                    .OrderBy(l => l.HeaderY)
                    .FirstOrDefault();
                if (firstHead != null) mainBusBottomY = firstHead.HeaderY;
            }

            DrawLine(doc, view, new XYZ(mainBusX, rowsY, 0), new XYZ(mainBusX, mainBusBottomY, 0));

            // Object start: the entry and QDC headers are physical drawing objects.
            PlaceTopAssemblies(
                doc,
                view,
                panel,
                circuitsDrawingOrder,
                entrySymbol,
                qdcHeadSymbol,
                idrPrincipalSymbol,
                medDpsSymbol,
                idrOptions);

            // Block headers and bus segments are placed before the rows; DrawCircuitRow also
            // receives sharedLayouts.
            foreach (SharedIdrLayout item in sharedLayouts)
            {
                DrawSharedIdrGroup(doc, view, idrBipolarSymbol, idrTetrapolarSymbol, item, idrOptions);
            }

            for (int i = 0; i < circuitsDrawingOrder.Count; i++)
            {
                CircuitData circuit = circuitsDrawingOrder[i];
                // Y is computed from the same list the layouts were built on, so each row lands
                // inside its block's span.
                double y = GetCircuitDrawingY(circuitsDrawingOrder, originY, idrOptions, i);

                try
                {
                    if (circuit != null && circuit.IsReserva)
                    {
                        DrawReserveRow(doc, view, textTypeSmall, circuit, y, diSymbol, idrOptions);
                    }
                    else
                    {
                        DrawCircuitRow(doc, view, textTypeSmall, circuit, y, diSymbol, idrBipolarSymbol, idrTetrapolarSymbol, idrOptions, sharedLayouts);
                    }
                }
                catch
                {
                    // Mantém a geração dos demais circuitos mesmo se uma família complementar estiver ausente/danificada.
                }
            }

        }

        /// <summary>
        /// Places the header assemblies. A meter-entrance panel gets an entry head, with an
        /// optional principal IDR and DPS offset from the entry's right edge. Any other panel gets
        /// a QDC head, plus either a principal IDR or a plain bus line.
        /// </summary>
        private static void PlaceTopAssemblies(
            Document doc,
            ViewDrafting view,
            Element panel,
            List<CircuitData> circuits,
            FamilySymbol entrySymbol,
            FamilySymbol qdcHeadSymbol,
            FamilySymbol idrPrincipalSymbol,
            FamilySymbol medDpsSymbol,
            IdrDiagramOptions idrOptions)
        {
            // Individual mode puts the header at Y_HEAD_MM; the shared modes put it at
            // ORIGIN_Y_MM, the same Y as row 0.
            double originY = MmToFt(
                idrOptions != null &&
                idrOptions.Mode == IdrDiagramMode.IndividualPorCircuito
                    ? Y_HEAD_MM
                    : ORIGIN_Y_MM);
            bool medidorEntrante = IsMeterEntrancePanel(panel);

            double totalPotenciaVa = medidorEntrante ? 0.0 : GetPanelDisplayTotalVa(doc, panel, circuits);
            string panelName = GetPanelName(panel);
            if (string.IsNullOrWhiteSpace(panelName)) panelName = "QDC";

            HeadSizingData dimensionamento = BuildQdcHeadSizingData(doc, panel, circuits);
            UpstreamFeederData alimentadorEntrada = ReadUpstreamFeederData(doc, panel);
            // When sizing yields no breaker current or cable section, the code falls back to 16
            // and "16".
            double correnteCabeca = dimensionamento.BreakerCurrentA > 0.0 ? dimensionamento.BreakerCurrentA : 16.0;
            string cableSection = !string.IsNullOrWhiteSpace(dimensionamento.CableSection) ? dimensionamento.CableSection : "16";
            double dpsVoltage = dimensionamento.DpsVoltageV;
            double dpsIn = dimensionamento.DpsInKa;
            double dpsCurrent = dimensionamento.DpsCurrentKa;

            // The meter branch prefers the upstream feeder breaker over the computed head current.
            // Its cable text tries the upstream feeder section, then this panel's schedule
            // section, then the sizing result.
            double metaCabeca = alimentadorEntrada.BreakerCurrentA > 0.0001 ? alimentadorEntrada.BreakerCurrentA : correnteCabeca;
            string metaSecao = ReadOwnPanelCableSectionFromSchedule(doc, panel);
            string cableMeta = !string.IsNullOrWhiteSpace(alimentadorEntrada.CableSection) ? alimentadorEntrada.CableSection : (!string.IsNullOrWhiteSpace(metaSecao) ? metaSecao : cableSection);

            if (medidorEntrante)
            {
                // For a meter, the cable is cleared and replaced only by the sized output data.
                // Its power and breaker override the values above only when they exceed 0.0001. If
                // the power is still zero, it is summed from the circuits.
                UpstreamFeederData saidaDimensionada = LerSaidaDimensionadaDoMedidor(doc, circuits);
                cableMeta = string.Empty;
                if (saidaDimensionada != null)
                {
                    if (saidaDimensionada.ApparentPowerVa > 0.0001) totalPotenciaVa = saidaDimensionada.ApparentPowerVa;
                    if (saidaDimensionada.BreakerCurrentA > 0.0001) metaCabeca = saidaDimensionada.BreakerCurrentA;
                    if (!string.IsNullOrWhiteSpace(saidaDimensionada.CableSection))
                        cableMeta = NormalizeCableText(saidaDimensionada.CableSection);
                }
                if (totalPotenciaVa <= 0.0001) totalPotenciaVa = SumTotalVaConformeMetodoRevit(doc, circuits);
            }

            if (medidorEntrante)
            {
                FamilyInstance entry = doc.Create.NewFamilyInstance(new XYZ(MmToFt(X_ENTRY_HEAD_MM), originY, 0), entrySymbol, view);
                // No medidor de entrada, o nome identifica o quadro que será entregue ao QDC.
                SetFirstWritableParameter(entry, panelName, "Nome", "Nome do Quadro de Medição", "Nome do Quadro de...", "Nome do Quadro");
                SetFirstWritableApparentPowerParameter(entry, totalPotenciaVa, "Potência Instalada (VA)", "Potencia Instalada (VA)");
                SetHeadCurrentParameters(entry, metaCabeca);
                SetHeadCableParameters(entry, cableMeta);

                // Regenerating lets the bounding box include the newly placed entry. When the box
                // is unavailable, the right edge defaults to X_ENTRY_HEAD_MM + 220 mm.
                doc.Regenerate();
                BoundingBoxXYZ entrada = null;
                try { entrada = entry?.get_BoundingBox(view); } catch { }
                double xMaximoEntrada = entrada?.Max != null ? entrada.Max.X : MmToFt(X_ENTRY_HEAD_MM + 220.0);
                IdrPrincipalPainelData idrPrincipalMedidor = LerIdrPrincipalDoPainel(panel);
                if (idrPrincipalMedidor != null && idrPrincipalMedidor.Usar && idrPrincipalSymbol != null)
                {
                    // The IDR and DPS are placed at fixed offsets to the left of the entry's right
                    // edge, at the header Y.
                    double xIdrMedidor = xMaximoEntrada - MmToFt(MED_IDR_OFFSET_FROM_ENTRY_MAX_X_MM);
                    FamilyInstance idrMedidor = doc.Create.NewFamilyInstance(new XYZ(xIdrMedidor, originY, 0), idrPrincipalSymbol, view);
                    SetHeadIdrCurrentParameters(idrMedidor, idrPrincipalMedidor.CorrenteA);
                    SetHeadIdrPrincipalResidualParameters(idrMedidor, idrPrincipalMedidor.SensibilidadeMa);
                    SetIdrLeftConnection(idrMedidor, false);
                }

                // The meter DPS is drawn only when sizing marks it as configured and its symbol
                // was loaded.
                if (dimensionamento.DpsConfigurado && medDpsSymbol != null)
                {
                    double xDps = xMaximoEntrada - MmToFt(MED_DPS_OFFSET_FROM_ENTRY_MAX_X_MM);
                    FamilyInstance dpsMedidor = doc.Create.NewFamilyInstance(new XYZ(xDps, originY, 0), medDpsSymbol, view);
                    SetHeadDpsParameters(dpsMedidor, true, dimensionamento.DpsTipo, dpsVoltage, dpsIn, dpsCurrent);
                    SetHeadDpsTopologyParameters(dpsMedidor, dimensionamento);
                }
            }

            if (!medidorEntrante)
            {
                FamilyInstance qdcHead = doc.Create.NewFamilyInstance(new XYZ(MmToFt(-184.0), originY, 0), qdcHeadSymbol, view);
                SetFirstWritableParameter(qdcHead, panelName, "Circuito de Alimentação QDC", "Circuito de Alimentação", "Circuito de Alimentacao");
                SetFirstWritableParameter(qdcHead, panelName, "Nome do Quadro de ...", "Nome do Quadro", "Nome do Quadro de");
                SetFirstWritableApparentPowerParameter(qdcHead, totalPotenciaVa, "Potência Instalada (VA)", "Potencia Instalada (VA)");

                // O alimentador deste quadro é o próprio disjuntor geral da cabeça do quadro.
                SetHeadCurrentParameters(qdcHead, correnteCabeca);

                // The cable section tries the upstream feeder first, then this panel's feeder
                // section, then the sizing result.
                string cableValue = !string.IsNullOrWhiteSpace(alimentadorEntrada.CableSection)
                    ? alimentadorEntrada.CableSection
                    : ReadFeederCableSectionForCurrentPanel(doc, panel);
                if (string.IsNullOrWhiteSpace(cableValue)) cableValue = cableSection;
                SetHeadCableParameters(qdcHead, cableValue);

                // The DPS parameters are written even when no DPS is configured; the flag itself
                // is passed so the family can reflect that state.
                SetHeadDpsParameters(qdcHead, dimensionamento.DpsConfigurado, dimensionamento.DpsTipo, dpsVoltage, dpsIn, dpsCurrent);

                IdrPrincipalPainelData idrPrincipalPainel = LerIdrPrincipalDoPainel(panel);
                // The principal IDR needs the panel setting enabled and a loaded symbol; otherwise
                // the else branch draws a bus line instead.
                if (idrPrincipalPainel != null && idrPrincipalPainel.Usar && idrPrincipalSymbol != null)
                {
                    FamilyInstance idrPrincipal = doc.Create.NewFamilyInstance(new XYZ(MmToFt(X_IDR_HEAD_MM), originY, 0), idrPrincipalSymbol, view);
                    SetHeadIdrCurrentParameters(idrPrincipal, idrPrincipalPainel.CorrenteA);
                    SetHeadIdrPrincipalResidualParameters(idrPrincipal, idrPrincipalPainel.SensibilidadeMa);
                    // O cabeçalho do QDC usa o perfil desligado; a conexão com o EntryHead é feita somente pelo diagrama do medidor.
                    SetIdrLeftConnection(idrPrincipal, false);
                }
                else
                {
                    // QDC sem IDR principal: o cabeçalho do quadro corta o barramento gerado no diagrama inteiro.
                    DrawLine(doc, view, new XYZ(MmToFt(-184.0), originY, 0), new XYZ(MmToFt(0.0 + 27.0), originY, 0));
                }
            }
        }
    }
}
