/*
 * Builds the HTML fragments of the technical memorial that show its numbers: a panel table, a
 * circuit table in full or short form, a conduit table grouped by type and size, and two kinds of
 * bar chart. Each builder takes lists that are already collected, appends markup to a
 * StringBuilder and uses the class's formatting helpers NumUnidade, Num, Formatar and Resumir.
 * Circuit figures come from the snapshot record returned by ObterRegistroSnapshotCircuito when one
 * exists, and from the circuit's own fields otherwise. Tables and charts share the status classes
 * q-ok, q-warn and q-bad.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using ElementId = Autodesk.Revit.DB.ElementId;

namespace EvviLin.Commands
{
    public partial class CmdMemorialTecnico : IExternalCommand
    {
        /// <summary>
        /// Renders one row per panel in the order given, across ten columns; when the list is
        /// empty, a single message row spanning those ten columns is written instead.
        /// </summary>
        private static string TabelaPaineis(IList<PainelInfo> paineis)
        {
            var html = new StringBuilder();
            html.AppendLine("<div class='table-wrap'><table><thead><tr>");
            html.AppendLine("<th>Painel</th><th>Sistema</th><th>Alimentado por</th><th>Pot. instalada</th><th>FD</th><th>Pot. demandada</th><th>Ib</th><th>Disjuntor</th><th>Seção alim.</th><th>Regra</th>");
            html.AppendLine("</tr></thead><tbody>");

            foreach (var p in paineis)
            {
                html.AppendLine("<tr>");
                // The panel name is shown in bold, with its family/type in a small line under it
                // in the same cell.
                html.AppendLine("<td><b>" + H(p.Nome) + "</b><small>" + H(p.FamiliaTipo) + "</small></td>");
                html.AppendLine("<td>" + H(SistemaParaExibicao(p.Sistema)) + "</td>");
                html.AppendLine("<td>" + H(p.AlimentadoPor) + "</td>");
                html.AppendLine("<td>" + NumUnidade(p.PotenciaInstaladaVa, "VA", 0) + "</td>");
                html.AppendLine("<td>" + Num(p.FatorDemanda, 3) + "</td>");
                html.AppendLine("<td>" + NumUnidade(p.PotenciaDemandadaVa, "VA", 0) + "</td>");
                html.AppendLine("<td>" + NumUnidade(p.CorrenteProjetoA, "A", 2) + "</td>");
                html.AppendLine("<td>" + NumUnidade(p.DisjuntorGeralA, "A", 0) + "</td>");
                // The feeder section shows the per-phase form only when a section exists (above
                // 0.0001) and there is more than one conductor per phase. For example, 2 parallel
                // conductors of 95 mm² produce "2 × 95 mm²/fase", while a single conductor or a
                // zero section falls back to plain NumUnidade output.
                string secaoExibicao = p.SecaoAlimentadorMm2 > 0.0001 && p.CondutoresParalelosPorFase > 1
                    ? p.CondutoresParalelosPorFase.ToString(CultureInfo.CurrentCulture) + " × " + NumUnidade(p.SecaoAlimentadorMm2, "mm²", 2) + "/fase"
                    : NumUnidade(p.SecaoAlimentadorMm2, "mm²", 2);
                html.AppendLine("<td>" + H(secaoExibicao) + "</td>");
                // The full demand rule goes into the title attribute as a hover tooltip, and the
                // cell itself shows only the summary from ResumirRegraDemanda.
                html.AppendLine("<td title='" + H(p.RegraDemanda) + "'>" + H(ResumirRegraDemanda(p.RegraDemanda)) + "</td>");
                html.AppendLine("</tr>");
            }

            if (paineis.Count == 0)
                html.AppendLine("<tr><td colspan='10'>Nenhum painel com dados técnicos foi identificado.</td></tr>");

            html.AppendLine("</tbody></table></div>");
            return html.ToString();
        }

        /// <summary>
        /// Produces the text for the "Uso" column. A null circuit gives an empty string, and a
        /// circuit's own Uso is used unless EhCircuitoAlimentador marks it as a feeder.
        /// </summary>
        private static string UsoExibicaoCircuito(CircuitoInfo circuito, DadosMemorial dados)
        {
            if (circuito == null)
                return string.Empty;

            if (EhCircuitoAlimentador(circuito, dados))
            {
                // For feeders, the destination panel name is preferred and the description is the
                // fallback. If both are blank, only "Alimentador" is shown; otherwise the result
                // is "Alimentador — " followed by the name.
                var destino = (circuito.PainelDestino ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(destino))
                    destino = (circuito.Descricao ?? string.Empty).Trim();

                return string.IsNullOrWhiteSpace(destino) ? "Alimentador" : "Alimentador — " + destino;
            }

            return circuito.Uso ?? string.Empty;
        }

        /// <summary>
        /// Writes the circuit table. When completa is true it has seventeen columns, with
        /// correction factors, lengths and both voltage-drop values; otherwise it has eleven
        /// columns. The header and every row branch on the same flag, so the two column sets must
        /// be changed together.
        /// </summary>
        private static string TabelaCircuitos(IList<CircuitoInfo> circuitos, bool completa, DadosMemorial dados)
        {
            var html = new StringBuilder();
            html.AppendLine("<div class='table-wrap'><table><thead><tr>");
            html.AppendLine("<th>Painel</th><th>Circuito</th><th>Descrição</th><th>Uso</th><th>Potência</th><th>Tensão</th><th>Ib</th>");
            if (completa)
                html.AppendLine("<th>FCA</th><th>FCT</th><th>Iz corrigida</th><th>Disjuntor</th><th>Seção final</th><th>Seção adotada</th><th>Comp. aprox.</th><th>Comp. considerado</th><th>ΔV trecho / acum.</th><th>Tipo de instalação</th>");
            else
                html.AppendLine("<th>Iz corrigida</th><th>Disjuntor</th><th>Seção</th><th>ΔV acumulada</th>");
            html.AppendLine("</tr></thead><tbody>");

            foreach (var c in circuitos)
            {
                // When a snapshot record exists, corrected Iz, final section and the voltage-drop
                // figures are read from it by fixed index through N. The circuit's own stored
                // values are used only when there is no record.
                var g = ObterRegistroSnapshotCircuito(dados, c);
                double izCorrigida = g != null ? N(g, 47) : c.IzCorrigidaA;
                // A non-positive corrected Iz falls back to the design current, and a non-positive
                // final section falls back to the preliminary section, so these cells are not left
                // at zero.
                if (izCorrigida <= 0) izCorrigida = c.CorrenteProjetoA;

                double secaoFinal = g != null ? N(g, 29) : c.SecaoFinalSugeridaMm2;
                if (secaoFinal <= 0) secaoFinal = c.SecaoPreMm2;

                double quedaTrecho = g != null ? N(g, 51) : c.QuedaTensaoPct;
                double quedaAcumulada = g != null ? N(g, 54) : CalcularQuedaAcumulada(c, dados);
                double limiteGlobal = g != null ? N(g, 55) : c.LimiteQuedaGlobalPct;
                // A zero or negative global limit counts as no limit, so the row is always marked
                // ok. Otherwise a tolerance of 0.0001 applies: with a limit of 4, an accumulated
                // drop of 4.00005 is still ok.
                bool ok = limiteGlobal <= 0 || quedaAcumulada <= limiteGlobal + 0.0001;

                html.AppendLine("<tr>");
                html.AppendLine("<td>" + H(c.Painel) + "</td>");
                html.AppendLine("<td><b>" + H(NumeroCircuitoExibicao(dados, c.Numero)) + "</b></td>");
                html.AppendLine("<td>" + H(c.Descricao) + "</td>");
                html.AppendLine("<td>" + H(UsoExibicaoCircuito(c, dados)) + "</td>");
                html.AppendLine("<td>" + NumUnidade(c.PotenciaVa, "VA", 0) + "</td>");
                html.AppendLine("<td>" + NumUnidade(c.TensaoV, "V", 0) + "</td>");
                // Ib comes from ObterIbDimensionamento rather than a stored field. ChartComparison
                // uses the same call, so the table and the chart agree.
                html.AppendLine("<td>" + NumUnidade(ObterIbDimensionamento(c, dados), "A", 2) + "</td>");
                if (completa)
                {
                    html.AppendLine("<td>" + Num(c.Fca, 2) + "</td>");
                    html.AppendLine("<td>" + Num(c.Fct, 2) + "</td>");
                    html.AppendLine("<td>" + NumUnidade(izCorrigida, "A", 2) + "</td>");
                    html.AppendLine("<td>" + NumUnidade(c.DisjuntorA, "A", 0) + "</td>");
                    html.AppendLine("<td>" + NumUnidade(secaoFinal, "mm²", 2) + "</td>");
                    html.AppendLine("<td>" + NumUnidade(c.SecaoAdotadaMm2, "mm²", 2) + "</td>");
                    html.AppendLine("<td>" + NumUnidade(c.ComprimentoAproxM, "m", 2) + "</td>");
                    html.AppendLine("<td>" + NumUnidade(c.ComprimentoConsideradoM, "m", 2) + "</td>");
                    html.AppendLine("<td class='" + (ok ? "q-ok" : "q-bad") + "'>" + NumUnidade(quedaTrecho, "%", 2) + " / " + NumUnidade(quedaAcumulada, "%", 2) + "</td>");
                    html.AppendLine("<td>" + H(c.TipoInstalacao) + "</td>");
                }
                else
                {
                    html.AppendLine("<td>" + NumUnidade(izCorrigida, "A", 2) + "</td>");
                    html.AppendLine("<td>" + NumUnidade(c.DisjuntorA, "A", 0) + "</td>");
                    html.AppendLine("<td>" + NumUnidade(c.SecaoAdotadaMm2, "mm²", 2) + "</td>");
                    html.AppendLine("<td class='" + (ok ? "q-ok" : "q-bad") + "'>" + NumUnidade(quedaAcumulada, "%", 2) + "</td>");
                }
                html.AppendLine("</tr>");
            }

            // The empty-list message spans 17 columns, the column count of the full table.
            if (circuitos.Count == 0)
                html.AppendLine("<tr><td colspan='17'>Nenhum circuito elétrico foi identificado.</td></tr>");

            html.AppendLine("</tbody></table></div>");
            return html.ToString();
        }

        /// <summary>
        /// Groups conduits by type, nominal diameter rounded to 0.1 mm and internal diameter
        /// rounded to 0.01 mm, so segments that differ only below those steps share one row. A
        /// blank type is grouped under "Não identificado".
        /// </summary>
        private static string TabelaEletrodutos(IList<EletrodutoInfo> eletrodutos)
        {
            var grupos = eletrodutos
                .GroupBy(x => new
                {
                    Tipo = string.IsNullOrWhiteSpace(x.Tipo) ? "Não identificado" : x.Tipo,
                    Diametro = Math.Round(x.DiametroMm, 1),
                    Interno = Math.Round(x.DiametroInternoMm, 2)
                })
                .Select(x => new
                {
                    x.Key.Tipo,
                    DiametroNominal = x.Key.Diametro,
                    DiametroInterno = x.Key.Interno,
                    AreaInterna = x.Where(y => y.AreaInternaMm2 > 0).Select(y => y.AreaInternaMm2).DefaultIfEmpty(0d).Average(),
                    AreaOcupadaMedia = x.Where(y => y.AreaOcupadaMm2 > 0).Select(y => y.AreaOcupadaMm2).DefaultIfEmpty(0d).Average(),
                    OcupacaoMedia = x.Where(y => y.OcupacaoPct > 0).Select(y => y.OcupacaoPct).DefaultIfEmpty(0d).Average(),
                    OcupacaoMaxima = x.Where(y => y.OcupacaoPct > 0).Select(y => y.OcupacaoPct).DefaultIfEmpty(0d).Max(),
                    LimiteOcupacao = x.Where(y => y.LimiteOcupacaoPct > 0).Select(y => y.LimiteOcupacaoPct).DefaultIfEmpty(0d).Min(),
                    TrechosAcimaLimite = x.Count(y => y.OcupacaoPct > 0 && y.LimiteOcupacaoPct > 0 && y.OcupacaoPct > y.LimiteOcupacaoPct + 0.0001),
                    Quantidade = x.Count(),
                    Comprimento = x.Sum(y => y.ComprimentoM)
                })
                .OrderBy(x => x.Tipo)
                .ThenBy(x => x.DiametroNominal);

            var html = new StringBuilder();
            html.AppendLine("<div class='table-wrap'><table><thead><tr>");
            html.AppendLine("<th>Tipo</th><th>Ø nominal</th><th>Ø interno usado</th><th>Área interna</th><th>Área ocupada média</th><th>Ocupação média</th><th>Ocupação máxima</th><th>Limite</th><th>Acima do limite</th><th>Trechos</th><th>Comprimento total</th>");
            html.AppendLine("</tr></thead><tbody>");

            foreach (var g in grupos)
            {
                // With no positive limit in the group, the overflow cell shows "—" and gets no
                // status class. It is q-bad when any segment exceeds its limit and q-ok otherwise.
                string limiteExibicao = g.LimiteOcupacao > 0 ? g.TrechosAcimaLimite.ToString(CultureInfo.InvariantCulture) : "—";
                string classAcima = g.TrechosAcimaLimite > 0 ? "q-bad" : (g.LimiteOcupacao > 0 ? "q-ok" : string.Empty);
                html.AppendLine("<tr><td>" + H(g.Tipo) + "</td><td>" + NumUnidade(g.DiametroNominal, "mm", 1) + "</td><td>" + NumUnidade(g.DiametroInterno, "mm", 2) + "</td><td>" + NumUnidade(g.AreaInterna, "mm²", 2) + "</td><td>" + NumUnidade(g.AreaOcupadaMedia, "mm²", 2) + "</td><td class='" + ClasseOcupacao(g.OcupacaoMedia) + "'>" + NumUnidade(g.OcupacaoMedia, "%", 2) + "</td><td class='" + ClasseOcupacao(g.OcupacaoMaxima) + "'>" + NumUnidade(g.OcupacaoMaxima, "%", 2) + "</td><td>" + NumUnidade(g.LimiteOcupacao, "%", 2) + "</td><td class='" + classAcima + "'>" + limiteExibicao + "</td><td>" + g.Quantidade + "</td><td>" + NumUnidade(g.Comprimento, "m", 2) + "</td></tr>");
            }

            // The check uses the input list; since every conduit lands in some group, an empty
            // input is the only case with no rows.
            if (eletrodutos.Count == 0)
                html.AppendLine("<tr><td colspan='11'>Nenhum eletroduto foi identificado.</td></tr>");

            html.AppendLine("</tbody></table></div>");
            html.AppendLine("<div class='criterion-note'><b>Rastreabilidade da ocupação:</b> o diâmetro nominal representa o tamanho modelado; o diâmetro interno e a área interna devem vir do catálogo dimensional selecionado no Verificar Eletrodutos. A ocupação é calculada pela razão entre a área externa total dos cabos e a área interna útil do eletroduto. Nas linhas agrupadas, a tabela apresenta a ocupação média e também a maior ocupação individual encontrada no grupo; o limite exibido é o menor limite positivo gravado entre os trechos do grupo, e ‘Acima do limite’ conta os trechos que excedem o próprio limite gravado. Quando algum campo aparece como “—”, o dado ainda não foi gravado no elemento.</div>");
            return html.ToString();
        }

        /// <summary>
        /// Maps an occupancy percentage to a status class: 0 or less gives no class, 30 gives q-ok,
        /// 38 gives q-warn (above 33 and up to 40), and 45 gives q-bad.
        /// </summary>
        private static string ClasseOcupacao(double ocupacao)
        {
            if (ocupacao <= 0) return string.Empty;
            if (ocupacao <= 33) return "q-ok";
            if (ocupacao <= 40) return "q-warn";
            return "q-bad";
        }

        private static string ChartBar(string titulo, IList<ChartItem> itens, string unidade)
        {
            if (itens == null || itens.Count == 0)
                return "<article class='chart-card'><h3>" + H(titulo) + "</h3><div class='empty'>Dados não disponíveis.</div></article>";

            // Bars are scaled to the largest value. If every value is zero or negative, max
            // becomes 1 so the division stays finite.
            double max = itens.Max(x => x.Value);
            if (max <= 0) max = 1;

            var html = new StringBuilder();
            html.AppendLine("<article class='chart-card'><h3>" + H(titulo) + "</h3><div class='bar-chart'>");

            foreach (var i in itens)
            {
                // Each bar width is at least 1% so small values stay visible. With a max of 200, a
                // value of 1 (0.5%) is drawn at 1%, and 150 is drawn at 75%.
                double pct = Math.Max(1.0, i.Value / max * 100.0);
                // Counts in "circuitos" or "trechos" are rounded to whole numbers. Other units use
                // Formatar with 0 decimals at 100 or more (for example 150) and 2 decimals below
                // that (for example 12.5).
                var valor = (unidade == "circuitos" || unidade == "trechos")
                    ? Math.Round(i.Value).ToString("N0", CultureInfo.CurrentCulture)
                    : Formatar(i.Value, i.Value >= 100 ? 0 : 2);
                // The width is written with the invariant culture so the CSS percentage always
                // uses a dot as decimal separator, whatever the current culture is.
                html.AppendLine("<div class='bar-row'><div class='bar-label'>" + H(Resumir(i.Label, 34)) + "</div><div class='bar-track'><div class='bar-fill' style='width:" + pct.ToString("0.##", CultureInfo.InvariantCulture) + "%'></div></div><div class='bar-value'>" + H(valor + " " + unidade) + "</div></div>");
            }

            html.AppendLine("</div></article>");
            return html.ToString();
        }

        /// <summary>
        /// Draws paired Ib and breaker-rating bars for each circuit. Both bars share one scale,
        /// taken as the largest of either value across all circuits.
        /// </summary>
        private static string ChartComparison(string titulo, IList<CircuitoInfo> circuitos, DadosMemorial dados)
        {
            if (circuitos == null || circuitos.Count == 0)
                return "<article class='chart-card'><h3>" + H(titulo) + "</h3><div class='empty'>Dados não disponíveis.</div></article>";

            double max = circuitos.Max(x => Math.Max(ObterIbDimensionamento(x, dados), x.DisjuntorA));
            // Unlike ChartBar, no 1% minimum width is applied here, so a zero Ib or rating gives
            // an empty bar.
            if (max <= 0) max = 1;

            var html = new StringBuilder();
            html.AppendLine("<article class='chart-card'><h3>" + H(titulo) + "</h3><div class='legend'><span><i class='dot ib'></i>Ib</span><span><i class='dot disj'></i>In</span></div>");

            foreach (var c in circuitos)
            {
                double ibPct = ObterIbDimensionamento(c, dados) / max * 100.0;
                double inPct = c.DisjuntorA / max * 100.0;
                // The label joins panel and circuit number, and is passed to Resumir with a limit
                // of 28. The value text shows Ib and the breaker rating with one decimal each,
                // followed by "A".
                html.AppendLine("<div class='compare-row'><div class='bar-label'>" + H(Resumir(c.Painel + " • " + NumeroCircuitoExibicao(dados, c.Numero), 28)) + "</div><div class='compare-track'><div class='compare ib' style='width:" + ibPct.ToString("0.##", CultureInfo.InvariantCulture) + "%'></div><div class='compare disj' style='width:" + inPct.ToString("0.##", CultureInfo.InvariantCulture) + "%'></div></div><div class='bar-value'>" + H(Formatar(ObterIbDimensionamento(c, dados), 1) + " / " + Formatar(c.DisjuntorA, 1) + " A") + "</div></div>");
            }

            html.AppendLine("</article>");
            return html.ToString();
        }
    }
}
