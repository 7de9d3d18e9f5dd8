/*
 * Pure-logic checks of colour transforms, aspect-ratio naming and virtual-key names, none of which
 * needs a window or a device.
 */
using TelbeRen.Core;
using TelbeRen.Services;
using Xunit;

namespace TelbeRen.Tests;

public class ServiceLogicTests
{
    [Fact]
    public void NeutralColourSettingsGiveIdentity_AndEditsDoNot()
    {
        Assert.True(ColorTransform.From(new ColorSettings()).IsIdentity);
        // Gamma 0 still gives identity, so zero is handled like the neutral setting rather than
        // used as an exponent.
        Assert.True(ColorTransform.From(new ColorSettings { Gamma = 0 }).IsIdentity);

        var t = ColorTransform.From(new ColorSettings { Contrast = 50 });
        Assert.False(t.IsIdentity);
        Assert.Equal(-0.25f, t.O[0]);
    }

    [Fact]
    public void ProcessBgraScalesTheRedByteOnly_ClampsAndSetsAlpha()
    {
        var t = ColorTransform.From(new ColorSettings { Red = 100 });
        var dst = new byte[8];
        // Bytes come in B, G, R, A order. Red 100 doubles R, so 30 becomes 60, while 200 would
        // become 400 and clamps to 255. B and G are left alone, and alpha is written as 255
        // whatever came in.
        t.ProcessBgra([10, 20, 30, 0, 10, 20, 200, 0], dst);
        Assert.Equal(new byte[] { 10, 20, 60, 255, 10, 20, 255, 255 }, dst);
    }

    [Theory]
    [InlineData(1920, 1080, "16:9")]
    [InlineData(1280, 1024, "5:4")]
    [InlineData(1680, 1050, "16:10")]
    [InlineData(2560, 1080, "21:9")]
    public void AspectOfNamesCommonRatios(int w, int h, string aspect) =>
        Assert.Equal(aspect, DisplayMode.AspectOf(w, h));

    [Fact]
    public void AspectOfFallsBackToTheNumber() =>
        Assert.Equal($"{2.39:0.00}:1", DisplayMode.AspectOf(3440, 1440));

    /// <summary>
    /// Cases cover the unassigned code 0 and mouse, space, right shift, function, digit, letter and
    /// numpad keys.
    /// </summary>
    [Theory]
    [InlineData(0, "Не назначено")]
    [InlineData(2, "ПКМ")]
    [InlineData(32, "Пробел")]
    [InlineData(161, "Right Shift")]
    [InlineData(135, "F24")]
    [InlineData(55, "7")]
    [InlineData(65, "A")]
    [InlineData(105, "Num 9")]
    public void KeyNameForNamedKeys(int vk, string name) => Assert.Equal(name, InputService.KeyName(vk));
}
