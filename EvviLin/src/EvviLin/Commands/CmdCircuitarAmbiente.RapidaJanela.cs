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
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarAmbienteWindow : Window
        {
            private partial class CircuitarRapidaWindow : Window
            {
                private readonly ObservableCollection<CircuitarGrupoRapido> _grupos;
                /// <summary>
                /// Groups already on the QDC. They are passed to the circuit passes as references
                /// and are never shown in the grid.
                /// </summary>
                private readonly List<CircuitarGrupoRapido> _gruposExistentesQdc;
                private readonly HashSet<string> _idsComandoOcupadosNoQdc;
                private readonly Dictionary<string, HashSet<string>> _idsComandoOcupadosPorQdcECircuito;
                private readonly HashSet<int> _circuitosOcupadosReserva;
                private readonly DataGrid _gridGrupos;
                private readonly CheckBox _chkSomenteSelecionado;
                private readonly TextBox _txtMassaUso;
                private readonly TextBox _txtMassaPotencia;
                private readonly TextBox _txtMassaTensao;
                private readonly TextBox _txtMassaFases;
                private readonly TextBox _txtMassaIdComando;
                private readonly TextBox _txtMassaCircuito;
                private readonly TextBox _txtMassaQdc;
                private readonly TextBox _txtMassaDescricao;

                public ObservableCollection<CircuitarGrupoRapido> Grupos { get { return _grupos; } }
                public bool AplicarGrupos { get; private set; }
                public List<BelravelReservaCircuito> Reservas { get; private set; }

                public CircuitarRapidaWindow(
                    List<CircuitarGrupoRapido> grupos,
                    List<CircuitarGrupoRapido> gruposExistentesQdc,
                    HashSet<string> idsComandoOcupadosNoQdc,
                    Dictionary<string, HashSet<string>> idsComandoOcupadosPorQdcECircuito,
                    List<BelravelReservaCircuito> reservas,
                    HashSet<int> circuitosOcupados)
                {
                    // A null input gives an empty grid, and null entries are dropped. The
                    // collection is new, so inserting or removing rows leaves the caller's list as
                    // it was, while the group objects themselves are shared with the caller.
                    _grupos = new ObservableCollection<CircuitarGrupoRapido>((grupos ?? new List<CircuitarGrupoRapido>()).Where(g => g != null));
                    _gruposExistentesQdc = gruposExistentesQdc ?? new List<CircuitarGrupoRapido>();
                    // The case-insensitive comparers apply only to these fallbacks. Sets passed in
                    // keep whatever comparer they were built with.
                    _idsComandoOcupadosNoQdc = idsComandoOcupadosNoQdc ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _idsComandoOcupadosPorQdcECircuito = idsComandoOcupadosPorQdcECircuito ?? new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                    // Positions that reserves may not use. Grid circuits are added to a copy of
                    // this set when the reserve dialog opens.
                    _circuitosOcupadosReserva = circuitosOcupados ?? new HashSet<int>();
                    Reservas = ClonarReservasPainel(reservas);

                    BelravelConfigurarJanelaTech(this, "BELRAVEL Electric Tools - Circuitação Rápida", 1280, 760);
                    var raiz = BelravelRaizComCabecalho("Circuitação Rápida em Grade", "Cada linha é um grupo de dispositivos do ambiente. Confira os circuitos e use Aplicar Grupos para levar os dados à tabela.");

                    _txtMassaUso = new TextBox();
                    _txtMassaPotencia = new TextBox();
                    _txtMassaTensao = new TextBox();
                    _txtMassaFases = new TextBox();
                    _txtMassaIdComando = new TextBox();
                    _txtMassaCircuito = new TextBox();
                    _txtMassaQdc = new TextBox();
                    _txtMassaDescricao = new TextBox();
                    _chkSomenteSelecionado = new CheckBox { Content = "Selecionado", Margin = new Thickness(0, 20, 12, 0) };

                    var massa = new WrapPanel { Margin = new Thickness(14, 0, 14, 4) };
                    AdicionarCampoRapido(massa, "Uso", _txtMassaUso, 170);
                    AdicionarCampoRapido(massa, "Potência VA", _txtMassaPotencia, 80);
                    AdicionarCampoRapido(massa, "Tensão", _txtMassaTensao, 65);
                    AdicionarCampoRapido(massa, "Nº Fases", _txtMassaFases, 60);
                    AdicionarCampoRapido(massa, "ID Comando", _txtMassaIdComando, 80);
                    AdicionarCampoRapido(massa, "Circuito", _txtMassaCircuito, 75);
                    AdicionarCampoRapido(massa, "QDC", _txtMassaQdc, 100);
                    AdicionarCampoRapido(massa, "Descrição", _txtMassaDescricao, 190);
                    massa.Children.Add(_chkSomenteSelecionado);

                    var acoes = new WrapPanel { Margin = new Thickness(14, 0, 14, 6) };
                    AdicionarBotao(acoes, "Aplicar em massa", () => AplicarValorEmMassa());
                    AdicionarBotao(acoes, "Dividir grupo", () => DividirGrupoSelecionado());
                    AdicionarBotao(acoes, "Excluir ambiente", () => ExcluirAmbienteSelecionado());
                    AdicionarBotao(acoes, "Verificar cargas", () => AbrirVerificacaoCargasCircuitos());
                    AdicionarBotao(acoes, "Circuitos reserva", () => AbrirCircuitosReserva());

                    var topo = new StackPanel();
                    topo.Children.Add(massa);
                    topo.Children.Add(acoes);
                    DockPanel.SetDock(topo, Dock.Top);
                    raiz.Children.Add(topo);

                    var rodape = BelravelCriarRodapeBotoes();
                    // Pending cell and row edits are committed first so that a value still being
                    // typed in the grid reaches its row before the window closes. A failed commit
                    // is ignored, and the window still closes as applied.
                    AdicionarBotao(rodape, "Aplicar Grupos", () =>
                    {
                        try
                        {
                            _gridGrupos.CommitEdit(DataGridEditingUnit.Cell, true);
                            _gridGrupos.CommitEdit(DataGridEditingUnit.Row, true);
                        }
                        catch { }
                        AplicarGrupos = true;
                        DialogResult = true;
                    });
                    // Cancel leaves AplicarGrupos false.
                    AdicionarBotao(rodape, "Cancelar", () => DialogResult = false);
                    DockPanel.SetDock(rodape, Dock.Bottom);
                    raiz.Children.Add(rodape);

                    _gridGrupos = BelravelCriarGrade(_grupos);
                    AdicionarColunaTexto(_gridGrupos, "Ambiente", "Ambiente", 150, true);
                    AdicionarColunaTexto(_gridGrupos, "Grupo", "Grupo", 190, true);
                    AdicionarColunaTexto(_gridGrupos, "Tipo", "Tipo", 90, true);
                    AdicionarColunaTexto(_gridGrupos, "Qtd", "Qtd", 50, true);
                    AdicionarColunaTexto(_gridGrupos, "Uso", "Uso", 150, false);
                    AdicionarColunaTexto(_gridGrupos, "Potência VA", "PotenciaVa", 85, false);
                    AdicionarColunaTexto(_gridGrupos, "Tensão", "Tensao", 65, false);
                    AdicionarColunaTexto(_gridGrupos, "Nº Fases", "Fase", 65, false);
                    AdicionarColunaTexto(_gridGrupos, "Circuito", "Circuito", 80, false);
                    AdicionarColunaTexto(_gridGrupos, "QDC", "Qdc", 90, false);
                    AdicionarColunaTexto(_gridGrupos, "ID Comando", "IdComando", 85, false);
                    AdicionarColunaTexto(_gridGrupos, "Descrição", "Descricao", -1, false);

                    raiz.Children.Add(BelravelTechCard(_gridGrupos, new Thickness(14, 0, 14, 10)));
                    Content = raiz;
                }

                private void AbrirCircuitosReserva()
                {
                    try
                    {
                        // Copied so that circuits read from the grid are not added to
                        // _circuitosOcupadosReserva. The set reflects the rows as they are when
                        // the dialog opens.
                        HashSet<int> ocupados = new HashSet<int>(_circuitosOcupadosReserva);
                        foreach (CircuitarGrupoRapido g in _grupos)
                            foreach (int n in NumerosCircuitoRapido(g.Circuito))
                                ocupados.Add(n);

                        var janela = new CircuitosReservaWindow(Reservas, ocupados);
                        BelravelApplyLayoutRecursive(janela);
                        // Reserves are replaced only when the dialog returns true and Confirmar
                        // was pressed. Any other close keeps the previous list.
                        if (janela.ShowDialog() == true && janela.Confirmado)
                            Reservas = ClonarReservasPainel(janela.Reservas);
                    }
                    catch (Exception ex)
                    {
                        MostrarMensagemTecnologica("BELRAVEL Electric Tools - Circuitação Rápida", "Circuitos reserva", "Não foi possível abrir os circuitos reserva.\n\n" + ex.Message);
                    }
                }

                /// <summary>
                /// Writes each circuit the way Revit shows it: its numbers ascending, without
                /// repeats, joined by commas ("9, 8" becomes "8,9"). Text without numbers is only
                /// trimmed.
                /// </summary>
                private static void NormalizarSequenciaCircuitosComoRevitRapido(List<CircuitarGrupoRapido> grupos)
                {
                    // A failure stops the loop at that row. Rows before it stay normalized, and
                    // the rest are left as they were.
                    try
                    {
                        if (grupos == null)
                            return;

                        foreach (CircuitarGrupoRapido g in grupos)
                        {
                            if (g == null || string.IsNullOrWhiteSpace(g.Circuito))
                                continue;

                            List<int> numeros = NumerosCircuitoRapido(g.Circuito).Distinct().OrderBy(n => n).ToList();
                            g.Circuito = numeros.Count == 0
                                ? g.Circuito.Trim()
                                : string.Join(",", numeros.Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray());
                        }
                    }
                    catch { }
                }

                private partial class CircuitosReservaWindow : Window
                {
                    public CircuitosReservaWindow(List<BelravelReservaCircuito> reservas, HashSet<int> ocupados)
                    {
                        // The dialog works on its own collection, and the caller adopts it only
                        // after a confirmed close.
                        _reservas = new ObservableCollection<BelravelReservaCircuito>(ClonarReservasPainel(reservas));
                        _ocupados = ocupados ?? new HashSet<int>();

                        BelravelConfigurarJanelaTech(this, "BELRAVEL Electric Tools - Circuitos reserva", 640, 560);
                        var raiz = BelravelRaizComCabecalho("Circuitos reserva", "As reservas ficam gravadas no QDC/Painel ao aplicar a circuitação.");

                        _txtCircuito = new TextBox();
                        // The fixed list limits the pole count to 1, 2 or 3, with 1 preselected.
                        _comboPolos = new ComboBox { ItemsSource = new[] { "1", "2", "3" }, SelectedIndex = 0 };
                        _txtDisjuntor = new TextBox();
                        _txtDescricao = new TextBox { Text = "Reserva" };
                        var campos = new WrapPanel { Margin = new Thickness(14, 0, 14, 4) };
                        AdicionarCampoRapido(campos, "Circuito inicial (vazio = próximo livre)", _txtCircuito, 150);
                        AdicionarCampoRapido(campos, "Polos", _comboPolos, 60);
                        AdicionarCampoRapido(campos, "Disjuntor (A)", _txtDisjuntor, 80);
                        AdicionarCampoRapido(campos, "Descrição", _txtDescricao, 160);
                        AdicionarBotao(campos, "Adicionar", () => AdicionarReserva());
                        DockPanel.SetDock(campos, Dock.Top);
                        raiz.Children.Add(campos);

                        var rodape = BelravelCriarRodapeBotoes();
                        AdicionarBotao(rodape, "Remover selecionada", () =>
                        {
                            var selecionada = _grid.SelectedItem as BelravelReservaCircuito;
                            if (selecionada != null) _reservas.Remove(selecionada);
                        });
                        AdicionarBotao(rodape, "Confirmar", () =>
                        {
                            Confirmado = true;
                            DialogResult = true;
                        });
                        AdicionarBotao(rodape, "Cancelar", () => DialogResult = false);
                        DockPanel.SetDock(rodape, Dock.Bottom);
                        raiz.Children.Add(rodape);

                        _grid = new DataGrid
                        {
                            AutoGenerateColumns = false,
                            CanUserAddRows = false,
                            IsReadOnly = true,
                            ItemsSource = _reservas,
                            HeadersVisibility = DataGridHeadersVisibility.Column
                        };
                        _grid.Columns.Add(new DataGridTextColumn { Header = "Circuito", Binding = new Binding("Circuito"), Width = new DataGridLength(100) });
                        _grid.Columns.Add(new DataGridTextColumn { Header = "Polos", Binding = new Binding("Polos"), Width = new DataGridLength(60) });
                        _grid.Columns.Add(new DataGridTextColumn { Header = "Disjuntor (A)", Binding = new Binding("DisjuntorA"), Width = new DataGridLength(100) });
                        _grid.Columns.Add(new DataGridTextColumn { Header = "Descrição", Binding = new Binding("Descricao"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
                        raiz.Children.Add(BelravelTechCard(_grid, new Thickness(14, 0, 14, 10)));

                        Content = raiz;
                    }

                    /// <summary>
                    /// A reserve takes consecutive positions from the typed start, or from the
                    /// first start whose positions are all free; positions used by circuits or by
                    /// other reserves are refused.
                    /// </summary>
                    private void AdicionarReserva()
                    {
                        int polos;
                        // With no selection, the reserve gets one pole.
                        if (!int.TryParse(_comboPolos.SelectedItem as string, out polos))
                            polos = 1;

                        // Rebuilt on every click and including reserves already listed, so two
                        // clicks never produce overlapping reserves.
                        HashSet<int> usados = new HashSet<int>(_ocupados);
                        usados.UnionWith(NumerosReservasPainel(_reservas));

                        int inicio;
                        string textoInicio = (_txtCircuito.Text ?? string.Empty).Trim();
                        if (textoInicio.Length > 0)
                        {
                            // A start of zero or less is refused. A typed start is never moved to
                            // the next free position.
                            inicio = PrimeiroNumeroReserva(textoInicio);
                            if (inicio <= 0)
                            {
                                MostrarMensagemTecnologica("BELRAVEL Electric Tools - Circuitos reserva", "Circuito inválido", "Informe o número do primeiro circuito da reserva.");
                                return;
                            }
                        }
                        else
                        {
                            // Searches upward from 1 for the first run of polos free positions.
                            // For example, with 1, 2 and 4 taken and 2 poles, starts 1 to 4 each
                            // hit a taken position, so 5 is chosen, giving 5 and 6.
                            inicio = 1;
                            while (Enumerable.Range(inicio, polos).Any(usados.Contains))
                                inicio++;
                        }

                        // After the automatic search this check always passes, so only a typed
                        // start can be refused here.
                        if (Enumerable.Range(inicio, polos).Any(usados.Contains))
                        {
                            MostrarMensagemTecnologica("BELRAVEL Electric Tools - Circuitos reserva", "Circuito ocupado", "As posições a partir de " + inicio.ToString(CultureInfo.InvariantCulture) + " já estão em uso por circuitos ou reservas.");
                            return;
                        }

                        double disjuntor;
                        // The parse result is ignored. The value is kept only when greater than
                        // zero; otherwise 0 is stored.
                        TryParseDoubleBr(_txtDisjuntor.Text, out disjuntor);
                        _reservas.Add(new BelravelReservaCircuito
                        {
                            Circuito = GerarCircuitoReservaPorInicio(inicio, polos),
                            Polos = polos,
                            DisjuntorA = disjuntor > 0 ? disjuntor : 0,
                            Descricao = string.IsNullOrWhiteSpace(_txtDescricao.Text) ? "Reserva" : _txtDescricao.Text.Trim()
                        });
                        // Only the start box is cleared, so the next click picks the next free
                        // position while poles, breaker and description stay as typed.
                        _txtCircuito.Text = string.Empty;
                    }
                }
            }
        }
    }
}
