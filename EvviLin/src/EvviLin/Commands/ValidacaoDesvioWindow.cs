using System.Windows;
using System.Windows.Controls;

namespace EvviLin.Commands
{
    /// <summary>
    /// Mostra por que o desvio foi recusado (distância ou vão pequenos demais). Nada foi alterado
    /// no modelo quando esta janela aparece.
    /// </summary>
    internal sealed class ValidacaoDesvioWindow : Window
    {
        public ValidacaoDesvioWindow(string mensagem)
        {
            StackPanel corpo = new StackPanel();
            corpo.Children.Add(DesvioManualWindow.CriarTexto(mensagem));

            Button fechar = DesvioManualWindow.CriarBotao("Fechar", true);
            fechar.Click += (s, e) => Close();

            DesvioManualWindow.Montar(this, "Espaço insuficiente para o desvio", corpo, 560, fechar);
        }
    }
}
