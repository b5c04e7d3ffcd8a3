using System.Collections.Generic;

namespace EvviLin.Commands
{
    /// <summary>
    /// Registros gravados pelo Dimensionamento (BelravelMemorialDimensionamentoSnapshotService), um
    /// vetor por linha, com a etiqueta do registro no índice 0 e os textos já decodificados.
    /// </summary>
    internal sealed class SnapshotMemorialDimensionamento
    {
        public bool Disponivel { get; set; }

        public string Versao { get; set; } = string.Empty;

        public int TotalRegistros { get; set; }

        public string Diagnostico { get; set; } = string.Empty;

        public List<string[]> Circuitos { get; } = new List<string[]>();

        public List<string[]> EntradasGerais { get; } = new List<string[]>();

        public List<string[]> FontesCurto { get; } = new List<string[]>();

        public List<string[]> CurtosPaineis { get; } = new List<string[]>();

        public List<string[]> Curtos { get; } = new List<string[]>();

        public List<string[]> ProtecoesPaineis { get; } = new List<string[]>();

        public List<string[]> Aterramentos { get; } = new List<string[]>();

        public List<string[]> Seletividades { get; } = new List<string[]>();
    }
}
