namespace TelbeRen.Core;

public sealed class MapSettings : ObservableObject
{
    private bool _enabled = true;
    private int _hotkey = 0x71; // F2
    private MapPosition _position = MapPosition.TopRight;
    /// <summary>
    /// Size is rounded, then clamped to 20..95. At 65 on a 1920x1080 screen the map is about 702 px
    /// (65% of 1080).
    /// </summary>
    private double _size = 65;          // процент от меньшей стороны
    private double _opacity = 0.97;
    private bool _onlyInGame = true;
    private bool _interactive = true;

    // Слои: districts — подписи районов, poi:<категория> — значки точек,
    // obj:<класс> — объекты.
    public const string DefaultLayers = "districts,poi:sell,poi:heists,poi:shops,poi:services,poi:other," +
        "obj:ContainerEntityView,obj:LootObjectView,obj:CashLootNodeView,obj:CashWithdrawalEntityView," +
        "obj:AccessEntityView,obj:LocationEventCargoContainerView";
    /// <summary>
    /// A saved Layers string replaces this default, so layers later added to DefaultLayers do not
    /// show for profiles that already saved a list.
    /// </summary>
    private string _layers = DefaultLayers;

    /// <summary>Включает карту целиком.</summary>
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    /// <summary>Клавиша показа/скрытия карты, VK.</summary>
    public int Hotkey { get => _hotkey; set => Set(ref _hotkey, value); }
    /// <summary>Можно нажать на карте и посмотреть подпись района.</summary>
    public bool Interactive { get => _interactive; set => Set(ref _interactive, value); }
    /// <summary>Какие слои рисовать, через запятую.</summary>
    public string Layers { get => _layers; set => Set(ref _layers, value ?? ""); }
    /// <summary>
    /// Wrapping both sides in commas matches whole entries only, so "poi:shop" does not match
    /// "poi:shops". The match is case-sensitive.
    /// </summary>
    public bool HasLayer(string key) => ("," + _layers + ",").Contains("," + key + ",", StringComparison.Ordinal);
    public void SetLayer(string key, bool on)
    {
        // Returns early when the layer is already in the wanted state, so no change is raised.
        if (HasLayer(key) == on) return;
        // Rebuilding drops empty entries. Remove takes out the first occurrence only, and an
        // enabled layer goes to the end.
        var list = _layers.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        list.Remove(key);
        if (on) list.Add(key);
        Layers = string.Join(",", list);
    }
    /// <summary>Держание клавиши (зажал — карта, отпустил — скрылась) или переключение повторным нажатием.</summary>
    public bool HoldMode { get => _holdMode; set => Set(ref _holdMode, value); }
    private bool _holdMode = false;
    /// <summary>Угол экрана, в котором появляется карта.</summary>
    public MapPosition Position { get => _position; set => Set(ref _position, value); }
    /// <summary>Размер карты в процентах от меньшей стороны экрана.</summary>
    public double Size { get => _size; set => Set(ref _size, Math.Clamp(Math.Round(value), 20, 95)); }
    /// <summary>
    /// Rounded to two decimals, then clamped to 0.3..1.
    /// </summary>
    public double Opacity { get => _opacity; set => Set(ref _opacity, Math.Clamp(Math.Round(value, 2), 0.3, 1)); }
    public bool OnlyInGame { get => _onlyInGame; set => Set(ref _onlyInGame, value); }
}

public enum MapPosition { TopLeft, TopRight, BottomLeft, BottomRight }
