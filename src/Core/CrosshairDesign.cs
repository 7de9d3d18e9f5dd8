/*
 * Copies crosshair settings into an immutable record and back, and checks a record before use.
 * Capture reads every field from a CrosshairSettings, Apply writes them all back, and ToSettings
 * builds fresh settings through Apply. Validate stops at the first bad value with a
 * FormatException, so callers run it before Apply.
 */
using System;
using System.Text.RegularExpressions;

namespace TelbeRen.Core;

/// <summary>
/// Внешний, строго проверяемый формат пресета прицела.
/// В JSON не попадают внутренние поля вроде BuiltIn/CreatedUtc.
/// </summary>
public sealed record CrosshairDesign
{
    /// <summary>
    /// With no initializer, Style starts at the enum's zero value.
    /// </summary>
    public CrosshairStyle Style { get; init; }
    public string Color { get; init; } = "#00FF66";
    public double Length { get; init; } = 8;
    public double Thickness { get; init; } = 2;
    public double Gap { get; init; } = 4;
    public double DotSize { get; init; } = 2;
    public double Opacity { get; init; } = 1;
    public bool Outline { get; init; } = true;
    public double OutlineThickness { get; init; } = 1;
    public string OutlineColor { get; init; } = "#000000";
    public double Rotation { get; init; }
    public double Scale { get; init; } = 1;
    public double OffsetX { get; init; }
    public double OffsetY { get; init; }
    public bool RoundedLines { get; init; } = true;
    public bool RoundDot { get; init; } = true;

    /// <summary>Делает независимую копию текущего состояния настроек.</summary>
    public static CrosshairDesign Capture(CrosshairSettings s) => new()
    {
        Style = s.Style,
        Color = s.Color,
        Length = s.Length,
        Thickness = s.Thickness,
        Gap = s.Gap,
        DotSize = s.DotSize,
        Opacity = s.Opacity,
        Outline = s.Outline,
        OutlineThickness = s.OutlineThickness,
        OutlineColor = s.OutlineColor,
        Rotation = s.Rotation,
        Scale = s.Scale,
        OffsetX = s.OffsetX,
        OffsetY = s.OffsetY,
        RoundedLines = s.RoundedLines,
        RoundDot = s.RoundDot
    };

    /// <summary>
    /// Overwrites all sixteen fields of s without validating them, so an unchecked record can put
    /// out-of-range values into the settings.
    /// </summary>
    public void Apply(CrosshairSettings s)
    {
        s.Style = Style;
        s.Color = Color;
        s.Length = Length;
        s.Thickness = Thickness;
        s.Gap = Gap;
        s.DotSize = DotSize;
        s.Opacity = Opacity;
        s.Outline = Outline;
        s.OutlineThickness = OutlineThickness;
        s.OutlineColor = OutlineColor;
        s.Rotation = Rotation;
        s.Scale = Scale;
        s.OffsetX = OffsetX;
        s.OffsetY = OffsetY;
        s.RoundedLines = RoundedLines;
        s.RoundDot = RoundDot;
    }

    /// <summary>
    /// Every field of the new object is overwritten by Apply, so none of its own defaults survive.
    /// </summary>
    public CrosshairSettings ToSettings()
    {
        var settings = new CrosshairSettings();
        Apply(settings);
        return settings;
    }

    /// <summary>
    /// Accepts '#' followed by exactly 6 or 8 hex digits in either case: "#00FF66" and "#8000ff66"
    /// pass, while "#0F6", "00FF66" and null fail.
    /// </summary>
    public static bool IsColor(string? value) =>
        value is not null && Regex.IsMatch(value, "^#(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$");

    /// <summary>Проверяет пресет до возможного применения или сохранения.</summary>
    public void Validate()
    {
        // Enum.IsDefined rejects numbers cast to CrosshairStyle that have no named member.
        if (!Enum.IsDefined(Style) || !IsColor(Color) || !IsColor(OutlineColor))
            throw new FormatException("В пресете указана неизвестная форма или неверный HEX-цвет.");

        // Bounds are inclusive: Length 0 and 40 pass, Thickness 0.5 fails. The three boolean
        // fields need no check.
        Check(Length, 0, 40);
        Check(Thickness, 1, 10);
        Check(Gap, 0, 30);
        Check(DotSize, 1, 12);
        Check(Opacity, 0.1, 1);
        Check(OutlineThickness, 1, 4);
        Check(Rotation, -180, 180);
        Check(Scale, 0.5, 3);
        Check(OffsetX, -200, 200);
        Check(OffsetY, -200, 200);
    }

    private static void Check(double v, double min, double max)
    {
        // IsFinite is needed because NaN fails both comparisons and would otherwise slip through.
        if (!double.IsFinite(v) || v < min || v > max)
            throw new FormatException("Параметры пресета выходят за допустимые границы.");
    }
}
