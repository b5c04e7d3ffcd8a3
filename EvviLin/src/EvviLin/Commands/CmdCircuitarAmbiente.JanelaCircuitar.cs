/*
 * Builds the main editing window: quick-entry fields on top, option boxes, action buttons, ambient
 * and category filters, and a grid bound to the device rows through their default collection view.
 * Quick values go into the selected or visible rows, and outlet modules of the same physical
 * device are then copied from the edited row. A signature string of the quick fields records what
 * was last applied, and comparing against it tells whether typed values are still pending. Closing
 * by the title bar or by Cancelar goes through a pending-data check, while Aplicar uses the
 * callback given to the constructor. A lazily filled list of switch elements serves the quick
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ComboBox = System.Windows.Controls.ComboBox;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarAmbienteWindow : Window
        {
            /// <summary>
            /// Textos dos campos rápidos na última vez em que foram aplicados às linhas; campos
            /// diferentes disso são valores pendentes.
            /// </summary>
            private string _assinaturaValoresRapidosAplicados = string.Empty;

            /// <summary>
            /// References, callback and reservations are stored before any control is built,
            /// because the buttons and handlers created below use them.
            /// </summary>
            public CircuitarAmbienteWindow(
                List<CircuitarDispositivoItem> itens,
                string nomeQdc,
                List<string> classificacoes,
                UIDocument uidoc,
                Document doc,
                Element qdcSelecionado,
                Func<List<CircuitarDispositivoItem>, bool, bool, List<BelravelReservaCircuito>, bool> aplicarCallback)
            {
                _uidoc = uidoc;
                _doc = doc;
                _qdcSelecionado = qdcSelecionado;
                _aplicarCallback = aplicarCallback;
                _reservasPlanejadas = LerReservasPainel(qdcSelecionado);
                // The collection wraps the caller's row objects, without nulls, so grid edits
                // change the same rows the callback later receives.
                Itens = new ObservableCollection<CircuitarDispositivoItem>((itens ?? new List<CircuitarDispositivoItem>()).Where(i => i != null));
                List<string> opcoesUso = classificacoes ?? new List<string>();

                // A associação multitecla roda dentro do comando, com a janela oculta.
                _associacaoMultiteclaHandler = new BelravelAssociacaoMultiteclaExternalEventHandler(uidoc, doc);
                _associacaoMultiteclaHandler.Janela = this;
                _associacaoMultiteclaExternalEvent = ExternalEvent.Create(_associacaoMultiteclaHandler);

                BelravelConfigurarJanelaTech(this, "BELRAVEL Electric Tools - Circuitar Ambiente", 1320, 820);
                var raiz = BelravelRaizComCabecalho(
                    "Circuitar Ambiente",
                    "QDC/Painel: " + (string.IsNullOrWhiteSpace(nomeQdc) ? "-" : nomeQdc) + "  |  " + Itens.Count.ToString(CultureInfo.InvariantCulture) + " dispositivo(s)");

                // The panel field starts with the panel name; the signature taken at the end of
                // construction keeps it from counting as pending.
                _txtQdc = new TextBox { Text = nomeQdc ?? string.Empty };
                _comboUso = new ComboBox { IsEditable = true, ItemsSource = opcoesUso };
                _txtCircuito = new TextBox();
                _txtTensao = new TextBox();
                _txtPotencia = new TextBox();
                _txtFase = new TextBox();
                _txtIdComando = new TextBox();
                _txtDescricao = new TextBox();

                var campos = new WrapPanel { Margin = new Thickness(14, 0, 14, 4) };
                AdicionarCampoRapido(campos, "QDC", _txtQdc, 120);
                AdicionarCampoRapido(campos, "Uso", _comboUso, 210);
                AdicionarCampoRapido(campos, "Circuito", _txtCircuito, 80);
                AdicionarCampoRapido(campos, "Tensão", _txtTensao, 70);
                AdicionarCampoRapido(campos, "Potência VA", _txtPotencia, 90);
                AdicionarCampoRapido(campos, "Nº Fases", _txtFase, 60);
                AdicionarCampoRapido(campos, "ID Comando", _txtIdComando, 90);
                AdicionarCampoRapido(campos, "Descrição", _txtDescricao, 220);
                // Text is selected when a field gets focus, so typing replaces the old value.
                ConfigurarSelecionarTextoAoEntrar(_txtQdc, _txtCircuito, _txtTensao, _txtPotencia, _txtFase, _txtIdComando, _txtDescricao);

                _chkAplicarSelecionados = new CheckBox { Content = "Aplicar somente nas linhas selecionadas", Margin = new Thickness(0, 4, 18, 0) };
                // Os circuitos nativos são sempre criados (ver CriarCircuitoNativoIluminacao); as
                // caixas apenas informam isso.
                _chkCriarCircuitoNativoIluminacao = new CheckBox { Content = "Criar circuitos nativos de iluminação", IsChecked = true, IsEnabled = false, Margin = new Thickness(0, 4, 18, 0) };
                _chkCriarCircuitoNativoTomadasTeste = new CheckBox { Content = "Criar circuitos nativos de tomadas", IsChecked = true, IsEnabled = false, Margin = new Thickness(0, 4, 18, 0) };
                var opcoes = new WrapPanel { Margin = new Thickness(14, 0, 14, 4) };
                opcoes.Children.Add(_chkAplicarSelecionados);
                opcoes.Children.Add(_chkCriarCircuitoNativoIluminacao);
                opcoes.Children.Add(_chkCriarCircuitoNativoTomadasTeste);

                var acoes = new WrapPanel { Margin = new Thickness(14, 0, 14, 4) };
                AdicionarBotao(acoes, "Aplicar valores", () => AplicarValoresRapidos());
                AdicionarBotao(acoes, "Limpar campos", () => LimparCamposDados());
                AdicionarBotao(acoes, "Sugerir circuito", () => SugerirCircuitoLivreNaJanela());
                AdicionarBotao(acoes, "Circuitação Rápida", () => AbrirCircuitacaoRapidaPorGrupos());
                AdicionarBotao(acoes, "Circuitar Especial", () => AbrirModoNosCircuitar());
                AdicionarBotao(acoes, "Associar teclas", () =>
                {
                    // A warning appears only when there was nothing to associate.
                    if (!IniciarAssociacaoMultiteclaSeNecessario())
                        MostrarAvisoNaJanela("Nenhum interruptor multitecla com luminárias pendentes foi encontrado.");
                });

                _comboFiltroAmbiente = new ComboBox
                {
                    ItemsSource = new[] { "Todos" }.Concat(Itens.Select(i => i.Ambiente ?? string.Empty).Where(a => a.Length > 0).Distinct().OrderBy(a => a, StringComparer.OrdinalIgnoreCase)).ToList(),
                    SelectedIndex = 0
                };
                _comboFiltroCategoria = new ComboBox
                {
                    ItemsSource = new[] { "Todos" }.Concat(Itens.Select(i => i.Categoria ?? string.Empty).Where(c => c.Length > 0).Distinct().OrderBy(c => c, StringComparer.OrdinalIgnoreCase)).ToList(),
                    SelectedIndex = 0
                };
                _comboFiltroAmbiente.SelectionChanged += (s, e) => AtualizarFiltros();
                _comboFiltroCategoria.SelectionChanged += (s, e) => AtualizarFiltros();
                var filtros = new WrapPanel { Margin = new Thickness(14, 0, 14, 4) };
                AdicionarCampoRapido(filtros, "Filtrar ambiente", _comboFiltroAmbiente, 220);
                AdicionarCampoRapido(filtros, "Filtrar categoria", _comboFiltroCategoria, 180);

                // The warning line stays collapsed until a message is shown.
                _txtAvisoJanela = new TextBlock { Margin = new Thickness(14, 2, 14, 6), Visibility = Visibility.Collapsed };
                BelravelStyleTextBlock(_txtAvisoJanela, 13, true);

                var topo = new StackPanel();
                topo.Children.Add(campos);
                topo.Children.Add(opcoes);
                topo.Children.Add(acoes);
                topo.Children.Add(filtros);
                topo.Children.Add(_txtAvisoJanela);
                DockPanel.SetDock(topo, Dock.Top);
                raiz.Children.Add(topo);

                var rodape = BelravelCriarRodapeBotoes();
                AdicionarBotao(rodape, "Aplicar", () => AplicarEFechar());
                AdicionarBotao(rodape, "Cancelar", () => FecharComValidacaoObrigatoria());
                DockPanel.SetDock(rodape, Dock.Bottom);
                raiz.Children.Add(rodape);

                // The default use is set on the rows before numbering and before the view and grid
                // exist.
                AplicarPadraoUsoEspecificoQuandoGenerico(opcoesUso);
                AtualizarNumeracaoDasLinhas();

                // The grid shows the default view of Itens, so filters set on that view change
                // which rows appear and which rows are visible targets.
                _viewItens = CollectionViewSource.GetDefaultView(Itens);
                _grid = BelravelCriarGrade(_viewItens);
                AdicionarColuna("Nº", "Linha", 45, true);
                AdicionarColuna("Ambiente", "Ambiente", 150, true);
                AdicionarColuna("Categoria", "Categoria", 120, true);
                AdicionarColuna("Família/Tipo", "FamiliaTipo", 220, true);
                AdicionarColuna("Uso", "Uso", 150, false);
                AdicionarColuna("Potência VA", "PotenciaVa", 85, false);
                AdicionarColuna("Tensão", "Tensao", 65, false);
                AdicionarColuna("FP", "FatorPotencia", 50, false);
                AdicionarColuna("Nº Fases", "Fase", 65, false);
                AdicionarColuna("Circuito", "Circuito", 80, false);
                AdicionarColuna("QDC", "Qdc", 90, false);
                AdicionarColuna("ID Comando", "IdComando", 85, false);
                AdicionarColuna("Descrição", "Descricao", -1, false);
                _grid.PreparingCellForEdit += BelravelPrepararEdicaoDataGrid;
                _grid.CellEditEnding += BelravelGridCellEditEnding;
                // Selection changes drive the plan selection, and a double click zooms to the
                // row's element.
                _grid.SelectionChanged += (s, e) => SelecionarElementoNaPlantaQuandoLinhaUnica();
                _grid.MouseDoubleClick += (s, e) => ZoomLinhaSelecionadaNoRevit();

                raiz.Children.Add(BelravelTechCard(_grid, new Thickness(14, 0, 14, 10)));
                Content = raiz;

                // Fechar pelo X passa pela mesma confirmação de pendências do botão Cancelar.
                Closing += (s, e) =>
                {
                    // Once the check has passed, later Closing events skip it, so a confirmed
                    // close does not ask twice.
                    if (_fechamentoLiberado) return;
                    if (!ConfirmarSaidaComPendenciasObrigatorias())
                        e.Cancel = true;
                    else
                        _fechamentoLiberado = true;
                };

                // The signature is taken last, so values put in the fields during construction,
                // such as the panel name, are not treated as unapplied.
                _assinaturaValoresRapidosAplicados = AssinaturaValoresRapidos();
            }

            private static void AdicionarCampoRapido(Panel painel, string rotulo, FrameworkElement controle, double largura)
            {
                AdicionarCampoRotulado(painel, rotulo, controle, largura, new Thickness(0, 0, 10, 4));
            }

            private static void AdicionarBotao(Panel painel, string texto, Action acao)
            {
                var botao = new Button { Content = texto, MinWidth = 120, Height = 32, Margin = new Thickness(0, 4, 8, 4) };
                botao.Click += (s, e) => acao();
                painel.Children.Add(botao);
            }

            private string AssinaturaValoresRapidos()
            {
                // The eight trimmed texts are joined with the unit separator, so values cannot run
                // into each other. For example, only QDC "Q1" filled gives "Q1" followed by seven
                // separators.
                return string.Join("\u001f", new[]
                {
                    _txtQdc != null ? (_txtQdc.Text ?? string.Empty).Trim() : string.Empty,
                    _comboUso != null ? (_comboUso.Text ?? string.Empty).Trim() : string.Empty,
                    _txtCircuito != null ? (_txtCircuito.Text ?? string.Empty).Trim() : string.Empty,
                    _txtTensao != null ? (_txtTensao.Text ?? string.Empty).Trim() : string.Empty,
                    _txtPotencia != null ? (_txtPotencia.Text ?? string.Empty).Trim() : string.Empty,
                    _txtFase != null ? (_txtFase.Text ?? string.Empty).Trim() : string.Empty,
                    _txtIdComando != null ? (_txtIdComando.Text ?? string.Empty).Trim() : string.Empty,
                    _txtDescricao != null ? (_txtDescricao.Text ?? string.Empty).Trim() : string.Empty
                });
            }

            /// <summary>
            /// True when some quick field holds text that has not been applied to the rows yet.
            /// </summary>
            private bool ExistemValoresRapidosPendentesParaAplicar()
            {
                try
                {
                    string atual = AssinaturaValoresRapidos();
                    // With every field blank there is nothing pending, even if the blanks differ
                    // from the last applied values.
                    if (atual.Replace("\u001f", string.Empty).Length == 0)
                        return false;
                    // The comparison is ordinal, so a mere change of letter case counts as
                    // pending.
                    return !string.Equals(atual, _assinaturaValoresRapidosAplicados, StringComparison.Ordinal);
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Writes the filled quick fields into the selected rows (with "Aplicar somente nas
            /// linhas selecionadas") or into every visible row. Blank fields keep the row's value,
            /// and lighting switches never take power.
            /// </summary>
            private void AplicarValoresRapidos()
            {
                try
                {
                    // Open cell edits are committed first, so the grid does not write a
                    // half-edited cell over the new values.
                    ConfirmarEdicoesPendentesNaGrade();

                    List<CircuitarDispositivoItem> alvos = _chkAplicarSelecionados != null && _chkAplicarSelecionados.IsChecked == true
                        ? _grid.SelectedItems.OfType<CircuitarDispositivoItem>().ToList()
                        : ObterItensVisiveisNoFiltro();

                    if (alvos.Count == 0)
                    {
                        MostrarAvisoNaJanela("Nenhuma linha para receber os valores. Selecione linhas ou ajuste o filtro.");
                        return;
                    }

                    string qdc = (_txtQdc.Text ?? string.Empty).Trim();
                    string uso = (_comboUso.Text ?? string.Empty).Trim();
                    string circuito = (_txtCircuito.Text ?? string.Empty).Trim();
                    string fase = (_txtFase.Text ?? string.Empty).Trim();
                    string idComando = (_txtIdComando.Text ?? string.Empty).Trim();
                    string descricao = (_txtDescricao.Text ?? string.Empty).Trim();
                    double tensao, potencia;
                    // Voltage must be above zero, but power may be zero, so "0" in power clears it
                    // while "0" in voltage is ignored. Unparsable text leaves the rows unchanged.
                    bool temTensao = TryParseDoubleBr(_txtTensao.Text, out tensao) && tensao > 0;
                    bool temPotencia = TryParseDoubleBr(_txtPotencia.Text, out potencia) && potencia >= 0;

                    if (!string.IsNullOrWhiteSpace(circuito))
                    {
                        string circuitoNormalizado, erro;
                        // The phase count comes from the phase text and the voltage (0 when none
                        // was typed). The normalized circuit replaces the typed one; a failure
                        // shows the error and changes no row.
                        int fases = InferirNumeroFasesCircuito(fase, temTensao ? tensao : 0);
                        if (!ValidarCircuitoSequencialParaFases(circuito, fases, out circuitoNormalizado, out erro))
                        {
                            MostrarAvisoNaJanela(erro);
                            return;
                        }
                        circuito = circuitoNormalizado;
                    }

                    string erroPolos;
                    // The pole check covers every target with the proposed phase, circuit and
                    // voltage before any row is touched, so a rejection leaves all rows as they
                    // were.
                    if (!ValidarCompatibilidadePolosComandosNosItensDaGrade(alvos, fase, circuito, tensao, temTensao, out erroPolos))
                    {
                        MostrarMensagemTecnologica("BELRAVEL Electric Tools - Circuitar Ambiente", "Interruptor Incompatível Com O Circuito", erroPolos);
                        return;
                    }

                    foreach (CircuitarDispositivoItem item in alvos)
                    {
                        if (!string.IsNullOrWhiteSpace(qdc)) item.Qdc = qdc;
                        if (!string.IsNullOrWhiteSpace(uso)) item.Uso = uso;
                        if (!string.IsNullOrWhiteSpace(circuito)) item.Circuito = circuito;
                        if (temTensao) item.Tensao = tensao;
                        if (temPotencia && !ItemEhComandoDeIluminacao(item)) item.PotenciaVa = potencia;
                        if (!string.IsNullOrWhiteSpace(fase)) item.Fase = fase;
                        if (!string.IsNullOrWhiteSpace(idComando)) item.IdComando = idComando;
                        if (!string.IsNullOrWhiteSpace(descricao)) item.Descricao = descricao;
                    }

                    // Outlet sync runs over all rows, not just the targets, so a module hidden by
                    // the filter still follows its edited sibling.
                    SincronizarTomadasDoMesmoDispositivoFisico(Itens.ToList(), alvos);
                    // The signature is updated only after a successful apply; the early returns
                    // above leave the typed values counted as pending.
                    _assinaturaValoresRapidosAplicados = AssinaturaValoresRapidos();

                    if (_grid != null)
                        _grid.Items.Refresh();
                    MostrarAvisoNaJanela("Valores aplicados em " + alvos.Count.ToString(CultureInfo.InvariantCulture) + " linha(s).");
                }
                catch (Exception ex)
                {
                    MostrarAvisoNaJanela("Não foi possível aplicar os valores: " + ex.Message);
                }
            }

            /// <summary>
            /// The outlet parts of one physical device follow the part that was just edited, so a
            /// double socket keeps one circuit.
            /// </summary>
            private static void SincronizarTomadasDoMesmoDispositivoFisico(List<CircuitarDispositivoItem> todos, List<CircuitarDispositivoItem> alterados)
            {
                try
                {
                    if (todos == null || alterados == null || alterados.Count == 0)
                        return;

                    // Rows changed in this pass are never overwritten. When both parts of a double
                    // socket were edited, each keeps its own values.
                    HashSet<CircuitarDispositivoItem> jaAlterados = new HashSet<CircuitarDispositivoItem>(alterados.Where(i => i != null));
                    foreach (CircuitarDispositivoItem origem in alterados.Where(ItemEhTomadaParaSincronizarModulo))
                    {
                        // A key of zero or less means no known physical device, so that row is not
                        // copied anywhere.
                        int chave = ChaveDispositivoFisicoTomada(origem);
                        if (chave <= 0)
                            continue;

                        foreach (CircuitarDispositivoItem destino in todos)
                        {
                            if (destino == null || jaAlterados.Contains(destino) || !ItemEhTomadaParaSincronizarModulo(destino))
                                continue;
                            // For example, a double socket listed as rows A and B with the same
                            // key: editing only A copies A's data into B.
                            if (ChaveDispositivoFisicoTomada(destino) == chave)
                                CopiarDadosTomadaModulo(destino, origem);
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// First descendant of type T in the visual tree, depth first; null when there is none.
            /// </summary>
            private static T EncontrarFilhoVisual<T>(DependencyObject raiz) where T : DependencyObject
            {
                if (raiz == null) return null;
                int total = System.Windows.Media.VisualTreeHelper.GetChildrenCount(raiz);
                for (int i = 0; i < total; i++)
                {
                    DependencyObject filho = System.Windows.Media.VisualTreeHelper.GetChild(raiz, i);
                    // The child itself is tested before its subtree, and that whole subtree is
                    // searched before the next sibling. A template not yet built yields null.
                    T encontrado = filho as T ?? EncontrarFilhoVisual<T>(filho);
                    if (encontrado != null) return encontrado;
                }
                return null;
            }

            /// <summary>
            /// Lighting switches of the whole model, read once per opening of the quick mode.
            /// </summary>
            private List<Element> ObterElementosComandoRapidoCache()
            {
                // A null field means the list has not been built yet; once built, the same list is
                // returned even when it is empty because no document was set.
                if (_belravelRapidoElementosComandoCache != null) return _belravelRapidoElementosComandoCache;
                _belravelRapidoElementosComandoCache = new List<Element>();
                try
                {
                    if (_doc == null) return _belravelRapidoElementosComandoCache;

                    foreach (Element e in new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_LightingDevices).WhereElementIsNotElementType())
                    {
                        try
                        {
                            string texto = Normalizar(ObterNomeElemento(e) + " " + ObterFamiliaTipo(e));
                            // Membership is decided by keywords in the normalized name plus family
                            // and type; an element that fails to read is skipped.
                            if (texto.Contains("interruptor") || texto.Contains("tecla") || texto.Contains("switch") || texto.Contains("comando") || texto.Contains("command"))
                                _belravelRapidoElementosComandoCache.Add(e);
                        }
                        catch { }
                    }
                }
                catch { }
                return _belravelRapidoElementosComandoCache;
            }
        }
    }
}
