/*
 * Geometric tests and model checks for an electrical circuiting check. They append alerts to the
 * shared `resultado.Alertas` list. The plan-view helpers decide whether two conduits on about the
 * same level overlap lengthwise or truly cross, using points flattened to XY and tolerances given
 * in millimetres and converted to feet. The check routines read fixtures, switches and rooms from
 * the document. They compare normalized command IDs, circuit keys and keyword text, then add
 * "Atenção" or "Informativo" alerts. Apart from the unit conversion, each method wraps its body in
 * try/catch and returns a conservative default (false, empty, `double.MaxValue` or no alert), so
 * one bad element never aborts the whole check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace EvviLin.Commands
{
    public partial class CmdCheckCircuitacao : IExternalCommand
    {

        /// <summary>
        /// Returns true when b lies along a in plan: same level within 50 mm, both segments at
        /// least 100 mm long in XY, nearly parallel, close sideways, and sharing at least 100 mm of
        /// length measured along a.
        /// </summary>
        private static bool SaoSobrepostosEmPlantaMesmoNivel(ConduitInfo a, ConduitInfo b)
        {
            try
            {
                // Levels are compared by average Z only; a 50 mm tolerance is about 0.164 ft.
                double zTol = MmToFeetCheck(50);
                if (Math.Abs(a.ZMedio - b.ZMedio) > zTol)
                    return false;

                double minLen = MmToFeetCheck(100);
                double perpTol = MmToFeetCheck(40);

                // Z is dropped, so a sloped conduit is judged by its plan footprint alone.
                XYZ da = new XYZ(a.P1.X - a.P0.X, a.P1.Y - a.P0.Y, 0);
                XYZ db = new XYZ(b.P1.X - b.P0.X, b.P1.Y - b.P0.Y, 0);

                // Very short segments have unreliable directions and are never treated as
                // overlapping.
                if (da.GetLength() < minLen || db.GetLength() < minLen)
                    return false;

                XYZ ua = da.Normalize();
                XYZ ub = db.Normalize();

                // The absolute value makes opposite drawing directions count as parallel. The
                // 0.995 limit accepts an angle of up to about 5.7 degrees between the segments.
                double dot = Math.Abs(ua.DotProduct(ub));

                if (dot < 0.995)
                    return false;

                // These are distances from b's endpoints to the infinite line through a, not to
                // the segment itself.
                double d1 = DistanciaPontoLinha2D(b.P0, a.P0, a.P1);
                double d2 = DistanciaPontoLinha2D(b.P1, a.P0, a.P1);

                // b is rejected only when both of its endpoints are farther than 40 mm from a's
                // line; one close endpoint is enough to continue.
                if (d1 > perpTol && d2 > perpTol)
                    return false;

                double lenA = da.GetLength();

                // Both endpoints of b are projected onto a's unit direction, giving signed
                // distances from a.P0. Example: a runs (0,0)-(1,0) ft and b runs (0.5,0)-(2,0), so
                // tb0=0.5 and tb1=2.
                double tb0 = ProjetarParametro2D(b.P0, a.P0, ua);
                double tb1 = ProjetarParametro2D(b.P1, a.P0, ua);

                double minT = Math.Min(tb0, tb1);
                double maxT = Math.Max(tb0, tb1);

                // The projected interval is clipped to a's own extent [0, lenA]. In the example
                // this gives start 0.5 and end 1, an overlap of 0.5 ft, which is more than 100 mm
                // (0.328 ft), so the result is true. Disjoint intervals give a negative overlap.
                double overlapStart = Math.Max(0, minT);
                double overlapEnd = Math.Min(lenA, maxT);

                double overlap = overlapEnd - overlapStart;

                return overlap >= minLen;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only for a genuine X-shaped crossing in plan between conduits at about the
        /// same level (within 50 mm).
        /// </summary>
        private static bool SeCruzamEmPlantaMesmoNivel(ConduitInfo a, ConduitInfo b)
        {
            try
            {
                double zTol = MmToFeetCheck(50);
                if (Math.Abs(a.ZMedio - b.ZMedio) > zTol)
                    return false;

                XYZ inter;

                // Parallel or collinear segments never count as crossing here; lengthwise overlap
                // is handled by SaoSobrepostosEmPlantaMesmoNivel.
                if (!SegmentosIntersectam2D(a.P0, a.P1, b.P0, b.P1, out inter))
                    return false;

                double endpointTol = MmToFeetCheck(60);

                // Endpoints are lifted to the intersection's Z, so these distances are purely
                // horizontal.
                double da0 = inter.DistanceTo(new XYZ(a.P0.X, a.P0.Y, inter.Z));
                double da1 = inter.DistanceTo(new XYZ(a.P1.X, a.P1.Y, inter.Z));
                double db0 = inter.DistanceTo(new XYZ(b.P0.X, b.P0.Y, inter.Z));
                double db1 = inter.DistanceTo(new XYZ(b.P1.X, b.P1.Y, inter.Z));

                // An intersection within 60 mm of any of the four endpoints is not a crossing.
                // Segments that meet end to end, or where one ends on the other, return false.
                if (da0 <= endpointTol || da1 <= endpointTol ||
                    db0 <= endpointTol || db1 <= endpointTol)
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

        /// <summary>
        /// Intersects two segments in XY using the determinant form of the line–line intersection.
        /// On success it outputs the point with Z set to the mean Z of the four endpoints.
        /// </summary>
        private static bool SegmentosIntersectam2D(
            XYZ p1, XYZ p2,
            XYZ q1, XYZ q2,
            out XYZ inter)
        {
            // inter stays null on every false return, so callers must check the result before
            // using it.
            inter = null;

            try
            {
                double x1 = p1.X;
                double y1 = p1.Y;
                double x2 = p2.X;
                double y2 = p2.Y;

                double x3 = q1.X;
                double y3 = q1.Y;
                double x4 = q2.X;
                double y4 = q2.Y;

                // The denominator is the 2D cross product of the two directions. Near zero means
                // parallel or collinear lines with no single intersection point.
                double den =
                    (x1 - x2) * (y3 - y4) -
                    (y1 - y2) * (x3 - x4);

                if (Math.Abs(den) < 1e-9)
                    return false;

                // Example: p (0,0)-(2,2) and q (0,2)-(2,0) give den=-8, px=-8/-8=1 and py=-8/-8=1,
                // so the lines meet at (1,1).
                double px =
                    ((x1 * y2 - y1 * x2) * (x3 - x4) -
                     (x1 - x2) * (x3 * y4 - y3 * x4)) / den;

                double py =
                    ((x1 * y2 - y1 * x2) * (y3 - y4) -
                     (y1 - y2) * (x3 * y4 - y3 * x4)) / den;

                // The formula intersects infinite lines. The range checks below, widened by 5 mm,
                // confirm the point lies within both segments' X and Y extents.
                double tol = MmToFeetCheck(5);

                if (px < Math.Min(x1, x2) - tol || px > Math.Max(x1, x2) + tol)
                    return false;

                if (py < Math.Min(y1, y2) - tol || py > Math.Max(y1, y2) + tol)
                    return false;

                if (px < Math.Min(x3, x4) - tol || px > Math.Max(x3, x4) + tol)
                    return false;

                if (py < Math.Min(y3, y4) - tol || py > Math.Max(y3, y4) + tol)
                    return false;

                double z = (p1.Z + p2.Z + q1.Z + q2.Z) / 4.0;

                inter = new XYZ(px, py, z);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Perpendicular plan distance from p to the infinite line through a and b. The projection
        /// parameter is not clamped, so points beyond the ends still measure to the extended line.
        /// </summary>
        private static double DistanciaPontoLinha2D(XYZ p, XYZ a, XYZ b)
        {
            try
            {
                XYZ ab = new XYZ(b.X - a.X, b.Y - a.Y, 0);
                XYZ ap = new XYZ(p.X - a.X, p.Y - a.Y, 0);

                // A zero-length reference line has no direction; double.MaxValue makes callers
                // treat the point as far away.
                if (ab.GetLength() < 1e-9)
                    return double.MaxValue;

                XYZ u = ab.Normalize();
                double t = ap.DotProduct(u);

                XYZ proj = new XYZ(
                    a.X + (u.X * t),
                    a.Y + (u.Y * t),
                    0);

                XYZ pz = new XYZ(p.X, p.Y, 0);

                return pz.DistanceTo(proj);
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Signed plan distance of p along unitDirection from origin. The direction must already be
        /// normalized for the result to be in feet; the overlap test passes its normalized ua.
        /// </summary>
        private static double ProjetarParametro2D(XYZ p, XYZ origin, XYZ unitDirection)
        {
            try
            {
                XYZ v = new XYZ(
                    p.X - origin.X,
                    p.Y - origin.Y,
                    0);

                return v.DotProduct(unitDirection);
            }
            catch
            {
                // A failure yields 0, the same as a point at the origin.
                return 0;
            }
        }

        /// <summary>
        /// Converts millimetres to Revit internal feet, since 1 ft = 304.8 mm. For example, 100 mm
        /// becomes about 0.328 ft.
        /// </summary>
        private static double MmToFeetCheck(double mm)
        {
            return mm / 304.8;
        }

        /// <summary>
        /// Cross-checks command IDs between lighting fixtures and switch elements. It adds an alert
        /// for each fixture whose ID matches no command, and an informational alert for each
        /// command that shares an ID with others in the same panel and circuit.
        /// </summary>
        private static void VerificarConsistenciaFluxoBelravel(
            Document doc,
            CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null)
                    return;

                List<Element> cargas =
                    ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures);

                List<Element> comandos =
                    ColetarComandosInterruptoresBelravel(doc);

                List<Element> tomadas =
                    ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures);

                HashSet<string> idsCargas = new HashSet<string>(
                    cargas
                        .Select(c => NormalizarIdComando(ObterIdComando(c)))
                        .Where(v => !string.IsNullOrWhiteSpace(v)));

                // This set is compared with each fixture's normalized ID below, giving a fast
                // exact match before the slower text fallback.
                HashSet<string> idsComandos = new HashSet<string>(
                    comandos
                        .Select(c => NormalizarIdComando(ObterIdComando(c)))
                        .Where(v => !string.IsNullOrWhiteSpace(v)));

                foreach (Element carga in cargas)
                {
                    if (carga == null)
                        continue;

                    // Elements that this predicate says to skip for lack of a circuit are left out
                    // of the ID comparison.
                    if (DeveIgnorarElementoSemCircuito(carga))
                        continue;

                    string idCarga = NormalizarIdComando(ObterIdComando(carga));

                    if (string.IsNullOrWhiteSpace(idCarga))
                        continue;

                    // When no command in the model has a usable ID, the check is skipped entirely,
                    // so a model with no IDs produces no mismatch alerts.
                    if (idsComandos.Count > 0 && !idsComandos.Contains(idCarga))
                    {
                        // The text fallback accepts commands whose text carries the ID with a
                        // circuit prefix, such as "11,12A" for ID "A".
                        if (!ExisteComandoComIdCompatívelPorTexto(comandos, idCarga))
                        {
                            resultado.Alertas.Add(new CheckCircuitacaoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "BELRAVEL - luminária sem comando correspondente",
                                Elemento = ObterNomeElemento(carga),
                                ElementIdValue = BelravelIdInt(carga.Id),
                                Descricao = "A luminária possui ID de comando, mas nenhum comando/interruptor com o mesmo ID normalizado foi encontrado. O check também aceita casos como circuito + letra, por exemplo 11,12A = A."
                            });
                        }
                    }
                }

                // Each command is keyed by ID, panel key and circuit key joined with "|". Commands
                // sharing all three land in one group, while the same ID on different panels or
                // circuits stays separate.
                foreach (var grupo in comandos
                    .Select(c =>
                    {
                        string rawId = ObterIdComando(c);

                        return new
                        {
                            Elemento = c,
                            Id = NormalizarIdComando(rawId),
                            Qdc = ObterChaveQdcOuPainelUnicaDoElemento(c),
                            Circuito = ObterChaveCircuitoDoComando(c, rawId)
                        };
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                    .GroupBy(x => x.Id + "|" + x.Qdc + "|" + x.Circuito)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.Elemento).ToList()))
                {
                    // Single-member groups are not duplicates.
                    if (grupo.Value.Count <= 1)
                        continue;

                    // Dentro do mesmo QDC/Painel e circuito, um ID repetido normalmente representa
                    // múltiplos pontos/comandos do mesmo grupo elétrico. Só reportar como duplicidade
                    // quando não for claramente paralelo/intermediário/multiway.
                    if (GrupoComandosMesmoIdEhParaleloOuIntermediario(grupo.Value))
                        continue;

                    // Every member of a duplicated group gets its own alert, so a group of three
                    // adds three entries.
                    foreach (Element c in grupo.Value)
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "BELRAVEL - ID de comando repetido",
                            Elemento = ObterNomeElemento(c),
                            ElementIdValue = BelravelIdInt(c.Id),
                            Descricao = "Existe mais de um comando/interruptor com o mesmo ID dentro do mesmo QDC/Painel e do mesmo circuito. Se forem paralelos/intermediários, isso é esperado; caso contrário, revise a duplicidade."
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the circuit part of the duplicate-grouping key. It tries, in order: the numeric
        /// prefix of the raw ID, then a list of named parameters, then the names of the element's
        /// electrical systems. If none gives a value it returns "sem_circuito".
        /// </summary>
        private static string ObterChaveCircuitoDoComando(Element comando, string idComandoBruto)
        {
            try
            {
                // Example: raw ID "11,12A" gives "11,12", so parameters and systems are not
                // consulted.
                string circuitoId = ExtrairCircuitoDoIdComandoBruto(idComandoBruto);
                if (!string.IsNullOrWhiteSpace(circuitoId))
                    return circuitoId;

                string[] nomesPossiveis = new[]
                {
                    "Circuito",
                    "Circuit",
                    "Circuit Number",
                    "Número do Circuito",
                    "Numero do Circuito",
                    "Nº Circuito",
                    "N Circuito",
                    "BELRAVEL_Circuito",
                    "BELRAVEL Circuito",
                    "V8_Circuito",
                    "V8C_Circuito"
                };

                // The first parameter whose normalized value is not empty wins, so the order of
                // this array sets the priority.
                foreach (string nome in nomesPossiveis)
                {
                    string v = NormalizarChaveCircuitoCheck(ObterParametroTexto(comando, nome));
                    if (!string.IsNullOrWhiteSpace(v))
                        return v;
                }

                FamilyInstance fi = comando as FamilyInstance;
                if (fi != null && fi.MEPModel != null)
                {
                    try
                    {
                        ISet<ElectricalSystem> systems = fi.MEPModel.GetElectricalSystems();

                        if (systems != null)
                        {
                            var nomes = new List<string>();

                            foreach (ElectricalSystem sys in systems)
                            {
                                if (sys == null)
                                    continue;

                                string v = NormalizarChaveCircuitoCheck(ObterNomeCircuito(sys));
                                if (!string.IsNullOrWhiteSpace(v))
                                    nomes.Add(v);
                            }

                            // Names from several systems are de-duplicated and sorted ordinally,
                            // then joined with "+". Example: systems named "12" and "11" give
                            // "11+12" whatever order the systems come in.
                            nomes = nomes
                                .Where(x => !string.IsNullOrWhiteSpace(x))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            if (nomes.Count > 0)
                                return string.Join("+", nomes);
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

            // Every command without a circuit falls into the same "sem_circuito" key, so such
            // commands with equal ID and panel are grouped together.
            return "sem_circuito";
        }

        /// <summary>
        /// Extracts the circuit part from IDs shaped as numbers followed by letters. It returns ""
        /// for any other shape.
        /// </summary>
        private static string ExtrairCircuitoDoIdComandoBruto(string idComandoBruto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(idComandoBruto))
                    return "";

                // Spaces are removed and ";", "/" and "+" become commas, so "11 / 12 A" becomes
                // "11,12A" before matching.
                string v = idComandoBruto.Trim()
                    .Replace(" ", "")
                    .Replace(";", ",")
                    .Replace("/", ",")
                    .Replace("+", ",");

                // The regex needs one or more digit runs joined by ",", "." or "-", followed by
                // letters up to the end. "11,12A" matches with group 1 equal to "11,12". "A" alone
                // or "12A3" do not match.
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                    v,
                    @"^([0-9]+(?:[,\.\-][0-9]+)*)([A-Za-z]+)$");

                if (!m.Success)
                    return "";

                return NormalizarChaveCircuitoCheck(m.Groups[1].Value);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Turns a circuit text into a canonical key: its distinct positive integers in ascending
        /// order, joined by commas.
        /// </summary>
        private static string NormalizarChaveCircuitoCheck(string circuito)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(circuito))
                    return "";

                string s = circuito.Trim();
                if (string.IsNullOrWhiteSpace(s))
                    return "";

                // Every separator becomes a comma. Only the digit runs matter after this, so the
                // separators only split numbers.
                s = s.Replace(" ", "")
                     .Replace(";", ",")
                     .Replace("/", ",")
                     .Replace("+", ",")
                     .Replace(".", ",")
                     .Replace("-", ",");

                System.Text.RegularExpressions.MatchCollection ms =
                    System.Text.RegularExpressions.Regex.Matches(s, @"\d+");

                // Example: "12/11+11" becomes "12,11,11", which yields the numbers 11 and 12 and
                // the key "11,12". Zeros and digit runs too large for int (TryParse fails) become
                // 0 and are dropped.
                var nums = ms.Cast<System.Text.RegularExpressions.Match>()
                    .Select(m =>
                    {
                        int n;
                        return int.TryParse(m.Value, out n) ? n : 0;
                    })
                    .Where(n => n > 0)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();

                if (nums.Count > 0)
                    return string.Join(",", nums.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));

                // Text with no positive number, such as "0" or "QDC", is returned upper-cased with
                // its separators already replaced.
                return s.ToUpperInvariant();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Looks for a command matching a fixture's ID. It first compares normalized IDs exactly,
        /// then searches each command's normalized search text with spaces removed.
        /// </summary>
        private static bool ExisteComandoComIdCompatívelPorTexto(
            List<Element> comandos,
            string idNormalizado)
        {
            try
            {
                if (comandos == null || comandos.Count == 0)
                    return false;

                if (string.IsNullOrWhiteSpace(idNormalizado))
                    return false;

                // The incoming value is normalized again, so callers may pass either a raw or an
                // already normalized ID.
                string id = NormalizarIdComando(idNormalizado);

                if (string.IsNullOrWhiteSpace(id))
                    return false;

                foreach (Element c in comandos)
                {
                    try
                    {
                        if (c == null)
                            continue;

                        string idCom = NormalizarIdComando(ObterIdComando(c));

                        if (!string.IsNullOrWhiteSpace(idCom) && idCom == id)
                            return true;

                        string texto = NormalizarTextoCheck(GetElementSearchText(c))
                            .Replace(" ", string.Empty);

                        if (string.IsNullOrWhiteSpace(texto))
                            continue;

                        // The pattern needs a non-alphanumeric character or the text start, then
                        // an optional run of digits, commas, dots or dashes, then the escaped ID,
                        // then a non-alphanumeric character or the text end. With ID "a", the text
                        // "x 11,12a x" matches but "casa" does not.
                        string padrao =
                            @"(^|[^a-z0-9])[0-9,\.\-]*" +
                            System.Text.RegularExpressions.Regex.Escape(id) +
                            @"([^a-z0-9]|$)";

                        if (System.Text.RegularExpressions.Regex.IsMatch(texto, padrao))
                            return true;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns true only when every element in the group reads as a parallel or intermediate
        /// switch. A single plain switch in the group means the duplicate is reported.
        /// </summary>
        private static bool GrupoComandosMesmoIdEhParaleloOuIntermediario(List<Element> comandos)
        {
            try
            {
                if (comandos == null || comandos.Count <= 1)
                    return false;

                int pareIntermediarios = 0;

                foreach (Element c in comandos)
                {
                    try
                    {
                        if (c == null)
                            continue;

                        if (ComandoEhParaleloOuIntermediario(c))
                            pareIntermediarios++;
                    }
                    catch
                    {
                    }
                }

                // Null entries are skipped but still counted in comandos.Count, so a group
                // containing a null never passes.
                return pareIntermediarios == comandos.Count;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Classifies a command by substring keywords in its normalized search text, in Portuguese
        /// and English. "3 way" and "3way" are listed separately because the spacing differs.
        /// </summary>
        private static bool ComandoEhParaleloOuIntermediario(Element comando)
        {
            try
            {
                if (comando == null)
                    return false;

                string t = NormalizarTextoCheck(GetElementSearchText(comando));

                if (string.IsNullOrWhiteSpace(t))
                    return false;

                return t.Contains("paralelo") ||
                       t.Contains("intermediario") ||
                       t.Contains("intermediário") ||
                       t.Contains("three way") ||
                       t.Contains("three-way") ||
                       t.Contains("3 way") ||
                       t.Contains("3-way") ||
                       t.Contains("four way") ||
                       t.Contains("four-way") ||
                       t.Contains("4 way") ||
                       t.Contains("4-way") ||
                       t.Contains("two way") ||
                       t.Contains("two-way") ||
                       t.Contains("2 way") ||
                       t.Contains("2-way") ||
                       t.Contains("multiway") ||
                       t.Contains("multi-way") ||
                       t.Contains("intermediate") ||
                       t.Contains("3way") ||
                       t.Contains("4way");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Room-level checks: rooms of certain kinds with no outlet, any room with no luminaire,
        /// and points in wet or outdoor rooms with no residual-current (DR/IDR) value.
        /// </summary>
        private static void VerificarAmbientesEletricos(
            Document doc,
            CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null)
                    return;

                List<Element> ambientes = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .ToList();

                // Outlets and luminaires are collected once and reused for every room rather than
                // queried per room.
                if (ambientes == null || ambientes.Count == 0)
                    return;

                List<Element> fixtures = ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures);
                List<Element> luminarias = ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures);

                foreach (Element ambiente in ambientes)
                {
                    if (ambiente == null)
                        continue;

                    // Rooms whose name comes back blank are skipped and get no alerts.
                    string nome = ObterNomeAmbiente(ambiente);

                    if (string.IsNullOrWhiteSpace(nome))
                        continue;

                    string nomeMin = nome.ToLowerInvariant();

                    // Room kinds are found by substring in the lower-cased name, so "wc" also
                    // matches any name that merely contains those letters.
                    bool deveTerTomada =
                        nomeMin.Contains("sala") ||
                        nomeMin.Contains("quarto") ||
                        nomeMin.Contains("dorm") ||
                        nomeMin.Contains("cozinha") ||
                        nomeMin.Contains("banheiro") ||
                        nomeMin.Contains("wc") ||
                        nomeMin.Contains("lavanderia") ||
                        nomeMin.Contains("área de serviço") ||
                        nomeMin.Contains("area de servico") ||
                        nomeMin.Contains("varanda") ||
                        nomeMin.Contains("extern");

                    // Containment uses the room's axis-aligned bounding box, not its boundary, so
                    // an L-shaped room also claims points in the empty corner of its box.
                    BoundingBoxXYZ bb = ambiente.get_BoundingBox(null);

                    if (bb == null)
                        continue;

                    bool possuiTomada = fixtures.Any(f => ElementoDentroBoundingBox(f, bb));
                    bool possuiLuminaria = luminarias.Any(l => ElementoDentroBoundingBox(l, bb));

                    if (deveTerTomada && !possuiTomada)
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "Ambiente sem tomada detectada",
                            Elemento = nome + " | Id " + BelravelIdInt(ambiente.Id).ToString(),
                            ElementIdValue = BelravelIdInt(ambiente.Id),
                            Descricao = "Não foi detectada tomada/ponto elétrico dentro do ambiente. Verifique se o ambiente realmente não exige ponto ou se a família está fora dos limites do Room."
                        });
                    }

                    // The luminaire alert applies to every named room with a bounding box,
                    // whatever its kind.
                    if (!possuiLuminaria)
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "Ambiente sem luminária detectada",
                            Elemento = nome + " | Id " + BelravelIdInt(ambiente.Id).ToString(),
                            ElementIdValue = BelravelIdInt(ambiente.Id),
                            Descricao = "Não foi detectada luminária dentro do ambiente. Verifique se a iluminação está fora do Room ou se o ambiente não exige ponto de luz."
                        });
                    }

                    bool ambienteCritico =
                        nomeMin.Contains("banheiro") ||
                        nomeMin.Contains("wc") ||
                        nomeMin.Contains("cozinha") ||
                        nomeMin.Contains("lavanderia") ||
                        nomeMin.Contains("área de serviço") ||
                        nomeMin.Contains("area de servico") ||
                        nomeMin.Contains("extern") ||
                        nomeMin.Contains("varanda");

                    if (ambienteCritico)
                    {
                        // Only outlet-category points are inspected for DR; luminaires in critical
                        // rooms are not.
                        List<Element> pontosNoAmbiente = fixtures
                            .Where(f => ElementoDentroBoundingBox(f, bb))
                            .ToList();

                        foreach (Element ponto in pontosNoAmbiente)
                        {
                            if (ponto == null)
                                continue;

                            // The first filled parameter among these names is taken. If
                            // ValorEletricoParecePreenchido rejects it, the point gets an alert.
                            string ddr = ObterPrimeiroParametroPreenchido(ponto, new[]
                            {
                                "DR",
                                "IDR",
                                "Diferencial",
                                "Residual"
                            });

                            if (ValorEletricoParecePreenchido(ddr))
                                continue;

                            resultado.Alertas.Add(new CheckCircuitacaoAlerta
                            {
                                Severidade = "Informativo",
                                Tipo = "Ambiente crítico - verificar DR",
                                Elemento = ObterNomeElemento(ponto),
                                ElementIdValue = BelravelIdInt(ponto.Id),
                                Descricao = "Ponto localizado em ambiente crítico/úmido/externo sem indicação local clara de DR/IDR. Verifique se a proteção está informada no circuito ou quadro."
                            });
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a room label as "number - name", for example "101 - Sala". It falls back to the
        /// name alone, then to "Ambiente".
        /// </summary>
        private static string ObterNomeAmbiente(Element ambiente)
        {
            try
            {
                if (ambiente == null)
                    return string.Empty;

                string numero = ObterParametroTexto(ambiente, "Number");
                if (string.IsNullOrWhiteSpace(numero))
                    numero = ObterParametroTexto(ambiente, "Número");

                string nome = ambiente.Name;

                if (!string.IsNullOrWhiteSpace(numero) && !string.IsNullOrWhiteSpace(nome))
                    return numero + " - " + nome;

                if (!string.IsNullOrWhiteSpace(nome))
                    return nome;

                return "Ambiente";
            }
            catch
            {
                return "Ambiente";
            }
        }

        /// <summary>
        /// Plan-only containment test: the element's center or location must fall within the box's
        /// XY extent widened by 150 mm on each side.
        /// </summary>
        private static bool ElementoDentroBoundingBox(Element elemento, BoundingBoxXYZ bb)
        {
            try
            {
                if (elemento == null || bb == null)
                    return false;

                XYZ p = GetElementCenterOrLocation(elemento);

                if (p == null)
                    return false;

                double tol = MmToFeetCheck(150);

                // Z is not compared, so an element on another level that lies within the room's XY
                // footprint also counts as inside.
                return p.X >= bb.Min.X - tol
                    && p.X <= bb.Max.X + tol
                    && p.Y >= bb.Min.Y - tol
                    && p.Y <= bb.Max.Y + tol;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flags lighting fixtures and lighting devices that pass the keyword filter but have no
        /// parameter this code recognizes as a command ID. The list also gathers electrical
        /// fixtures, which are filtered but never matched by either category test below. The loop
        /// stops once 120 alerts have been added.
        /// </summary>
        private static void VerificarFamiliasForaPadraoBelravel(
            Document doc,
            CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<Element> interessantes = new List<Element>();

                interessantes.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));
                interessantes.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures));
                interessantes.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingDevices));

                int limite = 120;
                int totalAlertasLocal = 0;

                foreach (Element e in interessantes)
                {
                    if (e == null)
                        continue;

                    // Panel internals, free positions, breakers and spares are excluded before any
                    // other test.
                    if (DeveIgnorarFamiliaInternaOuReserva(e))
                        continue;

                    FamilyInstance fi = e as FamilyInstance;

                    if (fi == null)
                        continue;

                    // This text is matched by keyword below without the NormalizarTextoCheck call
                    // that the other helpers in this file apply.
                    string texto = GetElementSearchText(e);

                    bool pareceBelravel =
                        texto.Contains("belravel") ||
                        texto.Contains("v8") ||
                        texto.Contains("fiacao") ||
                        texto.Contains("fiação") ||
                        texto.Contains("tomada") ||
                        texto.Contains("lumin") ||
                        texto.Contains("interruptor");

                    if (!pareceBelravel)
                        continue;

                    if (IsLightingElementByCategory(e) && !ElementoPossuiParametroDeComando(e))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Família fora do padrão BELRAVEL",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "A luminária não possui parâmetro identificável para ID de comando/interruptor. Recomenda-se adicionar parâmetro de comando para o fluxo BELRAVEL."
                        });
                        totalAlertasLocal++;
                    }

                    if (IsLightingDeviceByCategory(e) && !ElementoPossuiParametroDeComando(e))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Família fora do padrão BELRAVEL",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "O comando/interruptor não possui parâmetro identificável para ID de comando. Recomenda-se adicionar parâmetro de comando para associar luminárias."
                        });
                        totalAlertasLocal++;
                    }

                    // The limit is checked after each element, so this method adds no more alerts
                    // once the local count reaches 120. Alerts already in resultado from other
                    // checks do not count toward it.
                    if (totalAlertasLocal >= limite)
                        return;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true for elements that should not be treated as user-facing points: null,
        /// internal modules per EhModuloInternoNaoListavel, or search text naming free positions
        /// 1–8, breakers, surge devices, IDR, busbars, reserve, empty or spare items.
        /// </summary>
        private static bool DeveIgnorarFamiliaInternaOuReserva(Element e)
        {
            try
            {
                if (e == null)
                    return true;

                string texto = NormalizarTextoCheck(GetElementSearchText(e));

                if (EhModuloInternoNaoListavel(e))
                    return true;

                if (texto.Contains("posicao livre") ||
                    texto.Contains("posicao livre") ||
                    texto.Contains("posição 1") ||
                    texto.Contains("posição 2") ||
                    texto.Contains("posição 3") ||
                    texto.Contains("posição 4") ||
                    texto.Contains("posição 5") ||
                    texto.Contains("posição 6") ||
                    texto.Contains("posição 7") ||
                    texto.Contains("posição 8") ||
                    texto.Contains("posicao 1") ||
                    texto.Contains("posicao 2") ||
                    texto.Contains("posicao 3") ||
                    texto.Contains("posicao 4") ||
                    texto.Contains("posicao 5") ||
                    texto.Contains("posicao 6") ||
                    texto.Contains("posicao 7") ||
                    texto.Contains("posicao 8") ||
                    texto.Contains("mini disjuntor") ||
                    texto.Contains("disjuntor monopolar") ||
                    texto.Contains("disjuntor bipolar") ||
                    texto.Contains("disjuntor tripolar") ||
                    texto.Contains("dps_") ||
                    texto.Contains("dps ") ||
                    texto.Contains(" idr") ||
                    texto.Contains("idr_") ||
                    texto.Contains("interruptor diferencial") ||
                    texto.Contains("barramento") ||
                    texto.Contains("reserva") ||
                    texto.Contains("vazio") ||
                    texto.Contains("empty") ||
                    texto.Contains("spare"))
                {
                    return true;
                }
            }
            catch
            {
            }

            // An exception while reading the element falls through to false, so the element is
            // then checked normally.
            return false;
        }

        /// <summary>
        /// True for the three categories (electrical fixtures, lighting fixtures, lighting devices)
        /// whose instances are expected to carry an electrical connector.
        /// </summary>
        private static bool CategoriaExigeConectorEletrico(Element e)
        {
            try
            {
                if (e == null || e.Category == null)
                    return false;

                // The category's integer id is cast straight to BuiltInCategory. Only built-in
                // categories can equal the three values compared here.
                BuiltInCategory cat = (BuiltInCategory)BelravelIdInt(e.Category.Id);

                return cat == BuiltInCategory.OST_ElectricalFixtures ||
                       cat == BuiltInCategory.OST_LightingFixtures ||
                       cat == BuiltInCategory.OST_LightingDevices;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True if the instance's MEP model has at least one connector in the electrical domain.
        /// Missing models, managers or connector sets give false.
        /// </summary>
        private static bool FamiliaTemConectorEletrico(FamilyInstance fi)
        {
            try
            {
                if (fi == null || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null)
                    return false;

                ConnectorSet connectors = fi.MEPModel.ConnectorManager.Connectors;

                if (connectors == null)
                    return false;

                foreach (Connector c in connectors)
                {
                    if (c == null)
                        continue;

                    if (c.Domain == Domain.DomainElectrical)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
