/*
 * Builds the modal WPF dialogs used by the wiring command: the single window that picks mode,
 * annotation style and tray-tag action, the preliminary/final stage choice, a multi-select list of
 * spaces, and compact one- or two-button messages. Each dialog gets a window from
 * CriarJanelaFiacao, stacks headings from CriarTextoFiacao, adds buttons, and runs
 * BelravelApplyLayoutRecursive before ShowDialog. Button click lambdas write into a local variable
 * that the method returns once ShowDialog comes back. Cancel, or closing the window from its title
 * bar, leaves that local at its starting value: null or an empty list. The compact message
 * switches to a Revit TaskDialog when building or showing the WPF window throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Grid = System.Windows.Controls.Grid;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Title shared by every dialog in this file that is given no other title.
        /// </summary>
        private const string TITULO_FIACAO = "BELRAVEL Electric Tools - Fiação Automática";

        /// <summary>
        /// Janela única da Fiação: o modo, o estilo das anotações e, para as tags de eletrocalhas,
        /// a ação. Null quando o usuário cancela.
        /// </summary>
        private FiacaoOpcaoEscolhida EscolherOpcaoFiacaoJanelaUnica()
        {
            // Each tuple is the radio label, the execution mode, the delete mode and the tray-tag
            // action. Options that have no delete mode use Cancelar, and options with no tray-tag
            // action use an empty string. The Continue handler reads this list back by radio
            // index, so its order is the order of the radio buttons.
            var opcoes = new List<Tuple<string, FiacaoModoExecucao, FiacaoModoApagar, string>>
            {
                Tuple.Create("Manual: escolher os eletrodutos", FiacaoModoExecucao.Manual, FiacaoModoApagar.Cancelar, ""),
                Tuple.Create("Automático: elementos selecionados", FiacaoModoExecucao.AutomaticoSelecionados, FiacaoModoApagar.Cancelar, ""),
                Tuple.Create("Automático: espaços", FiacaoModoExecucao.AutomaticoEspaco, FiacaoModoApagar.Cancelar, ""),
                Tuple.Create("Automático: vista atual", FiacaoModoExecucao.AutomaticoVista, FiacaoModoApagar.Cancelar, ""),
                Tuple.Create("Apagar anotações: todas da vista", FiacaoModoExecucao.ApagarAnotacoes, FiacaoModoApagar.TodasDaVista, ""),
                Tuple.Create("Apagar anotações: de um espaço", FiacaoModoExecucao.ApagarAnotacoes, FiacaoModoApagar.DeUmEspaco, ""),
                Tuple.Create("Tags de eletrocalhas: sincronizar as tags da vista", FiacaoModoExecucao.TagsEletrocalhas, FiacaoModoApagar.Cancelar, CmdTagsEletrocalhas.ACAO_VISTA),
                Tuple.Create("Tags de eletrocalhas: sincronizar as tags selecionadas", FiacaoModoExecucao.TagsEletrocalhas, FiacaoModoApagar.Cancelar, CmdTagsEletrocalhas.ACAO_SELECAO)
            };

            // Stays null unless Continuar builds it, so closing the window from its title bar also
            // returns null.
            FiacaoOpcaoEscolhida escolha = null;
            var win = CriarJanelaFiacao(TITULO_FIACAO, 560);
            var pilha = new StackPanel { Margin = new Thickness(16) };
            pilha.Children.Add(CriarTextoFiacao("Fiação Automática", 18, true));
            pilha.Children.Add(CriarTextoFiacao("Modo:", 13, true));

            // Radios are created in the same order as opcoes, so radiosModo[i] stands for
            // opcoes[i].
            var radiosModo = new List<RadioButton>();
            foreach (var opcao in opcoes)
            {
                var rb = new RadioButton { Content = opcao.Item1, GroupName = "Modo", Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(4, 3, 0, 3) };
                radiosModo.Add(rb);
                pilha.Children.Add(rb);
            }
            // Preselects the fourth option, "Automático: vista atual". Reordering opcoes changes
            // which mode is the default.
            radiosModo[3].IsChecked = true;

            pilha.Children.Add(CriarTextoFiacao("Anotações:", 13, true));
            // The style radios use a separate GroupName so that checking one does not clear the
            // mode choice.
            var rbSemLeader = new RadioButton { Content = "Sem Leader", GroupName = "Estilo", IsChecked = true, Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(4, 3, 0, 3) };
            var rbComLeader = new RadioButton { Content = "Com Leader", GroupName = "Estilo", Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(4, 3, 0, 3) };
            pilha.Children.Add(rbSemLeader);
            pilha.Children.Add(rbComLeader);

            var botoes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            var btnCancelar = CriarBotaoPreflightFiacao("Cancelar", false);
            btnCancelar.Click += (s, e) => { win.DialogResult = false; win.Close(); };
            var btnContinuar = CriarBotaoPreflightFiacao("Continuar", true);
            btnContinuar.Click += (s, e) =>
            {
                // All radios share the group "Modo", so at most one is checked. If none is checked
                // the click returns early and the window stays open.
                int indice = -1;
                for (int i = 0; i < radiosModo.Count; i++)
                {
                    if (radiosModo[i].IsChecked == true) indice = i;
                }
                if (indice < 0) return;
                escolha = new FiacaoOpcaoEscolhida
                {
                    Modo = opcoes[indice].Item2,
                    ModoApagar = opcoes[indice].Item3,
                    AcaoTagsEletrocalhas = opcoes[indice].Item4,
                    Estilo = rbComLeader.IsChecked == true ? FiacaoEstiloAutomatico.ComLeader : FiacaoEstiloAutomatico.SemLeader
                };
                win.DialogResult = true;
                win.Close();
            };
            botoes.Children.Add(btnCancelar);
            botoes.Children.Add(btnContinuar);
            pilha.Children.Add(botoes);

            win.Content = pilha;
            BelravelApplyLayoutRecursive(win);
            win.ShowDialog();
            return escolha;
        }

        /// <summary>
        /// True para a etapa preliminar (sem seções de cabo), false para a final, null ao cancelar.
        /// </summary>
        private bool? EscolherEtapaFiacaoV286()
        {
            // Null until Preliminar or Final is clicked. Cancel or closing the window returns
            // null.
            bool? etapa = null;
            var win = CriarJanelaFiacao(TITULO_FIACAO, 520);
            var pilha = new StackPanel { Margin = new Thickness(16) };
            pilha.Children.Add(CriarTextoFiacao("Etapa da fiação", 18, true));
            pilha.Children.Add(CriarTextoFiacao(
                "Preliminar: grava os condutores sem as seções dos cabos.\nFinal: grava os condutores com as seções do Dimensionamento e da tabela do QDC.", 13, false));

            var botoes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            var btnCancelar = CriarBotaoPreflightFiacao("Cancelar", false);
            btnCancelar.Click += (s, e) => { win.DialogResult = false; win.Close(); };
            var btnPreliminar = CriarBotaoPreflightFiacao("Preliminar", false);
            // True means the preliminary stage, which writes conductors without cable sections.
            btnPreliminar.Click += (s, e) => { etapa = true; win.DialogResult = true; win.Close(); };
            var btnFinal = CriarBotaoPreflightFiacao("Final", true);
            // False means the final stage, which uses the sizing data and the panel schedule
            // sections.
            btnFinal.Click += (s, e) => { etapa = false; win.DialogResult = true; win.Close(); };
            botoes.Children.Add(btnCancelar);
            botoes.Children.Add(btnPreliminar);
            botoes.Children.Add(btnFinal);
            pilha.Children.Add(botoes);

            win.Content = pilha;
            BelravelApplyLayoutRecursive(win);
            win.ShowDialog();
            return etapa;
        }

        /// <summary>
        /// Lista os espaços do modelo para escolha múltipla (Ctrl/Shift). Lista vazia ao cancelar.
        /// </summary>
        private List<Space> EscolherEspacosFiacaoPorLista(Document doc, View view, string titulo, string mensagem)
        {
            List<Space> escolhidos = new List<Space>();
            List<Space> espacos = ColetarEspacosFiacao(doc);
            // With no spaces in the model the user is told so and gets the same empty list a
            // cancel returns, so callers cannot tell the two cases apart.
            if (espacos.Count == 0)
            {
                BelravelShowCompactMessage(titulo, "Espaços", "Nenhum espaço foi encontrado no modelo.", "Fechar");
                return escolhidos;
            }

            var win = CriarJanelaFiacao(titulo, 560);
            var raiz = new Grid { Margin = new Thickness(16) };
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A fixed 360-unit middle row keeps the list a set height, so a long list scrolls
            // inside it instead of growing the window.
            raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(360) });
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            raiz.Children.Add(CriarTextoFiacao(mensagem, 13, false));
            var lista = new ListBox
            {
                SelectionMode = SelectionMode.Extended,
                ItemsSource = espacos.Select(NomeEspacoFiacao).ToList(),
                Margin = new Thickness(0, 8, 0, 8)
            };
            Grid.SetRow(lista, 1);
            raiz.Children.Add(lista);

            var botoes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var btnTodos = CriarBotaoPreflightFiacao("Selecionar Todos", false);
            // Only selects every entry; nothing is returned until Confirmar is clicked.
            btnTodos.Click += (s, e) => lista.SelectAll();
            var btnCancelar = CriarBotaoPreflightFiacao("Cancelar", false);
            btnCancelar.Click += (s, e) => { win.DialogResult = false; win.Close(); };
            var btnConfirmar = CriarBotaoPreflightFiacao("Confirmar", true);
            btnConfirmar.Click += (s, e) =>
            {
                foreach (object item in lista.SelectedItems)
                {
                    // The items were built from espacos in order, so an item's index in
                    // lista.Items is also the index of its Space.
                    int indice = lista.Items.IndexOf(item);
                    if (indice >= 0) escolhidos.Add(espacos[indice]);
                }
                win.DialogResult = true;
                win.Close();
            };
            botoes.Children.Add(btnTodos);
            botoes.Children.Add(btnCancelar);
            botoes.Children.Add(btnConfirmar);
            Grid.SetRow(botoes, 2);
            raiz.Children.Add(botoes);

            win.Content = raiz;
            BelravelApplyLayoutRecursive(win);
            win.ShowDialog();
            return escolhidos;
        }

        /// <summary>
        /// Passing no refusal text makes BelravelMensagemCompacta show a single button and return
        /// true.
        /// </summary>
        private static void BelravelShowCompactMessage(string title, string headerTitle, string message, string okText)
        {
            BelravelMensagemCompacta(title, headerTitle, message, okText, null);
        }

        /// <summary>
        /// Returns true only for the yes button, or for Yes in the TaskDialog fallback.
        /// </summary>
        private static bool BelravelConfirmCompactMessage(string title, string headerTitle, string message, string yesText, string noText)
        {
            return BelravelMensagemCompacta(title, headerTitle, message, yesText, noText);
        }

        /// <summary>
        /// Mensagem no padrão visual BELRAVEL. Sem texto de recusa, mostra só um botão e devolve
        /// true. Se a janela WPF falhar, cai para um TaskDialog do Revit.
        /// </summary>
        private static bool BelravelMensagemCompacta(string title, string headerTitle, string message, string okText, string noText)
        {
            try
            {
                // Starts true when there is no refusal button, so closing a single-button window
                // from its title bar still counts as acknowledged. With two buttons, closing it
                // that way returns false.
                bool resposta = string.IsNullOrWhiteSpace(noText);
                var win = CriarJanelaFiacao(string.IsNullOrWhiteSpace(title) ? "BELRAVEL Electric Tools" : title, 650);
                var pilha = new StackPanel { Margin = new Thickness(14) };
                pilha.Children.Add(CriarTextoFiacao(headerTitle, 18, true));
                pilha.Children.Add(CriarTextoFiacao(message, 13, false));

                var botoes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
                if (!string.IsNullOrWhiteSpace(noText))
                {
                    // The refusal button is added first so it sits to the left of the OK button.
                    var btnNao = new Button { Content = noText, MinWidth = 120, Height = 34, Margin = new Thickness(8, 0, 0, 0) };
                    btnNao.Click += (s, e) => { resposta = false; win.DialogResult = false; win.Close(); };
                    botoes.Children.Add(btnNao);
                }
                // A blank okText shows "OK".
                var btnOk = new Button { Content = string.IsNullOrWhiteSpace(okText) ? "OK" : okText, MinWidth = 120, Height = 34, Margin = new Thickness(8, 0, 0, 0) };
                btnOk.Click += (s, e) => { resposta = true; win.DialogResult = true; win.Close(); };
                botoes.Children.Add(btnOk);
                pilha.Children.Add(botoes);

                win.Content = pilha;
                BelravelApplyLayoutRecursive(win);
                win.ShowDialog();
                return resposta;
            }
            catch
            {
                // The fallback mirrors the WPF window: with one button it shows a plain TaskDialog
                // and returns true, otherwise it offers Yes/No and returns true only for Yes.
                if (string.IsNullOrWhiteSpace(noText))
                {
                    TaskDialog.Show(title ?? "BELRAVEL Electric Tools", message ?? string.Empty);
                    return true;
                }
                var td = new TaskDialog(title ?? "BELRAVEL Electric Tools");
                td.MainInstruction = headerTitle ?? string.Empty;
                td.MainContent = message ?? string.Empty;
                td.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
                return td.Show() == TaskDialogResult.Yes;
            }
        }

        private static Window CriarJanelaFiacao(string titulo, double largura)
        {
            // The width is fixed by the caller and the height follows the content. The window
            // cannot be resized, opens centred on the screen and stays off the taskbar.
            return new Window
            {
                Title = titulo,
                Width = largura,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Background = BelravelBrush(13, 20, 32),
                ShowInTaskbar = false,
                SizeToContent = SizeToContent.Height
            };
        }

        private static TextBlock CriarTextoFiacao(string texto, double tamanho, bool negrito)
        {
            // A null text becomes empty. Text wraps to the window width, and the bottom margin of
            // 10 spaces out stacked blocks.
            return new TextBlock
            {
                Text = texto ?? string.Empty,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = tamanho,
                FontWeight = negrito ? FontWeights.Bold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
        }
    }
}
