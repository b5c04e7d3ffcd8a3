/*
 * Audits the dimensioning snapshot kept as one string in extensible storage on the project
 * information and turns its findings into entries in resultado.Alertas. The text is split into
 * lines, and the first non-empty line must equal a header constant. Each later line is a
 * tab-separated record whose first field is a tag, and the tag picks a per-record checker. Each
 * checker sorts status texts into critical, pending or informative by keyword matching on
 * normalized text. After the loop, a separate modular grounding snapshot is summarized into one
 * consolidated alert. When that snapshot is valid, it replaces the ATERRAMENTO records of the main
 * snapshot. Exceptions are caught and turned into a false result or no alert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCheckCircuitacao : IExternalCommand
    {
        /// <summary>
        /// Returns true only when all of these hold: the schema and its field exist, the entity on
        /// ProjectInformation is valid, and the stored text is not blank. The text must also have
        /// at least two non-empty lines, with a first line that equals
        /// MetaMemorialDimensionamentoAtual (trimmed, case-insensitive). At least one later line
        /// must start with "CIRCUITO\t" or "MED_GERAL\t". A snapshot that holds only FONTE_CC,
        /// CURTO or other records counts as absent. Any exception yields false.
        /// </summary>
        private static bool ExisteSnapshotMemorialDimensionamentoAtualValido(Document doc)
        {
            try
            {
                if (doc == null || doc.ProjectInformation == null)
                    return false;

                Schema schema = Schema.Lookup(SchemaMemorialDimensionamentoAtualGuid);
                // GetField is reached only when Lookup found the schema, so a schema that was
                // never registered in this session falls through to the false return below.
                Field campo = schema != null ? schema.GetField(CampoMemorialDimensionamentoAtual) : null;
                if (schema == null || campo == null)
                    return false;

                // The returned entity is not valid when nothing was stored for this schema on the
                // project information, and that case is treated as no snapshot.
                Entity entidade = doc.ProjectInformation.GetEntity(schema);

                if (!entidade.IsValid())
                    return false;

                string bruto = entidade.Get<string>(campo);

                if (string.IsNullOrWhiteSpace(bruto))
                    return false;

                // Removing "\r" makes CRLF and LF text split the same way, and RemoveEmptyEntries
                // drops blank lines. For example, "HDR\r\n\r\nCIRCUITO\t..." becomes ["HDR",
                // "CIRCUITO\t..."], so index 0 is always the first non-empty line.
                string[] linhas = bruto.Replace("\r", string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                if (linhas.Length < 2 ||
                    !string.Equals((linhas[0] ?? string.Empty).Trim(), MetaMemorialDimensionamentoAtual, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // The tab is part of the prefix, so a tag must be a whole first field:
                // "CIRCUITOS\t..." does not match.
                return linhas.Skip(1).Any(l =>
                    !string.IsNullOrWhiteSpace(l) &&
                    (l.StartsWith("CIRCUITO\t", StringComparison.OrdinalIgnoreCase) ||
                     l.StartsWith("MED_GERAL\t", StringComparison.OrdinalIgnoreCase)));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when at least one recognized record was dispatched. If the validity check
        /// fails, it returns false before the consolidated grounding step runs. The storage is read
        /// a second time here because the validity check returns only a bool.
        /// </summary>
        private static bool VerificarSnapshotMemorialDimensionamentoAtual(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (!ExisteSnapshotMemorialDimensionamentoAtualValido(doc) || resultado == null)
                    return false;

                Schema schema = Schema.Lookup(SchemaMemorialDimensionamentoAtualGuid);
                Field campo = schema != null ? schema.GetField(CampoMemorialDimensionamentoAtual) : null;
                Entity entidade = doc.ProjectInformation.GetEntity(schema);
                // The validity check has already confirmed the entity and a non-blank value, and
                // the null fallback only guards the Replace call.
                string bruto = entidade.Get<string>(campo) ?? string.Empty;
                string[] linhas = bruto.Replace("\r", string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                int itensAuditados = 0;

                // Starts at 1 to skip the header line that the validity check compared.
                for (int i = 1; i < linhas.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(linhas[i]))
                        continue;

                    // Split keeps empty fields, so field positions stay fixed. Each checker needs
                    // a minimum field count and returns silently on shorter records, but the
                    // record is still counted in itensAuditados.
                    string[] f = linhas[i].Split('\t');
                    if (f.Length == 0)
                        continue;

                    // The tag is trimmed and upper-cased, so "circuito" and " CIRCUITO" both
                    // match. Tags not listed are skipped and not counted.
                    switch ((f[0] ?? string.Empty).Trim().ToUpperInvariant())
                    {
                        case "CIRCUITO":
                            itensAuditados++;
                            VerificarCircuitoSnapshotAtual(f, resultado);
                            break;
                        case "MED_GERAL":
                            itensAuditados++;
                            VerificarEntradaGeralSnapshotAtual(f, resultado);
                            break;
                        case "FONTE_CC":
                            itensAuditados++;
                            VerificarFonteCurtoSnapshotAtual(f, resultado);
                            break;
                        case "CURTO":
                            itensAuditados++;
                            VerificarCurtoSnapshotAtual(f, resultado);
                            break;
                        case "PROTECAO_PAINEL":
                            itensAuditados++;
                            VerificarProtecaoPainelSnapshotAtual(f, resultado);
                            break;
                        case "ATERRAMENTO":
                            itensAuditados++;

                            // v1.4.7: o módulo próprio de Check de aterramento é a fonte única do status.
                            // Um resultado antigo do Dimensionamento é ignorado quando este módulo agrupado
                            // estiver presente; assim não aparecem alertas igual a “Esquema TN ... Não OK”.
                            if (ExisteSnapshotAterramentoModularAtualValido(doc))
                                break;

                            // Reached only when no valid modular grounding snapshot exists, so the
                            // old-style record is checked on its own.
                            VerificarAterramentoSnapshotAtual(f, resultado);
                            break;
                        case "SELETIVIDADE":
                            itensAuditados++;
                            VerificarSeletividadeSnapshotAtual(f, resultado);
                            break;
                        // A CURTO_PAINEL record counts toward the return value but adds no alert.
                        case "CURTO_PAINEL":
                            itensAuditados++;
                            break;
                    }
                }

                // Runs once per audit after every record, whether or not any ATERRAMENTO record
                // was present. It adds at most one alert and returns without effect when no
                // modular snapshot exists.
                VerificarAterramentoModularConsolidadoAtual(doc, resultado);

                return itensAuditados > 0;
            }
            catch
            {
                // On any exception the count is discarded and false is returned. Alerts already
                // appended before the failure stay in resultado.Alertas.
                return false;
            }
        }

        /// <summary>
        /// Handles a CIRCUITO record, which needs at least 69 fields (indices 0 to 68). Field 70 is
        /// read only when the record has 71 or more fields, and is otherwise treated as empty. Flag
        /// fields count as set only when they equal "1" exactly.
        /// </summary>
        private static void VerificarCircuitoSnapshotAtual(string[] f, CheckCircuitacaoResultado resultado)
        {
            if (f == null || f.Length < 69 || resultado == null)
                return;

            long id = LerLongSnapshot(f, 1);
            string nomeBruto = DecodificarSnapshot(f, 2);
            bool demandaManual = string.Equals(f[3], "1", StringComparison.OrdinalIgnoreCase);
            string demandaNominal = DecodificarSnapshot(f, 4);
            string demandaTotal = DecodificarSnapshot(f, 5);
            string correnteProjeto = DecodificarSnapshot(f, 6);
            string correnteDisplay = DecodificarSnapshot(f, 8);
            bool ajusteIdr = string.Equals(f[17], "1", StringComparison.OrdinalIgnoreCase);
            string statusIdr = DecodificarSnapshot(f, 66);
            string resumo = DecodificarSnapshot(f, 67);
            string mensagemIdr = DecodificarSnapshot(f, 68);
            string correnteProjetoIdr = f.Length > 70 ? DecodificarSnapshot(f, 70) : string.Empty;
            // Chooses the current shown in the element name. With manual demand and a non-blank
            // field 70, field 70 is used. Otherwise field 8 is used when it is non-blank, and
            // field 6 is the last fallback. For example, manual=true, f[70]="" and f[8]="32 A"
            // give "32 A".
            string elemento = MontarNomeSnapshotDimensionamento(
                nomeBruto,
                demandaNominal,
                demandaTotal,
                demandaManual && !string.IsNullOrWhiteSpace(correnteProjetoIdr) ? correnteProjetoIdr : (!string.IsNullOrWhiteSpace(correnteDisplay) ? correnteDisplay : correnteProjeto));

            // The summary (field 67) decides whether an official alert is added, and the IDR
            // message (field 68) is appended as its detail.
            AdicionarResultadoOficial(resultado, resumo, "Dimensionamento - resultado oficial", elemento, id, mensagemIdr, true);

            // Both the adjustment flag (field 17) and the manual-demand flag (field 3) must be
            // "1". This alert only records the manual choice and does not depend on any status
            // text.
            if (ajusteIdr && demandaManual)
            {
                resultado.Alertas.Add(new CheckCircuitacaoAlerta
                {
                    Severidade = "Atenção",
                    Tipo = "Dimensionamento - demanda alterada",
                    Elemento = elemento,
                    ElementIdValue = IdSeguroSnapshot(id),
                    Descricao = "O Dimensionamento registrou demanda adotada manualmente pelo projetista. O Check não recalcula nem substitui o valor adotado."
                });
            }

            // With manual demand, no IDR status alert is raised at all. Otherwise a critical match
            // gives "Crítico", and this is tested before pending.
            if (!demandaManual && (StatusOficialCritico(statusIdr) || StatusOficialPendente(statusIdr)))
            {
                resultado.Alertas.Add(new CheckCircuitacaoAlerta
                {
                    Severidade = StatusOficialCritico(statusIdr) ? "Crítico" : "Atenção",
                    Tipo = "Dimensionamento - proteção do circuito",
                    Elemento = elemento,
                    ElementIdValue = IdSeguroSnapshot(id),
                    Descricao = "Resultado oficial do IDR: " + statusIdr + "."
                });
            }
        }

        /// <summary>
        /// Handles a MED_GERAL record, which needs at least 29 fields. No element id is read, so
        /// every alert here carries ElementIdValue 0.
        /// </summary>
        private static void VerificarEntradaGeralSnapshotAtual(string[] f, CheckCircuitacaoResultado resultado)
        {
            if (f == null || f.Length < 29 || resultado == null)
                return;

            string medidor = DecodificarSnapshot(f, 1);
            string grupo = DecodificarSnapshot(f, 2);
            bool demandaManual = string.Equals(f[11], "1", StringComparison.OrdinalIgnoreCase);
            string statusNacional = DecodificarSnapshot(f, 26);
            string statusUnificado = DecodificarSnapshot(f, 27);
            string status = DecodificarSnapshot(f, 28);
            // Builds the label from the meter and group names. For example, "M1" and "G2" give "M1
            // — G2", "" and "G2" give "G2", "M1" and "" give "M1", and two blanks give "Entrada
            // geral".
            string elemento = string.IsNullOrWhiteSpace(grupo)
                ? (string.IsNullOrWhiteSpace(medidor) ? "Entrada geral" : medidor)
                : (string.IsNullOrWhiteSpace(medidor) ? grupo : medidor + " — " + grupo);
            // Joins the unified status and the plain status with a space and leaves out blank
            // parts, so two blanks give an empty detail.
            string detalhe = string.Join(" ", new[] { statusUnificado, status }.Where(x => !string.IsNullOrWhiteSpace(x)));

            // The national status (field 26) alone decides whether an alert is added and how
            // severe it is.
            AdicionarResultadoOficial(
                resultado,
                statusNacional,
                "Dimensionamento - entrada geral",
                elemento,
                0,
                detalhe,
                true);

            if (demandaManual)
            {
                resultado.Alertas.Add(new CheckCircuitacaoAlerta
                {
                    Severidade = "Atenção",
                    Tipo = "Dimensionamento - demanda alterada",
                    Elemento = elemento,
                    ElementIdValue = 0,
                    Descricao = "A demanda da entrada geral foi adotada manualmente. O Check preserva a decisão gravada pelo Dimensionamento."
                });
            }
        }

        /// <summary>
        /// Handles a FONTE_CC record, which needs at least 26 fields. An alert is added only when
        /// the status is critical or something is pending.
        /// </summary>
        private static void VerificarFonteCurtoSnapshotAtual(string[] f, CheckCircuitacaoResultado resultado)
        {
            if (f == null || f.Length < 26 || resultado == null)
                return;

            string origem = DecodificarSnapshot(f, 1);
            bool icpufebRessalva = string.Equals(f[19], "1", StringComparison.OrdinalIgnoreCase);
            string qualidadeMinima = DecodificarSnapshot(f, 20);
            string curtoFase = DecodificarSnapshot(f, 22);
            string status = DecodificarSnapshot(f, 25);
            bool statusCritico = StatusOficialCritico(status);
            // When field 19 equals "1", the record is pending even if every text is blank. A
            // pending keyword in the status, the minimum-Icc quality or the phase short-circuit
            // text also makes it pending.
            bool pendente = icpufebRessalva ||
                            StatusOficialPendente(status) ||
                            StatusOficialPendente(qualidadeMinima) ||
                            StatusOficialPendente(curtoFase);

            if (!statusCritico && !pendente)
                return;

            var detalhes = new List<string>();
            if (!string.IsNullOrWhiteSpace(status))
                detalhes.Add(status);
            if (!string.IsNullOrWhiteSpace(qualidadeMinima))
                detalhes.Add("Qualidade da Icc mínima: " + qualidadeMinima + ".");
            if (!string.IsNullOrWhiteSpace(curtoFase))
                detalhes.Add(curtoFase);
            if (icpufebRessalva)
                detalhes.Add("A Icc mínima permanece estimada; desligamento automático e aterramento devem conservar o estado pendente até confirmação da origem.");

            // Distinct drops exact duplicate texts, so a status equal to the phase text appears
            // only once. The severity is "Crítico" only when the status field itself is critical.
            resultado.Alertas.Add(new CheckCircuitacaoAlerta
            {
                Severidade = statusCritico ? "Crítico" : "Atenção",
                Tipo = "Dimensionamento - fonte de curto-circuito",
                Elemento = string.IsNullOrWhiteSpace(origem) ? "Fonte de curto-circuito" : origem,
                ElementIdValue = 0,
                Descricao = string.Join(" ", detalhes.Distinct())
            });
        }

        /// <summary>
        /// Handles a CURTO record, which needs at least 72 fields. The element id comes from field
        /// 2, and field 1 holds the arrangement name.
        /// </summary>
        private static void VerificarCurtoSnapshotAtual(string[] f, CheckCircuitacaoResultado resultado)
        {
            if (f == null || f.Length < 72 || resultado == null)
                return;

            long id = LerLongSnapshot(f, 2);
            string arranjo = DecodificarSnapshot(f, 1);
            string medidor = DecodificarSnapshot(f, 3);
            string circuito = DecodificarSnapshot(f, 5);
            string painel = DecodificarSnapshot(f, 4);
            string nome = DecodificarSnapshot(f, 6);
            string status = DecodificarSnapshot(f, 49);
            string decisao = DecodificarSnapshot(f, 50);
            string curvaTempo = DecodificarSnapshot(f, 54);
            string qualidadeCurto = DecodificarSnapshot(f, 59);
            string resumo = DecodificarSnapshot(f, 69);
            string mensagem = DecodificarSnapshot(f, 70);
            string motivo = DecodificarSnapshot(f, 71);
            // Joins the non-blank parts with " — ". For example, arranjo "", medidor "M2",
            // circuito "5", painel "" and nome "QD1" give "Circuito — M2 — Circuito 5 — QD1". The
            // panel name takes precedence over the name field.
            string elemento = string.Join(" — ", new[]
            {
                string.IsNullOrWhiteSpace(arranjo) ? "Circuito" : arranjo,
                medidor,
                string.IsNullOrWhiteSpace(circuito) ? string.Empty : "Circuito " + circuito,
                string.IsNullOrWhiteSpace(painel) ? nome : painel
            }.Where(x => !string.IsNullOrWhiteSpace(x)));

            // The official alert depends only on the status field (49). The reason text (71) is
            // always attached with the "Status do cálculo: " prefix.
            AdicionarResultadoOficial(resultado, status, "Dimensionamento - capacidade de interrupção", elemento, id, "Status do cálculo: " + motivo, true);

            // Takes the first critical text in this fixed order: decision, time curve,
            // short-circuit quality, summary, message. This adds a second, always-critical alert
            // of a different type that can sit alongside the one above.
            string pontoCritico = new[] { decisao, curvaTempo, qualidadeCurto, resumo, mensagem }
                .FirstOrDefault(StatusOficialCritico);
            if (!string.IsNullOrWhiteSpace(pontoCritico))
            {
                resultado.Alertas.Add(new CheckCircuitacaoAlerta
                {
                    Severidade = "Crítico",
                    Tipo = "Dimensionamento - desligamento automático",
                    Elemento = elemento,
                    ElementIdValue = IdSeguroSnapshot(id),
                    Descricao = "Resultado oficial do Dimensionamento: " + pontoCritico + "."
                });
            }
        }

        /// <summary>
        /// Handles a PROTECAO_PAINEL record, which needs at least 45 fields. The DPS texts (26 and
        /// 27) are classified only when field 2 is "1". Results go into three lists, and at most
        /// one alert comes out.
        /// </summary>
        private static void VerificarProtecaoPainelSnapshotAtual(string[] f, CheckCircuitacaoResultado resultado)
        {
            if (f == null || f.Length < 45 || resultado == null)
                return;

            string painel = DecodificarSnapshot(f, 1);
            bool temDps = string.Equals(f[2], "1", StringComparison.OrdinalIgnoreCase);
            string compatibilidade = DecodificarSnapshot(f, 26);
            string coordenacao = DecodificarSnapshot(f, 27);
            bool temIdr = string.Equals(f[28], "1", StringComparison.OrdinalIgnoreCase);
            string idr = DecodificarSnapshot(f, 44);

            var criticos = new List<string>();
            var pendencias = new List<string>();
            var informativos = new List<string>();

            // Both DPS classifiers share the same lists, so a critical compatibility result and an
            // informative coordination result end up in one alert.
            if (temDps)
            {
                ClassificarCompatibilidadeDps(compatibilidade, criticos, pendencias, informativos);
                ClassificarCoordenacaoDps(coordenacao, criticos, pendencias, informativos);
            }

            // O IDR do painel é checado apenas quando o dimensionamento criou esse requisito.
            if (temIdr)
                ClassificarResultadoProtecao("IDR principal", idr, criticos, pendencias);

            // Nothing to report when every list is empty, for example when the panel has neither
            // flag set.
            if (criticos.Count == 0 && pendencias.Count == 0 && informativos.Count == 0)
                return;

            // Severity follows the most serious non-empty list. The description keeps the order
            // critical, pending, informative and drops exact duplicates.
            resultado.Alertas.Add(new CheckCircuitacaoAlerta
            {
                Severidade = criticos.Count > 0 ? "Crítico" : pendencias.Count > 0 ? "Atenção" : "Informativo",
                Tipo = "Dimensionamento - proteção do painel",
                Elemento = string.IsNullOrWhiteSpace(painel) ? "Painel" : painel,
                ElementIdValue = 0,
                Descricao = string.Join(" ", criticos.Concat(pendencias).Concat(informativos).Distinct())
            });
        }

        /// <summary>
        /// Reads the grounding check module through LerModuloCheck. It is valid when the first
        /// non-empty line equals the literal header and at least one later line has six or more
        /// tab-separated fields. Any exception yields false.
        /// </summary>
        private static bool ExisteSnapshotAterramentoModularAtualValido(Document doc)
        {
            try
            {
                string raw = LerModuloCheck(doc, SchemaAterramentoCheckGuid);

                if (string.IsNullOrWhiteSpace(raw))
                    return false;

                string[] linhas = raw.Replace("\r", string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                if (linhas.Length < 2 ||
                    !string.Equals((linhas[0] ?? string.Empty).Trim(), "BELRAVEL_ATERRAMENTO_CHECK_V1", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return linhas.Skip(1).Any(l =>
                    !string.IsNullOrWhiteSpace(l) &&
                    l.Split('\t').Length >= 6);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Summarizes the modular grounding snapshot into one alert. Each data line with six or
        /// more fields is classified. Lines that read as TT wording under a TN scheme are ignored.
        /// The rest count as non-conforming or pending, and each counted line adds a cause text.
        /// Exceptions are swallowed, so a failure here never stops the caller.
        /// </summary>
        private static void VerificarAterramentoModularConsolidadoAtual(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (resultado == null || !ExisteSnapshotAterramentoModularAtualValido(doc))
                    return;

                string raw = LerModuloCheck(doc, SchemaAterramentoCheckGuid);

                // The validity check just confirmed that raw is non-blank, so Replace is not
                // called on null here.
                string[] linhas = raw.Replace("\r", string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                int itensNaoConformes = 0;
                int itensPendentes = 0;
                string esquemaResultado = string.Empty;
                var causasNaoConformes = new List<string>();

                foreach (string linha in linhas.Skip(1))
                {
                    if (string.IsNullOrWhiteSpace(linha))
                        continue;

                    string[] p = linha.Split('\t');
                    if (p.Length < 6)
                        continue;

                    string esquema = DecodificarSnapshot(p, 0);
                    string status = DecodificarSnapshot(p, 5);
                    // Optional columns are read only when the line is long enough, so a six-field
                    // line has an empty cause, section and estimate.
                    string causa = p.Length > 6 ? DecodificarSnapshot(p, 6) : string.Empty;
                    string secao = p.Length > 7 ? DecodificarSnapshot(p, 7) : string.Empty;
                    string estimativa = p.Length > 13 ? DecodificarSnapshot(p, 13) : string.Empty;

                    // The first non-blank scheme among all lines becomes the alert label,
                    // including lines that are later skipped.
                    if (string.IsNullOrWhiteSpace(esquemaResultado) && !string.IsNullOrWhiteSpace(esquema))
                        esquemaResultado = esquema;

                    // Receives the status, the cause and the estimate together, so TT wording in
                    // any one of them, with no TN wording in any of them, drops the line.
                    bool ttIncompativel = PendenciaTtIncompativelComEsquemaTn(esquema, status, causa, estimativa);
                    if (ttIncompativel)
                        continue;

                    // CRÍTICO apenas quando houver status explicitamente não conforme.
                    bool naoConforme = StatusAterramentoNaoConformeExplicito(status) ||
                                       StatusAterramentoNaoConformeExplicito(estimativa);

                    // Pending is only tested when the line is not non-conforming, so each line
                    // counts in exactly one of the two totals. The non-conforming test has no
                    // "insuficient" keyword, so such text counts only if it also matches a pending
                    // word.
                    bool pendente = !naoConforme &&
                                    (StatusOficialPendente(status) || StatusOficialPendente(estimativa));

                    if (!naoConforme && !pendente)
                        continue;

                    if (naoConforme)
                        itensNaoConformes++;
                    else
                        itensPendentes++;

                    // Builds the cause label. For example, status "", estimativa "Pendente", secao
                    // "Eletrodo" and causa "RA alto" give "Eletrodo: Pendente — RA alto". The
                    // cause is appended only when its normalized text is not already contained in
                    // the label.
                    string causaCritica = !string.IsNullOrWhiteSpace(status) ? status : estimativa;

                    if (!string.IsNullOrWhiteSpace(secao))
                        causaCritica = secao + ": " + causaCritica;

                    if (!string.IsNullOrWhiteSpace(causa) &&
                        !NormalizarTextoCheck(causaCritica).Contains(NormalizarTextoCheck(causa)))
                    {
                        causaCritica += " — " + causa;
                    }

                    // Collects labels for both pending and non-conforming lines. The trailing
                    // period is removed so the final join adds exactly one.
                    if (!string.IsNullOrWhiteSpace(causaCritica))
                        causasNaoConformes.Add(causaCritica.Trim().TrimEnd('.'));
                }

                // No alert when every line was skipped or neither status nor estimate matched.
                if (itensNaoConformes == 0 && itensPendentes == 0)
                    return;

                var textosOficiais = new List<string>();

                // Pluralizes each count on its own. For example, 1 and 2 give "...: 1 não conforme
                // | 2 pendentes.", and 0 and 0 never reach this point.
                textosOficiais.Add(
                    "Resultado oficial consolidado do aterramento: " +
                    itensNaoConformes + " não conforme" + (itensNaoConformes == 1 ? "" : "s") +
                    " | " +
                    itensPendentes + " pendente" + (itensPendentes == 1 ? "" : "s") +
                    ".");

                if (causasNaoConformes.Count > 0)
                    textosOficiais.Add(string.Join(" | ", causasNaoConformes.Distinct(StringComparer.OrdinalIgnoreCase)) + ".");

                resultado.Alertas.Add(new CheckCircuitacaoAlerta
                {
                    Severidade = itensNaoConformes > 0 ? "Crítico" : "Atenção",
                    Tipo = "Dimensionamento - aterramento",
                    Elemento = string.IsNullOrWhiteSpace(esquemaResultado)
                        ? "Sistema de aterramento"
                        : "Esquema " + esquemaResultado,
                    ElementIdValue = 0,
                    Descricao = string.Join(" ", textosOficiais)
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles an old-style ATERRAMENTO record, which needs at least 23 fields. It is used only
        /// when no valid modular snapshot exists. Numeric fields go through LerDoubleSnapshot, and
        /// field 22 equal to "1" marks the resistance as entered manually.
        /// </summary>
        private static void VerificarAterramentoSnapshotAtual(string[] f, CheckCircuitacaoResultado resultado)
        {
            if (f == null || f.Length < 23 || resultado == null)
                return;

            string esquema = DecodificarSnapshot(f, 1);
            double resistenciaInformada = LerDoubleSnapshot(f, 3);
            double idn = LerDoubleSnapshot(f, 4);
            double ul = LerDoubleSnapshot(f, 5);
            string laco = DecodificarSnapshot(f, 6);
            string resumo = DecodificarSnapshot(f, 19);
            string mensagem = DecodificarSnapshot(f, 20);
            string status = DecodificarSnapshot(f, 21);
            bool resistenciaManual = string.Equals(f[22], "1", StringComparison.OrdinalIgnoreCase);

            // Checks the scheme against the status and the message only. The summary in field 19
            // is not part of this test.
            if (PendenciaTtIncompativelComEsquemaTn(esquema, status, mensagem))
            {
                // Este registro antigo vem de uma execução ou de um documento sem a correção do ciclo atual.
                // Em TN-C, TN-S e TN-C-S o IDR/DDR não compõe o laço; não pode ser monitoramento negativo.
                return;
            }

            // Only a critical or pending status produces an alert, so any other status ends here
            // before the details are built.
            if (!StatusOficialCritico(status) && !StatusOficialPendente(status))
                return;

            bool critico = StatusOficialCritico(status);
            var detalhes = new List<string>();

            if (!string.IsNullOrWhiteSpace(status))
                detalhes.Add("Resultado oficial: " + status + ".");

            // TN schemes list the PEN separation and the summary, and TT lists the resistance,
            // IΔn, UL and the message. Any other scheme gets only the status sentence.
            if (esquema.StartsWith("TN", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(laco))
                    detalhes.Add("Separação PEN: " + laco + ".");

                if (!string.IsNullOrWhiteSpace(resumo))
                    detalhes.Add(resumo);
            }
            else if (string.Equals(esquema, "TT", StringComparison.OrdinalIgnoreCase))
            {
                // The resistance value is printed only when it was marked as manual. Otherwise the
                // text states that it was not provided, whatever field 3 holds.
                detalhes.Add(resistenciaManual
                    ? "RA informado/confirmado: " + FormatarNumeroCheck(resistenciaInformada) + " Ω."
                    : "RA não informado/confirmado.");

                // A value of zero or less is left out, so a record with no IΔn entered shows no
                // IΔn line.
                if (idn > 0d)
                    detalhes.Add("IΔn: " + FormatarNumeroCheck(idn) + " mA.");

                if (ul > 0d)
                    detalhes.Add("UL: " + FormatarNumeroCheck(ul) + " V.");

                if (!string.IsNullOrWhiteSpace(mensagem))
                    detalhes.Add(mensagem);
            }

            resultado.Alertas.Add(new CheckCircuitacaoAlerta
            {
                Severidade = critico ? "Crítico" : "Atenção",
                Tipo = "Dimensionamento - aterramento",
                Elemento = string.IsNullOrWhiteSpace(esquema) ? "Sistema de aterramento" : "Esquema " + esquema,
                ElementIdValue = 0,
                Descricao = string.Join(" ", detalhes.Distinct())
            });
        }

        /// <summary>
        /// Handles a SELETIVIDADE record, which needs at least 43 fields. It can add two
        /// independent alerts, one for circuit selectivity and backup and one for panel cascade and
        /// backup, and both always have severity "Atenção".
        /// </summary>
        private static void VerificarSeletividadeSnapshotAtual(string[] f, CheckCircuitacaoResultado resultado)
        {
            if (f == null || f.Length < 43 || resultado == null)
                return;

            long id = LerLongSnapshot(f, 1);
            string painel = DecodificarSnapshot(f, 2);
            string medidor = DecodificarSnapshot(f, 3);
            string circuito = DecodificarSnapshot(f, 4);
            string nome = DecodificarSnapshot(f, 5);
            string seletividade = DecodificarSnapshot(f, 23);
            string backup = DecodificarSnapshot(f, 25);
            bool semCascata = string.Equals(f[31], "1", StringComparison.OrdinalIgnoreCase);
            string cascataPainel = DecodificarSnapshot(f, 40);
            string backupPainel = DecodificarSnapshot(f, 41);
            bool semCascataPainel = string.Equals(f[42], "1", StringComparison.OrdinalIgnoreCase);
            string elemento = string.Join(" — ", new[]
            {
                painel,
                medidor,
                string.IsNullOrWhiteSpace(circuito) ? string.Empty : "Circuito " + circuito,
                nome
            }.Where(x => !string.IsNullOrWhiteSpace(x)));

            // Any non-blank selectivity or backup text raises the first alert while field 31 is
            // not "1". A critical text raises it even when field 31 is "1".
            bool eventoPendente = !semCascata &&
                                  (!string.IsNullOrWhiteSpace(seletividade) || !string.IsNullOrWhiteSpace(backup));
            bool eventoCritico = StatusOficialCritico(seletividade) || StatusOficialCritico(backup);

            if (eventoPendente || eventoCritico)
            {
                // The selectivity text is preferred, and the backup text is shown only when
                // selectivity is blank.
                string status = !string.IsNullOrWhiteSpace(seletividade)
                    ? seletividade
                    : backup;
                resultado.Alertas.Add(new CheckCircuitacaoAlerta
                {
                    Severidade = "Atenção",
                    Tipo = "Dimensionamento - seletividade",
                    Elemento = elemento,
                    ElementIdValue = IdSeguroSnapshot(id),
                    Descricao = "Resultado oficial da seletividade: " + status + "."
                });
            }

            // The panel alert needs field 42 not equal to "1" and a critical or pending keyword in
            // the cascade or panel backup text. The cascade text is preferred for display when it
            // is non-blank.
            if (!semCascataPainel && (StatusOficialCritico(cascataPainel) || StatusOficialPendente(cascataPainel) ||
                                      StatusOficialCritico(backupPainel) || StatusOficialPendente(backupPainel)))
            {
                string status = !string.IsNullOrWhiteSpace(cascataPainel) ? cascataPainel : backupPainel;
                resultado.Alertas.Add(new CheckCircuitacaoAlerta
                {
                    Severidade = "Atenção",
                    Tipo = "Dimensionamento - cascata/backup",
                    Elemento = elemento,
                    ElementIdValue = IdSeguroSnapshot(id),
                    Descricao = "Resultado oficial da cascata/backup: " + status + "."
                });
            }
        }

        /// <summary>
        /// Adds "rotulo: status." to the critical list when the status matches a critical keyword,
        /// otherwise to the pending list on a pending keyword. Blank or unmatched text adds
        /// nothing.
        /// </summary>
        private static void ClassificarResultadoProtecao(
            string rotulo,
            string status,
            List<string> criticos,
            List<string> pendencias)
        {
            if (string.IsNullOrWhiteSpace(status))
                return;

            if (StatusOficialCritico(status))
                criticos.Add(rotulo + ": " + status + ".");
            else if (StatusOficialPendente(status))
                pendencias.Add(rotulo + ": " + status + ".");
        }

        /// <summary>
        /// Checks critical first, then three phrases that send the text to the informative list.
        /// Those phrases are also pending keywords, so their order matters. For example, "Confirmar
        /// classe" becomes informative, not pending. Other pending words such as "verificar" still
        /// go to the pending list.
        /// </summary>
        private static void ClassificarCompatibilidadeDps(
            string status,
            List<string> criticos,
            List<string> pendencias,
            List<string> informativos)
        {
            if (string.IsNullOrWhiteSpace(status))
                return;

            string s = NormalizarTextoCheck(status);

            if (StatusOficialCritico(status))
            {
                criticos.Add("DPS: " + status + ".");
            }
            else if (s.Contains("nao comprov") || s.Contains("confirmar") || s.Contains("nao avaliad"))
            {
                informativos.Add("DPS: " + status + ".");
            }
            else if (StatusOficialPendente(status))
            {
                pendencias.Add("DPS: " + status + ".");
            }
        }

        /// <summary>
        /// True only when the normalized text contains both "dps montante" and "nao configurad",
        /// which means there is no upstream device to coordinate with.
        /// </summary>
        private static bool CoordenacaoDpsNaoAplicavelSemMontante(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return false;

            string s = NormalizarTextoCheck(status);
            return s.Contains("dps montante") && s.Contains("nao configurad");
        }

        private static string TextoCoordenacaoDpsSemMontante()
        {
            return "Coordenação entre DPS: Não aplicável — não há DPS a montante no alimentador; portanto, não existe par de DPS montante/jusante a coordenar.";
        }

        /// <summary>
        /// Follows the same three-way order as the compatibility check, after first testing for the
        /// no-upstream case.
        /// </summary>
        private static void ClassificarCoordenacaoDps(
            string status,
            List<string> criticos,
            List<string> pendencias,
            List<string> informativos)
        {
            if (string.IsNullOrWhiteSpace(status))
                return;

            string s = NormalizarTextoCheck(status);

            // The no-upstream case replaces the recorded status with a fixed informative sentence
            // and skips every other test, even if the status also has critical wording.
            if (CoordenacaoDpsNaoAplicavelSemMontante(status))
            {
                informativos.Add(TextoCoordenacaoDpsSemMontante());
                return;
            }

            if (StatusOficialCritico(status))
            {
                criticos.Add("Coordenação do DPS: " + status + ".");
            }
            else if (s.Contains("nao comprov") || s.Contains("confirmar") || s.Contains("nao avaliad"))
            {
                informativos.Add("Coordenação do DPS: " + status + ".");
            }
            else if (StatusOficialPendente(status))
            {
                pendencias.Add("Coordenação do DPS: " + status + ".");
            }
        }

        /// <summary>
        /// Adds one alert when the status is critical or pending, and nothing for blank or
        /// unmatched text. Critical gives "Crítico". Pending gives "Atenção" when
        /// pendenciaEhAtencao is true, otherwise "Informativo"; every caller in this file passes
        /// true. A blank element becomes "Dimensionamento".
        /// </summary>
        private static void AdicionarResultadoOficial(
            CheckCircuitacaoResultado resultado,
            string status,
            string tipo,
            string elemento,
            long id,
            string detalhe,
            bool pendenciaEhAtencao)
        {
            if (resultado == null || string.IsNullOrWhiteSpace(status))
                return;

            bool critico = StatusOficialCritico(status);
            bool pendente = StatusOficialPendente(status);
            if (!critico && !pendente)
                return;

            resultado.Alertas.Add(new CheckCircuitacaoAlerta
            {
                Severidade = critico ? "Crítico" : (pendenciaEhAtencao ? "Atenção" : "Informativo"),
                Tipo = tipo,
                Elemento = string.IsNullOrWhiteSpace(elemento) ? "Dimensionamento" : elemento,
                ElementIdValue = IdSeguroSnapshot(id),
                Descricao = "Resultado oficial do Dimensionamento: " + status + "." +
                            (string.IsNullOrWhiteSpace(detalhe) ? string.Empty : " " + detalhe)
            });
        }

        /// <summary>
        /// True only when a TN scheme item carries TT/DDR wording and no TN wording at all; such an
        /// item is dropped instead of alerting. The check is substring based on normalized text, so
        /// "ddr" also matches inside longer words; "pen" counts only as a whole word. Any exception
        /// yields false, which keeps the item.
        /// </summary>
        private static bool PendenciaTtIncompativelComEsquemaTn(string esquema, params string[] textos)
        {
            try
            {
                // Only schemes starting with "TN" after trimming are tested, so TT and a null
                // scheme return false at once.
                if (!(esquema ?? string.Empty).Trim().StartsWith("TN", StringComparison.OrdinalIgnoreCase))
                    return false;

                // A null params array is treated as empty and blank entries are dropped before
                // joining. When nothing non-blank is left, the item is kept.
                string joined = NormalizarTextoCheck(string.Join(" ", (textos ?? new string[0])
                    .Where(x => !string.IsNullOrWhiteSpace(x))));

                if (string.IsNullOrWhiteSpace(joined))
                    return false;

                // "zs" and "ddr" are plain substrings, so they also match inside longer words of
                // the joined text.
                bool mencionaTt = joined.Contains("esquema tt") ||
                                  joined.Contains("resistencia do eletrodo ra") ||
                                  joined.Contains("ra x i") ||
                                  joined.Contains("ra × i") ||
                                  joined.Contains("corrente residual estimad") ||
                                  joined.Contains("parametros completos de ddr") ||
                                  joined.Contains("parametro completo de ddr") ||
                                  joined.Contains("ddr") ||
                                  joined.Contains("tt sem sensibilidade de idr");

                if (!mencionaTt)
                    return false;

                // Se o mesmo item mencionar protocolo PEN do TN, trata-se de informação compatível.
                // Tratamos apenas pendências TT genéricas misturadas em resumo/mensagem/status TN.
                bool mencionaTn = System.Text.RegularExpressions.Regex.IsMatch(joined, @"\bpen\b") ||
                                  joined.Contains("laco tn") ||
                                  joined.Contains("zs") ||
                                  joined.Contains("curva tempo") ||
                                  joined.Contains("icc minima") ||
                                  joined.Contains("seccionamento") ||
                                  joined.Contains("protecao a sobrecorrente");

                // For example, scheme "TN-S" with the text "Pendente: informar DDR" has TT wording
                // and no TN wording, so the result is true and the item is dropped. Adding "laço
                // TN" to the text keeps it.
                return !mencionaTn;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the critical keyword list without "insuficient". This makes "insufficient"
        /// grounding text pending or ignored in the consolidated count rather than non-conforming.
        /// </summary>
        private static bool StatusAterramentoNaoConformeExplicito(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return false;

            string n = NormalizarTextoCheck(texto);

            return n.Contains("nao ok") ||
                   n.Contains("nao conforme") ||
                   n.Contains("incompativ") ||
                   n.Contains("reprov");
        }

        /// <summary>
        /// Keywords are compared with the NormalizarTextoCheck output as substrings, so they are
        /// written in that normalized form, and a stem such as "incompativ" covers several word
        /// endings.
        /// </summary>
        private static bool StatusOficialCritico(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return false;
            string n = NormalizarTextoCheck(texto);
            return n.Contains("nao ok") || n.Contains("nao conforme") || n.Contains("incompativ") || n.Contains("insuficient") || n.Contains("reprov");
        }

        /// <summary>
        /// Substring keywords on normalized text. "confirmar", "nao comprov" and "nao avaliad" are
        /// among them, which is why the DPS classifiers test those phrases before calling this.
        /// </summary>
        private static bool StatusOficialPendente(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return false;
            string n = NormalizarTextoCheck(texto);
            return n.Contains("pendente") || n.Contains("estimativa") || n.Contains("confirmar") || n.Contains("nao comprov") || n.Contains("nao avaliad") || n.Contains("verificar") || n.Contains("analise especifica");
        }

        /// <summary>
        /// Narrows a snapshot id to int for ElementIdValue. Zero or negative gives 0, and values
        /// above int.MaxValue are capped. For example, -5 gives 0, 4200 gives 4200, and 3000000000
        /// gives 2147483647.
        /// </summary>
        private static int IdSeguroSnapshot(long id)
        {
            if (id <= 0)
                return 0;

            return id <= int.MaxValue ? (int)id : int.MaxValue;
        }
    }
}
