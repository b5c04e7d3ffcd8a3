/*
 * Opens the circuit sizing review. It collects the project's electrical circuits, drops reserve
 * circuits and those without base equipment, then builds one item per circuit. Each item is filled
 * in a fixed order: wiring summary and shared graph, then project slack, then feeder demand, then
 * cable type, FCA, adopted section and parallelism. The item list, the cable types and a section
 * list widened with every section the items use are then passed to a modal window. A loading
 * window reports progress from 0 to 100, and a diagnostic session wraps the whole run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdDimensionamentoCircuitos : IExternalCommand
    {
        /// <summary>
        /// Marker text searched in circuit notes to recognise reserve circuits that are not of the
        /// Reserved circuit type.
        /// </summary>
        private const string BELRAVEL_RESERVA_NATIVA_NOTA = "BELRAVEL_RESERVA_V1";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The finally block ends this session on every exit path, including the license cancel
            // and failures.
            CmdDiagnosticoRegressao.BelravelModuleDiagnosticSession diagnosticSession = CmdDiagnosticoRegressao.BeginModuleDiagnostic(commandData, "DimensionarCircuitos");
            try
            {
                if (!EvviLin.Licensing.LicenseManager.EnsureLicenseOrTrial()) return Result.Cancelled;
                BelravelDimensionamentoLoadingWindow loading = null;
                try
                {
                    UIApplication uiApp = commandData?.Application;
                    Document doc = uiApp?.ActiveUIDocument?.Document;
                    if (doc == null)
                    {
                        BelravelDimensionamentoAvisoWindow.Exibir(uiApp, "Dimensionamento de Circuitos", "Nenhum projeto ativo foi encontrado.", "Abra um projeto do Revit antes de iniciar o dimensionamento.");
                        return Result.Cancelled;
                    }

                    loading = BelravelDimensionamentoLoadingWindow.Abrir(uiApp?.MainWindowHandle ?? IntPtr.Zero, "Preparando o dimensionamento elétrico");
                    loading?.Atualizar(0, "Lendo circuitos e painéis...", "Coletando os circuitos elétricos existentes no projeto.");

                    // Reserves are removed first, so they are never counted among the circuits
                    // missing base equipment.
                    var todosCircuitos = ObterCircuitosEletricos(doc)
                        .Where(c => !EhCircuitoReservaBelravelNativa(c))
                        .ToList();
                    // This count goes to the window, because those circuits are left out of the
                    // sizing list.
                    int totalCircuitosSemEquipamentoBase = todosCircuitos.Count(c => !TemEquipamentoBaseValido(c));
                    var circuitos = todosCircuitos
                        .Where(TemEquipamentoBaseValido)
                        .ToList();

                    // The loading window is closed before the message is shown, so it does not
                    // stay open behind the message.
                    if (circuitos.Count == 0)
                    {
                        loading?.FecharSeguro();
                        loading = null;
                        BelravelDimensionamentoAvisoWindow.Exibir(uiApp, "Dimensionamento de Circuitos", "Nenhum circuito elétrico foi encontrado no projeto.", "Crie ou organize os circuitos antes de iniciar o dimensionamento.");
                        return Result.Cancelled;
                    }

                    loading?.Atualizar(10, "Circuitos identificados", "Organizando os dados de fiação já gravados no projeto.");
                    var fiacaoResumo = BelravelFiacaoDataService.LerResumoPorCircuito(doc);

                    loading?.Atualizar(20, "Montando grafo elétrico...", "Analisando conexões, painéis, eletrodutos e percursos. Esta etapa pode demorar.");
                    GraphBuildResult graphResult = null;
                    try
                    {
                        // If the shared graph cannot be built, the error is swallowed and a null
                        // graph is passed on to item creation.
                        graphResult = new CmdFiacao().BelravelBuildSharedGraph(doc);
                    }
                    catch
                    {
                        graphResult = null;
                    }

                    loading?.Atualizar(50, "Grafo elétrico concluído", "Lendo cabos, métodos de instalação e seções disponíveis.");
                    var tiposCabo = BelravelTipoCaboProjetoService.LerTiposDisponiveis(doc);
                    var secoesDisponiveis = BelravelSecaoCaboProjetoService.LerTamanhosDisponiveis(doc);
                    loading?.Atualizar(58, "Critérios técnicos carregados", "Calculando os circuitos do dimensionamento.");

                    var itens = new ObservableCollection<CircuitoDimensionamentoItem>();
                    // The count is at least 1 so it can never be a zero divisor. The loop maps
                    // progress onto 58–76: with 4 circuits, the first pass gives 58 +
                    // Math.Round(4.5) = 62 (rounding to even), and the last gives 76.
                    int totalCircuitosParaCalcular = Math.Max(1, circuitos.Count);
                    for (int i = 0; i < circuitos.Count; i++)
                    {
                        var item = CircuitoDimensionamentoService.CriarItem(doc, circuitos[i], fiacaoResumo, graphResult);
                        itens.Add(item);
                        int progressoCalculo = 58 + (int)Math.Round(18d * (i + 1) / totalCircuitosParaCalcular);
                        loading?.Atualizar(progressoCalculo, "Calculando circuitos...", $"Circuito {(i + 1).ToString(CultureInfo.InvariantCulture)} de {circuitos.Count.ToString(CultureInfo.InvariantCulture)} processado(s).");
                    }

                    // One project-wide slack percentage is read once and copied onto every
                    // non-null item before demand is applied.
                    double sobraFiacaoPercentualProjeto = BelravelSobraFiacaoDimensionamentoService.Ler(doc);
                    foreach (var item in itens)
                    {
                        if (item != null)
                            item.SobraFiacaoPercentual = sobraFiacaoPercentualProjeto;
                    }

                    int totalCircuitosDemanda = Math.Max(1, itens.Count);
                    for (int i = 0; i < itens.Count; i++)
                    {
                        var item = itens[i];
                        // Each item receives the full filtered circuit list, not only its own
                        // circuit.
                        BelravelDemandaAlimentadorService.Aplicar(doc, item, circuitos);
                        int progressoDemanda = 76 + (int)Math.Round(8d * (i + 1) / totalCircuitosDemanda);
                        loading?.Atualizar(progressoDemanda, "Aplicando demanda...", $"Demanda processada em {(i + 1).ToString(CultureInfo.InvariantCulture)} de {itens.Count.ToString(CultureInfo.InvariantCulture)} circuito(s).");
                    }

                    int totalCircuitosCriterios = Math.Max(1, itens.Count);
                    for (int i = 0; i < itens.Count; i++)
                    {
                        var item = itens[i];
                        // Cable type and FCA are set on the item before the adopted section is
                        // adjusted and parallelism is updated.
                        BelravelTipoCaboProjetoService.AplicarTipoGravadoOuSugerido(doc, item, tiposCabo);
                        BelravelFcaCircuitoLeituraService.Aplicar(doc, item);
                        item.AjustarSecaoAdotadaParaFinal();
                        item.AtualizarParalelismoAutomatico();
                        int progressoCriterios = 84 + (int)Math.Round(8d * (i + 1) / totalCircuitosCriterios);
                        loading?.Atualizar(progressoCriterios, "Aplicando critérios elétricos...", $"Cabos, FCA e seções processados em {(i + 1).ToString(CultureInfo.InvariantCulture)} de {itens.Count.ToString(CultureInfo.InvariantCulture)} circuito(s).");
                    }

                    // Takes the distinct positive suggested and adopted sections from all items.
                    // Any section not already present within 0.0001 mm² is added, so the window
                    // can show every value in use. A new entry is named in the current culture,
                    // e.g. 2.5 becomes "2,5 mm²" under a comma-decimal culture.
                    foreach (double secao in itens
                        .SelectMany(x => new[] { x.SecaoSugeridaMm2, x.SecaoAdotadaMm2 })
                        .Where(x => x > 0.0001)
                        .Distinct()
                        .OrderBy(x => x))
                    {
                        if (!secoesDisponiveis.Any(x => Math.Abs(x.SecaoMm2 - secao) < 0.0001))
                            secoesDisponiveis.Add(new BelravelSecaoCaboProjetoItem { SecaoMm2 = secao, Nome = secao.ToString("0.##", CultureInfo.CurrentCulture) + " mm²" });
                    }

                    // Added sections were appended at the end, so the list is sorted again by
                    // area.
                    secoesDisponiveis = secoesDisponiveis.OrderBy(x => x.SecaoMm2).ToList();
                    loading?.Atualizar(94, "Finalizando a análise...", "Calculando proteções, curto-circuito e preparando a interface do dimensionamento.");

                    var janela = new DimensionamentoCircuitosWindow(doc, itens, tiposCabo, secoesDisponiveis, totalCircuitosSemEquipamentoBase);
                    try
                    {
                        // Makes Revit's main window the owner of the dialog. Any failure here is
                        // ignored and the window opens without an owner.
                        IntPtr owner = uiApp.MainWindowHandle;
                        if (owner != IntPtr.Zero)
                            new WindowInteropHelper(janela).Owner = owner;
                    }
                    catch { }

                    loading?.Atualizar(100, "Dimensionamento preparado", "Abrindo a revisão técnica dos circuitos.");
                    // The loading window is closed before ShowDialog, which blocks until the
                    // review window is closed.
                    loading.FecharSeguro();
                    loading = null;
                    janela.ShowDialog();
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // On any error the loading window is closed, the message is returned to Revit
                    // and also shown to the user.
                    if (loading != null) loading.FecharSeguro();
                    message = ex.Message;
                    BelravelDimensionamentoAvisoWindow.Exibir(commandData?.Application, "Dimensionamento de Circuitos", "Não foi possível abrir o módulo de dimensionamento.", ex.Message);
                    return Result.Failed;
                }
            }
            finally
            {
                CmdDiagnosticoRegressao.EndModuleDiagnostic(diagnosticSession);
            }
        }

        /// <summary>
        /// Gets all circuits ordered by the leading number of the circuit number, then by name.
        /// Circuits with no usable number sort last.
        /// </summary>
        private static List<ElectricalSystem> ObterCircuitosEletricos(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ElectricalSystem))
                .Cast<ElectricalSystem>()
                .Where(c => c != null)
                .OrderBy(ObterNumeroCircuitoOrdenacao)
                .ThenBy(c => ObterTextoSeguro(() => c.Name))
                .ToList();
        }

        /// <summary>
        /// A circuit counts as reserve if its type is Reserved or its notes contain the marker,
        /// ignoring case. Each check has its own guard, so a failure in the first still allows the
        /// notes check.
        /// </summary>
        private static bool EhCircuitoReservaBelravelNativa(ElectricalSystem circuito)
        {
            try
            {
                if (circuito == null) return false;
                try
                {
                    if (circuito.CircuitType == CircuitType.Reserved)
                        return true;
                }
                catch { }

                // Fallback: reservas antigas identificadas pela nota do circuito.
                try
                {
                    Parameter p = circuito.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NOTES);
                    if (p != null)
                    {
                        // A non-string notes parameter is read through its display value.
                        string texto = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                        if (!string.IsNullOrWhiteSpace(texto) &&
                            texto.IndexOf(BELRAVEL_RESERVA_NATIVA_NOTA, StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                }
                catch { }
            }
            catch { }
            return false;
        }

        private static bool TemEquipamentoBaseValido(ElectricalSystem circuito)
        {
            try
            {
                FamilyInstance baseEq = circuito?.BaseEquipment;
                // Requires a base equipment whose id is neither null nor InvalidElementId; any
                // exception counts as invalid.
                return baseEq != null && baseEq.Id != null && baseEq.Id != ElementId.InvalidElementId;
            }
            catch
            {
                return false;
            }
        }

        private static int ObterNumeroCircuitoOrdenacao(ElectricalSystem circuito)
        {
            // Uses the first token after splitting on comma, semicolon, dash, slash and space. For
            // example, "12,14" gives 12, "A1" fails parsing and gives int.MaxValue, and an empty
            // number also gives int.MaxValue.
            string texto = ObterTextoSeguro(() => circuito.CircuitNumber);
            if (string.IsNullOrWhiteSpace(texto))
                return int.MaxValue;
            string primeiro = texto.Split(new[] { ',', ';', '-', '/', ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            return int.TryParse(primeiro, out int n) ? n : int.MaxValue;
        }

        private static string ObterTextoSeguro(Func<string> getter)
        {
            // A null getter, a null result or an exception all give an empty string, so sorting
            // and comparisons never see null.
            try { return getter?.Invoke() ?? string.Empty; }
            catch { return string.Empty; }
        }
    }
}
