/*
 * Reshapes conduit routes around doors and windows, and builds conduit routes for runs where one
 * end is a panel or where two devices are joined below the floor. Doors and windows from the host
 * model and from each loaded link are turned into axis-aligned boxes in host coordinates. Each
 * route segment is clipped in plan against those boxes, widened on every side, and the first box
 * it meets is replaced by a rise or drop at a chosen height. The route builders add start point,
 * exit point, a change to a target elevation, a run at that elevation, then end exit and end
 * point, skipping points too close to the previous one, and finally pass the list through
 * RemoveDuplicateRoutePoints and RemoveCollinearRoutePoints. Each method catches its own
 * exceptions and returns the input, a default value or the points gathered so far.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        /// <summary>
        /// Walks the route one segment at a time and keeps at most one detour per segment, around
        /// the obstacle hit first. A segment with no hit contributes only its end point, so an
        /// unobstructed route comes back with the same corners, apart from cleanup. Null points are
        /// skipped together with the segment they start or end.
        /// </summary>
        private static List<XYZ> ApplyDoorWindowDetourFromLinks(Document doc, List<XYZ> route)
        {
            try
            {
                if (doc == null || route == null || route.Count < 2)
                    return route;

                // Obstacles are gathered again on every call, from the host and all links, so each
                // call scans the whole model.
                var obstacles = GetDoorWindowObstaclesFromHostAndLinks(doc);
                if (obstacles == null || obstacles.Count == 0)
                    return route;

                var outPts = new List<XYZ>();
                // minClear keeps segments of 20 mm or less unchanged. halfOpening pads the
                // crossing by 250 mm on each side. folgaAcimaTopo is the clearance above a door
                // top. inflateXY widens each box by 120 mm in plan.
                double minClear = MmToFeet(20.0);
                double halfOpening = MmToFeet(250.0);
                double folgaAcimaTopo = MmToFeet(200.0);
                double inflateXY = MmToFeet(120.0);

                // Only the first route point is added up front; each later segment appends its own
                // end point, so no shared corner is added twice.
                AddRoutePointIfValid(outPts, route[0]);

                for (int seg = 0; seg < route.Count - 1; seg++)
                {
                    var a = route[seg];
                    var b = route[seg + 1];
                    if (a == null || b == null)
                        continue;

                    if (TryFindFirstDoorWindowIntersection(a, b, obstacles, inflateXY, out var obs, out double tEnter, out double tExit))
                    {
                        var dir = b - a;
                        double segLen = dir.GetLength();
                        if (segLen > minClear)
                        {
                            // Crossing parameters are padded by 250 mm, turned into a fraction of
                            // the segment, and clamped to [0, 1]. Example: segLen 10 ft, tEnter
                            // 0.40, tExit 0.45; 250 mm ≈ 0.82 ft gives 0.082, so tPass0 ≈ 0.318
                            // and tPass1 ≈ 0.532, a span of about 2.1 ft.
                            double tPass0 = Math.Max(0.0, tEnter - halfOpening / segLen);
                            double tPass1 = Math.Min(1.0, tExit + halfOpening / segLen);

                            // Without clamping, the span is at least 500 mm, because tExit is
                            // always greater than tEnter. It falls below 400 mm only when the
                            // crossing is near a segment end. The window is then placed around the
                            // crossing midpoint instead, and clamped again.
                            if ((tPass1 - tPass0) * segLen < MmToFeet(400.0))
                            {
                                double mid = (tEnter + tExit) / 2.0;
                                tPass0 = Math.Max(0.0, mid - MmToFeet(250.0) / segLen);
                                tPass1 = Math.Min(1.0, mid + MmToFeet(250.0) / segLen);
                            }

                            var ptEn = a + dir * tPass0;
                            var ptEx = a + dir * tPass1;

                            // The detour height may lie above the obstacle or below it; for
                            // windows GetBestDoorWindowDetourZ can choose to pass under the sill.
                            double zOver = GetBestDoorWindowDetourZ(a, b, obs, folgaAcimaTopo);

                            var bump1 = new XYZ(ptEn.X, ptEn.Y, zOver);
                            var bump2 = new XYZ(ptEx.X, ptEx.Y, zOver);

                            // Order matters: enter point on the original line, vertical move to
                            // zOver, horizontal run at zOver, vertical return at the exit point,
                            // then the segment end. Reordering would make diagonal conduit runs.
                            AddRoutePointIfValid(outPts, ptEn);
                            AddRoutePointIfValid(outPts, bump1);
                            AddRoutePointIfValid(outPts, bump2);
                            AddRoutePointIfValid(outPts, ptEx);
                            AddRoutePointIfValid(outPts, b);
                            continue;
                        }
                    }

                    AddRoutePointIfValid(outPts, b);
                }

                return RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(outPts));
            }
            catch
            {
                return route;
            }
        }

    
        /// <summary>
        /// Picks the Z for a detour. Doors always go over: the highest of both ends and the box top
        /// plus folgaTopo. Windows also get a candidate below the sill, and the cheaper of the two
        /// is used.
        /// </summary>
        private static double GetBestDoorWindowDetourZ(XYZ a, XYZ b, DoorWindowObstacle obstacle, double folgaTopo)
        {
            try
            {
                if (a == null || b == null || obstacle == null)
                    return a != null ? a.Z : 0.0;

                double midZ = (a.Z + b.Z) / 2.0;
                // fallbackZ is never lower than either segment end, so the over-the-top path never
                // dips below the route.
                double fallbackZ = Math.Max(Math.Max(a.Z, b.Z), obstacle.MaxZ + folgaTopo);

                if (obstacle.IsDoor)
                    return fallbackZ;

                double saltoAlturaPasso = MmToFeet(CRUZAMENTO_SALTO_ALTURA_MM);
                double minAlturaAcimaMidZ = MmToFeet(250.0);
                double ideal = MmToFeet(350.0);
                double limiteCondulete = MmToFeet(SAIDA_RETA_CONDULETE_RIGIDO_MM);

                // Start from one CRUZAMENTO_SALTO_ALTURA_MM step below the window bottom. The two
                // checks that follow make sure the candidate ends up at least 250 mm below the
                // segment midpoint Z.
                double cand = obstacle.MinZ - saltoAlturaPasso;

                // A candidate less than 250 mm below midZ, or above it, moves to 350 mm below
                // midZ.
                if ((midZ - cand) < minAlturaAcimaMidZ)
                    cand = midZ - ideal;

                // A candidate more than SAIDA_RETA_CONDULETE_RIGIDO_MM below midZ is pulled back
                // to the same 350 mm below midZ.
                if ((midZ - cand) > limiteCondulete)
                    cand = midZ - ideal;

                if (midZ - cand > limiteCondulete)
                    cand = midZ - ideal;

                // When the segment already runs at or above the over-the-top height, it keeps its
                // own mid height and no vertical change is needed.
                if (midZ >= fallbackZ)
                    return midZ;

                // Cost is the total vertical travel from both ends. Example: a.Z = b.Z = 3 ft,
                // window top 7 ft, clearance 200 mm ≈ 0.66 ft gives fallback 7.66 ft and cost ≈
                // 9.3. A candidate at 3 − 1.15 = 1.85 ft costs ≈ 2.3, so the route passes under. A
                // tie also goes to the candidate.
                double costFallback = Math.Abs(fallbackZ - a.Z) + Math.Abs(fallbackZ - b.Z);
                double costCand = Math.Abs(cand - a.Z) + Math.Abs(cand - b.Z);

                if (costCand <= costFallback)
                    return cand;

                return fallbackZ;
            }
            catch
            {
                return a != null ? a.Z : 0.0;
            }
        }

    /// <summary>
    /// Gathers host doors and windows without transform, then those of each link instance moved by
    /// the link's total transform, so all boxes share host coordinates. A link that fails or is not
    /// loaded is skipped, and the other links are still read.
    /// </summary>
    private static List<DoorWindowObstacle> GetDoorWindowObstaclesFromHostAndLinks(Document doc)
        {
            var obstacles = new List<DoorWindowObstacle>();

            try
            {
                if (doc == null)
                    return obstacles;

                // Host elements go in first, so the list holds host obstacles before linked ones.
                // TryFindFirstDoorWindowIntersection keeps the first of equal tEnter values, so on
                // a tie the host element wins.
                AddDoorWindowObstaclesFromDocument(doc, Transform.Identity, obstacles);

                var links = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .ToList();

                foreach (var linkInstance in links)
                {
                    try
                    {
                        var linkedDoc = linkInstance.GetLinkDocument();
                        if (linkedDoc == null)
                            continue;

                        var tr = linkInstance.GetTotalTransform();
                        // A null total transform falls back to identity, which treats the link as
                        // placed at the host origin.
                        AddDoorWindowObstaclesFromDocument(linkedDoc, tr ?? Transform.Identity, obstacles);
                    }
                    catch { }
                }
            }
            catch { }

            return obstacles;
        }

        /// <summary>
        /// Reads every door and window instance of one document. The category decides IsDoor, which
        /// in turn decides whether a detour may pass underneath. If one category cannot be
        /// collected, or one element fails, only that part is skipped.
        /// </summary>
        private static void AddDoorWindowObstaclesFromDocument(Document sourceDoc, Transform transform, List<DoorWindowObstacle> obstacles)
        {
            try
            {
                if (sourceDoc == null || obstacles == null)
                    return;

                BuiltInCategory[] cats = new BuiltInCategory[]
                {
                    BuiltInCategory.OST_Doors,
                    BuiltInCategory.OST_Windows
                };

                foreach (BuiltInCategory bic in cats)
                {
                    IList<Element> els;

                    try
                    {
                        els = new FilteredElementCollector(sourceDoc)
                            .OfCategory(bic)
                            .WhereElementIsNotElementType()
                            .ToElements();
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var el in els)
                    {
                        try
                        {
                            // Passing null asks for the model-space bounding box, in the
                            // coordinates of the source document.
                            var bb = el.get_BoundingBox(null);
                            if (bb == null) continue;

                            AddObstacleFromBoundingBox(bb, transform ?? Transform.Identity, obstacles, bic == BuiltInCategory.OST_Doors);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns one bounding box into an obstacle. All eight corners are transformed and their min
        /// and max taken, so a rotated link gives an axis-aligned box that encloses the rotated
        /// element. The box can therefore be larger than the element.
        /// </summary>
        private static void AddObstacleFromBoundingBox(BoundingBoxXYZ bb, Transform transform, List<DoorWindowObstacle> obstacles, bool isDoor)
        {
            try
            {
                if (bb == null || obstacles == null)
                    return;

                var pts = new List<XYZ>
                {
                    new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                    new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                    new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                    new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                    new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                    new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                    new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                    new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z)
                }.Select(pt => transform != null ? transform.OfPoint(pt) : pt).ToList();

                var ob = new DoorWindowObstacle
                {
                    MinX = pts.Min(p => p.X),
                    MaxX = pts.Max(p => p.X),
                    MinY = pts.Min(p => p.Y),
                    MaxY = pts.Max(p => p.Y),
                    MinZ = pts.Min(p => p.Z),
                    MaxZ = pts.Max(p => p.Z),
                    IsDoor = isDoor
                };

                // Elements under 100 mm in both plan directions are dropped. An element thin in
                // one direction but long in the other, such as a door in plan, is kept.
                double sizeX = ob.MaxX - ob.MinX;
                double sizeY = ob.MaxY - ob.MinY;
                if (sizeX < MmToFeet(100.0) && sizeY < MmToFeet(100.0))
                    return;

                obstacles.Add(ob);
            }
            catch { }
        }

        /// <summary>
        /// Returns the obstacle the segment reaches first in plan, together with its enter and exit
        /// fractions in [0, 1]. Only obstacles whose vertical extent, widened by 800 mm up and
        /// down, contains the segment's mid Z count.
        /// </summary>
        private static bool TryFindFirstDoorWindowIntersection(XYZ a, XYZ b, List<DoorWindowObstacle> obstacles, double inflate, out DoorWindowObstacle bestObstacle, out double bestEnter, out double bestExit)
        {
            bestObstacle = null;
            bestEnter = 0.0;
            bestExit = 0.0;

            try
            {
                if (a == null || b == null || obstacles == null || obstacles.Count == 0)
                    return false;

                var dir = b - a;
                double len = dir.GetLength();
                // Segments shorter than SAIDA_RETA_MM are rejected. The plan-length test that
                // follows also rejects vertical and near-vertical risers, which have no meaningful
                // crossing in plan.
                if (len < MmToFeet(SAIDA_RETA_MM))
                    return false;

                var flat = new XYZ(dir.X, dir.Y, 0.0);
                if (flat.GetLength() < MmToFeet(SAIDA_RETA_MM))
                    return false;

                double best = double.MaxValue;

                foreach (var o in obstacles)
                {
                    if (o == null)
                        continue;

                    if (!TrySegmentIntersectsInflatedRect2D(a, b, o, inflate, out double tEnter, out double tExit))
                        continue;

                    // Only the segment midpoint Z is tested. A steep segment can reach a box
                    // height without its midpoint doing so, and then it is not treated as a hit.
                    double midZ = (a.Z + b.Z) / 2.0;

                    if (midZ > o.MaxZ + MmToFeet(800.0))
                        continue;

                    if (midZ < o.MinZ - MmToFeet(800.0))
                        continue;

                    // A strict comparison keeps the earliest entry; on equal tEnter the obstacle
                    // met first in the list stays.
                    if (tEnter < best)
                    {
                        best = tEnter;
                        bestObstacle = o;
                        bestEnter = tEnter;
                        bestExit = tExit;
                    }
                }

                return bestObstacle != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clips the segment's XY projection against the box widened by inflate on all four sides,
        /// as slab clipping on X then Y. The parameter window starts at [0, 1], so both results
        /// stay within the segment.
        /// </summary>
        private static bool TrySegmentIntersectsInflatedRect2D(XYZ a, XYZ b, DoorWindowObstacle o, double inflate, out double tEnter, out double tExit)
        {
            tEnter = 0.0;
            tExit = 1.0;

            try
            {
                double minX = o.MinX - inflate;
                double maxX = o.MaxX + inflate;
                double minY = o.MinY - inflate;
                double maxY = o.MaxY + inflate;

                double dx = (b.X - a.X);
                double dy = (b.Y - a.Y);

                if (!ClipSegment1D(a.X, dx, minX, maxX, ref tEnter, ref tExit))
                    return false;
                if (!ClipSegment1D(a.Y, dy, minY, maxY, ref tEnter, ref tExit))
                    return false;

                // tExit must be strictly greater than tEnter, so a segment that only touches a
                // corner or edge does not count as a crossing.
                return (tExit > tEnter && tExit >= 0.0 && tEnter <= 1.0);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Narrows [t0, t1] to the part where p + t·d lies in [min, max]; both refs are shared
        /// across the X and Y calls. Example: p = 0, d = 10, min = 4, max = 6 gives tA = 0.4 and tB
        /// = 0.6. With d negative the two are swapped so tA is always the entry.
        /// </summary>
        private static bool ClipSegment1D(double p, double d, double min, double max, ref double t0, ref double t1)
        {
            try
            {
                double eps = 1e-9;

                // A segment parallel to the slab is either fully inside it, leaving t unchanged,
                // or fully outside it, which rejects it.
                if (Math.Abs(d) < eps)
                {
                    return (p >= min && p <= max);
                }

                double tA = (min - p) / d;
                double tB = (max - p) / d;

                if (tA > tB)
                {
                    var tmp = tA;
                    tA = tB;
                    tB = tmp;
                }

                if (tA > t0) t0 = tA;
                if (tB < t1) t1 = tB;

                return (t0 <= t1);
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Adds at most one plan corner between two anchors, so the run first follows the start
        /// connector's outward direction and then turns sideways. If that fails, it adds an L
        /// corner along the larger axis. Both corners keep startAnchor's Z. pts must already hold a
        /// point; otherwise the fallback's pts.Last() throws, the exception is swallowed, and
        /// nothing is added.
        /// </summary>
        private static void AddWallAlignedMiddlePoints(List<XYZ> pts, ConnectionCandidate startCandidate, XYZ startAnchor, XYZ endAnchor, double min)
        {
            try
            {
                if (pts == null || startAnchor == null || endAnchor == null)
                    return;

                var dir = GetOutwardConnectorDirection(startCandidate);
                var outDir = dir != null ? new XYZ(dir.X, dir.Y, 0.0) : null;

                if (outDir != null && outDir.GetLength() > 0.0001)
                {
                    outDir = outDir.Normalize();
                    var delta = new XYZ(endAnchor.X - startAnchor.X, endAnchor.Y - startAnchor.Y, 0.0);

                    if (delta.GetLength() > min)
                    {
                        // Splits the plan offset into a part along outDir and a sideways
                        // remainder. Example: outDir (1,0), start (0,0), end (5,3) gives along 5
                        // and lateral (0,3), so the corner is (5,0).
                        double along = delta.DotProduct(outDir);
                        var lateral = delta - outDir * along;

                        // When the sideways part is small, the anchors are nearly in line and no
                        // corner is added, not even the fallback.
                        if (lateral.GetLength() <= Math.Max(MmToFeet(CRUZAMENTO_SALTO_FOLGA_MIN_MM), min * 2.0))
                            return;

                        // If the end lies behind the connector, the corner is built in the
                        // opposite direction instead.
                        if (along < 0)
                            outDir = outDir.Negate();

                        var mid = startAnchor + outDir * Math.Abs(along);
                        if (mid != null && mid.DistanceTo(startAnchor) >= min && mid.DistanceTo(endAnchor) >= min)
                        {
                            AddRoutePointIfValid(pts, mid);
                            return;
                        }
                    }
                }

                double dx = Math.Abs(endAnchor.X - startAnchor.X);
                double dy = Math.Abs(endAnchor.Y - startAnchor.Y);

                XYZ fallback;
                // The fallback goes first along the axis with the larger difference. With dx = 5
                // and dy = 3 the corner is (end.X, start.Y).
                if (dx >= dy)
                {
                    fallback = new XYZ(endAnchor.X, startAnchor.Y, startAnchor.Z);
                }
                else
                {
                    fallback = new XYZ(startAnchor.X, endAnchor.Y, startAnchor.Z);
                }

                if (fallback.DistanceTo(startAnchor) >= min && fallback.DistanceTo(endAnchor) >= min && pts.Last().DistanceTo(fallback) >= min)
                    AddRoutePointIfValid(pts, fallback);
            }
            catch { }
        }

        /// <summary>
        /// Builds a route when at least one end is a panel; otherwise it returns an empty list. If
        /// both ends are panels, the start candidate's QdcPreference decides the branch. Inferior
        /// and Lateral preferences go to their own builders. The default is to rise or drop to a
        /// tray level plus clearance, run there, and come back at the far end.
        /// </summary>
        private static List<XYZ> BuildDedicatedPanelRoute(ConnectionCandidate startCandidate, ConnectionCandidate endCandidate)
        {
            var pts = new List<XYZ>();

            try
            {
                if (startCandidate == null || endCandidate == null || startCandidate.Point == null || endCandidate.Point == null)
                    return pts;

                bool startPanel = ShouldUseExitStub(startCandidate.Owner);
                bool endPanel = ShouldUseExitStub(endCandidate.Owner);

                if (!startPanel && !endPanel)
                    return pts;

                var panelCandidate = startPanel ? startCandidate : endCandidate;
                if (panelCandidate.QdcPreference == QdcExitPreference.Inferior)
                {
                    return BuildQdcInferiorFloorRoute(startCandidate, endCandidate);
                }
                if (panelCandidate.QdcPreference == QdcExitPreference.Lateral)
                {
                    return BuildQdcLateralStraightRoute(startCandidate, endCandidate);
                }

                var startPoint = startCandidate.Point;
                var endPoint = endCandidate.Point;
                double minSegment = MmToFeet(MIN_SEGMENT_MM);

                // Clearance and level come from the panel end only. Example: level at 10 ft with
                // 300 mm clearance ≈ 0.98 ft gives a running height of about 10.98 ft for the
                // whole run.
                var panelClearanceMm = startPanel ? startCandidate.DirectRouteClearanceMm : endCandidate.DirectRouteClearanceMm;
                var panelTrayElevationFeet = startPanel ? startCandidate.DirectRouteLevelElevationFeet : endCandidate.DirectRouteLevelElevationFeet;
                var targetElevationFeet = panelTrayElevationFeet + MmToFeet(panelClearanceMm);

                var startExit = startPanel
                    ? GetPanelOrDefaultExitPoint(startCandidate, startPoint)
                    : (GetShortestRouteExitPoint(startCandidate, isStart: true) ?? startPoint);
                var endExit = endPanel
                    ? GetPanelOrDefaultExitPoint(endCandidate, endPoint)
                    : (GetShortestRouteExitPoint(endCandidate, isStart: false) ?? endPoint);

                AddRoutePointIfValid(pts, startPoint);
                // Each point is added only when it is at least minSegment from the point before
                // it, so short stubs collapse. The start exit is compared with startPoint, which
                // here is the same as pts.Last().
                if (startPoint.DistanceTo(startExit) >= minSegment)
                    AddRoutePointIfValid(pts, startExit);

                var startAtTarget = new XYZ(startExit.X, startExit.Y, targetElevationFeet);
                if (pts.Last().DistanceTo(startAtTarget) >= minSegment)
                    AddRoutePointIfValid(pts, startAtTarget);

                var endAtTarget = new XYZ(endExit.X, endExit.Y, targetElevationFeet);

                // A rigid condulete at either end makes AddRigidOrthogonalPlanPoints add plan
                // corners between the two target points. Otherwise the run at target height is one
                // straight, possibly diagonal, segment.
                bool hasRigidCondulete = IsRigidConduleteElement(startCandidate.Owner) || IsRigidConduleteElement(endCandidate.Owner);

                if (!hasRigidCondulete)
                {
                    if (pts.Last().DistanceTo(endAtTarget) >= minSegment)
                        AddRoutePointIfValid(pts, endAtTarget);
                }
                else
                {
                    AddRigidOrthogonalPlanPoints(pts, startAtTarget, endAtTarget, minSegment, startCandidate);
                    if (pts.Last().DistanceTo(endAtTarget) >= minSegment)
                        AddRoutePointIfValid(pts, endAtTarget);
                }

                // Compared with endAtTarget, not pts.Last(), because endAtTarget may have been
                // skipped. endExit is added whenever it is off the target height by at least
                // minSegment.
                if (endAtTarget.DistanceTo(endExit) >= minSegment)
                    AddRoutePointIfValid(pts, endExit);

                if (pts.Last().DistanceTo(endPoint) >= minSegment)
                    AddRoutePointIfValid(pts, endPoint);

                return RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(pts));
            }
            catch
            {
                return pts;
            }
        }

        /// <summary>
        /// True only for an element that ShouldUseExitStub accepts and whose panel preference is
        /// exit below the floor.
        /// </summary>
        private static bool IsInferiorFloorExitCandidate(ConnectionCandidate candidate)
        {
            try
            {
                return candidate != null &&
                       candidate.Owner != null &&
                       ShouldUseExitStub(candidate.Owner) &&
                       candidate.QdcPreference == QdcExitPreference.Inferior;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Drops from the panel straight down below its floor level, runs under the floor, and
        /// rises at the other end. The other end, if not itself such a panel, uses its
        /// shortest-route exit point or its own point.
        /// </summary>
        private static List<XYZ> BuildQdcInferiorFloorRoute(ConnectionCandidate startCandidate, ConnectionCandidate endCandidate)
        {
            var pts = new List<XYZ>();

            try
            {
                if (startCandidate == null || endCandidate == null || startCandidate.Point == null || endCandidate.Point == null)
                    return pts;

                bool startInferior = IsInferiorFloorExitCandidate(startCandidate);
                bool endInferior = IsInferiorFloorExitCandidate(endCandidate);

                // When neither end qualifies, the end candidate is used as the panel; the floor
                // height then comes from that end.
                var qdc = startInferior ? startCandidate : endCandidate;
                // Negative below-floor values are clamped to zero. Example: floor at 10 ft with
                // 300 mm ≈ 0.98 ft gives 9.02 ft.
                double qdcFloorElevation = qdc.QdcFloorElevationFeet - MmToFeet(Math.Max(0.0, qdc.QdcBelowFloorMm));
                // An invalid level id together with a zero elevation means there is no floor data.
                // The floor height then becomes the panel point's Z minus at least SAIDA_RETA_MM.
                if (qdc.QdcFloorLevelId == Autodesk.Revit.DB.ElementId.InvalidElementId && Math.Abs(qdc.QdcFloorElevationFeet) < 0.000001)
                    qdcFloorElevation = qdc.Point.Z - MmToFeet(Math.Max(SAIDA_RETA_MM, qdc.QdcBelowFloorMm));

                var startPoint = startCandidate.Point;
                var endPoint = endCandidate.Point;
                var startExit = startInferior ? new XYZ(startPoint.X, startPoint.Y, qdcFloorElevation) : (GetShortestRouteExitPoint(startCandidate, isStart: true) ?? startPoint);
                var endExit = endInferior ? new XYZ(endPoint.X, endPoint.Y, qdcFloorElevation) : (GetShortestRouteExitPoint(endCandidate, isStart: false) ?? endPoint);
                double minSegment = MmToFeet(MIN_SEGMENT_MM);

                AddRoutePointIfValid(pts, startPoint);
                if (startPoint.DistanceTo(startExit) >= minSegment)
                    AddRoutePointIfValid(pts, startExit);

                var startAtFloor = new XYZ(startExit.X, startExit.Y, qdcFloorElevation);
                if (pts.Last().DistanceTo(startAtFloor) >= minSegment)
                    AddRoutePointIfValid(pts, startAtFloor);

                var endAtFloor = new XYZ(endExit.X, endExit.Y, qdcFloorElevation);
                if (pts.Last().DistanceTo(endAtFloor) >= minSegment)
                    AddRoutePointIfValid(pts, endAtFloor);

                if (endAtFloor.DistanceTo(endExit) >= minSegment)
                    AddRoutePointIfValid(pts, endExit);

                if (pts.Last().DistanceTo(endPoint) >= minSegment)
                    AddRoutePointIfValid(pts, endPoint);

                return RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(pts));
            }
            catch
            {
                return pts;
            }
        }

        /// <summary>
        /// Joins two devices with a run below the floor, using the start device's level and
        /// below-floor depth for both ends; the end device's level data is not read.
        /// </summary>
        private static List<XYZ> BuildDeviceToDeviceFloorRoute(ConnectionCandidate startCandidate, ConnectionCandidate endCandidate)
        {
            var pts = new List<XYZ>();

            try
            {
                if (startCandidate == null || endCandidate == null || startCandidate.Point == null || endCandidate.Point == null)
                    return pts;

                var sharedLevelElevationFeet = startCandidate.DeviceFloorLevelElevationFeet;
                var inferiorClearanceMm = Math.Max(0.0, startCandidate.DeviceBelowFloorMm);
                var floorElevationFeet = sharedLevelElevationFeet - MmToFeet(inferiorClearanceMm);
                // With no floor data, the run goes below the lower of the two device points by at
                // least SAIDA_RETA_MM, so it stays below both devices.
                if (startCandidate.DeviceFloorLevelId == Autodesk.Revit.DB.ElementId.InvalidElementId && Math.Abs(sharedLevelElevationFeet) < 0.000001)
                    floorElevationFeet = Math.Min(startCandidate.Point.Z, endCandidate.Point.Z) - MmToFeet(Math.Max(SAIDA_RETA_MM, inferiorClearanceMm));

                var startPoint = startCandidate.Point;
                var endPoint = endCandidate.Point;
                var startExit = GetShortestRouteExitPoint(startCandidate, isStart: true) ?? startPoint;
                var endExit = GetShortestRouteExitPoint(endCandidate, isStart: false) ?? endPoint;
                double minSegment = MmToFeet(MIN_SEGMENT_MM);

                AddRoutePointIfValid(pts, startPoint);
                if (startPoint.DistanceTo(startExit) >= minSegment)
                    AddRoutePointIfValid(pts, startExit);

                var startAtFloor = new XYZ(startExit.X, startExit.Y, floorElevationFeet);
                if (pts.Last().DistanceTo(startAtFloor) >= minSegment)
                    AddRoutePointIfValid(pts, startAtFloor);

                var endAtFloor = new XYZ(endExit.X, endExit.Y, floorElevationFeet);
                if (pts.Last().DistanceTo(endAtFloor) >= minSegment)
                    AddRoutePointIfValid(pts, endAtFloor);

                if (endAtFloor.DistanceTo(endExit) >= minSegment)
                    AddRoutePointIfValid(pts, endExit);

                if (pts.Last().DistanceTo(endPoint) >= minSegment)
                    AddRoutePointIfValid(pts, endPoint);

                return RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(pts));
            }
            catch
            {
                return pts;
            }
        }

        /// <summary>
        /// True only for an element that ShouldUseExitStub accepts and whose panel preference is a
        /// side exit.
        /// </summary>
        private static bool IsLateralPanelExitCandidate(ConnectionCandidate candidate)
        {
            try
            {
                return candidate != null &&
                       candidate.Owner != null &&
                       ShouldUseExitStub(candidate.Owner) &&
                       candidate.QdcPreference == QdcExitPreference.Lateral;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Leaves a side-exit panel through an exit point aimed at the other end's point. If the
        /// two exits lie within 40 mm in height, they are joined directly. Otherwise the route
        /// rises to the highest Z among both points and both exits, runs across, and comes down to
        /// the end exit. That means it goes over even when the end is lower.
        /// </summary>
        private static List<XYZ> BuildQdcLateralStraightRoute(ConnectionCandidate startCandidate, ConnectionCandidate endCandidate)
        {
            var pts = new List<XYZ>();

            try
            {
                if (startCandidate == null || endCandidate == null || startCandidate.Point == null || endCandidate.Point == null)
                    return pts;

                bool startLateral = IsLateralPanelExitCandidate(startCandidate);
                bool endLateral = IsLateralPanelExitCandidate(endCandidate);

                var startPoint = startCandidate.Point;
                var endPoint = endCandidate.Point;

                var startExit = startLateral
                    ? GetPanelLateralStraightExitPoint(startCandidate, endCandidate.Point)
                    : (GetShortestRouteExitPoint(startCandidate, isStart: true) ?? startPoint);
                var endExit = endLateral
                    ? GetPanelLateralStraightExitPoint(endCandidate, startCandidate.Point)
                    : (GetShortestRouteExitPoint(endCandidate, isStart: false) ?? endPoint);
                double minSegment = MmToFeet(MIN_SEGMENT_MM);
                double levelTolerance = MmToFeet(40.0);

                AddRoutePointIfValid(pts, startPoint);
                if (startPoint.DistanceTo(startExit) >= minSegment)
                    AddRoutePointIfValid(pts, startExit);

                // pts always holds startPoint here, so currentPoint is the last point added:
                // startExit, or startPoint when the exit stub was too short.
                var currentPoint = pts.Count > 0 ? pts.Last() : startPoint;
                var targetStart = endExit;
                double targetElevation = Math.Max(Math.Max(startPoint.Z, endPoint.Z), Math.Max(startExit.Z, endExit.Z));
                // Example: start exit Z 4 ft and end exit Z 9 ft differ by more than 40 mm. With
                // the other Z values lower, the target is 9 ft. endTransition then equals
                // targetStart, so the distance check after it skips a duplicate.
                if (Math.Abs(currentPoint.Z - targetStart.Z) <= levelTolerance)
                {
                    if (pts.Last().DistanceTo(targetStart) >= minSegment)
                        AddRoutePointIfValid(pts, targetStart);
                }
                else
                {
                    var startTransition = new XYZ(currentPoint.X, currentPoint.Y, targetElevation);
                    if (pts.Last().DistanceTo(startTransition) >= minSegment)
                        AddRoutePointIfValid(pts, startTransition);

                    var endTransition = new XYZ(targetStart.X, targetStart.Y, targetElevation);
                    if (pts.Last().DistanceTo(endTransition) >= minSegment)
                        AddRoutePointIfValid(pts, endTransition);

                    if (endTransition.DistanceTo(targetStart) >= minSegment)
                        AddRoutePointIfValid(pts, targetStart);
                }

                // The end point is added after endExit only if they are at least minSegment apart;
                // otherwise the route ends at the exit.
                if (pts.Last().DistanceTo(endPoint) >= minSegment)
                    AddRoutePointIfValid(pts, endPoint);

                return RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(pts));
            }
            catch
            {
                return pts;
            }
        }
    }
}
