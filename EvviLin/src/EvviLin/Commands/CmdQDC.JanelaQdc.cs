/*
 * Builds, in code, the modal dialog for editing a panel's name, distribution system, voltage and
 * number of phases. The dialog is a two-column grid with four labeled rows and a button row.
 * Salvar validates the two required texts, parses the numbers and stores a new DadosQdc in a
 * captured local before closing. Cancelar, Esc or closing the window leaves that local null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;

namespace EvviLin.Commands
{
    public partial class CmdQDC : IExternalCommand
    {
        /// <summary>
        /// Devolve os dados editados ou null quando o usuário cancela.
        /// </summary>
        private static DadosQdc MostrarJanelaQdc(DadosQdc atuais)
        {
            // The width is fixed and the height follows the content; resizing is disabled.
            Window janela = new Window
            {
                Title = TITULO,
                Width = 480,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                Foreground = Brushes.White
            };

            Grid g = new Grid { Margin = new Thickness(14) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Five auto-height rows: four field rows plus the button row at index 4.
            for (int i = 0; i < 5; i++)
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBox txtNome = new TextBox { Text = atuais.Nome, Height = 26, Margin = new Thickness(4) };

            // The combo box is editable, so a system name that is not in the preset list can still
            // be typed and kept.
            ComboBox cmbSistema = new ComboBox { IsEditable = true, Height = 26, Margin = new Thickness(4) };
            foreach (string s in new[] { "1F+N+T 127 V", "1F+N+T 220 V", "2F+N+T 127/220 V", "3F+N+T 127/220 V", "3F+N+T 220/380 V" })
                cmbSistema.Items.Add(s);
            cmbSistema.Text = atuais.SistemaDistribuicao;

            TextBox txtTensao = new TextBox
            {
                Text = atuais.TensaoV > 0 ? atuais.TensaoV.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty,
                Height = 26,
                Margin = new Thickness(4)
            };

            ComboBox cmbFases = new ComboBox { Height = 26, Margin = new Thickness(4) };
            cmbFases.Items.Add("1");
            cmbFases.Items.Add("2");
            cmbFases.Items.Add("3");
            // Zero phases leaves no selection; Salvar then reads an empty string, which parses to
            // 0 and is not written.
            cmbFases.SelectedItem = atuais.NumeroFases > 0 ? atuais.NumeroFases.ToString(CultureInfo.InvariantCulture) : null;

            AdicionarLinha(g, 0, "Nome do QDC/Painel:", txtNome);
            AdicionarLinha(g, 1, "Sistema de distribuição:", cmbSistema);
            AdicionarLinha(g, 2, "Tensão (V):", txtTensao);
            AdicionarLinha(g, 3, "Número de fases:", cmbFases);

            // Assigned only by the Salvar handler, so every other way of closing returns null.
            DadosQdc resultado = null;

            StackPanel botoes = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };

            // IsDefault makes Enter trigger Salvar and IsCancel makes Esc close the window, as WPF
            // defines.
            Button btnSalvar = new Button { Content = "Salvar", Width = 100, Height = 32, Margin = new Thickness(6, 0, 0, 0), IsDefault = true };
            Button btnCancelar = new Button { Content = "Cancelar", Width = 100, Height = 32, Margin = new Thickness(6, 0, 0, 0), IsCancel = true };

            btnSalvar.Click += (s, e) =>
            {
                // Missing name or system shows a message and keeps the window open with the
                // entered values.
                if (string.IsNullOrWhiteSpace(txtNome.Text) || string.IsNullOrWhiteSpace(cmbSistema.Text))
                {
                    TaskDialog.Show(TITULO, "Informe o nome e o sistema de distribuição do QDC/Painel.");
                    return;
                }

                resultado = new DadosQdc
                {
                    Nome = txtNome.Text.Trim(),
                    SistemaDistribuicao = cmbSistema.Text.Trim(),
                    TensaoV = LerNumero(txtTensao.Text),
                    NumeroFases = (int)LerNumero(Convert.ToString(cmbFases.SelectedItem))
                };
                janela.Close();
            };
            btnCancelar.Click += (s, e) => janela.Close();

            // Cancelar is added first so it appears to the left of Salvar in the right-aligned
            // row.
            botoes.Children.Add(btnCancelar);
            botoes.Children.Add(btnSalvar);
            Grid.SetRow(botoes, 4);
            Grid.SetColumnSpan(botoes, 2);
            g.Children.Add(botoes);

            janela.Content = g;
            janela.ShowDialog();

            return resultado;
        }

        /// <summary>
        /// Places the label in column 0 and the field in column 1 of the same row.
        /// </summary>
        private static void AdicionarLinha(Grid g, int linha, string rotulo, FrameworkElement campo)
        {
            TextBlock tb = new TextBlock { Text = rotulo, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 8, 4) };
            Grid.SetRow(tb, linha);
            g.Children.Add(tb);

            Grid.SetRow(campo, linha);
            Grid.SetColumn(campo, 1);
            g.Children.Add(campo);
        }
    }
}
