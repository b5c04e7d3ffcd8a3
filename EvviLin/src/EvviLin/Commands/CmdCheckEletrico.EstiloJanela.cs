/*
 * Builds the dark look of the check window in code: brush factories, styling helpers for text
 * boxes, combo boxes, buttons, list rows and grid view columns, and dashboard cards that hold a
 * semicircular score gauge. Every helper is static and keeps no state, and each call creates fresh
 * brushes, so no brush instance is shared between elements. Combo styling runs through
 * EstilizarCombo into AplicarTemplateComboEscuro, which swaps the whole control template for one
 * assembled from FrameworkElementFactory pieces. The gauge path goes from CriarCardGauge to
 * CriarGaugeSaude, which draws bands through AdicionarSegmentoGauge and picks the percent colour
 * and label through ObterCorScore and ObterTextoScore. The card helpers move the TextBlock they
 * are given into a new Grid, so that element must not already have a parent.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace EvviLin.Commands
{
    public partial class CmdCheckEletrico : IExternalCommand
    {
        private sealed partial class CheckEletricoWindow : Window
        {
            /// <summary>
            /// Each brush helper returns a new SolidColorBrush on every call, so changing a
            /// returned brush affects only the element it was assigned to.
            /// </summary>
            private static System.Windows.Media.SolidColorBrush BelravelBrushBg()
            {
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 20, 32));  // #0D1420 idem tema Clean
            }

            private static System.Windows.Media.SolidColorBrush BelravelBrushPanel()
            {
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(27, 38, 56));  // #1B2638 idem tema Clean
            }

            private static System.Windows.Media.SolidColorBrush BelravelBrushBorder()
            {
                // Same RGB as the borders and accent that EstilizarCampo, EstilizarCombo and the
                // combo template build inline instead of calling this helper, so changing the
                // border colour means editing all of those places.
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 165, 233));
            }

            private static System.Windows.Media.SolidColorBrush BelravelBrushText()
            {
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));  // #FFFFFF idem tema Clean
            }

            private static System.Windows.Media.SolidColorBrush BelravelBrushMuted()
            {
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 203, 230));  // #B9CBE6 idem tema Clean
            }

            private static TextBlock CriarLabelFiltro(string texto)
            {
                // Leaves 6 units to the right of the label text and takes its foreground from
                // BelravelBrushText.
                return new TextBlock
                {
                    Text = texto,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                    Foreground = BelravelBrushText(),
                    FontWeight = FontWeights.SemiBold
                };
            }

            private static void EstilizarCampo(TextBox campo)
            {
                // A null field is ignored rather than throwing, so callers can pass controls that
                // may not exist.
                if (campo == null) return;
                // Height 28 matches EstilizarCombo, so a text box and a combo box placed side by
                // side line up.
                campo.Height = 28;
                campo.Padding = new Thickness(6, 2, 6, 2);
                campo.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85));  // #334155 idem tema Clean
                campo.Foreground = System.Windows.Media.Brushes.White;
                campo.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 165, 233));
                campo.BorderThickness = new Thickness(1);
            }

            private static void EstilizarCombo(ComboBox combo)
            {
                // Like EstilizarCampo, a null combo returns without change.
                if (combo == null) return;
                combo.Height = 28;
                combo.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85));  // #334155 idem tema Clean
                combo.Foreground = System.Windows.Media.Brushes.White;
                combo.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 165, 233));
                combo.BorderThickness = new Thickness(1);
                combo.HorizontalContentAlignment = HorizontalAlignment.Left;
                combo.VerticalContentAlignment = VerticalAlignment.Center;
                combo.Padding = new Thickness(0);
                // The template applied here sets its own brushes on the toggle and popup instead
                // of binding to the Background and BorderBrush set above, so to recolour the
                // combo, both this method and the template must change.
                AplicarTemplateComboEscuro(combo);
            }

            // Template de ComboBox com visual escuro — substitui o template padrao
            // (que tem fundo branco translucido dificil de controlar via Background/BorderBrush)
            private static void AplicarTemplateComboEscuro(ComboBox combo)
            {
                // The catch swallows every exception. If building fails before combo.Template is
                // assigned, the combo keeps its default template. If it fails after that, the new
                // template stays but the item style is not set.
                try
                {
                    if (combo == null) return;

                    // These three brushes are shared by all elements of this one template. Each
                    // call builds new ones, so combos never share brush instances.
                    var fundoEscuro = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85));  // #334155 idem tema Clean
                    var textoBranco = System.Windows.Media.Brushes.White;
                    var bordaAzul = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 165, 233));

                    // Raiz: Grid com a area clicavel e o popup
                    var gridFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Grid));

                    // ToggleButton (area principal clicavel) com template customizado
                    var toggleFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
                    toggleFactory.Name = "ToggleButton";
                    // Not focusable, so a click on the drop-down area leaves keyboard focus on the
                    // ComboBox itself rather than on the inner toggle.
                    toggleFactory.SetValue(System.Windows.UIElement.FocusableProperty, false);
                    toggleFactory.SetValue(System.Windows.Controls.Control.BackgroundProperty, fundoEscuro);
                    toggleFactory.SetValue(System.Windows.Controls.Control.BorderBrushProperty, bordaAzul);
                    toggleFactory.SetValue(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(1));
                    toggleFactory.SetValue(System.Windows.Controls.Control.PaddingProperty, new Thickness(0));
                    toggleFactory.SetValue(System.Windows.Controls.Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
                    toggleFactory.SetValue(System.Windows.Controls.Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch);
                    // Two-way binding to the combo's IsDropDownOpen: checking the toggle by a
                    // click opens the list, and when the combo closes the list, for example after
                    // a selection, the toggle unchecks.
                    toggleFactory.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                        new System.Windows.Data.Binding("IsDropDownOpen")
                        {
                            Mode = System.Windows.Data.BindingMode.TwoWay,
                            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });

                    // Template interno do ToggleButton: Border de fundo + ContentPresenter (texto do item)
                    var toggleBorderFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                    // Inside the toggle's own template the templated parent is the ToggleButton,
                    // not the ComboBox, so these bindings pick up the fundoEscuro, bordaAzul and
                    // 1-unit thickness set on toggleFactory.
                    toggleBorderFactory.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
                    toggleBorderFactory.SetBinding(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
                    toggleBorderFactory.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });

                    // The ContentPresenter displays the toggle's Content, which is gridConteudo
                    // below. Stretching both ways lets that grid fill the whole border.
                    var contentPresenterFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
                    contentPresenterFactory.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                    contentPresenterFactory.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
                    toggleBorderFactory.AppendChild(contentPresenterFactory);

                    var toggleTemplate = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton));
                    toggleTemplate.VisualTree = toggleBorderFactory;
                    toggleFactory.SetValue(System.Windows.Controls.Control.TemplateProperty, toggleTemplate);

                    // O visual do ToggleButton ja e o proprio template,
                    // precisamos embrulhar em um Grid com ColumnDefinitions para ter texto + seta
                    var gridConteudo = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
                    // The grid gets the dark background as well, so the area around the text and
                    // arrow stays dark. ClipToBounds keeps long text from drawing outside the
                    // toggle.
                    gridConteudo.SetValue(System.Windows.Controls.Panel.BackgroundProperty, fundoEscuro);
                    gridConteudo.SetValue(System.Windows.UIElement.ClipToBoundsProperty, true);

                    // The text and arrow below are assigned to columns 0 and 1. A WPF Grid with no
                    // column definitions puts both in a single cell, where they overlap.
                    BelravelColunasTemplate.AdicionarAoCarregar(gridConteudo, 26);

                    // Texto do item selecionado (coluna 0)
                    var textBlockFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                    textBlockFactory.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(8, 0, 4, 0));
                    textBlockFactory.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                    textBlockFactory.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
                    textBlockFactory.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
                    textBlockFactory.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                    // SelectionBoxItem is how the ComboBox exposes the current selection for
                    // display, so this shows the selected item. CharacterEllipsis cuts it with
                    // "..." when it is wider than column 0.
                    textBlockFactory.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
                        new System.Windows.Data.Binding("SelectionBoxItem") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
                    textBlockFactory.SetValue(System.Windows.Controls.Grid.ColumnProperty, 0);
                    gridConteudo.AppendChild(textBlockFactory);

                    // Seta de dropdown (▾, coluna 1)
                    var setaFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                    // The arrow is a plain text glyph in column 1, not a drawn path, so its size
                    // follows FontSize 11.
                    setaFactory.SetValue(System.Windows.Controls.TextBlock.TextProperty, "▾");
                    setaFactory.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)));  // #E2E8F0 idem tema Clean
                    setaFactory.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 11d);
                    setaFactory.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                    setaFactory.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                    setaFactory.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(0, 0, 2, 0));
                    setaFactory.SetValue(System.Windows.Controls.Grid.ColumnProperty, 1);
                    gridConteudo.AppendChild(setaFactory);

                    // AppendChild on the ToggleButton factory makes gridConteudo the toggle's
                    // Content, which the ContentPresenter in toggleTemplate shows.
                    toggleFactory.AppendChild(gridConteudo);
                    gridFactory.AppendChild(toggleFactory);

                    // Popup (lista suspensa)
                    var popupFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
                    // ComboBox looks for a template part with exactly this name to drive its
                    // drop-down, so the name must stay as it is.
                    popupFactory.Name = "PART_Popup";
                    popupFactory.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
                    // WPF popup animations such as Slide play only when AllowsTransparency is
                    // true.
                    popupFactory.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
                    popupFactory.SetValue(System.Windows.UIElement.FocusableProperty, false);
                    popupFactory.SetValue(System.Windows.Controls.Primitives.Popup.PopupAnimationProperty, System.Windows.Controls.Primitives.PopupAnimation.Slide);
                    // IsOpen follows the combo's IsDropDownOpen, which the toggle binding above
                    // changes, so toggle and list open and close together.
                    popupFactory.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty,
                        new System.Windows.Data.Binding("IsDropDownOpen")
                        { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });

                    var popupBorderFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                    popupBorderFactory.SetValue(System.Windows.Controls.Border.BackgroundProperty, fundoEscuro);
                    popupBorderFactory.SetValue(System.Windows.Controls.Border.BorderBrushProperty, bordaAzul);
                    popupBorderFactory.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
                    // A cap of 360 makes longer lists scroll inside the ScrollViewer. MinWidth 180
                    // keeps the list at least that wide even under a narrower combo.
                    popupBorderFactory.SetValue(System.Windows.FrameworkElement.MaxHeightProperty, 360d);
                    popupBorderFactory.SetValue(System.Windows.FrameworkElement.MinWidthProperty, 180d);

                    var scrollViewerFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer));
                    scrollViewerFactory.SetValue(System.Windows.Controls.ScrollViewer.VerticalScrollBarVisibilityProperty, System.Windows.Controls.ScrollBarVisibility.Auto);
                    scrollViewerFactory.SetValue(System.Windows.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty, System.Windows.Controls.ScrollBarVisibility.Auto);

                    // ItemsPresenter is where the ComboBox places its item containers, and without
                    // it the list would show no items.
                    var itemsPresenterFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ItemsPresenter));
                    scrollViewerFactory.AppendChild(itemsPresenterFactory);
                    popupBorderFactory.AppendChild(scrollViewerFactory);

                    popupFactory.AppendChild(popupBorderFactory);
                    gridFactory.AppendChild(popupFactory);

                    // Template completo do ComboBox
                    var comboTemplate = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.ComboBox));
                    comboTemplate.VisualTree = gridFactory;
                    // Assigning Template replaces the default visual tree completely, so only the
                    // elements built above are drawn.
                    combo.Template = comboTemplate;

                    // Estilo dos itens internos da lista suspensa (ComboBoxItem)
                    var estiloItem = new System.Windows.Style(typeof(System.Windows.Controls.ComboBoxItem));
                    // Base look of each drop-down item. The two triggers below override Background
                    // when the item is selected or under the mouse.
                    estiloItem.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, fundoEscuro));
                    estiloItem.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, textoBranco));
                    estiloItem.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(8, 4, 8, 4)));

                    var triggerSelecionado = new System.Windows.Trigger { Property = System.Windows.Controls.ListBoxItem.IsSelectedProperty, Value = true };
                    triggerSelecionado.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 165, 233))));
                    triggerSelecionado.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, textoBranco));
                    estiloItem.Triggers.Add(triggerSelecionado);

                    // Added after the selected trigger. When both are true, WPF applies the later
                    // trigger's setters, so hovering a selected item shows the hover colour rather
                    // than the selection colour.
                    var triggerMouseOver = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
                    triggerMouseOver.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 64, 105))));
                    triggerMouseOver.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, textoBranco));
                    estiloItem.Triggers.Add(triggerMouseOver);

                    combo.ItemContainerStyle = estiloItem;
                }
                catch { }
            }


            private static System.Windows.Style CriarEstiloItemLista()
            {
                // Same scheme as the combo item style, but for ListViewItem rows, with smaller
                // padding and a transparent border. The caller must assign the returned style to a
                // list.
                var estilo = new System.Windows.Style(typeof(System.Windows.Controls.ListViewItem));
                estilo.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85))));  // #334155 idem tema Clean
                estilo.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, System.Windows.Media.Brushes.White));
                estilo.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderBrushProperty, System.Windows.Media.Brushes.Transparent));
                estilo.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(3, 2, 3, 2)));

                var triggerSelecionado = new System.Windows.Trigger
                {
                    Property = System.Windows.Controls.ListBoxItem.IsSelectedProperty,
                    Value = true
                };
                triggerSelecionado.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 165, 233))));
                triggerSelecionado.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, System.Windows.Media.Brushes.White));
                estilo.Triggers.Add(triggerSelecionado);

                // As in the combo style, this trigger comes after the selected one, so on a
                // selected row under the mouse the hover colour wins.
                var triggerMouseOver = new System.Windows.Trigger
                {
                    Property = System.Windows.UIElement.IsMouseOverProperty,
                    Value = true
                };
                triggerMouseOver.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 64, 105))));
                triggerMouseOver.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, System.Windows.Media.Brushes.White));
                estilo.Triggers.Add(triggerMouseOver);

                return estilo;
            }

            private static void EstilizarBotaoSecundario(Button botao)
            {
                // Secondary button look: dark fill with a grey border. A null button is ignored.
                // Only brushes and weight change, and the button keeps its template.
                if (botao == null) return;
                botao.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(27, 38, 56));
                botao.Foreground = System.Windows.Media.Brushes.White;
                botao.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(75, 85, 99));
                botao.BorderThickness = new Thickness(1);
                botao.FontWeight = FontWeights.SemiBold;
            }

            private static void EstilizarBotaoPrimario(Button botao)
            {
                // Primary button look: a stronger blue fill and a light-blue border, with
                // otherwise the same settings as the secondary style.
                if (botao == null) return;
                botao.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235));
                botao.Foreground = System.Windows.Media.Brushes.White;
                botao.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248));
                botao.BorderThickness = new Thickness(1);
                botao.FontWeight = FontWeights.SemiBold;
            }

            private static GridViewColumn CriarColuna(string titulo, string binding, double largura)
            {
                // DisplayMemberBinding resolves the path against each row's data item and shows it
                // as single-line text, unlike CriarColunaComQuebraTexto.
                return new GridViewColumn
                {
                    Header = titulo,
                    DisplayMemberBinding = new System.Windows.Data.Binding(binding),
                    Width = largura
                };
            }

            // Cria coluna com celula que quebra a linha automaticamente (sem truncar com "...")
            // Usado nas colunas de dados para que o usuario veja o valor completo.
            private static GridViewColumn CriarColunaComQuebraTexto(string titulo, string binding, double largura)
            {
                // If building the template throws, the catch falls back to CriarColuna, so the
                // caller always gets a column, possibly without wrapping.
                try
                {
                    // Fabrica visual do TextBlock da celula, com quebra de texto automatica
                    var tbFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                    tbFactory.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding(binding));
                    tbFactory.SetValue(System.Windows.Controls.TextBlock.TextWrappingProperty, System.Windows.TextWrapping.Wrap);
                    tbFactory.SetValue(System.Windows.Controls.TextBlock.PaddingProperty, new Thickness(4, 2, 4, 2));
                    // Largura minima para nao comprimir demais
                    tbFactory.SetValue(System.Windows.FrameworkElement.WidthProperty, System.Math.Max(60, largura - 12));
                    tbFactory.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);

                    // Used as CellTemplate, and the binding path resolves against the row item.
                    // WPF gives DisplayMemberBinding priority over CellTemplate, so that property
                    // is left unset here.
                    var dt = new System.Windows.DataTemplate();
                    dt.VisualTree = tbFactory;

                    var col = new GridViewColumn();
                    col.Header = titulo;
                    col.CellTemplate = dt;
                    col.Width = largura;
                    return col;
                }
                catch
                {
                    // Fallback para a versao simples caso a construcao do template falhe
                    return CriarColuna(titulo, binding, largura);
                }
            }

            // ---- Helpers do Dashboard "CheckEletrico Dashboard" ----
            // Cria um card padrao: titulo azul em negrito no topo +
            // conteudo (TextBlock) logo abaixo. Os card recebe Background/Border do tema.
            private static Border CriarCardResumo(string titulo, TextBlock conteudo, bool destaque = false)
            {
                // Row 0 sizes to the title. Row 1 takes the rest of the card's height for the
                // content.
                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                     // titulo
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // conteudo

                var lblTitulo = new TextBlock
                {
                    Text = titulo,
                    FontSize = 12.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248)), // #38BDF8 idem tema Clean accent
                    Margin = new Thickness(0, 0, 0, 7)
                };
                // The title sets no Grid.Row, so it stays in row 0.
                grid.Children.Add(lblTitulo);

                // conteudo is added as a child of this grid. WPF throws if an element already has
                // a parent, so each card needs its own TextBlock.
                Grid.SetRow(conteudo, 1);
                grid.Children.Add(conteudo);

                // Card chrome shared with CriarCardGauge: same fill, border brush and corner
                // radius, with slightly different padding there.
                return new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 33, 55)), // #122137 idem tema Clean card
                    BorderBrush = BelravelBrushBorder(),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(11),
                    Padding = new Thickness(13, 10, 13, 10),
                    Child = grid
                };
            }

            // Card do gauge: titulo + canvas com arco + texto %
            private static Border CriarCardGauge(string titulo, int score, TextBlock indicadores)
            {
                // Same two-row layout as CriarCardResumo: the title is in row 0 and the gauge and
                // indicators row is in row 1.
                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                grid.Children.Add(new TextBlock
                {
                    Text = titulo,
                    FontSize = 12.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 212, 191)), // #2DD4BF idem tema Clean success
                    Margin = new Thickness(0, 0, 0, 2)
                });

                // Linha inferior: gauge à esquerda + indicadores à direita (respiro)
                var linha = new Grid();
                // Columns are 220 fixed for the gauge, an 8-unit spacer, and the rest for the
                // indicators. The 210-wide gauge canvas centred in 220 leaves 5 units on each
                // side.
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });                  // espacador respiro
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // score is handed unchanged to CriarGaugeSaude, which clamps it itself.
                var gauge = CriarGaugeSaude(score);
                gauge.HorizontalAlignment = HorizontalAlignment.Center;
                gauge.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(gauge, 0);
                linha.Children.Add(gauge);

                // Overwrites any margin the caller set on indicadores. As with conteudo, this
                // TextBlock must not already have a parent.
                indicadores.Margin = new Thickness(2, 0, 0, 0);
                Grid.SetColumn(indicadores, 2);
                linha.Children.Add(indicadores);

                Grid.SetRow(linha, 1);
                grid.Children.Add(linha);

                return new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 33, 55)), // #122137 idem tema Clean card
                    BorderBrush = BelravelBrushBorder(),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(11),
                    Padding = new Thickness(12, 9, 12, 9),
                    Child = grid
                };
            }

            // Gauge em semicirculo (180 graus), centrado horizontalmente.
            // Arco colorido em 3 faixas (0-60 / 60-120 / 120-180) + ponteiro proporcional ao score + % no centro + rotulo qualitativo.
            private static Canvas CriarGaugeSaude(int score)
            {
                // Clamps to 0..100 so the pointer stays on the arc: -5 becomes 0 and 130 becomes
                // 100. The percent text and its colour also use the clamped value.
                if (score < 0) score = 0;
                if (score > 100) score = 100;

                var canvas = new Canvas
                {
                    Width = 210,
                    Height = 112,
                    Margin = new Thickness(0)
                };
                // With centre (105, 94) and radius 64, the arc's top is at y 30, and the 112-unit
                // height leaves 18 below the centre line.
                double cx = 105;   // centro X do gauge
                double cy = 94;    // centro Y do gauge (semicirculo aberto pra cima)
                double raio = 64;

                // Arco colorido em 3 faixas (baixo -> alto)
                AdicionarSegmentoGauge(canvas, cx, cy, raio, 180, 120, System.Windows.Media.Color.FromRgb(220, 53, 69));   // 0-60 vermelho
                // On the pointer's scale below, 180 is score 0 and 0 is score 100, so the bands
                // 180-120, 120-60 and 60-0 line up with scores of about 0-33, 33-67 and 67-100.
                AdicionarSegmentoGauge(canvas, cx, cy, raio, 120,  60, System.Windows.Media.Color.FromRgb(245, 158, 11));  // 60-120 amarelo
                AdicionarSegmentoGauge(canvas, cx, cy, raio,  60,   0, System.Windows.Media.Color.FromRgb(34, 197, 94));   // 120-180 verde

                // Ponteiro (linha branca) proporcional ao score
                double anguloRad = (180.0 - score / 100.0 * 180.0) * Math.PI / 180.0;
                double ponteiroLen = raio - 4;
                double pontaX = cx + Math.Cos(anguloRad) * ponteiroLen;
                double pontaY = cy - Math.Sin(anguloRad) * ponteiroLen;
                var ponteiro = new System.Windows.Shapes.Line
                {
                    X1 = cx, Y1 = cy,
                    X2 = pontaX, Y2 = pontaY,
                    StrokeThickness = 4,
                    Stroke = System.Windows.Media.Brushes.White,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap = System.Windows.Media.PenLineCap.Round
                };
                canvas.Children.Add(ponteiro);

                // Pivo branco sobre o centro do gauge
                var pivo = new System.Windows.Shapes.Ellipse
                {
                    Width = 14,
                    Height = 14,
                    Fill = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(cx - 7, cy - 7, 0, 0)
                };
                canvas.Children.Add(pivo);

                // Porcentagem no interior (acima do rotulo qualitativo)
                var txtPct = new TextBlock
                {
                    Text = score + "%",
                    FontSize = 25,
                    FontWeight = FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(ObterCorScore(score)),
                    Width = 210,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 45, 0, 0)
                };
                canvas.Children.Add(txtPct);

                // Rotulo qualitativo abaixo do %
                var txtRotulo = new TextBlock
                {
                    Text = ObterTextoScore(score),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = BelravelBrushMuted(),
                    Width = 210,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 73, 0, 0)
                };
                canvas.Children.Add(txtRotulo);

                return canvas;
            }
        }
    }
}
