/*
 * Compact numeric field with a draggable caption on the left and an editable TextBox on the right.
 * Arrow keys, the mouse wheel, dragging the caption and typed text all end in SetValueClamped,
 * which snaps to Step, clamps to Minimum..Maximum and rounds to 4 decimals. SetValueClamped then
 * forces the text to match. ShowValue formats with the invariant culture and appends Suffix, and
 * it leaves the text alone while the box has focus unless forced. Typed text is applied on Enter
 * or when focus leaves the box.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TelbeRen.Controls;

/// <summary>
/// Компактное числовое поле в стиле Edge: подпись с иконкой слева, значение справа.
/// Стрелки вверх/вниз и колёсико мыши меняют значение; тащить можно за подпись. Значение
/// можно ввести вручную и подтвердить Enter — мышкой больше никуда целиться не надо.
/// </summary>
public sealed class NumberBox : Border
{
    /// <summary>
    /// Value changes from a binding refresh the text without forcing it, so an external update does
    /// not overwrite what the user is typing.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(NumberBox),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((NumberBox)d).ShowValue()));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    /// <summary>
    /// Minimum, Maximum and Step are plain properties, not bindable; each clamp reads them again.
    /// </summary>
    public double Minimum { get; set; } = 0;
    public double Maximum { get; set; } = 100;
    public double Step { get; set; } = 1;
    public string Icon { get => _icon.Text; set => _icon.Text = value; }
    public string Label { get => _label.Text; set => _label.Text = value; }
    /// <summary>
    /// Format is a .NET numeric format applied with the invariant culture; Suffix is appended for
    /// display and stripped again on commit.
    /// </summary>
    public string Format { get; set; } = "0.##";
    public string Suffix { get; set; } = "";

    private readonly TextBlock _icon = new() { FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _label = new() { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _box = new();
    private readonly Border _grip = new() { Background = Brushes.Transparent, Cursor = Cursors.SizeWE };

    public NumberBox()
    {
        Height = 36;
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(10, 0, 10, 0);
        SetResourceReference(BackgroundProperty, "EdField");
        SetResourceReference(BorderBrushProperty, "EdField");
        BorderThickness = new Thickness(1);
        ToolTip = "Введите число, крутите колёсико или тяните за подпись";

        _icon.FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        _icon.SetResourceReference(TextBlock.ForegroundProperty, "EdSub");
        _label.SetResourceReference(TextBlock.ForegroundProperty, "EdSub");

        _box.Background = Brushes.Transparent;
        _box.BorderThickness = new Thickness(0);
        _box.TextAlignment = TextAlignment.Right;
        _box.VerticalContentAlignment = VerticalAlignment.Center;
        _box.FontSize = 13.5;
        _box.SetResourceReference(Control.ForegroundProperty, "EdText");
        _box.SetResourceReference(TextBoxBase.CaretBrushProperty, "EdText");
        _box.MinWidth = 40;
        // Up and Down are marked handled so the TextBox does not also act on them; Enter commits
        // before focus is cleared, and the commit on focus loss then sees the already normalized
        // text.
        _box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Commit(); Keyboard.ClearFocus(); }
            // Escape puts the current value back first, so the commit on focus loss discards the edit.
            else if (e.Key == Key.Escape) { ShowValue(true); Keyboard.ClearFocus(); }
            else if (e.Key == Key.Up) { Nudge(1); e.Handled = true; }
            else if (e.Key == Key.Down) { Nudge(-1); e.Handled = true; }
        };
        // Committing on focus loss applies an edit when the user clicks or tabs away.
        _box.LostKeyboardFocus += (_, _) => Commit();

        StackPanel caption = new() { Orientation = Orientation.Horizontal };
        caption.Children.Add(_icon);
        caption.Children.Add(_label);
        _grip.Child = caption;
        _grip.MouseLeftButtonDown += GripDown;
        _grip.MouseMove += GripMove;
        _grip.MouseLeftButtonUp += GripUp;

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(_box, 1);
        grid.Children.Add(_grip);
        grid.Children.Add(_box);
        Child = grid;

        // One step per wheel event in the scroll direction; the size of the delta is ignored.
        MouseWheel += (_, e) => { Nudge(e.Delta > 0 ? 1 : -1); e.Handled = true; };
        MouseEnter += (_, _) => SetResourceReference(BorderBrushProperty, "EdLine");
        MouseLeave += (_, _) => SetResourceReference(BorderBrushProperty, "EdField");
        // Shows the value once loaded, because the change callback fires only on change and never
        // for the default 0.
        Loaded += (_, _) => ShowValue();
    }

    private void Nudge(int dir)
    {
        // Shift multiplies the step by ten: a Step of 0.5 nudges by 5.
        double step = Step * (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1);
        SetValueClamped(Value + dir * step);
    }

    private void SetValueClamped(double v)
    {
        // Snaps to a multiple of Step before clamping: with Step 5, 12 becomes 10 and 13 becomes
        // 15; a limit that is not a multiple of Step is still reachable as the clamp result.
        // Rounding to 4 decimals removes float noise such as 0.30000000000000004.
        v = Math.Clamp(Math.Round(v / Step) * Step, Minimum, Maximum);
        Value = Math.Round(v, 4);
        // Written even while focused, so a later commit does not reparse stale text.
        ShowValue(true);
    }

    private void Commit()
    {
        string text = _box.Text;
        // The suffix is removed and a comma is accepted as the decimal point, so "12,5px" with
        // Suffix "px" parses as 12.5.
        if (!string.IsNullOrEmpty(Suffix))
        {
            text = text.Replace(Suffix, "");
        }

        text = text.Trim().Replace(',', '.');
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
        {
            SetValueClamped(v);
        }
        else
        {
            // Unparseable text is replaced by the current value.
            ShowValue();
        }
    }

    private void ShowValue(bool force = false)
    {
        // The text is not rewritten while the user is typing in the box, unless forced.
        if (force || !_box.IsKeyboardFocused)
        {
            _box.Text = Value.ToString(Format, CultureInfo.InvariantCulture) + Suffix;
        }
    }

    /// <summary>
    /// Drag state keeps the press point and the value at the press, so each move is measured from
    /// the start instead of adding up per-event deltas.
    /// </summary>
    private Point _dragStart;
    private double _dragValue;
    private bool _dragging;

    private void GripDown(object sender, MouseButtonEventArgs e)
    {
        _dragging = true;
        _dragStart = e.GetPosition(this);
        _dragValue = Value;
        // Mouse capture keeps move and release events arriving after the pointer leaves the
        // caption.
        _grip.CaptureMouse();
        e.Handled = true;
    }

    private void GripMove(object sender, MouseEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        double dx = e.GetPosition(this).X - _dragStart.X;
        // Every 6 DIPs of horizontal travel is one Step from the value at press: 20 DIPs to the
        // right gives round(3.33) = 3 steps.
        SetValueClamped(_dragValue + Math.Round(dx / 6) * Step);
    }

    private void GripUp(object sender, MouseButtonEventArgs e)
    {
        _dragging = false;
        _grip.ReleaseMouseCapture();
    }
}
