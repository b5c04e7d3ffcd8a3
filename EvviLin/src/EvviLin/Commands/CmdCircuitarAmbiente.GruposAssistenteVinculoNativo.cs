/*
 * Builds the list of link groups that the assistant offers for tying lighting commands (switches)
 * to luminaires through a native command id stored on Revit elements. One method makes three
 * passes over the same item list. The first handles hosts that carry several command ids. The
 * second handles parallel/intermediate commands on hosts the first pass did not claim. The third
 * groups the remaining items by command id, room and circuit. The first two passes record the
 * hosts they used, and later passes read those sets to leave such hosts out, so the order of the
 * passes matters. The result is sorted and its candidate elements are logged before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
/// <summary>
/// Returns an empty list when doc or itens is null or itens is empty. Otherwise each failure inside
/// a host, branch, group or item is swallowed, so one bad element drops only its own contribution.
/// A group is returned only when it has at least one switch entry and at least one luminaire entry,
/// but the lists checked differ by pass: candidate lists in the first pass, InterruptorIds plus
/// candidate luminaires in the second, and LuminariaIds or a manual-selection candidate list in the
/// third.
/// </summary>
private static List<AssistenteGrupoVinculoNativo> CriarGruposAssistenteVinculoNativoRevit(
    Document doc,
    List<CircuitarDispositivoItem> itens)
{
    // Declared outside the try so that groups already built survive an exception in a later pass
    // and still reach the sorting and diagnostics below.
    var candidatos = new List<AssistenteGrupoVinculoNativo>();

    try
    {
        // This early return skips the sort and diagnostics, which would have nothing to process
        // anyway.
        if (doc == null || itens == null || itens.Count == 0)
            return candidatos;

        // Filled by the first pass with hosts holding more than one command id. The second pass
        // skips these hosts, and the same-id switch count in the third pass ignores them. Host
        // keys of zero or less are never added.
        var hostsMultitecla = new HashSet<int>();
        // Lighting commands with a positive element id; this list feeds both the multi-key pass
        // and the parallel pass.
        var itensComandos = itens
            .Where(x => x != null)
            .Where(CircuitarDispositivo_EhParaAssistente)
            .Where(ItemEhComandoDeIluminacao)
            .Where(x => x.ElementIdInt > 0)
            .ToList();

        // Groups commands by the physical host returned by BelravelHostFisicoComandoAssistente, so
        // several command entries on one host end up in one group.
        var gruposPorHostMultitecla = itensComandos
            .GroupBy(x => BelravelHostFisicoComandoAssistente(x))
            .ToList();

        foreach (var grupoHost in gruposPorHostMultitecla)
        {
            try
            {
                // Keeps one item per element id, since the same element may appear more than once
                // in itens.
                var itensHost = grupoHost
                    .GroupBy(x => x.ElementIdInt)
                    .Select(x => x.First())
                    .ToList();
                // Distinct sanitized command ids on this host, with blanks dropped, compared and
                // sorted without regard to case. For example, a host with "B", "a" and "A" keeps
                // the first of the case-equal pair and yields ["a", "B"], which gives two
                // branches.
                var idsComandoNoHost = itensHost
                    .Select(x => BelravelSanitizarIdComando(x.IdComando))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (idsComandoNoHost.Count <= 1)
                    continue; // 1 comando por host é responsabilidade do botão simples, não do novo assistente.

                // A host key of zero or less still produces branches here but is not recorded in
                // hostsMultitecla.
                int hostIdInt = grupoHost.Key;
                if (hostIdInt > 0)
                    hostsMultitecla.Add(hostIdInt);

                // Room, circuit and panel of the first deduplicated item stand for the whole host,
                // and every branch of this host copies these values.
                var referenciaHost = itensHost.FirstOrDefault();
                string ambienteRef = referenciaHost == null ? string.Empty : (referenciaHost.Ambiente ?? string.Empty).Trim();
                string circuitoRef = referenciaHost == null ? string.Empty : NormalizarCircuitoParaComparacao(referenciaHost.Circuito);
                string qdcRef = referenciaHost == null ? string.Empty : (referenciaHost.Qdc ?? string.Empty).Trim();

                // Luminaire-side items are chosen only by matching the panel (Qdc) against the
                // reference, trimmed and case-insensitive; room and circuit are not compared in
                // this pass. This uses BotaoSimples_ItemEhIluminacao, a different test from the
                // ItemEhIluminacao used by the later passes.
                var itensIluminacaoDireta = itens
                    .Where(x => x != null)
                    .Where(CircuitarDispositivo_EhParaAssistente)
                    .Where(BotaoSimples_ItemEhIluminacao)
                    .Where(x => x.ElementIdInt > 0)
                    .Where(x => string.Equals((x.Qdc ?? string.Empty).Trim(), qdcRef, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(x => x.ElementIdInt)
                    .Select(x => x.First())
                    .ToList();

                // Without any luminaire on the same panel, no branch of this host could gain
                // candidate luminaires, so the whole host is skipped.
                if (itensIluminacaoDireta.Count <= 0)
                    continue;

                // Uma ramificação por ID de comando, todas pertencentes ao mesmo host físico.
                foreach (var idComandoRamificacao in idsComandoNoHost)
                {
                    try
                    {
                        // Items whose own sanitized id equals this branch id; they are used only
                        // to decide ParaleloIntermediario.
                        var itensRamificacao = itensHost
                            .Where(x => string.Equals(
                                BelravelSanitizarIdComando(x.IdComando),
                                idComandoRamificacao,
                                StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        // Every branch of a multi-key host shares HostFisicoId, room, circuit and
                        // panel, and differs only in IdComando and ParaleloIntermediario.
                        var grupoRamificacao = new AssistenteGrupoVinculoNativo
                        {
                            Multitecla = true,
                            IdComando = idComandoRamificacao,
                            HostFisicoId = hostIdInt,
                            ParaleloIntermediario = itensRamificacao.Count > 0 && itensRamificacao.Any(BelravelItemEhComandoParaleloOuIntermediario),
                            Ambiente = ambienteRef,
                            Circuito = circuitoRef,
                            Qdc = qdcRef
                        };

                        // Adds every switch of the host, not only those with this branch's id, to
                        // the branch's description and candidate lists, skipping elements no
                        // longer in the document. Duplicates are avoided by case-insensitive
                        // description text and by ElementId integer value.
                        foreach (var item in itensHost)
                        {
                            try
                            {
                                var eid = CriarElementIdCompat(item.ElementIdInt);
                                if (doc.GetElement(eid) == null)
                                    continue;
                                // The description reads "Id 123" or "Id 123 - <FamiliaTipo>", with
                                // the number formatted invariantly so it never gets digit
                                // grouping.
                                var desc = "Id " + item.ElementIdInt.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                if (!string.IsNullOrWhiteSpace(item.FamiliaTipo))
                                    desc += " - " + item.FamiliaTipo;
                                if (!grupoRamificacao.InterruptoresProvaveis.Any(x => string.Equals(x, desc, StringComparison.OrdinalIgnoreCase)))
                                    grupoRamificacao.InterruptoresProvaveis.Add(desc);
                                if (!grupoRamificacao.InterruptoresCandidatosIds.Any(x => x != null && x.IntegerValue == eid.IntegerValue))
                                    grupoRamificacao.InterruptoresCandidatosIds.Add(eid);
                            }
                            catch { }
                        }

                        foreach (var itemCandidato in itensIluminacaoDireta)
                        {
                            try
                            {
                                if (itemCandidato == null || itemCandidato.ElementIdInt <= 0)
                                    continue;

                                var eid = CriarElementIdCompat(itemCandidato.ElementIdInt);
                                var eleCandidato = doc.GetElement(eid);
                                // Only elements that still exist and pass ElementoEhLuminariaReal
                                // can be offered.
                                if (eleCandidato == null || !ElementoEhLuminariaReal(eleCandidato))
                                    continue;

                                // Reads the native command id stored on the luminaire and reduces
                                // it to its logical command id.
                                var idComandoNaLuminaria = BelravelExtrairIdComandoLogicoDoSwitchIdNativo(LerIdComandoNativoRevit(eleCandidato));
                                // A luminaire with no logical command yet is always accepted. One
                                // that already has a command is accepted only when the branch is
                                // parallel/intermediate and the ids match after sanitizing. For
                                // example, a luminaire holding "l2" is accepted by a parallel
                                // branch "L2" but rejected by a non-parallel one.
                                bool aceitaLuminaria = string.IsNullOrWhiteSpace(idComandoNaLuminaria);
                                if (!aceitaLuminaria && grupoRamificacao.ParaleloIntermediario)
                                    aceitaLuminaria = string.Equals(
                                        BelravelSanitizarIdComando(idComandoNaLuminaria),
                                        BelravelSanitizarIdComando(idComandoRamificacao),
                                        StringComparison.OrdinalIgnoreCase);

                                if (aceitaLuminaria && !grupoRamificacao.LuminariasCandidatasIds.Any(x => x.IntegerValue == eid.IntegerValue))
                                    grupoRamificacao.LuminariasCandidatasIds.Add(eid);
                            }
                            catch
                            {
                            }
                        }

                        // A branch is kept only when it has both candidate luminaires and
                        // candidate switches.
                        if (grupoRamificacao.LuminariasCandidatasIds.Count > 0 && grupoRamificacao.InterruptoresCandidatosIds.Count > 0)
                            candidatos.Add(grupoRamificacao);
                    }
                    catch
                    {
                        // Ignora ramificações problemáticas sem afetar as demais.
                    }
                }
            }
            catch
            {
                // Ignora hosts problemáticos sem afetar os demais.
            }
        }

        // Records the hosts taken by this pass even when their group ends up rejected; the third
        // pass leaves every item on these hosts out of its grouping.
        var hostsParaleloAssistente = new HashSet<int>();
        // Parallel/intermediate commands whose host was not already claimed as multi-key.
        var gruposParalelosPorHost = itensComandos
            .Where(BelravelItemEhComandoParaleloOuIntermediario)
            .Where(x => !hostsMultitecla.Contains(BelravelHostFisicoComandoAssistente(x)))
            .ToList();

        // Host keys of zero or less are left out, so commands without a resolvable host never form
        // a group here.
        foreach (var grupoParalelo in gruposParalelosPorHost.GroupBy(BelravelHostFisicoComandoAssistente).Where(x => x.Key > 0))
        {
            try
            {
                int hostFisicoParalelo = grupoParalelo.Key;
                hostsParaleloAssistente.Add(hostFisicoParalelo);
                var itensParaleloHost = grupoParalelo.ToList();
                // The first command on the host supplies the group's command id, room, circuit and
                // panel. If the host's commands carry different ids, only that first one is used
                // to mark linked luminaires below.
                var referenciaParalelo = itensParaleloHost.FirstOrDefault();
                if (referenciaParalelo == null)
                    continue;

                var gParalelo = new AssistenteGrupoVinculoNativo
                {
                    Multitecla = false,
                    ParaleloIntermediario = true,
                    HostFisicoId = hostFisicoParalelo,
                    IdComando = BelravelSanitizarIdComando(referenciaParalelo.IdComando),
                    Ambiente = (referenciaParalelo.Ambiente ?? string.Empty).Trim(),
                    Circuito = NormalizarCircuitoParaComparacao(referenciaParalelo.Circuito),
                    Qdc = (referenciaParalelo.Qdc ?? string.Empty).Trim()
                };

                // Each existing command element goes into both InterruptorIds and
                // InterruptoresCandidatosIds, so the group holds it as a fixed switch and as a
                // selectable one.
                foreach (var itemParalelo in itensParaleloHost)
                {
                    try
                    {
                        if (itemParalelo == null || itemParalelo.ElementIdInt <= 0)
                            continue;

                        var eidParalelo = CriarElementIdCompat(itemParalelo.ElementIdInt);
                        if (doc.GetElement(eidParalelo) == null)
                            continue;

                        var descParalelo = "Id " + itemParalelo.ElementIdInt.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        if (!string.IsNullOrWhiteSpace(itemParalelo.FamiliaTipo))
                            descParalelo += " - " + itemParalelo.FamiliaTipo;

                        if (!gParalelo.InterruptoresProvaveis.Any(x => string.Equals(x, descParalelo, StringComparison.OrdinalIgnoreCase)))
                            gParalelo.InterruptoresProvaveis.Add(descParalelo);

                        // O BELRAVEL_Switch atual já classifica o item Paralelo/Intermediário como interruptor/comando.
                        // Portanto SWITCH_INTER é comando real; o aviso antigo gerava mensagem errada no assistente.
                        if (!gParalelo.InterruptorIds.Any(x => x.IntegerValue == eidParalelo.IntegerValue))
                            gParalelo.InterruptorIds.Add(eidParalelo);

                        if (!gParalelo.InterruptoresCandidatosIds.Any(x => x.IntegerValue == eidParalelo.IntegerValue))
                            gParalelo.InterruptoresCandidatosIds.Add(eidParalelo);
                    }
                    catch { }
                }

                // Luminaires are matched against the group by room and normalized circuit, both
                // case-insensitive, not by panel; duplicates by element id are dropped.
                foreach (var itemLuzParalelo in itens
                    .Where(x => x != null)
                    .Where(CircuitarDispositivo_EhParaAssistente)
                    .Where(ItemEhIluminacao)
                    .Where(x => x.ElementIdInt > 0)
                    .Where(x => string.Equals((x.Ambiente ?? string.Empty).Trim(), gParalelo.Ambiente, StringComparison.OrdinalIgnoreCase))
                    .Where(x => string.Equals(NormalizarCircuitoParaComparacao(x.Circuito), gParalelo.Circuito, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(x => x.ElementIdInt)
                    .Select(x => x.First())
                    .ToList())
                {
                    try
                    {
                        var eidLuz = CriarElementIdCompat(itemLuzParalelo.ElementIdInt);
                        var eleLuz = doc.GetElement(eidLuz);
                        if (eleLuz == null || !ElementoEhLuminariaReal(eleLuz))
                            continue;

                        // Every real luminaire in the room and circuit becomes a candidate,
                        // whether or not it already carries a command.
                        if (!gParalelo.LuminariasCandidatasIds.Any(x => x.IntegerValue == eidLuz.IntegerValue))
                            gParalelo.LuminariasCandidatasIds.Add(eidLuz);

                        // A luminaire whose stored logical command matches the group's id is also
                        // listed in LuminariaIds. A blank group id never matches, so LuminariaIds
                        // stays empty for such a group.
                        var idComandoNaLuz = BelravelExtrairIdComandoLogicoDoSwitchIdNativo(LerIdComandoNativoRevit(eleLuz));
                        if (!string.IsNullOrWhiteSpace(gParalelo.IdComando) &&
                            string.Equals(BelravelSanitizarIdComando(idComandoNaLuz), BelravelSanitizarIdComando(gParalelo.IdComando), StringComparison.OrdinalIgnoreCase) &&
                            !gParalelo.LuminariaIds.Any(x => x.IntegerValue == eidLuz.IntegerValue))
                            gParalelo.LuminariaIds.Add(eidLuz);
                    }
                    catch { }
                }

                // The group needs at least one existing switch and one candidate luminaire;
                // LuminariaIds may be empty.
                if (gParalelo.InterruptorIds.Count > 0 && gParalelo.LuminariasCandidatasIds.Count > 0)
                    candidatos.Add(gParalelo);
            }
            catch
            {
            }
        }

        // Third pass: every item with a non-blank sanitized command id, switch or luminaire, is
        // grouped by command id, trimmed room and normalized circuit. Items on hosts claimed by
        // the parallel pass are excluded; hosts from the multi-key pass are not. The anonymous key
        // compares its three strings by exact equality, unlike the case-insensitive comparisons
        // used elsewhere.
        var gruposPorComandoNoMesmoHost = itens
            .Where(x => x != null && CircuitarDispositivo_EhParaAssistente(x) && x.ElementIdInt > 0)
            .Where(x => !string.IsNullOrWhiteSpace(BelravelSanitizarIdComando(x.IdComando)))
            .Where(x => !hostsParaleloAssistente.Contains(BelravelHostFisicoComandoAssistente(x)))
            .GroupBy(x => new
            {
                IdComando = BelravelSanitizarIdComando(x.IdComando),
                Ambiente = (x.Ambiente ?? string.Empty).Trim(),
                Circuito = NormalizarCircuitoParaComparacao(x.Circuito)
            })
            .OrderBy(x => x.Key.Ambiente)
            .ThenBy(x => x.Key.Circuito)
            .ThenBy(x => x.Key.IdComando)
            .ToList();

        foreach (var grupo in gruposPorComandoNoMesmoHost)
        {
            try
            {
                // The group is split into distinct switches and distinct luminaires by element id.
                var comandosDoGrupo = grupo.Where(x => x != null).ToList();

                var comandosDistintos = comandosDoGrupo
                    .Where(ItemEhComandoDeIluminacao)
                    .GroupBy(x => x.ElementIdInt)
                    .Select(x => x.First())
                    .ToList();

                var luminariasDistintas = comandosDoGrupo
                    .Where(ItemEhIluminacao)
                    .GroupBy(x => x.ElementIdInt)
                    .Select(x => x.First())
                    .ToList();

                // Switches grouped by physical host, ignoring host keys of zero or less.
                var comandosPorHost = comandosDistintos
                    .GroupBy(BelravelHostFisicoComandoAssistente)
                    .Where(x => x.Key > 0)
                    .ToList();

                // Quando o mesmo comando lógico aparece em VÁRIOS HOSTS FÍSICOS diferentes e todos são
                // paralelos/intermediários, abre um assistente separado por host físico.
                if (comandosPorHost.Count > 1 && comandosDistintos.Count > 1 && comandosDistintos.All(BelravelItemEhComandoParaleloOuIntermediario))
                {
                    // Each host becomes its own parallel group carrying the shared command id,
                    // room and circuit, without a Qdc. For example, "L1" in room "Sala" and
                    // circuit "C1", with parallel switches on hosts 10 and 20, gives two groups
                    // that are offered the same luminaires.
                    foreach (var grupoHostComando in comandosPorHost)
                    {
                        try
                        {
                            var gParaleloManual = new AssistenteGrupoVinculoNativo
                            {
                                Multitecla = false,
                                ParaleloIntermediario = true,
                                HostFisicoId = grupoHostComando.Key,
                                IdComando = grupo.Key.IdComando,
                                Ambiente = grupo.Key.Ambiente,
                                Circuito = grupo.Key.Circuito
                            };

                            foreach (var itemComando in grupoHostComando)
                            {
                                try
                                {
                                    if (itemComando == null || itemComando.ElementIdInt <= 0)
                                        continue;

                                    var eidComando = CriarElementIdCompat(itemComando.ElementIdInt);
                                    if (doc.GetElement(eidComando) == null)
                                        continue;

                                    var descComando = "Id " + itemComando.ElementIdInt.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                    if (!string.IsNullOrWhiteSpace(itemComando.FamiliaTipo))
                                        descComando += " - " + itemComando.FamiliaTipo;

                                    if (!gParaleloManual.InterruptoresProvaveis.Any(x => string.Equals(x, descComando, StringComparison.OrdinalIgnoreCase)))
                                        gParaleloManual.InterruptoresProvaveis.Add(descComando);

                                    if (!gParaleloManual.InterruptorIds.Any(x => x.IntegerValue == eidComando.IntegerValue))
                                        gParaleloManual.InterruptorIds.Add(eidComando);
                                }
                                catch { }
                            }

                            // A host whose command elements have all vanished from the document
                            // yields no group.
                            if (gParaleloManual.InterruptorIds.Count == 0)
                                continue;

                            foreach (var itemLuz in luminariasDistintas)
                            {
                                try
                                {
                                    if (itemLuz == null || itemLuz.ElementIdInt <= 0)
                                        continue;

                                    var eidLuz = CriarElementIdCompat(itemLuz.ElementIdInt);
                                    var eleLuz = doc.GetElement(eidLuz);
                                    if (eleLuz == null || !ElementoEhLuminariaReal(eleLuz))
                                        continue;

                                    // A luminaire is left out only when its stored native id,
                                    // trimmed, already equals the group id and
                                    // BelravelInterruptorPossuiSwitchIdNativoEsperado reports the
                                    // expected id on this host's switches, so the link already
                                    // exists on both sides. The raw stored value is compared here,
                                    // not the extracted logical id.
                                    if (string.Equals((LerIdComandoNativoRevit(eleLuz) ?? string.Empty).Trim(), grupo.Key.IdComando, StringComparison.OrdinalIgnoreCase) &&
                                        BelravelInterruptorPossuiSwitchIdNativoEsperado(doc, gParaleloManual.InterruptorIds, grupo.Key.IdComando))
                                        continue;

                                    if (!gParaleloManual.LuminariaIds.Any(x => x.IntegerValue == eidLuz.IntegerValue))
                                        gParaleloManual.LuminariaIds.Add(eidLuz);
                                }
                                catch { }
                            }

                            // Requires luminaires to link plus a switch description;
                            // InterruptoresCandidatosIds stays empty for these groups.
                            if (gParaleloManual.LuminariaIds.Count > 0 && gParaleloManual.InterruptoresProvaveis.Count > 0)
                                candidatos.Add(gParaleloManual);
                        }
                        catch
                        {
                        }
                    }

                    // Once the per-host path has run, the single-group path below is skipped for
                    // this key.
                    continue;
                }

                // Single-group path for a command id that is not split across several parallel
                // hosts; ParaleloIntermediario and HostFisicoId are not set.
                AssistenteGrupoVinculoNativo gManual;
                gManual = new AssistenteGrupoVinculoNativo
                {
                    Multitecla = false,
                    IdComando = grupo.Key.IdComando,
                    Ambiente = grupo.Key.Ambiente,
                    Circuito = grupo.Key.Circuito
                };

                // The panel is taken from the first distinct switch. With no switch in the group
                // Qdc is left unset, and the comparisons below treat null as an empty string.
                var comandoReferenciaSimples = comandosDistintos.FirstOrDefault();
                if (comandoReferenciaSimples != null)
                    gManual.Qdc = (comandoReferenciaSimples.Qdc ?? string.Empty).Trim();

                // True when more than one distinct switch element outside multi-key hosts carries
                // this sanitized id on the same panel, regardless of room or circuit. Only then
                // are free luminaires offered for manual choice below.
                bool variosComandosMesmoId = itens
                    .Where(x => x != null && CircuitarDispositivo_EhParaAssistente(x) && ItemEhComandoDeIluminacao(x) && x.ElementIdInt > 0)
                    .Where(x => !hostsMultitecla.Contains(BelravelHostFisicoComandoAssistente(x)))
                    .Where(x => string.Equals(BelravelSanitizarIdComando(x.IdComando), grupo.Key.IdComando, StringComparison.OrdinalIgnoreCase))
                    .Where(x => string.Equals((x.Qdc ?? string.Empty).Trim(), (gManual.Qdc ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                    .GroupBy(x => x.ElementIdInt)
                    .Select(x => x.First())
                    .ToList()
                    .Count > 1;

                // Walks the group's raw items, including duplicates; the element-id checks keep
                // the lists unique.
                foreach (var item in grupo)
                {
                    try
                    {
                        if (item == null || item.ElementIdInt <= 0)
                            continue;

                        var eidItem = CriarElementIdCompat(item.ElementIdInt);
                        var eleItem = doc.GetElement(eidItem);
                        if (eleItem == null)
                            continue;

                        // Real luminaires already holding exactly this command id (trimmed,
                        // case-insensitive) are skipped as already linked, and the rest become
                        // LuminariaIds. An item typed as lighting that fails
                        // ElementoEhLuminariaReal falls through to the switch test.
                        if (ItemEhIluminacao(item) && ElementoEhLuminariaReal(eleItem))
                        {
                            if (string.Equals((LerIdComandoNativoRevit(eleItem) ?? string.Empty).Trim(), grupo.Key.IdComando, StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (!gManual.LuminariaIds.Any(x => x.IntegerValue == eidItem.IntegerValue))
                                gManual.LuminariaIds.Add(eidItem);
                        }
                        else if (ItemEhComandoDeIluminacao(item))
                        {
                            // Uses the same "Id n - FamiliaTipo" description as the other passes.
                            var desc = "Id " + item.ElementIdInt.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            if (!string.IsNullOrWhiteSpace(item.FamiliaTipo))
                                desc += " - " + item.FamiliaTipo;

                            if (!gManual.InterruptoresProvaveis.Any(x => string.Equals(x, desc, StringComparison.OrdinalIgnoreCase)))
                                gManual.InterruptoresProvaveis.Add(desc);

                            if (!gManual.InterruptorIds.Any(x => x.IntegerValue == eidItem.IntegerValue))
                                gManual.InterruptorIds.Add(eidItem);
                        }
                    }
                    catch { }
                }

                // Fallback when nothing is left to link directly. It runs only when several
                // switches share the id and at least one switch was found in this group.
                if (gManual.LuminariaIds.Count == 0 && variosComandosMesmoId && gManual.InterruptoresProvaveis.Count > 0)
                {
                    // Free luminaires come from the whole item list, filtered by this group's
                    // room, circuit and panel and deduplicated by element id.
                    foreach (var itemLuzLivre in itens
                        .Where(x => x != null && CircuitarDispositivo_EhParaAssistente(x) && ItemEhIluminacao(x) && x.ElementIdInt > 0)
                        .Where(x => string.Equals((x.Ambiente ?? string.Empty).Trim(), grupo.Key.Ambiente, StringComparison.OrdinalIgnoreCase))
                        .Where(x => string.Equals(NormalizarCircuitoParaComparacao(x.Circuito), grupo.Key.Circuito, StringComparison.OrdinalIgnoreCase))
                        .Where(x => string.Equals((x.Qdc ?? string.Empty).Trim(), (gManual.Qdc ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                        .GroupBy(x => x.ElementIdInt)
                        .Select(x => x.First())
                        .ToList())
                    {
                        try
                        {
                            var eidLuz = CriarElementIdCompat(itemLuzLivre.ElementIdInt);
                            var eleLuz = doc.GetElement(eidLuz);
                            if (eleLuz == null || !ElementoEhLuminariaReal(eleLuz))
                                continue;

                            // Somente luminárias ainda sem comando nativo entram para seleção manual.
                            if (!string.IsNullOrWhiteSpace(BelravelSanitizarIdComando(BelravelExtrairIdComandoLogicoDoSwitchIdNativo(LerIdComandoNativoRevit(eleLuz)))))
                                continue;

                            if (!gManual.LuminariasCandidatasIds.Any(x => x.IntegerValue == eidLuz.IntegerValue))
                                gManual.LuminariasCandidatasIds.Add(eidLuz);
                        }
                        catch { }
                    }

                    // Turning on manual selection also copies the group's switches into
                    // InterruptoresCandidatosIds, so the switch side is selectable too.
                    if (gManual.LuminariasCandidatasIds.Count > 0)
                    {
                        gManual.SelecaoManualLuminariasSimples = true;
                        foreach (var idInterruptor in gManual.InterruptorIds ?? new List<ElementId>())
                        {
                            if (!gManual.InterruptoresCandidatosIds.Any(x => x.IntegerValue == idInterruptor.IntegerValue))
                                gManual.InterruptoresCandidatosIds.Add(idInterruptor);
                        }
                    }
                }

                if (gManual.InterruptoresProvaveis.Count > 0)
                {
                    // Because && binds tighter than ||, the group is accepted when it has direct
                    // luminaires, or when manual selection is on and there are candidates.
                    if (gManual.LuminariaIds.Count > 0 || gManual.SelecaoManualLuminariasSimples && gManual.LuminariasCandidatasIds.Count > 0)
                        candidatos.Add(gManual);
                }
            }
            catch
            {
            }
        }
    }
    catch
    {
    }

    // The final order is room, then circuit, then command id, all ordinal and case-insensitive,
    // whichever pass produced the group.
    var retornoCandidatosAssistente = candidatos
        .OrderBy(x => x.Ambiente, StringComparer.OrdinalIgnoreCase)
        .ThenBy(x => x.Circuito, StringComparer.OrdinalIgnoreCase)
        .ThenBy(x => x.IdComando, StringComparer.OrdinalIgnoreCase)
        .ToList();

    // Only the candidate lists are logged, not LuminariaIds or InterruptorIds. Third-pass groups
    // without manual selection therefore log nothing.
    foreach (var grupoDiagnostico in retornoCandidatosAssistente)
    {
        foreach (var eidLuz in grupoDiagnostico.LuminariasCandidatasIds ?? new List<ElementId>())
        {
            try
            {
                var eleLuz = doc.GetElement(eidLuz);
                // Each call gets a fixed tag, the element (null when GetElement finds none) and a
                // summary from BelravelDiagResumoGrupoParalelo. A logging failure for one element
                // is ignored.
                BelravelDiagIdComandoV48(
                    "GRUPO_CRIADO_LUMINARIA_CANDIDATA",
                    doc,
                    eleLuz,
                    null,
                    BelravelDiagResumoGrupoParalelo(grupoDiagnostico));
            }
            catch
            {
            }
        }

        foreach (var eidInt in grupoDiagnostico.InterruptoresCandidatosIds ?? new List<ElementId>())
        {
            try
            {
                var eleInt = doc.GetElement(eidInt);
                BelravelDiagIdComandoV48(
                    "GRUPO_CRIADO_INTERRUPTOR_CANDIDATO",
                    doc,
                    eleInt,
                    null,
                    BelravelDiagResumoGrupoParalelo(grupoDiagnostico));
            }
            catch
            {
            }
        }
    }

    // The same sorted list that was logged is returned to the caller.
    return retornoCandidatosAssistente;
}
        }
}
