/*
 * Finds the Revit Space that contains a device, builds readable labels for Spaces and elements,
 * reads a lighting command ID, and writes a CSV diagnostic of command ID parameters. For each
 * device it builds a short, deduplicated list of probe points: its location first, then points
 * spread inside its bounding box. Each point can be matched against Spaces that are sorted by
 * vertical closeness, filtered by a vertical band and checked with IsPointInSpace. Space name and
 * number come from a list of Portuguese and English parameter names, with the built-in properties
 * as a fallback. The command ID is read from the instance, then its type, then its subcomponents,
 * and only text containing a letter is accepted. Almost every method catches all exceptions and
 * returns an empty string, null, false or an empty list instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Builds probe points for locating the element's Space, in priority order: the element's
        /// own point, then up to nine points on the horizontal mid-plane of its bounding box, then
        /// two points near its bottom and top. When every point is distinct the list holds at most
        /// twelve points. AdicionarPontoCandidato drops near-duplicates, so a tiny box can yield
        /// far fewer. A null element gives an empty list, and a failure keeps whatever points were
        /// added before it.
        /// </summary>
        private static List<XYZ> ObterPontosInternosDoElemento(Element e)
        {
            List<XYZ> pontos = new List<XYZ>();

            try
            {
                if (e == null)
                    return pontos;

                // Prioridade 1: ponto real do elemento.
                AdicionarPontoCandidato(pontos, ObterPontoElemento(e));

                BoundingBoxXYZ bb = null;

                try
                {
                    // get_BoundingBox(null) asks for the model box rather than a view's box. A
                    // failure is treated like having no box, so the list then holds only the
                    // location point.
                    bb = e.get_BoundingBox(null);
                }
                catch
                {
                    bb = null;
                }

                if (bb != null)
                {
                    double minX = bb.Min.X;
                    double minY = bb.Min.Y;
                    double minZ = bb.Min.Z;

                    double maxX = bb.Max.X;
                    double maxY = bb.Max.Y;
                    double maxZ = bb.Max.Z;

                    // Centre of the box on each axis. These coordinates become the fallback when
                    // the inset limits cross.
                    double cx = (minX + maxX) / 2.0;
                    double cy = (minY + maxY) / 2.0;
                    double cz = (minZ + maxZ) / 2.0;

                    // Margem pequena para nao testar exatamente nas bordas do bounding box
                    double margem = 10.0 * MM_TO_FEET;

                    double xA = minX + margem;
                    double xB = maxX - margem;

                    double yA = minY + margem;
                    double yB = maxY - margem;

                    // Corrige caso o BBox seja pequeno
                    if (xA > xB)
                    {
                        // Collapsing both limits to the centre makes the side and corner probes on
                        // this axis land on the centre line, so AdicionarPontoCandidato discards
                        // them as duplicates.
                        xA = cx;
                        xB = cx;
                    }

                    if (yA > yB)
                    {
                        yA = cy;
                        yB = cy;
                    }

                    // Pontos na altura central do dispositivo.
                    AdicionarPontoCandidato(pontos, new XYZ(cx, cy, cz));
                    // The four side midpoints follow the centre, then the four inset corners, all
                    // at the box's mid-height cz. If both axes collapsed, all eight equal the
                    // centre and only the centre is kept.
                    AdicionarPontoCandidato(pontos, new XYZ(xA, cy, cz));
                    AdicionarPontoCandidato(pontos, new XYZ(xB, cy, cz));
                    AdicionarPontoCandidato(pontos, new XYZ(cx, yA, cz));
                    AdicionarPontoCandidato(pontos, new XYZ(cx, yB, cz));
                    AdicionarPontoCandidato(pontos, new XYZ(xA, yA, cz));
                    AdicionarPontoCandidato(pontos, new XYZ(xA, yB, cz));
                    AdicionarPontoCandidato(pontos, new XYZ(xB, yA, cz));
                    AdicionarPontoCandidato(pontos, new XYZ(xB, yB, cz));

                    // Prioridade 2: pontos por altura. Evita depender so da altura do dispositivo.
                    double zBaixo = minZ + (10.0 * MM_TO_FEET);
                    double zAlto = maxZ - (10.0 * MM_TO_FEET);

                    // For a box shorter than twice the margin, zBaixo exceeds zAlto and the two
                    // height probes are skipped.
                    if (zBaixo <= zAlto)
                    {
                        AdicionarPontoCandidato(pontos, new XYZ(cx, cy, zBaixo));
                        AdicionarPontoCandidato(pontos, new XYZ(cx, cy, zAlto));
                    }

                }
            }
            catch
            {
            }

            return pontos;
        }

        /// <summary>
        /// Appends p unless a point already in the list matches it under PontosQuaseIguais, so the
        /// first-added copy keeps its position and priority. A null list or null point is ignored.
        /// Each add scans the whole list.
        /// </summary>
        private static void AdicionarPontoCandidato(List<XYZ> pontos, XYZ p)
        {
            try
            {
                if (pontos == null || p == null)
                    return;

                foreach (XYZ ja in pontos)
                {
                    if (PontosQuaseIguais(ja, p))
                        return;
                }

                pontos.Add(p);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Compares axis by axis, so two points match when every coordinate differs by at most the
        /// tolerance. This is a box test, not a distance test: points that differ by exactly the
        /// tolerance on all three axes still match, although their distance is about 1.73 times it.
        /// Null points never match.
        /// </summary>
        private static bool PontosQuaseIguais(XYZ a, XYZ b)
        {
            try
            {
                if (a == null || b == null)
                    return false;

                // Tolerancia de 1 mm
                double tol = MM_TO_FEET;

                return Math.Abs(a.X - b.X) <= tol &&
                       Math.Abs(a.Y - b.Y) <= tol &&
                       Math.Abs(a.Z - b.Z) <= tol;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first Space in the sorted order that contains p, or null. It also returns
        /// null for a null point and for a null or empty list. A Space whose checks throw is
        /// skipped rather than ending the search.
        /// </summary>
        private static Space EncontrarSpaceDoPonto(List<Space> spaces, XYZ p)
        {
            try
            {
                if (spaces == null || spaces.Count == 0 || p == null)
                    return null;

                // Primeiro ordena por distancia em Z, para priorizar Spaces proximos verticalmente.
                // Depois testa a area no nivel exato e no nivel elevado.
                List<Space> candidatos = spaces
                    .Where(s => s != null)
                    .OrderBy(s => DistanciaVerticalBaseSpace(s, p))
                    .ThenBy(s => ObterNomeSpace(s), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // First pass uses the point as given. A match here is returned before the second
                // pass runs at all, so a lifted-point match in a closer Space cannot override a
                // direct match in a farther one.
                foreach (Space s in candidatos)
                {
                    try
                    {
                        if (!PontoEstaNaFaixaVerticalDoSpace(s, p))
                            continue;

                        if (s.IsPointInSpace(p))
                            return s;
                    }
                    catch
                    {
                    }
                }

                // Second pass keeps p's X and Y but moves Z to 100 MM_TO_FEET units above the
                // Space's level. A point whose height lies outside the Space volume can then still
                // match by its plan position. A Space with no readable level gets elevation 0, so
                // its lifted point sits near 0.
                foreach (Space s in candidatos)
                {
                    try
                    {
                        if (!PontoEstaNaFaixaVerticalDoSpace(s, p))
                            continue;

                        double z = ObterElevationSpace(s) + (100.0 * MM_TO_FEET);
                        XYZ pSpace = new XYZ(p.X, p.Y, z);

                        if (s.IsPointInSpace(pSpace))
                            return s;
                    }
                    catch
                    {
                    }
                }

            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Sort key for EncontrarSpaceDoPonto: the absolute gap between p.Z and the Space's level
        /// elevation. Example: with p.Z = 13 ft, a level at 10 ft gives 3 and a level at 20 ft
        /// gives 7, so the first Space is tried first. Null input or a failure gives
        /// double.MaxValue, so such Spaces sort last.
        /// </summary>
        private static double DistanciaVerticalBaseSpace(Space s, XYZ p)
        {
            try
            {
                if (s == null || p == null)
                    return double.MaxValue;

                double z = ObterElevationSpace(s);
                return Math.Abs(p.Z - z);
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Accepts p only if its Z passes two windows. The first window runs from 1000 MM_TO_FEET
        /// units below to 3000 above the Space's bounding box and is applied only when a box can be
        /// read. The second runs from 1000 units below to 3000 above the level elevation and is
        /// always applied. A failing box read skips only the first window.
        /// </summary>
        private static bool PontoEstaNaFaixaVerticalDoSpace(Space s, XYZ p)
        {
            try
            {
                if (s == null || p == null)
                    return false;

                double z = ObterElevationSpace(s);

                // Tolerancia maior, porque tomadas/luminarias podem estar
                // colocadas no teto/fundo do space, podendo ter mais de 1 metro de pedireito de distancia do z.
                double baixo = z - (1000.0 * MM_TO_FEET);
                double alto = z + (3000.0 * MM_TO_FEET);

                try
                {
                    BoundingBoxXYZ bb = s.get_BoundingBox(null);

                    if (bb != null)
                    {
                        double minZ = bb.Min.Z - (1000.0 * MM_TO_FEET);
                        double maxZ = bb.Max.Z + (3000.0 * MM_TO_FEET);

                        if (p.Z < minZ || p.Z > maxZ)
                            return false;
                    }
                }
                catch
                {
                }

                return p.Z >= baixo && p.Z <= alto;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the elevation of the Space's level in Revit internal units (feet), the reference
        /// for both the sort and the vertical band. It returns 0 when the Space has no level, the
        /// level cannot be found or an error occurs, so such Spaces behave as if their level were
        /// at 0.
        /// </summary>
        private static double ObterElevationSpace(Space s)
        {
            try
            {
                if (s != null && s.LevelId != ElementId.InvalidElementId)
                {
                    Level lvl = s.Document.GetElement(s.LevelId) as Level;

                    if (lvl != null)
                        return lvl.Elevation;
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Checks p.Z against the Space's bounding box widened by 0.6 / 0.3048 ≈ 1.97 ft at both
        /// ends. If no box can be read, it falls back to the level elevation with 2.5 / 0.3048 ≈
        /// 8.20 ft on either side. Example: with the level at 0, p.Z = 8 ft passes and 8.5 ft
        /// fails.
        /// </summary>
        private static bool PontoCompativelComNivelDoSpace(Space s, XYZ p)
        {
            try
            {
                if (s == null || p == null)
                    return false;

                double zPonto = p.Z;

                // Tolerancia de 60 cm para mais ou menos, conforme pedido
                double toleranciaNivel = 0.6 / 0.3048;

                BoundingBoxXYZ bb = null;

                try
                {
                    bb = s.get_BoundingBox(null);
                }
                catch
                {
                    bb = null;
                }

                if (bb != null)
                {
                    double minZ = bb.Min.Z - toleranciaNivel;
                    double maxZ = bb.Max.Z + toleranciaNivel;

                    return zPonto >= minZ && zPonto <= maxZ;
                }

                double nivel = ObterElevationSpace(s);

                // Fallback: se o Space nao tiver bounding box confiavel,
                // aceita o ponto se estiver perto da elevacao do nivel do Space
                double tolerancia = 2.5 / 0.3048;

                return Math.Abs(zPonto - nivel) <= tolerancia;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Picks one representative point: the LocationPoint, else the middle of the location curve
        /// (Evaluate with normalized parameter 0.5), else the centre of the model bounding box. It
        /// returns null when none exists or on any error, including a null element.
        /// </summary>
        private static XYZ ObterPontoElemento(Element e)
        {
            try
            {
                LocationPoint lp = e.Location as LocationPoint;

                if (lp != null)
                    return lp.Point;

                LocationCurve lc = e.Location as LocationCurve;

                if (lc != null && lc.Curve != null)
                    return lc.Curve.Evaluate(0.5, true);

                BoundingBoxXYZ bb = e.get_BoundingBox(null);

                if (bb != null)
                {
                    return new XYZ(
                        (bb.Min.X + bb.Max.X) / 2.0,
                        (bb.Min.Y + bb.Max.Y) / 2.0,
                        (bb.Min.Z + bb.Max.Z) / 2.0);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Builds the Space's display name, which EncontrarSpaceDoPonto also uses as its
        /// tie-breaker. The listed parameter names are tried in order and the first non-blank value
        /// wins; Space.Name is the last fallback. The result passes through
        /// LimparNomeSpaceComNumeroDuplicado together with the Space number. The result is an empty
        /// string when nothing is found.
        /// </summary>
        private static string ObterNomeSpace(Space space)
        {
            try
            {
                if (space == null)
                    return string.Empty;

                string[] nomesParam = new string[]
                {
                    "Nome",
                    "Name",
                    "Nome do espaço",
                    "Nome do Espaço",
                    "Space Name"
                };

                foreach (string nomeParam in nomesParam)
                {
                    Parameter p = space.LookupParameter(nomeParam);

                    if (p != null && p.HasValue)
                    {
                        // AsString gives null for parameters not stored as text. AsValueString
                        // then supplies the formatted value instead.
                        string v = p.AsString();

                        if (string.IsNullOrWhiteSpace(v))
                            v = p.AsValueString();

                        if (!string.IsNullOrWhiteSpace(v))
                            return LimparNomeSpaceComNumeroDuplicado(v.Trim(), ObterNumeroSpace(space));
                    }
                }

                string nome = space.Name;

                if (!string.IsNullOrWhiteSpace(nome))
                    return LimparNomeSpaceComNumeroDuplicado(nome.Trim(), ObterNumeroSpace(space));
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the Space number. It searches the listed parameter names first, using the same
        /// AsString-then-AsValueString rule as ObterNomeSpace, then falls back to Space.Number. The
        /// result is trimmed, or empty when nothing is found.
        /// </summary>
        private static string ObterNumeroSpace(Space space)
        {
            try
            {
                if (space == null)
                    return string.Empty;

                string[] nomesParamNumero = new string[]
                {
                    "Número",
                    "Numero",
                    "Number",
                    "Nº",
                    "N°"
                };

                foreach (string nomeParam in nomesParamNumero)
                {
                    Parameter p = space.LookupParameter(nomeParam);

                    if (p != null && p.HasValue)
                    {
                        string v = p.AsString();

                        if (string.IsNullOrWhiteSpace(v))
                            v = p.AsValueString();

                        if (!string.IsNullOrWhiteSpace(v))
                            return v.Trim();
                    }
                }

                try
                {
                    // Não use space.get_BoundingBox(null) aqui.
                    // Em Space/Room isso pode emitir alerta visual ao abrir
                    // o formulário do Circuitar Ambientes.
                    string num = space.Number;

                    if (!string.IsNullOrWhiteSpace(num))
                        return num.Trim();
                }
                catch
                {
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Removes one copy of the number when the name ends with that number twice. Examples with
        /// number "101": "Sala 101 101" becomes "Sala 101", "Sala 101" stays as it is, and "101
        /// 101" becomes "101". Matching ignores case, and only spaces split words. In the trimming
        /// branch the kept words are rejoined with single spaces; every other path returns the name
        /// only trimmed.
        /// </summary>
        private static string LimparNomeSpaceComNumeroDuplicado(string nome, string numero)
        {
            try
            {
                nome = (nome ?? string.Empty).Trim();
                numero = (numero ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(nome) || string.IsNullOrWhiteSpace(numero))
                    return nome;

                string[] palavras = nome.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                if (palavras.Length >= 2)
                {
                    string itemFinal = palavras[palavras.Length - 1];
                    string itemAnterior = palavras[palavras.Length - 2];

                    if (string.Equals(itemFinal, numero, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(itemAnterior, numero, StringComparison.OrdinalIgnoreCase))
                    {
                        string nomeSemUltimoNumero = string.Join(" ", palavras.Take(palavras.Length - 1)).Trim();

                        if (!string.IsNullOrWhiteSpace(nomeSemUltimoNumero))
                            return nomeSemUltimoNumero;
                    }
                }
            }
            catch
            {
            }

            return (nome ?? string.Empty).Trim();
        }

        /// <summary>
        /// Returns the category name, or empty when the element or its category is missing or the
        /// name is blank.
        /// </summary>
        private static string ObterCategoriaLegivel(Element e)
        {
            try
            {
                if (e != null && e.Category != null && !string.IsNullOrWhiteSpace(e.Category.Name))
                    return e.Category.Name;
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Formats "Family : Type" for family instances; for example, family "Luminaria" and type
        /// "LED 60" give "Luminaria : LED 60". When the family name is blank, only the type name is
        /// returned. Other elements get their type element's name, else their own Name. A null
        /// element or any error yields an empty string.
        /// </summary>
        internal static string ObterFamiliaTipo(Element e)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;

                if (fi != null && fi.Symbol != null)
                {
                    string fam = fi.Symbol.Family != null ? fi.Symbol.Family.Name : string.Empty;
                    string tipo = fi.Symbol.Name ?? string.Empty;

                    if (!string.IsNullOrWhiteSpace(fam))
                        return fam + " : " + tipo;

                    return tipo;
                }

                // GetTypeId returns InvalidElementId for elements without a type, which skips
                // straight to the element's own Name.
                ElementId tid = e.GetTypeId();

                if (tid != ElementId.InvalidElementId)
                {
                    Element te = e.Document.GetElement(tid);

                    if (te != null)
                        return te.Name;
                }

                return e.Name;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the family name from an instance's symbol, otherwise the FamilyName of the
        /// element's ElementType. The result is empty when neither exists.
        /// </summary>
        private static string ObterFamiliaElemento(Element e)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;

                if (fi != null && fi.Symbol != null && fi.Symbol.Family != null)
                    return fi.Symbol.Family.Name ?? string.Empty;

                ElementId tid = e != null ? e.GetTypeId() : ElementId.InvalidElementId;

                if (e != null && tid != ElementId.InvalidElementId)
                {
                    ElementType tipo = e.Document.GetElement(tid) as ElementType;

                    if (tipo != null && !string.IsNullOrWhiteSpace(tipo.FamilyName))
                        return tipo.FamilyName;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the symbol name for family instances, else the type element's name, else the
        /// element's own name. Every path substitutes an empty string for null.
        /// </summary>
        private static string ObterTipoElemento(Element e)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;

                if (fi != null && fi.Symbol != null)
                    return fi.Symbol.Name ?? string.Empty;

                ElementId tid = e != null ? e.GetTypeId() : ElementId.InvalidElementId;

                if (e != null && tid != ElementId.InvalidElementId)
                {
                    Element te = e.Document.GetElement(tid);

                    if (te != null)
                        return te.Name ?? string.Empty;
                }

                return e != null ? (e.Name ?? string.Empty) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the element's name, or the family-and-type text from ObterFamiliaTipo when Name
        /// is blank.
        /// </summary>
        private static string ObterNomeElemento(Element e)
        {
            try
            {
                if (e == null)
                    return string.Empty;

                string nome = e.Name;

                if (!string.IsNullOrWhiteSpace(nome))
                    return nome;

                return ObterFamiliaTipo(e);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Parameter names searched for a command ID, in Portuguese and English spellings with and
        /// without accents. LerParametroTexto receives this list for the instance, its type and
        /// each subcomponent. A new array is built on every call.
        /// </summary>
        private static string[] NomesParametroIdComando()
        {
            return new string[]
            {
                "V8_ID_Comando",
                "ID do comando",
                "Id do comando",
                "ID de comando",
                "Id de comando",
                "ID Comando",
                "Comando ID",
                "Identificação do comando",
                "Identificacao do comando",
                "Código do comando",
                "Codigo do comando",
                "ID da tecla",
                "Id da tecla",
                "Tecla ID",
                "ID do interruptor",
                "Id do interruptor",
                "Interruptor ID",
                "Switch ID",
                "SwitchID",
                "Switch Identifier",
                "Command ID",
                "Command Identifier",
                "Control ID",
                "Control Identifier",
                "Comando",
                "Comando da luminária",
                "Comando da luminaria",
                "Luminária ID Comando",
                "Luminaria ID Comando",
                "Lighting Control ID",
                "Light Switch ID"
            };
        }

        /// <summary>
        /// char.IsLetter accepts any Unicode letter, so accented letters count. For example, "L1"
        /// and "É" pass, while "12", "1-2" and blank text fail.
        /// </summary>
        private static bool BelravelIdComandoValido(string valor)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(valor))
                    return false;

                string texto = valor.Trim();

                // Um ID de comando precisa ter ao menos uma letra; só números não vale.
                foreach (char ch in texto)
                {
                    if (char.IsLetter(ch))
                        return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the trimmed value when it passes BelravelIdComandoValido, otherwise empty.
        /// Callers treat empty as "keep looking", so a value made only of digits never counts as
        /// found.
        /// </summary>
        private static string BelravelSanitizarIdComando(string valor)
        {
            try
            {
                if (BelravelIdComandoValido(valor))
                    return valor.Trim();
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first valid command ID from these sources, in order:
        /// LerIdComandoNativoRevit, the instance parameters named in NomesParametroIdComando, the
        /// same names on the element's type, then the same names on each nested subcomponent. Each
        /// value passes through BelravelSanitizarIdComando, so a value made only of digits at one
        /// source falls through to the next. Elements that are not family instances stop after the
        /// type, and subcomponent types are never searched.
        /// </summary>
        private static string LerIdComando(Element e)
        {
            try
            {
                if (e == null)
                    return string.Empty;

                // 1. Prioridade máxima:
                // campo nativo do componente elétrico/luz.
                // Exatamente como aparece em Propriedades:
                // Gerenciamento > ID do comando
                string nativo = BelravelSanitizarIdComando(LerIdComandoNativoRevit(e));

                if (!string.IsNullOrWhiteSpace(nativo))
                    return nativo;

                // 2. Compatibilidade legada.
                // Só é usada se o campo nativo estiver vazio.
                string lido = BelravelSanitizarIdComando(LerParametroTexto(e, NomesParametroIdComando()));

                if (!string.IsNullOrWhiteSpace(lido))
                    return lido;

                lido = BelravelSanitizarIdComando(LerIdComandoNoTipo(e));

                if (!string.IsNullOrWhiteSpace(lido))
                    return lido;

                FamilyInstance fi = e as FamilyInstance;

                if (fi == null)
                    return string.Empty;

                ICollection<ElementId> subComponentes = null;

                try
                {
                    // A failure here ends the search with an empty result, the same as having no
                    // subcomponents.
                    subComponentes = fi.GetSubComponentIds();
                }
                catch
                {
                    subComponentes = null;
                }

                if (subComponentes == null)
                    return string.Empty;

                foreach (ElementId id in subComponentes)
                {
                    try
                    {
                        Element sub = e.Document.GetElement(id);

                        if (sub == null)
                            continue;

                        // Subcomponents are checked only through their own instance parameters, in
                        // the order GetSubComponentIds returned them, and the first valid value
                        // wins.
                        lido = BelravelSanitizarIdComando(LerParametroTexto(sub, NomesParametroIdComando()));

                        if (!string.IsNullOrWhiteSpace(lido))
                            return lido;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }


        /// <summary>
        /// Reads the command ID text from the element's type element, using the same parameter
        /// names. The value is returned unsanitized; LerIdComando applies
        /// BelravelSanitizarIdComando.
        /// </summary>
        private static string LerIdComandoNoTipo(Element e)
        {
            try
            {
                if (e == null || e.Document == null)
                    return string.Empty;

                ElementId tid = e.GetTypeId();

                if (tid == null || tid == ElementId.InvalidElementId)
                    return string.Empty;

                Element tipo = e.Document.GetElement(tid);

                if (tipo == null)
                    return string.Empty;

                return LerParametroTexto(tipo, NomesParametroIdComando());
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes a semicolon-separated diagnostic of every parameter on each lighting item and
        /// returns the file path. It returns empty when there are no lighting items or the outer
        /// steps fail. It does not only read: inside a transaction it tries to store item.IdComando
        /// in candidate parameters, then records the values before and after.
        /// </summary>
        private static string GerarDiagnosticoCsvIdComandoLuminarias(Document doc, List<CircuitarDispositivoItem> itens)
        {
            string caminho = string.Empty;

            try
            {
                if (doc == null || itens == null || itens.Count == 0)
                    return string.Empty;

                // Only items with a positive ElementIdInt are kept, because each one is later
                // looked up through doc.GetElement.
                List<CircuitarDispositivoItem> somenteLuminarias = itens
                    .Where(i => i != null && i.ElementIdInt > 0)
                    .Where(i => ItemEhIluminacao(i))
                    .ToList();

                // Fallback used only when ItemEhIluminacao accepts nothing. It checks each item's
                // actual element with ElementoEhLuminariaReal, and an item whose lookup throws is
                // excluded.
                if (somenteLuminarias.Count == 0)
                {
                    somenteLuminarias = itens
                        .Where(i => i != null && i.ElementIdInt > 0)
                        .Where(i =>
                        {
                            try
                            {
                                Element el = doc.GetElement(CriarElementIdCompat(i.ElementIdInt));
                                return ElementoEhLuminariaReal(el);
                            }
                            catch
                            {
                                return false;
                            }
                        })
                        .ToList();
                }

                if (somenteLuminarias.Count == 0)
                    return string.Empty;

                string pasta = string.Empty;

                try
                {
                    // The desktop is preferred. A blank or nonexistent desktop path falls back to
                    // the user's temp folder.
                    pasta = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                }
                catch
                {
                    pasta = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(pasta) || !System.IO.Directory.Exists(pasta))
                    pasta = System.IO.Path.GetTempPath();

                // The file name carries the local date and time down to the second, so separate
                // runs produce separate files.
                caminho = System.IO.Path.Combine(
                    pasta,
                    "BELRAVEL_Diagnostico_IDComando_Luminarias_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");

                System.Text.StringBuilder csv = new System.Text.StringBuilder();
                // "sep=;" as the first line tells Excel to split columns on semicolons regardless
                // of the regional list separator.
                csv.AppendLine("sep=;");

                // Header with 31 columns. The last three hold the after-values, which the short
                // CriarLinhaDiagnosticoCsv overload leaves empty.
                EscreverLinhaCsv(
                    csv,
                    "DataHora",
                    "Documento",
                    "Item_ElementId",
                    "Item_Ambiente",
                    "Item_Categoria",
                    "Item_FamiliaTipo",
                    "Item_FuncaoCircuito",
                    "Item_Uso",
                    "Item_Circuito",
                    "Item_QDC",
                    "Item_IDComando_Janela",
                    "Alvo",
                    "Alvo_ElementId",
                    "Alvo_Categoria",
                    "Alvo_Familia",
                    "Alvo_Tipo",
                    "Parametro_Nome",
                    "Parametro_Nome_Normalizado",
                    "Parametro_StorageType",
                    "Parametro_ReadOnly",
                    "Parametro_IsShared",
                    "Parametro_GUID",
                    "Parametro_ValorAntes_AsString",
                    "Parametro_ValorAntes_AsValueString",
                    "Parametro_ValorAntes_Raw",
                    "Parametro_Candidato_IDComando",
                    "Tentou_Set",
                    "Resultado_Set",
                    "Parametro_ValorDepois_AsString",
                    "Parametro_ValorDepois_AsValueString",
                    "Parametro_ValorDepois_Raw");

                // Parameter.Set requires an open transaction, so one transaction spans all items.
                // It is committed even when some items or parameters failed, because those
                // failures are caught inside the loop.
                Transaction tg = null;

                try
                {
                    tg = new Transaction(doc, "BELRAVEL - Diagnóstico CSV ID Comando Luminárias");
                    tg.Start();

                    foreach (CircuitarDispositivoItem item in somenteLuminarias)
                    {
                        try
                        {
                            // CriarElementIdCompat turns the stored int back into an ElementId. An
                            // item whose element no longer exists is skipped without writing any
                            // row.
                            Element elPrincipal = doc.GetElement(CriarElementIdCompat(item.ElementIdInt));

                            if (elPrincipal == null)
                                continue;

                            // alvos and nomesAlvos are parallel lists read by the same index
                            // below, so every Add to one must be paired with an Add to the other.
                            // The order is: instance, its type, then each subcomponent followed by
                            // its own type.
                            List<Element> alvos = new List<Element>();
                            List<string> nomesAlvos = new List<string>();

                            alvos.Add(elPrincipal);
                            nomesAlvos.Add("Instância principal");

                            try
                            {
                                ElementId tipoId = elPrincipal.GetTypeId();

                                if (tipoId != null && tipoId != ElementId.InvalidElementId)
                                {
                                    Element tipo = doc.GetElement(tipoId);

                                    if (tipo != null)
                                    {
                                        alvos.Add(tipo);
                                        nomesAlvos.Add("Tipo da família");
                                    }
                                }
                            }
                            catch
                            {
                            }

                            // Only family instances have nested subcomponents, so other elements
                            // contribute just the instance and its type.
                            FamilyInstance famPrincipal = elPrincipal as FamilyInstance;

                            if (famPrincipal != null)
                            {
                                ICollection<ElementId> subIds = null;

                                try
                                {
                                    subIds = famPrincipal.GetSubComponentIds();
                                }
                                catch
                                {
                                    subIds = null;
                                }

                                if (subIds != null)
                                {
                                    foreach (ElementId subId in subIds)
                                    {
                                        try
                                        {
                                            Element sub = doc.GetElement(subId);

                                            if (sub == null)
                                                continue;

                                            alvos.Add(sub);
                                            nomesAlvos.Add("Subcomponente");

                                            ElementId tidSub = sub.GetTypeId();

                                            if (tidSub != null && tidSub != ElementId.InvalidElementId)
                                            {
                                                Element tipoSub = doc.GetElement(tidSub);

                                                if (tipoSub != null)
                                                {
                                                    alvos.Add(tipoSub);
                                                    nomesAlvos.Add("Tipo do subcomponente");
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }

                            for (int ia = 0; ia < alvos.Count; ia++)
                            {
                                Element alvo = alvos[ia];
                                string nomeAlvo = nomesAlvos[ia];

                                if (alvo == null)
                                    continue;

                                // A target with no parameters still gets one "SEM PARÂMETROS" row,
                                // so it appears in the file.
                                List<Parameter> parametros = ObterParametrosCompletosDoElemento(alvo);

                                if (parametros.Count == 0)
                                {
                                    EscreverLinhaCsv(
                                        csv,
                                        CriarLinhaDiagnosticoCsv(
                                            doc,
                                            item,
                                            nomeAlvo,
                                            alvo,
                                            null,
                                            false,
                                            false,
                                            "SEM PARÂMETROS",
                                            string.Empty,
                                            string.Empty,
                                            string.Empty));
                                    continue;
                                }

                                foreach (Parameter p in parametros)
                                {
                                    try
                                    {
                                        bool candidato = ParametroEhCandidatoIdComandoParaDiagnostico(p);
                                        bool tentouSet = false;
                                        string resultadoSet = "NÃO TENTOU";

                                        // Before-values are read ahead of any Set, so the row
                                        // shows what the write changed.
                                        string antesAsString = ValorParametroAsStringSeguro(p);
                                        string antesAsValueString = ValorParametroAsValueStringSeguro(p);
                                        string antesRaw = ValorParametroRawSeguro(doc, p);

                                        // The skip reasons are tested in order and only the first
                                        // that applies is recorded. The "Tipo" name test matches
                                        // both "Tipo da família" and "Tipo do subcomponente", so
                                        // type elements are never written; only the main instance
                                        // and subcomponent instances can be.
                                        if (candidato)
                                        {
                                            if (string.IsNullOrWhiteSpace(item.IdComando))
                                            {
                                                resultadoSet = "NÃO TENTOU - item.IdComando está vazio na janela";
                                            }
                                            else if (p == null || p.IsReadOnly)
                                            {
                                                resultadoSet = "NÃO TENTOU - parâmetro ReadOnly";
                                            }
                                            else if (nomeAlvo.IndexOf("Tipo", StringComparison.OrdinalIgnoreCase) >= 0)
                                            {
                                                resultadoSet = "NÃO TENTOU - parâmetro está no TIPO; não altera para evitar afetar outras luminárias";
                                            }
                                            else if (p.StorageType != StorageType.String && p.StorageType != StorageType.Integer)
                                            {
                                                resultadoSet = "NÃO TENTOU - StorageType não é String/Integer";
                                            }
                                            else
                                            {
                                                tentouSet = true;

                                                try
                                                {
                                                    string valor = item.IdComando.Trim();

                                                    if (p.StorageType == StorageType.String)
                                                    {
                                                        // For text parameters, the result records Set's
                                                        // return value together with the value read right
                                                        // after it.
                                                        bool ok = p.Set(valor);
                                                        string depois = ValorParametroAsStringSeguro(p);
                                                        resultadoSet = ok ? "SET TRUE - depois AsString=[" + depois + "]" : "SET FALSE - depois AsString=[" + depois + "]";
                                                    }
                                                    else if (p.StorageType == StorageType.Integer)
                                                    {
                                                        // An Integer parameter only takes the ID when the
                                                        // whole text parses as an int. IDs that pass
                                                        // BelravelIdComandoValido contain a letter, so for
                                                        // those this branch always records that nothing was
                                                        // tried.
                                                        int iVal;
                                                        if (int.TryParse(valor, out iVal))
                                                            resultadoSet = p.Set(iVal) ? "SET TRUE INTEGER" : "SET FALSE INTEGER";
                                                        else
                                                            resultadoSet = "NÃO TENTOU - ID não é número para parâmetro Integer";
                                                    }
                                                }
                                                catch (Exception exSet)
                                                {
                                                    // An exception from Set is recorded in the row
                                                    // instead of abandoning the item.
                                                    resultadoSet = "ERRO NO SET - " + exSet.GetType().Name + ": " + exSet.Message;
                                                }
                                            }
                                        }

                                        // After-values are read for every parameter, whether or
                                        // not a Set was tried, so untouched parameters show
                                        // matching before and after columns.
                                        string depoisAsString = ValorParametroAsStringSeguro(p);
                                        string depoisAsValueString = ValorParametroAsValueStringSeguro(p);
                                        string depoisRaw = ValorParametroRawSeguro(doc, p);

                                        EscreverLinhaCsv(
                                            csv,
                                            CriarLinhaDiagnosticoCsv(
                                                doc,
                                                item,
                                                nomeAlvo,
                                                alvo,
                                                p,
                                                candidato,
                                                tentouSet,
                                                resultadoSet,
                                                antesAsString,
                                                antesAsValueString,
                                                antesRaw,
                                                depoisAsString,
                                                depoisAsValueString,
                                                depoisRaw));
                                    }
                                    catch (Exception exP)
                                    {
                                        // A failure while analysing a parameter still produces a
                                        // row, with the message in Resultado_Set and empty value
                                        // columns.
                                        EscreverLinhaCsv(
                                            csv,
                                            CriarLinhaDiagnosticoCsv(
                                                doc,
                                                item,
                                                nomeAlvo,
                                                alvo,
                                                p,
                                                false,
                                                false,
                                                "ERRO AO ANALISAR PARÂMETRO: " + exP.Message,
                                                string.Empty,
                                                string.Empty,
                                                string.Empty));
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (tg != null && tg.HasStarted() && !tg.HasEnded())
                        tg.Commit();
                }
                catch
                {
                    try
                    {
                        // On a failure outside the per-item handlers the transaction is rolled
                        // back, undoing any values set. The CSV is still written below with the
                        // rows gathered so far, and those rows keep the Set results recorded
                        // before the rollback.
                        if (tg != null && tg.HasStarted() && !tg.HasEnded())
                            tg.RollBack();
                    }
                    catch
                    {
                    }
                }

                // UTF8Encoding(true) writes a byte order mark, which lets Excel read the accented
                // Portuguese text correctly. A write failure reaches the outer catch and returns
                // an empty path.
                System.IO.File.WriteAllText(
                    caminho,
                    csv.ToString(),
                    new System.Text.UTF8Encoding(true));

                return caminho;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Short overload for rows without after-values. It forwards to the full overload with the
        /// three after-value columns empty.
        /// </summary>
        private static string[] CriarLinhaDiagnosticoCsv(
            Document doc,
            CircuitarDispositivoItem item,
            string nomeAlvo,
            Element alvo,
            Parameter p,
            bool candidato,
            bool tentouSet,
            string resultadoSet,
            string antesAsString,
            string antesAsValueString,
            string antesRaw)
        {
            return CriarLinhaDiagnosticoCsv(
                doc,
                item,
                nomeAlvo,
                alvo,
                p,
                candidato,
                tentouSet,
                resultadoSet,
                antesAsString,
                antesAsValueString,
                antesRaw,
                string.Empty,
                string.Empty,
                string.Empty);
        }
    }
}
