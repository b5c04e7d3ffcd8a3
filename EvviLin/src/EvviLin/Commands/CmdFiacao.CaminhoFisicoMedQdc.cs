/*
 * Finds a physical run of conduit-carrying Revit elements between a meter element (medidor) and a
 * panel element (qdc). BelravelEncontrarCaminhoFisicoMedQdc tries several strategies in order and
 * returns the first non-empty result. First it tries a connector-based search straight to the
 * meter, then to the meter's feeder box. Next it runs breadth-first searches from carriers near
 * the panel toward the box, toward carriers near the meter, and finally toward carriers near the
 * box. The two BFS helpers expand only through physically connected pass-through elements, record
 * each element's parent, and rebuild a path that keeps only run carriers. Errors are caught
 * locally, so callers get an empty list or double.MaxValue instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DB = Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        // =================================================================
        // BELRAVEL V307.2 — CORREÇÃO CIRÚRGICA DA ETAPA MED→QDC
        // Não reescreve a V307: apenas corrige o caminho FISICO_MED_QDC.
        // =================================================================

        private List<Element> BelravelEncontrarCaminhoFisicoAteElemento(Element origem, Element alvo)
        {
            // Single-source, single-target BFS. The result lists run carriers in origin-to-target
            // order; the origin itself is never included, and any failure gives an empty list.
            List<Element> resultado = new List<Element>();
            try
            {
                if (origem == null || alvo == null) return resultado;
                long origemIdInt = BelravelIdInt(origem.Id), alvoIdInt = BelravelIdInt(alvo.Id);
                // An unresolved id or a search from an element to itself yields no path, so a
                // zero-length route is never reported.
                if (origemIdInt <= 0 || alvoIdInt <= 0 || origemIdInt == alvoIdInt) return resultado;
                Queue<Element> fila = new Queue<Element>();
                Dictionary<long, long> anterior = new Dictionary<long, long>();
                Dictionary<long, Element> porId = new Dictionary<long, Element>();
                HashSet<long> visitados = new HashSet<long>();
                // The origin is marked visited before the loop so that no neighbour can enqueue it
                // again.
                fila.Enqueue(origem); visitados.Add(origemIdInt); porId[origemIdInt] = origem;
                bool encontrou = false; int contador = 0;
                // The 20000-dequeue cap bounds the work on large models. If the cap is hit before
                // the target is dequeued, encontrou stays false and the result is empty.
                while (fila.Count > 0 && contador < 20000)
                {
                    contador++;
                    Element atual = fila.Dequeue(); if (atual == null) continue;
                    long atualId = BelravelIdInt(atual.Id);
                    // The target is detected when it is dequeued rather than when it is enqueued.
                    // Because the queue is FIFO, the chain recorded in anterior is still one with
                    // the fewest hops.
                    if (atualId == alvoIdInt) { encontrou = true; break; }
                    foreach (Element vizinho in BelravelV252ElementosFisicamenteConectados(atual))
                    {
                        try
                        {
                            if (vizinho == null) continue;
                            long vizinhoId = BelravelIdInt(vizinho.Id);
                            if (vizinhoId <= 0 || visitados.Contains(vizinhoId)) continue;
                            bool ehAlvo = vizinhoId == alvoIdInt;
                            bool ehCaixaPassagemAlvo = BelravelEhCaixaPassagemAlvoAlimentador(vizinho);
                            // A neighbour counts as a pass-through node if it is a run carrier, a
                            // conduit fitting or bend, the feeder target box, or a generic
                            // pass-through node. Anything else is skipped unless it is the target.
                            bool ehNoPassagem = IsRunCarrier(vizinho) || EhConexaoOuCurvaEletroduto(vizinho) || ehCaixaPassagemAlvo || IsPassThroughNode(vizinho);
                            if (!ehAlvo && !ehNoPassagem) continue;
                            // Panel-like elements act as barriers that the search cannot walk
                            // through. The exception is the feeder target box, and the target
                            // itself is always admitted even when it is panel-like.
                            if (!ehAlvo && IsPanelLike(vizinho) && !ehCaixaPassagemAlvo) continue;
                            // The neighbour is marked visited at enqueue time so that it gets
                            // exactly one parent in anterior, which keeps the rebuilt chain
                            // acyclic.
                            visitados.Add(vizinhoId); anterior[vizinhoId] = atualId; porId[vizinhoId] = vizinho; fila.Enqueue(vizinho);
                        }
                        catch { }
                    }
                }
                if (!encontrou) return resultado;
                List<Element> caminhoInvertido = new List<Element>();
                long atualIdReconstrucao = alvoIdInt;
                int protecao = 0;
                // The walk goes backward from the target through anterior. The origin has no entry
                // in anterior here, so the loop ends by reaching origemIdInt rather than by a
                // failed lookup.
                while (atualIdReconstrucao != origemIdInt && protecao < 20000)
                {
                    protecao++;
                    // Only run carriers are kept, so fittings, boxes and pass-through nodes on the
                    // route are dropped. The target is kept if it is itself a run carrier.
                    if (porId.TryGetValue(atualIdReconstrucao, out Element el) && el != null && IsRunCarrier(el)) caminhoInvertido.Add(el);
                    // A missing parent means the chain is broken, and the method returns an empty
                    // list rather than a partial path.
                    if (!anterior.TryGetValue(atualIdReconstrucao, out long prev)) return resultado;
                    atualIdReconstrucao = prev;
                }
                if (atualIdReconstrucao != origemIdInt || caminhoInvertido.Count == 0) return resultado;
                caminhoInvertido.Reverse();
                // The list is deduplicated by id, keeping the first occurrence after reversal, so
                // order follows the route from the origin.
                return caminhoInvertido.Where(e => e != null && IsRunCarrier(e)).GroupBy(e => BelravelIdInt(e.Id)).Select(g => g.First()).ToList();
            }
            catch { return resultado; }
        }

        /// <summary>
        /// Reference points are the element's connection points plus its centre, deduplicated by a
        /// key of the X, Y and Z coordinates rounded to 5 decimals. For example, (1.000001, 2, 3)
        /// and (1.000004, 2, 3) both give the key "1|2|3" and collapse into one point.
        /// </summary>
        private List<XYZ> BelravelPontosReferenciaElementoMedQdc(Element elemento)
        {
            List<XYZ> pontos = new List<XYZ>();
            try
            {
                if (elemento == null) return pontos;
                pontos.AddRange(GetElementConnectionPointsSafe(elemento).Where(p => p != null));
                XYZ centro = GetElementCenter(elemento);
                if (centro != null) pontos.Add(centro);
                return pontos.Where(p => p != null).GroupBy(p => Math.Round(p.X, 5).ToString(CultureInfo.InvariantCulture) + "|" + Math.Round(p.Y, 5).ToString(CultureInfo.InvariantCulture) + "|" + Math.Round(p.Z, 5).ToString(CultureInfo.InvariantCulture)).Select(g => g.First()).ToList();
            }
            catch { return pontos; }
        }

        /// <summary>
        /// Computes the smallest distance over all pairs of reference points, in internal feet.
        /// double.MaxValue means "not measurable", and callers treat it as out of range.
        /// </summary>
        private double BelravelDistanciaMinimaEntreElementosMedQdcFt(Element a, Element b)
        {
            try
            {
                if (a == null || b == null) return double.MaxValue;
                List<XYZ> pa = BelravelPontosReferenciaElementoMedQdc(a), pb = BelravelPontosReferenciaElementoMedQdc(b);
                if (pa.Count == 0 || pb.Count == 0) return double.MaxValue;
                double min = double.MaxValue;
                foreach (XYZ p in pa) foreach (XYZ q in pb)
                {
                    try { double d = p.DistanceTo(q); if (d < min) min = d; } catch { }
                }
                return min;
            }
            catch { return double.MaxValue; }
        }

        private List<Element> BelravelColetarPortadoresProximosMedQdc(
            GraphBuildResult graph,
            Element referencia,
            double toleranciaFt,
            int maximo)
        {
            List<Element> coletados = new List<Element>();
            try
            {
                // A non-positive tolerance or missing input returns an empty list, so the
                // tolerance loops in the main method simply move on to their next step.
                if (graph == null || graph.Elements == null || referencia == null || toleranciaFt <= 0) return coletados;
                long referenciaId = BelravelIdInt(referencia.Id);
                // The candidates are run carriers and conduit fittings other than the reference
                // element, ordered by distance with ties broken by id. Math.Max(1, maximo) keeps
                // at least one slot even when maximo is zero or negative.
                coletados = graph.Elements.Values
                    .Where(e => e != null && BelravelIdInt(e.Id) > 0 && BelravelIdInt(e.Id) != referenciaId && (IsRunCarrier(e) || EhConexaoOuCurvaEletroduto(e)))
                    .Select(e => new { Elemento = e, Distancia = BelravelDistanciaMinimaEntreElementosMedQdcFt(referencia, e) })
                    .Where(x => x.Distancia != double.MaxValue && x.Distancia <= toleranciaFt)
                    .OrderBy(x => x.Distancia)
                    .ThenBy(x => BelravelIdInt(x.Elemento.Id))
                    .Take(Math.Max(1, maximo))
                    .Select(x => x.Elemento)
                    .GroupBy(e => BelravelIdInt(e.Id))
                    .Select(g => g.First())
                    .ToList();
            }
            catch { }
            // Deduplication runs after Take, so if graph.Elements holds the same id twice the list
            // can be shorter than maximo.
            return coletados;
        }

        private List<Element> BelravelEncontrarCaminhoFisicoEntrePortadoresMedQdc(
            IEnumerable<Element> origens,
            IEnumerable<Element> alvos)
        {
            List<Element> bestPath = new List<Element>();
            try
            {
                // Both inputs are null-tolerant and are deduplicated by id before the search
                // starts.
                List<Element> origemLista = (origens ?? Enumerable.Empty<Element>()).Where(e => e != null).GroupBy(e => BelravelIdInt(e.Id)).Select(g => g.First()).ToList();
                List<Element> alvoLista = (alvos ?? Enumerable.Empty<Element>()).Where(e => e != null).GroupBy(e => BelravelIdInt(e.Id)).Select(g => g.First()).ToList();
                if (origemLista.Count == 0 || alvoLista.Count == 0) return bestPath;
                // Target ids are held in a set so that each neighbour check costs constant time.
                HashSet<long> alvoIds = new HashSet<long>(alvoLista.Select(e => (long)BelravelIdInt(e.Id)).Where(id => id > 0));
                Queue<Element> fila = new Queue<Element>();
                Dictionary<long, long> anterior = new Dictionary<long, long>();
                Dictionary<long, Element> porId = new Dictionary<long, Element>();
                HashSet<long> visitados = new HashSet<long>();
                foreach (Element origem in origemLista)
                {
                    long origemId = BelravelIdInt(origem.Id);
                    // Origins with a non-positive or repeated id are skipped. Every remaining
                    // origin starts as a BFS root at distance zero.
                    if (origemId <= 0 || !visitados.Add(origemId)) continue;
                    // A parent of 0 marks a root, and reconstruction stops when it reaches a
                    // parent of 0 or less.
                    fila.Enqueue(origem); porId[origemId] = origem; anterior[origemId] = 0;
                }
                long alvoEncontrado = 0; int contador = 0;
                // This multi-source search allows up to 30000 dequeues before giving up.
                while (fila.Count > 0 && contador < 30000)
                {
                    contador++;
                    Element atual = fila.Dequeue(); if (atual == null) continue;
                    long atualId = BelravelIdInt(atual.Id);
                    // The first target dequeued wins, which makes it the target with the fewest
                    // hops from any origin. On ties, the root enqueued earlier wins, and roots
                    // arrive in nearest-first order from the collector.
                    if (alvoIds.Contains(atualId)) { alvoEncontrado = atualId; break; }
                    foreach (Element vizinho in BelravelV252ElementosFisicamenteConectados(atual))
                    {
                        try
                        {
                            if (vizinho == null) continue;
                            long vizinhoId = BelravelIdInt(vizinho.Id);
                            if (vizinhoId <= 0 || visitados.Contains(vizinhoId)) continue;
                            bool ehAlvo = alvoIds.Contains(vizinhoId);
                            bool ehCaixaPassagemAlvo = BelravelEhCaixaPassagemAlvoAlimentador(vizinho);
                            bool ehNoPassagem = IsRunCarrier(vizinho) || EhConexaoOuCurvaEletroduto(vizinho) || ehCaixaPassagemAlvo || IsPassThroughNode(vizinho);
                            if (!ehAlvo && !ehNoPassagem) continue;
                            // The same admission rules as the single-target search apply, so
                            // panels still block the walk except for the feeder target box.
                            if (!ehAlvo && IsPanelLike(vizinho) && !ehCaixaPassagemAlvo) continue;
                            visitados.Add(vizinhoId); anterior[vizinhoId] = atualId; porId[vizinhoId] = vizinho; fila.Enqueue(vizinho);
                        }
                        catch { }
                    }
                }
                if (alvoEncontrado <= 0) return bestPath;
                List<Element> caminho = new List<Element>();
                long currentId = alvoEncontrado;
                int protecao = 0;
                while (currentId > 0 && protecao < 30000)
                {
                    protecao++;
                    // Unlike the single-target version, the root origin is also added when it is a
                    // run carrier, because it is processed before the zero-parent check breaks the
                    // loop.
                    if (porId.TryGetValue(currentId, out Element el) && el != null && IsRunCarrier(el)) caminho.Add(el);
                    if (!anterior.TryGetValue(currentId, out long prev) || prev <= 0) break;
                    currentId = prev;
                }
                // A route made only of fittings, boxes or pass-through nodes produces no run
                // carriers and is reported as no path.
                if (caminho.Count == 0) return bestPath;
                caminho.Reverse();
                return caminho.Where(e => e != null && IsRunCarrier(e))
                    .GroupBy(e => BelravelIdInt(e.Id)).Select(g => g.First()).ToList();
            }
            catch { return bestPath; }
        }

        private void BelravelV302DiagMedQdc(string etapa, ElectricalSystem sistema, DB.Element medidor, DB.Element qdc, IEnumerable<DB.Element> trechos, string detalhe)
        {
            // Debug visual removido: não cria sólidos/legendas no modelo.
        }

        private List<DB.Element> BelravelEncontrarCaminhoFisicoMedQdc(
            GraphBuildResult graph,
            ElectricalSystem sistema,
            DB.Element qdc,
            DB.Element medidor)
        {
            // Every exit path returns a fresh list, so the caller may modify the result.
            List<DB.Element> vazio = new List<DB.Element>();
            try
            {
                // With missing input the method returns at once, without attempting any strategy.
                if (graph == null || qdc == null || medidor == null) { BelravelV302DiagMedQdc("FISICO_ENTRADA_INVALIDA", null, medidor, qdc, null, "graph/qdc/medidor nulo."); return vazio; }
                string diagPontuacao = string.Empty;
                List<DB.Element> caminhoDiretoQdcMed = new List<DB.Element>();
                // The direct connector search runs only when the meter has a physical
                // infrastructure reference. Otherwise the diagnostic text records why it was
                // skipped.
                if (BelravelV307ElementoTemReferenciaFisicaInfraestrutura(medidor))
                    caminhoDiretoQdcMed = BelravelEncontrarCaminhoFisicoPorConectoresMedQdc(qdc, medidor, sistema, medidor, qdc, "QDC_PARA_MED_DIRETO", null, out diagPontuacao);
                else
                    diagPontuacao = "MED sem AllRefs físico de infraestrutura; busca direta dispensada.";
                BelravelV302DiagMedQdc("FISICO_DIRETO", null, medidor, qdc, caminhoDiretoQdcMed, caminhoDiretoQdcMed != null && caminhoDiretoQdcMed.Count > 0 ? "Caminho direto QDC->MED encontrado por conectores. " + diagPontuacao : "Sem caminho direto QDC->MED por conectores. " + diagPontuacao);
                // The first strategy that yields carriers ends the method, and the later
                // strategies run only as fallbacks.
                if (caminhoDiretoQdcMed != null && caminhoDiretoQdcMed.Count > 0) return caminhoDiretoQdcMed;

                // BELRAVEL V302: o AllRefs MED→caixa como ÚNICO objetivo do BFS
                // não é suficiente em modelos reais de dupla entrada, onde o QDC
                // pode não ser coerente no grafo. Antes de cair para origens QDC,
                // tentamos o fluxo normal partindo dos portadores físicos realmente
                // vinculados ao MED em tolerâncias pequenas. Assim:
                // caixa → eletroduto terminal com MED → MED (+ 3/4", 40mm, etc.).
                double[] tolAncoraMedMm = { 300.0, 600.0, 1200.0 };
                // The panel-side anchor tolerances grow as 300, 600 and 1200 mm, and the
                // meter-side target tolerances as 250, 500 and 1000 mm. Smaller radii are tried
                // first so the closest carriers win.
                double[] tolAlvoMedMm = { 250.0, 500.0, 1000.0 };

                // BELRAVEL V307.2: a caixa/encaixe físico é uma parada obrigatória,
                // não uma borda proibida. Primeiro tentamos QDC → caixa *até alcançar
                // qualquer ponto/conector físico da caixa do alimentador*. Isso evita
                // depender de um snap único da rede do medidor e faz parar ao chegar
                // na caixa; o que aconteceria depois fica para a etapa MED→caixa.
                DB.Element caixaMedFisica = BelravelEncontrarCaixaAlvoFisicoDoMedidor(graph, medidor);
                // Finding the feeder box decides whether the two box-oriented stages run at all.
                BelravelV302DiagMedQdc("FISICO_CAIXA_MED_PRIORITARIA", null, medidor, qdc,
                    caixaMedFisica != null ? new List<DB.Element> { caixaMedFisica } : null,
                    caixaMedFisica != null ? "Caixa principal próxima ao MED encontrada; tentativa QDC->caixa terá prioridade." : "Nenhuma caixa principal próxima ao MED encontrada; seguirá para fallback por portadores próximos ao MED.");
                if (caixaMedFisica != null)
                {
                    string diagCaixaPontuacao = string.Empty;
                    string porta = string.Empty;
                    // A cached port name is used only when the target box stored for this system's
                    // id is this same box. Otherwise porta stays empty.
                    long sysKey = BelravelIdInt(sistema.Id);
                    if (_belravelV307ConectorAlvoPorSistema.TryGetValue(sysKey, out string porSistema) && _belravelV307CaixaAlvoPorSistema.TryGetValue(sysKey, out long caixaSistema) && caixaSistema == BelravelIdInt(caixaMedFisica.Id))
                        porta = porSistema;
                    // This connector search starts at the panel and ends at the box, with the
                    // meter passed along for context.
                    List<DB.Element> caminhoDiretoCaixa = BelravelEncontrarCaminhoFisicoPorConectoresMedQdc(
                        qdc, caixaMedFisica, sistema, medidor, qdc, "QDC_PARA_CAIXA_MED", porta, out diagCaixaPontuacao);
                    BelravelV302DiagMedQdc("FISICO_QDC_CAIXA_DIRETO_PRIORITARIO", null, medidor, qdc,
                        caminhoDiretoCaixa,
                        caminhoDiretoCaixa != null && caminhoDiretoCaixa.Count > 0
                            ? "Caminho obtido por conectores físicos até a porta exclusiva do MED na caixa-alvo. " + diagCaixaPontuacao
                            : "Sem caminho QDC->porta exclusiva da caixa; será usado fallback determinístico legado. " + diagCaixaPontuacao);
                    if (caminhoDiretoCaixa != null && caminhoDiretoCaixa.Count > 0)
                    {
                        BelravelV302DiagMedQdc("FISICO_CAMINHO_CAIXA_PRIORITARIO", null, medidor, qdc, caminhoDiretoCaixa,
                            "Origem=QDC; busca por conector; caminho termina ao alcançar um conector da caixa-alvo. " + diagCaixaPontuacao);
                        return caminhoDiretoCaixa;
                    }
                    // Origins near the panel are searched one at a time toward the box, nearest
                    // first. The first origin that reaches it wins, which differs from the
                    // multi-source search used later.
                    foreach (double tolCaixaMm in tolAncoraMedMm)
                    {
                        double tolCaixaFt = MmToFeet(tolCaixaMm);
                        List<DB.Element> origensCaixaMc = BelravelColetarPortadoresProximosMedQdc(graph, qdc, tolCaixaFt, 32);
                        // Multiplying by 304.8 turns feet back into millimetres for the message,
                        // so 300 mm is shown as 300 again.
                        BelravelV302DiagMedQdc("FISICO_ORIGENS_CAIXA_FALLBACK", null, medidor, qdc, origensCaixaMc, "TolQDCmm=" + (tolCaixaFt * 304.8).ToString("0.###", CultureInfo.InvariantCulture) + "; origens serão testadas individualmente.");
                        if (origensCaixaMc.Count == 0) continue;
                        foreach (DB.Element origemCaixaMc in origensCaixaMc)
                        {
                            if (origemCaixaMc == null) continue;
                            // The box is the only target, and it is not a run carrier, so the path
                            // ends at the box without passing through it.
                            List<DB.Element> candidatoCaixa = BelravelEncontrarCaminhoFisicoEntrePortadoresMedQdc(new[] { origemCaixaMc }, new[] { caixaMedFisica });
                            if (candidatoCaixa != null && candidatoCaixa.Count > 0)
                            {
                                BelravelV302DiagMedQdc("FISICO_CAMINHO_CAIXA_FALLBACK_ORIGEM_UNICA", null, medidor, qdc, candidatoCaixa,
                                    "TolQDCmm=" + (tolCaixaFt * 304.8).ToString("0.###", CultureInfo.InvariantCulture)
                                    + "; OrigemId=" + BelravelIdInt(origemCaixaMc.Id).ToString(CultureInfo.InvariantCulture)
                                    + "; caminho termina na caixa principal, sem atravessá-la.");
                                return candidatoCaixa;
                            }
                        }
                    }
                }

                // This stage also runs when a box exists but the attempts above found nothing.
                // With three anchor tolerances and three target tolerances, it makes up to nine
                // multi-source searches.
                foreach (double tolAncoraMm in tolAncoraMedMm)
                {
                    double tolAncoraFt = MmToFeet(tolAncoraMm);
                    // Up to 32 carriers near the panel become BFS roots, recollected at each
                    // anchor tolerance.
                    List<DB.Element> origensQdc = BelravelColetarPortadoresProximosMedQdc(graph, qdc, tolAncoraFt, 32);
                    BelravelV302DiagMedQdc("FISICO_ORIGENS", null, medidor, qdc, origensQdc, "TolQDCmm=" + (tolAncoraFt * 304.8).ToString("0.###", CultureInfo.InvariantCulture));
                    if (origensQdc.Count == 0) continue;

                    foreach (double tolAlvoMm in tolAlvoMedMm)
                    {
                        double tolAlvoFt = MmToFeet(tolAlvoMm);
                        // At most 4 carriers near the meter are used as targets, so only the
                        // closest ones count as the meter end.
                        List<DB.Element> alvosMed = BelravelColetarPortadoresProximosMedQdc(graph, medidor, tolAlvoFt, 4);
                        BelravelV302DiagMedQdc("FISICO_ALVOS_MED", null, medidor, qdc, alvosMed, "TolMEDmm=" + (tolAlvoFt * 304.8).ToString("0.###", CultureInfo.InvariantCulture));
                        if (alvosMed.Count == 0) continue;

                        // All panel-side origins are searched together toward all meter-side
                        // targets, and the nearest target by hops decides the result.
                        List<DB.Element> candidato = BelravelEncontrarCaminhoFisicoEntrePortadoresMedQdc(origensQdc, alvosMed);
                        BelravelV302DiagMedQdc("FISICO_CAMINHO_PORTADORES", null, medidor, qdc, candidato,
                            "TolQDCmm=" + (tolAncoraFt * 304.8).ToString("0.###", CultureInfo.InvariantCulture) + "; TolMEDmm=" + (tolAlvoFt * 304.8).ToString("0.###", CultureInfo.InvariantCulture));
                        if (candidato != null && candidato.Count > 0) return candidato;
                    }
                }

                // V302D: última busca local pelo destino real da etapa MED→caixa
                // do alimentador, sem voltar ao alvo único problemático.
                if (caixaMedFisica != null)
                {
                    // The last fallback aims at carriers around the feeder box instead of the
                    // meter.
                    foreach (double tolAncoraMm in tolAncoraMedMm)
                    {
                        double tolAncoraFt = MmToFeet(tolAncoraMm);
                        List<DB.Element> origensQdc = BelravelColetarPortadoresProximosMedQdc(graph, qdc, tolAncoraFt, 32);
                        if (origensQdc.Count == 0) continue;
                        // The box-side radius is fixed at 600 mm with up to 8 targets. It does not
                        // vary with the anchor tolerance, so only the panel side widens.
                        List<DB.Element> alvosCaixa = BelravelColetarPortadoresProximosMedQdc(graph, caixaMedFisica, MmToFeet(600.0), 8);
                        BelravelV302DiagMedQdc("FISICO_ALVOS_CAIXA", null, medidor, qdc, alvosCaixa, "TolCaixa=600mm");
                        if (alvosCaixa.Count == 0) continue;
                        List<DB.Element> candidatoCaixa = BelravelEncontrarCaminhoFisicoEntrePortadoresMedQdc(origensQdc, alvosCaixa);
                        BelravelV302DiagMedQdc("FISICO_CAMINHO_CAIXA", null, medidor, qdc, candidatoCaixa,
                            "TolQDCmm=" + (tolAncoraFt * 304.8).ToString("0.###", CultureInfo.InvariantCulture));
                        // Here the path ends at a carrier near the box rather than at the box
                        // itself.
                        if (candidatoCaixa != null && candidatoCaixa.Count > 0) return candidatoCaixa;
                    }
                }

                // Reaching this point means every strategy came back empty.
                BelravelV302DiagMedQdc("FISICO_FALHOU", null, medidor, qdc, null, "Nenhum caminho físico confirmado.");
                return vazio;
            }
            catch (Exception ex)
            {
                // Any exception in the strategies ends the search with an empty list instead of
                // propagating to the caller.
                BelravelV302DiagMedQdc("FISICO_EXCECAO", null, medidor, qdc, null, ex.ToString());
                return vazio;
            }
        }
    }
}
