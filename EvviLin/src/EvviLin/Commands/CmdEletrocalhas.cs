/*
 * Runs a Revit external command that routes chosen electrical circuits through the model's native
 * cable tray network, with conduits allowed in the path. Execute checks the license and a
 * test-access dialog, then collects tray elements, routable infrastructure and circuits indexed to
 * their loads. The user picks one circuit or all of them, and a connector graph is built once and
 * reused for every circuit. Afterwards the command writes a network diagnostic CSV, recomputes
 * segment data for each cable tray run in one transaction, selects every traversed element and
 * reports a summary. A progress window runs on its own STA thread, reached through two fields that
 * Start sets and Close clears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ElectricalSystem = Autodesk.Revit.DB.Electrical.ElectricalSystem;

namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class CmdEletrocalhas : IExternalCommand
    {
        /// <summary>
        /// Revit stores lengths internally in feet, so a length in feet times 304.8 gives
        /// millimetres.
        /// </summary>
        private const double MM_PER_FOOT = 304.8;
        private const double CONNECTOR_MATCH_TOL_MM = 5.0;
        private const double MAX_AUTO_ATTACH_MM = 5000.0;
        /// <summary>
        /// Equals 0.001 mm expressed in feet (0.001 / 304.8).
        /// </summary>
        private const double MIN_EDGE_FT = 3.2808398950131235e-06;
        private const double VIRTUAL_LATERAL_MIN_TOL_MM = 50.0;
        private const double VIRTUAL_LATERAL_MAX_TOL_MM = 150.0;
        private const double VIRTUAL_LATERAL_EXTRA_MM = 35.0;
        private const double VIRTUAL_NODE_MERGE_MM = 2.0;
        private const double VIRTUAL_ENDPOINT_GUARD_MM = 8.0;

        // Typed as object so the command class (and its routing logic) loads where WPF is absent.
        private object _belravelProgressWindow;
        /// <summary>
        /// Background STA thread that owns the progress window and runs its dispatcher loop. It is
        /// null when no window is open.
        /// </summary>
        private Thread _belravelProgressThread;

        /// <summary>
        /// Any failure while starting leaves both fields null, so later updates become no-ops
        /// instead of errors.
        /// </summary>
        private void BelravelProgressStart(string titulo, string etapa)
        {
            try
            {
                // Tears down any earlier window first, so only one progress thread exists at a
                // time.
                BelravelProgressClose();

                // Signalled by the UI thread once the window is shown, or if creating it throws,
                // so the caller never waits on a window that will not appear.
                ManualResetEvent pronto = new ManualResetEvent(false);

                _belravelProgressThread = new Thread(() =>
                {
                    try
                    {
                        BelravelProgressWindow win = new BelravelProgressWindow(titulo);
                        _belravelProgressWindow = win;
                        win.Show();
                        pronto.Set();
                        // Blocks this thread in a message loop until BelravelProgressClose shuts
                        // the dispatcher down.
                        System.Windows.Threading.Dispatcher.Run();
                    }
                    catch
                    {
                        try { pronto.Set(); } catch { }
                    }
                });

                // Marked as background so a leftover window thread cannot keep the process alive.
                // STA is required to host WPF windows.
                _belravelProgressThread.IsBackground = true;
                _belravelProgressThread.SetApartmentState(ApartmentState.STA);
                _belravelProgressThread.Start();

                // Waits at most 800 ms. If the window is slower to appear, the update below finds
                // the field still null and is skipped silently.
                try { pronto.WaitOne(800); } catch { }

                BelravelProgressUpdate(1, etapa, "Preparando...");
            }
            catch
            {
                _belravelProgressWindow = null;
                _belravelProgressThread = null;
            }
        }

        /// <summary>
        /// Clamps the percentage to 0..100, so 120 becomes 100 and -5 becomes 0, and replaces null
        /// labels with empty text. It does nothing when no window is open and swallows every error,
        /// so progress display never interrupts routing.
        /// </summary>
        private void BelravelProgressUpdate(int percentual, string etapa, string detalhe)
        {
            try
            {
                BelravelProgressWindow win = _belravelProgressWindow as BelravelProgressWindow;
                if (win == null) return;

                if (percentual < 0) percentual = 0;
                if (percentual > 100) percentual = 100;

                win.BelravelUpdate(percentual, etapa ?? "", detalhe ?? "");
            }
            catch
            {
            }
        }

        private void BelravelProgressClose()
        {
            Thread th = null;

            try
            {
                BelravelProgressWindow win = _belravelProgressWindow as BelravelProgressWindow;
                th = _belravelProgressThread;

                // Fields are cleared before closing, so a repeated call, such as the one in
                // Execute's finally block, finds nothing to close.
                _belravelProgressWindow = null;
                _belravelProgressThread = null;

                if (win != null)
                {
                    try
                    {
                        // Closes the window, then shuts down the dispatcher of the thread it runs
                        // on, which ends the Dispatcher.Run loop started in BelravelProgressStart.
                        Action fecharJanela = () =>
                        {
                            try { win.Close(); } catch { }
                            try { System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background); } catch { }
                        };

                        // Marshals the close onto the window's own thread when called from another
                        // thread, because WPF objects may only be touched by the thread that owns
                        // them.
                        if (win.Dispatcher != null && !win.Dispatcher.CheckAccess())
                            win.Dispatcher.Invoke(fecharJanela);
                        else
                            fecharJanela();
                    }
                    catch
                    {
                        // Fallback if marshalling fails: a direct close is attempted and any error
                        // is ignored.
                        try { win.Close(); } catch { }
                    }
                }
            }
            catch
            {
                _belravelProgressWindow = null;
                _belravelProgressThread = null;
            }

            try
            {
                // Waits up to 700 ms for the UI thread to end. The join is skipped when running on
                // that same thread, where it would wait on itself.
                if (th != null && th.IsAlive && Thread.CurrentThread.ManagedThreadId != th.ManagedThreadId)
                    th.Join(700);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the test-tool dialog modally. Both a null result and false map to false, so
        /// closing the dialog denies access.
        /// </summary>
        private static bool SolicitarAcessoDesenvolvimento()
        {
            BelravelJanelaFerramentaEmTeste janela = new BelravelJanelaFerramentaEmTeste();
            bool? resultado = janela.ShowDialog();
            return resultado.GetValueOrDefault();
        }


        /// <summary>
        /// Derives bytes from the given password with PBKDF2 (Rfc2898DeriveBytes, 110000
        /// iterations) over the stored salt, takes as many bytes as the stored hash has, and
        /// compares the two.
        /// </summary>
        private static bool ConferirSenhaDeTeste(string senha)
        {
            // Null or empty input is refused before any derivation runs.
            if (string.IsNullOrEmpty(senha))
                return false;

            byte[] saltBytes = Convert.FromBase64String("<TEST_PASSWORD_SALT_BASE64>");
            byte[] hashEsperado = Convert.FromBase64String("<TEST_PASSWORD_HASH_BASE64>");
            byte[] hashInformado;

            using (var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(senha, saltBytes, 110000))
                hashInformado = kdf.GetBytes(hashEsperado.Length);

            // ORs together the XOR of every byte pair, so the loop visits all bytes whatever they
            // hold. The result is zero only when every byte matches.
            int diferenca = 0;
            for (int i = 0; i < hashEsperado.Length; i++)
                diferenca |= hashEsperado[i] ^ hashInformado[i];

            return diferenca == 0;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // The license check comes first, so no document access or dialog happens without a
                // valid license or trial.
                if (!EvviLin.Licensing.LicenseManager.EnsureLicenseOrTrial())
                    return Result.Cancelled;

                UIDocument uidoc = commandData?.Application?.ActiveUIDocument;
                Document doc = uidoc?.Document;

                if (uidoc == null || doc == null)
                    return Result.Cancelled;

                if (!SolicitarAcessoDesenvolvimento())
                    return Result.Cancelled;

                // Only native cable tray elements are checked here. An empty result stops the
                // command before the heavier collection steps.
                List<Element> trayElements = ColetarElementosEletrocalha(doc);
                if (trayElements.Count == 0)
                {
                    TaskDialog.Show("BELRAVEL Electric Tools - Eletrocalhas", "Nenhuma eletrocalha/leito/perfilado nativo do Revit foi encontrado no projeto.\n\nO roteamento parte da rede nativa Cable Tray. Na V4.5, eletrodutos e conexões de eletroduto também podem participar do caminho quando estiverem fisicamente conectados à rede.");
                    return Result.Cancelled;
                }

                List<Element> routableInfra = ColetarElementosInfraestruturaRoteavel(doc);
                // The load index is built once and passed into circuit collection, so each circuit
                // is listed together with its terminal loads.
                Dictionary<long, List<Element>> loadIndexByCircuit = MontarIndiceCargasPorCircuito(doc);
                List<CircuitPickerItem> circuitItems = ColetarCircuitos(doc, loadIndexByCircuit);

                if (circuitItems.Count == 0)
                {
                    TaskDialog.Show("BELRAVEL Electric Tools - Eletrocalhas", "Nenhum circuito elétrico com QDC/Painel e carga terminal válida foi encontrado.\n\nCrie/circuite os equipamentos antes de processar a rota de eletrocalhas.");
                    return Result.Cancelled;
                }

                CircuitPickerWindow pickerWindow = new CircuitPickerWindow(circuitItems);
                bool? pickerResult = pickerWindow.ShowDialog();
                if (!pickerResult.GetValueOrDefault())
                    return Result.Cancelled;
                // ProcessAll takes priority. Otherwise a single selected item is required, and
                // having none cancels the command.
                if (!pickerWindow.ProcessAll && pickerWindow.SelectedItem == null)
                    return Result.Cancelled;

                BelravelProgressStart("BELRAVEL Electric Tools - Eletrocalhas", "Preparando rede de infraestrutura...");
                BelravelProgressUpdate(6, "Montando a rede", "Analisando conexões de eletrodutos, leitos e perfilados.");

                // Built once from all routable infrastructure and shared by every circuit
                // processed below.
                TrayGraph graph = ConstruirGrafoEletrocalhas(doc, routableInfra);
                if (graph.Nodes.Count == 0 || graph.Elements.Count == 0)
                {
                    BelravelProgressClose();
                    BelravelShowCompactMessage("BELRAVEL Electric Tools - Eletrocalhas", "Rede de infraestrutura inválida", "As infraestruturas foram encontradas, mas não foi possível montar a rede de conectores.\n\nVerifique se os trechos são Cable Tray/Conduit nativos e se as conexões, transições e curvas estão realmente conectadas.", "OK");
                    return Result.Cancelled;
                }

                BelravelProgressUpdate(22, "Rede preparada", "Identificando os percursos e circuitos selecionados.");

                // Batch mode drops null items and items without a system. Single mode uses the
                // picked item as it is.
                List<CircuitPickerItem> selectedCircuits = pickerWindow.ProcessAll
                    ? circuitItems.Where(x => x != null && x.System != null).ToList()
                    : new List<CircuitPickerItem> { pickerWindow.SelectedItem };

                List<CircuitProcessResult> processResults = new List<CircuitProcessResult>();

                int progressTotal = selectedCircuits.Count;
                int progressDone = 0;
                int lastPercent = -1;

                BelravelProgressUpdate(25, "Processando circuitos", "Calculando os caminhos dos circuitos selecionados.");

                foreach (CircuitPickerItem item in selectedCircuits)
                {
                    // The last argument is true only in single-circuit mode.
                    CircuitProcessResult singleResult = ProcessarCircuitoEletrocalhas(doc, graph, item, !pickerWindow.ProcessAll);
                    processResults.Add(singleResult);

                    progressDone++;
                    // Maps progress onto 25..82. With 4 circuits, the first gives 25 + floor(57 ×
                    // 1 / 4) = 39 and the last gives 82. Math.Max guards the division when the
                    // list is empty.
                    int percentProcess = 25 + (int)Math.Floor(57.0 * progressDone / Math.Max(1, progressTotal));
                    // Skips updates that would repeat the same percentage, which happens often in
                    // large batches.
                    if (percentProcess != lastPercent)
                    {
                        lastPercent = percentProcess;
                        BelravelProgressUpdate(percentProcess, "Processando circuitos", "Concluídos " + progressDone.ToString(CultureInfo.InvariantCulture) + " de " + progressTotal.ToString(CultureInfo.InvariantCulture) + " circuitos.");
                    }
                }

                BelravelProgressUpdate(84, "Consolidando as rotas", "Organizando os resultados e preparando os dados finais.");

                // Produced after all circuits, so it covers the whole batch. Its returned text is
                // shown in the batch summary when not blank.
                string networkDiagReport = GerarCsvDiagnosticoRedeLote(doc, graph, processResults);

                // v4.11.8: recalcula os atributos de segmentação de todos os trechos virtuais
                // (total e restante em mm) após toda a alocação do lote.
                BelravelProgressUpdate(90, "Atualizando segmentos", "Consolidando os trechos de leitos, perfilados e eletrocalhas.");
                // Any failure in this block is swallowed, so the command still selects routes and
                // reports results. An uncommitted Revit transaction is rolled back when disposed.
                try
                {
                    using (Transaction segTx = new Transaction(doc, "BELRAVEL - Atualizar segmentos virtuais"))
                    {
                        segTx.Start();

                        // v5.0.0: limpa registros antigos pelos TrayIds, inclusive de sistemas excluídos.
                        LimparRegistrosTrayDeSistemasExcluidos(doc);

                        // Re-collects elements from the document instead of reusing trayElements,
                        // so the recomputation sees the document as it stands after processing and
                        // cleanup.
                        foreach (Element vt in ColetarElementosEletrocalha(doc).Where(EhTrechoCableTray))
                        {
                            RecalcularDadosSegmentadosDoTrecho(vt);
                        }

                        segTx.Commit();
                    }
                }
                catch { }

                // v4.11.9: ao finalizar o lote, deixa selecionada TODAS as infraestruturas percorridas.
                BelravelProgressUpdate(96, "Finalizando", "Atualizando seleção e preparando o resultado.");
                try
                {
                    // Keyed by the numeric id, so an element traversed by several circuits is
                    // selected once.
                    Dictionary<long, ElementId> allRouteIds = new Dictionary<long, ElementId>();
                    foreach (CircuitProcessResult cpRes in processResults)
                    {
                        if (cpRes?.ElementIds == null)
                            continue;
                        foreach (ElementId eid in cpRes.ElementIds)
                        {
                            if (eid == null || eid == ElementId.InvalidElementId)
                                continue;
                            long lr = IdLong(eid);
                            // Non-positive ids are skipped along with invalid ones.
                            if (lr <= 0)
                                continue;
                            if (!allRouteIds.ContainsKey(lr))
                                allRouteIds[lr] = eid;
                        }
                    }
                    // The current selection is replaced only when at least one route element was
                    // found.
                    if (allRouteIds.Count > 0)
                        uidoc.Selection.SetElementIds(allRouteIds.Values.ToList());
                }
                catch { }

                BelravelProgressUpdate(100, "Processamento concluído", "Rotas processadas.");
                BelravelProgressClose();

                if (pickerWindow.ProcessAll)
                {
                    // The three categories do not overlap: conduit-only with all loads found,
                    // partial meaning loads are missing but some route or conduit path exists, and
                    // full success with no missing loads.
                    int onlyConduitCount = processResults.Count(x => x != null && x.OnlyConduit && !x.HasMissingLoads);
                    int partialCount = processResults.Count(x => x != null && x.HasMissingLoads && (x.Success || x.OnlyConduit));
                    int successCount = processResults.Count(x => x != null && x.Success && !x.HasMissingLoads);
                    // The remainder counts as failed, including null results. For example, 10
                    // results with 6 successes, 1 conduit-only and 2 partial give 1 failure.
                    int failCount = processResults.Count - successCount - onlyConduitCount - partialCount;
                    int totalRoutedElements = processResults.Where(x => x != null && x.Success).Sum(x => x.RouteElementCount);

                    StringBuilder summary = new StringBuilder();
                    summary.AppendLine("PROCESSAMENTO EM LOTE CONCLUÍDO");
                    summary.AppendLine();
                    summary.AppendLine("Circuitos analisados: " + processResults.Count.ToString(CultureInfo.InvariantCulture));
                    summary.AppendLine("Circuitos processados: " + successCount.ToString(CultureInfo.InvariantCulture));
                    summary.AppendLine("Circuitos somente em eletroduto: " + onlyConduitCount.ToString(CultureInfo.InvariantCulture));
                    summary.AppendLine("Circuitos parciais: " + partialCount.ToString(CultureInfo.InvariantCulture));
                    summary.AppendLine("Circuitos com falha real: " + failCount.ToString(CultureInfo.InvariantCulture));
                    summary.AppendLine("Trechos roteados (soma por circuito): " + totalRoutedElements.ToString(CultureInfo.InvariantCulture));

                    // Lists at most 12 circuits that are partial or truly failed. Conduit-only
                    // circuits with all loads found are left out.
                    List<CircuitProcessResult> failed = processResults
                        .Where(x => x != null && (x.HasMissingLoads || (!x.Success && !x.OnlyConduit)))
                        .Take(12)
                        .ToList();

                    if (failed.Count > 0)
                    {
                        summary.AppendLine();
                        summary.AppendLine("DIAGNÓSTICO");
                        foreach (CircuitProcessResult fail in failed)
                        {
                            // For partial results the suffix compares loads that have a path with
                            // all non-null loads, for example 3/5.
                            summary.AppendLine("• " + (string.IsNullOrWhiteSpace(fail.PanelName) ? "QDC" : fail.PanelName) + " | Circuito " + (string.IsNullOrWhiteSpace(fail.CircuitNumber) ? "?" : fail.CircuitNumber) + ": " + (string.IsNullOrWhiteSpace(fail.ErrorMessage) ? "não processado" : fail.ErrorMessage) + (fail.HasMissingLoads ? " [PARCIAL: " + fail.LoadResults.Count(x => x != null && x.Found).ToString(CultureInfo.InvariantCulture) + "/" + fail.LoadResults.Count(x => x != null).ToString(CultureInfo.InvariantCulture) + " cargas com caminho]" : string.Empty));
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(networkDiagReport))
                    {
                        summary.AppendLine();
                        summary.AppendLine("CSV diagnóstico de rede: " + networkDiagReport);
                    }

                    BelravelShowCompactMessage("BELRAVEL Electric Tools - Eletrocalhas", "Rotas processadas", summary.ToString().TrimEnd(), "OK");
                    // The batch counts as Succeeded when at least one circuit produced a success,
                    // conduit-only or partial result.
                    return (successCount + onlyConduitCount + partialCount) > 0 ? Result.Succeeded : Result.Cancelled;
                }

                CircuitProcessResult result = processResults.FirstOrDefault();
                // Single mode checks the conduit-only case before the failure case, so a
                // conduit-only route is reported as success.
                if (result != null && result.OnlyConduit && !result.HasMissingLoads)
                {
                    BelravelShowCompactMessage("BELRAVEL Electric Tools - Eletrocalhas", "Rota somente em eletrodutos", "O caminho físico foi encontrado e utiliza somente eletrodutos. Não há trechos de eletrocalha/leito/perfilado para processar neste comando.", "OK");
                    return Result.Succeeded;
                }
                // A success with missing loads passes this check and returns Succeeded without a
                // message. A conduit-only result with missing loads that is not a success is
                // reported as not processed.
                if (result == null || !result.Success)
                {
                    BelravelShowCompactMessage("BELRAVEL Electric Tools - Eletrocalhas", "Rota não processada", result != null && !string.IsNullOrWhiteSpace(result.ErrorMessage) ? result.ErrorMessage : "Não foi possível processar o circuito selecionado.", "OK");
                    return Result.Cancelled;
                }

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // The text goes back to Revit through the ref parameter, together with the Failed
                // result.
                message = ex.Message;
                BelravelProgressClose();
                BelravelShowCompactMessage("BELRAVEL Electric Tools - Eletrocalhas", "Erro ao processar eletrocalhas", ex.Message, "Fechar");
                return Result.Failed;
            }
            finally
            {
                // Runs on every exit path. Calling it after an earlier close does nothing, because
                // the fields were already cleared.
                BelravelProgressClose();
            }
        }



        /// <summary>
        /// Compile-time string keys and a text version tag. Changing any value changes the stored
        /// key itself, not just a label.
        /// </summary>
        private const string BELRAVEL_FIACAO_QUANT_FIELD = "Dados";
        private const string BELRAVEL_FIACAO_QUANT_META = "SCEMETA";
        private const string BELRAVEL_FIACAO_QUANT_VERSAO = "2";
        private const string BELRAVEL_DIMENSIONAMENTO_FIELD = "DadosTipoCabo";
        private const string BELRAVEL_DIMENSIONAMENTO_META = "BELRAVEL_CABO_V1";
    }
}
