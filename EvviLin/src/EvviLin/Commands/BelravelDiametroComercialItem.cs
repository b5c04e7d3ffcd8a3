/*
 * Holds a commercial diameter and its internal diameter; the display text shows only the nominal
 * value, for example 25 → "Ø25 mm".
 */
using System.Globalization;

namespace EvviLin.Commands
{
    internal sealed class BelravelDiametroComercialItem
    {
        public double DiametroNominalMm { get; set; }

        public double DiametroInternoMm { get; set; }

        public string Texto
        {
            get
            {
                return "Ø" + DiametroNominalMm.ToString("0.##", CultureInfo.CurrentCulture) + " mm";
            }
        }

        public override string ToString()
        {
            return Texto;
        }
    }
}
