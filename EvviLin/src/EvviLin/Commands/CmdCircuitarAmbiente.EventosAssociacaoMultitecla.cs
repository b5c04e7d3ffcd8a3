/*
 * Runs an interactive Revit association between multi-key switch commands and luminaires, then
 * records the result only in the in-memory items. For each room/circuit group with two or more
 * distinct command IDs, it highlights the switches of one key, shows a dialog, and lets the user
 * pick luminaires that still lack a valid ID; the chosen items get that ID. Two selection filters
 * limit picking, one to allowed luminaire ids (a nested component counts as its parent) and one to
 * allowed switch ids. The handler needs Preparar before its Execute runs; it snapshots luminaire
 * IDs first so that Esc or an error restores them, then reports pending work or success to the
 * window. The native-link assistant handler's Solicitar methods store a requested group index and
 * mode string, plus a destination index for the parallel-key request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarDispositivoItem
        {
            public double FatorPotencia { get; set; }
            public string Circuito { get; set; }
            public string Uso { get; set; }
            public string Fase { get; set; }
            public string Qdc { get; set; }
            public string Descricao { get; set; }
            /// <summary>
            /// Compared only after BelravelSanitizarIdComando and case-insensitively; a blank
            /// value, or one not among its group's command IDs, makes a luminaire count as pending.
            /// </summary>
            public string IdComando { get; set; }
            public string ClassificacaoCargaBelravel { get; set; }
            public string TipoCargaBelravel { get; set; }
            public string DescricaoCargaBelravel { get; set; }
            public string FuncaoCircuito { get; set; }
        }

        /// <summary>
        /// One room and circuit pair with its command devices and luminaires. The constructor
        /// creates both lists, but the setters can assign null, and Execute skips groups where
        /// either list is null.
        /// </summary>
        private class BelravelGrupoAssociacaoMultitecla
        {
            public int NivelIdInt { get; set; }
            public string Ambiente { get; set; }
            public string Circuito { get; set; }
            public List<CircuitarDispositivoItem> Comandos { get; set; }
            public List<CircuitarDispositivoItem> Luminarias { get; set; }

            public BelravelGrupoAssociacaoMultitecla()
            {
                Comandos = new List<CircuitarDispositivoItem>();
                Luminarias = new List<CircuitarDispositivoItem>();
            }
        }

        /// <summary>
        /// Restricts PickObjects to the luminaires still pending, so already associated or foreign
        /// elements cannot be clicked.
        /// </summary>
        private class BelravelFiltroLuminariasAssociacao : ISelectionFilter
        {
            private readonly HashSet<int> _idsPermitidos;
            private readonly Document _doc;

            public BelravelFiltroLuminariasAssociacao(Document doc, IEnumerable<int> idsPermitidos)
            {
                _doc = doc;
                // Ids of zero or below are dropped, and a null sequence gives an empty set that
                // rejects every element.
                _idsPermitidos = new HashSet<int>((idsPermitidos ?? Enumerable.Empty<int>()).Where(id => id > 0));
            }

            /// <summary>
            /// Returns the allowed id of the element itself, or else of its SuperComponent parent;
            /// for example, clicking a part nested in allowed fixture 500 yields 500. Any other
            /// case, including an exception, gives -1.
            /// </summary>
            private int ResolverIdLuminariaPermitida(Element elem)
            {
                try
                {
                    if (elem == null)
                        return -1;

                    int idDireto = CmdCircuitarAmbiente.BelravelIdInt(elem.Id);
                    if (idDireto > 0 && _idsPermitidos.Contains(idDireto))
                        return idDireto;

                    // Aceita a luminária-pai quando o usuário clica em um
                    // componente hospedado nela.
                    FamilyInstance fi = elem as FamilyInstance;
                    // Only one level of nesting is checked; a grandparent fixture is not found.
                    FamilyInstance hostFi = fi != null ? fi.SuperComponent as FamilyInstance : null;

                    if (hostFi != null)
                    {
                        int idHost = CmdCircuitarAmbiente.BelravelIdInt(hostFi.Id);
                        if (idHost > 0 && _idsPermitidos.Contains(idHost))
                            return idHost;
                    }
                }
                catch
                {
                }

                return -1;
            }

            public bool AllowElement(Element elem)
            {
                return ResolverIdLuminariaPermitida(elem) > 0;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                try
                {
                    if (reference == null)
                        return false;

                    // With no document the element is null, so the reference is rejected.
                    Element elem = _doc != null ? _doc.GetElement(reference.ElementId) : null;
                    return ResolverIdLuminariaPermitida(elem) > 0;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Unlike the luminaire filter, this one accepts only an exact id match and does not walk
        /// up to a parent component.
        /// </summary>
        private class BelravelFiltroInterruptoresAssociacao : ISelectionFilter
        {
            private readonly HashSet<int> _idsPermitidos;

            public BelravelFiltroInterruptoresAssociacao(IEnumerable<int> idsPermitidos)
            {
                _idsPermitidos = new HashSet<int>((idsPermitidos ?? Enumerable.Empty<int>()).Where(id => id > 0));
            }

            public bool AllowElement(Element elem)
            {
                try
                {
                    return elem != null && _idsPermitidos.Contains(CmdCircuitarAmbiente.BelravelIdInt(elem.Id));
                }
                catch
                {
                    return false;
                }
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                try
                {
                    return reference != null && _idsPermitidos.Contains(CmdCircuitarAmbiente.BelravelIdInt(reference.ElementId));
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs inside Revit's external event context, which allows modal TaskDialog and
        /// PickObjects calls from a modeless window.
        /// </summary>
        private class BelravelAssociacaoMultiteclaExternalEventHandler : IExternalEventHandler
        {
            private readonly UIDocument _uidoc;
            private readonly Document _doc;
            /// <summary>
            /// Not readonly because Preparar replaces it; the items in it are shared with the
            /// caller and changed in place.
            /// </summary>
            private List<BelravelGrupoAssociacaoMultitecla> _grupos;
            /// <summary>
            /// Receives the final outcome; when null, the outcome is not shown to anyone.
            /// </summary>
            public CircuitarAmbienteWindow Janela { get; set; }

            public BelravelAssociacaoMultiteclaExternalEventHandler(UIDocument uidoc, Document doc)
            {
                _uidoc = uidoc;
                _doc = doc;
                _grupos = new List<BelravelGrupoAssociacaoMultitecla>();
            }

            /// <summary>
            /// Must be called before the event is raised; null becomes an empty list, which makes
            /// Execute report that nothing is pending.
            /// </summary>
            public void Preparar(List<BelravelGrupoAssociacaoMultitecla> grupos)
            {
                _grupos = grupos ?? new List<BelravelGrupoAssociacaoMultitecla>();
            }

            public void Execute(UIApplication app)
            {
                // Declared outside the try so both catch blocks can restore the values it holds.
                Dictionary<int, string> snapshotIds = new Dictionary<int, string>();

                try
                {
                    if (_uidoc == null || _doc == null || _grupos == null || _grupos.Count == 0)
                    {
                        NotificarJanela(false, "Nenhuma associação multitecla pendente foi encontrada.");
                        return;
                    }

                    // The first occurrence of each element id wins, so a luminaire listed in
                    // several groups keeps only its first IdComando; a restore writes that value
                    // to every item with that id.
                    foreach (BelravelGrupoAssociacaoMultitecla grupparaSnapshot in _grupos)
                    {
                        if (grupparaSnapshot == null || grupparaSnapshot.Luminarias == null)
                            continue;

                        foreach (CircuitarDispositivoItem luzSnapshot in grupparaSnapshot.Luminarias)
                        {
                            if (luzSnapshot != null && luzSnapshot.ElementIdInt > 0 && !snapshotIds.ContainsKey(luzSnapshot.ElementIdInt))
                                snapshotIds[luzSnapshot.ElementIdInt] = luzSnapshot.IdComando ?? string.Empty;
                        }
                    }

                    int totalAplicado = 0;

                    foreach (BelravelGrupoAssociacaoMultitecla grupo in _grupos)
                    {
                        if (grupo == null || grupo.Comandos == null || grupo.Luminarias == null)
                            continue;

                        // Distinct keeps the first spelling, then sorting sets the prompt order;
                        // for example "B2", "a1", "A1" becomes "a1", "B2".
                        List<string> comandosDoAmbiente = grupo.Comandos
                            .Select(c => c != null ? CmdCircuitarAmbiente.BelravelSanitizarIdComando(c.IdComando) : string.Empty)
                            .Where(v => !string.IsNullOrWhiteSpace(v))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        // Zero or one distinct command means the group is not multi-key, so no
                        // prompt is needed.
                        if (comandosDoAmbiente.Count <= 1)
                            continue;

                        HashSet<string> idsDoGrupo = new HashSet<string>(comandosDoAmbiente, StringComparer.OrdinalIgnoreCase);

                        for (int ordemComando = 0; ordemComando < comandosDoAmbiente.Count; ordemComando++)
                        {
                            string idComando = comandosDoAmbiente[ordemComando];

                            List<CircuitarDispositivoItem> luminariasComOsIds = grupo.Luminarias
                                .Where(l => l != null && string.Equals(
                                    CmdCircuitarAmbiente.BelravelSanitizarIdComando(l.IdComando),
                                    idComando,
                                    StringComparison.OrdinalIgnoreCase))
                                .ToList();

                            // Pending means blank or foreign to this group, so an ID copied from
                            // another circuit is offered again.
                            List<CircuitarDispositivoItem> luminariasPendentes = grupo.Luminarias
                                .Where(l => l != null && (
                                    string.IsNullOrWhiteSpace(CmdCircuitarAmbiente.BelravelSanitizarIdComando(l.IdComando)) ||
                                    !idsDoGrupo.Contains(CmdCircuitarAmbiente.BelravelSanitizarIdComando(l.IdComando))))
                                .ToList();

                            // A key is skipped only when nothing is pending and it already has
                            // luminaires; a key with no luminaires still gets its dialog even if
                            // nothing is pending.
                            if (luminariasPendentes.Count == 0 && luminariasComOsIds.Count > 0)
                                continue;

                            List<CircuitarDispositivoItem> comandosDaTecla = grupo.Comandos
                                .Where(c => c != null && string.Equals(
                                    CmdCircuitarAmbiente.BelravelSanitizarIdComando(c.IdComando),
                                    idComando,
                                    StringComparison.OrdinalIgnoreCase))
                                .ToList();

                            try
                            {
                                // Only switches that still exist in the document are selected and
                                // zoomed to. Failures are ignored so a view that cannot show them
                                // does not stop the association.
                                List<ElementId> idsComandos = comandosDaTecla
                                    .Select(c => CmdCircuitarAmbiente.CriarElementIdCompat(c.ElementIdInt))
                                    .Where(id => id != null && id != ElementId.InvalidElementId && _doc.GetElement(id) != null)
                                    .ToList();

                                if (idsComandos.Count > 0)
                                {
                                    _uidoc.Selection.SetElementIds(idsComandos);

                                    try
                                    {
                                        _uidoc.ShowElements(idsComandos);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch
                            {
                            }

                            // The key label is the first non-blank FamiliaTipo among this key's
                            // switches, or empty when there is none.
                            string tecla = comandosDaTecla
                                .Select(c => c == null ? string.Empty : c.FamiliaTipo ?? string.Empty)
                                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;

                            string jaAssociadas = luminariasComOsIds.Count > 0
                                ? "\nJá associadas a este comando: " + luminariasComOsIds.Count.ToString(CultureInfo.InvariantCulture) + "."
                                : string.Empty;

                            // Modal; the pick below starts only after the user closes this dialog.
                            TaskDialog.Show(
                                "BELRAVEL Electric Tools - Associação Multitecla",
                                "COMANDO " + idComando + "\n\n" +
                                "Ambiente: " + CmdCircuitarAmbiente.FormatarAmbienteParaExibicao(grupo.Ambiente) + "\n" +
                                "Circuito: " + (grupo.Circuito ?? string.Empty) + "\n" +
                                (!string.IsNullOrWhiteSpace(tecla) ? "Tecla: " + tecla + "\n" : string.Empty) +
                                jaAssociadas +
                                "\n\nSelecione TODAS as luminárias ainda sem comando que são acionadas por esta tecla.\n\n" +
                                "Use Ctrl para selecionar mais de uma luminária e finalize a seleção no Revit.\n" +
                                "Pressione Esc para cancelar toda a associação.");

                            List<CircuitarDispositivoItem> luminariasAtuaisPendentes = grupo.Luminarias
                                .Where(l => l != null && (
                                    string.IsNullOrWhiteSpace(CmdCircuitarAmbiente.BelravelSanitizarIdComando(l.IdComando)) ||
                                    !idsDoGrupo.Contains(CmdCircuitarAmbiente.BelravelSanitizarIdComando(l.IdComando))))
                                .ToList();

                            // Nothing left to pick for this key, so the dialog was only
                            // informative.
                            if (luminariasAtuaisPendentes.Count == 0)
                                continue;

                            // Only luminaires still pending in this group are selectable, which
                            // keeps a key from taking over another key's luminaires.
                            HashSet<int> idsSelecionaveisAtual = new HashSet<int>(luminariasAtuaisPendentes
                                .Select(l => l.ElementIdInt)
                                .Where(id => id > 0));

                            // Pressing Esc throws OperationCanceledException. That ends the whole
                            // run, not just this key, and the outer catch restores the snapshot,
                            // undoing keys already assigned.
                            IList<Reference> referenciasSelecionadasLuz = _uidoc.Selection.PickObjects(
                                ObjectType.Element,
                                new BelravelFiltroLuminariasAssociacao(_doc, idsSelecionaveisAtual),
                                "BELRAVEL - Comando " + idComando + ": selecione as luminárias acionadas por esta tecla e finalize a seleção.");

                            if (referenciasSelecionadasLuz == null || referenciasSelecionadasLuz.Count == 0)
                                continue;

                            // Each reference is turned back into a pending luminaire id, so a
                            // click on a nested component still updates its parent fixture item.
                            HashSet<int> idsPickMapeados = new HashSet<int>(referenciasSelecionadasLuz
                                .Select(r => r != null ? ResolverIdPickLuminaria(r, idsSelecionaveisAtual) : -1)
                                .Where(id => id > 0));

                            // Every pending item whose id was picked takes this key's ID;
                            // duplicate items with the same element id are each assigned and
                            // counted.
                            foreach (CircuitarDispositivoItem item in luminariasAtuaisPendentes)
                            {
                                if (item != null && idsPickMapeados.Contains(item.ElementIdInt))
                                {
                                    item.IdComando = idComando;
                                    totalAplicado++;
                                }
                            }
                        }
                    }

                    // A second pass over all groups, including skipped ones, lists what still
                    // needs attention after the prompts.
                    List<string> pendencias = new List<string>();

                    foreach (BelravelGrupoAssociacaoMultitecla grupo in _grupos)
                    {
                        if (grupo == null || grupo.Comandos == null || grupo.Luminarias == null)
                            continue;

                        // Unsorted here, so the messages follow the groups' command order rather
                        // than the prompt order.
                        List<string> comandosDoAmbiente = grupo.Comandos
                            .Select(c => c != null ? CmdCircuitarAmbiente.BelravelSanitizarIdComando(c.IdComando) : string.Empty)
                            .Where(v => !string.IsNullOrWhiteSpace(v))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        HashSet<string> idsDoGrupo = new HashSet<string>(comandosDoAmbiente, StringComparer.OrdinalIgnoreCase);

                        // Uses the same pending rule as the prompt loop, blank or not a command of
                        // this group.
                        int semComando = grupo.Luminarias.Count(l =>
                        {
                            if (l == null)
                                return false;

                            string idItem = CmdCircuitarAmbiente.BelravelSanitizarIdComando(l.IdComando);
                            return string.IsNullOrWhiteSpace(idItem) || !idsDoGrupo.Contains(idItem);
                        });

                        if (semComando > 0)
                        {
                            pendencias.Add(
                                CmdCircuitarAmbiente.FormatarAmbienteParaExibicao(grupo.Ambiente) +
                                " / circuito " + (grupo.Circuito ?? string.Empty) + ": " +
                                semComando.ToString(CultureInfo.InvariantCulture) +
                                " luminária(s) ainda sem comando.");
                        }

                        // Reports every command that no luminaire in the group carries.
                        foreach (string id in comandosDoAmbiente)
                        {
                            if (!grupo.Luminarias.Any(l => l != null && string.Equals(
                                    CmdCircuitarAmbiente.BelravelSanitizarIdComando(l.IdComando),
                                    id,
                                    StringComparison.OrdinalIgnoreCase)))
                            {
                                pendencias.Add(
                                    CmdCircuitarAmbiente.FormatarAmbienteParaExibicao(grupo.Ambiente) +
                                    " / circuito " + (grupo.Circuito ?? string.Empty) +
                                    ": comando " + id + " ficou sem luminária associada.");
                            }
                        }
                    }

                    // At most six entries are listed; with eight, six bullets are followed by a
                    // final "• ...". The assignments made are kept and not restored, but the
                    // outcome is reported as unsuccessful.
                    if (pendencias.Count > 0)
                    {
                        NotificarJanela(false, "Associação multitecla parcialmente concluída.\n" +
                            string.Join("\n", pendencias.Take(6).Select(x => "• " + x).ToArray()) +
                            (pendencias.Count > 6 ? "\n• ..." : string.Empty) +
                            "\n\nRevise a tabela e clique em Aplicar novamente para continuar.");
                        return;
                    }

                    // Reached only when every multi-key group has no pending luminaire and no
                    // command without a luminaire.
                    NotificarJanela(true, "Associação multitecla concluída. " +
                        totalAplicado.ToString(CultureInfo.InvariantCulture) +
                        " luminária(s) receberam o ID da tecla correspondente. Revise A/B/C na tabela e clique em Aplicar novamente.");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Revit's cancel exception, raised by Esc during PickObjects, brings back
                    // every luminaire's IdComando from before the run.
                    RestaurarSnapshot(snapshotIds);
                    NotificarJanela(false, "Associação multitecla cancelada. Nenhum ID novo foi mantido.");
                }
                catch (Exception ex)
                {
                    // Any other failure also restores the snapshot, so a partial run leaves the
                    // table as it was.
                    RestaurarSnapshot(snapshotIds);
                    NotificarJanela(false, "Não foi possível concluir a associação multitecla:\n\n" + ex.Message);
                }
            }

            /// <summary>
            /// A direct hit must be in the allowed set. A parent's id is returned without that
            /// check, but only ids present in the pending list are assigned afterward. There is no
            /// try here, so an exception reaches Execute's catch and triggers a restore.
            /// </summary>
            private int ResolverIdPickLuminaria(Reference reference, HashSet<int> idsPermitidos)
            {
                int idDireto = CmdCircuitarAmbiente.BelravelIdInt(reference.ElementId);
                if (idsPermitidos.Contains(idDireto))
                    return idDireto;

                FamilyInstance fi = _doc.GetElement(reference.ElementId) as FamilyInstance;
                FamilyInstance hostFi = fi != null ? fi.SuperComponent as FamilyInstance : null;
                return hostFi != null ? CmdCircuitarAmbiente.BelravelIdInt(hostFi.Id) : -1;
            }

            /// <summary>
            /// Writes the recorded value back to each luminaire whose element id was captured;
            /// items with an id of zero or below were never captured and stay as they are. Errors
            /// are swallowed so a restore cannot raise a second exception.
            /// </summary>
            private void RestaurarSnapshot(Dictionary<int, string> snapshotIds)
            {
                try
                {
                    if (snapshotIds == null || _grupos == null)
                        return;

                    foreach (BelravelGrupoAssociacaoMultitecla grupo in _grupos)
                    {
                        if (grupo == null || grupo.Luminarias == null)
                            continue;

                        foreach (CircuitarDispositivoItem luz in grupo.Luminarias)
                        {
                            string idAntigo;
                            if (luz != null && snapshotIds.TryGetValue(luz.ElementIdInt, out idAntigo))
                                luz.IdComando = idAntigo ?? string.Empty;
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Exceptions from the window are swallowed so the handler never throws back into
            /// Revit's event loop.
            /// </summary>
            private void NotificarJanela(bool sucesso, string mensagem)
            {
                try
                {
                    if (Janela != null)
                        Janela.ConcluirAssociacaoMultitecla(sucesso, mensagem);
                }
                catch
                {
                }
            }

            /// <summary>
            /// The name Revit shows for this external event handler.
            /// </summary>
            public string GetName()
            {
                return "BELRAVEL - Associação Multitecla";
            }
        }

        private partial class AssistenteVinculoNativoExternalEventHandler : IExternalEventHandler
        {
            private readonly UIDocument _uidoc;
            private readonly Document _doc;
            private readonly List<AssistenteGrupoVinculoNativo> _grupos;
            /// <summary>
            /// Requested group index, mode string and destination index, kept in fields for a later
            /// call of the handler.
            /// </summary>
            private int _indiceSolicitado;
            private string _modoSolicitado;
            private int _indiceParaleloDestino;

            public AssistenteVinculoNativoWindow Janela { get; set; }

            /// <summary>
            /// Defaults are index 0, mode "luminarias" and destination -1, which leaves no
            /// destination set.
            /// </summary>
            public AssistenteVinculoNativoExternalEventHandler(UIDocument uidoc, Document doc, List<AssistenteGrupoVinculoNativo> grupos)
            {
                _uidoc = uidoc;
                _doc = doc;
                _grupos = grupos ?? new List<AssistenteGrupoVinculoNativo>();
                _indiceSolicitado = 0;
                _modoSolicitado = "luminarias";
                _indiceParaleloDestino = -1;
            }

            /// <summary>
            /// Shortcut for the default "luminarias" mode.
            /// </summary>
            public void SolicitarSelecao(int indice)
            {
                SolicitarSelecao(indice, "luminarias");
            }

            public void SolicitarSelecao(int indice, string modo)
            {
                _indiceSolicitado = indice;
                // A blank mode falls back to "luminarias"; any other string is stored as given,
                // without checking.
                _modoSolicitado = string.IsNullOrWhiteSpace(modo) ? "luminarias" : modo;
            }

            /// <summary>
            /// Each of these requests overwrites both index and mode, so only the most recent
            /// request is kept.
            /// </summary>
            public void SolicitarSelecaoMultitecla(int indice)
            {
                _indiceSolicitado = indice;
                _modoSolicitado = "selecionar_multitecla";
            }

            public void SolicitarSelecaoTeclaMultitecla(int indice)
            {
                _indiceSolicitado = indice;
                _modoSolicitado = "selecionar_tecla_multitecla";
            }

            public void SolicitarValidacao(int indice)
            {
                _indiceSolicitado = indice;
                _modoSolicitado = "validar";
            }

            /// <summary>
            /// Only this request sets the destination; the other requests leave the previous
            /// destination value in place.
            /// </summary>
            public void SolicitarAdicionarTeclaParalela(int indiceOrigem, int indiceDestino)
            {
                _indiceSolicitado = indiceOrigem;
                _indiceParaleloDestino = indiceDestino;
                _modoSolicitado = "adicionar_tecla_paralela";
            }
        }
    }
}
