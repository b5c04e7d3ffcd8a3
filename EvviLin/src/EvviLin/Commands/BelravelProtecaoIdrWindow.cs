/*
 * Shows only the non-feeder circuits in a grid bound two-way to the shared
 * CircuitoDimensionamentoItem objects. Aplicar commits the edit, recalculates IDR currents over
 * the full collection, runs the refresh callback and re-reads the grid. Confirmar does the same,
 * then marks the configuration confirmed and closes. This editor has no button that writes to the
 * project; writing happens elsewhere, through BelravelGravacaoQdcService.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace EvviLin.Commands
{
    /// <summary>
    /// Editor of the circuit IDR settings (use, mode, group, sensitivity, type and poles). The
    /// currents are recalculated by BelravelProtecaoIdrService on Aplicar and on Confirmar; the
    /// callback refreshes the sizing window behind the editor.
    /// </summary>
    internal sealed class BelravelProtecaoIdrWindow : Window
    {
        /// <summary>
        /// The full collection, feeders included, because Recalcular receives all of it and not
        /// just the rows shown.
        /// </summary>
        private readonly ObservableCollection<CircuitoDimensionamentoItem> _itens;
        private readonly Action _atualizar;
        private readonly DataGrid _grade;

        /// <summary>
        /// Set only by Confirmar; it stays false on cancel.
        /// </summary>
        public bool ConfiguracaoConfirmada { get; private set; }

        public BelravelProtecaoIdrWindow(ObservableCollection<CircuitoDimensionamentoItem> itens, Action atualizar)
        {
            // A null collection becomes an empty one, so Recalcular and the grid filter never see
            // null.
            _itens = itens ?? new ObservableCollection<CircuitoDimensionamentoItem>();
            _atualizar = atualizar;

            BelravelSubJanelaLayout.Configurar(this, "BELRAVEL Electric Tools - Proteção IDR", 1150, 640);

            // The grid source is a List snapshot taken here, without null items and feeders. Items
            // added to _itens later do not appear, but edits still reach the shared objects.
            _grade = BelravelSubJanelaLayout.CriarGrade(_itens.Where(x => x != null && !x.EhAlimentadorDemanda).ToList(), false);
            _grade.Columns.Add(new DataGridTextColumn { Header = "Painel", Binding = new Binding(nameof(CircuitoDimensionamentoItem.Painel)), IsReadOnly = true, Width = 120 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Circuito", Binding = new Binding(nameof(CircuitoDimensionamentoItem.NumeroExibicao)), IsReadOnly = true, Width = 80 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Descrição", Binding = new Binding(nameof(CircuitoDimensionamentoItem.DescricaoCargaQdc)), IsReadOnly = true, Width = 230 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Disjuntor (A)", Binding = new Binding(nameof(CircuitoDimensionamentoItem.DisjuntorAdotadoA)), IsReadOnly = true, Width = 95 });
            // GravarCircuito writes IDR values only when both Configurado and Usar IDR are true;
            // otherwise it clears them.
            _grade.Columns.Add(new DataGridCheckBoxColumn { Header = "Configurado", Binding = BelravelSubJanelaLayout.Editavel(nameof(CircuitoDimensionamentoItem.IdrConfigurado), UpdateSourceTrigger.PropertyChanged), Width = 90 });
            _grade.Columns.Add(new DataGridCheckBoxColumn { Header = "Usar IDR", Binding = BelravelSubJanelaLayout.Editavel(nameof(CircuitoDimensionamentoItem.UsaIdr), UpdateSourceTrigger.PropertyChanged), Width = 75 });
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "Modo", ItemsSource = new[] { "Individual", "Compartilhado", "Sem IDR" }, SelectedItemBinding = BelravelSubJanelaLayout.Editavel(nameof(CircuitoDimensionamentoItem.ModoIdr), UpdateSourceTrigger.PropertyChanged), Width = 115 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Grupo", Binding = BelravelSubJanelaLayout.Editavel(nameof(CircuitoDimensionamentoItem.GrupoIdr), UpdateSourceTrigger.PropertyChanged), Width = 60 });
            // Sensitivity values must equal one of these doubles to appear selected in the cell.
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "IΔn (mA)", ItemsSource = new[] { 10d, 30d, 100d, 300d, 500d }, SelectedItemBinding = BelravelSubJanelaLayout.Editavel(nameof(CircuitoDimensionamentoItem.SensibilidadeIdrMa), UpdateSourceTrigger.PropertyChanged), Width = 80 });
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "Tipo", ItemsSource = new[] { "AC", "A", "F", "B" }, SelectedItemBinding = BelravelSubJanelaLayout.Editavel(nameof(CircuitoDimensionamentoItem.TipoIdr), UpdateSourceTrigger.PropertyChanged), Width = 60 });
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "Polos", ItemsSource = new[] { 2, 4 }, SelectedItemBinding = BelravelSubJanelaLayout.Editavel(nameof(CircuitoDimensionamentoItem.PolosIdr), UpdateSourceTrigger.PropertyChanged), Width = 60 });
            // Read-only, because Recalcular fills it; Refresh in Aplicar shows the new value.
            _grade.Columns.Add(new DataGridTextColumn { Header = "Corrente IDR (A)", Binding = new Binding(nameof(CircuitoDimensionamentoItem.CorrenteIdrA)), IsReadOnly = true, Width = 110 });

            var aplicar = BelravelSubJanelaLayout.Botao("Aplicar", false, 120);
            aplicar.Click += (s, e) => Aplicar();
            var confirmar = BelravelSubJanelaLayout.Botao("Confirmar", true, 120);
            // Aplicar runs before the flag is set, so a confirmed state always includes
            // recalculated currents.
            confirmar.Click += (s, e) =>
            {
                Aplicar();
                ConfiguracaoConfirmada = true;
                DialogResult = true;
            };
            var cancelar = BelravelSubJanelaLayout.Botao("Cancelar", false, 120);
            // IsCancel closes the dialog with DialogResult false, leaving ConfiguracaoConfirmada
            // false.
            cancelar.IsCancel = true;

            // Uses Montar directly rather than MontarEditorPaineis because this editor has no
            // save-to-project button. Null means no status line.
            Content = BelravelSubJanelaLayout.Montar(_grade, null, new StackPanel { Orientation = Orientation.Horizontal }, aplicar, confirmar, cancelar);
        }

        private void Aplicar()
        {
            // Commits the edited row so Recalcular sees the value still in the cell.
            _grade.CommitEdit(DataGridEditingUnit.Row, true);
            // Recalculates over the full _itens collection, not only the rows in the grid.
            BelravelProtecaoIdrService.Recalcular(_itens);
            _atualizar?.Invoke();
            // Re-reads every row so the read-only current column shows the recalculated values.
            _grade.Items.Refresh();
        }
    }
}
