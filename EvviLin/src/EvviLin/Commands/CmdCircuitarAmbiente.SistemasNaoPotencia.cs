/*
 * Helpers that find the electrical systems touching the elements of a set of spaces.
 * ExisteCircuitacaoNativaNosAmbientes collects the spaces' devices and their principal elements,
 * adds one level of subcomponents, and reports whether EncontrarSistemasDePotenciaContendoIds
 * returns any system for them. EncontrarSistemasNaoPotenciaContendoIds walks up to parents and
 * down to subcomponents until no new ids appear. It then gathers systems from each element's
 * MEPModel and from a scan of every ElectricalSystem in the document. Both paths feed one
 * dictionary keyed by integer id through BelravelAdicionarSistemaNaoPotencia, which drops systems
 * that SistemaEhCircuitoDePotencia accepts. Exceptions are swallowed throughout, so a failure
 * yields false or whatever was gathered before it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;


namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Returns false for null or empty input, when no devices or usable ids are found, and on
        /// any exception, so callers cannot tell "no circuit" from "lookup failed".
        /// </summary>
        private static bool ExisteCircuitacaoNativaNosAmbientes(Document doc, List<Space> spaces)
        {
            try
            {
                if (doc == null || spaces == null || spaces.Count == 0) return false;

                // An empty string is passed as the third argument, and null entries from the
                // collector are dropped before use.
                var dispositivos = ColetarDispositivosDosAmbientes(doc, spaces, string.Empty)
                    .Where(i => i != null)
                    .ToList();

                if (dispositivos.Count == 0) return false;

                var idsAlvo = new HashSet<int>();
                foreach (var item in dispositivos)
                {
                    try
                    {
                        // Both the device's own id and its ElementoPrincipalIdInt become targets,
                        // and values of zero or below are ignored; the set collapses duplicates
                        // when a device is its own principal element.
                        if (item.ElementIdInt > 0) idsAlvo.Add(item.ElementIdInt);
                        if (item.ElementoPrincipalIdInt > 0) idsAlvo.Add(item.ElementoPrincipalIdInt);
                    }
                    catch { }
                }

                // Expansão mínima (1 nível) para equipamentos com subcomponentes internos que receberam o circuito.
                foreach (var id in idsAlvo.ToList())
                {
                    // The loop walks a ToList snapshot because it adds to idsAlvo, and changing a
                    // HashSet while enumerating it throws. Subcomponents added here are not
                    // expanded in turn, so only one level is covered.
                    try
                    {
                        if (!(doc.GetElement(CriarElementIdCompat(id)) is FamilyInstance fi)) continue;
                        var subIds = fi.GetSubComponentIds();
                        if (subIds == null) continue;
                        foreach (var subId in subIds)
                        {
                            int sid = BelravelIdInt(subId);
                            if (sid > 0) idsAlvo.Add(sid);
                        }
                    }
                    catch { }
                }

                // Ids are converted back to ElementId, and null or InvalidElementId results are
                // discarded before the search.
                var ids = idsAlvo.Where(id => id > 0).Select(id => CriarElementIdCompat(id)).Where(id => id != null && id != ElementId.InvalidElementId).ToList();
                if (ids.Count == 0) return false;

                var sistemas = EncontrarSistemasDePotenciaContendoIds(doc, ids);
                // True as soon as the search returns at least one non-null system.
                return sistemas != null && sistemas.Any(s => s != null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a system to destino keyed by its integer id, unless SistemaEhCircuitoDePotencia
        /// accepts it or the id is zero or below. Errors are ignored, so a bad system is silently
        /// skipped.
        /// </summary>
        private static void BelravelAdicionarSistemaNaoPotencia(ElectricalSystem sistema, Dictionary<int, ElectricalSystem> destino)
        {
            try
            {
                if (sistema == null || destino == null) return;
                if (SistemaEhCircuitoDePotencia(sistema)) return;

                int sid = BelravelIdInt(sistema.Id);
                if (sid <= 0) return;
                // The first system stored under an id wins, which lets several discovery paths
                // feed the same dictionary without duplicates.
                if (!destino.ContainsKey(sid))
                    destino[sid] = sistema;
            }
            catch { }
        }

        /// <summary>
        /// Collects systems from a FamilyInstance's MEPModel into destino. Other element types, or
        /// instances with no MEPModel, add nothing.
        /// </summary>
        private static void BelravelAdicionarSistemasNaoPotenciaDoMEPModel(Document doc, Element elemento, Dictionary<int, ElectricalSystem> destino)
        {
            try
            {
                if (doc == null || elemento == null || destino == null) return;
                if (!(elemento is FamilyInstance fi)) return;
                if (fi.MEPModel == null) return;

                // Método oficial se disponível no runtime.
                try
                {
                    // If this direct call throws, the reflection branch below looks the same
                    // method up by name and calls it instead.
                    var sistemas = fi.MEPModel.GetElectricalSystems();
                    if (sistemas != null)
                    {
                        foreach (var s in sistemas)
                            BelravelAdicionarSistemaNaoPotencia(s, destino);
                    }
                }
                catch
                {
                    // Fallback defensivo via reflexão.
                    try
                    {
                        var mm = fi.MEPModel;
                        // GetMethod with Type.EmptyTypes finds only a public overload with no
                        // parameters, and returns null when there is none, which skips the branch.
                        var mi = mm.GetType().GetMethod("GetElectricalSystems", System.Type.EmptyTypes);
                        if (mi != null)
                        {
                            var ret = mi.Invoke(mm, null);
                            // The generic check matches enumerables of reference types through
                            // covariance. Any other IEnumerable falls to the non-generic branch,
                            // and elements that are not ElectricalSystem are ignored.
                            if (ret is IEnumerable<object> enumObj)
                            {
                                foreach (var o in enumObj)
                                {
                                    try
                                    {
                                        if (o is ElectricalSystem s) BelravelAdicionarSistemaNaoPotencia(s, destino);
                                    }
                                    catch { }
                                }
                            }
                            else if (ret is System.Collections.IEnumerable enumLegacy)
                            {
                                foreach (var o in enumLegacy)
                                {
                                    try
                                    {
                                        if (o is ElectricalSystem s) BelravelAdicionarSistemaNaoPotencia(s, destino);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch { }
                }

                // Fallback adicional via propriedade reflexiva.
                try
                {
                    var mm = fi.MEPModel;
                    // This lookup runs whether or not the method call succeeded, so the same
                    // systems may be offered twice; the dictionary keeps the first. A type without
                    // a public ElectricalSystems property adds nothing.
                    var pi = mm.GetType().GetProperty("ElectricalSystems");
                    if (pi != null)
                    {
                        var prop = pi.GetValue(mm, null);
                        if (prop is IEnumerable<object> enumObj)
                        {
                            foreach (var o in enumObj)
                            {
                                try
                                {
                                    if (o is ElectricalSystem s) BelravelAdicionarSistemaNaoPotencia(s, destino);
                                }
                                catch { }
                            }
                        }
                        else if (prop is System.Collections.IEnumerable enumLegacy)
                        {
                            foreach (var o in enumLegacy)
                            {
                                try
                                {
                                    if (o is ElectricalSystem s) BelravelAdicionarSistemaNaoPotencia(s, destino);
                                }
                                catch { }
                            }
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Returns the systems, other than those SistemaEhCircuitoDePotencia accepts, that contain
        /// any target element or any element reached through its parent and subcomponent links.
        /// Null or all-non-positive input yields an empty list, never null.
        /// </summary>
        private static List<ElectricalSystem> EncontrarSistemasNaoPotenciaContendoIds(Document doc, IEnumerable<int> idsAlvo)
        {
            var encontrados = new Dictionary<int, ElectricalSystem>();
            try
            {
                if (doc == null || idsAlvo == null) return encontrados.Values.ToList();

                // Ids of zero or below are dropped and duplicates collapse.
                var alvos = new HashSet<int>(idsAlvo.Where(id => id > 0));
                if (alvos.Count == 0) return encontrados.Values.ToList();

                // 0) Expansão hierárquica (transitiva):
                // considera não apenas o elemento exato do ambiente, mas também seu pai e filhos do conjunto.
                var idsExpandido = new HashSet<int>(alvos);
                // Breadth-first walk: every id found is queued once and in turn expanded both up
                // and down, so whole assemblies are reached from any member.
                var filaExpansao = new Queue<int>(alvos);
                while (filaExpansao.Count > 0)
                {
                    int cid = filaExpansao.Dequeue();
                    try
                    {
                        if (!(doc.GetElement(CriarElementIdCompat(cid)) is FamilyInstance fi)) continue;

                        // pai
                        try
                        {
                            if (fi.SuperComponent is FamilyInstance parent)
                            {
                                int pid = BelravelIdInt(parent.Id);
                                // HashSet.Add returns false for ids already seen, which keeps the
                                // walk finite. For example, from target 10 with parent 5 whose
                                // subcomponents are 10 and 11, the walk adds 5, then 11, skips 10,
                                // and ends with {10, 5, 11}.
                                if (pid > 0 && idsExpandido.Add(pid))
                                    filaExpansao.Enqueue(pid);
                            }
                        }
                        catch { }

                        // filhos
                        try
                        {
                            var subIds = fi.GetSubComponentIds();
                            if (subIds != null)
                            {
                                foreach (var sid in subIds)
                                {
                                    int subId = BelravelIdInt(sid);
                                    if (subId > 0 && idsExpandido.Add(subId))
                                        filaExpansao.Enqueue(subId);
                                }
                            }
                        }
                        catch { }
                    }
                    catch { }
                }

                // 1) Primeiro, tenta diretamente nos MEPModels dos elementos do ambiente expandido.
                foreach (var cid in idsExpandido)
                {
                    try
                    {
                        var el = doc.GetElement(CriarElementIdCompat(cid));
                        // The element may be null or not a FamilyInstance; the helper returns
                        // without adding anything in those cases.
                        BelravelAdicionarSistemasNaoPotenciaDoMEPModel(doc, el, encontrados);
                    }
                    catch { }
                }

                // 2) Varredura do documento com inclusão ampliada (expandido + exato).
                foreach (var sys in new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null)
                    .ToList())
                {
                    // Every ElectricalSystem in the document is checked, which also catches
                    // systems the MEPModel calls missed. A system that is already stored is kept
                    // under its first entry.
                    try
                    {
                        if (SistemaEhCircuitoDePotencia(sys)) continue;

                        var ids = ObterIdsElementosDoSistema(sys);
                        // Systems with no member ids from ObterIdsElementosDoSistema are skipped.
                        if (ids == null || ids.Count == 0) continue;

                        // One shared id with the expanded set is enough to include the system.
                        if (!ids.Any(id => idsExpandido.Contains(id))) continue;

                        BelravelAdicionarSistemaNaoPotencia(sys, encontrados);
                    }
                    catch { }
                }
            }
            catch { }

            // If an exception stopped the search early, the systems gathered before it are still
            // returned.
            return encontrados.Values.Where(s => s != null).ToList();
        }
    }
}
