/*
 * Turns tab-separated text snapshots, stored in Revit extensible storage on the project
 * information element and on circuit elements, into alerts on a CheckCircuitacaoResultado or into
 * data objects. VerificarSnapshotDimensionamentoProjeto first runs the three module readers
 * (demand, DPS, grounding). It then parses the combined project snapshot, sending each line to a
 * per-record check by its tag or treating it as a circuit row. Every reader shares the same
 * decoding helpers: text is percent-decoded, numbers use invariant culture, and missing or
 * malformed values become empty text or 0. Exceptions are swallowed, so damaged data yields fewer
 * alerts rather than an error.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;


namespace EvviLin.Commands
{
    public partial class CmdCheckCircuitacao : IExternalCommand
    {
        /// <summary>
        /// Checks the project-level sizing snapshot and returns whether it held at least one
        /// recognised record. The modular alerts go into the same resultado but do not affect the
        /// returned value. Any exception returns false, and alerts already added stay in resultado.
        /// </summary>
        private static bool VerificarSnapshotDimensionamentoProjeto(
            Document doc,
            CheckCircuitacaoResultado resultado)
        {
            try
            {
                // Runs before the null checks because the modular reader does its own. Its boolean
                // is discarded, so a project with only modular data still returns false here.
                VerificarSnapshotsModularesIndependentes(doc, resultado);

                if (doc == null || doc.ProjectInformation == null || resultado == null)
                    return false;

                // Schema.Lookup returns null when the schema is not loaded in this session, and
                // the next check turns that into false rather than an exception.
                Schema schema = Schema.Lookup(SchemaSnapshotDimensionamentoProjetoGuid);
                Field field = schema?.GetField("DadosDimensionamentoProjeto");
                if (schema == null || field == null)
                    return false;

                Entity entity = doc.ProjectInformation.GetEntity(schema);
                // IsValid is false when the element carries no entity of this schema, that is,
                // when no snapshot was saved on it.
                if (!entity.IsValid())
                    return false;

                string data = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(data))
                    return false;

                string[] linhas = data.Replace("\r", string.Empty).Split('\n');
                if (linhas.Length < 2)
                    return false;

                // Both header versions are read with the same column layout below; any other
                // header means the text is not in this format.
                if (!string.Equals(linhas[0], "BELRAVEL_DIM_PROJ_V1", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(linhas[0], "BELRAVEL_DIM_PROJ_V2", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Counts only recognised records, meaning tagged ones and circuit rows with enough
                // columns, and this count decides the return value.
                int contadorRegistrosProjeto = 0;

                for (int i = 1; i < linhas.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(linhas[i]))
                        continue;

                    string[] f = linhas[i].Split('\t');
                    if (f.Length == 0)
                        continue;

                    // Tagged records pass the whole field array on, tag included, so the
                    // per-record checks read their values from index 1 onward.
                    string tipoRegistro = f[0] ?? string.Empty;

                    if (string.Equals(tipoRegistro, "DEMANDA", StringComparison.OrdinalIgnoreCase))
                    {
                        contadorRegistrosProjeto++;
                        VerificarRegistroDemandaSnapshot(f, resultado);
                        continue;
                    }

                    if (string.Equals(tipoRegistro, "DPS", StringComparison.OrdinalIgnoreCase))
                    {
                        contadorRegistrosProjeto++;
                        VerificarRegistroDpsSnapshot(f, resultado);
                        continue;
                    }

                    if (string.Equals(tipoRegistro, "ATERRAMENTO", StringComparison.OrdinalIgnoreCase))
                    {
                        contadorRegistrosProjeto++;
                        VerificarRegistroAterramentoSnapshot(f, resultado);
                        continue;
                    }

                    // Untagged lines are circuit rows: column 0 is the element id, 1–4 the
                    // identifying text and 5–14 the values read below. A row with fewer than 17
                    // columns is skipped and not counted.
                    if (f.Length < 17)
                        continue;

                    contadorRegistrosProjeto++;

                    // A non-numeric id parses to 0, which later becomes ElementIdValue 0.
                    long elementIdValue = LerLongSnapshot(f, 0);
                    string tipo = DecodificarSnapshot(f, 1);
                    string painel = DecodificarSnapshot(f, 2);
                    string numero = DecodificarSnapshot(f, 3);
                    string nome = DecodificarSnapshot(f, 4);

                    double correnteProjeto = LerDoubleSnapshot(f, 5);
                    double correnteCalculada = LerDoubleSnapshot(f, 6);
                    double disjuntorAdotado = LerDoubleSnapshot(f, 7);
                    double secaoCalculada = LerDoubleSnapshot(f, 8);
                    double secaoAdotada = LerDoubleSnapshot(f, 9);
                    string statusDimensionamento = DecodificarSnapshot(f, 10);
                    double quedaTrecho = LerDoubleSnapshot(f, 11);
                    double quedaAcumulada = LerDoubleSnapshot(f, 12);
                    double limiteTrecho = LerDoubleSnapshot(f, 13);
                    double limiteAcumulada = LerDoubleSnapshot(f, 14);

                    List<string> criticos = new List<string>();
                    List<string> atencoes = new List<string>();

                    // Each comparison allows 0.001 of slack so that values equal after rounding do
                    // not trigger. A zero (missing or unparsed) value on either side disables the
                    // check. Example: adopted 20 A against calculated 25 A gives 20.001 < 25, so a
                    // critical message.
                    if (disjuntorAdotado > 0.0 &&
                        correnteCalculada > 0.0 &&
                        disjuntorAdotado + 0.001 < correnteCalculada)
                    {
                        criticos.Add("Disjuntor adotado " + FormatarNumeroCheck(disjuntorAdotado) +
                            " A inferior ao disjuntor calculado " + FormatarNumeroCheck(correnteCalculada) + " A.");
                    }

                    if (correnteProjeto > 0.0 &&
                        disjuntorAdotado > 0.0 &&
                        disjuntorAdotado + 0.001 < correnteProjeto)
                    {
                        criticos.Add("Disjuntor adotado " + FormatarNumeroCheck(disjuntorAdotado) +
                            " A menor que a corrente de projeto " + FormatarNumeroCheck(correnteProjeto) + " A.");
                    }

                    if (secaoAdotada > 0.0 &&
                        secaoCalculada > 0.0 &&
                        secaoAdotada + 0.001 < secaoCalculada)
                    {
                        criticos.Add("Seção adotada " + FormatarNumeroCheck(secaoAdotada) +
                            " mm² menor que a seção final calculada " + FormatarNumeroCheck(secaoCalculada) + " mm².");
                    }

                    // The saved status is matched in the form NormalizarTextoCheck returns, while
                    // the alert quotes the original text.
                    string statusNormalizado = NormalizarTextoCheck(statusDimensionamento);
                    if (!string.IsNullOrWhiteSpace(statusNormalizado))
                    {
                        if (statusNormalizado.Contains("nao ok") || statusNormalizado.Contains("insuficiente"))
                            criticos.Add("Resultado salvo pelo Dimensionamento: " + statusDimensionamento + ".");
                    }

                    // Voltage-drop checks use a 0.0001 percentage-point slack and only produce
                    // warnings; a zero limit means no limit is checked. Example: a drop of 4.2 %
                    // against a limit of 4 % gives 4.2 > 4.0001, so an attention message.
                    if (limiteTrecho > 0.0 && quedaTrecho > limiteTrecho + 0.0001)
                    {
                        atencoes.Add("Queda do trecho " + FormatarNumeroCheck(quedaTrecho) +
                            "% acima do limite " + FormatarNumeroCheck(limiteTrecho) + "%.");
                    }

                    if (limiteAcumulada > 0.0 && quedaAcumulada > limiteAcumulada + 0.0001)
                    {
                        atencoes.Add("Queda acumulada " + FormatarNumeroCheck(quedaAcumulada) +
                            "% acima do limite global " + FormatarNumeroCheck(limiteAcumulada) + "%.");
                    }

                    // Rows that pass every check produce no alert but still count towards the
                    // return value.
                    if (criticos.Count == 0 && atencoes.Count == 0)
                        continue;

                    string nomeRegistro = MontarNomeSnapshotDimensionamento(tipo, painel, numero, nome);

                    // One alert per row. Any critical message makes the whole alert critical, and
                    // critical texts are listed before attention texts with repeats removed.
                    // ElementIdValue is clamped into int range: 3000000000 becomes 2147483647, and
                    // ids of 0 or below become 0.
                    resultado.Alertas.Add(new CheckCircuitacaoAlerta
                    {
                        Severidade = criticos.Count > 0 ? "Crítico" : "Atenção",
                        Tipo = criticos.Count > 0
                            ? "Dimensionamento - resultado incompatível"
                            : "Dimensionamento - revisar limites",
                        Elemento = nomeRegistro,
                        ElementIdValue = elementIdValue > 0L ? (int)Math.Min(int.MaxValue, elementIdValue) : 0,
                        Descricao = string.Join(" ", criticos.Concat(atencoes).Distinct())
                    });
                }

                // True even when no alert was produced. False when the snapshot had only a header,
                // blank lines or short rows.
                return contadorRegistrosProjeto > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads three separate module snapshots, each from its own schema on ProjectInformation.
        /// Returns true if any of them held non-blank text, even if it had no data rows.
        /// </summary>
        private static bool VerificarSnapshotsModularesIndependentes(
            Document doc,
            CheckCircuitacaoResultado resultado)
        {
            bool encontrado = false;

            if (doc == null || doc.ProjectInformation == null || resultado == null)
                return false;

            // Each module has its own try block, so a failure in one still lets the others run;
            // alerts added before a failure stay.
            try
            {
                string dataDemanda = LerModuloCheck(doc, SchemaDemandaCheckGuid);
                if (!string.IsNullOrWhiteSpace(dataDemanda))
                {
                    encontrado = true;
                    // Splitting on both \r and \n with RemoveEmptyEntries drops blank lines. Index
                    // 0 is the header, so rows start at 1.
                    string[] linhasDemanda = dataDemanda.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 1; i < linhasDemanda.Length; i++)
                    {
                        string[] f = linhasDemanda[i].Split('\t');
                        if (f.Length < 10)
                            continue;

                        // Module demand rows have no tag column, so the row is shifted one slot
                        // right behind a "DEMANDA" tag. This matches the 11-field layout
                        // VerificarRegistroDemandaSnapshot expects; for example, module column 0
                        // (panel) lands in slot 1. At most 10 columns are copied and any extra
                        // ones are dropped.
                        string[] campos11 = new string[11];
                        campos11[0] = "DEMANDA";
                        Array.Copy(f, 0, campos11, 1, Math.Min(f.Length, 10));
                        VerificarRegistroDemandaSnapshot(campos11, resultado);
                    }
                }
            }
            catch { }

            try
            {
                string dataDps = LerModuloCheck(doc, SchemaDpsCheckGuid);
                if (!string.IsNullOrWhiteSpace(dataDps))
                {
                    encontrado = true;
                    string[] linhasDps = dataDps.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 1; i < linhasDps.Length; i++)
                    {
                        string[] f = linhasDps[i].Split('\t');
                        // DPS module rows have no tag, so their columns sit one lower than in the
                        // DPS record of the project snapshot. Rows under 18 columns are skipped.
                        if (f.Length < 18)
                            continue;

                        string painel = DecodificarSnapshot(f, 0);
                        // Only the exact text "1" counts as enabled, and a disabled DPS raises
                        // nothing whatever its values.
                        bool habilitado = f[1] == "1";
                        string tipoAdotado = DecodificarSnapshot(f, 2);
                        double uc = LerDoubleSnapshot(f, 3);
                        double inSel = LerDoubleSnapshot(f, 4);
                        double imax = LerDoubleSnapshot(f, 5);
                        string tipoSugerido = DecodificarSnapshot(f, 6);
                        double ucSugerido = LerDoubleSnapshot(f, 7);
                        double inSugerido = LerDoubleSnapshot(f, 8);
                        double imaxSugerido = LerDoubleSnapshot(f, 9);
                        string fabricanteSugerido = DecodificarSnapshot(f, 10);
                        string modeloSugerido = DecodificarSnapshot(f, 11);
                        string status = DecodificarSnapshot(f, 12);
                        string coordenacao = DecodificarSnapshot(f, 13);

                        List<string> criticos = new List<string>();
                        List<string> atencoes = new List<string>();

                        if (habilitado)
                        {
                            if (uc <= 0.0 || inSel <= 0.0 || imax <= 0.0)
                                criticos.Add("DPS habilitado com Uc, In ou Imax inválido.");

                            // Uses 0.0001 kA of slack, and a zero suggested value skips the
                            // comparison. Example: In 20 kA against a suggested 40 kA gives a
                            // critical message. Numbers are formatted with "0.##" in the current
                            // culture.
                            if (inSugerido > 0.0 && inSel + 0.0001 < inSugerido)
                                criticos.Add("In adotado " + inSel.ToString("0.##") + " kA inferior ao sugerido " + inSugerido.ToString("0.##") + " kA.");
                            if (imaxSugerido > 0.0 && imax + 0.0001 < imaxSugerido)
                                criticos.Add("Imax adotado " + imax.ToString("0.##") + " kA inferior ao sugerido " + imaxSugerido.ToString("0.##") + " kA.");
                            if (ucSugerido > 0.0 && uc + 0.0001 < ucSugerido)
                                atencoes.Add("Uc adotado inferior ao valor do modelo sugerido.");
                            if (!string.IsNullOrWhiteSpace(tipoSugerido) && !string.IsNullOrWhiteSpace(tipoAdotado) &&
                                !tipoAdotado.Equals(tipoSugerido, StringComparison.OrdinalIgnoreCase))
                                atencoes.Add("Tipo adotado " + tipoAdotado + " diferente do sugerido " + tipoSugerido + ".");
                            if (TextoIndicaNaoOk(status))
                                criticos.Add("Compatibilidade do DPS: " + status + ".");
                            // A coordination text reporting no upstream device is excluded before
                            // the not-OK test, so it never becomes critical here.
                            if (!CoordenacaoDpsNaoAplicavelSemMontante(coordenacao) && TextoIndicaNaoOk(coordenacao))
                                criticos.Add("Coordenação do DPS: " + coordenacao + ".");
                        }

                        if (criticos.Count == 0 && atencoes.Count == 0)
                            continue;

                        // Manufacturer and model are joined and trimmed, so when both are blank
                        // the description gets no model prefix.
                        string modeloTexto = (fabricanteSugerido + " " + modeloSugerido).Trim();

                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = criticos.Count > 0 ? "Crítico" : "Atenção",
                            Tipo = "Dimensionamento - DPS incompatível",
                            Elemento = string.IsNullOrWhiteSpace(painel) ? "Painel" : painel,
                            ElementIdValue = 0L,
                            Descricao = (!string.IsNullOrWhiteSpace(modeloTexto) ? "Modelo sugerido: " + modeloTexto + ". " : "") +
                                string.Join(" ", criticos.Concat(atencoes))
                        });
                    }
                }
            }
            catch { }

            try
            {
                string dataAterramento = LerModuloCheck(doc, SchemaAterramentoCheckGuid);
                if (!string.IsNullOrWhiteSpace(dataAterramento))
                {
                    encontrado = true;
                    string[] linhasAterramento = dataAterramento.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 1; i < linhasAterramento.Length; i++)
                    {
                        string[] f = linhasAterramento[i].Split('\t');
                        // Grounding module rows need 6 columns. Column 1 is not read, and columns
                        // 6 (warning) and 7 (PEN separation point) are optional.
                        if (f.Length < 6)
                            continue;

                        string tipoEsquema = DecodificarSnapshot(f, 0);
                        double ra = LerDoubleSnapshot(f, 2);
                        double idelta = LerDoubleSnapshot(f, 3);
                        double ul = LerDoubleSnapshot(f, 4);
                        string status = DecodificarSnapshot(f, 5);
                        string aviso = f.Length > 6 ? DecodificarSnapshot(f, 6) : string.Empty;
                        string pontoPen = f.Length > 7 ? DecodificarSnapshot(f, 7) : string.Empty;
                        // A TN-C-S scheme without a recorded PEN separation point counts as
                        // pending on its own, even when the status reads fine.
                        bool pendenciaTnCs = string.Equals(tipoEsquema, "TN-C-S", StringComparison.OrdinalIgnoreCase) &&
                                              string.IsNullOrWhiteSpace(pontoPen);

                        // Rows for which PendenciaTtIncompativelComEsquemaTn returns true are
                        // dropped before any other test. They raise no alert even when
                        // pendenciaTnCs is set.
                        if (PendenciaTtIncompativelComEsquemaTn(tipoEsquema, status, aviso))
                            continue;

                        // The raw status is searched case-insensitively for the listed words. Only
                        // a not-OK text (per TextoIndicaNaoOk) makes the alert critical; the other
                        // triggers give attention.
                        bool pendencia =
                            TextoIndicaNaoOk(status) ||
                            status.IndexOf("ANÁLISE ESPECÍFICA", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            status.IndexOf("VERIFICAR", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            status.IndexOf("PENDENTE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            pendenciaTnCs;

                        if (!pendencia)
                            continue;

                        // For TT schemes the description adds RA, IDR and UL with up to three
                        // decimals. The warning text, if any, is appended last.
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = TextoIndicaNaoOk(status) ? "Crítico" : "Atenção",
                            Tipo = "Dimensionamento - aterramento",
                            Elemento = string.IsNullOrWhiteSpace(tipoEsquema) ? "Projeto" : "Esquema " + tipoEsquema,
                            ElementIdValue = 0L,
                            Descricao = (pendenciaTnCs ? "TN-C-S configurado, mas o ponto onde o PEN é separado em N + PE não foi definido. " : string.Empty) + status +
                                (!string.IsNullOrWhiteSpace(pontoPen) ? " Ponto de separação PEN: " + pontoPen + "." : string.Empty) +
                                (string.Equals(tipoEsquema, "TT", StringComparison.OrdinalIgnoreCase)
                                    ? " RA=" + ra.ToString("0.###") + " Ω; IDR=" + idelta.ToString("0.###") +
                                      " mA; UL=" + ul.ToString("0.###") + " V."
                                    : "") +
                                (string.IsNullOrWhiteSpace(aviso) ? string.Empty : " " + aviso + ".")
                        });
                    }
                }
            }
            catch { }

            // True when at least one module had data, whether or not any alert was raised.
            return encontrado;
        }

        /// <summary>
        /// Upper-cases the text with invariant rules and looks for accented and unaccented forms of
        /// the not-OK phrases. It also matches the stems "INCOMPAT", "INSUFICIENT" and "REPROV" so
        /// inflected words count. Example: "Proteção insuficiente" becomes "PROTEÇÃO INSUFICIENTE"
        /// and matches. Blank text never counts as not OK.
        /// </summary>
        private static bool TextoIndicaNaoOk(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return false;

            string valor = texto.Trim().ToUpperInvariant();
            return valor.Contains("NÃO OK") || valor.Contains("NAO OK") ||
                   valor.Contains("NÃO CONFORME") || valor.Contains("NAO CONFORME") ||
                   valor.Contains("INCOMPAT") || valor.Contains("INSUFICIENT") ||
                   valor.Contains("REPROV");
        }

        /// <summary>
        /// Reads the single string field named by CampoModuloCheck from the schema with the given
        /// GUID on ProjectInformation. Every failure, including a missing schema, field or entity,
        /// yields an empty string rather than null, so callers only need a blank test.
        /// </summary>
        private static string LerModuloCheck(Document doc, Guid guid)
        {
            try
            {
                Schema schema = Schema.Lookup(guid);
                if (schema == null || doc == null || doc.ProjectInformation == null)
                    return string.Empty;

                Field field = schema.GetField(CampoModuloCheck);
                if (field == null)
                    return string.Empty;

                Entity entity = doc.ProjectInformation.GetEntity(schema);
                return entity.IsValid() ? (entity.Get<string>(field) ?? string.Empty) : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Expects the tagged 11-field layout: tag, panel, feeder, column 3 (not read), calculated
        /// and adopted power in VA, calculated and adopted demand factor, source rule, origin and
        /// manual-change flag. Any exception is swallowed and leaves no alert.
        /// </summary>
        private static void VerificarRegistroDemandaSnapshot(string[] f, CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (f == null || f.Length < 11 || resultado == null)
                    return;

                string painel = DecodificarSnapshot(f, 1);
                string alimentador = DecodificarSnapshot(f, 2);
                double potenciaCalculada = LerDoubleSnapshot(f, 4);
                double potenciaAdotada = LerDoubleSnapshot(f, 5);
                double fatorCalculado = LerDoubleSnapshot(f, 6);
                double fatorAdotado = LerDoubleSnapshot(f, 7);
                string regraFonte = DecodificarSnapshot(f, 8);
                string origem = DecodificarSnapshot(f, 9);
                bool alteradoManualmente = string.Equals(f[10], "1", StringComparison.OrdinalIgnoreCase);

                List<string> pendencias = new List<string>();

                // The factor tolerance is absolute at 0.005. The power tolerance is 0.5 % of the
                // calculated power but never below 10 VA. Example: 4000 VA calculated gives 20 VA;
                // 1000 VA gives 5, which is raised to 10 VA.
                double toleranciaFator = 0.005;
                double toleranciaPotencia = Math.Max(10.0, Math.Abs(potenciaCalculada) * 0.005);

                // A blank rule, or one whose normalised text contains "manual", gives no automatic
                // reference, so factor and power mismatches are not reported for it.
                bool regraFonteDeterministica = !string.IsNullOrWhiteSpace(regraFonte) &&
                                               !NormalizarTextoCheck(regraFonte).Contains("manual");

                if (regraFonteDeterministica && fatorCalculado > 0.0 &&
                    Math.Abs(fatorAdotado - fatorCalculado) > toleranciaFator)
                {
                    pendencias.Add("Fator de demanda adotado " + FormatarNumeroCheck(fatorAdotado) +
                        " difere do fator calculado " + FormatarNumeroCheck(fatorCalculado) +
                        " pela regra '" + regraFonte + "'.");
                }

                if (regraFonteDeterministica && potenciaCalculada > 0.0 &&
                    Math.Abs(potenciaAdotada - potenciaCalculada) > toleranciaPotencia)
                {
                    pendencias.Add("Potência demandada adotada " + FormatarNumeroCheck(potenciaAdotada) +
                        " VA difere da calculada " + FormatarNumeroCheck(potenciaCalculada) + " VA.");
                }

                // A manual change is reported even when the values agree, and the automatic rule
                // is then quoted for comparison.
                if (alteradoManualmente)
                {
                    pendencias.Add("A demanda foi alterada manualmente pelo projetista.");
                    if (regraFonteDeterministica)
                        pendencias.Add("A referência automática registrada foi: " + regraFonte + ".");
                }

                if (pendencias.Count == 0)
                    return;

                // Demand alerts are always attention, never critical. The element is the panel,
                // followed by the feeder after a dash when present, and the origin is appended
                // even when blank.
                resultado.Alertas.Add(new CheckCircuitacaoAlerta
                {
                    Severidade = "Atenção",
                    Tipo = "Dimensionamento - demanda alterada",
                    Elemento = string.IsNullOrWhiteSpace(painel)
                        ? "Alimentador"
                        : painel + (string.IsNullOrWhiteSpace(alimentador) ? "" : " — " + alimentador),
                    ElementIdValue = 0,
                    Descricao = string.Join(" ", pendencias) + " Origem registrada: " + origem + "."
                });
            }
            catch { }
        }

        /// <summary>
        /// Expects the tagged layout with at least 18 fields: DPS data in columns 1–13 and the main
        /// IDR in columns 14–17. Columns 7, 8, 10 and 11 are not read here. Unlike the module path,
        /// results are graded into three severities.
        /// </summary>
        private static void VerificarRegistroDpsSnapshot(string[] f, CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (f == null || f.Length < 18 || resultado == null)
                    return;

                string painel = DecodificarSnapshot(f, 1);
                bool habilitado = f[2] == "1";
                string tipo = DecodificarSnapshot(f, 3);
                double uc = LerDoubleSnapshot(f, 4);
                double inSel = LerDoubleSnapshot(f, 5);
                double imax = LerDoubleSnapshot(f, 6);
                string modelo = DecodificarSnapshot(f, 9);
                string compatibilidade = DecodificarSnapshot(f, 12);
                string coordenacao = DecodificarSnapshot(f, 13);
                bool idrHabilitado = f[14] == "1";
                double idrIn = LerDoubleSnapshot(f, 15);
                double idrSens = LerDoubleSnapshot(f, 16);
                string compatIdr = DecodificarSnapshot(f, 17);

                List<string> criticos = new List<string>();
                List<string> atencoes = new List<string>();
                List<string> informativos = new List<string>();
                // Texts are compared in normalised form, while alerts quote the original text.
                string deps = NormalizarTextoCheck(compatibilidade);
                string dcoord = NormalizarTextoCheck(coordenacao);
                string dci = NormalizarTextoCheck(compatIdr);

                if (habilitado)
                {
                    if (uc <= 0.0 || inSel <= 0.0 || imax <= 0.0)
                        criticos.Add("DPS habilitado com Uc, In ou Imax inválido/incompleto.");

                    // The branches are tested in order and only the first match fires. So a text
                    // with both a failure word and "verificar" is critical, and one with
                    // "confirmar" and "pendente" is informative.
                    if (deps.Contains("incompativel") || deps.Contains("nao conforme") || deps.Contains("insuficiente"))
                        criticos.Add("Compatibilidade do DPS: " + compatibilidade + ".");
                    else if (deps.Contains("nao comprov") || deps.Contains("confirmar") || deps.Contains("nao avaliad"))
                        informativos.Add("Compatibilidade do DPS: " + compatibilidade + ".");
                    else if (deps.Contains("pendente") || deps.Contains("verificar"))
                        atencoes.Add("Compatibilidade do DPS: " + compatibilidade + ".");

                    // Coordination that does not apply for lack of an upstream device becomes a
                    // fixed informative note instead of being graded.
                    if (CoordenacaoDpsNaoAplicavelSemMontante(coordenacao))
                        informativos.Add(TextoCoordenacaoDpsSemMontante());
                    else if (dcoord.Contains("incompativel") || dcoord.Contains("nao conforme") ||
                        dcoord.Contains("insuficiente"))
                        criticos.Add("Coordenação do DPS: " + coordenacao + ".");
                    else if (dcoord.Contains("nao comprov") || dcoord.Contains("confirmar") ||
                        dcoord.Contains("nao avaliad"))
                        informativos.Add("Coordenação do DPS: " + coordenacao + ".");
                    else if (dcoord.Contains("pendente") || dcoord.Contains("verificar"))
                        atencoes.Add("Coordenação do DPS: " + coordenacao + ".");
                }

                // The IDR is checked whether or not the DPS is enabled, and its compatibility text
                // can only add critical messages.
                if (idrHabilitado)
                {
                    if (idrIn <= 0.0 || idrSens <= 0.0)
                        criticos.Add("IDR principal habilitado com corrente ou sensibilidade inválida.");
                    if (dci.Contains("incompativel") || dci.Contains("nao conforme") || dci.Contains("insuficiente"))
                        criticos.Add("Compatibilidade do IDR: " + compatIdr + ".");
                }

                // An alert appears when any list is non-empty, and its severity is the highest
                // level present.
                if (criticos.Count == 0 && atencoes.Count == 0 && informativos.Count == 0)
                    return;

                // The description starts with the DPS type alone, or type and model joined by a
                // slash, when that text is not blank.
                string texto = string.IsNullOrWhiteSpace(modelo) ? tipo : tipo + " / " + modelo;

                resultado.Alertas.Add(new CheckCircuitacaoAlerta
                {
                    Severidade = criticos.Count > 0 ? "Crítico" : atencoes.Count > 0 ? "Atenção" : "Informativo",
                    Tipo = "Dimensionamento - proteção do painel",
                    Elemento = string.IsNullOrWhiteSpace(painel) ? "Painel" : painel,
                    ElementIdValue = 0,
                    Descricao = (string.IsNullOrWhiteSpace(texto) ? "" : "DPS: " + texto + ". ") +
                        string.Join(" ", criticos.Concat(atencoes).Concat(informativos).Distinct())
                });
            }
            catch { }
        }

        /// <summary>
        /// Expects the tagged layout with at least 7 fields: scheme in 1, RA, IΔn and UL in 3–5,
        /// status in 6 and an optional PEN separation point in 7. Unlike the module path it matches
        /// only the normalised status, so critical means "nao conforme" alone.
        /// </summary>
        private static void VerificarRegistroAterramentoSnapshot(string[] f, CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (f == null || f.Length < 7 || resultado == null)
                    return;

                string tipoEsquema = DecodificarSnapshot(f, 1);
                double ra = LerDoubleSnapshot(f, 3);
                double idelta = LerDoubleSnapshot(f, 4);
                double ul = LerDoubleSnapshot(f, 5);
                string status = DecodificarSnapshot(f, 6);
                string pontoPen = f.Length > 7 ? DecodificarSnapshot(f, 7) : string.Empty;
                bool pendenciaTnCs = string.Equals(tipoEsquema, "TN-C-S", StringComparison.OrdinalIgnoreCase) &&
                                      string.IsNullOrWhiteSpace(pontoPen);
                string ds = NormalizarTextoCheck(status);

                // Calls the two-argument form, with no warning text; a true result drops the
                // record without an alert.
                if (PendenciaTtIncompativelComEsquemaTn(tipoEsquema, status))
                    return;

                bool pendencia = ds.Contains("nao conforme") || ds.Contains("analise especifica") ||
                                 ds.Contains("pendente") || ds.Contains("verificar") || pendenciaTnCs;
                if (!pendencia)
                    return;

                // Example: TN-C-S with status "Pendente" and no PEN point gives the
                // PEN-not-defined sentence followed by "Pendente.". A TT scheme ends with the RA,
                // IΔn and UL values instead of the plain full stop.
                resultado.Alertas.Add(new CheckCircuitacaoAlerta
                {
                    Severidade = ds.Contains("nao conforme") ? "Crítico" : "Atenção",
                    Tipo = "Dimensionamento - aterramento",
                    Elemento = "Sistema de aterramento " + (string.IsNullOrWhiteSpace(tipoEsquema) ? "não definido" : tipoEsquema),
                    ElementIdValue = 0,
                    Descricao = (pendenciaTnCs
                        ? "TN-C-S configurado, mas o ponto onde o PEN é separado em N + PE não foi definido. "
                        : string.Empty) +
                        status +
                        (!string.IsNullOrWhiteSpace(pontoPen) ? ". Ponto de separação PEN: " + pontoPen : string.Empty) +
                        (string.Equals(tipoEsquema, "TT", StringComparison.OrdinalIgnoreCase)
                            ? ". RA=" + FormatarNumeroCheck(ra) + " Ω; IΔn=" + FormatarNumeroCheck(idelta) + " mA; UL=" + FormatarNumeroCheck(ul) + " V."
                            : ".")
                });
            }
            catch { }
        }

        /// <summary>
        /// Builds an alert label from the non-blank parts joined by an em dash, dropping the name
        /// when it exactly equals a part already added. Example: blank type, panel "QD1", number
        /// "3" and name "Iluminação" give "QD1 — Circuito 3 — Iluminação". With no parts the label
        /// is "Dimensionamento salvo".
        /// </summary>
        private static string MontarNomeSnapshotDimensionamento(
            string tipo,
            string painel,
            string numero,
            string nome)
        {
            List<string> partes = new List<string>();

            if (!string.IsNullOrWhiteSpace(tipo))
                partes.Add(tipo);

            if (!string.IsNullOrWhiteSpace(painel))
                partes.Add(painel);

            if (!string.IsNullOrWhiteSpace(numero))
                partes.Add("Circuito " + numero);

            if (!string.IsNullOrWhiteSpace(nome) && !partes.Contains(nome))
                partes.Add(nome);

            if (partes.Count == 0)
                return "Dimensionamento salvo";

            return string.Join(" — ", partes);
        }

        /// <summary>
        /// Text columns are percent-encoded so that tabs and line breaks inside values survive the
        /// tab-and-line format; Uri.UnescapeDataString reverses this. An out-of-range index or a
        /// decoding exception gives an empty string.
        /// </summary>
        private static string DecodificarSnapshot(string[] f, int i)
        {
            try
            {
                if (f == null || i < 0 || i >= f.Length)
                    return string.Empty;

                return Uri.UnescapeDataString(f[i] ?? string.Empty);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Parses with invariant culture, so "2.5" reads as 2.5 on any machine while "2,5" fails. A
        /// failed parse or a missing column leaves 0, which the checks treat as no value.
        /// </summary>
        private static double LerDoubleSnapshot(string[] f, int i)
        {
            double v = 0.0;
            if (f != null && i >= 0 && i < f.Length)
                double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v);
            return v;
        }

        /// <summary>
        /// Follows the same rules for integers; text with decimals or beyond long range gives 0.
        /// </summary>
        private static long LerLongSnapshot(string[] f, int i)
        {
            long v = 0;
            if (f != null && i >= 0 && i < f.Length)
                long.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
            return v;
        }

        /// <summary>
        /// Reads the sizing snapshot saved on one circuit element as one tab-separated line with
        /// the header in column 0. Returns null on fewer than 9 columns, another header, any
        /// exception, or when neither adopted breaker (column 7) nor adopted section (column 8) is
        /// positive.
        /// </summary>
        private static DadosDimensionamentoSalvoCheck LerDimensionamentoSalvoCheck(Element circuito)
        {
            try
            {
                if (circuito == null) return null;

                Schema schema = Schema.Lookup(SchemaDimensionamentoSalvoGuid);
                Field field = schema != null ? schema.GetField("DadosTipoCabo") : null;
                if (schema == null || field == null)
                    return null;

                Entity entity = circuito.GetEntity(schema);
                if (!entity.IsValid())
                    return null;

                string data = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(data))
                    return null;

                string[] partes = data.Split('\t');
                if (partes.Length < 9 || !string.Equals(partes[0], "BELRAVEL_CABO_V1", StringComparison.OrdinalIgnoreCase))
                    return null;

                double disjuntorAdotado = 0.0;
                double secaoAdotada = 0.0;
                double.TryParse(partes[7], NumberStyles.Float, CultureInfo.InvariantCulture, out disjuntorAdotado);
                double.TryParse(partes[8], NumberStyles.Float, CultureInfo.InvariantCulture, out secaoAdotada);

                if (disjuntorAdotado <= 0.0 && secaoAdotada <= 0.0)
                    return null;

                // Columns after 8 are optional and missing ones read as 0, so shorter records
                // still produce an object.
                double correnteProjeto = LerCampoDoubleCheck(partes, 14);
                double disjuntorSugerido = LerCampoDoubleCheck(partes, 15);
                double secaoCalculada = LerCampoDoubleCheck(partes, 16);
                double secaoFinal = LerCampoDoubleCheck(partes, 17);
                double tensaoSnapshot = LerCampoDoubleCheck(partes, 23);
                // Poles are stored as a number and rounded, so "3.0" becomes 3.
                int polosSnapshot = (int)Math.Round(LerCampoDoubleCheck(partes, 24));
                double quedaTrecho = LerCampoDoubleCheck(partes, 25);
                double quedaAcumulada = LerCampoDoubleCheck(partes, 26);
                double limiteTrecho = LerCampoDoubleCheck(partes, 27);
                double limiteAcumulada = LerCampoDoubleCheck(partes, 28);

                // Text columns 18–22 are only trimmed, not percent-decoded. Column 16 fills
                // SecaoSugeridaMm2 and column 17 SecaoFinalMm2. PossuiSnapshotCompleto marks
                // records with all 29 columns.
                return new DadosDimensionamentoSalvoCheck
                {
                    DisjuntorAdotadoA = disjuntorAdotado,
                    SecaoAdotadaMm2 = secaoAdotada,
                    CorrenteProjetoA = correnteProjeto,
                    DisjuntorSugeridoA = disjuntorSugerido,
                    SecaoSugeridaMm2 = secaoCalculada,
                    SecaoFinalMm2 = secaoFinal,
                    StatusDimensionamento = LerCampoTextoCheck(partes, 18),
                    TipoCircuito = LerCampoTextoCheck(partes, 19),
                    Painel = LerCampoTextoCheck(partes, 20),
                    Numero = LerCampoTextoCheck(partes, 21),
                    Nome = LerCampoTextoCheck(partes, 22),
                    TensaoV = tensaoSnapshot,
                    Polos = polosSnapshot,
                    QuedaTrechoPercentual = quedaTrecho,
                    QuedaAcumuladaPercentual = quedaAcumulada,
                    LimiteQuedaTrechoPercentual = limiteTrecho,
                    LimiteQuedaGlobalPercentual = limiteAcumulada,
                    PossuiSnapshotCompleto = partes.Length >= 29
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Follows the same invariant-culture rules as LerDoubleSnapshot: a missing column, failed
        /// parse or exception gives 0.
        /// </summary>
        private static double LerCampoDoubleCheck(string[] campos, int indice)
        {
            try
            {
                if (campos == null || indice < 0 || indice >= campos.Length) return 0.0;
                double valor;
                return double.TryParse(campos[indice], NumberStyles.Float, CultureInfo.InvariantCulture, out valor) ? valor : 0.0;
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Trims the column; a null array, bad index or null entry gives an empty string.
        /// </summary>
        private static string LerCampoTextoCheck(string[] campos, int indice)
        {
            try
            {
                return campos != null && indice >= 0 && indice < campos.Length ? (campos[indice] ?? string.Empty).Trim() : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Reads the short-circuit snapshot from a circuit by a fixed schema GUID and field name.
        /// Column 0 must name version 3, 4 or 5, with at least 22, 32 or 34 columns respectively.
        /// Otherwise, or on any exception, the result is null.
        /// </summary>
        private static DadosCurtoCheck LerDadosCurtoCheck(Element circuito)
        {
            try
            {
                Schema schema = Schema.Lookup(new Guid("87B1EB93-F2CB-48D8-BC9C-FDD9B2465D45"));
                Field field = schema != null ? schema.GetField("DadosCurtoCircuito") : null;
                if (schema == null || field == null || circuito == null)
                    return null;

                Entity entity = circuito.GetEntity(schema);
                if (!entity.IsValid())
                    return null;

                string data = entity.Get<string>(field);
                // Null data becomes an empty string, which splits into one empty field and fails
                // every version test.
                string[] f = (data ?? string.Empty).Split('\t');
                bool compactaV3 = f.Length >= 22 && string.Equals(f[0], "BELRAVEL_CURTO_CIRCUITO_V3", StringComparison.OrdinalIgnoreCase);
                bool compactaV4 = f.Length >= 32 && string.Equals(f[0], "BELRAVEL_CURTO_CIRCUITO_V4", StringComparison.OrdinalIgnoreCase);
                bool compactaV5 = f.Length >= 34 && string.Equals(f[0], "BELRAVEL_CURTO_CIRCUITO_V5", StringComparison.OrdinalIgnoreCase);
                if (!compactaV3 && !compactaV4 && !compactaV5)
                    return null;

                // Values come from fixed columns shared by all three versions: IccMaximaKa and
                // IccMinimaKa from 11 and 12, CapacidadeInterrupcaoKa from 15, DisjuntorA from 17
                // and CorrenteAtuacaoMagneticaA from 19. The Ff, Fn and Fpe maximum and minimum
                // pairs come from 22 to 27.
                return new DadosCurtoCheck
                {
                    IccMaximaKa = NumeroInvarianteCheck(f, 11),
                    IccMinimaKa = NumeroInvarianteCheck(f, 12),
                    CapacidadeInterrupcaoKa = NumeroInvarianteCheck(f, 15),
                    DisjuntorA = NumeroInvarianteCheck(f, 17),
                    CorrenteAtuacaoMagneticaA = NumeroInvarianteCheck(f, 19),
                    IccMaximaFfKa = NumeroInvarianteCheck(f, 22),
                    IccMinimaFfKa = NumeroInvarianteCheck(f, 23),
                    IccMaximaFnKa = NumeroInvarianteCheck(f, 24),
                    IccMinimaFnKa = NumeroInvarianteCheck(f, 25),
                    IccMaximaFpeKa = NumeroInvarianteCheck(f, 26),
                    IccMinimaFpeKa = NumeroInvarianteCheck(f, 27)
                };
            }
            catch { return null; }
        }
    }
}
