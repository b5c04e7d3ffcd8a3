/*
 * Builds the shared parts of the sub-windows: window setup, grids, two-way bindings, buttons and a
 * DockPanel layout. Montar places the grid, status line and buttons. MontarCadastro and
 * MontarEditorPaineis wire button handlers to caller-supplied actions through Montar. The CSV
 * import and model export helpers run a file dialog and show any exception in a message window
 * instead of letting it escape the click.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;

namespace EvviLin.Commands
{
    /// <summary>
    /// Layout shared by the sub-windows of the sizing window: dark window centred on its owner, a
    /// grid filling it and the buttons at the bottom right; and the CSV import, model export and
    /// save steps of the catalogue and table editors.
    /// </summary>
    internal static class BelravelSubJanelaLayout
    {
        /// <summary>
        /// The window is not given an owner here; CenterOwner centres it only when the caller sets
        /// Owner.
        /// </summary>
        public static void Configurar(Window janela, string titulo, double largura, double altura)
        {
            janela.Title = titulo;
            janela.Width = largura;
            janela.Height = altura;
            janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            janela.Background = new SolidColorBrush(Color.FromRgb(13, 20, 32));
        }

        /// <summary>
        /// A list editor (rows added, removed and multi-selected) or a fixed list edited row by row.
        /// </summary>
        public static DataGrid CriarGrade(IEnumerable itens, bool listaEditavel)
        {
            // CanUserAddRows is always false, so new rows come only from the Adicionar button.
            // listaEditavel turns on row deletion and extended multi-selection together.
            return new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = listaEditavel,
                SelectionMode = listaEditavel ? DataGridSelectionMode.Extended : DataGridSelectionMode.Single,
                ItemsSource = itens
            };
        }

        /// <summary>
        /// Uses LostFocus, so the value reaches the item when the cell loses focus, unlike the
        /// PropertyChanged bindings used by the protection editors.
        /// </summary>
        public static DataGridTextColumn Coluna(string titulo, string caminho, double largura)
        {
            return new DataGridTextColumn
            {
                Header = titulo,
                Width = largura,
                Binding = Editavel(caminho, UpdateSourceTrigger.LostFocus)
            };
        }

        public static Binding Editavel(string caminho, UpdateSourceTrigger gatilho)
        {
            // TwoWay makes edits in the cell write back to the bound property.
            return new Binding(caminho) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = gatilho };
        }

        public static Button Botao(string texto, bool principal, double largura)
        {
            // A principal button gets the other colour and IsDefault, so Enter triggers it.
            return new Button
            {
                Content = texto,
                Width = largura,
                Height = 32,
                Margin = new Thickness(8, 0, 0, 0),
                Foreground = Brushes.White,
                Background = new SolidColorBrush(principal ? Color.FromRgb(8, 145, 178) : Color.FromRgb(37, 99, 235)),
                FontWeight = FontWeights.SemiBold,
                IsDefault = principal
            };
        }

        /// <summary>
        /// The buttons go into the given panel at the bottom right, the status line (when there is
        /// one) above them, and the grid fills the rest.
        /// </summary>
        public static DockPanel Montar(UIElement grade, UIElement status, Panel botoes, params Button[] itens)
        {
            // The caller's panel is modified in place and then docked.
            botoes.HorizontalAlignment = HorizontalAlignment.Right;
            botoes.Margin = new Thickness(0, 10, 0, 0);
            foreach (var botao in itens)
                botoes.Children.Add(botao);

            // DockPanel fills the remaining space with its last child by default, so the order
            // below matters: buttons at the bottom, status above them, grid last.
            var raiz = new DockPanel { Margin = new Thickness(14) };
            DockPanel.SetDock(botoes, Dock.Bottom);
            raiz.Children.Add(botoes);
            if (status != null)
            {
                DockPanel.SetDock(status, Dock.Bottom);
                raiz.Children.Add(status);
            }
            // Added last so it takes all the space left over.
            raiz.Children.Add(grade);
            return raiz;
        }

        /// <summary>
        /// Buttons of the catalogue and table editors: Adicionar, Remover, Importar CSV, Exportar
        /// modelo CSV (only when a model file name is given), Salvar and Cancelar. Salvar commits the
        /// row being edited, then runs the save, which also closes the window; its errors are shown.
        /// </summary>
        public static DockPanel MontarCadastro<T>(
            Window janela,
            DataGrid grade,
            ObservableCollection<T> itens,
            string titulo,
            Func<string, List<T>> importar,
            string nomeModelo,
            Action<string> exportarModelo,
            Action salvar) where T : class, new()
        {
            var botoes = new List<Button>();
            var adicionar = Botao("Adicionar", false, 150);
            // The new() constraint lets Adicionar append a default item; the grid shows it at once
            // because itens is observable.
            adicionar.Click += (s, e) => itens.Add(new T());
            botoes.Add(adicionar);
            var remover = Botao("Remover", false, 150);
            remover.Click += (s, e) =>
            {
                // SelectedItems is copied first because removing from itens changes the selection
                // while it is being enumerated.
                foreach (var item in new List<object>(grade.SelectedItems.Cast<object>()))
                    itens.Remove(item as T);
            };
            botoes.Add(remover);
            var importarBotao = Botao("Importar CSV", false, 150);
            importarBotao.Click += (s, e) => ImportarCsv(janela, titulo, itens, importar);
            botoes.Add(importarBotao);
            // Only null hides the button; an empty string still shows it.
            if (nomeModelo != null)
            {
                var exportarBotao = Botao("Exportar modelo CSV", false, 150);
                exportarBotao.Click += (s, e) => ExportarModeloCsv(janela, titulo, nomeModelo, exportarModelo);
                botoes.Add(exportarBotao);
            }
            var salvarBotao = Botao("Salvar", true, 150);
            salvarBotao.Click += (s, e) =>
            {
                try
                {
                    // Committing first makes a value still being typed reach its item before
                    // salvar reads the collection.
                    grade.CommitEdit(DataGridEditingUnit.Row, true);
                    salvar();
                }
                catch (Exception ex)
                {
                    BelravelMensagemWindow.Show(janela, titulo, "Não foi possível salvar no projeto.\n\n" + ex.Message);
                }
            };
            botoes.Add(salvarBotao);
            var cancelar = Botao("Cancelar", false, 150);
            cancelar.IsCancel = true;
            botoes.Add(cancelar);

            return Montar(grade, null, new WrapPanel(), botoes.ToArray());
        }

        /// <summary>
        /// Buttons of the panel protection editors (IDR principal, DPS): Aplicar, Gravar no projeto
        /// (applies, then saves and tells the result), Confirmar (applies, then confirms) and Cancelar.
        /// </summary>
        public static DockPanel MontarEditorPaineis(Window janela, DataGrid grade, string titulo, Action aplicar, Action gravar, Action confirmar)
        {
            var aplicarBotao = Botao("Aplicar", false, 140);
            aplicarBotao.Click += (s, e) => aplicar();
            var gravarProjeto = Botao("Gravar no projeto", false, 140);
            // Aplicar runs before the try, so the save sees the applied state.
            gravarProjeto.Click += (s, e) =>
            {
                aplicar();
                try
                {
                    // Any exception from the save becomes a message, and the window stays open.
                    gravar?.Invoke();
                    BelravelMensagemWindow.Show(janela, titulo, "Configuração gravada no projeto.");
                }
                catch (Exception ex)
                {
                    BelravelMensagemWindow.Show(janela, titulo, "Não foi possível gravar a configuração.\n\n" + ex.Message);
                }
            };
            var confirmarBotao = Botao("Confirmar", true, 140);
            confirmarBotao.Click += (s, e) =>
            {
                // Applies before confirming, so closing never drops an uncommitted edit.
                aplicar();
                confirmar();
            };
            var cancelar = Botao("Cancelar", false, 140);
            cancelar.IsCancel = true;

            return Montar(grade, null, new StackPanel { Orientation = Orientation.Horizontal }, aplicarBotao, gravarProjeto, confirmarBotao, cancelar);
        }

        private static void ImportarCsv<T>(Window janela, string titulo, ObservableCollection<T> itens, Func<string, List<T>> importar)
        {
            var dialogo = new OpenFileDialog { Title = "Importar " + titulo, Filter = "Arquivo CSV (*.csv)|*.csv" };
            // ShowDialog returns bool?, so != true covers both a cancelled dialog and a null
            // result.
            if (dialogo.ShowDialog(janela) != true)
                return;

            try
            {
                // The whole list is built before anything is added, so an exception in importar
                // adds no rows.
                var importados = importar(dialogo.FileName);
                foreach (var item in importados)
                    itens.Add(item);
                // The count reports the rows added to the grid; they exist only in memory until
                // Salvar runs.
                BelravelMensagemWindow.Show(janela, titulo, importados.Count.ToString(CultureInfo.CurrentCulture) + " registro(s) importado(s). Clique em Salvar para gravar no projeto.");
            }
            catch (Exception ex)
            {
                BelravelMensagemWindow.Show(janela, titulo, "Não foi possível importar o arquivo.\n\n" + ex.Message);
            }
        }

        private static void ExportarModeloCsv(Window janela, string titulo, string nomeArquivo, Action<string> exportar)
        {
            // nomeArquivo pre-fills the suggested file name; the user can still change it.
            var dialogo = new SaveFileDialog { Title = "Exportar modelo CSV", Filter = "Arquivo CSV (*.csv)|*.csv", FileName = nomeArquivo };
            if (dialogo.ShowDialog(janela) != true)
                return;

            try
            {
                // Any exception from the export action is shown in a message window instead of
                // escaping the click handler.
                exportar(dialogo.FileName);
            }
            catch (Exception ex)
            {
                BelravelMensagemWindow.Show(janela, titulo, "Não foi possível exportar o modelo.\n\n" + ex.Message);
            }
        }
    }
}
