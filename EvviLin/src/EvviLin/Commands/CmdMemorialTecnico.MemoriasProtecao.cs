/*
 * Builds the HTML for the protection sections of the technical memorial. There is one section for
 * residual-current devices (IDR) per circuit, one for surge protectors (DPS) per panel, and one
 * for each panel's main protections. The snapshot variants display values stored as positional
 * string-array rows and never recompute them. The fallback variants read CircuitoInfo and
 * PainelInfo objects and derive their own pass/fail checks with small tolerances. GerarMemoriaDps
 * picks between its snapshot and fallback forms. Every method returns one HTML string built in a
 * StringBuilder, or a single 'empty' div when nothing qualifies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.UI;


namespace EvviLin.Commands
{
    public partial class CmdMemorialTecnico : IExternalCommand
    {

		/// <summary>
		/// Renders IDR cards from snapshot rows grouped by the value at index 4, shown as the
		/// panel. Within each panel, individual cards come first, then shared groups, then circuits
		/// without IDR, so cards are not in the original row order.
		/// </summary>
		private static string GerarMemoriaIdrSnapshot(DadosMemorial dados)
		{
			// Rows that fail NB at index 57 are dropped entirely, so they appear in none of the
			// three card lists below.
			List<string[]> circuitos = dados.Snapshot.Circuitos.Where((string[] r) => NB(r, 57)).ToList();
			if (circuitos.Count == 0)
			{
				return "<div class='empty'>Nenhuma configuração de IDR foi gravada pelo Dimensionamento.</div>";
			}
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("<div class='scope-note'><b>Rastreabilidade do IDR:</b> esta seção consome diretamente os valores gravados no snapshot do Dimensionamento. O Memorial não recalcula a corrente comercial do IDR nem a soma dos grupos compartilhados.</div>");
			sb.AppendLine("<div class='protection-list'>");
			// GroupBy yields panels in the order their key first appears and keeps rows in their
			// original order inside each panel.
			foreach (IGrouping<string, string[]> painel in circuitos.GroupBy((string[] r) => S(r, 4)))
			{
				// A row with NB at index 58 true reaches a card only if index 59 reads
				// "Individual" or "Compartilhado", ignoring case. Any other mode text with that
				// flag set produces no card at all.
				foreach (string[] c2 in painel.Where((string[] x) => NB(x, 58) && string.Equals(S(x, 59), "Individual", StringComparison.OrdinalIgnoreCase)))
				{
					string status = ValorOuNaoInformado(S(c2, 66));
					// Only a status whose normalized form begins with CONFIGURADO earns the green
					// badge. Any other text gives VERIFICAR.
					bool ok = Normalizar(status).StartsWith("CONFIGURADO");
					sb.AppendLine("<article class='circuit-card'>");
					sb.AppendLine("<div class='circuit-title'><div><span>" + H(S(c2, 4)) + "</span><b>IDR individual — circuito " + H(NumeroCircuitoExibicao(dados, S(c2, 5))) + "</b><small>" + H(S(c2, 8)) + "</small></div>" + StatusBadge(ok ? "CONFIGURADO" : "VERIFICAR", ok) + "</div>");
					sb.AppendLine("<div class='circuit-metrics'>");
					sb.AppendLine(MiniMetric("Disjuntor protegido", NumUnidade(N(c2, 24), "A", 0)));
					sb.AppendLine(MiniMetric("Corrente do IDR adotada", NumUnidade(N(c2, 61), "A", 0)));
					sb.AppendLine(MiniMetric("Sensibilidade", NumUnidade(N(c2, 62), "mA", 0)));
					sb.AppendLine(MiniMetric("Tipo requerido/configurado", ValorOuNaoInformado(S(c2, 63))));
					// Zero or negative pole counts show "Não informado" instead of a number.
					sb.AppendLine(MiniMetric("Polos", (NI(c2, 64) > 0) ? NI(c2, 64).ToString(CultureInfo.CurrentCulture) : "Não informado"));
					sb.AppendLine(MiniMetric("Tensão nominal", NumUnidade(N(c2, 65), "V", 0)));
					sb.AppendLine(MiniMetric("Status oficial", status));
					sb.AppendLine("</div>");
					sb.AppendLine("<div class='criterion-note'><b>Origem:</b> valores adotados pelo Dimensionamento. A corrente do IDR não é recalculada neste relatório.</div>");
					sb.AppendLine("</article>");
				}
				// Shared rows are grouped by the index-60 value clamped to at least 1, so group
				// numbers 0, 1 and -3 all end up in group 1.
				foreach (IGrouping<int, string[]> grp in from r in painel
					where NB(r, 58) && string.Equals(S(r, 59), "Compartilhado", StringComparison.OrdinalIgnoreCase)
					group r by Math.Max(1, NI(r, 60)))
				{
					List<string[]> lista = grp.ToList();
					// The group is never empty, because GroupBy only creates groups with members.
					// Its first row alone supplies current, sensitivity, type, poles and voltage,
					// so those values in later rows are not shown.
					string[] first = lista.First();
					double corrente = N(first, 61);
					// Statuses are de-duplicated case-insensitively, and the first spelling met is
					// kept. For example, "Configurado" and "CONFIGURADO" collapse to whichever
					// came first.
					List<string> statuses = (from x in lista.Select((string[] x) => ValorOuNaoInformado(S(x, 66))).Distinct(StringComparer.OrdinalIgnoreCase)
						select x).ToList();
					// One status that does not start with CONFIGURADO turns the whole group to
					// VERIFICAR.
					bool ok2 = statuses.All((string x) => Normalizar(x).StartsWith("CONFIGURADO"));
					sb.AppendLine("<article class='circuit-card'>");
					sb.AppendLine("<div class='circuit-title'><div><span>" + H(painel.Key) + "</span><b>IDR compartilhado — grupo " + grp.Key.ToString(CultureInfo.CurrentCulture) + "</b><small>Circuitos: " + H(string.Join(", ", lista.Select((string[] x) => NumeroCircuitoExibicao(dados, S(x, 5))))) + "</small></div>" + StatusBadge(ok2 ? "CONFIGURADO" : "VERIFICAR", ok2) + "</div>");
					sb.AppendLine("<div class='circuit-metrics'>");
					sb.AppendLine(MiniMetric("Corrente do IDR adotada", NumUnidade(corrente, "A", 0)));
					sb.AppendLine(MiniMetric("Sensibilidade", NumUnidade(N(first, 62), "mA", 0)));
					sb.AppendLine(MiniMetric("Tipo requerido/configurado", ValorOuNaoInformado(S(first, 63))));
					sb.AppendLine(MiniMetric("Polos", (NI(first, 64) > 0) ? NI(first, 64).ToString(CultureInfo.CurrentCulture) : "Não informado"));
					sb.AppendLine(MiniMetric("Tensão nominal", NumUnidade(N(first, 65), "V", 0)));
					// Every distinct status is listed, for example "Configurado | Pendente", so a
					// mixed group shows why it failed.
					sb.AppendLine(MiniMetric("Status oficial", string.Join(" | ", statuses)));
					sb.AppendLine("</div>");
					sb.AppendLine("<div class='criterion-note'><b>Grupo compartilhado:</b> o valor comercial acima é o já adotado pelo Dimensionamento para o grupo. O Memorial não recompõe ΣIn dos disjuntores nem seleciona novamente um valor comercial.</div>");
					sb.AppendLine("</article>");
				}
				// These rows have NB at index 58 false. Their badge is always the positive "SEM
				// IDR", whatever their status text says.
				foreach (string[] c in painel.Where((string[] x) => !NB(x, 58)))
				{
					sb.AppendLine("<article class='circuit-card'><div class='circuit-title'><div><span>" + H(S(c, 4)) + "</span><b>Circuito " + H(NumeroCircuitoExibicao(dados, S(c, 5))) + " — sem IDR</b><small>" + H(S(c, 8)) + "</small></div>" + StatusBadge("SEM IDR", ok: true) + "</div><div class='technical-note'>O Dimensionamento registrou explicitamente este circuito como sem proteção diferencial residual. Status oficial: " + H(ValorOuNaoInformado(S(c, 66))) + ".</div></article>");
				}
			}
			sb.AppendLine("</div>");
			return sb.ToString();
		}

		/// <summary>
		/// Legacy IDR rendering from CircuitoInfo objects. Unlike the snapshot form, it judges each
		/// card itself and badges it APROVADO or REVISAR. Only circuits with IdrConfigurado enter,
		/// and they use the same panel grouping and card order.
		/// </summary>
		private static string GerarMemoriaIdrFallback(DadosMemorial dados)
		{
			List<CircuitoInfo> circuitos = dados.Circuitos.Where((CircuitoInfo x) => x.IdrConfigurado).ToList();
			if (circuitos.Count == 0)
			{
				return "<div class='empty'>Nenhuma configuração de IDR foi gravada pelo Dimensionamento.</div>";
			}
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("<div class='scope-note'><b>Modo legado:</b> o snapshot técnico do Dimensionamento não está disponível. As verificações abaixo são apresentadas somente para compatibilidade com projetos antigos; execute e salve o Dimensionamento atual para que o Memorial passe a consumir os resultados oficiais.</div>");
			sb.AppendLine("<div class='protection-list'>");
			foreach (IGrouping<string, CircuitoInfo> painel in circuitos.GroupBy((CircuitoInfo x) => x.Painel))
			{
				foreach (CircuitoInfo c2 in painel.Where((CircuitoInfo x) => x.UsaIdr && string.Equals(x.ModoIdr, "Individual", StringComparison.OrdinalIgnoreCase)).ToList())
				{
					// Both currents must be positive, and the IDR current may fall short of the
					// breaker by at most 0.01 A. An IDR of 40 A on a 40 A breaker passes; 25 A on
					// a 32 A breaker fails.
					bool disjuntorOK = c2.CorrenteIdrA > 0.0 && c2.DisjuntorA > 0.0 && c2.CorrenteIdrA + 0.01 >= c2.DisjuntorA;
					// Sensitivity and poles must be positive and the type must be non-blank.
					// Otherwise the data is reported as incomplete.
					bool tecnicoOK = c2.SensibilidadeIdrMa > 0.0 && !string.IsNullOrWhiteSpace(c2.TipoIdr) && c2.PolosIdr > 0;
					bool ok = disjuntorOK && tecnicoOK;
					sb.AppendLine("<article class='circuit-card'>");
					sb.AppendLine("<div class='circuit-title'><div><span>" + H(c2.Painel) + "</span><b>IDR individual — circuito " + H(NumeroCircuitoExibicao(dados, c2.Numero)) + "</b><small>" + H(c2.Descricao) + "</small></div>" + StatusBadge(ok ? "APROVADO" : "REVISAR", ok) + "</div>");
					sb.AppendLine("<div class='circuit-metrics'>");
					sb.AppendLine(MiniMetric("Disjuntor protegido", NumUnidade(c2.DisjuntorA, "A", 0)));
					sb.AppendLine(MiniMetric("Corrente do IDR", NumUnidade(c2.CorrenteIdrA, "A", 0)));
					sb.AppendLine(MiniMetric("Sensibilidade", NumUnidade(c2.SensibilidadeIdrMa, "mA", 0)));
					sb.AppendLine(MiniMetric("Tipo requerido/configurado", string.IsNullOrWhiteSpace(c2.TipoIdr) ? "Não informado" : c2.TipoIdr));
					sb.AppendLine(MiniMetric("Polos", (c2.PolosIdr > 0) ? c2.PolosIdr.ToString(CultureInfo.CurrentCulture) : "Não informado"));
					sb.AppendLine(MiniMetric("Tensão nominal", NumUnidade(c2.TensaoNominalIdrV, "V", 0)));
					sb.AppendLine("</div>");
					sb.AppendLine("<div class='verification-grid'>");
					sb.AppendLine(Verification("Corrente nominal", "IDR ≥ disjuntor", NumUnidade(c2.CorrenteIdrA, "A", 0) + " ≥ " + NumUnidade(c2.DisjuntorA, "A", 0), disjuntorOK));
					sb.AppendLine(Verification("Dados técnicos", "Sensibilidade, tipo e polos", tecnicoOK ? "Completos" : "Incompletos", tecnicoOK));
					sb.AppendLine("</div></article>");
				}
				foreach (IGrouping<int, CircuitoInfo> grp in from x in painel
					where x.UsaIdr && string.Equals(x.ModoIdr, "Compartilhado", StringComparison.OrdinalIgnoreCase)
					group x by Math.Max(1, x.GrupoIdr))
				{
					List<CircuitoInfo> lista = grp.ToList();
					// Negative breaker values count as zero. Breakers of 16, 20 and 25 A sum to 61
					// A.
					double somaDisj = lista.Sum((CircuitoInfo x) => Math.Max(0.0, x.DisjuntorA));
					// The group's IDR current is the largest positive value among its circuits, or
					// 0 when none is positive.
					double corrente = lista.Select((CircuitoInfo x) => x.CorrenteIdrA).Where((double x) => x > 0.0).DefaultIfEmpty(0.0)
						.Max();
					// With a 61 A sum, 63 A passes and 40 A fails. If every breaker is zero, the
					// sum is 0 and the group is REVISAR regardless of the current.
					bool ok2 = corrente + 0.01 >= somaDisj && somaDisj > 0.0;
					// The first circuit supplies the displayed sensitivity and type for the whole
					// group.
					CircuitoInfo auto = lista.First();
					sb.AppendLine("<article class='circuit-card'>");
					sb.AppendLine("<div class='circuit-title'><div><span>" + H(painel.Key) + "</span><b>IDR compartilhado — grupo " + grp.Key.ToString(CultureInfo.CurrentCulture) + "</b><small>Circuitos: " + H(string.Join(", ", lista.Select((CircuitoInfo x) => NumeroCircuitoExibicao(dados, x.Numero)))) + "</small></div>" + StatusBadge(ok2 ? "APROVADO" : "REVISAR", ok2) + "</div>");
					sb.AppendLine("<div class='circuit-metrics'>");
					sb.AppendLine(MiniMetric("Soma dos disjuntores", NumUnidade(somaDisj, "A", 0)));
					sb.AppendLine(MiniMetric("Corrente do IDR", NumUnidade(corrente, "A", 0)));
					sb.AppendLine(MiniMetric("Sensibilidade", NumUnidade(auto.SensibilidadeIdrMa, "mA", 0)));
					sb.AppendLine(MiniMetric("Tipo requerido/configurado", string.IsNullOrWhiteSpace(auto.TipoIdr) ? "Não informado" : auto.TipoIdr));
					sb.AppendLine("</div>");
					sb.AppendLine("</article>");
				}
				// These circuits passed the IdrConfigurado filter above but have UsaIdr false. The
				// card always carries the positive "SEM IDR" badge.
				foreach (CircuitoInfo c in painel.Where((CircuitoInfo x) => !x.UsaIdr))
				{
					sb.AppendLine("<article class='circuit-card'><div class='circuit-title'><div><span>" + H(c.Painel) + "</span><b>Circuito " + H(NumeroCircuitoExibicao(dados, c.Numero)) + " — sem IDR</b><small>" + H(c.Descricao) + "</small></div>" + StatusBadge("SEM IDR", ok: true) + "</div></article>");
				}
			}
			sb.AppendLine("</div>");
			return sb.ToString();
		}

		/// <summary>
		/// The snapshot table is used only when dados, its Snapshot, Disponivel and at least one
		/// panel row are all present. In every other case the legacy cards are rendered.
		/// </summary>
		private static string GerarMemoriaDps(DadosMemorial dados)
		{
			if (dados != null && dados.Snapshot != null && dados.Snapshot.Disponivel && dados.Snapshot.ProtecoesPaineis.Count > 0)
			{
				// If the snapshot has panel rows but none passes NB at index 2, the empty message
				// is returned and the fallback is not tried.
				List<string[]> rows = dados.Snapshot.ProtecoesPaineis.Where((string[] r) => NB(r, 2)).ToList();
				if (rows.Count == 0)
				{
					return "<div class='empty'>Nenhum DPS foi configurado nos painéis.</div>";
				}
				StringBuilder sb = new StringBuilder();
				sb.AppendLine("<div class='table-wrap'><table><thead><tr>");
				sb.AppendLine("<th>Painel</th><th>DPS de catálogo</th><th>Tipo</th><th>Uc</th><th>In / Imax</th><th>Distância</th><th>Compatibilidade</th><th>Coordenação</th>");
				sb.AppendLine("</tr></thead><tbody>");
				foreach (string[] r2 in rows)
				{
					sb.AppendLine("<tr>");
					sb.AppendLine("<td><b>" + H(S(r2, 1)) + "</b></td>");
					// Maker and model are joined by a space and trimmed, so a blank half leaves no
					// stray space before ValorOuNaoInformado sees the text.
					sb.AppendLine("<td>" + H(ValorOuNaoInformado((S(r2, 14) + " " + S(r2, 16)).Trim())) + "</td>");
					sb.AppendLine("<td>" + H(ValorOuNaoInformado(S(r2, 3))) + "</td>");
					sb.AppendLine("<td>" + H(NumUnidade(N(r2, 4), "V", 0)) + "</td>");
					// In and Imax share one cell, each shown in kA with two decimals, and the
					// combined text is escaped once.
					sb.AppendLine("<td>" + H(NumUnidade(N(r2, 5), "kA", 2) + " / " + NumUnidade(N(r2, 6), "kA", 2)) + "</td>");
					sb.AppendLine("<td>" + H(NumUnidade(N(r2, 12), "m", 2)) + "</td>");
					// Index 26 holds the compatibility text and index 27 the coordination text.
					// These are the same fields the panel-protection cards below use for their
					// badge decision.
					sb.AppendLine("<td>" + H(ValorOuNaoInformado(S(r2, 26))) + "</td>");
					sb.AppendLine("<td>" + H(ValorOuNaoInformado(S(r2, 27))) + "</td>");
					sb.AppendLine("</tr>");
				}
				sb.AppendLine("</tbody></table></div>");
				sb.AppendLine("<div class='criterion-note'><b>Nota:</b> as características completas de cada DPS e do IDR principal permanecem na seção 3.7. Esta seção apresenta somente o resumo de compatibilidade e coordenação, evitando repetição dos mesmos dados.</div>");
				return sb.ToString();
			}
			return GerarMemoriaDpsFallback(dados);
		}

		/// <summary>
		/// Legacy DPS cards, one per panel with UsaDps set. The checks here are computed locally
		/// from PainelInfo values.
		/// </summary>
		private static string GerarMemoriaDpsFallback(DadosMemorial dados)
		{
			List<PainelInfo> paineis = dados.Paineis.Where((PainelInfo x) => x.UsaDps).ToList();
			if (paineis.Count == 0)
			{
				return "<div class='empty'>Nenhum DPS foi configurado nos painéis.</div>";
			}
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("<div class='protection-list'>");
			foreach (PainelInfo p in paineis)
			{
				// Data counts as complete only with a non-blank type and positive Uc, In and Imax.
				bool ok = !string.IsNullOrWhiteSpace(p.DpsTipo) && p.DpsUcV > 0.0 && p.DpsInKa > 0.0 && p.DpsImaxKa > 0.0;
				// Imax must reach In within 0.001 kA, and In must be positive. With In of 20 kA,
				// an Imax of 40 passes, 19.9995 passes through the tolerance, and 15 fails.
				bool imaxOK = p.DpsImaxKa + 0.001 >= p.DpsInKa && p.DpsInKa > 0.0;
				// The badge needs both checks. Complete data with Imax below In still shows
				// REVISAR.
				bool status = ok && imaxOK;
				sb.AppendLine("<article class='circuit-card'>");
				sb.AppendLine("<div class='circuit-title'><div><span>Painel</span><b>" + H(p.Nome) + "</b><small>Proteção contra surtos configurada no Dimensionamento</small></div>" + StatusBadge(status ? "CONFIGURADO" : "REVISAR", status) + "</div>");
				sb.AppendLine("<div class='circuit-metrics'>");
				sb.AppendLine(MiniMetric("Tipo", string.IsNullOrWhiteSpace(p.DpsTipo) ? "Não informado" : p.DpsTipo));
				sb.AppendLine(MiniMetric("Uc", NumUnidade(p.DpsUcV, "V", 0)));
				sb.AppendLine(MiniMetric("In", NumUnidade(p.DpsInKa, "kA", 2)));
				sb.AppendLine(MiniMetric("Imax", NumUnidade(p.DpsImaxKa, "kA", 2)));
				sb.AppendLine(MiniMetric("Sistema do painel", string.IsNullOrWhiteSpace(p.Sistema) ? "Não informado" : SistemaParaExibicao(p.Sistema)));
				sb.AppendLine(MiniMetric("Alimentado por", string.IsNullOrWhiteSpace(p.AlimentadoPor) ? "Origem não informada" : p.AlimentadoPor));
				sb.AppendLine("</div>");
				// This shows the same Imax and In comparison as the second verification below, but
				// as a formula line.
				sb.AppendLine("<div class='factor-result'><code>Imax ≥ In</code><span>" + H(NumUnidade(p.DpsImaxKa, "kA", 2)) + " ≥ " + H(NumUnidade(p.DpsInKa, "kA", 2)) + "</span></div>");
				sb.AppendLine("<div class='verification-grid'>");
				sb.AppendLine(Verification("Dados do DPS", "Tipo, Uc, In e Imax", ok ? "Completos" : "Incompletos", ok));
				sb.AppendLine(Verification("Capacidade de descarga", "Imax ≥ In", NumUnidade(p.DpsImaxKa, "kA", 2) + " ≥ " + NumUnidade(p.DpsInKa, "kA", 2), imaxOK));
				sb.AppendLine("</div>");
				sb.AppendLine("<div class='criterion-note'><b>Rastreabilidade:</b> os valores acima são os dados gravados no painel pelo Dimensionamento. A seleção automática do tipo do DPS e a verificação completa de Uc dependem de informações adicionais, como esquema de aterramento, presença de SPDA, forma de alimentação e posição do painel.</div>");
				sb.AppendLine("</article>");
			}
			sb.AppendLine("</div>");
			return sb.ToString();
		}


        /// <summary>
        /// Renders one card for every panel row in the snapshot, including panels with neither DPS
        /// nor IDR, which get a neutral badge. There is no null check here, so dados.Snapshot must
        /// be present before this is called.
        /// </summary>
        private static string GerarMemoriaProtecoesPaineisSnapshot(DadosMemorial dados)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div class='protection-list'>");

            foreach (string[] p in dados.Snapshot.ProtecoesPaineis)
            {
                // Index 2 marks an active DPS and index 28 an active IDR. Status texts of an
                // inactive device are ignored below.
                bool hasDps = NB(p, 2);
                bool hasIdr = NB(p, 28);

                string dpsStatusOfficial = S(p, 26);
                string dpsCoordOfficial = S(p, 27);
                string idrStatusOfficial = S(p, 44);

                // Any non-conforming official text of an active device marks the panel critical.
                // That covers the DPS status, the IDR status, or the DPS coordination text.
                bool criticalMismatch =
                    (hasDps && TextoNaoConforme(dpsStatusOfficial)) ||
                    (hasIdr && TextoNaoConforme(idrStatusOfficial)) ||
                    (hasDps && TextoNaoConforme(dpsCoordOfficial));

                // Coordination is only informative when the DPS is active, the normalized text is
                // non-blank, and the text matches none of the accepted phrases. Those phrases
                // cover not applicable, origin of the panel's own feeder, text starting with
                // CONFORME, and proven coordination.
                string coordNorm = Normalizar(dpsCoordOfficial).Trim();
                bool coordInfo =
                    hasDps &&
                    !string.IsNullOrWhiteSpace(coordNorm) &&
                    !coordNorm.Contains("NAO APLICAVEL") &&
                    !coordNorm.Contains("ORIGEM DO PROPRIO ALIMENTADOR") &&
                    !coordNorm.StartsWith("CONFORME") &&
                    !coordNorm.Contains("COORDENACAO COMPROVADA");

                // A status already beginning with COMPATIVEL is never treated as pending, even if
                // TextoPendente would flag it.
                bool dpsPending = hasDps && !Normalizar(dpsStatusOfficial).Trim().StartsWith("COMPATIVEL") && TextoPendente(dpsStatusOfficial);
                bool idrPending = hasIdr && !Normalizar(idrStatusOfficial).Trim().StartsWith("COMPATIVEL") && TextoPendente(idrStatusOfficial);

                string status;
                // The badges are checked in precedence order. A panel with a non-conforming status
                // and unconfirmed coordination shows REVISAR, not the informative badge. A pending
                // status only shows when nothing critical or informative applies.
                if (!hasDps && !hasIdr)
                    status = StatusBadgeNeutro("NÃO CONFIGURADO");
                else if (criticalMismatch)
                    status = StatusBadge("REVISAR", false);
                else if (coordInfo)
                    status = StatusBadgeNeutro("INFORMATIVO — COORDENAÇÃO A CONFIRMAR");
                else if (dpsPending || idrPending)
                    status = StatusBadgeAviso("VALIDAÇÃO A CONFIRMAR");
                else
                    status = StatusBadge("DISPOSITIVOS COMPATÍVEIS", true);

                sb.AppendLine("<article class='circuit-card'>");
                sb.AppendLine("<div class='circuit-title'><div><span>Painel</span><b>" + H(S(p, 1)) + "</b><small>Proteções principais — dados oficiais do snapshot</small></div>" + status + "</div>");

                if (hasDps)
                {
                    sb.AppendLine("<h4>DPS</h4><div class='circuit-metrics'>");
                    sb.AppendLine(MiniMetric("Fabricante / modelo", ValorOuNaoInformado((S(p, 14) + " " + S(p, 16)).Trim())));
                    sb.AppendLine(MiniMetric("Tipo configurado / requerido", ValorOuNaoInformado(S(p, 3)) + " / " + ValorOuNaoInformado(S(p, 13))));
                    sb.AppendLine(MiniMetric("Uc", NumUnidade(N(p, 4), "V", 0)));
                    sb.AppendLine(MiniMetric("In / Imax", NumUnidade(N(p, 5), "kA", 2) + " / " + NumUnidade(N(p, 6), "kA", 2)));
                    sb.AppendLine(MiniMetric("Up catálogo", NumUnidade(N(p, 18), "kV", 2)));
                    // Poles are printed as raw integers, so a missing value appears as "0", not
                    // "Não informado".
                    sb.AppendLine(MiniMetric("Polos req. / catálogo", NI(p, 8).ToString() + " / " + NI(p, 19).ToString()));
                    sb.AppendLine(MiniMetric("Ligação req. / catálogo", ValorOuNaoInformado(S(p, 9)) + " / " + ValorOuNaoInformado(S(p, 20))));
                    sb.AppendLine(MiniMetric("Tipo/critério de retaguarda", ValorOuNaoInformado(S(p, 10))));
                    sb.AppendLine(MiniMetric("Corrente de retaguarda adotada", NumUnidade(N(p, 11), "A", 0)));
                    sb.AppendLine(MiniMetric("Tipo/critério de retaguarda catálogo", ValorOuNaoInformado(S(p, 22))));
                    sb.AppendLine(MiniMetric("Corrente máxima de retaguarda", NumUnidade(N(p, 21), "A", 0)));
                    sb.AppendLine(MiniMetric("Distância ao equipamento", NumUnidade(N(p, 12), "m", 2)));
                    sb.AppendLine(MiniMetric("Status", ValorOuNaoInformado(S(p, 26))));
                    sb.AppendLine("</div>");
                    // The coordination text at index 27 is shown as-is after escaping, including
                    // the accepted phrases that keep the badge green.
                    sb.AppendLine("<div class='criterion-note'><b>Coordenação entre DPS:</b> " + H(ValorOuNaoInformado(S(p, 27))) + "</div>");
                }
                else
                {
                    sb.AppendLine("<div class='technical-note'><b>DPS:</b> não utilizado/configurado neste painel.</div>");
                }

                if (hasIdr)
                {
                    sb.AppendLine("<h4>IDR principal</h4><div class='circuit-metrics'>");
                    sb.AppendLine(MiniMetric("Fabricante / modelo", ValorOuNaoInformado((S(p, 36) + " " + S(p, 38)).Trim())));
                    // The configured current at index 29 and the catalog current at index 41 are
                    // shown side by side for visual comparison. No check is made between them
                    // here.
                    sb.AppendLine(MiniMetric("Corrente configurada / catálogo", NumUnidade(N(p, 29), "A", 0) + " / " + NumUnidade(N(p, 41), "A", 0)));
                    sb.AppendLine(MiniMetric("Sensibilidade", NumUnidade(N(p, 30), "mA", 0)));
                    sb.AppendLine(MiniMetric("Classe requerida", ValorOuNaoInformado(S(p, 35))));
                    sb.AppendLine(MiniMetric("Classe catálogo", ValorOuNaoInformado(S(p, 39))));
                    sb.AppendLine(MiniMetric("Polos req. / catálogo", NI(p, 33).ToString() + " / " + NI(p, 42).ToString()));
                    sb.AppendLine(MiniMetric("Tensão aplicada / catálogo", NumUnidade(N(p, 34), "V", 0) + " / " + NumUnidade(N(p, 43), "V", 0)));
                    sb.AppendLine(MiniMetric("Proteção associada", NumUnidade(N(p, 32), "A", 0)));
                    sb.AppendLine(MiniMetric("Status", ValorOuNaoInformado(S(p, 44))));
                    sb.AppendLine("</div>");
                }
                else
                {
                    // When the IDR flag is off, catalog fields in the row are deliberately not
                    // displayed, even if filled.
                    sb.AppendLine("<div class='technical-note'><b>IDR principal:</b> não utilizado neste painel. Referências de catálogo eventualmente associadas ao registro não são apresentadas como dispositivo instalado.</div>");
                }

                sb.AppendLine("</article>");
            }

            sb.AppendLine("</div>");
            return sb.ToString();
        }
    }
}
