/*
 * Routes one electrical circuit from its panel to each of its loads over a graph of tray and
 * conduit infrastructure, then records the circuit on every tray element those routes cross.
 * ColetarCircuitos builds the list of pickable circuits: it gets loads from the index made by
 * MontarIndiceCargasPorCircuito and falls back to reflection when the index has none.
 * ProcessarCircuitoEletrocalhas takes one picked circuit and anchors the panel and each load to
 * graph nodes. It finds shortest paths between those nodes, then clears the circuit's old records
 * and writes new ones, segment spans and fill values inside a single transaction. The collectors
 * return tray, tray fitting, conduit and conduit fitting elements, de-duplicated by element id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace EvviLin.Commands
{
    public partial class CmdEletrocalhas : IExternalCommand
    {
        /// <summary>
        /// Returns a result object on every path instead of throwing; Success becomes true only
        /// after the write transaction commits, and a conduit-only route returns with OnlyConduit
        /// set and an empty error message.
        /// </summary>
        private static CircuitProcessResult ProcessarCircuitoEletrocalhas(
            Document doc,
            TrayGraph graph,
            CircuitPickerItem item,
            bool mostrarResultadoIndividual)
        {
            CircuitProcessResult result = new CircuitProcessResult();

            // Number and panel name are copied before validation, so even an error result still
            // identifies which circuit failed.
            if (item != null)
            {
                result.CircuitNumber = item.CircuitNumber;
                result.PanelName = item.PanelName;
            }

            if (doc == null || graph == null || item == null || item.System == null)
            {
                result.ErrorMessage = "Circuito inválido.";
                return result;
            }

            ElectricalSystem selectedCircuit = item.System;

            Element panel = null;
            // An exception while reading BaseEquipment is treated the same as having no panel.
            try { panel = selectedCircuit.BaseEquipment; }
            catch { panel = null; }

            if (panel == null)
            {
                result.ErrorMessage = "O circuito não possui QDC/Painel de origem definido.";
                return result;
            }

            // Replaces the picker's panel name with the name read from the panel element itself.
            result.PanelName = NomeElemento(panel);
            result.Panel = panel;

            // Null entries are dropped, and a null Loads list becomes empty, so both end in the
            // "no loads" error below.
            List<Element> loads = item.Loads != null
                ? item.Loads.Where(x => x != null).ToList()
                : new List<Element>();

            result.Loads = loads;

            if (loads.Count == 0)
            {
                result.ErrorMessage = "O circuito não possui cargas/equipamentos terminais identificáveis.";
                return result;
            }

            AttachmentResult originAttachment = EncontrarAncoragemNaRede(panel, graph);
            result.OriginReference = originAttachment;

            // The panel must anchor to the network within MAX_AUTO_ATTACH_MM; a missing anchor
            // reports whatever distance the attachment carries.
            if (!originAttachment.Found || originAttachment.DistanceMm > MAX_AUTO_ATTACH_MM)
            {
                result.ErrorMessage = "Não foi possível associar o QDC/Painel à rede de eletrocalhas. Distância até a rede mais próxima: " +
                                      FormatarMm(originAttachment.DistanceMm) + ".";
                return result;
            }

            CircuitTechnicalData dadosTecnicos = LerDadosTecnicosCircuito(doc, selectedCircuit, panel);
            // A non-blank circuit number from the technical data takes precedence over the number
            // shown in the picker.
            if (dadosTecnicos != null && !string.IsNullOrWhiteSpace(dadosTecnicos.CircuitNumber))
                result.CircuitNumber = dadosTecnicos.CircuitNumber;

            // A set, so tray elements shared by several load routes are written only once.
            HashSet<long> trayElementIds = new HashSet<long>();
            List<RouteSegmentSpan> routeSegmentSpans = new List<RouteSegmentSpan>();
            List<RouteLoadResult> loadResults = new List<RouteLoadResult>();
            List<string> loadWarnings = new List<string>();
            foreach (Element load in loads)
            {
                AttachmentResult loadAttachment = null;
                AttachmentResult compatibleOriginAttachment = null;

                // First tries a pair of anchors chosen from the load's connections; if that fails,
                // only the load is anchored here, and the origin is searched later on the same
                // network as the load.
                if (!TentarEscolherAncoragensCompativeisPorConexoesDaCarga(panel, load, graph, out compatibleOriginAttachment, out loadAttachment))
                    loadAttachment = EncontrarAncoragemNaRede(load, graph);

                RouteLoadResult loadResult = new RouteLoadResult();
                loadResult.Load = load;
                loadResult.Attachment = loadAttachment;

                // A null attachment is reported with an infinite distance in the message.
                if (loadAttachment == null || !loadAttachment.Found || loadAttachment.DistanceMm > MAX_AUTO_ATTACH_MM)
                {
                    loadResult.Found = false;
                    loadResult.Message = "Carga fora do limite de associação automática (" +
                                         FormatarMm(loadAttachment != null ? loadAttachment.DistanceMm : double.PositiveInfinity) + ").";
                    loadResults.Add(loadResult);
                    continue;
                }

                if (compatibleOriginAttachment == null)
                    compatibleOriginAttachment = EncontrarAncoragemNaMesmaRede(panel, graph, loadAttachment.NodeKey);

                loadResult.OriginAttachment = compatibleOriginAttachment;

                if (!compatibleOriginAttachment.Found || compatibleOriginAttachment.DistanceMm > MAX_AUTO_ATTACH_MM)
                {
                    loadResult.Found = false;
                    loadResult.Message = "O QDC não possui ponto de associação válido na mesma rede física desta carga (" +
                                         FormatarMm(compatibleOriginAttachment.DistanceMm) + ").";
                    loadResults.Add(loadResult);
                    continue;
                }

                // Path search runs from the panel anchor node to the load anchor node; a failure
                // is recorded per load and does not stop the other loads.
                PathResult path = EncontrarMenorCaminho(graph, compatibleOriginAttachment.NodeKey, loadAttachment.NodeKey);

                if (!path.Found)
                {
                    loadResult.Found = false;
                    loadResult.Message = "A rede da carga foi encontrada, mas não há caminho conectado até o QDC.";
                    loadResults.Add(loadResult);
                    continue;
                }

                loadResult.Found = true;
                loadResult.Path = path;
                // The graph distance is in feet and is converted with 0.3048; the straight gaps
                // from panel and load to their anchors, in millimetres, are added as virtual
                // lengths. Example: a 100 ft path with gaps of 250 mm and 400 mm gives 30.48 +
                // 0.25 + 0.40 = 31.13 m.
                loadResult.RouteLengthM = path.DistanceFt * 0.3048;
                loadResult.VirtualStartM = compatibleOriginAttachment.DistanceMm / 1000.0;
                loadResult.VirtualEndM = loadAttachment.DistanceMm / 1000.0;
                loadResult.TotalEstimatedM = loadResult.RouteLengthM + loadResult.VirtualStartM + loadResult.VirtualEndM;

                // Ids of zero or below are skipped.
                foreach (long id in path.OwnerElementIds)
                    if (id > 0) trayElementIds.Add(id);

                // Spans from every route are pooled here and later split by element id and merged
                // before writing.
                routeSegmentSpans.AddRange(ExtrairSegmentosCableTrayDoCaminho(graph, path));

                // Gaps at or below VIRTUAL_LATERAL_MIN_TOL_MM, or exact connections, raise no
                // warning; identical panel messages are added only once.
                if (!compatibleOriginAttachment.ExactConnection && compatibleOriginAttachment.DistanceMm > VIRTUAL_LATERAL_MIN_TOL_MM)
                {
                    string msg = "QDC associado geometricamente à rede usada por " +
                        NomeElemento(load) + " (" +
                        compatibleOriginAttachment.DistanceMm.ToString("0", CultureInfo.InvariantCulture) +
                        " mm).";
                    if (!loadWarnings.Contains(msg))
                        loadWarnings.Add(msg);
                }

                if (!loadAttachment.ExactConnection && loadAttachment.DistanceMm > VIRTUAL_LATERAL_MIN_TOL_MM)
                {
                    loadWarnings.Add(
                        NomeElemento(load) + " associado geometricamente à bandeja mais próxima (" +
                        loadAttachment.DistanceMm.ToString("0", CultureInfo.InvariantCulture) + " mm)."
                    );
                }

                loadResults.Add(loadResult);
            }

            // Failed loads are kept alongside successful ones so the result and the CSV show both.
            result.LoadResults = loadResults;

            List<RouteLoadResult> routes = loadResults.Where(x => x.Found).ToList();
            // Uses the closest origin anchor among the successful routes, falling back to the
            // panel's general anchor when none has one.
            AttachmentResult origin = routes.Where(x => x != null && x.OriginAttachment != null && x.OriginAttachment.Found).OrderBy(x => x.OriginAttachment.DistanceMm).Select(x => x.OriginAttachment).FirstOrDefault() ?? originAttachment;

            // The id set can also be empty when every path only has owner ids of zero or below.
            if (routes.Count == 0 || trayElementIds.Count == 0)
            {
                StringBuilder failureMessage = new StringBuilder();
                failureMessage.Append("Nenhuma rota válida foi encontrada para as cargas deste circuito.");

                // At most five failing loads are listed, each with its own message or "sem
                // caminho".
                List<RouteLoadResult> failures = loadResults
                    .Where(x => x != null && !x.Found)
                    .Take(5)
                    .ToList();

                if (failures.Count > 0)
                {
                    failureMessage.AppendLine();
                    failureMessage.AppendLine();
                    foreach (RouteLoadResult fail in failures)
                    {
                        failureMessage.AppendLine("• " + NomeElemento(fail.Load) + ": " +
                            (string.IsNullOrWhiteSpace(fail.Message) ? "sem caminho" : fail.Message));
                    }
                }

                // TrimEnd removes the trailing line break left by the last AppendLine.
                result.ErrorMessage = failureMessage.ToString().TrimEnd();
                return result;
            }

            // Ids with no entry in graph.Elements, or with null elements, are dropped.
            List<Element> routeElements = trayElementIds
                .Where(id => graph.Elements.ContainsKey(id))
                .Select(id => graph.Elements[id])
                .Where(x => x != null)
                .ToList();

            bool hasTrayOrLadder = routeElements.Where(EhElementoCableTray).Any();

            // No tray or ladder on the route means it runs only through conduit: the old tray
            // records of this circuit are still cleared, and the result carries OnlyConduit
            // instead of Success.
            if (!hasTrayOrLadder)
            {
                try
                {
                    using (Transaction t = new Transaction(doc, "BELRAVEL - Limpar rota anterior somente em eletrodutos"))
                    {
                        // A failed start or commit throws, and the catch turns it into an error
                        // result.
                        if (t.Start() != TransactionStatus.Started)
                            throw new InvalidOperationException("Transacao de limpeza nao iniciou.");

                        LimparCircuitoAnteriorDasEletrocalhas(doc, selectedCircuit, dadosTecnicos.CircuitNumber, IdLong(panel.Id));

                        if (t.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Limpeza de rota nao confirmada.");
                    }
                }
                catch (Exception ex)
                {
                    result.ErrorMessage = "A rota usa somente eletrodutos, mas nao foi possivel limpar os registros antigos das eletrocalhas: " + ex.Message;
                    return result;
                }

                result.OnlyConduit = true;
                result.RouteElementCount = routeElements.Count;
                result.ErrorMessage = string.Empty;
                return result;
            }

            // Wiring read from the route elements is applied to the circuit before the write
            // transaction starts, and only when some was found.
            FiacaoRotaData fiacaoRota = LerFiacaoDaRota(routeElements, dadosTecnicos);
            if (fiacaoRota.Found)
                AplicarFiacaoDaRotaAoCircuito(doc, dadosTecnicos, fiacaoRota);

            Dictionary<long, AttachmentResult> elementTerminalMap = new Dictionary<long, AttachmentResult>();
            HashSet<long> terminalConflictIds = new HashSet<long>();

            // Maps each route element to the panel anchor of the first route that crosses it. If a
            // later route crosses it from a different anchor node key (compared
            // case-insensitively), the element is marked as a conflict and loses its terminal.
            // Example: keys "A" and "a" agree, but "A" and "B" conflict.
            foreach (RouteLoadResult route in routes)
            {
                if (route == null || route.Path == null || route.OriginAttachment == null || !route.OriginAttachment.Found || string.IsNullOrWhiteSpace(route.OriginAttachment.NodeKey))
                    continue;

                foreach (long elementId in route.Path.OwnerElementIds.Distinct())
                {
                    // Once an element is in conflict, later routes cannot map it again.
                    if (elementId <= 0 || terminalConflictIds.Contains(elementId))
                        continue;

                    AttachmentResult previous;
                    if (elementTerminalMap.TryGetValue(elementId, out previous))
                    {
                        if (!string.Equals(previous.NodeKey, route.OriginAttachment.NodeKey, StringComparison.OrdinalIgnoreCase))
                        {
                            terminalConflictIds.Add(elementId);
                            elementTerminalMap.Remove(elementId);
                        }
                    }
                    else
                    {
                        elementTerminalMap[elementId] = route.OriginAttachment;
                    }
                }
            }

            double routeLengthMeters =
                routeElements.Sum(ObterComprimentoElementoFt);

            double maximumFillPercent = 0.0;
            int trayCount = 0;

            try
            {
                using (Transaction t = new Transaction(doc, "BELRAVEL - Processar Eletrocalhas"))
                {
                    t.Start();

                    // Clearing and writing happen in the same transaction, so an exception before
                    // Commit discards both together and the old records remain.
                    LimparCircuitoAnteriorDasEletrocalhas(doc, selectedCircuit, dadosTecnicos.CircuitNumber, IdLong(panel.Id));

                    foreach (Element element in routeElements)
                    {
                        AttachmentResult terminalAttachment = null;
                        elementTerminalMap.TryGetValue(IdLong(element.Id), out terminalAttachment);

                        // Stays 0 with a null point unless the element has a usable,
                        // non-conflicting terminal node whose owner id is positive and whose point
                        // is set.
                        long terminalNodeId = 0;
                        XYZ terminalPoint = null;

                        RouteNode terminalNode;
                        if (terminalAttachment != null &&
                            terminalAttachment.Found &&
                            !terminalConflictIds.Contains(IdLong(element.Id)) &&
                            graph.Nodes.TryGetValue(terminalAttachment.NodeKey, out terminalNode) &&
                            terminalNode != null &&
                            terminalNode.OwnerElementId > 0 &&
                            terminalNode.Point != null)
                        {
                            terminalNodeId = terminalNode.OwnerElementId;
                            terminalPoint = terminalNode.Point;
                        }

                        GravarCircuitoNoElementoDeEletrocalha(
                            element,
                            selectedCircuit,
                            panel,
                            dadosTecnicos,
                            terminalNodeId,
                            terminalPoint);

                        // Only straight tray runs receive segment spans, merged from all routes
                        // that crossed that element id.
                        if (EhTrechoCableTray(element))
                        {
                            List<RouteSegmentSpan> spans = MesclarSegmentos(
                                routeSegmentSpans.Where(x => x != null && x.ElementId == IdLong(element.Id)).ToList());

                            GravarSegmentosCircuitoNoTrecho(
                                element,
                                selectedCircuit,
                                panel,
                                dadosTecnicos,
                                spans);
                        }

                        if (EhElementoCableTray(element))
                        {
                            // Only elements with a positive fill value are counted, and the
                            // largest fill is kept for the summary and the CSV.
                            double fill = RecalcularEGravarOcupacao(element);

                            if (fill > 0)
                            {
                                trayCount++;

                                if (fill > maximumFillPercent)
                                    maximumFillPercent = fill;
                            }
                        }
                    }

                    if (t.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Gravacao da rota nao confirmada.");
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Falha ao gravar a rota: " + ex.Message;
                return result;
            }

            // The diagnostic CSV is produced only after a successful commit.
            string csvPath = GerarCsvDiagnosticoEletrocalhas(
                doc,
                dadosTecnicos,
                routeElements,
                loadResults,
                origin,
                maximumFillPercent);

            result.Success = true;
            result.RouteElementCount = routeElements.Count;
            // Invalid element ids are left out of the returned id list.
            result.ElementIds = routeElements
                .Select(x => x.Id)
                .Where(x => x != null && x != ElementId.InvalidElementId)
                .ToList();

            // The individual summary is shown only when the caller requests it.
            if (mostrarResultadoIndividual)
            {
                MostrarResultado(
                    selectedCircuit,
                    panel,
                    dadosTecnicos,
                    graph,
                    routeElements,
                    routes,
                    loadResults,
                    routeLengthMeters,
                    trayCount,
                    maximumFillPercent,
                    origin,
                    loadWarnings,
                    csvPath);
            }

            return result;
        }

        /// <summary>
        /// Lists circuits that have a base panel, a non-blank number and at least one load, sorted
        /// by panel name, then by NaturalCircuitSortKey, then by raw number. A circuit that throws
        /// is skipped silently, and a failure of the whole query returns whatever was gathered so
        /// far.
        /// </summary>
        private static List<CircuitPickerItem> ColetarCircuitos(
            Document doc,
            Dictionary<long, List<Element>> cargasPorCircuito)
        {
            List<CircuitPickerItem> items = new List<CircuitPickerItem>();

            try
            {
                IEnumerable<ElectricalSystem> systems =
                    new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .WhereElementIsNotElementType()
                    .Cast<ElectricalSystem>()
                    .Where(x => x != null);

                foreach (ElectricalSystem sys in systems)
                {
                    try
                    {
                        Element panel = null;

                        try { panel = sys.BaseEquipment; }
                        catch { panel = null; }

                        if (panel == null)
                            continue;

                        string number = SafeCircuitNumber(sys);

                        if (string.IsNullOrWhiteSpace(number))
                            continue;

                        long circuitId = IdLong(sys.Id);

                        List<Element> loads = new List<Element>();

                        List<Element> fromIndex;

                        // Loads from the index exclude the panel's own id and keep one element per
                        // id.
                        if (cargasPorCircuito != null &&
                            cargasPorCircuito.TryGetValue(circuitId, out fromIndex) &&
                            fromIndex != null)
                        {
                            loads = fromIndex
                                .Where(x =>
                                    x != null &&
                                    IdLong(x.Id) != IdLong(panel.Id))
                                .GroupBy(x => IdLong(x.Id))
                                .Select(g => g.First())
                                .ToList();
                        }

                        // Reflection is used only when the index gives no loads.
                        if (loads.Count == 0)
                        {
                            loads = TentarLerElementosDoSistemaPorReflexao(sys, panel);
                        }

                        if (loads == null || loads.Count == 0)
                            continue;

                        items.Add(new CircuitPickerItem
                        {
                            System = sys,
                            CircuitNumber = number,
                            PanelName = NomeElemento(panel),
                            Loads = loads,
                            LoadCount = loads.Count
                        });
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return items
                .OrderBy(x => x.PanelName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => NaturalCircuitSortKey(x.CircuitNumber))
                .ThenBy(x => x.CircuitNumber, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Maps each electrical system id to every family instance that reports it through its MEP
        /// model. One instance can appear under several systems, and consumers remove the panel and
        /// duplicates. Instances or systems that throw are skipped.
        /// </summary>
        private static Dictionary<long, List<Element>> MontarIndiceCargasPorCircuito(Document doc)
        {
            Dictionary<long, List<Element>> dict =
                new Dictionary<long, List<Element>>();

            try
            {
                IEnumerable<FamilyInstance> instances =
                    new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .WhereElementIsNotElementType()
                    .Cast<FamilyInstance>()
                    .Where(x => x != null);

                foreach (FamilyInstance fi in instances)
                {
                    try
                    {
                        if (fi.MEPModel == null)
                            continue;

                        ICollection<ElectricalSystem> systems =
                            fi.MEPModel.GetElectricalSystems();

                        if (systems == null)
                            continue;

                        foreach (ElectricalSystem sys in systems)
                        {
                            if (sys == null)
                                continue;

                            long sysId = IdLong(sys.Id);

                            // System ids of zero or below are not indexed.
                            if (sysId <= 0)
                                continue;

                            List<Element> list;

                            if (!dict.TryGetValue(sysId, out list))
                            {
                                list = new List<Element>();
                                dict[sysId] = list;
                            }

                            list.Add(fi);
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

            return dict;
        }

        /// <summary>
        /// Reads a public property named "Elements" by reflection and keeps only Element items
        /// other than the panel, one per id. Any exception leaves the list with the items gathered
        /// so far.
        /// </summary>
        private static List<Element> TentarLerElementosDoSistemaPorReflexao(ElectricalSystem sistema, Element painel)
        {
            List<Element> result = new List<Element>();

            try
            {
                if (sistema == null)
                    return result;

                PropertyInfo prop = sistema.GetType().GetProperty("Elements");

                IEnumerable raw =
                    prop != null
                    ? prop.GetValue(sistema, null) as IEnumerable
                    : null;

                if (raw == null)
                    return result;

                // With no panel, -1 is used, which matches no real element id.
                long painelId = painel != null ? IdLong(painel.Id) : -1;

                foreach (object o in raw)
                {
                    Element e = o as Element;

                    if (e == null)
                        continue;

                    if (IdLong(e.Id) == painelId)
                        continue;

                    result.Add(e);
                }
            }
            catch
            {
            }

            return result
                .GroupBy(x => IdLong(x.Id))
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Each category has its own try block, so a failure in fittings still returns the straight
        /// trays, and the reverse.
        /// </summary>
        private static List<Element> ColetarElementosEletrocalha(Document doc)
        {
            List<Element> result = new List<Element>();

            try
            {
                result.AddRange(
                    new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_CableTray)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(x => x != null));
            }
            catch
            {
            }

            try
            {
                result.AddRange(
                    new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_CableTrayFitting)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(x => x != null));
            }
            catch
            {
            }

            return result
                .GroupBy(x => IdLong(x.Id))
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Starts from the tray and tray fitting list, adds conduits and conduit fittings in
        /// separate try blocks, then de-duplicates the combined list by id.
        /// </summary>
        private static List<Element> ColetarElementosInfraestruturaRoteavel(Document doc)
        {
            List<Element> result = ColetarElementosEletrocalha(doc);

            try
            {
                result.AddRange(new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(x => x != null));
            }
            catch { }

            try
            {
                result.AddRange(new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ConduitFitting)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(x => x != null));
            }
            catch { }

            return result.GroupBy(x => IdLong(x.Id)).Select(g => g.First()).ToList();
        }

    }
}
