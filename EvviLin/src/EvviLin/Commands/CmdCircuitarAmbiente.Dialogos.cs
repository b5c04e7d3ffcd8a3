using System;
using Autodesk.Revit.UI;
using Controls = System.Windows.Controls;
using TextBlockAlias = System.Windows.Controls.TextBlock;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private static void MostrarMensagemTecnologica(string titulo, string subtitulo, string mensagem)
        {
            MostrarDialogoTecnologico(titulo, subtitulo, mensagem, "OK");
        }

        private static bool MostrarConfirmacaoTecnologica(string titulo, string subtitulo, string mensagem, string textoConfirmar, string textoCancelar)
        {
            return MostrarDialogoTecnologico(titulo, subtitulo, mensagem, textoConfirmar, textoCancelar) == 1;
        }

        /// <summary>
        /// Devolve 1, 2 ou 3 conforme o botão escolhido; fechar a janela vale como a última opção.
        /// </summary>
        private static int MostrarEscolhaTriplaTecnologica(string titulo, string subtitulo, string mensagem, string opcao1, string opcao2, string opcao3)
        {
            int escolha = MostrarDialogoTecnologico(titulo, subtitulo, mensagem, opcao1, opcao2, opcao3);
            return escolha > 0 ? escolha : 3;
        }

        /// <summary>
        /// Devolve 1 a 4 conforme o botão escolhido; fechar a janela vale como a última opção.
        /// </summary>
        private static int MostrarEscolhaQuatroTecnologica(string titulo, string subtitulo, string mensagem, string opcao1, string opcao2, string opcao3, string opcao4)
        {
            int escolha = MostrarDialogoTecnologico(titulo, subtitulo, mensagem, opcao1, opcao2, opcao3, opcao4);
            return escolha > 0 ? escolha : 4;
        }

        /// <summary>
        /// Janela modal com o cabeçalho e o cartão BELRAVEL. Devolve o número (a partir de 1) do
        /// botão clicado, ou 0 quando a janela é fechada sem escolha.
        /// </summary>
        private static int MostrarDialogoTecnologico(string titulo, string subtitulo, string mensagem, params string[] botoes)
        {
            int escolha = 0;
            var janela = new System.Windows.Window
            {
                Title = string.IsNullOrWhiteSpace(titulo) ? "BELRAVEL Electric Tools" : titulo,
                Width = 560,
                SizeToContent = System.Windows.SizeToContent.Height,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                Background = BelravelBrush(17, 24, 39)
            };
            BelravelConfigurarJanelaFilha(janela);

            var raiz = new Controls.StackPanel();
            raiz.Children.Add(BelravelTechHeader(titulo, subtitulo));

            var texto = new TextBlockAlias { Text = mensagem ?? string.Empty };
            BelravelStyleTextBlock(texto, 13, false);
            var rolagem = new Controls.ScrollViewer
            {
                Content = texto,
                MaxHeight = 420,
                VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto
            };
            raiz.Children.Add(BelravelTechCard(rolagem, new System.Windows.Thickness(14, 0, 14, 10)));

            var painelBotoes = BelravelCriarRodapeBotoes();
            for (int i = 0; i < botoes.Length; i++)
            {
                int numero = i + 1;
                var botao = new Controls.Button
                {
                    Content = botoes[i] ?? string.Empty,
                    MinWidth = 110,
                    Height = 32,
                    Margin = new System.Windows.Thickness(8, 0, 0, 0)
                };
                BelravelStyleButton(botao, numero == 1);
                botao.Click += (s, e) =>
                {
                    escolha = numero;
                    janela.Close();
                };
                painelBotoes.Children.Add(botao);
            }
            raiz.Children.Add(painelBotoes);

            janela.Content = raiz;
            janela.ShowDialog();
            return escolha;
        }

        /// <summary>
        /// Mostra a janela sem bloquear o Revit e espera o seu fechamento num laço de mensagens
        /// próprio, de modo que o comando continua dentro do contexto da API enquanto ela está
        /// aberta (transações dos callbacks da janela continuam válidas).
        /// </summary>
        private static void MostrarJanelaModelessMantendoContextoRevit(System.Windows.Window janela)
        {
            if (janela == null)
                return;

            var frame = new System.Windows.Threading.DispatcherFrame();
            janela.Closed += (s, e) => frame.Continue = false;
            BelravelApplyLayoutRecursive(janela);
            janela.Show();
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Aplica o estilo BELRAVEL aos controles criados em código, percorrendo as árvores visual e
        /// lógica (uma janela ainda não exibida pode não ter filhos visuais).
        /// </summary>
        private static void BelravelApplyLayoutRecursive(System.Windows.DependencyObject root)
        {
            if (root == null) return;

            try
            {
                var txt = root as Controls.TextBox;
                if (txt != null) BelravelStyleTextBox(txt);

                var combo = root as Controls.ComboBox;
                if (combo != null) BelravelStyleComboBox(combo);

                var chk = root as Controls.CheckBox;
                if (chk != null) BelravelStyleCheckBox(chk);

                var btn = root as Controls.Button;
                if (btn != null) BelravelStyleButton(btn, false);

                var grid = root as Controls.DataGrid;
                if (grid != null) BelravelAplicarSelecaoDataGridVisivel(grid);
            }
            catch { }

            try
            {
                int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < count; i++)
                    BelravelApplyLayoutRecursive(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
            }
            catch { }

            try
            {
                foreach (object obj in System.Windows.LogicalTreeHelper.GetChildren(root))
                {
                    var dep = obj as System.Windows.DependencyObject;
                    if (dep != null) BelravelApplyLayoutRecursive(dep);
                }
            }
            catch { }
        }
    }
}
