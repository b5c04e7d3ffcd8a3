/*
 * Builds a fixed-size, always-on-top WPF progress window in code, with a title, the current step,
 * a 0 to 100 progress bar, a percentage beside a spinner, and a wrapping detail line. A
 * DispatcherTimer created on the window's thread advances the spinner every 120 ms until the
 * window closes. BelravelUpdate sets the bar, percentage and texts together. It runs directly when
 * called on the window thread and is queued to the window's Dispatcher from any other thread.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdDiagramaPainel : IExternalCommand
    {
        /// <summary>
        /// Janela de progresso do Gerar BELRAVEL; vive na sua própria thread STA (ver
        /// BelravelUnifilarProgressStart), por isso toda atualização passa pelo seu Dispatcher.
        /// </summary>
        private sealed partial class BelravelUnifilarProgressWindow
        {
            /// <summary>
            /// The timer cycles through these ten frames in order, and the first one is shown
            /// before the first tick.
            /// </summary>
            private static readonly string[] BelravelFramesAnimacao =
            {
                "Carregando  ⠋", "Carregando  ⠙", "Carregando  ⠹", "Carregando  ⠸", "Carregando  ⠼",
                "Carregando  ⠴", "Carregando  ⠦", "Carregando  ⠧", "Carregando  ⠇", "Carregando  ⠏"
            };

            public BelravelUnifilarProgressWindow()
            {
                Title = "BELRAVEL Electric Tools - Diagrama Unifilar";
                Width = 620;
                Height = 255;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ResizeMode = ResizeMode.NoResize;
                // Topmost and no taskbar entry keep the window above ordinary windows without
                // adding a separate taskbar item.
                Topmost = true;
                ShowInTaskbar = false;
                Background = new SolidColorBrush(Color.FromRgb(15, 23, 42));

                StackPanel stack = new StackPanel { Margin = new Thickness(22) };
                stack.Children.Add(new TextBlock
                {
                    Text = "Gerando diagrama unifilar",
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    Margin = new Thickness(0, 0, 0, 12)
                });

                _txtEtapa = new TextBlock
                {
                    Text = "Preparando...",
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                stack.Children.Add(_txtEtapa);

                // The bar range matches the percentages passed to BelravelUpdate.
                _bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 20, Margin = new Thickness(0, 2, 0, 10) };
                stack.Children.Add(_bar);

                StackPanel linha = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
                // The fixed width keeps the spinner from shifting as the text grows from 0% to
                // 100%.
                _txtPercentual = new TextBlock
                {
                    Text = "0%",
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(186, 230, 253)),
                    Width = 58
                };
                _txtAnimacao = new TextBlock
                {
                    Text = BelravelFramesAnimacao[0],
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248))
                };
                linha.Children.Add(_txtPercentual);
                linha.Children.Add(_txtAnimacao);
                stack.Children.Add(linha);

                // MinHeight reserves space so the layout does not shift when the detail text
                // appears or is cleared.
                _txtDetalhe = new TextBlock
                {
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                    TextWrapping = TextWrapping.Wrap,
                    MinHeight = 42
                };
                stack.Children.Add(_txtDetalhe);

                Content = stack;

                // The timer belongs to the dispatcher of the thread running the constructor, so
                // each tick updates _txtAnimacao on that same thread.
                _animTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
                _animTimer.Tick += delegate
                {
                    // The modulo wraps the index, so after frame 9 the next tick shows frame 0.
                    _animFrame = (_animFrame + 1) % BelravelFramesAnimacao.Length;
                    _txtAnimacao.Text = BelravelFramesAnimacao[_animFrame];
                };
                _animTimer.Start();
                // Stopping on Closed ends the ticks once the window is gone, and any failure while
                // stopping is ignored.
                Closed += delegate { try { _animTimer.Stop(); } catch { } };
            }

            /// <summary>
            /// The percentage text shows the number as passed, while WPF coerces the bar value into
            /// 0 to 100, so 120 gives a full bar with the text 120%. A null step or detail shows
            /// empty text.
            /// </summary>
            public void BelravelUpdate(int percentual, string etapa, string detalhe)
            {
                Action atualizar = delegate
                {
                    // Exceptions while setting the controls are discarded inside the delegate.
                    try
                    {
                        _bar.Value = percentual;
                        _txtPercentual.Text = percentual.ToString(CultureInfo.InvariantCulture) + "%";
                        _txtEtapa.Text = etapa ?? string.Empty;
                        _txtDetalhe.Text = detalhe ?? string.Empty;
                    }
                    catch
                    {
                    }
                };

                // Chamado da thread do Revit: enfileira sem esperar a janela.
                if (Dispatcher.CheckAccess())
                    atualizar();
                else
                    Dispatcher.BeginInvoke(atualizar);
            }
        }
    }
}
