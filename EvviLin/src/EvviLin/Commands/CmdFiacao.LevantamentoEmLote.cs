/*
 * Writes computed wiring data (conductor summaries) onto Revit conduit elements, either for a
 * whole list inside one transaction or for a single conduit. The batch path builds each conduit's
 * summaries with MontarSummariesLevantamentoFiacao and writes them with
 * GravarLevantamentoFiacaoNoEletroduto. It then runs two recovery phases that fill conduits still
 * left empty, either from agreeing connected neighbours or from the minimal stretch between bends,
 * and only then commits. Summary building first tries a per-element cached direct graph analysis
 * and then reconciles it with mixed-route labels. Bends and fittings fall back to a connected
 * neighbour, and anything still empty falls back to the mixed route. Both write paths set
 * _belravelV283DiagDoc and _belravelV283DiagGraph before any work, and the direct-summary cache, a
 * HashSet of ids plus a dictionary of lists, is shared by every method here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;


namespace EvviLin.Commands
{
public partial class CmdFiacao : IExternalCommand
{
    // =================================================================================================
    // Grava dados técnicos em lote antes da etapa visual.
    // Guarda summaries diretos calculados para qualquer eletroduto.
    // =================================================================================================

    private int GravarLevantamentoFiacaoTecnicaEmLote(Autodesk.Revit.DB.Document doc, GraphBuildResult graph, System.Collections.Generic.IList<Autodesk.Revit.DB.Element> eletrodutos, System.Collections.Generic.List<string[]> diag, string origem)
    {
        // Counts conduits written by the main loop and by both recovery phases, and is returned
        // even when a later step throws, because the outer catch swallows the exception.
        int gravados = 0;

        try
        {
            // An empty or missing input returns 0 before any transaction is opened, so no empty
            // transaction is committed.
            if (doc == null || graph == null || eletrodutos == null || eletrodutos.Count == 0)
            {
                return 0;
            }

            // The diagnostic document and graph fields are set before any summary is built, so the
            // helpers called below can read them.
            _belravelV283DiagDoc = doc;
            _belravelV283DiagGraph = graph;

            // One transaction covers every write, including both recovery phases. If an exception
            // escapes before Commit, disposing the started transaction rolls back everything it
            // holds.
            using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc, "BELRAVEL - Gravar dados técnicos de fiação em lote"))
            {
                System.Diagnostics.Stopwatch spTecnicoIniciar = System.Diagnostics.Stopwatch.StartNew();
                t.Start();
                spTecnicoIniciar.Stop();
                BelravelV272SomarTempo("30 - Lote técnico: iniciar transação", spTecnicoIniciar.ElapsedMilliseconds, 0);

                int total = eletrodutos.Count;
                int atual = 0;

                foreach (Autodesk.Revit.DB.Element e in eletrodutos)
                {
                    atual++;

                    // The progress bar is updated only on the first item, on the last item and on
                    // every fifth item, which keeps UI calls low on large lists.
                    if (atual == 1 || atual == total || atual % 5 == 0)
                    {
                        int pct = 18;
                        // Maps progress onto the 18 to 92 range. For example, with 40 conduits and
                        // atual 20 the result is 18 + round(74 × 0.5) = 55, and the last item
                        // gives 92. Max(1, total) guards against division by zero.
                        try { pct = 18 + (int)System.Math.Round(74.0 * ((double)atual / (double)System.Math.Max(1, total))); }
                        catch { pct = 18; }
                        BelravelProgressUpdate(pct, "Gravando dados técnicos", "Processando " + atual.ToString(System.Globalization.CultureInfo.InvariantCulture) + " de " + total.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
                    }

                    // Each conduit has its own try, so one failing element is logged as
                    // ERRO_GRAVACAO_TECNICA_LOTE and the loop moves on to the next one.
                    try
                    {
                        if (e == null)
                        {
                            continue;
                        }

                        System.Diagnostics.Stopwatch spMontarSummaries = System.Diagnostics.Stopwatch.StartNew();
// This call also fills the direct cache for this id, even when the result is empty. Because of
// that, the recovery phases that call it again get the cached result instead of repeating the
// graph analysis.
System.Collections.Generic.List<ConductorSummary> summaries = MontarSummariesLevantamentoFiacao(graph, e);

                        // Records the summaries before writing, under the ANTES_GRAVACAO_TECNICA
                        // tag. A matching DEPOIS_GRAVACAO_TECNICA call follows the write, so the
                        // two states can be compared.
                        BelravelV359Resumos(e, "ANTES_GRAVACAO_TECNICA", summaries);

                        spMontarSummaries.Stop();
                        BelravelV272SomarTempo("31 - Lote técnico: montar summaries", spMontarSummaries.ElapsedMilliseconds, 1);

                        // A conduit with no summaries is logged with the detail from
                        // DetalharDiagnosticoEletroduto and left for the recovery phases below.
                        if (summaries == null || summaries.Count == 0)
                        {
                            AdicionarDiagnosticoGravacaoFiacao(diag, "SEM_DADO_TECNICO", origem, e, summaries, false, false, "Não foi possível identificar circuito/fiação para gravar neste eletroduto. " + DetalharDiagnosticoEletroduto(graph, e));
                            continue;
                        }

                        System.Diagnostics.Stopwatch spGravarStorage = System.Diagnostics.Stopwatch.StartNew();
                        // The timing recorded under label 32 also covers the after-write snapshot
                        // and the cache update that follow this call.
                        GravarLevantamentoFiacaoNoEletroduto(e, summaries);

                        BelravelV359Resumos(e, "DEPOIS_GRAVACAO_TECNICA", summaries);


                        // Guarda no cache o resultado do eletroduto calculado para TODO eletroduto.
                        // Evita que leituras posteriores caiam em 0 quando as anotações visuais do vizinho são recriadas.
                        try
                        {
                            // Ids that are not positive are kept out of the cache, so they never
                            // block a recomputation.
                            long idGravacao = BelravelIdInt(e.Id);
                            if (idGravacao > 0)
                            {
                                _belravelV274SummariesDiretosCalculados.Add(idGravacao);
                                // Overwrites the direct-cache entry with a clone of the final
                                // summaries. Those may include mixed-route or neighbour results
                                // added after the direct analysis, and later direct lookups will
                                // return this fuller list.
                                _belravelV274SummariesDiretos[idGravacao] = ClonarSummariesFiacao(summaries);
                            }
                        }
                        catch { }

                        spGravarStorage.Stop();
                        BelravelV272SomarTempo("32 - Lote técnico: gravar parâmetros/storage", spGravarStorage.ElapsedMilliseconds, 1);

                        // Counts only conduits whose write completed without an exception.
                        gravados++;

                        AdicionarDiagnosticoGravacaoFiacao(diag, "GRAVADO_TECNICO_LOTE", origem, e, summaries, true, false, "Dados técnicos gravados em lote antes das anotações visuais.");
                    }
                    catch (Exception ex)
                    {
                        // The diagnostic call is wrapped in its own try, so a failure while
                        // logging cannot stop the loop.
                        try { AdicionarDiagnosticoGravacaoFiacao(diag, "ERRO_GRAVACAO_TECNICA_LOTE", origem, e, null, false, false, ex.Message); } catch { }
                    }
                }


                // V242: recuperação técnica por consistência de trechos vizinhos
                // Levantamento com vários circuitos pode deixar eletrodutos/trechos congruentes sem summary próprio.
                // Os eletrodutos completos sempre são confirmadores. Aqui replicamos summary entre trechos conectados
                // que chegam exatamente na mesma divisão/caixa, sem criar soma depois de eletrodutos finalizados.
                try
                {
                    // Tracks ids recovered in this phase, so a conduit filled in one pass is
                    // skipped in every later pass.
                    System.Collections.Generic.HashSet<long> v242Recuperados = new System.Collections.Generic.HashSet<long>();

                    // Runs at most 8 passes. A conduit recovered in one pass can make its
                    // neighbour recoverable in the next, so values spread one step along a chain
                    // each pass.
                    for (int v242Passo = 1; v242Passo <= 8; v242Passo++)
                    {
                        int v242NoPasso = 0;

                        foreach (Autodesk.Revit.DB.Element e in eletrodutos)
                        {
                            try
                            {
                                if (e == null) continue;

                                long idV242 = BelravelIdInt(e.Id);
                                // Zero or negative ids are skipped, because they could not be
                                // tracked in the recovered set or the cache.
                                if (idV242 <= 0 || v242Recuperados.Contains(idV242)) continue;

                                System.Collections.Generic.List<ConductorSummary> proprios = MontarSummariesLevantamentoFiacao(graph, e);
                                // Skips conduits that already have summaries. After the main loop
                                // these come from the updated direct cache, so conduits written
                                // there are not written again.
                                if (proprios != null && proprios.Count > 0) continue;

                                string msgV242 = string.Empty;
                                // Returns the summaries shared by connected neighbour stretches,
                                // with an explanatory message that is appended to the diagnostic
                                // entry.
                                System.Collections.Generic.List<ConductorSummary> recuperados = BelravelV281ObterSummariesVizinhosConcordantes(graph, e, out msgV242);
                                if (recuperados == null || recuperados.Count == 0) continue;

                                GravarLevantamentoFiacaoNoEletroduto(e, recuperados);

                                _belravelV274SummariesDiretosCalculados.Add(idV242);
                                _belravelV274SummariesDiretos[idV242] = ClonarSummariesFiacao(recuperados);
                                v242Recuperados.Add(idV242);
                                v242NoPasso++;
                                gravados++;

                                AdicionarDiagnosticoGravacaoFiacao(diag, "RECUPERADO_V281_VIZINHO_CONCORDANTE", origem, e, recuperados, true, false,
                                    "Passagem " + v242Passo.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". " + msgV242);
                            }
                            catch (Exception exV242)
                            {
                                try { AdicionarDiagnosticoGravacaoFiacao(diag, "ERRO_RECUPERACAO_V281", origem, e, null, false, false, exV242.Message); } catch { }
                            }
                        }

                        // Stops early when a full pass recovers nothing, because later passes
                        // would see the same state.
                        if (v242NoPasso == 0) break;
                    }
                }
                catch { }



                // V256: recuperação técnica por trecho mínimo entre curvas do mesmo eletroduto.
                // Entre dois pontos de postes/curvas, todos os condutores precisam ser iguais, salvo valor 0.
                // Se um trecho vazio estiver entre trechos iguais/compatíveis do mesmo eletroduto, recebe summary normalmente.
                try
                {
                    // This phase has its own recovered set, so conduits filled by the neighbour
                    // phase are still checked here, but by what is already in storage.
                    System.Collections.Generic.HashSet<long> v256Recuperados = new System.Collections.Generic.HashSet<long>();

                    for (int v256Passo = 1; v256Passo <= 8; v256Passo++)
                    {
                        int v256NoPasso = 0;

                        foreach (Autodesk.Revit.DB.Element e in eletrodutos)
                        {
                            try
                            {
                                if (e == null) continue;

                                long idV256 = BelravelIdInt(e.Id);
                                if (idV256 <= 0 || v256Recuperados.Contains(idV256)) continue;

                                // Unlike the neighbour phase, this check reads what is actually
                                // stored on the element, so anything written earlier in this same
                                // transaction counts as filled.
                                System.Collections.Generic.List<ConductorSummary> jaGravados = BelravelV293LerSummariesDoStorage(e);
                                if (jaGravados != null && jaGravados.Count > 0) continue;

                                string msgV256 = string.Empty;
                                // Looks for summaries for an empty stretch that sits between
                                // matching stretches of the same conduit run between bends.
                                System.Collections.Generic.List<ConductorSummary> recuperadosV256 = BelravelV296ObterSummariesTrechoMinimoEntreCurvas(e, out msgV256);
                                if (recuperadosV256 == null || recuperadosV256.Count == 0) continue;

                                GravarLevantamentoFiacaoNoEletroduto(e, recuperadosV256);

                                // Reads the storage back after writing. A conduit is counted and
                                // cached only if the read-back is not empty, and the cache holds
                                // what was read back rather than what was computed.
                                System.Collections.Generic.List<ConductorSummary> recLidosV256 = BelravelV293LerSummariesDoStorage(e);
                                if (recLidosV256 == null || recLidosV256.Count == 0) continue;

                                _belravelV274SummariesDiretosCalculados.Add(idV256);
                                _belravelV274SummariesDiretos[idV256] = ClonarSummariesFiacao(recLidosV256);
                                v256Recuperados.Add(idV256);
                                v256NoPasso++;
                                gravados++;

                                AdicionarDiagnosticoGravacaoFiacao(diag, "RECUPERADO_V296_TRECHO_MINIMO_ENTRE_CURVAS", origem, e, recLidosV256, true, false,
                                    "Passagem storage " + v256Passo.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". " + msgV256);
                            }
                            catch (Exception exV256)
                            {
                                try { AdicionarDiagnosticoGravacaoFiacao(diag, "ERRO_RECUPERACAO_V296_STORAGE", origem, e, null, false, false, exV256.Message); } catch { }
                            }
                        }

                        // Same early stop as the neighbour phase: a pass with no recovery ends the
                        // loop before the 8-pass limit.
                        if (v256NoPasso == 0) break;
                    }
                }
                catch { }


                System.Diagnostics.Stopwatch spTecnicoCommit = System.Diagnostics.Stopwatch.StartNew();
                // Commits the main writes and both recovery phases together, so they become
                // visible in the model at the same moment.
                t.Commit();
                spTecnicoCommit.Stop();
                BelravelV272SomarTempo("33 - Lote técnico: commit", spTecnicoCommit.ElapsedMilliseconds, 0);
            }
        }
        catch
        {
        }

        // Returns 0 only on early exit; otherwise it returns the running total, even if the commit
        // failed and the outer catch took over.
        return gravados;
    }

    /// <summary>
    /// Writes one conduit's summaries and returns true only when they were written. If the document
    /// is already modifiable because the caller holds an open transaction, it writes directly;
    /// otherwise it wraps the write in its own transaction, so it works in either context. An empty
    /// result is logged as SEM_DADO_TECNICO and returns false, and any exception is logged as
    /// ERRO_GRAVACAO_TECNICA and also returns false.
    /// </summary>
    private bool GravarLevantamentoFiacaoTecnicaNoEletroduto(Autodesk.Revit.DB.Document doc, GraphBuildResult graph, Autodesk.Revit.DB.Element eletroduto, System.Collections.Generic.List<string[]> diag, string origem)
    {
        try
        {
            if (doc == null || graph == null || eletroduto == null)
            {
                return false;
            }

            _belravelV283DiagDoc = doc;
            _belravelV283DiagGraph = graph;

            System.Collections.Generic.List<ConductorSummary> summaries = MontarSummariesLevantamentoFiacao(graph, eletroduto);

            if (summaries == null || summaries.Count == 0)
            {
                AdicionarDiagnosticoGravacaoFiacao(diag, "SEM_DADO_TECNICO", origem, eletroduto, summaries, false, false, "Não foi possível identificar circuito/fiação para gravar neste eletroduto. " + DetalharDiagnosticoEletroduto(graph, eletroduto));
                return false;
            }

            // Correção V2.7.2: dados técnicos precisam ficar gravados mesmo sem desenhar anotações.
            // Assim o caminho de conferência/checagem vertical não depende mais da opção visual.
            if (doc.IsModifiable)
            {
                // Opening a second transaction while one is active would fail, so this branch
                // writes inside the caller's transaction instead.
                GravarLevantamentoFiacaoNoEletroduto(eletroduto, summaries);
            }
            else
            {
                using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc, "BELRAVEL - Gravar dados técnicos de fiação"))
                {
                    t.Start();
                    GravarLevantamentoFiacaoNoEletroduto(eletroduto, summaries);
                    t.Commit();
                }
            }

            AdicionarDiagnosticoGravacaoFiacao(diag, "GRAVADO_TECNICO", origem, eletroduto, summaries, true, false, "Dados técnicos gravados independentemente de anotação visual.");
            return true;
        }
        catch (Exception ex)
        {
            try { AdicionarDiagnosticoGravacaoFiacao(diag, "ERRO_GRAVACAO_TECNICA", origem, eletroduto, null, false, false, ex.Message); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Builds a conduit's summaries through a series of fallbacks and always returns a non-null
    /// list. Without a graph it uses the mixed route only. With a graph it uses the cached direct
    /// analysis reconciled with the mixed route, then a connected neighbour for bends and fittings,
    /// and finally the mixed route. An exception returns whatever list had been assigned up to that
    /// point.
    /// </summary>
    private System.Collections.Generic.List<ConductorSummary> MontarSummariesLevantamentoFiacao(GraphBuildResult graph, Autodesk.Revit.DB.Element eletroduto)
    {
        System.Collections.Generic.List<ConductorSummary> lista = new System.Collections.Generic.List<ConductorSummary>();

        try
        {
            if (eletroduto == null)
            {
                return lista;
            }

            if (graph == null)
            {
                // 🔧 V284: leva circuito/fiação também para Anotação Elétrica com conduíte e curva no mesmo segmento.
                return BelravelV341MontarSummariesRotaMista(eletroduto.Document, eletroduto);
            }

            System.Diagnostics.Stopwatch spDireto = System.Diagnostics.Stopwatch.StartNew();
            // The direct call returns a clone, so the reconciliation below can add items to it
            // without changing the cached list.
            lista = MontarSummariesLevantamentoFiacaoDireto(graph, eletroduto);
            spDireto.Stop();
            BelravelV272SomarTempo("34 - Summary técnico: análise direta", spDireto.ElapsedMilliseconds, 1);

            if (lista != null && lista.Count > 0)
            {
                // A non-empty direct result ends the chain here, so the neighbour and mixed-route
                // fallbacks run only when the direct analysis found nothing.
                return BelravelV362ConciliarCircuitosConfirmadosRotaMista(eletroduto, lista);
            }

            // Only bends and fittings copy from a connected neighbour. A straight conduit with no
            // direct result goes straight to the mixed-route fallback.
            if (EhConexaoOuCurvaEletroduto(eletroduto))
            {
                System.Diagnostics.Stopwatch spVizinho = System.Diagnostics.Stopwatch.StartNew();
                lista = MontarSummariesPorVizinhoConectado(graph, eletroduto);
                spVizinho.Stop();
                BelravelV272SomarTempo("35 - Summary técnico: copiar de vizinho", spVizinho.ElapsedMilliseconds, 1);
            }

            if (lista == null || lista.Count == 0)
            {
                // 🔧 V285: se não há Feeder/MPD próximo, mas existe Anotação Elétrica, usa esse circuito também na gravação técnica.
                lista = BelravelV341MontarSummariesRotaMista(eletroduto.Document, eletroduto);
            }
        }
        catch
        {
        }

        // Covers a null result from any fallback, so callers can check Count without a null test.
        return lista ?? new System.Collections.Generic.List<ConductorSummary>();
    }

    /// <summary>
    /// Adds mixed-route summaries to the direct list only when their label is purely numeric and no
    /// direct summary has the same trimmed label. The input list is changed in place and returned,
    /// and a null input becomes a new empty list.
    /// </summary>
    private System.Collections.Generic.List<ConductorSummary> BelravelV362ConciliarCircuitosConfirmadosRotaMista(Autodesk.Revit.DB.Element elemento, System.Collections.Generic.List<ConductorSummary> diretos)
    {
        if (diretos == null) diretos = new System.Collections.Generic.List<ConductorSummary>();

        try
        {
            // Without an element or document the direct list is returned unchanged, because the
            // mixed route cannot be built.
            if (elemento == null || elemento.Document == null) return diretos;

            System.Collections.Generic.List<ConductorSummary> rota = BelravelV341MontarSummariesRotaMista(elemento.Document, elemento);
            if (rota == null || rota.Count == 0) return diretos;

            foreach (ConductorSummary r in rota)
            {
                if (r == null) continue;
                string circuito = SafeString(r.DisplayLabel).Trim();
                // Accepts labels such as "3" or "3, 5", meaning digits separated by commas with
                // optional spaces. Anything with letters or other characters is not merged.
                if (!System.Text.RegularExpressions.Regex.IsMatch(circuito, @"^\d+(?:\s*,\s*\d+)*$"))
                    continue;

                // Prevents duplicates. For example, a direct summary labelled " 4 " already covers
                // a route summary labelled "4", because both are trimmed before the comparison.
                bool jaExiste = System.Linq.Enumerable.Any(diretos, x => x != null && StringEquals(SafeString(x.DisplayLabel).Trim(), circuito));
                if (!jaExiste)
                    diretos.Add(r);
            }
        }
        catch { }

        return diretos;
    }

    /// <summary>
    /// Wraps the core analysis in a per-id cache and always hands out clones, so a caller that
    /// changes its list cannot alter the cached copy. An exception returns an empty list and leaves
    /// the cache untouched.
    /// </summary>
    private System.Collections.Generic.List<ConductorSummary> MontarSummariesLevantamentoFiacaoDireto(GraphBuildResult graph, Autodesk.Revit.DB.Element eletroduto)
    {
        // Cache "calculado" precisa valer para qualquer eletroduto processado,
        // inclusive quando o resultado é lista vazia.
        try
        {
            if (eletroduto == null)
            {
                return new System.Collections.Generic.List<ConductorSummary>();
            }

            long id = BelravelIdInt(eletroduto.Id);

            // Once an id is marked as calculated it is never recomputed. If it is marked but has
            // no stored list, the result is an empty list.
            if (_belravelV274SummariesDiretosCalculados.Contains(id))
            {
                System.Collections.Generic.List<ConductorSummary> cacheResultado;
                if (_belravelV274SummariesDiretos.TryGetValue(id, out cacheResultado))
                {
                    BelravelV272SomarTempo("60 - Cache: summary direto reutilizado", 0, 1);
                    return ClonarSummariesFiacao(cacheResultado);
                }

                return new System.Collections.Generic.List<ConductorSummary>();
            }

            // The timing recorded under label 61 covers only the core analysis, not the cache
            // bookkeeping.
            System.Diagnostics.Stopwatch spCalc = System.Diagnostics.Stopwatch.StartNew();
            System.Collections.Generic.List<ConductorSummary> resultado = MontarSummariesLevantamentoFiacaoDiretoCore(graph, eletroduto);
            spCalc.Stop();

            // The result is marked as calculated even when empty, so conduits with no data do not
            // repeat the graph analysis on later calls.
            _belravelV274SummariesDiretosCalculados.Add(id);
            _belravelV274SummariesDiretos[id] = ClonarSummariesFiacao(resultado ?? new System.Collections.Generic.List<ConductorSummary>());

            BelravelV272SomarTempo("61 - Cache: summary direto calculado", spCalc.ElapsedMilliseconds, 1);

            // Returns a second, separate clone, so the cached list and the returned list are never
            // the same object.
            return ClonarSummariesFiacao(resultado ?? new System.Collections.Generic.List<ConductorSummary>());
        }
        catch
        {
            return new System.Collections.Generic.List<ConductorSummary>();
        }
    }

    /// <summary>
    /// Computes summaries from the graph for one conduit and builds one summary per final label.
    /// Labels whose clamped conductor total is zero are dropped. If nothing matches, or if an
    /// exception occurs, the result is an empty list or the partial list built so far.
    /// </summary>
    private System.Collections.Generic.List<ConductorSummary> MontarSummariesLevantamentoFiacaoDiretoCore(GraphBuildResult graph, Autodesk.Revit.DB.Element eletroduto)
    {
        System.Collections.Generic.List<ConductorSummary> lista = new System.Collections.Generic.List<ConductorSummary>();

        try
        {
            if (graph == null || eletroduto == null)
            {
                return lista;
            }

            long id = BelravelIdInt(eletroduto.Id);
            // The conduit must map to at least two graph nodes, meaning both of its ends;
            // otherwise no segment can be analysed.
            if (!graph.ElementNodes.ContainsKey(id) || graph.ElementNodes[id] == null || graph.ElementNodes[id].Count < 2)
            {
                return lista;
            }

            // Strict segment analysis supplies the candidate circuit labels used by both branches
            // below.
            SegmentAnalysisResult res = AnalyzeSelectedSegmentStrict(graph, eletroduto);
            if (res == null || res.FinalLabels == null || res.FinalLabels.Count == 0)
            {
                return lista;
            }

            // V2.02: primeiro tenta copiar 100% a fonte E:E/E:F da curva vizinha.
            long v202Fonte = -1;
            Autodesk.Revit.DB.Element v202Elemento = null;
            System.Collections.Generic.List<string> v202Labels = null;
            string v202Msg = "";
            // Runs only when the feature flag is on and a source bend is found. Its summaries are
            // built from that source element and its labels, not from this conduit.
            if (BELRAVEL_V204_QDC_VERTICAL_COPIA_100_CURVA_ATIVO &&
                BelravelV204TentarObterCurvaFonteCopiaTotal(graph, eletroduto, res.FinalLabels, "TECNICO", out v202Fonte, out v202Elemento, out v202Labels, out v202Msg))
            {
                System.Collections.Generic.List<ConductorSummary> v202Lista = new System.Collections.Generic.List<ConductorSummary>();
                foreach (string label in v202Labels)
                {
                    try
                    {
                        ConductorSummary s = BuildConductorSummaryForSegment(graph, v202Elemento, label);
                        s = BelravelV257CorrigirViajantesForaDoCaminhoFisico(graph, v202Elemento, label, s);
                        if (s == null) continue;
                        // Negative counts are clamped to zero before being summed. For example,
                        // Hot 2, Neutral -1 and Ground 1 give 2 + 0 + 1 = 3, so the summary is
                        // kept.
                        int qtd = Math.Max(0, s.Hot) + Math.Max(0, s.Neutral) + Math.Max(0, s.Ground) + Math.Max(0, s.Return) + Math.Max(0, s.Parallel);
                        if (qtd <= 0) continue;
                        v202Lista.Add(s);
                    }
                    catch { }
                }

                // If every copied summary came out empty, the code falls through to the normal
                // labelled path instead of returning an empty list.
                if (v202Lista.Count > 0)
                {
                    BelravelV204DiagCopiaTotal("APLICOU_TECNICO", eletroduto, v202Elemento, res.FinalLabels, v202Labels, v202Msg);
                    return v202Lista;
                }
            }

            // The final labels are narrowed by the neighbour check, and only the labels that
            // remain produce summaries.
            System.Collections.Generic.List<string> labelsFiltradas = BelravelV194FiltrarLabelsQdcPorVizinhoSeguro(graph, eletroduto, res.FinalLabels, "TECNICO");

            // Correção crítica:
            // Mesmo quando a etapa mecânica está em manual, o Feeder/MPD do eletroduto atual pode ser transferido
            // para o fim do comando/curva pela regra global. Antes isso aparecia só na anotação.
            // O técnico precisa localizar a fonte real no vizinho e gravar da perna correta.
            Autodesk.Revit.DB.Element fonteResumo = BelravelV203ObterElementoFonteResumo(graph, eletroduto);

            // Each label is built from the source element when one was found, or from the conduit
            // itself when it was not. Each label has its own try, so one failing label does not
            // drop the others.
            foreach (string label in labelsFiltradas)
            {
                try
                {
                    // Each summary is passed through the traveller correction for the same element
                    // and label before its conductor total is checked.
                    ConductorSummary s = BuildConductorSummaryForSegment(graph, fonteResumo ?? eletroduto, label);
                    s = BelravelV257CorrigirViajantesForaDoCaminhoFisico(graph, fonteResumo ?? eletroduto, label, s);
                    if (s == null) continue;

                    int qtd =
                        Math.Max(0, s.Hot) +
                        Math.Max(0, s.Neutral) +
                        Math.Max(0, s.Ground) +
                        Math.Max(0, s.Return) +
                        Math.Max(0, s.Parallel);

                    if (qtd <= 0) continue;

                    lista.Add(s);
                }
                catch
                {
                }
            }

            // 🔧 V326 - regra estrutural dos comandos: shared + 1 condutor reduzido blinda a origem.
            // Alguns trechos do mesmo comando podem perder o condutor base por causa externa
            // (North/South, conduíte com 1 condutor, QDC/compatibilidade). Quando o comando
            // antigo já possui a mesma base + 1 condutor extra, mantém só "base derivado".
            lista = BelravelV326RemoverCondutoresBaseDuplicadosNosComandos(lista);
        }
        catch
        {
        }

        // Returned after the duplicate-base removal. If an exception occurs partway, the partial
        // list is returned without that removal.
        return lista;
    }
}
}
