/*
 * Adds placeholder text to TextBox and ComboBox controls once Register has been called. On a
 * control's first Loaded with a non-empty string Tag, its Background value and binding are
 * recorded and handlers for text, selection and focus changes are attached. Each event runs
 * Update, which asks ShouldShow whether the hint belongs, then either sets Background to a brush
 * drawing the hint or restores what was recorded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace CybeZa.WPF.Controls;

// Set the Tag of a TextBox or ComboBox to a string to render it as placeholder
// text when the field is empty and unfocused. This never writes to the Text
// property (and so never seeds a binding). The hint is rendered as a VisualBrush
// used as the control's Background while active.
public static class TextBoxHint
{
    private static readonly DependencyProperty HintStateProperty =
        DependencyProperty.RegisterAttached("HintState", typeof(HintState), typeof(TextBoxHint));

    private sealed class HintState
    {
        public bool Showing;
        public object? OriginalLocalBackground;
        public System.Windows.Data.BindingBase? OriginalBackgroundBinding;
    }

    private static bool _registered;

    public static void Register()
    {
        // Repeated calls return here, so each Loaded event reaches OnLoaded once rather than once
        // per Register call.
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(TextBox), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
        EventManager.RegisterClassHandler(typeof(ComboBox), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
    }

    // Shows the hint only when the control is empty and unfocused (focus overrides the hint).
    internal static bool ShouldShow(object? tag, string text, bool focused)
    {
        // Example: Tag "Search", empty text and no focus give true; the same with focus, or with
        // text "a", give false; a Tag that is not a string never shows a hint.
        return !focused && tag is string hintText && hintText.Length > 0 && text.Length == 0;
    }

    private static string CurrentText(Control control)
    {
        return control is TextBox textBox ? textBox.Text :
               control is ComboBox comboBox ? comboBox.Text ?? "" : "";
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Control control) return;
        if (control.Tag is not string hint || hint.Length == 0)
            return;

        var state = control.GetValue(HintStateProperty) as HintState;

        // Loaded can fire again when a control re-enters the visual tree; existing state stops
        // handlers from being attached twice and keeps the first recorded background.
        if (state == null)
        {
            // Captured before the hint ever sets Background, because setting a local value
            // replaces any binding.
            state = new HintState
            {
                OriginalLocalBackground = control.ReadLocalValue(Control.BackgroundProperty),
                OriginalBackgroundBinding = BindingOperations.GetBindingBase(control, Control.BackgroundProperty),
            };
            control.SetValue(HintStateProperty, state);
            // TextChanged bubbles, so an editable ComboBox receives it from its inner text box;
            // SelectionChanged covers picks from the list.
            control.AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(OnTextChanged));
            if (control is ComboBox comboBox)
                comboBox.SelectionChanged += OnTextChanged;
            // Focus within, not direct focus, so focus in a ComboBox's inner editor also hides the
            // hint.
            control.IsKeyboardFocusWithinChanged += OnFocusChanged;
        }

        Update(control, state);
    }

    private static void OnTextChanged(object sender, RoutedEventArgs e)
    {
        var control = (Control)sender;
        if (control.GetValue(HintStateProperty) is HintState state)
            Update(control, state);
    }

    private static void OnFocusChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var control = (Control)sender;
        if (control.GetValue(HintStateProperty) is HintState state)
            Update(control, state);
    }

    private static void Update(Control control, HintState state)
    {
        bool show = ShouldShow(control.Tag, CurrentText(control), control.IsKeyboardFocusWithin);
        // Returning on an unchanged state avoids building a new brush on every keystroke.
        if (show == state.Showing) return;

        if (show)
        {
            var hint = (string)control.Tag!;
            var brush = BuildHintBrush(control, hint);
            state.Showing = true;
            control.SetValue(Control.BackgroundProperty, brush);
        }
        else
        {
            state.Showing = false;
            RestoreBackground(control, state);
        }
    }

    private static void RestoreBackground(Control control, HintState state)
    {
        // The binding is checked first because ReadLocalValue would have returned its expression;
        // UnsetValue means no local value existed, so clearing lets styles apply again.
        if (state.OriginalBackgroundBinding != null)
        {
            BindingOperations.SetBinding(control, Control.BackgroundProperty, state.OriginalBackgroundBinding);
        }
        else if (state.OriginalLocalBackground == DependencyProperty.UnsetValue)
        {
            control.ClearValue(Control.BackgroundProperty);
        }
        else
        {
            control.SetValue(Control.BackgroundProperty, state.OriginalLocalBackground);
        }
    }

    private static Brush BuildHintBrush(Control control, string hint)
    {
        var text = new TextBlock
        {
            Text = hint,
            FontFamily = control.FontFamily,
            FontSize = control.FontSize,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        text.TextAlignment = control is TextBox tb ? tb.TextAlignment : TextAlignment.Left;
        text.VerticalAlignment = VerticalAlignment.Center;
        var border = control.BorderThickness;
        var pad = control.Padding;
        // Example: a 1-pixel border and 4-pixel padding give a left margin of 1 + 4 + 2 = 7.
        text.Margin = new Thickness(
            border.Left + pad.Left + 2,
            0,
            border.Right + pad.Right + 2,
            0);
        text.SetResourceReference(TextBlock.ForegroundProperty, "EzpInk3Brush");

        // Read before Update sets the hint brush, so this is still the control's own background,
        // repeated behind the text.
        var clip = new Border
        {
            Background = control.Background,
            Child = text,
        };
        // Matching the control's actual size, with no stretch and top-left alignment, keeps the
        // hint at its own font size instead of scaled to fill.
        clip.SetBinding(FrameworkElement.WidthProperty,
            new System.Windows.Data.Binding("ActualWidth") { Source = control, Mode = BindingMode.OneWay });
        clip.SetBinding(FrameworkElement.HeightProperty,
            new System.Windows.Data.Binding("ActualHeight") { Source = control, Mode = BindingMode.OneWay });

        return new VisualBrush(clip)
        {
            Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
            TileMode = TileMode.None,
        };
    }
}
