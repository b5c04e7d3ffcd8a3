using System.Collections.Generic;

namespace EvviLin.Commands
{
    internal sealed class PainelInfo
    {
        public string Nome { get; set; } = string.Empty;

        public string FamiliaTipo { get; set; } = string.Empty;

        public string Sistema { get; set; } = string.Empty;

        public string AlimentadoPor { get; set; } = string.Empty;

        public string Concessionaria { get; set; } = string.Empty;

        public string RegraDemanda { get; set; } = string.Empty;

        public double PotenciaInstaladaVa { get; set; }

        public double PotenciaDemandadaVa { get; set; }

        public double FatorDemanda { get; set; }

        public double CorrenteInstaladaA { get; set; }

        public double CorrenteProjetoA { get; set; }

        public double DisjuntorGeralA { get; set; }

        public double SecaoAlimentadorMm2 { get; set; }

        public int CondutoresParalelosPorFase { get; set; } = 1;

        public bool UsaDps { get; set; }

        public string DpsTipo { get; set; } = string.Empty;

        // Campos (não propriedades): a leitura do registro de DPS os preenche com double.TryParse(..., out ...).
        public double DpsUcV;

        public double DpsInKa;

        public double DpsImaxKa;

        public Dictionary<string, string> ParametrosBelravel { get; } = new Dictionary<string, string>();
    }
}
