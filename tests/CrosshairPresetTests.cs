/*
 * Tests for CrosshairPresetLibrary, each in its own temporary directory. They cover the embedded
 * catalog and its fallback for a broken catalog file, and saving, renaming and deleting personal
 * presets. They also cover export and import, the backup of a damaged personal file, refusal of
 * bad packs, and editing the official list when an admin source is given. Several checks load a
 * new library from the same directory to confirm that a change was written to disk.
 */
using TelbeRen.Core;
using Xunit;

namespace TelbeRen.Tests;

public class CrosshairPresetTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets a fresh directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("telberen-presets-").FullName;
    private static readonly CrosshairDesign Red = new() { Style = CrosshairStyle.TShapeDot, Color = "#FF0000", Gap = 7, Rotation = 45 };

    [Fact]
    public void EmbeddedCatalogLoadsAndABadCatalogFileFallsBackToIt()
    {
        var lib = new CrosshairPresetLibrary(_dir);
        Assert.Null(lib.LoadWarning);
        Assert.False(lib.IsAdmin);
        Assert.True(lib.BuiltIn.Count >= 6 && lib.BuiltIn.All(p => p.IsBuiltIn));
        foreach (var p in lib.BuiltIn) p.Design.Validate();
        // Assert.Subset takes the superset first, so this requires all five listed styles to
        // appear among the built-in presets.
        Assert.Subset(lib.BuiltIn.Select(p => p.Design.Style).ToHashSet(),
            new HashSet<CrosshairStyle> { CrosshairStyle.Cross, CrosshairStyle.CrossDot, CrosshairStyle.Dot, CrosshairStyle.Circle, CrosshairStyle.TShape });

        var bad = Path.Combine(_dir, "catalog.json");
        File.WriteAllText(bad, "{ not json");
        // The library is pointed at this unreadable catalog. It sets LoadWarning and keeps the
        // embedded presets with the same Ids in the same order.
        var fallback = new CrosshairPresetLibrary(_dir, bad);
        Assert.NotNull(fallback.LoadWarning);
        Assert.Equal(lib.BuiltIn.Select(p => p.Id), fallback.BuiltIn.Select(p => p.Id));
    }

    [Fact]
    public void PersonalSaveUpdateAndDeletePersist()
    {
        var lib = new CrosshairPresetLibrary(_dir);
        var a = lib.SavePersonal("A", new CrosshairDesign());
        var b = lib.SavePersonal("B", new CrosshairDesign());
        // Passing a.Id updates A instead of adding a preset, and the stored name is trimmed to
        // "A2".
        lib.SavePersonal("  A2 ", Red, a.Id);
        lib.DeletePersonal(b.Id);
        Assert.Throws<InvalidOperationException>(() => lib.SavePersonal("C", Red, "missing"));

        var p = Assert.Single(new CrosshairPresetLibrary(_dir).Personal);
        Assert.Equal((a.Id, "A2", Red), (p.Id, p.Name, p.Design));
    }

    [Fact]
    public void ExportThenImportRoundTripsWithFreshIdsAndSkipsDuplicates()
    {
        var file = Path.Combine(_dir, "out", "red.json");
        // The "out" folder does not exist yet, so this export has to create it; the name is stored
        // trimmed.
        CrosshairPresetLibrary.ExportPreset(file, " Красный ", Red);
        var exportedId = CrosshairPresetLibrary.ReadPack(file).Presets[0].Id;

        var lib = new CrosshairPresetLibrary(_dir);
        Assert.Equal(1, lib.ImportPersonal(file));
        // Importing the same file again adds nothing and returns 0.
        Assert.Equal(0, lib.ImportPersonal(file));
        var p = Assert.Single(new CrosshairPresetLibrary(_dir).Personal);
        Assert.Equal(("Красный", Red), (p.Name, p.Design));
        Assert.NotEqual(exportedId, p.Id);
        Assert.Throws<FormatException>(() => CrosshairPresetLibrary.ExportPreset(file, " ", Red));
    }

    [Fact]
    public void DamagedPersonalFileIsBackedUpOnTheNextWrite()
    {
        var path = Path.Combine(_dir, "crosshair-presets.json");
        File.WriteAllText(path, "garbage");
        var lib = new CrosshairPresetLibrary(_dir);
        Assert.Empty(lib.Personal);
        Assert.NotNull(lib.LoadWarning);

        lib.SavePersonal("A", Red);
        lib.SavePersonal("B", Red);
        // Two writes leave one backup holding the original text, so only the first write after the
        // failed load makes a backup.
        var backup = Assert.Single(Directory.GetFiles(_dir, "crosshair-presets.json.backup-*"));
        Assert.Equal("garbage", File.ReadAllText(backup));
        Assert.Equal(2, new CrosshairPresetLibrary(_dir).Personal.Count);
    }

    /// <summary>
    /// Each pack breaks one rule: a repeated id, a gap value the validator rejects, an unknown
    /// style name, an undefined style number, and schema version 2.
    /// </summary>
    [Theory]
    [InlineData("""{"schemaVersion":1,"version":"1","presets":[{"id":"x","name":"A"},{"id":"x","name":"B"}]}""")]
    [InlineData("""{"schemaVersion":1,"version":"1","presets":[{"id":"x","name":"A","design":{"gap":31}}]}""")]
    [InlineData("""{"schemaVersion":1,"version":"1","presets":[{"id":"x","name":"A","design":{"style":"Star"}}]}""")]
    [InlineData("""{"schemaVersion":1,"version":"1","presets":[{"id":"x","name":"A","design":{"style":99}}]}""")]
    [InlineData("""{"schemaVersion":2,"version":"1","presets":[]}""")]
    public void BadPackIsRefusedAsAFileError(string json)
        => Assert.True(CrosshairPresetLibrary.IsFileError(Assert.ThrowsAny<Exception>(() => CrosshairPresetLibrary.ParsePack(json))));

    [Fact]
    public void AdminPublishUpdateMoveAndDeleteNeedAnAdminSource()
    {
        var source = Path.Combine(_dir, "shared", "presets.json");
        var lib = new CrosshairPresetLibrary(_dir, adminSource: source);
        var count = lib.BuiltIn.Count;
        var p = lib.PublishOfficial("Новый", Red);
        lib.PublishOfficial("Новый 2", Red, p.Id);
        lib.MoveOfficial(p.Id, -1);
        // The new preset was appended at index count and moved one place up, to count - 1.
        lib.MoveOfficial(lib.BuiltIn[0].Id, -1); // out of range: ignored

        var reloaded = new CrosshairPresetLibrary(_dir, adminSource: source);
        Assert.Equal(count + 1, reloaded.BuiltIn.Count);
        Assert.Equal((p.Id, "Новый 2"), (reloaded.BuiltIn[count - 1].Id, reloaded.BuiltIn[count - 1].Name));
        // The edits leave a catalog version other than "1.0".
        Assert.NotEqual("1.0", reloaded.CatalogVersion);
        reloaded.DeleteOfficial(p.Id);
        Assert.Equal(count, new CrosshairPresetLibrary(_dir, adminSource: source).BuiltIn.Count);

        // Without adminSource each of the three edits throws InvalidOperationException, even for
        // existing built-in Ids.
        var user = new CrosshairPresetLibrary(_dir);
        Assert.Throws<InvalidOperationException>(() => user.PublishOfficial("X", Red));
        Assert.Throws<InvalidOperationException>(() => user.MoveOfficial(user.BuiltIn[1].Id, -1));
        Assert.Throws<InvalidOperationException>(() => user.DeleteOfficial(user.BuiltIn[0].Id));
    }
}
