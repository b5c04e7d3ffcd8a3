/*
 * Builds replacement conduit routes in plan that avoid the conduit curves already in the Revit
 * document, along with helpers that measure and compare routes. A wide search rings the bounding
 * box of the route and every existing conduit with U- and L-shaped paths at several offsets. A
 * local search finds the first crossing and inserts one waypoint beside an end of the crossed
 * conduit, repeating for up to six passes. Both searches drop any candidate that
 * RouteHasRealConflictWithExistingConduits flags and keep the lowest CalculateRouteScore.
 * Conflicts are plan (XY) segment tests against conduits whose mean height is within 1500 mm, and
 * each query collects the conduits from the document again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        /// <summary>
        /// Monta uma rota alternativa larga, contornando por fora a rota original e os eletrodutos existentes.
        ///
        /// O candidato completo sai da área ocupada:
        ///   A navegável/saída -> C externo -> D externo -> B navegável/entrada -> destino/painel.
        /// </summary>
        private static List<XYZ> TryBuildWideConflictFreeRoute(Document doc, List<XYZ> originalRoute)
        {
            // Any exception thrown while building or testing candidates ends here and yields null,
            // the same result as finding no usable candidate.
            try
            {
                // Degenerate input returns the original list rather than null, so the caller gets
                // its own route back; later failures return null instead.
                if (doc == null || originalRoute == null || originalRoute.Count < 2) return originalRoute;

                // The anchors mark the part of the route that gets replaced. Points before
                // startAnchor and after endAnchor are copied unchanged by BuildRouteFromAnchors.
                int startAnchor = 0;
                int endAnchor = originalRoute.Count - 1;
                // A route of at least four points whose first leg is 700 mm or shorter keeps that
                // leg. For example, with five points and a 500 mm first leg, startAnchor becomes 1
                // and point 0 is carried over as is. Routes of two or three points never shift
                // their anchors.
                if (originalRoute.Count >= 4 && originalRoute[0].DistanceTo(originalRoute[1]) <= MmToFeet(700.0))
                    startAnchor = 1;
                if (originalRoute.Count >= 4 && originalRoute[originalRoute.Count - 2].DistanceTo(originalRoute[originalRoute.Count - 1]) <= MmToFeet(700.0))
                    endAnchor = originalRoute.Count - 2;

                XYZ a = originalRoute[startAnchor];
                XYZ b = originalRoute[endAnchor];
                // Anchors closer than 20 mm leave nothing to detour around, so the search stops
                // with null.
                if (a == null || b == null || a.DistanceTo(b) < MmToFeet(20.0)) return null;

                // The box spans the route and the end points of every conduit, in X and Y only, so
                // the outer lines derived from it lie beyond all of them in plan.
                if (!TryGetPlanBoundsForRouteAndExistingConduits(doc, originalRoute, out double minX, out double maxX, out double minY, out double maxY))
                    return null;

                // The first offset is SAIDA_RETA_MM. Each offset adds 12 candidates (four U, four
                // L, four inverted L), giving 60 in total, smallest offset first.
                double[] offsetsMm = { SAIDA_RETA_MM, 600.0, 900.0, 1300.0, 1800.0 };
                var candidates = new List<List<XYZ>>();

                // Each middle runs from a to b. The helper adds the untouched prefix and suffix,
                // and it may add null when BuildRouteFromAnchors fails; the loop at the selection
                // step skips those.
                void AddCandidate(List<XYZ> middle)
                {
                    candidates.Add(BuildRouteFromAnchors(originalRoute, startAnchor, endAnchor, middle));
                }

                foreach (double offsetMm in offsetsMm)
                {
                    // For example, yAbove is maxY plus MmToFeet(offsetMm). Legs along these lines
                    // stay outside the box, but the legs leaving a and entering b still pass
                    // through it, which is why every candidate is tested afterwards.
                    double o = MmToFeet(offsetMm);
                    double yAbove = maxY + o;
                    double yBelow = minY - o;
                    double xRight = maxX + o;
                    double xLeft = minX - o;

                    // U externo superior.
                    AddCandidate(new List<XYZ>
                    {
                        a,
                        new XYZ(a.X, yAbove, a.Z),
                        new XYZ(b.X, yAbove, b.Z),
                        b
                    });

                    // U externo inferior.
                    AddCandidate(new List<XYZ>
                    {
                        a,
                        new XYZ(a.X, yBelow, a.Z),
                        new XYZ(b.X, yBelow, b.Z),
                        b
                    });

                    // U externo direito.
                    AddCandidate(new List<XYZ>
                    {
                        a,
                        new XYZ(xRight, a.Y, a.Z),
                        new XYZ(xRight, b.Y, b.Z),
                        b
                    });

                    // U externo esquerdo.
                    AddCandidate(new List<XYZ>
                    {
                        a,
                        new XYZ(xLeft, a.Y, a.Z),
                        new XYZ(xLeft, b.Y, b.Z),
                        b
                    });

                    // L externo: saída sobe/desce e entra perto do destino.
                    AddCandidate(new List<XYZ>
                    {
                        a,
                        new XYZ(xLeft, a.Y, a.Z),
                        new XYZ(xLeft, yAbove, a.Z),
                        new XYZ(b.X, yAbove, b.Z),
                        b
                    });
                    // Mirrors the previous shape on the right outer line. Corners before the final
                    // leg keep a's height and the last outer corner takes b's, so any height
                    // change between anchors happens along the leg on the outer line.
                    AddCandidate(new List<XYZ>
                    {
                        a,
                        new XYZ(xRight, a.Y, a.Z),
                        new XYZ(xRight, yAbove, a.Z),
                        new XYZ(b.X, yAbove, b.Z),
                        b
                    });
                    // Same pair as above, but passing below the box through yBelow.
                    AddCandidate(new List<XYZ>
                    {
                        a,
                        new XYZ(xLeft, a.Y, a.Z),
                        new XYZ(xLeft, yBelow, a.Z),
                        new XYZ(b.X, yBelow, b.Z),
                        b
                    });
                    // Right outer line, then below the box.
                    AddCandidate(new List<XYZ>
                    {
                        a,
                        new XYZ(xRight, a.Y, a.Z),
                        new XYZ(xRight, yBelow, a.Z),
                        new XYZ(b.X, yBelow, b.Z),
                        b
                    });

                    // L externo invertido: saída primeiro move no eixo Y, desce/sobe no X externo e entra na direção original.
                    AddCandidate(new List<XYZ>
                    {
                        a,
                        new XYZ(a.X, yAbove, a.Z),
                        new XYZ(xLeft, yAbove, a.Z),
                        new XYZ(xLeft, b.Y, b.Z),
                        b
                    });
                    // Inverted L toward the right: the route first moves in Y to above the box,
                    // then crosses to xRight before turning toward b.
                    AddCandidate(new List<XYZ>
                    {
                        a,
                        new XYZ(a.X, yAbove, a.Z),
                        new XYZ(xRight, yAbove, a.Z),
                        new XYZ(xRight, b.Y, b.Z),
                        b
                    });
                    // Inverted L that drops below the box first and closes on the left outer line.
                    AddCandidate(new List<XYZ>
                    {
                        a,
                        new XYZ(a.X, yBelow, a.Z),
                        new XYZ(xLeft, yBelow, a.Z),
                        new XYZ(xLeft, b.Y, b.Z),
                        b
                    });
                    // Inverted L below the box, closing on the right outer line.
                    AddCandidate(new List<XYZ>
                    {
                        a,
                        new XYZ(a.X, yBelow, a.Z),
                        new XYZ(xRight, yBelow, a.Z),
                        new XYZ(xRight, b.Y, b.Z),
                        b
                    });
                }

                // The score comparison is strict, so on a tie the earlier candidate wins, which
                // means the smaller offset and the earlier shape in the order above.
                List<XYZ> best = null;
                double bestScore = double.MaxValue;

                foreach (var candidate in candidates)
                {
                    if (candidate == null || candidate.Count < 2) continue;
                    if (RouteHasRealConflictWithExistingConduits(doc, candidate)) continue;

                    double score = CalculateRouteScore(candidate);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = candidate;
                    }
                }

                // Null here means that every one of the 60 candidates crossed or overlapped an
                // existing conduit.
                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Splices a replacement middle into a route. Points before startIndex come first, then
        /// middle, then points after endIndex. For example, route P0..P4 with start 1, end 3 and
        /// middle [P1,c,d,P3] becomes P0,P1,c,d,P3,P4. Every point goes through
        /// AddRoutePointIfValid, and the result is passed to RemoveDuplicateRoutePoints.
        /// </summary>
        private static List<XYZ> BuildRouteFromAnchors(List<XYZ> originalRoute, int startIndex, int endIndex, List<XYZ> middle)
        {
            var result = new List<XYZ>();
            try
            {
                // A middle of fewer than two points cannot join the anchors, so the splice returns
                // null.
                if (originalRoute == null || middle == null || middle.Count < 2) return null;

                for (int i = 0; i < startIndex; i++) AddRoutePointIfValid(result, originalRoute[i]);
                foreach (var p in middle) AddRoutePointIfValid(result, p);
                for (int i = endIndex + 1; i < originalRoute.Count; i++) AddRoutePointIfValid(result, originalRoute[i]);

                return RemoveDuplicateRoutePoints(result);
            }
            catch
            {
                return null;
            }
        }

        private static void AddRoutePointIfValid(List<XYZ> pts, XYZ p)
        {
            if (pts == null || p == null) return;
            // A point is kept only if it lies at least 20 mm from the last kept point. Earlier
            // points are not compared, so a route that returns to an earlier spot keeps both
            // visits.
            if (pts.Count == 0 || pts.Last().DistanceTo(p) >= MmToFeet(20.0)) pts.Add(p);
        }

        /// <summary>
        /// The extremes start at sentinel values and only tighten as points are seen. Only the end
        /// points of each conduit curve count, not points between them.
        /// </summary>
        private static bool TryGetPlanBoundsForRouteAndExistingConduits(Document doc, List<XYZ> route, out double minX, out double maxX, out double minY, out double maxY)
        {
            minX = double.MaxValue;
            maxX = double.MinValue;
            minY = double.MaxValue;
            maxY = double.MinValue;

            try
            {
                if (route != null)
                {
                    foreach (var p in route)
                    {
                        if (p == null) continue;
                        minX = Math.Min(minX, p.X);
                        maxX = Math.Max(maxX, p.X);
                        minY = Math.Min(minY, p.Y);
                        maxY = Math.Max(maxY, p.Y);
                    }
                }

                if (doc != null)
                {
                    // Collects instance conduits that have a curve location; conduits without a
                    // LocationCurve are left out of the bounds.
                    var curves = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Conduit)
                        .WhereElementIsNotElementType()
                        .OfType<Conduit>()
                        .Select(c => (c.Location as LocationCurve)?.Curve)
                        .Where(c => c != null)
                        .ToList();

                    foreach (var curve in curves)
                    {
                        XYZ p1 = curve.GetEndPoint(0);
                        XYZ p2 = curve.GetEndPoint(1);
                        if (p1 != null)
                        {
                            minX = Math.Min(minX, p1.X);
                            maxX = Math.Max(maxX, p1.X);
                            minY = Math.Min(minY, p1.Y);
                            maxY = Math.Max(maxY, p1.Y);
                        }
                        if (p2 != null)
                        {
                            minX = Math.Min(minX, p2.X);
                            maxX = Math.Max(maxX, p2.X);
                            minY = Math.Min(minY, p2.Y);
                            maxY = Math.Max(maxY, p2.Y);
                        }
                    }
                }

                // If the route has no non-null points and no conduits are found, the sentinels are
                // still in place and the method reports failure.
                return minX < double.MaxValue && maxX > double.MinValue && minY < double.MaxValue && maxY > double.MinValue;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tenta criar uma rota alternativa no mesmo nível/plano contornando eletroduto existente.
        /// Esta versão atua apenas sobre a rota original, preservando o início pelo NavStart e o fim pelo entrySide do quadro.
        /// </summary>
        private static List<XYZ> TryBuildConflictFreeDetourRoute(Document doc, List<XYZ> originalRoute)
        {
            // Works on a copy of the route. Each pass finds the first conflict and replaces the
            // whole route with the best candidate built around it, so at most six waypoints are
            // inserted.
            try
            {
                if (doc == null || originalRoute == null || originalRoute.Count < 2) return originalRoute;

                // Copying the list means the caller's list is never modified, even when the loop
                // returns the route unchanged.
                var route = new List<XYZ>(originalRoute);
                const int maxPasses = 6;

                for (int pass = 0; pass < maxPasses; pass++)
                {
                    // On the first pass a clean result is just a copy of the input. Each kept
                    // candidate has already passed the whole-route check, which covers the
                    // crossing and overlap tests used to find conflicts, so a later pass normally
                    // finds none and returns here.
                    if (!TryFindFirstRouteConflict(doc, route, out var conflict))
                        return route; // rota final limpa

                    // Candidates differ only in the single waypoint inserted after the conflicting
                    // segment's start point.
                    var candidates = BuildLocalDetourCandidates(route, conflict);
                    List<XYZ> best = null;
                    double bestScore = double.MaxValue;

                    foreach (var candidate in candidates)
                    {
                        if (candidate == null || candidate.Count < 2) continue;
                        if (RouteHasRealConflictWithExistingConduits(doc, candidate)) continue;

                        double score = CalculateRouteScore(candidate);
                        if (score < bestScore)
                        {
                            bestScore = score;
                            best = candidate;
                        }
                    }

                    // Returns null instead of the conflicting route when no local candidate clears
                    // every existing conduit.
                    if (best == null)
                        return null; // bloqueia rota ruim, sem passar por cima

                    route = best;
                }

                // Reached only after all six passes replaced the route. The whole-route check
                // decides between the last route and null.
                return RouteHasRealConflictWithExistingConduits(doc, route) ? null : route;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans route segments in order, and conduits in collector order within each segment, then
        /// reports the first crossing or overlap. An exception leaves conflict null and reports no
        /// conflict.
        /// </summary>
        private static bool TryFindFirstRouteConflict(Document doc, List<XYZ> route, out RouteConflictInfo conflict)
        {
            conflict = null;
            try
            {
                if (doc == null || route == null || route.Count < 2) return false;

                var existingCurves = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Conduit>()
                    .Select(c => (c.Location as LocationCurve)?.Curve)
                    .Where(c => c != null)
                    .ToList();

                for (int routeSegIndex = 0; routeSegIndex < route.Count - 1; routeSegIndex++)
                {
                    XYZ routeA = route[routeSegIndex];
                    XYZ routeB = route[routeSegIndex + 1];
                    // Segments shorter than 20 mm, including ones shortened by null points, are
                    // never tested.
                    if (routeA == null || routeB == null || routeA.DistanceTo(routeB) < MmToFeet(20.0)) continue;

                    foreach (var curve in existingCurves)
                    {
                        XYZ a = curve.GetEndPoint(0);
                        XYZ b = curve.GetEndPoint(1);

                        if (TryGetRouteSegmentConflictPoint(routeA, routeB, a, b, out XYZ intersection))
                        {
                            conflict = new RouteConflictInfo
                            {
                                RouteSegmentIndex = routeSegIndex,
                                RouteA = routeA,
                                RouteB = routeB,
                                ExistingA = a,
                                ExistingB = b,
                                Intersection = intersection
                            };
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // nunca falha por causa do validador
            }

            return false;
        }

        /// <summary>
        /// Finds where route segment a1-a2 crosses conduit b1-b2 in plan. With r = a2-a1, s = b2-b1
        /// and qp = b1-a1, t = (qp×s)/(r×s) is the fraction along the route and u = (qp×r)/(r×s)
        /// the fraction along the conduit. For example, with a1 = (0,0), a2 = (10,0), b1 = (5,-5)
        /// and b2 = (5,5), this gives t = u = 0.5 and the point (5,0).
        /// </summary>
        private static bool TryGetRouteSegmentConflictPoint(XYZ a1, XYZ a2, XYZ b1, XYZ b2, out XYZ intersection)
        {
            intersection = null;
            try
            {
                // Heights are compared by segment midpoints, so a sloped or vertical segment is
                // judged by its average Z.
                double zTolFeet = MmToFeet(1500.0);       // mesmo pavimento/nível
                double intersectTolFeet = MmToFeet(40.0); // tolerância geométrica
                double routeZ = (a1.Z + a2.Z) / 2.0;
                double existingZ = (b1.Z + b2.Z) / 2.0;
                if (Math.Abs(routeZ - existingZ) > zTolFeet) return false;

                XYZ r = new XYZ(a2.X - a1.X, a2.Y - a1.Y, 0);
                XYZ s = new XYZ(b2.X - b1.X, b2.Y - b1.Y, 0);
                // A segment shorter than 20 mm in plan, such as a purely vertical riser, is never
                // a conflict.
                if (r.GetLength() < MmToFeet(20.0) || s.GetLength() < MmToFeet(20.0)) return false;

                double cross = Cross2D(r, s);
                // A cross product near zero means the segments are parallel, and the overlap test
                // handles that case below.
                if (Math.Abs(cross) > 1e-7)
                {
                    XYZ qp = new XYZ(b1.X - a1.X, b1.Y - a1.Y, 0);
                    double t = Cross2D(qp, s) / cross;
                    double u = Cross2D(qp, r) / cross;

                    // The open range 0.001 to 0.999 excludes crossings that only touch at either
                    // segment's ends.
                    if (t > 0.001 && t < 0.999 && u > 0.001 && u < 0.999)
                    {
                        var p = new XYZ(a1.X + r.X * t, a1.Y + r.Y * t, (routeZ + existingZ) / 2.0);
                        // Crossings within 40 mm of any of the four end points are not reported.
                        if (p.DistanceTo(a1) <= intersectTolFeet || p.DistanceTo(a2) <= intersectTolFeet ||
                            p.DistanceTo(b1) <= intersectTolFeet || p.DistanceTo(b2) <= intersectTolFeet)
                            return false;

                        intersection = p;
                        return true;
                    }
                    return false;
                }

                // Paralelos colineares também são conflito.
                if (IsRouteSegmentOverlappingExistingConduit(a1, a2, b1, b2))
                {
                    // For a collinear overlap the reported point is the midpoint of the route
                    // segment, not of the shared stretch.
                    intersection = new XYZ((a1.X + a2.X) / 2.0, (a1.Y + a2.Y) / 2.0, (routeZ + existingZ) / 2.0);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Each end of the crossed conduit gives six offsets on two sides, so up to 24 candidate
        /// routes. For example, for a conduit from (0,0) to (10,0), the end at (10,0) with offset d
        /// on side +1 gives the waypoint (10+d, d), diagonally beyond that end.
        /// </summary>
        private static List<List<XYZ>> BuildLocalDetourCandidates(List<XYZ> route, RouteConflictInfo conflict)
        {
            var candidates = new List<List<XYZ>>();
            try
            {
                if (route == null || conflict == null) return candidates;
                // An index outside the route's segments yields no candidates, so the caller
                // returns null.
                if (conflict.RouteSegmentIndex < 0 || conflict.RouteSegmentIndex >= route.Count - 1) return candidates;

                // Direção normal ao eletroduto existente.
                // Desvios maiores para não terminar exatamente em cima de outro eletroduto.
                XYZ existingDir = new XYZ(conflict.ExistingB.X - conflict.ExistingA.X, conflict.ExistingB.Y - conflict.ExistingA.Y, 0);
                // A conduit shorter than 20 mm in plan has no usable direction and produces no
                // candidates.
                if (existingDir.GetLength() < MmToFeet(20.0)) return candidates;
                existingDir = existingDir.Normalize();
                // Rotating the conduit direction 90° counterclockwise in plan gives the lateral
                // direction; side flips it.
                XYZ normal = new XYZ(-existingDir.Y, existingDir.X, 0).Normalize();

                double[] offsetsFeet;
                {
                    double[] mmOffsets = { 250.0, 400.0, 600.0, 900.0, 1200.0, 1600.0 };
                    offsetsFeet = mmOffsets.Select(mm => MmToFeet(mm)).ToArray();
                }

                // Desvia ao redor de ambas as pontas do eletroduto detectado.
                XYZ[] anchors = { conflict.ExistingA, conflict.ExistingB };
                int[] anchorSigns = { -1, 1 };

                for (int ai = 0; ai < anchors.Length; ai++)
                {
                    XYZ anchor = anchors[ai];
                    int anchorSign = anchorSigns[ai];

                    foreach (double off in offsetsFeet)
                    {
                        foreach (int side in new[] { 1, -1 })
                        {
                            // Nova ponta sai do eletroduto existente combinando dois deslocamentos:
                            // 1) afasta lateralmente do existente;
                            // 2) avança na própria direção do existente, além da sua ponta.
                            var midPoint = anchor + normal * (side * off) + existingDir * (anchorSign * off);
                            // The waypoint takes the height of the conflicting segment's start,
                            // which keeps the new legs level with that point.
                            midPoint = new XYZ(midPoint.X, midPoint.Y, conflict.RouteA.Z);

                            var candidate = new List<XYZ>();
                            // Inserting after route[RouteSegmentIndex] turns the conflicting
                            // segment A→B into A→waypoint→B, leaving every other point in place.
                            for (int i = 0; i <= conflict.RouteSegmentIndex; i++) candidate.Add(route[i]);
                            candidate.Add(midPoint);
                            for (int i = conflict.RouteSegmentIndex + 1; i < route.Count; i++) candidate.Add(route[i]);

                            candidates.Add(RemoveDuplicateRoutePoints(candidate));
                        }
                    }
                }
            }
            catch { }
            // If an exception interrupts the loops, the candidates built so far are still
            // returned.
            return candidates;
        }

        /// <summary>
        /// Cria uma rota paralela deslocando apenas os pontos internos da rota ótima.
        /// Mantém a entrada no NavStart e a saída na parede do quadro intactas.
        /// </summary>
        private static List<XYZ> OffsetRouteInternalPoints(List<XYZ> route, double offsetFeet)
        {
            // Shifts the route sideways by offsetFeet along the left perpendicular of its main
            // plan direction. A negative offset shifts it to the right. For example, with main
            // direction (1,0) each shifted point moves offsetFeet in +Y.
            try
            {
                if (route == null || route.Count < 2) return route;

                XYZ mainDir = GetMainPlanDirection(route);
                // A zero-length direction cannot give a perpendicular, so the route is returned
                // unshifted.
                if (mainDir == null || mainDir.GetLength() < 0.0001) return route;

                XYZ lateral = new XYZ(-mainDir.Y, mainDir.X, 0).Normalize() * offsetFeet;
                var newRoute = new List<XYZ>();

                // Rota curta de dois pontos: cria passagem paralela por NavStart -> desvio -> desvio -> entrada.
                if (route.Count == 2)
                {
                    XYZ a = route[0];
                    XYZ b = route[1];
                    newRoute.Add(a);
                    newRoute.Add(new XYZ(a.X + lateral.X, a.Y + lateral.Y, a.Z));
                    newRoute.Add(new XYZ(b.X + lateral.X, b.Y + lateral.Y, b.Z));
                    newRoute.Add(b);
                    return RemoveDuplicateRoutePoints(newRoute);
                }

                for (int i = 0; i < route.Count; i++)
                {
                    XYZ p = route[i];
                    if (p == null) continue;

                    // The first point is fixed, and so is the second when the first segment is a
                    // vertical riser. The end check passes the last two points in reverse order.
                    bool isStartAnchor = i == 0 || (i == 1 && IsVerticalRiserSegment(route[0], route[1]));
                    bool isEndAnchor = i == route.Count - 1 || (i == route.Count - 2 && IsVerticalRiserSegment(route[route.Count - 1], route[route.Count - 2]));

                    // Anchor points are copied unchanged and every other point is shifted in X and
                    // Y only. Null points are dropped.
                    if (isStartAnchor || isEndAnchor)
                        newRoute.Add(p);
                    else
                        newRoute.Add(new XYZ(p.X + lateral.X, p.Y + lateral.Y, p.Z));
                }

                return RemoveDuplicateRoutePoints(newRoute);
            }
            catch
            {
                // On an exception the input route is returned unshifted.
                return route;
            }
        }

        /// <summary>
        /// Returns the plan direction from the first to the last non-null point when they are more
        /// than 50 mm apart. Otherwise it returns the direction of the longest plan segment, so a
        /// route that ends where it began still gets a direction.
        /// </summary>
        private static XYZ GetMainPlanDirection(List<XYZ> route)
        {
            try
            {
                if (route == null || route.Count < 2) return XYZ.BasisX;

                var start = route.FirstOrDefault(p => p != null);
                var end = route.LastOrDefault(p => p != null);
                if (start != null && end != null)
                {
                    var d = new XYZ(end.X - start.X, end.Y - start.Y, 0);
                    if (d.GetLength() > MmToFeet(50.0)) return d.Normalize();
                }

                double maxDist = 0.0;
                XYZ best = XYZ.BasisX;
                for (int i = 0; i < route.Count - 1; i++)
                {
                    var a = route[i];
                    var b = route[i + 1];
                    if (a == null || b == null) continue;
                    var d = new XYZ(b.X - a.X, b.Y - a.Y, 0);
                    double len = d.GetLength();
                    if (len > maxDist)
                    {
                        maxDist = len;
                        best = d.Normalize();
                    }
                }
                // If no segment has any plan length, BasisX is returned.
                return best;
            }
            catch
            {
                return XYZ.BasisX;
            }
        }

        /// <summary>
        /// Returns true at the first route segment that overlaps or crosses any conduit. The
        /// conduits are collected again on every call, so the wide search collects them up to 60
        /// times.
        /// </summary>
        private static bool RouteHasRealConflictWithExistingConduits(Document doc, List<XYZ> route)
        {
            try
            {
                if (doc == null || route == null || route.Count < 2) return false;

                var existingCurves = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Conduit>()
                    .Select(c => (c.Location as LocationCurve)?.Curve)
                    .Where(c => c != null)
                    .ToList();

                // With no conduits in the document, nothing can conflict.
                if (existingCurves.Count == 0) return false;

                for (int i = 0; i < route.Count - 1; i++)
                {
                    var a1 = route[i];
                    var a2 = route[i + 1];
                    // Short or null segments are skipped, matching the conflict finder.
                    if (a1 == null || a2 == null || a1.DistanceTo(a2) < MmToFeet(20.0)) continue;

                    foreach (var curve in existingCurves)
                    {
                        XYZ b1 = curve.GetEndPoint(0);
                        XYZ b2 = curve.GetEndPoint(1);

                        if (IsRouteSegmentOverlappingExistingConduit(a1, a2, b1, b2))
                            return true;

                        if (IsRouteSegmentCrossingExistingConduit2D(a1, a2, b1, b2))
                            return true;
                    }
                }
            }
            catch
            {
                // Em caso de falha, não bloqueia aqui; o validador final ainda protege o comando.
            }

            return false;
        }

        /// <summary>
        /// Uses the same parametric test as TryGetRouteSegmentConflictPoint, but returns false for
        /// parallel segments because the caller runs the overlap test separately.
        /// </summary>
        private static bool IsRouteSegmentCrossingExistingConduit2D(XYZ a1, XYZ a2, XYZ b1, XYZ b2)
        {
            try
            {
                double zTolFeet = MmToFeet(1500.0);
                double intersectTolFeet = MmToFeet(40.0);
                double routeZ = (a1.Z + a2.Z) / 2.0;
                double existingZ = (b1.Z + b2.Z) / 2.0;

                if (Math.Abs(routeZ - existingZ) > zTolFeet)
                    return false;

                XYZ r = new XYZ(a2.X - a1.X, a2.Y - a1.Y, 0);
                XYZ s = new XYZ(b2.X - b1.X, b2.Y - b1.Y, 0);
                if (r.GetLength() < MmToFeet(20.0) || s.GetLength() < MmToFeet(20.0)) return false;

                double cross = Cross2D(r, s);
                // Near-parallel pairs return false here; collinear overlap is caught by
                // IsRouteSegmentOverlappingExistingConduit in the caller.
                if (Math.Abs(cross) < 1e-7) return false;

                XYZ qp = new XYZ(b1.X - a1.X, b1.Y - a1.Y, 0);
                double t = Cross2D(qp, s) / cross;
                double u = Cross2D(qp, r) / cross;

                if (t <= 0.001 || t >= 0.999 || u <= 0.001 || u >= 0.999)
                    return false;

                var intersectionPoint = new XYZ(a1.X + r.X * t, a1.Y + r.Y * t, (routeZ + existingZ) / 2.0);
                if (intersectionPoint.DistanceTo(a1) <= intersectTolFeet ||
                    intersectionPoint.DistanceTo(a2) <= intersectTolFeet ||
                    intersectionPoint.DistanceTo(b1) <= intersectTolFeet ||
                    intersectionPoint.DistanceTo(b2) <= intersectTolFeet)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static double Cross2D(XYZ a, XYZ b)
        {
            // This is the Z component of the 3D cross product of two plan vectors. It is positive
            // when b turns counterclockwise from a and zero when they are parallel.
            return (a.X * b.Y) - (a.Y * b.X);
        }

        private static int CountAutoSelectedConnectors(ConnectionCandidate sourceCandidate, ConnectionCandidate destCandidate)
        {
            // The result is 0, 1 or 2, counting each candidate that has a non-null Connector.
            int count = 0;
            try
            {
                if (sourceCandidate != null && sourceCandidate.Connector != null) count++;
                if (destCandidate != null && destCandidate.Connector != null) count++;
            }
            catch { }
            return count;
        }

        /// <summary>
        /// Sums 3D segment lengths, so vertical legs count too. A pair with a null point adds
        /// nothing, and a route with fewer than two points measures 0.
        /// </summary>
        private static double CalculateRouteLengthOnly(List<XYZ> route)
        {
            try
            {
                if (route == null || route.Count < 2) return 0;
                double length = 0;
                for (int i = 0; i < route.Count - 1; i++)
                {
                    if (route[i] != null && route[i + 1] != null)
                        length += route[i].DistanceTo(route[i + 1]);
                }
                return length;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Adds MmToFeet(2500) for each route end whose direction differs from the base route, so
        /// the result is zero, one or two times that amount. The absolute dot product below 0.985
        /// means an angle above about 9.9°, and a reversed direction counts as unchanged.
        /// </summary>
        private static double GetEndpointDirectionChangePenalty(List<XYZ> baseRoute, List<XYZ> candidate)
        {
            try
            {
                if (baseRoute == null || candidate == null || baseRoute.Count < 2 || candidate.Count < 2) return 0;
                double penalty = 0;

                // The boolean picks which end of the route GetFirstSignificantDirection reads:
                // true for the start and false for the end.
                XYZ baseStartDir = GetFirstSignificantDirection(baseRoute, true);
                XYZ candStartDir = GetFirstSignificantDirection(candidate, true);
                XYZ baseEndDir = GetFirstSignificantDirection(baseRoute, false);
                XYZ candEndDir = GetFirstSignificantDirection(candidate, false);

                // A null direction at either end skips that end's penalty.
                if (baseStartDir != null && candStartDir != null && Math.Abs(baseStartDir.DotProduct(candStartDir)) < 0.985)
                    penalty += MmToFeet(2500.0);
                if (baseEndDir != null && candEndDir != null && Math.Abs(baseEndDir.DotProduct(candEndDir)) < 0.985)
                    penalty += MmToFeet(2500.0);

                return penalty;
            }
            catch { return 0; }
        }
    }
}
