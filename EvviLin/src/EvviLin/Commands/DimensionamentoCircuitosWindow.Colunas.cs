/*
 * Builds the DataGrid columns for the circuit-sizing window. Each factory returns a column whose
 * cells bind by property name to the row object. Editable columns (cable type, section, breaker,
 * parallel conductors) start from the combo made by CriarComboSempreVisivel and are wrapped by
 * CriarColunaTemplateEditavel, which uses one template for both display and editing so the control
 * works without entering edit mode. Read-only text columns go through CriarColunaCentralizada, and
 * some add a wrapped tooltip through CriarEstiloCelulaComTooltipQuebrado. Only the circuit-number
 * members are instance methods, because they need the window's _doc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Binding = System.Windows.Data.Binding;
using Grid = System.Windows.Controls.Grid;

namespace EvviLin.Commands
{
    internal sealed partial class DimensionamentoCircuitosWindow : Window
    {

        /// <summary>
        /// Cable-type column. The combo lists the given types and shows each item's Nome.
        /// SelectedItem is bound two-way to TipoCaboAdotado, so the row's value appears selected
        /// only when it equals one of the listed items. The tooltip shows the adopted type's full
        /// description.
        /// </summary>
        private static DataGridTemplateColumn CriarColunaTipoCabo(IList<BelravelTipoCaboProjetoItem> tipos)
        {
            FrameworkElementFactory combo = CriarComboSempreVisivel(HorizontalAlignment.Center);
            // A null list becomes an empty source, so the combo shows no options instead of
            // receiving null.
            combo.SetValue(ComboBox.ItemsSourceProperty, tipos ?? new List<BelravelTipoCaboProjetoItem>());
            combo.SetValue(ComboBox.DisplayMemberPathProperty, "Nome");
            combo.SetBinding(ToolTipService.ToolTipProperty, BelravelTooltipWrapHelper.CriarBinding("TipoCaboAdotado.DescricaoCompleta"));
            // ShowDuration is in milliseconds, so 60000 keeps the tooltip open for up to 60 s,
            // which leaves time to read long descriptions.
            combo.SetValue(ToolTipService.ShowDurationProperty, 60000);
            // Applies the style from CriarEstiloItemTipoCaboComTooltip to every dropdown entry,
            // not to the closed combo itself.
            combo.SetValue(ComboBox.ItemContainerStyleProperty, CriarEstiloItemTipoCaboComTooltip());
            // PropertyChanged pushes the choice to the row as soon as the selection changes,
            // rather than waiting for the cell edit to commit.
            combo.SetBinding(ComboBox.SelectedItemProperty,
                new Binding("TipoCaboAdotado") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            return CriarColunaTemplateEditavel("Tipo de cabo", combo, 300d);
        }

        /// <summary>
        /// Standalone border that uses the same cyan outline (RGB 34, 211, 238, 2 px) as the
        /// editable combos and cells. If that colour changes, change it in every factory here to
        /// keep the fields matching.
        /// </summary>
        private static Border CriarBordaCampoBelravel()
        {
            return new Border
            {
                BorderBrush = BelravelBrush(34, 211, 238),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(3),
                Background = Brushes.White,
                Padding = new Thickness(0)
            };
        }

        /// <summary>
        /// Style form of the look that CriarComboSempreVisivel sets directly on its factory: white
        /// background, black SemiBold text, cyan 2 px border, same padding.
        /// </summary>
        private static Style CriarEstiloComboBelravel()
        {
            Style style = new Style(typeof(ComboBox));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, BelravelBrush(34, 211, 238)));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
            style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 1, 4, 1)));
            return style;
        }

        /// <summary>
        /// Demand-factor column. A Grid overlays a read-only dash and a TextBox.
        /// EhAlimentadorDemanda decides which one shows: when it is true the dash collapses and the
        /// TextBox becomes visible; for any other value, including null, only the dash is shown.
        /// </summary>
        private static DataGridTemplateColumn CriarColunaFatorDemanda()
        {
            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Grid));

            FrameworkElementFactory txtSomenteLeitura = new FrameworkElementFactory(typeof(TextBlock));
            txtSomenteLeitura.SetValue(TextBlock.TextProperty, "—");
            txtSomenteLeitura.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            txtSomenteLeitura.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            txtSomenteLeitura.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            txtSomenteLeitura.SetValue(Control.ForegroundProperty, Brushes.White);
            Style styleRead = new Style(typeof(TextBlock));
            // Collapses the dash only when the flag is exactly true, so rows without the flag keep
            // it.
            DataTrigger showReadOnly = new DataTrigger { Binding = new Binding("EhAlimentadorDemanda"), Value = true };
            showReadOnly.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
            styleRead.Triggers.Add(showReadOnly);
            txtSomenteLeitura.SetValue(FrameworkElement.StyleProperty, styleRead);

            FrameworkElementFactory txtEdicao = new FrameworkElementFactory(typeof(TextBox));
            txtEdicao.SetValue(FrameworkElement.MarginProperty, new Thickness(1));
            txtEdicao.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center);
            txtEdicao.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

            Style styleEdit = new Style(typeof(TextBox));
            // The TextBox is hidden by a style setter, not by a local SetValue, because a local
            // value would outrank the trigger and the box could never appear.
            styleEdit.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
            styleEdit.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
            styleEdit.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
            styleEdit.Setters.Add(new Setter(Control.BorderBrushProperty, BelravelBrush(34, 211, 238)));
            styleEdit.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));

            DataTrigger showEdit = new DataTrigger { Binding = new Binding("EhAlimentadorDemanda"), Value = true };
            showEdit.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible));
            styleEdit.Triggers.Add(showEdit);

            txtEdicao.SetValue(FrameworkElement.StyleProperty, styleEdit);
            // LostFocus writes FatorDemandaEdicaoTexto once, when the user leaves the box, instead
            // of on every keystroke.
            txtEdicao.SetBinding(TextBox.TextProperty,
                new Binding("FatorDemandaEdicaoTexto") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });

            root.AppendChild(txtSomenteLeitura);
            root.AppendChild(txtEdicao);

            // The same template serves as both cell and editing template, so the TextBox is live
            // while the row is not in edit mode.
            DataTemplate template = new DataTemplate { VisualTree = root };

            return new DataGridTemplateColumn
            {
                Header = "FD adotado",
                Width = new DataGridLength(95),
                IsReadOnly = false,
                CellTemplate = template,
                CellEditingTemplate = template
            };
        }

        /// <summary>
        /// Read-only column for OrigemDemandaTexto. Long text is cut with an ellipsis at 330 px,
        /// and the full text is available in a wrapped tooltip that opens after 250 ms.
        /// </summary>
        private static DataGridTemplateColumn CriarColunaRegraDemanda()
        {
            FrameworkElementFactory txt = new FrameworkElementFactory(typeof(TextBlock));
            txt.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            txt.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            txt.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            txt.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            txt.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            txt.SetValue(Control.ForegroundProperty, Brushes.White);
            txt.SetBinding(TextBlock.TextProperty, new Binding("OrigemDemandaTexto"));
            txt.SetBinding(ToolTipService.ToolTipProperty, BelravelTooltipWrapHelper.CriarBinding("OrigemDemandaTexto"));
            txt.SetValue(ToolTipService.ShowDurationProperty, 60000);
            txt.SetValue(ToolTipService.InitialShowDelayProperty, 250);

            DataTemplate template = new DataTemplate { VisualTree = txt };

            return new DataGridTemplateColumn
            {
                Header = "Regra demanda",
                Width = new DataGridLength(330),
                IsReadOnly = true,
                CellTemplate = template
            };
        }

        /// <summary>
        /// Read-only diagnostics column, 560 px wide. It has the same trimming and tooltip pattern
        /// as the demand-rule column, but the tooltip opens after 200 ms.
        /// </summary>
        private static DataGridTemplateColumn CriarColunaDiagnostico()
        {
            FrameworkElementFactory txt = new FrameworkElementFactory(typeof(TextBlock));
            txt.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            txt.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            txt.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            txt.SetValue(Control.ForegroundProperty, Brushes.White);
            txt.SetBinding(TextBlock.TextProperty, new Binding("DiagnosticoDimensionamento"));
            txt.SetBinding(ToolTipService.ToolTipProperty, BelravelTooltipWrapHelper.CriarBinding("DiagnosticoDimensionamento"));
            txt.SetValue(ToolTipService.ShowDurationProperty, 60000);
            txt.SetValue(ToolTipService.InitialShowDelayProperty, 200);

            DataTemplate template = new DataTemplate { VisualTree = txt };

            return new DataGridTemplateColumn
            {
                Header = "Diagnóstico",
                Width = new DataGridLength(560),
                IsReadOnly = true,
                CellTemplate = template
            };
        }

        /// <summary>
        /// Breaker column with a fixed list of 25 ratings, from 2 to 1600. The items are doubles,
        /// and the row's DisjuntorAdotadoA is matched against them by equality. A value outside the
        /// list, such as 3, appears with no item selected.
        /// </summary>
        private static DataGridTemplateColumn CriarColunaDisjuntorAdotado()
        {
            FrameworkElementFactory combo = CriarComboSempreVisivel(HorizontalAlignment.Center);
            combo.SetValue(ComboBox.ItemsSourceProperty, new double[] { 2, 4, 6, 10, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500, 630, 800, 1000, 1250, 1600 });
            combo.SetBinding(ComboBox.SelectedItemProperty,
                new Binding("DisjuntorAdotadoA") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            return CriarColunaTemplateEditavel("Disjuntor adotado", combo, 135d);
        }

        private static DataGridTemplateColumn CriarColunaParalelismoAlimentador()
        {
            FrameworkElementFactory combo = CriarComboSempreVisivel(HorizontalAlignment.Center);
            // Offers 1 to 8 conductors per phase as ints, which CondutoresParalelosPorFase must
            // equal for a selection to show.
            combo.SetValue(ComboBox.ItemsSourceProperty, new int[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            combo.SetBinding(ComboBox.SelectedItemProperty,
                new Binding("CondutoresParalelosPorFase") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // Replaces the base combo's fixed tooltip with a binding that puts
            // CondutoresParalelosSugeridosTexto into the {0} of the given sentence.
            combo.SetBinding(ToolTipService.ToolTipProperty, BelravelTooltipWrapHelper.CriarBindingFormatada("CondutoresParalelosSugeridosTexto", "Cabos em paralelo por fase. Sugestão automática: {0}."));
            return CriarColunaTemplateEditavel("Cabos em paralelo/fase", combo, 155d);
        }

        /// <summary>
        /// Section column. It merges the project's sections with a standard series, removes
        /// duplicates by value and sorts ascending. The project items come first in the Concat, so
        /// on a duplicate the project's name wins. Example: a project 2.5 named "2,5 flex" and the
        /// standard 2.5 leave one entry, "2,5 flex".
        /// </summary>
        private static DataGridTemplateColumn CriarColunaSecao(IList<BelravelSecaoCaboProjetoItem> secoes)
        {
            FrameworkElementFactory combo = CriarComboSempreVisivel(HorizontalAlignment.Center);
            double[] padrao = new double[] { 1.5, 2.5, 4, 6, 10, 16, 25, 35, 50, 70, 95, 120, 150, 185, 240 };
            // Null entries and sections of 0.0001 mm² or less are dropped. The surviving items are
            // copied into new objects, so the caller's list is not changed.
            List<BelravelSecaoCaboProjetoItem> itens = (secoes ?? new List<BelravelSecaoCaboProjetoItem>())
                .Where(x => x != null && x.SecaoMm2 > 0.0001)
                .Select(x => new BelravelSecaoCaboProjetoItem
                {
                    SecaoMm2 = x.SecaoMm2,
                    Nome = string.IsNullOrWhiteSpace(x.Nome)
                        ? x.SecaoMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²"
                        : x.Nome
                })
                .Concat(padrao.Select(x => new BelravelSecaoCaboProjetoItem
                {
                    SecaoMm2 = x,
                    Nome = x.ToString("0.##", CultureInfo.CurrentCulture) + " mm²"
                }))
                .GroupBy(x => Math.Round(x.SecaoMm2, 4))
                .Select(g => g.First())
                .OrderBy(x => x.SecaoMm2)
                .ToList();

            combo.SetValue(ComboBox.ItemsSourceProperty, itens);
            combo.SetValue(ComboBox.DisplayMemberPathProperty, "Nome");
            // Selection is matched on the SecaoMm2 value, not on the object. The row's
            // SecaoAdotadaMm2 must equal an item's value exactly, so 2.50001 would not select the
            // 2.5 entry.
            combo.SetValue(ComboBox.SelectedValuePathProperty, "SecaoMm2");
            combo.SetBinding(ComboBox.SelectedValueProperty,
                new Binding("SecaoAdotadaMm2") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            return CriarColunaTemplateEditavel("Seção adotada", combo, 125d);
        }

        /// <summary>
        /// Shared wrapper for the editable columns. One DataTemplate is used as both CellTemplate
        /// and CellEditingTemplate, so the control works without entering edit mode. Each column
        /// gets a fresh cell style from CriarEstiloCelulaEditavel.
        /// </summary>
        private static DataGridTemplateColumn CriarColunaTemplateEditavel(string titulo, FrameworkElementFactory conteudo, double largura)
        {
            DataTemplate template = new DataTemplate { VisualTree = conteudo };
            return new DataGridTemplateColumn
            {
                Header = titulo,
                CellTemplate = template,
                CellEditingTemplate = template,
                Width = new DataGridLength(largura),
                CellStyle = CriarEstiloCelulaEditavel()
            };
        }

        /// <summary>
        /// Base combo factory. The combo fills the cell apart from a 1 px margin, and the alignment
        /// argument only positions its content. It has the cyan editable look and a default hint
        /// tooltip; callers that later bind ToolTipProperty replace that text.
        /// </summary>
        private static FrameworkElementFactory CriarComboSempreVisivel(HorizontalAlignment alinhamento)
        {
            FrameworkElementFactory combo = new FrameworkElementFactory(typeof(ComboBox));
            combo.SetValue(FrameworkElement.MarginProperty, new Thickness(1));
            combo.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            combo.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            combo.SetValue(Control.HorizontalContentAlignmentProperty, alinhamento);
            combo.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            combo.SetValue(Control.BackgroundProperty, Brushes.White);
            combo.SetValue(Control.ForegroundProperty, Brushes.Black);
            combo.SetValue(Control.BorderBrushProperty, BelravelBrush(34, 211, 238));
            combo.SetValue(Control.BorderThicknessProperty, new Thickness(2));
            combo.SetValue(Control.PaddingProperty, new Thickness(6, 1, 4, 1));
            combo.SetValue(Control.FontWeightProperty, FontWeights.SemiBold);
            combo.SetValue(ToolTipService.ToolTipProperty, "Campo editável — clique na seta para ver as opções do projeto.");
            return combo;
        }

        /// <summary>
        /// Cell style for the editable columns. The IsSelected trigger keeps the cell white with
        /// black text, so the row-selection highlight does not cover the combo or TextBox.
        /// </summary>
        private static Style CriarEstiloCelulaEditavel()
        {
            Style style = new Style(typeof(DataGridCell));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, BelravelBrush(34, 211, 238)));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(1)));

            Trigger selecionada = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            selecionada.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
            selecionada.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
            style.Triggers.Add(selecionada);
            return style;
        }

        /// <summary>
        /// Result column. The text is white and bold, and the background follows the exact,
        /// case-sensitive value: "OK" gives green, "ATENÇÃO" amber, "NÃO OK" red. Any other value,
        /// such as "ok" or an empty string, keeps the default background.
        /// </summary>
        private static DataGridTextColumn CriarColunaResultado()
        {
            DataGridTextColumn col = new DataGridTextColumn { Header = "Resultado" };
            col.Binding = new Binding("ResultadoDimensionamento");
            col.Width = new DataGridLength(105d);
            col.IsReadOnly = true;

            Style cellStyle = new Style(typeof(DataGridCell));
            cellStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            cellStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            cellStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
            cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));

            DataTrigger ok = new DataTrigger { Binding = new Binding("ResultadoDimensionamento"), Value = "OK" };
            ok.Setters.Add(new Setter(Control.BackgroundProperty, BelravelBrush(22, 101, 52)));

            DataTrigger atencao = new DataTrigger { Binding = new Binding("ResultadoDimensionamento"), Value = "ATENÇÃO" };
            atencao.Setters.Add(new Setter(Control.BackgroundProperty, BelravelBrush(180, 113, 16)));

            DataTrigger nao = new DataTrigger { Binding = new Binding("ResultadoDimensionamento"), Value = "NÃO OK" };
            nao.Setters.Add(new Setter(Control.BackgroundProperty, BelravelBrush(185, 28, 28)));

            cellStyle.Triggers.Add(ok);
            cellStyle.Triggers.Add(atencao);
            cellStyle.Triggers.Add(nao);

            col.CellStyle = cellStyle;
            return col;
        }

        /// <summary>
        /// Cell style that adds a wrapped tooltip bound to the given property. It stays open up to
        /// 60 s and appears after 200 ms.
        /// </summary>
        private static Style CriarEstiloCelulaComTooltipQuebrado(string propriedade)
        {
            Style style = new Style(typeof(DataGridCell));
            style.Setters.Add(new Setter(ToolTipService.ToolTipProperty, BelravelTooltipWrapHelper.CriarBinding(propriedade)));
            style.Setters.Add(new Setter(ToolTipService.ShowDurationProperty, 60000));
            style.Setters.Add(new Setter(ToolTipService.InitialShowDelayProperty, 200));
            return style;
        }

        /// <summary>
        /// Centred read-only column whose tooltip repeats the same bound property.
        /// </summary>
        private static DataGridTextColumn CriarColunaCentralizadaComTooltip(string titulo, string propriedade, double largura)
        {
            DataGridTextColumn col = CriarColunaCentralizada(titulo, propriedade, largura);
            col.CellStyle = CriarEstiloCelulaComTooltipQuebrado(propriedade);
            return col;
        }

        /// <summary>
        /// Builds the same column as CriarColunaCentralizadaComTooltip: centred, read-only, with a
        /// wrapped tooltip of the same property.
        /// </summary>
        private static DataGridTextColumn CriarColunaComTooltip(string titulo, string propriedade, double largura)
        {
            DataGridTextColumn col = CriarColunaCentralizada(titulo, propriedade, largura);
            col.CellStyle = CriarEstiloCelulaComTooltipQuebrado(propriedade);
            return col;
        }

        /// <summary>
        /// Circuit-number column. It is an instance method because the converter needs _doc.
        /// UseSingleNumber is evaluated once, when the column is created, and the binding replaces
        /// the plain one set by CriarColunaCentralizada.
        /// </summary>
        private DataGridTextColumn CriarColunaCircuito(string titulo, string propriedade, double largura)
        {
            DataGridTextColumn col = CriarColunaCentralizada(titulo, propriedade, largura);
            col.Binding = new Binding(propriedade)
            {
                Converter = new BelravelCircuitDisplayValueConverter(BelravelCircuitDisplayPreference.UseSingleNumber(_doc))
            };
            return col;
        }

        /// <summary>
        /// Formats a circuit number for display using the display preference of the window's
        /// document.
        /// </summary>
        private string FormatarCircuitoExibicao(string numero)
        {
            return BelravelCircuitDisplayPreference.Format(_doc, numero);
        }

        /// <summary>
        /// Base for read-only text columns. The ElementStyle centres the TextBlock horizontally and
        /// vertically, and IsReadOnly prevents cell editing.
        /// </summary>
        private static DataGridTextColumn CriarColunaCentralizada(string titulo, string propriedade, double largura)
        {
            Style style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
            style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));

            return new DataGridTextColumn
            {
                Header = titulo,
                Binding = new Binding(propriedade),
                Width = new DataGridLength(largura),
                IsReadOnly = true,
                ElementStyle = style
            };
        }

        /// <summary>
        /// Plain alias. It returns the same centred read-only column as CriarColunaCentralizada.
        /// </summary>
        private static DataGridTextColumn CriarColuna(string titulo, string propriedade, double largura)
        {
            return CriarColunaCentralizada(titulo, propriedade, largura);
        }
    }
}
