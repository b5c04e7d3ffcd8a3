/*
 * Builds two fixed-size modal dialogs entirely in code with a shared dark palette and a
 * blue-to-green header: one shows a message with a single close button, and the other asks for
 * confirmation with cancel and confirm buttons. Both constructors are private, so the static Show
 * methods are the only way in; each creates the window, attaches the optional owner and blocks on
 * ShowDialog until it closes. Only the confirmation dialog reports a result, derived from which
 * button closed it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvviLin.Commands
{
    internal sealed class BelravelVerificarMensagemWindow : Window
    {
        private BelravelVerificarMensagemWindow(string titulo, string mensagem)
        {
            Title = "BELRAVEL Electric Tools";
            // Setting Min and Max equal to Width and Height pins the size at 720 by 330 regardless
            // of content, alongside NoResize.
            Width = 720;
            Height = 330;
            MinWidth = 720;
            MinHeight = 330;
            MaxWidth = 720;
            MaxHeight = 330;
            ResizeMode = ResizeMode.NoResize;
            // CenterOwner positions the window against the owner that Show assigns; with no owner
            // there is nothing to center on.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = Brush(13,20,32);

            Grid root = new Grid { Margin = new Thickness(12) };
            // Three rows: a 62-pixel header, a 48-pixel button strip, and a star row that gives
            // the message body whatever height the fixed window has left after margin, chrome and
            // those two rows.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(62) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });

            // The angle 0 runs the gradient horizontally, left to right; the bottom margin
            // separates the header from the body.
            Border header = new Border
            {
                Background = new LinearGradientBrush(Color.FromRgb(10,143,232), Color.FromRgb(8,209,154), 0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18,0,18,0),
                Margin = new Thickness(0,0,0,10)
            };
            // A null title falls back to the product name, and CharacterEllipsis cuts a long title
            // on one line instead of wrapping it out of the 62-pixel row.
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
            root.Children.Add(header);

            Border body = new Border
            {
                Background = Brush(28,39,56),
                BorderBrush = Brush(14,165,233),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18,12,18,12)
            };
            // The message wraps but sits in no scroll viewer, so text taller than the fixed body
            // area cannot be scrolled into view.
            body.Child = new TextBlock
            {
                Text = mensagem ?? string.Empty,
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            Button ok = new Button
            {
                Content = "Fechar",
                Width = 110,
                Height = 34,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0,10,0,0),
                Foreground = Brushes.White,
                Background = Brush(37,99,235),
                BorderBrush = Brush(96,165,250),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold
            };
            // Closes without setting DialogResult; Show ignores the result, so nothing depends on
            // how this window was closed.
            ok.Click += (s,e) => Close();
            Grid.SetRow(ok, 2);
            root.Children.Add(ok);

            Content = root;
        }

        public static void Show(Window owner, string titulo, string mensagem)
        {
            // ShowDialog blocks the caller until the window closes; the owner is optional and is
            // only set when given.
            BelravelVerificarMensagemWindow win = new BelravelVerificarMensagemWindow(titulo, mensagem);
            if (owner != null) win.Owner = owner;
            win.ShowDialog();
        }

        /// <summary>
        /// Freezing makes each brush immutable, which lets WPF skip change tracking for it; the
        /// helper is private, so each window class carries its own copy.
        /// </summary>
        private static SolidColorBrush Brush(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r,g,b));
            brush.Freeze();
            return brush;
        }
    }

    internal sealed class BelravelVerificarConfirmacaoWindow : Window
    {
        /// <summary>
        /// Set only by the two button handlers; closing through the title bar leaves it false, so
        /// that path counts as a cancel.
        /// </summary>
        private bool _confirmado;

        private BelravelVerificarConfirmacaoWindow(string titulo, string mensagem, string textoConfirmar, string textoCancelar)
        {
            Title = "BELRAVEL Electric Tools";
            Width = 540;
            Height = 285;
            MinWidth = 540;
            MinHeight = 285;
            MaxWidth = 540;
            MaxHeight = 285;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = Brush(13,20,32);

            Grid root = new Grid { Margin = new Thickness(12) };
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(62) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });

            Border header = new Border
            {
                Background = new LinearGradientBrush(Color.FromRgb(10,143,232), Color.FromRgb(8,209,154), 0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18,0,18,0),
                Margin = new Thickness(0,0,0,10)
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
            root.Children.Add(header);

            Border body = new Border
            {
                Background = Brush(28,39,56),
                BorderBrush = Brush(14,165,233),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18,14,18,14)
            };
            body.Child = new TextBlock
            {
                Text = mensagem ?? string.Empty,
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0,10,0,0)
            };

            // Empty or whitespace captions fall back to the defaults, so callers may pass null for
            // either label.
            Button cancelar = new Button
            {
                Content = string.IsNullOrWhiteSpace(textoCancelar) ? "Cancelar" : textoCancelar,
                Width = 118,
                Height = 34,
                Margin = new Thickness(0,0,8,0),
                Foreground = Brushes.White,
                Background = Brush(55,65,81),
                BorderBrush = Brush(100,116,139),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold
            };
            // DialogResult is assigned before Close, so ShowDialog returns false here; the flag
            // records the same choice.
            cancelar.Click += (s,e) => { _confirmado = false; DialogResult = false; Close(); };

            Button confirmar = new Button
            {
                Content = string.IsNullOrWhiteSpace(textoConfirmar) ? "Confirmar" : textoConfirmar,
                Width = 128,
                Height = 34,
                Foreground = Brushes.White,
                Background = Brush(37,99,235),
                BorderBrush = Brush(96,165,250),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold
            };
            confirmar.Click += (s,e) => { _confirmado = true; DialogResult = true; Close(); };

            // Added in this order so Cancelar sits to the left of the confirm button at the right
            // edge of the strip.
            buttons.Children.Add(cancelar);
            buttons.Children.Add(confirmar);
            Grid.SetRow(buttons, 2);
            root.Children.Add(buttons);

            Content = root;
        }

        public static bool Show(Window owner, string titulo, string mensagem, string textoConfirmar, string textoCancelar)
        {
            BelravelVerificarConfirmacaoWindow win = new BelravelVerificarConfirmacaoWindow(titulo, mensagem, textoConfirmar, textoCancelar);
            if (owner != null) win.Owner = owner;
            bool? r = win.ShowDialog();
            // True only when ShowDialog returned true and the confirm handler set the flag; a
            // title-bar close returns null, which GetValueOrDefault turns into false. Example: a
            // confirm click gives true && true = true, while a cancel click gives false.
            return r.GetValueOrDefault() && win._confirmado;
        }

        private static SolidColorBrush Brush(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r,g,b));
            brush.Freeze();
            return brush;
        }
    }
}
