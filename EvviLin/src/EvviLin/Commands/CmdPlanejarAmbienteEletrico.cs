/*
 * Shows a modal WPF list of MEP spaces so the user can pick the ones to plan, and reads a
 * per-space name mapping from the project's extensible storage. The picker gets its candidates
 * from ColetarSpacesParaPlanejamento and preselects spaces already selected in Revit. A combo box
 * reruns the organisation of the list, and the picked Space objects come back only when OK closes
 * the dialog. Two helpers build the item template and item container style that give each row a
 * rounded dark card and a blue selection highlight. The storage reader parses one id-to-name line
 * per entry into a dictionary keyed by integer space id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using UiButton = System.Windows.Controls.Button;
using UiColor = System.Windows.Media.Color;
using UiColumnDefinition = System.Windows.Controls.ColumnDefinition;
using UiComboBox = System.Windows.Controls.ComboBox;
using UiDataGrid = System.Windows.Controls.DataGrid;
using UiDataGridBoundColumn = System.Windows.Controls.DataGridBoundColumn;
using UiGrid = System.Windows.Controls.Grid;
using UiGridUnitType = System.Windows.GridUnitType;
using UiListBox = System.Windows.Controls.ListBox;
using UiPanel = System.Windows.Controls.Panel;
using UiRowDefinition = System.Windows.Controls.RowDefinition;
using UiStackPanel = System.Windows.Controls.StackPanel;
using UiTextBlock = System.Windows.Controls.TextBlock;
using UiTextBox = System.Windows.Controls.TextBox;
using UiWindow = System.Windows.Window;
using UiBrush = System.Windows.Media.Brush;
using UiBrushes = System.Windows.Media.Brushes;
using UiApplication = Autodesk.Revit.UI.UIApplication;
using UiButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using UiDocument = Autodesk.Revit.UI.UIDocument;
using UiListBoxItem = System.Windows.Controls.ListBoxItem;
using UiRectangle = System.Windows.Shapes.Rectangle;
using UiSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace EvviLin.Commands
{
    public partial class CmdPlanejarAmbienteEletrico : IExternalCommand
    {
        /// <summary>
        /// Builds and shows the picker, then blocks until the window closes. The OK handler fills
        /// the result list, and the method returns it only when DialogResult is true. Cancel,
        /// closing the window, an empty candidate list or any exception all give an empty list, so
        /// callers can test Count instead of checking for null.
        /// </summary>
        private static List<Space> SelecionarSpacesPlanejamentoPorLista(UiDocument uidoc, Document doc)
        {
            // Captured by the OK click handler, which clears and refills it. It stays empty unless
            // OK succeeds.
            List<Space> resultado = new List<Space>();

            try
            {
                // Without both documents nothing can be collected or preselected, so the empty
                // list is returned at once.
                if (uidoc == null || doc == null) return resultado;

                // Candidates come from the document's active view. Each item wraps a Space and the
                // Texto shown in the list.
                List<SpaceEscolhaPlanejamentoItem> itens = ColetarSpacesParaPlanejamento(doc, doc.ActiveView);
                // With no candidates the window is never opened: the user is told why and the
                // caller gets the empty list.
                if (itens.Count == 0)
                {
                    BelravelTechDialog.ShowMessage(
                        "BELRAVEL Electric Tools - Planejar Ambiente",
                        "Nenhum espaço encontrado",
                        "Nenhum espaço MEP válido foi encontrado no projeto ou na vista atual.");
                    return resultado;
                }

                // Holds the integer ids of the spaces selected in Revit before the picker opens.
                // Selected elements that are not spaces are ignored. If the selection cannot be
                // read, the set stays empty and the window still opens with nothing preselected.
                HashSet<int> selecionadosOriginalmente = new HashSet<int>();
                try
                {
                    ICollection<ElementId> selIds = uidoc.Selection.GetElementIds();
                    if (selIds != null)
                    {
                        foreach (ElementId sid in selIds)
                        {
                            Space sp = doc.GetElement(sid) as Space;
                            // Ids are compared as ints through BelravelIdInt, so the same
                            // conversion must be used wherever this set is checked.
                            if (sp != null) selecionadosOriginalmente.Add(BelravelIdInt(sp.Id));
                        }
                    }
                }
                catch { }

                // Resizable, centred modal window. The minimum size keeps the header, the list and
                // both button rows visible.
                UiWindow janela = new UiWindow
                {
                    Title = "BELRAVEL Electric Tools - Selecionar Espaços",
                    Width = 720,
                    Height = 590,
                    MinWidth = 620,
                    MinHeight = 500,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ResizeMode = ResizeMode.CanResizeWithGrip
                };

                // Three rows: the header (auto height), the list panel (takes the remaining
                // height) and the OK/Cancel row (auto height).
                UiGrid raiz = new UiGrid { Margin = new Thickness(14) };
                raiz.RowDefinitions.Add(new UiRowDefinition { Height = GridLength.Auto });
                raiz.RowDefinitions.Add(new UiRowDefinition { Height = new GridLength(1, UiGridUnitType.Star) });
                raiz.RowDefinitions.Add(new UiRowDefinition { Height = GridLength.Auto });
                janela.Content = raiz;

                Border cabecalho = BelravelTechStyle.Header(
                    "Selecionar Espaços",
                    "Escolha um ou mais espaços MEP para planejar. Use Ctrl ou Shift para selecionar vários.");
                UiGrid.SetRow(cabecalho, 0);
                raiz.Children.Add(cabecalho);

                // Dark card that frames the list area. Its bottom margin separates it from the
                // OK/Cancel row.
                Border conteudo = new Border
                {
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 0, 0, 10),
                    Background = new UiSolidColorBrush(UiColor.FromRgb(20, 29, 43)),
                    BorderBrush = new UiSolidColorBrush(UiColor.FromRgb(57, 220, 255)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10)
                };

                // Inner rows hold the title, the organise-by row, the list itself and the help
                // text with the bulk-selection buttons. The list row is star-sized so it grows
                // with the window.
                UiGrid internoLista = new UiGrid();
                internoLista.RowDefinitions.Add(new UiRowDefinition { Height = GridLength.Auto });
                internoLista.RowDefinitions.Add(new UiRowDefinition { Height = GridLength.Auto });
                internoLista.RowDefinitions.Add(new UiRowDefinition { Height = new GridLength(1, UiGridUnitType.Star) });
                internoLista.RowDefinitions.Add(new UiRowDefinition { Height = GridLength.Auto });

                UiTextBlock titulo = new UiTextBlock
                {
                    Text = "Espaços MEP",
                    FontWeight = FontWeights.Bold,
                    FontSize = 13,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                UiGrid.SetRow(titulo, 0);
                internoLista.Children.Add(titulo);

                UiStackPanel linhaOrganizacao = new UiStackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 8)
                };

                linhaOrganizacao.Children.Add(new UiTextBlock
                {
                    Text = "Organizar por:",
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 8, 0)
                });

                // The text of the selected entry is what OrganizarItensSelecaoPlanejamento
                // receives as the organising mode. Index 0 makes Grupo / Unidade the default.
                UiComboBox organizarPor = new UiComboBox
                {
                    Width = 190,
                    Height = 30,
                    ItemsSource = new[] { "Grupo / Unidade", "Nome do Ambiente" },
                    SelectedIndex = 0
                };
                linhaOrganizacao.Children.Add(organizarPor);

                UiGrid.SetRow(linhaOrganizacao, 1);
                internoLista.Children.Add(linhaOrganizacao);

                // Extended mode gives the Ctrl and Shift multi-selection promised in the header.
                // The list is bound directly to itens, the same collection later wrapped by its
                // default collection view, so selections refer to the same item objects.
                UiListBox lista = new UiListBox
                {
                    ItemsSource = itens,
                    DisplayMemberPath = nameof(SpaceEscolhaPlanejamentoItem.Texto),
                    SelectionMode = System.Windows.Controls.SelectionMode.Extended,
                    MinHeight = 160,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Margin = new Thickness(0, 0, 0, 8),
                    Background = new UiSolidColorBrush(UiColor.FromRgb(15, 23, 42)),
                    Foreground = UiBrushes.White,
                    BorderBrush = new UiSolidColorBrush(UiColor.FromRgb(34, 211, 238)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(8),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
                };
                // Horizontal scrolling is disabled so wrapped item text is laid out to the list
                // width instead of widening the rows.
                ScrollViewer.SetVerticalScrollBarVisibility(lista, ScrollBarVisibility.Auto);
                ScrollViewer.SetHorizontalScrollBarVisibility(lista, ScrollBarVisibility.Disabled);

                // Styling is optional here. If building or assigning the template or container
                // style throws, the list falls back to showing Texto through DisplayMemberPath.
                try
                {
                    lista.ItemTemplate = CriarTemplateTextoEspacoPlanejamento();
                    lista.ItemContainerStyle = CriarEstiloItemEspacoPlanejamento();
                }
                catch
                {
                }

                // Preserva seleção anterior quando a tela é aberta.
                foreach (SpaceEscolhaPlanejamentoItem item in itens)
                {
                    // Each item is checked on its own, so one failing item cannot stop the rest
                    // from being preselected. Example: if spaces 101 and 205 were selected in
                    // Revit and both are candidates, both rows start highlighted.
                    try
                    {
                        if (item != null && item.Space != null && selecionadosOriginalmente.Contains(BelravelIdInt(item.Space.Id)))
                            lista.SelectedItems.Add(item);
                    }
                    catch { }
                }

                // Works out the organised order. The flag says whether this is a user-driven
                // change that should also refresh the view, reselect items and restore the scroll
                // position.
                Action<bool> aplicarOrganizacao = null;
                aplicarOrganizacao = (preservarScroll) =>
                {
                    try
                    {
                        // The order is computed from the same itens list and the combo's current
                        // text. A null SelectedItem becomes an empty string through
                        // Convert.ToString.
                        List<SpaceEscolhaPlanejamentoItem> itensOrdenados = OrganizarItensSelecaoPlanejamento(
                            itens,
                            Convert.ToString(organizarPor.SelectedItem));

                        // The offset is read before the refresh so the scroll position can be put
                        // back afterwards. Without a ScrollViewer the offset defaults to 0.
                        ScrollViewer scroll = ObterScrollViewerInterno(lista);
                        double offsetAnterior = scroll != null ? scroll.VerticalOffset : 0.0;

                        // Mantém a MESMA coleção base. Apenas aplica uma visão ordenada
                        // temporária na ListBox, para não remover seleção Ctrl+clique
                        // nem perder os itens escolhidos durante a organização.
                        System.ComponentModel.ICollectionView view = System.Windows.Data.CollectionViewSource.GetDefaultView(itens);
                        // Only the combo-change path refreshes and reselects; the initial call
                        // with false leaves the bound view as it is.
                        if (preservarScroll)
                        {
                            view.Refresh();
                            if (lista.Items != null)
                            {
                                // Reselection uses selecionadosOriginalmente, the Revit selection
                                // captured when the window opened, and adds those items back after
                                // the refresh.
                                foreach (SpaceEscolhaPlanejamentoItem item in itensOrdenados)
                                {
                                    try
                                    {
                                        if (item != null && item.Space != null && selecionadosOriginalmente.Contains(BelravelIdInt(item.Space.Id)))
                                            lista.SelectedItems.Add(item);
                                    }
                                    catch { }
                                }
                            }

                            // Puts back the offset read before the refresh so the list does not
                            // jump to the top.
                            if (scroll != null)
                                scroll.ScrollToVerticalOffset(offsetAnterior);
                        }
                    }
                    catch
                    {
                    }
                };

                // Every change of organising mode reruns the organisation with the scroll position
                // preserved.
                organizarPor.SelectionChanged += (s, e) => aplicarOrganizacao(true);
                aplicarOrganizacao(false);

                UiGrid.SetRow(lista, 2);
                internoLista.Children.Add(lista);

                UiStackPanel rodapeLista = new UiStackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };

                UiTextBlock ajuda = new UiTextBlock
                {
                    Text = "Use Grupo / Unidade para planejar uma unidade por vez ou Nome do Ambiente para reunir, por exemplo, todos os quartos, cozinhas ou salas de várias unidades.",
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                rodapeLista.Children.Add(ajuda);

                UiStackPanel linhaBotoesLista = new UiStackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                };

                UiButton btnSelecionarTodos = new UiButton { Content = "Selecionar Todos", Width = 140, Height = 32, Margin = new Thickness(0, 0, 6, 0) };
                UiButton btnLimparSelecao = new UiButton { Content = "Limpar Seleção", Width = 130, Height = 32, Margin = new Thickness(0, 0, 6, 0) };

                // These act on the whole ListBox. Limpar Seleção also clears any spaces that were
                // preselected from Revit.
                btnSelecionarTodos.Click += (s, e) => lista.SelectAll();
                btnLimparSelecao.Click += (s, e) => lista.UnselectAll();

                linhaBotoesLista.Children.Add(btnSelecionarTodos);
                linhaBotoesLista.Children.Add(btnLimparSelecao);
                rodapeLista.Children.Add(linhaBotoesLista);

                UiGrid.SetRow(rodapeLista, 3);
                internoLista.Children.Add(rodapeLista);

                conteudo.Child = internoLista;
                UiGrid.SetRow(conteudo, 1);
                raiz.Children.Add(conteudo);

                UiStackPanel rodape = new UiStackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };

                UiButton btnCancelarLista = new UiButton { Content = "Cancelar", Width = 110, Height = 34, Margin = new Thickness(6, 0, 0, 0) };
                UiButton btnOkLista = new UiButton { Content = "OK", Width = 110, Height = 34, Margin = new Thickness(6, 0, 0, 0) };

                // Setting DialogResult on a window opened with ShowDialog closes it. ShowDialog
                // then returns false, which leads to the empty result at the end.
                btnCancelarLista.Click += (s, e) => janela.DialogResult = false;
                // Copies the chosen items' spaces into resultado in SelectedItems order. Anything
                // that is not a valid item, or has no Space, is skipped.
                btnOkLista.Click += (s, e) =>
                {
                    resultado.Clear();

                    foreach (object selecionado in lista.SelectedItems)
                    {
                        SpaceEscolhaPlanejamentoItem itemEscolhido = selecionado as SpaceEscolhaPlanejamentoItem;
                        if (itemEscolhido != null && itemEscolhido.Space != null)
                            resultado.Add(itemEscolhido.Space);
                    }

                    // With nothing selected, the window stays open after the warning so the user
                    // can pick again or cancel.
                    if (resultado.Count == 0)
                    {
                        BelravelTechDialog.ShowMessage(
                            "BELRAVEL Electric Tools - Planejar Ambiente",
                            "Nenhum espaço selecionado",
                            "Selecione pelo menos um espaço, ou clique em Cancelar para sair.");
                        return;
                    }

                    // Closing with true is what makes the method return the filled list.
                    janela.DialogResult = true;
                };

                rodape.Children.Add(btnCancelarLista);
                rodape.Children.Add(btnOkLista);
                UiGrid.SetRow(rodape, 2);
                raiz.Children.Add(rodape);

                // The shared window style is applied once all controls exist. The list's colours,
                // padding and templates are then set again, so these values are what the list
                // shows even if the shared styling changed them.
                BelravelTechStyle.ApplyWindow(janela);
                try
                {
                    lista.Background = new UiSolidColorBrush(UiColor.FromRgb(15, 23, 42));
                    lista.Foreground = UiBrushes.White;
                    lista.BorderBrush = new UiSolidColorBrush(UiColor.FromRgb(34, 211, 238));
                    lista.BorderThickness = new Thickness(1);
                    lista.Padding = new Thickness(8);
                    lista.ItemTemplate = CriarTemplateTextoEspacoPlanejamento();
                    lista.ItemContainerStyle = CriarEstiloItemEspacoPlanejamento();
                }
                catch
                {
                }

                // Blocks until the window closes. Only an explicit true from the OK handler
                // returns the selection.
                bool? dialogo = janela.ShowDialog();
                if (dialogo == true) return resultado;
            }
            catch
            {
            }

            // Any other outcome, including exceptions while building or showing the window,
            // returns a new empty list rather than a partly filled one.
            return new List<Space>();
        }

        /// <summary>
        /// Builds in code a DataTemplate whose visual tree is a rounded dark Border holding a
        /// white, wrapping TextBlock bound to Texto. Each call creates a new template.
        /// </summary>
        private static System.Windows.DataTemplate CriarTemplateTextoEspacoPlanejamento()
        {
            System.Windows.FrameworkElementFactory border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(8));
            border.SetValue(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(10, 7, 10, 7));
            border.SetValue(System.Windows.Controls.Border.MarginProperty, new System.Windows.Thickness(0, 2, 0, 2));
            border.SetValue(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 41, 55)));
            border.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 65, 81)));
            border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(1));

            System.Windows.FrameworkElementFactory text = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            // A path-only binding is resolved against each row's data item, so the displayed text
            // is that item's Texto property.
            text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(SpaceEscolhaPlanejamentoItem.Texto)));
            text.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
            text.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 13.0);
            text.SetValue(System.Windows.Controls.TextBlock.TextWrappingProperty, System.Windows.TextWrapping.Wrap);
            border.AppendChild(text);

            // WPF builds each row's visuals from the factory tree assigned to VisualTree.
            System.Windows.DataTemplate template = new System.Windows.DataTemplate();
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// Builds the ListBoxItem container style: transparent by default, sky blue when selected
        /// and a darker blue under the mouse.
        /// </summary>
        private static System.Windows.Style CriarEstiloItemEspacoPlanejamento()
        {
            System.Windows.Style style = new System.Windows.Style(typeof(System.Windows.Controls.ListBoxItem));
            // Zero padding and stretch alignment let the template's Border fill the row, so the
            // card gives the visible spacing rather than the container.
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.PaddingProperty, new System.Windows.Thickness(0)));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.MarginProperty, new System.Windows.Thickness(0, 3, 0, 3)));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.BorderThicknessProperty, new System.Windows.Thickness(1)));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.BorderBrushProperty, System.Windows.Media.Brushes.Transparent));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.ForegroundProperty, System.Windows.Media.Brushes.White));

            System.Windows.Trigger selecaoAtiva = new System.Windows.Trigger { Property = System.Windows.Controls.ListBoxItem.IsSelectedProperty, Value = true };
            selecaoAtiva.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 165, 233))));
            selecaoAtiva.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.BorderBrushProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 165, 233))));
            selecaoAtiva.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.ForegroundProperty, System.Windows.Media.Brushes.White));
            style.Triggers.Add(selecaoAtiva);

            // This trigger is added after the selection trigger. When a selected row is hovered,
            // this later trigger's Background wins, while the selected border brush stays.
            System.Windows.Trigger hoverOcioso = new System.Windows.Trigger { Property = System.Windows.Controls.ListBoxItem.IsMouseOverProperty, Value = true };
            hoverOcioso.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ListBoxItem.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 64, 105))));
            style.Triggers.Add(hoverOcioso);

            return style;
        }

        /// <summary>
        /// Lê os grupos de espaços salvos no DataStorage do projeto.
        /// Cada linha está no formato: requestedSpaceId|nome do grupo urlencoded.
        /// </summary>
        private static Dictionary<int, string> CarregarGruposSpacesPlanejamento(Document doc)
        {
            // Maps space id to name. Returns an empty dictionary when the document, schema, field,
            // storage or payload is missing. An unexpected error leaves whatever was parsed up to
            // that point.
            Dictionary<int, string> resultado = new Dictionary<int, string>();

            try
            {
                if (doc == null) return resultado;

                // If no schema with this GUID is known, nothing is read and no entries are
                // returned.
                Schema schema = Schema.Lookup(BELRAVEL_GRUPOS_SPACES_SCHEMA_GUID);
                if (schema == null) return resultado;

                Field field = schema.GetField(BELRAVEL_GRUPOS_SPACES_FIELD);
                if (field == null) return resultado;

                // Lê o DataStorage que realmente possui uma entidade válida deste schema.
                DataStorage storage = null;
                // Only the first DataStorage with a valid entity of this schema is read; any
                // others are ignored. A GetEntity error on one element is swallowed so the scan
                // moves on.
                foreach (DataStorage itemStorage in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>())
                {
                    try
                    {
                        if (itemStorage != null && itemStorage.GetEntity(schema).IsValid())
                        {
                            storage = itemStorage;
                            break;
                        }
                    }
                    catch { }
                }
                if (storage == null) return resultado;

                Entity entity = storage.GetEntity(schema);
                if (!entity.IsValid()) return resultado;

                // The whole mapping lives in one string field, with one entry per line.
                string payload = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(payload)) return resultado;

                // Empty lines are dropped. With CRLF line endings, the trailing carriage return
                // ends up in the name and is removed by Trim.
                foreach (string linha in payload.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        // A pipe at position 0 means there is no id, and -1 means there is no
                        // separator. Both kinds of line are skipped.
                        int sep = linha.IndexOf('|');
                        if (sep <= 0) continue;

                        int id;
                        // Non-numeric ids and zero or negative ids are skipped.
                        if (!int.TryParse(linha.Substring(0, sep), out id) || id <= 0) continue;

                        // The name is everything after the first pipe, URL-unescaped and trimmed.
                        // Example: 1234|Apto%20101 gives key 1234 and name Apto 101.
                        string nome = System.Uri.UnescapeDataString(linha.Substring(sep + 1) ?? string.Empty).Trim();
                        // Blank names are skipped. A repeated id overwrites the earlier entry, so
                        // the last line for an id wins.
                        if (!string.IsNullOrWhiteSpace(nome)) resultado[id] = nome;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return resultado;
        }
    }
}
