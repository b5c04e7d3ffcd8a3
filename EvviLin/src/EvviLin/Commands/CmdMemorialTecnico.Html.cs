/*
 * Builds the technical memorial as one self-contained HTML page from the collected model data and
 * the user's options. GerarHtml appends fragments in a fixed order: head with inline CSS, the
 * cover from GerarCapa, a hero header, a table of contents, dashboard cards, the identification
 * section, the optional chart panel, the optional descriptive and calculation memorials, and
 * finally the conclusion with the deduplicated findings. The same option flags decide both which
 * table-of-contents entries appear and which sections are emitted, so every link has a matching
 * anchor. Section bodies come from helper methods that return ready HTML strings, which are
 * appended in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdMemorialTecnico : IExternalCommand
    {
        /// <summary>
        /// Returns the complete document as one string; nothing is written to disk here. The order
        /// of the AppendLine calls is the reading order of the page, and every option flag is read
        /// more than once, so a flag change must be applied to both the index and the section it
        /// controls.
        /// </summary>
        private static string GerarHtml(Document doc, DadosMemorial dados, IOpcoesMemorialTecnico opcoes)
        {
            // The project name from DadosDoEmpreendimento wins when it is non-blank; otherwise the
            // Revit document title is used. It is passed through H once here, and every later use
            // of t inserts it directly, including the cover, which receives it as tituloProjeto.
            string t = H(opcoes.DadosDoEmpreendimento != null && !string.IsNullOrWhiteSpace(opcoes.DadosDoEmpreendimento.Projeto) ? opcoes.DadosDoEmpreendimento.Projeto : doc.Title);
            // Custom pattern with CurrentCulture: the '/' and ':' become the culture's date and
            // time separators, so the same moment may print as 05/03/2024 14:07 or with other
            // separators. The one value is reused in the hero, cover and footer so all three
            // agree.
            string now = DateTime.Now.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);

            var b = new StringBuilder();
            b.AppendLine("<!doctype html>");
            b.AppendLine("<html lang='pt-BR'><head><meta charset='utf-8'>");
            b.AppendLine("<meta name='viewport' content='width=device-width,initial-scale=1'>");
            b.AppendLine("<title>Memorial Técnico BELRAVEL - " + t + "</title>");
            b.AppendLine("<style>");
            // The stylesheet is inlined so the saved HTML needs no external files.
            b.AppendLine(Css());
            b.AppendLine("</style></head><body>");
            // The cover is emitted before the hero header and the index, so it is the first thing
            // rendered.
            b.AppendLine(GerarCapa(doc, opcoes.DadosDoEmpreendimento, t, now));
            // Floating link back to the element with id 'indice', which the nav below declares.
            b.AppendLine("<a class='back-to-index' href='#indice' title='Voltar ao índice' aria-label='Voltar ao índice'>↑ ÍNDICE</a>");
            b.AppendLine("<header class='hero'>");
            b.AppendLine("<div><span class='eyebrow'>BELRAVEL ELECTRIC TOOLS</span>");
            b.AppendLine("<h1>Memorial Técnico de Instalações Elétricas</h1>");
            b.AppendLine("<p>Memorial Descritivo + Memorial de Cálculo compilados diretamente do modelo BIM.</p></div>");
            b.AppendLine("<div class='hero-meta'><b>" + t + "</b><span>Gerado em " + H(now) + "</span><span>Revit " + H(doc.Application.VersionNumber) + "</span></div>");
            b.AppendLine("</header>");

            b.AppendLine("<main>");
            // Each entry's href and the data-target of its empty toc-page element both name the id
            // of a section or heading emitted further down; renaming an id requires changing both
            // places.
            b.AppendLine("<nav class='toc' id='indice'>");
            b.AppendLine("<div class='toc-title'><div><span class='eyebrow'>NAVEGAÇÃO DO DOCUMENTO</span><h2>Índice</h2></div></div>");
            b.AppendLine("<ol class='toc-list'>");
            // Identification is listed unconditionally because its section is always rendered.
            b.AppendLine("<li><a href='#sec-identificacao'><span>1. Identificação e premissas do projeto</span><b class='toc-page' data-target='sec-identificacao'></b></a></li>");
            // Gated by IncluirGraficos, the same flag that emits the sec-analitico section below;
            // this entry carries no number, so the numbered sections keep 1 to 4 either way.
            if (opcoes.IncluirGraficos) b.AppendLine("<li><a href='#sec-analitico'><span>Painel analítico</span><b class='toc-page' data-target='sec-analitico'></b></a></li>");
            if (opcoes.GerarMemorialDescritivo) b.AppendLine("<li><a href='#sec-descritivo'><span>2. Memorial Descritivo</span><b class='toc-page' data-target='sec-descritivo'></b></a></li>");
            if (opcoes.GerarMemorialCalculo)
            {
                // The calculation entry wraps a nested list whose ids sec-3-1 to sec-3-15 must
                // match the h3 ids written inside the calculation section.
                b.AppendLine("<li><a href='#sec-calculo'><span>3. Memorial de Cálculo</span><b class='toc-page' data-target='sec-calculo'></b></a>");
                b.AppendLine("<ol>");
                b.AppendLine("<li><a href='#sec-3-1'><span>3.1 Painéis e alimentadores</span><b class='toc-page' data-target='sec-3-1'></b></a></li>");
                b.AppendLine("<li><a href='#sec-3-2'><span>3.2 Memória de demanda</span><b class='toc-page' data-target='sec-3-2'></b></a></li>");
                b.AppendLine("<li><a href='#sec-3-3'><span>3.3 Fatores FCT, FCA e Fρ</span><b class='toc-page' data-target='sec-3-3'></b></a></li>");
                b.AppendLine("<li><a href='#sec-3-4'><span>3.4 Cálculo por circuito</span><b class='toc-page' data-target='sec-3-4'></b></a></li>");
                b.AppendLine("<li><a href='#sec-3-5'><span>3.5 Queda de tensão</span><b class='toc-page' data-target='sec-3-5'></b></a></li>");
                b.AppendLine("<li><a href='#sec-3-6'><span>3.6 IDR dos circuitos</span><b class='toc-page' data-target='sec-3-6'></b></a></li>");
                b.AppendLine("<li><a href='#sec-3-7'><span>3.7 Proteções principais dos painéis</span><b class='toc-page' data-target='sec-3-7'></b></a></li>");
                b.AppendLine("<li><a href='#sec-3-8'><span>3.8 Resumo de coordenação dos DPS</span><b class='toc-page' data-target='sec-3-8'></b></a></li>");
                b.AppendLine("<li><a href='#sec-3-9'><span>3.9 Fonte e premissas de curto-circuito</span><b class='toc-page' data-target='sec-3-9'></b></a></li>");
                b.AppendLine("<li><a href='#sec-3-10'><span>3.10 Curto-circuito e interrupção</span><b class='toc-page' data-target='sec-3-10'></b></a></li>");
                b.AppendLine("<li><a href='#sec-3-11'><span>3.11 Aterramento e desligamento automático</span><b class='toc-page' data-target='sec-3-11'></b></a></li>");
                b.AppendLine("<li><a href='#sec-3-12'><span>3.12 Seletividade e cascata</span><b class='toc-page' data-target='sec-3-12'></b></a></li>");
                b.AppendLine("<li><a href='#sec-3-13'><span>3.13 Tabela consolidada</span><b class='toc-page' data-target='sec-3-13'></b></a></li>");
                b.AppendLine("<li><a href='#sec-3-14'><span>3.14 Eletrodutos</span><b class='toc-page' data-target='sec-3-14'></b></a></li>");
                b.AppendLine("<li><a href='#sec-3-15'><span>3.15 Critérios e observações</span><b class='toc-page' data-target='sec-3-15'></b></a></li>");
                b.AppendLine("</ol></li>");
            }
            // The conclusion is always listed and always rendered, whatever the options.
            b.AppendLine("<li><a href='#sec-conclusao'><span>4. Diagnóstico e conclusão técnica</span><b class='toc-page' data-target='sec-conclusao'></b></a></li>");
            b.AppendLine("</ol></nav>");

            // Terminal load circuits are fetched once and reused for the circuit card and two
            // charts.
            List<CircuitoInfo> terminais = ObterCircuitosTerminais(dados);
            b.AppendLine("<section class='dashboard'>");
            // Counts use InvariantCulture so they never pick up culture-specific digit formatting.
            b.AppendLine(Card("Painéis", dados.Paineis.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), "Equipamentos com dados BELRAVEL ou circuitos associados"));
            b.AppendLine(Card("Circuitos", terminais.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), "Somente circuitos terminais de carga"));
            b.AppendLine(Card("Potência instalada", FormatarPotencia(dados.PotenciaInstaladaTotal), "Potência consolidada na origem conforme o método do projeto"));
            // The subtitle depends on the snapshot: with a null Snapshot, or one that is not
            // Disponivel, the card says the demand comes from data stored on the panels.
            b.AppendLine(Card("Potência demandada", FormatarPotencia(dados.PotenciaDemandadaTotal), dados.Snapshot != null && dados.Snapshot.Disponivel ? "Demanda adotada pelo Dimensionamento" : "Conforme dados gravados nos painéis"));
            b.AppendLine(Card("Eletrodutos", dados.Eletrodutos.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), Formatar(dados.ComprimentoEletrodutosM, 1) + " m modelados"));
            // Findings are deduplicated with Distinct, using default string equality, so identical
            // messages count once; the conclusion uses the same Distinct call, so card and list
            // give the same number.
            b.AppendLine(Card("Apontamentos", dados.Pendencias.Distinct().Count().ToString(System.Globalization.CultureInfo.InvariantCulture), "Não conformidades, pendências ou validações a confirmar"));
            b.AppendLine("</section>");

            b.AppendLine("<section id='sec-identificacao' class='indexed-section'><h2>1. Identificação e premissas do projeto</h2>");
            b.AppendLine(GerarIdentificacaoProjeto(doc, dados, opcoes.DadosDoEmpreendimento));
            b.AppendLine("</section>");

            // Each chart receives a list of ChartItem values already filtered, sorted and trimmed
            // here; an empty list is still passed along.
            if (opcoes.IncluirGraficos)
            {
                b.AppendLine("<section id='sec-analitico' class='indexed-section'><h2>Painel analítico</h2>");
                b.AppendLine("<div class='charts'>");
                // Only panels with positive installed power, and only the first 12 in their
                // existing order; there is no sorting, so later panels are dropped silently.
                b.AppendLine(ChartBar("Potência instalada por painel",
                    dados.Paineis.Where(x => x.PotenciaInstaladaVa > 0).Select(x => new ChartItem(x.Nome, x.PotenciaInstaladaVa)).Take(12).ToList(), "VA"));
                b.AppendLine("<div class='scope-note'><b>Leitura do gráfico:</b> os valores representam a potência instalada observada em cada nível da hierarquia elétrica. Painéis em série/cascata podem repetir a mesma carga a jusante; portanto, esses valores não devem ser somados entre si para obter a potência total da instalação.</div>");
                // Circuits with a null or whitespace Uso are grouped under "Não classificado";
                // groups are ranked by count, highest first, and only the top 10 are kept.
                b.AppendLine(ChartBar("Circuitos por classificação de carga",
                    terminais.GroupBy(x => string.IsNullOrWhiteSpace(x.Uso) ? "Não classificado" : x.Uso)
                        .Select(x => new ChartItem(x.Key, x.Count())).OrderByDescending(x => x.Value).Take(10).ToList(), "circuitos"));
                // Works on all of dados.Circuitos, not only terminals, keeping circuits where
                // either Ib or the breaker rating is positive and taking the first 14 in list
                // order.
                b.AppendLine(ChartComparison("Corrente de projeto Ib × disjuntor In",
                    dados.Circuitos.Where(x => x.CorrenteNominalA > 0 || x.DisjuntorA > 0).Take(14).ToList(), dados));
                // Labels combine panel and displayed circuit number, for example "QD1 • 3"; only
                // positive drops are kept, sorted from largest down, and the 14 worst are shown.
                b.AppendLine(ChartBar("Queda de tensão por circuito",
                    dados.Circuitos.Where(x => x.QuedaTensaoPct > 0)
                        .Select(x => new ChartItem(x.Painel + " • " + NumeroCircuitoExibicao(dados, x.Numero), x.QuedaTensaoPct)).OrderByDescending(x => x.Value).Take(14).ToList(), "%"));
                // Groups by the exact section value and labels each group with two decimals. The
                // order is then taken from ParseLabelNumber applied to the label text, not from
                // the grouped key.
                b.AppendLine(ChartBar("Distribuição das seções adotadas",
                    terminais.Where(x => x.SecaoAdotadaMm2 > 0)
                        .GroupBy(x => x.SecaoAdotadaMm2)
                        .Select(x => new ChartItem(Formatar(x.Key, 2) + " mm²", x.Count())).OrderBy(x => ParseLabelNumber(x.Label)).ToList(), "circuitos"));
                // Diameters are rounded to 0.1 mm before grouping, so 24.96 and 25.04 both fall
                // into the 25.0 mm group. Math.Round uses banker's rounding by default, so a value
                // exactly at .x5 goes to the even tenth.
                b.AppendLine(ChartBar("Eletrodutos por diâmetro",
                    dados.Eletrodutos.Where(x => x.DiametroMm > 0)
                        .GroupBy(x => Math.Round(x.DiametroMm, 1))
                        .Select(x => new ChartItem(Formatar(x.Key, 1) + " mm", x.Count())).OrderBy(x => ParseLabelNumber(x.Label)).ToList(), "trechos"));
                b.AppendLine("</div></section>");
            }

            // The descriptive memorial is mostly fixed prose, with counts and totals spliced in.
            if (opcoes.GerarMemorialDescritivo)
            {
                b.AppendLine("<section id='sec-descritivo' class='indexed-section major-section'><h2>2. Memorial Descritivo</h2>");
                b.AppendLine("<div class='prose'>");
                b.AppendLine("<h3>2.1 Objeto</h3>");
                b.AppendLine("<p>Este documento descreve as soluções elétricas representadas no modelo BIM <b>" + t + "</b>. Os dados foram consolidados automaticamente pelo BELRAVEL Electric Tools a partir dos equipamentos elétricos, sistemas de distribuição, circuitos, parâmetros de dimensionamento, eletrodutos e informações técnicas gravadas no projeto.</p>");
                b.AppendLine("<h3>2.2 Caracterização geral</h3>");
                // Integer counts are concatenated with their default ToString; the powers go
                // through FormatarPotencia, matching the dashboard cards.
                b.AppendLine("<p>Foram identificados <b>" + dados.Paineis.Count + " painéis</b>, <b>" + ObterCircuitosTerminais(dados).Count + " circuitos terminais</b>, <b>" + dados.Eletrodutos.Count + " trechos de eletroduto</b>, " + dados.QuantidadeEspacos + " espaços MEP e " + dados.QuantidadeEquipamentos + " equipamentos elétricos. A potência instalada consolidada na origem é de <b>" + FormatarPotencia(dados.PotenciaInstaladaTotal) + "</b> e a potência demandada registrada é de <b>" + FormatarPotencia(dados.PotenciaDemandadaTotal) + "</b>.</p>");
                b.AppendLine("<h3>2.3 Arquitetura de alimentação</h3>");
                // Summary sentences are passed through H, while GerarFluxoEnergia's output on the
                // next line is inserted as HTML markup.
                b.AppendLine("<p>" + H(GerarResumoAlimentacao(dados)) + "</p>");
                b.AppendLine(GerarFluxoEnergia(dados));
                b.AppendLine("<h3>2.4 Demanda e carregamento</h3>");
                b.AppendLine("<p>" + H(GerarResumoDemanda(dados)) + "</p>");
                b.AppendLine("<h3>2.5 Condutores e infraestrutura</h3>");
                // Conduit length is shown with two decimals here but with one on the dashboard
                // card.
                b.AppendLine("<p>" + H(GerarResumoCondutores(dados)) + " Foram contabilizados <b>" + Formatar(dados.ComprimentoEletrodutosM, 2) + " m</b> distribuídos em <b>" + dados.Eletrodutos.Count + " trechos</b>.</p>");
                b.AppendLine("<h3>2.6 Proteções e verificação</h3>");
                b.AppendLine("<p>" + H(GerarResumoProtecoes(dados)) + "</p>");
                b.AppendLine("<h3>2.7 Critérios de execução</h3>");
                b.AppendLine("<p>A execução deve preservar a identificação das fases, do neutro, do condutor de proteção e dos retornos; garantir continuidade elétrica, proteção mecânica, aperto adequado das conexões, separação funcional entre neutro e PE e atualização do modelo conforme executado. Informações não cadastradas no projeto não são presumidas por este memorial.</p>");
                b.AppendLine("</div></section>");
            }

            // The calculation memorial opens with fixed formula cards; each numbered heading below
            // carries the id that the nested index entries point to.
            if (opcoes.GerarMemorialCalculo)
            {
                b.AppendLine("<section id='sec-calculo' class='indexed-section major-section'><h2>3. Memorial de Cálculo</h2>");
                b.AppendLine("<div class='formula-grid'>");
                b.AppendLine(Formula("Corrente monofásica", "I = S / V", "Aplicável quando a potência aparente e a tensão do circuito estão disponíveis."));
                b.AppendLine(Formula("Corrente trifásica", "I = S / (√3 × V)", "Aplicável a sistemas trifásicos equilibrados."));
                b.AppendLine(Formula("Correção térmica", "Ftotal = FCT × FCA × Fρ", "O fator de resistividade do solo é aplicado somente quando o método de instalação o exigir."));
                // Ib ≤ In ≤ Iz is shown as text only; no check against circuit data happens in
                // this method.
                b.AppendLine(Formula("Coordenação", "Ib ≤ In ≤ Iz", "A corrente do disjuntor deve proteger o condutor sem limitar indevidamente a carga."));
                b.AppendLine("</div>");
                b.AppendLine("<h3 id='sec-3-1' class='indexed-heading'>3.1 Painéis e alimentadores</h3>");
                b.AppendLine(TabelaPaineis(dados.Paineis));
                b.AppendLine("<h3 id='sec-3-2' class='indexed-heading'>3.2 Memória de demanda</h3>");
                b.AppendLine(GerarMemoriaDemanda(dados));
                b.AppendLine("<h3 id='sec-3-3' class='indexed-heading'>3.3 Memória dos fatores FCT, FCA e Fρ</h3>");
                b.AppendLine(GerarMemoriaFatores(dados));
                b.AppendLine("<h3 id='sec-3-4' class='indexed-heading'>3.4 Memória de cálculo por circuito</h3>");
                b.AppendLine(GerarCalculosCircuitos(dados));
                b.AppendLine("<h3 id='sec-3-5' class='indexed-heading'>3.5 Queda de tensão detalhada</h3>");
                b.AppendLine(GerarMemoriaQuedaTensao(dados));
                b.AppendLine("<h3 id='sec-3-6' class='indexed-heading'>3.6 Proteção diferencial residual — IDR</h3>");
                b.AppendLine(GerarMemoriaIdr(dados));
                b.AppendLine("<h3 id='sec-3-7' class='indexed-heading'>3.7 Proteções principais dos painéis — IDR e DPS de catálogo</h3>");
                b.AppendLine(GerarMemoriaProtecoesPaineisAvancada(dados));
                b.AppendLine("<h3 id='sec-3-8' class='indexed-heading'>3.8 Resumo de coordenação dos DPS</h3>");
                b.AppendLine(GerarMemoriaDps(dados));
                b.AppendLine("<h3 id='sec-3-9' class='indexed-heading'>3.9 Fonte e premissas do estudo de curto-circuito</h3>");
                b.AppendLine(GerarMemoriaFonteCurtoCircuito(dados));
                b.AppendLine("<h3 id='sec-3-10' class='indexed-heading'>3.10 Curto-circuito e capacidade de interrupção</h3>");
                b.AppendLine(GerarMemoriaCurtoCircuito(dados));
                b.AppendLine("<h3 id='sec-3-11' class='indexed-heading'>3.11 Aterramento e desligamento automático</h3>");
                b.AppendLine(GerarMemoriaAterramento(dados));
                b.AppendLine("<h3 id='sec-3-12' class='indexed-heading'>3.12 Seletividade e cascata</h3>");
                b.AppendLine(GerarMemoriaSeletividadeCascata(dados));
                b.AppendLine("<h3 id='sec-3-13' class='indexed-heading'>3.13 Tabela consolidada de circuitos</h3>");
                // The consolidated table receives the terminal circuits together with
                // IncluirTabelaCompletaCircuitos, so the table helper decides how much of each
                // circuit to list.
                b.AppendLine(TabelaCircuitos(ObterCircuitosTerminais(dados), opcoes.IncluirTabelaCompletaCircuitos, dados));
                b.AppendLine("<h3 id='sec-3-14' class='indexed-heading'>3.14 Infraestrutura de eletrodutos</h3>");
                b.AppendLine(TabelaEletrodutos(dados.Eletrodutos));
                b.AppendLine("<h3 id='sec-3-15' class='indexed-heading'>3.15 Critérios e observações de cálculo</h3>");
                // Fixed checklist statements that describe the calculation criteria; none of them
                // depends on the model data.
                b.AppendLine("<ul class='checklist'>");
                b.AppendLine("<li>Quando disponível, o memorial consome diretamente o snapshot BELRAVEL_MEMORIAL_DIM_V1 gravado pelo Dimensionamento. FCA, FCT, Fρ, capacidades, seções, quedas, demanda, curto-circuito e coordenação não são recalculados no Memorial.</li>");
                b.AppendLine("<li>O comprimento considerado pode incluir sobra e arredondamento definidos pelo fluxo de Fiação e Dimensionamento.</li>");
                b.AppendLine("<li>A queda de tensão apresentada é a registrada para cada circuito ou alimentador; o relatório não inventa limites ou somas acumuladas ausentes.</li>");
                b.AppendLine("<li>Quando o snapshot atual está disponível, o Memorial apresenta a configuração e a corrente de IDR já adotadas pelo Dimensionamento, inclusive nos grupos compartilhados, sem recompor a soma dos disjuntores nem selecionar novamente valor comercial.</li>");
                b.AppendLine("<li>Os dados de DPS apresentados incluem, quando gravados, fabricante, modelo, tipo, Uc, In, Imax, Up, polos, ligação, retaguarda, distância e coordenação entre dispositivos.</li>");
                b.AppendLine("<li>O curto-circuito apresenta a capacidade de interrupção e os resultados oficiais gravados pelo Dimensionamento. Solicitações manuais de curva/modelo são distinguidas da curva e do modelo reais encontrados no catálogo.</li>");
                b.AppendLine("<li>A seletividade e a cascata são declaradas somente quando os resultados e as tensões de tabela estiverem gravados. Tensão de tabela igual a zero significa que nenhuma combinação oficial compatível foi aplicada.</li>");
                b.AppendLine("<li>Parâmetros manuais permanecem editáveis no Revit e são refletidos na próxima geração do memorial.</li>");
                b.AppendLine("</ul></section>");
            }

            b.AppendLine("<section id='sec-conclusao' class='conclusion-section indexed-section major-section'><h2>4. Diagnóstico e conclusão técnica</h2>");
            b.AppendLine(GerarConclusaoTecnica(dados));
            // With no findings, a single confirmation box is written; otherwise the distinct count
            // heads a list with one item per unique message.
            if (dados.Pendencias.Count == 0)
                b.AppendLine("<div class='okbox'>Nenhum apontamento técnico foi identificado nos campos avaliados.</div>");
            else
            {
                b.AppendLine("<div class='warningbox'><b>" + dados.Pendencias.Distinct().Count() + " apontamento(s) técnico(s) encontrado(s):</b><ul>");
                foreach (string p in dados.Pendencias.Distinct())
                    b.AppendLine("<li>" + H(p) + "</li>");
                b.AppendLine("</ul></div>");
            }
            b.AppendLine("</section>");

            // The footer repeats the generation timestamp already shown in the hero and on the
            // cover.
            b.AppendLine("<footer>Gerado pelo BELRAVEL Electric Tools • Dados extraídos diretamente do modelo BIM • " + H(now) + "</footer>");
            b.AppendLine("</main>");
            b.AppendLine("</body></html>");
            // The whole page is returned as one string.
            return b.ToString();
        }

        /// <summary>
        /// Returns an empty string for a null or whitespace value, so fields that were not filled
        /// in simply vanish from the cover grid; label and value both go through H.
        /// </summary>
        private static string CoverItem(string rotulo, string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return string.Empty;
            return "<div class='cover-info-item'><span>" + H(rotulo) + "</span><b>" + H(valor) + "</b></div>";
        }

        /// <summary>
        /// Builds the cover section from the project data. A null DadosEmpreendimento is accepted,
        /// and tituloProjeto is expected to arrive already processed by the caller.
        /// </summary>
        private static string GerarCapa(Document doc, DadosEmpreendimento empreendimento, string tituloProjeto, string data)
        {
            // Replacing null with a new instance keeps the property reads below from dereferencing
            // null.
            empreendimento = empreendimento ?? new DadosEmpreendimento();
            // A non-blank LogoBase64 is embedded directly as a data URI declared as PNG, so no
            // image file is needed; otherwise a text logo is used.
            string logo = !string.IsNullOrWhiteSpace(empreendimento.LogoBase64)
                ? "<img class='cover-logo-img' src='data:image/png;base64," + empreendimento.LogoBase64 + "' alt='Logo da empresa'>"
                : "<div class='cover-logo-fallback'><span>BELRAVEL</span><b>ELECTRIC TOOLS</b></div>";

            var b = new StringBuilder();
            b.AppendLine("<section class='cover-page'>");
            b.AppendLine("<div class='cover-accent'></div>");
            b.AppendLine("<div class='cover-top'>");
            b.AppendLine("<div class='cover-brand'>" + logo + "</div>");
            b.AppendLine("<div class='cover-doc-tag'>MEMORIAL TÉCNICO</div>");
            b.AppendLine("</div>");
            b.AppendLine("<div class='cover-title-block'>");
            b.AppendLine("<span class='cover-kicker'>INSTALAÇÕES ELÉTRICAS • BIM</span>");
            b.AppendLine("<h1>Memorial Técnico de<br>Instalações Elétricas</h1>");
            // tituloProjeto is inserted without H because GerarHtml already passed it through H
            // when it built t.
            b.AppendLine("<p>" + tituloProjeto + "</p>");
            b.AppendLine("</div>");
            b.AppendLine("<div class='cover-info-grid'>");
            // The grid lists the fields in this fixed order, and CoverItem drops any that are
            // blank, so a cover with no filled fields has an empty grid.
            b.AppendLine(CoverItem("Cliente", empreendimento.Cliente));
            b.AppendLine(CoverItem("Local", empreendimento.Local));
            b.AppendLine(CoverItem("Endereço", empreendimento.Endereco));
            b.AppendLine(CoverItem("Revisão", empreendimento.Revisao));
            b.AppendLine(CoverItem("Empresa / escritório", empreendimento.Empresa));
            b.AppendLine(CoverItem("CNPJ / CPF", empreendimento.DocumentoEmpresa));
            b.AppendLine(CoverItem("Contato", empreendimento.ContatoEmpresa));
            b.AppendLine(CoverItem("E-mail / site", empreendimento.EmailSiteEmpresa));
            b.AppendLine(CoverItem("Responsável técnico", empreendimento.ResponsavelTecnico));
            b.AppendLine(CoverItem("Título profissional", empreendimento.TituloProfissional));
            b.AppendLine(CoverItem("CREA", empreendimento.Crea));
            b.AppendLine(CoverItem("ART", empreendimento.Art));
            b.AppendLine("</div>");
            b.AppendLine("<div class='cover-footer'>");
            // The date string from GerarHtml is passed through H here, as it is in the hero.
            b.AppendLine("<span>Gerado em " + H(data) + "</span>");
            b.AppendLine("<span>Revit " + H(doc.Application.VersionNumber) + "</span>");
            b.AppendLine("<span>BELRAVEL Electric Tools</span>");
            b.AppendLine("</div>");
            b.AppendLine("</section>");
            return b.ToString();
        }
    }
}
