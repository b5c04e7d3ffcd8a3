/*
 * Supplies the pieces around the automatic conduit command's settings dialog. A Revit selection
 * filter limits picking to family instances, MEP curves and a set of electrical categories. WPF
 * helpers build the dark-themed header, cards, labels, radio buttons, footer buttons and a custom
 * ComboBox template. The three Update...State methods enable or disable the level and distance
 * inputs to match the checked route options. SaveAndClose then reads those same controls,
 * validates them and packs them into an EletrodutoConfig before closing the dialog with
 * DialogResult true. ConnectionCandidate carries one end of a route together with its routing
 * settings, and CloneForRoute copies it property by property.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Grid = System.Windows.Controls.Grid;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        /// <summary>
        /// Revit calls AllowElement for each element under the cursor during a pick, and returning
        /// false stops that element from highlighting or being picked. AllowReference accepts every
        /// reference, so only the element test narrows the pick.
        /// </summary>
        private class ElementSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                // A null element is rejected before any member is touched.
                if (elem == null) return false;

                // Deixa entrar:
                // - FamilyInstance: caixas, tomadas, dispositivos, QDCs etc.
                // - MEPCurve: eletrodutos
                if (elem is FamilyInstance) return true;
                if (elem is MEPCurve) return true;

                // Only elements that are neither family instances nor MEP curves reach the
                // category test, and those with no category are rejected.
                if (elem.Category == null) return false;

                BuiltInCategory cat;
                try
                {
                    // BelravelIdInt turns the category id into a number that is cast to
                    // BuiltInCategory. Casting an integer to an enum does not throw, so a category
                    // outside the built-in list simply fails every comparison below and ends at
                    // false.
                    cat = (BuiltInCategory)BelravelIdInt(elem.Category.Id);
                }
                catch
                {
                    // If the conversion throws, the element is let through rather than blocked, so
                    // the category list is skipped for it.
                    return true;
                }

                // Categorias elétricas comuns de equipamento/dispositivo/eletroduto.
                if (cat == BuiltInCategory.OST_ElectricalEquipment ||
                    cat == BuiltInCategory.OST_ElectricalFixtures ||
                    cat == BuiltInCategory.OST_LightingFixtures ||
                    cat == BuiltInCategory.OST_LightingDevices ||
                    cat == BuiltInCategory.OST_CommunicationDevices ||
                    cat == BuiltInCategory.OST_DataDevices ||
                    cat == BuiltInCategory.OST_FireAlarmDevices ||
                    cat == BuiltInCategory.OST_Conduit ||
                    cat == BuiltInCategory.OST_ConduitFitting)
                {
                    // Only these nine categories pass here. The test is plain equality on the
                    // category id, so an element whose category is anything else falls through to
                    // false.
                    return true;
                }

                return false;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return true;
            }
        }

        private partial class EletrodutoConfigWindow : Window
        {
            /// <summary>
            /// Replaces the ComboBox's whole control template with one built in code: a Grid
            /// holding a ToggleButton that shows the selected item and an arrow, plus a Popup
            /// listing the items. Template is assigned only at the end and any exception is
            /// swallowed, so a failure during construction leaves the combo with the template it
            /// already had.
            /// </summary>
            private static void BelravelApplyComboBoxTemplate(ComboBox combo)
            {
                try
                {
                    if (combo == null) return;
                    // The same two brushes are reused for the toggle, the closed face and the
                    // drop-down border, so the open list matches the closed control.
                    Brush combo_bg = BrushFromHex("#334155");
                    Brush combo_border = BrushFromHex("#0EA5E9");

                    var grid = new FrameworkElementFactory(typeof(Grid));

                    var toggle = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
                    toggle.Name = "ToggleButton";
                    // The toggle is not focusable, so keyboard focus stays on the ComboBox itself.
                    toggle.SetValue(UIElement.FocusableProperty, false);
                    toggle.SetValue(Control.BackgroundProperty, combo_bg);
                    toggle.SetValue(Control.BorderBrushProperty, combo_border);
                    toggle.SetValue(Control.BorderThicknessProperty, new Thickness(1));
                    toggle.SetValue(Control.PaddingProperty, new Thickness(0));
                    toggle.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
                    toggle.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch);
                    // IsChecked is bound two-way to the ComboBox's IsDropDownOpen, so clicking the
                    // toggle opens or closes the list, and closing the list unchecks the toggle.
                    toggle.SetBinding(
                        System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                        new System.Windows.Data.Binding("IsDropDownOpen")
                        {
                            Mode = System.Windows.Data.BindingMode.TwoWay,
                            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });

                    // The toggle gets a template of its own: a Border whose background, brush and
                    // thickness are bound to the toggle, which is the templated parent at this
                    // level. The colours set on the toggle above are therefore what actually
                    // shows, instead of the ToggleButton's default look.
                    var border = new FrameworkElementFactory(typeof(Border));
                    border.SetBinding(
                        Border.BackgroundProperty,
                        new System.Windows.Data.Binding("Background")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });
                    border.SetBinding(
                        Border.BorderBrushProperty,
                        new System.Windows.Data.Binding("BorderBrush")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });
                    border.SetBinding(
                        Border.BorderThicknessProperty,
                        new System.Windows.Data.Binding("BorderThickness")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });

                    // The ContentPresenter shows the toggle's content, which is the selectedBox
                    // grid appended below, and stretching makes that grid fill the border.
                    var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
                    contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                    contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
                    border.AppendChild(contentPresenter);

                    var toggleTemplate = new ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton));
                    toggleTemplate.VisualTree = border;
                    toggle.SetValue(Control.TemplateProperty, toggleTemplate);

                    // selectedBox is the visible face of the closed combo, and ClipToBounds keeps
                    // its text from drawing past the box edge.
                    var selectedBox = new FrameworkElementFactory(typeof(Grid));
                    selectedBox.SetValue(Panel.BackgroundProperty, combo_bg);
                    selectedBox.SetValue(UIElement.ClipToBoundsProperty, true);

                    // The fixed 26-pixel second column holds the arrow glyph. The first column
                    // takes the rest, and long text is trimmed with an ellipsis before it reaches
                    // the arrow. A Grid takes no ColumnDefinition as a template child, so the
                    // columns are added once the Grid is loaded.
                    BelravelColunasTemplate.AdicionarAoCarregar(selectedBox, 26);

                    var selectedText = new FrameworkElementFactory(typeof(TextBlock));
                    selectedText.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 4, 0));
                    selectedText.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                    selectedText.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
                    selectedText.SetValue(TextBlock.ForegroundProperty, Brushes.White);
                    selectedText.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                    // This factory belongs to the ComboBox template rather than the toggle's
                    // template, so TemplatedParent resolves to the ComboBox. SelectionBoxItem is
                    // the ComboBox property holding what the closed box should show.
                    selectedText.SetBinding(
                        TextBlock.TextProperty,
                        new System.Windows.Data.Binding("SelectionBoxItem")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });
                    selectedText.SetValue(Grid.ColumnProperty, 0);
                    selectedBox.AppendChild(selectedText);

                    // The arrow glyph sits centred in the fixed second column, so the trimmed text
                    // in column 0 never covers it.
                    var selectedArrow = new FrameworkElementFactory(typeof(TextBlock));
                    selectedArrow.SetValue(TextBlock.TextProperty, "▾");
                    selectedArrow.SetValue(TextBlock.ForegroundProperty, BrushFromHex("#E2E8F0"));
                    selectedArrow.SetValue(TextBlock.FontSizeProperty, 11.0);
                    selectedArrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                    selectedArrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                    selectedArrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 2, 0));
                    selectedArrow.SetValue(Grid.ColumnProperty, 1);
                    selectedBox.AppendChild(selectedArrow);

                    toggle.AppendChild(selectedBox);
                    grid.AppendChild(toggle);

                    var popup = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
                    // PART_Popup is the template part name WPF's ComboBox looks up for its
                    // drop-down. The popup opens below the control, and because transparency is
                    // allowed it can slide in.
                    popup.Name = "PART_Popup";
                    popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
                    popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
                    popup.SetValue(UIElement.FocusableProperty, false);
                    popup.SetValue(System.Windows.Controls.Primitives.Popup.PopupAnimationProperty, System.Windows.Controls.Primitives.PopupAnimation.Slide);
                    // IsOpen follows the ComboBox's IsDropDownOpen, the same property the toggle
                    // drives, so the toggle and the list stay in step.
                    popup.SetBinding(
                        System.Windows.Controls.Primitives.Popup.IsOpenProperty,
                        new System.Windows.Data.Binding("IsDropDownOpen")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                        });

                    var popupBorder = new FrameworkElementFactory(typeof(Border));
                    popupBorder.SetValue(Border.BackgroundProperty, combo_bg);
                    popupBorder.SetValue(Border.BorderBrushProperty, combo_border);
                    popupBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                    // The list is at most 360 units high and at least 240 wide. Longer or wider
                    // content scrolls inside the ScrollViewer below instead of growing the popup.
                    popupBorder.SetValue(FrameworkElement.MaxHeightProperty, 360.0);
                    popupBorder.SetValue(FrameworkElement.MinWidthProperty, 240.0);

                    var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
                    scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
                    scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);

                    // ItemsPresenter marks where the ComboBox places its generated items; without
                    // it the popup would show nothing.
                    var itemsPresenter = new FrameworkElementFactory(typeof(ItemsPresenter));
                    scroll.AppendChild(itemsPresenter);
                    popupBorder.AppendChild(scroll);
                    popup.AppendChild(popupBorder);

                    grid.AppendChild(popup);

                    // Assigned last, so an exception anywhere above never leaves a half-built
                    // template on the combo.
                    var template = new ControlTemplate(typeof(ComboBox));
                    template.VisualTree = grid;
                    combo.Template = template;
                }
                catch { }
            }

            /// <summary>
            /// Parses a colour string such as "#334155" with BrushConverter. A string it cannot
            /// parse makes it throw; only the calls inside BelravelApplyComboBoxTemplate sit in a
            /// try block.
            /// </summary>
            private static Brush BrushFromHex(string hex)
            {
                return (Brush)new BrushConverter().ConvertFromString(hex);
            }

            /// <summary>
            /// Builds the top banner, with a bold title and a wrapping subtitle stacked over a
            /// gradient. The start and end points are relative to the border's bounds, so the
            /// gradient runs left to right across its full width.
            /// </summary>
            private static Border CreateHeader(string title, string subtitle)
            {
                var grad = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 0)
                };
                grad.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#0A8FE8"), 0));
                grad.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#08D19A"), 1));

                var panel = new StackPanel();
                panel.Children.Add(new TextBlock
                {
                    Text = title,
                    Foreground = Brushes.White,
                    FontSize = 24,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 6)
                });

                panel.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    Foreground = BrushFromHex("#EAF7FF"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap
                });

                return new Border
                {
                    Background = grad,
                    CornerRadius = new CornerRadius(14),
                    Margin = new Thickness(14, 14, 14, 10),
                    Padding = new Thickness(18, 18, 18, 18),
                    Child = panel
                };
            }

            /// <summary>
            /// Builds a bordered dark panel with a bold title and an optional description. When
            /// description is null, empty or whitespace, only the title is added and the 12-unit
            /// gap that the description would have added below it is absent.
            /// </summary>
            private static Border CreateCard(string title, string description)
            {
                var inner = new StackPanel();
                inner.Children.Add(new TextBlock
                {
                    Text = title,
                    Foreground = Brushes.White,
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 4)
                });

                if (!string.IsNullOrWhiteSpace(description))
                {
                    inner.Children.Add(new TextBlock
                    {
                        Text = description,
                        Foreground = BrushFromHex("#CBD5E1"),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 12)
                    });
                }

                return new Border
                {
                    Background = BrushFromHex("#1F2937"),
                    BorderBrush = BrushFromHex("#0EA5E9"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14),
                    Margin = new Thickness(0, 0, 0, 12),
                    Child = inner
                };
            }

            private static TextBlock CreateLabel(string text)
            {
                return new TextBlock
                {
                    Text = text,
                    Foreground = BrushFromHex("#FFFFFF"),
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 6)
                };
            }

            /// <summary>
            /// Every radio made here joins the same QdcExitPreference group, so WPF unchecks the
            /// others in that group when one is checked. isChecked only sets the starting state.
            /// </summary>
            private static RadioButton CreateRadio(string text, bool isChecked)
            {
                var rb = new RadioButton();
                rb.Content = text;
                rb.GroupName = "QdcExitPreference";
                rb.IsChecked = isChecked;
                rb.Foreground = Brushes.White;
                rb.Margin = new Thickness(0, 3, 0, 5);
                return rb;
            }

            private static Button CreateFooterButton(string text, bool primary)
            {
                string normalized = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim().ToLowerInvariant();

                string bg = primary ? "#2563EB" : "#1F2937";
                string border = primary ? "#38BDF8" : "#4B5563";

                if (normalized == "cancelar")
                {
                    bg = "#DC2626";
                    border = "#F87171";
                }
                else if (normalized == "selecionar todos")
                {
                    bg = "#08D19A";
                    border = "#4ADE80";
                }

                var btn = new Button
                {
                    Content = text,
                    Width = primary ? 118 : 104,
                    Height = 34,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    Background = BrushFromHex(bg),
                    BorderBrush = BrushFromHex(border),
                    BorderThickness = new Thickness(1)
                };
                return btn;
            }

            /// <summary>
            /// Shows a modal warning with a single OK button. Any exception from MessageBox.Show is
            /// swallowed, so a failed warning never propagates to the validation code that calls
            /// it.
            /// </summary>
            private static void ShowTechWarning(string message)
            {
                try
                {
                    MessageBox.Show(
                        message,
                        "BELRAVEL Electric Tools - Eletroduto Automático",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                catch { }
            }

            /// <summary>
            /// The floor level and below-floor distance apply only to the bottom exit, so they are
            /// enabled only while _saidaInferior is checked. The null checks let this run while
            /// some of these controls are still unassigned.
            /// </summary>
            private void UpdateFloorControlsState()
            {
                bool takeBelowFloor = _saidaInferior != null && _saidaInferior.IsChecked == true;

                if (_nivelPisoCombo != null) _nivelPisoCombo.IsEnabled = takeBelowFloor;
                if (_abaixoPisoText != null) _abaixoPisoText.IsEnabled = takeBelowFloor;
            }

            /// <summary>
            /// Same pattern for the direct-from-panel route: its level combo and clearance box are
            /// enabled only while _rotaDiretaQdc is checked.
            /// </summary>
            private void UpdateDirectRouteControlsState()
            {
                bool direct = _rotaDiretaQdc != null && _rotaDiretaQdc.IsChecked == true;

                if (_nivelRotaDiretaCombo != null) _nivelRotaDiretaCombo.IsEnabled = direct;
                if (_folgaRotaDiretaText != null) _folgaRotaDiretaText.IsEnabled = direct;
            }

            /// <summary>
            /// Same pattern for device-to-device routing under the floor, keyed on
            /// _rotaDispositivosPeloPiso.
            /// </summary>
            private void UpdateDeviceFloorControlsState()
            {
                bool devicePisoMode = _rotaDispositivosPeloPiso != null && _rotaDispositivosPeloPiso.IsChecked == true;

                if (_nivelDispositivosPisoCombo != null) _nivelDispositivosPisoCombo.IsEnabled = devicePisoMode;
                if (_abaixoDispositivosPisoText != null) _abaixoDispositivosPisoText.IsEnabled = devicePisoMode;
            }

            /// <summary>
            /// Validates in a fixed order: conduit type, diameter, bottom-exit distance,
            /// direct-route level and clearance, device floor level and distance, then exit
            /// preference. The first failure shows a warning and returns, leaving the window open
            /// and Config untouched. Config is built and the dialog closed only when every check
            /// passes.
            /// </summary>
            private void SaveAndClose()
            {
                var selectedType = _tipoCombo.SelectedItem as ConduitTypeItem;
                if (selectedType == null || selectedType.Type == null)
                {
                    ShowTechWarning("Selecione um tipo de eletroduto.");
                    return;
                }

                // A selected item that is not a boxed double leaves the 20 mm default in place.
                double diameter = 20.0;
                if (_diametroCombo.SelectedItem is double)
                    diameter = (double)_diametroCombo.SelectedItem;

                // manualOffset is never changed in this method, so Config always receives 0.0 for
                // the manual panel offset.
                double manualOffset = 0.0;
                ElementId floorLevelId = ElementId.InvalidElementId;

                // The floor level is taken whenever one is selected, even when the bottom exit is
                // not chosen. The distance below the floor, by contrast, is parsed only for the
                // bottom exit.
                var selectedLevel = _nivelPisoCombo.SelectedItem as LevelItem;
                if (selectedLevel != null)
                {
                    floorLevelId = selectedLevel.Id;
                }

                // The 100 mm default is kept when the bottom exit is off or its text is blank.
                double belowFloorMm = 100.0;
                if (_saidaInferior.IsChecked == true)
                {
                    // Commas become dots before invariant parsing, so "150,5" and "150.5" both
                    // give 150.5, while "1,500" becomes 1.5 rather than 1500.
                    string belowText = (_abaixoPisoText.Text ?? string.Empty).Trim().Replace(",", ".");
                    if (!string.IsNullOrWhiteSpace(belowText))
                    {
                        if (!double.TryParse(belowText, NumberStyles.Float, CultureInfo.InvariantCulture, out belowFloorMm))
                        {
                            ShowTechWarning("Informe uma distância abaixo do piso válida em mm. Ex.: 100, 150 ou 200.");
                            return;
                        }

                        // A negative entry is taken as its magnitude, so -150 becomes 150 and the
                        // value always reads as a depth below the floor.
                        if (belowFloorMm < 0.0)
                            belowFloorMm = Math.Abs(belowFloorMm);
                    }
                }

                bool directFromPanelMode = _rotaDiretaQdc != null && _rotaDiretaQdc.IsChecked == true;
                double directRouteClearanceMm = 0.0;
                ElementId directRouteLevelId = ElementId.InvalidElementId;
                double directRouteLevelElevationFeet = 0.0;

                if (directFromPanelMode)
                {
                    var directLevel = _nivelRotaDiretaCombo != null ? _nivelRotaDiretaCombo.SelectedItem as LevelItem : null;
                    // In direct mode a level is required, because its id and elevation define the
                    // plane of the direct route.
                    if (directLevel == null)
                    {
                        ShowTechWarning("Selecione o nível que será usado como plano da rota direta.");
                        return;
                    }

                    directRouteLevelId = directLevel.Id;
                    directRouteLevelElevationFeet = directLevel.ElevationFeet;

                    // A blank clearance is rejected here, unlike the below-floor distances,
                    // because TryParse fails on an empty string. The sign is kept: positive means
                    // above the level and negative below it, as the warning explains to the user.
                    string directText = (_folgaRotaDiretaText.Text ?? string.Empty).Trim().Replace(",", ".");
                    if (!double.TryParse(directText, NumberStyles.Float, CultureInfo.InvariantCulture, out directRouteClearanceMm))
                    {
                        ShowTechWarning("Informe uma folga/deslocamento válido em mm. Use valor positivo para acima ou negativo para abaixo do nível.");
                        return;
                    }
                }

                bool deviceToDeviceFloorMode = _rotaDispositivosPeloPiso != null && _rotaDispositivosPeloPiso.IsChecked == true;
                ElementId deviceFloorLevelId = ElementId.InvalidElementId;
                double deviceFloorLevelElevationFeet = 0.0;
                double deviceBelowFloorMm = 100.0;

                if (deviceToDeviceFloorMode)
                {
                    var deviceLevel = _nivelDispositivosPisoCombo != null ? _nivelDispositivosPisoCombo.SelectedItem as LevelItem : null;
                    if (deviceLevel == null)
                    {
                        ShowTechWarning("Selecione o nível do piso para a ligação entre dispositivos.");
                        return;
                    }

                    deviceFloorLevelId = deviceLevel.Id;
                    deviceFloorLevelElevationFeet = deviceLevel.ElevationFeet;

                    // Parsed the same way as the bottom-exit distance: blank keeps 100 mm, commas
                    // become dots, and negative values are made positive.
                    string deviceBelowText = (_abaixoDispositivosPisoText.Text ?? string.Empty).Trim().Replace(",", ".");
                    if (!string.IsNullOrWhiteSpace(deviceBelowText))
                    {
                        if (!double.TryParse(deviceBelowText, NumberStyles.Float, CultureInfo.InvariantCulture, out deviceBelowFloorMm))
                        {
                            ShowTechWarning("Informe uma distância abaixo do piso válida para a ligação entre dispositivos. Ex.: 100, 150 ou 200 mm.");
                            return;
                        }

                        if (deviceBelowFloorMm < 0.0)
                            deviceBelowFloorMm = Math.Abs(deviceBelowFloorMm);
                    }
                }

                // The radios are tested in this order, so if several were checked Inferior would
                // win. With none of the three checked, the preference stays Superior.
                QdcExitPreference preference = QdcExitPreference.Superior;
                if (_saidaInferior.IsChecked == true)
                    preference = QdcExitPreference.Inferior;
                else if (_saidaLateral.IsChecked == true)
                    preference = QdcExitPreference.Lateral;
                else if (_saidaAuto.IsChecked == true)
                    preference = QdcExitPreference.AutomaticoCentral;

                // Distances typed in the dialog stay in millimetres, while level elevations are
                // copied in feet from LevelItem.ElevationFeet. A mode that is off keeps
                // InvalidElementId and its zero or default values, and the corner mode is read
                // straight from its checkbox with no further input.
                Config = new EletrodutoConfig
                {
                    ConduitType = selectedType.Type,
                    DiameterMm = diameter,
                    QdcManualOffsetMm = manualOffset,
                    QdcFloorLevelId = floorLevelId,
                    QdcBelowFloorMm = belowFloorMm,
                    QdcPreference = preference,
                    DirectFromPanelMode = directFromPanelMode,
                    DirectRouteClearanceMm = directRouteClearanceMm,
                    DirectRouteLevelId = directRouteLevelId,
                    DirectRouteLevelElevationFeet = directRouteLevelElevationFeet,
                    DeviceToDeviceFloorMode = deviceToDeviceFloorMode,
                    DeviceFloorLevelId = deviceFloorLevelId,
                    DeviceFloorLevelElevationFeet = deviceFloorLevelElevationFeet,
                    DeviceBelowFloorMm = deviceBelowFloorMm,
                    DeviceToDeviceCornerMode = _rotaDispositivosPelaQuina != null && _rotaDispositivosPelaQuina.IsChecked == true
                };

                // Config is set before DialogResult, so a caller that sees true can read it
                // straight away.
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Holds one end of a conduit run: the element, its point and connector, plus routing
        /// settings whose names match the EletrodutoConfig fields, so each end carries the mode and
        /// distances it should be routed with.
        /// </summary>
        private class ConnectionCandidate
        {
            public Element Owner { get; set; }
            public XYZ Point { get; set; }
            public Connector Connector { get; set; }
            public bool IsConduitLikeConnector { get; set; }
            public bool ManualChosen { get; set; }
            public bool UseExitStub { get; set; }
            public double ExitStubLengthMm { get; set; }
            public double PanelManualOffsetMm { get; set; }
            public XYZ PanelViewUpDirection { get; set; }
            public QdcExitPreference QdcPreference { get; set; }
            public ElementId QdcFloorLevelId { get; set; }
            public double QdcFloorElevationFeet { get; set; }
            public double QdcBelowFloorMm { get; set; }
            public bool IsVirtualDeviceExit { get; set; }
            public bool ForceFlexWallBoxHighLowRoute { get; set; }
            public bool DirectFromPanelMode { get; set; }
            public double DirectRouteClearanceMm { get; set; }
            public ElementId DirectRouteLevelId { get; set; }
            public double DirectRouteLevelElevationFeet { get; set; }
            public bool DeviceToDeviceFloorMode { get; set; }
            public ElementId DeviceFloorLevelId { get; set; }
            public double DeviceFloorLevelElevationFeet { get; set; }
            public double DeviceBelowFloorMm { get; set; }

            /// <summary>
            /// Returns a new object with every property copied. It is a shallow copy, so Owner,
            /// Connector, Point and PanelViewUpDirection refer to the same objects as the original,
            /// while later assignments to the clone's properties leave the original unchanged.
            /// </summary>
            public ConnectionCandidate CloneForRoute()
            {
                return new ConnectionCandidate
                {
                    Owner = Owner,
                    Point = Point,
                    Connector = Connector,
                    IsConduitLikeConnector = IsConduitLikeConnector,
                    ManualChosen = ManualChosen,
                    UseExitStub = UseExitStub,
                    ExitStubLengthMm = ExitStubLengthMm,
                    PanelManualOffsetMm = PanelManualOffsetMm,
                    PanelViewUpDirection = PanelViewUpDirection,
                    QdcPreference = QdcPreference,
                    QdcFloorLevelId = QdcFloorLevelId,
                    QdcFloorElevationFeet = QdcFloorElevationFeet,
                    QdcBelowFloorMm = QdcBelowFloorMm,
                    IsVirtualDeviceExit = IsVirtualDeviceExit,
                    ForceFlexWallBoxHighLowRoute = ForceFlexWallBoxHighLowRoute,
                    DirectFromPanelMode = DirectFromPanelMode,
                    DirectRouteClearanceMm = DirectRouteClearanceMm,
                    DirectRouteLevelId = DirectRouteLevelId,
                    DirectRouteLevelElevationFeet = DirectRouteLevelElevationFeet,
                    DeviceToDeviceFloorMode = DeviceToDeviceFloorMode,
                    DeviceFloorLevelId = DeviceFloorLevelId,
                    DeviceFloorLevelElevationFeet = DeviceFloorLevelElevationFeet,
                    DeviceBelowFloorMm = DeviceBelowFloorMm
                };
            }
        }
    }
}
