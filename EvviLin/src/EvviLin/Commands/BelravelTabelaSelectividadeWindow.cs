/*
 * Modal WPF editor for selectivity rows. It builds an eighteen-column grid bound to the caller's
 * collection, lets BelravelSubJanelaLayout provide the layout, CSV import, CSV template export and
 * save button, and persists the rows through BelravelTabelaSelectividadeService.Gravar.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    /// <summary>
    /// Selectivity tables between upstream and downstream models as published by the manufacturers. Salvar writes them to the project; DadosSalvos tells the caller to recalculate selectivity.
    /// </summary>
    internal sealed class BelravelTabelaSelectividadeWindow : Window
    {
        private readonly Document _doc;
        private readonly ObservableCollection<BelravelTabelaSelectividadeItem> _itens;
        private readonly DataGrid _grade;

        public bool DadosSalvos { get; private set; }

        public BelravelTabelaSelectividadeWindow(Document doc, ObservableCollection<BelravelTabelaSelectividadeItem> itens)
        {
            _doc = doc;
            // Edits go straight into the caller's collection; when null is passed, a private empty
            // collection is used and the caller never sees the edits.
            _itens = itens ?? new ObservableCollection<BelravelTabelaSelectividadeItem>();

            // The window is wider than the cascade editor (1350 against 1050) to fit eighteen
            // columns instead of seven.
            BelravelSubJanelaLayout.Configurar(this, "BELRAVEL Electric Tools - Tabelas de seletividade", 1350, 620);

            _grade = BelravelSubJanelaLayout.CriarGrade(_itens, true);
            // Each column binds by nameof, so renaming a property of
            // BelravelTabelaSelectividadeItem carries the binding along; the header text is only a
            // label.
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Fabricante", nameof(BelravelTabelaSelectividadeItem.Fabricante), 110));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Família montante", nameof(BelravelTabelaSelectividadeItem.FamiliaMontante), 120));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Modelo montante", nameof(BelravelTabelaSelectividadeItem.ModeloMontante), 130));
            // Rated current and pole count are kept separately for the upstream and downstream
            // sides, unlike cascade rows, which carry models only.
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("In montante (A)", nameof(BelravelTabelaSelectividadeItem.CorrenteMontanteA), 100));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Polos mont.", nameof(BelravelTabelaSelectividadeItem.PolosMontante), 75));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Família jusante", nameof(BelravelTabelaSelectividadeItem.FamiliaJusante), 120));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Modelo jusante", nameof(BelravelTabelaSelectividadeItem.ModeloJusante), 130));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Curva jusante", nameof(BelravelTabelaSelectividadeItem.CurvaJusante), 85));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("In jusante (A)", nameof(BelravelTabelaSelectividadeItem.CorrenteJusanteA), 95));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Polos jus.", nameof(BelravelTabelaSelectividadeItem.PolosJusante), 70));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Limite (kA)", nameof(BelravelTabelaSelectividadeItem.LimiteKa), 75));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Tensão (V)", nameof(BelravelTabelaSelectividadeItem.TensaoV), 75));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Resultado", nameof(BelravelTabelaSelectividadeItem.TipoResultado), 80));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Fonte", nameof(BelravelTabelaSelectividadeItem.Fonte), 140));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Edição", nameof(BelravelTabelaSelectividadeItem.Edicao), 80));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Página", nameof(BelravelTabelaSelectividadeItem.Pagina), 60));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Condições", nameof(BelravelTabelaSelectividadeItem.Condicoes), 140));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Observação", nameof(BelravelTabelaSelectividadeItem.Observacao), 160));

            // The template file name and ExportarModeloCsv drive the template export; ImportarCsv
            // is passed as a method group for the import.
            Content = BelravelSubJanelaLayout.MontarCadastro(this, _grade, _itens, "Tabelas de seletividade", BelravelTabelaSelectividadeService.ImportarCsv, "BELRAVEL_Modelo_Seletividade.csv", BelravelTabelaSelectividadeService.ExportarModeloCsv, Salvar);
        }

        /// <summary>
        /// DadosSalvos and DialogResult are set only after Gravar returns, so if Gravar throws
        /// neither flag changes. Setting DialogResult closes a window shown with ShowDialog.
        /// </summary>
        private void Salvar()
        {
            BelravelTabelaSelectividadeService.Gravar(_doc, _itens);
            DadosSalvos = true;
            DialogResult = true;
        }
    }
}
