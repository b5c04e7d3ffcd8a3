/*
 * Drives the text and buttons of a wizard window that walks through groups of luminaires and
 * switches to be linked in Revit, plus the fields of a second window for reviewing loads.
 * AtualizarTextoGrupo takes a requested index into the shared _grupos list and clamps it into
 * range. When that group was absorbed as an additional parallel step, it moves to another group.
 * It stores the result in _indiceAtual and rebuilds the title, summary and instruction text from
 * the group's flags. It then sets which buttons show, which are enabled and how they are styled,
 * so it has to run again after any change to a group's selection state for the buttons to follow.
 */
#nullable disable
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using EvviLin;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Document = Autodesk.Revit.DB.Document;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace EvviLin.Commands;

public partial class CmdCircuitarAmbiente : IExternalCommand
{
    private partial class AssistenteVinculoNativoWindow : Window
    {
        public void AtualizarTextoGrupo(int indice)
        {
            // The whole refresh sits in a try whose catch discards every exception, so a failure
            // partway through leaves the controls updated before it changed and the ones after it
            // untouched.
            try
            {
                // With no groups, the window shows a fixed message and the stored
                // _resumoCircuitacao summary, and _indiceAtual keeps its previous value.
                if (_grupos == null || _grupos.Count == 0)
                {
                    if (_txtTitulo != null)
                    {
                        _txtTitulo.Text = "Nenhum grupo pendente.";
                    }
                    if (_txtResumo != null)
                    {
                        _txtResumo.Text = _resumoCircuitacao;
                    }
                    if (_txtInstrucao != null)
                    {
                        _txtInstrucao.Text = string.Empty;
                    }
                    return;
                }
                // Clamps the index into range: with 5 groups, a request of -3 becomes 0 and a
                // request of 7 becomes 4.
                if (indice < 0)
                {
                    indice = 0;
                }
                if (indice >= _grupos.Count)
                {
                    indice = _grupos.Count - 1;
                }
                // Groups marked EtapaConsumidaComoParalelaAdicional are not shown on their own, so
                // the index is moved to another group.
                if (_grupos[indice] != null && _grupos[indice].EtapaConsumidaComoParalelaAdicional)
                {
                    int nativo = BelravelV6145ProximoIndiceVisivel(indice);
                    // A negative result from BelravelV6145ProximoIndiceVisivel counts as no usable
                    // index, and the code then searches backward instead.
                    if (nativo >= 0)
                    {
                        indice = nativo;
                    }
                    else
                    {
                        // Takes the nearest earlier group that is not null and not consumed. If
                        // there is none, the index stays on the consumed group.
                        for (int i = indice - 1; i >= 0; i--)
                        {
                            if (_grupos[i] != null && !_grupos[i].EtapaConsumidaComoParalelaAdicional)
                            {
                                indice = i;
                                break;
                            }
                        }
                    }
                }
                // _indiceAtual is set only after the redirect, so later code that reads it sees
                // the group that is actually on screen.
                _indiceAtual = indice;
                AssistenteGrupoVinculoNativo grupo = _grupos[_indiceAtual];
                string textoInterruptor = "";
                if (grupo.InterruptoresProvaveis != null && grupo.InterruptoresProvaveis.Count > 0)
                {
                    // Removes duplicates, keeps at most the first 10 names and joins them with
                    // "\n- ". The instruction text adds the first "- " itself, so ["A","B","A"]
                    // becomes "- A\n- B".
                    textoInterruptor = string.Join("\n- ", (from x in grupo.InterruptoresProvaveis.Distinct()
                                                            select x).Take(10).ToArray());
                }
                if (grupo.Multitecla)
                {
                    // Both counts skip null and consumed groups. For [M, S, M(consumed), M] with
                    // the current index at 3, the total is 2 and the step is 2, giving "etapa 2 de
                    // 2".
                    int totalMultitecla = _grupos.Count((AssistenteGrupoVinculoNativo x) => x != null && x.Multitecla && !x.EtapaConsumidaComoParalelaAdicional);
                    int etapaMultitecla = _grupos.Take(_indiceAtual + 1).Count((AssistenteGrupoVinculoNativo x) => x != null && x.Multitecla && !x.EtapaConsumidaComoParalelaAdicional);
                    if (_txtTitulo != null)
                    {
                        // Math.Max keeps the display at 1 or more. The step count can be 0 when no
                        // fallback was found and the current group is itself consumed.
                        _txtTitulo.Text = (grupo.ParaleloIntermediario ? "Interruptor multitecla paralelo — etapa " : "Interruptor multitecla — etapa ") + Math.Max(1, etapaMultitecla).ToString(System.Globalization.CultureInfo.InvariantCulture) + " de " + Math.Max(1, totalMultitecla).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    if (_txtResumo != null)
                    {
                        _txtResumo.Text = "Interruptor localizado em: " + FormatarAmbienteParaExibicao(grupo.Ambiente) + "\nCircuito atual do módulo: " + grupo.Circuito + "\nLuminárias escolhidas: " + ((grupo.LuminariaIds != null) ? grupo.LuminariaIds.Count : 0).ToString() + "\nVínculo nativo: " + (grupo.SelecaoInterruptorConfirmada ? ("confirmado — Switch ID " + grupo.IdComando) : "aguardando");
                    }
                    if (_txtInstrucao != null)
                    {
                        if (grupo.VinculoParaleloSomenteLogico)
                        {
                            // A parallel key that exists only logically gets a notice instead of
                            // steps, because the native Switch System stays on the first physical
                            // point.
                            _txtInstrucao.Text = "Esta tecla paralela adicional já foi incorporada ao comando " + grupo.IdComando + ". O Switch System nativo permanece no primeiro ponto físico.";
                        }
                        else
                        {
                            // The last step says "Concluir" on the final group and "Próximo"
                            // otherwise, matching the caption set on _btnProximo below.
                            _txtInstrucao.Text = "1. Clique em Selecionar luminárias e escolha TODAS as luminárias acionadas pela mesma tecla. Elas podem estar em OUTRO ambiente.\n2. Clique em Selecionar tecla NESTA janela do BELRAVEL e escolha a tecla física correspondente. O BELRAVEL gravará " + grupo.IdComando + " somente nessa tecla.\n3. As luminárias voltarão a ficar selecionadas no Revit.\n4. Se ainda não existir um sistema, clique em Switch para criar o Switch System.\n5. Na guia contextual Switch Systems/Circuito de comando, clique em Selecionar chave.\n6. Clique NA MESMA tecla escolhida no passo 2 e depois em Finalizar edição do sistema.\n7. Volte aqui e clique em " + ((_indiceAtual >= _grupos.Count - 1) ? "Concluir" : "Próximo") + ".";
                        }
                    }
                }
                else
                {
                    if (_txtTitulo != null)
                    {
                        // The title comes from a nested choice: manual simple selection first,
                        // then parallel/intermediate, then the default case where the links are
                        // prepared automatically.
                        _txtTitulo.Text = (grupo.SelecaoManualLuminariasSimples ? ("Interruptor simples — escolha as luminárias do comando \"" + grupo.IdComando + "\"") : (grupo.ParaleloIntermediario ? ("Vincule o ponto paralelo/intermediário do comando \"" + grupo.IdComando + "\"") : ("Vincule no Revit as luminárias do comando \"" + grupo.IdComando + "\"")));
                    }
                    if (_txtResumo != null)
                    {
                        _txtResumo.Text = "Grupo " + (_indiceAtual + 1) + " de " + _grupos.Count + "\nAmbiente: " + FormatarAmbienteParaExibicao(grupo.Ambiente) + "\nCircuito: " + grupo.Circuito + "\nLuminárias em destaque: " + ((grupo.LuminariaIds != null) ? grupo.LuminariaIds.Count : 0);
                    }
                    if (_txtInstrucao != null)
                    {
                        // The steps depend on the group type. Manual simple selection is used when
                        // several simple switches share a room. Parallel/intermediate lets the
                        // same luminaire be picked again. The default has the switch prepared
                        // automatically.
                        _txtInstrucao.Text = "Interruptor provável:\n- " + textoInterruptor + "\n\nVínculo NATIVO obrigatório no Revit:\n" + (grupo.SelecaoManualLuminariasSimples ? ("Existem dois ou mais interruptores simples neste ambiente e o BELRAVEL não pode decidir automaticamente quais luminárias pertencem a cada um.\n\n1. Clique em Selecionar luminárias e escolha SOMENTE as luminárias deste interruptor.\n2. O BELRAVEL preparará automaticamente este interruptor com o ID " + grupo.IdComando + ".\n3. Com as luminárias novamente selecionadas, clique em Interruptor (Switch) > Selecionar chave (Select Switch).\n4. Clique no interruptor provável mostrado acima.\n5. Finalize a edição do sistema.\n6. Volte aqui e clique em " + ((_indiceAtual >= _grupos.Count - 1) ? "Concluir" : "Próximo") + ".") : (grupo.ParaleloIntermediario ? ("1. Clique em Selecionar luminárias. A MESMA luminária pode ser escolhida novamente no outro ponto paralelo/intermediário.\n2. Clique em Selecionar tecla NESTA janela do BELRAVEL e escolha o interruptor físico deste ponto.\n3. As luminárias voltarão a ficar selecionadas.\n4. No Revit, clique em Interruptor (Switch) > Selecionar chave (Select Switch).\n5. Clique NO MESMO interruptor escolhido no passo 2.\n6. Conclua o sistema, se o Revit solicitar.\n7. Volte aqui e clique em " + ((_indiceAtual >= _grupos.Count - 1) ? "Concluir" : "Próximo") + ".") : ("1. O BELRAVEL prepara automaticamente o interruptor provável com o ID " + grupo.IdComando + ".\n2. As luminárias deste comando ficam selecionadas.\n3. Na faixa do Revit, clique em Interruptor (Switch).\n4. Clique em Selecionar chave (Select Switch).\n5. Clique no interruptor provável mostrado acima.\n6. Conclua o sistema, se o Revit solicitar.\n7. Volte aqui e clique em " + ((_indiceAtual >= _grupos.Count - 1) ? "Concluir" : "Próximo") + ".")));
                    }
                }
                if (_btnSelecionarLuminarias != null)
                {
                    // Manual luminaire selection applies to multi-key, parallel/intermediate and
                    // manual-simple groups. For other groups the button is collapsed.
                    bool usoManual = grupo.Multitecla || grupo.ParaleloIntermediario || grupo.SelecaoManualLuminariasSimples;
                    _btnSelecionarLuminarias.Visibility = (usoManual ? Visibility.Visible : Visibility.Collapsed);
                    // The button stays disabled when there are no candidate luminaires, because
                    // there would be nothing to choose from.
                    _btnSelecionarLuminarias.IsEnabled = usoManual && grupo.LuminariasCandidatasIds != null && grupo.LuminariasCandidatasIds.Count > 0;
                    if (_btnSelecionarLuminarias.Visibility == Visibility.Visible)
                    {
                        if (_btnSelecionarLuminarias.IsEnabled)
                        {
                            BelravelStyleButton(_btnSelecionarLuminarias, true);
                        }
                        else
                        {
                            BelravelStyleButtonDisabled(_btnSelecionarLuminarias);
                        }
                    }
                }
                if (_btnSelecionarTecla != null)
                {
                    bool usaTeclaCompartilhada = grupo.Multitecla || grupo.ParaleloIntermediario;
                    _btnSelecionarTecla.Visibility = (usaTeclaCompartilhada ? Visibility.Visible : Visibility.Collapsed);
                    // Picking the key requires a confirmed, non-empty luminaire selection and at
                    // least one candidate switch. This makes luminaires come before the key, in
                    // the same order as the instruction steps.
                    _btnSelecionarTecla.IsEnabled = usaTeclaCompartilhada && grupo.SelecaoLuminariasConfirmada && grupo.LuminariaIds != null && grupo.LuminariaIds.Count > 0 && grupo.InterruptoresCandidatosIds != null && grupo.InterruptoresCandidatosIds.Count > 0;
                    if (_btnSelecionarTecla.Visibility == Visibility.Visible)
                    {
                        if (_btnSelecionarTecla.IsEnabled)
                        {
                            BelravelStyleButton(_btnSelecionarTecla, true);
                        }
                        else
                        {
                            BelravelStyleButtonDisabled(_btnSelecionarTecla);
                        }
                    }
                }
                if (_btnMostrarInterruptor != null)
                {
                    _btnMostrarInterruptor.Content = (grupo.Multitecla ? "Mostrar tecla detectada" : "Mostrar interruptor");
                    // In multi-key groups the detected key stays hidden until the switch selection
                    // is confirmed. In all other groups it is always visible.
                    _btnMostrarInterruptor.Visibility = ((grupo.Multitecla && !grupo.SelecaoInterruptorConfirmada) ? Visibility.Collapsed : Visibility.Visible);
                    _btnMostrarInterruptor.IsEnabled = grupo.InterruptorIds != null && grupo.InterruptorIds.Count > 0;
                }
                if (_btnDestacarLuminarias != null)
                {
                    _btnDestacarLuminarias.IsEnabled = grupo.LuminariaIds != null && grupo.LuminariaIds.Count > 0;
                }
                if (_btnAnterior != null)
                {
                    // On the first group there is no previous group, so the button is disabled and
                    // given the disabled style.
                    _btnAnterior.IsEnabled = _indiceAtual > 0;
                    if (_btnAnterior.IsEnabled)
                    {
                        BelravelStyleButton(_btnAnterior, false);
                    }
                    else
                    {
                        BelravelStyleButtonDisabled(_btnAnterior);
                    }
                }
                if (_btnProximo != null)
                {
                    _btnProximo.Content = ((_indiceAtual >= _grupos.Count - 1) ? "Concluir" : "Próximo");
                    bool usoManualLuminarias = grupo.Multitecla || grupo.ParaleloIntermediario || grupo.SelecaoManualLuminariasSimples;
                    bool usaTecla = grupo.Multitecla || grupo.ParaleloIntermediario;
                    // Each condition is true automatically when its kind of manual step does not
                    // apply. A plain automatic group can therefore always advance, while a
                    // multi-key group needs both a confirmed luminaire selection and a confirmed
                    // switch selection.
                    bool selecaoLuminariasOk = !usoManualLuminarias || (grupo.SelecaoLuminariasConfirmada && grupo.LuminariaIds != null && grupo.LuminariaIds.Count > 0);
                    bool interruptorOk = !usaTecla || (grupo.SelecaoInterruptorConfirmada && grupo.InterruptorIds != null && grupo.InterruptorIds.Count > 0);
                    bool podeAvancar = selecaoLuminariasOk && interruptorOk;
                    _btnProximo.IsEnabled = podeAvancar;
                    if (podeAvancar)
                    {
                        BelravelStyleButton(_btnProximo, true);
                    }
                    else
                    {
                        BelravelStyleButtonDisabled(_btnProximo);
                    }
                }
                // The style is applied here, after enablement was set above, so it matches the
                // button's final enabled state.
                if (_btnDestacarLuminarias != null && !_btnDestacarLuminarias.IsEnabled)
                {
                    BelravelStyleButtonDisabled(_btnDestacarLuminarias);
                }
                else if (_btnDestacarLuminarias != null)
                {
                    BelravelStyleButton(_btnDestacarLuminarias, false);
                }
                if (_btnMostrarInterruptor != null && !_btnMostrarInterruptor.IsEnabled)
                {
                    BelravelStyleButtonDisabled(_btnMostrarInterruptor);
                }
                else if (_btnMostrarInterruptor != null)
                {
                    BelravelStyleButton(_btnMostrarInterruptor, false);
                }
            }
            catch
            {
            }
        }
    }

    private partial class RevisarCargasWindow : Window
    {
        /// <summary>
        /// Like every field below, this one is readonly, so it can only be assigned where it is
        /// declared or in the constructor.
        /// </summary>
        private readonly UIDocument _uidoc;

        private readonly Document _doc;

        private readonly DataGrid _grid;

        /// <summary>
        /// Holds the device items being reviewed. Because it is an ObservableCollection, adding or
        /// removing items raises change notifications that bound controls can follow.
        /// </summary>
        private readonly ObservableCollection<CircuitarDispositivoItem> _itens;

        /// <summary>
        /// A WPF collection view, which can filter and sort items without changing the underlying
        /// collection.
        /// </summary>
        private readonly ICollectionView _view;

        private readonly ComboBox _comboFiltroAmbiente;

        private readonly ComboBox _comboFiltroClasse;

        private readonly ComboBox _comboFiltroPotencia;

        private readonly ComboBox _comboClasseLote;

        private readonly ComboBox _comboTipoLote;

        private readonly TextBox _txtPotenciaLote;

        private readonly TextBlock _status;

        /// <summary>
        /// A collection of strings that notifies bound controls when entries are added or removed.
        /// </summary>
        private readonly ObservableCollection<string> _tiposTueDisponiveis;

        private readonly ObservableCollection<string> _usosDisponiveis;

        /// <summary>
        /// Can be read from outside but set only inside this window.
        /// </summary>
        public bool Confirmado { get; private set; }
    }
}
