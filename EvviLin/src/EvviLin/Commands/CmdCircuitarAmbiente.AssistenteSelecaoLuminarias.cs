/*
 * Lets the user pick the light fixtures driven by one switch key in a Revit assistant, and writes
 * a command ID onto a chosen switch key. The fixture method first builds the pickable set from the
 * other confirmed groups, parallel-sharing rules and matching Switch IDs, and logs a diagnostic
 * line for every fixture it considered. It then runs a filtered Revit pick and rejects selections
 * whose existing Switch ID conflicts. It asks for load confirmation, which can restart the whole
 * pass, and only then commits the selection and circuit to the group. The group's parallel fields
 * are snapshotted and restored on every pass and on any failure, so a cancelled or rejected pick
 * leaves the group as it was. The key method writes the ID through the native controlled-ID
 * parameter, the named text parameters and the shared-parameter path, regenerates the document,
 * and succeeds only if one of those reads the ID back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using EvviLin;
using BuiltInCategory = Autodesk.Revit.DB.BuiltInCategory;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {

private partial class AssistenteVinculoNativoExternalEventHandler : IExternalEventHandler
{
    /// <summary>
    /// Returns true only after the group's fixture list, confirmation flag and circuit were
    /// applied; on every other path it returns false with a user-facing reason in detalhe and the
    /// group's parallel fields restored.
    /// </summary>
    private bool SelecionarLuminariasDoGrupoMultitecla(AssistenteGrupoVinculoNativo grupo, out string detalhe)
    {
        detalhe = string.Empty;
        // The restore action and the applied flag work as a pair: the finally block reapplies the
        // snapshot unless the selection reached the commit step, so early returns and exceptions
        // never leave the group half-converted to a parallel.
        Action restaurarGrupoV48 = null;
        bool selecaoAplicadaV48 = false;
        try
        {
            // A group qualifies only as multi-key, parallel/intermediate or simple manual
            // selection; any other group, or a missing document, is rejected before anything is
            // snapshotted.
            if (_uidoc == null || _doc == null || grupo == null || (!grupo.Multitecla && !grupo.ParaleloIntermediario && !grupo.SelecaoManualLuminariasSimples))
            {
                detalhe = "Grupo de comando inválido.";
                return false;
            }

            // Snapshot of the four fields that a recognised parallel (further down) may overwrite:
            // ParaleloIntermediario, VinculoParaleloSomenteLogico, HostOrigemParaleloId and
            // IdComando.
            bool paraleloOriginalV48 = grupo.ParaleloIntermediario;
            bool somenteLogicoOriginalV48 = grupo.VinculoParaleloSomenteLogico;
            var hostOrigemOriginalV48 = grupo.HostOrigemParaleloId;
            string idComandoOriginalV48 = grupo.IdComando;
            restaurarGrupoV48 = () =>
            {
                grupo.ParaleloIntermediario = paraleloOriginalV48;
                grupo.VinculoParaleloSomenteLogico = somenteLogicoOriginalV48;
                grupo.HostOrigemParaleloId = hostOrigemOriginalV48;
                grupo.IdComando = idComandoOriginalV48;
            };

            List<ElementId> escolhidas;
            bool usarHostDeOutroGrupo;
            bool confirmouCargaV48;
            string detalheCargasV48;
            // The loop repeats only when the load confirmation asks to pick the fixtures again;
            // every other outcome returns or breaks.
            while (true)
            {
                // Restoring at the top of each pass undoes any parallel conversion made by the
                // previous pass, so a repeated pick is judged against the group's original mode
                // and ID.
                restaurarGrupoV48();
                // V.6.0.9: no paralelo/intermediario nao exclui automaticamente as
                // luminarias do primeiro comando nem reaproveita o proprio grupo.
                // Pode haver o mesmo Switch ID em dois pontos fisicos do segundo
                // comando, desde que nao seja apenas a outra luminaria do primeiro.
                HashSet<int> usadasDosOutrosAssistenteV69 = new HashSet<int>();
                HashSet<int> reutilizaveisParaleloV69 = new HashSet<int>();
                // Only other groups whose fixture selection is already confirmed count. Their
                // fixtures go to the reusable set when the two groups may share a fixture as
                // parallels, and to the exclusion set otherwise.
                foreach (AssistenteGrupoVinculoNativo outroGrupo in _grupos)
                {
                    if (outroGrupo == null || ReferenceEquals(outroGrupo, grupo) || !outroGrupo.SelecaoLuminariasConfirmada)
                        continue;

                    bool reutilizavelParalelo = BelravelGruposParalelosPodemCompartilharLuminaria(grupo, outroGrupo);
                    foreach (ElementId idOutro in outroGrupo.LuminariaIds ?? new List<ElementId>())
                    {
                        int idOutroInt = BelravelIdInt(idOutro);
                        // Non-positive ids (null or invalid references) are never placed in either
                        // set.
                        if (idOutroInt <= 0) continue;
                        if (reutilizavelParalelo) reutilizaveisParaleloV69.Add(idOutroInt);
                        else usadasDosOutrosAssistenteV69.Add(idOutroInt);
                    }
                }

                // The group's own fixtures plus the fixtures it may share are handed to the global
                // collection as allowed ids, next to the exclusion set built above.
                HashSet<int> candidatasDoGrupoV48 = new HashSet<int>(
                    (grupo.LuminariaIds ?? new List<ElementId>())
                    .Select(BelravelIdInt)
                    .Where(id => id > 0));
                foreach (int idReutilizavel in reutilizaveisParaleloV69)
                {
                    if (idReutilizavel > 0)
                        candidatasDoGrupoV48.Add(idReutilizavel);
                }

                // In parallel mode, candidates whose logical command ID matches the group's
                // sanitized ID are also allowed. A blank group ID accepts any candidate that has a
                // non-blank ID. For example, with hostBase "2", a fixture reading "2" is added and
                // one reading "3" is not.
                if (grupo.ParaleloIntermediario)
                {
                    // no paralelo/intermediario, o mesmo Switch ID de origem deve ser
                    // permitido apenas se a luminaria realmente pertence a esse switch.
                    // Assim o segundo ponto pode ter o mesmo ID, cronologicamente depois.
                    string hostBase = BelravelSanitizarIdComando(grupo.IdComando);
                    foreach (ElementId idCandidata in grupo.LuminariasCandidatasIds ?? new List<ElementId>())
                    {
                        try
                        {
                            Element el = _doc.GetElement(idCandidata);
                            // Candidates that no longer resolve to an element are skipped, and any
                            // read failure drops just that candidate.
                            if (el == null) continue;
                            string idEl = BelravelSanitizarIdComando(BelravelExtrairIdComandoLogicoDoSwitchIdNativo(
                                CmdCircuitarAmbiente.LerIdComandoNativoRevit(el)));
                            if (!string.IsNullOrWhiteSpace(idEl) &&
                                (string.IsNullOrWhiteSpace(hostBase) || string.Equals(idEl, hostBase, StringComparison.OrdinalIgnoreCase)))
                            {
                                candidatasDoGrupoV48.Add(BelravelIdInt(idCandidata));
                            }
                        }
                        catch { }
                    }
                }

                // disponiveis is the global result. candidatasFiltroV69 starts as a copy and is
                // the list the pick filter and the empty check actually use.
                List<ElementId> disponiveis = CmdCircuitarAmbiente.ColetarLuminariasGlobaisAssistenteMultitecla(_doc, usadasDosOutrosAssistenteV69, candidatasDoGrupoV48);
                List<ElementId> candidatasFiltroV69 = disponiveis.ToList();
                // In parallel mode the final list is narrowed to the group's own candidate list,
                // dropping null or invalid ids and keeping the first entry for each integer id. A
                // fixture that is globally available but not a candidate of this group therefore
                // cannot be picked.
                if (grupo.ParaleloIntermediario)
                {
                    HashSet<int> permitidasDoGrupoV69 = new HashSet<int>(
                        (grupo.LuminariasCandidatasIds ?? new List<ElementId>())
                        .Select(BelravelIdInt)
                        .Where(id => id > 0));

                    // V.6.0.9: a coleta global usa o Switch ID só como atalho.
                    // Envelopa as luminárias escolhidas pelo usuário no caminho do
                    // Paralelo/Intermediário para que nenhuma escolhida siga para
                    // o Set/Add sem ter passado pelo caminho visual correspondente.
                    candidatasFiltroV69 = disponiveis
                        .Where(id => id != null && id != ElementId.InvalidElementId &&
                                     permitidasDoGrupoV69.Contains(BelravelIdInt(id)))
                        .GroupBy(BelravelIdInt)
                        .Select(g => g.First())
                        .ToList();
                }

                // Diagnostics only: the union of every id that took part in the decision is
                // logged, in ascending id order, as available or blocked, with flags showing which
                // set placed it there. Failures here are swallowed and never affect the selection.
                HashSet<int> diag48Ids = new HashSet<int>();
                foreach (ElementId diagId in grupo.LuminariasCandidatasIds ?? new List<ElementId>())
                {
                    int diagInt = BelravelIdInt(diagId);
                    if (diagInt > 0) diag48Ids.Add(diagInt);
                }
                foreach (ElementId diagId in disponiveis)
                {
                    int diagInt = BelravelIdInt(diagId);
                    if (diagInt > 0) diag48Ids.Add(diagInt);
                }
                foreach (int diagIdDepois in usadasDosOutrosAssistenteV69)
                {
                    if (diagIdDepois > 0) diag48Ids.Add(diagIdDepois);
                }
                foreach (int diagIdReutil in reutilizaveisParaleloV69)
                {
                    if (diagIdReutil > 0) diag48Ids.Add(diagIdReutil);
                }

                foreach (int idDiag in diag48Ids.OrderBy(x => x))
                {
                    try
                    {
                        Element elDiag = _doc.GetElement(CriarElementIdCompat(idDiag));
                        if (elDiag == null) continue;
                        bool candidataGrupo = (grupo.LuminariasCandidatasIds ?? new List<ElementId>()).Any(x => BelravelIdInt(x) == idDiag);
                        bool entrouGlobal = disponiveis.Any(x => BelravelIdInt(x) == idDiag);
                        bool entrouFinal = candidatasFiltroV69.Any(x => BelravelIdInt(x) == idDiag);
                        string detalhesDiag = BelravelDiagResumoGrupoParalelo(grupo) +
                            " | CandidataGrupo=" + candidataGrupo.ToString() +
                            " | JaUsadaOutroGrupo=" + usadasDosOutrosAssistenteV69.Contains(idDiag).ToString() +
                            " | ReutilizavelParalelo=" + reutilizaveisParaleloV69.Contains(idDiag).ToString() +
                            " | PermitidaMesmoSwitchId=" + candidatasDoGrupoV48.Contains(idDiag).ToString() +
                            " | EntrouColetaGlobal=" + entrouGlobal.ToString() +
                            " | EntrouListaFinal=" + entrouFinal.ToString();
                        BelravelDiagIdComandoV48(entrouFinal ? "SELECAO_DISPONIVEL" : "SELECAO_BLOQUEADA", _doc, elDiag, null, detalhesDiag);
                    }
                    catch { }
                }

                // Stops before opening the pick prompt when nothing can be chosen. The message
                // differs between parallel mode and the primary step.
                if (candidatasFiltroV69.Count == 0)
                {
                    detalhe = grupo.ParaleloIntermediario
                        ? "Não há luminárias disponíveis para este ponto paralelo/intermediário."
                        : "Não há luminárias sem Switch ID disponíveis para esta etapa.";
                    return false;
                }

                // The integer id set doubles as the pick filter's allowed list and as the check
                // applied to what the pick returns.
                HashSet<int> candidatasIdsInt = new HashSet<int>(candidatasFiltroV69.Select(BelravelIdInt).Where(id => id > 0));
                // The prompt lets the user pick several elements and finish with a confirm.
                // Pressing Esc raises Revit's OperationCanceledException, which the dedicated
                // catch turns into "Seleção cancelada.".
                IList<Reference> refs = _uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new CmdCircuitarAmbiente.BelravelFiltroLuminariasAssociacao(_doc, candidatasIdsInt),
                    "BELRAVEL - Selecione TODAS as luminárias acionadas pela mesma tecla e clique em Concluir.");

                // An empty confirm is treated as a failure, not as a request to clear the group.
                if (refs == null || refs.Count == 0)
                {
                    detalhe = "Nenhuma luminária foi selecionada.";
                    return false;
                }

                escolhidas = new List<ElementId>();
                // Each returned element must be a candidate itself. If it is not, its
                // SuperComponent is used when that parent is a candidate. Anything else is
                // dropped, and duplicates are collapsed by integer id.
                foreach (Reference r in refs.Where(r => r != null))
                {
                    try
                    {
                        Element el = _doc.GetElement(r.ElementId);
                        if (el == null) continue;

                        int idEscolhido = BelravelIdInt(el.Id);
                        if (!candidatasIdsInt.Contains(idEscolhido))
                        {
                            FamilyInstance fi = el as FamilyInstance;
                            FamilyInstance host = fi != null ? fi.SuperComponent as FamilyInstance : null;
                            int hostId = host != null ? BelravelIdInt(host.Id) : -1;
                            if (hostId > 0 && candidatasIdsInt.Contains(hostId))
                            {
                                // Se o Revit retornar o elemento hospedeiro, ainda assim
                                // guarda apenas a luminária candidata válida.
                                idEscolhido = hostId;
                            }
                            else
                            {
                                continue;
                            }
                        }

                        ElementId validId = CmdCircuitarAmbiente.CriarElementIdCompat(idEscolhido);
                        if (validId == null || validId == ElementId.InvalidElementId) continue;
                        if (!escolhidas.Any(x => BelravelIdInt(x) == idEscolhido))
                        {
                            escolhidas.Add(validId);
                        }
                    }
                    catch { }
                }

                // Logs each accepted fixture. This is diagnostic only.
                foreach (ElementId escolhidaIdDiag in escolhidas)
                {
                    try
                    {
                        Element escolhidaEl = _doc.GetElement(escolhidaIdDiag);
                        BelravelDiagIdComandoV48("SELECAO_ESCOLHIDA", _doc, escolhidaEl, null,
                            BelravelDiagResumoGrupoParalelo(grupo) + " | Selecionada=True");
                    }
                    catch { }
                }

                // All picks can be filtered out by the mapping above, for example nested elements
                // whose parent is not a candidate. This check catches that case.
                if (escolhidas.Count == 0)
                {
                    detalhe = "Nenhuma luminária válida foi selecionada.";
                    return false;
                }

                // Permite o mesmo comando em dois pontos distintos guiados pela mesma tecla.
                // Essa situação já ocorre nativamente em alguns circuitos do Revit
                // e não deve impedir a vinculação complementar de tecla/comando.
                HashSet<int> idsSelecionadosAtuaisInt = new HashSet<int>(escolhidas.Select(BelravelIdInt));
                // Finds the first other confirmed group that may share fixtures with this one and
                // already owns any of the picked fixtures. That match turns this pick into a
                // parallel of that group.
                AssistenteGrupoVinculoNativo grupoParaleloAplicar = null;
                usarHostDeOutroGrupo = false;
                foreach (AssistenteGrupoVinculoNativo outroGrupo in _grupos ?? new List<AssistenteGrupoVinculoNativo>())
                {
                    if (outroGrupo == null || ReferenceEquals(outroGrupo, grupo) || !outroGrupo.SelecaoLuminariasConfirmada)
                        continue;
                    if (!BelravelGruposParalelosPodemCompartilharLuminaria(grupo, outroGrupo))
                        continue;
                    if ((outroGrupo.LuminariaIds ?? new List<ElementId>()).Any(x => idsSelecionadosAtuaisInt.Contains(BelravelIdInt(x))))
                    {
                        usarHostDeOutroGrupo = true;
                        grupoParaleloAplicar = outroGrupo;
                        break;
                    }
                }

                // A recognised parallel becomes logical-only, takes the other group's physical
                // host as its origin, and adopts the other group's sanitized command ID when that
                // ID is not blank. The snapshot restore undoes all of this if the pass does not
                // commit.
                if (usarHostDeOutroGrupo)
                {
                    grupo.ParaleloIntermediario = true;
                    grupo.VinculoParaleloSomenteLogico = true;
                    grupo.HostOrigemParaleloId = grupoParaleloAplicar != null ? grupoParaleloAplicar.HostFisicoId : -1;
                    if (grupoParaleloAplicar != null)
                    {
                        string idPais = BelravelSanitizarIdComando(grupoParaleloAplicar.IdComando);
                        if (!string.IsNullOrWhiteSpace(idPais))
                        {
                            grupo.IdComando = idPais;
                        }
                    }
                    try
                    {
                        Element primeiroEl = escolhidas.Count > 0 ? _doc.GetElement(escolhidas[0]) : null;
                        BelravelDiagIdComandoV48("V6144_PARALELO_RECONHECIDO_ANTES_GUARDA", _doc, primeiroEl, null,
                            BelravelDiagResumoGrupoParalelo(grupo) + " | OrigemHost=" + (grupoParaleloAplicar != null ? grupoParaleloAplicar.HostFisicoId.ToString(CultureInfo.InvariantCulture) : "") + " | MesmoSwitchIdPermitido=True");
                    }
                    catch { }
                }

                // Conflict check against each fixture's current logical Switch ID, compared after
                // sanitizing and ignoring case.
                List<string> conflitosIdComando = new List<string>();
                List<ElementId> conflitosComIdNaSelecao = new List<ElementId>();
                string idComandoDoGrupoSelecao = BelravelSanitizarIdComando(grupo.IdComando);
                foreach (ElementId idSel in escolhidas)
                {
                    try
                    {
                        Element elSel = _doc.GetElement(idSel);
                        if (elSel == null) continue;

                        string idComandoExistente = BelravelSanitizarIdComando(BelravelExtrairIdComandoLogicoDoSwitchIdNativo(CmdCircuitarAmbiente.LerIdComandoNativoRevit(elSel)));
                        bool bloquearPorConflito;
                        // The primary step blocks any fixture that already has an ID. Parallel
                        // mode blocks only when both IDs are present and differ. For example,
                        // group "2" with a fixture reading "3" is blocked, while a fixture reading
                        // "2" or a blank fixture passes.
                        if (!grupo.ParaleloIntermediario)
                        {
                            // Comando primário: a luminária selecionada NÃO pode possuir
                            // nenhum Switch ID prévio. Isso evita criar uma SWITCH.SYSTEM
                            // pai e filha no mesmo elemento.
                            bloquearPorConflito = !string.IsNullOrWhiteSpace(idComandoExistente);
                        }
                        else
                        {
                            // Paralelo/Intermediário: pode haver o mesmo Switch ID em mais
                            // de um ponto físico do mesmo segundo comando. Bloqueie apenas
                            // se a luminária selecionada pertencer a OUTRO comando.
                            bloquearPorConflito = !string.IsNullOrWhiteSpace(idComandoExistente) &&
                                                  !string.IsNullOrWhiteSpace(idComandoDoGrupoSelecao) &&
                                                  !string.Equals(idComandoExistente, idComandoDoGrupoSelecao, StringComparison.OrdinalIgnoreCase);
                        }

                        if (bloquearPorConflito)
                        {
                            conflitosComIdNaSelecao.Add(idSel);
                            conflitosIdComando.Add("Luminária " + BelravelIdInt(idSel).ToString(CultureInfo.InvariantCulture) + ": Switch ID atual = " + (string.IsNullOrWhiteSpace(idComandoExistente) ? "(vazio)" : idComandoExistente));
                        }
                    }
                    catch { }
                }

                // The conflicting fixtures are highlighted in the Revit selection, and at most 12
                // of them are listed in the message before the pick is rejected.
                if (conflitosIdComando.Count > 0)
                {
                    try { _uidoc.Selection.SetElementIds(conflitosComIdNaSelecao); } catch { }
                    detalhe =
                        "Não é seguro continuar esta vinculação.\n\n" +
                        "Uma ou mais luminárias possuem Switch ID incompatível com esta etapa:\n" +
                        string.Join("\n", conflitosIdComando.Take(12).Select(x => "• " + x)) +
                        "\n\nSe esta for a PRIMEIRA associação da carga, execute Refazer Circuitação > Apagar IDs. " +
                        "Se for um paralelo adicional, selecione somente luminárias que pertençam ao MESMO comando do primeiro ponto.";
                    return false;
                }

                // The circuit names of all non-null groups with a non-blank circuit are passed
                // along. The call reports, through its out values, whether the load was confirmed
                // and whether the user wants to pick again.
                confirmouCargaV48 = CmdCircuitarAmbiente.ConfirmarCargaMultiteclaOuRepetir(
                    _doc,
                    grupo,
                    escolhidas,
                    (_grupos ?? new List<AssistenteGrupoVinculoNativo>())
                        .Where(g => g != null)
                        .Select(g => g.Circuito)
                        .Where(c => !string.IsNullOrWhiteSpace(c))
                        .ToList(),
                    out bool repetirLuminariasV48,
                    out detalheCargasV48);

                // Any answer other than "repeat" leaves the loop with the last pick and
                // confirmation result.
                if (!repetirLuminariasV48)
                    break;

                // Clears the Revit selection before the next pass. A failure here is ignored.
                try { _uidoc.Selection.SetElementIds(new List<ElementId>()); } catch { }
            }

            // A declined confirmation fails with the confirmation's own text when there is one, or
            // a generic cancellation message otherwise.
            if (!confirmouCargaV48)
            {
                detalhe = string.IsNullOrWhiteSpace(detalheCargasV48) ? "Associação desta tecla cancelada." : detalheCargasV48;
                return false;
            }

            // Parallel mode collects the distinct non-blank command IDs already present on the
            // chosen fixtures, compared without regard to case.
            if (grupo.ParaleloIntermediario)
            {
                List<string> idComandosSelecionados = escolhidas
                    .Select(id =>
                    {
                        try
                        {
                            Element el = _doc.GetElement(id);
                            return el != null
                                ? BelravelSanitizarIdComando(BelravelExtrairIdComandoLogicoDoSwitchIdNativo(CmdCircuitarAmbiente.LerIdComandoNativoRevit(el)))
                                : string.Empty;
                        }
                        catch
                        {
                            return string.Empty;
                        }
                    })
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Fixtures from two or more different commands can never form one parallel, so the
                // pick is rejected.
                if (idComandosSelecionados.Count > 1)
                {
                    detalhe =
                        "As luminárias selecionadas já pertencem a comandos diferentes (" +
                        string.Join(", ", idComandosSelecionados.ToArray()) +
                        "). Para um paralelo/intermediário, selecione luminárias do mesmo comando.";
                    return false;
                }

                // With exactly one existing ID, the group follows it so that the ID read from the
                // fixture and the ID written on the key agree.
                if (idComandosSelecionados.Count == 1)
                {
                    // Intermediário/paralelo: ao reconhecer que a luminária
                    // escolhida já pertence a um comando existente, a leitura
                    // Choose Switch ID deve seguir esse mesmo Switch ID. Caso
                    // contrário, o grupo fica com um ID novo e o comando físico
                    // escreve outro ID, gerando comparação contra ID errado.
                    string idExistente = BelravelSanitizarIdComando(idComandosSelecionados[0]);
                    string idGrupo = BelravelSanitizarIdComando(grupo.IdComando);
                    bool reutilizavelOutroGrupo = usarHostDeOutroGrupo;

                    // A multi-key group with its own non-blank ID that differs from the fixture's
                    // ID is rejected, unless the pick was recognised above as a parallel of
                    // another group. For example, key "1" against a fixture of command "4" fails
                    // here.
                    if (!reutilizavelOutroGrupo && grupo.Multitecla && !string.IsNullOrWhiteSpace(idGrupo) &&
                        !string.Equals(idExistente, idGrupo, StringComparison.OrdinalIgnoreCase))
                    {
                        detalhe =
                            "Esta etapa corresponde à tecla " + idGrupo +
                            ", mas a luminária selecionada já pertence ao comando " + idExistente + ".\n\n" +
                            "Selecione a luminária correspondente ou use outro ponto físico para formar o paralelo.";
                        return false;
                    }

                    // The existing ID is adopted in the remaining cases: a recognised parallel, a
                    // group that is not multi-key, or a group with no ID yet.
                    if (reutilizavelOutroGrupo || !grupo.Multitecla || string.IsNullOrWhiteSpace(idGrupo))
                        grupo.IdComando = idExistente;
                }
            }

            // Se alguma luminária escolhida já tem outro circuito, a BELRAVEL
            // não deve tentar reatribuí-la. Apenas se ela estiver sem
            // circuito o BELRAVEL transfere o circuito escolhido nesta janela.
            bool circuitosOk = CmdCircuitarAmbiente.AdicionarLuminariasSemCircuitoAoCircuitoDoGrupoMultitecla(
                _doc,
                grupo,
                escolhidas,
                out int adicionadasAoCircuito,
                out string conflitosCircuito);

            // Commit point. The group's fixture list is replaced with the pick, marked confirmed,
            // and selecaoAplicadaV48 is set so the finally block keeps the parallel changes made
            // above.
            grupo.LuminariaIds.Clear();
            grupo.LuminariaIds.AddRange(escolhidas);
            grupo.SelecaoLuminariasConfirmada = true;
            selecaoAplicadaV48 = true;
            // Stored switch ids are cleared only for primary groups without simple manual
            // selection, while switch confirmation is reset for every group so the key has to be
            // confirmed again after any new fixture pick.
            if (!grupo.ParaleloIntermediario && !grupo.SelecaoManualLuminariasSimples)
                grupo.InterruptorIds.Clear();
            grupo.SelecaoInterruptorConfirmada = false;
            // Leaves the chosen fixtures selected and zoomed in Revit for the native Select Switch
            // step that follows. A failure to zoom is ignored.
            _uidoc.Selection.SetElementIds(escolhidas);
            try { _uidoc.ShowElements(escolhidas); } catch { }

            // The message builds up in order: the count, then the load details, then the fixtures
            // that took over the circuit, then the circuit warning, and finally the next step for
            // the user. The circuit warning appears only when the circuit step reported failure
            // with text.
            detalhe = escolhidas.Count.ToString(CultureInfo.InvariantCulture) + " luminária(s) selecionada(s).";
            if (!string.IsNullOrWhiteSpace(detalheCargasV48))
                detalhe += "\n\n" + detalheCargasV48;
            if (adicionadasAoCircuito > 0)
                detalhe += "\n\n" + adicionadasAoCircuito.ToString(CultureInfo.InvariantCulture) +
                           " luminária(s) que estavam sem circuito assumiram automaticamente o circuito " + (grupo.Circuito ?? "-") + ".";
            if (!circuitosOk && !string.IsNullOrWhiteSpace(conflitosCircuito))
                detalhe += "\n\nAtenção: " + conflitosCircuito;
            // Simple groups are told their switch will be prepared automatically. Other groups are
            // sent to Revit's native Select Switch flow and then back to the assistant.
            if (grupo.SelecaoManualLuminariasSimples)
                detalhe += "\n\nO BELRAVEL vai preparar automaticamente o interruptor simples deste grupo. Depois conclua no Revit: Interruptor > Selecionar chave e clique nesse mesmo interruptor.";
            else
                detalhe += "\n\nAgora use apenas o fluxo nativo do Revit: Interruptor > Selecionar chave e clique na tecla física desejada. Depois volte ao assistente e clique em Próximo (ou Concluir, se for a última etapa).";
            return true;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Esc during the pick ends here. The group is restored by the finally block because
            // nothing was committed.
            detalhe = "Seleção cancelada.";
            return false;
        }
        catch (Exception ex)
        {
            // Any other exception is reported with its message, and the group is restored the same
            // way.
            detalhe = "Falha ao selecionar luminárias: " + ex.Message;
            return false;
        }
        finally
        {
            // Runs on every exit path. It skips only when the commit step was reached or the
            // snapshot was never taken because the guard failed first.
            if (!selecaoAplicadaV48 && restaurarGrupoV48 != null)
                restaurarGrupoV48();
        }
    }

    /// <summary>
    /// Writes one sanitized command ID onto a single key through three routes. Success is decided
    /// only by reading the ID back afterwards, not by which write calls appeared to succeed.
    /// </summary>
    private bool BelravelV6134GravarIdSomenteNaTeclaSelecionada(Element tecla, string idComando, out string detalhe)
    {
        detalhe = string.Empty;
        try
        {
            if (tecla == null)
            {
                detalhe = "Tecla inválida.";
                return false;
            }

            // The ID is sanitized once, and the same value is written everywhere and compared at
            // the end. A blank result fails before anything is written.
            string idSanitizado = CmdCircuitarAmbiente.BelravelSanitizarIdComando(idComando);
            if (string.IsNullOrWhiteSpace(idSanitizado))
            {
                detalhe = "ID de comando vazio.";
                return false;
            }

            // These counters are shared by reference with the helper writers. The method's result
            // does not depend on them.
            int reflectionOk = 0;
            int reflectionFail = 0;

            // Caminho principal encontrado em diagnostico da tecla fisica:
            // * > Dados de Tipo do sistema eletrico > Switch ID = SWITCH.POWERING.2
            // Na instancia da tecla, o nativo usa o parametro BuiltInParameter ELEM_PARAM_CONTROLLED_ID.
            try
            {
                // The native route sets ELEM_PARAM_CONTROLLED_ID only when it exists, is writable
                // and stores a string. A matching read-back, ignoring case, counts as one success.
                Parameter nativo = tecla.get_Parameter(BuiltInParameter.ELEM_PARAM_CONTROLLED_ID);
                if (nativo != null && !nativo.IsReadOnly && nativo.StorageType == StorageType.String)
                {
                    nativo.Set(idSanitizado);
                    string lido = CmdCircuitarAmbiente.BelravelSanitizarIdComando(nativo.AsString());
                    if (string.Equals(lido, idSanitizado, StringComparison.OrdinalIgnoreCase))
                    {
                        reflectionOk++;
                    }
                }
            }
            catch
            {
            }

            // Parâmetros de compatibilidade/passagem: mesmo quando Switch ID nativo já é suficiente,
            // deixamos esses campos coerentes para facilitar a triagem do JSON.
            CmdCircuitarAmbiente.AplicarParametroTexto(
                tecla,
                new[]
                {
                    "Interruptor_ID do comando", "Interruptor_Id do comando", "Interruptor_ID Comando",
                    "Interruptor_ID da tecla", "Interruptor_Tecla ID", "Interruptor_ID do interruptor",
                    "Interruptor_Switch ID", "Interruptor_Command ID", "Interruptor_Control ID"
                },
                idSanitizado,
                ref reflectionOk,
                ref reflectionFail);

            // Backup antigo por SharedParameters, caso o ambiente esteja usando parâmetro compartilhado
            // de vínculo nativo no lugar do ELEM_PARAM_CONTROLLED_ID.
            CircuitarDispositivoItem item = new CircuitarDispositivoItem();
            // The shared-parameter route goes through a device item marked with the key's integer
            // id, the sanitized ID and the "Comando" role.
            item.ElementIdInt = BelravelIdInt(tecla.Id);
            item.IdComando = idSanitizado;
            item.FuncaoCircuito = "Comando";
            CmdCircuitarAmbiente.AplicarIdComando(tecla, item, ref reflectionOk, ref reflectionFail);

            // Regenerating before the reads lets them see the values just written. A failure here
            // is ignored.
            try { tecla.Document.Regenerate(); } catch { }

            // Read-back cascade: the native Switch ID first, then the named text parameters, then
            // the general ID reader. Each later source is consulted only while the result is still
            // blank.
            string lidoNativo = CmdCircuitarAmbiente.BelravelSanitizarIdComando(CmdCircuitarAmbiente.LerIdComandoNativoRevit(tecla));
            if (string.IsNullOrWhiteSpace(lidoNativo))
            {
                string lidoCompat = CmdCircuitarAmbiente.LerParametroTexto(
                    tecla,
                    new[]
                    {
                        "Interruptor_ID do comando", "Interruptor_Id do comando", "Interruptor_ID Comando",
                        "Interruptor_ID da tecla", "Interruptor_Tecla ID", "Interruptor_ID do interruptor",
                        "Interruptor_Switch ID", "Interruptor_Command ID", "Interruptor_Control ID"
                    });
                lidoNativo = CmdCircuitarAmbiente.BelravelSanitizarIdComando(lidoCompat);
            }

            if (string.IsNullOrWhiteSpace(lidoNativo))
                lidoNativo = CmdCircuitarAmbiente.BelravelSanitizarIdComando(CmdCircuitarAmbiente.LerIdComando(tecla));

            // The result is a case-insensitive comparison of whichever value was read first with
            // the sanitized ID. A mismatch, or nothing readable, fails with a warning not to
            // proceed to the native link.
            if (!string.Equals(lidoNativo, idSanitizado, StringComparison.OrdinalIgnoreCase))
            {
                detalhe = "O BELRAVEL selecionou a tecla, mas não conseguiu gravar o ID " + idSanitizado + " nela. Não prossiga para o vínculo nativo.";
                return false;
            }

            detalhe = "Tecla preparada com ID " + idSanitizado + ".";
            return true;
        }
        catch (Exception ex)
        {
            // Any exception outside the guarded writes fails the preparation with its message.
            // Nothing already written is undone here.
            detalhe = "Falha ao preparar a tecla: " + ex.Message;
            return false;
        }
    }

}
}
}
