/*
 * Holds a resolution and refresh rate and names the aspect ratio by matching width/height to
 * common ratios, else a two-decimal "r:1" label.
 */
using System.Windows;
using TelbeRen.Native;

namespace TelbeRen.Services;

public sealed record DisplayMode(int Width, int Height, int Hz)
{
    public string Aspect => AspectOf(Width, Height);
    public string Title => $"{Width} × {Height}";
    public override string ToString() => $"{Width} × {Height}  ·  {Aspect}";

    public static string AspectOf(int w, int h)
    {
        double r = (double)w / h;
        if (Math.Abs(r - 4.0 / 3) < 0.01) return "4:3";
        if (Math.Abs(r - 5.0 / 4) < 0.01) return "5:4";
        if (Math.Abs(r - 5.0 / 3) < 0.01) return "5:3";
        if (Math.Abs(r - 16.0 / 10) < 0.01) return "16:10";
        // Looser tolerances here: 1366×768 gives 1.7786, within 0.02 of 16:9, and 2560×1080 gives
        // 2.370, within 0.05 of 21:9.
        if (Math.Abs(r - 16.0 / 9) < 0.02) return "16:9";
        if (Math.Abs(r - 21.0 / 9) < 0.05) return "21:9";
        if (Math.Abs(r - 3.0 / 2) < 0.01) return "3:2";
        return $"{r:0.00}:1";
    }
}
