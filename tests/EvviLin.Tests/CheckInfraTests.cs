using Autodesk.Revit.DB;
using EvviLin.Commands;
using Xunit;

namespace EvviLin.Tests
{
    /// <summary>
    /// Check de Infraestrutura: o que CmdCheckInfra.Execute roda depois da licença e antes das janelas
    /// (as verificações de eletrodutos do Check Elétrico).
    /// </summary>
    public class CheckInfraTests
    {
        /// <summary>
        /// CheckInfraFalhas: 142 sem diâmetro, 143 solto, 144 rígido em diagonal, 145 x 146 cruzados e soltos,
        /// tomada 124 circuitada longe de eletroduto, circuito 132 com as tomadas 125 e 126 em redes separadas.
        /// 140 e 141 (um trecho ligado) não têm falha.
        /// </summary>
        [Fact]
        public void FalhasDePropositoSaoApontadasNosSeusElementos()
        {
            var r = CmdCheckEletrico.ExecutarVerificacoesInfra(CheckModelos.Abrir("CheckInfraFalhas.json"), null);

            Assert.Equal(new[]
            {
                "Circuito com eletrodutos desconectados @126",
                "Cruzamento de eletrodutos @145",
                "Elemento sem eletroduto próximo @124",
                "Eletroduto com ponta solta @143",
                "Eletroduto com ponta solta @145",
                "Eletroduto com ponta solta @146",
                "Eletroduto rígido em diagonal @144",
                "Eletroduto sem diâmetro @142",
            }, CheckModelos.Achados(r));
            Assert.Equal(5, r.TotalCriticos);
            Assert.Equal(3, r.TotalAtencoes);
            Assert.Equal(100 - 5 * 2 - 3, r.ScoreProjeto);
            Assert.Equal("Eletrodutos", r.Alertas[0].Grupo);
        }

        [Fact]
        public void ModeloComPontosESemEletrodutos_AvisaAusencia()
        {
            var r = CmdCheckEletrico.ExecutarVerificacoesInfra(CheckModelos.Abrir("CheckEletricoLimpo.json"), null);

            var alerta = Assert.Single(r.Alertas);
            Assert.Equal("Nenhum eletroduto lançado", alerta.Tipo);
            Assert.Equal("Crítico", alerta.Severidade);
            Assert.Equal("-", alerta.IdTexto);
        }
    }
}
