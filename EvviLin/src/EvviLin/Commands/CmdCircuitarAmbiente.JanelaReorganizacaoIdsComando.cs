/*
 * Assigns lighting command IDs per circuit and resolves repeated circuits for the window's
 * fast-path groups, plus helpers that pick a usage label, a probable load and a phase count.
 * ReorganizarIdsComandoPorCircuitoRapido walks lighting groups in a fixed order and keeps per-call
 * tables keyed by QDC and circuit, so IDs claimed by earlier groups count as occupied for later
 * ones. Both list routines change the passed groups and items in place. Each routine catches its
 * own exceptions and returns quietly, so a failure leaves whatever changes were already made.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        // ------------------------------------------------------------
        // JANELA
        // ------------------------------------------------------------

        private partial class CircuitarAmbienteWindow : Window
        {
            /// <summary>
            /// Organiza IDs de comando por circuito no caminho rápido.
            ///
            /// Regra:
            /// - TUG/TUE/Força não é alterado por esta rotina;
            /// - Somente grupos com Tipo/Grupo/Uso de Iluminação passam por ID de comando;
            /// - O mesmo circuito de iluminação recebe o mesmo ID de comando;
            /// - Circuitos diferentes recebem IDs diferentes dentro do mesmo QDC/arquivo da chamada.
            /// </summary>
            private static void ReorganizarIdsComandoPorCircuitoRapido(
                List<CircuitarGrupoRapido> grupos,
                HashSet<string> idsComandoOcupadosNoQdc,
                Dictionary<string, HashSet<string>> idsComandoOcupadosPorQdcECircuitoV58)
            {
                // The outer catch swallows any failure, so groups already handled keep their new
                // IDs and the rest stay as they were.
                try
                {
                    if (grupos == null || grupos.Count == 0)
                        return;

                    // Only groups whose combined Tipo, Grupo and Uso text contains "ilumin" and
                    // that have a circuit are handled. The ordering fixes which group claims an ID
                    // first: groups tied on the value
                    // BelravelFinalObterPrimeiroNumeroCircuitoLocal returns are ordered by trimmed
                    // circuit text, then Ambiente, then Grupo, all ignoring case.
                    var gruposOrdenados = grupos
                        .Where(g => g != null)
                        .Where(g =>
                        {
                            try
                            {
                                // Contains is ordinal and case-sensitive, so a group only matches
                                // when Normalizar's output holds the lowercase substring.
                                return CmdCircuitarAmbiente.Normalizar(
                                        (g.Tipo ?? string.Empty) + " " +
                                        (g.Grupo ?? string.Empty) + " " +
                                        (g.Uso ?? string.Empty))
                                    .Contains("ilumin");
                            }
                            catch
                            {
                                // A group whose text cannot be built or normalized is dropped from
                                // the run, not treated as lighting.
                                return false;
                            }
                        })
                        .Where(g => !string.IsNullOrWhiteSpace(g.Circuito))
                        .OrderBy(g => BelravelFinalObterPrimeiroNumeroCircuitoLocal(g.Circuito))
                        .ThenBy(g => (g.Circuito ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                        .ThenBy(g => (g.Ambiente ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                        .ThenBy(g => (g.Grupo ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Nothing to do when no group passes the lighting and circuit filters.
                    if (gruposOrdenados.Count == 0)
                        return;

                    // Rastreamento interno de IDs usados por QDC + circuito.
                    // A chave é a MESMA usada pelo quadro (qdc|circuito).
                    var idsPorQdcECircuito = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                    // Per-key cursor passed by ref to ProximoIdComandoLivreRapido, so each search
                    // for a free ID resumes where the last one for that key stopped. It starts at
                    // 0 when a key is first seen.
                    var proximoPorQdcECircuito = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // Remembers the first command item that took each "key|ID" pair. A later item
                    // that wants the same ID is checked against it to see whether the two sit on
                    // different physical hosts.
                    var primeiroItemPorQdcECircuitoComando = new Dictionary<string, CircuitarDispositivoItem>(StringComparer.OrdinalIgnoreCase);

                    // Each group has its own try, so an error skips only the rest of that group.
                    foreach (var g in gruposOrdenados)
                    {
                        try
                        {
                            // Blank circuits were filtered out already. This check guards against
                            // the value changing between the filter and this loop.
                            string circuitoBruto = (g.Circuito ?? string.Empty).Trim();
                            if (string.IsNullOrWhiteSpace(circuitoBruto))
                                continue;

                            // If normalization yields nothing, the trimmed raw circuit is used as
                            // the comparison form.
                            string circuitoNormalizado = CmdCircuitarAmbiente.NormalizarCircuitoParaComparacao(circuitoBruto);
                            if (string.IsNullOrWhiteSpace(circuitoNormalizado))
                                circuitoNormalizado = circuitoBruto;

                            // QDC do grupo; na falta dele, o primeiro QDC informado nos itens.
                            string qdc = (g.Qdc ?? string.Empty).Trim();

                            // Without a group QDC, the first item with a non-blank Qdc supplies
                            // one. Items are taken in list order.
                            if (string.IsNullOrWhiteSpace(qdc) && g.Itens != null)
                            {
                                try
                                {
                                    var itemComQdc = g.Itens
                                        .Where(i => i != null)
                                        .FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.Qdc));

                                    if (itemComQdc != null)
                                        qdc = (itemComQdc.Qdc ?? string.Empty).Trim();
                                }
                                catch
                                {
                                }
                            }

                            // The key stays empty unless one of the steps below fills it, and each
                            // later step runs only if it is still empty.
                            string chaveQdcCircuito = string.Empty;

                            // With no QDC at all, the saved occupied-ID table is searched for any
                            // key whose circuit part matches. For example, a saved key "Q1|X"
                            // matches a circuit normalized to "x", because the match ignores case.
                            if (string.IsNullOrWhiteSpace(qdc))
                            {
                                // Se o mesmo circuito já tem IDs ocupados em algum QDC,
                                // reutiliza a chave existente.
                                try
                                {
                                    // When the saved table is null, the scan is skipped and the
                                    // group falls through to QDC_ATUAL.
                                    if (idsComandoOcupadosPorQdcECircuitoV58 != null)
                                    {
                                        // The first matching key in the dictionary's enumeration
                                        // order wins, and its QDC is reused as it stands.
                                        foreach (string chaveExistente in idsComandoOcupadosPorQdcECircuitoV58.Keys)
                                        {
                                            if (string.IsNullOrWhiteSpace(chaveExistente))
                                                continue;

                                            // The circuit is the text after the last '|'. Keys
                                            // with no separator, or one at the very end, are
                                            // skipped.
                                            int posSeparador = chaveExistente.LastIndexOf('|');
                                            if (posSeparador < 0 || posSeparador >= chaveExistente.Length - 1)
                                                continue;

                                            // The text after the separator is compared whole
                                            // against the normalized circuit, not as a prefix.
                                            string circuitoExistente = chaveExistente.Substring(posSeparador + 1);

                                            if (string.Equals(circuitoExistente, circuitoNormalizado, StringComparison.OrdinalIgnoreCase))
                                            {
                                                // The existing key is reused as it stands, so this
                                                // group shares its occupied IDs with the saved QDC.
                                                chaveQdcCircuito = chaveExistente;
                                                break;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                }

                                // Último fallback: QDC_ATUAL.
                                if (string.IsNullOrWhiteSpace(chaveQdcCircuito))
                                    qdc = "QDC_ATUAL";
                            }

                            // A key not reused from the saved table is built from the QDC and
                            // circuit. If BelravelV59ChaveQdcCircuito returns blank, the
                            // normalized circuit alone becomes the key.
                            if (string.IsNullOrWhiteSpace(chaveQdcCircuito))
                                chaveQdcCircuito = BelravelV59ChaveQdcCircuito(qdc, circuitoNormalizado);

                            if (string.IsNullOrWhiteSpace(chaveQdcCircuito))
                                chaveQdcCircuito = circuitoNormalizado;

                            // The first time a key appears in this call, its set is seeded with
                            // the saved IDs, trimmed and uppercased. Later groups with the same
                            // key get this same set, so IDs given out earlier in the call are seen
                            // as taken.
                            if (!idsPorQdcECircuito.TryGetValue(chaveQdcCircuito, out var idsUsadosNoQdcECircuito))
                            {
                                idsUsadosNoQdcECircuito = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                                if (idsComandoOcupadosPorQdcECircuitoV58 != null &&
                                    idsComandoOcupadosPorQdcECircuitoV58.TryGetValue(chaveQdcCircuito, out var idsSalvosNoQdcECircuito) &&
                                    idsSalvosNoQdcECircuito != null)
                                {
                                    // Null or blank saved IDs are skipped, so the seeded set holds
                                    // only real IDs.
                                    foreach (var id in idsSalvosNoQdcECircuito)
                                    {
                                        if (!string.IsNullOrWhiteSpace(id))
                                            idsUsadosNoQdcECircuito.Add(id.Trim().ToUpperInvariant());
                                    }
                                }

                                // The seeded set is stored and reused for every later group with
                                // this key, and keeps gathering IDs across groups.
                                idsPorQdcECircuito[chaveQdcCircuito] = idsUsadosNoQdcECircuito;
                                // The cursor starts at 0 only when the key is first created.
                                // Groups that share the key continue from the stored value.
                                proximoPorQdcECircuito[chaveQdcCircuito] = 0;
                            }

                            // Missing cursor entries default to 0. The local copy is written back
                            // after each free-ID search.
                            if (!proximoPorQdcECircuito.TryGetValue(chaveQdcCircuito, out int proximo))
                                proximo = 0;

                            var itensCosideradosParaCircuito = new List<CircuitarDispositivoItem>();
                            try
                            {
                                // Keeps only the command items of the group and removes entries
                                // that repeat an ElementIdInt, keeping the first. This count picks
                                // the branch: no commands, several modules, or a single command.
                                itensCosideradosParaCircuito = ((g.Itens ?? new List<CircuitarDispositivoItem>())
                                    .Where(i => i != null && ItemEhComandoDeIluminacao(i)))
                                    .GroupBy(i => i.ElementIdInt)
                                    .Select(x => x.First())
                                    .ToList();
                            }
                            catch
                            {
                                // If filtering fails, the group is handled as having no command
                                // items.
                                itensCosideradosParaCircuito = new List<CircuitarDispositivoItem>();
                            }

                            // The lighting items' IDs come from the Revit element's native switch
                            // ID, not from the item's current value. For example, items reading
                            // "A", "B" and "A" give the group "A, B".
                            if (itensCosideradosParaCircuito.Count == 0)
                            {
                                // Sem comando no grupo:
                                // preserva o ID lógico individual de cada item de iluminação.
                                // Não sobrescreve todos os itens do grupo com o ID do primeiro.
                                var listaIdsGrupo = new List<string>();

                                // When the cached document is null or ElementIdInt is not
                                // positive, the ID stays blank and the item's IdComando is
                                // cleared.
                                Document doc = CmdCircuitarAmbiente._belravelSpaceCacheDoc;

                                foreach (var it in (g.Itens ?? new List<CircuitarDispositivoItem>())
                                    .Where(i => i != null && ItemEhIluminacao(i)))
                                {
                                    try
                                    {
                                        string idAtual = string.Empty;

                                        if (doc != null && it.ElementIdInt > 0)
                                        {
                                            var eleAtual = doc.GetElement(
                                                CmdCircuitarAmbiente.CriarElementIdCompat(it.ElementIdInt));

                                            if (eleAtual != null)
                                            {
                                                // The native ID is read and reduced to the logical
                                                // command ID before sanitizing.
                                                idAtual = CmdCircuitarAmbiente.BelravelExtrairIdComandoLogicoDoSwitchIdNativo(
                                                    CmdCircuitarAmbiente.LerIdComandoNativoRevit(eleAtual));
                                            }
                                        }

                                        idAtual = CmdCircuitarAmbiente.BelravelSanitizarIdComando(idAtual);

                                        // Written even when blank, so a lighting item with no
                                        // readable native ID loses any ID it had.
                                        it.IdComando = idAtual;

                                        // Duplicates are compared ignoring case, so the group list
                                        // keeps the first spelling seen.
                                        if (!string.IsNullOrWhiteSpace(idAtual) &&
                                            !listaIdsGrupo.Contains(idAtual, StringComparer.OrdinalIgnoreCase))
                                        {
                                            listaIdsGrupo.Add(idAtual);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                // These IDs are marked as occupied so later command groups on the
                                // same key do not reuse them.
                                foreach (string idGrupo in listaIdsGrupo)
                                {
                                    idsUsadosNoQdcECircuito.Add(idGrupo.Trim().ToUpperInvariant());
                                }

                                // The group ID is the distinct non-blank item IDs joined with ",
                                // ", and is empty if none were found.
                                g.IdComando = string.Join(", ", listaIdsGrupo.ToArray());
                                continue;
                            }

                            // Caso multitecla: 1 ponto com múltiplos módulos.
                            // Cada módulo mantém o seu próprio ID, mas respeita:
                            // - se o ID já está ocupado no QDC + circuito, vai para o próximo livre;
                            // - ids duplicados dentro do mesmo comando são reatribuídos.
                            if (itensCosideradosParaCircuito.Count > 1)
                            {
                                // Tracks the IDs already used by modules of this one command. Only
                                // non-blank IDs are ever added, so a blank ID is never counted as
                                // a duplicate.
                                var idsProcessadosNoComando = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                                // Modules are visited in ElementIdInt order, so the lowest element
                                // keeps a contested ID and later modules are moved.
                                foreach (var item in itensCosideradosParaCircuito.OrderBy(i => i.ElementIdInt))
                                {
                                    try
                                    {
                                        if (item == null)
                                            continue;

                                        string idIndividual = CmdCircuitarAmbiente.BelravelSanitizarIdComando(item.IdComando);

                                        // True when an earlier module of this same command already
                                        // holds this ID.
                                        bool duplicadoNoComando =
                                            idsProcessadosNoComando.Contains(idIndividual);

                                        // Occupied means the ID is already taken on this key,
                                        // either by saved data or by an earlier group or module in
                                        // this call.
                                        bool ocupadoNoQdcECircuito =
                                            !string.IsNullOrWhiteSpace(idIndividual) &&
                                            idsUsadosNoQdcECircuito.Contains(idIndividual);

                                        bool conflitoFisicoCompartilhado = false;
                                        // The key for the ID's first owner is "key|ID". An empty
                                        // ID gives a key ending in "|".
                                        string chaveConflito = chaveQdcCircuito + "|" + idIndividual;

                                        // The host check runs only for a non-blank, occupied ID
                                        // that is not a duplicate and has a recorded first owner.
                                        if (!string.IsNullOrWhiteSpace(idIndividual) &&
                                            ocupadoNoQdcECircuito &&
                                            !duplicadoNoComando &&
                                            primeiroItemPorQdcECircuitoComando.TryGetValue(chaveConflito, out var itemComandoExistente) &&
                                            itemComandoExistente != null)
                                        {
                                            int hostAtualPonto = BelravelHostFisicoComandoRapido(item);
                                            int hostComandoPonto = BelravelHostFisicoComandoRapido(itemComandoExistente);

                                            // The ID may be shared only when both hosts are
                                            // positive and different, and both commands allow a
                                            // shared ID.
                                            conflitoFisicoCompartilhado =
                                                hostAtualPonto > 0 &&
                                                hostComandoPonto > 0 &&
                                                hostAtualPonto != hostComandoPonto &&
                                                BelravelComandoPermiteIdCompartilhadoRapido(item) &&
                                                BelravelComandoPermiteIdCompartilhadoRapido(itemComandoExistente);
                                        }

                                        // Hosts físicos diferentes podem compartilhar o mesmo ID lógico
                                        // quando ambos os comandos permitem ID compartilhado.
                                        if (!string.IsNullOrWhiteSpace(idIndividual) &&
                                            !duplicadoNoComando &&
                                            (!ocupadoNoQdcECircuito || conflitoFisicoCompartilhado))
                                        {
                                            item.IdComando = idIndividual;
                                            idsProcessadosNoComando.Add(idIndividual);
                                            idsUsadosNoQdcECircuito.Add(idIndividual);

                                            // Only the first holder of a key|ID pair is recorded,
                                            // so later shared holders are compared against that
                                            // same owner.
                                            if (!primeiroItemPorQdcECircuitoComando.ContainsKey(chaveConflito))
                                                primeiroItemPorQdcECircuitoComando[chaveConflito] = item;

                                            continue;
                                        }

                                        // The cursor is written back at once so the next search on
                                        // this key continues from it.
                                        string idNovo = ProximoIdComandoLivreRapido(idsUsadosNoQdcECircuito, ref proximo);
                                        proximoPorQdcECircuito[chaveQdcCircuito] = proximo;

                                        // If no free ID is returned, the module keeps its previous
                                        // IdComando.
                                        if (string.IsNullOrWhiteSpace(idNovo))
                                            continue;

                                        item.IdComando = idNovo;
                                        idsProcessadosNoComando.Add(idNovo);

                                        // A newly generated ID is also recorded with this module
                                        // as its first owner.
                                        string chaveNova = chaveQdcCircuito + "|" + idNovo;
                                        if (!primeiroItemPorQdcECircuitoComando.ContainsKey(chaveNova))
                                            primeiroItemPorQdcECircuitoComando[chaveNova] = item;

                                        // Records a diagnostic entry for each module whose ID was
                                        // generated. Modules that kept their own ID skip this
                                        // call.
                                        CmdCircuitarAmbiente.BelravelDiagGrupoRapidoIdComandoV48(
                                            "03_REORGANIZA_ID_MULTITECLA_V6112",
                                            g,
                                            item,
                                            "Multitecla: ID individual preservado/gerado por módulo; grupo não sobrescreve A/B/C");
                                    }
                                    catch
                                    {
                                    }
                                }

                                {
                                    // The group's summary ID lists the distinct sanitized module
                                    // IDs in ElementIdInt order. The group never overwrites the
                                    // modules' own IDs.
                                    var idsGrupo = itensCosideradosParaCircuito
                                        .OrderBy(i => i.ElementIdInt)
                                        .Select(i => CmdCircuitarAmbiente.BelravelSanitizarIdComando(i != null ? i.IdComando : string.Empty))
                                        .Where(id => !string.IsNullOrWhiteSpace(id))
                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                        .ToList();

                                    g.IdComando = string.Join(", ", idsGrupo.ToArray());
                                    continue;
                                }
                            }

                            // Primeiro item do circuito, usado como "dono" do ID deste comando.
                            var primeiroItem = itensCosideradosParaCircuito.FirstOrDefault();
                            // Exactly one command item remains here, and its current ID is the
                            // candidate for the whole group.
                            string idEscolhido = primeiroItem != null ? primeiroItem.IdComando : g.IdComando;

                            idEscolhido = CmdCircuitarAmbiente.BelravelSanitizarIdComando(idEscolhido);

                            // The candidate conflicts when it is already taken on this QDC and
                            // circuit key.
                            bool conflitoCircuito =
                                !string.IsNullOrWhiteSpace(idEscolhido) &&
                                idsUsadosNoQdcECircuito.Contains(idEscolhido);

                            bool conflitoFisicoCompartilhado2 = false;
                            string chaveConflito2 = chaveQdcCircuito + "|" + idEscolhido;

                            // As in the multi-module case, an occupied ID is checked against its
                            // first owner's physical host.
                            if (conflitoCircuito &&
                                primeiroItem != null &&
                                primeiroItemPorQdcECircuitoComando.TryGetValue(chaveConflito2, out var primeiroExistente2) &&
                                primeiroExistente2 != null)
                            {
                                int hostAtual = BelravelHostFisicoComandoRapido(primeiroItem);
                                int hostExistente = BelravelHostFisicoComandoRapido(primeiroExistente2);

                                conflitoFisicoCompartilhado2 =
                                    hostAtual > 0 &&
                                    hostExistente > 0 &&
                                    hostAtual != hostExistente &&
                                    BelravelComandoPermiteIdCompartilhadoRapido(primeiroItem) &&
                                    BelravelComandoPermiteIdCompartilhadoRapido(primeiroExistente2);
                            }

                            // A new ID is drawn when the candidate is blank, or taken without the
                            // shared-host exception. Otherwise the candidate is kept and marked as
                            // used.
                            if (string.IsNullOrWhiteSpace(idEscolhido) || (conflitoCircuito && !conflitoFisicoCompartilhado2))
                            {
                                idEscolhido = ProximoIdComandoLivreRapido(idsUsadosNoQdcECircuito, ref proximo);
                                proximoPorQdcECircuito[chaveQdcCircuito] = proximo;
                            }
                            else
                            {
                                idsUsadosNoQdcECircuito.Add(idEscolhido);
                            }

                            // If no ID could be found, the group and its items are left unchanged.
                            if (string.IsNullOrWhiteSpace(idEscolhido))
                                continue;

                            string chaveConflitoFinal = chaveQdcCircuito + "|" + idEscolhido;

                            // The first owner is recorded only if none exists for this key and ID
                            // yet.
                            if (primeiroItem != null &&
                                !primeiroItemPorQdcECircuitoComando.ContainsKey(chaveConflitoFinal))
                            {
                                primeiroItemPorQdcECircuitoComando[chaveConflitoFinal] = primeiroItem;
                            }

                            // In this branch the group ID is a single ID, not a list.
                            g.IdComando = idEscolhido;

                            if (g.Itens != null)
                            {
                                // Every command item in the raw list gets the ID, including
                                // entries that repeat an ElementIdInt removed by deduplication.
                                // Luminaires and other non-command items are not touched.
                                foreach (var item in g.Itens)
                                {
                                    try
                                    {
                                        if (item == null)
                                            continue;

                                        // V6.0.34:
                                        // Em caminho rápido, o ID lógico entra APENAS na tecla/comando.
                                        // Luminárias/pontos finais de iluminação não recebem ID aqui.
                                        if (CmdCircuitarAmbiente.ItemEhComandoDeIluminacao(item))
                                        {
                                            item.IdComando = idEscolhido;

                                            CmdCircuitarAmbiente.BelravelDiagGrupoRapidoIdComandoV48(
                                                "03_REORGANIZA_ID_V6131",
                                                g,
                                                item,
                                                "ID lógico reorganizado somente na tecla/comando. Luminária permanece sem ID até vínculo nativo.");
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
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
            }

            /// <summary>
            /// Returns true for a blank or failing input, or when the normalized usage equals one
            /// of the listed labels exactly. The comparison is ordinal and case-sensitive, so the
            /// result depends on the case Normalizar produces.
            /// </summary>
            private static bool UsoRapidoGenerico(string uso)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(uso))
                        return true;

                    string n = CmdCircuitarAmbiente.Normalizar(uso);

                    return
                        n == "TUG" ||
                        n == "TUGS" ||
                        n == "TUE" ||
                        n == "TUES" ||
                        n == "FORCA" ||
                        n == "FORÇA" ||
                        n == "ILUMINACAO" ||
                        n == "ILUMINAÇÃO" ||
                        n == "COMANDO";
                }
                catch
                {
                    return true;
                }
            }

            /// <summary>
            /// Takes the largest PotenciaVa of the group and its items. Since pMax starts at 0,
            /// negative values never win.
            /// </summary>
            private static double ObterPotenciaProvavelForcaRapida(CircuitarGrupoRapido g)
            {
                try
                {
                    if (g == null)
                        return 0.0;

                    double pMax = 0.0;

                    if (g.PotenciaVa > pMax)
                        pMax = g.PotenciaVa;

                    if (g.Itens != null)
                    {
                        foreach (var it in g.Itens)
                        {
                            try
                            {
                                if (it == null)
                                    continue;

                                if (it.PotenciaVa > pMax)
                                    pMax = it.PotenciaVa;
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Fallback de segurança:
                    // alguns elementos de chuveiro/forno podem chegar com potência zerada no grupo rápido.
                    // Nesses casos, usa o nome/uso para assumir carga de força (5000 VA ou 5500 VA).
                    if (pMax >= 1000.0)
                        return pMax;

                    string blob = CmdCircuitarAmbiente.Normalizar(
                        (g.Ambiente ?? string.Empty) + " " +
                        (g.Grupo ?? string.Empty) + " " +
                        (g.Uso ?? string.Empty) + " " +
                        (g.Descricao ?? string.Empty));

                    // "chuveiro" is tested first, so text that also names an oven still gives
                    // 5500. For example, a group at 800 VA mentioning only "forno" returns 5000.
                    if (blob.Contains("chuveiro"))
                        return 5500.0;

                    if (blob.Contains("forno") ||
                        blob.Contains("cooktop") ||
                        blob.Contains("bomba") ||
                        blob.Contains("ar condicionado") ||
                        blob.Contains("ar-condicionado"))
                        return 5000.0;

                    // With no matching keyword, the small maximum found is returned, possibly 0.
                    return pMax;
                }
                catch
                {
                    return 0.0;
                }
            }

            /// <summary>
            /// A null group counts as single phase.
            /// </summary>
            private static int ObterNumeroFasesGrupoRapido(CircuitarGrupoRapido g)
            {
                try
                {
                    if (g == null)
                        return 1;

                    int fases;
                    // A parseable group Fase is clamped to 1..3. For example, "4" gives 3 and "0"
                    // gives 1. Text that does not parse falls back to the items.
                    if (!string.IsNullOrWhiteSpace(g.Fase) &&
                        int.TryParse(g.Fase.Trim(), out fases))
                    {
                        if (fases < 1) fases = 1;
                        if (fases > 3) fases = 3;
                        return fases;
                    }

                    // The first item with a parseable Fase decides, clamped the same way. Later
                    // items are ignored.
                    if (g.Itens != null && g.Itens.Count > 0)
                    {
                        foreach (var it in g.Itens)
                        {
                            try
                            {
                                if (it == null)
                                    continue;

                                if (!string.IsNullOrWhiteSpace(it.Fase) &&
                                    int.TryParse(it.Fase.Trim(), out fases))
                                {
                                    if (fases < 1) fases = 1;
                                    if (fases > 3) fases = 3;
                                    return fases;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Conservador:
                    // sem fase explícita, assume monofásico.
                    return 1;
                }
                catch
                {
                    return 1;
                }
            }

            /// <summary>
            /// Corrige circuitos repetidos dentro da mesma chamada no caminho rápido,
            /// gerando circuitos livres para os grupos em conflito.
            /// </summary>
            private static void CorrigirConflitosCircuitacaoRapida(List<CircuitarGrupoRapido> grupos)
            {
                // Groups are placed one at a time. Each is checked against those already accepted,
                // and given a free circuit built from a running number when its circuit is blank
                // or conflicts.
                try
                {
                    if (grupos == null || grupos.Count == 0)
                        return;

                    // Accepted groups and every circuit number they occupy.
                    // GerarCircuitoLivreSemConflitoRapido receives the numbers to avoid.
                    var aceitos = new List<CircuitarGrupoRapido>();
                    var numerosUsados = new HashSet<int>();

                    // Non-lighting groups come first (key 1) and lighting groups last (key 2). On
                    // a clash, power and outlet groups keep their circuits and lighting groups are
                    // the ones moved. Ties are broken by OrdemTipoGrupoRapido, then Ambiente and
                    // Grupo, ignoring case.
                    var ordenados = grupos
                        .Where(g => g != null)
                        .OrderBy(g => TipoCompatibilidadeCircuitoRapido(g) == "ILUMINACAO" ? 2 : 1)
                        .ThenBy(g => OrdemTipoGrupoRapido(g))
                        .ThenBy(g => g.Ambiente ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(g => g.Grupo ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // The running start number for generated circuits. It only grows during the
                    // loop.
                    int proxNumero = 1;

                    foreach (var g in ordenados)
                    {
                        try
                        {
                            if (g == null)
                                continue;

                            // The phase count passed to circuit generation is always kept within
                            // 1..3.
                            int fasesLocal = ObterNumeroFasesGrupoRapido(g);
                            if (fasesLocal < 1) fasesLocal = 1;
                            if (fasesLocal > 3) fasesLocal = 3;

                            // A group with no circuit gets one generated before the conflict
                            // check.
                            if (string.IsNullOrWhiteSpace(g.Circuito))
                            {
                                g.Circuito = GerarCircuitoLivreSemConflitoRapido(
                                    proxNumero,
                                    fasesLocal,
                                    numerosUsados);
                            }

                            // A conflicting circuit is first replaced by one generated from the
                            // current running number.
                            if (CircuitoRapidoConflitaComAceitos(g, aceitos))
                            {
                                g.Circuito = GerarCircuitoLivreSemConflitoRapido(
                                    proxNumero,
                                    fasesLocal,
                                    numerosUsados);
                            }

                            int guardaMove = 0;

                            // If the group still conflicts, the running number is raised and the
                            // circuit regenerated, up to 200 times. After that the group is
                            // accepted with the last circuit, even if it still conflicts.
                            while (CircuitoRapidoConflitaComAceitos(g, aceitos) && guardaMove < 200)
                            {
                                proxNumero++;

                                g.Circuito = GerarCircuitoLivreSemConflitoRapido(
                                    proxNumero,
                                    fasesLocal,
                                    numerosUsados);

                                guardaMove++;
                            }

                            // Every number of the accepted circuit is recorded, so multi-phase
                            // circuits block all their numbers.
                            foreach (int n in NumerosCircuitoRapido(g.Circuito))
                                numerosUsados.Add(n);

                            // Moves the running number past this circuit. For example, with a
                            // largest number of 7 and a running number of 3, the next start
                            // becomes 8.
                            int maxEsta = ObterMaiorNumeroCircuitoLocal(g.Circuito);
                            if (maxEsta >= proxNumero)
                                proxNumero = maxEsta + 1;

                            // Only groups added here are checked for later conflicts. Groups
                            // skipped by an exception do not take part.
                            aceitos.Add(g);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }
}
