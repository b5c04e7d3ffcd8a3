/*
 * Shows one editable row per origin panel's short-circuit source, with input columns bound to the
 * item properties and read-only columns for the resulting maximum Icc and status. The items do not
 * notify per property, so after each cell edit the window refreshes every row through Atualizar.
 * "Ler do projeto" commits pending edits, asks BelravelFonteCurtoService to fill each source from
 * the model, and lists its messages per panel. "Confirmar" commits the current row and sets
 * ConfiguracaoConfirmada. Cancelling leaves it false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;

namespace EvviLin.Commands
{
    /// <summary>
    /// Editor of the short-circuit source at the origin of each root panel: utility Icc or own
    /// transformer, study level, voltage, minimum Icc and X/R. "Ler do projeto" refills the
    /// values found in the model. The caller saves the sources when the dialog is confirmed.
    /// </summary>
    internal sealed class BelravelFonteCurtoWindow : Window
    {
        private readonly Document _doc;
        private readonly ObservableCollection<BelravelFonteCurtoItem> _fontes;
        /// <summary>
        /// Panels and circuits are never read here; they are only passed on to the project-reading
        /// service.
        /// </summary>
        private readonly IEnumerable<BelravelDpsPainelItem> _paineis;
        private readonly IEnumerable<CircuitoDimensionamentoItem> _circuitos;
        private readonly DataGrid _grade;
        private readonly TextBlock _status;

        public bool ConfiguracaoConfirmada { get; private set; }

        public BelravelFonteCurtoWindow(
            Document doc,
            ObservableCollection<BelravelFonteCurtoItem> fontes,
            ObservableCollection<BelravelDpsPainelItem> paineis,
            ObservableCollection<CircuitoDimensionamentoItem> circuitos)
        {
            _doc = doc;
            // A null argument gets an empty collection, so the grid binds to an empty list rather
            // than null.
            _fontes = fontes ?? new ObservableCollection<BelravelFonteCurtoItem>();
            _paineis = paineis;
            _circuitos = circuitos;

            BelravelSubJanelaLayout.Configurar(this, "BELRAVEL Electric Tools - Fonte de Curto-Circuito", 1250, 520);

            _grade = BelravelSubJanelaLayout.CriarGrade(_fontes, false);
            _grade.Columns.Add(new DataGridTextColumn { Header = "Painel de origem", Binding = new Binding(nameof(BelravelFonteCurtoItem.Painel)), IsReadOnly = true, Width = 150 });
            // These strings must keep "transformador" and "avanç", because BelravelFonteCurtoItem
            // classifies the source and the study level by substring.
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "Fonte", ItemsSource = new[] { "Icc informada pela concessionária", "Transformador próprio" }, SelectedItemBinding = BelravelSubJanelaLayout.Editavel(nameof(BelravelFonteCurtoItem.TipoFonte), UpdateSourceTrigger.LostFocus), Width = 230 });
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "Nível", ItemsSource = new[] { "Simplificado", "Avançado" }, SelectedItemBinding = BelravelSubJanelaLayout.Editavel(nameof(BelravelFonteCurtoItem.NivelEstudo), UpdateSourceTrigger.LostFocus), Width = 110 });
            // LostFocus pushes a value only when the cell is left, so a half-typed number is not
            // parsed on each keystroke.
            _grade.Columns.Add(new DataGridTextColumn { Header = "Tensão (V)", Binding = BelravelSubJanelaLayout.Editavel(nameof(BelravelFonteCurtoItem.TensaoV), UpdateSourceTrigger.LostFocus), Width = 85 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Icc informada (kA)", Binding = BelravelSubJanelaLayout.Editavel(nameof(BelravelFonteCurtoItem.IccInformadaKa), UpdateSourceTrigger.LostFocus), Width = 125 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Icc mín. informada (kA)", Binding = BelravelSubJanelaLayout.Editavel(nameof(BelravelFonteCurtoItem.IccMinimaInformadaKa), UpdateSourceTrigger.LostFocus), Width = 150 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Trafo (kVA)", Binding = BelravelSubJanelaLayout.Editavel(nameof(BelravelFonteCurtoItem.PotenciaTrafoKva), UpdateSourceTrigger.LostFocus), Width = 90 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Z trafo (%)", Binding = BelravelSubJanelaLayout.Editavel(nameof(BelravelFonteCurtoItem.ImpedanciaTrafoPct), UpdateSourceTrigger.LostFocus), Width = 85 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Trafos em paralelo", Binding = BelravelSubJanelaLayout.Editavel(nameof(BelravelFonteCurtoItem.QuantidadeParalelo), UpdateSourceTrigger.LostFocus), Width = 120 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "X/R", Binding = BelravelSubJanelaLayout.Editavel(nameof(BelravelFonteCurtoItem.RelacaoXr), UpdateSourceTrigger.LostFocus), Width = 60 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Icc máx. origem", Binding = new Binding(nameof(BelravelFonteCurtoItem.IccTexto)), IsReadOnly = true, Width = 115 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding(nameof(BelravelFonteCurtoItem.StatusTexto)), IsReadOnly = true, Width = 150 });
            // CellEditEnding fires before the edited value reaches the item, so the refresh is
            // queued on the dispatcher to run after the commit. Every source is refreshed, not
            // only the edited one.
            _grade.CellEditEnding += (s, e) => Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var fonte in _fontes.Where(x => x != null))
                    fonte.Atualizar();
            }));

            // Only filled by LerDoProjeto, one line per source.
            _status = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)), Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

            var lerProjeto = BelravelSubJanelaLayout.Botao("Ler do projeto", false, 130);
            lerProjeto.Click += (s, e) => LerDoProjeto();
            var confirmar = BelravelSubJanelaLayout.Botao("Confirmar", true, 130);
            confirmar.Click += (s, e) =>
            {
                // Commits the row still being edited first; otherwise a value typed into the
                // current cell would be lost when the dialog closes.
                _grade.CommitEdit(DataGridEditingUnit.Row, true);
                ConfiguracaoConfirmada = true;
                DialogResult = true;
            };
            var cancelar = BelravelSubJanelaLayout.Botao("Cancelar", false, 130);
            // IsCancel lets Escape or this button close the dialog without setting
            // ConfiguracaoConfirmada.
            cancelar.IsCancel = true;

            Content = BelravelSubJanelaLayout.Montar(_grade, _status, new StackPanel { Orientation = Orientation.Horizontal }, lerProjeto, confirmar, cancelar);
        }

        private void LerDoProjeto()
        {
            // Pending edits are committed first so the service works from the values currently
            // shown in the grid.
            _grade.CommitEdit(DataGridEditingUnit.Row, true);
            var mensagens = new List<string>();
            foreach (var fonte in _fontes.Where(x => x != null))
            {
                // Each message is prefixed with the panel name, or "-" when the name is null, so
                // the status shows which source it refers to.
                mensagens.Add((fonte.Painel ?? "-") + ": " + BelravelFonteCurtoService.AtualizarAutomaticamenteDoProjeto(_doc, fonte, _paineis, _circuitos, true));
                fonte.Atualizar();
            }

            _status.Text = string.Join(Environment.NewLine, mensagens);
            // Items.Refresh re-reads all rows, so input columns changed by the service show their
            // new values, which Atualizar alone may not refresh.
            _grade.Items.Refresh();
        }
    }
}
