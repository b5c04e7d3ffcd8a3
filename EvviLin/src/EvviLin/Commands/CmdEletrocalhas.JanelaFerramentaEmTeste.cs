using System.Windows;
using System.Windows.Controls;

namespace EvviLin.Commands
{
    public partial class CmdEletrocalhas
    {
        private sealed partial class BelravelJanelaFerramentaEmTeste : Window
        {
            public BelravelJanelaFerramentaEmTeste()
            {
                Title = "BELRAVEL Electric Tools - Ferramenta em teste";
                Width = 520;
                SizeToContent = SizeToContent.Height;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ResizeMode = ResizeMode.NoResize;
                ShowInTaskbar = false;
                Background = Cor(13, 20, 32);

                var stack = new StackPanel { Margin = new Thickness(22) };

                stack.Children.Add(new TextBlock
                {
                    Text = "Eletrocalhas / Leitos / Perfilados — ferramenta em teste",
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 17,
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10)
                });

                stack.Children.Add(new TextBlock
                {
                    Text = "Esta ferramenta ainda está em fase de testes. Informe a senha de acesso de teste para continuar.",
                    Foreground = Cor(203, 213, 225),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 14)
                });

                _campoSenha = new PasswordBox
                {
                    Height = 32,
                    FontSize = 14,
                    Padding = new Thickness(6, 4, 6, 4),
                    Background = Cor(31, 41, 55),
                    Foreground = System.Windows.Media.Brushes.White,
                    BorderBrush = Cor(14, 165, 233)
                };
                stack.Children.Add(_campoSenha);

                _avisoErro = new TextBlock
                {
                    Foreground = Cor(248, 113, 113),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0),
                    Visibility = Visibility.Collapsed
                };
                stack.Children.Add(_avisoErro);

                var botoes = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 16, 0, 0)
                };

                var btnEntrar = new Button
                {
                    Content = "Entrar",
                    MinWidth = 110,
                    Height = 32,
                    IsDefault = true,
                    Foreground = System.Windows.Media.Brushes.White,
                    Background = Cor(37, 99, 235)
                };
                btnEntrar.Click += delegate { ConferirEEntrar(); };
                botoes.Children.Add(btnEntrar);

                var btnCancelar = new Button
                {
                    Content = "Cancelar",
                    MinWidth = 110,
                    Height = 32,
                    IsCancel = true,
                    Margin = new Thickness(8, 0, 0, 0),
                    Foreground = System.Windows.Media.Brushes.White,
                    Background = Cor(71, 85, 105)
                };
                botoes.Children.Add(btnCancelar);

                stack.Children.Add(botoes);
                Content = stack;

                Loaded += delegate { _campoSenha.Focus(); };
            }

            private void ConferirEEntrar()
            {
                bool liberado;
                try { liberado = ConferirSenhaDeTeste(_campoSenha.Password); }
                catch { liberado = false; }

                if (liberado)
                {
                    DialogResult = true;
                    return;
                }

                _avisoErro.Text = "Senha de teste inválida.";
                _avisoErro.Visibility = Visibility.Visible;
                _campoSenha.Clear();
                _campoSenha.Focus();
            }
        }
    }
}
