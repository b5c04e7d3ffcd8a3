/*
 * Bulk editing for the quick circuiting grid. It applies the typed bulk values to the target rows,
 * which are either the selected rows or every row in `_grupos`. It then runs a chain of circuit
 * passes over all groups. Which passes run depends on two things: whether the circuit box was
 * filled, and whether a valid voltage or a phase text was typed. The same window can remove every
 * row of one environment on one level, or split a row's items into two groups built by
 * `CopiarGrupoBase`. All of these edit `_grupos` in place and finish by refreshing `_gridGrupos`.
 * The reserve window at the end holds its own collection and grid fields.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using Color = Autodesk.Revit.DB.Color;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Panel = System.Windows.Controls.Panel;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarAmbienteWindow : Window
        {
            private partial class CircuitarRapidaWindow : Window
            {
        private void AplicarValorEmMassa()
        {
            try
            {
                // Quando estiver marcado o filtro Selecionado, aplica apenas nas linhas selecionadas.
                List<CircuitarGrupoRapido> alvos = new List<CircuitarGrupoRapido>();
                // A null checkbox or an unchecked one means all groups are targets. Otherwise only
                // the grid's selected rows that are `CircuitarGrupoRapido` count.
                if (_chkSomenteSelecionado != null && _chkSomenteSelecionado.IsChecked == true)
                {
                    foreach (object item in _gridGrupos.SelectedItems)
                    {
                        if (item is CircuitarGrupoRapido g) alvos.Add(g);
                    }

                    // Fallback for when `SelectedItems` held nothing of the right type but a
                    // current `SelectedItem` exists.
                    if (alvos.Count == 0 && _gridGrupos.SelectedItem is CircuitarGrupoRapido atual)
                        alvos.Add(atual);
                }
                else
                {
                    alvos.AddRange(_grupos);
                }

                // Nothing is changed when there are no targets; only the message is shown.
                if (alvos.Count == 0)
                {
                    TaskDialog.Show("BELRAVEL Electric Tools - Circuitação Rápida", "Nenhum grupo selecionado.");
                    return;
                }

                // A missing text box reads as an empty string. An empty or blank field means
                // "leave that property unchanged" in the loop below.
                string usoMassa = (_txtMassaUso?.Text ?? string.Empty).Trim();
                string potenciaTexto = (_txtMassaPotencia?.Text ?? string.Empty).Trim();
                string tensaoTexto = (_txtMassaTensao?.Text ?? string.Empty).Trim();
                string faseTexto = (_txtMassaFases?.Text ?? string.Empty).Trim();
                string idComandoMassa = (_txtMassaIdComando?.Text ?? string.Empty).Trim();
                string circuitoMassa = (_txtMassaCircuito?.Text ?? string.Empty).Trim();
                string qdcMassa = (_txtMassaQdc?.Text ?? string.Empty).Trim();
                string descricaoMassa = (_txtMassaDescricao?.Text ?? string.Empty).Trim();

                // An unparsable power value is simply not applied (`potenciaValida` stays false),
                // while voltage and phases also go through the warning check below.
                bool potenciaValida = TryParseDoubleBr(potenciaTexto, out double potenciaMassa);
                bool tensaoValida = TryParseDoubleBr(tensaoTexto, out double tensaoMassa);
                // Returning here happens before any group is touched, so a rejected voltage or
                // phase leaves the grid exactly as it was.
                if (!ValidarValoresMassaRapidaComAviso(tensaoTexto, tensaoValida, tensaoMassa, faseTexto)) return;

                bool aplicouCircuitoMassa = false;
                // Snapshot of each target's circuit before the edits, used later to put circuits
                // back when the bulk edit should not move them.
                Dictionary<CircuitarGrupoRapido, string> circuitosOriginaisMassaRapida = new Dictionary<CircuitarGrupoRapido, string>();
                // Blank-only text counts as not filled. This matches `circuitoMassa`, which is the
                // trimmed form of the same text.
                bool circuitoMassaPreenchido = !string.IsNullOrWhiteSpace(_txtMassaCircuito == null ? string.Empty : (_txtMassaCircuito.Text ?? string.Empty));
                // True when a voltage that parses is typed, or any phase text is typed. For
                // example, voltage "220" with empty phases gives true, while voltage "abc" with
                // empty phases gives false.
                bool massaAfetaCalculoRapido = (!string.IsNullOrWhiteSpace(_txtMassaTensao == null ? string.Empty : (_txtMassaTensao.Text ?? string.Empty)) && tensaoValida) ||
                                               !string.IsNullOrWhiteSpace(_txtMassaFases == null ? string.Empty : (_txtMassaFases.Text ?? string.Empty));

                foreach (CircuitarGrupoRapido g in alvos)
                {
                    try
                    {
                        // `ContainsKey` keeps the first circuit seen for a group if it appears
                        // twice among the targets. The empty catch skips a group whose circuit
                        // cannot be read.
                        if (g != null && !circuitosOriginaisMassaRapida.ContainsKey(g))
                            circuitosOriginaisMassaRapida[g] = g.Circuito;
                    }
                    catch { }
                }

                foreach (CircuitarGrupoRapido grupo in alvos)
                {
                    if (grupo == null) continue;

                    // Each property is overwritten only when its bulk field is non-blank, so mixed
                    // edits touch just the filled columns.
                    if (!string.IsNullOrWhiteSpace(usoMassa)) grupo.Uso = usoMassa;
                    if (!string.IsNullOrWhiteSpace(potenciaTexto) && potenciaValida) grupo.PotenciaVa = potenciaMassa;
                    if (!string.IsNullOrWhiteSpace(tensaoTexto) && tensaoValida)
                    {
                        grupo.Tensao = tensaoMassa;
                        // The flag is set only when a circuit was typed and voltage or phases
                        // actually changed on a row.
                        if (circuitoMassaPreenchido) aplicouCircuitoMassa = true;
                    }
                    if (!string.IsNullOrWhiteSpace(faseTexto))
                    {
                        grupo.Fase = faseTexto;
                        if (circuitoMassaPreenchido) aplicouCircuitoMassa = true;
                    }
                    if (!string.IsNullOrWhiteSpace(idComandoMassa)) grupo.IdComando = idComandoMassa;
                    if (!string.IsNullOrWhiteSpace(circuitoMassa)) grupo.Circuito = circuitoMassa;
                    if (!string.IsNullOrWhiteSpace(qdcMassa)) grupo.Qdc = qdcMassa;
                    if (!string.IsNullOrWhiteSpace(descricaoMassa)) grupo.Descricao = descricaoMassa;
                }

                // In this case no circuit was typed and nothing affecting the calculation changed.
                // Circuits are reset to the snapshot, and only the target rows are restored.
                if (!circuitoMassaPreenchido && !massaAfetaCalculoRapido)
                {
                    // Regra solicitada: quando o usuário só mudar Uso/Potência/ID Comando/QDC/Descrição
                    // na circuitação rápida, preserva exatamente o circuito atual de cada linha.
                    foreach (KeyValuePair<CircuitarGrupoRapido, string> preservar in circuitosOriginaisMassaRapida)
                    {
                        try { if (preservar.Key != null) preservar.Key.Circuito = preservar.Value; } catch { }
                    }

                    aplicouCircuitoMassa = false;
                }
                if (!circuitoMassaPreenchido && !massaAfetaCalculoRapido) aplicouCircuitoMassa = false;

                if (aplicouCircuitoMassa && string.IsNullOrWhiteSpace(circuitoMassa))
                {
                    // A massa altera tensão/fases, então os circuitos atuais das linhas
                    // precisam refletir a nova quantidade de fases.
                    foreach (CircuitarGrupoRapido itemFase in _grupos)
                    {
                        try
                        {
                            if (itemFase == null) continue;
                            int fases = ObterNumeroFasesGrupoRapido(itemFase);
                            // The phase count is clamped to 1..3 before the circuit text is
                            // regenerated; for example, 0 becomes 1 and 4 becomes 3.
                            if (fases < 1) fases = 1;
                            if (fases > 3) fases = 3;
                            itemFase.Circuito = GerarCircuitoAjustadoParaFasesRapido(itemFase.Circuito, fases);
                        }
                        catch { }
                    }
                }
                // Passes below run on every group, not just the targets. `ToList` hands each pass
                // a separate list holding the same group objects, so they can change circuits but
                // not the grid's membership.
                NormalizarSequenciaCircuitosComoRevitRapido(_grupos.ToList());
                if (circuitoMassaPreenchido)
                {
                    // The direct resolution runs only when a circuit value was typed.
                    ResolverCircuitosRapidosFluxoDireto(_grupos.ToList(), _gruposExistentesQdc);
                }

                // Fixed order of passes. The TUG restore runs again after conflict correction, so
                // whatever that correction changed goes through it a second time before original
                // item circuits are preserved.
                ForcarCircuitosExclusivosTueRapido(_grupos.ToList(), _gruposExistentesQdc);
                RestaurarTugComumParaCircuitoQdcRapido(_grupos.ToList(), _gruposExistentesQdc);
                CorrigirConflitosCircuitacaoRapida(_grupos.ToList());
                RestaurarTugComumParaCircuitoQdcRapido(_grupos.ToList(), _gruposExistentesQdc);
                PreservarCircuitoOriginalDosItensRapido(_grupos.ToList());
                if (circuitoMassaPreenchido)
                {
                    // When a circuit was typed, the direct resolution is repeated once if the
                    // validity check on the resulting circuits returns false.
                    if (!CircuitosRapidosJaEstaoValidosParaAplicar(_grupos != null ? _grupos.ToList() : new List<CircuitarGrupoRapido>()))
                    {
                        if (circuitoMassaPreenchido)
                        {
                            ResolverCircuitosRapidosFluxoDireto(_grupos.ToList(), _gruposExistentesQdc);
                        }
                    }
                }
                // The final overlap correction for lighting and power runs on every path through
                // this method.
                CorrigirSobreposicaoFinalIluminacaoPotenciaRapido(_grupos != null ? _grupos.ToList() : new List<CircuitarGrupoRapido>());

                // Regra: se o circuito estiver VAZIO no botão Aplicar Circuito da barra do Ilumpot,
                // não apagamos o circuito atual da linha antes do cálculo. O circuito atual continua
                // servindo como origem/reserva e o algoritmo só desloca quando precisar resolver
                // sobreposição/conflito elétrico no Revit.
                if (!circuitoMassaPreenchido && massaAfetaCalculoRapido)
                {
                    try
                    {
                                                List<CircuitarGrupoRapido> alvosCalcRapido = _grupos != null ? _grupos.ToList() : new List<CircuitarGrupoRapido>();
                        AjustarCircuitosParaFasesRapido(alvosCalcRapido);
                        // A null reference list is replaced by an empty one so the passes always
                        // receive a list.
                        List<CircuitarGrupoRapido> refsRapido = _gruposExistentesQdc != null ? _gruposExistentesQdc : new List<CircuitarGrupoRapido>();
                        ResolverCircuitosRapidosFluxoDireto(alvosCalcRapido, refsRapido);
                        ForcarCircuitosExclusivosTueRapido(alvosCalcRapido, refsRapido);
                        RestaurarTugComumParaCircuitoQdcRapido(alvosCalcRapido, refsRapido);
                        CorrigirConflitosCircuitacaoRapida(alvosCalcRapido);
                        RestaurarTugComumParaCircuitoQdcRapido(alvosCalcRapido, refsRapido);
                        PreservarCircuitoOriginalDosItensRapido(alvosCalcRapido);
                        CorrigirSobreposicaoFinalIluminacaoPotenciaRapido(alvosCalcRapido);
                    }
                    catch { }
                }
                else if (!circuitoMassaPreenchido)
                {
                    // Only fields such as use, power, ID, QDC or description changed. Target rows
                    // get their snapshot circuits back, overwriting what the passes above did to
                    // them, while non-target rows keep the pass results.
                    foreach (KeyValuePair<CircuitarGrupoRapido, string> restaurar in circuitosOriginaisMassaRapida)
                    {
                        try { if (restaurar.Key != null) restaurar.Key.Circuito = restaurar.Value; } catch { }
                    }

                    CorrigirSobreposicaoFinalIluminacaoPotenciaRapido(_grupos != null ? _grupos.ToList() : new List<CircuitarGrupoRapido>());
                }

                // Depois do cálculo, preenche o que ficou vazio no QDC com o QDC informado.
                if (string.IsNullOrWhiteSpace(idComandoMassa))
                {
                    try
                    {
                        List<CircuitarGrupoRapido> alvosQdcRapido = _grupos != null ? _grupos.ToList() : new List<CircuitarGrupoRapido>();
                        // The raw QDC box text is passed here, not the trimmed `qdcMassa`.
                        CircuitarAmbienteWindow.PreencherQdcRapidoSeVazio(alvosQdcRapido, _txtMassaQdc == null ? string.Empty : (_txtMassaQdc.Text ?? string.Empty));

                        // O ID Comando pertence ao circuito: reorganiza os IDs conforme os circuitos calculados.
                        ReorganizarIdsComandoPorCircuitoRapido(alvosQdcRapido, _idsComandoOcupadosNoQdc, _idsComandoOcupadosPorQdcECircuito);
                    }
                    catch { }
                }

                // Redraws the rows so the property values changed above appear in the grid.
                _gridGrupos.Items.Refresh();
            }
            catch (Exception ex)
            {
                // Changes already made to groups before the exception are kept; only the rest of
                // the sequence is skipped.
                TaskDialog.Show("BELRAVEL Electric Tools - Circuitação Rápida", "Não foi possível aplicar em massa:\n\n" + ex.Message);
            }
        }

        // Exclui um ambiente inteiro da circuitação atual, mantendo os elementos no projeto.
        private void ExcluirAmbienteSelecionado()
        {
            try
            {
                var selecionado = _gridGrupos.SelectedItem as CircuitarGrupoRapido;
                // A row with a blank environment is refused, since the environment name is the key
                // for removal.
                if (selecionado == null || string.IsNullOrWhiteSpace(selecionado.Ambiente))
                {
                    TaskDialog.Show("BELRAVEL Electric Tools - Circuitação Rápida", "Selecione uma linha do ambiente que deseja excluir.");
                    return;
                }
                string ambiente = selecionado.Ambiente;
                // The level is captured as well, so rows with the same environment name on another
                // level stay.
                int nivelIdSelecionado = selecionado.NivelIdInt;

                bool confirmar = CmdCircuitarAmbiente.MostrarConfirmacaoTecnologica(
                    "BELRAVEL Electric Tools - Circuitação Rápida",
                    "Excluir Ambiente",
                    "Deseja remover o ambiente \"" + ambiente + "\" desta circuitação rápida?\\n\\nIsso remove apenas os grupos desta tela. Os elementos do projeto não serão apagados.",
                    "Excluir",
                    "Cancelar");

                if (!confirmar) return;

                // `ToList` takes a copy of the matches first, so `_grupos` can be modified while
                // looping. Only grid rows are removed, never project elements.
                foreach (var grupo in _grupos.Where(g => g != null && g.Ambiente == ambiente && g.NivelIdInt == nivelIdSelecionado).ToList())
                {
                    _grupos.Remove(grupo);
                }

                _gridGrupos.Items.Refresh();
            }
            catch (Exception ex)
            {
                TaskDialog.Show("BELRAVEL Electric Tools - Circuitação Rápida", "Não foi possível excluir o ambiente:\n\n" + ex.Message);
            }
        }

        // Divide a linha selecionada em dois grupos independentes.
        private void DividirGrupoSelecionado()
        {
            try
            {
                var grupoSelecionado = _gridGrupos.SelectedItem as CircuitarGrupoRapido;
                // Splitting needs at least two items so that each half can get one.
                if (grupoSelecionado == null || grupoSelecionado.Itens == null || grupoSelecionado.Itens.Count < 2)
                {
                    TaskDialog.Show("BELRAVEL Electric Tools - Circuitação Rápida", "Selecione um grupo com pelo menos 2 itens para dividir.");
                    return;
                }

                DividirGrupoRapidoWindow janela = new DividirGrupoRapidoWindow(grupoSelecionado.Itens.Count, grupoSelecionado.Grupo);
                BelravelApplyLayoutRecursive(janela);
                bool? confirmado = janela.ShowDialog();
                if (confirmado != true) return;

                // The first count is clamped to 1..n-1. With 5 items, an entry of 0 becomes 1 and
                // an entry of 7 becomes 4, so neither group is ever empty.
                int qtd1 = Math.Max(1, Math.Min(janela.QuantidadePrimeiroGrupo, grupoSelecionado.Itens.Count - 1));
                // `Take` and `Skip` keep the original item order: the first `qtd1` items go to the
                // first group and the rest to the second.
                List<CircuitarDispositivoItem> itens1 = grupoSelecionado.Itens.Take(qtd1).ToList();
                List<CircuitarDispositivoItem> itens2 = grupoSelecionado.Itens.Skip(qtd1).ToList();

                // A blank name falls back to the original group name plus " 1" or " 2".
                CircuitarGrupoRapido g1 = CopiarGrupoBase(grupoSelecionado, itens1, string.IsNullOrWhiteSpace(janela.NomePrimeiroGrupo) ? grupoSelecionado.Grupo + " 1" : janela.NomePrimeiroGrupo.Trim());
                CircuitarGrupoRapido g2 = CopiarGrupoBase(grupoSelecionado, itens2, string.IsNullOrWhiteSpace(janela.NomeSegundoGrupo) ? grupoSelecionado.Grupo + " 2" : janela.NomeSegundoGrupo.Trim());

                int indice = _grupos.IndexOf(grupoSelecionado);
                // If the group is not found, the pair is inserted before the last row.
                if (indice < 0) indice = _grupos.Count - 1;
                _grupos.Remove(grupoSelecionado);
                _grupos.Insert(indice, g2);
                // Both are inserted at the same index, g2 first and then g1, so g1 ends up ahead
                // of g2 where the original row was.
                _grupos.Insert(indice, g1);
                _gridGrupos.Items.Refresh();
            }
            catch (Exception ex)
            {
                TaskDialog.Show("BELRAVEL Electric Tools - Circuitação Rápida", "Não foi possível dividir o grupo:\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// New group with the origin's environment, level, type and all editable values, but with
        /// the given items and name. A null origin yields empty strings, zero numbers and level -1.
        /// The given item list is stored itself, not a copy, and `Qtd` is taken from its count.
        /// Both halves of a split start with the same circuit and command ID as the original.
        /// </summary>
        private static CircuitarGrupoRapido CopiarGrupoBase(CircuitarGrupoRapido origem, List<CircuitarDispositivoItem> itens, string nome)
        {
            CircuitarGrupoRapido novo = new CircuitarGrupoRapido
            {
                NivelIdInt = origem != null ? origem.NivelIdInt : -1,
                Ambiente = origem != null ? origem.Ambiente : string.Empty,
                Grupo = nome ?? string.Empty,
                Tipo = origem != null ? origem.Tipo : string.Empty,
                Itens = itens ?? new List<CircuitarDispositivoItem>()
            };
            novo.Qtd = novo.Itens.Count;
            novo.Uso = origem != null ? origem.Uso : string.Empty;
            novo.PotenciaVa = origem != null ? origem.PotenciaVa : 0d;
            novo.Tensao = origem != null ? origem.Tensao : 0d;
            novo.Fase = origem != null ? origem.Fase : string.Empty;
            novo.Circuito = origem != null ? origem.Circuito : string.Empty;
            novo.IdComando = origem != null ? origem.IdComando : string.Empty;
            novo.Qdc = origem != null ? origem.Qdc : string.Empty;
            novo.Descricao = origem != null ? origem.Descricao : string.Empty;
            return novo;
        }

        private partial class CircuitosReservaWindow : Window
        {
            /// <summary>
            /// Collection shown by the reserve window; the `Reservas` property returns this same
            /// instance rather than a copy.
            /// </summary>
            private readonly ObservableCollection<BelravelReservaCircuito> _reservas;
            private readonly HashSet<int> _ocupados;
            private readonly DataGrid _grid;
            private readonly ComboBox _comboPolos;
            private readonly TextBox _txtCircuito;
            private readonly TextBox _txtDisjuntor;
            private readonly TextBox _txtDescricao;

            /// <summary>
            /// Set only inside the window, so callers can read the outcome but cannot change it.
            /// </summary>
            public bool Confirmado { get; private set; }
            public ObservableCollection<BelravelReservaCircuito> Reservas => _reservas;
        }
            }
        }
    }
}
