namespace EvviLin.Commands
{
    internal sealed class EletrodutoInfo
    {
        public string Tipo { get; set; } = string.Empty;

        public string Nivel { get; set; } = string.Empty;

        public double DiametroMm { get; set; }

        public double DiametroInternoMm { get; set; }

        public double AreaInternaMm2 { get; set; }

        public double AreaOcupadaMm2 { get; set; }

        public double OcupacaoPct { get; set; }

        public double LimiteOcupacaoPct { get; set; }

        public double ComprimentoM { get; set; }

        public string Circuitos { get; set; } = string.Empty;

        public string CabosExternos { get; set; } = string.Empty;

        public string Diagnostico { get; set; } = string.Empty;

        public string Ocupacao { get; set; } = string.Empty;
    }
}
