using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    /// <summary>
    /// Demanda CPFL/RGE residencial (GED 13 v46.0).
    /// Os grupos e fatores de demanda próprios da GED 13 v46.0 não estão conferidos nesta versão: o
    /// cálculo usa os grupos e as tabelas do serviço Light (RECON-BT 2026, Fascículo 06), e a
    /// memória de cálculo informa isso ao projetista.
    /// </summary>
    internal static class BelravelDemandaCpflService
    {
        public const string NomeRegra = "CPFL/RGE - Residencial - GED 13 v46.0 (2026)";

        public static BelravelDemandaEnergisaResultado CalcularResidencial(
            Document doc,
            CircuitoDimensionamentoItem item,
            IList<ElectricalSystem> todosCircuitos)
        {
            return Identificar(BelravelDemandaLightService.CalcularResidencial(doc, item, todosCircuitos));
        }

        public static BelravelDemandaEnergisaResultado CalcularResidencialConsolidado(
            Document doc,
            IEnumerable<CircuitoDimensionamentoItem> alimentadores,
            IList<ElectricalSystem> todosCircuitos)
        {
            return Identificar(BelravelDemandaLightService.CalcularResidencialConsolidado(doc, alimentadores, todosCircuitos));
        }

        private static BelravelDemandaEnergisaResultado Identificar(BelravelDemandaEnergisaResultado resultado)
        {
            return IdentificarRegraLight(resultado, "CPFL/RGE - GED 13 v46.0 (2026)", "GED 13 v46.0");
        }

        /// <summary>
        /// Heads the Light summary with the utility's rule and the note that its own factors are not
        /// checked; shared by the CPFL, EDP São Paulo and Neoenergia rules. An empty result (no feeder
        /// or no downstream load) is returned as it is, with no summary.
        /// </summary>
        internal static BelravelDemandaEnergisaResultado IdentificarRegraLight(BelravelDemandaEnergisaResultado resultado, string regra, string norma)
        {
            if (resultado == null || string.IsNullOrEmpty(resultado.MemoriaResumo))
                return resultado;

            resultado.MemoriaResumo =
                regra + Environment.NewLine +
                "Fatores da " + norma + " não conferidos: aplicados os grupos e fatores de" + Environment.NewLine +
                resultado.MemoriaResumo;
            return resultado;
        }
    }
}
