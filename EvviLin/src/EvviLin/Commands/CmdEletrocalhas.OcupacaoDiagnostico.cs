/*
 * Recomputes how full a cable tray is from tab-separated records kept in one string field of
 * extensible storage on an element, and writes a semicolon-separated CSV that describes a routing
 * graph and per-circuit routing results. RecalcularEGravarOcupacao reads the stored text, splits
 * it into lines, drops any old TRAYOCC summary, sums cable cross-section areas, divides by the
 * tray section and appends a fresh TRAYOCC line. SalvarLinhasStorage writes the lines back, or
 * removes the entity when no physical records remain. GerarCsvDiagnosticoRedeLote numbers the
 * graph's connected components first, then emits graph, component, link, circuit, load and path
 * rows through AdicionarLinhaDiagnosticoRede so every row has the same 16 columns.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace EvviLin.Commands
{
    public partial class CmdEletrocalhas : IExternalCommand
    {
        /// <summary>
        /// Returns the fill ratio of a tray element and stores it as a TRAYOCC line. Wire area
        /// comes from REG3 lines marked FINAL, or from the field-12 area on TRAYREG lines when
        /// there are no REG3 lines at all. On every tray path exactly one TRAYOCC line is appended
        /// before saving. Non-tray elements only get old TRAYOCC lines stripped. Any exception is
        /// swallowed and yields 0.0.
        /// </summary>
        private static double RecalcularEGravarOcupacao(Element elemento)
        {
            if (elemento == null) return 0.0;

            // Only looks the schema up and never creates it, so if the schema is not yet
            // registered in this session the method returns 0 without touching the element.
            Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
            if (schema == null) return 0.0;

            Field field = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
            if (field == null) return 0.0;

            try
            {
                Entity ent = elemento.GetEntity(schema);
                // GetEntity gives an invalid entity when the element has no data under this
                // schema; that case is treated as "nothing stored".
                if (!ent.IsValid()) return 0.0;

                string dados = ent.Get<string>(field);
                if (string.IsNullOrWhiteSpace(dados)) return 0.0;

                List<string> linhas = SepararLinhas(dados);

                // Strips earlier summaries first so repeated recalculations replace the TRAYOCC
                // line instead of stacking copies.
                linhas.RemoveAll(l => l.StartsWith("TRAYOCC\t", StringComparison.OrdinalIgnoreCase));

                bool ehCalha = EhTrechoCableTray(elemento);

                // A non-tray element keeps its other records, saved back without any TRAYOCC line.
                if (!ehCalha)
                {
                    SalvarLinhasStorage(elemento, schema, field, linhas);
                    return 0.0;
                }

                Document doc = elemento.Document;

                // Maps "trayId::normalized circuit" to the treatment type in TRAYREG field 5,
                // case-insensitively. A later duplicate key overwrites an earlier one. When field
                // 3 does not parse, long.TryParse sets the id to 0, so the key becomes
                // "0::circuit". REG3 lookups below build keys the same way, so they match on that
                // form too.
                Dictionary<string, string> tiposPorCircuito =
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (string linha in linhas)
                {
                    string[] f = linha.Split('\t');

                    if (f.Length < 6) continue;
                    if (!string.Equals(f[0], "TRAYREG", StringComparison.OrdinalIgnoreCase)) continue;

                    long regTrayId = -1;
                    long.TryParse(
                        Safe(f[3]),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out regTrayId);

                    string circuitoNormalizadoRegistro = NormalizarCircuitoBaseLocal(f[2]);
                    string chaveRegistro =
                        regTrayId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + "::"
                        + circuitoNormalizadoRegistro;

                    tiposPorCircuito[chaveRegistro] = Safe(f[5]).Trim();
                }

                // houveRegistroRota records that any REG3 line exists, final or not.
                // fiacaoFinalConfirmada records that at least one REG3 line is marked FINAL.
                // Together they choose among the preliminary, migration and final outcomes.
                bool houveRegistroRota = false;
                bool fiacaoFinalConfirmada = false;
                int itensSemDiametro = 0;
                double areaFiosCalhaMm2 = 0.0;
                List<string> diametrosUsados = new List<string>();

                foreach (string linha in linhas)
                {
                    string[] f = linha.Split('\t');

                    if (f.Length < 8) continue;
                    // REG3 layout used here: field 1 is the circuit, 3 the diameter text, 4 the
                    // quantity, 5 the tray id and 7 the status. Lines with fewer than 8 fields are
                    // ignored.
                    if (!string.Equals(f[0], "REG3", StringComparison.OrdinalIgnoreCase)) continue;

                    houveRegistroRota = true;

                    bool linhaFinalConfirmada =
                        string.Equals(Safe(f[7]).Trim(), "FINAL", StringComparison.OrdinalIgnoreCase);

                    // Non-final REG3 lines still count as route records but add no area.
                    if (!linhaFinalConfirmada)
                    {
                        continue;
                    }

                    fiacaoFinalConfirmada = true;

                    double diametroMm = ExtrairPrimeiroNumero(Safe(f[3]));

                    int quantidade = 0;
                    int.TryParse(
                        Safe(f[4]),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out quantidade);

                    long trayIdCalhaRegistro = -1;
                    long.TryParse(
                        Safe(f[5]),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out trayIdCalhaRegistro);

                    // A final item with no usable diameter or quantity is counted as pending. Any
                    // pending item forces a PENDENTE_DIAMETRO summary and a 0 return, even if
                    // other items were summed.
                    if (diametroMm <= 0.0001 || quantidade <= 0)
                    {
                        itensSemDiametro++;
                        continue;
                    }

                    string circuitoTratamentoRegistro = NormalizarCircuitoBaseLocal(f[1]);

                    string chaveRegistro =
                        trayIdCalhaRegistro.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + "::"
                        + circuitoTratamentoRegistro;

                    string tipoTratamento;
                    // If no TRAYREG line exists for this tray and circuit, tipoTratamento stays
                    // null and is still passed to the resolver.
                    tiposPorCircuito.TryGetValue(chaveRegistro, out tipoTratamento);

                    // The resolver gets the tray, circuit, treatment type and the parsed diameter.
                    // It returns the outer diameter used for area, and an origin label that is
                    // collected for the summary.
                    double diametroExternoMm = ResolverDiametroExternoCaboMm(
                        doc,
                        trayIdCalhaRegistro,
                        circuitoTratamentoRegistro,
                        tipoTratamento,
                        diametroMm,
                        out string origemDiametro);

                    if (diametroExternoMm <= 0)
                    {
                        itensSemDiametro++;
                        continue;
                    }

                    // Circle area from the diameter, for example 10 mm gives π·100/4 ≈ 78.54 mm².
                    // With quantity 3 this adds about 235.62 mm².
                    double areaUnitariaMm2 =
                        Math.PI * diametroExternoMm * diametroExternoMm / 4.0;

                    areaFiosCalhaMm2 += quantidade * areaUnitariaMm2;

                    if (!string.IsNullOrWhiteSpace(origemDiametro))
                        diametrosUsados.Add(origemDiametro);
                }

                // Routes exist but none is FINAL yet, so a zeroed PRELIMINAR summary is stored and
                // the TRAYREG fallback is deliberately not used.
                if (houveRegistroRota && !fiacaoFinalConfirmada)
                {
                    linhas.Add(string.Join("\t", new[]
                    {
                        "TRAYOCC",
                        "0", "0", "0", "0", "0",
                        "PRELIMINAR",
                        "Aguardando Fiação Final"
                    }));

                    SalvarLinhasStorage(elemento, schema, field, linhas);
                    return 0.0;
                }

                // Reaching here without a final line means there were no REG3 lines at all. In
                // that case the area comes from positive TRAYREG field-12 values; lines with fewer
                // than 13 fields or an unparsable value are skipped.
                if (!fiacaoFinalConfirmada)
                {
                    foreach (string linha in linhas)
                    {
                        string[] f = linha.Split('\t');

                        if (f.Length < 13) continue;
                        if (!string.Equals(f[0], "TRAYREG", StringComparison.OrdinalIgnoreCase)) continue;

                        double areaPassante;
                        if (!double.TryParse(
                            f[12],
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out areaPassante))
                            continue;

                        if (areaPassante > 0.0)
                            areaFiosCalhaMm2 += areaPassante;
                    }
                }

                // Width and height in millimetres, each looked up under an English and a
                // Portuguese parameter name.
                double larguraMm =
                    LerDimensaoElementoMm(elemento, "Width", "Largura");

                double alturaMm =
                    LerDimensaoElementoMm(elemento, "Height", "Altura");

                // Gross rectangular section with no reduction factor, for example 100 × 50 = 5000
                // mm².
                double areaUtilTotalMm2 =
                    larguraMm * alturaMm;

                // A missing dimension or zero wire area gives SEM_DADOS, and any pending item
                // gives PENDENTE_DIAMETRO. Both store the measured values with the ratio column
                // set to "0" and the pending count last, then return 0.
                if (areaUtilTotalMm2 <= 0.0001 || areaFiosCalhaMm2 <= 0.0001 || itensSemDiametro > 0)
                {
                    linhas.Add(string.Join("\t", new[]
                    {
                        "TRAYOCC",
                        larguraMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                        alturaMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                        areaUtilTotalMm2.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                        areaFiosCalhaMm2.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                        "0",
                        itensSemDiametro > 0 ? "PENDENTE_DIAMETRO" : "SEM_DADOS",
                        itensSemDiametro.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    }));

                    SalvarLinhasStorage(
                        elemento,
                        schema,
                        field,
                        linhas);

                    return 0.0;
                }

                // Plain ratio, not multiplied by 100, and not capped. For example 1250 / 5000 =
                // 0.25 is stored as "0.25", and an overfilled tray gives a value above 1.
                double percentual =
                    areaFiosCalhaMm2 / areaUtilTotalMm2;

                // Column 6 records the area source: FINAL_REG3 or TRAYREG_MIGRACAO. The last
                // column lists the distinct diameter origins, compared case-insensitively and
                // joined with " | ".
                linhas.Add(string.Join("\t", new[]
                {
                    "TRAYOCC",
                    larguraMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                    alturaMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                    areaUtilTotalMm2.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                    areaFiosCalhaMm2.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                    percentual.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture),
                    fiacaoFinalConfirmada ? "FINAL_REG3" : "TRAYREG_MIGRACAO",
                    string.Join(" | ", diametrosUsados.Distinct(StringComparer.OrdinalIgnoreCase))
                }));

                SalvarLinhasStorage(
                    elemento,
                    schema,
                    field,
                    linhas);

                return percentual;
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Returns the registered schema for the GUID, or builds one with a single public string
        /// field. Any failure, including one from Finish, returns null, so callers must check the
        /// result before use.
        /// </summary>
        private static Schema ObterOuCriarSchemaFiacao()
        {
            try
            {
                Schema s = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                if (s != null) return s;

                SchemaBuilder sb = new SchemaBuilder(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                sb.SetSchemaName("BELRAVEL_Fiacao_Quantitativo");
                sb.SetReadAccessLevel(AccessLevel.Public);
                sb.SetWriteAccessLevel(AccessLevel.Public);
                sb.AddSimpleField(BELRAVEL_FIACAO_QUANT_FIELD, typeof(string));

                return sb.Finish();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the lines as one newline-joined string, after dropping blank lines. A list with
        /// no REG, REG3 or TRAYREG line removes the entity instead, so a list holding only a
        /// TRAYOCC summary is not kept. Changing the element needs an open transaction; any
        /// exception is swallowed and nothing is saved.
        /// </summary>
        private static void SalvarLinhasStorage(
            Element elemento,
            Schema schema,
            Field field,
            List<string> linhas)
        {
            if (elemento == null || schema == null || field == null) return;

            try
            {
                List<string> dados = (linhas ?? new List<string>())
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .ToList();

                bool temRegistrosFisicos =
                    dados.Any(l =>
                        l.StartsWith("REG\t", StringComparison.OrdinalIgnoreCase) ||
                        l.StartsWith("REG3\t", StringComparison.OrdinalIgnoreCase) ||
                        l.StartsWith("TRAYREG\t", StringComparison.OrdinalIgnoreCase));

                if (!temRegistrosFisicos)
                {
                    try
                    {
                        // DeleteEntity(Schema) is found by reflection. If the method is absent or
                        // the call throws, execution falls through and an entity with the
                        // remaining lines is written instead.
                        var mi = elemento.GetType().GetMethod("DeleteEntity", new Type[] { typeof(Schema) });
                        if (mi != null)
                        {
                            mi.Invoke(elemento, new object[] { schema });
                            return;
                        }
                    }
                    catch { }
                }

                // A new entity replaces whatever was stored under this schema, so the full record
                // set must be passed in every time.
                Entity ent = new Entity(schema);
                ent.Set(field, string.Join("\n", dados));
                elemento.SetEntity(ent);
            }
            catch { }
        }

        /// <summary>
        /// Splits on both CR and LF, so a CRLF pair leaves an empty piece that is discarded, along
        /// with whitespace-only lines. Only the end of each line is trimmed, so prefixes such as
        /// "REG3\t" still match at the start.
        /// </summary>
        private static List<string> SepararLinhas(string dados)
        {
            return (Safe(dados)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.TrimEnd())
                .ToList());
        }

        /// <summary>
        /// Builds the diagnostic CSV and returns its path. It returns an empty string when the flag
        /// is off, when graph is null or when anything throws. Rows are added in this order: one
        /// GRAFO summary, one COMPONENTE row per connected component, virtual links, family
        /// pass-throughs, then per circuit the panel rows, and per load its anchor, connector,
        /// nearby-node and path-step rows.
        /// </summary>
        private static string GerarCsvDiagnosticoRedeLote(Document doc, TrayGraph graph, IEnumerable<CircuitProcessResult> resultados)
        {
            if (!BELRAVEL_GERAR_CSV_DIAGNOSTICO) return string.Empty;
            try
            {
                if (graph == null) return string.Empty;

                string pasta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "BELRAVEL Electric Tools",
                    "Diagnosticos",
                    "Eletrocalhas");
                Directory.CreateDirectory(pasta);
                // The timestamp includes milliseconds so runs in the same second get separate
                // files.
                string caminho = Path.Combine(pasta, "Eletrocalhas_REDE_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", System.Globalization.CultureInfo.InvariantCulture) + ".csv");

                List<string> linhas = new List<string>();
                // The 16 header columns follow the parameter order of
                // AdicionarLinhaDiagnosticoRede after the list argument.
                linhas.Add("Registro;Painel;Circuito;ElementoId;Categoria;Nome;Status;Mensagem;No;Componente;Distancia_mm;Exato;OwnerNoId;OwnerNoCategoria;OwnerNoNome;Detalhe");

                var componentesPorNo = MapearComponentesDiagnostico(graph);
                // Components are numbered 1..n, so counting distinct numbers gives the number of
                // connected components.
                int qtdComponentes = componentesPorNo.Values.Distinct().Count();
                AdicionarLinhaDiagnosticoRede(linhas, "GRAFO", "", "", "", "", doc != null ? doc.Title : string.Empty, "INFO", "",
                    "", "", "", "", "", "", "",
                    "Nos=" + graph.Nodes.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " | Elementos=" + graph.Elements.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " | Conectores=" + graph.ConnectorRecords.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " | LinksVirtuais=" + graph.VirtualLinks.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " | PassagensFamilia=" + graph.PassThroughLinks.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " | Componentes=" + qtdComponentes.ToString(System.Globalization.CultureInfo.InvariantCulture));

                foreach (var grupo in componentesPorNo.GroupBy(x => x.Value).OrderBy(x => x.Key))
                {
                    // Keeps only keys present in graph.Nodes so the indexer below cannot throw.
                    // Owner ids of zero or below are dropped, and the rest are de-duplicated and
                    // sorted.
                    List<string> nosComponente = grupo.Select(x => x.Key).Where(x => graph.Nodes.ContainsKey(x)).ToList();
                    List<long> elementosComponente = nosComponente
                        .Select(x => graph.Nodes[x].OwnerElementId)
                        .Where(x => x > 0)
                        .Distinct()
                        .OrderBy(x => x)
                        .ToList();
                    // Each element is summarised as "id:category:name", with empty parts when the
                    // element is not in graph.Elements.
                    string resumoElementos = string.Join(" | ", elementosComponente.Select(id =>
                    {
                        Element e = null;
                        graph.Elements.TryGetValue(id, out e);
                        return id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + Safe(e != null && e.Category != null ? e.Category.Name : string.Empty) + ":" + Safe(NomeElemento(e));
                    }));
                    AdicionarLinhaDiagnosticoRede(linhas, "COMPONENTE", "", "", "", "", "", "INFO", "",
                        "", grupo.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), "", "", "", "", "",
                        "Nos=" + nosComponente.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " | Elementos=" + elementosComponente.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " | " + resumoElementos);
                }

                foreach (var link in graph.VirtualLinks ?? new List<VirtualLinkRecord>())
                {
                    if (link == null) continue;
                    // For virtual links the ElementoId column holds the fitting and the OwnerNoId
                    // column holds the tray element. The component number is taken from the
                    // tray-side node.
                    AdicionarLinhaDiagnosticoRede(linhas, "LINK_VIRTUAL", "", "", link.FittingElementId.ToString(System.Globalization.CultureInfo.InvariantCulture), "", "",
                        "INFO", "", link.TrayNodeKey,
                        ObterComponenteDiagnostico(componentesPorNo, link.TrayNodeKey),
                        link.DistanceMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), "",
                        link.TrayElementId.ToString(System.Globalization.CultureInfo.InvariantCulture), "", "",
                        "FittingNode=" + Safe(link.FittingNodeKey)
                        + " | TrayNode=" + Safe(link.TrayNodeKey)
                        + " | t=" + link.NormalizedParameter.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture));
                }

                foreach (var passagem in graph.PassThroughLinks ?? new List<PassThroughLinkRecord>())
                {
                    if (passagem == null) continue;
                    // Pass-through rows always mark Exato as "SIM". The component number comes
                    // from the FromNode key.
                    AdicionarLinhaDiagnosticoRede(linhas, "PASSAGEM_FAMILIA", "", "", passagem.FamilyElementId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Safe(passagem.CategoryName), Safe(passagem.FamilyName),
                        "INFO", "", Safe(passagem.FromNodeKey), ObterComponenteDiagnostico(componentesPorNo, passagem.FromNodeKey),
                        passagem.DistanceMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), "SIM",
                        "", "", "",
                        "FromNode=" + Safe(passagem.FromNodeKey)
                        + " | ToNode=" + Safe(passagem.ToNodeKey)
                        + " | Categoria=" + Safe(passagem.CategoryName)
                        + " | Familia=" + Safe(passagem.FamilyName));
                }

                foreach (CircuitProcessResult r in resultados ?? new List<CircuitProcessResult>())
                {
                    if (r == null) continue;
                    // When PanelName is blank, the element's name is used instead.
                    string painel = string.IsNullOrWhiteSpace(r.PanelName) ? NomeElemento(r.Panel) : r.PanelName;
                    string circuito = Safe(r.CircuitNumber);
                    // Status precedence: missing loads with success or conduit-only gives PARCIAL,
                    // then SOMENTE_ELETRODUTO, then OK, then FALHA. For example HasMissingLoads
                    // with OnlyConduit gives PARCIAL, not SOMENTE_ELETRODUTO.
                    AdicionarLinhaDiagnosticoRede(linhas, "CIRCUITO", painel, circuito,
                        r.Panel != null ? IdLong(r.Panel.Id).ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                        r.Panel != null && r.Panel.Category != null ? r.Panel.Category.Name : string.Empty,
                        painel,
                        r.HasMissingLoads && (r.Success || r.OnlyConduit) ? "PARCIAL" : r.OnlyConduit ? "SOMENTE_ELETRODUTO" : r.Success ? "OK" : "FALHA",
                        Safe(r.ErrorMessage), "", "", "", "", "", "", "",
                        "Cargas=" + ((r.Loads != null) ? r.Loads.Count : 0).ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " | TrechosRota=" + r.RouteElementCount.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    AdicionarAncoragemDiagnosticoRede(linhas, "PAINEL_ANCHOR_GLOBAL", painel, circuito,
                        r.Panel, r.OriginReference, graph, componentesPorNo,
                        "Ancoragem global do painel antes da análise por carga");
                    AdicionarConectoresDiagnosticoRede(linhas, "PAINEL_CONECTOR", painel, circuito, r.Panel, graph);
                    // Asks for the 8 nearest nodes around the panel. Loads below get 3 when routed
                    // and 8 when not, giving more context for failures.
                    AdicionarNosProximosDiagnosticoRede(linhas, "PAINEL_NO_PROXIMO", painel, circuito, r.Panel, graph, componentesPorNo, 8);

                    foreach (Element load in (r.Loads != null ? r.Loads.Where(x => x != null).ToList() : new List<Element>()))
                    {
                        long cargaId = IdLong(load.Id);
                        // Matches the load to its result by element id and takes the first match.
                        // A load with no result gets a FALHA row with an explanatory message.
                        RouteLoadResult loadResult = r.LoadResults != null
                            ? r.LoadResults.FirstOrDefault(x => x != null && x.Load != null && IdLong(x.Load.Id) == cargaId)
                            : null;
                        AttachmentResult atLoad = loadResult != null ? loadResult.Attachment : null;
                        AttachmentResult atOrigin = loadResult != null ? loadResult.OriginAttachment : null;
                        // Path distance is stored in feet and converted to metres (×0.3048). Owner
                        // ids are listed distinct and positive, in path order.
                        string resumoPath = loadResult != null && loadResult.Path != null && loadResult.Path.Found
                            ? "Path_m=" + (loadResult.Path.DistanceFt * 0.3048).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                              + " | ElementosPath=" + string.Join(",", loadResult.Path.OwnerElementIds.Where(x => x > 0).Distinct().Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                            : string.Empty;
                        AdicionarLinhaDiagnosticoRede(linhas, "CARGA", painel, circuito,
                            cargaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            load.Category != null ? load.Category.Name : string.Empty,
                            NomeElemento(load),
                            loadResult != null && loadResult.Found ? "OK" : "FALHA",
                            loadResult != null ? Safe(loadResult.Message) : "Carga sem RouteLoadResult (falha anterior à análise individual).",
                            atLoad != null ? Safe(atLoad.NodeKey) : string.Empty,
                            atLoad != null ? ObterComponenteDiagnostico(componentesPorNo, atLoad.NodeKey) : string.Empty,
                            atLoad != null ? FormatarNumeroDiagnostico(atLoad.DistanceMm) : string.Empty,
                            atLoad != null ? (atLoad.ExactConnection ? "SIM" : "NAO") : string.Empty,
                            ObterOwnerNoIdDiagnostico(graph, atLoad),
                            ObterOwnerNoCategoriaDiagnostico(graph, atLoad),
                            ObterOwnerNoNomeDiagnostico(graph, atLoad),
                            "OrigemMesmaRedeNo=" + Safe(atOrigin != null ? atOrigin.NodeKey : string.Empty)
                            + " | OrigemMesmaRedeComp=" + (atOrigin != null ? ObterComponenteDiagnostico(componentesPorNo, atOrigin.NodeKey) : string.Empty)
                            + " | OrigemMesmaRedeDist_mm=" + (atOrigin != null ? FormatarNumeroDiagnostico(atOrigin.DistanceMm) : string.Empty)
                            + " | OrigemMesmaRedeExata=" + (atOrigin != null ? (atOrigin.ExactConnection ? "SIM" : "NAO") : string.Empty)
                            + (string.IsNullOrWhiteSpace(resumoPath) ? string.Empty : " | " + resumoPath));

                        AdicionarAncoragemDiagnosticoRede(linhas, "CARGA_ANCHOR", painel, circuito, load, atLoad,
                            graph, componentesPorNo, "Ancoragem escolhida para a carga");
                        // The panel anchor is repeated per load, restricted to the load's physical
                        // component, so it can be compared with the global anchor row above.
                        AdicionarAncoragemDiagnosticoRede(linhas, "PAINEL_ANCHOR_MESMA_REDE", painel, circuito, r.Panel, atOrigin,
                            graph, componentesPorNo, "Ancoragem do painel restringida à componente física da carga " + cargaId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        AdicionarConectoresDiagnosticoRede(linhas, "CARGA_CONECTOR", painel, circuito, load, graph);
                        AdicionarNosProximosDiagnosticoRede(linhas, "CARGA_NO_PROXIMO", painel, circuito, load, graph, componentesPorNo,
                            loadResult != null && loadResult.Found ? 3 : 8);

                        // Steps are numbered from 1 in path order. Step weight in feet is
                        // converted to millimetres for the distance column.
                        if (loadResult != null && loadResult.Path != null && loadResult.Path.Found && loadResult.Path.Steps != null)
                        {
                            int ordem = 0;
                            foreach (PathStep step in loadResult.Path.Steps)
                            {
                                ordem++;
                                Element ownerStep = null;
                                if (step != null && step.OwnerElementId > 0)
                                    graph.Elements.TryGetValue(step.OwnerElementId, out ownerStep);
                                AdicionarLinhaDiagnosticoRede(linhas, "PATH_STEP", painel, circuito,
                                    step != null && step.OwnerElementId > 0 ? step.OwnerElementId.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                                    ownerStep != null && ownerStep.Category != null ? ownerStep.Category.Name : string.Empty,
                                    NomeElemento(ownerStep),
                                    "OK", "",
                                    step != null ? Safe(step.FromNode) + " -> " + Safe(step.ToNode) : string.Empty,
                                    step != null ? ObterComponenteDiagnostico(componentesPorNo, step.FromNode) : string.Empty,
                                    step != null ? (step.WeightFt * MM_PER_FOOT).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                                    "", "", "", "",
                                    "Ordem=" + ordem.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            }
                        }
                    }
                }

                // UTF8Encoding(true) writes a byte-order mark so spreadsheet readers detect UTF-8
                // and show the accented messages correctly.
                File.WriteAllLines(caminho, linhas, new UTF8Encoding(true));
                return caminho;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Gives every node key a component number, starting at 1 and walking the keys in sorted
        /// order. A key already assigned by an earlier walk is skipped, so each component is
        /// numbered once and numbering is repeatable for the same graph. Keys are compared
        /// case-insensitively.
        /// </summary>
        private static Dictionary<string, int> MapearComponentesDiagnostico(TrayGraph graph)
        {
            Dictionary<string, int> resultado = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (graph == null) return resultado;

            int componenteAtual = 0;
            foreach (string chaveNo in graph.Nodes.Keys.OrderBy(x => x))
            {
                if (resultado.ContainsKey(chaveNo)) continue;
                componenteAtual++;
                foreach (string chaveComp in ObterComponenteConectada(graph, chaveNo))
                    resultado[chaveComp] = componenteAtual;
            }
            return resultado;
        }

        /// <summary>
        /// Returns the component number as text, or an empty string when the key is blank or
        /// unmapped.
        /// </summary>
        private static string ObterComponenteDiagnostico(IDictionary<string, int> componentes, string nodeKey)
        {
            if (componentes == null || string.IsNullOrWhiteSpace(nodeKey)) return string.Empty;
            int c;
            return componentes.TryGetValue(nodeKey, out c)
                ? c.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
        }

        /// <summary>
        /// Each value passes through Csv before the ";" join, so embedded separators do not shift
        /// columns. A null list makes the call a no-op.
        /// </summary>
        private static void AdicionarLinhaDiagnosticoRede(List<string> linhas, string registro, string painel, string circuito,
            string elementoId, string categoria, string nome, string status, string mensagem,
            string nodeKey, string componente, string distanciaMm, string exato,
            string ownerNoId, string ownerNoCategoria, string ownerNoNome, string detalhe)
        {
            if (linhas == null) return;
            linhas.Add(string.Join(";", new[]
            {
                Csv(registro), Csv(painel), Csv(circuito), Csv(elementoId), Csv(categoria), Csv(nome), Csv(status), Csv(mensagem),
                Csv(nodeKey), Csv(componente), Csv(distanciaMm), Csv(exato), Csv(ownerNoId), Csv(ownerNoCategoria), Csv(ownerNoNome), Csv(detalhe)
            }));
        }

        /// <summary>
        /// Writes one anchoring row. Status is OK only when an attachment exists and Found is true;
        /// node, component, distance, exactness and owner columns stay empty without an attachment.
        /// </summary>
        private static void AdicionarAncoragemDiagnosticoRede(List<string> linhas, string registro, string painel, string circuito,
            Element elemento, AttachmentResult attachment, TrayGraph graph, IDictionary<string, int> componentes, string detalhe)
        {
            AdicionarLinhaDiagnosticoRede(
                linhas,
                registro,
                painel,
                circuito,
                elemento != null ? IdLong(elemento.Id).ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                elemento != null && elemento.Category != null ? elemento.Category.Name : string.Empty,
                NomeElemento(elemento),
                attachment != null && attachment.Found ? "OK" : "FALHA",
                string.Empty,
                attachment != null ? Safe(attachment.NodeKey) : string.Empty,
                attachment != null ? ObterComponenteDiagnostico(componentes, attachment.NodeKey) : string.Empty,
                attachment != null ? FormatarNumeroDiagnostico(attachment.DistanceMm) : string.Empty,
                attachment != null ? (attachment.ExactConnection ? "SIM" : "NAO") : string.Empty,
                ObterOwnerNoIdDiagnostico(graph, attachment),
                ObterOwnerNoCategoriaDiagnostico(graph, attachment),
                ObterOwnerNoNomeDiagnostico(graph, attachment),
                detalhe);
        }

        /// <summary>
        /// Owner id of the attached node as text, or an empty string when the node is unknown or
        /// its owner id is zero or below.
        /// </summary>
        private static string ObterOwnerNoIdDiagnostico(TrayGraph graph, AttachmentResult attachment)
        {
            RouteNode no = ObterNoDiagnostico(graph, attachment);
            return no == null || no.OwnerElementId <= 0
                ? string.Empty
                : no.OwnerElementId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string ObterOwnerNoCategoriaDiagnostico(TrayGraph graph, AttachmentResult attachment)
        {
            Element owner = ObterOwnerNoDiagnostico(graph, attachment);
            return owner == null || owner.Category == null ? string.Empty : owner.Category.Name;
        }

        private static string ObterOwnerNoNomeDiagnostico(TrayGraph graph, AttachmentResult attachment)
        {
            return NomeElemento(ObterOwnerNoDiagnostico(graph, attachment));
        }

        /// <summary>
        /// Resolves the attachment's node key in graph.Nodes. It returns null for a missing graph,
        /// missing attachment, blank key or unknown key, so the owner helpers can treat all of
        /// these as empty.
        /// </summary>
        private static RouteNode ObterNoDiagnostico(TrayGraph graph, AttachmentResult attachment)
        {
            if (graph == null || attachment == null || string.IsNullOrWhiteSpace(attachment.NodeKey))
                return null;

            RouteNode no = null;
            return graph.Nodes.TryGetValue(attachment.NodeKey, out no) ? no : null;
        }

        /// <summary>
        /// Owner element of the attached node, looked up in graph.Elements. It returns null when
        /// the node has no positive owner id or the owner element is not in the graph.
        /// </summary>
        private static Element ObterOwnerNoDiagnostico(TrayGraph graph, AttachmentResult attachment)
        {
            RouteNode no = ObterNoDiagnostico(graph, attachment);
            if (no == null || no.OwnerElementId <= 0 || graph == null) return null;
            Element owner = null;
            return graph.Elements.TryGetValue(no.OwnerElementId, out owner) ? owner : null;
        }
    }
}
