using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvviLin.Commands
{
    /// <summary>
    /// Aviso de que o modelo não tem painéis nem circuitos para o memorial; eletrodutos sozinhos só são citados aqui.
    /// </summary>
    internal sealed class JanelaSemDadosMemorial : Window
    {
        public JanelaSemDadosMemorial(string tituloDocumento, int quantidadeEletrodutos)
        {
            Title = "BELRAVEL Electric Tools - Memorial Técnico";
            Width = 620;
            Height = 300;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(13, 20, 32));

            var painel = new StackPanel { Margin = new Thickness(18) };
            painel.Children.Add(new TextBlock
            {
                Text = "Nenhum dado elétrico para o memorial",
                Foreground = Brushes.White,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 12)
            });

            string texto = "O modelo \"" + (tituloDocumento ?? string.Empty) + "\" não tem painéis com dados BELRAVEL nem circuitos elétricos associados.";
            if (quantidadeEletrodutos > 0)
            {
                texto += " Foram encontrados " + quantidadeEletrodutos.ToString(CultureInfo.CurrentCulture) + " trecho(s) de eletroduto, mas o memorial precisa de painéis e circuitos.";
            }

            texto += "\n\nCrie os circuitos e execute o Dimensionamento antes de gerar o Memorial Técnico.";
            painel.Children.Add(new TextBlock { Text = texto, Foreground = Brushes.Gainsboro, FontSize = 14, TextWrapping = TextWrapping.Wrap });

            var botaoFechar = new Button
            {
                Content = "Fechar",
                Width = 110,
                Height = 32,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0),
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                FontWeight = FontWeights.SemiBold,
                IsCancel = true,
                IsDefault = true
            };
            botaoFechar.Click += (s, e) => Close();
            painel.Children.Add(botaoFechar);

            Content = painel;
        }
    }
}
