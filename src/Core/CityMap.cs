/*
 * Loads a city map from embedded resources and draws it with WPF. The Instance getter takes the
 * Gate lock and runs Load once. Load reads the background image, city.json and poi-icons.json,
 * then builds districts, layers and the points that refer to those layers. Draw paints the map for
 * a given scale: a background level matched to the display size, object dots, place badges,
 * district names, the selection ring and the hover label. Render and HitTest reuse the same
 * layer-key filter. The _fill brush cache and the _levels background copies are created on first
 * use and kept on the instance.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelbeRen.Core;

/// <summary>
/// Карта города: подложка, фильтруемые объекты и районы.
/// </summary>
public sealed class CityMap
{
    /// <summary>
    /// Returns null when Load fails with one of the caught exception types. Because _instance then
    /// stays null, the next read tries Load again. Any other exception type propagates to the
    /// caller. The lock keeps two threads from loading at once.
    /// </summary>
    public static CityMap? Instance
    {
        get
        {
            lock (Gate)
            {
                if (_instance != null) return _instance;
                try { _instance = Load(); }
                catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException
                    or NotSupportedException or FormatException or KeyNotFoundException) { }
                return _instance;
            }
        }
    }
    private static CityMap? _instance;
    private static readonly object Gate = new();

    /// <summary>
    /// These defaults are replaced by the width and height from city.json during Load.
    /// </summary>
    public double Width { get; private set; } = 4096;
    public double Height { get; private set; } = 3355;
    /// <summary>
    /// Load always assigns this or throws, so a CityMap returned by Load never holds null here.
    /// </summary>
    public BitmapSource Background { get; private set; } = null!;
    public List<District> Districts { get; } = [];
    public List<Layer> Layers { get; } = [];
    public List<Point> Points { get; } = [];

    /// <summary>Выключаемый слой: объекты, одна «галочка» фильтра или подпись района.</summary>
    public sealed class Layer
    {
        /// <summary>
        /// Takes the form "districts", "poi:" plus the group key, or "obj:" plus the class. Draw,
        /// Render and HitTest pass this key to their layerOn callbacks.
        /// </summary>
        public required string Key { get; init; }
        public required string Label { get; init; }
        /// <summary>Раздел списка фильтров.</summary>
        public required string Section { get; init; }
        public required Color Color { get; init; }
        public ImageSource? Icon { get; init; }
        /// <summary>
        /// Load increments this once for each point it adds to the layer.
        /// </summary>
        public int Count { get; set; }
    }

    public sealed class Point
    {
        public required Layer Layer { get; init; }
        public required double X { get; init; }
        public required double Y { get; init; }
        public required string Name { get; init; }
        /// <summary>Строение и район объекта либо вид места.</summary>
        public string? Place { get; init; }
        /// <summary>Особая работа и описание места.</summary>
        public string? Description { get; init; }
        public ImageSource? Icon { get; init; }
        /// <summary>Место из группы — рисуется значком.</summary>
        public bool IsPlace { get; init; }
        public List<Loot> Loot { get; } = [];
        /// <summary>
        /// Holds SearchText after its first read, so the string is built only once.
        /// </summary>
        private string? _search;

        /// <summary>Нижний регистр — ввод тоже приводят к нему, проверяем регистронезависимо.</summary>
        public string SearchText => _search ??= $"{Name} {Place} {Layer.Label} {string.Join(" ", Loot.Select(l => l.Name))}"
            .ToLowerInvariant();
    }

    /// <summary>
    /// The label is centred on this point in map coordinates.
    /// </summary>
    public sealed record District(string Name, double X, double Y);
    /// <summary>Подробность: цена у места или число штук у объекта.</summary>
    public sealed record Loot(string Name, ImageSource? Icon, string Detail);

    /// <summary>
    /// Slashes become dots, so "icons/a.png" is read as "TelbeRen.Map.icons.a.png". Returns null
    /// when there is no such resource.
    /// </summary>
    private static Stream? Res(string name) => Assembly.GetExecutingAssembly()
        .GetManifestResourceStream("TelbeRen.Map." + name.Replace('/', '.'));

    /// <summary>
    /// OnLoad reads the whole stream during EndInit, so the using can dispose it safely. Freezing
    /// makes the bitmap shareable across threads. Returns null when the resource is absent.
    /// </summary>
    private static BitmapSource? Png(string name)
    {
        using var s = Res(name); if (s == null) return null;
        var b = new BitmapImage();
        b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad; b.StreamSource = s; b.EndInit(); b.Freeze();
        return b;
    }

    /// <summary>
    /// Layers are built before points because points find their layer through poiLayer and
    /// layerByClass. A missing resource throws InvalidOperationException, and a missing required
    /// JSON key makes GetProperty throw KeyNotFoundException. The Instance getter catches both.
    /// </summary>
    private static CityMap Load()
    {
        var map = new CityMap
        {
            Background = Png("map.png") ?? throw new InvalidOperationException("нет подложки карты")
        };
        using var cityJson = Res("city.json") ?? throw new InvalidOperationException("нет данных карты");
        using var iconsJson = Res("poi-icons.json") ?? throw new InvalidOperationException("нет значков");
        using var doc = JsonDocument.Parse(cityJson);
        using var icons = JsonDocument.Parse(iconsJson);
        var root = doc.RootElement;
        map.Width = root.GetProperty("width").GetDouble();
        map.Height = root.GetProperty("height").GetDouble();

        // ---- значки из маркеров карты ----------------------------------------
        var cache = new Dictionary<string, ImageSource?>();
        // значок вида содержимого — значку целой группы
        var kindIcons = new Dictionary<string, ImageSource?>();
        // Caches by file name, including null results, so a missing icon file is looked up only
        // once.
        ImageSource? Icon(JsonElement e, string prop)
        {
            if (!e.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.String) return null;
            var name = v.GetString()!;
            if (!cache.TryGetValue(name, out var src)) cache[name] = src = Png("icons/" + name);
            return src;
        }
        // Each kind uses its "png" file when that property exists; otherwise it is built from
        // vector paths by Svg.
        foreach (var icon in icons.RootElement.EnumerateObject())
            kindIcons[icon.Name] = icon.Value.TryGetProperty("png", out _) ? Icon(icon.Value, "png") : Svg(icon.Value);

        foreach (var d in root.GetProperty("districts").EnumerateArray())
            map.Districts.Add(new District(d.GetProperty("name").GetString()!,
                d.GetProperty("x").GetDouble(), d.GetProperty("y").GetDouble()));

        // Added first, so the district-name toggle comes before every other layer in Layers.
        map.Layers.Add(new Layer { Key = "districts", Label = "Названия районов", Section = "Город", Color = Colors.White });

        // ---- группы мест — свои слои, по одной «галочке» на каждую ------------
        var kindLabel = new Dictionary<string, string>();
        var poiLayer = new Dictionary<string, Layer>();
        // Each group becomes one "poi:" layer. Kind labels from all groups share one dictionary,
        // so a kind listed twice keeps the later label. The group icon comes from the first kind
        // that has one: with kinds [a, b] where only b has an icon, b's icon is used.
        foreach (var grp in root.GetProperty("poiGroups").EnumerateArray())
        {
            var key = grp.GetProperty("key").GetString()!;
            var kinds = grp.GetProperty("kinds").EnumerateArray().ToList();
            foreach (var k in kinds) kindLabel[k.GetProperty("kind").GetString()!] = k.GetProperty("label").GetString()!;
            var icon = kinds.Select(k => k.GetProperty("kind").GetString()!)
                            .FirstOrDefault(s => kindIcons.GetValueOrDefault(s) != null);
            var layer = new Layer
            {
                Key = "poi:" + key,
                Label = grp.GetProperty("label").GetString()!,
                Section = "Город",
                Color = Color.FromRgb(255, 255, 255),
                Icon = icon != null ? kindIcons[icon] : null,
            };
            map.Layers.Add(layer);
            poiLayer[key] = layer;
        }

        // слои объектов — со своим цветом и значком
        var layerByClass = new Dictionary<string, Layer>();
        // Each layer gets its colour, parsed by ColorConverter, and its section from "group". If
        // two entries share a cls, both are added to Layers, but layerByClass keeps only the later
        // one.
        foreach (var l in root.GetProperty("layers").EnumerateArray())
        {
            var cls = l.GetProperty("cls").GetString()!;
            var layer = new Layer
            {
                Key = "obj:" + cls,
                Label = l.GetProperty("label").GetString()!,
                Section = l.GetProperty("group").GetString()!,
                Color = (Color)ColorConverter.ConvertFromString(l.GetProperty("color").GetString()!)!,
                Icon = Icon(l, "icon"),
            };
            map.Layers.Add(layer);
            layerByClass[cls] = layer;
        }

        // A place whose group matches no layer is skipped. Its description joins the special job
        // and the description with a blank line between them.
        foreach (var p in root.GetProperty("pois").EnumerateArray())
        {
            if (!poiLayer.TryGetValue(p.GetProperty("group").GetString()!, out var layer)) continue;
            var kind = p.GetProperty("kind").GetString()!;
            var point = new Point
            {
                Layer = layer,
                X = p.GetProperty("x").GetDouble(), Y = p.GetProperty("y").GetDouble(),
                IsPlace = true,
                Name = p.GetProperty("name").GetString()!,
                Place = kindLabel.GetValueOrDefault(kind),
                Description = Join(Str(p, "job") is string job ? $"Особая работа: {job}" : null,
                                   Str(p, "desc")),
                Icon = kindIcons.GetValueOrDefault(kind)
            };
            foreach (var l in p.GetProperty("loot").EnumerateArray())
            {
                // The price is rounded to a whole number and grouped the Russian way, so 12500.4
                // becomes "12 500 $". A missing or non-numeric price leaves the detail empty.
                var price = l.TryGetProperty("price", out var pe) && pe.ValueKind == JsonValueKind.Number
                    ? pe.GetDouble().ToString("#,0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " $"
                    : "";
                point.Loot.Add(new Loot(Str(l, "name") ?? "", Icon(l, "icon"), price));
            }
            layer.Count++; map.Points.Add(point);
        }

        // An object whose cls matches no layer is skipped. A missing name falls back to the layer
        // label, and a missing icon to the layer icon.
        foreach (var o in root.GetProperty("objects").EnumerateArray())
        {
            if (!layerByClass.TryGetValue(o.GetProperty("cls").GetString()!, out var layer)) continue;
            var point = new Point
            {
                Layer = layer,
                X = o.GetProperty("x").GetDouble(), Y = o.GetProperty("y").GetDouble(),
                Name = Str(o, "name") ?? layer.Label,
                Place = Join(Str(o, "building"), Str(o, "region"), " · "),
                Icon = Icon(o, "icon") ?? layer.Icon,
            };
            foreach (var l in o.GetProperty("loot").EnumerateArray())
            {
                // min and max must be whole numbers. A fractional value makes GetInt32 throw
                // FormatException, and the whole load then fails.
                int? min = l.TryGetProperty("min", out var me) && me.ValueKind == JsonValueKind.Number
                    ? me.GetInt32() : null;
                int? max = l.TryGetProperty("max", out var xe) && xe.ValueKind == JsonValueKind.Number
                    ? xe.GetInt32() : null;
                // min 2 with max null gives "×2", min 2 with max 2 gives "×2", min 1 with max 3
                // gives "×1–3", and no min gives an empty string.
                var amount = min is { } a
                    ? (a == max || max is null ? $"×{a}" : $"×{a}–{max}")
                    : "";
                point.Loot.Add(new Loot(Str(l, "name") ?? "", Icon(l, "icon"), amount));
            }
            layer.Count++; map.Points.Add(point);
        }
        return map;
    }

    /// <summary>
    /// Returns the string only when it is non-empty. Empty text and non-string values are both
    /// treated as missing.
    /// </summary>
    private static string? Str(JsonElement e, string prop) =>
        e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() is { Length: > 0 } s ? s : null : null;

    /// <summary>
    /// Skips whichever part is null, and returns null when both are null.
    /// </summary>
    private static string? Join(string? a, string? b, string sep = "\n\n") =>
        a is null ? b : b is null ? a : a + sep + b;

    /// <summary>
    /// Expects "vb" to be four numbers (x, y, width, height) and "paths" to be [fill, path data]
    /// pairs. The transparent rectangle gives the drawing the full viewBox bounds, so the icon
    /// keeps its placement instead of shrinking to the bounds of its paths. A fill of null or
    /// "none" leaves that path unfilled. Malformed data returns null.
    /// </summary>
    private static ImageSource? Svg(JsonElement e)
    {
        try
        {
            var vb = e.GetProperty("vb").EnumerateArray().Select(x => x.GetDouble()).ToArray();
            var g = new DrawingGroup();
            g.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(vb[0], vb[1], vb[2], vb[3]))));
            foreach (var path in e.GetProperty("paths").EnumerateArray())
            {
                var fill = path[0].GetString();
                var brush = fill is not null and not "none"
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(fill)!) : null;
                brush?.Freeze();
                g.Children.Add(new GeometryDrawing(brush, null, Geometry.Parse(path[1].GetString()!)));
            }
            g.Freeze();
            var img = new DrawingImage(g); img.Freeze();
            return img;
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or KeyNotFoundException or IndexOutOfRangeException) { return null; }
    }

    // ---- отрисовка ------------------------------------------------------------

    private static Brush FrozenBrush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static Pen FrozenPen(Brush b, double w)
    {
        var p = new Pen(b, w) { LineJoin = PenLineJoin.Round };
        p.Freeze();
        return p;
    }

    /// <summary>
    /// Creates one frozen brush per layer and reuses it on every later draw.
    /// </summary>
    private Brush Fill(Layer l)
    {
        if (!_fill.TryGetValue(l, out var b)) _fill[l] = b = FrozenBrush(l.Color);
        return b;
    }

    private static readonly Brush BadgeFill = FrozenBrush(Color.FromArgb(235, 22, 24, 29));
    private static readonly Brush DimFill = FrozenBrush(Color.FromArgb(80, 112, 118, 128));
    private static readonly Brush LabelFill = FrozenBrush(Color.FromArgb(240, 22, 24, 29));
    private static readonly Brush Accent = FrozenBrush(Color.FromRgb(59, 130, 246));
    private static readonly Typeface DistrictFace = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Black, FontStretches.Normal);
    private static readonly Typeface LabelFace = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private readonly Dictionary<Layer, Brush> _fill = [];

    /// <summary>Заранее уменьшенные копии подложки для мелких масштабов.</summary>
    private BitmapSource[]? _levels;

    /// <summary>
    /// Levels are in ascending width, so this returns the first one at least 5% wider than the
    /// display. For example, a display width of 1000 needs 1050, so 1024 is passed over and 1536 is
    /// chosen.
    /// </summary>
    private BitmapSource BackgroundFor(double displayWidth)
    {
        _levels ??= BuildLevels();
        foreach (var level in _levels)
            if (level.PixelWidth >= displayWidth * 1.05) return level;
        return Background;
    }

    /// <summary>
    /// Only widths below the source width are made. Each keeps the aspect ratio: with a 4096×3355
    /// source, 640 wide gives round(3355·640/4096) = 524 rows. The original is appended last as the
    /// largest level.
    /// </summary>
    private BitmapSource[] BuildLevels()
    {
        var list = new List<BitmapSource>();
        foreach (var width in new[] { 640, 1024, 1536, 2048, 3072 })
        {
            if (width >= Background.PixelWidth) break;
            var height = (int)Math.Round(Background.PixelHeight * (double)width / Background.PixelWidth);
            var v = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(v, BitmapScalingMode.HighQuality);
            using (var ctx = v.RenderOpen()) ctx.DrawImage(Background, new Rect(0, 0, width, height));
            var b = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            b.Render(v); b.Freeze();
            list.Add(b);
        }
        list.Add(Background);
        return [.. list];
    }

    /// <summary>
    /// Рисует подложку, названия и видимые объекты.
    /// Координаты карты умножаются на <paramref name="scale"/>.
    /// <paramref name="markerScale"/> задаёт размер маркеров и подписей районов.
    /// <paramref name="viewport"/> (в экранных координатах) пропускает всё за краем видимой части;
    /// без него рисуется вся карта.
    /// </summary>
    public void Draw(DrawingContext dc, Func<string, bool> layerOn, double scale,
                     double markerScale = 1, Point? selected = null, Func<Point, bool>? highlight = null,
                     Point? hover = null, Rect? viewport = null)
    {
        // The rectangle covers the whole map in screen units at this scale.
        var frame = new Rect(0, 0, Width * scale, Height * scale);
        dc.DrawImage(BackgroundFor(frame.Width), frame);
        var r = 4.5 * markerScale;
        var tile = 13.0 * markerScale;
        var markerPen = FrozenPen(BadgeFill, 1.4 * markerScale);
        var tilePen = FrozenPen(Brushes.White, 1.6 * markerScale);
        // Rect is a struct, so Inflate changes only this copy. Growing the view by two badge radii
        // keeps markers whose centres lie just off-screen in the drawing.
        var view = viewport ?? frame; view.Inflate(tile * 2, tile * 2);
        // Object dots are drawn first so that place badges painted later sit on top of them. A
        // null highlight leaves every dot normal; a false result draws a smaller grey dot.
        foreach (var p in Points)
        {
            if (p.IsPlace || !layerOn(p.Layer.Key)) continue;
            var c = new System.Windows.Point(p.X * scale, p.Y * scale);
            if (!view.Contains(c)) continue;
            if (highlight?.Invoke(p) == false)
            {
                dc.DrawEllipse(DimFill, null, c, r * .7, r * .7);
                continue;
            }
            dc.DrawEllipse(Fill(p.Layer), markerPen, c, r, r);
        }

        foreach (var p in Points)
        {
            if (!p.IsPlace || !layerOn(p.Layer.Key)) continue;
            var c = new System.Windows.Point(p.X * scale, p.Y * scale);
            if (!view.Contains(c)) continue;
            // True when there is no highlight filter or the filter accepts the point.
            var hit = highlight?.Invoke(p) != false;
            // Paired with the Pop below, so the 30% opacity applies only to this badge and its
            // icon.
            if (!hit) dc.PushOpacity(.3);
            dc.DrawEllipse(BadgeFill, tilePen, c, tile, tile);
            if (p.Icon != null)
            {
                var s = tile * 1.3;
                dc.DrawImage(p.Icon, new Rect(c.X - s / 2, c.Y - s / 2, s, s));
            }
            if (!hit) dc.Pop();
        }

        if (layerOn("districts"))
        {
            // For example, markerScale 0.4 gives 10.4, raised to 13, and markerScale 1.5 gives 39,
            // lowered to 34.
            var fontSize = Math.Clamp(26 * markerScale, 13, 34);
            // The thick translucent stroke is drawn first and the white fill over it, which leaves
            // an outline around each letter.
            var halo = FrozenPen(FrozenBrush(Color.FromArgb(180, 28, 58, 68)), fontSize * .22);
            foreach (var d in Districts)
            {
                var ft = new FormattedText(d.Name.ToUpperInvariant(), System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), FlowDirection.LeftToRight,
                    DistrictFace, fontSize, Brushes.White, 1.0);
                var g = ft.BuildGeometry(new System.Windows.Point(d.X * scale - ft.Width / 2, d.Y * scale - ft.Height / 2));
                dc.DrawGeometry(null, halo, g);
                dc.DrawGeometry(Brushes.White, null, g);
            }
        }

        // The ring sits 5 units outside the badge or dot radius. It is drawn only when the point's
        // layer is on.
        if (selected is not null && layerOn(selected.Layer.Key))
        {
            var rr = (selected.IsPlace ? tile : r) + 5;
            dc.DrawEllipse(null, FrozenPen(Accent, 3), new System.Windows.Point(selected.X * scale, selected.Y * scale), rr, rr);
        }

        // Подпись точки под курсором; `+ 8` сдвигает метку из-под курсора.
        if (hover is not null && layerOn(hover.Layer.Key))
        {
            // A place shows its name only, while an object adds its building and district. The box
            // starts past the marker radius plus 8 so it does not cover the marker.
            var c = new System.Windows.Point(hover.X * scale, hover.Y * scale);
            var label = new FormattedText(hover.Name + (hover.IsPlace || hover.Place is null ? "" : "  ·  " + hover.Place),
                System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), FlowDirection.LeftToRight, LabelFace, 12.5, Brushes.White, 1.0)
            { MaxTextWidth = 320, MaxLineCount = 2, Trimming = TextTrimming.CharacterEllipsis };
            var rr = hover.IsPlace ? tile : r;
            var box = new Rect(c.X + rr + 8, c.Y - label.Height / 2 - 5, label.Width + 16, label.Height + 10);
            dc.DrawRoundedRectangle(LabelFill, null, box, 6, 6);
            dc.DrawText(label, new System.Windows.Point(box.X + 8, box.Y + 5));
        }
    }

    /// <summary>Карта целиком с выбранными слоями — для печати и для сохранения картинкой.</summary>
    public BitmapSource Render(Func<string, bool> layerOn, int pixelWidth = 2048)
    {
        // For example, a pixel width of 2048 on a 4096-wide map gives s = 0.5 and a height of
        // round(1677.5) = 1678. The marker scale is 2048/1300 ≈ 1.58, clamped to 1.2. Draw gets no
        // viewport, selection or hover here.
        var s = pixelWidth / Width;
        var h = (int)Math.Round(Height * s);
        var v = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(v, BitmapScalingMode.HighQuality);
        var markerScale = Math.Clamp(pixelWidth / 1300.0, .6, 1.2);
        using (var dc = v.RenderOpen()) Draw(dc, layerOn, s, markerScale);
        var b = new RenderTargetBitmap(pixelWidth, h, 96, 96, PixelFormats.Pbgra32);
        b.Render(v); b.Freeze();
        return b;
    }

    /// <summary>Ближайшая точка, попавшая на слой, — null, если рядом никого нет.</summary>
    public Point? HitTest(double x, double y, double radius, Func<string, bool> layerOn)
    {
        // Coordinates are in map units and distances are compared squared. The strict < check
        // keeps the earlier point on a tie. Halving the squared distance for places widens their
        // reach by √2: with radius 10, a place up to about 14.1 away still counts.
        Point? best = null;
        var best2 = radius * radius;
        foreach (var p in Points)
        {
            if (!layerOn(p.Layer.Key)) continue;
            var dx = p.X - x;
            var dy = p.Y - y;
            var d2 = dx * dx + dy * dy;
            if (p.IsPlace) d2 *= .5; // значок места крупнее — ловится с большего расстояния
            if (d2 >= best2) continue;
            best2 = d2; best = p;
        }
        return best;
    }
}
