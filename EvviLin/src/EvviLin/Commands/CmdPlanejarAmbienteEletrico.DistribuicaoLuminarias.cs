/*
 * Computes where ceiling luminaires go inside a Revit MEP Space and supplies helpers for the WPF
 * type-selection dialog. Placement works on an XY plan. Containment is always tested with
 * Space.IsPointInSpace at the level elevation, and candidate points keep the height passed in as
 * z. Row helpers give fractional positions along a row and a count per row. Scanning helpers find
 * the widest horizontal run inside the space at a given Y and search nearby Ys or Xs when a spot
 * falls outside. The filling helpers take a shared List<XYZ> of points, append to it in place, and
 * reject candidates that sit closer than a spacing limit to points already in it. Almost every
 * method swallows exceptions and returns null, false, an empty result or a simple fallback
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdPlanejarAmbienteEletrico : IExternalCommand
    {
        /// <summary>
        /// Returns where the luminaire at indice sits along its row, as a fraction of the row width
        /// from its start. One luminaire sits at 0.5; two or more get an end margin of margemFator.
        /// Trace for a 4000 mm row with 4 fixtures where the target margin clamps to 640 mm: the
        /// factor is 0.16 and the centre span is 0.68, giving 0.16, 0.3867, 0.6133 and 0.84.
        /// </summary>
        private static double ObterFatorDistribuicaoLuminariaNaLinha(
    int indice,
    int quantidadeNaLinha,
    double larguraLinha)
        {
            try
            {
                if (quantidadeNaLinha <= 1)
                    return 0.50;

                // The width arrives in feet and is turned into millimetres so it can be compared
                // with the millimetre thresholds and margin constants below.
                double larguraMm = Math.Abs(larguraLinha) / MM_TO_FEET;

                // ------------------------------------------------------------
                // MARGEM MÁXIMA (NÃO MÍNIMA)
                //
                // Escolha automaticamente conforme tamanho da área:
                // • 400–600 = até aprox. 5 m
                // • acima de 5 m = procurar 600+
                // ------------------------------------------------------------
                double margemAlvoMm;

                // The boundaries are inclusive, so a row exactly 3200 mm wide takes the small
                // margin and one exactly 5200 mm wide takes the medium one.
                if (larguraMm <= 3200)
                {
                    margemAlvoMm = LUMINARIA_MARGEM_PEQUENA_MM;
                }
                else if (larguraMm <= 5200)
                {
                    margemAlvoMm = LUMINARIA_MARGEM_MEDIA_MM;
                }
                else
                {
                    margemAlvoMm = LUMINARIA_MARGEM_GRANDE_MM;
                }

                // Limita para não exagerar em áreas estreitas
                double maximoProporcional = larguraMm * 0.16;
                // Keeps the margin between 7% and 16% of the row width. For a 2000 mm row, any
                // target is forced into 140–320 mm.
                margemAlvoMm = Math.Max(
                    larguraMm * 0.07,
                    Math.Min(margemAlvoMm, maximoProporcional)
                );

                // Max(1.0, …) guards against dividing by zero or by a tiny width. Below 1 mm the
                // factor is then the margin in millimetres itself.
                double margemFator = margemAlvoMm / Math.Max(1.0, larguraMm);

                // With two fixtures there is no middle: one sits at the start margin and any other
                // index at the mirrored end margin.
                if (quantidadeNaLinha == 2)
                {
                    return indice == 0
                        ? margemFator
                        : 1.0 - margemFator;
                }

                if (quantidadeNaLinha == 3)
                {
                    if (indice == 0)
                        return margemFator;

                    if (indice == 1)
                        return 0.50;

                    return 1.0 - margemFator;
                }

                // Para 4 ou mais: margem máxima nas duas pontas e distribui o miolo.
                double intervaloCentral = 1.0 - (2.0 * margemFator);

                if (intervaloCentral <= 0.10)
                {
                    // Caso de área pequena demais:
                    // aí o correto técnico é abrir mais,
                    // mesmo contrariando a preferência da margem alta.
                    return (indice + 1.0) / (quantidadeNaLinha + 1.0);
                }

                // Spreads indices 0..n-1 evenly from the start margin to the end margin, so index
                // 0 lands on margemFator and index n-1 on 1 - margemFator.
                return margemFator + (
                    intervaloCentral * (indice / (double)(quantidadeNaLinha - 1))
                );
            }
            catch
            {
                // Fallback: distribuição matemática simples
                if (quantidadeNaLinha <= 1)
                    return 0.50;

                // Equal spacing with half-gaps at the ends. For 3 fixtures this gives 0.25, 0.5
                // and 0.75.
                return (indice + 1.0) / (quantidadeNaLinha + 1.0);
            }
        }

        /// <summary>
        /// Distribui a quantidade total em um número fixo de linhas,
        /// tentando equilibrar e respeitando o limite de colunas.
        /// </summary>
        private static List<int> DistribuirQuantidadePorLinha(int quantidade, int linhas, int colunas)
        {
            // The list holds one count per row. It comes back empty when linhas is zero or
            // negative, because the padding loop below then adds nothing.
            List<int> resultado = new List<int>();

            try
            {
                if (linhas <= 0)
                    return resultado;

                int restante = quantidade;

                for (int i = 0; i < linhas; i++)
                {
                    int linhasRestantes = linhas - i;
                    // Each row takes the ceiling of what remains divided by the rows left. For 10
                    // fixtures in 3 rows with 5 columns this gives 4, then 3, then 3.
                    int quantidadeLinha = (int)Math.Ceiling(restante / (double)linhasRestantes);

                    quantidadeLinha = Math.Min(colunas, quantidadeLinha);
                    // The cap and the floor can change the total. With 20 fixtures, 3 rows and 5
                    // columns the rows get 5, 5, 5 and 5 are left over. With 2 fixtures in 3 rows
                    // the last row is still forced to 1, giving 3 in all.
                    quantidadeLinha = Math.Max(1, quantidadeLinha);

                    resultado.Add(quantidadeLinha);
                    restante -= quantidadeLinha;
                }
            }
            catch
            {
            }

            // Pads with zero counts only when an exception cut the loop short, so callers can
            // index every row.
            while (resultado.Count < linhas)
                resultado.Add(0);

            return resultado;
        }

        /// <summary>
        /// Samples 161 evenly spaced X positions across the bounding box at height y and groups
        /// consecutive inside samples into runs. It returns the widest run, or null when no run is
        /// found or an argument is null.
        /// </summary>
        private static IntervaloLinhaSpace ObterMaiorIntervaloHorizontalDentroDoSpace(
    Autodesk.Revit.DB.Mechanical.Space space,
    Autodesk.Revit.DB.Level level,
    Autodesk.Revit.DB.BoundingBoxXYZ bb,
    double y)
        {
            try
            {
                if (space == null || level == null || bb == null)
                    return null;

                // With 160 steps each sample is 1/160 of the bbox width apart, so run edges are
                // only accurate to that spacing.
                int passos = 160;
                double larguraBbox = bb.Max.X - bb.Min.X;

                bool emIntervalo = false;
                double inicioIntervalo = 0.0;

                List<IntervaloLinhaSpace> intervalos = new List<IntervaloLinhaSpace>();

                for (int i = 0; i <= passos; i++)
                {
                    double percentual = (double)i / passos;
                    double x = bb.Min.X + (percentual * larguraBbox);

                    bool dentro = false;

                    try
                    {
                        // The test uses the level elevation rather than a luminaire height, so it
                        // checks the space's footprint. A sample that throws counts as outside.
                        dentro = space.IsPointInSpace(
                            new Autodesk.Revit.DB.XYZ(x, y, level.Elevation));
                    }
                    catch
                    {
                        dentro = false;
                    }

                    if (dentro && !emIntervalo)
                    {
                        emIntervalo = true;
                        inicioIntervalo = x;
                    }

                    if ((!dentro || i == passos) && emIntervalo)
                    {
                        // A run that reaches the last sample ends at that sample. Otherwise it
                        // ends at the previous sample, the last one found inside.
                        double fimIntervalo = dentro && i == passos
                            ? x
                            : bb.Min.X + (((i - 1) / (double)passos) * larguraBbox);

                        emIntervalo = false;

                        // A run made of a single sample has zero width and is discarded.
                        if (fimIntervalo > inicioIntervalo)
                        {
                            intervalos.Add(
                                new IntervaloLinhaSpace
                                {
                                    Y = y,
                                    MinX = inicioIntervalo,
                                    MaxX = fimIntervalo
                                });
                        }
                    }
                }

                // OrderByDescending is stable, so among runs of equal width the leftmost one is
                // returned.
                return intervalos
                    .OrderByDescending(a => a.Largura)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks for the widest inside run on rows near yOriginal, moving outward one step at a
        /// time in both directions for up to 12 steps. A null bb throws inside the try and yields
        /// null.
        /// </summary>
        private static IntervaloLinhaSpace EncontrarMelhorIntervaloHorizontalProximo(
            Autodesk.Revit.DB.Mechanical.Space space,
            Autodesk.Revit.DB.Level level,
            Autodesk.Revit.DB.BoundingBoxXYZ bb,
            double yOriginal)
        {
            try
            {
                double alturaUtil = bb.Max.Y - bb.Min.Y;
                // The step is at least 150 mm, or one-fortieth of the bbox height if that is
                // larger. For a 12 m tall box it is 300 mm, so the search reaches 3.6 m either
                // side.
                double passoY = Math.Max(MmToFeet(150.0), alturaUtil / 40.0);

                IntervaloLinhaSpace melhor = null;

                // Procura primeiro próximo ao meio,
                // depois sobe e desce lentamente.
                for (int tentativa = 0; tentativa <= 12; tentativa++)
                {
                    // On the first round both entries equal yOriginal, so the original row is
                    // simply tested twice.
                    double[] ysPossiveis =
                    {
                yOriginal + (tentativa * passoY),
                yOriginal - (tentativa * passoY)
            };

                    foreach (double ySeguro in ysPossiveis)
                    {
                        // Rows on or beyond the bbox edges are skipped; the strict comparison
                        // keeps the boundary rows out.
                        if (ySeguro <= bb.Min.Y || ySeguro >= bb.Max.Y)
                            continue;

                        IntervaloLinhaSpace intervalo =
                            ObterMaiorIntervaloHorizontalDentroDoSpace(
                                space,
                                level,
                                bb,
                                ySeguro);

                        if (intervalo == null)
                            continue;

                        // Strictly greater, so on a tie the run found earlier, and therefore
                        // closer to yOriginal, wins.
                        if (melhor == null || intervalo.Largura > melhor.Largura)
                        {
                            melhor = intervalo;
                        }
                    }

                    // Se já encontrou uma faixa razoável perto do meio,
                    // não precisa continuar afastando demais.
                    if (melhor != null && melhor.Largura > MmToFeet(500.0))
                    {
                        // The search stops after the first round in which the best run exceeds 500
                        // mm. A wider run farther away is never looked at.
                        return melhor;
                    }
                }

                return melhor;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Nudges xOriginal sideways in 100 mm steps, up to 800 mm, and returns the first nudge
        /// inside the space and strictly between minX and maxX. xOriginal itself is never tested,
        /// and the result is null when nothing fits.
        /// </summary>
        private static XYZ ProcurarPontoValidoProximoNaLinha(
            Autodesk.Revit.DB.Mechanical.Space space,
            Autodesk.Revit.DB.Level level,
            double xOriginal,
            double y,
            double z,
            double minX,
            double maxX)
        {
            try
            {
                double passoX = MmToFeet(100.0);

                // At each distance the positive offset is tried before the negative one, so ties
                // go to the right.
                for (int tentativa = 1; tentativa <= 8; tentativa++)
                {
                    double[] xsPossiveis =
                    {
                xOriginal + (tentativa * passoX),
                xOriginal - (tentativa * passoX)
            };

                    foreach (double xSeguro in xsPossiveis)
                    {
                        if (xSeguro <= minX || xSeguro >= maxX)
                            continue;

                        XYZ candidato = new XYZ(xSeguro, y, z);

                        // The returned point keeps the caller's z, while containment is tested at
                        // the level elevation.
                        if (space.IsPointInSpace(
                            new Autodesk.Revit.DB.XYZ(xSeguro, y, level.Elevation)))
                        {
                            return candidato;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Appends points to pontos until it holds quantidade points. Candidates come from 15
        /// horizontal scan lines with 4 evenly spaced positions each, and a candidate is skipped if
        /// it lies within 500 mm in plan of any point already in the list.
        /// </summary>
        private static void CompletarLuminariasPorLinhasProporcionais(
    Autodesk.Revit.DB.Mechanical.Space space,
    Autodesk.Revit.DB.Level level,
    Autodesk.Revit.DB.BoundingBoxXYZ bb,
    List<Autodesk.Revit.DB.XYZ> pontos,
    int quantidade,
    double z)
        {
            try
            {
                if (space == null || level == null || bb == null || pontos == null)
                    return;

                double alturaUtil = bb.Max.Y - bb.Min.Y;
                List<Autodesk.Revit.DB.XYZ> candidatos = new List<Autodesk.Revit.DB.XYZ>();

                // Varre o interior livre de baixo para cima.
                for (int idxLinha = 1; idxLinha < 16; idxLinha++)
                {
                    // idxLinha runs from 1 to 15, so the lines sit at 1/16 to 15/16 of the height
                    // and the bbox edges are never scanned.
                    double y = bb.Min.Y + ((idxLinha / 16.0) * alturaUtil);

                    IntervaloLinhaSpace intervalo =
                        ObterMaiorIntervaloHorizontalDentroDoSpace(space, level, bb, y);

                    // Runs of 500 mm or less are too narrow to host a luminaire and are skipped.
                    if (intervalo == null || intervalo.Largura <= MmToFeet(500.0))
                        continue;

                    // 4 candidatos intermediários, evitando laterais extremos.
                    for (int idxCol = 1; idxCol <= 4; idxCol++)
                    {
                        // Positions sit at 1/5, 2/5, 3/5 and 4/5 of the run. For a run from 0 to
                        // 10 this gives 2, 4, 6 and 8, leaving the ends clear.
                        double x = intervalo.MinX + ((idxCol / 5.0) * intervalo.Largura);
                        Autodesk.Revit.DB.XYZ candidato = new Autodesk.Revit.DB.XYZ(x, y, z);

                        if (space.IsPointInSpace(
                            new Autodesk.Revit.DB.XYZ(x, y, level.Elevation)))
                        {
                            candidatos.Add(candidato);
                        }
                    }
                }

                // Ordena os candidatos para completar primeiro pelos mais distantes dos já usados.
                candidatos = candidatos
                    .OrderByDescending(p =>
                    {
                        // Each candidate is ranked by its distance to the nearest existing point,
                        // farthest first. When the list is empty every key is 0, and the stable
                        // sort keeps the scan order.
                        if (pontos.Count == 0)
                            return 0.0;

                        return pontos.Min(e => DistanciaPlano(e, p));
                    })
                    .ToList();

                foreach (Autodesk.Revit.DB.XYZ candidato in candidatos)
                {
                    if (pontos.Count >= quantidade)
                        return;

                    // The ranking is computed once, but this check runs against the growing list,
                    // so points added in this loop also block nearby candidates.
                    bool muitoProximo = pontos.Any(e => DistanciaPlano(e, candidato) < MmToFeet(500.0));

                    if (!muitoProximo)
                    {
                        pontos.Add(candidato);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Distance in plan only: both points are flattened to Z = 0. A null point gives
        /// double.MaxValue, so it never counts as too close.
        /// </summary>
        private static double DistanciaPlano(
    Autodesk.Revit.DB.XYZ a,
    Autodesk.Revit.DB.XYZ b)
        {
            try
            {
                if (a == null || b == null)
                    return double.MaxValue;

                return new Autodesk.Revit.DB.XYZ(a.X, a.Y, 0)
                    .DistanceTo(new Autodesk.Revit.DB.XYZ(b.X, b.Y, 0));
            }
            catch
            {
                return double.MaxValue;
            }
        }
        /// <summary>
        /// Adds at most one point for candidato. It first tries the full spacing and then 55% of
        /// it, so 2000 mm relaxes to 1100 mm. When neither attempt finds a spot, the list is left
        /// unchanged.
        /// </summary>
        private static void AdicionarPontoLuminariaSeguro(
    Autodesk.Revit.DB.Mechanical.Space space,
    Autodesk.Revit.DB.Level level,
    List<XYZ> pontos,
    XYZ candidato,
    Autodesk.Revit.DB.BoundingBoxXYZ bb,
    double distanciaMinima)
        {
            try
            {
                if (space == null || level == null || pontos == null || candidato == null || bb == null)
                    return;

                // 1ª tentativa:
                // procurar um ponto válido PARECIDO com a posição ideal.
                // Isso evita colocar em qualquer lugar da sala.
                XYZ pontoAjustado = EncontrarPontoLuminariaValido(
                    space,
                    level,
                    pontos,
                    candidato,
                    bb,
                    distanciaMinima);

                // Returning here keeps the relaxed search from running once a point at full
                // spacing has been found.
                if (pontoAjustado != null)
                {
                    pontos.Add(pontoAjustado);
                    return;
                }

                // 2ª tentativa:
                // só usa afastamento menor se o normal não couber.
                pontoAjustado = EncontrarPontoLuminariaValido(
                    space,
                    level,
                    pontos,
                    candidato,
                    bb,
                    distanciaMinima * 0.55);

                if (pontoAjustado != null)
                {
                    pontos.Add(pontoAjustado);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns candidato itself when it is valid; otherwise the first valid point on square
        /// rings around it, or null. pontosExistentes may be null, and then only containment is
        /// checked.
        /// </summary>
        private static XYZ EncontrarPontoLuminariaValido(
    Autodesk.Revit.DB.Mechanical.Space space,
    Autodesk.Revit.DB.Level level,
    List<XYZ> pontosExistentes,
    XYZ candidato,
    Autodesk.Revit.DB.BoundingBoxXYZ bb,
    double distanciaMinima)
        {
            try
            {
                if (space == null || level == null || candidato == null || bb == null)
                    return null;

                double z = candidato.Z;

                // Primeiro: tenta exatamente o ponto teórico.
                // Isso é o que garante que a luminária fique na faixa calculada.
                if (PontoValidoParaLuminaria(
                    space,
                    level,
                    pontosExistentes,
                    candidato,
                    distanciaMinima))
                {
                    return candidato;
                }

                // Segundo: se o ponto teórico não coube, tenta ajustar pouco,
                // mantendo o mais próximo possível da posição correta.
                double passo = MmToFeet(250.0);
                // The search reaches 60% of the longer bbox side. For a 6000 mm side the rings run
                // at 250, 500 … 3500 mm: 14 rings and up to 112 tries.
                double limite = Math.Max(
                    bb.Max.X - bb.Min.X,
                    bb.Max.Y - bb.Min.Y) * 0.6;

                // Rings are tried from the nearest outward, so the first valid hit is the smallest
                // shift found.
                for (double deslocamento = passo; deslocamento <= limite; deslocamento += passo)
                {
                    List<XYZ> tentativas = new List<XYZ>();

                    // Axis moves come first, in the order +X, -X, +Y, -Y, so a straight shift is
                    // preferred over a diagonal at the same step.
                    tentativas.Add(new XYZ(candidato.X + deslocamento, candidato.Y, z));
                    tentativas.Add(new XYZ(candidato.X - deslocamento, candidato.Y, z));
                    tentativas.Add(new XYZ(candidato.X, candidato.Y + deslocamento, z));
                    tentativas.Add(new XYZ(candidato.X, candidato.Y - deslocamento, z));

                    // Diagonal tries lie deslocamento × √2 away, farther than the axis tries of
                    // the same ring.
                    tentativas.Add(new XYZ(candidato.X + deslocamento, candidato.Y + deslocamento, z));
                    tentativas.Add(new XYZ(candidato.X - deslocamento, candidato.Y + deslocamento, z));
                    tentativas.Add(new XYZ(candidato.X + deslocamento, candidato.Y - deslocamento, z));
                    tentativas.Add(new XYZ(candidato.X - deslocamento, candidato.Y - deslocamento, z));

                    foreach (XYZ tentativa in tentativas)
                    {
                        if (PontoValidoParaLuminaria(
                            space,
                            level,
                            pontosExistentes,
                            tentativa,
                            distanciaMinima))
                        {
                            return tentativa;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Preenche pontos faltantes procurando posições internas válidas
        /// numa grade sobre o SPACE, das mais próximas do centro para as mais distantes.
        /// </summary>
        private static void CompletarPontosLuminarias(
            Autodesk.Revit.DB.Mechanical.Space space,
            Autodesk.Revit.DB.Level level,
            List<XYZ> pontos,
            Autodesk.Revit.DB.BoundingBoxXYZ bb,
            XYZ centro,
            int quantidade,
            double z,
            double distanciaMinima)
        {
            try
            {
                if (space == null || level == null || pontos == null || bb == null || centro == null)
                    return;

                // Nothing happens when the list already holds quantidade points or more.
                if (pontos.Count >= quantidade)
                    return;

                // Tenta primeiro a distância normal; depois relaxa aos poucos.
                double[] fatoresDistancia = { 1.0, 0.65, 0.35, 0.10 };

                // Each pass relaxes the spacing: with 2000 mm the limits are 2000, 1300, 700 and
                // then 200 mm.
                foreach (double fator in fatoresDistancia)
                {
                    if (pontos.Count >= quantidade)
                        return;

                    double distMin = distanciaMinima * fator;

                    List<XYZ> candidatos = new List<XYZ>();

                    int gradeX = 8;
                    int gradeY = 8;

                    // Indices 1 to 7 on an 8 × 8 division give 49 interior points at eighths of
                    // the bbox, leaving its edges clear.
                    for (int ix = 1; ix < gradeX; ix++)
                    {
                        for (int iy = 1; iy < gradeY; iy++)
                        {
                            double px = ix / (double)gradeX;
                            double py = iy / (double)gradeY;

                            double x = bb.Min.X + px * (bb.Max.X - bb.Min.X);
                            double y = bb.Min.Y + py * (bb.Max.Y - bb.Min.Y);

                            candidatos.Add(new XYZ(x, y, z));
                        }
                    }

                    // All candidates share z, so sorting by 3D distance to centro gives the same
                    // order as sorting by plan distance.
                    candidatos = candidatos
                        .OrderBy(p => p.DistanceTo(centro))
                        .ToList();

                    foreach (XYZ candidato in candidatos)
                    {
                        if (pontos.Count >= quantidade)
                            return;

                        // Points accepted earlier in the same pass are already in pontos and push
                        // later grid points away.
                        if (PontoValidoParaLuminaria(
                            space,
                            level,
                            pontos,
                            candidato,
                            distMin))
                        {
                            pontos.Add(candidato);
                        }
                    }
                }

                // Último recurso:
                // se nenhum ponto foi encontrado, põe no centro.
                if (pontos.Count == 0 && centro != null)
                {
                    // centro is added without a containment or spacing check, so the list ends
                    // with at least one point whenever the method reaches this line.
                    pontos.Add(centro);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Valida se o ponto pertence ao SPACE e se mantém afastamento mínimo
        /// dos demais pontos já usados.
        /// </summary>
        private static bool PontoValidoParaLuminaria(
            Autodesk.Revit.DB.Mechanical.Space space,
            Autodesk.Revit.DB.Level level,
            List<XYZ> pontosExistentes,
            XYZ ponto,
            double distanciaMinima)
        {
            try
            {
                if (space == null || level == null || ponto == null)
                    return false;

                // Containment is tested at the level elevation, whatever Z the point carries.
                Autodesk.Revit.DB.XYZ pontoNoNivel =
                    new Autodesk.Revit.DB.XYZ(ponto.X, ponto.Y, level.Elevation);

                // A point outside the space is rejected before any spacing check.
                if (!space.IsPointInSpace(pontoNoNivel))
                    return false;

                if (pontosExistentes != null)
                {
                    foreach (XYZ existente in pontosExistentes)
                    {
                        if (existente == null)
                            continue;

                        XYZ a = new XYZ(existente.X, existente.Y, 0);
                        XYZ b = new XYZ(ponto.X, ponto.Y, 0);

                        // A strict comparison: an exact duplicate is rejected for any positive
                        // limit but accepted when the limit is 0.
                        if (a.DistanceTo(b) < distanciaMinima)
                            return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects every boundary curve of the space, measured at wall finish faces, into one flat
        /// list. All loops, including inner ones, are joined in the order Revit returns them. The
        /// list is empty on failure.
        /// </summary>
        private static List<Curve> ObterCurvasLimite(Autodesk.Revit.DB.Mechanical.Space space)
        {
            List<Curve> curvas = new List<Curve>();

            try
            {
                SpatialElementBoundaryOptions opt = new SpatialElementBoundaryOptions();
                opt.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;

                IList<IList<BoundarySegment>> boundaries = space.GetBoundarySegments(opt);

                if (boundaries == null)
                    return curvas;

                // Loop boundaries are not kept, so callers walking the list treat all loops as one
                // continuous path.
                foreach (IList<BoundarySegment> loop in boundaries)
                {
                    if (loop == null)
                        continue;

                    foreach (BoundarySegment seg in loop)
                    {
                        if (seg == null)
                            continue;

                        Curve curva = seg.GetCurve();

                        if (curva != null)
                            curvas.Add(curva);
                    }
                }
            }
            catch
            {
            }

            return curvas;
        }

        private static XYZ ObterPontoAoLongoDasCurvas(List<Curve> curvas, double distancia)
        {
            try
            {
                double acumulado = 0.0;

                foreach (Curve curva in curvas)
                {
                    if (curva == null)
                        continue;

                    double tamanho = curva.Length;

                    // Finds the curve where the running length reaches distancia. With lengths 10
                    // and 6 and a distance of 13, the second curve is chosen with 3 remaining,
                    // giving 0.5.
                    if (distancia <= acumulado + tamanho)
                    {
                        double restante = distancia - acumulado;
                        double percentual = tamanho > 0 ? restante / tamanho : 0.0;

                        // The parameter is normalized (true), so 0 is the curve start and 1 its
                        // end.
                        return curva.Evaluate(percentual, true);
                    }

                    acumulado += tamanho;
                }

                // A distance past the total length returns the end of the last curve. An empty
                // list, a null list or a null last entry all yield null.
                Curve ultima = curvas.LastOrDefault();

                if (ultima != null)
                {
                    return ultima.GetEndPoint(1);
                }
            }
            catch
            {
            }

            return null;
        }

        private static XYZ ObterCentroSpace(Autodesk.Revit.DB.Mechanical.Space space, Autodesk.Revit.DB.Level level, double alturaMm)
        {
            try
            {
                BoundingBoxXYZ bb = space.get_BoundingBox(null);
                // Every returned point sits alturaMm above the level elevation.
                double z = level.Elevation + MmToFeet(alturaMm);

                if (bb != null)
                {
                    XYZ centroBb = new XYZ(
                        (bb.Min.X + bb.Max.X) / 2.0,
                        (bb.Min.Y + bb.Max.Y) / 2.0,
                        z);

                    // Se o centro do bbox cair fora do SPACE, usa a localização do Space.
                    if (space.IsPointInSpace(new Autodesk.Revit.DB.XYZ(
                        centroBb.X,
                        centroBb.Y,
                        level.Elevation)))
                    {
                        return centroBb;
                    }

                    // When the bbox centre falls outside an L-shaped or irregular space, the
                    // space's location point is used instead.
                    XYZ pontoLocation = ObterPontoLocationSpace(space, level, alturaMm);

                    if (pontoLocation != null)
                        return pontoLocation;

                    // Último recurso: retorna o centro mesmo assim para não quebrar o fluxo.
                    return centroBb;
                }
            }
            catch
            {
            }

            // Reached when the bbox is null or an exception occurs, including a null level, which
            // is why level is checked again here.
            return new XYZ(0, 0, (level != null ? level.Elevation : 0) + MmToFeet(alturaMm));
        }

        private static XYZ ObterPontoLocationSpace(Autodesk.Revit.DB.Mechanical.Space space, Autodesk.Revit.DB.Level level, double alturaMm)
        {
            try
            {
                // Only a LocationPoint is used; any other location type, or none, returns null.
                LocationPoint loc = space.Location as LocationPoint;

                if (loc != null)
                {
                    return new XYZ(
                        loc.Point.X,
                        loc.Point.Y,
                        level.Elevation + MmToFeet(alturaMm));
                }
            }
            catch
            {
            }

            return null;
        }

        private static string Normalizar(string texto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto))
                    return string.Empty;

                // Lower-casing happens before the replacements, so upper-case accented letters are
                // caught too: "  Área Técnica " becomes "area tecnica". Accented letters not
                // listed here stay as they are.
                return texto.Trim()
                    .ToLowerInvariant()
                    .Replace("ç", "c")
                    .Replace("ã", "a")
                    .Replace("á", "a")
                    .Replace("à", "a")
                    .Replace("â", "a")
                    .Replace("é", "e")
                    .Replace("ê", "e")
                    .Replace("í", "i")
                    .Replace("ó", "o")
                    .Replace("ô", "o")
                    .Replace("õ", "o")
                    .Replace("ú", "u");
            }
            catch
            {
                return string.Empty;
            }
        }

        private static double MmToFeet(double mm)
        {
            // Inverse of the division by MM_TO_FEET used for row widths, so the two conversions
            // stay consistent.
            return mm * MM_TO_FEET;
        }

        private static double FeetToM(double feet)
        {
            // 0.3048 is the exact international foot-to-metre factor.
            return feet * 0.3048;
        }

        private static double Feet2ToM2(double feet2)
        {
            // 0.09290304 is 0.3048 squared, the square-foot-to-square-metre factor.
            return feet2 * 0.09290304;
        }

        private static BitmapSource CriarPreviewTipo(Autodesk.Revit.DB.FamilySymbol symbol)
        {
            try
            {
                if (symbol == null)
                    return null;

                Bitmap bitmap = null;

                try
                {
                    // The preview is requested at 180 × 180 to match the tooltip image size. A
                    // type without a preview ends in null.
                    bitmap = symbol.GetPreviewImage(new System.Drawing.Size(180, 180));
                }
                catch
                {
                    bitmap = null;
                }

                if (bitmap == null)
                    return null;

                // GetHbitmap creates a new GDI bitmap that the caller owns, which is why the
                // finally block deletes it.
                IntPtr hBitmap = bitmap.GetHbitmap();

                try
                {
                    BitmapSource src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                        hBitmap,
                        IntPtr.Zero,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());

                    // A frozen BitmapSource can be shared across threads and held after the GDI
                    // handle is gone.
                    if (src != null)
                        src.Freeze();

                    return src;
                }
                finally
                {
                    // Runs whether or not the conversion succeeds, releasing the GDI handle and
                    // the bitmap.
                    DeleteObject(hBitmap);
                    bitmap.Dispose();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a tooltip with the type's ToString text in bold, followed by its preview image or
        /// a notice that none exists. A null item shows "&lt;tipo&gt;".
        /// </summary>
        private static ToolTip CriarTooltipTipo(TipoFamiliaItem item)
        {
            try
            {
                ToolTip tt = new ToolTip();

                StackPanel sp = new StackPanel()
                {
                    Orientation = Orientation.Vertical,
                    Width = 220
                };

                TextBlock txt = new TextBlock()
                {
                    Text = item != null ? item.ToString() : "<tipo>",
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4)
                };

                sp.Children.Add(txt);

                // Preview is expected to come from CriarPreviewTipo, which may return null, so the
                // text fallback covers types without an image.
                if (item != null && item.Preview != null)
                {
                    System.Windows.Controls.Image img = new System.Windows.Controls.Image()
                    {
                        Source = item.Preview,
                        Width = 180,
                        Height = 180,
                        Margin = new Thickness(4),
                        Stretch = Stretch.Uniform
                    };

                    sp.Children.Add(img);
                }
                else
                {
                    TextBlock semPreview = new TextBlock()
                    {
                        Text = "Pré-visualização não disponível para este tipo.",
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(4)
                    };

                    sp.Children.Add(semPreview);
                }

                tt.Content = sp;
                return tt;
            }
            catch
            {
                return null;
            }
        }

        private static TipoFamiliaItem ObterTipoSelecionado(System.Windows.Controls.ComboBox combo)
        {
            try
            {
                if (combo == null)
                    return null;

                // Handles two ways of filling the combo: ComboBoxItem wrappers that carry the type
                // in Tag, or TipoFamiliaItem objects added directly.
                ComboBoxItem cbi = combo.SelectedItem as ComboBoxItem;

                if (cbi != null)
                    return cbi.Tag as TipoFamiliaItem;

                // When the selection is neither form, or nothing is selected, the result is null.
                return combo.SelectedItem as TipoFamiliaItem;
            }
            catch
            {
                return null;
            }
        }

        private static partial class BelravelTechStyle
        {
            /// <summary>
            /// Sets the window's background, foreground and font, then passes its content to
            /// ApplyElement when that content is a DependencyObject. A null window or any exception
            /// leaves the window as it is.
            /// </summary>
            public static void ApplyWindow(System.Windows.Window window)
            {
                try
                {
                    if (window == null)
                        return;

                    window.Background = Bg;
                    window.Foreground = Text;
                    window.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");

                    if (window.Content is System.Windows.DependencyObject dep)
                        ApplyElement(dep);
                }
                catch
                {
                }
            }
        }

        private static readonly System.Guid BELRAVEL_GRUPOS_SPACES_SCHEMA_GUID =
            new System.Guid("7A2BC5E9-DB64-4E58-B42B-C10A3143C932");
    }
}
