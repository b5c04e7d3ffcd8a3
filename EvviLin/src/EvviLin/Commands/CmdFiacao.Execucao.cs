/*
 * Runs the wiring command in Revit from start to finish. It resets the per-run state held in this
 * partial class's fields, asks the user for a mode, builds the electrical graph, clears old wiring
 * data for the chosen scope and runs one of four wiring modes. It then chains post-processing
 * steps, each wrapped in its own try/catch so a failure there does not stop the main run. Route
 * lines captured from trays and conduits before any cleanup are put back by
 * BelravelV356RestaurarRotasAntesDeSincronizar, which compares them with what
 * BelravelV329LerLinhasRotaEletrocalha reads now. Wiring is then written to the routed trays and
 * the run is audited. Most steps append their results to
 * _belravelMensagemConclusaoAutomaticaPendente, which is shown once at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Windows;
using System.Windows.Controls;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// The result depends on executarFiacaoManual. It is Succeeded when the chosen mode, or the
        /// later tray writing, reported work. It is Cancelled on user cancel or when nothing was
        /// done, and Failed on any other exception, after that exception has been shown.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // When the license check fails, the command stops before it reads the document or
            // touches any field.
            if (!EvviLin.Licensing.LicenseManager.EnsureLicenseOrTrial())
                return Result.Cancelled;

            // The null-conditional chain reduces a missing UI document, document or active view to
            // one check that cancels the command.
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc?.Document;
            View view = doc?.ActiveView;
            if (uidoc == null || doc == null || view == null)
                return Result.Cancelled;

            // All per-run state lives in fields shared by the partial class. It is cleared or
            // replaced here so that caches, diagnostic paths, target maps and the completion
            // message all start empty for this run.
            BelravelV272ResetarDiagnostico();
            _belravelV290UltimoCsvDiagnostico = string.Empty;
            _belravelV302DiagMedQdcPath = string.Empty;
            _belravelV306DiagMedQdcTracePath = string.Empty;
            _belravelV307DiagAlvosMedQdcPath = string.Empty;
            _belravelV316DiagCompletoPath = string.Empty;
            _belravelV307ConectorAlvoPorSistema.Clear();
            _belravelV307CaixaAlvoPorSistema.Clear();
            _belravelV308AnotacoesCriadasNestaExecucao.Clear();
            _belravelV311MapaAlimentadoresPreparado = false;
            _belravelV311ResumoAlimentadorPorTrecho.Clear();
            _belravelV311TrechosAlimentadorAmbiguos.Clear();
            // These return and multi-key sets are filled by the V318 and V320 steps further down.
            // Starting them fresh means the restore and tag-recreation steps only act on runs
            // touched in this execution.
            _belravelV318RetornosAntesAlimentadores = new Dictionary<long, List<ConductorSummary>>();
            _belravelV318TrechosRetornoRestaurado = new HashSet<long>();
            _belravelV320TrechosMultiteclaCorrigidos = new HashSet<long>();
            _belravelV323RotaControleLuzCache = new Dictionary<string, PathSearchResult>(StringComparer.OrdinalIgnoreCase);
            // A view id of -1 marks the proximity caches as not yet built for any view, so the
            // first lookup rebuilds them.
            _belravelViewIdCacheProximidade = -1L;
            _belravelElementosVisiveisCacheProximidade = new List<Element>();
            _belravelFamiliasVisiveisCacheProximidade = new List<FamilyInstance>();
            _belravelDispositivosVisiveisCacheProximidade = new List<Element>();
            _belravelFamiliasElegiveisCacheProximidade = new List<FamilyInstance>();
            _belravelCentroNormalCacheProximidade = new Dictionary<long, XYZ>();
            _belravelCentroSeguroCacheProximidade = new Dictionary<long, XYZ>();
            _belravelNomePainelPorIdCache = new Dictionary<long, string>();
            _belravelMensagemConclusaoAutomaticaPendente = string.Empty;
            _belravelV208CurvaFontePorVertical = new Dictionary<long, long>();
            _belravelV208VerticalPorCurvaFonte = new Dictionary<long, long>();

            // Holds whether the chosen mode's main run reported success. Every post-processing
            // step below is gated on it, and it decides the final Result. Tray writing can also
            // set it to true.
            bool executarFiacaoManual = false;

            try
            {
                // One window returns both the mode and its options. A null result or the Cancelar
                // mode ends the command with nothing changed.
                FiacaoOpcaoEscolhida info = EscolherOpcaoFiacaoJanelaUnica();
                if (info == null || info.Modo == FiacaoModoExecucao.Cancelar)
                    return Result.Cancelled;

                // The tray-tag mode is handed over entirely to CmdTagsEletrocalhas, and its Result
                // is returned as is. No graph work runs here for it.
                if (info.Modo == FiacaoModoExecucao.TagsEletrocalhas)
                    return new CmdTagsEletrocalhas().ExecutarAcaoIntegrada(commandData, ref message, elements, info.AcaoTagsEletrocalhas);

                // The stage choice is asked for every mode except erasing annotations. A null
                // answer means the dialog was closed and cancels the command. The choice is stored
                // in a field so the later wiring methods can read it.
                if (info.Modo != FiacaoModoExecucao.ApagarAnotacoes)
                {
                    bool? modoPreliminar = EscolherEtapaFiacaoV286();
                    if (!modoPreliminar.HasValue)
                        return Result.Cancelled;
                    _belravelV286ModoPreliminar = modoPreliminar.Value;
                }

                List<Autodesk.Revit.DB.Mechanical.Space> spacesSelecionados = null;
                // For the space mode the user picks spaces from a list. A Revit
                // OperationCanceledException from that picker, a null result or an empty selection
                // all end with Cancelled.
                if (info.Modo == FiacaoModoExecucao.AutomaticoEspaco)
                {
                    try
                    {
                        spacesSelecionados = EscolherEspacosFiacaoPorLista(
                            doc,
                            view,
                            "BELRAVEL Electric Tools - Fiação Automática",
                            "Escolha um ou mais espaços onde deseja criar as anotações de fiação. Use Ctrl ou Shift para selecionar vários.");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Cancelled;
                    }

                    if (spacesSelecionados == null || spacesSelecionados.Count == 0)
                        return Result.Cancelled;
                }

                // Erasing annotations needs neither the graph nor the caches. It returns Succeeded
                // only when the erase routine reports true.
                if (info.Modo == FiacaoModoExecucao.ApagarAnotacoes)
                {
                    return ExecutarApagarAnotacoesFiacao(uidoc, doc, view, info.ModoApagar)
                        ? Result.Succeeded
                        : Result.Cancelled;
                }

                // The view mode asks for confirmation before the graph is built, so declining
                // costs no graph work.
                if (info.Modo == FiacaoModoExecucao.AutomaticoVista &&
                    !ConfirmarAutomaticoVistaAntesDoGrafo(doc, view, info.Estilo))
                    return Result.Cancelled;

                // Only the three automatic modes show the progress window. The Manual mode skips
                // every BelravelProgressUpdate call below.
                bool processamentoAutomaticoVisibilidade =
                    info.Modo == FiacaoModoExecucao.AutomaticoVista ||
                    info.Modo == FiacaoModoExecucao.AutomaticoEspaco ||
                    info.Modo == FiacaoModoExecucao.AutomaticoSelecionados;

                const string tituloFiacaoAutomatica = "BELRAVEL Electric Tools - Fiação Automática";
                if (processamentoAutomaticoVisibilidade)
                {
                    BelravelProgressStart(tituloFiacaoAutomatica, "Montando grafo elétrico...");
                    BelravelProgressUpdate(5, "Montando grafo elétrico...", "Analisando conexões, painéis, eletrodutos e circuitos.");
                }

                // The total stopwatch is optional, so any failure to start it is ignored.
                try { _belravelV272Total = Stopwatch.StartNew(); } catch { }

                // Each phase follows the same pattern: start a stopwatch, run the step, stop it,
                // then record the elapsed milliseconds under a label with an item count. The count
                // is 0 when the step has none.
                Stopwatch swFase = Stopwatch.StartNew();
                // BelravelV359Iniciar runs before the graph build and BelravelV359Grafo receives
                // the finished graph, so the two calls bracket BuildHybridGraph.
                BelravelV359Iniciar();
                GraphBuildResult graph = BuildHybridGraph(doc);
                BelravelV359Grafo(doc, graph);
                swFase.Stop();
                BelravelV272SomarTempo("01 - Montagem do grafo", swFase.ElapsedMilliseconds, 0);

                swFase = Stopwatch.StartNew();
                // The caches are prepared after the graph, because every wiring mode below
                // consumes both.
                BelravelV271PrepararCaches(doc);
                swFase.Stop();
                BelravelV272SomarTempo("02 - Preparação de caches", swFase.ElapsedMilliseconds, 0);

                if (processamentoAutomaticoVisibilidade)
                {
                    BelravelProgressUpdate(12, "Grafo elétrico montado", "Preparando dados do QDC e limpando dados antigos da vista.");
                }

                // The QDC label caches, the recursion guard set, the diagnostic buffer and the
                // summary source map are reused if they already exist and cleared, or created if
                // null. The header flag is set to pending so the next flush of the diagnostic
                // buffer starts with its header. Any failure here is ignored.
                try
                {
                    if (_belravelV194QdcLabelsCache == null) _belravelV194QdcLabelsCache = new Dictionary<long, List<string>>();
                    else _belravelV194QdcLabelsCache.Clear();
                    if (_belravelV194QdcLabelsStack == null) _belravelV194QdcLabelsStack = new HashSet<long>();
                    else _belravelV194QdcLabelsStack.Clear();
                    if (_belravelV195DiagFiltroQdcBuffer == null) _belravelV195DiagFiltroQdcBuffer = new List<string>();
                    else _belravelV195DiagFiltroQdcBuffer.Clear();
                    if (_belravelV203QdcSummarySourceByOwner == null) _belravelV203QdcSummarySourceByOwner = new Dictionary<long, long>();
                    else _belravelV203QdcSummarySourceByOwner.Clear();
                    _belravelV195DiagFiltroQdcHeaderPendente = true;
                }
                catch { }

                swFase = Stopwatch.StartNew();
                // The per-circuit phase map read from the QDC is stored in a field, where the
                // wiring modes and the later QDC steps read it.
                _belravelMapaFasesQdcFiacao = LerFasesPorCircuitoDoQdcFiacao(doc);
                swFase.Stop();
                BelravelV272SomarTempo("03 - Leitura das fases do QDC", swFase.ElapsedMilliseconds, 0);

                // CORREÇÃO V355:
                // Captura de rotas antes de QUALQUER limpeza ou gravação.
                List<BelravelV356RotaSnapshot> snapshotsRotasSrv3 = BelravelV356CapturarRotasAntesDaFiacao(doc);

                // Old wiring data is removed only within the chosen scope: the visible conduits of
                // the view, the selected spaces, or the selected elements. The Manual mode clears
                // nothing. Route snapshots were taken before this point, so lines lost here can be
                // restored later.
                if (info.Modo == FiacaoModoExecucao.AutomaticoVista)
                {
                    if (processamentoAutomaticoVisibilidade)
                    {
                        BelravelProgressUpdate(15, "Limpando dados antigos", "Removendo dados de fiação antigos dos eletrodutos da vista atual.");
                    }

                    swFase = Stopwatch.StartNew();
                    LimparLevantamentoFiacaoBelravelDosEletrodutosDaVista(doc, view);
                    swFase.Stop();
                    BelravelV272SomarTempo("04 - Limpeza de dados antigos", swFase.ElapsedMilliseconds, 0);
                }
                else if (info.Modo == FiacaoModoExecucao.AutomaticoEspaco)
                {
                    swFase = Stopwatch.StartNew();
                    LimparLevantamentoFiacaoBelravelDosEletrodutosDoEspaco(doc, view, spacesSelecionados);
                    swFase.Stop();
                    BelravelV272SomarTempo("04 - Limpeza de dados antigos", swFase.ElapsedMilliseconds, 0);
                }
                else if (info.Modo == FiacaoModoExecucao.AutomaticoSelecionados)
                {
                    swFase = Stopwatch.StartNew();
                    LimparLevantamentoFiacaoBelravelDosEletrodutosSelecionados(uidoc, doc);
                    swFase.Stop();
                    BelravelV272SomarTempo("04 - Limpeza de dados antigos", swFase.ElapsedMilliseconds, 0);
                }

                // Exactly one mode runs here. Each returns a bool that becomes
                // executarFiacaoManual, and its time is recorded under a label of its own.
                if (info.Modo == FiacaoModoExecucao.Manual)
                {
                    Stopwatch swManual = Stopwatch.StartNew();
                    executarFiacaoManual = ExecutarFiacaoManual(uidoc, doc, view, graph, info.Estilo);
                    swManual.Stop();
                    BelravelV272SomarTempo("05 - Execução manual", swManual.ElapsedMilliseconds, 0);
                }
                else if (info.Modo == FiacaoModoExecucao.AutomaticoSelecionados)
                {
                    if (processamentoAutomaticoVisibilidade)
                    {
                        BelravelProgressUpdate(18, "Iniciando elementos selecionados", "Preparando a anotação e a gravação técnica dos eletrodutos selecionados.");
                    }

                    Stopwatch swAuto = Stopwatch.StartNew();
                    executarFiacaoManual = ExecutarFiacaoAutomaticaSelecionados(uidoc, doc, view, graph, info.Estilo);
                    swAuto.Stop();
                    BelravelV272SomarTempo("05 - Automático selecionados", swAuto.ElapsedMilliseconds, 0);
                }
                else if (info.Modo == FiacaoModoExecucao.AutomaticoEspaco)
                {
                    if (processamentoAutomaticoVisibilidade)
                    {
                        BelravelProgressUpdate(18, "Iniciando espaços selecionados", "Coletando eletrodutos dos espaços e preparando a gravação técnica.");
                    }

                    Stopwatch swAuto = Stopwatch.StartNew();
                    executarFiacaoManual = ExecutarFiacaoAutomaticaEspaco(uidoc, doc, view, graph, info.Estilo, spacesSelecionados);
                    swAuto.Stop();
                    BelravelV272SomarTempo("05 - Automático por espaço", swAuto.ElapsedMilliseconds, 0);
                }
                else if (info.Modo == FiacaoModoExecucao.AutomaticoVista)
                {
                    if (processamentoAutomaticoVisibilidade)
                    {
                        BelravelProgressUpdate(18, "Iniciando anotações da vista", "Coletando eletrodutos visíveis e preparando a gravação técnica.");
                    }

                    Stopwatch swAuto = Stopwatch.StartNew();
                    executarFiacaoManual = ExecutarFiacaoAutomaticaVista(uidoc, doc, view, graph, info.Estilo);
                    swAuto.Stop();
                    BelravelV272SomarTempo("05 - Automático vista atual", swAuto.ElapsedMilliseconds, 0);
                }

                // v2.5.1: pós-uniformização pelos conectores físicos do QDC.
                // Trata SAÍDAS, ENTRADAS e RETORNOS que nascem no conector físico do QDC.
                try
                {
                    // Uniformization from the QDC's physical connectors runs only for the
                    // automatic modes and only when the main run succeeded. Its exceptions are
                    // swallowed.
                    bool modoFiacaoAutomatica = info != null &&
                        (info.Modo == FiacaoModoExecucao.AutomaticoVista ||
                         info.Modo == FiacaoModoExecucao.AutomaticoEspaco ||
                         info.Modo == FiacaoModoExecucao.AutomaticoSelecionados);
                    if (executarFiacaoManual && modoFiacaoAutomatica)
                    {
                        if (processamentoAutomaticoVisibilidade)
                        {
                            BelravelProgressUpdate(98, "Uniformizando saídas do QDC", "Igualando os condutores do QDC até o primeiro dispositivo de cada caminho contínuo.");
                        }
                        swFase = Stopwatch.StartNew();
                        BelravelV252UniformizarPorConectoresFisicos(doc, view, graph);
                        swFase.Stop();
                        BelravelV272SomarTempo("06 - Uniformização física QDC-dispositivo", swFase.ElapsedMilliseconds, 0);
                    }
                }
                catch
                {
                    // Nunca interrompe a fiação principal caso a pós-uniformização falhe.
                }

                try
                {
                    // The final correction of the QDC verticals runs only in the view mode. It
                    // reuses the curves already written by the main run, so it must come after the
                    // main run.
                    if (executarFiacaoManual && info != null && info.Modo == FiacaoModoExecucao.AutomaticoVista)
                    {
                        if (processamentoAutomaticoVisibilidade)
                        {
                            BelravelProgressUpdate(99, "Finalizando correção do QDC", "Ajustando verticais de saída do QDC com base nas curvas já gravadas.");
                        }
                        swFase = Stopwatch.StartNew();
                        BelravelV210PosProcessarVerticaisQdcCopiandoCurvaReal(doc, view, graph);
                        swFase.Stop();
                        BelravelV272SomarTempo("08 - Correção final dos verticais do QDC", swFase.ElapsedMilliseconds, 0);
                    }
                }
                catch
                {
                    // Nunca interrompe a fiação principal caso a pós-correção seja inconclusiva.
                }

                try
                {
                    // Multi-key routes are corrected first, then the returns are captured into
                    // _belravelV318RetornosAntesAlimentadores. Both steps share one try block, so
                    // a failure in the correction also skips the capture, and the later restore
                    // then has nothing to put back.
                    if (executarFiacaoManual && info != null && info.Modo == FiacaoModoExecucao.AutomaticoVista)
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        int multiteclaCorrigidos = BelravelV320CorrigirRetornosMultitecla(doc, graph);
                        // The number of corrected runs goes to the timing report as the item count
                        // for this phase.
                        sw.Stop(); BelravelV272SomarTempo("08A - Corrigir rotas multitecla", sw.ElapsedMilliseconds, multiteclaCorrigidos);

                        sw = Stopwatch.StartNew();
                        BelravelV318CapturarRetornosAntesAlimentadores(doc, view);
                        sw.Stop(); BelravelV272SomarTempo("08B - Capturar retornos antes dos alimentadores", sw.ElapsedMilliseconds, 0);
                    }
                }
                catch { }

                try
                {
                    bool modoFiacaoAutomatica = info != null &&
                        (info.Modo == FiacaoModoExecucao.AutomaticoVista ||
                         info.Modo == FiacaoModoExecucao.AutomaticoEspaco ||
                         info.Modo == FiacaoModoExecucao.AutomaticoSelecionados);
                    // Feeders are written for all three automatic modes. Completing their visual
                    // tags happens only in the view mode.
                    if (executarFiacaoManual && modoFiacaoAutomatica)
                    {
                        if (processamentoAutomaticoVisibilidade)
                        {
                            BelravelProgressUpdate(99, "Finalizando alimentadores", "Separando os condutores dos alimentadores entre painéis dos circuitos terminais.");
                        }
                        swFase = Stopwatch.StartNew();
                        // Feeder writing runs after the returns are captured.
                        // BelravelV318RestaurarRetornosPreservados later puts back the returns it
                        // replaced on the same runs.
                        BelravelV264GravarAlimentadoresMedQdc(doc, view, graph);
                        swFase.Stop();
                        BelravelV272SomarTempo("09 - Finalização MED-QDC", swFase.ElapsedMilliseconds, 0);

                        if (info.Modo == FiacaoModoExecucao.AutomaticoVista)
                        {
                            if (processamentoAutomaticoVisibilidade)
                            {
                                BelravelProgressUpdate(99, "Finalizando anotações", "Completando as tags visuais dos alimentadores MED → QDC já identificados.");
                            }
                            swFase = Stopwatch.StartNew();
                            // The number of tags created becomes the item count for phase 10.
                            int tagsAlimentadorCriadas = BelravelV308CompletarTagsVisuaisAlimentadoresMedQdc(doc, view, graph, info.Estilo);
                            swFase.Stop();
                            BelravelV272SomarTempo("10 - Completar tags MED-QDC", swFase.ElapsedMilliseconds, tagsAlimentadorCriadas);
                        }
                    }
                }
                catch
                {
                    // Não interrompe a fiação principal.
                }

                // This progress message is shown in every automatic mode, even though the block
                // that follows only does work in the view mode.
                if (processamentoAutomaticoVisibilidade)
                {
                    BelravelProgressUpdate(99, "Finalizando retornos", "Sincronizando os retornos preservados e os comandos multitecla.");
                }

                try
                {
                    // The order matters here. Returns are restored after feeder writing has
                    // replaced them, then tags are rebuilt for the restored runs, and only then
                    // are multi-key tags rebuilt. Each step records its count in the timing
                    // report.
                    if (executarFiacaoManual && info != null && info.Modo == FiacaoModoExecucao.AutomaticoVista)
                    {
                        Stopwatch swRetornos = Stopwatch.StartNew();
                        int retornosRestaurados = BelravelV318RestaurarRetornosPreservados(doc);
                        swRetornos.Stop(); BelravelV272SomarTempo("10B - Restaurar retornos preservados", swRetornos.ElapsedMilliseconds, retornosRestaurados);

                        Stopwatch swTagsRetorno = Stopwatch.StartNew();
                        int tagsRetornoRestaurado = BelravelV318RecriarTagsTrechosRestaurados(doc, view, graph, info.Estilo);
                        swTagsRetorno.Stop(); BelravelV272SomarTempo("10C - Recriar tags dos retornos restaurados", swTagsRetorno.ElapsedMilliseconds, tagsRetornoRestaurado);

                        if (processamentoAutomaticoVisibilidade)
                        {
                            BelravelProgressUpdate(99, "Finalizando comandos", "Atualizando somente as tags dos trechos multitecla corrigidos.");
                        }
                        Stopwatch swMultitecla = Stopwatch.StartNew();
                        int multiteclaReaplicado = BelravelV320RecriarTagsTrechosMultitecla(doc, view, graph, info.Estilo);
                        swMultitecla.Stop(); BelravelV272SomarTempo("10D - Recriar tags multitecla", swMultitecla.ElapsedMilliseconds, multiteclaReaplicado);
                    }
                }
                catch
                {
                    // Não interrompe a fiação principal.
                }

                // CORREÇÃO V355:
                // Restaurar rotas da infraestrutura antes da gravação da fiação nas eletrocalhas.
                string caminhoRotasRestauradas = string.Empty;
                // The snapshots were captured before any cleanup, so lines removed by the cleanup
                // or feeder steps can be re-added before tray writing. A failure here, including a
                // missing schema, adds a warning only if a completion message is already pending.
                try
                {
                    BelravelV356RestaurarRotasAntesDeSincronizar(doc, snapshotsRotasSrv3, out caminhoRotasRestauradas);
                }
                catch (Exception)
                {
                    if (!string.IsNullOrWhiteSpace(_belravelMensagemConclusaoAutomaticaPendente))
                        _belravelMensagemConclusaoAutomaticaPendente += "\nAtenção: não foi possível preservar as rotas da infraestrutura. Processe novamente Eletrocalhas antes de gerar a fiação.";
                }

                try
                {
                    // Flows are prepared before tray writing. In the view mode the returns are
                    // captured first. If that capture throws, both return maps are emptied and the
                    // error is logged, so tray writing does not run on partly captured data.
                    BelravelV379PrepararFluxos(doc, graph);
                    // V382: captura dos retornos antes da gravação nas eletrocalhas.
                    if (info != null && info.Modo == FiacaoModoExecucao.AutomaticoVista)
                    {
                        try { BelravelV381CapturarRetornos(doc, graph); }
                        catch (Exception exCap) { _belravelV381RetornosPorElemento.Clear(); _belravelV381RetornosPorFaixa.Clear(); BelravelV381Log("ERRO_GERAL", "", "", "", "CAPTURA_ABORTADA", "", "", "", exCap.Message); }
                    }

                    // Returns the number of routed trays that received written wiring. That number
                    // drives the summary line and can turn the final Result into Succeeded.
                    int trechosFiacaoGravados = BelravelV329GravarFiacaoNasEletrocalhasRoteadas(doc, view);
                    // Runs corrected during tray writing are added to the multi-key set, which may
                    // already hold runs from step 08A. Tags are then rebuilt for the whole set. A
                    // tag failure is logged and does not stop the run.
                    if (_belravelV379TrechosCorrigidos.Count > 0 &&
                        info != null && info.Modo == FiacaoModoExecucao.AutomaticoVista)
                    {
                        foreach (long cid in _belravelV379TrechosCorrigidos) _belravelV320TrechosMultiteclaCorrigidos.Add(cid);
                        try { BelravelV320RecriarTagsTrechosMultitecla(doc, view, graph, info.Estilo); }
                        catch (Exception exMt) { BelravelV379Log("TAG", 0, 0, "", "", "", "", "", "", "ERRO", exMt.GetType().Name + ":" + exMt.Message); }
                    }

                    // The Cable Tray parameter counters read in the summary below are fields,
                    // updated by this diagnostic pass and by the writing step.
                    BelravelV332AtualizarDiagnosticoParametrosCableTray(doc);
                    // The tray and parameter lines are appended only when some earlier step
                    // already left a completion message.
                    if (!string.IsNullOrWhiteSpace(_belravelMensagemConclusaoAutomaticaPendente))
                    {
                        _belravelMensagemConclusaoAutomaticaPendente +=
                            "\nInfraestruturas roteadas com fiação técnica gravada: " +
                            trechosFiacaoGravados.ToString(CultureInfo.InvariantCulture);
                        _belravelMensagemConclusaoAutomaticaPendente +=
                            "\nParâmetros visíveis Cable Tray: " +
                            _belravelV331ParametrosNoTray.ToString(CultureInfo.InvariantCulture) + " encontrados / " +
                            _belravelV331ParametrosComValorNoTray.ToString(CultureInfo.InvariantCulture) + " com valor | criados=" +
                            _belravelV333ParametrosCriados.ToString(CultureInfo.InvariantCulture) +
                            " | candidatos=" + _belravelV331ParametrosCandidatos.ToString(CultureInfo.InvariantCulture) +
                            " | ReInsert=" + _belravelV331ParametrosReinsertidos.ToString(CultureInfo.InvariantCulture) +
                            " | fallback=" + _belravelV331ParametrosFallback.ToString(CultureInfo.InvariantCulture);
                    }
                    // Written trays alone are enough to make the command succeed. For example, if
                    // the chosen mode returned false but 3 trays were written,
                    // executarFiacaoManual becomes true and the Result is Succeeded.
                    if (trechosFiacaoGravados > 0)
                    {
                        executarFiacaoManual = true;
                        BelravelV272SomarTempo("11 - Eletrocalhas roteadas: gravação técnica", 0, trechosFiacaoGravados);
                    }
                }
                catch { }

                try
                {
                    // The audit runs only in the view mode. It returns a file path and five counts
                    // through out parameters. The counts are added to the message only when both
                    // the path and an existing message are non-blank.
                    if (info != null && info.Modo == FiacaoModoExecucao.AutomaticoVista)
                    {
                        int totalAudit, comRegAudit, semRegAudit, semRotaRegAudit, paRotaSemRegAudit;
                        string caminhoAuditoria = BelravelV351AuditarFiacaoAposProcessamento(doc, view,
                            out totalAudit, out comRegAudit, out semRegAudit, out semRotaRegAudit, out paRotaSemRegAudit);
                        if (!string.IsNullOrWhiteSpace(caminhoAuditoria) &&
                            !string.IsNullOrWhiteSpace(_belravelMensagemConclusaoAutomaticaPendente))
                        {
                            _belravelMensagemConclusaoAutomaticaPendente +=
                                "\nAuditoria REG3 final: " + comRegAudit.ToString(CultureInfo.InvariantCulture) + "/" +
                                totalAudit.ToString(CultureInfo.InvariantCulture) + " | rota sem REG3=" +
                                semRegAudit.ToString(CultureInfo.InvariantCulture) + " | rota parcial=" +
                                semRotaRegAudit.ToString(CultureInfo.InvariantCulture) + " | sem rota/REG3=" +
                                paRotaSemRegAudit.ToString(CultureInfo.InvariantCulture) + "\nCSV auditoria final: " +
                                caminhoAuditoria + "\nParâmetros de projeto: " +
                                _belravelV352ParametrosEncontrados.ToString(CultureInfo.InvariantCulture) + "/105 | CSV: " +
                                _belravelV352ParametrosCsv;
                        }
                    }
                }
                catch { }

                // The diagnostic buffer is flushed on the normal path, and on both exception paths
                // below, before any dialog is shown.
                BelravelV196FlushDiagFiltroQdc();
                if (processamentoAutomaticoVisibilidade)
                {
                    BelravelProgressUpdate(100, "Concluído", "Fiação automática finalizada.");
                    BelravelProgressClose();
                }
                // The message is copied and the field cleared before display, so the same text
                // cannot be shown a second time.
                if (!string.IsNullOrWhiteSpace(_belravelMensagemConclusaoAutomaticaPendente))
                {
                    string mensagemConclusao = _belravelMensagemConclusaoAutomaticaPendente;
                    _belravelMensagemConclusaoAutomaticaPendente = string.Empty;
                    BelravelShowCompactMessage(tituloFiacaoAutomatica, "Fiação Automática", mensagemConclusao, "Fechar");
                }
                // A separate dialog is shown only when some step recorded the path of a MED-QDC
                // diagnostic CSV during this run.
                if (!string.IsNullOrWhiteSpace(_belravelV290UltimoCsvDiagnostico))
                {
                    BelravelShowCompactMessage(
                        "BELRAVEL Electric Tools - Diagnóstico MED-QDC",
                        "CSV de diagnóstico gerado",
                        "O diagnóstico do alimentador MED → QDC foi salvo em:\n\n" + _belravelV290UltimoCsvDiagnostico,
                        "Fechar");
                }
                return executarFiacaoManual ? Result.Succeeded : Result.Cancelled;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                BelravelV196FlushDiagFiltroQdc();
                return executarFiacaoManual ? Result.Succeeded : Result.Cancelled;
            }
            catch (System.Exception ex)
            {
                BelravelV196FlushDiagFiltroQdc();
                message = ex.ToString();
                TaskDialog.Show("Erro", ex.ToString());
                return Result.Failed;
            }
            finally
            {
                // The finally block runs on every exit from the try, including the early Cancelled
                // returns, so the progress window is closed even when an automatic step throws.
                BelravelProgressClose();
            }
        }


        // V356: restaura as linhas de rota perdidas antes da gravação da fiação.
        private int BelravelV356RestaurarRotasAntesDeSincronizar(Document doc, List<BelravelV356RotaSnapshot> snapshots, out string caminhoCsv)
        {
            // The out path is assigned first, so it has a value on every return and throw. The
            // method returns how many elements actually had lines put back.
            caminhoCsv = string.Empty;
            // With no document or no snapshots, no schema lookup or transaction happens and the
            // result is 0.
            if (doc == null || snapshots == null || snapshots.Count == 0) return 0;

            // Each element gets one report row with six semicolon-separated columns, matching this
            // header.
            List<string> linhas = new List<string>();
            linhas.Add("ElementoId;Estado;RotasAntes;RotasEncontradas;RotasRepostas;Detalhe");
            int recuperados = 0;

            // A missing schema or field throws here. The caller catches that and turns it into the
            // warning about infrastructure routes.
            Schema schemaRota = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
            Field fieldRota = schemaRota != null ? schemaRota.GetField(BELRAVEL_FIACAO_QUANT_FIELD) : null;
            if (schemaRota == null || fieldRota == null)
                throw new InvalidOperationException("Schema técnico BELRAVEL indisponível para preservar TRAYREG.");

            // All elements are handled in one transaction. Errors on single elements are caught
            // inside the loop, so one bad element does not roll back the others. A failed commit,
            // or an error outside that inner catch, rolls everything back.
            using (Transaction t = new Transaction(doc, "BELRAVEL V356 - Proteger rotas da infraestrutura"))
            {
                if (t.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Não foi possível iniciar a proteção das rotas.");

                try
                {
                    foreach (BelravelV356RotaSnapshot snap in snapshots)
                    {
                        // Snapshots without an element id or without route lines are skipped
                        // without a report row.
                        if (snap == null || snap.ElementoId == null || snap.LinhasRota == null) continue;
                        string id = snap.ElementoId.ToString();
                        // An element deleted since the snapshot is reported as ELEMENTO_EXCLUIDO
                        // with zero found and zero restored.
                        Element el = doc.GetElement(snap.ElementoId);
                        if (el == null)
                        {
                            linhas.Add(id + ";ELEMENTO_EXCLUIDO;" + snap.LinhasRota.Count.ToString() + ";0;0;Elemento não existe mais");
                            continue;
                        }

                        try
                        {
                            // The current lines pass through the same prefix filter as the
                            // snapshot, so only route lines are compared. Except is a set
                            // difference that ignores case, which also drops duplicates. For
                            // example, snapshot [A, B, b] against current [A] leaves faltantes =
                            // [B].
                            List<string> atuais = BelravelV329LerLinhasRotaEletrocalha(el);
                            var faltantes = snap.LinhasRota.Except(atuais, StringComparer.OrdinalIgnoreCase).ToList();
                            // When nothing is missing the element is not written and not counted.
                            if (faltantes.Count == 0) continue;

                            // The rebuild starts from the full stored text, not only the route
                            // lines, so REG3 and other records in the same field survive. The text
                            // is split on CR and LF with empty lines dropped.
                            Entity atual = el.GetEntity(schemaRota);
                            string atualTexto = atual != null && atual.IsValid() ? (atual.Get<string>(fieldRota) ?? string.Empty) : string.Empty;
                            List<string> restaurado = atualTexto.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            // When the field was empty, a SCEMETA header line is added first, with
                            // the literal 2 and the current local time in yyyyMMddHHmmss form,
                            // separated by tabs.
                            if (restaurado.Count == 0)
                                restaurado.Add("SCEMETA\t2\t" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                            restaurado.AddRange(faltantes);

                            // A new entity is built and set, replacing the whole stored field with
                            // the lines joined by newline.
                            Entity ent = new Entity(schemaRota);
                            ent.Set(fieldRota, string.Join("\n", restaurado));
                            el.SetEntity(ent);

                            // The write is checked by reading the lines back. If any missing line
                            // still is not present, the throw is caught below and the element is
                            // reported as ERRO.
                            List<string> confirmado = BelravelV329LerLinhasRotaEletrocalha(el);
                            int repostos = faltantes.Count(x => confirmado.Contains(x, StringComparer.OrdinalIgnoreCase));
                            if (repostos != faltantes.Count)
                                throw new InvalidOperationException("Rota incompleta após SetEntity.");

                            // Only elements that pass this check raise the returned count and get
                            // a RECUPERADO row.
                            recuperados++;
                            linhas.Add(id + ";RECUPERADO;" + snap.LinhasRota.Count.ToString() + ";" +
                                atuais.Count.ToString() + ";" + repostos.ToString() + ";Conservados REG3 e demais campos");
                        }
                        catch (Exception ex)
                        {
                            // Semicolons in the exception text become commas and line breaks
                            // become spaces, so the error row keeps its six columns on one line.
                            linhas.Add(id + ";ERRO;" + snap.LinhasRota.Count.ToString() + ";0;0;" +
                                ex.GetType().Name + ": " + ex.Message.Replace(';', ',').Replace('\r', ' ').Replace('\n', ' '));
                        }
                    }

                    // Commit reports its outcome through a status rather than an exception, so any
                    // status other than Committed is turned into an exception here.
                    TransactionStatus st = t.Commit();
                    if (st != TransactionStatus.Committed)
                        throw new InvalidOperationException("Proteção de rotas não confirmada: " + st.ToString());
                }
                catch
                {
                    // A rollback is attempted only while the transaction is still started, since
                    // it may already be committed or rolled back. The exception is then rethrown
                    // to the caller.
                    if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                    throw;
                }
            }

            caminhoCsv = string.Empty;
            return recuperados;
        }

        /// <summary>
        /// Returns true only for the cable tray, cable tray fitting, conduit and conduit fitting
        /// categories. A null element, a null category or any exception gives false.
        /// </summary>
        private bool BelravelV329EhEletrocalhaOuConexao(Element elemento)
        {
            try
            {
                if (elemento == null || elemento.Category == null) return false;
                // The category id goes through BelravelIdInt and is compared with the
                // BuiltInCategory enum values cast to int.
                int id = BelravelIdInt(elemento.Category.Id);
                return id == (int)BuiltInCategory.OST_CableTray ||
                       id == (int)BuiltInCategory.OST_CableTrayFitting ||
                       id == (int)BuiltInCategory.OST_Conduit ||
                       id == (int)BuiltInCategory.OST_ConduitFitting;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns only the route lines stored on a tray or conduit element. It returns an empty
        /// list for any other category, a missing schema or field, no stored entity, blank text, or
        /// any exception.
        /// </summary>
        private List<string> BelravelV329LerLinhasRotaEletrocalha(Element elemento)
        {
            List<string> linhas = new List<string>();
            try
            {
                if (!BelravelV329EhEletrocalhaOuConexao(elemento)) return linhas;
                Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                if (schema == null) return linhas;
                Field field = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                if (field == null) return linhas;
                Entity ent = elemento.GetEntity(schema);
                // An element with no data under this schema gives an entity that is not valid, so
                // the list comes back empty.
                if (!ent.IsValid()) return linhas;
                string texto = ent.Get<string>(field);
                if (string.IsNullOrWhiteSpace(texto)) return linhas;
                // Each line is trimmed and kept only if it starts, ignoring case, with TRAYREG,
                // TRAYSEG or TRAYSEGDATA followed by a tab. For example, "trayreg\tX" is kept,
                // while a REG3 line or a bare "TRAYREG" without a tab is dropped.
                foreach (string bruta in texto.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string l = SafeString(bruta).Trim();
                    if (l.StartsWith("TRAYREG\t", StringComparison.OrdinalIgnoreCase) ||
                        l.StartsWith("TRAYSEG\t", StringComparison.OrdinalIgnoreCase) ||
                        l.StartsWith("TRAYSEGDATA\t", StringComparison.OrdinalIgnoreCase))
                        linhas.Add(l);
                }
            }
            catch { }
            return linhas;
        }

    }
}
