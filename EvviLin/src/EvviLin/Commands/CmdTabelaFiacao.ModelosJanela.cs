/*
 * Gives the command's window a dark style for its combo boxes, reads a stored percentage from the
 * Revit project, and declares the data holders the command fills. StyleCombo sets the box colours
 * and an item style, then hands the box to ApplyBelravelComboBoxTemplate, which replaces the
 * control's whole visual template. BelravelSobraFiacaoTabelaService.Ler reads a text value from
 * Extensible Storage on the project information element and returns 10 whenever anything is
 * missing, unparsable, out of range or throws. That fallback of 10 matches the default
 * SobraPercentual in TabelaFiacaoOpcoes. The remaining classes hold data only and have no
 * behaviour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using Panel = System.Windows.Controls.Panel;

namespace EvviLin.Commands
{
    public partial class CmdTabelaFiacao : IExternalCommand
    {
        private partial class JanelaTabelaFiacaoNova : Window
        {
            /// <summary>
            /// Colours the closed box and styles every dropdown item, then swaps in the custom
            /// template.
            /// </summary>
            private void StyleCombo(ComboBox combo)
            {
                // A null box is ignored, so callers can pass controls that may not exist yet.
                if (combo == null) return;

                combo.Background = BelravelBrush(51, 65, 85);
                combo.Foreground = Brushes.White;
                combo.BorderBrush = _border;
                combo.BorderThickness = new Thickness(1);
                combo.Padding = new Thickness(8, 0, 8, 0);
                combo.HorizontalContentAlignment = HorizontalAlignment.Left;
                combo.VerticalContentAlignment = VerticalAlignment.Center;

                var itemStyle = new Style(typeof(ComboBoxItem));
                itemStyle.Setters.Add(new Setter(BackgroundProperty, BelravelBrush(51, 65, 85)));
                itemStyle.Setters.Add(new Setter(ForegroundProperty, Brushes.White));
                itemStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 5, 8, 5)));

                var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                hover.Setters.Add(new Setter(BackgroundProperty, BelravelBrush(30, 64, 105)));
                hover.Setters.Add(new Setter(ForegroundProperty, Brushes.White));
                itemStyle.Triggers.Add(hover);

                // ComboBoxItem derives from ListBoxItem, so this selection trigger applies to it.
                // It is added after the hover trigger, so an item that is both selected and under
                // the mouse shows the selected colour.
                var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
                selected.Setters.Add(new Setter(BackgroundProperty, BelravelBrush(14, 116, 144)));
                selected.Setters.Add(new Setter(ForegroundProperty, Brushes.White));
                itemStyle.Triggers.Add(selected);

                combo.ItemContainerStyle = itemStyle;

                // The template is applied last. If building it fails, the colours and item style
                // set above still stay on the box.
                ApplyBelravelComboBoxTemplate(combo);
            }

            /// <summary>
            /// Builds the template in code with FrameworkElementFactory. The root Grid stacks four
            /// layers in one cell: the border, the text-and-arrow grid, a transparent toggle and
            /// the popup. Later children draw on top of earlier ones.
            /// </summary>
            private void ApplyBelravelComboBoxTemplate(ComboBox combo)
            {
                try
                {
                    if (combo == null) return;

                    var bg = BelravelBrush(51, 65, 85);
                    var fg = Brushes.White;
                    var br = _border;

                    var root = new FrameworkElementFactory(typeof(Grid));
                    root.SetValue(Panel.BackgroundProperty, bg);

                    var mainBorder = new FrameworkElementFactory(typeof(Border));
                    mainBorder.SetValue(Border.BackgroundProperty, bg);
                    mainBorder.SetValue(Border.BorderBrushProperty, br);
                    mainBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                    root.AppendChild(mainBorder);

                    var grid = new FrameworkElementFactory(typeof(Grid));
                    grid.SetValue(Panel.BackgroundProperty, bg);
                    // The selected text goes in column 0 and the arrow in column 1. Without column
                    // definitions on this grid, both would land in the same cell.
                    BelravelColunasTemplate.AdicionarAoCarregar(grid, 28);

                    var contentText = new FrameworkElementFactory(typeof(TextBlock));
                    contentText.SetValue(TextBlock.ForegroundProperty, fg);
                    contentText.SetValue(TextBlock.BackgroundProperty, bg);
                    contentText.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
                    contentText.SetValue(MarginProperty, new Thickness(8, 0, 4, 0));
                    contentText.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                    // The box shows SelectionBoxItem as plain text instead of through a
                    // ContentPresenter, so long selections are cut off with an ellipsis.
                    contentText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("SelectionBoxItem")
                    {
                        RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                    });
                    contentText.SetValue(Grid.ColumnProperty, 0);
                    grid.AppendChild(contentText);

                    var arrow = new FrameworkElementFactory(typeof(TextBlock));
                    arrow.SetValue(TextBlock.TextProperty, "▾");
                    arrow.SetValue(TextBlock.ForegroundProperty, fg);
                    arrow.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
                    arrow.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
                    arrow.SetValue(Grid.ColumnProperty, 1);
                    grid.AppendChild(arrow);

                    root.AppendChild(grid);

                    // The toggle is appended after the content grid, so it covers the whole box
                    // and takes every click. Its two-way IsChecked binding is what opens and
                    // closes the dropdown.
                    var toggle = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
                    toggle.Name = "ToggleButton";
                    // Keeping the toggle unfocusable leaves keyboard focus on the ComboBox itself.
                    toggle.SetValue(UIElement.FocusableProperty, false);
                    toggle.SetValue(BackgroundProperty, Brushes.Transparent);
                    toggle.SetValue(BorderBrushProperty, Brushes.Transparent);
                    toggle.SetValue(BorderThicknessProperty, new Thickness(0));
                    toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                        new System.Windows.Data.Binding("IsDropDownOpen")
                        {
                            Mode = System.Windows.Data.BindingMode.TwoWay,
                            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });
                    // The toggle's template is a single Border with a Transparent brush, not a
                    // null one. A Transparent brush still receives mouse hits, so the invisible
                    // toggle stays clickable.
                    var toggleBorder = new FrameworkElementFactory(typeof(Border));
                    toggleBorder.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                    var fakeTemplate = new ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton))
                    {
                        VisualTree = toggleBorder
                    };
                    toggle.SetValue(TemplateProperty, fakeTemplate);
                    root.AppendChild(toggle);

                    var popup = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
                    // PART_Popup is the part name ComboBox looks for in its template to manage its
                    // dropdown.
                    popup.Name = "PART_Popup";
                    popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
                    popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
                    popup.SetValue(UIElement.FocusableProperty, false);
                    // This binding is one-way only. When the popup closes, the box changes
                    // IsDropDownOpen, and that change flows back through the binding.
                    popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty,
                        new System.Windows.Data.Binding("IsDropDownOpen")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });

                    var popupBorder = new FrameworkElementFactory(typeof(Border));
                    popupBorder.SetValue(Border.BackgroundProperty, bg);
                    popupBorder.SetValue(Border.BorderBrushProperty, br);
                    popupBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                    // The list stops growing at 320 units of height; past that, the ScrollViewer
                    // below adds a vertical scrollbar.
                    popupBorder.SetValue(MaxHeightProperty, 320.0);
                    // The dropdown is always at least as wide as the closed box. With horizontal
                    // scrolling disabled, items fit that width.
                    popupBorder.SetBinding(MinWidthProperty,
                        new System.Windows.Data.Binding("ActualWidth")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });

                    var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
                    scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
                    scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
                    var itemsPresenter = new FrameworkElementFactory(typeof(ItemsPresenter));
                    scroll.AppendChild(itemsPresenter);
                    popupBorder.AppendChild(scroll);
                    popup.AppendChild(popupBorder);
                    root.AppendChild(popup);

                    var template = new ControlTemplate(typeof(ComboBox))
                    {
                        VisualTree = root
                    };

                    combo.Template = template;
                    // Forces the new visual tree to be built now instead of at the next layout
                    // pass.
                    combo.ApplyTemplate();
                }
                catch
                {
                    // Se algum ambiente do Revit bloquear o template personalizado, o estilo padrão é mantido.
                }
            }
        }

        /// <summary>
        /// Registros starts as an empty list, so items can be added without a null check. Registro
        /// has no initializer and stays null until it is set.
        /// </summary>
        private class GrupoArredondamentoBelravel
        {
            public string Chave;
            public double Ordem;
            public double Bruto;
            public double Resto;
            public double Alocado;
            public RegistroTabelaNovo Registro;
            public List<RegistroTabelaNovo> Registros = new List<RegistroTabelaNovo>();
        }


        /// <summary>
        /// Reads the percentage from an Extensible Storage entity on the project information
        /// element, using the fixed schema GUID and field name below.
        /// </summary>
        private static class BelravelSobraFiacaoTabelaService
        {
            private static readonly Guid SchemaGuid = new Guid("A6F5D3B2-7C41-4D19-9E8A-5C2B6F7A1D30");
            private const string CampoSobra = "SobraPercentual";

            public static double Ler(Document doc)
            {
                try
                {
                    if (doc == null || doc.ProjectInformation == null)
                        return 10.0;

                    // Schema.Lookup returns null when the schema is not loaded in this session. In
                    // that case the default of 10 is used.
                    Schema schema = Schema.Lookup(SchemaGuid);
                    if (schema == null)
                        return 10.0;

                    Entity entity = doc.ProjectInformation.GetEntity(schema);
                    // An invalid entity means the project information holds no data for this
                    // schema.
                    if (!entity.IsValid())
                        return 10.0;

                    Field field = schema.GetField(CampoSobra);
                    if (field == null)
                        return 10.0;

                    // The value is stored as a string and parsed here. If the field is not a
                    // string, Get throws and the catch returns 10.
                    string raw = entity.Get<string>(field) ?? string.Empty;
                    // The invariant culture is tried first, then the current culture. For example,
                    // "12.5" gives 12.5 right away. "12,5" fails the invariant parse because Float
                    // does not allow a comma, then gives 12.5 under a culture that uses a decimal
                    // comma; under one that does not, both parses fail and 10 is returned.
                    if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) &&
                        !double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
                        return 10.0;

                    // The range 0 to 100 is inclusive. "NaN" parses successfully but fails both
                    // comparisons, so it also falls back to 10.
                    return v >= 0 && v <= 100 ? v : 10.0;
                }
                catch
                {
                    return 10.0;
                }
            }
        }

        /// <summary>
        /// Default options: every table type is on except GerarDetalhada and GerarResumoCabos. The
        /// percentage defaults to 10, the same fallback Ler uses, and ArredondamentoM defaults to
        /// 1.0.
        /// </summary>
        private class TabelaFiacaoOpcoes
        {
            public string QdcSelecionado { get; set; } = "Todos Os Painéis Disponíveis";
            public double SobraPercentual { get; set; } = 10.0;
            public double ArredondamentoM { get; set; } = 1.0;
            public bool GerarDetalhada { get; set; }
            public bool GerarResumoCabos { get; set; }
            public bool GerarPorCircuito { get; set; } = true;
            public bool GerarCabosPorAmbiente { get; set; } = true;
            public bool GerarListaCabos { get; set; } = true;
            public bool GerarResumoFiacao { get; set; } = true;
            public string ProjetoNome { get; set; } = "";
            public string VistaBaseNome { get; set; } = "";
        }

        /// <summary>
        /// These string fields have no initializer and are null until assigned, unlike the ones in
        /// RegistroTabelaNovo.
        /// </summary>
        private class RegistroFiacaoNovo
        {
            public string Qdc;
            public string Ambiente;
            public string Circuito;
            public string Condutor;
            public string Secao;
            public int Quantidade;
            public double EletrodutoM;
            public double LiquidoM;
            public string TipoCabo;
            public string EletrodutoId;
        }

        /// <summary>
        /// Every string field starts as an empty string, so reading one never gives null unless
        /// null is assigned explicitly.
        /// </summary>
        private class RegistroTabelaNovo
        {
            public string TabelaTipo = "";
            public string Qdc = "";
            public string Ambiente = "";
            public string Circuito = "";
            public string Condutor = "";
            public string Secao = "";
            public int Quantidade;
            public string TipoCabo = "";
            public string Cor = "";
            public string Item = "";
            public string Valor = "";
            public string Bloco = "";
            public string Origem = "";
            public string EletrodutoId = "";
            public double EletrodutoM;
            public double LiquidoM;
            public double SobraPercentual;
            public double FinalM;
            public int Ordem;
        }

        /// <summary>
        /// Pairs a parameter name with a title; both are null until set.
        /// </summary>
        private class CampoSchedule
        {
            public string Parametro;
            public string Titulo;
        }
    }
}
