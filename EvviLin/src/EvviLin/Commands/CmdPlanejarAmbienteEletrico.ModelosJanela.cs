/*
 * Defines the records and dialog code used to plan the electrical devices of a Revit Space. It
 * covers a point-capture window's completion check, plain holders for device points, perimeter
 * geometry, room data and family types, a selection filter, and the planning window, which builds
 * its whole WPF layout in code. The planning window receives room data, the Space, its Level and
 * three lists of family types. It fills combo boxes from those lists and pushes entries into one
 * shared list through AdicionarItemNaLista. Its sketch canvas takes clicks, and Criar hands off to
 * Confirmar while Cancelar closes with DialogResult false.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using Label = System.Windows.Controls.Label;
using Button = System.Windows.Controls.Button;
using Grid = System.Windows.Controls.Grid;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace EvviLin.Commands
{
    public partial class CmdPlanejarAmbienteEletrico : IExternalCommand
    {
        #region JANELA VISUAL DE CAPTURA DE PONTOS NA PLANTA

        private partial class JanelaPontosPlanta : Window
        {
            private void Finalizar()
            {
                try
                {
                    foreach (var item in TodosItens())
                    {
                        if (item == null)
                            continue;

                        // A null PontosManuais list counts as missing points. For example,
                        // Quantidade 3 with two points fails and the message shows "Pontos: 2/3".
                        // Having more points than Quantidade passes.
                        if (item.PontosManuais == null || item.PontosManuais.Count < item.Quantidade)
                        {
                            Commands.CmdPlanejarAmbienteEletrico.BelravelTechDialog.ShowMessage(
                                "BELRAVEL Electric Tools - Pontos manuais",
                                "Ainda faltam pontos",
                                "Ainda faltam pontos para:\n\n" + item.ToString());
                            // Stops at the first incomplete item, so items after it are only
                            // checked on the next attempt.
                            return;
                        }
                    }

                    // DialogResult is assigned before Close so that the value the caller reads is
                    // true.
                    DialogResult = true;
                    Close();
                }
                catch
                {
                    DialogResult = false;
                    Close();
                }
            }
        }

        /// <summary>
        /// One device placement: a location, a direction vector, a mounting height in millimetres,
        /// and a PrioridadeFixa flag that starts false.
        /// </summary>
        private class PontoDispositivo
        {
            public XYZ Ponto { get; set; }
            public XYZ DirecaoParaDentro { get; set; }
            public double AlturaMm { get; set; }
            public bool PrioridadeFixa { get; set; } = false;
        }

        #endregion

        #region GEOMETRIA AVANÇADA DO AMBIENTE

        /// <summary>
        /// Box extents on all three axes, with a free-text Tipo and a width in feet. The width is
        /// kept as its own field, apart from the MaxX − MinX extent.
        /// </summary>
        private class ObstaculoPerimetro
        {
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;
            public double MinZ;
            public double MaxZ;
            public string Tipo;
            public double LarguraRealFeet;
        }

        /// <summary>
        /// A perimeter curve paired with its own length and with start and end values stored as
        /// accumulated lengths.
        /// </summary>
        private class CurvaPerimetroItem
        {
            public Curve Curva;
            public double InicioAcumulado;
            public double FimAcumulado;
            public double Comprimento;
        }

        /// <summary>
        /// A horizontal span at height Y. For example, MinX 2 and MaxX 5.5 give a Largura of 3.5.
        /// The result is negative if MinX exceeds MaxX.
        /// </summary>
        private class IntervaloLinhaSpace
        {
            public double Y;
            public double MinX;
            public double MaxX;

            public double Largura => MaxX - MinX;
        }

        #endregion

        #region FILTROS

        /// <summary>
        /// Selection filter that accepts an element only when it is a Revit Space.
        /// </summary>
        private class SpaceSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is Space;
            }

            /// <summary>
            /// Rejects every reference-level pick, so only whole elements pass through the filter.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }

        /// <summary>
        /// Room summary in metric units. The planning window shows its area and perimeter in the
        /// header and uses its name, type and minimum outlet count as starting values.
        /// </summary>
        private class DadosAmbiente
        {
            public string Nome { get; set; } = "Espaço";
            public double AreaM2 { get; set; } = 0.0;
            public double PerimetroM { get; set; } = 0.0;
            public string TipoAmbiente { get; set; } = "Geral";
            /// <summary>
            /// The default of 1 differs from PlanejarAmbienteConfig, whose minimum defaults to 0.
            /// </summary>
            public int QuantidadeMinimaTomadas { get; set; } = 1;
        }

        /// <summary>
        /// Wraps a FamilySymbol for display in the combo boxes. The preview image is built once, in
        /// the constructor, through CriarPreviewTipo.
        /// </summary>
        private class TipoFamiliaItem
        {
            public FamilySymbol Symbol { get; private set; }
            public BitmapSource Preview { get; private set; }

            public TipoFamiliaItem(FamilySymbol symbol)
            {
                Symbol = symbol;
                Preview = CriarPreviewTipo(symbol);
            }

            /// <summary>
            /// Returns "Family : Type", or the type name alone when the family name is blank. For
            /// example, family "F" with type "T" gives "F : T". Any exception returns
            /// "&lt;tipo&gt;" so that list display never throws.
            /// </summary>
            public override string ToString()
            {
                try
                {
                    string fam = Symbol.Family != null ? Symbol.Family.Name : "";
                    string tipo = Symbol.Name ?? "";

                    if (!string.IsNullOrWhiteSpace(fam))
                        return fam + " : " + tipo;

                    return tipo;
                }
                catch
                {
                    return "<tipo>";
                }
            }
        }

        /// <summary>
        /// Settings produced by the planning window. ModoInsercao is plain text, and its default
        /// matches the first entry of the insertion-mode combo, "Manual na planta". All three
        /// creation flags start false, and all three item lists start empty rather than null.
        /// </summary>
        private class PlanejarAmbienteConfig
        {
            public string NomeEspaco { get; set; } = "Espaço";
            public string TipoAmbiente { get; set; } = "Geral";
            public string ModoInsercao { get; set; } = "Manual na planta";
            public int QuantidadeMinimaTomadas { get; set; } = 0;

            public bool CriarTomadas { get; set; } = false;
            public bool CriarInterruptores { get; set; } = false;
            public bool CriarLuminarias { get; set; } = false;

            public List<ItemPlanejamento> Tomadas { get; set; } = new List<ItemPlanejamento>();
            public List<ItemPlanejamento> Interruptores { get; set; } = new List<ItemPlanejamento>();

            public bool CentralizarLuminariasNoManual { get; set; } = true;
            public List<ItemPlanejamento> Luminarias { get; set; } = new List<ItemPlanejamento>();
        }

        /// <summary>
        /// One row of the list to create: a category label, a family type, a count, a height in
        /// millimetres, and manual points. PontoManual holds a single point, while PontosManuais is
        /// the list that Finalizar counts.
        /// </summary>
        private class ItemPlanejamento
        {
            public string Categoria { get; set; } = "Tomada";
            public TipoFamiliaItem Tipo { get; set; }
            public int Quantidade { get; set; }
            public double AlturaMm { get; set; } = 0.0;
            public XYZ PontoManual { get; set; } = null;
            public List<XYZ> PontosManuais { get; set; } = new List<XYZ>();

            /// <summary>
            /// Builds the text shown in the list box and in Finalizar's message. For example,
            /// Categoria "Tomada", Quantidade 2, AlturaMm 300 and one point give "Tomada | 2x | 300
            /// mm | Pontos: 1/2 | F : T". The height uses format "0" with the invariant culture, so
            /// 299.6 shows as 300.
            /// </summary>
            public override string ToString()
            {
                // A missing type prints "<tipo>" instead of throwing.
                string tipoNome = Tipo != null ? Tipo.ToString() : "<tipo>";
                string pontos = PontosManuais != null && PontosManuais.Count > 0
                    ? " | Pontos: " + PontosManuais.Count + "/" + Quantidade
                    : " | Pontos: 0/" + Quantidade;

                return Categoria
                    + " | " + Quantidade + "x"
                    + " | " + AlturaMm.ToString("0", CultureInfo.InvariantCulture) + " mm"
                    + pontos
                    + " | " + tipoNome;
            }
        }

        private partial class PlanejarAmbienteWindow : Window
        {
            /// <summary>
            /// Inputs captured by the constructor and kept for the window's handlers.
            /// </summary>
            private readonly DadosAmbiente _dados;
            private readonly Space _space;
            private readonly Level _level;

            private readonly TextBox _txtNome;
            private readonly ComboBox _cmbTipoAmbiente;
            private readonly ComboBox _cmbModoInsercao;
            private readonly TextBlock _lblCroqui;
            private readonly Border _bordaCroqui;
            private readonly Canvas _canvasCroqui;

            /// <summary>
            /// Sketch state that persists across calls. It starts with zero offsets and a scale of
            /// 1, and CROQUI_MARGIN is a fixed 16.
            /// </summary>
            private double _croquiMinX = 0.0;
            private double _croquiMinY = 0.0;
            private double _croquiMaxY = 0.0;
            private double _croquiScale = 1.0;
            private const double CROQUI_MARGIN = 16.0;

            private readonly CheckBox _chkTomada;
            private readonly ComboBox _cmbTomada;
            private readonly TextBox _txtQtdTomadas;
            private readonly TextBox _txtAlturaTomadas;
            private readonly ListBox _lstTomadas;
            /// <summary>
            /// Backing list for added items. The reference is readonly, but its contents change as
            /// items are added and removed.
            /// </summary>
            private readonly List<ItemPlanejamento> _itensTomadas = new List<ItemPlanejamento>();

            private readonly CheckBox _chkInterruptor;
            private readonly ComboBox _cmbInterruptor;
            private readonly TextBox _txtQtdInterruptores;
            private readonly TextBox _txtAlturaInterruptores;

            private readonly CheckBox _chkLuminaria;
            private readonly CheckBox _chkCentralizarLuminariasManual;
            private readonly ComboBox _cmbLuminaria;
            private readonly TextBox _txtQtdLuminarias;
            private readonly TextBox _txtAlturaLuminarias;

            private readonly TextBlock _txtMinimoNbr;

            /// <summary>
            /// Not assigned in the constructor, so it stays null until something sets it. A
            /// cancelled dialog therefore leaves it null.
            /// </summary>
            public PlanejarAmbienteConfig Configuracao { get; private set; }

            /// <summary>
            /// Builds every control in code, which is why the readonly fields can only be assigned
            /// here. Order matters. The sketch is drawn and its visibility set only after the
            /// canvas exists. The NBR minimum text is refreshed after its TextBlock and combos
            /// exist. The style is applied last so it covers all child controls.
            /// </summary>
            public PlanejarAmbienteWindow(
                DadosAmbiente dados,
                Space space,
                Level level,
                List<TipoFamiliaItem> tiposTomada,
                List<TipoFamiliaItem> tiposInterruptor,
                List<TipoFamiliaItem> tiposLuminaria)
            {
                _dados = dados;
                _space = space;
                _level = level;

                Title = "BELRAVEL Electric Tools - Planejar Ambiente";
                Width = 940;
                // With a 1040-pixel work area, Height is 820 and MaxHeight is 1000. With a
                // 650-pixel work area, the computed 590 is raised to MinHeight 620.
                Height = Math.Min(820, SystemParameters.WorkArea.Height - 60);
                MinWidth = 820;
                MinHeight = 620;
                MaxHeight = SystemParameters.WorkArea.Height - 40;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ResizeMode = ResizeMode.CanResize;

                // Disabling horizontal scrolling makes the grid follow the window width, while
                // vertical scrolling appears only when the content is taller than the window.
                // CanContentScroll false scrolls by pixels rather than by item.
                ScrollViewer scroll = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    CanContentScroll = false
                };

                Grid g = new Grid
                {
                    Margin = new Thickness(14)
                };
                scroll.Content = g;
                Content = scroll;

                // Rows 0 to 20 are Auto, with the buttons in row 20. Rows that receive no control
                // here (1, 9 and 19) collapse to zero height.
                for (int i = 0; i < 21; i++)
                    g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // Linha final preenche sobra, evitando botões presos no fundo.
                g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                // Column 0 holds labels. Column 1 stretches for combos and add buttons. Columns 2
                // and 3 hold the quantity and height boxes and the Criar and Cancelar buttons.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });

                // The invariant culture keeps a dot as the decimal separator whatever the Windows
                // locale, so an area of 12.5 shows as "12.50".
                var cabecalho = BelravelTechStyle.Header(
                    "Planejamento elétrico do ambiente",
                    "Área: " + dados.AreaM2.ToString("0.00", CultureInfo.InvariantCulture) +
                    " m²   |   Perímetro: " + dados.PerimetroM.ToString("0.00", CultureInfo.InvariantCulture) + " m");
                Grid.SetRow(cabecalho, 0);
                Grid.SetColumnSpan(cabecalho, 4);
                g.Children.Add(cabecalho);

                AddLabel(g, "Nome do espaço:", 2, 0);
                _txtNome = new TextBox
                {
                    Text = dados.Nome,
                    Margin = new Thickness(4),
                    Height = 26
                };
                Grid.SetRow(_txtNome, 2);
                Grid.SetColumn(_txtNome, 1);
                Grid.SetColumnSpan(_txtNome, 3);
                g.Children.Add(_txtNome);

                AddLabel(g, "Tipo do ambiente:", 3, 0);

                _cmbTipoAmbiente = new ComboBox
                {
                    Margin = new Thickness(4),
                    Height = 26,
                    Background = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                    Foreground = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(14, 165, 233)),
                    BorderThickness = new Thickness(1)
                };

                _cmbTipoAmbiente.Items.Add("Geral");
                _cmbTipoAmbiente.Items.Add("Sala");
                _cmbTipoAmbiente.Items.Add("Quarto");
                _cmbTipoAmbiente.Items.Add("Cozinha");
                _cmbTipoAmbiente.Items.Add("Banheiro");
                _cmbTipoAmbiente.Items.Add("Área de Serviço");
                _cmbTipoAmbiente.Items.Add("Circulação");
                // If dados.TipoAmbiente is not one of the seven strings above, nothing becomes
                // selected. The handler is attached afterwards, so this assignment does not fire
                // it, and AtualizarMinimoTomadas runs explicitly at the end instead.
                _cmbTipoAmbiente.SelectedItem = dados.TipoAmbiente;
                _cmbTipoAmbiente.SelectionChanged += (s, e) =>
                {
                    AtualizarMinimoTomadas();
                };

                Grid.SetRow(_cmbTipoAmbiente, 3);
                Grid.SetColumn(_cmbTipoAmbiente, 1);
                Grid.SetColumnSpan(_cmbTipoAmbiente, 3);
                g.Children.Add(_cmbTipoAmbiente);

                AddLabel(g, "Modo de inserção:", 4, 0);

                _cmbModoInsercao = new ComboBox
                {
                    Margin = new Thickness(4),
                    Height = 26,
                    Background = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                    Foreground = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(14, 165, 233)),
                    BorderThickness = new Thickness(1)
                };

                _cmbModoInsercao.Items.Add("Manual na planta");
                _cmbModoInsercao.Items.Add("Automático");
                // Index 0 is "Manual na planta". The handler is attached only after this line, and
                // AtualizarVisibilidadeCroqui is called once the sketch controls have been built.
                _cmbModoInsercao.SelectedIndex = 0;
                _cmbModoInsercao.SelectionChanged += (s, e) =>
                {
                    AtualizarVisibilidadeCroqui();
                };

                Grid.SetRow(_cmbModoInsercao, 4);
                Grid.SetColumn(_cmbModoInsercao, 1);
                Grid.SetColumnSpan(_cmbModoInsercao, 3);
                g.Children.Add(_cmbModoInsercao);

                _txtMinimoNbr = new TextBlock
                {
                    Margin = new Thickness(0, 8, 0, 12),
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };

                Grid.SetRow(_txtMinimoNbr, 5);
                Grid.SetColumnSpan(_txtMinimoNbr, 4);
                g.Children.Add(_txtMinimoNbr);

                AddHeader(g, 6);

                // TOMADAS
                _chkTomada = AddCheck(g, "Tomadas", 7);
                _cmbTomada = AddCombo(g, tiposTomada, 7);
                // The default quantity is never below 1, even when the room minimum is 0 or
                // negative. Heights are millimetre text: 300 for outlets, 1100 for switches and
                // 2600 for luminaires.
                _txtQtdTomadas = AddText(g, Math.Max(1, dados.QuantidadeMinimaTomadas).ToString(), 7, 2);
                _txtAlturaTomadas = AddText(g, "300", 7, 3);

                System.Windows.Controls.Button btnAddTomada = new System.Windows.Controls.Button
                {
                    Content = "Adicionar tomada",
                    Height = 28,
                    Margin = new Thickness(4)
                };
                btnAddTomada.Click += (s, e) =>
                {
                    // The last two arguments repeat the initial values of the quantity and height
                    // boxes for this category.
                    AdicionarItemNaLista("Tomada", _cmbTomada, _txtQtdTomadas, _txtAlturaTomadas, Math.Max(1, _dados.QuantidadeMinimaTomadas), 300);
                };
                Grid.SetRow(btnAddTomada, 8);
                Grid.SetColumn(btnAddTomada, 1);
                g.Children.Add(btnAddTomada);

                // INTERRUPTORES
                _chkInterruptor = AddCheck(g, "Interruptores", 10);
                _cmbInterruptor = AddCombo(g, tiposInterruptor, 10);
                _txtQtdInterruptores = AddText(g, "1", 10, 2);
                _txtAlturaInterruptores = AddText(g, "1100", 10, 3);

                System.Windows.Controls.Button btnAddInterruptor = new System.Windows.Controls.Button
                {
                    Content = "Adicionar interruptor",
                    Height = 28,
                    Margin = new Thickness(4)
                };
                btnAddInterruptor.Click += (s, e) =>
                {
                    // Switch entry, using 1 unit at 1100 mm to match the boxes above.
                    AdicionarItemNaLista("Interruptor", _cmbInterruptor, _txtQtdInterruptores, _txtAlturaInterruptores, 1, 1100);
                };
                Grid.SetRow(btnAddInterruptor, 11);
                Grid.SetColumn(btnAddInterruptor, 1);
                g.Children.Add(btnAddInterruptor);

                // LUMINÁRIAS
                _chkLuminaria = AddCheck(g, "Luminárias", 12);
                _cmbLuminaria = AddCombo(g, tiposLuminaria, 12);
                _txtQtdLuminarias = AddText(g, "1", 12, 2);
                _txtAlturaLuminarias = AddText(g, "2600", 12, 3);

                System.Windows.Controls.Button btnAddLuminaria = new System.Windows.Controls.Button
                {
                    Content = "Adicionar luminária",
                    Height = 28,
                    Margin = new Thickness(4)
                };
                btnAddLuminaria.Click += (s, e) =>
                {
                    // Luminaire entry, using 1 unit at 2600 mm to match the boxes above.
                    AdicionarItemNaLista("Luminária", _cmbLuminaria, _txtQtdLuminarias, _txtAlturaLuminarias, 1, 2600);
                };
                Grid.SetRow(btnAddLuminaria, 13);
                Grid.SetColumn(btnAddLuminaria, 1);
                g.Children.Add(btnAddLuminaria);

                System.Windows.Controls.Button btnRemover = new System.Windows.Controls.Button
                {
                    Content = "Remover selecionado",
                    Height = 28,
                    Margin = new Thickness(4)
                };
                // Removes through the same method whatever the category of the selected entry,
                // since all categories share one list.
                btnRemover.Click += (s, e) =>
                {
                    RemoverTomadaSelecionada();
                };
                Grid.SetRow(btnRemover, 13);
                Grid.SetColumn(btnRemover, 2);
                Grid.SetColumnSpan(btnRemover, 2);
                g.Children.Add(btnRemover);

                var lblLista = new TextBlock
                {
                    Text = "Itens adicionados para criar:",
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(4, 12, 4, 4)
                };
                Grid.SetRow(lblLista, 14);
                Grid.SetColumn(lblLista, 0);
                Grid.SetColumnSpan(lblLista, 4);
                g.Children.Add(lblLista);

                // A single list box shows the items of every category.
                _lstTomadas = new ListBox
                {
                    Height = 78,
                    Margin = new Thickness(4)
                };
                Grid.SetRow(_lstTomadas, 15);
                Grid.SetColumn(_lstTomadas, 0);
                Grid.SetColumnSpan(_lstTomadas, 4);
                g.Children.Add(_lstTomadas);

                _lblCroqui = new TextBlock
                {
                    Text = "Croqui do ambiente: selecione um item na lista e clique no croqui para definir pontos manuais.",
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(4, 8, 4, 4)
                };
                Grid.SetRow(_lblCroqui, 16);
                Grid.SetColumn(_lblCroqui, 0);
                Grid.SetColumnSpan(_lblCroqui, 4);
                g.Children.Add(_lblCroqui);

                _bordaCroqui = new Border
                {
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(4),
                    Height = 125
                };
                Grid.SetRow(_bordaCroqui, 17);
                Grid.SetColumn(_bordaCroqui, 0);
                Grid.SetColumnSpan(_bordaCroqui, 4);
                g.Children.Add(_bordaCroqui);

                // The canvas height matches the 125 of its border. The white background lets
                // clicks on empty areas reach MouseLeftButtonDown, because a WPF Canvas with no
                // background does not hit-test its empty space.
                _canvasCroqui = new Canvas
                {
                    Background = Brushes.White,
                    Height = 125
                };
                _canvasCroqui.MouseLeftButtonDown += CanvasCroqui_MouseLeftButtonDown;
                _bordaCroqui.Child = _canvasCroqui;

                // Drawn once during construction.
                DesenharCroqui();
                AtualizarVisibilidadeCroqui();

                var lblObs = new TextBlock
                {
                    Text = "Observação: a quantidade mínima pela NBR 5410 é indicativa. Modo Automático distribui os dispositivos. Manual na planta captura pontos após fechar esta janela. No modo manual, o plugin pergunta se você deseja centralizar/distribuir as luminárias automaticamente ou posicioná-las manualmente.",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 14, 0, 14)
                };
                Grid.SetRow(lblObs, 18);
                Grid.SetColumnSpan(lblObs, 4);
                g.Children.Add(lblObs);

                Button btnCriar = new Button
                {
                    Content = "Criar",
                    Width = 100,
                    Height = 32,
                    Margin = new Thickness(4),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                btnCriar.Click += (s, e) => Confirmar();
                Grid.SetRow(btnCriar, 20);
                Grid.SetColumn(btnCriar, 2);
                g.Children.Add(btnCriar);

                Button btnCancelar = new Button
                {
                    Content = "Cancelar",
                    Width = 100,
                    Height = 32,
                    Margin = new Thickness(4),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                btnCancelar.Click += (s, e) =>
                {
                    // A cancel leaves Configuracao as it was, which is null unless it was set
                    // earlier.
                    DialogResult = false;
                    Close();
                };
                Grid.SetRow(btnCancelar, 20);
                Grid.SetColumn(btnCancelar, 3);
                g.Children.Add(btnCancelar);

                // Runs once so the minimum text is filled at startup, because setting SelectedItem
                // earlier did not raise the handler.
                AtualizarMinimoTomadas();
                // Called last so the window style reaches every control added above.
                BelravelTechStyle.ApplyWindow(this);
            }
        }

        #endregion
    }
}
