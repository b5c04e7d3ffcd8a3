/*
 * Produces diagnostics for the cable tray routing command and the summary that closes it. For a
 * given element, it writes rows describing each physical connector and rows for the routing-graph
 * nodes nearest to that element. Both kinds of row are appended to a caller-owned list through
 * AdicionarLinhaDiagnosticoRede. GerarCsvDiagnosticoEletrocalhas writes a semicolon-separated file
 * covering the circuit summary, every load route, every route element and the segment records
 * stored on those elements, and returns the file path (or an empty string). MostrarResultado lists
 * that path in the final dialog when it is not blank. The connector helpers at the end catch Revit
 * exceptions and return null, false or empty values, so diagnostics never stop the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdEletrocalhas : IExternalCommand
    {
        /// <summary>
        /// Emits one row per connector of the element. The state is CONECTADO or LIVRE, and the
        /// detail holds a 1-based index, the connector domain, the origin in millimetres, and every
        /// referenced connector's owner written as id:category:name:GRAFO or FORA_GRAFO. GRAFO
        /// means the owner's id is a key of graph.Elements; with a null graph every reference reads
        /// FORA_GRAFO.
        /// </summary>
        private static void AdicionarConectoresDiagnosticoRede(
            List<string> linhas,
            string registro,
            string painel,
            string circuito,
            Element elemento,
            TrayGraph graph)
        {
            // A null element produces no rows.
            if (elemento == null) return;

            // Only connectors whose origin could be read are returned, so the index counts those
            // and skips connectors without a usable position.
            var conectores = ObterConectoresFisicos(elemento);
            int indice = 0;
            foreach (var c in conectores)
            {
                indice++;
                XYZ p;
                // The return value is ignored because the list is already filtered on this same
                // test; if the origin still fails here, p stays null and the point column comes
                // out blank.
                TentarObterOrigem(c, out p);
                var refs = new List<string>();
                // An exception while walking AllRefs is swallowed; references gathered before it
                // are kept and the row is still written.
                try
                {
                    var allRefs = c != null ? c.AllRefs : null;
                    if (allRefs != null)
                    {
                        foreach (Connector rc in allRefs)
                        {
                            if (rc == null || rc.Owner == null) continue;
                            long rid = IdLong(rc.Owner.Id);
                            // For example, a connector joined to a fitting whose id is not in
                            // graph.Elements is tagged FORA_GRAFO, which shows where the routing
                            // graph lost contact with the physical network.
                            bool noGrafo = graph != null && graph.Elements.ContainsKey(rid);
                            refs.Add(rid.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                                     Safe(rc.Owner.Category != null ? rc.Owner.Category.Name : string.Empty) + ":" +
                                     Safe(NomeElemento(rc.Owner)) + (noGrafo ? ":GRAFO" : ":FORA_GRAFO"));
                        }
                    }
                }
                catch { }

                bool conectado = false;
                // IsConnected can throw on some connectors; such a connector is reported as LIVRE
                // instead of aborting the loop.
                try { conectado = c != null && c.IsConnected; } catch { conectado = false; }

                // The eight blank arguments are the slots that the nearest-node rows below fill
                // with node key, component, distance and owner data, so both row kinds share one
                // column layout.
                AdicionarLinhaDiagnosticoRede(
                    linhas, registro, painel, circuito,
                    IdLong(elemento.Id).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    elemento.Category != null ? elemento.Category.Name : string.Empty,
                    NomeElemento(elemento),
                    conectado ? "CONECTADO" : "LIVRE",
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    "Indice=" + indice.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " | Dominio=" + Safe(DominioConector(c)) +
                    " | Ponto_mm=" + FormatarXYZDiagnostico(p) +
                    " | Refs=" + string.Join(" | ", refs));
            }
        }

        /// <summary>
        /// Lists the `quantidade` graph nodes closest to the element as INFO rows. It gathers
        /// reference points (each connector origin plus the element centre), gives every node its
        /// smallest distance to any of those points, sorts ascending and keeps the first ones. Each
        /// row carries the node key, its component, the distance in millimetres and the node's
        /// owner element.
        /// </summary>
        private static void AdicionarNosProximosDiagnosticoRede(
            List<string> linhas,
            string registro,
            string painel,
            string circuito,
            Element elemento,
            TrayGraph graph,
            IDictionary<string, int> componentes,
            int quantidade)
        {
            // Returns without rows when there is no element, no graph, an empty node set or a
            // non-positive count; this makes the Math.Max(1, …) below a no-op here.
            if (elemento == null || graph == null || graph.Nodes.Count == 0 || quantidade <= 0) return;

            var pontos = new List<XYZ>();
            foreach (var c in ObterConectoresFisicos(elemento))
            {
                XYZ p;
                if (TentarObterOrigem(c, out p)) pontos.Add(p);
            }
            XYZ centro = ObterCentroElemento(elemento);
            // The centre is added so that an element with no readable connectors can still be
            // located against the graph.
            if (centro != null) pontos.Add(centro);
            // With no connector origin and no centre there is nothing to measure from, so no rows
            // are written.
            if (pontos.Count == 0) return;

            var proximos = new List<Tuple<RouteNode, double>>();
            foreach (var n in graph.Nodes.Values)
            {
                if (n == null || n.Point == null) continue;
                // Because pontos is non-empty, MaxValue is always replaced. For example, distances
                // of 2.0 and 0.5 from two reference points give the node a distance of 0.5.
                double dist = double.MaxValue;
                foreach (var p in pontos) dist = Math.Min(dist, p.DistanceTo(n.Point));
                proximos.Add(new Tuple<RouteNode, double>(n, dist));
            }

            // OrderBy is stable, so nodes at equal distance keep graph.Nodes enumeration order.
            // Take returns fewer rows when the graph has fewer nodes than requested.
            var top = proximos
                .OrderBy(x => x.Item2)
                .Take(Math.Max(1, quantidade))
                .ToList();

            int ordem = 0;
            foreach (var tup in top)
            {
                ordem++;
                var n = tup.Item1;
                Element owner = null;
                // The owner is looked up only for positive ids; otherwise it stays null and the
                // owner category column is left blank.
                if (n.OwnerElementId > 0) graph.Elements.TryGetValue(n.OwnerElementId, out owner);
                // Distances come from Revit internal coordinates and are scaled by MM_PER_FOOT.
                // Ordem is the 1-based rank, and t (the normalized position along the host) is
                // shown only for virtual nodes whose parameter is not NaN.
                AdicionarLinhaDiagnosticoRede(
                    linhas, registro, painel, circuito,
                    IdLong(elemento.Id).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    elemento.Category != null ? elemento.Category.Name : string.Empty,
                    NomeElemento(elemento),
                    "INFO",
                    string.Empty,
                    n.Key,
                    ObterComponenteDiagnostico(componentes, n.Key),
                    (tup.Item2 * MM_PER_FOOT).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                    string.Empty,
                    n.OwnerElementId > 0 ? n.OwnerElementId.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                    owner != null && owner.Category != null ? owner.Category.Name : string.Empty,
                    NomeElemento(owner),
                    "Ordem=" + ordem.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " | Virtual=" + (n.IsVirtual ? "SIM" : "NAO") +
                    (n.IsVirtual && !double.IsNaN(n.NormalizedParameter)
                        ? " | t=" + n.NormalizedParameter.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)
                        : string.Empty));
            }
        }

        /// <summary>
        /// Converts each coordinate with MM_PER_FOOT and formats it with at most three decimals in
        /// invariant culture, so the decimal mark is always '.' and cannot be confused with the
        /// comma separators. For example, 12.3456 is written as 12.346 and 5.0 as 5.
        /// </summary>
        private static string FormatarXYZDiagnostico(XYZ p)
        {
            if (p == null) return string.Empty;
            return (p.X * MM_PER_FOOT).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "," +
                   (p.Y * MM_PER_FOOT).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "," +
                   (p.Z * MM_PER_FOOT).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string FormatarNumeroDiagnostico(double valor)
        {
            // NaN and infinities skip the three-decimal pattern and are written with the invariant
            // culture's own symbols.
            if (double.IsNaN(valor) || double.IsInfinity(valor))
                return valor.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return valor.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the CSV and returns its full path, or an empty string when the feature is off or
        /// anything fails. The file holds one RESUMO row, one CARGA row per route result and one
        /// ELEMENTO row per route element. Each element that has the extensible-storage entity also
        /// gets one STORAGE row per stored line, plus a derived SEGMENTO_CIRCUITO row for each
        /// TRAYSEG line or SEGMENTO_CONSOLIDADO row for each TRAYSEGDATA line.
        /// </summary>
        private static string GerarCsvDiagnosticoEletrocalhas(
            Document doc,
            CircuitTechnicalData d,
            IEnumerable<Element> elementosRota,
            IEnumerable<RouteLoadResult> resultadosCargas,
            AttachmentResult origem,
            double ocupacaoMaxima)
        {
            // When the flag is off, the empty return makes MostrarResultado omit the CSV section.
            if (!BELRAVEL_GERAR_CSV_DIAGNOSTICO) return string.Empty;

            try
            {
                string pasta = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "BELRAVEL Electric Tools",
                    "Diagnosticos",
                    "Eletrocalhas");
                // CreateDirectory does nothing when the folder already exists, so repeated exports
                // reuse it.
                System.IO.Directory.CreateDirectory(pasta);

                // Runs of characters outside letters, digits, '_' and '-' collapse to a single
                // underscore; for example, "QD-1/3 A" becomes "QD-1_3_A". A null circuit data
                // object falls back to "Circuito".
                string nomeSeguro = System.Text.RegularExpressions.Regex.Replace(Safe(d != null ? d.CircuitNumber : "Circuito"), "[^0-9A-Za-z_-]+", "_");
                if (string.IsNullOrWhiteSpace(nomeSeguro)) nomeSeguro = "Circuito";
                // The local timestamp, down to the second, keeps successive exports from colliding
                // in the folder.
                string caminho = System.IO.Path.Combine(pasta,
                    "Eletrocalhas_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) +
                    "_" + nomeSeguro + ".csv");

                var linhas = new List<string>();
                // The header has 14 columns, and their order must match the parameter order of the
                // add delegate below.
                linhas.Add("Registro;ElementoId;Categoria;Nome;Circuito;Painel;EstadoFiacao;Comprimento_m;Largura_mm;Altura_mm;Distancia_mm;Chave;Valor;Detalhe");
                // The delegate escapes each of its 14 values through Csv and joins them with ';',
                // so every row has the header's shape.
                Action<string, string, string, string, string, string, string, string, string, string, string, string, string, string> add = (registro, elementoId, categoria, nome, circuito, painel, estado, comprimento, largura, altura, distancia, chave, valor, detalhe) =>
                {
                    linhas.Add(string.Join(";", new string[] {
                        Csv(registro), Csv(elementoId), Csv(categoria), Csv(nome), Csv(circuito), Csv(painel), Csv(estado), Csv(comprimento), Csv(largura), Csv(altura), Csv(distancia), Csv(chave), Csv(valor), Csv(detalhe)
                    }));
                };

                // In the summary row, the distance column holds the origin attachment distance,
                // and maximum occupancy is written as a percentage: 0.4 becomes "40%".
                add("RESUMO", string.Empty, string.Empty, doc != null ? doc.Title : string.Empty,
                    d != null ? d.CircuitNumber : string.Empty, d != null ? d.PanelName : string.Empty,
                    d != null ? d.FiacaoState : string.Empty, string.Empty, string.Empty, string.Empty,
                    origem != null ? origem.DistanceMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                    "Condutores", d != null ? d.ConductorDescription : string.Empty,
                    "TipoCabo=" + Safe(d != null ? d.CableTypeName : string.Empty) + " | FonteDimensional=" + Safe(d != null ? d.ExternalDiameterSource : string.Empty) + " | AreaCabos_mm2=" + (d != null ? d.CableAreaMm2.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : string.Empty) + " | OcupacaoMax=" + (ocupacaoMaxima * 100.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "%");

                // Null result or element collections are treated as empty.
                foreach (var r in resultadosCargas ?? new List<RouteLoadResult>())
                {
                    // The length column holds RouteLengthM while the detail adds TotalEstimatedM.
                    // Valor reads OK only when the route was found, so a null result still
                    // produces a row marked FALHA.
                    add("CARGA", r != null && r.Load != null ? IdLong(r.Load.Id).ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                        r != null && r.Load != null && r.Load.Category != null ? r.Load.Category.Name : string.Empty,
                        r != null ? NomeElemento(r.Load) : string.Empty,
                        d != null ? d.CircuitNumber : string.Empty, d != null ? d.PanelName : string.Empty, d != null ? d.FiacaoState : string.Empty,
                        r != null ? r.RouteLengthM.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                        string.Empty, string.Empty,
                        r != null && r.Attachment != null ? r.Attachment.DistanceMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                        "Rota",
                        r != null && r.Found ? "OK" : "FALHA",
                        r != null ? Safe(r.Message) + " | TotalEstimado_m=" + r.TotalEstimatedM.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : string.Empty);
                }

                // The schema is looked up once per export. If it or its field is absent, elements
                // get only their ELEMENTO rows.
                Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                Field field = schema != null ? schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD) : null;
                foreach (var e in elementosRota ?? new List<Element>())
                {
                    if (e == null) continue;
                    double lenFt = ObterComprimentoElementoFt(e);
                    // Converts the length from feet to metres.
                    double lenM = lenFt * 0.3048;
                    double width = LerDimensaoElementoMm(e, new string[] { "Width", "Largura" });
                    double height = LerDimensaoElementoMm(e, new string[] { "Height", "Altura" });
                    // The ELEMENTO row is written before storage is read, so it survives any later
                    // storage failure.
                    add("ELEMENTO", IdLong(e.Id).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        e.Category != null ? e.Category.Name : string.Empty, NomeElemento(e),
                        d != null ? d.CircuitNumber : string.Empty, d != null ? d.PanelName : string.Empty, d != null ? d.FiacaoState : string.Empty,
                        lenM.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                        width.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                        height.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                        string.Empty, "TipoId", IdLong(e.GetTypeId()).ToString(System.Globalization.CultureInfo.InvariantCulture), string.Empty);

                    if (schema != null && field != null)
                    {
                        // Any exception while reading this element's entity ends its storage rows
                        // silently, and the loop moves to the next element.
                        try
                        {
                            Entity entity = e.GetEntity(schema);
                            // This continue skips to the next route element, not the next stored
                            // line.
                            if (!entity.IsValid()) continue;
                            string dados = entity.Get<string>(field);
                            foreach (var linha in SepararLinhas(dados))
                            {
                                // Each stored line is tab-separated, and its first field names the
                                // record type.
                                string[] p = linha.Split('\t');
                                string tipo = p.Length > 0 ? p[0] : "STORAGE";
                                add("STORAGE", IdLong(e.Id).ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    e.Category != null ? e.Category.Name : string.Empty, NomeElemento(e),
                                    d != null ? d.CircuitNumber : string.Empty, d != null ? d.PanelName : string.Empty, d != null ? d.FiacaoState : string.Empty,
                                    lenM.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                                    width.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                                    height.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                                    string.Empty, tipo, linha, string.Empty);

                                // In TRAYSEG the fields are read as p[1] system id, p[2] circuit,
                                // p[3] panel id, and p[4] and p[5] start and end as fractions of
                                // the element length. Lines with fewer than six fields get only
                                // the raw STORAGE row.
                                if (String.Equals(tipo, "TRAYSEG", StringComparison.OrdinalIgnoreCase) && p.Length >= 6)
                                {
                                    double inicio = 0.0, fim = 0.0;
                                    // A field that fails to parse leaves its value at 0, since
                                    // TryParse sets the out value to 0 on failure.
                                    double.TryParse(Safe(p[4]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out inicio);
                                    double.TryParse(Safe(p[5]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fim);
                                    // Fractions are clamped to [0, 1] and swapped if reversed. For
                                    // example, with lenM 6, start 0.25 and end 0.75 the segment
                                    // spans 1.5 to 4.5 m and measures 3 m; 0.75 and 0.25 give the
                                    // same result.
                                    inicio = Math.Max(0.0, Math.Min(1.0, inicio));
                                    fim = Math.Max(0.0, Math.Min(1.0, fim));
                                    if (fim < inicio) { double swap = inicio; inicio = fim; fim = swap; }
                                    double inicioM = lenM * inicio;
                                    double fimM = lenM * fim;
                                    double compM = Math.Max(0.0, fimM - inicioM);
                                    // The circuit column takes the stored circuit p[2] rather than
                                    // d.CircuitNumber, so segments that belong to other circuits
                                    // sharing the tray keep their own number.
                                    add("SEGMENTO_CIRCUITO", IdLong(e.Id).ToString(System.Globalization.CultureInfo.InvariantCulture),
                                        e.Category != null ? e.Category.Name : string.Empty, NomeElemento(e),
                                        p[2], d != null ? d.PanelName : string.Empty, d != null ? d.FiacaoState : string.Empty,
                                        compM.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                                        width.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                                        height.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                                        string.Empty, "TRAYSEG", inicio.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + "–" + fim.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture),
                                        "SystemId=" + Safe(p[1]) + " | PainelId=" + Safe(p[3]) + " | Inicio_m=" + inicioM.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " | Fim_m=" + fimM.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                                }
                                else if (String.Equals(tipo, "TRAYSEGDATA", StringComparison.OrdinalIgnoreCase) && p.Length >= 7)
                                {
                                    // In TRAYSEGDATA, p[1] and p[2] are the start and end
                                    // fractions, p[3] the circuit text, p[4] the conductor count,
                                    // p[5] the occupancy fraction, p[6] the conductors and the
                                    // optional p[7] the system ids.
                                    double inicio = 0.0, fim = 0.0, occ = 0.0;
                                    double.TryParse(Safe(p[1]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out inicio);
                                    double.TryParse(Safe(p[2]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fim);
                                    double.TryParse(Safe(p[5]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out occ);
                                    inicio = Math.Max(0.0, Math.Min(1.0, inicio));
                                    fim = Math.Max(0.0, Math.Min(1.0, fim));
                                    if (fim < inicio) { double swap = inicio; inicio = fim; fim = swap; }
                                    // The length is the element length times the clamped span, and
                                    // occupancy is printed as a percentage; for example, 0.325
                                    // becomes 32.5%.
                                    add("SEGMENTO_CONSOLIDADO", IdLong(e.Id).ToString(System.Globalization.CultureInfo.InvariantCulture),
                                        e.Category != null ? e.Category.Name : string.Empty, NomeElemento(e),
                                        Safe(p[3]), d != null ? d.PanelName : string.Empty, d != null ? d.FiacaoState : string.Empty,
                                        (lenM * Math.Max(0.0, fim - inicio)).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                                        width.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                                        height.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                                        string.Empty, "TRAYSEGDATA", inicio.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + "–" + fim.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture),
                                        "QtdCondutores=" + Safe(p[4]) + " | Ocupacao=" + (occ * 100.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "% | Condutores=" + Safe(p[6]) +
                                        (p.Length >= 8 ? " | SystemIds=" + Safe(p[7]) : string.Empty));
                                }
                            }
                        }
                        catch { }
                    }
                }

                // UTF8Encoding(true) writes a byte-order mark, so programs that rely on it decode
                // accented category and element names as UTF-8.
                System.IO.File.WriteAllLines(caminho, linhas.ToArray(), new System.Text.UTF8Encoding(true));
                return caminho;
            }
            catch
            {
                // Any IO or Revit failure is reported only by the empty return, and the dialog
                // then shows no CSV path.
                return string.Empty;
            }
        }

        /// <summary>
        /// Line breaks become spaces so every record stays on one physical line. Values containing
        /// ';', a quote or a tab are wrapped in quotes with inner quotes doubled; for example,
        /// a"b;c becomes "a""b;c".
        /// </summary>
        private static string Csv(string valor)
        {
            string s = Safe(valor).Replace("\r", " ").Replace("\n", " ");
            if (s.Contains(";") || s.Contains("\"") || s.Contains("\t"))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        private static void MostrarResultado(
            ElectricalSystem sistema,
            Element painel,
            CircuitTechnicalData d,
            TrayGraph graph,
            List<Element> elementosRota,
            List<RouteLoadResult> rotasEncontradas,
            List<RouteLoadResult> todosResultados,
            double comprimentoUnicoFt,
            int trechosComOcupacao,
            double ocupacaoMaxima,
            AttachmentResult origem,
            List<string> avisos,
            string caminhoCsvDiagnostico)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("ROTA PROCESSADA");
            sb.AppendLine();
            sb.AppendLine("Circuito: " + d.CircuitNumber);
            sb.AppendLine("QDC/Painel: " + d.PanelName);
            sb.AppendLine("Cargas encontradas: " + todosResultados.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("Cargas com rota válida: " + rotasEncontradas.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("Trechos/acessórios usados: " + elementosRota.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The dialog uses the user's culture for decimals, while the CSV always uses the
            // invariant culture.
            sb.AppendLine("Comprimento físico único da rede: " +
                (comprimentoUnicoFt * 0.3048).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " m");

            // Max and Min throw on an empty sequence, so the range line appears only when at least
            // one route was found.
            if (rotasEncontradas.Count > 0)
            {
                double maxRota = rotasEncontradas.Max(x => x.TotalEstimatedM);
                double minRota = rotasEncontradas.Min(x => x.TotalEstimatedM);
                sb.AppendLine("Percurso QDC → carga: " + minRota.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " a " + maxRota.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " m");
            }

            sb.AppendLine();
            sb.AppendLine("DADOS ELÉTRICOS");
            sb.AppendLine("Condutores: " + d.ConductorDescription);
            if (!string.IsNullOrWhiteSpace(d.CableTypeName)) sb.AppendLine("Tipo de cabo: " + d.CableTypeName);
            if (!string.IsNullOrWhiteSpace(d.FiacaoSource)) sb.AppendLine("Fonte da fiação: " + d.FiacaoSource);
            if (d.ExternalDiameterPhaseMm > 0.0) sb.AppendLine("Ø externo fase: " + d.ExternalDiameterPhaseMm.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " mm");
            if (!string.IsNullOrWhiteSpace(d.ExternalDiameterSource)) sb.AppendLine("Fonte dimensional: " + d.ExternalDiameterSource);
            if (d.CableAreaMm2 > 0.0) sb.AppendLine("Seção geométrica externa do conjunto de cabos: " + d.CableAreaMm2.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " mm²");
            // Measured occupancy takes precedence. Otherwise the message explains why no occupancy
            // was calculated, based on the wiring state and whether the cable diameter was
            // resolved.
            if (trechosComOcupacao > 0) sb.AppendLine("Maior coeficiente geométrico de enchimento: " + (ocupacaoMaxima * 100.0).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + "%");
            else if (string.Equals(d.FiacaoState, "PRELIMINAR", StringComparison.OrdinalIgnoreCase)) sb.AppendLine("Coeficiente de enchimento: aguardando Fiação Final.");
            else if (string.Equals(d.FiacaoState, "FINAL", StringComparison.OrdinalIgnoreCase) && d.ExternalDiameterPhaseMm <= 0.0) sb.AppendLine("Coeficiente de enchimento: Fiação Final encontrada, mas o diâmetro externo do cabo não foi resolvido.");
            else sb.AppendLine("Coeficiente de enchimento: não calculado nesta rota.");

            sb.AppendLine();
            sb.AppendLine("OBSERVAÇÕES DO TESTE");
            sb.AppendLine("• A rota pode atravessar Cable Tray/Cable Tray Fittings e Conduit/Conduit Fittings nativos do Revit.");
            sb.AppendLine("• V4.6: saídas laterais podem se conectar virtualmente ao corpo de um Cable Tray contínuo sem cortar o elemento no modelo.");
            sb.AppendLine("• Conduit/Conduit Fitting que pertencem à rota mista também recebem TRAYREG; REG/REG3 continuam sendo gravados pela Fiação Automática.");
            sb.AppendLine("• TRAYSEG/TRAYSEGDATA existem somente nos trechos lineares de Cable Tray e não cortam nem modificam fisicamente o leito no Revit.");
            sb.AppendLine("• REG/REG3 continuam sendo gravados exclusivamente pela Fiação Automática.");
            sb.AppendLine("• A ocupação geométrica usa a Fiação FINAL (REG3) e o diâmetro externo do catálogo selecionado no Verificar; ainda não substitui a verificação normativa específica de bandejas/leitos.");
            // A null HasNeutral means the neutral conductor could not be confirmed, so the user is
            // told it was left out.
            if (!d.HasNeutral.HasValue)
                sb.AppendLine("• O BELRAVEL não conseguiu confirmar automaticamente a presença de neutro neste circuito; o neutro não foi contabilizado na ocupação.");

            // At most eight loads without a route are listed, each with its failure message.
            foreach (var r in todosResultados.Where(x => !x.Found).Take(8))
            {
                sb.AppendLine("• Sem rota: " + NomeElemento(r.Load) + " — " + Safe(r.Message));
            }

            // Duplicate warnings are removed, and at most eight are shown.
            foreach (var aviso in (avisos ?? new List<string>()).Distinct().Take(8))
            {
                sb.AppendLine("• " + aviso);
            }

            if (!string.IsNullOrWhiteSpace(caminhoCsvDiagnostico))
            {
                sb.AppendLine();
                sb.AppendLine("CSV de diagnóstico:");
                sb.AppendLine(caminhoCsvDiagnostico);
            }
            sb.AppendLine();
            sb.AppendLine("Os elementos da rota ficaram selecionados no Revit para conferência visual.");

            TaskDialog.Show("BELRAVEL Electric Tools - Eletrocalhas", sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Keeps connectors whose domain name mentions CableTray or Conduit. When the element
        /// itself is a cable tray or conduit category, every connector passes because that test
        /// does not depend on the connector.
        /// </summary>
        private static List<Connector> ObterConectoresFisicosDeInfra(Element e)
        {
            return ObterConectoresFisicos(e)
                .Where(c =>
                {
                    string dom = DominioConector(c);
                    return dom.IndexOf("CableTrayConduit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           dom.IndexOf("CableTray", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           dom.IndexOf("Conduit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           EhElementoInfraRoteavel(e);
                })
                .ToList();
        }

        /// <summary>
        /// Takes connectors from an MEPCurve's manager, or else from a FamilyInstance's MEP model;
        /// any other element yields an empty list. Connectors whose origin cannot be read are
        /// dropped, and an exception returns whatever was collected so far.
        /// </summary>
        private static List<Connector> ObterConectoresFisicos(Element e)
        {
            var resultado = new List<Connector>();
            if (e == null) return resultado;

            try
            {
                ConnectorSet cs = null;
                MEPCurve curve = e as MEPCurve;
                if (curve != null && curve.ConnectorManager != null) cs = curve.ConnectorManager.Connectors;

                FamilyInstance inst = e as FamilyInstance;
                if (cs == null && inst != null && inst.MEPModel != null && inst.MEPModel.ConnectorManager != null)
                    cs = inst.MEPModel.ConnectorManager.Connectors;

                if (cs != null)
                {
                    foreach (Connector c in cs)
                    {
                        if (c == null) continue;
                        XYZ p;
                        if (!TentarObterOrigem(c, out p)) continue;
                        resultado.Add(c);
                    }
                }
            }
            catch { }

            return resultado;
        }

        /// <summary>
        /// Reading Origin can throw on some connectors; any exception, or a null origin, gives
        /// false with p set to null.
        /// </summary>
        private static bool TentarObterOrigem(Connector c, out XYZ p)
        {
            p = null;
            if (c == null) return false;
            try { p = c.Origin; return p != null; }
            catch { p = null; return false; }
        }

        /// <summary>
        /// Returns the domain enum name, or an empty string for a null connector or a failed read;
        /// callers match substrings of it.
        /// </summary>
        private static string DominioConector(Connector c)
        {
            try { return c == null ? string.Empty : c.Domain.ToString(); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Compares the category id against the built-in cable tray and cable tray fitting
        /// categories through IdLong.
        /// </summary>
        private static bool EhElementoCableTray(Element e)
        {
            if (e == null || e.Category == null) return false;
            long cid = IdLong(e.Category.Id);
            return cid == (long)BuiltInCategory.OST_CableTray || cid == (long)BuiltInCategory.OST_CableTrayFitting;
        }

        /// <summary>
        /// Same test as above, applied to the conduit and conduit fitting categories.
        /// </summary>
        private static bool EhElementoConduit(Element e)
        {
            if (e == null || e.Category == null) return false;
            long cid = IdLong(e.Category.Id);
            return cid == (long)BuiltInCategory.OST_Conduit || cid == (long)BuiltInCategory.OST_ConduitFitting;
        }

        private static bool EhElementoInfraRoteavel(Element e)
        {
            return EhElementoCableTray(e) || EhElementoConduit(e);
        }

        /// <summary>
        /// Accepts only straight cable tray runs, not fittings, unlike EhElementoCableTray.
        /// </summary>
        private static bool EhTrechoCableTray(Element e)
        {
            if (e == null || e.Category == null) return false;
            return IdLong(e.Category.Id) == (long)BuiltInCategory.OST_CableTray;
        }
    }
}
