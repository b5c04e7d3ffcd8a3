/*
 * Drives the native switch-linking assistant, a modeless window that walks the user through the
 * lighting switch groups one at a time. The window holds the group list and the current index. Its
 * buttons do not touch the model themselves; they store a request on the external event handler
 * and raise the ExternalEvent. Revit then calls the handler's Execute in API context, which reads
 * the stored mode and index, runs the matching select, validate, parallel-switch or prepare step
 * on that group, and calls back into the window to report the outcome or refresh its text. The
 * handler also decides whether two command points may share luminaires.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class AssistenteVinculoNativoExternalEventHandler : IExternalEventHandler
        {
            /// <summary>
            /// Atende o pedido guardado pela janela (modo e índice) dentro do contexto da API e
            /// devolve o resultado à janela.
            /// </summary>
            public void Execute(UIApplication app)
            {
                // The requested index and mode are read once into locals; a null mode is treated
                // as "luminarias", which has no case of its own and so goes to the default group
                // selection.
                int indice = _indiceSolicitado;
                string modo = _modoSolicitado ?? "luminarias";

                try
                {
                    // An empty group list or an out-of-range index ends the call silently, so
                    // buttons may raise the event without checking the index first.
                    if (_grupos == null || indice < 0 || indice >= _grupos.Count)
                        return;

                    AssistenteGrupoVinculoNativo grupo = _grupos[indice];
                    string detalhe = string.Empty;
                    bool ok = true;

                    switch (modo)
                    {
                        // Validation hands its outcome straight to the window and returns,
                        // skipping the failure message and the text refresh at the end.
                        case "validar":
                            ok = ValidarGrupoVinculoNativoRevit(_doc, grupo, out detalhe);
                            if (Janela != null)
                                Janela.ConcluirValidacaoGrupo(indice, ok, detalhe);
                            return;

                        // Adding a parallel switch returns early like validation; an out-of-range
                        // target index gives a null target group, which is still passed on
                        // together with the raw index.
                        case "adicionar_tecla_paralela":
                            int destino = _indiceParaleloDestino;
                            AssistenteGrupoVinculoNativo grupoDestino = destino >= 0 && destino < _grupos.Count ? _grupos[destino] : null;
                            ok = BelravelV6145AdicionarTeclaParalela(grupo, grupoDestino, out detalhe);
                            if (Janela != null)
                                Janela.ConcluirAdicaoTeclaParalela(indice, destino, ok, detalhe);
                            return;

                        // The selection modes break out of the switch so that a failure with
                        // detail shows a message and the group text is refreshed below.
                        case "selecionar_multitecla":
                            ok = SelecionarLuminariasDoGrupoMultitecla(grupo, out detalhe);
                            break;

                        case "selecionar_tecla_multitecla":
                            ok = SelecionarTeclaDoGrupoMultitecla(grupo, out detalhe);
                            // O detalhe de sucesso traz os passos que faltam no Revit.
                            if (ok && !string.IsNullOrWhiteSpace(detalhe))
                                MostrarMensagemTecnologica("BELRAVEL Electric Tools - Vínculo Nativo", "Tecla preparada", detalhe);
                            break;

                        // Selects the group in the model after preparing the simple switch,
                        // whether or not the preparation succeeded.
                        case "preparar_simples":
                            ok = BelravelV6142PrepararInterruptorSimples(grupo, out detalhe);
                            SelecionarGrupoAssistenteVinculoNativo(_uidoc, _doc, grupo);
                            break;

                        // Only moves the selection to the switch; ok stays true, so this path
                        // never shows the failure message.
                        case "interruptor":
                            SelecionarInterruptorAssistenteVinculoNativo(_uidoc, _doc, grupo);
                            break;

                        // Any other mode, including the "luminarias" default, selects the group's
                        // elements.
                        default:
                            SelecionarGrupoAssistenteVinculoNativo(_uidoc, _doc, grupo);
                            break;
                    }

                    // A failure shows a message only when there is detail text; a failure with
                    // empty detail stays silent.
                    if (!ok && !string.IsNullOrWhiteSpace(detalhe))
                        MostrarMensagemTecnologica("BELRAVEL Electric Tools - Vínculo Nativo", "Etapa não concluída", detalhe);

                    // Every path that reaches here refreshes the text of the group it worked on,
                    // not necessarily the group currently shown.
                    if (Janela != null)
                        Janela.AtualizarTextoGrupo(indice);
                }
                catch (Exception ex)
                {
                    // Errors are shown to the user instead of being thrown back to Revit's
                    // external event loop.
                    MostrarMensagemTecnologica("BELRAVEL Electric Tools - Vínculo Nativo", "Erro no assistente", ex.Message);
                }
            }

            public string GetName()
            {
                return "BELRAVEL - Assistente de Vínculo Nativo";
            }

            /// <summary>
            /// Dois pontos de comando podem dividir luminárias quando um deles é paralelo ou
            /// intermediário, ficam em hosts físicos diferentes e estão no mesmo circuito.
            /// </summary>
            private static bool BelravelGruposParalelosPodemCompartilharLuminaria(AssistenteGrupoVinculoNativo grupo, AssistenteGrupoVinculoNativo outro)
            {
                try
                {
                    // A group cannot share with itself; a null on either side also means no
                    // sharing.
                    if (grupo == null || outro == null || ReferenceEquals(grupo, outro))
                        return false;

                    // At least one of the two must be parallel or intermediate; two plain switches
                    // never share.
                    if (!grupo.ParaleloIntermediario && !outro.ParaleloIntermediario)
                        return false;

                    // A host id of zero or less counts as unknown and does not block sharing; only
                    // a known, equal host rules it out.
                    if (grupo.HostFisicoId > 0 && grupo.HostFisicoId == outro.HostFisicoId)
                        return false;

                    // Circuits are compared after normalization and ignoring case; if either side
                    // is blank the circuit check passes, so a missing circuit does not prevent
                    // sharing.
                    string circuito = NormalizarCircuitoParaComparacao(grupo.Circuito);
                    string circuitoOutro = NormalizarCircuitoParaComparacao(outro.Circuito);
                    if (!string.IsNullOrWhiteSpace(circuito) && !string.IsNullOrWhiteSpace(circuitoOutro) &&
                        !string.Equals(circuito, circuitoOutro, StringComparison.OrdinalIgnoreCase))
                        return false;

                    return true;
                }
                catch
                {
                    // Any exception during the checks is treated as "cannot share".
                    return false;
                }
            }
        }

        private partial class AssistenteVinculoNativoWindow : Window
        {
            /// <summary>
            /// Same list instance the handler receives, so group changes made in Execute are
            /// visible to the window without copying.
            /// </summary>
            private readonly List<AssistenteGrupoVinculoNativo> _grupos;
            private readonly AssistenteVinculoNativoExternalEventHandler _handler;
            private readonly ExternalEvent _externalEvent;
            private readonly string _resumoCircuitacao;
            /// <summary>
            /// Index of the group on screen; the buttons send it to the handler as the target of
            /// each request.
            /// </summary>
            private int _indiceAtual;
            private readonly TextBlock _txtTitulo;
            private readonly TextBlock _txtResumo;
            private readonly TextBlock _txtInstrucao;
            private readonly Button _btnSelecionarLuminarias;
            private readonly Button _btnSelecionarTecla;
            private readonly Button _btnDestacarLuminarias;
            private readonly Button _btnMostrarInterruptor;
            private readonly Button _btnAnterior;
            private readonly Button _btnProximo;

            public AssistenteVinculoNativoWindow(
                UIApplication uiapp,
                UIDocument uidoc,
                Document doc,
                List<AssistenteGrupoVinculoNativo> grupos,
                string resumoCircuitacao)
            {
                // Null inputs become an empty list and an empty summary, so the text and
                // navigation code need no null checks.
                _grupos = grupos ?? new List<AssistenteGrupoVinculoNativo>();
                _resumoCircuitacao = resumoCircuitacao ?? string.Empty;
                _indiceAtual = 0;

                // A seleção e as gravações no Revit só podem rodar no contexto da API, por isso a
                // janela modeless pede o trabalho ao handler por um ExternalEvent.
                _handler = new AssistenteVinculoNativoExternalEventHandler(uidoc, doc, _grupos);
                // The back-reference lets Execute call ConcluirValidacaoGrupo,
                // ConcluirAdicaoTeclaParalela and AtualizarTextoGrupo on this window.
                _handler.Janela = this;
                _externalEvent = ExternalEvent.Create(_handler);

                Title = "BELRAVEL Electric Tools - Assistente de Vínculo Nativo";
                Width = 640;
                Height = 720;
                Topmost = false;
                Background = BelravelBrush(17, 24, 39);
                // Sem janela dona: a janela do Circuitar Ambiente fecha logo depois e levaria o
                // assistente junto.
                WindowStartupLocation = WindowStartupLocation.CenterScreen;

                var raiz = BelravelRaizComCabecalho("Vínculo nativo de interruptores", "Circuitação aplicada. Vincule cada comando às suas luminárias no Revit.");

                _btnSelecionarLuminarias = new Button { Content = "Selecionar luminárias" };
                _btnSelecionarTecla = new Button { Content = "Selecionar tecla" };
                _btnDestacarLuminarias = new Button { Content = "Destacar luminárias" };
                _btnMostrarInterruptor = new Button { Content = "Mostrar interruptor" };
                _btnAnterior = new Button { Content = "Anterior" };
                _btnProximo = new Button { Content = "Próximo" };
                var btnFechar = new Button { Content = "Fechar" };

                _btnSelecionarLuminarias.Click += (s, e) => SelecionarLuminariasMultiteclaAtual();
                // The request is stored on the handler first and then Raise queues Execute; an
                // invalid index is ignored there.
                _btnSelecionarTecla.Click += (s, e) =>
                {
                    _handler.SolicitarSelecaoTeclaMultitecla(_indiceAtual);
                    _externalEvent.Raise();
                };
                _btnDestacarLuminarias.Click += (s, e) => DestacarLuminariasAtual();
                _btnMostrarInterruptor.Click += (s, e) => MostrarInterruptorAtual();
                // Steps back from the current group, skipping groups already used as an extra
                // parallel switch, but never passes index 0, so the first group is always
                // reachable.
                _btnAnterior.Click += (s, e) =>
                {
                    int anterior = _indiceAtual - 1;
                    while (anterior > 0 && _grupos[anterior] != null && _grupos[anterior].EtapaConsumidaComoParalelaAdicional)
                        anterior--;
                    IrParaGrupo(anterior);
                };
                // Moving forward goes through validation instead of changing the index directly.
                _btnProximo.Click += (s, e) => ValidarEAvancarGrupoAtual();
                btnFechar.Click += (s, e) => Close();

                var acoes = new WrapPanel { Margin = new Thickness(14, 0, 14, 6) };
                foreach (Button b in new[] { _btnSelecionarLuminarias, _btnSelecionarTecla, _btnDestacarLuminarias, _btnMostrarInterruptor })
                {
                    b.MinWidth = 140;
                    b.Height = 32;
                    b.Margin = new Thickness(0, 0, 8, 8);
                    acoes.Children.Add(b);
                }

                var navegacao = BelravelCriarRodapeBotoes();
                foreach (Button b in new[] { _btnAnterior, _btnProximo, btnFechar })
                {
                    b.MinWidth = 110;
                    b.Height = 32;
                    b.Margin = new Thickness(8, 0, 0, 0);
                    navegacao.Children.Add(b);
                }

                var rodape = new StackPanel();
                rodape.Children.Add(acoes);
                rodape.Children.Add(navegacao);
                // Docked to the bottom, so the actions and navigation stay in place while the text
                // card above scrolls.
                DockPanel.SetDock(rodape, Dock.Bottom);
                raiz.Children.Add(rodape);

                _txtTitulo = new TextBlock();
                BelravelStyleTextBlock(_txtTitulo, 16, true);
                _txtResumo = new TextBlock { Margin = new Thickness(0, 10, 0, 0) };
                BelravelStyleTextBlock(_txtResumo, 13, false);
                _txtInstrucao = new TextBlock { Margin = new Thickness(0, 12, 0, 0) };
                BelravelStyleTextBlock(_txtInstrucao, 13, false);

                var textos = new StackPanel();
                textos.Children.Add(_txtTitulo);
                textos.Children.Add(_txtResumo);
                textos.Children.Add(_txtInstrucao);
                var rolagem = new ScrollViewer { Content = textos, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                raiz.Children.Add(BelravelTechCard(rolagem, new Thickness(14, 0, 14, 10)));

                Content = raiz;
                // Runs after Content is set so that the recursive layout pass reaches every
                // control just added.
                BelravelApplyLayoutRecursive(this);
                // Shows the first group as soon as the window opens.
                AtualizarTextoGrupo(0);
            }

            /// <summary>
            /// Pede ao handler a escolha manual das luminárias do grupo atual.
            /// </summary>
            private void SelecionarLuminariasMultiteclaAtual()
            {
                try
                {
                    // No groups means there is nothing to select, so no request is sent.
                    if (_grupos == null || _grupos.Count == 0) return;
                    _handler.SolicitarSelecaoMultitecla(_indiceAtual);
                    _externalEvent.Raise();
                }
                catch (Exception ex)
                {
                    MostrarMensagemTecnologica("BELRAVEL Electric Tools - Assistente", "Erro ao selecionar luminárias", ex.Message);
                }
            }
        }
    }
}
