/*
 * Builds the electrical check's advice and dimensioning-related output for Revit circuits in three
 * parts. ObterSugestaoPorTipo maps an alert type to a fixed piece of advice.
 * ExportarCsvDiagnosticoCheck writes a semicolon-separated, fully quoted diagnostic export. That
 * export puts the project-level snapshot in Extensible Storage, each circuit's stored snapshot,
 * selected circuit parameters and the collected alerts side by side.
 * VerificarDimensionamentoEProtecoesBelravel appends dimensioning and protection alerts to the
 * shared CheckCircuitacaoResultado.Alertas list, which the export reads. The export therefore
 * reflects only the alerts already added when it runs.
 */
using System;
using System.Globalization;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
namespace EvviLin.Commands
{
    public partial class CmdCheckCircuitacao : IExternalCommand
    {
        /// <summary>
        /// Returns advice text by case-insensitive substring tests on the alert type, checked in a
        /// fixed order where the first match wins. For example, "Eletroduto rígido em diagonal"
        /// lower-cases to a string containing both "eletroduto rígido" and "diagonal", so it gets
        /// the orthogonal-route advice. Reordering the tests changes the answer for any type that
        /// matches more than one test.
        /// </summary>
        private static string ObterSugestaoPorTipo(string tipo)
        {
            try
            {
                // A null, empty or whitespace-only type never reaches the matching and gets the
                // generic review text.
                if (string.IsNullOrWhiteSpace(tipo))
                {
                    return "Revise o item indicado.";
                }

                // Lower-cases once with the invariant culture so every test below compares against
                // lower-case literals, whatever the casing of the incoming type.
                string t = tipo.ToLowerInvariant();

                if (t.Contains("nenhum eletroduto"))
                {
                    return "Use o comando Eletroduto Automático para conectar os pontos elétricos antes da entrega.";
                }

                if (t.Contains("eletroduto com ponta solta"))
                {
                    return "Selecione o item, verifique as conexões/fittings e reconecte a ponta solta ao dispositivo, curva, caixa ou outro eletroduto.";
                }

                if (t.Contains("cruzamento de eletrodutos"))
                {
                    return "Verifique se há desnível real. Se estiverem no mesmo nível, ajuste a rota, use salto/desvio ou altere a altura.";
                }

                if (t.Contains("sobreposição de eletrodutos"))
                {
                    return "Remova duplicidades ou ajuste uma das rotas para evitar eletrodutos sobrepostos no mesmo eixo.";
                }

                // Both words must appear, so a rigid conduit alert without "diagonal" falls
                // through to the later tests.
                if (t.Contains("eletroduto rígido") && t.Contains("diagonal"))
                {
                    return "Para eletroduto rígido/roscável, redesenhe com trechos ortogonais e curvas de 90°.";
                }

                if (t.Contains("elemento sem eletroduto próximo"))
                {
                    return "Lance ou conecte um eletroduto próximo ao elemento, ou revise se o ponto realmente deve fazer parte da infraestrutura.";
                }

                // Either phrasing of a broken conduit run shares one piece of advice.
                if (t.Contains("eletrodutos desconectados") || t.Contains("continuidade de eletroduto"))
                {
                    return "Verifique a rota do circuito e reconecte o trecho de eletroduto ausente/interrompido.";
                }

                if (t.Contains("elemento sem circuito"))
                {
                    return "Associe o elemento a um circuito elétrico no Revit ou revise se ele é apenas simbólico/reserva.";
                }

                if (t.Contains("circuito sem painel"))
                {
                    return "Atribua o circuito ao QDC/painel correto ou marque/renomeie como reserva quando aplicável.";
                }

                if (t.Contains("circuito sem disjuntor"))
                {
                    return "Preencha o disjuntor/rating do circuito no parâmetro usado pelo template ou na tabela do painel.";
                }

                if (t.Contains("circuito sem cabo") || t.Contains("sem cabo/seção"))
                {
                    return "Preencha a seção do condutor/cabo do circuito, preferencialmente usando o parâmetro padrão do template BELRAVEL.";
                }

                if (t.Contains("circuito duplicado"))
                {
                    return "Revise a numeração dos circuitos no mesmo painel e corrija duplicidades.";
                }

                // Several tests accept both the accented and unaccented spelling, so types written
                // either way map to the same advice.
                if (t.Contains("dispositivo sem potência") || t.Contains("dispositivo sem potencia"))
                {
                    return "Preencha a potência/carga elétrica do dispositivo ou mova-o para um circuito reserva quando for apenas previsão.";
                }

                if (t.Contains("potência zerada") || t.Contains("potencia zerada"))
                {
                    return "Revise a carga conectada ao circuito e atualize potência/VA antes de gerar diagrama ou relatório.";
                }

                if (t.Contains("qdc/med sem alimentador"))
                {
                    return "Preencha a seção do alimentador do QDC/MED. Para MED→QDC, use o valor de origem do MED como referência.";
                }

                if (t.Contains("quadro sem dr"))
                {
                    return "Confirme se DR/IDR é aplicável. Se existir, preencha o parâmetro ou posição do quadro com o dispositivo.";
                }

                if (t.Contains("quadro sem dps"))
                {
                    return "Confirme se DPS é aplicável. Se existir, preencha o parâmetro ou posição do quadro com o dispositivo.";
                }

                if (t.Contains("luminária sem id") || t.Contains("luminaria sem id"))
                {
                    return "Preencha o ID de comando da luminária com o mesmo identificador do interruptor/comando correspondente.";
                }

                if (t.Contains("comando sem luminária") || t.Contains("comando sem luminaria"))
                {
                    return "Verifique se há luminária com o mesmo ID do comando ou corrija o identificador em um dos elementos.";
                }

                if (t.Contains("família sem conector") || t.Contains("familia sem conector"))
                {
                    return "Confira se a família é apenas simbólica ou se realmente precisa ser circuitável. Se precisar receber circuito/eletroduto, adicione conector elétrico real.";
                }

                if (t.Contains("família fora do padrão") || t.Contains("familia fora do padrão"))
                {
                    return "Atualize a família para o padrão BELRAVEL, incluindo parâmetros de comando, circuito e conectores necessários.";
                }

                // Neither this phrase nor the "id de comando repetido" and "fluxo incompleto"
                // phrases below contains an earlier test's phrase, so these three keyed types
                // reach their own advice.
                if (t.Contains("belravel - luminária sem comando") || t.Contains("belravel - luminaria sem comando"))
                {
                    return "Preencha o mesmo ID de comando na luminária e no interruptor correspondente, ou corrija o ID divergente.";
                }

                if (t.Contains("belravel - id de comando repetido"))
                {
                    return "Se for interruptor paralelo/intermediário, pode estar correto. Caso contrário, use IDs únicos para comandos diferentes.";
                }

                if (t.Contains("belravel - fluxo incompleto"))
                {
                    return "Finalize o fluxo BELRAVEL lançando eletrodutos/fiação e depois rode o check novamente.";
                }

                if (t.Contains("ambiente sem tomada"))
                {
                    return "Verifique se o ambiente exige tomada e se as famílias estão realmente dentro dos limites do Room.";
                }

                if (t.Contains("ambiente sem luminária") || t.Contains("ambiente sem luminaria"))
                {
                    return "Verifique se o ambiente exige ponto de luz e se a luminária está posicionada dentro do Room.";
                }

                if (t.Contains("ambiente crítico") || t.Contains("ambiente critico"))
                {
                    return "Confirme a proteção DR/IDR aplicável ao ponto, circuito ou quadro associado.";
                }

                // These two tests match only at the start of the type. Every alert type built by
                // VerificarDimensionamentoEProtecoesBelravel begins with "Dimensionamento -" and
                // so lands here.
                if (t.StartsWith("dimensionamento -"))
                {
                    return "Abra o Dimensionamento, revise o circuito indicado e grave novamente os resultados técnicos no modelo.";
                }

                if (t.StartsWith("nbr 5410"))
                {
                    return "Revise tecnicamente o item conforme a NBR 5410. Este check é indicativo e depende dos dados modelados.";
                }

                // Fallback for any non-empty type that matched no test above.
                return "Revise o elemento selecionado e corrija o dado ou conexão indicado.";
            }
            catch
            {
                // Any exception during matching still yields advice, so callers always get a
                // non-null string.
                return "Revise o item indicado.";
            }
        }

        /// <summary>
        /// Exporta CSV técnico para diagnosticar divergências entre Extensible Storage,
        /// parâmetros do circuito, dados do painel e o resultado apresentado no Check.
        /// Arquivo: Documentos\BELRAVEL_Diagnosticos\BELRAVEL_Check_Eletrico_Diagnostico_yyyyMMdd_HHmmss.csv
        /// </summary>
    private static string ExportarCsvDiagnosticoCheck(Document doc, CheckCircuitacaoResultado resultado)
{
    // Any failure anywhere, including folder creation or the file write, is caught by the outer
    // handler, and the method then returns an empty string instead of a path. Callers can test the
    // result for emptiness.
    try
    {
        // Falls back to the temp folder when the user's Documents path cannot be resolved.
        string? docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(docs)) docs = Path.GetTempPath();
        string pasta = Path.Combine(docs, "BELRAVEL_Diagnosticos");
        // CreateDirectory does nothing if the folder already exists, so repeated exports reuse it.
        Directory.CreateDirectory(pasta);
        // The second-resolution timestamp keeps successive exports from overwriting each other,
        // unless two run within the same second.
        string path = Path.Combine(pasta, "BELRAVEL_Check_Eletrico_Diagnostico_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv");

        StringBuilder sb = new StringBuilder();
        // Every row below has these eight columns, in this order.
        sb.AppendLine("Secao;ElementoId;Elemento;Campo;Valor;Origem;Status;Detalhe");

        // Row writer shared by all sections. An id of zero or below leaves the ElementoId column
        // empty, which is why the general and summary rows pass 0. Each value goes through
        // ValorDiag and then CsvDiag, so numbers keep invariant formatting and every field is
        // quoted.
        Action<string, long, string, string, object, string, string, string> Add = (secao, id, elemento, campo, valor, origem, status, detalhe) =>
        {
            sb.Append(CsvDiag(secao)).Append(';')
              .Append(CsvDiag(id > 0 ? id.ToString(CultureInfo.InvariantCulture) : string.Empty)).Append(';')
              .Append(CsvDiag(elemento)).Append(';')
              .Append(CsvDiag(campo)).Append(';')
              .Append(CsvDiag(ValorDiag(valor))).Append(';')
              .Append(CsvDiag(origem)).Append(';')
              .Append(CsvDiag(status)).Append(';')
              .Append(CsvDiag(detalhe))
              .AppendLine();
        };

        // The general rows identify the document and the export moment. A null document is
        // reported with status ERRO instead of aborting.
        Add("GERAL", 0, "Projeto", "Documento", doc?.Title ?? "", "Document", doc != null ? "OK" : "ERRO", "");
        Add("GERAL", 0, "Projeto", "DataHora", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "Sistema", "OK", "");
        Add("GERAL", 0, "Projeto", "VersaoCheck", "V29.8", "Código", "OK", "");

        // Storage do Project Information
        try
        {
            // Looks up the project-level snapshot schema by its GUID. When the schema or field is
            // missing, the rows record that, and the entity read below is skipped.
            Schema? schemaProjeto = Schema.Lookup(SchemaSnapshotDimensionamentoProjetoGuid);
            Add("SNAPSHOT_PROJETO", 0, "ProjectInformation", "SchemaLookup", schemaProjeto?.SchemaName ?? "NULL", SchemaSnapshotDimensionamentoProjetoGuid.ToString(), schemaProjeto != null ? "OK" : "NÃO ENCONTRADO", "");
            Field? fieldProjeto = schemaProjeto?.GetField("DadosDimensionamentoProjeto");
            Add("SNAPSHOT_PROJETO", 0, "ProjectInformation", "Field", fieldProjeto?.FieldName ?? "NULL", "DadosDimensionamentoProjeto", fieldProjeto != null ? "OK" : "NÃO ENCONTRADO", "");

            // Storage is read only when the document, its project information, the schema and the
            // field all exist.
            if (doc != null && doc.ProjectInformation != null && schemaProjeto != null && fieldProjeto != null)
            {
                Entity entityProjeto = doc.ProjectInformation.GetEntity(schemaProjeto);
                Add("SNAPSHOT_PROJETO", BelravelIdInt(doc.ProjectInformation.Id), "ProjectInformation", "Entity.IsValid", entityProjeto.IsValid(), "Extensible Storage", entityProjeto.IsValid() ? "OK" : "INVÁLIDA", "");
                if (entityProjeto.IsValid())
                {
                    string texto = entityProjeto.Get<string>(fieldProjeto) ?? string.Empty;
                    string[] linhas = texto.Replace("\r", string.Empty).Split('\n');
                    Add("SNAPSHOT_PROJETO", BelravelIdInt(doc.ProjectInformation.Id), "ProjectInformation", "TamanhoTexto", texto.Length, "Extensible Storage", texto.Length > 0 ? "OK" : "VAZIO", "");
                    Add("SNAPSHOT_PROJETO", BelravelIdInt(doc.ProjectInformation.Id), "ProjectInformation", "Cabecalho", linhas.Length > 0 ? linhas[0] : "", "Extensible Storage", linhas.Length > 0 ? "LIDO" : "VAZIO", "");
                    Add("SNAPSHOT_PROJETO", BelravelIdInt(doc.ProjectInformation.Id), "ProjectInformation", "QuantidadeLinhas", linhas.Length, "Extensible Storage", "LIDO", "");
                    // Records start at index 1. Blank lines are skipped, but the record label
                    // keeps the raw line index, so "Registro 3" can follow "Registro 1".
                    for (int li = 1; li < linhas.Length; li++)
                    {
                        if (string.IsNullOrWhiteSpace(linhas[li])) continue;
                        string[] c = linhas[li].Split('\t');
                        string secao = "Registro " + li.ToString(CultureInfo.InvariantCulture);
                        // Each record is tab-separated. A record is flagged OK only with 17 or
                        // more fields, otherwise INCOMPLETO, and the raw line goes into Detalhe so
                        // the source text can be compared directly.
                        Add("SNAPSHOT_REGISTRO", LerLongSnapshot(c, 0), secao, "QtdCampos", c.Length, "Snapshot Projeto", c.Length >= 17 ? "OK" : "INCOMPLETO", linhas[li]);
                        // Field-by-field rows need at least 15 fields. Columns 0 to 10 are read as
                        // id, type, panel, number, name, five amperage and section values, and
                        // status. A record with 15 or 16 fields is therefore both detailed and
                        // flagged INCOMPLETO.
                        if (c.Length >= 15)
                        {
                            Add("SNAPSHOT_REGISTRO", LerLongSnapshot(c, 0), secao, "TipoCircuito", DecodificarSnapshot(c, 1), "Snapshot Projeto", "LIDO", "");
                            Add("SNAPSHOT_REGISTRO", LerLongSnapshot(c, 0), secao, "Painel", DecodificarSnapshot(c, 2), "Snapshot Projeto", "LIDO", "");
                            Add("SNAPSHOT_REGISTRO", LerLongSnapshot(c, 0), secao, "Numero", DecodificarSnapshot(c, 3), "Snapshot Projeto", "LIDO", "");
                            Add("SNAPSHOT_REGISTRO", LerLongSnapshot(c, 0), secao, "Nome", DecodificarSnapshot(c, 4), "Snapshot Projeto", "LIDO", "");
                            Add("SNAPSHOT_REGISTRO", LerLongSnapshot(c, 0), secao, "CorrenteProjetoA", LerDoubleSnapshot(c, 5), "Snapshot Projeto", "LIDO", "");
                            Add("SNAPSHOT_REGISTRO", LerLongSnapshot(c, 0), secao, "DisjuntorSugeridoA", LerDoubleSnapshot(c, 6), "Snapshot Projeto", "LIDO", "");
                            Add("SNAPSHOT_REGISTRO", LerLongSnapshot(c, 0), secao, "DisjuntorAdotadoA", LerDoubleSnapshot(c, 7), "Snapshot Projeto", "LIDO", "");
                            Add("SNAPSHOT_REGISTRO", LerLongSnapshot(c, 0), secao, "SecaoFinalMm2", LerDoubleSnapshot(c, 8), "Snapshot Projeto", "LIDO", "");
                            Add("SNAPSHOT_REGISTRO", LerLongSnapshot(c, 0), secao, "SecaoAdotadaMm2", LerDoubleSnapshot(c, 9), "Snapshot Projeto", "LIDO", "");
                            Add("SNAPSHOT_REGISTRO", LerLongSnapshot(c, 0), secao, "Status", DecodificarSnapshot(c, 10), "Snapshot Projeto", "LIDO", "");
                        }
                    }
                }
            }
        }
        catch (Exception exProj)
        {
            // A failure in the project snapshot section becomes one ERRO row with the full
            // exception text, and the export continues with the circuits.
            Add("SNAPSHOT_PROJETO", 0, "ProjectInformation", "Excecao", exProj.GetType().Name, "Extensible Storage", "ERRO", exProj.ToString());
        }

        // Circuitos e parâmetros
        List<ElectricalSystem> circuitos = new List<ElectricalSystem>();
        try
        {
            // Collects every electrical system with no check filter applied, so circuits the check
            // ignores still appear, along with the IgnoradoPorFiltro flag below.
            if (doc != null) circuitos = new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>().Where(x => x != null).ToList();
            Add("CIRCUITOS", 0, "ElectricalSystem", "QuantidadeTotal", circuitos.Count, "Collector", "OK", "Sem aplicar filtros do Check");
        }
        catch (Exception exCol)
        {
            Add("CIRCUITOS", 0, "ElectricalSystem", "Collector", "", "Collector", "ERRO", exCol.ToString());
        }

        // Each circuit's basic data, storage and parameters sit in separate try blocks, so an
        // error in one block adds an ERRO row and the other blocks and circuits still run.
        foreach (ElectricalSystem ckt in circuitos)
        {
            long id = BelravelIdInt(ckt.Id);
            string nome = "";
            // If the helper that builds the display name throws, the Revit name is used, and
            // "Circuito" is used when that name is null.
            try { nome = ObterNomeCircuito(ckt); } catch { nome = ckt.Name ?? "Circuito"; }

            try
            {
                Add("CIRCUITO", id, nome, "IgnoradoPorFiltro", DeveIgnorarCircuitoSemPainel(ckt), "Check", "LIDO", "");
                // A null BaseEquipment is reported as "NULL" with status SEM PAINEL, not as an
                // error.
                Add("CIRCUITO", id, nome, "BaseEquipment", ckt.BaseEquipment != null ? ObterNomeElemento(ckt.BaseEquipment) : "NULL", "Revit API", ckt.BaseEquipment != null ? "OK" : "SEM PAINEL", "");
            }
            catch (Exception ex) { Add("CIRCUITO", id, nome, "DadosBasicos", "", "Revit API", "ERRO", ex.Message); }

            try
            {
                // Reads the dimensioning snapshot stored on the circuit itself, the same reader
                // the verification uses, so these rows show exactly the values that can override
                // the parameters there.
                DadosDimensionamentoSalvoCheck? snap = LerDimensionamentoSalvoCheck(ckt);
                Add("CIRCUITO_STORAGE", id, nome, "SnapshotNoCircuito", snap != null, "Extensible Storage", snap != null ? "ENCONTRADO" : "NÃO ENCONTRADO", "");
                if (snap != null)
                {
                    Add("CIRCUITO_STORAGE", id, nome, "CorrenteProjetoA", snap.CorrenteProjetoA, "Extensible Storage", "LIDO", "");
                    Add("CIRCUITO_STORAGE", id, nome, "DisjuntorSugeridoA", snap.DisjuntorSugeridoA, "Extensible Storage", "LIDO", "");
                    Add("CIRCUITO_STORAGE", id, nome, "DisjuntorAdotadoA", snap.DisjuntorAdotadoA, "Extensible Storage", "LIDO", "");
                    Add("CIRCUITO_STORAGE", id, nome, "SecaoFinalMm2", snap.SecaoFinalMm2, "Extensible Storage", "LIDO", "");
                    Add("CIRCUITO_STORAGE", id, nome, "SecaoAdotadaMm2", snap.SecaoAdotadaMm2, "Extensible Storage", "LIDO", "");
                    Add("CIRCUITO_STORAGE", id, nome, "Status", snap.StatusDimensionamento, "Extensible Storage", "LIDO", "");
                    Add("CIRCUITO_STORAGE", id, nome, "PossuiSnapshotCompleto", snap.PossuiSnapshotCompleto, "Extensible Storage", "LIDO", "");
                }
            }
            catch (Exception ex) { Add("CIRCUITO_STORAGE", id, nome, "Excecao", ex.GetType().Name, "Extensible Storage", "ERRO", ex.ToString()); }

            try
            {
                // Keywords in Portuguese and English. A parameter is listed only when its
                // normalized name contains one of them after the same normalization, so the
                // matching ignores whatever differences NormalizarTextoCheck removes.
                string[] chaves = { "corrente", "current", "disjuntor", "breaker", "trip", "seção", "secao", "cabo", "cable", "icc", "curto", "queda", "voltage drop", "selet", "select", "cascata", "backup", "painel", "panel" };
                foreach (Parameter p in ckt.Parameters)
                {
                    if (p == null || p.Definition == null) continue;
                    string nomeParametro = p.Definition.Name ?? string.Empty;
                    string norm = NormalizarTextoCheck(nomeParametro);
                    if (!chaves.Any(k => norm.Contains(NormalizarTextoCheck(k)))) continue;
                    string valorTexto = "";
                    // Prefers the formatted display value and falls back to the raw string when
                    // that is empty. Exceptions from either call are swallowed, leaving the value
                    // empty and the row marked VAZIO.
                    try { valorTexto = p.AsValueString(); } catch { }
                    if (string.IsNullOrWhiteSpace(valorTexto)) { try { valorTexto = p.AsString(); } catch { } }
                    Add("PARAMETRO", id, nome, nomeParametro, valorTexto, "Revit Parameter", string.IsNullOrWhiteSpace(valorTexto) ? "VAZIO" : "LIDO", "StorageType=" + p.StorageType.ToString());
                }
            }
            catch (Exception ex) { Add("PARAMETRO", id, nome, "Enumeracao", "", "Revit Parameter", "ERRO", ex.ToString()); }
        }

        // Alerts are listed as they stand when the export runs. A null result or alert list skips
        // this section, and null alerts are skipped individually.
        if (resultado?.Alertas != null)
        {
            Add("RESULTADO", 0, "Check", "TotalAlertas", resultado.Alertas.Count, "ExecutarVerificacoes", "OK", "");
            foreach (CheckCircuitacaoAlerta a in resultado.Alertas)
            {
                if (a == null) continue;
                // Alert rows reuse the eight columns: Tipo goes under Campo, Descricao under
                // Valor, Grupo under Origem, Severidade under Status and Sugestao under Detalhe.
                Add("ALERTA", a.ElementIdValue, a.Elemento, a.Tipo, a.Descricao, a.Grupo, a.Severidade, a.Sugestao);
            }
        }

        // UTF8Encoding(true) emits a byte-order mark, which helps spreadsheet tools detect UTF-8
        // and keep the accented text intact.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        return path;
    }
    catch
    {
        return string.Empty;
    }
}

/// <summary>
/// Formats IFormattable values such as numbers and dates with the invariant culture, so 12.5 is
/// written as "12.5" and not "12,5", which would look like a decimal in regional settings where the
/// comma is the separator. Other values use their ToString, and null becomes empty.
/// </summary>
private static string ValorDiag(object? valor)
{
    if (valor == null) return string.Empty;
    IFormattable? f = valor as IFormattable;
    if (f != null) return f.ToString(null, CultureInfo.InvariantCulture);
    return valor.ToString();
}

/// <summary>
/// Always wraps the value in double quotes and doubles any inner quote, so a"b becomes "a""b".
/// Semicolons, tabs and line breaks inside the value then stay within one field.
/// </summary>
private static string CsvDiag(string? valor)
{
    string v = valor ?? string.Empty;
    return "\"" + v.Replace("\"", "\"\"") + "\"";
}

        /// <summary>
        /// Adds at most one alert per circuit, only as a fallback when neither stored snapshot
        /// check handles the document. Each circuit's values come from parameters first and are
        /// then overridden by positive values in the circuit's stored snapshot. They are compared
        /// with small tolerances, and the resulting messages are grouped into one alert whose
        /// severity is the highest level found. Every exception, per circuit or overall, is
        /// swallowed without an alert.
        /// </summary>
        private static void VerificarDimensionamentoEProtecoesBelravel(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                // Without a document or a result list to append to, nothing is checked.
                if (doc == null || resultado == null) return;

                // The memorial snapshot check runs first, then the project snapshot. Whichever
                // returns true ends the method, so the per-circuit parameter check below runs only
                // when both return false.
                if (VerificarSnapshotMemorialDimensionamentoAtual(doc, resultado))
                {
                    return;
                }

                if (VerificarSnapshotDimensionamentoProjeto(doc, resultado))
                {
                    return;
                }

                // Circuits that DeveIgnorarCircuitoSemPainel rejects are excluded here. The
                // diagnostic export lists them anyway.
                foreach (ElectricalSystem ckt in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>().Where(x => x != null && !DeveIgnorarCircuitoSemPainel(x)).ToList())
                {
                    try
                    {
                        DadosCurtoCheck curto = LerDadosCurtoCheck(ckt);
                        DadosSeletividadeCheck selet = LerDadosSeletividadeCheck(ckt);
                        DadosDimensionamentoSalvoCheck salvo = LerDimensionamentoSalvoCheck(ckt);

                        // Each read tries the given parameter names as alternatives. Going by the
                        // checks below, a result of zero or less means no usable value.
                        double correnteProjeto = LerNumeroParametroCheck(ckt,
                            "BELRAVEL — Corrente de Projeto (A)", "BELRAVEL - Corrente de Projeto (A)",
                            "BELRAVEL_Corrente_A", "BELRAVEL_Corrente", "V8_Corrente", "Current",
                            "Corrente", "Load Current", "Corrente de carga", "Circuit Current");

                        double disjuntorAdotado = LerNumeroParametroCheck(ckt,
                            "BELRAVEL — Disjuntor Adotado (A)", "BELRAVEL - Disjuntor Adotado (A)",
                            "BELRAVEL_Disjuntor_A", "BELRAVEL_DJ_A", "V8_DJ_A", "Rating", "Trip",
                            "Disjuntor", "Breaker Size", "Circuit Breaker", "Corrente do Disjuntor");
                        // The adopted breaker comes from the snapshot when it holds a positive
                        // value, otherwise from the parameter, and only when both are non-positive
                        // from the short-circuit data. For example, an empty parameter, a snapshot
                        // value of 0 and short-circuit data of 32 A give 32 A.
                        if (salvo != null && salvo.DisjuntorAdotadoA > 0)
                        {
                            disjuntorAdotado = salvo.DisjuntorAdotadoA;
                        }
                        else if (disjuntorAdotado <= 0 && curto != null)
                        {
                            disjuntorAdotado = curto.DisjuntorA;
                        }

                        double secaoAdotada = LerNumeroParametroCheck(ckt,
                            "BELRAVEL — Seção do Condutor Adotado (mm²)", "BELRAVEL - Secao do Condutor Adotado (mm2)",
                            "Seção do Condutor Adotado (mm²)", "Secao do Condutor Adotado (mm2)",
                            "Seção Adotada", "Secao Adotada", "Bitola Adotada", "Conductor Size", "Cable Size");
                        // Adopted section, design current and final section follow the same rule:
                        // a positive snapshot value replaces the parameter value, and a zero
                        // snapshot value keeps the parameter value.
                        if (salvo != null && salvo.SecaoAdotadaMm2 > 0)
                        {
                            secaoAdotada = salvo.SecaoAdotadaMm2;
                        }

                        if (salvo != null && salvo.CorrenteProjetoA > 0)
                        {
                            correnteProjeto = salvo.CorrenteProjetoA;
                        }

                        double secaoFinal = LerNumeroParametroCheck(ckt,
                            "BELRAVEL — Seção Pré-Dimensionada (mm²)", "BELRAVEL - Secao Pre-Dimensionada (mm2)",
                            "BELRAVEL — Seção Pré Dimensionada (mm²)", "BELRAVEL - Secao Pre Dimensionada (mm2)",
                            "BELRAVEL — Seção Final (mm²)", "BELRAVEL - Secao Final (mm2)",
                            "Seção Final", "Secao Final");
                        if (salvo != null && salvo.SecaoFinalMm2 > 0)
                        {
                            secaoFinal = salvo.SecaoFinalMm2;
                        }


                        // Messages are collected per severity and merged at the end, so one
                        // circuit produces a single alert listing all of its findings.
                        List<string> criticos = new List<string>();
                        List<string> atencoes = new List<string>();
                        List<string> informativos = new List<string>();
                        // Each finding that sets a type overwrites the earlier one, so the last
                        // one in code order names the alert. A breaker below the current and an
                        // insufficient section together give "seção adotada insuficiente". The
                        // saved-status check and the incomplete-data, selectivity and cascade
                        // findings leave the type unchanged.
                        string tipo = "Dimensionamento - conferência elétrica";

                        // A circuit with no short-circuit data and no positive current, breaker or
                        // section has nothing to compare and is skipped silently.
                        if (curto == null && correnteProjeto <= 0 && disjuntorAdotado <= 0 && secaoAdotada <= 0 && secaoFinal <= 0)
                        {
                            continue;
                        }

                        // The 0.001 A tolerance keeps equal values from being flagged through
                        // rounding. A 20 A breaker against 25.3 A gives 20.001 < 25.3, which is
                        // critical, while 25 A against 25 A passes.
                        if (correnteProjeto > 0 && disjuntorAdotado > 0 && disjuntorAdotado + 0.001 < correnteProjeto)
                        {
                            criticos.Add("Disjuntor " + FormatarNumeroCheck(disjuntorAdotado) + " A menor que a corrente de projeto " + FormatarNumeroCheck(correnteProjeto) + " A.");
                            tipo = "Dimensionamento - proteção incompatível";
                        }

                        // Compares the adopted breaker with the breaker suggested by the stored
                        // calculation. This needs a snapshot with a positive suggestion.
                        if (salvo != null && salvo.DisjuntorSugeridoA > 0 && disjuntorAdotado > 0 && disjuntorAdotado + 0.001 < salvo.DisjuntorSugeridoA)
                        {
                            criticos.Add("Disjuntor adotado " + FormatarNumeroCheck(disjuntorAdotado) + " A inferior ao disjuntor calculado " + FormatarNumeroCheck(salvo.DisjuntorSugeridoA) + " A.");
                            tipo = "Dimensionamento - disjuntor adotado abaixo do calculado";
                        }

                        // Voltage drop is checked only when the snapshot stores a positive limit,
                        // and exceeding a limit is a warning, not a critical finding. The section
                        // limit and the global cumulative limit are checked independently.
                        if (salvo != null && salvo.LimiteQuedaTrechoPercentual > 0 && salvo.QuedaTrechoPercentual > salvo.LimiteQuedaTrechoPercentual + 0.0001)
                        {
                            atencoes.Add("Queda do trecho " + FormatarNumeroCheck(salvo.QuedaTrechoPercentual) + "% acima do limite " + FormatarNumeroCheck(salvo.LimiteQuedaTrechoPercentual) + "%.");
                            tipo = "Dimensionamento - queda de tensão excedida";
                        }

                        if (salvo != null && salvo.LimiteQuedaGlobalPercentual > 0 && salvo.QuedaAcumuladaPercentual > salvo.LimiteQuedaGlobalPercentual + 0.0001)
                        {
                            atencoes.Add("Queda acumulada " + FormatarNumeroCheck(salvo.QuedaAcumuladaPercentual) + "% acima do limite global " + FormatarNumeroCheck(salvo.LimiteQuedaGlobalPercentual) + "%.");
                            tipo = "Dimensionamento - queda acumulada excedida";
                        }

                        // The stored status text is normalized before matching, so the unaccented
                        // phrases here also match accented or differently cased text, as far as
                        // NormalizarTextoCheck folds them. The original text is quoted in the
                        // message.
                        if (salvo != null && !string.IsNullOrWhiteSpace(salvo.StatusDimensionamento))
                        {
                            string statusNorm = NormalizarTextoCheck(salvo.StatusDimensionamento);
                            if (statusNorm.Contains("nao ok") || statusNorm.Contains("abaixo da corrente") || statusNorm.Contains("secao adotada insuficiente"))
                            {
                                criticos.Add("Resultado salvo pelo Dimensionamento: " + salvo.StatusDimensionamento + ".");
                            }
                        }

                        // Adopted and final section must both be positive. With 2.5 mm² adopted
                        // and 4 mm² final, 2.501 < 4 gives a critical finding.
                        if (secaoAdotada > 0 && secaoFinal > 0 && secaoAdotada + 0.001 < secaoFinal)
                        {
                            criticos.Add("Seção adotada " + FormatarNumeroCheck(secaoAdotada) + " mm² menor que a seção final calculada " + FormatarNumeroCheck(secaoFinal) + " mm².");
                            tipo = "Dimensionamento - seção adotada insuficiente";
                        }

                        // The breaking-capacity test needs both the maximum Icc and the capacity
                        // to be positive. Any capacity below Icc by more than 0.0001 kA is
                        // critical.
                        if (curto != null)
                        {
                            double iccMax = curto.IccMaximaAplicavelKa;
                            if (iccMax > 0 && curto.CapacidadeInterrupcaoKa > 0 && curto.CapacidadeInterrupcaoKa + 0.0001 < iccMax)
                            {
                                criticos.Add("Capacidade de interrupção " + FormatarNumeroCheck(curto.CapacidadeInterrupcaoKa) + " kA inferior à Icc máxima " + FormatarNumeroCheck(iccMax) + " kA.");
                                tipo = "Dimensionamento - capacidade de interrupção insuficiente";
                            }

                            if (curto.IccMinimaAplicavelKa > 0 && curto.CorrenteAtuacaoMagneticaA > 0)
                            {
                                // The minimum Icc is stored in kA and the magnetic trip current in
                                // A, so it is converted first: 0.5 kA becomes 500 A.
                                double iccMinA = curto.IccMinimaAplicavelKa * 1000.0;
                                if (iccMinA + 0.001 < curto.CorrenteAtuacaoMagneticaA)
                                {
                                    // Below the magnetic threshold, the outcome depends on the
                                    // adopted breaker. With a 800 A threshold and a 32 A breaker,
                                    // 500 A ≥ 32 A gives a pending warning. If the breaker is
                                    // unknown (0) or above 500 A, the finding is critical.
                                    if (disjuntorAdotado > 0 && iccMinA + 0.001 >= disjuntorAdotado)
                                    {
                                        atencoes.Add("Icc mínima " + FormatarNumeroCheck(curto.IccMinimaAplicavelKa) + " kA está acima de In, porém abaixo do patamar magnético conservador. A comprovação depende da curva tempo × corrente; manter como pendência, não como não conformidade automática.");
                                        tipo = "Dimensionamento - desligamento pendente";
                                    }
                                    else
                                    {
                                        criticos.Add("Icc mínima " + FormatarNumeroCheck(curto.IccMinimaAplicavelKa) + " kA inferior à corrente nominal da proteção, condição desfavorável ao desligamento automático.");
                                        tipo = "Dimensionamento - desligamento desfavorável";
                                    }
                                }
                            }

                            // Missing breaker or capacity data adds a warning even when no other
                            // short-circuit finding applies, and that alone is enough to emit an
                            // alert.
                            if (curto.DisjuntorA <= 0 || curto.CapacidadeInterrupcaoKa <= 0)
                            {
                                atencoes.Add("Dados da proteção de curto-circuito incompletos; execute ou revise o Dimensionamento.");
                            }
                        }

                        // Selectivity backed by a registered table can raise a warning when its
                        // lower-cased result reports non-selectivity or non-conformity. A
                        // non-empty result without table backing is only informative.
                        if (selet != null)
                        {
                            if (selet.ComprovadaPorTabela)
                            {
                                string r = (selet.Resultado ?? string.Empty).ToLowerInvariant();
                                if (r.Contains("não selet") || r.Contains("nao selet") || r.Contains("não conforme") || r.Contains("nao conforme"))
                                {
                                    atencoes.Add("Tabela oficial indica ausência de seletividade para a combinação adotada.");
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(selet.Resultado))
                            {
                                informativos.Add("Seletividade não comprovada por tabela oficial cadastrada.");
                            }

                            // The cascade capacity is compared with the maximum Icc only when
                            // short-circuit data exists and the combined capacity is positive.
                            if (selet.CascataComprovada)
                            {
                                if (selet.CascataCapacidadeCombinadaKa > 0 && curto != null && selet.CascataCapacidadeCombinadaKa + 0.0001 < curto.IccMaximaAplicavelKa)
                                {
                                    criticos.Add("Capacidade combinada de cascata inferior à Icc máxima disponível.");
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(selet.ResultadoCascata))
                            {
                                informativos.Add("Cascata/backup não comprovada por tabela oficial cadastrada.");
                            }
                        }

                        // A circuit with no findings at any level adds no alert.
                        if (criticos.Count == 0 && atencoes.Count == 0 && informativos.Count == 0)
                        {
                            continue;
                        }

                        // Severity is the highest level found. Messages are ordered critical, then
                        // warning, then informative, so the most serious findings lead the
                        // description.
                        string severidade = criticos.Count > 0 ? "Crítico" : (atencoes.Count > 0 ? "Atenção" : "Informativo");
                        List<string> msgs = new List<string>();
                        msgs.AddRange(criticos);
                        msgs.AddRange(atencoes);
                        msgs.AddRange(informativos);

                        // Case-insensitive Distinct drops repeated messages before they are joined
                        // with " | ". Sugestao is left unset here.
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = severidade,
                            Tipo = tipo,
                            Elemento = ObterNomeCircuito(ckt),
                            ElementIdValue = BelravelIdInt(ckt.Id),
                            Descricao = string.Join(" | ", msgs.Distinct(StringComparer.OrdinalIgnoreCase))
                        });
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
