/*
 * Shows a small WPF progress window for the infrastructure check on its own STA thread and lets
 * other threads drive it. Abrir starts that thread, builds the window there, optionally parents it
 * to a native handle and waits up to 1.5 s for it to appear. The caller and the thread share a
 * lock and a flag so that a window finished too late is never shown. Atualizar and FecharSeguro
 * send their work to the window's dispatcher, while a DispatcherTimer cycles a text spinner, and
 * closing stops the timer and ends the thread's message loop.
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
    /// Janela de acompanhamento do Check de Infraestrutura.
    /// Window simples com barra de progresso determinada (0–100%), em WPF:
    /// Abre em um thread STA separado, então o diálogo funciona mesmo no
    /// thread principal do Revit — que não é STA por padrão. A janela segue
    /// sendo filha do Revit via WindowInteropHelper.Owner, para não ficar
    /// atrás dele.
    /// </summary>
    internal sealed class BelravelCheckInfraLoadingWindow : Window
    {
        /// <summary>
        /// These controls are built once in the constructor and afterwards are written only on the
        /// window's own thread, by Atualizar's action and by the timer tick.
        /// </summary>
        private ProgressBar _barra;
        private TextBlock   _percentual;
        private TextBlock   _etapa;
        private TextBlock   _detalhe;
        private TextBlock   _animacao;

        // Indicador visual de "em execução": a ProgressBar é determinada
        // (0–100%), então um DispatcherTimer alterna os quadros de um spinner
        // ao lado do percentual.
        private DispatcherTimer _animTimer;
        private int             _animFrame;

        /// <summary>
        /// This constructor must run on the thread that will own the window, because the controls
        /// and the DispatcherTimer bind to the dispatcher of the creating thread; Abrir calls it on
        /// its STA thread.
        /// </summary>
        private BelravelCheckInfraLoadingWindow(string tituloPrincipal)
        {
            Title                 = "BELRAVEL Electric Tools - Check de Infraestrutura";
            Width                 = 610;
            Height                = 285;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode            = ResizeMode.NoResize;
            WindowStyle           = WindowStyle.SingleBorderWindow;
            ShowInTaskbar         = false;
            Topmost               = true;
            Background            = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 26, 45));

            // Content rows sit at indexes 0, 2, 4, 6 and 8 and size to their content, while the
            // fixed rows between them only add vertical gaps of 18, 12, 10 and 8 pixels.
            var grid = new Grid { Margin = new Thickness(22) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // A null, empty or blank title, including one passed explicitly to Abrir, falls back
            // to the default text; otherwise surrounding spaces are dropped.
            string titulo = string.IsNullOrWhiteSpace(tituloPrincipal)
                ? "Executando o Check de Infraestrutura"
                : tituloPrincipal.Trim();

            var tituloText = new TextBlock
            {
                Text = titulo,
                Foreground = Brushes.White,
                FontSize = 21,
                FontWeight = FontWeights.Bold
            };
            Grid.SetRow(tituloText, 0);
            grid.Children.Add(tituloText);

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
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 190, 220))
            };
            Grid.SetRow(_barra, 4);
            grid.Children.Add(_barra);

            // Linha do percentual + indicador animado.
            var infoPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The fixed width keeps the spinner from shifting sideways as the text grows from "0%"
            // to "100%".
            _percentual = new TextBlock
            {
                Text = "0%",
                Width = 68,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 255)),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            infoPanel.Children.Add(_percentual);

            _animacao = new TextBlock
            {
                Text = "Carregando  ⠋",
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248)),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            infoPanel.Children.Add(_animacao);

            Grid.SetRow(infoPanel, 6);
            grid.Children.Add(infoPanel);

            _detalhe = new TextBlock
            {
                Text = "Preparando a análise da infraestrutura elétrica.",
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(215, 225, 238)),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(_detalhe, 8);
            grid.Children.Add(_detalhe);
            Content = grid;

            // Inicia o indicador animado.
            _animTimer = new DispatcherTimer();
            _animTimer.Interval = TimeSpan.FromMilliseconds(120);
            _animTimer.Tick += (_, __) => { AnimarIndicador(); };
            _animTimer.Start();
        }

        /// <summary>
        /// Avança o quadro do spinner a cada tick do DispatcherTimer.
        /// Silencia qualquer exceção.
        /// </summary>
        private void AnimarIndicador()
        {
            try
            {
                if (_animacao == null) return;
                var frames = new[]
                {
                    "Carregando  ⠋", "Carregando  ⠙", "Carregando  ⠹",
                    "Carregando  ⠸", "Carregando  ⠼", "Carregando  ⠴",
                    "Carregando  ⠦", "Carregando  ⠧", "Carregando  ⠇",
                    "Carregando  ⠏"
                };
                _animFrame++;
                // This guards against the counter wrapping to a negative value after int overflow,
                // which would give a negative index.
                if (_animFrame < 0) _animFrame = 0;
                // For example, after the 13th tick the counter is 13, and 13 % 10 selects the
                // fourth frame.
                _animacao.Text = frames[_animFrame % frames.Length];
            }
            catch { /* silencia erros do timer */ }
        }

        /// <summary>
        /// Abre o diálogo em um thread STA dedicado. O ownerHandle é opcional
        /// (pode passar IntPtr.Zero).
        /// </summary>
        /// <param name="tituloPrincipal">
        /// Título grande da janela. Opcional — se não informado (ou branco),
        /// usa "Executando o Check de Infraestrutura".
        /// </param>
        public static BelravelCheckInfraLoadingWindow? Abrir(
            IntPtr ownerHandle,
            string tituloPrincipal = "Executando o Check de Infraestrutura")
        {
            // janela and desistiu are shared with the worker thread and are only read or written
            // under the sincronia lock; pronto tells the caller that the thread has finished
            // trying.
            BelravelCheckInfraLoadingWindow? janela = null;
            var pronto = new ManualResetEvent(false);
            var sincronia = new object();
            bool desistiu = false;

            try
            {
                var thread = new Thread(() =>
                {
                    try
                    {
                        var criada = new BelravelCheckInfraLoadingWindow(tituloPrincipal);

                        try
                        {
                            // Setting Owner keeps the window above the given native window; a
                            // failure here is ignored and the window is shown without an owner.
                            if (ownerHandle != IntPtr.Zero)
                                new WindowInteropHelper(criada).Owner = ownerHandle;
                        }
                        catch { }

                        lock (sincronia)
                        {
                            // The caller stopped waiting, so the window is never shown.
                            if (desistiu) return;
                            criada.Show();
                            janela = criada;
                        }

                        // The signal is sent only after janela is set; the thread then stays alive
                        // pumping messages until OnClosed shuts the dispatcher down.
                        pronto.Set();
                        Dispatcher.Run();
                    }
                    catch
                    {
                        // Any failure while building or showing the window still releases the
                        // caller at once instead of letting it wait out the full timeout, and
                        // janela stays null.
                        try { pronto.Set(); } catch { }
                    }
                });

                // The thread is marked as background so it cannot keep the process alive, and it
                // uses STA because WPF windows require it.
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                // Waits at most 1.5 s; after a timeout the method returns null and the window is
                // not shown.
                try { pronto.WaitOne(1500); } catch { }
            }
            catch
            {
                // This is reached when creating or starting the thread throws; janela is still
                // null, so the method returns null.
                try { pronto.Set(); } catch { }
            }

            lock (sincronia)
            {
                // Setting desistiu when no window exists yet makes a worker that reaches its lock
                // later return without calling Show, so no window appears that the caller holds no
                // reference to.
                desistiu = janela == null;
                return janela;
            }
        }

    /// <summary>
    /// This can be called from any thread; the value is clamped to 0–100 and rounded, and the
    /// controls are updated on the window's thread.
    /// </summary>
    public void Atualizar(double valor, string etapa, string detalhe)
        {
            int percentual;

            try
            {
                // For example, 142 becomes 100, -3 becomes 0, and 57.5 rounds to 58, since
                // Math.Round by default rounds halves to the even neighbour.
                percentual = (int)System.Math.Round(Math.Max(0, Math.Min(100, valor)));

                Action acao = () =>
                {
                    try
                    {
                        if (_barra != null) _barra.Value = percentual;
                        if (_percentual != null) _percentual.Text = percentual.ToString(CultureInfo.InvariantCulture) + "%";
                        if (_etapa != null) _etapa.Text = etapa ?? string.Empty;
                        if (_detalhe != null) _detalhe.Text = detalhe ?? string.Empty;
                    }
                    catch { }
                };

                // From the window's own thread the update runs at once; from any other thread it
                // is queued with BeginInvoke, so the caller does not wait for the UI.
                if (Dispatcher.CheckAccess())
                    acao();
                else
                    Dispatcher.BeginInvoke(acao);
            }
            catch { }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Para o timer do indicador animado antes de qualquer coisa.
            try
            {
                if (_animTimer != null)
                {
                    _animTimer.Stop();
                    _animTimer = null;
                }
            }
            catch { }

            // Background priority lets work that is already queued run before the dispatcher
            // stops, after which Dispatcher.Run in Abrir returns and the worker thread ends.
            try { Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background); } catch { }
            base.OnClosed(e);
        }

        /// <summary>
        /// Closes the window from any thread by running Close on the window's dispatcher; OnClosed
        /// then stops the timer and the message loop.
        /// </summary>
        public void FecharSeguro()
        {
            try
            {
                Action acao = () =>
                {
                    try { Close(); } catch { }
                };

                if (Dispatcher.CheckAccess())
                    acao();
                else
                    Dispatcher.BeginInvoke(acao);
            }
            catch { }
        }
    }
}
