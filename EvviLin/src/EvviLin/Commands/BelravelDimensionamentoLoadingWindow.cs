/*
 * Shows a topmost progress window, built entirely in code, on its own STA thread with its own
 * dispatcher loop. Abrir starts that thread, waits briefly for the window to appear and returns
 * it, or null on failure or timeout. Atualizar and FecharSeguro can be called from any thread and
 * hand their work to the window's dispatcher. A timer cycles a text spinner while the window is
 * open. Closing stops the timer and shuts the dispatcher down, which lets the window's thread
 * finish.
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
    /// <summary>
    /// Janela simples de barra de progresso para o carregamento do dimensionamento elétrico.
    /// </summary>
    /// <remarks>
    /// Executa em thread STA própria e expõe métodos não invasivos de atualização/fechamento.
    /// </remarks>
    internal sealed class BelravelDimensionamentoLoadingWindow : Window
    {
        /// <summary>
        /// Progress controls are built once in the constructor; Atualizar rewrites the bar,
        /// percentage, stage and detail texts, while the timer only rewrites _animacao.
        /// </summary>
        private ProgressBar _barra;
        private TextBlock _percentual;
        private TextBlock _etapa;
        private TextBlock _detalhe;
        private TextBlock _animacao;

        /// <summary>
        /// The timer is created in the constructor, so it belongs to the dispatcher of the thread
        /// that builds the window and ticks only while that thread runs Dispatcher.Run; OnClosed
        /// stops it and clears the field.
        /// </summary>
        private DispatcherTimer _animTimer;
        /// <summary>
        /// This is a tick counter; only its remainder modulo the frame count chooses the text
        /// shown.
        /// </summary>
        private int _animFrame;

        private BelravelDimensionamentoLoadingWindow(string tituloPrincipal)
        {
            Title = "BELRAVEL Electric Tools - Dimensionamento";
            Width = 610;
            Height = 285;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ShowInTaskbar = false;
            Topmost = true;
            Background = new SolidColorBrush(Color.FromRgb(15, 26, 45));

            // Content sits in the auto-sized rows 0, 2, 4, 6 and 8, while the odd rows are fixed
            // gaps of 18, 12, 10 and 8 pixels.
            var root = new Grid { Margin = new Thickness(22) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // A null, empty or whitespace-only title falls back to the default text; any other
            // title is shown trimmed.
            var titulo = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(tituloPrincipal)
                    ? "Preparando o dimensionamento elétrico"
                    : tituloPrincipal.Trim(),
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

            // Row 6 holds the percentage and the spinner side by side; the fixed 68-pixel width of
            // the percentage keeps the spinner in place as the text grows from 0% to 100%.
            var rodape = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            _percentual = new TextBlock
            {
                Text = "0%",
                Width = 68,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 200, 255)),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            rodape.Children.Add(_percentual);

            _animacao = new TextBlock
            {
                Text = "Carregando  ⠋",
                Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            rodape.Children.Add(_animacao);
            Grid.SetRow(rodape, 6);
            root.Children.Add(rodape);

            _detalhe = new TextBlock
            {
                Text = "Organizando os dados necessários.",
                Foreground = new SolidColorBrush(Color.FromRgb(215, 225, 238)),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(_detalhe, 8);
            root.Children.Add(_detalhe);

            Content = root;

            // At 120 ms per tick, the ten frames complete a cycle every 1.2 seconds.
            _animTimer = new DispatcherTimer();
            _animTimer.Interval = TimeSpan.FromMilliseconds(120);
            _animTimer.Tick += (s, e) => AnimarIndicador();
            _animTimer.Start();
        }

        /// <summary>
        /// Abre a janela em uma thread STA separada mantendo a comunicação com o handle do Revit.
        /// </summary>
        /// <param name="ownerHandle">Handle da janela do Revit.</param>
        public static BelravelDimensionamentoLoadingWindow Abrir(
            IntPtr ownerHandle,
            string tituloPrincipal = "Preparando o dimensionamento elétrico")
        {
            // janela and desistiu are captured by the thread lambda and shared by both threads;
            // after the thread starts, every access to them happens under the sincronia lock.
            BelravelDimensionamentoLoadingWindow janela = null;
            // This event is signalled after the window is shown, or when the thread fails,
            // releasing the wait below.
            var pronto = new ManualResetEvent(false);
            var sincronia = new object();
            bool desistiu = false;

            try
            {
                var thread = new Thread(() =>
                {
                    try
                    {
                        var criada = new BelravelDimensionamentoLoadingWindow(tituloPrincipal);

                        try
                        {
                            // A zero handle leaves the window unowned; otherwise the owner is set
                            // before Show, and any failure here is ignored, so the window still
                            // appears without an owner.
                            if (ownerHandle != IntPtr.Zero)
                            {
                                var helper = new WindowInteropHelper(criada);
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
                            // Show and the assignment share the lock with the caller's final
                            // check, so either the caller receives a shown window or this thread
                            // sees desistiu and skips Show.
                            criada.Show();
                            janela = criada;
                        }

                        pronto.Set();
                        // This blocks the thread, pumping the window's messages and timer ticks,
                        // until OnClosed requests dispatcher shutdown.
                        Dispatcher.Run();
                    }
                    catch
                    {
                        // Releases the waiting caller when construction or Show throws; the caller
                        // then gets null.
                        try { pronto.Set(); } catch { }
                    }
                })
                {
                    // A background thread means an open window or running dispatcher does not keep
                    // the process alive.
                    IsBackground = true
                };

                // WPF windows require an STA thread, and the apartment state has to be set before
                // Start.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Waits at most 1.5 seconds; after a slow start this returns null and the window
                // is not shown.
                try { pronto.WaitOne(1500); } catch { }
            }
            catch
            {
                // If creating or starting the thread throws, janela stays null and the method
                // returns null.
                try { pronto.Set(); } catch { }
            }

            lock (sincronia)
            {
                // When no window arrived within the wait, the caller is marked as gone, so a
                // thread that finishes late never shows a window that no one holds.
                desistiu = janela == null;
                return janela;
            }
        }

        private void AnimarIndicador()
        {
            try
            {
                if (_animacao == null)
                    return;
                var frames = new[]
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
                // Incrementing first makes the first tick show the second frame, because the
                // constructor already displays the first; if the counter overflows to a negative
                // value it restarts at 0, keeping the index in range.
                _animFrame += 1;
                if (_animFrame < 0)
                    _animFrame = 0;
                _animacao.Text = frames[_animFrame % frames.Length];
            }
            catch
            {
            }
        }

        public void Atualizar(double valor, string etapa, string detalhe)
        {
            try
            {
                // The value is clamped to 0..100 and rounded on the calling thread, for example
                // 150 gives 100, -3 gives 0 and 42.6 gives 43; Math.Round rounds halves to even by
                // default, so 42.5 gives 42.
                int percentual = (int)Math.Round(Math.Max(0, Math.Min(100, valor)));

                Action action = () =>
                {
                    try
                    {
                        if (_barra != null)
                            _barra.Value = percentual;
                        if (_percentual != null)
                            _percentual.Text = percentual.ToString(CultureInfo.InvariantCulture) + "%";
                        // Null stage or detail text clears the label rather than keeping the
                        // previous value.
                        if (_etapa != null)
                            _etapa.Text = etapa ?? string.Empty;
                        if (_detalhe != null)
                            _detalhe.Text = detalhe ?? string.Empty;
                    }
                    catch
                    {
                    }
                };

                // On the window's own thread the update runs inline; from any other thread it is
                // queued asynchronously, so the caller never waits on the window's thread.
                if (Dispatcher.CheckAccess())
                    action();
                else
                    Dispatcher.BeginInvoke(action);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Closing stops the spinner and ends the dispatcher loop started in Abrir, with each step
        /// guarded so that a failure in one still lets the next run.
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
                // Shutdown at Background priority lets pending higher-priority work finish first;
                // Dispatcher.Run then returns and the window's thread ends.
                Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            }
            catch
            {
            }

            base.OnClosed(e);
        }

        /// <summary>
        /// This can be called from any thread: the close is posted to the window's dispatcher when
        /// needed, which then runs OnClosed and ends the window's thread; errors are swallowed, so
        /// the caller is never interrupted.
        /// </summary>
        public void FecharSeguro()
        {
            try
            {
                Action action = () =>
                {
                    try { Close(); } catch { }
                };

                if (Dispatcher.CheckAccess())
                    action();
                else
                    Dispatcher.BeginInvoke(action);
            }
            catch
            {
            }
        }
    }
}
