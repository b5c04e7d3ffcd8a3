using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace EvviLin.Commands
{
    /// <summary>
    /// Progress window of the automatic wiring, shown on its own STA thread. Its WPF window and
    /// controls live only inside the constructor and the actions it builds: CmdFiacao keeps this
    /// class in a field, and a WPF type in its fields would stop CmdFiacao from loading where WPF
    /// is absent.
    /// </summary>
    internal sealed class BelravelProgressWindow
    {
        private readonly Dispatcher _dispatcher;
        private readonly Action _mostrar;
        private readonly Action _fechar;
        private readonly Action<int, string, string> _atualizar;

        public BelravelProgressWindow(string titulo)
        {
            var janela = new Window
            {
                Title = string.IsNullOrWhiteSpace(titulo) ? "BELRAVEL Electric Tools" : titulo,
                Width = 560,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true,
                Background = new SolidColorBrush(Color.FromRgb(13, 20, 32))
            };

            var pilha = new StackPanel { Margin = new Thickness(20) };
            var etapa = new TextBlock { Text = "Iniciando...", Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            var barra = new ProgressBar { Minimum = 0, Maximum = 100, Height = 20, Margin = new Thickness(0, 12, 0, 6) };
            var percentual = new TextBlock { Text = "0%", Foreground = Brushes.White, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right };
            var detalhe = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)), FontSize = 12, TextWrapping = TextWrapping.Wrap };
            pilha.Children.Add(etapa);
            pilha.Children.Add(barra);
            pilha.Children.Add(percentual);
            pilha.Children.Add(detalhe);
            janela.Content = pilha;

            _dispatcher = janela.Dispatcher;
            _mostrar = janela.Show;
            _fechar = janela.Close;
            _atualizar = (valor, textoEtapa, textoDetalhe) =>
            {
                barra.Value = valor;
                percentual.Text = valor + "%";
                etapa.Text = textoEtapa ?? string.Empty;
                detalhe.Text = textoDetalhe ?? string.Empty;
            };
        }

        public Dispatcher Dispatcher => _dispatcher;

        public void Show()
        {
            _mostrar();
        }

        public void Close()
        {
            _fechar();
        }

        /// <summary>
        /// May be called from the Revit thread: the update is posted to the window's own thread.
        /// </summary>
        public void BelravelUpdate(int percentual, string etapa, string detalhe)
        {
            if (_dispatcher.CheckAccess())
                _atualizar(percentual, etapa, detalhe);
            else
                _dispatcher.BeginInvoke(_atualizar, percentual, etapa, detalhe);
        }
    }
}
