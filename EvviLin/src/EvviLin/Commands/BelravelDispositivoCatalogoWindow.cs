/*
 * Hosts an editable grid over the device catalogue and saves it to the Revit document. The
 * constructor binds the caller's collection to a grid with one column per catalogue field and
 * hands the shared layout helper the CSV import, template export and save callbacks. Grid edits
 * change the bound collection directly. Only the save callback writes to the project and sets
 * DadosSalvos, so a caller that sees it false can assume nothing was saved.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    /// <summary>
    /// Project catalogue of breakers, IDRs and DPS (manufacturer, line, model and ratings). Salvar writes the list to the project; DadosSalvos tells the caller to reload the catalogue choices.
    /// </summary>
    internal sealed class BelravelDispositivoCatalogoWindow : Window
    {
        /// <summary>
        /// The document is kept only so Salvar can write the catalogue into it.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Same instance that the grid and the import callback operate on, so rows added or edited
        /// in the dialog are what Gravar receives.
        /// </summary>
        private readonly ObservableCollection<BelravelDispositivoCatalogoItem> _itens;
        private readonly DataGrid _grade;

        /// <summary>
        /// Stays false unless Salvar completes, including when the window is closed any other way.
        /// </summary>
        public bool DadosSalvos { get; private set; }

        public BelravelDispositivoCatalogoWindow(Document doc, ObservableCollection<BelravelDispositivoCatalogoItem> itens)
        {
            _doc = doc;
            // A null argument gets a fresh empty collection, so the grid and Gravar never see
            // null; edits then stay local to this window.
            _itens = itens ?? new ObservableCollection<BelravelDispositivoCatalogoItem>();

            BelravelSubJanelaLayout.Configurar(this, "BELRAVEL Electric Tools - Cadastro de dispositivos", 1300, 620);

            // Each column binds through nameof, so renaming a property on
            // BelravelDispositivoCatalogoItem keeps these bindings in step at compile time.
            _grade = BelravelSubJanelaLayout.CriarGrade(_itens, true);
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Categoria", nameof(BelravelDispositivoCatalogoItem.Categoria), 90));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Fabricante", nameof(BelravelDispositivoCatalogoItem.Fabricante), 110));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Linha", nameof(BelravelDispositivoCatalogoItem.Linha), 110));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Modelo", nameof(BelravelDispositivoCatalogoItem.Modelo), 150));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Polos", nameof(BelravelDispositivoCatalogoItem.Polos), 55));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("In (A)", nameof(BelravelDispositivoCatalogoItem.CorrenteA), 65));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Curva", nameof(BelravelDispositivoCatalogoItem.Curva), 55));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Icn/Icu (kA)", nameof(BelravelDispositivoCatalogoItem.IcnKa), 85));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Tensão (V)", nameof(BelravelDispositivoCatalogoItem.TensaoV), 75));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Tipo/classe", nameof(BelravelDispositivoCatalogoItem.TipoClasse), 90));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("IΔn (mA)", nameof(BelravelDispositivoCatalogoItem.SensibilidadeMa), 70));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Uc (V)", nameof(BelravelDispositivoCatalogoItem.UcV), 60));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("In DPS (kA)", nameof(BelravelDispositivoCatalogoItem.InKa), 80));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Imax (kA)", nameof(BelravelDispositivoCatalogoItem.ImaxKa), 75));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Up (V)", nameof(BelravelDispositivoCatalogoItem.UpV), 60));
            _grade.Columns.Add(BelravelSubJanelaLayout.Coluna("Fonte", nameof(BelravelDispositivoCatalogoItem.Fonte), 150));

            // The import, template-export and save delegates are passed in, not called here; the
            // layout helper invokes them from its buttons.
            Content = BelravelSubJanelaLayout.MontarCadastro(this, _grade, _itens, "Cadastro de dispositivos", BelravelDispositivoCatalogoService.ImportarCsv, "BELRAVEL_Modelo_Dispositivos.csv", BelravelDispositivoCatalogoService.ExportarModeloCsv, Salvar);
        }

        private void Salvar()
        {
            // Gravar runs before the flags are set, so if it throws, DadosSalvos stays false and
            // the dialog does not close.
            BelravelDispositivoCatalogoService.Gravar(_doc, _itens);
            DadosSalvos = true;
            // In WPF, setting DialogResult closes a window opened with ShowDialog and returns true
            // to the caller.
            DialogResult = true;
        }
    }
}
