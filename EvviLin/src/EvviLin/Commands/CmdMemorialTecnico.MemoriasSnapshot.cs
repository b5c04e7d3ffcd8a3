/*
 * Builds the HTML fragments of the technical memorial: project identification, the feeder
 * power-flow diagram, and the demand, correction-factor, voltage-drop and short-circuit-source
 * sections. Each generator reads the DadosMemorial it is given, appends markup to its own
 * StringBuilder and returns the text, so the methods share no state and can be called in any
 * order. The *Snapshot generators read positional records from dados.Snapshot and expect it to be
 * non-null; only GerarMemoriaFonteCurtoCircuito checks availability itself. Circuit numbers go
 * through NumeroCircuitoExibicao or TextoComNumeroCircuitoExibicao, so a single preference flag
 * governs how multipolar circuits are numbered throughout the document.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using ExternalCommandData = Autodesk.Revit.UI.ExternalCommandData;

namespace EvviLin.Commands
{
    public partial class CmdMemorialTecnico : IExternalCommand
    {
        /// <summary>
        /// Produces the identification section. When the manual project data has content, it
        /// appears first as 1.1. The model-derived grid then becomes 1.2, and the references
        /// heading further down must be renumbered to match.
        /// </summary>
        private static string GerarIdentificacaoProjeto(Document doc, DadosMemorial dados, DadosEmpreendimento empreendimento)
        {
            // Display names are de-duplicated after SistemaParaExibicao, so two raw spellings that
            // map to the same display text appear only once. For example, panels with systems A, A
            // and B give "A | B". Panels with a blank system are skipped, and if all are blank the
            // empty result later shows "Não informado".
            string sistemas =
                string.Join(" | ",
                    dados.Paineis
                        .Where(x => !string.IsNullOrWhiteSpace(x.Sistema))
                        .Select(x => SistemaParaExibicao(x.Sistema))
                        .Distinct());

            // Takes the first panel, in list order, whose normalized name contains "MED" or
            // "ENTRADA". When several panels match, their order decides which one is shown. When
            // none match, the value is null and is shown as "Não identificada".
            string origem =
                dados.Paineis
                    .Select(x => x.Nome)
                    .FirstOrDefault(x => Normalizar(x).Contains("MED") || Normalizar(x).Contains("ENTRADA"));

            var sb = new StringBuilder();

            // This condition must stay identical to the one that picks the references heading
            // number, or the section numbering will skip or repeat.
            if (empreendimento != null && empreendimento.TemAlgumDado())
            {
                sb.AppendLine("<h3>1.1 Objeto e dados do empreendimento</h3>");
                sb.AppendLine("<div class='identity-grid'>");
                // A blank project name falls back to the Revit document title, so this row is
                // never empty just because the field was left out.
                sb.AppendLine(Identity("Projeto / empreendimento", string.IsNullOrWhiteSpace(empreendimento.Projeto) ? doc.Title : empreendimento.Projeto));
                sb.AppendLine(Identity("Cliente", empreendimento.Cliente));
                sb.AppendLine(Identity("Local", empreendimento.Local));
                sb.AppendLine(Identity("Endereço", empreendimento.Endereco));
                sb.AppendLine(Identity("Tensão de atendimento", empreendimento.TensaoAtendimento));
                // The manually entered distribution system goes through the same display mapping
                // as the model systems, so both rows read alike.
                sb.AppendLine(Identity("Sistema de distribuição", SistemaParaExibicao(empreendimento.SistemaDistribuicao)));
                sb.AppendLine(Identity("Esquema de aterramento", empreendimento.EsquemaAterramento));
                sb.AppendLine(Identity("Revisão", empreendimento.Revisao));
                sb.AppendLine(Identity("Empresa / escritório", empreendimento.Empresa));
                sb.AppendLine(Identity("CNPJ / CPF", empreendimento.DocumentoEmpresa));
                sb.AppendLine(Identity("Contato", empreendimento.ContatoEmpresa));
                sb.AppendLine(Identity("E-mail / site", empreendimento.EmailSiteEmpresa));
                sb.AppendLine(Identity("Responsável técnico", empreendimento.ResponsavelTecnico));
                sb.AppendLine(Identity("Título profissional", empreendimento.TituloProfissional));
                sb.AppendLine(Identity("CREA", empreendimento.Crea));
                sb.AppendLine(Identity("ART", empreendimento.Art));
                sb.AppendLine("</div>");

                if (!string.IsNullOrWhiteSpace(empreendimento.Observacoes))
                {
                    sb.AppendLine("<div class='scope-note'><b>Observações informativas:</b> " +
                                  H(empreendimento.Observacoes) +
                                  "</div>");
                }

                // States explicitly that the manual fields are for presentation only and are not
                // used in any calculation.
                sb.AppendLine("<div class='scope-note'><b>Natureza dos dados:</b> as informações desta subseção foram preenchidas manualmente e são utilizadas somente para apresentação no memorial. Elas não participam de nenhum cálculo do BELRAVEL Electric Tools.</div>");
                sb.AppendLine("<h3>1.2 Dados extraídos do modelo BIM</h3>");
            }

            sb.AppendLine("<div class='identity-grid'>");
            sb.AppendLine(Identity("Modelo BIM / documento Revit", doc.Title));
            // An unsaved document has an empty PathName and shows "Não salvo". Otherwise only the
            // file name is shown, never the full folder path.
            sb.AppendLine(Identity("Arquivo BIM",
                string.IsNullOrWhiteSpace(doc.PathName) ? "Não salvo" : Path.GetFileName(doc.PathName)));
            sb.AppendLine(Identity("Versão do Revit", doc.Application.VersionNumber));
            sb.AppendLine(Identity("Painéis identificados", dados.Paineis.Count.ToString(CultureInfo.CurrentCulture)));
            // The count comes from ObterCircuitosTerminais rather than from dados.Circuitos.Count,
            // so it can differ from the total number of circuits in the model.
            sb.AppendLine(Identity("Circuitos analisados", ObterCircuitosTerminais(dados).Count.ToString(CultureInfo.CurrentCulture)));
            sb.AppendLine(Identity("Sistema(s) encontrado(s)", string.IsNullOrWhiteSpace(sistemas) ? "Não informado" : sistemas));
            sb.AppendLine(Identity("Origem provável da instalação", string.IsNullOrWhiteSpace(origem) ? "Não identificada" : origem));
            // The issue date is the local clock at generation time, formatted day/month/year, so
            // regenerating the memorial on another day changes it.
            sb.AppendLine(Identity("Data de emissão", DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture)));
            // With an available snapshot, this row shows its version and record count. Otherwise
            // it tells the reader that the data came from the legacy model reading and asks them
            // to run and save the dimensioning.
            sb.AppendLine(Identity("Fonte técnica do memorial", dados?.Snapshot != null && dados.Snapshot.Disponivel
                ? dados.Snapshot.Versao + " — " + dados.Snapshot.TotalRegistros.ToString(CultureInfo.CurrentCulture) + " registros"
                : "Leitura legada do modelo — execute e salve o Dimensionamento para gerar BELRAVEL_MEMORIAL_DIM_V1"));
            sb.AppendLine("</div>");
            sb.AppendLine("<div class='scope-note'><b>Escopo automático:</b> este memorial descreve e verifica somente os dados efetivamente encontrados no modelo. Informações cadastrais como responsável técnico, CREA, ART e endereço permanecem manuais. Aterramento, fonte de curto-circuito, curto-circuito, seletividade, cascata, IDR e DPS são incluídos a partir dos resultados gravados pelo Dimensionamento quando o snapshot técnico estiver disponível. SPDA, média tensão e harmônicos somente são declarados quando houver dados próprios no projeto.</div>");
            // Same condition as the manual-data block: 1.3 when that block was written (after 1.1
            // and 1.2), otherwise 1.1.
            sb.AppendLine(empreendimento != null && empreendimento.TemAlgumDado()
                ? "<h3>1.3 Referências técnicas</h3>"
                : "<h3>1.1 Referências técnicas</h3>");
            sb.AppendLine("<p>Os cálculos e verificações apresentados utilizam os critérios gravados pelo BELRAVEL Electric Tools para instalações elétricas de baixa tensão. A NBR 5410 e a NR-10 são referências usuais para esse escopo; outras normas somente devem ser incluídas quando a disciplina correspondente estiver efetivamente desenvolvida e verificada no projeto.</p>");

            return sb.ToString();
        }

        /// <summary>
        /// Renders one label/value cell of an identity grid. A null, empty or whitespace value
        /// becomes "Não informado", so every row still appears with visible text. Both label and
        /// value pass through H before being placed between the tags.
        /// </summary>
        private static string Identity(string titulo, string valor)
        {
            return "<div class='identity-item'><span>" + H(titulo) + "</span><b>" +
                   H(string.IsNullOrWhiteSpace(valor) ? "Não informado" : valor) + "</b></div>";
        }

        /// <summary>
        /// For each feeder circuit, draws a card: source panel, an arrow carrying the circuit
        /// number, power and conductor section, the destination panel, and then the non-feeder
        /// circuits fed from that destination panel.
        /// </summary>
        private static string GerarFluxoEnergia(DadosMemorial dados)
        {
            // A feeder is kept only if it has a source panel and either a destination panel or a
            // description. The description later stands in for the destination name when
            // PainelDestino is blank.
            var alimentadores = ObterCircuitosAlimentadores(dados)
                .Where(c => !string.IsNullOrWhiteSpace(c.Painel) && (!string.IsNullOrWhiteSpace(c.PainelDestino) || !string.IsNullOrWhiteSpace(c.Descricao)))
                .ToList();

            // Returns a notice block rather than an empty grid when no feeder qualifies.
            if (alimentadores.Count == 0)
            {
                return "<div class='empty'>Não foi possível montar o fluxo de alimentação com os dados atuais.</div>";
            }

            var sb = new StringBuilder();

            sb.AppendLine("<div class='flow-grid'>");
            foreach (var alimentador in alimentadores)
            {
                var destinoNome = !string.IsNullOrWhiteSpace(alimentador.PainelDestino)
                    ? alimentador.PainelDestino
                    : alimentador.Descricao;

                // Panels are matched by normalized name. When no panel matches, the result is null
                // and the system or power text under that node is left empty.
                var pai = dados.Paineis.FirstOrDefault(p => Normalizar(p.Nome) == Normalizar(alimentador.Painel));
                var destino = dados.Paineis.FirstOrDefault(p => Normalizar(p.Nome) == Normalizar(destinoNome));

                sb.AppendLine("<div class='flow-card'>");
                sb.AppendLine("<div class='flow-node source'><b>" + H(alimentador.Painel) + "</b><span>" +
                              H(SistemaParaExibicao(pai != null ? pai.Sistema : "")) + "</span></div>");
                // The power value read from index 10 of the snapshot record wins only when it is
                // positive. For example, a stored 0 falls back to the model's PotenciaVa.
                var registroAlimentador = ObterRegistroSnapshotCircuito(dados, alimentador);
                var potenciaAlimentador = registroAlimentador != null && N(registroAlimentador, 10) > 0
                    ? N(registroAlimentador, 10)
                    : alimentador.PotenciaVa;
                // When a snapshot record exists, its parallel count is used even if it is zero,
                // and it is clamped to at least 1. Only when no record exists does the model's
                // CondutoresParalelosPorFase apply, with the same clamp.
                var paralelosAlimentador = registroAlimentador != null ? Math.Max(1, NI(registroAlimentador, 69)) : Math.Max(1, alimentador.CondutoresParalelosPorFase);
                // With more than one conductor per phase, the text becomes "n × section/fase". For
                // example, 2 conductors give "2 × … mm²/fase". With a single conductor, only the
                // section is shown.
                var secaoAlimentador = paralelosAlimentador > 1
                    ? paralelosAlimentador.ToString(CultureInfo.CurrentCulture) + " × " + NumUnidade(alimentador.SecaoAdotadaMm2, "mm²", 2) + "/fase"
                    : NumUnidade(alimentador.SecaoAdotadaMm2, "mm²", 2);
                sb.AppendLine("<div class='flow-arrow'>↓<small>Circuito " + H(NumeroCircuitoExibicao(dados, alimentador.Numero)) + " • " +
                              H(NumUnidade(potenciaAlimentador, "VA", 0)) + " instalados • " + H(secaoAlimentador) + "</small></div>");
                sb.AppendLine("<div class='flow-node target'><b>" + H(destinoNome) + "</b><span>" +
                              H(destino != null ? FormatarPotencia(destino.PotenciaInstaladaVa) : "") + "</span></div>");

                // Branches are the circuits whose panel normalizes to the destination name,
                // excluding feeders. A downstream feeder therefore gets its own card instead of
                // being listed here as a branch.
                var derivados = dados.Circuitos
                    .Where(c => Normalizar(c.Painel) == Normalizar(destinoNome) &&
                                !EhCircuitoAlimentador(c, dados))
                    .ToList();

                if (derivados.Count > 0)
                {
                    sb.AppendLine("<div class='flow-branches'>");
                    foreach (var d in derivados)
                    {
                        // Descriptions are shortened by Resumir with a limit of 42 so that the
                        // branch rows stay compact.
                        sb.AppendLine("<div><b>" + H(NumeroCircuitoExibicao(dados, d.Numero)) + "</b><span>" +
                                      H(Resumir(d.Descricao, 42)) + "</span><strong>" +
                                      H(NumUnidade(d.PotenciaVa, "VA", 0)) + "</strong></div>");
                    }
                    sb.AppendLine("</div>");
                }

                sb.AppendLine("</div>");
            }
            sb.AppendLine("</div>");

            return sb.ToString();
        }

        /// <summary>
        /// When the multipolar single-number preference is on, the raw number goes through
        /// BelravelCircuitDisplayPreference.FormatRaw. A null dados counts as the preference being
        /// off, and a null number becomes an empty string.
        /// </summary>
        private static string NumeroCircuitoExibicao(DadosMemorial dados, string numero)
        {
            if (dados != null && dados.ExibirCircuitosMultipolaresComUmNumero)
            {
                return BelravelCircuitDisplayPreference.FormatRaw(numero);
            }
            return numero ?? string.Empty;
        }

        /// <summary>
        /// Applies the same numbering preference to circuit lists embedded in free text, such as
        /// the stored origin of the accumulated voltage drop.
        /// </summary>
        private static string TextoComNumeroCircuitoExibicao(DadosMemorial dados, string texto)
        {
            string valor = texto ?? string.Empty;
            // Text is returned unchanged, with null turned into empty, when the preference is off,
            // dados is null or the text is blank.
            if (dados == null || !dados.ExibirCircuitosMultipolaresComUmNumero || string.IsNullOrWhiteSpace(valor))
            {
                return valor;
            }

            // The pattern matches, ignoring case, the word "circuito", whitespace, at least two
            // comma-separated integers, and any letters that follow. For example, "Circuito 1, 3,
            // 5" matches with prefix "Circuito " and list "1, 3, 5". A lone "circuito 7" does not
            // match, because the list must contain at least one comma.
            return Regex.Replace(
                valor,
                @"(?i)(\bcircuito\s+)(\d+(?:\s*,\s*\d+)+)([A-Za-z]*)",
                m =>
                {
                    // Trailing letters are attached directly to the number list before formatting.
                    // For example, "4,6A" is passed whole to FormatRaw, and the original "circuito
                    // " prefix is kept in front of the result.
                    string raw = m.Groups[2].Value + (m.Groups[3].Success ? m.Groups[3].Value : string.Empty);
                    return m.Groups[1].Value + BelravelCircuitDisplayPreference.FormatRaw(raw);
                });
        }

        /// <summary>
        /// First writes one card per consolidated general entry, then one card per snapshot circuit
        /// flagged as a feeder at index 3. Every value shown is the one stored in the snapshot.
        /// </summary>
        private static string GerarMemoriaDemandaSnapshot(DadosMemorial dados)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<div class='calc-grid'>");
            foreach (var e in dados.Snapshot.EntradasGerais)
            {
                // The flag at index 11 only selects the "Sim"/"Não" text of the manual-value row.
                bool manual = NB(e, 11);
                sb.AppendLine("<article class='calc-card'>");
                sb.AppendLine("<div class='calc-head'><b>" + H(S(e, 1)) + "</b><span>Entrada geral consolidada</span></div>");
                sb.AppendLine("<dl class='calc-data'>");
                sb.AppendLine("<dt>Potência instalada</dt><dd>" + H(NumUnidade(N(e, 4), "VA", 0)) + "</dd>");
                sb.AppendLine("<dt>FD sugerido / adotado</dt><dd>" + H(Num(N(e, 5), 3) + " / " + Num(N(e, 6), 3)) + "</dd>");
                sb.AppendLine("<dt>Demanda sugerida / adotada</dt><dd>" + H(NumUnidade(N(e, 7), "VA", 0) + " / " + NumUnidade(N(e, 8), "VA", 0)) + "</dd>");
                sb.AppendLine("<dt>Corrente instalada / Ib</dt><dd>" + H(NumUnidade(N(e, 14), "A", 2) + " / " + NumUnidade(N(e, 15), "A", 2)) + "</dd>");
                sb.AppendLine("<dt>DJ sugerido / adotado</dt><dd>" + H(NumUnidade(N(e, 16), "A", 0) + " / " + NumUnidade(N(e, 17), "A", 0)) + "</dd>");
                sb.AppendLine("<dt>Regra de demanda</dt><dd>" + H(ValorOuNaoInformado(S(e, 9))) + "</dd>");
                sb.AppendLine("<dt>Origem</dt><dd>" + H(ValorOuNaoInformado(S(e, 10))) + "</dd>");
                sb.AppendLine("<dt>Valor manual</dt><dd>" + (manual ? "Sim" : "Não") + "</dd>");
                sb.AppendLine("</dl>");
                // Warns the reader that the entry demand is the consolidated figure and that the
                // partial panel demands are not added up again.
                sb.AppendLine("<div class='criterion-note'><b>Rastreabilidade:</b> a demanda da entrada geral é a consolidada pelo Dimensionamento sobre a origem do projeto; o Memorial não soma novamente as demandas parciais dos QDCs.</div>");
                sb.AppendLine("</article>");
            }
            // Feeders are selected by the flag at index 3. The factor and voltage-drop sections
            // use the same index to treat a record as a feeder.
            foreach (var c in dados.Snapshot.Circuitos.Where(x => NB(x, 3)))
            {
                // The destination comes from index 70 and falls back to index 8 when that field is
                // blank.
                string destino = !string.IsNullOrWhiteSpace(S(c, 70)) ? S(c, 70) : S(c, 8);
                sb.AppendLine("<article class='calc-card'>");
                sb.AppendLine("<div class='calc-head'><b>" + H(S(c, 4) + " → " + destino) + "</b><span>Alimentador</span></div>");
                sb.AppendLine("<dl class='calc-data'>");
                sb.AppendLine("<dt>Potência instalada a jusante</dt><dd>" + H(NumUnidade(N(c, 10), "VA", 0)) + "</dd>");
                sb.AppendLine("<dt>FD sugerido / adotado</dt><dd>" + H(Num(N(c, 11), 3) + " / " + Num(N(c, 12), 3)) + "</dd>");
                sb.AppendLine("<dt>Demanda sugerida / adotada</dt><dd>" + H(NumUnidade(N(c, 13), "VA", 0) + " / " + NumUnidade(N(c, 14), "VA", 0)) + "</dd>");
                sb.AppendLine("<dt>Ib</dt><dd>" + H(NumUnidade(N(c, 22), "A", 2)) + "</dd>");
                sb.AppendLine("<dt>Regra / origem</dt><dd>" + H(ValorOuNaoInformado(S(c, 15)) + " / " + ValorOuNaoInformado(S(c, 16))) + "</dd>");
                sb.AppendLine("</dl></article>");
            }
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one factor card for every snapshot circuit, feeders and terminals alike, showing
        /// installation conditions, correction factors, corrected ampacity and the
        /// thermal-protection check.
        /// </summary>
        private static string GerarMemoriaFatoresSnapshot(DadosMemorial dados)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<div class='factor-list'>");
            foreach (var c in dados.Snapshot.Circuitos)
            {
                double ft = N(c, 41), fca = N(c, 42), frho = N(c, 43), total = N(c, 44);
                double iz = N(c, 46), iAdotada = N(c, 24);
                bool alimentador = NB(c, 3);
                // Only feeders can report conductors in parallel, clamped to at least 1. Terminal
                // circuits always count as 1.
                int paralelos = alimentador ? Math.Max(1, NI(c, 69)) : 1;
                // The stored corrected per-conductor Iz at index 71 is used when it exceeds
                // 0.0001. Otherwise it is derived as tabulated Iz × total factor. For example, 32
                // A × 0.8 gives 25.6 A.
                double izUnitaria = N(c, 71) > 0.0001 ? N(c, 71) : iz * total;
                // The total Iz comes from index 72 when it exceeds 0.0001 and otherwise from index
                // 47. The fallback does not multiply by the parallel count.
                double izTotal = N(c, 72) > 0.0001 ? N(c, 72) : N(c, 47);
                // Approval requires both currents to be positive, with a 0.001 A tolerance. For
                // example, In 25 against Iz 24.9995 passes because 25 ≤ 25.0005. A zero on either
                // side always shows as not approved.
                bool aprovado = iAdotada > 0 && izTotal > 0 && iAdotada <= izTotal + 0.001;
                string destino = alimentador ? DestinoSnapshotCircuito(c) : S(c, 8);
                sb.AppendLine("<article class='factor-card'>");
                sb.AppendLine("<div class='factor-title'><b>" + H(S(c, 4) + " • Circuito " + NumeroCircuitoExibicao(dados, S(c, 5))) + "</b><span>" + H(destino) + "</span></div>");
                sb.AppendLine("<div class='factor-columns'>");
                sb.AppendLine("<div class='factor-box'><h4>Condições de instalação</h4><dl class='calc-data'>");
                sb.AppendLine("<dt>Método</dt><dd>" + H(ValorOuNaoInformado(S(c, 36))) + "</dd>");
                sb.AppendLine("<dt>Condutores carregados</dt><dd>" + H(S(c, 37)) + "</dd>");
                if (alimentador)
                {
                    sb.AppendLine("<dt>Cabos em paralelo por fase</dt><dd>" + paralelos.ToString(CultureInfo.CurrentCulture) + "</dd>");
                }
                sb.AppendLine("<dt>Temperatura ambiente</dt><dd>" + H(NumUnidade(N(c, 38), "°C", 0)) + "</dd>");
                sb.AppendLine("<dt>Temperatura do solo</dt><dd>" + H(NumUnidade(N(c, 39), "°C", 0)) + "</dd>");
                sb.AppendLine("<dt>Resistividade térmica do solo</dt><dd>" + H(NumUnidade(N(c, 40), "K·m/W", 2)) + "</dd>");
                sb.AppendLine("</dl></div>");
                sb.AppendLine("<div class='factor-box'><h4>Fatores e capacidade</h4><dl class='calc-data'>");
                sb.AppendLine("<dt>FCT</dt><dd>" + H(Num(ft, 3)) + "</dd>");
                sb.AppendLine("<dt>FCA</dt><dd>" + H(Num(fca, 3)) + "</dd>");
                sb.AppendLine("<dt>Fρ</dt><dd>" + H(Num(frho, 3)) + "</dd>");
                sb.AppendLine("<dt>Fator total</dt><dd>" + H(Num(total, 3)) + "</dd>");
                sb.AppendLine("<dt>Iz tabelada por condutor</dt><dd>" + H(NumUnidade(iz, "A", 2)) + "</dd>");
                sb.AppendLine("<dt>Iz corrigida por condutor</dt><dd>" + H(NumUnidade(izUnitaria, "A", 2)) + "</dd>");
                // For feeders with parallel conductors, the label says the Iz is the total across
                // the conductors, matching the wording of the verification below.
                sb.AppendLine(alimentador && paralelos > 1
                    ? "<dt>Iz total corrigida</dt><dd>" + H(NumUnidade(izTotal, "A", 2)) + "</dd>"
                    : "<dt>Iz corrigida</dt><dd>" + H(NumUnidade(izTotal, "A", 2)) + "</dd>");
                sb.AppendLine("</dl></div></div>");
                // The formula line prints the three stored factors and the stored total. The
                // product is not recomputed here, so the total shown is exactly the one the
                // dimensioning saved.
                sb.AppendLine("<div class='factor-result'><code>Ftotal = FCT × FCA × Fρ</code><span>" + H(Num(ft, 3) + " × " + Num(fca, 3) + " × " + Num(frho, 3) + " = " + Num(total, 3)) + "</span></div>");
                sb.AppendLine("<div class='verification-grid'>" + Verification("Proteção térmica", alimentador && paralelos > 1 ? "In ≤ Iz total corrigida" : "In ≤ Iz corrigida", NumUnidade(iAdotada, "A", 0) + " ≤ " + NumUnidade(izTotal, "A", 2), aprovado) + "</div>");
                // Lists the stored section values in order: initial, thermal, voltage drop, final
                // and adopted, followed by neutral and PE. The PE text comes from
                // PeExibicaoSnapshot.
                sb.AppendLine("<div class='technical-note'><b>Seções:</b> inicial " + H(NumUnidade(N(c, 26), "mm²", 2)) + "; térmica " + H(NumUnidade(N(c, 27), "mm²", 2)) + "; queda " + H(NumUnidade(N(c, 28), "mm²", 2)) + "; final " + H(NumUnidade(N(c, 29), "mm²", 2)) + "; adotada " + H(NumUnidade(N(c, 30), "mm²", 2)) + ". <b>N:</b> " + H(NumUnidade(N(c, 31), "mm²", 2)) + ". <b>PE:</b> " + H(PeExibicaoSnapshot(dados, c)) + ".</div>");
                sb.AppendLine("</article>");
            }
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Only circuits with a positive value at index 51, 50 or 49 get a card. Records with all
        /// three at zero are left out of this section.
        /// </summary>
        private static string GerarMemoriaQuedaSnapshot(DadosMemorial dados)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<div class='voltage-drop-list'>");
            foreach (var c in dados.Snapshot.Circuitos.Where(x => N(x, 51) > 0 || N(x, 50) > 0 || N(x, 49) > 0))
            {
                double dv = N(c, 51), lt = N(c, 52), dva = N(c, 53), total = N(c, 54), limite = N(c, 55);
                // A limit of zero or less counts as no limit, so the check passes. The comparison
                // allows 0.0001. For example, a drop of 4.00005 % against a 4 % limit passes.
                bool ok1 = lt <= 0 || dv <= lt + 0.0001;
                bool ok2 = limite <= 0 || total <= limite + 0.0001;
                string destino = NB(c, 3) ? DestinoSnapshotCircuito(c) : S(c, 8);
                sb.AppendLine("<article class='voltage-card'>");
                // The badge reads APROVADO only when both the section check and the global check
                // pass, and REVISAR otherwise.
                sb.AppendLine("<div class='circuit-title'><div><span>" + H(S(c, 4)) + "</span><b>Circuito " + H(NumeroCircuitoExibicao(dados, S(c, 5))) + "</b><small>" + H(destino) + "</small></div>" + StatusBadge(ok1 && ok2 ? "APROVADO" : "REVISAR", ok1 && ok2) + "</div>");
                sb.AppendLine("<div class='voltage-inputs'>");
                sb.AppendLine(MiniMetric("Comprimento Revit", NumUnidade(N(c, 48), "m", 2)));
                sb.AppendLine(MiniMetric("Comprimento BELRAVEL", NumUnidade(N(c, 49), "m", 2)));
                sb.AppendLine(MiniMetric("Rota crítica", NumUnidade(N(c, 50), "m", 2)));
                sb.AppendLine(MiniMetric("Seção adotada", NumUnidade(N(c, 30), "mm²", 2)));
                if (NB(c, 3))
                {
                    sb.AppendLine(MiniMetric("Cabos em paralelo/fase", Math.Max(1, NI(c, 69)).ToString(CultureInfo.CurrentCulture)));
                }
                sb.AppendLine(MiniMetric("ΔV trecho", NumUnidade(dv, "%", 2)));
                sb.AppendLine(MiniMetric("Limite trecho", NumUnidade(lt, "%", 2)));
                sb.AppendLine(MiniMetric("ΔV anterior", NumUnidade(dva, "%", 2)));
                sb.AppendLine(MiniMetric("ΔV acumulada", NumUnidade(total, "%", 2)));
                sb.AppendLine(MiniMetric("Limite global", NumUnidade(limite, "%", 2)));
                sb.AppendLine("</div>");
                // The stored origin text goes through TextoComNumeroCircuitoExibicao, so any
                // circuit list inside it follows the same numbering preference as the card titles.
                sb.AppendLine("<div class='criterion-note'><b>Origem da queda acumulada:</b> " + H(ValorOuNaoInformado(TextoComNumeroCircuitoExibicao(dados, S(c, 56)))) + ". Os percentuais e limites são os valores gravados pelo Dimensionamento.</div>");
                sb.AppendLine("<div class='verification-grid'>" + Verification("Queda do trecho", "ΔV ≤ limite do trecho", NumUnidade(dv, "%", 2) + " ≤ " + NumUnidade(lt, "%", 2), ok1) + Verification("Queda global", "ΔV acumulada ≤ limite global", NumUnidade(total, "%", 2) + " ≤ " + NumUnidade(limite, "%", 2), ok2) + "</div>");
                sb.AppendLine("</article>");
            }
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one card per short-circuit source recorded in the snapshot. A missing snapshot,
        /// an unavailable snapshot or an empty source list returns a notice asking the user to save
        /// the dimensioning.
        /// </summary>
        private static string GerarMemoriaFonteCurtoCircuito(DadosMemorial dados)
        {
            if (dados?.Snapshot == null || !dados.Snapshot.Disponivel || dados.Snapshot.FontesCurto.Count == 0)
            {
                return "<div class='empty'>Nenhuma fonte de curto-circuito foi encontrada no snapshot do Dimensionamento. Salve o Dimensionamento para gravar as premissas da origem.</div>";
            }

            var sb = new StringBuilder();
            sb.AppendLine("<div class='protection-list'>");
            foreach (var f in dados.Snapshot.FontesCurto)
            {
                string criterioConfigurado = S(f, 2);
                string resumoCriterio = string.IsNullOrWhiteSpace(criterioConfigurado)
                    ? string.Empty
                    : "Critério configurado: " + criterioConfigurado;
                // The study level text at index 3 decides between the simplified and detailed
                // layouts. X/R details appear only at the detailed level and only when the value
                // at index 10 is positive.
                bool simplificado = NivelEstudoEhSimplificado(S(f, 3));
                bool transformadorComXr = !simplificado && N(f, 10) > 0;
                sb.AppendLine("<article class='circuit-card'>");
                // The badge text is the stored status at index 25 itself. It gets the positive
                // style when that text contains "config", ignoring case.
                sb.AppendLine("<div class='circuit-title'><div><span>Origem do estudo</span><b>" +
                              H(S(f, 1)) + "</b><small>" + H(resumoCriterio) + "</small></div>" +
                              StatusBadge(S(f, 25), S(f, 25).IndexOf("config", StringComparison.OrdinalIgnoreCase) >= 0) +
                              "</div>");
                sb.AppendLine("<div class='circuit-metrics'>");
                sb.AppendLine(MiniMetric("Nível do estudo", ValorOuNaoInformado(S(f, 3))));
                sb.AppendLine(MiniMetric("Tensão", NumUnidade(N(f, 4), "V", 0)));
                sb.AppendLine(MiniMetric("Icc máxima da origem", NumUnidade(N(f, 11), "kA", 3)));
                // The flag at index 19 and the value at index 6 are read independently. The
                // displayed minimum Icc depends only on the value being positive, while the
                // "premissa" row needs both the flag and a positive value at index 12.
                bool iccMinimaInformada = NB(f, 19);
                string iccMinimaExibida = N(f, 6) > 0
                    ? NumUnidade(N(f, 6), "kA", 3)
                    : "Não informada";
                sb.AppendLine(MiniMetric("Icc mínima informada", iccMinimaExibida));
                if (iccMinimaInformada && N(f, 12) > 0)
                {
                    sb.AppendLine(MiniMetric("Icc mínima usada como premissa",
                        NumUnidade(N(f, 12), "kA", 3) + " (estimativa)"));
                }
                string qualidadeIcc;
                if (simplificado)
                {
                    qualidadeIcc = iccMinimaInformada
                        ? "Estimativa no nível de estudo simplificado"
                        : "Icc mínima informada — nível de estudo simplificado";
                }
                else
                {
                    // The detailed level shows the stored quality text. If that text mentions an
                    // estimated X/R while no X/R is available, it is replaced by a message that
                    // depends on whether a minimum Icc value was given.
                    qualidadeIcc = ValorOuNaoInformado(S(f, 20));
                    if (!transformadorComXr && qualidadeIcc.IndexOf("X/R estimado", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        qualidadeIcc = N(f, 6) > 0
                            ? "Fonte mínima informada; X/R não informado"
                            : "Fonte mínima estimada; X/R não informado";
                    }
                }
                sb.AppendLine(MiniMetric("Qualidade da Icc mínima", qualidadeIcc));
                // Simplified studies show only the equivalent impedance. Detailed studies show Z,
                // R and X when X/R is known, and the |Z| equivalent otherwise.
                if (simplificado)
                {
                    sb.AppendLine(MiniMetric("Impedância equivalente |Z|", NumUnidade(N(f, 13), "Ω", 6)));
                }
                else
                {
                    sb.AppendLine(MiniMetric("X/R", transformadorComXr
                        ? Num(N(f, 10), 3)
                        : "Não informado"));
                    if (transformadorComXr)
                    {
                        sb.AppendLine(MiniMetric("Z máxima", NumUnidade(N(f, 13), "Ω", 6)));
                        sb.AppendLine(MiniMetric("R máxima", NumUnidade(N(f, 15), "Ω", 6)));
                        sb.AppendLine(MiniMetric("X máxima", NumUnidade(N(f, 16), "Ω", 6)));
                    }
                    else
                    {
                        sb.AppendLine(MiniMetric("|Z| equivalente", NumUnidade(N(f, 13), "Ω", 6)));
                    }
                }
                sb.AppendLine("</div>");
                // The transformer note appears only when the power at index 7 is positive. The
                // unit count at index 9 is printed as stored text.
                if (N(f, 7) > 0)
                {
                    sb.AppendLine("<div class='technical-note'><b>Transformação:</b> " +
                                  H(NumUnidade(N(f, 7), "kVA", 2)) + " por unidade; Z=" + H(Num(N(f, 8), 2)) +
                                  "%; " + H(S(f, 9)) + " unidade(s) em paralelo.</div>");
                }
                // Simplified studies show only the data origin. Detailed studies add the source
                // premise and the minimum Icc premise, and append index 24 to the origin text.
                if (simplificado)
                {
                    sb.AppendLine("<div class='criterion-note'><b>Escopo do estudo:</b> nível simplificado conforme configuração gravada pelo Dimensionamento.</div>");
                    sb.AppendLine("<div class='technical-note'><b>Origem dos dados:</b> " +
                                  H(ValorOuNaoInformado(S(f, 23))) + ".</div>");
                }
                else
                {
                    sb.AppendLine("<div class='criterion-note'><b>Premissa da fonte:</b> " +
                                  H(ValorOuNaoInformado(S(f, 21))) + "</div>");
                    sb.AppendLine("<div class='criterion-note'><b>Premissa da Icc mínima:</b> " +
                                  H(ValorOuNaoInformado(S(f, 22))) + "</div>");
                    sb.AppendLine("<div class='technical-note'><b>Origem dos dados:</b> " +
                                  H(ValorOuNaoInformado(S(f, 23))) + ". " +
                                  H(ValorOuNaoInformado(S(f, 24))) + "</div>");
                }
                sb.AppendLine("</article>");
            }
            sb.AppendLine("</div>");

            return sb.ToString();
        }
    }
}
