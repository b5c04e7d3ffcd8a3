/*
 * Describes one group of conductors of a circuit for a duct-fill check: section, count, outer
 * diameter and whether it is a multi-core cable. AreaTotalMm2 adds up their cross-sectional area
 * from the outer diameter. Resumo gives a short text of the formation.
 */
using System;
using System.Globalization;

namespace EvviLin.Commands
{
    internal sealed class BelravelCondutorOcupacaoItem
    {
        public string Circuito { get; set; }

        public string ChaveFca { get; set; }

        public bool PreliminarSemSecao { get; set; }

        public string Condutor { get; set; }

        public double SecaoMm2 { get; set; }

        public int Quantidade { get; set; }

        public double DiametroExternoMm { get; set; }

        public bool Multipolar { get; set; }

        public int NumeroVeias { get; set; }

        public string FormacaoTexto { get; set; }

        public string CatalogoAplicado { get; set; }

        public string FonteDimensional { get; set; }

        public double AreaTotalMm2
        {
            get
            {
                if (Quantidade <= 0 || DiametroExternoMm <= 0d)
                    return 0d;

                // The area of a circle of the outer diameter, times the count. For example, 10 mm
                // and 3 conductors give 78.54 × 3 ≈ 235.6 mm². A count or diameter of zero or less
                // gives 0.
                return Math.PI * DiametroExternoMm * DiametroExternoMm / 4d * Quantidade;
            }
        }

        public string Resumo
        {
            get
            {
                // A multipolar flag with fewer than two cores falls back to the single-conductor
                // text.
                if (Multipolar && NumeroVeias >= 2)
                {
                    // For example, "2× cabo 4×16 mm²", with the decimal separator of the current
                    // culture.
                    return Quantidade.ToString(CultureInfo.CurrentCulture)
                        + "× cabo "
                        + NumeroVeias.ToString(CultureInfo.CurrentCulture)
                        + "×"
                        + SecaoMm2.ToString("0.##", CultureInfo.CurrentCulture)
                        + " mm²";
                }

                // For example, "3×2,5 mm² " followed by the conductor name under a culture that
                // uses a comma.
                return Quantidade.ToString(CultureInfo.CurrentCulture)
                    + "×"
                    + SecaoMm2.ToString("0.##", CultureInfo.CurrentCulture)
                    + " mm² "
                    + Condutor;
            }
        }
    }
}
