/*
 * Shows one grid row per panel, bound two-way to BelravelDpsPainelItem objects, so edits change
 * the shared items directly. Aplicar commits the row being edited, runs the refresh callback and
 * re-reads the grid. MontarEditorPaineis adds the buttons, and ConfiguracaoConfirmada becomes true
 * only through Confirmar.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace EvviLin.Commands
{
    /// <summary>
    /// Editor of the main IDR of each panel (use, current, sensitivity, class). Aplicar refreshes the sizing window through the first callback; Gravar no projeto writes through the second.
    /// </summary>
    internal sealed class BelravelIdrPrincipalWindow : Window
    {
        private readonly Action _atualizar;
        /// <summary>
        /// Held only to hand to MontarEditorPaineis, which calls it after Aplicar when the user
        /// saves to the project.
        /// </summary>
        private readonly Action _gravar;
        private readonly DataGrid _grade;

        /// <summary>
        /// Stays false when the window is closed by Cancelar or by the title bar.
        /// </summary>
        public bool ConfiguracaoConfirmada { get; private set; }

        public BelravelIdrPrincipalWindow(ObservableCollection<BelravelDpsPainelItem> paineis, Action atualizar, Action gravar)
        {
            _atualizar = atualizar;
            _gravar = gravar;

            BelravelSubJanelaLayout.Configurar(this, "BELRAVEL Electric Tools - IDR Principal", 1000, 560);

            // A null collection becomes an empty one, so the grid always has a source. Passing
            // false gives single selection and no row deletion.
            _grade = BelravelSubJanelaLayout.CriarGrade(paineis ?? new ObservableCollection<BelravelDpsPainelItem>(), false);
            _grade.Columns.Add(new DataGridTextColumn { Header = "Painel", Binding = new Binding(nameof(BelravelDpsPainelItem.Painel)), IsReadOnly = true, Width = 170 });
            // PropertyChanged pushes each edit into the item immediately, not only when the cell
            // loses focus.
            _grade.Columns.Add(new DataGridCheckBoxColumn { Header = "Usar IDR", Binding = BelravelSubJanelaLayout.Editavel(nameof(BelravelDpsPainelItem.UsarIdrPrincipal), UpdateSourceTrigger.PropertyChanged), Width = 80 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Corrente (A)", Binding = BelravelSubJanelaLayout.Editavel(nameof(BelravelDpsPainelItem.CorrenteIdrPrincipalA), UpdateSourceTrigger.PropertyChanged), Width = 100 });
            // A cell shows a selection only when the item's value equals one of these doubles; any
            // other value appears blank.
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "IΔn (mA)", ItemsSource = new[] { 30d, 100d, 300d, 500d }, SelectedItemBinding = BelravelSubJanelaLayout.Editavel(nameof(BelravelDpsPainelItem.SensibilidadeIdrPrincipalMa), UpdateSourceTrigger.PropertyChanged), Width = 90 });
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "Classe", ItemsSource = new[] { "Automático", "Instantâneo", "Seletivo S" }, SelectedItemBinding = BelravelSubJanelaLayout.Editavel(nameof(BelravelDpsPainelItem.ClasseIdrPrincipal), UpdateSourceTrigger.PropertyChanged), Width = 120 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Corrente requerida", Binding = new Binding(nameof(BelravelDpsPainelItem.CorrenteProtecaoAssociadaTexto)), IsReadOnly = true, Width = 130 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Modelo sugerido", Binding = new Binding(nameof(BelravelDpsPainelItem.ModeloIdrCatalogoTexto)), IsReadOnly = true, Width = 240 });

            // The Gravar no projeto and Confirmar buttons both run Aplicar first, so uncommitted
            // edits reach the items before saving or closing.
            Content = BelravelSubJanelaLayout.MontarEditorPaineis(this, _grade, "IDR Principal", Aplicar, _gravar, () =>
            {
                ConfiguracaoConfirmada = true;
                DialogResult = true;
            });
        }

        private void Aplicar()
        {
            // Committing first makes the value still being typed reach the item before the
            // callback reads it.
            _grade.CommitEdit(DataGridEditingUnit.Row, true);
            _atualizar?.Invoke();
            // Re-reading the bindings makes the read-only columns show whatever the callback
            // changed.
            _grade.Items.Refresh();
        }
    }
}
