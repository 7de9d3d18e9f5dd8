/*
 * Checks the map resources embedded in the assembly that defines MapSettings by reading them as
 * raw JSON. Res loads a manifest resource by name and parses it. City is parsed once, when the
 * class is initialised, and the Groups, Classes and Kinds properties rebuild their name sets from
 * it on each access. The tests compare the default layer keys with the declared groups and
 * classes, every POI kind with the icon file, and every point and object with the declared names.
 */
using System.Text.Json;
using TelbeRen.Core;
using Xunit;

namespace TelbeRen.Tests;

/// <summary>CityMap needs WPF, so the shipped map data is checked as plain JSON.</summary>
public class MapDataTests
{
    static JsonElement Res(string name)
    {
        using var s = typeof(MapSettings).Assembly.GetManifestResourceStream("TelbeRen.Map." + name);
        Assert.NotNull(s);
        // Clone gives an element that no longer depends on the parsed document, so the returned
        // value stays usable after the stream is disposed.
        return JsonDocument.Parse(s).RootElement.Clone();
    }

    /// <summary>
    /// The ! assumes each entry holds the property as a string. A missing property makes
    /// GetProperty throw and fails the test, and duplicate names collapse in the set.
    /// </summary>
    static HashSet<string> Names(IEnumerable<JsonElement> items, string prop) =>
        items.Select(e => e.GetProperty(prop).GetString()!).ToHashSet();

    static readonly JsonElement City = Res("city.json");
    static IEnumerable<JsonElement> Items(string prop) => City.GetProperty(prop).EnumerateArray();
    static HashSet<string> Groups => Names(Items("poiGroups"), "key");
    static HashSet<string> Classes => Names(Items("layers"), "cls");
    static HashSet<string> Kinds => Names(Items("poiGroups").SelectMany(g => g.GetProperty("kinds").EnumerateArray()), "kind");

    [Fact]
    public void EveryDefaultLayerAndKindIsShipped()
    {
        Assert.NotNull(typeof(MapSettings).Assembly.GetManifestResourceInfo("TelbeRen.Map.map.png"));
        // Keys are comma separated. "districts" needs at least one district and "poi:X" needs
        // group X. Any other key drops its first four characters and is looked up among layer
        // classes, so "obj:X" checks class X.
        foreach (var key in MapSettings.DefaultLayers.Split(','))
            Assert.True(key == "districts" ? Items("districts").Any()
                : key.StartsWith("poi:") ? Groups.Contains(key[4..]) : Classes.Contains(key[4..]), key);
        var icons = Res("poi-icons.json");
        // Each kind used by a POI group needs an icon entry with a non-empty paths array. The kind
        // itself is the assertion message.
        foreach (var kind in Kinds)
            Assert.True(icons.TryGetProperty(kind, out var icon) && icon.GetProperty("paths").GetArrayLength() > 0, kind);
    }

    [Fact]
    public void EveryPointIsDeclaredAndLoadable()
    {
        // CityMap.Load silently skips undeclared groups and classes.
        foreach (var p in Items("pois"))
        {
            Assert.Contains(p.GetProperty("group").GetString()!, Groups);
            Assert.Contains(p.GetProperty("kind").GetString()!, Kinds);
        }
        // A fractional min or max makes GetInt32 throw and the whole map fail to load.
        foreach (var o in Items("objects"))
        {
            Assert.Contains(o.GetProperty("cls").GetString()!, Classes);
            // A loot entry may omit min or max. Only a value that is present must fit an Int32,
            // and the message names the object JSON and the field.
            foreach (var l in o.GetProperty("loot").EnumerateArray())
                foreach (var n in new[] { "min", "max" })
                    Assert.True(!l.TryGetProperty(n, out var v) || v.TryGetInt32(out _), $"{o} {n}");
        }
    }
}
