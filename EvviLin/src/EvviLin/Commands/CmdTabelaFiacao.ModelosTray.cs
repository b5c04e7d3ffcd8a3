using System.Collections.Generic;

namespace EvviLin.Commands
{
    public partial class CmdTabelaFiacao
    {
        /// <summary>
        /// Um parâmetro visível de condutor do eletroduto, como "2,5 mm² - Fase A" com a quantidade.
        /// </summary>
        private class ParametroCondutorLeitura
        {
            public string NomeParametro = "";
            public string Secao = "";
            public string Condutor = "";
            public int Quantidade;
        }

        /// <summary>
        /// Condutor de um circuito lido de uma linha REG/REG3 de um trecho de Cable Tray.
        /// </summary>
        private class BelravelTrayRegTabelaV111
        {
            public string Circuito = "";
            public string Condutor = "";
            public string Secao = "";
            public int Quantidade;
        }

        /// <summary>
        /// Intervalo de um circuito ao longo do trecho (TRAYSEG), em frações 0..1 do comprimento.
        /// </summary>
        private class BelravelTraySpanTabelaV111
        {
            public string Circuito = "";
            public double Inicio;
            public double Fim;
        }
    }
}
