using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace EvviLin.Commands
{
    /// <summary>
    /// Editor of the main IDR of each panel (use, current, sensitivity, class). Aplicar refreshes the sizing window through the first callback; Gravar no projeto writes through the second.
    /// </summary>
    internal sealed class BelravelIdrPrincipalWindow : Window
    {
        private readonly Action _atualizar;
        private readonly Action _gravar;
        private readonly DataGrid _grade;

        public bool ConfiguracaoConfirmada { get; private set; }

        public BelravelIdrPrincipalWindow(ObservableCollection<BelravelDpsPainelItem> paineis, Action atualizar, Action gravar)
        {
            _atualizar = atualizar;
            _gravar = gravar;

            Title = "BELRAVEL Electric Tools - IDR Principal";
            Width = 1000;
            Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(13, 20, 32));

            _grade = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Single,
                ItemsSource = paineis ?? new ObservableCollection<BelravelDpsPainelItem>()
            };
            _grade.Columns.Add(new DataGridTextColumn { Header = "Painel", Binding = new Binding(nameof(BelravelDpsPainelItem.Painel)), IsReadOnly = true, Width = 170 });
            _grade.Columns.Add(new DataGridCheckBoxColumn { Header = "Usar IDR", Binding = Editavel(nameof(BelravelDpsPainelItem.UsarIdrPrincipal)), Width = 80 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Corrente (A)", Binding = Editavel(nameof(BelravelDpsPainelItem.CorrenteIdrPrincipalA)), Width = 100 });
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "IΔn (mA)", ItemsSource = new[] { 30d, 100d, 300d, 500d }, SelectedItemBinding = Editavel(nameof(BelravelDpsPainelItem.SensibilidadeIdrPrincipalMa)), Width = 90 });
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "Classe", ItemsSource = new[] { "Automático", "Instantâneo", "Seletivo S" }, SelectedItemBinding = Editavel(nameof(BelravelDpsPainelItem.ClasseIdrPrincipal)), Width = 120 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Corrente requerida", Binding = new Binding(nameof(BelravelDpsPainelItem.CorrenteProtecaoAssociadaTexto)), IsReadOnly = true, Width = 130 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Modelo sugerido", Binding = new Binding(nameof(BelravelDpsPainelItem.ModeloIdrCatalogoTexto)), IsReadOnly = true, Width = 240 });

            var aplicar = Botao("Aplicar", false);
            aplicar.Click += (s, e) => Aplicar();
            var gravarProjeto = Botao("Gravar no projeto", false);
            gravarProjeto.Click += (s, e) =>
            {
                Aplicar();
                try
                {
                    _gravar?.Invoke();
                    BelravelMensagemWindow.Show(this, "IDR Principal", "Configuração gravada no projeto.");
                }
                catch (Exception ex)
                {
                    BelravelMensagemWindow.Show(this, "IDR Principal", "Não foi possível gravar a configuração.\n\n" + ex.Message);
                }
            };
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
            botoes.Children.Add(gravarProjeto);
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
                Width = 140,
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
