/*
 * Result and graph types for critical-route calculations: a general route result, a TUG/TUE branch
 * result, per-command lighting diagnostics and a simple-lighting result. There is also a graph of
 * named points with weighted adjacency lists. The only logic lives in the ReferenciaCritica
 * properties, which turn ids into short labels formatted with the invariant culture.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EvviLin.Commands
{
    /// <summary>
    /// Holds whether a route was found, its length, how many terminals it reached and a diagnostic
    /// text.
    /// </summary>
    internal sealed class BelravelRotaCriticaResultado
    {
        public bool Encontrada { get; set; }
        public double ComprimentoM { get; set; }
        public int TerminaisAlcancados { get; set; }
        public string Diagnostico { get; set; }
    }

    internal sealed class BelravelTugTueRamosResultado
    {
        public bool Encontrado { get; set; }
        public double MomentoEletricoAm { get; set; }
        public double RotaCriticaM { get; set; }
        public long PontoCriticoId { get; set; }
        public int PontosAnalisados { get; set; }
        public string Diagnostico { get; set; }

        /// <summary>
        /// Returns "-" when nothing was found or the id is zero or negative. Otherwise id 123 gives
        /// "Ponto ID 123".
        /// </summary>
        public string ReferenciaCritica
        {
            get
            {
                if (!Encontrado || PontoCriticoId <= 0)
                {
                    return "-";
                }

                return "Ponto ID " + PontoCriticoId.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// One diagnostic entry per lighting command, with its switch ids, critical luminaire id,
    /// parallel and intermediate flags, and the intermediate ids stored as text.
    /// </summary>
    internal sealed class BelravelComandoIluminacaoDiagnostico
    {
        public string Comando { get; set; }
        public bool Paralelo { get; set; }
        public bool Intermediario { get; set; }
        public string IntermediariosIds { get; set; }
        public long Interruptor1Id { get; set; }
        public long Interruptor2Id { get; set; }
        public long LuminariaCriticaId { get; set; }
        public double MomentoEletricoAm { get; set; }
        public double LacoGeometricoM { get; set; }
    }

    internal sealed class BelravelIluminacaoSimplesResultado
    {
        public bool Encontrada { get; set; }
        public double ComprimentoM { get; set; }
        public string Diagnostico { get; set; }
        public string ComandoCritico { get; set; }
        public long InterruptorId { get; set; }
        public long Interruptor2Id { get; set; }
        public long LuminariaId { get; set; }
        public double QdcAteInterruptorM { get; set; }
        public double InterruptorAteLuminariaM { get; set; }
        public double LuminariaAteQdcM { get; set; }
        public double MomentoEletricoAm { get; set; }
        public string TopologiaCircuitoTexto { get; set; }
        /// <summary>
        /// Starts as an empty list so entries can be added directly, though the setter can replace
        /// it, including with null.
        /// </summary>
        public List<BelravelComandoIluminacaoDiagnostico> ComandosDiagnostico { get; set; } = new List<BelravelComandoIluminacaoDiagnostico>();

        /// <summary>
        /// Command "a" with switches 10 and 11 and luminaire 20 gives "Cmd a | Int. 10/11 | Lum.
        /// 20". A second switch id of 0 or less shows only the first switch, and a null command
        /// shows "-".
        /// </summary>
        public string ReferenciaCritica
        {
            get
            {
                if (!Encontrada)
                {
                    return "-";
                }

                string interruptores = Interruptor2Id > 0
                    ? "Int. " + InterruptorId.ToString(CultureInfo.InvariantCulture) + "/" + Interruptor2Id.ToString(CultureInfo.InvariantCulture)
                    : "Int. " + InterruptorId.ToString(CultureInfo.InvariantCulture);

                return "Cmd " + (ComandoCritico ?? "-") + " | " + interruptores + " | Lum. " + LuminariaId.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Stores only the destination and weight, so each edge belongs to the adjacency list of its
    /// source point.
    /// </summary>
    internal sealed class BelravelRotaAresta
    {
        public string Destino { get; set; }
        public double PesoM { get; set; }
    }

    internal sealed class BelravelRotaGrafo
    {
        /// <summary>
        /// Both dictionaries ignore case in point names, so a lookup matches a key regardless of
        /// letter case.
        /// </summary>
        public Dictionary<string, XYZ> Pontos { get; } = new Dictionary<string, XYZ>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<BelravelRotaAresta>> Adjacencias { get; } = new Dictionary<string, List<BelravelRotaAresta>>(StringComparer.OrdinalIgnoreCase);
    }
}
