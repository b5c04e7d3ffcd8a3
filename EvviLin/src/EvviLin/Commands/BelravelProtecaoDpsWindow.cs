/*
 * Shows one grid row per panel, bound two-way to the surge protector properties of
 * BelravelDpsPainelItem. Editing and the button row work as in the main IDR editor: Aplicar
 * commits, calls the refresh callback and re-reads the grid. Both the save action and Confirmar go
 * through Aplicar first.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace EvviLin.Commands
{
    /// <summary>
    /// Editor of the panel surge protectors (use, class, Uc, In, Imax, distance). Aplicar refreshes the sizing window through the first callback; Gravar no projeto writes through the second.
    /// </summary>
    internal sealed class BelravelProtecaoDpsWindow : Window
    {
        private readonly Action _atualizar;
        /// <summary>
        /// Passed unchanged to MontarEditorPaineis; this class never calls it itself.
        /// </summary>
        private readonly Action _gravar;
        private readonly DataGrid _grade;

        /// <summary>
        /// True only after Confirmar; Cancelar leaves it false.
        /// </summary>
        public bool ConfiguracaoConfirmada { get; private set; }

        public BelravelProtecaoDpsWindow(ObservableCollection<BelravelDpsPainelItem> paineis, Action atualizar, Action gravar)
        {
            _atualizar = atualizar;
            _gravar = gravar;

            BelravelSubJanelaLayout.Configurar(this, "BELRAVEL Electric Tools - Proteção DPS", 1100, 560);

            // A null collection is replaced by an empty one. The list is fixed: no row deletion
            // and single selection.
            _grade = BelravelSubJanelaLayout.CriarGrade(paineis ?? new ObservableCollection<BelravelDpsPainelItem>(), false);
            _grade.Columns.Add(new DataGridTextColumn { Header = "Painel", Binding = new Binding(nameof(BelravelDpsPainelItem.Painel)), IsReadOnly = true, Width = 170 });
            _grade.Columns.Add(new DataGridCheckBoxColumn { Header = "Usar DPS", Binding = BelravelSubJanelaLayout.Editavel(nameof(BelravelDpsPainelItem.UsarDps), UpdateSourceTrigger.PropertyChanged), Width = 80 });
            // The Tipo value must match one of these strings exactly to appear selected.
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "Classe", ItemsSource = new[] { "Tipo 1", "Tipo 1+2", "Tipo 2", "Tipo 3" }, SelectedItemBinding = BelravelSubJanelaLayout.Editavel(nameof(BelravelDpsPainelItem.Tipo), UpdateSourceTrigger.PropertyChanged), Width = 100 });
            // Uc, In, Imax and distance are free text cells; each change goes to the item as soon
            // as the text changes.
            _grade.Columns.Add(new DataGridTextColumn { Header = "Uc (V)", Binding = BelravelSubJanelaLayout.Editavel(nameof(BelravelDpsPainelItem.UcV), UpdateSourceTrigger.PropertyChanged), Width = 80 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "In (kA)", Binding = BelravelSubJanelaLayout.Editavel(nameof(BelravelDpsPainelItem.InKa), UpdateSourceTrigger.PropertyChanged), Width = 80 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Imax (kA)", Binding = BelravelSubJanelaLayout.Editavel(nameof(BelravelDpsPainelItem.ImaxKa), UpdateSourceTrigger.PropertyChanged), Width = 90 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Distância ao equipamento (m)", Binding = BelravelSubJanelaLayout.Editavel(nameof(BelravelDpsPainelItem.DistanciaEquipamentoM), UpdateSourceTrigger.PropertyChanged), Width = 180 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Modelo sugerido", Binding = new Binding(nameof(BelravelDpsPainelItem.ModeloDpsCatalogoTexto)), IsReadOnly = true, Width = 260 });

            // The third action sets the flag and then DialogResult, which closes the modal window.
            Content = BelravelSubJanelaLayout.MontarEditorPaineis(this, _grade, "Proteção DPS", Aplicar, _gravar, () =>
            {
                ConfiguracaoConfirmada = true;
                DialogResult = true;
            });
        }

        private void Aplicar()
        {
            // Commits the edited row so its pending value reaches the item before the callback
            // runs.
            _grade.CommitEdit(DataGridEditingUnit.Row, true);
            _atualizar?.Invoke();
            // Re-reads every row so the suggested model column reflects the callback's
            // recalculation.
            _grade.Items.Refresh();
        }
    }
}
