/*
 * Plain data classes behind the circuiting windows: device groups from one room used in quick
 * mode, nodes used in special mode, per-circuit load summaries, and a field-only bundle of circuit
 * values. The only logic is the NivelId conversion. String properties default to empty strings and
 * item lists to new lists, so bindings such as Itens.Count and the load-check grid columns meet no
 * null by default. PacoteCircuitoRapido is the exception, because its fields start as null or
 * zero.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarAmbienteWindow : Window
        {
            /// <summary>
            /// Linha da Circuitação Rápida: um grupo de dispositivos do mesmo ambiente que recebe
            /// os mesmos dados de circuito.
            /// </summary>
            private class CircuitarGrupoRapido
            {
                public int NivelIdInt { get; set; }
                /// <summary>
                /// Level id for display: 0 or any negative value gives an empty string, while 12
                /// gives "12", formatted with the invariant culture.
                /// </summary>
                public string NivelId { get { return NivelIdInt > 0 ? NivelIdInt.ToString(CultureInfo.InvariantCulture) : string.Empty; } }
                public string Ambiente { get; set; } = string.Empty;
                public string Grupo { get; set; } = string.Empty;
                public string Tipo { get; set; } = string.Empty;
                public int Qtd { get; set; }
                public string Uso { get; set; } = string.Empty;
                public double PotenciaVa { get; set; }
                public double Tensao { get; set; }
                public string Fase { get; set; } = string.Empty;
                public string Circuito { get; set; } = string.Empty;
                public string Qdc { get; set; } = string.Empty;
                public string Descricao { get; set; } = string.Empty;
                public string IdComando { get; set; } = string.Empty;
                /// <summary>
                /// These are the devices that receive this row's circuit data together.
                /// </summary>
                public List<CircuitarDispositivoItem> Itens { get; set; } = new List<CircuitarDispositivoItem>();
            }

            /// <summary>
            /// Nó do Circuitar Especial: um conjunto de linhas da tabela por ambiente e tipo.
            /// </summary>
            private class CircuitarNoGrupo
            {
                /// <summary>
                /// Ambiente, Titulo and Itens.Count feed the row template of the special-mode list,
                /// and Tipo is not shown there.
                /// </summary>
                public string Ambiente { get; set; } = string.Empty;
                public string Titulo { get; set; } = string.Empty;
                public string Tipo { get; set; } = string.Empty;
                public List<CircuitarDispositivoItem> Itens { get; set; } = new List<CircuitarDispositivoItem>();
            }

            /// <summary>
            /// Public fields with no initializers, so Circuito, Tipo and ClasseAmbiente start as
            /// null and the numbers start at zero until assigned.
            /// </summary>
            private class PacoteCircuitoRapido
            {
                public int NivelIdInt;
                public string Circuito;
                public string Tipo;
                public string ClasseAmbiente;
                public int Fases;
                public double Tensao;
                public double LimiteA;
                public double CorrenteA;
            }

            private partial class CircuitarRapidaWindow : Window
            {
                /// <summary>
                /// Linha da verificação de cargas: o total de um circuito comparado ao limite
                /// sugerido pela tensão.
                /// </summary>
                private class ResumoCircuitoRapido
                {
                    /// <summary>
                    /// Each property is bound by name to a column of the load-check grid, and
                    /// CircuitoDestinoSugerido is the target handed to the load correction.
                    /// </summary>
                    public string Circuito { get; set; } = string.Empty;
                    public double PotenciaTotalVa { get; set; }
                    public double LimiteVa { get; set; }
                    public double ExcedenteVa { get; set; }
                    public string Grupos { get; set; } = string.Empty;
                    public string Status { get; set; } = string.Empty;
                    public string Sugestao { get; set; } = string.Empty;
                    public string CircuitoDestinoSugerido { get; set; } = string.Empty;
                }
            }
        }
    }
}
