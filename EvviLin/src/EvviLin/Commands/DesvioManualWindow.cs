/*
 * A modal dialog, built in code, for choosing a manual offset: four mutually exclusive direction
 * options and a distance in millimetres that defaults to 300. Cancelar closes with a false result
 * and leaves Config null. Criar desvio calls Confirmar, which parses the distance and reads the
 * checked direction. Only then does it set Config and a true result; if parsing fails, the window
 * stays open. The shared helpers Montar, CriarTexto and CriarBotao are internal so other windows
 * can reuse the same header, card body and button styling. Brush creates the frozen solid brushes
 * used throughout.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvviLin.Commands
{
    /// <summary>
    /// Janela de configuração do Desvio Manual: direção (acima, abaixo, direita, esquerda) e
    /// distância em mm. Config só é preenchida quando o usuário confirma com valores legíveis.
    /// </summary>
    internal sealed class DesvioManualWindow : Window
    {
        /// <summary>
        /// All four options share one GroupName, so checking one unchecks the others; _acima starts
        /// checked.
        /// </summary>
        private readonly RadioButton _acima;
        private readonly RadioButton _abaixo;
        private readonly RadioButton _direita;
        private readonly RadioButton _esquerda;
        private readonly TextBox _distanciaText;

        /// <summary>
        /// Null until Confirmar succeeds; callers read it after ShowDialog returns true.
        /// </summary>
        public DesvioManualConfig Config { get; private set; }

        public DesvioManualWindow()
        {
            _acima = CriarOpcao("Acima (Z do modelo)", true);
            _abaixo = CriarOpcao("Abaixo (Z do modelo)", false);
            _direita = CriarOpcao("Direita (pela vista)", false);
            _esquerda = CriarOpcao("Esquerda (pela vista)", false);
            // Starts at "300", which Confirmar reads as 300 mm unless the user edits it.
            _distanciaText = new TextBox
            {
                Text = "300",
                Height = 30,
                FontSize = 14,
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = Brushes.White,
                Background = Brush(51, 65, 85),
                BorderBrush = Brush(14, 165, 233),
                VerticalContentAlignment = VerticalAlignment.Center
            };

            StackPanel corpo = new StackPanel();
            corpo.Children.Add(CriarRotulo("Direção do desvio"));
            corpo.Children.Add(_acima);
            corpo.Children.Add(_abaixo);
            corpo.Children.Add(_direita);
            corpo.Children.Add(_esquerda);
            corpo.Children.Add(CriarRotulo("Distância do desvio (mm)"));
            corpo.Children.Add(_distanciaText);

            Button cancelar = CriarBotao("Cancelar", false);
            // Cancelling leaves Config unassigned.
            cancelar.Click += (s, e) => { DialogResult = false; Close(); };
            Button criar = CriarBotao("Criar desvio", true);
            criar.Click += (s, e) => Confirmar();

            // The height of 440 is fixed, and the body scrolls if its content needs more room.
            Montar(this, "Desvio Manual", corpo, 440, cancelar, criar);
        }

        private void Confirmar()
        {
            // Null text becomes empty and commas become dots, so "1,5" and "1.5" both parse as
            // 1.5; "1,500" becomes "1.500", which is read as 1.5, not 1500.
            string texto = (_distanciaText.Text ?? string.Empty).Trim().Replace(",", ".");
            double distanciaMm;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
            // separator; any value that parses is passed on as-is.
            if (!double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out distanciaMm))
            {
                // On failure the warning is shown over this window and the method returns, leaving
                // Config unchanged and the dialog open.
                MessageBox.Show(this, "Informe a distância do desvio em mm. Ex.: 150, 300 ou 500.", "BELRAVEL Electric Tools",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Acima is the default and is kept when none of the other three options is checked.
            DesvioDirecao direcao = DesvioDirecao.Acima;
            if (_abaixo.IsChecked == true)
                direcao = DesvioDirecao.Abaixo;
            else if (_direita.IsChecked == true)
                direcao = DesvioDirecao.Direita;
            else if (_esquerda.IsChecked == true)
                direcao = DesvioDirecao.Esquerda;

            Config = new DesvioManualConfig { Direcao = direcao, DistanciaMm = distanciaMm };
            // Config is assigned before DialogResult, so it is already set when ShowDialog returns
            // true.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Layout comum das janelas do Desvio Manual: cabeçalho em degradê, corpo em cartão e
        /// botões alinhados à direita.
        /// </summary>
        internal static void Montar(Window janela, string titulo, UIElement corpo, double altura, params Button[] botoes)
        {
            // The window title is always the same text; the titulo argument only appears in the
            // gradient header.
            janela.Title = "BELRAVEL Electric Tools - Desvio Manual";
            janela.Width = 560;
            janela.Height = altura;
            janela.ResizeMode = ResizeMode.NoResize;
            janela.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            janela.Background = Brush(13, 20, 32);

            Grid root = new Grid { Margin = new Thickness(12) };
            // Rows: 62 px header, body taking the remaining height, and a 52 px button strip.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(62) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });

            Border header = new Border
            {
                Background = new LinearGradientBrush(Color.FromRgb(10, 143, 232), Color.FromRgb(8, 209, 154), 0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18, 0, 18, 0),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new TextBlock
                {
                    Text = titulo,
                    Foreground = Brushes.White,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 20,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            Border body = new Border
            {
                Background = Brush(28, 39, 56),
                BorderBrush = Brush(14, 165, 233),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 12, 18, 12),
                Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = corpo }
            };
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            StackPanel painelBotoes = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            // Buttons appear left to right in argument order, so the constructor's call puts
            // Cancelar before Criar desvio.
            foreach (Button botao in botoes)
                painelBotoes.Children.Add(botao);
            Grid.SetRow(painelBotoes, 2);
            root.Children.Add(painelBotoes);

            janela.Content = root;
        }

        /// <summary>
        /// A null text becomes empty; wrapping keeps long messages inside the card width.
        /// </summary>
        internal static TextBlock CriarTexto(string texto)
        {
            return new TextBlock
            {
                Text = texto ?? string.Empty,
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };
        }

        /// <summary>
        /// primario picks the blue fill and border instead of the gray ones; the 8 px left margin
        /// spaces adjacent buttons.
        /// </summary>
        internal static Button CriarBotao(string texto, bool primario)
        {
            return new Button
            {
                Content = texto,
                Width = 128,
                Height = 34,
                Margin = new Thickness(8, 10, 0, 0),
                Foreground = Brushes.White,
                Background = primario ? Brush(37, 99, 235) : Brush(55, 65, 81),
                BorderBrush = primario ? Brush(96, 165, 250) : Brush(100, 116, 139),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold
            };
        }

        private static TextBlock CriarRotulo(string texto)
        {
            return new TextBlock
            {
                Text = texto,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Margin = new Thickness(0, 10, 0, 4)
            };
        }

        /// <summary>
        /// The fixed GroupName ties every option made here into a single exclusive group within the
        /// window.
        /// </summary>
        private static RadioButton CriarOpcao(string texto, bool marcado)
        {
            return new RadioButton
            {
                Content = texto,
                GroupName = "DesvioDirecao",
                IsChecked = marcado,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 3, 0, 3)
            };
        }

        /// <summary>
        /// Freezing makes the brush immutable, so it can be shared by several controls and used
        /// from other threads.
        /// </summary>
        private static SolidColorBrush Brush(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
