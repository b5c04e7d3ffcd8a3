/*
 * Finds conductor routes and circuit sizing for wiring tags and feeder summaries in a Revit model.
 * Two breadth-first searches return element-id paths: one walks a prebuilt graph of elements and
 * shared node keys, and the other walks live physical connections in the document. Sizing comes
 * first from a tab-separated record stored on each electrical circuit, and otherwise from a
 * project-wide snapshot kept on Project Information; the chosen section is then written into a
 * ConductorSummary. Circuit lookup reads the cache fields _belravelV271CircuitoPorChave and
 * _belravelV271SistemasCache when they hold data, and falls back to collecting circuits from the
 * document. Tag refresh and text-based element checks (meter, junction box) use the same
 * normalized-text helper so that matching ignores case, spaces and punctuation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Multi-source breadth-first search over the graph: every origin present in graph.Elements
        /// starts in the queue, so the path returned is the shortest one, by element count, from
        /// whichever origin is nearest to any destination. Neighbours are the elements that own
        /// edges on the current element's node keys. The path runs from origin to destination, and
        /// the list is empty on null or empty input, when no destination is reached, or on any
        /// exception.
        /// </summary>
        private List<long> BelravelV262EncontrarCaminhoNoGrafoEntreAncoras(GraphBuildResult graph, HashSet<long> origens, HashSet<long> destinos)
        {
            List<long> caminho = new List<long>();
            try
            {
                // Empty origin or destination sets cannot yield a path, so the method exits early
                // rather than searching.
                if (graph == null || graph.ElementNodes == null || graph.Adjacency == null || graph.Elements == null || origens == null || destinos == null || origens.Count == 0 || destinos.Count == 0)
                    return caminho;

                Queue<long> fila = new Queue<long>();
                Dictionary<long, long> anteriorPorElemento = new Dictionary<long, long>();
                HashSet<long> visitados = new HashSet<long>();

                foreach (long origemId in origens)
                {
                    // Origins are only checked for existence, not for the carrier filter below, so
                    // a panel or terminal can start a search but can never be stepped into later.
                    if (!graph.Elements.ContainsKey(origemId)) continue;
                    fila.Enqueue(origemId);
                    visitados.Add(origemId);
                    // -1 marks an origin, which ends the backward walk when the path is rebuilt.
                    anteriorPorElemento[origemId] = -1;
                }

                long destinoEncontrado = -1;
                while (fila.Count > 0)
                {
                    long atual = fila.Dequeue();
                    // The destination test is made on dequeue, so an origin that is also a
                    // destination returns a one-element path.
                    if (destinos.Contains(atual))
                    {
                        destinoEncontrado = atual;
                        break;
                    }

                    List<string> nodes;
                    if (!graph.ElementNodes.TryGetValue(atual, out nodes) || nodes == null) continue;

                    foreach (string nodeKey in nodes)
                    {
                        List<AdjEdge> edges;
                        if (string.IsNullOrWhiteSpace(nodeKey) || !graph.Adjacency.TryGetValue(nodeKey, out edges) || edges == null) continue;

                        foreach (AdjEdge edge in edges)
                        {
                            // Skips self-edges and edges without a valid owner id; a self-edge
                            // would otherwise re-add the current element.
                            if (edge == null || edge.OwnerElementId <= 0 || edge.OwnerElementId == atual) continue;
                            if (visitados.Contains(edge.OwnerElementId)) continue;

                            Element elementoViz;
                            if (!graph.Elements.TryGetValue(edge.OwnerElementId, out elementoViz) || elementoViz == null) continue;
                            // Only run carriers and pass-through nodes may be entered. Panels and
                            // terminal devices are then excluded even if they also qualify, so a
                            // destination is reachable only if it passes both filters.
                            if (!IsRunCarrier(elementoViz) && !IsPassThroughNode(elementoViz)) continue;
                            if (IsPanelLike(elementoViz) || IsTerminalDevice(elementoViz)) continue;

                            visitados.Add(edge.OwnerElementId);
                            anteriorPorElemento[edge.OwnerElementId] = atual;
                            fila.Enqueue(edge.OwnerElementId);
                        }
                    }
                }

                // Destination ids of zero or below are treated the same as not found.
                if (destinoEncontrado <= 0) return caminho;

                List<long> reverso = new List<long>();
                long cursor = destinoEncontrado;
                // Follows predecessors back from the destination, stopping at the -1 origin
                // marker. For example, with anterior 7→-1, 9→7 and 12→9, starting from 12 collects
                // 12, 9, 7, and the reversal gives 7, 9, 12.
                while (cursor > 0)
                {
                    reverso.Add(cursor);
                    long anterior;
                    if (!anteriorPorElemento.TryGetValue(cursor, out anterior) || anterior <= 0) break;
                    cursor = anterior;
                }

                reverso.Reverse();
                return reverso;
            }
            catch { return caminho; }
        }

        /// <summary>
        /// Collects the ids of run carriers that share at least one node key with the terminal,
        /// which are the run elements directly attached to it. Duplicates collapse in the set;
        /// other element kinds and null edges are ignored.
        /// </summary>
        private HashSet<long> BelravelV259ObterRunCarriersAncoradosAoTerminal(GraphBuildResult graph, TerminalAttachment terminal)
        {
            HashSet<long> resultado = new HashSet<long>();
            try
            {
                if (graph == null || terminal == null || terminal.NodeKeys == null || graph.Adjacency == null) return resultado;
                foreach (string nodeKey in terminal.NodeKeys)
                {
                    List<AdjEdge> edges;
                    if (string.IsNullOrWhiteSpace(nodeKey) || !graph.Adjacency.TryGetValue(nodeKey, out edges) || edges == null) continue;
                    foreach (AdjEdge edge in edges)
                    {
                        Element owner;
                        if (edge != null && edge.OwnerElementId > 0 && graph.Elements.TryGetValue(edge.OwnerElementId, out owner) && owner != null && IsRunCarrier(owner))
                            resultado.Add(edge.OwnerElementId);
                    }
                }
            }
            catch { }
            // Any exception leaves whatever was gathered so far in the set, rather than failing
            // the caller.
            return resultado;
        }

        /// <summary>
        /// Resolves the id in the document and asks IsIntermediateControlDevice; a non-positive id,
        /// a null document or any exception gives false.
        /// </summary>
        private bool BelravelV257TerminalEhIntermediario(Document doc, long terminalId)
        {
            try
            {
                if (doc == null || terminalId <= 0) return false;
                Element terminal = doc.GetElement(BelravelElementId(terminalId));
                return IsIntermediateControlDevice(terminal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Breadth-first search over live physical connections from inicio to destino, returning
        /// the element ids from inicio to destino, or an empty list when destino is not reached.
        /// Control devices can be crossed only when they carry the same command label as rawLabel,
        /// so the path cannot jump onto a different switched circuit.
        /// </summary>
        private List<long> BelravelV257EncontrarCaminhoFisicoEntreComandos(Element inicio, Element destino, string rawLabel)
        {
            List<long> caminho = new List<long>();
            try
            {
                if (inicio == null || destino == null || inicio.Document == null) return caminho;
                Document doc = inicio.Document;
                long origemId = BelravelIdInt(inicio.Id);
                long destinoId = BelravelIdInt(destino.Id);
                Queue<long> fila = new Queue<long>();
                Dictionary<long, long> anterior = new Dictionary<long, long>();
                HashSet<long> visitados = new HashSet<long>();
                fila.Enqueue(origemId);
                visitados.Add(origemId);
                // -1 marks the start, so the rebuild loop stops there.
                anterior[origemId] = -1;

                while (fila.Count > 0)
                {
                    long idAtual = fila.Dequeue();
                    // Stopping on dequeue means destino's neighbours are never expanded once the
                    // search reaches it.
                    if (idAtual == destinoId) break;

                    Element atual = doc.GetElement(BelravelElementId(idAtual));
                    if (atual == null) continue;
                    foreach (Element viz in BelravelV252ElementosFisicamenteConectados(atual))
                    {
                        if (viz == null) continue;
                        long vizId = BelravelIdInt(viz.Id);
                        if (vizId <= 0 || visitados.Contains(vizId)) continue;

                        bool podeAtravessar = IsRunCarrier(viz);
                        if (!podeAtravessar && IsControlDevice(viz))
                        {
                            // Rebuilds a label from the base circuit of rawLabel plus this
                            // device's command suffix; it must equal rawLabel exactly for the
                            // device to be crossed. This also applies to destino itself, which is
                            // visited only if it is a run carrier or a matching control device.
                            string rotulo = BuildFinalLabel(ExtractBaseCircuit(rawLabel), TryResolveCommandSuffix(viz));
                            podeAtravessar = StringEquals(rotulo, rawLabel);
                        }
                        if (!podeAtravessar) continue;

                        visitados.Add(vizId);
                        anterior[vizId] = idAtual;
                        fila.Enqueue(vizId);
                    }
                }

                // Reachability is judged by visitados rather than by the loop exit, because the
                // loop also ends when the queue empties without reaching destino.
                if (!visitados.Contains(destinoId)) return caminho;
                List<long> reverso = new List<long>();
                long cursor = destinoId;
                while (cursor > 0)
                {
                    reverso.Add(cursor);
                    long prev;
                    if (!anterior.TryGetValue(cursor, out prev) || prev <= 0) break;
                    cursor = prev;
                }
                reverso.Reverse();
                return reverso;
            }
            catch { return caminho; }
        }

        // BELRAVEL_PATCH_DIMENSIONAMENTO_SNAPSHOT_V264_BEGIN
        private BelravelV264DimensionamentoCircuito BelravelV264LerDimensionamento(Element circuito)
        {
            // Parses the circuit's stored sizing record: a tab-separated string whose first token
            // must equal the metadata marker and which needs at least nine fields. Field 2 is the
            // cable type, 7 the breaker, 8 the section and 9 the ambient temperature; field 29 is
            // the parallel conductors per phase. On any failed check the default, invalid result
            // is returned.
            BelravelV264DimensionamentoCircuito resultado = new BelravelV264DimensionamentoCircuito();
            try
            {
                if (circuito == null) return resultado;
                Schema schema = Schema.Lookup(BELRAVEL_DIMENSIONAMENTO_SCHEMA_GUID);
                if (schema == null) return resultado;
                Field field = schema.GetField(BELRAVEL_DIMENSIONAMENTO_FIELD);
                if (field == null) return resultado;
                Entity entity = circuito.GetEntity(schema);
                if (!entity.IsValid()) return resultado;
                string valor = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(valor)) return resultado;
                string[] p = valor.Split('\t');
                if (p.Length < 9 || !string.Equals(p[0], BELRAVEL_DIMENSIONAMENTO_META, StringComparison.OrdinalIgnoreCase)) return resultado;
                resultado.TipoCabo = p.Length > 2 ? SafeString(p[2]).Trim() : "";
                double secao;
                double disjuntor;
                double temp;
                // A failed or absent parse leaves the value at 0 because TryParse writes 0 on
                // failure, so missing fields read as "not set" rather than throwing.
                double.TryParse(p.Length > 7 ? p[7] : "", NumberStyles.Float, CultureInfo.InvariantCulture, out disjuntor);
                double.TryParse(p.Length > 8 ? p[8] : "", NumberStyles.Float, CultureInfo.InvariantCulture, out secao);
                double.TryParse(p.Length > 9 ? p[9] : "", NumberStyles.Float, CultureInfo.InvariantCulture, out temp);
                int paralelos = 1;
                // The parallel count is clamped to 1..8: "12" gives 8, and "0" or unparsable text
                // gives 1 after the clamp. Without field 29 the default of 1 stands.
                if (p.Length > 29) { int.TryParse(p[29], NumberStyles.Integer, CultureInfo.InvariantCulture, out paralelos); paralelos = Math.Max(1, Math.Min(8, paralelos)); }
                resultado.SecaoAdotadaMm2 = secao;
                resultado.DisjuntorAdotadoA = disjuntor;
                resultado.TemperaturaAmbienteC = temp;
                resultado.CondutoresParalelosPorFase = Math.Max(1, paralelos);
                // A record counts as valid when it has any section, any breaker or a cable type. A
                // record with only a breaker is valid but has no section, which is why callers
                // also test SecaoAdotadaMm2.
                resultado.Valido = secao > 0.0001 || disjuntor > 0.0001 || !string.IsNullOrWhiteSpace(resultado.TipoCabo);
            }
            catch { }
            return resultado;
        }

        /// <summary>
        /// Finds the electrical circuit for a label. It tries two cache keys first, then scores
        /// every circuit whose normalized base number matches and keeps the highest score. Base
        /// 100, +80 for the same panel id and +40 for the same normalized panel name. For example,
        /// a match on the same panel by id and name scores 220, while one on another panel with a
        /// stored record scores 120. Returns null when nothing matches or on error.
        /// </summary>
        private ElectricalSystem BelravelV264LocalizarCircuito(Document doc, string rawLabel, long panelElementId, string panelName)
        {
            try
            {
                if (doc == null) return null;
                string chave = NormalizeCircuitKey(ExtractBaseCircuit(rawLabel));
                // When the base-circuit extraction yields nothing, the full label is normalized
                // instead, so labels without a recognisable base still get a key.
                if (string.IsNullOrWhiteSpace(chave)) chave = NormalizeCircuitKey(rawLabel);
                // "-1" stands in for a missing panel id so the key keeps its "panel|circuit"
                // shape; this lookup only reads the cache and never adds to it.
                string cacheKey = (panelElementId > 0 ? panelElementId.ToString(CultureInfo.InvariantCulture) : "-1") + "|" + chave;
                ElectricalSystem cached;
                if (_belravelV271CircuitoPorChave != null && _belravelV271CircuitoPorChave.TryGetValue(cacheKey, out cached)) return cached;

                string panelKey = BelravelV265NormalizarTexto(panelName) + "|" + chave;
                if (_belravelV271CircuitoPorChave != null && _belravelV271CircuitoPorChave.TryGetValue(panelKey, out cached)) return cached;

                // The shared circuit list is reused when it has entries; otherwise every
                // ElectricalSystem in the document is collected, which costs a full scan per call.
                List<ElectricalSystem> systems = _belravelV271SistemasCache != null && _belravelV271SistemasCache.Count > 0
                    ? _belravelV271SistemasCache
                    : new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>().Where(x => x != null).ToList();
                ElectricalSystem melhor = null;
                int melhorScore = int.MinValue;
                foreach (ElectricalSystem sistema in systems)
                {
                    try
                    {
                        string circuito = SafeString(sistema.CircuitNumber);
                        // Falls back to reading the circuit number from parameters when the API
                        // property is blank.
                        if (string.IsNullOrWhiteSpace(circuito)) circuito = TryReadAnyParameter(sistema, "Circuit Number", "Número do Circuito", "Numero do Circuito", "Circuito");
                        string circuitoKey = NormalizeCircuitKey(ExtractBaseCircuit(circuito));
                        if (!string.Equals(chave, circuitoKey, StringComparison.OrdinalIgnoreCase)) continue;

                        int score = 100;
                        Element baseEquipment = null;
                        try { baseEquipment = sistema.BaseEquipment; } catch { }
                        if (baseEquipment != null)
                        {
                            long baseId = BelravelIdInt(baseEquipment.Id);
                            string baseName = SafeString(baseEquipment.Name);
                            if (panelElementId > 0 && baseId == panelElementId) score += 80;
                            if (!string.IsNullOrWhiteSpace(panelName) && string.Equals(BelravelV265NormalizarTexto(baseName), BelravelV265NormalizarTexto(panelName), StringComparison.OrdinalIgnoreCase)) score += 40;
                        }
                        // A stored valid sizing record weighs less than either panel match (+20
                        // against +80 and +40), so it only decides between circuits with the same
                        // panel match.
                        if (BelravelV264LerDimensionamento(sistema).Valido) score += 20;
                        // Strict greater-than keeps the first circuit seen on a tie, so equal
                        // scores resolve by collection order.
                        if (score > melhorScore) { melhor = sistema; melhorScore = score; }
                    }
                    catch { }
                }
                return melhor;
            }
            catch { return null; }
        }

        /// <summary>
        /// Percent-decodes one snapshot field; null becomes empty, and malformed escapes return the
        /// raw text instead of throwing.
        /// </summary>
        private string BelravelV335DecodificarSnapshot(string valor)
        {
            try { return Uri.UnescapeDataString(valor ?? string.Empty); }
            catch { return valor ?? string.Empty; }
        }

        /// <summary>
        /// Reads the project-wide sizing snapshot from Project Information. The first non-empty
        /// line must be the snapshot marker; each later line is one tab-separated circuit row. Rows
        /// tagged DEMANDA, DPS or ATERRAMENTO hold other data and are skipped.
        /// </summary>
        private List<BelravelV335DimensionamentoSnapshotItem> BelravelV335LerSnapshotDimensionamentoProjeto(Document doc)
        {
            List<BelravelV335DimensionamentoSnapshotItem> resultado = new List<BelravelV335DimensionamentoSnapshotItem>();
            try
            {
                if (doc == null || doc.ProjectInformation == null) return resultado;
                Schema schema = Schema.Lookup(BELRAVEL_DIMENSIONAMENTO_SNAPSHOT_SCHEMA_GUID);
                if (schema == null) return resultado;
                Field field = schema.GetField(BELRAVEL_DIMENSIONAMENTO_SNAPSHOT_FIELD);
                if (field == null) return resultado;
                Entity entity = doc.ProjectInformation.GetEntity(schema);
                if (!entity.IsValid()) return resultado;
                string valor = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(valor)) return resultado;

                string[] linhas = valor.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (linhas.Length == 0 || !string.Equals(SafeString(linhas[0]).Trim(), BELRAVEL_DIMENSIONAMENTO_SNAPSHOT_META, StringComparison.OrdinalIgnoreCase)) return resultado;
                for (int i = 1; i < linhas.Length; i++)
                {
                    try
                    {
                        string linha = SafeString(linhas[i]).Trim();
                        if (string.IsNullOrWhiteSpace(linha) || linha.StartsWith("DEMANDA\t", StringComparison.OrdinalIgnoreCase) || linha.StartsWith("DPS\t", StringComparison.OrdinalIgnoreCase) || linha.StartsWith("ATERRAMENTO\t", StringComparison.OrdinalIgnoreCase)) continue;
                        string[] partes = linha.Split('\t');
                        // Eleven columns are required because column 10 holds the status; columns
                        // 5 to 7 are not read here.
                        if (partes.Length < 11) continue;
                        long circuitoId = 0;
                        long.TryParse(SafeString(partes[0]), NumberStyles.Integer, CultureInfo.InvariantCulture, out circuitoId);
                        double sugerida = 0;
                        double adotada = 0;
                        double.TryParse(SafeString(partes[8]), NumberStyles.Float, CultureInfo.InvariantCulture, out sugerida);
                        double.TryParse(SafeString(partes[9]), NumberStyles.Float, CultureInfo.InvariantCulture, out adotada);
                        // Rows with neither an adopted nor a suggested section carry no sizing and
                        // are dropped.
                        if (adotada <= 0.0001 && sugerida <= 0.0001) continue;
                        // Text columns are percent-decoded because they may contain tabs or line
                        // breaks. The adopted section falls back to the suggested one, so adopted
                        // 0 with suggested 4 is stored as 4.
                        resultado.Add(new BelravelV335DimensionamentoSnapshotItem
                        {
                            CircuitoId = circuitoId,
                            TipoCircuito = BelravelV335DecodificarSnapshot(SafeString(partes[1])),
                            Painel = BelravelV335DecodificarSnapshot(SafeString(partes[2])),
                            Numero = BelravelV335DecodificarSnapshot(SafeString(partes[3])),
                            Nome = BelravelV335DecodificarSnapshot(SafeString(partes[4])),
                            SecaoSugeridaMm2 = sugerida,
                            SecaoAdotadaMm2 = adotada > 0.0001 ? adotada : sugerida,
                            Status = BelravelV335DecodificarSnapshot(SafeString(partes[10]))
                        });
                    }
                    catch { }
                }
            }
            catch { }
            return resultado;
        }

        /// <summary>
        /// Picks the best snapshot row for a label. A row must match the normalized circuit key,
        /// then scores 100 +400 for the same circuit id, +200 for the same panel name and +20 for a
        /// status containing OK, CONFORME or DIMENSIONADO. For example, an id and panel match
        /// scores 700 and a panel-only match 300, so the id outweighs everything else. The snapshot
        /// is re-read from storage on every call.
        /// </summary>
        private BelravelV335DimensionamentoSnapshotItem BelravelV335LocalizarDimensionamentoSnapshot(Document doc, string rawLabel, long panelElementId, string panelName, ElectricalSystem circuitoPreferencial)
        {
            try
            {
                if (doc == null) return null;
                List<BelravelV335DimensionamentoSnapshotItem> itens = BelravelV335LerSnapshotDimensionamentoProjeto(doc);
                if (itens.Count == 0) return null;
                string chave = NormalizeCircuitKey(ExtractBaseCircuit(rawLabel));
                if (string.IsNullOrWhiteSpace(chave)) chave = NormalizeCircuitKey(rawLabel);
                long circuitoId = -1;
                if (circuitoPreferencial != null)
                {
                    try { circuitoId = BelravelIdInt(circuitoPreferencial.Id); }
                    catch { circuitoId = -1; }
                }
                string painelEsperado = BelravelV265NormalizarTexto(panelName);
                // The panel element's current name, when it resolves to a non-blank name, replaces
                // the passed panelName as the expected panel.
                if (panelElementId > 0)
                {
                    try
                    {
                        Element painel = doc.GetElement(BelravelElementId(panelElementId));
                        if (painel != null)
                        {
                            string nomePainel = BelravelV265NormalizarTexto(SafeString(painel.Name));
                            if (!string.IsNullOrWhiteSpace(nomePainel)) painelEsperado = nomePainel;
                        }
                    }
                    catch { }
                }

                BelravelV335DimensionamentoSnapshotItem melhor = null;
                int melhorScore = int.MinValue;
                foreach (BelravelV335DimensionamentoSnapshotItem item in itens)
                {
                    try
                    {
                        if (item == null || item.SecaoAdotadaMm2 <= 0.0001) continue;
                        string itemChave = NormalizeCircuitKey(ExtractBaseCircuit(item.Numero));
                        if (string.IsNullOrWhiteSpace(itemChave)) itemChave = NormalizeCircuitKey(item.Numero);
                        if (!string.Equals(chave, itemChave, StringComparison.OrdinalIgnoreCase)) continue;

                        int score = 100;
                        if (circuitoId > 0 && item.CircuitoId == circuitoId) score += 400;
                        string painel = BelravelV265NormalizarTexto(item.Painel);
                        if (!string.IsNullOrWhiteSpace(painelEsperado) && string.Equals(painelEsperado, painel, StringComparison.OrdinalIgnoreCase)) score += 200;
                        string status = BelravelV265NormalizarTexto(item.Status);
                        // Status is normalized before the test, so "ok" or "Conforme" also earn
                        // the bonus.
                        if (status.Contains("OK") || status.Contains("CONFORME") || status.Contains("DIMENSIONADO")) score += 20;
                        if (score > melhorScore) { melhor = item; melhorScore = score; }
                    }
                    catch { }
                }
                return melhor;
            }
            catch { return null; }
        }

        /// <summary>
        /// Fills an empty cable size from the snapshot. It returns true when a size already exists,
        /// leaving the summary untouched, or when one was applied; it returns false when no usable
        /// snapshot row is found or on error.
        /// </summary>
        private bool BelravelV335AplicarSnapshotAoResumoSeNecessario(Document doc, string rawLabel, ConductorSummary summary, ElectricalSystem circuitoPreferencial)
        {
            try
            {
                if (doc == null || summary == null) return false;
                if (!string.IsNullOrWhiteSpace(SimplifyCableSize(summary.CableSize))) return true;
                BelravelV335DimensionamentoSnapshotItem item = BelravelV335LocalizarDimensionamentoSnapshot(doc, rawLabel, summary.PanelElementId, summary.PanelName, circuitoPreferencial);
                if (item == null || item.SecaoAdotadaMm2 <= 0.0001) return false;
                // "0.###" with the invariant culture writes 2.5 as "2.5", 10 as "10" and 1.23456
                // as "1.235", with a dot separator in every locale.
                summary.CableSize = item.SecaoAdotadaMm2.ToString("0.###", CultureInfo.InvariantCulture);
                // The ground size copies the phase size only when the summary has a ground
                // conductor and no ground size of its own.
                if (summary.Ground > 0 && string.IsNullOrWhiteSpace(SimplifyCableSize(summary.GroundCableSize))) summary.GroundCableSize = summary.CableSize;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Sets the summary's section from the circuit's stored record when that record has a
        /// section, which also sets the parallel count. Otherwise it falls back to the project
        /// snapshot, which can only fill an empty size and never changes the parallel count. The
        /// located circuit, possibly null, is passed on as the preferred snapshot match.
        /// </summary>
        private void BelravelV264AplicarDimensionamentoAoResumo(GraphBuildResult graph, Element start, string rawLabel, ConductorSummary summary)
        {
            try
            {
                if (summary == null || start == null) return;
                Document doc = start.Document;
                ElectricalSystem circuito = BelravelV264LocalizarCircuito(doc, rawLabel, summary.PanelElementId, summary.PanelName);
                BelravelV264DimensionamentoCircuito dim = BelravelV264LerDimensionamento(circuito);
                if (dim.Valido && dim.SecaoAdotadaMm2 > 0.0001)
                {
                    summary.CableSize = dim.SecaoAdotadaMm2.ToString("0.###", CultureInfo.InvariantCulture);
                    summary.PowerParallelPerPhase = Math.Max(1, dim.CondutoresParalelosPorFase);
                }
                else
                {
                    BelravelV335AplicarSnapshotAoResumoSeNecessario(doc, rawLabel, summary, circuito);
                }
            }
            catch { }
        }

        /// <summary>
        /// Strips accents, upper-cases invariantly and removes everything outside A-Z and 0-9, so
        /// "QD-01 a" becomes "QD01A". Null input gives an empty string, and any failure also
        /// returns empty.
        /// </summary>
        private static string BelravelV265NormalizarTexto(string valor)
        {
            try { return Regex.Replace(BelravelV251RemoverAcentos(valor ?? string.Empty).ToUpperInvariant(), @"[^A-Z0-9]+", string.Empty); }
            catch { return string.Empty; }
        }

        private bool BelravelV264EhMedidor(Element elemento)
        {
            try
            {
                if (elemento == null) return false;
                // The name and the parameter value are joined before normalizing, and the space
                // between them is removed with the rest of the punctuation.
                string txt = BelravelV265NormalizarTexto(SafeString(elemento.Name) + " " + TryReadAnyParameter(elemento, "Panel Name", "Nome do Painel", "Nome do Quadro", "Mark", "Marca"));
                // The ^MED\d*$ test matches only when the whole combined text is MED plus digits,
                // such as "MED 01" giving "MED01"; the Contains tests catch meter wording anywhere
                // in the text.
                return Regex.IsMatch(txt, @"^MED\d*$", RegexOptions.IgnoreCase) || txt.Contains("MEDIDOR") || txt.Contains("MEDICAO") || txt.Contains("PADRAODEENTRADA") || txt.Contains("QUADRODEMEDICAO");
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the circuit's members through a property named "Elements" by reflection and keeps
        /// only Element instances. A missing property or null value gives an empty list, and an
        /// exception returns whatever was collected so far.
        /// </summary>
        private IEnumerable<Element> BelravelV264ElementosDoSistema(ElectricalSystem sistema)
        {
            List<Element> resultado = new List<Element>();
            try
            {
                if (sistema == null) return resultado;
                System.Reflection.PropertyInfo prop = sistema.GetType().GetProperty("Elements");
                IEnumerable valores = prop == null ? null : prop.GetValue(sistema, null) as IEnumerable;
                if (valores == null) return resultado;
                foreach (object obj in valores)
                {
                    Element e = obj as Element;
                    if (e != null) resultado.Add(e);
                }
            }
            catch { }
            return resultado;
        }

        /// <summary>
        /// Returns the first panel-like member of the circuit that is not a meter, so the fed board
        /// is the one the system encounters first in its enumeration. Returns null when there is
        /// none.
        /// </summary>
        private Element BelravelV264EncontrarQdcAlimentado(ElectricalSystem sistema)
        {
            try
            {
                foreach (Element e in BelravelV264ElementosDoSistema(sistema))
                {
                    if (e == null) continue;
                    if (!IsPanelLike(e)) continue;
                    if (BelravelV264EhMedidor(e)) continue;
                    return e;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds a feeder summary for a circuit that runs from a meter to a board. The circuit
        /// number falls back from the API property to parameters and then to "ALIM-" plus the board
        /// name, or "ALIM-QDC" without a board. The meter is recorded as the source panel, with -1
        /// as its id when it is absent.
        /// </summary>
        private ConductorSummary BelravelV264CriarResumoAlimentador(ElectricalSystem sistema, Element medidor, Element qdc)
        {
            try
            {
                if (sistema == null) return null;
                string circuito = SafeString(sistema.CircuitNumber);
                if (string.IsNullOrWhiteSpace(circuito)) circuito = TryReadAnyParameter(sistema, "Circuit Number", "Número do Circuito", "Numero do Circuito", "Circuito");
                if (string.IsNullOrWhiteSpace(circuito)) circuito = "ALIM-" + SafeString(qdc == null ? "QDC" : qdc.Name);
                ConductorSummary resumo = BuildConductorSummaryForSingleLabel(circuito);
                resumo.DisplayLabel = circuito;
                resumo.PanelName = SafeString(medidor == null ? "" : medidor.Name);
                resumo.PanelElementId = medidor == null ? -1 : BelravelIdInt(medidor.Id);
                resumo.DistributionSystem = ReadDistributionSystemFromElectricalSystem(sistema);
                BelravelV266AplicarSistemaDistribuicaoAoResumo(sistema, medidor, qdc, resumo);
                string secao = ReadCableSizeFromElectricalSystem(sistema);
                string terra = ReadGroundCableSizeFromElectricalSystem(sistema);
                BelravelV264DimensionamentoCircuito dim = BelravelV264LerDimensionamento(sistema);
                // A stored section overrides the size read from the circuit, but the ground size
                // always comes from the circuit. The parallel count is taken from any valid
                // record, even one without a section.
                if (dim.Valido && dim.SecaoAdotadaMm2 > 0.0001) secao = dim.SecaoAdotadaMm2.ToString("0.###", CultureInfo.InvariantCulture);
                if (dim.Valido) resumo.PowerParallelPerPhase = Math.Max(1, dim.CondutoresParalelosPorFase);
                resumo.CableSize = secao;
                resumo.GroundCableSize = terra;
                // Runs after the sizes are assigned, so it sees the final phase and ground values.
                GarantirSecaoPadraoResumoFiacao(resumo, circuito);
                return resumo;
            }
            catch { return null; }
        }
        // BELRAVEL_PATCH_DIMENSIONAMENTO_SNAPSHOT_V264_END

        // BELRAVEL_PATCH_TAG_GERADO_POR_BELRAVEL_V270_BEGIN
        private void BelravelV270AtualizarTagVisualDoTrecho(Document doc, View view, Element trecho, ConductorSummary resumo)
        {
            // Rewrites the annotation in the view that belongs to one run element, found by the
            // marker "_<element id>_" in its type name. Duplicates are deleted, and the survivor
            // gets a writable type built from the summary, with parameters written on both the
            // instance and the type. It deletes and changes elements, so it must run inside an
            // open transaction.
            try
            {
                if (doc == null || view == null || trecho == null || resumo == null) return;
                long ownerId = BelravelIdInt(trecho.Id);
                string labelBase = SafeString(resumo.DisplayLabel).Trim();
                string tipoBase = BuildTypeNameFromLabelAndSummary(labelBase, resumo);
                // Underscores on both sides stop id 12345 from matching a type named for 123456.
                string marcador = "_" + ownerId.ToString(CultureInfo.InvariantCulture) + "_";

                List<Element> existentes = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e =>
                    {
                        try
                        {
                            if (e == null) return false;
                            ElementType et = doc.GetElement(e.GetTypeId()) as ElementType;
                            if (et == null) return false;
                            string nome = SafeString(et.Name);
                            return nome.IndexOf(marcador, StringComparison.OrdinalIgnoreCase) >= 0;
                        }
                        catch { return false; }
                    })
                    .ToList();

                if (existentes.Count == 0) return;

                // With several matches, the lowest id is kept and all others are deleted. Each
                // delete has its own try so one failure does not stop the rest.
                if (existentes.Count > 1)
                {
                    existentes = existentes.OrderBy(e => BelravelIdInt(e.Id)).ToList();
                    Element manter = existentes[0];
                    for (int i = 1; i < existentes.Count; i++)
                    {
                        try
                        {
                            Element remover = existentes[i];
                            if (remover != null) doc.Delete(remover.Id);
                        }
                        catch { }
                    }
                    existentes = new List<Element>();
                    // The kept element is looked up again after the deletes and dropped if it no
                    // longer exists in the document.
                    if (manter != null && doc.GetElement(manter.Id) != null) existentes.Add(manter);
                }

                if (existentes.Count == 0) return;

                // After trimming, the list holds at most one element, so the suffix index passed
                // on is 0 whenever the update runs.
                int sufixoIndex = 0;
                foreach (Element existente in existentes)
                {
                    try
                    {
                        FamilySymbol baseSymbol = GetOrLoadTargetAnnotationSymbol(doc, tipoBase);
                        if (baseSymbol == null) continue;

                        FamilySymbol targetSymbol = EnsureWritableAnnotationSymbol(doc, baseSymbol, tipoBase, resumo, labelBase, ownerId, sufixoIndex);
                        if (targetSymbol == null) continue;
                        ForceArrowheadOnType(doc, targetSymbol);
                        // Revit requires a symbol to be active before instances use it; the
                        // regeneration makes the activation take effect before the type change.
                        if (!targetSymbol.IsActive)
                        {
                            targetSymbol.Activate();
                            doc.Regenerate();
                        }

                        FamilyInstance fi = existente as FamilyInstance;
                        if (fi != null)
                        {
                            // Assigning Symbol is tried first, with ChangeTypeId as the fallback
                            // when the assignment throws.
                            try { fi.Symbol = targetSymbol; }
                            catch
                            {
                                try { fi.ChangeTypeId(targetSymbol.Id); }
                                catch { }
                            }
                            SetBestParameters(fi, resumo);
                        }
                        else
                        {
                            // Tags are not family instances, so they take the new type only
                            // through ChangeTypeId.
                            IndependentTag tag = existente as IndependentTag;
                            if (tag != null)
                            {
                                try { tag.ChangeTypeId(targetSymbol.Id); }
                                catch { }
                                SetBestParameters(tag, resumo);
                            }
                        }

                        SetBestParameters(targetSymbol, resumo);
                        sufixoIndex++;
                    }
                    catch { }
                }
            }
            catch { }
        }
        // BELRAVEL_PATCH_TAG_GERADO_POR_BELRAVEL_V270_END

        // BELRAVEL_PATCH_POTENCIA_CONTROLE_DETREFERENCIAL_V272_BEGIN
        private bool BelravelEhCaixaPassagemAlvoAlimentador(Element elemento)
        {
            try
            {
                if (elemento == null) return false;
                string texto = BelravelV265NormalizarTexto(SafeCategory(elemento) + " " + SafeFamily(elemento) + " " + SafeType(elemento) + " " + SafeName(elemento));
                return texto.Contains("CAIXADEPASSAGEM") ||
                       texto.Contains("CAIXAPASSAGEM") ||
                       texto.Contains("PASSAGEM") ||
                       texto.Contains("JUNCTIONBOX") ||
                       texto.Contains("PULLBOX") ||
                       texto.Contains("CAIXADEINSPECAO") ||
                       texto.Contains("CAIXAINSPECAO");
            }
            catch { return false; }
        }
        // BELRAVEL_PATCH_POTENCIA_CONTROLE_DETREFERENCIAL_V272_END
    }
}
