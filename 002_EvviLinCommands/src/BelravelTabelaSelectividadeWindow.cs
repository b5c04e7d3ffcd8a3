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
            _itens = itens ?? new ObservableCollection<BelravelTabelaSelectividadeItem>();

            Title = "BELRAVEL Electric Tools - Tabelas de seletividade";
            Width = 1350;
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
            _grade.Columns.Add(Coluna("Fabricante", nameof(BelravelTabelaSelectividadeItem.Fabricante), 110));
            _grade.Columns.Add(Coluna("Família montante", nameof(BelravelTabelaSelectividadeItem.FamiliaMontante), 120));
            _grade.Columns.Add(Coluna("Modelo montante", nameof(BelravelTabelaSelectividadeItem.ModeloMontante), 130));
            _grade.Columns.Add(Coluna("In montante (A)", nameof(BelravelTabelaSelectividadeItem.CorrenteMontanteA), 100));
            _grade.Columns.Add(Coluna("Polos mont.", nameof(BelravelTabelaSelectividadeItem.PolosMontante), 75));
            _grade.Columns.Add(Coluna("Família jusante", nameof(BelravelTabelaSelectividadeItem.FamiliaJusante), 120));
            _grade.Columns.Add(Coluna("Modelo jusante", nameof(BelravelTabelaSelectividadeItem.ModeloJusante), 130));
            _grade.Columns.Add(Coluna("Curva jusante", nameof(BelravelTabelaSelectividadeItem.CurvaJusante), 85));
            _grade.Columns.Add(Coluna("In jusante (A)", nameof(BelravelTabelaSelectividadeItem.CorrenteJusanteA), 95));
            _grade.Columns.Add(Coluna("Polos jus.", nameof(BelravelTabelaSelectividadeItem.PolosJusante), 70));
            _grade.Columns.Add(Coluna("Limite (kA)", nameof(BelravelTabelaSelectividadeItem.LimiteKa), 75));
            _grade.Columns.Add(Coluna("Tensão (V)", nameof(BelravelTabelaSelectividadeItem.TensaoV), 75));
            _grade.Columns.Add(Coluna("Resultado", nameof(BelravelTabelaSelectividadeItem.TipoResultado), 80));
            _grade.Columns.Add(Coluna("Fonte", nameof(BelravelTabelaSelectividadeItem.Fonte), 140));
            _grade.Columns.Add(Coluna("Edição", nameof(BelravelTabelaSelectividadeItem.Edicao), 80));
            _grade.Columns.Add(Coluna("Página", nameof(BelravelTabelaSelectividadeItem.Pagina), 60));
            _grade.Columns.Add(Coluna("Condições", nameof(BelravelTabelaSelectividadeItem.Condicoes), 140));
            _grade.Columns.Add(Coluna("Observação", nameof(BelravelTabelaSelectividadeItem.Observacao), 160));

            var adicionar = Botao("Adicionar", false);
            adicionar.Click += (s, e) => _itens.Add(new BelravelTabelaSelectividadeItem());
            var remover = Botao("Remover", false);
            remover.Click += (s, e) =>
            {
                foreach (var item in new System.Collections.Generic.List<object>(_grade.SelectedItems.Cast<object>()))
                    _itens.Remove(item as BelravelTabelaSelectividadeItem);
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
            var dialogo = new OpenFileDialog { Title = "Importar Tabelas de seletividade", Filter = "Arquivo CSV (*.csv)|*.csv" };
            if (dialogo.ShowDialog(this) != true)
                return;

            try
            {
                var importados = BelravelTabelaSelectividadeService.ImportarCsv(dialogo.FileName);
                foreach (var item in importados)
                    _itens.Add(item);
                BelravelMensagemWindow.Show(this, "Tabelas de seletividade", importados.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) + " registro(s) importado(s). Clique em Salvar para gravar no projeto.");
            }
            catch (Exception ex)
            {
                BelravelMensagemWindow.Show(this, "Tabelas de seletividade", "Não foi possível importar o arquivo.\n\n" + ex.Message);
            }
        }

        private void ExportarModeloCsv()
        {
            var dialogo = new SaveFileDialog { Title = "Exportar modelo CSV", Filter = "Arquivo CSV (*.csv)|*.csv", FileName = "BELRAVEL_Modelo_Seletividade.csv" };
            if (dialogo.ShowDialog(this) != true)
                return;

            try
            {
                BelravelTabelaSelectividadeService.ExportarModeloCsv(dialogo.FileName);
            }
            catch (Exception ex)
            {
                BelravelMensagemWindow.Show(this, "Tabelas de seletividade", "Não foi possível exportar o modelo.\n\n" + ex.Message);
            }
        }

        private void Salvar()
        {
            try
            {
                _grade.CommitEdit(DataGridEditingUnit.Row, true);
                BelravelTabelaSelectividadeService.Gravar(_doc, _itens);
                DadosSalvos = true;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                BelravelMensagemWindow.Show(this, "Tabelas de seletividade", "Não foi possível salvar no projeto.\n\n" + ex.Message);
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
