using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace EvviLin.Commands
{
    /// <summary>
    /// Editor of the panel surge protectors (use, class, Uc, In, Imax, distance). Aplicar refreshes the sizing window through the first callback; Gravar no projeto writes through the second.
    /// </summary>
    internal sealed class BelravelProtecaoDpsWindow : Window
    {
        private readonly Action _atualizar;
        private readonly Action _gravar;
        private readonly DataGrid _grade;

        public bool ConfiguracaoConfirmada { get; private set; }

        public BelravelProtecaoDpsWindow(ObservableCollection<BelravelDpsPainelItem> paineis, Action atualizar, Action gravar)
        {
            _atualizar = atualizar;
            _gravar = gravar;

            Title = "BELRAVEL Electric Tools - Proteção DPS";
            Width = 1100;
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
            _grade.Columns.Add(new DataGridCheckBoxColumn { Header = "Usar DPS", Binding = Editavel(nameof(BelravelDpsPainelItem.UsarDps)), Width = 80 });
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "Classe", ItemsSource = new[] { "Tipo 1", "Tipo 1+2", "Tipo 2", "Tipo 3" }, SelectedItemBinding = Editavel(nameof(BelravelDpsPainelItem.Tipo)), Width = 100 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Uc (V)", Binding = Editavel(nameof(BelravelDpsPainelItem.UcV)), Width = 80 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "In (kA)", Binding = Editavel(nameof(BelravelDpsPainelItem.InKa)), Width = 80 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Imax (kA)", Binding = Editavel(nameof(BelravelDpsPainelItem.ImaxKa)), Width = 90 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Distância ao equipamento (m)", Binding = Editavel(nameof(BelravelDpsPainelItem.DistanciaEquipamentoM)), Width = 180 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Modelo sugerido", Binding = new Binding(nameof(BelravelDpsPainelItem.ModeloDpsCatalogoTexto)), IsReadOnly = true, Width = 260 });

            var aplicar = Botao("Aplicar", false);
            aplicar.Click += (s, e) => Aplicar();
            var gravarProjeto = Botao("Gravar no projeto", false);
            gravarProjeto.Click += (s, e) =>
            {
                Aplicar();
                try
                {
                    _gravar?.Invoke();
                    BelravelMensagemWindow.Show(this, "Proteção DPS", "Configuração gravada no projeto.");
                }
                catch (Exception ex)
                {
                    BelravelMensagemWindow.Show(this, "Proteção DPS", "Não foi possível gravar a configuração.\n\n" + ex.Message);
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
