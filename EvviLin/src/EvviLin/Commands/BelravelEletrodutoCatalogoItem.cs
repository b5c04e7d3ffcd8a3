/*
 * Holds one conduit type's catalogue entry, or an entry for all types, with a table from nominal
 * to internal diameter in millimetres. The lookup returns 0 for "not found".
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    internal sealed class BelravelEletrodutoCatalogoItem
    {
        public ElementId ConduitTypeId { get; set; }

        public bool TodosOsTipos { get; set; }

        public string Nome { get; set; }

        public string GrupoTamanhos { get; set; }

        public Dictionary<double, double> DiametroInternoPorNominalMm { get; set; }

        public override string ToString()
        {
            return Nome ?? "-";
        }

        public double ObterDiametroInternoMm(double diametroNominalMm)
        {
            // A missing table or a non-positive nominal gives 0, the same value as a nominal with
            // no match.
            if (DiametroInternoPorNominalMm == null || diametroNominalMm <= 0d)
                return 0d;

            foreach (KeyValuePair<double, double> item in DiametroInternoPorNominalMm)
            {
                // Matches within ±0.25 mm and returns the first key in enumeration order that
                // fits, so 25.2 finds key 25 but 25.3 does not.
                if (Math.Abs(item.Key - diametroNominalMm) <= 0.25)
                    return item.Value;
            }

            return 0d;
        }
    }
}
