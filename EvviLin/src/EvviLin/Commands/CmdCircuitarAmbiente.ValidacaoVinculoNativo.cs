using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Decides whether a wizard group's native switch link is complete and returns true or
        /// false, with a user-facing message in detalhe. It first logs diagnostic snapshots and
        /// then takes one of three paths: a logical-only additional parallel point, a multi-key
        /// group, or a single command compared literally. The multi-key path may rewrite
        /// grupo.IdComando, set SelecaoInterruptorConfirmada and append matching candidates to
        /// grupo.InterruptorIds, so callers see the group changed on success. An exception that
        /// escapes the inner catches gives a false result with its message.
        /// </summary>
        private static bool ValidarGrupoVinculoNativoRevit(
            Document doc,
            AssistenteGrupoVinculoNativo grupo,
            out string detalhe)
        {
            // Because detalhe is set first, it is never left unset on any return path; each later
            // return overwrites it with its own message.
            detalhe = string.Empty;

            try
            {
                // Diagnostics run only when both inputs exist and never change the result. Each
                // lookup and log call is wrapped, so a failing log cannot abort validation.
                if (doc != null && grupo != null)
                {
                    try
                    {
                        foreach (ElementId idInterr in grupo.InterruptorIds ?? new List<ElementId>())
                        {
                            Element eInterr = null;
                            // A failed GetElement leaves eInterr null, but the log call still
                            // runs, so each switch ID produces exactly one entry.
                            try { eInterr = doc.GetElement(idInterr); } catch { }
                            BelravelDiagIdComandoV48("V6136_VALIDACAO_TECLA", doc, eInterr, null, BelravelDiagResumoGrupoParalelo(grupo) + " | SnapshotAntesValidar");
                        }

                        foreach (ElementId idLum in grupo.LuminariaIds ?? new List<ElementId>())
                        {
                            Element eLum = null;
                            try { eLum = doc.GetElement(idLum); } catch { }
                            BelravelDiagIdComandoV48("V6136_VALIDACAO_LUMINARIA", doc, eLum, null, BelravelDiagResumoGrupoParalelo(grupo) + " | SnapshotAntesValidar");
                        }
                    }
                    catch { }

                    // The three ID lists are concatenated, with null lists treated as empty.
                    // Duplicates are removed by integer value, keeping the first occurrence, so an
                    // element that is both a chosen and a candidate switch is logged once under
                    // VALIDACAO_ANTES.
                    foreach (ElementId idDiag in (grupo.LuminariaIds ?? new List<ElementId>()).Concat(grupo.InterruptorIds ?? new List<ElementId>()).Concat(grupo.InterruptoresCandidatosIds ?? new List<ElementId>()).GroupBy(BelravelIdInt).Select(g => g.First()))
                    {
                        try
                        {
                            Element eDiag = doc.GetElement(idDiag);
                            BelravelDiagIdComandoV48("VALIDACAO_ANTES", doc, eDiag, null, BelravelDiagResumoGrupoParalelo(grupo));
                        }
                        catch { }
                    }
                }

                // This check comes after the diagnostics so that even an invalid group leaves a
                // trace. A group with no luminaires can never validate.
                if (doc == null || grupo == null || grupo.LuminariaIds == null || grupo.LuminariaIds.Count == 0)
                {
                    detalhe = "Grupo sem luminárias para validar.";
                    return false;
                }

                if (grupo.VinculoParaleloSomenteLogico)
                {
                    // idsEsperados is the sanitized group command. If it comes out blank there is
                    // nothing to compare against, so validation stops before any switch or
                    // luminaire is inspected.
                    string idsEsperados = BelravelSanitizarIdComando(grupo.IdComando);
                    if (string.IsNullOrWhiteSpace(idsEsperados))
                    {
                        detalhe = "O ponto paralelo adicional está sem ID lógico de origem.";
                        return false;
                    }

                    // V6.5.14: este é um segundo/terceiro ponto físico da MESMA carga.
                    // O Switch System nativo do primeiro ponto NÃO deve ser tocado aqui.
                    // A validação correta é o BELRAVEL confirmar que a tecla escolhida recebeu
                    // o mesmo ID lógico do grupo de origem. Assim, no terceiro travessão,
                    // o sinal no BELRAVEL passa a refletir a origem ↔ travessão original e
                    // depois o travessão intermediário movido posteriormente.
                    if (grupo.InterruptorIds == null || grupo.InterruptorIds.Count == 0 ||
                        !BelravelV6135TeclaPossuiIdLogicoEsperado(doc, grupo.InterruptorIds, idsEsperados))
                    {
                        detalhe =
                            "A tecla paralela adicional ainda não recebeu o ID " + idsEsperados + ". " +
                            "Clique em Selecionar tecla no BELRAVEL e escolha a tecla física deste ponto.";
                        return false;
                    }

                    // Each luminaire's native Switch ID is reduced to its logical part and
                    // sanitized, then compared case-insensitively. For example, a native "1,2GDP1"
                    // yields GDP1 and matches an expected "gdp1". A luminaire whose check throws
                    // is silently left out of the report.
                    var semSwitchIdLum = new List<string>();
                    foreach (ElementId idLum in grupo.LuminariaIds)
                    {
                        try
                        {
                            Element el = doc.GetElement(idLum);
                            if (el == null)
                            {
                                semSwitchIdLum.Add("Luminária " + BelravelIdInt(idLum).ToString(CultureInfo.InvariantCulture) + ": não encontrada.");
                                continue;
                            }

                            string sw = LerIdComandoNativoRevit(el);
                            string swLog = BelravelSanitizarIdComando(BelravelExtrairIdComandoLogicoDoSwitchIdNativo(sw));
                            if (!string.Equals(swLog, idsEsperados, StringComparison.OrdinalIgnoreCase))
                            {
                                semSwitchIdLum.Add("Luminária " + BelravelIdInt(idLum).ToString(CultureInfo.InvariantCulture) +
                                    ": o primeiro vínculo nativo ainda não está confirmado para o comando " + idsEsperados + ".");
                            }
                        }
                        catch { }
                    }

                    // Only the first eight problems are listed, each prefixed with a bullet, under
                    // a message saying the first native link must be finished.
                    if (semSwitchIdLum.Count > 0)
                    {
                        detalhe = "O segundo ponto paralelo está preparado, mas o primeiro vínculo nativo da carga ainda precisa estar concluído.\n\n" +
                            string.Join("\n", semSwitchIdLum.Take(8).Select(x => "• " + x));
                        return false;
                    }

                    // On success only the confirmation flag changes. IdComando and the switch list
                    // stay as they were, because the native system remains with the first physical
                    // point.
                    grupo.SelecaoInterruptorConfirmada = true;
                    detalhe = "Ponto paralelo adicional confirmado pelo BELRAVEL no comando " + idsEsperados +
                        ". O Switch System nativo permanece no primeiro ponto físico.";
                    return true;
                }

                // Multi-key path: each luminaire's composite native value is reduced to its
                // logical part, and the group passes only when all collected values agree on
                // exactly one ID.
                if (grupo.Multitecla)
                {
                    var semId = new List<string>();
                    var switchIdsNativos = new List<string>();

                    foreach (ElementId idLum in grupo.LuminariaIds)
                    {
                        try
                        {
                            // Invalid IDs are skipped silently rather than reported, so they
                            // neither block the group nor contribute to the agreed ID.
                            if (idLum == null || idLum == ElementId.InvalidElementId)
                                continue;

                            Element el = doc.GetElement(idLum);
                            if (el == null)
                            {
                                semId.Add("Elemento " + BelravelIdInt(idLum).ToString(CultureInfo.InvariantCulture) + ": não encontrado.");
                                continue;
                            }

                            string switchIdRaw = (LerIdComandoNativoRevit(el) ?? string.Empty).Trim();
                            string switchIdLogico = BelravelExtrairIdComandoLogicoDoSwitchIdNativo(switchIdRaw);
                            if (string.IsNullOrWhiteSpace(switchIdLogico))
                            {
                                // V6.5.2: alguns modelos mantêm o Switch System nativo e a tecla
                                // corretos, mas entregam vazio no parâmetro textual Switch ID da
                                // luminária imediatamente após a criação/finalização.
                                // Nesses casos, se houve seleção confirmada de tecla compatível,
                                // a luminária participa do sistema e pode ter o ID lógico gravado
                                // em bind. Se a tecla/sistema não confirmar, bloqueia normalmente.
                                bool sistemaCompartilhado = grupo.InterruptorIds != null &&
                                    grupo.InterruptorIds.Count > 0 &&
                                    BelravelV6135CompartilhaSistemaComandoNativo(doc, idLum, grupo.InterruptorIds);

                                try
                                {
                                    BelravelDiagIdComandoV48(sistemaCompartilhado
                                        ? "V6136_SWITCHID_VAZIO_MAS_SISTEMA_EXISTE"
                                        : "V6136_SWITCHID_VAZIO_SEM_SISTEMA", doc, el, null,
                                        BelravelDiagResumoGrupoParalelo(grupo) + " | SistemaCompartilhado=" + sistemaCompartilhado.ToString());
                                }
                                catch { }

                                // If the luminaire shares a native system with a chosen switch,
                                // the group's own sanitized ID stands in for the empty Switch ID
                                // and still takes part in the agreement check below. If that ID is
                                // blank too, the luminaire falls through to the blocking message.
                                if (sistemaCompartilhado)
                                {
                                    string idEsperado = BelravelSanitizarIdComando(grupo.IdComando);
                                    if (!string.IsNullOrWhiteSpace(idEsperado))
                                    {
                                        // Apenas para a VALIDAÇÃO deste vínculo nativo.
                                        // Não concluímos o assistente e não tocamos em uma carga fora deste sistema.
                                        switchIdsNativos.Add(idEsperado);
                                        continue;
                                    }
                                }

                                semId.Add("Luminária " + BelravelIdInt(idLum).ToString(CultureInfo.InvariantCulture) + ": o Switch System nativo ainda não foi concluído.");
                                continue;
                            }

                            // Non-blank logical IDs are collected as they are; case differences
                            // are collapsed later by the case-insensitive Distinct.
                            switchIdsNativos.Add(switchIdLogico);
                        }
                        catch { }
                    }

                    // O Revit 2026 pode exibir Switch ID como "1,2GDP1".
                    // Por isso, para multitecla/paralelo múltiplo, SwitchID divergente entre as luminárias é bloqueador.
                    var switchIdsDistintos = switchIdsNativos
                        .Where(v => !string.IsNullOrWhiteSpace(v))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // This fails when any luminaire is unresolved, or when no usable ID was
                    // collected at all. The second case arises when every luminaire was skipped as
                    // invalid or threw, and then the bullet list is empty.
                    if (semId.Count > 0 || switchIdsDistintos.Count == 0)
                    {
                        detalhe =
                            "O vínculo nativo ainda não foi concluído para todas as luminárias selecionadas.\n\n" +
                            string.Join("\n", semId.Take(8).Select(x => "• " + x)) +
                            (semId.Count > 8 ? "\n• ..." : string.Empty);
                        return false;
                    }

                    // Two distinct logical IDs, such as GDP1 and GDP2, mean the luminaires are
                    // driven by different keys. Because the comparison ignores case, gdp1 and GDP1
                    // count as one.
                    if (switchIdsDistintos.Count > 1)
                    {
                        detalhe =
                            "As luminárias selecionadas ficaram vinculadas a teclas diferentes no Revit.\n\n" +
                            "Switch IDs encontrados: " + string.Join(", ", switchIdsDistintos) + ".\n\n" +
                            "Todas as luminárias desta etapa precisam ser acionadas pela mesma tecla.";
                        return false;
                    }

                    // The single agreed ID is trimmed and upper-cased, so the stored IdComando and
                    // the candidate comparisons below use one canonical form.
                    string idComandoNativoGrupo = switchIdsDistintos[0].Trim().ToUpperInvariant();

                    // In intermediate mode the chosen switches must already belong to the first
                    // point's system. That holds if any luminaire shares a native system with them
                    // or, failing that, if a chosen switch carries the agreed native Switch ID.
                    if (grupo.ParaleloIntermediario)
                    {
                        bool primeiroPontoJaCompartilhado = grupo.LuminariaIds.Any(idLum =>
                            BelravelV6135CompartilhaSistemaComandoNativo(doc, idLum, grupo.InterruptorIds));

                        if (!primeiroPontoJaCompartilhado)
                        {
                            // V6.9.16: o burro tradicional pode ter SWITCHID interpretado como outro
                            // ID somente por causa do formato textual antigo. Se o primeiro ponto
                            // já está no mesmo Switch System nativo, ele continua válido.
                            primeiroPontoJaCompartilhado = BelravelInterruptorPossuiSwitchIdNativoEsperado(
                                doc,
                                grupo.InterruptorIds,
                                idComandoNativoGrupo);
                        }

                        if (!primeiroPontoJaCompartilhado)
                        {
                            detalhe =
                                "O primeiro ponto deste comando paralelo ainda não foi confirmado no Switch System nativo.\n\n" +
                                "Crie/conclua o Switch System com ESTA tecla e depois clique em Próximo.";
                            return false;
                        }
                    }

                    // Normaliza a decisão interna para o ID nativo realmente gravado/aceito.
                    // Assim, no ponto paralelo adicional, o conjunto inteiro escolhido
                    // pelo usuário replica o mesmo Switch ID do primeiro ponto.
                    grupo.IdComando = idComandoNativoGrupo;
                    // The flag and the rewritten IdComando are set before candidates are searched,
                    // so the group is marked confirmed whether or not any candidate matches.
                    grupo.SelecaoInterruptorConfirmada = true;

                    // When no switch was chosen, each candidate whose reduced native Switch ID
                    // equals the agreed ID is adopted into InterruptorIds. For example, with
                    // agreed ID GDP1, a candidate showing "1,1GDP1" is added.
                    if (grupo.InterruptorIds == null || grupo.InterruptorIds.Count == 0)
                    {
                        foreach (ElementId idCand in grupo.InterruptoresCandidatosIds ?? new List<ElementId>())
                        {
                            try
                            {
                                if (idCand == null || idCand == ElementId.InvalidElementId)
                                    continue;

                                Element cand = doc.GetElement(idCand);
                                if (cand == null)
                                    continue;

                                string swCandidato = BelravelExtrairIdComandoLogicoDoSwitchIdNativo(LerIdComandoNativoRevit(cand));
                                // The BELRAVEL-written ID is used as a fallback only outside
                                // intermediate mode, so an intermediate switch must match through
                                // its native value.
                                if (string.IsNullOrWhiteSpace(swCandidato) && !grupo.ParaleloIntermediario)
                                    swCandidato = BelravelSanitizarIdComando(LerIdComando(cand));

                                // Matching ignores case, and a candidate already in the list by
                                // integer ID is not added a second time.
                                if (string.Equals(swCandidato, idComandoNativoGrupo, StringComparison.OrdinalIgnoreCase) &&
                                    !grupo.InterruptorIds.Any(x => BelravelIdInt(x) == BelravelIdInt(idCand)))
                                {
                                    grupo.InterruptorIds.Add(idCand);
                                }
                            }
                            catch { }
                        }
                    }

                    // The count in the message is the size of LuminariaIds, including any entries
                    // that were skipped as invalid.
                    detalhe = "Vínculo nativo confirmado em " + grupo.LuminariaIds.Count.ToString(CultureInfo.InvariantCulture) +
                        " luminária(s). O Revit identificou o comando " + idComandoNativoGrupo + ".";
                    return true;
                }

                // V6.4.7: validação de comando único também é bloqueadora.
                // Antes, uma diferença textual de "9" vs "09" era apenas aviso e o BELRAVEL podia concluir
                // o Switch System com a tecla errada. O ID lógico do BELRAVEL deve ser único no modelo,
                // mas o Switch ID digitado/esperado não pode divergir do valor nativo confirmado.
                string idEsperadoSimples = (grupo.IdComando ?? string.Empty).Trim();
                // The single-command path compares the whole trimmed native value, not its logical
                // part. So a native "1,2GDP1" does not match an expected "GDP1", and "9" does not
                // match "09", while letter case is ignored.
                if (string.IsNullOrWhiteSpace(idEsperadoSimples))
                {
                    detalhe = "ID de comando esperado está vazio.";
                    return false;
                }

                // divergencias gets one line per missing or mismatched luminaire, and confirmados
                // counts the luminaires that matched. Success needs no divergences and at least
                // one confirmation.
                var divergencias = new List<string>();
                int confirmados = 0;
                foreach (ElementId idLum in grupo.LuminariaIds)
                {
                    try
                    {
                        if (idLum == null || idLum == ElementId.InvalidElementId)
                            continue;

                        Element el = doc.GetElement(idLum);
                        if (el == null)
                        {
                            divergencias.Add("Elemento " + BelravelIdInt(idLum).ToString(CultureInfo.InvariantCulture) + ": não encontrado.");
                            continue;
                        }

                        string idNativo = (LerIdComandoNativoRevit(el) ?? string.Empty).Trim();
                        if (string.Equals(idNativo, idEsperadoSimples, StringComparison.OrdinalIgnoreCase))
                        {
                            // For an intermediate switch a literal match is not enough. The chosen
                            // switches must also carry the expected native Switch ID; otherwise
                            // the luminaire is reported and not counted.
                            if (grupo.ParaleloIntermediario)
                            {
                                bool conectadoAoEsperado = BelravelInterruptorPossuiSwitchIdNativoEsperado(
                                    doc,
                                    grupo.InterruptorIds,
                                    idEsperadoSimples);

                                if (!conectadoAoEsperado)
                                {
                                    divergencias.Add(
                                        "Luminária " + BelravelIdInt(idLum).ToString(CultureInfo.InvariantCulture) +
                                        ": o Switch ID " + idEsperadoSimples +
                                        " está correto, porém ESTE interruptor paralelo/intermediário ainda não participa do mesmo sistema.");
                                    continue;
                                }
                            }

                            confirmados++;
                        }
                        else
                        {
                            divergencias.Add(
                                "Luminária " + BelravelIdInt(idLum).ToString(CultureInfo.InvariantCulture) +
                                ": Switch ID nativo = " + (string.IsNullOrWhiteSpace(idNativo) ? "<vazio>" : idNativo) +
                                ", esperado = " + idEsperadoSimples + ".");
                        }
                    }
                    catch { }
                }

                // confirmados <= 0 covers the case where every luminaire ID was invalid and
                // skipped, which leaves no divergences but nothing confirmed. For example, two
                // luminaires where one matches and one reads "<vazio>" give one divergence and
                // fail.
                if (divergencias.Count > 0 || confirmados <= 0)
                {
                    detalhe =
                        "O vínculo nativo do comando " + idEsperadoSimples + " ainda não foi confirmado pelo Revit.\n\n" +
                        string.Join("\n", divergencias.Take(8).Select(x => "• " + x)) +
                        (divergencias.Count > 8 ? "\n• ..." : string.Empty);
                    return false;
                }

                detalhe =
                    "Vínculo nativo do comando " + idEsperadoSimples +
                    " confirmado em " + confirmados.ToString(CultureInfo.InvariantCulture) + " luminária(s).";

                return true;
            }
            catch (Exception ex)
            {
                // An exception not swallowed by the per-element catches ends here as a failed
                // validation that carries its message.
                detalhe = "Falha ao validar o vínculo nativo: " + ex.Message;
                return false;
            }
        }
/// <summary>
/// Collects the IDs of the lighting-command devices in grupo, plus the switch IDs that
/// ObterIdsInterruptorParaCircuitoNativo reports for each, without duplicates by integer ID and in
/// first-seen order. Null inputs give an empty list, and a device whose processing throws is
/// skipped while the rest continue.
/// </summary>
private static List<ElementId> ObterIdsInterruptoresSistemaDoGrupo(
    Document doc,
    IEnumerable<CircuitarDispositivoItem> grupo)
{
    var ids = new List<ElementId>();

    try
    {
        if (doc == null || grupo == null)
            return ids;

        foreach (var dev in grupo)
        {
            try
            {
                // Only devices accepted by ItemEhComandoDeIluminacao contribute, either their own
                // ID or their related switches.
                if (dev == null || !ItemEhComandoDeIluminacao(dev))
                    continue;

                ElementId eid = CriarElementIdCompat(dev.ElementIdInt);
                Element el = doc.GetElement(eid);

                // The device's own ID is added only when it is valid and not already present. Its
                // related switches are gathered afterwards from the element looked up above,
                // whether or not the own ID was added.
                if (eid != null && eid != ElementId.InvalidElementId &&
                    !ids.Any(x => BelravelIdInt(x) == BelravelIdInt(eid)))
                {
                    ids.Add(eid);
                }

                foreach (var idCandidato in ObterIdsInterruptorParaCircuitoNativo(doc, el))
                {
                    if (idCandidato == null || idCandidato == ElementId.InvalidElementId)
                        continue;

                    if (!ids.Any(x => BelravelIdInt(x) == BelravelIdInt(idCandidato)))
                        ids.Add(idCandidato);
                }
            }
            catch { }
        }
    }
    catch { }

    return ids;
}

/// <summary>
/// Returns true only when one of the power systems found contains both the luminaire itself and at
/// least one of the switches. A system holding only switches, or only the luminaire, does not
/// count.
/// </summary>
private static bool LuminariaCompartilhaSistemaComInterruptor(
    Document doc,
    ElementId luminariaId,
    List<ElementId> interruptorIds)
{
    try
    {
        if (doc == null ||
            luminariaId == null || luminariaId == ElementId.InvalidElementId ||
            interruptorIds == null || interruptorIds.Count == 0)
        {
            return false;
        }

        // The search set starts with the luminaire and adds each valid switch once by integer ID,
        // so EncontrarSistemasDePotenciaContendoIds receives no duplicates.
        var allIds = new List<ElementId>();
        allIds.Add(luminariaId);

        foreach (var id in interruptorIds)
        {
            if (id == null || id == ElementId.InvalidElementId)
                continue;

            if (!allIds.Any(x => BelravelIdInt(x) == BelravelIdInt(id)))
                allIds.Add(id);
        }

        var sistemas = EncontrarSistemasDePotenciaContendoIds(doc, allIds);
        if (sistemas == null || sistemas.Count == 0)
            return false;

        int luminId = BelravelIdInt(luminariaId);
        // Switch IDs are kept as positive integers in a set; zero or negative values are dropped
        // and so can never produce a match.
        var interruptorInts = new HashSet<int>();

        foreach (var itemId in interruptorIds)
        {
            int v = BelravelIdInt(itemId);
            if (v > 0)
                interruptorInts.Add(v);
        }

        // Example: luminaire 101 with switches 205 and 206. A system holding 101 and 206 returns
        // true at once, while a system holding 205 and 206 but not 101 is skipped.
        foreach (var sistema in sistemas)
        {
            try
            {
                var idsSistema = ObterIdsElementosDoSistema(sistema);
                if (idsSistema == null || idsSistema.Count == 0)
                    continue;

                // Obrigatório: a luminária recém-adicionada PRECISA estar neste circuito.
                if (!idsSistema.Contains(luminId))
                    continue;

                foreach (int interruptorId in interruptorInts)
                {
                    if (idsSistema.Contains(interruptorId))
                        return true;
                }
            }
            catch { }
        }
    }
    catch { }

    return false;
}

/// <summary>
/// Selects those luminaires of the group that still resolve to elements and asks Revit to show
/// them; if none resolve, nothing happens. The selection is set before ShowElements, so a failed
/// zoom still leaves the luminaires selected.
/// </summary>
private static void SelecionarGrupoAssistenteVinculoNativo(
    UIDocument uidoc,
    Document doc,
    AssistenteGrupoVinculoNativo grupo)
{
    try
    {
        if (uidoc == null || doc == null || grupo == null ||
            grupo.LuminariaIds == null || grupo.LuminariaIds.Count == 0)
        {
            return;
        }

        var validos = new List<ElementId>();

        foreach (var id in grupo.LuminariaIds)
        {
            try
            {
                if (id != null && id != ElementId.InvalidElementId && doc.GetElement(id) != null)
                    validos.Add(id);
            }
            catch { }
        }

        if (validos.Count == 0)
            return;

        uidoc.Selection.SetElementIds(validos);

        // ShowElements do Revit é o zoom nativo mais simples nesta versão.
        try
        {
            uidoc.ShowElements(validos);
        }
        catch { }
    }
    catch { }
}

/// <summary>
/// Selects the chosen switches, or the candidate switches only when no switch is chosen, never
/// both. IDs that no longer resolve are dropped, and the rest are zoomed to with a 900 margin
/// passed to ZoomElementosNaVistaComMargem.
/// </summary>
private static void SelecionarInterruptorAssistenteVinculoNativo(
    UIDocument uidoc,
    Document doc,
    AssistenteGrupoVinculoNativo grupo)
{
    try
    {
        if (uidoc == null || doc == null || grupo == null)
            return;

        var ids = new List<ElementId>();

        if (grupo.InterruptorIds != null && grupo.InterruptorIds.Count > 0)
            ids.AddRange(grupo.InterruptorIds);
        else if (grupo.InterruptoresCandidatosIds != null && grupo.InterruptoresCandidatosIds.Count > 0)
            ids.AddRange(grupo.InterruptoresCandidatosIds);

        if (ids.Count == 0)
            return;

        var validos = new List<ElementId>();
        foreach (var id in ids)
        {
            try
            {
                if (id != null && id != ElementId.InvalidElementId && doc.GetElement(id) != null)
                    validos.Add(id);
            }
            catch { }
        }

        if (validos.Count == 0)
            return;

        // The selection is made before the zoom, so a zoom failure, which is swallowed, leaves the
        // selection in place.
        uidoc.Selection.SetElementIds(validos);

        try
        {
            ZoomElementosNaVistaComMargem(uidoc, doc, validos, 900.0);
        }
        catch { }
    }
    catch { }
}

/// <summary>
/// Wraps one valid ID in a list and delegates, so it shares the margin floor and bounding-box
/// fallbacks of the list version.
/// </summary>
private static void ZoomElementoNaVistaComMargem(UIDocument uidoc, Document doc, ElementId id, double margemMm)
{
    try
    {
        if (id == null || id == ElementId.InvalidElementId)
            return;

        var ids = new List<ElementId> { id };
        ZoomElementosNaVistaComMargem(uidoc, doc, ids, margemMm);
    }
    catch { }
}

/// <summary>
/// Builds the union of the elements' bounding boxes, grows it by a margin on every axis and zooms
/// the open UI view that shows the active view to that box. Elements that are unresolved or have no
/// box are skipped, and nothing happens when no box is found or the active view is not among the
/// open UI views.
/// </summary>
private static void ZoomElementosNaVistaComMargem(UIDocument uidoc, Document doc, IList<ElementId> ids, double margemMm)
{
    try
    {
        if (uidoc == null || doc == null || ids == null || ids.Count == 0 || doc.ActiveView == null)
            return;

        BoundingBoxXYZ total = null;

        foreach (var id in ids)
        {
            try
            {
                Element el = doc.GetElement(id);
                if (el == null)
                    continue;

                // The box in the active view is tried first. If it is missing or the call throws,
                // the model box from get_BoundingBox(null) is used instead.
                BoundingBoxXYZ bb = null;
                try
                {
                    bb = el.get_BoundingBox(doc.ActiveView);
                }
                catch
                {
                    bb = null;
                }

                if (bb == null)
                {
                    try { bb = el.get_BoundingBox(null); }
                    catch { bb = null; }
                }

                if (bb == null)
                    continue;

                // The first box found seeds the union, and later boxes widen Min and Max axis by
                // axis. For example, boxes spanning X 0 to 2 and X 5 to 6 give X 0 to 6.
                if (total == null)
                {
                    total = new BoundingBoxXYZ();
                    total.Min = bb.Min;
                    total.Max = bb.Max;
                }
                else
                {
                    total.Min = new XYZ(
                        Math.Min(total.Min.X, bb.Min.X),
                        Math.Min(total.Min.Y, bb.Min.Y),
                        Math.Min(total.Min.Z, bb.Min.Z));

                    total.Max = new XYZ(
                        Math.Max(total.Max.X, bb.Max.X),
                        Math.Max(total.Max.Y, bb.Max.Y),
                        Math.Max(total.Max.Z, bb.Max.Z));
                }
            }
            catch { }
        }

        if (total == null)
            return;

        // margemMm is converted with MM_TO_FEET and floored at 500 converted the same way. So 900
        // gives 900 * MM_TO_FEET, while 100 or a negative value gives 500 * MM_TO_FEET.
        double margem = Math.Max(margemMm * MM_TO_FEET, 500.0 * MM_TO_FEET);

        XYZ a = new XYZ(total.Min.X - margem, total.Min.Y - margem, total.Min.Z - margem);
        XYZ b = new XYZ(total.Max.X + margem, total.Max.Y + margem, total.Max.Z + margem);

        IList<UIView> views = uidoc.GetOpenUIViews();
        if (views == null)
            return;

        foreach (var uv in views)
        {
            try
            {
                // Only the UI view whose ViewId equals the active view's Id is zoomed, and the
                // method returns after the first successful zoom.
                if (uv != null && uv.ViewId == doc.ActiveView.Id)
                {
                    uv.ZoomAndCenterRectangle(a, b);
                    return;
                }
            }
            catch { }
        }
    }
    catch { }
}


        /// <summary>
        /// Reads the built-in load Switch ID parameter as text. It returns the raw string when the
        /// parameter stores a non-blank string, and otherwise the display value string. A null
        /// element, a missing or valueless parameter, a blank result or any exception gives an
        /// empty string, so the result is never null.
        /// </summary>
        private static string LerIdComandoNativoRevit(Element e)
        {
            try
            {
                if (e == null)
                    return string.Empty;

                Parameter p = null;
                try { p = e.get_Parameter(BuiltInParameter.RBS_ELEC_LOAD_SWITCH_ID); }
                catch { p = null; }

                if (p == null || !p.HasValue)
                    return string.Empty;

                if (p.StorageType == StorageType.String)
                {
                    string texto = p.AsString();
                    if (!string.IsNullOrWhiteSpace(texto))
                        return texto;
                }

                string valueText = p.AsValueString();
                if (!string.IsNullOrWhiteSpace(valueText))
                    return valueText;
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// O Revit pode exibir Switch ID composto como "1,2GDP1".
        /// Para o BELRAVEL, o ID lógico/canônico usado no switching é a letra final: GDP1.
        /// Os números iniciais pertencem ao vínculo nativo/local da luminária e não podem ser
        /// copiados para travessões/interruptores do BELRAVEL.
        ///
        /// Exemplos:
        /// - 1,1GDP1 -> GDP1
        /// - 1,2GDP1 -> GDP1
        /// - GDP1    -> GDP1
        /// - P1      -> P1
        /// </summary>
        private static string BelravelExtrairIdComandoLogicoDoSwitchIdNativo(string valor)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(valor))
                    return string.Empty;

                string s = valor.Trim();

                // Preferência: formato típico do Revit/sistema BELRAVEL:
                // lista numérica de vínculo nativo + letra/ID lógico.
                // Só aceitamos a parte final se ela parecer um ID válido do BELRAVEL.
                var m = Regex.Match(s, @"^\s*\d+(?:\s*[,;/\-]\s*\d+)*\s*([A-Za-z][A-Za-z0-9_\-]*)\s*$", RegexOptions.CultureInvariant);
                if (m.Success && m.Groups.Count > 1)
                {
                    string logico = (m.Groups[1].Value ?? string.Empty).Trim();
                    if (BelravelIdComandoValido(logico))
                        return logico.ToUpperInvariant();
                }

                // Caso canônico: valor nativo simples, por exemplo GDP1.
                string san = BelravelSanitizarIdComando(s);
                return string.IsNullOrWhiteSpace(san) ? string.Empty : san.Trim().ToUpperInvariant();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A circuit name is valid when it is not blank, its Normalizar form contains none of the
        /// unnamed markers, and ExtrairNumerosCircuito finds at least one number in the original
        /// text. Any exception makes the name invalid.
        /// </summary>
        private static bool CircuitoNativoNomeadoValido(string circuito)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(circuito))
                    return false;

                string n = Normalizar(circuito);
                if (n.Contains("nao nomeado") || n.Contains("não nomeado") || n.Contains("unnamed"))
                    return false;

                var nums = ExtrairNumerosCircuito(circuito);
                return nums != null && nums.Count > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
