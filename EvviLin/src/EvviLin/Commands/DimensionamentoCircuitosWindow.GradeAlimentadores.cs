/*
 * Builds the WPF grids of the circuit sizing window and holds a helper that turns power, voltage
 * and pole count into a current. CriarDataGridAlimentadoresGerais gets the shared styling from
 * CriarDataGridBelravel, throws away the circuit columns that method adds, and then lays out
 * columns bound to AlimentadorGeralItem properties. Its editable columns write the adopted demand
 * factor, breaker, section, parallel conductors and cable type straight back into each row item
 * through two-way bindings. CriarDataGridBelravel itself builds the circuit grid bound to
 * CircuitoDimensionamentoItem and picks one of two layouts from incluirDemanda. Both grids read
 * the instance fields _secoesCaboProjeto and _tiposCaboProjeto when their columns are created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using AlimentadorGeralItem = EvviLin.Commands.BelravelAlimentadorGeralConsolidadoItem;

namespace EvviLin.Commands
{
    internal sealed partial class DimensionamentoCircuitosWindow : Window
    {
        /// <summary>
        /// Single-phase or two-pole circuits use I = S / V; three or more poles use I = S / (√3·V).
        /// Examples: 10000 VA at 220 V with 2 poles gives about 45.45 A, and 10000 VA at 380 V with
        /// 3 poles gives 10000 / (1.732·380) ≈ 15.19 A.
        /// </summary>
        private static double CalcularCorrenteConsolidada(double potenciaVA, double tensaoV, int polos)
        {
            // A power or voltage at or below 0.0001, which includes zero and negative values,
            // returns 0 A. This keeps the division below from producing infinity or a negative
            // current.
            if (potenciaVA <= 0.0001 || tensaoV <= 0.0001) return 0.0;
            // Any pole count under 3 takes the single-phase formula, including 0 or negative
            // counts.
            if (polos < 3) return potenciaVA / tensaoV;
            return potenciaVA / (Math.Sqrt(3.0) * tensaoV);
        }

        /// <summary>
        /// Builds the general feeder grid. Read-only text columns show values already computed on
        /// each AlimentadorGeralItem. Template columns let the user change the adopted demand
        /// factor, breaker, section, parallelism and cable type, and those edits go back to the
        /// same item.
        /// </summary>
        private DataGrid CriarDataGridAlimentadoresGerais()
        {
            // The base method is called only for its grid settings and styles. With false it still
            // adds the circuit layout columns bound to CircuitoDimensionamentoItem, so they are
            // cleared on the next line.
            DataGrid dg = CriarDataGridBelravel(false);
            // Without this clear, the feeder columns would be added after the circuit columns,
            // whose property paths do not belong to AlimentadorGeralItem.
            dg.Columns.Clear();
            // The editable template columns below depend on the grid not being read-only, so it is
            // set here explicitly even though the base grid already starts editable.
            dg.IsReadOnly = false;
            // Freezes the main panel and classification columns so each row stays identifiable
            // while the user scrolls sideways through the many columns after them.
            dg.FrozenColumnCount = 2;

            dg.Columns.Add(CriarColunaCentralizada("Painel principal", nameof(AlimentadorGeralItem.PainelOrigem), 155));
            dg.Columns.Add(CriarColunaCentralizada("Classificação", nameof(AlimentadorGeralItem.TipoCircuito), 155));
            dg.Columns.Add(CriarColunaCircuito("Circuito", nameof(AlimentadorGeralItem.Numero), 80));
            dg.Columns.Add(CriarColunaCentralizada("Pot. registrada", nameof(AlimentadorGeralItem.PotenciaRegistradaTexto), 125));
            dg.Columns.Add(CriarColunaCentralizada("Pot. a jusante", nameof(AlimentadorGeralItem.PotenciaJusanteTexto), 125));
            dg.Columns.Add(CriarColunaCentralizada("FD sugerido", nameof(AlimentadorGeralItem.FatorDemandaSugeridoTexto), 105));
            dg.Columns.Add(CriarColunaCentralizada("Pot. demandada sugerida", nameof(AlimentadorGeralItem.PotenciaSugeridaTexto), 165));
            // The demand factor the user adopts sits between the suggested demanded power and the
            // adopted demanded power, so both values can be compared with it in the same row.
            dg.Columns.Add(CriarColunaFatorDemandaEntradaGeral());
            dg.Columns.Add(CriarColunaCentralizada("Pot. demandada adotada", nameof(AlimentadorGeralItem.PotenciaDemandadaTexto), 165));
            dg.Columns.Add(CriarColunaCentralizada("Tensão", nameof(AlimentadorGeralItem.TensaoTexto), 80));
            dg.Columns.Add(CriarColunaCentralizada("Corrente inst.", nameof(AlimentadorGeralItem.CorrenteInstaladaTexto), 115));
            dg.Columns.Add(CriarColunaCentralizada("Corrente projeto (Ib)", nameof(AlimentadorGeralItem.CorrenteProjetoTexto), 145));
            dg.Columns.Add(CriarColunaCentralizada("Disjuntor sugerido (In)", nameof(AlimentadorGeralItem.DisjuntorSugeridoTexto), 155));
            dg.Columns.Add(CriarColunaCentralizada("Capacidade corrigida (Iz)", nameof(AlimentadorGeralItem.CapacidadeTotalTexto), 165));
            dg.Columns.Add(CriarColunaCentralizada("Seção sugerida", nameof(AlimentadorGeralItem.SecaoSugeridaTexto), 120));
            dg.Columns.Add(CriarColunaCentralizada("Agrup.", nameof(AlimentadorGeralItem.AgrupamentoTexto), 70));
            dg.Columns.Add(CriarColunaCentralizada("FCA", nameof(AlimentadorGeralItem.FcaTexto), 65));
            dg.Columns.Add(CriarColunaCentralizada("Critério", nameof(AlimentadorGeralItem.CriterioGovernante), 155));
            dg.Columns.Add(CriarColunaCentralizada("Queda trecho", nameof(AlimentadorGeralItem.QuedaTrechoTexto), 105));
            dg.Columns.Add(CriarColunaCentralizada("Limite trecho", nameof(AlimentadorGeralItem.LimiteQuedaTrechoTexto), 105));
            dg.Columns.Add(CriarColunaCentralizada("Queda anterior", nameof(AlimentadorGeralItem.QuedaAnteriorTexto), 105));
            dg.Columns.Add(CriarColunaCentralizada("Queda acumulada", nameof(AlimentadorGeralItem.QuedaAcumuladaTexto), 115));
            dg.Columns.Add(CriarColunaCentralizada("Limite global", nameof(AlimentadorGeralItem.LimiteGlobalTexto), 105));
            dg.Columns.Add(CriarColunaCentralizada("Maior percurso de fase", nameof(AlimentadorGeralItem.MaiorPercursoFaseTexto), 145));
            dg.Columns.Add(CriarColunaCentralizada("Maior percurso c/ sobra (m)", nameof(AlimentadorGeralItem.MaiorPercursoComSobraTexto), 175));
            dg.Columns.Add(CriarColunaCentralizada("Seção final", nameof(AlimentadorGeralItem.SecaoFinalTexto), 105));
            // The adopted breaker, section, parallelism and cable type columns come in this order
            // right after the final section, so the user can compare the suggestions with the
            // choices that override them.
            dg.Columns.Add(CriarColunaDisjuntorEntradaGeral());
            // The project's own cable sections are passed in so the section combo offers them
            // together with the standard list.
            dg.Columns.Add(CriarColunaSecaoEntradaGeral(_secoesCaboProjeto));
            dg.Columns.Add(CriarColunaParalelismoEntradaGeral());
            dg.Columns.Add(CriarColunaTipoCaboEntradaGeral());
            dg.Columns.Add(CriarColunaCentralizada("Método", nameof(AlimentadorGeralItem.MetodoInstalacao), 90));
            dg.Columns.Add(CriarColunaCentralizada("Iz por condutor", nameof(AlimentadorGeralItem.CapacidadePorCondutorTexto), 120));
            dg.Columns.Add(CriarColunaCentralizada("Iz total", nameof(AlimentadorGeralItem.CapacidadeTotalTexto), 105));
            dg.Columns.Add(CriarColunaResultado());
            dg.Columns.Add(CriarColuna("Diagnóstico", nameof(AlimentadorGeralItem.DiagnosticoDimensionamento), 470));
            return dg;
        }

        /// <summary>
        /// Builds an always-editable text box column for the adopted demand factor. Its
        /// cyan-bordered white box marks it as user input among the dark read-only cells.
        /// </summary>
        private static DataGridTemplateColumn CriarColunaFatorDemandaEntradaGeral()
        {
            FrameworkElementFactory tbFactory = new FrameworkElementFactory(typeof(TextBox));
            tbFactory.SetValue(TextBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Center);
            tbFactory.SetValue(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            tbFactory.SetValue(TextBox.BackgroundProperty, Brushes.White);
            tbFactory.SetValue(TextBox.ForegroundProperty, Brushes.Black);
            tbFactory.SetValue(TextBox.BorderBrushProperty, BelravelBrush(34, 211, 238));
            tbFactory.SetValue(TextBox.BorderThicknessProperty, new Thickness(2));
            // LostFocus pushes the typed text to FatorDemandaAdotado only when the box loses
            // focus, so a half-typed number is not written on every keystroke. N3 shows the value
            // with three decimals, for example 0.8 as "0.800".
            tbFactory.SetBinding(TextBox.TextProperty, new Binding(nameof(AlimentadorGeralItem.FatorDemandaAdotado))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                StringFormat = "N3"
            });

            return CriarColunaTemplateEditavel("FD adotado", tbFactory, 110);
        }

        /// <summary>
        /// Builds the combo column for the adopted breaker rating in amperes.
        /// </summary>
        private static DataGridTemplateColumn CriarColunaDisjuntorEntradaGeral()
        {
            FrameworkElementFactory cbFactory = CriarComboSempreVisivel(HorizontalAlignment.Center);
            // The items are boxed doubles, and SelectedItem is matched against them by equality. A
            // DisjuntorAdotadoA value that is not one of these ratings, such as 70, shows no
            // selection.
            cbFactory.SetValue(ItemsControl.ItemsSourceProperty, new[] { 2d, 4d, 6d, 10d, 16d, 20d, 25d, 32d, 40d, 50d, 63d, 80d, 100d, 125d, 160d, 200d, 250d, 315d, 400d, 500d, 630d, 800d, 1000d, 1250d, 1600d });
            // PropertyChanged writes the chosen rating to the item as soon as the selection
            // changes, without waiting for the cell to lose focus.
            cbFactory.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(AlimentadorGeralItem.DisjuntorAdotadoA))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

            return CriarColunaTemplateEditavel("Disjuntor adotado", cbFactory, 145);
        }

        /// <summary>
        /// Builds the adopted section combo from the project sections merged with a standard series
        /// of sections in mm².
        /// </summary>
        private static DataGridTemplateColumn CriarColunaSecaoEntradaGeral(IList<BelravelSecaoCaboProjetoItem> secoes)
        {
            FrameworkElementFactory cbFactory = CriarComboSempreVisivel(HorizontalAlignment.Center);
            double[] secoesPadrao = new[] { 1.5, 2.5, 4.0, 6.0, 10.0, 16.0, 25.0, 35.0, 50.0, 70.0, 95.0, 120.0, 150.0, 185.0, 240.0 };
            // Null entries and sections of 0.0001 mm² or less are dropped, and a null list counts
            // as empty. Each project section is copied, so filling in a blank name never changes
            // the caller's objects. A blank name becomes the value plus " mm²", with a decimal
            // separator that depends on the current culture. Project entries come before the
            // standard ones in the Concat, so when a section matches after rounding to four
            // decimals, First keeps the project entry. For example, a project 2.5 named by the
            // user keeps its name, and the standard 2.5 is dropped. A project-only 300 is kept and
            // sorted after 240.
            var lista = (secoes ?? new List<BelravelSecaoCaboProjetoItem>())
                .Where(x => x != null && x.SecaoMm2 > 0.0001)
                .Select(x => new BelravelSecaoCaboProjetoItem
                {
                    SecaoMm2 = x.SecaoMm2,
                    Nome = string.IsNullOrWhiteSpace(x.Nome) ? x.SecaoMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²" : x.Nome
                })
                .Concat(secoesPadrao.Select(x => new BelravelSecaoCaboProjetoItem { SecaoMm2 = x, Nome = x.ToString("0.##", CultureInfo.CurrentCulture) + " mm²" }))
                .GroupBy(x => Math.Round(x.SecaoMm2, 4))
                .Select(x => x.First())
                .OrderBy(x => x.SecaoMm2)
                .ToList();

            // SelectedValuePath and SelectedValue match rows by the numeric SecaoMm2, not by
            // object identity. The freshly built list items can therefore still select the section
            // stored in SecaoAdotadaMm2, as long as that value equals a listed section exactly.
            cbFactory.SetValue(ItemsControl.ItemsSourceProperty, lista);
            cbFactory.SetValue(ItemsControl.DisplayMemberPathProperty, nameof(BelravelSecaoCaboProjetoItem.Nome));
            cbFactory.SetValue(Selector.SelectedValuePathProperty, nameof(BelravelSecaoCaboProjetoItem.SecaoMm2));
            cbFactory.SetBinding(Selector.SelectedValueProperty, new Binding(nameof(AlimentadorGeralItem.SecaoAdotadaMm2))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

            return CriarColunaTemplateEditavel("Seção adotada", cbFactory, 125);
        }

        /// <summary>
        /// Offers 1 to 8 conductors in parallel per phase.
        /// </summary>
        private static DataGridTemplateColumn CriarColunaParalelismoEntradaGeral()
        {
            FrameworkElementFactory cbFactory = CriarComboSempreVisivel(HorizontalAlignment.Center);
            // SelectedItem matches against these ints, so a CondutoresParalelosPorFase outside 1–8
            // shows no selection.
            cbFactory.SetValue(ItemsControl.ItemsSourceProperty, Enumerable.Range(1, 8).ToList());
            cbFactory.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(AlimentadorGeralItem.CondutoresParalelosPorFase))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

            return CriarColunaTemplateEditavel("Cabos em paralelo por fase", cbFactory, 185);
        }

        /// <summary>
        /// Unlike the other combos, the item list here is bound per row to TiposCaboDisponiveis, so
        /// each feeder can offer its own cable types. The selected TipoCaboAdotado must be one of
        /// that row's items to appear selected.
        /// </summary>
        private static DataGridTemplateColumn CriarColunaTipoCaboEntradaGeral()
        {
            FrameworkElementFactory cbFactory = CriarComboSempreVisivel(HorizontalAlignment.Center);
            cbFactory.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(AlimentadorGeralItem.TiposCaboDisponiveis)));
            cbFactory.SetValue(ItemsControl.DisplayMemberPathProperty, nameof(BelravelTipoCaboProjetoItem.Nome));
            cbFactory.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(AlimentadorGeralItem.TipoCaboAdotado))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

            return CriarColunaTemplateEditavel("Tipo de cabo / método", cbFactory, 310);
        }

        /// <summary>
        /// Creates a dark-styled grid and, by default, the circuit sizing columns. With
        /// incluirDemanda true, it shows origin and destination panels plus the demand columns and
        /// the parallelism column. With it false, it shows the circuit, panel and use columns
        /// instead.
        /// </summary>
        private DataGrid CriarDataGridBelravel(bool incluirDemanda = false, bool autoGenerateColumns = false)
        {
            // Single full-row selection with row headers hidden. Adding and deleting rows is
            // disabled, so the grid only edits existing items. When autoGenerateColumns is true,
            // WPF would also generate columns from the item properties once items are bound, on
            // top of the columns added below.
            DataGrid dg = new DataGrid
            {
                AutoGenerateColumns = autoGenerateColumns,
                IsReadOnly = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserReorderColumns = true,
                CanUserResizeColumns = true,
                CanUserSortColumns = true,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                Foreground = Brushes.White,
                Background = BelravelBrush(17, 24, 39),
                RowBackground = BelravelBrush(28, 39, 56),
                AlternatingRowBackground = BelravelBrush(32, 45, 64),
                BorderBrush = BelravelBrush(0, 188, 212),
                HorizontalGridLinesBrush = BelravelBrush(55, 65, 81),
                VerticalGridLinesBrush = BelravelBrush(55, 65, 81),
                BorderThickness = new Thickness(1),
                RowHeaderWidth = 0,
                ColumnHeaderHeight = 28,
                RowHeight = 25,
                Margin = new Thickness(0, 0, 0, 12)
            };

            // The header style draws the right and bottom borders, so adjacent headers form a
            // single grid line.
            Style headerStyle = new Style(typeof(DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, BelravelBrush(15, 23, 42)));
            headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
            headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, BelravelBrush(55, 65, 81)));
            headerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 3, 6, 3)));
            headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            headerStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            dg.ColumnHeaderStyle = headerStyle;

            // The row style keeps white text and switches the background only while the row is
            // selected. The trigger restores the alternating backgrounds when the row is
            // deselected.
            Style rowStyle = new Style(typeof(DataGridRow));
            rowStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            rowStyle.Setters.Add(new Setter(Control.BorderBrushProperty, BelravelBrush(55, 65, 81)));
            Trigger rowTrigger = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            rowTrigger.Setters.Add(new Setter(Control.BackgroundProperty, BelravelBrush(0, 120, 212)));
            rowTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            rowStyle.Triggers.Add(rowTrigger);
            dg.RowStyle = rowStyle;

            // Cells have a transparent background so the row's alternating or selected background
            // shows through them. An opaque cell background would hide the selection highlight.
            Style cellStyle = new Style(typeof(DataGridCell));
            cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            cellStyle.Setters.Add(new Setter(Control.BorderBrushProperty, BelravelBrush(55, 65, 81)));
            cellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(5, 2, 5, 2)));
            cellStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            cellStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            dg.CellStyle = cellStyle;


            // The demand layout freezes origin and destination panel, so both stay visible while
            // scrolling. The plain layout freezes only the circuit column, which comes first
            // there.
            if (incluirDemanda)
            {
                dg.FrozenColumnCount = 2;
                dg.Columns.Add(CriarColunaCentralizada("Painel de origem", nameof(CircuitoDimensionamentoItem.Painel), 155));
                dg.Columns.Add(CriarColunaCentralizada("Painel de destino", nameof(CircuitoDimensionamentoItem.PainelDestino), 155));
                dg.Columns.Add(CriarColunaCircuito("Circuito", nameof(CircuitoDimensionamentoItem.NumeroExibicao), 80));
            }
            else
            {
                dg.FrozenColumnCount = 1;
                dg.Columns.Add(CriarColunaCircuito("Circuito", nameof(CircuitoDimensionamentoItem.NumeroExibicao), 80));
                dg.Columns.Add(CriarColuna("Painel", nameof(CircuitoDimensionamentoItem.Painel), 140));
            }
            // Type, description, power and the sizing, voltage drop and IDR columns below are
            // shared by both layouts. The use column and the demand block are inserted between
            // them depending on incluirDemanda.
            dg.Columns.Add(CriarColuna("Tipo", nameof(CircuitoDimensionamentoItem.TipoCircuito), 125));
            if (!incluirDemanda)
            {
                dg.Columns.Add(CriarColuna("Uso", nameof(CircuitoDimensionamentoItem.Uso), 170));
            }
            dg.Columns.Add(CriarColunaComTooltip("Descrição da carga", nameof(CircuitoDimensionamentoItem.DescricaoCargaQdc), 220));
            dg.Columns.Add(CriarColuna("Pot. registrada", nameof(CircuitoDimensionamentoItem.PotenciaTexto), 115));
            if (incluirDemanda)
            {
                dg.Columns.Add(CriarColuna("Pot. a jusante", nameof(CircuitoDimensionamentoItem.PotenciaInstaladaJusanteTexto), 120));
                dg.Columns.Add(CriarColunaCentralizada("FD sugerido", nameof(CircuitoDimensionamentoItem.FatorDemandaSugeridoTexto), 95));
                dg.Columns.Add(CriarColuna("Pot. sugerida", nameof(CircuitoDimensionamentoItem.PotenciaDemandadaSugeridaTexto), 120));
                dg.Columns.Add(CriarColunaFatorDemanda());
                dg.Columns.Add(CriarColuna("Pot. demandada", nameof(CircuitoDimensionamentoItem.PotenciaDemandadaTexto), 125));
                dg.Columns.Add(CriarColunaRegraDemanda());
            }
            dg.Columns.Add(CriarColuna("Tensão", nameof(CircuitoDimensionamentoItem.TensaoTexto), 80));
            dg.Columns.Add(CriarColuna("Polos", nameof(CircuitoDimensionamentoItem.Fases), 85));
            dg.Columns.Add(CriarColuna("Corrente inst.", nameof(CircuitoDimensionamentoItem.CorrenteInstaladaTexto), 105));
            dg.Columns.Add(CriarColuna("Corrente projeto (Ib)", nameof(CircuitoDimensionamentoItem.CorrenteTexto), 140));
            dg.Columns.Add(CriarColunaCentralizada("Disjuntor sugerido (In)", nameof(CircuitoDimensionamentoItem.DisjuntorSugeridoTexto), 150));
            dg.Columns.Add(CriarColunaCentralizada("Capacidade corrigida (Iz)", nameof(CircuitoDimensionamentoItem.CapacidadeCorrigidaTexto), 165));
            dg.Columns.Add(CriarColuna("Seção sugerida", nameof(CircuitoDimensionamentoItem.SecaoSugeridaTexto), 115));
            dg.Columns.Add(CriarColunaCentralizada("Agrup.", nameof(CircuitoDimensionamentoItem.QuantidadeCircuitosAgrupadosTexto), 70));
            dg.Columns.Add(CriarColunaCentralizada("FCA", nameof(CircuitoDimensionamentoItem.FatorCorrecaoAgrupamentoTexto), 70));
            dg.Columns.Add(CriarColunaCentralizadaComTooltip("Critério", nameof(CircuitoDimensionamentoItem.CriterioGovernanteTexto), 145));
            dg.Columns.Add(CriarColunaCentralizada("Queda trecho", nameof(CircuitoDimensionamentoItem.QuedaTensaoTexto), 95));
            dg.Columns.Add(CriarColunaCentralizada("Limite trecho", nameof(CircuitoDimensionamentoItem.LimiteQuedaTrechoTexto), 100));
            dg.Columns.Add(CriarColunaCentralizada("Queda anterior", nameof(CircuitoDimensionamentoItem.QuedaAnteriorTexto), 100));
            dg.Columns.Add(CriarColunaCentralizada("Queda acumulada", nameof(CircuitoDimensionamentoItem.QuedaAcumuladaTexto), 115));
            dg.Columns.Add(CriarColunaCentralizada("Limite global", nameof(CircuitoDimensionamentoItem.LimiteQuedaGlobalTexto), 100));
            dg.Columns.Add(CriarColunaCentralizada("Maior percurso de fase (m)", nameof(CircuitoDimensionamentoItem.ComprimentoTotalCircuitoTexto), 145));
            dg.Columns.Add(CriarColunaCentralizada("Maior percurso c/ sobra (m)", nameof(CircuitoDimensionamentoItem.ComprimentoTotalConsideradoTexto), 185));
            dg.Columns.Add(CriarColunaCentralizada("Seção final", nameof(CircuitoDimensionamentoItem.SecaoFinalSugeridaTexto), 100));
            dg.Columns.Add(CriarColunaCentralizada("Proteção IDR", nameof(CircuitoDimensionamentoItem.IdrDimensionamentoTexto), 150));
            dg.Columns.Add(CriarColunaCentralizada("Sensibilidade", nameof(CircuitoDimensionamentoItem.SensibilidadeIdrTexto), 105));
            dg.Columns.Add(CriarColunaCentralizada("Tipo IDR", nameof(CircuitoDimensionamentoItem.TipoIdr), 80));
            dg.Columns.Add(CriarColunaCentralizada("Polos IDR", nameof(CircuitoDimensionamentoItem.PolosIdrTexto), 85));
            dg.Columns.Add(CriarColunaCentralizada("Tensão IDR", nameof(CircuitoDimensionamentoItem.TensaoNominalIdrTexto), 95));
            dg.Columns.Add(CriarColunaCentralizada("Origem IDR", nameof(CircuitoDimensionamentoItem.OrigemIdr), 115));
            dg.Columns.Add(CriarColunaCentralizada("Status IDR", nameof(CircuitoDimensionamentoItem.StatusIdr), 105));
            dg.Columns.Add(CriarColunaDisjuntorAdotado());
            dg.Columns.Add(CriarColunaSecao(_secoesCaboProjeto));
            // Parallel conductors per phase are offered only in the demand layout.
            if (incluirDemanda)
            {
                dg.Columns.Add(CriarColunaParalelismoAlimentador());
            }
            dg.Columns.Add(CriarColunaCentralizada("Seção N", nameof(CircuitoDimensionamentoItem.SecaoNeutroSugeridaTexto), 95));
            dg.Columns.Add(CriarColunaCentralizada("Seção PE", nameof(CircuitoDimensionamentoItem.SecaoPeSugeridaTexto), 95));
            dg.Columns.Add(CriarColunaTipoCabo(_tiposCaboProjeto));
            dg.Columns.Add(CriarColunaCentralizada("FCT", nameof(CircuitoDimensionamentoItem.FatorCorrecaoTemperaturaTexto), 75));
            dg.Columns.Add(CriarColunaCentralizada("Fρ solo", nameof(CircuitoDimensionamentoItem.FatorCorrecaoResistividadeSoloTexto), 78));
            dg.Columns.Add(CriarColunaCentralizada("FCT×FCA", nameof(CircuitoDimensionamentoItem.FatorCorrecaoTotalTexto), 85));
            dg.Columns.Add(CriarColunaCentralizada("Seção térmica", nameof(CircuitoDimensionamentoItem.SecaoTermicaSugeridaTexto), 105));
            dg.Columns.Add(CriarColunaCentralizada("Seção queda", nameof(CircuitoDimensionamentoItem.SecaoQuedaSugeridaTexto), 100));
            dg.Columns.Add(CriarColunaCentralizada("Método", nameof(CircuitoDimensionamentoItem.MetodoInstalacao), 75));
            dg.Columns.Add(CriarColunaCentralizada("Cond. carreg.", nameof(CircuitoDimensionamentoItem.CondutoresCarregadosTexto), 95));
            dg.Columns.Add(CriarColunaCentralizada("Iz0 seção", nameof(CircuitoDimensionamentoItem.CapacidadeTabeladaTexto), 90));
            dg.Columns.Add(CriarColunaCentralizada("Iz corrigida total", nameof(CircuitoDimensionamentoItem.CapacidadeCorrigidaTexto), 100));
            dg.Columns.Add(CriarColunaCentralizada("Térmico", nameof(CircuitoDimensionamentoItem.ResultadoTermico), 85));
            dg.Columns.Add(CriarColunaCentralizada("Temp. condutor", nameof(CircuitoDimensionamentoItem.TemperaturaCondutorEstimadaTexto), 110));
            dg.Columns.Add(CriarColunaResultado());
            dg.Columns.Add(CriarColunaDiagnostico());

            return dg;
        }

        /// <summary>
        /// Builds a combo item style that shows a cable type's full description as a tooltip bound
        /// to DescricaoCompleta.
        /// </summary>
        private static Style CriarEstiloItemTipoCaboComTooltip()
        {
            Style style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(ToolTipService.ToolTipProperty, BelravelTooltipWrapHelper.CriarBinding(nameof(BelravelTipoCaboProjetoItem.DescricaoCompleta))));
            // Keeps the tooltip open for 60000 ms, which is 60 seconds, so long descriptions can
            // be read.
            style.Setters.Add(new Setter(ToolTipService.ShowDurationProperty, 60000));
            return style;
        }
    }
}
