/*
 * Drives automatic wiring annotation for conduits inside selected MEP spaces, plus the 2D geometry
 * helpers that place and orient each annotation in the active view. ExecutarFiacaoAutomaticaEspaco
 * gathers spaces, either passed in or picked from a list. It then collects conduits per space
 * through ColetarEletrodutosDoEspaco, writes technical wiring data to each conduit, and inserts
 * annotations at points from GetAutomaticAnnotationPointOnConduit. The direction helpers all
 * flatten vectors to the XY plane and fall back to the global X or Y basis when a vector is
 * missing or near zero length. AjustarAnotacaoSemLeaderPorEletroduto uses them to rotate and move
 * an already placed annotation onto its conduit. Progress is reported through a shared progress
 * window, and a completion message is left in a field for later display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Returns true when at least one annotation was created, or when none was but technical
        /// data was still written to some conduit; it returns false on cancel, on an empty choice,
        /// or when no conduit is found. The progress window runs from 18 to 30 while collecting,
        /// from 30 to 94 while processing, and then 96 and 97 while finishing.
        /// </summary>
        private bool ExecutarFiacaoAutomaticaEspaco(UIDocument uidoc, Document doc, View view, GraphBuildResult graph, FiacaoEstiloAutomatico estilo, List<Space> spacesSelecionadosPreviamente)
        {
            bool criouAlgum = false;

            if (estilo == FiacaoEstiloAutomatico.Cancelar) return false;

            // Only the ComLeader style turns on leader placement; any other non-cancel style
            // places the annotation directly on the conduit.
            bool usarLeaderAutomatico = estilo == FiacaoEstiloAutomatico.ComLeader;
            // Null spaces are dropped and duplicates are collapsed by element id, keeping the
            // first occurrence, so a space passed twice is processed once.
            List<Space> spacesSelecionados = spacesSelecionadosPreviamente != null
                ? spacesSelecionadosPreviamente
                    .Where(x => x != null)
                    .GroupBy(x => BelravelIdInt(x.Id))
                    .Select(g => g.First())
                    .ToList()
                : new List<Space>();

            if (spacesSelecionados.Count == 0)
            {
                // The progress window is closed before the pick list opens so it does not sit over
                // the dialog; it is reopened only when a selection comes back.
                BelravelProgressClose();
                try
                {
                    spacesSelecionados = EscolherEspacosFiacaoPorLista(
                        doc,
                        view,
                        "BELRAVEL Electric Tools - Fiação Automática",
                        "Escolha um ou mais espaços onde deseja criar as anotações de fiação. Use Ctrl ou Shift para selecionar vários.");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // A user cancel in the list dialog ends the command quietly, with no message
                    // and nothing written.
                    return false;
                }

                if (spacesSelecionados == null || spacesSelecionados.Count == 0) return false;
                BelravelProgressStart("BELRAVEL Electric Tools - Fiação Automática", "Coletando eletrodutos dos espaços...");
            }

            int ignorados = 0;
            int eletrodutosComDados = 0;
            int quantidade = 0;
            List<string[]> diagnosticoGravacaoFiacao = CriarDiagnosticoGravacaoFiacao();
            // The map is keyed by conduit id, so a conduit that lies in several selected spaces is
            // stored once, tied to the first space that reached it in selection order.
            Dictionary<long, Tuple<Element, Space>> eletrodutosNosEspacos = new Dictionary<long, Tuple<Element, Space>>();
            int progressoColeta = 0;

            foreach (Space space in spacesSelecionados)
            {
                progressoColeta++;
                // Maps collection progress onto the 18 to 28 band; with 4 spaces, space 3 gives 18
                // + Math.Round(7.5) = 18 + 8 = 26, because Math.Round rounds halves to even.
                int pColeta = 18 + (int)Math.Round(10.0 * progressoColeta / Math.Max(1, spacesSelecionados.Count));
                BelravelProgressUpdate(pColeta,
                    "Coletando eletrodutos dos espaços",
                    "Espaço " + progressoColeta.ToString(CultureInfo.InvariantCulture) + " de " + spacesSelecionados.Count.ToString(CultureInfo.InvariantCulture) + ".");

                // The space is still counted before this null check, so the "Espaço k de n" text
                // keeps step with the list even when an entry is skipped.
                if (space == null) continue;

                List<Element> eletrodutos = ColetarEletrodutosDoEspaco(doc, view, space);
                if (eletrodutos == null) continue;
                foreach (Element conduit in eletrodutos)
                {
                    if (conduit == null) continue;
                    long idConduit = BelravelIdInt(conduit.Id);
                    if (!eletrodutosNosEspacos.ContainsKey(idConduit))
                        eletrodutosNosEspacos[idConduit] = Tuple.Create(conduit, space);
                }
            }

            int total = eletrodutosNosEspacos.Count;
            if (total == 0)
            {
                BelravelProgressClose();
                BelravelShowCompactMessage("BELRAVEL Electric Tools - Fiação Automática", "Fiação Automática", "Nenhum eletroduto foi encontrado dentro do(s) espaço(s) selecionado(s).", "Fechar");
                return false;
            }

            BelravelProgressUpdate(30, "Eletrodutos encontrados", total.ToString(CultureInfo.InvariantCulture) + " elementos serão processados.");
            int processados = 0;

            foreach (KeyValuePair<long, Tuple<Element, Space>> par in eletrodutosNosEspacos)
            {
                processados++;
                // Processing progress spans 30 to 94; with 10 conduits, the 5th gives 30 +
                // round(32.0) = 62. The window is refreshed on the first item, the last item and
                // every even item, which halves the redraws on long runs.
                int pProc = 30 + (int)Math.Round(64.0 * processados / Math.Max(1, total));
                if (processados == 1 || processados == total || (processados % 2) == 0)
                {
                    BelravelProgressUpdate(pProc,
                        "Processando fiação do espaço",
                        "Eletroduto " + processados.ToString(CultureInfo.InvariantCulture) + " de " + total.ToString(CultureInfo.InvariantCulture) + ".");
                }

                Element conduit = par.Value.Item1;
                Space spaceOrigem = par.Value.Item2;

                try
                {
                    // Technical data is written before the annotation check, so a conduit that
                    // cannot take an annotation still gets its wiring data and still counts toward
                    // eletrodutosComDados.
                    if (GravarLevantamentoFiacaoTecnicaNoEletroduto(doc, graph, conduit, diagnosticoGravacaoFiacao, "Espaço")) eletrodutosComDados++;

                    // A conduit rejected here is skipped without being counted as ignored and
                    // without advancing quantidade.
                    if (!EletrodutoPermiteAnotacaoAutomatica(conduit, view, usarLeaderAutomatico)) continue;

                    XYZ conduitCenter = GetElementCenter(conduit);
                    // quantidade is the running index of annotation attempts. It is passed both to
                    // the point calculation and to the insertion, and it grows after every attempt
                    // that reached insertion, whether that attempt succeeded or not.
                    XYZ pontoDesejado = GetAutomaticAnnotationPointOnConduit(conduit, view, quantidade, usarLeaderAutomatico);
                    if (conduitCenter == null || pontoDesejado == null)
                    {
                        ignorados++;
                        continue;
                    }

                    // The final false argument and the originating space are passed through to the
                    // insertion routine, which returns whether an annotation was actually placed
                    // for this click-free run.
                    bool inseridoNoClick = InserirFiacaoNoEletroduto(doc, view, graph, conduit, conduitCenter, pontoDesejado, usarLeaderAutomatico, quantidade, false, spaceOrigem);

                    if (inseridoNoClick)
                    {
                        criouAlgum = true;
                    }
                    else
                    {
                        ignorados++;
                    }

                    quantidade++;
                }
                catch
                {
                    // Any exception for one conduit is counted as a failure, and the loop moves on
                    // to the next conduit, so one bad element does not abort the batch.
                    ignorados++;
                }
            }

            BelravelProgressUpdate(96, "Finalizando", "Concluindo dados técnicos e preparando o resultado.");

            try
            {
                // The diagnostic of pending items runs over every collected conduit, including
                // those skipped or failed above. Its errors are swallowed so the summary and
                // return value are still produced.
                List<Element> eletrodutosParaDiagnostico = eletrodutosNosEspacos.Values
                    .Where(x => x != null)
                    .Select(x => x.Item1)
                    .Where(x => x != null)
                    .ToList();
                GravarDiagnosticoPendenciasFiacao(doc, view, graph, eletrodutosParaDiagnostico, "Espaço", usarLeaderAutomatico);
            }
            catch { }

            BelravelProgressUpdate(97, "Anotações principais concluídas", "Executando as correções finais do QDC e dos alimentadores.");
            // The summary is stored in a field and not shown here; the progress text says QDC and
            // feeder corrections still run before it is displayed. The failure count mixes points
            // that could not be computed, insertions that returned false and exceptions.
            _belravelMensagemConclusaoAutomaticaPendente =
                "Anotação automática por espaço concluída." +
                "\n\nEspaços selecionados: " + spacesSelecionados.Count.ToString(CultureInfo.InvariantCulture) +
                "\nEletrodutos avaliados: " + total.ToString(CultureInfo.InvariantCulture) +
                "\nEletrodutos com dados técnicos gravados: " + eletrodutosComDados.ToString(CultureInfo.InvariantCulture) +
                "\nFalhas/sem circuito identificado: " + ignorados.ToString(CultureInfo.InvariantCulture);
            // When nothing was drawn but some conduit got technical data, the run still reports
            // success.
            if (!criouAlgum) return eletrodutosComDados > 0;

            return true;
        }

        /// <summary>
        /// Returns the run carriers visible in the view that the membership test assigns to the
        /// space, deduplicated by id and sorted by center Y and then X. Any failure yields whatever
        /// list was built so far, never null.
        /// </summary>
        private List<Element> ColetarEletrodutosDoEspaco(Document doc, View view, Space space)
        {
            List<Element> lista = new List<Element>();

            try
            {
                if (doc == null || view == null || space == null) return lista;

                foreach (Element e in ColetarPortadoresFiacaoDaVista(doc, view))
                {
                    try
                    {
                        // Filtering by IsRunCarrier happens before the space test, so only carrier
                        // elements from the view's collection reach the more costly membership
                        // check.
                        if (e == null || !IsRunCarrier(e)) continue;

                        if (ElementoFiacaoPertenceAoEspacoParaCriar(e, space))
                        {
                            lista.Add(e);
                        }
                    }
                    catch { }
                }

                // Sorting by Y first and then X gives a stable bottom-to-top, then left-to-right
                // order in model coordinates. Elements with no center sort as if at 0. If the sort
                // throws, the unsorted but filtered list is kept, because lista is reassigned only
                // on success.
                lista = lista
                    .GroupBy(e => BelravelIdInt(e.Id))
                    .Select(g => g.First())
                    .OrderBy(e =>
                    {
                        XYZ c = GetElementCenter(e);
                        return c == null ? 0.0 : c.Y;
                    })
                    .ThenBy(e =>
                    {
                        XYZ c = GetElementCenter(e);
                        return c == null ? 0.0 : c.X;
                    })
                    .ToList();
            }
            catch { }

            return lista;
        }

        /// <summary>
        /// Tests the point as given first; if that fails, it retries with Z moved to the middle of
        /// the space's model bounding box, so only the plan position must fall inside. For example,
        /// with a box from Z 0 to 10 the retry uses Z 5. Null inputs or any exception give false.
        /// </summary>
        internal static bool PontoEstaNoEspaco(Space space, XYZ ponto)
        {
            try
            {
                if (space == null || ponto == null) return false;

                if (space.IsPointInSpace(ponto)) return true;

                BoundingBoxXYZ bb = null;
                try { bb = space.get_BoundingBox(null); } catch { bb = null; }

                if (bb != null)
                {
                    double z = (bb.Min.Z + bb.Max.Z) / 2.0;
                    XYZ candidate = new XYZ(ponto.X, ponto.Y, z);
                    if (space.IsPointInSpace(candidate)) return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Without a leader, the point is the conduit center itself. With a leader, it is shifted
        /// to the view's right by AUTO_COM_LEADER_DIREITA_MM and up by 300 mm, both converted to
        /// feet. In both cases Z is replaced by the view origin's Z so the point lies on the view
        /// plane. Returns null when the conduit, view or center is missing, or on any error.
        /// </summary>
        private XYZ GetAutomaticAnnotationPointOnConduit(Element conduit, View view, int index, bool usarLeaderAutomatico)
        {
            try
            {
                if (conduit == null || view == null) return null;

                XYZ center = GetElementCenter(conduit);
                if (center == null) return null;

                XYZ viewRight = GetViewRightDirection2D(view);
                XYZ viewUp = GetViewUpDirection2D(view);

                if (!usarLeaderAutomatico)
                {
                    return new XYZ(center.X, center.Y, view.Origin.Z);
                }

                XYZ anchor = center
                    + (viewRight * MmToFeet(AUTO_COM_LEADER_DIREITA_MM))
                    + (viewUp * MmToFeet(300.0));

                return new XYZ(anchor.X, anchor.Y, view.Origin.Z);
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// For curve-based elements, this returns the curve's parametric midpoint. Otherwise it
        /// returns the midpoint of the two connectors farthest apart. For example, connectors at
        /// (0,0,0), (10,0,0) and (5,2,0) give (5,0,0). A single connector is returned as is, and
        /// none gives null.
        /// </summary>
        private XYZ GetRunCarrierAnnotationCenter(Element e)
        {
            try
            {
                if (e == null) return null;

                if (e.Location is LocationCurve lc && lc.Curve != null)
                {
                    return lc.Curve.Evaluate(0.5, true);
                }

                List<XYZ> pontos = new List<XYZ>();
                foreach (Connector c in GetConnectorList(e))
                {
                    try
                    {
                        XYZ p;
                        if (TryGetConnectorPointSafe(c, out p) && p != null)
                            pontos.Add(p);
                    }
                    catch { }
                }

                // The pairwise search is quadratic in connector count, which stays small for
                // fittings and conduits. Starting melhorDist at -1 lets even two coincident
                // connectors form a pair.
                if (pontos.Count >= 2)
                {
                    XYZ melhoP1 = null;
                    XYZ melhoP2 = null;
                    double melhorDist = -1.0;

                    for (int i = 0; i < pontos.Count; i++)
                    {
                        for (int j = i + 1; j < pontos.Count; j++)
                        {
                            try
                            {
                                double dist = pontos[i].DistanceTo(pontos[j]);
                                if (dist > melhorDist)
                                {
                                    melhorDist = dist;
                                    melhoP1 = pontos[i];
                                    melhoP2 = pontos[j];
                                }
                            }
                            catch { }
                        }
                    }

                    if (melhoP1 != null && melhoP2 != null)
                        return new XYZ(
                            (melhoP1.X + melhoP2.X) / 2.0,
                            (melhoP1.Y + melhoP2.Y) / 2.0,
                            (melhoP1.Z + melhoP2.Z) / 2.0);
                }

                if (pontos.Count == 1)
                    return pontos[0];
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Like the center search, this picks the connector pair farthest apart, but it measures
        /// only XY distance. It returns the normalized direction from the first to the second point
        /// of that pair, or null when fewer than two connectors exist or the pair is nearly
        /// coincident in plan.
        /// </summary>
        private XYZ GetRunCarrierDirectionByConnectors2D(Element e)
        {
            try
            {
                if (e == null) return null;

                List<XYZ> pontos = new List<XYZ>();
                foreach (Connector c in GetConnectorList(e))
                {
                    try
                    {
                        XYZ p;
                        if (TryGetConnectorPointSafe(c, out p) && p != null)
                            pontos.Add(p);
                    }
                    catch { }
                }

                if (pontos.Count < 2) return null;

                XYZ melhoP1 = null;
                XYZ melhoP2 = null;
                double melhorDist = -1.0;

                for (int i = 0; i < pontos.Count; i++)
                {
                    for (int j = i + 1; j < pontos.Count; j++)
                    {
                        try
                        {
                            // Z is zeroed before measuring so a riser's vertical extent does not
                            // win over its plan extent.
                            XYZ diff = new XYZ(pontos[j].X - pontos[i].X, pontos[j].Y - pontos[i].Y, 0.0);
                            double dist = diff.GetLength();
                            if (dist > melhorDist)
                            {
                                melhorDist = dist;
                                melhoP1 = pontos[i];
                                melhoP2 = pontos[j];
                            }
                        }
                        catch { }
                    }
                }

                if (melhoP1 != null && melhoP2 != null)
                {
                    XYZ d = new XYZ(melhoP2.X - melhoP1.X, melhoP2.Y - melhoP1.Y, 0.0);
                    if (d.GetLength() > 0.0001) return d.Normalize();
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// The location curve's end-to-end direction in plan is tried first, then the
        /// connector-based direction. A conduit that runs vertically, with both ends at the same
        /// XY, usually falls through both checks and gets BasisX. The result is never null.
        /// </summary>
        private XYZ GetConduitDirection2D(Element conduit)
        {
            try
            {
                if (conduit?.Location is LocationCurve lc && lc.Curve != null)
                {
                    XYZ p0 = lc.Curve.GetEndPoint(0);
                    XYZ p1 = lc.Curve.GetEndPoint(1);
                    XYZ d = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0.0);
                    if (d.GetLength() > 0.0001) return d.Normalize();
                }

                XYZ d2 = GetRunCarrierDirectionByConnectors2D(conduit);
                if (d2 != null && d2.GetLength() > 0.0001) return d2.Normalize();
            }
            catch { }

            return XYZ.BasisX;
        }


        /// <summary>
        /// Chooses the view axis the direction is closest to and flips the direction so it points
        /// along that axis's positive side. For example, with right = X and up = Y, (-0.2, -0.98)
        /// is mostly along up with a negative dot, so it becomes (0.2, 0.98). A missing or flat
        /// direction falls back to the view right, or to BasisX.
        /// </summary>
        private XYZ OrientDirectionToViewPositive(XYZ direction, XYZ viewRight, XYZ viewUp)
        {
            try
            {
                if (direction == null || direction.GetLength() < 0.0001)
                    return viewRight != null ? viewRight : XYZ.BasisX;

                XYZ d = new XYZ(direction.X, direction.Y, 0.0);
                if (d.GetLength() < 0.0001)
                    return viewRight != null ? viewRight : XYZ.BasisX;

                d = d.Normalize();

                XYZ r = viewRight != null && viewRight.GetLength() > 0.0001
                    ? new XYZ(viewRight.X, viewRight.Y, 0.0).Normalize()
                    : XYZ.BasisX;

                XYZ u = viewUp != null && viewUp.GetLength() > 0.0001
                    ? new XYZ(viewUp.X, viewUp.Y, 0.0).Normalize()
                    : XYZ.BasisY;

                double dotR = d.DotProduct(r);
                double dotU = d.DotProduct(u);

                // Quando o eletroduto é aproximadamente vertical na vista,
                // ele deve ficar sempre indo para cima, nunca para baixo.
                if (Math.Abs(dotR) >= Math.Abs(dotU))
                {
                    if (dotR < 0)
                        d = d.Negate();
                }
                else
                {
                    if (dotU < 0)
                        d = d.Negate();
                }

                return d;
            }
            catch
            {
                // On an exception the input is returned unchanged, which may still have a Z
                // component or be unnormalized.
                return direction;
            }
        }
        /// <summary>
        /// Flattens the view's RightDirection into plan and normalizes it. When it is missing, or
        /// becomes zero after flattening, BasisX is returned instead.
        /// </summary>
        private XYZ GetViewRightDirection2D(View view)
        {
            try
            {
                XYZ dir = null;

                try { dir = view?.RightDirection; }
                catch { dir = null; }

                if (dir == null || dir.GetLength() < 0.0001) dir = XYZ.BasisX;
                dir = new XYZ(dir.X, dir.Y, 0.0);
                if (dir.GetLength() < 0.0001) dir = XYZ.BasisX;

                return dir.Normalize();
            }
            catch
            {
                return XYZ.BasisX;
            }
        }

        /// <summary>
        /// Same flattening for UpDirection. In views whose up vector points along Z, flattening
        /// leaves a zero vector, so BasisY is returned.
        /// </summary>
        private XYZ GetViewUpDirection2D(View view)
        {
            try
            {
                XYZ dir = null;

                try { dir = view?.UpDirection; }
                catch { dir = null; }

                if (dir == null || dir.GetLength() < 0.0001) dir = XYZ.BasisY;
                dir = new XYZ(dir.X, dir.Y, 0.0);
                if (dir.GetLength() < 0.0001) dir = XYZ.BasisY;

                return dir.Normalize();
            }
            catch
            {
                return XYZ.BasisY;
            }
        }

        /// <summary>
        /// A conduit counts as diagonal only when it is more than about 2 degrees away from both
        /// view axes. Sin(2 degrees) is about 0.0349, so a run 1 degree off the right axis has |dot
        /// with up| of about 0.0175 and is treated as horizontal, while a 45 degree run has both
        /// dots near 0.707 and is diagonal. A missing direction or an error gives false.
        /// </summary>
        private bool IsConduitDiagonalInView(Element conduit, View view)
        {
            try
            {
                XYZ conduitDir = GetConduitDirection2D(conduit);
                if (conduitDir == null || conduitDir.GetLength() < 0.0001) return false;

                XYZ right = GetViewRightDirection2D(view);
                XYZ up = GetViewUpDirection2D(view);

                // Eletrodutos diagonais aproximadamente vertical/horizontal NA VISTA
                // são tratados como horizontais/verticais para anotação.
                conduitDir = OrientDirectionToReadableHorizontal(conduitDir, right);

                double dotRight = Math.Abs(conduitDir.DotProduct(right));
                double dotUp = Math.Abs(conduitDir.DotProduct(up));
                double tolerancia = Math.Sin(2.0 * Math.PI / 180.0);

                bool quaseHorizontal = dotUp <= tolerancia;
                bool quaseVertical = dotRight <= tolerancia;

                return !quaseHorizontal && !quaseVertical;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flips the flattened direction so it never points against the view's right axis, which
        /// keeps angles derived from it in the readable left-to-right half. A perpendicular
        /// direction, with dot 0, is left as it is.
        /// </summary>
        private XYZ OrientDirectionToReadableHorizontal(XYZ direction, XYZ viewRight)
        {
            try
            {
                if (direction == null || direction.GetLength() < 0.0001)
                    return viewRight != null ? viewRight : XYZ.BasisX;

                XYZ d = new XYZ(direction.X, direction.Y, 0.0);
                if (d.GetLength() < 0.0001)
                    return viewRight != null ? viewRight : XYZ.BasisX;

                d = d.Normalize();

                XYZ r = viewRight != null && viewRight.GetLength() > 0.0001
                    ? new XYZ(viewRight.X, viewRight.Y, 0.0).Normalize()
                    : XYZ.BasisX;

                if (d.DotProduct(r) < 0)
                    d = d.Negate();

                return d;
            }
            catch
            {
                return direction;
            }
        }

        /// <summary>
        /// Rotates a placed annotation to the conduit's angle in the view and then moves it so its
        /// location point lands on the target center. It issues a Regenerate after each transform
        /// so the next read of the location sees the new state. Nearly horizontal runs, within
        /// about 3 degrees of the view's horizontal, return before any rotation or move.
        /// </summary>
        private void AjustarAnotacaoSemLeaderPorEletroduto(Document doc, FamilyInstance fi, View view, Element conduit, XYZ pontoDesejadoCentro)
        {
            try
            {
                if (doc == null || fi == null || view == null || conduit == null || pontoDesejadoCentro == null) return;

                // If the conduit has no usable direction, the view's right axis stands in, which
                // leads to the horizontal early exit below.
                XYZ dir = GetConduitDirection2D(conduit);
                if (dir == null || dir.GetLength() < 0.0001)
                    dir = GetViewRightDirection2D(view);

                if (dir == null || dir.GetLength() < 0.0001) return;
                dir = OrientDirectionToReadableHorizontal(dir, GetViewRightDirection2D(view));

                LocationPoint lp;

                // Linhas horizontais e quase horizontais ficam sem giro.
                // O bloco da anotação já nasce horizontal e apenas será deslocado até o ponto do eletroduto.
                try
                {
                    XYZ viewUp = GetViewUpDirection2D(view);
                    XYZ dirPlano = new XYZ(dir.X, dir.Y, 0.0);

                    if (viewUp != null && viewUp.GetLength() > 0.0001 && dirPlano.GetLength() > 0.0001)
                    {
                        XYZ upPlano = new XYZ(viewUp.X, viewUp.Y, 0.0).Normalize();
                        XYZ dirNorm = dirPlano.Normalize();
                        double tolerancia = Math.Sin(3.0 * Math.PI / 180.0);
                        if (Math.Abs(dirNorm.DotProduct(upPlano)) <= tolerancia)
                        {
                            BelravelDiagSemLeaderMove("02_HORIZONTAL_EXATO_SEM_MOVE", doc, view, conduit, fi, pontoDesejadoCentro, "", "Horizontal exato: nao mover, pois MoveElement duplicava o deslocamento");
                            return;
                        }
                    }
                }
                catch { }


                // The location is read only after the horizontal check, so elements without a
                // point location are dropped here, after the diagnostic for horizontal runs has
                // already been written.
                lp = fi.Location as LocationPoint;
                if (lp == null || lp.Point == null) return;
                BelravelDiagSemLeaderMove("02_ENTROU_AJUSTE", doc, view, conduit, fi, pontoDesejadoCentro, "", "Entrou no ajuste");

                // Para eletrodutos diagonais, o texto também precisa seguir a inclinação da tubulação.
                // Nas linhas verticais e horizontais quase alinhadas, continua sem giro.
                double targetAngle = Math.Atan2(dir.Y, dir.X);
                try
                {
                    XYZ viewRight2 = GetViewRightDirection2D(view);
                    XYZ viewUp2 = GetViewUpDirection2D(view);

                    if (viewRight2 != null && viewRight2.GetLength() > 0.0001 && viewUp2 != null && viewUp2.GetLength() > 0.0001)
                    {
                        XYZ conduitDir2 = new XYZ(dir.X, dir.Y, 0.0).Normalize();
                        XYZ right2 = new XYZ(viewRight2.X, viewRight2.Y, 0.0).Normalize();
                        XYZ up2 = new XYZ(viewUp2.X, viewUp2.Y, 0.0).Normalize();

                        double tol2 = Math.Sin(3.0 * Math.PI / 180.0);
                        bool quaseHorizontal = Math.Abs(conduitDir2.DotProduct(right2)) <= tol2;

                        if (quaseHorizontal)
                            targetAngle = Math.Atan2(up2.Y, up2.X);
                        else
                            targetAngle = Math.Atan2(dir.Y, dir.X);
                    }
                }
                catch { }

                double currentAngle = 0.0;
                try { currentAngle = lp.Rotation; } catch { currentAngle = 0.0; }

                // The difference is wrapped into the range from -π to π so the rotation takes the
                // short way round. For example, a target of π/2 and a current angle of -3π/4 give
                // 5π/4, which wraps to -3π/4.
                double angleDelta = targetAngle - currentAngle;

                while (angleDelta > Math.PI) angleDelta -= Math.PI * 2.0;
                while (angleDelta < -Math.PI) angleDelta += Math.PI * 2.0;

                // Rotation happens about an axis through the instance's own location point, along
                // the view direction, so the element turns in the view plane without shifting its
                // insertion point.
                if (Math.Abs(angleDelta) > 0.0001)
                {
                    XYZ axisDirection = null;
                    try { axisDirection = view.ViewDirection; } catch { axisDirection = XYZ.BasisZ; }
                    if (axisDirection == null || axisDirection.GetLength() < 0.0001) axisDirection = XYZ.BasisZ;

                    Line axis = Line.CreateBound(lp.Point, lp.Point + axisDirection.Normalize());
                    ElementTransformUtils.RotateElement(doc, fi.Id, axis, angleDelta);
                    doc.Regenerate();
                }

                // The location is read again after rotating, because the element has been
                // regenerated and its stored point may no longer be current.
                lp = fi.Location as LocationPoint;
                if (lp != null && lp.Point != null)
                {
                    XYZ atual = lp.Point;
                    // Only the XY offset is applied, so the annotation keeps its own elevation
                    // while being slid onto the conduit's plan position.
                    XYZ delta = new XYZ(pontoDesejadoCentro.X - atual.X, pontoDesejadoCentro.Y - atual.Y, 0.0);
                    if (delta.GetLength() > 0.0001)
                    {
                        BelravelDiagSemLeaderMove("04_ANTES_MOVE", doc, view, conduit, fi, pontoDesejadoCentro, "", "Antes MoveElement");
                        ElementTransformUtils.MoveElement(doc, fi.Id, delta);
                        doc.Regenerate();
                        BelravelDiagSemLeaderMove("05_APOS_MOVE", doc, view, conduit, fi, pontoDesejadoCentro, "", "Apos MoveElement");
                    }
                    else
                    {
                        BelravelDiagSemLeaderMove("04_SEM_MOVE", doc, view, conduit, fi, pontoDesejadoCentro, "", "Deslocamento menor que tolerancia");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries the view-specific bounding box first, then the model box. It returns the box
        /// center, or null when neither box is available.
        /// </summary>
        private XYZ GetElementBoundingBoxCenterInView(Element element, View view)
        {
            try
            {
                if (element == null) return null;

                BoundingBoxXYZ bb = null;

                try { bb = view != null ? element.get_BoundingBox(view) : null; }
                catch { bb = null; }

                if (bb == null)
                {
                    try { bb = element.get_BoundingBox(null); }
                    catch { bb = null; }
                }

                if (bb == null || bb.Min == null || bb.Max == null) return null;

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
        /// Returns false, meaning annotate, only for the category id marked below as real conduit.
        /// Every other element returns true, including a null element and any failure, whether or
        /// not a fitting keyword matched.
        /// </summary>
        private bool EletrodutoEhCurvaOuConexaoDeEletroduto(Element e)
        {
            try
            {
                if (e == null) return true;

                // A missing category gives -1 and an empty name, so such elements fall to the
                // final true.
                int catId = e.Category != null ? BelravelIdInt(e.Category.Id) : -1;
                string catName = "";
                try { catName = e.Category != null ? SafeString(e.Category.Name).ToUpperInvariant() : ""; } catch { catName = ""; }

                // Eletroduto real.
                if (catId == -2008132) return false;

                // Conexões, cotovelos, uniões e luvas de eletroduto não devem ser anotadas.
                if (catId == -2008128) return true;
                if (catName.Contains("CONEX") || catName.Contains("CONDUIT FITTING") ||
                    catName.Contains("FITTING") || catName.Contains("CURVA") || catName.Contains("COTOVELO"))
                    return true;

                // Famílias anotação/genéricas de conexão que algumas vezes entram como FamilyInstance.
                if (e is FamilyInstance fi)
                {
                    string famName = "";
                    string typeName = "";
                    try { famName = fi.Symbol != null ? SafeString(fi.Symbol.FamilyName) : ""; } catch { famName = ""; }
                    try { typeName = fi.Symbol != null ? SafeString(fi.Symbol.Name) : ""; } catch { typeName = ""; }
                    // Family, type and instance names are joined and upper-cased so a keyword
                    // anywhere in them is matched without regard to case.
                    string all = (famName + " " + typeName + " " + SafeString(e.Name)).ToUpperInvariant();

                    if (all.Contains("CURVA") || all.Contains("COTOVELO") || all.Contains("ELBOW") ||
                        all.Contains("BEND") || all.Contains("CONEXAO") || all.Contains("CONEXÃO") ||
                        all.Contains("FITTING") || all.Contains("LUVA"))
                    {
                        return true;
                    }
                }

                // Se nem foi possível ler a categoria, prefere ignorar em vez de anotar lixo.
                return true;
            }
            catch
            {
                return true;
            }
        }
    }
}
