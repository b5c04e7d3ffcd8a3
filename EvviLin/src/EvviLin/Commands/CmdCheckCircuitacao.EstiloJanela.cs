/*
 * Builds the look of the check window in code rather than XAML: it supplies color brushes, styles
 * text boxes, combo boxes, buttons and list rows, makes GridView columns, and assembles the
 * summary and gauge cards. Every helper is static and returns new objects, so the window can call
 * any of them in any order while it builds its layout. Combo boxes get their own ControlTemplate
 * and item style, assembled from FrameworkElementFactory nodes. The gauge card nests a Canvas from
 * CriarGaugeSaude, which turns a 0 to 100 score into a needle angle across three colored arcs.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Primitives = System.Windows.Controls.Primitives;

namespace EvviLin.Commands
{
    public partial class CmdCheckCircuitacao : Autodesk.Revit.UI.IExternalCommand
    {

        // =========================================================
        // WINDOW CUSTOMIZADA
        // =========================================================
        private partial class CheckCircuitacaoWindow : Window
        {
            /// <summary>
            /// Each of these brush helpers builds a new SolidColorBrush on every call, so every
            /// caller gets its own instance rather than one shared object; the card borders below
            /// use BelravelBrushBorder, and the gauge captions use BelravelBrushMuted.
            /// </summary>
            private static SolidColorBrush BelravelBrushBg()
            {
                return new SolidColorBrush(Color.FromRgb(13, 20, 32));
            }

            private static SolidColorBrush BelravelBrushPanel()
            {
                return new SolidColorBrush(Color.FromRgb(27, 38, 56));
            }

            private static SolidColorBrush BelravelBrushBorder()
            {
                return new SolidColorBrush(Color.FromRgb(14, 165, 233));
            }

            private static SolidColorBrush BelravelBrushText()
            {
                return new SolidColorBrush(Color.FromRgb(255, 255, 255));
            }

            private static SolidColorBrush BelravelBrushMuted()
            {
                return new SolidColorBrush(Color.FromRgb(185, 203, 230));
            }

            /// <summary>
            /// Returns a label for the filter bar; the 6-unit right margin keeps it apart from the
            /// field placed after it.
            /// </summary>
            private static TextBlock CriarLabelFiltro(string texto)
            {
                return new TextBlock
                {
                    Text = texto,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                    Foreground = BelravelBrushText(),
                    FontWeight = FontWeights.SemiBold
                };
            }

            /// <summary>
            /// A null field is ignored without error; otherwise the height, padding, colors and
            /// 1-unit border are set directly on the instance, so later local assignments by the
            /// caller override them.
            /// </summary>
            private static void EstilizarCampo(TextBox campo)
            {
                if (campo == null)
                {
                    return;
                }

                campo.Height = 28;
                campo.Padding = new Thickness(6, 2, 6, 2);
                campo.Background = new SolidColorBrush(Color.FromRgb(51, 65, 85));
                campo.Foreground = Brushes.White;
                campo.BorderBrush = new SolidColorBrush(Color.FromRgb(14, 165, 233));
                campo.BorderThickness = new Thickness(1);
            }

            /// <summary>
            /// Applies the same height and colors as EstilizarCampo, then replaces the control
            /// template, so the properties set here feed the new template through its
            /// TemplatedParent bindings.
            /// </summary>
            private static void EstilizarCombo(ComboBox combo)
            {
                if (combo == null)
                {
                    return;
                }

                combo.Height = 28;
                combo.Background = new SolidColorBrush(Color.FromRgb(51, 65, 85));
                combo.Foreground = Brushes.White;
                combo.BorderBrush = new SolidColorBrush(Color.FromRgb(14, 165, 233));
                combo.BorderThickness = new Thickness(1);
                combo.HorizontalContentAlignment = HorizontalAlignment.Left;
                combo.VerticalContentAlignment = VerticalAlignment.Center;
                // Zero padding because the template below positions the selected text itself with
                // an 8-unit left margin.
                combo.Padding = new Thickness(0);

                // Sobrescreve o template visual do ComboBox para ficar realmente dark
                AplicarTemplateComboEscuro(combo);
            }

            /// <summary>
            /// The whole template is built inside try/catch; if any step throws, the error is
            /// swallowed and the combo keeps whatever was assigned before the failure, for example
            /// a new Template without the item style.
            /// </summary>
            private static void AplicarTemplateComboEscuro(ComboBox combo)
            {
                try
                {
                    if (combo == null)
                    {
                        return;
                    }

                    var fundoEscuro = new SolidColorBrush(Color.FromRgb(51, 65, 85));
                    var textoItem = Brushes.White;
                    var bordaSelecao = new SolidColorBrush(Color.FromRgb(14, 165, 233));

                    // Grid principal: ToggleButton + Popup
                    var rootFactory = new FrameworkElementFactory(typeof(Grid));

                    // ToggleButton cobrindo o combo inteiro (abre/fecha popup)
                    var toggleFactory = new FrameworkElementFactory(typeof(Primitives.ToggleButton));
                    // The name lets the template refer to this part; the binding below ties its
                    // checked state to the combo's drop-down state.
                    toggleFactory.Name = "ToggleButton";
                    // Not focusable, so keyboard focus stays on the ComboBox itself rather than
                    // moving to the inner button when it is clicked.
                    toggleFactory.SetValue(UIElement.FocusableProperty, false);
                    toggleFactory.SetValue(Control.BackgroundProperty, fundoEscuro);
                    toggleFactory.SetValue(Control.BorderBrushProperty, bordaSelecao);
                    toggleFactory.SetValue(Control.BorderThicknessProperty, new Thickness(1));
                    toggleFactory.SetValue(Control.PaddingProperty, new Thickness(0));
                    toggleFactory.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
                    toggleFactory.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch);
                    // Two-way binding: clicking the toggle sets IsDropDownOpen on the combo, and
                    // closing the drop-down from the combo unchecks the toggle, so the two never
                    // disagree.
                    toggleFactory.SetBinding(Primitives.ToggleButton.IsCheckedProperty,
                        new System.Windows.Data.Binding("IsDropDownOpen")
                        {
                            Mode = System.Windows.Data.BindingMode.TwoWay,
                            RelativeSource = new System.Windows.Data.RelativeSource(
                                System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });

                    // Visual tree do ToggleButton: borda + ContentPresenter (exibe o item selecionado)
                    var toggleVisual = new FrameworkElementFactory(typeof(Border));
                    // The toggle's own template draws a Border whose background, border brush and
                    // thickness come from the toggle, which were set just above from the combo's
                    // colors.
                    toggleVisual.SetBinding(Border.BackgroundProperty,
                        new System.Windows.Data.Binding("Background")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(
                                System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });
                    toggleVisual.SetBinding(Border.BorderBrushProperty,
                        new System.Windows.Data.Binding("BorderBrush")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(
                                System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });
                    toggleVisual.SetBinding(Border.BorderThicknessProperty,
                        new System.Windows.Data.Binding("BorderThickness")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(
                                System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });

                    // Displays the toggle's content, which is the body grid appended to the toggle
                    // further down; stretching lets that grid fill the whole combo area.
                    var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
                    contentFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                        HorizontalAlignment.Stretch);
                    contentFactory.SetValue(FrameworkElement.VerticalAlignmentProperty,
                        VerticalAlignment.Stretch);
                    toggleVisual.AppendChild(contentFactory);

                    // Replacing the toggle's template removes its default chrome, so only this
                    // Border and its content are drawn.
                    var toggleTemplate = new ControlTemplate(typeof(Primitives.ToggleButton));
                    toggleTemplate.VisualTree = toggleVisual;
                    toggleFactory.SetValue(Control.TemplateProperty, toggleTemplate);

                    // Estrutura interna: Grid com 2 colunas (texto do item + caixinha da seta)
                    var bodyFactory = new FrameworkElementFactory(typeof(Grid));
                    // ClipToBounds keeps long item text from spilling past the combo's edges; the
                    // TextBlock also trims with an ellipsis.
                    bodyFactory.SetValue(Panel.BackgroundProperty, fundoEscuro);
                    bodyFactory.SetValue(UIElement.ClipToBoundsProperty, true);

                    // The value 26 is passed to BelravelColunasTemplate with the body grid; the
                    // text and caret below are placed with Grid.Column 0 and 1, so the grid needs
                    // at least two columns for them to sit side by side.
                    BelravelColunasTemplate.AdicionarAoCarregar(bodyFactory, 26);

                    // Texto do item selecionado (coluna 0)
                    var itemTextFactory = new FrameworkElementFactory(typeof(TextBlock));
                    itemTextFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 4, 0));
                    itemTextFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                    itemTextFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
                    itemTextFactory.SetValue(TextBlock.ForegroundProperty, Brushes.White);
                    itemTextFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                    // SelectionBoxItem is the combo's currently selected item as shown in the
                    // closed box; an empty selection leaves the text blank.
                    itemTextFactory.SetBinding(TextBlock.TextProperty,
                        new System.Windows.Data.Binding("SelectionBoxItem")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(
                                System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });
                    // Column 0 holds the selected text; the caret goes in column 1 to its right.
                    itemTextFactory.SetValue(Grid.ColumnProperty, 0);
                    bodyFactory.AppendChild(itemTextFactory);

                    // Seta "▾" desenhada com TextBlock (coluna 1)
                    var caretFactory = new FrameworkElementFactory(typeof(TextBlock));
                    // The caret is plain text, not a drawn shape, so its size is set through
                    // FontSize.
                    caretFactory.SetValue(TextBlock.TextProperty, "▾");
                    caretFactory.SetValue(TextBlock.ForegroundProperty,
                        new SolidColorBrush(Color.FromRgb(226, 232, 240)));
                    caretFactory.SetValue(TextBlock.FontSizeProperty, 11d);
                    caretFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                    caretFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                    caretFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 2, 0));
                    caretFactory.SetValue(Grid.ColumnProperty, 1);
                    bodyFactory.AppendChild(caretFactory);

                    // The body grid becomes the toggle's content, and the toggle is the first
                    // child of the root grid; the popup appended next is the second child.
                    toggleFactory.AppendChild(bodyFactory);
                    rootFactory.AppendChild(toggleFactory);

                    // Popup com a lista de itens (ItemsPresenter dentro de um Border escuro)
                    var popupFactory = new FrameworkElementFactory(typeof(Primitives.Popup));
                    // ComboBox looks for a template part named PART_Popup, so the name must stay
                    // exactly as written.
                    popupFactory.Name = "PART_Popup";
                    popupFactory.SetValue(Primitives.Popup.PlacementProperty, Primitives.PlacementMode.Bottom);
                    // WPF plays PopupAnimation only when AllowsTransparency is true, so the Slide
                    // setting below depends on this line.
                    popupFactory.SetValue(Primitives.Popup.AllowsTransparencyProperty, true);
                    popupFactory.SetValue(UIElement.FocusableProperty, false);
                    popupFactory.SetValue(Primitives.Popup.PopupAnimationProperty,
                        Primitives.PopupAnimation.Slide);
                    // The popup opens and closes with IsDropDownOpen, the same property the toggle
                    // is bound to, so a click on the toggle shows or hides the list.
                    popupFactory.SetBinding(Primitives.Popup.IsOpenProperty,
                        new System.Windows.Data.Binding("IsDropDownOpen")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(
                                System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });

                    var popupBorderFactory = new FrameworkElementFactory(typeof(Border));
                    popupBorderFactory.SetValue(Border.BackgroundProperty, fundoEscuro);
                    popupBorderFactory.SetValue(Border.BorderBrushProperty, bordaSelecao);
                    popupBorderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                    // Capped at 360 units tall with a minimum width of 180; a longer list scrolls
                    // inside the ScrollViewer instead of growing the popup.
                    popupBorderFactory.SetValue(FrameworkElement.MaxHeightProperty, 360d);
                    popupBorderFactory.SetValue(FrameworkElement.MinWidthProperty, 180d);

                    var scrollViewerFactory = new FrameworkElementFactory(typeof(ScrollViewer));
                    scrollViewerFactory.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty,
                        ScrollBarVisibility.Auto);
                    scrollViewerFactory.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty,
                        ScrollBarVisibility.Auto);

                    // The ItemsPresenter is where the combo places its item containers; without it
                    // the popup would show an empty border.
                    var itemsPresenterFactory = new FrameworkElementFactory(typeof(ItemsPresenter));
                    scrollViewerFactory.AppendChild(itemsPresenterFactory);

                    popupBorderFactory.AppendChild(scrollViewerFactory);
                    popupFactory.AppendChild(popupBorderFactory);
                    rootFactory.AppendChild(popupFactory);

                    // The root grid, holding the toggle and the popup, becomes the combo's entire
                    // visual tree, replacing the theme template.
                    var comboTemplate = new ControlTemplate(typeof(ComboBox));
                    comboTemplate.VisualTree = rootFactory;

                    // The template is assigned before the item style, so a failure while building
                    // the style still leaves the new template in place.
                    combo.Template = comboTemplate;

                    // Estilo dos itens da lista suspensa
                    var estiloItem = new Style(typeof(ComboBoxItem));
                    // Base look of each drop-down item; the triggers below change the background
                    // when it is selected or under the mouse.
                    estiloItem.Setters.Add(new Setter(Control.BackgroundProperty, fundoEscuro));
                    estiloItem.Setters.Add(new Setter(Control.ForegroundProperty, textoItem));
                    estiloItem.Setters.Add(new Setter(Control.PaddingProperty,
                        new Thickness(8, 4, 8, 4)));

                    // The selected item's background reuses the border color.
                    var selecionadoTrigger = new Trigger
                    {
                        Property = ComboBoxItem.IsSelectedProperty,
                        Value = true
                    };
                    selecionadoTrigger.Setters.Add(new Setter(Control.BackgroundProperty,
                        new SolidColorBrush(Color.FromRgb(14, 165, 233))));
                    selecionadoTrigger.Setters.Add(new Setter(Control.ForegroundProperty, textoItem));
                    estiloItem.Triggers.Add(selecionadoTrigger);

                    // The hover trigger is added after the selected trigger, and in WPF the later
                    // trigger wins when both apply, so a selected item under the mouse shows the
                    // hover color.
                    var hoverTrigger = new Trigger
                    {
                        Property = IsMouseOverProperty,
                        Value = true
                    };
                    hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty,
                        new SolidColorBrush(Color.FromRgb(30, 64, 105))));
                    hoverTrigger.Setters.Add(new Setter(Control.ForegroundProperty, textoItem));
                    estiloItem.Triggers.Add(hoverTrigger);

                    // ItemContainerStyle applies to every ComboBoxItem the combo generates,
                    // including items added after this call.
                    combo.ItemContainerStyle = estiloItem;
                }
                catch
                {
                    // Falha ao customizar template não deve quebrar o fluxo da janela
                }
            }

            /// <summary>
            /// Builds a row style for ListView items with the same base, selected and hover colors
            /// as the combo items; hover is again added last, so it wins over selection when both
            /// apply.
            /// </summary>
            private static Style CriarEstiloItemLista()
            {
                Style estilo = new Style(typeof(ListViewItem));
                estilo.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(51, 65, 85))));
                estilo.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
                estilo.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
                estilo.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(3, 2, 3, 2)));

                // Uses ListBoxItem.IsSelectedProperty; ListViewItem derives from ListBoxItem, so
                // the same property applies to these rows.
                Trigger selecionado = new Trigger
                {
                    Property = ListBoxItem.IsSelectedProperty,
                    Value = true
                };
                selecionado.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(14, 165, 233))));
                selecionado.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
                estilo.Triggers.Add(selecionado);

                Trigger hover = new Trigger
                {
                    Property = IsMouseOverProperty,
                    Value = true
                };
                hover.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(30, 64, 105))));
                hover.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
                estilo.Triggers.Add(hover);

                return estilo;
            }

            /// <summary>
            /// Secondary buttons use the panel-like background and a gray border; a null button is
            /// ignored.
            /// </summary>
            private static void EstilizarBotaoSecundario(Button botao)
            {
                if (botao == null)
                {
                    return;
                }

                botao.Background = new SolidColorBrush(Color.FromRgb(27, 38, 56));
                botao.Foreground = Brushes.White;
                botao.BorderBrush = new SolidColorBrush(Color.FromRgb(75, 85, 99));
                botao.BorderThickness = new Thickness(1);
                botao.FontWeight = FontWeights.SemiBold;
            }

            /// <summary>
            /// Primary buttons get a stronger background and a light border; a null button is
            /// ignored, like the other styling helpers.
            /// </summary>
            private static void EstilizarBotaoPrimario(Button botao)
            {
                if (botao == null)
                {
                    return;
                }

                botao.Background = new SolidColorBrush(Color.FromRgb(37, 99, 235));
                botao.Foreground = Brushes.White;
                botao.BorderBrush = new SolidColorBrush(Color.FromRgb(56, 189, 248));
                botao.BorderThickness = new Thickness(1);
                botao.FontWeight = FontWeights.SemiBold;
            }

            /// <summary>
            /// Plain text column: DisplayMemberBinding shows the bound property's value on one line
            /// at the given width.
            /// </summary>
            private static GridViewColumn CriarColuna(string titulo, string binding, double largura)
            {
                return new GridViewColumn
                {
                    Header = titulo,
                    DisplayMemberBinding = new System.Windows.Data.Binding(binding),
                    Width = largura
                };
            }

            /// <summary>
            /// Column whose cells wrap text instead of cutting it off; if building the template
            /// throws, it falls back to the plain column from CriarColuna with the same header,
            /// path and width.
            /// </summary>
            private static GridViewColumn CriarColunaComQuebraTexto(
                string titulo,
                string binding,
                double largura)
            {
                try
                {
                    FrameworkElementFactory textoFactory =
                        new FrameworkElementFactory(typeof(TextBlock));
                    textoFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(binding));
                    textoFactory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                    textoFactory.SetValue(TextBlock.PaddingProperty, new Thickness(4, 2, 4, 2));
                    // The TextBlock width is the column width minus 12, leaving room for padding,
                    // but never below 60: a 200-unit column gives 188, while a 50-unit column
                    // gives 60, wider than the column itself.
                    textoFactory.SetValue(FrameworkElement.WidthProperty,
                        Math.Max(60, largura - 12));
                    textoFactory.SetValue(TextBlock.ForegroundProperty, Brushes.White);

                    DataTemplate template = new DataTemplate();
                    template.VisualTree = textoFactory;

                    return new GridViewColumn
                    {
                        Header = titulo,
                        CellTemplate = template,
                        Width = largura
                    };
                }
                catch
                {
                    // The fallback keeps the same header, binding path and width, so the ListView
                    // still gets a usable column.
                    return CriarColuna(titulo, binding, largura);
                }
            }

            /// <summary>
            /// Wraps a title and a caller-supplied TextBlock in a rounded card: the title sits in
            /// an auto-height row and the content fills the star row below. The destaque parameter
            /// is not used by this code.
            /// </summary>
            private static Border CriarCardResumo(
                string titulo,
                TextBlock conteudo,
                bool destaque = false)
            {
                Grid corpo = new Grid();
                corpo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                corpo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                TextBlock tituloBloco = new TextBlock
                {
                    Text = titulo,
                    FontSize = 12.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                    Margin = new Thickness(0, 0, 0, 7)
                };
                corpo.Children.Add(tituloBloco);

                // The content is added directly as a child, so a TextBlock that already has a
                // parent makes WPF throw; each call needs its own TextBlock.
                Grid.SetRow(conteudo, 1);
                corpo.Children.Add(conteudo);

                // Card background, corner radius and padding are the same as in CriarCardGauge,
                // apart from slightly larger padding here.
                Border card = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(18, 33, 55)),
                    BorderBrush = BelravelBrushBorder(),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(11),
                    Padding = new Thickness(13, 10, 13, 10),
                    Child = corpo
                };

                return card;
            }

            /// <summary>
            /// Like CriarCardResumo, but the body row is split into three columns: the gauge in a
            /// fixed 220-unit column, an 8-unit gap, and the indicators text in the remaining
            /// space.
            /// </summary>
            private static Border CriarCardGauge(
                string titulo,
                int score,
                TextBlock indicadores)
            {
                Grid corpo = new Grid();
                corpo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                corpo.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                TextBlock tituloBloco = new TextBlock
                {
                    Text = titulo,
                    FontSize = 12.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(45, 212, 191)),
                    Margin = new Thickness(0, 0, 0, 2)
                };
                corpo.Children.Add(tituloBloco);

                // The gauge canvas is 210 wide, so centering it in the 220 column leaves 5 units
                // on each side.
                Grid conteudo = new Grid();
                conteudo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
                conteudo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                conteudo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Canvas gauge = CriarGaugeSaude(score);
                gauge.HorizontalAlignment = HorizontalAlignment.Center;
                gauge.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(gauge, 0);
                conteudo.Children.Add(gauge);

                // Overwrites any margin the caller set on indicadores, and as in CriarCardResumo
                // the TextBlock must not already have a parent.
                indicadores.Margin = new Thickness(2, 0, 0, 0);
                Grid.SetColumn(indicadores, 2);
                conteudo.Children.Add(indicadores);

                Grid.SetRow(conteudo, 1);
                corpo.Children.Add(conteudo);

                Border card = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(18, 33, 55)),
                    BorderBrush = BelravelBrushBorder(),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(11),
                    Padding = new Thickness(12, 9, 12, 9),
                    Child = corpo
                };

                return card;
            }

            /// <summary>
            /// Draws a half-circle gauge on a 210 x 112 canvas: three colored arcs, a needle
            /// pointing at the score, a center pin, the percentage and a caption from
            /// ObterTextoScore.
            /// </summary>
            private static Canvas CriarGaugeSaude(int score)
            {
                // The score is clamped to 0..100 first, so the needle angle below always stays
                // between 180 and 0 degrees, and the text shows the clamped value: -5 shows 0%,
                // 130 shows 100%.
                if (score < 0)
                {
                    score = 0;
                }
                if (score > 100)
                {
                    score = 100;
                }

                Canvas canvas = new Canvas
                {
                    Width = 210,
                    Height = 112,
                    Margin = new Thickness(0)
                };

                // The pivot sits near the bottom center of the 210 x 112 canvas, with a 64-unit
                // radius for the arcs.
                double centroX = 105;
                double centroY = 94;
                double raio = 64;

                // The three arcs split the half circle into 60-degree bands; by the angle formula
                // below they cover scores 0 to 33.3, 33.3 to 66.7, and 66.7 to 100.
                AdicionarSegmentoGauge(canvas, centroX, centroY, raio, 180, 120, Color.FromRgb(220, 53, 69));
                AdicionarSegmentoGauge(canvas, centroX, centroY, raio, 120, 60, Color.FromRgb(245, 158, 11));
                AdicionarSegmentoGauge(canvas, centroX, centroY, raio, 60, 0, Color.FromRgb(34, 197, 94));

                // Score maps linearly to degrees, with 0 at the left (180) and 100 at the right
                // (0): score 75 gives 180 - 135 = 45 degrees.
                double anguloGraus = 180 - ((score / 100.0) * 180.0);
                double anguloRad = anguloGraus * Math.PI / 180.0;
                double agulhaComprimento = raio - 4;
                // Y is subtracted because canvas Y grows downward. The needle is 60 long, so score
                // 0 ends at (45, 94), score 50 at (105, 34), and score 100 at (165, 94).
                double pontaX = centroX + Math.Cos(anguloRad) * agulhaComprimento;
                double pontaY = centroY - Math.Sin(anguloRad) * agulhaComprimento;

                Line agulha = new Line
                {
                    X1 = centroX,
                    Y1 = centroY,
                    X2 = pontaX,
                    Y2 = pontaY,
                    StrokeThickness = 4,
                    Stroke = Brushes.White,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
                canvas.Children.Add(agulha);

                // On a Canvas without Left/Top the margin places the element, so a 14-unit circle
                // offset by 7 gets its center on the pivot at (105, 94).
                Ellipse pino = new Ellipse
                {
                    Width = 14,
                    Height = 14,
                    Fill = Brushes.White,
                    Margin = new Thickness(centroX - 7, centroY - 7, 0, 0)
                };
                canvas.Children.Add(pino);

                // The text spans the full canvas width with centered alignment, so "73%" and
                // "100%" both stay centered; the 45-unit top margin puts it inside the arc above
                // the pivot.
                TextBlock percentual = new TextBlock
                {
                    Text = score + "%",
                    FontSize = 25,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(ObterCorScore(score)),
                    Width = 210,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 45, 0, 0)
                };
                canvas.Children.Add(percentual);

                // The caption is 28 units below the percentage; its text comes from
                // ObterTextoScore for the clamped score.
                TextBlock textoScore = new TextBlock
                {
                    Text = ObterTextoScore(score),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = BelravelBrushMuted(),
                    Width = 210,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 73, 0, 0)
                };
                canvas.Children.Add(textoScore);

                return canvas;
            }
        }
    }
}
