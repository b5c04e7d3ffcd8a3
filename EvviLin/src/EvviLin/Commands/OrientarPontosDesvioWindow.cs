using System.Windows;
using System.Windows.Controls;

namespace EvviLin.Commands
{
    /// <summary>
    /// Orientação dos dois cliques do desvio, mostrada antes deles: ponto inicial e ponto final
    /// sobre o trecho selecionado.
    /// </summary>
    internal sealed class OrientarPontosDesvioWindow : Window
    {
        public OrientarPontosDesvioWindow()
        {
            StackPanel corpo = new StackPanel();
            corpo.Children.Add(DesvioManualWindow.CriarTexto(
                "Clique em dois pontos sobre o trecho selecionado:\n\n" +
                "1. o ponto inicial do desvio;\n2. o ponto final do desvio.\n\n" +
                "Os pontos são projetados no eixo do trecho. Deixe entre eles espaço para as curvas; " +
                "em seguida informe a direção e a distância do desvio."));

            Button cancelar = DesvioManualWindow.CriarBotao("Cancelar", false);
            cancelar.Click += (s, e) => { DialogResult = false; Close(); };
            Button continuar = DesvioManualWindow.CriarBotao("Clicar pontos", true);
            continuar.Click += (s, e) => { DialogResult = true; Close(); };

            DesvioManualWindow.Montar(this, "Pontos do desvio", corpo, 360, cancelar, continuar);
        }
    }
}
