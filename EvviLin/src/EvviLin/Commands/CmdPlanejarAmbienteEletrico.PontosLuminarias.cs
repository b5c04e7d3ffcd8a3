/*
 * Works out placement points for devices and luminaires inside a Revit MEP Space, using the
 * Space's boundary curves, bounding box and interior test. Obstacles from the host model and from
 * loaded links are reduced to plan rectangles in host coordinates, and points are then checked
 * against those rectangles. A manual pick can be moved onto the nearest boundary curve, with a
 * flat direction that points into the room. Luminaire points are built first from rows cut against
 * the real contour, with fixed layouts and a grid around the centre as fallbacks. All methods are
 * static and share no state; lengths are Revit feet, with millimetre limits converted through
 * MmToFeet, and almost every step catches exceptions and returns null, false, zero, an empty list
 * or a partial list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdPlanejarAmbienteEletrico : IExternalCommand
    {
        /// <summary>
        /// Plan-only hit test: true when p falls inside any obstacle rectangle grown by folga on
        /// every side, with edges counting as inside. Z is ignored, so an obstacle above or below
        /// the point still counts. For example, with folga 0.5 ft and an obstacle spanning X 2..4,
        /// any X from 1.5 to 4.5 passes the X test. Null input, an empty list or an exception all
        /// give false.
        /// </summary>
        private static bool PontoEmObstaculoPerimetro(XYZ p, List<ObstaculoPerimetro> obstaculos, double folga)
        {
            try
            {
                if (p == null || obstaculos == null || obstaculos.Count == 0) return false;

                foreach (var o in obstaculos)
                {
                    if (o == null) continue;

                    if (p.X >= o.MinX - folga && p.X <= o.MaxX + folga &&
                        p.Y >= o.MinY - folga && p.Y <= o.MaxY + folga)
                    {
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Collects obstacle rectangles around the Space from the host document and then from every
        /// RevitLinkInstance, appending everything to one list. The Space bounding box plus a 1500
        /// mm margin is handed to AddObstaculosDocumento as the search window. Link geometry is
        /// passed with the link's total transform so the rectangles end up in host coordinates.
        /// </summary>
        private static List<ObstaculoPerimetro> ObterObstaculosPerimetro(
            Document doc,
            Space space,
            Level level)
        {
            List<ObstaculoPerimetro> resultado = new List<ObstaculoPerimetro>();

            try
            {
                if (doc == null || space == null) return resultado;

                BoundingBoxXYZ bbSpace = space.get_BoundingBox(null);
                // A Space without a bounding box yields an empty list, so callers see no obstacles
                // rather than an error.
                if (bbSpace == null) return resultado;

                double inflate = MmToFeet(1500.0);

                // Obstáculos no modelo atual.
                AddObstaculosDocumento(doc, Transform.Identity, bbSpace, inflate, resultado);

                // Obstáculos em arquivos vinculados.
                List<RevitLinkInstance> links = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .ToList();

                foreach (RevitLinkInstance link in links)
                {
                    try
                    {
                        // GetLinkDocument returns null for a link that is not loaded, so such
                        // links are skipped. A failure in one link is caught per iteration and
                        // does not stop the remaining links.
                        Document linkDoc = link.GetLinkDocument();
                        if (linkDoc == null) continue;

                        Transform trf = link.GetTotalTransform();
                        // The identity transform keeps link coordinates unchanged if no total
                        // transform is available.
                        if (trf == null) trf = Transform.Identity;

                        AddObstaculosDocumento(linkDoc, trf, bbSpace, inflate, resultado);
                    }
                    catch { }
                }
            }
            catch { }

            return resultado;
        }

        /// <summary>
        /// Returns a door width in feet by trying the listed English and Portuguese parameter
        /// names, first on the instance and then on its type. It returns the first Double value
        /// that lies strictly between 250 mm and 2000 mm. If nothing qualifies, the result is 0.0,
        /// so callers must treat 0 as "width unknown".
        /// </summary>
        private static double ObterLarguraRealPorta(Element porta)
        {
            try
            {
                if (porta == null) return 0.0;

                string[] nomes = new[]
                {
                    "Width", "Largura", "Door Width", "Largura da porta", "Largura Porta"
                };

                foreach (string nome in nomes)
                {
                    try
                    {
                        Parameter p = porta.LookupParameter(nome);
                        // Only Double storage is read, so a text or integer parameter with a
                        // matching name is passed over instead of causing a conversion error.
                        if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                        {
                            double v = p.AsDouble();

                            // Aceita apenas valores próximos de portas reais.
                            // Evita usar profundidade/desenho indevido quando existir parâmetro incorreto.
                            if (v > MmToFeet(250.0) && v < MmToFeet(2000.0))
                                return v;
                        }
                    }
                    catch { }
                }

                Element portaTipo = null;

                try
                {
                    // The type is read only when the instance has a valid type id, because
                    // instance parameters alone may not carry the width.
                    if (porta.Document != null && porta.GetTypeId() != ElementId.InvalidElementId)
                        portaTipo = porta.Document.GetElement(porta.GetTypeId());
                }
                catch
                {
                    portaTipo = null;
                }

                if (portaTipo != null)
                {
                    foreach (string nome in nomes)
                    {
                        try
                        {
                            Parameter p = portaTipo.LookupParameter(nome);
                            if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                            {
                                double v = p.AsDouble();

                                if (v > MmToFeet(250.0) && v < MmToFeet(2000.0))
                                    return v;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return 0.0;
        }

        /// <summary>
        /// Turns a 3D bounding box into an axis-aligned obstacle in the target frame. All eight
        /// corners are transformed before min/max is taken, so a rotated link still gives a box
        /// that fully encloses the element. For example, a 1×1 ft box rotated 45° comes out about
        /// 1.41 ft wide in X and Y. A null transform leaves the corners unchanged.
        /// </summary>
        private static ObstaculoPerimetro CriarObstaculoDeBoundingBox(
            BoundingBoxXYZ bb,
            Transform transform,
            string tipo)
        {
            try
            {
                if (bb == null) return null;

                List<XYZ> pontos = new List<XYZ>
                {
                    new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                    new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                    new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                    new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                    new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                    new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                    new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                    new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z)
                }
                .Select(c => transform != null ? transform.OfPoint(c) : c)
                .ToList();

                ObstaculoPerimetro o = new ObstaculoPerimetro
                {
                    MinX = pontos.Min(p => p.X),
                    MaxX = pontos.Max(p => p.X),
                    MinY = pontos.Min(p => p.Y),
                    MaxY = pontos.Max(p => p.Y),
                    MinZ = pontos.Min(p => p.Z),
                    MaxZ = pontos.Max(p => p.Z),
                    Tipo = tipo ?? string.Empty
                };

                // The box is dropped only when both plan spans are under 80 mm. A long, thin
                // element such as a 50×3000 mm strip is kept because one span is large.
                if ((o.MaxX - o.MinX) < MmToFeet(80.0) &&
                    (o.MaxY - o.MinY) < MmToFeet(80.0))
                {
                    return null;
                }

                return o;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Plan overlap test between an obstacle and the Space bounding box widened by inflate on
        /// all sides; touching counts as overlapping. As an example, with space X 0..10 ft and
        /// inflate about 4.92 ft (1500 mm), an obstacle with MinX 14 still qualifies because 14 is
        /// not greater than 14.92.
        /// </summary>
        private static bool ObstaculoInteressaAoAmbiente(
            ObstaculoPerimetro o,
            BoundingBoxXYZ bbSpace,
            double inflate)
        {
            try
            {
                if (o == null || bbSpace == null) return false;

                bool overlap =
                    !(o.MaxX < bbSpace.Min.X - inflate ||
                      o.MinX > bbSpace.Max.X + inflate ||
                      o.MaxY < bbSpace.Min.Y - inflate ||
                      o.MinY > bbSpace.Max.Y + inflate);

                // Regra pedida:
                // Em projeto vinculado NÃO exigimos obstáculo exatamente no nível do ambiente.
                // Algumas famílias de ar-condicionado ficam acima/abaixo desse nível.
                // Se a BoundingBox estiver próxima ao ambiente em X/Y, ela entra como candidata.
                return overlap;
            }
            catch
            {
                return false;
            }
        }

        // ============================================================
        // FORÇA O PONTO MANUAL PARA O PERÍMETRO / PAREDE MAIS PRÓXIMA
        // ============================================================
        private static PontoDispositivo AjustarPontoManualParaPerimetro(
            Space space,
            Level level,
            XYZ pontoManual)
        {
            // Returns null when any input is missing. Callers therefore get either a complete
            // point with a direction or nothing at all.
            try
            {
                if (space == null || level == null || pontoManual == null) return null;

                // Boundary segments of 250 mm or less are ignored, so tiny jogs in the contour
                // cannot attract the manual point.
                List<Curve> curvas = ObterCurvasLimite(space)
                    .Where(c => c != null && c.Length > MmToFeet(250.0))
                    .ToList();

                if (curvas.Count == 0) return null;

                Curve curvaEscolhida = null;
                XYZ melhorPonto = null;
                double melhorParam = 0.0;
                double melhorDistancia = double.MaxValue;

                // Keeps the projection with the smallest distance to the picked point. Its raw
                // curve parameter is stored so the tangent can be read at that spot.
                foreach (Curve c in curvas)
                {
                    try
                    {
                        IntersectionResult r = c.Project(pontoManual);
                        if (r == null || r.XYZPoint == null) continue;

                        double d = r.XYZPoint.DistanceTo(pontoManual);

                        if (d < melhorDistancia)
                        {
                            melhorDistancia = d;
                            curvaEscolhida = c;
                            melhorPonto = r.XYZPoint;
                            melhorParam = r.Parameter;
                        }
                    }
                    catch { }
                }

                if (curvaEscolhida == null || melhorPonto == null)
                    return null;

                double param = 0.0;

                try
                {
                    // The tangent helper expects a normalized parameter. If conversion fails, the
                    // parameter is estimated as the chord distance from the start point divided by
                    // the curve length, and 0.5 (the middle) is used as a last resort.
                    param = curvaEscolhida.ComputeNormalizedParameter(melhorParam);
                }
                catch
                {
                    try
                    {
                        param = curvaEscolhida.GetEndPoint(0).DistanceTo(melhorPonto) /
                                Math.Max(curvaEscolhida.Length, 0.0001);
                    }
                    catch
                    {
                        param = 0.5;
                    }
                }

                XYZ tangente = ObterTangenteCurva(curvaEscolhida, param);

                if (tangente == null || tangente.GetLength() < 0.0001)
                    return null;

                // The tangent is flattened to plan so that both normals lie in the horizontal
                // plane. A purely vertical tangent leaves nothing to work with and returns null.
                tangente = new XYZ(tangente.X, tangente.Y, 0.0);

                if (tangente.GetLength() < 0.0001)
                    return null;

                tangente = tangente.Normalize();

                // The two perpendiculars to the wall direction in plan; one of them faces the room
                // interior.
                XYZ normalEsq = new XYZ(-tangente.Y, tangente.X, 0.0);
                XYZ normalDir = new XYZ(tangente.Y, -tangente.X, 0.0);

                // The interior side is chosen by comparing both normals against the direction from
                // the wall point to the Space centre. If the centre coincides with the wall point,
                // the left normal is kept by default.
                XYZ centro = ObterCentroSpace(space, level, 0.0);

                XYZ paraCentro = new XYZ(
                    centro.X - melhorPonto.X,
                    centro.Y - melhorPonto.Y,
                    0.0);

                XYZ direcaoParaDentro = normalEsq;

                if (paraCentro.GetLength() > 0.0001)
                {
                    paraCentro = paraCentro.Normalize();

                    if (normalDir.DotProduct(paraCentro) > normalEsq.DotProduct(paraCentro))
                        direcaoParaDentro = normalDir;
                    else
                        direcaoParaDentro = normalEsq;
                }

                direcaoParaDentro = NormalizarDirecaoPlana(direcaoParaDentro);

                // The point stays on the boundary curve in X and Y. Its Z is reset to the level
                // elevation, whatever the Z of the curve or of the pick.
                return new PontoDispositivo
                {
                    Ponto = new XYZ(
                        melhorPonto.X,
                        melhorPonto.Y,
                        level.Elevation),

                    DirecaoParaDentro = direcaoParaDentro
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks the curves in list order, adding up their lengths until the requested distance
        /// falls inside one curve. It then returns the point at the matching normalized parameter
        /// and reports that curve and parameter through the out values. For example, with lengths
        /// 10 and 6 and distancia 13, the second curve is chosen with local distance 3 and param
        /// 0.5. A distance past the total returns the end of the last curve with param 1.0. Null
        /// entries in the list add no length.
        /// </summary>
        private static XYZ ObterPontoEParametroAoLongoDasCurvas(
            List<Curve> curvas,
            double distancia,
            out Curve curvaEscolhida,
            out double param)
        {
            curvaEscolhida = null;
            param = 0.0;

            try
            {
                double acumulado = 0.0;

                foreach (Curve c in curvas)
                {
                    if (c == null) continue;

                    double len = c.Length;

                    if (distancia <= acumulado + len)
                    {
                        double localDist = distancia - acumulado;
                        param = len > 0 ? localDist / len : 0.0;
                        curvaEscolhida = c;

                        return c.Evaluate(param, true);
                    }

                    acumulado += len;
                }

                Curve last = curvas.LastOrDefault();

                if (last != null)
                {
                    curvaEscolhida = last;
                    param = 1.0;
                    return last.GetEndPoint(1);
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// For a Line, the direction comes straight from its end points and is unit length. For
        /// other curves, BasisX of ComputeDerivatives at the normalized parameter is returned as
        /// is, without normalizing, so callers normalize it themselves.
        /// </summary>
        private static XYZ ObterTangenteCurva(Curve c, double param)
        {
            try
            {
                Line line = c as Line;

                if (line != null)
                    return (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();

                Transform d = c.ComputeDerivatives(param, true);

                if (d != null)
                    return d.BasisX;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Drops Z and returns a unit plan vector. Null input, a near-zero vector, a vertical
        /// vector or an exception all fall back to +Y, so the result is never null.
        /// </summary>
        private static XYZ NormalizarDirecaoPlana(XYZ dir)
        {
            try
            {
                if (dir == null || dir.GetLength() < 0.0001)
                    return XYZ.BasisY;

                XYZ d = new XYZ(dir.X, dir.Y, 0.0);

                if (d.GetLength() < 0.0001)
                    return XYZ.BasisY;

                return d.Normalize();
            }
            catch
            {
                return XYZ.BasisY;
            }
        }

        /// <summary>
        /// Rounds a plan direction to the nearest of ±X or ±Y by its larger component. When both
        /// components are equal, X wins; for example (0.6, -0.8) becomes -Y, and (0.7, 0.7) becomes
        /// +X.
        /// </summary>
        private static XYZ SnapDirecaoCardinal(XYZ dir)
        {
            try
            {
                if (dir == null || dir.GetLength() < 0.0001)
                    return XYZ.BasisY;

                XYZ d = new XYZ(dir.X, dir.Y, 0.0).Normalize();

                if (Math.Abs(d.X) >= Math.Abs(d.Y))
                    return d.X >= 0 ? XYZ.BasisX : -XYZ.BasisX;

                return d.Y >= 0 ? XYZ.BasisY : -XYZ.BasisY;
            }
            catch
            {
                return XYZ.BasisY;
            }
        }

        /// <summary>
        /// Spreads quantidade points evenly along the whole boundary length, each placed in the
        /// middle of its equal share. With a perimeter of 40 ft and quantidade 4, the distances are
        /// 5, 15, 25 and 35 ft. Every point is set to the level elevation plus alturaMm.
        /// </summary>
        private static List<XYZ> CalcularPontosNoPerimetro(
            Space space,
            Level level,
            int quantidade,
            double alturaMm)
        {
            List<XYZ> pontos = new List<XYZ>();

            try
            {
                if (space == null || quantidade <= 0 || level == null)
                    return pontos;

                List<Curve> curvas = ObterCurvasLimite(space);

                // A Space with no boundary curves returns a single centre point, whatever
                // quantidade was asked for.
                if (curvas.Count == 0)
                {
                    // Fallback: usa centro se não tiver limite
                    XYZ centro = ObterCentroSpace(space, level, alturaMm);
                    pontos.Add(centro);
                    return pontos;
                }

                double total = curvas.Sum(c => c != null ? c.Length : 0.0);

                if (total <= 0)
                    return pontos;

                double z = level.Elevation + MmToFeet(alturaMm);

ObterCentroSpace(space, level, alturaMm);

for (int i = 0; i < quantidade; i++)
{
    double distancia = total * ((i + 0.5) / quantidade);

    XYZ ponto = ObterPontoAoLongoDasCurvas(curvas, distancia);

    // A null point is skipped without a replacement, so the list can hold fewer than quantidade
    // entries.
    if (ponto != null)
    {
        XYZ p = new XYZ(ponto.X, ponto.Y, z);
        pontos.Add(p);
    }
}
            }
            catch { }

            return pontos;
        }

        /// <summary>
        /// Picks the luminaire points for a Space, trying strategies in order. The contour-based
        /// rows are tried first and accepted only if they produce at least quantidade points,
        /// trimmed to exactly that number. Otherwise it falls back to fixed layouts for 2 and 3, or
        /// to a grid around the centre, each topped up by CompletarPontosLuminarias. The result may
        /// still hold fewer points than requested if the helpers cannot place them.
        /// </summary>
        private static List<XYZ> CalcularPontosLuminarias(
            Space space,
            Level level,
            int quantidade,
            double alturaMm)
        {
            List<XYZ> pontos = new List<XYZ>();

            try
            {
                if (space == null || level == null || quantidade <= 0)
                    return pontos;

                // 1 = centro do ambiente.
                // Demais quantidades = linhas proporcionais dentro do ambiente;
                // se não houver pontos suficientes, grade em torno do centro.

                XYZ centro = ObterCentroSpace(space, level, alturaMm);

                if (quantidade == 1)
                {
                    pontos.Add(centro);
                    return pontos;
                }

                BoundingBoxXYZ bb = space.get_BoundingBox(null);

                if (bb == null)
                {
                    pontos.Add(centro);
                    return pontos;
                }

                List<XYZ> pontosLinhasProporcionais =
                    CalcularPontosLuminariasPorLinhasProporcionais(
                        space,
                        level,
                        quantidade,
                        alturaMm,
                        bb,
                        centro);

                if (pontosLinhasProporcionais != null && pontosLinhasProporcionais.Count >= quantidade)
                    return pontosLinhasProporcionais.Take(quantidade).ToList();

                double z = level.Elevation + MmToFeet(alturaMm);

                // Each extent is held to at least 1000 mm, so a very narrow box still gives a
                // usable spacing and margin.
                double larguraX = Math.Max(bb.Max.X - bb.Min.X, MmToFeet(1000.0));
                double larguraY = Math.Max(bb.Max.Y - bb.Min.Y, MmToFeet(1000.0));

                double menorDimensao = Math.Min(larguraX, larguraY);

                // Margem proporcional ao ambiente, limitada entre 350 mm e 800 mm.
                double margem = Math.Min(
                    MmToFeet(800),
                    Math.Max(
                        MmToFeet(350),
                        menorDimensao / Math.Max(3.0, Math.Sqrt(quantidade) + 1.0)));

                if (quantidade == 2)
                {
                    // Two points are placed on the centre line, each offset 22% of the box width
                    // to the left and right of the centre. A 5 m wide room therefore puts them 2.2
                    // m apart.
                    double afastamento = larguraX * 0.22;

                    AdicionarPontoLuminariaSeguro(space, level, pontos, new XYZ(centro.X - afastamento, centro.Y, z), bb, margem);
                    AdicionarPontoLuminariaSeguro(space, level, pontos, new XYZ(centro.X + afastamento, centro.Y, z), bb, margem);
CompletarPontosLuminarias(space, level, pontos, bb, centro, quantidade, z, margem);
                    return pontos;
                }

                if (quantidade == 3)
                {
                    double afastamento = larguraX * 0.24;

                    AdicionarPontoLuminariaSeguro(space, level, pontos, new XYZ(centro.X - afastamento, centro.Y, z), bb, margem);
                    AdicionarPontoLuminariaSeguro(space, level, pontos, centro, bb, margem);
                    AdicionarPontoLuminariaSeguro(space, level, pontos, new XYZ(centro.X + afastamento, centro.Y, z), bb, margem);
CompletarPontosLuminarias(space, level, pontos, bb, centro, quantidade, z, margem);
                    return pontos;
                }

                // Near-square grid: quantidade 7 gives 3 columns and 3 rows, so the last row only
                // receives its first column before the count limit stops the loop.
                int colunas = (int)Math.Ceiling(Math.Sqrt(quantidade));
                int linhas = (int)Math.Ceiling(quantidade / (double)colunas);

                // Área útil central em torno do centro do ambiente.
                // Não se posiciona encostado no bbox do espaço.
                double areaUtilX = larguraX * 0.62;
                // The grid covers only the central 62% of each extent, centred on the Space centre
                // rather than on the bounding box. This keeps it away from the box edges.
                double areaUtilY = larguraY * 0.62;

                int criados = 0;

                for (int linha = 0; linha < linhas; linha++)
                {
                    for (int coluna = 0; coluna < colunas; coluna++)
                    {
                        if (criados >= quantidade) break;

                        // A single column or row sits at the middle (factor 0.5). Otherwise the
                        // factors run from 0 to 1, so the outer points land on the edges of the
                        // central area.
                        double fatorX = colunas == 1 ? 0.5 : coluna / (double)(colunas - 1);
                        double fatorY = linhas == 1 ? 0.5 : linha / (double)(linhas - 1);

                        double x = centro.X - areaUtilX / 2.0 + fatorX * areaUtilX;
                        double y = centro.Y - areaUtilY / 2.0 + fatorY * areaUtilY;

                        AdicionarPontoLuminariaSeguro(space, level, pontos, new XYZ(x, y, z), bb, margem);
                        // criados counts candidates offered to AdicionarPontoLuminariaSeguro, not
                        // points kept in pontos. That is why the completion step follows the loop.
                        criados++;
                    }
                }

                // Se não conseguiu candidatos válidos suficientes, completa com estratégia proporcional.
                CompletarPontosLuminarias(space, level, pontos, bb, centro, quantidade, z, margem);
            }
            catch { }

            return pontos;
        }

        /// <summary>
        /// Builds rows across the Space contour. It chooses rows and columns from the quantity and
        /// the box proportions, splits the quantity across rows, finds for each row the widest
        /// horizontal run inside the Space, and spreads that row's points along the run. Each
        /// candidate is checked with IsPointInSpace on the level plane, while the returned point
        /// keeps the mounting height z. Rooms with either extent of 500 mm or less return an empty
        /// list. The result can fall short of, or go beyond, quantidade, which is why the caller
        /// checks the count and trims it.
        /// </summary>
        private static List<XYZ> CalcularPontosLuminariasPorLinhasProporcionais(
            Space space,
            Level level,
            int quantidade,
            double alturaMm,
            BoundingBoxXYZ bb,
            XYZ centro)
        {
            List<XYZ> resultado = new List<XYZ>();

            try
            {
                if (space == null || level == null || bb == null || centro == null || quantidade <= 0)
                    return resultado;

                double z = level.Elevation + MmToFeet(alturaMm);

                double larguraX = Math.Abs(bb.Max.X - bb.Min.X);
                double larguraY = Math.Abs(bb.Max.Y - bb.Min.Y);

                if (larguraX <= MmToFeet(500) || larguraY <= MmToFeet(500))
                    return resultado;

                // ============================================================
                // REGRA PARA LUMINÁRIAS DE EMERGÊNCIA
                //
                // Linhas e colunas conforme a quantidade e a proporção do ambiente.
                //
                // Caso especial: 5 luminárias
                //
                // Primeiro posiciona duas linhas de duas luminárias usando
                // interseções reais com o contorno do ambiente.
                //
                // Depois posiciona 1 luminária no centro do ambiente:
                //
                // P1      P2
                //
                //      P5
                //
                // P3      P4
                // ============================================================

                if (quantidade == 5)
                {
                    List<XYZ> cinco = CalcularPontosLuminariasCincoComCentro(
                        space,
                        level,
                        alturaMm,
                        bb,
                        centro);

                    // The five-point layout is used only if it delivers all five points; otherwise
                    // the general row logic below is tried.
                    if (cinco != null && cinco.Count >= quantidade)
                        return cinco.Take(quantidade).ToList();
                }

                int colunas;
                int linhas;

                DeterminarGradeLuminariasEquilibrada(
                    quantidade,
                    larguraX,
                    larguraY,
                    out colunas,
                    out linhas);

                List<int> distribuicaoPorLinha = DistribuirQuantidadePorLinha(quantidade, linhas, colunas);

                for (int linha = 0; linha < linhas; linha++)
                {
                    int qtdLinha = distribuicaoPorLinha[linha];
                    if (qtdLinha <= 0) continue;

                    double fatorY = ObterFatorDistribuicaoLuminariaNaLinha(linha, linhas, larguraY);
                    double yLinha = bb.Min.Y + fatorY * larguraY;

                    // O intervalo horizontal é buscado dentro do próprio ambiente
                    // naquela linha, não só pelo retângulo.
                    IntervaloLinhaSpace intervaloLinha =
                        ObterMaiorIntervaloHorizontalDentroDoSpace(space, level, bb, yLinha);

                    // If the run at the planned Y is missing or no wider than 500 mm, a nearby run
                    // is searched for. When one is found, the row moves to that run's Y, so rows
                    // in L-shaped or notched rooms can shift off their planned height.
                    if (intervaloLinha == null || intervaloLinha.Largura <= MmToFeet(500))
                    {
                        intervaloLinha = EncontrarMelhorIntervaloHorizontalProximo(space, level, bb, yLinha);

                        if (intervaloLinha == null || intervaloLinha.Largura <= MmToFeet(500))
                            continue;

                        yLinha = intervaloLinha.Y;
                    }

                    for (int coluna = 0; coluna < qtdLinha; coluna++)
                    {
                        double fatorX = ObterFatorDistribuicaoLuminariaNaLinha(coluna, qtdLinha, intervaloLinha.Largura);

                        // Each point is placed by fatorX across the run, between its MinX and
                        // MaxX.
                        double xPlanePonto = intervaloLinha.MinX + fatorX * (intervaloLinha.MaxX - intervaloLinha.MinX);

                        XYZ candidato = new XYZ(xPlanePonto, yLinha, z);
                        XYZ planePoint = new XYZ(xPlanePonto, yLinha, level.Elevation);

                        if (space.IsPointInSpace(planePoint))
                        {
                            resultado.Add(candidato);
                        }
                        else
                        {
                            // A candidate that falls outside the Space is replaced by a nearby
                            // valid point on the same row within the run's limits, or dropped if
                            // none is found.
                            XYZ alternativo = ProcurarPontoValidoProximoNaLinha(
                                space,
                                level,
                                xPlanePonto,
                                yLinha,
                                z,
                                intervaloLinha.MinX,
                                intervaloLinha.MaxX);

                            if (alternativo != null)
                                resultado.Add(alternativo);
                        }
                    }
                }

                if (resultado.Count < quantidade)
                    CompletarLuminariasPorLinhasProporcionais(space, level, bb, resultado, quantidade, z);
            }
            catch { }

            return resultado;
        }
        
        
        /// <summary>
        /// Places two rows of two points cut against the contour, then a fifth point at the Space
        /// centre. If the centre is outside the Space, as in an L-shaped room, the fifth point is
        /// moved onto the horizontal run at the centre's Y (or a nearby run), with X clamped into
        /// that run. It is only added if that point tests inside. A row whose run cannot be found
        /// is skipped, so the list may hold fewer than five points.
        /// </summary>
        private static List<XYZ> CalcularPontosLuminariasCincoComCentro(
    Space space,
    Level level,
    double alturaMm,
    BoundingBoxXYZ bb,
    XYZ centro)
        {
            List<XYZ> resultado = new List<XYZ>();

            try
            {
                if (space == null || level == null || bb == null || centro == null)
                    return resultado;

                double z = level.Elevation + MmToFeet(alturaMm);

                double larguraY = Math.Abs(bb.Max.Y - bb.Min.Y);

                // Only the Y extent is checked here, because the X placement comes from the runs
                // found inside the contour.
                if (larguraY <= MmToFeet(500))
                    return resultado;

                // ============================================================
                // Duas linhas de duas luminárias.
                // Cada Y é validado contra o próprio contorno do ambiente.
                // ============================================================

                for (int linha = 0; linha < 2; linha++)
                {
                    double fatorY = ObterFatorDistribuicaoLuminariaNaLinha(linha, 2, larguraY);

                    double yLinha = bb.Min.Y + fatorY * larguraY;

                    IntervaloLinhaSpace stencil =
                        ObterMaiorIntervaloHorizontalDentroDoSpace(space, level, bb, yLinha);

                    if (stencil == null || stencil.Largura <= MmToFeet(500))
                    {
                        stencil = EncontrarMelhorIntervaloHorizontalProximo(space, level, bb, yLinha);

                        if (stencil == null || stencil.Largura <= MmToFeet(500))
                            continue;

                        yLinha = stencil.Y;
                    }

                    for (int coluna = 0; coluna < 2; coluna++)
                    {
                        double fatorX = ObterFatorDistribuicaoLuminariaNaLinha(coluna, 2, stencil.Largura);

                        // Here X is spread using the run's Largura from MinX, where the general
                        // row method uses MaxX minus MinX.
                        double xPlane = stencil.MinX + fatorX * stencil.Largura;

                        XYZ candidato = new XYZ(xPlane, yLinha, z);
                        XYZ planePoint = new XYZ(xPlane, yLinha, level.Elevation);
                        if (space.IsPointInSpace(planePoint))
                        {
                            resultado.Add(candidato);
                        }
                        else
                        {
                            XYZ alternativo = ProcurarPontoValidoProximoNaLinha(
                                space,
                                level,
                                xPlane,
                                yLinha,
                                z,
                                stencil.MinX,
                                stencil.MaxX);

                            if (alternativo != null)
                                resultado.Add(alternativo);
                        }
                    }
                }

                // ============================================================
                // 5ª luminária no centro do ambiente.
                // ============================================================

                XYZ pontoCentro = new XYZ(centro.X, centro.Y, z);

                XYZ centroPlane = new XYZ(centro.X, centro.Y, level.Elevation);
                if (space.IsPointInSpace(centroPlane))
                {
                    resultado.Add(pontoCentro);
                }
                else
                {
                    IntervaloLinhaSpace stencilCentro = ObterMaiorIntervaloHorizontalDentroDoSpace(space, level, bb, centro.Y);

                    if (stencilCentro == null || stencilCentro.Largura <= MmToFeet(500))
                        stencilCentro = EncontrarMelhorIntervaloHorizontalProximo(space, level, bb, centro.Y);

                    if (stencilCentro != null && stencilCentro.Largura > MmToFeet(500))
                    {
                        // Clamping keeps the centre's X when it already lies within the run, and
                        // otherwise moves it to the nearer end. For example, a run of 2..6 ft with
                        // a centre X of 8 ft gives 6 ft.
                        double xValido = Math.Max(
                            stencilCentro.MinX,
                            Math.Min(stencilCentro.MaxX, centro.X));

                        XYZ pontoValido = new XYZ(xValido, stencilCentro.Y, z);

                        XYZ pontoValidoPlane = new XYZ(xValido, stencilCentro.Y, level.Elevation);
                        if (space.IsPointInSpace(pontoValidoPlane))
                            resultado.Add(pontoValido);
                    }
                }
            }
            catch { }

            return resultado;
        }
        
        
        
        /// <summary>
        /// Chooses the grid shape from the quantity, the plan aspect (X over Y) and the X width in
        /// mm. For 2 and 3, narrow rooms get a single column: 2000×4000 mm gives aspect 0.5, so 2
        /// points become 1 column × 2 rows. Four points are always 2×2. For 5 and 6, 3 columns are
        /// used when the width is at least 2600 mm and the aspect at least 0.42, otherwise 2
        /// columns. From 7 up, only the width decides between 3 and 2 columns, with rows =
        /// ceil(quantidade / colunas); for example, 8 points in a wide room give 3×3.
        /// </summary>
        private static void DeterminarGradeLuminariasEquilibrada(
    int quantidade,
    double largura,
    double altura,
    out int colunas,
    out int linhas)
        {
            colunas = 1;
            linhas = 1;

            try
            {
                if (quantidade <= 1)
                {
                    colunas = 1;
                    linhas = 1;
                    return;
                }

                // Proteção contra ambientes muito pequenos ou estranhos.
                largura = Math.Max(largura, MmToFeet(500));
                // Clamping both sides to 500 mm keeps the aspect ratio finite and stops a
                // degenerate box from producing extreme ratios.
                altura = Math.Max(altura, MmToFeet(500));

                // Como os valores do Revit estão em feet, converte a largura para mm
                // para comparar com os limites em mm.
                double larguraMm = largura / MM_TO_FEET;

                double aspecto = largura / altura;

                if (quantidade == 2)
                {
                    // Ambiente estreito: 1 coluna x 2 linhas; senão 2 colunas x 1 linha.
                    if (aspecto <= 0.7)
                    {
                        colunas = 1;
                        linhas = 2;
                    }
                    else
                    {
                        colunas = 2;
                        linhas = 1;
                    }
                    return;
                }

                if (quantidade == 3)
                {
                    // Ambiente estreito: 1 coluna x 3 linhas; senão 3 colunas x 1 linha.
                    if (aspecto <= 0.62)
                    {
                        colunas = 1;
                        linhas = 3;
                    }
                    else
                    {
                        colunas = 3;
                        linhas = 1;
                    }
                    return;
                }

                if (quantidade == 4)
                {
                    // 2 colunas x 2 linhas.
                    colunas = 2;
                    linhas = 2;
                    return;
                }

                if (quantidade == 5)
                {
                    // Exibição preferencial: 3 colunas x 2 linhas.
                    if (larguraMm >= 2600.0 && aspecto >= 0.42)
                    {
                        colunas = 3;
                        linhas = (int)Math.Ceiling(quantidade / (double)colunas);
                        return;
                    }

                    colunas = 2;
                    linhas = (int)Math.Ceiling(quantidade / (double)colunas);
                    return;
                }

                if (quantidade == 6)
                {
                    if (larguraMm >= 2600.0 && aspecto >= 0.42)
                    {
                        colunas = 3;
                        linhas = (int)Math.Ceiling(quantidade / (double)colunas);
                        return;
                    }

                    colunas = 2;
                    linhas = (int)Math.Ceiling(quantidade / (double)colunas);
                    return;
                }

                if (quantidade >= 7)
                {
                    // Preferência por expandir horizontalmente primeiro.
                    if (larguraMm >= 2600.0)
                    {
                        colunas = 3;
                        linhas = (int)Math.Ceiling(quantidade / (double)colunas);
                        return;
                    }

                    colunas = 2;
                    linhas = (int)Math.Ceiling(quantidade / (double)colunas);
                    return;
                }

                // Fallback seguro.
                colunas = (int)Math.Ceiling(Math.Sqrt(quantidade));
                linhas = (int)Math.Ceiling(quantidade / (double)colunas);
            }
            catch
            {
                // On an exception, a near-square grid is used, with the quantity held to at least
                // 1 so the division always has a non-zero column count.
                colunas = (int)Math.Ceiling(Math.Sqrt(Math.Max(1, quantidade)));
                linhas = (int)Math.Ceiling(Math.Max(1, quantidade) / (double)colunas);
            }
        }        
    }
}
