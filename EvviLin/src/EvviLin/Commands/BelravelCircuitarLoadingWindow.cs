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
    /// Janela visual de progresso da circuitação elétrica.
    ///
    /// Esta janela não calcula, não consulta cache e não monta circuitos.
    /// Ela apenas mostra uma barra profissional enquanto o comando existente
    /// continua executando a circuitação normal no thread principal do Revit.
    /// </summary>
    internal sealed class BelravelCircuitarLoadingWindow : Window
    {
        private readonly ProgressBar _barra;
        private readonly TextBlock _percentual;
        private readonly TextBlock _etapa;
        private readonly TextBlock _detalhe;
        private readonly TextBlock _animacao;

        private DispatcherTimer _animTimer;
        private int _animFrame;

        private BelravelCircuitarLoadingWindow()
        {
            Title = "BELRAVEL Electric Tools - Circuitar Ambiente";
            Width = 610;
            Height = 285;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ShowInTaskbar = false;
            // Kept on top and out of the taskbar so it stays visible over the application while
            // the command runs.
            Topmost = true;
            Background = new SolidColorBrush(Color.FromRgb(15, 26, 45));

            Grid root = new Grid();
            root.Margin = new Thickness(22);
            // Even rows hold the content: title, step, bar, status line and detail. Odd rows are
            // fixed spacers of 18, 12, 10 and 8 px.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock titulo = new TextBlock();
            titulo.Text = "Preparando a circuitação elétrica";
            titulo.Foreground = Brushes.White;
            titulo.FontSize = 21;
            titulo.FontWeight = FontWeights.Bold;
            Grid.SetRow(titulo, 0);
            root.Children.Add(titulo);

            _etapa = new TextBlock();
            _etapa.Text = "Inicializando...";
            _etapa.Foreground = Brushes.White;
            _etapa.FontSize = 14;
            _etapa.FontWeight = FontWeights.SemiBold;
            Grid.SetRow(_etapa, 2);
            root.Children.Add(_etapa);

            _barra = new ProgressBar();
            _barra.Minimum = 0;
            _barra.Maximum = 100;
            _barra.Height = 22;
            _barra.Value = 0;
            _barra.Background = Brushes.WhiteSmoke;
            _barra.Foreground = new SolidColorBrush(Color.FromRgb(0, 190, 220));
            Grid.SetRow(_barra, 4);
            root.Children.Add(_barra);

            StackPanel statusLinha = new StackPanel();
            statusLinha.Orientation = Orientation.Horizontal;
            statusLinha.VerticalAlignment = VerticalAlignment.Center;

            _percentual = new TextBlock();
            _percentual.Text = "0%";
            // A fixed width stops the spinner from shifting when the text grows from "0%" to
            // "100%".
            _percentual.Width = 68;
            _percentual.Foreground = new SolidColorBrush(Color.FromRgb(0, 200, 255));
            _percentual.FontSize = 16;
            _percentual.FontWeight = FontWeights.Bold;
            _percentual.VerticalAlignment = VerticalAlignment.Center;
            statusLinha.Children.Add(_percentual);

            _animacao = new TextBlock();
            _animacao.Text = "Carregando  ⠋";
            _animacao.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            _animacao.FontSize = 14;
            _animacao.FontWeight = FontWeights.Bold;
            _animacao.VerticalAlignment = VerticalAlignment.Center;
            _animacao.Margin = new Thickness(6, 0, 0, 0);
            statusLinha.Children.Add(_animacao);

            Grid.SetRow(statusLinha, 6);
            root.Children.Add(statusLinha);

            _detalhe = new TextBlock();
            _detalhe.Text = "Organizando os dados necessários.";
            _detalhe.Foreground = new SolidColorBrush(Color.FromRgb(215, 225, 238));
            _detalhe.FontSize = 13;
            _detalhe.TextWrapping = TextWrapping.Wrap;
            Grid.SetRow(_detalhe, 8);
            root.Children.Add(_detalhe);

            Content = root;

            // Timer leve para informar ao usuário que o processo continua vivo.
            _animTimer = new DispatcherTimer();
            // Created on the window thread, so ticks run there without needing Dispatcher calls.
            _animTimer.Interval = TimeSpan.FromMilliseconds(120);
            _animTimer.Tick += delegate { AnimarIndicador(); };
            _animTimer.Start();
        }

        /// <summary>
        /// Abre a janela em um STA próprio.
        ///
        /// Quando há um handle válido, a janela recebe Owner = Revit
        /// para aparecer junto com o aplicativo e não virar uma janela solta.
        /// </summary>
        public static BelravelCircuitarLoadingWindow Abrir(IntPtr ownerHandle)
        {
            BelravelCircuitarLoadingWindow janela = null;
            // Signaled once the window is shown, or on any failure, so the caller never waits
            // longer than necessary.
            ManualResetEvent pronto = new ManualResetEvent(false);
            object sincronia = new object();
            bool desistiu = false;

            try
            {
                // WPF windows belong to the thread that creates them, so the window, its timer and
                // its dispatcher all live on this thread. Every later call from another thread
                // must go through this window's Dispatcher.
                Thread thread = new Thread(delegate()
                {
                    try
                    {
                        BelravelCircuitarLoadingWindow criada = new BelravelCircuitarLoadingWindow();

                        try
                        {
                            if (ownerHandle != IntPtr.Zero)
                            {
                                // Setting the native owner ties this window to the owner across
                                // threads, since the WPF Owner property cannot take a window from
                                // another thread.
                                new WindowInteropHelper(criada).Owner = ownerHandle;
                            }
                        }
                        catch
                        {
                            // Não impedimos a abertura da janela por causa do owner.
                        }

                        lock (sincronia)
                        {
                            // The caller stopped waiting, so the window is never shown.
                            if (desistiu) return;
                            criada.Show();
                            janela = criada;
                        }

                        pronto.Set();

                        // Dispatcher.Run mantém esta janela viva somente neste thread.
                        // O comando principal continua no thread normal do Revit.
                        Dispatcher.Run();
                    }
                    catch
                    {
                        // Releasing the caller here means a failed construction returns null at
                        // once instead of waiting out the full timeout.
                        try { pronto.Set(); }
                        catch { }
                    }
                });

                // A background thread does not keep the process alive if the window is never
                // closed.
                thread.IsBackground = true;
                // WPF requires an STA thread. This must be set before Start, or it throws.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                // Waits at most 1.5 s. On timeout or failure the result can be null, so callers
                // must check before calling Atualizar or FecharSeguro.
                try { pronto.WaitOne(1500); }
                catch { }
            }
            catch
            {
                try { pronto.Set(); }
                catch { }
            }

            // Read after the wait, because the field is assigned on the other thread. Without a
            // window by now, the thread no longer shows one.
            lock (sincronia)
            {
                desistiu = janela == null;
                return janela;
            }
        }

        private void AnimarIndicador()
        {
            try
            {
                if (_animacao == null) return;

                string[] frames = new string[]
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

                // Incrementing for a long time eventually wraps past int.MaxValue to a negative
                // number. The reset keeps the modulo index non-negative.
                _animFrame++;

                if (_animFrame < 0)
                {
                    _animFrame = 0;
                }

                // With 10 frames at 120 ms, one full spin takes 1.2 s.
                _animacao.Text = frames[_animFrame % frames.Length];
            }
            catch
            {
                // Animação não pode interromper a circuitação.
            }
        }

        /// <summary>
        /// Atualiza a barra. A chamada pode vir do thread do comando e/ou eventos do Revit.
        /// Por isso toda alteração de UI passa pelo Dispatcher desta janela.
        /// </summary>
        public void Atualizar(double valor, string etapa, string detalhe)
        {
            try
            {
                // Clamped to 0..100 and rounded. For example, 47.6 gives 48, 130 gives 100, and -5
                // gives 0. It is computed before queuing, so the delegate captures a fixed value.
                int percentual = (int)Math.Round(Math.Max(0, Math.Min(100, valor)));

                Action acao = delegate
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
                            // A null step or detail clears the line instead of failing.
                            _etapa.Text = etapa ?? string.Empty;
                        }

                        if (_detalhe != null)
                        {
                            _detalhe.Text = detalhe ?? string.Empty;
                        }
                    }
                    catch
                    {
                        // Problemas visuais não devem cancelar a circuitação.
                    }
                };

                // On the window thread the update runs at once. From any other thread it is queued
                // without blocking the caller, and queued updates run in call order.
                if (Dispatcher.CheckAccess())
                {
                    acao();
                }
                else
                {
                    // Fire-and-forget. Errors inside the delegate are caught there, not by the
                    // surrounding try.
                    Dispatcher.BeginInvoke(acao);
                }
            }
            catch
            {
                // Problemas visuais não devem cancelar a circuitação.
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                if (_animTimer != null)
                {
                    // Stopped before shutdown so no tick runs against a closing window.
                    _animTimer.Stop();
                    _animTimer = null;
                }
            }
            catch
            {
                // Não atrapalhar o fechamento da janela.
            }

            try
            {
                // Ends the Dispatcher.Run loop so the window thread can exit. Background priority
                // lets updates already queued at normal priority run first.
                Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            }
            catch
            {
                // Se o dispatcher já estiver encerrado, não precisamos tratar erro.
            }

            base.OnClosed(e);
        }

        public void FecharSeguro()
        {
            try
            {
                // Close must run on the window thread. That call triggers OnClosed, which then
                // stops the loop.
                Action acao = delegate
                {
                    try { Close(); }
                    catch { }
                };

                if (Dispatcher.CheckAccess())
                {
                    acao();
                }
                else
                {
                    // Asynchronous, so the caller returns before the window has actually closed.
                    Dispatcher.BeginInvoke(acao);
                }
            }
            catch
            {
                // Se a janela já tiver fechado por algum motivo, não há o que tratar.
            }
        }
    }
}
