/*
 * Plain property bag holding a cable type and the adopted sizing values (breaker current,
 * conductor section, ambient temperature, voltage-drop limits, demand factor, demanded power,
 * demand rule and parallel conductors per phase), with no logic of its own.
 */
namespace EvviLin.Commands
{
    internal sealed class BelravelDimensionamentoGravado
    {
        public BelravelTipoCaboProjetoItem TipoCabo { get; set; }

        public double DisjuntorAdotadoA { get; set; }
        /// <summary>
        /// Each Manual flag sits beside the value it qualifies; nothing in this class ties the two
        /// together.
        /// </summary>
        public bool DisjuntorAdotadoManual { get; set; }

        public double SecaoAdotadaMm2 { get; set; }
        public bool SecaoAdotadaManual { get; set; }

        public double TemperaturaAmbienteC { get; set; }
        public double LimiteQuedaTrechoPercentual { get; set; }
        public double LimiteQuedaGlobalPercentual { get; set; }

        public double FatorDemandaAdotado { get; set; }
        public double PotenciaDemandadaAdotadaVA { get; set; }
        public string RegraDemandaSelecionada { get; set; }
        public bool DemandaManual { get; set; }

        public int CondutoresParalelosPorFase { get; set; }
    }
}
