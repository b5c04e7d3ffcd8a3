/*
 * Adds the window's quick grouped circuiting flow, which builds quick groups from the grid items
 * and reads the circuits already on the selected panel into summary groups. It then runs a fixed
 * sequence of passes on the groups: fill the panel, separate wet areas, balance phases, solve
 * against existing circuits, correct conflicts, renumber command IDs and rebuild descriptions. The
 * result goes to a modal dialog. If the user confirms, a similar sequence runs again on the
 * returned groups before they are copied into the grid items. Nothing is written to the Revit
 * model here; the user still has to press Apply. Two static helpers classify room text into
 * wet-area classes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WinMediaColor = System.Windows.Media.Color;
using WinMediaSolidColorBrush = System.Windows.Media.SolidColorBrush;
using RevitSystemElement = Autodesk.Revit.DB.Element;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarAmbienteWindow : Window
        {
            /// <summary>
            /// Runs the whole quick flow inside one try, so any exception from a pass or from the
            /// dialog is shown with its message instead of propagating out of the window. The pass
            /// order matters: most passes read circuit numbers or classes set by the earlier ones.
            /// </summary>
            private void AbrirCircuitacaoRapidaPorGrupos()
            {
                try
                {
                    // Called first, before any of the cached reads used further down, such as the
                    // existing-circuit lookup.
                    BelravelRapidoLimparCachesAbertura();

                    // Se houver valores pendentes, aplica antes de abrir a circuitação rápida.
                    ConfirmarEdicoesPendentesNaGrade();
                    // The R-numbered labels order the diagnostic entries so each stage can be
                    // compared with the next; a null Itens is logged as an empty list rather than
                    // skipped.
                    CmdCircuitarAmbiente.BelravelDiagCircuitarLogItens(_doc, (Itens != null ? Itens.ToList() : new System.Collections.Generic.List<CircuitarDispositivoItem>()), "R00_GRID_ANTES_CIRCUITACAO_RAPIDA", "GRID");
                    CmdCircuitarAmbiente.BelravelDiagCircuitarLogSistemasQdc(_doc, _qdcSelecionado, "R00_REVIT_ANTES_CIRCUITACAO_RAPIDA");

                    // Quick-entry values are applied only when some are pending. The grid is then
                    // confirmed a second time so those values are committed to the items before
                    // groups are built from them.
                    if (ExistemValoresRapidosPendentesParaAplicar())
                    {
                        AplicarValoresRapidos();
                        ConfirmarEdicoesPendentesNaGrade();
                    }
                    CmdCircuitarAmbiente.BelravelDiagCircuitarLogItens(_doc, (Itens != null ? Itens.ToList() : new System.Collections.Generic.List<CircuitarDispositivoItem>()), "R01_GRID_DEPOIS_CAMPOS_PENDENTES", "GRID");


                    // Na circuitação rápida, ignora filtro local de ambiente/QDC.
                    _idsFiltroEspecialAtivo = null;
                    // The special filter id set was cleared just above, so refreshing the filters
                    // here lets the grouping below see items outside the local room or panel
                    // filter.
                    AtualizarFiltros();

                    // Groups are built only after the filters are refreshed, so they reflect the
                    // unfiltered item set.
                    List<CircuitarGrupoRapido> grupos = CriarGruposCircuitacaoRapida();
                    BelravelDiagCircuitarLogGrupos(grupos, "R02_GRUPOS_CRIADOS", "GRUPOS_ABERTURA");

                    // Preenche o QDC nos grupos e itens antes da circuitação rápida.
                    PreencherQdcRapidoSeVazio(grupos, _txtQdc?.Text ?? string.Empty);
                    BelravelDiagCircuitarLogGrupos(grupos, "R03_DEPOIS_PREENCHER_QDC", "GRUPOS_ABERTURA");

                    // Separa banheiro/cozinha/área de serviço/área externa em circuitos próprios.
                    AjustarCircuitosAreasMolhadasParaLivresNoQdc(grupos);
                    BelravelDiagCircuitarLogGrupos(grupos, "R04_DEPOIS_AREAS_MOLHADAS_1", "GRUPOS_ABERTURA");

                    // Phase balancing runs on groups whose panel and wet-area separation are
                    // already set.
                    AjustarCircuitosParaFasesRapido(grupos);
                    BelravelDiagCircuitarLogGrupos(grupos, "R05_DEPOIS_AJUSTAR_FASES_1", "GRUPOS_ABERTURA");

                    // The first solve reads the existing circuits for these groups inline, so
                    // numbers already used on the panel are respected from the start.
                    ResolverCircuitosRapidosFluxoDireto(
                        grupos,
                        ObterGruposCircuitosExistentesDoQdcRapido(grupos));
                    BelravelDiagCircuitarLogGrupos(grupos, "R06_DEPOIS_RESOLVER_FLUXO_1", "GRUPOS_ABERTURA");

                    // Reaplica a separação por ambiente molhado depois do solver.
                    AjustarCircuitosAreasMolhadasParaLivresNoQdc(grupos);
                    BelravelDiagCircuitarLogGrupos(grupos, "R07_DEPOIS_AREAS_MOLHADAS_2", "GRUPOS_ABERTURA");

                    // Conflict correction runs after the wet-area separation is reapplied, so it
                    // sees the final split.
                    CorrigirConflitosCircuitacaoRapida(grupos);
                    BelravelDiagCircuitarLogGrupos(grupos, "R08_DEPOIS_CORRIGIR_CONFLITOS_1", "GRUPOS_ABERTURA");

                    // The empty check comes after the passes, so each pass receives the list
                    // exactly as CriarGruposCircuitacaoRapida returned it. With no groups, a
                    // message is shown and the dialog never opens.
                    if (grupos == null || grupos.Count == 0)
                    {
                        MostrarMensagemTecnologica("BELRAVEL Electric Tools - Circuitar Ambiente", "Circuitação Rápida", "Nenhum grupo de dispositivos foi encontrado para a circuitação rápida.");
                        return;
                    }

                    // Existing circuits are read again for the adjusted groups. This list feeds
                    // the second solve and is also handed to the dialog.
                    List<CircuitarGrupoRapido> gruposExistentes = ObterGruposCircuitosExistentesDoQdcRapido(grupos);
                    BelravelDiagCircuitarLogGrupos(gruposExistentes, "R09_CIRCUITOS_EXISTENTES_QDC", "EXISTENTES_REVIT_RESUMIDOS");

                    // Restaura o circuito original dos itens antes da aplicação.
                    PreservarCircuitoOriginalDosItensRapido(grupos);
                    BelravelDiagCircuitarLogGrupos(grupos, "R10_DEPOIS_PRESERVAR_CIRCUITO_ORIGINAL", "GRUPOS_ABERTURA");

                    // A second solve runs after original circuits are restored on the items,
                    // against the existing list just read.
                    ResolverCircuitosRapidosFluxoDireto(grupos, gruposExistentes);
                    BelravelDiagCircuitarLogGrupos(grupos, "R11_DEPOIS_RESOLVER_FLUXO_2", "GRUPOS_ABERTURA");

                    // The lighting/power overlap is corrected after the last solve; suggestions
                    // are then checked against the planned reserves.
                    CorrigirSobreposicaoFinalIluminacaoPotenciaRapido(grupos);
                    BelravelDiagCircuitarLogGrupos(grupos, "R12_DEPOIS_CORRIGIR_SOBREPOSICAO_ILUM_POT", "GRUPOS_ABERTURA");
                    AjustarSugestoesContraReservasBelravel(grupos);

                    // Reorganiza o campo ID do Comando ainda dentro da Circuitação Rápida.
                    var idsComandoExistentes = ObterIdsComandoOcupadosNoQdcAtual(grupos);
                    var idsComandoExistentesPorCircuito = ObterIdsComandoOcupadosPorQdcECircuitoAtualV58(grupos);
                    // Command IDs are renumbered using two occupancy sets: one for the whole
                    // current panel and one per panel and circuit. The same two sets are passed to
                    // the dialog so it works from the same occupancy.
                    ReorganizarIdsComandoPorCircuitoRapido(grupos, idsComandoExistentes, idsComandoExistentesPorCircuito);
                    BelravelDiagCircuitarLogGrupos(grupos, "R13_DEPOIS_REORGANIZAR_ID_COMANDO", "GRUPOS_ABERTURA");
                    // Descriptions are rebuilt last, once circuit numbers and command IDs are
                    // settled.
                    RecalcularDescricoesRapidasPorCircuito(grupos);
                    BelravelDiagCircuitarLogGrupos(grupos, "R14_DEPOIS_RECALCULAR_DESCRICOES", "GRUPOS_ABERTURA");

                    HashSet<int> idsOcupados = ObterNumerosOcupadosParaJanelaReservas(grupos);
                    // The planned reserves go in through the clone helper, and _reservasPlanejadas
                    // is only reassigned on confirmation, so cancelling the dialog leaves them as
                    // they were.
                    CircuitarRapidaWindow janela = new CircuitarRapidaWindow(grupos, gruposExistentes, idsComandoExistentes, idsComandoExistentesPorCircuito, ClonarReservasPainel(_reservasPlanejadas), idsOcupados);
                    CmdCircuitarAmbiente.BelravelApplyLayoutRecursive(janela);
                    BelravelDiagCircuitarLogGrupos(grupos, "R15_ANTES_EXIBIR_JANELA_RAPIDA", "GRUPOS_ABERTURA");
                    // Modal: the flow blocks here until the dialog closes.
                    bool? resultado = janela.ShowDialog();
                    CmdCircuitarAmbiente.BelravelDiagCircuitarLogEvento("R16_RETORNO_JANELA_RAPIDA", "SHOW_DIALOG_RETORNOU", "ok=" + (resultado.HasValue ? resultado.Value.ToString() : "null") + " | AplicarGrupos=" + janela.AplicarGrupos.ToString());
                    BelravelDiagCircuitarLogGrupos(janela.Grupos != null ? janela.Grupos.ToList() : new System.Collections.Generic.List<CircuitarGrupoRapido>(), "R16_GRUPOS_RETORNADOS_DA_JANELA", "GRUPOS_RETORNO_RAW");

                    // Both a true dialog result and the AplicarGrupos flag are required. Any other
                    // outcome leaves the grid and the reserves untouched.
                    if (resultado == true && janela.AplicarGrupos)
                    {
                        // Reserves are taken from the dialog before any validation below, so they
                        // are replaced even if the pole check later stops the transfer.
                        _reservasPlanejadas = ClonarReservasPainel(janela.Reservas);
                        // Snapshot of the returned groups; every pass below works on this list.
                        List<CircuitarGrupoRapido> gruposJanela = janela.Grupos.ToList();
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R17_APLICAR_GRUPOS_ENTRADA_RAW", "GRUPOS_APLICAR");

                        // Antes de transferir para o grid, separa as áreas molhadas.
                        AjustarCircuitosAreasMolhadasParaLivresNoQdc(gruposJanela);
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R18_APLICAR_DEPOIS_AREAS_MOLHADAS_1", "GRUPOS_APLICAR");
                        // Phases are balanced on the groups as the user left them, after the first
                        // wet-area split.
                        AjustarCircuitosParaFasesRapido(gruposJanela);
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R19_APLICAR_DEPOIS_AJUSTAR_FASES", "GRUPOS_APLICAR");
                        // Existing circuits are re-read for the returned groups, and this one list
                        // is reused by every later step in this branch.
                        var existentesFluxoAplicar = ObterGruposCircuitosExistentesDoQdcRapido(gruposJanela);
                        BelravelDiagCircuitarLogGrupos(existentesFluxoAplicar, "R20_APLICAR_EXISTENTES_QDC", "EXISTENTES_REVIT_RESUMIDOS");
                        ResolverCircuitosRapidosFluxoDireto(gruposJanela, existentesFluxoAplicar);
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R21_APLICAR_DEPOIS_RESOLVER_FLUXO", "GRUPOS_APLICAR");
                        AjustarCircuitosAreasMolhadasParaLivresNoQdc(gruposJanela);
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R22_APLICAR_DEPOIS_AREAS_MOLHADAS_2", "GRUPOS_APLICAR");
                        // Exclusive TUE circuits are forced after the wet-area split is reapplied,
                        // so that split is already in place when the exclusive circuits are
                        // assigned.
                        ForcarCircuitosExclusivosTueRapido(gruposJanela, existentesFluxoAplicar);
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R23_APLICAR_DEPOIS_FORCAR_TUE", "GRUPOS_APLICAR");
                        // Common TUGs are restored both before and after conflict correction; the
                        // second call keeps the correction from leaving them off their panel
                        // circuit.
                        RestaurarTugComumParaCircuitoQdcRapido(gruposJanela, existentesFluxoAplicar);
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R24_APLICAR_DEPOIS_RESTAURAR_TUG_1", "GRUPOS_APLICAR");
                        CorrigirConflitosCircuitacaoRapida(gruposJanela);
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R25_APLICAR_DEPOIS_CORRIGIR_CONFLITOS", "GRUPOS_APLICAR");
                        // Restaura os TUGs comuns do QDC depois da correção de conflitos.
                        RestaurarTugComumParaCircuitoQdcRapido(gruposJanela, existentesFluxoAplicar);
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R26_APLICAR_DEPOIS_RESTAURAR_TUG_2", "GRUPOS_APLICAR");
                        // Restaura o circuito original antes de gravar na tela.
                        PreservarCircuitoOriginalDosItensRapido(gruposJanela);
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R27_APLICAR_DEPOIS_PRESERVAR_ORIGINAL", "GRUPOS_APLICAR");
                        // Se os circuitos já estão válidos, não reorganiza de novo.
                        bool jaCircuitosValidos = CircuitosRapidosJaEstaoValidosParaAplicar(gruposJanela);
                        CmdCircuitarAmbiente.BelravelDiagCircuitarLogEvento("R28_APLICAR_TESTE_CIRCUITOS_VALIDOS", "RESOLVER_CONDICIONAL", "ExecutarResolver=" + (!jaCircuitosValidos).ToString());
                        // The solver is skipped when the returned circuits already pass the
                        // validity check, so a valid layout from the dialog is not renumbered.
                        if (!jaCircuitosValidos)
                        {
                            ResolverCircuitosRapidosFluxoDireto(gruposJanela, existentesFluxoAplicar);
                        }
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R29_APLICAR_DEPOIS_RESOLVER_CONDICIONAL", "GRUPOS_APLICAR");

                        // Same closing order as before the dialog: overlap correction, then the
                        // reserve check.
                        CorrigirSobreposicaoFinalIluminacaoPotenciaRapido(gruposJanela);
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R30_APLICAR_DEPOIS_SOBREPOSICAO_ILUM_POT", "GRUPOS_APLICAR");
                        AjustarSugestoesContraReservasBelravel(gruposJanela);
                        // Preenche o QDC selecionado também no resultado
                        // retornado pela Circuitação Rápida, antes de transferir para o grid.
                        PreencherQdcRapidoSeVazio(gruposJanela, _txtQdc?.Text ?? string.Empty);
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R31_APLICAR_DEPOIS_PREENCHER_QDC", "GRUPOS_APLICAR");
                        // Occupancy is recomputed from the returned groups instead of reusing the
                        // sets read before the dialog, since the user may have changed circuits
                        // there.
                        ReorganizarIdsComandoPorCircuitoRapido(gruposJanela, ObterIdsComandoOcupadosNoQdcAtual(gruposJanela), ObterIdsComandoOcupadosPorQdcECircuitoAtualV58(gruposJanela));
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R32_APLICAR_DEPOIS_REORGANIZAR_ID", "GRUPOS_APLICAR");
                        // Descriptions are rebuilt after the final IDs, mirroring the order used
                        // before the dialog.
                        RecalcularDescricoesRapidasPorCircuito(gruposJanela);
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R33_APLICAR_DEPOIS_RECALCULAR_DESCRICOES", "GRUPOS_APLICAR");
                        string erroPolosComandoAplicar;
                        // Stops before the grid transfer when a command's poles don't match its
                        // circuit; the grid items stay as they were, and the error text comes from
                        // the validator.
                        if (!ValidarCompatibilidadePolosComandosNosGruposRapidos(gruposJanela, out erroPolosComandoAplicar))
                        {
                            MostrarMensagemTecnologica("BELRAVEL Electric Tools - Circuitar Ambiente", "Interruptor Incompatível Com O Circuito", erroPolosComandoAplicar);
                            return;
                        }
                        BelravelDiagCircuitarLogGrupos(gruposJanela, "R34_ANTES_TRANSFERIR_GRUPOS_PARA_GRID", "GRUPOS_APLICAR");
                        CmdCircuitarAmbiente.BelravelDiagCircuitarLogItens(_doc, (Itens != null ? Itens.ToList() : new System.Collections.Generic.List<CircuitarDispositivoItem>()), "R34_GRID_ANTES_TRANSFERENCIA", "GRID");

                        // Only at this step do the group results reach the grid items.
                        AplicarGruposRapidosNosItens(gruposJanela);
                        CmdCircuitarAmbiente.BelravelDiagCircuitarLogItens(_doc, (Itens != null ? Itens.ToList() : new System.Collections.Generic.List<CircuitarDispositivoItem>()), "R35_GRID_DEPOIS_TRANSFERENCIA", "GRID");

                        // Refresh is needed for the grid to redraw item values changed in place.
                        if (_grid != null)
                            _grid.Items.Refresh();

                        // Only the table is updated; writing to the model is left to the window's
                        // Apply.
                        MostrarAvisoNaJanela("Circuitação Rápida aplicada na tabela. Confira os dados e clique em Aplicar para gravar no Revit.");
                    }
                }
                catch (Exception ex)
                {
                    // Reports any failure in the flow, including failures from the dialog itself,
                    // with the exception message appended.
                    MostrarMensagemTecnologica("BELRAVEL Electric Tools - Circuitar Ambiente", "Circuitação Rápida", "Não foi possível abrir a Circuitação Rápida.\n\n" + ex.Message);
                }
            }

            /// <summary>
            /// Sets the panel name only where it is blank, on each group and on each item of each
            /// group; values already present are kept. The name is trimmed, and a blank name
            /// changes nothing. For example, with " QD1 ", a group whose Qdc is empty gets "QD1",
            /// while a group with Qdc "QD2" keeps it. Nested catches let one failing group or item
            /// leave the rest to be filled.
            /// </summary>
            private static void PreencherQdcRapidoSeVazio(List<CircuitarGrupoRapido> grupos, string qdcNomeAtual)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0)
                        return;

                    string qdcAtual = (qdcNomeAtual ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(qdcAtual))
                        return;

                    foreach (var grupo in grupos)
                    {
                        try
                        {
                            if (grupo == null)
                                continue;

                            if (string.IsNullOrWhiteSpace(grupo.Qdc))
                                grupo.Qdc = qdcAtual;

                            if (grupo.Itens == null)
                                continue;

                            foreach (var item in grupo.Itens)
                            {
                                try
                                {
                                    if (item != null && string.IsNullOrWhiteSpace(item.Qdc))
                                        item.Qdc = qdcAtual;
                                }
                                catch
                                {
                                    // não bloqueia a abertura da circuitação rápida
                                }
                            }
                        }
                        catch
                        {
                            // não bloqueia a abertura da circuitação rápida
                        }
                    }
                }
                catch
                {
                    // não bloqueia a abertura da circuitação rápida
                }
            }

            /// <summary>
            /// Builds one summary group per power circuit of the selected panel, leaving out
            /// circuits made up only of the current selection. The result is stored under a
            /// selection signature, so a later call with the same signature returns the cached data
            /// through the clone helper instead of reading the model again.
            /// </summary>
            private List<CircuitarGrupoRapido> ObterGruposCircuitosExistentesDoQdcRapido(List<CircuitarGrupoRapido> gruposAtuais)
            {
                var resultado = new List<CircuitarGrupoRapido>();

                // The signature is computed outside the try and is stored as the cache key at the
                // end.
                string assinaturaSelecao = BelravelRapidoChaveSelecao(gruposAtuais);
                try
                {
                    // A hit is only accepted when a cached list exists and the keys match
                    // ordinally; a null key and a null signature both compare as empty.
                    if (_belravelRapidoGruposExistentesBaseCache != null &&
                        string.Equals(_belravelRapidoGruposExistentesChaveCache ?? string.Empty,
                                      assinaturaSelecao ?? string.Empty,
                                      StringComparison.Ordinal))
                    {
                        return BelravelRapidoClonarGruposExistentes(_belravelRapidoGruposExistentesBaseCache);
                    }

                    // This return happens inside the try, so the method exits here and the cache
                    // fields at the end are not updated.
                    if (_doc == null || _qdcSelecionado == null)
                        return resultado;

                    // Collects both each item's element id and its main element id, so a system
                    // counts as selected whether it lists the device or its host. Only positive
                    // ids are added.
                    HashSet<int> idsSelecionados = new HashSet<int>();
                    try
                    {
                        if (gruposAtuais != null)
                        {
                            foreach (var grupo in gruposAtuais)
                            {
                                if (grupo?.Itens == null)
                                    continue;

                                foreach (var item in grupo.Itens)
                                {
                                    try
                                    {
                                        if (item == null) continue;
                                        if (item.ElementIdInt > 0) idsSelecionados.Add(item.ElementIdInt);
                                        if (item.ElementoPrincipalIdInt > 0) idsSelecionados.Add(item.ElementoPrincipalIdInt);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch { }

                    // Usa o texto atual do QDC como prioridade; sem ele, usa o nome do QDC selecionado.
                    string qdcNome = string.Empty;
                    // The panel text box wins; if it is blank, the selected panel's element name
                    // is used to match systems.
                    try { qdcNome = _txtQdc?.Text ?? string.Empty; } catch { qdcNome = string.Empty; }
                    if (string.IsNullOrWhiteSpace(qdcNome) && _qdcSelecionado != null)
                        qdcNome = ObterNomeElemento(_qdcSelecionado);

                    // Systems are filtered twice: first to power circuits, then to those belonging
                    // to the selected panel by instance or by name.
                    foreach (ElectricalSystem sistema in ObterSistemasPotenciaQdcRapidoCache())
                    {
                        try
                        {
                            if (!SistemaEhCircuitoDePotencia(sistema)) continue;
                            if (!SistemaPertenceAoPainel(sistema, _qdcSelecionado as FamilyInstance, qdcNome)) continue;

                            HashSet<int> idsSistema = ObterIdsElementosDoSistema(sistema);
                            // The system's own load is read first through the listed Portuguese
                            // and English parameter names; it decides below whether element loads
                            // are summed.
                            double vaSistemaInicial = LerParametroNumeroOuTexto(sistema, new string[]
                            {
                                "Potência Total (VA)","Potencia Total (VA)","Potência Aparente","Potencia Aparente","Apparent Load","Apparent Power","True Load","Carga Aparente","VA"
                            });
                            // A system is skipped when it has no elements and a load of at most
                            // 0.01; one with a load but no elements is still kept.
                            if ((idsSistema == null || idsSistema.Count == 0) && vaSistemaInicial <= 0.01)
                                continue;

                            // Classifies each element id as selected or not. For example, ids {10,
                            // 11} with selection {10} set both flags, so the circuit is kept; with
                            // selection {10, 11}, only the first flag is set, so it is skipped. A
                            // system with no ids sets neither flag and is kept.
                            bool temAlgumIdDaSelecao = false;
                            bool temAlgumIdFora = false;
                            if (idsSistema != null && idsSistema.Count > 0)
                            {
                                foreach (int idElemento in idsSistema)
                                {
                                    if (idsSelecionados.Contains(idElemento))
                                        temAlgumIdDaSelecao = true;
                                    else
                                        temAlgumIdFora = true;
                                }
                            }

                            // Ignora circuitos formados apenas por itens da seleção atual.
                            if (temAlgumIdDaSelecao && !temAlgumIdFora)
                                continue;

                            string circuito = LerParametroTexto(sistema, new string[]
                            {
                                "Número do Circuito","Numero do Circuito","Nº Circuito","N° Circuito","Circuit Number","Circuito","Circuit","Circuit Name","Number"
                            });

                            // Systems without readable circuit text, or whose text yields no
                            // numbers, produce no group.
                            if (string.IsNullOrWhiteSpace(circuito))
                                continue;

                            List<int> circuitos = ExtrairNumerosCircuito(circuito);
                            if (circuitos == null || circuitos.Count == 0) continue;

                            string tipoCarga = Normalizar(LerParametroTexto(sistema, new string[]
                            {
                                "Tipo de Carga","Tipo Carga","Tipo da Carga","Uso","Use","Load Classification","Load Type","Classificação de Carga","Classificacao de Carga"
                            }));
                            double va = LerParametroNumeroOuTexto(sistema, new string[]
                            {
                                "Potência Total (VA)","Potencia Total (VA)","Potência Aparente","Potencia Aparente","Apparent Load","Apparent Power","True Load","Carga Aparente","VA"
                            });
                            double tensao = LerParametroNumeroOuTexto(sistema, new string[]{"Tensão","Tensao","Voltage","Volts","V"});
                            // A missing or non-positive voltage defaults to 220.
                            if (tensao <= 0) tensao = 220;

                            // Collects the distinct level ids of the system's elements; only
                            // positive ids count.
                            HashSet<int> idsNiveis = new HashSet<int>();
                            if (idsSistema != null && idsSistema.Count > 0)
                            {
                                foreach (int id in idsSistema)
                                {
                                    try
                                    {
                                        RevitSystemElement el = _doc.GetElement(CriarElementIdCompat(id));
                                        if (el == null) continue;

                                        int nivelElemento = ObterNivelIdConfiavelElementoCircuitar(el);
                                        if (nivelElemento > 0) idsNiveis.Add(nivelElemento);

                                        string textoAmbienteElemento = ObterTextoAmbienteElementoParaCircuitoExistenteRapido(el);
                                        // Each element's room text, name, family/type and category
                                        // are appended to tipoCarga, so the keyword tests below
                                        // also match element data and not only the load
                                        // classification.
                                        tipoCarga += " " + Normalizar(textoAmbienteElemento + " " + ObterNomeElemento(el) + " " + ObterFamiliaTipo(el) + " " + ObterCategoriaLegivel(el));

                                        // Sem potência no sistema, soma a potência lida nos elementos.
                                        if (vaSistemaInicial <= 0)
                                        {
                                            // Element loads are summed only when the system's own
                                            // load is zero or less. The skip test above uses 0.01
                                            // instead, so a load between 0 and 0.01 is neither
                                            // summed nor used to skip.
                                            va += LerParametroNumeroOuTexto(el, new string[]
                                            {
                                                "BELRAVEL_Potencia_VA","V8_Potencia_VA","Potência VA","Potencia VA","Potência aparente","Potencia aparente","Carga aparente","Power VA","Apparent Load","Apparent Power","VA"
                                            });
                                        }
                                    }
                                    catch { }
                                }
                            }

                            // One level gives that level id, several give -2, and none gives -1.
                            int nivelGrupoExistente = idsNiveis.Count == 1 ? idsNiveis.First() : (idsNiveis.Count > 1 ? -2 : -1);

                            // "comando" counts as lighting. Accented and unaccented spellings are
                            // both tested.
                            bool iluminacao = tipoCarga.Contains("ilumin") || tipoCarga.Contains("lighting") || tipoCarga.Contains("luminaria") || tipoCarga.Contains("luminária") || tipoCarga.Contains("comando");
                            bool tomada = tipoCarga.Contains("tomada") || tipoCarga.Contains("tug") || tipoCarga.Contains("outlet") || tipoCarga.Contains("socket") || tipoCarga.Contains("receptacle");
                            bool forca = tipoCarga.Contains("tue") || tipoCarga.Contains("uso especifico") || tipoCarga.Contains("uso específico") || tipoCarga.Contains("forca") || tipoCarga.Contains("força") || tipoCarga.Contains("motor") || tipoCarga.Contains("chuveiro") || tipoCarga.Contains("forno") || tipoCarga.Contains("cooktop") || tipoCarga.Contains("bomba");

                            string tipo = "OUTROS";
                            // Precedence: lighting combined with outlet or force becomes Misto;
                            // otherwise force beats outlet. For example, text containing "tug" and
                            // "chuveiro" but no lighting word becomes Força. No keyword at all
                            // gives OUTROS.
                            if (iluminacao && (tomada || forca)) tipo = "Misto";
                            else if (forca) tipo = "Força";
                            else if (tomada) tipo = "Tomada";
                            else if (iluminacao) tipo = "Iluminação";

                            // Circuitos já existentes no painel recebem uma classe de ambiente explícita.
                            string classeAmbienteExistente = (tipo == "Iluminação") ? "COMUM" : BelravelTextoClasseAmbienteRapido(tipoCarga);
                            // An outlet circuit whose text names none of the listed rooms is
                            // marked DESCONHECIDO, overriding the class computed just above;
                            // lighting circuits are always COMUM.
                            if (tipo == "Tomada")
                            {
                                string normExistente = Normalizar(tipoCarga);
                                bool tomadaAmbienteConhecido =
                                    normExistente.Contains("loja") || normExistente.Contains("sala") ||
                                    normExistente.Contains("quarto") || normExistente.Contains("escritorio") ||
                                    normExistente.Contains("escritório") || normExistente.Contains("banheiro") ||
                                    normExistente.Contains("cozinha") || normExistente.Contains("lavanderia") ||
                                    normExistente.Contains("servico") || normExistente.Contains("serviço") ||
                                    normExistente.Contains("extern") || normExistente.Contains("garagem") ||
                                    normExistente.Contains("varanda") || normExistente.Contains("jardim");
                                if (!tomadaAmbienteConhecido)
                                    classeAmbienteExistente = "DESCONHECIDO";
                            }

                            // Qtd is fixed at 1 and Fase holds how many numbers were extracted
                            // from the circuit text. Uso is empty for Misto and OUTROS. The Qdc
                            // field carries "CLASSE=" plus the room class instead of a panel name.
                            CircuitarGrupoRapido grupo = new CircuitarGrupoRapido
                            {
                                NivelIdInt = nivelGrupoExistente,
                                Ambiente = "QDC Existente",
                                Grupo = "Circuito Existente",
                                Tipo = tipo,
                                Qtd = 1,
                                Uso = tipo == "Iluminação" ? "Iluminação (Residencial)" : (tipo == "Tomada" ? "TUGs (Residencial)" : (tipo == "Força" ? "TUEs (Residencial)" : string.Empty)),
                                PotenciaVa = va,
                                Tensao = tensao,
                                Fase = circuitos.Count.ToString(CultureInfo.InvariantCulture),
                                Circuito = circuito,
                                Qdc = "CLASSE=" + classeAmbienteExistente,
                                Descricao = "Circuito existente no QDC"
                            };

                            // A system that throws while being read is dropped by the catch below,
                            // and the loop continues with the next one.
                            resultado.Add(grupo);
                        }
                        catch { }
                    }
                }
                catch { }

                // Cache da leitura dos circuitos existentes, chaveado pela seleção atual.
                _belravelRapidoGruposExistentesChaveCache = assinaturaSelecao;
                // The cache is stored even when the outer try failed partway, holding whatever was
                // collected up to that point.
                _belravelRapidoGruposExistentesBaseCache = BelravelRapidoClonarGruposExistentes(resultado);

                return resultado;
            }

            /// <summary>
            /// Maps room text to a wet-area class, and returns COMUM for blank text, no match or an
            /// exception. The checks run in a fixed order: bathroom, kitchen, service, then
            /// external. So text naming both "banheiro" and "varanda" gives DR_BANHEIRO.
            /// </summary>
            private static string BelravelTextoClasseAmbienteRapido(string texto)
            {
                try
                {
                    texto = Normalizar(texto ?? string.Empty);
                    if (string.IsNullOrWhiteSpace(texto))
                        return "COMUM";

                    // Spaces, hyphens, underscores and slashes are removed so that "area de
                    // servico" can match the joined term "areadeservico".
                    string px = texto.Replace(" ", "").Replace("-", "").Replace("_", "").Replace("/", "");
                    string[] banh = { "banheiro", "lavabo", "wc", "bathroom", "restroom", "washroom", "toilet" };
                    string[] coz = { "cozinha", "copa", "kitchen", "pantry" };
                    string[] serv = { "areadeservico", "areaservico", "servico", "serviço", "servicearea", "utilityroom", "utility", "lavanderia", "laundry", "laundryroom" };
                    string[] ext = { "areaexterna", "externa", "externo", "outdoor", "external", "exterior", "outside", "sacada", "varanda", "balcony", "veranda", "porch", "garagem", "garage", "jardim", "garden", "yard" };

                    // Both the normalized text and the joined form are passed, so a term can match
                    // either.
                    if (BelravelTextoContemAlgumTermoClasse(texto, px, banh)) return "DR_BANHEIRO";
                    if (BelravelTextoContemAlgumTermoClasse(texto, px, coz)) return "DR_COZINHA";
                    if (BelravelTextoContemAlgumTermoClasse(texto, px, serv)) return "DR_SERVICO";
                    if (BelravelTextoContemAlgumTermoClasse(texto, px, ext)) return "DR_EXTERNA";
                }
                catch { }

                return "COMUM";
            }

            /// <summary>
            /// Answers whether the text names any wet or external room from the same term sets as
            /// the classifier, without telling which class it is. Blank text or an exception gives
            /// false.
            /// </summary>
            private static bool BelravelTextoAmbienteExigeSeparacaoDrRapido(string texto)
            {
                try
                {
                    texto = Normalizar(texto ?? string.Empty);
                    if (string.IsNullOrWhiteSpace(texto))
                        return false;

                    string px = texto.Replace(" ", "").Replace("-", "").Replace("_", "").Replace("/", "");
                    string[] termos = { "banheiro", "lavabo", "wc", "bathroom", "restroom", "washroom", "toilet", "cozinha", "copa", "kitchen", "pantry", "areadeservico", "areaservico", "servico", "serviço", "servicearea", "utilityroom", "utility", "lavanderia", "laundry", "laundryroom", "areaexterna", "externa", "externo", "outdoor", "external", "exterior", "outside", "sacada", "varanda", "balcony", "veranda", "porch", "garagem", "garage", "jardim", "garden", "yard" };
                    foreach (string termo in termos)
                    {
                        // Each term is normalized the same way as the input, so accented terms
                        // like "serviço" are compared in the same form as the text.
                        string t = Normalizar(termo);
                        string tPx = t.Replace(" ", "").Replace("-", "").Replace("_", "").Replace("/", "");
                        // The first term found in the normalized text or in its joined form ends
                        // the search with true.
                        if (!string.IsNullOrWhiteSpace(t) && texto.Contains(t)) return true;
                        if (!string.IsNullOrWhiteSpace(tPx) && px.Contains(tPx)) return true;
                    }
                }
                catch { }
                // Reached when no term matches, or after an exception was swallowed.
                return false;
            }
        }
    }
}
