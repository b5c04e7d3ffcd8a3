/*
 * Decides, for an automatic conduit command in Revit, what kind of element a connection point
 * belongs to and how attractive each candidate point or route is. Every classifier joins and
 * lowercases the element's category, instance, type and family names plus a few string parameters
 * through GetElementSearchText, then looks for Portuguese and English keywords in that text.
 * ShouldUseExitStub marks panel-like owners, and the panel scoring and filtering methods return a
 * neutral result for any other owner. Scores and penalties are plain doubles built from MmToFeet
 * lengths, where a smaller value means a preferred choice. The Prefer methods narrow a candidate
 * list to one element's physical conduit-like connectors, and most methods swallow exceptions and
 * return null, false, zero or the input list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        // ==========================================
        // MÉTODOS DE EIXO DE PASSAGEM
        // ==========================================
        static XYZ GetFirstSignificantDirection(List<XYZ> route, bool fromStart)
        {
            try
            {
                // A route needs at least two points to have a direction; otherwise null tells the
                // caller that no direction exists.
                if (route == null || route.Count < 2)
                    return null;

                // Steps shorter than MmToFeet(40) are ignored, so a very short first segment near
                // the endpoint does not set the direction.
                double tol = MmToFeet(40.0);

                if (fromStart)
                {
                    // prev stays fixed at the first point, so each later point is measured from
                    // the route start and not from its neighbour; with points at distances 0.01,
                    // 0.02 and 2.0 from the start and a tolerance above 0.02, the third point sets
                    // the direction.
                    XYZ prev = route[0];
                    for (int i = 1; i < route.Count; i++)
                    {
                        XYZ cur = route[i];
                        // Null points are skipped; if the anchor itself is null, every iteration
                        // is skipped and the method returns null.
                        if (prev == null || cur == null) continue;
                        XYZ v = cur - prev;
                        if (v.GetLength() >= tol)
                            return v.Normalize();
                    }
                }
                else
                {
                    // Mirrors the forward scan: it is anchored at the last point and walks
                    // backwards, so the returned vector points from the route end back into the
                    // route.
                    XYZ prev = route[route.Count - 1];
                    for (int i = route.Count - 2; i >= 0; i--)
                    {
                        XYZ cur = route[i];
                        if (prev == null || cur == null) continue;
                        XYZ v = cur - prev;
                        if (v.GetLength() >= tol)
                            return v.Normalize();
                    }
                }
            }
            catch
            {
            }

            // Reached when no point lies at least the tolerance away from the anchor, or when any
            // step threw.
            return null;
        }

        static double CalculateRouteScore(List<XYZ> route)
        {
            // An invalid route gets a huge but finite score so that any real route beats it, and
            // dividing by four leaves room to add a few such scores without reaching infinity.
            if (route == null || route.Count < 2) return double.MaxValue / 4.0;
            double total = 0.0;
            for (int i = 0; i < route.Count - 1; i++)
            {
                // A segment that touches a null point adds no length instead of failing the whole
                // score.
                if (route[i] != null && route[i + 1] != null)
                    total += route[i].DistanceTo(route[i + 1]);
            }
            // Each interior vertex adds a fixed cost of MmToFeet(CRUZAMENTO_SALTO_ALTURA_MM), so
            // at equal length the route with fewer vertices wins; four points with segment lengths
            // 1, 2 and 3 score 6 plus twice that cost.
            total += Math.Max(0, route.Count - 2) * MmToFeet(CRUZAMENTO_SALTO_ALTURA_MM);
            return total;
        }

        // ==========================================
        // DISTRIBUTION BOARD RECOGNITION HELPERS
        // ==========================================
        static bool IsDistributionBoardEquipment(Element element)
        {
            try
            {
                string all = (GetElementSearchText(element) ?? "").ToLowerInvariant();
                // Any one of these lowercase keywords anywhere in the combined search text marks
                // the element as a distribution board.
                return all.Contains("qdc") ||
                       all.Contains("quadro de distribuição") ||
                       all.Contains("quadro de distribuicao");
            }
            catch
            {
                return false;
            }
        }

        static bool IsMeteringEquipment(Element element)
        {
            try
            {
                string all = (GetElementSearchText(element) ?? "").ToLowerInvariant();
                // This is broader than a metering pole: any text containing "medidor", "medição"
                // or "medicao" alone is enough to match.
                return all.Contains("poste de medição") ||
                       all.Contains("poste de medicao") ||
                       all.Contains("medidor") ||
                       all.Contains("medição") ||
                       all.Contains("medicao");
            }
            catch
            {
                return false;
            }
        }

        // ==========================================
        // RECURSOS TÉCNICOS POR TIPO DE EQUIPAMENTO
        // ==========================================
        static bool ShouldUseExitStub(Element element)
        {
            try
            {
                if (element == null) return false;

                // The exclusions are tested before the panel keywords, so an element matching both
                // is not treated as a panel; any text with "quadro", "painel" or "panel" that
                // passes the exclusions returns true.
                string all = (GetElementSearchText(element) ?? "").ToLowerInvariant();

                // Estes são equipamentos de acesso/passagem, não destino de força/carga.
                if (IsMeteringEquipment(element) ||
                    all.Contains("caixa de passagem") ||
                    all.Contains("caixa passagem") ||
                    all.Contains("condulete") ||
                    all.Contains("condulet"))
                    return false;

                // QDC, quadro, painel e similares costumam ter conectores reais.
                return all.Contains("qdc") ||
                       all.Contains("quadro de distribuição") ||
                       all.Contains("quadro de distribuicao") ||
                       all.Contains("quadro elétrico") ||
                       all.Contains("quadro eletrico") ||
                       all.Contains("quadro") ||
                       all.Contains("painel") ||
                       all.Contains("panel");
            }
            catch
            {
                return false;
            }
        }

        // ==========================================
        // LIGHTING RECOGNITION HELPERS
        // ==========================================
        static bool IsLightingElement(Element element)
        {
            try
            {
                if (element == null) return false;

                // Switches and outlets are rejected first, so a switch whose text also mentions a
                // lamp or light is never classed as lighting, and one element cannot stand on both
                // sides of IsSwitchOrOutletToLightingPair.
                if (IsSwitchElement(element) || IsOutletElement(element))
                    return false;

                // Category and instance name are also tested with short stems such as "lumin",
                // "lamp" and "light", while the combined text is tested only with full words, so
                // the stems widen the match for those two fields alone.
                string category = element.Category != null ? element.Category.Name.ToLowerInvariant() : "";
                string name = (element.Name ?? "").ToLowerInvariant();
                string all = GetElementSearchText(element);

                return category.Contains("lumin") ||
                       category.Contains("lighting fixture") ||
                       category.Contains("luminária") ||
                       category.Contains("luminaria") ||
                       name.Contains("lumin") ||
                       name.Contains("lamp") ||
                       name.Contains("light") ||
                       all.Contains("luminária") ||
                       all.Contains("luminaria") ||
                       all.Contains("luminaire") ||
                       all.Contains("lighting fixture") ||
                       all.Contains("lampada") ||
                       all.Contains("lâmpada");
            }
            catch
            {
                return false;
            }
        }

        static bool ShouldUseLightingExitStub(ConnectionCandidate candidate)
        {
            try
            {
                // Only a real, conduit-like connector on a lighting owner qualifies; virtual
                // exits, which carry no Connector, are excluded.
                return candidate != null &&
                       candidate.Owner != null &&
                       candidate.Connector != null &&
                       candidate.IsConduitLikeConnector &&
                       IsLightingElement(candidate.Owner);
            }
            catch
            {
                return false;
            }
        }

        // ==========================================
        // DISTRIBUTION BOARD CONNECTOR PREFERENCE HELPERS
        // A saída deve ser escolhida pelo conector físico real do QDC/quadro/painel.
        // Condutor virtual fica somente como fallback e com penalidade alta.
        // ==========================================
        static double GetPanelInferiorPhysicalPreferencePenalty(ConnectionCandidate candidate)
        {
            try
            {
                // Zero is the neutral result: missing data or a non-panel owner leaves the
                // candidate's ranking to the other scores.
                if (candidate == null || candidate.Owner == null || candidate.Point == null)
                    return 0.0;

                if (!ShouldUseExitStub(candidate.Owner))
                    return 0.0;

                double minZ;
                double maxZ;
                // GetPhysicalConnectorZRange fills minZ and maxZ for the owner, and the
                // candidate's height is normalised against that range below.
                GetPhysicalConnectorZRange(candidate.Owner, out minZ, out maxZ);

                // The span has a floor of MmToFeet(50), so a panel whose connectors all sit at one
                // height does not divide by zero or inflate the ratio.
                double span = Math.Max(MmToFeet(50.0), maxZ - minZ);
                // Points below minZ are clamped to zero distance, so they score like the lowest
                // connector.
                double distanceFromBottom = Math.Max(0.0, candidate.Point.Z - minZ);

                // Quanto mais baixo estiver o conector, menor deve ser o score.
                double penalty = (distanceFromBottom / span) * MmToFeet(260000.0);

                // The height term grows linearly from zero at the lowest connector to
                // MmToFeet(260000) at the top; with minZ 0, maxZ 1 and a point at 0.5 it is half
                // of that value.
                double dirZ = GetConnectorDirectionZ(candidate);

                // Se o Revit informa que o conector aponta para baixo, isso é forte evidência física.
                if (dirZ < -0.25)
                    penalty -= MmToFeet(60000.0) * Math.Min(1.0, Math.Abs(dirZ));

                // Conector elétrico conduite geralmente é mais confiável que conector genérico.
                if (candidate.IsConduitLikeConnector)
                    penalty -= MmToFeet(5000.0);

                // Condutor virtual é fallback.
                if (candidate.IsVirtualDeviceExit)
                    penalty += MmToFeet(200000.0);

                // The result can be negative: a downward dirZ of -0.5 subtracts half of
                // MmToFeet(60000). The full height range, MmToFeet(260000), outweighs the
                // MmToFeet(200000) added for a virtual exit, so a virtual exit low on the panel
                // can still outrank a physical connector at the top.
                return penalty;
            }
            catch
            {
                return 0.0;
            }
        }

        static double GetPanelLateralPhysicalPreferencePenalty(ConnectionCandidate candidate)
        {
            try
            {
                if (candidate == null || candidate.Owner == null || candidate.Point == null)
                    return 0.0;

                // Lateral position is measured from the owner's bounding-box center in plan,
                // ignoring height.
                XYZ ctr = GetBoundingBoxCenter(candidate.Owner);
                if (ctr == null)
                    return 0.0;

                XYZ v = candidate.Point - ctr;
                XYZ horiz = new XYZ(v.X, v.Y, 0);
                // A connector within MmToFeet(20) of the vertical axis through the center sits on
                // the top or bottom rather than a side, so it gets a fixed MmToFeet(20000) and
                // skips the finer scoring.
                if (horiz.GetLength() < MmToFeet(20.0))
                    return MmToFeet(20000.0);

                double penalty = 0.0;

                // Prefere lateral com menor variação vertical.
                double verticalOffset = Math.Abs(candidate.Point.Z - ctr.Z);
                // The height difference from the center is weighted by five, so a side connector
                // level with the center adds nothing here and one that is one unit higher adds 5.
                penalty += verticalOffset * 5.0;

                // A failure while reading the direction keeps the penalty built so far, instead of
                // falling through to the outer zero.
                try
                {
                    // Only real connectors get the direction check; an outward direction with no
                    // horizontal part, or a null direction, points straight up or down and adds
                    // MmToFeet(2000).
                    if (candidate.Connector != null)
                    {
                        XYZ outDir = GetOutwardConnectorDirection(candidate);
                        XYZ outHoriz = outDir != null
                            ? new XYZ(outDir.X, outDir.Y, 0)
                            : XYZ.Zero;

                        if (outHoriz.GetLength() < 0.0001)
                            penalty += MmToFeet(2000.0);
                    }
                }
                catch
                {
                }

                return penalty;
            }
            catch
            {
                return 0.0;
            }
        }

        static double GetPanelConnectorPreferencePenalty(
            ConnectionCandidate candidate,
            QdcExitPreference preference,
            View activeView)
        {
            try
            {
                if (candidate == null || candidate.Owner == null || candidate.Point == null)
                    return 0.0;

                // Non-panel owners are not steered by the exit preference at all.
                if (!ShouldUseExitStub(candidate.Owner))
                    return 0.0;

                // AutomaticoCentral adds nothing and leaves panel exits to the other scores; any
                // preference value not matched below also returns zero.
                if (preference == QdcExitPreference.AutomaticoCentral)
                    return 0.0;

                // The lateral scorer does not check the owner type itself; the panel gate above is
                // what limits it to panels.
                if (preference == QdcExitPreference.Lateral)
                    return GetPanelLateralPhysicalPreferencePenalty(candidate);

                if (preference == QdcExitPreference.Inferior)
                    return GetPanelInferiorPhysicalPreferencePenalty(candidate);

                if (preference == QdcExitPreference.Superior)
                    return GetPanelSuperiorPhysicalPreferencePenalty(candidate);
                return 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        static double GetPanelSuperiorPhysicalPreferencePenalty(ConnectionCandidate candidate)
        {
            try
            {
                if (candidate == null || candidate.Owner == null || candidate.Point == null)
                    return 0.0;

                if (!ShouldUseExitStub(candidate.Owner))
                    return 0.0;

                // The reference set is the owner's real conduit-like connectors, rebuilt from
                // GetCandidateConnectionPoints on each call, so a virtual candidate being scored
                // is still compared against them.
                var physCands = GetCandidateConnectionPoints(candidate.Owner)
                    .Where(c => c != null && c.Connector != null && c.IsConduitLikeConnector && c.Point != null && !c.IsVirtualDeviceExit)
                    .ToList();

                if (physCands.Count == 0)
                    return 0.0;

                double maxZ = physCands.Max(c => c.Point.Z);
                double minZ = physCands.Min(c => c.Point.Z);
                double spanZ = maxZ - minZ;

                // Connectors within MmToFeet(35) of the top count as one level, and the total
                // spread must reach MmToFeet(45) before heights are treated as distinct.
                double zTol = MmToFeet(35.0);
                double bigPenalty = MmToFeet(50000.0);

                // Quando há distinção real de alturas, o topo físico deve ter prioridade forte sobre o condutor virtual.
                if (spanZ >= MmToFeet(45.0))
                {
                    // Candidates at the top level get a large negative score, lowered further by
                    // ten times their Z so that the highest wins; all others get a large positive
                    // score that grows by a hundred times their drop below the top, so a point 0.2
                    // below maxZ gets bigPenalty plus 20.
                    if (Math.Abs(candidate.Point.Z - maxZ) <= zTol)
                        return -bigPenalty - candidate.Point.Z * 10.0;

                    return bigPenalty + (Math.Abs(maxZ - candidate.Point.Z) * 100.0);
                }

                // Se nao ha diferenca significativa de altura, usa a direcao real dos conectores
                // quando o Revit disponibilizar essa informacao.
                double candidateDir = GetConnectorDirectionZ(candidate);
                // With flat heights, direction decides: if some connector points upward by more
                // than 0.25, candidates within 0.1 of that best get the bonus and all others the
                // penalty; with a best of 0.9, a candidate at 0.85 is favoured and one at 0.7 is
                // not.
                double bestDir = physCands.Max(c => GetConnectorDirectionZ(c));
                if (bestDir > 0.25)
                {
                    if (candidateDir >= bestDir - 0.1)
                        return -bigPenalty;
                    return bigPenalty;
                }

                // Neither height nor direction separates the connectors, so the preference stays
                // neutral.
                return 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        // ==========================================
        // Em encontro comum:
        // - Dispositivo com múltiplos conectores considera cada conector de forma independente.
        // - Penaliza quando o conector selecionado aponta para o lado oposto ao outro ponto.
        // ==========================================
        static double GetDeviceConnectorPenalty(ConnectionCandidate deviceCandidate, ConnectionCandidate otherCandidate)
        {
            try
            {
                if (deviceCandidate == null || otherCandidate == null)
                    return 0.0;

                if (deviceCandidate.Owner == null || deviceCandidate.Point == null || otherCandidate.Point == null)
                    return 0.0;

                // Panels are scored by the exit-preference methods instead, so this penalty
                // applies to ordinary devices only.
                if (ShouldUseExitStub(deviceCandidate.Owner))
                    return 0.0;

                XYZ ctr = GetBoundingBoxCenter(deviceCandidate.Owner);
                if (ctr == null)
                    return 0.0;

                // Both vectors start at the device's bounding-box center; zero-length vectors are
                // skipped because they have no direction to normalise.
                XYZ a = deviceCandidate.Point - ctr;
                XYZ b = otherCandidate.Point - ctr;
                if (a.GetLength() < 0.0001 || b.GetLength() < 0.0001)
                    return 0.0;

                // A negative dot product means an angle above 90 degrees; a connector on the +X
                // side with the other point on the −X side gives about -1 and draws the penalty,
                // while any angle up to 90 degrees costs nothing.
                double dot = a.Normalize().DotProduct(b.Normalize());
                if (dot >= 0.0)
                    return 0.0;

                // Conector com vetor oposto em relação ao centro do dispositivo recebe penalidade fixa
                // (faz o script preferir o conector cujo vetor aponta "pra fora").
                return MmToFeet(1000.0);
            }
            catch
            {
                return 0.0;
            }
        }
        
        static bool IsSwitchOrOutletToLightingPair(ConnectionCandidate a, ConnectionCandidate b)
        {
            try
            {
                // The test is symmetric, so the order of the two candidates does not matter.
                if (a == null || b == null) return false;
                return (IsSwitchOrOutletElement(a.Owner) && IsLightingElement(b.Owner)) ||
                       (IsLightingElement(a.Owner) && IsSwitchOrOutletElement(b.Owner));
            }
            catch
            {
                return false;
            }
        }

        // ==========================================
        // DEVICE TYPE RECOGNITION HELPERS
        // ==========================================
        static bool IsSwitchOrOutletElement(Element element)
        {
            // Power points count here too, so a power point paired with a lighting element is
            // treated like a switch or outlet.
            return IsSwitchElement(element) || IsOutletElement(element) || IsPowerPointElement(element);
        }

        static bool IsSwitchElement(Element element)
        {
            try
            {
                // There is no lowercasing or null check here: GetElementSearchText already returns
                // lowercase text and an empty string for a null element, so a null element yields
                // false.
                string all = GetElementSearchText(element);
                // The keywords must stay lowercase to match the search text; "paralelo" and "three
                // way" extend the match to multi-way switching.
                return all.Contains("interrupt") ||
                       all.Contains("switch") ||
                       all.Contains("tecla") ||
                       all.Contains("acionamento") ||
                       all.Contains("comando") ||
                       all.Contains("pulsador") ||
                       all.Contains("botoeira") ||
                       all.Contains("botao") ||
                       all.Contains("botão") ||
                       all.Contains("paralelo") ||
                       all.Contains("three way") ||
                       all.Contains("three-way");
            }
            catch
            {
                return false;
            }
        }

        static bool IsOutletElement(Element element)
        {
            try
            {
                // Matches are plain substrings, so short keywords such as "tug", "tue" and "plug"
                // also hit any longer word that contains them.
                string all = GetElementSearchText(element);
                return all.Contains("tomada") ||
                       all.Contains("outlet") ||
                       all.Contains("receptacle") ||
                       all.Contains("plug") ||
                       all.Contains("socket") ||
                       all.Contains("tug") ||
                       all.Contains("tue");
            }
            catch
            {
                return false;
            }
        }

        static bool IsPowerPointElement(Element element)
        {
            try
            {
                if (element == null) return false;

                // Panel-like elements, and those accepted by IsRigidConduleteElement, are rejected
                // first, so even text containing the broad "força" or "forca" keywords cannot make
                // them power points.
                if (ShouldUseExitStub(element))
                    return false;

                if (IsRigidConduleteElement(element)) return false;

                string all = GetElementSearchText(element);

                // Because the bare "força" and "forca" checks end the list, any text with those
                // words matches; the other phrases add matches for "carga", "motor", "equipamento"
                // and the English terms.
                return all.Contains("ponto de força") ||
                       all.Contains("ponto de forca") ||
                       all.Contains("ponto força") ||
                       all.Contains("ponto forca") ||
                       all.Contains("ponto de carga") ||
                       all.Contains("ponto carga") ||
                       all.Contains("ponto motor") ||
                       all.Contains("ponto de motor") ||
                       all.Contains("ponto de equipamento") ||
                       all.Contains("ponto equipamento") ||
                       all.Contains("power point") ||
                       all.Contains("equipment point") ||
                       all.Contains("motor point") ||
                       all.Contains("força") ||
                       all.Contains("forca");
            }
            catch
            {
                return false;
            }
        }

        static string GetElementSearchText(Element element)
        {
            try
            {
                // A null element yields an empty string, which makes every keyword test false.
                if (element == null) return "";

                // Parts come from several sources; duplicates, such as a family name read both
                // from the type and from the instance symbol, do no harm to substring tests.
                List<string> parts = new List<string>();

                // Each property read sits in its own try, so one failing value does not drop the
                // others.
                try { if (element.Category != null && !string.IsNullOrWhiteSpace(element.Category.Name)) parts.Add(element.Category.Name); } catch { }
                try { if (!string.IsNullOrWhiteSpace(element.Name)) parts.Add(element.Name); } catch { }

                try
                {
                    Document doc = element.Document;
                    ElementId typeId = element.GetTypeId();
                    // The type element is looked up through the document only when the element has
                    // a valid type id.
                    if (doc != null && typeId != ElementId.InvalidElementId)
                    {
                        Element type = doc.GetElement(typeId);
                        if (type != null)
                        {
                            try { if (!string.IsNullOrWhiteSpace(type.Name)) parts.Add(type.Name); } catch { }

                            FamilySymbol symbol = type as FamilySymbol;
                            if (symbol != null)
                            {
                                try { if (!string.IsNullOrWhiteSpace(symbol.FamilyName)) parts.Add(symbol.FamilyName); } catch { }
                                try { if (symbol.Family != null && !string.IsNullOrWhiteSpace(symbol.Family.Name)) parts.Add(symbol.Family.Name); } catch { }
                            }
                        }
                    }
                }
                catch { }

                try
                {
                    FamilyInstance fi = element as FamilyInstance;
                    if (fi != null)
                    {
                        try { if (fi.Symbol != null && !string.IsNullOrWhiteSpace(fi.Symbol.Name)) parts.Add(fi.Symbol.Name); } catch { }
                        try { if (fi.Symbol != null && !string.IsNullOrWhiteSpace(fi.Symbol.FamilyName)) parts.Add(fi.Symbol.FamilyName); } catch { }
                        try { if (fi.Symbol != null && fi.Symbol.Family != null && !string.IsNullOrWhiteSpace(fi.Symbol.Family.Name)) parts.Add(fi.Symbol.Family.Name); } catch { }
                    }
                }
                catch { }

                // Portuguese and English parameter names are both tried, and only string-typed
                // parameters contribute, so numeric parameters with these names are ignored.
                string[] paramNames = new string[] { "Tipo", "Type", "Nome", "Name", "Descrição", "Descricao", "Description", "Família", "Familia", "Family" };
                foreach (string pName in paramNames)
                {
                    try
                    {
                        Parameter p = element.LookupParameter(pName);
                        if (p != null && p.StorageType == StorageType.String)
                        {
                            string s = p.AsString();
                            if (!string.IsNullOrWhiteSpace(s)) parts.Add(s);
                        }
                    }
                    catch { }
                }

                // Lowercasing here lets every classifier compare against lowercase keywords;
                // because the parts are joined with spaces, a multi-word keyword can match across
                // the end of one part and the start of the next.
                return string.Join(" ", parts).ToLowerInvariant();
            }
            catch
            {
                return "";
            }
        }

        static bool IsOutletToOutletPair(ConnectionCandidate a, ConnectionCandidate b)
        {
            try
            {
                if (a == null || b == null) return false;
                // Both owners must be outlets, so a switch or power point on either side makes
                // this false.
                return IsOutletElement(a.Owner) && IsOutletElement(b.Owner);
            }
            catch { return false; }
        }

        static void AddTopExitVirtualCandidateForLightingPair(List<ConnectionCandidate> candidates, Element element, Element other)
        {
            // TOP é a ação explícita do usuário. Não crie saída auxiliar automática
            // em encontro comum de caixinhas.
            return;
        }

        /// <summary>
        /// Builds a virtual exit at the top center of the element's model bounding box, with no
        /// Connector, IsConduitLikeConnector false and IsVirtualDeviceExit true, so the filters
        /// that require a physical conduit-like connector skip it; it returns null when the element
        /// or its box is missing.
        /// </summary>
        static ConnectionCandidate BuildTopExitVirtualCandidate(Element element)
        {
            try
            {
                if (element == null) return null;

                BoundingBoxXYZ bb = element.get_BoundingBox(null);
                if (bb == null) return null;

                double x = (bb.Min.X + bb.Max.X) / 2.0;
                double y = (bb.Min.Y + bb.Max.Y) / 2.0;
                // Math.Max takes the upper face whichever corner holds the larger Z.
                double z = Math.Max(bb.Min.Z, bb.Max.Z);

                return new ConnectionCandidate
                {
                    Owner = element,
                    Point = new XYZ(x, y, z),
                    Connector = null,
                    IsConduitLikeConnector = false,
                    IsVirtualDeviceExit = true
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Narrows the list to the device's physical conduit-like connectors that face the route
        /// height routeZ. When it narrows, the result holds only that device's connectors, which
        /// drops virtual exits and candidates of other owners; when it cannot decide, it returns
        /// the input list unchanged.
        /// </summary>
        static List<ConnectionCandidate> PreferDeviceConnectorTowardDirectRouteLevel(List<ConnectionCandidate> candidates, Element deviceElement, double routeZ)
        {
            try
            {
                if (candidates == null || candidates.Count == 0 || deviceElement == null)
                    return candidates ?? new List<ConnectionCandidate>();

                List<ConnectionCandidate> devicePhys = candidates
                    .Where(c => c != null && c.Owner != null && c.Owner.Id == deviceElement.Id &&
                                c.Connector != null && c.IsConduitLikeConnector && c.Point != null && !c.IsVirtualDeviceExit)
                    .ToList();

                if (devicePhys.Count == 0)
                    return candidates;

                XYZ bb = GetBoundingBoxCenter(deviceElement);
                // The reference height comes from the bounding-box center, then from the location
                // point, and only when both are missing from the average connector height.
                XYZ loc = bb != null ? bb : GetElementLocationPoint(deviceElement);
                double refZ;
                if (loc != null)
                    refZ = loc.Z;
                else
                    refZ = devicePhys.Average(c => c.Point.Z);

                double deviceTol = MmToFeet(40.0);
                bool routeAbove = routeZ > refZ + deviceTol;
                bool routeBelow = routeZ < refZ - deviceTol;
                // A route within MmToFeet(40) above or below the reference height gives no
                // preference, so the list is returned as it is.
                if (!routeAbove && !routeBelow)
                    return candidates;

                if (routeAbove)
                {
                    // Direction is tried first: with connector dirZ values 0.9, 0.85 and 0 the
                    // best is 0.9 and the first two are kept; with no connector above 0.2, the
                    // choice falls through to height.
                    double bestUpDir = devicePhys.Max(c => GetConnectorDirectionZ(c));
                    if (bestUpDir > 0.2)
                    {
                        var up = devicePhys.Where(c => GetConnectorDirectionZ(c) >= bestUpDir - 0.1).ToList();
                        if (up.Count > 0)
                            return up;
                    }

                    double maxZ = devicePhys.Max(c => c.Point.Z);
                    // The height fallback keeps the connectors within MmToFeet(35) of the highest
                    // one, which always includes the highest itself.
                    var upByZ = devicePhys.Where(c => Math.Abs(c.Point.Z - maxZ) <= MmToFeet(35.0)).ToList();
                    return upByZ.Count > 0 ? upByZ : candidates;
                }
                else
                {
                    // Mirror case for a route below: the most downward direction under -0.2 wins
                    // with 0.1 of slack, otherwise the lowest connectors within MmToFeet(35) are
                    // kept.
                    double bestDownDir = devicePhys.Min(c => GetConnectorDirectionZ(c));
                    if (bestDownDir < -0.2)
                    {
                        var down = devicePhys.Where(c => GetConnectorDirectionZ(c) <= bestDownDir + 0.1).ToList();
                        if (down.Count > 0)
                            return down;
                    }

                    double minZ = devicePhys.Min(c => c.Point.Z);
                    var downByZ = devicePhys.Where(c => Math.Abs(c.Point.Z - minZ) <= MmToFeet(35.0)).ToList();
                    return downByZ.Count > 0 ? downByZ : candidates;
                }
            }
            catch
            {
                return candidates ?? new List<ConnectionCandidate>();
            }
        }

        /// <summary>
        /// Applies the superior exit preference as a filter instead of a score: it returns the
        /// panel's topmost physical connectors, or the input list when the element is not
        /// panel-like, has fewer than two such connectors, or they cannot be told apart by
        /// direction or height.
        /// </summary>
        static List<ConnectionCandidate> PreferTopPhysicalConnectorForPanelSuperior(List<ConnectionCandidate> candidates, Element panelElement)
        {
            try
            {
                if (candidates == null || candidates.Count == 0)
                    return candidates ?? new List<ConnectionCandidate>();

                if (panelElement == null || !ShouldUseExitStub(panelElement))
                    return candidates;

                var physCands = candidates
                    .Where(c => c != null && c.Owner != null &&
                                c.Owner.Id == panelElement.Id &&
                                c.Connector != null &&
                                c.IsConduitLikeConnector &&
                                c.Point != null &&
                                !c.IsVirtualDeviceExit)
                    .ToList();

                // With zero or one physical connector there is nothing to choose between, so the
                // list passes through untouched, virtual exits included.
                if (physCands.Count <= 1)
                    return candidates;

                // Conectores que apontam pra cima têm prioridade: preferir o de saída mais "para cima"
                double bestUpDir = physCands.Max(c => GetConnectorDirectionZ(c));
                // Same rule as the superior scorer: an upward direction above 0.25 wins, and
                // connectors within 0.1 of the best are kept.
                if (bestUpDir > 0.25)
                {
                    var upCands = physCands.Where(c => GetConnectorDirectionZ(c) >= bestUpDir - 0.1).ToList();
                    if (upCands.Count > 0)
                        return upCands;
                }

                double tolZ = MmToFeet(35.0);
                double minZ = physCands.Min(c => c.Point.Z);
                double maxZ = physCands.Max(c => c.Point.Z);

                var topPhys = physCands.Where(c => Math.Abs(c.Point.Z - maxZ) <= tolZ).ToList();
                // Height separates connectors only when their spread reaches MmToFeet(45); then
                // those within MmToFeet(35) of the top are returned, otherwise the input list
                // stays as it is.
                if (maxZ - minZ >= MmToFeet(45.0) && topPhys.Count > 0)
                    return topPhys;

                return candidates;
            }
            catch
            {
                return candidates ?? new List<ConnectionCandidate>();
            }
        }
    }
}
