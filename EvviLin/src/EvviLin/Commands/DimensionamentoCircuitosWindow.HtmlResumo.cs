/*
 * Builds the HTML report pages and keeps the window's power summary line up to date. A page is
 * written in three steps: IniciarPaginaHtml opens the section, header, metadata and content block.
 * The caller then opens a table with a tbody and adds rows with LinhaHtml.
 * FinalizarTabelaPaginaHtml closes the table, adds the footer and closes the block. Other helpers
 * encode text for HTML, sanitize file names, find an installed Edge or Chrome executable, and
 * merge the short-circuit lists for the report. AtualizarResumo reads the shared _itens list and
 * the feeder combo box and writes the result to _resumo.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;

namespace EvviLin.Commands
{
    internal sealed partial class DimensionamentoCircuitosWindow : Window
    {
        /// <summary>
        /// Three string settings, each holding "Automático" until something assigns another value.
        /// </summary>
        private sealed class BelravelPreferenciaProtecaoCircuito
        {
            public string Curva
            {
                get;
                set;
            } = "Automático";


            public string Fabricante
            {
                get;
                set;
            } = "Automático";


            public string Modelo
            {
                get;
                set;
            } = "Automático";

        }

        /// <summary>
        /// The fields are read when this is called, and a null collection counts as empty. Null
        /// items are dropped. Items are sorted case-insensitively by Painel, then Circuito, and a
        /// null key sorts as an empty string, so it comes first. The filtering and sorting only run
        /// when the result is enumerated.
        /// </summary>
        private IEnumerable<BelravelCurtoCircuitoItem> ObterCurtoCircuitosParaRelatorio()
        {
            var alimentadores = _curtosAlimentadores ?? new ObservableCollection<BelravelCurtoCircuitoItem>();
            var circuitos = _curtosCircuitos ?? new ObservableCollection<BelravelCurtoCircuitoItem>();

            return alimentadores
                .Concat(circuitos)
                .Where(x => x != null)
                .OrderBy(x => x.Painel ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Circuito ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Encodes the title and date before writing them. The section and content divs are left
        /// open, so FinalizarTabelaPaginaHtml must follow. Before that, a table and tbody must be
        /// opened, because the finishing call closes them.
        /// </summary>
        private static void IniciarPaginaHtml(
            StringBuilder sb,
            string titulo,
            string projeto,
            string data)
        {
            sb.Append("<section class='page'>");

            sb.Append("<div class='header'>")
              .Append("<div class='brand'>BELRAVEL Electric Tools</div>")
              .Append("<h1>")
              .Append(Html(titulo))
              .Append("</h1></div>");

            sb.Append("<div class='meta'>")
              .Append("<span><b>Projeto:</b> ")
              .Append(projeto)
              .Append("</span>")
              .Append("<span><b>Gerado em:</b> ")
              .Append(Html(data))
              .Append("</span>")
              .Append("<span><b>Formato:</b> Tabelas de conferência</span>")
              .Append("</div>");

            sb.Append("<div class='content'>");
        }

        /// <summary>
        /// Closes the tbody and table, puts the footer inside the content div, then closes the
        /// content div and the section that IniciarPaginaHtml opened.
        /// </summary>
        private static void FinalizarTabelaPaginaHtml(
            StringBuilder sb)
        {
            sb.Append("</tbody></table>");

            sb.Append("<div class='rodape'>")
              .Append("<span class='marca'>Tabela de conferência</span>")
              .Append("<span>BELRAVEL Electric Tools</span>")
              .Append("</div>");

            sb.Append("</div></section>");
        }

        /// <summary>
        /// Writes one cell per value, and a null array gives an empty row. Values are formatted in
        /// the current culture. Null or whitespace-only text shows as "—". For example, with pt-BR,
        /// the values "C1", null and 2.5 become cells C1, — and 2,5.
        /// </summary>
        private static void LinhaHtml(
            StringBuilder sb,
            params object[] valores)
        {
            sb.Append("<tr>");

            foreach (var valor in valores ?? Array.Empty<object>())
            {
                var texto = valor != null
                    ? Convert.ToString(
                        valor,
                        CultureInfo.CurrentCulture)
                    : string.Empty;

                sb.Append("<td>")
                  .Append(
                      Html(
                          string.IsNullOrWhiteSpace(texto)
                              ? "—"
                              : texto))
                  .Append("</td>");
            }

            sb.Append("</tr>");
        }

        /// <summary>
        /// Null becomes an empty string, so the result is never null.
        /// </summary>
        private static string Html(
            string texto)
        {
            return WebUtility.HtmlEncode(
                texto ?? string.Empty);
        }

        /// <summary>
        /// Each character that is invalid in a file name becomes '_', and then the name is trimmed.
        /// On Windows, "Obra: A/B " becomes "Obra_ A_B". The fallback "Projeto" covers input that
        /// is empty or left blank after the steps above.
        /// </summary>
        private static string SanitizarNomeArquivo(
            string nome)
        {
            if (string.IsNullOrWhiteSpace(nome))
                return "Projeto";

            foreach (char c in Path.GetInvalidFileNameChars())
                nome = nome.Replace(c, '_');

            nome = nome.Trim();

            return string.IsNullOrWhiteSpace(nome)
                ? "Projeto"
                : nome;
        }

        /// <summary>
        /// Fixed install paths are checked in order: Edge under both Program Files folders, then
        /// Chrome under both. The first path that exists is returned, or null if none do.
        /// </summary>
        private static string LocalizarNavegadorChromium()
        {
            var candidatos = new[]
            {
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.ProgramFilesX86),
                    @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.ProgramFiles),
                    @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.ProgramFiles),
                    @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.ProgramFilesX86),
                    @"Google\Chrome\Application\chrome.exe")
            };

            return candidatos.FirstOrDefault(
                File.Exists);
        }

        /// <summary>
        /// Does nothing until _resumo exists. Items flagged EhAlimentadorDemanda are feeders,
        /// sorted by Painel and then PainelDestino. All other non-null items count as terminal
        /// circuits.
        /// </summary>
        private void AtualizarResumo()
        {
            if (_resumo == null)
                return;

            var alimentadores = _itens
                .Where(x =>
                    x != null &&
                    x.EhAlimentadorDemanda)
                .OrderBy(
                    x => x.Painel ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase)
                .ThenBy(
                    x => x.PainelDestino ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase)
                .ToList();

            var circuitos = _itens
                .Where(x =>
                    x != null &&
                    !x.EhAlimentadorDemanda)
                .ToList();

            // A missing selection, or one that isn't a string, means no filter.
            var filtro =
                (_comboResumoAlimentador?.SelectedItem
                 as string)
                ?? "Todos";

            CircuitoDimensionamentoItem
                alimentadorFiltrado = null;

            // The label "Painel → PainelDestino" is rebuilt for each feeder, using "Origem" or
            // "Destino" when a side is empty, and compared to the selection ignoring case. The
            // first match wins. If nothing matches, the totals for all items are shown.
            if (!string.Equals(
                filtro,
                "Todos",
                StringComparison.OrdinalIgnoreCase))
            {
                alimentadorFiltrado = alimentadores
                    .FirstOrDefault(x =>
                        string.Equals(
                            (x.Painel ?? "Origem")
                            + " → "
                            + (string.IsNullOrWhiteSpace(
                                x.PainelDestino)
                                ? "Destino"
                                : x.PainelDestino),
                            filtro,
                            StringComparison.OrdinalIgnoreCase));
            }

            if (alimentadorFiltrado != null)
            {
                var destino =
                    (alimentadorFiltrado.PainelDestino
                     ?? string.Empty).Trim();

                // Keeps the circuits fed by this feeder: those whose trimmed Painel equals the
                // feeder's trimmed destination, ignoring case.
                var circuitosFiltrados = circuitos
                    .Where(x =>
                        string.Equals(
                            (x.Painel ?? string.Empty).Trim(),
                            destino,
                            StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Values at or below 0.0001 count as not yet computed. Example: with an installed
                // value of 0 and downstream circuits of 1200 and 800 VA, the installed power is
                // 2000. If the adopted demand is also 0, demand shows 2000 too.
                var instalado =
                    alimentadorFiltrado.PotenciaInstaladaJusanteVA > .0001
                        ? alimentadorFiltrado.PotenciaInstaladaJusanteVA
                        : circuitosFiltrados.Sum(
                            x => x.PotenciaVA);

                var demandado =
                    alimentadorFiltrado
                    .PotenciaDemandadaAdotadaVA
                    > .0001
                        ? alimentadorFiltrado
                          .PotenciaDemandadaAdotadaVA
                        : instalado;

                _resumo.Text =
                    circuitosFiltrados.Count
                        .ToString(
                            CultureInfo.CurrentCulture)
                    + " circuitos | "
                    + instalado.ToString(
                        "N0",
                        CultureInfo.CurrentCulture)
                    + " VA instalados | "
                    + demandado.ToString(
                        "N0",
                        CultureInfo.CurrentCulture)
                    + " VA demandados";

                _resumo.ToolTip =
                    filtro + " | " + _resumo.Text;

                return;
            }

            // Installed power sums every terminal circuit. Demand sums only the feeders' positive
            // adopted demand, without falling back to installed power. For example, feeders with
            // 5000 and 0 VA give 5000 VA demanded.
            var totalInstalado = circuitos.Sum(
                x => x.PotenciaVA);

            var totalDemandado = alimentadores.Sum(
                x =>
                    x.PotenciaDemandadaAdotadaVA > .0001
                        ? x.PotenciaDemandadaAdotadaVA
                        : 0.0);

            _resumo.Text =
                circuitos.Count
                    .ToString(
                        CultureInfo.CurrentCulture)
                + " circuitos terminais | "
                + alimentadores.Count
                    .ToString(
                        CultureInfo.CurrentCulture)
                + " alimentadores | "
                + totalInstalado.ToString(
                    "N0",
                    CultureInfo.CurrentCulture)
                + " VA instalados | "
                + totalDemandado.ToString(
                    "N0",
                    CultureInfo.CurrentCulture)
                + " VA demandados";

            _resumo.ToolTip = _resumo.Text;
        }
    }
}
