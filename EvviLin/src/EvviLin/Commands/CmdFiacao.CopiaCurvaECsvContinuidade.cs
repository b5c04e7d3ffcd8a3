/*
 * Picks, for a vertical conduit next to a QDC, one nearby conduit bend or fitting whose wire
 * labels are fewer than the vertical's own, to serve as the source for a total label copy. It
 * records each pairing in two shared dictionaries (vertical to bend, bend to vertical), and a bend
 * already owned by another vertical is refused. Candidates are only elements joined to the
 * vertical's graph nodes, within 350 mm, and ranked by a weighted score led by the distance to the
 * vertical's exit point. The rest of the code appends semicolon-separated CSV rows, some carrying
 * per-conductor totals read from parameters whose names contain "mm", under a shared lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Returns the smallest distance in feet from p to any of the element's basic points. It
        /// returns double.MaxValue for null input, an element with no points, or any exception, and
        /// callers treat that value as "not measurable".
        /// </summary>
        private double BelravelV208DistanciaMinimaDePontoAElementoFt(XYZ p, Element e)
        {
            try
            {
                if (p == null || e == null) return double.MaxValue;

                List<XYZ> pontos = BelravelV206PontosBasicosElemento(e);
                if (pontos == null || pontos.Count == 0) return double.MaxValue;

                double melhor = double.MaxValue;
                foreach (XYZ q in pontos)
                {
                    // Null points are skipped, so an element whose points are all null also
                    // returns double.MaxValue.
                    if (q == null) continue;
                    double d = p.DistanceTo(q);
                    if (d < melhor) melhor = d;
                }

                return melhor;
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Runs a chain of gates and returns false with a reason in motivo at the first one that
        /// fails. The element must be a plain, non-bend conduit that looks vertical or like a short
        /// exit, and must have graph nodes. It must also be tied to the QDC in one of three ways.
        /// On success the out values hold the chosen bend, its id and its filtered labels.
        /// </summary>
        private bool BelravelV204TentarObterCurvaFonteCopiaTotal(
            GraphBuildResult graph,
            Element elemento,
            List<string> labelsAtuais,
            string etapa,
            out long curvaFonteId,
            out Element curvaFonte,
            out List<string> labelsCurva,
            out string motivo)
        {
            // Defaults are set before any gate, so every false return leaves the caller with id
            // -1, null element and null labels. If the search finds no candidate at all, motivo
            // keeps this initial text.
            curvaFonteId = -1L;
            curvaFonte = null;
            labelsCurva = null;
            motivo = "V206: n\u00e3o aplicou.";

            try
            {
                if (graph == null || elemento == null || labelsAtuais == null || labelsAtuais.Count == 0)
                {
                    motivo = "V206: dados insuficientes.";
                    return false;
                }

                // The rule applies only to the vertical itself; a bend passed in here is rejected
                // rather than treated as its own source.
                if (EhConexaoOuCurvaEletroduto(elemento))
                {
                    motivo = "V206: elemento atual \u00e9 curva/conex\u00e3o; regra s\u00f3 vale para eletroduto comum vertical.";
                    return false;
                }

                if (!BelravelV204ElementoEhVerticalOuSaidaCurta(elemento))
                {
                    motivo = "V206: elemento n\u00e3o parece vertical/sa\u00edda curta do QDC.";
                    return false;
                }

                long ownerId = BelravelIdInt(elemento.Id);
                if (ownerId <= 0)
                {
                    motivo = "V206: ownerId inv\u00e1lido.";
                    return false;
                }

                List<string> nosDoVertical = null;
                graph.ElementNodes.TryGetValue(ownerId, out nosDoVertical);
                // TryGetValue leaves the list null for an element missing from ElementNodes, so it
                // is replaced by an empty list. Blank and case-only duplicate node keys are then
                // dropped.
                nosDoVertical = (nosDoVertical ?? new List<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (nosDoVertical.Count == 0)
                {
                    motivo = "V206: elemento sem nodes.";
                    return false;
                }

                HashSet<string> panelNodes = BelravelV194PanelNodes(graph);

                // The element qualifies if one of its own nodes is a panel node, if a different
                // element on an adjacent edge touches the panel, or if it is linked to a bend of
                // the QDC cluster. Any one of the three is enough.
                bool tocaPainel = nosDoVertical.Any(n => panelNodes.Contains(n));
                bool vizinhoTocaPainel = false;

                // An exception during the neighbour scan is swallowed and leaves vizinhoTocaPainel
                // at whatever it had reached, so the other two tests still decide.
                try
                {
                    foreach (string no in nosDoVertical)
                    {
                        if (string.IsNullOrWhiteSpace(no)) continue;
                        if (!graph.Adjacency.ContainsKey(no) || graph.Adjacency[no] == null) continue;

                        foreach (AdjEdge edge in graph.Adjacency[no])
                        {
                            if (edge == null || edge.OwnerElementId == ownerId) continue;
                            if (BelravelV194ElementoTocaPainel(graph, edge.OwnerElementId, panelNodes))
                            {
                                vizinhoTocaPainel = true;
                                break;
                            }
                        }

                        if (vizinhoTocaPainel) break;
                    }
                }
                catch { }

                bool ligadoAoClusterQdc = BelravelV195ElementoLigadoACurvaDoClusterQdc(graph, ownerId, panelNodes);

                if (!tocaPainel && !vizinhoTocaPainel && !ligadoAoClusterQdc)
                {
                    motivo = "V206: elemento n\u00e3o est\u00e1 no cluster/sa\u00edda do QDC.";
                    return false;
                }

                // Trimmed, case-insensitive distinct labels. Their count is the threshold a source
                // bend must stay strictly below.
                List<string> labelsBase = labelsAtuais
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (labelsBase.Count == 0)
                {
                    motivo = "V206: labels atuais vazios.";
                    return false;
                }

                // Two bests are tracked. The melhor set accepts only bends not owned by another
                // vertical and becomes the result. The scoreGeral set accepts every bend and is
                // used only to write the refusal reason when the closest bend is already taken.
                double melhorScore = double.MaxValue;
                long melhorCurvaId = -1L;
                Element melhorCurva = null;
                List<string> melhorLabels = null;
                string melhorMotivo = "";

                double scoreGeralMelhor = double.MaxValue;
                Element curvaMaisProximaGeral = null;
                List<string> labelsMaisProximaGeral = null;
                string motivoMaisProximaGeral = "";

                // Several vertical nodes can share one neighbouring element; this set makes each
                // candidate be scored once.
                HashSet<long> vistos = new HashSet<long>();
                // Cap of 350 mm expressed in feet, because the distance helpers return feet.
                double distMaxSegura = MmToFeet(350.0);

                // BELRAVEL V208: regra definitiva controlada por circuito.
                // A vertical calcula uma vez o ponto de saída dela e procura somente a curva mais próxima
                // cujos terminais coincidam com esse ponto. Cada curva só pode ser usada uma vez.
                // Se essa curva já foi usada por outra vertical/caminho, não usa as demais curvas.
                XYZ pontoVerticalSaidaQdc = BelravelV208ObterPontoSaidaVerticalQdc(graph, elemento, panelNodes, nosDoVertical);

                long curvaFonteJaFixadaPorOutroVertical = -1L;
                // Reuse path. If this vertical already has a fixed bend, that bend is re-analysed
                // and returned directly when its filtered labels are still fewer than the current
                // ones. Otherwise control falls through to the full search, which can then fix a
                // different bend.
                if (_belravelV208CurvaFontePorVertical != null && _belravelV208CurvaFontePorVertical.TryGetValue(ownerId, out curvaFonteJaFixadaPorOutroVertical) && curvaFonteJaFixadaPorOutroVertical > 0)
                {
                    Element curvaFixada = null;
                    if (graph.Elements != null && graph.Elements.TryGetValue(curvaFonteJaFixadaPorOutroVertical, out curvaFixada) && curvaFixada != null)
                    {
                        SegmentAnalysisResult analiseFixada = null;
                        try
                        {
                            analiseFixada = AnalyzeSelectedSegmentStrict(graph, curvaFixada);
                        }
                        catch { }

                        if (analiseFixada != null && analiseFixada.FinalLabels != null && analiseFixada.FinalLabels.Count > 0)
                        {
                            List<string> labelsFixada = analiseFixada.FinalLabels
                                .Where(x => !string.IsNullOrWhiteSpace(x))
                                .Select(x => x.Trim())
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            try
                            {
                                // The filtered list replaces the raw labels only when it is
                                // non-empty; a failure or an empty result keeps the unfiltered
                                // labels.
                                List<string> filtradosFixada = BelravelV194FiltrarLabelsQdcPorVizinhoSeguro(graph, curvaFixada, labelsFixada, "V208_CURVA_FIXADA_" + etapa);
                                if (filtradosFixada != null && filtradosFixada.Count > 0)
                                {
                                    labelsFixada = filtradosFixada
                                        .Where(x => !string.IsNullOrWhiteSpace(x))
                                        .Select(x => x.Trim())
                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                        .ToList();
                                }
                            }
                            catch { }

                            // Strict reduction. A fixed bend with as many labels as the vertical,
                            // or more, is not reused here.
                            if (labelsFixada.Count > 0 && labelsFixada.Count < labelsBase.Count)
                            {
                                curvaFonteId = curvaFonteJaFixadaPorOutroVertical;
                                curvaFonte = curvaFixada;
                                labelsCurva = labelsFixada;
                                motivo = "V208: REUTILIZOU_CURVA_FIXADA_PARA_VERTICAL. CurvaFonteId=" + curvaFonteJaFixadaPorOutroVertical.ToString(CultureInfo.InvariantCulture);
                                return true;
                            }
                        }
                    }
                }

                // A curva só pode ser dona de uma vertical. Se a curva já abastece uma vertical,
                // não pode mais ser reaproveitada pelo caminho de outra vertical.
                foreach (string no in nosDoVertical)
                {
                    // Only elements on edges leaving the vertical's own nodes are considered, so
                    // candidates are direct graph neighbours of the vertical.
                    if (string.IsNullOrWhiteSpace(no)) continue;
                    if (!graph.Adjacency.ContainsKey(no) || graph.Adjacency[no] == null) continue;

                    foreach (AdjEdge edge in graph.Adjacency[no])
                    {
                        try
                        {
                            if (edge == null) continue;
                            long candId = edge.OwnerElementId;
                            if (candId == ownerId) continue;
                            if (candId <= 0L) continue;
                            // Marked as seen before any filtering, so a candidate rejected once is
                            // not retried through another shared node.
                            if (vistos.Contains(candId)) continue;

                            vistos.Add(candId);

                            Element candidato = null;
                            if (graph.Elements == null || !graph.Elements.TryGetValue(candId, out candidato) || candidato == null) continue;
                            if (!EhConexaoOuCurvaEletroduto(candidato)) continue;
                            // Only conduit bends or fittings qualify, and panel-like or
                            // terminal-device elements are excluded even if they match that test.
                            if (IsPanelLike(candidato) || IsTerminalDevice(candidato)) continue;

                            double distEntrePontos = BelravelV206DistanciaMinimaEntrePontosDoElementoFt(elemento, candidato);
                            double distSaidaFt = BelravelV208DistanciaMinimaDePontoAElementoFt(pontoVerticalSaidaQdc, candidato);
                            // When the exit point is null or unmeasurable, the element-to-element
                            // distance stands in. If both are MaxValue the next check drops the
                            // candidate.
                            if (distSaidaFt == double.MaxValue) distSaidaFt = distEntrePontos;

                            // Anything farther than 350 mm from the exit point (about 1.148 ft) is
                            // skipped outright, whatever its labels.
                            if (distSaidaFt == double.MaxValue || distSaidaFt > distMaxSegura)
                                continue;

                            List<string> nosCandidato = null;
                            graph.ElementNodes.TryGetValue(candId, out nosCandidato);
                            nosCandidato = (nosCandidato ?? new List<string>())
                                .Where(x => !string.IsNullOrWhiteSpace(x))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            SegmentAnalysisResult analise = null;
                            try
                            {
                                analise = AnalyzeSelectedSegmentStrict(graph, candidato);
                            }
                            catch { }

                            // A candidate whose strict analysis throws or yields no labels cannot
                            // act as a source and is skipped.
                            if (analise == null || analise.FinalLabels == null || analise.FinalLabels.Count == 0)
                                continue;

                            List<string> labelsCand = analise.FinalLabels
                                .Where(x => !string.IsNullOrWhiteSpace(x))
                                .Select(x => x.Trim())
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            // BELRAVEL V194/V206: filtro de label QDC por vizinho seguro no caminho fiação/PDF.
                            try
                            {
                                List<string> labelsCandFiltrados = BelravelV194FiltrarLabelsQdcPorVizinhoSeguro(graph, candidato, labelsCand, "V208_CURVA_FONTE_" + etapa);
                                if (labelsCandFiltrados != null && labelsCandFiltrados.Count > 0)
                                {
                                    labelsCand = labelsCandFiltrados
                                        .Where(x => !string.IsNullOrWhiteSpace(x))
                                        .Select(x => x.Trim())
                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                        .ToList();
                                }
                            }
                            catch { }

                            if (labelsCand.Count == 0)
                                continue;

                            // Cópia total exige pelo menos uma redução. Curva/caminho com mesmas labels não é usada como fonte.
                            if (labelsCand.Count >= labelsBase.Count)
                                continue;

                            // Counts the candidate's nodes shared with the vertical. The penalty
                            // below is 200 for none, 100 for one and 0 for two or more.
                            int sharedNos = 0;
                            foreach (string noCand in nosCandidato)
                            {
                                if (nosDoVertical.Contains(noCand, StringComparer.OrdinalIgnoreCase))
                                    sharedNos++;
                            }

                            // Score definitivo do V208: distância controlada no ponto de saída da vertical.
                            // Nunca deixa curva saudável ganhar da curva próxima: distância de saída*1000 domina; distância geral só desempata.
                            double distSaidaMm = distSaidaFt * 304.8;
                            double distMmGeral = distEntrePontos == double.MaxValue ? 999999.0 : distEntrePontos * 304.8;
                            // Example: exit 10 mm, general 5 mm, 2 labels, 1 shared node gives
                            // 10000 + 150 + 20 + 100 = 10270. A rival at 12 mm exit starts at
                            // 12000, so each millimetre of exit distance outweighs the label and
                            // shared-node terms.
                            double score = distSaidaMm * 1000.0
                                         + distMmGeral * 30.0
                                         + (labelsCand.Count * 10.0)
                                         + (Math.Max(0, 2 - sharedNos) * 100.0);

                            // A candidate that itself touches the panel gets +10000, worth 10 mm
                            // of exit distance, so bends away from the panel win when close
                            // enough.
                            if (BelravelV194ElementoTocaPainel(graph, candId, panelNodes)) score += 10000.0;

                            long vertUsadoPorCurva = -1L;
                            // A bend counts as owned only when the reverse map names a positive
                            // vertical other than this one, so a bend already tied to this
                            // vertical stays eligible.
                            bool curvaJaUsadaPorOutroVertical = _belravelV208VerticalPorCurvaFonte != null && _belravelV208VerticalPorCurvaFonte.TryGetValue(candId, out vertUsadoPorCurva) && vertUsadoPorCurva > 0 && vertUsadoPorCurva != ownerId;

                            string motivoCand = "V208: COPIA_TOTAL_CURVA_PONTO_SAIDA_UNICA. " +
                                "DistSaidaMm=" + distSaidaMm.ToString("0.###", CultureInfo.InvariantCulture) +
                                "; DistGeralMm=" + distMmGeral.ToString("0.###", CultureInfo.InvariantCulture) +
                                "; Score=" + score.ToString("0.###", CultureInfo.InvariantCulture) +
                                "; SharedNodes=" + sharedNos.ToString(CultureInfo.InvariantCulture) +
                                "; CurvaUsadaPorOutro=" + curvaJaUsadaPorOutroVertical.ToString() +
                                "; VerticalDonoCurva=" + vertUsadoPorCurva.ToString(CultureInfo.InvariantCulture) +
                                "; TocaPainel=" + tocaPainel.ToString() +
                                "; VizinhoTocaPainel=" + vizinhoTocaPainel.ToString() +
                                "; LigadoCluster=" + ligadoAoClusterQdc.ToString();

                            // Strict less-than keeps the first candidate on a tie; that order
                            // follows the node list and the adjacency lists.
                            if (!curvaJaUsadaPorOutroVertical && score < melhorScore)
                            {
                                melhorScore = score;
                                melhorCurvaId = candId;
                                melhorCurva = candidato;
                                melhorLabels = labelsCand;
                                melhorMotivo = motivoCand;
                            }

                            // Owned bends still compete here, so the closest bend overall is known
                            // even when it cannot be used.
                            if (score < scoreGeralMelhor)
                            {
                                scoreGeralMelhor = score;
                                curvaMaisProximaGeral = candidato;
                                labelsMaisProximaGeral = labelsCand;
                                motivoMaisProximaGeral = motivoCand;
                            }
                        }
                        catch { }
                    }
                }

                // A free bend wins whenever one passed all filters, even if an owned bend scored
                // better.
                if (melhorCurva != null && melhorLabels != null && melhorLabels.Count > 0)
                {
                    // Regra operacional V208/V210:
                    // uma curva fonte pode atender somente uma vertical e também só pode transformar uma vertical.
                    // Nesse caso a curva mais próxima é única e obrigatória. Se essa curva não atende, esta vertical fica sem origem
                    // e deve ser tratada no mapa/log, mas não pode ser reaproveitada por outra vertical.
                    curvaFonteId = melhorCurvaId;
                    curvaFonte = melhorCurva;
                    labelsCurva = melhorLabels;
                    motivo = melhorMotivo + "; Escolha=CURVA_LIVRE_UNICA_OBRIGATORIA";
                }
                else if (curvaMaisProximaGeral != null && labelsMaisProximaGeral != null && labelsMaisProximaGeral.Count > 0)
                {
                    // Only owned bends were found, so the outputs are cleared again and motivo
                    // records the refusal with the closest bend's scoring details.
                    curvaFonteId = -1L;
                    curvaFonte = null;
                    labelsCurva = null;
                    motivo = motivoMaisProximaGeral + "; Escolha=RECUSOU_CURVA_JA_USADA_REGRA_UNICA_OBRIGATORIA";
                }

                // Trava de reaproveitamento: a curva encontrada vira fonte exclusiva deste vertical.
                if (curvaFonte != null && labelsCurva != null && labelsCurva.Count > 0)
                {
                    // The vertical-to-bend entry is overwritten on each success. The
                    // bend-to-vertical entry is written only if absent, so the first vertical to
                    // claim a bend keeps it and later verticals see it as owned.
                    if (_belravelV208CurvaFontePorVertical != null)
                        _belravelV208CurvaFontePorVertical[ownerId] = curvaFonteId;
                    if (_belravelV208VerticalPorCurvaFonte != null && !_belravelV208VerticalPorCurvaFonte.ContainsKey(curvaFonteId))
                        _belravelV208VerticalPorCurvaFonte[curvaFonteId] = ownerId;
                }

                // True exactly when a bend and a non-empty label list were assigned; the reuse
                // path has already returned before this.
                return curvaFonte != null && labelsCurva != null && labelsCurva.Count > 0;
            }
            catch (Exception exV206)
            {
                // Any unexpected exception turns into a false result, with its type and message
                // kept in motivo.
                motivo = "V206_ERRO: " + exV206.GetType().Name + " - " + exV206.Message;
                return false;
            }
        }

        /// <summary>
        /// Clears the CSV path. While the path is empty, both CSV writers below return without
        /// touching any file.
        /// </summary>
        private void BelravelV250IniciarCsvContinuidadeQdc(Document doc, View view, GraphBuildResult graph)
        {
            _belravelV250CsvPath = null;
        }

        /// <summary>
        /// Appends one generic row of 17 semicolon-separated columns in the same layout as the
        /// element rows: timestamp, stage, element id, source id, two empty columns, previous and
        /// next node, quantity, detail, then seven empty columns. Ids of zero or less are written
        /// as empty cells.
        /// </summary>
        private void BelravelV250Csv(string etapa, long elementoId, long fonteId, string noAnterior, string noSeguinte, string quantidade, string detalhe)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_belravelV250CsvPath)) return;
                // The shared lock serialises appends, and the file is reopened in append mode with
                // UTF-8 on every call. Any I/O error is swallowed, so logging never interrupts the
                // caller.
                lock (BELRAVEL_V250_CSV_LOCK)
                {
                    using (StreamWriter sw = new StreamWriter(_belravelV250CsvPath, true, System.Text.Encoding.UTF8))
                    {
                        sw.WriteLine(string.Join(";", new[]
                        {
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                            BelravelV250CsvSafe(etapa),
                            elementoId > 0 ? elementoId.ToString(CultureInfo.InvariantCulture) : "",
                            fonteId > 0 ? fonteId.ToString(CultureInfo.InvariantCulture) : "",
                            "",
                            "",
                            BelravelV250CsvSafe(noAnterior),
                            BelravelV250CsvSafe(noSeguinte),
                            BelravelV250CsvSafe(quantidade),
                            BelravelV250CsvSafe(detalhe),
                            "",
                            "",
                            "",
                            "",
                            "",
                            "",
                            ""
                        }));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Appends one element row in the same 17-column layout. It fills category, type name plus
        /// element name, previous and next node, the six conductor totals (FA, FB, FC, N, R, T) and
        /// a summary of the "mm" parameters.
        /// </summary>
        private void BelravelV250CsvElemento(string etapa, Element elemento, long fonteId, string noAnterior, string noSeguinte)
        {
            try
            {
                // Returns before reading any parameters when logging is off, so the parameter
                // scans cost nothing then.
                if (elemento == null || string.IsNullOrWhiteSpace(_belravelV250CsvPath)) return;

                string categoria = "";
                string descricao = "";
                try { categoria = elemento.Category != null ? elemento.Category.Name : ""; } catch { }
                // If reading the name fails, the description falls back to the runtime type name
                // alone.
                try { descricao = elemento.GetType().Name + " | " + SafeString(elemento.Name); } catch { descricao = elemento.GetType().Name; }

                Dictionary<string, int> totais = BelravelV250LerTotaisCondutores(elemento);
                string parametros = BelravelV250ResumoParametrosCondutores(elemento);

                lock (BELRAVEL_V250_CSV_LOCK)
                {
                    using (StreamWriter sw = new StreamWriter(_belravelV250CsvPath, true, System.Text.Encoding.UTF8))
                    {
                        sw.WriteLine(string.Join(";", new[]
                        {
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                            BelravelV250CsvSafe(etapa),
                            BelravelIdInt(elemento.Id).ToString(CultureInfo.InvariantCulture),
                            fonteId > 0 ? fonteId.ToString(CultureInfo.InvariantCulture) : "",
                            BelravelV250CsvSafe(categoria),
                            BelravelV250CsvSafe(descricao),
                            BelravelV250CsvSafe(noAnterior),
                            BelravelV250CsvSafe(noSeguinte),
                            "",
                            "",
                            BelravelV250Total(totais, "FA").ToString(CultureInfo.InvariantCulture),
                            BelravelV250Total(totais, "FB").ToString(CultureInfo.InvariantCulture),
                            BelravelV250Total(totais, "FC").ToString(CultureInfo.InvariantCulture),
                            BelravelV250Total(totais, "N").ToString(CultureInfo.InvariantCulture),
                            BelravelV250Total(totais, "R").ToString(CultureInfo.InvariantCulture),
                            BelravelV250Total(totais, "T").ToString(CultureInfo.InvariantCulture),
                            BelravelV250CsvSafe(parametros)
                        }));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sums integer and double parameters whose names contain "mm" into six buckets, keyed by
        /// phase words in the accent-free, upper-case name. The dictionary is pre-seeded with
        /// zeros, so every key exists even when nothing matches.
        /// </summary>
        private Dictionary<string, int> BelravelV250LerTotaisCondutores(Element elemento)
        {
            Dictionary<string, int> total = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                { "FA", 0 }, { "FB", 0 }, { "FC", 0 }, { "N", 0 }, { "R", 0 }, { "T", 0 }
            };

            try
            {
                foreach (Parameter par in elemento.Parameters)
                {
                    try
                    {
                        if (par == null || par.Definition == null) continue;
                        string nome = par.Definition.Name ?? "";
                        // The "mm" test is a case-insensitive substring match on the parameter
                        // name.
                        if (nome.IndexOf("mm", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        int valor = 0;

                        // Doubles are rounded to the nearest integer with Math.Round's default
                        // to-even rule: 2.5 becomes 2 and 3.5 becomes 4. Other storage types are
                        // ignored.
                        if (par.StorageType == StorageType.Integer)
                            valor = par.AsInteger();
                        else if (par.StorageType == StorageType.Double)
                            valor = (int)Math.Round(par.AsDouble());
                        else
                            continue;

                        if (valor == 0) continue;

                        // The first matching keyword wins in this order: FASE A, FASE B, FASE C,
                        // NEUTRO, RETORNO, TERRA. A name containing none of them adds to no
                        // bucket. For example, a parameter named "Fase A 2,5mm" with value 3 adds
                        // 3 to FA.
                        string n = BelravelV251RemoverAcentos(nome).ToUpperInvariant();
                        if (n.Contains("FASE A")) total["FA"] += valor;
                        else if (n.Contains("FASE B")) total["FB"] += valor;
                        else if (n.Contains("FASE C")) total["FC"] += valor;
                        else if (n.Contains("NEUTRO")) total["N"] += valor;
                        else if (n.Contains("RETORNO")) total["R"] += valor;
                        else if (n.Contains("TERRA")) total["T"] += valor;
                    }
                    catch { }
                }
            }
            catch { }

            return total;
        }

        /// <summary>
        /// Builds a " | "-joined list of name=value for the same "mm" parameters, giving the raw
        /// values next to the summed totals. It returns an empty string when none qualify.
        /// </summary>
        private string BelravelV250ResumoParametrosCondutores(Element elemento)
        {
            List<string> partes = new List<string>();
            try
            {
                foreach (Parameter par in elemento.Parameters)
                {
                    try
                    {
                        if (par == null || par.Definition == null) continue;
                        string nome = par.Definition.Name ?? "";
                        if (nome.IndexOf("mm", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        string valor = "";

                        if (par.StorageType == StorageType.Integer)
                            valor = par.AsInteger().ToString(CultureInfo.InvariantCulture);
                        else if (par.StorageType == StorageType.Double)
                            valor = par.AsDouble().ToString("0.###", CultureInfo.InvariantCulture);
                        else
                            continue;

                        // A double is formatted with "0.###", so any value that rounds to 0 at
                        // three decimals comes out as "0" and is skipped like an integer zero.
                        if (valor == "0" || valor == "0.000") continue;
                        partes.Add(nome + "=" + valor);
                    }
                    catch { }
                }
            }
            catch { }
            return string.Join(" | ", partes);
        }

        /// <summary>
        /// Decomposes the text to FormD, drops the non-spacing marks and recomposes it, so "Ã"
        /// becomes "A" and "ç" becomes "c". Null or whitespace input returns an empty string, and
        /// on failure the input is returned unchanged.
        /// </summary>
        private static string BelravelV251RemoverAcentos(string texto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto)) return string.Empty;

                string normalizado = texto.Normalize(System.Text.NormalizationForm.FormD);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (char ch in normalizado)
                {
                    if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                        sb.Append(ch);
                }
                return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
            }
            catch
            {
                return texto ?? string.Empty;
            }
        }

        private static int BelravelV250Total(Dictionary<string, int> valores, string chave)
        {
            // A null dictionary or a missing key yields 0, so a totals cell is never blank.
            try { int v; return valores != null && valores.TryGetValue(chave, out v) ? v : 0; } catch { return 0; }
        }

        private static string BelravelV250CsvSafe(string texto)
        {
            // Semicolons become commas and line breaks become spaces, so each value stays in its
            // own column and each record on one line. Null becomes an empty cell.
            return (texto ?? "").Replace(";", ",").Replace("\r", " ").Replace("\n", " ");
        }
    }
}
