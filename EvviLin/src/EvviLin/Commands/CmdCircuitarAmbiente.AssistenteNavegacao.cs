/*
 * Drives a step-by-step assistant window over the list `_grupos`, with `_indiceAtual` as the
 * shared cursor for the current step. The window never works on the Revit document itself. It
 * records a request on `_handler` (selection, validation or adding a parallel key) and raises
 * `_externalEvent`. The public `Concluir...` methods take the outcome and post their work onto the
 * window's dispatcher. After a successful validation, a group may be offered a parallel key on
 * another device, found either as a pending intermediate-parallel group or as the matching key of
 * an equivalent multi-key host. Groups flagged `EtapaConsumidaComoParalelaAdicional` are skipped
 * when advancing, and the window closes when no step remains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Linq;
using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.ApplicationServices;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class AssistenteVinculoNativoWindow : Window
        {
            /// <summary>
            /// Highlights the luminaires of the current step. Multi-key, intermediate-parallel or
            /// manual-simple groups with no luminaire ids yet go to the manual selection path
            /// instead of requesting the "luminarias" selection. `_indiceAtual` is assumed to be a
            /// valid index once the list is non-empty.
            /// </summary>
            private void DestacarLuminariasAtual()
            {
                try
                {
                    if (_grupos == null || _grupos.Count == 0) return;
                    var grupo = _grupos[_indiceAtual];
                    if ((grupo != null) && (grupo.Multitecla || grupo.ParaleloIntermediario || grupo.SelecaoManualLuminariasSimples) && ((grupo.LuminariaIds == null) || (grupo.LuminariaIds.Count == 0)))
                    {
                        SelecionarLuminariasMultiteclaAtual();
                        return;
                    }
                    // The request is only recorded on the handler. Raising the external event is
                    // what lets Revit run it later in a context where the API may be used.
                    _handler.SolicitarSelecao(_indiceAtual, "luminarias");
                    _externalEvent.Raise();
                }
                catch (Exception ex)
                {
                    Autodesk.Revit.UI.TaskDialog.Show("BELRAVEL Electric Tools - Assistente", "Erro ao destacar luminárias:\n\n" + ex.Message);
                }
            }

            /// <summary>
            /// Requests the "interruptor" selection for the current step through the same
            /// handler-then-raise sequence. Any exception is reported to the user in a dialog.
            /// </summary>
            private void MostrarInterruptorAtual()
            {
                try
                {
                    _handler.SolicitarSelecao(_indiceAtual, "interruptor");
                    _externalEvent.Raise();
                }
                catch (Exception ex)
                {
                    Autodesk.Revit.UI.TaskDialog.Show("BELRAVEL Electric Tools - Assistente", "Erro ao mostrar interruptor:\n\n" + ex.Message);
                }
            }

            /// <summary>
            /// Keeps only the text after the first " - " and then normalizes it. For example, "Sala
            /// - Tecla A" becomes `Normalizar("Tecla A")`. When " - " ends the string (pos + 3
            /// equals the length), the whole trimmed text is kept. Null input is treated as empty,
            /// and any exception yields an empty string.
            /// </summary>
            private static string BelravelV6146NormalizarDescricaoInterruptor(string texto)
            {
                try
                {
                    string s = (texto ?? string.Empty).Trim();
                    int pos = s.IndexOf(" - ", StringComparison.Ordinal);
                    if ((pos >= 0) && ((pos + 3) < s.Length)) s = s.Substring(pos + 3);
                    return Normalizar(s);
                }
                catch { return string.Empty; }
            }

            /// <summary>
            /// Builds a comparable signature for one physical host: the number of multi-key groups
            /// on that host with the given ambient, circuit and qdc, then "|", then their distinct,
            /// normalized, case-insensitively sorted switch descriptions joined with "||". Two
            /// groups described "Tecla B" and "Tecla A" give "2|" + normalized A + "||" +
            /// normalized B. Callers must pass a trimmed ambient and qdc and an already normalized
            /// circuit, because only the group side is trimmed or normalized here.
            /// </summary>
            private string BelravelV6146AssinaturaHostMultitecla(int hostId, string ambiente, string circuito, string qdc)
            {
                try
                {
                    var grupos = (_grupos ?? new List<AssistenteGrupoVinculoNativo>())
                        .Where(g => g != null && g.Multitecla && (g.HostFisicoId == hostId) &&
                                    string.Equals((g.Ambiente ?? string.Empty).Trim(), ambiente, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(NormalizarCircuitoParaComparacao(g.Circuito), circuito, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals((g.Qdc ?? string.Empty).Trim(), qdc, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    var descricoes = grupos
                        .SelectMany(g => g.InterruptoresProvaveis ?? new List<string>())
                        .Select(BelravelV6146NormalizarDescricaoInterruptor)
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Putting the count first keeps hosts with a different number of keys from
                    // matching, even when their descriptions coincide.
                    return grupos.Count.ToString(CultureInfo.InvariantCulture) + "|" + string.Join("||", descricoes);
                }
                catch { return string.Empty; }
            }

            /// <summary>
            /// Finds the group that plays the same key role as `indiceOrigem` on the single other
            /// host whose signature is identical. It returns -1 whenever the match is missing,
            /// ambiguous or already used.
            /// </summary>
            private int BelravelV6146EncontrarIndiceParceiroMultitecla(int indiceOrigem)
            {
                try
                {
                    if (_grupos == null || (indiceOrigem < 0) || (indiceOrigem >= _grupos.Count)) return -1;
                    var origem = _grupos[indiceOrigem];
                    // A host id of zero or less means there is no physical device to pair. A group
                    // already consumed as an additional parallel step never starts a pairing.
                    if (origem == null || !origem.Multitecla || origem.HostFisicoId <= 0 || origem.EtapaConsumidaComoParalelaAdicional) return -1;

                    string ambiente = (origem.Ambiente ?? string.Empty).Trim();
                    string circuito = NormalizarCircuitoParaComparacao(origem.Circuito);
                    string qdc = (origem.Qdc ?? string.Empty).Trim();

                    // Lists the origin host's groups ordered by sanitized command id, with ties
                    // broken by list index. The origin's position in this list identifies which
                    // key of the device it is.
                    var sequenciaOrigem = Enumerable.Range(0, _grupos.Count)
                        .Where(i =>
                        {
                            var g = _grupos[i];
                            return g != null && g.Multitecla &&
                                   g.HostFisicoId == origem.HostFisicoId &&
                                   string.Equals((g.Ambiente ?? string.Empty).Trim(), ambiente, StringComparison.OrdinalIgnoreCase) &&
                                   string.Equals(NormalizarCircuitoParaComparacao(g.Circuito), circuito, StringComparison.OrdinalIgnoreCase) &&
                                   string.Equals((g.Qdc ?? string.Empty).Trim(), qdc, StringComparison.OrdinalIgnoreCase);
                        })
                        .OrderBy(i => BelravelSanitizarIdComando(_grupos[i].IdComando), StringComparer.OrdinalIgnoreCase)
                        .ThenBy(i => i)
                        .ToList();

                    int posicaoOrigem = sequenciaOrigem.IndexOf(indiceOrigem);
                    if (posicaoOrigem < 0) return -1;

                    string assinaturaOrigem = BelravelV6146AssinaturaHostMultitecla(origem.HostFisicoId, ambiente, circuito, qdc);
                    if (string.IsNullOrWhiteSpace(assinaturaOrigem)) return -1;

                    // Candidate hosts must be other positive hosts with the same ambient, circuit
                    // and qdc, backed by at least one unconsumed multi-key group, and have exactly
                    // the origin's signature.
                    var hostsEquivalentes = (_grupos ?? new List<AssistenteGrupoVinculoNativo>())
                        .Where(g => g != null && g.Multitecla && !g.EtapaConsumidaComoParalelaAdicional &&
                                    g.HostFisicoId > 0 && (g.HostFisicoId != origem.HostFisicoId) &&
                                    string.Equals((g.Ambiente ?? string.Empty).Trim(), ambiente, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(NormalizarCircuitoParaComparacao(g.Circuito), circuito, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals((g.Qdc ?? string.Empty).Trim(), qdc, StringComparison.OrdinalIgnoreCase))
                        .Select(g => g.HostFisicoId)
                        .Distinct()
                        .Where(host => string.Equals(BelravelV6146AssinaturaHostMultitecla(host, ambiente, circuito, qdc), assinaturaOrigem, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    // Exactly one equivalent host is required. With none, or with several, the
                    // choice would be a guess, so no partner is returned.
                    if (hostsEquivalentes.Count != 1) return -1;
                    int hostDestino = hostsEquivalentes[0];

                    // The destination is ordered the same way, so position k maps to the k-th key.
                    // For example, origin index 7 at position 1 of [3, 7] on host A maps to index
                    // 12 when host B's sequence is [10, 12].
                    var sequenciaDestino = Enumerable.Range(0, _grupos.Count)
                        .Where(i =>
                        {
                            var g = _grupos[i];
                            return g != null && g.Multitecla && g.HostFisicoId == hostDestino &&
                                   string.Equals((g.Ambiente ?? string.Empty).Trim(), ambiente, StringComparison.OrdinalIgnoreCase) &&
                                   string.Equals(NormalizarCircuitoParaComparacao(g.Circuito), circuito, StringComparison.OrdinalIgnoreCase) &&
                                   string.Equals((g.Qdc ?? string.Empty).Trim(), qdc, StringComparison.OrdinalIgnoreCase);
                        })
                        .OrderBy(i => BelravelSanitizarIdComando(_grupos[i].IdComando), StringComparer.OrdinalIgnoreCase)
                        .ThenBy(i => i)
                        .ToList();

                    // Sequences of different length cannot be paired key by key.
                    if ((sequenciaDestino.Count != sequenciaOrigem.Count) || (posicaoOrigem >= sequenciaDestino.Count)) return -1;

                    int candidato = sequenciaDestino[posicaoOrigem];
                    var grupoCandidato = _grupos[candidato];
                    // A candidate already consumed, or whose switch selection is already
                    // confirmed, is not offered again.
                    if (grupoCandidato == null || grupoCandidato.EtapaConsumidaComoParalelaAdicional || grupoCandidato.SelecaoInterruptorConfirmada) return -1;
                    return candidato;
                }
                catch { return -1; }
            }

            /// <summary>
            /// Returns the first other pending intermediate-parallel group in list order that
            /// belongs to the same ambient. It must not sit on the same known physical host. A
            /// consumed group, or one with a confirmed switch selection, is never returned.
            /// </summary>
            private int BelravelV6145EncontrarIndiceParaleloPendente(int indiceOrigem)
            {
                try
                {
                    if (_grupos == null || indiceOrigem < 0 || indiceOrigem >= _grupos.Count) return -1;
                    var origem = _grupos[indiceOrigem];
                    if (origem == null || !origem.ParaleloIntermediario) return -1;

                    string ambiente = (origem.Ambiente ?? string.Empty).Trim();
                    string circuito = NormalizarCircuitoParaComparacao(origem.Circuito);
                    string qdc = (origem.Qdc ?? string.Empty).Trim();

                    for (int i = 0; i < _grupos.Count; i++)
                    {
                        if (i == indiceOrigem) continue;
                        var g = _grupos[i];
                        if (g == null || !g.ParaleloIntermediario || g.EtapaConsumidaComoParalelaAdicional || g.SelecaoInterruptorConfirmada) continue;
                        // The same positive host on both sides would be the same device. When
                        // either host id is zero or less, the groups are not excluded on that
                        // ground.
                        if (origem.HostFisicoId > 0 && g.HostFisicoId > 0 && origem.HostFisicoId == g.HostFisicoId) continue;
                        if (!string.Equals((g.Ambiente ?? string.Empty).Trim(), ambiente, StringComparison.OrdinalIgnoreCase)) continue;

                        string circuitoCandidato = NormalizarCircuitoParaComparacao(g.Circuito);
                        // A blank circuit on either side acts as a wildcard. Only two non-blank
                        // circuits that differ reject the candidate. The qdc check below follows
                        // the same rule.
                        if (!string.IsNullOrWhiteSpace(circuito) && !string.IsNullOrWhiteSpace(circuitoCandidato) && !string.Equals(circuitoCandidato, circuito, StringComparison.OrdinalIgnoreCase)) continue;

                        if (!string.IsNullOrWhiteSpace(qdc) && !string.IsNullOrWhiteSpace(g.Qdc) && !string.Equals((g.Qdc ?? string.Empty).Trim(), qdc, StringComparison.OrdinalIgnoreCase)) continue;
                        return i;
                    }
                }
                catch { }
                return -1;
            }

            /// <summary>
            /// Scans forward from the index after `indiceAtual` for the first non-null group not
            /// consumed as an additional parallel step. It returns -1 at the end of the list or
            /// when `_grupos` is null.
            /// </summary>
            private int BelravelV6145ProximoIndiceVisivel(int indiceAtual)
            {
                try
                {
                    if (_grupos == null) return -1;
                    for (int i = indiceAtual + 1; i < _grupos.Count; i++)
                    {
                        var g = _grupos[i];
                        if (g != null && !g.EtapaConsumidaComoParalelaAdicional) return i;
                    }
                }
                catch { }
                return -1;
            }

            /// <summary>
            /// Prefers the next visible group on the same positive physical host, so the keys of
            /// one device are handled one after another. Otherwise, or when the origin has no host,
            /// it falls back to the next visible group in list order.
            /// </summary>
            private int BelravelV6147ProximoComandoMesmoHostOuVisivel(int indiceOrigem)
            {
                try
                {
                    if (_grupos == null || (indiceOrigem < 0) || (indiceOrigem >= _grupos.Count)) return -1;
                    var origem = _grupos[indiceOrigem];
                    if (origem != null && (origem.HostFisicoId > 0))
                    {
                        for (int i = indiceOrigem + 1; i < _grupos.Count; i++)
                        {
                            var g = _grupos[i];
                            if (g == null || g.EtapaConsumidaComoParalelaAdicional) continue;
                            if (g.HostFisicoId == origem.HostFisicoId) return i;
                        }
                    }
                    return BelravelV6145ProximoIndiceVisivel(indiceOrigem);
                }
                catch { return -1; }
            }
            /// <summary>
            /// Chooses the handler selection mode for entering a group. A null group, a multi-key
            /// group, or a manual-simple group whose luminaires are unconfirmed or empty gets
            /// "interruptor". Any other group gets "preparar_simples". An exception also yields
            /// "interruptor".
            /// </summary>
            private string BelravelV6148ModoEntradaGrupo(AssistenteGrupoVinculoNativo grupo)
            {
                try
                {
                    if (grupo == null) return "interruptor";
                    if (grupo.Multitecla) return "interruptor";
                    if (grupo.SelecaoManualLuminariasSimples && (!grupo.SelecaoLuminariasConfirmada || grupo.LuminariaIds == null || grupo.LuminariaIds.Count == 0)) return "interruptor";
                    return "preparar_simples";
                }
                catch { return "interruptor"; }
            }


            /// <summary>
            /// Moves on after a parallel key was added, staying on the same device when it still
            /// has steps. The window closes when nothing follows.
            /// </summary>
            private void BelravelV6147AvancarAposAdicionarParalela(int indiceOrigem)
            {
                try
                {
                    var proximo = BelravelV6147ProximoComandoMesmoHostOuVisivel(indiceOrigem);
                    if (proximo < 0)
                    {
                        Close();
                        return;
                    }

                    _indiceAtual = proximo;
                    AtualizarTextoGrupo(_indiceAtual);

                    var grupoProximo = _grupos[_indiceAtual];
                    if (grupoProximo == null) return;

                    // The selection request is queued at Background priority, so it runs after the
                    // dispatcher's pending higher-priority work, such as layout and rendering
                    // after the text update. `grupoProximo` is fixed before the request is queued.
                    base.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            _handler.SolicitarSelecao(_indiceAtual, BelravelV6148ModoEntradaGrupo(grupoProximo));
                            _externalEvent.Raise();
                        }
                        catch { }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                catch { }
            }

            /// <summary>
            /// Same advance as after a parallel addition, but it goes to the next visible group in
            /// list order regardless of host. It is used when a validated group gets no parallel
            /// key.
            /// </summary>
            private void BelravelV6145AvancarDepoisDoGrupo(int indiceAtual)
            {
                try
                {
                    var proximo = BelravelV6145ProximoIndiceVisivel(indiceAtual);
                    if (proximo < 0)
                    {
                        Close();
                        return;
                    }

                    _indiceAtual = proximo;
                    AtualizarTextoGrupo(_indiceAtual);

                    var grupoProximo = _grupos[_indiceAtual];
                    if (grupoProximo == null) return;

                    base.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            _handler.SolicitarSelecao(_indiceAtual, BelravelV6148ModoEntradaGrupo(grupoProximo));
                            _externalEvent.Raise();
                        }
                        catch { }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                catch { }
            }
            /// <summary>
            /// Asks whether to select the parallel key now, naming the group's command id or
            /// "atual" when the id is blank. A null group or an exception answers false.
            /// </summary>
            private bool BelravelV6145PerguntarAdicionarTeclaParalela(AssistenteGrupoVinculoNativo grupo)
            {
                try
                {
                    if (grupo == null) return false;
                    string comando = string.IsNullOrWhiteSpace(grupo.IdComando) ? "atual" : grupo.IdComando;

                    return MostrarConfirmacaoTecnologica(
                        "BELRAVEL Electric Tools - Paralelo",
                        "Adicionar tecla paralela?",
                        "Foi encontrado outro dispositivo compatível para o comando " + comando + ".\n\nDeseja selecionar a tecla paralela agora?",
                        "Selecionar",
                        "Não");
                }
                catch { return false; }
            }

            /// <summary>
            /// Takes the outcome of adding a parallel key. All window work is posted onto the
            /// window's dispatcher, and the window is shown again and activated first, since it may
            /// have been hidden.
            /// </summary>
            public void ConcluirAdicaoTeclaParalela(int indiceOrigem, int indiceDestino, bool sucesso, string mensagem)
            {
                try
                {
                    base.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (!IsVisible) Show();
                            Activate();

                            if (!sucesso)
                            {
                                // On failure the message from the caller is shown, or a default
                                // text when it is null. The assistant stays on the origin group
                                // without advancing.
                                MostrarMensagemTecnologica("BELRAVEL Electric Tools - Paralelo", "Tecla paralela não adicionada", mensagem ?? "Não foi possível adicionar a tecla paralela.");

                                // Mantém o foco no grupo atual caso o usuário queira refazer a seleção.
                                AtualizarTextoGrupo(indiceOrigem);
                                return;
                            }

                            // On success, navigation continues from the origin and prefers the
                            // remaining keys of the same host.
                            BelravelV6147AvancarAposAdicionarParalela(indiceOrigem);
                        }
                        catch { }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                catch { }
            }
            /// <summary>
            /// Only queues the validation of the current step. Whether to advance is decided when
            /// the result reaches `ConcluirValidacaoGrupo`.
            /// </summary>
            private void ValidarEAvancarGrupoAtual()
            {
                try
                {
                    if (_grupos == null || _grupos.Count == 0) return;
                    _handler.SolicitarValidacao(_indiceAtual);
                    _externalEvent.Raise();
                }
                catch (Exception ex)
                {
                    Autodesk.Revit.UI.TaskDialog.Show("BELRAVEL Electric Tools - Assistente", "Erro ao confirmar vínculo nativo:\n\n" + ex.Message);
                }
            }

            /// <summary>
            /// Handles the validation result on the window's dispatcher. A failure shows guidance
            /// matched to the kind of group and keeps the step. A success may offer a parallel key
            /// once, and otherwise advances.
            /// </summary>
            public void ConcluirValidacaoGrupo(int indice, bool sucesso, string mensagem)
            {
                try
                {
                    base.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (!sucesso)
                            {
                                // An index outside the list gives a null group, which falls
                                // through to the generic simple-switch guidance.
                                AssistenteGrupoVinculoNativo grupoFalha = (indice >= 0 && indice < _grupos.Count) ? _grupos[indice] : null;
                                string complementoFalha = string.Empty;
                                // The order of checks matters. Missing luminaires on a multi-key
                                // or intermediate-parallel group is reported first, then the
                                // logical-only parallel case, then the multi-key steps, and
                                // finally the simple-switch steps.
                                if ((grupoFalha != null) && (grupoFalha.Multitecla || grupoFalha.ParaleloIntermediario) &&
                                    ((grupoFalha.LuminariaIds == null) || (grupoFalha.LuminariaIds.Count == 0)))
                                {
                                    complementoFalha = "\n\nPrimeiro clique em Selecionar luminárias e escolha as luminárias desta etapa.";
                                }
                                else if (grupoFalha != null && grupoFalha.VinculoParaleloSomenteLogico)
                                {
                                    complementoFalha = "\n\nEste é um ponto paralelo adicional. O Switch System nativo já pertence ao primeiro ponto.\n" +
                                                      "Não tente usar Interruptor > Selecionar chave novamente.\n" +
                                                      "Escolha a tecla física deste segundo ponto no BELRAVEL para ela receber o mesmo ID " + grupoFalha.IdComando + " e depois clique novamente em Próximo.";
                                }
                                else if (grupoFalha != null && grupoFalha.Multitecla)
                                {
                                    complementoFalha = "\n\nAs luminárias estão novamente selecionadas no Revit.\n" +
                                                      "1. Se ainda não existir Switch System, clique em Switch.\n" +
                                                      "2. Abra a guia contextual Switch Systems/Circuito de comando.\n" +
                                                      "3. Clique em Selecionar chave.\n" +
                                                      "4. Clique NA MESMA tecla escolhida anteriormente no BELRAVEL.\n" +
                                                      "5. Clique em Finalizar edição do sistema.\n" +
                                                      "6. Volte ao assistente e clique novamente em Próximo.";
                                }
                                else
                                {
                                    complementoFalha = "\n\nAs luminárias já estão destacadas no Revit.\n" +
                                                      "O BELRAVEL deve ter preparado automaticamente o ID no interruptor simples antes desta etapa.\n" +
                                                      "1. Clique em Interruptor (Switch).\n" +
                                                      "2. Clique em Selecionar chave (Select Switch).\n" +
                                                      "3. Clique no interruptor correspondente.\n" +
                                                      "4. Conclua o sistema, se o Revit solicitar.\n" +
                                                      "5. Volte ao assistente e clique novamente em Próximo (ou Concluir, se for a última etapa).\n\n" +
                                                      "Não digite o ID manualmente: se continuar vazio, precisamos corrigir a preparação automática.";
                                }

                                // The text passed in, or a default, is followed by the chosen
                                // guidance. The group text is then refreshed so the user can retry
                                // the same step.
                                MostrarMensagemTecnologica("BELRAVEL Electric Tools - Vínculo Nativo", "Vínculo ainda não confirmado", (mensagem ?? "O vínculo nativo ainda não foi confirmado.") + complementoFalha);
                                AtualizarTextoGrupo(indice);
                                return;
                            }

                            AssistenteGrupoVinculoNativo grupoOrigem = (indice >= 0 && indice < _grupos.Count) ? _grupos[indice] : null;

                            // Logical-only parallel groups are never offered a parallel key, and
                            // the question is asked at most once per group.
                            if (grupoOrigem != null && !grupoOrigem.VinculoParaleloSomenteLogico && !grupoOrigem.PerguntaTeclaParalelaRealizada)
                            {
                                int indiceParalelo = -1;
                                // The intermediate-parallel search runs first. The multi-key
                                // partner search runs only when that finds nothing and the group
                                // is multi-key.
                                if (grupoOrigem.ParaleloIntermediario) indiceParalelo = BelravelV6145EncontrarIndiceParaleloPendente(indice);
                                if (indiceParalelo < 0 && grupoOrigem.Multitecla) indiceParalelo = BelravelV6146EncontrarIndiceParceiroMultitecla(indice);

                                if (indiceParalelo >= 0)
                                {
                                    // The flag is set before asking, so a "Não" answer or a later
                                    // failure never leads to the question being repeated.
                                    grupoOrigem.PerguntaTeclaParalelaRealizada = true;

                                    if (BelravelV6145PerguntarAdicionarTeclaParalela(grupoOrigem))
                                    {
                                        // Both groups are marked as intermediate parallel and the
                                        // handler receives both indices. Navigation then resumes
                                        // in `ConcluirAdicaoTeclaParalela` instead of advancing
                                        // here.
                                        grupoOrigem.ParaleloIntermediario = true;
                                        _grupos[indiceParalelo].ParaleloIntermediario = true;
                                        _handler.SolicitarAdicionarTeclaParalela(indice, indiceParalelo);
                                        _externalEvent.Raise();
                                        return;
                                    }
                                }
                            }

                            // Reached when no partner exists, when the question was already asked
                            // or when the user declined: the assistant moves to the next visible
                            // group.
                            BelravelV6145AvancarDepoisDoGrupo(indice);
                        }
                        catch { }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                catch { }
            }
            /// <summary>
            /// Jumps to a given step and starts its selection. Multi-key groups, and manual-simple
            /// groups without luminaires, request "interruptor". Other groups with luminaires
            /// request "preparar_simples". Any other group only gets its text refreshed.
            /// </summary>
            private void IrParaGrupo(int indice)
            {
                try
                {
                    if (_grupos == null || _grupos.Count == 0) return;
                    // A negative index is clamped to 0, and the loop then skips consumed groups. A
                    // null group stops the skip. Running past the end closes the window.
                    if (indice < 0) indice = 0;
                    while (indice < _grupos.Count && _grupos[indice] != null && _grupos[indice].EtapaConsumidaComoParalelaAdicional) indice++;
                    if (indice >= _grupos.Count)
                    {
                        Close();
                        return;
                    }
                    _indiceAtual = indice;
                    AtualizarTextoGrupo(_indiceAtual);
                    var grupo = _grupos[_indiceAtual];
                    if (grupo != null)
                    {
                        if (grupo.Multitecla || (grupo.SelecaoManualLuminariasSimples && ((grupo.LuminariaIds == null) || (grupo.LuminariaIds.Count == 0))))
                        {
                            _handler.SolicitarSelecao(_indiceAtual, "interruptor");
                            _externalEvent.Raise();
                        }
                        else if ((grupo.LuminariaIds != null) && (grupo.LuminariaIds.Count > 0))
                        {
                            _handler.SolicitarSelecao(_indiceAtual, "preparar_simples");
                            _externalEvent.Raise();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Autodesk.Revit.UI.TaskDialog.Show("BELRAVEL Electric Tools - Assistente", "Erro ao avançar grupo:\n\n" + ex.Message);
                }
            }
        }
    }
}
