/*
 * Reads tab-separated check snapshots stored as strings in extensible storage on the project
 * information (demand, DPS and grounding) and turns their data rows into entries in the alert list
 * of a CheckEletricoResultado. It also holds readers for per-circuit stored records (saved cable
 * sizing, short circuit, selectivity), a numeric parameter reader and small data holders. Text
 * cells pass through DecodificarSnapshot and numbers through invariant-culture parsing, so
 * malformed cells become empty strings or 0 rather than exceptions. Almost every reader swallows
 * exceptions and returns an empty string, 0 or null, so callers must treat those values as "no
 * data".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCheckEletrico : IExternalCommand
    {
        /// <summary>
        /// Returns true when at least one of the three project modules holds non-blank text, even
        /// if none of its rows produces an alert. It processes demand, then DPS, then grounding,
        /// each in its own try block. A failure in one module does not stop the others, but an
        /// exception in the middle of a module's loop drops that module's remaining rows.
        /// </summary>
        private static bool VerificarSnapshotsModularesIndependentes(Document doc, CheckEletricoResultado resultado)
        {
            bool encontrado = false;

            // A null document, project information or result gives false at once, before any
            // storage is read.
            if (doc == null || doc.ProjectInformation == null || resultado == null)
            {
                return false;
            }

            try
            {
                // An empty string here means the schema, field or entity is missing or could not
                // be read; LerModuloCheck returns empty in every such case.
                string dadosDemanda = LerModuloCheck(doc, SchemaDemandaCheckGuid);
                if (!string.IsNullOrWhiteSpace(dadosDemanda))
                {
                    encontrado = true;
                    // Lines are split on CR and LF, and RemoveEmptyEntries drops the blank entries
                    // that CRLF endings and empty lines would produce. Skip(1) discards the first
                    // line as a header.
                    foreach (string linha in dadosDemanda
                        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Skip(1))
                    {
                        string[] campos = linha.Split('\t');
                        // Rows with fewer than 10 cells are ignored without any alert.
                        if (campos.Length >= 10)
                        {
                            // VerificarRegistroDemandaSnapshot expects a marker in cell 0 and its
                            // data in cells 1 to 10, so the row is shifted right by one. For
                            // example, module cell 3 is read there as f[4], the calculated VA.
                            // Cells past the tenth are dropped.
                            string[] campos11 = new string[11];
                            campos11[0] = "DEMANDA";
                            Array.Copy(campos, 0, campos11, 1, Math.Min(campos.Length, 10));
                            VerificarRegistroDemandaSnapshot(campos11, resultado);
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                string dadosDps = LerModuloCheck(doc, SchemaDpsCheckGuid);
                if (!string.IsNullOrWhiteSpace(dadosDps))
                {
                    encontrado = true;
                    foreach (string linha in dadosDps
                        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Skip(1))
                    {
                        string[] campos = linha.Split('\t');
                        // The row needs at least 18 cells, although only cells 0 to 13 are read in
                        // this loop.
                        if (campos.Length >= 18)
                        {
                            string painel = DecodificarSnapshot(campos, 0);
                            // Only the exact text "1" enables the DPS. Any other value skips every
                            // check below, so no alert is raised for that row.
                            bool ativo = campos[1] == "1";
                            string tipoElemento = DecodificarSnapshot(campos, 2);
                            double ue = LerDoubleSnapshot(campos, 3);
                            double inKa = LerDoubleSnapshot(campos, 4);
                            double imaxKa = LerDoubleSnapshot(campos, 5);
                            string tipoSugerido = DecodificarSnapshot(campos, 6);
                            double ueSugerida = LerDoubleSnapshot(campos, 7);
                            double inSugeridaKa = LerDoubleSnapshot(campos, 8);
                            double imaxSugeridaKa = LerDoubleSnapshot(campos, 9);
                            string fabricante = DecodificarSnapshot(campos, 10);
                            string modelo = DecodificarSnapshot(campos, 11);
                            string classificacao = DecodificarSnapshot(campos, 12);
                            string coordenacao = DecodificarSnapshot(campos, 13);

                            List<string> problemas = new List<string>();
                            List<string> observacoes = new List<string>();
                            if (ativo)
                            {
                                // Values that are missing or fail to parse come back as 0 from
                                // LerDoubleSnapshot, so blank cells also count as invalid here.
                                if (ue <= 0 || inKa <= 0 || imaxKa <= 0)
                                {
                                    problemas.Add("DPS habilitado com Uc, In ou Imax inválido.");
                                }
                                // The 0.0001 kA margin keeps equal values from being flagged. With
                                // In = 20 and a suggested value of 20, 20.0001 < 20 is false and
                                // no problem is added. With In = 15, the problem is added. A
                                // suggested value of 0 disables the check.
                                if (inSugeridaKa > 0 && inKa + 0.0001 < inSugeridaKa)
                                {
                                    problemas.Add("In adotado " + inKa.ToString("0.##") + " kA inferior ao sugerido " + inSugeridaKa.ToString("0.##") + " kA.");
                                }
                                if (imaxSugeridaKa > 0 && imaxKa + 0.0001 < imaxSugeridaKa)
                                {
                                    problemas.Add("Imax adotado " + imaxKa.ToString("0.##") + " kA inferior ao sugerido " + imaxSugeridaKa.ToString("0.##") + " kA.");
                                }
                                // A lower Uc, or a different type (next check), only adds an
                                // observation, which leads to the milder severity below.
                                if (ueSugerida > 0 && ue + 0.0001 < ueSugerida)
                                {
                                    observacoes.Add("Uc adotado inferior ao valor do modelo sugerido.");
                                }
                                // The type comparison is case-insensitive and is skipped when
                                // either side is blank.
                                if (!string.IsNullOrWhiteSpace(tipoSugerido) && !string.IsNullOrWhiteSpace(tipoElemento)
                                    && !tipoElemento.Equals(tipoSugerido, StringComparison.OrdinalIgnoreCase))
                                {
                                    observacoes.Add("Tipo adotado " + tipoElemento + " diferente do sugerido " + tipoSugerido + ".");
                                }
                                if (TextoIndicaNaoOk(classificacao))
                                {
                                    problemas.Add("Compatibilidade do DPS: " + classificacao + ".");
                                }
                                // When CoordenacaoDpsNaoAplicavelSemMontante reports the
                                // coordination as not applicable, its text is not checked at all.
                                if (!CoordenacaoDpsNaoAplicavelSemMontante(coordenacao) && TextoIndicaNaoOk(coordenacao))
                                {
                                    problemas.Add("Coordenação do DPS: " + coordenacao + ".");
                                }
                            }

                            // Severity is "Crítico" when any problem exists and "Atenção" when
                            // only observations exist. Problems come before observations in the
                            // description. The numbers in the messages are formatted with the
                            // current culture, because ToString is given no culture.
                            if (problemas.Count > 0 || observacoes.Count > 0)
                            {
                                // ElementIdValue is 0 because the alert points at a panel name
                                // taken from the snapshot, not at a model element.
                                resultado.Alertas.Add(new CheckEletricoAlerta
                                {
                                    Severidade = problemas.Count > 0 ? "Crítico" : "Atenção",
                                    Tipo = "Dimensionamento - DPS incompatível",
                                    Elemento = string.IsNullOrWhiteSpace(painel) ? "Painel" : painel,
                                    ElementIdValue = 0,
                                    Descricao = (string.IsNullOrWhiteSpace(fabricante + modelo) ? "" : "Modelo sugerido: " + (fabricante + " " + modelo).Trim() + ". ")
                                        + string.Join(" ", problemas.Concat(observacoes))
                                });
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                string dadosAterramento = LerModuloCheck(doc, SchemaAterramentoCheckGuid);
                if (!string.IsNullOrWhiteSpace(dadosAterramento))
                {
                    encontrado = true;
                    foreach (string linha in dadosAterramento
                        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Skip(1))
                    {
                        string[] campos = linha.Split('\t');
                        // Grounding rows need 6 cells. Cell 1 is never read. Cells 6 (observation)
                        // and 7 (PEN separation point) are optional.
                        if (campos.Length >= 6)
                        {
                            string sistema = DecodificarSnapshot(campos, 0);
                            double ra = LerDoubleSnapshot(campos, 2);
                            double idn = LerDoubleSnapshot(campos, 3);
                            double ul = LerDoubleSnapshot(campos, 4);
                            string status = DecodificarSnapshot(campos, 5);
                            string observacao = campos.Length > 6 ? DecodificarSnapshot(campos, 6) : string.Empty;
                            string pontoSeparacao = campos.Length > 7 ? DecodificarSnapshot(campos, 7) : string.Empty;
                            // A TN-C-S system whose separation point is blank raises an alert even
                            // if its status text looks fine.
                            bool pendenteTnSemPonto = string.Equals(sistema, "TN-C-S", StringComparison.OrdinalIgnoreCase)
                                && string.IsNullOrWhiteSpace(pontoSeparacao);
                            // Rows for which PendenciaTtIncompativelComEsquemaTn returns true,
                            // given the status and the observation, are skipped entirely with no
                            // alert.
                            if (PendenciaTtIncompativelComEsquemaTn(sistema, new[] { status, observacao }))
                            {
                                continue;
                            }
                            // The status triggers an alert when TextoIndicaNaoOk matches or when
                            // it contains one of the pending phrases, checked case-insensitively.
                            // Only a TextoIndicaNaoOk match makes the alert "Crítico".
                            if (TextoIndicaNaoOk(status)
                                || status.IndexOf("ANÁLISE ESPECÍFICA", StringComparison.OrdinalIgnoreCase) >= 0
                                || status.IndexOf("VERIFICAR", StringComparison.OrdinalIgnoreCase) >= 0
                                || status.IndexOf("PENDENTE", StringComparison.OrdinalIgnoreCase) >= 0
                                || pendenteTnSemPonto)
                            {
                                bool problema = TextoIndicaNaoOk(status);
                                // RA, IDR and UL are appended only for a TT system; sistema is
                                // never null because DecodificarSnapshot returns empty instead.
                                resultado.Alertas.Add(new CheckEletricoAlerta
                                {
                                    Severidade = problema ? "Crítico" : "Atenção",
                                    Tipo = "Dimensionamento - aterramento",
                                    Elemento = string.IsNullOrWhiteSpace(sistema) ? "Projeto" : "Esquema " + sistema,
                                    ElementIdValue = 0,
                                    Descricao = (pendenteTnSemPonto ? "TN-C-S configurado, mas o ponto onde o PEN é separado em N + PE não foi definido. " : string.Empty)
                                        + status
                                        + (!string.IsNullOrWhiteSpace(pontoSeparacao) ? " Ponto de separação PEN: " + pontoSeparacao + "." : string.Empty)
                                        + (sistema.Equals("TT", StringComparison.OrdinalIgnoreCase)
                                            ? " RA=" + ra.ToString("0.###") + " Ω; IDR=" + idn.ToString("0.###") + " mA; UL=" + ul.ToString("0.###") + " V."
                                            : "")
                                        + (string.IsNullOrWhiteSpace(observacao) ? string.Empty : " " + observacao + ".")
                                });
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return encontrado;
        }

        /// <summary>
        /// Returns true when the trimmed, invariant-uppercased text contains one of the listed
        /// fragments, accented or unaccented. For example, "Incompatível" becomes "INCOMPATÍVEL"
        /// and matches "INCOMPAT". Blank or null text always gives false.
        /// </summary>
        private static bool TextoIndicaNaoOk(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return false;
            }
            string normalizado = texto.Trim().ToUpperInvariant();
            return normalizado.Contains("NÃO OK")
                || normalizado.Contains("NAO OK")
                || normalizado.Contains("NÃO CONFORME")
                || normalizado.Contains("NAO CONFORME")
                || normalizado.Contains("INCOMPAT")
                || normalizado.Contains("INSUFICIENT")
                || normalizado.Contains("REPROV");
        }

        /// <summary>
        /// Returns the module text stored in the CampoModuloCheck field of the schema identified by
        /// guid, on the project information. Schema.Lookup gives null when that schema is not in
        /// memory, and IsValid is false when no entity is attached. In these cases, and on any
        /// exception, it returns an empty string, and a stored null also becomes empty.
        /// </summary>
        private static string LerModuloCheck(Document doc, Guid guid)
        {
            try
            {
                Schema schema = Schema.Lookup(guid);
                if (schema == null || doc == null || doc.ProjectInformation == null)
                {
                    return string.Empty;
                }
                Field field = schema.GetField(CampoModuloCheck);
                if (field == null)
                {
                    return string.Empty;
                }
                Entity entity = doc.ProjectInformation.GetEntity(schema);
                return entity.IsValid() ? entity.Get<string>(field) ?? string.Empty : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Expects the shifted 11-cell layout built in VerificarSnapshotsModularesIndependentes.
        /// Cell 0 is a marker and cell 3 is not read. It adds at most one "Atenção" alert that
        /// lists every divergence found.
        /// </summary>
        private static void VerificarRegistroDemandaSnapshot(string[] f, CheckEletricoResultado resultado)
        {
            try
            {
                if (f == null || f.Length < 11 || resultado == null) return;
                string identificacao = DecodificarSnapshot(f, 1);
                string nome = DecodificarSnapshot(f, 2);
                double vaCalculado = LerDoubleSnapshot(f, 4);
                double vaAdotado = LerDoubleSnapshot(f, 5);
                double fpCalculado = LerDoubleSnapshot(f, 6);
                double fpAdotado = LerDoubleSnapshot(f, 7);
                string criterio = DecodificarSnapshot(f, 8);
                string origem = DecodificarSnapshot(f, 9);
                bool ajustadoManualmente = string.Equals(f[10], "1", StringComparison.OrdinalIgnoreCase);

                List<string> divergencias = new List<string>();
                // The factor tolerance is absolute. Adopted 0.705 against calculated 0.70 differs
                // by 0.005, which is not greater than the tolerance, so it is accepted; 0.71 is
                // flagged.
                const double toleranciaFator = 0.005;
                // The power tolerance is the larger of 10 VA and 0.5 % of the calculated VA. With
                // 10000 VA calculated the tolerance is 50: adopted 10040 passes and 10060 is
                // flagged. With 1000 VA the tolerance is the 10 VA floor.
                double toleranciaPotencia = Math.Max(10, Math.Abs(vaCalculado) * 0.005);
                // The comparisons run only for a non-blank criterion whose normalized text lacks
                // "manual". A calculated value of 0 also disables its own comparison.
                bool regraAutomatica = !string.IsNullOrWhiteSpace(criterio)
                    && !NormalizarTextoCheck(criterio).Contains("manual");

                if (regraAutomatica && fpCalculado > 0 && Math.Abs(fpAdotado - fpCalculado) > toleranciaFator)
                {
                    divergencias.Add("Fator de demanda adotado " + FormatarNumeroCheck(fpAdotado)
                        + " difere do fator calculado " + FormatarNumeroCheck(fpCalculado)
                        + " pela regra '" + criterio + "'.");
                }

                if (regraAutomatica && vaCalculado > 0 && Math.Abs(vaAdotado - vaCalculado) > toleranciaPotencia)
                {
                    divergencias.Add("Potência demandada adotada " + FormatarNumeroCheck(vaAdotado)
                        + " VA difere da calculada " + FormatarNumeroCheck(vaCalculado) + " VA.");
                }

                // The manual flag adds its messages even when both values match. The automatic
                // criterion is then repeated for reference.
                if (ajustadoManualmente)
                {
                    divergencias.Add("A demanda foi alterada manualmente pelo projetista.");
                    if (regraAutomatica)
                    {
                        divergencias.Add("A referência automática registrada foi: " + criterio + ".");
                    }
                }

                // With no divergence no alert is added. Otherwise "Origem registrada" is always
                // appended, even when the origin is blank.
                if (divergencias.Count == 0) return;
                resultado.Alertas.Add(new CheckEletricoAlerta
                {
                    Severidade = "Atenção",
                    Tipo = "Dimensionamento - demanda alterada",
                    Elemento = string.IsNullOrWhiteSpace(identificacao) ? "Alimentador" : identificacao + (string.IsNullOrWhiteSpace(nome) ? "" : " — " + nome),
                    ElementIdValue = 0,
                    Descricao = string.Join(" ", divergencias) + " Origem registrada: " + origem + "."
                });
            }
            catch { }
        }

        /// <summary>
        /// Uses the same marker-in-cell-0 layout as the demand reader, so each cell sits one
        /// position later than in the module row, and at least 18 cells are required. Each text is
        /// placed in at most one tier: problem, then not proven, then pending, in that order of
        /// precedence.
        /// </summary>
        private static void VerificarRegistroDpsSnapshot(string[] f, CheckEletricoResultado resultado)
        {
            try
            {
                if (f == null || f.Length < 18 || resultado == null) return;
                string painel = DecodificarSnapshot(f, 1);
                bool ativo = f[2] == "1";
                string tipoElemento = DecodificarSnapshot(f, 3);
                double ue = LerDoubleSnapshot(f, 4);
                double inKa = LerDoubleSnapshot(f, 5);
                double imaxKa = LerDoubleSnapshot(f, 6);
                string modelo = DecodificarSnapshot(f, 9);
                string classificacao = DecodificarSnapshot(f, 12);
                string coordenacao = DecodificarSnapshot(f, 13);
                bool idrAtivo = f[14] == "1";
                double idrA = LerDoubleSnapshot(f, 15);
                double idrIdn = LerDoubleSnapshot(f, 16);
                string compatibilidadeIdr = DecodificarSnapshot(f, 17);

                List<string> problemas = new List<string>();
                List<string> pendentes = new List<string>();
                List<string> naoComprovados = new List<string>();
                // The literals matched below are lower-case and unaccented, and they are compared
                // against these normalized strings.
                string classificacaoNormalizada = NormalizarTextoCheck(classificacao);
                string coordenacaoNormalizada = NormalizarTextoCheck(coordenacao);
                string compatibilidadeIdrNormalizada = NormalizarTextoCheck(compatibilidadeIdr);
                if (ativo)
                {
                    if (ue <= 0 || inKa <= 0 || imaxKa <= 0)
                    {
                        problemas.Add("DPS habilitado com Uc, In ou Imax inválido/incompleto.");
                    }
                    if (classificacaoNormalizada.Contains("incompativel") || classificacaoNormalizada.Contains("nao conforme") || classificacaoNormalizada.Contains("insuficiente"))
                    {
                        problemas.Add("Compatibilidade do DPS: " + classificacao + ".");
                    }
                    else if (classificacaoNormalizada.Contains("nao comprov") || classificacaoNormalizada.Contains("confirmar") || classificacaoNormalizada.Contains("nao avaliad"))
                    {
                        naoComprovados.Add("Compatibilidade do DPS: " + classificacao + ".");
                    }
                    else if (classificacaoNormalizada.Contains("pendente") || classificacaoNormalizada.Contains("verificar"))
                    {
                        pendentes.Add("Compatibilidade do DPS: " + classificacao + ".");
                    }
                    // When coordination is not applicable, TextoCoordenacaoDpsSemMontante supplies
                    // a fixed text in the not-proven tier instead of the stored coordination text.
                    if (CoordenacaoDpsNaoAplicavelSemMontante(coordenacao))
                    {
                        naoComprovados.Add(TextoCoordenacaoDpsSemMontante());
                    }
                    else if (coordenacaoNormalizada.Contains("incompativel") || coordenacaoNormalizada.Contains("nao conforme") || coordenacaoNormalizada.Contains("insuficiente"))
                    {
                        problemas.Add("Coordenação do DPS: " + coordenacao + ".");
                    }
                    else if (coordenacaoNormalizada.Contains("nao comprov") || coordenacaoNormalizada.Contains("confirmar") || coordenacaoNormalizada.Contains("nao avaliad"))
                    {
                        naoComprovados.Add("Coordenação do DPS: " + coordenacao + ".");
                    }
                    else if (coordenacaoNormalizada.Contains("pendente") || coordenacaoNormalizada.Contains("verificar"))
                    {
                        pendentes.Add("Coordenação do DPS: " + coordenacao + ".");
                    }
                }

                // The IDR checks run whether or not the DPS is enabled. Zero or unparsable current
                // or sensitivity counts as invalid.
                if (idrAtivo)
                {
                    if (idrA <= 0 || idrIdn <= 0)
                    {
                        problemas.Add("IDR principal habilitado com corrente ou sensibilidade inválida.");
                    }
                    if (compatibilidadeIdrNormalizada.Contains("incompativel") || compatibilidadeIdrNormalizada.Contains("nao conforme") || compatibilidadeIdrNormalizada.Contains("insuficiente"))
                    {
                        problemas.Add("Compatibilidade do IDR: " + compatibilidadeIdr + ".");
                    }
                }

                // Severity is "Crítico" if any problem exists, otherwise "Atenção" if anything is
                // pending, otherwise "Informativo" for only not-proven items. Distinct removes
                // repeated messages before they are joined.
                if (problemas.Count == 0 && pendentes.Count == 0 && naoComprovados.Count == 0) return;
                string tipoModelo = string.IsNullOrWhiteSpace(modelo) ? tipoElemento : tipoElemento + " / " + modelo;
                resultado.Alertas.Add(new CheckEletricoAlerta
                {
                    Severidade = problemas.Count > 0 ? "Crítico" : pendentes.Count > 0 ? "Atenção" : "Informativo",
                    Tipo = "Dimensionamento - proteção do painel",
                    Elemento = string.IsNullOrWhiteSpace(painel) ? "Painel" : painel,
                    ElementIdValue = 0,
                    Descricao = (string.IsNullOrWhiteSpace(tipoModelo) ? "" : "DPS: " + tipoModelo + ". ")
                        + string.Join(" ", problemas.Concat(pendentes).Concat(naoComprovados).Distinct())
                });
            }
            catch { }
        }

        /// <summary>
        /// Needs at least 7 cells, with the system in cell 1 and the status in cell 6. Cell 2 is
        /// skipped, and cell 7 (the PEN separation point) is optional. Unlike the module path, it
        /// checks only normalized status phrases and leaves out any observation text.
        /// </summary>
        private static void VerificarRegistroAterramentoSnapshot(string[] f, CheckEletricoResultado resultado)
        {
            try
            {
                if (f == null || f.Length < 7 || resultado == null) return;
                string sistema = DecodificarSnapshot(f, 1);
                double ra = LerDoubleSnapshot(f, 3);
                double idn = LerDoubleSnapshot(f, 4);
                double ul = LerDoubleSnapshot(f, 5);
                string status = DecodificarSnapshot(f, 6);
                string pontoSeparacao = f.Length > 7 ? DecodificarSnapshot(f, 7) : string.Empty;
                string statusNormalizado = NormalizarTextoCheck(status);
                bool pendenteTnSemPonto = string.Equals(sistema, "TN-C-S", StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrWhiteSpace(pontoSeparacao);
                // Returns without an alert when PendenciaTtIncompativelComEsquemaTn returns true
                // for this status.
                if (PendenciaTtIncompativelComEsquemaTn(sistema, new[] { status }))
                {
                    return;
                }
                // Any status without one of these phrases, on a system other than a TN-C-S with a
                // blank point, produces nothing.
                if (!(statusNormalizado.Contains("nao conforme")
                    || statusNormalizado.Contains("analise especifica")
                    || statusNormalizado.Contains("pendente")
                    || statusNormalizado.Contains("verificar")
                    || pendenteTnSemPonto))
                {
                    return;
                }

                // Only "nao conforme" makes the alert "Crítico". The parts of the description are
                // joined so that a period always ends the last one, with the TT values formatted
                // through FormatarNumeroCheck.
                resultado.Alertas.Add(new CheckEletricoAlerta
                {
                    Severidade = statusNormalizado.Contains("nao conforme") ? "Crítico" : "Atenção",
                    Tipo = "Dimensionamento - aterramento",
                    Elemento = "Sistema de aterramento " + (string.IsNullOrWhiteSpace(sistema) ? "não definido" : sistema),
                    ElementIdValue = 0,
                    Descricao = (pendenteTnSemPonto ? "TN-C-S configurado, mas o ponto onde o PEN é separado em N + PE não foi definido. " : string.Empty)
                        + status
                        + (!string.IsNullOrWhiteSpace(pontoSeparacao)
                            ? ". Ponto de separação PEN: " + pontoSeparacao
                            : string.Empty)
                        + (string.Equals(sistema, "TT", StringComparison.OrdinalIgnoreCase)
                            ? ". RA=" + FormatarNumeroCheck(ra) + " Ω; IΔn=" + FormatarNumeroCheck(idn) + " mA; UL=" + FormatarNumeroCheck(ul) + " V."
                            : ".")
                });
            }
            catch { }
        }

        /// <summary>
        /// Joins the non-blank parts with an em dash, and prefixes the number with "Circuito". The
        /// name is skipped when it exactly equals an earlier part. For example, ("Alimentador",
        /// "QD1", "3", "QD1") gives "Alimentador — QD1 — Circuito 3". With every part blank it
        /// returns "Dimensionamento salvo".
        /// </summary>
        private static string MontarNomeSnapshotDimensionamento(string tipo, string painel, string numero, string nome)
        {
            List<string> partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(tipo)) partes.Add(tipo);
            if (!string.IsNullOrWhiteSpace(painel)) partes.Add(painel);
            if (!string.IsNullOrWhiteSpace(numero)) partes.Add("Circuito " + numero);
            if (!string.IsNullOrWhiteSpace(nome) && !partes.Contains(nome)) partes.Add(nome);
            return partes.Count > 0 ? string.Join(" — ", partes) : "Dimensionamento salvo";
        }

        /// <summary>
        /// Reverses %XX escaping in one cell. An index out of range, a null array or a decoding
        /// exception all give an empty string, never null.
        /// </summary>
        private static string DecodificarSnapshot(string[] f, int i) { try { return f != null && i >= 0 && i < f.Length ? Uri.UnescapeDataString(f[i] ?? string.Empty) : string.Empty; } catch { return string.Empty; } }
        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads as 1.5 whatever the user locale. A
        /// missing or unparsable cell gives 0, because TryParse sets v to 0 on failure.
        /// </summary>
        private static double LerDoubleSnapshot(string[] f, int i) { double v = 0; if (f != null && i >= 0 && i < f.Length) double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v); return v; }
        private static long LerLongSnapshot(string[] f, int i) { long v = 0; if (f != null && i >= 0 && i < f.Length) long.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v); return v; }
        /// <summary>
        /// Reads the saved cable sizing record from a circuit. It returns null unless the record
        /// has at least 9 cells, the expected version tag in cell 0, and a positive breaker (cell
        /// 7) or section (cell 8). Cells from 14 on are optional: when they are absent,
        /// LerCampoDoubleCheck gives 0 and LerCampoTextoCheck gives an empty string.
        /// PossuiSnapshotCompleto is true only with 29 or more cells.
        /// </summary>
        private static DadosDimensionamentoSalvoCheck LerDimensionamentoSalvoCheck(Element circuito)
        {
            try
            {
                if (circuito == null) return null;
                Schema schema = Schema.Lookup(SchemaDimensionamentoSalvoGuid);
                Field field = schema == null ? null : schema.GetField("DadosTipoCabo");
                if (schema == null || field == null) return null;
                Entity entity = circuito.GetEntity(schema);
                if (!entity.IsValid()) return null;
                string raw = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(raw)) return null;
                string[] f = raw.Split('\t');
                if (f.Length < 9 || !string.Equals(f[0], "BELRAVEL_CABO_V1", StringComparison.OrdinalIgnoreCase)) return null;
                double disj = 0, sec = 0;
                double.TryParse(f[7], NumberStyles.Float, CultureInfo.InvariantCulture, out disj);
                double.TryParse(f[8], NumberStyles.Float, CultureInfo.InvariantCulture, out sec);
                // Both adopted values at zero or below, or unparsable, mean that nothing usable
                // was saved.
                if (disj <= 0 && sec <= 0) return null;
                double correnteProjeto = LerCampoDoubleCheck(f, 14);
                double disjuntorSugerido = LerCampoDoubleCheck(f, 15);
                double secaoSugerida = LerCampoDoubleCheck(f, 16);
                double secaoInformada = LerCampoDoubleCheck(f, 17);
                double tensao = LerCampoDoubleCheck(f, 23);
                // Math.Round uses banker's rounding, so a stored 2.5 becomes 2 poles and 3.5
                // becomes 4.
                int polos = (int)Math.Round(LerCampoDoubleCheck(f, 24));
                double quedaTrecho = LerCampoDoubleCheck(f, 25);
                double quedaAcumulada = LerCampoDoubleCheck(f, 26);
                double limiteTrecho = LerCampoDoubleCheck(f, 27);
                double limiteGlobal = LerCampoDoubleCheck(f, 28);
                return new DadosDimensionamentoSalvoCheck
                {
                    DisjuntorAdotadoA = disj,
                    SecaoAdotadaMm2 = sec,
                    CorrenteProjetoA = correnteProjeto,
                    DisjuntorSugeridoA = disjuntorSugerido,
                    SecaoSugeridaMm2 = secaoSugerida,
                    SecaoFinalMm2 = secaoInformada,
                    StatusDimensionamento = LerCampoTextoCheck(f, 18),
                    TipoCircuito = LerCampoTextoCheck(f, 19),
                    Painel = LerCampoTextoCheck(f, 20),
                    Numero = LerCampoTextoCheck(f, 21),
                    Nome = LerCampoTextoCheck(f, 22),
                    TensaoV = tensao,
                    Polos = polos,
                    QuedaTrechoPercentual = quedaTrecho,
                    QuedaAcumuladaPercentual = quedaAcumulada,
                    LimiteQuedaTrechoPercentual = limiteTrecho,
                    LimiteQuedaGlobalPercentual = limiteGlobal,
                    PossuiSnapshotCompleto = f.Length >= 29
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Same result as NumeroInvarianteCheck: 0 for a null array, an index out of range or an
        /// invalid number, parsed with the invariant culture.
        /// </summary>
        private static double LerCampoDoubleCheck(string[] campos, int indice)
        {
            try
            {
                if (campos == null || indice < 0 || indice >= campos.Length) return 0;
                return double.TryParse(campos[indice], NumberStyles.Float, CultureInfo.InvariantCulture, out double valor) ? valor : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the raw cell trimmed, without percent-decoding, unlike DecodificarSnapshot.
        /// </summary>
        private static string LerCampoTextoCheck(string[] campos, int indice)
        {
            try
            {
                return campos != null && indice >= 0 && indice < campos.Length ? (campos[indice] ?? string.Empty).Trim() : string.Empty;
            }
            catch { return string.Empty; }
        }

        private sealed partial class DadosDimensionamentoSalvoCheck
        {
            /// <summary>
            /// Adopted breaker in amperes and adopted section in mm², taken from record cells 7 and
            /// 8. At least one of them is positive whenever LerDimensionamentoSalvoCheck returns an
            /// instance.
            /// </summary>
            public double DisjuntorAdotadoA { get; set; }
            public double SecaoAdotadaMm2 { get; set; }
            public double CorrenteProjetoA { get; set; }
            public double DisjuntorSugeridoA { get; set; }
            public double SecaoSugeridaMm2 { get; set; }
            public double SecaoFinalMm2 { get; set; }
            public string StatusDimensionamento { get; set; }
            public string TipoCircuito { get; set; }
            public string Painel { get; set; }
            public string Numero { get; set; }
            public string Nome { get; set; }
        }
        /// <summary>
        /// Identify the extensible storage schemas read here and elsewhere in the class.
        /// Schema.Lookup returns null for a schema not loaded in the session, and the readers then
        /// report no data.
        /// </summary>
        private static readonly Guid SchemaMemorialDimensionamentoAtualGuid = new Guid("1D6D3722-76EB-4848-946C-81ED128612AB");
        private static readonly Guid SchemaSnapshotDimensionamentoProjetoGuid = new Guid("B4E1C63A-9A5A-4B2A-93D8-1D1C5B72F641");
        private static readonly Guid SchemaDemandaCheckGuid = new Guid("0D6C0A92-4B93-4C8B-96F7-0A63F29AF101");
        private static readonly Guid SchemaDpsCheckGuid = new Guid("77A1B6EF-5FA5-4625-94C1-A6A3CB04D202");
        private static readonly Guid SchemaAterramentoCheckGuid = new Guid("C6C318DF-A0CC-4AE9-A6E9-9B00CA7C3303");
        private static readonly Guid SchemaDimensionamentoSalvoGuid = new Guid("2A9A3D87-1D7A-4E39-83F2-9D2EA9F84E61");

        /// <summary>
        /// Reads short-circuit data from a circuit. Three record versions are accepted, each with
        /// its own minimum number of cells.
        /// </summary>
        private static DadosCurtoCheck LerDadosCurtoCheck(Element circuito)
        {
            try
            {
                Schema schema = Schema.Lookup(new Guid("87B1EB93-F2CB-48D8-BC9C-FDD9B2465D45"));
                Field field = schema == null ? null : schema.GetField("DadosCurtoCircuito");
                if (schema == null || field == null || circuito == null)
                {
                    return null;
                }

                Entity entity = circuito.GetEntity(schema);
                if (!entity.IsValid())
                {
                    return null;
                }

                string[] f = (entity.Get<string>(field) ?? string.Empty).Split('\t');
                // A version 3 record may have only 22 cells, so cells 22 to 27 (the phase-phase,
                // phase-neutral and phase-PE values) then come back as 0 from
                // NumeroInvarianteCheck.
                bool v3 = f.Length >= 22 && string.Equals(f[0], "BELRAVEL_CURTO_CIRCUITO_V3", StringComparison.OrdinalIgnoreCase);
                bool v4 = f.Length >= 32 && string.Equals(f[0], "BELRAVEL_CURTO_CIRCUITO_V4", StringComparison.OrdinalIgnoreCase);
                bool v5 = f.Length >= 34 && string.Equals(f[0], "BELRAVEL_CURTO_CIRCUITO_V5", StringComparison.OrdinalIgnoreCase);
                if (!v3 && !v4 && !v5)
                {
                    return null;
                }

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
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Reads the selectivity record from a circuit. It needs at least 25 cells and the version
        /// 3 tag in cell 0.
        /// </summary>
        private static DadosSeletividadeCheck LerDadosSeletividadeCheck(Element circuito)
        {
            try
            {
                Schema schema = Schema.Lookup(new Guid("4D2F2C93-9C71-46ED-A358-BC70D53C87BB"));
                Field field = schema == null ? null : schema.GetField("DadosSelectividade");
                if (schema == null || field == null || circuito == null)
                {
                    return null;
                }

                Entity entity = circuito.GetEntity(schema);
                if (!entity.IsValid())
                {
                    return null;
                }

                string[] f = (entity.Get<string>(field) ?? string.Empty).Split('\t');
                if (f.Length < 25 || !string.Equals(f[0], "BELRAVEL_SELETIVIDADE_V3", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // Cells 25, 31 and 34 can be absent, because only 25 cells are guaranteed. With
                // exactly 25 cells the cascade result is empty, the combined capacity is 0 and
                // CascataComprovada is false. Flags are true only for the exact text "1".
                return new DadosSeletividadeCheck
                {
                    Resultado = f.Length > 12 ? f[12] : string.Empty,
                    ComprovadaPorTabela = f.Length > 23 && f[23] == "1",
                    ResultadoCascata = f.Length > 25 ? f[25] : string.Empty,
                    CascataCapacidadeCombinadaKa = NumeroInvarianteCheck(f, 31),
                    CascataComprovada = f.Length > 34 && f[34] == "1"
                };
            }
            catch
            {
                return null;
            }
        }

        private static double NumeroInvarianteCheck(string[] campos, int indice)
        {
            if (campos == null || indice < 0 || indice >= campos.Length
                || !double.TryParse(campos[indice], NumberStyles.Float, CultureInfo.InvariantCulture, out double valor))
            {
                return 0;
            }

            return valor;
        }

        /// <summary>
        /// Tries each name in order, first on the instance and then on its type element. The first
        /// parameter found decides the result in most cases, so later names are tried only when no
        /// parameter exists or a text parameter yields no positive number. A null element throws
        /// inside the try block and gives 0.
        /// </summary>
        private static double LerNumeroParametroCheck(Element elemento, params IEnumerable<string> nomes)
        {
            try
            {
                foreach (string nome in nomes ?? Enumerable.Empty<string>())
                {
                    Parameter parametro = elemento.LookupParameter(nome);
                    if (parametro == null && elemento.Document != null && elemento.GetTypeId() != ElementId.InvalidElementId)
                    {
                        Element tipo = elemento.Document.GetElement(elemento.GetTypeId());
                        if (tipo != null)
                        {
                            parametro = tipo.LookupParameter(nome);
                        }
                    }

                    if (parametro != null)
                    {
                        if (parametro.StorageType == StorageType.Double)
                        {
                            double raw = parametro.AsDouble();
                            // The first number in the display string is preferred because it is in
                            // display units, so "220 V" gives 220. The raw AsDouble value is in
                            // internal units and is used only when no positive number can be taken
                            // from the display.
                            double display = ExtrairPrimeiroNumero(parametro.AsValueString());
                            return display > 0 ? display : raw;
                        }

                        // An integer parameter returns its value at once, even 0, and ends the
                        // search.
                        if (parametro.StorageType == StorageType.Integer)
                        {
                            return parametro.AsInteger();
                        }

                        // For text parameters, only a positive number is returned; otherwise the
                        // loop moves on to the next name.
                        double texto = ExtrairPrimeiroNumero(parametro.AsString() ?? parametro.AsValueString());
                        if (texto > 0)
                        {
                            return texto;
                        }
                    }
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Formats with up to three decimals in the current culture, so 1234.5678 shows as
        /// "1234,568" under a comma-decimal culture.
        /// </summary>
        private static string FormatarNumeroCheck(double valor)
        {
            return valor.ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Holds a conduit's id, its two end points and a Z value named ZMedio.
        /// </summary>
        private class ConduitInfo
        {
            public ElementId Id { get; set; }
            public XYZ P0 { get; set; }
            public XYZ P1 { get; set; }
            public double ZMedio { get; set; }
        }

        /// <summary>
        /// A graph node with its own index, its position and a list of neighbour indices held as
        /// integers.
        /// </summary>
        private class BelravelConduitGraphNode
        {
            public int Index { get; set; }
            public XYZ Ponto { get; set; }
            public List<int> Vizinhos { get; set; } = new List<int>();
        }

        /// <summary>
        /// Holds the node list, a list of curves and an integer list named CurvaComponentes.
        /// </summary>
        private class BelravelConduitGraph
        {
            public List<BelravelConduitGraphNode> Nodes { get; set; } = new List<BelravelConduitGraphNode>();
            public List<Curve> Curvas { get; set; } = new List<Curve>();
            public List<int> CurvaComponentes { get; set; } = new List<int>();
        }

        /// <summary>
        /// Pairs an instance power parameter name with its display text and its numeric value.
        /// </summary>
        private class ParametroPotenciaInstanciaInfo
        {
            public string Nome { get; set; }
            public string ValorDisplay { get; set; }
            public double ValorNumerico { get; set; }
        }
    }
}
