/*
 * Shows a WPF progress window on its own STA thread with its own dispatcher loop, so it keeps
 * repainting and animating while the calling thread stays busy. Abrir starts that thread, builds
 * and shows the window there, and waits up to 1.5 seconds for it to appear. Atualizar and
 * FecharSeguro can be called from any thread and pass their work to the window's dispatcher.
 * Closing the window stops the spinner timer and shuts that dispatcher down, which ends the
 * thread's message loop. Most failures are caught and ignored, so callers rarely see exceptions
 * from these methods.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace EvviLin.Commands
{
    internal sealed class BelravelCheckLoadingWindow : Window
    {
        private ProgressBar _barra;
        private TextBlock _percentual;
        private TextBlock _etapa;
        private TextBlock _detalhe;
        private TextBlock _animacao;
        private DispatcherTimer _animTimer;
        /// <summary>
        /// Counts timer ticks. AnimarIndicador takes it modulo the frame count to pick the spinner
        /// text.
        /// </summary>
        private int _animFrame;

        /// <summary>
        /// Must run on the thread that will own the window, because WPF objects can only be used
        /// from the thread that created them. The nine rows alternate auto-sized content rows (0,
        /// 2, 4, 6, 8) with fixed spacer rows of 18, 12, 10 and 8.
        /// </summary>
        private BelravelCheckLoadingWindow(string tituloPrincipal)
        {
            Title = "BELRAVEL Electric Tools - Check Elétrico";
            Width = 610;
            Height = 285;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ShowInTaskbar = false;
            Topmost = true;

            Background = new SolidColorBrush(Color.FromRgb(15, 26, 45));

            var root = new Grid();
            root.Margin = new Thickness(22);
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // A null or whitespace title falls back to the default text. Any other title is
            // trimmed.
            var titulo = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(tituloPrincipal) ? "Executando o BELRAVEL Check Elétrico" : tituloPrincipal.Trim(),
                Foreground = Brushes.White,
                FontSize = 21,
                FontWeight = FontWeights.Bold
            };
            Grid.SetRow(titulo, 0);
            root.Children.Add(titulo);

            _etapa = new TextBlock
            {
                Text = "Inicializando...",
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            };
            Grid.SetRow(_etapa, 2);
            root.Children.Add(_etapa);

            _barra = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 22,
                Value = 0,
                Background = Brushes.WhiteSmoke,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 190, 220))
            };
            Grid.SetRow(_barra, 4);
            root.Children.Add(_barra);

            var linhaIndicador = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            _percentual = new TextBlock
            {
                Text = "0%",
                Width = 68,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 200, 255)),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            linhaIndicador.Children.Add(_percentual);

            _animacao = new TextBlock
            {
                Text = "Carregando  ⠋",
                Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            linhaIndicador.Children.Add(_animacao);

            Grid.SetRow(linhaIndicador, 6);
            root.Children.Add(linhaIndicador);

            _detalhe = new TextBlock
            {
                Text = "Preparando a leitura técnica do modelo ativo.",
                Foreground = new SolidColorBrush(Color.FromRgb(215, 225, 238)),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(_detalhe, 8);
            root.Children.Add(_detalhe);

            Content = root;

            // The timer ticks on the dispatcher of the creating thread, which is the window's
            // thread, so AnimarIndicador can set _animacao directly without marshaling.
            _animTimer = new DispatcherTimer();
            _animTimer.Interval = TimeSpan.FromMilliseconds(120);
            _animTimer.Tick += (s, e) => AnimarIndicador();
            _animTimer.Start();
        }

        /// <summary>
        /// Returns the window, or null when the caller gave up after the timeout. The returned
        /// object belongs to another thread, so callers should use only Atualizar and FecharSeguro
        /// on it. An owner handle of zero leaves the window unowned.
        /// </summary>
        public static BelravelCheckLoadingWindow Abrir(
            IntPtr ownerHandle,
            string tituloPrincipal = "Executando o BELRAVEL Check Elétrico")
        {
            BelravelCheckLoadingWindow janela = null;
            // pronto is set once the window is shown or the thread fails. sincronia makes the show
            // step and the caller's give-up decision exclusive, so they cannot overlap.
            var pronto = new ManualResetEvent(false);
            var sincronia = new object();
            bool desistiu = false;

            try
            {
                var thread = new Thread(() =>
                {
                    try
                    {
                        janela = new BelravelCheckLoadingWindow(tituloPrincipal);

                        try
                        {
                            // Setting a Win32 owner before Show makes the window stay above the
                            // owner and minimize with it. If this step fails, the window is still
                            // shown without an owner.
                            if (ownerHandle != IntPtr.Zero)
                            {
                                var helper = new WindowInteropHelper(janela);
                                helper.Owner = ownerHandle;
                            }
                        }
                        catch
                        {
                        }

                        lock (sincronia)
                        {
                            // The caller stopped waiting, so the window is never shown.
                            if (desistiu) return;
                            janela.Show();
                            pronto.Set();
                        }
                        // Blocks and processes messages until the dispatcher shuts down, which
                        // happens in OnClosed.
                        Dispatcher.Run();
                    }
                    catch
                    {
                        // Signals on failure so the caller stops waiting at once instead of at the
                        // timeout. janela may already be assigned at this point.
                        try { pronto.Set(); } catch { }
                    }
                });

                // A background thread does not keep the process alive on exit. WPF requires an STA
                // thread.
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                try
                {
                    // Waits up to 1500 ms for the window to be shown.
                    if (!pronto.WaitOne(1500))
                    {
                        lock (sincronia)
                        {
                            // Rechecks under the lock because the thread may have shown the window
                            // between the timed wait and taking the lock. For example, if the
                            // window is shown at 1600 ms before the lock is taken, pronto is set,
                            // desistiu stays false, and the window is returned. If the lock is
                            // taken first, the thread later sees desistiu and exits without
                            // showing the window.
                            if (!pronto.WaitOne(0)) desistiu = true;
                        }
                    }
                }
                catch
                {
                }
            }
            catch
            {
                try { pronto.Set(); } catch { }
            }

            // A null return is also possible without a timeout, if the thread failed before the
            // constructor finished.
            return desistiu ? null : janela;
        }

        private void AnimarIndicador()
        {
            try
            {
                if (_animacao == null) return;

                // The ten frames are cycled in order, one per 120 ms tick.
                string[] frames = new[]
                {
                    "Carregando  ⠋",
                    "Carregando  ⠙",
                    "Carregando  ⠹",
                    "Carregando  ⠸",
                    "Carregando  ⠼",
                    "Carregando  ⠴",
                    "Carregando  ⠦",
                    "Carregando  ⠧",
                    "Carregando  ⠇",
                    "Carregando  ⠏"
                };

                _animFrame++;
                // Resets the counter if the increment wraps past int.MaxValue to a negative value,
                // since a negative remainder would be an invalid array index.
                if (_animFrame < 0) _animFrame = 0;

                _animacao.Text = frames[_animFrame % frames.Length];
            }
            catch { }
        }

        public void Atualizar(double valor, string etapa, string detalhe)
        {
            try
            {
                // Clamps the value to 0–100, then rounds it. For example, 150 becomes 100, -5
                // becomes 0, and 42.6 becomes 43. The int is computed here, before marshaling, so
                // the closure captures the final value.
                int percentual = (int)Math.Round(Math.Max(0, Math.Min(100, valor)));

                Action acao = () =>
                {
                    try
                    {
                        if (_barra != null)
                            _barra.Value = percentual;

                        if (_percentual != null)
                            _percentual.Text = percentual.ToString(CultureInfo.InvariantCulture) + "%";

                        // A null stage or detail text clears that line instead of leaving the old
                        // text.
                        if (_etapa != null)
                            _etapa.Text = etapa ?? string.Empty;

                        if (_detalhe != null)
                            _detalhe.Text = detalhe ?? string.Empty;
                    }
                    catch
                    {
                    }
                };

                // Runs the update inline on the window thread. From any other thread it is queued
                // without blocking the caller, and queued updates apply in the order they were
                // sent.
                if (Dispatcher.CheckAccess())
                    acao();
                else
                    Dispatcher.BeginInvoke(acao);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops the spinner so it cannot tick after close, then queues a dispatcher shutdown at
        /// Background priority. Pending higher-priority work runs first, then Dispatcher.Run
        /// returns and the window thread ends.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                if (_animTimer != null)
                {
                    _animTimer.Stop();
                    _animTimer = null;
                }
            }
            catch
            {
            }

            try
            {
                Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            }
            catch
            {
            }

            base.OnClosed(e);
        }

        /// <summary>
        /// Closes the window from any thread. When called from another thread the close is only
        /// queued, so the window may still be open when this returns.
        /// </summary>
        public void FecharSeguro()
        {
            try
            {
                Action close = () =>
                {
                    try { Close(); } catch { }
                };

                if (Dispatcher.CheckAccess())
                    close();
                else
                    Dispatcher.BeginInvoke(close);
            }
            catch
            {
            }
        }
    }
}
