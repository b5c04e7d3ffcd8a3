/*
 * Builds the footer row of the circuit sizing window and stores each of its buttons in a field of
 * the window. Only five buttons end up visible, right-aligned: "Atualizar cálculos", three
 * drop-down buttons and "Fechar". Seven single-purpose buttons are still created, wired to their
 * handlers and given grid columns, but they are then collapsed. Every handler of those seven
 * buttons is also attached to an item in one of the drop-down menus, so each action stays
 * reachable. PDF export exists only as a menu item.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace EvviLin.Commands
{
    internal sealed partial class DimensionamentoCircuitosWindow
    {
        /// <summary>
        /// Builds the footer grid: column 0 is a star spacer that pushes every button to the right
        /// edge, and columns 1 to 8 are Auto, so a column takes the width of what it holds and
        /// shrinks to nothing when everything in it is collapsed. The method must run after any
        /// setup that BelravelBrush and the style lookup depend on, and it assigns
        /// _botaoAtualizarCalculos, so it also has to run before any code that touches that field.
        /// </summary>
        private Grid CriarRodapeBelravel()
        {
            Grid rodape = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            // The star column takes whatever width the Auto columns leave. For example, in a
            // footer 1000 wide where the visible buttons need 742, the spacer gets 258 and the
            // buttons sit flush against the right edge.
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // This button and "Fechar" are the only ones created here that stay visible. Its fixed
            // width of 155 plus the right margin of 8 makes its Auto column 163 wide.
            _botaoAtualizarCalculos = new Button
            {
                Content = "Atualizar cálculos",
                Width = 155,
                Height = 34,
                Padding = new Thickness(12, 5, 12, 5),
                Foreground = Brushes.White,
                Background = BelravelBrush(3, 105, 161),
                BorderBrush = BelravelBrush(56, 189, 248),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Relê as configurações e recalcula dimensionamento, curto-circuito, seletividade, cascata, IDR e DPS sem gravar no projeto."
            };
            // Because the delegate is async, the click handler returns to the dispatcher at the
            // first await, and the window stays responsive while the work runs.
            // ExecutarComLoadingAsync receives a title, a message and the work to run under them.
            _botaoAtualizarCalculos.Click += async delegate
            {
                await ExecutarComLoadingAsync(
                    "Atualizando cálculos do painel...",
                    "Aguarde. O plugin está relendo configurações, recalculando dimensionamento, seletividade, cascata, IDR e DPS.",
                    async () =>
                    {
                        // The flags ask for a message, a window adjustment and a refresh of panel
                        // protections. They pass gravarQdc false, while writing to the tables is
                        // left to Cadastro_Click.
                        await RecalcularTudoAsync(exibirMensagem: true, ajustarJanela: true, gravarQdc: false, atualizarProtecoesPaineis: true);
                        // This runs only after the awaited recalculation has finished. If
                        // RecalcularTudoAsync throws, this line is skipped.
                        FocarNoResultado("Atualizar cálculos concluído.");
                    });
            };
            Grid.SetColumn(_botaoAtualizarCalculos, 1);
            rodape.Children.Add(_botaoAtualizarCalculos);

            // The field is still assigned, so other code in the class can refer to this button
            // even though it is collapsed below. The "Salvar dimensionamento" menu item calls the
            // same SalvarDimensionamento_Click handler.
            salvarTiposCabo = new Button
            {
                Content = "Salvar dimensionamento",
                Width = 185,
                Height = 34,
                Padding = new Thickness(14, 5, 14, 5),
                Foreground = Brushes.White,
                Background = BelravelBrush(8, 145, 178),
                BorderBrush = BelravelBrush(34, 211, 238),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0)
            };
            salvarTiposCabo.Click += SalvarDimensionamento_Click;
            Grid.SetColumn(salvarTiposCabo, 2);
            rodape.Children.Add(salvarTiposCabo);

            // Collapsed later. OpenProtecoesPaineis is also reached through "DPS / IDR dos
            // painéis" in the Configurações menu.
            protecoesPaineis = new Button
            {
                Content = "DPS / IDR - Painéis",
                Width = 180,
                Height = 34,
                Padding = new Thickness(14, 5, 14, 5),
                Foreground = Brushes.White,
                Background = BelravelBrush(14, 116, 144),
                BorderBrush = BelravelBrush(34, 211, 238),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Abre as configurações de IDR dos circuitos, DPS e IDR principal dos painéis."
            };
            protecoesPaineis.Click += OpenProtecoesPaineis;
            Grid.SetColumn(protecoesPaineis, 3);
            rodape.Children.Add(protecoesPaineis);

            // Collapsed later. OpenConsultaCir is also wired to "Curto-circuito / fonte" in the
            // Configurações menu.
            curtoSeletividade = new Button
            {
                Content = "Curto / Seletividade",
                Width = 165,
                Height = 34,
                Padding = new Thickness(12, 5, 12, 5),
                Foreground = Brushes.White,
                Background = BelravelBrush(180, 83, 9),
                BorderBrush = BelravelBrush(251, 146, 60),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Configura a fonte de curto-circuito e recalcula o Icc nos barramentos dos painéis."
            };
            curtoSeletividade.Click += OpenConsultaCir;
            // The initial columns do not follow creation order: this button gets column 5 and
            // gravarQdc gets column 4. Since both are collapsed, the order never shows.
            Grid.SetColumn(curtoSeletividade, 5);
            rodape.Children.Add(curtoSeletividade);

            // Collapsed later. Cadastro_Click is also wired to the "Gravar nas tabelas" menu item.
            gravarQdc = new Button
            {
                Content = "Gravar nas tabelas",
                Width = 155,
                Height = 34,
                Padding = new Thickness(14, 5, 14, 5),
                Foreground = Brushes.White,
                Background = BelravelBrush(124, 58, 237),
                BorderBrush = BelravelBrush(167, 139, 250),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Grava os resultados nas tabelas do projeto, incluindo circuitos, QDC e Padrão de Entrada."
            };
            gravarQdc.Click += Cadastro_Click;
            Grid.SetColumn(gravarQdc, 4);
            rodape.Children.Add(gravarQdc);

            // Collapsed later. OpenCadastroDispositivos is also wired to the first item of the
            // Cadastros menu.
            cadastroDispositivos = new Button
            {
                Content = "Cadastro de dispositivos",
                Width = 185,
                Height = 34,
                Padding = new Thickness(12, 5, 12, 5),
                Foreground = Brushes.White,
                Background = BelravelBrush(5, 150, 105),
                BorderBrush = BelravelBrush(52, 211, 153),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Cadastra fabricantes, linhas e modelos reais de disjuntores, IDRs e DPS no projeto."
            };
            cadastroDispositivos.Click += OpenCadastroDispositivos;
            Grid.SetColumn(cadastroDispositivos, 7);
            rodape.Children.Add(cadastroDispositivos);

            // Collapsed later. OpenTabelasSeletividade is also wired to the Cadastros menu.
            tabelasSelectividade = new Button
            {
                Content = "Tabelas seletividade",
                Width = 165,
                Height = 34,
                Padding = new Thickness(12, 5, 12, 5),
                Foreground = Brushes.White,
                Background = BelravelBrush(124, 58, 237),
                BorderBrush = BelravelBrush(167, 139, 250),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Cadastra e importa combinações oficiais de seletividade entre modelos montante e jusante."
            };
            tabelasSelectividade.Click += OpenTabelasSeletividade;
            // This button shares column 6 with tabelasCascata. Both are collapsed, so column 6
            // holds nothing that takes width.
            Grid.SetColumn(tabelasSelectividade, 6);
            rodape.Children.Add(tabelasSelectividade);

            // Collapsed later. OpenTabelasCascata is also wired to the third item of the Cadastros
            // menu.
            tabelasCascata = new Button
            {
                Content = "Tabelas de cascata",
                Width = 165,
                Height = 34,
                Padding = new Thickness(12, 5, 12, 5),
                Foreground = Brushes.White,
                Background = BelravelBrush(180, 83, 9),
                BorderBrush = BelravelBrush(251, 146, 60),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Cadastra e importa combinações oficiais de cascata / backup entre modelos montante e jusante."
            };
            tabelasCascata.Click += OpenTabelasCascata;
            Grid.SetColumn(tabelasCascata, 6);
            rodape.Children.Add(tabelasCascata);

            // There is no right margin here because this is the rightmost visible button, and it
            // sits directly against the footer edge. With IsDefault and IsCancel both true,
            // pressing Enter or Escape triggers the same Click and closes the window.
            Button fechar = new Button
            {
                Content = "Fechar",
                Width = 110,
                Height = 34,
                Padding = new Thickness(14, 5, 14, 5),
                Foreground = Brushes.White,
                Background = BelravelBrush(37, 99, 235),
                BorderBrush = BelravelBrush(96, 165, 250),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                IsDefault = true,
                IsCancel = true
            };
            fechar.Click += delegate { Close(); };
            // This first column is replaced by column 5 further down. The last column therefore
            // ends up holding only collapsed buttons.
            Grid.SetColumn(fechar, 8);
            rodape.Children.Add(fechar);

            // Empacota os botões operacionais pouco usados em menus para deixar um
            // rodapé mais limpo, sem remover nenhum recurso existente.
            // v2.7.4: menus organizados por contexto operacional. O menu principal agora mantém salvar e gravar como fluxo obrigatório; exportação ficou como recurso complementar.
            System.Windows.Style menuItemStyle = TryFindResource("BelravelMenuItemStyle") as Style;

            // Collapsed children remain in the grid and keep their column numbers, but they take
            // no layout space. Columns 6 and 7 contain nothing else, so they measure to zero
            // width. Every handler of these seven buttons is attached to one of the menu items
            // built below.
            salvarTiposCabo.Visibility = Visibility.Collapsed;
            protecoesPaineis.Visibility = Visibility.Collapsed;
            curtoSeletividade.Visibility = Visibility.Collapsed;
            gravarQdc.Visibility = Visibility.Collapsed;
            cadastroDispositivos.Visibility = Visibility.Collapsed;
            tabelasSelectividade.Visibility = Visibility.Collapsed;
            tabelasCascata.Visibility = Visibility.Collapsed;

            // This button is a drop-down trigger with no action of its own. Its Click only opens
            // the menu assigned to its ContextMenu property.
            configuracoes = new Button
            {
                Content = "Configurações  ▾",
                Width = 155,
                Height = 34,
                Padding = new Thickness(12, 5, 12, 5),
                Foreground = Brushes.White,
                Background = BelravelBrush(14, 116, 144),
                BorderBrush = BelravelBrush(34, 211, 238),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Configurações técnicas do projeto atual: proteções dos painéis e fonte de curto-circuito."
            };

            // The three menus share the same dark background and white text and differ only in
            // border colour.
            ContextMenu menuConfiguracoes = new ContextMenu
            {
                Background = BelravelBrush(20, 31, 48),
                Foreground = Brushes.White,
                BorderBrush = BelravelBrush(0, 188, 212),
                BorderThickness = new Thickness(1)
            };
            // If the "BelravelMenuItemStyle" resource cannot be found, TryFindResource returns
            // null, and each item falls back to the default MenuItem style.
            MenuItem itemProtecoes = new MenuItem { Header = "DPS / IDR dos painéis", Style = menuItemStyle };
            itemProtecoes.Click += OpenProtecoesPaineis;
            MenuItem itemCurto = new MenuItem { Header = "Curto-circuito / fonte", Style = menuItemStyle };
            itemCurto.Click += OpenConsultaCir;
            menuConfiguracoes.Items.Add(itemProtecoes);
            menuConfiguracoes.Items.Add(itemCurto);

            // Assigning the menu to ContextMenu makes a right-click open it, as WPF does for any
            // element. The Click handler below adds the same behaviour for a left-click.
            configuracoes.ContextMenu = menuConfiguracoes;
            configuracoes.Click += delegate
            {
                // The menu is read back from the button's property rather than captured from the
                // local variable, so whatever menu is assigned at click time is the one that
                // opens. PlacementTarget is set before IsOpen so the menu is positioned against
                // this button.
                ContextMenu cm = configuracoes.ContextMenu;
                cm.PlacementTarget = configuracoes;
                cm.IsOpen = true;
            };

            // This drop-down groups the three registry screens whose standalone buttons were
            // collapsed: devices, selectivity tables and cascade tables.
            cadastros = new Button
            {
                Content = "Cadastros  ▾",
                Width = 135,
                Height = 34,
                Padding = new Thickness(12, 5, 12, 5),
                Foreground = Brushes.White,
                Background = BelravelBrush(5, 150, 105),
                BorderBrush = BelravelBrush(52, 211, 153),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Base técnica do plugin: dispositivos, seletividade e cascata / backup."
            };

            ContextMenu menuCadastros = new ContextMenu
            {
                Background = BelravelBrush(20, 31, 48),
                Foreground = Brushes.White,
                BorderBrush = BelravelBrush(52, 211, 153),
                BorderThickness = new Thickness(1)
            };
            MenuItem itemDispositivos = new MenuItem { Header = "Cadastro de dispositivos", Style = menuItemStyle };
            itemDispositivos.Click += OpenCadastroDispositivos;
            MenuItem itemSeletividade = new MenuItem { Header = "Tabelas de seletividade", Style = menuItemStyle };
            itemSeletividade.Click += OpenTabelasSeletividade;
            MenuItem itemCascata = new MenuItem { Header = "Tabelas de cascata / backup", Style = menuItemStyle };
            itemCascata.Click += OpenTabelasCascata;
            // The items appear in the order they are added here: devices first, then selectivity,
            // then cascade / backup.
            menuCadastros.Items.Add(itemDispositivos);
            menuCadastros.Items.Add(itemSeletividade);
            menuCadastros.Items.Add(itemCascata);

            cadastros.ContextMenu = menuCadastros;
            cadastros.Click += delegate
            {
                ContextMenu cm = cadastros.ContextMenu;
                cm.PlacementTarget = cadastros;
                cm.IsOpen = true;
            };

            // This drop-down holds the two actions the collapsed "Salvar dimensionamento" and
            // "Gravar nas tabelas" buttons performed, plus PDF export.
            salvarGravar = new Button
            {
                Content = "Salvar / Gravar  ▾",
                Width = 155,
                Height = 34,
                Padding = new Thickness(12, 5, 12, 5),
                Foreground = Brushes.White,
                Background = BelravelBrush(124, 58, 237),
                BorderBrush = BelravelBrush(167, 139, 250),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Salvar o dimensionamento ou gravar também nas tabelas."
            };

            ContextMenu menuSalvarGravar = new ContextMenu
            {
                Background = BelravelBrush(20, 31, 48),
                Foreground = Brushes.White,
                BorderBrush = BelravelBrush(167, 139, 250),
                BorderThickness = new Thickness(1)
            };
            MenuItem itemSalvarDim = new MenuItem { Header = "Salvar dimensionamento", Style = menuItemStyle };
            itemSalvarDim.Click += SalvarDimensionamento_Click;
            MenuItem itemGravarTabelas = new MenuItem { Header = "Gravar nas tabelas", Style = menuItemStyle };
            itemGravarTabelas.Click += Cadastro_Click;
            // PDF export has no standalone button, so this menu item is its only entry point in
            // the footer.
            MenuItem itemExportarPdf = new MenuItem { Header = "Exportar tabelas em PDF", Style = menuItemStyle };
            itemExportarPdf.Click += ExportarTabelasPdf_Click;
            menuSalvarGravar.Items.Add(itemSalvarDim);
            menuSalvarGravar.Items.Add(itemGravarTabelas);
            // The separator sets export apart from the two save actions above it.
            menuSalvarGravar.Items.Add(new Separator());
            menuSalvarGravar.Items.Add(itemExportarPdf);

            salvarGravar.ContextMenu = menuSalvarGravar;
            salvarGravar.Click += delegate
            {
                ContextMenu cm = salvarGravar.ContextMenu;
                cm.PlacementTarget = salvarGravar;
                cm.IsOpen = true;
            };

            // This is the final visible order, from left to right: recalculate, Configurações,
            // Cadastros, Salvar / Gravar, Fechar. SetColumn takes effect on children that are
            // already in the grid, so Fechar moves from column 8 to 5 without being added again.
            // The visible widths are 163 + 163 + 143 + 163 + 110, which totals 742.
            Grid.SetColumn(_botaoAtualizarCalculos, 1);
            Grid.SetColumn(configuracoes, 2);
            Grid.SetColumn(cadastros, 3);
            Grid.SetColumn(salvarGravar, 4);
            // Column 5 also still holds the collapsed curtoSeletividade. Because collapsed
            // elements take no width, column 5 is sized by Fechar alone.
            Grid.SetColumn(fechar, 5);

            // The drop-down buttons are added after their columns were set. The order of Children
            // does not affect which column an element lands in.
            rodape.Children.Add(configuracoes);
            rodape.Children.Add(cadastros);
            rodape.Children.Add(salvarGravar);

            // The caller receives a grid whose button fields are already assigned. The menu
            // handlers are attached, but no calculation has run yet.
            return rodape;
        }
    }
}
