/*
 * Handles the actions of the circuit-sizing window: recalculating, saving the sizing to the Revit
 * document, writing results to the panel tables, and opening the dialogs for protections,
 * short-circuit sources, device catalogs and selectivity or cascade tables. Both write actions run
 * the same ordered chain: general settings, adopted cables, catalog preferences, IDR sync and
 * save, grounding, IDR/DPS reconciliation, DPS, short-circuit source, panel then circuit
 * short-circuit recalculation and saving, and a memorial snapshot. They differ only in an IDR
 * check and in their final write. Dialogs receive the window's own collections, and after a
 * confirmed or saved dialog the window refreshes grids or recalculates. Long runs report progress
 * in a loading window, while a step label feeds the error dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Autodesk.Revit.UI;
using EvviLin.Updates;

namespace EvviLin.Commands
{
    internal sealed partial class DimensionamentoCircuitosWindow : Window
    {
        /// <summary>
        /// Chooses between a light and a full recalculation. The pending flags stay set if the full
        /// path throws, because LimparCalculosPendentes is only reached on success.
        /// </summary>
        private void AtualizarCalculos_Click(object s, RoutedEventArgs e)
        {
            // Kept outside the try so the catch block can close whatever loading window is open
            // when an exception occurs.
            BelravelDimensionamentoLoadingWindow janelaAtualizando = null;

            try
            {
                // Light path: only pending, not complete, changes exist. IDR is recalculated for
                // terminal circuits and the grids get the light refresh, with no loading window.
                if (_calculosPendentes && !_calculosPendentesCompletos)
                {
                    BelravelProtecaoIdrService.Recalcular(_itensCircuitosTerminais);
                    AtualizarGradesLeve();
                    LimparCalculosPendentes();

                    BelravelMensagemWindow.Show(
                        this,
                        "Cálculos atualizados",
                        "Os cálculos foram atualizados nesta sessão.\n\nPara salvar as alterações no projeto, utilize “Salvar dimensionamento” ou “Gravar nas tabelas”.");

                    return;
                }

                // Stays IntPtr.Zero if the interop handle cannot be read. The empty catch lets the
                // loading window open anyway rather than aborting the update.
                IntPtr handleJanela = IntPtr.Zero;

                try
                {
                    handleJanela = new WindowInteropHelper(this).Handle;
                }
                catch
                {
                }

                // The loading window may be null, so every later call on it uses the
                // null-conditional operator.
                janelaAtualizando = BelravelDimensionamentoLoadingWindow.Abrir(
                    handleJanela,
                    "Atualizando os cálculos elétricos");

                // Progress values go 12, 28, 96 and 100. The big jump after AtualizarGrades shows
                // that grid rebuilding is counted as the bulk of the work.
                janelaAtualizando?.Atualizar(
                    12d,
                    "Preparando a atualização...",
                    "Consolidando as alterações feitas na janela.");

                // Raised only around AtualizarGrades and AtualizarResumo, and lowered both here
                // and in the catch, so a failure cannot leave it set.
                _executandoAtualizacaoCompleta = true;

                // IDR is recalculated before the grids are rebuilt, so the grids show the new
                // protection values.
                BelravelProtecaoIdrService.Recalcular(_itensCircuitosTerminais);

                janelaAtualizando?.Atualizar(
                    28d,
                    "Atualizando dimensionamento...",
                    "Revisando os critérios adotados antes dos cálculos de proteção.");

                AtualizarGrades();

                janelaAtualizando?.Atualizar(
                    96d,
                    "Finalizando a atualização...",
                    "Atualizando o resumo e os resultados exibidos.");

                AtualizarResumo();

                _executandoAtualizacaoCompleta = false;
                LimparCalculosPendentes();

                janelaAtualizando?.Atualizar(
                    100d,
                    "Cálculos atualizados",
                    "A atualização técnica foi concluída.");

                // The loading window is closed and the reference cleared before the message box,
                // so the catch block will not try to close it a second time.
                janelaAtualizando?.FecharSeguro();
                janelaAtualizando = null;

                BelravelMensagemWindow.Show(
                    this,
                    "Cálculos atualizados",
                    "Os cálculos foram atualizados nesta sessão.\n\nPara salvar as alterações no projeto, utilize “Salvar dimensionamento” ou “Gravar nas tabelas”.");
            }
            catch (Exception ex)
            {
                // Cleared first, so the flag is reset even if closing the loading window also
                // fails.
                _executandoAtualizacaoCompleta = false;

                // The empty catch makes sure that a failure while closing the loading window
                // cannot stop the error dialog from appearing.
                try
                {
                    janelaAtualizando?.FecharSeguro();
                }
                catch
                {
                }

                TaskDialog.Show(
                    "BELRAVEL Electric Tools - Atualizar cálculos",
                    "Não foi possível atualizar os cálculos.\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// The context menu is given its button as PlacementTarget before IsOpen is set, because
        /// here it is opened from code rather than by a right-click. The button must already have a
        /// ContextMenu.
        /// </summary>
        private void AbrirCadastros()
        {
            cadastros.ContextMenu.PlacementTarget = cadastros;
            cadastros.ContextMenu.IsOpen = true;
        }

        private void AbrirConfiguracoes()
        {
            configuracoes.ContextMenu.PlacementTarget = configuracoes;
            configuracoes.ContextMenu.IsOpen = true;
        }

        private void AbrirExportacoes()
        {
            salvarGravar.ContextMenu.PlacementTarget = salvarGravar;
            salvarGravar.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Saves the sizing to the document as a fixed chain of service calls. etapaAtual names the
        /// step that is running, so the error dialog can say where it stopped. Steps that finished
        /// before a failure have already run, and nothing here undoes them.
        /// </summary>
        private void SalvarDimensionamento_Click(object s, RoutedEventArgs e)
        {
            string etapaAtual = "INICIO - Salvar dimensionamento";

            BelravelDimensionamentoLoadingWindow janelaSalvando = null;

            try
            {
                // Unlike AtualizarCalculos_Click, no owner handle is passed to the loading window.
                janelaSalvando = BelravelDimensionamentoLoadingWindow.Abrir(
                    IntPtr.Zero,
                    "Salvando o dimensionamento elétrico");

                janelaSalvando?.Atualizar(
                    5d,
                    "Preparando o salvamento...",
                    "Organizando as configurações e os resultados calculados.");

                etapaAtual = "Gravar configurações gerais do dimensionamento";

                janelaSalvando?.Atualizar(
                    10d,
                    "Gravando configurações gerais...",
                    "Salvando critérios e opções do dimensionamento.");

                // Runs first, so the general settings are stored even if a later service call
                // fails.
                GravarConfiguracoesGeraisPersistentes();

                etapaAtual = "GravarDimensionamentoAdotado";

                janelaSalvando?.Atualizar(
                    18d,
                    "Salvando dimensionamento adotado...",
                    "Gravando cabos, seções e proteções adotadas nos circuitos.");

                BelravelTipoCaboProjetoService.GravarDimensionamentoAdotado(_doc, _itens);

                etapaAtual = "Gravar cabo/método da entrada geral consolidada";

                janelaSalvando?.Atualizar(
                    25d,
                    "Salvando entrada geral...",
                    "Gravando cabo e método de instalação dos alimentadores consolidados.");

                BelravelEntradaGeralTipoCaboPersistenciaService.Gravar(
                    _doc,
                    _alimentadoresGeraisConsolidados);

                etapaAtual = "Gravar preferências dos catálogos";

                janelaSalvando?.Atualizar(
                    31d,
                    "Salvando catálogos...",
                    "Gravando as preferências de fabricantes e dispositivos.");

                BelravelDispositivoCatalogoService.GravarPreferenciasCatalogo(_doc);

                etapaAtual = "Sincronizar modelos de IDR dos circuitos";

                janelaSalvando?.Atualizar(
                    37d,
                    "Sincronizando IDRs...",
                    "Atualizando os modelos de IDR associados aos circuitos.");

                // IDR models are synced against the current circuit short-circuit results before
                // the IDR data is written in the next step.
                BelravelProtecaoIdrService.SincronizarCatalogoSelecionado(_itens, _curtosCircuitos);

                etapaAtual = "Gravar proteção IDR";

                janelaSalvando?.Atualizar(
                    43d,
                    "Gravando proteção IDR...",
                    "Persistindo a configuração diferencial residual dos circuitos.");

                BelravelProtecaoIdrService.Gravar(_doc, _itens);

                etapaAtual = "Gravar esquema de aterramento";

                janelaSalvando?.Atualizar(
                    49d,
                    "Gravando aterramento...",
                    "Salvando o esquema de aterramento configurado.");

                // Grounding is written before AplicarIdrDpsCompativeis, which takes _aterramento
                // to make IDR and DPS fit the grounding scheme.
                BelravelAterramentoService.Gravar(_doc, _aterramento);

                etapaAtual = "Recalcular DPS conforme aterramento";

                janelaSalvando?.Atualizar(
                    55d,
                    "Atualizando DPS...",
                    "Compatibilizando IDR e DPS com o esquema de aterramento.");

                BelravelDispositivoCatalogoService.AplicarIdrDpsCompativeis(
                    _doc,
                    _configuracoesDps,
                    _itens,
                    _aterramento);

                etapaAtual = "Gravar proteção DPS";

                janelaSalvando?.Atualizar(
                    61d,
                    "Gravando proteção DPS...",
                    "Persistindo as configurações dos dispositivos de proteção contra surtos.");

                // DPS settings are written only after the reconciliation above may have changed
                // them.
                BelravelProtecaoDpsService.Gravar(_doc, _configuracoesDps);

                etapaAtual = "Gravar fonte de curto-circuito";

                janelaSalvando?.Atualizar(
                    67d,
                    "Gravando fonte de curto-circuito...",
                    "Salvando os dados de curto-circuito da origem.");

                BelravelFonteCurtoService.Gravar(_doc, _fontesCurto);

                etapaAtual = "Recalcular curto-circuito nos painéis";

                janelaSalvando?.Atualizar(
                    73d,
                    "Recalculando curto-circuito...",
                    "Atualizando os valores de curto-circuito nos painéis.");

                // Panel short-circuit values are recomputed after the source is written and before
                // they are saved. Circuit values are then recomputed from them.
                RecalcularCurtoPaineis();

                etapaAtual = "Gravar curto-circuito nos painéis";

                janelaSalvando?.Atualizar(
                    78d,
                    "Gravando curto-circuito dos painéis...",
                    "Persistindo os resultados calculados nos painéis.");

                BelravelCurtoPainelService.Gravar(_doc, _curtosPaineis);

                etapaAtual = "Recalcular curto-circuito nos circuitos";

                janelaSalvando?.Atualizar(
                    82d,
                    "Recalculando circuitos...",
                    "Atualizando curto-circuito, seletividade e cascata dos circuitos.");

                // Circuit short-circuit, selectivity and cascade are recomputed here, so the
                // feeder, circuit and selectivity writes below store fresh values.
                RecalcularCurtoCircuitos();

                etapaAtual = "Gravar curto-circuito nos alimentadores";

                janelaSalvando?.Atualizar(
                    86d,
                    "Gravando alimentadores...",
                    "Persistindo os resultados de curto-circuito dos alimentadores.");

                BelravelCurtoCircuitoService.Gravar(_doc, _curtosAlimentadores);

                etapaAtual = "Gravar curto-circuito nos circuitos";

                janelaSalvando?.Atualizar(
                    89d,
                    "Gravando circuitos...",
                    "Persistindo curto-circuito e seletividade dos circuitos terminais.");

                BelravelCurtoCircuitoService.Gravar(_doc, _curtosCircuitos);

                // Has no step label of its own, so an exception here is reported under "Gravar
                // curto-circuito nos circuitos".
                BelravelSelectividadeService.Gravar(_doc, _seletividades);

                etapaAtual = "Gravar snapshot técnico para o memorial";

                janelaSalvando?.Atualizar(
                    93d,
                    "Salvando dados do memorial...",
                    "Atualizando o snapshot técnico usado pelo Memorial.");

                // The memorial snapshot takes every collection the earlier steps recomputed or
                // wrote, so it has to come after all of them.
                BelravelMemorialDimensionamentoSnapshotService.Gravar(
                    _doc,
                    _itens,
                    _alimentadoresGeraisConsolidados,
                    _fontesCurto,
                    _curtosPaineis,
                    _curtosAlimentadores,
                    _curtosCircuitos,
                    _seletividades,
                    _configuracoesDps,
                    _aterramento);

                etapaAtual = "Sincronizar parâmetros BELRAVEL nos circuitos";

                janelaSalvando?.Atualizar(
                    97d,
                    "Sincronizando parâmetros BELRAVEL...",
                    "Gravando os resultados finais nos circuitos do modelo.");

                // This action stores results in the circuits only. Cadastro_Click uses
                // BelravelGravacaoQdcService.Gravar instead to fill the panel schedules.
                BelravelGravacaoQdcService.GravarResultadosCircuitos(_doc, _itens);

                // The guidance text is built before the loading window closes. It is added to the
                // success message only when it is not blank, after a blank line.
                var fluxoPosDimensionamento =
                    BelravelFluxoPosDimensionamentoService.CriarOrientacao(_doc, _itens);

                janelaSalvando?.Atualizar(
                    100d,
                    "Dimensionamento salvo",
                    "Finalizando o salvamento e atualizando a interface.");

                janelaSalvando?.FecharSeguro();
                janelaSalvando = null;

                BelravelMensagemWindow.Show(
                    this,
                    "Dimensionamento salvo",
                    "Os resultados do dimensionamento foram salvos e sincronizados no modelo."
                    + (string.IsNullOrWhiteSpace(fluxoPosDimensionamento)
                        ? string.Empty
                        : "\n\n" + fluxoPosDimensionamento));
            }
            catch (Exception ex)
            {
                // The window is closed before TaskDialog so it does not stay open behind the
                // error. The dialog shows the last step label and the exception message.
                if (janelaSalvando != null)
                {
                    janelaSalvando?.FecharSeguro();
                    janelaSalvando = null;
                }

                TaskDialog.Show(
                    "BELRAVEL Electric Tools - Dimensionamento",
                    "Não foi possível salvar o dimensionamento.\n\nEtapa: "
                    + etapaAtual
                    + "\n\n"
                    + ex.Message);
            }
        }


        /// <summary>
        /// First asks which protection to edit. OpcaoSelecionada is matched without regard to case
        /// against "IDR", "DPS" and "IDR_PRINCIPAL". Any other value, or a dialog result that is
        /// not true, ends the method with no change.
        /// </summary>
        private void OpenProtecoesPaineis(object s, RoutedEventArgs e)
        {
            BelravelProtecoesPaineisWindow dlg = new BelravelProtecoesPaineisWindow
            { Owner = this };

            bool? protecoesPaineisCascata = MostrarDialogoSeguro(dlg, "DPS / IDR - Painéis");

            if (protecoesPaineisCascata != true)
            {
                return;
            }

            if (string.Equals(
                    dlg.OpcaoSelecionada,
                    "IDR",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Receives the terminal-circuit items and a callback that rebuilds the grids, so
                // grid updates can happen while the dialog is open.
                BelravelProtecaoIdrWindow win = new BelravelProtecaoIdrWindow(
                    _itensCircuitosTerminais,
                    () => AtualizarGrades());

                win.Owner = this;

                bool? confirmado = MostrarDialogoSeguro(win, "Proteção IDR");

                // Grids are refreshed only when the dialog returns true and also reports a
                // confirmed configuration. Both grid fields may be null.
                if (confirmado == true && win.ConfiguracaoConfirmada)
                {
                    _gridIdrCircuitosTerminais?.Items.Refresh();
                    _gridCircuitosTerminais?.Items.Refresh();
                }

                return;
            }

            if (string.Equals(
                    dlg.OpcaoSelecionada,
                    "DPS",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Gets the shared DPS settings, a grid callback, and a callback that writes those
                // settings through BelravelProtecaoDpsService.
                BelravelProtecaoDpsWindow win = new BelravelProtecaoDpsWindow(
                    _configuracoesDps,
                    () => AtualizarGrades(),
                    () => BelravelProtecaoDpsService.Gravar(_doc, _configuracoesDps));

                win.Owner = this;

                bool? confirmado = MostrarDialogoSeguro(win, "Proteção DPS");

                if (confirmado == true && win.ConfiguracaoConfirmada)
                {
                    _gridDps?.Items.Refresh();
                }

                return;
            }

            if (string.Equals(
                    dlg.OpcaoSelecionada,
                    "IDR_PRINCIPAL",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Uses the same DPS settings collection and the same save callback as the DPS
                // dialog. Only the main-IDR grid is refreshed afterwards.
                BelravelIdrPrincipalWindow win = new BelravelIdrPrincipalWindow(
                     _configuracoesDps,
                     () => AtualizarGrades(),
                     () => BelravelProtecaoDpsService.Gravar(_doc, _configuracoesDps));

                win.Owner = this;

                bool? confirmado = MostrarDialogoSeguro(win, "IDR Principal");

                if (confirmado == true && win.ConfiguracaoConfirmada)
                {
                    _gridIdrPrincipal?.Items.Refresh();
                }
            }
        }

        /// <summary>
        /// Does nothing when there is no short-circuit source to edit.
        /// </summary>
        private void OpenConsultaCir(object s, RoutedEventArgs e)
        {
            if (_fontesCurto == null || _fontesCurto.Count == 0)
            {
                return;
            }

            // Receives the document, sources, DPS settings and circuit items, with this window set
            // as owner.
            BelravelFonteCurtoWindow win = new BelravelFonteCurtoWindow(
                _doc,
                _fontesCurto,
                _configuracoesDps,
                _itens)
            {
                Owner = this
            };

            bool? confirmado = MostrarDialogoSeguro(win, "Curto / Seletividade");

            if (confirmado == true && win.ConfiguracaoConfirmada)
            {
                try
                {
                    // If the source cannot be written, the error appears in a WPF message box
                    // owned by this window, and the method returns before the grids are rebuilt.
                    BelravelFonteCurtoService.Gravar(_doc, _fontesCurto);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        this,
                        "Não foi possível gravar a fonte de curto-circuito.\n\n" + ex.Message,
                        "BELRAVEL Electric Tools - Fonte de Curto-Circuito",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    return;
                }

                AtualizarGrades();
            }
        }

        /// <summary>
        /// Writes to the panel tables using the same chain as SalvarDimensionamento_Click, with
        /// progress values shifted. It adds an IDR check after the catalog step and ends with the
        /// table write.
        /// </summary>
        private void Cadastro_Click(object s, RoutedEventArgs e)
        {
            string etapaAtual = "INICIO - Gravar nos painéis";
            BelravelDimensionamentoLoadingWindow janelaGravando = null;

            try
            {
                janelaGravando = BelravelDimensionamentoLoadingWindow.Abrir(
                    IntPtr.Zero,
                    "Gravando resultados nas tabelas");

                janelaGravando?.Atualizar(
                    5d,
                    "Preparando a gravação...",
                    "Organizando os resultados que serão gravados nas tabelas do projeto.");

                etapaAtual = "Gravar configurações gerais do dimensionamento";

                janelaGravando?.Atualizar(
                    10d,
                    "Gravando configurações gerais...",
                    "Salvando critérios e opções do dimensionamento.");

                GravarConfiguracoesGeraisPersistentes();

                etapaAtual = "GravarDimensionamentoAdotado";

                janelaGravando?.Atualizar(
                    18d,
                    "Salvando dimensionamento adotado...",
                    "Gravando cabos, seções e proteções adotadas nos circuitos.");

                BelravelTipoCaboProjetoService.GravarDimensionamentoAdotado(_doc, _itens);

                etapaAtual = "Gravar cabo/método da entrada geral consolidada";

                janelaGravando?.Atualizar(
                    25d,
                    "Salvando entrada geral...",
                    "Gravando cabo e método de instalação dos alimentadores consolidados.");

                BelravelEntradaGeralTipoCaboPersistenciaService.Gravar(
                    _doc,
                    _alimentadoresGeraisConsolidados);

                etapaAtual = "Gravar preferências dos catálogos";

                janelaGravando?.Atualizar(
                    31d,
                    "Salvando catálogos...",
                    "Gravando as preferências de fabricantes e dispositivos.");

                BelravelDispositivoCatalogoService.GravarPreferenciasCatalogo(_doc);

                etapaAtual = "Validar configuração IDR";

                janelaGravando?.Atualizar(
                    35d,
                    "Validando proteção IDR...",
                    "Conferindo se todos os circuitos possuem configuração de proteção diferencial.");

                // Counts only non-null items that are not demand feeders. Feeders never block the
                // write. If _itens is null, Any throws, and the error is reported under "Validar
                // configuração IDR".
                if (_itens.Any(x =>
                        x != null &&
                        !x.EhAlimentadorDemanda &&
                        !x.IdrConfigurado))
                {
                    // The loading window is closed before asking the question. Answering No
                    // returns at once, but the settings, adopted cables, entry cable and catalog
                    // preferences written before this point stay written.
                    janelaGravando?.FecharSeguro();
                    janelaGravando = null;

                    MessageBoxResult respostaIdr = MessageBox.Show(
                        this,
                        "Existem circuitos sem configuração de proteção IDR.\n\n" +
                        "Deseja gravar nas tabelas mesmo assim?",
                        "BELRAVEL Electric Tools - Proteção IDR pendente",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (respostaIdr != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    // After Yes, a new loading window is opened and resumes at 38 percent, just
                    // after the 35 percent validation step.
                    janelaGravando = BelravelDimensionamentoLoadingWindow.Abrir(
                        IntPtr.Zero,
                        "Gravando resultados nas tabelas");

                    janelaGravando?.Atualizar(
                        38d,
                        "Continuando a gravação...",
                        "A configuração atual foi confirmada pelo usuário.");
                }

                etapaAtual = "Sincronizar modelos de IDR dos circuitos";

                janelaGravando?.Atualizar(
                    42d,
                    "Sincronizando IDRs...",
                    "Atualizando os modelos de IDR associados aos circuitos.");

                BelravelProtecaoIdrService.SincronizarCatalogoSelecionado(_itens, _curtosCircuitos);

                etapaAtual = "Gravar proteção IDR";

                janelaGravando?.Atualizar(
                    47d,
                    "Gravando proteção IDR...",
                    "Persistindo a configuração diferencial residual dos circuitos.");

                BelravelProtecaoIdrService.Gravar(_doc, _itens);

                etapaAtual = "Gravar esquema de aterramento";

                janelaGravando?.Atualizar(
                    52d,
                    "Gravando aterramento...",
                    "Salvando o esquema de aterramento configurado.");

                BelravelAterramentoService.Gravar(_doc, _aterramento);

                etapaAtual = "Recalcular DPS conforme aterramento";

                janelaGravando?.Atualizar(
                    57d,
                    "Atualizando DPS...",
                    "Compatibilizando IDR e DPS com o esquema de aterramento.");

                BelravelDispositivoCatalogoService.AplicarIdrDpsCompativeis(
                    _doc,
                    _configuracoesDps,
                    _itens,
                    _aterramento);

                etapaAtual = "Gravar proteção DPS";

                janelaGravando?.Atualizar(
                    62d,
                    "Gravando proteção DPS...",
                    "Persistindo as configurações dos dispositivos de proteção contra surtos.");

                BelravelProtecaoDpsService.Gravar(_doc, _configuracoesDps);

                etapaAtual = "Gravar fonte de curto-circuito";

                janelaGravando?.Atualizar(
                    67d,
                    "Gravando fonte de curto-circuito...",
                    "Salvando os dados de curto-circuito da origem.");

                BelravelFonteCurtoService.Gravar(_doc, _fontesCurto);

                etapaAtual = "Recalcular curto-circuito nos painéis";

                janelaGravando?.Atualizar(
                    72d,
                    "Recalculando curto-circuito...",
                    "Atualizando os valores de curto-circuito nos painéis.");

                RecalcularCurtoPaineis();

                etapaAtual = "Gravar curto-circuito nos painéis";

                janelaGravando?.Atualizar(
                    77d,
                    "Gravando curto-circuito dos painéis...",
                    "Persistindo os resultados calculados nos painéis.");

                BelravelCurtoPainelService.Gravar(_doc, _curtosPaineis);

                etapaAtual = "Recalcular curto-circuito nos circuitos";

                janelaGravando?.Atualizar(
                    82d,
                    "Recalculando circuitos...",
                    "Atualizando curto-circuito, seletividade e cascata dos circuitos.");

                RecalcularCurtoCircuitos();

                etapaAtual = "Gravar curto-circuito nos alimentadores";

                janelaGravando?.Atualizar(
                    86d,
                    "Gravando alimentadores...",
                    "Persistindo os resultados de curto-circuito dos alimentadores.");

                BelravelCurtoCircuitoService.Gravar(_doc, _curtosAlimentadores);

                etapaAtual = "Gravar curto-circuito nos circuitos";

                janelaGravando?.Atualizar(
                    90d,
                    "Gravando circuitos...",
                    "Persistindo curto-circuito e seletividade dos circuitos terminais.");

                BelravelCurtoCircuitoService.Gravar(_doc, _curtosCircuitos);

                BelravelSelectividadeService.Gravar(_doc, _seletividades);

                etapaAtual = "Gravar snapshot técnico para o memorial";

                janelaGravando?.Atualizar(
                    94d,
                    "Salvando dados do memorial...",
                    "Atualizando o snapshot técnico usado pelo Memorial.");

                BelravelMemorialDimensionamentoSnapshotService.Gravar(
                    _doc,
                    _itens,
                    _alimentadoresGeraisConsolidados,
                    _fontesCurto,
                    _curtosPaineis,
                    _curtosAlimentadores,
                    _curtosCircuitos,
                    _seletividades,
                    _configuracoesDps,
                    _aterramento);

                // This final step is what separates this action from SalvarDimensionamento_Click,
                // which ends with GravarResultadosCircuitos instead.
                etapaAtual = "Gravar parâmetros nas tabelas dos painéis";

                janelaGravando?.Atualizar(
                    98d,
                    "Gravando nas tabelas dos painéis...",
                    "Atualizando circuitos, QDCs e Padrão de Entrada no projeto.");

                BelravelGravacaoQdcService.Gravar(_doc, _itens);

                var fluxoPosDimensionamento =
                    BelravelFluxoPosDimensionamentoService.CriarOrientacao(_doc, _itens);

                janelaGravando?.Atualizar(
                    100d,
                    "Tabelas atualizadas",
                    "Finalizando a gravação e atualizando a interface.");

                janelaGravando?.FecharSeguro();
                janelaGravando = null;

                BelravelMensagemWindow.Show(
                    this,
                    "Tabelas atualizadas",
                    "Os resultados do dimensionamento foram gravados nas tabelas dos painéis."
                    + (string.IsNullOrWhiteSpace(fluxoPosDimensionamento)
                        ? string.Empty
                        : "\n\n" + fluxoPosDimensionamento));
            }
            catch (Exception ex)
            {
                // The window is closed before the Revit TaskDialog, which reports the step label
                // and the exception message.
                if (janelaGravando != null)
                {
                    janelaGravando?.FecharSeguro();
                    janelaGravando = null;
                }

                TaskDialog.Show(
                    "BELRAVEL Electric Tools - Dimensionamento",
                    "Não foi possível gravar os dados nas tabelas.\n\nEtapa: "
                    + etapaAtual
                    + "\n\n"
                    + ex.Message);
            }
        }

        /// <summary>
        /// Reads the catalog, shows the registration dialog, and returns at once unless it reports
        /// saved data.
        /// </summary>
        private void OpenCadastroDispositivos(object s, RoutedEventArgs e)
        {
            ObservableCollection<BelravelDispositivoCatalogoItem> itens =
                BelravelDispositivoCatalogoService.Ler(_doc);

            BelravelDispositivoCatalogoWindow win = new BelravelDispositivoCatalogoWindow(_doc, itens)
            { Owner = this };

            MostrarDialogoSeguro(win, "Cadastro de dispositivos");

            if (!win.DadosSalvos) return;

            try
            {
                // Raised while the four fabricator combos are refilled, and lowered in the finally
                // even if one of the service calls throws.
                _suspenderAtualizacaoCatalogos = true;

                try
                {
                    // ItemsSource is replaced before SelectedItem is set, so the stored preference
                    // is matched against the new list.
                    _comboFabricanteDisjuntor.ItemsSource =
                    BelravelDispositivoCatalogoService.ObterOpcoesCatalogoPorCategoria(
                        _doc,
                        "Disjuntor");

                    _comboFabricanteDisjuntor.SelectedItem =
                        BelravelDispositivoCatalogoService.ObterPreferenciaCatalogoDisjuntor(_doc);

                    _comboFabricanteIdr.ItemsSource =
                        BelravelDispositivoCatalogoService.ObterOpcoesCatalogoPorCategoria(
                            _doc,
                            "IDR");

                    _comboFabricanteIdr.SelectedItem =
                        BelravelDispositivoCatalogoService.ObterPreferenciaCatalogoIdr(_doc);

                    _comboFabricanteIdrPrincipal.ItemsSource =
                        BelravelDispositivoCatalogoService.ObterOpcoesCatalogoIdrPrincipal(_doc);

                    _comboFabricanteIdrPrincipal.SelectedItem =
                        BelravelDispositivoCatalogoService.ObterPreferenciaCatalogoIdrPrincipal(_doc);

                    _comboFabricanteDps.ItemsSource =
                        BelravelDispositivoCatalogoService.ObterOpcoesCatalogoPorCategoria(
                            _doc,
                            "DPS");

                    _comboFabricanteDps.SelectedItem =
                        BelravelDispositivoCatalogoService.ObterPreferenciaCatalogoDps(_doc);
                }
                finally
                {
                    _suspenderAtualizacaoCatalogos = false;
                }

                // Called once after the flag is lowered, so device updates from the new
                // preferences run a single time rather than once per combo change.
                AtualizarDispositivosPorPreferencias(null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// After the selectivity tables are saved, only the circuit short-circuit results are
        /// recomputed. The grids are not rebuilt here, unlike in OpenTabelasCascata.
        /// </summary>
        private void OpenTabelasSeletividade(object s, RoutedEventArgs e)
        {
            ObservableCollection<BelravelTabelaSelectividadeItem> itens =
                BelravelTabelaSelectividadeService.Ler(_doc);

            BelravelTabelaSelectividadeWindow win =
                new BelravelTabelaSelectividadeWindow(_doc, itens)
                { Owner = this };

            MostrarDialogoSeguro(win, "Tabelas de seletividade");

            if (win.DadosSalvos)
            {
                RecalcularCurtoCircuitos();
            }
        }

        /// <summary>
        /// When the cascade tables are saved, the circuits are recomputed first and the grids
        /// rebuilt afterwards, so the grids show the new results.
        /// </summary>
        private void OpenTabelasCascata(object s, RoutedEventArgs e)
        {
            ObservableCollection<BelravelTabelaCascataItem> itens =
                BelravelTabelaCascataService.Ler(_doc);

            BelravelTabelaCascataWindow win =
                new BelravelTabelaCascataWindow(_doc, itens)
                { Owner = this };

            MostrarDialogoSeguro(win, "Tabelas de cascata");

            if (win.DadosSalvos)
            {
                RecalcularCurtoCircuitos();
                AtualizarGrades();
            }
        }

        /// <summary>
        /// Shows or hides only the columns marked as advanced. Other columns keep the visibility
        /// they already had. Nothing happens if the grid or the header set is null.
        /// </summary>
        private static void AplicarVisibilidadeColunasAvancadas(
            DataGrid grid,
            HashSet<string> cabecalhosAvancados,
            HashSet<string> bindingsAvancados,
            bool avancado)
        {
            if (grid == null || cabecalhosAvancados == null) return;

            foreach (DataGridColumn coluna in grid.Columns)
            {
                // A null header becomes an empty string before the lookup.
                string cabecalho = coluna?.Header?.ToString() ?? string.Empty;
                bool ehAvancada = cabecalhosAvancados.Contains(cabecalho);

                // A column not found by header can still be marked by its binding path. Only a
                // plain Binding has a path here; any other binding type gives an empty path.
                if (!ehAvancada && coluna is DataGridBoundColumn colunaVinculada)
                {
                    string caminho = (colunaVinculada.Binding as System.Windows.Data.Binding)?.Path?.Path ?? string.Empty;
                    ehAvancada = bindingsAvancados.Contains(caminho);
                }

                // For example, a column whose binding path is in bindingsAvancados becomes Visible
                // when avancado is true and Collapsed when it is false.
                if (ehAvancada)
                {
                    coluna.Visibility = avancado
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;
                }
            }
        }

        private void Fechar_Click(object s, RoutedEventArgs e) => Close();

        /// <summary>
        /// Raises Click on the named button, so the handlers attached to it run as if it were
        /// clicked. Raising the routed event does not run a Command bound to the button. The
        /// forwarders below work the same way.
        /// </summary>
        private void ProtecoesPaineis_Click(object s, RoutedEventArgs e) =>
            protecoesPaineis.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

        private void CurtoSeletividade_Click(object s, RoutedEventArgs e) =>
            curtoSeletividade.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

        /// <summary>
        /// Opens the settings context menu under its button.
        /// </summary>
        private void Configuracoes_Click(object s, RoutedEventArgs e) => AbrirConfiguracoes();

        private void Cadastros_Click(object s, RoutedEventArgs e) => AbrirCadastros();

        private void CadastroDispositivos_Click(object s, RoutedEventArgs e) =>
            cadastroDispositivos.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

        private void TabelasSeletividade_Click(object s, RoutedEventArgs e) =>
            tabelasSelectividade.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

        private void TabelasCascata_Click(object s, RoutedEventArgs e) =>
            tabelasCascata.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

        private void SalvarTiposCabo_Click(object s, RoutedEventArgs e) =>
            salvarTiposCabo.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

        private void GravarQdc_Click(object s, RoutedEventArgs e) =>
            gravarQdc.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

        /// <summary>
        /// Calls the PDF export directly instead of forwarding to a button.
        /// </summary>
        private void ExportarTabelasPdf_Click(object s, RoutedEventArgs e) => ExportarTabelasPdfA4Paisagem();

        /// <summary>
        /// Opens the save and write context menu, which is attached to the salvarGravar button.
        /// </summary>
        private void SalvarGravar_Click(object s, RoutedEventArgs e) => AbrirExportacoes();
    }
}
