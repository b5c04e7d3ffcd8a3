/*
 * Holds one editable row of the short-circuit table for a Revit electrical circuit. The caller
 * fills in impedances, per-component fault currents in kA, breaker and RCD catalog data and the
 * grounding scheme. The computed properties turn these into verdict texts and formatted display
 * strings. IccMinimaAtuacaoKa (the smallest applicable minimum) and IccCriticaInterrupcaoKa (the
 * largest applicable maximum) feed the breaking-capacity, disconnection-time, TN and TT checks.
 * Plain auto-property setters raise no notification, so after a bulk assignment the caller must
 * call Atualizar to refresh a bound view; the curve, model, breaker-curve and capacity setters
 * call it themselves.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    /// <summary>
    /// Linha editável do DMCC no padrão DE em transição para domínio ELÉTRICO.
    /// A classe preserva os campos atuais, mas separa eixos que antes eram ambíguos:
    /// corrente de falta do circuito e componentes de sequência/ phase-loop para
    /// FF/FN/FPE. FF/FN/FPE continuam faltas curtas derivadas da fonte; esse bloco
    /// não é cálculo de queda de tensão.
    /// </summary>
    internal sealed class BelravelCurtoCircuitoItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Revit element id of the circuit this row describes; no member of this class reads it.
        /// </summary>
        public Autodesk.Revit.DB.ElementId CircuitoId { get; set; }
        public string Painel { get; set; }
        public string Circuito { get; set; }
        public string Descricao { get; set; }
        public double TensaoV { get; set; }
        /// <summary>
        /// Nominal pole count, used only when PolosEfetivos is zero or negative, and shown as-is in
        /// IdrCircuitoPolosTexto.
        /// </summary>
        public int Polos { get; set; }
        public double ComprimentoM { get; set; }
        public double SecaoMm2 { get; set; }

        /// <summary>
        /// Only formatted by ZPainelTexto; none of the fault or verdict calculations in this class
        /// read it.
        /// </summary>
        public double ImpedanciaPainelOhm { get; set; }

        // Rdb/Xdb efetivos no DMCC. Mantidos para checagem de integridade da cascata.
        // Para componentes de falta devem ser priorizados os campos *MinimaOhm abaixo.
        public double ResistenciaPainelOhm { get; set; }
        public double ReatanciaPainelOhm { get; set; }

        // Fonte mínima efetiva da origem, usada em ZSD_S/ZSD_N/ZSD_PE do circuito.
        // Fonte PCC Máxima pode preencher esses campos por compatibilidade, mas o
        // laudo deve exibir “fonte inferida”, não Icc mínima normativa.
        public double ImpedanciaPainelMinimaOhm { get; set; }
        public double ResistenciaPainelMinimaOhm { get; set; }
        public double ReatanciaPainelMinimaOhm { get; set; }
        /// <summary>
        /// When both flags are true, every verdict tests IccMinimaEhEstimativa first, so the
        /// estimate wording wins over the missing-X/R wording.
        /// </summary>
        public bool IccMinimaEhEstimativa { get; set; }
        public bool IccMinimaRxNaoInformado { get; set; }

        // Nível do estudo normativo. Simplificado continua calculável, mas os
        // critérios de proteção/TN/TT ficam conclusivos pela origem do projeto.
        public bool EhEstudoSimplificado => string.IsNullOrWhiteSpace(NivelEstudoFonte)
            || (NivelEstudoFonte.IndexOf("avanç", StringComparison.OrdinalIgnoreCase) < 0
                && NivelEstudoFonte.IndexOf("avanc", StringComparison.OrdinalIgnoreCase) < 0);
        public double ResistenciaCircuitoOhm { get; set; }   // Rdb + Rcb
        public double ReatanciaCircuitoOhm { get; set; }     // Xdb + Xcb
        /// <summary>
        /// Only formatted by ZCircuitoTexto; the verdicts work from the kA fields, not from
        /// impedances.
        /// </summary>
        public double ImpedanciaCircuitoOhm { get; set; }    // |Z(ponto do DMCC a jusante)|
        // Z total no ponto analisado: painel a montante + circuito a jusante.
        // Mantido como Z em Ω; não é corrente.
        public double ImpedanciaTotalOhm { get; set; }

        // Correntes de falta dos componentes em kA rms simétrico. Alinhado ao
        // DE v0: trifásica = IccTrifasica da camada elétrica; fases = Zs/2;
        // F-PE/F-N = phase-loop efetivo da sequência Zperf.
        public double IccMaximaKa { get; set; }
        /// <summary>
        /// Fallback for IccMinimaAtuacaoKa when no component minimum qualifies. It is also the
        /// pending gate of ResultadoDesligamento.
        /// </summary>
        public double IccMinimaKa { get; set; }
        public double IccMaximaFfKa { get; set; }
        public double IccMinimaFfKa { get; set; }
        public double IccMaximaFnKa { get; set; }
        public double IccMinimaFnKa { get; set; }
        public double IccMaximaFpeKa { get; set; }
        public double IccMinimaFpeKa { get; set; }
        /// <summary>
        /// The neutral and PE sections are displayed only when TemNeutro or TemPe is set; otherwise
        /// their texts read "N/A".
        /// </summary>
        public double SecaoNeutroMm2 { get; set; }
        public double SecaoPeMm2 { get; set; }
        /// <summary>
        /// Gates the F-N values in both the minimum-for-tripping and the critical-for-breaking
        /// selections. TemPe likewise gates the F-PE values.
        /// </summary>
        public bool TemNeutro { get; set; }
        public bool TemPe { get; set; }
        /// <summary>
        /// Zero or negative means "not determined", and Polos is used in its place for the
        /// breaking-capacity selection.
        /// </summary>
        public int PolosEfetivos { get; set; }
        public int PolosOriginaisRevit { get; set; }
        public double U0UsadoNoCalculoV { get; set; }
        public double TensaoLinhaUsadaV { get; set; }
        public double TensaoFaseUsadaV { get; set; }
        public string MotivoPolosEfetivos { get; set; } = string.Empty;
        public string MotivoDeteccaoNeutro { get; set; } = string.Empty;
        public string MotivoDeteccaoPe { get; set; } = string.Empty;
        public string PremissaSecoesRetorno { get; set; } = "N e PE assumidos iguais à fase";

        // Proteção informada no DMCC. Fases monopolares podem ser interpretadas
        // como fase-neutro/fase-PE somente no ponto terminal; alimentadores precisam
        // de disjuntor a montante e PE contínuo quando houver curto F-PE.
        public string TipoCircuitoProtecao { get; set; } = "Terminal";
        /// <summary>
        /// Drives EhEsquemaTn, a "TN" prefix after trimming so "TN-S" and "TN-C-S" match, and
        /// EhEsquemaTt, an exact "TT" after trimming. A blank value matches neither, so both checks
        /// report not applicable.
        /// </summary>
        public string EsquemaAterramento { get; set; } = string.Empty;
        public double ZFonteLacoOhm { get; set; }
        public double ZFfFimOhm { get; set; }
        public double ZFnFimOhm { get; set; }
        public double ZFpeFimOhm { get; set; }

        // Menor Icc entre os componentes aplicáveis (FF, FN e, em TN, FPE).
        // Esta é a menor Icc para Ip/Im/tempo.
        // A corrente de referência para interrupção continua sendo Icc_max em kA.
        public double IccMinimaAtuacaoKa
        {
            // Collects only strictly positive candidates. F-F is always eligible, F-N needs a
            // neutral, and F-PE needs both a TN scheme and a PE. Example: FF 2.0, FN 1.2, FPE 0.9
            // kA in TN with PE gives 0.9; the same values under TT drop FPE and give 1.2. With no
            // candidates it returns IccMinimaKa, which may itself be zero and then makes every
            // dependent check report pending.
            get
            {
                var candidatos = new System.Collections.Generic.List<double>();
                if (IccMinimaFfKa > 0) candidatos.Add(IccMinimaFfKa);
                if (TemNeutro && IccMinimaFnKa > 0) candidatos.Add(IccMinimaFnKa);
                if (EhEsquemaTn && TemPe && IccMinimaFpeKa > 0) candidatos.Add(IccMinimaFpeKa);
                return candidatos.Count > 0 ? candidatos.Min() : IccMinimaKa;
            }
        }

        /// <summary>
        /// Corrente crítica aplicável ao poder de interrupção. Em defeito terminal
        /// fase-neutro ou fase-PE, a falta pode ter corrente apreciável superior
        /// à falta fase-fase, então a verificação de capacidade usa o maior valor
        /// disponível entre os componentes aplicáveis.
        /// </summary>
        public double IccCriticaInterrupcaoKa
        {
            get
            {
                // A positive PolosEfetivos wins over the nominal Polos, so a pole count the caller
                // has corrected changes which fault types are eligible.
                int polos = PolosEfetivos > 0 ? PolosEfetivos : Polos;
                var candidatos = new System.Collections.Generic.List<double>();
                // The three-phase value counts only from three poles and F-F from two. F-N and
                // F-PE depend on the neutral and PE flags alone, not on the grounding scheme.
                // Example: 3 poles, trifásica 8.0, FF 6.9, FN 9.1 kA with neutral gives 9.1. If
                // nothing qualifies, IccMaximaKa is returned unfiltered.
                if (polos >= 3 && IccMaximaKa > 0) candidatos.Add(IccMaximaKa);
                if (polos >= 2 && IccMaximaFfKa > 0) candidatos.Add(IccMaximaFfKa);
                if (TemNeutro && IccMaximaFnKa > 0) candidatos.Add(IccMaximaFnKa);
                if (TemPe && IccMaximaFpeKa > 0) candidatos.Add(IccMaximaFpeKa);
                return candidatos.Count > 0 ? candidatos.Max() : IccMaximaKa;
            }
        }

        public string TipoIccCriticaInterrupcao
        {
            get
            {
                // Re-derives which component produced the critical value by running the same
                // eligibility tests in the same order, within a 1e-6 kA tolerance. On a tie the
                // earlier label wins, so Trifásica beats F-F.
                double crit = IccCriticaInterrupcaoKa;
                if (crit <= 0) return string.Empty;
                int polos = PolosEfetivos > 0 ? PolosEfetivos : Polos;
                if (polos >= 3 && IccMaximaKa > 0 && Math.Abs(crit - IccMaximaKa) <= 0.000001)
                    return "Trifásica";
                if (polos >= 2 && IccMaximaFfKa > 0 && Math.Abs(crit - IccMaximaFfKa) <= 0.000001)
                    return "F-F";
                if (TemNeutro && IccMaximaFnKa > 0 && Math.Abs(crit - IccMaximaFnKa) <= 0.000001)
                    return "F-N";
                if (TemPe && IccMaximaFpeKa > 0 && Math.Abs(crit - IccMaximaFpeKa) <= 0.000001)
                    return "F-PE";
                // Reached when the critical value came from the unfiltered fallback. Example: a
                // 1-pole row with only IccMaximaKa = 5 kA has no candidates, so the value is 5 but
                // no labelled test matches.
                return "Máxima aplicável";
            }
        }

        // In do disjuntor e parâmetros da curva tempo × corrente.
        public double DisjuntorNominalA { get; set; }
        /// <summary>
        /// Free status text; StatusTexto shows "Pendente" while it is blank.
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// The comparison ignores case. Any other value, including the default "Terminal" or a
        /// blank, counts as terminal and gets the 0.4 s limit.
        /// </summary>
        public bool EhAlimentadorProtecao =>
            string.Equals(TipoCircuitoProtecao, "Alimentador", StringComparison.OrdinalIgnoreCase);

        // Em “Proteção > tempo de desligamento” o CP1 n.º 7 divide o laudo por
        // finalidade: circuitos comuns/de uso geral ≤ 0,4 s; circuito terminal que
        // alimenta equipamento estacionário ligado diretamente ou por TUE ≤ 5 s.
        // Não inferimos equipamento estacionário por nome/descrição: sem marca
        // explícita do usuário, manter o prazo menor preserva a conduta conservadora.
        public double TempoMaximoDesligamentoS =>
            EhAlimentadorProtecao ? 5.0 : 0.4;

        /// <summary>
        /// Uses the current culture, so 0.4 renders as "0,4 s" under a Portuguese culture and "0.4
        /// s" under an English one.
        /// </summary>
        public string TempoMaximoDesligamentoTexto =>
            TempoMaximoDesligamentoS.ToString("0.###", CultureInfo.CurrentCulture) + " s";

        /// <summary>
        /// Checks run in a fixed order: simplified study, requested curve without a catalog model,
        /// no B/C/D magnetic criterion, missing data, and only then the current comparison.
        /// </summary>
        public string MetodoVerificacaoTempo
        {
            get
            {
                if (EhEstudoSimplificado)
                    return "—";
                if (AlteracaoCurvaSemModelo)
                    return "Modelo compatível pendente";
                if (!TemCriterioMagneticoBcd)
                {
                    if (!TemDisjuntorCatalogoAssociado)
                        return "Modelo de proteção pendente";
                    return "Característica/ajustes do disparador";
                }
                if (IccMinimaAtuacaoKa <= 0 || DisjuntorNominalA <= 0)
                    return "Dados pendentes";

                // Converts kA to A and allows 0.001 A of slack. Example: curve C, In 20 A gives a
                // magnetic current of 200 A. Then 0.25 kA (250 A) gives magnetic tripping, 0.15 kA
                // gives the time-current curve, and 0.015 kA (15 A) is insufficient.
                double iaA = IccMinimaAtuacaoKa * 1000.0;
                if (iaA + 0.001 >= CorrenteAtuacaoMagneticaA)
                    return "Atuação magnética";
                if (iaA + 0.001 >= DisjuntorNominalA)
                    return "Curva tempo × corrente";
                return "Corrente insuficiente";
            }
        }

        /// <summary>
        /// Same decision ladder as MetodoVerificacaoTempo, but missing Icc and In are reported
        /// before the requested-curve-without-model case. The final wording depends on the two
        /// quality flags.
        /// </summary>
        public string ResultadoTempoDesligamento
        {
            get
            {
                if (EhEstudoSimplificado) return "Conforme — nível de estudo simplificado";
                if (IccMinimaAtuacaoKa <= 0) return "Icc mínima pendente";
                if (DisjuntorNominalA <= 0) return "Proteção pendente";
                // ResumoPreferenciaProtecao names the requested curve or model, e.g. "Pendente —
                // curva C sem modelo compatível cadastrado".
                if (AlteracaoCurvaSemModelo) return "Pendente — " + ResumoPreferenciaProtecao
                    + " sem modelo compatível cadastrado";
                if (!TemCriterioMagneticoBcd)
                {
                    if (!TemDisjuntorCatalogoAssociado)
                        return "Pendente — modelo de proteção não associado";
                    return "Pendente — curva B/C/D não aplicável; verificar característica/ajustes do disparador e curva tempo × corrente";
                }

                // Same 0.001 A slack as MetodoVerificacaoTempo, so both properties classify a
                // given row the same way.
                double iaA = IccMinimaAtuacaoKa * 1000.0;
                if (iaA + 0.001 >= CorrenteAtuacaoMagneticaA)
                    return IccMinimaEhEstimativa
                        ? "Estimativa favorável — atuação magnética; confirmar Icc mínima da origem"
                        : IccMinimaRxNaoInformado
                            ? "Conforme conservador — atuação magnética assegurada mesmo com X/R não informado"
                            : "Conforme — atuação magnética assegurada";
                // Between In and the magnetic threshold, tripping depends on the thermal curve, so
                // the verdict stays pending and quotes the time limit from
                // TempoMaximoDesligamentoTexto.
                if (iaA + 0.001 >= DisjuntorNominalA)
                    return IccMinimaEhEstimativa
                        ? "Estimativa inconclusiva — confirmar Icc mínima da origem e curva em até " + TempoMaximoDesligamentoTexto
                        : IccMinimaRxNaoInformado
                            ? "Pendente — Icc mínima informada; X/R não informado e atuação depende da curva em até " + TempoMaximoDesligamentoTexto
                            : "Pendente — verificar curva tempo × corrente em até " + TempoMaximoDesligamentoTexto;
                // Below In the breaker is not expected to trip at all; without estimate or X/R
                // flags this is the only outright non-conformance in this ladder.
                return IccMinimaEhEstimativa
                    ? "Estimativa desfavorável — Icc mínima calculada < In; confirmar Icc mínima da origem"
                    : IccMinimaRxNaoInformado
                        ? "Pendente — condição conservadora resultou Icc mínima < In; informar X/R ou comprovar o estudo"
                        : "Não conforme preliminar — Icc mínima < In";
            }
        }

        // Itens 7/8 da Proteção: verificação complementar TN para falta fase-PE.
        public double U0TnV { get; set; }
        /// <summary>
        /// The prefix test ignores case, after trimming.
        /// </summary>
        public bool EhEsquemaTn =>
            !string.IsNullOrWhiteSpace(EsquemaAterramento)
            && EsquemaAterramento.Trim().StartsWith("TN", StringComparison.OrdinalIgnoreCase);

        // DE: ZsTN_CO_00_(1..6)_L = U0 / Ia_min. U0 ignora saída de neutro quando
        // existir; neste DMCC usa-se T-PP, quando declarado, como tensão fase-neutro
        // do estudo TN do quadro. Ia usa Icc mínima atuacao = menor entre FF, FN
        // e FPE, não a Icc máxima.
        public double ZsTnOhm =>
            EhEsquemaTn && IccMinimaAtuacaoKa > 0 && U0TnV > 0
                ? U0TnV / (IccMinimaAtuacaoKa * 1000.0)
                : 0;

        /// <summary>
        /// Multiplies Zs by the magnetic tripping current Ia. Example: U0 127 V and a minimum of
        /// 1.27 kA give Zs 0.1 Ω; curve C, 20 A gives Ia 200 A, so the product is 20 V. Because Zs
        /// = U0 / Icc_min, the product is at most U0 exactly when Icc_min ≥ Ia, which is the
        /// comparison ResultadoTn makes.
        /// </summary>
        public double ProdutoZsIaV =>
            ZsTnOhm > 0 && CorrenteAtuacaoMagneticaA > 0
                ? ZsTnOhm * CorrenteAtuacaoMagneticaA
                : 0;

        /// <summary>
        /// A simplified study hides the value even when ZsTnOhm is positive.
        /// </summary>
        public string ZsTnTexto => EhEstudoSimplificado ? "—" : ZsTnOhm > 0
            ? ZsTnOhm.ToString("0.######", CultureInfo.CurrentCulture) + " Ω"
            : "—";

        public string ProdutoZsIaTexto => EhEstudoSimplificado ? "—" : ProdutoZsIaV > 0
            ? ProdutoZsIaV.ToString("0.##", CultureInfo.CurrentCulture) + " V"
            : "—";

        /// <summary>
        /// Scheme applicability is tested before the simplified-study shortcut, so a non-TN row
        /// reads "Não aplicável" even in a simplified study.
        /// </summary>
        public string ResultadoTn
        {
            get
            {
                // Interpolates the raw scheme text, which may be empty.
                if (!EhEsquemaTn) return $"Não aplicável ao esquema {EsquemaAterramento}";
                if (EhEstudoSimplificado) return "Conforme — nível de estudo simplificado";
                if (AlteracaoCurvaSemModelo) return "Pendente — " + ResumoPreferenciaProtecao
                    + " sem modelo compatível cadastrado";
                if (U0TnV <= 0) return "U0 pendente";
                if (IccMinimaAtuacaoKa <= 0) return "Icc mínima pendente";
                if (DisjuntorNominalA <= 0) return "Proteção pendente";
                if (!TemCriterioMagneticoBcd)
                {
                    if (!TemDisjuntorCatalogoAssociado)
                        return "Pendente — modelo de proteção não associado";
                    return "Pendente — curva B/C/D não aplicável; verificar característica/ajustes do disparador e tempo de desligamento";
                }

                // The current comparison is the same as in the disconnection-time checks, only
                // phrased as Zs × Ia against U0.
                double iaA = IccMinimaAtuacaoKa * 1000.0;
                if (iaA + 0.001 >= CorrenteAtuacaoMagneticaA)
                    return IccMinimaEhEstimativa
                        ? "Estimativa favorável — Zs × Ia ≤ U0; confirmar Icc mínima da origem"
                        : IccMinimaRxNaoInformado
                            ? "Conforme conservador — Zs × Ia ≤ U0 com Icc mínima informada e X/R não informado"
                            : "Conforme — Zs × Ia ≤ U0";
                if (iaA + 0.001 >= DisjuntorNominalA)
                    return IccMinimaEhEstimativa
                        ? "Estimativa inconclusiva — critério magnético não comprovado; confirmar Icc mínima e curva"
                        : IccMinimaRxNaoInformado
                            ? "Pendente — critério magnético não comprovado; verificar curva/tempo (X/R não informado)"
                            : "Pendente — critério magnético não comprovado; verificar curva em até " + TempoMaximoDesligamentoTexto;
                return IccMinimaEhEstimativa
                    ? "Estimativa desfavorável — Icc mínima estimada < In; confirmar origem"
                    : IccMinimaRxNaoInformado
                        ? "Pendente — condição conservadora resultou Icc mínima < In; informar X/R ou comprovar o estudo"
                        : "Não conforme preliminar — Icc mínima < In";
            }
        }

        // Proteção diferencial/IDR no regime TT. Estes campos são a fonte do
        // item 9 da Proteção e do bloco de IDR do diagrama único.
        public bool UsaIdrTt { get; set; }
        public string ModoIdrTt { get; set; } = string.Empty;
        public string OrigemIdrTt { get; set; } = string.Empty;
        public string ClasseIdrTt { get; set; } = string.Empty;
        /// <summary>
        /// A value above 0.0001 A is shown as the required IDR current; otherwise the breaker In is
        /// shown.
        /// </summary>
        public double CorrenteIdrConfiguradaA { get; set; }
        /// <summary>
        /// Residual sensitivity IΔn in mA; zero or negative counts as no IDR configured in the TT
        /// checks.
        /// </summary>
        public double SensibilidadeIdrTtMa { get; set; }
        /// <summary>
        /// Shown only for the "Compartilhado" mode, with values below 1 displayed as group 1.
        /// </summary>
        public int GrupoIdrTt { get; set; }
        public double RaTtOhm { get; set; }
        /// <summary>
        /// Ra enters the contact-voltage product only when this flag is set and RaTtOhm is
        /// positive, so a default zero is never read as a real resistance.
        /// </summary>
        public bool RaTtInformado { get; set; }
        /// <summary>
        /// Limit UL for the contact voltage; zero or negative leaves ResultadoTt at "UL pendente".
        /// </summary>
        public double UlTtV { get; set; }
        /// <summary>
        /// A null scheme is treated as empty, so it does not throw and simply does not match.
        /// </summary>
        public bool EhEsquemaTt => string.Equals(
            (EsquemaAterramento ?? string.Empty).Trim(), "TT", StringComparison.OrdinalIgnoreCase);

        // DE: Ra_TT = T-TT / I_ΔN e U_L = T-UL. Se Ra não constar,
        // o produto RA×IΔn fica pendente em vez de ser assumido conforme.
        public double TensaoContatoTtV =>
            EhEsquemaTt && RaTtInformado && RaTtOhm > 0 && UsaIdrTt && SensibilidadeIdrTtMa > 0
                ? RaTtOhm * (SensibilidadeIdrTtMa / 1000.0)
                : 0;

        /// <summary>
        /// Sensitivity is formatted as mA with up to two decimals, or "—" when the IDR is off or
        /// has no sensitivity.
        /// </summary>
        public string IdrTtTexto => !UsaIdrTt || SensibilidadeIdrTtMa <= 0
            ? "—"
            : SensibilidadeIdrTtMa.ToString("0.##", CultureInfo.CurrentCulture) + " mA";

        public string IdrCircuitoUsoTexto => UsaIdrTt ? "Sim" : "Não";

        public string IdrCircuitoModoTexto
        {
            get
            {
                if (!UsaIdrTt) return "—";
                if (string.Equals(ModoIdrTt, "Individual", StringComparison.OrdinalIgnoreCase))
                    return "Individual";
                // Math.Max keeps the displayed group number at 1 or above.
                if (string.Equals(ModoIdrTt, "Compartilhado", StringComparison.OrdinalIgnoreCase))
                    return "Grupo " + Math.Max(1, GrupoIdrTt).ToString(CultureInfo.CurrentCulture);
                // Any other mode text passes through unchanged; a blank mode reads "Configurado".
                return string.IsNullOrWhiteSpace(ModoIdrTt) ? "Configurado" : ModoIdrTt;
            }
        }

        public string IdrCircuitoCorrenteRequeridaTexto
        {
            get
            {
                if (!UsaIdrTt) return "—";
                // A configured current of 0.0001 A or less counts as unset, and both sources at
                // zero give "—".
                double requerida = CorrenteIdrConfiguradaA > 0.0001
                    ? CorrenteIdrConfiguradaA
                    : DisjuntorNominalA;
                return requerida > 0.0001
                    ? requerida.ToString("0.##", CultureInfo.CurrentCulture) + " A"
                    : "—";
            }
        }

        public string IdrCircuitoClasseTexto =>
            !UsaIdrTt || string.IsNullOrWhiteSpace(ClasseIdrTt)
                ? "—"
                : ClasseIdrTt;

        /// <summary>
        /// Uses the nominal Polos, not PolosEfetivos.
        /// </summary>
        public string IdrCircuitoPolosTexto =>
            !UsaIdrTt || Polos <= 0
                ? "—"
                : Polos.ToString(CultureInfo.CurrentCulture) + "P";

        public string IdrCircuitoTensaoTexto =>
            !UsaIdrTt || TensaoV <= 0
                ? "—"
                : TensaoV.ToString("0", CultureInfo.CurrentCulture) + " V";

        public string IdrCircuitoFabricanteTexto =>
            !UsaIdrTt || string.IsNullOrWhiteSpace(FabricanteIdrCatalogo)
                ? "—"
                : FabricanteIdrCatalogo;

        public string IdrCircuitoModeloTexto =>
            !UsaIdrTt || string.IsNullOrWhiteSpace(ModeloIdrCatalogo)
                ? "—"
                : ModeloIdrCatalogo;

        /// <summary>
        /// A blank catalog model is reported first. After that, a catalog source containing
        /// "fallback" in any case marks the selection as a manufacturer-preference fallback.
        /// </summary>
        public string IdrCircuitoStatusTexto
        {
            get
            {
                if (!UsaIdrTt) return "Não utilizado";
                if (string.IsNullOrWhiteSpace(ModeloIdrCatalogo))
                    return "Modelo compatível não encontrado no catálogo";
                if (!string.IsNullOrWhiteSpace(FonteIdrCatalogo)
                    && FonteIdrCatalogo.IndexOf("fallback", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "Compatível — preferência de fabricante sem modelo exato; usado fallback oficial";
                return "Compatível com os requisitos configurados";
            }
        }

        public string TensaoContatoTtTexto => TensaoContatoTtV > 0
            ? TensaoContatoTtV.ToString("0.##", CultureInfo.CurrentCulture) + " V"
            : "—";

        /// <summary>
        /// A feeder without an IDR is left pending, to be covered upstream, while a terminal
        /// circuit without one is non-conformant. Ra is checked before UL.
        /// </summary>
        public string ResultadoTt
        {
            get
            {
                if (!EhEsquemaTt) return "Não aplicável";
                if (EhAlimentadorProtecao && !UsaIdrTt)
                    return "Pendente — verificar IDR principal ou proteção a montante";
                if (!UsaIdrTt || SensibilidadeIdrTtMa <= 0)
                    return "Não conforme — circuito sem IDR configurado";
                if (!RaTtInformado || RaTtOhm <= 0)
                    return "RA pendente — informar/confirmar resistência do eletrodo";
                if (UlTtV <= 0) return "UL pendente";
                // 1e-9 V of slack lets an exact equality pass. Example: Ra 100 Ω and 30 mA give 3
                // V against UL 50 V, so the row conforms.
                return TensaoContatoTtV <= UlTtV + 1e-9
                    ? "Conforme: RA × IΔn ≤ UL"
                    : "Não conforme: RA × IΔn > UL";
            }
        }

        /// <summary>
        /// 0.5 s for a selective class (text containing "SELETIVO" or exactly "S") and 0.3 s
        /// otherwise. Returns 0 when the row is not TT, has no IDR or sensitivity, or has no class.
        /// </summary>
        public double TempoLimiteIdrTtS
        {
            get
            {
                if (!EhEsquemaTt || !UsaIdrTt || SensibilidadeIdrTtMa <= 0 || string.IsNullOrWhiteSpace(ClasseIdrTt))
                    return 0;
                string classe = (ClasseIdrTt ?? string.Empty).Trim();
                bool seletivo = classe.IndexOf("SELETIVO", StringComparison.OrdinalIgnoreCase) >= 0
                                || string.Equals(classe, "S", StringComparison.OrdinalIgnoreCase);
                return seletivo ? 0.5 : 0.3;
            }
        }

        public string ResultadoTempoTt
        {
            get
            {
                if (!EhEsquemaTt) return "Não aplicável";
                if (!UsaIdrTt || SensibilidadeIdrTtMa <= 0)
                    return "Proteção diferencial pendente";
                if (string.IsNullOrWhiteSpace(ClasseIdrTt))
                    return "Classe do IDR pendente";
                string classe = (ClasseIdrTt ?? string.Empty).Trim();
                // Same selective test as TempoLimiteIdrTtS, so the wording and the quoted limit
                // always agree.
                bool seletivo = classe.IndexOf("SELETIVO", StringComparison.OrdinalIgnoreCase) >= 0
                                || string.Equals(classe, "S", StringComparison.OrdinalIgnoreCase);
                // This property never yields non-conformance; once a class is known it reads
                // "preliminar" and asks for the curve to be confirmed.
                return seletivo
                    ? "Conforme preliminar — IDR seletivo tipo S; confirmar curva em até " + TempoLimiteIdrTtS.ToString("0.###", CultureInfo.CurrentCulture) + " s"
                    : "Conforme preliminar — IDR instantâneo; confirmar curva em até " + TempoLimiteIdrTtS.ToString("0.###", CultureInfo.CurrentCulture) + " s";
            }
        }
        /// <summary>
        /// Needs both a non-blank manufacturer and a non-blank model. This gates the B/C/D magnetic
        /// criterion, the model texts and AlteracaoCurvaSemModelo.
        /// </summary>
        public bool TemDisjuntorCatalogoAssociado =>
            !string.IsNullOrWhiteSpace(FabricanteDisjuntor) && !string.IsNullOrWhiteSpace(ModeloDisjuntor);

        public string FonteDadosProtecao
        {
            get
            {
                // Without a linked model, a manual preference is reported first. Otherwise a
                // positive stored capacity marks persisted or legacy data, and no capacity means
                // the generic B/C/D criterion with Icn/Icu still pending.
                if (!TemDisjuntorCatalogoAssociado)
                {
                    if (TemPreferenciaManualProtecao)
                        return "Sem modelo (" + ResumoPreferenciaProtecao
                            + ") — Cadastros > Cadastro de dispositivos";
                    return CapacidadeInterrupcaoKa > 0
                        ? "Dados persistidos/legados — sem vínculo atual com catálogo"
                        : "Critério genérico B/C/D — Icn/Icu pendente";
                }
                // Only this exact origin text, ignoring case, is labelled as designer-imported;
                // any other origin, including blank, is labelled as official catalog data.
                return string.Equals(OrigemDadosDisjuntor, "Importado pelo projetista", StringComparison.OrdinalIgnoreCase)
                    ? "Importado pelo projetista — dados não confirmados pelo BELRAVEL"
                    : "Catálogo oficial BELRAVEL / fabricante";
            }
        }

        public string AlterarFabricante
        {
            // A preferência de fabricante não é configurável; permanece sempre automática.
            get => "Automático";
            set
            {
                _alterarFabricante = "Automático";
                Atualizar();
            }
        }

        public bool TemAlteracaoFabricante => false;

        /// <summary>
        /// Blank input is stored as "Automático" and other input is trimmed; the setter always
        /// notifies.
        /// </summary>
        public string AlterarModelo
        {
            get => string.IsNullOrWhiteSpace(_alterarModelo) ? "Automático" : _alterarModelo;
            set
            {
                _alterarModelo = string.IsNullOrWhiteSpace(value) ? "Automático" : value.Trim();
                Atualizar();
            }
        }

        /// <summary>
        /// Any value other than "Automático", ignoring case, counts as a manual model choice.
        /// </summary>
        public bool TemAlteracaoModelo => !string.IsNullOrWhiteSpace(AlterarModelo)
            && !string.Equals(AlterarModelo, "Automático", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True when either the curve or the model has been overridden; the manufacturer never
        /// counts, since TemAlteracaoFabricante is always false.
        /// </summary>
        public bool TemPreferenciaManualProtecao => TemAlteracaoCurva || TemAlteracaoModelo;

        /// <summary>
        /// Example: curve C and model X give "curva C, modelo X"; with no overrides it gives
        /// "automático".
        /// </summary>
        public string ResumoPreferenciaProtecao
        {
            get
            {
                var partes = new List<string>();
                if (TemAlteracaoCurva)
                    partes.Add("curva " + AlterarCurva);
                if (TemAlteracaoModelo)
                    partes.Add("modelo " + AlterarModelo);
                return partes.Count > 0 ? string.Join(", ", partes) : "automático";
            }
        }

        // Campo de preferência manual do projetista, gravado no DMCC quando a
        // curva escolhida não corresponde ao disjuntor automático do circuito.
        public string AlterarCurva
        {
            get => string.IsNullOrWhiteSpace(_alterarCurva) ? "Automático" : _alterarCurva;
            set
            {
                // Input is normalised to upper case and anything other than B, C or D becomes
                // "Automático". Example: " c " is stored as "C", and "E" as "Automático".
                string novo = (value ?? string.Empty).Trim().ToUpperInvariant();
                if (novo != "B" && novo != "C" && novo != "D")
                    novo = "Automático";

                // A real change of curve, including back to automatic, clears the manual model
                // choice. Setting the same curve again keeps it.
                if (!string.Equals(_alterarCurva, novo, StringComparison.OrdinalIgnoreCase))
                    _alterarModelo = "Automático";

                _alterarCurva = novo;
                Atualizar();
            }
        }

        public bool TemAlteracaoCurva => string.Equals(AlterarCurva, "B", StringComparison.OrdinalIgnoreCase)
            || string.Equals(AlterarCurva, "C", StringComparison.OrdinalIgnoreCase)
            || string.Equals(AlterarCurva, "D", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Upper-case B/C/D for catalog lookups, or empty while the curve is automatic.
        /// </summary>
        public string CurvaBuscaCatalogo => TemAlteracaoCurva
            ? AlterarCurva.Trim().ToUpperInvariant()
            : string.Empty;

        /// <summary>
        /// True when the designer asked for a curve or model that no catalog breaker matched. Most
        /// verdicts then report pending instead of evaluating the numbers.
        /// </summary>
        public bool AlteracaoCurvaSemModelo =>
            TemPreferenciaManualProtecao && !TemDisjuntorCatalogoAssociado;

        /// <summary>
        /// Reads the catalog breaker's own curve, CurvaDisjuntor, not the requested AlterarCurva.
        /// </summary>
        public bool TemCurvaBcdReal =>
            string.Equals(CurvaDisjuntor, "B", StringComparison.OrdinalIgnoreCase)
            || string.Equals(CurvaDisjuntor, "C", StringComparison.OrdinalIgnoreCase)
            || string.Equals(CurvaDisjuntor, "D", StringComparison.OrdinalIgnoreCase);

        // Critério magnético de B/C/D só se aplica a disjuntores sem separação
        // térmica ajustável nessa zona instantânea nominal: DJM e DJU n.º 1394/6.
        // Módulos ou catálogos que exigem verificação da característica completa,
        // ajustes do disparador e curvas tempo × corrente ficam pendentes até
        // integração com modelo expandido.
        public bool TemCriterioMagneticoBcd => TemDisjuntorCatalogoAssociado && TemCurvaBcdReal;
        /// <summary>
        /// Also true while no catalog breaker is linked, since the curve cannot yet be ruled out.
        /// </summary>
        public bool CurvaBcdAplicavelNoModeloAtual =>
            !TemDisjuntorCatalogoAssociado || TemCurvaBcdReal;

        /// <summary>
        /// "Pendente" while no model is linked, "N/A" for a linked model whose curve is not B, C or
        /// D, and the curve letter otherwise.
        /// </summary>
        public string CurvaCatalogoTexto =>
            !TemDisjuntorCatalogoAssociado ? "Pendente" :
            !TemCurvaBcdReal               ? "N/A" :
            CurvaDisjuntor;

        public string ModeloDisjuntorExibicao =>
            TemDisjuntorCatalogoAssociado
                ? ModeloDisjuntor
                : (TemPreferenciaManualProtecao
                    ? "Nenhum modelo compatível no DJ do projeto (" + ResumoPreferenciaProtecao
                      + ") — cadastrar em Cadastros > Cadastro de dispositivos"
                    : "Nenhum modelo compatível no catálogo");

        /// <summary>
        /// The cascade wording needs both CompativelPorCascata and a positive combined capacity;
        /// otherwise a linked model gets the generic "validar" text.
        /// </summary>
        public string StatusModeloProtecao =>
            TemDisjuntorCatalogoAssociado
                ? (CompativelPorCascata && CapacidadeCombinadaCascataKa > 0
                    ? "Modelo compatível por cascata/backup — capacidade própria "
                      + CapacidadeInterrupcaoTexto + " < Icc local " + IccCriticaInterrupcaoTexto
                      + "; associação " + (ModeloMontanteCascata ?? string.Empty)
                      + " + " + (ModeloDisjuntor ?? string.Empty) + " comprovada até "
                      + CapacidadeCombinadaCascataKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA"
                    : "Modelo compatível encontrado — validar fabricante/modelo")
                : (TemPreferenciaManualProtecao
                    ? "PENDENTE — " + ResumoPreferenciaProtecao
                      + " sem modelo compatível cadastrado"
                    : "PENDENTE — modelo de proteção não associado");

        // Cascata/backup: dispositivo a montante no mesmo circuito quando os dados de
        // montante estão completos; curto mínimo quando o montante ficar fora da área.
        public bool CompativelPorCascata { get; set; }
        /// <summary>
        /// Capacity in kA of the upstream and local breaker together. ResultadoInterrupcao uses it
        /// only after the breaker's own capacity falls short.
        /// </summary>
        public double CapacidadeCombinadaCascataKa { get; set; }
        /// <summary>
        /// The value is stored trimmed and in upper case, and blank becomes empty, so the B/C/D
        /// comparisons elsewhere need no extra normalisation.
        /// </summary>
        public string CurvaDisjuntor
        {
            get => (_curvaDisjuntor ?? string.Empty).Trim().ToUpperInvariant();
            set
            {
                _curvaDisjuntor = string.IsNullOrWhiteSpace(value)
                    ? string.Empty
                    : value.Trim().ToUpperInvariant();
                Atualizar();
            }
        }
        private double _capacidadeInterrupcaoKa;
        /// <summary>
        /// Negative input is clamped to 0, which every check treats as "Capacidade pendente" or
        /// "Pendente".
        /// </summary>
        public double CapacidadeInterrupcaoKa
        {
            get => _capacidadeInterrupcaoKa;
            set
            {
                _capacidadeInterrupcaoKa = Math.Max(0, value);
                Atualizar();
            }
        }
        public string CapacidadeInterrupcaoTexto => CapacidadeInterrupcaoKa > 0
            ? CapacidadeInterrupcaoKa.ToString("0.##", CultureInfo.CurrentCulture) + " kA"
            : "Pendente";
        /// <summary>
        /// The breaker's own capacity is tried before the cascade, both with 0.0001 kA of slack.
        /// Example: own 6 kA, critical 9.1 kA and cascade 10 kA give "Conforme por cascata/backup";
        /// a cascade of 8 kA gives "Não conforme".
        /// </summary>
        public string ResultadoInterrupcao
        {
            get
            {
                if (AlteracaoCurvaSemModelo) return "Pendente — proteção solicitada sem modelo compatível cadastrado";
                if (IccCriticaInterrupcaoKa <= 0) return "Icc pendente";
                if (CapacidadeInterrupcaoKa <= 0) return "Capacidade pendente";
                if (CapacidadeInterrupcaoKa + 0.0001 >= IccCriticaInterrupcaoKa) return "Conforme";
                if (CompativelPorCascata && CapacidadeCombinadaCascataKa + 0.0001 >= IccCriticaInterrupcaoKa)
                    return "Conforme por cascata/backup";
                return "Não conforme";
            }
        }

        // DE/IEC 60898-1: B=3In/5In, C=5In/10In, D=10In/20In.
        // Para o alerta conservador do DE usa-se o limite superior.
        public double MultiploMagneticoConservador
        {
            get
            {
                // Zero here zeroes CorrenteAtuacaoMagneticaA, and the magnetic branches are
                // reached only when TemCriterioMagneticoBcd holds.
                if (!TemCriterioMagneticoBcd) return 0;
                switch (CurvaDisjuntor)
                {
                    case "B": return 5;
                    case "C": return 10;
                    case "D": return 20;
                    default:  return 0;
                }
            }
        }

        /// <summary>
        /// Example: curve D, In 16 A gives 20 × 16 = 320 A.
        /// </summary>
        public double CorrenteAtuacaoMagneticaA =>
            DisjuntorNominalA > 0 && MultiploMagneticoConservador > 0
                ? MultiploMagneticoConservador * DisjuntorNominalA
                : 0;

        /// <summary>
        /// Example: 0.8 kA against In 20 A gives 800 / 20 = 40, shown as "40 × In".
        /// </summary>
        public double RelacaoIccMinimaIn =>
            DisjuntorNominalA > 0 && IccMinimaAtuacaoKa > 0
                ? (IccMinimaAtuacaoKa * 1000.0) / DisjuntorNominalA
                : 0;

        public string DisjuntorNominalTexto => DisjuntorNominalA > 0
            ? DisjuntorNominalA.ToString("0.##", CultureInfo.CurrentCulture) + " A"
            : "Pendente";

        /// <summary>
        /// Shows "N/A" only when a linked catalog breaker has a curve other than B/C/D; missing
        /// data shows "Pendente".
        /// </summary>
        public string CorrenteAtuacaoMagneticaTexto =>
            CorrenteAtuacaoMagneticaA > 0
                ? CorrenteAtuacaoMagneticaA.ToString("0.##", CultureInfo.CurrentCulture) + " A"
                : ((!TemDisjuntorCatalogoAssociado || TemCurvaBcdReal) ? "Pendente" : "N/A");

        public string RelacaoIccMinimaInTexto => RelacaoIccMinimaIn > 0
            ? RelacaoIccMinimaIn.ToString("0.##", CultureInfo.CurrentCulture) + " × In"
            : "—";

        /// <summary>
        /// The pending gate tests IccMinimaKa, while the comparisons below use IccMinimaAtuacaoKa.
        /// A row whose IccMinimaKa is zero therefore reads "Icc mínima pendente" even when
        /// component minima are set.
        /// </summary>
        public string ResultadoDesligamento
        {
            get
            {
                if (EhEstudoSimplificado) return "Conforme — nível de estudo simplificado";
                if (IccMinimaKa <= 0) return "Icc mínima pendente";
                if (DisjuntorNominalA <= 0) return "Disjuntor pendente";
                if (AlteracaoCurvaSemModelo) return "Pendente — " + ResumoPreferenciaProtecao
                    + " sem modelo compatível cadastrado";
                if (!TemCriterioMagneticoBcd)
                {
                    if (!TemDisjuntorCatalogoAssociado)
                        return "Pendente — modelo de proteção não associado";
                    return "Pendente — curva B/C/D não aplicável; verificar característica/ajustes do disparador e curva tempo × corrente";
                }

                // Same kA-to-A conversion and 0.001 A slack as the other tripping checks.
                double ia = IccMinimaAtuacaoKa * 1000.0;
                if (ia + 0.001 >= CorrenteAtuacaoMagneticaA)
                    return IccMinimaEhEstimativa ? "Estimativa favorável — confirmar Icc mínima"
                         : IccMinimaRxNaoInformado ? "Atuação magnética assegurada em condição conservadora sem X/R"
                         : "Atuação magnética assegurada";
                if (ia + 0.001 >= DisjuntorNominalA)
                    return IccMinimaEhEstimativa ? "Estimativa inconclusiva — confirmar Icc mínima e curva/tempo"
                         : IccMinimaRxNaoInformado ? "Pendente — fonte mínima informada; X/R ausente; verificar curva/tempo"
                         : "Pendente — verificar curva/tempo";
                return IccMinimaEhEstimativa ? "Estimativa desfavorável — confirmar Icc mínima da origem"
                     : IccMinimaRxNaoInformado
                        ? "Pendente — Icc mínima conservadora < In; informar X/R ou confirmar estudo"
                        : "Não conforme preliminar — Icc mínima < In";
            }
        }

        /// <summary>
        /// Non-positive values show "—" or "Pendente" instead of a zero with a unit.
        /// </summary>
        public string TensaoTexto => TensaoV > 0
            ? TensaoV.ToString("0.##", CultureInfo.CurrentCulture) + " V" : "—";
        public string ComprimentoTexto => ComprimentoM > 0
            ? ComprimentoM.ToString("0.##", CultureInfo.CurrentCulture) + " m" : "Pendente";
        public string SecaoTexto => SecaoMm2 > 0
            ? SecaoMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²" : "Pendente";
        /// <summary>
        /// N/A while the row has no neutral, whatever section is stored.
        /// </summary>
        public string SecaoNeutroTexto =>
            TemNeutro && SecaoNeutroMm2 > 0
                ? SecaoNeutroMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²"
                : "N/A";
        public string SecaoPeTexto =>
            TemPe && SecaoPeMm2 > 0
                ? SecaoPeMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²"
                : "N/A";

        /// <summary>
        /// Six decimals keep small impedances in the milliohm range visible.
        /// </summary>
        public string ZPainelTexto => ImpedanciaPainelOhm > 0
            ? ImpedanciaPainelOhm.ToString("0.######", CultureInfo.CurrentCulture) + " Ω"
            : "—";
        public string ZCircuitoTexto => ImpedanciaCircuitoOhm > 0
            ? ImpedanciaCircuitoOhm.ToString("0.######", CultureInfo.CurrentCulture) + " Ω"
            : "—";
        public string ZTotalTexto => ImpedanciaTotalOhm > 0
            ? ImpedanciaTotalOhm.ToString("0.######", CultureInfo.CurrentCulture) + " Ω"
            : "—";
        public string IccMaximaTexto => IccMaximaKa > 0
            ? IccMaximaKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA"
            : "—";
        /// <summary>
        /// Appends the label from TipoIccCriticaInterrupcao, e.g. "9,1 kA (F-N)" under a Portuguese
        /// culture.
        /// </summary>
        public string IccCriticaInterrupcaoTexto => IccCriticaInterrupcaoKa > 0
            ? IccCriticaInterrupcaoKa.ToString("0.###", CultureInfo.CurrentCulture)
              + " kA (" + TipoIccCriticaInterrupcao + ")"
            : "—";
        public string IccMinimaTexto => IccMinimaKa > 0
            ? IccMinimaKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA"
            : "—";
        /// <summary>
        /// Component values that are zero or not computed show "N/A" instead of "—".
        /// </summary>
        public string IccMaximaFfTexto => IccMaximaFfKa > 0
            ? IccMaximaFfKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA" : "N/A";
        public string IccMinimaFfTexto => IccMinimaFfKa > 0
            ? IccMinimaFfKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA" : "N/A";
        public string IccMaximaFnTexto => IccMaximaFnKa > 0
            ? IccMaximaFnKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA" : "N/A";
        public string IccMinimaFnTexto => IccMinimaFnKa > 0
            ? IccMinimaFnKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA" : "N/A";
        public string IccMaximaFpeTexto => IccMaximaFpeKa > 0
            ? IccMaximaFpeKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA" : "N/A";
        public string IccMinimaFpeTexto => IccMinimaFpeKa > 0
            ? IccMinimaFpeKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA" : "N/A";
        public string IccMinimaAtuacaoTexto => IccMinimaAtuacaoKa > 0
            ? IccMinimaAtuacaoKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA"
            : "—";

        /// <summary>
        /// The flags are tested in priority order: simplified study, then estimate, then missing
        /// X/R.
        /// </summary>
        public string QualidadeIccMinimaTexto
        {
            get
            {
                if (IccMinimaAtuacaoKa <= 0) return "—";
                if (EhEstudoSimplificado) return "Nível de estudo simplificado";
                if (IccMinimaEhEstimativa) return "Estimativa — confirmar Icc mínima da origem";
                if (IccMinimaRxNaoInformado) return "Icc mínima informada; X/R não informado (propagação conservadora)";
                return "Icc mínima + X/R informados";
            }
        }

        public string StatusTexto => string.IsNullOrWhiteSpace(Status) ? "Pendente" : Status;
        /// <summary>
        /// Nullable annotation: the event is null while no handler is attached, which is why
        /// Atualizar uses ?.Invoke.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// An empty property name in PropertyChangedEventArgs tells bindings that every property
        /// changed, so all derived texts are re-read at once.
        /// </summary>
        public void Atualizar() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        /// <summary>
        /// Backing field for CurvaDisjuntor; kept non-null so the getter's trim and upper-case
        /// steps are simple.
        /// </summary>
        private string _curvaDisjuntor = "";
        private string _alterarCurva = "Automático";
        private string _alterarFabricante = "Automático";
        private string _alterarModelo = "Automático";
        /// <summary>
        /// Get-only collections, so bindings keep one instance for the whole life of the row; no
        /// member here changes their contents.
        /// </summary>
        public ObservableCollection<string> OpcoesFabricanteProtecao { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> OpcoesModeloProtecao { get; } = new ObservableCollection<string>();
        public string PainelDestinoProtecao { get; set; } = string.Empty;
        /// <summary>
        /// Shown in the cascade message of StatusModeloProtecao together with ModeloDisjuntor.
        /// </summary>
        public string ModeloMontanteCascata { get; set; } = string.Empty;
        public string FabricanteMontanteCascata { get; set; } = string.Empty;
        public string FonteCascataSelecao { get; set; } = string.Empty;
        /// <summary>
        /// The default makes EhEstudoSimplificado true until the text contains "avanç" or "avanc";
        /// "Avançado", for example, switches to the full study.
        /// </summary>
        public string NivelEstudoFonte { get; set; } = "Simplificado";
        public string FabricanteDisjuntor { get; set; } = string.Empty;
        public string LinhaDisjuntor { get; set; } = string.Empty;
        public string ModeloDisjuntor { get; set; } = string.Empty;
        /// <summary>
        /// Compared with the designer-import origin text in FonteDadosProtecao.
        /// </summary>
        public string OrigemDadosDisjuntor { get; set; } = string.Empty;
        public string DiagnosticoSelecaoDisjuntor { get; set; } = string.Empty;
        public string FabricanteIdrCatalogo { get; set; } = string.Empty;
        public string LinhaIdrCatalogo { get; set; } = string.Empty;
        /// <summary>
        /// A blank value makes IdrCircuitoStatusTexto report that no compatible model was found.
        /// </summary>
        public string ModeloIdrCatalogo { get; set; } = string.Empty;
        public string ClasseIdrCatalogo { get; set; } = string.Empty;
        /// <summary>
        /// Searched for "fallback" in any case by IdrCircuitoStatusTexto.
        /// </summary>
        public string FonteIdrCatalogo { get; set; } = string.Empty;
    }
}
