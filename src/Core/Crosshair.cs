/*
 * Edits a crosshair design held in a CrosshairSettings object and manages a preset library, with
 * undo and redo over design snapshots. Settings changes arrive through a
 * PropertyChangedEventManager handler. That handler merges rapid edits to one property into a
 * single undo step, then raises change events for every derived property. Apply, Reset, Undo and
 * Redo all write state back through Restore, which mutes that handler while it runs. Save, publish
 * and delete calls go to the library, then re-select the returned preset, reset the baseline
 * snapshot and refresh the library-bound properties.
 */
namespace TelbeRen.Core;

using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class CrosshairEditor : ObservableObject
{
    public CrosshairSettings Settings { get; }
    public CrosshairPresetLibrary Library { get; }
    public AppHost Host { get; }

    /// <summary>
    /// Undo history, capped at 100 entries by PushUndo with the oldest dropped first; redo is
    /// emptied whenever a fresh edit or Apply or Reset starts a new branch.
    /// </summary>
    private readonly List<State> _undo = [];
    private readonly List<State> _redo = [];
    /// <summary>
    /// Snapshot after the last recorded change; it becomes the undo entry when a new edit group
    /// begins.
    /// </summary>
    private State _last;
    private DateTime _lastEdit;
    private string _lastProperty;
    /// <summary>
    /// True while Restore writes settings, so the resulting change events are not recorded as user
    /// edits.
    /// </summary>
    private bool _restoring;

    private string _query = "";
    private string _filter = "all";
    private CrosshairPreset _selected;
    private string _status = "";
    private string _background = "game";
    private double _zoom = 3;

    public CrosshairEditor(CrosshairSettings settings, CrosshairPresetLibrary library, AppHost host = null)
    {
        Settings = settings;
        Library = library;
        Host = host;
        _status = library.LoadWarning ?? "";
        // Personal presets are searched first, so a personal preset wins over a built-in one with
        // the same name and design, and the editor opens with it selected rather than as a new
        // crosshair.
        _selected = library.Personal.Concat(library.BuiltIn)
            .FirstOrDefault(p => p.Name == settings.DraftName && p.Design == CrosshairDesign.Capture(settings));
        _last = Capture();
        // Passing an empty property name subscribes to changes of every property of the settings
        // object.
        PropertyChangedEventManager.AddHandler(settings, SettingsChanged, "");
    }

    public bool IsAdmin => Library.IsAdmin;

    public string Filter
    {
        get => _filter;
        set { if (Set(ref _filter, value)) RefreshLibrary(); }
    }

    public string Query
    {
        get => _query;
        set { if (Set(ref _query, value ?? "")) RefreshLibrary(); }
    }

    /// <summary>
    /// "mine" and "official" pick one list, and any other filter shows built-in presets before
    /// personal ones. An empty or blank query matches every name, because every string contains the
    /// empty string.
    /// </summary>
    public IReadOnlyList<CrosshairPreset> VisiblePresets =>
        (_filter == "mine" ? Library.Personal
            : _filter == "official" ? Library.BuiltIn
            : Library.BuiltIn.Concat(Library.Personal))
        .Where(p => p.Name.Contains(_query.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToArray();

    public bool IsLibraryEmpty => VisiblePresets.Count == 0;

    public string EmptyText => _filter == "mine"
        ? "Своих пресетов пока нет.\nНастройте прицел и нажмите «Сохранить»."
        : "Ничего не найдено";

    public CrosshairPreset Selected
    {
        get => _selected;
        private set { _selected = value; OnPropertyChanged(nameof(Selected)); NotifyDesign(); }
    }

    public string SelectedId => _selected?.Id;

    public bool IsSelectedPersonal
    {
        get
        {
            var p = _selected;
            // The id check keeps a preset that has been deleted from the library from still
            // counting as personal.
            return p is not null && !p.IsBuiltIn && Library.Personal.Any(x => x.Id == _selected.Id);
        }
    }

    public bool IsSelectedOfficial
    {
        get
        {
            var p = _selected;
            return p is not null && p.IsBuiltIn && Library.BuiltIn.Any(x => x.Id == _selected.Id);
        }
    }

    /// <summary>
    /// Compares both the captured design and the draft name with the selected preset; with no
    /// selection the design never counts as modified.
    /// </summary>
    public bool IsModified => _selected != null &&
        (_selected.Design != CrosshairDesign.Capture(Settings) || _selected.Name != Settings.DraftName);

    public string SaveLabel => IsSelectedPersonal && IsModified ? "Обновить" : "Сохранить";

    public bool CanAdminUpdate => IsAdmin && IsSelectedOfficial;

    public string DesignState => _selected is null ? "Новый прицел"
        : IsModified ? $"«{_selected.Name}» · изменён"
        : _selected.IsBuiltIn ? "Пресет TelbeRen" : "Мой пресет";

    /// <summary>
    /// The current state is pushed first, so Ctrl+Z returns to the design from before the preset
    /// was applied.
    /// </summary>
    public void Apply(CrosshairPreset preset)
    {
        PushUndo(Capture());
        _redo.Clear();
        Restore(new State(preset.Design, preset.Name, preset));
        Status = $"Применён «{preset.Name}»";
    }

    public void Reset()
    {
        PushUndo(Capture());
        _redo.Clear();
        Restore(new State(new CrosshairDesign(), "Новый прицел", null));
        Status = "Новый прицел. Вернуть прошлый — Ctrl+Z";
    }

    /// <summary>
    /// When a personal preset is selected, its id is passed so the library overwrites it; otherwise
    /// null creates a new preset. Resetting _last afterwards makes later edits compare against the
    /// saved state, and no undo step is recorded.
    /// </summary>
    public void Save()
    {
        var update = IsSelectedPersonal;
        var p = Library.SavePersonal(Settings.DraftName, CrosshairDesign.Capture(Settings),
            update ? _selected.Id : null);
        Selected = p; _last = Capture();
        Status = update ? "Пресет обновлён" : "Сохранено в «Мои»";
        RefreshLibrary();
    }

    public void SaveCopy()
    {
        var p = Library.SavePersonal(Settings.DraftName, CrosshairDesign.Capture(Settings), null);
        Selected = p; _last = Capture();
        Status = "Копия сохранена в «Мои»";
        RefreshLibrary();
    }

    /// <summary>
    /// Built-in presets are removed through DeleteOfficial and personal ones through
    /// DeletePersonal; the selection is cleared only if it was the deleted preset.
    /// </summary>
    public void Delete(CrosshairPreset preset)
    {
        if (preset.IsBuiltIn)
        {
            Library.DeleteOfficial(preset.Id);
            Status = $"«{preset.Name}» убран из пресетов для всех";
        }
        else
        {
            Library.DeletePersonal(preset.Id);
            Status = $"«{preset.Name}» удалён";
        }
        if (_selected?.Id == preset.Id) Selected = null;
        RefreshLibrary();
    }

    public void PublishNew()
    {
        Selected = Library.PublishOfficial(Settings.DraftName, CrosshairDesign.Capture(Settings), null);
        _last = Capture();
        Status = $"«{Settings.DraftName}» добавлен в пресеты для всех. Игроки получат его со следующим патчем.";
        RefreshLibrary();
    }

    /// <summary>
    /// Without the guard, _selected could be null or a personal preset here.
    /// </summary>
    public void PublishUpdate()
    {
        if (!CanAdminUpdate) return;
        Selected = Library.PublishOfficial(Settings.DraftName, CrosshairDesign.Capture(Settings), _selected.Id);
        _last = Capture();
        Status = $"Пресет для всех «{Settings.DraftName}» обновлён.";
        RefreshLibrary();
    }

    public void MoveOfficial(CrosshairPreset preset, int delta)
    {
        Library.MoveOfficial(preset.Id, delta);
        RefreshLibrary();
    }

    public void RefreshLibrary()
    {
        OnPropertyChanged(nameof(VisiblePresets));
        OnPropertyChanged(nameof(IsLibraryEmpty));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(CatalogLabel));
    }

    public string CatalogLabel =>
        IsAdmin ? $"Набор для патча · {Library.CatalogVersion}" : $"Набор TelbeRen · {Library.CatalogVersion}";

    /// <summary>
    /// Dot and any unlisted style read as "none". Setting "none" forces the dot on, so for example
    /// CrossDot set to "circle" becomes CircleDot, and any style set to "none" becomes Dot.
    /// </summary>
    public string Shape
    {
        get => Settings.Style switch
        {
            CrosshairStyle.Cross or CrosshairStyle.CrossDot => "cross",
            CrosshairStyle.TShape or CrosshairStyle.TShapeDot => "t",
            CrosshairStyle.Circle or CrosshairStyle.CircleDot => "circle",
            _ => "none"
        };
        set => Settings.Style = Compose(value, value == "none" || HasDot);
    }

    public bool HasDot
    {
        get => Settings.Style is CrosshairStyle.CrossDot or CrosshairStyle.Dot or CrosshairStyle.CircleDot or CrosshairStyle.TShapeDot;
        // With no lines the dot cannot be switched off, so the style stays Dot.
        set => Settings.Style = Compose(Shape, value || Shape == "none");
    }

    /// <summary>
    /// An unknown shape string falls through to Dot.
    /// </summary>
    private static CrosshairStyle Compose(string shape, bool dot) => shape switch
    {
        "cross" => dot ? CrosshairStyle.CrossDot : CrosshairStyle.Cross,
        "t" => dot ? CrosshairStyle.TShapeDot : CrosshairStyle.TShape,
        "circle" => dot ? CrosshairStyle.CircleDot : CrosshairStyle.Circle,
        _ => CrosshairStyle.Dot
    };

    public bool HasLines => Shape != "none";
    public bool IsCircle => Shape == "circle";
    public bool CanToggleDot => Shape != "none";

    public string LengthLabel => IsCircle ? "Размер" : "Длина";

    /// <summary>
    /// Example: a cross with Gap 2, Length 4, Thickness 2, a 1-pixel outline and Scale 1 gives
    /// outline 2 and w = h = 2*(2+4)+2 = 14, shown as "14 × 14 px". As a T shape, h = 2+4+1+2 = 9.
    /// The dot only widens the box when it is larger than the lines.
    /// </summary>
    public string SizeLabel
    {
        get
        {
            var s = Settings;
            var outline = s.Outline ? s.OutlineThickness * 2 : 0;
            double w = 0, h = 0;
            if (Shape is "cross" or "t")
            {
                w = 2 * (s.Gap + s.Length) + outline;
                h = Shape == "t" ? s.Gap + s.Length + s.Thickness / 2 + outline : w;
            }
            if (IsCircle)
                w = h = 2 * Math.Max(2.0, s.Gap + s.Length / 2) + s.Thickness + outline;
            if (HasDot) { w = Math.Max(w, s.DotSize + outline); h = Math.Max(h, s.DotSize + outline); }
            return $"{Math.Round(w * s.Scale)} × {Math.Round(h * s.Scale)} px";
        }
    }

    public double Zoom
    {
        get => _zoom;
        // The value is rounded and then clamped, so 12.6 becomes 13 and then 12. ZoomLabel is
        // raised only when the stored value changes.
        set { if (Set(ref _zoom, Math.Clamp(Math.Round(value), 1, 12))) OnPropertyChanged(nameof(ZoomLabel)); }
    }
    public string ZoomLabel => $"{Zoom:0}×";

    public bool IsGameBackground
    {
        get => _background == "game";
        // Setting false does nothing; the two background flags behave like a radio pair.
        set { if (value) SetBackground("game"); }
    }

    public bool IsGridBackground
    {
        get => _background == "grid";
        set { if (value) SetBackground("grid"); }
    }

    private void SetBackground(string bg)
    {
        _background = bg;
        OnPropertyChanged(nameof(IsGameBackground));
        OnPropertyChanged(nameof(IsGridBackground));
    }

    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// The selected preset is part of the snapshot, so undo also restores which preset was
    /// selected.
    /// </summary>
    private State Capture() => new(CrosshairDesign.Capture(Settings), Settings.DraftName, _selected);

    /// <summary>
    /// Example: dragging the Length slider fires many events less than 500 ms apart, and only the
    /// first pushes _last, so one Ctrl+Z undoes the whole drag. A different property, or a pause
    /// longer than 500 ms since the previous event, starts a new step. An event that leaves the
    /// snapshot equal to _last records nothing.
    /// </summary>
    private void SettingsChanged(object sender, PropertyChangedEventArgs e)
    {
        if (_restoring) return;
        var now = Capture();
        if (now != _last)
        {
            if (_lastProperty != e.PropertyName || DateTime.UtcNow - _lastEdit > TimeSpan.FromMilliseconds(500))
                PushUndo(_last);
            _redo.Clear();
            _last = now;
            _lastProperty = e.PropertyName;
            _lastEdit = DateTime.UtcNow;
        }
        NotifyDesign();
    }

    private void PushUndo(State state)
    {
        _undo.Add(state);
        if (_undo.Count > 100) _undo.RemoveAt(0);
    }

    /// <summary>
    /// The finally block clears the flag even if applying the design throws. Resetting
    /// _lastProperty makes the next edit always start its own undo step.
    /// </summary>
    private void Restore(State state)
    {
        _restoring = true;
        try
        {
            state.Design.Apply(Settings);
            Settings.DraftName = state.Name;
            // The field is assigned directly; Selected is raised after the flag is cleared.
            _selected = state.Preset;
        }
        finally { _restoring = false; }
        _last = Capture();
        _lastProperty = null;
        OnPropertyChanged(nameof(Selected));
        NotifyDesign();
    }

    /// <summary>
    /// The current state moves to redo and the newest undo entry is restored.
    /// </summary>
    public void Undo()
    {
        if (!CanUndo) return;
        _redo.Add(Capture());
        var state = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        Restore(state);
    }

    public void Redo()
    {
        if (!CanRedo) return;
        // PushUndo applies the 100-entry cap here too, and the rest of the redo stack is kept for
        // further redos.
        PushUndo(Capture());
        var state = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        Restore(state);
    }

    /// <summary>
    /// Every property that depends on the settings or the selection must be listed here, or the
    /// view will not refresh it after edits, undo or selection changes.
    /// </summary>
    private static readonly string[] DesignProps =
    [
        nameof(CanUndo), nameof(CanRedo), nameof(Shape), nameof(HasDot), nameof(HasLines), nameof(IsCircle),
        nameof(CanToggleDot), nameof(LengthLabel), nameof(SizeLabel), nameof(SelectedId),
        nameof(IsSelectedPersonal), nameof(IsSelectedOfficial), nameof(IsModified), nameof(SaveLabel),
        nameof(CanAdminUpdate), nameof(DesignState)
    ];

    private void NotifyDesign()
    {
        foreach (var p in DesignProps) OnPropertyChanged(p);
    }

    private sealed record State(CrosshairDesign Design, string Name, CrosshairPreset Preset);
}

public sealed record CrosshairPreset
{
    /// <summary>
    /// Each new preset gets a fresh 32-character hexadecimal id unless one is supplied by
    /// deserialization or an init.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; init; } = "Мой прицел";
    public CrosshairDesign Design { get; init; } = new();
    /// <summary>
    /// Not serialized, so the built-in flag must be set by whoever loads the preset.
    /// </summary>
    [JsonIgnore] public bool IsBuiltIn { get; init; }
    [JsonIgnore] public string Origin => IsBuiltIn ? "TelbeRen" : "Мой";
    /// <summary>
    /// Builds new settings from the design on every read.
    /// </summary>
    [JsonIgnore] public CrosshairSettings Preview => Design.ToSettings();
}

/// <summary>
/// Serialized container for a set of presets, carrying a schema number and a catalog version string
/// alongside the list.
/// </summary>
public sealed class CrosshairPresetPack
{
    public int SchemaVersion { get; set; } = 1;
    public string Version { get; set; } = "1.0";
    public List<CrosshairPreset> Presets { get; set; } = [];
}
