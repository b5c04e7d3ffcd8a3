/*
 * Adds lighting switches to an existing native Revit lighting circuit and undoes any side effects,
 * and also adjusts the command's circuit item lists. Before any add, it maps each element to the
 * power circuit that holds it. Each switch is then added in its own transaction. The circuit's
 * element ids before and after the add are compared to find collateral entries. Those entries are
 * removed and put back in their original circuits, or the transaction is rolled back when that
 * repair cannot be verified. Circuit membership is changed through reflection over
 * ElectricalSystem methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Builds a map from element id to the id of the power circuit that holds it, skipping
        /// sistemaIgnorar. The repair step uses this map to send collateral elements back to where
        /// they started. Existing keys are never overwritten, so when an element sits in several
        /// power circuits, the first circuit in collector order wins. A null document yields an
        /// empty map, and an exception returns whatever was gathered so far.
        /// </summary>
        private static Dictionary<int, ElementId> MapearSistemaPotenciaOriginalPorElemento(Document doc, ElectricalSystem sistemaIgnorar)
        {
            var mapa = new Dictionary<int, ElementId>();
            try
            {
                if (doc == null)
                    return mapa;

                // An id of 0 turns the skip off, because the check in the loop also requires
                // idIgnorado > 0.
                int idIgnorado = sistemaIgnorar != null ? BelravelIdInt(sistemaIgnorar.Id) : 0;
                foreach (ElectricalSystem sistema in new FilteredElementCollector(doc)
                             .OfClass(typeof(ElectricalSystem))
                             .Cast<ElectricalSystem>()
                             .Where(s => s != null)
                             .ToList())
                {
                    // Each system has its own try, so one system that cannot be read does not stop
                    // the rest of the map.
                    try
                    {
                        if (!SistemaEhCircuitoDePotencia(sistema))
                            continue;

                        if (idIgnorado > 0 && BelravelIdInt(sistema.Id) == idIgnorado)
                            continue;

                        var ids = ObterIdsElementosDoSistema(sistema);
                        if (ids == null || ids.Count == 0)
                            continue;

                        foreach (int elementId in ids)
                        {
                            // Non-positive ids are dropped and repeats keep their first circuit.
                            // Example: if element 500 is in circuits 10 and 20 and the collector
                            // yields 10 first, then mapa[500] = 10.
                            if (elementId <= 0 || mapa.ContainsKey(elementId))
                                continue;
                            mapa[elementId] = sistema.Id;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return mapa;
        }

        /// <summary>
        /// Undoes collateral entries, meaning elements that joined the lighting circuit together
        /// with idCandidato. It runs inside the caller's open transaction. It returns true with an
        /// empty detalhe when nothing is collateral. It returns true with a filled detalhe only
        /// after checking three things: the candidate is still in the lighting circuit, no
        /// collateral remains there, and each collateral is back in its circuit from
        /// sistemasOriginais. Any other outcome returns false, so the caller can roll back.
        /// </summary>
        private static bool TentarRepararEntradaColateralNoCircuitoIluminacao(
            Document doc,
            ElectricalSystem sistemaIluminacao,
            int idCandidato,
            HashSet<int> antes,
            HashSet<int> depois,
            Dictionary<int, ElementId> sistemasOriginais,
            out string detalhe)
        {
            detalhe = string.Empty;
            try
            {
                if (doc == null || sistemaIluminacao == null)
                    return false;

                var colaterais = ObterIdsEntradaColateralNoCircuitoIluminacao(doc, antes, depois);
                if (colaterais == null || colaterais.Count == 0)
                    return true;

                var idsRemover = colaterais
                    .Where(x => x > 0)
                    .Select(x => CriarElementIdCompat(x))
                    .Where(x => x != null && x != ElementId.InvalidElementId)
                    .ToList();
                // If any id is non-positive or fails conversion, the counts differ and the repair
                // stops, rather than removing only part of the collateral set.
                if (idsRemover.Count != colaterais.Count)
                    return false;

                // The helper returns true once some remove method ran without throwing, so real
                // removal is only confirmed in the verification pass below.
                if (!TentarRemoverElementosDoCircuito(sistemaIluminacao, idsRemover, doc))
                    return false;

                // Regenerating lets the membership reads that follow see the removal. A failed
                // regenerate is ignored here and surfaces later as a failed check.
                try { doc.Regenerate(); } catch { }

                foreach (int colateral in colaterais)
                {
                    // Every collateral needs a known original circuit. If one has none it cannot
                    // be put back, so the whole repair fails.
                    if (sistemasOriginais == null ||
                        !sistemasOriginais.TryGetValue(colateral, out ElementId idSistemaOriginal) ||
                        idSistemaOriginal == null || idSistemaOriginal == ElementId.InvalidElementId)
                        return false;

                    var sistemaOriginal = doc.GetElement(idSistemaOriginal) as ElectricalSystem;
                    // Also rejects an original circuit that is the lighting circuit itself, since
                    // re-adding there would undo the removal.
                    if (sistemaOriginal == null || BelravelIdInt(sistemaOriginal.Id) == BelravelIdInt(sistemaIluminacao.Id))
                        return false;

                    var idsSistemaOriginal = ObterIdsElementosDoSistema(sistemaOriginal);
                    // The element is re-added only when it is not already a member. The add's
                    // outcome is not checked here but in the second pass.
                    if (idsSistemaOriginal == null ||
                        !idsSistemaOriginal.Contains(colateral))
                    {
                        TentarAdicionarElementosAoCircuito(
                            sistemaOriginal,
                            new List<ElementId> { CriarElementIdCompat(colateral) },
                            doc);
                    }
                }

                try { doc.Regenerate(); } catch { }

                // Verification pass: the candidate switch must have survived the removal of the
                // collateral elements.
                var depoisIluminacao = ObterIdsElementosDoSistema(sistemaIluminacao);
                if (depoisIluminacao == null || !depoisIluminacao.Contains(idCandidato))
                    return false;

                // Each collateral must be gone from the lighting circuit and present again in its
                // original circuit. One miss fails the whole repair.
                foreach (int colateral in colaterais)
                {
                    if (depoisIluminacao.Contains(colateral))
                        return false;

                    if (sistemasOriginais == null ||
                        !sistemasOriginais.TryGetValue(colateral, out ElementId idSistemaOriginal))
                        return false;

                    var sistemaOriginal = doc.GetElement(idSistemaOriginal) as ElectricalSystem;
                    if (sistemaOriginal == null)
                        return false;

                    var idsSistemaOriginal = ObterIdsElementosDoSistema(sistemaOriginal);
                    if (idsSistemaOriginal == null || !idsSistemaOriginal.Contains(colateral))
                        return false;
                }

                // Example: candidate 812 with collaterals 40 and 41 gives "Candidato=812;
                // Restaurados=40,41". Invariant culture keeps the numbers free of group
                // separators.
                detalhe = "Candidato=" +
                          idCandidato.ToString(CultureInfo.InvariantCulture) +
                          "; Restaurados=" +
                          string.Join(",", colaterais.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray());
                return true;
            }
            catch
            {
                // Clears detalhe so that a half-built message is never handed back with a failure.
                detalhe = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Reports whether the before/after id sets show collateral entries, and builds one "id
        /// [category] text" entry per collateral for the log. It returns false both when none are
        /// found and on an exception, so the caller treats an error as no collateral. An element
        /// whose description throws is left out of the text but still counts as detected.
        /// </summary>
        private static bool DetectarEntradaColateralNoCircuitoIluminacao(
            Document doc,
            HashSet<int> antes,
            HashSet<int> depois,
            int idCandidato,
            out string detalhe)
        {
            detalhe = string.Empty;
            try
            {
                var colaterais = ObterIdsEntradaColateralNoCircuitoIluminacao(doc, antes, depois);
                if (colaterais == null || colaterais.Count == 0)
                    return false;

                var partes = new List<string>();
                foreach (int idColateral in colaterais)
                {
                    try
                    {
                        var elC = doc.GetElement(CriarElementIdCompat(idColateral));
                        string cat = elC != null && elC.Category != null ? (elC.Category.Name ?? string.Empty) : string.Empty;
                        string nome = elC != null ? ObterNomeElemento(elC) : string.Empty;
                        string fam = elC != null ? ObterFamiliaTipo(elC) : string.Empty;
                        // The family/type text is used first. The element name only fills in when
                        // ObterFamiliaTipo returns null.
                        partes.Add(idColateral.ToString(CultureInfo.InvariantCulture) + " [" + cat + "] " + (fam ?? nome ?? string.Empty));
                    }
                    catch { }
                }

                detalhe = "Candidato=" + idCandidato.ToString(CultureInfo.InvariantCulture) +
                          "; Colaterais=" + string.Join(" | ", partes.ToArray());
                return true;
            }
            catch
            {
                detalhe = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Adds to the native lighting circuit the switches behind lighting command items that
        /// match the given circuit name, voltage and phase. It first gathers distinct switch ids
        /// from every matching item and takes one snapshot of the original power circuits. It then
        /// handles each switch in its own transaction: add, regenerate, verify membership, check
        /// for collateral, repair or roll back, select the panel, and commit. A failure on one
        /// switch rolls back only that switch.
        /// </summary>
        private static void TentarAdicionarInterruptoresAoCircuitoIluminacao(
            Document doc,
            ElectricalSystem sistema,
            FamilyInstance painel,
            List<CircuitarDispositivoItem> itens,
            string circuito,
            double tensao,
            string fase)
        {
            try
            {
                if (doc == null || sistema == null || itens == null || itens.Count == 0)
                    return;

                var interruptores = new List<ElementId>();
                foreach (var item in itens)
                {
                    try
                    {
                        if (item == null || !ItemEhComandoDeIluminacao(item))
                            continue;
                        // Circuit names are compared trimmed and case-insensitive, with null
                        // treated as empty.
                        if (!string.Equals((item.Circuito ?? string.Empty).Trim(), (circuito ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Voltages are rounded to two decimals and may differ by at most 0.01.
                        // Example: 127.004 and 127.0 both round to 127.00 and match, while 220
                        // against 127 is skipped.
                        if (Math.Abs(Math.Round(item.Tensao, 2) - Math.Round(tensao, 2)) > 0.01)
                            continue;
                        if (Normalizar(item.Fase) != Normalizar(fase))
                            continue;

                        var el = doc.GetElement(CriarElementIdCompat(item.ElementIdInt));
                        // One command item can yield several switch ids, and each is kept only
                        // once.
                        foreach (var idCandidato in ObterIdsInterruptorParaCircuitoNativo(doc, el))
                        {
                            if (idCandidato == null || idCandidato == ElementId.InvalidElementId)
                                continue;
                            if (interruptores.Any(x => BelravelIdInt(x) == BelravelIdInt(idCandidato)))
                                continue;
                            interruptores.Add(idCandidato);
                        }
                    }
                    catch { }
                }

                if (interruptores.Count == 0)
                    return;

                // The snapshot is taken once, before any switch is added, and leaves out the
                // target lighting circuit itself.
                var sistemasOriginais = MapearSistemaPotenciaOriginalPorElemento(doc, sistema);
                foreach (var idInterruptor in interruptores)
                {
                    Transaction tx = null;
                    try
                    {
                        int interruptorId = BelravelIdInt(idInterruptor);
                        if (interruptorId <= 0)
                            continue;

                        // Switches already in the circuit are skipped. idsAntes is also the
                        // baseline for the collateral comparison.
                        var idsAntes = ObterIdsElementosDoSistema(sistema);
                        if (idsAntes != null && idsAntes.Contains(interruptorId))
                            continue;

                        tx = new Transaction(doc, "BELRAVEL - Adicionar Interruptor ao Circuito de Iluminação");
                        tx.Start();
                        ConfigurarFalhasParaRollbackSeguro(tx);

                        TentarAdicionarElementosAoCircuito(sistema, new List<ElementId> { idInterruptor }, doc);
                        try { doc.Regenerate(); } catch { }

                        var depois = ObterIdsElementosDoSistema(sistema);
                        // If the switch did not join, only this transaction is rolled back.
                        // Setting tx to null keeps the outer catch from touching it again.
                        if (depois == null || !depois.Contains(interruptorId))
                        {
                            try { if (tx != null && tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { }
                            tx = null;
                            continue;
                        }

                        string detectarFalconDoContexto;
                        if (DetectarEntradaColateralNoCircuitoIluminacao(doc, idsAntes, depois, interruptorId, out detectarFalconDoContexto))
                        {
                            string detalhe;
                            // The repair runs in the same transaction as the add. A failed repair
                            // is therefore discarded by the rollback below, together with the
                            // switch.
                            if (TentarRepararEntradaColateralNoCircuitoIluminacao(
                                doc,
                                sistema,
                                interruptorId,
                                idsAntes,
                                depois,
                                sistemasOriginais,
                                out detalhe))
                            {
                                BelravelDiagCircuitarLogEvento(
                                    "NATIVO_ILUMINACAO_COLATERAL_REPARADO",
                                    "ADD_INTERRUPTOR_RESTAURAR_CARGA",
                                    "Circuito=" + (circuito ?? string.Empty) + "; Detectado=" + (detectarFalconDoContexto ?? string.Empty) + "; Reparo=" + (detalhe ?? string.Empty));
                            }
                            else
                            {
                                // Rolling back removes both the added switch and any partial
                                // repair. The regenerate afterwards refreshes the document before
                                // logging the block and moving on to the next switch.
                                try { if (tx != null && tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { }
                                tx = null;

                                try { doc.Regenerate(); } catch { }
                                BelravelDiagCircuitarLogEvento(
                                    "NATIVO_ILUMINACAO_BLOQUEIO_COLATERAL",
                                    "ROLLBACK_ADD_INTERRUPTOR",
                                    "Circuito=" + (circuito ?? string.Empty) + "; " + (detectarFalconDoContexto ?? string.Empty));
                                continue;
                            }
                        }

                        // The panel is selected only for switches that stayed, and still inside
                        // the transaction so it is committed with them.
                        if (painel != null)
                            TentarSelecionarPainel(sistema, painel);

                        var st = tx.Commit();
                        // tx is cleared after commit so the catch never tries to roll back a
                        // finished transaction.
                        tx = null;
                    }
                    catch
                    {
                        // An exception rolls back the current switch only if its transaction is
                        // still open, then the loop continues with the next switch.
                        try { if (tx != null && tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when every positive id in the circuit is among the selected ids. The
        /// circuit may hold fewer elements than were selected. Example: with selected {1,2,3}, a
        /// circuit {1,2} gives true and a circuit {1,4} gives false. An empty selection, a
        /// selection with no positive ids, an empty circuit, or an exception gives false.
        /// </summary>
        private static bool SistemaContemSomenteIdsSelecionados(ElectricalSystem sistema, List<ElementId> idsSelecionados)
        {
            try
            {
                if (sistema == null || idsSelecionados == null || idsSelecionados.Count == 0)
                    return false;

                var selecionados = new HashSet<int>();
                foreach (var id in idsSelecionados)
                {
                    int idInt = BelravelIdInt(id);
                    if (idInt > 0)
                        selecionados.Add(idInt);
                }
                if (selecionados.Count == 0)
                    return false;

                var idsDoSistema = ObterIdsElementosDoSistema(sistema);
                if (idsDoSistema == null || idsDoSistema.Count == 0)
                    return false;

                foreach (int idNoSistema in idsDoSistema)
                {
                    if (idNoSistema <= 0)
                        continue;
                    if (!selecionados.Contains(idNoSistema))
                        return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds ids to the circuit by reflection. It scans the public methods of the runtime
        /// ElectricalSystem type for a one-parameter AddToCircuit. It calls the first one that
        /// takes an ElementSet or an ElementId collection, then stops. An overload that throws is
        /// skipped and the next one is tried. Nothing is returned, so callers confirm membership
        /// afterwards.
        /// </summary>
        private static void TentarAdicionarElementosAoCircuito(ElectricalSystem sistema, List<ElementId> ids, Document doc)
        {
            try
            {
                if (sistema == null || ids == null || ids.Count == 0 || doc == null)
                    return;

                var m = sistema.GetType().GetMethods();
                foreach (var mi in m)
                {
                    try
                    {
                        if (mi == null) continue;
                        if (mi.Name != "AddToCircuit") continue;
                        var ps = mi.GetParameters();
                        if (ps == null || ps.Length != 1) continue;

                        var pt = ps[0].ParameterType;

                        if (pt == typeof(ElementSet))
                        {
                            // Ids that do not resolve to an element are silently left out of the
                            // set.
                            var set = new ElementSet();
                            foreach (var id in ids)
                            {
                                var e = doc.GetElement(id);
                                if (e != null) set.Insert(e);
                            }
                            mi.Invoke(sistema, new object[] { set });
                            return;
                        }

                        // The parameter type must match exactly. The List<ElementId> is passed as
                        // is, which fits any of the three accepted types.
                        if (pt == typeof(System.Collections.Generic.ICollection<ElementId>) ||
                            pt == typeof(System.Collections.Generic.IList<ElementId>) ||
                            pt == typeof(List<ElementId>))
                        {
                            mi.Invoke(sistema, new object[] { ids });
                            return;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes ids by reflection, trying methods named RemoveFromCircuit, RemoveFromSystem or
        /// Remove. Set and collection overloads are called once. Single-ElementId or Element
        /// overloads are called once per id. Success means a call ran without throwing, not that
        /// the elements actually left the circuit, so the caller still verifies.
        /// </summary>
        private static bool TentarRemoverElementosDoCircuito(ElectricalSystem sistema, List<ElementId> ids, Document doc)
        {
            try
            {
                if (sistema == null || ids == null || ids.Count == 0 || doc == null)
                    return false;

                var m = sistema.GetType().GetMethods();
                foreach (var mi in m)
                {
                    try
                    {
                        if (mi == null) continue;
                        if (mi.Name != "RemoveFromCircuit" &&
                            mi.Name != "RemoveFromSystem" &&
                            mi.Name != "Remove") continue;

                        var ps = mi.GetParameters();
                        if (ps == null || ps.Length != 1) continue;
                        var pt = ps[0].ParameterType;

                        if (pt == typeof(ElementSet))
                        {
                            var set = new ElementSet();
                            foreach (var id in ids)
                            {
                                var e = doc.GetElement(id);
                                if (e != null) set.Insert(e);
                            }
                            mi.Invoke(sistema, new object[] { set });
                            return true;
                        }

                        if (pt == typeof(System.Collections.Generic.ICollection<ElementId>) ||
                            pt == typeof(System.Collections.Generic.IList<ElementId>) ||
                            pt == typeof(List<ElementId>))
                        {
                            mi.Invoke(sistema, new object[] { ids });
                            return true;
                        }

                        // Per-id calls count as success if any one of them works. Example: with
                        // ids {40,41}, if the call for 40 throws and the call for 41 works, the
                        // result is true.
                        if (pt == typeof(ElementId))
                        {
                            bool algum = false;
                            foreach (var id in ids)
                            {
                                try { mi.Invoke(sistema, new object[] { id }); algum = true; } catch { }
                            }
                            if (algum) return true;
                        }

                        // Any parameter type derived from Element is accepted. Ids that do not
                        // resolve to an element are skipped.
                        if (typeof(Element).IsAssignableFrom(pt))
                        {
                            bool algum = false;
                            foreach (var id in ids)
                            {
                                try
                                {
                                    var e = doc.GetElement(id);
                                    if (e == null) continue;
                                    mi.Invoke(sistema, new object[] { e });
                                    algum = true;
                                }
                                catch { }
                            }
                            if (algum) return true;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // Reached when the input is empty or null, or when no matching method ran without
            // throwing.
            return false;
        }

        /// <summary>
        /// Groups the items by Ambiente and level. In each group that has exactly one lighting
        /// command and at least one lighting item, it fills the command's missing circuit, voltage,
        /// phase, Qdc and use from the lighting, and zeroes its load. It then settles a command id
        /// and shares it with lighting items that lack one. Items are changed in place, and a
        /// failing group is skipped without affecting the others.
        /// </summary>
        private static void CompletarComandoUnicoPelaIluminacaoDoAmbiente(List<CircuitarDispositivoItem> itens)
        {
            try
            {
                if (itens == null || itens.Count == 0)
                    return;

                // Group key example: Ambiente "  Cozinha " on level 311 becomes "COZINHA|311".
                var gruposPorAmbiente = itens
                    .Where(i => i != null)
                    .GroupBy(i => string.Concat((i.Ambiente ?? string.Empty).Trim().ToUpperInvariant(), "|", i.NivelIdInt.ToString(CultureInfo.InvariantCulture)))
                    .ToList();

                foreach (var grupo in gruposPorAmbiente)
                {
                    try
                    {
                        var comandos = grupo
                            .Where(i => i != null && ItemEhComandoDeIluminacao(i))
                            .ToList();
                        var iluminacoes = grupo
                            .Where(i => i != null && ItemEhIluminacao(i))
                            .ToList();

                        // Se já existe mais de um comando de iluminação no mesmo ambiente,
                        // não tentamos "preencher por contexto". Isso evita inferência errada.
                        if (comandos.Count != 1)
                            continue;
                        if (iluminacoes.Count == 0)
                            continue;

                        var comando = comandos[0];
                        // Only lighting items whose circuit passes CircuitoNativoNomeadoValido
                        // count as sources of circuit data.
                        var iluminacoesComOrigem = iluminacoes
                            .Where(i => CircuitoNativoNomeadoValido(i.Circuito))
                            .ToList();

                        // Sources are grouped by trimmed circuit, voltage rounded to two decimals,
                        // normalized phase and trimmed Qdc. Two lights on the same circuit name
                        // but with different phases form two groups, so the group is skipped.
                        var circuitosDistintos = iluminacoesComOrigem
                            .GroupBy(i => new
                            {
                                Circuito = (i.Circuito ?? string.Empty).Trim(),
                                Tensao = Math.Round(i.Tensao, 2),
                                Fase = Normalizar(i.Fase),
                                Qdc = (i.Qdc ?? string.Empty).Trim()
                            })
                            .ToList();

                        // Só completa quando há UM único circuito de origem parseado e confiável.
                        if (circuitosDistintos.Count != 1)
                            continue;

                        var origem = circuitosDistintos[0];
                        // The first item of the single source group supplies the voltage, phase,
                        // Qdc and use.
                        var refIluminacao = origem.FirstOrDefault();
                        if (refIluminacao == null)
                            continue;

                        // A valid circuit already on the command is kept. Only an invalid one is
                        // replaced by the group's trimmed circuit name.
                        if (!CircuitoNativoNomeadoValido(comando.Circuito))
                            comando.Circuito = origem.Key.Circuito;

                        // Each field is filled only when missing, meaning a voltage of 0 or less,
                        // or a blank phase or Qdc.
                        if (comando.Tensao <= 0 && refIluminacao.Tensao > 0)
                            comando.Tensao = refIluminacao.Tensao;

                        if (string.IsNullOrWhiteSpace(comando.Fase))
                            comando.Fase = refIluminacao.Fase;

                        if (string.IsNullOrWhiteSpace(comando.Qdc))
                            comando.Qdc = refIluminacao.Qdc;

                        // The use is replaced when it is blank or normalizes to "comando". A fixed
                        // residential lighting label is used when the lighting has no use.
                        if (string.IsNullOrWhiteSpace(comando.Uso) || Normalizar(comando.Uso) == "comando")
                        {
                            var usoRef = refIluminacao != null ? (refIluminacao.Uso ?? string.Empty).Trim() : string.Empty;
                            comando.Uso = !string.IsNullOrWhiteSpace(usoRef)
                                ? usoRef
                                : "Iluminação (Residencial)";
                        }

                        // Comando é trecho de contexto. Não carrega carga própria completa.
                        comando.PotenciaVa = 0;
                        comando.FatorPotencia = 0;

                        // Command id priority: the command's own valid id first, then the first
                        // valid id among all lighting items in the group (not only the source
                        // ones), then "A".
                        string idComandoEscolhido = (comando.IdComando ?? string.Empty).Trim();
                        if (!BelravelIdComandoValido(idComandoEscolhido))
                            idComandoEscolhido = string.Empty;
                        if (string.IsNullOrWhiteSpace(idComandoEscolhido))
                        {
                            idComandoEscolhido = iluminacoes
                                .Select(l => (l.IdComando ?? string.Empty).Trim())
                                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v) && BelravelIdComandoValido(v));
                        }
                        if (string.IsNullOrWhiteSpace(idComandoEscolhido))
                            idComandoEscolhido = "A";

                        comando.IdComando = idComandoEscolhido;

                        // Lighting items with a blank IdComando get the chosen id. Ids already set
                        // are kept even when they differ.
                        foreach (var lum in iluminacoes)
                        {
                            try
                            {
                                if (lum == null)
                                    continue;
                                if (string.IsNullOrWhiteSpace(lum.IdComando))
                                    lum.IdComando = idComandoEscolhido;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Key for the physical device behind a socket item: the main element id when it is
        /// positive, otherwise the item's own element id. A null item or an exception gives -1.
        /// Example: ElementoPrincipalIdInt 0 and ElementIdInt 900 give 900.
        /// </summary>
        private static int ChaveDispositivoFisicoTomada(CircuitarDispositivoItem item)
        {
            try
            {
                if (item == null)
                    return -1;
                if (item.ElementoPrincipalIdInt > 0)
                    return item.ElementoPrincipalIdInt;
                return item.ElementIdInt;
            }
            catch { return -1; }
        }

        private static bool ItemEhTomadaParaSincronizarModulo(CircuitarDispositivoItem item)
        {
            try
            {
                if (item == null)
                    return false;
                // Interruptor (Comando) é item lógico e nunca recebe carga nativa.
                if (Normalizar(item.FuncaoCircuito) == "comando")
                    return false;
                // Beyond the command exclusion above, the decision rests entirely on ItemEhTomada.
                // An exception counts as not a socket.
                return ItemEhTomada(item);
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies socket data from origem to destino field by field, only where origem has a value:
        /// non-blank strings or positive numbers. Empty values in origem never erase destino.
        /// Example: with origem PotenciaVa 0 and destino 600, destino stays at 600.
        /// </summary>
        private static void CopiarDadosTomadaModulo(CircuitarDispositivoItem destino, CircuitarDispositivoItem origem)
        {
            try
            {
                if (destino == null || origem == null)
                    return;

                if (!string.IsNullOrWhiteSpace(origem.Uso))
                    destino.Uso = origem.Uso;
                if (origem.PotenciaVa > 0)
                    destino.PotenciaVa = origem.PotenciaVa;
                if (origem.Tensao > 0)
                    destino.Tensao = origem.Tensao;
                if (origem.FatorPotencia > 0)
                    destino.FatorPotencia = origem.FatorPotencia;
                if (!string.IsNullOrWhiteSpace(origem.Circuito))
                    destino.Circuito = origem.Circuito;
                if (!string.IsNullOrWhiteSpace(origem.Fase))
                    destino.Fase = origem.Fase;
                if (!string.IsNullOrWhiteSpace(origem.Qdc))
                    destino.Qdc = origem.Qdc;
                if (!string.IsNullOrWhiteSpace(origem.Descricao))
                    destino.Descricao = origem.Descricao;
            }
            catch { }
        }

    }
}
