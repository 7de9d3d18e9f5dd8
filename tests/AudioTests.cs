/*
 * Tests for AudioChain. A stereo tone generator feeds the chain, and Db compares the RMS of the
 * processed signal with that of the untouched signal, in decibels, over the settled second half of
 * each run. The facts check a single custom band, intensity scaling, the shape of the built-in
 * modes and the output peak limit.
 */
using NAudio.Wave;
using TelbeRen.Audio;
using TelbeRen.Core;
using Xunit;

namespace TelbeRen.Tests;

public class AudioTests
{
    const int Rate = 48000;

    /// <summary>Stereo sum of sines, the same on both channels.</summary>
    sealed class Tones(float amplitude, params double[] freqs) : ISampleProvider
    {
        /// <summary>
        /// Counts frames across Read calls, so a second Read continues each sine where the last one
        /// stopped.
        /// </summary>
        long _frame;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);
        public int Read(Span<float> buffer)
        {
            for (int i = 0; i < buffer.Length; i += 2, _frame++)
                buffer[i] = buffer[i + 1] = (float)(amplitude * freqs.Sum(f => Math.Sin(2 * Math.PI * f * _frame / Rate)));
            return buffer.Length;
        }
    }

    static float[] Run(ISampleProvider source, int frames = Rate / 2)
    {
        var buf = new float[frames * 2];
        // One Read fills the whole buffer. The default of Rate / 2 frames is half a second, or
        // 48,000 interleaved floats.
        source.Read(buf);
        return buf;
    }

    /// <summary>Level change in dB of one tone through the chain, measured after the filters settle.</summary>
    static double Db(AudioSettings s, double freq)
    {
        var output = Run(new AudioChain(new Tones(0.1f, freq), s));
        var input = Run(new Tones(0.1f, freq));
        static double Rms(float[] x) => Math.Sqrt(x.Skip(x.Length / 2).Average(v => (double)v * v));
        // Input and output come from two generators with the same amplitude and frequency, so they
        // start in phase; e.g. an RMS ratio of 4 gives 20·log10(4) ≈ 12.04 dB.
        return 20 * Math.Log10(Rms(output) / Rms(input));
    }

    [Fact]
    public void CustomBandLiftRaisesItsToneOnly()
    {
        var s = new AudioSettings { Mode = AudioMode.Custom, Intensity = 100, StepBoost = 0 };
        s.Bands[5].Gain = 12; // 1 kHz
        Assert.InRange(Db(s, 1000), 10, 12.5);
        Assert.InRange(Db(s, 62), -0.5, 0.5);
        s.Intensity = 50;
        // At half intensity the expected lift is roughly half of the 12 dB band gain.
        Assert.InRange(Db(s, 1000), 5, 6.5);
    }

    [Fact]
    public void IntensityZeroPassesSignalUnchangedUntilUpdate()
    {
        var s = new AudioSettings { Mode = AudioMode.Steps, Intensity = 0 };
        var dry = new Tones(0.3f, 62, 2000);
        var chain = new AudioChain(new Tones(0.3f, 62, 2000), s);
        // The two separate generators both start at frame 0, so 4800 frames (0.1 s) can be
        // compared sample for sample.
        Assert.Equal(Run(dry, 4800), Run(chain, 4800));

        s.Intensity = 100;
        chain.Update(s);
        Assert.NotEqual(Run(dry, 4800), Run(chain, 4800));
    }

    [Fact]
    public void PresetsShapeTheSoundAsDescribed()
    {
        Assert.All(DspParams.PresetGains(AudioMode.Custom), g => Assert.Equal(0, g));
        double D(AudioMode m, double f) => Db(new AudioSettings { Mode = m, Intensity = 100 }, f);

        // Steps: rumble down, footsteps (1–4 kHz) up.
        Assert.True(D(AudioMode.Steps, 62) < -3 && D(AudioMode.Steps, 2000) > 6);
        // Steps and shots: the same direction, milder.
        Assert.InRange(D(AudioMode.StepsAndShots, 2000), 2, D(AudioMode.Steps, 2000) - 1);
        Assert.InRange(D(AudioMode.StepsAndShots, 62), D(AudioMode.Steps, 62) + 1, -0.5);
        // Comfort: booms and harsh highs tamed, footsteps barely touched.
        Assert.True(D(AudioMode.Comfort, 31) < -1 && D(AudioMode.Comfort, 8000) < -2);
        // Comfort's change at 2 kHz must lie between no change and a level at least 1 dB below
        // StepsAndShots.
        Assert.InRange(D(AudioMode.Comfort, 2000), 0, D(AudioMode.StepsAndShots, 2000) - 1);
    }

    [Fact]
    public void OutputNeverExceedsFullScale()
    {
        var s = new AudioSettings { Mode = AudioMode.Custom, Intensity = 100, StepBoost = 100 };
        foreach (var b in s.Bands) b.Gain = 12;
        var output = Run(new AudioChain(new Tones(0.3f, 62, 2500, 8000), s), Rate);
        Assert.True(output.Max(Math.Abs) <= 1f);
        Assert.True(output.Max(Math.Abs) > 0.8f); // limited, not silenced
    }
}
