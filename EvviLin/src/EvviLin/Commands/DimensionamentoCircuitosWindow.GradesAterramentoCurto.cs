/*
 * Builds the WPF grids for the grounding and short-circuit tabs of a Revit circuit-sizing window.
 * It also keeps short-circuit results in line with the study level. The grounding grid mixes
 * editable combo and text columns with read-only computed columns. It subscribes to each existing
 * grounding item so that edits to scheme, RA, IΔn, UL or result rerun AtualizarGradeAterramento,
 * and it runs that refresh once while building. The short-circuit grids are read-only views.
 * RecalcularCurtoPaineis recomputes panel results through a service, stamps the study level taken
 * from the first source onto panel, feeder and circuit items, then rebinds the panel grid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Binding = System.Windows.Data.Binding;

namespace EvviLin.Commands;

internal sealed partial class DimensionamentoCircuitosWindow : Window
{
    // -------------------------------------------------------
    // ATERRAMENTO
    // -------------------------------------------------------

    private DataGrid CriarDataGridAterramento()
    {
        DataGrid grid = CriarDataGridBelravel(autoGenerateColumns: false);
        // Clearing makes the grid hold only the columns added below, whatever the shared factory
        // set up.
        grid.Columns.Clear();

        // Layout oficial da aba Aterramento: 12 colunas.
        // Colunas 1 e 2 ficam fixas para manter a rastreabilidade.
        grid.FrozenColumnCount             = 2;
        // The grid as a whole is editable. Computed columns are locked one by one through their
        // own IsReadOnly, so only Esquema, the PEN point and RA/IΔn/UL accept input.
        grid.IsReadOnly                    = false;

        grid.Columns.Add(CriarColunaCentralizada("Painel de origem", nameof(BelravelAterramentoItem.PainelOrigem), 135));

        grid.Columns.Add(CriarColunaCentralizada("Painel de destino", nameof(BelravelAterramentoItem.PainelDestino), 135));

        // The same ComboBox style is used as both display and editing style, so the scheme cell
        // looks the same whether or not it is in edit mode.
        Style editorCelulaAterramento = new Style(typeof(ComboBox));
        editorCelulaAterramento.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        editorCelulaAterramento.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        editorCelulaAterramento.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        editorCelulaAterramento.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch));
        editorCelulaAterramento.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
        editorCelulaAterramento.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
        editorCelulaAterramento.Setters.Add(new Setter(Control.BorderBrushProperty, BelravelBrush(34, 211, 238)));
        editorCelulaAterramento.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
        editorCelulaAterramento.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));

        // Selection is pushed to the item on every change rather than on commit. That immediately
        // raises the item's PropertyChanged for Esquema, which the handler further down uses to
        // refresh the grid.
        var colunaEsquema = new DataGridComboBoxColumn
        {
            Header = "Esquema",
            Width = 95,
            ItemsSource = new[] { "TN-S", "TN-C", "TN-C-S", "TT", "IT" },
            ElementStyle = editorCelulaAterramento,
            EditingElementStyle = editorCelulaAterramento,
            CellStyle = CriarEstiloCelulaEditavel(),
            SelectedItemBinding = new Binding(nameof(BelravelAterramentoItem.Esquema))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            }
        };
        grid.Columns.Add(colunaEsquema);

        // Garante abertura imediata do combobox ao clicar para edição das células ponto de separação PEN e Esquema.
        grid.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Walks up the visual/logical tree from whatever element was clicked until it reaches
            // the owning DataGridCell. A click outside any cell ends with null and returns early.
            DependencyObject? origem = e.OriginalSource as DependencyObject;
            while (origem is not null && origem is not DataGridCell)
                origem = WindowInputHelper.ObterPaiVisualOuLogico(origem);

            // Read-only cells, such as the computed columns, are ignored, so only editable cells
            // get the combo-opening behaviour.
            if (origem is not DataGridCell celula || celula.IsReadOnly || celula.Column?.IsReadOnly == true)
                return;

            // Second walk from the click source, stopping at the cell or row boundary. It records
            // whether the click landed inside a ComboBox, in which case the combo handles its own
            // drop-down.
            DependencyObject? cursor = e.OriginalSource as DependencyObject;
            bool clicouNoCombo = false;
            while (cursor is not null)
            {
                if (cursor is ComboBox)
                {
                    clicouNoCombo = true;
                    break;
                }

                if (cursor is DataGridCell || cursor is DataGridRow)
                    break;

                cursor = WindowInputHelper.ObterPaiVisualOuLogico(cursor);
            }

            // Deferred at Input priority so the DataGrid has processed the click and can have
            // switched the cell into edit mode before IsEditing is checked.
            Dispatcher.BeginInvoke(() =>
            {
                if (!celula.IsEditing)
                    return;

                // When the click hit the cell but not its combo, the combo is focused and its
                // drop-down opened, so one click is enough to start choosing a value.
                if (!clicouNoCombo)
                {
                    e.Handled = true;
                    if (celula.Content is ComboBox comboSemFoco)
                    {
                        comboSemFoco.Focus();
                        comboSemFoco.IsDropDownOpen = true;
                    }
                    return;
                }
            }, System.Windows.Threading.DispatcherPriority.Input);
        };

        // --- Coluna 4: Ponto de separação PEN ---
        List<string> pontosSeparacaoPen = new List<string>();
        try
        {
            HashSet<ElementId> idsPaineisSistema = new HashSet<ElementId>();
            foreach (ElectricalSystem sistemaPenD in new FilteredElementCollector(_doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>())
            {
                try
                {
                    FamilyInstance? origemSistemaPenD = sistemaPenD?.BaseEquipment;
                    if (origemSistemaPenD is not null)
                        idsPaineisSistema.Add(origemSistemaPenD.Id);
                }
                catch { }
            }

            foreach (FamilyInstance painelObj in new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .WhereElementIsNotElementType()
                .OfType<FamilyInstance>()
                .ToList())
            {
                if (painelObj is null) continue;
                string nomePainelPen = string.Empty;
                foreach (string nomeParamPen in new[] { "Nome do painel", "Nome do Painel", "Panel Name", "Marca", "Mark" })
                {
                    try
                    {
                        Parameter? pPen = painelObj.LookupParameter(nomeParamPen);
                        string valorPen = pPen is null ? string.Empty : (pPen.AsString() ?? pPen.AsValueString() ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(valorPen)) { nomePainelPen = valorPen; break; }
                    }
                    catch { }
                }
                if (string.IsNullOrWhiteSpace(nomePainelPen))
                    nomePainelPen = (painelObj.Name ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(nomePainelPen)) continue;
                string chaveOrigemPen = NormalizarChavePainelQueda(nomePainelPen + " " + (painelObj.Name ?? string.Empty));
                bool ehOrigemDoSistemaEletrico = idsPaineisSistema.Contains(painelObj.Id);
                bool ehNomeDeMedidor = chaveOrigemPen.Contains("MED")
                                     || chaveOrigemPen.Contains("MEDIDOR")
                                     || chaveOrigemPen.Contains("MEDICAO")
                                     || chaveOrigemPen.Contains("QDC")
                                     || chaveOrigemPen.Contains("QGBT")
                                     || chaveOrigemPen.Contains("QUADRO")
                                     || chaveOrigemPen.Contains("PAINEL")
                                     || chaveOrigemPen.Contains("PANEL")
                                     || chaveOrigemPen.Contains("MDB");

                if (!ehOrigemDoSistemaEletrico && !ehNomeDeMedidor)
                    continue;

                if (!pontosSeparacaoPen.Any(x => string.Equals(x, nomePainelPen, StringComparison.OrdinalIgnoreCase)))
                    pontosSeparacaoPen.Add(nomePainelPen);
            }

            pontosSeparacaoPen = pontosSeparacaoPen
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch { }

        // The PEN point combo is built from a factory because the column is a template column. Its
        // items come from each row's PontosSeparacaoDisponiveis, not from a shared list.
        var pontoCombo = new FrameworkElementFactory(typeof(ComboBox));
        pontoCombo.SetValue(FrameworkElement.HeightProperty, 28.0);
        pontoCombo.SetValue(Control.BackgroundProperty, Brushes.White);
        pontoCombo.SetValue(Control.ForegroundProperty, Brushes.Black);

        // Borda ciano BELRAVEL destaca o campo editável.
        pontoCombo.SetValue(Control.BorderBrushProperty, BelravelBrush(34, 211, 238));
        pontoCombo.SetValue(Control.BorderThicknessProperty, new Thickness(1.5));
        pontoCombo.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center);
        pontoCombo.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
        pontoCombo.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        pontoCombo.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        pontoCombo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(BelravelAterramentoItem.PontosSeparacaoDisponiveis)));
        pontoCombo.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(BelravelAterramentoItem.PontoSeparacaoPen))
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        // One-way binding enables the combo only while the row's EhTnCs is true. For other rows it
        // stays visible but cannot be changed.
        pontoCombo.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(BelravelAterramentoItem.EhTnCs)) { Mode = BindingMode.OneWay });

        DataTemplate templatePontoPen = new DataTemplate { VisualTree = pontoCombo };

        var ponto = new DataGridTemplateColumn
        {
            Header = "Ponto de separação PEN",
            Width = 175,
            CellTemplate = templatePontoPen,
            CellEditingTemplate = templatePontoPen
        };

        grid.Columns.Add(ponto);
        // Three text styles follow. The first centres read-only text columns. The TextBox style is
        // the editing look for RA, IΔn and UL. The last is their display look, with black text.
        Style estiloTextoCentralizadoAterramento = new Style(typeof(TextBlock));
        estiloTextoCentralizadoAterramento.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
        estiloTextoCentralizadoAterramento.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        estiloTextoCentralizadoAterramento.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));

        Style estiloEdicaoCentralizadaAterramento = new Style(typeof(TextBox));
        estiloEdicaoCentralizadaAterramento.Setters.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Center));
        estiloEdicaoCentralizadaAterramento.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        estiloEdicaoCentralizadaAterramento.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        estiloEdicaoCentralizadaAterramento.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
        estiloEdicaoCentralizadaAterramento.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
        estiloEdicaoCentralizadaAterramento.Setters.Add(new Setter(Control.BorderBrushProperty, BelravelBrush(34, 211, 238)));
        estiloEdicaoCentralizadaAterramento.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));

        Style tempCenterStyle = new Style(typeof(TextBlock));
        tempCenterStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
        tempCenterStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        tempCenterStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        tempCenterStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.Black));

        // Thin wrapper over CriarColunaCentralizada, used for the U0 column and the three editable
        // numeric columns.
        Func<string, string, double, DataGridTextColumn> criarTT = (header, prop, width) => CriarColunaCentralizada(header, prop, width);

        var colunaU0 = criarTT("U0 automático (V)", nameof(BelravelAterramentoItem.U0V), 110);
        // U0 is derived by the item, so its column is locked even though the grid allows editing.
        colunaU0.IsReadOnly = true;
        grid.Columns.Add(colunaU0);
        // Conductor texts can exceed the 185-unit width. The helper cell style shows them in a
        // wrapped tooltip on hover.
        var colunaPenDeAte = new DataGridTextColumn { Header = "Condutores antes", Width = 185, IsReadOnly = true, ElementStyle = estiloTextoCentralizadoAterramento, Binding = new Binding(nameof(BelravelAterramentoItem.EntradaCondutoresTexto)), CellStyle = CriarEstiloCelulaComTooltipQuebrado(nameof(BelravelAterramentoItem.EntradaCondutoresTexto)) };
        var colunaPenPara = new DataGridTextColumn { Header = "Condutores depois", Width = 185, IsReadOnly = true, ElementStyle = estiloTextoCentralizadoAterramento, Binding = new Binding(nameof(BelravelAterramentoItem.SaidaCondutoresTexto)), CellStyle = CriarEstiloCelulaComTooltipQuebrado(nameof(BelravelAterramentoItem.SaidaCondutoresTexto)) };
        var colunaTopologia = new DataGridTextColumn { Header = "Configuração N / PE / PEN", Width = 300, IsReadOnly = true, ElementStyle = estiloTextoCentralizadoAterramento, Binding = new Binding(nameof(BelravelAterramentoItem.StatusTopologia)) };
        var estiloTopologia = new Style(typeof(DataGridCell));
        estiloTopologia.Setters.Add(new Setter(ToolTipService.ToolTipProperty, BelravelTooltipWrapHelper.CriarBinding(nameof(BelravelAterramentoItem.StatusTopologia))));
        // ShowDuration is in milliseconds, so the topology tooltip stays up for 60 seconds, long
        // enough to read long status text.
        estiloTopologia.Setters.Add(new Setter(ToolTipService.ShowDurationProperty, 60000));
        colunaTopologia.CellStyle = estiloTopologia;
        grid.Columns.Add(colunaPenDeAte);
        grid.Columns.Add(colunaPenPara);
        grid.Columns.Add(colunaTopologia);

        DataGridTextColumn colunaRa = criarTT("RA informada (Ω)", nameof(BelravelAterramentoItem.RaOhm), 120);
        DataGridTextColumn colunaIdr = criarTT("IΔn (mA)", nameof(BelravelAterramentoItem.IdrMa), 95);
        DataGridTextColumn colunaUl = criarTT("UL (V)", nameof(BelravelAterramentoItem.UlV), 80);

        foreach (var col in new[] { colunaRa, colunaIdr, colunaUl })
        {
            // Each editable numeric column receives its own CriarEstiloCelulaEditavel instance
            // plus the shared display and editing text styles.
            col.CellStyle = CriarEstiloCelulaEditavel();
            col.ElementStyle = tempCenterStyle;
            col.EditingElementStyle = estiloEdicaoCentralizadaAterramento;
        }

        grid.Columns.Add(colunaRa);
        grid.Columns.Add(colunaIdr);
        grid.Columns.Add(colunaUl);

        // Single refresh path for the grounding grid, used both by the change handler below and
        // once right after the handlers are attached.
        Action atualizarCamposTt = () =>
        {
            AtualizarGradeAterramento();
        };

        // Only items already in _aterramento when the grid is built get this handler. A null
        // collection is treated as empty and null entries are skipped.
        foreach (var ob in (_aterramento ?? new ObservableCollection<BelravelAterramentoItem>()).Where(x => x is not null))
            ob.PropertyChanged += (_, e) =>
            {
                // Refresh reacts only to the inputs (scheme, RA, IΔn, UL) and to Resultado.
                // Changes to other properties, such as the PEN point, do not trigger it.
                if (e.PropertyName == nameof(BelravelAterramentoItem.Esquema) ||
                    e.PropertyName == nameof(BelravelAterramentoItem.RaOhm) ||
                    e.PropertyName == nameof(BelravelAterramentoItem.IdrMa) ||
                    e.PropertyName == nameof(BelravelAterramentoItem.UlV) ||
                    e.PropertyName == nameof(BelravelAterramentoItem.Resultado))
                    atualizarCamposTt();
            };

        // Runs the refresh once at build time, so the values shown reflect the current items
        // before any edit happens.
        atualizarCamposTt();

        Style estiloTextoEsquerdaAterramento = new Style(typeof(TextBlock));
        estiloTextoEsquerdaAterramento.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left));
        estiloTextoEsquerdaAterramento.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        estiloTextoEsquerdaAterramento.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        estiloTextoEsquerdaAterramento.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0)));

        // Star width lets the result column take all remaining space. MinWidth 420 keeps long
        // verdicts readable when the window is narrow, with the full text also in a 60-second
        // tooltip.
        var colunaResultadoAterramento = new DataGridTextColumn
        {
            Header = "Resultado",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 420,
            IsReadOnly = true,
            ElementStyle = estiloTextoEsquerdaAterramento,
            Binding = new Binding(nameof(BelravelAterramentoItem.Resultado))
        };
        Style estiloResultadoAterramento = new Style(typeof(DataGridCell));
        estiloResultadoAterramento.Setters.Add(new Setter(ToolTipService.ToolTipProperty, BelravelTooltipWrapHelper.CriarBinding(nameof(BelravelAterramentoItem.Resultado))));
        estiloResultadoAterramento.Setters.Add(new Setter(ToolTipService.ShowDurationProperty, 60000));
        colunaResultadoAterramento.CellStyle = estiloResultadoAterramento;
        grid.Columns.Add(colunaResultadoAterramento);
        return grid;
    }

    // -------------------------------------------------------
    // CURTO-CIRCUITO — GRIDS
    // -------------------------------------------------------

    private DataGrid CriarDataGridFonteCurto()
    {
        // Source grid is display only. The first column, the source panel, stays frozen while the
        // other fourteen scroll horizontally.
        var grid = CriarDataGridBelravel(autoGenerateColumns: false);
        grid.Columns.Clear();
        grid.FrozenColumnCount             = 1;
        grid.IsReadOnly                    = true;

        grid.Columns.Add(CriarColunaCentralizada("Painel de origem", nameof(BelravelFonteCurtoItem.Painel), 170));
        grid.Columns.Add(CriarColunaCentralizada("Fonte", nameof(BelravelFonteCurtoItem.TipoFonte), 240));
        grid.Columns.Add(CriarColunaCentralizada("Nível", nameof(BelravelFonteCurtoItem.NivelEstudoTexto), 110));
        grid.Columns.Add(CriarColunaCentralizada("Tensão", nameof(BelravelFonteCurtoItem.TensaoTexto), 100));
        // Free-text columns such as input data, minimum quality, premises and status use the
        // tooltip variant, because their content can be longer than the column width.
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Dados de entrada", nameof(BelravelFonteCurtoItem.DadosEntradaTexto), 250));
        grid.Columns.Add(CriarColunaCentralizada("Icc máx. origem", nameof(BelravelFonteCurtoItem.IccTexto), 125));
        grid.Columns.Add(CriarColunaCentralizada("Icc mín. origem", nameof(BelravelFonteCurtoItem.IccMinimaFonteTexto), 145));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Qualidade mín.", nameof(BelravelFonteCurtoItem.QualidadeMinimaTexto), 145));
        grid.Columns.Add(CriarColunaCentralizada("X/R", nameof(BelravelFonteCurtoItem.XrTexto), 105));
        grid.Columns.Add(CriarColunaCentralizada("R fonte", nameof(BelravelFonteCurtoItem.RTexto), 120));
        grid.Columns.Add(CriarColunaCentralizada("X fonte", nameof(BelravelFonteCurtoItem.XTexto), 120));
        grid.Columns.Add(CriarColunaCentralizada("Z equivalente", nameof(BelravelFonteCurtoItem.ZTexto), 130));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Premissa da fonte", nameof(BelravelFonteCurtoItem.PremissaFonteTexto), 300));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Premissa da mínima", nameof(BelravelFonteCurtoItem.PremissaMinimaTexto), 360));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Status", nameof(BelravelFonteCurtoItem.StatusTexto), 110));

        return grid;
    }

    /// <summary>
    /// Every short-circuit result uses this one study level. Example: sources [null, item with
    /// EhAvancado true] give "Avançado", while an empty or null collection gives "Simplificado".
    /// </summary>
    private string NivelEstudoEfetivoCurto()
    {
        // Usa o nível da primeira fonte cadastrada; sem fonte avançada, Simplificado.
        var primeiraFonte = (_fontesCurto ?? new ObservableCollection<BelravelFonteCurtoItem>())
            .FirstOrDefault(x => x is not null);
        return primeiraFonte is not null && primeiraFonte.EhAvancado
            ? "Avançado"
            : "Simplificado";
    }

    private void AplicarNivelEstudoEfetivoNosResultados()
    {
        // Evaluated once so the panel, feeder and circuit collections all receive the same string.
        string niveis = NivelEstudoEfetivoCurto();

        foreach (BelravelCurtoPainelItem item in (_curtosPaineis ?? new ObservableCollection<BelravelCurtoPainelItem>()).Where(x => x is not null))
        {
            // Atualizar is called right after each assignment, so each item recomputes its derived
            // texts with the new level. Null collections and null entries are skipped.
            item.NivelEstudoFonte = niveis;
            item.Atualizar();
        }

        foreach (BelravelCurtoCircuitoItem item in (_curtosAlimentadores ?? new ObservableCollection<BelravelCurtoCircuitoItem>()).Where(x => x is not null))
        {
            item.NivelEstudoFonte = niveis;
            item.Atualizar();
        }

        foreach (BelravelCurtoCircuitoItem item in (_curtosCircuitos ?? new ObservableCollection<BelravelCurtoCircuitoItem>()).Where(x => x is not null))
        {
            item.NivelEstudoFonte = niveis;
            item.Atualizar();
        }
    }

    private void RecalcularCurtoPaineis()
    {
        // The service returns a new collection and the field reference is replaced. That is why
        // the grid's ItemsSource is reassigned below instead of relying on collection change
        // notifications.
        _curtosPaineis = BelravelCurtoPainelService.Calcular(_doc, _configuracoesDps, _itens, _fontesCurto);
        // The study level is stamped before rebinding, so the grid never shows panel rows computed
        // without it. This also refreshes feeder and circuit items.
        AplicarNivelEstudoEfetivoNosResultados();

        // The panel grid may not exist yet. In that case the results are still stored in the
        // field, ready for when the grid is created and bound.
        if (_gridCurtoPaineis is not null)
            _gridCurtoPaineis.ItemsSource = _curtosPaineis;
    }

    private DataGrid CriarDataGridCurtoPaineis()
    {
        // Read-only panel results with 14 columns, the panel name frozen. The feeder circuit
        // column uses CriarColunaCircuito instead of the plain centred column.
        var grid = CriarDataGridBelravel(autoGenerateColumns: false);
        grid.Columns.Clear();
        grid.FrozenColumnCount             = 1;
        grid.IsReadOnly                    = true;

        grid.Columns.Add(CriarColunaCentralizada("Painel", nameof(BelravelCurtoPainelItem.Painel), 150));
        grid.Columns.Add(CriarColunaCentralizada("Alimentado por", nameof(BelravelCurtoPainelItem.AlimentadoPorTexto), 150));
        grid.Columns.Add(CriarColunaCircuito("Circuito", nameof(BelravelCurtoPainelItem.CircuitoAlimentador), 85));
        grid.Columns.Add(CriarColunaCentralizada("Tensão", nameof(BelravelCurtoPainelItem.TensaoTexto), 90));
        grid.Columns.Add(CriarColunaCentralizada("Comprimento", nameof(BelravelCurtoPainelItem.ComprimentoTexto), 110));
        grid.Columns.Add(CriarColunaCentralizada("Seção", nameof(BelravelCurtoPainelItem.SecaoTexto), 100));
        grid.Columns.Add(CriarColunaCentralizada("Z trecho", nameof(BelravelCurtoPainelItem.ZTrechoTexto), 115));
        grid.Columns.Add(CriarColunaCentralizada("R acumulada", nameof(BelravelCurtoPainelItem.RAcumuladaTexto), 125));
        grid.Columns.Add(CriarColunaCentralizada("X acumulada", nameof(BelravelCurtoPainelItem.XAcumuladaTexto), 125));
        grid.Columns.Add(CriarColunaCentralizada("Z acumulada máx.", nameof(BelravelCurtoPainelItem.ZAcumuladaTexto), 135));
        grid.Columns.Add(CriarColunaCentralizada("Icc máx. barramento", nameof(BelravelCurtoPainelItem.IccTexto), 140));
        grid.Columns.Add(CriarColunaCentralizada("Icc mín. barramento", nameof(BelravelCurtoPainelItem.IccMinimaTexto), 140));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Qualidade mín.", nameof(BelravelCurtoPainelItem.QualidadeMinimaTexto), 155));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Status", nameof(BelravelCurtoPainelItem.StatusTexto), 250));

        return grid;
    }

    /// <summary>
    /// Key identifying a circuit's protection choice. A valid Revit element id wins; otherwise a
    /// key built from trimmed, upper-cased texts is used. A null item gives an empty string.
    /// </summary>
    private static string ChavePreferenciaProtecao(BelravelCurtoCircuitoItem item)
    {
        if (item is null)
            return string.Empty;

        try
        {
            // Both null and InvalidElementId fall through to the text key. The id is formatted
            // with the invariant culture, so the key does not depend on regional settings.
            if (item.CircuitoId != (ElementId)null && item.CircuitoId != ElementId.InvalidElementId)
                return "ID:" + RevitCompatibility.ObterValorId(item.CircuitoId).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch { }

        // Any exception while reading the id also ends up here. Example: type " dr ", panel "QD1",
        // circuit "3" gives "TXT:DR|QD1|3". The prefixes keep id keys and text keys from ever
        // being equal.
        return "TXT:" + (item.TipoCircuitoProtecao ?? string.Empty).Trim().ToUpperInvariant()
             + "|" + (item.Painel ?? string.Empty).Trim().ToUpperInvariant()
             + "|" + (item.Circuito ?? string.Empty).Trim().ToUpperInvariant();
    }
}
