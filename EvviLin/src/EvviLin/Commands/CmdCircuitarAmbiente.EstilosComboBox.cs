/*
 * Restyles WPF combo boxes, check boxes and text boxes with white text on a fixed background
 * colour and an accent colour, building control templates and styles in code from
 * FrameworkElementFactory objects. Two template builders replace a ComboBox's whole visual tree.
 * The editable one puts a typed text field beside a drop-down arrow. The read-only one makes the
 * full face a toggle that opens the list. Both keep the part names that WPF's ComboBox looks up,
 * so typing, selection and the drop-down still work. The same RGB triples recur in every method,
 * so a colour change has to be made in each place.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
#pragma warning disable CS0169
#nullable disable

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// Recolors the text field inside an editable ComboBox without replacing its template, so
        /// the chrome around it stays as it was. Returns unchanged when the combo is null, not
        /// editable, or its template has no TextBox named PART_EditableTextBox. Any exception is
        /// swallowed and never reaches the caller.
        /// </summary>
        private static void BelravelAplicarCoresComboBoxEditavel(ComboBox combo)
        {
            try
            {
                // Only editable combos are handled; a read-only one returns here untouched.
                if (combo == null || !combo.IsEditable) return;

                // A template's visual tree is normally built during layout; forcing it here lets
                // FindName locate the part even before the combo has been shown or measured.
                combo.ApplyTemplate();

                // FindName searches the template's namescope with the combo as templated parent;
                // the cast gives null if the named element is missing or is not a TextBox.
                var txt = combo.Template?.FindName("PART_EditableTextBox", combo) as TextBox;
                if (txt == null) return;

                // Background and the 7,1,4,1 padding match the editable template built below, so a
                // combo restyled either way looks alike.
                txt.Background = BelravelBrush(51, 65, 85);
                txt.Foreground = System.Windows.Media.Brushes.White;
                txt.CaretBrush = System.Windows.Media.Brushes.White;
                txt.SelectionBrush = BelravelBrush(14, 165, 233);
                txt.SelectionTextBrush = System.Windows.Media.Brushes.White;
                txt.BorderThickness = new Thickness(0);
                txt.Padding = new Thickness(7, 1, 4, 1);
                // The system brush keys are overridden in the text box's own resources, so
                // anything resolved inside it that looks up those keys gets the same colours; the
                // overrides stay local to this text box.
                txt.Resources[SystemColors.WindowBrushKey] = BelravelBrush(51, 65, 85);
                txt.Resources[SystemColors.WindowTextBrushKey] = System.Windows.Media.Brushes.White;
                txt.Resources[SystemColors.ControlBrushKey] = BelravelBrush(51, 65, 85);
                txt.Resources[SystemColors.ControlTextBrushKey] = System.Windows.Media.Brushes.White;
            }
            catch { }
        }

        /// <summary>
        /// Replaces the whole template of a ComboBox with a bordered grid holding a text field and
        /// an arrow toggle, plus a popup that lists the items. The combo's IsEditable flag is left
        /// as it is. Null input returns. Any exception is swallowed, and the combo keeps its
        /// previous template if the failure came before the final assignment.
        /// </summary>
        private static void BelravelApplyEditableComboBoxTemplate(ComboBox combo)
        {
            try
            {
                if (combo == null) return;

                // bg, fg and border are shared by the field, the toggle and the popup, so the
                // closed box and the opened list use the same colours.
                var bg = BelravelBrush(51, 65, 85);
                var fg = System.Windows.Media.Brushes.White;
                var border = BelravelBrush(14, 165, 233);

                // The root grid holds the border and the popup as siblings; a Popup draws its
                // child in a separate window, so it takes no room here and does not push the
                // border aside.
                var factoryContainer = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
                var border0 = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                border0.SetValue(System.Windows.Controls.Border.BackgroundProperty, bg);
                border0.SetValue(System.Windows.Controls.Border.BorderBrushProperty, border);
                border0.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));

                var innerGrid = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Grid));

                // Colunas do texto editável e da seta.
                // Star width gives the text all space left after the fixed 26-unit arrow column.
                // For example, a combo 200 wide leaves 174 for text, minus the border.
                BelravelColunasTemplate.AdicionarAoCarregar(innerGrid, 26);

                // The name must be exactly PART_EditableTextBox: ComboBox looks up that part to
                // route typing and selection through it, and BelravelAplicarCoresComboBoxEditavel
                // finds it by the same name.
                var editableTextBox = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBox));
                editableTextBox.Name = "PART_EditableTextBox";
                editableTextBox.SetValue(System.Windows.Controls.Control.BackgroundProperty, bg);
                editableTextBox.SetValue(System.Windows.Controls.Control.ForegroundProperty, fg);
                editableTextBox.SetValue(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, fg);
                editableTextBox.SetValue(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(0));
                editableTextBox.SetValue(System.Windows.Controls.Control.PaddingProperty, new Thickness(7, 1, 4, 1));
                editableTextBox.SetValue(System.Windows.Controls.Control.VerticalContentAlignmentProperty, System.Windows.VerticalAlignment.Center);
                editableTextBox.SetValue(System.Windows.Controls.Grid.ColumnProperty, 0);
                // A two-way binding with PropertyChanged pushes every keystroke to the combo's
                // Text at once instead of waiting for focus loss; typing "ab" sets Text to "a" and
                // then to "ab".
                editableTextBox.SetBinding(System.Windows.Controls.TextBox.TextProperty,
                    new Binding("Text")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                        Mode = BindingMode.TwoWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                    });
                innerGrid.AppendChild(editableTextBox);

                // The toggle sits in column 1 and is not focusable, so clicking the arrow opens
                // the list while keyboard focus stays in the text field.
                var toggle = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
                toggle.Name = "ToggleButton";
                toggle.SetValue(System.Windows.UIElement.FocusableProperty, false);
                toggle.SetValue(System.Windows.Controls.Control.BackgroundProperty, bg);
                toggle.SetValue(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(0));
                toggle.SetValue(System.Windows.Controls.Grid.ColumnProperty, 1);
                // Binding IsChecked two-way to IsDropDownOpen keeps the arrow's checked state and
                // the list's open state in step: clicking opens the list, and when the combo
                // closes the list the arrow unchecks.
                toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                    new Binding("IsDropDownOpen")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                        Mode = BindingMode.TwoWay
                    });

                var arrow = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                // The arrow is a text character in a TextBlock, so its size follows the inherited
                // font rather than a drawn shape.
                arrow.SetValue(System.Windows.Controls.TextBlock.TextProperty, "▾");
                arrow.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, BelravelBrush(226, 232, 240));
                arrow.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                arrow.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                toggle.AppendChild(arrow);

                innerGrid.AppendChild(toggle);
                border0.AppendChild(innerGrid);
                factoryContainer.AppendChild(border0);

                // PART_Popup is the other part name ComboBox looks up, so it can manage the
                // drop-down it opens.
                var popup = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
                popup.Name = "PART_Popup";
                popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty,
                    System.Windows.Controls.Primitives.PlacementMode.Bottom);
                // PopupAnimation only takes effect when AllowsTransparency is true, so the Slide
                // set below depends on this line.
                popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
                popup.SetValue(System.Windows.UIElement.FocusableProperty, false);
                popup.SetValue(System.Windows.Controls.Primitives.Popup.PopupAnimationProperty,
                    System.Windows.Controls.Primitives.PopupAnimation.Slide);
                // IsOpen is bound to the same IsDropDownOpen as the toggle, so the list is shown
                // exactly while the toggle is checked.
                popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty,
                    new Binding("IsDropDownOpen")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                        Mode = BindingMode.TwoWay
                    });

                var popupBorder = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                popupBorder.SetValue(System.Windows.Controls.Border.BackgroundProperty, bg);
                popupBorder.SetValue(System.Windows.Controls.Border.BorderBrushProperty, border);
                popupBorder.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
                // MinWidth 240 lets the list be wider than a narrow combo, and MaxHeight 360 caps
                // its height so a long list scrolls in the ScrollViewer instead of growing taller.
                popupBorder.SetValue(System.Windows.FrameworkElement.MinWidthProperty, 240d);
                popupBorder.SetValue(System.Windows.FrameworkElement.MaxHeightProperty, 360d);

                var scrollViewer = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer));
                scrollViewer.SetValue(System.Windows.Controls.ScrollViewer.VerticalScrollBarVisibilityProperty,
                    System.Windows.Controls.ScrollBarVisibility.Auto);
                scrollViewer.SetValue(System.Windows.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty,
                    System.Windows.Controls.ScrollBarVisibility.Auto);

                // ItemsPresenter is where the combo places its generated item containers; without
                // it the popup would open empty.
                var itemsPresenter = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ItemsPresenter));
                scrollViewer.AppendChild(itemsPresenter);
                popupBorder.AppendChild(scrollViewer);
                popup.AppendChild(popupBorder);
                factoryContainer.AppendChild(popup);

                // The template is created for the ComboBox type and its tree is built when the
                // template is applied; callers needing the parts at once can call ApplyTemplate,
                // as the recolor helper does.
                var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.ComboBox));
                template.VisualTree = factoryContainer;

                combo.Template = template;
            }
            catch { }
        }

        /// <summary>
        /// Builds a new ComboBoxItem style on each call: white text on the base colour with 8 by 4
        /// padding, the accent colour when selected, and a third colour under the mouse.
        /// </summary>
        private static System.Windows.Style BelravelComboBoxItemStyle()
        {
            var style = new System.Windows.Style(typeof(System.Windows.Controls.ComboBoxItem));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ComboBoxItem.BackgroundProperty, BelravelBrush(51, 65, 85)));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ComboBoxItem.ForegroundProperty, System.Windows.Media.Brushes.White));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.PaddingProperty, new System.Windows.Thickness(8, 4, 8, 4)));

            // Fires on IsSelected; ListBoxItem's property applies because ComboBoxItem derives
            // from ListBoxItem.
            var hover = new System.Windows.Trigger { Property = System.Windows.Controls.ListBoxItem.IsSelectedProperty, Value = true };
            hover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ComboBoxItem.BackgroundProperty, BelravelBrush(14, 165, 233)));
            hover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ComboBoxItem.BorderBrushProperty, BelravelBrush(14, 165, 233)));
            hover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ComboBoxItem.ForegroundProperty, System.Windows.Media.Brushes.White));
            style.Triggers.Add(hover);

            // Both triggers set Background, and when both are active WPF applies the one added
            // later. A selected item under the mouse therefore shows this colour rather than the
            // accent.
            var mouseOver = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            mouseOver.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ComboBoxItem.BackgroundProperty, BelravelBrush(30, 64, 105)));
            mouseOver.Setters.Add(new System.Windows.Setter(System.Windows.Controls.ComboBoxItem.ForegroundProperty, System.Windows.Media.Brushes.White));
            style.Triggers.Add(mouseOver);

            return style;
        }

        /// <summary>
        /// Builds the template for a non-editable ComboBox. The whole closed face is a
        /// ToggleButton, so a click anywhere on it opens the list, and the selected item is shown
        /// read-only in a TextBlock. There is no PART_EditableTextBox, so the recolor helper finds
        /// nothing in a combo using this template. Null input returns and every exception is
        /// swallowed.
        /// </summary>
        private static void BelravelApplyComboBoxTemplate(ComboBox combo)
        {
            try
            {
                if (combo == null) return;

                var bg = BelravelBrush(51, 65, 85);
                var fg = System.Windows.Media.Brushes.White;
                var border = BelravelBrush(14, 165, 233);

                var factoryContainer = new System.Windows.FrameworkElementFactory(typeof(Grid));

                // Background, border brush and thickness are set on the toggle itself; the
                // toggle's own template below reads them back through TemplatedParent.
                var toggle = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
                toggle.Name = "ToggleButton";
                toggle.SetValue(System.Windows.UIElement.FocusableProperty, false);
                toggle.SetValue(Control.BackgroundProperty, bg);
                toggle.SetValue(Control.BorderBrushProperty, border);
                toggle.SetValue(Control.BorderThicknessProperty, new System.Windows.Thickness(1));
                toggle.SetValue(Control.PaddingProperty, new System.Windows.Thickness(0));
                toggle.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
                toggle.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch);
                // Two-way binding lets the toggle open the list and uncheck again when the combo
                // closes it.
                toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                    new System.Windows.Data.Binding("IsDropDownOpen") { Mode = System.Windows.Data.BindingMode.TwoWay, RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });

                // Inside the toggle's template, TemplatedParent is the toggle, not the combo, so
                // this Border takes the values set on the toggle above. Replacing the default
                // ToggleButton template also removes that template's own hover and pressed looks.
                var toggleBorder = new System.Windows.FrameworkElementFactory(typeof(Border));
                toggleBorder.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
                toggleBorder.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
                toggleBorder.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });

                // The ContentPresenter shows the toggle's Content, which is the grid appended to
                // the toggle factory further down.
                var toggleContent = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
                toggleContent.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                toggleContent.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
                toggleBorder.AppendChild(toggleContent);

                var toggleTemplate = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton));
                toggleTemplate.VisualTree = toggleBorder;
                // The toggle template is set as a property value on the toggle factory, so every
                // toggle made from the outer template gets this look.
                toggle.SetValue(Control.TemplateProperty, toggleTemplate);

                // ClipToBounds keeps long selected text from drawing past the grid edge, and the
                // CharacterEllipsis trimming below marks where it is cut.
                var content = new System.Windows.FrameworkElementFactory(typeof(Grid));
                content.SetValue(Panel.BackgroundProperty, bg);
                content.SetValue(UIElement.ClipToBoundsProperty, true);

                // The first column is one star wide, so the text takes
                // everything except the 26-unit arrow column.
                BelravelColunasTemplate.AdicionarAoCarregar(content, 26);

                // SelectionBoxItem is the combo's value for the closed display, so binding it to
                // Text shows the selected item; the left margin of 8 matches the 8-unit left
                // padding of BelravelComboBoxItemStyle.
                var contentPresenter = new System.Windows.FrameworkElementFactory(typeof(TextBlock));
                contentPresenter.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 4, 0));
                contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
                contentPresenter.SetValue(TextBlock.ForegroundProperty, fg);
                contentPresenter.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                contentPresenter.SetBinding(TextBlock.TextProperty,
                    new System.Windows.Data.Binding("SelectionBoxItem") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
                contentPresenter.SetValue(Grid.ColumnProperty, 0);
                content.AppendChild(contentPresenter);

                // The arrow sits in column 1 at font size 11 with a 2-unit right margin, centred
                // in that column.
                var arrow = new System.Windows.FrameworkElementFactory(typeof(TextBlock));
                arrow.SetValue(TextBlock.TextProperty, "▾");
                arrow.SetValue(TextBlock.ForegroundProperty, BelravelBrush(226, 232, 240));
                arrow.SetValue(TextBlock.FontSizeProperty, 11d);
                arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                arrow.SetValue(FrameworkElement.MarginProperty, new System.Windows.Thickness(0, 0, 2, 0));
                arrow.SetValue(Grid.ColumnProperty, 1);
                content.AppendChild(arrow);

                toggle.AppendChild(content);
                factoryContainer.AppendChild(toggle);

                // The popup part is built the same way as in the editable template: named
                // PART_Popup, opening below the box with a slide.
                var popup = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
                popup.Name = "PART_Popup";
                popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
                popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
                popup.SetValue(System.Windows.UIElement.FocusableProperty, false);
                popup.SetValue(System.Windows.Controls.Primitives.Popup.PopupAnimationProperty, System.Windows.Controls.Primitives.PopupAnimation.Slide);
                popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty,
                    new System.Windows.Data.Binding("IsDropDownOpen") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });

                // The same 240 minimum width and 360 maximum height as the editable list, so both
                // kinds of combo open lists of the same size.
                var popupBorder = new System.Windows.FrameworkElementFactory(typeof(Border));
                popupBorder.SetValue(Border.BackgroundProperty, bg);
                popupBorder.SetValue(Border.BorderBrushProperty, border);
                popupBorder.SetValue(Border.BorderThicknessProperty, new System.Windows.Thickness(1));
                popupBorder.SetValue(FrameworkElement.MaxHeightProperty, 360d);
                popupBorder.SetValue(FrameworkElement.MinWidthProperty, 240d);

                var scroll = new System.Windows.FrameworkElementFactory(typeof(ScrollViewer));
                scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, System.Windows.Controls.ScrollBarVisibility.Auto);
                scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, System.Windows.Controls.ScrollBarVisibility.Auto);

                var itemsPresenter = new System.Windows.FrameworkElementFactory(typeof(ItemsPresenter));
                scroll.AppendChild(itemsPresenter);
                popupBorder.AppendChild(scroll);
                popup.AppendChild(popupBorder);
                factoryContainer.AppendChild(popup);

                // Setting Template replaces whatever template the combo had, including its default
                // look.
                var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.ComboBox));
                template.VisualTree = factoryContainer;
                combo.Template = template;
            }
            catch { }
        }
        /// <summary>
        /// Only the text colour is changed; the check glyph keeps its default template. Null
        /// returns and exceptions are swallowed.
        /// </summary>
        private static void BelravelStyleCheckBox(CheckBox chk)
        {
            try
            {
                if (chk == null) return;
                chk.Foreground = System.Windows.Media.Brushes.White;
            }
            catch { }
        }

        /// <summary>
        /// Returns a new TextBox style on each call with the base background, an accent border and
        /// selection, white text and caret, semibold weight and 4-unit side padding, matching the
        /// combo text fields above.
        /// </summary>
        private static System.Windows.Style BelravelDataGridEditingTextBoxStyle()
        {
            var style = new System.Windows.Style(typeof(System.Windows.Controls.TextBox));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBox.BackgroundProperty, BelravelBrush(51, 65, 85)));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBox.ForegroundProperty, System.Windows.Media.Brushes.White));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBox.BorderBrushProperty, BelravelBrush(14, 165, 233)));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBox.BorderThicknessProperty, new System.Windows.Thickness(1)));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBox.PaddingProperty, new System.Windows.Thickness(4, 0, 4, 0)));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBox.FontWeightProperty, System.Windows.FontWeights.SemiBold));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBox.CaretBrushProperty, System.Windows.Media.Brushes.White));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBox.SelectionBrushProperty, BelravelBrush(14, 165, 233)));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBox.SelectionTextBrushProperty, System.Windows.Media.Brushes.White));
            return style;
        }
    }
}
