/*
 * Places electrical devices along the boundary of a Revit Space by turning its boundary curves
 * into a single loop measured in distance from the start of the first kept curve.
 * CriarMapaCurvasPerimetro gives each curve a cumulative interval; distances are wrapped into
 * [0,total] and turned back into a floor point plus an inward-facing direction by
 * ObterPontoDispositivoPorDistancia. One entry point puts switches beside doors by scoring
 * candidate distances around each door, and the other spreads devices evenly while relaxing
 * clearances step by step. Each accepted point is appended to the result list, which is passed on
 * as `existentes`, so later points keep their spacing from earlier ones. Exceptions are caught,
 * and the result is then an empty or partial list, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdPlanejarAmbienteEletrico : IExternalCommand
    {
        /// <summary>
        /// Places up to `quantidade` switches. For each index it tries doors in list order and
        /// keeps the lowest-scoring safe candidate of the first door that has one; if no door
        /// yields a point it falls back to an evenly spaced target. Returns an empty list on null
        /// space or level, on non-positive quantity, or when no usable curve remains.
        /// </summary>
        private static List<PontoDispositivo> CalcularPontosInterruptoresProximosPorta(Space space, Level level, int quantidade)
        {
            var res = new List<PontoDispositivo>();
            try
            {
                if (space == null || quantidade <= 0 || level == null)
                    return res;

                var doc = space.Document;

                // Curves no longer than MmToFeet(350) are dropped before the map is built, so they
                // add nothing to `total` and their ends are not counted as corners.
                var curvas = ObterCurvasLimite(space)
                    .Where(c => c != null && c.Length > MmToFeet(350.0))
                    .ToList();

                if (curvas.Count == 0)
                    return res;

                var mapa = CriarMapaCurvasPerimetro(curvas);
                // `total` is the loop length that every perimeter distance below wraps around.
                double total = mapa.Sum(m => m != null ? m.Comprimento : 0.0);
                if (total <= 0)
                    return res;

                var centro = ObterCentroSpace(space, level, 0.0);

                var obstaculos = ObterObstaculosPerimetro(doc, space, level);
                // A door is any obstacle whose normalized Tipo contains "door"; the full
                // `obstaculos` list is still used for clearance, so a door also blocks candidates
                // that come within folgaPortaJanela of it.
                var portas = obstaculos
                    .Where(o => o != null && Normalizar(o.Tipo).Contains("door"))
                    .ToList();

                double folgaCanto = MmToFeet(350.0);
                double folgaPortaJanela = MmToFeet(120.0);
                double folgaEntre = MmToFeet(250.0);
                double passo = MmToFeet(80.0);

                // `res` grows inside this loop and is passed as the existing-device list, so each
                // new switch must stay folgaEntre from the earlier ones; the index `i` also pushes
                // later switches further from the door.
                for (int i = 0; i < quantidade; i++)
                {
                    PontoDispositivo pd = null;

                    foreach (var porta in portas)
                    {
                        var centroPorta = CentroObstaculo(porta, level);
                        double distPorta;

                        // Doors whose centre cannot be projected onto any boundary curve are
                        // skipped.
                        if (centroPorta == null || !TryDistanciaPerimetroMaisProxima(mapa, total, centroPorta, out distPorta))
                            continue;

                        var distancias = CriarDistanciasInterruptorForaDaPorta(mapa, total, porta, level, distPorta, i);

                        double melhorPontuacao = double.MaxValue;

                        foreach (var dr in distancias)
                        {
                            double alvoNorm = NormalizarDistanciaPerimetro(dr, total);
                            var cand = ObterPontoDispositivoPorDistancia(mapa, total, alvoNorm, level, centro);

                            if (!PontoDispositivoSeguro(space, level, cand, mapa, total, alvoNorm, obstaculos, res, folgaCanto, folgaPortaJanela, folgaEntre))
                                continue;

                            double pontuacao = PontuarInterruptorProximoPorta(cand, porta, centro);

                            if (pontuacao < melhorPontuacao)
                            {
                                melhorPontuacao = pontuacao;
                                pd = cand;
                            }
                        }

                        // The first door with any safe candidate ends the search for this switch,
                        // so door order decides which door gets it; ties in score keep the earlier
                        // candidate because the comparison is strict.
                        if (pd != null)
                            break;
                    }

                    if (pd == null)
                    {
                        // Example: quantidade 2, total 20 gives targets 5 and 15. Obstacle
                        // clearance here is MmToFeet(250), larger than the 120 used near doors.
                        double alvo = total * ((i + 0.5) / quantidade);
                        pd = EncontrarPontoDispositivoSeguroNoPerimetro(
                            space, level, mapa, total, alvo, centro, obstaculos, res,
                            folgaCanto, MmToFeet(250.0), folgaEntre, passo);
                    }

                    // A null result is skipped without retry, so fewer than `quantidade` points
                    // may come back.
                    if (pd != null && pd.Ponto != null)
                        res.Add(pd);
                }
            }
            catch { }

            return res;
        }

        /// <summary>
        /// Centre of the obstacle's XY bounding box, placed at the level elevation, or at the box's
        /// mid-height when no level is given.
        /// </summary>
        private static XYZ CentroObstaculo(ObstaculoPerimetro o, Level level)
        {
            try
            {
                if (o == null)
                    return null;

                double z = level != null ? level.Elevation : (o.MinZ + o.MaxZ) / 2.0;
                return new XYZ((o.MinX + o.MaxX) / 2.0, (o.MinY + o.MaxY) / 2.0, z);
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds candidate perimeter distances around a door whose projected centre sits at
        /// `distPorta`: points just beyond each door edge, points at fixed offsets from the centre,
        /// and steps further out or back from each edge. The result is wrapped and has
        /// near-duplicates removed.
        /// </summary>
        private static List<double> CriarDistanciasInterruptorForaDaPorta(
            List<CurvaPerimetroItem> mapa,
            double total,
            ObstaculoPerimetro porta,
            Level level,
            double distPorta,
            int indiceInterruptor)
        {
            var res = new List<double>();
            try
            {
                if (mapa == null || mapa.Count == 0 || porta == null || total <= 0)
                    return res;

                // `extra` grows by MmToFeet(180) per switch index, so switch 1 starts its
                // candidates further from the door than switch 0.
                double off = MmToFeet(200.0);
                double extra = indiceInterruptor * MmToFeet(180.0);

                double meiaLarguraPorta = 0.0;

                // Widths outside the (250, 2000) range passed through MmToFeet are not used, and a
                // half width of MmToFeet(120) is assumed instead.
                if (porta.LarguraRealFeet > MmToFeet(250.0) && porta.LarguraRealFeet < MmToFeet(2000.0))
                    meiaLarguraPorta = porta.LarguraRealFeet / 2.0;
                else
                    meiaLarguraPorta = MmToFeet(120.0);

                // Example in feet: distPorta 10, half width 0.5, off 0.2, extra 0 gives 10.7 and
                // 9.3; values may fall below 0 or above total until the wrap below.
                double ladoDireitoPorta = distPorta + meiaLarguraPorta + off + extra;
                double ladoEsquerdoPorta = distPorta - meiaLarguraPorta - off - extra;

                res.Add(ladoDireitoPorta);
                res.Add(ladoEsquerdoPorta);

                // These offsets ignore the door width and add `extra` with the same sign on both
                // sides, so for i > 0 they all shift toward larger distances.
                var offsets = new double[]
                {
                MmToFeet(200.0),
                -MmToFeet(200.0),
                MmToFeet(250.0),
                -MmToFeet(250.0),
                MmToFeet(300.0),
                -MmToFeet(300.0)
                };

                foreach (var of in offsets)
                    res.Add(distPorta + of + extra);

                var adicionais = new double[]
                {
                MmToFeet(80.0),
                MmToFeet(150.0),
                MmToFeet(250.0),
                MmToFeet(350.0),
                MmToFeet(500.0)
                };

                // For each step the candidate moves further out and back toward the door, on both
                // sides.
                foreach (var at in adicionais)
                {
                    res.Add(ladoDireitoPorta + at);
                    res.Add(ladoEsquerdoPorta - at);
                    res.Add(ladoDireitoPorta - at);
                    res.Add(ladoEsquerdoPorta + at);
                }

                // A candidate is kept only if it lies at least MmToFeet(30) (circular) from every
                // kept one; insertion order is preserved, so the edge candidates come first.
                var distinct = new List<double>();

                foreach (var d in res)
                {
                    var nd = NormalizarDistanciaPerimetro(d, total);

                    bool igual = false;

                    foreach (var x in distinct)
                    {
                        if (DistanciaCircularPerimetro(nd, x, total) < MmToFeet(30.0))
                        {
                            igual = true;
                            break;
                        }
                    }

                    if (!igual)
                        distinct.Add(nd);
                }

                return distinct;
            }
            catch { }

            return res;
        }

        /// <summary>
        /// Lower is better. The base score is how far the planar distance from the candidate to the
        /// door's bounding box (0 when inside) is from MmToFeet(200). Example: distance 0.9 against
        /// a target of about 0.66 gives about 0.24. Returns MaxValue on null input or an exception.
        /// </summary>
        private static double PontuarInterruptorProximoPorta(PontoDispositivo cand, ObstaculoPerimetro porta, XYZ centroSpace)
        {
            try
            {
                if (cand == null || cand.Ponto == null || porta == null)
                    return double.MaxValue;

                var cp = new XYZ((porta.MinX + porta.MaxX) / 2.0, (porta.MinY + porta.MaxY) / 2.0, cand.Ponto.Z);
                var p = cand.Ponto;

                double distHorizontal = 0.0;

                if (p.X < porta.MinX)
                    distHorizontal = porta.MinX - p.X;
                else if (p.X > porta.MaxX)
                    distHorizontal = p.X - porta.MaxX;

                double distVertical = 0.0;

                if (p.Y < porta.MinY)
                    distVertical = porta.MinY - p.Y;
                else if (p.Y > porta.MaxY)
                    distVertical = p.Y - porta.MaxY;

                double distParedePerpendicular = Math.Sqrt(distHorizontal * distHorizontal + distVertical * distVertical);

                double alvoInterruptor = MmToFeet(200.0);
                double pontuacao = Math.Abs(distParedePerpendicular - alvoInterruptor);

                // `lado` is the cosine between door-to-room-centre and door-to-candidate. Above
                // 0.2 it adds a penalty proportional to it (the full MmToFeet(350) at lado 1),
                // which favours points beside the door along the wall over points out toward the
                // room.
                if (centroSpace != null)
                {
                    var dirDentro = new XYZ(
                        centroSpace.X - cp.X,
                        centroSpace.Y - cp.Y,
                        0.0);

                    var dirCand = new XYZ(
                        p.X - cp.X,
                        p.Y - cp.Y,
                        0.0);

                    if (dirDentro.GetLength() > 0.0001 && dirCand.GetLength() > 0.0001)
                    {
                        var dirDentroN = dirDentro.Normalize();
                        var dirCandN = dirCand.Normalize();

                        double lado = dirDentroN.DotProduct(dirCandN);

                        if (lado > 0.2)
                            pontuacao += MmToFeet(350.0) * lado;
                    }
                }

                return pontuacao;
            }
            catch
            {
                return double.MaxValue;
            }
        }
        /// <summary>
        /// Shortest signed step from origem to destino on a loop of length total, in [-total/2,
        /// total/2]. Example: total 20, origem 18, destino 2 gives -16, then +4. A non-positive
        /// total gives the plain difference.
        /// </summary>
        private static double DeltaCircularAssinado(double origem, double destino, double total)
        {
            try
            {
                if (total <= 0)
                    return destino - origem;

                double delta = destino - origem;

                while (delta > total / 2.0)
                    delta -= total;

                while (delta < -total / 2.0)
                    delta += total;

                return delta;
            }
            catch
            {
                return destino - origem;
            }
        }

        /// <summary>
        /// Projects the point onto every curve, keeps the curve with the smallest planar distance,
        /// and converts the projection to InicioAcumulado + Comprimento × normalized parameter.
        /// Returns false when no curve yields a projection.
        /// </summary>
        private static bool TryDistanciaPerimetroMaisProxima(
            List<CurvaPerimetroItem> mapa,
            double total,
            XYZ ponto,
            out double distancia)
        {
            distancia = 0.0;

            try
            {
                if (mapa == null || mapa.Count == 0 || ponto == null || total <= 0)
                    return false;

                double melhorDist = double.MaxValue;
                double melhorPerim = 0.0;

                foreach (var item in mapa)
                {
                    try
                    {
                        if (item == null || item.Curva == null || item.Comprimento <= 0)
                            continue;

                        var projecao = item.Curva.Project(ponto);

                        if (projecao == null || projecao.XYZPoint == null)
                            continue;

                        var pp = projecao.XYZPoint;
                        // Z is dropped so that a point at level height is compared with the
                        // boundary curves regardless of their elevation.
                        var pt2 = new XYZ(pp.X, pp.Y, 0);
                        var pon2 = new XYZ(ponto.X, ponto.Y, 0);

                        double d = pt2.DistanceTo(pon2);

                        double paramNorm = 0.0;

                        try
                        {
                            // If converting the raw parameter fails, the fraction falls back to
                            // the straight-line distance from the start point over the length,
                            // which matches the parameter only on straight curves, and then to the
                            // midpoint 0.5.
                            paramNorm = item.Curva.ComputeNormalizedParameter(projecao.Parameter);
                        }
                        catch
                        {
                            try
                            {
                                paramNorm = item.Curva.GetEndPoint(0).DistanceTo(pp) / Math.Max(item.Comprimento, 0.0001);
                            }
                            catch
                            {
                                paramNorm = 0.5;
                            }
                        }

                        // Clamping keeps the result inside this curve's own cumulative interval.
                        if (paramNorm < 0) paramNorm = 0;
                        if (paramNorm > 1) paramNorm = 1;

                        // The comparison is strict, so equal distances keep the curve that comes
                        // earlier in the map.
                        if (d < melhorDist)
                        {
                            melhorDist = d;
                            melhorPerim = item.InicioAcumulado + item.Comprimento * paramNorm;
                        }
                    }
                    catch
                    { }
                }

                if (melhorDist == double.MaxValue)
                    return false;

                distancia = NormalizarDistanciaPerimetro(melhorPerim, total);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Spreads `quantidade` devices at evenly spaced targets. Each target is tried with four
        /// sets of clearances, from strictest to loosest, and then with the scored fallback that
        /// uses fixed minimum clearances. Points that fail everything are skipped.
        /// </summary>
        private static List<PontoDispositivo> CalcularPontosDispositivosNoPerimetro(Space space, Level level, int quantidade)
        {
            var res = new List<PontoDispositivo>();
            try
            {
                if (space == null || quantidade <= 0 || level == null)
                    return res;

                var doc = space.Document;

                var curvas = ObterCurvasLimite(space).Where(c => c != null && c.Length > MmToFeet(350.0)).ToList();
                if (curvas.Count == 0) return res;

                var mapa = CriarMapaCurvasPerimetro(curvas);
                double total = mapa.Sum(m => m != null ? m.Comprimento : 0.0);
                if (total <= 0) return res;

                var centro = ObterCentroSpace(space, level, 0.0);
                var obstaculos = ObterObstaculosPerimetro(doc, space, level);

                // This value is passed as the final `passoBusca` argument below, so it sets the
                // search step rather than a corner clearance.
                double folgaCanto = MmToFeet(100.0);
                // The three ladders are read at the same index: attempt 0 uses the largest corner,
                // obstacle and spacing clearances, and attempt 3 the smallest.
                double[] ladderCanto = new double[] { MmToFeet(900.0), MmToFeet(650.0), MmToFeet(450.0), MmToFeet(300.0) };
                double[] ladderJanela = new double[] { MmToFeet(LUMINARIA_MARGEM_GRANDE_MM), MmToFeet(550.0), MmToFeet(350.0), MmToFeet(250.0) };
                double[] ladderEntre = new double[] { MmToFeet(700.0), MmToFeet(500.0), MmToFeet(300.0), MmToFeet(180.0) };

                for (int i = 0; i < quantidade; i++)
                {
                    // Example: quantidade 3, total 30 gives targets 5, 15 and 25, which are
                    // midpoints of equal shares of the loop.
                    double alvo = total * ((i + 0.5) / quantidade);
                    PontoDispositivo pd = null;

                    for (int tent = 0; tent < ladderCanto.Length && pd == null; tent++)
                    {
                        pd = EncontrarPontoDispositivoSeguroNoPerimetro(
                            space, level, mapa, total, alvo, centro, obstaculos, res,
                            ladderCanto[tent], ladderJanela[tent], ladderEntre[tent], folgaCanto);
                    }

                    if (pd == null)
                    {
                        pd = EncontrarPontoDispositivoMaisProximoPossivelNoPerimetro(
                            space, level, mapa, total, alvo, centro, obstaculos, res,
                            MmToFeet(250.0), MmToFeet(180.0), MmToFeet(150.0));
                    }

                    if (pd != null && pd.Ponto != null)
                        res.Add(pd);
                }
            }
            catch { }

            return res;
        }

        /// <summary>
        /// Gives curves consecutive intervals in list order, skipping null or non-positive lengths.
        /// Example: lengths 4, 6, 5 give [0,4], [4,10], [10,15]. The order of the input list sets
        /// the direction of the loop; the code does not check that the curves connect.
        /// </summary>
        private static List<CurvaPerimetroItem> CriarMapaCurvasPerimetro(List<Curve> curvas)
        {
            var res = new List<CurvaPerimetroItem>();
            try
            {
                if (curvas == null) return res;
                double acumulado = 0.0;
                foreach (var c in curvas)
                {
                    if (c == null || c.Length <= 0) continue;
                    var item = new CurvaPerimetroItem
                    {
                        Curva = c,
                        InicioAcumulado = acumulado,
                        Comprimento = c.Length,
                        FimAcumulado = acumulado + c.Length
                    };
                    res.Add(item);
                    acumulado += c.Length;
                }
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Tests the target first, then steps outward by passoBusca, trying +delta before -delta at
        /// each step, and returns the first safe point. Returns null if the search reaches its
        /// limit without one.
        /// </summary>
        private static PontoDispositivo EncontrarPontoDispositivoSeguroNoPerimetro(
            Space space,
            Level level,
            List<CurvaPerimetroItem> mapa,
            double total,
            double alvo,
            XYZ centroSpace,
            List<ObstaculoPerimetro> obstaculos,
            List<PontoDispositivo> existentes,
            double folgaCanto,
            double folgaPortaJanela,
            double folgaEntreDispositivos,
            double passoBusca)
        {
            try
            {
                if (space == null || level == null || mapa == null || mapa.Count == 0 || total <= 0)
                    return null;

                // Half the loop in each direction reaches every point; MmToFeet(6000) caps the
                // search on long perimeters.
                double max = Math.Min(total * 0.5, MmToFeet(6000.0));

                var pd0 = ObterPontoDispositivoPorDistancia(mapa, total, alvo, level, centroSpace);
                if (PontoDispositivoSeguro(space, level, pd0, mapa, total, alvo, obstaculos, existentes, folgaCanto, folgaPortaJanela, folgaEntreDispositivos))
                    return pd0;

                for (double delta = passoBusca; delta <= max; delta += passoBusca)
                {
                    double p1 = NormalizarDistanciaPerimetro(alvo + delta, total);
                    var pd1 = ObterPontoDispositivoPorDistancia(mapa, total, p1, level, centroSpace);
                    if (PontoDispositivoSeguro(space, level, pd1, mapa, total, p1, obstaculos, existentes, folgaCanto, folgaPortaJanela, folgaEntreDispositivos))
                        return pd1;

                    double p2 = NormalizarDistanciaPerimetro(alvo - delta, total);
                    var pd2 = ObterPontoDispositivoPorDistancia(mapa, total, p2, level, centroSpace);
                    if (PontoDispositivoSeguro(space, level, pd2, mapa, total, p2, obstaculos, existentes, folgaCanto, folgaPortaJanela, folgaEntreDispositivos))
                        return pd2;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Fallback that scans the loop with a MmToFeet(100) step up to half the perimeter each
        /// way. It drops candidates that break the minimum corner, inside, obstacle or spacing
        /// rules and keeps the lowest score, which trades distance from the target against
        /// closeness to corners, obstacles and devices.
        /// </summary>
        private static PontoDispositivo EncontrarPontoDispositivoMaisProximoPossivelNoPerimetro(
            Space space,
            Level level,
            List<CurvaPerimetroItem> mapa,
            double total,
            double alvo,
            XYZ centroSpace,
            List<ObstaculoPerimetro> obstaculos,
            List<PontoDispositivo> existentes,
            double folgaCantoMinima,
            double folgaObstaculoMinima,
            double folgaEntreMinima)
        {
            try
            {
                if (space == null || level == null || mapa == null || mapa.Count == 0 || total <= 0)
                    return null;

                PontoDispositivo melhorPd = null;
                double melhorScore = double.MaxValue;

                double passoBusca = MmToFeet(100.0);
                double max = total * 0.5;

                for (double delta = 0.0; delta <= max; delta += passoBusca)
                {
                    var candidatos = new List<double>();

                    // At delta 0 only the target itself is added, so the same point is not tested
                    // twice.
                    if (delta <= 0.000001)
                        candidatos.Add(NormalizarDistanciaPerimetro(alvo, total));
                    else
                    {
                        candidatos.Add(NormalizarDistanciaPerimetro(alvo + delta, total));
                        candidatos.Add(NormalizarDistanciaPerimetro(alvo - delta, total));
                    }

                    foreach (var dist in candidatos)
                    {
                        var pd = ObterPontoDispositivoPorDistancia(mapa, total, dist, level, centroSpace);

                        if (pd == null || pd.Ponto == null)
                            continue;

                        double distCanto = DistanciaAteCantoMaisProximo(mapa, total, dist);
                        if (distCanto < folgaCantoMinima)
                            continue;

                        var pInside = pd.Ponto;

                        // The inside test uses a probe MmToFeet(80) along the inward direction
                        // rather than the boundary point itself.
                        if (pd.DirecaoParaDentro != null && pd.DirecaoParaDentro.GetLength() > 0.0001)
                            pInside = pd.Ponto + pd.DirecaoParaDentro.Normalize() * MmToFeet(80.0);

                        if (!space.IsPointInSpace(new XYZ(pInside.X, pInside.Y, level.Elevation)))
                            continue;

                        double distObs = DistanciaPlanoAObstaculos(pd.Ponto, obstaculos);
                        if (distObs < folgaObstaculoMinima)
                            continue;

                        double distEx = DistanciaPlanoAExistentes(pd.Ponto, existentes);
                        if (distEx < folgaEntreMinima)
                            continue;

                        // Example: delta 0.5, distCanto 1, distObs 2, no existing devices gives
                        // 0.5 + 1 + 0.5 + about 0 = 2.0. The MmToFeet(1) floor caps each inverse
                        // term, and a MaxValue distance adds almost nothing.
                        double score = Math.Abs(delta);

                        score += 1.0 / Math.Max(distCanto, MmToFeet(1.0));
                        score += 1.0 / Math.Max(distObs, MmToFeet(1.0));
                        score += 1.0 / Math.Max(distEx, MmToFeet(1.0));

                        if (score < melhorScore)
                        {
                            melhorScore = score;
                            melhorPd = pd;
                        }
                    }

                    // Once a point has been found and the scan has reached MmToFeet(800), the best
                    // so far is returned, so farther candidates that might score lower are not
                    // examined.
                    if (melhorPd != null && delta >= MmToFeet(800.0))
                        return melhorPd;
                }

                return melhorPd;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Circular distance from a position to the nearest curve start or end, that is, to a
        /// corner of the kept curves. Returns MaxValue for a null map or when no item is present.
        /// </summary>
        private static double DistanciaAteCantoMaisProximo(List<CurvaPerimetroItem> mapa, double total, double distancia)
        {
            try
            {
                if (mapa == null || total <= 0) return double.MaxValue;

                double d = NormalizarDistanciaPerimetro(distancia, total);
                double melhor = double.MaxValue;

                foreach (var m in mapa)
                {
                    if (m == null) continue;
                    melhor = Math.Min(melhor, DistanciaCircularPerimetro(d, m.InicioAcumulado, total));
                    melhor = Math.Min(melhor, DistanciaCircularPerimetro(d, m.FimAcumulado, total));
                }

                return melhor;
            }
            catch { return double.MaxValue; }
        }

        /// <summary>
        /// Planar distance to the nearest obstacle's XY bounding box, 0 when the point is inside
        /// one. Returns MaxValue when there are no obstacles.
        /// </summary>
        private static double DistanciaPlanoAObstaculos(XYZ p, List<ObstaculoPerimetro> obstaculos)
        {
            try
            {
                if (p == null || obstaculos == null || obstaculos.Count == 0)
                    return double.MaxValue;

                double melhor = double.MaxValue;

                foreach (var o in obstaculos)
                {
                    if (o == null) continue;

                    double dx = 0.0;
                    if (p.X < o.MinX) dx = o.MinX - p.X;
                    else if (p.X > o.MaxX) dx = p.X - o.MaxX;

                    double dy = 0.0;
                    if (p.Y < o.MinY) dy = o.MinY - p.Y;
                    else if (p.Y > o.MaxY) dy = p.Y - o.MaxY;

                    double d = Math.Sqrt(dx * dx + dy * dy);
                    if (d < melhor) melhor = d;
                }

                return melhor;
            }
            catch { return double.MaxValue; }
        }

        /// <summary>
        /// Planar distance to the nearest already placed device. Returns MaxValue when none exist,
        /// so an empty list passes any spacing check.
        /// </summary>
        private static double DistanciaPlanoAExistentes(XYZ p, List<PontoDispositivo> existentes)
        {
            try
            {
                if (p == null || existentes == null || existentes.Count == 0)
                    return double.MaxValue;

                double melhor = double.MaxValue;
                var p2 = new XYZ(p.X, p.Y, 0);

                foreach (var e in existentes)
                {
                    if (e == null || e.Ponto == null) continue;
                    var e2 = new XYZ(e.Ponto.X, e.Ponto.Y, 0);
                    double d = e2.DistanceTo(p2);
                    if (d < melhor) melhor = d;
                }

                return melhor;
            }
            catch { return double.MaxValue; }
        }

        /// <summary>
        /// Wraps a distance into [0,total]; exactly total stays total. Example with total 20: -3
        /// gives 17 and 45 gives 5. The loops run about |distancia|/total times.
        /// </summary>
        private static double NormalizarDistanciaPerimetro(double distancia, double total)
        {
            try
            {
                if (total <= 0) return 0;
                while (distancia < 0) distancia += total;
                while (distancia > total) distancia -= total;
                return distancia;
            }
            catch { return distancia; }
        }

        /// <summary>
        /// Uses the first interval that contains the wrapped distance, so a shared joint belongs to
        /// the earlier curve, and falls back to the last item. Example: map [0,4], [4,10] and d = 7
        /// select the second curve at normalized parameter 0.5.
        /// </summary>
        private static PontoDispositivo ObterPontoDispositivoPorDistancia(List<CurvaPerimetroItem> mapa, double total, double distancia, Level level, XYZ centroSpace)
        {
            try
            {
                if (mapa == null || mapa.Count == 0 || level == null)
                    return null;

                double d = NormalizarDistanciaPerimetro(distancia, total);

                var item = mapa.FirstOrDefault(m => m != null && d >= m.InicioAcumulado && d <= m.FimAcumulado);
                if (item == null) item = mapa.LastOrDefault();
                if (item == null || item.Curva == null || item.Comprimento <= 0) return null;

                double paramLocal = (d - item.InicioAcumulado) / item.Comprimento;
                if (paramLocal < 0) paramLocal = 0;
                if (paramLocal > 1) paramLocal = 1;

                var p = item.Curva.Evaluate(paramLocal, true);
                return CriarPontoDispositivoPerimetro(level, centroSpace, item.Curva, paramLocal, p);
            }
            catch { return null; }
        }

        /// <summary>
        /// Takes the planar tangent at the parameter and chooses the perpendicular whose dot
        /// product with the direction to the room centre is larger, so DirecaoParaDentro faces the
        /// room. Returns null when the tangent is zero or vertical or any input is null; if the
        /// point coincides with the centre, n1 is kept. The point is moved to the level elevation.
        /// </summary>
        private static PontoDispositivo CriarPontoDispositivoPerimetro(Level level, XYZ centroSpace, Curve curva, double param, XYZ p)
        {
            try
            {
                if (level == null || centroSpace == null || curva == null || p == null)
                    return null;

                var tangente = ObterTangenteCurva(curva, param);
                if (tangente == null || tangente.GetLength() < 0.0001)
                    return null;

                tangente = new XYZ(tangente.X, tangente.Y, 0);

                if (tangente.GetLength() < 0.0001)
                    return null;

                tangente = tangente.Normalize();

                var n1 = new XYZ(-tangente.Y, tangente.X, 0);
                var n2 = new XYZ(tangente.Y, -tangente.X, 0);

                var paraCentro = new XYZ(
                    centroSpace.X - p.X,
                    centroSpace.Y - p.Y,
                    0);

                var normalEscolhida = n1;

                if (paraCentro.GetLength() > 0.0001)
                {
                    paraCentro = paraCentro.Normalize();

                    normalEscolhida =
                        n1.DotProduct(paraCentro) >= n2.DotProduct(paraCentro)
                        ? n1
                        : n2;
                }

                normalEscolhida = NormalizarDirecaoPlana(normalEscolhida);

                return new PontoDispositivo
                {
                    Ponto = new XYZ(p.X, p.Y, level.Elevation),
                    DirecaoParaDentro = normalEscolhida
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Checks in order: corner clearance, the inward probe lying inside the space, obstacle
        /// clearance through PontoEmObstaculoPerimetro, and planar spacing from existing devices.
        /// The first failure returns false, and so does an exception. The corner test uses
        /// `distanciaPerimetro`, so callers pass the same distance they used to build `pd`.
        /// </summary>
        private static bool PontoDispositivoSeguro(Space space, Level level, PontoDispositivo pd, List<CurvaPerimetroItem> mapa, double total, double distanciaPerimetro, List<ObstaculoPerimetro> obstaculos, List<PontoDispositivo> existentes, double folgaCanto, double folgaPortaJanela, double folgaEntreDispositivos)
        {
            try
            {
                if (space == null || level == null || pd == null || pd.Ponto == null)
                    return false;

                if (PertoDeCantoPerimetro(mapa, total, distanciaPerimetro, folgaCanto))
                    return false;

                var pInside = pd.Ponto;

                if (pd.DirecaoParaDentro != null && pd.DirecaoParaDentro.GetLength() > 0.0001)
                    pInside = pd.Ponto + pd.DirecaoParaDentro.Normalize() * MmToFeet(80.0);

                if (!space.IsPointInSpace(new XYZ(pInside.X, pInside.Y, level.Elevation)))
                    return false;

                if (PontoEmObstaculoPerimetro(pd.Ponto, obstaculos, folgaPortaJanela))
                    return false;

                if (existentes != null)
                {
                    foreach (var e in existentes)
                    {
                        if (e == null || e.Ponto == null) continue;

                        var p2 = new XYZ(e.Ponto.X, e.Ponto.Y, 0);
                        var np2 = new XYZ(pd.Ponto.X, pd.Ponto.Y, 0);

                        if (p2.DistanceTo(np2) < folgaEntreDispositivos)
                            return false;
                    }
                }

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// True when the position lies within folga (circular) of any curve start or end; a
        /// non-positive folga turns the check off.
        /// </summary>
        private static bool PertoDeCantoPerimetro(List<CurvaPerimetroItem> mapa, double total, double distancia, double folga)
        {
            try
            {
                if (mapa == null || total <= 0 || folga <= 0)
                    return false;

                double d = NormalizarDistanciaPerimetro(distancia, total);

                foreach (var m in mapa)
                {
                    if (m == null) continue;
                    double d1 = DistanciaCircularPerimetro(d, m.InicioAcumulado, total);
                    double d2 = DistanciaCircularPerimetro(d, m.FimAcumulado, total);
                    if (d1 < folga || d2 < folga)
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Circular gap between two loop positions, min(|a-b|, total-|a-b|). Example: total 20, a
        /// 1, b 19 gives 2. Both inputs are expected to be in [0,total] already.
        /// </summary>
        private static double DistanciaCircularPerimetro(double a, double b, double total)
        {
            try
            {
                double d = Math.Abs(a - b);
                if (total > 0)
                    d = Math.Min(d, total - d);
                return d;
            }
            catch { return Math.Abs(a - b); }
        }
        }
    }
