/*
 * Runs automatic wiring annotation on the active view and writes diagnostic audits of the wiring
 * data as semicolon-separated CSV files. ExecutarFiacaoAutomaticaVista collects the view's
 * carriers and writes their technical data in one batch. It then opens a single transaction and
 * tries to annotate each carrier, recording each failure as a six-column row through
 * BelravelV350RegistrarFalhaAnotacaoVisual. The audit methods parse tab-separated REG3, TRAYREG
 * and ESTADO lines from an extensible-storage string field on each model carrier, and check
 * project parameter bindings for the expected conductor parameters. Every CSV goes to a
 * timestamped file under MyDocuments only when BELRAVEL_GERAR_CSV_DIAGNOSTICO is true. Results are
 * also shared through fields: the open batch transaction, the V329 results the audit reads, and
 * the parameter audit's output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Appends one six-column row describing an annotation failure on a carrier. Columns are
        /// Id, category, name, cause, detail and a storage summary, matching the header in
        /// BelravelV350GravarFalhasAnotacaoVisual. With no list to append to, nothing is recorded.
        /// </summary>
        private void BelravelV350RegistrarFalhaAnotacaoVisual(
            List<string[]> falhas,
            Element portador,
            string causa,
            string detalhe)
        {
            // Without a list there is nowhere to record, so the call returns and nothing is added.
            if (falhas == null)
                return;

            try
            {
                // A missing element or Id becomes "?", so column 0 is never empty; the completion
                // message in ExecutarFiacaoAutomaticaVista prints this column.
                string id = portador != null && portador.Id != null
                    ? portador.Id.ToString()
                    : "?";
                string categoria = portador != null && portador.Category != null ? portador.Category.Name : "";
                string nome = portador != null ? SafeName(portador) : "";
                string resumos = "";

                // The storage read has its own try, so a failure there still records the row and
                // puts the exception message in the sixth column.
                try
                {
                    List<ConductorSummary> summaries = portador != null ? BelravelV293LerSummariesDoStorage(portador) : null;
                    if (summaries != null)
                    {
                        // Count includes null entries and duplicates, while labels are
                        // deduplicated with a case-sensitive Distinct. Example: entries C1, C1, C2
                        // and one null give "Summaries=4 | C1, C2".
                        resumos = "Summaries=" + summaries.Count.ToString(CultureInfo.InvariantCulture) + " | " +
                                  string.Join(", ", summaries
                                      .Where(x => x != null)
                                      .Select(x => SafeString(x.DisplayLabel))
                                      .Where(x => !string.IsNullOrWhiteSpace(x))
                                      .Distinct());
                    }
                }
                catch (Exception exRes)
                {
                    resumos = "Leitura do storage: " + exRes.Message;
                }

                // Cell order must stay aligned with the header written in
                // BelravelV350GravarFalhasAnotacaoVisual, and the completion message reads cells 0
                // and 3.
                falhas.Add(new[] { id, categoria, nome, SafeString(causa), SafeString(detalhe), resumos });
            }
            catch
            {
                // If building the row throws, a fallback row keeps the cause and detail, so the
                // failure still reaches the CSV and the message.
                falhas.Add(new[] { "?", "", "", SafeString(causa), SafeString(detalhe), "" });
            }
        }

        /// <summary>
        /// Returns the written path, or an empty string when diagnostics are off, there are no
        /// rows, or the write throws. The flag is checked first, so disabled diagnostics never
        /// touch the disk.
        /// </summary>
        private string BelravelV350GravarFalhasAnotacaoVisual(List<string[]> falhas)
        {
            if (!BELRAVEL_GERAR_CSV_DIAGNOSTICO) return string.Empty;

            if (falhas == null || falhas.Count == 0)
                return string.Empty;

            try
            {
                string pasta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "BELRAVEL Electric Tools",
                    "Diagnosticos",
                    "Fiacao");

                Directory.CreateDirectory(pasta);

                // The millisecond timestamp keeps runs within the same second from overwriting
                // each other's file.
                string caminho = Path.Combine(
                    pasta,
                    "Fiacao_FalhasAnotacao_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".csv");

                List<string> linhas = new List<string>();
                linhas.Add("ElementoId;Categoria;Nome;TipoFalha;Detalhe;StorageCircuitos");
                // Each cell is passed through EscapeCsvFiacaoDiagnostico before joining with ';'.
                // Rows come straight from the failure list in the order they were recorded.
                linhas.AddRange(falhas.Select(colunas => string.Join(";", colunas.Select(EscapeCsvFiacaoDiagnostico))));

                // UTF8Encoding(true) writes a byte order mark, so the accented Portuguese text is
                // read as UTF-8.
                File.WriteAllLines(caminho, linhas, new UTF8Encoding(true));
                return caminho;
            }
            catch
            {
                // Any IO or path error gives an empty string, which the caller treats as no file
                // written.
                return string.Empty;
            }
        }


        /// <summary>
        /// Checks the project parameter bindings against a fixed grid of 15 gauges by 7 conductors,
        /// which gives 105 expected names and one CSV row each. encontrados counts the names that
        /// have at least one binding. The result is a path, an empty string, or a message starting
        /// with "ERRO_AUDITORIA_PARAMETROS:".
        /// </summary>
        private string BelravelV352AuditarParametrosProjeto(Document doc, out int encontrados)
        {
            // Set before any return, so the out value is defined even when doc is null.
            encontrados = 0;

            if (doc == null)
                return string.Empty;

            try
            {
                // Keys come from ChaveParametroCondutor and compare case-insensitively, so keys
                // that differ only by letter case share one list.
                Dictionary<string, List<string>> registros =
                    new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

                // Reset places the iterator before the first binding, so the first MoveNext lands
                // on it.
                DefinitionBindingMapIterator iter = doc.ParameterBindings.ForwardIterator();
                iter.Reset();

                while (iter.MoveNext())
                {
                    Definition def = iter.Key;
                    if (def == null || string.IsNullOrWhiteSpace(def.Name))
                        continue;

                    // A binding that is not an ElementBinding gives an empty category list and the
                    // type "OUTRO".
                    ElementBinding binding = iter.Current as ElementBinding;
                    List<string> categorias = new List<string>();
                    if (binding != null && binding.Categories != null)
                    {
                        foreach (Category c in binding.Categories)
                        {
                            if (c != null && c.Id != null)
                                categorias.Add(c.Id.ToString());
                        }
                    }

                    string tipo = binding is InstanceBinding ? "INSTANCIA"
                                 : binding is TypeBinding ? "TIPO"
                                 : "OUTRO";
                    // Format is "tipo|id,id,..."; the grid loop later splits on '|' and then ','
                    // to recover the category ids.
                    string descricao = tipo + "|" + string.Join(",", categorias);

                    string material, diametro;
                    // Only definition names that TentarLerParametroCondutorFiacaoVisivel
                    // recognizes are kept; everything else in the project is ignored.
                    if (TentarLerParametroCondutorFiacaoVisivel(def.Name, out material, out diametro))
                    {
                        string chave = ChaveParametroCondutor(material, diametro);
                        List<string> lista;
                        if (!registros.TryGetValue(chave, out lista))
                        {
                            lista = new List<string>();
                            registros[chave] = lista;
                        }
                        // Each entry becomes "tipo|categorias|nome". More than one entry under a
                        // key means several bound definitions resolve to the same conductor key.
                        lista.Add(descricao + "|" + def.Name);
                    }
                }

                // The gauge is the outer loop, so the rows are grouped by gauge, with all seven
                // conductors listed under each.
                string[] condutores = new[] { "Fase A", "Fase B", "Fase C", "Neutro", "Terra", "Retorno", "Paralelo" };
                string[] bitolas = new[] { "1,5", "2,5", "4,0", "6,0", "10,0", "16,0", "25,0", "35,0", "50,0", "70,0", "95,0", "120,0", "150,0", "185,0", "240,0" };

                List<string> linhas = new List<string>();
                linhas.Add("Parametro;Status;NumeroBindingsMesmoNome;TipoBinding;Eletrodutos;ConexoesEletroduto;Eletrocalhas;ConexoesEletrocalha;Detalhes");

                foreach (string bitola in bitolas)
                {
                    foreach (string condutor in condutores)
                    {
                        // For example, "2,5" and "Neutro" give the reported name "2,5mm²_Neutro".
                        // The lookup itself uses ChaveParametroCondutor(bitola, condutor), not
                        // this string.
                        string nomeEsperado = bitola + "mm²_" + condutor;
                        List<string> bindings;
                        registros.TryGetValue(ChaveParametroCondutor(bitola, condutor), out bindings);
                        // TryGetValue leaves null on a miss; an empty list keeps the counts below
                        // at zero and gives status AUSENTE.
                        if (bindings == null) bindings = new List<string>();

                        if (bindings.Count > 0)
                            encontrados++;

                        // The binding type is taken from the first entry only, even when
                        // duplicates exist.
                        string tipoPrincipal = bindings.Count > 0 ? bindings[0].Split('|')[0] : "";
                        string detalhes = bindings.Count > 0 ? string.Join(",", bindings) : "";
                        // Categories are pooled across all bindings of the name, so a category
                        // bound by any one duplicate counts as present.
                        HashSet<string> categoriasPrincipal = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (string b in bindings)
                        {
                            string[] partes = b.Split('|');
                            if (partes.Length < 2) continue;
                            // An empty category list splits into one empty string, which goes into
                            // the set but never matches a category id.
                            foreach (string cat in partes[1].Split(','))
                                categoriasPrincipal.Add(cat.Trim());
                        }

                        // Compares the integer value of the built-in category as invariant text.
                        // This relies on ElementId.ToString() producing the same integer text when
                        // the categories are collected.
                        bool eletroduto = categoriasPrincipal.Contains(((int)BuiltInCategory.OST_Conduit).ToString(CultureInfo.InvariantCulture));
                        bool conexaoEletroduto = categoriasPrincipal.Contains(((int)BuiltInCategory.OST_ConduitFitting).ToString(CultureInfo.InvariantCulture));
                        bool eletrocalha = categoriasPrincipal.Contains(((int)BuiltInCategory.OST_CableTray).ToString(CultureInfo.InvariantCulture));
                        bool conexaoEletrocalha = categoriasPrincipal.Contains(((int)BuiltInCategory.OST_CableTrayFitting).ToString(CultureInfo.InvariantCulture));
                        // Priority order: no binding gives AUSENTE, more than one gives
                        // DUPLICIDADE_NOME, and OK needs an instance binding covering all four
                        // categories. Example: a single TypeBinding over all four categories gives
                        // VINCULO_INCOMPLETO.
                        string status = bindings.Count == 0
                            ? "AUSENTE"
                            : bindings.Count > 1
                                ? "DUPLICIDADE_NOME"
                                : tipoPrincipal != "INSTANCIA" || !eletroduto || !conexaoEletroduto || !eletrocalha || !conexaoEletrocalha
                                    ? "VINCULO_INCOMPLETO"
                                    : "OK";

                        string[] colunas = new[]
                        {
                            nomeEsperado,
                            status,
                            bindings.Count.ToString(CultureInfo.InvariantCulture),
                            tipoPrincipal,
                            eletroduto ? "SIM" : "NAO",
                            conexaoEletroduto ? "SIM" : "NAO",
                            eletrocalha ? "SIM" : "NAO",
                            conexaoEletrocalha ? "SIM" : "NAO",
                            detalhes
                        };
                        linhas.Add(string.Join(";", colunas.Select(EscapeCsvFiacaoDiagnostico)));
                    }
                }

                // The flag is checked only after the grid is built, so encontrados is still
                // counted when CSV output is off; the return is then empty.
                if (!BELRAVEL_GERAR_CSV_DIAGNOSTICO) return string.Empty;

                string pasta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "BELRAVEL Electric Tools",
                    "Diagnosticos",
                    "Fiacao");

                Directory.CreateDirectory(pasta);

                string caminho = Path.Combine(
                    pasta,
                    "Fiacao_ParametrosProjeto_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".csv");

                File.WriteAllLines(caminho, linhas, new UTF8Encoding(true));
                return caminho;
            }
            catch (Exception ex)
            {
                // Unlike the other writers, a failure here returns a message instead of an empty
                // string, so a non-empty result is not always a path.
                return "ERRO_AUDITORIA_PARAMETROS: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Audits each carrier from BelravelV352ColetarPortadoresModelo after processing and writes
        /// one 17-column row per carrier. total counts non-null carriers, and comReg3 counts those
        /// with any REG3 line. The other three counters are exclusive status counts; REG3_OK has no
        /// counter.
        /// </summary>
        private string BelravelV351AuditarFiacaoAposProcessamento(
            Document doc,
            View view,
            out int total,
            out int comReg3,
            out int rotaSemReg3,
            out int rotaParcialReg3,
            out int semRotaSemReg3)
        {
            // Outputs are zeroed before the try, so they are defined on an early return or an
            // exception.
            total = 0;
            comReg3 = 0;
            rotaSemReg3 = 0;
            rotaParcialReg3 = 0;
            semRotaSemReg3 = 0;

            try
            {
                if (doc == null || view == null)
                    return string.Empty;

                // If the schema is not registered, field stays null and every carrier's stored
                // text is empty, so each one is classified SEM_ROTA_SEM_REG3.
                Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                Field field = schema != null ? schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD) : null;

                List<Element> portadoresModelo = BelravelV352ColetarPortadoresModelo(doc);
                HashSet<string> portadoresNaVista = BelravelV352IdsPortadoresVista(doc, view);
                // processados holds the Id strings of carriers for which
                // BelravelV329LerLinhasRotaEletrocalha returns at least one line; it fills the
                // SelecionadoV329 column.
                HashSet<string> processados = new HashSet<string>(portadoresModelo
                    .Where(x => x != null && BelravelV329LerLinhasRotaEletrocalha(x).Count > 0)
                    .Select(x => x.Id.ToString()), StringComparer.OrdinalIgnoreCase);

                // The parameter audit runs here, and its result and count go into fields rather
                // than into this method's return value.
                _belravelV352ParametrosCsv = BelravelV352AuditarParametrosProjeto(doc, out _belravelV352ParametrosEncontrados);

                List<string> linhas = new List<string>();
                linhas.Add("ElementoId;Categoria;Nome;Status;QuantidadeREG3;QuantidadeTRAYREG;CircuitosREG3;CircuitosTRAYREG;RotasSemREG3;Estado;ParametrosCondutorDisponiveis;ParametrosCondutorComValor;TamanhoStorage;EmVistaAtiva;SelecionadoV329;ResultadoV329;Observacao");

                foreach (Element el in portadoresModelo)
                {
                    try
                    {
                        if (el == null) continue;
                        total++;

                        string texto = string.Empty;
                        if (schema != null && field != null)
                        {
                            // IsValid is false when the element holds no data for the schema, and
                            // the text then stays empty.
                            Entity entity = el.GetEntity(schema);
                            if (entity.IsValid())
                                texto = entity.Get<string>(field) ?? string.Empty;
                        }

                        HashSet<string> chavesReg3 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        HashSet<string> rotasTray = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        int qReg3 = 0;
                        int qTray = 0;
                        string estado = string.Empty;

                        // Splitting on both CR and LF with RemoveEmptyEntries accepts either line
                        // ending and drops blank lines.
                        string[] linhasStorage = texto.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string linha in linhasStorage)
                        {
                            string[] p = linha.Split('\t');
                            if (p.Length == 0) continue;

                            // A REG3 line needs at least 8 tab fields, with the circuit in field 1
                            // and the route in field 5. Example: route R1 and circuit C3 give the
                            // key "R1|C3". Shorter lines are ignored entirely and not counted.
                            if (string.Equals(p[0], "REG3", StringComparison.OrdinalIgnoreCase) && p.Length >= 8)
                            {
                                qReg3++;
                                string circuito = SafeString(p[1]).Trim();
                                string rota = SafeString(p[5]).Trim();
                                if (!string.IsNullOrWhiteSpace(circuito))
                                    chavesReg3.Add(rota + "|" + circuito);
                            }
                            else if (string.Equals(p[0], "TRAYREG", StringComparison.OrdinalIgnoreCase) && p.Length >= 12)
                            {
                                // A TRAYREG line needs at least 12 fields, with the circuit in
                                // field 2 and the route in field 3. It builds the same
                                // "rota|circuito" key shape, so the two sets can be compared
                                // directly.
                                qTray++;
                                string circuito = SafeString(p[2]).Trim();
                                string rota = SafeString(p[3]).Trim();
                                if (!string.IsNullOrWhiteSpace(circuito)) rotasTray.Add(rota + "|" + circuito);
                            }
                            else if (string.Equals(p[0], "ESTADO", StringComparison.OrdinalIgnoreCase) && p.Length >= 2)
                            {
                                // When several ESTADO lines exist, the last one wins.
                                estado = SafeString(p[1]).Trim();
                            }
                        }

                        // Lists the TRAYREG keys that have no matching REG3 key, sorted
                        // case-insensitively so the output is stable between runs.
                        List<string> rotasSemReg3 = rotasTray
                            .Where(x => !chavesReg3.Contains(x))
                            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        // Examples: 0 REG3 and 2 TRAYREG lines give ROTA_SEM_REG3; 2 REG3 lines
                        // with one tray key unmatched give ROTA_PARCIAL_REG3; no lines of either
                        // kind give SEM_ROTA_SEM_REG3. REG3 lines with no TRAYREG lines stay
                        // REG3_OK.
                        string status = "REG3_OK";
                        if (qReg3 == 0 && qTray > 0)
                        {
                            status = "ROTA_SEM_REG3";
                            rotaSemReg3++;
                        }
                        else if (qReg3 > 0 && rotasSemReg3.Count > 0)
                        {
                            status = "ROTA_PARCIAL_REG3";
                            rotaParcialReg3++;
                        }
                        else if (qReg3 == 0 && qTray == 0)
                        {
                            status = "SEM_ROTA_SEM_REG3";
                            semRotaSemReg3++;
                        }

                        // Counted independently of status, so a ROTA_PARCIAL_REG3 carrier is also
                        // counted in comReg3.
                        if (qReg3 > 0) comReg3++;

                        int paramTotal = 0;
                        int paramComValor = 0;
                        // Only parameters recognized as conductor parameters are counted. The
                        // empty catch skips a parameter that throws without losing the rest of the
                        // row.
                        foreach (Parameter p in el.Parameters)
                        {
                            try
                            {
                                if (p == null || p.Definition == null) continue;
                                string m, d;
                                if (!TentarLerParametroCondutorFiacaoVisivel(p.Definition.Name, out m, out d))
                                    continue;
                                paramTotal++;
                                if (BelravelParametroCondutorFiacaoTemValor(p))
                                    paramComValor++;
                            }
                            catch
                            {
                            }
                        }

                        // The first hint also appears when the carrier has no conductor parameters
                        // at all, because paramComValor is then zero as well.
                        string leitura = qReg3 > 0 && paramComValor == 0
                            ? "REG3 existe, mas parâmetros visíveis estão sem valor: distinguir storage de anotação."
                            : qReg3 == 0 && qTray == 0
                                ? "Sem rota neste portador; verificar se deve receber condutores."
                                : string.Empty;

                        // Seventeen cells in header order. ResultadoV329 comes from
                        // _belravelV352PosV329 by Id string, defaulting to "NAO_PROCESSADO_V329",
                        // and any general V329 exception text is appended.
                        string[] colunas = new[]
                        {
                            el.Id.ToString(),
                            el.Category != null ? el.Category.Name : string.Empty,
                            SafeName(el),
                            status,
                            qReg3.ToString(CultureInfo.InvariantCulture),
                            qTray.ToString(CultureInfo.InvariantCulture),
                            string.Join(", ", chavesReg3.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)),
                            string.Join(", ", rotasTray.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)),
                            string.Join(", ", rotasSemReg3),
                            estado,
                            paramTotal.ToString(CultureInfo.InvariantCulture),
                            paramComValor.ToString(CultureInfo.InvariantCulture),
                            texto.Length.ToString(CultureInfo.InvariantCulture),
                            portadoresNaVista.Contains(el.Id.ToString()) ? "SIM" : "NAO",
                            processados.Contains(el.Id.ToString()) ? "SIM" : "NAO",
                            (_belravelV352PosV329.ContainsKey(el.Id.ToString()) ? _belravelV352PosV329[el.Id.ToString()] : "NAO_PROCESSADO_V329") +
                                (string.IsNullOrWhiteSpace(_belravelV352ExcecaoGeralV329) ? string.Empty : " | ERRO_GERAL=" + _belravelV352ExcecaoGeralV329),
                            leitura
                        };
                        linhas.Add(string.Join(";", colunas.Select(EscapeCsvFiacaoDiagnostico)));
                    }
                    catch (Exception ex)
                    {
                        // An error row keeps the same 17 cells so columns stay aligned, with the
                        // exception in the last one. total has already been incremented for this
                        // carrier.
                        linhas.Add(string.Join(";", new[]
                        {
                            el != null ? el.Id.ToString() : "?",
                            "", "", "ERRO_AUDITORIA", "0", "0", "", "", "", "",
                            "0", "0", "0", "", "", "",
                            ex.GetType().Name + ": " + ex.Message
                        }.Select(EscapeCsvFiacaoDiagnostico)));
                    }
                }

                // The flag is checked after the loop, so the counters and the parameter-audit
                // fields are still filled when CSV output is off.
                if (!BELRAVEL_GERAR_CSV_DIAGNOSTICO) return string.Empty;

                string pasta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "BELRAVEL Electric Tools",
                    "Diagnosticos",
                    "Fiacao");

                Directory.CreateDirectory(pasta);
                string caminho = Path.Combine(
                    pasta,
                    "Fiacao_AuditoriaFinal_Modelo_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".csv");
                File.WriteAllLines(caminho, linhas, new UTF8Encoding(true));
                return caminho;
            }
            catch
            {
                // An exception outside the per-carrier try returns an empty string; the counters
                // keep whatever values they had reached.
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns true when at least one annotation was inserted or any carrier had technical data
        /// recorded. The Cancelar style returns false before anything is collected.
        /// </summary>
        private bool ExecutarFiacaoAutomaticaVista(UIDocument uidoc, Document doc, View view, GraphBuildResult graph, FiacaoEstiloAutomatico estilo)
        {
            bool algumaAnotacaoCriada = false;

            if (estilo == FiacaoEstiloAutomatico.Cancelar)
                return false;

            // ComLeader turns on leaders; every other non-cancel style places tags without one.
            // The flag goes to the permission check, the point calculation and the insertion.
            bool usarLeader = estilo == FiacaoEstiloAutomatico.ComLeader;

            List<Element> portadoresFiacao = new List<Element>();
            try
            {
                // Each stage is timed and added to BelravelV272SomarTempo under a numbered label,
                // together with an item count.
                Stopwatch swV272Portadores = Stopwatch.StartNew();
                portadoresFiacao = ColetarPortadoresFiacaoDaVista(doc, view);
                swV272Portadores.Stop();
                BelravelV272SomarTempo("20 - Vista: coletar e ordenar portadores", swV272Portadores.ElapsedMilliseconds, portadoresFiacao != null ? portadoresFiacao.Count : 0);
            }
            catch { portadoresFiacao = new List<Element>(); }

            // With no carriers, the message is shown only when the view also has no routed cable
            // tray. It returns false without opening the transaction.
            if (portadoresFiacao.Count == 0)
            {
                if (!BelravelV329ExisteEletrocalhaRoteadaNaVista(doc, view))
                {
                    BelravelShowCompactMessage(
                        "BELRAVEL Electric Tools - Fiação Automática",
                        "Fiação Automática",
                        "Nenhum eletroduto foi encontrado na vista atual.",
                        "Fechar");
                }
                return false;
            }

            // Advances only for carriers that reach insertion, whether it succeeds or returns
            // false. Skipped carriers and exceptions leave it unchanged, and it feeds both the
            // point calculation and the insertion.
            int indiceAnotacao = 0;
            int totalFalhas = 0;
            int totalIgnorados = 0;
            int totalConcluido = 0;
            int totalDadosTecnicosGravados = 0;

            List<string[]> falhasAnotacaoVisual = new List<string[]>();
            List<string[]> dadosTecnicosCalculados = null;

            // Progress moves 16 and 18 before the batch, 92 after it, 92 to 97 across the
            // annotation loop, and 97 at the end.
            BelravelProgressUpdate(16, "Eletrodutos encontrados", "Foram encontrados " + portadoresFiacao.Count.ToString() + " portadores de fiação na vista.");
            BelravelProgressUpdate(18, "Gravando dados técnicos", "Calculando condutores dos eletrodutos antes de criar as anotações.");

            Stopwatch swV272DadosTecnicos = Stopwatch.StartNew();
            // Technical data for all carriers is written in one batch before any annotation is
            // made. dadosTecnicosCalculados is null, so no diagnostic rows are collected for
            // this batch.
            totalDadosTecnicosGravados = GravarLevantamentoFiacaoTecnicaEmLote(
                doc,
                graph,
                portadoresFiacao,
                dadosTecnicosCalculados,
                "Vista Atual");
            swV272DadosTecnicos.Stop();
            BelravelV272SomarTempo("21 - Vista: gravação técnica em lote total", swV272DadosTecnicos.ElapsedMilliseconds, portadoresFiacao.Count);
            BelravelProgressUpdate(92, "Dados técnicos gravados", "Criando as anotações visuais na vista.");

            int totalPortadoresLote = portadoresFiacao.Count;
            int portadoresProcessadosLote = 0;

            // A single transaction wraps every annotation insert. It is exposed through
            // _belravelV271TransacaoVisualLote while open and cleared in the finally block.
            Transaction transacaoVisualLoteV271 =
                new Transaction(doc, "BELRAVEL - Criar anotações de fiação em lote");

            Stopwatch swV272IniciarTx = Stopwatch.StartNew();
            transacaoVisualLoteV271.Start();
            swV272IniciarTx.Stop();
            BelravelV272SomarTempo("22 - Vista: iniciar transação visual", swV272IniciarTx.ElapsedMilliseconds, 0);

            _belravelV271TransacaoVisualLote = transacaoVisualLoteV271;

            foreach (Element eletroduto in portadoresFiacao)
            {
                portadoresProcessadosLote++;

                // Progress updates on the first, the last and every fifth carrier. Example: with
                // 12 carriers they are 1, 5, 10 and 12; carrier 5 gives 92 + round(5 × 5/12) = 94,
                // and the last gives 97.
                if (portadoresProcessadosLote == 1 || portadoresProcessadosLote == totalPortadoresLote || portadoresProcessadosLote % 5 == 0)
                {
                    int percLote = 92;
                    try { percLote = 92 + (int)Math.Round(5.0 * ((double)portadoresProcessadosLote / (double)Math.Max(1, totalPortadoresLote))); }
                    catch { percLote = 92; }
                    BelravelProgressUpdate(percLote, "Criando anotações", "Processando " + portadoresProcessadosLote.ToString() + " de " + totalPortadoresLote.ToString() + ".");
                }

                try
                {
                    Stopwatch swV272CurvaConexao = Stopwatch.StartNew();
                    // Bends and fittings are never annotated; they count as ignored, not failed.
                    bool curvaOuConexao = EletrodutoEhCurvaOuConexaoDeEletroduto(eletroduto);
                    swV272CurvaConexao.Stop();
                    BelravelV272SomarTempo("23 - Vista: identificar curva/conexão", swV272CurvaConexao.ElapsedMilliseconds, 1);

                    if (curvaOuConexao)
                    {
                        totalIgnorados++;
                        continue;
                    }

                    Stopwatch swV272Comprimento = Stopwatch.StartNew();
                    double comprimentoMm = ObterComprimentoEletrodutoMm(eletroduto);
                    swV272Comprimento.Stop();
                    BelravelV272SomarTempo("24 - Vista: ler comprimento", swV272Comprimento.ElapsedMilliseconds, 1);

                    // A length of zero or less, meaning unknown, is not skipped; only positive
                    // lengths up to AUTO_COMPRIMENTO_MINIMO_ELETRODUTO_MM are skipped.
                    if (comprimentoMm > 0.0 && comprimentoMm <= AUTO_COMPRIMENTO_MINIMO_ELETRODUTO_MM)
                    {
                        totalIgnorados++;
                        continue;
                    }

                    Stopwatch swV272PermitirAnotacao = Stopwatch.StartNew();
                    bool permitirAnotacao = EletrodutoPermiteAnotacaoAutomatica(eletroduto, view, usarLeader);
                    swV272PermitirAnotacao.Stop();
                    BelravelV272SomarTempo("25 - Vista: verificar permissão/proximidade", swV272PermitirAnotacao.ElapsedMilliseconds, 1);

                    if (!permitirAnotacao)
                    {
                        totalIgnorados++;
                        continue;
                    }

                    Stopwatch swV272PontosTag = Stopwatch.StartNew();
                    XYZ centroEletroduto = GetElementCenter(eletroduto);
                    XYZ pontoTag = GetAutomaticAnnotationPointOnConduit(eletroduto, view, indiceAnotacao, usarLeader);
                    swV272PontosTag.Stop();
                    BelravelV272SomarTempo("26 - Vista: calcular pontos da tag", swV272PontosTag.ElapsedMilliseconds, 1);

                    // A missing center or tag point counts as a failure, and the row records which
                    // of the two was null.
                    if (centroEletroduto == null || pontoTag == null)
                    {
                        totalFalhas++;
                        BelravelV350RegistrarFalhaAnotacaoVisual(falhasAnotacaoVisual, eletroduto, "PONTO_ANOTACAO_INVALIDO", "Centro=" + (centroEletroduto == null ? "NULO" : "OK") + " | PontoTag=" + (pontoTag == null ? "NULO" : "OK"));
                        continue;
                    }

                    Stopwatch swV272InserirTotal = Stopwatch.StartNew();
                    bool inseriu = InserirFiacaoNoEletroduto(
                        doc,
                        view,
                        graph,
                        eletroduto,
                        centroEletroduto,
                        pontoTag,
                        usarLeader,
                        indiceAnotacao,
                        false,
                        null);
                    swV272InserirTotal.Stop();
                    BelravelV272SomarTempo("27 - Vista: InserirFiacaoNoEletroduto total", swV272InserirTotal.ElapsedMilliseconds, 1);

                    // A false return counts as a failure and is recorded with a fixed cause,
                    // unlike the ignored cases above.
                    if (inseriu)
                    {
                        algumaAnotacaoCriada = true;
                        totalConcluido++;
                    }
                    else
                    {
                        totalFalhas++;
                        BelravelV350RegistrarFalhaAnotacaoVisual(falhasAnotacaoVisual, eletroduto, "INSERCAO_RETORNOU_FALSE", "InserirFiacaoNoEletroduto não criou anotação; verificar dados e nós no grafo.");
                    }

                    // Placed after both outcomes, so the index still advances when insertion
                    // returns false.
                    indiceAnotacao++;
                }
                catch (Exception exProc)
                {
                    // An exception counts as a failure and is recorded with its type and message;
                    // indiceAnotacao is not advanced.
                    totalFalhas++;
                    BelravelV350RegistrarFalhaAnotacaoVisual(falhasAnotacaoVisual, eletroduto, "EXCECAO_ANOTACAO", exProc.GetType().Name + ": " + exProc.Message);
                }
            }

            try
            {
                // Commits only while the transaction is still Started. If the commit throws, the
                // rollback discards every annotation in the batch, but the counters from the loop
                // are left unchanged.
                if (transacaoVisualLoteV271.GetStatus() == TransactionStatus.Started)
                {
                    Stopwatch swV272Commit = Stopwatch.StartNew();
                    transacaoVisualLoteV271.Commit();
                    swV272Commit.Stop();
                    BelravelV272SomarTempo("28 - Vista: commit da transação visual", swV272Commit.ElapsedMilliseconds, 0);
                }
            }
            catch
            {
                try
                {
                    if (transacaoVisualLoteV271.GetStatus() == TransactionStatus.Started)
                        transacaoVisualLoteV271.RollBack();
                }
                catch { }
            }
            finally
            {
                // The shared field is cleared before Dispose, so nothing reads a disposed
                // transaction through it.
                _belravelV271TransacaoVisualLote = null;
                transacaoVisualLoteV271.Dispose();
            }

            // Runs after the transaction is closed, and any exception from it is swallowed.
            try { GravarDiagnosticoPendenciasFiacao(doc, view, graph, portadoresFiacao, "Vista Atual", usarLeader); } catch { }

            // Empty when diagnostics are off, there were no failures, or the write failed; the
            // message then omits the CSV line.
            string csvFalhas = BelravelV350GravarFalhasAnotacaoVisual(falhasAnotacaoVisual);

            BelravelProgressUpdate(97, "Anotações principais concluídas", "Executando as correções finais do QDC e dos alimentadores.");


            // The summary is stored in a field instead of being shown here. It lists up to eight
            // failures as "Id (cause)" from columns 0 and 3 of the failure rows.
            _belravelMensagemConclusaoAutomaticaPendente =
                "Anotação automática da vista concluída.\n\n" +
                "Eletrodutos visíveis: " + portadoresFiacao.Count.ToString() + "\n" +
                "Eletrodutos com dados técnicos gravados: " + totalDadosTecnicosGravados.ToString() + "\n" +
                "Anotações criadas: " + totalConcluido.ToString() + "\n" +
                "Ignorados por regra automática: " + totalIgnorados.ToString() + "\n" +
                "Falhas ao criar anotação visual: " + totalFalhas.ToString() +
                (falhasAnotacaoVisual.Count > 0
                    ? "\nElementos com falha: " + string.Join(", ", falhasAnotacaoVisual.Take(8).Select(x => x[0] + " (" + x[3] + ")"))
                    : string.Empty) +
                (!string.IsNullOrWhiteSpace(csvFalhas) ? "\nCSV detalhado: " + csvFalhas : string.Empty);

            // Technical data alone counts as success, so this returns true even when no annotation
            // was created.
            return algumaAnotacaoCriada || totalDadosTecnicosGravados > 0;
        }
    }
}
