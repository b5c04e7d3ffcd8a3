/*
 * Builds the HTML sections of the technical memorial for panel protections (DPS and main IDR),
 * short-circuit capacity, selectivity and cascade, voltage drop, and per-circuit sizing
 * calculations. Each of the first four generators hands off to a snapshot-based generator when
 * dados.Snapshot is available and holds rows for that topic. Otherwise it falls back to reading
 * BELRAVEL parameters stored on panels or circuits. Cards are assembled in a StringBuilder from
 * the shared helpers MiniMetric, StatusBadge, Verification and NumUnidade. Every pass/fail check
 * compares numbers with a small tolerance, so values equal up to rounding still pass.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitElectricalSystem = Autodesk.Revit.DB.Electrical.ElectricalSystem;

namespace EvviLin.Commands
{
    public partial class CmdMemorialTecnico : IExternalCommand
    {
        /// <summary>
        /// Renders one card per panel that has a DPS, a main IDR, or both. The snapshot branch wins
        /// whenever it has panel protection rows, so the parameter-based body below runs only when
        /// the snapshot is missing, unavailable or empty for this topic.
        /// </summary>
        private static string GerarMemoriaProtecoesPaineisAvancada(DadosMemorial dados)
        {
            if (dados != null && dados.Snapshot != null && dados.Snapshot.Disponivel && dados.Snapshot.ProtecoesPaineis.Count > 0)
                return GerarMemoriaProtecoesPaineisSnapshot(dados);

            // The null check matters only here, because the snapshot condition above already
            // tolerates a null dados. A panel list that is present but empty gets the same
            // message.
            if (dados == null || dados.Paineis.Count == 0)
                return "<div class='empty'>Nenhum painel foi encontrado.</div>";

            var sb = new StringBuilder();
            sb.AppendLine("<div class='protection-list'>");

            // Panels are rendered in list order. Any panel whose parameters name neither device is
            // skipped, so the wrapper div can come out empty even when panels exist.
            foreach (var painel in dados.Paineis)
            {
                // DPS data is read from the panel's BELRAVEL parameters by keyword sets. Numeric
                // values that are zero or below are later shown as not informed, either by the
                // explicit polos checks or through NumUnidade.
                string fabDps = ValorBelravel(painel.ParametrosBelravel, "FABRICANTE", "DPS");
                string modDps = ValorBelravel(painel.ParametrosBelravel, "MODELO", "DPS");
                string statusDps = ValorBelravel(painel.ParametrosBelravel, "DPS", "STATUS");
                double upDps = NumeroBelravel(painel.ParametrosBelravel, "DPS", "UP");
                double polosDps = NumeroBelravel(painel.ParametrosBelravel, "DPS", "POLOS");
                string ligacao = ValorBelravel(painel.ParametrosBelravel, "DPS", "LIGACAO");
                double retaguarda = NumeroBelravel(painel.ParametrosBelravel, "DPS", "RETAG");
                string coordDps = ValorBelravel(painel.ParametrosBelravel, "DPS", "COORDEN");
                double distDps = NumeroBelravel(painel.ParametrosBelravel, "DPS", "DIST");

                // Two spellings of the IDR usage flag are accepted, and either one enables the IDR
                // block.
                bool usarIdr = BoolBelravel(painel.ParametrosBelravel, "USAR", "IDR") || BoolBelravel(painel.ParametrosBelravel, "USA", "IDR");
                string fabIdr = ValorBelravel(painel.ParametrosBelravel, "FABRICANTE", "IDR");
                string modIdr = ValorBelravel(painel.ParametrosBelravel, "MODELO", "IDR");
                string statusIdr = ValorBelravel(painel.ParametrosBelravel, "IDR", "STATUS");
                // The catalog current is preferred. The plain IDR current is used only when the
                // catalog lookup yields zero or less, so a catalog value of 40 A wins over a plain
                // value of 63 A.
                double iorIdr = NumeroBelravel(painel.ParametrosBelravel, "IDR", "CORRENTE", "CATALOGO");
                if (iorIdr <= 0) iorIdr = NumeroBelravel(painel.ParametrosBelravel, "IDR", "CORRENTE");
                double senIdr = NumeroBelravel(painel.ParametrosBelravel, "IDR", "SENSIBILIDADE");
                string classeIdr = ValorBelravel(painel.ParametrosBelravel, "IDR", "CLASSE");
                double polosIdr = NumeroBelravel(painel.ParametrosBelravel, "IDR", "POLOS");
                double tensaoIdr = NumeroBelravel(painel.ParametrosBelravel, "IDR", "TENSAO");

                // A device counts as present if its usage flag is set or if a manufacturer or
                // model is filled in. This covers parameters that were written without the flag
                // being set.
                bool temDps = painel.UsaDps || !string.IsNullOrWhiteSpace(fabDps) || !string.IsNullOrWhiteSpace(modDps);
                bool temIdr = usarIdr || !string.IsNullOrWhiteSpace(fabIdr) || !string.IsNullOrWhiteSpace(modIdr);

                if (!temDps && !temIdr)
                    continue;

                sb.AppendLine("<article class='circuit-card'>");
                // The header badge is always the positive "DADOS DO CATÁLOGO", because this
                // section only reports recorded catalog data and does not judge it.
                sb.AppendLine("<div class='circuit-title'><div><span>Painel</span><b>" + H(painel.Nome) + "</b><small>Proteções principais gravadas pelo Dimensionamento</small></div>" +
                              StatusBadge("DADOS DO CATÁLOGO", true) + "</div>");

                if (temDps)
                {
                    sb.AppendLine("<h4>DPS</h4><div class='circuit-metrics'>");
                    sb.AppendLine(MiniMetric("Fabricante", ValorOuNaoInformado(fabDps)));
                    sb.AppendLine(MiniMetric("Modelo", ValorOuNaoInformado(modDps)));
                    sb.AppendLine(MiniMetric("Tipo", ValorOuNaoInformado(painel.DpsTipo)));
                    sb.AppendLine(MiniMetric("Uc", NumUnidade(painel.DpsUcV, "V", 0)));
                    sb.AppendLine(MiniMetric("In", NumUnidade(painel.DpsInKa, "kA", 2)));
                    sb.AppendLine(MiniMetric("Imax", NumUnidade(painel.DpsImaxKa, "kA", 2)));
                    sb.AppendLine(MiniMetric("Up", NumUnidade(upDps, "kV", 2)));
                    // Pole counts are formatted here rather than through NumUnidade, so a zero
                    // count reads "Não informado" instead of a number without a unit.
                    sb.AppendLine(MiniMetric("Polos", polosDps > 0 ? Formatar(polosDps, 0) : "Não informado"));
                    sb.AppendLine(MiniMetric("Ligação", ValorOuNaoInformado(ligacao)));
                    sb.AppendLine(MiniMetric("Retaguarda máxima", NumUnidade(retaguarda, "A", 0)));
                    sb.AppendLine(MiniMetric("Distância ao equipamento", NumUnidade(distDps, "m", 2)));
                    sb.AppendLine(MiniMetric("Status", ValorOuNaoInformado(statusDps)));
                    sb.AppendLine("</div>");
                    // The Imax ≥ In relation is displayed for reference only. No boolean is
                    // evaluated for it and no Verification entry is emitted.
                    sb.AppendLine("<div class='factor-result'><code>Imax ≥ In</code><span>" + H(NumUnidade(painel.DpsImaxKa, "kA", 2)) + " ≥ " + H(NumUnidade(painel.DpsInKa, "kA", 2)) + "</span></div>");
                    // The coordination note appears only when text was recorded, which avoids an
                    // empty labelled paragraph.
                    if (!string.IsNullOrWhiteSpace(coordDps))
                        sb.AppendLine("<div class='criterion-note'><b>Coordenação entre DPS:</b> " + H(coordDps) + "</div>");
                }

                if (temIdr)
                {
                    sb.AppendLine("<h4>IDR principal</h4><div class='circuit-metrics'>");
                    sb.AppendLine(MiniMetric("Fabricante", ValorOuNaoInformado(fabIdr)));
                    sb.AppendLine(MiniMetric("Modelo", ValorOuNaoInformado(modIdr)));
                    sb.AppendLine(MiniMetric("Corrente nominal", NumUnidade(iorIdr, "A", 0)));
                    sb.AppendLine(MiniMetric("Sensibilidade", NumUnidade(senIdr, "mA", 0)));
                    sb.AppendLine(MiniMetric("Tipo/classe", ValorOuNaoInformado(classeIdr)));
                    sb.AppendLine(MiniMetric("Polos", polosIdr > 0 ? Formatar(polosIdr, 0) : "Não informado"));
                    sb.AppendLine(MiniMetric("Tensão", NumUnidade(tensaoIdr, "V", 0)));
                    sb.AppendLine(MiniMetric("Status", ValorOuNaoInformado(statusIdr)));
                    sb.AppendLine("</div>");
                    // The rated-current comparison needs both the panel's main breaker current and
                    // the IDR current to be positive. Without either one, no verification is shown
                    // at all.
                    if (painel.DisjuntorGeralA > 0 && iorIdr > 0)
                    {
                        // A 0.01 A tolerance absorbs rounding. For example, an IDR of 39.995 A
                        // against a 40 A breaker gives 40.005 ≥ 40 and passes, while 32 A against
                        // 40 A fails.
                        bool okIdr = iorIdr + 0.01 >= painel.DisjuntorGeralA;
                        sb.AppendLine("<div class='factor-result'><code>Iₙ(IDR) ≥ Iₙ(disjuntor)</code><span>" + H(NumUnidade(iorIdr, "A", 0)) + " ≥ " + H(NumUnidade(painel.DisjuntorGeralA, "A", 0)) + "</span></div>");
                        sb.AppendLine("<div class='verification-grid'>" + Verification("Corrente nominal", "IDR ≥ disjuntor geral",
                            NumUnidade(iorIdr, "A", 0) + " ≥ " + NumUnidade(painel.DisjuntorGeralA, "A", 0), okIdr) + "</div>");
                    }
                }
                sb.AppendLine("</article>");
            }

            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Renders one card per circuit showing its calculated short-circuit current against the
        /// breaking capacity of its device. The snapshot branch is used when it holds short-circuit
        /// rows.
        /// </summary>
        private static string GerarMemoriaCurtoCircuito(DadosMemorial dados)
        {
            if (dados?.Snapshot != null && dados.Snapshot.Disponivel && dados.Snapshot.Curtos.Count > 0)
                return GerarMemoriaCurtoCircuitoSnapshot(dados);

            // A circuit is kept if any of the maximum Icc, minimum Icc, or Icn/Icu parameters is
            // positive. A circuit with only a capacity value is still listed and will show as
            // REVISAR.
            var circuitos = dados.Circuitos.Where(c =>
                NumeroBelravel(c.ParametrosBelravel, "ICC", "MAXIMA") > 0 ||
                NumeroBelravel(c.ParametrosBelravel, "ICC", "MINIMA") > 0 ||
                NumeroBelravel(c.ParametrosBelravel, "ICN", "ICU") > 0).ToList();

            if (circuitos.Count == 0)
                return "<div class='empty'>Nenhum resultado de curto-circuito foi encontrado nos parâmetros BELRAVEL dos circuitos.</div>";

            var sb = new StringBuilder();
            sb.AppendLine("<div class='protection-list'>");

            foreach (var circuito in circuitos)
            {
                // The maximum Icc is preferred, and the minimum is used only when the maximum is
                // absent or non-positive. The check below therefore runs against the worst
                // recorded case when that case exists.
                double icc = NumeroBelravel(circuito.ParametrosBelravel, "ICC", "MAXIMA");
                if (icc <= 0) icc = NumeroBelravel(circuito.ParametrosBelravel, "ICC", "MINIMA");
                double icn = NumeroBelravel(circuito.ParametrosBelravel, "ICN", "ICU");
                // One label feeds the metric name, the formula line and the verification, so
                // changing it here keeps all three consistent.
                string labelCapacidade = "Icn/Icu";
                string fabricante = ValorBelravel(circuito.ParametrosBelravel, "FABRICANTE", "DISJUNTOR");
                string modelo = ValorBelravel(circuito.ParametrosBelravel, "MODELO", "DISJUNTOR");
                // The recorded status falls back to a second keyword set when the first one is
                // blank.
                string status = ValorBelravel(circuito.ParametrosBelravel, "CURTO", "STATUS");
                if (string.IsNullOrWhiteSpace(status))
                    status = ValorBelravel(circuito.ParametrosBelravel, "RESULTADO", "CURTO");
                // Sufficiency requires both currents to be positive and Icn to reach Icc within
                // 0.001 kA. For example, Icn 6 kA against Icc 5.2 kA passes. A missing Icn of 0
                // fails, which turns the badge into REVISAR.
                bool suf = icc > 0 && icn > 0 && icn + 0.001 >= icc;

                sb.AppendLine("<article class='circuit-card'>");
                // The circuit number is passed through NumeroCircuitoExibicao, which receives
                // dados as well as the raw number.
                sb.AppendLine("<div class='circuit-title'><div><span>" + H(circuito.Painel) + "</span><b>Circuito " + H(NumeroCircuitoExibicao(dados, circuito.Numero)) + "</b><small>" + H(circuito.Descricao) + "</small></div>" +
                              StatusBadge(suf ? "CAPACIDADE SUFICIENTE" : "REVISAR", suf) + "</div>");
                sb.AppendLine("<div class='circuit-metrics'>");
                // Icc is shown with three decimals and the capacity with two, and the formula
                // lines below repeat those same precisions.
                sb.AppendLine(MiniMetric("Icc calculada", NumUnidade(icc, "kA", 3)));
                sb.AppendLine(MiniMetric(labelCapacidade + " do dispositivo", NumUnidade(icn, "kA", 2)));
                sb.AppendLine(MiniMetric("Fabricante", ValorOuNaoInformado(fabricante)));
                sb.AppendLine(MiniMetric("Modelo", ValorOuNaoInformado(modelo)));
                sb.AppendLine(MiniMetric("Tensão do circuito", NumUnidade(circuito.TensaoV, "V", 0)));
                sb.AppendLine(MiniMetric("Resultado gravado", ValorOuNaoInformado(status)));
                sb.AppendLine("</div>");
                sb.AppendLine("<div class='factor-result'><code>" + H(labelCapacidade) + " ≥ Icc</code><span>" + H(NumUnidade(icn, "kA", 2)) +
                              " ≥ " + H(NumUnidade(icc, "kA", 3)) + "</span></div>");
                sb.AppendLine("<div class='verification-grid'>" + Verification("Interrupção", labelCapacidade + " ≥ Icc",
                    NumUnidade(icn, "kA", 2) + " ≥ " + NumUnidade(icc, "kA", 3), suf) + "</div></article>");
            }

            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Lists the recorded selectivity and cascade results per circuit. Nothing is evaluated
        /// here: the badge is fixed, and every result comes from recorded text and numbers.
        /// </summary>
        private static string GerarMemoriaSeletividadeCascata(DadosMemorial dados)
        {
            if (dados?.Snapshot != null && dados.Snapshot.Disponivel && dados.Snapshot.Seletividades.Count > 0)
                return GerarMemoriaSeletividadeSnapshot(dados);

            // A circuit qualifies if any of its parameter keys, after Normalizar, contains one of
            // the four selectivity or cascade fragments. The underscore forms catch short key
            // prefixes.
            var circuitos = dados.Circuitos.Where(c => c.ParametrosBelravel.Keys.Any(k =>
                Normalizar(k).Contains("SELETIV") || Normalizar(k).Contains("CASCATA") || Normalizar(k).Contains("CAS_") || Normalizar(k).Contains("SEL_"))).ToList();
            if (circuitos.Count == 0)
                return "<div class='empty'>Nenhum resultado de seletividade ou cascata foi encontrado nos parâmetros BELRAVEL.</div>";

            var sb = new StringBuilder();
            sb.AppendLine("<div class='protection-list'>");

            foreach (var circuito in circuitos)
            {
                // Each result reads a primary keyword set first and falls back to a shorter status
                // key when the primary is blank. The cascade result below follows the same order.
                string seletRes = ValorBelravel(circuito.ParametrosBelravel, "SELETIV", "RESULT");
                if (string.IsNullOrWhiteSpace(seletRes)) seletRes = ValorBelravel(circuito.ParametrosBelravel, "SEL", "STATUS");
                string seletDiag = ValorBelravel(circuito.ParametrosBelravel, "SELETIV", "DIAGN");
                double seletLimite = NumeroBelravel(circuito.ParametrosBelravel, "SELETIV", "LIMITE");
                // The circuit voltage and the manufacturer table voltage are read separately so
                // the card can show both side by side, as the traceability note at the end of the
                // card explains.
                double seletTensaoCirc = NumeroBelravel(circuito.ParametrosBelravel, "SEL", "TENSAO", "CIRCUITO");
                double seletTensaoTab = NumeroBelravel(circuito.ParametrosBelravel, "SEL", "TENSAO", "TABELA");

                string casRes = ValorBelravel(circuito.ParametrosBelravel, "CASCATA", "RESULT");
                if (string.IsNullOrWhiteSpace(casRes)) casRes = ValorBelravel(circuito.ParametrosBelravel, "CAS", "STATUS");
                string casDiag = ValorBelravel(circuito.ParametrosBelravel, "CASCATA", "DIAGN");
                double casCapac = NumeroBelravel(circuito.ParametrosBelravel, "CASCATA", "CAPAC");
                double casTensaoCirc = NumeroBelravel(circuito.ParametrosBelravel, "CAS", "TENSAO", "CIRCUITO");
                double casTensaoTab = NumeroBelravel(circuito.ParametrosBelravel, "CAS", "TENSAO", "TABELA");

                string modMontante = ValorBelravel(circuito.ParametrosBelravel, "MODELO", "MONTANTE");
                string modJusante = ValorBelravel(circuito.ParametrosBelravel, "MODELO", "JUSANTE");

                sb.AppendLine("<article class='circuit-card'>");
                sb.AppendLine("<div class='circuit-title'><div><span>" + H(circuito.Painel) + "</span><b>Circuito " + H(NumeroCircuitoExibicao(dados, circuito.Numero)) + "</b><small>" + H(circuito.Descricao) + "</small></div>" +
                              StatusBadge("COORDENAÇÃO", true) + "</div>");
                sb.AppendLine("<div class='circuit-metrics'>");
                sb.AppendLine(MiniMetric("Dispositivo montante", ValorOuNaoInformado(modMontante)));
                sb.AppendLine(MiniMetric("Dispositivo jusante", ValorOuNaoInformado(modJusante)));
                sb.AppendLine(MiniMetric("Seletividade", ValorOuNaoInformado(seletRes)));
                sb.AppendLine(MiniMetric("Limite seletivo", NumUnidade(seletLimite, "kA", 3)));
                // Both voltages share one metric as "circuit / table". A zero table voltage
                // therefore stays visible next to the real voltage rather than being hidden.
                sb.AppendLine(MiniMetric("Tensão circuito/tabela", NumUnidade(seletTensaoCirc, "V", 0) + " / " + NumUnidade(seletTensaoTab, "V", 0)));
                sb.AppendLine(MiniMetric("Cascata", ValorOuNaoInformado(casRes)));
                sb.AppendLine(MiniMetric("Capacidade combinada", NumUnidade(casCapac, "kA", 2)));
                sb.AppendLine(MiniMetric("Tensão circuito/tabela — cascata", NumUnidade(casTensaoCirc, "V", 0) + " / " + NumUnidade(casTensaoTab, "V", 0)));
                sb.AppendLine("</div>");
                // Diagnostic notes are added only when text exists, selectivity first and then
                // cascade.
                if (!string.IsNullOrWhiteSpace(seletDiag))
                    sb.AppendLine("<div class='criterion-note'><b>Diagnóstico de seletividade:</b> " + H(seletDiag) + "</div>");
                if (!string.IsNullOrWhiteSpace(casDiag))
                    sb.AppendLine("<div class='criterion-note'><b>Diagnóstico de cascata:</b> " + H(casDiag) + "</div>");
                sb.AppendLine("<div class='technical-note'><b>Critério de rastreabilidade:</b> a tensão real do circuito é apresentada separadamente da tensão da tabela do fabricante. Quando a tensão da tabela é zero, nenhuma combinação oficial compatível foi aplicada.</div>");
                sb.AppendLine("</article>");
            }

            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Shows a voltage-drop card per circuit with its inputs and three checks. The snapshot
        /// branch is chosen whenever the snapshot holds any circuit rows, not rows specific to
        /// voltage drop.
        /// </summary>
        private static string GerarMemoriaQuedaTensao(DadosMemorial dados)
        {
            if (dados?.Snapshot != null && dados.Snapshot.Disponivel && dados.Snapshot.Circuitos.Count > 0)
                return GerarMemoriaQuedaSnapshot(dados);

            // A circuit is included if it has a positive drop percentage or a positive considered
            // length. A circuit with length but no drop still appears and shows a 0 % drop.
            var circuitos = dados.Circuitos.Where(x => x.QuedaTensaoPct > 0 || x.ComprimentoConsideradoM > 0).ToList();
            if (circuitos.Count == 0)
                return "<div class='empty'>Nenhum dado de queda de tensão foi encontrado.</div>";

            var sb = new StringBuilder();
            sb.AppendLine("<div class='voltage-drop-list'>");

            foreach (var circuito in circuitos)
            {
                // Ib comes from ObterIbDimensionamento and the accumulated drop from
                // CalcularQuedaAcumulada. Both receive dados, so their results can depend on other
                // circuits in the same data.
                double ib = ObterIbDimensionamento(circuito, dados);
                double acumulada = CalcularQuedaAcumulada(circuito, dados);
                // The segment drop and the accumulated drop are compared to the same limit with no
                // tolerance, so 4.001 % against a 4 % limit fails.
                bool okTrecho = circuito.QuedaTensaoPct <= circuito.LimiteQuedaPct;
                bool okAcum = acumulada <= circuito.LimiteQuedaPct;

                sb.AppendLine("<article class='voltage-card'>");

                // The badge follows only the accumulated result. A failing segment shows up in its
                // own verification but leaves the badge at APROVADO.
                sb.AppendLine("<div class='circuit-title'><div><span>" + H(circuito.Painel) + "</span><b>Circuito " + H(NumeroCircuitoExibicao(dados, circuito.Numero)) + "</b><small>" + H(circuito.Descricao) + "</small></div>" +
                              StatusBadge(okAcum ? "APROVADO" : "REVISAR", okAcum) + "</div>");

                sb.AppendLine("<div class='voltage-inputs'>");
                sb.AppendLine(MiniMetric("Tensão", NumUnidade(circuito.TensaoV, "V", 0)));
                sb.AppendLine(MiniMetric("Corrente Ib", NumUnidade(ib, "A", 2)));
                sb.AppendLine(MiniMetric("Comprimento quantitativo aproximado", NumUnidade(circuito.ComprimentoAproxM, "m", 2)));
                sb.AppendLine(MiniMetric("Comprimento quantitativo considerado", NumUnidade(circuito.ComprimentoConsideradoM, "m", 2)));
                sb.AppendLine(MiniMetric("Seção elétrica", NumUnidade(circuito.SecaoAdotadaMm2, "mm²", 2)));
                // An empty conductor manufacturer reads "Não gravado" instead of the generic
                // not-informed text.
                sb.AppendLine(MiniMetric("Fabricante / critério dimensional", string.IsNullOrWhiteSpace(circuito.FabricanteCondutor) ? "Não gravado" : circuito.FabricanteCondutor));
                sb.AppendLine(MiniMetric("Diâmetro externo do cabo", NumUnidade(circuito.DiametroExternoCaboMm, "mm", 2)));
                sb.AppendLine(MiniMetric("Área externa do cabo", NumUnidade(circuito.AreaExternaCaboMm2, "mm²", 2)));
                sb.AppendLine(MiniMetric("Limite adotado", NumUnidade(circuito.LimiteQuedaPct, "%", 2)));
                sb.AppendLine("</div>");

                // The fixed note explains which length, current and cross-section feed the
                // percentage. The circuit's own criterion text is appended when present, and a
                // default sentence is used otherwise.
                sb.AppendLine("<div class='criterion-note'><b>Critério do comprimento:</b> o percentual exibido é calculado pelo Dimensionamento a partir da rota elétrica crítica (ou do momento elétrico dos ramos, quando aplicável). Os comprimentos aproximado e considerado são quantitativos de cabo e aparecem apenas para rastreabilidade/levantamento. <b>Critério da corrente:</b> utiliza a corrente de projeto Ib do circuito. <b>Critério da seção:</b> utiliza a seção adotada do condutor. " +
                    H(string.IsNullOrWhiteSpace(circuito.CriterioQueda) ? "O resultado percentual é o valor calculado e gravado pelo BELRAVEL no circuito." : circuito.CriterioQueda) + "</div>");

                sb.AppendLine("<div class='verification-grid'>");
                sb.AppendLine(Verification("Queda do trecho", "ΔV trecho ≤ limite", NumUnidade(circuito.QuedaTensaoPct, "%", 2) + " ≤ " + NumUnidade(circuito.LimiteQuedaPct, "%", 2), okTrecho));
                sb.AppendLine(Verification("Queda acumulada", "Alimentador + terminal", NumUnidade(acumulada, "%", 2) + " ≤ " + NumUnidade(circuito.LimiteQuedaPct, "%", 2), okAcum));
                // The length check passes when the considered length is at least the approximate
                // one, or when no considered length exists. For example, 0 m passes and 15 m
                // against 12 m passes, but 12 m against 15 m fails.
                sb.AppendLine(Verification("Comprimento", "Considerado ≥ modelado",
                    NumUnidade(circuito.ComprimentoConsideradoM, "m", 2) + " / " + NumUnidade(circuito.ComprimentoAproxM, "m", 2),
                    circuito.ComprimentoConsideradoM >= circuito.ComprimentoAproxM || circuito.ComprimentoConsideradoM <= 0));
                sb.AppendLine("</div>");

                sb.AppendLine("</article>");
            }

            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Builds the sizing cards straight from the snapshot rows: general entries first, then
        /// circuits. Each card shows the protection and capacity checks next to the recorded
        /// result. Snapshot.EntradasGerais and Snapshot.Circuitos are read directly, so the
        /// snapshot must be loaded before this runs.
        /// </summary>
        private static string GerarCalculosCircuitosSnapshot(DadosMemorial dados)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<div class='circuit-calcs'>");

            foreach (var linha in dados.Snapshot.EntradasGerais)
            {
                // Ib, adopted breaker and total Iz come from the general-entry row at positions
                // 15, 17 and 25. The positions are fixed to the row layout, so reordering the row
                // breaks every metric on the card.
                double ib = N(linha, 15), dj = N(linha, 17), iz = N(linha, 25);
                // Both checks require positive operands and use a 0.001 A tolerance. For example,
                // Ib 31.8 A, breaker 32 A and Iz 41 A pass both checks. An Iz of 0 fails the
                // capacity check, which makes the badge REVISAR.
                bool okProt = ib > 0 && dj > 0 && ib <= dj + 0.001;
                bool okIz = dj > 0 && iz > 0 && dj <= iz + 0.001;
                bool ok = okProt && okIz;

                sb.AppendLine("<article class='circuit-card'>");
                sb.AppendLine("<div class='circuit-title'><div><span>Entrada geral</span><b>" + H(S(linha, 1)) + "</b><small>" + H(S(linha, 2)) + "</small></div>" +
                              StatusBadge(ok ? "APROVADO" : "REVISAR", ok) + "</div>");
                sb.AppendLine("<div class='circuit-metrics'>");
                sb.AppendLine(MiniMetric("Potência demandada", NumUnidade(N(linha, 8), "VA", 0)));
                sb.AppendLine(MiniMetric("Tensão", NumUnidade(N(linha, 12), "V", 0)));
                sb.AppendLine(MiniMetric("Ib", NumUnidade(ib, "A", 2)));
                sb.AppendLine(MiniMetric("DJ sugerido / adotado", NumUnidade(N(linha, 16), "A", 0) + " / " + NumUnidade(dj, "A", 0)));
                sb.AppendLine(MiniMetric("Seção sugerida / adotada", NumUnidade(N(linha, 18), "mm²", 2) + " / " + NumUnidade(N(linha, 19), "mm²", 2)));
                // Math.Max clamps the parallel count to at least 1, so a missing or zero value
                // displays as one conductor per phase.
                sb.AppendLine(MiniMetric("Paralelos por fase", Math.Max(1, NI(linha, 20)).ToString(CultureInfo.CurrentCulture)));
                sb.AppendLine(MiniMetric("Iz por condutor", NumUnidade(N(linha, 24), "A", 2)));
                sb.AppendLine(MiniMetric("Iz total", NumUnidade(iz, "A", 2)));
                sb.AppendLine("</div>");
                sb.AppendLine("<div class='technical-note'><b>Cabo / método:</b> " + H(ValorOuNaoInformado(S(linha, 21))) + " | " + H(ValorOuNaoInformado(S(linha, 22))) + ". <b>Condutores carregados:</b> " + H(S(linha, 23)) + ".</div>");
                sb.AppendLine("<div class='verification-grid'>" + Verification("Proteção", "Ib ≤ In", NumUnidade(ib, "A", 2) + " ≤ " + NumUnidade(dj, "A", 0), okProt) +
                              Verification("Capacidade total", "In ≤ Iz total", NumUnidade(dj, "A", 0) + " ≤ " + NumUnidade(iz, "A", 2), okIz) + "</div>");
                sb.AppendLine("<div class='criterion-note'><b>Resultado do Dimensionamento:</b> " + H(ValorOuNaoInformado(S(linha, 26))) + ". " + H(ValorOuNaoInformado(S(linha, 27))) + "</div>");
                sb.AppendLine("</article>");
            }

            foreach (var linha in dados.Snapshot.Circuitos)
            {
                // The flag at position 3 switches the circuit card between the demand-power layout
                // and the simple layout. It also controls whether parallel conductors are
                // considered at all.
                bool temDemandaPotencia = NB(linha, 3);
                // Outside demand mode the parallel count is fixed at 1, whatever the row holds.
                int paralelos = temDemandaPotencia ? Math.Max(1, NI(linha, 69)) : 1;
                double ib = N(linha, 22);
                double dj = N(linha, 24);
                double izPorCond = N(linha, 46);
                // The corrected Iz per conductor is taken from position 71 when it is above
                // 0.0001. Otherwise it is derived from position 46 times position 44, so for
                // example 41 A × 0.8 gives 32.8 A.
                double izPorCondCorr = N(linha, 71) > 0.0001 ? N(linha, 71) : izPorCond * N(linha, 44);
                // The total Iz prefers position 72 and falls back to position 47 under the same
                // 0.0001 threshold. The capacity check uses this total.
                double izTotal = N(linha, 72) > 0.0001 ? N(linha, 72) : N(linha, 47);
                double dvTrecho = N(linha, 51);
                double dvTrechoLimite = N(linha, 52);
                double dvGlobal = N(linha, 54);
                double dvGlobalLimite = N(linha, 55);
                bool okProt = ib > 0 && dj > 0 && ib <= dj + 0.001;
                bool okIz = dj > 0 && izTotal > 0 && dj <= izTotal + 0.001;
                // A limit of zero or less switches off its half of the drop check, and each
                // comparison allows 0.0001. For example, a segment of 2.1 % against 4 % passes,
                // but a global drop of 5.2 % against 5 % fails the whole check.
                bool okQueda = (dvTrechoLimite <= 0 || dvTrecho <= dvTrechoLimite + 0.0001) && (dvGlobalLimite <= 0 || dvGlobal <= dvGlobalLimite + 0.0001);
                bool ok = okProt && okIz && okQueda;

                sb.AppendLine("<article class='circuit-card'>");
                // In demand mode, a non-empty path at position 70 replaces the default subtitle
                // taken from position 8.
                string caminhoExibicaoCalc = temDemandaPotencia && !string.IsNullOrWhiteSpace(S(linha, 70)) ? S(linha, 70) : S(linha, 8);
                // The recorded summary at position 67 overrides the local checks. Blank text falls
                // back to the local result. Text that starts with "OK" after Normalizar and Trim
                // gives APROVADO, and that test runs before the non-conformity test, so it wins.
                // Text flagged by TextoNaoConforme gives REVISAR, and any other text gives the
                // ATENÇÃO warning badge.
                var resumoCalcSnap = Normalizar(S(linha, 67)).Trim();
                bool calcSnapOk = resumoCalcSnap.StartsWith("OK");
                bool calcSnapFalha = TextoNaoConforme(S(linha, 67));
                bool calcSnapCinza = !string.IsNullOrWhiteSpace(resumoCalcSnap) && !calcSnapOk && !calcSnapFalha;
                string statusHtmlCalc = string.IsNullOrWhiteSpace(resumoCalcSnap)
                    ? StatusBadge(ok ? "APROVADO" : "REVISAR", ok)
                    : (calcSnapOk ? StatusBadge("APROVADO", true)
                        : (calcSnapCinza ? StatusBadgeAviso("ATENÇÃO") : StatusBadge("REVISAR", false)));
                sb.AppendLine("<div class='circuit-title'><div><span>" + H(S(linha, 4)) + "</span><b>Circuito " + H(NumeroCircuitoExibicao(dados, S(linha, 5))) + "</b><small>" + H(caminhoExibicaoCalc) + "</small></div>" +
                              statusHtmlCalc + "</div>");
                sb.AppendLine("<div class='circuit-metrics'>");
                // Demand mode lists recorded, downstream installed and adopted demand power
                // together with the adopted demand factor. The simple layout shows a single power
                // value.
                if (temDemandaPotencia)
                {
                    sb.AppendLine(MiniMetric("Potência registrada", NumUnidade(N(linha, 9), "VA", 0)));
                    sb.AppendLine(MiniMetric("Instalada a jusante", NumUnidade(N(linha, 10), "VA", 0)));
                    sb.AppendLine(MiniMetric("Demandada adotada", NumUnidade(N(linha, 14), "VA", 0)));
                    sb.AppendLine(MiniMetric("FD adotado", Num(N(linha, 12), 3)));
                }
                else
                {
                    sb.AppendLine(MiniMetric("Potência", NumUnidade(N(linha, 9), "VA", 0)));
                }
                sb.AppendLine(MiniMetric("Tensão", NumUnidade(N(linha, 18), "V", 0)));
                sb.AppendLine(MiniMetric("Ib", NumUnidade(ib, "A", 2)));
                sb.AppendLine(MiniMetric("DJ sugerido / adotado", NumUnidade(N(linha, 23), "A", 0) + " / " + NumUnidade(dj, "A", 0)));
                // Demand mode breaks Iz into tabulated, corrected, parallel count and corrected
                // total. The simple layout pairs the tabulated value per conductor with the total.
                if (temDemandaPotencia)
                {
                    sb.AppendLine(MiniMetric("Iz tabelada por condutor", NumUnidade(izPorCond, "A", 2)));
                    sb.AppendLine(MiniMetric("Iz corrigida por condutor", NumUnidade(izPorCondCorr, "A", 2)));
                    sb.AppendLine(MiniMetric("Cabos em paralelo/fase", paralelos.ToString(CultureInfo.CurrentCulture)));
                    sb.AppendLine(MiniMetric("Iz total corrigida", NumUnidade(izTotal, "A", 2)));
                }
                else
                {
                    sb.AppendLine(MiniMetric("Iz tabelada / corrigida", NumUnidade(izPorCond, "A", 2) + " / " + NumUnidade(izTotal, "A", 2)));
                }
                sb.AppendLine(MiniMetric("Seção inicial / térmica", NumUnidade(N(linha, 26), "mm²", 2) + " / " + NumUnidade(N(linha, 27), "mm²", 2)));
                sb.AppendLine(MiniMetric("Seção por queda / final", NumUnidade(N(linha, 28), "mm²", 2) + " / " + NumUnidade(N(linha, 29), "mm²", 2)));
                sb.AppendLine(MiniMetric("Seção adotada", NumUnidade(N(linha, 30), "mm²", 2)));
                // The PE size and criterion are produced by helpers that receive the whole row and
                // dados, unlike the neutral, which is read directly from position 31.
                sb.AppendLine(MiniMetric("Neutro / PE", NumUnidade(N(linha, 31), "mm²", 2) + " / " + PeExibicaoSnapshot(dados, linha)));
                sb.AppendLine(MiniMetric("ΔV trecho / acumulada", NumUnidade(dvTrecho, "%", 2) + " / " + NumUnidade(dvGlobal, "%", 2)));
                sb.AppendLine("</div>");
                sb.AppendLine("<div class='technical-note'><b>Cabo:</b> " + H(ValorOuNaoInformado(S(linha, 35))) +
                              ". <b>Método:</b> " + H(ValorOuNaoInformado(S(linha, 36))) + ". <b>Critério N:</b> " + H(ValorOuNaoInformado(S(linha, 33))) +
                              ". <b>Critério PE:</b> " + H(CriterioPeExibicaoSnapshot(dados, linha)) + ".</div>");
                // The capacity formula is labelled "In ≤ Iz total" only when demand mode has more
                // than one parallel conductor. The comparison itself always uses izTotal.
                sb.AppendLine("<div class='verification-grid'>" + Verification("Proteção", "Ib ≤ In", NumUnidade(ib, "A", 2) + " ≤ " + NumUnidade(dj, "A", 0), okProt) +
                              Verification("Capacidade térmica", temDemandaPotencia && paralelos > 1 ? "In ≤ Iz total" : "In ≤ Iz", NumUnidade(dj, "A", 0) + " ≤ " + NumUnidade(izTotal, "A", 2), okIz) +
                              Verification("Queda", "trecho e global", NumUnidade(dvTrecho, "%", 2) + " / " + NumUnidade(dvGlobal, "%", 2), okQueda) + "</div>");
                // The footer repeats the recorded summary from position 67, which also drives the
                // badge, followed by the detail text from position 68.
                sb.AppendLine("<div class='criterion-note'><b>Resultado do Dimensionamento:</b> " + H(ValorOuNaoInformado(S(linha, 67))) + ". " + H(ValorOuNaoInformado(S(linha, 68))) + "</div>");
                sb.AppendLine("</article>");
            }

            sb.AppendLine("</div>");
            return sb.ToString();
        }
    }
}
