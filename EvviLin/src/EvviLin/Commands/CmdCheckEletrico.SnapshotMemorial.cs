/*
 * Turns sizing results that were saved earlier as tab-separated snapshot text into alerts on a
 * CheckEletricoResultado, reading stored verdicts without recomputing them. Each per-record
 * verifier takes an already split field array, refuses rows shorter than the highest index it
 * reads, decodes fixed positions, and classifies status text through the keyword tests
 * StatusOficialCritico and StatusOficialPendente, with the critical test taking precedence.
 * Grounding is read either from a modular block with a header line or from single records. The
 * project-level entry point reads the modular snapshots first, then the project-information
 * entity, and dispatches each of its rows by record type. The only shared state is
 * resultado.Alertas, which every verifier appends to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCheckEletrico : IExternalCommand
    {
        /// <summary>
        /// Needs at least 29 fields because index 28 is the highest read; shorter rows produce
        /// nothing. The demand status goes through AdicionarResultadoOficial, and a separate
        /// warning is added when the manual-demand flag is set.
        /// </summary>
        private static void VerificarEntradaGeralSnapshotAtual(string[] f, CheckEletricoResultado resultado)
        {
            if (f == null || f.Length < 29 || resultado == null)
                return;

            string mainId = DecodificarSnapshot(f, 1);
            string mainName = DecodificarSnapshot(f, 2);
            // The flag is true only for the text "1"; any other value, including "true", counts as
            // not manual.
            bool manualDemand = string.Equals(f[11], "1", StringComparison.OrdinalIgnoreCase);
            string demandStatus = DecodificarSnapshot(f, 26);
            string supplyStatus = DecodificarSnapshot(f, 27);
            string note = DecodificarSnapshot(f, 28);
            // Label rules: id and name give "id — name", either one alone is used as is, and both
            // blank give "Entrada geral"; e.g. id "QGBT" with a blank name yields "QGBT".
            string elemento = string.IsNullOrWhiteSpace(mainName)
                ? (string.IsNullOrWhiteSpace(mainId) ? "Entrada geral" : mainId)
                : string.IsNullOrWhiteSpace(mainId) ? mainName : mainId + " — " + mainName;
            // Blank parts are dropped, so with both blank the detail is empty and
            // AdicionarResultadoOficial appends nothing after the status sentence.
            string detalhe = string.Join(" ", new[] { supplyStatus, note }.Where(x => !string.IsNullOrWhiteSpace(x)));

            // Passing id 0 makes IdSeguroSnapshot return 0, and pending text is raised as
            // "Atenção"; text that is neither critical nor pending adds no alert.
            AdicionarResultadoOficial(resultado, demandStatus, "Dimensionamento - entrada geral",
                elemento, 0L, detalhe, true);

            // This warning does not depend on the status check above, so a manual demand is
            // reported even when the status alone raised nothing.
            if (manualDemand)
            {
                resultado.Alertas.Add(new CheckEletricoAlerta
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
        /// Needs 26 fields (index 25 is read). Emits at most one alert: Critical only when the
        /// status field itself is critical, otherwise Attention when the estimate flag is set or
        /// any of status, quality or disconnection text reads as pending.
        /// </summary>
        private static void VerificarFonteCurtoSnapshotAtual(string[] f, CheckEletricoResultado resultado)
        {
            if (f == null || f.Length < 26 || resultado == null)
                return;

            string label = DecodificarSnapshot(f, 1);
            bool estimada = string.Equals(f[19], "1", StringComparison.OrdinalIgnoreCase);
            string qualidade = DecodificarSnapshot(f, 20);
            string disconnectionCheck = DecodificarSnapshot(f, 22);
            string status = DecodificarSnapshot(f, 25);

            bool criticoGlobal = StatusOficialCritico(status);
            // A critical word in the quality or disconnection text makes the alert only pending,
            // never critical, because criticoGlobal looks at status alone.
            bool pendente = estimada || StatusOficialPendente(status) ||
                StatusOficialPendente(qualidade) || StatusOficialPendente(disconnectionCheck);
            if (!criticoGlobal && !pendente)
                return;

            // Detail order is status, quality, disconnection check, then the estimate note;
            // Distinct removes exact duplicate strings only.
            var detalhes = new List<string>();
            if (!string.IsNullOrWhiteSpace(status)) detalhes.Add(status);
            if (!string.IsNullOrWhiteSpace(qualidade)) detalhes.Add("Qualidade da Icc mínima: " + qualidade + ".");
            if (!string.IsNullOrWhiteSpace(disconnectionCheck)) detalhes.Add(disconnectionCheck);
            if (estimada) detalhes.Add("A Icc mínima permanece estimada; desligamento automático e aterramento devem conservar o estado pendente até confirmação da origem.");

            resultado.Alertas.Add(new CheckEletricoAlerta
            {
                Severidade = criticoGlobal ? "Crítico" : "Atenção",
                Tipo = "Dimensionamento - fonte de curto-circuito",
                Elemento = string.IsNullOrWhiteSpace(label) ? "Fonte de curto-circuito" : label,
                ElementIdValue = 0,
                Descricao = string.Join(" ", detalhes.Distinct())
            });
        }

        /// <summary>
        /// Needs 72 fields (index 71 is read). Can add two alerts: one from the branch
        /// breaking-capacity check through AdicionarResultadoOficial, and a Critical one for the
        /// first critical text among five protection results.
        /// </summary>
        private static void VerificarCurtoSnapshotAtual(string[] f, CheckEletricoResultado resultado)
        {
            if (f == null || f.Length < 72 || resultado == null)
                return;

            // In this record the element id sits at field 2, after the circuit label at field 1.
            long id = LerLongSnapshot(f, 2);
            string circuito = DecodificarSnapshot(f, 1);
            string painel = DecodificarSnapshot(f, 3);
            string cabos = DecodificarSnapshot(f, 4);
            string circuitoOrigem = DecodificarSnapshot(f, 5);
            string stageLabel = DecodificarSnapshot(f, 6);
            string branchCheck = DecodificarSnapshot(f, 49);
            string babc = DecodificarSnapshot(f, 50);
            string menorBreakingCapacity = DecodificarSnapshot(f, 54);
            string disconnectStatus = DecodificarSnapshot(f, 59);
            string cableResult = DecodificarSnapshot(f, 69);
            string stepSummary = DecodificarSnapshot(f, 70);
            string status = DecodificarSnapshot(f, 71);

            // Blank parts are dropped, and the cable text is replaced by the stage label when
            // blank; e.g. circuit "C1", panel "QD1", no origin, no cables, stage "Trecho 2" gives
            // "C1 — QD1 — Trecho 2".
            string elemento = string.Join(" — ", new[]
            {
                string.IsNullOrWhiteSpace(circuito) ? "Circuito" : circuito,
                painel,
                string.IsNullOrWhiteSpace(circuitoOrigem) ? string.Empty : "Circuito " + circuitoOrigem,
                !string.IsNullOrWhiteSpace(cabos) ? cabos : stageLabel
            }.Where(x => !string.IsNullOrWhiteSpace(x)));

            // The detail prefix is always added, so a blank calculation status leaves the text
            // ending in "Status do cálculo: ".
            AdicionarResultadoOficial(resultado, branchCheck, "Dimensionamento - capacidade de interrupção", elemento, id,
                "Status do cálculo: " + status, true);

            // Order matters: only the first critical text, in the listed order, is reported, and
            // merely pending texts in these fields never raise this alert.
            string firstProtectionIssue = new[] { babc, menorBreakingCapacity, disconnectStatus, cableResult, stepSummary }
                .FirstOrDefault(StatusOficialCritico);
            if (!string.IsNullOrWhiteSpace(firstProtectionIssue))
            {
                resultado.Alertas.Add(new CheckEletricoAlerta
                {
                    Severidade = "Crítico",
                    Tipo = "Dimensionamento - desligamento automático",
                    Elemento = elemento,
                    ElementIdValue = IdSeguroSnapshot(id),
                    Descricao = "Resultado oficial do Dimensionamento: " + firstProtectionIssue + "."
                });
            }
        }

        /// <summary>
        /// Needs 45 fields (index 44 is read). Surge-protector texts are classified only when field
        /// 2 is "1", and the main residual-current device only when field 28 is "1". All findings
        /// merge into one alert whose severity comes from the most serious non-empty bucket.
        /// </summary>
        private static void VerificarProtecaoPainelSnapshotAtual(string[] f, CheckEletricoResultado resultado)
        {
            if (f == null || f.Length < 45 || resultado == null)
                return;

            string painel = DecodificarSnapshot(f, 1);
            bool dpsConfigurado = string.Equals(f[2], "1", StringComparison.OrdinalIgnoreCase);
            string dpsCompatibilidade = DecodificarSnapshot(f, 26);
            string dpsCoordenacao = DecodificarSnapshot(f, 27);
            bool idrConfigurado = string.Equals(f[28], "1", StringComparison.OrdinalIgnoreCase);
            string idrStatus = DecodificarSnapshot(f, 44);

            var criticos = new List<string>();
            var pendencias = new List<string>();
            var informativos = new List<string>();

            if (dpsConfigurado)
            {
                ClassificarCompatibilidadeDps(dpsCompatibilidade, criticos, pendencias, informativos);
                ClassificarCoordenacaoDps(dpsCoordenacao, criticos, pendencias, informativos);
            }

            if (idrConfigurado)
                ClassificarResultadoProtecao("IDR principal", idrStatus, criticos, pendencias);

            // With nothing classified no alert is added; informative entries alone still produce
            // an "Informativo" alert.
            if (criticos.Count == 0 && pendencias.Count == 0 && informativos.Count == 0)
                return;

            // The description lists critical, then pending, then informative texts, with exact
            // duplicates removed.
            resultado.Alertas.Add(new CheckEletricoAlerta
            {
                Severidade = criticos.Count > 0 ? "Crítico" : pendencias.Count > 0 ? "Atenção" : "Informativo",
                Tipo = "Dimensionamento - proteção do painel",
                Elemento = string.IsNullOrWhiteSpace(painel) ? "Painel" : painel,
                ElementIdValue = 0,
                Descricao = string.Join(" ", criticos.Concat(pendencias).Concat(informativos).Distinct())
            });
        }

        /// <summary>
        /// Valid only when the module text has a header line equal to the grounding marker
        /// (trimmed, case ignored) and at least one later line with six or more tab fields.
        /// Carriage returns are removed so CRLF and LF text split the same way; any exception
        /// yields false.
        /// </summary>
        private static bool ExisteSnapshotAterramentoModularAtualValido(Document doc)
        {
            try
            {
                string dados = LerModuloCheck(doc, SchemaAterramentoCheckGuid);
                if (string.IsNullOrWhiteSpace(dados))
                    return false;

                string[] linhas = dados.Replace("\r", string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (linhas.Length < 2 || !string.Equals((linhas[0] ?? string.Empty).Trim(), "BELRAVEL_ATERRAMENTO_CHECK_V1", StringComparison.OrdinalIgnoreCase))
                    return false;

                return linhas.Skip(1).Any(l => !string.IsNullOrWhiteSpace(l) && l.Split('\t').Length >= 6);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds one consolidated grounding alert from every data row of the module, counting each
        /// problem row once as nonconforming or pending. The module is read again after validation;
        /// any exception ends the check without an alert, since the alert is added last.
        /// </summary>
        private static void VerificarAterramentoModularConsolidadoAtual(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                if (resultado == null || !ExisteSnapshotAterramentoModularAtualValido(doc))
                    return;

                string[] linhas = LerModuloCheck(doc, SchemaAterramentoCheckGuid)
                    .Replace("\r", string.Empty)
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                int nConflitos = 0;
                int nPendencias = 0;
                string esquema = string.Empty;
                List<string> detalhes = new List<string>();

                // Skip(1) drops the header line already checked by the existence test.
                foreach (string linha in linhas.Skip(1))
                {
                    if (string.IsNullOrWhiteSpace(linha)) continue;
                    string[] f = linha.Split('\t');
                    // Same six-field minimum as the existence test; fields 6, 7 and 13 below are
                    // optional and read only when present.
                    if (f.Length < 6) continue;

                    string esquemaLinha = DecodificarSnapshot(f, 0);
                    string statusAterramento = DecodificarSnapshot(f, 5);
                    string statusAdocao = f.Length > 6 ? DecodificarSnapshot(f, 6) : string.Empty;
                    string titulo = f.Length > 7 ? DecodificarSnapshot(f, 7) : string.Empty;
                    string statusDps = f.Length > 13 ? DecodificarSnapshot(f, 13) : string.Empty;

                    // The scheme shown in the alert comes from the first row with a non-blank
                    // scheme.
                    if (string.IsNullOrWhiteSpace(esquema) && !string.IsNullOrWhiteSpace(esquemaLinha))
                        esquema = esquemaLinha;

                    // Rows whose texts only concern TT terms under a TN scheme are skipped and
                    // counted neither as conflicts nor as pending.
                    if (PendenciaTtIncompativelComEsquemaTn(esquemaLinha, statusAterramento, statusAdocao, statusDps)) continue;

                    // This test lacks the "insuficient" term that StatusOficialCritico has, so an
                    // "insufficient" text here can only count as pending if it also contains a
                    // pending term.
                    bool conflito = StatusAterramentoNaoConformeExplicito(statusAterramento) ||
                                    StatusAterramentoNaoConformeExplicito(statusDps);
                    bool pendencia = !conflito &&
                                     (StatusOficialPendente(statusAterramento) ||
                                      StatusOficialPendente(statusDps));

                    if (!conflito && !pendencia) continue;
                    // A conflict takes precedence, so each row increments exactly one counter.
                    if (conflito) nConflitos++; else nPendencias++;

                    // Grounding status is preferred over the surge-protector status. E.g. title
                    // "Eletrodo", status "Pendente", adoption "Adotado" gives "Eletrodo: Pendente
                    // — Adotado"; the adoption text is appended only when its normalized form is
                    // not already contained.
                    string status = !string.IsNullOrWhiteSpace(statusAterramento) ? statusAterramento : statusDps;
                    if (!string.IsNullOrWhiteSpace(titulo))
                        status = titulo + ": " + status;
                    if (!string.IsNullOrWhiteSpace(statusAdocao) &&
                        !NormalizarTextoCheck(status).Contains(NormalizarTextoCheck(statusAdocao)))
                        status += " — " + statusAdocao;

                    if (!string.IsNullOrWhiteSpace(status))
                        detalhes.Add(status.Trim().TrimEnd('.'));
                }

                if (nConflitos == 0 && nPendencias == 0)
                    return;

                // E.g. 1 conflict and 2 pending rows read "…: 1 não conforme | 2 pendentes.",
                // using the singular only for a count of exactly 1.
                var descricao = new List<string>
                {
                    "Resultado oficial consolidado do aterramento: " +
                    nConflitos + " não conforme" + (nConflitos == 1 ? "" : "s") + " | " +
                    nPendencias + " pendente" + (nPendencias == 1 ? "" : "s") + "."
                };
                if (detalhes.Count > 0)
                    descricao.Add(string.Join(" | ", detalhes.Distinct(StringComparer.OrdinalIgnoreCase)) + ".");

                resultado.Alertas.Add(new CheckEletricoAlerta
                {
                    Severidade = nConflitos > 0 ? "Crítico" : "Atenção",
                    Tipo = "Dimensionamento - aterramento",
                    Elemento = string.IsNullOrWhiteSpace(esquema)
                        ? "Sistema de aterramento"
                        : "Esquema " + esquema,
                    ElementIdValue = 0,
                    Descricao = string.Join(" ", descricao)
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Needs 23 fields (index 22 is read). After the TT-under-TN filter, only a critical or
        /// pending status raises an alert. Extra details depend on the scheme: any scheme starting
        /// with "TN" adds PEN texts, exactly "TT" adds electrode, residual-current and
        /// touch-voltage values, and other schemes show only the status.
        /// </summary>
        private static void VerificarAterramentoSnapshotAtual(string[] f, CheckEletricoResultado resultado)
        {
            if (f == null || f.Length < 23 || resultado == null)
                return;

            string esquema = DecodificarSnapshot(f, 1);
            double ra = LerDoubleSnapshot(f, 3);
            double idn = LerDoubleSnapshot(f, 4);
            double ul = LerDoubleSnapshot(f, 5);
            string pen = DecodificarSnapshot(f, 6);
            string checkPen = DecodificarSnapshot(f, 19);
            string tableCheck = DecodificarSnapshot(f, 20);
            string status = DecodificarSnapshot(f, 21);
            bool raInformado = string.Equals(f[22], "1", StringComparison.OrdinalIgnoreCase);

            // Only the status and table-check texts are passed to the filter; the PEN texts are
            // not considered there.
            if (PendenciaTtIncompativelComEsquemaTn(esquema, status, tableCheck)) return;

            if (!StatusOficialCritico(status) && !StatusOficialPendente(status))
                return;

            bool critico = StatusOficialCritico(status);
            var detalhes = new List<string>();
            if (!string.IsNullOrWhiteSpace(status)) detalhes.Add("Resultado oficial: " + status + ".");
            if (esquema.StartsWith("TN", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(pen)) detalhes.Add("Separação PEN: " + pen + ".");
                if (!string.IsNullOrWhiteSpace(checkPen)) detalhes.Add(checkPen);
            }
            else if (string.Equals(esquema, "TT", StringComparison.OrdinalIgnoreCase))
            {
                // The electrode value is printed only when the confirmation flag is "1"; otherwise
                // the fixed "not informed" sentence appears even if a value is stored.
                detalhes.Add(raInformado ? "RA informado/confirmado: " + FormatarNumeroCheck(ra) + " Ω." : "RA não informado/confirmado.");
                // Zero or negative values for the residual-current rating and touch voltage are
                // left out.
                if (idn > 0) detalhes.Add("IΔn: " + FormatarNumeroCheck(idn) + " mA.");
                if (ul > 0) detalhes.Add("UL: " + FormatarNumeroCheck(ul) + " V.");
                if (!string.IsNullOrWhiteSpace(tableCheck)) detalhes.Add(tableCheck);
            }

            resultado.Alertas.Add(new CheckEletricoAlerta
            {
                Severidade = critico ? "Crítico" : "Atenção",
                Tipo = "Dimensionamento - aterramento",
                Elemento = string.IsNullOrWhiteSpace(esquema) ? "Sistema de aterramento" : "Esquema " + esquema,
                ElementIdValue = 0,
                Descricao = string.Join(" ", detalhes.Distinct())
            });
        }

        /// <summary>
        /// Needs 43 fields (index 42 is read). Can add a selectivity alert and a cascade/backup
        /// alert, both always at "Atenção" severity, even when the text is critical.
        /// </summary>
        private static void VerificarSeletividadeSnapshotAtual(string[] f, CheckEletricoResultado resultado)
        {
            if (f == null || f.Length < 43 || resultado == null)
                return;

            long id = LerLongSnapshot(f, 1);
            string painel = DecodificarSnapshot(f, 2);
            string circuitoMontante = DecodificarSnapshot(f, 3);
            string circuitoJusante = DecodificarSnapshot(f, 4);
            string referencia = DecodificarSnapshot(f, 5);
            string relacao = DecodificarSnapshot(f, 23);
            string poder = DecodificarSnapshot(f, 25);
            bool nao1p = string.Equals(f[31], "1", StringComparison.OrdinalIgnoreCase);
            string cascata = DecodificarSnapshot(f, 40);
            string backup = DecodificarSnapshot(f, 41);
            bool cascataDispensada = string.Equals(f[42], "1", StringComparison.OrdinalIgnoreCase);

            // With the field-31 flag not set, any non-blank relation or breaking-capacity text
            // produces an alert, including non-problem text; a critical text produces one even
            // when the flag is set.
            bool temResultado = !nao1p && (!string.IsNullOrWhiteSpace(relacao) || !string.IsNullOrWhiteSpace(poder));
            bool critico = StatusOficialCritico(relacao) || StatusOficialCritico(poder);

            string elemento = string.Join(" — ", new[]
            {
                painel,
                circuitoMontante,
                string.IsNullOrWhiteSpace(circuitoJusante) ? string.Empty : "Circuito " + circuitoJusante,
                referencia
            }.Where(x => !string.IsNullOrWhiteSpace(x)));

            if (temResultado || critico)
            {
                // The relation text is shown whenever non-blank, even if only the
                // breaking-capacity text was critical.
                string statusSelecionado = !string.IsNullOrWhiteSpace(relacao) ? relacao : poder;

                resultado.Alertas.Add(new CheckEletricoAlerta
                {
                    Severidade = "Atenção",
                    Tipo = "Dimensionamento - seletividade",
                    Elemento = elemento,
                    ElementIdValue = IdSeguroSnapshot(id),
                    Descricao = "Resultado oficial da seletividade: " + statusSelecionado + "."
                });
            }

            // The field-42 flag suppresses the cascade/backup alert entirely; otherwise a critical
            // or pending text in either field triggers it, and the cascade text is preferred for
            // display.
            if (!cascataDispensada &&
                (StatusOficialCritico(cascata) || StatusOficialPendente(cascata) ||
                 StatusOficialCritico(backup) || StatusOficialPendente(backup)))
            {
                string statusCascata = !string.IsNullOrWhiteSpace(cascata) ? cascata : backup;
                resultado.Alertas.Add(new CheckEletricoAlerta
                {
                    Severidade = "Atenção",
                    Tipo = "Dimensionamento - cascata/backup",
                    Elemento = elemento,
                    ElementIdValue = IdSeguroSnapshot(id),
                    Descricao = "Resultado oficial da cascata/backup: " + statusCascata + "."
                });
            }
        }

        /// <summary>
        /// Adds "label: status." to the critical list or the pending list; blank text, or text
        /// matching neither test, is dropped. The critical test runs first.
        /// </summary>
        private static void ClassificarResultadoProtecao(
            string rotulo,
            string status,
            List<string> criticos,
            List<string> pendencias)
        {
            if (string.IsNullOrWhiteSpace(status)) return;

            if (StatusOficialCritico(status))
            {
                criticos.Add(rotulo + ": " + status + ".");
            }
            else if (StatusOficialPendente(status))
            {
                pendencias.Add(rotulo + ": " + status + ".");
            }
        }

        /// <summary>
        /// Order matters: critical text first, then "nao comprov", "confirmar" and "nao avaliad" go
        /// to informative. Those three are also pending terms in StatusOficialPendente, so this
        /// branch catches them first, leaving only the other pending terms to reach the pending
        /// list.
        /// </summary>
        private static void ClassificarCompatibilidadeDps(
            string status,
            List<string> criticos,
            List<string> pendencias,
            List<string> informativos)
        {
            if (string.IsNullOrWhiteSpace(status)) return;
            string normalizado = NormalizarTextoCheck(status);

            if (StatusOficialCritico(status))
            {
                criticos.Add("DPS: " + status + ".");
            }
            else if (normalizado.Contains("nao comprov") ||
                     normalizado.Contains("confirmar") ||
                     normalizado.Contains("nao avaliad"))
            {
                // Estado transitório de futura revisão do Dimensionamento: o Check
                // lê os textos preservados do Dimensionamento, sem refazer cálculo.
                informativos.Add("DPS: " + status + ".");
            }
            else if (StatusOficialPendente(status))
            {
                pendencias.Add("DPS: " + status + ".");
            }
        }

        /// <summary>
        /// True only when the normalized text mentions both "dps montante" and "nao configurad",
        /// i.e. the case where no upstream surge protector is configured.
        /// </summary>
        private static bool CoordenacaoDpsNaoAplicavelSemMontante(string status)
        {
            if (string.IsNullOrWhiteSpace(status)) return false;

            string n = NormalizarTextoCheck(status);
            return n.Contains("dps montante") && n.Contains("nao configurad");
        }

        private static string TextoCoordenacaoDpsSemMontante()
        {
            return "Coordenação entre DPS: Não aplicável — não há DPS a montante no alimentador; portanto, não existe par de DPS montante/jusante a coordenar.";
        }

        /// <summary>
        /// Same classification as ClassificarCompatibilidadeDps, but the no-upstream case is
        /// checked first and wins even over text that also contains a critical term; it is reported
        /// with the fixed text, not the stored one.
        /// </summary>
        private static void ClassificarCoordenacaoDps(
            string status,
            List<string> criticos,
            List<string> pendencias,
            List<string> informativos)
        {
            if (string.IsNullOrWhiteSpace(status)) return;
            string normalizado = NormalizarTextoCheck(status);

            if (CoordenacaoDpsNaoAplicavelSemMontante(status))
            {
                informativos.Add(TextoCoordenacaoDpsSemMontante());
            }
            else if (StatusOficialCritico(status))
            {
                criticos.Add("Coordenação do DPS: " + status + ".");
            }
            else if (normalizado.Contains("nao comprov") ||
                     normalizado.Contains("confirmar") ||
                     normalizado.Contains("nao avaliad"))
            {
                // Dependência transitória da auditoria do Dimensionamento: o Check
                // apenas lê os textos preservados, sem refazer cálculo.
                informativos.Add("Coordenação do DPS: " + status + ".");
            }
            else if (StatusOficialPendente(status))
            {
                pendencias.Add("Coordenação do DPS: " + status + ".");
            }
        }

        /// <summary>
        /// Adds an alert only for critical or pending status. Severity is Critical, otherwise
        /// "Atenção" or "Informativo" depending on pendenciaEhAtencao; every caller in this file
        /// passes true. E.g. status "Pendente" with detail "X" gives "Resultado oficial do
        /// Dimensionamento: Pendente. X".
        /// </summary>
        private static void AdicionarResultadoOficial(
            CheckEletricoResultado resultado,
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

            resultado.Alertas.Add(new CheckEletricoAlerta
            {
                Severidade = critico ? "Crítico" : pendenciaEhAtencao ? "Atenção" : "Informativo",
                Tipo = tipo,
                Elemento = string.IsNullOrWhiteSpace(elemento) ? "Dimensionamento" : elemento,
                ElementIdValue = IdSeguroSnapshot(id),
                Descricao = "Resultado oficial do Dimensionamento: " + status + "." +
                    (string.IsNullOrWhiteSpace(detalhe) ? string.Empty : " " + detalhe)
            });
        }


        /// <summary>
        /// True only when the trimmed scheme starts with "TN", the joined non-blank texts contain a
        /// TT-specific term, and none of the TN-relevant terms. E.g. scheme "TN-S" with "pendente:
        /// resistencia do eletrodo ra" returns true and callers drop the row; adding "zs" to the
        /// text makes it false.
        /// </summary>
        private static bool PendenciaTtIncompativelComEsquemaTn(string esquema, params string[] textos)
        {
            try
            {
                // A null scheme is treated as empty, so it returns false and the text is kept.
                if (!(esquema ?? string.Empty).Trim().StartsWith("TN", StringComparison.OrdinalIgnoreCase))
                    return false;

                // A null text array is treated as empty; all-blank input returns false.
                string joined = NormalizarTextoCheck(string.Join(" ", (textos ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x))));
                if (string.IsNullOrWhiteSpace(joined))
                    return false;

                bool temTermoTt =
                    joined.Contains("esquema tt") ||
                    joined.Contains("resistencia do eletrodo ra") ||
                    joined.Contains("ra x i") ||
                    joined.Contains("ra × i") ||
                    joined.Contains("corrente residual estimad") ||
                    joined.Contains("parametros completos de ddr") ||
                    joined.Contains("parametro completo de ddr") ||
                    joined.Contains("ddr") ||
                    joined.Contains("tt sem sensibilidade de idr");

                if (!temTermoTt)
                    return false;

                // "pen" is matched only as a whole word; the other terms are substring tests.
                // Any such term marks the text as TN-relevant and keeps it.
                return !(Regex.IsMatch(joined, @"\bpen\b") ||
                         joined.Contains("laco tn") ||
                         joined.Contains("zs") ||
                         joined.Contains("curva tempo") ||
                         joined.Contains("icc minima") ||
                         joined.Contains("seccionamento") ||
                         joined.Contains("protecao a sobrecorrente"));
            }
            catch
            {
                // On any exception the text is treated as relevant and kept.
                return false;
            }
        }

        /// <summary>
        /// Same keyword test as StatusOficialCritico except for "insuficient", so it flags only
        /// explicit nonconformity.
        /// </summary>
        private static bool StatusAterramentoNaoConformeExplicito(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return false;

            string normalizado = NormalizarTextoCheck(texto);
            return normalizado.Contains("nao ok") ||
                   normalizado.Contains("nao conforme") ||
                   normalizado.Contains("incompativ") ||
                   normalizado.Contains("reprov");
        }

        private static bool StatusOficialCritico(string texto)
        {
            // "Nao OK", "Nao conforme" e "Desligamento incompativel"
            // devem permanecer como pendência efetiva no Check.
            if (string.IsNullOrWhiteSpace(texto)) return false;
            string normalizado = NormalizarTextoCheck(texto);
            // These are substring tests, so a term anywhere in a longer sentence counts; because
            // callers test this before StatusOficialPendente, text containing both kinds of term
            // is treated as critical.
            return normalizado.Contains("nao ok") ||
                   normalizado.Contains("nao conforme") ||
                   normalizado.Contains("incompativ") ||
                   normalizado.Contains("insuficient") ||
                   normalizado.Contains("reprov");
        }

        private static bool StatusOficialPendente(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return false;
            string normalizado = NormalizarTextoCheck(texto);
            // Any one of these substrings marks the text as pending; blank text is never pending.
            return normalizado.Contains("pendente") ||
                   normalizado.Contains("estimativa") ||
                   normalizado.Contains("confirmar") ||
                   normalizado.Contains("nao comprov") ||
                   normalizado.Contains("nao avaliad") ||
                   normalizado.Contains("verificar") ||
                   normalizado.Contains("analise especifica");
        }

        /// <summary>
        /// Clamps a stored id into int range: 0 or less gives 0, above int.MaxValue gives
        /// int.MaxValue; e.g. 3000000000 gives 2147483647.
        /// </summary>
        private static int IdSeguroSnapshot(long id)
        {
            if (id <= 0) return 0;
            if (id > int.MaxValue) return int.MaxValue;
            return (int)id;
        }

        /// <summary>
        /// The return value reports only whether the project-information snapshot held at least one
        /// record; alerts from the modular snapshots do not affect it. Exceptions return false, and
        /// alerts already added stay in resultado.
        /// </summary>
        private static bool VerificarSnapshotDimensionamentoProjeto(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                // Os módulos por aba salvam snapshots independentes e devem ser lidos
                // mesmo quando a release só possui o snapshot global antigo.
                VerificarSnapshotsModularesIndependentes(doc, resultado);

                // O módulo antigo só é lido quando ainda existe em modelos antigos.
                if (doc == null || doc.ProjectInformation == null || resultado == null)
                    return false;

                // Schema.Lookup returns null when the schema is not loaded in the session, which
                // happens in models that never stored this snapshot.
                var schema = Schema.Lookup(SchemaSnapshotDimensionamentoProjetoGuid);
                var field = schema != null ? schema.GetField("DadosDimensionamentoProjeto") : null;
                if (schema == null || field == null)
                    return false;

                var entity = doc.ProjectInformation.GetEntity(schema);
                // An invalid entity means no data was stored under this schema on the project
                // information.
                if (!entity.IsValid())
                    return false;

                string dados = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(dados))
                    return false;

                // Split without removing empty entries; blank lines are skipped in the loop.
                // Unlike the grounding module, the header line is compared without trimming.
                string[] linhas = dados.Replace("\r", string.Empty).Split('\n');
                if (linhas.Length < 2 || (!string.Equals(linhas[0], "BELRAVEL_DIM_PROJ_V1", StringComparison.OrdinalIgnoreCase) &&
                                          !string.Equals(linhas[0], "BELRAVEL_DIM_PROJ_V2", StringComparison.OrdinalIgnoreCase)))
                    return false;

                int registros = 0;
                for (int i = 1; i < linhas.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(linhas[i])) continue;
                    string[] f = linhas[i].Split('\t');
                    if (f.Length == 0) continue;

                    // Rows of types DEMANDA, DPS and ATERRAMENTO are handed to their own verifiers
                    // and counted whatever their length; any other row is a circuit row and needs
                    // 17 fields.
                    string tipoRegistro = f[0] ?? string.Empty;
                    if (string.Equals(tipoRegistro, "DEMANDA", StringComparison.OrdinalIgnoreCase))
                    {
                        registros++;
                        VerificarRegistroDemandaSnapshot(f, resultado);
                        continue;
                    }
                    if (string.Equals(tipoRegistro, "DPS", StringComparison.OrdinalIgnoreCase))
                    {
                        registros++;
                        VerificarRegistroDpsSnapshot(f, resultado);
                        continue;
                    }
                    if (string.Equals(tipoRegistro, "ATERRAMENTO", StringComparison.OrdinalIgnoreCase))
                    {
                        registros++;
                        VerificarRegistroAterramentoSnapshot(f, resultado);
                        continue;
                    }
                    if (f.Length < 17)
                        continue;

                    registros++;

                    // For circuit rows the element id is field 0.
                    long id = LerLongSnapshot(f, 0);
                    string painel = DecodificarSnapshot(f, 1);
                    string circuito = DecodificarSnapshot(f, 2);
                    string codigoCabo = DecodificarSnapshot(f, 3);
                    string status = DecodificarSnapshot(f, 4);
                    double iProjeto = LerDoubleSnapshot(f, 5);
                    double disjuntorCalculado = LerDoubleSnapshot(f, 6);
                    double disjuntorAdotado = LerDoubleSnapshot(f, 7);
                    double secaoCalculada = LerDoubleSnapshot(f, 8);
                    double secaoAdotada = LerDoubleSnapshot(f, 9);
                    string protecaoParalelo = DecodificarSnapshot(f, 10);
                    double queda = LerDoubleSnapshot(f, 11);
                    double quedaTotal = LerDoubleSnapshot(f, 12);
                    double quedaLimite = LerDoubleSnapshot(f, 13);
                    double quedaLimiteGlobal = LerDoubleSnapshot(f, 14);

                    var incompatibilidades = new List<string>();
                    var revisoes = new List<string>();

                    // The 0.001 tolerance absorbs rounding: adopted 31.9995 A against calculated
                    // 32 A is not flagged, while 31.99 A is. Comparisons with a zero value are
                    // skipped.
                    if (disjuntorAdotado > 0 && disjuntorCalculado > 0 && disjuntorAdotado + 0.001 < disjuntorCalculado)
                        incompatibilidades.Add("Disjuntor adotado " + FormatarNumeroCheck(disjuntorAdotado) + " A inferior ao disjuntor calculado " + FormatarNumeroCheck(disjuntorCalculado) + " A.");
                    if (iProjeto > 0 && disjuntorAdotado > 0 && disjuntorAdotado + 0.001 < iProjeto)
                        incompatibilidades.Add("Disjuntor adotado " + FormatarNumeroCheck(disjuntorAdotado) + " A menor que a corrente de projeto " + FormatarNumeroCheck(iProjeto) + " A.");
                    if (secaoAdotada > 0 && secaoCalculada > 0 && secaoAdotada + 0.001 < secaoCalculada)
                        incompatibilidades.Add("Seção adotada " + FormatarNumeroCheck(secaoAdotada) + " mm² menor que a seção final calculada " + FormatarNumeroCheck(secaoCalculada) + " mm².");

                    string protecaoNorm = NormalizarTextoCheck(protecaoParalelo);
                    // The normalized text is tested, but the stored text is quoted as it was
                    // saved.
                    if (!string.IsNullOrWhiteSpace(protecaoNorm) &&
                        (protecaoNorm.Contains("nao ok") || protecaoNorm.Contains("insuficiente")))
                        incompatibilidades.Add("Resultado salvo pelo Dimensionamento: " + protecaoParalelo + ".");

                    // Tolerance 0.0001: with a limit of 4, a drop of 4.00005% is not flagged and
                    // 4.001% is; a zero limit disables the test.
                    if (quedaLimite > 0 && queda > quedaLimite + 0.0001)
                        revisoes.Add("Queda do trecho " + FormatarNumeroCheck(queda) + "% acima do limite " + FormatarNumeroCheck(quedaLimite) + "%.");
                    if (quedaLimiteGlobal > 0 && quedaTotal > quedaLimiteGlobal + 0.0001)
                        revisoes.Add("Queda acumulada " + FormatarNumeroCheck(quedaTotal) + "% acima do limite global " + FormatarNumeroCheck(quedaLimiteGlobal) + "%.");

                    // At most one alert per row: any incompatibility makes it Critical with the
                    // incompatible type, and limit overruns alone make it an Attention review.
                    if (incompatibilidades.Count > 0 || revisoes.Count > 0)
                    {
                        string nome = MontarNomeSnapshotDimensionamento(painel, circuito, codigoCabo, status);
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = incompatibilidades.Count > 0 ? "Crítico" : "Atenção",
                            Tipo = incompatibilidades.Count > 0 ? "Dimensionamento - resultado incompatível" : "Dimensionamento - revisar limites",
                            Elemento = nome,
                            ElementIdValue = id > 0 ? (int)Math.Min(id, int.MaxValue) : 0,
                            Descricao = string.Join(" ", incompatibilidades.Concat(revisoes).Distinct())
                        });
                    }
                }

                // True as soon as one record was counted, even if no alert was raised.
                return registros > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
