/*
 * A fixed 720×330 dark-themed WPF dialog that shows a title in a gradient header, a message in a
 * read-only wrapping text area and a close button. It is built entirely in code, and the private
 * constructor is reached only through the static Show method. Show sets the owner when one is
 * given and blocks in ShowDialog until the user closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvviLin.Commands
{
    internal sealed class BelravelMensagemWindow : Window
    {
        /// <summary>
        /// Lays out a three-row grid: a 62-pixel header, a content row that takes the remaining
        /// height, and a 48-pixel row for the button.
        /// </summary>
        private BelravelMensagemWindow(string titulo, string mensagem)
        {
            Title = "BELRAVEL Electric Tools";
            Width = 720;
            Height = 330;
            MinWidth = 720;
            MinHeight = 330;
            // Equal minimum, maximum and initial sizes together with NoResize keep the window at
            // exactly 720×330.
            MaxWidth = 720;
            MaxHeight = 330;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(13, 20, 32));

            var grid = new Grid
            {
                Margin = new Thickness(12)
            };

            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(62) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });

            var header = new Border
            {
                Background = new LinearGradientBrush(
                    Color.FromRgb(10, 143, 232),
                    Color.FromRgb(8, 209, 154),
                    0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18, 0, 18, 0),
                Margin = new Thickness(0, 0, 0, 10)
            };

            header.Child = new TextBlock
            {
                Text = titulo ?? "BELRAVEL Electric Tools",
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            var content = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(28, 39, 56)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(14, 165, 233)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 12, 18, 12)
            };

            // A read-only TextBox that is not focusable and is skipped by Tab gives wrapped text
            // with an automatic vertical scroll bar for long messages.
            var textoMensagem = new TextBox
            {
                Text = mensagem ?? string.Empty,
                Foreground = Brushes.White,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 15,
                FontWeight = FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalContentAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                IsReadOnly = true,
                IsReadOnlyCaretVisible = false,
                IsTabStop = false,
                Focusable = false,
                Padding = new Thickness(0)
            };

            // Scrolls to the top once the control is loaded, so a long message opens at its
            // beginning. Any failure is ignored.
            textoMensagem.Loaded += (s, e) =>
            {
                try
                {
                    textoMensagem.ScrollToHome();
                }
                catch
                {
                }
            };

            content.Child = textoMensagem;

            Grid.SetRow(content, 1);
            grid.Children.Add(content);

            var botaoFechar = new Button
            {
                Content = "Fechar",
                Width = 110,
                Height = 34,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 10, 0, 0),
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(96, 165, 250)),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold
            };

            botaoFechar.Click += (s, e) =>
            {
                // Closing the window ends the ShowDialog call in Show.
                Close();
            };

            Grid.SetRow(botaoFechar, 2);
            grid.Children.Add(botaoFechar);

            Content = grid;
        }

        /// <summary>
        /// A null owner leaves the window without an owner. The call returns only after the dialog
        /// closes.
        /// </summary>
        public static void Show(Window owner, string titulo, string mensagem)
        {
            var janela = new BelravelMensagemWindow(titulo, mensagem);

            if (owner != null)
            {
                janela.Owner = owner;
            }

            janela.ShowDialog();
        }
    }
}
