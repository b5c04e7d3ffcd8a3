/*
 * Produces the calculation and conclusion sections of the technical memorial as HTML fragments,
 * plus the Portuguese prose summaries of power feeding, demand, conductors and protections. Most
 * methods take one of two paths. When dados.Snapshot is available, counts and statuses come from
 * the stored Dimensionamento rows. Otherwise they are recomputed from dados.Circuitos using the Ib
 * ≤ In check and voltage drops summed per circuit. CalcularQuedaAcumulada is shared by the circuit
 * cards and the conclusion, and the small MiniMetric, Verification and StatusBadge helpers build
 * the repeated markup pieces with ok/bad/warn/neutral CSS classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdMemorialTecnico : IExternalCommand
    {
        /// <summary>
        /// Builds one card per circuit with metrics, the Ib and minimum Iz equations, and four
        /// pass/fail checks. When a snapshot with circuit or general-entry rows exists, it
        /// delegates the whole section to GerarCalculosCircuitosSnapshot instead.
        /// </summary>
        private static string GerarCalculosCircuitos(DadosMemorial dados)
        {
            // A snapshot that is available but has no circuits and no general entries falls
            // through to the recomputed cards below.
            if (dados?.Snapshot != null && dados.Snapshot.Disponivel &&
                (dados.Snapshot.Circuitos.Count > 0 || dados.Snapshot.EntradasGerais.Count > 0))
                return GerarCalculosCircuitosSnapshot(dados);

            // An empty circuit list yields a single placeholder div instead of an empty container.
            if (dados.Circuitos.Count == 0)
                return "<div class='empty'>Nenhum circuito foi encontrado.</div>";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div class='circuit-calcs'>");
            foreach (CircuitoInfo c in dados.Circuitos)
            {
                // Feeder circuits are labelled "Ib de projeto" and use the demand-based formula
                // caption; terminal circuits are labelled "Ib nominal".
                bool alimentador = EhCircuitoAlimentador(c, dados);
                double ib = ObterIbDimensionamento(c, dados);
                double pot = ObterPotenciaBaseIb(c, dados, ib);
                // Minimum ampacity is only computed when Ib and both correction factors are
                // positive; otherwise it shows 0. Example: Ib 20 A with FCA 0.8 and FCT 0.94 gives
                // 20 / 0.752 = 26.60 A.
                double izMin = ib > 0 && c.Fca > 0 && c.Fct > 0 ? ib / (c.Fca * c.Fct) : 0;
                double quedaAcum = CalcularQuedaAcumulada(c, dados);
                // The 0.01 A tolerance keeps rounding noise from failing the check. Ib 20.005 A on
                // a 20 A breaker passes, and a breaker of 0 A always fails.
                bool ibOk = ib > 0 && c.DisjuntorA > 0 && ib <= c.DisjuntorA + 0.01;
                sb.AppendLine("<article class='circuit-card'>");
                // The badge reflects only the Ib ≤ In check; the voltage-drop and length checks
                // below do not change it.
                sb.AppendLine("<div class='circuit-title'><div><span>" + H(c.Painel) + "</span><b>Circuito " + H(NumeroCircuitoExibicao(dados, c.Numero)) + "</b><small>" + H(c.Descricao) + "</small></div>" + StatusBadge(ibOk ? "APROVADO" : "REVISAR", ibOk) + "</div>");
                sb.AppendLine("<div class='circuit-metrics'>");
                sb.AppendLine(MiniMetric("Potência", NumUnidade(c.PotenciaVa, "VA", 0)));
                sb.AppendLine(MiniMetric("Tensão", NumUnidade(c.TensaoV, "V", 0)));
                sb.AppendLine(MiniMetric(alimentador ? "Ib de projeto" : "Ib nominal", NumUnidade(ib, "A", 2)));
                sb.AppendLine(MiniMetric("Iz mínima", NumUnidade(izMin, "A", 2)));
                sb.AppendLine(MiniMetric("Disjuntor", NumUnidade(c.DisjuntorA, "A", 0)));
                sb.AppendLine(MiniMetric("Seção", NumUnidade(c.SecaoAdotadaMm2, "mm²", 2)));
                sb.AppendLine("</div>");
                sb.AppendLine("<div class='equation-block'>");
                sb.AppendLine("<div><b>" + (alimentador ? "Corrente de projeto pela demanda" : "Corrente nominal") + "</b><code>" + H(FormulaCorrente(c)) + "</code><span>" + H(NumUnidade(pot, "VA", 0)) + " / " + H(NumUnidade(c.TensaoV, "V", 0)) + " = <strong>" + H(NumUnidade(ib, "A", 2)) + "</strong></span></div>");
                sb.AppendLine("<div><b>Capacidade mínima requerida</b><code>Iz,mín = Ib / (FCA × FCT)</code><span>" + H(Formatar(ib, 2)) + " / (" + H(Num(c.Fca, 2)) + " × " + H(Num(c.Fct, 2)) + ") = <strong>" + H(NumUnidade(izMin, "A", 2)) + "</strong></span></div>");
                sb.AppendLine("</div>");
                sb.AppendLine("<div class='verification-grid'>");
                sb.AppendLine(Verification("Proteção", "Ib ≤ In", NumUnidade(ib, "A", 2) + " ≤ " + NumUnidade(c.DisjuntorA, "A", 0), ibOk));
                // Both drop checks use a fixed 4 % threshold here, independent of any limit stored
                // per circuit.
                sb.AppendLine(Verification("Queda no trecho", "ΔV do circuito", NumUnidade(c.QuedaTensaoPct, "%", 2), c.QuedaTensaoPct <= 4));
                sb.AppendLine(Verification("Queda acumulada", "Alimentador + terminal", NumUnidade(quedaAcum, "%", 2), quedaAcum <= 4));
                // The length check passes when the considered length is at least the modelled one,
                // or when no considered length was given (≤ 0).
                sb.AppendLine(Verification("Comprimento", "Modelado / considerado", NumUnidade(c.ComprimentoAproxM, "m", 2) + " / " + NumUnidade(c.ComprimentoConsideradoM, "m", 2), c.ComprimentoConsideradoM >= c.ComprimentoAproxM || c.ComprimentoConsideradoM <= 0));
                sb.AppendLine("</div>");
                sb.AppendLine("<div class='technical-note'><b>Tipo de instalação:</b> " + H(string.IsNullOrWhiteSpace(c.TipoInstalacao) ? "Não informado" : c.TipoInstalacao) + "</div>");
                sb.AppendLine("</article>");
            }
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the accumulated voltage drop for one circuit, in percent. A positive value
        /// stored with the snapshot takes priority; otherwise the result is rebuilt from the
        /// circuit list.
        /// </summary>
        private static double CalcularQuedaAcumulada(CircuitoInfo circuito, DadosMemorial dados)
        {
            // The 0.0001 threshold treats a stored value of zero as absent, so the fallback sum is
            // used.
            if (circuito != null && dados != null && dados.Snapshot != null && dados.Snapshot.Disponivel &&
                circuito.QuedaAcumuladaPct > 0.0001)
                return circuito.QuedaAcumuladaPct;

            // Negative drops are clamped to zero so they cannot reduce the total.
            double total = Math.Max(0, circuito.QuedaTensaoPct);
            // The feeder is found as the circuit in another panel whose destination panel (or,
            // without one, description) matches this circuit's panel name after normalization.
            // Only the first match is added, so the sum covers feeder plus terminal only. For
            // example, a 1.5 % feeder and a 2.0 % terminal give 3.5 %.
            CircuitoInfo alim = dados.Circuitos.FirstOrDefault(x => !string.IsNullOrWhiteSpace(PainelAlimentado(x)) && Normalizar(PainelAlimentado(x)) == Normalizar(circuito.Painel) && Normalizar(x.Painel) != Normalizar(circuito.Painel));
            if (alim != null) total += Math.Max(0, alim.QuedaTensaoPct);
            return total;
        }

        /// <summary>
        /// Computes the global status of the memorial and renders it with a summary paragraph, a
        /// verification grid when a snapshot exists, and an explanatory paragraph on how each
        /// criterion affects the status.
        /// </summary>
        private static string GerarConclusaoTecnica(DadosMemorial dados)
        {
            List<CircuitoInfo> terminais = ObterCircuitosTerminais(dados);
            List<CircuitoInfo> alimentadores = ObterCircuitosAlimentadores(dados);

            bool usarSnapshot = dados.Snapshot != null && dados.Snapshot.Disponivel;
            // In legacy mode a circuit is evaluated only when both Ib and breaker rating are
            // positive. With a snapshot, these three counters stay at zero and the official
            // counters are used instead.
            int avaliados = usarSnapshot ? 0 : dados.Circuitos.Count(x => ObterIbDimensionamento(x, dados) > 0 && x.DisjuntorA > 0);
            int conformes = usarSnapshot ? 0 : dados.Circuitos.Count(x => ObterIbDimensionamento(x, dados) > 0 && x.DisjuntorA > 0 && ObterIbDimensionamento(x, dados) <= x.DisjuntorA + 0.01);
            // Non-conforming is the remainder of the evaluated circuits, clamped at zero; it uses
            // the same 0.01 A tolerance as the cards.
            int naoConformes = usarSnapshot ? 0 : Math.Max(0, avaliados - conformes);

            double maiorQueda = 0;
            int okOficial = 0, ncOficial = 0, atencaoOficial = 0, quedaNaoOk = 0;
            int curtoOk = 0, curtoNc = 0, curtoPendente = 0;
            int diOk = 0, diNc = 0, diPendente = 0;
            int terraNc = 0, terraPendente = 0;
            int dpsNc = 0, dpsInfo = 0;
            int selNc = 0, selInfo = 0, selNaoAplicavel = 0, selBlindadoOk = 0;

            if (usarSnapshot)
            {
                foreach (string[] r in dados.Snapshot.Circuitos)
                {
                    maiorQueda = Math.Max(maiorQueda, N(r, 54));
                    // An OK prefix counts as conforming, NAO OK anywhere or a NAO CONFORME prefix
                    // counts as failing, and every other status, including an empty one, counts as
                    // attention.
                    string statusOficial = Normalizar(S(r, 67));
                    if (statusOficial.StartsWith("OK")) okOficial++;
                    else if (statusOficial.Contains("NAO OK") || statusOficial.StartsWith("NAO CONFORME")) ncOficial++;
                    else atencaoOficial++;

                    double quedaTrecho = N(r, 51);
                    double quedaLimite = N(r, 52);
                    double quedaGlobal = N(r, 54);
                    double quedaGlobalLimite = N(r, 55);
                    // A row fails on voltage drop if either the segment or the global value
                    // exceeds its limit by more than 0.0001. A limit of zero or less disables that
                    // comparison. For example, a segment of 4.2 with limit 4 counts, while 4.00005
                    // does not.
                    if ((quedaLimite > 0 && quedaTrecho > quedaLimite + 0.0001) ||
                        (quedaGlobalLimite > 0 && quedaGlobal > quedaGlobalLimite + 0.0001))
                        quedaNaoOk++;
                }

                foreach (string[] r in dados.Snapshot.Curtos)
                {
                    string st = Normalizar(S(r, 49));
                    // The NAO CONFORME test must come first, since that text also contains
                    // CONFORME. Rows with an empty status are not counted at all.
                    if (st.StartsWith("NAO CONFORME")) curtoNc++;
                    else if (st.Contains("CONFORME")) curtoOk++;
                    else if (!string.IsNullOrWhiteSpace(st)) curtoPendente++;
                }

                // These three helpers fill the grounding, main-protection and DPS counters through
                // out parameters; their values feed only the snapshot branch.
                ContarAterramentoOficial(dados, out diOk, out diNc, out diPendente);
                ContarProtecoesPrincipaisOficiais(dados, out terraNc, out terraPendente);
                ContarCoordenacaoDpsOficial(dados, out dpsNc, out dpsInfo);

                foreach (string[] r in dados.Snapshot.Seletividades)
                {
                    // Comprovada counts as proven and NaoConforme as failing. NaoAvaliada counts
                    // as not evaluated, and any other state is informative only.
                    EstadoSeletividadeMemorial status = ClassificarSeletividade(r);
                    if (status == EstadoSeletividadeMemorial.Comprovada) selBlindadoOk++;
                    else if (status == EstadoSeletividadeMemorial.NaoConforme) selNc++;
                    else if (status == EstadoSeletividadeMemorial.NaoAvaliada) selNaoAplicavel++;
                    else selInfo++;
                }
            }
            else
            {
                // Legacy mode takes the largest accumulated drop across all circuits, or 0 when
                // there are none.
                maiorQueda = dados.Circuitos.Select(x => CalcularQuedaAcumulada(x, dados)).DefaultIfEmpty(0).Max();
            }

            // DPS and selectivity items that are only informative (dpsInfo, selInfo) never lower
            // the status; only their non-conforming counts do.
            bool houveNaoConformidade = (!usarSnapshot && naoConformes > 0) ||
                                       (usarSnapshot && (ncOficial > 0 || quedaNaoOk > 0 || curtoNc > 0 || diNc > 0 || terraNc > 0 || dpsNc > 0 || selNc > 0));
            // In legacy mode every official counter is zero, so only entries in dados.Pendencias
            // can mark pending items.
            bool possuiPendencias = atencaoOficial > 0 || curtoPendente > 0 || diPendente > 0 || terraPendente > 0 || dados.Pendencias.Count > 0;
            bool aprovado = !houveNaoConformidade && !possuiPendencias;

            // A non-conformity takes precedence over pending items, and approval requires neither.
            string statusGlobal;
            if (houveNaoConformidade)
                statusGlobal = "REVISÃO TÉCNICA NECESSÁRIA";
            else if (possuiPendencias)
                statusGlobal = "VERIFICAÇÕES PENDENTES / COORDENAÇÃO A CONFIRMAR";
            else
                statusGlobal = "APROVADO NAS VERIFICAÇÕES DISPONÍVEIS";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div class='conclusion " + (aprovado ? "approved" : "review") + "'>");
            sb.AppendLine("<div class='conclusion-status'>" + H(statusGlobal) + "</div>");
            if (usarSnapshot)
            {
                sb.AppendLine("<p>Foram analisados <b>" + terminais.Count + " circuitos terminais</b>, <b>" + alimentadores.Count + " alimentador(es)</b> e <b>" + dados.Paineis.Count + " painéis</b>. O resultado oficial do Dimensionamento registra <b>" + okOficial + " OK</b>, <b>" + ncOficial + " NÃO OK</b> e <b>" + atencaoOficial + " atenção/pendente(s)</b>. A maior queda de tensão acumulada gravada é <b>" + H(NumUnidade(maiorQueda, "%", 2)) + "</b>.</p>");
            }
            else
            {
                sb.AppendLine("<p>Foram analisados <b>" + terminais.Count + " circuitos terminais</b>, <b>" + alimentadores.Count + " alimentador(es)</b> e <b>" + dados.Paineis.Count + " painéis</b>. " + conformes + " caminho(s) protegido(s) atendem a Ib ≤ In e " + naoConformes + " falham nesse critério. A maior queda de tensão acumulada registrada é <b>" + H(NumUnidade(maiorQueda, "%", 2)) + "</b>.</p>");
            }

            if (usarSnapshot)
            {
                sb.AppendLine("<div class='verification-grid'>");
                // This item is marked ok whenever there is no failure, even if some items are
                // still pending; the value text then shows the pending count.
                sb.AppendLine(Verification("Dimensionamento", "Resultado oficial", ncOficial == 0 ? (atencaoOficial == 0 ? "Sem falhas" : atencaoOficial + " pendente(s)") : ncOficial + " não atendido(s)", ncOficial == 0));
                sb.AppendLine(Verification("Queda global", "ΔV acumulada ≤ limite", quedaNaoOk == 0 ? "Atende" : quedaNaoOk + " não atendida(s)", quedaNaoOk == 0));

                var curtoItens = new List<string>();
                if (curtoOk > 0) curtoItens.Add(curtoOk + " conforme(s)");
                if (curtoNc > 0) curtoItens.Add(curtoNc + " não conforme(s)");
                if (curtoPendente > 0) curtoItens.Add(curtoPendente + " pendente(s)");
                // When no short-circuit row had a status, the text is "Sem dados" and the item is
                // still marked ok.
                string curtoTexto = curtoItens.Count == 0 ? "Sem dados" : string.Join(" | ", curtoItens);

                var terraItens = new List<string>();
                if (diNc > 0) terraItens.Add(diNc + " não conforme(s)");
                if (diPendente > 0) terraItens.Add(diPendente + " pendente(s)");
                // The grounding line uses the di* counters from ContarAterramentoOficial; having
                // no failing or pending items shows "Conforme".
                string terraTexto = terraItens.Count == 0 ? "Conforme" : string.Join(" | ", terraItens);

                var selItens = new List<string>();
                if (selNc > 0) selItens.Add(selNc + " não conforme(s)");
                if (selInfo > 0) selItens.Add("Informativo — " + selInfo + " não comprovada(s)");
                if (selNaoAplicavel > 0) selItens.Add(selNaoAplicavel + " não avaliada(s)");
                // With no failing, informative or not-evaluated selectivity, the proven count is
                // shown, which can read "0 comprovada(s)" when there are no rows.
                string selTexto = selItens.Count == 0 ? selBlindadoOk + " comprovada(s)" : string.Join(" | ", selItens);

                var protItens = new List<string>();
                if (terraNc > 0) protItens.Add(terraNc + " não conforme(s)");
                if (terraPendente > 0) protItens.Add(terraPendente + " pendente(s)");
                string protecoesTexto = protItens.Count == 0 ? "Sem falhas" : string.Join(" | ", protItens);

                var dpsItens = new List<string>();
                // The informative DPS count appears only when there is no failing DPS, because of
                // the else-if.
                if (dpsNc > 0) dpsItens.Add(dpsNc + " não conforme(s)");
                else if (dpsInfo > 0) dpsItens.Add("Informativo — " + dpsInfo + " não comprovada(s)/a confirmar");
                string dpsTexto = dpsItens.Count == 0 ? "Sem falhas" : string.Join(" | ", dpsItens);

                sb.AppendLine(Verification("Curto-circuito", "Capacidade de interrupção", curtoTexto, curtoNc == 0 && curtoPendente == 0));
                sb.AppendLine(Verification("Aterramento", "TN/TT", terraTexto, diNc == 0 && diPendente == 0));
                // The main-protection item uses the terra* counters from
                // ContarProtecoesPrincipaisOficiais, not the grounding counters.
                sb.AppendLine(Verification("Proteções principais", "IDR / DPS", protecoesTexto, terraNc == 0 && terraPendente == 0));
                sb.AppendLine(Verification("DPS", "Coordenação / informativo", dpsTexto, dpsNc == 0));
                sb.AppendLine(Verification("Seletividade", "Coordenação / informativo", selTexto, selNc == 0));
                sb.AppendLine("</div>");
            }

            // The explanatory paragraph is added in both modes; its wording depends only on
            // whether SnapshotInteiramenteSimplificado holds.
            if (SnapshotInteiramenteSimplificado(dados))
            {
                sb.AppendLine("<p>No diagnóstico consolidado, <b>curto-circuito</b> representa a capacidade de interrupção pelo critério Icn/Icu ≥ Icc crítica e o <b>desligamento automático</b> é apresentado conforme o nível de estudo simplificado gravado pelo Dimensionamento. <b>Proteções principais</b> consolida os estados oficiais de IDR/DPS configurados nos painéis. A <b>coordenação entre DPS</b> marcada como não comprovada/a confirmar é apresentada apenas como informação de projeto e não reduz o status global quando não existe não conformidade oficial. Na seletividade, <b>não conforme</b> representa uma condição efetivamente não atendida; <b>não comprovada</b> e <b>não avaliada</b> são informações de coordenação e não são tratadas automaticamente como pendência ou falha. Resultados baseados em Icc mínima estimada permanecem pendentes até confirmação da origem. O Memorial não promove o estudo simplificado para critérios exclusivos do nível avançado.</p>");
            }
            else
            {
                sb.AppendLine("<p>No diagnóstico consolidado, <b>curto-circuito</b> representa exclusivamente a capacidade de interrupção pelo critério Icn/Icu ≥ Icc crítica; as verificações de <b>desligamento automático</b> são consolidadas em Aterramento (TN/TT). <b>Proteções principais</b> consolida os estados oficiais de IDR/DPS configurados nos painéis. A <b>coordenação entre DPS</b> não comprovada/a confirmar é mantida como informação de projeto e somente uma condição oficialmente não conforme reduz o status global. Na seletividade, <b>não conforme</b> representa uma condição de coordenação efetivamente não atendida; <b>não comprovada</b> e <b>não avaliada</b> permanecem informativas e não são tratadas automaticamente como pendência ou falha. Resultados baseados em Icc mínima estimada permanecem pendentes até confirmação da origem. Em TN, Zs × Ia (magn.) é um diagnóstico conservador e sua não comprovação não é convertida automaticamente em falha quando a atuação ainda depende da curva tempo × corrente. Em TT, RA somente é tratado como valor válido quando foi explicitamente informado/confirmado no Dimensionamento. O status global somente é rebaixado por não conformidade oficial ou pendência técnica efetiva.</p>");
            }
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Label/value pair used in the circuit card metric row.
        /// </summary>
        private static string MiniMetric(string titulo, string valor)
        {
            return "<div><span>" + H(titulo) + "</span><b>" + H(valor) + "</b></div>";
        }

        /// <summary>
        /// A verification tile; the ok flag only switches the CSS class between ok and bad.
        /// </summary>
        private static string Verification(string titulo, string criterio, string valor, bool ok)
        {
            return "<div class='verification " + (ok ? "ok" : "bad") + "'><span>" + H(titulo) + "</span><small>" + H(criterio) + "</small><b>" + H(valor) + "</b></div>";
        }

        private static string StatusBadge(string texto, bool ok)
        {
            return "<span class='status-badge " + (ok ? "ok" : "bad") + "'>" + H(texto) + "</span>";
        }

        /// <summary>
        /// Warning and neutral badges carry a fixed class and no pass/fail flag.
        /// </summary>
        private static string StatusBadgeAviso(string texto)
        {
            return "<span class='status-badge warn'>" + H(texto) + "</span>";
        }

        private static string StatusBadgeNeutro(string texto)
        {
            return "<span class='status-badge neutral'>" + H(texto) + "</span>";
        }

        /// <summary>
        /// Writes one sentence per feeder whose source panel and destination are both known. It
        /// falls back to a panel count when none qualifies.
        /// </summary>
        private static string GerarResumoAlimentacao(DadosMemorial dados)
        {
            List<string> frases = new List<string>();
            List<CircuitoInfo> alim = ObterCircuitosAlimentadores(dados);
            foreach (CircuitoInfo c in alim)
            {
                string destino = PainelAlimentado(c);
                if (!string.IsNullOrWhiteSpace(c.Painel) && !string.IsNullOrWhiteSpace(destino))
                    frases.Add(c.Painel + " alimenta " + destino + " pelo circuito " + NumeroCircuitoExibicao(dados, c.Numero) + ", em " + NumUnidade(c.TensaoV, "V", 0) + ".");
            }
            if (frases.Count == 0)
                return "A instalação possui " + dados.Paineis.Count + " painéis elétricos. As relações de alimentação não estavam totalmente cadastradas no modelo.";

            // Distinct drops identical sentences, for example the same feeder listed twice.
            return string.Join(" ", frases.Distinct());
        }

        private static string GerarResumoDemanda(DadosMemorial dados)
        {
            // The reference panel is the one with the largest positive installed power. On a tie,
            // the first one in dados.Paineis wins, because OrderByDescending keeps the original
            // order.
            PainelInfo principal = dados.Paineis.Where(x => x.PotenciaInstaladaVa > 0).OrderByDescending(x => x.PotenciaInstaladaVa).FirstOrDefault();
            if (principal == null)
                return "Não foram encontrados valores consolidados de potência e demanda nos painéis.";

            // Demand factor is printed with three decimals; concessionaire and demand rule are
            // appended only when present.
            string txt = "O painel " + principal.Nome + " registra potência instalada de " + FormatarPotencia(principal.PotenciaInstaladaVa) + ", potência demandada de " + FormatarPotencia(principal.PotenciaDemandadaVa) + " e fator de demanda " + Num(principal.FatorDemanda, 3) + ".";
            if (!string.IsNullOrWhiteSpace(principal.Concessionaria))
                txt += " A concessionária de referência é " + principal.Concessionaria + ".";
            if (!string.IsNullOrWhiteSpace(principal.RegraDemanda))
                txt += " A regra gravada é: " + ResumirRegraDemanda(principal.RegraDemanda) + ".";
            return txt;
        }

        private static string GerarResumoCondutores(DadosMemorial dados)
        {
            // Sections are de-duplicated by their formatted text, so 2.5 and 2.50 mm² collapse
            // into one.
            string secoes = string.Join(", ", dados.Circuitos.Where(x => x.SecaoAdotadaMm2 > 0).Select(x => NumUnidade(x.SecaoAdotadaMm2, "mm²", 2)).Distinct());
            // Installation types come from terminal circuits only, skip the "<nenhum>" marker, and
            // are grouped by their normalized form, keeping the first spelling seen.
            string tipos = string.Join("; ", ObterCircuitosTerminais(dados).Where(x => !string.IsNullOrWhiteSpace(x.TipoInstalacao) && x.TipoInstalacao != "<nenhum>").Select(x => x.TipoInstalacao.Trim()).GroupBy(x => Normalizar(x)).Select(x => x.First()));
            string fabricantes = string.Join("; ", ObterCircuitosTerminais(dados).Where(x => !string.IsNullOrWhiteSpace(x.FabricanteCondutor)).Select(x => x.FabricanteCondutor.Trim()).GroupBy(x => Normalizar(x)).Select(x => x.First()));
            return "As seções adotadas nos circuitos são " + (string.IsNullOrWhiteSpace(secoes) ? "não informadas" : secoes) +
                ". O tipo de instalação registrado nos circuitos terminais é " + (string.IsNullOrWhiteSpace(tipos) ? "não informado" : tipos) +
                ". O fabricante ou critério dimensional utilizado para o diâmetro externo dos cabos é " +
                (string.IsNullOrWhiteSpace(fabricantes) ? "não gravado" : fabricantes) + ".";
        }

        // Resumo textual técnico das proteções.
        // Com snapshot oficial disponível, usa o resultado do Dimensionamento em vez de recalcular critérios por tela.
        private static string GerarResumoProtecoes(DadosMemorial dados)
        {
            // Snapshot branch: counts come from the stored rows, with the same OK, NAO OK and NAO
            // CONFORME prefixes used by the conclusion.
            if (dados != null && dados.Snapshot != null && dados.Snapshot.Disponivel)
            {
                int okDim = dados.Snapshot.Circuitos.Count(r => Normalizar(S(r, 67)).StartsWith("OK"));
                int ncDim = dados.Snapshot.Circuitos.Count(r => Normalizar(S(r, 67)).StartsWith("NAO OK") || Normalizar(S(r, 67)).StartsWith("NAO CONFORME"));
                // Attention is whatever is neither OK nor failing, clamped at zero.
                int atencaoDim = Math.Max(0, dados.Snapshot.Circuitos.Count - okDim - ncDim);
                double maiorQuedaDim = dados.Snapshot.Circuitos.Select(r => N(r, 54)).DefaultIfEmpty(0).Max();
                int curtoNc = dados.Snapshot.Curtos.Count(r => Normalizar(S(r, 49)).StartsWith("NAO CONFORME"));
                // A short-circuit row is pending when its status is non-empty and starts with
                // neither CONFORME nor NAO CONFORME.
                int curtoPend = dados.Snapshot.Curtos.Count(r => { string st = Normalizar(S(r, 49)); return !string.IsNullOrWhiteSpace(st) && !st.StartsWith("CONFORME") && !st.StartsWith("NAO CONFORME"); });
                int selNc = dados.Snapshot.Seletividades.Count(r => ClassificarSeletividade(r) == EstadoSeletividadeMemorial.NaoConforme);
                int selNaoConfirmada = dados.Snapshot.Seletividades.Count(r => ClassificarSeletividade(r) == EstadoSeletividadeMemorial.NaoComprovada);
                int selNaoAvaliada = dados.Snapshot.Seletividades.Count(r => ClassificarSeletividade(r) == EstadoSeletividadeMemorial.NaoAvaliada);

                List<string> partes = new List<string>();
                partes.Add("Dimensionamento oficial: " + okDim + " OK, " + ncDim + " NÃO OK e " + atencaoDim + " atenção/pendente(s).");
                partes.Add("Maior queda acumulada registrada: " + NumUnidade(maiorQuedaDim, "%", 2) + ".");
                // The short-circuit and selectivity sentences are added only when they have
                // something to report.
                if (curtoNc > 0 || curtoPend > 0) partes.Add("Capacidade de interrupção: " + curtoNc + " não conforme(s) e " + curtoPend + " pendente(s).");
                if (selNc > 0 || selNaoConfirmada > 0 || selNaoAvaliada > 0) partes.Add("Seletividade: " + selNc + " não conforme(s), " + selNaoConfirmada + " não comprovada(s) e " + selNaoAvaliada + " não avaliada(s).");
                return string.Join(" ", partes);
            }

            // Legacy branch: same Ib ≤ In test with the 0.01 A tolerance, counted separately for
            // passing and failing circuits.
            int conformes = dados.Circuitos.Count(x => ObterIbDimensionamento(x, dados) > 0 && x.DisjuntorA > 0 && ObterIbDimensionamento(x, dados) <= x.DisjuntorA + 0.01);
            int naoConformes = dados.Circuitos.Count(x => ObterIbDimensionamento(x, dados) > 0 && x.DisjuntorA > 0 && ObterIbDimensionamento(x, dados) > x.DisjuntorA + 0.01);
            // This uses only each circuit's own drop, not the accumulated value from
            // CalcularQuedaAcumulada used elsewhere.
            double maiorQueda = dados.Circuitos.Select(x => x.QuedaTensaoPct).DefaultIfEmpty(0).Max();
            return "Modo legado: foram verificados " + conformes + " circuitos com Ib menor ou igual ao disjuntor adotado e " + naoConformes + " circuito(s) que exigem revisão do critério Ib ≤ In. A maior queda de tensão registrada é " + NumUnidade(maiorQueda, "%", 2) + ".";
        }

        /// <summary>
        /// Keeps only the first non-empty line of a stored demand rule and passes it to Resumir
        /// with 120; a blank rule gives an empty string.
        /// </summary>
        private static string ResumirRegraDemanda(string regra)
        {
            if (string.IsNullOrWhiteSpace(regra)) return string.Empty;
            string txt = regra.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? regra;
            return Resumir(txt, 120);
        }
    }
}
