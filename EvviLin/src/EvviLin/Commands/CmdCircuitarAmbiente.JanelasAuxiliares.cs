/*
 * Three auxiliary modal dialogs for the circuiting command, each built entirely in code. They
 * report back through DialogResult and public properties, or by changing a shared collection. The
 * special-mode dialog lists device groups in a multi-select list and returns the chosen ones. The
 * split dialog asks how many items go into the first of two groups and what both groups are
 * called. The load-check dialog shows one row per circuit and hands the shared group collection
 * and the selected row to AplicarCorrecaoCargaRapida, then rebuilds the rows with
 * CalcularResumoCircuitosRapidos. Result properties are set just before DialogResult becomes true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.UI;
using Binding = System.Windows.Data.Binding;
using TextBox = System.Windows.Controls.TextBox;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarAmbienteWindow : Window
        {
            /// <summary>
            /// Circuitar Especial: escolha de um ou mais nós (ambiente e tipo de dispositivo) para
            /// filtrar e selecionar na tabela.
            /// </summary>
            private class CircuitarModoNosWindow : Window
            {
                /// <summary>
                /// Starts empty and is replaced on each click of the select button, so after a
                /// cancel it is still an empty list rather than null.
                /// </summary>
                public List<CircuitarNoGrupo> GruposSelecionados { get; private set; }

                public CircuitarModoNosWindow(List<CircuitarNoGrupo> grupos)
                {
                    GruposSelecionados = new List<CircuitarNoGrupo>();
                    // A null argument becomes an empty list and null entries are dropped, so
                    // neither the list nor its row template ever receives a null group.
                    List<CircuitarNoGrupo> disponiveis = (grupos ?? new List<CircuitarNoGrupo>()).Where(g => g != null).ToList();

                    BelravelConfigurarJanelaTech(this, "BELRAVEL Electric Tools - Circuitar Especial", 560, 620);
                    var raiz = BelravelRaizComCabecalho("Circuitar Especial", "Escolha os grupos de dispositivos que ficarão visíveis e selecionados na tabela.");

                    // Extended selection lets several groups be chosen with Ctrl or Shift.
                    // DisplayMemberPath stays null because WPF does not allow it together with the
                    // ItemTemplate assigned below.
                    var lista = new ListBox
                    {
                        SelectionMode = SelectionMode.Extended,
                        ItemsSource = disponiveis,
                        DisplayMemberPath = null,
                        Background = BelravelBrush(31, 41, 55),
                        Foreground = System.Windows.Media.Brushes.White,
                        BorderThickness = new Thickness(0)
                    };
                    lista.ItemTemplate = CriarTemplateNo();

                    var rodape = BelravelCriarRodapeBotoes();
                    AdicionarBotao(rodape, "Selecionar na tabela", () =>
                    {
                        // OfType keeps only CircuitarNoGrupo objects from the selection, and the
                        // property is overwritten even when the result turns out to be empty.
                        GruposSelecionados = lista.SelectedItems.OfType<CircuitarNoGrupo>().ToList();
                        // An empty choice shows a message and leaves the dialog open instead of
                        // closing with true.
                        if (GruposSelecionados.Count == 0)
                        {
                            MostrarMensagemTecnologica("BELRAVEL Electric Tools - Circuitar Especial", "Nenhum grupo escolhido", "Selecione pelo menos um grupo.");
                            return;
                        }
                        // Setting DialogResult closes a window opened with ShowDialog and makes
                        // that call return the same value.
                        DialogResult = true;
                    });
                    AdicionarBotao(rodape, "Cancelar", () => DialogResult = false);
                    // The footer is docked at the bottom and added before the card, so the card
                    // added last can take the space that remains above it.
                    DockPanel.SetDock(rodape, Dock.Bottom);
                    raiz.Children.Add(rodape);

                    raiz.Children.Add(BelravelTechCard(lista, new Thickness(14, 0, 14, 10)));
                    Content = raiz;
                }

                /// <summary>
                /// Builds each row's text from three bindings. For a group with Ambiente Sala,
                /// Titulo Tomadas and 3 items, the row reads "Sala  &gt;  Tomadas  (3 item(s))".
                /// Itens is a plain List, so the count is not refreshed if the list changes after
                /// binding.
                /// </summary>
                private static DataTemplate CriarTemplateNo()
                {
                    var texto = new FrameworkElementFactory(typeof(TextBlock));
                    var multi = new MultiBinding { StringFormat = "{0}  >  {1}  ({2} item(s))" };
                    multi.Bindings.Add(new Binding("Ambiente"));
                    multi.Bindings.Add(new Binding("Titulo"));
                    multi.Bindings.Add(new Binding("Itens.Count"));
                    texto.SetBinding(TextBlock.TextProperty, multi);
                    texto.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
                    texto.SetValue(TextBlock.MarginProperty, new Thickness(4, 3, 4, 3));
                    return new DataTemplate { VisualTree = texto };
                }
            }

            private partial class CircuitarRapidaWindow : Window
            {
                /// <summary>
                /// Pergunta quantos itens ficam no primeiro grupo e os nomes dos dois grupos.
                /// </summary>
                private class DividirGrupoRapidoWindow : Window
                {
                    /// <summary>
                    /// Kept as fields so that the Dividir handler can read what the user typed when
                    /// the button is clicked.
                    /// </summary>
                    private readonly TextBox _txtQuantidade;
                    private readonly TextBox _txtNomePrimeiro;
                    private readonly TextBox _txtNomeSegundo;

                    /// <summary>
                    /// Holds the proposed default from the constructor and is overwritten with the
                    /// parsed value on Dividir. The two name properties stay null unless Dividir
                    /// succeeds.
                    /// </summary>
                    public int QuantidadePrimeiroGrupo { get; private set; }
                    public string NomePrimeiroGrupo { get; private set; }
                    public string NomeSegundoGrupo { get; private set; }

                    public DividirGrupoRapidoWindow(int quantidadeTotal, string nomeGrupo)
                    {
                        // A null or blank group name falls back to Grupo, so the default names
                        // become "Grupo 1" and "Grupo 2".
                        string nome = string.IsNullOrWhiteSpace(nomeGrupo) ? "Grupo" : nomeGrupo.Trim();
                        // Proposes half the items, rounded down by integer division, but never
                        // less than 1. For example, 7 gives 3, 1 gives 1 and 0 gives 1.
                        QuantidadePrimeiroGrupo = Math.Max(1, quantidadeTotal / 2);

                        Title = "BELRAVEL Electric Tools - Dividir grupo";
                        Width = 460;
                        // Width is fixed at 460 while the height follows the content, and resizing
                        // is disabled.
                        SizeToContent = SizeToContent.Height;
                        ResizeMode = ResizeMode.NoResize;
                        Background = BelravelBrush(17, 24, 39);
                        BelravelConfigurarJanelaFilha(this);

                        var raiz = new StackPanel();
                        raiz.Children.Add(BelravelTechHeader("Dividir grupo", nome + " possui " + quantidadeTotal.ToString(CultureInfo.InvariantCulture) + " item(s)."));

                        _txtQuantidade = new TextBox { Text = QuantidadePrimeiroGrupo.ToString(CultureInfo.InvariantCulture) };
                        _txtNomePrimeiro = new TextBox { Text = nome + " 1" };
                        _txtNomeSegundo = new TextBox { Text = nome + " 2" };
                        var campos = new WrapPanel { Margin = new Thickness(14, 0, 14, 8) };
                        AdicionarCampoRapido(campos, "Itens no primeiro grupo", _txtQuantidade, 140);
                        AdicionarCampoRapido(campos, "Nome do primeiro grupo", _txtNomePrimeiro, 190);
                        AdicionarCampoRapido(campos, "Nome do segundo grupo", _txtNomeSegundo, 190);
                        raiz.Children.Add(campos);

                        var rodape = BelravelCriarRodapeBotoes();
                        AdicionarBotao(rodape, "Dividir", () =>
                        {
                            int quantidade;
                            // The text is trimmed and parsed with the invariant culture.
                            // Non-numeric text, a value outside the int range or a value below 1
                            // keeps the dialog open with a message and changes no property.
                            if (!int.TryParse((_txtQuantidade.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out quantidade) || quantidade < 1)
                            {
                                MostrarMensagemTecnologica("BELRAVEL Electric Tools - Dividir grupo", "Quantidade inválida", "Informe quantos itens ficam no primeiro grupo (1 ou mais).");
                                return;
                            }
                            QuantidadePrimeiroGrupo = quantidade;
                            // Both names are copied exactly as typed, without trimming.
                            NomePrimeiroGrupo = _txtNomePrimeiro.Text;
                            NomeSegundoGrupo = _txtNomeSegundo.Text;
                            DialogResult = true;
                        });
                        AdicionarBotao(rodape, "Cancelar", () => DialogResult = false);
                        raiz.Children.Add(rodape);

                        Content = raiz;
                    }
                }

                /// <summary>
                /// Resumo da carga de cada circuito frente ao limite sugerido, com a correção
                /// automática para o destino sugerido ou para um circuito novo.
                /// </summary>
                private class VerificacaoCargasCircuitosWindow : Window
                {
                    /// <summary>
                    /// This is the same collection the caller passes in, so corrections change the
                    /// caller's groups directly. A null argument gets a private empty collection
                    /// instead.
                    /// </summary>
                    private readonly ObservableCollection<CircuitarGrupoRapido> _grupos;
                    private readonly DataGrid _grid;

                    public VerificacaoCargasCircuitosWindow(List<ResumoCircuitoRapido> resumos, ObservableCollection<CircuitarGrupoRapido> grupos)
                    {
                        _grupos = grupos ?? new ObservableCollection<CircuitarGrupoRapido>();

                        BelravelConfigurarJanelaTech(this, "BELRAVEL Electric Tools - Verificar Cargas", 1150, 620);
                        var raiz = BelravelRaizComCabecalho("Verificar cargas dos circuitos", "Regra de sugestão: 1270 VA em 127 V e 2200 VA em 220 V para iluminação e TUG. Circuitos de força são exclusivos.");

                        var rodape = BelravelCriarRodapeBotoes();
                        // Both correction buttons go through Corrigir. The flag chooses between
                        // moving to the suggested destination and creating a new circuit.
                        AdicionarBotao(rodape, "Aplicar sugestão", () => Corrigir(false));
                        AdicionarBotao(rodape, "Criar novo circuito", () => Corrigir(true));
                        AdicionarBotao(rodape, "Fechar", () => Close());
                        DockPanel.SetDock(rodape, Dock.Bottom);
                        raiz.Children.Add(rodape);

                        // The grid is read-only with single selection because Corrigir acts on
                        // exactly one SelectedItem. Columns are defined by hand and bind by name
                        // to ResumoCircuitoRapido properties.
                        _grid = new DataGrid
                        {
                            AutoGenerateColumns = false,
                            CanUserAddRows = false,
                            IsReadOnly = true,
                            SelectionMode = DataGridSelectionMode.Single,
                            ItemsSource = resumos ?? new List<ResumoCircuitoRapido>(),
                            HeadersVisibility = DataGridHeadersVisibility.Column
                        };
                        _grid.Columns.Add(new DataGridTextColumn { Header = "Circuito", Binding = new Binding("Circuito"), Width = new DataGridLength(80) });
                        // The format "0" shows VA values rounded to whole numbers, so 1270.6 is
                        // displayed as 1271.
                        _grid.Columns.Add(new DataGridTextColumn { Header = "Potência VA", Binding = new Binding("PotenciaTotalVa") { StringFormat = "0" }, Width = new DataGridLength(90) });
                        _grid.Columns.Add(new DataGridTextColumn { Header = "Limite VA", Binding = new Binding("LimiteVa") { StringFormat = "0" }, Width = new DataGridLength(80) });
                        _grid.Columns.Add(new DataGridTextColumn { Header = "Excedente VA", Binding = new Binding("ExcedenteVa") { StringFormat = "0" }, Width = new DataGridLength(95) });
                        _grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding("Status"), Width = new DataGridLength(90) });
                        _grid.Columns.Add(new DataGridTextColumn { Header = "Destino sugerido", Binding = new Binding("CircuitoDestinoSugerido"), Width = new DataGridLength(110) });
                        _grid.Columns.Add(new DataGridTextColumn { Header = "Grupos", Binding = new Binding("Grupos"), Width = new DataGridLength(230) });
                        _grid.Columns.Add(new DataGridTextColumn { Header = "Sugestão", Binding = new Binding("Sugestao"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
                        raiz.Children.Add(BelravelTechCard(_grid, new Thickness(14, 0, 14, 10)));

                        Content = raiz;
                    }

                    /// <summary>
                    /// Does nothing but show a message when no row is selected. Otherwise it passes
                    /// the row's suggested destination and the flag to AplicarCorrecaoCargaRapida,
                    /// shows its out text whether or not the correction was applied, and then
                    /// rebuilds the grid.
                    /// </summary>
                    private void Corrigir(bool criarNovoCircuito)
                    {
                        ResumoCircuitoRapido resumo = _grid.SelectedItem as ResumoCircuitoRapido;
                        if (resumo == null)
                        {
                            MostrarMensagemTecnologica("BELRAVEL Electric Tools - Verificar Cargas", "Nenhum circuito selecionado", "Selecione na tabela o circuito a corrigir.");
                            return;
                        }

                        string detalhe;
                        bool corrigiu = AplicarCorrecaoCargaRapida(_grupos, resumo, resumo.CircuitoDestinoSugerido, criarNovoCircuito, out detalhe);
                        MostrarMensagemTecnologica(
                            "BELRAVEL Electric Tools - Verificar Cargas",
                            corrigiu ? "Correção preparada" : "Correção não aplicada",
                            detalhe);

                        // O resumo é recalculado porque a correção muda os circuitos dos grupos.
                        _grid.ItemsSource = CalcularResumoCircuitosRapidos(_grupos.ToList());
                    }
                }
            }
        }
    }
}
