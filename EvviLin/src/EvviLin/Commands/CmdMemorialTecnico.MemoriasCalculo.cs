/*
 * Builds the HTML fragments for the calculation sections of the technical memorial: short circuit,
 * grounding, selectivity, demand, correction factors and the residual-current device dispatch.
 * Most sections render results already recorded by the Dimensionamento in the snapshot's
 * string-array rows, and read them only to classify and display them. Demand, factors and
 * residual-current devices each check first whether the snapshot has usable data, and otherwise
 * fall back to panel or circuit objects. Every generator appends to its own StringBuilder and
 * returns the markup with a wrapping div, so the sections can be produced in any order.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml.Linq;

namespace EvviLin.Commands
{
    public partial class CmdMemorialTecnico : IExternalCommand
    {
        // =============================
        // GERAR MEMÓRIA
        // =============================
        private static string GerarMemoriaCurtoCircuitoSnapshot(DadosMemorial dados)
        {
            // Expects dados.Snapshot to be non-null, because there is no guard here, unlike
            // GerarMemoriaAterramento. The method emits one circuit card per short-circuit row,
            // and each card's content depends on whether that row is a simplified study.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div class='protection-list'>");

            foreach (string[] row in dados.Snapshot.Curtos)
            {
                bool simplificado = CurtoEhEstudoSimplificado(dados, row);
                string status = S(row, 49);
                string statusNorm = Normalizar(status);
                // "NAO CONFORME" does not start with "CONFORME", so the two flags cannot both be
                // true. Any status matching neither prefix, blank included, is shown as PENDENTE.
                bool conforme = statusNorm.StartsWith("CONFORME");
                bool nao = statusNorm.StartsWith("NAO CONFORME");
                // A conforming row is labelled "CAPACIDADE SUFICIENTE" rather than "CONFORME",
                // because this card reports the breaking-capacity check.
                string statusClass = conforme ? "CAPACIDADE SUFICIENTE" : nao ? "NÃO CONFORME" : "PENDENTE";

                // Links the short-circuit row to its circuit by comparing two normalized keys:
                // S(c, 4) against S(row, 3) and S(c, 5) against S(row, 5). The first match wins.
                // With no match circ is null, so the row is treated as non-parallel.
                string[] circ = dados.Snapshot.Circuitos.FirstOrDefault(c =>
                    Normalizar(S(c, 4)) == Normalizar(S(row, 3)) &&
                    Normalizar(S(c, 5)) == Normalizar(S(row, 5)));
                bool paralelo = circ != null && NB(circ, 3);
                // For parallel circuits the destination comes from the circuit row. If that comes
                // back blank, the next line falls back to the short-circuit row's own destination.
                string destino = paralelo ? DestinoSnapshotCircuito(circ) : S(row, 6);
                if (string.IsNullOrWhiteSpace(destino)) destino = S(row, 6);
                // Math.Max keeps the count at one or more. For example, a recorded 0 displays as a
                // single conductor, while 3 displays as "3 × 16 mm²/fase" when the section is 16.
                int fases = paralelo ? Math.Max(1, NI(circ, 69)) : 1;
                string fabricanteModelo = ((S(row, 43) ?? string.Empty) + " " + (S(row, 45) ?? string.Empty)).Trim();
                string reqCurva = ValorOuNaoInformado(S(row, 72));
                string reqModelo = ValorOuNaoInformado(S(row, 74));
                // A designer request counts when the curve request is anything other than
                // "Automático", blank included, or when a non-blank model request is not
                // "Automático". For example, curve "Automático" with an empty model gives false,
                // and curve "C" gives true.
                bool temSolicitacaoAmpla = !string.Equals(S(row, 72), "Automático", StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(S(row, 74)) && !string.Equals(S(row, 74), "Automático", StringComparison.OrdinalIgnoreCase));
                // Precedence: the manufacturer and model text if any. Otherwise, when a request
                // was made, no compatible model is reported. Otherwise, a rated current above
                // 0.0001 A means nothing was picked from the catalogue. Otherwise the value is
                // "Não informado".
                string disjuntorTexto = !string.IsNullOrWhiteSpace(fabricanteModelo)
                    ? fabricanteModelo
                    : temSolicitacaoAmpla ? "Nenhum modelo compatível com a solicitação" : N(row, 40) > 0.0001 ? "Não selecionado no catálogo" : "Não informado";

                sb.AppendLine("<article class='circuit-card'>");
                sb.AppendLine("<div class='circuit-title'><div><span>" + H(S(row, 1) + " • " + S(row, 3)) + "</span><b>Circuito " + H(NumeroCircuitoExibicao(dados, S(row, 5))) + "</b><small>" + H(destino) + "</small></div>" + StatusBadge(statusClass, conforme) + "</div>");
                sb.AppendLine("<div class='circuit-metrics'>");
                sb.AppendLine(MiniMetric("Icc crítica", NumUnidade(N(row, 35), "kA", 3) + " (" + ValorOuNaoInformado(S(row, 36)) + ")"));
                sb.AppendLine(MiniMetric("Icc mínima de atuação", NumUnidade(N(row, 37), "kA", 3)));
                sb.AppendLine(MiniMetric("Qualidade da mínima", simplificado ? "Nível de estudo simplificado" : ValorOuNaoInformado(S(row, 39))));
                sb.AppendLine(MiniMetric("Icc F-F máx./mín.", NumUnidade(N(row, 29), "kA", 3) + " / " + NumUnidade(N(row, 30), "kA", 3)));
                sb.AppendLine(MiniMetric("Icc F-N máx./mín.", NumUnidade(N(row, 31), "kA", 3) + " / " + NumUnidade(N(row, 32), "kA", 3)));
                sb.AppendLine(MiniMetric("Icc F-PE máx./mín.", NumUnidade(N(row, 33), "kA", 3) + " / " + NumUnidade(N(row, 34), "kA", 3)));
                sb.AppendLine(MiniMetric("Fabricante / modelo do disjuntor", disjuntorTexto));
                sb.AppendLine(MiniMetric("Disjuntor adotado / curva real / Icn-Icu", NumUnidade(N(row, 40), "A", 0) + " / " + ValorOuNaoInformado(S(row, 41)) + " / " + NumUnidade(N(row, 42), "kA", 2)));
                // The request line appears only when temSolicitacaoAmpla holds. The model part is
                // dropped when the model request reads "Automático", leaving only the curve.
                if (temSolicitacaoAmpla)
                    sb.AppendLine(MiniMetric("Solicitação do projetista", "Curva " + reqCurva + (string.Equals(reqModelo, "Automático", StringComparison.OrdinalIgnoreCase) ? string.Empty : " / modelo " + reqModelo)));
                sb.AppendLine("</div>");

                // Parallel circuits show the per-phase section multiplied by the cable count.
                // Otherwise only the section is shown.
                string condutores = fases > 1 ? fases.ToString(CultureInfo.CurrentCulture) + " × " + NumUnidade(N(row, 11), "mm²", 2) + "/fase" : NumUnidade(N(row, 11), "mm²", 2);
                string reg = paralelo ? " Cabos em paralelo/fase: " + fases.ToString(CultureInfo.CurrentCulture) + "." : string.Empty;
                sb.AppendLine("<div class='technical-note'><b>Condutores:</b> Fases=" + H(condutores) + "; N=" + H(NumUnidade(N(row, 12), "mm²", 2)) + "; PE=" + H(NumUnidade(N(row, 13), "mm²", 2)) + "." + H(reg) + " " + H(ValorOuNaoInformado(S(row, 16))) + "</div>");
                // Simplified studies expose only the circuit impedance magnitude. Full studies
                // split it into resistance and reactance, and both forms end with the same total
                // impedance.
                if (simplificado)
                    sb.AppendLine("<div class='technical-note'><b>Impedâncias:</b> Z painel=" + H(NumUnidade(N(row, 17), "Ω", 6)) + "; Z circuito=" + H(NumUnidade(N(row, 25), "Ω", 6)) + "; Z total=" + H(NumUnidade(N(row, 26), "Ω", 6)) + ".</div>");
                else
                    sb.AppendLine("<div class='technical-note'><b>Impedâncias:</b> Z painel=" + H(NumUnidade(N(row, 17), "Ω", 6)) + "; R circuito=" + H(NumUnidade(N(row, 23), "Ω", 6)) + "; X circuito=" + H(NumUnidade(N(row, 24), "Ω", 6)) + "; Z total=" + H(NumUnidade(N(row, 26), "Ω", 6)) + ".</div>");
                // The breaking-capacity result is the recorded status, shown as-is. The Icn/Icu
                // and critical Icc values are printed beside it for reference and not compared
                // here.
                sb.AppendLine("<div class='criterion-note'><b>Capacidade de interrupção — resultado oficial do Dimensionamento:</b> " + H(ValorOuNaoInformado(status)) + ". Critério apresentado: Icn/Icu ≥ Icc crítica (" + H(NumUnidade(N(row, 42), "kA", 2)) + " / " + H(NumUnidade(N(row, 35), "kA", 3)) + ").</div>");
                // In simplified studies disconnection is always stated as conforming. The
                // reference time is appended only when it is positive.
                if (simplificado)
                    sb.AppendLine("<div class='criterion-note'><b>Desligamento automático:</b> Conforme — nível de estudo simplificado" + (N(row, 52) > 0 ? " | <b>tempo máximo de referência:</b> " + H(NumUnidade(N(row, 52), "s", 3)) : string.Empty) + ".</div>");
                else
                    sb.AppendLine("<div class='criterion-note'><b>Desligamento automático:</b> " + H(ValorOuNaoInformado(S(row, 50))) + " | <b>verificação do tempo:</b> " + H(ValorOuNaoInformado(S(row, 54))) + " | <b>método:</b> " + H(ValorOuNaoInformado(S(row, 53))) + " | <b>limite:</b> " + H(NumUnidade(N(row, 52), "s", 3)) + ".</div>");
                // The short-circuit calculation status is shown only for full studies.
                if (!simplificado)
                    sb.AppendLine("<div class='technical-note'><b>Status do cálculo de curto:</b> " + H(ValorOuNaoInformado(S(row, 71))) + ".</div>");
                sb.AppendLine("</article>");
            }

            sb.AppendLine("</div>");
            return sb.ToString();
        }
        /// <summary>
        /// Renders grounding in two passes. The first emits one card per grounding record. The
        /// second emits one card per short-circuit row whose panel has a grounding scheme, using
        /// the TN or TT results stored on that row.
        /// </summary>
        private static string GerarMemoriaAterramento(DadosMemorial dados)
        {
            // O Memorial é consumidor somente leitura. A classificação e o texto normativo
            // exibidos são espelhos das colunas geradas pelo Dimensionamento no snapshot.
            if (dados?.Snapshot == null || !dados.Snapshot.Disponivel || dados.Snapshot.Aterramentos.Count == 0)
                return "<div class='empty'>Nenhum resultado de aterramento foi encontrado no snapshot do Dimensionamento.</div>";

            // Computed once over all grounding records. If any TT record has a confirmed RA, every
            // TT short-circuit card in the second pass shows RA values, whichever panel it belongs
            // to.
            bool raOficialTt = dados.Snapshot.Aterramentos.Any(a =>
                Normalizar(S(a, 1)) == "TT" && NB(a, 22));
            // A snapshot-wide flag that controls only the TN criterion note of the first pass. The
            // second pass decides per row with CurtoEhEstudoSimplificado.
            bool snapshotSimplificado = SnapshotInteiramenteSimplificado(dados);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div class='protection-list'>");

            // ---- Seção 1/2 — TN PEN e TT: resultados específicos do aterramento ----
            foreach (string[] ati in dados.Snapshot.Aterramentos)
            {
                string esquema = S(ati, 1);
                string esquemaNorm = Normalizar(esquema);
                // Any scheme name starting with "TN" enters the TN branch. Only TN-C-S, TN-S and
                // TN-C get a PEN separation metric, so any other TN variant shows topology and
                // summary only.
                bool tn = esquemaNorm.StartsWith("TN");
                bool tnCs = esquemaNorm == "TN-C-S";
                bool tnS = esquemaNorm == "TN-S";
                bool tnC = esquemaNorm == "TN-C";
                bool tt = esquemaNorm == "TT";
                // RA counts only for TT records whose confirmation flag is set. Otherwise the RA
                // metric and the criterion note say it was not informed, so a stored zero is never
                // presented as a resistance.
                bool raTt = tt && NB(ati, 22);

                string status = S(ati, 21);
                string statusNorm = Normalizar(status);
                bool conforme = statusNorm.StartsWith("CONFORME");
                bool nao = statusNorm.StartsWith("NAO CONFORME");
                // Unlike the short-circuit card, a conforming grounding record is labelled plainly
                // "CONFORME".
                string statusClass = conforme ? "CONFORME" : nao ? "NÃO CONFORME" : "PENDENTE";

                sb.AppendLine("<article class='circuit-card'>");
                sb.AppendLine("<div class='circuit-title'><div><span>Esquema de aterramento</span><b>" + H(esquema) + "</b><small>Proteção contra choque e desligamento automático</small></div>" + StatusBadge(statusClass, conforme) + "</div>");
                sb.AppendLine("<div class='circuit-metrics'>");
                sb.AppendLine(MiniMetric("U0", NumUnidade(N(ati, 2), "V", 0)));
                if (tn)
                {
                    if (tnCs) sb.AppendLine(MiniMetric("Separação PEN", ValorOuNaoInformado(S(ati, 6))));
                    else if (tnS) sb.AppendLine(MiniMetric("Separação PEN", "Não aplicável — N e PE já separados a montante"));
                    else if (tnC) sb.AppendLine(MiniMetric("Separação PEN", "Não realizada neste trecho — condutor PEN permanece combinado"));
                    sb.AppendLine(MiniMetric("Topologia", ValorOuNaoInformado(S(ati, 9))));
                    sb.AppendLine(MiniMetric("Resumo TN", ValorOuNaoInformado(S(ati, 19))));
                }
                else if (tt)
                {
                    sb.AppendLine(MiniMetric("RA", raTt ? NumUnidade(N(ati, 3), "Ω", 3) : "Não informado/confirmado"));
                    sb.AppendLine(MiniMetric("IΔn de referência", NumUnidade(N(ati, 4), "mA", 0)));
                    sb.AppendLine(MiniMetric("UL", NumUnidade(N(ati, 5), "V", 0)));
                    sb.AppendLine(MiniMetric("Topologia", ValorOuNaoInformado(S(ati, 9))));
                    sb.AppendLine(MiniMetric("Resumo TT", ValorOuNaoInformado(S(ati, 20))));
                }
                else
                {
                    // Schemes that are neither TN nor TT, such as IT or an empty name, show only
                    // the topology.
                    sb.AppendLine(MiniMetric("Topologia", ValorOuNaoInformado(S(ati, 9))));
                }
                sb.AppendLine("</div>");

                if (tn)
                {
                    if (snapshotSimplificado)
                        sb.AppendLine("<div class='criterion-note'><b>Critério do esquema TN:</b> resultado apresentado conforme o nível de estudo simplificado gravado pelo Dimensionamento.</div>");
                    else
                        sb.AppendLine("<div class='criterion-note'><b>Critério do esquema TN:</b> o resultado final abaixo é o gravado pelo Dimensionamento. Zs × Ia (magn.) ≤ U0 é apenas o patamar magnético conservador; quando ele não é comprovado e Icc mínima ainda é superior a In, a conclusão permanece pendente da curva tempo × corrente, sem ser convertida automaticamente em não conformidade.</div>");
                }
                else if (tt)
                {
                    if (raTt)
                        sb.AppendLine("<div class='criterion-note'><b>Critério do esquema TT:</b> RA foi informado/confirmado no Dimensionamento. A conclusão por RA × IΔn ≤ UL abaixo é apresentada sem recalcular o resultado no Memorial.</div>");
                    else
                        sb.AppendLine("<div class='criterion-note'><b>Critério do esquema TT:</b> RA não foi informado/confirmado. O Memorial preserva o estado PENDENTE do Dimensionamento e não interpreta RA = 0 Ω como resistência válida.</div>");
                }

                sb.AppendLine("<div class='technical-note'><b>Entrada:</b> " + H(ValorOuNaoInformado(S(ati, 7))) + ". <b>Saída:</b> " + H(ValorOuNaoInformado(S(ati, 8))) + ".</div>");
                sb.AppendLine("<div class='criterion-note'><b>Resultado consolidado oficial:</b> " + H(ValorOuNaoInformado(status)) + "</div>");
                sb.AppendLine("</article>");
            }

            // ---- Seções 3/4 — resultados TN e TT gravados pelo Dimensionamento em Curto_Circuito ----
            foreach (string[] row in dados.Snapshot.Curtos)
            {
                bool curtoSimplificado = CurtoEhEstudoSimplificado(dados, row);
                // Trimmed and upper-cased before comparison. Rows with no panel scheme are
                // skipped, so this pass lists only circuits whose panel scheme was recorded.
                string esquemaPainel = S(row, 55).Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(esquemaPainel))
                    continue;

                // TN panels take the status at index 59 and TT panels the one at index 69. Any
                // other scheme gets an empty status, which falls through to PENDENTE.
                string statusTn = esquemaPainel.StartsWith("TN") ? S(row, 59) : esquemaPainel == "TT" ? S(row, 69) : string.Empty;
                string statusTnNorm = Normalizar(statusTn);
                bool conformeTn = statusTnNorm.StartsWith("CONFORME");
                bool estimativaTn = statusTnNorm.StartsWith("ESTIMATIVA FAVORAVEL");
                // Checks also catch a preliminary non-conformity that appears after other text.
                // Because estimates are tested first, a status starting with "ESTIMATIVA
                // FAVORAVEL" stays an estimate even if it contains that phrase.
                bool naoConformeTn = statusTnNorm.StartsWith("NAO CONFORME") ||
                    statusTnNorm.Contains("NAO CONFORME PRELIMINAR");
                string classeTn = conformeTn ? "CONFORME" : estimativaTn ? "ESTIMATIVA — CONFIRMAR" : naoConformeTn ? "NÃO CONFORME" : "PENDENTE";

                sb.AppendLine("<article class='circuit-card'>");
                // Only a conforming status is passed as positive to StatusBadge. Estimates and
                // pending results share the non-positive badge and differ only in the label text.
                sb.AppendLine("<div class='circuit-title'><div><span>" + H(S(row, 3)) + "</span><b>Circuito " + H(NumeroCircuitoExibicao(dados, S(row, 5))) + "</b><small>" + H(esquemaPainel) + "</small></div>" + StatusBadge(classeTn, conformeTn) + "</div>");
                sb.AppendLine("<div class='circuit-metrics'>");

                if (esquemaPainel.StartsWith("TN"))
                {
                    sb.AppendLine(MiniMetric("Icc mínima de atuação", NumUnidade(N(row, 37), "kA", 3)));
                    sb.AppendLine(MiniMetric("In", NumUnidade(N(row, 40), "A", 0)));
                    sb.AppendLine(MiniMetric("Ia magn. conservadora", NumUnidade(N(row, 47), "A", 0)));
                    sb.AppendLine(MiniMetric("U0", NumUnidade(N(row, 56), "V", 0)));
                    if (!curtoSimplificado)
                    {
                        sb.AppendLine(MiniMetric("Zs", NumUnidade(N(row, 57), "Ω", 6)));
                        sb.AppendLine(MiniMetric("Zs × Ia (magn.)", NumUnidade(N(row, 58), "V", 2)));
                    }
                    // Each scheme branch closes the metrics div itself, because the notes that
                    // follow must sit outside it. The fallback branch closes it on the same line
                    // as its note.
                    sb.AppendLine("</div>");
                    // In simplified rows, Zs and Zs × Ia were omitted above and the result is
                    // fixed text. The reference time is added only when positive.
                    if (curtoSimplificado)
                    {
                        sb.AppendLine("<div class='criterion-note'><b>Resultado:</b> Conforme — nível de estudo simplificado.</div>");
                        if (N(row, 52) > 0) sb.AppendLine("<div class='technical-note'><b>Tempo máximo de referência:</b> " + H(NumUnidade(N(row, 52), "s", 3)) + ".</div>");
                    }
                    else
                    {
                        sb.AppendLine("<div class='criterion-note'><b>Resultado TN oficial:</b> " + H(ValorOuNaoInformado(S(row, 59))) + "</div>");
                        sb.AppendLine("<div class='technical-note'><b>Tempo de desligamento:</b> " + H(ValorOuNaoInformado(S(row, 54))) + " | <b>método:</b> " + H(ValorOuNaoInformado(S(row, 53))) + " | <b>limite:</b> " + H(NumUnidade(N(row, 52), "s", 3)) + ". O valor Zs × Ia é apresentado somente como diagnóstico do patamar magnético conservador.</div>");
                    }
                }
                else if (esquemaPainel == "TT")
                {
                    // Uses the snapshot-wide raOficialTt rather than a per-row flag, so an
                    // unconfirmed RA shows "Não informado/confirmado" instead of the stored
                    // number.
                    sb.AppendLine(MiniMetric("RA", raOficialTt ? NumUnidade(N(row, 65), "Ω", 3) : "Não informado/confirmado"));
                    sb.AppendLine(MiniMetric("IΔn", NumUnidade(N(row, 61), "mA", 0)));
                    if (!curtoSimplificado)
                        sb.AppendLine(MiniMetric("RA × IΔn", raOficialTt && N(row, 67) > 0 ? NumUnidade(N(row, 67), "V", 2) : "Não avaliado"));
                    sb.AppendLine(MiniMetric("UL", NumUnidade(N(row, 66), "V", 0)));
                    sb.AppendLine(MiniMetric("Origem do IDR", ValorOuNaoInformado(S(row, 63))));
                    sb.AppendLine(MiniMetric("Classe do IDR", ValorOuNaoInformado(S(row, 64))));
                    sb.AppendLine("</div>");
                    if (curtoSimplificado)
                    {
                        sb.AppendLine("<div class='criterion-note'><b>Resultado:</b> Conforme — nível de estudo simplificado.</div>");
                    }
                    else
                    {
                        sb.AppendLine("<div class='criterion-note'><b>Resultado TT oficial:</b> " + H(ValorOuNaoInformado(S(row, 69))) + "</div>");
                        // The reference limit is appended only when positive. Either way the line
                        // ends with a period.
                        sb.AppendLine("<div class='technical-note'><b>Tempo do IDR:</b> " + H(ValorOuNaoInformado(S(row, 70))) + (N(row, 68) > 0 ? " | <b>limite de referência:</b> " + H(NumUnidade(N(row, 68), "s", 3)) + "." : ".") + "</div>");
                    }
                }
                else
                {
                    sb.AppendLine("</div><div class='criterion-note'>" + H(ValorOuNaoInformado(statusTn)) + "</div>");
                }

                sb.AppendLine("</article>");
            }

            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Classifica o estado de seletividade a partir do texto gravado no dimensionamento.
        /// Não recalcula a decisão normativa no Memorial.
        /// </summary>
        private static EstadoSeletividadeMemorial ClassificarSeletividade(string[] registro)
        {
            // The two texts are joined before normalizing, so a match in either one counts.
            // Non-conformity is tested before "not evaluated", and the proof flag at index 31 is
            // consulted only when neither phrase appears. For example, a text containing "não
            // conforme" yields NaoConforme even with the flag set. "NAO AVALIAD" matches both
            // "AVALIADA" and "AVALIADO".
            string texto = Normalizar((S(registro, 23) ?? string.Empty) + " " + (S(registro, 24) ?? string.Empty));
            if (texto.Contains("NAO CONFORME"))
                return EstadoSeletividadeMemorial.NaoConforme;
            if (texto.Contains("NAO AVALIAD"))
                return EstadoSeletividadeMemorial.NaoAvaliada;
            if (NB(registro, 31))
                return EstadoSeletividadeMemorial.Comprovada;
            return EstadoSeletividadeMemorial.NaoComprovada;
        }

        /// <summary>
        /// The default arm covers NaoComprovada as well as any other enum value.
        /// </summary>
        private static string RotuloEstadoSeletividade(EstadoSeletividadeMemorial estado)
        {
            switch (estado)
            {
                case EstadoSeletividadeMemorial.Comprovada: return "SELETIVIDADE COMPROVADA";
                case EstadoSeletividadeMemorial.NaoConforme: return "NÃO CONFORME";
                case EstadoSeletividadeMemorial.NaoAvaliada: return "NÃO AVALIADA";
                default: return "NÃO COMPROVADA";
            }
        }

        /// <summary>
        /// Like the short-circuit section, this relies on dados.Snapshot being non-null. It emits
        /// one card per selectivity record.
        /// </summary>
        private static string GerarMemoriaSeletividadeSnapshot(DadosMemorial dados)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div class='protection-list'>");
            foreach (string[] row in dados.Snapshot.Seletividades)
            {
                EstadoSeletividadeMemorial estado = ClassificarSeletividade(row);
                bool seletivo = estado == EstadoSeletividadeMemorial.Comprovada;
                bool naoConforme = estado == EstadoSeletividadeMemorial.NaoConforme;
                bool cascata = NB(row, 42);
                // Only proven and non-conforming states get a coloured badge. Unproven and
                // not-evaluated states are marked informative with a neutral badge, so they are
                // not shown as failures.
                string badge = seletivo
                    ? StatusBadge(RotuloEstadoSeletividade(estado), true)
                    : naoConforme
                        ? StatusBadge(RotuloEstadoSeletividade(estado), false)
                        : StatusBadgeNeutro("INFORMATIVO — " + RotuloEstadoSeletividade(estado));

                sb.AppendLine("<article class='circuit-card'>");
                sb.AppendLine("<div class='circuit-title'><div><span>" + H(ValorOuNaoInformado(S(row, 2))) + "</span><b>" + H(S(row, 3) + " • " + NumeroCircuitoExibicao(dados, S(row, 4))) + "</b><small>" + H(S(row, 5)) + "</small></div>" + badge + "</div>");
                sb.AppendLine("<div class='circuit-metrics'>");
                // Upstream and downstream device names are built from two fields joined by a
                // space.
                sb.AppendLine(MiniMetric("Montante", ValorOuNaoInformado(S(row, 10) + " " + S(row, 11))));
                sb.AppendLine(MiniMetric("Montante In / curva / Icn", NumUnidade(N(row, 7), "A", 0) + " / " + ValorOuNaoInformado(S(row, 8)) + " / " + NumUnidade(N(row, 9), "kA", 2)));
                sb.AppendLine(MiniMetric("Jusante", ValorOuNaoInformado(S(row, 16) + " " + S(row, 17))));
                sb.AppendLine(MiniMetric("Jusante In / curva / Icn", NumUnidade(N(row, 13), "A", 0) + " / " + ValorOuNaoInformado(S(row, 14)) + " / " + NumUnidade(N(row, 15), "kA", 2)));
                sb.AppendLine(MiniMetric("Icc no barramento", NumUnidade(N(row, 19), "kA", 3)));
                sb.AppendLine(MiniMetric("Tensão circuito / tabela", NumUnidade(N(row, 26), "V", 0) + " / " + NumUnidade(N(row, 27), "V", 0)));
                sb.AppendLine(MiniMetric("Limite seletivo", NumUnidade(N(row, 29), "kA", 3)));
                sb.AppendLine(MiniMetric("Fonte da tabela", ValorOuNaoInformado(S(row, 30))));
                sb.AppendLine("</div>");
                sb.AppendLine("<div class='criterion-note'><b>Seletividade:</b> " + H(ValorOuNaoInformado(S(row, 23))) + "</div>");
                // The generic result line is written only when that text is non-blank.
                if (!string.IsNullOrWhiteSpace(S(row, 24)))
                    sb.AppendLine("<div class='technical-note'><b>Resultado genérico:</b> " + H(S(row, 24)) + "</div>");
                // The combined cascade capacity is appended only when the cascade flag at index 42
                // is set. Otherwise only the cascade text is shown.
                sb.AppendLine("<div class='technical-note'><b>Cascata/backup:</b> " + H(ValorOuNaoInformado(S(row, 40))) + (cascata ? " — capacidade combinada " + H(NumUnidade(N(row, 37), "kA", 2)) : string.Empty) + ".</div>");
                sb.AppendLine("</article>");
            }
            sb.AppendLine("</div>");
            return sb.ToString();
        }
        /// <summary>
        /// Uses the snapshot renderer when the snapshot is available and has general-entry rows or
        /// any circuit with the flag at index 3 set. Otherwise it builds demand cards from the
        /// panel objects.
        /// </summary>
        private static string GerarMemoriaDemanda(DadosMemorial dados)
        {
            if (dados?.Snapshot != null && dados.Snapshot.Disponivel &&
                (dados.Snapshot.EntradasGerais.Count > 0 || dados.Snapshot.Circuitos.Any(x => NB(x, 3))))
                return GerarMemoriaDemandaSnapshot(dados);

            // Keeps panels where any of installed power, demanded power or demand factor is
            // positive. If none remain, an empty-state message is returned.
            List<PainelInfo> ps = dados.Paineis.Where(x => x.PotenciaInstaladaVa > 0 || x.PotenciaDemandadaVa > 0 || x.FatorDemanda > 0).ToList();
            if (ps.Count == 0) return "<div class='empty'>Nenhum dado de demanda foi encontrado nos painéis.</div>";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div class='calc-grid'>");
            foreach (PainelInfo p in ps)
            {
                // Recomputed only when both inputs are positive. For example, 10000 VA × 0.8 gives
                // 8000 VA. Otherwise the value is 0 and the substitution line is omitted.
                double demandaCalc = p.PotenciaInstaladaVa > 0 && p.FatorDemanda > 0 ? p.PotenciaInstaladaVa * p.FatorDemanda : 0;

                sb.AppendLine("<article class='calc-card'>");
                sb.AppendLine("<div class='calc-head'><b>" + H(p.Nome) + "</b><span>Demanda</span></div>");
                sb.AppendLine("<div class='equation'>S<sub>dem</sub> = S<sub>inst</sub> × FD</div>");

                if (p.PotenciaInstaladaVa > 0 && p.FatorDemanda > 0)
                    sb.AppendLine("<div class='substitution'>" + H(Formatar(p.PotenciaInstaladaVa, 0)) + " VA × " + H(Formatar(p.FatorDemanda, 3)) + " = <b>" + H(Formatar(demandaCalc, 0)) + " VA</b></div>");

                sb.AppendLine("<dl class='calc-data'>");
                sb.AppendLine("<dt>Potência instalada</dt><dd>" + H(NumUnidade(p.PotenciaInstaladaVa, "VA", 0)) + "</dd>");
                sb.AppendLine("<dt>Fator de demanda</dt><dd>" + H(Num(p.FatorDemanda, 3)) + "</dd>");
                sb.AppendLine("<dt>Potência demandada gravada</dt><dd>" + H(NumUnidade(p.PotenciaDemandadaVa, "VA", 0)) + "</dd>");
                sb.AppendLine("<dt>Corrente de projeto</dt><dd>" + H(NumUnidade(p.CorrenteProjetoA, "A", 2)) + "</dd>");
                sb.AppendLine("<dt>Concessionária</dt><dd>" + H(string.IsNullOrWhiteSpace(p.Concessionaria) ? "Não informada" : p.Concessionaria) + "</dd>");
                sb.AppendLine("<dt>Regra</dt><dd title='" + H(p.RegraDemanda) + "'>" + H(ResumirRegraDemanda(p.RegraDemanda)) + "</dd>");
                sb.AppendLine("</dl>");

                // The tolerance is 1 VA. A recorded 8000.5 VA against a computed 8000 VA is
                // COERENTE, while 8100 VA is CONFERIR. When either value is zero the difference is
                // taken as 0, so the badge shows COERENTE.
                double diffDemanda = p.PotenciaDemandadaVa > 0 && demandaCalc > 0 ? Math.Abs(p.PotenciaDemandadaVa - demandaCalc) : 0;
                string demandaCheck = diffDemanda <= 1.0 ? "COERENTE" : "CONFERIR";
                sb.AppendLine(StatusBadge(demandaCheck, diffDemanda <= 1.0));
                sb.AppendLine("</article>");
            }
            sb.AppendLine("</div>");
            return sb.ToString();
        }
        /// <summary>
        /// Prefers the snapshot factor renderer whenever it holds circuit rows. Otherwise it uses
        /// the terminal circuits from ObterCircuitosTerminais.
        /// </summary>
        private static string GerarMemoriaFatores(DadosMemorial dados)
        {
            if (dados?.Snapshot != null && dados.Snapshot.Disponivel && dados.Snapshot.Circuitos.Count > 0)
                return GerarMemoriaFatoresSnapshot(dados);

            List<CircuitoInfo> cs = ObterCircuitosTerminais(dados);
            if (cs.Count == 0) return "<div class='empty'>Nenhum circuito terminal foi encontrado.</div>";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div class='factor-list'>");
            foreach (CircuitoInfo c in cs)
            {
                double ib = ObterIbDimensionamento(c, dados);
                // Minimum ampacity divides Ib by the product of both factors. For example, 20 A /
                // (0.8 × 0.94) = 20 / 0.752 ≈ 26.60 A. If Ib or either factor is not positive, iz
                // is 0 and the card shows 0 A.
                double iz = ib > 0 && c.Fca > 0 && c.Fct > 0 ? ib / (c.Fca * c.Fct) : 0;

                sb.AppendLine("<article class='factor-card'>");
                sb.AppendLine("<div class='factor-title'><b>" + H(c.Painel + " • Circuito " + NumeroCircuitoExibicao(dados, c.Numero)) + "</b><span>" + H(c.Descricao) + "</span></div>");
                sb.AppendLine("<div class='factor-columns'>");

                sb.AppendLine("<div class='factor-box'><h4>FCA — agrupamento</h4>");
                sb.AppendLine("<dl class='calc-data'>");
                // A zero or negative grouped count is shown as not recorded rather than as a
                // number.
                sb.AppendLine("<dt>Circuitos agrupados</dt><dd>" + H(c.QuantidadeAgrupada > 0 ? Formatar(c.QuantidadeAgrupada, 0) : "Não gravado") + "</dd>");
                sb.AppendLine("<dt>FCA adotado</dt><dd>" + H(Num(c.Fca, 2)) + "</dd>");
                // When no criterion text was recorded, a generic explanation of how the factor is
                // chosen is shown instead.
                sb.AppendLine("<dt>Critério</dt><dd>" + H(string.IsNullOrWhiteSpace(c.CriterioFca) ? "Fator selecionado pelo Dimensionamento conforme a quantidade de circuitos carregados agrupados e o método de instalação." : c.CriterioFca) + "</dd>");
                sb.AppendLine("</dl></div>");

                sb.AppendLine("<div class='factor-box'><h4>FCT — temperatura</h4>");
                sb.AppendLine("<dl class='calc-data'>");
                sb.AppendLine("<dt>Temperatura ambiente</dt><dd>" + H(c.TemperaturaAmbienteC > 0 ? NumUnidade(c.TemperaturaAmbienteC, "°C", 0) : "Não gravada") + "</dd>");
                // A missing insulation temperature is presented as depending on the cable type
                // rather than as zero.
                sb.AppendLine("<dt>Temperatura da isolação</dt><dd>" + H(c.TemperaturaIsolacaoC > 0 ? NumUnidade(c.TemperaturaIsolacaoC, "°C", 0) : "Conforme tipo de cabo") + "</dd>");
                sb.AppendLine("<dt>FCT adotado</dt><dd>" + H(Num(c.Fct, 2)) + "</dd>");
                sb.AppendLine("<dt>Critério</dt><dd>" + H(string.IsNullOrWhiteSpace(c.CriterioFct) ? "Fator selecionado pelo Dimensionamento conforme a temperatura ambiente e a classe térmica da isolação." : c.CriterioFct) + "</dd>");
                sb.AppendLine("</dl></div>");

                sb.AppendLine("</div>");
                sb.AppendLine("<div class='factor-result'><code>Iz,mín = Ib / (FCA × FCT)</code><span>" + H(Formatar(ib, 2)) + " / (" + H(Num(c.Fca, 2)) + " × " + H(Num(c.Fct, 2)) + ") = <b>" + H(NumUnidade(iz, "A", 2)) + "</b></span></div>");
                sb.AppendLine("</article>");
            }
            sb.AppendLine("</div>");
            return sb.ToString();
        }
        private static string GerarMemoriaIdr(DadosMemorial dados)
        {
            // The snapshot renderer is used only when at least one circuit row has the flag at
            // index 57 set. Otherwise the fallback builds the section.
            if (dados?.Snapshot != null && dados.Snapshot.Disponivel && dados.Snapshot.Circuitos.Any(r => NB(r, 57)))
                return GerarMemoriaIdrSnapshot(dados);
            return GerarMemoriaIdrFallback(dados);
        }
    }
}
