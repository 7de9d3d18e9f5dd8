/*
 * Builds a WPF map screen: a custom-drawn pan-and-zoom canvas, a detail card for the selected
 * point, an optional toolbar with search and layer checkboxes, and a gesture hint. The nested
 * canvas holds the view state (scale and offset) and turns clicks into Selected events, which the
 * outer view handles in ShowInfo to fill the card. Layer visibility lives in the shared
 * MapSettings. The canvas reads it through a delegate whenever it draws or hit-tests, the
 * checkboxes write it, and OnSettings syncs the checkboxes back and redraws. The constructor
 * subscribes to settings, so owners must call Detach when the view is discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelbeRen.Core;

namespace TelbeRen.Controls;

/// <summary>
/// A pannable, zoomable city map. Toolbar on top: search box, layer switches,
/// fit-all and close. Selecting a point opens a detail card.
/// </summary>
public sealed class CityMapView : Grid
{
    private readonly CityMap _map;
    private readonly MapSettings _s;
    private readonly MapCanvas _canvas;
    private readonly Border _info;
    /// <summary>
    /// Reused for every selection: ShowInfo clears and refills it rather than building a new card.
    /// </summary>
    private readonly StackPanel _infoBody = new();
    /// <summary>
    /// Set only by Toolbar, so it stays null unless the view was built in compact mode.
    /// </summary>
    private Border? _layersPanel;
    /// <summary>
    /// Trimmed, lowercased query; an empty string means no active search, and FocusFirst then does
    /// nothing.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Each layer checkbox paired with its key, so that layer changes made elsewhere can be
    /// reflected. LayerList appends here on every call, including calls from outside.
    /// </summary>
    private readonly List<(string Key, CheckBox Box)> _boxes = new();

    /// <summary>
    /// Raised only by the toolbar's close button; the view never closes itself.
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>
    /// compact selects the toolbar variant, a narrower card pushed below the toolbar, and the
    /// shorter hint text.
    /// </summary>
    public CityMapView(CityMap map, MapSettings settings, bool compact)
    {
        _map = map;
        _s = settings;
        ClipToBounds = true;

        // Passing the HasLayer method group means the canvas always consults the current settings,
        // never a snapshot.
        _canvas = new MapCanvas(map, settings.HasLayer);
        // The canvas passes null for clicks on empty map, which ShowInfo treats as "hide the
        // card".
        _canvas.Selected += ShowInfo;
        Children.Add(_canvas);

        // Info card.
        _info = new Border
        {
            Width = compact ? 290 : 320, Margin = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Background = Frozen(242, 26, 26, 29), BorderBrush = Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12, 14, 12),
            Visibility = Visibility.Collapsed,
            Child = new ScrollViewer { Content = _infoBody, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        // Child order sets z-order: the canvas is added first, then the card, then the toolbar and
        // hint on top.
        Children.Add(_info);
        // Subtracts the 12 px top and bottom margins, plus 52 more in compact mode for the
        // toolbar, with a floor of 120. Example: height 600 in compact mode gives 600 − 24 − 52 =
        // 524.
        SizeChanged += (_, _) => _info.MaxHeight = Math.Max(120, ActualHeight - 24 - (compact ? 52 : 0));

        if (compact)
        {
            // A top margin of 58 places the card below the toolbar row instead of over it.
            _info.Margin = new Thickness(12, 58, 12, 12);
            Children.Add(Toolbar());
        }

        // Gesture hint in the corner, out of the way.
        Children.Add(new Border
        {
            Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = Frozen(204, 18, 18, 20), CornerRadius = new CornerRadius(7),
            Padding = new Thickness(9, 4, 9, 4), IsHitTestVisible = false,
            Child = new TextBlock
            {
                Foreground = Sub, FontSize = 11.5,
                Text = compact
                    ? "Колесо — масштаб · Тянуть — сдвиг · Клик — подробности · Esc — в игру"
                    : "Колесо — масштаб · Перетаскивание — сдвиг · Клик по точке — подробности · Правый клик — вся карта"
            }
        });

        // The view must be focusable because the canvas focuses its parent on mouse down; that is
        // how keyboard shortcuts reach OnKey.
        Focusable = true;
        PreviewKeyDown += OnKey;
        // This subscription keeps the view reachable from the settings object until Detach removes
        // it.
        settings.PropertyChanged += OnSettings;
    }

    public void Detach() => _s.PropertyChanged -= OnSettings;

    private void OnSettings(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only layer changes affect this view; every other settings property is ignored.
        if (e.PropertyName != nameof(MapSettings.Layers)) return;
        // Assigning a value that differs from the box's current state raises Checked or Unchecked,
        // whose handlers write that same value back to settings.
        foreach (var (key, box) in _boxes) box.IsChecked = _s.HasLayer(key);
        Refresh();
    }

    /// <summary>
    /// Only schedules a repaint; OnRender reads scale, selection, highlight and layers at draw
    /// time.
    /// </summary>
    public void Refresh() => _canvas.InvalidateVisual();

    // ------------------------------------------------------------ search

    /// <summary>Highlight everything matching the query; returns (found-in-shown-layers, found-elsewhere).</summary>
    public (int Shown, int Hidden) Search(string query)
    {
        // The query is lowercased, and matching below is ordinal, so the comparison against
        // SearchText at this step is case-sensitive.
        _query = query.Trim().ToLowerInvariant();
        if (_query.Length == 0)
        {
            // A null predicate tells the canvas there is nothing to highlight.
            _canvas.Highlight = null;
            Refresh();
            return (0, 0);
        }

        // The local copy pins this query's value in the closure instead of reading the field,
        // which later searches overwrite.
        var q = _query;
        // The highlight predicate ignores layers; the two counts below are what split matches by
        // visibility.
        _canvas.Highlight = p => p.SearchText.Contains(q, StringComparison.Ordinal);
        Refresh();

        // Two passes over all points. Example: five matches, two of them in switched-off layers,
        // return (3, 2).
        int shown = _map.Points.Count(p => _s.HasLayer(p.Layer.Key) && p.SearchText.Contains(q, StringComparison.Ordinal));
        int hidden = _map.Points.Count(p => !_s.HasLayer(p.Layer.Key) && p.SearchText.Contains(q, StringComparison.Ordinal));
        return (shown, hidden);
    }

    /// <summary>
    /// Jumps to the first match in map order, considering only switched-on layers; hidden matches
    /// are never focused.
    /// </summary>
    public void FocusFirst()
    {
        if (_query.Length == 0) return;
        var p = _map.Points.FirstOrDefault(pt => _s.HasLayer(pt.Layer.Key)
                                                 && pt.SearchText.Contains(_query, StringComparison.Ordinal));
        if (p == null) return;
        // FocusOn centres the view first, then ShowInfo marks the selection and opens the card.
        _canvas.FocusOn(p);
        ShowInfo(p);
    }

    /// <summary>
    /// Zoom out uses the exact inverse factor, so in-then-out restores the scale unless a clamp
    /// intervened.
    /// </summary>
    public void ZoomIn() => _canvas.ZoomAtCenter(1.35);
    public void ZoomOut() => _canvas.ZoomAtCenter(1 / 1.35);
    public void FitAll() => _canvas.Fit();

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Keys typed into the search box are left alone, so plus, minus and arrows edit text there
        // instead of moving the map.
        if (e.OriginalSource is TextBox) return;
        switch (e.Key)
        {
            case Key.OemPlus: case Key.Add: ZoomIn(); e.Handled = true; break;
            case Key.OemMinus: case Key.Subtract: ZoomOut(); e.Handled = true; break;
            case Key.D0: case Key.NumPad0: case Key.Home: FitAll(); e.Handled = true; break;
            // A positive dx shifts the map right, revealing what lies to its left, so each arrow
            // looks in its own direction by 80 px.
            case Key.Left: _canvas.Pan(80, 0); e.Handled = true; break;
            case Key.Right: _canvas.Pan(-80, 0); e.Handled = true; break;
            case Key.Up: _canvas.Pan(0, 80); e.Handled = true; break;
            case Key.Down: _canvas.Pan(0, -80); e.Handled = true; break;
        }
    }

    /// <summary>
    /// Closes the innermost overlay first: the layers panel, then the card. Returns true when
    /// something closed, so the caller can consume the key; false means nothing was open.
    /// </summary>
    public bool CloseInner()
    {
        if (_layersPanel?.Visibility == Visibility.Visible) { _layersPanel.Visibility = Visibility.Collapsed; return true; }
        if (_info.Visibility == Visibility.Visible) { ShowInfo(null); return true; }
        return false;
    }

    private UIElement Toolbar()
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal };

        var search = new TextBox
        {
            Width = 210, Height = 34, FontSize = 13.5, Padding = new Thickness(8, 6, 8, 0),
            VerticalAlignment = VerticalAlignment.Center, Background = Field, Foreground = TextBrush,
            CaretBrush = TextBrush, BorderBrush = Line
        };
        // The placeholder shares the textbox's grid cell and is not hit-testable, so clicks pass
        // through to the box underneath.
        var placeholder = new TextBlock
        {
            Text = "Поиск: сейф, ноутбук…", Foreground = Sub, FontSize = 13.5,
            Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false
        };
        var found = new TextBlock { Foreground = Sub, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) };

        // Searches on every keystroke. The placeholder hides as soon as any character is typed,
        // but whitespace-only text still clears the counter. The hidden-layer count is discarded
        // here.
        search.TextChanged += (_, _) =>
        {
            placeholder.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var (shown, _) = Search(search.Text);
            found.Text = search.Text.Trim().Length == 0 ? "" : shown == 0 ? "нет" : shown.ToString();
        };
        search.KeyDown += (_, e) =>
        {
            // Enter jumps to the first visible match and opens its card.
            if (e.Key == Key.Enter) { FocusFirst(); e.Handled = true; }
        };

        var searchWrap = new Grid();
        searchWrap.Children.Add(search);
        searchWrap.Children.Add(placeholder);
        bar.Children.Add(searchWrap);
        bar.Children.Add(found);

        // Each button calls the same public methods the keyboard shortcuts use, so both paths
        // behave identically.
        bar.Children.Add(ToolButton("\uE738", "Отдалить (−)", () => ZoomOut()));
        bar.Children.Add(ToolButton("\uE710", "Приблизить (+)", () => ZoomIn()));
        bar.Children.Add(ToolButton("\uE9A6", "Вся карта (0)", () => FitAll()));
        bar.Children.Add(ToolButton("\uE81E", "Что показывать на карте", () => ToggleLayers(), "Слои"));

        var close = ToolButton("\uE711", "Закрыть и вернуться в игру (Esc)", () => CloseRequested?.Invoke());
        // The close button sits outside the pill, docked right with a gap.
        close.Margin = new Thickness(10, 0, 0, 0);

        // With LastChildFill off, the pill keeps its natural width at the left instead of
        // stretching to the close button.
        var dock = new DockPanel { Margin = new Thickness(10, 10, 10, 0), VerticalAlignment = VerticalAlignment.Top, LastChildFill = false };
        var pill = new Border
        {
            Background = Frozen(235, 22, 22, 25), CornerRadius = new CornerRadius(10), Padding = new Thickness(6),
            Child = bar, BorderBrush = Line, BorderThickness = new Thickness(1)
        };
        DockPanel.SetDock(close, Dock.Right);
        dock.Children.Add(close);
        dock.Children.Add(pill);

        // The 58 px top margin puts the panel just under the toolbar. It starts collapsed, and
        // ToggleLayers shows it.
        _layersPanel = new Border
        {
            Margin = new Thickness(10, 58, 10, 10), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, Background = Frozen(242, 26, 26, 29),
            BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 8, 12, 10), Visibility = Visibility.Collapsed,
            Width = 250,
            Child = new ScrollViewer
            {
                Content = LayerList(() => Refresh()),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            }
        };
        // A second size handler; it caps the panel at height − 80, but never below 120.
        SizeChanged += (_, _) => _layersPanel.MaxHeight = Math.Max(120, ActualHeight - 80);

        // Dock and panel share one cell, so the panel overlays the map below the toolbar while
        // both return as one child.
        var host = new Grid();
        host.Children.Add(dock);
        host.Children.Add(_layersPanel);
        return host;
    }

    /// <summary>
    /// The null-forgiving operator relies on Toolbar having run; only the toolbar's button calls
    /// this.
    /// </summary>
    private void ToggleLayers() =>
        _layersPanel!.Visibility = _layersPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The optional text adds a label after the glyph. Buttons are not focusable, so clicking one
    /// leaves keyboard focus where it was.
    /// </summary>
    private static Button ToolButton(string glyph, string tip, Action click, string? text = null)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 13, VerticalAlignment = VerticalAlignment.Center
        });
        if (text != null)
            content.Children.Add(new TextBlock { Text = text, FontSize = 13, Margin = new Thickness(7, 0, 0, 1), VerticalAlignment = VerticalAlignment.Center });

        var b = new Button
        {
            Content = content, ToolTip = tip, Height = 34, MinWidth = 34, Padding = new Thickness(9, 0, 9, 0),
            Margin = new Thickness(4, 0, 0, 0), Foreground = TextBrush, Background = Field, BorderBrush = Line,
            Cursor = Cursors.Hand, Focusable = false
        };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Layer toggles as one tidy checkbox list, grouped by section.</summary>
    public StackPanel LayerList(Action changed)
    {
        var panel = new StackPanel();
        // Starting at null gives the first layer a header, unless its own Section is null.
        string? section = null;
        foreach (var layer in _map.Layers)
        {
            if (layer.Section != section)
            {
                section = layer.Section;
                panel.Children.Add(new TextBlock
                {
                    Text = section.ToUpperInvariant(), Foreground = Sub, FontSize = 11,
                    FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 10, 0, 4)
                });
            }
            panel.Children.Add(LayerRow(layer, changed));
        }
        return panel;
    }

    private UIElement LayerRow(CityMap.Layer layer, Action changed)
    {
        var box = new CheckBox
        {
            IsChecked = _s.HasLayer(layer.Key),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            Focusable = false
        };
        // Both directions write settings before notifying, so the callback sees the new state.
        box.Checked += (_, _) => { _s.SetLayer(layer.Key, true); changed(); };
        box.Unchecked += (_, _) => { _s.SetLayer(layer.Key, false); changed(); };
        // Registered so that OnSettings can update this box when layers change from elsewhere.
        _boxes.Add((layer.Key, box));

        // Uses the layer's icon when it has one; otherwise draws a 12 px dot in the layer colour.
        FrameworkElement swatch = layer.Icon != null
            ? new Image { Source = layer.Icon, Width = 20, Height = 20 }
            : new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(layer.Color), Margin = new Thickness(4, 0, 4, 0) };
        // Layers keyed with the obj: prefix get a small colour badge at the swatch's bottom-right
        // corner, ringed in the panel colour to set it off from the icon.
        if (layer.Key.StartsWith("obj:", StringComparison.Ordinal))
        {
            var wrap = new Grid();
            wrap.Children.Add(swatch);
            wrap.Children.Add(new Border
            {
                Width = 9, Height = 9, CornerRadius = new CornerRadius(4.5),
                Background = new SolidColorBrush(layer.Color),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                BorderBrush = Panel, BorderThickness = new Thickness(1)
            });
            swatch = wrap;
        }
        swatch.VerticalAlignment = VerticalAlignment.Center;

        // A transparent background, unlike a null one, makes the gaps between children
        // hit-testable, so the whole row takes clicks.
        var row = new DockPanel
        {
            Margin = new Thickness(0, 3, 0, 3),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = Cursors.Hand
        };
        // Whole row toggles the layer.
        row.MouseLeftButtonUp += (_, e) =>
        {
            // Clicks on the checkbox already toggle it, so they are skipped to avoid a double
            // flip; elsewhere an unchecked or indeterminate box becomes checked.
            if (e.OriginalSource is not CheckBox) box.IsChecked = box.IsChecked != true;
        };

        // Dock order matters: box and swatch dock left, the count docks right, and the undocked
        // label added last fills the remaining width and trims with an ellipsis.
        DockPanel.SetDock(box, Dock.Left);
        row.Children.Add(box);
        DockPanel.SetDock(swatch, Dock.Left);
        row.Children.Add(swatch);
        // A zero count shows nothing rather than "0".
        var count = new TextBlock { Text = layer.Count > 0 ? layer.Count.ToString() : "", Foreground = Sub, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(count, Dock.Right);
        row.Children.Add(count);
        row.Children.Add(new TextBlock
        {
            Text = layer.Label, Foreground = TextBrush, FontSize = 13.5,
            Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        });
        return row;
    }

    /// <summary>
    /// Handles every selection change: null clears the selection and hides the card, while a point
    /// rebuilds the card from scratch and shows it.
    /// </summary>
    private void ShowInfo(CityMap.Point? p)
    {
        // The selection is set before invalidating so the next render marks the new point.
        _canvas.SelectedPoint = p;
        _canvas.InvalidateVisual();
        if (p == null) { _info.Visibility = Visibility.Collapsed; return; }

        _infoBody.Children.Clear();
        var head = new DockPanel();
        var close = new Button
        {
            Content = "✕", Foreground = Sub, Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0), Cursor = Cursors.Hand, FontSize = 14, Padding = new Thickness(6, 0, 0, 0),
            Focusable = false, VerticalAlignment = VerticalAlignment.Top
        };
        // The card's own close button goes back through ShowInfo(null), so the canvas selection
        // clears too.
        close.Click += (_, _) => ShowInfo(null);
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);

        if (p.Icon != null)
        {
            var iconBox = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                Background = Frozen(255, 22, 24, 29), BorderBrush = Line, BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top,
                Child = new Image { Source = p.Icon, Margin = new Thickness(6) }
            };
            DockPanel.SetDock(iconBox, Dock.Left);
            head.Children.Add(iconBox);
        }

        var titles = new StackPanel();
        titles.Children.Add(new TextBlock
        {
            Text = p.Name, Foreground = TextBrush, FontSize = 15.5, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        // Place points show their Place (or the layer label when it is null) in the link colour;
        // all others show the layer label in the layer colour.
        titles.Children.Add(new TextBlock
        {
            Text = p.IsPlace ? p.Place ?? p.Layer.Label : p.Layer.Label,
            Foreground = p.IsPlace ? Link : new SolidColorBrush(p.Layer.Color),
            FontSize = 12, Margin = new Thickness(0, 2, 0, 0)
        });
        head.Children.Add(titles);
        _infoBody.Children.Add(head);

        // Only non-place points get this location line, since place points already show Place in
        // the subtitle.
        if (!p.IsPlace && p.Place != null)
            _infoBody.Children.Add(new TextBlock { Text = "📍 " + p.Place, Foreground = Sub, FontSize = 12.5, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap });

        if (p.Description != null)
            _infoBody.Children.Add(new TextBlock
            {
                Text = p.Description, Foreground = TextBrush, FontSize = 13, Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap, LineHeight = 19
            });

        // The section heading differs for places and for other points; with no loot, the section
        // is omitted.
        if (p.Loot.Count > 0)
        {
            _infoBody.Children.Add(new TextBlock
            {
                Text = p.IsPlace ? "ЧТО ЗДЕСЬ ЕСТЬ" : "ДОБЫЧА", Foreground = Sub, FontSize = 11,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6)
            });
            foreach (var loot in p.Loot)
            {
                var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                // The icon frame is always added, even without an image, so loot names stay
                // aligned in one column.
                var lootIcon = new Border
                {
                    Width = 34, Height = 34, CornerRadius = new CornerRadius(6),
                    Background = Field, Margin = new Thickness(0, 0, 10, 0),
                    Child = loot.Icon == null ? null : new Image { Source = loot.Icon, Margin = new Thickness(3) }
                };
                DockPanel.SetDock(lootIcon, Dock.Left);
                row.Children.Add(lootIcon);
                // The detail text docks right before the name is added, so the name takes the
                // remaining width and wraps.
                var detail = new TextBlock { Text = loot.Detail, Foreground = Sub, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                DockPanel.SetDock(detail, Dock.Right);
                row.Children.Add(detail);
                row.Children.Add(new TextBlock { Text = loot.Name, Foreground = TextBrush, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
                _infoBody.Children.Add(row);
            }
        }

        // The card becomes visible only after its content is fully built.
        _info.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shared palette, frozen at type initialisation and used by both classes.
    /// </summary>
    internal static readonly Brush Panel = Frozen(255, 26, 26, 29);
    internal static readonly Brush Line = Frozen(255, 44, 44, 50);
    internal static readonly Brush TextBrush = Frozen(255, 242, 242, 244);
    internal static readonly Brush Sub = Frozen(255, 154, 154, 164);
    internal static readonly Brush Field = Frozen(255, 38, 38, 43);
    internal static readonly Brush Link = Frozen(255, 108, 168, 255);

    /// <summary>
    /// Freezing makes the brush immutable; WPF can then share it across threads and skip change
    /// tracking.
    /// </summary>
    internal static Brush Frozen(byte a, byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        br.Freeze();
        return br;
    }

    // -------------------------------------------------- pan & zoom canvas

    private sealed class MapCanvas : System.Windows.FrameworkElement
    {
        private readonly CityMap _map;
        /// <summary>
        /// Layer-visibility test supplied by the outer view, used for both drawing and hit testing.
        /// </summary>
        private readonly Func<string, bool> _layerOn;
        private static readonly Brush Water = Frozen(255, 94, 172, 180);

        /// <summary>
        /// Screen pixels per map unit. It stays 0 until the first Fit, and OnRender and PointAt
        /// bail out while it is not positive.
        /// </summary>
        private double _scale;
        /// <summary>
        /// Screen position of the map origin; a map point (x, y) appears at offset + (x, y) ×
        /// scale.
        /// </summary>
        private Vector _offset;
        /// <summary>
        /// _down is the press position for the drag threshold; _last supplies incremental drag
        /// deltas.
        /// </summary>
        private Point _down, _last;
        private bool _dragging;
        /// <summary>
        /// Stays false until the user pans or zooms. While false, every resize refits the whole
        /// map.
        /// </summary>
        private bool _userMoved;
        private CityMap.Point? _hover;

        public CityMap.Point? SelectedPoint { get; set; }
        public Func<CityMap.Point, bool>? Highlight { get; set; }
        /// <summary>
        /// Raised on release without a drag, carrying the point under the cursor or null.
        /// </summary>
        public event Action<CityMap.Point?>? Selected;

        public MapCanvas(CityMap map, Func<string, bool> layerOn)
        {
            _map = map; _layerOn = layerOn;
            ClipToBounds = true;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            // After the user has moved the view, a resize shifts the offset by half the size
            // change to keep the same spot centred. Example: width 800 → 1000 adds 100 to
            // offset.X.
            SizeChanged += (_, e) =>
            {
                // Skips zero-width layouts, which would give a zero fit scale.
                if (ActualWidth <= 0) return;
                if (!_userMoved) Fit();
                else
                {
                    _offset += new Vector((e.NewSize.Width - e.PreviousSize.Width) / 2,
                        (e.NewSize.Height - e.PreviousSize.Height) / 2);
                    Clamp(); InvalidateVisual();
                }
            };
        }

        private const double MaxScale = 3.0;

        /// <summary>
        /// The smaller axis ratio, times 0.96 to leave a border. Example: a 1000×800 view and a
        /// 2000×1000 map give min(0.5, 0.8) × 0.96 = 0.48, so MinScale is 0.408.
        /// </summary>
        private double FitScale => Math.Min(ActualWidth / _map.Width, ActualHeight / _map.Height) * 0.96;
        private double MinScale => FitScale * 0.85;

        /// <summary>
        /// Resets _userMoved, so later resizes fit again; then centres the map at the fit scale.
        /// </summary>
        public void Fit()
        {
            _userMoved = false;
            _scale = FitScale;
            // Continuing the example: 2000 × 0.48 = 960 px wide, so offset.X = (1000 − 960) / 2 =
            // 20.
            _offset = new Vector((ActualWidth - _map.Width * _scale) / 2, (ActualHeight - _map.Height * _scale) / 2);
            InvalidateVisual();
        }

        public void FocusOn(CityMap.Point p)
        {
            _userMoved = true;
            // The inner Min yields 0.9, so the view zooms in to at least 0.9 but never zooms out.
            // Example: 0.48 becomes 0.9; 1.5 stays 1.5.
            _scale = Math.Max(_scale, Math.Min(MaxScale, 0.9));
            // Puts the point at the view centre; Clamp may then pull it off centre near the map
            // edges.
            _offset = new Vector(ActualWidth / 2 - p.X * _scale, ActualHeight / 2 - p.Y * _scale);
            Clamp(); InvalidateVisual();
        }

        public void ZoomAtCenter(double factor) => ZoomAt(new Point(ActualWidth / 2, ActualHeight / 2), factor);

        public void Pan(double dx, double dy)
        {
            _userMoved = true; _offset += new Vector(dx, dy); Clamp(); InvalidateVisual();
        }

        /// <summary>
        /// Keeps the map point under the cursor fixed on screen. Example: scale 1, offset (0, 0),
        /// at (400, 300), factor 1.2 gives local (400, 300), so the offset becomes (400 − 480, 300
        /// − 360) = (−80, −60).
        /// </summary>
        private void ZoomAt(Point at, double factor)
        {
            _userMoved = true;
            // The clamp caps zoom; at MaxScale a further zoom-in leaves both scale and offset
            // unchanged.
            double newScale = Math.Clamp(_scale * factor, MinScale, MaxScale);
            var local = ((Vector)at - _offset) / _scale;          // map coords under the cursor
            _scale = newScale;
            _offset = (Vector)at - local * _scale;
            Clamp(); InvalidateVisual();
        }

        /// <summary>
        /// Keeps at least 120 px of map on screen along each axis. When the map is narrower than
        /// the view, the centred position lies inside the allowed range. Example: width 1000, map
        /// 960 px wide, so X is limited to −840…880.
        /// </summary>
        private void Clamp()
        {
            double w = _map.Width * _scale, h = _map.Height * _scale;
            const double margin = 120;
            _offset.X = Math.Clamp(_offset.X, Math.Min(margin - w, (ActualWidth - w) / 2),
                Math.Max(ActualWidth - margin, (ActualWidth - w) / 2));
            _offset.Y = Math.Clamp(_offset.Y, Math.Min(margin - h, (ActualHeight - h) / 2),
                Math.Max(ActualHeight - margin, (ActualHeight - h) / 2));
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Water fills the whole control, including the area outside the map.
            dc.DrawRectangle(Water, null, new Rect(0, 0, ActualWidth, ActualHeight));
            // Before the first Fit, only the background is drawn.
            if (_scale <= 0) return;
            // Only translation is pushed; the scale goes to Draw as an argument rather than as a
            // transform.
            dc.PushTransform(new TranslateTransform(_offset.X, _offset.Y));
            // Marker scale grows gently with zoom, bounded to 0.85–1.3. Example: 0.48 gives 0.944;
            // 3.0 would give 1.7, which is capped at 1.3.
            double iconScale = Math.Clamp(0.8 + _scale * 0.3, 0.85, 1.3);
            // The visible area in the translated (still scaled) coordinate space that Draw works
            // in.
            var view = new Rect(-_offset.X, -_offset.Y, ActualWidth, ActualHeight);
            _map.Draw(dc, _layerOn, _scale, iconScale, SelectedPoint, Highlight, _hover, view);
            dc.Pop();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // Each wheel event is one fixed 1.2× step in its direction, whatever the delta's size.
            ZoomAt(e.GetPosition(this), e.Delta > 0 ? 1.2 : 1 / 1.2);
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            (Parent as UIElement)?.Focus();
            _down = _last = e.GetPosition(this);
            _dragging = false;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var pos = e.GetPosition(this);
            if (IsMouseCaptured)
            {
                // Movement over 4 px from the press turns it into a drag, which stays a drag until
                // release; smaller movement still counts as a click.
                if ((pos - _down).Length > 4) _dragging = true;
                if (_dragging)
                {
                    _userMoved = true;
                    // Applies only the movement since the last event, so the map follows the
                    // cursor exactly.
                    _offset += pos - _last;
                    Clamp(); InvalidateVisual();
                }
                _last = pos;
                Cursor = _dragging ? Cursors.SizeAll : Cursors.Arrow;
                return;
            }

            // Hover testing runs only while no button is held; the map repaints only when the
            // hovered point changes.
            var hit = PointAt(pos);
            Cursor = hit != null ? Cursors.Hand : Cursors.Arrow;
            if (!ReferenceEquals(hit, _hover)) { _hover = hit; InvalidateVisual(); }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (_hover != null) { _hover = null; InvalidateVisual(); }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Only releases of presses that began on this canvas are handled.
            if (!IsMouseCaptured) return;
            ReleaseMouseCapture();
            // A click on empty map sends null, which the outer view uses to close the card.
            if (!_dragging) Selected?.Invoke(PointAt(e.GetPosition(this)));
            _dragging = false;
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Right-click always refits, discarding the user's pan and zoom.
        /// </summary>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) => Fit();

        private CityMap.Point? PointAt(Point screen)
        {
            if (_scale <= 0) return null;
            // The inverse of the render mapping. The 15 px hit radius converts to map units, so at
            // scale 0.5 it covers 30 units.
            var local = ((Vector)screen - _offset) / _scale;
            return _map.HitTest(local.X, local.Y, 15 / _scale, _layerOn);
        }
    }
}
