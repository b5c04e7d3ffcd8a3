using System.Collections.Generic;

namespace EvviLin.Commands
{
    /// <summary>
    /// Dados coletados do modelo (e do snapshot do Dimensionamento) para montar o Memorial Técnico.
    /// </summary>
    internal sealed class DadosMemorial
    {
        public SnapshotMemorialDimensionamento Snapshot { get; set; }

        public List<PainelInfo> Paineis { get; } = new List<PainelInfo>();

        public List<CircuitoInfo> Circuitos { get; } = new List<CircuitoInfo>();

        public List<EletrodutoInfo> Eletrodutos { get; } = new List<EletrodutoInfo>();

        public List<string> Pendencias { get; } = new List<string>();

        /// <summary>
        /// Linhas CSV (grupo;item;valor) da leitura do documento.
        /// </summary>
        public List<string> Diagnostico { get; } = new List<string>();

        /// <summary>
        /// Chaves "PAINEL|CIRCUITO BASE" com fiação final gravada, e as que incluem condutor de proteção.
        /// </summary>
        public HashSet<string> CircuitosComFiacaoFinal { get; } = new HashSet<string>();

        public HashSet<string> CircuitosComPeFiacaoFinal { get; } = new HashSet<string>();

        public bool ExibirCircuitosMultipolaresComUmNumero { get; set; }

        public double PotenciaInstaladaTotal { get; set; }

        public double PotenciaDemandadaTotal { get; set; }

        public double ComprimentoEletrodutosM { get; set; }

        public int QuantidadeEquipamentos { get; set; }

        public int QuantidadeEspacos { get; set; }
    }
}
