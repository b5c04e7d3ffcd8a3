using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;

namespace EvviLin.Commands
{
    /// <summary>
    /// Project catalogue of breakers, IDRs and DPS (manufacturer, line, model and ratings). Salvar writes the list to the project; DadosSalvos tells the caller to reload the catalogue choices.
    /// </summary>
    internal sealed class BelravelDispositivoCatalogoWindow : Window
    {
        private readonly Document _doc;
        private readonly ObservableCollection<BelravelDispositivoCatalogoItem> _itens;
        private readonly DataGrid _grade;

        public bool DadosSalvos { get; private set; }

        public BelravelDispositivoCatalogoWindow(Document doc, ObservableCollection<BelravelDispositivoCatalogoItem> itens)
        {
            _doc = doc;
            _itens = itens ?? new ObservableCollection<BelravelDispositivoCatalogoItem>();

            Title = "BELRAVEL Electric Tools - Cadastro de dispositivos";
            Width = 1300;
            Height = 620;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(13, 20, 32));

            _grade = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = true,
                SelectionMode = DataGridSelectionMode.Extended,
                ItemsSource = _itens
            };
            _grade.Columns.Add(Coluna("Categoria", nameof(BelravelDispositivoCatalogoItem.Categoria), 90));
            _grade.Columns.Add(Coluna("Fabricante", nameof(BelravelDispositivoCatalogoItem.Fabricante), 110));
            _grade.Columns.Add(Coluna("Linha", nameof(BelravelDispositivoCatalogoItem.Linha), 110));
            _grade.Columns.Add(Coluna("Modelo", nameof(BelravelDispositivoCatalogoItem.Modelo), 150));
            _grade.Columns.Add(Coluna("Polos", nameof(BelravelDispositivoCatalogoItem.Polos), 55));
            _grade.Columns.Add(Coluna("In (A)", nameof(BelravelDispositivoCatalogoItem.CorrenteA), 65));
            _grade.Columns.Add(Coluna("Curva", nameof(BelravelDispositivoCatalogoItem.Curva), 55));
            _grade.Columns.Add(Coluna("Icn/Icu (kA)", nameof(BelravelDispositivoCatalogoItem.IcnKa), 85));
            _grade.Columns.Add(Coluna("Tensão (V)", nameof(BelravelDispositivoCatalogoItem.TensaoV), 75));
            _grade.Columns.Add(Coluna("Tipo/classe", nameof(BelravelDispositivoCatalogoItem.TipoClasse), 90));
            _grade.Columns.Add(Coluna("IΔn (mA)", nameof(BelravelDispositivoCatalogoItem.SensibilidadeMa), 70));
            _grade.Columns.Add(Coluna("Uc (V)", nameof(BelravelDispositivoCatalogoItem.UcV), 60));
            _grade.Columns.Add(Coluna("In DPS (kA)", nameof(BelravelDispositivoCatalogoItem.InKa), 80));
            _grade.Columns.Add(Coluna("Imax (kA)", nameof(BelravelDispositivoCatalogoItem.ImaxKa), 75));
            _grade.Columns.Add(Coluna("Up (V)", nameof(BelravelDispositivoCatalogoItem.UpV), 60));
            _grade.Columns.Add(Coluna("Fonte", nameof(BelravelDispositivoCatalogoItem.Fonte), 150));

            var adicionar = Botao("Adicionar", false);
            adicionar.Click += (s, e) => _itens.Add(new BelravelDispositivoCatalogoItem());
            var remover = Botao("Remover", false);
            remover.Click += (s, e) =>
            {
                foreach (var item in new System.Collections.Generic.List<object>(_grade.SelectedItems.Cast<object>()))
                    _itens.Remove(item as BelravelDispositivoCatalogoItem);
            };
            var importar = Botao("Importar CSV", false);
            importar.Click += (s, e) => ImportarCsv();
            var exportarModelo = Botao("Exportar modelo CSV", false);
            exportarModelo.Click += (s, e) => ExportarModeloCsv();
            var salvar = Botao("Salvar", true);
            salvar.Click += (s, e) => Salvar();
            var cancelar = Botao("Cancelar", false);
            cancelar.IsCancel = true;

            var botoes = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            botoes.Children.Add(adicionar);
            botoes.Children.Add(remover);
            botoes.Children.Add(importar);
            botoes.Children.Add(exportarModelo);
            botoes.Children.Add(salvar);
            botoes.Children.Add(cancelar);

            var raiz = new DockPanel { Margin = new Thickness(14) };
            DockPanel.SetDock(botoes, Dock.Bottom);
            raiz.Children.Add(botoes);
            raiz.Children.Add(_grade);
            Content = raiz;
        }

        private void ImportarCsv()
        {
            var dialogo = new OpenFileDialog { Title = "Importar Cadastro de dispositivos", Filter = "Arquivo CSV (*.csv)|*.csv" };
            if (dialogo.ShowDialog(this) != true)
                return;

            try
            {
                var importados = BelravelDispositivoCatalogoService.ImportarCsv(dialogo.FileName);
                foreach (var item in importados)
                    _itens.Add(item);
                BelravelMensagemWindow.Show(this, "Cadastro de dispositivos", importados.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) + " registro(s) importado(s). Clique em Salvar para gravar no projeto.");
            }
            catch (Exception ex)
            {
                BelravelMensagemWindow.Show(this, "Cadastro de dispositivos", "Não foi possível importar o arquivo.\n\n" + ex.Message);
            }
        }

        private void ExportarModeloCsv()
        {
            var dialogo = new SaveFileDialog { Title = "Exportar modelo CSV", Filter = "Arquivo CSV (*.csv)|*.csv", FileName = "BELRAVEL_Modelo_Dispositivos.csv" };
            if (dialogo.ShowDialog(this) != true)
                return;

            try
            {
                BelravelDispositivoCatalogoService.ExportarModeloCsv(dialogo.FileName);
            }
            catch (Exception ex)
            {
                BelravelMensagemWindow.Show(this, "Cadastro de dispositivos", "Não foi possível exportar o modelo.\n\n" + ex.Message);
            }
        }

        private void Salvar()
        {
            try
            {
                _grade.CommitEdit(DataGridEditingUnit.Row, true);
                BelravelDispositivoCatalogoService.Gravar(_doc, _itens);
                DadosSalvos = true;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                BelravelMensagemWindow.Show(this, "Cadastro de dispositivos", "Não foi possível salvar no projeto.\n\n" + ex.Message);
            }
        }

        private static DataGridTextColumn Coluna(string titulo, string caminho, double largura)
        {
            return new DataGridTextColumn
            {
                Header = titulo,
                Width = largura,
                Binding = new Binding(caminho) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }
            };
        }

        private static Button Botao(string texto, bool principal)
        {
            return new Button
            {
                Content = texto,
                Width = 150,
                Height = 32,
                Margin = new Thickness(8, 0, 0, 0),
                Foreground = Brushes.White,
                Background = new SolidColorBrush(principal ? Color.FromRgb(8, 145, 178) : Color.FromRgb(37, 99, 235)),
                FontWeight = FontWeights.SemiBold,
                IsDefault = principal
            };
        }
    }
}
