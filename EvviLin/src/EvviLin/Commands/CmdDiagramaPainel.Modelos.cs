using System.Collections.Generic;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdDiagramaPainel : IExternalCommand
    {
        /// <summary>
        /// Uma linha do unifilar: circuito real (System preenchido) ou reserva (System nulo).
        /// </summary>
        private sealed class CircuitData
        {
            public ElectricalSystem System { get; set; }
            public string CircuitNumber { get; set; }
            public string Description { get; set; }
            public string Phases { get; set; }
            public string Power { get; set; }
            public string DistributionSystem { get; set; }
            public string Breaker { get; set; }
            public string Cable { get; set; }
            public string GroundCable { get; set; }
            /// <summary>
            /// The reserve fields below are separate from System. The summary's rule that a reserve
            /// has a null System is not enforced here.
            /// </summary>
            public bool IsReserva { get; set; }
            public int ReservaPolos { get; set; }
            public double ReservaDisjuntorA { get; set; }
            public bool IdrConfigurado { get; set; }
            public bool UsaIdr { get; set; }
            public string ModoIdr { get; set; }
            public int GrupoIdr { get; set; }
            public double CorrenteIdrA { get; set; }
            public double SensibilidadeIdrMa { get; set; }
            public string TipoIdr { get; set; }
            public int PolosIdr { get; set; }
            /// <summary>
            /// This is a separate value from Breaker and is not derived from that text.
            /// </summary>
            public double CapacidadeInterrupcaoDisjuntorKa { get; set; }
            public bool SecoesRetornoDimensionadas { get; set; }
        }

        private sealed class BelravelReservaCircuito
        {
            public string Circuito { get; set; }
            public int Polos { get; set; }
            public double DisjuntorA { get; set; }
            public string Descricao { get; set; }
        }

        private sealed class IdrDiagramOptions
        {
            public IdrDiagramMode Mode { get; set; }

            // Número do circuito (SafeText) -> grupo do IDR compartilhado, usado em MultiplosConjuntos.
            public Dictionary<string, int> GrupoPorCircuito { get; set; }
        }

        private sealed class SharedIdrLayout
        {
            public int LogicalGroupId { get; set; }
            public int VisualBlockIndex { get; set; }
            /// <summary>
            /// CircuitData does not override Equals or GetHashCode, so membership is by reference.
            /// Lookups must use the same CircuitData instances the diagram rows hold, not rebuilt
            /// copies.
            /// </summary>
            public HashSet<CircuitData> CircuitosProtegidos { get; set; }
            public int FirstCircuitIndex { get; set; }
            public int LastCircuitIndex { get; set; }
            public double FirstY { get; set; }
            public double LastY { get; set; }
            public double HeaderY { get; set; }
            public double MainBusX { get; set; }
            public double IdrCenterX { get; set; }
            public double IdrGapHalf { get; set; }
            public double SecondaryBusX { get; set; }
            public double DjCenterX { get; set; }
        }

        private sealed class UpstreamFeederData
        {
            public double BreakerCurrentA { get; set; }
            public string CableSection { get; set; }
            public double ApparentPowerVa { get; set; }
        }

        private sealed class HeadSizingData
        {
            public double DemandedCurrentA { get; set; }
            public double BreakerCurrentA { get; set; }
            public string CableSection { get; set; }
            public bool DpsConfigurado { get; set; }
            public string DpsTipo { get; set; }
            public double DpsVoltageV { get; set; }
            public double DpsInKa { get; set; }
            public double DpsCurrentKa { get; set; }
            public int DpsPolosNecessarios { get; set; }
            public string DpsEsquemaLigacao { get; set; }
            public int DpsPolosCatalogo { get; set; }
            public string DpsEsquemaLigacaoCatalogo { get; set; }

            // O DPS escolhido no catálogo prevalece sobre o exigido pelo dimensionamento.
            public int DpsPolosEfetivos => DpsPolosCatalogo > 0 ? DpsPolosCatalogo : DpsPolosNecessarios;

            /// <summary>
            /// A catalog scheme that is null, empty or only whitespace falls back to the scheme
            /// from sizing.
            /// </summary>
            public string DpsEsquemaLigacaoEfetivo => !string.IsNullOrWhiteSpace(DpsEsquemaLigacaoCatalogo)
                ? DpsEsquemaLigacaoCatalogo
                : DpsEsquemaLigacao;
        }

        private sealed class HeadSizingDiagnostic
        {
            public double DemandedCurrentFromTablesA { get; set; }
            public double DemandedPowerFromTablesVa { get; set; }
            public double EstimatedCurrentFromDemandedPowerA { get; set; }
            public double UpstreamFeederCurrentA { get; set; }
            public double InstalledPowerVa { get; set; }
            public string SupplyText { get; set; }
            public int Poles { get; set; }
            public double NominalVoltageUsedV { get; set; }
            public double EstimatedCurrentFromInstalledPowerA { get; set; }
            public double SelectedInputCurrentA { get; set; }
            public string SelectedSource { get; set; }
            public double FinalBreakerA { get; set; }
        }

        private sealed class IdrPrincipalPainelData
        {
            public bool Usar { get; set; }
            public double CorrenteA { get; set; }
            public double SensibilidadeMa { get; set; }
            public int PolosCatalogo { get; set; }
            public int PolosRequeridos { get; set; }
        }

        private sealed class BelravelDimensionamentoAdotado
        {
            public double DisjuntorA { get; set; }
            public double SecaoMm2 { get; set; }
        }

        /// <summary>
        /// O que a verificação prévia encontrou para um painel antes de gerar o unifilar.
        /// </summary>
        private sealed class PreflightReport
        {
            public string PanelName { get; set; }
            public string ViewName { get; set; }
            public bool ViewExists { get; set; }
            public int CircuitCount { get; set; }
            public int ReservaCount { get; set; }
            /// <summary>
            /// These lists are get-only and created with the report, so they are never null.
            /// Callers add to them but cannot replace them.
            /// </summary>
            public List<string> Pendencias { get; } = new List<string>();
            public List<string> Avisos { get; } = new List<string>();
        }

        private sealed class BelravelBatchExistingUnifilarItem
        {
            public int PanelId { get; set; }
            public string PanelName { get; set; }
            public string ViewName { get; set; }
        }

        private static class BuiltInParameterExtFallback
        {
            // Lido pelo nome, porque o membro não existe em todas as versões da API.
            public static readonly int RBS_ELEC_PANEL_TOTALLOAD_PARAM = ValorPorNome("RBS_ELEC_PANEL_TOTALLOAD_PARAM");

            private static int ValorPorNome(string nome)
            {
                // Enum.Parse throws when the name is not a member of BuiltInParameter in the
                // loaded API, so -1 means "absent". Callers must check for -1 before using the
                // value as a parameter id.
                try { return (int)System.Enum.Parse(typeof(Autodesk.Revit.DB.BuiltInParameter), nome); }
                catch { return -1; }
            }
        }
    }
}
