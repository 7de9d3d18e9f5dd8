using TelbeRen.Core;
using TelbeRen.Native;

namespace TelbeRen.Services;

/// <summary>
/// One correction, expressed both ways so it reaches everything:
///  - a 3x3 matrix plus offsets for the Magnification color effect (covers
///    anything the magnifier API draws);
///  - a gamma ramp for the real display path (what other apps and the game
///    itself look like).
/// </summary>
public readonly struct ColorTransform
{
    // Row-major 3x3 colour matrix: saturation, RGB gains and contrast combined.
    public readonly float[] A;   // 9
    public readonly float[] O;   // 3
    public readonly double Gamma;

    public ColorTransform(float[] a, float[] o, double gamma) => (A, O, Gamma) = (a, o, gamma);

    public bool IsIdentity => Math.Abs(Gamma - 1) < 0.001 &&
        A[0] == 1 && A[4] == 1 && A[8] == 1 &&
        A[1] == 0 && A[2] == 0 && A[3] == 0 && A[5] == 0 && A[6] == 0 && A[7] == 0 &&
        O[0] == 0 && O[1] == 0 && O[2] == 0;

    public static ColorTransform From(ColorSettings c)
    {
        // saturation: mix channels toward luma
        float s = (float)(1 + c.Saturation / 100.0);
        float[] sat = [
            (1 - s) * 0.2126f + s, (1 - s) * 0.7152f,             (1 - s) * 0.0722f,
            (1 - s) * 0.2126f,     (1 - s) * 0.7152f + s,         (1 - s) * 0.0722f,
            (1 - s) * 0.2126f,     (1 - s) * 0.7152f,             (1 - s) * 0.0722f + s,
        ];
        // RGB gains (content RED/GREEN/BLUE), applied to each output channel
        float[] gain = [(float)(1 + c.Red / 100.0), (float)(1 + c.Green / 100.0), (float)(1 + c.Blue / 100.0)];
        float w = (float)(1 + c.Contrast / 100.0);
        float b = (float)(c.Brightness / 100.0 * 0.5);
        var o = new float[3];
        for (int row = 0; row < 3; row++)
        {
            // The gain scales a whole output row, so Red +20 multiplies the red output by 1.2
            // whatever inputs feed it.
            for (int col = 0; col < 3; col++) sat[row * 3 + col] *= gain[row] * w;
            // Contrast pivots around mid-grey: 0.5 in gives 0.5 + b out for any w. Contrast 50
            // gives w = 1.5 and an offset of -0.25 before brightness.
            o[row] = 0.5f - 0.5f * w + b;
        }
        // Neutral contrast and brightness give exactly zero offsets, which IsIdentity compares
        // with ==.
        if (Math.Abs(w - 1f) < 1e-6 && b == 0) o = new float[3];
        // A gamma of 0 or below falls back to 1, because 1/Gamma is used as an exponent.
        return new ColorTransform(sat, o, c.Gamma <= 0 ? 1 : c.Gamma);
    }

    /// <summary>256-entry gamma LUT, matching the ramp written to the display.</summary>
    public byte[] GammaLut()
    {
        var g = new byte[256];
        for (int i = 0; i < 256; i++)
            g[i] = (byte)Math.Clamp(Math.Round(Math.Pow(i / 255.0, 1 / Gamma) * 255), 0, 255);
        return g;
    }

    /// <summary>Correction of a BGRA frame buffer into <paramref name="dst"/>, for the
    /// overlay — it draws a captured frame, so its bytes go through the same
    /// math as the real display path.</summary>
    public void ProcessBgra(byte[] src, byte[] dst)
    {
        var g = GammaLut();
        float o0 = O[0] * 255, o1 = O[1] * 255, o2 = O[2] * 255;
        for (int i = 0; i + 3 < src.Length; i += 4)
        {
            // BGRA order: blue comes first and red third.
            float blue = src[i], green = src[i + 1], red = src[i + 2];
            float nr = A[0] * red + A[1] * green + A[2] * blue + o0;   // matrix rows R,G,B
            float ng = A[3] * red + A[4] * green + A[5] * blue + o1;
            float nb = A[6] * red + A[7] * green + A[8] * blue + o2;
            // Clamping before the int cast keeps the LUT index within 0..255.
            dst[i + 2] = g[(int)Math.Clamp(nr, 0, 255)];
            dst[i + 1] = g[(int)Math.Clamp(ng, 0, 255)];
            dst[i]     = g[(int)Math.Clamp(nb, 0, 255)];
            dst[i + 3] = 255;
        }
    }
}

public sealed class ColorService : IDisposable
{
    bool _magReady;
    bool _active;
    bool _gammaTouched;
    readonly string _device;
    public string? LastError { get; private set; }

    public ColorService(string monitorDevice)
    {
        _device = monitorDevice;
        try { _magReady = Win32.MagInitialize(); } catch { _magReady = false; }
        ResetGamma(); // start from a known-clean ramp
    }

    public void Apply(ColorTransform t)
    {
        LastError = null;
        if (t.IsIdentity) { Clear(); return; }

        if (_magReady)
        {
            // The struct is row-major "right multiply", transposed again — so
            // write it pre-transposed row by row.
            float[] m = new float[25];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r * 5 + c] = t.A[c * 3 + r];   // row r, col c = A[c][r]
            m[18] = 1;
            // Row 3 passes alpha through. Row 4 holds the offsets and the homogeneous 1 at [24].
            m[20] = t.O[0]; m[21] = t.O[1]; m[22] = t.O[2];
            m[24] = 1;
            var eff = new Win32.MAGCOLOREFFECT { transform = m };
            if (!Win32.MagSetFullscreenColorEffect(ref eff))
                LastError = "Windows не дал применить цветовой фильтр";
        }
        else LastError = "Цветовой фильтр Windows недоступен";

        // Gamma is written even when the colour effect failed, and its error then replaces the
        // earlier one.
        if (!SetGamma(t.Gamma))
            LastError = "Монитор/драйвер не принимает изменение гаммы (это нормально для HDR)";
        // Set even on failure, so Clear still restores both paths.
        _active = true;
    }

    public void Clear()
    {
        // Nothing to undo here. Dispose forces _active so that this restore still runs.
        if (!_active) return;
        if (_magReady)
        {
            var ident = new float[25]; for (int i = 0; i < 5; i++) ident[i * 5 + i] = 1;
            var eff = new Win32.MAGCOLOREFFECT { transform = ident };
            Win32.MagSetFullscreenColorEffect(ref eff);
        }
        ResetGamma();
        _active = false;
    }

    bool SetGamma(double gamma)
    {
        // A gamma within 0.001 of 1 writes the linear ramp instead.
        if (Math.Abs(gamma - 1) < 0.001) { ResetGamma(); return true; }
        var ramp = new ushort[256 * 3];
        for (int i = 0; i < 256; i++)
        {
            var val = (ushort)Math.Clamp(Math.Round(Math.Pow(i / 255.0, 1 / gamma) * 65535), 0, 65535);
            // One curve fills all three blocks: red 0–255, green 256–511, blue 512–767.
            ramp[i] = ramp[256 + i] = ramp[512 + i] = val;
        }
        var ok = WriteRamp(ramp);
        _gammaTouched |= ok;
        return ok;
    }

    void ResetGamma()
    {
        var ramp = new ushort[256 * 3];
        for (int i = 0; i < 256; i++)
        {
            // Multiplying by 257 spreads 0..255 over 0..65535, since 255 × 257 = 65535.
            var v = (ushort)(i * 257);
            ramp[i] = ramp[256 + i] = ramp[512 + i] = v;
        }
        WriteRamp(ramp);
        _gammaTouched = false;
    }

    bool WriteRamp(ushort[] ramp)
    {
        // A new DC for each write, always released in finally.
        var dc = Win32.CreateDC(_device, null, null, IntPtr.Zero);
        if (dc == IntPtr.Zero) return false;
        try { return Win32.SetDeviceGammaRamp(dc, ramp); }
        finally { Win32.DeleteDC(dc); }
    }

    public void Dispose()
    {
        _active = true; // force restore even if nothing is applied right now
        Clear();
        if (_magReady) { Win32.MagUninitialize(); _magReady = false; }
    }
}
