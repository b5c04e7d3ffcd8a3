/*
 * Shows a topmost progress window for the circuit check on its own STA background thread, which
 * runs a separate dispatcher loop so the window keeps animating while the calling thread is busy.
 * Abrir starts that thread and waits up to 1.5 s for the window to appear, then returns the window
 * or null. A shared lock and flag stop a window that is created late from being shown after the
 * caller has given up. Atualizar and FecharSeguro pass their work to the window's dispatcher from
 * any thread, and closing the window ends that dispatcher loop and its thread. Most steps catch
 * and ignore exceptions.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace EvviLin.Commands
{
    
    /// <summary>
    /// The constructor is private, so Abrir is the only way to get an instance, and each instance
    /// lives on a thread of its own.
    /// </summary>
    internal sealed class BelravelCheckCircuitacaoLoadingWindow : Window
    {
        private ProgressBar _barra;

        private TextBlock _percentual;

        private TextBlock _etapa;

        private TextBlock _detalhe;

        private TextBlock _animacao;

        private DispatcherTimer _animTimer;

        /// <summary>
        /// Tick counter for the spinner; AnimarIndicador turns it into a frame index with modulo.
        /// </summary>
        private int _animFrame;

        /// <summary>
        /// Builds the layout in code. It must run on the thread that will own the window, because
        /// WPF objects are bound to the dispatcher of the thread that created them.
        /// </summary>
        private BelravelCheckCircuitacaoLoadingWindow(string tituloPrincipal)
        {
            Title = "BELRAVEL Electric Tools - Check de Circuitação";
            Width = 610;
            Height = 285;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ShowInTaskbar = false;
            Topmost = true;
            Background = new SolidColorBrush(Color.FromRgb(15, 26, 45));

            var grid = new Grid { Margin = new Thickness(22) };
            // Auto rows hold content and the fixed-height rows are spacers, so content sits only
            // in rows 0, 2, 4, 6 and 8.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var titulo = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(tituloPrincipal) ? "Executando o BELRAVEL Check de Circuitação" : tituloPrincipal.Trim(),
                Foreground = Brushes.White,
                FontSize = 21,
                FontWeight = FontWeights.Bold
            };
            Grid.SetRow(titulo, 0);
            grid.Children.Add(titulo);

            _etapa = new TextBlock
            {
                Text = "Inicializando...",
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            };
            Grid.SetRow(_etapa, 2);
            grid.Children.Add(_etapa);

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
            grid.Children.Add(_barra);

            var linhaProgresso = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The fixed width keeps the spinner from shifting as the text grows from "0%" to
            // "100%".
            _percentual = new TextBlock
            {
                Text = "0%",
                Width = 68,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 200, 255)),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            linhaProgresso.Children.Add(_percentual);

            _animacao = new TextBlock
            {
                Text = "Carregando  ⠋",
                Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            linhaProgresso.Children.Add(_animacao);

            Grid.SetRow(linhaProgresso, 6);
            grid.Children.Add(linhaProgresso);

            _detalhe = new TextBlock
            {
                Text = "Preparando a leitura dos circuitos e dispositivos do modelo ativo.",
                Foreground = new SolidColorBrush(Color.FromRgb(215, 225, 238)),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(_detalhe, 8);
            grid.Children.Add(_detalhe);

            Content = grid;

            // A DispatcherTimer ticks on the dispatcher of the thread that created it, so
            // AnimarIndicador can set _animacao directly. At 120 ms per frame, the ten frames loop
            // every 1.2 s.
            _animTimer = new DispatcherTimer();
            _animTimer.Interval = TimeSpan.FromMilliseconds(120);
            _animTimer.Tick += (s, e) => AnimarIndicador();
            _animTimer.Start();
        }

        public static BelravelCheckCircuitacaoLoadingWindow Abrir(IntPtr ownerHandle, string tituloPrincipal = "Executando o BELRAVEL Check de Circuitação")
        {
            BelravelCheckCircuitacaoLoadingWindow janela = null;
            // Released once the window has been shown or creation has failed, so the caller does
            // not always wait the full timeout.
            var pronto = new ManualResetEvent(false);
            var sincronia = new object();
            // Read and written only under sincronia. Together with janela it decides whether a
            // late window is shown or dropped.
            bool abandonada = false;

            try
            {
                var thread = new Thread(() =>
                {
                    try
                    {
                        // Created inside the new thread so that the window belongs to this
                        // thread's dispatcher.
                        var criada = new BelravelCheckCircuitacaoLoadingWindow(tituloPrincipal);

                        try
                        {
                            // Gives the window a native owner handle. If setting it fails, the
                            // window is still shown, just without an owner.
                            if (ownerHandle != IntPtr.Zero)
                            {
                                new WindowInteropHelper(criada).Owner = ownerHandle;
                            }
                        }
                        catch
                        {
                        }

                        // Pairs with the lock at the end of Abrir. Either the window is shown and
                        // published before the caller checks, or the caller has already marked it
                        // abandoned and the thread exits without running a loop.
                        lock (sincronia)
                        {
                            // The caller stopped waiting, so the window is never shown.
                            if (abandonada)
                            {
                                return;
                            }

                            criada.Show();
                            janela = criada;
                        }

                        // Signals only after janela is set, so a caller that wakes early finds the
                        // window.
                        pronto.Set();
                        // Pumps messages until OnClosed asks the dispatcher to shut down, and then
                        // the thread ends.
                        Dispatcher.Run();
                    }
                    catch
                    {
                        try
                        {
                            pronto.Set();
                        }
                        catch
                        {
                        }
                    }
                })
                {
                    // A background thread does not keep the process alive if the window is never
                    // closed.
                    IsBackground = true
                };

                // WPF requires an STA thread, and the apartment must be set before Start.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                try
                {
                    // The result of the wait is ignored; the locked check below decides what is
                    // returned.
                    pronto.WaitOne(1500);
                }
                catch
                {
                }
            }
            catch
            {
                try
                {
                    pronto.Set();
                }
                catch
                {
                }
            }

            // If no window has been published by now, the thread is told not to show one. The
            // caller then gets null and must handle it.
            lock (sincronia)
            {
                if (janela == null)
                {
                    abandonada = true;
                }

                return janela;
            }
        }

        private void AnimarIndicador()
        {
            try
            {
                if (_animacao == null)
                {
                    return;
                }

                string[] quadros =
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
                // After int.MaxValue ticks the increment wraps to a negative value. Resetting it
                // keeps the modulo index non-negative.
                if (_animFrame < 0)
                {
                    _animFrame = 0;
                }

                // For example, frame 13 gives 13 % 10 = 3, which is the fourth frame.
                _animacao.Text = quadros[_animFrame % quadros.Length];
            }
            catch
            {
            }
        }

        public void Atualizar(double valor, string etapa, string detalhe)
        {
            try
            {
                // Clamps to 0–100, then rounds: -3 → 0, 140 → 100. Math.Round rounds half to even,
                // so 56.5 → 56 and 57.5 → 58.
                int percentual = (int)Math.Round(Math.Max(0, Math.Min(100, valor)));

                Action aplicar = () =>
                {
                    try
                    {
                        if (_barra != null)
                        {
                            _barra.Value = percentual;
                        }

                        if (_percentual != null)
                        {
                            _percentual.Text = percentual.ToString(CultureInfo.InvariantCulture) + "%";
                        }

                        if (_etapa != null)
                        {
                            // Null text clears the label instead of leaving the previous step
                            // visible.
                            _etapa.Text = etapa ?? string.Empty;
                        }

                        if (_detalhe != null)
                        {
                            _detalhe.Text = detalhe ?? string.Empty;
                        }
                    }
                    catch
                    {
                    }
                };

                // Runs directly on the window thread. From any other thread, BeginInvoke queues
                // the update without blocking the caller, and updates at the same priority apply
                // in the order they were queued.
                if (Dispatcher.CheckAccess())
                {
                    aplicar();
                }
                else
                {
                    Dispatcher.BeginInvoke(aplicar);
                }
            }
            catch
            {
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // Stops the spinner so that no tick runs against the closed window.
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
                // Shutdown at Background priority lets higher-priority queued work run first, then
                // ends the Dispatcher.Run started in Abrir, and the window's thread exits.
                Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            }
            catch
            {
            }

            base.OnClosed(e);
        }

        public void FecharSeguro()
        {
            try
            {
                // Any exception from Close is caught here, so a close attempt that fails (for
                // example, a second close) leaves the window as it was.
                Action fechar = () =>
                {
                    try
                    {
                        Close();
                    }
                    catch
                    {
                    }
                };

                // Off the window thread the close is only queued, so the window may still be open
                // when this method returns.
                if (Dispatcher.CheckAccess())
                {
                    fechar();
                }
                else
                {
                    Dispatcher.BeginInvoke(fechar);
                }
            }
            catch
            {
            }
        }
    }
}
