/*
 * Picks a conduit route the command can actually build between the ends of a base polyline.
 * FindBuildableRouteByTemporaryCreation first tries the cleaned base route, then a vertical-jump
 * variant, and then a pool of alternatives from BuildCandidateRoutesForRealValidation. It ranks
 * that pool with ScoreRouteForPriority and tests the best 60 by creating conduits inside a
 * SubTransaction that is always rolled back, checking them against conduits that already existed.
 * Every candidate passes through AddRouteCandidate, which restores the reference end risers and
 * short stubs, makes X-first and Y-first orthogonal variants, and drops duplicates by RouteKey.
 * Most helpers catch exceptions and return null, zero, false or their input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Attributes;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        /// <summary>
        /// Returns the cleaned base route, a jump route, or the lowest-scoring candidate that
        /// survived the real creation test. If no candidate survived that test, it returns the
        /// lowest-scoring one that passed only the plan checks. Returns null on bad input, when no
        /// candidate passes, or on any exception.
        /// </summary>
        private static List<XYZ> FindBuildableRouteByTemporaryCreation(
            Document doc,
            ElementId conduitTypeId,
            ElementId levelId,
            List<XYZ> baseRoute,
            double diameterMm,
            bool permitirSaltoAutomatico)
        {
            try
            {
                if (doc == null || baseRoute == null || baseRoute.Count < 2)
                    return null;

                List<XYZ> route = RemoveDuplicateRoutePoints(baseRoute);
                // A route that deduplication collapses below two points counts as a conflict, and
                // the short-circuit keeps the conflict check from running on it.
                bool planConflict = route == null || route.Count < 2 || RouteHasPlanConflictWithExistingConduits(doc, route);
                // The straight-length rule for rigid bends applies only when automatic jumps are
                // off. When jumps are on, bends are not held to it.
                bool exigirEspacoParaCurvasRigidas = !permitirSaltoAutomatico;

                // The real creation test comes last, so conduits are created and the document
                // regenerated only when both cheaper checks already pass.
                if (!planConflict
                    && (!exigirEspacoParaCurvasRigidas || !RouteHasInsufficientStraightForRigidBends(route, diameterMm))
                    && CanCreateRouteTemporarilyWithoutRealIntersection(
                        doc,
                        conduitTypeId,
                        levelId,
                        route,
                        diameterMm))
                {
                    return route;
                }

                if (planConflict && permitirSaltoAutomatico)
                {
                    // If deduplication returned null, the jumps are built from the original base
                    // route.
                    List<XYZ> conflictJumpRoute = TryBuildVerticalJumpsAroundAllConflicts(doc, route ?? baseRoute);
                    conflictJumpRoute = RemoveDuplicateRoutePoints(conflictJumpRoute);
                    // The bend-length check is absent here because this branch runs only with
                    // jumps allowed, and then exigirEspacoParaCurvasRigidas is false.
                    if (conflictJumpRoute != null
                        && conflictJumpRoute.Count >= 2
                        && !RouteHasPlanConflictWithExistingConduits(doc, conflictJumpRoute)
                        && CanCreateRouteTemporarilyWithoutRealIntersection(doc, conduitTypeId, levelId, conflictJumpRoute, diameterMm))
                    {
                        return conflictJumpRoute;
                    }
                }

                // The candidates are built from the raw baseRoute, not the deduplicated one. The
                // base route is the first entry, so it gets another try under the full scoring.
                List<List<XYZ>> candidates = BuildCandidateRoutesForRealValidation(doc, baseRoute, permitirSaltoAutomatico);
                if (candidates == null || candidates.Count == 0)
                    return null;

                // Two winners are tracked: one that passed the real creation test, and a fallback
                // that passed only the plan conflict and bend checks.
                List<XYZ> bestBuildableRoute = null;
                double bestBuildableScore = double.MaxValue;
                List<XYZ> bestFallbackRoute = null;
                double bestFallbackScore = double.MaxValue;

                // O candidato vencedor precisa ser o mais próximo possível da rota base.
                List<List<XYZ>> scoredCandidates = candidates
                    .Where(c => c != null && c.Count >= 2)
                    .Select(c => RemoveDuplicateRoutePoints(c))
                    .Where(c => c != null && c.Count >= 2)
                    .OrderBy(c => ScoreRouteForPriority(baseRoute, c, true))
                    .Take(60)
                    .ToList();

                // The pre-ranking uses hasPlanConflict=true, which adds the same penalty to every
                // valid score and so keeps their relative order. Take(60) caps how many candidates
                // reach the costly creation test.
                foreach (List<XYZ> candidate in scoredCandidates)
                {
                    if (RouteHasPlanConflictWithExistingConduits(doc, candidate))
                        continue;

                    if (exigirEspacoParaCurvasRigidas && RouteHasInsufficientStraightForRigidBends(candidate, diameterMm))
                        continue;

                    // The score is computed again without the conflict penalty, so these values
                    // are comparable with each other.
                    double candidateScore = ScoreRouteForPriority(baseRoute, candidate, false);

                    // The fallback is updated before the creation test, so a route that fails that
                    // test can still be returned when nothing buildable is found.
                    if (candidateScore < bestFallbackScore)
                    {
                        bestFallbackScore = candidateScore;
                        bestFallbackRoute = candidate;
                    }

                    if (!CanCreateRouteTemporarilyWithoutRealIntersection(
                        doc,
                        conduitTypeId,
                        levelId,
                        candidate,
                        diameterMm))
                    {
                        continue;
                    }

                    // Strict less-than means a tie keeps the candidate that came earlier in the
                    // pre-ranked order.
                    if (candidateScore < bestBuildableScore)
                    {
                        bestBuildableScore = candidateScore;
                        bestBuildableRoute = candidate;
                    }
                }

                // A buildable route always wins over the fallback; both are null when every
                // candidate hit a conflict or a short bend.
                return bestBuildableRoute ?? bestFallbackRoute;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true when some direction change has a neighbouring leg shorter than max(250 mm,
        /// 5 × diameter). For example, a 32 mm diameter gives max(250, 160) = 250 mm, and a 75 mm
        /// diameter gives 375 mm. A negative diameter is clamped to 0. Vectors are 3D, so a change
        /// between horizontal and vertical also counts as a bend.
        /// </summary>
        private static bool RouteHasInsufficientStraightForRigidBends(List<XYZ> route, double diameterMm)
        {
            try
            {
                if (route == null || route.Count < 3)
                    return false;

                double minimoRetoMm = Math.Max(250.0, Math.Max(0, diameterMm) * 5.0);
                double minimoReto = MmToFeet(minimoRetoMm);

                for (int i = 1; i < route.Count - 1; i++)
                {
                    XYZ previous = route[i - 1];
                    XYZ current = route[i];
                    XYZ next = route[i + 1];

                    if (previous == null || current == null || next == null)
                        continue;

                    XYZ inVector = current - previous;
                    XYZ outVector = next - current;

                    double inLength = inVector.GetLength();
                    double outLength = outVector.GetLength();

                    // A leg under 20 mm is too short to judge, so its vertex is skipped instead of
                    // failing the route.
                    if (inLength < MmToFeet(20) || outLength < MmToFeet(20))
                        continue;

                    XYZ inDir = inVector.Normalize();
                    XYZ outDir = outVector.Normalize();
                    // The absolute value makes a reversal (dot = -1) count as straight as well. A
                    // threshold of 0.995 treats turns under about 5.7° as straight.
                    double dot = Math.Abs(inDir.DotProduct(outDir));

                    // Curva ortogonal redonda em planta. Se já estiver reta, não exigimos
                    // o bend de segurança.
                    if (dot >= 0.995)
                        continue;

                    // A single short leg at any bend rejects the whole route.
                    if (inLength < minimoReto || outLength < minimoReto)
                        return true;
                }
            }
            catch
            {
                // An exception is treated as a failure, so the route is rejected rather than
                // accepted.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Flags a candidate only when it is both more than 1800 mm longer than the base and more
        /// than 2.2 times its length. For a 1000 mm base the limit is max(2800, 2200) = 2800 mm;
        /// for a 3000 mm base it is max(4800, 6600) = 6600 mm.
        /// </summary>
        private static bool IsRouteExcessivelyLongComparedToBase(List<XYZ> baseRoute, List<XYZ> candidate)
        {
            try
            {
                double baseLen = CalculateRouteLengthOnly(baseRoute);
                double candidateLen = CalculateRouteLengthOnly(candidate);

                // Zero-length routes are never flagged.
                if (baseLen <= 0.0001 || candidateLen <= 0.0001)
                    return false;

                double excessoBaseFt = MmToFeet(1800.0);
                double multiplicador = 2.2;

                return candidateLen > (baseLen + excessoBaseFt) && candidateLen > (baseLen * multiplicador);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lower is better. It starts from CalculateRouteScore and adds penalties in the same
        /// length units. For example, an L route with four points, one plan bend and no diagonals
        /// gets 2500 mm plus 2 × 900 mm, which is 4300 mm extra. Invalid routes get MaxValue/4, so
        /// they sort after real scores.
        /// </summary>
        private static double ScoreRouteForPriority(List<XYZ> baseRoute, List<XYZ> candidate, bool hasPlanConflict)
        {
            try
            {
                if (candidate == null || candidate.Count < 2)
                    return double.MaxValue / 4.0;

                double score = CalculateRouteScore(candidate);

                // This is a flat 1,000,000 mm penalty. It pushes any conflicting route behind
                // every route without a conflict.
                if (hasPlanConflict)
                    score += MmToFeet(1_000_000.0);

                int bends = CountPlanBends(candidate);
                int diagonaisMeio = CountMiddleDiagonalSegments(candidate);

                // Rota ideal: o mínimo de curvas possível. Um S/L (1 curva) é melhor
                // que um U (2 curvas) se for possível respeitar clash.
                score += bends * MmToFeet(2500.0);
                // A diagonal middle segment costs 6000 mm, more than twice the 2500 mm of a bend.
                // Orthogonal layouts therefore beat diagonals even when they need extra bends.
                score += diagonaisMeio * MmToFeet(6000.0);
                // Every point beyond the two ends adds 900 mm, which also penalizes vertical
                // risers that add no plan bend.
                score += Math.Max(0, candidate.Count - 2) * MmToFeet(900.0);
                // The box penalty is already scaled by 1.5, so each foot of extra width or height
                // costs 6 feet in total.
                score += GetRouteBoundingBoxPenalty(baseRoute, candidate) * 4.0;
                score += GetShortEndpointSegmentPenalty(candidate);

                double baseLen = CalculateRouteLengthOnly(baseRoute);
                double candidateLen = CalculateRouteLengthOnly(candidate);

                // Only length beyond the base is penalized, at 12 times per foot. A shorter
                // candidate gets no bonus.
                if (baseLen > 0.0001 && candidateLen > baseLen)
                    score += (candidateLen - baseLen) * 12.0;

                // Última trava de segurança: se a base foi escolhida perto da origem
                // ou destino, a alternativa precisa conservar essa direção próxima.
                score += GetEndpointDirectionChangePenalty(baseRoute, candidate);

                return score;
            }
            catch
            {
                return double.MaxValue / 4.0;
            }
        }

        /// <summary>
        /// Projects each segment onto XY and skips those of 5 mm or less in plan, such as vertical
        /// risers. It then counts direction changes between consecutive remaining segments. An L
        /// route gives 1 and a U route gives 2. A riser between two collinear runs gives 0, and so
        /// does a reversal, because the absolute dot product is used.
        /// </summary>
        private static int CountPlanBends(List<XYZ> route)
        {
            int count = 0;
            try
            {
                if (route == null || route.Count < 3)
                    return 0;

                XYZ previousDir = null;
                double minPlanLength = MmToFeet(5.0);

                for (int i = 0; i < route.Count - 1; i++)
                {
                    XYZ p0 = route[i];
                    XYZ p1 = route[i + 1];

                    if (p0 == null || p1 == null)
                        continue;

                    XYZ v = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0);
                    if (v.GetLength() <= minPlanLength)
                        continue;

                    v = v.Normalize();
                    if (previousDir != null && Math.Abs(previousDir.DotProduct(v)) < 0.995)
                        count++;

                    previousDir = v;
                }
            }
            catch
            {
            }

            // After an exception, the count reached so far is returned.
            return count;
        }

        /// <summary>
        /// Counts segments that move more than 5 mm in both X and Y. First and last segments no
        /// longer than SAIDA_RETA_GUIA_RIGIDO_MM are exempt, the same rule used by
        /// OrthogonalizeRouteInPlan and IsRouteOrthogonalInPlan.
        /// </summary>
        private static int CountMiddleDiagonalSegments(List<XYZ> route)
        {
            int count = 0;
            try
            {
                if (route == null || route.Count < 2)
                    return 0;

                double minDelta = MmToFeet(5.0);
                double saidaReta = MmToFeet(SAIDA_RETA_GUIA_RIGIDO_MM);

                for (int i = 0; i < route.Count - 1; i++)
                {
                    XYZ p0 = route[i];
                    XYZ p1 = route[i + 1];

                    if (p0 == null || p1 == null)
                        continue;

                    double dx = Math.Abs(p1.X - p0.X);
                    double dy = Math.Abs(p1.Y - p0.Y);

                    if (dx <= minDelta || dy <= minDelta)
                        continue;

                    bool isEndpointSegment = i == 0 || i == (route.Count - 2);
                    if (isEndpointSegment && p0.DistanceTo(p1) <= saidaReta)
                        continue;

                    count++;
                }
            }
            catch
            {
            }

            return count;
        }

        /// <summary>
        /// Penalizes a first or last segment shorter than 120 mm, measured in 3D, at 12 times the
        /// shortfall. For example, a 70 mm first segment adds (120 − 70) mm, converted with
        /// MmToFeet, times 12. Routes with fewer than three points get no penalty, and an exception
        /// gives 0.
        /// </summary>
        private static double GetShortEndpointSegmentPenalty(List<XYZ> route)
        {
            try
            {
                if (route == null || route.Count < 3)
                    return 0.0;

                double minMm = 120.0;
                double minFeet = MmToFeet(minMm);
                double penalty = 0.0;
                double first = route[0].DistanceTo(route[1]);
                double last = route[route.Count - 2].DistanceTo(route[route.Count - 1]);

                if (first < minFeet)
                    penalty += (minFeet - first) * 12.0;

                if (last < minFeet)
                    penalty += (minFeet - last) * 12.0;

                return penalty;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Adds a straight route, an X-first L route and a Y-first L route between two anchors.
        /// With at least four base points, a first or last segment of 700 mm or less is kept by
        /// moving that anchor inward one point. For example, a five-point base with a 400 mm first
        /// segment gets startAnchor = 1.
        /// </summary>
        private static void AddPrioritySimpleRoutes(List<List<XYZ>> candidates, List<XYZ> baseRoute)
        {
            try
            {
                if (candidates == null || baseRoute == null || baseRoute.Count < 2)
                    return;

                int startAnchor = 0;
                int endAnchor = baseRoute.Count - 1;

                if (baseRoute.Count >= 4 && baseRoute[0].DistanceTo(baseRoute[1]) <= MmToFeet(700.0))
                    startAnchor = 1;

                if (baseRoute.Count >= 4 && baseRoute[baseRoute.Count - 2].DistanceTo(baseRoute[baseRoute.Count - 1]) <= MmToFeet(700.0))
                    endAnchor = baseRoute.Count - 2;

                // The anchors can only meet when the base has fewer than four points, so this is
                // reached only for a two-point base, where both anchors are 0 and 1 and never
                // meet.
                if (startAnchor >= endAnchor)
                    return;

                XYZ start = baseRoute[startAnchor];
                XYZ end = baseRoute[endAnchor];
                if (start == null || end == null)
                    return;

                AddRouteCandidate(candidates, BuildRouteFromAnchors(baseRoute, startAnchor, endAnchor, new List<XYZ> { start, end }), baseRoute);
                // The corners take start.Z, so the whole horizontal run stays at the start height.
                // Any change in height falls on the last leg into end.
                AddRouteCandidate(candidates, BuildRouteFromAnchors(baseRoute, startAnchor, endAnchor, new List<XYZ> { start, new XYZ(end.X, start.Y, start.Z), new XYZ(end.X, end.Y, start.Z), end }), baseRoute);
                AddRouteCandidate(candidates, BuildRouteFromAnchors(baseRoute, startAnchor, endAnchor, new List<XYZ> { start, new XYZ(start.X, end.Y, start.Z), new XYZ(end.X, end.Y, start.Z), end }), baseRoute);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns 1.5 times the extra plan width plus the extra plan height of the candidate over
        /// the base. A candidate that is 2.8 m wide over a 2 m base adds 0.8 m, in feet, times 1.5.
        /// A smaller box is not rewarded.
        /// </summary>
        private static double GetRouteBoundingBoxPenalty(List<XYZ> baseRoute, List<XYZ> candidate)
        {
            try
            {
                if (baseRoute == null || candidate == null || baseRoute.Count < 2 || candidate.Count < 2)
                    return 0.0;

                double baseMinX, baseMaxX, baseMinY, baseMaxY;
                double candidateMinX, candidateMaxX, candidateMinY, candidateMaxY;

                GetRouteBounds2D(baseRoute, out baseMinX, out baseMaxX, out baseMinY, out baseMaxY);
                GetRouteBounds2D(candidate, out candidateMinX, out candidateMaxX, out candidateMinY, out candidateMaxY);

                double extraWidth = Math.Max(0.0, (candidateMaxX - candidateMinX) - (baseMaxX - baseMinX));
                double extraHeight = Math.Max(0.0, (candidateMaxY - candidateMinY) - (baseMaxY - baseMinY));

                return (extraWidth + extraHeight) * 1.5;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Computes XY bounds, skipping null points. If there are no usable points, including a
        /// null route whose loop throws, all four bounds become 0.
        /// </summary>
        private static void GetRouteBounds2D(
            List<XYZ> route,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY)
        {
            minX = double.MaxValue;
            maxX = double.MinValue;
            minY = double.MaxValue;
            maxY = double.MinValue;

            try
            {
                foreach (XYZ p in route)
                {
                    if (p == null)
                        continue;

                    minX = Math.Min(minX, p.X);
                    maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxY = Math.Max(maxY, p.Y);
                }
            }
            catch
            {
            }

            if (minX == double.MaxValue)
            {
                minX = 0;
                maxX = 0;
                minY = 0;
                maxY = 0;
            }
        }

        /// <summary>
        /// Builds the candidate pool. The order of addition only matters for duplicates and for
        /// score ties, because the caller sorts by score with a stable OrderBy. Each generator's
        /// result goes through AddRouteCandidate, which ignores null results. If an exception
        /// occurs, the candidates gathered so far are still returned.
        /// </summary>
        private static List<List<XYZ>> BuildCandidateRoutesForRealValidation(
            Document doc,
            List<XYZ> baseRoute,
            bool permitirSaltoAutomatico)
        {
            List<List<XYZ>> candidates = new List<List<XYZ>>();

            try
            {
                if (baseRoute == null || baseRoute.Count < 2)
                    return candidates;

                AddRouteCandidate(candidates, baseRoute, baseRoute);

                if (permitirSaltoAutomatico)
                    AddRouteCandidate(candidates, TryBuildVerticalJumpAroundFirstConflict(doc, baseRoute), baseRoute);

                // Prioridade máxima para rotas simples/retilíneas antes de gerar variações
                // verticais, offsets e cruzamentos compactos. Isso permite, por exemplo,
                // usar o corredor de baixo em L, quando o caminho de cima do DET1 está
                // bloqueado. Essas rotas passam pelo mesmo teste real: criar, regenerar e
                // verificar intersecção antes de aceitar.
                AddPrioritySimpleRoutes(candidates, baseRoute);

                // Tenta primeiro a solução que resolve todos os conflitos de planta da rota,
                // respeitando ortogonalidade e o mínimo para as curvas rígidas.
                List<XYZ> conflictFreeRoute = ResolveRouteConflictsBeforeCreate(doc, baseRoute, permitirSaltoAutomatico);

                // Se a rota inteira não conseguir passar de uma vez, monta candidatos pelos
                // retângulos/colisões reais, em vez de aceitar a primeira rota quebrada.
                AddRouteCandidate(candidates, conflictFreeRoute, baseRoute);
                // These two use the first conflict and a wider detour. They complement the
                // all-conflicts resolver above.
                AddRouteCandidate(candidates, TryBuildCompactRouteAroundFirstConflict(doc, baseRoute), baseRoute);
                AddRouteCandidate(candidates, TryBuildWideConflictFreeRoute(doc, baseRoute), baseRoute);

                // Each distance is tried on both sides of the route, so this list yields up to 14
                // offset variants.
                double[] distancesMm = new[]
                {
                    CRUZAMENTO_SALTO_ALTURA_MM,
                    SAIDA_RETA_MM,
                    450.0,
                    600.0,
                    900.0,
                    1200.0,
                    1600.0
                };

                foreach (double distanceMm in distancesMm)
                {
                    double distance = MmToFeet(distanceMm);
                    AddRouteCandidate(candidates, OffsetRouteInternalPoints(baseRoute, distance), baseRoute);
                    AddRouteCandidate(candidates, OffsetRouteInternalPoints(baseRoute, -distance), baseRoute);
                }

                // Box routes run 800 mm outside the combined bounds, above and below in Y and to
                // the right and left in X.
                AddRouteCandidate(candidates, BuildSimpleBoxRouteAroundBounds(doc, baseRoute, true), baseRoute);
                AddRouteCandidate(candidates, BuildSimpleBoxRouteAroundBounds(doc, baseRoute, false), baseRoute);
                AddRouteCandidate(candidates, BuildSimpleBoxRouteAroundBoundsX(doc, baseRoute, true), baseRoute);
                AddRouteCandidate(candidates, BuildSimpleBoxRouteAroundBoundsX(doc, baseRoute, false), baseRoute);
            }
            catch
            {
            }

            return candidates;
        }

        /// <summary>
        /// Cleans a route and adds up to two orthogonal versions of it, skipping any whose RouteKey
        /// matches an existing entry. The reference route supplies the end risers and stubs to
        /// keep. Stub restoration runs after riser restoration, so where both apply at an end, the
        /// stub points are the ones kept. Exceptions are swallowed, which leaves the list unchanged
        /// from that point.
        /// </summary>
        private static void AddRouteCandidate(List<List<XYZ>> candidates, List<XYZ> route, List<XYZ> referenceRoute)
        {
            try
            {
                if (candidates == null || route == null || route.Count < 2)
                    return;

                List<XYZ> cleanRoute = RemoveDuplicateRoutePoints(route);
                if (cleanRoute == null || cleanRoute.Count < 2)
                    return;

                cleanRoute = RestoreEndpointVerticalRisersFromReference(cleanRoute, referenceRoute);
                cleanRoute = RestoreEndpointConnectorStubsFromReference(cleanRoute, referenceRoute);

                // Se a rota original enviada pela API já veio orientada, não a estraga.
                // Gera variações ortogonais para permitir caminho em "L" e em "U".
                List<List<XYZ>> orientedRoutes = new List<List<XYZ>>();
                // When the route is already orthogonal, both variants come out the same, and the
                // duplicate check keeps only one.
                orientedRoutes.Add(OrthogonalizeRouteInPlan(cleanRoute, true));
                orientedRoutes.Add(OrthogonalizeRouteInPlan(cleanRoute, false));

                foreach (List<XYZ> orientedRoute in orientedRoutes)
                {
                    List<XYZ> clean = RemoveDuplicateRoutePoints(orientedRoute);
                    if (clean == null || clean.Count < 2)
                        continue;

                    // This drops any variant that is still diagonal, for example when the
                    // orthogonalizer fell back to its input after an exception.
                    if (!IsRouteOrthogonalInPlan(clean))
                        continue;

                    // Duplicate detection compares whole-route strings, so routes count as equal
                    // only when every PointKey matches in order.
                    string key = RouteKey(clean);
                    bool exists = false;
                    foreach (var existing in candidates)
                    {
                        if (RouteKey(existing) == key)
                        {
                            exists = true;
                            break;
                        }
                    }

                    if (!exists)
                        candidates.Add(clean);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// If the reference starts with a vertical riser (5 mm or less in plan, at least 20 mm in
        /// height), the candidate's first two points are replaced by the riser's two points. The
        /// same is done at the end. This keeps the risers at the fixture ends whatever shape the
        /// candidate takes in between. The result is deduplicated, and the input is returned
        /// unchanged on an exception.
        /// </summary>
        private static List<XYZ> RestoreEndpointVerticalRisersFromReference(List<XYZ> candidate, List<XYZ> referenceRoute)
        {
            try
            {
                if (candidate == null || candidate.Count < 2 || referenceRoute == null || referenceRoute.Count < 2)
                    return candidate;

                List<XYZ> restored = new List<XYZ>(candidate);

                if (IsVerticalRiserSegment(referenceRoute[0], referenceRoute[1]))
                {
                    XYZ inicio = referenceRoute[0];
                    XYZ inicioDestino = referenceRoute[1];
                    restored[0] = inicio;
                    if (restored.Count == 1)
                        restored.Add(inicioDestino);
                    else
                        restored[1] = inicioDestino;
                }

                int lastRef = referenceRoute.Count - 1;
                // The arguments are in reverse order, but IsVerticalRiserSegment is symmetric, so
                // this makes no difference.
                if (IsVerticalRiserSegment(referenceRoute[lastRef], referenceRoute[lastRef - 1]))
                {
                    XYZ fim = referenceRoute[lastRef];
                    XYZ fimOrigem = referenceRoute[lastRef - 1];
                    int lastNew = restored.Count - 1;
                    restored[lastNew] = fim;
                    if (restored.Count == 1)
                        restored.Insert(0, fimOrigem);
                    else
                        restored[lastNew - 1] = fimOrigem;
                }

                return RemoveDuplicateRoutePoints(restored);
            }
            catch
            {
                return candidate;
            }
        }

        /// <summary>
        /// Copies the reference's first and last segments into the candidate's first and last two
        /// points when they are between 20 mm and 550 mm long. For example, a 300 mm starting stub
        /// is copied, while an 800 mm segment is left to the candidate.
        /// </summary>
        private static List<XYZ> RestoreEndpointConnectorStubsFromReference(List<XYZ> candidate, List<XYZ> referenceRoute)
        {
            try
            {
                if (candidate == null || candidate.Count < 2 || referenceRoute == null || referenceRoute.Count < 2)
                    return candidate;

                List<XYZ> restored = new List<XYZ>(candidate);

                // Mantém o cálice/stub curto dos eletrodutos de enfiação no início.
                // Isso impede a rota de sair direto do ponto do barramento e atravessar
                // a caixa do PT atrás do conectável.
                double maxStubFt = MmToFeet(550.0);
                double minStubFt = MmToFeet(20.0);

                if (referenceRoute.Count >= 2 && referenceRoute[0] != null && referenceRoute[1] != null)
                {
                    double startLen = referenceRoute[0].DistanceTo(referenceRoute[1]);
                    if (startLen >= minStubFt && startLen <= maxStubFt)
                    {
                        restored[0] = referenceRoute[0];
                        if (restored.Count == 1)
                            restored.Add(referenceRoute[1]);
                        else
                            restored[1] = referenceRoute[1];
                    }
                }

                int lastRef = referenceRoute.Count - 1;
                if (lastRef >= 1 && referenceRoute[lastRef] != null && referenceRoute[lastRef - 1] != null)
                {
                    double endLen = referenceRoute[lastRef].DistanceTo(referenceRoute[lastRef - 1]);
                    if (endLen >= minStubFt && endLen <= maxStubFt)
                    {
                        int lastNew = restored.Count - 1;
                        restored[lastNew] = referenceRoute[lastRef];

                        if (restored.Count == 1)
                            restored.Insert(0, referenceRoute[lastRef - 1]);
                        else
                            restored[lastNew - 1] = referenceRoute[lastRef - 1];
                    }
                }

                return RemoveDuplicateRoutePoints(restored);
            }
            catch
            {
                return candidate;
            }
        }

        /// <summary>
        /// True when the two points are within 5 mm in plan and at least 20 mm apart in height. For
        /// example, (0,0,0) to (0,0,1 m) is true, but a 10 mm horizontal shift makes it false.
        /// </summary>
        private static bool IsVerticalRiserSegment(XYZ a, XYZ b)
        {
            try
            {
                if (a == null || b == null)
                    return false;

                double horizontalMm = 5.0;
                double verticalMinMm = 20.0;
                double horizontal = Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));
                double vertical = Math.Abs(a.Z - b.Z);

                return horizontal <= MmToFeet(horizontalMm) && vertical >= MmToFeet(verticalMinMm);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds one corner to each diagonal segment. With xFirst the corner is (to.X, from.Y),
        /// otherwise (from.X, to.Y), and it keeps from.Z so any change in height happens on the
        /// second leg. For example, from (0,0) to (3,4) with xFirst gives a corner at (3,0). Each
        /// segment starts from the last point emitted, so the corners chain together.
        /// </summary>
        private static List<XYZ> OrthogonalizeRouteInPlan(List<XYZ> route, bool xFirst)
        {
            List<XYZ> pts = new List<XYZ>();
            try
            {
                // A null or too-short route is returned as the same reference, not as a copy.
                if (route == null || route.Count < 2)
                    return route;

                double minDelta = MmToFeet(5.0);

                AddRoutePointIfValid(pts, route[0]);

                for (int i = 0; i < route.Count - 1; i++)
                {
                    XYZ from = pts.Count > 0 ? pts.Last() : route[i];
                    XYZ rawTo = route[i + 1];

                    if (from == null || rawTo == null)
                        continue;

                    double dx = Math.Abs(rawTo.X - from.X);
                    double dy = Math.Abs(rawTo.Y - from.Y);
                    bool segmentoJaOrtogonal = dx <= minDelta || dy <= minDelta;

                    // Para não deformar a saída/entrada guiada por geometria rígida,
                    // os segmentos inicial/final menores que aproximadamente 500 mm são preservados.
                    // Isso genericamente atende: Curva 45 + Curva 90 + Curva 90 + Emenda L + vertical,
                    // sem depender do tamanho real em mm.
                    bool saidaReta = (i == 0 || i == route.Count - 2) && from.DistanceTo(rawTo) <= MmToFeet(SAIDA_RETA_GUIA_RIGIDO_MM);

                    if (segmentoJaOrtogonal || saidaReta)
                    {
                        AddRoutePointIfValid(pts, rawTo);
                        continue;
                    }

                    // Sempre cria uma curva explícita em uma esquina. Não usar lógica para fundir
                    // pontos colineares aqui, senão o traçado pode virar uma linha diagonal só.
                    XYZ corner;
                    if (xFirst)
                        corner = new XYZ(rawTo.X, from.Y, from.Z);
                    else
                        corner = new XYZ(from.X, rawTo.Y, from.Z);

                    AddRoutePointIfValid(pts, corner);
                    AddRoutePointIfValid(pts, rawTo);
                }

                return RemoveDuplicateRoutePoints(pts);
            }
            catch
            {
                // On an exception, the input route is returned without orthogonalization.
                return route;
            }
        }

        /// <summary>
        /// Uses the same 5 mm tolerance and end-segment exemption as OrthogonalizeRouteInPlan, so
        /// its output passes this check. Null points are skipped, and an exception gives false.
        /// </summary>
        private static bool IsRouteOrthogonalInPlan(List<XYZ> route)
        {
            try
            {
                if (route == null || route.Count < 2)
                    return false;

                double minDelta = MmToFeet(5.0);
                for (int i = 0; i < route.Count - 1; i++)
                {
                    XYZ p0 = route[i];
                    XYZ p1 = route[i + 1];

                    if (p0 == null || p1 == null)
                        continue;

                    double dx = Math.Abs(p1.X - p0.X);
                    double dy = Math.Abs(p1.Y - p0.Y);
                    bool ok = dx <= minDelta || dy <= minDelta;

                    bool saidaReta = (i == 0 || i == route.Count - 2) && p0.DistanceTo(p1) <= MmToFeet(SAIDA_RETA_GUIA_RIGIDO_MM);
                    if (!ok && !saidaReta)
                        return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the PointKey of every non-null point with "|". A null route gives an empty string.
        /// On an exception a fresh GUID is returned, which never equals another key, so the route
        /// is kept as unique.
        /// </summary>
        private static string RouteKey(List<XYZ> route)
        {
            try
            {
                if (route == null)
                    return string.Empty;

                List<string> pointKeys = new List<string>();
                foreach (XYZ p in route)
                {
                    if (p == null)
                        continue;

                    pointKeys.Add(PointKey(p));
                }

                return string.Join("|", pointKeys);
            }
            catch
            {
                return Guid.NewGuid().ToString();
            }
        }

        /// <summary>
        /// Builds a four-point detour that leaves start along Y, crosses at 800 mm beyond the upper
        /// or lower Y bound, and returns along Y to end. The bounds come from
        /// TryGetPlanBoundsForRouteAndExistingConduits, which also takes the existing conduits. For
        /// example, a max Y of 10 ft with preferUpperSide gives a crossing at 10 ft plus 800 mm.
        /// The crossing points take the Z of start and of end, so the crossing run slopes when
        /// their heights differ.
        /// </summary>
        private static List<XYZ> BuildSimpleBoxRouteAroundBounds(
            Document doc,
            List<XYZ> route,
            bool preferUpperSide)
        {
            try
            {
                if (doc == null || route == null || route.Count < 2)
                    return null;

                XYZ start = route.First();
                XYZ end = route.Last();
                if (start == null || end == null)
                    return null;

                double minX;
                double maxX;
                double minY;
                double maxY;

                if (!TryGetPlanBoundsForRouteAndExistingConduits(
                    doc,
                    route,
                    out minX,
                    out maxX,
                    out minY,
                    out maxY))
                {
                    return null;
                }

                double offset = MmToFeet(800.0);
                double lowerY = minY - offset;
                double upperY = maxY + offset;
                double selectedY = preferUpperSide ? upperY : lowerY;

                List<XYZ> result = new List<XYZ>
                {
                    start,
                    new XYZ(start.X, selectedY, start.Z),
                    new XYZ(end.X, selectedY, end.Z),
                    end
                };

                return RemoveDuplicateRoutePoints(result);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This is the X counterpart: it detours at 800 mm outside the left or right X bound.
        /// </summary>
        private static List<XYZ> BuildSimpleBoxRouteAroundBoundsX(
            Document doc,
            List<XYZ> route,
            bool preferRightSide)
        {
            try
            {
                if (doc == null || route == null || route.Count < 2)
                    return null;

                XYZ start = route.First();
                XYZ end = route.Last();
                if (start == null || end == null)
                    return null;

                double minX;
                double maxX;
                double minY;
                double maxY;

                if (!TryGetPlanBoundsForRouteAndExistingConduits(
                    doc,
                    route,
                    out minX,
                    out maxX,
                    out minY,
                    out maxY))
                {
                    return null;
                }

                double offset = MmToFeet(800.0);
                double leftX = minX - offset;
                double rightX = maxX + offset;
                double selectedX = preferRightSide ? rightX : leftX;

                List<XYZ> result = new List<XYZ>
                {
                    start,
                    new XYZ(selectedX, start.Y, start.Z),
                    new XYZ(selectedX, end.Y, end.Z),
                    end
                };

                return RemoveDuplicateRoutePoints(result);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tests whether the route can be built. It creates the real conduits in a SubTransaction,
        /// regenerates, checks them for intersection with conduits that existed beforehand, and
        /// then rolls back so nothing persists. A SubTransaction can start only inside an open
        /// Transaction, so the caller must already have one open. Returns false when inputs are
        /// invalid, when no conduits are created, or on any exception.
        /// </summary>
        private static bool CanCreateRouteTemporarilyWithoutRealIntersection(
            Document doc,
            ElementId conduitTypeId,
            ElementId levelId,
            List<XYZ> route,
            double diameterMm)
        {
            if (doc == null || route == null || route.Count < 2)
                return false;

            SubTransaction subTransaction = null;

            try
            {
                // The snapshot is taken before the SubTransaction starts, so it holds only
                // conduits that already existed, and the new conduits are not checked against
                // themselves.
                HashSet<ElementId> existingConduitIds = new HashSet<ElementId>(
                    new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Conduit)
                        .WhereElementIsNotElementType()
                        .OfType<Conduit>()
                        .Select(c => c.Id));

                subTransaction = new SubTransaction(doc);
                subTransaction.Start();

                List<Conduit> createdConduits = CreateConduitsFromRoute(
                    doc,
                    conduitTypeId,
                    levelId,
                    route,
                    diameterMm);

                if (createdConduits == null || createdConduits.Count == 0)
                {
                    subTransaction.RollBack();
                    return false;
                }

                // Regeneration refreshes the new conduits' geometry before the intersection check
                // reads it.
                doc.Regenerate();

                bool intersectsExisting = CreatedConduitsIntersectExistingConduits(
                    doc,
                    createdConduits,
                    existingConduitIds);

                // Rollback happens whether or not there is an intersection, so the test never
                // changes the model.
                subTransaction.RollBack();
                return !intersectsExisting;
            }
            catch
            {
                // This rolls back only a SubTransaction that actually started. A failure while
                // rolling back is swallowed, so the method still returns false.
                try
                {
                    if (subTransaction != null && subTransaction.GetStatus() == TransactionStatus.Started)
                        subTransaction.RollBack();
                }
                catch
                {
                }

                return false;
            }
        }
    }
}
