using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace EvviLin.Commands;

internal sealed partial class DimensionamentoCircuitosWindow
{
    // Estado separado dos objetos exibidos. Alterar a curva marca a preferência para o próximo
    // recálculo, mas a própria seleção do usuário não deve ser apagada pelo recálculo automático.
    private static Dictionary<string, BelravelPreferenciaProtecaoCircuito> CapturarPreferenciasProtecao(
        IEnumerable<BelravelCurtoCircuitoItem> alimentadores,
        IEnumerable<BelravelCurtoCircuitoItem> circuitos)
    {
        // Keys compare without regard to case, so the same key differing only in letter case maps
        // to one preference. When an item appears both as a feeder and as a circuit, the later one
        // (from circuitos) wins.
        var resultado = new Dictionary<string, BelravelPreferenciaProtecaoCircuito>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in (alimentadores ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())
                 .Concat(circuitos ?? Enumerable.Empty<BelravelCurtoCircuitoItem>()))
        {
            if (item is null)
                continue;

            // Items that produce no key (null, empty or whitespace) are skipped, so they never
            // carry a preference across a recalculation.
            var chave = ChavePreferenciaProtecao(item);

            if (string.IsNullOrWhiteSpace(chave))
                continue;

            // A null curve or model is stored as "Automático". After restoring, an item that had
            // no choice therefore gets "Automático" instead of null.
            resultado[chave] = new BelravelPreferenciaProtecaoCircuito
            {
                Curva = item.AlterarCurva ?? "Automático",
                Fabricante = "Automático",
                Modelo = item.AlterarModelo ?? "Automático"
            };
        }

        return resultado;
    }

    /// <summary>
    /// This must run on freshly calculated items and before ReaplicarDisjuntoresCompativeis;
    /// otherwise the catalogue selection would ignore the user's curve/model. Items with no stored
    /// preference keep whatever the calculation produced.
    /// </summary>
    private static void RestaurarPreferenciasProtecao(
        IEnumerable<BelravelCurtoCircuitoItem> itens,
        IDictionary<string, BelravelPreferenciaProtecaoCircuito> preferencias)
    {
        // A null dictionary means there is nothing to restore. A null item list is treated as
        // empty.
        if (preferencias is null)
            return;

        foreach (var item in itens ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())
        {
            if (item is null)
                continue;

            var chave = ChavePreferenciaProtecao(item);

            if (string.IsNullOrWhiteSpace(chave))
                continue;

            if (!preferencias.TryGetValue(chave, out var preferencia) || preferencia is null)
                continue;

            item.AlterarCurva = preferencia.Curva;
            // The manufacturer is forced back to "Automático" even when a model is restored, so
            // ReaplicarDisjuntoresCompativeis chooses it again.
            item.AlterarFabricante = "Automático";
            item.AlterarModelo = preferencia.Modelo;
        }
    }

    /// <summary>
    /// The order of steps matters. Preferences are captured from the previous results before those
    /// results are replaced. They are restored onto the new results, then breakers are reapplied,
    /// then earthing is verified, then RCDs are applied, then selectivity is computed. Each step
    /// reads what the one before it wrote.
    /// </summary>
    private void RecalcularCurtoCircuitos()
    {
        // O fabricante não é uma escolha livre do projetista na janela Dimensionamento.
        // Ele nasce da compatibilidade exata entre as premissas de cálculo e o catálogo
        // carregado, inclusive quando o comando não possui preferência anterior. Se o usuário
        // alterar Aui, In, tensão, fase ou Icu, este recálculo reaplica a regra e replaça o
        // fabricante/modelo para a combinação que permanece homologada.
        var preferencias = CapturarPreferenciasProtecao(_curtosAlimentadores, _curtosCircuitos);

        // This runs before the services are called, because the consolidated general feeders are
        // passed to BelravelSelectividadeService further down.
        AtualizarAlimentadoresGeraisConsolidados();

        _curtosAlimentadores = BelravelCurtoCircuitoService.CalcularAlimentadores(
            _doc,
            _itens,
            _curtosPaineis,
            _aterramento);

        if (_gridCurtoAlimentadores is not null)
            _gridCurtoAlimentadores.ItemsSource = _curtosAlimentadores;

        if (_gridAterramentoAlimentadores is not null)
            _gridAterramentoAlimentadores.ItemsSource = _curtosAlimentadores;

        _curtosCircuitos = BelravelCurtoCircuitoService.Calcular(
            _doc,
            _itens,
            _curtosPaineis,
            _aterramento);

        // The effective study level is applied before preferences are restored, so a restored
        // curve/model is not overwritten by this step.
        AplicarNivelEstudoEfetivoNosResultados();

        // Reaplica somente o que o usuário alterou conscientemente: curva B/C/D ou modelo.
        RestaurarPreferenciasProtecao(_curtosAlimentadores, preferencias);
        RestaurarPreferenciasProtecao(_curtosCircuitos, preferencias);

        // A proteção deve ser reaplicada antes do cálculo de aterramento: a janela Aterramento
        // calcula Zs × Ia exclusivamente a partir desta seleção persistida em cada resultado.
        BelravelDispositivoCatalogoService.ReaplicarDisjuntoresCompativeis(_doc, _curtosAlimentadores, _curtosCircuitos);

        if (_gridProtecaoDisjuntores is not null)
        {
            // A new combined list is built each time, so the protection grid always gets a new
            // ItemsSource reference that holds both feeders and circuits.
            _gridProtecaoDisjuntores.ItemsSource = _curtosAlimentadores
                .Concat(_curtosCircuitos)
                .ToList();
        }

        BelravelAterramentoService.AplicarVerificacaoAterramento(
            _curtosAlimentadores,
            _itens,
            _aterramento,
            _configuracoesDps);

        // Earthing is verified after the protection selection, because Zs × Ia depends on the
        // breaker chosen from the catalogue.
        BelravelAterramentoService.AplicarVerificacaoAterramento(
            _curtosCircuitos,
            _itens,
            _aterramento,
            _configuracoesDps);

        // Esta função só roda depois de o cálculo final de Icc/tempo/aterramento ter sido aplicado
        // em ambas as coleções. Ela sincroniza "Novo iDR selecionado" com os resultados exibidos
        // depois da troca/remoção do dispositivo no catálogo, garantindo que a exportação consulte
        // exatamente a mesma seleção e possa restaurar o circuito corretamente.
        BelravelDispositivoCatalogoService.AplicarIdrsCircuitosCompativeis(_doc, _curtosAlimentadores, _configuracoesDps);
        // Feeders receive _configuracoesDps and terminal circuits receive null. Keep the arguments
        // distinct when changing this call.
        BelravelDispositivoCatalogoService.AplicarIdrsCircuitosCompativeis(_doc, _curtosCircuitos, null);

        // This runs after the RCDs are applied, so the selected catalogue entry on _itens matches
        // the displayed results.
        BelravelProtecaoIdrService.SincronizarCatalogoSelecionado(_itens, _curtosCircuitos);

        BelravelAterramentoService.AtualizarResumosAterramento(
            _aterramento,
            _curtosAlimentadores,
            _curtosCircuitos);

        if (_gridCurtoCircuitos is not null)
            _gridCurtoCircuitos.ItemsSource = _curtosCircuitos;

        if (_gridAterramentoCircuitos is not null)
            _gridAterramentoCircuitos.ItemsSource = _curtosCircuitos;

        if (_gridIdrCircuitosTerminais is not null)
            _gridIdrCircuitosTerminais.ItemsSource = _curtosCircuitos;

        // A cascata/seletividade usa resultados finais de proteção.
        _seletividades = BelravelSelectividadeService.Calcular(
            _doc,
            _itens,
            _curtosAlimentadores.Concat(_curtosCircuitos),
            _alimentadoresGeraisConsolidados,
            _curtosPaineis);

        if (_gridSeletividade is not null)
            _gridSeletividade.ItemsSource = _seletividades;

        if (_gridCascata is not null)
            _gridCascata.ItemsSource = _seletividades;

        // This runs last, after every grid has its new ItemsSource, so column visibility applies
        // to the current results.
        AtualizarVisibilidadeColunasCurtoPorNivel();

        AtualizarVisaoGeral();
    }

    /// <summary>
    /// This path does not recompute short circuits and does not capture or restore preferences. It
    /// reuses the current results and the values the user just edited. Any exception is swallowed,
    /// so a failed step leaves the grids showing partially updated data.
    /// </summary>
    private void ReaplicarProtecaoAposEdicao()
    {
        try
        {
            // O resultado do catálogo separa catálogo, fator NBR e valor efetivo. O fabricante
            // continua aparecendo e sendo persistido, mas nunca conduz a seleção livremente:
            // sempre é derivado da compatibilidade exata entre modelo + In + tensão + fase + Icu.
            // Assim, alterar In/Aui/Icu durante a edição não deixa o fabricante anterior grudado
            // a um equipamento incompatível.
            BelravelDispositivoCatalogoService.ReaplicarDisjuntoresCompativeis(_doc, _curtosAlimentadores, _curtosCircuitos);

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

            // A cascata/seletividade usa os resultados finais de Curto-Circuito como fonte.
            // Sem recalcular estas linhas, os disjuntores no painel do Curto acompanham o
            // modelo reaplicado, mas Seletividade e Cascata continuam mostrando o modelo
            // anterior. Reaplicar o serviço aqui mantém todas as telas BELRAVEL usando o mesmo
            // disjuntor/curva/Icu selecionados.
            _seletividades = BelravelSelectividadeService.Calcular(
                _doc,
                _itens,
                _curtosAlimentadores.Concat(_curtosCircuitos),
                _alimentadoresGeraisConsolidados,
                _curtosPaineis);

            // Reatribui as coleções das DataGrids após editar campos dos objetos abaixo.
            // Em WPF, manter a mesma referência de ItemsSource pode reutilizar containers
            // já materializados e impedir que propriedades calculadas/escutadas por terceiros
            // sejam atualizadas visualmente sem fechar a janela.
            if (_gridSeletividade is not null)
                _gridSeletividade.ItemsSource = _seletividades;

            if (_gridCascata is not null)
                _gridCascata.ItemsSource = _seletividades;

            if (_gridProtecaoDisjuntores is not null)
            {
                _gridProtecaoDisjuntores.ItemsSource = _curtosAlimentadores
                    .Concat(_curtosCircuitos)
                    .ToList();

                // Refresh is called even though the ItemsSource was just reassigned. Failures here
                // are ignored so the remaining grids still refresh.
                try { _gridProtecaoDisjuntores.Items.Refresh(); } catch { }
            }

            try { _gridCurtoAlimentadores?.Items.Refresh(); } catch { }
            try { _gridCurtoCircuitos?.Items.Refresh(); } catch { }
            try { _gridAterramentoAlimentadores?.Items.Refresh(); } catch { }
            try { _gridAterramentoCircuitos?.Items.Refresh(); } catch { }
            // _gridAterramento is only refreshed here and is never given a new ItemsSource in this
            // file.
            try { _gridAterramento?.Items.Refresh(); } catch { }
            try { _gridSeletividade?.Items.Refresh(); } catch { }
            try { _gridCascata?.Items.Refresh(); } catch { }

            // The overview is updated after every grid has refreshed, so it reflects the reapplied
            // selection.
            AtualizarVisaoGeral();
        }
        catch
        {
            // A edição do DataGrid não deve interromper o uso da janela caso um cálculo
            // secundário encontre algum cenário inesperado durante a conversão do valor.
        }
    }

    private static DataGridTemplateColumn CriarColunaComboProtecaoDinamico(
        string titulo,
        string propriedadeSelecionada,
        string propriedadeItens,
        double largura)
    {
        var combo = new FrameworkElementFactory(typeof(ComboBox));
        // The item list is bound per row (propriedadeItens), so each row offers only the models
        // that fit its own item.
        combo.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding(propriedadeItens));
        combo.SetBinding(Selector.SelectedItemProperty, new System.Windows.Data.Binding(propriedadeSelecionada)
        {
            Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
        });
        combo.SetValue(Control.BackgroundProperty, Brushes.White);
        combo.SetValue(Control.ForegroundProperty, Brushes.Black);
        combo.SetValue(Control.BorderBrushProperty, BelravelBrush(34, 211, 238));
        combo.SetValue(Control.BorderThicknessProperty, new Thickness(2));
        combo.SetValue(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        combo.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
        combo.SetValue(Control.FontWeightProperty, FontWeights.SemiBold);

        var template = new DataTemplate { VisualTree = combo };

        // The same template is used for display and editing, so the ComboBox is visible without
        // first entering edit mode.
        return new DataGridTemplateColumn
        {
            Header = titulo,
            CellTemplate = template,
            CellEditingTemplate = template,
            Width = new DataGridLength(largura),
            IsReadOnly = false,
            CellStyle = CriarEstiloCelulaEditavel()
        };
    }

    private void CurvaProtecao_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var comboBox = sender as ComboBox;

        // A non-null comboBox is required, and while a deferred recalculation is still pending,
        // further selection changes are dropped. This prevents the recalculation's own ItemsSource
        // reassignment and Items.Refresh from re-entering the handler and queuing a second pass.
        if (comboBox is null || _atualizacaoCurvaProtecaoAgendada)
            return;

        // SelectionChanged também ocorre durante o desenho inicial das células.
        // Processar esse evento sem edição real pode confirmar uma edição antiga,
        // chamar BeginEdit/PrepareContainerForEdit fora de um ciclo de renderização
        // e impedir que novas linhas do painel recebam o ComboBox interativo.
        //
        // Aceita somente interação do usuário: ComboBox com foco (teclado) ou com a lista aberta.
        if (!comboBox.IsKeyboardFocusWithin && !comboBox.IsDropDownOpen)
            return;

        // This flag is only cleared in the finally block of the dispatched callback, so an
        // exception thrown between here and BeginInvoke would leave every later curve change
        // ignored. Keep this stretch free of throwing calls.
        _atualizacaoCurvaProtecaoAgendada = true;

        // Em DataGridTemplateColumn, confirmar a edição ANTES do recálculo.
        try
        {
            // This pushes the chosen curve into AlterarCurva right away, so
            // ReaplicarProtecaoAposEdicao reads the new value even if the cell was never in edit
            // mode.
            comboBox.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateSource();
        }
        catch
        {
        }

        // The work is deferred to the dispatcher so SelectionChanged finishes and the DataGrid
        // leaves its current layout/edit pass before its ItemsSource is replaced.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Confirmar somente se realmente existir edição em andamento.
                _gridProtecaoDisjuntores?.CommitEdit(DataGridEditingUnit.Cell, true);
            }
            catch
            {
                // A seleção já atualizou a propriedade acima; se não havia edição,
                // o CommitEdit pode ser ignorado com segurança.
            }

            try
            {
                // This runs after UpdateSource and CommitEdit, so the catalogue reapplication,
                // earthing and selectivity all see the curve the user just picked.
                ReaplicarProtecaoAposEdicao();
            }
            finally
            {
                _atualizacaoCurvaProtecaoAgendada = false;
            }
        });
    }

    private DataGrid CriarDataGridProtecaoDisjuntores()
    {
        var grid = CriarDataGridBelravel();
        grid.Columns.Clear();
        // The first three columns (Tipo, Painel, Circuito) stay frozen while scrolling. Inserting
        // a column before them changes which columns are frozen.
        grid.FrozenColumnCount = 3;
        grid.IsReadOnly = false;

        grid.Columns.Add(CriarColunaCentralizada("Tipo", nameof(BelravelCurtoCircuitoItem.TipoCircuitoProtecao), 95));
        grid.Columns.Add(CriarColunaCentralizada("Painel", nameof(BelravelCurtoCircuitoItem.Painel), 125));
        grid.Columns.Add(CriarColunaCircuito("Circuito", nameof(BelravelCurtoCircuitoItem.Circuito), 85));
        grid.Columns.Add(CriarColunaCentralizada("In adotado", nameof(BelravelCurtoCircuitoItem.DisjuntorNominalTexto), 105));

        var curva = CriarComboSempreVisivel(System.Windows.HorizontalAlignment.Center);
        // These strings must match the values written by CapturarPreferenciasProtecao, where
        // "Automático" is the fallback.
        curva.SetValue(ItemsControl.ItemsSourceProperty, new[] { "Automático", "B", "C", "D" });
        curva.SetBinding(Selector.SelectedItemProperty, new System.Windows.Data.Binding(nameof(BelravelCurtoCircuitoItem.AlterarCurva))
        {
            Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
        });
        // The curve combo is disabled when the current model does not accept a B/C/D curve.
        curva.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding(nameof(BelravelCurtoCircuitoItem.CurvaBcdAplicavelNoModeloAtual))
        {
            Mode = System.Windows.Data.BindingMode.OneWay
        });
        // AddHandler on the factory attaches the handler to every generated ComboBox, including
        // ones recreated after an ItemsSource is reassigned.
        curva.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(CurvaProtecao_SelectionChanged));
        grid.Columns.Add(CriarColunaTemplateEditavel("Alterar curva", curva, 105));

        grid.Columns.Add(CriarColunaComboProtecaoDinamico("Modelo", nameof(BelravelCurtoCircuitoItem.AlterarModelo), nameof(BelravelCurtoCircuitoItem.OpcoesModeloProtecao), 210));
        grid.Columns.Add(CriarColunaCentralizada("Fabricante adotado", nameof(BelravelCurtoCircuitoItem.FabricanteDisjuntor), 150));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Modelo adotado", nameof(BelravelCurtoCircuitoItem.ModeloDisjuntorExibicao), 260));
        grid.Columns.Add(CriarColunaCentralizada("Curva real", nameof(BelravelCurtoCircuitoItem.CurvaCatalogoTexto), 90));

        grid.Columns.Add(CriarColunaCentralizada("Icn/Icu", nameof(BelravelCurtoCircuitoItem.CapacidadeInterrupcaoTexto), 90));

        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Status", nameof(BelravelCurtoCircuitoItem.StatusModeloProtecao), 260));

        // Evento em nível de grade: garante resposta mesmo quando o ComboBox está dentro
        // de um ContentPresenter/DataGridCell. O handler filtra pela coluna editada para
        // evitar recálculos desnecessários.
        grid.CellEditEnding += (_, e) =>
        {
            if (e is null || e.Column is null)
                return;

            var header = Convert.ToString(e.Column.Header, CultureInfo.CurrentCulture) ?? string.Empty;

            // The filter compares header text, so renaming the "Modelo" column header silently
            // disables the recalculation for model edits.
            if (!string.Equals(header, "Modelo", StringComparison.OrdinalIgnoreCase))
                return;

            // This is deferred so the cell commit finishes before the grids are rebound. Curve
            // changes take the SelectionChanged path instead.
            Dispatcher.BeginInvoke(() =>
            {
                ReaplicarProtecaoAposEdicao();
            });
        };

        return grid;
    }

    private DataGrid CriarDataGridCurtoCircuitos(bool permitirAlterarCurva = false)
    {
        var grid = CriarDataGridBelravel();
        grid.Columns.Clear();
        // The first two columns (Painel, Circuito) stay frozen.
        grid.FrozenColumnCount = 2;
        grid.IsReadOnly = true;

        // Mantém somente a curva do dispositivo e a verificação. As seleções
        // Alterar curva/Modelo e o valor adotado agora pertencem ao quadro "3.3 Proteção dos circuitos".

        grid.Columns.Add(CriarColunaCentralizada("Painel", nameof(BelravelCurtoCircuitoItem.Painel), 130));
        grid.Columns.Add(CriarColunaCircuito("Circuito", nameof(BelravelCurtoCircuitoItem.Circuito), 85));
        grid.Columns.Add(CriarColunaComTooltip("Descrição", nameof(BelravelCurtoCircuitoItem.Descricao), 210));
        grid.Columns.Add(CriarColunaCentralizada("Tensão", nameof(BelravelCurtoCircuitoItem.TensaoTexto), 90));
        grid.Columns.Add(CriarColunaCentralizada("Comprimento", nameof(BelravelCurtoCircuitoItem.ComprimentoTexto), 110));
        grid.Columns.Add(CriarColunaCentralizada("Seção F", nameof(BelravelCurtoCircuitoItem.SecaoTexto), 100));
        grid.Columns.Add(CriarColunaCentralizada("Seção N", nameof(BelravelCurtoCircuitoItem.SecaoNeutroTexto), 95));
        grid.Columns.Add(CriarColunaCentralizada("Seção PE", nameof(BelravelCurtoCircuitoItem.SecaoPeTexto), 95));

        grid.Columns.Add(CriarColunaCentralizada("Z painel", nameof(BelravelCurtoCircuitoItem.ZPainelTexto), 110));
        grid.Columns.Add(CriarColunaCentralizada("Z circuito", nameof(BelravelCurtoCircuitoItem.ZCircuitoTexto), 115));
        grid.Columns.Add(CriarColunaCentralizada("Z total", nameof(BelravelCurtoCircuitoItem.ZTotalTexto), 110));

        // Icc máximo na barra/origem da distribuição.
        // Não representa a Icc mínima de partida usada para seletividade/cascata.
        grid.Columns.Add(CriarColunaCentralizada("Icc máx. barramento", nameof(BelravelCurtoCircuitoItem.IccMaximaTexto), 135));

        // This is shown separately from "Icc máx. barramento", because the interrupting capacity
        // is checked against this value.
        grid.Columns.Add(CriarColunaCentralizada("Icc crítica Icn/Icu", nameof(BelravelCurtoCircuitoItem.IccCriticaInterrupcaoTexto), 150));

        grid.Columns.Add(CriarColunaCentralizada("F-F máx.", nameof(BelravelCurtoCircuitoItem.IccMaximaFfTexto), 105));
        grid.Columns.Add(CriarColunaCentralizada("F-F mín.", nameof(BelravelCurtoCircuitoItem.IccMinimaFfTexto), 105));
        grid.Columns.Add(CriarColunaCentralizada("F-N máx.", nameof(BelravelCurtoCircuitoItem.IccMaximaFnTexto), 105));
        grid.Columns.Add(CriarColunaCentralizada("F-N mín.", nameof(BelravelCurtoCircuitoItem.IccMinimaFnTexto), 105));
        grid.Columns.Add(CriarColunaCentralizada("F-PE máx.", nameof(BelravelCurtoCircuitoItem.IccMaximaFpeTexto), 105));
        grid.Columns.Add(CriarColunaCentralizada("F-PE mín.", nameof(BelravelCurtoCircuitoItem.IccMinimaFpeTexto), 105));

        // Esta é a linha-chave usada para iniciar a coordenação de seletividade/cascata.
        grid.Columns.Add(CriarColunaCentralizada("Icc mín. atuação", nameof(BelravelCurtoCircuitoItem.IccMinimaAtuacaoTexto), 125));

        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Qualidade Icc mín.", nameof(BelravelCurtoCircuitoItem.QualidadeIccMinimaTexto), 185));

        grid.Columns.Add(CriarColunaCentralizada("Curva do dispositivo", nameof(BelravelCurtoCircuitoItem.CurvaCatalogoTexto), 125));
        grid.Columns.Add(CriarColunaCentralizada("Icn/Icu", nameof(BelravelCurtoCircuitoItem.CapacidadeInterrupcaoTexto), 95));
        grid.Columns.Add(CriarColunaCentralizada("Fabricante sugerido", nameof(BelravelCurtoCircuitoItem.FabricanteDisjuntor), 135));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Modelo sugerido ou equivalente técnico", nameof(BelravelCurtoCircuitoItem.ModeloDisjuntorExibicao), 360));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Compatibilidade do modelo", nameof(BelravelCurtoCircuitoItem.StatusModeloProtecao), 250));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Fonte da proteção", nameof(BelravelCurtoCircuitoItem.FonteDadosProtecao), 145));

        // "Verificação" usa Icn/Icu com o valor do disjuntor (coluna "In" aqui).
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Verificação", nameof(BelravelCurtoCircuitoItem.ResultadoInterrupcao), 135));

        // Esta grade fica totalmente bloqueada para edição. O valor exibido aqui é o nominal do
        // dispositivo.
        grid.Columns.Add(CriarColunaCentralizada("In", nameof(BelravelCurtoCircuitoItem.DisjuntorNominalTexto), 90));

        // "Limite magnético": atuação eletromagnética instantânea do disjuntor (IEC 60898-1,
        // Tabela 2: B ⇒ 3In–5In; C ⇒ 5In–10In; D ⇒ 10In–20In).
        grid.Columns.Add(CriarColunaCentralizada("Limite magnético", nameof(BelravelCurtoCircuitoItem.CorrenteAtuacaoMagneticaTexto), 135));

        // This is the minimum short-circuit current divided by In. For example, 500 A / 16 A ≈
        // 31.3, which is above the 10In upper limit for curve C.
        grid.Columns.Add(CriarColunaCentralizada("Icc mín./In", nameof(BelravelCurtoCircuitoItem.RelacaoIccMinimaInTexto), 110));

        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Desligamento automático", nameof(BelravelCurtoCircuitoItem.ResultadoDesligamento), 235));

        grid.Columns.Add(CriarColunaCentralizada("Tipo", nameof(BelravelCurtoCircuitoItem.TipoCircuitoProtecao), 100));

        grid.Columns.Add(CriarColunaCentralizada("Tempo máximo", nameof(BelravelCurtoCircuitoItem.TempoMaximoDesligamentoTexto), 105));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Método", nameof(BelravelCurtoCircuitoItem.MetodoVerificacaoTempo), 150));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Verificação do tempo", nameof(BelravelCurtoCircuitoItem.ResultadoTempoDesligamento), 260));

        grid.Columns.Add(CriarColunaCentralizada("Esquema", nameof(BelravelCurtoCircuitoItem.EsquemaAterramento), 90));
        grid.Columns.Add(CriarColunaCentralizada("Zs TN", nameof(BelravelCurtoCircuitoItem.ZsTnTexto), 110));
        grid.Columns.Add(CriarColunaCentralizada("Zs × Ia (magn.)", nameof(BelravelCurtoCircuitoItem.ProdutoZsIaTexto), 125));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Verificação TN", nameof(BelravelCurtoCircuitoItem.ResultadoTn), 220));

        grid.Columns.Add(CriarColunaCentralizada("IDR TT", nameof(BelravelCurtoCircuitoItem.IdrTtTexto), 95));
        grid.Columns.Add(CriarColunaCentralizada("RA × IΔn", nameof(BelravelCurtoCircuitoItem.TensaoContatoTtTexto), 110));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Verificação TT", nameof(BelravelCurtoCircuitoItem.ResultadoTt), 260));

        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Tempo TT", nameof(BelravelCurtoCircuitoItem.ResultadoTempoTt), 280));

        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Fonte da proteção", nameof(BelravelCurtoCircuitoItem.FonteDadosProtecao), 175));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Status do cálculo", nameof(BelravelCurtoCircuitoItem.StatusTexto), 180));

        return grid;
    }

    private DataGrid CriarDataGridVisaoGeralPaineis()
    {
        var grid = CriarDataGridBelravel();
        grid.Columns.Clear();
        grid.FrozenColumnCount = 2;
        grid.IsReadOnly = true;
        grid.CanUserAddRows = false;
        grid.CanUserDeleteRows = false;

        grid.Columns.Add(CriarColunaCentralizada("Tipo", nameof(BelravelVisaoGeralPainelItem.Tipo), 120));
        grid.Columns.Add(CriarColunaCentralizada("Painel", nameof(BelravelVisaoGeralPainelItem.Painel), 135));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Alimentado por", nameof(BelravelVisaoGeralPainelItem.AlimentadoPor), 145));
        grid.Columns.Add(CriarColunaCircuito("Circuito de alimentação", nameof(BelravelVisaoGeralPainelItem.CircuitoAlimentacao), 145));
        grid.Columns.Add(CriarColunaCentralizada("Tensão", nameof(BelravelVisaoGeralPainelItem.Tensao), 90));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Disjuntor geral / alimentador", nameof(BelravelVisaoGeralPainelItem.Disjuntor), 330));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("IDR principal", nameof(BelravelVisaoGeralPainelItem.IdrPrincipal), 360));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("DPS", nameof(BelravelVisaoGeralPainelItem.Dps), 410));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Condutor de alimentação", nameof(BelravelVisaoGeralPainelItem.CondutorAlimentador), 360));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Aterramento", nameof(BelravelVisaoGeralPainelItem.Aterramento), 105));

        return grid;
    }

    private DataGrid CriarDataGridVisaoGeralCircuitos()
    {
        var grid = CriarDataGridBelravel();
        grid.Columns.Clear();
        // The first three columns (Tipo, Painel, Circuito) stay frozen.
        grid.FrozenColumnCount = 3;
        grid.IsReadOnly = true;
        grid.CanUserAddRows = false;
        grid.CanUserDeleteRows = false;
        // The fixed row height of 32 and header height of 34 apply to this grid only.
        grid.RowHeight = 32;
        grid.ColumnHeaderHeight = 34;

        grid.Columns.Add(CriarColunaCentralizada("Tipo", nameof(BelravelVisaoGeralCircuitoItem.Tipo), 95));
        grid.Columns.Add(CriarColunaCentralizada("Painel", nameof(BelravelVisaoGeralCircuitoItem.Painel), 115));
        grid.Columns.Add(CriarColunaCircuito("Circuito", nameof(BelravelVisaoGeralCircuitoItem.Circuito), 80));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Destino", nameof(BelravelVisaoGeralCircuitoItem.Destino), 120));
        grid.Columns.Add(CriarColunaComTooltip("Descrição / uso", nameof(BelravelVisaoGeralCircuitoItem.Descricao), 235));
        grid.Columns.Add(CriarColunaCentralizada("Tensão", nameof(BelravelVisaoGeralCircuitoItem.Tensao), 80));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Disjuntor", nameof(BelravelVisaoGeralCircuitoItem.Disjuntor), 300));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("IDR", nameof(BelravelVisaoGeralCircuitoItem.Idr), 300));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Condutores", nameof(BelravelVisaoGeralCircuitoItem.Condutores), 245));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Cabo / método", nameof(BelravelVisaoGeralCircuitoItem.CaboMetodo), 290));

        grid.Columns.Add(CriarColunaCentralizada("Percurso total", nameof(BelravelVisaoGeralCircuitoItem.Comprimento), 115));

        return grid;
    }
}
