/*
 * Builds the command's modal WPF dialogs in code, all through BelravelMostrarJanela: a header
 * docked on top, buttons on the bottom and a body filling the rest, returning whether the confirm
 * button closed the window. Read-only text boxes carry plain messages and the pre-generation
 * report formatted by FormatarPreflight, for one panel or a whole batch. Panel selection gathers
 * electrical equipment from the active view, or from the whole project when the view has none, and
 * shows it as a checkbox list whose Tag holds each panel. The batch overwrite dialog works the
 * same way with integer panel ids and returns the checked ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BW = System.Windows;
using WM = System.Windows.Media;

namespace EvviLin.Commands
{
    public partial class CmdDiagramaPainel : IExternalCommand
    {
        // ------------------------------------------------------------
        // Telas do diagrama (tema BELRAVEL da FASE 2D.9)
        // ------------------------------------------------------------

        /// <summary>
        /// Janela modal com título, corpo e botões; retorna true só quando o botão de confirmação
        /// é clicado. Sem texto de cancelar, mostra apenas o botão de confirmação.
        /// </summary>
        private static bool BelravelMostrarJanela(string titulo, string cabecalho, BW.UIElement corpo, string textoConfirmar, string textoCancelar, double largura, double altura)
        {
            BW.Window win = new BW.Window
            {
                Title = titulo,
                Width = largura,
                Height = altura,
                WindowStartupLocation = BW.WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false
            };

            // LastChildFill gives the remaining space to the last child added, which is why the
            // header and buttons are docked and added before the body.
            BW.Controls.DockPanel root = new BW.Controls.DockPanel { Margin = new BW.Thickness(18), LastChildFill = true };

            BW.Controls.TextBlock txtCabecalho = new BW.Controls.TextBlock
            {
                Text = cabecalho ?? string.Empty,
                FontSize = 17,
                FontWeight = BW.FontWeights.Bold,
                Foreground = WM.Brushes.White,
                TextWrapping = BW.TextWrapping.Wrap,
                Margin = new BW.Thickness(0, 0, 0, 12)
            };
            BW.Controls.DockPanel.SetDock(txtCabecalho, BW.Controls.Dock.Top);
            root.Children.Add(txtCabecalho);

            BW.Controls.StackPanel botoes = new BW.Controls.StackPanel
            {
                Orientation = BW.Controls.Orientation.Horizontal,
                HorizontalAlignment = BW.HorizontalAlignment.Right,
                Margin = new BW.Thickness(0, 12, 0, 0)
            };
            BW.Controls.DockPanel.SetDock(botoes, BW.Controls.Dock.Bottom);
            root.Children.Add(botoes);

            // The click handler captures this flag; closing with the title bar or the cancel
            // button leaves it false.
            bool confirmado = false;
            // IsDefault makes Enter trigger confirmation, and IsCancel on the cancel button lets
            // Esc close the window without confirming.
            BW.Controls.Button btnConfirmar = new BW.Controls.Button { Content = textoConfirmar, MinWidth = 110, Padding = new BW.Thickness(12, 5, 12, 5), IsDefault = true };
            btnConfirmar.Click += (s, e) => { confirmado = true; win.Close(); };
            botoes.Children.Add(btnConfirmar);

            // With a blank cancel text only the confirm button exists, which ShowTechDialog uses
            // for a plain OK message.
            if (!string.IsNullOrWhiteSpace(textoCancelar))
            {
                BW.Controls.Button btnCancelar = new BW.Controls.Button { Content = textoCancelar, MinWidth = 110, Padding = new BW.Thickness(12, 5, 12, 5), Margin = new BW.Thickness(8, 0, 0, 0), IsCancel = true };
                btnCancelar.Click += (s, e) => win.Close();
                botoes.Children.Add(btnCancelar);
            }

            // A null body leaves only the header and buttons.
            if (corpo != null)
                root.Children.Add(corpo);

            win.Content = root;
            BelravelApplyWindowLayout(win);
            // ShowDialog blocks until the window closes, so confirmado holds the final choice when
            // it returns.
            win.ShowDialog();
            return confirmado;
        }

        private static BW.Controls.TextBox BelravelTextoSomenteLeitura(string texto)
        {
            // A read-only TextBox lets the text be selected and copied, and wrapping with
            // automatic vertical scrolling shows long reports inside the fixed window size.
            return new BW.Controls.TextBox
            {
                Text = texto ?? string.Empty,
                IsReadOnly = true,
                TextWrapping = BW.TextWrapping.Wrap,
                VerticalScrollBarVisibility = BW.Controls.ScrollBarVisibility.Auto,
                Background = BelravelBrush(17, 24, 39),
                Foreground = WM.Brushes.White,
                BorderThickness = new BW.Thickness(1),
                Padding = new BW.Thickness(8)
            };
        }

        private static void ShowTechDialog(string title, string header, string text)
        {
            // The null cancel text gives a window with OK only, and the result is ignored.
            BelravelMostrarJanela(title, header, BelravelTextoSomenteLeitura(text), "OK", null, 620, 380);
        }

        private static bool ShowAtualizarUnifilarWindow(string viewName)
        {
            return BelravelMostrarJanela(
                "BELRAVEL Electric Tools - Diagrama Painel",
                "Atualizar unifilar",
                BelravelTextoSomenteLeitura(
                    "A vista '" + viewName + "' já possui um diagrama.\n\n" +
                    "Atualizar apaga a vista anterior e gera o unifilar novamente com os dados atuais do painel."),
                "Atualizar",
                "Cancelar",
                560,
                300);
        }

        private static bool ShowPreflightWindow(PreflightReport report)
        {
            return BelravelMostrarJanela(
                "BELRAVEL Electric Tools - Diagrama Painel",
                "Verificação antes de gerar o unifilar",
                BelravelTextoSomenteLeitura(FormatarPreflight(report)),
                "Gerar unifilar",
                "Cancelar",
                660,
                460);
        }

        private static bool ShowBatchPreflightWindow(List<PreflightReport> reports)
        {
            // Null reports are dropped, and the header count covers only the reports that remain,
            // each separated from the next by a dashed line.
            List<PreflightReport> lista = (reports ?? new List<PreflightReport>()).Where(r => r != null).ToList();
            string texto = string.Join("\n\n----------------------------------------\n\n", lista.Select(FormatarPreflight));

            return BelravelMostrarJanela(
                "BELRAVEL Electric Tools - Diagrama Painel",
                "Verificação do lote: " + lista.Count.ToString(CultureInfo.InvariantCulture) + " painéis",
                BelravelTextoSomenteLeitura(texto),
                "Gerar todos",
                "Cancelar",
                720,
                560);
        }

        private static string FormatarPreflight(PreflightReport report)
        {
            if (report == null)
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Painel: " + SafeText(report.PanelName));
            // ViewExists chooses between the tags already exists and new shown after the view
            // name.
            sb.AppendLine("Vista: " + SafeText(report.ViewName) + (report.ViewExists ? " (já existe)" : " (nova)"));
            sb.AppendLine("Circuitos: " + report.CircuitCount.ToString(CultureInfo.InvariantCulture) +
                          "   Reservas: " + report.ReservaCount.ToString(CultureInfo.InvariantCulture));

            sb.AppendLine();
            // Without pending items an explicit none-found line is printed, while the Avisos
            // section appears only when there are warnings.
            if (report.Pendencias.Count == 0)
                sb.AppendLine("Nenhuma pendência encontrada.");
            else
            {
                sb.AppendLine("Pendências:");
                foreach (string p in report.Pendencias)
                    sb.AppendLine("  - " + p);
            }

            if (report.Avisos.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Avisos:");
                foreach (string a in report.Avisos)
                    sb.AppendLine("  - " + a);
            }

            // TrimEnd removes the final line break that AppendLine leaves.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Lista de caixas de marcação com um botão "Selecionar todos" acima.
        /// </summary>
        private static BW.Controls.DockPanel BelravelListaMarcavel(IEnumerable<BW.Controls.CheckBox> caixas)
        {
            // The sequence is materialized once, so the select-all handler and the list panel work
            // on the same checkbox instances.
            List<BW.Controls.CheckBox> lista = caixas.ToList();
            BW.Controls.DockPanel painel = new BW.Controls.DockPanel { LastChildFill = true };

            BW.Controls.Button btnTodos = new BW.Controls.Button
            {
                Content = "Selecionar todos",
                HorizontalAlignment = BW.HorizontalAlignment.Left,
                Padding = new BW.Thickness(12, 4, 12, 4),
                Margin = new BW.Thickness(0, 0, 0, 8)
            };
            // This only checks boxes; there is no matching clear-all button.
            btnTodos.Click += (s, e) => { foreach (BW.Controls.CheckBox cb in lista) cb.IsChecked = true; };
            BW.Controls.DockPanel.SetDock(btnTodos, BW.Controls.Dock.Top);
            painel.Children.Add(btnTodos);

            BW.Controls.StackPanel itens = new BW.Controls.StackPanel();
            foreach (BW.Controls.CheckBox cb in lista)
            {
                cb.Foreground = WM.Brushes.White;
                cb.Margin = new BW.Thickness(4, 3, 4, 3);
                itens.Children.Add(cb);
            }

            // Added last, so LastChildFill gives the scrollable list the rest of the height below
            // the button.
            painel.Children.Add(new BW.Controls.ScrollViewer
            {
                Content = itens,
                VerticalScrollBarVisibility = BW.Controls.ScrollBarVisibility.Auto
            });
            return painel;
        }

        /// <summary>
        /// Quadros elétricos da vista ativa; numa vista sem quadros (ex.: vista de desenho), os do
        /// projeto todo. Ordenados pelo nome do painel.
        /// </summary>
        private static List<Element> ColetarPaineisDaVista(Document doc, View view)
        {
            List<Element> paineis = new List<Element>();
            // If the view-scoped collector throws, the list stays empty and the project-wide
            // search below runs.
            try
            {
                if (view != null)
                {
                    paineis = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                        .WhereElementIsNotElementType()
                        .ToList();
                }
            }
            catch
            {
            }

            // This also covers a null view, which never fills the list.
            if (paineis.Count == 0)
            {
                paineis = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                    .WhereElementIsNotElementType()
                    .ToList();
            }

            // Panels are sorted first by the first item of the key ParseCircuitNumberKey derives
            // from the panel name, then by the name ignoring case.
            return paineis
                .OrderBy(p => ParseCircuitNumberKey(GetPanelName(p)).Item1)
                .ThenBy(p => GetPanelName(p), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static List<Element> ShowSelectQdcFromViewWindow(Document doc, View view)
        {
            List<Element> paineis = ColetarPaineisDaVista(doc, view);
            if (paineis.Count == 0)
            {
                ShowTechDialog(
                    "BELRAVEL Electric Tools - Diagrama Painel",
                    "Nenhum painel encontrado",
                    "Nenhum QDC/painel elétrico foi encontrado na vista ativa nem no projeto.");
                // An empty list is returned both here and on cancel, so callers see no selection
                // either way.
                return new List<Element>();
            }

            // Laços em vez de lambdas: um lambda sem captura que cite tipos WPF vai para a classe de
            // cache do comando e impede carregá-la onde não há WPF.
            List<BW.Controls.CheckBox> caixas = new List<BW.Controls.CheckBox>();
            // A single panel is pre-checked; when there are several, none is.
            foreach (Element p in paineis)
                caixas.Add(new BW.Controls.CheckBox { Content = SafeText(GetPanelName(p)), Tag = p, IsChecked = paineis.Count == 1 });

            bool gerar = BelravelMostrarJanela(
                "BELRAVEL Electric Tools - Diagrama Painel",
                "Selecione os QDC/painéis para gerar o diagrama unifilar",
                BelravelListaMarcavel(caixas),
                "Gerar",
                "Cancelar",
                520,
                560);

            if (!gerar)
                return new List<Element>();

            // Tag holds the Element itself, so the result keeps the sorted order of the list.
            List<Element> selecionados = new List<Element>();
            foreach (BW.Controls.CheckBox cb in caixas)
                if (cb.IsChecked == true)
                    selecionados.Add((Element)cb.Tag);
            return selecionados;
        }

        private static bool ShowBatchAtualizarUnifilaresWindow(List<BelravelBatchExistingUnifilarItem> items, out HashSet<int> panelsToUpdate)
        {
            List<BW.Controls.CheckBox> caixas = new List<BW.Controls.CheckBox>();
            // Null items are skipped, and each box shows the panel and view names and carries the
            // integer panel id in Tag.
            foreach (BelravelBatchExistingUnifilarItem i in items ?? new List<BelravelBatchExistingUnifilarItem>())
                if (i != null)
                    caixas.Add(new BW.Controls.CheckBox { Content = SafeText(i.PanelName) + "  (" + i.ViewName + ")", Tag = i.PanelId });

            BW.Controls.DockPanel corpo = BelravelListaMarcavel(caixas);
            BW.Controls.TextBlock explicacao = new BW.Controls.TextBlock
            {
                Text = "Estes painéis já possuem unifilar. Marque os que devem ser apagados e gerados novamente; os demais serão ignorados no lote.",
                Foreground = WM.Brushes.White,
                TextWrapping = BW.TextWrapping.Wrap,
                Margin = new BW.Thickness(0, 0, 0, 8)
            };
            BW.Controls.DockPanel.SetDock(explicacao, BW.Controls.Dock.Top);
            // Inserted at index 0 and docked on top, so the scroll viewer stays the last child and
            // still fills the space.
            corpo.Children.Insert(0, explicacao);

            bool continuar = BelravelMostrarJanela(
                "BELRAVEL Electric Tools - Diagrama Painel",
                "Unifilares existentes no lote",
                corpo,
                "Continuar",
                "Cancelar",
                560,
                520);

            // The set is filled from the checked boxes whichever button closed the window, and the
            // returned bool tells whether to go on; panels left unchecked are not in the set.
            panelsToUpdate = new HashSet<int>();
            foreach (BW.Controls.CheckBox cb in caixas)
                if (cb.IsChecked == true)
                    panelsToUpdate.Add((int)cb.Tag);
            return continuar;
        }
    }
}
