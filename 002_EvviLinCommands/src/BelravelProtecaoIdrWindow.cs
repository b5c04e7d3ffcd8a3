using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace EvviLin.Commands
{
    /// <summary>
    /// Editor of the circuit IDR settings (use, mode, group, sensitivity, type and poles). The
    /// currents are recalculated by BelravelProtecaoIdrService on Aplicar and on Confirmar; the
    /// callback refreshes the sizing window behind the editor.
    /// </summary>
    internal sealed class BelravelProtecaoIdrWindow : Window
    {
        private readonly ObservableCollection<CircuitoDimensionamentoItem> _itens;
        private readonly Action _atualizar;
        private readonly DataGrid _grade;

        public bool ConfiguracaoConfirmada { get; private set; }

        public BelravelProtecaoIdrWindow(ObservableCollection<CircuitoDimensionamentoItem> itens, Action atualizar)
        {
            _itens = itens ?? new ObservableCollection<CircuitoDimensionamentoItem>();
            _atualizar = atualizar;

            Title = "BELRAVEL Electric Tools - Proteção IDR";
            Width = 1150;
            Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(13, 20, 32));

            _grade = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Single,
                ItemsSource = _itens.Where(x => x != null && !x.EhAlimentadorDemanda).ToList()
            };
            _grade.Columns.Add(new DataGridTextColumn { Header = "Painel", Binding = new Binding(nameof(CircuitoDimensionamentoItem.Painel)), IsReadOnly = true, Width = 120 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Circuito", Binding = new Binding(nameof(CircuitoDimensionamentoItem.NumeroExibicao)), IsReadOnly = true, Width = 80 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Descrição", Binding = new Binding(nameof(CircuitoDimensionamentoItem.DescricaoCargaQdc)), IsReadOnly = true, Width = 230 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Disjuntor (A)", Binding = new Binding(nameof(CircuitoDimensionamentoItem.DisjuntorAdotadoA)), IsReadOnly = true, Width = 95 });
            _grade.Columns.Add(new DataGridCheckBoxColumn { Header = "Configurado", Binding = Editavel(nameof(CircuitoDimensionamentoItem.IdrConfigurado)), Width = 90 });
            _grade.Columns.Add(new DataGridCheckBoxColumn { Header = "Usar IDR", Binding = Editavel(nameof(CircuitoDimensionamentoItem.UsaIdr)), Width = 75 });
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "Modo", ItemsSource = new[] { "Individual", "Compartilhado", "Sem IDR" }, SelectedItemBinding = Editavel(nameof(CircuitoDimensionamentoItem.ModoIdr)), Width = 115 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Grupo", Binding = Editavel(nameof(CircuitoDimensionamentoItem.GrupoIdr)), Width = 60 });
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "IΔn (mA)", ItemsSource = new[] { 10d, 30d, 100d, 300d, 500d }, SelectedItemBinding = Editavel(nameof(CircuitoDimensionamentoItem.SensibilidadeIdrMa)), Width = 80 });
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "Tipo", ItemsSource = new[] { "AC", "A", "F", "B" }, SelectedItemBinding = Editavel(nameof(CircuitoDimensionamentoItem.TipoIdr)), Width = 60 });
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "Polos", ItemsSource = new[] { 2, 4 }, SelectedItemBinding = Editavel(nameof(CircuitoDimensionamentoItem.PolosIdr)), Width = 60 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Corrente IDR (A)", Binding = new Binding(nameof(CircuitoDimensionamentoItem.CorrenteIdrA)), IsReadOnly = true, Width = 110 });

            var aplicar = Botao("Aplicar", false);
            aplicar.Click += (s, e) => Aplicar();
            var confirmar = Botao("Confirmar", true);
            confirmar.Click += (s, e) =>
            {
                Aplicar();
                ConfiguracaoConfirmada = true;
                DialogResult = true;
            };
            var cancelar = Botao("Cancelar", false);
            cancelar.IsCancel = true;

            var botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            botoes.Children.Add(aplicar);
            botoes.Children.Add(confirmar);
            botoes.Children.Add(cancelar);

            var raiz = new DockPanel { Margin = new Thickness(14) };
            DockPanel.SetDock(botoes, Dock.Bottom);
            raiz.Children.Add(botoes);
            raiz.Children.Add(_grade);
            Content = raiz;
        }

        private void Aplicar()
        {
            _grade.CommitEdit(DataGridEditingUnit.Row, true);
            BelravelProtecaoIdrService.Recalcular(_itens);
            _atualizar?.Invoke();
            _grade.Items.Refresh();
        }

        private static Binding Editavel(string caminho)
        {
            return new Binding(caminho) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
        }

        private static Button Botao(string texto, bool principal)
        {
            return new Button
            {
                Content = texto,
                Width = 120,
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
