/*
 * Labeled settings inputs that wrap WPF controls in a UiFactory field and expose Element for
 * layout, a value and a ValueChanged event. The text, toggle and numeric controls share the
 * ISettingInput shape with a string Value, while the time picker exposes Hour and Minute integers
 * instead. Each control raises ValueChanged at commit points rather than on every keystroke: on
 * focus loss for text, on check changes for the toggle, and on focus loss or slider moves for
 * numbers. Code that writes values sets a _syncing flag, so that keeping two views of one value in
 * step does not loop or send notices.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DralaTra.Models;

namespace DralaTra.Views;
/// <summary>
/// Describes one settings field; Min and Max default to 0 and Step to 1, so a numeric field left on
/// the defaults has an empty range.
/// </summary>
internal sealed record RateFieldDefinition(
    string Category,
    string Key,
    string Label,
    FieldKind Kind,
    double Min = 0,
    double Max = 0,
    double Step = 1,
    bool IsInteger = false);
internal sealed class TextSettingControl : ISettingInput
{
    private readonly TextBox _textBox = UiFactory.CreateTextBox(false);

    public TextSettingControl(string label)
    {
        // Fires only when focus leaves the box, so listeners see each edit once rather than once
        // per keystroke.
        _textBox.LostFocus += (_, _) => ValueChanged?.Invoke(this, System.EventArgs.Empty);
        Element = UiFactory.CreateField(label, _textBox);
    }

    public event System.EventHandler? ValueChanged;

    public UIElement Element { get; }

    public string Value
    {
        get => _textBox.Text;
        set => _textBox.Text = value;
    }
}

internal sealed class ToggleSettingControl : ISettingInput
{
    private readonly System.Windows.Controls.Primitives.ToggleButton _toggle;

    public ToggleSettingControl(string label)
    {
        _toggle = new System.Windows.Controls.Primitives.ToggleButton
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Set as a resource reference, so the style is looked up by key at runtime.
        _toggle.SetResourceReference(FrameworkElement.StyleProperty, "NativeOnOffToggleStyle");
        _toggle.Checked += (_, _) => ValueChanged?.Invoke(this, System.EventArgs.Empty);
        _toggle.Unchecked += (_, _) => ValueChanged?.Invoke(this, System.EventArgs.Empty);
        Element = UiFactory.CreateField(label, _toggle);
    }

    public event System.EventHandler? ValueChanged;

    public UIElement Element { get; }

    public bool IsChecked
    {
        // An indeterminate (null) state reads as false.
        get => _toggle.IsChecked == true;
        set => _toggle.IsChecked = value;
    }

    public string Value
    {
        get => IsChecked ? bool.TrueString : bool.FalseString;
        // bool.TryParse ignores case, so "true" or "TRUE" checks the toggle; any text that doesn't
        // parse unchecks it.
        set => IsChecked = bool.TryParse(value, out var result) && result;
    }
}

internal sealed class TimePickerSettingControl
{
    private readonly TextBox _hourBox = CreateTimeBox();
    private readonly TextBox _minuteBox = CreateTimeBox();
    /// <summary>
    /// Set while this class rewrites a box, so the TextChanged and LostFocus handlers skip the
    /// changes it makes itself.
    /// </summary>
    private bool _syncing;

    public TimePickerSettingControl(string label)
    {
        _hourBox.LostFocus += (_, _) => NormalizeAndNotify();
        _minuteBox.LostFocus += (_, _) => NormalizeAndNotify();
        // Keystrokes only filter characters; range clamping waits for focus loss in
        // NormalizeAndNotify.
        _hourBox.TextChanged += (_, _) => NormalizeInputLength(_hourBox, 23);
        _minuteBox.TextChanged += (_, _) => NormalizeInputLength(_minuteBox, 59);

        var grid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Columns: 0 holds the hour unit, 1 the colon, 2 the minute unit and 4 the note; column 3
        // holds nothing.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(CreateTimeUnit(_hourBox, "시", 0));

        var colon = new TextBlock
        {
            Text = ":",
            Width = 34,
            FontSize = 30,
            FontWeight = FontWeights.Black,
            FontFamily = UiFactory.BoldFont,
            Foreground = UiFactory.CyanBrush,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(colon, 1);
        grid.Children.Add(colon);
        grid.Children.Add(CreateTimeUnit(_minuteBox, "분", 2));

        var note = new TextBlock
        {
            Text = "24시간 기준",
            Margin = new Thickness(14, 0, 0, 0),
            FontSize = 13,
            FontFamily = UiFactory.MediumFont,
            Foreground = UiFactory.MutedBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(note, 4);
        grid.Children.Add(note);

        Element = UiFactory.CreateField(label, grid);
        // Starts at 04:00; these writes raise no ValueChanged because only focus loss notifies.
        Hour = 4;
        Minute = 0;
    }

    public event System.EventHandler? ValueChanged;

    public UIElement Element { get; }

    public int Hour
    {
        get => ReadBoxValue(_hourBox, 0, 23);
        // Out-of-range values are clamped and zero-padded, so 7 shows as "07" and 30 as "23".
        set => _hourBox.Text = System.Math.Clamp(value, 0, 23).ToString("00", CultureInfo.InvariantCulture);
    }

    public int Minute
    {
        get => ReadBoxValue(_minuteBox, 0, 59);
        set => _minuteBox.Text = System.Math.Clamp(value, 0, 59).ToString("00", CultureInfo.InvariantCulture);
    }

    private static TextBox CreateTimeBox()
    {
        var box = UiFactory.CreateTextBox(false);
        box.Width = 74;
        box.Height = 48;
        box.FontSize = 26;
        box.FontFamily = UiFactory.BoldFont;
        box.FontWeight = FontWeights.Black;
        box.HorizontalContentAlignment = HorizontalAlignment.Center;
        box.VerticalContentAlignment = VerticalAlignment.Center;
        box.MaxLength = 2;
        return box;
    }

    private static Grid CreateTimeUnit(TextBox box, string suffix, int column = 0)
    {
        var unit = new Grid { Margin = new Thickness(0, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        unit.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        unit.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        unit.Children.Add(box);
        var label = new TextBlock
        {
            Text = suffix,
            Margin = new Thickness(7, 0, 0, 0),
            FontSize = 17,
            FontWeight = FontWeights.Black,
            FontFamily = UiFactory.BoldFont,
            Foreground = UiFactory.TextPrimaryBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 1);
        unit.Children.Add(label);
        Grid.SetColumn(unit, column);
        return unit;
    }

    private void NormalizeInputLength(TextBox box, int max)
    {
        if (_syncing)
            return;

        // Keeps only digits, at most two of them: "1a23" becomes "12" and the caret moves to the
        // end; text that is already all digits returns early, so an hour of "99" stays until focus
        // leaves.
        var digits = new string(box.Text.Where(char.IsDigit).ToArray());
        if (box.Text == digits)
            return;

        // The guard stops the TextChanged raised by this write from re-entering.
        _syncing = true;
        box.Text = digits.Length > 2 ? digits[..2] : digits;
        box.CaretIndex = box.Text.Length;
        _syncing = false;

        if (ReadBoxValue(box, 0, max) > max)
            box.Text = max.ToString("00", CultureInfo.InvariantCulture);
    }

    private void NormalizeAndNotify()
    {
        if (_syncing)
            return;

        _syncing = true;
        // Reading and writing back clamps and pads: "7" becomes "07", "" becomes "00" and hour
        // "99" becomes "23"; ValueChanged then fires on every focus loss, changed or not.
        Hour = Hour;
        Minute = Minute;
        _syncing = false;

        ValueChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private static int ReadBoxValue(TextBox box, int min, int max)
    {
        // Empty or unparseable text counts as min, and the result is then clamped to min..max.
        if (!int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            value = min;

        return System.Math.Clamp(value, min, max);
    }
}

internal sealed class NumericSettingControl : ISettingInput
{
    private readonly bool _isInteger;
    private readonly Slider _slider;
    private readonly TextBox _textBox = UiFactory.CreateTextBox(false);
    private bool _syncing;

    public NumericSettingControl(string label, double minimum, double maximum, double step, bool isInteger = false)
    {
        _isInteger = isInteger;
        // For a 1..65535 port with step 1, LargeChange is 6553.4, a tenth of the range; a narrow
        // range falls back to step. Snapping to ticks is on only for integers.
        _slider = new Slider
        {
            Minimum = minimum,
            Maximum = maximum,
            SmallChange = step,
            LargeChange = System.Math.Max(step, (maximum - minimum) / 10d),
            TickFrequency = step,
            IsSnapToTickEnabled = isInteger,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            Foreground = UiFactory.CyanBrush,
            Background = UiFactory.DividerBrush
        };
        _slider.SetResourceReference(FrameworkElement.StyleProperty, "ProSliderStyle");
        _textBox.Width = 96;
        _textBox.HorizontalContentAlignment = HorizontalAlignment.Right;
        // Typing moves the slider without echoing text or notifying, because SyncSliderFromText
        // sets _syncing before writing the slider; ValueChanged waits for focus loss.
        _textBox.TextChanged += (_, _) => SyncSliderFromText();
        _textBox.LostFocus += (_, _) => ValueChanged?.Invoke(this, System.EventArgs.Empty);
        // A user drag rewrites the text and then notifies, since _syncing is false again, so every
        // drag step raises ValueChanged; writes from Value or from typed text set _syncing and
        // stay silent.
        _slider.ValueChanged += (_, _) =>
        {
            SyncTextFromSlider();
            if (!_syncing)
                ValueChanged?.Invoke(this, System.EventArgs.Empty);
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(_slider);
        Grid.SetColumn(_textBox, 1);
        grid.Children.Add(_textBox);

        Element = UiFactory.CreateField(label, grid);
        // Starts at the minimum without raising ValueChanged.
        Value = minimum;
    }

    public event System.EventHandler? ValueChanged;

    public UIElement Element { get; }

    public double Value
    {
        // Reads the text, not the slider, and does not clamp, so a typed 70000 returns 70000 while
        // the slider sits at its maximum; unparseable text returns Minimum.
        get => double.TryParse(_textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : _slider.Minimum;
        set
        {
            // Clamps, then rounds integers with Math.Round's default to-even rule, so 2.5 gives 2;
            // both views are written under _syncing, so no event is raised.
            var clamped = System.Math.Clamp(value, _slider.Minimum, _slider.Maximum);
            if (_isInteger)
                clamped = System.Math.Round(clamped);

            _syncing = true;
            _slider.Value = clamped;
            _textBox.Text = FormatNumber(clamped);
            _syncing = false;
        }
    }

    string ISettingInput.Value
    {
        get => FormatNumber(Value);
        set
        {
            // Parsable text goes through the clamping setter; anything else lands in the box as
            // is, and the slider keeps its old position because SyncSliderFromText cannot parse
            // the text.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var numeric))
                Value = numeric;
            else
                _textBox.Text = value;
        }
    }

    private void SyncSliderFromText()
    {
        if (_syncing)
            return;

        if (double.TryParse(_textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            _syncing = true;
            _slider.Value = System.Math.Clamp(value, _slider.Minimum, _slider.Maximum);
            _syncing = false;
        }
    }

    private void SyncTextFromSlider()
    {
        if (_syncing)
            return;

        _syncing = true;
        _textBox.Text = FormatNumber(_slider.Value);
        _syncing = false;
    }

    /// <summary>
    /// Integers print without decimals; other values keep at most two decimals, so 0.5 gives "0.5"
    /// and 2 gives "2".
    /// </summary>
    private string FormatNumber(double value) =>
        _isInteger ? ((int)System.Math.Round(value)).ToString(CultureInfo.InvariantCulture) : value.ToString("0.##", CultureInfo.InvariantCulture);
}
