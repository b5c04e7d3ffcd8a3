/*
 * Turns a list of device items into native Revit power circuits for outlets fed from a chosen
 * panel. Items are filtered to outlets and grouped by circuit, voltage, phase and use. For each
 * group the code resolves the element ids to circuit and empties or deletes the power systems that
 * already hold them. It then either adds the elements to a matching existing circuit on the panel
 * or creates a new one. A new circuit is moved to the requested slot in the panel schedule, and
 * spare and space cells are cleared from that schedule through reflection. Each model change runs
 * in its own transaction, committed before the next one starts, and failures show up only in the
 * created and failed counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Handles each group on its own and reports through the out counters. circuitosCriados
        /// counts committed circuits, whether new or existing and updated. circuitosFalhas counts
        /// groups that stopped at some stage. Both counters are set before the try block, so they
        /// hold defined values on every return. The outer empty catch swallows any exception, so
        /// nothing reaches the caller.
        /// </summary>
        private static void CriarCircuitosNativosTomadasDoRevit(
            Document doc,
            Element qdcSelecionado,
            List<CircuitarDispositivoItem> itens,
            out int circuitosCriados,
            out int circuitosFalhas)
        {
            circuitosCriados = 0;
            circuitosFalhas = 0;

            try
            {
                // A null document, a null list or an empty list returns at once with both counters
                // at zero.
                if (doc == null || itens == null || itens.Count == 0) return;

                // painel stays null when the selection is not a FamilyInstance. Panel selection,
                // slot moves and spare cleanup then skip themselves, because each of them checks
                // painel for null.
                FamilyInstance painel = qdcSelecionado as FamilyInstance;

                // Grouping key example: items with Circuito "C5" and " C5 " and Tensao 127.004 and
                // 127.0 share one group, since the circuit is trimmed and the voltage is rounded
                // to 127.00. A different normalized Fase or Uso still splits them into separate
                // circuits.
                var grupos = itens
                    .Where(i => i != null)
                    .Where(i => !string.IsNullOrWhiteSpace(i.Circuito))
                    .Where(i => ItemEhTomada(i))
                    .GroupBy(i => new
                    {
                        Circuito = (i.Circuito ?? "").Trim(),
                        Tensao = Math.Round(i.Tensao, 2),
                        Fase = Normalizar(i.Fase),
                        Uso = Normalizar(i.Uso)
                    })
                    .ToList();

                foreach (var grupo in grupos)
                {
                    // tx is declared outside the per-group try so that the catch at the end can
                    // roll back whichever transaction was assigned last, if it is still open.
                    Transaction tx = null;

                    try
                    {
                        List<ElementId> ids = new List<ElementId>();

                        // An exception while resolving one item is caught here, so only that item
                        // is skipped and the rest of the group is still collected.
                        foreach (CircuitarDispositivoItem item in grupo)
                        {
                            try
                            {
                                ElementId id = CriarElementIdCompat(item.ElementIdInt);
                                Element e = doc.GetElement(id);

                                if (e == null) continue;

                                // Items classified as FORCA join with their own element id,
                                // without subcomponent or host resolution. Duplicates are compared
                                // through BelravelIdInt rather than by object reference.
                                if (string.Equals(TipoCompatibilidadeItemFinal(item), "FORCA", StringComparison.OrdinalIgnoreCase))
                                {
                                    bool jaExisteForca = ids.Any(x => BelravelIdInt(x) == BelravelIdInt(id));
                                    if (!jaExisteForca)
                                        ids.Add(id);
                                    continue;
                                }

                                // Every other item goes through ObterIdsTomadaParaCircuitoNativo.
                                // That call can return the nested electrical subcomponent, its
                                // host, or the element plus its eligible subcomponents, and it may
                                // return nothing.
                                var idsCandidatos = ObterIdsTomadaParaCircuitoNativo(doc, e);

                                foreach (ElementId idCandidato in idsCandidatos)
                                {
                                    if (idCandidato == null || idCandidato == ElementId.InvalidElementId) continue;

                                    // Two items that resolve to the same host or subcomponent add
                                    // it only once. For example, items for ids 101 and 102 that
                                    // both resolve to host 100 leave ids as [100].
                                    bool jaExiste = ids.Any(x => BelravelIdInt(x) == BelravelIdInt(idCandidato));
                                    if (!jaExiste)
                                        ids.Add(idCandidato);
                                }
                            }
                            catch { }
                        }

                        // A group with no resolvable element counts as one failure and leaves the
                        // model untouched.
                        if (ids.Count == 0)
                        {
                            circuitosFalhas++;
                            continue;
                        }

                        // The first item supplies the circuit data for the whole group. All items
                        // in a group share the grouping key, so their circuit, voltage, phase and
                        // use agree.
                        CircuitarDispositivoItem item0 = grupo.FirstOrDefault();

                        // Looks up the power systems that already hold any of the collected ids.
                        // These decide between reusing a circuit, detaching the elements first, or
                        // creating a new circuit directly.
                        List<ElectricalSystem> sistemasComElementos = EncontrarSistemasDePotenciaContendoIds(doc, ids);

                        List<ElectricalSystem> sistemasParaAdicionar = new List<ElectricalSystem>();
                        List<ElectricalSystem> sistemasParaRemover = new List<ElectricalSystem>();

                        // Every non-null system found is queued for removal, so the elements can
                        // leave their current circuits before they join the group's circuit.
                        foreach (ElectricalSystem sistema in sistemasComElementos)
                        {
                            try
                            {
                                if (sistema == null)
                                    continue;

                                // Sistemas que já pertencem à tomada vão para ERRADO.
                                sistemasParaRemover.Add(sistema);
                            }
                            catch { }
                        }

                        if (sistemasParaAdicionar.Count > 0)
                        {
                            tx = new Transaction(doc, "BELRAVEL - Atualizar Circuito Tomada Correto");
                            tx.Start();
                            ConfigurarFalhasParaRollbackSeguro(tx);

                            foreach (ElectricalSystem sistema in sistemasParaAdicionar)
                            {
                                try
                                {
                                    AplicarDadosNoCircuitoNativo(sistema, item0, painel);

                                    if (painel != null)
                                        TentarSelecionarPainel(sistema, painel);
                                }
                                catch { }
                            }

                            TransactionStatus statusAtualizacao = tx.Commit();
                            if (statusAtualizacao == TransactionStatus.Committed)
                                circuitosCriados += sistemasParaAdicionar.Count;
                            else
                                circuitosFalhas++;

                            continue;
                        }

                        // Only when none of the ids belongs to a power system does the code try to
                        // reuse a circuit with this number on the panel. If that circuit is
                        // missing or not compatible, flow falls through to creating a new circuit.
                        if (sistemasComElementos.Count == 0)
                        {
                            ElectricalSystem sistemaExistente = EncontrarSistemaExistentePorCircuito(doc, painel, grupo.Key.Circuito);

                            if (sistemaExistente != null &&
                                SistemaNativoCompativelComItemAtual(sistemaExistente, item0, grupo.Key.Circuito))
                            {
                                tx = new Transaction(doc, "BELRAVEL - Adicionar Tomadas ao Circuito Existente");
                                tx.Start();
                                ConfigurarFalhasParaRollbackSeguro(tx);

                                try
                                {
                                    // Circuit data is written onto each element of the group
                                    // before the elements are added to the circuit. The
                                    // per-element applied and failed counts are discarded.
                                    foreach (CircuitarDispositivoItem item in grupo)
                                    {
                                        try
                                        {
                                            ElementId id = CriarElementIdCompat(item.ElementIdInt);
                                            Element e = doc.GetElement(id);

                                            if (e == null) continue;

                                            int aplicados = 0;
                                            int falhas = 0;

                                            AplicarDadosCircuitacaoNoElemento(e, item, ref aplicados, ref falhas);
                                        }
                                        catch
                                        {
                                        }
                                    }

                                    // Adding the elements, writing the circuit data and selecting
                                    // the panel all run in one transaction, so a commit that does
                                    // not succeed discards all three together.
                                    TentarAdicionarElementosAoCircuito(sistemaExistente, ids, doc);
                                    AplicarDadosNoCircuitoNativo(sistemaExistente, item0, painel);

                                    if (painel != null)
                                        TentarSelecionarPainel(sistemaExistente, painel);

                                    TransactionStatus statusExistente = tx.Commit();
                                    if (statusExistente == TransactionStatus.Committed)
                                    {
                                        // Spare cleanup runs only after the commit, because it
                                        // starts its own transaction, and Revit does not allow a
                                        // second transaction to start while one is open on the
                                        // document.
                                        LimparReservasAutomaticasDaTabelaDoPainel(doc, painel);
                                        circuitosCriados++;
                                    }
                                    else
                                    {
                                        circuitosFalhas++;
                                    }
                                }
                                catch
                                {
                                    // Rolls back only while the transaction is still open; a
                                    // commit that has already run has ended it.
                                    try { if (tx != null && tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { }
                                    circuitosFalhas++;
                                }

                                // Whether this path succeeds or fails, the group skips the
                                // creation step, so an existing compatible circuit is never
                                // duplicated by a new one.
                                continue;
                            }
                        }

                        // Elements are detached from their old systems first, so that the new
                        // circuit is created from ids no longer tied to those systems.
                        if (sistemasParaRemover.Count > 0)
                        {
                            tx = new Transaction(doc, "BELRAVEL - Remover Tomadas do Circuito Antigo");
                            tx.Start();
                            ConfigurarFalhasParaRollbackSeguro(tx);

                            bool algumaRemocaoFeita = false;

                            foreach (ElectricalSystem sistemaAntigo in sistemasParaRemover)
                            {
                                try
                                {
                                    if (sistemaAntigo == null || sistemaAntigo.Id == ElementId.InvalidElementId)
                                        continue;

                                    HashSet<int> idsDoSistema = ObterIdsElementosDoSistema(sistemaAntigo);
                                    // For each old system, the code first removes only the
                                    // selected ids that the system actually holds. If that fails
                                    // and the system holds nothing but selected ids, the whole
                                    // system is deleted instead.
                                    if (TentarRemoverElementosDoCircuito(sistemaAntigo, ids.Where(id => idsDoSistema.Contains(BelravelIdInt(id))).ToList(), doc))
                                        algumaRemocaoFeita = true;
                                    else if (SistemaContemSomenteIdsSelecionados(sistemaAntigo, ids))
                                    {
                                        try
                                        {
                                            doc.Delete(sistemaAntigo.Id);
                                            algumaRemocaoFeita = true;
                                        }
                                        catch { }
                                    }
                                }
                                catch { }
                            }

                            TransactionStatus statusRemocao = tx.Commit();
                            // If the commit does not succeed, or no system was changed, the group
                            // stops here without a new circuit. For example, when both removal and
                            // deletion fail for every old system, algumaRemocaoFeita stays false
                            // and the group counts as a failure.
                            if (statusRemocao != TransactionStatus.Committed || !algumaRemocaoFeita)
                            {
                                circuitosFalhas++;
                                continue;
                            }

                            // Regenerates so that the document reflects the detachments before the
                            // spare cleanup and the circuit creation read it.
                            try { doc.Regenerate(); } catch { }
                            LimparReservasAutomaticasDaTabelaDoPainel(doc, painel);
                        }

                        tx = new Transaction(doc, "BELRAVEL - Criar Circuito Nativo Tomadas Teste");
                        tx.Start();
                        ConfigurarFalhasParaRollbackSeguro(tx);

                        ElectricalSystem novoCircuito = null;

                        try
                        {
                            // If Create throws, novoCircuito stays null. The transaction is still
                            // committed, with no change made, and the group is counted as a
                            // failure below.
                            novoCircuito = ElectricalSystem.Create(doc, ids, ElectricalSystemType.PowerCircuit);
                        }
                        catch
                        {
                            novoCircuito = null;
                        }

                        if (novoCircuito != null)
                        {
                            AplicarDadosNoCircuitoNativo(novoCircuito, item0, painel);

                            if (painel != null)
                                TentarSelecionarPainel(novoCircuito, painel);
                        }

                        TransactionStatus statusAdd = tx.Commit();

                        if (statusAdd == TransactionStatus.Committed && novoCircuito != null)
                        {
                            circuitosCriados++;
                            // The slot move and the cleanup come after the commit because both
                            // open their own transactions. The target number comes from the
                            // trimmed circuit text in the group key.
                            TentarMoverCircuitoParaNumeroDesejado(doc, novoCircuito, painel, grupo.Key.Circuito);
                            LimparReservasAutomaticasDaTabelaDoPainel(doc, painel);
                        }
                        else
                        {
                            circuitosFalhas++;
                        }
                    }
                    catch
                    {
                        circuitosFalhas++;
                        // Rolls back whichever transaction was last started for this group, if it
                        // is still open, after counting the failure.
                        try { if (tx != null && tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves a committed circuit to the panel schedule slot given by the first number in
        /// circuitoDesejado. It returns quietly when an input is missing, a number cannot be read,
        /// the circuit already sits there, another circuit already uses that number, or the panel
        /// has no schedule. When the move succeeds it also writes the text of circuitoDesejado back
        /// into the circuit's parameters.
        /// </summary>
        private static void TentarMoverCircuitoParaNumeroDesejado(Document doc, ElectricalSystem sistema, FamilyInstance painel, string circuitoDesejado)
        {
            Transaction tx = null;

            try
            {
                if (doc == null || sistema == null || painel == null || string.IsNullOrWhiteSpace(circuitoDesejado))
                    return;

                // A result of zero or below, including the -1 that ObterPrimeiroNumeroCircuito
                // returns when no number is found, means there is no usable target and nothing is
                // done.
                int numeroDesejado = ObterPrimeiroNumeroCircuito(circuitoDesejado);
                if (numeroDesejado <= 0)
                    return;

                // The current number is parsed from the circuit text that LerParametroTexto reads
                // under the listed Portuguese and English parameter names.
                int numeroAtual = ObterPrimeiroNumeroCircuito(
                    LerParametroTexto(
                        sistema,
                        new[] {
                        "Número do Circuito",
                        "Numero do Circuito",
                        "Nº Circuito",
                        "N° Circuito",
                        "Circuit Number",
                        "Circuito",
                        "Circuit",
                        "Circuit Name",
                        "Number" }));

                // Example: with a current slot of 3 and a desired slot of 3, nothing happens. With
                // 3 and 7 the move goes ahead, provided no other circuit on the panel already uses
                // 7.
                if (numeroAtual <= 0 || numeroAtual == numeroDesejado)
                    return;

                // Returns when a different system on this panel already carries the desired
                // number, so the move cannot place two circuits on the same number.
                ElectricalSystem existente = EncontrarSistemaExistentePorCircuito(doc, painel, circuitoDesejado);
                if (existente != null && existente.Id != sistema.Id)
                    return;

                PanelScheduleView tabela = EncontrarTabelaPainelDoQdc(doc, painel);
                if (tabela == null)
                    return;

                tx = new Transaction(doc, "BELRAVEL - Mover Circuito Para Posição Desejada");
                tx.Start();
                ConfigurarFalhasParaRollbackSeguro(tx);

                // Circuit numbers are passed directly as schedule slot numbers, for example from
                // slot 3 to slot 7.
                bool moveu = TentarMoverSlotTabelaPainelPorReflexao(tabela, numeroAtual, numeroDesejado);

                // The transaction is committed even when the move did not happen; in that case it
                // carries no change, and the follow-up steps are skipped.
                TransactionStatus status = tx.Commit();
                if (status == TransactionStatus.Committed && moveu)
                {
                    try { doc.Regenerate(); } catch { }
                    LimparReservasAutomaticasDaTabelaDoPainel(doc, painel);

                    // Sincroniza o texto textual para manter o algoritmo anti-duplicidade e os relatórios consistentes.
                    try
                    {
                        int ok = 0, fail = 0;
                        // The text is synchronized in its own transaction after the move has been
                        // committed. Its ok and fail counts are discarded, and a failure here
                        // leaves the move in place.
                        using (Transaction txTexto = new Transaction(doc, "BELRAVEL - Sincronizar Número do Circuito"))
                        {
                            txTexto.Start();
                            ConfigurarFalhasParaRollbackSeguro(txTexto);
                            AplicarParametroTexto(
                                sistema,
                                new[] { "BELRAVEL_Numero_Circuito", "V8_Numero_Circuito", "Circuito", "Circuit" },
                                circuitoDesejado,
                                ref ok, ref fail);
                            txTexto.Commit();
                        }
                    }
                    catch { }
                }
            }
            catch
            {
                // Rolls back the move transaction only while it is still open.
                try { if (tx != null && tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { }
            }
        }

        /// <summary>
        /// Returns the first value from ExtrairNumerosCircuito. It returns -1 when that list is
        /// null or empty or the call throws, which callers treat as no number.
        /// </summary>
        private static int ObterPrimeiroNumeroCircuito(string circuito)
        {
            try
            {
                var nums = ExtrairNumerosCircuito(circuito);
                if (nums != null && nums.Count > 0)
                    return nums[0];
            }
            catch { }

            return -1;
        }

        /// <summary>
        /// Finds the panel schedule for the panel in two passes. The first pass matches a schedule
        /// whose panel, obtained through reflection, has the same integer id. The second pass takes
        /// the first schedule whose normalized name contains the normalized panel name. It returns
        /// null when neither pass matches or anything throws.
        /// </summary>
        private static PanelScheduleView EncontrarTabelaPainelDoQdc(Document doc, FamilyInstance painel)
        {
            try
            {
                if (doc == null || painel == null)
                    return null;

                // The ids are compared as integers through BelravelIdInt, the same way the rest of
                // the command compares ids.
                int painelId = BelravelIdInt(painel.Id);
                string nomePainel = ObterNomeElemento(painel);

                var tabelas = new FilteredElementCollector(doc)
                    .OfClass(typeof(PanelScheduleView))
                    .Cast<PanelScheduleView>()
                    .Where(v => v != null)
                    .ToList();

                foreach (PanelScheduleView tabela in tabelas)
                {
                    try
                    {
                        ElementId idPainelTabela = ObterPainelDaTabelaPorReflexao(tabela);
                        if (idPainelTabela != null && idPainelTabela != ElementId.InvalidElementId && BelravelIdInt(idPainelTabela) == painelId)
                            return tabela;
                    }
                    catch { }
                }

                // The name fallback returns the first schedule, in collector order, whose name
                // contains the panel name. It is used only when no schedule matched by id and the
                // panel has a non-blank name.
                if (!string.IsNullOrWhiteSpace(nomePainel))
                {
                    foreach (PanelScheduleView tabela in tabelas)
                    {
                        try
                        {
                            string nomeTabela = Normalizar(tabela.Name ?? string.Empty);
                            if (nomeTabela.Contains(Normalizar(nomePainel)))
                                return tabela;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Calls a public, parameterless GetPanel method found by reflection. A returned ElementId
        /// is used as is and a returned Element yields its Id. A missing method, any other return
        /// type or an exception gives InvalidElementId.
        /// </summary>
        private static ElementId ObterPainelDaTabelaPorReflexao(PanelScheduleView tabela)
        {
            try
            {
                if (tabela == null)
                    return ElementId.InvalidElementId;

                MethodInfo metodo = tabela.GetType().GetMethod("GetPanel", Type.EmptyTypes);
                if (metodo == null)
                    return ElementId.InvalidElementId;

                object retorno = metodo.Invoke(tabela, null);

                if (retorno is ElementId)
                    return retorno as ElementId;

                Element e = retorno as Element;
                if (e != null)
                    return e.Id;
            }
            catch { }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Clears spare and space cells from the panel's schedule inside its own transaction, so
        /// callers must invoke it only after their own transaction has been committed. It does
        /// nothing when there is no panel or no schedule.
        /// </summary>
        private static void LimparReservasAutomaticasDaTabelaDoPainel(Document doc, FamilyInstance painel)
        {
            Transaction tx = null;

            try
            {
                if (doc == null || painel == null)
                    return;

                PanelScheduleView tabela = EncontrarTabelaPainelDoQdc(doc, painel);
                if (tabela == null)
                    return;

                tx = new Transaction(doc, "BELRAVEL - Limpar Reservas Automáticas Do Painel");
                tx.Start();
                ConfigurarFalhasParaRollbackSeguro(tx);

                int removidos = LimparReservasAutomaticasDaTabelaPorReflexao(tabela);

                // The commit happens even when nothing was removed. The document is regenerated
                // only when at least one cell was removed.
                TransactionStatus status = tx.Commit();

                if (status == TransactionStatus.Committed && removidos > 0)
                {
                    try { doc.Regenerate(); } catch { }
                }
            }
            catch
            {
                try { if (tx != null && tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { }
            }
        }

        /// <summary>
        /// Returns how many remove calls completed without throwing. The caller's transaction must
        /// already be open, because the remove methods change the schedule.
        /// </summary>
        private static int LimparReservasAutomaticasDaTabelaPorReflexao(PanelScheduleView tabela)
        {
            int removidos = 0;

            try
            {
                if (tabela == null)
                    return 0;

                Type tipo = tabela.GetType();

                MethodInfo[] todosMetodos = tipo.GetMethods();

                // Each method is matched by its exact name and a signature of two int parameters,
                // and stays null when no such overload exists.
                MethodInfo metodoIsSpare = todosMetodos.FirstOrDefault(m => MetodoRowColInt(m, "IsSpare"));
                MethodInfo metodoRemoveSpare = todosMetodos.FirstOrDefault(m => MetodoRowColInt(m, "RemoveSpare"));
                MethodInfo metodoIsSpace = todosMetodos.FirstOrDefault(m => MetodoRowColInt(m, "IsSpace"));
                MethodInfo metodoRemoveSpace = todosMetodos.FirstOrDefault(m => MetodoRowColInt(m, "RemoveSpace"));

                // When neither remove method exists there is nothing to call, so the count stays
                // 0.
                if (metodoRemoveSpare == null && metodoRemoveSpace == null)
                    return 0;

                // Limpa múltiplas vezes, porque o Revit pode renumerar a coluna quando uma reserva é removida.
                for (int onda = 0; onda < 8; onda++)
                {
                    // Each wave covers 180 by 40 positions, which is 7200 cells. The wave counts
                    // as productive if any remove call succeeds.
                    bool algumaRemocaoNestaOnda = false;

                    // Alterna o sentido da varredura a cada onda para reduzir deslocamentos.
                    IEnumerable<int> linhas = (onda % 2 == 0)
                        ? Enumerable.Range(1, 180).Reverse()
                        : Enumerable.Range(1, 180);

                    // The outer value, named col, runs from 1 to 180 and is passed as the first
                    // argument. row runs from 1 to 40 and is passed as the second.
                    foreach (int col in linhas)
                    {
                        for (int row = 1; row <= 40; row++)
                        {
                            try
                            {
                                bool tentativa = false;

                                // 1) Preferência: remover somente spare/reserva elétrica.
                                if (metodoRemoveSpare != null)
                                {
                                    // Without an IsSpare method, every cell is treated as a spare
                                    // and the remove is simply attempted, with failures caught. If
                                    // IsSpare throws or returns something other than a bool, the
                                    // cell counts as not a spare.
                                    bool ehSpare = true;

                                    if (metodoIsSpare != null)
                                    {
                                        try
                                        {
                                            object ret = metodoIsSpare.Invoke(tabela, new object[] { col, row });
                                            ehSpare = ret is bool && (bool)ret;
                                        }
                                        catch
                                        {
                                            ehSpare = false;
                                        }
                                    }

                                    if (ehSpare)
                                    {
                                        try
                                        {
                                            metodoRemoveSpare.Invoke(tabela, new object[] { col, row });
                                            removidos++;
                                            algumaRemocaoNestaOnda = true;
                                            tentativa = true;
                                            // After a successful spare removal, continue moves
                                            // straight to the next row, so the space removal is
                                            // not also tried on that cell.
                                            continue;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }

                                // 2) Fallback: remove space.
                                if (!tentativa && metodoRemoveSpace != null)
                                {
                                    // The space check follows the same defaults: a missing IsSpace
                                    // means the remove is tried, and an IsSpace that throws means
                                    // the cell is skipped.
                                    bool ehSpace = true;

                                    if (metodoIsSpace != null)
                                    {
                                        try
                                        {
                                            object ret = metodoIsSpace.Invoke(tabela, new object[] { col, row });
                                            ehSpace = ret is bool && (bool)ret;
                                        }
                                        catch
                                        {
                                            ehSpace = false;
                                        }
                                    }

                                    if (ehSpace)
                                    {
                                        try
                                        {
                                            metodoRemoveSpace.Invoke(tabela, new object[] { col, row });
                                            removidos++;
                                            algumaRemocaoNestaOnda = true;
                                        }
                                        catch { }
                                    }
                                }
                            }
                            catch { }
                        }
                    }

                    // The loop stops early once a wave removes nothing. For example, if the first
                    // wave removes 3 cells and the second removes none, the loop ends after two
                    // waves with removidos equal to 3.
                    if (!algumaRemocaoNestaOnda)
                        break;

                    // Regenerates between waves so the next scan reads the layout as it stands
                    // after the removals.
                    try { tabela.Document.Regenerate(); } catch { }
                }
            }
            catch { }

            return removidos;
        }

        /// <summary>
        /// Returns true only for a method whose name matches exactly, with case counting, and that
        /// takes exactly two int parameters. This picks the row and column overload out of any
        /// same-named overloads.
        /// </summary>
        private static bool MetodoRowColInt(MethodInfo metodo, string nome)
        {
            try
            {
                if (metodo == null)
                    return false;

                if (metodo.Name != nome)
                    return false;

                ParameterInfo[] ps = metodo.GetParameters();
                return ps != null &&
                       ps.Length == 2 &&
                       ps[0].ParameterType == typeof(int) &&
                       ps[1].ParameterType == typeof(int);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same test as MetodoRowColInt, but for a method that takes exactly one int parameter.
        /// </summary>
        private static bool MetodoSlotInt(MethodInfo metodo, string nome)
        {
            try
            {
                if (metodo == null)
                    return false;

                if (metodo.Name != nome)
                    return false;

                ParameterInfo[] ps = metodo.GetParameters();
                return ps != null &&
                       ps.Length == 1 &&
                       ps[0].ParameterType == typeof(int);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves a schedule slot by reflection and returns true only when MoveSlotTo was invoked
        /// without throwing. Invalid or equal slot numbers, a missing method, a refusal from
        /// CanMoveSlotTo or any exception all return false.
        /// </summary>
        private static bool TentarMoverSlotTabelaPainelPorReflexao(PanelScheduleView tabela, int slotAtual, int slotDesejado)
        {
            try
            {
                if (tabela == null || slotAtual <= 0 || slotDesejado <= 0 || slotAtual == slotDesejado)
                    return false;

                // MoveSlotTo is matched by name and by exactly four int parameters.
                MethodInfo metodoMoveSlotTo = tabela.GetType().GetMethods()
                    .FirstOrDefault(m =>
                    {
                        try
                        {
                            if (m == null || m.Name != "MoveSlotTo") return false;
                            ParameterInfo[] ps = m.GetParameters();
                            return ps != null && ps.Length == 4 && ps.All(p => p.ParameterType == typeof(int));
                        }
                        catch { return false; }
                    });

                if (metodoMoveSlotTo == null)
                    return false;

                IList<int> linhasAtual, colunasAtual, linhasDesejado, colunasDesejado;
                // GetCellsBySlotNumber returns the rows and columns covered by a slot, and only
                // the first cell of each slot is used. An empty list makes the indexing throw,
                // which the catch turns into false.
                tabela.GetCellsBySlotNumber(slotAtual, out linhasAtual, out colunasAtual);
                tabela.GetCellsBySlotNumber(slotDesejado, out linhasDesejado, out colunasDesejado);
                // The arguments are ordered as current row, current column, desired row, desired
                // column, and the same array is passed to both the check and the move.
                object[] argsMove = new object[] { linhasAtual[0], colunasAtual[0], linhasDesejado[0], colunasDesejado[0] };

                bool pode = true;

                MethodInfo metodoCanMove = tabela.GetType().GetMethods()
                    .FirstOrDefault(m =>
                    {
                        try
                        {
                            if (m == null || m.Name != "CanMoveSlotTo") return false;
                            ParameterInfo[] ps = m.GetParameters();
                            return ps != null && ps.Length == 4 && ps.All(p => p.ParameterType == typeof(int));
                        }
                        catch { return false; }
                    });

                // CanMoveSlotTo is consulted only when it exists. A missing method, an exception
                // or a return value that is not a bool all leave the move allowed.
                if (metodoCanMove != null)
                {
                    try
                    {
                        object retCan = metodoCanMove.Invoke(tabela, argsMove);
                        if (retCan is bool)
                            pode = (bool)retCan;
                    }
                    catch
                    {
                        pode = true;
                    }
                }

                if (!pode)
                    return false;

                metodoMoveSlotTo.Invoke(tabela, argsMove);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether an item counts as an outlet. An explicit function value wins; otherwise
        /// the combined category, family type and use text is scanned for keywords. Any exception
        /// returns false.
        /// </summary>
        private static bool ItemEhTomada(CircuitarDispositivoItem item)
        {
            try
            {
                if (item == null) return false;

                // A function of "tomada" means true and "comando" means false, both before any
                // keyword check on the text.
                string funcao = Normalizar(item.FuncaoCircuito);
                if (funcao == "tomada")
                    return true;
                if (funcao == "comando")
                    return false;

                string txt = Normalizar(
                    (item.Categoria ?? "") + " " +
                    (item.FamiliaTipo ?? "") + " " +
                    (item.Uso ?? ""));

                // Proteção: luminária nunca entra em teste de tomada por tipo.
                if (txt.Contains("lumin") || txt.Contains("lighting fixture"))
                    return false;

                // Example: category "Electrical Fixtures" with no lighting word matches
                // "electrical fixture". A text containing "lumin" has already returned false
                // above, even if it also contains "tomada".
                bool pareceTomada =
                    txt.Contains("tomada") ||
                    txt.Contains("tug") ||
                    txt.Contains("tue") ||
                    txt.Contains("outlet") ||
                    txt.Contains("socket") ||
                    txt.Contains("receptacle") ||
                    txt.Contains("electrical fixture") ||
                    txt.Contains("dispositivos eletricos");

                return pareceTomada;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses only the category and the family type, not the use field. It is true when a switch
        /// or command word appears and no outlet or lighting word does. For example, "Interruptor
        /// Simples" gives true, while "Tomada com Interruptor" gives false because of "tomada".
        /// </summary>
        private static bool ItemEhInterruptorSimples(CircuitarDispositivoItem item)
        {
            try
            {
                if (item == null) return false;

                string txt = Normalizar(
                    (item.Categoria ?? "") + " " +
                    (item.FamiliaTipo ?? ""));

                return (
                    txt.Contains("interruptor") ||
                    txt.Contains("tecla") ||
                    txt.Contains("switch") ||
                    txt.Contains("comando") ||
                    txt.Contains("command")) &&
                    !txt.Contains("tomada") &&
                    !txt.Contains("outlet") &&
                    !txt.Contains("socket") &&
                    !txt.Contains("receptacle") &&
                    !txt.Contains("tug") &&
                    !txt.Contains("tue") &&
                    !txt.Contains("luminaria") &&
                    !txt.Contains("luminária") &&
                    !txt.Contains("lighting fixture") &&
                    !txt.Contains("lightingfixtures");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when the combined text contains both a switch word and an outlet word. For
        /// example, "Tomada com Interruptor" gives true, while "Tomada 2P+T" alone gives false.
        /// </summary>
        private static bool ItemEhTomadaComInterruptor(CircuitarDispositivoItem item)
        {
            try
            {
                if (item == null) return false;

                string txt = Normalizar(
                    (item.Categoria ?? "") + " " +
                    (item.FamiliaTipo ?? "") + " " +
                    (item.Uso ?? ""));

                bool temInterruptor =
                    txt.Contains("interruptor") ||
                    txt.Contains("switch");

                bool temTomada =
                    txt.Contains("tomada") ||
                    txt.Contains("outlet") ||
                    txt.Contains("socket") ||
                    txt.Contains("receptacle") ||
                    txt.Contains("tug") ||
                    txt.Contains("tue");

                return temInterruptor && temTomada;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A function of "comando" gives true at once. Otherwise the text needs "tomada" and
        /// "interruptor", plus either "comando" or the literal sequence "| interruptor".
        /// </summary>
        private static bool ItemEhComandoTomadaInterruptor(CircuitarDispositivoItem item)
        {
            try
            {
                if (item == null) return false;

                if (Normalizar(item.FuncaoCircuito) == "comando")
                    return true;

                string txt = Normalizar(
                    (item.Categoria ?? "") + " " +
                    (item.FamiliaTipo ?? "") + " " +
                    (item.Uso ?? ""));

                return txt.Contains("tomada") && txt.Contains("interruptor") && (txt.Contains("comando") || txt.Contains("| interruptor"));
            }
            catch
            {
                return false;
            }
        }

        private static bool ItemEhComandoDeIluminacao(CircuitarDispositivoItem item)
        {
            try
            {
                // The item counts as a lighting command when either the plain-switch rule or the
                // outlet-switch command rule accepts it.
                return ItemEhInterruptorSimples(item) || ItemEhComandoTomadaInterruptor(item);
            }
            catch { return false; }
        }

        /// <summary>
        /// Never returns null: the list starts empty and is returned on every path, including after
        /// an exception. It holds the ids that may join a native outlet circuit for the given
        /// element.
        /// </summary>
        private static List<ElementId> ObterIdsTomadaParaCircuitoNativo(Document doc, Element e)
        {
            List<ElementId> ids = new List<ElementId>();

            try
            {
                if (doc == null || e == null)
                    return ids;

                FamilyInstance fiAtual = e as FamilyInstance;
                FamilyInstance hostFi = null;

                try
                {
                    // A SuperComponent that is a FamilyInstance means the element is nested inside
                    // a host instance.
                    hostFi = fiAtual != null ? fiAtual.SuperComponent as FamilyInstance : null;
                }
                catch { hostFi = null; }

                // Se o item já é o subcomponente elétrico real, prioriza ele.
                // Isso evita mover o host para o circuito no lugar do dispositivo elétrico.
                if (hostFi != null)
                {
                    if (ElementoPodeEntrarCircuitoNativoTomada(e))
                    {
                        ids.Add(e.Id);
                        return ids;
                    }

                    // If neither the nested element nor its host qualifies, the early return is
                    // not taken. The normal case below then rechecks the element and looks at its
                    // own subcomponents.
                    if (ElementoPodeEntrarCircuitoNativoTomada(hostFi))
                    {
                        ids.Add(hostFi.Id);
                        return ids;
                    }
                }

                // Caso normal: item não é um subcomponente separado, apenas uma instância/elemento selecionado no chunk.
                if (ElementoPodeEntrarCircuitoNativoTomada(e))
                    ids.Add(e.Id);

                // Eligible subcomponents are added after the element itself, without duplicates.
                // For example, a host holding two nested outlet components yields the host id, if
                // it is eligible, plus both subcomponent ids.
                FamilyInstance fi = e as FamilyInstance;
                if (fi != null)
                {
                    ICollection<ElementId> subIds = null;

                    try { subIds = fi.GetSubComponentIds(); }
                    catch { subIds = null; }

                    if (subIds != null)
                    {
                        foreach (ElementId sid in subIds)
                        {
                            try
                            {
                                Element sub = doc.GetElement(sid);

                                if (ElementoPodeEntrarCircuitoNativoTomada(sub))
                                {
                                    bool jaExiste = ids.Any(x => BelravelIdInt(x) == BelravelIdInt(sid));
                                    if (!jaExiste)
                                        ids.Add(sid);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            return ids;
        }

        /// <summary>
        /// An element qualifies only if it is a FamilyInstance with an MEP model and a category,
        /// and it is in an accepted electrical category. Its name must not suggest a switch on its
        /// own, and its family must have an electrical connector. Any exception gives false.
        /// </summary>
        private static bool ElementoPodeEntrarCircuitoNativoTomada(Element e)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi == null || fi.MEPModel == null || e.Category == null)
                    return false;

                int catId = BelravelIdInt(e.Category.Id);
                string nome = Normalizar(ObterNomeElemento(e) + " " + ObterFamiliaTipo(e));

                bool pareceTomada = nome.Contains("tomada") || nome.Contains("outlet") || nome.Contains("socket") || nome.Contains("receptacle") || nome.Contains("tug") || nome.Contains("tue");
                bool pareceInterruptor = nome.Contains("interruptor") || nome.Contains("switch");

                // Electrical Fixtures is always accepted. Lighting Devices is accepted only when
                // the name or family text suggests an outlet, such as "tomada" or "receptacle".
                bool categoriaEletricaAceita = catId == (int)BuiltInCategory.OST_ElectricalFixtures ||
                                               (pareceTomada && catId == (int)BuiltInCategory.OST_LightingDevices);

                if (!categoriaEletricaAceita)
                    return false;

                // Se o nome/família indica interruptor isolado, NÃO conta como TOMADA para circuito nativo.
                if (pareceInterruptor && !pareceTomada)
                    return false;

                // The last requirement is an electrical connector in the family, checked by
                // FamiliaTemConectorEletrico.
                return FamiliaTemConectorEletrico(fi);
            }
            catch { return false; }
        }
    }
}
