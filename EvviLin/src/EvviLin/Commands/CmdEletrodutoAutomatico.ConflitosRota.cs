/*
 * Checks whether a planned conduit route, given as a list of XYZ points, crosses conduits already
 * in the Revit model, and if it does, builds a replacement route before any element is created.
 * ResolveRouteConflictsBeforeCreate tries strategies in a fixed order: repeated vertical jumps
 * over each crossing (only when allowed), compact plan detours around the first crossing, a wide
 * fallback, and then sideways offsets of the route's inner points. The first candidate that
 * TryFindFirstPlanConflict reports as clean is returned. The plan conflict tests reread every
 * conduit curve in the document on each call and compare segments in plan, ignoring crossings
 * whose heights differ by at least the minimum gap. CreatedConduitsIntersectExistingConduits is a
 * separate check on the real geometry of conduits already created, and nearly every method turns
 * exceptions into false, null or an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        /// <summary>
        /// Returns true as soon as one newly created conduit's geometry intersects a conduit listed
        /// in existingConduitIds. Intersections between the new conduits themselves, and with
        /// conduits missing from that set, are ignored.
        /// </summary>
        private static bool CreatedConduitsIntersectExistingConduits(
            Document doc,
            List<Conduit> created,
            HashSet<ElementId> existingConduitIds)
        {
            // Any exception ends the check with false, so a failure reads as "no intersection".
            try
            {
                if (doc == null || created == null || created.Count == 0)
                    return false;
                if (existingConduitIds == null || existingConduitIds.Count == 0)
                    return false;

                // Ids of the whole created batch, so a new conduit touching its neighbour in the
                // same run is never reported.
                HashSet<ElementId> createdIds = new HashSet<ElementId>(
                    created.Select(c => c.Id));

                foreach (Conduit createdConduit in created)
                {
                    if (createdConduit == null) continue;

                    // ElementIntersectsElementFilter tests solid geometry rather than plan lines,
                    // so this check also sees conduits that cross at different heights.
                    ElementIntersectsElementFilter intersectsFilter =
                        new ElementIntersectsElementFilter(createdConduit);

                    List<Conduit> possibleIntersections = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Conduit)
                        .WhereElementIsNotElementType()
                        .WherePasses(intersectsFilter)
                        .OfType<Conduit>()
                        .ToList();

                    foreach (Conduit other in possibleIntersections)
                    {
                        if (other == null) continue;
                        // Self and sibling hits are skipped before membership in the existing set
                        // is checked.
                        if (createdIds.Contains(other.Id)) continue;
                        if (!existingConduitIds.Contains(other.Id)) continue;

                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns the route unchanged when it has fewer than two points or no real conflict,
        /// returns a conflict-free alternative when a strategy finds one, and returns null when
        /// every strategy fails or an exception occurs.
        /// </summary>
        private static List<XYZ> ResolveRouteConflictsBeforeCreate(
            Document doc,
            List<XYZ> route,
            bool permitirSaltoAutomatico)
        {
            try
            {
                if (route == null || route.Count < 2)
                    return route;

                // The entry gate uses RouteHasRealConflictWithExistingConduits, while each
                // candidate below is accepted only if the plan-based
                // RouteHasPlanConflictWithExistingConduits finds nothing.
                if (!RouteHasRealConflictWithExistingConduits(doc, route))
                    return route;

                // Prioridade do automatico do eletroduto livre:
                // 1) subir e descer ao redor de TODOS os conduites existentes no caminho (quando permitido);
                // 2) contornar ao redor/lado do conduite existente;
                // 3) manter desvio lateral/offset apenas como ultimo recurso.
                if (permitirSaltoAutomatico)
                {
                    // Vertical jumps are only tried when the caller allows automatic jumps.
                    // Otherwise the search starts with the plan detours.
                    List<XYZ> verticalJumps = TryBuildVerticalJumpsAroundAllConflicts(doc, route);
                    if (verticalJumps != null && verticalJumps.Count >= 2
                        && !RouteHasPlanConflictWithExistingConduits(doc, verticalJumps))
                        return verticalJumps;
                }

                List<XYZ> compactRoute = TryBuildCompactRouteAroundFirstConflict(doc, route);
                if (compactRoute != null && compactRoute.Count >= 2
                    && !RouteHasPlanConflictWithExistingConduits(doc, compactRoute))
                    return compactRoute;

                List<XYZ> wideFallback = TryBuildWideConflictFreeRoute(doc, route);
                if (wideFallback != null && wideFallback.Count >= 2
                    && !RouteHasPlanConflictWithExistingConduits(doc, wideFallback))
                    return wideFallback;

                // The sideways offset distances, in millimetres, tried in the listed order as the
                // last resort.
                double[] offsetsMm = new double[] { SAIDA_RETA_MM, 600.0, 900.0, 1200.0, 1600.0, 2000.0, 2600.0, 3200.0 };

                foreach (double offsetMm in offsetsMm)
                {
                    // At each distance the positive side is tried before the negative side, so the
                    // first clean offset wins even if the other side would also be clean.
                    List<XYZ> positiveOffset = OffsetRouteInternalPoints(route, MmToFeet(offsetMm));
                    if (positiveOffset != null && positiveOffset.Count >= 2
                        && !RouteHasPlanConflictWithExistingConduits(doc, positiveOffset))
                        return positiveOffset;

                    List<XYZ> negativeOffset = OffsetRouteInternalPoints(route, -MmToFeet(offsetMm));
                    if (negativeOffset != null && negativeOffset.Count >= 2
                        && !RouteHasPlanConflictWithExistingConduits(doc, negativeOffset))
                        return negativeOffset;
                }

                // Every strategy still crosses an existing conduit, so the caller gets null and no
                // route.
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Repeatedly lifts the route over its first remaining plan conflict until no conflict is
        /// left. It returns the clean route, or null if it loops, stalls or produces fewer than two
        /// points.
        /// </summary>
        private static List<XYZ> TryBuildVerticalJumpsAroundAllConflicts(Document doc, List<XYZ> originalRoute)
        {
            try
            {
                if (doc == null || originalRoute == null || originalRoute.Count < 2)
                    return null;

                // The route is cleaned of duplicate and collinear points first, so the state
                // signatures compare normalised routes.
                List<XYZ> current = RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(originalRoute));
                if (current == null || current.Count < 2)
                    return null;

                // Signatures of routes already seen. Meeting the same route again means the jumps
                // are cycling, so the method gives up.
                HashSet<string> seenStates = new HashSet<string>();
                const int MAX_JUMP_ITERATIONS = 20;

                for (int iteration = 0; iteration < MAX_JUMP_ITERATIONS; iteration++)
                {
                    RouteConflictInfo firstConflict;
                    // Exit on success: the current route has no plan conflict left.
                    if (!TryFindFirstPlanConflict(doc, current, out firstConflict))
                        return current;

                    string currentState = BuildRouteSignatureForJumpLoop(current);
                    if (!seenStates.Add(currentState))
                        return null;

                    List<XYZ> jumped = TryBuildVerticalJumpAroundFirstConflict(doc, current);
                    jumped = RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(jumped));

                    if (jumped == null || jumped.Count < 2)
                        return null;

                    string jumpedState = BuildRouteSignatureForJumpLoop(jumped);
                    // If a jump leaves the route textually unchanged, no progress is possible and
                    // null is returned instead of spinning until the limit.
                    if (string.Equals(currentState, jumpedState, StringComparison.Ordinal))
                        return null;

                    current = jumped;
                }

                // After 20 iterations the route is accepted only if it is clean by then.
                return RouteHasPlanConflictWithExistingConduits(doc, current) ? null : current;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Encodes a route as "x,y,z|x,y,z|…" with five decimals in invariant culture. Points that
        /// differ by less than that rounding therefore count as the same state.
        /// </summary>
        private static string BuildRouteSignatureForJumpLoop(List<XYZ> route)
        {
            try
            {
                if (route == null)
                    return string.Empty;

                return string.Join("|", route.Select(p => p == null
                    ? "null"
                    : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F5},{1:F5},{2:F5}", p.X, p.Y, p.Z)));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Inserts four points around the first plan crossing: a run-out before it, a rise to a
        /// common elevation, a level pass over the existing conduit, and a drop back at a run-out
        /// after it. The result is returned cleaned. When there is no conflict, the same list
        /// instance is returned.
        /// </summary>
        private static List<XYZ> TryBuildVerticalJumpAroundFirstConflict(Document doc, List<XYZ> originalRoute)
        {
            try
            {
                if (doc == null || originalRoute == null || originalRoute.Count < 2)
                    return null;

                RouteConflictInfo conflict;
                if (!TryFindFirstPlanConflict(doc, originalRoute, out conflict))
                    return originalRoute;

                int seg = conflict.RouteSegmentIndex;
                // The conflict index must name a real segment, meaning both seg and seg + 1 are
                // valid indices.
                if (seg < 0 || seg >= originalRoute.Count - 1)
                    return null;

                XYZ a = originalRoute[seg];
                XYZ b = originalRoute[seg + 1];
                XYZ p = conflict.Intersection;
                if (a == null || b == null || p == null)
                    return null;

                XYZ segDir = b - a;
                XYZ segDir2 = new XYZ(segDir.X, segDir.Y, 0.0);
                // Segments shorter than 20 mm in plan cannot hold the run-outs.
                if (segDir2.GetLength() < MmToFeet(20.0))
                    return null;

                XYZ dir = segDir2.Normalize();
                double segLength = segDir2.GetLength();
                // The run-out length before and after the crossing starts at 250 mm and can only
                // shrink below.
                double backDistance = MmToFeet(250.0);

                // Evita criar trechos com comprimento menor/igual a 0 quando o cruzamento esta perto
                // das extremidades do segmento.
                double maxPerpendicularBack = Math.Max(
                    MmToFeet(CRUZAMENTO_SALTO_FOLGA_MIN_MM),
                    (segLength - MmToFeet(CRUZAMENTO_SALTO_FOLGA_MIN_MM)) / 2.0);
                // First cap: half the plan length left after one minimum gap is taken off, but
                // never less than one gap.
                backDistance = Math.Min(backDistance, maxPerpendicularBack);
                // The run-out also stays within the distance from the crossing to each segment end.
                double distToStart = Math.Max(0.0, Math.Min(segLength,
                    new XYZ(p.X - a.X, p.Y - a.Y, 0.0).DotProduct(dir)));
                // Second cap: the crossing's distance to the nearer segment end. For example, a
                // crossing 100 mm into a 300 mm segment gives min(100, 200) = 100 mm, so the
                // run-outs stay on the segment.
                backDistance = Math.Min(backDistance, Math.Min(distToStart, segLength - distToStart));

                // Ponto anterior e posterior ao cruzamento na rota original.
                // A subida/descida em Z ocorre entre esses pontos.
                XYZ backPoint = new XYZ(p.X - dir.X * backDistance, p.Y - dir.Y * backDistance, a.Z);
                XYZ frontPoint = new XYZ(p.X + dir.X * backDistance, p.Y + dir.Y * backDistance, b.Z);

                // Height of the existing conduit at the crossing, interpolated along it.
                double conflictZ = GetExistingZAtConflict(conflict);
                // The level pass sits one jump height above the highest of the two segment ends
                // and the existing conduit.
                double elevationZ = Math.Max(Math.Max(a.Z, b.Z), conflictZ)
                    + MmToFeet(CRUZAMENTO_SALTO_ALTURA_MM);

                // Garante que os pontos elevados fiquem com folga minima acima do conduite existente.
                if (elevationZ - conflictZ < MmToFeet(CRUZAMENTO_SALTO_FOLGA_MIN_MM))
                    elevationZ = conflictZ + MmToFeet(CRUZAMENTO_SALTO_FOLGA_MIN_MM);

                XYZ jumpUpPoint = new XYZ(backPoint.X, backPoint.Y, elevationZ);
                XYZ jumpDownPoint = new XYZ(frontPoint.X, frontPoint.Y, elevationZ);

                List<XYZ> jumped = new List<XYZ>();
                // Points up to and including the start of the conflicting segment are kept, then
                // the four jump points, then the rest of the route from the segment's end.
                for (int i = 0; i <= seg; i++)
                    AddRoutePointIfValid(jumped, originalRoute[i]);

                AddRoutePointIfValid(jumped, backPoint);
                AddRoutePointIfValid(jumped, jumpUpPoint);
                AddRoutePointIfValid(jumped, jumpDownPoint);
                AddRoutePointIfValid(jumped, frontPoint);

                for (int i = seg + 1; i < originalRoute.Count; i++)
                    AddRoutePointIfValid(jumped, originalRoute[i]);

                return RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(jumped));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Projects the crossing onto the existing conduit in plan, clamps the result to its ends,
        /// and interpolates Z. For example, ends at Z 10 and 12 with the crossing three quarters
        /// along give t = 0.75 and Z = 11.5.
        /// </summary>
        private static double GetExistingZAtConflict(RouteConflictInfo conflict)
        {
            try
            {
                if (conflict == null || conflict.ExistingA == null || conflict.ExistingB == null || conflict.Intersection == null)
                    return 0.0;

                XYZ a = conflict.ExistingA;
                XYZ b = conflict.ExistingB;
                XYZ p = conflict.Intersection;

                XYZ ab2 = new XYZ(b.X - a.X, b.Y - a.Y, 0.0);
                // A conduit that is almost vertical in plan has no usable direction, so the
                // average of its end heights is used.
                if (ab2.GetLength() < 0.000001)
                    return (a.Z + b.Z) / 2.0;

                double ap_dot = new XYZ(p.X - a.X, p.Y - a.Y, 0.0).DotProduct(ab2);
                double ab_dot = ab2.DotProduct(ab2);
                double t = ap_dot / ab_dot;

                // Clamping keeps a crossing found just past an end, inside the tolerance, from
                // extrapolating the height.
                if (t < 0.0) t = 0.0;
                if (t > 1.0) t = 1.0;

                return a.Z + (b.Z - a.Z) * t;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Picks the lowest-scoring conflict-free candidate from BuildCompactDetourCandidates, or
        /// null if none is clean. When there is no conflict at all, the original list is returned.
        /// </summary>
        private static List<XYZ> TryBuildCompactRouteAroundFirstConflict(Document doc, List<XYZ> originalRoute)
        {
            try
            {
                if (doc == null || originalRoute == null || originalRoute.Count < 2)
                    return null;

                RouteConflictInfo conflict;
                if (!TryFindFirstPlanConflict(doc, originalRoute, out conflict))
                    return originalRoute;

                List<List<XYZ>> candidates = BuildCompactDetourCandidates(originalRoute, conflict);
                if (candidates == null || candidates.Count == 0)
                    return null;

                List<XYZ> best = null;
                double bestScore = double.MaxValue;

                foreach (List<XYZ> cand in candidates)
                {
                    if (cand == null || cand.Count < 2)
                        continue;

                    if (RouteHasPlanConflictWithExistingConduits(doc, cand))
                        continue;

                    double score = CalculateRouteScore(cand);
                    // Each extra point beyond the original count adds one minimum gap of length to
                    // the score. For example, a 7-point candidate replacing a 4-point route pays
                    // three gaps, so simpler detours win close calls.
                    score += Math.Max(0, cand.Count - originalRoute.Count) * MmToFeet(CRUZAMENTO_SALTO_FOLGA_MIN_MM);

                    // Strict comparison keeps the earliest candidate on ties, so candidate order
                    // matters.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = cand;
                    }
                }

                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds plan detours around the first conflict for each clearance value: two that go
        /// round the existing conduit's bounding box, up to eight from
        /// AddNearEndpointDetourCandidates, and four single diagonal points near its ends. This
        /// gives at most 14 per clearance.
        /// </summary>
        private static List<List<XYZ>> BuildCompactDetourCandidates(List<XYZ> route, RouteConflictInfo conflict)
        {
            List<List<XYZ>> candidates = new List<List<XYZ>>();

            try
            {
                // An invalid segment index yields an empty list and no exception.
                if (route == null || conflict == null ||
                    conflict.RouteSegmentIndex < 0 ||
                    conflict.RouteSegmentIndex >= route.Count - 1)
                    return candidates;

                int seg = conflict.RouteSegmentIndex;
                XYZ a = route[seg];
                XYZ b = route[seg + 1];
                if (a == null || b == null)
                    return candidates;

                XYZ routeDir = new XYZ(b.X - a.X, b.Y - a.Y, 0.0);
                XYZ existingDir = new XYZ(conflict.ExistingB.X - conflict.ExistingA.X, conflict.ExistingB.Y - conflict.ExistingA.Y, 0.0);
                // Either segment shorter than 20 mm in plan yields no candidates.
                if (routeDir.GetLength() < MmToFeet(20.0) || existingDir.GetLength() < MmToFeet(20.0))
                    return candidates;

                double existingMinX = Math.Min(conflict.ExistingA.X, conflict.ExistingB.X);
                double existingMaxX = Math.Max(conflict.ExistingA.X, conflict.ExistingB.X);
                double existingMinY = Math.Min(conflict.ExistingA.Y, conflict.ExistingB.Y);
                double existingMaxY = Math.Max(conflict.ExistingA.Y, conflict.ExistingB.Y);

                // Clearances in millimetres, tried in this order. The order only affects candidate
                // order, which decides ties in the score.
                double[] clearanceCandidatesMm = new double[] { 120.0, 200.0, SAIDA_RETA_MM, 450.0, SAIDA_RETA_CONDULETE_RIGIDO_MM, 900.0, 1200.0 };

                // "Horizontal" here is true when the segment runs mostly along Y, and ties count
                // as this case. Its box detours are therefore shifted in X.
                bool routeMainlyHorizontal = Math.Abs(routeDir.Y) >= Math.Abs(routeDir.X);
                bool routeMainlyVertical = !routeMainlyHorizontal;

                foreach (double clearanceMm in clearanceCandidatesMm)
                {
                    double clearance = MmToFeet(clearanceMm);

                    if (routeMainlyHorizontal)
                    {
                        // Candidatos ESQUERDA e DIREITA: totalmente fora da caixa do conduite existente.
                        double leftX = existingMinX - clearance;
                        // Both X lines lie fully outside the existing conduit's X extent, by the
                        // clearance.
                        double rightX = existingMaxX + clearance;

                        // Each box detour replaces segment a→b with a → sideways → along → back,
                        // keeping a.Z and b.Z on the two shifted points.
                        AddCompactCandidate(candidates, route, seg, new List<XYZ>
                        {
                            a,
                            new XYZ(rightX, a.Y, a.Z),
                            new XYZ(rightX, b.Y, b.Z),
                            b
                        });

                        AddCompactCandidate(candidates, route, seg, new List<XYZ>
                        {
                            a,
                            new XYZ(leftX, a.Y, a.Z),
                            new XYZ(leftX, b.Y, b.Z),
                            b
                        });
                    }
                    else if (routeMainlyVertical)
                    {
                        // Candidatos ACIMA e ABAIXO: totalmente fora da caixa do conduite existente.
                        double lowY = existingMinY - clearance;
                        // The Y counterpart: both lines lie outside the existing conduit's Y
                        // extent, by the clearance.
                        double highY = existingMaxY + clearance;

                        AddCompactCandidate(candidates, route, seg, new List<XYZ>
                        {
                            a,
                            new XYZ(a.X, highY, a.Z),
                            new XYZ(b.X, highY, b.Z),
                            b
                        });

                        AddCompactCandidate(candidates, route, seg, new List<XYZ>
                        {
                            a,
                            new XYZ(a.X, lowY, a.Z),
                            new XYZ(b.X, lowY, b.Z),
                            b
                        });
                    }

                    // Desvios locais nos PONTOS FINAIS do conduite existente.
                    // Isso cobre o caso:
                    //
                    //            |
                    //            |  CONDUITE EXISTENTE
                    //      ------+---- ROTA ORIGINAL
                    //            |
                    //
                    // O desvio fica no mesmo nivel da rota original.
                    RouteConflictInfo existingForDetour = conflict;
                    // The existing conduit's end points are used below without a null check. An
                    // exception there is caught and returns the candidates gathered so far.
                    XYZ endA = existingForDetour.ExistingA;
                    XYZ endB = existingForDetour.ExistingB;

                    AddNearEndpointDetourCandidates(
                        candidates,
                        route,
                        seg,
                        a,
                        b,
                        endA,
                        endB,
                        clearance);

                    // Each of these four candidates replaces the segment with one point shifted
                    // diagonally by the clearance in both X and Y from an existing end, at the
                    // height of a.
                    AddCompactCandidate(
                        candidates,
                        route,
                        seg,
                        new List<XYZ>
                        {
                            a,
                            new XYZ(endA.X + clearance, endA.Y + clearance, a.Z),
                            b
                        });

                    AddCompactCandidate(
                        candidates,
                        route,
                        seg,
                        new List<XYZ>
                        {
                            a,
                            new XYZ(endA.X - clearance, endA.Y - clearance, a.Z),
                            b
                        });

                    AddCompactCandidate(
                        candidates,
                        route,
                        seg,
                        new List<XYZ>
                        {
                            a,
                            new XYZ(endB.X + clearance, endB.Y + clearance, a.Z),
                            b
                        });

                    AddCompactCandidate(
                        candidates,
                        route,
                        seg,
                        new List<XYZ>
                        {
                            a,
                            new XYZ(endB.X - clearance, endB.Y - clearance, a.Z),
                            b
                        });
                }
            }
            catch
            {
            }

            // May hold a partial list if an exception stopped the loop early.
            return candidates;
        }

        /// <summary>
        /// For each existing end and each side, makes a point shifted by the clearance along the
        /// e1→e2 direction and by the clearance sideways. It then adds two orthogonal paths to that
        /// point: one moving in X first, the other in Y first. This gives eight candidates.
        /// </summary>
        private static void AddNearEndpointDetourCandidates(
            List<List<XYZ>> candidates,
            List<XYZ> route,
            int routeSegmentIndex,
            XYZ routeStart,
            XYZ routeEnd,
            XYZ e1,
            XYZ e2,
            double clearance)
        {
            try
            {
                if (candidates == null || route == null || routeStart == null || routeEnd == null || e1 == null || e2 == null)
                    return;

                XYZ edir = new XYZ(e2.X - e1.X, e2.Y - e1.Y, 0.0);
                if (edir.GetLength() < MmToFeet(20.0))
                    return;

                // u is the plan unit direction of the existing conduit, and up is u turned a
                // quarter turn in plan, so side ±1 picks either flank.
                XYZ u = edir.Normalize();
                XYZ up = new XYZ(-u.Y, u.X, 0.0);

                // The end nearer to the route segment in plan is handled first, so its detours
                // come earlier and win score ties.
                List<XYZ> endpoints = new List<XYZ> { e1, e2 }
                    .OrderBy(p => DistancePointToSegment2D(p, routeStart, routeEnd))
                    .ToList();

                foreach (XYZ ep in endpoints)
                {
                    foreach (double side in new double[] { 1.0, -1.0 })
                    {
                        // The detour point takes the route start's height, so the detour stays
                        // level with the original route.
                        XYZ detourPoint = new XYZ(
                            ep.X + u.X * clearance + up.X * clearance * side,
                            ep.Y + u.Y * clearance + up.Y * clearance * side,
                            routeStart.Z);

                        AddCompactCandidate(candidates, route, routeSegmentIndex,
                            new List<XYZ> { routeStart, new XYZ(detourPoint.X, routeStart.Y, routeStart.Z), detourPoint, new XYZ(detourPoint.X, routeEnd.Y, routeEnd.Z), routeEnd });

                        AddCompactCandidate(candidates, route, routeSegmentIndex,
                            new List<XYZ> { routeStart, new XYZ(routeStart.X, detourPoint.Y, routeStart.Z), detourPoint, new XYZ(routeEnd.X, detourPoint.Y, routeEnd.Z), routeEnd });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Plan distance from p to segment ab, clamping the projection to the segment. For example,
        /// a=(0,0), b=(10,0), p=(4,3) gives 3, and p=(-2,0) clamps to a and gives 2.
        /// </summary>
        private static double DistancePointToSegment2D(XYZ p, XYZ a, XYZ b)
        {
            try
            {
                // Null points give double.MaxValue, which sorts them last.
                if (p == null || a == null || b == null)
                    return double.MaxValue;

                XYZ ab = new XYZ(b.X - a.X, b.Y - a.Y, 0.0);
                // ab2 holds the plan length of ab, not its square, so the projection clamps
                // against that length.
                double ab2 = ab.GetLength();
                if (ab2 < 0.000001)
                    return new XYZ(p.X, p.Y, 0.0).DistanceTo(new XYZ(a.X, a.Y, 0.0));

                XYZ u = ab.Normalize();
                double dot = new XYZ(p.X - a.X, p.Y - a.Y, 0.0).DotProduct(u);
                if (dot < 0.0) dot = 0.0;
                if (dot > ab2) dot = ab2;

                XYZ proj = new XYZ(a.X + u.X * dot, a.Y + u.Y * dot, 0.0);
                return new XYZ(p.X, p.Y, 0.0).DistanceTo(proj);
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Splices replacement in place of route points routeSegmentIndex and routeSegmentIndex +
        /// 1. The replacement lists built above start and end with those two points. For example,
        /// with 5 points and index 1, the result is point 0, the replacement, then points 3 and 4.
        /// </summary>
        private static void AddCompactCandidate(List<List<XYZ>> candidates, List<XYZ> originalRoute, int routeSegmentIndex, List<XYZ> replacement)
        {
            try
            {
                if (candidates == null || originalRoute == null || replacement == null || replacement.Count < 2)
                    return;

                List<XYZ> result = new List<XYZ>();

                for (int i = 0; i < routeSegmentIndex; i++)
                    AddRoutePointIfValid(result, originalRoute[i]);

                foreach (XYZ p in replacement)
                    AddRoutePointIfValid(result, p);

                for (int i = routeSegmentIndex + 2; i < originalRoute.Count; i++)
                    AddRoutePointIfValid(result, originalRoute[i]);

                // Only duplicates are removed here. Collinear points stay, and they count toward
                // the extra-point score penalty.
                candidates.Add(RemoveDuplicateRoutePoints(result));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the earliest route segment that crosses any model conduit in plan, taking existing
        /// conduits in collector order. It fills conflict with both segments and the crossing
        /// point. On false, conflict is null.
        /// </summary>
        private static bool TryFindFirstPlanConflict(Document doc, List<XYZ> route, out RouteConflictInfo conflict)
        {
            conflict = null;

            try
            {
                if (doc == null || route == null || route.Count < 2)
                    return false;

                // Only the straight line between each curve's two end points is tested, so a
                // curved conduit is treated as its chord.
                List<Curve> existingCurves = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Conduit>()
                    .Select(c => c.Location as LocationCurve)
                    .Where(lc => lc != null)
                    .Select(lc => lc.Curve)
                    .Where(c => c != null)
                    .ToList();

                for (int i = 0; i < route.Count - 1; i++)
                {
                    XYZ a1 = route[i];
                    XYZ a2 = route[i + 1];

                    if (a1 == null || a2 == null)
                        continue;
                    // This 20 mm skip measures the full 3D length, so a short vertical riser is
                    // never tested.
                    if (a1.DistanceTo(a2) < MmToFeet(20.0))
                        continue;

                    foreach (Curve existingCurve in existingCurves)
                    {
                        XYZ b1 = existingCurve.GetEndPoint(0);
                        XYZ b2 = existingCurve.GetEndPoint(1);

                        XYZ point;
                        if (!TryGetPlanConflictPointStrict(a1, a2, b1, b2, out point))
                            continue;

                        conflict = new RouteConflictInfo
                        {
                            RouteSegmentIndex = i,
                            RouteA = a1,
                            RouteB = a2,
                            ExistingA = b1,
                            ExistingB = b2,
                            Intersection = point
                        };

                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Discards the conflict details when only a yes/no answer is needed.
        /// </summary>
        private static bool RouteHasPlanConflictWithExistingConduits(Document doc, List<XYZ> route)
        {
            RouteConflictInfo conflict;
            return TryFindFirstPlanConflict(doc, route, out conflict);
        }

        /// <summary>
        /// Tests two segments in plan. t is the fraction along the route segment and u the fraction
        /// along the existing one. A crossing counts unless the heights there differ by at least
        /// the minimum gap, or both segments merely meet end to end.
        /// </summary>
        private static bool TryGetPlanConflictPointStrict(XYZ a1, XYZ a2, XYZ b1, XYZ b2, out XYZ intersection)
        {
            intersection = null;

            try
            {
                XYZ ra = new XYZ(a2.X - a1.X, a2.Y - a1.Y, 0.0);
                XYZ sb = new XYZ(b2.X - b1.X, b2.Y - b1.Y, 0.0);

                // Segmentos menores que 20 mm no plano sao ignorados.
                if (ra.GetLength() < MmToFeet(20.0) || sb.GetLength() < MmToFeet(20.0))
                    return false;

                // A cross product near zero means the segments are parallel in plan, which is
                // handled by the overlap check below.
                double cross = Cross2D(ra, sb);
                // The tolerance lets t or u fall slightly outside 0..1, so touching at an end
                // still counts as a crossing.
                const double ENDPOINT_OVERLAP_TOLERANCE = 0.0001;

                // CRUZAMENTO REAL: inclui tambem tangencia/encosto nas extremidades.
                if (Math.Abs(cross) > 0.0000001)
                {
                    XYZ diff = new XYZ(b1.X - a1.X, b1.Y - a1.Y, 0.0);

                    double t = Cross2D(diff, sb) / cross;
                    double u = Cross2D(diff, ra) / cross;

                    if (t < -ENDPOINT_OVERLAP_TOLERANCE || t > 1.0 + ENDPOINT_OVERLAP_TOLERANCE ||
                        u < -ENDPOINT_OVERLAP_TOLERANCE || u > 1.0 + ENDPOINT_OVERLAP_TOLERANCE)
                        return false;

                    // Heights of each segment at the crossing. For example, a route rising from Z
                    // 2 to Z 4 and crossed at t = 0.5 is at Z 3 there.
                    double z1 = a1.Z + (a2.Z - a1.Z) * t;
                    double z2 = b1.Z + (b2.Z - b1.Z) * u;
                    XYZ candidatePoint = new XYZ(
                        a1.X + ra.X * t,
                        a1.Y + ra.Y * t,
                        z1);

                    // Only the vertical gap at the crossing point matters, not the conduits'
                    // diameters.
                    double dz = Math.Abs(z1 - z2);

                    // Só ignora o cruzamento se os dois conduites estiverem em níveis
                    // verticais separados por pelo menos a folga mínima.
                    if (dz >= MmToFeet(CRUZAMENTO_SALTO_FOLGA_MIN_MM))
                        return false;

                    // Evita contar como cruzamento quando o próprio ponto de cruzamento coincide
                    // com um ponto final dos dois segmentos. Isso é conexão/emenda normal.
                    bool samePointA = IsSamePoint2D(candidatePoint, a1, MmToFeet(5.0))
                        || IsSamePoint2D(candidatePoint, a2, MmToFeet(5.0));
                    bool samePointB = IsSamePoint2D(candidatePoint, b1, MmToFeet(5.0))
                        || IsSamePoint2D(candidatePoint, b2, MmToFeet(5.0));
                    // Both segments must have an end within 5 mm of the crossing for it to be
                    // treated as a joint. A route end touching the middle of a conduit is still a
                    // conflict.
                    if (samePointA && samePointB)
                        return false;

                    intersection = candidatePoint;
                    return true;
                }

                // Caso especial 2D paralelo sobreposto.
                if (IsRouteSegmentOverlappingExistingConduit(a1, a2, b1, b2))
                {
                    // For parallel overlap, the reported crossing is the route segment's midpoint,
                    // including its average height.
                    intersection = new XYZ(
                        (a1.X + a2.X) / 2.0,
                        (a1.Y + a2.Y) / 2.0,
                        (a1.Z + a2.Z) / 2.0);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Plan distance check that includes the tolerance boundary. A null point never matches.
        /// </summary>
        private static bool IsSamePoint2D(XYZ a, XYZ b, double tolerance)
        {
            try
            {
                if (a == null || b == null)
                    return false;

                double dx = a.X - b.X;
                double dy = a.Y - b.Y;
                return Math.Sqrt(dx * dx + dy * dy) <= tolerance;
            }
            catch
            {
                return false;
            }
        }
    }
}
