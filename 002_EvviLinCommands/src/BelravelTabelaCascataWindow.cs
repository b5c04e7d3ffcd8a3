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
            _itens = itens ?? new ObservableCollection<BelravelTabelaCascataItem>();

            Title = "BELRAVEL Electric Tools - Tabelas de cascata";
            Width = 1050;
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
            _grade.Columns.Add(Coluna("Fabricante", nameof(BelravelTabelaCascataItem.Fabricante), 120));
            _grade.Columns.Add(Coluna("Modelo montante", nameof(BelravelTabelaCascataItem.ModeloMontante), 170));
            _grade.Columns.Add(Coluna("Modelo jusante", nameof(BelravelTabelaCascataItem.ModeloJusante), 170));
            _grade.Columns.Add(Coluna("Tensão (V)", nameof(BelravelTabelaCascataItem.TensaoV), 80));
            _grade.Columns.Add(Coluna("Capacidade combinada (kA)", nameof(BelravelTabelaCascataItem.CapacidadeCombinadaKa), 170));
            _grade.Columns.Add(Coluna("Fonte", nameof(BelravelTabelaCascataItem.Fonte), 150));
            _grade.Columns.Add(Coluna("Observação", nameof(BelravelTabelaCascataItem.Observacao), 180));

            var adicionar = Botao("Adicionar", false);
            adicionar.Click += (s, e) => _itens.Add(new BelravelTabelaCascataItem());
            var remover = Botao("Remover", false);
            remover.Click += (s, e) =>
            {
                foreach (var item in new System.Collections.Generic.List<object>(_grade.SelectedItems.Cast<object>()))
                    _itens.Remove(item as BelravelTabelaCascataItem);
            };
            var importar = Botao("Importar CSV", false);
            importar.Click += (s, e) => ImportarCsv();
            var salvar = Botao("Salvar", true);
            salvar.Click += (s, e) => Salvar();
            var cancelar = Botao("Cancelar", false);
            cancelar.IsCancel = true;

            var botoes = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            botoes.Children.Add(adicionar);
            botoes.Children.Add(remover);
            botoes.Children.Add(importar);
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
            var dialogo = new OpenFileDialog { Title = "Importar Tabelas de cascata", Filter = "Arquivo CSV (*.csv)|*.csv" };
            if (dialogo.ShowDialog(this) != true)
                return;

            try
            {
                var importados = BelravelTabelaCascataService.ImportarCsv(dialogo.FileName);
                foreach (var item in importados)
                    _itens.Add(item);
                BelravelMensagemWindow.Show(this, "Tabelas de cascata", importados.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) + " registro(s) importado(s). Clique em Salvar para gravar no projeto.");
            }
            catch (Exception ex)
            {
                BelravelMensagemWindow.Show(this, "Tabelas de cascata", "Não foi possível importar o arquivo.\n\n" + ex.Message);
            }
        }

        private void Salvar()
        {
            try
            {
                _grade.CommitEdit(DataGridEditingUnit.Row, true);
                BelravelTabelaCascataService.Gravar(_doc, _itens);
                DadosSalvos = true;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                BelravelMensagemWindow.Show(this, "Tabelas de cascata", "Não foi possível salvar no projeto.\n\n" + ex.Message);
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
