/*
 * Builds the dark styling and the preflight warning dialog shown before automatic wiring.
 * ExecutarAvisoTabelaQdcAntesDaFiacao asks MostrarAvisoTabelaQdcAntesDaFiacao for the user's
 * choice and turns it into a go or stop flag. That method builds a WPF window listing the panels
 * from ColetarPaineisQdcFiacao, lets the user open the selected panel's table view in Revit or
 * continue, and falls back to a Revit TaskDialog if building or showing the window throws. Before
 * the window is shown, BelravelApplyLayoutRecursive walks its element trees and restyles text
 * boxes, combo boxes, buttons and bordered borders, with BelravelStyleButton choosing button
 * colours from their captions. BelravelApplyComboBoxTemplate replaces a ComboBox's control
 * template with one built in code.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Grid = System.Windows.Controls.Grid;
using ComboBox = System.Windows.Controls.ComboBox;


namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Builds a new ControlTemplate in code from FrameworkElementFactory nodes: a root grid
        /// holding a toggle button that shows the selected value and an arrow, plus a popup that
        /// hosts the items. Any exception is swallowed, so on failure the combo keeps whatever
        /// template it already had. A null combo is ignored.
        /// </summary>
        private static void BelravelApplyComboBoxTemplate(ComboBox combo)
        {
            try
            {
                if (combo == null) return;

                // These brushes are created once and shared by the toggle, the value grid and the
                // popup border, so all three use the same fill and accent edge.
                var bg = BelravelBrush(51, 65, 85);      // #334155
                var fg = System.Windows.Media.Brushes.White;
                var border = BelravelBrush(14, 165, 233); // #0EA5E9

                var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.ComboBox));

                // Raiz do template
                var rootGrid = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Grid));

                // ToggleButton principal do ComboBox
                var toggle = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
                toggle.Name = "ToggleButton";
                // The toggle is not focusable, so keyboard focus stays on the ComboBox rather than
                // moving to the inner button.
                toggle.SetValue(System.Windows.Controls.Primitives.ToggleButton.FocusableProperty, false);
                toggle.SetValue(System.Windows.Controls.Primitives.ToggleButton.BackgroundProperty, bg);
                toggle.SetValue(System.Windows.Controls.Primitives.ToggleButton.BorderBrushProperty, border);
                toggle.SetValue(System.Windows.Controls.Primitives.ToggleButton.BorderThicknessProperty, new Thickness(1));
                toggle.SetValue(System.Windows.Controls.Primitives.ToggleButton.PaddingProperty, new Thickness(0));
                toggle.SetValue(System.Windows.Controls.Primitives.ToggleButton.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
                toggle.SetValue(System.Windows.Controls.Primitives.ToggleButton.VerticalContentAlignmentProperty, System.Windows.VerticalAlignment.Stretch);
                // The two-way binding to the ComboBox's IsDropDownOpen lets a click on the toggle
                // open or close the list. Opening or closing from the ComboBox side also updates
                // the toggle's checked state.
                toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                    new System.Windows.Data.Binding("IsDropDownOpen")
                    {
                        Mode = System.Windows.Data.BindingMode.TwoWay,
                        RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                    });

                // Visual do botão do ToggleButton
                var border1 = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                // Inside the toggle's own template the templated parent is the toggle. These
                // bindings therefore pick up the bg, border brush and thickness set on the toggle
                // above, not values from the ComboBox.
                border1.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
                    new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
                border1.SetBinding(System.Windows.Controls.Border.BorderBrushProperty,
                    new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
                border1.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty,
                    new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });

                // Despite its name this is a ContentPresenter. It shows the toggle's content,
                // which is the value grid appended to the toggle further down.
                var dockPanel = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
                dockPanel.SetValue(System.Windows.Controls.ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
                dockPanel.SetValue(System.Windows.Controls.ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Stretch);
                border1.AppendChild(dockPanel);

                // Giving the toggle its own template replaces the default button chrome, so only
                // the border and content drawn here appear.
                var togglePreview = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton));
                togglePreview.VisualTree = border1;

                toggle.SetValue(System.Windows.Controls.Primitives.ToggleButton.TemplateProperty, togglePreview);

                // Área visual principal do valor selecionado + seta
                var dock = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
                dock.SetValue(System.Windows.Controls.Grid.BackgroundProperty, bg);
                // Clipping keeps the text and arrow inside the grid when the combo is narrow.
                dock.SetValue(System.Windows.Controls.Grid.ClipToBoundsProperty, true);

                // The TextBlocks below use Grid.Column 0 and 1. The grid therefore needs at least
                // two columns for the arrow to sit beside the text rather than on top of it.
                BelravelColunasTemplate.AdicionarAoCarregar(dock, 26);

                var text = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                text.SetValue(System.Windows.Controls.TextBlock.MarginProperty, new System.Windows.Thickness(8, 0, 4, 0));
                text.SetValue(System.Windows.Controls.TextBlock.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                text.SetValue(System.Windows.Controls.TextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
                text.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, fg);
                text.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis);
                // SelectionBoxItem is the ComboBox's copy of the selected item for the closed box,
                // so with no selection the text is empty. The margin and ellipsis trimming keep
                // long values on one line.
                text.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
                    new System.Windows.Data.Binding("SelectionBoxItem")
                    {
                        RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                    });
                text.SetValue(System.Windows.Controls.Grid.ColumnProperty, 0);
                dock.AppendChild(text);

                // The arrow is a text glyph rather than a path. It is sized by FontSize 11, with a
                // small right margin to keep it off the edge.
                var arrow = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                arrow.SetValue(System.Windows.Controls.TextBlock.TextProperty, "▾");
                arrow.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, BelravelBrush(226, 232, 240));
                arrow.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 11d);
                arrow.SetValue(System.Windows.Controls.TextBlock.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                arrow.SetValue(System.Windows.Controls.TextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                arrow.SetValue(System.Windows.Controls.TextBlock.MarginProperty, new System.Windows.Thickness(0, 0, 2, 0));
                arrow.SetValue(System.Windows.Controls.Grid.ColumnProperty, 1);
                dock.AppendChild(arrow);

                // The value grid becomes the toggle's content, which the ContentPresenter in the
                // toggle template displays. The toggle is the root grid's first child, and the
                // popup added later shares the same cell.
                toggle.AppendChild(dock);
                rootGrid.AppendChild(toggle);

                // Popup customizado
                var popup = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
                // ComboBox looks for a template part with this name to manage its drop-down, so
                // the name must stay exactly as it is.
                popup.Name = "PART_Popup";
                popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
                // WPF runs popup animations such as Slide only when AllowsTransparency is true.
                // Without it the list would appear without sliding.
                popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
                popup.SetValue(System.Windows.Controls.Primitives.Popup.FocusableProperty, false);
                popup.SetValue(System.Windows.Controls.Primitives.Popup.PopupAnimationProperty, System.Windows.Controls.Primitives.PopupAnimation.Slide);
                // The popup opens whenever the ComboBox's IsDropDownOpen is true, so toggle clicks
                // and any other way of opening the list all show this same popup.
                popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty,
                    new System.Windows.Data.Binding("IsDropDownOpen")
                    {
                        RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                    });

                var popupBorder = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                popupBorder.SetValue(System.Windows.Controls.Border.BackgroundProperty, bg);
                popupBorder.SetValue(System.Windows.Controls.Border.BorderBrushProperty, border);
                popupBorder.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
                // The list height is capped at 360 by this border, and its minimum width is 240
                // whatever the combo's own width. The ComboBox's MaxDropDownHeight is not bound
                // anywhere in this template.
                popupBorder.SetValue(System.Windows.FrameworkElement.MaxHeightProperty, 360d);
                popupBorder.SetValue(System.Windows.FrameworkElement.MinWidthProperty, 240d);

                var scroll = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer));
                scroll.SetValue(System.Windows.Controls.ScrollViewer.VerticalScrollBarVisibilityProperty, System.Windows.Controls.ScrollBarVisibility.Auto);
                scroll.SetValue(System.Windows.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty, System.Windows.Controls.ScrollBarVisibility.Auto);

                // ItemsPresenter is where the ComboBox places its generated items. Because it sits
                // inside the ScrollViewer, lists taller than the cap scroll.
                var itemsPresenter = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ItemsPresenter));
                scroll.AppendChild(itemsPresenter);

                popupBorder.AppendChild(scroll);
                popup.AppendChild(popupBorder);
                rootGrid.AppendChild(popup);

                // The template is assigned only after the whole tree is built, so an exception
                // anywhere above skips this assignment.
                template.VisualTree = rootGrid;
                combo.Template = template;
            }
            catch { }
        }

        private static void BelravelStyleButton(Button b, bool primary)
        {
            try
            {
                if (b == null) return;
                // Non-string Content is matched through its ToString text. Null Content gives an
                // empty caption, so only the primary flag can make that button blue.
                string ct = (b.Content != null ? b.Content.ToString().Trim().ToLowerInvariant() : string.Empty);
                // For example, "Prosseguir" becomes "prosseguir" and is blue. "Abrir Tabela Do
                // QDC" becomes "abrir tabela do qdc", which contains no listed word, so it stays
                // neutral unless primary is passed.
                bool isPrimary = primary || ct == "ok" || ct.Contains("prosseguir") || ct.Contains("sim") || ct.Contains("anotar") || ct.Contains("manual") || ct.Contains("gerar") || ct.Contains("criar") || ct.Contains("confirmar") || ct.Contains("continuar") || ct.Contains("aplicar");

                // Foreground and weight are set on every branch, overwriting any values the button
                // already had.
                b.Foreground = System.Windows.Media.Brushes.White;
                b.FontWeight = FontWeights.SemiBold;

                if (ct == "selecionar todos")
                {
                    b.Background = BelravelBrush(8, 209, 154);   // verde fixo
                    b.BorderBrush = BelravelBrush(74, 222, 128);
                }
                else if (ct == "cancelar")
                {
                    b.Background = BelravelBrush(220, 38, 38);   // vermelho fixo
                    b.BorderBrush = BelravelBrush(248, 113, 113);
                }
                else if (isPrimary)
                {
                    b.Background = BelravelBrush(37, 99, 235);   // outros botões principais em azul
                    b.BorderBrush = BelravelBrush(56, 189, 248);
                }
                else
                {
                    b.Background = BelravelBrush(31, 41, 55);    // botões neutros
                    b.BorderBrush = BelravelBrush(75, 85, 99);
                }

                // Thickness is applied after the colours. An exception anywhere in the try is
                // ignored and leaves the earlier assignments in place.
                b.BorderThickness = new Thickness(1);
            }
            catch { }
        }

        /// <summary>
        /// Restyles root, then every descendant reachable through the visual tree and through the
        /// logical tree. Each of the three stages has its own try, so a failure styling one element
        /// still lets its children be visited, and a failure in the visual walk does not stop the
        /// logical walk. An element reached through both trees is styled once for each path that
        /// reaches it.
        /// </summary>
        private static void BelravelApplyLayoutRecursive(DependencyObject root)
        {
            if (root == null) return;

            try
            {
                var tb = root as System.Windows.Controls.TextBox;
                if (tb != null) BelravelStyleTextBox(tb);

                var combo = root as System.Windows.Controls.ComboBox;
                if (combo != null)
                {
                    BelravelStyleComboBox(combo);
                }

                var btn = root as System.Windows.Controls.Button;
                if (btn != null)
                {
                    string ct = (btn.Content != null ? btn.Content.ToString().Trim().ToLowerInvariant() : string.Empty);
                    // This caption list is shorter than the one in BelravelStyleButton, but that
                    // method repeats the check with its own list. The effective primary set is
                    // therefore the union of both lists.
                    bool isPrimary = ct == "ok" || ct.Contains("prosseguir") || ct.Contains("sim") || ct.Contains("anotar") || ct.Contains("manual") || ct.Contains("gerar") || ct.Contains("criar") || ct.Contains("confirmar");
                    BelravelStyleButton(btn, isPrimary);
                }

                var border = root as System.Windows.Controls.Border;
                if (border != null)
                {
                    // Only borders that draw an edge on at least one side and do not use a
                    // gradient fill get the accent brush. In the preflight dialog this recolours
                    // the center panel, while the gradient header and the zero-thickness footer
                    // keep their brushes.
                    if (!(border.Background is System.Windows.Media.LinearGradientBrush) &&
                        (border.BorderThickness.Left > 0 || border.BorderThickness.Top > 0 || border.BorderThickness.Right > 0 || border.BorderThickness.Bottom > 0))
                    {
                        border.BorderBrush = BelravelBrush(14, 165, 233);
                    }
                }
            }
            catch { }

            try
            {
                // A window that has not been shown yet may have no visual children, so this loop
                // can find nothing. The logical walk below still reaches the content set through
                // Content and Child.
                int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < count; i++)
                    BelravelApplyLayoutRecursive(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
            }
            catch { }

            try
            {
                // Logical children can be plain objects, such as a button's string content, so
                // only DependencyObjects are followed.
                foreach (var obj in System.Windows.LogicalTreeHelper.GetChildren(root))
                {
                    var dep = obj as System.Windows.DependencyObject;
                    if (dep != null) BelravelApplyLayoutRecursive(dep);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when the user chooses Prosseguir. Cancelar and AbrirTabelaQdc both
        /// return false, so opening the QDC table stops the wiring command and leaves that table
        /// view active. An exception escaping the dialog returns true, so wiring then proceeds.
        /// </summary>
        private bool ExecutarAvisoTabelaQdcAntesDaFiacao(UIDocument uidoc, Document doc)
        {
            try
            {
                // Any action value not matched below shows the dialog again.
                while (true)
                {
                    var acao = MostrarAvisoTabelaQdcAntesDaFiacao(uidoc, doc);

                    if (acao == FiacaoPreflightAction.Cancelar)
                        return false;

                    if (acao == FiacaoPreflightAction.Prosseguir)
                        return true;

                    if (acao == FiacaoPreflightAction.AbrirTabelaQdc)
                        return false;
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Builds and shows a modal window with a header, a panel selector with status text and
        /// three buttons, then returns the action the user picked. Each button handler writes the
        /// captured result before closing. If anything throws while building or showing the window,
        /// a Revit TaskDialog asks the same question: OK maps to Prosseguir and anything else to
        /// Cancelar.
        /// </summary>
        private FiacaoPreflightAction MostrarAvisoTabelaQdcAntesDaFiacao(UIDocument uidoc, Document doc)
        {
            try
            {
                // The list becomes the combo's items, and its Count drives the initial selection
                // and status text. A null list would throw at paineis.Count below and fall through
                // to the TaskDialog fallback.
                var paineis = ColetarPaineisQdcFiacao(doc);

                // With SizeToContent.Height the window's height follows its content rather than
                // the 520 given here. MinHeight 460 still applies, and the width stays 860 until
                // the user resizes.
                var win = new Window
                {
                    Title = "BELRAVEL Electric Tools - Fiação Automática",
                    Width = 860,
                    Height = 520,
                    MinWidth = 780,
                    MinHeight = 460,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ResizeMode = ResizeMode.CanResizeWithGrip,
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 20, 32)),
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.Height
                };

                // This default covers closes that bypass the buttons, such as the title bar close
                // button.
                var result = FiacaoPreflightAction.Cancelar;

                // Three auto-height rows hold the header, the center panel and the footer buttons.
                var root = new Grid { Margin = new Thickness(14) };
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // Angle 0 makes the gradient run left to right. The gradient fill also keeps
                // BelravelApplyLayoutRecursive from replacing this border's brush.
                var header = new Border
                {
                    Background = new System.Windows.Media.LinearGradientBrush(
                        System.Windows.Media.Color.FromRgb(10, 143, 232),
                        System.Windows.Media.Color.FromRgb(8, 209, 154), 0),
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(18, 16, 18, 16),
                    Margin = new Thickness(0, 0, 0, 12)
                };

                var headerStack = new StackPanel();
                headerStack.Children.Add(new TextBlock
                {
                    Text = "Fiação Automática",
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 22,
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap
                });
                headerStack.Children.Add(new TextBlock
                {
                    Text = "Verificação necessária antes de anotar os eletrodutos.",
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 255, 255, 255)),
                    FontSize = 12,
                    Margin = new Thickness(0, 6, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
                header.Child = headerStack;
                Grid.SetRow(header, 0);
                root.Children.Add(header);

                // This border has a solid fill and thickness 1, so the recursive styling later
                // sets its edge to the accent brush, the same colour already given here.
                var center = new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 41, 55)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 165, 233)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(18),
                    Margin = new Thickness(0, 0, 0, 12),
                    MinHeight = 210
                };

                var centerStack = new StackPanel();
                center.Child = centerStack;

                centerStack.Children.Add(new TextBlock
                {
                    Text = "Antes de prosseguir, certifique-se de que a tabela do QDC foi totalmente preenchida e que seus circuitos e dados estão corretos.",
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });

                centerStack.Children.Add(new TextBlock
                {
                    Text = "\nA Fiação Automática depende dos circuitos, cargas, tensão, fases, disjuntor, seção dos condutores e dados do QDC estarem corretos.",
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)),
                    FontSize = 12,
                    LineHeight = 18,
                    TextWrapping = TextWrapping.Wrap
                });

                centerStack.Children.Add(new TextBlock
                {
                    Text = "Tabela do QDC:",
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 14, 0, 4)
                });

                // With an empty list SelectedIndex is -1 and the combo starts with no selection.
                var comboQdc = new ComboBox
                {
                    Height = 34,
                    MinWidth = 760,
                    MaxDropDownHeight = 300,
                    ItemsSource = paineis,
                    SelectedIndex = paineis.Count > 0 ? 0 : -1,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                // Styling runs here and again through BelravelApplyLayoutRecursive before the
                // window is shown.
                BelravelStyleComboBox(comboQdc);
                centerStack.Children.Add(comboQdc);

                // The initial text depends only on whether any panel was found. For a non-empty
                // list, the code below replaces it at once with the first item's table status.
                var statusQdc = new TextBlock
                {
                    Text = paineis.Count > 0 ? "Selecione o QDC na lista e clique em Abrir Tabela Do QDC." : "Nenhum QDC/Painel foi encontrado na categoria Equipamentos Elétricos.",
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 236, 179)),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };
                centerStack.Children.Add(statusQdc);

                // Keeps the status in step with the selection. A missing selection, or an item
                // that is not a PainelQdcItemFiacao, asks for a choice; otherwise the status
                // reports the table name or says that no table exists.
                comboQdc.SelectionChanged += (s, e) =>
                {
                    var item = comboQdc.SelectedItem as PainelQdcItemFiacao;
                    if (item == null)
                    {
                        statusQdc.Text = "Selecione um QDC/Painel.";
                        return;
                    }

                    statusQdc.Text = item.TemTabela
                        ? "Tabela encontrada: " + SafeString(item.NomeTabela)
                        : "Este QDC ainda não possui tabela de painel criada.";
                };

                // Repeats the handler's logic for the preselected first item. SelectedIndex was
                // set in the initializer before SelectionChanged was hooked up, so the handler
                // never ran for that first selection.
                if (comboQdc.SelectedIndex >= 0)
                {
                    var firstItem = comboQdc.SelectedItem as PainelQdcItemFiacao;
                    if (firstItem != null)
                    {
                        statusQdc.Text = firstItem.TemTabela
                            ? "Tabela encontrada: " + SafeString(firstItem.NomeTabela)
                            : "Este QDC ainda não possui tabela de painel criada.";
                    }
                }

                Grid.SetRow(center, 1);
                root.Children.Add(center);

                // The negative margins cancel the root grid's 14-unit margin on the left, right
                // and bottom, so the footer strip reaches the window edges.
                var bottom = new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 26, 42)),
                    Padding = new Thickness(12),
                    Margin = new Thickness(-14, 0, -14, -14)
                };

                // Buttons are right-aligned, and each carries the 8-unit left margin from
                // CriarBotaoPreflightFiacao, which spaces them apart.
                var buttons = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };

                // This button is red because of its caption, even though principal is false.
                var btnCancelar = CriarBotaoPreflightFiacao("Cancelar", false);
                btnCancelar.Click += (s, e) =>
                {
                    result = FiacaoPreflightAction.Cancelar;
                    win.DialogResult = false;
                    win.Close();
                };
                buttons.Children.Add(btnCancelar);

                // Width 190 widens this button past MinWidth 120 so the longer caption fits.
                var btnAbrirTabela = CriarBotaoPreflightFiacao("Abrir Tabela Do QDC", false);
                btnAbrirTabela.Width = 190;
                btnAbrirTabela.Click += (s, e) =>
                {
                    var item = comboQdc.SelectedItem as PainelQdcItemFiacao;

                    // Both the item and its panel must exist. Otherwise a message is shown and the
                    // window stays open so the user can pick again.
                    if (item == null || item.Painel == null)
                    {
                        BelravelShowCompactMessage(
                            "BELRAVEL Electric Tools - Fiação Automática",
                            "Tabela do QDC",
                            "Selecione um QDC/Painel na lista.",
                            "Fechar");
                        return;
                    }

                    // A panel without a table view gets a message and the dialog stays open. Only
                    // a non-null Tabela reaches the view switch below.
                    if (item.Tabela == null)
                    {
                        BelravelShowCompactMessage(
                            "BELRAVEL Electric Tools - Fiação Automática",
                            "Tabela do QDC não encontrada",
                            "Não foi encontrada uma tabela de painel criada para o QDC selecionado.\n\nQDC: " + SafeString(item.NomePainel) + "\n\nCrie a tabela do painel no Revit e preencha os circuitos e dados antes de usar a Fiação Automática.",
                            "Fechar");
                        return;
                    }

                    try
                    {
                        // Switching the active view comes first, and result and DialogResult are
                        // set only after it succeeds. If the assignment throws, the window stays
                        // open with a message and result is unchanged.
                        uidoc.ActiveView = item.Tabela;
                        result = FiacaoPreflightAction.AbrirTabelaQdc;
                        win.DialogResult = true;
                        win.Close();
                    }
                    catch
                    {
                        BelravelShowCompactMessage(
                            "BELRAVEL Electric Tools - Fiação Automática",
                            "Tabela do QDC",
                            "A tabela do QDC foi localizada, mas não foi possível abrir automaticamente a vista.\n\nTabela: " + SafeString(item.NomeTabela),
                            "Fechar");
                    }
                };
                buttons.Children.Add(btnAbrirTabela);

                // Prosseguir is the only button built as principal. Its caption also matches the
                // primary list in BelravelStyleButton, so it stays blue after the recursive
                // styling.
                var btnProsseguir = CriarBotaoPreflightFiacao("Prosseguir", true);
                btnProsseguir.Click += (s, e) =>
                {
                    result = FiacaoPreflightAction.Prosseguir;
                    win.DialogResult = true;
                    win.Close();
                };
                buttons.Children.Add(btnProsseguir);

                bottom.Child = buttons;
                Grid.SetRow(bottom, 2);
                root.Children.Add(bottom);

                win.Content = root;

                // Styling runs after the whole tree is assembled and before ShowDialog, so every
                // button, combo and bordered panel built above is reached through the logical
                // tree.
                BelravelApplyLayoutRecursive(win);
                // ShowDialog blocks until the window closes, and by then any button handler that
                // ran has already written result.
                win.ShowDialog();
                return result;
            }
            catch
            {
                // This fallback runs when building or showing the window throws. It offers only OK
                // or Cancel, without the panel selector or the option to open a table.
                var td = new TaskDialog("BELRAVEL Electric Tools - Fiação Automática");
                td.MainInstruction = "Antes de prosseguir";
                td.MainContent = "Antes de prosseguir, certifique-se de que a tabela do QDC foi totalmente preenchida e que seus circuitos e dados estão corretos.";
                td.CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel;
                return td.Show() == TaskDialogResult.Ok ? FiacaoPreflightAction.Prosseguir : FiacaoPreflightAction.Cancelar;
            }
        }

        /// <summary>
        /// Builds buttons with the same palette as BelravelStyleButton. A "cancelar" caption is red
        /// even when principal is true. The caption is trimmed and lower-cased before matching, so
        /// "  Cancelar " also turns red.
        /// </summary>
        private Button CriarBotaoPreflightFiacao(string texto, bool principal)
        {
            // MinWidth, Height, Margin and Padding set here are left alone by BelravelStyleButton,
            // which changes only colours, foreground, weight and border thickness.
            var b = new Button
            {
                Content = texto,
                MinWidth = 120,
                Height = 34,
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(16, 0, 16, 0),
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                Background = principal
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 41, 55)),
                BorderBrush = principal
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(75, 85, 99))
            };

            // Null or whitespace text gives an empty caption, which matches neither special case
            // and keeps the colours chosen from principal.
            var ct = string.IsNullOrWhiteSpace(texto) ? string.Empty : texto.Trim().ToLowerInvariant();
            if (ct == "cancelar")
            {
                b.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));
                b.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113));
            }
            else if (ct == "selecionar todos")
            {
                b.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(8, 209, 154));
                b.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 222, 128));
            }

            return b;
        }
    }
}
