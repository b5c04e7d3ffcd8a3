namespace EvviLin.Commands
{
    /// <summary>
    /// Escolhas da janela do Desvio Manual: para que lado o trecho desvia e a que distância (mm).
    /// </summary>
    internal class DesvioManualConfig
    {
        public DesvioDirecao Direcao { get; set; }

        public double DistanciaMm { get; set; }
    }
}
