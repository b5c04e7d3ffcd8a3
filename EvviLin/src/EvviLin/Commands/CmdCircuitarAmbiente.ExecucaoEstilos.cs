/*
 * Runs a Revit external command that circuits the electrical devices found inside chosen MEP
 * spaces, and holds the WPF styling helpers its windows use. Execute checks the license and runs a
 * chain of steps, any of which can end the command as Cancelled: space selection under a loading
 * window, QDC/panel confirmation, pick and validation, device collection, parameter preparation
 * and a load review window. It then opens the circuiting window with a callback. When the window
 * invokes the callback, it applies the circuiting, writes and syncs reserve circuits, builds the
 * report and then opens either a native-link assistant or a message. The static helpers build
 * brushes, header and card borders, pick an owner window, and style DataGrids, buttons, text and
 * combo boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using EvviLin.Licensing;
using Media = System.Windows.Media;
using Controls = System.Windows.Controls;
using TextBoxAlias = System.Windows.Controls.TextBox;
using TextBlockAlias = System.Windows.Controls.TextBlock;
using Bold = System.Windows.FontWeights;
using Grid = System.Windows.Controls.Grid;
using Shapes = System.Windows.Shapes.Shape;
using BelravelSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using BelravelSelectedCellsChangedEventArgs = System.Windows.Controls.SelectedCellsChangedEventArgs;
using Keyboard = System.Windows.Input.Keyboard;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using MouseButtonState = System.Windows.Input.MouseButtonState;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // The diagnostic handle is opened before anything else, and the outermost finally
            // closes it. Every return path reaches that finally, including the license refusal and
            // the exception handlers.
            var diag = CmdDiagnosticoRegressao.BeginModuleDiagnostic(commandData, "CircuitarAmbiente");
            try
            {
                // The license is checked before the active document is read. Without a valid
                // license or trial, the command ends as Cancelled and nothing in the model is
                // touched.
                if (!LicenseManager.EnsureLicenseOrTrial())
                    return Result.Cancelled;

                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                // There may be no active UI document, for example with no project open. In that
                // case doc stays null, and the check below cancels instead of throwing.
                Document doc = uidoc != null ? uidoc.Document : null;

                try
                {
                    if (uidoc == null || doc == null)
                        return Result.Cancelled;

                    // The command-start diagnostic id is recorded only once both the UI document
                    // and the document are known to exist.
                    BelravelDiagIdComandoIniciar(doc);
                    BelravelCircuitarLoadingWindow loading = null;
                    try
                    {
                        // The loading window is parented to Revit's main window handle, or to
                        // IntPtr.Zero when the application data is missing. Abrir may return null,
                        // which is why every later use goes through the null-conditional operator.
                        loading = BelravelCircuitarLoadingWindow.Abrir(
                            commandData != null && commandData.Application != null ? commandData.Application.MainWindowHandle : IntPtr.Zero);
                        loading?.Atualizar(0, "Iniciando o Circuitar Ambiente...", "Preparando os espaços MEP disponíveis no projeto.");

                        // The space cache is built before selection starts, and progress is
                        // reported as 20 once it is ready.
                        PrepararCacheSpacesCircuitar(doc);
                        loading?.Atualizar(20, "Cache de ambientes preparado", "Coletando os espaços MEP que poderão ser selecionados.");

                        List<Space> spaces = SelecionarAmbientes(uidoc, doc, loading);
                        // The window reference is cleared after it has been handed to
                        // SelecionarAmbientes. From this point the finally below no longer closes
                        // the loading window.
                        loading = null;

                        // Both a null list and an empty one mean no spaces were chosen, and the
                        // command stops here without asking for a panel.
                        if (spaces == null || spaces.Count == 0)
                            return Result.Cancelled;

                        Element qdcSelecionado = null;

                        string nomeQdc = string.Empty;

                    // The user must confirm before the panel pick starts. Choosing Cancelar ends
                    // the command with no change to the model.
                    if (!MostrarConfirmacaoTecnologica(
                            "BELRAVEL Electric Tools - Circuitar Ambiente",
                            "Selecionar QDC/Painel",
                            "O QDC/Painel precisa estar inserido no modelo, com Sistema de Distribuição e Alimentação configurados.\n\nSem essas informações, o Circuitar Ambiente não será aberto.",
                            "Selecionar",
                            "Cancelar"))
                    {
                        return Result.Cancelled;
                    }

                    // If the pick is aborted with Revit's OperationCanceledException, the catch
                    // further down turns it into Cancelled rather than Failed.
                    qdcSelecionado = SelecionarQdc(uidoc, doc);

                    string msgQdc = string.Empty;
                    // The detail text returned in msgQdc is not shown. The user always sees the
                    // same fixed explanation about the distribution system and supply settings.
                    if (!QdcSelecionadoValidoParaCriarCircuitos(doc, qdcSelecionado, out msgQdc))
                    {
                        MostrarMensagemTecnologica(
                            "BELRAVEL Electric Tools - Circuitar Ambiente",
                            "QDC/Painel inválido",
                            "O Circuitar Ambiente não será aberto.\n\nVerifique se o QDC/Painel possui Sistema de Distribuição e Alimentação configurados.");
                        return Result.Cancelled;
                    }

                    // The panel name is resolved once and reused for two things: as a label on
                    // each collected device item and as the title shown by the circuiting window.
                    nomeQdc = ObterNomeElemento(qdcSelecionado);

                    // Devices are gathered only from the selected spaces, so the count compared
                    // below depends on which spaces the user picked.
                    List<CircuitarDispositivoItem> itens = ColetarDispositivosDosAmbientes(
                        doc,
                        spaces,
                        nomeQdc);

                    // With zero devices there is nothing to review or circuit, so the user is told
                    // to check that the points lie inside a Space.
                    if (itens.Count == 0)
                    {
                        MostrarMensagemTecnologica(
                            "BELRAVEL Electric Tools - Circuitar Ambiente",
                            "Nenhum dispositivo encontrado",
                            "Nenhum dispositivo elétrico foi encontrado dentro do(s) ambiente(s) selecionado(s).\n\nVerifique se os pontos estão dentro do Space e tente novamente.");

                        return Result.Cancelled;
                    }

                    string msgCargas;
                    // Load review needs the BELRAVEL parameters to exist first. If they cannot be
                    // created, nothing in the circuiting has been touched yet, which is what the
                    // message tells the user.
                    if (!GarantirParametrosCargaBelravel(doc, out msgCargas))
                    {
                        MostrarMensagemTecnologica(
                            "BELRAVEL Electric Tools - Revisar cargas",
                            "Não foi possível preparar os parâmetros BELRAVEL",
                            msgCargas + "\n\nA circuitação não foi alterada.");
                        return Result.Cancelled;
                    }

                    // The review window gets the same item list that is later passed to the
                    // circuiting window. Confirmado is read as soon as the display helper returns,
                    // and without confirmation the circuiting window is never created.
                    var janelaRevisarCargas = new RevisarCargasWindow(itens, uidoc, doc);
                    MostrarJanelaModelessMantendoContextoRevit(janelaRevisarCargas);
                    if (!janelaRevisarCargas.Confirmado)
                        return Result.Cancelled;

                    // The load classification names are read from the document and become the
                    // options offered by the circuiting window.
                    List<string> classificacoes = ColetarNomesClassificacaoCarga(doc);

                    // The callback captures uidoc, doc, the chosen panel, the spaces and the
                    // original item list. The window calls it with its edited items, the two
                    // native-circuit flags and the planned reserves. It returns false only when
                    // the circuiting is blocked, and true otherwise.
                    Func<
                        List<CircuitarDispositivoItem>,
                        bool,
                        bool,
                        List<BelravelReservaCircuito>,
                        bool> aplicarCircuitacao =
                        (itensJanela, criarCircuitoNativoIluminacao, criarCircuitoNativoTomadasTeste, reservasPlanejadas) =>
                        {
                            // The totals passed are the counts of spaces and collected items,
                            // while itensJanela carries the window's current list. Because of
                            // this, the two counts can differ from the number of items actually
                            // applied.
                            ResultadoAplicacaoCircuitacao resultadoAplicacao = AplicarCircuitacaoNaJanela(
                                uidoc,
                                doc,
                                qdcSelecionado,
                                spaces.Count,
                                itens.Count,
                                itensJanela,
                                criarCircuitoNativoIluminacao,
                                criarCircuitoNativoTomadasTeste);

                            // A blocked result shows its report, or a default text when the report
                            // is null. It returns false before any reserve is written, so the
                            // panel's reserves stay as they were.
                            if (resultadoAplicacao != null && resultadoAplicacao.Bloqueado)
                            {
                                MostrarMensagemTecnologica(
                                    "BELRAVEL Electric Tools - Circuitar Ambiente",
                                    "Circuitação bloqueada",
                                    resultadoAplicacao.Relatorio ?? "Foi encontrada uma incompatibilidade elétrica.");
                                return false;
                            }

                            // The number of reserves requested is taken from the list produced by
                            // ClonarReservasPainel. The report's comparisons below use that
                            // number.
                            List<BelravelReservaCircuito> reservas = ClonarReservasPainel(reservasPlanejadas);
                            int reservasSolicitadas = reservas.Count;
                            bool reservasGravadas = false;
                            bool reservasNativasCriadas = false;
                            int reservasNativasCriadasCount = 0;
                            string erroReservas = string.Empty;

                            string detErroReservas;
                            // Reserves are first recorded on the panel. Native reserve circuits
                            // are created only after that write succeeds, and a failed write skips
                            // the sync entirely.
                            reservasGravadas = GravarReservasPainel(doc, qdcSelecionado, reservas, out detErroReservas);

                            if (reservasGravadas)
                            {
                                string detSyncReservas;
                                reservasNativasCriadas = SincronizarReservasNativasPainel(
                                    doc,
                                    qdcSelecionado,
                                    reservas,
                                    out detSyncReservas,
                                    out reservasNativasCriadasCount);

                                // A sync error text is kept only when the sync reports failure and
                                // also returns a non-blank detail. A failure without detail leaves
                                // erroReservas empty.
                                if (!reservasNativasCriadas && !string.IsNullOrWhiteSpace(detSyncReservas))
                                    erroReservas = detSyncReservas;
                            }
                            else
                            {
                                // On a write failure, the message combines the fixed text with the
                                // detail, using an empty string when the detail is null.
                                erroReservas = "Não foi possível gravar os circuitos reserva no QDC/Painel." + "\n" + (detErroReservas ?? string.Empty);
                            }

                            // A null result is replaced by an empty one, so the reserve summary
                            // can still be appended and the window still receives a report.
                            if (resultadoAplicacao == null)
                                resultadoAplicacao = new ResultadoAplicacaoCircuitacao();

                            var sbReservas = new StringBuilder();
                            sbReservas.AppendLine();
                            // Full success requires the write, the sync and an exact count match.
                            // For example, with 3 requested, a successful write, a sync returning
                            // true and 2 circuits created, the third branch prints 2 de 3. With 0
                            // requested, the first branch prints 0 whatever the write and sync
                            // returned.
                            if (reservasSolicitadas == 0)
                            {
                                sbReservas.AppendLine("Circuitos reserva criados: 0");
                            }
                            else if (reservasGravadas && reservasNativasCriadas && reservasNativasCriadasCount == reservasSolicitadas)
                            {
                                sbReservas.AppendLine("Circuitos reserva criados: " + reservasSolicitadas.ToString(CultureInfo.InvariantCulture));
                                sbReservas.AppendLine("Reservas registradas no QDC e representadas na tabela do painel e no Diagrama Unifilar.");
                            }
                            else
                            {
                                sbReservas.AppendLine("Circuitos reserva configurados no BELRAVEL: " + reservasSolicitadas.ToString(CultureInfo.InvariantCulture));
                                sbReservas.AppendLine("Circuitos reserva criados na tabela do QDC: " +
                                    reservasNativasCriadasCount.ToString(CultureInfo.InvariantCulture) + " de " +
                                    reservasSolicitadas.ToString(CultureInfo.InvariantCulture));
                                if (!string.IsNullOrWhiteSpace(erroReservas))
                                {
                                    sbReservas.AppendLine();
                                    sbReservas.AppendLine("Atenção nas reservas:");
                                    sbReservas.AppendLine(erroReservas.Trim());
                                }
                            }

                            // The existing report, or Circuitação aplicada. when it is null, is
                            // trimmed at the end and joined by a newline to the trimmed reserve
                            // summary.
                            resultadoAplicacao.Relatorio =
                                (resultadoAplicacao.Relatorio ?? "Circuitação aplicada.").TrimEnd()
                                + "\n" +
                                sbReservas.ToString().TrimEnd();

                            // The groups returned for the native-link assistant decide which path
                            // follows: an assistant window or a plain message.
                            var grupos = resultadoAplicacao != null ? resultadoAplicacao.GruposAssistenteNativo : null;

                            if (grupos != null && grupos.Count > 0)
                            {
                                try
                                {
                                    // Only the first group is preselected in Revit. A group
                                    // flagged as multi-key uses the switch selection routine, and
                                    // any other group uses the group selection routine.
                                    if (grupos[0] != null && grupos[0].Multitecla)
                                        SelecionarInterruptorAssistenteVinculoNativo(uidoc, doc, grupos[0]);
                                    else
                                        SelecionarGrupoAssistenteVinculoNativo(uidoc, doc, grupos[0]);
                                }
                                catch
                                {
                                    // Não bloqueia a abertura do modeless caso o Revit recuse a seleção.
                                }

                                // The assistant receives every group and the final report. Show
                                // opens it without waiting, so the callback returns true while the
                                // assistant stays open.
                                var janelaAssistente = new AssistenteVinculoNativoWindow(
                                    commandData.Application,
                                    uidoc,
                                    doc,
                                    grupos,
                                    resultadoAplicacao != null ? resultadoAplicacao.Relatorio : string.Empty);

                                janelaAssistente.Show();
                            }
                            else
                            {
                                // Without any group, the combined report is shown in a message box
                                // as the final summary.
                                MostrarMensagemTecnologica(
                                    "BELRAVEL Electric Tools - Circuitar Ambiente",
                                    "Circuitação aplicada",
                                    resultadoAplicacao != null ? resultadoAplicacao.Relatorio : "Circuitação aplicada.");
                            }

                            return true;
                        };

                        // The window holds the callback and decides when to invoke it. The command
                        // returns Succeeded as soon as the display helper returns, whether or not
                        // the callback ever ran.
                        var janelaCircuitar = new CircuitarAmbienteWindow(
                            itens,
                            nomeQdc,
                            classificacoes,
                            uidoc,
                            doc,
                            qdcSelecionado,
                            aplicarCircuitacao);

                        MostrarJanelaModelessMantendoContextoRevit(janelaCircuitar);

                        return Result.Succeeded;
                    }
                    finally
                    {
                        // The loading window is closed here only if it is still referenced. That
                        // is the case when an exception or return happens before
                        // SelecionarAmbientes receives it.
                        if (loading != null)
                            loading.FecharSeguro();
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // A Revit cancellation anywhere in the inner block, such as an aborted pick,
                    // is reported as Cancelled without showing an error.
                    return Result.Cancelled;
                }
                catch (Exception ex)
                {
                    // The exception text goes both to Revit's message out parameter and to the
                    // BELRAVEL error box, and the command returns Failed.
                    message = ex.Message;
                    MostrarMensagemTecnologica(
                        "Erro - BELRAVEL Circuitar Ambiente",
                        "Erro ao circuitar ambiente",
                        ex.Message);
                    return Result.Failed;
                }
            }
            finally
            {
                // This runs on every exit path, so each BeginModuleDiagnostic call is paired with
                // exactly one end call.
                CmdDiagnosticoRegressao.EndModuleDiagnostic(diag);
            }
        }



        /// <summary>
        /// Creates a new opaque brush on each call from the three RGB bytes, for example (31, 41,
        /// 55) for the dark card background used throughout these helpers.
        /// </summary>
        private static Media.SolidColorBrush BelravelBrush(byte r, byte g, byte b)
        {
            return new Media.SolidColorBrush(Media.Color.FromRgb(r, g, b));
        }

        /// <summary>
        /// The header gradient runs horizontally, from StartPoint (0,0) to EndPoint (1,0), going
        /// from blue at offset 0 to green at offset 1. A null title falls back to the product name.
        /// A null or blank subtitle adds no second line.
        /// </summary>
        private static Controls.Border BelravelTechHeader(string titulo, string subtitulo)
        {
            var header = new Media.LinearGradientBrush();
            header.StartPoint = new System.Windows.Point(0, 0);
            header.EndPoint = new System.Windows.Point(1, 0);
            header.GradientStops.Add(new Media.GradientStop(Media.Color.FromRgb(0, 114, 255), 0));
            header.GradientStops.Add(new Media.GradientStop(Media.Color.FromRgb(0, 196, 154), 1));

            var stack = new Controls.StackPanel { Orientation = Controls.Orientation.Vertical };
            stack.Children.Add(new TextBlockAlias
            {
                Text = titulo ?? "BELRAVEL Electric Tools",
                Foreground = Media.Brushes.White,
                FontSize = 22,
                FontWeight = Bold.Bold,
                Margin = new System.Windows.Thickness(0, 0, 0, 4)
            });

            if (!string.IsNullOrWhiteSpace(subtitulo))
            {
                stack.Children.Add(new TextBlockAlias
                {
                    Text = subtitulo,
                    Foreground = BelravelBrush(224, 242, 254),
                    FontSize = 12,
                    TextWrapping = System.Windows.TextWrapping.Wrap
                });
            }

            return new Controls.Border
            {
                Background = header,
                CornerRadius = new System.Windows.CornerRadius(16),
                Padding = new System.Windows.Thickness(18, 14, 18, 14),
                Margin = new System.Windows.Thickness(14, 14, 14, 10),
                Child = stack
            };
        }

        /// <summary>
        /// Wraps any element in the dark rounded card with a blue outline. The caller supplies only
        /// the outer margin, while the padding is fixed at 12.
        /// </summary>
        private static Controls.Border BelravelTechCard(System.Windows.UIElement child, System.Windows.Thickness margin)
        {
            return new Controls.Border
            {
                Background = BelravelBrush(31, 41, 55),
                BorderBrush = BelravelBrush(14, 165, 233),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(14),
                Padding = new System.Windows.Thickness(12),
                Margin = margin,
                Child = child
            };
        }

        /// <summary>
        /// Picks the owner window from the visible WPF windows of the current application, skipping
        /// the window itself. The first active one wins immediately. If none is active, the first
        /// visible one in enumeration order is used. For example, with windows A (visible,
        /// inactive) and B (visible, active), B becomes the owner. With no candidate, the window is
        /// centred on the screen instead of on an owner.
        /// </summary>
        private static void BelravelConfigurarJanelaFilha(System.Windows.Window janela)
        {
            try
            {
                if (janela == null)
                    return;

                janela.ShowInTaskbar = false;

                System.Windows.Window owner = null;
                try
                {
                    if (System.Windows.Application.Current != null)
                    {
                        foreach (System.Windows.Window w in System.Linq.Enumerable.OfType<System.Windows.Window>(System.Windows.Application.Current.Windows))
                        {
                            try
                            {
                                // Each window is checked inside its own try, so an error reading
                                // one window's state skips only that window and the search goes
                                // on.
                                if (w == null || w == janela)
                                    continue;

                                if (!w.IsVisible)
                                    continue;

                                if (w.IsActive)
                                {
                                    owner = w;
                                    break;
                                }

                                if (owner == null)
                                    owner = w;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }

                if (owner != null && owner != janela)
                {
                    janela.Owner = owner;
                    janela.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                }
                else
                {
                    janela.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                }

                // Intencionalmente não usa Topmost, para não roubar o foco do Revit.
                janela.Topmost = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Styles a DataGrid so selected rows keep a strong blue highlight with white text. The
        /// system highlight keys are overridden for both the focused and the inactive selection, so
        /// the highlight does not fade when focus leaves the grid. Any error leaves the grid partly
        /// styled and is swallowed.
        /// </summary>
        private static void BelravelAplicarSelecaoDataGridVisivel(Controls.DataGrid grid)
        {
            try
            {
                if (grid == null)
                    return;

                Media.Brush rowBackground = BelravelBrush(31, 41, 55);
                Media.Brush rowHoverBackground = BelravelBrush(30, 64, 105);
                Media.Brush selectedBackground = BelravelBrush(14, 165, 233);
                Media.Brush selectedBorder = BelravelBrush(56, 189, 248);

                grid.Resources[System.Windows.SystemColors.HighlightBrushKey] = selectedBackground;
                grid.Resources[System.Windows.SystemColors.HighlightTextBrushKey] = Media.Brushes.White;
                grid.Resources[System.Windows.SystemColors.InactiveSelectionHighlightBrushKey] = selectedBackground;
                grid.Resources[System.Windows.SystemColors.InactiveSelectionHighlightTextBrushKey] = Media.Brushes.White;
                grid.Resources[System.Windows.SystemColors.ControlBrushKey] = selectedBackground;
                grid.Resources[System.Windows.SystemColors.ControlTextBrushKey] = Media.Brushes.White;

                // Full-row extended selection makes a click select the whole row. Ctrl and Shift
                // add to the selection, which the row-level IsSelected trigger below then
                // highlights.
                grid.SelectionUnit = Controls.DataGridSelectionUnit.FullRow;
                grid.SelectionMode = Controls.DataGridSelectionMode.Extended;

                var rowStyle = new System.Windows.Style(typeof(Controls.DataGridRow));
                rowStyle.Setters.Add(new System.Windows.Setter(
                    Controls.Control.BackgroundProperty,
                    rowBackground));
                rowStyle.Setters.Add(new System.Windows.Setter(
                    Controls.Control.ForegroundProperty,
                    Media.Brushes.White));
                rowStyle.Setters.Add(new System.Windows.Setter(
                    Controls.Control.BorderBrushProperty,
                    BelravelBrush(55, 65, 81)));
                rowStyle.Setters.Add(new System.Windows.Setter(
                    Controls.Control.BorderThicknessProperty,
                    new System.Windows.Thickness(0, 0, 0, 1)));

                var rowHoverTrigger = new System.Windows.Trigger
                {
                    Property = Controls.DataGridRow.IsMouseOverProperty,
                    Value = true
                };
                rowHoverTrigger.Setters.Add(new System.Windows.Setter(
                    Controls.Control.BackgroundProperty,
                    rowHoverBackground));
                rowHoverTrigger.Setters.Add(new System.Windows.Setter(
                    Controls.Control.ForegroundProperty,
                    Media.Brushes.White));
                // The hover trigger is added before the selected trigger. Because WPF gives later
                // triggers precedence, a selected row under the mouse keeps the selected colours
                // and the thicker border.
                rowStyle.Triggers.Add(rowHoverTrigger);

                var rowSelectedTrigger = new System.Windows.Trigger
                {
                    Property = Controls.DataGridRow.IsSelectedProperty,
                    Value = true
                };
                rowSelectedTrigger.Setters.Add(new System.Windows.Setter(
                    Controls.Control.BackgroundProperty,
                    selectedBackground));
                rowSelectedTrigger.Setters.Add(new System.Windows.Setter(
                    Controls.Control.ForegroundProperty,
                    Media.Brushes.White));
                rowSelectedTrigger.Setters.Add(new System.Windows.Setter(
                    Controls.Control.BorderBrushProperty,
                    selectedBorder));
                rowSelectedTrigger.Setters.Add(new System.Windows.Setter(
                    Controls.Control.BorderThicknessProperty,
                    new System.Windows.Thickness(0, 0, 0, 2)));
                rowStyle.Triggers.Add(rowSelectedTrigger);

                grid.RowStyle = rowStyle;

                var cellStyle = new System.Windows.Style(typeof(Controls.DataGridCell));
                cellStyle.Setters.Add(new System.Windows.Setter(
                    Controls.Control.BackgroundProperty,
                    Media.Brushes.Transparent));
                cellStyle.Setters.Add(new System.Windows.Setter(
                    Controls.Control.ForegroundProperty,
                    Media.Brushes.White));
                cellStyle.Setters.Add(new System.Windows.Setter(
                    Controls.Control.BorderBrushProperty,
                    BelravelBrush(55, 65, 81)));
                cellStyle.Setters.Add(new System.Windows.Setter(
                    Controls.Control.BorderThicknessProperty,
                    new System.Windows.Thickness(0, 0, 1, 0)));
                cellStyle.Setters.Add(new System.Windows.Setter(
                    Controls.Control.PaddingProperty,
                    new System.Windows.Thickness(4, 1, 4, 1)));

                var cellSelectedTrigger = new System.Windows.Trigger
                {
                    Property = Controls.DataGridCell.IsSelectedProperty,
                    Value = true
                };
                cellSelectedTrigger.Setters.Add(new System.Windows.Setter(
                    Controls.Control.BackgroundProperty,
                    selectedBackground));
                cellSelectedTrigger.Setters.Add(new System.Windows.Setter(
                    Controls.Control.ForegroundProperty,
                    Media.Brushes.White));
                cellSelectedTrigger.Setters.Add(new System.Windows.Setter(
                    Controls.Control.BorderBrushProperty,
                    selectedBorder));
                cellStyle.Triggers.Add(cellSelectedTrigger);

                // A cell that holds keyboard focus, for example while it is being edited, also
                // gets the selection blue. This keeps its white text readable on the dark rows.
                var cellFocusTrigger = new System.Windows.Trigger
                {
                    Property = Controls.DataGridCell.IsKeyboardFocusWithinProperty,
                    Value = true
                };
                cellFocusTrigger.Setters.Add(new System.Windows.Setter(
                    Controls.Control.BackgroundProperty,
                    selectedBackground));
                cellFocusTrigger.Setters.Add(new System.Windows.Setter(
                    Controls.Control.ForegroundProperty,
                    Media.Brushes.White));
                cellStyle.Triggers.Add(cellFocusTrigger);

                grid.CellStyle = cellStyle;
                // The handlers are removed before being added so that styling the same grid more
                // than once still leaves a single handler each. The delegates are created
                // explicitly so the compiler's shared cache of this class holds no WPF type.
                grid.SelectionChanged -= new Controls.SelectionChangedEventHandler(BelravelDataGridSelectionChangedRefresh);
                grid.SelectionChanged += new Controls.SelectionChangedEventHandler(BelravelDataGridSelectionChangedRefresh);
                grid.SelectedCellsChanged -= new Controls.SelectedCellsChangedEventHandler(BelravelDataGridSelectedCellsChangedRefresh);
                grid.SelectedCellsChanged += new Controls.SelectedCellsChangedEventHandler(BelravelDataGridSelectedCellsChangedRefresh);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Re-renders the grid after a selection change. The refresh is queued at Background
        /// priority, so it runs after the current selection handling has finished and does not run
        /// inside the event itself. Senders that are not a DataGrid are ignored.
        /// </summary>
        private static void BelravelDataGridSelectionChangedRefresh(object sender, Controls.SelectionChangedEventArgs e)
        {
            try
            {
                var dg = sender as Controls.DataGrid;
                if (dg != null)
                {
                    dg.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        dg.Items.Refresh();
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does the same deferred Items.Refresh as the selection handler, for changes in the
        /// selected cells. This way both kinds of selection change repaint the rows.
        /// </summary>
        private static void BelravelDataGridSelectedCellsChangedRefresh(object sender, Controls.SelectedCellsChangedEventArgs e)
        {
            try
            {
                var dg = sender as Controls.DataGrid;
                if (dg != null)
                {
                    dg.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        dg.Items.Refresh();
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            catch
            {
            }
        }

        private static void BelravelStyleButton(Controls.Button btn, bool primary)
        {
            try
            {
                if (btn == null)
                    return;

                // Mantém a funcionalidade, mas aplica a identidade BELRAVEL/Revit Electric
                // nos botões criados em código em todas as janelas WPF do módulo.
                string content = btn.Content != null ? btn.Content.ToString().Trim() : string.Empty;
                string contentLower = content.ToLowerInvariant();

                bool ehPrimarioPorConteudo =
                    primary ||
                    contentLower == "ok" ||
                    contentLower.Contains("salvar") ||
                    contentLower.Contains("continuar") ||
                    contentLower.Contains("aplicar") ||
                    contentLower.Contains("criar") ||
                    contentLower.Contains("inserir") ||
                    contentLower.Contains("gerar") ||
                    contentLower.Contains("confirmar") ||
                    contentLower.Contains("prosseguir");

                // White text is set before the branches, so every case, including the neutral one,
                // ends with white foreground.
                btn.Foreground = Media.Brushes.White;

                if (contentLower == "selecionar todos")
                {
                    btn.Background = BelravelBrush(8, 209, 154);
                    btn.BorderBrush = BelravelBrush(74, 222, 128);
                }
                else if (contentLower == "cancelar")
                {
                    btn.Background = BelravelBrush(220, 38, 38);
                    btn.BorderBrush = BelravelBrush(248, 113, 113);
                }
                else if (contentLower == "circuitação rápida" || contentLower == "circuitacao rapida")
                {
                    btn.Background = BelravelBrush(22, 163, 74);
                    btn.BorderBrush = BelravelBrush(74, 222, 128);
                }
                else if (contentLower == "verificar cargas")
                {
                    btn.Background = BelravelBrush(220, 38, 38);
                    btn.BorderBrush = BelravelBrush(248, 113, 113);
                }
                else if (ehPrimarioPorConteudo)
                {
                    btn.Background = BelravelBrush(37, 99, 235);
                    btn.BorderBrush = BelravelBrush(56, 189, 248);
                }
                else
                {
                    btn.Background = BelravelBrush(31, 41, 55);
                    btn.BorderBrush = BelravelBrush(75, 85, 99);
                }

                btn.BorderThickness = new System.Windows.Thickness(1);
                btn.Padding = new System.Windows.Thickness(8, 4, 8, 4);
                // Opacity is reset to 1, so a button previously given the disabled look is
                // restored to full visibility.
                btn.Opacity = 1.0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gives only the disabled appearance, with grey text on the neutral background. It does
        /// not change IsEnabled, so the caller must disable the button separately.
        /// </summary>
        private static void BelravelStyleButtonDisabled(Controls.Button btn)
        {
            try
            {
                if (btn == null)
                    return;

                btn.Foreground = BelravelBrush(156, 163, 175);
                btn.Background = BelravelBrush(31, 41, 55);
                btn.BorderBrush = BelravelBrush(75, 85, 99);
                btn.BorderThickness = new System.Windows.Thickness(1);
                btn.Padding = new System.Windows.Thickness(8, 4, 8, 4);
                btn.Opacity = 1.0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies white text with the given size and weight and turns on wrapping, so long
        /// messages break across lines within the available width.
        /// </summary>
        private static void BelravelStyleTextBlock(Controls.TextBlock tb, double size, bool bold)
        {
            try
            {
                if (tb == null)
                    return;

                tb.Foreground = Media.Brushes.White;
                tb.FontSize = size;
                tb.FontWeight = bold ? Bold.Bold : Bold.Normal;
                tb.TextWrapping = System.Windows.TextWrapping.Wrap;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gives text boxes the slate background and blue border shared with the combo boxes, with
        /// white text for contrast.
        /// </summary>
        private static void BelravelStyleTextBox(TextBoxAlias txt)
        {
            try
            {
                if (txt == null)
                    return;

                txt.Background = BelravelBrush(51, 65, 85);
                txt.Foreground = Media.Brushes.White;
                txt.BorderBrush = BelravelBrush(14, 165, 233);
                txt.BorderThickness = new System.Windows.Thickness(1);
                txt.Padding = new System.Windows.Thickness(6, 2, 6, 2);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the dark look to a combo box. Items that are ComboBoxItem instances are coloured
        /// directly, and all other items rely on the item container style. Non-editable and
        /// editable combos get different templates, and only editable ones also get a Loaded
        /// handler.
        /// </summary>
        private static void BelravelStyleComboBox(Controls.ComboBox combo)
        {
            try
            {
                if (combo == null)
                    return;

                combo.Background = BelravelBrush(51, 65, 85);
                combo.Foreground = Media.Brushes.White;
                combo.BorderBrush = BelravelBrush(14, 165, 233);
                combo.BorderThickness = new System.Windows.Thickness(1);
                combo.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                combo.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                combo.Padding = new System.Windows.Thickness(0);

                foreach (var item in combo.Items)
                {
                    var cbi = item as Controls.ComboBoxItem;
                    if (cbi != null)
                    {
                        cbi.Background = BelravelBrush(51, 65, 85);
                        cbi.Foreground = Media.Brushes.White;
                    }
                }

                combo.ItemContainerStyle = BelravelComboBoxItemStyle();

                if (!combo.IsEditable)
                {
                    BelravelApplyComboBoxTemplate(combo);
                }
                else
                {
                    BelravelApplyEditableComboBoxTemplate(combo);
                    // The handler is removed before being added, so styling the same combo more
                    // than once still leaves a single Loaded handler.
                    combo.Loaded -= new System.Windows.RoutedEventHandler(BelravelComboBoxEditavelLoaded);
                    combo.Loaded += new System.Windows.RoutedEventHandler(BelravelComboBoxEditavelLoaded);
                    // Colours are applied now and again from the Loaded handler, once the combo
                    // has loaded and its template parts exist.
                    BelravelAplicarCoresComboBoxEditavel(combo);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reapplies the editable combo colours when the control loads. A sender that is not a
        /// ComboBox is passed on as null.
        /// </summary>
        private static void BelravelComboBoxEditavelLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                BelravelAplicarCoresComboBoxEditavel(sender as Controls.ComboBox);
            }
            catch
            {
            }
        }
    }
}
