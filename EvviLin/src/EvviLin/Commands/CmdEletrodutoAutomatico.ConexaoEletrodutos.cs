/*
 * Works out where conduit runs leave electrical equipment, builds orthogonal point routes between
 * those exits, and joins the resulting conduits to each other and to element connectors. Exit
 * points start from GetOutwardConnectorDirection and then take a stub length or a manual or
 * below-floor offset. Route points go through RemoveDuplicateRoutePoints or
 * RemoveCollinearRoutePoints before use. ConnectConduitSegmentsWithElbows and
 * TryConnectElementToConduit then link conduits end to end and to equipment through connector
 * distances and AllRefs. Every method is static and keeps no state, and many of them swallow
 * exceptions and fall back to the input point or a default direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        /// <summary>
        /// Returns where a straight exit from a panel connector should end, kept horizontal when
        /// the outward direction has any plan component. When the destination lies ahead by more
        /// than 20 mm, the point is slid along the dominant axis until it lines up with the
        /// destination. Example: p=(0,0,0), normal=(1,0,0), otherPoint=(10,3,0) gives projection 10
        /// and returns (10,0,0), so the route then needs only one turn.
        /// </summary>
        private static XYZ GetPanelLateralStraightExitPoint(ConnectionCandidate panelCandidate, XYZ otherPoint)
        {
            try
            {
                // Without a panel point there is nothing to extend, so the other end is returned
                // unchanged, and it may be null.
                if (panelCandidate == null || panelCandidate.Point == null)
                    return otherPoint;

                XYZ p = panelCandidate.Point;

                XYZ normal = GetOutwardConnectorDirection(panelCandidate);
                // A missing or zero-length direction gives the bare connector point, with no stub.
                if (normal == null || normal.GetLength() < 0.0001)
                    return p;

                normal = normal.Normalize();

                double lateralExitFeet = MmToFeet(SAIDA_RETA_MM);
                double redundantMarginFeet = MmToFeet(20);

                // Dropping Z keeps the exit at the connector's own height, even when the connector
                // normal tilts.
                XYZ normal2D = new XYZ(normal.X, normal.Y, 0.0);
                if (normal2D.GetLength() > 0.0001)
                {
                    normal2D = normal2D.Normalize();

                    XYZ target2D = otherPoint != null
                        ? new XYZ(otherPoint.X - p.X, otherPoint.Y - p.Y, 0.0)
                        : XYZ.Zero;

                    // Signed distance of the destination along the plan normal, in the same units
                    // as the points; it is negative when the destination is behind the panel and
                    // zero when otherPoint is null.
                    double projectionMm = target2D.DotProduct(normal2D);

                    // The exit is at least the standard straight length and reaches farther when
                    // the destination is farther ahead.
                    double exitMm = Math.Max(lateralExitFeet, projectionMm);

                    // Quando seguir reto na direção da saída leva ao destino,
                    // alinhamos a origem da rota com o eixo dominante da direção.
                    if (projectionMm > redundantMarginFeet)
                    {
                        double absX = Math.Abs(normal2D.X);
                        double absY = Math.Abs(normal2D.Y);

                        // Ties between X and Y go to X. The sign test only lets the alignment
                        // happen when the destination is on the outward side along that axis;
                        // otherwise the code falls through to the plain stub.
                        if (absX >= absY && Math.Abs(normal2D.X) > 0.0001 && otherPoint != null)
                        {
                            if (Math.Sign(otherPoint.X - p.X) == Math.Sign(normal2D.X))
                                return new XYZ(otherPoint.X, p.Y, p.Z);
                        }
                        else if (Math.Abs(normal2D.Y) > 0.0001 && otherPoint != null)
                        {
                            if (Math.Sign(otherPoint.Y - p.Y) == Math.Sign(normal2D.Y))
                                return new XYZ(p.X, otherPoint.Y, p.Z);
                        }
                    }

                    // normal2D has zero Z, so the result stays at the connector elevation.
                    return p + normal2D * exitMm;
                }

                // Normal sem componente horizontal: sai na própria direção do conector.
                return p + normal * lateralExitFeet;
            }
            catch
            {
                return panelCandidate != null ? panelCandidate.Point : otherPoint;
            }
        }

        /// <summary>
        /// Repeatedly drops interior points that form segments of 5 mm or less or that lie almost
        /// on one line with their neighbours. Points whose direction vectors have |dot| &gt;= 0.999
        /// (within about 2.6 degrees) count as aligned, and a route that doubles back (dot near -1)
        /// also loses its middle point. Example: (0,0,0),(1,0,0),(3,0,0) becomes (0,0,0),(3,0,0).
        /// The first and last points are never removed.
        /// </summary>
        private static List<XYZ> RemoveCollinearRoutePoints(List<XYZ> route)
        {
            try
            {
                if (route == null || route.Count < 3)
                    return route;

                // The copy leaves the caller's list untouched, and the catch can still hand back
                // the original.
                List<XYZ> clean = new List<XYZ>(route);
                double tolerance = MmToFeet(5);  // mínimo comprimento de trecho: 5 mm

                bool changed = true;
                while (changed && clean.Count >= 3)
                {
                    changed = false;

                    for (int i = 1; i < clean.Count - 1; i++)
                    {
                        XYZ a = clean[i - 1];
                        XYZ b = clean[i];
                        XYZ c = clean[i + 1];

                        // Null points are kept and simply not tested.
                        if (a == null || b == null || c == null)
                            continue;

                        XYZ ab = b - a;
                        XYZ bc = c - b;

                        // A segment this short removes its middle point b, even when that leaves a
                        // real corner at a.
                        if (ab.GetLength() <= tolerance || bc.GetLength() <= tolerance)
                        {
                            clean.RemoveAt(i);
                            changed = true;
                            // Removing shifts the indices, so the scan starts over from the first
                            // interior point.
                            break;
                        }

                        XYZ d1 = ab.Normalize();
                        XYZ d2 = bc.Normalize();
                        double dot = d1.DotProduct(d2);

                        // Se três pontos estão praticamente alinhados, o ponto b é redundante.
                        if (Math.Abs(dot) >= 0.999)
                        {
                            clean.RemoveAt(i);
                            changed = true;
                            break;
                        }
                    }
                }

                return clean;
            }
            catch
            {
                return route;
            }
        }

        /// <summary>
        /// Picks the point a route should start or end from. A below-floor panel exit comes first,
        /// a non-conduit connector uses its own point, and otherwise the point is extended outward
        /// by a stub. When ExitStubLengthMm is not set, the stub is 120 mm, 250 mm for lighting,
        /// and SAIDA_RETA_MM when ShouldUseExitStub holds. That last check runs after the lighting
        /// one, so it wins when both match.
        /// </summary>
        private static XYZ GetShortestRouteExitPoint(ConnectionCandidate candidate, bool isStart)
        {
            try
            {
                if (candidate == null || candidate.Point == null) return null;

                // QDC com saída inferior: usa o ponto de saída do painel.
                if (IsInferiorFloorExitCandidate(candidate))
                    return GetPanelOrDefaultExitPoint(candidate, candidate.Point);

                // Se o conector não é de conduíte, sai do próprio ponto — sem tampão artificial.
                if (candidate.Connector == null || !candidate.IsConduitLikeConnector)
                    return candidate.Point;

                XYZ extendDir = GetOutwardConnectorDirection(candidate);
                if (extendDir == null || extendDir.GetLength() < 0.0001)
                    return candidate.Point;

                // tampão: parâmetro por elemento ou 120 mm padrão; luminárias 250 mm; painéis SAIDA_RETA_MM.
                double stub = candidate.ExitStubLengthMm > 0.001 ? candidate.ExitStubLengthMm : 120.0;
                if (candidate.ExitStubLengthMm <= 0.001 && IsLightingElement(candidate.Owner))
                    stub = 250.0;
                if (candidate.ExitStubLengthMm <= 0.001 && ShouldUseExitStub(candidate.Owner))
                    stub = SAIDA_RETA_MM;

                return candidate.Point + extendDir.Normalize() * MmToFeet(stub);
            }
            catch
            {
                return candidate != null ? candidate.Point : null;
            }
        }

        // Referência de Z para roteamento de luminárias
        private static double GetLightingReferenceZ(ConnectionCandidate startCandidate, ConnectionCandidate endCandidate)
        {
            // The Z of a lighting element at the start wins over one at the end. Without any
            // lighting element the start point's Z is used, and 0 is the last resort.
            try
            {
                if (startCandidate != null && IsLightingElement(startCandidate.Owner) && startCandidate.Point != null)
                    return startCandidate.Point.Z;

                if (endCandidate != null && IsLightingElement(endCandidate.Owner) && endCandidate.Point != null)
                    return endCandidate.Point.Z;
            }
            catch { }

            try
            {
                if (startCandidate != null && startCandidate.Point != null)
                    return startCandidate.Point.Z;
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Builds a route that first moves vertically to fixedZ, then runs horizontally along the
        /// larger plan axis, then along the other axis, then moves vertically to the real end.
        /// Example: start (0,0,0), end (10,2,3), fixedZ 8 gives
        /// (0,0,0),(0,0,8),(10,0,8),(10,2,8),(10,2,3).
        /// </summary>
        private static List<XYZ> BuildOrthogonalRouteAtFixedZ(XYZ start, XYZ end, double fixedZ)
        {
            List<XYZ> pts = new List<XYZ>();
            double minSeg = MmToFeet(MIN_SEGMENT_MM);

            // With either end null the route is empty rather than partial.
            if (start == null || end == null)
                return pts;

            pts.Add(start);

            // Sobe no Z do modelo antes de qualquer deslocamento lateral.
            XYZ upPoint = new XYZ(start.X, start.Y, fixedZ);
            // Legs shorter than MIN_SEGMENT_MM are skipped. The axis choice below still measures
            // from upPoint even when upPoint itself was not added.
            if (start.DistanceTo(upPoint) >= minSeg)
                pts.Add(upPoint);

            XYZ end2 = new XYZ(end.X, end.Y, fixedZ);

            double dx = Math.Abs(end2.X - upPoint.X);
            double dy = Math.Abs(end2.Y - upPoint.Y);

            if (dx >= dy)
            {
                XYZ p1 = new XYZ(end2.X, upPoint.Y, fixedZ);
                if (pts.Last().DistanceTo(p1) >= minSeg) pts.Add(p1);
            }
            else
            {
                XYZ p1 = new XYZ(upPoint.X, end2.Y, fixedZ);
                if (pts.Last().DistanceTo(p1) >= minSeg) pts.Add(p1);
            }

            // Segmento final longo no mesmo nível para percorrer até a frente do destino.
            if (pts.Last().DistanceTo(end2) >= minSeg) pts.Add(end2);

            // Continua até o ponto final local da luminária.
            if (end2.DistanceTo(end) >= minSeg)
                pts.Add(end);

            // The final pass also enforces the 20 mm spacing and keeps the exact end point.
            return RemoveDuplicateRoutePoints(pts);
        }


        // Utilitário: saída do painel/QDC
        private static XYZ GetPanelOrDefaultExitPoint(ConnectionCandidate candidate, XYZ basePoint)
        {
            // Offsets a panel or QDC point in three cases, checked in order: a below-floor QDC
            // exit drops vertically, a panel with a manual offset moves along the view-based
            // direction, and anything else extends along the outward connector direction.
            try
            {
                if (candidate == null || basePoint == null)
                    return basePoint;

                // 1. QDC inferior: sai para baixo da laje usando a elevação do nível do piso
                if (ShouldUseExitStub(candidate.Owner) &&
                    candidate.QdcPreference == QdcExitPreference.Inferior)
                {
                    // A negative below-floor distance is clamped to zero, so it cannot lift the
                    // exit above the floor.
                    double belowMm = Math.Max(0, candidate.QdcBelowFloorMm);
                    double outZ = candidate.QdcFloorElevationFeet - MmToFeet(belowMm);

                    // Zero elevation together with an invalid level id is taken to mean no floor
                    // level was found, so the drop is measured from the connector point instead.
                    if (Math.Abs(candidate.QdcFloorElevationFeet) < 0.000001 &&
                        candidate.QdcFloorLevelId == ElementId.InvalidElementId)
                    {
                        outZ = basePoint.Z - MmToFeet(Math.Max(SAIDA_RETA_MM, candidate.QdcBelowFloorMm));
                    }

                    return new XYZ(basePoint.X, basePoint.Y, outZ);
                }

                // 2. Painéis: aplica offset manual em mm
                if (ShouldUseExitStub(candidate.Owner) &&
                    Math.Abs(candidate.PanelManualOffsetMm) > 0.001)
                {
                    XYZ manualDir = GetPanelManualDirection(candidate);

                    // An unusable manual direction falls through to the default stub below.
                    if (manualDir != null && manualDir.GetLength() > 0.0001)
                    {
                        return basePoint + manualDir.Normalize() * MmToFeet(Math.Abs(candidate.PanelManualOffsetMm));
                    }
                }

                // A stub left at zero or below falls back to 300 mm.
                double stubMm = candidate.ExitStubLengthMm > 0.001 ? candidate.ExitStubLengthMm : 300.0; // 300mm padrão caso não especificado
                return basePoint + GetOutwardConnectorDirection(candidate) * MmToFeet(stubMm);
            }
            catch
            {
                return basePoint;
            }
        }

        /// <summary>
        /// Gives the direction for a manual panel offset, starting from the panel's view-up vector
        /// or global Y. The direction is flipped once for a below-floor preference and once for a
        /// negative offset, so both together restore the original. Example: view-up (0,1,0),
        /// Inferior and offset -50 mm give (0,1,0).
        /// </summary>
        private static XYZ GetPanelManualDirection(ConnectionCandidate candidate)
        {
            XYZ viewUp = XYZ.BasisY;

            try
            {
                if (candidate != null &&
                    candidate.PanelViewUpDirection != null &&
                    candidate.PanelViewUpDirection.GetLength() > 0.0001)
                {
                    viewUp = candidate.PanelViewUpDirection.Normalize();
                }
            }
            catch
            {
                viewUp = XYZ.BasisY;
            }

            try
            {
                if (candidate == null)
                    return viewUp;

                if (candidate.QdcPreference == QdcExitPreference.Inferior)
                    viewUp = viewUp.Negate();

                // valor negativo. INVERTE a direção em qualquer vista.
                if (candidate.PanelManualOffsetMm < 0)
                    viewUp = viewUp.Negate();

                return viewUp;
            }
            catch
            {
                return viewUp;
            }
        }

        private static XYZ GetViewUpDirection(View activeView)
        {
            // A missing or zero-length up direction, or an exception, gives global Y.
            try
            {
                if (activeView != null &&
                    activeView.UpDirection != null &&
                    activeView.UpDirection.GetLength() > 0.0001)
                {
                    return activeView.UpDirection.Normalize();
                }
            }
            catch { }

            return XYZ.BasisY;
        }
        private static XYZ GetOutwardConnectorDirection(ConnectionCandidate candidate)
        {
            // Vertical is the default whenever the connector, its point, or all the geometry below
            // is unavailable.
            XYZ fallback = XYZ.BasisZ;

            try
            {
                if (candidate == null || candidate.Connector == null || candidate.Point == null)
                    return fallback;

                XYZ point = candidate.Point;

                // Direção do centro do equipamento até o ponto do conector.
                XYZ center = GetBoundingBoxCenter(candidate.Owner);
                XYZ centerToPoint = null;
                // A connector at the bounding box centre gives no direction from the centre.
                if (center != null && point.DistanceTo(center) > 0.0001)
                {
                    centerToPoint = (point - center).Normalize();
                }

                // Normal do conector.
                XYZ connectorZ = null;
                // A connector whose coordinate system throws is left with no normal, and the code
                // falls back to the centre direction.
                try { connectorZ = candidate.Connector.CoordinateSystem.BasisZ.Normalize(); } catch { }

                // LUMINÁRIAS: mantêm a normal da face (BasisZ) quando ela tem componente horizontal.
                // Se a face apontar somente para cima/baixo, usa a direção saindo do centro da luminária.
                if (IsLightingElement(candidate.Owner) && connectorZ != null)
                {
                    // Lighting keeps its face normal when that normal has any plan component. A
                    // purely vertical normal is replaced by the horizontal centre-to-connector
                    // direction when one exists.
                    XYZ connectorHorizontal = new XYZ(connectorZ.X, connectorZ.Y, 0.0);
                    if (connectorHorizontal.GetLength() > 0.0001)
                        return connectorZ;

                    if (centerToPoint != null && new XYZ(centerToPoint.X, centerToPoint.Y, 0.0).GetLength() > 0.0001)
                        return centerToPoint;

                    return connectorZ;
                }

                // The normal is flipped when it points back toward the equipment centre, so the
                // result always faces away from the body.
                if (centerToPoint != null && connectorZ != null)
                {
                    // Se o conector aponta para fora, usa a sua normal. Caso contrario inverte.
                    if (connectorZ.DotProduct(centerToPoint) >= 0)
                        return connectorZ;

                    return connectorZ.Negate();
                }

                if (centerToPoint != null)
                    return centerToPoint;

                if (connectorZ != null)
                    return connectorZ;
            }
            catch { }

            return fallback;
        }

        /// <summary>
        /// Builds a route with one horizontal corner at the start elevation along the larger plan
        /// axis first, then a vertical leg at the end. When X and Y are both within 20 mm, only the
        /// vertical leg is kept. Example: start (0,0,0), end (5,8,1) gives (0,8,0),(5,8,0),(5,8,1).
        /// The extra points that repeat end are removed by the final pass.
        /// </summary>
        private static List<XYZ> BuildOrthogonalRoute(XYZ start, XYZ end)
        {
            List<XYZ> pts = new List<XYZ>();
            pts.Add(start);

            double dx = Math.Abs(end.X - start.X);
            double dy = Math.Abs(end.Y - start.Y);
            double dz = Math.Abs(end.Z - start.Z);
            double tol = MmToFeet(20); // tolerância: 20 mm

            // Mesmo XY, apenas Z diferente.
            if (dx < tol && dy < tol)
            {
                if (dz >= tol)
                    pts.Add(new XYZ(start.X, start.Y, end.Z));
                pts.Add(end);
                return RemoveDuplicateRoutePoints(pts);
            }

            if (dx >= dy)
            {
                XYZ p1 = new XYZ(end.X, start.Y, start.Z);
                XYZ p2 = new XYZ(end.X, end.Y, start.Z);
                pts.Add(p1);
                pts.Add(p2);
                if (dz >= tol)
                    pts.Add(new XYZ(end.X, end.Y, end.Z));
            }
            else
            {
                XYZ p1 = new XYZ(start.X, end.Y, start.Z);
                XYZ p2 = new XYZ(end.X, end.Y, start.Z);
                pts.Add(p1);
                pts.Add(p2);
                if (dz >= tol)
                    pts.Add(new XYZ(end.X, end.Y, end.Z));
            }

            pts.Add(end);
            return RemoveDuplicateRoutePoints(pts);
        }

        private static List<XYZ> RemoveDuplicateRoutePoints(List<XYZ> pts)
        {
            List<XYZ> result = new List<XYZ>();
            double tol = MmToFeet(20);

            // Null points are skipped, and a point closer than 20 mm to the last kept point is
            // dropped, so conduits shorter than 20 mm are never requested; the final point always
            // ends the route, taking the place of the last kept point when too close to it.
            foreach (XYZ p in pts)
            {
                if (p == null) continue;

                if (result.Count == 0)
                {
                    result.Add(p);
                    continue;
                }

                if (result.Last().DistanceTo(p) >= tol)
                    result.Add(p);
            }

            // Only a result with more than one point can have its last point replaced, so a route
            // that collapses to one point keeps the start. Example: with A, B and C, where C is 10
            // mm from B, the loop drops C and then B is overwritten by C.
            XYZ finalPoint = pts.LastOrDefault(x => x != null);
            if (finalPoint != null && result.Count > 1 && !ReferenceEquals(result.Last(), finalPoint))
                result[result.Count - 1] = finalPoint;

            return result;
        }

        /// <summary>
        /// Joins each conduit to the next one in list order, so the list must follow the route. ok
        /// and fail count pairs, and a pair that is already joined counts as ok.
        /// </summary>
        private static void ConnectConduitSegmentsWithElbows(
            Document doc,
            List<Conduit> conduits,
            out int ok,
            out int fail)
        {
            ok = 0;
            fail = 0;

            if (conduits == null || conduits.Count < 2)
                return;

            // Regenerating first makes the locations and connectors of newly created conduits up
            // to date before they are read.
            doc.Regenerate();

            for (int i = 0; i < conduits.Count - 1; i++)
            {
                Conduit c1 = conduits[i];
                Conduit c2 = conduits[i + 1];

                try
                {
                    // The joint is the midpoint of the closest pair of end points. Each conduit's
                    // connector nearest that joint is used.
                    XYZ shared = GetConduitEndPointShared(c1, c2);
                    Connector conn1 = GetNearestConnector(c1, shared);
                    Connector conn2 = GetNearestConnector(c2, shared);

                    if (conn1 == null || conn2 == null)
                    {
                        fail++;
                        continue;
                    }

                    // Já conectados? Conta como sucesso.
                    if (AreConnectorsAlreadyConnected(conn1, conn2))
                    {
                        ok++;
                        continue;
                    }

                    // Tenta criar a curva (cotovelo) entre os conectores.
                    try
                    {
                        // An elbow is tried first. If it throws, the connectors are linked
                        // directly, which gives a connection without a fitting.
                        doc.Create.NewElbowFitting(conn1, conn2);
                        ok++;
                    }
                    catch
                    {
                        // Fallback: conecta conectores mais próximos diretamente.
                        try
                        {
                            conn1.ConnectTo(conn2);
                            ok++;
                        }
                        catch
                        {
                            fail++;
                        }
                    }
                }
                catch
                {
                    fail++;
                }
            }
        }

        /// <summary>
        /// Compares all four end-point pairs and returns the midpoint of the closest pair; the
        /// first pair wins a tie. It returns null when either conduit has no location curve.
        /// </summary>
        private static XYZ GetConduitEndPointShared(
            Conduit a,
            Conduit b)
        {
            List<XYZ> apts = GetConduitEndPoints(a);
            List<XYZ> bpts = GetConduitEndPoints(b);

            XYZ shared = null;
            double best = double.MaxValue;

            foreach (XYZ pa in apts)
            {
                foreach (XYZ pb in bpts)
                {
                    double d = pa.DistanceTo(pb);
                    if (d < best)
                    {
                        best = d;
                        shared = new XYZ(
                            (pa.X + pb.X) / 2.0,
                            (pa.Y + pb.Y) / 2.0,
                            (pa.Z + pb.Z) / 2.0);
                    }
                }
            }

            return shared;
        }

        /// <summary>
        /// Gives either both curve end points or an empty list; there is never a single point.
        /// </summary>
        private static List<XYZ> GetConduitEndPoints(Conduit conduit)
        {
            List<XYZ> pts = new List<XYZ>();

            try
            {
                LocationCurve lc = conduit.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    pts.Add(lc.Curve.GetEndPoint(0));
                    pts.Add(lc.Curve.GetEndPoint(1));
                }
            }
            catch { }

            return pts;
        }

        /// <summary>
        /// Connects an equipment connector to the conduit connector nearest nearPoint. Non-conduit
        /// connectors are refused, and so is a connector already linked to a different conduit.
        /// Success is reported only when the link passes IsPhysicalConduitConnectionValid, so a
        /// connection that is already there still has to meet the 5 mm check.
        /// </summary>
        private static bool TryConnectElementToConduit(
            Connector elementConnector,
            Conduit conduit,
            XYZ nearPoint)
        {
            if (elementConnector == null || conduit == null || nearPoint == null)
                return false;

            try
            {
                // Só conecta a conectores de conduíte.
                if (!IsConduitLikeConnector(elementConnector)) return false;

                Connector conduitConnector = GetNearestConnector(conduit, nearPoint);
                if (conduitConnector == null) return false;

                if (!AreConnectorsAlreadyConnected(elementConnector, conduitConnector))
                {
                    // An owner-less conduit connector passes an invalid id, so any existing
                    // conduit link counts as occupied.
                    ElementId targetId = conduitConnector.Owner != null
                        ? conduitConnector.Owner.Id
                        : ElementId.InvalidElementId;

                    if (IsConnectorOccupiedByOtherConduit(elementConnector, targetId))
                        return false;

                    elementConnector.ConnectTo(conduitConnector);
                }

                // Confirma que a conexão realmente aconteceu — chegou até o conector exato.
                return IsPhysicalConduitConnectionValid(elementConnector, conduitConnector);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A connection counts only when the element connector is conduit-like, is linked to the
        /// conduit's owner, and the two origins are within 5 mm of each other.
        /// </summary>
        private static bool IsPhysicalConduitConnectionValid(
            Connector elementConnector,
            Connector conduitConnector)
        {
            try
            {
                if (elementConnector == null || conduitConnector == null)
                    return false;

                if (!IsConduitLikeConnector(elementConnector))
                    return false;

                if (!AreConnectorsAlreadyConnected(elementConnector, conduitConnector))
                    return false;

                return elementConnector.Origin.DistanceTo(conduitConnector.Origin) <= MmToFeet(5);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches on owner id, so a link from a to any connector of b's owner counts, not just b
        /// itself.
        /// </summary>
        private static bool AreConnectorsAlreadyConnected(
            Connector a,
            Connector b)
        {
            try
            {
                if (a == null || b == null)
                    return false;

                ConnectorSet refs = a.AllRefs;
                if (refs == null)
                    return false;

                foreach (Connector r in refs)
                {
                    if (r != null &&
                        r.Owner != null &&
                        b.Owner != null &&
                        r.Owner.Id == b.Owner.Id)
                    {
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Sorts connectors by distance to point; a connector whose Origin throws ranks last, and
        /// ties keep GetConnectors order.
        /// </summary>
        private static Connector GetNearestConnector(Element e, XYZ point)
        {
            if (e == null || point == null) return null;

            List<Connector> conns = GetConnectors(e);
            if (conns.Count == 0) return null;

            return conns
                .OrderBy(c =>
                {
                    try { return c.Origin.DistanceTo(point); }
                    catch { return double.MaxValue; }
                })
                .FirstOrDefault();
        }

        /// <summary>
        /// The diameter is given in millimetres and converted; a missing or read-only parameter is
        /// left as it is, and exceptions are ignored.
        /// </summary>
        private static void SetConduitDiameter(Conduit conduit, double diameterMm)
        {
            try
            {
                Parameter p = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                if (p != null && !p.IsReadOnly)
                    p.Set(MmToFeet(diameterMm));
            }
            catch { }
        }
    }
}
