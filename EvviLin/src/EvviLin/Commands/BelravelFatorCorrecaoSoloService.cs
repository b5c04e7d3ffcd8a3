/*
 * Turns a soil resistivity into a correction factor by linear interpolation over a five-point
 * table. Inputs below or above the table's range get the end factors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvviLin.Commands
{
    internal static class BelravelFatorCorrecaoSoloService
    {
        private static readonly SortedDictionary<double, double> Tabela =
            new SortedDictionary<double, double>
            {
                { 1.0, 1.18 },
                { 1.5, 1.10 },
                { 2.0, 1.05 },
                { 2.5, 1.00 },
                { 3.0, 0.96 }
            };

        public static double Calcular(double resistividade)
        {
            if (resistividade <= Tabela.Keys.First())
                return Tabela.First().Value;

            if (resistividade >= Tabela.Keys.Last())
                return Tabela.Last().Value;

            double baixo = Tabela.Keys.Last(x => x <= resistividade);
            double alto = Tabela.Keys.First(x => x >= resistividade);

            // An input equal to a table key makes baixo and alto the same key, and returning here
            // avoids dividing by zero.
            if (Math.Abs(baixo - alto) < 0.0001)
                return Tabela[baixo];

            // Example: 1.25 lies between 1.0 and 1.5, so ratio is 0.5 and the result is 1.18 +
            // (1.10 - 1.18) * 0.5 = 1.14.
            double ratio = (resistividade - baixo) / (alto - baixo);
            return Tabela[baixo] + (Tabela[alto] - Tabela[baixo]) * ratio;
        }
    }
}
