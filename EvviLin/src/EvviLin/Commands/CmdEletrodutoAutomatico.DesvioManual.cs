/*
 * Picks and filters connector candidates for conduit routing, scores routes by occupied connectors
 * and by overlap with conduits already in the model, and rewrites a route so it detours above or
 * below its endpoints. The candidate filters narrow a list to physical conduit connectors,
 * preferring free ones and, for switches and outlets, ones facing the detour direction. Occupancy
 * checks feed both the filters and the penalty, and the overlap test uses the 2D line helpers.
 * Nearly every method catches all exceptions and falls back to its input, an empty list, false or
 * zero, so a failure never stops routing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using NewtonsoftJson = Newtonsoft.Json;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        /// <summary>
        /// Narrows the candidates for a switch or outlet that is not a lighting element, and only
        /// in the Acima or Abaixo detour modes. It keeps the element's own physical conduit
        /// connectors, prefers the free ones, then picks those facing the detour direction or lying
        /// at the extreme height. If nothing qualifies, the original list comes back unchanged.
        /// </summary>
        private static List<ConnectionCandidate> PreferManualDetourConnectorForSwitchOutlet(
            List<ConnectionCandidate> candidates,
            Element element,
            ManualRouteDetourMode mode)
        {
            try
            {
                if (candidates == null || candidates.Count == 0)
                    return candidates ?? new List<ConnectionCandidate>();

                if (element == null || !IsSwitchOrOutletElement(element) || IsLightingElement(element))
                    return candidates;

                if (mode != ManualRouteDetourMode.Acima && mode != ManualRouteDetourMode.Abaixo)
                    return candidates;

                // Only connectors owned by this element count here, so connectors of neighbouring
                // elements and virtual device exits drop out.
                var physicalCandidates = candidates
                    .Where(c => c != null && c.Owner != null && c.Owner.Id == element.Id && c.Connector != null && c.IsConduitLikeConnector && c.Point != null && !c.IsVirtualDeviceExit)
                    .ToList();

                if (physicalCandidates.Count == 0)
                    return candidates;

                var freePhysicalCandidates = physicalCandidates
                    .Where(c => !IsConnectorOccupiedByOtherConduit(c.Connector, ElementId.InvalidElementId))
                    .ToList();

                // Occupied connectors are discarded only when at least one free connector remains;
                // otherwise all physical connectors stay in play.
                if (freePhysicalCandidates.Count > 0)
                    physicalCandidates = freePhysicalCandidates;

                // Only one connector left means there is nothing to rank, so it is returned alone.
                if (physicalCandidates.Count <= 1)
                    return physicalCandidates.Count == 1 ? physicalCandidates : candidates;

                if (mode == ManualRouteDetourMode.Acima)
                {
                    // First preference is the connector whose direction points most upward. For
                    // example, Z directions 0.9, 0.85 and 0.1 keep those at or above 0.82, i.e.
                    // 0.9 and 0.85, and the higher one comes first.
                    double bestUpDir = physicalCandidates.Max(c => GetConnectorDirectionZ(c));
                    if (bestUpDir > 0.20)
                    {
                        var upwardConnectors = physicalCandidates
                            .Where(c => GetConnectorDirectionZ(c) >= bestUpDir - 0.08)
                            .OrderByDescending(c => c.Point.Z)
                            .ToList();

                        if (upwardConnectors.Count > 0)
                            return upwardConnectors;
                    }

                    // No connector points clearly up (best Z direction at most 0.20), so the
                    // fallback is the connectors within 20 mm of the highest point, the most
                    // upward-facing first.
                    double maxZ = physicalCandidates.Max(c => c.Point.Z);
                    double tolZ = MmToFeet(20.0);

                    var highest = physicalCandidates
                        .Where(c => Math.Abs(c.Point.Z - maxZ) <= tolZ)
                        .OrderByDescending(c => GetConnectorDirectionZ(c))
                        .ToList();

                    if (highest.Count > 0)
                        return highest;
                }
                else if (mode == ManualRouteDetourMode.Abaixo)
                {
                    // Mirror of the Acima branch: the most downward-facing connectors are kept,
                    // within 0.08 of the best, provided the best direction is below -0.20, and the
                    // lowest point comes first.
                    double bestDownDir = physicalCandidates.Min(c => GetConnectorDirectionZ(c));
                    if (bestDownDir < -0.20)
                    {
                        var downwardConnectors = physicalCandidates
                            .Where(c => GetConnectorDirectionZ(c) <= bestDownDir + 0.08)
                            .OrderBy(c => c.Point.Z)
                            .ToList();

                        if (downwardConnectors.Count > 0)
                            return downwardConnectors;
                    }

                    // Fallback for Abaixo: the connectors within 20 mm of the lowest point, the
                    // most downward-facing first.
                    double minZ = physicalCandidates.Min(c => c.Point.Z);
                    double tolZ = MmToFeet(20.0);

                    var lowest = physicalCandidates
                        .Where(c => Math.Abs(c.Point.Z - minZ) <= tolZ)
                        .OrderBy(c => GetConnectorDirectionZ(c))
                        .ToList();

                    if (lowest.Count > 0)
                        return lowest;
                }

                return candidates;
            }
            catch
            {
                return candidates ?? new List<ConnectionCandidate>();
            }
        }

        /// <summary>
        /// Strict filter: as soon as the list holds any physical conduit connector, only free
        /// physical connectors survive, so the result can be empty. Virtual device exits and
        /// non-conduit entries are dropped in that case. A list with no physical connector passes
        /// through unchanged.
        /// </summary>
        private static List<ConnectionCandidate> FilterOutOccupiedPhysicalConnectors(List<ConnectionCandidate> candidates)
        {
            try
            {
                if (candidates == null || candidates.Count == 0)
                    return candidates ?? new List<ConnectionCandidate>();

                bool hasPhysicalConnector = candidates.Any(c =>
                    c != null &&
                    c.Connector != null &&
                    c.IsConduitLikeConnector &&
                    !c.IsVirtualDeviceExit);

                if (!hasPhysicalConnector)
                    return candidates;

                return candidates
                    .Where(c =>
                        c != null &&
                        c.Connector != null &&
                        c.IsConduitLikeConnector &&
                        !c.IsVirtualDeviceExit &&
                        !IsConnectorOccupiedByOtherConduit(c.Connector, ElementId.InvalidElementId))
                    .ToList();
            }
            catch
            {
                // Unlike the sibling filters, a failure here yields an empty list rather than the
                // input.
                return new List<ConnectionCandidate>();
            }
        }

        /// <summary>
        /// Soft filter: returns the free conduit-like connectors when any exist, else the whole
        /// input. Virtual device exits are not excluded here.
        /// </summary>
        private static List<ConnectionCandidate> PreferFreeConnectors(List<ConnectionCandidate> candidates)
        {
            try
            {
                if (candidates == null || candidates.Count == 0)
                    return candidates ?? new List<ConnectionCandidate>();

                var physicalCandidates = candidates
                    .Where(c => c != null && c.Connector != null && c.IsConduitLikeConnector)
                    .ToList();

                if (physicalCandidates.Count == 0)
                    return candidates;

                var freeCandidates = physicalCandidates
                    .Where(c => !IsConnectorOccupiedByOtherConduit(c.Connector, ElementId.InvalidElementId))
                    .ToList();

                return freeCandidates.Count > 0 ? freeCandidates : candidates;
            }
            catch
            {
                return candidates ?? new List<ConnectionCandidate>();
            }
        }

        /// <summary>
        /// Cost added to a candidate whose conduit connector is already in use, a large value in
        /// the same feet units MmToFeet gives, so occupied connectors score far worse than free
        /// ones. Any other candidate, or a failure, costs zero.
        /// </summary>
        private static double GetOccupiedConnectorPenalty(ConnectionCandidate candidate)
        {
            try
            {
                if (candidate == null || candidate.Connector == null || !candidate.IsConduitLikeConnector)
                    return 0.0;

                if (IsConnectorOccupiedByOtherConduit(candidate.Connector, ElementId.InvalidElementId))
                    return MmToFeet(100000.0);
            }
            catch
            {
            }

            return 0.0;
        }

        /// <summary>
        /// A connector counts as occupied when a connector of a different owner is linked to it and
        /// that owner is a conduit or conduit fitting, or the linked connector is in the cable
        /// tray/conduit domain. allowedOwnerId lets one owner be ignored; every caller here passes
        /// InvalidElementId, so only the connector's own owner is skipped.
        /// </summary>
        private static bool IsConnectorOccupiedByOtherConduit(Connector connector, ElementId allowedOwnerId)
        {
            try
            {
                if (connector == null)
                    return false;

                var allRefs = connector.AllRefs;
                ElementId ownerId = connector.Owner != null ? connector.Owner.Id : ElementId.InvalidElementId;

                if (allRefs != null)
                {
                    foreach (Connector other in allRefs)
                    {
                        if (other == null || other.Owner == null)
                            continue;

                        ElementId otherOwnerId = other.Owner.Id;

                        // References back to the same element are skipped, so a device's internal
                        // links do not mark it as occupied.
                        if (otherOwnerId == ownerId)
                            continue;

                        if (allowedOwnerId != ElementId.InvalidElementId && otherOwnerId == allowedOwnerId)
                            continue;

                        if (IsConduitOrConduitFittingElement(other.Owner))
                            return true;

                        try
                        {
                            if (other.Domain == Domain.DomainCableTrayConduit)
                                return true;
                        }
                        catch
                        {
                        }
                    }
                }

                // After the reference scan, any remaining connection at all still reports
                // occupied, whatever kind of element is on the other side.
                try
                {
                    if (connector.IsConnected)
                        return true;
                }
                catch
                {
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// True for a Conduit instance, an MEPCurve in the conduit category, or any element whose
        /// category is conduit or conduit fitting. The category test reads the id through
        /// BelravelIdInt and compares it with the built-in category value.
        /// </summary>
        private static bool IsConduitOrConduitFittingElement(Element element)
        {
            try
            {
                if (element == null)
                    return false;

                if (element is Conduit)
                    return true;

                if (element is MEPCurve && element.Category != null &&
                    BelravelIdInt(element.Category.Id) == (long)BuiltInCategory.OST_Conduit)
                {
                    return true;
                }

                if (element.Category != null)
                {
                    var bic = (BuiltInCategory)BelravelIdInt(element.Category.Id);
                    if (bic == BuiltInCategory.OST_Conduit || bic == BuiltInCategory.OST_ConduitFitting)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// An endpoint counts as a rigid guide or passage when it is conduit or a conduit fitting,
        /// or when its search text contains one of the listed terms. Matching is exact substring
        /// matching on whatever GetElementSearchText returns.
        /// </summary>
        private static bool IsRigidGuideOrPassageEndpoint(Element element)
        {
            try
            {
                if (element == null)
                    return false;

                if (IsConduitOrConduitFittingElement(element))
                    return true;

                string search = GetElementSearchText(element);
                if (search.Contains("caixa de passagem") ||
                    search.Contains("condulete") ||
                    search.Contains("condulet"))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Sums a penalty over route segments that run along existing conduits. Every conduit's
        /// location curve in the document is collected on each call. Each segment of 20 mm or more
        /// is tested against every conduit, and each overlapping pair adds MmToFeet(50000). For
        /// example, two segments that each overlap one conduit give twice that amount.
        /// </summary>
        private static double GetExistingConduitOverlapPenalty(Document doc, List<XYZ> route)
        {
            try
            {
                if (doc == null || route == null || route.Count < 2)
                    return 0.0;

                var existingConduits = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Conduit>()
                    .Select(c => (c.Location as LocationCurve)?.Curve)
                    .Where(c => c != null)
                    .ToList();

                if (existingConduits.Count == 0)
                    return 0.0;

                double penalty = 0.0;

                for (int i = 0; i < route.Count - 1; i++)
                {
                    XYZ p1 = route[i];
                    XYZ p2 = route[i + 1];

                    if (p1 == null || p2 == null)
                        continue;

                    if (p1.DistanceTo(p2) < MmToFeet(20.0))
                        continue;

                    foreach (Curve existing in existingConduits)
                    {
                        XYZ e1 = existing.GetEndPoint(0);
                        XYZ e2 = existing.GetEndPoint(1);

                        if (IsRouteSegmentOverlappingExistingConduit(p1, p2, e1, e2))
                            penalty += MmToFeet(50000.0);
                    }
                }

                return penalty;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Overlap is tested in plan only: both segments are flattened to XY, must be nearly
        /// parallel (absolute dot product at least 0.995), have midpoint heights within 35 mm, and
        /// lie close to each other. Their shared length along segment A must also reach the minimum
        /// derived from CRUZAMENTO_SALTO_FOLGA_MIN_MM.
        /// </summary>
        private static bool IsRouteSegmentOverlappingExistingConduit(XYZ a1, XYZ a2, XYZ b1, XYZ b2)
        {
            try
            {
                double minSkipMm = MmToFeet(CRUZAMENTO_SALTO_FOLGA_MIN_MM);
                double toleranceXYFt = MmToFeet(35.0);
                double toleranceZFt = MmToFeet(35.0);

                var da = new XYZ(a2.X - a1.X, a2.Y - a1.Y, 0.0);
                var db = new XYZ(b2.X - b1.X, b2.Y - b1.Y, 0.0);

                double lenA = da.GetLength();
                double lenB = db.GetLength();

                // Vertical or very short segments flatten to almost nothing in plan, so they never
                // count as overlapping.
                if (lenA < minSkipMm || lenB < minSkipMm)
                    return false;

                XYZ ua = da.Normalize();
                XYZ ub = db.Normalize();

                double dot = Math.Abs(ua.DotProduct(ub));
                if (dot < 0.995)
                    return false;

                double zA = (a1.Z + a2.Z) / 2.0;
                double zB = (b1.Z + b2.Z) / 2.0;
                if (Math.Abs(zA - zB) > toleranceZFt)
                    return false;

                double da1 = DistancePointToLine2D(b1, a1, a2);
                double da2 = DistancePointToLine2D(b2, a1, a2);

                // B is near A when either endpoint of B lies within 35 mm of A's infinite line.
                // Only when both endpoints are farther is the pair rejected.
                if (da1 > toleranceXYFt && da2 > toleranceXYFt)
                    return false;

                double overlapStart = 0.0;
                double overlapEnd = lenA;

                double tb1 = ProjectPointParameter2D(b1, a1, ua);
                double tb2 = ProjectPointParameter2D(b2, a1, ua);

                double bMin = Math.Min(tb1, tb2);
                double bMax = Math.Max(tb1, tb2);

                // B's endpoints are projected onto A's axis and clipped to [0, lenA]. For example,
                // with lenA = 10 ft and projections 8 and 14, overlap = min(10, 14) - max(0, 8) =
                // 2 ft.
                double overlap = Math.Min(overlapEnd, bMax) - Math.Max(overlapStart, bMin);
                return overlap >= minSkipMm;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Distance in plan from p to the infinite line through a and b, not to the segment. A
        /// degenerate line returns double.MaxValue, so callers treat the point as far away.
        /// </summary>
        private static double DistancePointToLine2D(XYZ p, XYZ a, XYZ b)
        {
            try
            {
                var ab = new XYZ(b.X - a.X, b.Y - a.Y, 0.0);
                var ap = new XYZ(p.X - a.X, p.Y - a.Y, 0.0);

                double len2 = ab.GetLength();
                if (len2 < 1e-6)
                    return double.MaxValue;

                XYZ uab = ab.Normalize();
                double proj = ap.DotProduct(uab);
                XYZ closest = new XYZ(a.X + uab.X * proj, a.Y + uab.Y * proj, 0.0);
                XYZ pp = new XYZ(p.X, p.Y, 0.0);

                return pp.DistanceTo(closest);
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Signed position of p along the axis from origin, in plan. unitDirection must already be
        /// normalised for the result to be a length.
        /// </summary>
        private static double ProjectPointParameter2D(XYZ p, XYZ origin, XYZ unitDirection)
        {
            try
            {
                var v = new XYZ(p.X - origin.X, p.Y - origin.Y, 0.0);
                return v.DotProduct(unitDirection);
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Replaces the interior of a route with a rectangular detour. The route rises or drops
        /// from a start waypoint to detourZ, runs across at that height in an L shape, then returns
        /// to an end waypoint before reaching the original ends. The route comes back unchanged
        /// when the mode is Nenhum, the detour is at most 0.001 mm, or anything fails.
        /// </summary>
        private static List<XYZ> ApplyManualRouteDetour(
            List<XYZ> route,
            EletrodutoConfig config,
            ConnectionCandidate startCandidate,
            ConnectionCandidate endCandidate)
        {
            try
            {
                if (route == null || route.Count < 2 || config == null)
                    return route;

                if (config.ManualDetourMode == ManualRouteDetourMode.Nenhum || config.ManualDetourMm <= 0.001)
                    return route;

                List<XYZ> cleanRoute = RemoveDuplicateRoutePoints(route);
                if (cleanRoute == null || cleanRoute.Count < 2)
                    return route;

                double joinToleranceFt = MmToFeet(20.0);
                double directionThresholdFt = MmToFeet(1500.0);

                XYZ originalStart = cleanRoute.First();
                XYZ originalEnd = cleanRoute.Last();

                XYZ startDetourWaypoint = null;
                // A short first leg (at most 1500 mm, with at least three points) is kept as the
                // start of the rise. Otherwise the connector's own exit stub is used, with the
                // route's second point as fallback.
                if (cleanRoute.Count >= 3 && cleanRoute[0].DistanceTo(cleanRoute[1]) <= directionThresholdFt)
                {
                    startDetourWaypoint = cleanRoute[1];
                }
                else
                {
                    startDetourWaypoint = GetManualDetourConnectorStub(startCandidate, true, cleanRoute[1]);
                }

                XYZ endDetourWaypoint = null;
                if (cleanRoute.Count >= 3 && cleanRoute[cleanRoute.Count - 2].DistanceTo(cleanRoute[cleanRoute.Count - 1]) <= directionThresholdFt)
                {
                    endDetourWaypoint = cleanRoute[cleanRoute.Count - 2];
                }
                else
                {
                    endDetourWaypoint = GetManualDetourConnectorStub(endCandidate, false, cleanRoute[cleanRoute.Count - 2]);
                }

                if (startDetourWaypoint == null)
                    startDetourWaypoint = originalStart;

                if (endDetourWaypoint == null)
                    endDetourWaypoint = originalEnd;

                // The detour height is measured from the route's extreme point, not from the ends.
                // For example, max Z of 3.0 ft and 300 mm in Acima give detourZ ≈ 3.0 + 0.984 =
                // 3.984 ft.
                double detourHeightFt = MmToFeet(Math.Abs(config.ManualDetourMm));
                double detourZ;

                if (config.ManualDetourMode == ManualRouteDetourMode.Acima)
                {
                    detourZ = cleanRoute
                        .Where(p => p != null)
                        .Max(p => p.Z) + detourHeightFt;
                }
                else
                {
                    detourZ = cleanRoute
                        .Where(p => p != null)
                        .Min(p => p.Z) - detourHeightFt;
                }

                // Keeps the vertical riser at least 120 mm long, so a detour that ends up close to
                // the start waypoint's height is pushed 120 mm away from it in the chosen
                // direction.
                if (Math.Abs(detourZ - startDetourWaypoint.Z) < MmToFeet(120.0))
                {
                    detourZ = config.ManualDetourMode == ManualRouteDetourMode.Acima
                        ? startDetourWaypoint.Z + MmToFeet(120.0)
                        : startDetourWaypoint.Z - MmToFeet(120.0);
                }

                List<XYZ> result = new List<XYZ>();
                // Each later point is added only if it lies 20 mm or more from the previous one,
                // so coincident waypoints collapse instead of forming zero-length segments.
                AddRoutePointIfValid(result, originalStart);

                if (result.Last().DistanceTo(startDetourWaypoint) >= joinToleranceFt)
                    AddRoutePointIfValid(result, startDetourWaypoint);

                var up = new XYZ(startDetourWaypoint.X, startDetourWaypoint.Y, detourZ);
                var down = new XYZ(endDetourWaypoint.X, endDetourWaypoint.Y, detourZ);

                if (result.Last().DistanceTo(up) >= joinToleranceFt)
                    AddRoutePointIfValid(result, up);

                double dx = Math.Abs(down.X - up.X);
                double dy = Math.Abs(down.Y - up.Y);

                // The horizontal run goes along its longer axis first. For example, with up at
                // (0,0) and down at (5,2), dx = 5 ≥ dy = 2, so the corner is (5,0).
                XYZ connectStub = dx >= dy
                    ? new XYZ(down.X, up.Y, detourZ)
                    : new XYZ(up.X, down.Y, detourZ);

                if (result.Last().DistanceTo(connectStub) >= joinToleranceFt)
                    AddRoutePointIfValid(result, connectStub);

                if (result.Last().DistanceTo(down) >= joinToleranceFt)
                    AddRoutePointIfValid(result, down);

                if (result.Last().DistanceTo(endDetourWaypoint) >= joinToleranceFt)
                    AddRoutePointIfValid(result, endDetourWaypoint);

                if (result.Last().DistanceTo(originalEnd) >= joinToleranceFt)
                    AddRoutePointIfValid(result, originalEnd);

                // Duplicate and collinear points are removed last, so straight runs through the
                // added waypoints merge into single segments.
                return RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(result));
            }
            catch
            {
                return route;
            }
        }

        /// <summary>
        /// Gives the point where a detour should leave a connector: the exit point from
        /// GetShortestRouteExitPoint when it lies at least 20 mm from the connector. Otherwise it
        /// returns the fallback, or the connector point if the fallback is null. A null candidate
        /// returns the fallback as is, and a null result makes the caller use the route's end.
        /// </summary>
        private static XYZ GetManualDetourConnectorStub(ConnectionCandidate candidate, bool isStart, XYZ fallback)
        {
            try
            {
                if (candidate == null || candidate.Point == null)
                    return fallback;

                if (candidate.Connector == null || !candidate.IsConduitLikeConnector)
                    return fallback ?? candidate.Point;

                XYZ stub = GetShortestRouteExitPoint(candidate, isStart);

                if (stub == null)
                    return fallback ?? candidate.Point;

                if (stub.DistanceTo(candidate.Point) < MmToFeet(20.0))
                    return fallback ?? candidate.Point;

                return stub;
            }
            catch
            {
                return fallback;
            }
        }
    }
}
