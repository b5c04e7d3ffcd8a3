/*
 * Runs a set of electrical-model checks on a Revit document and the geometry and text helpers they
 * depend on. Each Verificar… method scans elements or electrical systems and appends a
 * CheckEletricoAlerta to the shared resultado.Alertas list; a method that throws stops quietly and
 * keeps only the alerts added before the failure. Conduit-connection helpers first look at real
 * connector links and then fall back to distance tests against conduit endpoints, fixture
 * connectors and padded bounding boxes. Text helpers turn parameter values, panel names and switch
 * IDs into comparable keys, so one fixture and one switch can be paired by a shared command
 * letter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace EvviLin.Commands
{
    public partial class CmdCheckEletrico : IExternalCommand
    {
        /// <summary>
        /// Compares switch IDs against fixture IDs after both pass through NormalizarIdComando, so
        /// a switch marked "A" matches a fixture marked "11A", since both become "a". Because
        /// normalization keeps only the trailing letter, fixtures "11A" and "23A" give the same
        /// key.
        /// </summary>
        private static void VerificarComandosSemLuminariaAssociada(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                // Builds the set of normalized fixture IDs once, so each switch lookup is a hash
                // probe. Blank IDs are left out, so an empty string can never produce a match.
                HashSet<string> luminariasIds = new HashSet<string>(ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures)
                    .Select(l => NormalizarIdComando(ObterIdComando(l)))
                    .Where(v => !string.IsNullOrWhiteSpace(v)));

                // Switches without an ID are skipped below and are never reported by this check.
                List<Element> comandos = ColetarComandosInterruptoresBelravel(doc);

                foreach (Element cmd in comandos)
                {
                    if (cmd == null) continue;
                    string id = NormalizarIdComando(ObterIdComando(cmd));
                    if (string.IsNullOrWhiteSpace(id)) continue;

                    // An alert is added only when no lighting fixture carries the same normalized
                    // command key.
                    if (!luminariasIds.Contains(id))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Comando sem luminária associada",
                            Elemento = ObterNomeElemento(cmd),
                            ElementIdValue = BelravelIdInt(cmd.Id),
                            Descricao = "O comando/interruptor possui ID, mas nenhuma luminária com o mesmo ID foi encontrada."
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Only fittings whose search text marks them as part of the BELRAVEL/V8 wiring flow are
        /// checked. Of those, only the lighting-fixture category is reported, even though three
        /// categories are collected.
        /// </summary>
        private static void VerificarParametrosBelravelObrigatorios(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                List<Element> todos = new List<Element>();
                todos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));
                todos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures));
                todos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingDevices));

                foreach (Element e in todos)
                {
                    if (e == null) continue;
                    // The terms below are lowercase, so the match works only if
                    // GetElementSearchText returns lowercased text. "fiacao" and "fiação" are both
                    // listed so accented and unaccented spellings are accepted.
                    string search = GetElementSearchText(e);

                    bool ehFluxoBelravel =
                        search.Contains("belravel") ||
                        search.Contains("v8") ||
                        search.Contains("fiacao") ||
                        search.Contains("fiação");

                    if (!ehFluxoBelravel)
                        continue;

                    if (!IsLightingElementByCategory(e))
                        continue;

                    // Uses the raw ObterIdComando value, not the normalized one, so any non-blank
                    // text counts as filled here.
                    string id = ObterIdComando(e);
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Parâmetro BELRAVEL vazio",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "Luminária do fluxo BELRAVEL/V8 sem ID de comando preenchido."
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns every non-null connector on the conduit. On a null conduit, a missing manager or
        /// an exception, it returns an empty list rather than null, so callers can loop without
        /// checks.
        /// </summary>
        private static List<Connector> GetConduitEndConnectors(Conduit conduit)
        {
            List<Connector> lista = new List<Connector>();

            try
            {
                if (conduit == null || conduit.ConnectorManager == null)
                    return lista;

                ConnectorSet conjunto = conduit.ConnectorManager.Connectors;
                if (conjunto == null)
                    return lista;

                foreach (Connector c in conjunto)
                {
                    if (c != null)
                        lista.Add(c);
                }
            }
            catch { }

            return lista;
        }

        /// <summary>
        /// Treats a connector as linked when any reference belongs to a different element.
        /// References back to the connector's own owner are ignored. If no foreign link is found
        /// and the owner is a Conduit, the answer comes from the geometric fallback at that
        /// connector's origin; for any other owner the result is false.
        /// </summary>
        private static bool ConectorTemLigacaoValida(Connector c)
        {
            try
            {
                if (c == null)
                    return false;

                ConnectorSet refs = c.AllRefs;
                if (refs != null)
                {
                    foreach (Connector r in refs)
                    {
                        if (r == null) continue;
                        if (r.Owner == null) continue;
                        // A null owner on the tested connector skips every reference, which leaves
                        // only the geometric path.
                        if (c.Owner == null) continue;

                        if (r.Owner.Id != c.Owner.Id)
                            return true;
                    }
                }

                Element owner = c.Owner;
                Document doc = owner != null ? owner.Document : null;
                Conduit conduit = owner as Conduit;

                // The fallback runs only for conduits, because PontaEletrodutoTemConexaoGeometrica
                // needs the conduit to exclude it from its own search.
                if (doc != null && conduit != null)
                {
                    return PontaEletrodutoTemConexaoGeometrica(doc, conduit, c.Origin);
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Decides whether a conduit end point touches something nearby without a formal
        /// connection. It tests, in this order, other conduits' endpoints within 90 mm, then, for
        /// each of six categories, family connectors within 90 mm, then bounding boxes padded by
        /// 120 mm. The first hit returns true. Every call runs fresh collectors over the whole
        /// document.
        /// </summary>
        private static bool PontaEletrodutoTemConexaoGeometrica(Document doc, Conduit conduit, XYZ ponto)
        {
            try
            {
                if (doc == null || conduit == null || ponto == null)
                    return false;

                // Both tolerances are passed in millimetres and converted by MmToFeetCheck before
                // being compared with Revit coordinates.
                double tol = MmToFeetCheck(90.0);
                double tolFerragem = MmToFeetCheck(120.0);

                // Excludes the conduit being tested; otherwise its own endpoint would always be
                // within tolerance of itself.
                List<Conduit> eletrodutos = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Conduit>()
                    .Where(x => x != null && x.Id != conduit.Id)
                    .ToList();

                foreach (Conduit outro in eletrodutos)
                {
                    LocationCurve lc = outro.Location as LocationCurve;
                    if (lc == null || lc.Curve == null)
                        continue;

                    XYZ p0 = lc.Curve.GetEndPoint(0);
                    XYZ p1 = lc.Curve.GetEndPoint(1);

                    // Only the two curve endpoints are tested, so a conduit that passes through
                    // the point mid-span does not count.
                    if ((p0 != null && p0.DistanceTo(ponto) <= tol) ||
                        (p1 != null && p1.DistanceTo(ponto) <= tol))
                    {
                        return true;
                    }
                }

                // OST_GenericModel is included, so ordinary modelled boxes or supports can also
                // satisfy the test through their bounding box.
                BuiltInCategory[] categoriasReferencia = new BuiltInCategory[]
                {
                    BuiltInCategory.OST_ConduitFitting,
                    BuiltInCategory.OST_ElectricalFixtures,
                    BuiltInCategory.OST_LightingFixtures,
                    BuiltInCategory.OST_LightingDevices,
                    BuiltInCategory.OST_ElectricalEquipment,
                    BuiltInCategory.OST_GenericModel
                };

                foreach (BuiltInCategory bic in categoriasReferencia)
                {
                    List<Element> elementos = new FilteredElementCollector(doc)
                        .OfCategory(bic)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Where(x => x != null)
                        .ToList();

                    foreach (Element e in elementos)
                    {
                        // The connector test uses the tighter 90 mm tolerance and comes before the
                        // looser 120 mm bounding-box test for the same element.
                        if (ElementoTemConectorProximo(e, ponto, tol))
                            return true;

                        if (PontoTocaBoundingBoxElemento(e, ponto, tolFerragem))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Works only for FamilyInstance elements with an MEP model. Any other element returns
        /// false, and it does so before any distance is measured. The distance is full 3D, so a
        /// connector directly above the point at more than the tolerance does not count.
        /// </summary>
        private static bool ElementoTemConectorProximo(Element e, XYZ ponto, double tolerancia)
        {
            try
            {
                if (e == null || ponto == null)
                    return false;

                FamilyInstance fi = e as FamilyInstance;
                if (fi == null || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null)
                    return false;

                ConnectorSet conectores = fi.MEPModel.ConnectorManager.Connectors;
                if (conectores == null)
                    return false;

                foreach (Connector c in conectores)
                {
                    if (c == null || c.Origin == null)
                        continue;

                    if (c.Origin.DistanceTo(ponto) <= tolerancia)
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Grows the element's model bounding box by the tolerance on all six sides and tests
        /// whether the point falls inside. For example, a box spanning X 0 to 1 with a tolerance of
        /// 0.4 accepts X from -0.4 to 1.4. An element without a bounding box returns false.
        /// </summary>
        private static bool PontoTocaBoundingBoxElemento(Element e, XYZ ponto, double tolerancia)
        {
            try
            {
                if (e == null || ponto == null)
                    return false;

                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null)
                    return false;

                return
                    ponto.X >= bb.Min.X - tolerancia && ponto.X <= bb.Max.X + tolerancia &&
                    ponto.Y >= bb.Min.Y - tolerancia && ponto.Y <= bb.Max.Y + tolerancia &&
                    ponto.Z >= bb.Min.Z - tolerancia && ponto.Z <= bb.Max.Z + tolerancia;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as any reference point of the element lies within tolerance, in
        /// plan, of any curve in the list. Height is ignored, so a conduit on another floor
        /// directly above still counts. Null or empty inputs return false.
        /// </summary>
        private static bool ElementoTemEletrodutoProximoEmPlanta(Element e, List<Curve> eletrodutos, double tolerancia)
        {
            try
            {
                if (e == null || eletrodutos == null || eletrodutos.Count == 0)
                    return false;

                // Reference points come from ObterPontosReferenciaElemento. Without a location,
                // connectors or bounding box, the element can never match.
                List<XYZ> pontosRef = ObterPontosReferenciaElemento(e);
                if (pontosRef.Count == 0)
                    return false;

                foreach (XYZ p in pontosRef)
                {
                    if (p == null)
                        continue;

                    foreach (Curve c in eletrodutos)
                    {
                        if (c == null)
                            continue;

                        // DistanciaPontoCurvaEmPlanta returns double.MaxValue on bad input, which
                        // never passes the tolerance test.
                        double dist = DistanciaPontoCurvaEmPlanta(p, c);
                        if (dist <= tolerancia)
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Gathers candidate points for plan-distance tests: the location or centre, each MEP
        /// connector origin, and then the bounding-box centre plus its four plan corners. Points
        /// may repeat, since the location can equal the box centre. The list is empty only when
        /// none of these exist or an exception happens before the first add.
        /// </summary>
        private static List<XYZ> ObterPontosReferenciaElemento(Element e)
        {
            List<XYZ> pontos = new List<XYZ>();

            try
            {
                if (e == null)
                    return pontos;

                XYZ p = GetElementCenterOrLocation(e);
                if (p != null)
                    pontos.Add(p);

                FamilyInstance fi = e as FamilyInstance;
                if (fi != null && fi.MEPModel != null && fi.MEPModel.ConnectorManager != null)
                {
                    ConnectorSet conectores = fi.MEPModel.ConnectorManager.Connectors;
                    if (conectores != null)
                    {
                        foreach (Connector c in conectores)
                        {
                            if (c != null && c.Origin != null)
                                pontos.Add(c.Origin);
                        }
                    }
                }

                // The corner points widen the test for large elements whose centre lies far from
                // an edge-mounted conduit.
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb != null)
                {
                    // All five box points share the box's mid-height Z, which plan comparisons
                    // ignore anyway.
                    pontos.Add(new XYZ((bb.Min.X + bb.Max.X) / 2.0, (bb.Min.Y + bb.Max.Y) / 2.0, (bb.Min.Z + bb.Max.Z) / 2.0));
                    pontos.Add(new XYZ(bb.Min.X, bb.Min.Y, (bb.Min.Z + bb.Max.Z) / 2.0));
                    pontos.Add(new XYZ(bb.Min.X, bb.Max.Y, (bb.Min.Z + bb.Max.Z) / 2.0));
                    pontos.Add(new XYZ(bb.Max.X, bb.Min.Y, (bb.Min.Z + bb.Max.Z) / 2.0));
                    pontos.Add(new XYZ(bb.Max.X, bb.Max.Y, (bb.Min.Z + bb.Max.Z) / 2.0));
                }
            }
            catch { }

            return pontos;
        }

        /// <summary>
        /// Measures horizontal distance from the point to the straight segment joining the curve's
        /// two endpoints, with Z dropped. An arc is therefore measured against its chord.
        /// </summary>
        private static double DistanciaPontoCurvaEmPlanta(XYZ p, Curve c)
        {
            try
            {
                if (p == null || c == null)
                    return double.MaxValue;

                XYZ p0 = c.GetEndPoint(0);
                XYZ p1 = c.GetEndPoint(1);

                if (p0 == null || p1 == null)
                    return double.MaxValue;

                // ap runs from the segment start to the point and ab along the segment, both
                // flattened to the XY plane.
                XYZ ap = new XYZ(p.X - p0.X, p.Y - p0.Y, 0);
                XYZ ab = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0);

                // A segment shorter than about 1e-6 in plan, such as a vertical conduit, is
                // treated as a single point, and the plain distance to its start is returned.
                double ab2 = (ab.X * ab.X) + (ab.Y * ab.Y);
                if (ab2 < 1e-12)
                    return Math.Sqrt((ap.X * ap.X) + (ap.Y * ap.Y));

                // t is the projection parameter along the segment. For example, with p0 (0,0), p1
                // (10,0) and p (12,3): ap·ab = 120 and ab2 = 100, so t = 1.2.
                double t = ((ap.X * ab.X) + (ap.Y * ab.Y)) / ab2;
                // Clamping keeps the nearest point on the segment rather than on the infinite
                // line; in the example t becomes 1 and the projection is (10,0).
                if (t < 0) t = 0;
                if (t > 1) t = 1;

                double projX = p0.X + (ab.X * t);
                double projY = p0.Y + (ab.Y * t);

                double dx = p.X - projX;
                double dy = p.Y - projY;

                // In the example dx = 2 and dy = 3, giving √13 ≈ 3.61.
                return Math.Sqrt((dx * dx) + (dy * dy));
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Picks one representative point, in order of preference: the insertion point, then the
        /// midpoint between the curve's endpoints, then the bounding-box centre. It returns null
        /// when none is available or any step throws.
        /// </summary>
        private static XYZ GetElementCenterOrLocation(Element e)
        {
            try
            {
                LocationPoint lp = e.Location as LocationPoint;
                if (lp != null && lp.Point != null)
                    return lp.Point;

                LocationCurve lc = e.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                    return (lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) / 2.0;

                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb != null)
                    return (bb.Min + bb.Max) / 2.0;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Measures 3D distance from the point to the curve's own projected point using
        /// Curve.Project. Unlike the plan version, arcs are measured along the real curve. Failures
        /// give double.MaxValue.
        /// </summary>
        private static double DistanciaPontoCurva(XYZ p, Curve c)
        {
            try
            {
                if (p == null || c == null)
                    return double.MaxValue;

                IntersectionResult proj = c.Project(p);
                if (proj == null || proj.XYZPoint == null)
                    return double.MaxValue;

                return p.DistanceTo(proj.XYZPoint);
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Matches only the Electrical Equipment category, comparing the category id through
        /// BelravelIdInt against the built-in enum value cast to long.
        /// </summary>
        private static bool IsElectricalEquipmentLike(Element e)
        {
            try
            {
                if (e == null || e.Category == null)
                    return false;

                return BelravelIdInt(e.Category.Id) == (long)BuiltInCategory.OST_ElectricalEquipment;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flexible markers are checked first and always win. So "Eletroduto PVC Flexível" returns
        /// false even though it contains "pvc", while "Rígido roscado" returns true. A name
        /// matching neither list, or a null name, returns false.
        /// </summary>
        private static bool TipoEletrodutoEhRigido(string nomeTipo)
        {
            try
            {
                string n = (nomeTipo ?? string.Empty).ToLowerInvariant();

                if (n.Contains("flex") || n.Contains("corrug") || n.Contains("corrugado") || n.Contains("mangueira"))
                    return false;

                return
                    n.Contains("rígido") ||
                    n.Contains("rigido") ||
                    n.Contains("rosc") ||
                    n.Contains("pvc") ||
                    n.Contains("galvan") ||
                    n.Contains("emt") ||
                    n.Contains("imc") ||
                    n.Contains("rigid");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first value that ValorEletricoParecePreenchido accepts, in two passes.
        /// First, each name is looked up in order through ObterParametroTexto. Then every parameter
        /// on the element is scanned, and any whose lowercased name contains a lowercased target is
        /// accepted. In the second pass the element's parameter order decides which match wins. The
        /// value is returned untrimmed, and an empty string means nothing was found.
        /// </summary>
        private static string ObterPrimeiroParametroPreenchido(Element e, params IEnumerable<string> nomes)
        {
            try
            {
                if (e == null || nomes == null)
                    return string.Empty;

                foreach (string nome in nomes)
                {
                    string v = ObterParametroTexto(e, nome);
                    if (ValorEletricoParecePreenchido(v))
                        return v;
                }

                // The substring pass means a target like "QDC" also matches a parameter named
                // "V8_QDC_Aux".
                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null)
                            continue;

                        string n = (p.Definition.Name ?? string.Empty).ToLowerInvariant();

                        foreach (string nome in nomes)
                        {
                            string alvo = (nome ?? string.Empty).ToLowerInvariant();
                            if (string.IsNullOrWhiteSpace(alvo))
                                continue;

                            if (n.Contains(alvo))
                            {
                                // Non-string parameters are read through AsValueString, so numeric
                                // values arrive as display text with units, such as "0 mm", which
                                // the filled-value test then rejects.
                                string valor = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                                if (ValorEletricoParecePreenchido(valor))
                                    return valor;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Rejects blank values, exact placeholder values after trimming and lowercasing, and any
        /// value containing a "none"/"undefined" marker. Because the last group uses Contains, any
        /// text that includes "none" anywhere is rejected, and so is "nenhum".
        /// </summary>
        private static bool ValorEletricoParecePreenchido(string valor)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(valor))
                    return false;

                string v = valor.Trim().ToLowerInvariant();

                // These placeholders are compared exactly, so "0 A" is rejected but "00" or "0,0"
                // pass as filled.
                if (v == "-" || v == "0" || v == "0 a" || v == "0mm" || v == "0 mm")
                    return false;

                if (
                    v.Contains("<não nomeado>") ||
                    v.Contains("<unnamed>") ||
                    v.Contains("none") ||
                    v.Contains("nenhum") ||
                    v.Contains("não definido") ||
                    v.Contains("nao definido"))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches only the Lighting Fixtures category, compared through BelravelIdInt as in
        /// IsElectricalEquipmentLike; lighting devices such as switches return false.
        /// </summary>
        private static bool IsLightingElementByCategory(Element e)
        {
            try
            {
                if (e == null || e.Category == null)
                    return false;

                return BelravelIdInt(e.Category.Id) == (long)BuiltInCategory.OST_LightingFixtures;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a key that identifies which board an element belongs to. A real panel from any
        /// electrical system wins and yields "PANEL_ID_" plus its id. Otherwise the key is the
        /// normalized panel text; level and rounded location suffixes are added only when no panel
        /// text is found, so two unassigned devices on different levels or spots never share a key.
        /// </summary>
        private static string ObterChaveQdcOuPainelUnicaDoElemento(Element e)
        {
            try
            {
                if (e == null)
                    return "SEM_QDC";

                // A real panel has priority: the first electrical system whose BaseEquipment has a
                // valid id decides the key, such as "PANEL_ID_" followed by that id. With several
                // systems, the set's enumeration order picks the panel.
                FamilyInstance fi = e as FamilyInstance;
                if (fi != null && fi.MEPModel != null)
                {
                    ISet<ElectricalSystem> sistemas = null;

                    try
                    {
                        sistemas = fi.MEPModel.GetElectricalSystems();
                    }
                    catch
                    {
                        sistemas = null;
                    }

                    if (sistemas != null)
                    {
                        foreach (ElectricalSystem sys in sistemas)
                        {
                            if (sys == null)
                                continue;

                            try
                            {
                                Element baseEquip = sys.BaseEquipment;
                                if (baseEquip != null && baseEquip.Id != ElementId.InvalidElementId)
                                {
                                    return "PANEL_ID_" + BelravelIdInt(baseEquip.Id).ToString();
                                }
                            }
                            catch { }
                        }
                    }
                }

                // ObterQdcOuPainelDoElemento returns "SEM_QDC" when nothing is found.
                // Normalization strips the underscore, giving "semqdc", while blank input
                // normalizes to "sem_qdc"; the test below therefore checks both spellings.
                string qdcNormalizado = NormalizarChaveQdcCheck(ObterQdcOuPainelDoElemento(e));

                // The level suffix comes from FAMILY_LEVEL_PARAM. Elements without that parameter
                // or with an invalid level get no level part.
                string sufixoNivel = string.Empty;
                try
                {
                    Parameter pLevel = e.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                    if (pLevel != null)
                    {
                        ElementId lvlId = pLevel.AsElementId();
                        if (lvlId != null && lvlId != ElementId.InvalidElementId)
                            sufixoNivel = "_NIVEL_" + BelravelIdInt(lvlId).ToString();
                    }
                }
                catch { }

                XYZ pt = GetElementCenterOrLocation(e);
                string sufixoLocal = string.Empty;
                if (pt != null)
                {
                    // The factor 0.3048 turns feet into metres before rounding, so devices are
                    // bucketed to the nearest metre. For example, X = 10 ft gives 3.048, which
                    // becomes 3, and Y = 20 ft gives 6.096, which becomes 6, producing "_LOC_3_6".
                    int x = (int)Math.Round(pt.X * 0.3048);
                    int y = (int)Math.Round(pt.Y * 0.3048);
                    sufixoLocal = "_LOC_" + x.ToString() + "_" + y.ToString();
                }

                // A named board gives just its normalized text, so every device on "QDC-01" shares
                // the key "qdc01". Only unassigned devices get level and location suffixes, such
                // as "semqdc_NIVEL_…_LOC_3_6".
                bool semQdc = qdcNormalizado == "semqdc" || qdcNormalizado == "sem_qdc";
                return semQdc ? qdcNormalizado + sufixoNivel + sufixoLocal : qdcNormalizado;
            }
            catch
            {
                return "SEM_QDC";
            }
        }

        /// <summary>
        /// Finds board text in three stages: first the element's own parameters, searched through a
        /// fixed list of English, Portuguese and V8-prefixed names; then the name of each system's
        /// BaseEquipment; then panel-like parameters on the system itself. The first non-blank
        /// value is returned trimmed, and "SEM_QDC" is the fallback.
        /// </summary>
        private static string ObterQdcOuPainelDoElemento(Element e)
        {
            try
            {
                if (e == null)
                    return string.Empty;

                // The list holds case variants such as "QDC"/"Qdc", but the second pass of
                // ObterPrimeiroParametroPreenchido already compares lowercased substrings.
                string direto = ObterPrimeiroParametroPreenchido(e, new[]
                {
                    "QDC", "Qdc", "Quadro", "Painel", "Panel", "Panel Name", "Nome do Painel",
                    "Nome do painel", "QDC / Painel", "QDC/Painel", "V8_QDC", "V8_Painel",
                    "V8C_QDC", "V8C_Painel"
                });

                if (!string.IsNullOrWhiteSpace(direto))
                    return direto.Trim();

                FamilyInstance fi = e as FamilyInstance;
                if (fi != null && fi.MEPModel != null)
                {
                    ISet<ElectricalSystem> sistemas = null;

                    try
                    {
                        sistemas = fi.MEPModel.GetElectricalSystems();
                    }
                    catch
                    {
                        sistemas = null;
                    }

                    if (sistemas != null)
                    {
                        foreach (ElectricalSystem sys in sistemas)
                        {
                            if (sys == null)
                                continue;

                            try
                            {
                                Element baseEquip = sys.BaseEquipment;
                                if (baseEquip != null)
                                {
                                    string nomeBase = ObterNomeElemento(baseEquip);
                                    if (!string.IsNullOrWhiteSpace(nomeBase))
                                        return nomeBase.Trim();
                                }
                            }
                            catch { }

                            // Only reached for a system whose BaseEquipment is null or has a blank
                            // name. Systems are tried in set order, and the first one giving any
                            // text decides the result.
                            string painelSistema = ObterPrimeiroParametroPreenchido(sys, new[]
                            {
                                "Panel", "Panel Name", "Painel", "Nome do Painel",
                                "QDC", "Quadro"
                            });

                            if (!string.IsNullOrWhiteSpace(painelSistema))
                                return painelSistema.Trim();
                        }
                    }
                }
            }
            catch { }

            return "SEM_QDC";
        }

        /// <summary>
        /// Turns board text into a comparison key: trimmed, lowercased, with spaces, hyphens,
        /// underscores and both kinds of slash removed. For example, "QDC-01 / Térreo" becomes
        /// "qdc01térreo" and "SEM_QDC" becomes "semqdc". Accents are kept. Blank input, text made
        /// only of separators, or an exception gives "sem_qdc".
        /// </summary>
        private static string NormalizarChaveQdcCheck(string qdc)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(qdc))
                    return "sem_qdc";

                string v = qdc.Trim().ToLowerInvariant();

                v = v.Replace(" ", "");
                v = v.Replace("-", "");
                v = v.Replace("_", "");
                v = v.Replace("/", "");
                v = v.Replace("\\", "");

                // Input such as " - / " is not blank at first but becomes empty after the
                // removals, so it is checked again.
                if (string.IsNullOrWhiteSpace(v))
                    return "sem_qdc";

                return v;
            }
            catch
            {
                return "sem_qdc";
            }
        }

        /// <summary>
        /// Reduces a switch or fixture ID to its command letters when they follow a purely numeric
        /// prefix; otherwise the whole ID is kept, lowercased. Blank input or an exception returns
        /// an empty string, which callers treat as having no ID.
        /// </summary>
        private static string NormalizarIdComando(string id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id))
                    return string.Empty;

                string v = id.Trim();

                if (string.IsNullOrWhiteSpace(v))
                    return string.Empty;

                // mantém apenas um padrão básico
                v = v.Replace(" ", string.Empty);
                // Semicolons and slashes become commas, so "23;9L" and "23/9L" normalize the same
                // way as "23,9L".
                v = v.Replace(";", ",");
                v = v.Replace("/", ",");

                // Exemplos aceitos:
                // 11A -> a
                // 23Y -> y
                // 23n -> n
                // 23,9L -> l
                // 23-X -> x
                // A -> a
                // Y -> y

                System.Text.RegularExpressions.Match m =
                    System.Text.RegularExpressions.Regex.Match(v, @"([A-Za-z]+)$");

                // The regex captures the trailing run of letters. For "23,9L" it matches "L" at
                // index 4, leaving "23,9" in front.
                if (m.Success)
                {
                    string letra = m.Groups[1].Value;
                    // The prefix may hold only digits, commas, dots, hyphens or whitespace. "Q1A"
                    // keeps "Q1" in front, which fails that test, so the result stays "q1a" and is
                    // not reduced to "a". An ID made only of letters has an empty prefix and is
                    // kept whole.
                    string antes = v.Substring(0, m.Index);

                    // se antes do final só houver número/vírgula/ponto/traço, o sufixo é comando
                    if (System.Text.RegularExpressions.Regex.IsMatch(antes, @"^[0-9,\.\-\s]*$"))
                        v = letra;
                }

                // Letters are lowercased so "11A" and "a" compare equal in the fixture/switch
                // matching.
                v = v.Trim().ToLowerInvariant();
                return v;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns true when a circuit must be left out of the no-panel check: when it is null,
        /// empty or spare, or when its text points to a meter or utility entrance. A circuit that
        /// has a BaseEquipment returns false early, and VerificarCircuitosSemPainel raises no alert
        /// for it anyway.
        /// </summary>
        private static bool DeveIgnorarCircuitoSemPainel(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null)
                    return true;

                // Se já é vazio/reserva, nunca conta aqui
                if (IsCircuitoVazioOuReserva(sistema))
                    return true;

                Element baseEquip = null;
                try
                {
                    baseEquip = sistema.BaseEquipment;
                }
                catch { }

                // Se tem painel/quadro, não é esse caso
                if (baseEquip != null)
                    return false;

                // Joins the name with the circuit number and load name, each read under both its
                // English and Portuguese parameter name. Each read has its own try, so one failing
                // lookup does not drop the others.
                string texto = string.Empty;

                try { texto += " " + (sistema.Name ?? string.Empty); } catch { }
                try { texto += " " + ObterParametroTexto(sistema, "Circuit Number"); } catch { }
                try { texto += " " + ObterParametroTexto(sistema, "Número do circuito"); } catch { }
                try { texto += " " + ObterParametroTexto(sistema, "Load Name"); } catch { }
                try { texto += " " + ObterParametroTexto(sistema, "Nome da carga"); } catch { }

                // The patterns below are lowercase and without accents, so they match only text in
                // the form NormalizarTextoCheck produces.
                string n = NormalizarTextoCheck(texto);

                // "med" must stand as a separate token: "circuito med 1" matches, but "remedio"
                // does not. The other terms are plain substring checks.
                if (
                    System.Text.RegularExpressions.Regex.IsMatch(n, @"(^|[^a-z0-9])med([^a-z0-9]|$)") ||
                    n.Contains("medidor") ||
                    n.Contains("medicao") ||
                    n.Contains("padrao de entrada") ||
                    n.Contains("entrada concessionaria")
                )
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Builds one lowercased search string for a circuit: its name, its number, load and panel
        /// parameters, and then the search text of every member element. Each piece is prefixed
        /// with a space, so terms from different sources stay apart. A null system or a failure of
        /// the whole build returns an empty string.
        /// </summary>
        private static string GetElectricalSystemSearchText(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null)
                    return string.Empty;

                string texto = string.Empty;

                try { texto += " " + (sistema.Name ?? string.Empty); } catch { }
                try { texto += " " + ObterParametroTexto(sistema, "Circuit Number"); } catch { }
                try { texto += " " + ObterParametroTexto(sistema, "Número do circuito"); } catch { }
                try { texto += " " + ObterParametroTexto(sistema, "Load Name"); } catch { }
                try { texto += " " + ObterParametroTexto(sistema, "Nome da carga"); } catch { }
                try { texto += " " + ObterParametroTexto(sistema, "Panel"); } catch { }
                try { texto += " " + ObterParametroTexto(sistema, "Panel Name"); } catch { }
                try { texto += " " + ObterParametroTexto(sistema, "Painel"); } catch { }
                try { texto += " " + ObterParametroTexto(sistema, "Quadro"); } catch { }

                try
                {
                    // Member text is appended one element at a time. A member whose text fails is
                    // skipped, and the rest are still included.
                    ElementSet members = sistema.Elements;
                    if (members != null)
                    {
                        foreach (Element e in members)
                        {
                            try
                            {
                                texto += " " + GetElementSearchText(e);
                            }
                            catch { }
                        }
                    }
                }
                catch { }

                return texto.ToLowerInvariant();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Scans every ElectricalSystem in the document and raises one alert for each circuit
        /// without BaseEquipment that DeveIgnorarCircuitoSemPainel does not exclude.
        /// </summary>
        private static void VerificarCircuitosSemPainel(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .ToList();

                foreach (ElectricalSystem sistema in sistemas)
                {
                    if (sistema == null)
                        continue;

                    // Runs before the name lookup, so empty, spare and meter circuits add no cost
                    // and produce no alert.
                    if (DeveIgnorarCircuitoSemPainel(sistema))
                        continue;

                    string nome = ObterNomeCircuito(sistema);

                    Element baseEquip = null;
                    try
                    {
                        baseEquip = sistema.BaseEquipment;
                    }
                    catch
                    {
                        baseEquip = null;
                    }

                    // BaseEquipment is read again here, and a read that throws counts as missing
                    // and produces an alert.
                    if (baseEquip == null)
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Circuito sem painel",
                            Elemento = nome,
                            ElementIdValue = BelravelIdInt(sistema.Id),
                            Descricao = "O circuito não possui painel/base equipment associado."
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Raises an alert for each non-spare circuit whose load text is blank or holds the unnamed
        /// placeholder.
        /// </summary>
        private static void VerificarCircuitosSemNomeOuCarga(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .ToList();

                foreach (ElectricalSystem sistema in sistemas)
                {
                    if (sistema == null)
                        continue;

                    // Circuito vazio/reserva não entra nesta verificação
                    if (IsCircuitoVazioOuReserva(sistema))
                        continue;

                    string nome = ObterNomeCircuito(sistema);
                    // Fallback order: "Load Name", then "Nome da carga", then "Nome". The first
                    // non-blank value is used.
                    string carga = ObterParametroTexto(sistema, "Load Name");
                    if (string.IsNullOrWhiteSpace(carga))
                        carga = ObterParametroTexto(sistema, "Nome da carga");
                    if (string.IsNullOrWhiteSpace(carga))
                        carga = ObterParametroTexto(sistema, "Nome");

                    // The placeholder test is case-sensitive and only knows the Portuguese form,
                    // so other unnamed markers count as a valid load description.
                    if (string.IsNullOrWhiteSpace(carga) || carga.Contains("<não nomeado>"))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Circuito sem descrição de carga",
                            Elemento = nome,
                            ElementIdValue = BelravelIdInt(sistema.Id),
                            Descricao = "O circuito parece estar sem nome/descrição de carga."
                        });
                    }
                }
            }
            catch { }
        }
    }
}
