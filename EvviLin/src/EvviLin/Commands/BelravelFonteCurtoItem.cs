/*
 * Turns one origin panel's source inputs into maximum and minimum short-circuit current and an
 * equivalent impedance split into R and X. Inputs are plain properties that raise no change event.
 * The computed properties are chained: IccInicialKa feeds Impedancia, which feeds R and X, and
 * IccMinimaFonteKa feeds the minimum-side chain the same way. After an edit, the owner calls
 * Atualizar so the bound grid re-reads every derived text.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    /// <summary>
    /// Fonte de curto-circuito de um painel de origem: Icc informada pela concessionária ou
    /// transformador próprio. Converte os dados de entrada na impedância equivalente da fonte
    /// (máxima e mínima) de onde BelravelCurtoPainelService propaga a Icc pelos alimentadores.
    /// </summary>
    internal sealed class BelravelFonteCurtoItem : INotifyPropertyChanged
    {
        // Fatores de tensão cmax/cmin da IEC 60909-0 para baixa tensão, usados só para estimar a
        // Icc mínima quando ela não é informada.
        private const double FatorTensaoMaxima = 1.05;
        /// <summary>
        /// The ratio 0.95 / 1.05 ≈ 0.905 is the only use of these two factors.
        /// </summary>
        private const double FatorTensaoMinima = 0.95;

        public string Painel { get; set; }
        public ElementId EquipamentoId { get; set; }
        /// <summary>
        /// The default and the other option must keep the substring "transformador", because
        /// EhTransformador detects the source type by that text.
        /// </summary>
        public string TipoFonte { get; set; } = "Icc informada pela concessionária";
        public double TensaoV { get; set; }
        public double IccInformadaKa { get; set; }
        public double IccMinimaInformadaKa { get; set; }
        public double PotenciaTrafoKva { get; set; }
        public double ImpedanciaTrafoPct { get; set; }
        /// <summary>
        /// Values below 1 are treated as 1 in the formula and in DadosEntradaTexto.
        /// </summary>
        public int QuantidadeParalelo { get; set; } = 1;
        public double RelacaoXr { get; set; }
        public string NivelEstudo { get; set; } = "Simplificado";
        public string OrigemDados { get; set; } = string.Empty;
        public string LeituraProjetoTexto { get; set; } = string.Empty;
        public bool TemConfiguracaoPersistida { get; set; }

        /// <summary>
        /// "Avançado" matches through "avanç"; the second test covers text written without the
        /// cedilla, since ordinal comparison treats ç and c as different.
        /// </summary>
        public bool EhAvancado => !string.IsNullOrWhiteSpace(NivelEstudo)
            && (NivelEstudo.IndexOf("avanç", StringComparison.OrdinalIgnoreCase) >= 0
                || NivelEstudo.IndexOf("avanc", StringComparison.OrdinalIgnoreCase) >= 0);

        public bool EhTransformador => (TipoFonte ?? string.Empty).IndexOf("transformador", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Icc trifásica máxima na origem. Para transformador: n × S / (√3 × U × z). Exemplo:
        /// 500 kVA, 380 V, 5 % dá 759,7 A / 0,05 ≈ 15,19 kA.
        /// </summary>
        public double IccInicialKa
        {
            get
            {
                // For a utility source the entered value is used as is, with negatives clamped to
                // 0.
                if (!EhTransformador) return Math.Max(0.0, IccInformadaKa);
                // A missing rating, impedance or voltage gives 0, and StatusTexto then reports the
                // data as pending.
                if (PotenciaTrafoKva <= 0 || ImpedanciaTrafoPct <= 0 || TensaoV <= 0) return 0.0;
                double correnteNominalA = PotenciaTrafoKva * 1000.0 / (Math.Sqrt(3.0) * TensaoV);
                // Parallel units scale the current linearly: two 500 kVA units at 380 V and 5 %
                // give about 30.39 kA.
                return correnteNominalA / (ImpedanciaTrafoPct / 100.0) * Math.Max(1, QuantidadeParalelo) / 1000.0;
            }
        }

        /// <summary>
        /// 0 whenever voltage or Icc is not positive, which the R/X/Z texts show as "—".
        /// </summary>
        public double ImpedanciaEquivalenteOhm => Impedancia(IccInicialKa);

        /// <summary>
        /// X/R counts only at the advanced level; a value typed under the simplified level is
        /// ignored.
        /// </summary>
        public bool RelacaoXrInformada => EhAvancado && RelacaoXr > 0;

        /// <summary>
        /// Sem X/R informado a fonte máxima é tomada como puramente reativa: somada à resistência
        /// dos cabos, dá o menor |Z| e portanto a maior Icc (lado conservador da máxima).
        /// </summary>
        public double ResistenciaFonteOhm => RelacaoXrInformada
            ? ImpedanciaEquivalenteOhm / Math.Sqrt(1.0 + RelacaoXr * RelacaoXr)
            : 0.0;

        /// <summary>
        /// With X/R = k, R = Z / √(1 + k²) and X = k·R; for Z = 0.02194 Ω and k = 3, R ≈ 0.00694 Ω
        /// and X ≈ 0.02081 Ω.
        /// </summary>
        public double ReatanciaFonteOhm => RelacaoXrInformada
            ? ResistenciaFonteOhm * RelacaoXr
            : ImpedanciaEquivalenteOhm;

        /// <summary>
        /// Every simplified study uses the estimate, as does an advanced one whose minimum Icc is
        /// zero or negative.
        /// </summary>
        public bool IccMinimaEhEstimativa => !EhAvancado || IccMinimaInformadaKa <= 0;

        /// <summary>
        /// True only when an advanced study gives a minimum Icc but no X/R.
        /// </summary>
        public bool IccMinimaRxNaoInformado => !IccMinimaEhEstimativa && !RelacaoXrInformada;

        /// <summary>
        /// Example estimate: a maximum of 15.19 kA gives 15.19 × 0.95 / 1.05 ≈ 13.74 kA.
        /// </summary>
        public double IccMinimaFonteKa => IccMinimaEhEstimativa
            ? IccInicialKa * FatorTensaoMinima / FatorTensaoMaxima
            : IccMinimaInformadaKa;

        public double ImpedanciaEquivalenteMinimaOhm => Impedancia(IccMinimaFonteKa);

        /// <summary>
        /// Sem X/R informado a fonte mínima é tomada como puramente resistiva: a soma aritmética
        /// com a resistência dos cabos dá o maior |Z| e portanto a menor Icc.
        /// </summary>
        public double ResistenciaFonteMinimaOhm => RelacaoXrInformada
            ? ImpedanciaEquivalenteMinimaOhm / Math.Sqrt(1.0 + RelacaoXr * RelacaoXr)
            : ImpedanciaEquivalenteMinimaOhm;

        /// <summary>
        /// Paired with the pure-resistance fallback above, so without X/R the minimum side has no
        /// reactance.
        /// </summary>
        public double ReatanciaFonteMinimaOhm => RelacaoXrInformada
            ? ResistenciaFonteMinimaOhm * RelacaoXr
            : 0.0;

        public string NivelEstudoTexto => EhAvancado ? "Avançado" : "Simplificado";

        public string TensaoTexto => TensaoV > 0
            ? TensaoV.ToString("0.##", CultureInfo.CurrentCulture) + " V"
            : "Pendente";

        public string DadosEntradaTexto
        {
            get
            {
                if (EhTransformador)
                {
                    // A transformer source with missing rating or impedance shows the pending
                    // message, even if a utility Icc is filled in.
                    return PotenciaTrafoKva > 0 && ImpedanciaTrafoPct > 0
                        ? Math.Max(1, QuantidadeParalelo).ToString(CultureInfo.CurrentCulture) + " × "
                          + PotenciaTrafoKva.ToString("0.##", CultureInfo.CurrentCulture) + " kVA; Z = "
                          + ImpedanciaTrafoPct.ToString("0.##", CultureInfo.CurrentCulture) + " %"
                        : "Potência e impedância do transformador pendentes";
                }
                return IccInformadaKa > 0
                    ? "Icc informada " + IccInformadaKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA"
                    : "Icc da concessionária pendente";
            }
        }

        public string IccTexto => IccInicialKa > 0
            ? IccInicialKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA"
            : "Pendente";

        public string IccMinimaFonteTexto => IccMinimaFonteKa > 0
            ? IccMinimaFonteKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA"
              + (IccMinimaEhEstimativa ? " (estimada)" : string.Empty)
            : "—";

        public string XrTexto => RelacaoXrInformada
            ? RelacaoXr.ToString("0.###", CultureInfo.CurrentCulture)
            : "Não informado";

        public string RTexto => ImpedanciaEquivalenteOhm > 0
            ? ResistenciaFonteOhm.ToString("0.######", CultureInfo.CurrentCulture) + " Ω"
            : "—";

        public string XTexto => ImpedanciaEquivalenteOhm > 0
            ? ReatanciaFonteOhm.ToString("0.######", CultureInfo.CurrentCulture) + " Ω"
            : "—";

        public string ZTexto => ImpedanciaEquivalenteOhm > 0
            ? ImpedanciaEquivalenteOhm.ToString("0.######", CultureInfo.CurrentCulture) + " Ω"
            : "—";

        public string QualidadeMinimaTexto
        {
            get
            {
                // The checks are ordered, and the first match wins. A simplified study stops at
                // the second check even though it is also an estimate.
                if (IccMinimaFonteKa <= 0) return "—";
                if (!EhAvancado) return "Nível de estudo simplificado";
                if (IccMinimaEhEstimativa) return "Estimativa — confirmar Icc mínima da origem";
                if (IccMinimaRxNaoInformado) return "Icc mínima informada; X/R não informado (propagação conservadora)";
                return "Icc mínima + X/R informados";
            }
        }

        public string PremissaFonteTexto
        {
            get
            {
                string origem = EhTransformador
                    ? "Icc = n × S / (√3 × U × z) do transformador, rede a montante de potência infinita"
                    : "Icc trifásica informada na origem";
                return RelacaoXrInformada
                    ? origem + "; Z = U / (√3 × Icc) dividida em R e X pela relação X/R informada"
                    : origem + "; Z = U / (√3 × Icc) tomada como reatância pura (X/R não informado)";
            }
        }

        public string PremissaMinimaTexto
        {
            get
            {
                if (IccMinimaEhEstimativa)
                    return "Icc mínima estimada = Icc máxima × cmin / cmax (0,95 / 1,05, IEC 60909); Z mínima tomada como resistência pura";
                return RelacaoXrInformada
                    ? "Icc mínima informada; Z mínima dividida em R e X pela relação X/R informada"
                    : "Icc mínima informada; Z mínima tomada como resistência pura (X/R não informado)";
            }
        }

        public string StatusTexto
        {
            get
            {
                // Voltage is checked first because without it IccInicialKa can still be positive
                // for a utility source, but no impedance can be derived.
                if (TensaoV <= 0) return "Tensão pendente";
                if (IccInicialKa <= 0) return "Dados pendentes";
                return TemConfiguracaoPersistida ? "Configurada" : "Não confirmada";
            }
        }

        /// <summary>
        /// Z = U / (√3 × Icc), with Icc in kA. Example: 380 V and 10 kA give 0.02194 Ω.
        /// </summary>
        private double Impedancia(double iccKa)
        {
            // Guards against division by zero; the result is 0 when either input is missing.
            if (TensaoV <= 0 || iccKa <= 0) return 0.0;
            return TensaoV / (Math.Sqrt(3.0) * iccKa * 1000.0);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// An empty property name tells WPF bindings that every property may have changed, so all
        /// derived columns refresh.
        /// </summary>
        public void Atualizar() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
