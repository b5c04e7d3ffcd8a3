/*
 * Builds conduit routes as lists of XYZ points between two connection candidates.
 * BuildShortestDirectRoute tries a fixed sequence of specialised builders and returns the first
 * result with at least two points; otherwise it falls back to a generic stub, rise, run and drop
 * route. The rigid condulete builder snaps connector exits to the main axes, inserts a plan elbow,
 * and then breaks any sloped segment into axis-aligned steps. The switch and outlet builder runs
 * at the lower of the two levels and finally drops segments shorter than 35 mm.
 * TryGetWallCornerRoute separately searches every pairing of free connectors and nearby distinct
 * walls for the cheapest three-point corner route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        /// <summary>
        /// Succeeds only when both elements pass IsSwitchOrOutletElement, both keep at least one
        /// real conduit-like connector, and at least two walls exist. It tries every combination of
        /// connector A, connector B, wall near A and different wall near B, keeping the cheapest
        /// result from TryCornerForPair.
        /// </summary>
        private static bool TryGetWallCornerRoute(List<BelravelCornerWallSegment> walls, Element a, Element b, HashSet<string> usedConnectors, out ConnectionCandidate bestA, out ConnectionCandidate bestB, out List<XYZ> bestRoute)
        {
            // The outputs are cleared first so that every early false return leaves them null.
            bestA = null;
            bestB = null;
            bestRoute = null;

            if (walls == null || a == null || b == null) return false;
            if (!IsSwitchOrOutletElement(a) || !IsSwitchOrOutletElement(b)) return false;

            // Connectors unused in the current selection are preferred, physically occupied ones
            // are removed, and only conduit-like connectors that are not virtual device exits are
            // kept.
            List<ConnectionCandidate> pointsA = FilterOutOccupiedPhysicalConnectors(
                PreferUnusedConnectorsInCurrentSelection(GetCandidateConnectionPoints(a), usedConnectors))
                .Where(c => c != null && c.Connector != null && c.IsConduitLikeConnector && !c.IsVirtualDeviceExit)
                .ToList();
            List<ConnectionCandidate> pointsB = FilterOutOccupiedPhysicalConnectors(
                PreferUnusedConnectorsInCurrentSelection(GetCandidateConnectionPoints(b), usedConnectors))
                .Where(c => c != null && c.Connector != null && c.IsConduitLikeConnector && !c.IsVirtualDeviceExit)
                .ToList();

            if (pointsA.Count == 0 || pointsB.Count == 0) return false;
            // At least two walls are needed because the search below never pairs a wall with
            // itself.
            if (walls.Count < 2) return false;

            // A wall counts for A when any of A's candidate points lies within
            // SAIDA_RETA_GUIA_RIGIDO_MM of it. The same wall may appear in both wallsA and wallsB.
            List<BelravelCornerWallSegment> wallsA = walls
                .Where(w => pointsA.Any(c => DistanceToCornerWall(c.Point, w) <= MmToFeet(SAIDA_RETA_GUIA_RIGIDO_MM)))
                .ToList();
            List<BelravelCornerWallSegment> wallsB = walls
                .Where(w => pointsB.Any(c => DistanceToCornerWall(c.Point, w) <= MmToFeet(SAIDA_RETA_GUIA_RIGIDO_MM)))
                .ToList();

            if (wallsA.Count == 0 || wallsB.Count == 0) return false;

            // The search costs pointsA × pointsB × wallsA × wallsB calls. Because the comparison
            // is a strict less-than, the first route found at the lowest distance wins ties.
            double best = double.MaxValue;
            foreach (ConnectionCandidate ca in pointsA)
            {
                foreach (ConnectionCandidate cb in pointsB)
                {
                    foreach (BelravelCornerWallSegment wa in wallsA)
                    {
                        foreach (BelravelCornerWallSegment wb in wallsB)
                        {
                            if (wa == wb) continue;

                            if (TryCornerForPair(ca, cb, wa, wb, out List<XYZ> route, out double dist))
                            {
                                if (dist < best)
                                {
                                    best = dist;
                                    bestA = ca;
                                    bestB = cb;
                                    bestRoute = route;
                                }
                            }
                        }
                    }
                }
            }

            // When the cheapest route does not have exactly three points, the result is false even
            // though bestA, bestB and bestRoute are still set.
            return bestRoute != null && bestRoute.Count == 3;
        }

        /// <summary>
        /// Delegates with a null document, so any switch or outlet wall route built through this
        /// path receives no Document.
        /// </summary>
        private static List<XYZ> BuildRouteWithConnectorStubs(
            CmdEletrodutoAutomatico.ConnectionCandidate startCandidate,
            CmdEletrodutoAutomatico.ConnectionCandidate endCandidate)
        {
            return BuildShortestDirectRoute(startCandidate, endCandidate, null);
        }

        /// <summary>
        /// Priority chain: panel-dedicated, inferior-floor QDC, device-to-device floor, lateral
        /// panel, forced rigid condulete box, rigid condulete, forced flex wall box, switch/outlet
        /// wall, then the generic fallback. A builder result with fewer than two points falls
        /// through to the next test.
        /// </summary>
        private static List<XYZ> BuildShortestDirectRoute(
            CmdEletrodutoAutomatico.ConnectionCandidate startCandidate,
            CmdEletrodutoAutomatico.ConnectionCandidate endCandidate,
            Document doc)
        {
            List<XYZ> route = new List<XYZ>();

            try
            {
                // Missing candidates or points return the empty list rather than null.
                if (startCandidate == null || endCandidate == null || startCandidate.Point == null || endCandidate.Point == null)
                    return route;

                if (startCandidate.DirectFromPanelMode || endCandidate.DirectFromPanelMode)
                {
                    // A direct-from-panel candidate uses the dedicated panel route only when
                    // either owner also calls for an exit stub.
                    if (ShouldUseExitStub(startCandidate.Owner) || ShouldUseExitStub(endCandidate.Owner))
                    {
                        List<XYZ> dedicated = BuildDedicatedPanelRoute(startCandidate, endCandidate);
                        if (dedicated != null && dedicated.Count >= 2)
                            return dedicated;
                    }
                }

                if (IsInferiorFloorExitCandidate(startCandidate) || IsInferiorFloorExitCandidate(endCandidate))
                {
                    List<XYZ> qdcInferiorFloor = BuildQdcInferiorFloorRoute(startCandidate, endCandidate);
                    if (qdcInferiorFloor != null && qdcInferiorFloor.Count >= 2)
                        return qdcInferiorFloor;
                }

                // Both ends must be in device-to-device floor mode, and neither owner may use an
                // exit stub.
                if (startCandidate.DeviceToDeviceFloorMode && endCandidate.DeviceToDeviceFloorMode &&
                    !ShouldUseExitStub(startCandidate.Owner) && !ShouldUseExitStub(endCandidate.Owner))
                {
                    List<XYZ> deviceToDeviceFloor = BuildDeviceToDeviceFloorRoute(startCandidate, endCandidate);
                    if (deviceToDeviceFloor != null && deviceToDeviceFloor.Count >= 2)
                        return deviceToDeviceFloor;
                }

                if (IsLateralPanelExitCandidate(startCandidate) || IsLateralPanelExitCandidate(endCandidate))
                {
                    List<XYZ> lateralStraight = BuildQdcLateralStraightRoute(startCandidate, endCandidate);
                    if (lateralStraight != null && lateralStraight.Count >= 2)
                        return lateralStraight;
                }

                if (IsRigidConduleteForcedRoute(startCandidate, endCandidate))
                {
                    // O botão Caixa reaproveita a lógica aprovada de Eletroduto Flexível
                    // na rota alta + conduletes + vertical + rota baixa. No modo Caixa
                    // o flexível não é usado; mantém-se somente a lógica geométrica aprovada.
                    List<XYZ> boxRoute = BuildFlexWallBoxForcedRoute(startCandidate, endCandidate);
                    if (boxRoute != null && boxRoute.Count >= 2)
                        return boxRoute;
                }

                // Either end matching the keyword or category test in IsRigidConduleteElement is
                // enough to use the rigid builder.
                if (IsRigidConduleteElement(startCandidate.Owner) || IsRigidConduleteElement(endCandidate.Owner))
                {
                    List<XYZ> rigidRoute = BuildRigidConduleteRoute(startCandidate, endCandidate);
                    if (rigidRoute != null && rigidRoute.Count >= 2)
                        return rigidRoute;
                }

                // This branch is reached only when every earlier builder produced fewer than two
                // points.
                if (IsFlexWallBoxForcedRoute(startCandidate, endCandidate))
                {
                    List<XYZ> forcedRoute = BuildFlexWallBoxForcedRoute(startCandidate, endCandidate);
                    if (forcedRoute != null && forcedRoute.Count >= 2)
                        return forcedRoute;
                }

                // When reached through BuildRouteWithConnectorStubs, doc is null here.
                if (IsSwitchOrOutletElement(startCandidate.Owner) && IsSwitchOrOutletElement(endCandidate.Owner))
                {
                    List<XYZ> wallAligned = BuildSwitchOutletWallRoute(startCandidate, endCandidate, doc);
                    if (wallAligned != null && wallAligned.Count >= 2)
                        return wallAligned;
                }

                // Generic fallback: connector, optional exit stub, vertical rise to a shared high
                // level, horizontal run, drop, and end connector.
                XYZ start = startCandidate.Point;
                XYZ end = endCandidate.Point;

                // With a forced flex wall-box high/low route, both exits collapse onto the
                // connector points, so no stub is drawn.
                bool isFlexWallBoxForcedRoute = startCandidate.ForceFlexWallBoxHighLowRoute || endCandidate.ForceFlexWallBoxHighLowRoute;

                // The boolean tells GetShortestRouteExitPoint which end is being handled. A null
                // result falls back to the connector point.
                XYZ startExit = isFlexWallBoxForcedRoute
                    ? start
                    : (GetShortestRouteExitPoint(startCandidate, true) ?? start);

                XYZ endExit = isFlexWallBoxForcedRoute
                    ? end
                    : (GetShortestRouteExitPoint(endCandidate, false) ?? end);

                // Points closer than minSegment to the previous point are skipped. A Z difference
                // above 40 mm counts as a change of level.
                double minSegment = MmToFeet(MIN_SEGMENT_MM);
                double planeThreshold = MmToFeet(40);

                AddRoutePointIfValid(route, start);
                // The exit stub is dropped when it is shorter than MIN_SEGMENT_MM.
                if (start.DistanceTo(startExit) >= minSegment)
                    AddRoutePointIfValid(route, startExit);

                XYZ cursor = route.Count > 0 ? route.Last() : start;
                XYZ target = endExit;

                // Example: start and startExit at Z 1.0 ft, endExit and end at Z 2.5 ft give
                // commonHighZ = 2.5. The 1.5 ft gap exceeds the threshold of about 0.13 ft, so the
                // route rises over the cursor to 2.5 and runs across. The final drop is skipped
                // because overTarget coincides with the target.
                double commonHighZ = Math.Max(Math.Max(start.Z, end.Z), Math.Max(startExit.Z, endExit.Z));

                bool changesLevel = Math.Abs(cursor.Z - target.Z) > planeThreshold;

                if (changesLevel)
                {
                    XYZ overCursor = new XYZ(cursor.X, cursor.Y, commonHighZ);
                    // The rise is skipped when the cursor already sits at commonHighZ.
                    if (cursor.DistanceTo(overCursor) >= minSegment)
                        AddRoutePointIfValid(route, overCursor);

                    XYZ overTarget = new XYZ(target.X, target.Y, commonHighZ);

                    if (route.Last().DistanceTo(overTarget) >= minSegment)
                        AddRoutePointIfValid(route, overTarget);

                    // This descends from the high run to the end exit. The step disappears when
                    // the exit is the highest point.
                    if (overTarget.DistanceTo(target) >= minSegment)
                        AddRoutePointIfValid(route, target);
                }
                else
                {
                    if (cursor.DistanceTo(target) >= minSegment)
                        AddRoutePointIfValid(route, target);
                }

                // The end connector is appended only when it is at least minSegment from the last
                // point.
                if (route.Last().DistanceTo(end) >= minSegment)
                    AddRoutePointIfValid(route, end);

                // Duplicates are removed before collinear points, so repeated points cannot affect
                // the collinearity test.
                return RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(route));
            }
            catch
            {
                // Any exception returns whatever points were gathered so far, which may be a
                // partial or empty route.
                return route;
            }
        }

        /// <summary>
        /// An element counts as a rigid condulete by any of three tests: a keyword in its search
        /// text, a keyword in its lower-cased category name, or the built-in conduit fitting
        /// category id. Any text containing "sobrepor" or "aparente" therefore matches.
        /// </summary>
        private static bool IsRigidConduleteElement(Element element)
        {
            try
            {
                if (element == null) return false;

                string text = GetElementSearchText(element);
                string category = element.Category != null ? element.Category.Name.ToLowerInvariant() : "";

                if (text.Contains("condulete") ||
                    text.Contains("condulet") ||
                    text.Contains("conduite com conex") ||
                    text.Contains("conduit with fittings") ||
                    text.Contains("conduit fitting") ||
                    text.Contains("caixa de passagem aparente") ||
                    text.Contains("sobrepor") ||
                    text.Contains("aparente"))
                {
                    return true;
                }

                if (category.Contains("conduit fitting") ||
                    category.Contains("conex") ||
                    category.Contains("conduite com conex"))
                {
                    return true;
                }

                try
                {
                    // The category id is compared as a long. The inner try makes a failure here
                    // fall through to false instead of skipping earlier matches.
                    if (element.Category != null && BelravelIdInt(element.Category.Id) == (long)BuiltInCategory.OST_ConduitFitting)
                        return true;
                }
                catch
                {
                }
            }
            catch
            {
            }

            // Null elements, no match, and exceptions all yield false.
            return false;
        }

        /// <summary>
        /// Follows the same rise, run and drop shape as the generic fallback, with two differences.
        /// The exits come from axis-snapped connector stubs, and a plan elbow splits the horizontal
        /// run into two axis-aligned legs.
        /// </summary>
        private static List<XYZ> BuildRigidConduleteRoute(
            CmdEletrodutoAutomatico.ConnectionCandidate startCandidate,
            CmdEletrodutoAutomatico.ConnectionCandidate endCandidate)
        {
            List<XYZ> route = new List<XYZ>();

            try
            {
                if (startCandidate == null || endCandidate == null || startCandidate.Point == null || endCandidate.Point == null)
                    return route;

                XYZ start = startCandidate.Point;
                XYZ end = endCandidate.Point;

                double minSegment = MmToFeet(MIN_SEGMENT_MM);
                double planeThreshold = MmToFeet(40);

                bool isRigidStart = IsRigidConduleteElement(startCandidate.Owner);
                bool isRigidEnd = IsRigidConduleteElement(endCandidate.Owner);

                // A rigid start gets a SAIDA_RETA_CONDULETE_RIGIDO_MM stub along its snapped axis.
                // A lighting start paired with a rigid end gets a 250 mm horizontal stub. Any
                // other start gets no stub.
                XYZ startExit = isRigidStart
                    ? GetRigidConduleteOrthogonalExitPoint(startCandidate, end)
                    : (isRigidEnd && IsLightingElement(startCandidate.Owner)
                        ? GetRigidLightingOrthogonalExitPoint(startCandidate, end)
                        : start);

                XYZ endExit = isRigidEnd
                    ? GetRigidConduleteOrthogonalExitPoint(endCandidate, start)
                    : (isRigidStart && IsLightingElement(endCandidate.Owner)
                        ? GetRigidLightingOrthogonalExitPoint(endCandidate, start)
                        : end);

                AddRoutePointIfValid(route, start);

                if (start.DistanceTo(startExit) >= minSegment)
                    AddRoutePointIfValid(route, startExit);

                XYZ cursor = route.Count > 0 ? route.Last() : start;
                XYZ target = endExit;

                // commonHighZ is computed exactly as in BuildShortestDirectRoute, so the run still
                // goes over the highest of the four points.
                double commonHighZ = Math.Max(Math.Max(start.Z, end.Z), Math.Max(startExit.Z, endExit.Z));
                bool changesLevel = Math.Abs(cursor.Z - target.Z) > planeThreshold;

                if (changesLevel)
                {
                    XYZ overCursor = new XYZ(cursor.X, cursor.Y, commonHighZ);

                    if (route.Last().DistanceTo(overCursor) >= minSegment)
                        AddRoutePointIfValid(route, overCursor);

                    XYZ overTarget = new XYZ(target.X, target.Y, commonHighZ);

                    // The elbow is placed at commonHighZ, between overCursor and overTarget. Its
                    // leg order follows the start connector's direction.
                    AddRigidOrthogonalPlanPoints(route, overCursor, overTarget, minSegment, startCandidate);

                    if (route.Last().DistanceTo(overTarget) >= minSegment)
                        AddRoutePointIfValid(route, overTarget);

                    if (overTarget.DistanceTo(target) >= minSegment)
                        AddRoutePointIfValid(route, target);
                }
                else
                {
                    // On the same level, the elbow sits at the cursor's Z.
                    AddRigidOrthogonalPlanPoints(route, cursor, target, minSegment, startCandidate);

                    if (route.Last().DistanceTo(target) >= minSegment)
                        AddRoutePointIfValid(route, target);
                }

                if (route.Last().DistanceTo(end) >= minSegment)
                    AddRoutePointIfValid(route, end);

                // The route is cleaned before orthogonalizing so that step insertion sees only
                // real corners. It is cleaned again because the inserted steps can repeat points
                // or lie on a line.
                return RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(
                    OrthogonalizeRigidConduleteRoute(
                        RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(route)))));
            }
            catch
            {
                return route;
            }
        }

        /// <summary>
        /// Returns the connector point pushed SAIDA_RETA_CONDULETE_RIGIDO_MM along its outward
        /// direction, snapped to the dominant axis. The direction may be vertical. Without a
        /// conduit-like connector or a usable direction, the bare point is returned; null is
        /// returned only for a missing candidate or point.
        /// </summary>
        private static XYZ GetRigidConduleteOrthogonalExitPoint(CmdEletrodutoAutomatico.ConnectionCandidate candidate, XYZ otherPoint)
        {
            try
            {
                if (candidate == null || candidate.Point == null)
                    return null;

                if (candidate.Connector == null || !candidate.IsConduitLikeConnector)
                    return candidate.Point;

                XYZ dir = GetOutwardConnectorDirection(candidate);

                if (dir == null || dir.GetLength() < 0.0001)
                    return candidate.Point;

                XYZ normal = SnapDirectionToMainAxis(dir, candidate.Point, otherPoint);

                if (normal == null || normal.GetLength() < 0.0001)
                    return candidate.Point;

                return candidate.Point + normal.Normalize() * MmToFeet(SAIDA_RETA_CONDULETE_RIGIDO_MM);
            }
            catch
            {
                return candidate != null ? candidate.Point : null;
            }
        }

        /// <summary>
        /// The Z component is removed before snapping, so a mostly downward connector still gets a
        /// horizontal stub. For example, (0.2, -0.1, -0.97) becomes (0.2, -0.1, 0), which snaps to
        /// +X. Only a purely vertical direction is snapped in 3D.
        /// </summary>
        private static XYZ GetRigidLightingOrthogonalExitPoint(CmdEletrodutoAutomatico.ConnectionCandidate candidate, XYZ otherPoint)
        {
            try
            {
                if (candidate == null || candidate.Point == null)
                    return null;

                if (candidate.Connector == null || !candidate.IsConduitLikeConnector)
                    return candidate.Point;

                XYZ dir = GetOutwardConnectorDirection(candidate);

                if (dir == null || dir.GetLength() < 0.0001)
                    return candidate.Point;

                XYZ horizontal = new XYZ(dir.X, dir.Y, 0);
                XYZ normal = horizontal.GetLength() > 0.0001
                    ? SnapDirectionToMainAxis(horizontal, candidate.Point, otherPoint)
                    : SnapDirectionToMainAxis(dir, candidate.Point, otherPoint);

                if (normal == null || normal.GetLength() < 0.0001)
                    return candidate.Point;

                return candidate.Point + normal.Normalize() * MmToFeet(250);
            }
            catch
            {
                return candidate != null ? candidate.Point : null;
            }
        }

        /// <summary>
        /// Returns the signed basis vector of the largest absolute component. On ties Z wins, then
        /// X over Y. For example, (0.6, -0.8, 0) gives -Y. A null or near-zero direction gives +X.
        /// </summary>
        private static XYZ SnapDirectionToMainAxis(XYZ direction, XYZ origin, XYZ otherPoint)
        {
            try
            {
                if (direction == null || direction.GetLength() < 0.0001)
                    return XYZ.BasisX;

                XYZ d = direction.Normalize();

                double ax = Math.Abs(d.X);
                double ay = Math.Abs(d.Y);
                double az = Math.Abs(d.Z);

                if (az >= ax && az >= ay)
                    return d.Z >= 0 ? XYZ.BasisZ : XYZ.BasisZ.Negate();

                if (ax >= ay)
                    return d.X >= 0 ? XYZ.BasisX : XYZ.BasisX.Negate();

                return d.Y >= 0 ? XYZ.BasisY : XYZ.BasisY.Negate();
            }
            catch
            {
                return XYZ.BasisX;
            }
        }

        /// <summary>
        /// Any segment that moves more than 5 mm along two or three axes is replaced by steps,
        /// first along X, then Y, then Z. Drift of 5 mm or less on the other axes is left as it is.
        /// </summary>
        private static List<XYZ> OrthogonalizeRigidConduleteRoute(List<XYZ> route)
        {
            List<XYZ> result = new List<XYZ>();

            try
            {
                // Routes with fewer than two points are returned unchanged, as the same instance.
                if (route == null || route.Count < 2)
                    return route ?? result;

                double axisThreshold = MmToFeet(5);
                AddRoutePointIfValid(result, route[0]);

                for (int i = 0; i < route.Count - 1; i++)
                {
                    // Each segment starts from the last point already in result, so the steps
                    // chain on from where the previous segment ended.
                    XYZ current = result.Count > 0 ? result.Last() : route[i];
                    XYZ next = route[i + 1];

                    if (current == null || next == null)
                        continue;

                    double dx = Math.Abs(next.X - current.X);
                    double dy = Math.Abs(next.Y - current.Y);
                    double dz = Math.Abs(next.Z - current.Z);

                    bool changesX = dx > axisThreshold;
                    bool changesY = dy > axisThreshold;
                    bool changesZ = dz > axisThreshold;

                    int changedAxes = (changesX ? 1 : 0) + (changesY ? 1 : 0) + (changesZ ? 1 : 0);

                    // Segmento já ortogonal: mantém exatamente.
                    if (changedAxes <= 1)
                    {
                        AddRoutePointIfValid(result, next);
                        continue;
                    }

                    // Segmento inclinado: cria conversão em degraus horizontal/vertical.
                    // Resultado final continua com todos os trechos em X, Y ou Z.
                    XYZ cursor = current;

                    // Example: current (0,0,0) and next (2,3,0) add (2,0,0), then (2,3,0). The
                    // explicit add of next repeats (2,3,0), which is why the closing duplicate
                    // pass runs.
                    if (changesX)
                    {
                        cursor = new XYZ(next.X, cursor.Y, cursor.Z);
                        AddRoutePointIfValid(result, cursor);
                    }

                    if (changesY)
                    {
                        cursor = new XYZ(cursor.X, next.Y, cursor.Z);
                        AddRoutePointIfValid(result, cursor);
                    }

                    if (changesZ)
                    {
                        cursor = new XYZ(cursor.X, cursor.Y, next.Z);
                        AddRoutePointIfValid(result, cursor);
                    }

                    AddRoutePointIfValid(result, next);
                }

                return RemoveDuplicateRoutePoints(result);
            }
            catch
            {
                return route ?? result;
            }
        }

        /// <summary>
        /// The isStart flag is ignored, and the other point is passed as null.
        /// </summary>
        private static XYZ GetRigidConduleteEndpointExit(CmdEletrodutoAutomatico.ConnectionCandidate candidate, bool isStart)
        {
            return GetRigidConduleteOrthogonalExitPoint(candidate, null);
        }

        /// <summary>
        /// Adds at most one elbow, at startAnchor's Z. The X-first or Y-first choice starts from
        /// the larger plan extent but is always overridden by the start connector's snapped
        /// direction. A null or zero direction snaps to +X, so X goes first.
        /// </summary>
        private static void AddRigidOrthogonalPlanPoints(
            List<XYZ> pts,
            XYZ startAnchor,
            XYZ endAnchor,
            double min,
            CmdEletrodutoAutomatico.ConnectionCandidate startCandidate)
        {
            try
            {
                if (pts == null || startAnchor == null || endAnchor == null) return;

                double dx = Math.Abs(endAnchor.X - startAnchor.X);
                double dy = Math.Abs(endAnchor.Y - startAnchor.Y);

                XYZ dir = SnapDirectionToMainAxis(GetOutwardConnectorDirection(startCandidate), startAnchor, endAnchor);
                bool preferX = dx >= dy;

                if (dir != null && dir.GetLength() > 0.0001)
                    preferX = Math.Abs(dir.X) >= Math.Abs(dir.Y);

                // Example: dx = 3 and dy = 1, but the connector faces +Y. preferX becomes false,
                // so the elbow is (start.X, end.Y), and the conduit leaves along the connector's
                // axis first.
                XYZ elbow = preferX
                    ? new XYZ(endAnchor.X, startAnchor.Y, startAnchor.Z)
                    : new XYZ(startAnchor.X, endAnchor.Y, startAnchor.Z);

                // The elbow is skipped when the anchors already share X or Y closely enough that
                // it falls within min of the last point.
                if (pts.Last().DistanceTo(elbow) >= min)
                    AddRoutePointIfValid(pts, elbow);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Drops any point closer than 35 mm to the last kept point, since the larger of 20 mm and
        /// 35 mm is 35 mm; the route's last point takes the place of the last kept point instead
        /// of being dropped. Routes with fewer than three points are returned as they are. If
        /// filtering leaves fewer than two points, the original first and last points are used
        /// instead.
        /// </summary>
        private static List<XYZ> RemoverSegmentosMuitoCurtosDaRota(List<XYZ> route)
        {
            try
            {
                if (route == null || route.Count < 3) return route ?? new List<XYZ>();
                List<XYZ> result = new List<XYZ>();
                double minUseful = Math.Max(MmToFeet(20), MmToFeet(35));
                foreach (XYZ p in route)
                {
                    if (p == null) continue;
                    if (result.Count == 0) { result.Add(p); continue; }
                    // ReferenceEquals matches the route's own last instance, so a different point
                    // with the same coordinates is not treated as the last point.
                    if (result.Last().DistanceTo(p) >= minUseful) result.Add(p);
                    else if (result.Count > 1 && ReferenceEquals(p, route.Last())) result[result.Count - 1] = p;
                }
                if (result.Count < 2 && route.Count >= 2) { result.Clear(); result.Add(route.First()); result.Add(route.Last()); }
                // Dropping short points can leave three points in line, hence the collinear pass
                // afterwards.
                return RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(result));
            }
            catch { return route ?? new List<XYZ>(); }
        }

        /// <summary>
        /// Returns an empty list unless both owners are switches or outlets. Unlike the other
        /// builders, a change of level is handled at the lower of the two exit heights, with
        /// wall-aligned intermediate points in between.
        /// </summary>
        private static List<XYZ> BuildSwitchOutletWallRoute(
            CmdEletrodutoAutomatico.ConnectionCandidate startCandidate,
            CmdEletrodutoAutomatico.ConnectionCandidate endCandidate,
            Document doc)
        {
            List<XYZ> route = new List<XYZ>();

            try
            {
                if (startCandidate == null || endCandidate == null || startCandidate.Point == null || endCandidate.Point == null)
                    return route;

                if (!IsSwitchOrOutletElement(startCandidate.Owner) || !IsSwitchOrOutletElement(endCandidate.Owner))
                    return route;

                XYZ start = startCandidate.Point;
                XYZ end = endCandidate.Point;

                XYZ startExit = GetShortestRouteExitPoint(startCandidate, true) ?? start;
                XYZ endExit = GetShortestRouteExitPoint(endCandidate, false) ?? end;

                double minSegment = MmToFeet(MIN_SEGMENT_MM);
                double planeThreshold = MmToFeet(40);

                AddRoutePointIfValid(route, start);

                if (start.DistanceTo(startExit) >= minSegment)
                    AddRoutePointIfValid(route, startExit);

                XYZ cursor = route.Count > 0 ? route.Last() : start;
                XYZ target = endExit;

                bool changesLevel = Math.Abs(cursor.Z - target.Z) > planeThreshold;

                if (changesLevel)
                {
                    // Tomadas/interruptores usam UM único nível baixo, sem terceiro degrau.
                    double lowZ = Math.Min(cursor.Z, target.Z);

                    // Example: an outlet exit at Z 1.0 ft and a switch exit at Z 4.0 ft give a run
                    // at 1.0. cursorAtLowZ equals the cursor and is skipped, and the route rises
                    // only at the switch end.
                    XYZ cursorAtLowZ = new XYZ(cursor.X, cursor.Y, lowZ);
                    XYZ targetAtLowZ = new XYZ(target.X, target.Y, lowZ);

                    if (route.Last().DistanceTo(cursorAtLowZ) >= minSegment)
                        AddRoutePointIfValid(route, cursorAtLowZ);

                    // The intermediate points are derived from the start candidate, between the
                    // two lowered anchors.
                    AddWallAlignedMiddlePoints(route, startCandidate, cursorAtLowZ, targetAtLowZ, minSegment);

                    if (route.Last().DistanceTo(targetAtLowZ) >= minSegment)
                        AddRoutePointIfValid(route, targetAtLowZ);

                    if (targetAtLowZ.DistanceTo(target) >= minSegment)
                        AddRoutePointIfValid(route, target);
                }
                else
                {
                    AddWallAlignedMiddlePoints(route, startCandidate, cursor, target, minSegment);

                    if (route.Last().DistanceTo(target) >= minSegment)
                        AddRoutePointIfValid(route, target);
                }

                if (route.Last().DistanceTo(end) >= minSegment)
                    AddRoutePointIfValid(route, end);

                // After two cleanup passes, RemoverSegmentosMuitoCurtosDaRota removes points
                // closer than 35 mm to the previously kept point.
                return RemoverSegmentosMuitoCurtosDaRota(RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(
                    RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(route)))));
            }
            catch
            {
                // On an exception, the points built so far are returned.
                return route;
            }
        }
    }
}
