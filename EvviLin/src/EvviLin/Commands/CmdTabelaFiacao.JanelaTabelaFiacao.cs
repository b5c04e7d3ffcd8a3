/*
 * A modal WPF dialog, built entirely in code, collects the options for generating wiring tables:
 * which panel (or all of them) and the rounding step for the final length. Mostrar builds the
 * window, runs it with ShowDialog and returns _opcoes only when the dialog result is true. The
 * Gerar click handler is the only place _opcoes is assigned, so cancelling or closing the window
 * yields null. A default TabelaFiacaoOpcoes instance fills the initial text of the rounding box
 * and also serves as the fallback when that text cannot be parsed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvviLin.Commands
{
    public partial class CmdTabelaFiacao
    {
        /// <summary>
        /// Janela da Tabela de Fiação: escolhe o QDC (ou todos) e o arredondamento do comprimento
        /// final.
        /// </summary>
        private partial class JanelaTabelaFiacaoNova : Window
        {
            /// <summary>
            /// One frozen-style border brush shared by the rounding box and both buttons, so they
            /// keep the same outline colour.
            /// </summary>
            private readonly SolidColorBrush _border = BelravelBrush(14, 165, 233);
            private readonly ComboBox _comboQdc;
            private readonly TextBox _txtArredondamento;
            /// <summary>
            /// Stays null until the user clicks Gerar; Mostrar reads it only after a true dialog
            /// result.
            /// </summary>
            private TabelaFiacaoOpcoes _opcoes;

            /// <summary>
            /// Mostra a janela e devolve as opções escolhidas, ou null quando o usuário cancela.
            /// </summary>
            public static TabelaFiacaoOpcoes Mostrar(List<string> qdcsReais)
            {
                JanelaTabelaFiacaoNova janela = new JanelaTabelaFiacaoNova(qdcsReais);
                // ShowDialog returns bool?, so both false (Cancelar or Esc) and null count as a
                // cancel and produce null.
                return janela.ShowDialog() == true ? janela._opcoes : null;
            }

            private JanelaTabelaFiacaoNova(List<string> qdcsReais)
            {
                // Read for two purposes: the initial text of the rounding box and the fallback
                // passed to ParseDoubleUi in the click handler.
                TabelaFiacaoOpcoes padrao = new TabelaFiacaoOpcoes();

                Title = "BELRAVEL Electric Tools - Tabela De Fiação";
                Width = 520;
                // Width is fixed at 520 while the height follows the content, which is why the
                // window has no fixed Height.
                SizeToContent = SizeToContent.Height;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ResizeMode = ResizeMode.NoResize;
                ShowInTaskbar = false;
                Background = BelravelBrush(15, 23, 42);

                var stack = new StackPanel { Margin = new Thickness(22) };

                stack.Children.Add(new TextBlock
                {
                    Text = "Gerar Tabelas De Fiação",
                    Foreground = Brushes.White,
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 14)
                });

                stack.Children.Add(CriarRotulo("QDC / Painel"));
                _comboQdc = new ComboBox { Height = 32, Margin = new Thickness(0, 0, 0, 12) };
                // The "all" entry is added first so that SelectedIndex 0 below selects it by
                // default.
                _comboQdc.Items.Add(BELRAVEL_QDC_TODOS);
                // A null list is treated as empty and blank or whitespace names are dropped; other
                // names are added in the given order without removing repeats.
                foreach (string q in (qdcsReais ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)))
                    _comboQdc.Items.Add(q);
                _comboQdc.SelectedIndex = 0;
                StyleCombo(_comboQdc);
                stack.Children.Add(_comboQdc);

                stack.Children.Add(CriarRotulo("Arredondamento do comprimento final (m, 0 = sem arredondamento)"));
                _txtArredondamento = new TextBox
                {
                    Text = padrao.ArredondamentoM.ToString("0.##", CultureInfo.InvariantCulture).Replace(".", ","),
                    Height = 30,
                    Padding = new Thickness(6, 4, 6, 4),
                    Background = BelravelBrush(51, 65, 85),
                    Foreground = Brushes.White,
                    BorderBrush = _border
                };
                stack.Children.Add(_txtArredondamento);

                var botoes = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 18, 0, 0)
                };

                var btnGerar = new Button
                {
                    Content = "Gerar Tabelas",
                    MinWidth = 130,
                    Height = 34,
                    IsDefault = true,
                    Foreground = Brushes.White,
                    Background = BelravelBrush(37, 99, 235),
                    BorderBrush = _border
                };
                // Builds the options from the current controls: the selected combo item goes
                // through NormalizarQdc, and the parsed rounding is clamped with Math.Max so a
                // result such as -1 becomes 0.
                btnGerar.Click += delegate
                {
                    _opcoes = new TabelaFiacaoOpcoes
                    {
                        QdcSelecionado = NormalizarQdc(_comboQdc.SelectedItem as string),
                        ArredondamentoM = System.Math.Max(0.0, ParseDoubleUi(_txtArredondamento.Text, padrao.ArredondamentoM))
                    };
                    // Setting DialogResult on a window opened with ShowDialog closes it and makes
                    // ShowDialog return true.
                    DialogResult = true;
                };
                botoes.Children.Add(btnGerar);

                // IsCancel lets Esc or a click close the dialog with a false result without
                // assigning _opcoes.
                var btnCancelar = new Button
                {
                    Content = "Cancelar",
                    MinWidth = 110,
                    Height = 34,
                    IsCancel = true,
                    Margin = new Thickness(8, 0, 0, 0),
                    Foreground = Brushes.White,
                    Background = BelravelBrush(71, 85, 105),
                    BorderBrush = _border
                };
                botoes.Children.Add(btnCancelar);

                stack.Children.Add(botoes);
                Content = stack;
            }

            /// <summary>
            /// Gray caption with a small bottom margin, placed above each input.
            /// </summary>
            private static TextBlock CriarRotulo(string texto)
            {
                return new TextBlock
                {
                    Text = texto,
                    Foreground = BelravelBrush(203, 213, 225),
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 4)
                };
            }
        }
    }
}
