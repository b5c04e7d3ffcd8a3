/*
 * Runs the electrical check's sizing and protection stage and writes a diagnostic CSV of what the
 * check could read. VerificarDimensionamentoEProtecoesBelravel tries three sources in order and
 * stops at the first that yields results. First comes the current sizing memorial stored on
 * ProjectInformation, then the project sizing snapshot, and last a scan of every panel-fed
 * circuit's own parameters and stored data. Every finding goes into the shared resultado.Alertas
 * list. ExportarCsvDiagnosticoCheck reads the same stored snapshots and parameters independently
 * of that choice and dumps them, with any alerts already gathered, into a semicolon-separated file
 * under the user's Documents folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    public partial class CmdCheckEletrico : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// Builds one CSV row per inspected fact and returns the written file's full path. It
        /// returns an empty string if anything outside the per-section guards throws, so callers
        /// must treat empty as "no file". Call it after the checks have run, because it also copies
        /// resultado.Alertas into the file.
        /// </summary>
        private static string ExportarCsvDiagnosticoCheck(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                // Falls back to the temp folder when the Documents folder resolves to nothing, so
                // the export still has a place to write.
                string pastaDocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (string.IsNullOrWhiteSpace(pastaDocs)) pastaDocs = Path.GetTempPath();
                string pasta = Path.Combine(pastaDocs, "BELRAVEL_Diagnosticos");
                Directory.CreateDirectory(pasta);
                // Uses an invariant-culture timestamp down to the second, so two exports made
                // within the same second get the same name, and the later one overwrites the
                // earlier.
                string caminho = Path.Combine(pasta, "BELRAVEL_Check_Eletrico_Diagnostico_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".csv");

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Every row has exactly these eight columns. The add lambda below writes all
                // eight, quoted, in this order.
                sb.AppendLine("Secao;ElementoId;Elemento;Campo;Valor;Origem;Status;Detalhe");

                // Routes every value through ValorDiag and every column through CsvDiag. An id of
                // zero or less is written as an empty cell, which is how rows for the whole
                // project, with no element, are marked.
                Action<string, long, string, string, object, string, string, string> add = (secao, id, elemento, campo, valor, origem, status, detalhe) =>
                {
                    sb.Append(CsvDiag(secao)).Append(';')
                      .Append(CsvDiag(id > 0 ? id.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty)).Append(';')
                      .Append(CsvDiag(elemento)).Append(';')
                      .Append(CsvDiag(campo)).Append(';')
                      .Append(CsvDiag(ValorDiag(valor))).Append(';')
                      .Append(CsvDiag(origem)).Append(';')
                      .Append(CsvDiag(status)).Append(';')
                      .Append(CsvDiag(detalhe))
                      .AppendLine();
                };

                // A null document still produces a row, with status ERRO, instead of aborting, so
                // the file records that no model was available.
                add("GERAL", 0, "Projeto", "Documento", doc != null ? doc.Title : "", "Document", doc != null ? "OK" : "ERRO", "");
                add("GERAL", 0, "Projeto", "DataHora", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "Sistema", "OK", "");
                // The check version is a fixed literal written into every export.
                add("GERAL", 0, "Projeto", "VersaoCheck", "V29.8", "Código", "OK", "");

                // Snapshot do Dimensionamento
                try
                {
                    // Reads the schema by its GUID without creating it. A null schema is reported
                    // as NÃO ENCONTRADO, and the field lookup after it is skipped.
                    Schema sch = Schema.Lookup(SchemaSnapshotDimensionamentoProjetoGuid);
                    add("SNAPSHOT_PROJETO", 0, "ProjectInformation", "SchemaLookup", sch != null ? sch.SchemaName : "NULL", SchemaSnapshotDimensionamentoProjetoGuid.ToString(), sch != null ? "OK" : "NÃO ENCONTRADO", "");
                    Field fi = sch != null ? sch.GetField("DadosDimensionamentoProjeto") : null;
                    add("SNAPSHOT_PROJETO", 0, "ProjectInformation", "Field", fi != null ? fi.FieldName : "NULL", "DadosDimensionamentoProjeto", fi != null ? "OK" : "NÃO ENCONTRADO", "");

                    // Reads the entity only when the document, schema and field all exist.
                    // Otherwise the two lookup rows above are the only trace of this section.
                    if (doc != null && doc.ProjectInformation != null && sch != null && fi != null)
                    {
                        Entity ent = doc.ProjectInformation.GetEntity(sch);
                        // ent.IsValid() being false means ProjectInformation has no data under
                        // this schema. In that case nothing further is read from it.
                        add("SNAPSHOT_PROJETO", BelravelIdInt(doc.ProjectInformation.Id), "ProjectInformation", "Entity.IsValid", ent.IsValid(), "Extensible Storage", ent.IsValid() ? "OK" : "INVÁLIDA", "");
                        if (ent.IsValid())
                        {
                            string texto = ent.Get<string>(fi) ?? string.Empty;
                            // Strips carriage returns before splitting on line feeds, so text
                            // saved with Windows or Unix line endings splits the same way. Empty
                            // lines are kept here and skipped later in the loop.
                            string[] linhasSnapshot = texto.Replace("\r", string.Empty).Split('\n');
                            add("SNAPSHOT_PROJETO", BelravelIdInt(doc.ProjectInformation.Id), "ProjectInformation", "TamanhoTexto", texto.Length, "Extensible Storage", texto.Length > 0 ? "OK" : "VAZIO", "");
                            add("SNAPSHOT_PROJETO", BelravelIdInt(doc.ProjectInformation.Id), "ProjectInformation", "Cabecalho", linhasSnapshot.Length > 0 ? linhasSnapshot[0] : "", "Extensible Storage", linhasSnapshot.Length > 0 ? "LIDO" : "VAZIO", "");
                            add("SNAPSHOT_PROJETO", BelravelIdInt(doc.ProjectInformation.Id), "ProjectInformation", "QuantidadeLinhas", linhasSnapshot.Length, "Extensible Storage", "LIDO", "");
                            for (int i = 1; i < linhasSnapshot.Length; i++)
                            {
                                if (string.IsNullOrWhiteSpace(linhasSnapshot[i])) continue;
                                string[] f = linhasSnapshot[i].Split('\t');
                                string elemento = "Registro " + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                // Records the field count of each record with the raw line as
                                // detail. The record is flagged INCOMPLETO below 17 tab-separated
                                // fields, but the per-field rows that follow need only 15. A
                                // record with 15 or 16 fields is therefore marked incomplete and
                                // still has its fields listed.
                                add("SNAPSHOT_REGISTRO", LerLongSnapshot(f, 0), elemento, "QtdCampos", f.Length, "Snapshot Projeto", f.Length >= 17 ? "OK" : "INCOMPLETO", linhasSnapshot[i]);
                                if (f.Length >= 15)
                                {
                                    // Fields 1 to 10 are exported by position, with text through
                                    // DecodificarSnapshot and numbers through LerDoubleSnapshot.
                                    // Field 0 supplies the element id for every row.
                                    add("SNAPSHOT_REGISTRO", LerLongSnapshot(f, 0), elemento, "TipoCircuito", DecodificarSnapshot(f, 1), "Snapshot Projeto", "LIDO", "");
                                    add("SNAPSHOT_REGISTRO", LerLongSnapshot(f, 0), elemento, "Painel", DecodificarSnapshot(f, 2), "Snapshot Projeto", "LIDO", "");
                                    add("SNAPSHOT_REGISTRO", LerLongSnapshot(f, 0), elemento, "Numero", DecodificarSnapshot(f, 3), "Snapshot Projeto", "LIDO", "");
                                    add("SNAPSHOT_REGISTRO", LerLongSnapshot(f, 0), elemento, "Nome", DecodificarSnapshot(f, 4), "Snapshot Projeto", "LIDO", "");
                                    add("SNAPSHOT_REGISTRO", LerLongSnapshot(f, 0), elemento, "CorrenteProjetoA", LerDoubleSnapshot(f, 5), "Snapshot Projeto", "LIDO", "");
                                    add("SNAPSHOT_REGISTRO", LerLongSnapshot(f, 0), elemento, "DisjuntorSugeridoA", LerDoubleSnapshot(f, 6), "Snapshot Projeto", "LIDO", "");
                                    add("SNAPSHOT_REGISTRO", LerLongSnapshot(f, 0), elemento, "DisjuntorAdotadoA", LerDoubleSnapshot(f, 7), "Snapshot Projeto", "LIDO", "");
                                    add("SNAPSHOT_REGISTRO", LerLongSnapshot(f, 0), elemento, "SecaoFinalMm2", LerDoubleSnapshot(f, 8), "Snapshot Projeto", "LIDO", "");
                                    add("SNAPSHOT_REGISTRO", LerLongSnapshot(f, 0), elemento, "SecaoAdotadaMm2", LerDoubleSnapshot(f, 9), "Snapshot Projeto", "LIDO", "");
                                    add("SNAPSHOT_REGISTRO", LerLongSnapshot(f, 0), elemento, "Status", DecodificarSnapshot(f, 10), "Snapshot Projeto", "LIDO", "");
                                }
                            }
                        }
                    }
                }
                catch (Exception exSnap)
                {
                    // Any failure while reading the snapshot becomes one ERRO row holding the full
                    // exception text. Export then continues with the circuit section.
                    add("SNAPSHOT_PROJETO", 0, "ProjectInformation", "Excecao", exSnap.GetType().Name, "Extensible Storage", "ERRO", exSnap.ToString());
                }

                // Circuitos e parâmetros
                List<ElectricalSystem> circuitosDiag = new List<ElectricalSystem>();
                // Collects all electrical systems without the panel filter the check applies, so
                // the count here can be larger than the set the check actually evaluates.
                try
                {
                    if (doc != null)
                        circuitosDiag = new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>().Where(x => x != null).ToList();
                    add("CIRCUITOS", 0, "ElectricalSystem", "QuantidadeTotal", circuitosDiag.Count, "Collector", "OK", "Sem aplicar filtros do Check");
                }
                catch (Exception exCol)
                {
                    add("CIRCUITOS", 0, "ElectricalSystem", "Collector", "", "Collector", "ERRO", exCol.ToString());
                }

                // If the collector threw, circuitosDiag is still the empty list created above, and
                // this loop does nothing.
                foreach (ElectricalSystem cct in circuitosDiag)
                {
                    long cid = BelravelIdInt(cct.Id);
                    string nome = "";
                    // If the preferred naming helper throws, the circuit's own Name is used, and
                    // "Circuito" when that is null.
                    try { nome = ObterNomeCircuito(cct); } catch { nome = cct.Name ?? "Circuito"; }
                    // Each circuit has three separately guarded blocks: basic data, stored
                    // snapshot and parameters. A failure in one leaves an ERRO row and the others
                    // still run.
                    try
                    {
                        bool ignorado = DeveIgnorarCircuitoSemPainel(cct);
                        add("CIRCUITO", cid, nome, "IgnoradoPorFiltro", ignorado, "Check", "LIDO", "");
                        add("CIRCUITO", cid, nome, "BaseEquipment", cct.BaseEquipment != null ? ObterNomeElemento(cct.BaseEquipment) : "NULL", "Revit API", cct.BaseEquipment != null ? "OK" : "SEM PAINEL", "");
                    }
                    catch (Exception exC) { add("CIRCUITO", cid, nome, "DadosBasicos", "", "Revit API", "ERRO", exC.Message); }
                    try
                    {
                        // Reports whether the circuit carries its own sizing snapshot and, when it
                        // does, the stored values the sizing check prefers over parameter values.
                        DadosDimensionamentoSalvoCheck snap = LerDimensionamentoSalvoCheck(cct);
                        add("CIRCUITO_STORAGE", cid, nome, "SnapshotNoCircuito", snap != null, "Extensible Storage", snap != null ? "ENCONTRADO" : "NÃO ENCONTRADO", "");
                        if (snap != null)
                        {
                            add("CIRCUITO_STORAGE", cid, nome, "CorrenteProjetoA", snap.CorrenteProjetoA, "Extensible Storage", "LIDO", "");
                            add("CIRCUITO_STORAGE", cid, nome, "DisjuntorSugeridoA", snap.DisjuntorSugeridoA, "Extensible Storage", "LIDO", "");
                            add("CIRCUITO_STORAGE", cid, nome, "DisjuntorAdotadoA", snap.DisjuntorAdotadoA, "Extensible Storage", "LIDO", "");
                            add("CIRCUITO_STORAGE", cid, nome, "SecaoFinalMm2", snap.SecaoFinalMm2, "Extensible Storage", "LIDO", "");
                            add("CIRCUITO_STORAGE", cid, nome, "SecaoAdotadaMm2", snap.SecaoAdotadaMm2, "Extensible Storage", "LIDO", "");
                            add("CIRCUITO_STORAGE", cid, nome, "Status", snap.StatusDimensionamento, "Extensible Storage", "LIDO", "");
                            add("CIRCUITO_STORAGE", cid, nome, "PossuiSnapshotCompleto", snap.PossuiSnapshotCompleto, "Extensible Storage", "LIDO", "");
                        }
                    }
                    catch (Exception exS) { add("CIRCUITO_STORAGE", cid, nome, "Excecao", exS.GetType().Name, "Extensible Storage", "ERRO", exS.ToString()); }
                    try
                    {
                        // Keywords in Portuguese and English, so parameter names in either
                        // language are matched.
                        string[] chaves = { "corrente", "current", "disjuntor", "breaker", "trip", "seção", "secao", "cabo", "cable", "icc", "curto", "queda", "voltage drop", "selet", "select", "cascata", "backup", "painel", "panel" };
                        foreach (Parameter p in cct.Parameters)
                        {
                            if (p == null || p.Definition == null) continue;
                            string raw = p.Definition.Name ?? string.Empty;
                            string norm = NormalizarTextoCheck(raw);
                            // The parameter name and each keyword both go through
                            // NormalizarTextoCheck before the substring test, so they are compared
                            // in the same normalized form. A parameter is kept if any keyword
                            // occurs inside its name.
                            if (!chaves.Any(k => norm.Contains(NormalizarTextoCheck(k)))) continue;
                            string valor = "";
                            // Tries the formatted value first and falls back to the raw string
                            // only when that is blank. Exceptions from either call are swallowed,
                            // so the value ends up empty and the row is marked VAZIO.
                            try { valor = p.AsValueString(); } catch { }
                            if (string.IsNullOrWhiteSpace(valor)) { try { valor = p.AsString(); } catch { } }
                            add("PARAMETRO", cid, nome, raw, valor, "Revit Parameter", string.IsNullOrWhiteSpace(valor) ? "VAZIO" : "LIDO", "StorageType=" + p.StorageType.ToString());
                        }
                    }
                    catch (Exception exP) { add("PARAMETRO", cid, nome, "Enumeracao", "", "Revit Parameter", "ERRO", exP.ToString()); }
                }

                // Alerts are copied exactly as the checks recorded them, with type in the Campo
                // column, group in Origem, and suggestion in Detalhe. Null entries are skipped.
                if (resultado != null && resultado.Alertas != null)
                {
                    add("RESULTADO", 0, "Check", "TotalAlertas", resultado.Alertas.Count, "ExecutarVerificacoes", "OK", "");
                    foreach (var al in resultado.Alertas)
                    {
                        if (al == null) continue;
                        add("ALERTA", al.ElementIdValue, al.Elemento, al.Tipo, al.Descricao, al.Grupo, al.Severidade, al.Sugestao);
                    }
                }

                // Writes UTF-8 with a byte-order mark, so readers that look for one detect the
                // encoding of the accented status texts.
                File.WriteAllText(caminho, sb.ToString(), new System.Text.UTF8Encoding(true));
                return caminho;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Formats numbers with the invariant culture, so 2.5 is written as "2.5" even where the
        /// machine uses a decimal comma. Values that are not IFormattable, such as bool, use plain
        /// ToString, so true becomes "True". Null becomes an empty cell.
        /// </summary>
        private static string ValorDiag(object valor)
        {
            if (valor == null) return string.Empty;
            IFormattable f = valor as IFormattable;
            if (f != null) return f.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
            return valor.ToString();
        }

        /// <summary>
        /// Always wraps the value in double quotes and doubles any inner quote, so semicolons and
        /// line breaks stay inside one cell. For example, a"b becomes "a""b", and null becomes "".
        /// </summary>
        private static string CsvDiag(string valor)
        {
            string t = valor ?? string.Empty;
            return "\"" + t.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Adds sizing and protection alerts to resultado. Any exception, whether in the whole
        /// method or for a single circuit, is swallowed, so a failing circuit is silently skipped
        /// and the rest of the check goes on.
        /// </summary>
        private static void VerificarDimensionamentoEProtecoesBelravel(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null) return;
                // Precedence is fixed. If the current memorial snapshot yields any record, the
                // other sources are ignored. Otherwise a successful project snapshot check ends
                // the method. Only when both return false are individual circuits inspected.
                if (VerificarSnapshotMemorialDimensionamentoAtual(doc, resultado)) return;
                if (VerificarSnapshotDimensionamentoProjeto(doc, resultado)) return;

                // Circuits that DeveIgnorarCircuitoSemPainel rejects are left out here, unlike in
                // the diagnostic export.
                List<ElectricalSystem> circuitos = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(x => x != null && !DeveIgnorarCircuitoSemPainel(x))
                    .ToList();

                foreach (ElectricalSystem cct in circuitos)
                {
                    try
                    {
                        DadosCurtoCheck curto = LerDadosCurtoCheck(cct);
                        DadosSeletividadeCheck seletividade = LerDadosSeletividadeCheck(cct);
                        DadosDimensionamentoSalvoCheck snap = LerDimensionamentoSalvoCheck(cct);

                        // Parameter names are tried as alternatives covering spellings with an em
                        // dash or a hyphen, older prefixes, and Revit or English names.
                        double ia = LerNumeroParametroCheck(cct,
                            "BELRAVEL — Corrente de Projeto (A)", "BELRAVEL - Corrente de Projeto (A)", "BELRAVEL_Corrente_A", "BELRAVEL_Corrente", "V8_Corrente", "Current", "Corrente", "Load Current", "Corrente de carga", "Circuit Current");
                        double dj = LerNumeroParametroCheck(cct,
                            "BELRAVEL — Disjuntor Adotado (A)", "BELRAVEL - Disjuntor Adotado (A)", "BELRAVEL_Disjuntor_A", "BELRAVEL_DJ_A", "V8_DJ_A", "Rating", "Trip", "Disjuntor", "Breaker Size", "Circuit Breaker", "Corrente do Disjuntor");
                        // Fixes the breaker rating precedence: a positive stored adopted value
                        // wins, then the parameter, and the short-circuit data's breaker only when
                        // both left it at zero or below.
                        if (snap != null && snap.DisjuntorAdotadoA > 0) dj = snap.DisjuntorAdotadoA;
                        if (dj <= 0 && curto != null) dj = curto.DisjuntorA;
                        double sec = LerNumeroParametroCheck(cct,
                            "BELRAVEL — Seção do Condutor Adotado (mm²)", "BELRAVEL - Secao do Condutor Adotado (mm2)", "Seção do Condutor Adotado (mm²)", "Secao do Condutor Adotado (mm2)", "Seção Adotada", "Secao Adotada", "Bitola Adotada", "Conductor Size", "Cable Size");
                        if (snap != null && snap.SecaoAdotadaMm2 > 0) sec = snap.SecaoAdotadaMm2;
                        // Design current and adopted section follow the same rule: a positive
                        // snapshot value overrides whatever the parameters gave.
                        if (snap != null && snap.CorrenteProjetoA > 0) ia = snap.CorrenteProjetoA;
                        double sf = LerNumeroParametroCheck(cct,
                            "BELRAVEL — Seção Pré-Dimensionada (mm²)", "BELRAVEL - Secao Pre-Dimensionada (mm2)",
                            "BELRAVEL — Seção Pré Dimensionada (mm²)", "BELRAVEL - Secao Pre Dimensionada (mm2)",
                            "BELRAVEL — Seção Final (mm²)", "BELRAVEL - Secao Final (mm2)", "Seção Final", "Secao Final");
                        // The final section also prefers the snapshot. The parameter names cover
                        // both "pre-sized" and "final" labels, with and without hyphens.
                        if (snap != null && snap.SecaoFinalMm2 > 0) sf = snap.SecaoFinalMm2;

                        List<string> criticos = new List<string>();
                        List<string> atencao = new List<string>();
                        List<string> informativos = new List<string>();
                        string tipo = "Dimensionamento - conferência elétrica";
                        // A circuit with no short-circuit data and no positive current, breaker or
                        // section values has nothing to compare, so it produces no alert at all.
                        if (curto == null && ia <= 0 && dj <= 0 && sec <= 0 && sf <= 0) continue;

                        // The small tolerances on these comparisons keep rounding noise from
                        // flagging equal values. Example: ia 20 and dj 16 gives 16.001 < 20, so
                        // the rule is critical. With ia 20 and dj 20 it is not.
                        if (ia > 0 && dj > 0 && dj + 0.001 < ia)
                        {
                            criticos.Add("Disjuntor " + FormatarNumeroCheck(dj) + " A menor que a corrente de projeto " + FormatarNumeroCheck(ia) + " A.");
                            // tipo is overwritten by each rule that fires, so the alert's type is
                            // the last matching rule in this order, even when an earlier one was
                            // critical and the later one only needs attention.
                            tipo = "Dimensionamento - proteção incompatível";
                        }
                        if (snap != null && snap.DisjuntorSugeridoA > 0 && dj > 0 && dj + 0.001 < snap.DisjuntorSugeridoA)
                        {
                            criticos.Add("Disjuntor adotado " + FormatarNumeroCheck(dj) + " A inferior ao disjuntor calculado " + FormatarNumeroCheck(snap.DisjuntorSugeridoA) + " A.");
                            tipo = "Dimensionamento - disjuntor adotado abaixo do calculado";
                        }
                        // A drop limit of zero or less disables the comparison, so a snapshot
                        // without limits never raises drop warnings.
                        if (snap != null && snap.LimiteQuedaTrechoPercentual > 0 && snap.QuedaTrechoPercentual > snap.LimiteQuedaTrechoPercentual + 0.0001)
                        {
                            atencao.Add("Queda do trecho " + FormatarNumeroCheck(snap.QuedaTrechoPercentual) + "% acima do limite " + FormatarNumeroCheck(snap.LimiteQuedaTrechoPercentual) + "%.");
                            tipo = "Dimensionamento - queda de tensão excedida";
                        }
                        if (snap != null && snap.LimiteQuedaGlobalPercentual > 0 && snap.QuedaAcumuladaPercentual > snap.LimiteQuedaGlobalPercentual + 0.0001)
                        {
                            atencao.Add("Queda acumulada " + FormatarNumeroCheck(snap.QuedaAcumuladaPercentual) + "% acima do limite global " + FormatarNumeroCheck(snap.LimiteQuedaGlobalPercentual) + "%.");
                            tipo = "Dimensionamento - queda acumulada excedida";
                        }
                        if (snap != null && !string.IsNullOrWhiteSpace(snap.StatusDimensionamento))
                        {
                            string statusNorm = NormalizarTextoCheck(snap.StatusDimensionamento);
                            // The status text is normalized before matching, so spelling variants
                            // written by the sizing step still match these phrases. This rule adds
                            // a critical description but leaves tipo unchanged.
                            if (statusNorm.Contains("nao ok") || statusNorm.Contains("abaixo da corrente") || statusNorm.Contains("secao adotada insuficiente"))
                                criticos.Add("Resultado salvo pelo Dimensionamento: " + snap.StatusDimensionamento + ".");
                        }
                        // Compares the adopted cross-section with the calculated final one. For
                        // example, an adopted 2.5 mm² against a final 4 mm² is critical.
                        if (sec > 0 && sf > 0 && sec + 0.001 < sf)
                        {
                            criticos.Add("Seção adotada " + FormatarNumeroCheck(sec) + " mm² menor que a seção final calculada " + FormatarNumeroCheck(sf) + " mm².");
                            tipo = "Dimensionamento - seção adotada insuficiente";
                        }

                        if (curto != null)
                        {
                            double iccReq = curto.IccMaximaAplicavelKa;
                            if (iccReq > 0 && curto.CapacidadeInterrupcaoKa > 0 && curto.CapacidadeInterrupcaoKa + 0.0001 < iccReq)
                            {
                                criticos.Add("Capacidade de interrupção " + FormatarNumeroCheck(curto.CapacidadeInterrupcaoKa) + " kA inferior à Icc máxima " + FormatarNumeroCheck(iccReq) + " kA.");
                                tipo = "Dimensionamento - capacidade de interrupção insuficiente";
                            }
                            // Converts the minimum fault current from kA to A before comparing it
                            // with the magnetic trip current. Example: 0.5 kA is 500 A, against a
                            // trip of 800 A. With a breaker of 40 A, 500 is still at least 40, so
                            // the case is only pending. With no breaker rating, dj is 0 or less,
                            // and it counts as critical.
                            if (curto.IccMinimaAplicavelKa > 0 && curto.CorrenteAtuacaoMagneticaA > 0)
                            {
                                double iccMinA = curto.IccMinimaAplicavelKa * 1000.0;
                                if (iccMinA + 0.001 < curto.CorrenteAtuacaoMagneticaA)
                                {
                                    if (dj > 0 && iccMinA + 0.001 >= dj)
                                    {
                                        atencao.Add("Icc mínima " + FormatarNumeroCheck(curto.IccMinimaAplicavelKa) + " kA está acima de In, porém abaixo do patamar magnético conservador. A comprovação depende da curva tempo × corrente; manter como pendência, não como não conformidade automática.");
                                        tipo = "Dimensionamento - desligamento pendente";
                                    }
                                    else
                                    {
                                        criticos.Add("Icc mínima " + FormatarNumeroCheck(curto.IccMinimaAplicavelKa) + " kA inferior à corrente nominal da proteção, condição desfavorável ao desligamento automático.");
                                        tipo = "Dimensionamento - desligamento desfavorável";
                                    }
                                }
                            }
                            // Missing breaker or interrupting capacity in the short-circuit data
                            // only raises attention, independently of the checks above.
                            if (curto.DisjuntorA <= 0 || curto.CapacidadeInterrupcaoKa <= 0)
                                atencao.Add("Dados da proteção de curto-circuito incompletos; execute ou revise o Dimensionamento.");
                        }

                        if (seletividade != null)
                        {
                            if (seletividade.ComprovadaPorTabela)
                            {
                                // Lower-casing alone is applied here, not NormalizarTextoCheck, so
                                // both accented and unaccented spellings are listed explicitly.
                                string r = (seletividade.Resultado ?? string.Empty).ToLowerInvariant();
                                if (r.Contains("não selet") || r.Contains("nao selet") || r.Contains("não conforme") || r.Contains("nao conforme"))
                                    atencao.Add("Tabela oficial indica ausência de seletividade para a combinação adotada.");
                            }
                            else if (!string.IsNullOrWhiteSpace(seletividade.Resultado))
                                informativos.Add("Seletividade não comprovada por tabela oficial cadastrada.");
                            if (seletividade.CascataComprovada)
                            {
                                // The cascade capacity is compared only when short-circuit data
                                // exists, because the maximum fault current comes from there.
                                if (seletividade.CascataCapacidadeCombinadaKa > 0 && curto != null && seletividade.CascataCapacidadeCombinadaKa + 0.0001 < curto.IccMaximaAplicavelKa)
                                    criticos.Add("Capacidade combinada de cascata inferior à Icc máxima disponível.");
                            }
                            else if (!string.IsNullOrWhiteSpace(seletividade.ResultadoCascata))
                                informativos.Add("Cascata/backup não comprovada por tabela oficial cadastrada.");
                        }

                        // Circuits whose checks all passed add no alert.
                        if (criticos.Count == 0 && atencao.Count == 0 && informativos.Count == 0) continue;

                        // Severity is taken from the worst list that is not empty. Descriptions
                        // are ordered critical first, then attention, then informative. Repeated
                        // texts are joined once, compared without case.
                        string severidade = criticos.Count > 0 ? "Crítico" : atencao.Count > 0 ? "Atenção" : "Informativo";
                        List<string> descricoes = new List<string>();
                        descricoes.AddRange(criticos);
                        descricoes.AddRange(atencao);
                        descricoes.AddRange(informativos);
                        resultado.Alertas.Add(new CheckEletricoAlerta()
                        {
                            Severidade = severidade,
                            Tipo = tipo,
                            Elemento = ObterNomeCircuito(cct),
                            ElementIdValue = BelravelIdInt(cct.Id),
                            Descricao = string.Join(" | ", descricoes.Distinct(StringComparer.OrdinalIgnoreCase))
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

        /// <summary>
        /// Accepts the memorial only when the stored text has at least two non-empty lines and the
        /// first line, trimmed, equals MetaMemorialDimensionamentoAtual ignoring case. A later line
        /// must also begin with a CIRCUITO or MED_GERAL tag followed by a tab. Missing schema,
        /// field, entity or text, or any exception, gives false.
        /// </summary>
        private static bool ExisteSnapshotMemorialDimensionamentoAtualValido(Document doc)
        {
            try
            {
                if (doc == null || doc.ProjectInformation == null) return false;
                Schema sch = Schema.Lookup(SchemaMemorialDimensionamentoAtualGuid);
                Field fi = sch != null ? sch.GetField(CampoMemorialDimensionamentoAtual) : null;
                if (sch == null || fi == null) return false;

                Entity ent = doc.ProjectInformation.GetEntity(sch);
                if (!ent.IsValid()) return false;

                string txt = ent.Get<string>(fi);
                if (string.IsNullOrWhiteSpace(txt)) return false;

                // RemoveEmptyEntries drops blank lines, so the line count and the header position
                // ignore empty lines in the stored text.
                string[] linhas = txt.Replace("\r", string.Empty).Split(new char[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (linhas.Length < 2) return false;
                if (!string.Equals((linhas[0] ?? string.Empty).Trim(), MetaMemorialDimensionamentoAtual, System.StringComparison.OrdinalIgnoreCase))
                    return false;

                return linhas.Skip(1).Any(l => !string.IsNullOrWhiteSpace(l) && (
                    l.StartsWith("CIRCUITO\t", System.StringComparison.OrdinalIgnoreCase) ||
                    l.StartsWith("MED_GERAL\t", System.StringComparison.OrdinalIgnoreCase)));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when at least one recognized record was dispatched. The validity check
        /// already requires a CIRCUITO or MED_GERAL line, so a valid memorial normally counts at
        /// least one. An exception, including one thrown by a record handler, returns false, and
        /// the caller then falls back to the older sources.
        /// </summary>
        private static bool VerificarSnapshotMemorialDimensionamentoAtual(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                if (!ExisteSnapshotMemorialDimensionamentoAtualValido(doc) || resultado == null) return false;
                Schema sch = Schema.Lookup(SchemaMemorialDimensionamentoAtualGuid);
                Field fi = sch != null ? sch.GetField(CampoMemorialDimensionamentoAtual) : null;
                Entity ent = doc.ProjectInformation.GetEntity(sch);
                string txt = ent.Get<string>(fi) ?? string.Empty;
                string[] linhas = txt.Replace("\r", string.Empty).Split(new char[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                int lidos = 0;
                for (int i = 1; i < linhas.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(linhas[i])) continue;
                    string[] f = linhas[i].Split('\t');
                    if (f.Length == 0) continue;
                    // The tag is trimmed and upper-cased, matching the case-insensitive StartsWith
                    // used in the validity check. Lines with unknown tags are ignored and not
                    // counted.
                    string tipo = (f[0] ?? string.Empty).Trim().ToUpperInvariant();
                    switch (tipo)
                    {
                        case "CIRCUITO":
                            lidos++;
                            VerificarCircuitoSnapshotAtual(f, resultado);
                            break;
                        case "MED_GERAL":
                            lidos++;
                            VerificarEntradaGeralSnapshotAtual(f, resultado);
                            break;
                        case "FONTE_CC":
                            lidos++;
                            VerificarFonteCurtoSnapshotAtual(f, resultado);
                            break;
                        case "CURTO":
                            lidos++;
                            VerificarCurtoSnapshotAtual(f, resultado);
                            break;
                        case "PROTECAO_PAINEL":
                            lidos++;
                            VerificarProtecaoPainelSnapshotAtual(f, resultado);
                            break;
                        // Grounding rows are counted, but they are checked from this line only
                        // when no valid modular grounding snapshot exists. This avoids evaluating
                        // the same grounding twice.
                        case "ATERRAMENTO":
                            lidos++;
                            if (!ExisteSnapshotAterramentoModularAtualValido(doc))
                                VerificarAterramentoSnapshotAtual(f, resultado);
                            break;
                        case "SELETIVIDADE":
                            lidos++;
                            VerificarSeletividadeSnapshotAtual(f, resultado);
                            break;
                        // Panel short-circuit rows count as read but produce no check of their
                        // own.
                        case "CURTO_PAINEL":
                            lidos++;
                            break;
                    }
                }
                // Runs after every record, whether or not the loop found anything, so the
                // consolidated modular grounding result is always considered once the memorial is
                // valid.
                VerificarAterramentoModularConsolidadoAtual(doc, resultado);
                return lidos > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requires at least 69 tab-separated fields. Shorter rows are silently ignored. Field 70
        /// is optional and read only when the row has more than 70 fields.
        /// </summary>
        private static void VerificarCircuitoSnapshotAtual(string[] f, CheckEletricoResultado resultado)
        {
            if (f == null || f.Length < 69 || resultado == null) return;
            long id = LerLongSnapshot(f, 1);
            string painel = DecodificarSnapshot(f, 2);
            // Flags stored as the text "1" mean true. Any other value, including empty, means
            // false.
            bool bastidor = string.Equals(f[3], "1", StringComparison.OrdinalIgnoreCase);
            string numero = DecodificarSnapshot(f, 4);
            string nome = DecodificarSnapshot(f, 5);
            string legado = DecodificarSnapshot(f, 6);
            string grupo = DecodificarSnapshot(f, 8);
            bool adotado = string.Equals(f[17], "1", StringComparison.OrdinalIgnoreCase);
            string statusCurto = DecodificarSnapshot(f, 66);
            string resultadoOficial = DecodificarSnapshot(f, 67);
            string acao = DecodificarSnapshot(f, 68);
            string origem = f.Length > 70 ? DecodificarSnapshot(f, 70) : string.Empty;
            // Chooses the title suffix: origem when the row is flagged bastidor and origem is
            // present, otherwise the group, and the legacy value when the group is blank.
            string titulo = MontarNomeSnapshotDimensionamento(painel, numero, nome, bastidor && !string.IsNullOrWhiteSpace(origem) ? origem : (!string.IsNullOrWhiteSpace(grupo) ? grupo : legado));
            // The official sizing result is always forwarded, whatever the flags below are.
            AdicionarResultadoOficial(resultado, resultadoOficial, "Dimensionamento - resultado oficial", titulo, id, acao, true);
            // A manually adopted demand is reported only for bastidor rows, and always as
            // attention.
            if (adotado && bastidor)
                resultado.Alertas.Add(new CheckEletricoAlerta { Severidade = "Atenção", Tipo = "Dimensionamento - demanda alterada", Elemento = titulo, ElementIdValue = IdSeguroSnapshot(id), Descricao = "O Dimensionamento registrou demanda adotada manualmente pelo projetista. O Check não recalcula nem substitui o valor adotado." });
            // The circuit protection alert applies only to rows not flagged bastidor. Critical
            // status gives Crítico and pending status gives Atenção. Any other status adds
            // nothing.
            if (!bastidor && (StatusOficialCritico(statusCurto) || StatusOficialPendente(statusCurto)))
                resultado.Alertas.Add(new CheckEletricoAlerta { Severidade = StatusOficialCritico(statusCurto) ? "Crítico" : "Atenção", Tipo = "Dimensionamento - proteção do circuito", Elemento = titulo, ElementIdValue = IdSeguroSnapshot(id), Descricao = "Resultado oficial do IDR: " + statusCurto + "." });
        }
    }
}
