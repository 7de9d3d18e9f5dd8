/*
 * Draws a crosshair described by a CrosshairSettings object into a WPF element. A render happens
 * whenever Settings, Zoom or ShowOffset change, when DPI changes, or when any property of the
 * current settings object raises PropertyChanged. The settings subscription goes through
 * PropertyChangedEventManager, a weak event manager. OnRender snaps the center to a device pixel
 * and adds the optional offset. It then pushes opacity, translation, scale and rotation, so every
 * shape is drawn in local units around the origin, and pops all four at the end.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using TelbeRen.Core;

namespace TelbeRen.Controls;

/// <summary>Рисует перекрестие из настроек: цвет, контур, форма, поворот, прозрачность.</summary>
public sealed class CrosshairView : FrameworkElement
{
    /// <summary>
    /// Replacing the settings object re-renders the control, and SettingsChanged moves the change
    /// subscription from the old object to the new one.
    /// </summary>
    public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register(
        nameof(Settings), typeof(CrosshairSettings), typeof(CrosshairView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, SettingsChanged));

    public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
        nameof(Zoom), typeof(double), typeof(CrosshairView),
        new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowOffsetProperty = DependencyProperty.Register(
        nameof(ShowOffset), typeof(bool), typeof(CrosshairView),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public CrosshairSettings? Settings
    {
        get => (CrosshairSettings?)GetValue(SettingsProperty);
        set => SetValue(SettingsProperty, value);
    }
    public double Zoom { get => (double)GetValue(ZoomProperty); set => SetValue(ZoomProperty, value); }
    public bool ShowOffset { get => (bool)GetValue(ShowOffsetProperty); set => SetValue(ShowOffsetProperty, value); }

    /// <summary>
    /// Unsubscribes from the old object before subscribing to the new one, so a settings object
    /// that is swapped out no longer repaints this view; the empty property name subscribes to
    /// changes of every property.
    /// </summary>
    private static void SettingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        CrosshairView view = (CrosshairView)d;
        if (e.OldValue is CrosshairSettings oldSettings)
        {
            PropertyChangedEventManager.RemoveHandler(oldSettings, view.OnChanged, string.Empty);
        }

        if (e.NewValue is CrosshairSettings newSettings)
        {
            PropertyChangedEventManager.AddHandler(newSettings, view.OnChanged, string.Empty);
        }
    }

    /// <summary>
    /// Any setting change only invalidates; OnRender reads every value again, so no per-property
    /// handling is needed.
    /// </summary>
    private void OnChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    /// <summary>
    /// DPI feeds both the pixel snapping and the divide-by-DPI scaling in OnRender, so a monitor
    /// change must redraw.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        CrosshairSettings? settings = Settings;
        if (settings == null)
        {
            return;
        }

        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // Zoom is limited to 0.25..20, and NaN or infinity falls back to 1; for example, a Zoom of
        // 30 draws as 20.
        double userZoom = double.IsFinite(Zoom) ? Math.Clamp(Zoom, 0.25, 20) : 1;
        // Snaps the center to a whole device pixel: a width of 101 at scale 1.5 gives 151.5 / 2 =
        // 75.75, which rounds to 76, or 76 / 1.5 ≈ 50.67 DIPs.
        double centerX = Math.Round(ActualWidth * dpi.DpiScaleX / 2) / dpi.DpiScaleX;
        double centerY = Math.Round(ActualHeight * dpi.DpiScaleY / 2) / dpi.DpiScaleY;
        if (ShowOffset)
        {
            // Offsets are in device pixels multiplied by zoom and converted to DIPs: OffsetX 4 at
            // zoom 2 and DPI scale 2 moves the center 4 DIPs, which is 8 device pixels.
            centerX += settings.OffsetX * userZoom / dpi.DpiScaleX;
            centerY += settings.OffsetY * userZoom / dpi.DpiScaleY;
        }

        // Colors that fail to parse fall back to lime for the fill and black for the outline; both
        // brushes are frozen.
        SolidColorBrush brush = new(Parse(settings.Color, Colors.Lime));
        brush.Freeze();
        SolidColorBrush outline = new(Parse(settings.OutlineColor, Colors.Black));
        outline.Freeze();

        double thickness = settings.Thickness;
        double length = settings.Length;
        double gap = settings.Gap;
        double outlineWidth = settings.Outline ? settings.OutlineThickness : 0;
        // Combined styles set two flags: CrossDot and TShapeDot draw arms and a dot, and CircleDot
        // draws a ring and a dot.
        bool hasCross = settings.Style is CrosshairStyle.Cross or CrosshairStyle.CrossDot
                        or CrosshairStyle.TShape or CrosshairStyle.TShapeDot;
        bool hasDot = settings.Style is CrosshairStyle.Dot or CrosshairStyle.CrossDot
                              or CrosshairStyle.CircleDot or CrosshairStyle.TShapeDot;
        bool hasCircle = settings.Style is CrosshairStyle.Circle or CrosshairStyle.CircleDot;

        // Order matters: origin moves to the center, then one settings unit becomes userZoom ×
        // Scale device pixels, then rotation turns the shapes about that center; the four pushes
        // are matched by four pops below.
        dc.PushOpacity(settings.Opacity);
        dc.PushTransform(new TranslateTransform(centerX, centerY));
        dc.PushTransform(new ScaleTransform(userZoom * settings.Scale / dpi.DpiScaleX,
                                            userZoom * settings.Scale / dpi.DpiScaleY));
        dc.PushTransform(new RotateTransform(settings.Rotation));

        List<Rect> lineRects = new();
        if (hasCross && length > 0)
        {
            // Each arm is a rectangle centered on its axis and starting gap units from the center
            // (right, left, then down, since +y points down); for gap 3, length 6 and thickness 2,
            // the right arm spans x 3..9 and y -1..1.
            lineRects.Add(new Rect(gap, -thickness / 2, length, thickness));
            lineRects.Add(new Rect(-gap - length, -thickness / 2, length, thickness));
            lineRects.Add(new Rect(-thickness / 2, gap, thickness, length));
            // T styles omit the upward arm.
            if (settings.Style != CrosshairStyle.TShape && settings.Style != CrosshairStyle.TShapeDot)
            {
                lineRects.Add(new Rect(-thickness / 2, -gap - length, thickness, length));
            }
        }

        // Сам крест рисуем одной группой, чтобы толстый упрощенный контур не наслаивался на белый
        // в месте пересечения.
        bool linesRounded = settings.RoundedLines;
        DrawingGroup lines = new();
        // Hard edges are used only for square ends at a rotation that is a multiple of 90, where
        // the arms stay axis-aligned; all other cases keep antialiasing.
        if (!linesRounded && settings.Rotation % 90 == 0)
        {
            RenderOptions.SetEdgeMode(lines, EdgeMode.Aliased);
        }
        using (DrawingContext linesDc = lines.Open())
        {
            // Outlines are the arm rectangles grown by outlineWidth on every side and drawn
            // beneath all fills; the corner radius grows by the same amount so rounded ends stay
            // concentric.
            if (outlineWidth > 0)
            {
                foreach (Rect rect0 in lineRects)
                {
                    Rect rect = rect0;
                    rect.Inflate(outlineWidth, outlineWidth);
                    linesDc.DrawRoundedRectangle(outline, null, rect,
                        linesRounded ? thickness / 2 + outlineWidth : 0,
                        linesRounded ? thickness / 2 + outlineWidth : 0);
                }
            }
            foreach (Rect rect in lineRects)
            {
                linesDc.DrawRoundedRectangle(brush, null, rect,
                    linesRounded ? thickness / 2 : 0,
                    linesRounded ? thickness / 2 : 0);
            }
        }
        dc.DrawDrawing(lines);

        if (hasCircle)
        {
            // The ring sits at the middle of the arm span, with a minimum radius of 2: gap 3 and
            // length 6 give radius 6.
            double radius = Math.Max(2, gap + length / 2);
            if (outlineWidth > 0)
            {
                // The outline pen is wider by outlineWidth on each side and is drawn first, so the
                // colored ring covers its middle.
                dc.DrawEllipse(null, new Pen(outline, thickness + outlineWidth * 2), new Point(0, 0), radius, radius);
            }
            dc.DrawEllipse(null, new Pen(brush, thickness), new Point(0, 0), radius, radius);
        }

        if (hasDot)
        {
            // DotSize is a full width, so half of it is the radius or half-side around the origin.
            double dot = settings.DotSize / 2;
            if (settings.RoundDot)
            {
                if (outlineWidth > 0)
                {
                    dc.DrawEllipse(outline, null, new Point(0, 0), dot + outlineWidth, dot + outlineWidth);
                }
                dc.DrawEllipse(brush, null, new Point(0, 0), dot, dot);
            }
            else
            {
                if (outlineWidth > 0)
                {
                    dc.DrawRectangle(outline, null, new Rect(-dot - outlineWidth, -dot - outlineWidth,
                        (dot + outlineWidth) * 2, (dot + outlineWidth) * 2));
                }
                dc.DrawRectangle(brush, null, new Rect(-dot, -dot, dot * 2, dot * 2));
            }
        }

        // Pops rotation, scale, translation and opacity, in reverse order of the pushes.
        dc.Pop();
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Any conversion failure, whether malformed or missing text, returns the given fallback rather
    /// than throwing.
    /// </summary>
    public static Color Parse(string hex, Color fallback)
    {
        try
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            return fallback;
        }
    }
}
