/*
 * Prepares connection candidates on Revit electrical elements for automatic conduit routing. It
 * sets exit stub lengths, copies panel and device routing settings onto candidates, and narrows
 * the connectors of flex wall boxes to bottom, top or lateral ones, building a virtual vertical
 * exit when no real connector qualifies. A caller-owned HashSet of usage keys is shared across
 * methods: MarkCandidateConnectorUsed adds keys, and the filter and penalty methods read them so
 * later connections in the same selection avoid connectors already taken. Most methods catch every
 * exception and fall back to a neutral result: no change, false, the input list, null or an empty
 * key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using WpfPoint           = System.Windows.Point;
using WpfOrientation     = System.Windows.Controls.Orientation;
using WpfMessageBox      = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage  = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        /// <summary>
        /// Acts only on candidates flagged UseExitStub. Owners passing ShouldUseExitStub get
        /// SAIDA_RETA_MM. Diagonal connectors get 250 mm on lighting elements and 120 mm otherwise.
        /// In every other case ExitStubLengthMm keeps whatever value it already had.
        /// </summary>
        private static void ApplyExitStubLengthToCandidate(ConnectionCandidate candidate)
        {
            try
            {
                if (candidate == null || !candidate.UseExitStub)
                    return;

                if (ShouldUseExitStub(candidate.Owner))
                {
                    candidate.ExitStubLengthMm = SAIDA_RETA_MM;
                    return;
                }

                if (ShouldUseDiagonalConnectorStub(candidate))
                {
                    candidate.ExitStubLengthMm = IsLightingElement(candidate.Owner) ? 250.0 : 120.0;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only conduit-like connectors on owners that fail ShouldUseExitStub can qualify, and
        /// lighting owners qualify at once. Otherwise the outward direction is flattened onto the
        /// XY plane. A connector counts as diagonal when neither plan component reaches 0.94, which
        /// is about 20 degrees off the model X or Y axis. For example, a plan direction of (0.8,
        /// 0.6) gives a maximum of 0.8 and is diagonal, while (0.995, 0.0995) is not.
        /// </summary>
        private static bool ShouldUseDiagonalConnectorStub(ConnectionCandidate candidate)
        {
            try
            {
                if (candidate == null || candidate.Owner == null || candidate.Connector == null)
                    return false;

                if (!candidate.IsConduitLikeConnector)
                    return false;

                if (ShouldUseExitStub(candidate.Owner))
                    return false;

                if (IsLightingElement(candidate.Owner))
                    return true;

                // A missing or zero-length direction cannot be classified, so no diagonal stub is
                // used.
                XYZ dir = GetOutwardConnectorDirection(candidate);
                if (dir == null || dir.GetLength() < 0.0001)
                    return false;

                XYZ planarDir = new XYZ(dir.X, dir.Y, 0.0);
                if (planarDir.GetLength() < 0.0001)
                    return IsLightingElement(candidate.Owner);

                planarDir = planarDir.Normalize();
                double absX = Math.Abs(planarDir.X);
                double absY = Math.Abs(planarDir.Y);

                return Math.Max(absX, absY) < 0.94;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The device floor settings are copied onto every non-null candidate. The panel settings
        /// that follow are copied only when the owner passes ShouldUseExitStub. Any exception
        /// leaves the candidate partly updated.
        /// </summary>
        private static void ApplyPanelConfigToCandidate(ConnectionCandidate candidate, EletrodutoConfig config, View activeView)
        {
            try
            {
                if (candidate == null || config == null)
                    return;

                candidate.DeviceToDeviceFloorMode = config.DeviceToDeviceFloorMode;
                candidate.DeviceFloorLevelId = config.DeviceFloorLevelId;
                candidate.DeviceFloorLevelElevationFeet = config.DeviceFloorLevelElevationFeet;
                candidate.DeviceBelowFloorMm = config.DeviceBelowFloorMm;

                if (!ShouldUseExitStub(candidate.Owner))
                    return;

                candidate.PanelManualOffsetMm = config.QdcManualOffsetMm;
                candidate.QdcPreference = config.QdcPreference;
                candidate.QdcFloorLevelId = config.QdcFloorLevelId;
                candidate.QdcBelowFloorMm = config.QdcBelowFloorMm;
                // The level elevation is looked up in the owner's document. A null owner passes a
                // null document to GetLevelElevation.
                candidate.QdcFloorElevationFeet = GetLevelElevation(candidate.Owner != null ? candidate.Owner.Document : null, config.QdcFloorLevelId);
                // The view's up direction is stored so that later panel routing can orient itself
                // relative to the active view.
                candidate.PanelViewUpDirection = GetViewUpDirection(activeView);

                // Direto do painel para devices.
                candidate.DirectFromPanelMode = config.DirectFromPanelMode;
                candidate.DirectRouteClearanceMm = config.DirectRouteClearanceMm;
                candidate.DirectRouteLevelId = config.DirectRouteLevelId;
                candidate.DirectRouteLevelElevationFeet = config.DirectRouteLevelElevationFeet;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works in up to three stages. First, real conduit-like connectors whose direction Z is
        /// below -0.25 are returned, lowest first. Failing that, connectors near the lowest point
        /// are returned, ordered so the most horizontal comes first. If neither stage applies and
        /// the fallback is allowed, a single virtual bottom exit is returned. Otherwise, or on any
        /// error, the input list comes back unchanged.
        /// </summary>
        private static List<ConnectionCandidate> PreferBottomConnectorForFlexWallBox(List<ConnectionCandidate> candidates, Element element, bool allowVirtualFallback)
        {
            try
            {
                if (candidates == null || candidates.Count == 0)
                    return candidates ?? new List<ConnectionCandidate>();

                var reals = candidates
                    .Where(c => c != null && c.Point != null && c.Connector != null && c.IsConduitLikeConnector)
                    .ToList();

                if (reals.Count > 0)
                {
                    var lowerFacing = reals
                        .Where(c => GetConnectorDirectionZ(c) < -0.25)
                        .OrderBy(c => c.Point.Z)
                        .ToList();
                    if (lowerFacing.Count > 0)
                        return lowerFacing;

                    // The tolerance is at least 35 mm (about 0.115 ft) and grows to a quarter of
                    // the Z spread. For example, connectors spanning 0.8 ft give tolZ = 0.2 ft, so
                    // any connector within 0.2 ft of the lowest one is kept.
                    double minZ = reals.Min(c => c.Point.Z);
                    double maxZ = reals.Max(c => c.Point.Z);
                    double dz = maxZ - minZ;
                    double tolZ = Math.Max(MmToFeet(35.0), dz * 0.25);

                    var near = reals
                        .Where(c => Math.Abs(c.Point.Z - minZ) <= tolZ)
                        .OrderBy(c => Math.Abs(GetConnectorDirectionZ(c)))
                        .ToList();
                    if (near.Count > 0)
                        return near;
                }

                if (allowVirtualFallback)
                {
                    // Reached only when no real connector survived either filter, including when
                    // every candidate is virtual or has no connector.
                    ConnectionCandidate virt = CreateVirtualWallBoxVerticalCandidate(candidates, element, false);
                    if (virt != null)
                        return new List<ConnectionCandidate> { virt };
                }
            }
            catch
            {
            }

            return candidates;
        }

        /// <summary>
        /// Mirrors the bottom preference. Upward-facing connectors (direction Z above 0.25) are
        /// returned highest first. Otherwise connectors within tolZ of the highest point are
        /// returned, most horizontal first. The last resort is a virtual top exit.
        /// </summary>
        private static List<ConnectionCandidate> PreferTopConnectorForFlexWallBox(List<ConnectionCandidate> candidates, Element element, bool allowVirtualFallback)
        {
            try
            {
                if (candidates == null || candidates.Count == 0)
                    return candidates ?? new List<ConnectionCandidate>();

                var reals = candidates
                    .Where(c => c != null && c.Point != null && c.Connector != null && c.IsConduitLikeConnector)
                    .ToList();

                if (reals.Count > 0)
                {
                    var upperFacing = reals
                        .Where(c => GetConnectorDirectionZ(c) > 0.25)
                        .OrderByDescending(c => c.Point.Z)
                        .ToList();
                    if (upperFacing.Count > 0)
                        return upperFacing;

                    double minZ = reals.Min(c => c.Point.Z);
                    double maxZ = reals.Max(c => c.Point.Z);
                    double dz = maxZ - minZ;
                    double tolZ = Math.Max(MmToFeet(35.0), dz * 0.25);

                    var near = reals
                        .Where(c => Math.Abs(c.Point.Z - maxZ) <= tolZ)
                        .OrderBy(c => Math.Abs(GetConnectorDirectionZ(c)))
                        .ToList();
                    if (near.Count > 0)
                        return near;
                }

                if (allowVirtualFallback)
                {
                    ConnectionCandidate virt = CreateVirtualWallBoxVerticalCandidate(candidates, element, true);
                    if (virt != null)
                        return new List<ConnectionCandidate> { virt };
                }
            }
            catch
            {
            }

            return candidates;
        }

        /// <summary>
        /// Keeps real connectors that point mostly sideways: a horizontal component above 0.2 and a
        /// normalized Z magnitude below 0.85. If none qualify, all real connectors are kept. When
        /// otherPoint is given, the list is ordered so connectors facing that point come first.
        /// </summary>
        private static List<ConnectionCandidate> PreferLateralConnectorTowardOtherForFlexWallBox(List<ConnectionCandidate> candidates, Element element, XYZ otherPoint)
        {
            try
            {
                if (candidates == null || candidates.Count == 0)
                    return candidates ?? new List<ConnectionCandidate>();

                var reals = candidates
                    .Where(c => c != null && c.Point != null && c.Connector != null && c.IsConduitLikeConnector)
                    .ToList();
                if (reals.Count == 0)
                    return candidates;

                var lateral = reals.Where(c =>
                {
                    XYZ d = GetOutwardConnectorDirection(c);
                    if (d == null || d.GetLength() < 0.0001)
                        return false;
                    XYZ horiz = new XYZ(d.X, d.Y, 0);
                    return horiz.GetLength() > 0.2 && Math.Abs(d.Normalize().Z) < 0.85;
                }).ToList();
                if (lateral.Count == 0)
                    lateral = reals;

                if (otherPoint != null)
                {
                    lateral = lateral
                        .OrderByDescending(c =>
                        {
                            try
                            {
                                XYZ d = GetOutwardConnectorDirection(c);
                                XYZ dh = d != null ? new XYZ(d.X, d.Y, 0) : null;
                                XYZ toOther = new XYZ(otherPoint.X - c.Point.X, otherPoint.Y - c.Point.Y, 0);
                                if (dh == null || dh.GetLength() < 0.0001 || toOther.GetLength() < 0.0001)
                                    return -999.0;
                                return dh.Normalize().DotProduct(toOther.Normalize());
                            }
                            catch
                            {
                                return -999.0;
                            }
                        })
                        .ThenBy(c => c.Point.DistanceTo(otherPoint))
                        .ToList();
                }

                return lateral;
            }
            catch
            {
                return candidates;
            }
        }

        /// <summary>
        /// Builds a connector-less candidate marked as a virtual device exit and forced onto the
        /// high/low wall box route. X and Y come from the highest (top) or lowest (bottom) existing
        /// candidate point, or from the bounding box center when no candidate point exists.
        /// </summary>
        private static ConnectionCandidate CreateVirtualWallBoxVerticalCandidate(List<ConnectionCandidate> candidates, Element element, bool top)
        {
            try
            {
                if (element == null)
                    return null;

                BoundingBoxXYZ bb = null;
                // get_BoundingBox(null) returns the model-space box. It may be null, and the code
                // then falls back to the offset below.
                try { bb = element.get_BoundingBox(null); } catch { bb = null; }

                XYZ baseCenter = null;
                try
                {
                    baseCenter = candidates != null
                        ? candidates
                            .Where(c => c != null && c.Point != null)
                            .OrderBy(c => top ? -c.Point.Z : c.Point.Z)
                            .Select(c => c.Point)
                            .FirstOrDefault()
                        : null;
                }
                catch
                {
                    baseCenter = null;
                }

                XYZ bbCenter = GetBoundingBoxCenter(element);
                if (baseCenter == null)
                    baseCenter = bbCenter;
                if (baseCenter == null)
                    return null;

                // Without a bounding box, the exit sits 120 mm above or below the chosen base
                // point.
                double vZ = baseCenter.Z + (top ? MmToFeet(120.0) : -MmToFeet(120.0));

                if (bb != null)
                {
                    // With a bounding box, the exit is placed 30 mm inside the top or bottom face,
                    // which overrides the 120 mm offset.
                    vZ = top
                        ? (bb.Max.Z - MmToFeet(30.0))
                        : (bb.Min.Z + MmToFeet(30.0));
                }

                XYZ pt = new XYZ(baseCenter.X, baseCenter.Y, vZ);

                return new ConnectionCandidate
                {
                    Owner = element,
                    Point = pt,
                    Connector = null,
                    IsConduitLikeConnector = false,
                    IsVirtualDeviceExit = true,
                    ForceFlexWallBoxHighLowRoute = true
                };
            }
            catch
            {
                return null;
            }
        }

        private static double GetFlexWallBoxHighLowPreferencePenalty(ConnectionCandidate pa, ConnectionCandidate pb)
        {
            // DESATIVADO de propósito no fluxo atual dos dispositivos diretos.
            return 0.0;
        }

        /// <summary>
        /// Identifies a connector by its owner's id and its origin rounded to whole millimetres,
        /// for example "12345|1500|-300|450". Rounding lets the same connector produce the same key
        /// on later calls despite floating-point noise. Two connectors on one owner within half a
        /// millimetre of each other share a key. An empty string signals no usable key.
        /// </summary>
        private static string GetConnectorUsageKey(Connector connector)
        {
            try
            {
                if (connector == null || connector.Owner == null)
                    return string.Empty;

                XYZ p = connector.Origin;
                int ox = (int)Math.Round(FeetToMm(p.X));
                int oy = (int)Math.Round(FeetToMm(p.Y));
                int oz = (int)Math.Round(FeetToMm(p.Z));
                return BelravelIdInt(connector.Owner.Id).ToString(CultureInfo.InvariantCulture) + '|' + ox.ToString(CultureInfo.InvariantCulture) + '|' + oy.ToString(CultureInfo.InvariantCulture) + '|' + oz.ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Virtual candidates have no connector, so they always yield an empty key and never match
        /// a used entry.
        /// </summary>
        private static string GetCandidateUsageKey(ConnectionCandidate candidate)
        {
            try
            {
                if (candidate == null || candidate.Connector == null)
                    return string.Empty;
                return GetConnectorUsageKey(candidate.Connector);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Only real conduit-like connectors are recorded. Blank keys are skipped so that failed
        /// lookups cannot mark unrelated candidates as used.
        /// </summary>
        private static void MarkCandidateConnectorUsed(ConnectionCandidate candidate, HashSet<string> usedKeys)
        {
            try
            {
                if (candidate == null || usedKeys == null || candidate.Connector == null || !candidate.IsConduitLikeConnector)
                    return;

                string key = GetCandidateUsageKey(candidate);
                if (!string.IsNullOrWhiteSpace(key))
                    usedKeys.Add(key);
            }
            catch
            {
            }
        }

        /// <summary>
        /// An empty or null set short-circuits to false without computing a key.
        /// </summary>
        private static bool IsCandidateUsedInCurrentSelection(ConnectionCandidate candidate, HashSet<string> usedKeys)
        {
            try
            {
                if (candidate == null || usedKeys == null || usedKeys.Count == 0)
                    return false;
                string key = GetCandidateUsageKey(candidate);
                return !string.IsNullOrWhiteSpace(key) && usedKeys.Contains(key);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// With no usage recorded, or no real conduit-like non-virtual candidate present, the input
        /// list is returned unchanged. Otherwise only the real candidates not yet used are
        /// returned. Virtual and non-conduit candidates are dropped, and the result is empty when
        /// every real connector is already used.
        /// </summary>
        private static List<ConnectionCandidate> PreferUnusedConnectorsInCurrentSelection(List<ConnectionCandidate> candidates, HashSet<string> usedKeys)
        {
            try
            {
                if (candidates == null || candidates.Count == 0)
                    return candidates ?? new List<ConnectionCandidate>();

                if (usedKeys == null || usedKeys.Count == 0)
                    return candidates;

                List<ConnectionCandidate> real = candidates
                    .Where(c => c != null && c.Connector != null && c.IsConduitLikeConnector && !c.IsVirtualDeviceExit)
                    .ToList();
                if (real.Count == 0)
                    return candidates;

                List<ConnectionCandidate> unused = real
                    .Where(c => !IsCandidateUsedInCurrentSelection(c, usedKeys))
                    .ToList();

                return unused;
            }
            catch
            {
                return candidates ?? new List<ConnectionCandidate>();
            }
        }

        /// <summary>
        /// Used connectors get MmToFeet(300000), that is 300 m or about 984 ft, added to a route
        /// cost. This is large enough that a used connector loses to nearly any alternative instead
        /// of being excluded outright. Unused or unkeyed candidates add nothing.
        /// </summary>
        private static double GetUsedInCurrentSelectionPenalty(ConnectionCandidate candidate, HashSet<string> usedKeys)
        {
            try
            {
                if (IsCandidateUsedInCurrentSelection(candidate, usedKeys))
                    return MmToFeet(300000.0);
            }
            catch
            {
            }
            return 0.0;
        }
    }
}
