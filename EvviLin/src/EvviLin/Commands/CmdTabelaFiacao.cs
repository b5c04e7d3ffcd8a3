/*
 * Builds Revit wiring schedules, one set per panel (QDC), from wiring data stored on conduits,
 * fittings and cable trays. Execute checks the license and shows the options window. It then
 * deletes all earlier temporary wiring records and collects fresh records from the elements. For
 * each panel in scope it filters and enriches the records, recreates generic records and schedules
 * in two transactions, and reports the result. ColetarRegistrosDosEletrodutos reads each element
 * in a fixed order: segmented tray storage, then current conduit storage, then visible conductor
 * parameters. It then moves pass-through room assignments to each circuit's dominant room.
 * Diagnostic rows accumulate in string-array lists and are written to CSV files, including on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class CmdTabelaFiacao : IExternalCommand
    {
        /// <summary>
        /// Name of the extensible-storage field that holds the wiring text;
        /// ElementoTemStorageFiacaoAtual reads it as a string.
        /// </summary>
        private const string BELRAVEL_FIACAO_QUANT_FIELD = "Dados";
        /// <summary>
        /// Together with the version below, forms the line prefix "SCEMETA", tab, "2", tab that
        /// marks stored wiring text as the current format.
        /// </summary>
        private const string BELRAVEL_FIACAO_QUANT_META = "SCEMETA";
        private const string BELRAVEL_FIACAO_QUANT_VERSAO = "2";
        private const string BELRAVEL_REGISTRO_TIPO_VALOR = "Fiação";
        private const string BELRAVEL_QDC_TODOS = "Todos Os Painéis Disponíveis";

        /// <summary>
        /// Schedule view names for the generated tables; Execute always switches off the detailed
        /// and cable-summary options, so those two are not produced by this command.
        /// </summary>
        private const string BELRAVEL_TABELA_DETALHADA = "BELRAVEL - Fiação Detalhada";
        private const string BELRAVEL_TABELA_POR_CIRCUITO = "BELRAVEL - Fiação Por Circuito";
        private const string BELRAVEL_TABELA_CABOS_AMBIENTE = "BELRAVEL - Quantidades Por Circuito";
        private const string BELRAVEL_TABELA_LISTA_CABOS = "BELRAVEL - Lista De Cabos";
        private const string BELRAVEL_TABELA_RESUMO_CABOS = "BELRAVEL - Resumo De Cabos";
        private const string BELRAVEL_TABELA_RESUMO_FIACAO = "BELRAVEL - Resumo De Fiação";

        /// <summary>
        /// Returns Cancelled when the license check fails, no document is open, the window is
        /// dismissed, no record is found or no panel produces schedules. Returns Failed with the
        /// exception text in message on error, and Succeeded otherwise.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Opened before the license check and ended in the outer finally, so the diagnostic
            // session is closed on every return path.
            CmdDiagnosticoRegressao.BelravelModuleDiagnosticSession diagnosticSession = CmdDiagnosticoRegressao.BeginModuleDiagnostic(commandData, "TabelaFiacao");
            try
            {
                if (!EvviLin.Licensing.LicenseManager.EnsureLicenseOrTrial())
                    return Result.Cancelled;

                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                // ActiveUIDocument can be null when no project is open; a null doc makes the inner
                // try return Cancelled.
                Document doc = uidoc == null ? null : uidoc.Document;

                // Created outside the inner try so the catch block can still append the error row
                // and write the CSV.
                List<string[]> diagTabelaQdcs = CriarDiagnosticoTabelaQdcs();

                try
                {
                    if (doc == null)
                        return Result.Cancelled;

                    // The document's real panel names feed both the options window and record
                    // collection, where a single panel becomes the fallback for elements without
                    // one.
                    List<string> qdcsReais = ObterQdcsReaisDoDocumento(doc);
                    // A null result means the user closed the window without confirming.
                    TabelaFiacaoOpcoes opcoes = JanelaTabelaFiacaoNova.Mostrar(qdcsReais);

                    if (opcoes == null)
                        return Result.Cancelled;

                    // The overage percentage always comes from the value stored in the document,
                    // replacing whatever the window returned.
                    opcoes.SobraPercentual = BelravelSobraFiacaoTabelaService.Ler(doc);

                    // Tabela detalhada e resumo de cabos não são gerados por esta janela.
                    opcoes.GerarDetalhada = false;
                    opcoes.GerarResumoCabos = false;

                    // Project title and active view name are best-effort; if reading them throws,
                    // the option keeps its previous value.
                    try { opcoes.ProjetoNome = Safe(doc.Title); } catch { }
                    try { opcoes.VistaBaseNome = uidoc != null && uidoc.ActiveView != null ? Safe(uidoc.ActiveView.Name) : ""; } catch { }

                    // Decided once, before the loop, whether every computed scope is generated or
                    // only the selected panel.
                    bool gerarTodosQdcs = EhTodosQdcsSelecionados(opcoes.QdcSelecionado);

                    int removidosGeral = 0;

                    // The general cleanup is committed in its own transaction before collection,
                    // so temporary records from earlier runs are already deleted when elements are
                    // read.
                    using (Transaction tLimpeza = new Transaction(doc, "BELRAVEL - Limpeza Geral De Registros Antigos De Fiação"))
                    {
                        tLimpeza.Start();

                        removidosGeral = ApagarTodosRegistrosTemporariosTabelaFiacaoBelravel(doc);
                        // Regenerate inside the transaction so the deletions are reflected before
                        // commit.
                        doc.Regenerate();
                        tLimpeza.Commit();
                    }

                    AddDiagTabelaQdcs(diagTabelaQdcs, "LIMPEZA_GERAL_V86", opcoes.QdcSelecionado, "", removidosGeral, 0, "", "Registros temporários BELRAVEL de fiação apagados antes de recriar as tabelas.");

                    // Collection also writes its own per-element diagnostic CSV, separate from the
                    // panel-level list.
                    List<RegistroFiacaoNovo> registros = ColetarRegistrosDosEletrodutos(doc, qdcsReais);

                    AddDiagTabelaQdcs(diagTabelaQdcs, "INICIO", opcoes.QdcSelecionado, "", registros.Count, 0, "", "QDCs reais: " + string.Join(" | ", qdcsReais ?? new List<string>()));
                    DiagnosticarDistribuicaoRegistrosPorQdc(diagTabelaQdcs, registros, opcoes.QdcSelecionado);

                    // The general cleanup is already committed here, so earlier temporary records
                    // stay deleted even though this path returns Cancelled.
                    if (registros.Count == 0)
                    {
                        GravarCsvDiagnosticoTabelaQdcs(diagTabelaQdcs);

                        BelravelShowCompactMessage(
                            "BELRAVEL Electric Tools - Tabela De Fiação",
                            "Nenhum Dado De Fiação Foi Encontrado",
                            "Nenhum dado técnico de fiação foi encontrado na infraestrutura elétrica.\n\nA tabela lê os dados gravados pela Fiação Automática em eletrodutos, conexões, leitos, eletrocalhas e perfilados.\n\nPara rotas mistas, execute primeiro Eletrocalhas / Leitos para gravar a rota e depois execute a Fiação Final.",
                            "Fechar");

                        return Result.Cancelled;
                    }

                    List<string> qdcs = ObterEscoposQdcParaGerar(registros, qdcsReais, opcoes.QdcSelecionado);

                    qdcs = ObterEscoposQdcParaGerar(registros, qdcsReais, opcoes.QdcSelecionado);

                    // With a single panel chosen, the computed scope list is discarded and only
                    // the normalized selected name is processed, even if no record carries it; the
                    // empty-scope branch below then clears that panel's old tables.
                    if (!gerarTodosQdcs)
                    {
                        qdcs = new List<string>();
                        qdcs.Add(NormalizarQdc(opcoes.QdcSelecionado));
                    }

                    int gerados = 0;
                    int totalRegistrosGerados = 0;
                    List<string> tabelasGeradas = new List<string>();

                    foreach (string qdcAtual in qdcs)
                    {
                        // Each scope name is normalized again; empty or generic names are logged
                        // and skipped without touching any table.
                        string qdcNormalizado = NormalizarQdc(qdcAtual);

                        if (string.IsNullOrWhiteSpace(qdcNormalizado) || EhQdcGenerico(qdcNormalizado))
                        {
                            AddDiagTabelaQdcs(diagTabelaQdcs, "IGNORADO_QDC_INVALIDO", opcoes.QdcSelecionado, qdcAtual, 0, 0, "", "QDC vazio/genérico não gerado.");
                            continue;
                        }

                        // Per-panel copy of the options, so deletion, record creation and schedule
                        // creation all target this panel only.
                        TabelaFiacaoOpcoes opcoesQdc = ClonarOpcoesParaQdc(opcoes, qdcNormalizado);

                        List<RegistroFiacaoNovo> registrosQdc = PrepararRegistrosParaEscopoQdc(registros, qdcNormalizado, qdcsReais, opcoes.QdcSelecionado, diagTabelaQdcs);

                        AddDiagTabelaQdcs(diagTabelaQdcs, "ESCOPO_FILTRADO", opcoes.QdcSelecionado, qdcNormalizado, registrosQdc.Count, 0, "", "Registros após filtro/classificação por QDC.");

                        // A panel with no records gets its old tables and records removed in a
                        // separate transaction, so stale schedules do not survive; it is not
                        // counted in gerados.
                        if (registrosQdc.Count == 0)
                        {
                            using (Transaction tSemDados = new Transaction(doc, "BELRAVEL - Limpar Tabelas De Fiação Sem Dados"))
                            {
                                tSemDados.Start();
                                ApagarTabelasAntigas(doc, opcoesQdc);
                                ApagarRegistrosAntigos(doc, opcoesQdc);
                                doc.Regenerate();
                                tSemDados.Commit();
                            }

                            AddDiagTabelaQdcs(diagTabelaQdcs, "ESCOPO_SEM_DADOS_LIMPO", opcoes.QdcSelecionado, qdcNormalizado, 0, 0, "", "Sem registros para este QDC; tabelas antigas deste QDC foram removidas.");
                            continue;
                        }

                        // Cable types, descriptions and phases are read per circuit of this panel
                        // and applied before the table rows are built, so MontarRegistrosDeTabela
                        // sees enriched records.
                        Dictionary<string, string> tiposCaboPorCircuito = LerTiposDeCaboPorCircuitoDoQdc(doc, qdcNormalizado);
                        AplicarTipoCaboDoQdc(registrosQdc, tiposCaboPorCircuito);

                        Dictionary<string, string> descricoesPorCircuito = LerDescricoesPorCircuitoDoQdc(doc, qdcNormalizado);
                        Dictionary<string, List<string>> fasesPorCircuito = LerFasesPorCircuitoDoQdc(doc, qdcNormalizado);
                        AplicarFasesDoQdc(registrosQdc, fasesPorCircuito);
                        // Empty sections are corrected last, after cable types and phases have
                        // been applied to the records.
                        CorrigirSecoesVaziasPorCircuito(registrosQdc);

                        List<RegistroTabelaNovo> registrosTabela = MontarRegistrosDeTabela(registrosQdc, opcoesQdc, descricoesPorCircuito);

                        // Counts built table rows, not raw wiring records; this total appears in
                        // the final message.
                        totalRegistrosGerados += registrosTabela.Count;

                        AddDiagTabelaQdcs(diagTabelaQdcs, "SAIDA_MONTADA", opcoes.QdcSelecionado, qdcNormalizado, registrosQdc.Count, registrosTabela.Count, "", "Registros de schedule montados.");

                        // Parameters are ensured before generic records are created. Old tables
                        // are deleted before old records, new records are written, and the
                        // transaction is committed before schedules are built.
                        using (Transaction t1 = new Transaction(doc, "BELRAVEL - Preparar Dados De Fiação - " + qdcNormalizado))
                        {
                            t1.Start();

                            GarantirParametrosProjeto(commandData.Application.Application, doc);
                            ApagarTabelasAntigas(doc, opcoesQdc);
                            ApagarRegistrosAntigos(doc, opcoesQdc);
                            CriarRegistrosGenericos(doc, registrosTabela);

                            doc.Regenerate();

                            t1.Commit();
                        }

                        // Schedules are created in a second transaction after the records exist;
                        // Regenerate runs before OrganizarAberturaSchedules so the new views are
                        // up to date when arranged.
                        using (Transaction t2 = new Transaction(doc, "BELRAVEL - Criar Tabelas De Fiação - " + qdcNormalizado))
                        {
                            t2.Start();

                            CriarSchedules(doc, opcoesQdc);
                            doc.Regenerate();
                            OrganizarAberturaSchedules(doc, opcoesQdc);

                            t2.Commit();
                        }

                        // gerados counts panels whose tables were rebuilt, not individual tables.
                        gerados++;

                        // Each generated table name is kept for the final message and logged once
                        // per panel.
                        foreach (string nomeTabelaGerada in NomesTabelasGeradasParaOpcoes(opcoesQdc))
                        {
                            tabelasGeradas.Add(nomeTabelaGerada);
                            AddDiagTabelaQdcs(diagTabelaQdcs, "TABELA_GERADA", opcoes.QdcSelecionado, qdcNormalizado, registrosQdc.Count, registrosTabela.Count, nomeTabelaGerada, "Tabela criada/atualizada.");
                        }
                    }

                    // The panel-level CSV is written once after all scopes, both on success and
                    // when nothing was generated.
                    GravarCsvDiagnosticoTabelaQdcs(diagTabelaQdcs);

                    // Zero when every scope was skipped as invalid or had no records.
                    if (gerados <= 0)
                    {
                        BelravelShowCompactMessage(
                            "BELRAVEL Electric Tools - Tabela De Fiação",
                            "Nenhuma Tabela Gerada",
                            "Nenhum QDC com dados de fiação foi encontrado para a opção selecionada.",
                            "Fechar");

                        return Result.Cancelled;
                    }

                    BelravelShowCompactMessage(
                        "BELRAVEL Electric Tools - Tabela De Fiação",
                        "Tabelas Concluídas Com Sucesso",
                        MontarMensagemFinal(opcoes, gerados, totalRegistrosGerados, tabelasGeradas),
                        "Fechar");

                    return Result.Succeeded;
                }
                catch (Exception excInterno)
                {
                    // Writing the diagnostic is wrapped separately so a failure there does not
                    // hide the original exception shown to the user.
                    try
                    {
                        AddDiagTabelaQdcs(diagTabelaQdcs, "ERRO_GERAL", "", "", 0, 0, "", excInterno.ToString());
                        GravarCsvDiagnosticoTabelaQdcs(diagTabelaQdcs);
                    }
                    catch { }

                    message = excInterno.ToString();
                    TaskDialog.Show("BELRAVEL Electric Tools - Tabela De Fiação", excInterno.ToString());
                    return Result.Failed;
                }
            }
            finally
            {
                CmdDiagnosticoRegressao.EndModuleDiagnostic(diagnosticSession);
            }
        }


        // -------------------------------------------------------------
        // LEITURA DOS DADOS
        // -------------------------------------------------------------

        private static List<RegistroFiacaoNovo> ColetarRegistrosDosEletrodutos(Document doc, List<string> qdcsReais)
        {
            // Returns one RegistroFiacaoNovo per conductor reading found on each element, with
            // panel, room and circuit resolved per element. Returns an empty list when doc is
            // null; per-element and per-parameter failures are logged or skipped without stopping
            // the rest.
            List<RegistroFiacaoNovo> registros = new List<RegistroFiacaoNovo>();
            // Header of the collection CSV; every row added below keeps these twelve columns in
            // this order.
            List<string[]> diag = new List<string[]>();

            diag.Add(new[]
            {
                "Etapa",
                "EletrodutoId",
                "NomeParametro",
                "Secao",
                "Condutor",
                "Quantidade",
                "Comprimento_m",
                "Liquido_m",
                "QDC",
                "Ambiente",
                "Circuito",
                "Observacao"
            });

            // The finally block writes the CSV even on early return or exception, so partial
            // diagnostics are always kept.
            try
            {
                if (doc == null)
                    return registros;

                // Only a document with exactly one real panel supplies a fallback panel; with zero
                // or several panels the fallback is empty.
                string qdcFixo = qdcsReais != null && qdcsReais.Count == 1
                    ? qdcsReais[0]
                    : string.Empty;

                List<Element> elementos = ColetarElementosFiacaoQuantitativo(doc);

                foreach (Element e in elementos)
                {
                    try
                    {
                        string idTexto = BelravelIdLong(e.Id).ToString(CultureInfo.InvariantCulture);
                        // Length in meters; zero or negative lengths skip the element with an
                        // IGNORADO row.
                        double comprimento = ObterComprimentoMetros(e);

                        if (comprimento <= 0)
                        {
                            diag.Add(new[] { "IGNORADO", idTexto, "", "", "", "", "0", "0", "", "", "", "Comprimento do eletroduto zerado ou não encontrado." });
                            continue;
                        }

                        // PrimeiroTexto checks these names in order, so earlier names take
                        // priority; the result is then normalized.
                        string qdc = NormalizarQdc(PrimeiroTexto(e, new[]
                        {
                            "BELRAVEL_QDC",
                            "BELRAVEL_Painel",
                            "BELRAVEL_Quadro",
                            "QDC",
                            "Quadro",
                            "Painel",
                            "Panel",
                            "Panel Name",
                            "Nome do Painel",
                            "Nome Do Painel",
                            "Nome do Quadro",
                            "Nome Do Quadro"
                        }));

                        // Quando o elemento possui QDC preenchido, este valor vence o QDC único do documento.
                        if (EhQdcGenerico(qdc) || string.IsNullOrWhiteSpace(qdc))
                            qdc = qdcFixo;

                        string ambiente = NormalizarAmbiente(PrimeiroTexto(e, new[]
                        {
                            "BELRAVEL_Ambiente",
                            "Ambiente",
                            "Nome do Ambiente",
                            "Nome Do Ambiente",
                            "Space",
                            "Room"
                        }));

                        // If no room parameter is filled, the room is taken from the element's
                        // location, and "Sem Ambiente" is the last resort.
                        if (string.IsNullOrWhiteSpace(ambiente))
                            ambiente = NormalizarAmbiente(ObterAmbientePorElemento(doc, e));

                        if (string.IsNullOrWhiteSpace(ambiente))
                            ambiente = "Sem Ambiente";

                        string circuito = NormalizarCircuito(PrimeiroTexto(e, new[]
                        {
                            "BELRAVEL_Circuito",
                            "BELRAVEL_Circuitos",
                            "Circuito",
                            "Circuitos",
                            "Número do Circuito",
                            "Numero do Circuito",
                            "Circuit Number",
                            "Circuit"
                        }));

                        // Records without a circuit are labelled "Manual"; the dominant-room
                        // adjustment later leaves those records untouched.
                        if (string.IsNullOrWhiteSpace(circuito))
                            circuito = "Manual";

                        // Diagnostic-only row; any failure reading category, storage or parameters
                        // is ignored.
                        try
                        {
                            string categoriaDiag = e.Category != null ? Safe(e.Category.Name) : "";
                            bool temStorageDiag = ElementoTemStorageFiacaoAtual(e);
                            bool temParametroCondutorDiag = ElementoTemParametroCondutorPreenchido(e);

                            diag.Add(new[]
                            {
                                "ELEMENTO_COLETADO_V86",
                                idTexto,
                                categoriaDiag,
                                "",
                                "",
                                "",
                                comprimento.ToString("0.00", CultureInfo.InvariantCulture),
                                "",
                                qdc,
                                ambiente,
                                circuito,
                                "Classe=" + Safe(e.GetType().Name) + " | StorageAtual=" + temStorageDiag.ToString(CultureInfo.InvariantCulture) + " | ParametroCondutor=" + temParametroCondutorDiag.ToString(CultureInfo.InvariantCulture)
                            });
                        }
                        catch { }

                        // Rotas segmentadas de eletrocalha/leito/perfilado são lidas primeiro;
                        // depois, o storage atual gravado no eletroduto.
                        if (ColetarRegistrosStorageSegmentadoCableTrayV111(
                            e,
                            registros,
                            diag,
                            idTexto,
                            comprimento,
                            qdc,
                            ambiente))
                        {
                            // A true return ends processing of the element even if the segmented
                            // reader added nothing; this differs from the current-storage check
                            // below.
                            continue;
                        }

                        // The record count is compared after the storage read. A true result that
                        // added no records still falls through to the visible-parameter fallback.
                        int registrosAntesStorageAtual = registros.Count;

                        if (ColetarRegistrosStorageAtualDoEletroduto(
                            e,
                            registros,
                            diag,
                            idTexto,
                            comprimento,
                            qdc,
                            ambiente)
                            && registros.Count > registrosAntesStorageAtual)
                        {
                            continue;
                        }

                        // Fallback antigo/manual: lê parâmetros visíveis, se existirem.
                        // Eletrodutos automáticos atuais usam storage; este trecho evita duplicar
                        // quando o storage foi lido com sucesso.
                        List<ParametroCondutorLeitura> parametros = LerParametrosCondutoresDoEletroduto(e);

                        // An element with neither usable storage nor a conductor parameter above
                        // zero is logged as SEM_DADO and contributes nothing.
                        if (parametros.Count == 0)
                        {
                            diag.Add(new[] { "SEM_DADO", idTexto, "", "", "", "", comprimento.ToString("0.00", CultureInfo.InvariantCulture), "0", qdc, ambiente, circuito, "Nenhum storage atual e nenhum parâmetro de condutor/bitola com valor maior que zero." });
                            continue;
                        }

                        foreach (ParametroCondutorLeitura param in parametros)
                        {
                            try
                            {
                                // Readings with zero or negative quantity are dropped.
                                if (param == null || param.Quantidade <= 0)
                                    continue;

                                double quantidade = param.Quantidade;
                                // Net length is element length times conductor count; for example,
                                // 12.5 m with 3 conductors gives 37.5 m.
                                double liquido = comprimento * quantidade;

                                // Parallel conductors get an extra diagnostic CSV entry but are
                                // still added like any other reading.
                                if (string.Equals(NormalizarCondutorParametro(param.Condutor), "Paralelo", StringComparison.OrdinalIgnoreCase))
                                {
                                    GravarCsvDiagnosticoParaleloV89(
                                        "PARALELO_PARAMETRO_VISIVEL_LIDO_V89",
                                        e,
                                        idTexto,
                                        qdc,
                                        ambiente,
                                        circuito,
                                        param.Secao,
                                        param.Quantidade,
                                        comprimento,
                                        "Parâmetro visível do elemento",
                                        param.NomeParametro,
                                        "Mantido porque existe parâmetro visível real preenchido no elemento.");
                                }

                                // TipoCabo starts empty and is filled per panel later by
                                // AplicarTipoCaboDoQdc in Execute; lengths are rounded to two
                                // decimals.
                                registros.Add(new RegistroFiacaoNovo
                                {
                                    Qdc = NormalizarQdc(qdc),
                                    Ambiente = NormalizarAmbiente(ambiente),
                                    Circuito = circuito,
                                    Condutor = Safe(param.Condutor),
                                    Secao = NormalizarSecao(param.Secao),
                                    Quantidade = param.Quantidade,
                                    EletrodutoM = Arredondar2(comprimento),
                                    LiquidoM = Arredondar2(liquido),
                                    EletrodutoId = idTexto,
                                    TipoCabo = ""
                                });

                                diag.Add(new[]
                                {
                                    "LIDO_PARAMETRO_VISIVEL",
                                    idTexto,
                                    param.NomeParametro,
                                    param.Secao,
                                    param.Condutor,
                                    param.Quantidade.ToString(CultureInfo.InvariantCulture),
                                    comprimento.ToString("0.00", CultureInfo.InvariantCulture),
                                    liquido.ToString("0.00", CultureInfo.InvariantCulture),
                                    qdc,
                                    ambiente,
                                    circuito,
                                    "Fallback manual/visível"
                                });
                            }
                            catch { }
                        }
                    }
                    catch (Exception exItem)
                    {
                        // Per-element errors are logged with the exception message, and collection
                        // continues with the next element.
                        try
                        {
                            string idTexto = e != null ? BelravelIdLong(e.Id).ToString(CultureInfo.InvariantCulture) : "";
                            diag.Add(new[] { "ERRO", idTexto, "", "", "", "", "", "", "", "", "", exItem.Message });
                        }
                        catch { }
                    }
                }

                // Room correction runs after all elements are read because it needs the totals for
                // every circuit; the phase summary is added afterwards.
                CorrigirAmbientePorCircuitoDominante(registros, diag);
                AdicionarResumoFasesAoDiagnostico(diag, registros);
            }
            finally
            {
                GravarCsvDiagnosticoTabelaFiacaoNova(diag);
            }

            return registros;
        }



        private static bool SaoAmbientesIrmaosNumerados(string a, string b)
        {
            // Returns true only when both rooms normalize to different, non-empty names and, after
            // accent removal and upper-casing, both end in digits. Their text before the digits
            // must be the same non-empty base, and the numbers must differ. For example, "Quarto
            // 1" and "Quarto 2" share the base QUARTO with numbers 1 and 2, giving true. "Sala"
            // and "Sala 2" give false because one has no number. Exceptions yield false.
            try
            {
                string na = NormalizarAmbiente(a);
                string nb = NormalizarAmbiente(b);

                if (string.IsNullOrWhiteSpace(na) || string.IsNullOrWhiteSpace(nb))
                    return false;

                if (string.Equals(na, nb, StringComparison.OrdinalIgnoreCase))
                    return false;

                string sa = RemoverAcentos(na).Trim().ToUpperInvariant();
                string sb = RemoverAcentos(nb).Trim().ToUpperInvariant();

                // Lazy prefix, optional separator characters, then a trailing run of digits; names
                // without trailing digits fail the match.
                Match ma = Regex.Match(sa, @"^(.*?)[\s\\-_]*(\d+)$");
                Match mb = Regex.Match(sb, @"^(.*?)[\s\\-_]*(\d+)$");

                if (!ma.Success || !mb.Success)
                    return false;

                string baseA = ma.Groups[1].Value.Trim();
                string baseB = mb.Groups[1].Value.Trim();
                string numA = ma.Groups[2].Value.Trim();
                string numB = mb.Groups[2].Value.Trim();

                // The numbers compare as text, so "1" and "01" count as different.
                return !string.IsNullOrWhiteSpace(baseA)
                    && string.Equals(baseA, baseB, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(numA, numB, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static void CorrigirAmbientePorCircuitoDominante(List<RegistroFiacaoNovo> registros, List<string[]> diag)
        {
            // Only records with a real circuit and a real room feed the totals; negative net
            // lengths count as zero. Rows are grouped by panel, circuit and room with their total
            // meters and record count.
            try
            {
                if (registros == null || registros.Count == 0)
                    return;

                // Evita falso multiambiente por trechos de passagem: ambientes com pelo menos
                // metade da metragem do dominante, ou irmãos numerados, são preservados;
                // os demais passam ao ambiente dominante do circuito.
                var baseAmb = registros
                    .Where(r => r != null &&
                                !string.IsNullOrWhiteSpace(NormalizarCircuito(r.Circuito)) &&
                                !string.Equals(NormalizarCircuito(r.Circuito), "Manual", StringComparison.OrdinalIgnoreCase) &&
                                !string.IsNullOrWhiteSpace(NormalizarAmbiente(r.Ambiente)) &&
                                !string.Equals(NormalizarAmbiente(r.Ambiente), "Sem Ambiente", StringComparison.OrdinalIgnoreCase))
                    .GroupBy(r => new
                    {
                        Qdc = NormalizarQdc(r.Qdc),
                        Circuito = NormalizarCircuito(r.Circuito),
                        Ambiente = NormalizarAmbiente(r.Ambiente)
                    })
                    .Select(g => new
                    {
                        g.Key.Qdc,
                        g.Key.Circuito,
                        g.Key.Ambiente,
                        Total = g.Sum(x => Math.Max(0.0, x.LiquidoM)),
                        Registros = g.Count()
                    })
                    .ToList();

                // Keyed by upper-cased "panel|circuit". Rooms are ranked by total meters, then
                // record count, then name, and the first is dominant. Any room with at least half
                // the dominant's meters is allowed to stay. For example, Sala 20 m, Corredor 12 m
                // and Hall 4 m give a cut of 10 m, so Sala and Corredor stay while Hall becomes a
                // move candidate.
                var maiorAmbientePorCircuito = baseAmb
                    .GroupBy(x => new { x.Qdc, x.Circuito })
                    .ToDictionary(
                        g => (Safe(g.Key.Qdc) + "|" + Safe(g.Key.Circuito)).ToUpperInvariant(),
                        g =>
                        {
                            var ordenados = g
                                .OrderByDescending(x => x.Total)
                                .ThenByDescending(x => x.Registros)
                                .ThenBy(x => x.Ambiente, StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            var dominante = ordenados.First();
                            double totalDominante = Math.Max(0.0, dominante.Total);
                            double corte = totalDominante * 0.50;

                            HashSet<string> permitidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                            foreach (var item in ordenados)
                            {
                                try
                                {
                                    if (string.Equals(item.Ambiente, dominante.Ambiente, StringComparison.OrdinalIgnoreCase))
                                    {
                                        permitidos.Add(item.Ambiente);
                                        continue;
                                    }

                                    // When the dominant total is zero, only the dominant room
                                    // itself is allowed.
                                    if (totalDominante > 0 && item.Total >= corte)
                                        permitidos.Add(item.Ambiente);
                                }
                                catch { }
                            }

                            return new
                            {
                                Dominante = dominante.Ambiente,
                                Total = totalDominante,
                                Permitidos = permitidos,
                                Resumo = string.Join(" | ", ordenados.Select(x => Safe(x.Ambiente) + "=" + x.Total.ToString("0.00", CultureInfo.InvariantCulture)))
                            };
                        },
                        StringComparer.OrdinalIgnoreCase);

                int ajustados = 0;
                int preservados = 0;

                foreach (RegistroFiacaoNovo r in registros)
                {
                    try
                    {
                        if (r == null)
                            continue;

                        // Manual or empty circuits are never reassigned.
                        string circuitoNorm = NormalizarCircuito(r.Circuito);
                        if (string.IsNullOrWhiteSpace(circuitoNorm) ||
                            string.Equals(circuitoNorm, "Manual", StringComparison.OrdinalIgnoreCase))
                            continue;

                        string chave = (Safe(NormalizarQdc(r.Qdc)) + "|" + Safe(circuitoNorm)).ToUpperInvariant();

                        // Circuits with no real room in the totals, for example all "Sem
                        // Ambiente", have no entry and keep their records as they are.
                        if (!maiorAmbientePorCircuito.ContainsKey(chave))
                            continue;

                        // A record of a keyed circuit whose room is "Sem Ambiente" is not in the
                        // allowed set, so unless it is a numbered sibling it is moved to the
                        // dominant room.
                        string atual = NormalizarAmbiente(r.Ambiente);
                        string dominante = NormalizarAmbiente(maiorAmbientePorCircuito[chave].Dominante);

                        if (string.IsNullOrWhiteSpace(dominante) ||
                            string.Equals(dominante, "Sem Ambiente", StringComparison.OrdinalIgnoreCase))
                            continue;

                        HashSet<string> permitidos = maiorAmbientePorCircuito[chave].Permitidos;
                        bool ehAmbienteRealRelevante = permitidos != null && permitidos.Contains(atual);

                        // Allowed rooms are preserved and counted, with the full per-room summary
                        // logged for the circuit.
                        if (ehAmbienteRealRelevante)
                        {
                            preservados++;

                            if (diag != null)
                            {
                                diag.Add(new[]
                                {
                                    "PRESERVADO_AMBIENTE_REAL_CIRCUITO_V100",
                                    Safe(r.EletrodutoId),
                                    "",
                                    Safe(r.Secao),
                                    Safe(r.Condutor),
                                    r.Quantidade.ToString(CultureInfo.InvariantCulture),
                                    r.EletrodutoM.ToString("0.00", CultureInfo.InvariantCulture),
                                    r.LiquidoM.ToString("0.00", CultureInfo.InvariantCulture),
                                    Safe(r.Qdc),
                                    atual,
                                    circuitoNorm,
                                    "Ambiente preservado porque tem metragem relevante para este circuito. Dominante=" + dominante + " | Resumo=" + Safe(maiorAmbientePorCircuito[chave].Resumo)
                                });
                            }

                            continue;
                        }

                        if (string.Equals(atual, dominante, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Numbered siblings of the dominant room are kept even below the 50
                        // percent cut; they are not added to the preserved count.
                        if (SaoAmbientesIrmaosNumerados(atual, dominante))
                        {
                            if (diag != null)
                            {
                                diag.Add(new[]
                                {
                                    "PRESERVADO_AMBIENTE_IRMAO_NUMERADO_V100",
                                    Safe(r.EletrodutoId),
                                    "",
                                    Safe(r.Secao),
                                    Safe(r.Condutor),
                                    r.Quantidade.ToString(CultureInfo.InvariantCulture),
                                    r.EletrodutoM.ToString("0.00", CultureInfo.InvariantCulture),
                                    r.LiquidoM.ToString("0.00", CultureInfo.InvariantCulture),
                                    Safe(r.Qdc),
                                    atual + " preservado; dominante seria " + dominante,
                                    circuitoNorm,
                                    "Ambientes numerados com mesmo nome base preservados."
                                });
                            }

                            continue;
                        }

                        if (diag != null)
                        {
                            diag.Add(new[]
                            {
                                "AJUSTE_AMBIENTE_PASSAGEM_CIRCUITO_V100",
                                Safe(r.EletrodutoId),
                                "",
                                Safe(r.Secao),
                                Safe(r.Condutor),
                                r.Quantidade.ToString(CultureInfo.InvariantCulture),
                                r.EletrodutoM.ToString("0.00", CultureInfo.InvariantCulture),
                                r.LiquidoM.ToString("0.00", CultureInfo.InvariantCulture),
                                Safe(r.Qdc),
                                atual + " -> " + dominante,
                                circuitoNorm,
                                "Ambiente movido porque parece ser trecho de passagem. Resumo=" + Safe(maiorAmbientePorCircuito[chave].Resumo)
                            });
                        }

                        // Moves the record in place; the caller's list holds the same objects, so
                        // Execute sees the adjusted room.
                        r.Ambiente = dominante;
                        ajustados++;
                    }
                    catch { }
                }

                // One summary row reports moved and preserved counts and the 0.50 factor used for
                // the cut.
                if (diag != null)
                {
                    diag.Add(new[]
                    {
                        "RESUMO_AJUSTE_AMBIENTE_V100",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "Registros movidos por passagem: " + ajustados.ToString(CultureInfo.InvariantCulture) + " | Registros preservados como multiambiente real: " + preservados.ToString(CultureInfo.InvariantCulture) + " | Fator=" + 0.50.ToString("0.00", CultureInfo.InvariantCulture)
                    });
                }
            }
            catch { }
        }


        private static string ResolverNomeQdcPorElementId(Document doc, string idTexto)
        {
            // Parses the text as a long element id and returns the element's normalized name,
            // falling back to "Panel Name", "Nome do painel" and then "Nome" parameters. Returns
            // an empty string for empty, non-numeric, zero, negative or missing ids, and on any
            // exception.
            try
            {
                if (doc == null || string.IsNullOrWhiteSpace(idTexto))
                    return "";

                long idLong = 0;
                if (!long.TryParse(Safe(idTexto).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out idLong))
                    return "";

                // Ids at or below zero are rejected before the lookup, so they never reach
                // GetElement.
                if (idLong <= 0)
                    return "";

                Element el = doc.GetElement(new ElementId(idLong));
                if (el == null)
                    return "";

                string nome = "";

                try { nome = Safe(el.Name); }
                catch { nome = ""; }

                if (string.IsNullOrWhiteSpace(nome))
                    nome = LerTextoParametro(el, "Panel Name");

                if (string.IsNullOrWhiteSpace(nome))
                    nome = LerTextoParametro(el, "Nome do painel");

                if (string.IsNullOrWhiteSpace(nome))
                    nome = LerTextoParametro(el, "Nome");

                return NormalizarQdc(nome);
            }
            catch
            {
                return "";
            }
        }

        private static bool ElementoTemStorageFiacaoAtual(Element e)
        {
            // True only when the schema is registered, the field exists, the element has a valid
            // entity with non-empty text and at least one line starts with the current format
            // prefix. For example, a line starting SCEMETA, tab, 2, tab counts, while one with
            // version 1 does not. Any exception gives false.
            try
            {
                if (e == null)
                    return false;

                Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                if (schema == null)
                    return false;

                Field campo = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                if (campo == null)
                    return false;

                Entity entity = e.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                    return false;

                string texto = entity.Get<string>(campo);
                if (string.IsNullOrWhiteSpace(texto))
                    return false;

                // Lines are split on newline with empty entries dropped; the prefix check ignores
                // case.
                return texto.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(l => Safe(l).StartsWith(BELRAVEL_FIACAO_QUANT_META + "\t" + BELRAVEL_FIACAO_QUANT_VERSAO + "\t", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        private static bool ElementoTemParametroCondutorPreenchido(Element e)
        {
            // Scans every parameter of the element and returns true at the first one whose name
            // parses as a conductor parameter and whose quantity is above zero. Errors on a single
            // parameter skip it; an element with no such parameter returns false.
            try
            {
                if (e == null)
                    return false;

                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null)
                            continue;

                        string nome = Safe(p.Definition.Name);

                        string secao;
                        string condutor;
                        if (!TentarLerNomeParametroCondutor(nome, out secao, out condutor))
                            continue;

                        int qtd = LerQuantidadeParametroCondutor(p);
                        if (qtd > 0)
                            return true;
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }
    }
}
