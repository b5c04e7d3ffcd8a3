/*
 * Builds the circuit-check result window in code as a six-row grid: header, summary cards with a
 * health gauge, filter controls, the alert list, a detail card and action buttons. The constructor
 * takes the result once and fills the summary texts from it. It then loads the group and type
 * filters, and only afterwards attaches handlers. From then on, any filter or search change calls
 * AtualizarLista, a change of list selection calls AtualizarDetalheSelecionado, and a double-click
 * or the primary button calls SelecionarAlertaAtual. The other buttons copy the report, export CSV
 * or close the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace EvviLin.Commands
{
    public partial class CmdCheckCircuitacao : IExternalCommand
    {
        private partial class CheckCircuitacaoWindow : Window
        {
            /// <summary>
            /// Starts as an empty list, so it is non-null before the first AtualizarLista call.
            /// </summary>
            private List<CheckCircuitacaoAlerta> _alertasFiltrados = new List<CheckCircuitacaoAlerta>();

            public CheckCircuitacaoWindow(UIDocument uidoc, CheckCircuitacaoResultado resultado)
            {
                _uidoc = uidoc;
                // A null result is replaced by an empty one, so the summary builders and the gauge
                // below always receive an object.
                _resultado = resultado ?? new CheckCircuitacaoResultado();

                Title = "BELRAVEL Electric Tools - Check de Circuitação";
                // Opens at 1280 by 860 and cannot be resized below 980 by 640.
                Width = 1280;
                Height = 860;
                MinWidth = 980;
                MinHeight = 640;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                Background = BelravelBrushBg();
                Foreground = BelravelBrushText();

                // Six rows, in order: header, summary cards, filters, alert list, detail card,
                // buttons; the Grid.SetRow calls below place each block by this index.
                var raiz = new Grid { Margin = new Thickness(16) };
                raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Row 3, the alert list, is the only star row, so it takes all the height the
                // auto-sized rows leave and grows with the window.
                raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var cabecalho = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
                cabecalho.Children.Add(new TextBlock
                {
                    Text = "BELRAVEL Check de Circuitação",
                    FontSize = 20,
                    FontWeight = FontWeights.Bold,
                    Foreground = BelravelBrushText()
                });
                cabecalho.Children.Add(new TextBlock
                {
                    Text = "Conferência da circuitação do modelo ativo: dispositivos, comandos e quadros. Dê um duplo clique em um alerta para localizar o elemento.",
                    Margin = new Thickness(0, 4, 0, 0),
                    Foreground = BelravelBrushMuted(),
                    TextWrapping = TextWrapping.Wrap
                });
                Grid.SetRow(cabecalho, 0);
                raiz.Children.Add(cabecalho);

                // Created before the gauge card because CriarCardGauge receives this TextBlock.
                _contadorText = new TextBlock { Foreground = BelravelBrushText(), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                // The three summary texts are computed once here from the result; nothing in this
                // constructor changes them when the filters change.
                _resumoText = new TextBlock { Text = MontarResumoModelo(_resultado), Foreground = BelravelBrushText(), TextWrapping = TextWrapping.Wrap };
                _resumoAlertasText = new TextBlock { Text = MontarResumoAlertas(_resultado), Foreground = BelravelBrushText(), TextWrapping = TextWrapping.Wrap };
                _resumoCategoriasText = new TextBlock { Text = MontarResumoCategorias(_resultado), Foreground = BelravelBrushText(), TextWrapping = TextWrapping.Wrap };

                // Two equal star columns with a 10-pixel gutter column between them, and two auto
                // rows separated by a 10-pixel spacer row.
                var cards = new Grid { Margin = new Thickness(0, 0, 0, 12) };
                cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                cards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                cards.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
                cards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var cardGauge = CriarCardGauge("Saúde do projeto", _resultado.ScoreProjeto, _contadorText);
                Grid.SetRow(cardGauge, 0);
                Grid.SetColumn(cardGauge, 0);
                // Spanning all three rows makes the gauge card in the left column as tall as the
                // whole right-hand stack.
                Grid.SetRowSpan(cardGauge, 3);
                cards.Children.Add(cardGauge);

                var cardModelo = CriarCardResumo("Modelo analisado", _resumoText);
                Grid.SetRow(cardModelo, 0);
                Grid.SetColumn(cardModelo, 2);
                cards.Children.Add(cardModelo);

                var painelResumo = new StackPanel();
                painelResumo.Children.Add(CriarCardResumo("Alertas", _resumoAlertasText, true));
                var cardCategorias = CriarCardResumo("Categorias", _resumoCategoriasText);
                // The top margin separates the categories card from the alerts card above it in
                // the stack.
                cardCategorias.Margin = new Thickness(0, 10, 0, 0);
                painelResumo.Children.Add(cardCategorias);
                // Row 2 and column 2 place the alert and category cards under the model card, past
                // the spacer row and the gutter column.
                Grid.SetRow(painelResumo, 2);
                Grid.SetColumn(painelResumo, 2);
                cards.Children.Add(painelResumo);

                Grid.SetRow(cards, 1);
                raiz.Children.Add(cards);

                _filtroGrupo = new ComboBox { Width = 210, Margin = new Thickness(0, 0, 14, 0) };
                _filtroTipo = new ComboBox { Width = 280, Margin = new Thickness(0, 0, 14, 0) };
                _filtroSeveridade = new ComboBox { Width = 140, Margin = new Thickness(0, 0, 14, 0) };
                _buscaText = new TextBox { Width = 240 };
                EstilizarCombo(_filtroGrupo);
                EstilizarCombo(_filtroTipo);
                EstilizarCombo(_filtroSeveridade);
                EstilizarCampo(_buscaText);

                // Todas is index 0, the entry selected further down before the handlers are
                // attached.
                foreach (string severidade in new[] { "Todas", "Crítico", "Atenção", "Informativo" })
                    _filtroSeveridade.Items.Add(severidade);

                // A WrapPanel lets the label and control pairs flow onto another line when the
                // window is narrow.
                var filtros = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
                filtros.Children.Add(CriarLabelFiltro("Grupo"));
                filtros.Children.Add(_filtroGrupo);
                filtros.Children.Add(CriarLabelFiltro("Tipo"));
                filtros.Children.Add(_filtroTipo);
                filtros.Children.Add(CriarLabelFiltro("Severidade"));
                filtros.Children.Add(_filtroSeveridade);
                filtros.Children.Add(CriarLabelFiltro("Buscar"));
                filtros.Children.Add(_buscaText);
                Grid.SetRow(filtros, 2);
                raiz.Children.Add(filtros);

                var colunas = new GridView();
                colunas.Columns.Add(CriarColuna("Grupo", "Grupo", 170));
                colunas.Columns.Add(CriarColuna("Severidade", "Severidade", 95));
                colunas.Columns.Add(CriarColunaComQuebraTexto("Tipo", "Tipo", 230));
                colunas.Columns.Add(CriarColunaComQuebraTexto("Elemento", "Elemento", 230));
                colunas.Columns.Add(CriarColuna("Id", "IdTexto", 80));
                colunas.Columns.Add(CriarColunaComQuebraTexto("Descrição", "Descricao", 420));

                _lista = new ListView
                {
                    View = colunas,
                    Background = BelravelBrushPanel(),
                    Foreground = BelravelBrushText(),
                    BorderBrush = BelravelBrushBorder(),
                    BorderThickness = new Thickness(1),
                    ItemContainerStyle = CriarEstiloItemLista()
                };
                // Row 3 is the star row, so the list gets the spare height, and the ListView
                // scrolls on its own when there are many alerts.
                Grid.SetRow(_lista, 3);
                raiz.Children.Add(_lista);

                // The three detail TextBlocks start with no text; AtualizarDetalheSelecionado
                // fills them when the list selection changes.
                _detalheMetaText = new TextBlock { FontWeight = FontWeights.SemiBold, Foreground = BelravelBrushText(), TextWrapping = TextWrapping.Wrap };
                _detalheDescricaoText = new TextBlock { Margin = new Thickness(0, 6, 0, 0), Foreground = BelravelBrushText(), TextWrapping = TextWrapping.Wrap };
                _detalheSugestaoText = new TextBlock { Margin = new Thickness(0, 2, 0, 0), Foreground = BelravelBrushMuted(), TextWrapping = TextWrapping.Wrap };

                var detalhe = new StackPanel();
                detalhe.Children.Add(_detalheMetaText);
                detalhe.Children.Add(_detalheDescricaoText);
                // A fixed heading between the description and the suggestion text, drawn in the
                // border colour.
                detalhe.Children.Add(new TextBlock { Text = "Sugestão", Margin = new Thickness(0, 8, 0, 0), FontWeight = FontWeights.Bold, Foreground = BelravelBrushBorder() });
                detalhe.Children.Add(_detalheSugestaoText);

                var cardDetalhe = new Border
                {
                    Background = BelravelBrushPanel(),
                    BorderBrush = BelravelBrushBorder(),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0, 10, 0, 0),
                    Child = detalhe
                };
                Grid.SetRow(cardDetalhe, 4);
                raiz.Children.Add(cardDetalhe);

                // The Selecionar no modelo button and a double-click on a list row both call
                // SelecionarAlertaAtual, so they act on the same current alert.
                var btnSelecionar = new Button { Content = "Selecionar no modelo", Width = 170, Height = 32, Margin = new Thickness(0, 0, 8, 0) };
                var btnCopiar = new Button { Content = "Copiar relatório", Width = 140, Height = 32, Margin = new Thickness(0, 0, 8, 0) };
                var btnExportar = new Button { Content = "Exportar CSV", Width = 130, Height = 32, Margin = new Thickness(0, 0, 8, 0) };
                var btnFechar = new Button { Content = "Fechar", Width = 100, Height = 32 };
                EstilizarBotaoPrimario(btnSelecionar);
                EstilizarBotaoSecundario(btnCopiar);
                EstilizarBotaoSecundario(btnExportar);
                EstilizarBotaoSecundario(btnFechar);
                btnSelecionar.Click += (s, e) => SelecionarAlertaAtual();
                btnCopiar.Click += (s, e) => CopiarRelatorio();
                btnExportar.Click += (s, e) => ExportarCsv();
                btnFechar.Click += (s, e) => Close();

                // A right-aligned horizontal row; each button's right margin of 8 pixels spaces it
                // from the next.
                var botoes = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 12, 0, 0)
                };
                botoes.Children.Add(btnSelecionar);
                botoes.Children.Add(btnCopiar);
                botoes.Children.Add(btnExportar);
                botoes.Children.Add(btnFechar);
                Grid.SetRow(botoes, 5);
                raiz.Children.Add(botoes);

                Content = raiz;

                CarregarGrupos();
                CarregarTipos();
                // Index 0 is Todas, the first severity entry added above.
                _filtroSeveridade.SelectedIndex = 0;

                // Os eventos são ligados depois de preencher os filtros, para que a lista seja
                // montada uma única vez ao abrir.
                _filtroGrupo.SelectionChanged += (s, e) => AtualizarLista();
                _filtroTipo.SelectionChanged += (s, e) => AtualizarLista();
                _filtroSeveridade.SelectionChanged += (s, e) => AtualizarLista();
                _buscaText.TextChanged += (s, e) => AtualizarLista();
                // Selecting a row refreshes the detail card; double-clicking a row locates the
                // element just as the primary button does.
                _lista.SelectionChanged += (s, e) => AtualizarDetalheSelecionado();
                _lista.MouseDoubleClick += (s, e) => SelecionarAlertaAtual();

                // The one explicit refresh, which builds the list for the first time; without it
                // the list stays empty until a filter or the search text changes.
                AtualizarLista();
            }
        }
    }
}
