/*
 * Chooses which physical connectors of panels, switches or outlets and lighting fixtures a conduit
 * should attach to, and builds a simple orthogonal point route from a switch or outlet to a
 * lighting fixture. The Prefer… filters narrow a candidate list to a subset: the lowest or highest
 * Z cluster, the downward- or upward-facing connectors, or the straight side connectors. The two
 * penalty methods instead return a cost that grows with a connector's distance from the preferred
 * face. Both kinds rely on GetConnectorDirectionZ and GetPhysicalConnectorZRange. Every method
 * wraps its body in a catch that falls back to the input list, zero, false, null or no change, so
 * a failing rule leaves the caller's choice as it was.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        /// <summary>
        /// For a panel element, narrows the candidates to its bottom connectors. The direction test
        /// runs first: connectors facing down win even when a parametric top connector sits lower
        /// in absolute Z. Only if that test does not decide does the lowest Z cluster apply.
        /// </summary>
        private static List<ConnectionCandidate> PreferBottomPhysicalConnectorForPanelInferior(List<ConnectionCandidate> candidates, Element panelElement)
        {
            try
            {
                // Never returns null: a null input becomes an empty list.
                if (candidates == null || candidates.Count == 0)
                    return candidates ?? new List<ConnectionCandidate>();

                // The rule applies only to panels for which ShouldUseExitStub holds; any other
                // element keeps the full list.
                if (panelElement == null || !ShouldUseExitStub(panelElement))
                    return candidates;

                // Only the panel's own real conduit-like connectors are ranked, and virtual device
                // exits are excluded. When a subset is returned, candidates owned by other
                // elements are dropped from it.
                var panelCandidates = candidates.Where(c =>
                    c != null &&
                    c.Owner != null &&
                    c.Owner.Id == panelElement.Id &&
                    c.Connector != null &&
                    c.IsConduitLikeConnector &&
                    c.Point != null &&
                    !c.IsVirtualDeviceExit).ToList();

                // With one or no panel connector there is nothing to choose between, so the
                // original list is kept.
                if (panelCandidates.Count <= 1)
                    return candidates;

                // Example: connectors with direction Z of -1.0, -0.95 and +1.0 give a best of
                // -1.0, which is below -0.25. Both -1.0 and -0.95 pass the <= -0.9 cut, and the
                // upward connector is dropped.
                double bestDownDir = panelCandidates.Min(c => GetConnectorDirectionZ(c));
                if (bestDownDir < -0.25)
                {
                    // Entrada de painel deve sair pela parte inferior do quadro, apontando para baixo,
                    // mesmo que o conector superior tenha Z absoluto mais alto pelo posicionamento paramétrico.
                    var lowerFaceOut = panelCandidates.Where(c => GetConnectorDirectionZ(c) <= bestDownDir + 0.1).ToList();
                    if (lowerFaceOut.Count > 0)
                        return lowerFaceOut;
                }

                // Fallback by height: keep the connectors within 35 mm of the lowest one, but only
                // when the connectors span at least 45 mm vertically. Otherwise they count as one
                // level and nothing is filtered.
                double tolZ = MmToFeet(35.0);
                double minZ = panelCandidates.Min(c => c.Point.Z);
                double maxZ = panelCandidates.Max(c => c.Point.Z);

                var bottomCandidates = panelCandidates.Where(c => Math.Abs(c.Point.Z - minZ) <= tolZ).ToList();

                // Se há uma diferença real de altura entre inferior/superior no quadro,
                // preferir o conector inferior para não entrar/sair pelo topo do painel.
                if ((maxZ - minZ) >= MmToFeet(45.0) && bottomCandidates.Count > 0)
                    return bottomCandidates;

                // No direction or height difference was found, so the caller's list is returned
                // unchanged.
                return candidates;
            }
            catch
            {
                return candidates ?? new List<ConnectionCandidate>();
            }
        }

        /// <summary>
        /// Regra geral de saída de dispositivos QDC/Quadro:
        /// carril sai de cima, eletroduto fica embaixo.
        /// Evita que o 2º caminho saia pelo conector superior do mesmo interruptor/tomada.
        /// </summary>
        private static List<ConnectionCandidate> PreferBottomPhysicalConnectorForQdcFloorExit(List<ConnectionCandidate> candidates, Element element, Element other)
        {
            try
            {
                if (candidates == null || candidates.Count == 0)
                    return candidates ?? new List<ConnectionCandidate>();

                // Both elements are needed, because the rule depends on the device being a switch
                // or outlet and on the other end using an exit stub.
                if (element == null || other == null)
                    return candidates;

                if (!IsSwitchOrOutletElement(element) || !ShouldUseExitStub(other))
                    return candidates;

                // Unlike the panel rule, this keeps every real conduit-like connector regardless
                // of owner.
                var deviceCandidates = candidates.Where(c =>
                    c != null &&
                    c.Connector != null &&
                    c.IsConduitLikeConnector &&
                    c.Point != null &&
                    !c.IsVirtualDeviceExit).ToList();

                // Free connectors replace the list only when they are a non-empty strict subset.
                // If all connectors or none are free, the whole set stays, so the rule never
                // empties the list.
                var freeDeviceCandidates = PreferFreeConnectors(deviceCandidates);
                if (freeDeviceCandidates != null && freeDeviceCandidates.Count > 0 && freeDeviceCandidates.Count < deviceCandidates.Count)
                    deviceCandidates = freeDeviceCandidates;

                // A single remaining connector is returned directly, even if it came from the
                // free-connector filter. An empty set falls back to the original candidates.
                if (deviceCandidates.Count <= 1)
                    return deviceCandidates.Count == 1 ? deviceCandidates : candidates;

                // The order is the reverse of the panel rule: height clustering wins first here,
                // and the downward-direction test is used only when the connectors lie within 45
                // mm of each other.
                double tolZ = MmToFeet(35.0);
                double minZ = deviceCandidates.Min(c => c.Point.Z);
                double maxZ = deviceCandidates.Max(c => c.Point.Z);
                double deltaZ = maxZ - minZ;
                var lowClusterByZ = deviceCandidates.Where(c => Math.Abs(c.Point.Z - minZ) <= tolZ).ToList();

                // Só aplica o filtro estrito quando o dispositivo realmente tem saída inferior/superior físicas.
                if (deltaZ >= MmToFeet(45.0) && lowClusterByZ.Count > 0)
                    return lowClusterByZ;

                double bestDownDir = deviceCandidates.Min(c => GetConnectorDirectionZ(c));
                if (bestDownDir < -0.25)
                {
                    var lowerFaceOut = deviceCandidates.Where(c => GetConnectorDirectionZ(c) <= bestDownDir + 0.1).ToList();
                    if (lowerFaceOut.Count > 0)
                        return lowerFaceOut;
                }

                return candidates;
            }
            catch
            {
                return candidates ?? new List<ConnectionCandidate>();
            }
        }

        /// <summary>
        /// Returns a cost for routing a switch or outlet toward an exit-stub element from this
        /// connector. Higher connectors cost more, downward-facing ones get a discount, and virtual
        /// exits get a fixed cost above any physical connector's. The method returns 0 when the
        /// rule does not apply.
        /// </summary>
        private static double GetBottomExitPreferencePenaltyForQdcFloorExit(ConnectionCandidate candidate, ConnectionCandidate other)
        {
            try
            {
                if (candidate == null || other == null || candidate.Owner == null || other.Owner == null || candidate.Point == null)
                    return 0.0;

                if (!IsSwitchOrOutletElement(candidate.Owner) || !ShouldUseExitStub(other.Owner))
                    return 0.0;

                // The fixed virtual cost of 120000 mm is well below the 220000 mm maximum height
                // weight. A physical connector at the top therefore still costs more than a
                // virtual exit.
                if (candidate.IsVirtualDeviceExit)
                    return MmToFeet(120000.0); // saída virtual não deve passar antes de um conector físico de baixo.

                double topZ;
                double bottomZ;
                GetPhysicalConnectorZRange(candidate.Owner, out bottomZ, out topZ);
                // A span floor of 50 mm avoids dividing by zero when all connectors share one
                // height. Example: a single connector has a span of 0, which becomes 50 mm; its
                // height above the bottom is 0, so the height penalty is 0.
                double rangeZ = Math.Max(MmToFeet(50.0), topZ - bottomZ);
                double heightFromBottom = Math.Max(0.0, candidate.Point.Z - bottomZ);
                double normalizedHeight = heightFromBottom / rangeZ; // 0 = inferior, 1 = superior

                // Peso forte: quanto mais alto o conector físico está, maior a penalidade.
                double penalty = normalizedHeight * MmToFeet(220000.0);

                // Se, mesmo assim, o conector aponta claramente para baixo, reduz a penalidade.
                double dirZ = GetConnectorDirectionZ(candidate);
                // Example: for a connector at the top of the range facing straight down (dirZ -1),
                // the cost is 220000 - 25000 - 3000 = 192000 mm. The same connector facing
                // sideways costs 217000 mm.
                if (dirZ < -0.25)
                    penalty -= MmToFeet(25000.0) * Math.Min(1.0, Math.Abs(dirZ));

                // Leve preferência geral para conectores elétricos/condulete, sem relaxar a subida/descida.
                if (candidate.IsConduitLikeConnector)
                    penalty -= MmToFeet(3000.0);

                return penalty;
            }
            catch
            {
                return 0.0;
            }
        }

        // Iluminação rígida retangular: para interruptor/tomada, a área extra pertence ao vínculo da luminária.
        // Esta regra NÃO é geral; apenas prefere o conector lateral da luminária que está mais alinhado em linha reta.
        private static List<ConnectionCandidate> PreferStraightLightingConnectorForRigidCondulete(List<ConnectionCandidate> candidates, Element lightingElement, Element otherElement)
        {
            // For a lighting fixture connected to a rigid condulete element, keeps the fixture's
            // straight side connectors, ordered nearest first to the other element's bounding-box
            // centre.
            try
            {
                if (candidates == null || candidates.Count == 0)
                    return candidates ?? new List<ConnectionCandidate>();

                if (!IsLightingElement(lightingElement) || !IsRigidConduleteElement(otherElement))
                    return candidates;

                var elecCandidates = candidates.Where(c =>
                    c != null &&
                    c.Connector != null &&
                    c.IsConduitLikeConnector &&
                    c.Point != null &&
                    !c.IsVirtualDeviceExit).ToList();

                if (elecCandidates.Count == 0)
                    return candidates;

                var freeConnectors = PreferFreeConnectors(elecCandidates);
                if (freeConnectors != null && freeConnectors.Count > 0 && freeConnectors.Count < elecCandidates.Count)
                    elecCandidates = freeConnectors;

                // When no bounding-box centre is available, the distance falls back to the
                // candidate's own point and becomes 0. That leaves those candidates in their
                // existing order.
                var straightCandidates = elecCandidates
                    .Where(c => IsStraightLightingConnectorForRigidCondulete(c))
                    .OrderBy(c => c.Point.DistanceTo(GetBoundingBoxCenter(otherElement) ?? c.Point))
                    .ToList();

                if (straightCandidates.Count > 0)
                    return straightCandidates;

                // No straight connector was found, so the filtered physical (and possibly
                // free-only) connectors are returned instead of the raw list.
                return elecCandidates.Count > 0 ? elecCandidates : candidates;
            }
            catch
            {
                return candidates ?? new List<ConnectionCandidate>();
            }
        }

        /// <summary>
        /// A connector counts as straight when its outward direction, flattened onto the horizontal
        /// plane, lies within about 20 degrees of the X or Y axis (cos 20° is about 0.94).
        /// </summary>
        private static bool IsStraightLightingConnectorForRigidCondulete(ConnectionCandidate candidate)
        {
            try
            {
                if (candidate == null || candidate.Connector == null || candidate.Point == null || !candidate.IsConduitLikeConnector)
                    return false;

                XYZ dir = GetOutwardConnectorDirection(candidate);
                if (dir == null || dir.GetLength() < 0.0001)
                    return false;

                // Linha reta da própria luminária = lateral horizontal apontando para X+/X- ou Y+/Y-.
                // Diagonal, para cima/baixo ou guia de montagem inferior não completam o eletroduto.
                var flat = new XYZ(dir.X, dir.Y, 0);
                // A purely vertical axis has no horizontal part and is rejected here.
                if (flat.GetLength() < 0.0001)
                    return false;

                flat = flat.Normalize();
                // Example: the outward direction (0.7, 0, 0.7) flattens to (1, 0, 0) and passes.
                // The direction (0.7, 0.7, 0) flattens to about 0.707 on each axis and is rejected
                // as diagonal.
                return Math.Max(Math.Abs(flat.X), Math.Abs(flat.Y)) >= 0.94;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Regra geral de iluminação: interruptor/tomada e luminária devem sair pela parte superior.
        /// O carril de iluminação fica embaixo; o eletroduto entre eles sai do maior conector físico possível.
        /// </summary>
        private static List<ConnectionCandidate> PreferTopPhysicalConnectorForSwitchOutletLighting(List<ConnectionCandidate> candidates, Element element, Element other)
        {
            // Mirror of the QDC floor-exit rule for a switch or outlet wired to a lighting
            // fixture. It prefers the highest Z cluster first, then the most upward-facing
            // connectors.
            try
            {
                if (candidates == null || candidates.Count == 0)
                    return candidates ?? new List<ConnectionCandidate>();

                if (element == null || other == null)
                    return candidates;

                if (!IsSwitchOrOutletElement(element) || !IsLightingElement(other))
                    return candidates;

                var physicalCandidates = candidates.Where(c =>
                    c != null &&
                    c.Connector != null &&
                    c.IsConduitLikeConnector &&
                    c.Point != null &&
                    !c.IsVirtualDeviceExit).ToList();

                // Preferir conectores ainda livres. Na dupla tomada, se já existe 1 eletroduto
                // conectado no conector superior, o 2º caminho deve sair pelo outro conector.
                var freeConnectors = PreferFreeConnectors(physicalCandidates);
                if (freeConnectors != null && freeConnectors.Count > 0 && freeConnectors.Count < physicalCandidates.Count)
                    physicalCandidates = freeConnectors;

                // As in the floor-exit rule, a single remaining connector is returned, and an
                // empty set falls back to the original candidates.
                if (physicalCandidates.Count <= 1)
                    return physicalCandidates.Count == 1 ? physicalCandidates : candidates;

                double tolZ = MmToFeet(35.0);
                double minZ = physicalCandidates.Min(c => c.Point.Z);
                double maxZ = physicalCandidates.Max(c => c.Point.Z);
                double deltaZ = maxZ - minZ;
                // The cluster is measured down from the highest connector. Example: connectors at
                // 300, 320 and 500 mm span 200 mm, which is at least 45 mm, so only the 500 mm
                // connector is kept.
                var topClusterByZ = physicalCandidates.Where(c => Math.Abs(maxZ - c.Point.Z) <= tolZ).ToList();

                if (deltaZ >= MmToFeet(45.0) && topClusterByZ.Count > 0)
                    return topClusterByZ;

                // Example: direction Z values of 0.9 and 0.85 give a best of 0.9, and both values
                // are at least 0.8, so both are kept. If no direction Z exceeds 0.25, the list is
                // not narrowed.
                double bestDirZ = physicalCandidates.Max(c => GetConnectorDirectionZ(c));
                if (bestDirZ > 0.25)
                {
                    var topFaceOut = physicalCandidates.Where(c => GetConnectorDirectionZ(c) >= bestDirZ - 0.1).ToList();
                    if (topFaceOut.Count > 0)
                        return topFaceOut;
                }

                return candidates;
            }
            catch
            {
                return candidates ?? new List<ConnectionCandidate>();
            }
        }

        /// <summary>
        /// Gives the vertical extent of the element's conduit-like connector origins. It falls back
        /// to the element's bounding box when there are none, and leaves both values at 0 if both
        /// sources fail.
        /// </summary>
        private static void GetPhysicalConnectorZRange(Element element, out double bottomZ, out double topZ)
        {
            bottomZ = 0;
            topZ = 0;
            try
            {
                // Uses the element's own connectors, not the candidate list, so the range covers
                // every physical connector of the element, including ones that were already
                // filtered out.
                var pts = GetConnectors(element)
                    .Where(c => c != null && IsConduitLikeConnector(c))
                    .Select(c => c.Origin)
                    .Where(pt => pt != null)
                    .ToList();

                if (pts.Count > 0)
                {
                    bottomZ = pts.Min(pt => pt.Z);
                    topZ = pts.Max(pt => pt.Z);
                    return;
                }
            }
            catch { }

            // This block is reached only when no connector origin was found or the connector query
            // threw. Min and max are taken explicitly, so swapped bounding-box corners still give
            // bottom <= top.
            try
            {
                var bb = element?.get_BoundingBox(null);
                if (bb != null)
                {
                    bottomZ = Math.Min(bb.Min.Z, bb.Max.Z);
                    topZ = Math.Max(bb.Min.Z, bb.Max.Z);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the Z component of the connector's normalised BasisZ: -1 points straight down
        /// and +1 straight up. Any failure returns 0, which passes neither the -0.25 nor the +0.25
        /// threshold used by the callers.
        /// </summary>
        private static double GetConnectorDirectionZ(ConnectionCandidate candidate)
        {
            try
            {
                if (candidate == null || candidate.Connector == null)
                    return 0;
                var dir = candidate.Connector.CoordinateSystem.BasisZ;
                if (dir == null || dir.GetLength() < 0.0001)
                    return 0;
                dir = dir.Normalize();
                return dir.Z;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Top-exit counterpart of the bottom-exit penalty, used for a switch or outlet facing a
        /// lighting fixture. The cost grows with the distance below the highest physical connector.
        /// </summary>
        private static double GetTopExitPreferencePenaltyForSwitchOutletLighting(ConnectionCandidate candidate, ConnectionCandidate other)
        {
            try
            {
                if (candidate == null || other == null || candidate.Owner == null || other.Owner == null || candidate.Point == null)
                    return 0.0;

                if (!IsSwitchOrOutletElement(candidate.Owner) || !IsLightingElement(other.Owner))
                    return 0.0;

                if (candidate.IsVirtualDeviceExit)
                    return MmToFeet(120000.0); // saída virtual não pode passar antes de conector físico de cima.

                double topZ;
                double bottomZ;
                GetPhysicalConnectorZRange(candidate.Owner, out bottomZ, out topZ);
                double rangeZ = Math.Max(MmToFeet(50.0), topZ - bottomZ);
                // Example: with connectors at 300 and 500 mm, a candidate at 300 mm is 200 mm
                // below the top. The normalised value is 200/200 = 1, giving a penalty of 220000
                // mm before the upward-direction and conduit-like discounts.
                double heightFromTop = Math.Max(0.0, topZ - candidate.Point.Z);
                double normalizedFromTop = heightFromTop / rangeZ; // 0 = topo, 1 = parte inferior

                double penalty = normalizedFromTop * MmToFeet(220000.0);

                double dirZ = GetConnectorDirectionZ(candidate);
                if (dirZ > 0.25)
                    penalty -= MmToFeet(25000.0) * Math.Min(1.0, dirZ);

                if (candidate.IsConduitLikeConnector)
                    penalty -= MmToFeet(3000.0);

                return penalty;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Builds the device-to-fixture point list in device-first order. It returns null when the
        /// pair is not a switch or outlet with a lighting fixture, or on failure. The list is
        /// reversed at the end so that it always starts at a's point.
        /// </summary>
        private static List<XYZ> BuildSwitchOrOutletToLightingRoute(ConnectionCandidate a, ConnectionCandidate b)
        {
            try
            {
                if (a == null || b == null || a.Point == null || b.Point == null)
                    return null;

                bool aIsSwitchOrOutlet = IsSwitchOrOutletElement(a.Owner);
                bool bIsSwitchOrOutlet = IsSwitchOrOutletElement(b.Owner);
                bool aIsLighting = IsLightingElement(a.Owner);
                bool bIsLighting = IsLightingElement(b.Owner);

                if (!((aIsSwitchOrOutlet && bIsLighting) || (aIsLighting && bIsSwitchOrOutlet)))
                    return null;

                var deviceCandidate = aIsSwitchOrOutlet ? a : b;
                var lightingCandidate = aIsLighting ? a : b;

                bool deviceIsA = aIsSwitchOrOutlet;
                var devicePoint = deviceCandidate.Point;
                var lightingPoint = lightingCandidate.Point;
                if (devicePoint == null || lightingPoint == null)
                    return null;

                // All horizontal legs run at the lighting connector's height. The only vertical
                // leg is the one at the device end.
                double outletZ = lightingPoint.Z;

                // Da saída da tomada/interruptor, no máximo 650 mm de saída reta.
                // Se a tomada está próxima do eixo de uma parede, a curva pode ocorrer no eixo
                // da parede para a segunda perna até a luminária também ficar coerente.
                double minLegMm = 20.0;
                double minLeg = MmToFeet(minLegMm);
                // The wall anchor is the device point projected onto its host wall's centreline.
                // It is discarded when it lies farther than SAIDA_RETA_CONDULETE_RIGIDO_MM from
                // the device horizontally, so the route then rises directly above the device.
                XYZ wallAnchor = GetWallCenterlineAnchorForDevice(deviceCandidate.Owner, devicePoint);
                if (wallAnchor != null)
                {
                    double wallAnchorDist = new XYZ(wallAnchor.X, wallAnchor.Y, devicePoint.Z).DistanceTo(devicePoint);
                    if (wallAnchorDist > MmToFeet(SAIDA_RETA_CONDULETE_RIGIDO_MM))
                        wallAnchor = null;
                }

                XYZ entryPointAtDeviceZ = (wallAnchor != null)
                    ? new XYZ(wallAnchor.X, wallAnchor.Y, devicePoint.Z)
                    : devicePoint;

                // The vertical leg ends here: above or below the anchor, or the device itself, at
                // the fixture's height.
                var entryPoint = new XYZ(entryPointAtDeviceZ.X, entryPointAtDeviceZ.Y, outletZ);

                // The exit point is flattened to the fixture height for the horizontal leg. The
                // unflattened point and the lighting connector itself are appended afterwards,
                // each only if it is at least 20 mm from the previous point.
                XYZ lightingExitPoint = GetShortestRouteExitPoint(lightingCandidate, !deviceIsA) ?? lightingPoint;
                XYZ lightingExit = new XYZ(lightingExitPoint.X, lightingExitPoint.Y, outletZ);

                var pts = new List<XYZ>();
                AddRoutePointIfValid(pts, devicePoint);

                // Points closer than 20 mm to the previous one are skipped, so that tiny legs do
                // not produce extra elbows.
                if (devicePoint.DistanceTo(entryPointAtDeviceZ) >= minLeg)
                    AddRoutePointIfValid(pts, entryPointAtDeviceZ);

                if (pts.Last().DistanceTo(entryPoint) >= minLeg)
                    AddRoutePointIfValid(pts, entryPoint);

                // Caminho recto entre a curva após 650 mm e a saída da luminária.
                // Se estão alinhados, o conduite vai direto; se não estão, usa rota simples em L/Z.
                AddOrthogonalSimpleRoute(pts, entryPoint, lightingExit);

                if (pts.Last().DistanceTo(lightingExitPoint) >= minLeg)
                    AddRoutePointIfValid(pts, lightingExitPoint);

                if (lightingExitPoint.DistanceTo(lightingPoint) >= minLeg)
                    AddRoutePointIfValid(pts, lightingPoint);

                // Duplicates are removed before collinear points so that zero-length segments do
                // not disturb the direction test. Duplicates are removed again after reversal.
                var clean = RemoveColinearRoutePoints(RemoveDuplicateRoutePoints(pts));
                if (!deviceIsA)
                    clean.Reverse();

                return RemoveDuplicateRoutePoints(clean);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Projects the device point onto the centreline of the wall hosting the device, and
        /// returns the projected X and Y at the device's own height. It returns null for unhosted
        /// or non-wall-hosted devices and for walls without a location curve.
        /// </summary>
        private static XYZ GetWallCenterlineAnchorForDevice(Element deviceElement, XYZ devicePoint)
        {
            try
            {
                if (deviceElement == null || devicePoint == null)
                    return null;

                var fi = deviceElement as FamilyInstance;
                if (fi == null)
                    return null;

                var wall = fi.Host as Wall;
                if (wall == null)
                    return null;

                var wallLoc = wall.Location as LocationCurve;
                if (wallLoc == null || wallLoc.Curve == null)
                    return null;

                var curve = wallLoc.Curve;
                // The point is moved to the curve's normalised midpoint height before projecting,
                // so it lies in the curve's plane. If evaluation fails, the device height is used
                // instead.
                double z = 0.0;
                try { z = curve.Evaluate(0.5, true).Z; }
                catch { z = devicePoint.Z; }

                var pt = new XYZ(devicePoint.X, devicePoint.Y, z);
                var res = curve.Project(pt);
                if (res == null || res.XYZPoint == null)
                    return null;

                return new XYZ(res.XYZPoint.X, res.XYZPoint.Y, devicePoint.Z);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Appends an L-shaped or straight horizontal path to the route. The corner is measured
        /// from the route's current last point; from is used only when the list is empty, and is
        /// not added to it.
        /// </summary>
        private static void AddOrthogonalSimpleRoute(List<XYZ> pts, XYZ from, XYZ to)
        {
            try
            {
                if (pts == null || from == null || to == null)
                    return;

                double minLeg = MmToFeet(20.0);
                XYZ last = pts.Count > 0 ? pts.Last() : from;
                double dx = Math.Abs(to.X - last.X);
                double dy = Math.Abs(to.Y - last.Y);

                // Trechos alinhados ou quase alinhados não precisam de cotovelo.
                if (dx < minLeg || dy < minLeg)
                {
                    AddRoutePointIfValid(pts, to);
                    return;
                }

                // Prefere o lado maior primeiro, preservando pequenos ajustes do lado menor.
                // Exemplo: luminária vai para a direita/abaixo => tomada sobe/vai para a direita antes de virar.
                XYZ firstTenta = new XYZ(to.X, last.Y, last.Z);
                XYZ firstVertTenta = new XYZ(last.X, to.Y, last.Z);
                // Example: from last (0, 0) to (10, 3), dx = 10 is at least dy = 3, so the corner
                // is (10, 0) at the last point's Z. The path then turns to (10, 3).
                XYZ firstPoint = (dx >= dy) ? firstTenta : firstVertTenta;

                AddRoutePointIfValid(pts, firstPoint);
                AddRoutePointIfValid(pts, to);
            }
            catch { }
        }

        /// <summary>
        /// Repeatedly removes inner points whose adjacent segment is 5 mm or shorter, or whose two
        /// segments are parallel or opposite (absolute cosine of at least 0.999). The first and
        /// last points are never removed.
        /// </summary>
        private static List<XYZ> RemoveColinearRoutePoints(List<XYZ> route)
        {
            try
            {
                if (route == null || route.Count < 3)
                    return route;

                var result = new List<XYZ>(route);
                double tol = MmToFeet(5.0);
                bool again = true;

                while (again && result.Count >= 3)
                {
                    again = false;

                    // The loop starts at 1 and stops before the last index, so only interior
                    // points are tested as the middle of a triple.
                    for (int i = 1; i < result.Count - 1; i++)
                    {
                        var a = result[i - 1];
                        var b = result[i];
                        var c = result[i + 1];
                        if (a == null || b == null || c == null)
                            continue;

                        var v1 = b - a;
                        var v2 = c - b;

                        bool tooShort = v1.GetLength() <= tol || v2.GetLength() <= tol;
                        bool colinear = !tooShort && Math.Abs(v1.Normalize().DotProduct(v2.Normalize())) >= 0.999;

                        if (tooShort || colinear)
                        {
                            result.RemoveAt(i);
                            again = true;
                            // After each removal the scan restarts from the beginning, because
                            // removing a point changes the neighbours of the points before and
                            // after it.
                            break;
                        }
                    }
                }

                return result;
            }
            catch
            {
                return route;
            }
        }
    }
}
