namespace EvviLin.Commands
{
    /// <summary>
    /// Fator de correção por agrupamento (FCA) para circuitos em feixe ou em conduto fechado,
    /// conforme a linha 1 da tabela de agrupamento da ABNT NBR 5410 (IEC 60364-5-52).
    /// </summary>
    internal static class BelravelFcaAgrupamentoService
    {
        public static double Calcular(int quantidadeCircuitos)
        {
            // Zero or one circuit means no grouping, so no reduction applies.
            if (quantidadeCircuitos <= 1) return 1.00;
            if (quantidadeCircuitos == 2) return 0.80;
            if (quantidadeCircuitos == 3) return 0.70;
            if (quantidadeCircuitos == 4) return 0.65;
            if (quantidadeCircuitos == 5) return 0.60;
            if (quantidadeCircuitos == 6) return 0.57;
            if (quantidadeCircuitos == 7) return 0.54;
            if (quantidadeCircuitos == 8) return 0.52;
            if (quantidadeCircuitos <= 11) return 0.50;
            if (quantidadeCircuitos <= 15) return 0.45;
            if (quantidadeCircuitos <= 19) return 0.41;
            return 0.38;
        }
    }
}
