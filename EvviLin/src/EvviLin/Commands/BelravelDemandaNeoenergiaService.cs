using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    /// <summary>
    /// Demanda Neoenergia residencial (DIS-NOR-030 Rev.07).
    /// Os grupos e fatores de demanda próprios da DIS-NOR-030 Rev.07 não estão conferidos nesta versão: o
    /// cálculo usa os grupos e as tabelas do serviço Light (RECON-BT 2026, Fascículo 06), e a
    /// memória de cálculo informa isso ao projetista.
    /// </summary>
    internal static class BelravelDemandaNeoenergiaService
    {
        public const string NomeRegra = "Neoenergia - Residencial - DIS-NOR-030 Rev.07";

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
            return BelravelDemandaCpflService.IdentificarRegraLight(resultado, "Neoenergia - DIS-NOR-030 Rev.07", "DIS-NOR-030 Rev.07");
        }
    }
}
