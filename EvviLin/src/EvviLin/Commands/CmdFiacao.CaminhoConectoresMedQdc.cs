/*
 * Finds a route from an origin element to a target element through physically connected Revit
 * connectors, and returns the run-carrying elements along it in order. A least-cost search treats
 * each connector key as a state. Stepping through a connector's AllRefs into another element costs
 * nothing, while passing between two connectors of the same element adds a transition cost. The
 * distance, predecessor and connector maps all share these string keys, so each connector needs a
 * stable, distinct key. Each step is written to a diagnostic trace, and the out text either
 * summarises the route or says why the list is empty.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvviLin.Commands;

public partial class CmdFiacao : IExternalCommand
{
    /// <summary>
    /// Returns an empty list, never null, on every failure, with the reason in detalhe. When
    /// chaveConectorAlvoExata is set, only that connector key on the target ends the search;
    /// otherwise any connector owned by the target does.
    /// </summary>
    private List<Element> BelravelEncontrarCaminhoFisicoPorConectoresMedQdc(Element origem, Element alvo, ElectricalSystem sistemaDiag, Element medidorDiag, Element qdcDiag, string buscaDiag, string chaveConectorAlvoExata, out string detalhe)
    {
        // Shared empty return value for each early exit and for the outer catch.
        var resultado = new List<Element>();
        detalhe = string.Empty;
        try
        {
            if (origem == null || alvo == null) { detalhe = "origem/alvo nulo."; return resultado; }
            long origemId = BelravelIdInt(origem.Id);
            long alvoId = BelravelIdInt(alvo.Id);
            // Non-positive ids are rejected, and so is an origin equal to the target, because the
            // search then has nothing to cross.
            if (origemId <= 0 || alvoId <= 0 || origemId == alvoId) { detalhe = "ids de origem/alvo inválidos."; return resultado; }

            // Sorting by ordinal key fixes the seeding order, so repeated runs over the same model
            // produce the same trace and the same tie outcomes.
            var conectoresOrigem = GetConnectorList(origem)
                .Where(c => c != null)
                .Select(c => new { Conector = c, Chave = BelravelMedQdcChaveConector(c) })
                .Where(x => !string.IsNullOrWhiteSpace(x.Chave))
                .OrderBy(x => x.Chave, StringComparer.Ordinal)
                .Select(x => x.Conector)
                .ToList();

            // Connectors whose key is blank are dropped above, so an origin whose connectors all
            // lack keys ends here.
            if (conectoresOrigem.Count == 0)
            {
                detalhe = "origem sem conectores MEP utilizáveis.";
                BelravelV306DiagMedQdcTrace(buscaDiag, "BUSCA_FALHA", sistemaDiag, medidorDiag, qdcDiag, alvo, null, null, "", 0, 0, 0, 0, "SEM_ORIGEM", detalhe);
                return resultado;
            }

            BelravelV306DiagMedQdcTrace(
                buscaDiag,
                "BUSCA_INICIO",
                sistemaDiag,
                medidorDiag,
                qdcDiag,
                alvo,
                null,
                null,
                "",
                0,
                0,
                0,
                0,
                "INICIO",
                "OrigemId=" + origemId.ToString(CultureInfo.InvariantCulture) +
                "; AlvoId=" + alvoId.ToString(CultureInfo.InvariantCulture) +
                "; ConectoresOrigem=" + conectoresOrigem.Count.ToString(CultureInfo.InvariantCulture) +
                "; PortaAlvoExata=" + (string.IsNullOrWhiteSpace(chaveConectorAlvoExata) ? "NAO" : chaveConectorAlvoExata));

            // Busca de menor custo em que cada estado é uma porta física (conector).
            // A passagem interna entre portas de um mesmo elemento soma o custo de transição,
            // e o alvo só encerra a busca quando é atingido por uma porta.
            var distancias = new Dictionary<string, double>(StringComparer.Ordinal);
            // Maps each state to the key it was reached from. Origin states store an empty string,
            // which reconstruction uses as its stop marker.
            var anteriores = new Dictionary<string, string>(StringComparer.Ordinal);
            // Keeps the connector that produced each key, because paths are rebuilt from keys but
            // elements and positions come from the connectors.
            var conectoresPorChave = new Dictionary<string, Connector>(StringComparer.Ordinal);
            // States whose best cost is settled; later relaxations into them are rejected.
            var finalizados = new HashSet<string>(StringComparer.Ordinal);
            // SortedSet serves as the priority queue, and Min gives the cheapest pending entry. A
            // better cost adds a second entry instead of updating the old one, so outdated entries
            // are skipped when popped.
            var fila = new SortedSet<BelravelMedQdcFilaConectorItem>(new BelravelMedQdcFilaConectorComparer());

            // Every usable origin connector starts at cost 0, so the search may leave the origin
            // through any of its ports.
            foreach (var conectorOrigem in conectoresOrigem)
            {
                string chaveOrigem = BelravelMedQdcChaveConector(conectorOrigem);
                if (string.IsNullOrWhiteSpace(chaveOrigem)) continue;
                distancias[chaveOrigem] = 0;
                conectoresPorChave[chaveOrigem] = conectorOrigem;
                anteriores[chaveOrigem] = string.Empty;
                fila.Add(new BelravelMedQdcFilaConectorItem { Custo = 0, Chave = chaveOrigem, Conector = conectorOrigem });
                BelravelV306DiagMedQdcTrace(buscaDiag, "ORIGEM_CONECTOR", sistemaDiag, medidorDiag, qdcDiag, alvo, conectorOrigem, null, "ORIGEM", 0, 0, 0, 0, "ENFILEIRADO", "");
            }

            // Stays empty unless a target state is popped. An empty value after the loop means no
            // path was found.
            string estadoAlvo = string.Empty;
            // Counts every entry popped from the queue, including outdated and skipped ones, and
            // is checked against maxEstados.
            int processados = 0;
            // Relaxes one edge into proximo. It accepts a new key or a cost lower by more than
            // 1e-9, and otherwise keeps the existing entry. Any exception inside is swallowed, so
            // a bad connector drops only that edge.
            Action<Connector, string, double, string, double> relaxar = (proximo, chaveAnterior, novoCusto, tipoArestaDiag, custoArestaDiag) =>
            {
                try
                {
                    // The previous connector and its cost are looked up only for the trace; they
                    // do not affect whether the edge is accepted.
                    Connector conectorAnteriorDiag = null;
                    if (!string.IsNullOrWhiteSpace(chaveAnterior)) conectoresPorChave.TryGetValue(chaveAnterior, out conectorAnteriorDiag);
                    double custoAnteriorDiag = 0;
                    if (!string.IsNullOrWhiteSpace(chaveAnterior)) distancias.TryGetValue(chaveAnterior, out custoAnteriorDiag);

                    // NaN or infinite costs would break the queue ordering and the comparisons
                    // below, so they are rejected.
                    if (proximo == null || proximo.Owner == null || double.IsNaN(novoCusto) || double.IsInfinity(novoCusto))
                    {
                        BelravelV306DiagMedQdcTrace(buscaDiag, "RELAXAMENTO", sistemaDiag, medidorDiag, qdcDiag, alvo, conectorAnteriorDiag, proximo, tipoArestaDiag, custoAnteriorDiag, custoArestaDiag, novoCusto, processados, "REJEITADO_INVALIDO", "");
                        return;
                    }

                    string chaveProximo = BelravelMedQdcChaveConector(proximo);
                    if (string.IsNullOrWhiteSpace(chaveProximo))
                    {
                        BelravelV306DiagMedQdcTrace(buscaDiag, "RELAXAMENTO", sistemaDiag, medidorDiag, qdcDiag, alvo, conectorAnteriorDiag, proximo, tipoArestaDiag, custoAnteriorDiag, custoArestaDiag, novoCusto, processados, "REJEITADO_SEM_CHAVE", "");
                        return;
                    }
                    // A finalized key already holds its least cost, so any new offer can only be
                    // equal or higher.
                    if (finalizados.Contains(chaveProximo))
                    {
                        BelravelV306DiagMedQdcTrace(buscaDiag, "RELAXAMENTO", sistemaDiag, medidorDiag, qdcDiag, alvo, conectorAnteriorDiag, proximo, tipoArestaDiag, custoAnteriorDiag, custoArestaDiag, novoCusto, processados, "REJEITADO_FINALIZADO", "");
                        return;
                    }

                    bool aceitar = false;
                    string motivoRelax = string.Empty;
                    double custoExistente = double.MaxValue;
                    // On a failed lookup TryGetValue sets custoExistente to 0, and the trace below
                    // then shows 0 mm for a new state.
                    if (!distancias.TryGetValue(chaveProximo, out custoExistente))
                    {
                        aceitar = true;
                        motivoRelax = "NOVO_ESTADO";
                    }
                    else if (novoCusto < custoExistente - 1e-9)
                    {
                        aceitar = true;
                        motivoRelax = "CUSTO_MENOR";
                    }
                    else
                    {
                        // The 1e-9 tolerance absorbs floating-point noise. With an existing 1.0
                        // and a new 1.0000000005, the difference is 5e-10, so the first path is
                        // kept as a tie.
                        motivoRelax = Math.Abs(novoCusto - custoExistente) <= 1e-9 ? "EMPATE_MANTEM_PRIMEIRO" : "CUSTO_MAIOR";
                    }
                    if (!aceitar)
                    {
                        // Costs are multiplied by 304.8 to report millimetres, following the Mm
                        // label; for example 2.5 gives 762.
                        BelravelV306DiagMedQdcTrace(buscaDiag, "RELAXAMENTO", sistemaDiag, medidorDiag, qdcDiag, alvo, conectorAnteriorDiag, proximo, tipoArestaDiag, custoAnteriorDiag, custoArestaDiag, novoCusto, processados, "IGNORADO", motivoRelax + "; CustoExistenteMm=" + (custoExistente * 304.8).ToString("0.###", CultureInfo.InvariantCulture));
                        return;
                    }

                    // Storing the predecessor together with the cost keeps reconstruction
                    // consistent with the cheapest path recorded so far.
                    distancias[chaveProximo] = novoCusto;
                    anteriores[chaveProximo] = chaveAnterior ?? string.Empty;
                    conectoresPorChave[chaveProximo] = proximo;
                    fila.Add(new BelravelMedQdcFilaConectorItem { Custo = novoCusto, Chave = chaveProximo, Conector = proximo });
                    BelravelV306DiagMedQdcTrace(buscaDiag, "RELAXAMENTO", sistemaDiag, medidorDiag, qdcDiag, alvo, conectorAnteriorDiag, proximo, tipoArestaDiag, custoAnteriorDiag, custoArestaDiag, novoCusto, processados, "ATUALIZADO", motivoRelax);
                }
                catch { }
            };

            // Limits how many queue entries are popped, so a large or heavily connected network
            // cannot keep the loop running without bound.
            var maxEstados = 60000;
            while (fila.Count > 0 && processados < maxEstados)
            {
                // Takes the cheapest entry; the order among equal costs depends on
                // BelravelMedQdcFilaConectorComparer.
                var atual = fila.Min;
                fila.Remove(atual);
                processados++;
                if (atual == null || atual.Conector == null || string.IsNullOrWhiteSpace(atual.Chave)) continue;
                // A key absent from distancias has no recorded cost to compare against, so its
                // entry is skipped.
                if (!distancias.TryGetValue(atual.Chave, out var custoFinal)) continue;
                // This entry was overtaken by a cheaper relaxation of the same key. For example,
                // an entry at 3.0 is skipped once distancias holds 2.0.
                if (atual.Custo > custoFinal + 1e-9) continue;
                // A key can be finalized only once; a second entry with the same cost is dropped
                // here.
                if (!finalizados.Add(atual.Chave)) continue;

                BelravelV306DiagMedQdcTrace(buscaDiag, "ESTADO_FINALIZADO", sistemaDiag, medidorDiag, qdcDiag, alvo, atual.Conector, null, "", atual.Custo, 0, atual.Custo, processados, "PROCESSAR", "FilaRestante=" + fila.Count.ToString(CultureInfo.InvariantCulture));

                var conectorAtual = atual.Conector;
                Element owner = null;
                // Reading Owner may throw, so that failure is caught and the state is skipped
                // instead of ending the whole search.
                try { owner = conectorAtual.Owner; } catch { }
                if (owner == null) continue;

                long ownerId = BelravelIdInt(owner.Id);
                // The target is checked before it is expanded. The target therefore ends the
                // search rather than being crossed, unless the exact-port rule below sends the
                // loop on.
                if (ownerId == alvoId)
                {
                    // Quando a busca foi criada por ALIMENTADOR DEFINIDO PELO USUARIO,
                    // unidade/porta específica do alvo também é parte da origem semântica.
                    // Enquanto o alvo não for tocado naquela porta, nenhum relaxamento com
                    // custo maior deve convertê-lo em destino.
                    if (!string.IsNullOrWhiteSpace(chaveConectorAlvoExata) &&
                        !string.Equals(atual.Chave, chaveConectorAlvoExata, StringComparison.Ordinal))
                        continue;

                    // Because entries leave the queue in cost order, the first matching target
                    // state popped is the cheapest acceptable one.
                    estadoAlvo = atual.Chave;
                    BelravelV306DiagMedQdcTrace(buscaDiag, "ALVO_ENCONTRADO", sistemaDiag, medidorDiag, qdcDiag, alvo, conectorAtual, null, "", atual.Custo, 0, atual.Custo, processados, "PARAR", string.IsNullOrWhiteSpace(chaveConectorAlvoExata) ? "Alvo por elemento." : "Porta-alvo específica confirmada.");
                    break;
                }

                // Uma porta só alcança outros elementos pelo relacionamento físico cujo
                // AllRefs a contém.
                var entradasPorAllRefs = new List<Connector>();
                try
                {
                    // Only connections to other elements that
                    // BelravelMedQdcPodeAtravessarElementoPorConector accepts are collected, so
                    // elements it refuses are never entered.
                    if (conectorAtual.AllRefs != null)
                        foreach (Connector conectado in conectorAtual.AllRefs)
                            if (conectado != null && conectado.Owner != null)
                            {
                                long idConectado = BelravelIdInt(conectado.Owner.Id);
                                if (idConectado > 0 && idConectado != ownerId &&
                                    BelravelMedQdcPodeAtravessarElementoPorConector(conectado.Owner, origemId, alvoId))
                                    entradasPorAllRefs.Add(conectado);
                            }
                }
                catch { }

                // Ordinal key order makes the sequence of relaxations, and so which path wins a
                // tie, repeatable.
                foreach (var entrada in entradasPorAllRefs
                    .Select(c => new { Conector = c, Chave = BelravelMedQdcChaveConector(c) })
                    .Where(x => !string.IsNullOrWhiteSpace(x.Chave))
                    .OrderBy(x => x.Chave, StringComparer.Ordinal)
                    .Select(x => x.Conector))
                {
                    // An edge through AllRefs adds nothing to the cost, so total cost comes only
                    // from internal passages.
                    relaxar.Invoke(entrada, atual.Chave, atual.Custo, "ALLREFS", 0);
                }

                // A outra extremidade do próprio elemento gera SOMENTE a passagem interna.
                if (ownerId != origemId && BelravelMedQdcPodeAtravessarElementoPorConector(owner, origemId, alvoId))
                {
                    // The origin element is never crossed internally, so a route cannot leave
                    // through one origin port and return through another. All other connectors of
                    // an accepted owner become candidate exits; the entry connector itself is
                    // excluded.
                    var saidasInternas = GetConnectorList(owner)
                        .Where(c => c != null)
                        .Select(c => new { Conector = c, Chave = BelravelMedQdcChaveConector(c) })
                        .Where(x => !string.IsNullOrWhiteSpace(x.Chave) && !string.Equals(x.Chave, atual.Chave, StringComparison.Ordinal))
                        .OrderBy(x => x.Chave, StringComparer.Ordinal)
                        .Select(x => x.Conector)
                        .ToList();
                    // Adds the entry connector back to the count. For an owner with three keyed
                    // connectors, there are two exits and the total is 3.
                    int totalConectoresOwner = saidasInternas.Count + 1;
                    foreach (var saida in saidasInternas)
                    {
                        double custoTransicao = BelravelMedQdcCustoTransicaoInternaConector(owner, conectorAtual, saida, totalConectoresOwner);
                        // A transition cost of double.MaxValue marks a blocked passage, so no edge
                        // is added for that exit.
                        if (custoTransicao == double.MaxValue) continue;
                        relaxar.Invoke(saida, atual.Chave, atual.Custo + custoTransicao, "INTERNA", custoTransicao);
                    }
                }
            }

            // Reached when the queue empties or the limit stops the search before any acceptable
            // target state is popped.
            if (string.IsNullOrWhiteSpace(estadoAlvo))
            {
                detalhe = "sem caminho por conectores; estados=" + processados.ToString(CultureInfo.InvariantCulture);
                BelravelV306DiagMedQdcTrace(buscaDiag, "BUSCA_FIM", sistemaDiag, medidorDiag, qdcDiag, alvo, null, null, "", 0, 0, 0, processados, "SEM_CAMINHO", detalhe);
                return resultado;
            }

            // Reconstrução pelos estados de conector, do alvo até a origem.
            var caminhoChaves = new List<string>();
            // Guards against looping through predecessor links while walking back from the target.
            var chavesDiag = new HashSet<string>(StringComparer.Ordinal);
            string chaveAtualDiag = estadoAlvo;
            int guardaReconstrucao = 0;
            bool reconstrucaoAtingiuOrigem = false;
            // Walks predecessor links from the target state back to a state with an empty
            // predecessor, which only seeded origin connectors have.
            while (!string.IsNullOrWhiteSpace(chaveAtualDiag) && guardaReconstrucao < maxEstados)
            {
                guardaReconstrucao++;
                // A repeated key means the predecessor links form a loop, so the result is
                // abandoned instead of looping.
                if (!chavesDiag.Add(chaveAtualDiag))
                {
                    detalhe = "ciclo detectado na reconstrução por conectores; chave=" + chaveAtualDiag + "; estados=" + guardaReconstrucao.ToString(CultureInfo.InvariantCulture);
                    return resultado;
                }
                caminhoChaves.Add(chaveAtualDiag);
                if (!anteriores.TryGetValue(chaveAtualDiag, out var chaveAnteriorDiag))
                {
                    detalhe = "predecessor ausente na reconstrução por conectores; chave=" + chaveAtualDiag;
                    return resultado;
                }
                // The chain must end on a connector owned by the origin. Otherwise the path is
                // rejected below.
                if (string.IsNullOrWhiteSpace(chaveAnteriorDiag))
                {
                    Connector conectorRaiz = null;
                    if (conectoresPorChave.TryGetValue(chaveAtualDiag, out conectorRaiz) &&
                        conectorRaiz != null && conectorRaiz.Owner != null &&
                        BelravelIdInt(conectorRaiz.Owner.Id) == origemId)
                        reconstrucaoAtingiuOrigem = true;
                    break;
                }
                chaveAtualDiag = chaveAnteriorDiag;
            }
            // Checked before the limit test, so a walk cut short by the limit reports this
            // message.
            if (!reconstrucaoAtingiuOrigem)
            {
                detalhe = "reconstrução não terminou em conector do QDC de origem; estados=" + guardaReconstrucao.ToString(CultureInfo.InvariantCulture);
                return resultado;
            }
            // Stops the path from being used if the backward walk used up the whole state limit.
            if (guardaReconstrucao >= maxEstados)
            {
                detalhe = "limite de segurança atingido na reconstrução por conectores.";
                return resultado;
            }
            // After reversing, the keys run from the origin port to the target port.
            caminhoChaves.Reverse(); // origem ... alvo, sempre por conectores físicos.

            // Traces each chosen state with the edge to the next state. The edge counts as
            // internal when both connectors belong to the same owner, and through AllRefs
            // otherwise.
            for (int iDiagCaminho = 0; iDiagCaminho < caminhoChaves.Count; iDiagCaminho++)
            {
                var chaveDiag = caminhoChaves[iDiagCaminho];
                Connector conectorDiag = null;
                conectoresPorChave.TryGetValue(chaveDiag, out conectorDiag);
                Connector conectorProximoDiag = null;
                if (iDiagCaminho + 1 < caminhoChaves.Count)
                    conectoresPorChave.TryGetValue(caminhoChaves[iDiagCaminho + 1], out conectorProximoDiag);
                double custoEstadoDiag = 0;
                distancias.TryGetValue(chaveDiag, out custoEstadoDiag);
                string tipoArestaDiagCaminho = string.Empty;
                double custoArestaDiagCaminho = 0;
                if (conectorDiag != null && conectorProximoDiag != null && conectorDiag.Owner != null && conectorProximoDiag.Owner != null)
                {
                    long ownerAtualDiag = BelravelIdInt(conectorDiag.Owner.Id);
                    long ownerProximoDiag = BelravelIdInt(conectorProximoDiag.Owner.Id);
                    if (ownerAtualDiag == ownerProximoDiag)
                    {
                        tipoArestaDiagCaminho = "INTERNA";
                        // The internal cost is recomputed for the trace using the owner's full
                        // connector list as the count.
                        custoArestaDiagCaminho = BelravelMedQdcCustoTransicaoInternaConector(conectorDiag.Owner, conectorDiag, conectorProximoDiag, GetConnectorList(conectorDiag.Owner).Count);
                    }
                    else
                    {
                        tipoArestaDiagCaminho = "ALLREFS";
                        custoArestaDiagCaminho = 0;
                    }
                }
                BelravelV306DiagMedQdcTrace(buscaDiag, "CAMINHO_ESTADO", sistemaDiag, medidorDiag, qdcDiag, alvo, conectorDiag, conectorProximoDiag, tipoArestaDiagCaminho, custoEstadoDiag, custoArestaDiagCaminho, custoEstadoDiag + custoArestaDiagCaminho, iDiagCaminho, "ESCOLHIDO", "Estado=" + (iDiagCaminho + 1).ToString(CultureInfo.InvariantCulture) + "/" + caminhoChaves.Count.ToString(CultureInfo.InvariantCulture));
            }

            // O caminho físico real é construído por elemento, na ordem do caminho escolhido pela
            // busca. Com rede multiporta o resultado pode atravessar um objeto por um conector e
            // sair por outro.
            var caminho = new List<Element>();
            // Each element is added to the path only once, even when the path enters and leaves it
            // through different connectors.
            var elementosVistos = new HashSet<long>();
            // Elements crossed internally that have more than two connectors.
            var multiportas = new HashSet<long>();
            // Sums the straight-line distances between the entry and exit connector origins of
            // each element crossed internally, separately from the scored cost.
            double distanciaFisicaPecas = 0;
            Connector conectorAnteriorPeca = null;
            foreach (var chaveCaminho in caminhoChaves)
            {
                Connector conectorCaminho = null;
                if (!conectoresPorChave.TryGetValue(chaveCaminho, out conectorCaminho) || conectorCaminho == null || conectorCaminho.Owner == null)
                    continue;

                Element owner = conectorCaminho.Owner;
                long ownerId = BelravelIdInt(owner.Id);
                // Only elements accepted by IsRunCarrier are returned, and the origin and target
                // are always left out.
                if (IsRunCarrier(owner) && ownerId != origemId && ownerId != alvoId && elementosVistos.Add(ownerId))
                    caminho.Add(owner);
                // Two consecutive keys with the same owner mean an internal passage, which is the
                // only case that adds length and may mark the element as multiport.
                if (conectorAnteriorPeca != null && conectorAnteriorPeca.Owner != null && BelravelIdInt(conectorAnteriorPeca.Owner.Id) == ownerId)
                {
                    try
                    {
                        var origemConector = conectorAnteriorPeca.Origin;
                        var destinoConector = conectorCaminho.Origin;
                        if (origemConector != null && destinoConector != null)
                            distanciaFisicaPecas += origemConector.DistanceTo(destinoConector);
                    }
                    catch { }
                    var conectoresDaPeca = GetConnectorList(owner);
                    if (conectoresDaPeca.Count > 2) multiportas.Add(ownerId);
                }
                conectorAnteriorPeca = conectorCaminho;
            }

            // A path made only of origin, target or non-carrier elements gives nothing to return.
            if (caminho.Count == 0)
            {
                detalhe = "caminho por conectores sem portadores graváveis.";
                return resultado;
            }

            double custoCaminho = 0;
            // The cost of the target state is the scored total, which includes all internal
            // transition costs.
            distancias.TryGetValue(estadoAlvo, out custoCaminho);
            // Multiport ids are sorted so the summary text is the same on every run.
            detalhe = "EstadosCaminho=" + caminhoChaves.Count.ToString(CultureInfo.InvariantCulture) +
                "; EstadosProcessados=" + processados.ToString(CultureInfo.InvariantCulture) +
                "; RaizQDC=SIM; Trechos=" + caminho.Count.ToString(CultureInfo.InvariantCulture) +
                "; ComprimentoFisicoMm=" + (distanciaFisicaPecas * 304.8).ToString("0.###", CultureInfo.InvariantCulture) +
                "; CustoPontuadoMm=" + (custoCaminho * 304.8).ToString("0.###", CultureInfo.InvariantCulture) +
                "; Multiportas=" + (multiportas.Count > 0 ? string.Join(",", multiportas.OrderBy(x => x)) : "NENHUM") +
                "; PortaAlvoExata=" + (string.IsNullOrWhiteSpace(chaveConectorAlvoExata) ? "NAO" : chaveConectorAlvoExata);

            // Logs each returned element with its position in the path, its id and its name.
            for (int i = 0; i < caminho.Count; i++)
            {
                var el = caminho[i];
                BelravelV306DiagMedQdcTrace(buscaDiag, "CAMINHO_TRECHO", sistemaDiag, medidorDiag, qdcDiag, alvo, null, null, "TRECHO", 0, 0, 0, i, "ESCOLHIDO", "SeqTrecho=" + (i + 1).ToString(CultureInfo.InvariantCulture) + "/" + caminho.Count.ToString(CultureInfo.InvariantCulture) + "; ElementId=" + BelravelIdInt(el.Id).ToString(CultureInfo.InvariantCulture) + "; Nome=" + SafeString(el.Name));
            }
            // The success trace is written last, after detalhe has been filled in with the
            // summary.
            BelravelV306DiagMedQdcTrace(buscaDiag, "BUSCA_FIM", sistemaDiag, medidorDiag, qdcDiag, alvo, null, null, "", custoCaminho, 0, custoCaminho, processados, "CAMINHO_OK", detalhe);
            return caminho;
        }
        catch (Exception ex)
        {
            // Any exception not caught earlier ends up here, so the method returns the empty list
            // with the message instead of throwing to its caller.
            detalhe = "excecao: " + ex.Message;
        }
        return resultado;
    }
}
