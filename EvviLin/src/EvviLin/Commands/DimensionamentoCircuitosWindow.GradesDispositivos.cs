/*
 * Part of a WPF window that keeps device catalog choices, grounding checks, selectivity and the
 * result grids in step with each other, tracks whether a recalculation is pending, and builds
 * read-only tables for surge protectors (DPS) and residual-current devices (IDR).
 * AtualizarDispositivosPorPreferencias takes an optional category and runs only the catalog
 * services that category touches. It then reruns grounding checks and selectivity, and refreshes
 * only the grids whose data may have changed. Every step reads and writes the same shared window
 * state: _itens, _curtosAlimentadores, _curtosCircuitos, _configuracoesDps and _aterramento. Two
 * flags, _suspenderAtualizacaoCatalogos and _executandoAtualizacaoCompleta, turn off the catalog
 * refresh and the pending-calculation marking while a batch or full update is running.
 */
using System;
using System.Linq;

namespace EvviLin.Commands
{
    internal sealed partial class DimensionamentoCircuitosWindow : System.Windows.Window
    {
        /// <summary>
        /// Refreshes device catalog choices after a preference change, limited to one category when
        /// one is given. A null or blank category refreshes everything. Any other text must match
        /// one of four names, ignoring case. An unknown category sets every flag false, so no
        /// service runs, but the breaker protection grid is still rebuilt and the overview is still
        /// updated.
        /// </summary>
        private void AtualizarDispositivosPorPreferencias(string categoria = null)
        {
            // While catalogs are suspended the call does nothing at all, not even the overview
            // refresh, so the caller must run a refresh once suspension ends.
            if (_suspenderAtualizacaoCatalogos)
            {
                return;
            }

            try
            {
                // Example: categoria "idr principal" matches only atualizarIdrPrincipal, so the
                // IDR/DPS compatibility step, the grounding checks, the protection grid and the
                // IDR/DPS and grounding grid refreshes run, but breakers and selectivity are
                // skipped.
                bool atualizarTodos = string.IsNullOrWhiteSpace(categoria);
                bool atualizarDisjuntores = atualizarTodos
                    || string.Equals(categoria, "Disjuntor", System.StringComparison.OrdinalIgnoreCase);
                bool atualizarIdr = atualizarTodos
                    || string.Equals(categoria, "IDR", System.StringComparison.OrdinalIgnoreCase);
                bool atualizarIdrPrincipal = atualizarTodos
                    || string.Equals(categoria, "IDR Principal", System.StringComparison.OrdinalIgnoreCase);
                bool atualizarDps = atualizarTodos
                    || string.Equals(categoria, "DPS", System.StringComparison.OrdinalIgnoreCase);

                // Main IDR and DPS compatibility is applied before breakers are reapplied and
                // before the circuit IDRs below, so those later steps see the updated panel items.
                if (atualizarIdr || atualizarIdrPrincipal || atualizarDps)
                {
                    BelravelDispositivoCatalogoService.AplicarIdrDpsCompativeis(
                        _doc,
                        _configuracoesDps,
                        _itens,
                        _aterramento);
                }

                if (atualizarDisjuntores)
                {
                    BelravelDispositivoCatalogoService.ReaplicarDisjuntoresCompativeis(
                        _doc,
                        _curtosAlimentadores,
                        _curtosCircuitos);
                }

                // Feeders get the DPS configuration while terminal circuits get null. After both,
                // the circuit IDR choice is synchronised back into _itens.
                if (atualizarIdr)
                {
                    BelravelDispositivoCatalogoService.AplicarIdrsCircuitosCompativeis(
                        _doc,
                        _curtosAlimentadores,
                        _configuracoesDps);
                    BelravelDispositivoCatalogoService.AplicarIdrsCircuitosCompativeis(
                        _doc,
                        _curtosCircuitos,
                        null);
                    BelravelProtecaoIdrService.SincronizarCatalogoSelecionado(
                        _itens,
                        _curtosCircuitos);
                }

                // Grounding verification runs after the breaker and IDR choices above, because it
                // reads them. It runs for feeders and then for circuits, and the summaries come
                // last because they read both lists.
                if (atualizarDisjuntores || atualizarIdr || atualizarIdrPrincipal)
                {
                    BelravelAterramentoService.AplicarVerificacaoAterramento(
                        _curtosAlimentadores,
                        _itens,
                        _aterramento,
                        _configuracoesDps);
                    BelravelAterramentoService.AplicarVerificacaoAterramento(
                        _curtosCircuitos,
                        _itens,
                        _aterramento,
                        _configuracoesDps);
                    BelravelAterramentoService.AtualizarResumosAterramento(
                        _aterramento,
                        _curtosAlimentadores,
                        _curtosCircuitos);
                }

                if (atualizarDisjuntores)
                {
                    // Selectivity is recomputed from feeders followed by circuits. The same
                    // resulting list becomes the source of both the selectivity grid and the
                    // cascade grid, so both show one shared result.
                    _seletividades = BelravelSelectividadeService.Calcular(
                        _doc,
                        _itens,
                        _curtosAlimentadores.Concat(_curtosCircuitos),
                        _alimentadoresGeraisConsolidados,
                        _curtosPaineis);
                    if (_gridSeletividade != null)
                    {
                        _gridSeletividade.ItemsSource = _seletividades;
                    }

                    if (_gridCascata != null)
                    {
                        _gridCascata.ItemsSource = _seletividades;
                    }
                }

                if (_gridProtecaoDisjuntores != null)
                {
                    // A new list is built on every call, feeders first and then circuits, whatever
                    // the category, so edits to either list appear in the protection grid.
                    _gridProtecaoDisjuntores.ItemsSource = _curtosAlimentadores
                        .Concat(_curtosCircuitos)
                        .ToList();
                    // A failure while refreshing the grid is ignored here, so the steps after it
                    // still run.
                    try
                    {
                        _gridProtecaoDisjuntores.Items.Refresh();
                    }
                    catch
                    {
                    }
                }

                if (atualizarIdr || atualizarIdrPrincipal || atualizarDps)
                {
                    try { _gridDps?.Items.Refresh(); }
                    catch { }
                    try { _gridIdrPrincipal?.Items.Refresh(); }
                    catch { }
                    try { _gridIdrCircuitosTerminais?.Items.Refresh(); }
                    catch { }
                }

                if (atualizarDisjuntores || atualizarIdr || atualizarIdrPrincipal)
                {
                    try { _gridAterramento?.Items.Refresh(); }
                    catch { }
                    try { _gridCurtoAlimentadores?.Items.Refresh(); }
                    catch { }
                    try { _gridCurtoCircuitos?.Items.Refresh(); }
                    catch { }
                }

                if (atualizarDisjuntores)
                {
                    try { _gridSeletividade?.Items.Refresh(); }
                    catch { }
                    try { _gridCascata?.Items.Refresh(); }
                    catch { }
                }

                // The overview is updated last. Any exception earlier in the method is swallowed
                // by the outer catch, which silently skips the remaining steps, including this
                // one.
                AtualizarVisaoGeral();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows a modal window and returns its ShowDialog result. A null window returns false
        /// without showing anything. If ShowDialog throws, a warning naming the context (default
        /// "Configuração") and the exception message is shown, and false is returned. A caller
        /// therefore cannot tell a failure from a cancel. A failure of the message box itself is
        /// ignored.
        /// </summary>
        private System.Nullable<bool> MostrarDialogoSeguro(
            System.Windows.Window janela,
            string contexto)
        {
            if (janela == null)
            {
                return false;
            }

            try
            {
                return janela.ShowDialog();
            }
            catch (System.Exception excecao)
            {
                try
                {
                    System.Windows.MessageBox.Show(
                        this,
                        "A janela \"" + (contexto ?? "Configuração") +
                        "\" foi encerrada sem aplicar alterações.\n\n" +
                        excecao.Message,
                        "BELRAVEL Electric Tools - Janela encerrada com segurança",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>
        /// Marks calculations as pending and shows this on the update button, except while a full
        /// update is running. The "complete" flag is sticky: after one call with true, later calls
        /// with false keep it true until LimparCalculosPendentes resets it, so the tooltip keeps
        /// asking for a full recalculation.
        /// </summary>
        private void MarcarCalculosPendentes(bool exigeRecalculoCompleto)
        {
            if (_executandoAtualizacaoCompleta)
            {
                return;
            }

            _calculosPendentes = true;
            if (exigeRecalculoCompleto)
            {
                _calculosPendentesCompletos = true;
            }

            if (_botaoAtualizarCalculos != null)
            {
                _botaoAtualizarCalculos.Content = "Atualizar cálculos *";
                _botaoAtualizarCalculos.ToolTip =
                    _calculosPendentesCompletos
                        ? "Existem alterações que exigem recálculo elétrico completo. Clique para atualizar uma única vez."
                        : "Existem alterações locais de dimensionamento pendentes. Clique para consolidar a atualização.";
            }
        }

        /// <summary>
        /// Clears both pending flags together and puts back the plain button label and its tooltip.
        /// This undoes MarcarCalculosPendentes.
        /// </summary>
        private void LimparCalculosPendentes()
        {
            _calculosPendentes = false;
            _calculosPendentesCompletos = false;
            if (_botaoAtualizarCalculos != null)
            {
                _botaoAtualizarCalculos.Content = "Atualizar cálculos";
                _botaoAtualizarCalculos.ToolTip =
                    "Relê as configurações e recalcula dimensionamento, curto-circuito, seletividade, cascata, IDR e DPS sem gravar no projeto.";
            }
        }

        /// <summary>
        /// Mostra/oculta, nas tabelas de curto-circuito e de aterramento
        /// (alimentadores e circuitos) e na tabela da fonte, as colunas de
        /// estudo avançado - método, verificação do tempo, Zs TN, Zs × Ia,
        /// verificação TN, RA × IΔn, X/R e dados da fonte - conforme o nível
        /// de estudo selecionado. Fora do Avançado essas colunas deixam de
        /// aparecer.
        /// </summary>
        private void AtualizarVisibilidadeColunasCurtoPorNivel()
        {
            // Advanced columns are shown only when the effective study level equals "Avançado",
            // ignoring case. Every other level hides them.
            bool avancado = string.Equals(
                NivelEstudoEfetivoCurto(),
                "Avançado",
                System.StringComparison.OrdinalIgnoreCase);

            // Bindings que so devem aparecer no Avancado.
            var bindingsAvancados = new System.Collections.Generic.HashSet<string>(
                new[]
                {
                    "MetodoVerificacaoTempo",
                    "ResultadoTempoDesligamento",
                    "ZsTnTexto",
                    "ProdutoZsIaTexto",
                    "ResultadoTn",
                    "TensaoContatoTtTexto",
                },
                System.StringComparer.OrdinalIgnoreCase);

            // A column counts as advanced if its header is a string in the given header set, or if
            // it is a bound column whose binding path is in bindingsAvancados. The binding check
            // applies to every grid, including the source grid. Columns that are not advanced are
            // never touched. If an exception occurs, columns already processed in that grid keep
            // their new visibility.
            System.Action<System.Windows.Controls.DataGrid, System.Collections.Generic.HashSet<string>> aplicar =
                (grid, headersAvancados) =>
            {
                if (grid == null)
                {
                    return;
                }

                try
                {
                    foreach (var col in grid.Columns)
                    {
                        bool colunaAvancada = col.Header is string cabecalho
                            && headersAvancados.Contains(cabecalho);
                        if (!colunaAvancada
                            && col is System.Windows.Controls.DataGridBoundColumn dbc
                            && dbc.Binding is System.Windows.Data.Binding b
                            && !string.IsNullOrEmpty(b.Path?.Path)
                            && bindingsAvancados.Contains(b.Path.Path))
                        {
                            colunaAvancada = true;
                        }

                        if (colunaAvancada)
                        {
                            col.Visibility = avancado
                                ? System.Windows.Visibility.Visible
                                : System.Windows.Visibility.Collapsed;
                        }
                    }
                }
                catch
                {
                }
            };

            // These headers belong to the short-circuit and grounding grids. They are matched as
            // header text, ignoring case, so renaming a header in those grids needs the same
            // change here.
            var headersAvancadosCurto = new System.Collections.Generic.HashSet<string>(
                new[]
                {
                    "Método",
                    "Verificação do tempo",
                    "Zs TN",
                    "Zs × Ia (magn.)",
                    "Verificação TN",
                    "RA × IΔn",
                },
                System.StringComparer.OrdinalIgnoreCase);

            // Resumo de entrada da fonte: X/R, R fonte e X fonte so no Avancado.
            var headersFonte = new System.Collections.Generic.HashSet<string>(
                new[] { "X/R", "R fonte", "X fonte" },
                System.StringComparer.OrdinalIgnoreCase);

            // The four short-circuit and grounding grids share the same header set. The source
            // grid uses only its own headers plus the binding-path check. A null grid is skipped.
            aplicar(_gridCurtoAlimentadores, headersAvancadosCurto);
            aplicar(_gridCurtoCircuitos, headersAvancadosCurto);
            aplicar(_gridAterramentoAlimentadores, headersAvancadosCurto);
            aplicar(_gridAterramentoCircuitos, headersAvancadosCurto);
            aplicar(_gridFonteCurto, headersFonte);
        }

        /// <summary>
        /// Light refresh after local sizing edits. It recomputes accumulated voltage drops and
        /// refreshes the three sizing grids and the summary, each guarded on its own so that one
        /// failure does not stop the rest. No catalog, short-circuit or selectivity work is done.
        /// </summary>
        private void AtualizarGradesLeve()
        {
            AtualizarQuedasAcumuladas();
            try { _gridAlimentadoresGerais?.Items.Refresh(); }
            catch { }
            try { _gridAlimentadores?.Items.Refresh(); }
            catch { }
            try { _gridCircuitosTerminais?.Items.Refresh(); }
            catch { }
            try { AtualizarResumo(); }
            catch { }
        }

        /// <summary>
        /// Full refresh. Unlike the light version, nothing here is wrapped in try/catch, so an
        /// exception from any step reaches the caller and stops the steps after it.
        /// </summary>
        private void AtualizarGrades()
        {
            AtualizarQuedasAcumuladas();
            // IDR and DPS compatibility is applied before any grid is refreshed, so the DPS and
            // IDR grids below show the updated catalog data.
            BelravelDispositivoCatalogoService.AplicarIdrDpsCompativeis(
                _doc,
                _configuracoesDps,
                _itens,
                _aterramento);
            _gridAlimentadoresGerais?.Items.Refresh();
            _gridAlimentadores?.Items.Refresh();
            if (_gridProtecaoDisjuntores != null)
            {
                _gridProtecaoDisjuntores.ItemsSource = _curtosAlimentadores
                    .Concat(_curtosCircuitos)
                    .ToList();
                _gridProtecaoDisjuntores.Items.Refresh();
            }

            _gridDps?.Items.Refresh();
            _gridIdrPrincipal?.Items.Refresh();
            _gridIdrCircuitosTerminais?.Items.Refresh();
            _gridFonteCurto?.Items.Refresh();
            // Panel short circuits are recalculated before circuit short circuits. Column
            // visibility is applied after the circuit recalculation and before the circuit grid is
            // redrawn.
            RecalcularCurtoPaineis();
            _gridCurtoPaineis?.Items.Refresh();
            RecalcularCurtoCircuitos();
            AtualizarVisibilidadeColunasCurtoPorNivel();
            _gridCurtoCircuitos?.Items.Refresh();
            _gridSeletividade?.Items.Refresh();
            _gridCascata?.Items.Refresh();
            _gridCircuitosTerminais?.Items.Refresh();
            AtualizarVisaoGeral();
        }

        /// <summary>
        /// Builds a wrapping section heading: the title in bold cyan, three spaces, then the
        /// description in normal-weight grey inside the same TextBlock.
        /// </summary>
        private static System.Windows.Controls.TextBlock CriarTituloSecaoGrade(
            string titulo,
            string descricao)
        {
            var bloco = new System.Windows.Controls.TextBlock
            {
                Foreground = BelravelBrush(34, 211, 238),
                FontSize = 12,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new System.Windows.Thickness(2, 4, 2, 5),
                TextWrapping = System.Windows.TextWrapping.Wrap,
            };
            bloco.Inlines.Add(new System.Windows.Documents.Run(titulo));
            bloco.Inlines.Add(new System.Windows.Documents.Run("   "));
            bloco.Inlines.Add(new System.Windows.Documents.Run(descricao)
            {
                Foreground = BelravelBrush(148, 163, 184),
                FontWeight = System.Windows.FontWeights.Normal,
            });
            return bloco;
        }

        /// <summary>
        /// Read-only DPS table, one row per panel. The default columns from CriarDataGridBelravel
        /// are cleared first, and the panel column stays frozen while scrolling. The suggested
        /// model column uses a tooltip and is the widest, because model text can be long.
        /// </summary>
        private System.Windows.Controls.DataGrid CriarDataGridDps()
        {
            System.Windows.Controls.DataGrid grid = CriarDataGridBelravel(false);
            grid.Columns.Clear();
            grid.FrozenColumnCount = 1;
            grid.IsReadOnly = true;
            grid.Columns.Add(CriarColunaCentralizada("Painel", "Painel", 170));
            grid.Columns.Add(CriarColunaCentralizada("Usar DPS", "StatusTexto", 95));
            grid.Columns.Add(CriarColunaCentralizada("Classe DPS", "TipoTexto", 115));
            grid.Columns.Add(CriarColunaCentralizada("Uc (V)", "UcTexto", 90));
            grid.Columns.Add(CriarColunaCentralizada("In (kA)", "InTexto", 90));
            grid.Columns.Add(CriarColunaCentralizada("Imax (kA)", "ImaxTexto", 100));
            grid.Columns.Add(CriarColunaCentralizada("Polos", "PolosDpsNecessariosTexto", 70));
            grid.Columns.Add(CriarColunaCentralizada("Ligação", "EsquemaLigacaoDpsTexto", 85));
            grid.Columns.Add(CriarColunaCentralizada("Fabricante sugerido", "FabricanteDpsCatalogo", 150));
            grid.Columns.Add(CriarColunaCentralizadaComTooltip(
                "Modelo sugerido ou equivalente técnico",
                "ModeloDpsCatalogo",
                310));
            return grid;
        }

        /// <summary>
        /// Read-only table for the main IDR of each panel. Configured, required and catalog
        /// currents sit side by side so they can be compared. The status column uses a tooltip for
        /// long compatibility messages.
        /// </summary>
        private System.Windows.Controls.DataGrid CriarDataGridIdrPrincipal()
        {
            System.Windows.Controls.DataGrid grid = CriarDataGridBelravel(false);
            grid.Columns.Clear();
            grid.FrozenColumnCount = 1;
            grid.IsReadOnly = true;
            grid.Columns.Add(CriarColunaCentralizada("Painel", "Painel", 150));
            grid.Columns.Add(CriarColunaCentralizada("Usar IDR", "IdrPrincipalStatusTexto", 90));
            grid.Columns.Add(CriarColunaCentralizada("Corrente configurada", "IdrPrincipalCorrenteTexto", 145));
            grid.Columns.Add(CriarColunaCentralizada("Corrente requerida", "CorrenteProtecaoAssociadaTexto", 145));
            grid.Columns.Add(CriarColunaCentralizada("Corrente catálogo", "CorrenteIdrCatalogoTexto", 135));
            grid.Columns.Add(CriarColunaCentralizada("Sensibilidade", "IdrPrincipalSensibilidadeTexto", 120));
            grid.Columns.Add(CriarColunaCentralizada("Polos req./cat.", "PolosIdrNecessariosTexto", 105));
            grid.Columns.Add(CriarColunaCentralizada("Tensão aplicada", "TensaoIdrAplicadaTexto", 125));
            grid.Columns.Add(CriarColunaCentralizada("Tipo/classe requerida", "TipoClasseIdrRequeridaTexto", 170));
            grid.Columns.Add(CriarColunaCentralizada("Fabricante sugerido", "FabricanteIdrCatalogo", 135));
            grid.Columns.Add(CriarColunaCentralizadaComTooltip(
                "Modelo sugerido ou equivalente técnico",
                "ModeloIdrCatalogoTexto",
                250));
            grid.Columns.Add(CriarColunaCentralizadaComTooltip("Status", "StatusCompatibilidadeIdrTexto", 320));
            return grid;
        }

        /// <summary>
        /// Read-only table for terminal-circuit IDRs. Two columns are frozen so that the panel and
        /// circuit stay visible while scrolling. The circuit column is built by CriarColunaCircuito
        /// instead of the plain centred column helper.
        /// </summary>
        private System.Windows.Controls.DataGrid CriarDataGridIdrCircuitosTerminais()
        {
            System.Windows.Controls.DataGrid grid = CriarDataGridBelravel(false);
            grid.Columns.Clear();
            grid.FrozenColumnCount = 2;
            grid.IsReadOnly = true;
            grid.Columns.Add(CriarColunaCentralizada("Painel", "Painel", 120));
            grid.Columns.Add(CriarColunaCircuito("Circuito", "Circuito", 80));
            grid.Columns.Add(CriarColunaCentralizadaComTooltip("Descrição", "Descricao", 280));
            grid.Columns.Add(CriarColunaCentralizada("Usar IDR", "IdrCircuitoUsoTexto", 85));
            grid.Columns.Add(CriarColunaCentralizada("Modo / grupo", "IdrCircuitoModoTexto", 125));
            grid.Columns.Add(CriarColunaCentralizada("Corrente requerida", "IdrCircuitoCorrenteRequeridaTexto", 125));
            grid.Columns.Add(CriarColunaCentralizada("Sensibilidade", "IdrTtTexto", 110));
            grid.Columns.Add(CriarColunaCentralizada("Tipo / classe", "IdrCircuitoClasseTexto", 155));
            grid.Columns.Add(CriarColunaCentralizada("Polos", "IdrCircuitoPolosTexto", 75));
            grid.Columns.Add(CriarColunaCentralizada("Tensão", "IdrCircuitoTensaoTexto", 90));
            grid.Columns.Add(CriarColunaCentralizada("Fabricante sugerido", "IdrCircuitoFabricanteTexto", 135));
            grid.Columns.Add(CriarColunaCentralizadaComTooltip(
                "Modelo sugerido ou equivalente técnico",
                "IdrCircuitoModeloTexto",
                250));
            grid.Columns.Add(CriarColunaCentralizadaComTooltip("Status", "IdrCircuitoStatusTexto", 280));
            return grid;
        }
    }
}
