/*
 * Builds the rows of the wiring tables from per-conduit wire records and stores them in a Revit
 * document as Generic Model DirectShape elements. MontarRegistrosDeTabela first runs three cleanup
 * passes over the base records. It then derives, in a fixed order, detailed rows, per-circuit
 * groups, per-room cables, a cable list, a cable summary and a wiring summary; every table after
 * the detailed one is built from the per-circuit groups rather than from the raw records.
 * GarantirParametrosProjeto binds the shared parameters the records carry. The deletion helpers
 * remove records and schedules from earlier runs, and CriarRegistrosGenericos writes each row into
 * one DirectShape's parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvviLin.Commands
{
    public partial class CmdTabelaFiacao : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// Returns an empty list when baseRegs is null, and replaces null options with a default
        /// TabelaFiacaoOpcoes. The intermediate lists (circuitos, cabosAmbiente, listaCabos) are
        /// always computed because later tables depend on them; the Gerar* flags decide only which
        /// lists are appended to the output.
        /// </summary>
        private static List<RegistroTabelaNovo> MontarRegistrosDeTabela(
            List<RegistroFiacaoNovo> baseRegs,
            TabelaFiacaoOpcoes opcoes,
            Dictionary<string, string> mapaDescricoesQdc)
        {
            // Rows are appended in table order: detailed, per circuit, per room, cable list, cable
            // summary, wiring summary. Ordem numbering restarts within each table.
            var saida = new List<RegistroTabelaNovo>();

            if (baseRegs == null)
                return saida;

            if (opcoes == null)
                opcoes = new TabelaFiacaoOpcoes();

            // The three cleanup passes run on baseRegs before any table, count or grouping reads
            // it, so all tables and the summary counts are computed from the same list.
            RemoverParaleloFantasmaV89(baseRegs);
            RemoverCircuitosSingularesFantasmasV109(baseRegs, mapaDescricoesQdc);
            RemoverTerraFantasmaCurtoIluminacaoV110(baseRegs, mapaDescricoesQdc);

            // Produces one detailed row per base record, numbered from 1 in list order. FinalM
            // applies the spare percentage without rounding: for example, 10 m net with 15% spare
            // gives 10 × 1.15 = 11.5 m.
            if (opcoes.GerarDetalhada)
            {
                int ordem = 0;

                foreach (var r in baseRegs)
                {
                    ordem++;

                    saida.Add(new RegistroTabelaNovo
                    {
                        TabelaTipo = "Detalhada",
                        Qdc = r.Qdc,
                        Ambiente = r.Ambiente,
                        Circuito = r.Circuito,
                        Condutor = r.Condutor,
                        Secao = r.Secao,
                        Quantidade = r.Quantidade,

                        EletrodutoM = r.EletrodutoM,
                        LiquidoM = r.LiquidoM,
                        SobraPercentual = opcoes.SobraPercentual,
                        FinalM = r.LiquidoM * (1 + (opcoes.SobraPercentual / 100.0)),

                        TipoCabo = r.TipoCabo,
                        Cor = CorCondutor(r.Condutor),

                        Origem = "Eletroduto " + r.EletrodutoId,
                        EletrodutoId = r.EletrodutoId,
                        Ordem = ordem
                    });
                }
            }

            // Groups records by QDC, circuit, conductor, section and cable type. The circuit goes
            // through CircuitoAgrupadoPorDescricaoV109 with the QDC description map, so records
            // with different raw circuit values that map to the same key merge into one row.
            var circuitos = baseRegs
                .GroupBy(r => new
                {
                    Qdc = Safe(r.Qdc),
                    Circuito = CircuitoAgrupadoPorDescricaoV109(r.Circuito, mapaDescricoesQdc),
                    Condutor = Safe(r.Condutor),
                    Secao = Safe(r.Secao),
                    TipoCabo = Safe(r.TipoCabo)
                })
                .Select(g =>
                {
                    // Net length is summed across all conduits of the group. Quantity is the
                    // largest per-record count, with negatives clamped to 0, not the sum: records
                    // with counts 3, 3 and 2 give 3.
                    double sobraTotalLiquido = g.Sum(x => x.LiquidoM);
                    int qtdMaxima = g.Max(x => Math.Max(0, x.Quantidade));
                    string descricaoComSobra = ObterDescricaoCircuito(mapaDescricoesQdc, g.Key.Circuito);
                    // In per-circuit rows, Ambiente holds the circuit title built from the circuit
                    // key and its QDC description, and Item holds the description alone.
                    string circuitoExibir = MontarTituloCircuitoDescricao(g.Key.Circuito, descricaoComSobra);

                    // LiquidoM is rounded to two decimals. FinalM applies the spare to the
                    // unrounded sum and then uses ArredondarFinal with ArredondamentoM.
                    // EletrodutoM is 0 because the row spans several conduits.
                    return new RegistroTabelaNovo
                    {
                        TabelaTipo = "Por Circuito",
                        Qdc = g.Key.Qdc,
                        Ambiente = circuitoExibir,
                        Circuito = g.Key.Circuito,
                        Item = descricaoComSobra,
                        Condutor = g.Key.Condutor,
                        Secao = g.Key.Secao,
                        Quantidade = qtdMaxima,
                        EletrodutoM = 0,
                        LiquidoM = Arredondar2(sobraTotalLiquido),
                        SobraPercentual = opcoes.SobraPercentual,
                        FinalM = ArredondarFinal(sobraTotalLiquido * (1 + (opcoes.SobraPercentual / 100.0)), opcoes.ArredondamentoM),
                        TipoCabo = g.Key.TipoCabo,
                        Cor = CorCondutor(g.Key.Condutor),
                        Origem = "Agrupado por circuito/descrição do QDC",
                        Ordem = 0
                    };
                })
                .ToList();

            // Padronização global por seção.
            PadronizarArredondamentoFinalPorSecao(circuitos, opcoes);

            // The per-circuit rows go out only when requested. They still feed the per-room, cable
            // list and summary tables below whether or not they are requested.
            if (opcoes.GerarPorCircuito)
                saida.AddRange(circuitos);

            // The per-room cable rows are derived from the standardized per-circuit rows and are
            // built even when that table is not requested.
            List<RegistroTabelaNovo> cabosAmbiente = MontarCabosPorAmbiente(circuitos, opcoes);
            if (opcoes.GerarCabosPorAmbiente)
                saida.AddRange(cabosAmbiente);

            // Regroups the per-circuit rows by QDC, cable type, conductor, colour and section,
            // which drops the circuit from the key. Quantity becomes the sum of the per-circuit
            // maxima.
            var listaCabos = circuitos
                .GroupBy(r => new
                {
                    Qdc = Safe(r.Qdc),
                    TipoCabo = Safe(r.TipoCabo),
                    Condutor = Safe(r.Condutor),
                    Cor = Safe(r.Cor),
                    Secao = Safe(r.Secao)
                })
                .Select(g =>
                {
                    // The net total sums per-circuit LiquidoM values that were already rounded to
                    // two decimals. FinalM is not recomputed from it: the final lengths of the
                    // circuits are summed, with negatives clamped to 0. For example, circuits with
                    // final lengths of 12 m and 8 m give 20 m.
                    double totalLiquidoGrupo = g.Sum(x => x.LiquidoM);

                    return new RegistroTabelaNovo
                    {
                        TabelaTipo = "Lista De Cabos",
                        Qdc = g.Key.Qdc,
                        TipoCabo = g.Key.TipoCabo,
                        Condutor = g.Key.Condutor,
                        Cor = g.Key.Cor,
                        Secao = g.Key.Secao,
                        Quantidade = g.Sum(x => Math.Max(0, x.Quantidade)),
                        LiquidoM = Arredondar2(totalLiquidoGrupo),
                        SobraPercentual = opcoes.SobraPercentual,
                        FinalM = Arredondar2(g.Sum(x => Math.Max(0.0, x.FinalM))),
                        Origem = "Lista de cabos",
                        Ordem = 0
                    };
                })
                .ToList();

            if (opcoes.GerarListaCabos)
                saida.AddRange(listaCabos);

            // Copies each cable list row into a summary row with blank Item and Valor. Rows are
            // numbered 1..n in listaCabos order, which follows the first appearance of each group.
            if (opcoes.GerarResumoCabos)
            {
                int ordemResumo = 0;

                foreach (var r in listaCabos)
                {
                    ordemResumo++;
                    saida.Add(new RegistroTabelaNovo
                    {
                        TabelaTipo = "Resumo De Cabos",
                        Qdc = r.Qdc,
                        Item = "",
                        Valor = "",
                        TipoCabo = r.TipoCabo,
                        Condutor = r.Condutor,
                        Cor = r.Cor,
                        Secao = r.Secao,
                        LiquidoM = r.LiquidoM,
                        FinalM = r.FinalM,
                        Origem = "Resumo de cabos",
                        Ordem = ordemResumo
                    });
                }
            }

            // Key/value rows grouped into CONFIGURAÇÃO, DADOS GERAIS and TOTAIS blocks. Every row
            // takes its QDC from the selected QDC in the options, not from the data.
            if (opcoes.GerarResumoFiacao)
            {
                int ordemResumoGeral = 0;

                // The closure increments ordemResumoGeral, so the summary rows are numbered in the
                // order addResumo is called below.
                System.Action<string, string, string> addResumo = delegate(string bloco, string item, string valor)
                {
                    ordemResumoGeral++;
                    saida.Add(new RegistroTabelaNovo
                    {
                        TabelaTipo = "Resumo De Fiação",
                        Qdc = NormalizarQdc(opcoes == null ? "" : opcoes.QdcSelecionado),
                        Bloco = bloco,
                        Item = item,
                        Valor = valor,
                        Ordem = ordemResumoGeral,
                        Origem = "Resumo de fiação"
                    });
                };

                string tipoCaboResumo = MontarResumoTiposDeCabo(listaCabos);

                if (string.IsNullOrWhiteSpace(tipoCaboResumo))
                    tipoCaboResumo = "Tipo não informado no QDC";

                // The value is formatted with the invariant culture and the dot is then swapped
                // for a comma: 12.5 gives "12,5%" and 15 gives "15%".
                addResumo("CONFIGURAÇÃO", "Sobra", opcoes.SobraPercentual.ToString("0.##", CultureInfo.InvariantCulture).Replace(".", ",") + "%");
                // Any ArredondamentoM of zero or less is reported as no rounding, and any positive
                // value as rounding up.
                addResumo("CONFIGURAÇÃO", "Arredondamento", opcoes.ArredondamentoM <= 0 ? "Sem arredondamento" : "Para cima");
                addResumo("CONFIGURAÇÃO", "Tipo De Cabo", tipoCaboResumo);

                addResumo("DADOS GERAIS", "Projeto", Safe(opcoes.ProjetoNome));

                addResumo("DADOS GERAIS", "QDC/Painel", Safe(opcoes.QdcSelecionado));

                // Counts distinct non-blank room names, ignoring case, in the cleaned base
                // records.
                addResumo("DADOS GERAIS", "Ambientes", baseRegs
                    .Select(x => x.Ambiente)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count()
                    .ToString(CultureInfo.InvariantCulture));

                addResumo("DADOS GERAIS", "Circuitos", ContarCircuitosLogicos(baseRegs).ToString(CultureInfo.InvariantCulture));

                // Totals per section, grouped case-insensitively and ordered by OrdemSecao with
                // the section text as tie-breaker. Each total sums the cable list rows and is then
                // rounded to two decimals.
                var totaisPorSecao = listaCabos
                    .GroupBy(x => Safe(x.Secao), StringComparer.OrdinalIgnoreCase)
                    .Select(g => new
                    {
                        Secao = g.Key,
                        Liquido = Arredondar2(g.Sum(x => x.LiquidoM)),
                        Final = Arredondar2(g.Sum(x => x.FinalM))
                    })
                    .OrderBy(x => OrdemSecao(x.Secao))
                    .ThenBy(x => x.Secao)
                    .ToList();

                foreach (var totalSecao in totaisPorSecao)
                {
                    string secaoTexto = Safe(totalSecao.Secao);
                    // Labels put the section text before "mm²", and lengths use comma decimals
                    // with " m": 123.4 gives "123,4 m".
                    addResumo("TOTAIS", "Comprimento Líquido (" + secaoTexto + ") mm²", totalSecao.Liquido.ToString("0.##", CultureInfo.InvariantCulture).Replace(".", ",") + " m");
                    addResumo("TOTAIS", "Total Com Sobra (" + secaoTexto + ") mm²", totalSecao.Final.ToString("0.##", CultureInfo.InvariantCulture).Replace(".", ",") + " m");
                }

                // The grand totals sum all cable list rows and then round, so they can differ in
                // the last decimal from the sum of the rounded per-section totals.
                addResumo("TOTAIS", "Comprimento Líquido Total", Arredondar2(listaCabos.Sum(x => x.LiquidoM)).ToString("0.##", CultureInfo.InvariantCulture).Replace(".", ",") + " m");
                addResumo("TOTAIS", "Total Geral Com Sobra", Arredondar2(listaCabos.Sum(x => x.FinalM)).ToString("0.##", CultureInfo.InvariantCulture).Replace(".", ",") + " m");
            }

            return saida;
        }

        /// <summary>
        /// Joins cable type, conductor, section and colour with " | ", appends " mm²" to the
        /// section, and puts a fixed text in place of a blank cable type.
        /// </summary>
        private static string MontarItemCabo(RegistroTabelaNovo r)
        {
            string tipo = string.IsNullOrWhiteSpace(r.TipoCabo) ? "Tipo não informado no QDC" : r.TipoCabo;
            return tipo + " | " + r.Condutor + " | " + r.Secao + " mm² | " + r.Cor;
        }

        /// <summary>
        /// Does nothing when app or doc is null. The application's shared parameter file is
        /// switched to a fixed file in the temp folder and restored in the finally block, even when
        /// binding throws or the file cannot be opened; a failed restore is ignored.
        /// </summary>
        private static void GarantirParametrosProjeto(Autodesk.Revit.ApplicationServices.Application app, Autodesk.Revit.DB.Document doc)
        {
            if (app == null || doc == null)
                return;

            string original = app.SharedParametersFilename;
            string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BELRAVEL_Parametros_Tabela_Fiacao_Nova.txt");

            try
            {
                // The temp file is created once, holding a single comment line, and is reused by
                // later calls, so definitions created earlier are found again by name.
                if (!System.IO.File.Exists(temp))
                    System.IO.File.WriteAllText(temp, "# BELRAVEL Electric Tools - Parametros temporarios tabela fiacao nova\n", System.Text.Encoding.UTF8);

                app.SharedParametersFilename = temp;

                var file = app.OpenSharedParameterFile();
                if (file == null)
                    return;

                // Reuses the existing definition group of that name, or creates it when it is
                // absent.
                var group = file.Groups["BELRAVEL Electric Tools"] ?? file.Groups.Create("BELRAVEL Electric Tools");

                var categorySet = app.Create.NewCategorySet();
                categorySet.Insert(doc.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel]);

                // One instance binding limited to the Generic Model category is shared by all
                // parameters, matching the category of the DirectShape records. Changing document
                // bindings needs an open transaction.
                var binding = app.Create.NewInstanceBinding(categorySet);

                // Text parameters use the text spec, numeric ones the plain number spec, and
                // lengths the length spec.
                foreach (string nome in ParametrosTexto)
                    CriarParametro(doc, group, binding, nome, Autodesk.Revit.DB.SpecTypeId.String.Text);

                foreach (string nome in ParametrosNumero)
                    CriarParametro(doc, group, binding, nome, Autodesk.Revit.DB.SpecTypeId.Number);

                foreach (string nome in ParametrosComprimento)
                    CriarParametro(doc, group, binding, nome, Autodesk.Revit.DB.SpecTypeId.Length);
            }
            finally
            {
                try { app.SharedParametersFilename = original; } catch { }
            }
        }

        /// <summary>
        /// Reuses a definition with the same name, or creates a visible one. It inserts the binding
        /// under the Data group when the definition is not yet bound and re-inserts it to replace
        /// the binding otherwise. Exceptions are swallowed, so one failing parameter does not stop
        /// the rest.
        /// </summary>
        private static void CriarParametro(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.DefinitionGroup group, Autodesk.Revit.DB.InstanceBinding binding, string nome, Autodesk.Revit.DB.ForgeTypeId spec)
        {
            try
            {
                var definition = group.Definitions[nome];

                if (definition == null)
                {
                    var options = new Autodesk.Revit.DB.ExternalDefinitionCreationOptions(nome, spec);
                    options.Visible = true;
                    definition = group.Definitions.Create(options);
                }

                if (!doc.ParameterBindings.Contains(definition))
                    doc.ParameterBindings.Insert(definition, binding, Autodesk.Revit.DB.GroupTypeId.Data);
                else
                    doc.ParameterBindings.ReInsert(definition, binding, Autodesk.Revit.DB.GroupTypeId.Data);
            }
            catch { }
        }

        // O QDC apaga TODOS os registros temporários BELRAVEL com BELRAVEL_Registro_Tipo = "Fiação".
        // Não preserva nenhum painel. Não depende de BELRAVEL_Projeto nem BELRAVEL_QDC.
        // Tabelas BELRAVEL antigas são apagadas separadamente.
        private static int ApagarTodosRegistrosTemporariosTabelaFiacaoBelravel(Autodesk.Revit.DB.Document doc)
        {
            // The returned count is set before Delete runs, so it still reports the matched
            // elements if Delete throws inside the swallowed catch.
            int apagados = 0;

            try
            {
                if (doc == null)
                    return 0;

                // An element matches by the first test that succeeds: the record type marker, then
                // a known table type name, and last a DirectShape ID pattern. Any exception while
                // testing an element counts as no match.
                List<Autodesk.Revit.DB.ElementId> ids = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e =>
                    {
                        try
                        {
                            if (e == null)
                                return false;

                            string registroTipo = LerTextoParametro(e, "BELRAVEL_Registro_Tipo");

                            // Qualquer DirectShape/registro marcado como tabela de fiação BELRAVEL deve sair.
                            if (string.Equals(registroTipo, BELRAVEL_REGISTRO_TIPO_VALOR, StringComparison.OrdinalIgnoreCase))
                                return true;

                            // Compatibilidade com registros antigos que não tinham BELRAVEL_Registro_Tipo preenchido,
                            // identificados a partir da BELRAVEL_Tabela_Tipo.
                            string tabelaTipo = LerTextoParametro(e, "BELRAVEL_Tabela_Tipo");
                            // Accepts a fixed list of table type names, compared
                            // case-insensitively.
                            if (!string.IsNullOrWhiteSpace(tabelaTipo))
                            {
                                if (string.Equals(tabelaTipo, "Detalhada", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(tabelaTipo, "Por Circuito", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(tabelaTipo, "Quantidades Por Ambiente", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(tabelaTipo, "Lista De Cabos", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(tabelaTipo, "Resumo De Cabos", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(tabelaTipo, "Resumo De Fiação", StringComparison.OrdinalIgnoreCase))
                                    return true;
                            }

                            // Último fallback para registros antigos sem parâmetros completos:
                            // se o DirectShape foi criado pela tabela BELRAVEL, sai.
                            if (e is Autodesk.Revit.DB.DirectShape ds)
                            {
                                // Both the application ID and the data ID prefix match the values
                                // CriarRegistrosGenericos assigns to each DirectShape it creates.
                                string appId = Safe(ds.ApplicationId);
                                string dataId = Safe(ds.ApplicationDataId);
                                if (string.Equals(appId, "BELRAVEL Electric Tools", StringComparison.OrdinalIgnoreCase)
                                    && dataId.StartsWith("TabelaFiacaoNova_", StringComparison.OrdinalIgnoreCase))
                                    return true;
                            }
                        }
                        catch { }

                        return false;
                    })
                    .Select(e => e.Id)
                    .ToList();

                apagados = ids.Count;

                if (ids.Count > 0)
                    doc.Delete(ids);
            }
            catch { }

            return apagados;
        }

        /// <summary>
        /// Deletes only elements marked with the wiring record type whose QDC matches the selected
        /// one. A QDC matches either after normalization or through ChaveComparacaoQdc, so two
        /// spellings that reduce to the same key count as the same panel.
        /// </summary>
        private static void ApagarRegistrosAntigos(Autodesk.Revit.DB.Document doc, TabelaFiacaoOpcoes opcoes)
        {
            try
            {
                string qdcAlvo = NormalizarQdc(opcoes == null ? "" : opcoes.QdcSelecionado);
                string qdcAlvoKey = ChaveComparacaoQdc(qdcAlvo);

                List<Autodesk.Revit.DB.ElementId> ids = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e =>
                    {
                        try
                        {
                            if (!string.Equals(LerTextoParametro(e, "BELRAVEL_Registro_Tipo"), BELRAVEL_REGISTRO_TIPO_VALOR, StringComparison.OrdinalIgnoreCase))
                                return false;

                            // Limpeza APENAS do QDC selecionado na tela.
                            // Não apaga fiação de outros painéis.
                            string qdcRegistro = NormalizarQdc(LerTextoParametro(e, "BELRAVEL_QDC"));
                            return string.Equals(qdcRegistro, qdcAlvo, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(ChaveComparacaoQdc(qdcRegistro), qdcAlvoKey, StringComparison.OrdinalIgnoreCase);
                        }
                        catch
                        {
                            return false;
                        }
                    })
                    .Select(e => e.Id)
                    .ToList();

                if (ids.Count > 0)
                    doc.Delete(ids);
            }
            catch { }
        }

        /// <summary>
        /// Builds the scoped schedule names for the selected options, including two fixed legacy
        /// titles, and deletes every ViewSchedule whose name is in that case-insensitive set.
        /// Errors are swallowed.
        /// </summary>
        private static void ApagarTabelasAntigas(Autodesk.Revit.DB.Document doc, TabelaFiacaoOpcoes opcoes)
        {
            try
            {
                var nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    NomeTabelaEscopada(BELRAVEL_TABELA_DETALHADA, opcoes),
                    NomeTabelaEscopada(BELRAVEL_TABELA_POR_CIRCUITO, opcoes),
                    NomeTabelaEscopada(BELRAVEL_TABELA_CABOS_AMBIENTE, opcoes),
                    NomeTabelaEscopada("BELRAVEL - Fiação Por Ambiente", opcoes),
                    NomeTabelaEscopada("BELRAVEL - Quantidades Por Ambiente", opcoes),
                    NomeTabelaEscopada(BELRAVEL_TABELA_LISTA_CABOS, opcoes),
                    NomeTabelaEscopada(BELRAVEL_TABELA_RESUMO_CABOS, opcoes),
                    NomeTabelaEscopada(BELRAVEL_TABELA_RESUMO_FIACAO, opcoes)
                };

                List<Autodesk.Revit.DB.ElementId> ids = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.ViewSchedule))
                    .Cast<Autodesk.Revit.DB.ViewSchedule>()
                    .Where(vs => vs != null && nomes.Contains(vs.Name))
                    .Select(vs => vs.Id)
                    .ToList();

                if (ids.Count > 0)
                    doc.Delete(ids);
            }
            catch { }
        }

        /// <summary>
        /// Creates one Generic Model DirectShape per row and writes the row's fields as parameters.
        /// A row that throws is skipped and the next one continues.
        /// </summary>
        private static void CriarRegistrosGenericos(Autodesk.Revit.DB.Document doc, List<RegistroTabelaNovo> registros)
        {
            if (doc == null || registros == null)
                return;

            var cat = doc.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel];
            if (cat == null)
                return;

            int i = 0;

            foreach (var r in registros)
            {
                try
                {
                    // The counter is incremented before creation, so data IDs run
                    // TabelaFiacaoNova_1, _2 and so on in row order within one call, and a skipped
                    // row still uses up its number.
                    i++;

                    var ds = Autodesk.Revit.DB.DirectShape.CreateElement(doc, cat.Id);
                    ds.ApplicationId = "BELRAVEL Electric Tools";
                    ds.ApplicationDataId = "TabelaFiacaoNova_" + i.ToString(CultureInfo.InvariantCulture);

                    try
                    {
                        // The minimal solid is built from the row index. If building or setting it
                        // fails, the element is kept without geometry and its parameters are still
                        // written.
                        Autodesk.Revit.DB.Solid sol = CriarSolidoMinimoTabelaFiacao(i);
                        if (sol != null)
                            ds.SetShape(new List<Autodesk.Revit.DB.GeometryObject>() { sol });
                    }
                    catch { }

                    SetParam(ds, "BELRAVEL_Registro_Tipo", BELRAVEL_REGISTRO_TIPO_VALOR);
                    SetParam(ds, "BELRAVEL_Tabela_Tipo", r.TabelaTipo);
                    SetParam(ds, "BELRAVEL_QDC", r.Qdc);
                    SetParam(ds, "BELRAVEL_Ambiente", r.Ambiente);
                    // The room title and the displayed circuit are derived through the document,
                    // using MontarTituloAmbienteDestaque and the circuit display preference,
                    // rather than copied as raw text.
                    SetParam(ds, "BELRAVEL_Ambiente_Titulo", MontarTituloAmbienteDestaque(doc, r.Ambiente));
                    SetParam(ds, "BELRAVEL_Circuito", BelravelCircuitDisplayPreference.Format(doc, r.Circuito));
                    SetParam(ds, "BELRAVEL_Condutor", r.Condutor);
                    SetParam(ds, "BELRAVEL_Secao_mm2", r.Secao);
                    SetParam(ds, "BELRAVEL_Tipo_Cabo", r.TipoCabo);
                    SetParam(ds, "BELRAVEL_Cor", r.Cor);

                    SetParam(ds, "BELRAVEL_Item", r.Item);
                    SetParam(ds, "BELRAVEL_Valor", r.Valor);
                    SetParam(ds, "BELRAVEL_Bloco", r.Bloco);

                    SetParam(ds, "BELRAVEL_Origem", r.Origem);
                    SetParam(ds, "BELRAVEL_Eletroduto_Id", r.EletrodutoId);
                    SetParam(ds, "BELRAVEL_Qtd_Condutores", r.Quantidade);
                    SetParam(ds, "BELRAVEL_Sobra_Percentual", r.SobraPercentual);
                    SetParam(ds, "BELRAVEL_Ordem", r.Ordem);
                    // Length parameters are written as numbers rounded to two decimals, so the
                    // detailed rows, which were left unrounded above, are rounded only here.
                    SetParam(ds, "BELRAVEL_Eletroduto_m_Num", Arredondar2(r.EletrodutoM));
                    SetParam(ds, "BELRAVEL_Liquido_m_Num", Arredondar2(r.LiquidoM));
                    SetParam(ds, "BELRAVEL_Final_m_Num", Arredondar2(r.FinalM));
                }
                catch { }
            }
        }
    }
}
