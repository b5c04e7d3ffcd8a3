/*
 * Runs the planning dialog for one space's electrical points: sockets, switches and luminaires.
 * The user, or a base configuration, fills a shared item list that the list box mirrors index for
 * index. In the manual-sketch mode a canvas shows the space outline scaled from its boundary
 * curves, and clicks on it become model points stored on the selected item. Confirming copies the
 * valid items into a new PlanejarAmbienteConfig, sorted by category, and closes with DialogResult
 * true. Most handlers swallow exceptions, so a failing step leaves the window as it was.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IOPath = System.IO.Path;
using Color = System.Windows.Media.Color;
using Ellipse = System.Windows.Shapes.Ellipse;
using Grid = System.Windows.Controls.Grid;
using Line = System.Windows.Shapes.Line;
using Point = System.Windows.Point;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Visibility = System.Windows.Visibility;

namespace EvviLin.Commands
{
    public partial class CmdPlanejarAmbienteEletrico : IExternalCommand
    {
        private partial class PlanejarAmbienteWindow : Window
        {
            /// <summary>
            /// Preenche a janela com os valores de uma configuração base, sem instanciar elementos no modelo.
            /// </summary>
            public void AplicarConfiguracaoBase(PlanejarAmbienteConfig? cfgBase)
            {
                // Any exception here is swallowed, so a partly applied base can remain on screen
                // with no message.
                try
                {
                    if (cfgBase == null)
                        return;

                    // The combo selections are set before the first-item fields are filled. A
                    // quantity written into the socket box by a selection-changed refresh is then
                    // replaced by the base value.
                    if (_cmbTipoAmbiente != null && !string.IsNullOrWhiteSpace(cfgBase.TipoAmbiente))
                        _cmbTipoAmbiente.SelectedItem = cfgBase.TipoAmbiente;

                    if (_cmbModoInsercao != null && !string.IsNullOrWhiteSpace(cfgBase.ModoInsercao))
                        _cmbModoInsercao.SelectedItem = cfgBase.ModoInsercao;

                    // The shared list is emptied first, so applying a base replaces the user's
                    // items rather than adding to them.
                    _itensTomadas.Clear();

                    AdicionarItensBaseNaLista(cfgBase.Tomadas);
                    AdicionarItensBaseNaLista(cfgBase.Interruptores);
                    AdicionarItensBaseNaLista(cfgBase.Luminarias);

                    // A category box is ticked only when the base asks for it and actually has
                    // items; for example, CriarTomadas true with an empty Tomadas list leaves the
                    // box unticked.
                    _chkTomada.IsChecked = cfgBase.CriarTomadas && cfgBase.Tomadas != null && cfgBase.Tomadas.Count > 0;
                    _chkInterruptor.IsChecked = cfgBase.CriarInterruptores && cfgBase.Interruptores != null && cfgBase.Interruptores.Count > 0;
                    _chkLuminaria.IsChecked = cfgBase.CriarLuminarias && cfgBase.Luminarias != null && cfgBase.Luminarias.Count > 0;

                    // Only the first usable item of each category reaches the input fields; any
                    // others exist only as rows in the list.
                    AplicarPrimeiroItemBaseNosCampos(cfgBase.Tomadas, _cmbTomada, _txtQtdTomadas, _txtAlturaTomadas);
                    AplicarPrimeiroItemBaseNosCampos(cfgBase.Interruptores, _cmbInterruptor, _txtQtdInterruptores, _txtAlturaInterruptores);
                    AplicarPrimeiroItemBaseNosCampos(cfgBase.Luminarias, _cmbLuminaria, _txtQtdLuminarias, _txtAlturaLuminarias);

                    // The list box is rebuilt after all additions because it only reflects
                    // _itensTomadas when refreshed.
                    AtualizarListaTomadas();
                    AtualizarVisibilidadeCroqui();
                }
                catch { }
            }

            /// <summary>
            /// Copies base items into the shared list, skipping null items, items with no type and
            /// items with a quantity of zero or less.
            /// </summary>
            private void AdicionarItensBaseNaLista(List<ItemPlanejamento>? itens)
            {
                try
                {
                    if (itens == null)
                        return;

                    foreach (ItemPlanejamento item in itens)
                    {
                        if (item == null || item.Tipo == null || item.Quantidade <= 0)
                            continue;

                        // Manual points are reset to an empty list, so positions from the base
                        // configuration are never carried over; the user must click them again.
                        _itensTomadas.Add(new ItemPlanejamento
                        {
                            Categoria = item.Categoria,
                            Tipo = item.Tipo,
                            Quantidade = item.Quantidade,
                            AlturaMm = item.AlturaMm,
                            PontoManual = null,
                            PontosManuais = new List<XYZ>()
                        });
                    }
                }
                catch { }
            }

            /// <summary>
            /// Fills one category's type combo, quantity box and height box from the first item
            /// that has a type and a positive quantity.
            /// </summary>
            private void AplicarPrimeiroItemBaseNosCampos(List<ItemPlanejamento>? itens, ComboBox combo, TextBox txtQtd, TextBox txtAltura)
            {
                try
                {
                    if (itens == null || itens.Count == 0)
                        return;

                    ItemPlanejamento? item = itens.FirstOrDefault(x => x != null 
                                                                    && x.Tipo != null 
                                                                    && x.Quantidade > 0);

                    if (item == null)
                        return;

                    SelecionarTipoNoCombo(combo, item.Tipo);

                    if (txtQtd != null)
                        txtQtd.Text = item.Quantidade.ToString(CultureInfo.InvariantCulture);

                    // The height is written with format "0", so it is rounded to whole
                    // millimetres: 1100.6 becomes "1101".
                    if (txtAltura != null)
                        txtAltura.Text = item.AlturaMm.ToString("0", CultureInfo.InvariantCulture);
                }
                catch { }
            }

            /// <summary>
            /// Selects the combo entry whose family symbol has the same integer element id as the
            /// given type. Matching by id, not by object reference, lets a type from a base
            /// configuration find the entry built for this window.
            /// </summary>
            private void SelecionarTipoNoCombo(ComboBox combo, TipoFamiliaItem tipo)
            {
                try
                {
                    if (combo == null || tipo == null || tipo.Symbol == null)
                        return;

                    int targetId = BelravelIdInt(tipo.Symbol.Id);

                    for (int i = 0; i < combo.Items.Count; i++)
                    {
                        TipoFamiliaItem? candidato = null;

                        // Entries may be ComboBoxItem wrappers carrying the type in Tag, as
                        // AddCombo builds them, or bare TipoFamiliaItem objects; both forms are
                        // accepted.
                        ComboBoxItem? ci = combo.Items[i] as ComboBoxItem;
                        if (ci != null)
                            candidato = ci.Tag as TipoFamiliaItem;
                        else
                            candidato = combo.Items[i] as TipoFamiliaItem;

                        if (candidato != null
                            && candidato.Symbol != null
                            && BelravelIdInt(candidato.Symbol.Id) == targetId)
                        {
                            // The first match wins; with no match the current selection stays as
                            // it was.
                            combo.SelectedIndex = i;
                            return;
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Shows the sketch label and canvas only for the manual-sketch mode and collapses them
            /// otherwise, so the layout closes the gap.
            /// </summary>
            private void AtualizarVisibilidadeCroqui()
            {
                try
                {
                    if (_cmbModoInsercao == null || _lblCroqui == null || _bordaCroqui == null)
                        return;

                    // A missing selection counts as "Automático"; only the exact text "Manual no
                    // croqui" makes the sketch visible.
                    Visibility visibilidade = (_cmbModoInsercao.SelectedItem?.ToString() ?? "Automático") == "Manual no croqui" ? Visibility.Visible : Visibility.Collapsed;
                    _lblCroqui.Visibility = visibilidade;
                    _bordaCroqui.Visibility = visibilidade;
                }
                catch { }
            }

            /// <summary>
            /// Recomputes the indicative socket minimum from the room type and the area and
            /// perimeter in _dados, then shows it in the notice line.
            /// </summary>
            private void AtualizarMinimoTomadas()
            {
                int minimoTomadas = CalcularTomadasMinimasIndicativas(
                    _cmbTipoAmbiente.SelectedItem?.ToString() ?? "Geral",
                    _dados.AreaM2,
                    _dados.PerimetroM);

                _txtMinimoNbr.Text = "Quantidade mínima indicativa de tomadas pela NBR 5410: "
                    + minimoTomadas
                    + "   |   Você pode alterar a quantidade manualmente abaixo.";

                // The socket quantity box is overwritten with the minimum, so any number the user
                // typed there is lost whenever the room type changes.
                if (_txtQtdTomadas != null)
                    _txtQtdTomadas.Text = minimoTomadas.ToString();
            }

            /// <summary>
            /// Builds a new item from one category row's combo and text boxes and appends it to the
            /// shared list.
            /// </summary>
            private void AdicionarItemNaLista(string categoria, ComboBox combo, TextBox txtQtd, TextBox txtAltura,
                                              int qtdPadrao, double alturaPadrao)
            {
                try
                {
                    var tipo = ObterTipoSelecionado(combo);
                    if (tipo == null)
                        return;

                    var item = new ItemPlanejamento
                    {
                        Categoria = categoria,
                        Tipo = tipo,
                        Quantidade = ParseInt(txtQtd.Text, qtdPadrao),
                        AlturaMm = ParseDouble(txtAltura.Text, alturaPadrao)
                    };

                    // An item with zero quantity could never receive points or be placed, so it is
                    // not added.
                    if (item.Quantidade <= 0)
                        return;

                    _itensTomadas.Add(item);
                    AtualizarListaTomadas();
                }
                catch { }
            }

            /// <summary>
            /// The list box and _itensTomadas hold the same items in the same order, so the
            /// selected index removes the matching entry directly.
            /// </summary>
            private void RemoverTomadaSelecionada()
            {
                try
                {
                    int idx = _lstTomadas.SelectedIndex;
                    if (idx >= 0 && idx < _itensTomadas.Count)
                    {
                        _itensTomadas.RemoveAt(idx);
                        AtualizarListaTomadas();
                    }
                }
                catch { }
            }

            /// <summary>
            /// Rebuilds the list box from _itensTomadas. Clearing Items also drops the selection,
            /// so callers that need it must set SelectedIndex again.
            /// </summary>
            private void AtualizarListaTomadas()
            {
                try
                {
                    _lstTomadas.Items.Clear();

                    foreach (var item in _itensTomadas)
                        _lstTomadas.Items.Add(item);
                }
                catch { }
            }

            /// <summary>
            /// Draws the space outline on the canvas, scaled to fit, and stores the offsets and
            /// scale that CroquiX, CroquiY and the click handler use to convert between model and
            /// canvas coordinates.
            /// </summary>
            private void DesenharCroqui()
            {
                try
                {
                    if (_canvasCroqui == null || _space == null)
                        return;

                    // The whole canvas is cleared, outline and points alike;
                    // RedesenharPontosCroqui at the end restores the points.
                    _canvasCroqui.Children.Clear();

                    List<Curve> limites = ObterCurvasLimite(_space);
                    if (limites == null || limites.Count == 0)
                        return;

                    // The bounding box uses only curve end points, so any part of an arc that
                    // bulges past its ends lies outside the box.
                    double minX = double.MaxValue, minY = double.MaxValue, maxY = double.MinValue, maxX = double.MinValue;

                    foreach (Curve c in limites)
                    {
                        if (c == null) continue;
                        XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);
                        minX = Math.Min(minX, Math.Min(p0.X, p1.X));
                        minY = Math.Min(minY, Math.Min(p0.Y, p1.Y));
                        maxX = Math.Max(maxX, Math.Max(p0.X, p1.X));
                        maxY = Math.Max(maxY, Math.Max(p0.Y, p1.Y));
                    }

                    // min X stays at its start value only when every curve was null; there is
                    // nothing to draw then.
                    if (minX == double.MaxValue) return;

                    // Max X is not stored: X is measured from the minimum, while Y is measured
                    // down from the maximum to flip the axis.
                    _croquiMinX = minX;
                    _croquiMinY = minY;
                    _croquiMaxY = maxY;

                    double canvasW = 860, canvasH = 115;
                    // The 0.001 floor keeps a zero-width or zero-height outline from dividing by
                    // zero.
                    double dataW = Math.Max(maxX - minX, 0.001), dataH = Math.Max(maxY - minY, 0.001);
                    // One scale serves both axes, so the outline keeps its proportions. Example: a
                    // 20 by 10 unit space gives 828/20 = 41.4 and 83/10 = 8.3, and the smaller
                    // value, 8.3, is used, so the height sets the fit.
                    _croquiScale = Math.Min((canvasW - 32) / dataW, (canvasH - 32) / dataH);

                    foreach (Curve c in limites)
                    {
                        if (c == null) continue;
                        XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);

                        var linha = new Line
                        {
                            X1 = CroquiX(p0.X),
                            Y1 = CroquiY(p0.Y),
                            X2 = CroquiX(p1.X),
                            Y2 = CroquiY(p1.Y),
                            Stroke = Brushes.Red,
                            StrokeThickness = 1.5
                        };
                        _canvasCroqui.Children.Add(linha);
                    }

                    RedesenharPontosCroqui();
                }
                catch { }
            }

            /// <summary>
            /// Replaces the point markers without touching the outline: only ellipses are removed,
            /// and the red lines stay.
            /// </summary>
            private void RedesenharPontosCroqui()
            {
                try
                {
                    if (_canvasCroqui == null)
                        return;

                    // The ellipses are collected first and removed afterwards, because changing
                    // Children while enumerating it would throw.
                    List<UIElement> remover = new List<UIElement>();

                    foreach (UIElement el in _canvasCroqui.Children)
                    {
                        if (el is Ellipse)
                            remover.Add(el);
                    }

                    foreach (UIElement el in remover)
                        _canvasCroqui.Children.Remove(el);

                    foreach (var item in _itensTomadas)
                    {
                        if (item == null || item.PontosManuais == null)
                            continue;

                        foreach (var p in item.PontosManuais)
                        {
                            if (p == null)
                                continue;

                            var ponto = new Ellipse
                            {
                                Width = 8,
                                Height = 8,
                                Fill = item.Categoria == "Luminária"
                                    ? Brushes.Gold
                                    : item.Categoria == "Interruptor"
                                        ? Brushes.DeepSkyBlue
                                        : Brushes.LimeGreen,
                                Stroke = Brushes.Black,
                                StrokeThickness = 1
                            };

                            // The 8-unit marker is shifted by half its size, 4, so that its centre
                            // sits on the point.
                            Canvas.SetLeft(ponto, CroquiX(p.X) - 4);
                            Canvas.SetTop(ponto, CroquiY(p.Y) - 4);
                            _canvasCroqui.Children.Add(ponto);
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// In manual-sketch mode, a click adds one model point to the item selected in the
            /// list, up to that item's quantity.
            /// </summary>
            private void CanvasCroqui_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                try
                {
                    if (_cmbModoInsercao == null || _cmbModoInsercao.SelectedItem == null)
                        return;

                    if (_cmbModoInsercao.SelectedItem.ToString() != "Manual no croqui")
                        return;

                    int idx = _lstTomadas.SelectedIndex;
                    // Without a selected item the click would have nowhere to store its point, so
                    // the user is asked to pick one first.
                    if (idx < 0 || idx >= _itensTomadas.Count)
                    {
                        BelravelTechDialog.ShowMessage(
                            "BELRAVEL Electric Tools - Planejar Ambiente",
                            "Selecione um item",
                            "Selecione primeiro um item na lista para adicionar pontos no croqui.");
                        return;
                    }

                    ItemPlanejamento item = _itensTomadas[idx];
                    if (item == null)
                        return;

                    if (item.PontosManuais == null)
                        item.PontosManuais = new List<XYZ>();

                    // An item cannot have more points than its quantity; for example, a quantity
                    // of 3 accepts three clicks and rejects the fourth.
                    if (item.PontosManuais.Count >= item.Quantidade)
                    {
                        BelravelTechDialog.ShowMessage(
                            "BELRAVEL Electric Tools - Planejar Ambiente",
                            "Pontos já definidos",
                            "Este item já possui todos os pontos necessários.");
                        return;
                    }

                    Point p = e.GetPosition(_canvasCroqui);

                    // These lines invert CroquiX and CroquiY. Example: with min X 0, scale 8.3 and
                    // a click 83 units right of the margin, revitX = 0 + 83/8.3 = 10.
                    double revitX = _croquiMinX + ((p.X - CROQUI_MARGIN) / _croquiScale);
                    double revitY = _croquiMaxY - ((p.Y - CROQUI_MARGIN) / _croquiScale);
                    // The point takes the level's elevation as Z, or 0 when there is no level.
                    double z = _level != null ? _level.Elevation : 0d;

                    item.PontosManuais.Add(new XYZ(revitX, revitY, z));

                    // The list is refreshed and the index reselected, because rebuilding the list
                    // box clears its selection and the next click needs the same item.
                    AtualizarListaTomadas();
                    _lstTomadas.SelectedIndex = idx;

                    RedesenharPontosCroqui();
                }
                catch { }
            }

            /// <summary>
            /// Maps a model X to canvas X: the left edge of the bounding box sits at the margin,
            /// and distances are multiplied by the current scale.
            /// </summary>
            private double CroquiX(double revitX)
            {
                return CROQUI_MARGIN + ((revitX - _croquiMinX) * _croquiScale);
            }

            /// <summary>
            /// Maps a model Y to canvas Y with the axis flipped, since canvas Y grows downward: the
            /// top of the bounding box sits at the margin.
            /// </summary>
            private double CroquiY(double revitY)
            {
                return CROQUI_MARGIN + ((_croquiMaxY - revitY) * _croquiScale);
            }

            /// <summary>
            /// Builds the result configuration from the window state and closes the dialog with
            /// DialogResult true. On an exception a message is shown and the window stays open.
            /// </summary>
            private void Confirmar()
            {
                try
                {
                    string tipo = _cmbTipoAmbiente.SelectedItem?.ToString() ?? "Geral";

                    var cfg = new PlanejarAmbienteConfig
                    {
                        NomeEspaco = string.IsNullOrWhiteSpace(_txtNome.Text) ? "Espaço" : _txtNome.Text.Trim(),
                        TipoAmbiente = tipo,
                        QuantidadeMinimaTomadas = CalcularTomadasMinimasIndicativas(tipo, _dados.AreaM2, _dados.PerimetroM),
                        ModoInsercao = _cmbModoInsercao.SelectedItem?.ToString() ?? "Automático"
                    };

                    // Items are copied so the returned configuration does not share item objects
                    // with the window's list; invalid entries are skipped, as in
                    // AdicionarItensBaseNaLista.
                    foreach (ItemPlanejamento original in _itensTomadas)
                    {
                        if (original == null || original.Tipo == null || original.Quantidade <= 0)
                            continue;

                        ItemPlanejamento item = new ItemPlanejamento
                        {
                            Categoria = original.Categoria,
                            Tipo = original.Tipo,
                            Quantidade = original.Quantidade,
                            AlturaMm = original.AlturaMm
                        };

                        if (original.PontosManuais != null && original.PontosManuais.Count > 0)
                            item.PontosManuais.AddRange(original.PontosManuais);

                        // Items are sorted into categories by substring of the normalised
                        // category; an item whose category matches none of the three is left out
                        // of the result.
                        string cat = Normalizar(item.Categoria);

                        if (cat.Contains("tomada"))
                            cfg.Tomadas.Add(item);
                        else if (cat.Contains("interruptor"))
                            cfg.Interruptores.Add(item);
                        else if (cat.Contains("luminaria") || cat.Contains("luminária"))
                            cfg.Luminarias.Add(item);
                    }

                    // A category is created only when its box is ticked and at least one item of
                    // that category survived the copy.
                    cfg.CriarTomadas = _chkTomada.IsChecked == true && cfg.Tomadas.Count > 0;
                    cfg.CriarInterruptores = _chkInterruptor.IsChecked == true && cfg.Interruptores.Count > 0;
                    cfg.CriarLuminarias = _chkLuminaria.IsChecked == true && cfg.Luminarias.Count > 0;

                    cfg.CentralizarLuminariasNoManual = false;

                    // The centring question is asked only for a non-automatic mode with luminaires
                    // to create; otherwise the flag stays false.
                    if (cfg.ModoInsercao != "Automático"
                        && cfg.CriarLuminarias)
                    {
                        bool centralizarManual = BelravelTechDialog.ShowConfirm(
                            "BELRAVEL Electric Tools - Luminárias",
                            "Centralizar luminárias?",
                            "Deseja centralizar/distribuir automaticamente as luminárias no ambiente?\n\nSim: o plugin posiciona as luminárias automaticamente no centro/grade do espaço.\nNão: você define manualmente a posição das luminárias.",
                            "Sim",
                            "Não");

                        cfg.CentralizarLuminariasNoManual = centralizarManual;
                    }

                    // The sketch mode is returned as "Manual na planta", so the caller sees one
                    // manual mode name, and the sketch points travel in each item's PontosManuais.
                    if (cfg.ModoInsercao == "Manual no croqui")
                        cfg.ModoInsercao = "Manual na planta";

                    Configuracao = cfg;
                    DialogResult = true;
                    Close();
                }
                catch (Exception ex)
                {
                    BelravelTechDialog.ShowMessage(
                        "BELRAVEL Electric Tools - Planejar Ambiente",
                        "Erro ao confirmar dados",
                        ex.Message);
                }
            }

            /// <summary>
            /// Layout helpers below place a control in the given grid cell and add it to the grid's
            /// children, so rows and columns must already exist in the grid.
            /// </summary>
            private static void AddLabel(Grid root, string text, int row, int col)
            {
                var lbl = new Label
                {
                    Content = text,
                    Margin = new Thickness(0, 4, 4, 4),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(164, 178, 202)),
                    FontWeight = FontWeights.SemiBold
                };

                Grid.SetRow(lbl, row);
                Grid.SetColumn(lbl, col);
                root.Children.Add(lbl);
            }

            private static void AddHeader(Grid root, int row)
            {
                AddHeaderText(root, "Item", row, 0);
                AddHeaderText(root, "Família / Tipo", row, 1);
                AddHeaderText(root, "Quantidade", row, 2);
                AddHeaderText(root, "Altura (mm)", row, 3);
            }

            private static void AddHeaderText(Grid root, string text, int row, int col)
            {
                var tb = new TextBlock
                {
                    Text = text,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(232, 241, 255)),
                    Margin = new Thickness(4, 8, 4, 4)
                };

                Grid.SetRow(tb, row);
                Grid.SetColumn(tb, col);
                root.Children.Add(tb);
            }

            /// <summary>
            /// Category check boxes start ticked and always sit in column 0.
            /// </summary>
            private static CheckBox AddCheck(Grid root, string text, int row)
            {
                var chk = new CheckBox
                {
                    Content = text,
                    IsChecked = true,
                    Margin = new Thickness(4),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(232, 241, 255))
                };

                Grid.SetRow(chk, row);
                Grid.SetColumn(chk, 0);
                root.Children.Add(chk);
                return chk;
            }

            /// <summary>
            /// Each type is wrapped in a ComboBoxItem whose Tag holds the type object, the form
            /// SelecionarTipoNoCombo reads back; a null entry is shown as "&lt;tipo&gt;".
            /// </summary>
            private static ComboBox AddCombo(Grid root, List<TipoFamiliaItem> itens, int row)
            {
                var cmb = new ComboBox
                {
                    Margin = new Thickness(4),
                    Height = 26,
                    IsTextSearchEnabled = true,
                    Background = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                    Foreground = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(14, 165, 233)),
                    BorderThickness = new Thickness(1)
                };

                if (itens != null)
                {
                    foreach (TipoFamiliaItem item in itens)
                    {
                        var ci = new ComboBoxItem
                        {
                            Content = item != null ? item.ToString() : "<tipo>",
                            Tag = item,
                            ToolTip = CriarTooltipTipo(item),
                            Background = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                            Foreground = Brushes.White,
                            BorderBrush = Brushes.Transparent
                        };

                        cmb.Items.Add(ci);
                    }

                    // The first type is preselected, so a category with any types always has a
                    // selection.
                    if (cmb.Items.Count > 0)
                        cmb.SelectedIndex = 0;
                }

                Grid.SetRow(cmb, row);
                Grid.SetColumn(cmb, 1);
                root.Children.Add(cmb);
                return cmb;
            }

            private static TextBox AddText(Grid root, string text, int row, int col)
            {
                var txt = new TextBox
                {
                    Text = text,
                    Margin = new Thickness(4),
                    Height = 26
                };

                Grid.SetRow(txt, row);
                Grid.SetColumn(txt, col);
                root.Children.Add(txt);
                return txt;
            }

            /// <summary>
            /// Parses with the current culture; a negative value becomes 0 rather than falling back
            /// to the default.
            /// </summary>
            private static int ParseInt(string text, int defaultValue)
            {
                if (int.TryParse(text, out int value))
                    return Math.Max(0, value);
                return defaultValue;
            }

            private static double ParseDouble(string text, double defaultValue)
            {
                if (string.IsNullOrWhiteSpace(text))
                    return defaultValue;

                // Commas become dots before an invariant parse, so "2,5" reads as 2.5; "2,600"
                // also becomes 2.6, and "1.100,5" becomes "1.100.5", which fails and returns the
                // default.
                text = text.Replace(",", ".");

                if (double.TryParse(text,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out double value))
                {
                    // No clamping is done here, so a negative height is returned as typed.
                    return value;
                }

                return defaultValue;
            }

            private void CmbTipoAmbiente_SelectionChanged(object s, SelectionChangedEventArgs e) { AtualizarMinimoTomadas(); }
            private void CmbModoInsercao_SelectionChanged(object s, SelectionChangedEventArgs e) { AtualizarVisibilidadeCroqui(); }
            /// <summary>
            /// Default socket quantity is the indicative minimum but at least 1, and the default
            /// height is 300 mm; switches default to 1 at 1100 mm and luminaires to 1 at 2600 mm.
            /// </summary>
            private void BtnAdicionarTomada_Click(object s, RoutedEventArgs e) { AdicionarItemNaLista("Tomada", _cmbTomada, _txtQtdTomadas, _txtAlturaTomadas, Math.Max(1, _dados.QuantidadeMinimaTomadas), 300); }
            private void BtnAdicionarInterruptor_Click(object s, RoutedEventArgs e) { AdicionarItemNaLista("Interruptor", _cmbInterruptor, _txtQtdInterruptores, _txtAlturaInterruptores, 1, 1100); }
            private void BtnAdicionarLuminaria_Click(object s, RoutedEventArgs e) { AdicionarItemNaLista("Luminária", _cmbLuminaria, _txtQtdLuminarias, _txtAlturaLuminarias, 1, 2600); }
            private void BtnRemover_Click(object s, RoutedEventArgs e) { RemoverTomadaSelecionada(); }
            private void BtnConfirmar_Click(object s, RoutedEventArgs e) { Confirmar(); }
            /// <summary>
            /// Cancelling sets DialogResult false, so the caller gets no configuration from this
            /// window.
            /// </summary>
            private void BtnCancelar_Click(object s, RoutedEventArgs e) { DialogResult = false; Close(); }
        }
    }
}
