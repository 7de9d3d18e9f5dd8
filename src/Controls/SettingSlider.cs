/*
 * Labeled slider in a three-column grid: caption, an inner Slider, and the formatted current
 * value. The Slider's value is bound two-way to this control's Value. Dragging therefore updates
 * Value, and any Value change, from the slider or a binding, refreshes the text through the
 * property callback. Minimum, Maximum and Step are forwarded straight to the inner Slider.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace TelbeRen.Controls;

/// <summary>Слайдер с подписью и текущим значением.</summary>
public sealed class SettingSlider : Grid
{
    /// <summary>
    /// The change callback reformats the value text on every change.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(SettingSlider),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((SettingSlider)d).UpdateText()));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string Label { get => _label.Text; set => _label.Text = value; }
    public double Minimum { get => _slider.Minimum; set => _slider.Minimum = value; }
    public double Maximum { get => _slider.Maximum; set => _slider.Maximum = value; }
    /// <summary>
    /// Setting Step also turns on snapping to ticks spaced by Step, and nothing here turns it off
    /// again.
    /// </summary>
    public double Step { get => _slider.SmallChange; set { _slider.SmallChange = value; _slider.LargeChange = value; _slider.TickFrequency = value; _slider.IsSnapToTickEnabled = true; } }
    /// <summary>
    /// Format is a composite format string with Value as argument 0, applied with the invariant
    /// culture: with "{0:0}", 12.6 shows as 13.
    /// </summary>
    public string Format { get; set; } = "{0:0}";

    private readonly TextBlock _label = new();
    private readonly Slider _slider = new();
    private readonly TextBlock _value = new();

    public SettingSlider()
    {
        MinHeight = 46;
        // Fixed 150 for the caption and 62 for the value; the slider takes the rest.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });

        _label.SetResourceReference(TextBlock.StyleProperty, "Title");
        _label.FontWeight = FontWeights.Normal;
        _label.VerticalAlignment = VerticalAlignment.Center;
        _value.SetResourceReference(TextBlock.StyleProperty, "Sub");
        _value.VerticalAlignment = VerticalAlignment.Center;
        _value.TextAlignment = TextAlignment.Right;
        _value.Margin = new Thickness(0);

        Grid.SetColumn(_slider, 1);
        Grid.SetColumn(_value, 2);
        Children.Add(_label);
        Children.Add(_slider);
        Children.Add(_value);

        // The binding uses this control as its source, so a bound Value moves the thumb and a
        // thumb drag writes back to Value.
        _slider.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
            new Binding(nameof(Value)) { Source = this, Mode = BindingMode.TwoWay });
        // Runs once on load, because the callback never fires for the default 0 and Format may be
        // set after the initial value.
        Loaded += (_, _) => UpdateText();
    }

    private void UpdateText()
    {
        _value.Text = string.Format(CultureInfo.InvariantCulture, Format, Value);
    }
}
