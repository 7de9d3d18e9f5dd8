/*
 * Checks AppSettings migration and change wiring, clamping and colour validation in
 * CrosshairSettings, and the comma-separated layer list in MapSettings.
 */
using TelbeRen.Core;
using Xunit;

namespace TelbeRen.Tests;

public class SettingsTests
{
    [Fact]
    public void MigrateResetsHideOnAdsOnlyOnce()
    {
        var s = new AppSettings();
        s.Crosshair.HideOnAds = true;
        // The first Migrate clears HideOnAds and sets SettingsVersion to 2. The second call finds
        // version 2 and leaves a later true alone.
        s.Migrate();
        Assert.False(s.Crosshair.HideOnAds);
        Assert.Equal(2, s.General.SettingsVersion);

        s.Crosshair.HideOnAds = true;
        s.Migrate();
        Assert.True(s.Crosshair.HideOnAds);
    }

    [Fact]
    public void WireRaisesChangedForABandEdit()
    {
        var s = new AppSettings();
        // Wire must run before edits can be observed. Afterwards an edit to a nested object such
        // as an audio band reaches Changed.
        s.Wire();
        int changes = 0;
        s.Changed = () => changes++;
        s.Audio.Bands[3].Gain = 2.5;
        Assert.True(changes > 0);
    }

    [Fact]
    public void CrosshairClampsValuesAndRejectsBadColours()
    {
        var c = new CrosshairSettings { Length = 41.7, Opacity = 0.05, Gap = double.NaN, Thickness = 0 };
        // 41.7 clamps to 40, 0.05 rises to 0.1, NaN gap becomes 0 and zero thickness becomes 1.
        Assert.Equal((40.0, 0.1, 0.0, 1.0), (c.Length, c.Opacity, c.Gap, c.Thickness));

        // A valid eight-digit hex colour is stored upper-cased. A colour name or a five-digit
        // value is ignored and the previous colour stays.
        c.Color = "#00ff66aa";
        Assert.Equal("#00FF66AA", c.Color);
        c.Color = "red";
        c.Color = "#12345";
        Assert.Equal("#00FF66AA", c.Color);
    }

    [Fact]
    public void MapLayersMatchWholeEntries_AndSetLayerEditsTheList()
    {
        var m = new MapSettings { Layers = "poi:shops,districts" };
        // "poi:shop" is a prefix of "poi:shops" but not a whole entry, so it does not match.
        Assert.False(m.HasLayer("poi:shop"));
        Assert.True(m.HasLayer("poi:shops"));

        m.SetLayer("districts", false);
        m.SetLayer("obj:X", true);
        Assert.Equal("poi:shops,obj:X", m.Layers);

        bool raised = false;
        m.PropertyChanged += (_, _) => raised = true;
        // Turning on a layer that is already on leaves Layers unchanged and raises no
        // PropertyChanged.
        m.SetLayer("obj:X", true);
        Assert.False(raised);
    }
}
