/*
 * Runs geometric and model-consistency checks for an electrical-design review in Revit and adds
 * warnings to a shared result object. Plan-view helpers measure conduits in feet: they find
 * parallel runs that overlap on the same level and runs that cross away from their ends. The
 * command-ID checks read ID text from lighting fixtures and switch-type elements, then group
 * switches by ID, panel key and circuit key to find repeats. Room checks match rooms by name
 * keywords and count outlets and fixtures inside each room's bounding box. Family checks flag
 * fixtures or switches that lack a command parameter. Every method catches its own exceptions and
 * returns a neutral value, so a failure never stops the whole check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCheckEletrico : IExternalCommand
    {
        /// <summary>
        /// Two conduits count as overlapping when all of these hold: their mean heights are within
        /// 50 mm, both plan lengths are at least 100 mm, their plan directions are nearly parallel,
        /// at least one end of b lies within 40 mm of a's line, and b's extent projected onto a
        /// shares at least 100 mm with a itself.
        /// </summary>
        private static bool SaoSobrepostosEmPlantaMesmoNivel(ConduitInfo a, ConduitInfo b)
        {
            try
            {
                // Revit works in internal feet, so millimetre tolerances are converted first; 50
                // mm is about 0.164 ft.
                double zToleranceFt = MmToFeetCheck(50.0);
                if (Math.Abs(a.ZMedio - b.ZMedio) > zToleranceFt)
                    return false;

                double minLenFt = MmToFeetCheck(100.0);
                double sameLineDistFt = MmToFeetCheck(40.0);

                // Z is dropped, so only the plan direction counts; a vertical run has a
                // zero-length plan vector and fails the next length test.
                XYZ da = new XYZ(a.P1.X - a.P0.X, a.P1.Y - a.P0.Y, 0);
                XYZ db = new XYZ(b.P1.X - b.P0.X, b.P1.Y - b.P0.Y, 0);

                // This also shields the Normalize calls below from near-zero vectors, whose
                // direction would be meaningless.
                if (da.GetLength() < minLenFt || db.GetLength() < minLenFt)
                    return false;

                XYZ ua = da.Normalize();
                XYZ ub = db.Normalize();

                // The absolute value accepts both same and opposite drawing directions; 0.995
                // allows roughly 5.7 degrees between the two runs.
                if (Math.Abs(ua.DotProduct(ub)) < 0.995)
                    return false;

                double d1 = DistanciaPontoLinha2D(b.P0, a.P0, a.P1);
                double d2 = DistanciaPontoLinha2D(b.P1, a.P0, a.P1);
                // One end of b within the band is enough. This lets through a run that only
                // touches a's line near one end, and the overlap test below then decides.
                if (d1 > sameLineDistFt && d2 > sameLineDistFt)
                    return false;

                double aLength = da.GetLength();
                // These are b's end positions measured along a from a.P0 in feet, so a itself
                // spans 0 to aLength on the same axis.
                double tB0 = ProjetarParametro2D(b.P0, a.P0, ua);
                double tB1 = ProjetarParametro2D(b.P1, a.P0, ua);

                double minB = Math.Min(tB0, tB1);
                double maxB = Math.Max(tB0, tB1);

                // Both extents are clipped to a's range. Example: a runs from (0,0) to (10,0) and
                // b from (8,0) to (15,0); then tB0 = 8, tB1 = 15, and overlap = min(10, 15) −
                // max(0, 8) = 2 ft, which is above 0.328 ft, so the result is true. Runs that do
                // not touch give a negative overlap.
                double overlap = Math.Min(aLength, maxB) - Math.Max(0, minB);
                return overlap >= minLenFt;
            }
            catch
            {
                // Any error, such as a null endpoint, counts as not overlapping, so no alert is
                // raised.
                return false;
            }
        }

        /// <summary>
        /// Reports a true crossing in plan: the runs must be at the same height within 50 mm, their
        /// segments must intersect, and the meeting point must be more than 60 mm from every
        /// endpoint.
        /// </summary>
        private static bool SeCruzamEmPlantaMesmoNivel(ConduitInfo a, ConduitInfo b)
        {
            try
            {
                double zToleranceFt = MmToFeetCheck(50.0);
                if (Math.Abs(a.ZMedio - b.ZMedio) > zToleranceFt)
                    return false;

                XYZ inter;
                if (!SegmentosIntersectam2D(a.P0, a.P1, b.P0, b.P1, out inter))
                    return false;

                // An intersection within 60 mm of any end is treated as a junction (an L or T
                // meeting at a fitting), not as a crossing.
                double junctionTolFt = MmToFeetCheck(60.0);
                // Each endpoint is lifted to the intersection's Z so these distances are pure plan
                // distances.
                double da0 = inter.DistanceTo(new XYZ(a.P0.X, a.P0.Y, inter.Z));
                double da1 = inter.DistanceTo(new XYZ(a.P1.X, a.P1.Y, inter.Z));
                double db0 = inter.DistanceTo(new XYZ(b.P0.X, b.P0.Y, inter.Z));
                double db1 = inter.DistanceTo(new XYZ(b.P1.X, b.P1.Y, inter.Z));

                if (da0 <= junctionTolFt || da1 <= junctionTolFt || db0 <= junctionTolFt || db1 <= junctionTolFt)
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Intersects the two infinite plan lines, then keeps the point only if it lies inside both
        /// segments' axis-aligned boxes widened by 5 mm. On success, inter carries that plan point
        /// and the mean Z of the four endpoints; in every other case inter stays null.
        /// </summary>
        private static bool SegmentosIntersectam2D(XYZ p1, XYZ p2, XYZ q1, XYZ q2, out XYZ inter)
        {
            inter = null;
            try
            {
                double x1 = p1.X, y1 = p1.Y;
                double x2 = p2.X, y2 = p2.Y;
                double x3 = q1.X, y3 = q1.Y;
                double x4 = q2.X, y4 = q2.Y;

                // The 2×2 determinant of the two direction vectors is zero for parallel or
                // collinear lines. Those have no single crossing point and return false, so
                // collinear overlap is left to the overlap check.
                double den = ((x1 - x2) * (y3 - y4)) - ((y1 - y2) * (x3 - x4));
                if (Math.Abs(den) < 1e-9)
                    return false;

                // This is the determinant form of line-line intersection. Example: p from (0,0) to
                // (2,2) and q from (0,2) to (2,0) give den = −8, px = −8/−8 = 1 and py = 1, so the
                // point is (1,1).
                double px = (((x1 * y2) - (y1 * x2)) * (x3 - x4) - (x1 - x2) * (x3 * y4 - y3 * x4)) / den;
                double py = (((x1 * y2) - (y1 * x2)) * (y3 - y4) - (y1 - y2) * (x3 * y4 - y3 * x4)) / den;

                double tolFt = MmToFeetCheck(5.0);

                // A bounding-box test is enough here because the point already lies on both lines;
                // the 5 mm margin keeps hits at the very ends that rounding would push just
                // outside.
                bool insideA =
                    px >= Math.Min(x1, x2) - tolFt &&
                    px <= Math.Max(x1, x2) + tolFt &&
                    py >= Math.Min(y1, y2) - tolFt &&
                    py <= Math.Max(y1, y2) + tolFt;

                bool insideB =
                    px >= Math.Min(x3, x4) - tolFt &&
                    px <= Math.Max(x3, x4) + tolFt &&
                    py >= Math.Min(y3, y4) - tolFt &&
                    py <= Math.Max(y3, y4) + tolFt;

                if (!insideA || !insideB)
                    return false;

                inter = new XYZ(px, py, (p1.Z + p2.Z + q1.Z + q2.Z) / 4.0);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the plan distance from p to the infinite line through a and b, not to the
        /// segment, by projecting p onto the unit direction and measuring to the foot of that
        /// projection.
        /// </summary>
        private static double DistanciaPontoLinha2D(XYZ p, XYZ a, XYZ b)
        {
            try
            {
                XYZ ab = new XYZ(b.X - a.X, b.Y - a.Y, 0);
                XYZ ap = new XYZ(p.X - a.X, p.Y - a.Y, 0);

                // A degenerate line has no direction. Returning MaxValue makes any caller's
                // "within tolerance" test fail instead of dividing by zero.
                if (ab.GetLength() < 1e-9)
                    return double.MaxValue;

                XYZ unit = ab.Normalize();
                // t is the signed distance along the line from a; it may be negative or longer
                // than the segment, which is why this measures to the line rather than the
                // segment.
                double t = ap.DotProduct(unit);
                XYZ proj = new XYZ(a.X + (unit.X * t), a.Y + (unit.Y * t), 0);
                XYZ pp = new XYZ(p.X, p.Y, 0);

                return pp.DistanceTo(proj);
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Returns the signed plan distance of p along unitDirection from origin; the result is in
        /// feet only if the direction has unit length. On error it returns 0, the origin's own
        /// position.
        /// </summary>
        private static double ProjetarParametro2D(XYZ p, XYZ origin, XYZ unitDirection)
        {
            try
            {
                XYZ vp = new XYZ(p.X - origin.X, p.Y - origin.Y, 0);
                return vp.DotProduct(unitDirection);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 304.8 is the number of millimetres in one foot, the unit Revit uses internally for
        /// lengths.
        /// </summary>
        private static double MmToFeetCheck(double mm)
        {
            return mm / 304.8;
        }

        #region V8.5 - luminária com ID, sem comando V8 correspondente
        
        /// <summary>
        /// Compares command IDs on lighting fixtures with those on switch elements. It warns for
        /// each fixture whose ID has no matching switch, then warns for every switch in a group
        /// that shares ID, panel key and circuit key, unless the whole group is parallel or
        /// intermediate. Alerts already added stay in place if a later step throws.
        /// </summary>
        private static void VerificarConsistenciaFluxoBelravel(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null)
                    return;

                List<Element> luminarias = ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures);
                List<Element> comandos = ColetarComandosInterruptoresBelravel(doc);
                List<Element> tomadas = ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures);

                // This set holds normalized IDs, and blank IDs are left out so an empty string can
                // never count as a match.
                HashSet<string> idsComandos = new HashSet<string>(
                    comandos
                        .Select(c => NormalizarIdComando(ObterIdComando(c)))
                        .Where(v => !string.IsNullOrWhiteSpace(v)));

                HashSet<string> idsLuminarias = new HashSet<string>(
                    luminarias
                        .Select(l => NormalizarIdComando(ObterIdComando(l)))
                        .Where(v => !string.IsNullOrWhiteSpace(v)));

                        // Fixtures that the circuit filter excludes, or that have no command ID,
                        // are skipped without an alert.
                        foreach (Element l in luminarias)
                {
                    if (l == null)
                        continue;

                    if (DeveIgnorarElementoSemCircuito(l))
                        continue;

                    string idL = NormalizarIdComando(ObterIdComando(l));
                    if (string.IsNullOrWhiteSpace(idL))
                        continue;

                    // A fixture is accepted on an exact ID match, or by the looser text search
                    // below. When no switch has any ID at all, every fixture is passed, so a model
                    // without switch IDs yields no alerts here.
                    if (idsComandos.Count == 0 || idsComandos.Contains(idL) || ExisteComandoComIdCompatívelPorTexto(comandos, idL))
                        continue;

                    resultado.Alertas.Add(new CheckEletricoAlerta
                    {
                        Severidade = "Atenção",
                        Tipo = "BELRAVEL - luminária sem comando correspondente",
                        Elemento = ObterNomeElemento(l),
                        ElementIdValue = BelravelIdInt(l.Id),
                        Descricao = "A luminária possui ID de comando, mas nenhum comando/interruptor com o mesmo ID normalizado foi encontrado. O check também aceita casos como circuito + letra, por exemplo 11,12A = A."
                    });
                }

                // The key joins ID, panel key and circuit key with "|". The same ID on different
                // panels or circuits therefore lands in separate groups and is not reported as a
                // repeat; only switches with a non-blank ID take part.
                List<IGrouping<string, (Element Elemento, string Id, string Qdc, string Circuito)>> gruposComandos =
                    comandos
                        .Select(c =>
                        {
                            string bruto = ObterIdComando(c);
                            return (
                                Elemento: c,
                                Id: NormalizarIdComando(bruto),
                                Qdc: ObterChaveQdcOuPainelUnicaDoElemento(c),
                                Circuito: ObterChaveCircuitoDoComando(c, bruto)
                            );
                        })
                        .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                        .GroupBy(x => x.Id + "|" + x.Qdc + "|" + x.Circuito)
                        .ToList();

                foreach (IGrouping<string, (Element Elemento, string Id, string Qdc, string Circuito)> g in gruposComandos)
                {
                    List<Element> itens = g.Select(x => x.Elemento).ToList();

                    // A group of one is always fine. Larger groups are suppressed only when every
                    // member is recognised as parallel or intermediate.
                    if (itens.Count > 1 && !GrupoComandosMesmoIdEhParaleloOuIntermediario(itens))
                    {
                        // Every member of a flagged group gets its own alert, so a repeat of three
                        // switches adds three entries.
                        foreach (Element c in itens)
                        {
                            resultado.Alertas.Add(new CheckEletricoAlerta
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
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Picks a circuit key for a switch in priority order: first the circuit prefix of its raw
        /// command ID, then the first filled one of the listed parameter names, then the names of
        /// its electrical systems. If none applies, or anything throws, it returns the fixed key
        /// "sem_circuito", so all such switches share one circuit bucket.
        /// </summary>
        private static string ObterChaveCircuitoDoComando(Element comando, string idComandoBruto)
        {
            try
            {
                // An ID such as "11,12A" already names its circuits, and that takes precedence
                // over parameters that may be stale.
                string viaIdBruto = ExtrairCircuitoDoIdComandoBruto(idComandoBruto);
                if (!string.IsNullOrWhiteSpace(viaIdBruto))
                    return viaIdBruto;

                // Names are tried in this order, and the first one that yields a non-empty
                // normalized value wins.
                string[] parametrosCircuito = new[]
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

                foreach (string param in parametrosCircuito)
                {
                    string valor = NormalizarChaveCircuitoCheck(ObterParametroTexto(comando, param));
                    if (!string.IsNullOrWhiteSpace(valor))
                        return valor;
                }

                // Only family instances with an MEP model can report connected electrical systems;
                // other elements go straight to the fallback key.
                FamilyInstance fi = comando as FamilyInstance;
                if (fi != null && fi.MEPModel != null)
                {
                    try
                    {
                        ISet<ElectricalSystem> sistemas = fi.MEPModel.GetElectricalSystems();
                        if (sistemas != null && sistemas.Count > 0)
                        {
                            List<string> chaves = new List<string>();
                            foreach (ElectricalSystem es in sistemas)
                            {
                                if (es == null)
                                    continue;

                                string nomeCircuito = NormalizarChaveCircuitoCheck(ObterNomeCircuito(es));
                                if (!string.IsNullOrWhiteSpace(nomeCircuito))
                                    chaves.Add(nomeCircuito);
                            }

                            // Keys are deduplicated and sorted so the same set of circuits always
                            // gives the same joined text. Sorting is by string, so "10" comes
                            // before "2". Systems "2" and "1" give "1+2".
                            chaves = chaves
                                .Where(x => !string.IsNullOrWhiteSpace(x))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            if (chaves.Count > 0)
                                return string.Join("+", chaves);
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

            return "sem_circuito";
        }

        /// <summary>
        /// Takes a raw command ID made of digit groups followed by letters and returns its
        /// normalized numeric circuit part. It returns an empty string for anything else, such as
        /// "A1" or "11" with no letter suffix.
        /// </summary>
        private static string ExtrairCircuitoDoIdComandoBruto(string idComandoBruto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(idComandoBruto))
                    return "";

                // Spaces are removed and ";", "/" and "+" are turned into commas, so "11/12 A"
                // becomes "11,12A" before matching.
                string bruto = idComandoBruto.Trim()
                    .Replace(" ", "")
                    .Replace(";", ",")
                    .Replace("/", ",")
                    .Replace("+", ",");

                // The pattern requires digits, optionally more digit groups joined by comma, dot
                // or hyphen, then one or more letters up to the end. Group 1 captures the numbers
                // only.
                Match m = Regex.Match(
                    bruto,
                    @"^([0-9]+(?:[,\.\-][0-9]+)*)([A-Za-z]+)$");

                if (!m.Success)
                    return "";

                // Example: "12,11A" gives group 1 "12,11", which normalizes to "11,12".
                return NormalizarChaveCircuitoCheck(m.Groups[1].Value);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Turns circuit text into a canonical key: all positive integers found are deduplicated,
        /// sorted numerically and joined by commas. Text with no usable number is returned in upper
        /// case with its separators replaced by commas. Blank input, or an error, returns an empty
        /// string.
        /// </summary>
        private static string NormalizarChaveCircuitoCheck(string circuito)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(circuito))
                    return "";

                string txt = circuito.Trim();
                if (string.IsNullOrWhiteSpace(txt))
                    return "";

                // Every separator becomes a comma, so "12+11/11" becomes "12,11,11". The
                // comma-only form is also the key used when no number is found.
                txt = txt
                    .Replace(" ", "")
                    .Replace(";", ",")
                    .Replace("/", ",")
                    .Replace("+", ",")
                    .Replace(".", ",")
                    .Replace("-", ",");

                // Each digit run is a chunk. A run too large for int fails TryParse, becomes 0 and
                // is then dropped along with real zeros.
                MatchCollection matches = Regex.Matches(txt, @"\d+");
                List<int> chunks = matches
                    .Cast<Match>()
                    .Select(m =>
                    {
                        int v;
                        return int.TryParse(m.Value, out v) ? v : 0;
                    })
                    .Where(v => v > 0)
                    .Distinct()
                    .OrderBy(v => v)
                    .ToList();

                // Example: "12,11,11" gives chunks 11 and 12, so the key is "11,12". Invariant
                // culture keeps the digits free of locale formatting.
                if (chunks.Count > 0)
                    return string.Join(",", chunks.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)));

                // Reached when no positive number exists. Both "0" and "QD-A" pass through as "0"
                // and "QD,A".
                return txt.ToUpperInvariant();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Looser match used for fixtures: a switch matches if its normalized ID equals the target,
        /// or if its searchable text, with spaces removed, contains the target as a separate token.
        /// That token may be preceded by digits, commas, dots or hyphens, which covers
        /// circuit-plus-letter IDs.
        /// </summary>
        private static bool ExisteComandoComIdCompatívelPorTexto(List<Element> comandos, string idNormalizado)
        {
            try
            {
                if (comandos == null || comandos.Count == 0 || string.IsNullOrWhiteSpace(idNormalizado))
                    return false;

                // The target is normalized again so callers may pass raw or already-normalized IDs
                // and get the same comparison.
                string alvo = NormalizarIdComando(idNormalizado);
                if (string.IsNullOrWhiteSpace(alvo))
                    return false;

                foreach (Element c in comandos)
                {
                    try
                    {
                        if (c == null)
                            continue;

                        string comandoId = NormalizarIdComando(ObterIdComando(c));
                        if (!string.IsNullOrWhiteSpace(comandoId) && comandoId == alvo)
                            return true;

                        // Spaces are stripped before matching, so token edges come only from other
                        // characters or from the ends of the text.
                        string txt = GetElementSearchText(c);
                        txt = NormalizarTextoCheck(txt).Replace(" ", string.Empty);
                        if (string.IsNullOrWhiteSpace(txt))
                            continue;

                        // The target is escaped so its characters match literally. Example: for
                        // target A, a segment "11,12A" matches when it is bounded on both sides by
                        // a character outside a-z and 0-9, or by the string's ends; any digit,
                        // comma, dot or hyphen prefix is allowed.
                        if (Regex.IsMatch(
                                txt,
                                @"(^|[^a-z0-9])[0-9,\.\-]*" + Regex.Escape(alvo) + @"([^a-z0-9]|$)"))
                        {
                            return true;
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

            return false;
        }

        /// <summary>
        /// True only when the group has more than one element and every element is recognised as
        /// parallel or intermediate. A null member, or one whose test throws, is not counted, so
        /// the group fails and is reported.
        /// </summary>
        private static bool GrupoComandosMesmoIdEhParaleloOuIntermediario(List<Element> comandos)
        {
            try
            {
                if (comandos == null || comandos.Count <= 1)
                    return false;

                int totalInformativos = 0;

                foreach (Element c in comandos)
                {
                    try
                    {
                        if (c == null)
                            continue;

                        if (ComandoEhParaleloOuIntermediario(c))
                            totalInformativos++;
                    }
                    catch
                    {
                    }
                }

                // This requires all members, not most: two parallel switches plus one plain switch
                // still give false.
                return totalInformativos == comandos.Count;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides, by keyword substrings in the element's normalized search text, whether a switch
        /// is a parallel, intermediate or multi-way type. Empty text, null or any error gives
        /// false.
        /// </summary>
        private static bool ComandoEhParaleloOuIntermediario(Element comando)
        {
            try
            {
                if (comando == null)
                    return false;

                string txt = NormalizarTextoCheck(GetElementSearchText(comando));
                if (string.IsNullOrWhiteSpace(txt))
                    return false;

                // These are substring tests, so any text containing a keyword matches, whether it
                // sits in a family, type or parameter value; for example, "3-way" also matches
                // inside "interruptor 3-way duplo".
                return
                    txt.Contains("paralelo") ||
                    txt.Contains("intermediario") ||
                    txt.Contains("intermediário") ||
                    txt.Contains("three way") ||
                    txt.Contains("three-way") ||
                    txt.Contains("3 way") ||
                    txt.Contains("3-way") ||
                    txt.Contains("four way") ||
                    txt.Contains("four-way") ||
                    txt.Contains("4 way") ||
                    txt.Contains("4-way") ||
                    txt.Contains("two way") ||
                    txt.Contains("two-way") ||
                    txt.Contains("2 way") ||
                    txt.Contains("2-way") ||
                    txt.Contains("multiway") ||
                    txt.Contains("multi-way") ||
                    txt.Contains("intermediate") ||
                    txt.Contains("3way") ||
                    txt.Contains("4way");
            }
            catch
            {
                return false;
            }
        }
        
        #endregion

        #region V8 - ambientes, caminhos críticos e família fora do padrão


        /// <summary>
        /// Checks each room whose name contains one of the keywords. It warns when an outlet is
        /// expected but none is found, when no lighting fixture is found, and, in wet or external
        /// rooms, for each outlet that has no filled residual-current parameter. Presence is judged
        /// in plan against the room's bounding box, not its true boundary.
        /// </summary>
        private static void VerificarAmbientesEletricos(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null)
                    return;

                // Only room instances are collected; the name keywords below decide which rooms
                // are checked at all.
                List<Element> ambientes = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .ToList();

                if (ambientes == null || ambientes.Count == 0)
                    return;

                List<Element> tomadas = ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures);
                List<Element> luminarias = ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures);

                foreach (Element amb in ambientes)
                {
                    if (amb == null)
                        continue;

                    string nomeAmb = ObterNomeAmbiente(amb);
                    if (string.IsNullOrWhiteSpace(nomeAmb))
                        continue;

                    string nomeMin = nomeAmb.ToLowerInvariant();
                    // Names are lower-cased with invariant rules. "extern" matches any name
                    // containing that text, and "wc" or "sala" match inside longer words as well.
                    bool ehAmbienteInteresse =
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

                    if (!ehAmbienteInteresse)
                        continue;

                    BoundingBoxXYZ bb = amb.get_BoundingBox(null);
                    if (bb == null)
                        continue;

                    // Counting uses the bounding box widened by 150 mm and ignores height. In an
                    // L-shaped room, or next to an adjacent room, an outlet or fixture outside the
                    // room can still be counted, which can hide a missing one.
                    int qtdTomadas = tomadas.Count(t => ElementoDentroBoundingBox(t, bb));
                    int qtdLuminarias = luminarias.Count(l => ElementoDentroBoundingBox(l, bb));

                    // This is the interest list without "extern", so external areas are never
                    // checked for outlets. They are still checked for fixtures and
                    // residual-current protection.
                    bool precisaTomada =
                        nomeMin.Contains("sala") ||
                        nomeMin.Contains("quarto") ||
                        nomeMin.Contains("dorm") ||
                        nomeMin.Contains("cozinha") ||
                        nomeMin.Contains("banheiro") ||
                        nomeMin.Contains("wc") ||
                        nomeMin.Contains("lavanderia") ||
                        nomeMin.Contains("área de serviço") ||
                        nomeMin.Contains("area de servico") ||
                        nomeMin.Contains("varanda");

                    if (precisaTomada && qtdTomadas == 0)
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "Ambiente sem tomada detectada",
                            Elemento = nomeAmb + " | Id " + BelravelIdInt(amb.Id),
                            ElementIdValue = BelravelIdInt(amb.Id),
                            Descricao = "Não foi detectada tomada/ponto elétrico dentro do ambiente. Verifique se o ambiente realmente não exige ponto ou se a família está fora dos limites do Room."
                        });
                    }

                    // Every room of interest gets this test, external ones included.
                    if (qtdLuminarias == 0)
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "Ambiente sem luminária detectada",
                            Elemento = nomeAmb + " | Id " + BelravelIdInt(amb.Id),
                            ElementIdValue = BelravelIdInt(amb.Id),
                            Descricao = "Não foi detectada luminária dentro do ambiente. Verifique se a iluminação está fora do Room ou se o ambiente não exige ponto de luz."
                        });
                    }

                    // Only wet, kitchen, service, balcony or external rooms go on to the
                    // per-outlet residual-current check; the others end here.
                    bool precisaDR =
                        nomeMin.Contains("banheiro") ||
                        nomeMin.Contains("wc") ||
                        nomeMin.Contains("cozinha") ||
                        nomeMin.Contains("lavanderia") ||
                        nomeMin.Contains("área de serviço") ||
                        nomeMin.Contains("area de servico") ||
                        nomeMin.Contains("extern") ||
                        nomeMin.Contains("varanda");

                    if (!precisaDR)
                        continue;

                    // The same bounding-box test is repeated to list the outlets, because the
                    // count above kept no list.
                    List<Element> ptosDentro = tomadas
                        .Where(t => ElementoDentroBoundingBox(t, bb))
                        .ToList();

                    foreach (Element p in ptosDentro)
                    {
                        if (p == null)
                            continue;

                        // The names are tried in order and the first filled value is used.
                        string dr = ObterPrimeiroParametroPreenchido(
                            p,
                            new[] { "DR", "IDR", "Diferencial", "Residual" });

                        // Each outlet without a recognisable value gets its own alert, so one room
                        // can produce several entries.
                        if (!ValorEletricoParecePreenchido(dr))
                        {
                            resultado.Alertas.Add(new CheckEletricoAlerta
                            {
                                Severidade = "Informativo",
                                Tipo = "Ambiente crítico - verificar DR",
                                Elemento = ObterNomeElemento(p),
                                ElementIdValue = BelravelIdInt(p.Id),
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
        /// Builds a display name "number - name", where the number comes from the "Number" or
        /// "Número" parameter. It falls back to the name alone, then to "Ambiente", which matches
        /// no room keyword, so such rooms are skipped by the caller.
        /// </summary>
        private static string ObterNomeAmbiente(Element ambiente)
        {
            try
            {
                if (ambiente == null)
                    return string.Empty;

                string nomeNum = ObterParametroTexto(ambiente, "Number");
                if (string.IsNullOrWhiteSpace(nomeNum))
                    nomeNum = ObterParametroTexto(ambiente, "Número");

                string nome = ambiente.Name;

                if (!string.IsNullOrWhiteSpace(nomeNum) && !string.IsNullOrWhiteSpace(nome))
                    return nomeNum + " - " + nome;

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
        /// Tests whether the element's centre or location point lies inside the box in plan, with a
        /// 150 mm margin on every side. Z is not compared, so elements on other storeys under the
        /// same footprint also count. An element with no point returns false.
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

                // 150 mm is about 0.49 ft, so a point that far past the box edge still counts as
                // inside.
                double tol = MmToFeetCheck(150.0);
                return
                    p.X >= (bb.Min.X - tol) &&
                    p.X <= (bb.Max.X + tol) &&
                    p.Y >= (bb.Min.Y - tol) &&
                    p.Y <= (bb.Max.Y + tol);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans electrical fixtures, lighting fixtures and lighting devices that match the keyword
        /// filter. It warns for each fixture or switch family without a command parameter and stops
        /// once 120 alerts are reached.
        /// </summary>
        private static void VerificarFamiliasForaPadraoBelravel(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                List<Element> equip = new List<Element>();
                equip.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));
                equip.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures));
                equip.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingDevices));

                // The limit counts alerts, not elements, and is checked after each element, so the
                // last element handled may be the one that reaches or passes the limit.
                int limite = 120;
                int count = 0;

                foreach (Element e in equip)
                {
                    if (e == null)
                        continue;

                    if (DeveIgnorarFamiliaInternaOuReserva(e))
                        continue;

                    FamilyInstance fi = e as FamilyInstance;
                    if (fi == null)
                        continue;

                    string txt = GetElementSearchText(e);

                    // Only elements whose search text names one of these terms are checked; other
                    // families in the three categories are passed over silently.
                    bool elementoBELRAVEL =
                        txt.Contains("belravel") ||
                        txt.Contains("v8") ||
                        txt.Contains("fiacao") ||
                        txt.Contains("fiação") ||
                        txt.Contains("tomada") ||
                        txt.Contains("lumin") ||
                        txt.Contains("interruptor");

                    if (!elementoBELRAVEL)
                        continue;

                    // Category decides which message applies, and each test adds its own alert.
                    bool ehLuminariaFW = IsLightingElementByCategory(e);
                    bool ehComandoFW = IsLightingDeviceByCategory(e);

                    if (ehLuminariaFW && !ElementoPossuiParametroDeComando(e))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Família fora do padrão BELRAVEL",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "A luminária não possui parâmetro identificável para ID de comando/interruptor. Recomenda-se adicionar parâmetro de comando para o fluxo BELRAVEL."
                        });
                        count++;
                    }

                    if (ehComandoFW && !ElementoPossuiParametroDeComando(e))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Família fora do padrão BELRAVEL",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "O comando/interruptor não possui parâmetro identificável para ID de comando. Recomenda-se adicionar parâmetro de comando para associar luminárias."
                        });
                        count++;
                    }

                    // Returning here also skips the remaining elements, so the report shows at
                    // most the first alerts in collection order.
                    if (count >= limite)
                        return;
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Returns true for elements that should not be judged as families: null, internal panel
        /// modules, and anything whose normalized text names a free slot, a breaker, a surge
        /// device, an RCD, a busbar, a spare or an empty position. Keyword hits are substring
        /// tests.
        /// </summary>
        private static bool DeveIgnorarFamiliaInternaOuReserva(Element e)
        {
            try
            {
                if (e == null)
                    return true;

                string txt = NormalizarTextoCheck(GetElementSearchText(e));

                // Módulos internos de painéis/disjuntores não são equipamentos BELRAVEL/V8
                // e não devem ser reportados como família fora do padrão.
                if (EhModuloInternoNaoListavel(e))
                    return true;

                // The spaces in " idr" and "dps " require a word edge, so these keywords do not
                // match when the letters sit inside a longer word.
                if (txt.Contains("posicao livre") ||
                    txt.Contains("posicao livre") ||
                    txt.Contains("posição 1") ||
                    txt.Contains("posição 2") ||
                    txt.Contains("posição 3") ||
                    txt.Contains("posição 4") ||
                    txt.Contains("posição 5") ||
                    txt.Contains("posição 6") ||
                    txt.Contains("posição 7") ||
                    txt.Contains("posição 8") ||
                    txt.Contains("posicao 1") ||
                    txt.Contains("posicao 2") ||
                    txt.Contains("posicao 3") ||
                    txt.Contains("posicao 4") ||
                    txt.Contains("posicao 5") ||
                    txt.Contains("posicao 6") ||
                    txt.Contains("posicao 7") ||
                    txt.Contains("posicao 8") ||
                    txt.Contains("mini disjuntor") ||
                    txt.Contains("disjuntor monopolar") ||
                    txt.Contains("disjuntor bipolar") ||
                    txt.Contains("disjuntor tripolar") ||
                    txt.Contains("dps_") ||
                    txt.Contains("dps ") ||
                    txt.Contains(" idr") ||
                    txt.Contains("idr_") ||
                    txt.Contains("interruptor diferencial") ||
                    txt.Contains("barramento") ||
                    txt.Contains("reserva") ||
                    txt.Contains("vazio") ||
                    txt.Contains("empty") ||
                    txt.Contains("spare"))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// True only for the electrical fixture, lighting fixture and lighting device categories; a
        /// null element or category, or an error, gives false.
        /// </summary>
        private static bool CategoriaExigeConectorEletrico(Element e)
        {
            try
            {
                if (e == null || e.Category == null)
                    return false;

                // Built-in categories have ids equal to their enum values, so this cast identifies
                // them. A user-defined category's id matches none of the three.
                BuiltInCategory bic = (BuiltInCategory)BelravelIdInt(e.Category.Id);

                return bic == BuiltInCategory.OST_ElectricalFixtures
                    || bic == BuiltInCategory.OST_LightingFixtures
                    || bic == BuiltInCategory.OST_LightingDevices;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walks the family's MEP connectors and returns true at the first one in the electrical
        /// domain. No MEP model, no connector manager, only non-electrical connectors, or an error
        /// all give false.
        /// </summary>
        private static bool FamiliaTemConectorEletrico(FamilyInstance fi)
        {
            try
            {
                if (fi == null || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null)
                    return false;

                ConnectorSet conns = fi.MEPModel.ConnectorManager.Connectors;
                if (conns == null)
                    return false;

                foreach (Connector conn in conns)
                {
                    if (conn == null)
                        continue;

                    if (conn.Domain == Domain.DomainElectrical)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        #endregion

    }
}
