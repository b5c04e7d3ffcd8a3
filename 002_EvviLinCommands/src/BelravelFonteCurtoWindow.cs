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
            _fontes = fontes ?? new ObservableCollection<BelravelFonteCurtoItem>();
            _paineis = paineis;
            _circuitos = circuitos;

            Title = "BELRAVEL Electric Tools - Fonte de Curto-Circuito";
            Width = 1250;
            Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(13, 20, 32));

            _grade = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Single,
                ItemsSource = _fontes
            };
            _grade.Columns.Add(new DataGridTextColumn { Header = "Painel de origem", Binding = new Binding(nameof(BelravelFonteCurtoItem.Painel)), IsReadOnly = true, Width = 150 });
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "Fonte", ItemsSource = new[] { "Icc informada pela concessionária", "Transformador próprio" }, SelectedItemBinding = Editavel(nameof(BelravelFonteCurtoItem.TipoFonte)), Width = 230 });
            _grade.Columns.Add(new DataGridComboBoxColumn { Header = "Nível", ItemsSource = new[] { "Simplificado", "Avançado" }, SelectedItemBinding = Editavel(nameof(BelravelFonteCurtoItem.NivelEstudo)), Width = 110 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Tensão (V)", Binding = Editavel(nameof(BelravelFonteCurtoItem.TensaoV)), Width = 85 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Icc informada (kA)", Binding = Editavel(nameof(BelravelFonteCurtoItem.IccInformadaKa)), Width = 125 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Icc mín. informada (kA)", Binding = Editavel(nameof(BelravelFonteCurtoItem.IccMinimaInformadaKa)), Width = 150 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Trafo (kVA)", Binding = Editavel(nameof(BelravelFonteCurtoItem.PotenciaTrafoKva)), Width = 90 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Z trafo (%)", Binding = Editavel(nameof(BelravelFonteCurtoItem.ImpedanciaTrafoPct)), Width = 85 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Trafos em paralelo", Binding = Editavel(nameof(BelravelFonteCurtoItem.QuantidadeParalelo)), Width = 120 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "X/R", Binding = Editavel(nameof(BelravelFonteCurtoItem.RelacaoXr)), Width = 60 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Icc máx. origem", Binding = new Binding(nameof(BelravelFonteCurtoItem.IccTexto)), IsReadOnly = true, Width = 115 });
            _grade.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding(nameof(BelravelFonteCurtoItem.StatusTexto)), IsReadOnly = true, Width = 150 });
            _grade.CellEditEnding += (s, e) => Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var fonte in _fontes.Where(x => x != null))
                    fonte.Atualizar();
            }));

            _status = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)), Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

            var lerProjeto = Botao("Ler do projeto", false);
            lerProjeto.Click += (s, e) => LerDoProjeto();
            var confirmar = Botao("Confirmar", true);
            confirmar.Click += (s, e) =>
            {
                _grade.CommitEdit(DataGridEditingUnit.Row, true);
                ConfiguracaoConfirmada = true;
                DialogResult = true;
            };
            var cancelar = Botao("Cancelar", false);
            cancelar.IsCancel = true;

            var botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            botoes.Children.Add(lerProjeto);
            botoes.Children.Add(confirmar);
            botoes.Children.Add(cancelar);

            var raiz = new DockPanel { Margin = new Thickness(14) };
            DockPanel.SetDock(botoes, Dock.Bottom);
            DockPanel.SetDock(_status, Dock.Bottom);
            raiz.Children.Add(botoes);
            raiz.Children.Add(_status);
            raiz.Children.Add(_grade);
            Content = raiz;
        }

        private void LerDoProjeto()
        {
            _grade.CommitEdit(DataGridEditingUnit.Row, true);
            var mensagens = new List<string>();
            foreach (var fonte in _fontes.Where(x => x != null))
            {
                mensagens.Add((fonte.Painel ?? "-") + ": " + BelravelFonteCurtoService.AtualizarAutomaticamenteDoProjeto(_doc, fonte, _paineis, _circuitos, true));
                fonte.Atualizar();
            }

            _status.Text = string.Join(Environment.NewLine, mensagens);
            _grade.Items.Refresh();
        }

        private static Binding Editavel(string caminho)
        {
            return new Binding(caminho) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus };
        }

        private static Button Botao(string texto, bool principal)
        {
            return new Button
            {
                Content = texto,
                Width = 130,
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
