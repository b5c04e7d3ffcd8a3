/*
 * Returns an ambient temperature correction factor for a cable type. It classes the type as 90 °C
 * thermoset or 70 °C PVC, picks one of four tables by that class and by whether the run is
 * underground, then interpolates linearly between 5 °C steps and clamps outside the table. The
 * same classification drives the thermal class label and the maximum conductor temperature, so all
 * three public methods agree for a given type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvviLin.Commands
{
    internal static class BelravelFatorCorrecaoTemperaturaService
    {
        /// <summary>
        /// Keys are temperatures in °C at 5 °C steps. The two non-soil tables reach 1.00 at 30 °C
        /// and the two soil tables at 20 °C.
        /// </summary>
        private static readonly Dictionary<int, double> FctPvc70 = new Dictionary<int, double>
        {
            {10, 1.22},  {15, 1.17},  {20, 1.12},  {25, 1.06},  {30, 1.00},
            {35, 0.94},  {40, 0.87},  {45, 0.79},  {50, 0.71},  {55, 0.61}, {60, 0.50}
        };

        private static readonly Dictionary<int, double> FctTermofixo90 = new Dictionary<int, double>
        {
            {10, 1.15},  {15, 1.12},  {20, 1.08},  {25, 1.04},  {30, 1.00},
            {35, 0.96},  {40, 0.91},  {45, 0.87},  {50, 0.82},  {55, 0.76},
            {60, 0.71},  {65, 0.65},  {70, 0.58},  {75, 0.50},  {80, 0.41}
        };

        private static readonly Dictionary<int, double> FctSoloPvc70 = new Dictionary<int, double>
        {
            {10, 1.10},  {15, 1.05},  {20, 1.00},  {25, 0.95},  {30, 0.89},
            {35, 0.84},  {40, 0.77},  {45, 0.71},  {50, 0.63},  {55, 0.55}, {60, 0.45}
        };

        private static readonly Dictionary<int, double> FctSoloTermofixo90 = new Dictionary<int, double>
        {
            {10, 1.07},  {15, 1.04},  {20, 1.00},  {25, 0.96},  {30, 0.93},
            {35, 0.89},  {40, 0.85},  {45, 0.80},  {50, 0.76},  {55, 0.71},
            {60, 0.65},  {65, 0.60},  {70, 0.53},  {75, 0.46},  {80, 0.38}
        };

        public static double Calcular(BelravelTipoCaboProjetoItem tipo, double temperaturaC, bool subterraneo)
        {
            bool termofixo90 = EhTermofixo90(tipo);

            Dictionary<int, double> tabela;
            if (subterraneo)
                tabela = termofixo90 ? FctSoloTermofixo90 : FctSoloPvc70;
            else
                tabela = termofixo90 ? FctTermofixo90 : FctPvc70;

            return InterpolarNaTabela(tabela, temperaturaC);
        }

        public static string ObterClasseTermica(BelravelTipoCaboProjetoItem tipo)
        {
            return EhTermofixo90(tipo) ? "EPR/HEPR/XLPE 90 °C" : "PVC 70 °C";
        }

        public static double ObterTemperaturaMaximaCondutor(BelravelTipoCaboProjetoItem tipo)
        {
            return EhTermofixo90(tipo) ? 90.0 : 70.0;
        }

        private static bool EhTermofixo90(BelravelTipoCaboProjetoItem tipo)
        {
            if (tipo == null)
                return false;

            // The four texts are joined and upper-cased so the keyword tests ignore case.
            // TemperaturaC is formatted with no decimals, so 90.0 becomes 90.
            string texto = string.Join(" ",
                    tipo.Nome,
                    tipo.Isolacao,
                    tipo.Material,
                    tipo.TemperaturaC.ToString("0", CultureInfo.InvariantCulture))
                .ToUpperInvariant();

            // These are plain substring tests: any keyword, or 90 appearing anywhere in the joined
            // text (including inside the name), selects the 90 °C class, and a null type falls to
            // PVC 70 °C.
            return texto.Contains("XLPE") ||
                   texto.Contains("HEPR") ||
                   texto.Contains("EPR") ||
                   texto.Contains("90");
        }

        private static double InterpolarNaTabela(IDictionary<int, double> tabela, double temperatura)
        {
            // A null or empty table yields 1.0, meaning no correction.
            if (tabela == null || tabela.Count == 0)
                return 1.0;

            // Keys are sorted because Dictionary enumeration order is not guaranteed.
            List<int> chaves = tabela.Keys.OrderBy(x => x).ToList();

            // Outside the table the nearest end factor is used: with the non-soil PVC table, 5 °C
            // gives 1.22 and 65 °C gives 0.50.
            if (temperatura <= chaves.First())
                return tabela[chaves.First()];

            if (temperatura >= chaves.Last())
                return tabela[chaves.Last()];

            int baixo = chaves.Last(x => x <= temperatura);
            int alto = chaves.First(x => x >= temperatura);

            if (baixo == alto)
                return tabela[baixo];

            double fatorBaixo = tabela[baixo];
            double fatorAlto = tabela[alto];
            // Example, non-soil PVC at 32 °C: baixo 30, alto 35, ratio 0.4, result 1.00 + (0.94 -
            // 1.00) * 0.4 = 0.976.
            double ratio = (temperatura - baixo) / (alto - baixo);

            return fatorBaixo + (fatorAlto - fatorBaixo) * ratio;
        }
    }
}
