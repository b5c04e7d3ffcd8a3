/*
 * Shows a small modal chooser with one button for each protection editor and a Cancelar button.
 * Clicking an option stores its code in OpcaoSelecionada and closes the dialog with true. Cancelar
 * closes it with the code left empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvviLin.Commands
{
    /// <summary>
    /// Chooser for the panel protection editors. OpcaoSelecionada is "IDR", "DPS" or
    /// "IDR_PRINCIPAL"; the dialog result is true only when one of them was chosen.
    /// </summary>
    internal sealed class BelravelProtecoesPaineisWindow : Window
    {
        /// <summary>
        /// Empty until an option is clicked, and still empty after Cancelar or closing the window.
        /// </summary>
        public string OpcaoSelecionada { get; private set; } = string.Empty;

        public BelravelProtecoesPaineisWindow()
        {
            Title = "BELRAVEL Electric Tools - DPS / IDR - Painéis";
            Width = 460;
            Height = 300;
            ResizeMode = ResizeMode.NoResize;
            // CenterOwner centres the window only when the caller sets Owner.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(13, 20, 32));

            var pilha = new StackPanel { Margin = new Thickness(18) };
            pilha.Children.Add(new TextBlock
            {
                Text = "Escolha a configuração de proteção",
                Foreground = Brushes.White,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 14)
            });
            // The second argument is the code stored in OpcaoSelecionada; callers compare against
            // these exact strings.
            pilha.Children.Add(CriarOpcao("IDR dos circuitos terminais", "IDR"));
            pilha.Children.Add(CriarOpcao("DPS dos painéis", "DPS"));
            pilha.Children.Add(CriarOpcao("IDR principal dos painéis", "IDR_PRINCIPAL"));

            // IsCancel makes Esc or a click close the dialog with DialogResult false.
            var cancelar = new Button { Content = "Cancelar", Width = 110, Height = 30, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            pilha.Children.Add(cancelar);
            Content = pilha;
        }

        /// <summary>
        /// Each button's handler captures its own opcao, so the three buttons store different
        /// codes.
        /// </summary>
        private Button CriarOpcao(string texto, string opcao)
        {
            var botao = new Button
            {
                Content = texto,
                Height = 36,
                Margin = new Thickness(0, 0, 0, 8),
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(14, 116, 144)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(34, 211, 238)),
                FontWeight = FontWeights.SemiBold
            };
            botao.Click += (s, e) =>
            {
                OpcaoSelecionada = opcao;
                // Setting DialogResult closes the window, which is valid only when it was opened
                // with ShowDialog.
                DialogResult = true;
            };
            return botao;
        }
    }
}
