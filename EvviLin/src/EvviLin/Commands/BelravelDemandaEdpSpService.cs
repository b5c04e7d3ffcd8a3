using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    /// <summary>
    /// Demanda EDP São Paulo residencial (PT.DT.PDN.00068 v9).
    /// Os grupos e fatores de demanda próprios da PT.DT.PDN.00068 v9 não estão conferidos nesta versão: o
    /// cálculo usa os grupos e as tabelas do serviço Light (RECON-BT 2026, Fascículo 06), e a
    /// memória de cálculo informa isso ao projetista.
    /// </summary>
    internal static class BelravelDemandaEdpSpService
    {
        public const string NomeRegra = "EDP São Paulo - Residencial - PT.DT.PDN.00068 v9 (2026)";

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
            return BelravelDemandaCpflService.IdentificarRegraLight(resultado, "EDP São Paulo - PT.DT.PDN.00068 v9 (2026)", "PT.DT.PDN.00068 v9");
        }
    }
}
