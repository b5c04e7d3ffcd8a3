/*
 * Describes one cable type from the catalogue, linked to a Revit type by id and carrying its
 * maker, line, insulation, voltage class and flags. It also holds outer diameters in millimetres
 * in two lookups: one keyed by cross-section and one keyed by a formation key for multi-core
 * cables. ToString shows the name, or "-" when there is none.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    internal sealed class BelravelCaboCatalogoItem
    {
        public ElementId TipoRevitId { get; set; }

        public string Nome { get; set; }

        public string FonteRevit { get; set; }

        public string Fabricante { get; set; }

        public string LinhaProduto { get; set; }

        public string MaterialIsolacao { get; set; }

        public string ClasseTensao { get; set; }

        public bool Multipolar { get; set; }

        public bool Conservador { get; set; }

        public Dictionary<double, double> DiametroExternoPorSecaoMm { get; set; }

        public Dictionary<string, double> DiametroExternoMultipolarPorFormacaoMm { get; set; }

        public override string ToString()
        {
            return Nome ?? "-";
        }

        /// <summary>
        /// Returns 0 for fewer than two cores, a section of zero or less, no lookup, an unknown key
        /// or a stored diameter of zero or less. Callers treat 0 as "no diameter".
        /// </summary>
        public double ObterDiametroMultipolar(int numeroVeias, double secaoMm2)
        {
            if (numeroVeias < 2 || secaoMm2 <= 0d)
                return 0d;

            string chaveFormacao = BelravelCatalogoOcupacaoService.CriarChaveFormacao(numeroVeias, secaoMm2);

            double diametro;

            if (DiametroExternoMultipolarPorFormacaoMm != null
                && DiametroExternoMultipolarPorFormacaoMm.TryGetValue(chaveFormacao, out diametro)
                && diametro > 0d)
            {
                return diametro;
            }

            return 0d;
        }
    }
}
