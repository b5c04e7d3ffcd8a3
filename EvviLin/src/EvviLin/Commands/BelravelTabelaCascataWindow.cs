/*
 * Modal WPF editor for cascade rows. It builds a seven-column grid bound to the caller's
 * collection, lets BelravelSubJanelaLayout provide the layout, CSV import and save button, and
 * persists the rows through BelravelTabelaCascataService.Gravar.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    /// <summary>
    /// Cascade (back-up) tables between upstream and downstream models. Salvar writes them to the project; DadosSalvos tells the caller to recalculate cascade.
    /// </summary>
    internal sealed class BelravelTabelaCascataWindow : Window
    {
        private readonly Document _doc;
        private readonly ObservableCollection<BelravelTabelaCascataItem> _itens;
        private readonly DataGrid _grade;

        public bool DadosSalvos { get; private set; }

        public BelravelTabelaCascataWindow(Document doc, ObservableCollection<BelravelTabelaCascataItem> itens)
        {
            _doc = doc;
            // Edits go straight into the caller's collection; when null is passed, a private empty
            // collection is used and the caller never sees the edits.
            _itens = itens ?? new ObservableCollection<BelravelTabelaCascataItem>();

            BelravelSubJanelaLayout.Configurar(this, "BELRAVEL Electric Tools - Tabelas de cascata", 1050, 620);

            _grade = BelravelSubJanelaLayout.CriarGrade(_itens, true);
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Fabricante", nameof(BelravelTabelaCascataItem.Fabricante), 120));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Modelo montante", nameof(BelravelTabelaCascataItem.ModeloMontante), 170));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Modelo jusante", nameof(BelravelTabelaCascataItem.ModeloJusante), 170));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Tensão (V)", nameof(BelravelTabelaCascataItem.TensaoV), 80));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Capacidade combinada (kA)", nameof(BelravelTabelaCascataItem.CapacidadeCombinadaKa), 170));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Fonte", nameof(BelravelTabelaCascataItem.Fonte), 150));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Observação", nameof(BelravelTabelaCascataItem.Observacao), 180));

            // Only CSV import is wired: the two nulls stand where the selectivity editor passes a
            // template file name and a template exporter.
            Content = BelravelSubJanelaLayout.MontarCadastro(this, _grade, _itens, "Tabelas de cascata", BelravelTabelaCascataService.ImportarCsv, null, null, Salvar);
        }

        /// <summary>
        /// DadosSalvos and DialogResult are set only after Gravar returns, so if Gravar throws
        /// neither flag changes. Setting DialogResult closes a window shown with ShowDialog.
        /// </summary>
        private void Salvar()
        {
            BelravelTabelaCascataService.Gravar(_doc, _itens);
            DadosSalvos = true;
            DialogResult = true;
        }
    }
}
