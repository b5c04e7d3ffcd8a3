using System.Windows;
using System.Windows.Controls;

namespace EvviLin.Commands
{
    /// <summary>
    /// Orientação antes da seleção: explica que o próximo clique escolhe o trecho que recebe o
    /// desvio. Continuar devolve true; fechar ou cancelar encerra o comando.
    /// </summary>
    internal sealed class SelecionarInfraestruturaWindow : Window
    {
        public SelecionarInfraestruturaWindow()
        {
            StackPanel corpo = new StackPanel();
            corpo.Children.Add(DesvioManualWindow.CriarTexto(
                "Após continuar, selecione no modelo o trecho reto que receberá o desvio manual:\n\n" +
                "• eletroduto;\n• eletrocalha, leito ou bandeja;\n• tubulação;\n• duto.\n\n" +
                "O trecho original é substituído pelos novos segmentos do mesmo tipo, conectados por curvas."));

            Button cancelar = DesvioManualWindow.CriarBotao("Cancelar", false);
            cancelar.Click += (s, e) => { DialogResult = false; Close(); };
            Button continuar = DesvioManualWindow.CriarBotao("Selecionar", true);
            continuar.Click += (s, e) => { DialogResult = true; Close(); };

            DesvioManualWindow.Montar(this, "Selecionar infraestrutura", corpo, 380, cancelar, continuar);
        }
    }
}
