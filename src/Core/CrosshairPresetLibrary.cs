/*
 * Loads an official catalog of crosshair presets and a personal list kept in the profile
 * directory, and lets callers save, replace, delete, import and export presets. The catalog comes
 * from the admin source, the given path, or a file beside the app, in that order, and falls back
 * to an embedded resource. Every read goes through ParsePack, which validates and normalises the
 * data. Every write goes through WritePack, which validates again and then swaps in a temp file.
 * Catalog edits require an admin source and stamp a time-based Version, and BuiltIn is rebuilt
 * from _official after each change.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace TelbeRen.Core;

public sealed class CrosshairPresetLibrary
{
    /// <summary>
    /// Shared by reading and writing: enums as names, case-insensitive property matching, indented
    /// output.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
    private readonly string _personalPath;
    private readonly string? _adminSource;
    private List<CrosshairPreset> _personal = new();
    private CrosshairPresetPack _official = new();
    /// <summary>
    /// Set when the personal file exists but failed to load; the first WritePersonal copies it
    /// aside before overwriting.
    /// </summary>
    private bool _personalDamaged;
    public IReadOnlyList<CrosshairPreset> Personal => _personal;
    /// <summary>
    /// Flagged copies of the catalog entries; SaveOfficial stores the flag as false, so it is set
    /// only here.
    /// </summary>
    public IReadOnlyList<CrosshairPreset> BuiltIn { get; private set; } = Array.Empty<CrosshairPreset>();
    public string CatalogVersion => _official.Version;
    /// <summary>
    /// Holds only the last message: if both files fail, the personal-file warning replaces the
    /// catalog one.
    /// </summary>
    public string? LoadWarning { get; private set; }
    public bool IsAdmin => _adminSource is not null;
    public string? AdminSource => _adminSource;

    public CrosshairPresetLibrary(string profileDirectory, string? catalogPath = null, string? adminSource = null)
    {
        _personalPath = Path.Combine(profileDirectory, "crosshair-presets.json");
        // An explicit argument wins over AdminMode.PresetsSource; when non-null it is both where
        // the catalog is read from and where SaveOfficial writes.
        _adminSource = adminSource ?? AdminMode.PresetsSource;
        var path = _adminSource ?? catalogPath ?? Path.Combine(AppContext.BaseDirectory, "Presets", "crosshair-presets.json");
        // A missing file quietly uses the embedded catalog, while a broken one does so with a
        // warning; a failure of the embedded read itself is not caught here.
        try { _official = File.Exists(path) ? ReadPack(path) : ReadEmbedded(); }
        catch (Exception ex) when (IsFileError(ex)) { _official = ReadEmbedded(); LoadWarning = "Набор пресетов из обновления повреждён — загружены встроенные пресеты."; }
        SyncBuiltIn();
        // On failure _personal stays empty and the file is left untouched until the next write.
        try { if (File.Exists(_personalPath)) _personal = ReadPack(_personalPath).Presets; }
        catch (Exception ex) when (IsFileError(ex)) { _personalDamaged = true; LoadWarning = "Личные пресеты не удалось прочитать. Перед следующей записью будет сделана резервная копия."; }
    }

    /// <summary>
    /// `with` makes copies, so entries in _official keep their own flag.
    /// </summary>
    private void SyncBuiltIn() => BuiltIn = _official.Presets.Select(p => p with { IsBuiltIn = true }).ToArray();

    private static CrosshairPresetPack ReadEmbedded()
    {
        // A missing resource throws InvalidOperationException, which IsFileError does not match,
        // so the constructor fails.
        using var stream = typeof(CrosshairPresetLibrary).Assembly.GetManifestResourceStream("TelbeRen.DefaultCrosshairPresets.json") ?? throw new InvalidOperationException("Встроенный каталог прицелов отсутствует.");
        using var reader = new StreamReader(stream);
        return ParsePack(reader.ReadToEnd());
    }
    /// <summary>
    /// Size is checked before reading: 2 * 1024 * 1024 = 2,097,152 bytes.
    /// </summary>
    public static CrosshairPresetPack ReadPack(string path) { if (new FileInfo(path).Length > 2 * 1024 * 1024) throw new FormatException("Файл пресетов больше 2 МБ."); return ParsePack(File.ReadAllText(path)); }
    public static CrosshairPresetPack ParsePack(string text)
    {
        var pack = JsonSerializer.Deserialize<CrosshairPresetPack>(text, Json) ?? throw new FormatException("Пустой файл пресетов.");
        // Runs after validation: names are trimmed and each design is rebuilt through ToSettings
        // and CrosshairDesign.Capture.
        Validate(pack); pack.Presets = pack.Presets.Select(p => p with { Name = p.Name.Trim(), Design = CrosshairDesign.Capture(p.Design.ToSettings()) }).ToList(); return pack;
    }
    private static void Validate(CrosshairPresetPack pack)
    {
        if (pack.SchemaVersion != 1) throw new FormatException("Эта версия файла пресетов не поддерживается.");
        if (string.IsNullOrWhiteSpace(pack.Version) || pack.Version.Length > 32) throw new FormatException("Не указана версия набора.");
        // An empty list passes; null or 201+ entries is rejected.
        if (pack.Presets is null || pack.Presets.Count > 200) throw new FormatException("В наборе может быть не больше 200 пресетов.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // IDs compare ordinally, so "a" and "A" are distinct; HashSet.Add returning false flags a
        // duplicate.
        foreach (var p in pack.Presets) { if (p is null || string.IsNullOrWhiteSpace(p.Id) || p.Id.Length > 80 || !ids.Add(p.Id)) throw new FormatException("В наборе есть пустой или повторяющийся ID пресета."); ValidateName(p.Name); if (p.Design is null) throw new FormatException("В пресете нет параметров прицела."); p.Design.Validate(); }
    }
    /// <summary>
    /// Length counts after trimming, so "  x  " passes and returns "x".
    /// </summary>
    public static string ValidateName(string? name) { if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 40) throw new FormatException("Название должно содержать от 1 до 40 символов."); return name.Trim(); }
    public CrosshairPreset SavePersonal(string name, CrosshairDesign design, string? replaceId = null)
    {
        // An unknown replaceId throws instead of adding a new preset.
        design.Validate(); if (replaceId is not null && !_personal.Any(p => p.Id == replaceId)) throw new InvalidOperationException("Личный пресет не найден.");
        var preset = new CrosshairPreset { Id = replaceId ?? Guid.NewGuid().ToString("N"), Name = ValidateName(name), Design = design };
        // A replacement keeps its list position, and new presets go to the end.
        var next = replaceId is null ? _personal.Append(preset).ToList() : _personal.Select(p => p.Id == replaceId ? preset : p).ToList();
        WritePersonal(next); return preset;
    }
    /// <summary>
    /// An unknown id still rewrites the file with the unchanged list.
    /// </summary>
    public void DeletePersonal(string id) => WritePersonal(_personal.Where(p => p.Id != id).ToList());
    public int ImportPersonal(string path)
    {
        var pack = ReadPack(path); var next = _personal.ToList(); var added = 0;
        // Skips presets whose name and design equal an existing one, including earlier entries
        // from the same pack. Added presets get fresh IDs, so IDs in the file never clash.
        foreach (var p in pack.Presets) if (!next.Any(x => x.Name == p.Name && x.Design == p.Design)) { next.Add(p with { Id = Guid.NewGuid().ToString("N"), IsBuiltIn = false }); added++; }
        WritePersonal(next); return added;
    }
    private void WritePersonal(List<CrosshairPreset> next)
    {
        // The GUID suffix keeps backups from colliding, and clearing the flag means only one
        // backup is made.
        if (_personalDamaged && File.Exists(_personalPath)) File.Copy(_personalPath, _personalPath + ".backup-" + Guid.NewGuid().ToString("N"));
        _personalDamaged = false;
        WritePack(_personalPath, new CrosshairPresetPack { Presets = next });
        // Memory is updated only after the write succeeds, so a failed save leaves the old list in
        // place.
        _personal = next;
    }
    public static void ExportPreset(string path, string name, CrosshairDesign design) => WritePack(path, new CrosshairPresetPack { Presets = new List<CrosshairPreset> { new CrosshairPreset { Name = ValidateName(name), Design = design } } });
    public CrosshairPreset PublishOfficial(string name, CrosshairDesign design, string? replaceId = null)
    {
        RequireAdmin(); design.Validate();
        // New IDs are a fixed prefix plus the first 10 hex characters of a GUID.
        var preset = new CrosshairPreset { Id = replaceId ?? ("elvotec-" + Guid.NewGuid().ToString("N")[..10]), Name = ValidateName(name), Design = design };
        // An unknown replaceId is appended under that ID, unlike SavePersonal, which throws.
        var next = replaceId is not null && _official.Presets.Any(p => p.Id == replaceId)
                    ? _official.Presets.Select(p => p.Id == replaceId ? preset : p).ToList()
                    : _official.Presets.Append(preset).ToList();
        // The returned copy is flagged to match the entries in BuiltIn.
        SaveOfficial(next); return preset with { IsBuiltIn = true };
    }
    public void DeleteOfficial(string id) { RequireAdmin(); SaveOfficial(_official.Presets.Where(p => p.Id != id).ToList()); }
    public void MoveOfficial(string id, int delta)
    {
        RequireAdmin();
        var list = _official.Presets.ToList();
        var from = list.FindIndex(p => p.Id == id);
        var to = from + delta;
        // Unknown IDs and moves past either end are ignored; e.g. with 3 presets, from 2 and delta
        // +1 gives to 3, so nothing changes.
        if (from < 0 || to < 0 || to >= list.Count) return;
        (list[from], list[to]) = (list[to], list[from]);
        SaveOfficial(list);
    }
    private void SaveOfficial(List<CrosshairPreset> presets)
    {
        // Version is local time to the minute, so two saves in the same minute share a Version.
        var next = new CrosshairPresetPack { Version = DateTime.Now.ToString("yyyy.MM.dd.HHmm"), Presets = presets.Select(p => p with { IsBuiltIn = false }).ToList() };
        // Every caller runs RequireAdmin first, so _adminSource is non-null here.
        WritePack(_adminSource!, next);
        _official = next;
        SyncBuiltIn();
    }
    private void RequireAdmin() { if (_adminSource is null) throw new InvalidOperationException("Изменять пресеты для всех может только администратор."); }
    private static void WritePack(string path, CrosshairPresetPack pack)
    {
        // The temp file sits beside the target, so the move stays on the same volume.
        Validate(pack); var target = Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(target)!); var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(pack, Json)); File.Move(temp, target, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// The exception kinds treated as recoverable load errors.
    /// </summary>
    public static bool IsFileError(Exception ex) => ex is IOException or UnauthorizedAccessException or JsonException or FormatException;
}
