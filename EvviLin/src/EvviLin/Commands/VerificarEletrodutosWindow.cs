using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;

namespace EvviLin.Commands
{
    /// <summary>
    /// Lista a ocupação de cada eletroduto a partir dos cabos gravados pela Fiação, marca os que
    /// passam do limite e aplica os diâmetros escolhidos pelo BelravelOcupacaoEletrodutoService.
    /// </summary>
    internal sealed class VerificarEletrodutosWindow : Window
    {
        private const string ModeloSugerido = "Conforme modelo sugerido (Dimensionamento)";

        private readonly UIDocument _uiDoc;
        private readonly Document _doc;
        private readonly CheckBox _somenteVista;
        private readonly ComboBox _tipoEletrodutoCombo;
        private readonly ComboBox _modeloCaboCombo;
        private readonly ComboBox _catalogoCaboCombo;
        private readonly TextBox _sobraText;
        private readonly DataGrid _grid;
        private readonly TextBlock _resumo;
        private readonly ObservableCollection<BelravelEletrodutoOcupacaoItem> _itens = new ObservableCollection<BelravelEletrodutoOcupacaoItem>();

        public VerificarEletrodutosWindow(UIApplication uiApp, UIDocument uiDoc, Document doc)
        {
            _uiDoc = uiDoc;
            _doc = doc;

            Title = "BELRAVEL Electric Tools - Verificar Eletrodutos";
            Width = 1280;
            Height = 760;
            MinWidth = 980;
            MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brush(13, 20, 32);

            List<BelravelCaboCatalogoItem> modelos = BelravelCatalogoOcupacaoService.CriarCatalogosCabos(doc).Where(x => x != null).ToList();
            List<BelravelCaboCatalogoItem> personalizados = new List<BelravelCaboCatalogoItem>();
            try
            {
                personalizados = BelravelCatalogoCaboPersonalizadoService.CarregarTodos().Where(x => x != null).ToList();
            }
            catch { }
            modelos.AddRange(personalizados);

            _somenteVista = new CheckBox
            {
                Content = "Somente a vista ativa",
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 18, 0)
            };

            _tipoEletrodutoCombo = new ComboBox { Width = 260, Margin = new Thickness(6, 0, 18, 0) };
            foreach (BelravelEletrodutoCatalogoItem catalogo in BelravelCatalogoOcupacaoService.CriarCatalogosEletrodutos(doc))
                _tipoEletrodutoCombo.Items.Add(catalogo);
            if (_tipoEletrodutoCombo.Items.Count > 0) _tipoEletrodutoCombo.SelectedIndex = 0;

            // O modelo adotado fica gravado no projeto; as Eletrocalhas leem a mesma escolha.
            BelravelPreferenciaCatalogoEletrodutos preferencia = BelravelPreferenciaCatalogoEletrodutosService.Ler(doc);
            _modeloCaboCombo = new ComboBox { Width = 300, Margin = new Thickness(6, 0, 18, 0) };
            _modeloCaboCombo.Items.Add(new BelravelModeloCaboSelecaoItem { Nome = ModeloSugerido, ConformeSugerido = true });
            foreach (BelravelCaboCatalogoItem modelo in modelos
                .Where(x => x.TipoRevitId == ElementId.InvalidElementId && !x.Conservador)
                .GroupBy(x => x.Nome ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()))
            {
                _modeloCaboCombo.Items.Add(new BelravelModeloCaboSelecaoItem { Nome = modelo.Nome, Catalogo = modelo });
            }
            _modeloCaboCombo.SelectedItem = _modeloCaboCombo.Items.Cast<BelravelModeloCaboSelecaoItem>()
                .FirstOrDefault(x => !x.ConformeSugerido && string.Equals(x.Nome, (preferencia.ModeloAdotado ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                ?? _modeloCaboCombo.Items[0];

            // O catálogo vale para as Eletrocalhas quando o modelo adotado não dá o diâmetro.
            _catalogoCaboCombo = new ComboBox { Width = 240, Margin = new Thickness(6, 0, 18, 0) };
            _catalogoCaboCombo.Items.Add(new BelravelCatalogoCaboSelecaoItem { Nome = "Automático", Automatico = true });
            _catalogoCaboCombo.Items.Add(new BelravelCatalogoCaboSelecaoItem { Nome = "Conservador (maior diâmetro)", Conservador = true });
            foreach (BelravelCaboCatalogoItem personalizado in personalizados)
                _catalogoCaboCombo.Items.Add(new BelravelCatalogoCaboSelecaoItem { Nome = "Personalizado: " + personalizado.Nome, Catalogo = personalizado, Personalizado = true });
            foreach (string fabricante in modelos
                .Where(x => x.TipoRevitId == ElementId.InvalidElementId && !x.Conservador && !string.IsNullOrWhiteSpace(x.Fabricante))
                .Select(x => x.Fabricante.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                _catalogoCaboCombo.Items.Add(new BelravelCatalogoCaboSelecaoItem { Nome = "Fabricante: " + fabricante, Fabricante = fabricante });
            }
            _catalogoCaboCombo.SelectedItem = _catalogoCaboCombo.Items.Cast<BelravelCatalogoCaboSelecaoItem>()
                .FirstOrDefault(x => string.Equals(ChaveCatalogo(x), (preferencia.ChaveCatalogo ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                ?? _catalogoCaboCombo.Items[0];

            _sobraText = new TextBox
            {
                Width = 60,
                Text = BelravelSobraFiacaoVerificarService.Ler(doc).ToString("0.##", CultureInfo.CurrentCulture),
                Margin = new Thickness(6, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };

            Button analisar = CriarBotao("Analisar", true);
            analisar.Click += (s, e) => Analisar(modelos, true);
            Button salvarSobra = CriarBotao("Salvar sobra", false);
            salvarSobra.Click += (s, e) => SalvarSobra();

            WrapPanel opcoes = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            opcoes.Children.Add(_somenteVista);
            opcoes.Children.Add(CriarRotulo("Tipo de eletroduto:"));
            opcoes.Children.Add(_tipoEletrodutoCombo);
            opcoes.Children.Add(CriarRotulo("Modelo de cabo:"));
            opcoes.Children.Add(_modeloCaboCombo);
            opcoes.Children.Add(CriarRotulo("Catálogo de cabos:"));
            opcoes.Children.Add(_catalogoCaboCombo);
            opcoes.Children.Add(analisar);
            opcoes.Children.Add(CriarRotulo("Sobra de fiação (%):"));
            opcoes.Children.Add(_sobraText);
            opcoes.Children.Add(salvarSobra);

            _grid = new DataGrid
            {
                ItemsSource = _itens,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                SelectionMode = DataGridSelectionMode.Extended
            };
            _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Aplicar", Binding = new Binding("Selecionado") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
            AdicionarColunaTexto("Id", "IdTexto");
            AdicionarColunaTexto("Tipo", "TipoNome");
            AdicionarColunaTexto("Nível", "Nivel");
            AdicionarColunaTexto("Comprimento", "ComprimentoTexto");
            AdicionarColunaTexto("Ø atual", "DiametroAtualTexto");
            AdicionarColunaTexto("Condutores", "QuantidadeCondutores");
            AdicionarColunaTexto("Circuitos", "QuantidadeCircuitosTexto");
            AdicionarColunaTexto("Cabos", "CabosTexto");
            AdicionarColunaTexto("Ocupação", "OcupacaoTexto");
            AdicionarColunaTexto("Limite (%)", "LimitePercentual");
            AdicionarColunaTexto("FCA", "FatorCorrecaoAgrupamentoTexto");
            AdicionarColunaTexto("Ø sugerido", "DiametroSugeridoTexto");
            _grid.Columns.Add(CriarColunaDiametroEscolhido());
            AdicionarColunaTexto("Status", "Status");
            AdicionarColunaTexto("Diagnóstico", "Diagnostico");

            _resumo = new TextBlock { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

            Button selecionar = CriarBotao("Selecionar no modelo", false);
            selecionar.Click += (s, e) => SelecionarNoModelo();
            Button aplicar = CriarBotao("Aplicar diâmetros", true);
            aplicar.Click += (s, e) => AplicarDiametros(modelos);
            Button fechar = CriarBotao("Fechar", false);
            fechar.Click += (s, e) => Close();

            StackPanel botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            botoes.Children.Add(selecionar);
            botoes.Children.Add(aplicar);
            botoes.Children.Add(fechar);

            Grid rodape = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(botoes, 1);
            rodape.Children.Add(_resumo);
            rodape.Children.Add(botoes);

            Border header = new Border
            {
                Background = new LinearGradientBrush(Color.FromRgb(10, 143, 232), Color.FromRgb(8, 209, 154), 0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18, 12, 18, 12),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new TextBlock
                {
                    Text = "Verificar Eletrodutos — ocupação pelos cabos da Fiação",
                    Foreground = Brushes.White,
                    FontSize = 20,
                    FontWeight = FontWeights.Bold
                }
            };

            DockPanel root = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(opcoes, Dock.Top);
            DockPanel.SetDock(rodape, Dock.Bottom);
            root.Children.Add(header);
            root.Children.Add(opcoes);
            root.Children.Add(rodape);
            root.Children.Add(_grid);
            Content = root;

            // Só depois de aberta a janela pode ser dona da mensagem de erro da análise.
            Loaded += (s, e) => Analisar(modelos, false);
        }

        private void Analisar(List<BelravelCaboCatalogoItem> modelos, bool gravarPreferencia)
        {
            try
            {
                BelravelModeloCaboSelecaoItem modelo = _modeloCaboCombo.SelectedItem as BelravelModeloCaboSelecaoItem;
                BelravelEletrodutoCatalogoItem catalogoEletroduto = _tipoEletrodutoCombo.SelectedItem as BelravelEletrodutoCatalogoItem;

                Dictionary<string, BelravelCaboCatalogoItem> porCircuito = BelravelTipoCaboDimensionadoLeituraService.LerPorCircuito(_doc, modelos);
                BelravelCaboCatalogoItem fallback = BelravelTipoCaboDimensionadoLeituraService.ObterCatalogoUnicoParaFallback(porCircuito);

                // Um modelo escolhido vale para todos os circuitos, no lugar do tipo dimensionado.
                if (modelo != null && !modelo.ConformeSugerido && modelo.Catalogo != null)
                {
                    foreach (string chave in porCircuito.Keys.ToList())
                        porCircuito[chave] = modelo.Catalogo;
                    fallback = modelo.Catalogo;
                }

                if (gravarPreferencia && modelo != null)
                    BelravelPreferenciaCatalogoEletrodutosService.Gravar(_doc, ChaveCatalogo(_catalogoCaboCombo.SelectedItem as BelravelCatalogoCaboSelecaoItem), modelo.Nome);

                List<BelravelEletrodutoOcupacaoItem> resultado = BelravelOcupacaoEletrodutoService.Analisar(
                    _doc,
                    _uiDoc != null ? _uiDoc.ActiveView : null,
                    _somenteVista.IsChecked == true,
                    porCircuito,
                    fallback,
                    catalogoEletroduto,
                    BelravelCatalogoOcupacaoService.CriarDiametrosComerciais(catalogoEletroduto));

                _itens.Clear();
                foreach (BelravelEletrodutoOcupacaoItem item in resultado)
                    _itens.Add(item);

                int naoAtendem = resultado.Count(x => x.AvaliacaoOcupacaoAplicavel && x.TemDadosFiacao && x.DiametroExternoCompleto && !x.Atende);
                _resumo.Text = resultado.Count.ToString(CultureInfo.CurrentCulture) + " trecho(s) analisado(s); "
                    + naoAtendem.ToString(CultureInfo.CurrentCulture) + " acima do limite de ocupação; "
                    + resultado.Count(x => !x.TemDadosFiacao).ToString(CultureInfo.CurrentCulture) + " sem dados da Fiação.";
            }
            catch (Exception ex)
            {
                BelravelVerificarMensagemWindow.Show(this, "Verificar Eletrodutos", "Não foi possível analisar os eletrodutos.\n\n" + ex.Message);
            }
        }

        private void AplicarDiametros(List<BelravelCaboCatalogoItem> modelos)
        {
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            List<BelravelEletrodutoOcupacaoItem> selecionados = _itens.Where(x => x.Selecionado && x.PermiteAplicarDiametro && x.DiametroEscolhido != null).ToList();
            if (selecionados.Count == 0)
            {
                BelravelVerificarMensagemWindow.Show(this, "Verificar Eletrodutos", "Marque em \"Aplicar\" os eletrodutos que devem receber o diâmetro escolhido.");
                return;
            }

            if (!BelravelVerificarConfirmacaoWindow.Show(this, "Aplicar diâmetros",
                    "Aplicar o diâmetro escolhido em " + selecionados.Count.ToString(CultureInfo.CurrentCulture) + " eletroduto(s) e nas conexões ligadas a eles?",
                    "Aplicar", "Cancelar"))
                return;

            try
            {
                int alterados = BelravelOcupacaoEletrodutoService.AplicarDiametros(_doc, _itens);
                BelravelResumoCableTrayVerificarService.Gravar(_doc, _itens);
                Analisar(modelos, false);
                BelravelVerificarMensagemWindow.Show(this, "Verificar Eletrodutos", alterados.ToString(CultureInfo.CurrentCulture) + " eletroduto(s) alterado(s).");
            }
            catch (Exception ex)
            {
                BelravelVerificarMensagemWindow.Show(this, "Verificar Eletrodutos", "Não foi possível aplicar os diâmetros.\n\n" + ex.Message);
            }
        }

        private void SalvarSobra()
        {
            string texto = (_sobraText.Text ?? string.Empty).Trim().Replace(",", ".");
            double sobra;
            if (!double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out sobra))
            {
                BelravelVerificarMensagemWindow.Show(this, "Sobra de fiação", "Informe a sobra de fiação em %. Ex.: 10.");
                return;
            }

            try
            {
                BelravelSobraFiacaoVerificarService.Gravar(_doc, sobra);
                _sobraText.Text = BelravelSobraFiacaoVerificarService.Ler(_doc).ToString("0.##", CultureInfo.CurrentCulture);
            }
            catch (Exception ex)
            {
                BelravelVerificarMensagemWindow.Show(this, "Sobra de fiação", "Não foi possível salvar a sobra.\n\n" + ex.Message);
            }
        }

        private void SelecionarNoModelo()
        {
            if (_uiDoc == null) return;

            List<ElementId> ids = _grid.SelectedItems.OfType<BelravelEletrodutoOcupacaoItem>().Select(x => x.ElementId).Where(x => x != null).ToList();
            if (ids.Count == 0) ids = _itens.Where(x => x.Selecionado).Select(x => x.ElementId).ToList();
            ids.AddRange(BelravelOcupacaoEletrodutoService.ObterConexoesDeEletrodutosAssociadasParaVista(_doc, ids));

            try
            {
                _uiDoc.Selection.SetElementIds(ids);
            }
            catch { }
        }

        /// <summary>
        /// Chave que CmdEletrocalhas.ResolverDiametroExternoCaboMm lê: vazia no automático,
        /// "CONSERVADOR", "CATALOGO|nome" ou "FABRICANTE|nome".
        /// </summary>
        private static string ChaveCatalogo(BelravelCatalogoCaboSelecaoItem item)
        {
            if (item == null || item.Automatico) return string.Empty;
            if (item.Conservador) return "CONSERVADOR";
            if (item.Personalizado && item.Catalogo != null) return "CATALOGO|" + item.Catalogo.Nome;
            return string.IsNullOrWhiteSpace(item.Fabricante) ? string.Empty : "FABRICANTE|" + item.Fabricante;
        }

        private void AdicionarColunaTexto(string titulo, string propriedade)
        {
            _grid.Columns.Add(new DataGridTextColumn { Header = titulo, Binding = new Binding(propriedade), IsReadOnly = true });
        }

        private static DataGridTemplateColumn CriarColunaDiametroEscolhido()
        {
            FrameworkElementFactory combo = new FrameworkElementFactory(typeof(ComboBox));
            combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("DiametrosDisponiveis"));
            combo.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty,
                new Binding("DiametroEscolhido") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            combo.SetBinding(UIElement.IsEnabledProperty, new Binding("PermiteAplicarDiametro"));

            return new DataGridTemplateColumn
            {
                Header = "Ø escolhido",
                CellTemplate = new DataTemplate { VisualTree = combo }
            };
        }

        private static TextBlock CriarRotulo(string texto)
        {
            return new TextBlock { Text = texto, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        }

        private static Button CriarBotao(string texto, bool primario)
        {
            return new Button
            {
                Content = texto,
                MinWidth = 110,
                Height = 32,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(8, 0, 0, 0),
                Foreground = Brushes.White,
                Background = primario ? Brush(37, 99, 235) : Brush(55, 65, 81),
                BorderBrush = primario ? Brush(96, 165, 250) : Brush(100, 116, 139),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold
            };
        }

        private static SolidColorBrush Brush(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
