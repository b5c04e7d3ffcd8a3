/*
 * Guides the user through tying a physical switch key to a lighting command inside a wizard that
 * drives Revit's native switch linking. Each routine checks a wizard group and narrows the switch
 * elements it may change. It then writes the command ID to one chosen switch inside its own
 * transaction and updates the group's switch list and confirmation flags for later wizard steps.
 * The multi-key and parallel routines let the user pick on screen through a filter of allowed
 * element IDs, while the simple routine proceeds only when exactly one switch is possible. Results
 * and failures come back as a bool plus a message in the out text, and exceptions are caught and
 * turned into that message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class AssistenteVinculoNativoExternalEventHandler : IExternalEventHandler
        {
            /// <summary>
            /// Lets the user pick the physical key for a multi-key or parallel group, stamps the
            /// group's command ID on it, and makes that key the group's only switch. It needs the
            /// group's luminaires confirmed first, because they are selected in the model
            /// afterwards for the user's native Switch System step. It returns true even when the
            /// circuit step reports a problem; that problem is added to the message as a warning.
            /// </summary>
            private bool SelecionarTeclaDoGrupoMultitecla(AssistenteGrupoVinculoNativo grupo, out string detalhe)
            {
                detalhe = string.Empty;
                try
                {
                    // Only multi-key or parallel-intermediate groups come here; other groups use
                    // the simple preparation routine below.
                    if (_uidoc == null || _doc == null || grupo == null || (!grupo.Multitecla && !grupo.ParaleloIntermediario))
                    { detalhe = "Grupo de comando inválido."; return false; }
                    if (!grupo.SelecaoLuminariasConfirmada || grupo.LuminariaIds == null || grupo.LuminariaIds.Count == 0)
                    { detalhe = "Selecione primeiro as luminárias deste comando."; return false; }

                    string idComando = (grupo.IdComando ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(idComando)) { detalhe = "ID de comando vazio."; return false; }

                    // Collects integer IDs of switches already confirmed by other groups, so one
                    // physical key cannot serve two commands. Groups without a confirmed switch
                    // selection do not reserve their keys.
                    HashSet<int> usadosPorOutrosGrupos = new HashSet<int>();
                    foreach (AssistenteGrupoVinculoNativo outro in _grupos)
                    {
                        if (outro == null || ReferenceEquals(outro, grupo) || !outro.SelecaoInterruptorConfirmada) continue;
                        foreach (ElementId id in outro.InterruptorIds ?? new List<ElementId>()) { int idInt = BelravelIdInt(id); if (idInt > 0) usadosPorOutrosGrupos.Add(idInt); }
                    }

                    // Keeps candidates that still exist in the document and are not reserved, then
                    // removes duplicates by integer ID. For example, candidates 101, 102 and 103
                    // with 102 confirmed elsewhere leave 101 and 103.
                    List<ElementId> candidatosTecla = ((grupo.InterruptoresCandidatosIds ?? new List<ElementId>())
                        .Where(id => id != null && id != ElementId.InvalidElementId && _doc.GetElement(id) != null)
                        .Where(id => !usadosPorOutrosGrupos.Contains(BelravelIdInt(id)))
                        .GroupBy(BelravelIdInt).Select(g => g.First()).ToList());
                    if (candidatosTecla.Count == 0)
                    { detalhe = "Não há outra tecla disponível para o comando " + idComando + "."; return false; }

                    // Only IDs above zero go into the pick filter, so the user cannot click any
                    // element outside the remaining candidates.
                    HashSet<int> idsValidosTecla = new HashSet<int>(candidatosTecla.Select(BelravelIdInt).Where(id => id > 0));
                    BelravelFiltroInterruptoresAssociacao filtro = new BelravelFiltroInterruptoresAssociacao(idsValidosTecla);
                    Reference picked = _uidoc.Selection.PickObject(ObjectType.Element, filtro, "BELRAVEL - Comando " + idComando + ": clique na TECLA física que comandará as luminárias selecionadas.");
                    if (picked == null || picked.ElementId == null || picked.ElementId == ElementId.InvalidElementId)
                    { detalhe = "Nenhuma tecla foi selecionada."; return false; }

                    ElementId idEscolhido = picked.ElementId;
                    Element elemento = _doc.GetElement(idEscolhido);
                    if (elemento == null) { detalhe = "A tecla selecionada não foi encontrada."; return false; }

                    // The picked key's current command ID is read before it is overwritten; it is
                    // needed for the swap below.
                    string idComandoAtualDaTecla = BelravelSanitizarIdComando(LerIdComando(elemento));
                    Element interruptorOrigem = null;
                    // Looks for another candidate that already carries this command ID, skipping
                    // the picked key itself. That element becomes the source that may receive the
                    // picked key's old ID.
                    foreach (ElementId candidato in grupo.InterruptoresCandidatosIds ?? new List<ElementId>())
                    {
                        if (BelravelIdInt(candidato) == BelravelIdInt(idEscolhido)) continue;
                        Element candidatoElemento = _doc.GetElement(candidato);
                        if (candidatoElemento != null && string.Equals(BelravelSanitizarIdComando(LerIdComando(candidatoElemento)), idComando, StringComparison.OrdinalIgnoreCase))
                        { interruptorOrigem = candidatoElemento; break; }
                    }

                    Transaction trans = null;
                    string erroGravacao = string.Empty;
                    try
                    {
                        trans = new Transaction(_doc, "BELRAVEL - Preparar tecla para vínculo nativo");
                        trans.Start();
                        if (!BelravelV6134GravarIdSomenteNaTeclaSelecionada(elemento, idComando, out erroGravacao))
                        {
                            trans.RollBack();
                            detalhe = string.IsNullOrWhiteSpace(erroGravacao) ? "Não foi possível gravar o ID na tecla selecionada." : erroGravacao;
                            return false;
                        }
                        // Swaps IDs so two keys do not end up sharing one command. Example: the
                        // command is C1, key 101 holds C1, and the user picks key 103 holding C2;
                        // 103 gets C1 and 101 gets C2. The result of this second write is not
                        // checked.
                        if (interruptorOrigem != null && !string.IsNullOrWhiteSpace(idComandoAtualDaTecla)
                            && !string.Equals(idComandoAtualDaTecla, idComando, StringComparison.OrdinalIgnoreCase))
                        {
                            string erroDestino;
                            BelravelV6134GravarIdSomenteNaTeclaSelecionada(interruptorOrigem, idComandoAtualDaTecla, out erroDestino);
                        }
                        if (trans.Commit() != TransactionStatus.Committed)
                        { detalhe = "O Revit não confirmou a gravação do ID na tecla."; return false; }
                        // Regeneration runs after the commit so later reads see the written
                        // parameter; its failure is ignored.
                        try { _doc.Regenerate(); } catch { }
                    }
                    catch (Exception exGravacao)
                    {
                        try { if (trans != null && trans.HasStarted() && !trans.HasEnded()) trans.RollBack(); } catch { }
                        detalhe = "Falha ao preparar a tecla para o vínculo nativo: " + exGravacao.Message;
                        return false;
                    }

                    // The group's switch list is set only after a successful commit, so a failed
                    // write leaves the previous selection in place.
                    grupo.InterruptorIds.Clear();
                    grupo.InterruptorIds.Add(idEscolhido);
                    grupo.SelecaoInterruptorConfirmada = true;
                    // Diagnostic logging of the chosen key and each luminaire is wrapped so a
                    // logging error cannot fail the selection.
                    try
                    {
                        BelravelDiagIdComandoV48("V6136_TECLA_BELRAVEL_PREPARADA", _doc, elemento, null, BelravelDiagResumoGrupoParalelo(grupo) + " | TeclaEscolhida=" + BelravelIdInt(idEscolhido).ToString(CultureInfo.InvariantCulture));
                        foreach (ElementId lumId in grupo.LuminariaIds ?? new List<ElementId>())
                        {
                            Element lum = null;
                            try { lum = _doc.GetElement(lumId); } catch { }
                            BelravelDiagIdComandoV48("V6136_APOS_TECLA_LUMINARIA", _doc, lum, null, BelravelDiagResumoGrupoParalelo(grupo) + " | AntesDoSwitchSystemNativo");
                        }
                    }
                    catch { }
                    // Adds the chosen key to the group's circuit. A failure here does not undo the
                    // ID write; it only adds a warning to the message.
                    bool telaIntermediariaOk = GarantirTeclaNoCircuitoDoGrupoMultitecla(_doc, grupo, idEscolhido, out string erroCircuito);

                    // Selects and zooms to the group's luminaires so the user can finish the
                    // native Switch System link with the key just prepared.
                    _uidoc.Selection.SetElementIds(grupo.LuminariaIds);
                    try { _uidoc.ShowElements(grupo.LuminariaIds); } catch { }
                    // Groups linked only logically as parallel need no native step, so they get a
                    // shorter message; other groups are told the exact Revit menu path to follow.
                    detalhe = grupo.VinculoParaleloSomenteLogico
                        ? "Tecla paralela " + idComando + " adicionada.\n\nVolte ao assistente para continuar."
                        : "Tecla " + idComando + " preparada.\n\nNo Revit, conclua: Interruptor > Selecionar chave > esta mesma tecla.\nDepois volte ao assistente e clique em Próximo.";
                    if (!telaIntermediariaOk && !string.IsNullOrWhiteSpace(erroCircuito))
                        detalhe += "\n\nAtenção: " + erroCircuito;
                    return true;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { detalhe = "Seleção da tecla cancelada."; return false; }
                catch (Exception ex) { detalhe = "Falha ao selecionar a tecla: " + ex.Message; return false; }
            }

            /// <summary>
            /// Adds a second physical key to an existing parallel command. The destination wizard
            /// step becomes a logical copy of the origin group and does not get a second native
            /// Switch System. The origin keeps its native link and gains the new key in its switch
            /// list.
            /// </summary>
            private bool BelravelV6145AdicionarTeclaParalela(AssistenteGrupoVinculoNativo origem, AssistenteGrupoVinculoNativo destino, out string detalhe)
            {
                detalhe = string.Empty;
                try
                {
                    if (_uidoc == null || _doc == null || origem == null || destino == null)
                    { detalhe = "Etapa paralela inválida."; return false; }

                    if (!origem.ParaleloIntermediario)
                    { detalhe = "Este comando não foi identificado como paralelo/intermediário."; return false; }

                    // The ID comes from the origin group and is sanitized, so the new key carries
                    // the same logical command as the first parallel point.
                    string idComando = BelravelSanitizarIdComando(origem.IdComando);
                    if (string.IsNullOrWhiteSpace(idComando))
                    { detalhe = "O primeiro ponto paralelo está sem ID lógico."; return false; }

                    // Reserves the switches of every other group, including the origin, whether or
                    // not those selections were confirmed. The destination's own switches stay
                    // available for this pick.
                    HashSet<int> usados = new HashSet<int>();
                    foreach (AssistenteGrupoVinculoNativo outro in _grupos ?? new List<AssistenteGrupoVinculoNativo>())
                    {
                        if (outro == null || ReferenceEquals(outro, destino)) continue;
                        foreach (ElementId id in outro.InterruptorIds ?? new List<ElementId>())
                        {
                            int i = BelravelIdInt(id);
                            if (i > 0) usados.Add(i);
                        }
                    }

                    // Candidates combine the destination's candidates with any switches already
                    // assigned to it, so the user can re-pick a key chosen earlier. Entries that
                    // are missing, reserved or duplicated by integer ID are dropped.
                    List<ElementId> candidatos = ((destino.InterruptoresCandidatosIds ?? new List<ElementId>())
                        .Concat(destino.InterruptorIds ?? new List<ElementId>())
                        .Where(id => id != null && id != ElementId.InvalidElementId && _doc.GetElement(id) != null)
                        .Where(id => !usados.Contains(BelravelIdInt(id)))
                        .GroupBy(BelravelIdInt).Select(g => g.First()).ToList());
                    if (candidatos.Count == 0)
                    { detalhe = "Não há outra tecla física disponível para este comando paralelo."; return false; }

                    HashSet<int> idsValidos = new HashSet<int>(candidatos.Select(BelravelIdInt).Where(i => i > 0));
                    BelravelFiltroInterruptoresAssociacao filtro = new BelravelFiltroInterruptoresAssociacao(idsValidos);
                    Reference picked = _uidoc.Selection.PickObject(ObjectType.Element, filtro,
                        "BELRAVEL - Clique na TECLA PARALELA que comandará as mesmas luminárias do comando " + idComando + ".");
                    if (picked == null || picked.ElementId == null || picked.ElementId == ElementId.InvalidElementId)
                    { detalhe = "Nenhuma tecla paralela foi selecionada."; return false; }

                    ElementId idEscolhido = picked.ElementId;
                    Element elemento = _doc.GetElement(idEscolhido);
                    if (elemento == null)
                    { detalhe = "A tecla paralela selecionada não foi encontrada."; return false; }

                    // Writes the ID in its own transaction and regenerates before committing, so
                    // the value can be read back right after the commit.
                    Transaction trans = new Transaction(_doc, "BELRAVEL - Adicionar tecla paralela");
                    try
                    {
                        trans.Start();
                        if (!BelravelV6134GravarIdSomenteNaTeclaSelecionada(elemento, idComando, out string erroGravacao))
                        { trans.RollBack(); detalhe = string.IsNullOrWhiteSpace(erroGravacao) ? "Não foi possível gravar o ID na tecla paralela." : erroGravacao; return false; }
                        try { _doc.Regenerate(); } catch { }
                        if (trans.Commit() != TransactionStatus.Committed)
                        { detalhe = "O Revit não confirmou a gravação do ID na tecla paralela."; return false; }
                    }
                    catch (Exception exWr)
                    {
                        try { if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack(); } catch { }
                        detalhe = "Falha ao preparar a tecla paralela: " + exWr.Message;
                        return false;
                    }

                    // A second regeneration after the commit precedes the read-back check below;
                    // any failure is ignored.
                    try
                    {
                        _doc.Regenerate();
                    }
                    catch
                    {
                    }

                    // Checks Revit's native Switch ID parameter rather than the logical ID. If it
                    // does not match, the method returns false, although the committed write stays
                    // in the model and neither group is changed.
                    string idNativoRevit = BelravelSanitizarIdComando(LerIdComandoNativoRevit(elemento));
                    if (!string.Equals(idNativoRevit, idComando, StringComparison.OrdinalIgnoreCase))
                    {
                        detalhe = "A tecla foi selecionada, mas o Switch ID nativo não confirmou " + idComando + ".";
                        return false;
                    }

                    // The circuit is ensured against the origin group, because the new key
                    // controls the origin's luminaires.
                    bool telaOk = GarantirTeclaNoCircuitoDoGrupoMultitecla(_doc, origem, idEscolhido, out string erroTela);
                    // Adds the key to the origin only if its integer ID is not already there, so
                    // repeated runs do not create duplicates.
                    if (!origem.InterruptorIds.Any(x => BelravelIdInt(x) == BelravelIdInt(idEscolhido))) origem.InterruptorIds.Add(idEscolhido);
                    // The destination takes the origin's ID, circuit, panel value and luminaire
                    // list, and both selection flags are set to true, so later steps treat it as
                    // complete.
                    destino.IdComando = idComando;
                    destino.Circuito = origem.Circuito;
                    destino.Qdc = origem.Qdc;
                    destino.LuminariaIds.Clear();
                    destino.LuminariaIds.AddRange(origem.LuminariaIds ?? new List<ElementId>());
                    destino.InterruptorIds.Clear();
                    destino.InterruptorIds.Add(idEscolhido);
                    destino.SelecaoLuminariasConfirmada = true;
                    destino.SelecaoInterruptorConfirmada = true;
                    destino.ParaleloIntermediario = true;
                    destino.VinculoParaleloSomenteLogico = true;
                    // Records the origin's host and marks this step as used up by the parallel
                    // key, linking the two wizard steps.
                    destino.HostOrigemParaleloId = origem.HostFisicoId;
                    destino.EtapaConsumidaComoParalelaAdicional = true;

                    try { BelravelDiagIdComandoV48("V6145_TECLA_PARALELA_ADICIONADA", _doc, elemento, null, "ID=" + idComando + " | HostOrigem=" + origem.HostFisicoId.ToString(CultureInfo.InvariantCulture) + " | HostDestino=" + destino.HostFisicoId.ToString(CultureInfo.InvariantCulture) + " | SemSegundoSwitchSystem=True"); } catch { }

                    detalhe = "Tecla paralela adicionada ao comando " + idComando + ". O primeiro Switch System nativo foi preservado.";
                    if (!telaOk && !string.IsNullOrWhiteSpace(erroTela))
                        detalhe += "\n\nAtenção: " + erroTela;
                    return true;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                { detalhe = "Seleção da tecla paralela cancelada."; return false; }
                catch (Exception ex)
                { detalhe = "Falha ao adicionar tecla paralela: " + ex.Message; return false; }
            }
            /// <summary>
            /// Writes a simple group's planned command ID to its single physical switch without
            /// asking the user to pick. It does nothing when more than one switch is possible, and
            /// returns true early, with no changes, when the native Switch ID already matches.
            /// </summary>
            private bool BelravelV6142PrepararInterruptorSimples(AssistenteGrupoVinculoNativo grupo, out string detalhe)
            {
                detalhe = string.Empty;
                try
                {
                    if (_doc == null || grupo == null)
                    {
                        detalhe = "Grupo simples inválido.";
                        return false;
                    }

                    // Multi-key and parallel groups need an explicit key pick, so they are sent
                    // back to the routines above.
                    if (grupo.Multitecla || grupo.ParaleloIntermediario)
                    {
                        detalhe = "Este grupo utiliza seleção explícita de tecla.";
                        return false;
                    }

                    string idComando = BelravelSanitizarIdComando(grupo.IdComando);
                    if (string.IsNullOrWhiteSpace(idComando))
                    {
                        detalhe = "O grupo simples está sem ID lógico planejado.";
                        return false;
                    }

                    // Switches already assigned to the group are tried first, keeping those that
                    // still exist, with duplicates removed by integer ID.
                    List<ElementId> interruptores = (grupo.InterruptorIds ?? new List<ElementId>())
                        .Where(id => id != null && id != ElementId.InvalidElementId && _doc.GetElement(id) != null)
                        .GroupBy(BelravelIdInt).Select(g => g.First()).ToList();

                    // The wider candidate list is used only when no assigned switch survives the
                    // filter.
                    if (interruptores.Count == 0)
                    {
                        interruptores = (grupo.InterruptoresCandidatosIds ?? new List<ElementId>())
                            .Where(id => id != null && id != ElementId.InvalidElementId && _doc.GetElement(id) != null)
                            .GroupBy(BelravelIdInt).Select(g => g.First()).ToList();
                    }

                    // Exactly one switch is required. Zero or several, for example two candidates
                    // left after filtering, leave the model unchanged and return a reason.
                    if (interruptores.Count != 1)
                    {
                        detalhe = interruptores.Count == 0
                            ? "Nenhum interruptor físico foi localizado para este grupo simples."
                            : "Há mais de um interruptor físico possível para este grupo. O BELRAVEL não gravará o ID automaticamente.";
                        return false;
                    }

                    Element interruptor = _doc.GetElement(interruptores[0]);
                    if (interruptor == null)
                    {
                        detalhe = "O interruptor físico do grupo não foi encontrado.";
                        return false;
                    }

                    // Early exit when the native Switch ID already matches, compared
                    // case-insensitively. The group's switch list is left as it was in this case.
                    string idAtual = BelravelSanitizarIdComando(LerIdComandoNativoRevit(interruptor));
                    if (!string.IsNullOrWhiteSpace(idAtual) && string.Equals(idAtual, idComando, StringComparison.OrdinalIgnoreCase))
                    {
                        detalhe = "Interruptor simples já preparado com ID " + idComando + ".";
                        return true;
                    }

                    Transaction trans = new Transaction(_doc, "BELRAVEL - Preparar interruptor simples");
                    try
                    {
                        trans.Start();
                        if (!BelravelV6134GravarIdSomenteNaTeclaSelecionada(interruptor, idComando, out string erroGravacao))
                        {
                            trans.RollBack();
                            detalhe = string.IsNullOrWhiteSpace(erroGravacao)
                                ? "Não foi possível gravar o ID no interruptor simples."
                                : erroGravacao;
                            return false;
                        }
                        try { _doc.Regenerate(); } catch { }
                        if (trans.Commit() != TransactionStatus.Committed)
                        {
                            detalhe = "O Revit não confirmou a gravação do ID no interruptor simples.";
                            return false;
                        }
                    }
                    catch (Exception exGravacao)
                    {
                        try { if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack(); } catch { }
                        detalhe = "Falha ao preparar o interruptor simples: " + exGravacao.Message;
                        return false;
                    }

                    // Regenerates after the commit and reads the native Switch ID back, so success
                    // means Revit's own parameter shows the command ID and not just the logical
                    // value.
                    try { _doc.Regenerate(); } catch { }
                    string idNativoRevit = BelravelSanitizarIdComando(LerIdComandoNativoRevit(interruptor));
                    if (!string.Equals(idNativoRevit, idComando, StringComparison.OrdinalIgnoreCase))
                    {
                        detalhe = "O ID lógico foi preparado, mas o parâmetro nativo Switch ID do interruptor não confirmou " + idComando + ".";
                        return false;
                    }

                    grupo.InterruptorIds.Clear();
                    grupo.InterruptorIds.Add(interruptor.Id);
                    // The selection is left unconfirmed on purpose: the user still has to complete
                    // the native Switch System with this switch, as the message says.
                    grupo.SelecaoInterruptorConfirmada = false;
                    try
                    {
                        BelravelDiagIdComandoV48("V6142_INTERRUPT0R_SIMPLES_PREPARADO", _doc, interruptor, null,
                            "Grupo simples | Esperado=" + idComando + " | ElementId=" + BelravelIdInt(interruptor.Id).ToString(CultureInfo.InvariantCulture));
                    }
                    catch { }

                    // Success text that tells the user the remaining manual step; diagnostics
                    // above cannot change this outcome.
                    detalhe = "Interruptor simples preparado com ID " + idComando + ". Agora conclua o Switch System nativo com este interruptor.";
                    return true;
                }
                catch (Exception ex)
                {
                    detalhe = "Falha ao preparar o interruptor simples: " + ex.Message;
                    return false;
                }
            }

        }

    }
}
