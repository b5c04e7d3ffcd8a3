/*
 * Completes feeder annotations on the wiring carriers of a view, picks control-to-light routes
 * through the wiring graph, and can log CSV diagnostics. The MED-QDC pass gathers the view's
 * carriers, resolves one feeder summary per segment and passes it to the visual-tag builder inside
 * a single transaction. It shares a per-run set of annotated element ids with the other annotation
 * passes, and in text-only mode it skips segments already in that set. Route selection takes the
 * owners of the control's feed path, runs a shortest-path search for every control/light node pair
 * and caches the winner in a per-instance dictionary. Conductor de-duplication changes summaries
 * in place. The two logging methods write only when the diagnostic flag is on, and they swallow
 * every failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Color = Autodesk.Revit.DB.Color;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Places a feeder annotation on each eligible carrier in the view and returns how many
        /// were created. The style Cancelar, or any null argument, returns 0 without opening a
        /// transaction.
        /// </summary>
        private int BelravelV308CompletarTagsVisuaisAlimentadoresMedQdc(
            Document doc,
            View view,
            GraphBuildResult graph,
            FiacaoEstiloAutomatico estilo)
        {
            int criadas = 0;

            try
            {
                if (doc == null || view == null || graph == null ||
                    estilo == FiacaoEstiloAutomatico.Cancelar)
                    return 0;

                // Only ComLeader selects leader mode; every other style that gets past the guard
                // takes the text-only branch.
                bool usarLeader = estilo == FiacaoEstiloAutomatico.ComLeader;

                // Bends and conduit fittings are dropped, so only runs get a tag. Ordering by
                // integer id makes the placement order the same between runs on the same model.
                List<Element> portadores = ColetarPortadoresFiacaoDaVista(doc, view)
                    .Where(e => e != null && !EletrodutoEhCurvaOuConexaoDeEletroduto(e))
                    .OrderBy(e => BelravelIdInt(e.Id))
                    .ToList();

                if (portadores.Count == 0)
                    return 0;

                // All annotations of this pass share one transaction. If an exception escapes
                // before Commit, disposing the started transaction discards every change made by
                // the pass.
                using (Transaction t = new Transaction(doc, "BELRAVEL - Completar tags MED-QDC"))
                {
                    t.Start();

                    foreach (Element eletroduto in portadores)
                    {
                        try
                        {
                            if (eletroduto == null)
                                continue;

                            // A non-positive value cannot be tracked in the per-run id set, so
                            // such a segment is skipped.
                            long idInt = BelravelIdInt(eletroduto.Id);
                            if (idInt <= 0)
                                continue;

                            // No modo Somente Texto, o comando anterior pode já ter colocado
                            // o alimentador correto neste trecho a partir das rotas 8B/8C.
                            // Não substituir esse texto pelo fallback MED-QDC.
                            if (!usarLeader && _belravelV308AnotacoesCriadasNestaExecucao.Contains(idInt))
                                continue;

                            // The mode is passed in, so eligibility is judged for the current view
                            // and annotation mode together.
                            if (!EletrodutoPermiteAnotacaoAutomatica(eletroduto, view, usarLeader))
                                continue;

                            ConductorSummary alimentador = null;
                            // A segment is annotated only when a MED-QDC feeder summary can be
                            // resolved for it from the graph. A false return or a null summary
                            // skips the segment.
                            if (!BelravelV311TentarObterResumoAlimentadorMedQdcDoTrecho(
                                    doc,
                                    graph,
                                    eletroduto,
                                    out alimentador) ||
                                alimentador == null)
                            {
                                continue;
                            }

                            // A one-item list makes the builder's stacking offset zero in both
                            // modes, so the head lands exactly on the base point.
                            var summaries = new List<ConductorSummary> { alimentador };

                            // The element center is the picked point used later for the leader
                            // attachment. The base point is the automatic annotation spot for slot
                            // 0 in the current mode. If either one is null, the segment is
                            // skipped.
                            XYZ pickedPoint = GetElementCenter(eletroduto);
                            XYZ basePoint = GetAutomaticAnnotationPointOnConduit(
                                eletroduto,
                                view,
                                0,
                                usarLeader);

                            if (pickedPoint == null || basePoint == null)
                                continue;

                            if (usarLeader)
                            {
                                // Sem-Texto + Leader: deixar as anotações dos comandos de controle intactas
                                // e criar a anotação do alimentador apenas em subtransação.
                                using (SubTransaction st = new SubTransaction(doc))
                                {
                                    st.Start();

                                    // The segment's previous wiring annotations are removed inside
                                    // the subtransaction. If creation fails, the rollback also
                                    // restores what was removed, so the old annotations survive.
                                    BelravelV328RemoverAnotacoesFiacaoDoTrecho(doc, view, eletroduto);

                                    bool ok = BelravelV308CriarTagVisualPorStorage(
                                        doc,
                                        view,
                                        eletroduto,
                                        pickedPoint,
                                        basePoint,
                                        true,
                                        summaries);

                                    if (ok)
                                    {
                                        st.Commit();
                                        // The id goes into the per-run set shared with the other
                                        // annotation passes, and only after the subtransaction has
                                        // committed.
                                        _belravelV308AnotacoesCriadasNestaExecucao.Add(idInt);
                                        criadas++;
                                    }
                                    else
                                    {
                                        st.RollBack();
                                    }
                                }

                                continue;
                            }

                            // Text-only mode removes nothing and creates directly in the outer
                            // transaction, so any annotations already on the segment are kept.
                            bool criou = BelravelV308CriarTagVisualPorStorage(
                                doc,
                                view,
                                eletroduto,
                                pickedPoint,
                                basePoint,
                                false,
                                summaries);

                            if (criou)
                            {
                                _belravelV308AnotacoesCriadasNestaExecucao.Add(idInt);
                                criadas++;
                            }
                        }
                        catch
                        {
                            // motivo: uma tag MED-QDC não deve impedir as demais tags do comando 0
                        }
                    }

                    t.Commit();
                }
            }
            catch
            {
            }

            // The count covers only segments for which the builder reported success.
            return criadas;
        }

        /// <summary>
        /// Creates one annotation per conductor summary and reports whether at least one was
        /// placed. The document must already be modifiable, so the caller owns the transaction.
        /// Text-only mode places free annotation instances spread along the conduit. Leader mode
        /// gives the first summary an IndependentTag with a leader and places the remaining
        /// summaries as plain instances to its right.
        /// </summary>
        private bool BelravelV308CriarTagVisualPorStorage(
            Document doc,
            View view,
            Element eletroduto,
            XYZ pickedPointOnConduit,
            XYZ basePoint,
            bool usarLeader,
            List<ConductorSummary> summaries)
        {
            bool criouAlgo = false;

            try
            {
                if (doc == null || view == null || eletroduto == null ||
                    pickedPointOnConduit == null || basePoint == null ||
                    summaries == null || summaries.Count == 0 ||
                    !doc.IsModifiable)
                    return false;

                // Every spacing value is multiplied by the view's annotation scale factor, so
                // spacing follows the view's annotation scale.
                double annotationScale = GetAnnotationScaleFactor(view);
                double stepX = STACK_STEP_X_FT * annotationScale;
                double elbowXOffset = 0.5 * annotationScale;
                double leaderPullbackFt = LEADER_END_PULLBACK_FT * annotationScale;
                double linhaSecundariaOffsetFt = 0.0 * annotationScale;

                // One reference to the conduit element is used for the tag of the first summary.
                Reference conduitRef = new Reference(eletroduto);

                for (int i = 0; i < summaries.Count; i++)
                {
                    var s = summaries[i];
                    if (s == null)
                        continue;

                    // The trimmed label and the summary decide which annotation type is looked up
                    // or loaded. A summary whose type cannot be obtained is skipped.
                    string label = SafeString(s.DisplayLabel).Trim();
                    string typeName = BuildTypeNameFromLabelAndSummary(label, s);

                    FamilySymbol target = GetOrLoadTargetAnnotationSymbol(doc, typeName);
                    if (target == null)
                        continue;

                    // The writable symbol, not the loaded target, is what gets placed. It receives
                    // the conduit id and the summary index, and a null result skips the summary.
                    FamilySymbol writable = EnsureWritableAnnotationSymbol(
                        doc,
                        target,
                        typeName,
                        s,
                        label,
                        BelravelIdInt(eletroduto.Id),
                        i);

                    if (writable == null)
                        continue;

                    ForceArrowheadOnType(doc, writable);

                    // A symbol must be active before instances are created from it. Regenerating
                    // right after activation makes the activation take effect before placement.
                    if (!writable.IsActive)
                    {
                        writable.Activate();
                        doc.Regenerate();
                    }

                    // Parameters are written on the type here and again on each created instance
                    // or tag below.
                    SetBestParameters(writable, s);

                    XYZ headPosition = null;

                    if (!usarLeader)
                    {
                        // Text-only mode runs the labels along the conduit. A missing direction,
                        // or one shorter than 0.0001, falls back to the view's right direction,
                        // and the result then goes through the readable-orientation helper.
                        XYZ direction = GetConduitDirection2D(eletroduto);

                        if (direction == null || direction.GetLength() < 0.0001)
                            direction = GetViewRightDirection2D(view);

                        direction = OrientDirectionToReadableHorizontal(direction, GetViewRightDirection2D(view));

                        // Offsets are centered on the base point. With 3 summaries, indexes 0, 1
                        // and 2 give -stepX, 0 and +stepX; with 1 summary the offset is 0.
                        double offset = (i - ((summaries.Count - 1) / 2.0)) * stepX;

                        headPosition = new XYZ(
                            basePoint.X + direction.X * offset,
                            basePoint.Y + direction.Y * offset,
                            basePoint.Z);

                        // The view overload creates an annotation instance in the view that is not
                        // a tag of the conduit, so the conduit-based adjustment helper positions
                        // it afterwards.
                        FamilyInstance fi = doc.Create.NewFamilyInstance(headPosition, writable, view);

                        if (fi != null)
                        {
                            SetBestParameters(fi, s);
                            AjustarAnotacaoSemLeaderPorEletroduto(doc, fi, view, eletroduto, headPosition);
                            criouAlgo = true;
                        }

                        continue;
                    }

                    // In leader mode, heads step along model X from the base point rather than
                    // along the conduit. For example, if stepX were 2, three summaries would sit
                    // at X offsets 0, 2 and 4.
                    headPosition = new XYZ(
                        basePoint.X + (i * stepX),
                        basePoint.Y,
                        basePoint.Z);

                    // Only the first summary gets a real tag carrying the leader; later summaries
                    // become plain instances beside it.
                    if (i == 0)
                    {
                        IndependentTag tag = null;

                        try
                        {
                            // The tag is created in multi-category mode with a leader. Any failure
                            // here leaves tag null, and the summary then produces nothing.
                            tag = IndependentTag.Create(
                                doc,
                                view.Id,
                                conduitRef,
                                true,
                                TagMode.TM_ADDBY_MULTICATEGORY,
                                TagOrientation.Horizontal,
                                headPosition);
                        }
                        catch
                        {
                            tag = null;
                        }

                        if (tag != null)
                        {
                            try
                            {
                                // The tag is switched to the writable type only if Create chose a
                                // different one. If the switch fails, the tag keeps the type
                                // Create gave it.
                                if (tag.GetTypeId() != writable.Id)
                                    tag.ChangeTypeId(writable.Id);
                            }
                            catch { }

                            try { tag.TagOrientation = TagOrientation.Horizontal; } catch { }
                            try { tag.HasLeader = true; } catch { }
                            // A Free end condition lets the leader end be set to an arbitrary
                            // point, which the SetLeaderEnd call below relies on.
                            try { tag.LeaderEndCondition = LeaderEndCondition.Free; } catch { }

                            SetBestParameters(tag, s);

                            // The head is re-applied after the type change and the parameter
                            // writes, and then the tag is forced horizontal in the view.
                            try { tag.TagHeadPosition = headPosition; } catch { }
                            ForcarTagHorizontalNaVista(doc, tag, view);

                            try
                            {
                                // Leader elbow and end are set per tagged reference, so the tag's
                                // first reference is used. Without a reference, the leader keeps
                                // its default shape.
                                Reference taggedRef = tag.GetTaggedReferences().FirstOrDefault();

                                if (taggedRef != null)
                                {
                                    // The attach point on the conduit is pulled back by the scaled
                                    // pullback distance, then moved a further 0.03 toward the
                                    // head. When head and attach coincide within 0.0001, that
                                    // nudge is skipped.
                                    XYZ attach = GetLeaderAttachPointOnConduit(eletroduto, pickedPointOnConduit, view, leaderPullbackFt);

                                    XYZ direction = headPosition - attach;
                                    if (direction.GetLength() > 0.0001)
                                    {
                                        direction = direction.Normalize();
                                        attach = attach + (direction * 0.03);
                                    }

                                    // When the head is at or to the right of the attach point, the
                                    // elbow sits elbowXOffset left of the first label; otherwise
                                    // it sits elbowXOffset right of the last label. Example with
                                    // scale 1, basePoint.X 10 and two summaries of step d: the
                                    // right-going case gives X 9.5, the left-going case gives 10 +
                                    // d + 0.5.
                                    double elbowDir = headPosition.X >= attach.X ? 1.0 : -1.0;

                                    double textEndX = (summaries.Count - 1) * stepX;

                                    // The elbow takes the head's Y, so the elbow-to-head segment
                                    // is horizontal; its Z comes from the view origin.
                                    XYZ elbow = new XYZ(
                                        elbowDir > 0
                                            ? basePoint.X - elbowXOffset
                                            : basePoint.X + textEndX + elbowXOffset,
                                        headPosition.Y + linhaSecundariaOffsetFt,
                                        view.Origin.Z);

                                    // The elbow is set before the end, and horizontal orientation
                                    // is re-applied after the leader edits.
                                    tag.SetLeaderElbow(taggedRef, elbow);
                                    tag.SetLeaderEnd(taggedRef, attach);
                                    ForcarTagHorizontalNaVista(doc, tag, view);
                                }
                            }
                            catch
                            {
                            }

                            // The tag counts as created even when the leader adjustment above
                            // failed.
                            criouAlgo = true;
                        }

                        continue;
                    }

                    // In leader mode, the second and later summaries become plain instances with
                    // no leader, forced horizontal.
                    FamilyInstance fi2 = doc.Create.NewFamilyInstance(headPosition, writable, view);

                    if (fi2 != null)
                    {
                        SetBestParameters(fi2, s);
                        ForcarAnotacaoHorizontalNaVista(doc, fi2, view);
                        criouAlgo = true;
                    }
                }

                return criouAlgo;
            }
            catch
            {
                // Any exception returns false, but items placed earlier in the loop remain in the
                // open transaction. The leader-mode caller discards them by rolling back its
                // subtransaction.
                return false;
            }
        }

        /// <summary>
        /// When a letter-suffixed label shares its base circuit with a plain label in the same
        /// list, this clears the power conductors of the letter-suffixed summary. Summaries are
        /// changed in place and the same list is returned. A null list becomes a new empty list,
        /// and a list with fewer than two items is returned unchanged.
        /// </summary>
        private List<ConductorSummary> BelravelV326RemoverCondutoresBaseDuplicadosNosComandos(
            List<ConductorSummary> summaries)
        {
            try
            {
                if (summaries == null || summaries.Count < 2)
                    return summaries ?? new List<ConductorSummary>();

                // Collects the base circuits of labels without a letter suffix, compared ignoring
                // case. If there are none, no summary can match, and the list is returned
                // untouched.
                var basesSemLetra = new HashSet<string>(
                    summaries
                        .Where(s => s != null &&
                                    !string.IsNullOrWhiteSpace(s.DisplayLabel) &&
                                    !HasLetterSuffix(SafeString(s.DisplayLabel).Trim()))
                        .Select(s => ExtractBaseCircuit(SafeString(s.DisplayLabel).Trim()))
                        .Where(x => !string.IsNullOrWhiteSpace(x)),
                    StringComparer.OrdinalIgnoreCase);

                if (basesSemLetra.Count == 0)
                    return summaries;

                foreach (var s in summaries)
                {
                    try
                    {
                        if (s == null)
                            continue;

                        string label = SafeString(s.DisplayLabel).Trim();
                        if (string.IsNullOrWhiteSpace(label) || !HasLetterSuffix(label))
                            continue;

                        // Only letter-suffixed summaries whose base circuit is in that set are
                        // candidates.
                        string baseCircuit = ExtractBaseCircuit(label);
                        if (string.IsNullOrWhiteSpace(baseCircuit) ||
                            !basesSemLetra.Contains(baseCircuit))
                        {
                            continue;
                        }

                        // Só remove quando existe fio de retorno ou paralelo.
                        if (s.Return <= 0 && s.Parallel <= 0)
                            continue;

                        // Hot, neutral and ground are zeroed, and the ground size and explicit
                        // phases are cleared, while the return and parallel counts are kept.
                        // Parallel per phase is reset to 1, and letter-based command phase
                        // preference is turned off.
                        s.Hot = 0;
                        s.Neutral = 0;
                        s.Ground = 0;
                        s.GroundCableSize = string.Empty;
                        s.FasesExplicitas = string.Empty;
                        s.PowerParallelPerPhase = 1;
                        s.PreferirFaseComandoPorLetra = false;
                    }
                    catch
                    {
                    }
                }

                return summaries;
            }
            catch
            {
                // A failure returns the list in whatever state it reached, so summaries cleared
                // before the failure stay cleared.
                return summaries ?? new List<ConductorSummary>();
            }
        }

        // motivo: o menor caminho com owner de alimentação para no
        // primeiro trecho do BFS quando vários alimentadores 8B/8C
        // disputam o mesmo trecho inicial; por isso, depois de
        // encontrar a alimentação do QDC, escolhemos a menor rota
        // física que cada terminal de controle alcança para a luz.
        private PathSearchResult BelravelV320EncontrarCaminhoControleLuzPreferido(
            GraphBuildResult graph,
            TerminalAttachment control,
            TerminalAttachment light,
            string label)
        {
            // This empty result is returned when either terminal has no node keys and when any
            // exception occurs.
            PathSearchResult resultado = new PathSearchResult();

            try
            {
                if (graph == null || control == null || light == null ||
                    control.NodeKeys == null || light.NodeKeys == null ||
                    control.NodeKeys.Count == 0 || light.NodeKeys.Count == 0)
                {
                    return resultado;
                }

                // Node keys are de-duplicated ignoring case and sorted, so the same set of nodes
                // gives the same cache key whatever order they arrive in.
                string assinaturaControle = string.Join(",",
                    (control.NodeKeys ?? new List<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));

                string assinaturaLuz = string.Join(",",
                    (light.NodeKeys ?? new List<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));

                // Example: control 12, light 34, label "8b", control nodes {B, a} and light nodes
                // {c} give the key "12|34|8B|C:a,B|L:c".
                string chaveCache =
                    control.TerminalId.ToString(CultureInfo.InvariantCulture) + "|" +
                    light.TerminalId.ToString(CultureInfo.InvariantCulture) + "|" +
                    SafeString(label).Trim().ToUpperInvariant() + "|C:" +
                    assinaturaControle + "|L:" +
                    assinaturaLuz;

                // Cached results, including not-found ones, are returned as the same object. A
                // caller that changes a returned result therefore changes the cache entry.
                if (_belravelV323RotaControleLuzCache != null &&
                    _belravelV323RotaControleLuzCache.TryGetValue(chaveCache, out PathSearchResult cacheado))
                {
                    return cacheado ?? resultado;
                }

                // This set holds the owner element ids on the control's feed path to its panel. If
                // that path is missing or fails, the set stays empty and no route is penalised for
                // reuse.
                HashSet<long> ownersAlimentacao = new HashSet<long>();

                try
                {
                    PathSearchResult caminhoAlimentacao =
                        ObterCaminhoControleAtePainelDoLabel(graph, control, label);

                    if (caminhoAlimentacao != null &&
                        caminhoAlimentacao.Found &&
                        caminhoAlimentacao.OwnerPath != null)
                    {
                        foreach (long owner in caminhoAlimentacao.OwnerPath)
                        {
                            if (owner > 0)
                                ownersAlimentacao.Add(owner);
                        }
                    }
                }
                catch
                {
                }

                // These hold the best candidate so far. Lengths within 0.003280840 of each other
                // are treated as equal in the comparisons.
                PathSearchResult melhor = null;
                double melhorComprimento = double.MaxValue;
                int melhorReusoFeed = int.MaxValue;
                int melhorQuantidadeOwners = int.MaxValue;

                // Every distinct control node is paired with every distinct light node, and each
                // pair gets its own shortest-path search.
                foreach (string nodeControle in (control.NodeKeys ?? new List<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    foreach (string nodeLuz in (light.NodeKeys ?? new List<string>())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        double compTmp;
                        int reuseTmp;
                        int ownersTmp;

                        var candidato = BelravelV321EncontrarMenorCaminhoFisico(
                            graph,
                            nodeControle,
                            nodeLuz,
                            ownersAlimentacao,
                            out compTmp,
                            out reuseTmp,
                            out ownersTmp);

                        if (candidato == null || !candidato.Found)
                            continue;

                        bool substituir = false;

                        // A clearly shorter length wins. For lengths within tolerance, fewer
                        // feed-reuse edges wins, then fewer distinct owners. Example: a best of
                        // 20.000 with reuse 2 is replaced by a candidate of 20.002 with reuse 0.
                        if (melhor == null || compTmp < melhorComprimento - 0.003280840)
                        {
                            substituir = true;
                        }
                        else if (Math.Abs(compTmp - melhorComprimento) <= 0.003280840)
                        {
                            if (reuseTmp < melhorReusoFeed)
                                substituir = true;
                            else if (reuseTmp == melhorReusoFeed && ownersTmp < melhorQuantidadeOwners)
                                substituir = true;
                        }

                        if (substituir)
                        {
                            melhor = candidato;
                            melhorComprimento = compTmp;
                            melhorReusoFeed = reuseTmp;
                            melhorQuantidadeOwners = ownersTmp;
                        }
                    }
                }

                // A not-found outcome is cached too, so the same pair is not searched again while
                // the cache lives.
                PathSearchResult finalResult = melhor ?? resultado;

                if (_belravelV323RotaControleLuzCache == null)
                {
                    // The cache is created on first use, with a case-insensitive comparer.
                    _belravelV323RotaControleLuzCache =
                        new Dictionary<string, PathSearchResult>(StringComparer.OrdinalIgnoreCase);
                }

                _belravelV323RotaControleLuzCache[chaveCache] = finalResult;
                return finalResult;
            }
            catch
            {
                return resultado;
            }
        }

        /// <summary>
        /// Runs a Dijkstra-style search from startNode to endNode over graph.Adjacency. Each node
        /// is ranked by distance, then by feed-reuse count, then by hop count. The out values stay
        /// at their maximums unless a path is found. On success they carry the path length, the
        /// reuse count at the end node and the number of distinct positive owners.
        /// </summary>
        private PathSearchResult BelravelV321EncontrarMenorCaminhoFisico(
            GraphBuildResult graph,
            string startNode,
            string endNode,
            HashSet<long> ownersAlimentacao,
            out double comprimentoFinal,
            out int reusoFeedFinal,
            out int quantidadeOwnersFinal)
        {
            PathSearchResult resultado = new PathSearchResult();
            comprimentoFinal = double.MaxValue;
            reusoFeedFinal = int.MaxValue;
            quantidadeOwnersFinal = int.MaxValue;

            try
            {
                if (graph == null ||
                    string.IsNullOrWhiteSpace(startNode) ||
                    string.IsNullOrWhiteSpace(endNode) ||
                    graph.Adjacency == null ||
                    !graph.Adjacency.ContainsKey(startNode) ||
                    !graph.Adjacency.ContainsKey(endNode))
                {
                    return resultado;
                }

                // These track, per node, the best distance, reuse count and hop count, plus the
                // predecessor node and the owner of the edge used to reach it. All are keyed
                // ignoring case.
                Dictionary<string, double> dist =
                    new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                Dictionary<string, int> reusoFeed =
                    new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                Dictionary<string, int> saltos =
                    new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                Dictionary<string, string> prevNode =
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                Dictionary<string, long> prevOwner =
                    new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

                HashSet<string> visitado =
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Only the start is seeded; a node enters dist when an edge first reaches it.
                dist[startNode] = 0.0;
                reusoFeed[startNode] = 0;
                saltos[startNode] = 0;

                // Each pass scans every tentative node in dist to find the unvisited one with the
                // best score.
                while (true)
                {
                    string atual = null;
                    double melhorDist = double.MaxValue;
                    int melhorReuso = int.MaxValue;
                    int melhorSaltos = int.MaxValue;

                    foreach (var kv in dist)
                    {
                        if (visitado.Contains(kv.Key))
                            continue;

                        int reusoAtual =
                            reusoFeed.ContainsKey(kv.Key) ? reusoFeed[kv.Key] : int.MaxValue;

                        int saltosAtual =
                            saltos.ContainsKey(kv.Key) ? saltos[kv.Key] : int.MaxValue;

                        bool escolhe = false;

                        // Selection uses the same order as the candidate comparison: a clearly
                        // smaller distance wins, and within tolerance the lower reuse count, then
                        // the lower hop count, decides.
                        if (kv.Value < melhorDist - 0.003280840)
                        {
                            escolhe = true;
                        }
                        else if (Math.Abs(kv.Value - melhorDist) <= 0.003280840)
                        {
                            if (reusoAtual < melhorReuso)
                                escolhe = true;
                            else if (reusoAtual == melhorReuso && saltosAtual < melhorSaltos)
                                escolhe = true;
                        }

                        if (escolhe)
                        {
                            melhorDist = kv.Value;
                            melhorReuso = reusoAtual;
                            melhorSaltos = saltosAtual;
                            atual = kv.Key;
                        }
                    }

                    // The loop ends when no unvisited node remains in dist, or when the end node
                    // is selected, since its score is final at that point. If start equals end,
                    // the start is picked first, and the path is that single node with length 0.
                    if (string.IsNullOrWhiteSpace(atual) || StringEquals(atual, endNode))
                        break;

                    visitado.Add(atual);

                    List<AdjEdge> vizinhos;
                    // A node missing from the adjacency is still marked visited, so it is not
                    // picked again.
                    if (!graph.Adjacency.TryGetValue(atual, out vizinhos) || vizinhos == null)
                        continue;

                    foreach (var viz in vizinhos)
                    {
                        if (viz == null || string.IsNullOrWhiteSpace(viz.ToNode))
                            continue;

                        // An edge's length is the straight-line distance between its two node
                        // positions. A missing node or position leaves the length at 0.
                        double comprimentoEtapa = 0.0;

                        try
                        {
                            NodeInfo no1, no2;

                            if (graph.Nodes != null &&
                                graph.Nodes.TryGetValue(atual, out no1) &&
                                graph.Nodes.TryGetValue(viz.ToNode, out no2) &&
                                no1 != null && no2 != null &&
                                no1.Position != null && no2.Position != null)
                            {
                                comprimentoEtapa = no1.Position.DistanceTo(no2.Position);
                            }
                        }
                        catch
                        {
                            comprimentoEtapa = 0.0;
                        }

                        // Lengths are raised to at least 1e-06 so every edge adds a positive cost.
                        // Many such short edges still fall within the tolerance, where reuse and
                        // hop count decide.
                        if (comprimentoEtapa < 1e-06)
                            comprimentoEtapa = 1e-06;

                        // The new score builds on the selected node's values held in melhorDist,
                        // melhorReuso and melhorSaltos.
                        double novaDist = melhorDist + comprimentoEtapa;
                        int reuso2 = melhorReuso;

                        // Trechos que pertencem ao caminho de alimentação contam
                        // como reuso do feed e perdem no desempate.
                        if (viz.OwnerElementId > 0 &&
                            ownersAlimentacao != null &&
                            ownersAlimentacao.Contains(viz.OwnerElementId))
                        {
                            reuso2 += 1;
                        }
                        int saltos2 = melhorSaltos + 1;

                        bool substituir = false;

                        // A node seen for the first time always takes the new score. Otherwise,
                        // the same tolerance-based order used for selection decides.
                        if (!dist.ContainsKey(viz.ToNode))
                        {
                            substituir = true;
                        }
                        else
                        {
                            int reusoAtualViz =
                                reusoFeed.ContainsKey(viz.ToNode) ? reusoFeed[viz.ToNode] : int.MaxValue;

                            int saltosAtualViz =
                                saltos.ContainsKey(viz.ToNode) ? saltos[viz.ToNode] : int.MaxValue;

                            if (novaDist < dist[viz.ToNode] - 0.003280840)
                            {
                                substituir = true;
                            }
                            else if (Math.Abs(novaDist - dist[viz.ToNode]) <= 0.003280840)
                            {
                                if (reuso2 < reusoAtualViz)
                                    substituir = true;
                                else if (reuso2 == reusoAtualViz && saltos2 < saltosAtualViz)
                                    substituir = true;
                            }
                        }

                        // Storing prevNode and prevOwner together with the score lets the path be
                        // rebuilt backwards from endNode.
                        if (substituir)
                        {
                            dist[viz.ToNode] = novaDist;
                            reusoFeed[viz.ToNode] = reuso2;
                            saltos[viz.ToNode] = saltos2;
                            prevNode[viz.ToNode] = atual;
                            prevOwner[viz.ToNode] = viz.OwnerElementId;
                        }
                    }
                }

                double melhorComprimento;
                // If endNode was never reached, the empty result is returned and the out values
                // stay at their maximums.
                if (!dist.TryGetValue(endNode, out melhorComprimento))
                    return resultado;

                List<long> ownerPath = new List<long>();
                List<string> nodePath = new List<string>();
                List<long> edgeOwners = new List<long>();

                string cur = endNode;
                nodePath.Add(endNode);

                // The walk from end to start is capped at 10000 steps. A missing predecessor
                // returns an empty result.
                int guard = 0;
                while (!StringEquals(cur, startNode) && guard < 10000)
                {
                    guard++;

                    string prev;
                    if (!prevNode.TryGetValue(cur, out prev))
                        return new PathSearchResult();

                    long owner = 0;
                    prevOwner.TryGetValue(cur, out owner);

                    // edgeOwners gets one entry per edge, zeros included, so it has one entry
                    // fewer than nodePath. ownerPath keeps only positive owners and can repeat the
                    // same owner on consecutive edges.
                    edgeOwners.Add(owner);

                    if (owner > 0)
                        ownerPath.Add(owner);

                    cur = prev;
                    nodePath.Add(cur);
                }

                // The lists were built end-first and are reversed here so they read from start to
                // end.
                ownerPath.Reverse();
                nodePath.Reverse();
                edgeOwners.Reverse();

                resultado.NodePath = nodePath;
                resultado.EdgeOwners = edgeOwners;
                resultado.Found = true;
                resultado.OwnerPath = ownerPath;

                comprimentoFinal = melhorComprimento;
                reusoFeedFinal =
                    reusoFeed.ContainsKey(endNode) ? reusoFeed[endNode] : 0;

                // Owners are counted as distinct values, so a route along five edges of the same
                // conduit counts as 1.
                quantidadeOwnersFinal =
                    ownerPath.Where(x => x > 0).Distinct().Count();

                return resultado;
            }
            catch
            {
                // On any exception the out values go back to their maximums, so the caller treats
                // the pair as not found.
                comprimentoFinal = double.MaxValue;
                reusoFeedFinal = int.MaxValue;
                quantidadeOwnersFinal = int.MaxValue;
                return new PathSearchResult();
            }
        }

        /// <summary>
        /// Appends one diagnostic CSV row describing the chosen control-to-light path, only for
        /// labels 8B and 8C.
        /// </summary>
        private void BelravelV361RegistrarCaminhoComando(
            GraphBuildResult graph,
            TerminalAttachment controle,
            TerminalAttachment luz,
            string label,
            PathSearchResult caminho)
        {
#pragma warning disable CS0162
            // The diagnostic flag is checked first; when it is false, nothing is computed or
            // written.
            if (!BELRAVEL_GERAR_CSV_DIAGNOSTICO)
                return;
#pragma warning restore CS0162

            try
            {
                string rotulo = SafeString(label).Trim();
                if (!StringEquals(rotulo, "8B") && !StringEquals(rotulo, "8C"))
                    return;

                // Rows go to a fixed folder under the user's Documents folder, which is created if
                // missing.
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "BELRAVEL Electric Tools", "Diagnosticos", "Fiacao");

                Directory.CreateDirectory(dir);

                string caminhoCsv = Path.Combine(dir, "BELRAVEL_V361_Caminhos_8B_8C.csv");
                // Whether a header is needed is decided from the file's existence at the start of
                // this call.
                bool criar = !File.Exists(caminhoCsv);

                // Only positive owners are logged; a null path or a null owner list logs none.
                List<long> owners = caminho != null && caminho.OwnerPath != null
                    ? caminho.OwnerPath.Where(x => x > 0).ToList()
                    : new List<long>();

                // Each field is wrapped in quotes with inner quotes doubled, so semicolons and
                // quotes inside values do not break the semicolon-separated columns.
                Func<string, string> E = x =>
                    "\"" + (x ?? "").Replace("\"", "\"\"") + "\"";

                string nosControle = controle == null
                    ? ""
                    : string.Join(",", controle.NodeKeys ?? new List<string>());

                string nosLuz = luz == null
                    ? ""
                    : string.Join(",", luz.NodeKeys ?? new List<string>());

                // These defaults are logged when the graph, its adjacency or either terminal is
                // missing.
                string conectividade = "INDETERMINADO";
                string nosAlcancaveis = "0";

                if (graph != null &&
                    graph.Adjacency != null &&
                    controle != null &&
                    luz != null)
                {
                    // A breadth-first walk runs from all control node keys along adjacency edges
                    // to find every reachable node. It does not depend on the path passed in.
                    HashSet<string> visitado =
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    Queue<string> fila = new Queue<string>();

                    foreach (string n in controle.NodeKeys ?? new List<string>())
                    {
                        if (string.IsNullOrWhiteSpace(n))
                            continue;

                        if (visitado.Add(n))
                            fila.Enqueue(n);
                    }

                    while (fila.Count > 0)
                    {
                        string atual = fila.Dequeue();

                        List<AdjEdge> vizinhos;
                        if (!graph.Adjacency.TryGetValue(atual, out vizinhos) || vizinhos == null)
                            continue;

                        foreach (AdjEdge viz in vizinhos)
                        {
                            if (viz == null ||
                                string.IsNullOrWhiteSpace(viz.ToNode))
                                continue;

                            if (visitado.Add(viz.ToNode))
                                fila.Enqueue(viz.ToNode);
                        }
                    }

                    // Connected means at least one light node key was reached. The reachable count
                    // includes the starting control nodes.
                    bool luzAlcancada =
                        (luz.NodeKeys ?? new List<string>())
                        .Any(x => visitado.Contains(x));

                    conectividade = luzAlcancada
                        ? "CONECTADOS_NO_GRAFO"
                        : "DESCONECTADOS_NO_GRAFO";

                    nosAlcancaveis = visitado.Count
                        .ToString(CultureInfo.InvariantCulture);
                }

                // The column order matches the header below. The two SIM/NAO flags record whether
                // the owner path contains each of the two fixed element ids named in the header.
                string linha = string.Join(";", new string[]
                {
                    E(DateTime.Now.ToString(
                        "yyyy-MM-dd HH:mm:ss.fff",
                        CultureInfo.InvariantCulture)),
                    E(rotulo),
                    E(controle != null
                        ? controle.TerminalId.ToString(CultureInfo.InvariantCulture)
                        : ""),
                    E(luz != null
                        ? luz.TerminalId.ToString(CultureInfo.InvariantCulture)
                        : ""),
                    E(caminho != null && caminho.Found ? "SIM" : "NAO"),
                    E(owners.Contains(5266145L) ? "SIM" : "NAO"),
                    E(owners.Contains(6675917L) ? "SIM" : "NAO"),
                    E(string.Join(",", owners.Select(x => x.ToString(CultureInfo.InvariantCulture)))),
                    E(nosControle),
                    E(nosLuz),
                    E(conectividade),
                    E(nosAlcancaveis)
                });

                if (criar)
                {
                    // The header is written only when the file did not exist before this call.
                    // Lines end with CRLF and use a UTF-8 encoding built with a byte-order mark.
                    File.AppendAllText(
                        caminhoCsv,
                        "Data;Comando;IdControle;IdLuminaria;CaminhoEncontrado;Passa5266145;Passa6675917;Owners;NosControle;NosLuz;Conectividade;NosAlcancaveis" + "\r\n",
                        new UTF8Encoding(true));
                }

                // Each call appends one line. Any failure in this method is swallowed, so
                // diagnostics never stop the command.
                File.AppendAllText(caminhoCsv, linha + "\r\n", new UTF8Encoding(true));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends one row recording the proximity decision that chose a segment for a light. The
        /// flag check, folder, quoting and error handling are the same as in the path log.
        /// </summary>
        private void BelravelV366RegistrarProximidadeLuminaria(
            TerminalAttachment controle,
            TerminalAttachment luz,
            string motivo,
            long idEscolhido,
            double distanciaFt,
            string candidatos)
        {
#pragma warning disable CS0162
            if (!BELRAVEL_GERAR_CSV_DIAGNOSTICO)
                return;
#pragma warning restore CS0162

            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "BELRAVEL Electric Tools", "Diagnosticos", "Fiacao");

                Directory.CreateDirectory(dir);

                string caminhoCsv = Path.Combine(dir,
                    "BELRAVEL_V366_ProximidadeIluminacao.csv");

                bool criar = !File.Exists(caminhoCsv);

                Func<string, string> E = x =>
                    "\"" + (x ?? "").Replace("\"", "\"\"") + "\"";

                // Distance is logged in metres: feet times 0.3048, four decimals, invariant
                // culture. Infinity or double.MaxValue logs an empty field. Example: 10 ft logs
                // 3.0480.
                string linha = string.Join(";", new[]
                {
                    E(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff",
                        CultureInfo.InvariantCulture)),
                    E(controle == null ? "" : SafeString(controle.Label)),
                    E(controle == null ? "" : SafeString(controle.BaseCircuit)),
                    E(controle == null ? "" : controle.TerminalId.ToString(CultureInfo.InvariantCulture)),
                    E(luz == null ? "" : luz.TerminalId.ToString(CultureInfo.InvariantCulture)),
                    E(motivo),
                    E(idEscolhido.ToString(CultureInfo.InvariantCulture)),
                    E(double.IsInfinity(distanciaFt) || distanciaFt == double.MaxValue
                        ? ""
                        : (distanciaFt * 0.3048).ToString("F4", CultureInfo.InvariantCulture)),
                    E(candidatos)
                });

                if (criar)
                {
                    // The header's last column describes the layout expected in the candidates
                    // text, which is logged exactly as supplied.
                    File.AppendAllText(caminhoCsv,
                        "Data;Comando;CircuitoBase;IdControle;IdLuminaria;Decisao;IdTrechoMaisProximo;Distancia3D_m;Top5_Candidatos_Id_Tipo_3D_m_XY_m_Z_m_Conectado" + "\r\n",
                        new UTF8Encoding(true));
                }

                // Write failures are swallowed here as well, so a locked or unwritable file only
                // loses this row.
                File.AppendAllText(caminhoCsv, linha + "\r\n",
                    new UTF8Encoding(true));
            }
            catch
            {
            }
        }
    }
}
