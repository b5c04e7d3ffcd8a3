/*
 * Picks the pair of connection points that a conduit run between two elements should join, and
 * supplies the wall-box rules and route geometry used for switch, outlet and condulete runs.
 * TryGetBestConnectionPair gathers candidate points for both elements and narrows them with
 * filters and preference passes. Which passes run depends on the panel exit preference,
 * direct-from-panel mode, device floor mode and the element categories. It then scores every
 * remaining pair by distance plus penalties and keeps the lowest. The high/low rules reshape the
 * candidate lists for wall boxes at different heights and set ForceFlexWallBoxHighLowRoute, which
 * the two forced-route predicates check before BuildFlexWallBoxForcedRoute draws a straight or
 * single-corner path; the height and plan reference helpers feed both rules, and most helpers
 * catch every exception and fall back to an unchanged or zero result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        /// <summary>
        /// Returns true when a pair was found, with bestA on element a and bestB on element b.
        /// proximoNaSequencia is the element after b in the sequence and is read only by the
        /// lookahead case. conectoresUsadosNestaSelecao identifies connectors already used in the
        /// current selection. The returned candidate objects are also written with exit-stub and
        /// panel settings.
        /// </summary>
        private static bool TryGetBestConnectionPair(
            Element a,
            Element b,
            EletrodutoConfig config,
            View activeView,
            HashSet<string> conectoresUsadosNestaSelecao,
            Element proximoNaSequencia,
            out ConnectionCandidate bestA,
            out ConnectionCandidate bestB)
        {
            bestA = null;
            bestB = null;

            // With the bottom panel exit, a metering-to-board pair is solved with the two elements
            // swapped and the lookahead element dropped. The outputs are swapped back, so bestA
            // still belongs to a and bestB to b.
            if (config != null && config.QdcPreference == QdcExitPreference.Inferior && IsMeteringEquipment(a) && IsDistributionBoardEquipment(b))
            {
                ConnectionCandidate qdcSideTemp, meteringSideTemp;
                bool foundReverse = TryGetBestConnectionPair(b, a, config, activeView, conectoresUsadosNestaSelecao, null, out qdcSideTemp, out meteringSideTemp);
                bestA = meteringSideTemp;
                bestB = qdcSideTemp;
                return foundReverse;
            }

            var pointsA = GetCandidateConnectionPoints(a);
            var pointsB = GetCandidateConnectionPoints(b);

            // No candidate on either side means no pair can be formed.
            if (pointsA.Count == 0 || pointsB.Count == 0)
                return false;

            // First narrowing: connectors not yet used in this selection are preferred, then
            // occupied physical connectors are dropped. The same two filters run again near the
            // end, on the lists the preference passes return.
            pointsA = PreferUnusedConnectorsInCurrentSelection(pointsA, conectoresUsadosNestaSelecao);
            pointsB = PreferUnusedConnectorsInCurrentSelection(pointsB, conectoresUsadosNestaSelecao);
            pointsA = FilterOutOccupiedPhysicalConnectors(pointsA);
            pointsB = FilterOutOccupiedPhysicalConnectors(pointsB);

            if (pointsA.Count == 0 || pointsB.Count == 0)
                return false;

            // Top panel exit: elements that take an exit stub are narrowed toward their top
            // physical connector.
            if (config != null && config.QdcPreference == QdcExitPreference.Superior)
            {
                if (ShouldUseExitStub(a))
                    pointsA = PreferTopPhysicalConnectorForPanelSuperior(pointsA, a);
                if (ShouldUseExitStub(b))
                    pointsB = PreferTopPhysicalConnectorForPanelSuperior(pointsB, b);
            }

            // Bottom panel exit: the same elements are narrowed toward their bottom physical
            // connector instead.
            if (config != null && config.QdcPreference == QdcExitPreference.Inferior)
            {
                if (ShouldUseExitStub(a))
                    pointsA = PreferBottomPhysicalConnectorForPanelInferior(pointsA, a);
                if (ShouldUseExitStub(b))
                    pointsB = PreferBottomPhysicalConnectorForPanelInferior(pointsB, b);
            }

            // Direct-from-panel mode acts only when exactly one end takes an exit stub (the XOR).
            // The other end is steered toward its connector facing the route level.
            if (config != null && config.DirectFromPanelMode)
            {
                bool aIsPanelStubEndpoint = ShouldUseExitStub(a);
                bool bIsPanelStubEndpoint = ShouldUseExitStub(b);

                if (aIsPanelStubEndpoint ^ bIsPanelStubEndpoint)
                {
                    // Route level height is the level elevation in feet plus the clearance
                    // converted from millimetres; for example, a level at 10 ft with 300 mm
                    // clearance gives about 10.98 ft.
                    double directRouteLevelZ = config.DirectRouteLevelElevationFeet + MmToFeet(config.DirectRouteClearanceMm);

                    if (!aIsPanelStubEndpoint)
                        pointsA = PreferDeviceConnectorTowardDirectRouteLevel(pointsA, a, directRouteLevelZ);

                    if (!bIsPanelStubEndpoint)
                        pointsB = PreferDeviceConnectorTowardDirectRouteLevel(pointsB, b, directRouteLevelZ);
                }
            }

            // Device floor mode applies only when neither end takes an exit stub.
            bool deviceFloorModeActive = config != null &&
                                        config.DeviceToDeviceFloorMode &&
                                        !ShouldUseExitStub(a) &&
                                        !ShouldUseExitStub(b);

            if (deviceFloorModeActive)
            {
                // The target lies DeviceBelowFloorMm below the floor level, and a negative setting
                // is clamped to zero so the target never rises above the level; for example, level
                // 0 ft with 200 mm gives about −0.66 ft.
                double deviceBelowFloorZ = config.DeviceFloorLevelElevationFeet -
                                           MmToFeet(Math.Max(0.0, config.DeviceBelowFloorMm));

                pointsA = PreferDeviceConnectorTowardDirectRouteLevel(pointsA, a, deviceBelowFloorZ);
                pointsB = PreferDeviceConnectorTowardDirectRouteLevel(pointsB, b, deviceBelowFloorZ);
            }

            // Switch/outlet paired with lighting, in either order, unless floor mode is active.
            bool aAndBAreDeviceEndpoints = !deviceFloorModeActive &&
                                            ((IsSwitchOrOutletElement(a) && IsLightingElement(b)) ||
                                             (IsLightingElement(a) && IsSwitchOrOutletElement(b)));

            // Lookahead applies when a switch/outlet feeds a fixture that is followed by another
            // fixture; the fixture's connectors are then penalised by how much they face that next
            // fixture.
            bool switchOutletToLightingCaseNeedsLookahead =
                IsSwitchOrOutletElement(a) &&
                IsLightingElement(b) &&
                proximoNaSequencia != null &&
                IsLightingElement(proximoNaSequencia);

            // Bottom panel exit with an exit-stub element on one end and a switch/outlet on the
            // other.
            bool qdcToFloorFromBottomHoleCaseActive = config != null &&
                                                      config.QdcPreference == QdcExitPreference.Inferior &&
                                                      ((ShouldUseExitStub(a) && IsSwitchOrOutletElement(b)) ||
                                                       (ShouldUseExitStub(b) && IsSwitchOrOutletElement(a)));

            bool aOrBIsRigidConduleteDevice = false;
            bool manualDetourModeActive = false;

            // Lighting paired with a rigid condulete outside floor mode. The fixture side is
            // narrowed toward its straight connector here, and again after the other passes.
            bool aOrBIsRigidConduletePath = !deviceFloorModeActive &&
                                            ((IsRigidConduleteElement(a) && IsLightingElement(b)) ||
                                             (IsLightingElement(a) && IsRigidConduleteElement(b)));

            if (aOrBIsRigidConduletePath)
            {
                if (IsLightingElement(a))
                    pointsA = PreferStraightLightingConnectorForRigidCondulete(pointsA, a, b);

                if (IsLightingElement(b))
                    pointsB = PreferStraightLightingConnectorForRigidCondulete(pointsB, b, a);
            }

            // The rigid high/low rule runs only for a rigid conduit type between ends that take no
            // exit stub and are not lighting, with at least one end a rigid condulete.
            if (config != null &&
                config.ConduitType != null &&
                IsRigidSelectedConduitType(config.ConduitType) &&
                (IsRigidConduleteElement(a) || IsRigidConduleteElement(b)) &&
                !ShouldUseExitStub(a) &&
                !ShouldUseExitStub(b) &&
                !IsLightingElement(a) &&
                !IsLightingElement(b) &&
                !deviceFloorModeActive)
            {
                // Guia rígido: escolhe as saídas alta/baixa conforme o desnível e a distância em planta.
                ApplyRigidConduleteHighLowConnectorRule(ref pointsA, ref pointsB, a, b);
            }

            // When both ends count as switch/outlet, the switch-to-lighting top-exit pass and
            // penalty are switched off, even if an end also counts as lighting.
            if (IsSwitchOrOutletElement(a) && IsSwitchOrOutletElement(b))
                aAndBAreDeviceEndpoints = false;

            // Condulete FLEX/orgânica para Switch/Outlet cruzado em altura:
            // no trecho switch↔switch do Flex, força a saída mais ALTA-BAIXA para a mais BAIXA-ALTA.
            bool flexWallBoxSwitchOutletCaseActive =
                config != null &&
                config.ConduitType != null &&
                !IsRigidSelectedConduitType(config.ConduitType) &&
                IsSwitchOrOutletElement(a) &&
                IsSwitchOrOutletElement(b) &&
                !ShouldUseExitStub(a) &&
                !ShouldUseExitStub(b) &&
                !IsLightingElement(a) &&
                !IsLightingElement(b) &&
                !deviceFloorModeActive;

            // Requires a non-rigid conduit type and switch/outlet on both ends; the rule narrows
            // the lists and flags the candidates for the forced route.
            if (flexWallBoxSwitchOutletCaseActive)
            {
                ApplyFlexWallBoxHighLowConnectorRule(ref pointsA, ref pointsB, a, b);
            }

            if (aAndBAreDeviceEndpoints &&
                !aOrBIsRigidConduleteDevice)
            {
                // Each side is narrowed relative to the other element, so both calls pass the
                // opposite element as the third argument.
                pointsA = PreferTopPhysicalConnectorForSwitchOutletLighting(pointsA, a, b);
                pointsB = PreferTopPhysicalConnectorForSwitchOutletLighting(pointsB, b, a);
            }

            if (qdcToFloorFromBottomHoleCaseActive)
            {
                // Only the switch/outlet side is narrowed here, using the exit-stub element as the
                // reference.
                if (IsSwitchOrOutletElement(a) && ShouldUseExitStub(b))
                    pointsA = PreferBottomPhysicalConnectorForQdcFloorExit(pointsA, a, b);

                if (IsSwitchOrOutletElement(b) && ShouldUseExitStub(a))
                    pointsB = PreferBottomPhysicalConnectorForQdcFloorExit(pointsB, b, a);
            }

            if (manualDetourModeActive)
            {
                if (IsSwitchOrOutletElement(a) && !IsLightingElement(a))
                    pointsA = PreferManualDetourConnectorForSwitchOutlet(pointsA, a, config.ManualDetourMode);

                if (IsSwitchOrOutletElement(b) && !IsLightingElement(b))
                    pointsB = PreferManualDetourConnectorForSwitchOutlet(pointsB, b, config.ManualDetourMode);
            }

            // Repeated after the switch/outlet and panel passes, so the fixture side is narrowed
            // again on the lists those passes returned.
            if (aOrBIsRigidConduletePath)
            {
                if (IsLightingElement(a))
                    pointsA = PreferStraightLightingConnectorForRigidCondulete(pointsA, a, b);

                if (IsLightingElement(b))
                    pointsB = PreferStraightLightingConnectorForRigidCondulete(pointsB, b, a);
            }

            // The floor-mode preference is repeated last, so it acts on the lists the other passes
            // returned.
            if (deviceFloorModeActive)
            {
                double deviceBelowFloorZ = config.DeviceFloorLevelElevationFeet -
                                           MmToFeet(Math.Max(0.0, config.DeviceBelowFloorMm));

                pointsA = PreferDeviceConnectorTowardDirectRouteLevel(pointsA, a, deviceBelowFloorZ);
                pointsB = PreferDeviceConnectorTowardDirectRouteLevel(pointsB, b, deviceBelowFloorZ);
            }

            // Re-filter after the preference passes; either list turning empty here ends the
            // search.
            pointsA = PreferUnusedConnectorsInCurrentSelection(pointsA, conectoresUsadosNestaSelecao);
            pointsB = PreferUnusedConnectorsInCurrentSelection(pointsB, conectoresUsadosNestaSelecao);

            if (pointsA.Count == 0 || pointsB.Count == 0)
                return false;

            pointsA = FilterOutOccupiedPhysicalConnectors(pointsA);
            pointsB = FilterOutOccupiedPhysicalConnectors(pointsB);

            if (pointsA.Count == 0 || pointsB.Count == 0)
                return false;

            // Every pair is scored, m×n in all. The strict less-than keeps the first pair reached
            // among equal scores.
            double bestScore = double.MaxValue;

            foreach (var ca in pointsA)
            {
                foreach (var cb in pointsB)
                {
                    // Pairs with a missing candidate or point are skipped; if every pair is
                    // skipped, both outputs stay null and the method returns false.
                    if (ca == null || cb == null || ca.Point == null || cb.Point == null)
                        continue;

                    // Score is the straight 3D distance in feet, minus a 25 mm bonus for each
                    // conduit-like connector, plus penalties. Example: two points 1.0 ft apart,
                    // both conduit-like, give about 1.0 − 2 × 0.082 = 0.836 ft before penalties.
                    double rawLength = ca.Point.DistanceTo(cb.Point);
                    double score = rawLength;

                    if (ca.IsConduitLikeConnector)
                        score -= MmToFeet(25.0);

                    if (cb.IsConduitLikeConnector)
                        score -= MmToFeet(25.0);

                    // Esta penalidade é só heurística: evita escolher conector ocupado quando existe outro ponto de folga,
                    // mas não elimina o fallback caso o caminho fique muito longo.
                    score += GetOccupiedConnectorPenalty(ca);
                    score += GetOccupiedConnectorPenalty(cb);
                    // Further penalty terms come from the selection-use set and from the panel
                    // exit preference in the active view.
                    score += GetUsedInCurrentSelectionPenalty(ca, conectoresUsadosNestaSelecao);
                    score += GetUsedInCurrentSelectionPenalty(cb, conectoresUsadosNestaSelecao);
                    score += GetPanelConnectorPreferencePenalty(ca, config.QdcPreference, activeView);
                    score += GetPanelConnectorPreferencePenalty(cb, config.QdcPreference, activeView);

                    if (aAndBAreDeviceEndpoints && !aOrBIsRigidConduleteDevice)
                    {
                        // Called both ways round so each side is judged against the other.
                        score += GetTopExitPreferencePenaltyForSwitchOutletLighting(ca, cb);
                        score += GetTopExitPreferencePenaltyForSwitchOutletLighting(cb, ca);
                    }

                    // Only cb, the candidate on the fixture b, receives the lookahead penalty.
                    if (switchOutletToLightingCaseNeedsLookahead)
                        score += GetIntermediateLightingLookaheadPenalty(cb, a, b, proximoNaSequencia);

                    if (qdcToFloorFromBottomHoleCaseActive)
                    {
                        score += GetBottomExitPreferencePenaltyForQdcFloorExit(ca, cb);
                        score += GetBottomExitPreferencePenaltyForQdcFloorExit(cb, ca);
                    }

                    // Called once, with the A candidate first.
                    if (flexWallBoxSwitchOutletCaseActive)
                        score += GetFlexWallBoxHighLowPreferencePenalty(ca, cb);

                    // Stub and panel settings are written each time a new best pair appears. The
                    // final pair therefore carries the values set in its own iteration, while
                    // earlier losers keep theirs.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestA = ca;
                        bestB = cb;

                        // Se o usuário escolheu "lateral", não usa a saída reta nos quadros.
                        bestA.UseExitStub = ShouldUseExitStub(bestA.Owner) &&
                                            config.QdcPreference != QdcExitPreference.Lateral;

                        bestB.UseExitStub = ShouldUseExitStub(bestB.Owner) &&
                                            config.QdcPreference != QdcExitPreference.Lateral;

                        // Saída reta padrão: 300 mm para equipamentos comuns.
                        bestA.ExitStubLengthMm = bestA.UseExitStub ? SAIDA_RETA_MM : 0.0;
                        bestB.ExitStubLengthMm = bestB.UseExitStub ? SAIDA_RETA_MM : 0.0;

                        bool isRigidSelectedConduitType =
                            config != null &&
                            config.ConduitType != null &&
                            IsRigidSelectedConduitType(config.ConduitType);

                        // Guia rígido: a saída reta nas pontas de guia/passagem precisa ser mais longa.
                        if (isRigidSelectedConduitType && IsRigidGuideOrPassageEndpoint(bestA.Owner))
                        {
                            // For rigid guide or passage endpoints the stub is switched on even
                            // under the lateral preference. Its length is raised to at least
                            // SAIDA_RETA_GUIA_RIGIDO_MM, keeping any longer value already set.
                            bestA.UseExitStub = true;
                            bestA.ExitStubLengthMm = Math.Max(bestA.ExitStubLengthMm, SAIDA_RETA_GUIA_RIGIDO_MM);
                        }

                        if (isRigidSelectedConduitType && IsRigidGuideOrPassageEndpoint(bestB.Owner))
                        {
                            bestB.UseExitStub = true;
                            bestB.ExitStubLengthMm = Math.Max(bestB.ExitStubLengthMm, SAIDA_RETA_GUIA_RIGIDO_MM);
                        }

                        // Panel settings from config are applied after the stub flags and lengths
                        // are set.
                        ApplyPanelConfigToCandidate(bestA, config, activeView);
                        ApplyPanelConfigToCandidate(bestB, config, activeView);
                    }
                }
            }

            // Both outputs are always assigned together, so this is false only when no pair was
            // scored.
            return bestA != null && bestB != null;
        }

        /// <summary>
        /// Penalty in feet for a fixture connector, based on its plan direction from the fixture
        /// center compared with the direction toward the next fixture. Missing inputs, or elements
        /// that are not lighting, give 0, which leaves the score as pure distance.
        /// </summary>
        private static double GetIntermediateLightingLookaheadPenalty(
                    ConnectionCandidate lightingCandidate,
                    Element previousElement,
                    Element intermediateLighting,
                    Element nextElement)
        {
            try
            {
                if (lightingCandidate == null || lightingCandidate.Point == null ||
                    previousElement == null || intermediateLighting == null || nextElement == null)
                {
                    return 0.0;
                }

                if (!IsLightingElement(intermediateLighting) || !IsLightingElement(nextElement))
                    return 0.0;

                // The bounding-box center is preferred, with the location point as fallback.
                XYZ lightingCenter = GetBoundingBoxCenter(intermediateLighting) ??
                                     GetElementLocationPoint(intermediateLighting);
                XYZ nextCenter = GetBoundingBoxCenter(nextElement) ??
                                 GetElementLocationPoint(nextElement);

                if (lightingCenter == null || nextCenter == null)
                    return 0.0;

                // Both vectors are flattened to plan (Z = 0), so height differences do not affect
                // the angle.
                XYZ directionToNext = new XYZ(
                    nextCenter.X - lightingCenter.X,
                    nextCenter.Y - lightingCenter.Y,
                    0.0);

                XYZ directionToPointSelected = new XYZ(
                    lightingCandidate.Point.X - lightingCenter.X,
                    lightingCandidate.Point.Y - lightingCenter.Y,
                    0.0);

                // Within 20 mm of the next fixture, or 5 mm of the center, the direction is
                // unreliable, so no penalty is added.
                if (directionToNext.GetLength() < MmToFeet(20.0) ||
                    directionToPointSelected.GetLength() < MmToFeet(5.0))
                {
                    return 0.0;
                }

                directionToNext = directionToNext.Normalize();
                directionToPointSelected = directionToPointSelected.Normalize();

                // Cosine of the plan angle between the two unit vectors, from −1 to 1.
                double dot = directionToPointSelected.DotProduct(directionToNext);

                double maxPenaltyFeet = MmToFeet(900.0);
                // Ranges from 0 to 1800 mm. A connector pointing straight at the next fixture (dot
                // 1) costs 1800 mm, one at a right angle costs 900 mm, and one pointing away (dot
                // −1) costs nothing.
                double score = (dot + 1.0) * maxPenaltyFeet;

                // Só bonifica ponto real de conector compatível. Não bonifica ponto provisório do device.
                if (lightingCandidate.IsConduitLikeConnector &&
                    lightingCandidate.Connector != null &&
                    !lightingCandidate.IsVirtualDeviceExit)
                {
                    // The 50 mm bonus for a real conduit-like connector can make the result
                    // slightly negative when dot is near −1.
                    score -= MmToFeet(50.0);
                }

                return score;
            }
            catch
            {
                // Any failure counts as no penalty.
                return 0.0;
            }
        }

        /// <summary>
        /// Reshapes the candidate lists of two rigid-run endpoints by height difference and plan
        /// distance; only ends that are rigid condulete elements get a new list. Lists are
        /// reassigned through ref, so a failure part way leaves earlier replacements in place.
        /// </summary>
        private static void ApplyRigidConduleteHighLowConnectorRule(
                ref List<ConnectionCandidate> pointsA,
                ref List<ConnectionCandidate> pointsB,
                Element a,
                Element b)
        {
            try
            {
                if (pointsA == null || pointsB == null ||
                    pointsA.Count == 0 || pointsB.Count == 0 ||
                    a == null || b == null)
                    return;

                Autodesk.Revit.DB.XYZ referenceA = GetWallBoxPlanReferencePoint(pointsA, a);
                Autodesk.Revit.DB.XYZ referenceB = GetWallBoxPlanReferencePoint(pointsB, b);

                if (referenceA == null || referenceB == null)
                    return;

                // Height references favour connector heights over element centers; the plan
                // distance ignores Z entirely.
                double zA = GetWallBoxHeightReferenceZ(pointsA, a);
                double zB = GetWallBoxHeightReferenceZ(pointsB, b);
                double zDiff = Math.Abs(zA - zB);
                double planDistance = new Autodesk.Revit.DB.XYZ(referenceA.X, referenceA.Y, 0.0)
                                        .DistanceTo(new Autodesk.Revit.DB.XYZ(referenceB.X, referenceB.Y, 0.0));

                // A height difference up to CRUZAMENTO_SALTO_FOLGA_MIN_MM counts as level. Ends
                // within 160 mm in plan count as the same column.
                double thresholdRaio = MmToFeet(CRUZAMENTO_SALTO_FOLGA_MIN_MM);
                double manhattanTolerance = MmToFeet(160.0);

                // Mesma altura: mantém a escolha normal de conectores.
                if (zDiff <= thresholdRaio)
                    return;

                // Equal heights never reach here, because zDiff is already above the threshold.
                bool aHigher = zA > zB;

                // Example: boxes 100 mm apart in plan at different heights use bottom-to-top. At
                // 500 mm apart, the lower one takes its lateral connector facing the higher one's
                // plan reference.
                if (planDistance <= manhattanTolerance)
                {
                    // Mesma coluna: o mais alto sai por baixo e o mais baixo entra por cima.
                    if (aHigher)
                    {
                        // This path passes false as the last argument, where the flex rule passes
                        // true.
                        if (IsRigidConduleteElement(a))
                            pointsA = PreferBottomConnectorForFlexWallBox(pointsA, a, false);

                        if (IsRigidConduleteElement(b))
                            pointsB = PreferTopConnectorForFlexWallBox(pointsB, b, false);
                    }
                    else
                    {
                        if (IsRigidConduleteElement(b))
                            pointsB = PreferBottomConnectorForFlexWallBox(pointsB, b, false);

                        if (IsRigidConduleteElement(a))
                            pointsA = PreferTopConnectorForFlexWallBox(pointsA, a, false);
                    }
                }
                else if (aHigher)
                {
                    // Fora da mesma coluna: o mais alto sai por baixo e o mais baixo usa a saída lateral voltada para o outro.
                    if (IsRigidConduleteElement(a))
                        pointsA = PreferBottomConnectorForFlexWallBox(pointsA, a, false);

                    if (IsRigidConduleteElement(b))
                        pointsB = PreferLateralConnectorTowardOtherForFlexWallBox(pointsB, b, referenceA);
                }
                else
                {
                    if (IsRigidConduleteElement(b))
                        pointsB = PreferBottomConnectorForFlexWallBox(pointsB, b, false);

                    if (IsRigidConduleteElement(a))
                        pointsA = PreferLateralConnectorTowardOtherForFlexWallBox(pointsA, a, referenceB);
                }

                // Flags are set only when heights differ; a level pair returned earlier without
                // flags.
                MarkFlexWallBoxForcedRoute(pointsA);
                MarkFlexWallBoxForcedRoute(pointsB);
            }
            catch
            {
                // Segurança: se a condulete orgânica não estiver disponível, mantém o comportamento antigo.
            }
        }

        /// <summary>
        /// True only when both candidates carry the flag, at least one owner is a rigid condulete,
        /// and neither owner is lighting or takes an exit stub. Both rules set the same flag, so
        /// these owner checks are what separate this case from the flex case.
        /// </summary>
        private static bool IsRigidConduleteForcedRoute(ConnectionCandidate a, ConnectionCandidate b)
        {
            try
            {
                return a != null && b != null &&
                       a.ForceFlexWallBoxHighLowRoute &&
                       b.ForceFlexWallBoxHighLowRoute &&
                       (IsRigidConduleteElement(a.Owner) || IsRigidConduleteElement(b.Owner)) &&
                       !IsLightingElement(a.Owner) && !IsLightingElement(b.Owner) &&
                       !ShouldUseExitStub(a.Owner) && !ShouldUseExitStub(b.Owner);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flex counterpart of the rigid rule. Here level devices also get a rule, each narrowed to
        /// its lateral connector facing the other. Every branch past the null and reference checks
        /// sets the flag, and all four end slots are changed.
        /// </summary>
        private static void ApplyFlexWallBoxHighLowConnectorRule(
                ref List<ConnectionCandidate> pointsA,
                ref List<ConnectionCandidate> pointsB,
                Element a,
                Element b)
        {
            try
            {
                if (pointsA == null || pointsB == null ||
                    pointsA.Count == 0 || pointsB.Count == 0 ||
                    a == null || b == null)
                    return;

                // zA/zB representam a altura real das saídas finais dos switch/outlet.
                XYZ referenceA = GetWallBoxPlanReferencePoint(pointsA, a);
                XYZ referenceB = GetWallBoxPlanReferencePoint(pointsB, b);

                if (referenceA == null || referenceB == null)
                    return;

                double zA = GetWallBoxHeightReferenceZ(pointsA, a);
                double zB = GetWallBoxHeightReferenceZ(pointsB, b);
                double zDiff = Math.Abs(zA - zB);
                double planDistance = new Autodesk.Revit.DB.XYZ(referenceA.X, referenceA.Y, 0.0)
                                        .DistanceTo(new Autodesk.Revit.DB.XYZ(referenceB.X, referenceB.Y, 0.0));

                double flexThresholdRaio = MmToFeet(CRUZAMENTO_SALTO_FOLGA_MIN_MM);
                double flexManhattanTolerance = MmToFeet(160.0);

                // Example: zA 1.10 m, zB 0.30 m and 1 m apart in plan fall outside the level band
                // and the column, so A takes its bottom connector and B its lateral one facing A.
                if (zDiff <= flexThresholdRaio)
                {
                    // Devices quase na mesma altura: cada um usa a saída lateral voltada para o outro.
                    pointsA = PreferLateralConnectorTowardOtherForFlexWallBox(pointsA, a, referenceB);
                    pointsB = PreferLateralConnectorTowardOtherForFlexWallBox(pointsB, b, referenceA);
                }
                else if (planDistance <= flexManhattanTolerance)
                {
                    // Style 3: mesma coluna em alturas diferentes.
                    // O mais alto sai por baixo e o mais baixo entra por cima.
                    if (zA > zB)
                    {
                        pointsA = PreferBottomConnectorForFlexWallBox(pointsA, a, true);
                        pointsB = PreferTopConnectorForFlexWallBox(pointsB, b, true);
                    }
                    else
                    {
                        pointsB = PreferBottomConnectorForFlexWallBox(pointsB, b, true);
                        pointsA = PreferTopConnectorForFlexWallBox(pointsA, a, true);
                    }
                }
                else if (zA > zB)
                {
                    // Style 4: dispositivo cruzado em diferentes alturas e fora da mesma coluna.
                    // A reentra pela saída inferior; B saída lateral para direita/esquerda.
                    pointsA = PreferBottomConnectorForFlexWallBox(pointsA, a, true);
                    pointsB = PreferLateralConnectorTowardOtherForFlexWallBox(pointsB, b, referenceA);
                }
                else
                {
                    // Style 4: dispositivo cruzado em diferentes alturas e fora da mesma coluna.
                    // B reentra pela saída inferior; A saída lateral para direita/esquerda.
                    pointsB = PreferBottomConnectorForFlexWallBox(pointsB, b, true);
                    pointsA = PreferLateralConnectorTowardOtherForFlexWallBox(pointsA, a, referenceB);
                }

                MarkFlexWallBoxForcedRoute(pointsA);
                MarkFlexWallBoxForcedRoute(pointsB);
            }
            catch
            {
                // Se algo falhar, mantém a escolha de conectores anterior.
            }
        }

        /// <summary>
        /// Flags every non-null candidate in the list, not only the one finally chosen, so
        /// whichever pair wins carries the flag into the forced-route predicates.
        /// </summary>
        private static void MarkFlexWallBoxForcedRoute(List<ConnectionCandidate> candidates)
        {
            try
            {
                if (candidates == null) return;
                foreach (ConnectionCandidate candidate in candidates)
                {
                    if (candidate != null)
                        candidate.ForceFlexWallBoxHighLowRoute = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only when both candidates carry the flag, both owners are switch/outlet, and
        /// neither owner is lighting or takes an exit stub.
        /// </summary>
        private static bool IsFlexWallBoxForcedRoute(ConnectionCandidate a, ConnectionCandidate b)
        {
            try
            {
                return a != null && b != null &&
                       a.ForceFlexWallBoxHighLowRoute &&
                       b.ForceFlexWallBoxHighLowRoute &&
                       IsSwitchOrOutletElement(a.Owner) &&
                       IsSwitchOrOutletElement(b.Owner) &&
                       !IsLightingElement(a.Owner) && !IsLightingElement(b.Owner) &&
                       !ShouldUseExitStub(a.Owner) && !ShouldUseExitStub(b.Owner);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a polyline from the start point to the end point. Level (within the threshold) or
        /// same-column pairs get a straight segment; otherwise one corner is placed at the higher
        /// point's plan position and the lower point's height. Heights come from the actual
        /// candidate points, not the averaged references the rules used.
        /// </summary>
        private static List<XYZ> BuildFlexWallBoxForcedRoute(ConnectionCandidate startCandidate, ConnectionCandidate endCandidate)
        {
            var route = new List<XYZ>();

            try
            {
                if (startCandidate == null || endCandidate == null || startCandidate.Point == null || endCandidate.Point == null)
                    return route;

                XYZ p0 = startCandidate.Point;
                XYZ p1 = endCandidate.Point;
                // Points closer than 20 mm to the previous one are not added.
                double minLen = MmToFeet(20.0);

                double zDiff = Math.Abs(p0.Z - p1.Z);
                double thresholdRaio = MmToFeet(CRUZAMENTO_SALTO_FOLGA_MIN_MM);
                double flexManhattanTolerance = MmToFeet(160.0);
                double planDistance = new XYZ(p0.X, p0.Y, 0.0).DistanceTo(new XYZ(p1.X, p1.Y, 0.0));

                // The start point goes in first; later points are compared against route.Last().
                AddRoutePointIfValid(route, p0);

                // Devices com a mesma altura: ligação direta entre as saídas.
                if (zDiff <= thresholdRaio)
                {
                    if (p0.DistanceTo(p1) >= minLen)
                        AddRoutePointIfValid(route, p1);

                    // Cleanup order is duplicates first, then collinear midpoints, then segments
                    // that are too short.
                    return RemoverSegmentosMuitoCurtosDaRota(RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(route)));
                }

                // Style 3 na rota: mesma coluna e planos diferentes = ligação direta na mesma faixa.
                if (planDistance <= flexManhattanTolerance)
                {
                    if (p0.DistanceTo(p1) >= minLen)
                        AddRoutePointIfValid(route, p1);

                    return RemoverSegmentosMuitoCurtosDaRota(RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(route)));
                }

                // Example: p0 (0,0,3) and p1 (2,0,1) give a route down to (0,0,1), then across to
                // p1. If p0 is the lower point, the route runs across at p0's height to beneath
                // p1, then up.
                XYZ higherPoint = (p0.Z >= p1.Z) ? p0 : p1;
                XYZ lowerPoint = (p0.Z >= p1.Z) ? p1 : p0;

                if (p0.Z >= p1.Z)
                {
                    var bottomPoint = new XYZ(higherPoint.X, higherPoint.Y, lowerPoint.Z);
                    if (route.Last().DistanceTo(bottomPoint) >= minLen)
                        AddRoutePointIfValid(route, bottomPoint);

                    if (route.Last().DistanceTo(p1) >= minLen)
                        AddRoutePointIfValid(route, p1);
                }
                else
                {
                    var bottomPoint = new XYZ(higherPoint.X, higherPoint.Y, lowerPoint.Z);
                    if (route.Last().DistanceTo(bottomPoint) >= minLen)
                        AddRoutePointIfValid(route, bottomPoint);

                    if (route.Last().DistanceTo(p1) >= minLen)
                        AddRoutePointIfValid(route, p1);
                }

                return RemoverSegmentosMuitoCurtosDaRota(RemoveCollinearRoutePoints(RemoveDuplicateRoutePoints(route)));
            }
            catch
            {
                // On failure, returns whatever points were gathered so far.
                return route;
            }
        }

        /// <summary>
        /// Plan reference for the rules: the element's bounding-box center, else the mean of its
        /// candidate points. A null result makes both rules return without changes.
        /// </summary>
        private static XYZ GetWallBoxPlanReferencePoint(List<ConnectionCandidate> candidates, Element element)
        {
            try
            {
                XYZ elementCenter = GetBoundingBoxCenter(element);
                if (elementCenter != null)
                    return elementCenter;

                if (candidates != null && candidates.Count > 0)
                {
                    // The average is taken in all three axes, though callers use it for plan
                    // comparisons.
                    var valid = candidates.Where(c => c != null && c.Point != null).Select(c => c.Point).ToList();
                    if (valid.Count > 0)
                        return new XYZ(valid.Average(p => p.X), valid.Average(p => p.Y), valid.Average(p => p.Z));
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Fallback chain: the mean Z of conduit-like connectors, then of any candidate points,
        /// then the model bounding-box mid-height, then the center, then 0.0. Example: conduit-like
        /// connectors at 1.2 and 1.4 ft give 1.3 ft even if other candidate points sit lower.
        /// </summary>
        private static double GetWallBoxHeightReferenceZ(List<ConnectionCandidate> candidates, Element element)
        {
            try
            {
                if (candidates != null && candidates.Count > 0)
                {
                    var conduitPoints = candidates.Where(c => c != null && c.Point != null && c.Connector != null && c.IsConduitLikeConnector).ToList();
                    if (conduitPoints.Count > 0)
                        return conduitPoints.Average(c => c.Point.Z);

                    var realPoints = candidates.Where(c => c != null && c.Point != null).ToList();
                    if (realPoints.Count > 0)
                        return realPoints.Average(c => c.Point.Z);
                }

                BoundingBoxXYZ bb = null;
                // get_BoundingBox(null) asks for the box not tied to any view; an exception here
                // counts as no box.
                try { bb = element != null ? element.get_BoundingBox(null) : null; } catch { bb = null; }
                if (bb != null)
                    return (bb.Min.Z + bb.Max.Z) / 2.0;

                XYZ center = GetBoundingBoxCenter(element);
                if (center != null)
                    return center.Z;
            }
            catch
            {
            }

            return 0.0;
        }
    }
}
