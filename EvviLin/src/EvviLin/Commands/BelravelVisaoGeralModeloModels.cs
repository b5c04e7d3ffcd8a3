/*
 * Two row models carrying text for a model overview. One model holds a row per panel with its
 * supply, voltage, installed power, protection devices, feeder conductor and grounding. The other
 * holds a row per circuit with its panel, destination, protection, conductors, cable method and
 * length. Every property starts as an empty string, so a row that is only partly filled never
 * exposes null unless a caller sets it.
 */
namespace EvviLin.Commands
{
    internal sealed class BelravelVisaoGeralPainelItem
    {
        public string Tipo { get; set; } = string.Empty;
        public string Painel { get; set; } = string.Empty;
        public string AlimentadoPor { get; set; } = string.Empty;
        public string CircuitoAlimentacao { get; set; } = string.Empty;
        public string Tensao { get; set; } = string.Empty;
        public string PotenciaInstalada { get; set; } = string.Empty;
        public string Disjuntor { get; set; } = string.Empty;
        public string IdrPrincipal { get; set; } = string.Empty;
        public string Dps { get; set; } = string.Empty;
        public string CondutorAlimentador { get; set; } = string.Empty;
        public string Aterramento { get; set; } = string.Empty;
    }

    internal sealed class BelravelVisaoGeralCircuitoItem
    {
        public string Tipo { get; set; } = string.Empty;
        public string Painel { get; set; } = string.Empty;
        public string Destino { get; set; } = string.Empty;
        public string Circuito { get; set; } = string.Empty;
        public string Descricao { get; set; } = string.Empty;
        public string Tensao { get; set; } = string.Empty;
        public string Disjuntor { get; set; } = string.Empty;
        public string Idr { get; set; } = string.Empty;
        public string Condutores { get; set; } = string.Empty;
        public string CaboMetodo { get; set; } = string.Empty;
        /// <summary>
        /// Like the other fields, the length is kept as text, so any unit or number format is
        /// whatever the code filling the row wrote.
        /// </summary>
        public string Comprimento { get; set; } = string.Empty;
    }
}
