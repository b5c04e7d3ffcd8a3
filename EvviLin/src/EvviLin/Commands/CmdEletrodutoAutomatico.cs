/*
 * Implements a Revit external command that draws conduit runs through elements the user clicks in
 * order. Execute checks the license, shows a configuration dialog with the project's conduit
 * types, then repeats a loop: pick a chain, and inside one transaction route every consecutive
 * pair of elements. Each pair takes one of two paths. One is a corner route, built from the wall
 * segments that GetCornerWallSegments gathers once per command and that TryCornerForPair tests.
 * The other is a general best-pair route. Either route is validated, created segment by segment,
 * joined with elbows, and connected at its ends. A per-chain set of used connector keys keeps
 * later pairs from reusing connectors that earlier pairs already took.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ElectricalConduitOriginal = Autodesk.Revit.DB.Electrical.Conduit;
using EvviLin.Licensing;

namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        private const double DIAMETRO_PADRAO_MM = 20.0;

        // Segmento mínimo cortado pelo barramento.
        // Abaixo de 20 mm, devices muito próximos/sobrepostos em planta geram eletroduto quebrado.
        // Nesse caso, o comando deixa de criar trechos micrométricos.
        private const double MIN_SEGMENT_MM = 20.0;
        private const double SAIDA_RETA_MM = 300.0;
        private const double SAIDA_RETA_CONECTOR_DIAGONAL_MM = 120.0;
        private const double SAIDA_RETA_LUMINARIA_DIAGONAL_MM = 250.0;
        private const double SAIDA_RETA_DISPOSITIVO_LUMINARIA_MM = 120.0;
        private const double SAIDA_RETA_CONDULETE_RIGIDO_MM = 650.0; // 500 mm reta mínima + 150 mm do conduíte curto.
        private const double SAIDA_RETA_GUIA_RIGIDO_MM = 500.0;
        private const double CRUZAMENTO_SALTO_RECUO_MM = 250.0;
        /// <summary>
        /// Besides its own use, TryCornerForPair uses this height as the weight that turns exit
        /// misalignment into a length penalty in its route score.
        /// </summary>
        private const double CRUZAMENTO_SALTO_ALTURA_MM = 150.0;
        private const double CRUZAMENTO_SALTO_FOLGA_MIN_MM = 80.0;

        /// <summary>
        /// Returns the element id as an int, or -1 for a null or invalid id or when neither
        /// property can be read. It tries Value first, then IntegerValue. If Value holds a number
        /// outside the int range, Convert.ToInt32 throws, the inner catch swallows it, and
        /// IntegerValue is tried next.
        /// </summary>
        private static int BelravelIdInt(ElementId id)
        {
            try
            {
                if (id == null || id == ElementId.InvalidElementId) return -1;
                try
                {
                    // The property is looked up by name, so the same code runs whether ElementId
                    // exposes Value, IntegerValue or both. GetProperty returns null for a property
                    // that is absent, and that lookup is simply skipped.
                    PropertyInfo p = typeof(ElementId).GetProperty("Value");
                    if (p != null)
                    {
                        object v = p.GetValue(id, null);
                        if (v != null) return Convert.ToInt32(v);
                    }
                }
                catch { }
                try
                {
                    PropertyInfo p = typeof(ElementId).GetProperty("IntegerValue");
                    if (p != null)
                    {
                        object v = p.GetValue(id, null);
                        if (v != null) return Convert.ToInt32(v);
                    }
                }
                catch { }
            }
            catch { }
            return -1;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The diagnostic session starts before any check, and the outer finally closes it on
            // every return path, including license refusal and cancellation.
            var diagnosticSession = CmdDiagnosticoRegressao.BeginModuleDiagnostic(commandData, "EletrodutoAutomatico");
            try
            {
                if (!EvviLin.Licensing.LicenseManager.EnsureLicenseOrTrial()) return Result.Cancelled;
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc != null ? uidoc.Document : null;
                if (uidoc == null || doc == null)
                    return Result.Cancelled;

                try
                {
                    List<ConduitType> conduitTypes = GetAllConduitTypes(doc);
                    // An empty type list ends the command as Failed rather than Cancelled, because
                    // the dialog has nothing to offer.
                    if (conduitTypes.Count == 0)
                    {
                        TaskDialog.Show("BELRAVEL Electric Tools", "Nenhum tipo de eletroduto foi encontrado no projeto.\n\nCarregue/crie um tipo de eletroduto no Revit e tente novamente.");
                        return Result.Failed;
                    }

                    EletrodutoConfigWindow configWindow = new EletrodutoConfigWindow(conduitTypes, doc);
                    if (configWindow.ShowDialog() != true || configWindow.Config == null)
                        return Result.Cancelled;

                    EletrodutoConfig config = configWindow.Config;
                    // Walls are collected only once, and only when corner mode is on. The list
                    // stays null otherwise, which is safe because cornerWallRouteRequired can only
                    // be true in corner mode.
                    List<BelravelCornerWallSegment> cornerWalls = config.DeviceToDeviceCornerMode
                        ? GetCornerWallSegments(doc)
                        : null;
                    ConduitType selectedConduitType = config.ConduitType;
                    double selectedDiameterMm = config.DiameterMm;

                    bool anyCreated = false;

                    // Each pass handles one chain in its own transaction. The loop ends only when
                    // the picker returns null (Esc with nothing picked) or when an exception
                    // reaches the outer handlers.
                    while (true)
                    {
                        List<Element> selected = PickElementsInClickOrder(uidoc, doc);

                        if (selected == null)
                        {
                            // Leaving after at least one chain produced conduits reports
                            // Succeeded, so earlier committed work is not reported as a
                            // cancellation.
                            return anyCreated ? Result.Succeeded : Result.Cancelled;
                        }

                        // A single element cannot form a pair, so the user is told and picking
                        // starts again without leaving the command.
                        if (selected.Count < 2)
                        {
                            BelravelTechMessageWindow.Show(
                                "BELRAVEL Electric Tools - Eletroduto Automático",
                                "Seleção insuficiente",
                                "Selecione pelo menos 2 elementos para criar o eletroduto.\n\nClique nos elementos em sequência e pressione Esc para inserir/criar os eletrodutos da cadeia.\nPressione Esc sem selecionar nada para sair do comando.");
                            continue;
                        }

                        int createdPoints = 0;
                        int totalConduits = 0;
                        int failedPairs = 0;
                        // Remendos de continuidade: tubos críticos criados por Conduit.Create não entram
                        // em ElectricalSystem; um elbow no encontro mantém os tubos juntos e alinhados.
                        int elbowsCreated = 0;
                        int openingEndpointElbowsCreated = 0;
                        int endpointConnectorsConnected = 0;
                        int endpointConnectorsSkipped = 0;
                        int autoSelectedConnectors = 0;

                        using (Transaction tx = new Transaction(doc, "BELRAVEL - Eletroduto Automático"))
                        {
                            tx.Start();

                            // Holds the keys of connectors already consumed in this chain, so a
                            // later pair cannot route from a connector an earlier pair used. It is
                            // recreated for every chain.
                            HashSet<string> usedCandidateConnectors = new HashSet<string>();

                            // A chain of n elements yields n-1 pairs. For 4 clicks the pairs are
                            // (0,1), (1,2) and (2,3), and each failure only skips its own pair.
                            for (int i = 0; i < selected.Count - 1; i++)
                            {
                                Element from = selected[i];
                                Element to = selected[i + 1];
                                // Lookahead to the element after the destination, passed to the
                                // best-pair search. It is null for the last pair.
                                Element extraDestination = (i + 2 < selected.Count) ? selected[i + 2] : null;

                                // The corner route is used only when both ends are switch or
                                // outlet elements and neither end takes an exit stub. Every other
                                // pair goes through TryGetBestConnectionPair.
                                bool cornerWallRouteRequired = config.DeviceToDeviceCornerMode
                                    && IsSwitchOrOutletElement(from)
                                    && IsSwitchOrOutletElement(to)
                                    && !ShouldUseExitStub(from)
                                    && !ShouldUseExitStub(to);

                                ConnectionCandidate a;
                                ConnectionCandidate b;
                                List<XYZ> cornerPreparedRoute = null;
                                bool hasCandidatePair = cornerWallRouteRequired
                                    ? TryGetWallCornerRoute(cornerWalls, from, to, usedCandidateConnectors, out a, out b, out cornerPreparedRoute)
                                    : TryGetBestConnectionPair(from, to, config, doc.ActiveView, usedCandidateConnectors, extraDestination, out a, out b);

                                if (!hasCandidatePair)
                                {
                                    failedPairs++;
                                    continue;
                                }

                                autoSelectedConnectors += CountAutoSelectedConnectors(a, b);

                                // Candidates closer than the minimum segment length would produce
                                // no conduit at all, so the pair counts as failed.
                                if (a.Point.DistanceTo(b.Point) < MmToFeet(MIN_SEGMENT_MM))
                                {
                                    failedPairs++;
                                    continue;
                                }

                                // The level is resolved from the start point only, and the whole
                                // pair route is created on that level.
                                ElementId levelId = GetBestLevelId(doc, a.Point);
                                if (levelId == ElementId.InvalidElementId)
                                {
                                    failedPairs++;
                                    continue;
                                }

                                try
                                {
                                    // QDC Inferior: o medidor no QGBT precisa alimentar o quadro CDE antes do
                                    // barramento de saída. Neste caso específico, invertemos a ordem dos pontos
                                    // para não começar pelo vertical técnico do QGBT e passar reto sobre o CDE.
                                    bool useLowerQdcExit = config != null
                                        && config.QdcPreference == QdcExitPreference.Inferior
                                        && IsMeteringEquipment(a.Owner)
                                        && IsDistributionBoardEquipment(b.Owner);

                                    List<XYZ> routePoints;
                                    if (cornerWallRouteRequired)
                                    {
                                        routePoints = cornerPreparedRoute;
                                    }
                                    else if (useLowerQdcExit)
                                    {
                                        // The route is built from the distribution board back to
                                        // the meter. It is orthogonalized for rigid types, then
                                        // reversed, so the points again run from a to b. The code
                                        // below relies on that order when it treats the first
                                        // conduit as a's end and the last as b's.
                                        routePoints = BuildShortestDirectRoute(b, a, doc);
                                        if (IsRigidSelectedConduitType(selectedConduitType))
                                            routePoints = OrthogonalizeRigidConduleteRoute(routePoints);
                                        if (routePoints != null)
                                            routePoints.Reverse();
                                    }
                                    else
                                    {
                                        routePoints = BuildShortestDirectRoute(a, b, doc);
                                        if (IsRigidSelectedConduitType(selectedConduitType))
                                            routePoints = OrthogonalizeRigidConduleteRoute(routePoints);
                                    }

                                    if (routePoints == null || routePoints.Count < 2)
                                    {
                                        failedPairs++;
                                        continue;
                                    }

                                    // Rigid types get no fallback route variants, so they are
                                    // built exactly as planned or not at all.
                                    bool allowFallbackVariants = !IsRigidSelectedConduitType(selectedConduitType);

                                    List<XYZ> builtRoute;
                                    if (cornerWallRouteRequired)
                                    {
                                        // A corner route has no alternatives. It is dropped if it
                                        // crosses existing conduits in plan, if a rigid type lacks
                                        // straight length for its bends, or if temporary creation
                                        // fails.
                                        bool plannedRouteConflicts = RouteHasPlanConflictWithExistingConduits(doc, routePoints);
                                        bool rigidCornerTooShort = IsRigidSelectedConduitType(selectedConduitType) && RouteHasInsufficientStraightForRigidBends(routePoints, selectedDiameterMm);
                                        builtRoute = !plannedRouteConflicts && !rigidCornerTooShort && CanCreateRouteTemporarilyWithoutRealIntersection(doc, selectedConduitType.Id, levelId, routePoints, selectedDiameterMm)
                                            ? routePoints
                                            : null;
                                    }
                                    else
                                    {
                                        builtRoute = FindBuildableRouteByTemporaryCreation(doc, selectedConduitType.Id, levelId, routePoints, selectedDiameterMm, allowFallbackVariants);
                                    }
                                    if (builtRoute == null || builtRoute.Count < 2)
                                    {
                                        failedPairs++;
                                        continue;
                                    }

                                    // This plan-conflict check runs again on the route that will
                                    // actually be built, which matters when the temporary-creation
                                    // search returned a variant and not the planned points.
                                    if (RouteHasPlanConflictWithExistingConduits(doc, builtRoute))
                                    {
                                        failedPairs++;
                                        continue;
                                    }

                                    // CreateConduitsFromRoute silently skips short or failing
                                    // segments. A corner route must therefore produce exactly one
                                    // conduit per segment: 3 points must give 2 conduits, or all
                                    // of them are deleted.
                                    List<ElectricalConduitOriginal> createdConduits = CreateConduitsFromRoute(doc, selectedConduitType.Id, levelId, builtRoute, selectedDiameterMm);
                                    if (createdConduits.Count == 0 || (cornerWallRouteRequired && createdConduits.Count != builtRoute.Count - 1))
                                    {
                                        if (createdConduits.Count > 0)
                                            DeleteCreatedConduits(doc, createdConduits);
                                        failedPairs++;
                                        continue;
                                    }

                                    // Regeneration makes the new conduits' geometry and connectors
                                    // current before elbows are placed between them.
                                    doc.Regenerate();
                                    int route90JunctionsCreated;
                                    int route90JunctionsSkipped;
                                    ConnectConduitSegmentsWithElbows(doc, createdConduits, out route90JunctionsCreated, out route90JunctionsSkipped);
                                    elbowsCreated += route90JunctionsCreated;
                                    openingEndpointElbowsCreated += route90JunctionsSkipped;
                                    // Every junction of a corner route must receive an elbow. One
                                    // skipped junction, or fewer elbows than conduits minus one,
                                    // removes the whole pair.
                                    if (cornerWallRouteRequired && (route90JunctionsSkipped > 0 || route90JunctionsCreated < createdConduits.Count - 1))
                                    {
                                        DeleteCreatedConduits(doc, createdConduits);
                                        failedPairs++;
                                        continue;
                                    }
                                    doc.Regenerate();

                                    // Only real connectors of a conduit-like kind can be joined.
                                    // Virtual device exits are points with no connector to attach
                                    // to.
                                    bool fromConduitLike = (a.Connector != null)
                                        && !a.IsVirtualDeviceExit
                                        && a.IsConduitLikeConnector;
                                    bool toConduitLike = (b.Connector != null)
                                        && !b.IsVirtualDeviceExit
                                        && b.IsConduitLikeConnector;

                                    // A connection is mandatory only at the first element of the
                                    // chain and at the last. With 3 clicks, pair 0 must connect
                                    // its start and pair 1 its end. Middle ends are attempted but
                                    // not enforced.
                                    bool fromIsStartPair = i == 0;
                                    bool fromRequiresConnection = fromIsStartPair && fromConduitLike;

                                    bool toIsEndPair = i == selected.Count - 2;
                                    bool toRequiresConnection = toIsEndPair && toConduitLike;

                                    // Ends that are not required start as connected, so the
                                    // rollback test below can only fail on a required end.
                                    bool fromConnected = !fromRequiresConnection;
                                    bool toConnected = !toRequiresConnection;

                                    // The attempt is made whenever the end is conduit-like, even
                                    // when it is not required. A failure there only increments the
                                    // skipped counter.
                                    if (fromConduitLike)
                                    {
                                        if (TryConnectElementToConduit(a.Connector, createdConduits.First(), a.Point))
                                        {
                                            endpointConnectorsConnected++;
                                            if (fromRequiresConnection) fromConnected = true;
                                        }
                                        else
                                        {
                                            endpointConnectorsSkipped++;
                                        }
                                    }
                                    else
                                    {
                                        endpointConnectorsSkipped++;
                                    }

                                    if (toConduitLike)
                                    {
                                        if (TryConnectElementToConduit(b.Connector, createdConduits.Last(), b.Point))
                                        {
                                            endpointConnectorsConnected++;
                                            if (toRequiresConnection) toConnected = true;
                                        }
                                        else
                                        {
                                            endpointConnectorsSkipped++;
                                        }
                                    }
                                    else
                                    {
                                        endpointConnectorsSkipped++;
                                    }

                                    // A required end that failed to connect removes this pair's
                                    // conduits, so the chain never starts or ends on a loose
                                    // conduit.
                                    if ((fromRequiresConnection && !fromConnected)
                                        || (toRequiresConnection && !toConnected))
                                    {
                                        DeleteCreatedConduits(doc, createdConduits);
                                        failedPairs++;
                                        continue;
                                    }

                                    // Connectors are marked as used only after the pair fully
                                    // succeeded, so the connectors of a rejected pair stay
                                    // available to later pairs.
                                    MarkCandidateConnectorUsed(a, usedCandidateConnectors);
                                    MarkCandidateConnectorUsed(b, usedCandidateConnectors);

                                    totalConduits += createdConduits.Count;
                                    createdPoints++;
                                }
                                catch
                                {
                                    // Any exception while routing a pair counts as a failure, and
                                    // the loop moves on to the next pair.
                                    failedPairs++;
                                }
                            }

                            // The transaction is committed once for the whole chain, so successful
                            // pairs are kept even when other pairs in the chain failed.
                            tx.Commit();
                        }

                        if (createdPoints > 0 || totalConduits > 0)
                            anyCreated = true;

                        // Failures are reported to the user only in corner mode. Elsewhere the
                        // counters are not shown by the code here.
                        if (config.DeviceToDeviceCornerMode && failedPairs > 0)
                        {
                            BelravelTechMessageWindow.Show(
                                "BELRAVEL Electric Tools - Eletroduto Automático",
                                "Conexão pela quina: alguns trechos não foram criados",
                                failedPairs.ToString(CultureInfo.InvariantCulture) + " ligação(ões) não puderam ser concluídas.\n\nPara conectar pela quina, selecione tomadas/interruptores na mesma elevação, em duas paredes retas que se encontram, com conectores laterais livres e espaço para a curva. Nenhuma rota diagonal ou pelo piso foi criada como alternativa.");
                        }
                        // O usuário pode continuar selecionando a próxima sequência
                        // sem voltar ao comando novamente.
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                    TaskDialog.Show("Erro - BELRAVEL Electric Tools", "Erro ao criar eletroduto automático:\n\n" + ex.Message);
                    return Result.Failed;
                }
            }
            finally
            {
                CmdDiagnosticoRegressao.EndModuleDiagnostic(diagnosticSession);
            }
        }


        /// <summary>
        /// Returns the picked elements in click order and ignores repeated clicks on an element
        /// already picked. Esc with nothing picked returns null, which Execute treats as the end of
        /// the command. Esc after one or more picks returns the chain built so far.
        /// </summary>
        private static List<Element> PickElementsInClickOrder(UIDocument uidoc, Document doc)
        {
            // Cliques separados e Esc comportam-se como comando clássico do Revit:
            // cada novo ponto pode selecionar eletroduto existente, não apenas devices.
            List<Element> selected = new List<Element>();
            HashSet<int> usedIds = new HashSet<int>();

            try
            {
                while (true)
                {
                    string msg = selected.Count == 0
                        ? "Clique no primeiro elemento da sequência do eletroduto. Pressione Esc sem selecionar nada para sair."
                        : "Clique no próximo elemento da sequência. Pressione Esc para inserir/criar os eletrodutos desta cadeia.";

                    Reference r;
                    try
                    {
                        r = uidoc.Selection.PickObject(
                            ObjectType.Element,
                            new ElementSelectionFilter(),
                            msg);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        if (selected.Count == 0)
                            return null;

                        return selected;
                    }

                    if (r == null)
                        continue;

                    Element e = doc.GetElement(r);
                    if (e == null)
                        continue;

                    // Duplicates are detected by their integer id, so clicking the same element
                    // twice adds it only once.
                    int id = BelravelIdInt(e.Id);
                    if (usedIds.Contains(id))
                        continue;

                    usedIds.Add(id);
                    selected.Add(e);

                    try
                    {
                        // Highlights the chain built so far. A failure here is ignored, because it
                        // does not affect the chain that is returned.
                        uidoc.Selection.SetElementIds(
                            selected.Select(x => x.Id).ToList()
                        );
                    }
                    catch { }
                }
            }
            catch
            {
                // Any other error keeps what was already picked, or returns null when nothing was,
                // which exits the command.
                return selected.Count > 0 ? selected : null;
            }
        }

        /// <summary>
        /// Classifies a conduit type by its lowercase name only. Flexible keywords are tested first
        /// and win. A name such as "pvc corrugado" contains "corrug" and returns false, even though
        /// it also contains "pvc". A name that matches neither keyword list returns false.
        /// </summary>
        private static bool IsRigidSelectedConduitType(ConduitType conduitType)
        {
            try
            {
                if (conduitType == null) return false;
                string typeName = (conduitType.Name ?? string.Empty).ToLowerInvariant();
                if (typeName.Contains("flex") || typeName.Contains("corrug") || typeName.Contains("corrugado") || typeName.Contains("sealtubo") || typeName.Contains("mangueira"))
                    return false;
                return typeName.Contains("rígido")
                    || typeName.Contains("rigido")
                    || typeName.Contains("rosc")
                    || typeName.Contains("pvc")
                    || typeName.Contains("galvan")
                    || typeName.Contains("emt")
                    || typeName.Contains("imc")
                    || typeName.Contains("rigid");
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the first conduit type the collector yields, or null when the project has none.
        /// </summary>
        private static ConduitType GetDefaultConduitType(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ConduitType))
                .Cast<ConduitType>()
                .FirstOrDefault();
        }

        /// <summary>
        /// Sorted by name for the dialog. An empty result makes Execute stop with Failed.
        /// </summary>
        private static List<ConduitType> GetAllConduitTypes(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ConduitType))
                .Cast<ConduitType>()
                .OrderBy(t => t.Name)
                .ToList();
        }

        /// <summary>
        /// Any value other than the three named ones, including values added to the enum later,
        /// falls to the automatic label.
        /// </summary>
        private static string GetPreferenceLabel(QdcExitPreference preference)
        {
            switch (preference)
            {
                case QdcExitPreference.Superior: return "Superior";
                case QdcExitPreference.Inferior: return "Inferior";
                case QdcExitPreference.Lateral: return "Lateral";
                default: return "Central / Automática";
            }
        }

        /// <summary>
        /// Creates one conduit per consecutive pair of points and applies the chosen diameter to
        /// each. Segments with a null end, segments shorter than the minimum, and segments whose
        /// creation throws or returns null are skipped. The result can hold fewer than Count-1
        /// conduits and may leave gaps. Points at 0, 10 and 1000 mm along a line drop the first
        /// segment and keep only 10 to 1000.
        /// </summary>
        private static List<ElectricalConduitOriginal> CreateConduitsFromRoute(Document doc, ElementId conduitTypeId, ElementId levelId, List<XYZ> points, double diameterMm)
        {
            List<ElectricalConduitOriginal> result = new List<ElectricalConduitOriginal>();

            if (points == null || points.Count < 2)
                return result;

            for (int i = 0; i < points.Count - 1; i++)
            {
                XYZ a = points[i];
                XYZ b = points[i + 1];

                if (a == null || b == null) continue;
                if (a.DistanceTo(b) < MmToFeet(MIN_SEGMENT_MM)) continue;

                try
                {
                    ElectricalConduitOriginal c = ElectricalConduitOriginal.Create(
                        doc,
                        conduitTypeId,
                        a,
                        b,
                        levelId
                    );

                    if (c == null) continue;

                    SetConduitDiameter(c, diameterMm);
                    result.Add(c);
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Best-effort removal: null or invalid entries are skipped, and a failed delete does not
        /// stop the remaining deletes.
        /// </summary>
        private static void DeleteCreatedConduits(Document doc, List<ElectricalConduitOriginal> conduits)
        {
            try
            {
                if (doc == null || conduits == null) return;
                foreach (ElectricalConduitOriginal c in conduits)
                {
                    try
                    {
                        if (c == null) continue;
                        if (c.Id == ElementId.InvalidElementId) continue;
                        doc.Delete(c.Id);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Gathers wall segments from the host model and from each loaded link. Linked walls are
        /// moved into host coordinates with the link's total transform. Links whose document is not
        /// loaded are skipped, and an error in one link does not stop the others.
        /// </summary>
        private static List<BelravelCornerWallSegment> GetCornerWallSegments(Document doc)
        {
            List<BelravelCornerWallSegment> result = new List<BelravelCornerWallSegment>();
            if (doc == null) return result;

            try
            {
                foreach (Wall wall in new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .Cast<Wall>())
                {
                    AddCornerWallSegment(result, wall, null);
                }

                foreach (RevitLinkInstance link in new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>())
                {
                    try
                    {
                        Document linkedDoc = link.GetLinkDocument();
                        if (linkedDoc == null)
                            continue;

                        Transform transform = link.GetTotalTransform();
                        foreach (Wall wall in new FilteredElementCollector(linkedDoc)
                            .OfClass(typeof(Wall))
                            .Cast<Wall>())
                        {
                            AddCornerWallSegment(result, wall, transform);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Only walls whose location is a straight Line qualify, so curved walls are never corner
        /// candidates. The endpoints keep their Z, but Direction and Length are measured in plan.
        /// Walls shorter than 400 mm in plan are ignored.
        /// </summary>
        private static void AddCornerWallSegment(List<BelravelCornerWallSegment> walls, Wall wall, Transform transform)
        {
            try
            {
                if (wall == null || walls == null) return;
                LocationCurve locationCurve = wall.Location as LocationCurve;
                Line line = locationCurve != null ? locationCurve.Curve as Line : null;
                if (line == null) return;

                XYZ a = line.GetEndPoint(0);
                XYZ b = line.GetEndPoint(1);
                if (transform != null)
                {
                    a = transform.OfPoint(a);
                    b = transform.OfPoint(b);
                }

                XYZ delta = new XYZ(b.X - a.X, b.Y - a.Y, 0);
                if (delta.GetLength() < MmToFeet(400.0))
                    return;

                walls.Add(new BelravelCornerWallSegment
                {
                    A = a,
                    B = b,
                    Direction = delta.Normalize(),
                    Length = delta.GetLength(),
                });
            }
            catch { }
        }

        /// <summary>
        /// Distance in plan only: Z is ignored, so points stacked vertically are at distance zero.
        /// </summary>
        private static double DistancePlan2D(XYZ a, XYZ b)
        {
            return Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
        }

        /// <summary>
        /// Projects the point onto the wall's plan line. If the projection lies more than 250 mm
        /// before A or past B, MaxValue is returned. Otherwise the projection is clamped to the
        /// wall's ends and the plan distance to that spot is returned. A point projecting 100 mm
        /// before A is measured to A itself.
        /// </summary>
        private static double DistanceToCornerWall(XYZ point, BelravelCornerWallSegment wall)
        {
            XYZ delta = new XYZ(point.X - wall.A.X, point.Y - wall.A.Y, 0);
            double projection = delta.DotProduct(wall.Direction);
            double tolerance = MmToFeet(250.0);
            if (projection < -tolerance || projection > wall.Length + tolerance)
                return double.MaxValue;

            double clamped = Math.Max(0, Math.Min(wall.Length, projection));
            XYZ projected = wall.A + (wall.Direction * clamped);
            return DistancePlan2D(point, projected);
        }

        /// <summary>
        /// Tests whether two candidates on two walls can be joined by a single L-shaped bend. On
        /// success it outputs the route a, bend, b and a score where lower is better. A false
        /// result leaves route null and score at MaxValue.
        /// </summary>
        private static bool TryCornerForPair(ConnectionCandidate a, ConnectionCandidate b, BelravelCornerWallSegment wa, BelravelCornerWallSegment wb, out List<XYZ> route, out double score)
        {
            route = null;
            score = double.MaxValue;
            if (a == null || b == null || a.Point == null || b.Point == null || wa == null || wb == null)
                return false;

            // Both ends must be within 5 mm in height, because the bend is placed at a's elevation
            // and the route has no vertical leg.
            double heightTol = MmToFeet(5.0);
            if (Math.Abs(a.Point.Z - b.Point.Z) > heightTol)
                return false;

            XYZ dirA = wa.Direction;
            XYZ dirB = wb.Direction;
            double cross = Cross2D(dirA, dirB);

            // For unit directions, an absolute dot product of at most 0.5 means the walls meet at
            // 60 degrees or more, so nearly parallel walls are rejected.
            const double minPerpendicularDot = 0.866;
            const double maxParallelDot = 0.5;

            if (Math.Abs(cross) < minPerpendicularDot || Math.Abs(dirA.DotProduct(dirB)) > maxParallelDot)
                return false;

            XYZ delta = new XYZ(wb.A.X - wa.A.X, wb.A.Y - wa.A.Y, 0);
            // tA places the meeting point of the two wall lines along wa; the code builds the
            // intersection from wa.A plus dirA times tA. tB is the matching value along wb.
            double tA = Cross2D(delta, dirB) / cross;
            double tB = Cross2D(delta, dirA) / cross;

            // The meeting point may lie outside either wall by up to the straight-exit length, so
            // walls that stop short of each other can still form a corner.
            double corridor = MmToFeet(SAIDA_RETA_MM);
            if (tA < -corridor || tA > wa.Length + corridor || tB < -corridor || tB > wb.Length + corridor)
                return false;

            XYZ intersection = wa.A + (dirA * tA);

            // The same intersection formula, applied to the device points instead of the wall
            // starts. It gives the bend point on the line through a along dirA, at a's elevation.
            double computedHeightAlongExit = Cross2D(new XYZ(b.Point.X - a.Point.X, b.Point.Y - a.Point.Y, 0), dirB) / cross;
            XYZ computedHeight = new XYZ(
                a.Point.X + (dirA.X * computedHeightAlongExit),
                a.Point.Y + (dirA.Y * computedHeightAlongExit),
                a.Point.Z);

            // A guia usada pela quina pode ficar até meio metro afastada do ponto exato
            // em planta. Isso simula o círculo de curvatura do eletroduto, mas mantém a
            // curva na mesma parede e impede que o comando se torne tolerante demais.
            if (DistancePlan2D(computedHeight, intersection) > MmToFeet(SAIDA_RETA_GUIA_RIGIDO_MM))
                return false;

            double distanceAExit = DistancePlan2D(a.Point, computedHeight);
            double distanceBExit = DistancePlan2D(b.Point, computedHeight);
            // Each device must be at least 100 mm from the bend in plan, so neither leg
            // degenerates into a stub.
            if (distanceAExit < MmToFeet(100.0) || distanceBExit < MmToFeet(100.0))
                return false;

            XYZ wallOutA = GetOutwardConnectorDirection(a);
            XYZ wallOutB = GetOutwardConnectorDirection(b);
            XYZ routeToA = new XYZ(computedHeight.X - a.Point.X, computedHeight.Y - a.Point.Y, 0).Normalize();
            XYZ routeToB = new XYZ(computedHeight.X - b.Point.X, computedHeight.Y - b.Point.Y, 0).Normalize();
            XYZ lateralA = new XYZ(wallOutA.X, wallOutA.Y, 0);
            XYZ lateralB = new XYZ(wallOutB.X, wallOutB.Y, 0);
            // A connector pointing mostly up or down has a horizontal part shorter than 0.7 and
            // cannot feed a sideways leg.
            if (lateralA.GetLength() < 0.7 || lateralB.GetLength() < 0.7)
                return false;
            lateralA = lateralA.Normalize();
            lateralB = lateralB.Normalize();

            double exitAlignmentA = lateralA.DotProduct(routeToA);
            double exitAlignmentB = lateralB.DotProduct(routeToB);
            // Each connector's outward direction must point toward the bend with a dot product of
            // at least 0.7, which means within about 46 degrees.
            if (exitAlignmentA < 0.7 || exitAlignmentB < 0.7)
                return false;

            double distToA = DistanceToCornerWall(a.Point, wa);
            double distToB = DistanceToCornerWall(b.Point, wb);
            // Each device must lie within 500 mm of its own wall, measured with
            // DistanceToCornerWall. That function returns MaxValue for points far beyond the
            // wall's ends, and such points fail here.
            if (distToA > MmToFeet(SAIDA_RETA_GUIA_RIGIDO_MM) || distToB > MmToFeet(SAIDA_RETA_GUIA_RIGIDO_MM))
                return false;

            XYZ cornerHeight = computedHeight;
            // Three points give exactly two conduits and one elbow, which is what Execute's count
            // and elbow checks expect for corner routes.
            route = new List<XYZ> { a.Point, cornerHeight, b.Point };
            // Score is total leg length, plus a misalignment penalty weighted by the jump height,
            // plus the distance of each device from its wall. For example, legs of 300 and 600 mm,
            // alignments of 1.0 and 0.9, and zero wall distance give 900 + 0.1 × 150 = 915 mm
            // worth.
            score = distanceAExit + distanceBExit + ((2.0 - exitAlignmentA - exitAlignmentB) * MmToFeet(CRUZAMENTO_SALTO_ALTURA_MM)) + distToA + distToB;
            return true;
        }

    }
}
