/*
 * Builds a single-line diagram of an electrical panel in a Revit drafting view, and holds the WPF
 * helpers that give the command's windows a dark theme. Execute reads the panel from static batch
 * state or asks the user to pick panels in the active view. If more than one panel is picked, it
 * shows preflight reports and asks which existing diagrams may be replaced, then calls itself once
 * per panel with the static batch flags set. It resets those flags in a finally block. For a
 * single panel, it checks that IDR settings were stored, decides whether to replace an existing
 * view, then loads symbols and draws inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using BW = System.Windows;
using WM = System.Windows.Media;
using WS = System.Windows;

namespace EvviLin.Commands
{
    public partial class CmdDiagramaPainel : IExternalCommand
    {
        /// <summary>
        /// Entry point for both Revit and the batch loop. Which path a call takes depends only on
        /// the static batch fields, so the loop must set them before each nested call and clear
        /// them afterwards. Nested calls report skips and failures to the loop through their Result
        /// and message.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The diagnostic session starts only on the outermost call. Nested batch calls see the
            // batch flag already true, so one session covers the whole batch and the outer finally
            // ends it.
            CmdDiagnosticoRegressao.BelravelModuleDiagnosticSession belravelDiagnosticSession = null;
            if (!_belravelBatchRunning)
            {
                belravelDiagnosticSession = CmdDiagnosticoRegressao.BeginModuleDiagnostic(commandData, "DiagramaUnifilar");
            }

            // This outer try/finally ends the diagnostic session on every exit, including the many
            // early returns below.
            try
            {
            // The document and active view are read before the license check. Only the null view
            // is handled later, inside the inner try.
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            View activeView = doc.ActiveView;

            // A failed license or trial check returns Cancelled before any window opens. Nested
            // batch calls repeat this check for each panel.
            if (!EvviLin.Licensing.LicenseManager.EnsureLicenseOrTrial())
                return Result.Cancelled;


            try
            {
                // With no active view there is nothing to pick panels from, so this returns Failed
                // after a dialog.
                if (activeView == null)
                {
                    ShowTechDialog(
                        "BELRAVEL Electric Tools - Diagrama Painel",
                        "Diagrama Painel",
                        "Nenhuma vista ativa encontrada.");
                    return Result.Failed;
                }

                Element panel = null;

                // Batch path: the loop stores the current panel id in a static field, and
                // InvalidElementId means no batch panel. If the element is gone from the document,
                // this returns Failed with no dialog and empty message, and the loop counts it as
                // a failure.
                if (_belravelBatchRunning && _belravelBatchPanelId != null && _belravelBatchPanelId != ElementId.InvalidElementId)
                {
                    panel = doc.GetElement(_belravelBatchPanelId);

                    if (panel == null)
                        return Result.Failed;
                }
                else
                {
                    // Interactive path: the window lists panels from the active view. A null or
                    // empty result means the user closed it, so the command is cancelled rather
                    // than failed.
                    List<Element> selectedPanels = ShowSelectQdcFromViewWindow(doc, activeView);

                    if (selectedPanels == null || selectedPanels.Count == 0)
                        return Result.Cancelled;

                    // Picking two or more panels turns this call into a batch driver. It never
                    // draws anything itself; each panel is drawn by a nested Execute.
                    if (selectedPanels.Count > 1)
                    {
                        List<PreflightReport> reports = new List<PreflightReport>();

                        foreach (Element selectedPanel in selectedPanels)
                        {
                            if (selectedPanel == null)
                                continue;

                            // A null circuit list is replaced by an empty one so the preflight
                            // report can still be built for a panel without circuits.
                            List<CircuitData> panelCircuits = GetPanelCircuits(doc, selectedPanel);

                            if (panelCircuits == null)
                                panelCircuits = new List<CircuitData>();

                            // Circuits are ordered by the two parts of the parsed number key, with
                            // the raw text as a final tiebreak (null treated as empty). The
                            // single-panel path sorts the same way, so preflight lists match the
                            // drawn order.
                            panelCircuits = panelCircuits
                                .OrderBy(c => ParseCircuitNumberKey(c.CircuitNumber).Item1)
                                .ThenBy(c => ParseCircuitNumberKey(c.CircuitNumber).Item2)
                                .ThenBy(c => c.CircuitNumber ?? string.Empty)
                                .ToList();

                            reports.Add(BuildPreflightReport(doc, selectedPanel, panelCircuits));
                        }

                        // Declining the batch preflight cancels everything before any static state
                        // is changed, so nothing needs resetting.
                        bool authorizedBatchGeneration = ShowBatchPreflightWindow(reports);

                        if (!authorizedBatchGeneration)
                            return Result.Cancelled;

                        // FASE 2E.8 — pergunta única. O usuário já autorizou o lote. Agora, em painéis que já existem, ele decide quais podem ser atualizados.
                        List<BelravelBatchExistingUnifilarItem> existingBatchItems = ColetarUnifilaresExistentesDoLote(doc, selectedPanels);
                        // The set stays empty when no panel already has a diagram, which is
                        // correct because no nested call will then meet an existing view to
                        // replace. When the window is shown, its out parameter replaces the set.
                        HashSet<int> panelsToUpdate = new HashSet<int>();

                        if (existingBatchItems.Count > 0)
                        {
                            bool authorizedExistingUpdateSelection = ShowBatchAtualizarUnifilaresWindow(
                                existingBatchItems,
                                out panelsToUpdate);

                            // Closing the update-selection window cancels the whole batch, not
                            // just the existing panels.
                            if (!authorizedExistingUpdateSelection)
                                return Result.Cancelled;
                        }
                        // These counters and lines collect the nested results for the final
                        // summary dialog.
                        int batchGenerated = 0;
                        int batchSkipped = 0;
                        int batchFailed = 0;
                        List<string> batchLines = new List<string>();

                        // The update choices are copied into a static set before the loop because
                        // the recursive Execute can only see static state; the set holds panel ids
                        // as ints, which is the same form BelravelIdInt produces when the panel is
                        // checked later.
                        _belravelBatchPanelsToUpdate.Clear();
                        foreach (int panelIdToUpdate in panelsToUpdate)
                            _belravelBatchPanelsToUpdate.Add(panelIdToUpdate);

                        // The three flags make nested calls take the panel from the static id,
                        // skip their own preflight window, and use the prepared update set instead
                        // of asking about each existing view.
                        _belravelBatchRunning = true;
                        _belravelBatchPreflightApproved = true;
                        _belravelBatchUpdateDecisionReady = true;

                        // The total counts every selected entry, including nulls that the loop
                        // skips, so null entries leave gaps in the bar before the final 100.
                        int batchTotal = selectedPanels.Count;
                        int batchProcessed = 0;

                        // One progress window spans the whole batch. Nested calls see the batch
                        // flag and do not open their own.
                        BelravelUnifilarProgressStart(
                            "Preparando geração em lote",
                            "Organizando " + batchTotal.ToString(System.Globalization.CultureInfo.InvariantCulture) + " diagramas unifilares.");

                        try
                        {
                            foreach (Element selectedPanel in selectedPanels)
                            {
                                if (selectedPanel == null)
                                    continue;

                                batchProcessed++;
                                _belravelBatchPanelId = selectedPanel.Id;

                                // The panel name shown in progress and in the summary falls back
                                // to the element display name when the panel name is blank or just
                                // "-".
                                string batchPanelName = SafeText(GetPanelName(selectedPanel));
                                if (string.IsNullOrWhiteSpace(batchPanelName) || batchPanelName == "-")
                                    batchPanelName = SafeText(GetElementDisplayName(selectedPanel));

                                // Progress maps finished panels onto 5 to 95, and Math.Max(1, …)
                                // guards the division. With 4 panels, panel 1 starts at 5 +
                                // round(90 × 0 / 4) = 5 and ends at 5 + round(22.5) = 27, because
                                // Math.Round rounds the halfway value to even, giving 22.
                                int progressBefore = 5 + (int)Math.Round(90.0 * Math.Max(0, batchProcessed - 1) / Math.Max(1, batchTotal));
                                BelravelUnifilarProgressUpdate(
                                    progressBefore,
                                    "Gerando " + batchProcessed.ToString(System.Globalization.CultureInfo.InvariantCulture) + " de " + batchTotal.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    "Processando " + batchPanelName + ".");

                                // The nested call writes its skip or failure reason here. It
                                // starts empty each time so no reason leaks from the previous
                                // panel.
                                string batchPanelMessage = string.Empty;
                                // Re-enters Execute for this panel with _belravelBatchRunning
                                // already true, so the recursive call takes the single-panel path,
                                // skips the selection window and its own progress window, and
                                // reports back through its Result and message instead of dialogs.
                                Result batchPanelResult = Execute(
                                    commandData,
                                    ref batchPanelMessage,
                                    elements);

                                int progressAfter = 5 + (int)Math.Round(90.0 * batchProcessed / Math.Max(1, batchTotal));
                                // The cap keeps the bar at or below 95 until the finally block
                                // sets 100. With these formulas the last panel lands on exactly
                                // 95.
                                int finalProgress = Math.Min(95, progressAfter);
                                string finalDetail = batchPanelName
                                    + (batchPanelResult == Result.Succeeded ? " concluído." : (batchPanelResult == Result.Cancelled ? " ignorado." : " apresentou falha."));
                                BelravelUnifilarProgressUpdate(
                                    finalProgress,
                                    "Processado " + batchProcessed.ToString(System.Globalization.CultureInfo.InvariantCulture) + " de " + batchTotal.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    finalDetail);

                                // Succeeded counts as generated. Cancelled counts as skipped,
                                // which covers a missing IDR setup, a declined update, or a nested
                                // preflight refusal. Any other result counts as a failure.
                                if (batchPanelResult == Result.Succeeded)
                                {
                                    batchGenerated++;
                                    batchLines.Add("OK  - " + batchPanelName);
                                }
                                else if (batchPanelResult == Result.Cancelled)
                                {
                                    batchSkipped++;

                                    if (!string.IsNullOrWhiteSpace(batchPanelMessage))
                                    {
                                        // Line breaks in the skip reason are flattened so each
                                        // panel stays on one line of the summary.
                                        string cleanSkipMessage = batchPanelMessage
                                            .Replace("\r", " ")
                                            .Replace("\n", " ")
                                            .Trim();
                                        batchLines.Add("IGNORADO - " + batchPanelName + " | " + cleanSkipMessage);
                                    }
                                    else
                                    {
                                        batchLines.Add("IGNORADO - " + batchPanelName);
                                    }
                                }
                                else
                                {
                                    batchFailed++;
                                    batchLines.Add("FALHA - " + batchPanelName);

                                    // Each failure overwrites the outer message, so only the last
                                    // failing panel's text is returned to Revit.
                                    if (!string.IsNullOrWhiteSpace(batchPanelMessage))
                                        message = batchPanelMessage;
                                }
                            }
                        }
                        finally
                        {
                            // This resets all static batch state even if the loop throws. Without
                            // it, a later interactive run would still take the batch path and read
                            // a stale panel id.
                            BelravelUnifilarProgressUpdate(100, "Concluído", "Finalizando a geração dos diagramas unifilares.");
                            BelravelUnifilarProgressClose();
                            _belravelBatchPanelId = ElementId.InvalidElementId;
                            _belravelBatchPreflightApproved = false;
                            _belravelBatchUpdateDecisionReady = false;
                            _belravelBatchPanelsToUpdate.Clear();
                            _belravelBatchRunning = false;
                        }

                        // The summary shows the counts first, then one line per processed panel in
                        // selection order.
                        StringBuilder batchResult = new StringBuilder();
                        batchResult.AppendLine("Processamento em lote concluído.");
                        batchResult.AppendLine();
                        batchResult.AppendLine("Gerados: " + batchGenerated.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        batchResult.AppendLine("Ignorados/cancelados: " + batchSkipped.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        batchResult.AppendLine("Falhas: " + batchFailed.ToString(System.Globalization.CultureInfo.InvariantCulture));

                        if (batchLines.Count > 0)
                        {
                            batchResult.AppendLine();
                            batchResult.AppendLine(string.Join("\n", batchLines));
                        }

                        ShowTechDialog(
                            "BELRAVEL Electric Tools - Diagrama Painel",
                            batchFailed == 0 ? "Diagramas gerados" : "Geração em lote concluída com avisos",
                            batchResult.ToString().TrimEnd());

                        // Any success makes the batch Succeeded even when other panels failed.
                        // Otherwise any failure gives Failed, and only a batch of skips gives
                        // Cancelled. For example, 2 generated and 1 failed returns Succeeded.
                        if (batchGenerated > 0) return Result.Succeeded; if (batchFailed > 0) return Result.Failed; return Result.Cancelled;
                    }

                    // A single picked panel continues straight into the normal drawing path below.
                    panel = selectedPanels[0];
                }

                // Reserves are read from the panel itself and drawn alongside the circuits. A
                // panel that has only reserves is still drawn.
                List<CircuitData> circuits = GetPanelCircuits(doc, panel);
                List<BelravelReservaCircuito> reservasPainel = LerReservasPainel(panel);

                // Only when both lists are empty is the panel refused, and this shows a dialog
                // even during a batch.
                if (circuits.Count == 0 && reservasPainel.Count == 0)
                {
                    ShowTechDialog(
                        "BELRAVEL Electric Tools - Diagrama Painel",
                        "Nenhum circuito encontrado",
                        "Nenhum circuito ou reserva foi encontrado para o painel selecionado.");
                    return Result.Failed;
                }

                // This sort matches the batch preflight sort, so branch order is the same
                // whichever way the panel was reached.
                circuits = circuits
                    .OrderBy(c => ParseCircuitNumberKey(c.CircuitNumber).Item1)
                    .ThenBy(c => ParseCircuitNumberKey(c.CircuitNumber).Item2)
                    .ThenBy(c => c.CircuitNumber ?? string.Empty)
                    .ToList();

                // A blank panel name falls back to "PAINEL", which also feeds the drafting view
                // name.
                string panelName = GetPanelName(panel);

                if (string.IsNullOrWhiteSpace(panelName))
                    panelName = "PAINEL";


                // FASE 2E.1 — leitura 100% DIRETA do dimensionamento.
                // O unifilar NÃO recalcula disjuntor, DPS e IDR.
                // Ele apenas lê o que o dimensionamento já gravou nos circuitos/painéis:
                //   - IDR dos circuitos terminais;
                //   - proteção/coordenação do painel atual;
                //   - IDR principal que protege o alimentador do painel atual;
                //   - nomes dos circuitos dos ramais.
                IdrDiagramOptions idrOptions = BuildIdrOptionsFromDimensionamento(circuits);
                // A circuit counts as missing IDR only if its stored setup says none and it does
                // not feed a downstream panel, so feeder circuits to other panels are never
                // flagged.
                List<CircuitData> missingIdrCircuits = circuits
                    .Where(c => c != null && !c.IdrConfigurado && FindDownstreamPanelFromCircuitData(doc, c) == null)
                    .ToList();

                // Meter entrance panels skip this check entirely. Other panels with any flagged
                // circuit stop here before any window or transaction.
                if (!IsMeterEntrancePanel(panel) && missingIdrCircuits.Count > 0)
                {
                    // Circuit names are trimmed of blanks and deduplicated case-insensitively. If
                    // none remain, the warning leaves out the "Circuitos" line.
                    string missingNames = string.Join(
                        ", ",
                        missingIdrCircuits
                            .Select(c => SafeText(c.CircuitNumber))
                            .Where(s => !string.IsNullOrWhiteSpace(s))
                            .Distinct(StringComparer.OrdinalIgnoreCase));

                    string warningText = "Existem circuitos terminais sem configuração de IDR gravada pelo Dimensionamento."
                                         + (string.IsNullOrWhiteSpace(missingNames) ? string.Empty : "\n\nCircuitos: " + missingNames)
                                         + "\n\nExecute Dimensionar, configure DPS / IDR — Painéis e clique em Gravar nos painéis antes de gerar o unifilar.";

                    if (_belravelBatchRunning)
                    {
                        // No lote, painel sem IDR não pode derrubar os demais.
                        // Reportamos como painel ignorado e seguimos para o próximo.
                        message = warningText;
                        return Result.Cancelled;
                    }

                    ShowTechDialog(
                        "BELRAVEL Electric Tools - Diagrama Painel",
                        "Proteções não dimensionadas",
                        warningText);
                    return Result.Cancelled;
                }

                // The preflight report is built from the sorted circuits only, without the
                // reserves, after the IDR check has passed.
                PreflightReport preflight = BuildPreflightReport(doc, panel, circuits);

                // The per-panel preflight window appears in interactive runs, and in a batch only
                // if the batch preflight was not approved.
                if (!_belravelBatchRunning || !_belravelBatchPreflightApproved)
                {
                    bool preflightApproved = ShowPreflightWindow(preflight);

                    if (!preflightApproved)
                        return Result.Cancelled;
                }

                // The view is found and created by this derived name, so two panels whose names
                // give the same view name would share and replace one view.
                string viewName = BuildSafeDraftingViewName(panelName);

                // FASE 2E.7 — único ponto de decisão de atualização do painel.

                ViewDrafting existingView = FindExistingDraftingViewByName(doc, viewName);

                // No lote, o projeto ainda está em estado REAL, sem o painel atual alterado.
                // Por isso, a checagem visual da vista precisa vir antes da alteração do painel/identificação.
                bool deleteExistingView = false;

                // Only a view that already holds elements counts as an existing diagram. An empty
                // view with the same name is reused without asking.
                if (existingView != null && DraftingViewHasElements(doc, existingView))
                {
                    // In a batch, panels not chosen in the update window are cancelled with an
                    // empty message, which shows as a plain "IGNORADO" line in the summary.
                    if (_belravelBatchRunning && _belravelBatchUpdateDecisionReady)
                    {
                        // The id is turned into the same int form that was stored in the update
                        // set, so the lookup compares like with like.
                        int panelIdForDecision = BelravelIdInt(panel.Id);
                        if (!_belravelBatchPanelsToUpdate.Contains(panelIdForDecision))
                            return Result.Cancelled;

                        deleteExistingView = true;
                    }
                    else
                    {
                        // Interactively, refusing the update cancels before the transaction
                        // starts, so the existing view is left untouched.
                        bool updateAuthorized = ShowAtualizarUnifilarWindow(viewName);

                        if (!updateAuthorized)
                            return Result.Cancelled;

                        deleteExistingView = true;
                    }
                }

                ViewDrafting diagramView = null;
                // Nested batch calls must not open a second progress window, so all progress calls
                // below are gated on this flag.
                bool useInternalProgress = !_belravelBatchRunning;

                if (useInternalProgress)
                    BelravelUnifilarProgressStart("Preparando diagrama unifilar", "Painel: " + panelName);
                try
                {

                // Every document change happens in this one transaction. Each failure branch rolls
                // back before returning, so a half-built view or half-loaded symbols are
                // discarded.
                using (Transaction tx = new Transaction(doc, "BELRAVEL - Gerar Diagrama Unifilar do Painel"))
                {
                    tx.Start();

                    if (useInternalProgress)
                        BelravelUnifilarProgressUpdate(12, "Preparando vista", "Criando ou atualizando a vista " + viewName + ".");

                    // Replacing deletes the whole old view and regenerates before the view is
                    // recreated under the same name. A failed delete rolls back and returns
                    // Failed.
                    if (deleteExistingView && existingView != null)
                    {
                        try
                        {
                            doc.Delete(existingView.Id);
                            doc.Regenerate();
                        }
                        catch
                        {
                            tx.RollBack();
                            ShowTechDialog(
                                "BELRAVEL Electric Tools - Diagrama Painel",
                                "Atualizar unifilar",
                                "Não foi possível apagar a vista anterior do unifilar.");
                            return Result.Failed;
                        }
                    }

                    // After a deletion this creates a fresh view. Otherwise it returns the view
                    // found by name or makes a new one.
                    diagramView = GetOrCreateDraftingView(doc, viewName);

                    if (diagramView == null)
                    {
                        tx.RollBack();
                        ShowTechDialog(
                            "BELRAVEL Electric Tools - Diagrama Painel",
                            "Vista do unifilar",
                            "Não foi possível criar/encontrar a vista de desenho do unifilar.");
                        return Result.Failed;
                    }

                    // When the view is kept rather than deleted, previously generated elements are
                    // removed so redrawing does not leave duplicates.
                    if (!deleteExistingView)
                        DeleteExistingGeneratedElements(doc, diagramView);

                    // IMPORTANTE:
                    // O unifilar precisa ficar REAL: usa apenas textos com cor preta padrão da view.
                    // Não criamos cores diferentes para QDC, IDR ou ramais.
                    // Isso evita textos azul/vermelho/amarelo no resultado final.
                    TextNoteType tSmall = GetOrCreateTextType(doc, "BELRAVEL_Unifilar_2.0mm", 2.0);
                    TextNoteType tDefault = GetOrCreateTextType(doc, "BELRAVEL_Unifilar_2.5mm", 2.5);

                    if (tSmall == null || tDefault == null)
                    {
                        tx.RollBack();
                        ShowTechDialog(
                            "BELRAVEL Electric Tools - Diagrama Painel",
                            "Tipos de texto",
                            "Não foi possível obter/criar tipos de texto.");
                        return Result.Failed;
                    }

                    if (useInternalProgress)
                        BelravelUnifilarProgressUpdate(35, "Carregando símbolos", "Preparando famílias e tipos de anotação do unifilar.");

                    // Each symbol is taken from the project if present, otherwise loaded from the
                    // family file path. This diagram symbol is required before the others are even
                    // looked up.
                    FamilySymbol symDi = GetOrLoadAnnotationSymbolByFamilyName(
                        doc,
                        FAMILY_DI_NAME,
                        GetFamilyDiagramPath(FAMILY_DI_FILE_NAME));

                    if (symDi == null)
                    {
                        tx.RollBack();

                        ShowTechDialog(
                            "BELRAVEL Electric Tools - Diagrama Painel",
                            "Família de anotação não encontrada",
                            "A família de anotação 'BELRAVEL_Diagrama' não foi encontrada no projeto.\n\n" +
                            "Também não foi possível carregar do caminho:\n" +
                            GetFamilyDiagramPath(FAMILY_DI_FILE_NAME));
                        return Result.Failed;
                    }

                    FamilySymbol symWire = GetOrLoadAnnotationSymbolByFamilyName(
                        doc,
                        FAMILY_WIRE_NAME,
                        GetFamilyDiagramPath(FAMILY_WIRE_FILE_NAME));

                    // A symbol must be active before instances of it can be placed, and the
                    // regenerate makes the activation take effect inside the open transaction.
                    if (!symDi.IsActive)
                    {
                        symDi.Activate();
                        doc.Regenerate();
                    }

                    // A missing wire family is only a warning and drawing continues. This dialog
                    // also appears inside a batch.
                    if (symWire == null)
                    {
                        ShowTechDialog(
                            "BELRAVEL Electric Tools - Diagrama Painel",
                            "Família de fiação não encontrada",
                            "A família de anotação 'BELRAVELFiacao' não foi encontrada no projeto.\n\n" +
                            "Também não foi possível carregar do caminho:\n" +
                            GetFamilyDiagramPath(FAMILY_WIRE_FILE_NAME) +
                            "\n\nO diagrama continuará com barras simples de fase no lugar da anotação de fiação.");
                    }

                    // For non-meter panels the QDC head uses the same type name as the entry head.
                    // Only a meter entrance panel gets its QDC head type from the circuits.
                    string headEntryTypeName = GetHeadEntryTypeName(doc, panel, circuits);
                    string headQdcTypeName = !IsMeterEntrancePanel(panel)
                        ? GetHeadEntryTypeName(doc, panel, circuits)
                        : GetHeadQdcTypeName(circuits);

                    // The main IDR type is chosen from the IDR stored on the panel together with
                    // its circuits.
                    string headIdrPrincipalTypeName = GetHeadIdrPrincipalTypeName(LerIdrPrincipalDoPainel(panel), circuits);

                    FamilySymbol symHeadEntry = GetOrLoadAnnotationSymbolByFamilyAndTypeName(
                        doc,
                        FAMILY_ENTRY_NAME,
                        headEntryTypeName,
                        GetFamilyDiagramPath(FAMILY_ENTRY_FILE_NAME));

                    FamilySymbol symHeadQdc = GetOrLoadAnnotationSymbolByFamilyAndTypeName(
                        doc,
                        FAMILY_QDC_HEAD_NAME,
                        headQdcTypeName,
                        GetFamilyDiagramPath(FAMILY_QDC_HEAD_FILE_NAME));

                    // Branch IDR symbols are looked up by fixed type names. Both the four-pole and
                    // two-pole types must exist, because either may be drawn.
                    FamilySymbol symFinalIdrTetra = GetOrLoadAnnotationSymbolByFamilyAndTypeName(
                        doc,
                        FAMILY_IDR_NAME,
                        "1. IDR Tetrapolar",
                        GetFamilyDiagramPath(FAMILY_IDR_FILE_NAME));

                    FamilySymbol symFinalIdrBipo = GetOrLoadAnnotationSymbolByFamilyAndTypeName(
                        doc,
                        FAMILY_IDR_NAME,
                        "2. IDR Bipolar",
                        GetFamilyDiagramPath(FAMILY_IDR_FILE_NAME));

                    FamilySymbol symHeadIdrPrincipal = GetOrLoadAnnotationSymbolByFamilyAndTypeName(
                        doc,
                        FAMILY_IDR_PRINCIPAL_NAME,
                        headIdrPrincipalTypeName,
                        GetFamilyDiagramPath(FAMILY_IDR_PRINCIPAL_FILE_NAME));

                    // A DPS symbol is sought only for a meter entrance panel whose stored sizing
                    // marks DPS as configured. Its connection scheme and pole count select the
                    // symbol.
                    FamilySymbol symHeadDps = null;
                    bool dpsActive = false;
                    if (IsMeterEntrancePanel(panel))
                    {
                        HeadSizingData dpsHeadSizingForFamily = BuildQdcHeadSizingData(doc, panel, circuits);
                        dpsActive = dpsHeadSizingForFamily != null && dpsHeadSizingForFamily.DpsConfigurado;
                        if (dpsActive)
                        {
                            // O DPS do medidor precisa ser uma família ViewBased.
                            symHeadDps = GetOrLoadViewBasedAnnotationSymbolByFamilyAndTopology(
                                doc,
                                FAMILY_MED_DPS_NAME,
                                GetFamilyDiagramPath(FAMILY_MED_DPS_FILE_NAME),
                                dpsHeadSizingForFamily.DpsEsquemaLigacaoEfetivo,
                                dpsHeadSizingForFamily.DpsPolosEfetivos);
                        }
                    }

                    // The required head and IDR symbols are checked only after all lookups are
                    // done. Each miss rolls back, names the missing type, and returns Failed.
                    if (symHeadEntry == null)
                    {
                        tx.RollBack();
                        ShowTechDialog(
                            "BELRAVEL Electric Tools - Diagrama Painel",
                            "Tipo não encontrado",
                            "Não foi encontrado o tipo '" + headEntryTypeName + "' na família 'Unifilar_Medidor de Entrada Principal(BELRAVEL)'.");
                        return Result.Failed;
                    }

                    if (symHeadQdc == null)
                    {
                        tx.RollBack();
                        ShowTechDialog(
                            "BELRAVEL Electric Tools - Diagrama Painel",
                            "Tipo não encontrado",
                            "Não foi encontrado o tipo '" + headQdcTypeName + "' na família 'Unifilar_QDC_BELRAVEL'.");
                        return Result.Failed;
                    }

                    if (symFinalIdrBipo == null || symFinalIdrTetra == null)
                    {
                        tx.RollBack();
                        // The message lists only the IDR types that are actually missing, dropping
                        // the nulls for the ones that were found.
                        string missingIdrTypes = string.Join(", ", new[]
                        {
                            symFinalIdrBipo == null ? "2. IDR Bipolar" : null,
                            symFinalIdrTetra == null ? "1. IDR Tetrapolar" : null
                        }.Where(x => !string.IsNullOrWhiteSpace(x)));

                        ShowTechDialog(
                            "BELRAVEL Electric Tools - Diagrama Painel",
                            "Tipos de IDR de ramal não encontrados",
                            "Não foram encontrados os tipos: " + missingIdrTypes + " na família 'Unifilar_IDR_BELRAVEL'.\n\n" +
                            "Também não foi possível carregar:\n" + GetFamilyDiagramPath(FAMILY_IDR_FILE_NAME));
                        return Result.Failed;
                    }

                    if (symHeadIdrPrincipal == null)
                    {
                        tx.RollBack();
                        ShowTechDialog(
                            "BELRAVEL Electric Tools - Diagrama Painel",
                            "IDR principal não encontrado",
                            "Não foi encontrado o tipo '" + headIdrPrincipalTypeName + "' na família 'Unifilar_IDR_Principal_BELRAVEL'.\n\n" +
                            "Também não foi possível carregar:\n" + GetFamilyDiagramPath(FAMILY_IDR_PRINCIPAL_FILE_NAME));
                        return Result.Failed;
                    }

                    // A missing DPS symbol is fatal only when DPS is active. Otherwise symHeadDps
                    // stays null and the drawing proceeds without it.
                    if (dpsActive && symHeadDps == null) { tx.RollBack(); ShowTechDialog( "BELRAVEL Electric Tools - Diagrama Painel", "DPS do medidor não encontrado", "O MED está configurado para usar DPS, mas não foi encontrado um símbolo baseado em vista (ViewBased) na família 'DPS_BELRAVEL'.\n\n" + "O arquivo deve ser criado com o template Anotação genérica e salvo como DPS_BELRAVEL.rfa. " + "Famílias de modelo, hospedadas ou baseadas em nível não podem ser inseridas em vista de desenho.\n\n" + "Caminho esperado:\n" + GetFamilyDiagramPath(FAMILY_MED_DPS_FILE_NAME)); return Result.Failed; }

                    // Activation runs only after all required symbols are known to exist, so a
                    // rollback never happens halfway through activating them.
                    if (!symHeadEntry.IsActive)
                    {
                        symHeadEntry.Activate();
                        doc.Regenerate();
                    }

                    if (!symHeadQdc.IsActive)
                    {
                        symHeadQdc.Activate();
                        doc.Regenerate();
                    }

                    if (!symFinalIdrBipo.IsActive)
                    {
                        symFinalIdrBipo.Activate();
                        doc.Regenerate();
                    }

                    if (!symFinalIdrTetra.IsActive)
                    {
                        symFinalIdrTetra.Activate();
                        doc.Regenerate();
                    }

                    if (!symHeadIdrPrincipal.IsActive)
                    {
                        symHeadIdrPrincipal.Activate();
                        doc.Regenerate();
                    }

                    if (symHeadDps != null && !symHeadDps.IsActive) { symHeadDps.Activate(); doc.Regenerate(); }

                    // Reserves are merged into the circuit list only for drawing. The IDR options,
                    // preflight and success counts all use the unmerged lists.
                    List<CircuitData> circuitosUnificadosCompletos = MesclarCircuitosComReservas(circuits, reservasPainel);

                    if (useInternalProgress)
                        BelravelUnifilarProgressUpdate(70, "Desenhando unifilar", "Inserindo circuitos, proteções, cabos e identificações do painel.");

                    // Drawing places every text, symbol and line into the view inside the open
                    // transaction. symHeadDps may be null here.
                    DrawDiagram(
                        doc,
                        diagramView,
                        tSmall,
                        tDefault,
                        panel,
                        circuitosUnificadosCompletos,
                        symDi,
                        symHeadEntry,
                        symHeadQdc,
                        symFinalIdrBipo,
                        symFinalIdrTetra,
                        symHeadIdrPrincipal,
                        symHeadDps,
                        idrOptions);


                    if (useInternalProgress)
                        BelravelUnifilarProgressUpdate(96, "Finalizando", "Concluindo o diagrama do painel " + panelName + ".");
                    // The commit happens only after drawing returns. An exception from drawing
                    // leaves the transaction uncommitted and is caught by the handler below.
                    tx.Commit();
                }
                }
                finally
                {
                    // The progress window is closed on success, on early returns and on
                    // exceptions, but only in interactive runs that opened it.
                    if (useInternalProgress)
                    {
                        BelravelUnifilarProgressUpdate(100, "Concluído", "Diagrama unifilar gerado.");
                        BelravelUnifilarProgressClose();
                    }
                }

                // The diagram is already committed by this point, so a failure to switch the
                // active view is ignored and the command still succeeds.
                try
                {
                    uidoc.ActiveView = diagramView;
                }
                catch
                {
                    // Se não conseguir ativar, mantém o aviso simples.
                }

                // The success dialog appears only interactively. Batch results are reported once
                // in the loop's summary instead.
                if (!_belravelBatchRunning)
                {
                    ShowTechDialog(
                        "BELRAVEL Electric Tools - Diagrama Painel",
                        "Diagrama gerado com sucesso",
                        "Painel: " + GetElementDisplayName(panel) + "\n" +
                        "Circuitos: " + circuits.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                        "Reservas: " + reservasPainel.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                        "Vista: " + diagramView.Name);
                }

                return Result.Succeeded;
            }
            catch (OperationCanceledException)
            {
                // Cancelamento limpo pelo usuário.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Any other exception returns Failed with the exception text in message and the
                // full stack trace in a dialog. In a batch the nested call returns Failed and the
                // loop moves on to the next panel.
                message = ex.Message;

                ShowTechDialog(
                    "BELRAVEL Electric Tools - Diagrama Painel",
                    "Erro ao gerar diagrama",
                    "Erro ao gerar diagrama:\n\n" + ex.ToString());

                return Result.Failed;
            }
            }
            finally
            {
                // The session is ended only by the call that started it, which is the outermost
                // one.
                if (belravelDiagnosticSession != null)
                    CmdDiagnosticoRegressao.EndModuleDiagnostic(belravelDiagnosticSession);
            }
        }

        // ------------------------------------------------------------
        // VISUAL DAS TELAS - FASE 2D.9
        // Tema corporativo escuro + títulos claros, padronizado para o diagrama.
        // ------------------------------------------------------------
        private static WM.SolidColorBrush BelravelBrush(byte r, byte g, byte b)
        {
            // Each call makes a new opaque brush from the three color bytes.
            return new WM.SolidColorBrush(WM.Color.FromRgb(r, g, b));
        }

        /// <summary>
        /// Buttons are classified by their trimmed, lowercased content text. Non-string content is
        /// compared through ToString.
        /// </summary>
        private static void BelravelApplyButtonStyle(BW.Controls.Button b, bool primary)
        {
            try
            {
                if (b == null) return;

                string raw = b.Content != null ? b.Content.ToString().Trim().ToLowerInvariant() : string.Empty;

                // FASE 2D.28: botões coloridos.
                // - Selecionar todos: verde.
                // - Cancelar: vermelho.
                // - Ação principal/confirmar: azul.
                // - Demais botões: cinza azulado.
                bool isPrimary = primary
                    || raw == "ok"
                    || raw.Contains("salvar")
                    || raw.Contains("continuar")
                    || raw.Contains("aplicar")
                    || raw.Contains("criar")
                    || raw.Contains("inserir")
                    || raw.Contains("gerar")
                    || raw.Contains("confirmar")
                    || raw.Contains("prosseguir");

                // White, semibold text is applied to every button before its colors are chosen.
                b.Foreground = WM.Brushes.White;
                b.FontWeight = WS.FontWeights.SemiBold;

                if (raw == "selecionar todos")
                {
                    b.Background = BelravelBrush(8, 209, 154);
                    b.BorderBrush = BelravelBrush(74, 222, 128);
                }
                else if (raw == "cancelar")
                {
                    b.Background = BelravelBrush(220, 38, 38);
                    b.BorderBrush = BelravelBrush(248, 113, 113);
                }
                else if (isPrimary)
                {
                    b.Background = BelravelBrush(37, 99, 235);
                    b.BorderBrush = BelravelBrush(56, 189, 248);
                }
                else
                {
                    b.Background = BelravelBrush(31, 41, 55);
                    b.BorderBrush = BelravelBrush(75, 85, 99);
                }

                b.BorderThickness = new WS.Thickness(1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the window's dark background, then styles every element reached from the window.
        /// Any exception is swallowed, so styling can be incomplete but never stops the window.
        /// </summary>
        private static void BelravelApplyWindowLayout(BW.Window win)
        {
            try
            {
                if (win == null) return;
                win.Background = BelravelBrush(13, 20, 32);
                BelravelApplyLayoutRecursive(win);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Borders get a cyan edge unless their background is a gradient. TextBlocks become white
        /// only when they have no foreground. Buttons are classified before styling.
        /// </summary>
        private static void BelravelApplyLayoutRecursive(BW.DependencyObject root)
        {
            if (root == null) return;

            try
            {
                BW.Controls.Border border = root as BW.Controls.Border;
                if (border != null)
                {
                    if (!(border.Background is WM.LinearGradientBrush))
                        border.BorderBrush = BelravelBrush(14, 165, 233);
                }

                BW.Controls.TextBlock txt = root as BW.Controls.TextBlock;
                if (txt != null)
                {
                    if (txt.Foreground == null)
                        txt.Foreground = WM.Brushes.White;
                }

                BW.Controls.Button btn = root as BW.Controls.Button;
                if (btn != null)
                {
                    string raw = btn.Content != null ? btn.Content.ToString().Trim().ToLowerInvariant() : string.Empty;
                    // This keyword list differs from the one in the button helper: it adds
                    // "atualizar" and "apagar", and the helper adds its own words on top. A button
                    // captioned "Atualizar" is therefore blue only because of this list.
                    bool primary = raw == "ok" || raw.Contains("gerar") || raw.Contains("atualizar") || raw.Contains("apagar") || raw.Contains("continuar") || raw.Contains("confirmar") || raw.Contains("criar");
                    BelravelApplyButtonStyle(btn, primary);
                }
            }
            catch
            {
            }

            try
            {
                // Each step has its own try, so a failure on one element does not stop its
                // children from being walked.
                int count = WM.VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < count; i++)
                {
                    BelravelApplyLayoutRecursive(WM.VisualTreeHelper.GetChild(root, i));
                }
            }
            catch
            {
            }

            try
            {
                // Both the visual and logical trees are walked, which reaches elements present in
                // only one of them. Elements in both are styled twice, which just sets the same
                // values again.
                foreach (object child in WS.LogicalTreeHelper.GetChildren(root))
                {
                    BW.DependencyObject dep = child as BW.DependencyObject;
                    if (dep != null)
                        BelravelApplyLayoutRecursive(dep);
                }
            }
            catch
            {
            }
        }
}
}
