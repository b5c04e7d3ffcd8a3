/*
 * Helpers and small data models for an automatic conduit routing command in Revit. One group
 * scores connection candidates with penalties, where lower scores are preferred and negative
 * values act as bonuses. Another builds those candidates from an element's conduit connectors,
 * falling back to its location point and then to its bounding-box centre. The rest covers
 * millimetre/feet conversion, level lookup, the routing configuration and picker items, and a
 * styled WPF message dialog. The scoring and lookup helpers swallow exceptions and return a
 * neutral value (0.0, null or an empty list), so a failing element never aborts a route search.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using System.Windows;  // WPF – garanta referências PresentationCore/PresentationFramework
using System.Windows.Controls;
using System.Windows.Media;
using WpfPoint = System.Windows.Point;
using WpfCursors = System.Windows.Input.Cursors;  // WPF – garanta referências PresentationCore/PresentationFramework
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using Key = System.Windows.Input.Key;
using Cursors = System.Windows.Input.Cursors;
using Grid = System.Windows.Controls.Grid;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using RadioButton = System.Windows.Controls.RadioButton;
using CheckBox = System.Windows.Controls.CheckBox;
using Button = System.Windows.Controls.Button;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        /// <summary>
        /// Plain holder for a straight wall segment from A to B. Nothing here keeps Direction or
        /// Length consistent with the endpoints, so whoever fills it must set all four together.
        /// </summary>
        private sealed class BelravelCornerWallSegment
        {
            public XYZ A;
            public XYZ B;
            public XYZ Direction;
            public double Length;
        }

        /// <summary>
        /// Axis-aligned box, in the same units as the values written into it, describing an opening
        /// that routes should avoid; IsDoor separates doors from windows.
        /// </summary>
        private class DoorWindowObstacle
        {
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;
            public double MinZ;
            public double MaxZ;
            public bool IsDoor;
        }
        /// <summary>
        /// Records where a proposed route segment (RouteA–RouteB, at RouteSegmentIndex in the
        /// route) crosses an existing run (ExistingA–ExistingB), plus the crossing point.
        /// </summary>
        private class RouteConflictInfo
        {
            public int RouteSegmentIndex { get; set; }
            public XYZ RouteA { get; set; }
            public XYZ RouteB { get; set; }
            public XYZ ExistingA { get; set; }
            public XYZ ExistingB { get; set; }
            public XYZ Intersection { get; set; }
        }
        /// <summary>
        /// Scores a switch/outlet connector that is being linked to a lighting element; any other
        /// pairing scores 0.0. The base penalty grows linearly from 0 at the top of the device's
        /// connector Z range to 180000 mm (in feet) at the bottom. For example, with a range 0–1 ft
        /// and the connector at 0.25 ft, the ratio is 0.75 and the penalty is 135000 mm. Virtual
        /// exits, or candidates without a real connector, get a flat 120000 mm, which sits between
        /// the top and bottom scores.
        /// </summary>
        private static double GetSwitchOutletLightingPreferencePenalty(CmdEletrodutoAutomatico.ConnectionCandidate candidate, CmdEletrodutoAutomatico.ConnectionCandidate other)
        {
            try
            {
                if (candidate == null || other == null || candidate.Owner == null || other.Owner == null || candidate.Point == null)
                    return 0.0;

                if (!IsSwitchOrOutletElement(candidate.Owner) || !IsLightingElement(other.Owner))
                    return 0.0;

                if (candidate.IsVirtualDeviceExit || candidate.Connector == null)
                    return MmToFeet(120000.0);

                double minZ, maxZ;
                GetPhysicalConnectorZRange(candidate.Owner, out minZ, out maxZ);

                // Quanto mais alto o conector, melhor. Isso reduz interruptor/tomada -> iluminação.
                double heightSpan = Math.Max(MmToFeet(50.0), maxZ - minZ);
                double heightRatio = (maxZ - candidate.Point.Z) / heightSpan; // 0 = topo, 1 = baixo.
                double penalty = Math.Max(0.0, heightRatio) * MmToFeet(180000.0);

                // An upward-pointing connector (Z component above 0.25) earns a bonus of up to
                // 25000 mm, scaled by how vertical it is.
                double zDir = GetConnectorDirectionZ(candidate);
                if (zDir > 0.25)
                    penalty -= MmToFeet(25000.0) * Math.Min(1.0, zDir);

                // A real conduit connector is preferred over a non-conduit point by a small fixed
                // 3000 mm bonus.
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
        /// For outlet-to-outlet pairs, scores a connector by its distance to the device's
        /// bounding-box centre (0.35 per foot), then adjusts it by direction. For example, a
        /// connector 0.5 ft from the centre starts at 0.175. If the other outlet lies on the same
        /// side (dot ≥ 0.65), 1500 mm (about 4.92 ft) is subtracted, so the result goes negative. A
        /// connector facing away from it (dot &lt; −0.25) gains 2000 mm.
        /// </summary>
        private static double GetOutletToOutletPreferencePenalty(CmdEletrodutoAutomatico.ConnectionCandidate candidate, CmdEletrodutoAutomatico.ConnectionCandidate other)
        {
            try
            {
                if (!IsOutletToOutletPair(candidate, other))
                    return 0.0;

                if (candidate.Point == null || other.Point == null)
                    return 0.0;

                XYZ deviceCenter = GetBoundingBoxCenter(candidate.Owner);
                if (deviceCenter == null)
                    return 0.0;

                double distance = candidate.Point.DistanceTo(deviceCenter);
                double penalty = distance * 0.35;

                XYZ toCenter = other.Point - deviceCenter;
                XYZ candidateDelta = candidate.Point - deviceCenter;

                // Normalizing a near-zero vector is avoided. When either vector is near zero, only
                // the distance term applies.
                if (toCenter.GetLength() > 0.0001 && candidateDelta.GetLength() > 0.0001)
                {
                    double dot = toCenter.Normalize().DotProduct(candidateDelta.Normalize());

                    // 1.0 = mesma direção/alinhado ao centro da tomada.
                    // 0.0 = perpendicular.
                    // negativo = direção oposta.
                    if (dot >= 0.65)
                        penalty -= MmToFeet(1500.0);
                    else if (dot < -0.25)
                        penalty += MmToFeet(2000.0);
                }

                return penalty;
            }
            catch
            {
                return 0.0;
            }
        }
        /// <summary>
        /// Scores how well a lighting conduit connector's outward direction matches the first leg
        /// of the route leaving it. candidateIsStart must say which end of the route belongs to the
        /// candidate, because the leg is taken from that end pointing inward. Any missing data or
        /// an unsuitable candidate scores 0.0.
        /// </summary>
        private static double GetLightingRouteAlignmentPenalty(
    CmdEletrodutoAutomatico.ConnectionCandidate candidate,
    List<XYZ> route,
    bool candidateIsStart)
        {
            try
            {
                if (candidate == null || candidate.Owner == null || candidate.Point == null || candidate.Connector == null)
                    return 0.0;

                if (!candidate.IsConduitLikeConnector || !IsLightingElement(candidate.Owner))
                    return 0.0;

                if (route == null || route.Count < 2)
                    return 0.0;

                XYZ outDir = GetOutwardConnectorDirection(candidate);
                if (outDir == null || outDir.GetLength() < 0.0001)
                    return 0.0;

                XYZ routeDir;

                // The leg is taken from the start as route[1] − route[0]. From the end it is
                // route[last−1] − route[last], so in both cases it points away from the candidate
                // along the route.
                if (candidateIsStart)
                {
                    routeDir = route[1] - route[0];
                }
                else
                {
                    int last = route.Count - 1;
                    routeDir = route[last - 1] - route[last];
                }

                if (routeDir == null || routeDir.GetLength() < 0.0001)
                    return 0.0;

                // Compara apenas no plano horizontal quando ambas as projeções são significativas.
                XYZ outDirHorizontal = new XYZ(outDir.X, outDir.Y, 0.0);
                XYZ routeDirHorizontal = new XYZ(routeDir.X, routeDir.Y, 0.0);

                if (outDirHorizontal.GetLength() >= MmToFeet(5.0) && routeDirHorizontal.GetLength() >= MmToFeet(5.0))
                {
                    outDir = outDirHorizontal;
                    routeDir = routeDirHorizontal;
                }

                // Score bands by dot product: 0.85 and above is a 3000 mm bonus, 0.50 and above
                // uses the SAIDA_RETA_GUIA_RIGIDO_MM constant, 0 and above is 8000 mm, and a leg
                // heading backwards is 30000 mm.
                double dot = outDir.Normalize().DotProduct(routeDir.Normalize());

                if (dot >= 0.85)
                    return -MmToFeet(3000.0);

                if (dot >= 0.50)
                    return MmToFeet(SAIDA_RETA_GUIA_RIGIDO_MM);

                if (dot >= 0.00)
                    return MmToFeet(8000.0);

                // Rota para lado oposto: forte penalidade.
                return MmToFeet(30000.0);
            }
            catch
            {
                return 0.0;
            }
        }
        /// <summary>
        /// Builds the points a route may attach to on an element. Only connectors in the cable
        /// tray/conduit domain qualify. If there are none, a single virtual point is used, first
        /// the element's location and otherwise its bounding-box centre. Real connectors are
        /// de-duplicated by rounded position, and virtual points are grouped per owner id, so an
        /// element yields at most one virtual candidate. A null element ends with an empty list.
        /// </summary>
        private static List<CmdEletrodutoAutomatico.ConnectionCandidate> GetCandidateConnectionPoints(Element e)
        {
            var result = new List<CmdEletrodutoAutomatico.ConnectionCandidate>();

            try
            {
                foreach (Connector c in GetConnectors(e))
                {
                    if (c == null)
                        continue;

                    // The per-connector try means one connector that throws is skipped without
                    // losing the others already collected.
                    try
                    {
                        // Só conector de eletroduto/conduíte pode virar rota de ligação.
                        // Conector de qualquer outro domínio fica FORA da lista de candidatos.
                        if (IsConduitLikeConnector(c))
                        {
                            result.Add(new CmdEletrodutoAutomatico.ConnectionCandidate
                            {
                                Owner = e,
                                Point = c.Origin,
                                Connector = c,
                                IsConduitLikeConnector = true
                            });
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            // The location point is tried only when no conduit connector was found, so devices
            // that have connectors never get a virtual candidate as well.
            if (result.Count == 0)
            {
                XYZ p = GetElementLocationPoint(e);
                if (p != null)
                {
                    result.Add(new CmdEletrodutoAutomatico.ConnectionCandidate
                    {
                        Owner = e,
                        Point = p,
                        Connector = null,
                        IsConduitLikeConnector = false
                    });
                }
            }

            // The bounding-box centre is the last resort, used only when the element has neither
            // connectors nor a usable location.
            if (result.Count == 0)
            {
                XYZ p = GetBoundingBoxCenter(e);
                if (p != null)
                {
                    result.Add(new CmdEletrodutoAutomatico.ConnectionCandidate
                    {
                        Owner = e,
                        Point = p,
                        Connector = null,
                        IsConduitLikeConnector = false
                    });
                }
            }

            // evita candidatos praticamente duplicados
            return result
                .Where(p => p != null && p.Point != null)
                .GroupBy(p => p.IsConduitLikeConnector
                    ? "C:" + PointKey(p.Point)
                    : "V:" + p.Owner.Id.IntegerValue)
                .Select(g => g
                    .OrderBy(p => p.IsConduitLikeConnector ? 0 : 1)
                    .First())
                .ToList();
        }
        /// <summary>
        /// Snaps each coordinate to a 0.0001 ft grid and joins the three integers, so points closer
        /// than about half a step share a key. For example, X = 1.23456 ft becomes 12346.
        /// </summary>
        private static string PointKey(XYZ p)
        {
            double step = 0.0001; // aprox. 0,03 mm em feet
            int x = (int)Math.Round(p.X / step);
            int y = (int)Math.Round(p.Y / step);
            int z = (int)Math.Round(p.Z / step);
            return $"{x}_{y}_{z}";
        }
        /// <summary>
        /// Domain checks can throw on some connectors, so an exception is treated as "not
        /// conduit-like".
        /// </summary>
        private static bool IsConduitLikeConnector(Connector c)
        {
            try
            {
                return c != null && c.Domain == Domain.DomainCableTrayConduit;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Collects connectors from a family instance's MEP model and from an MEP curve's own
        /// connector manager. The two casts are tried independently, each inside its own try. A
        /// null element, or one without a connector manager, yields an empty list.
        /// </summary>
        private static List<Connector> GetConnectors(Element e)
        {
            var result = new List<Connector>();
            if (e == null)
                return result;

            try
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi != null)
                {
                    ConnectorSet connectors = fi.MEPModel?.ConnectorManager?.Connectors;
                    if (connectors != null)
                    {
                        foreach (Connector c in connectors)
                        {
                            if (c != null)
                                result.Add(c);
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                MEPCurve mep = e as MEPCurve;
                if (mep != null)
                {
                    ConnectorSet connectors = mep.ConnectorManager?.Connectors;
                    if (connectors != null)
                    {
                        foreach (Connector c in connectors)
                        {
                            if (c != null)
                                result.Add(c);
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }
        /// <summary>
        /// Returns the insertion point for point-based elements and the midpoint of the curve for
        /// line-based ones, using normalized parameter 0.5. Any other location kind, or an
        /// exception such as a null element, returns null.
        /// </summary>
        private static XYZ GetElementLocationPoint(Element e)
        {
            try
            {
                LocationPoint lp = e.Location as LocationPoint;
                if (lp != null) return lp.Point;

                LocationCurve lc = e.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                    return lc.Curve.Evaluate(0.5, true);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Uses the model bounding box (no view) and returns the centre of its diagonal, or null
        /// when the element has no box.
        /// </summary>
        private static XYZ GetBoundingBoxCenter(Element e)
        {
            try
            {
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null) return null;

                return new XYZ(
                    (bb.Min.X + bb.Max.X) / 2.0,
                    (bb.Min.Y + bb.Max.Y) / 2.0,
                    (bb.Min.Z + bb.Max.Z) / 2.0);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns 0.0 for a null document, an invalid id or a non-level element, which callers
        /// cannot tell apart from a real level at elevation 0.
        /// </summary>
        private static double GetLevelElevation(Document doc, ElementId levelId)
        {
            try
            {
                if (doc == null || levelId == ElementId.InvalidElementId)
                    return 0.0;

                Level lvl = doc.GetElement(levelId) as Level;
                if (lvl != null) return lvl.Elevation;
            }
            catch
            {
            }

            return 0.0;
        }

        /// <summary>
        /// Picks the level whose elevation is closest to point.Z; ties go to whichever the
        /// collector returns first. With no levels it returns InvalidElementId. There is no
        /// try/catch here, so a null document or point throws to the caller.
        /// </summary>
        private static ElementId GetBestLevelId(Document doc, XYZ point)
        {
            Level lvl = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => Math.Abs(l.Elevation - point.Z))
                .FirstOrDefault();

            return lvl != null ? lvl.Id : ElementId.InvalidElementId;
        }

        /// <summary>
        /// Converts to Revit internal length units (feet), e.g. 1000 mm → about 3.2808.
        /// </summary>
        private static double MmToFeet(double mm)
        {
            return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Inverse of MmToFeet, turning internal feet back into millimetres.
        /// </summary>
        private static double FeetToMm(double feet)
        {
            return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
        }


            /// <summary>
            /// Settings collected for a routing run: conduit type and size, panel exit rules,
            /// manual detour options, and the optional direct-from-panel and device-to-device
            /// floor/corner modes. Properties suffixed Mm hold millimetres and those suffixed Feet
            /// hold internal units, so values must be converted before they are mixed.
            /// </summary>
            private class EletrodutoConfig
        {
            public ConduitType ConduitType { get; set; }
            public double DiameterMm { get; set; }
            public double QdcManualOffsetMm { get; set; }
            public ElementId QdcFloorLevelId { get; set; }
            public double QdcBelowFloorMm { get; set; }
            public QdcExitPreference QdcPreference { get; set; }
            public ManualRouteDetourMode ManualDetourMode { get; set; }
            public double ManualDetourMm { get; set; }

            // Dispositivo -> QDC/Painel, modo opcional para rota direta.
            public bool DirectFromPanelMode { get; set; }
            public double DirectRouteClearanceMm { get; set; }
            public ElementId DirectRouteLevelId { get; set; }
            public double DirectRouteLevelElevationFeet { get; set; }

            // Dispositivo -> Dispositivo, regras de piso.
            public bool DeviceToDeviceFloorMode { get; set; }
            public ElementId DeviceFloorLevelId { get; set; }
            public double DeviceFloorLevelElevationFeet { get; set; }
            public double DeviceBelowFloorMm { get; set; }
            public bool DeviceToDeviceCornerMode { get; set; }
        }


        /// <summary>
        /// Wraps a conduit type for list controls; ToString returns Name because WPF shows an
        /// item's ToString when no template is set.
        /// </summary>
        private class ConduitTypeItem
        {
            public ConduitType Type { get; set; }
            public string Name { get; set; }
            public override string ToString() { return Name; }
        }

        private class LevelItem
        {
            public ElementId Id { get; set; }
            public string Name { get; set; }
            public double ElevationFeet { get; set; }
            /// <summary>
            /// Shows the elevation in whole millimetres using invariant culture, e.g. 9.84252 ft
            /// gives "Name (3000 mm)".
            /// </summary>
            public override string ToString() { return Name + " (" + Math.Round(FeetToMm(ElevationFeet), 0).ToString(CultureInfo.InvariantCulture) + " mm)"; }
        }


        /// <summary>
        /// Dark, branded modal message box built entirely in code, with three stacked rows: header,
        /// message text and an OK button.
        /// </summary>
        private class BelravelTechMessageWindow : Window
        {
            /// <summary>
            /// BrushConverter throws on a malformed colour string; such an error surfaces from the
            /// constructor and is handled by Show.
            /// </summary>
            private static Brush BrushFromHexLocal(string hex)
            {
                // WPF – garanta referências PresentationCore/PresentationFramework
                return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
            }

            /// <summary>
            /// Shows the WPF dialog modally. If building or showing it throws, it falls back to a
            /// Revit TaskDialog that joins instruction and content with a blank line and trims the
            /// result, with a default title when title is null.
            /// </summary>
            public static void Show(string title, string instruction, string content)
            {
                try
                {
                    var w = new BelravelTechMessageWindow(title, instruction, content);
                    w.ShowDialog();
                }
                catch
                {
                    TaskDialog.Show(title ?? "BELRAVEL Electric Tools", ((instruction ?? string.Empty) + "\n\n" + (content ?? string.Empty)).Trim());
                }
            }

            private BelravelTechMessageWindow(string title, string instruction, string content)
            {
                Title = string.IsNullOrWhiteSpace(title) ? "BELRAVEL Electric Tools" : title;
                Width = 560;
                SizeToContent = System.Windows.SizeToContent.Height;
                MinHeight = 260;
                // The height follows the content but is capped at the work area minus 40 so long
                // messages stay on screen; NoResize stops the user from changing it.
                MaxHeight = System.Windows.SystemParameters.WorkArea.Height - 40;
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                ResizeMode = System.Windows.ResizeMode.NoResize;
                Background = BrushFromHexLocal("#0D1420");
                Foreground = System.Windows.Media.Brushes.White;

                Grid root = new Grid { Margin = new System.Windows.Thickness(16) };
                root.Background = BrushFromHexLocal("#0D1420");
                // Three auto-height rows, filled in order: row 0 the header, row 1 the message,
                // row 2 the buttons.
                root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
                Content = root;

                // WPF – garanta referências PresentationCore/PresentationFramework
                LinearGradientBrush headerBrush = new System.Windows.Media.LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(1, 0)
                };
                // The gradient runs horizontally because StartPoint is (0,0) and EndPoint is
                // (1,0), blending from the first stop at the left edge to the second at the right.
                headerBrush.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0A8FE8"), 0));
                headerBrush.GradientStops.Add(new System.Windows.Media.GradientStop((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#08D19A"), 1));

                StackPanel titleStack = new StackPanel();
                titleStack.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(instruction) ? "Aviso" : instruction,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 22,
                    FontWeight = FontWeights.Bold,
                    TextWrapping = System.Windows.TextWrapping.Wrap
                });

                titleStack.Children.Add(new TextBlock
                {
                    Text = "BELRAVEL Electric Tools",
                    Foreground = BrushFromHexLocal("#EAF7FF"),
                    FontSize = 12,
                    Margin = new System.Windows.Thickness(0, 5, 0, 0),
                    TextWrapping = System.Windows.TextWrapping.Wrap
                });

                Border header = new Border
                {
                    Background = headerBrush,
                    CornerRadius = new System.Windows.CornerRadius(14),
                    Padding = new System.Windows.Thickness(18),
                    Margin = new System.Windows.Thickness(0, 0, 0, 12),
                    Child = titleStack
                };
                Grid.SetRow(header, 0);
                root.Children.Add(header);

                Border textBorder = new Border
                {
                    Background = BrushFromHexLocal("#1F2937"),
                    BorderBrush = BrushFromHexLocal("#0EA5E9"),
                    BorderThickness = new System.Windows.Thickness(1),
                    CornerRadius = new System.Windows.CornerRadius(10),
                    Padding = new System.Windows.Thickness(14),
                    Margin = new System.Windows.Thickness(0, 0, 0, 12)
                };

                TextBlock txt = new TextBlock
                {
                    Text = content ?? string.Empty,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 13,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    LineHeight = 20
                };

                textBorder.Child = txt;
                Grid.SetRow(textBorder, 1);
                root.Children.Add(textBorder);

                StackPanel buttonPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new System.Windows.Thickness(0, 4, 0, 0)
                };

                Button okButton = new Button();
                okButton.Content = "OK";
                okButton.Width = 110;
                okButton.Height = 34;
                okButton.FontWeight = FontWeights.SemiBold;
                okButton.Foreground = System.Windows.Media.Brushes.White;
                okButton.Background = BrushFromHexLocal("#2563EB");
                okButton.BorderBrush = BrushFromHexLocal("#38BDF8");
                okButton.BorderThickness = new System.Windows.Thickness(1);
                // Setting DialogResult to true makes ShowDialog return true before the window
                // closes.
                okButton.Click += (s, e) => { DialogResult = true; Close(); };
                buttonPanel.Children.Add(okButton);

                Grid.SetRow(buttonPanel, 2);
                root.Children.Add(buttonPanel);
            }

            private void OkButton_Click(object s, System.Windows.RoutedEventArgs e)
            {
                DialogResult = true;
                Close();
            }
        }
        private partial class EletrodutoConfigWindow : System.Windows.Window
        {
            private readonly ComboBox _tipoCombo;
            private readonly ComboBox _diametroCombo;
            private readonly ComboBox _nivelPisoCombo;
            private readonly TextBox _abaixoPisoText;
            private readonly RadioButton _saidaSuperior;
            private readonly RadioButton _saidaInferior;
            private readonly RadioButton _saidaLateral;
            private readonly RadioButton _saidaAuto;
            private readonly CheckBox _rotaDiretaQdc;
            private readonly ComboBox _nivelRotaDiretaCombo;
            private readonly TextBox _folgaRotaDiretaText;
            private readonly CheckBox _rotaDispositivosPeloPiso;
            private readonly CheckBox _rotaDispositivosPelaQuina;
            private readonly ComboBox _nivelDispositivosPisoCombo;
            private readonly TextBox _abaixoDispositivosPisoText;

            /// <summary>
            /// Only the window itself can assign the resulting configuration, because the setter is
            /// private.
            /// </summary>
            public EletrodutoConfig Config { get; private set; }
        }
    }
}
