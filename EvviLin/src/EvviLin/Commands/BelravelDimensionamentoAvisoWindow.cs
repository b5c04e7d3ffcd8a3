/*
 * Builds the whole notice layout in code, inside a three-row grid: a 56 px gradient header with
 * the title, a content area that takes the remaining height, and a 48 px row for the close button.
 * The constructor is private, so the only way to show the notice is Exibir, which creates it,
 * tries to attach the Revit window as owner and blocks until it closes. A null or blank title
 * falls back to the tool name, and a null message or detail shows as empty text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    /// <summary>
    /// Modal notice of the sizing command: a title bar, the main message in bold and a detail text
    /// below it, owned by the Revit main window when its handle is available.
    /// </summary>
    internal sealed class BelravelDimensionamentoAvisoWindow : Window
    {
        /// <summary>
        /// Private, so only Exibir creates and shows this window.
        /// </summary>
        private BelravelDimensionamentoAvisoWindow(string titulo, string mensagem, string detalhe)
        {
            Title = "BELRAVEL Electric Tools";
            Width = 620;
            Height = 290;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            // A fixed dark background with white and slate text; the window cannot be resized.
            Background = new SolidColorBrush(Color.FromRgb(13, 20, 32));

            var grid = new Grid { Margin = new Thickness(12) };
            // The header and button rows have fixed heights; the middle row absorbs the rest of
            // the 290 px height.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });

            var header = new Border
            {
                Background = new LinearGradientBrush(Color.FromRgb(10, 143, 232), Color.FromRgb(8, 209, 154), 0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18, 0, 18, 0),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(titulo) ? "BELRAVEL Electric Tools" : titulo,
                    Foreground = Brushes.White,
                    FontSize = 19,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            };
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            var textos = new StackPanel();
            textos.Children.Add(new TextBlock
            {
                Text = mensagem ?? string.Empty,
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            // The detail uses a smaller, dimmer font, 8 px below the message.
            textos.Children.Add(new TextBlock
            {
                Text = detalhe ?? string.Empty,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontSize = 13,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            // The texts sit in a ScrollViewer, so a long detail scrolls inside the fixed-size
            // window instead of being cut off.
            var conteudo = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(28, 39, 56)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(14, 165, 233)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 12, 18, 12),
                Child = new ScrollViewer { Content = textos, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            };
            Grid.SetRow(conteudo, 1);
            grid.Children.Add(conteudo);

            var fechar = new Button
            {
                Content = "Fechar",
                Width = 110,
                Height = 34,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(96, 165, 250)),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                IsDefault = true,
                IsCancel = true
            };
            fechar.Click += (s, e) => Close();
            Grid.SetRow(fechar, 2);
            grid.Children.Add(fechar);

            Content = grid;
        }

        public static void Exibir(UIApplication uiApp, string titulo, string mensagem, string detalhe)
        {
            var janela = new BelravelDimensionamentoAvisoWindow(titulo, mensagem, detalhe);
            try
            {
                // A missing application or a zero handle leaves the dialog unowned, centred on the
                // screen.
                IntPtr owner = uiApp?.MainWindowHandle ?? IntPtr.Zero;
                if (owner != IntPtr.Zero)
                    new WindowInteropHelper(janela).Owner = owner;
            }
            catch { }

            // This is modal: it returns only after the window is closed.
            janela.ShowDialog();
        }
    }
}
