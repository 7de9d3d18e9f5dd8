/*
 * Shows the city map in a separate window that can only have one open instance at a time, with a
 * sidebar of search, bulk layer toggles and the layer list next to a full-size CityMapView. The
 * static ShowFor is the only way to open it: it reuses an open window, or builds a new one when
 * the map has loaded. Search text, layer switches and the "show/hide all" buttons all end in
 * ApplySearch. ApplySearch asks the view to re-run the query and rewrites the status line under
 * the box. Layer choices are written into the shared MapSettings, so they also reach the in-game
 * overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelbeRen.Controls;
using TelbeRen.Core;

namespace TelbeRen.Windows;

/// <summary>Большая карта города в отдельном окне на базе CityMapView.</summary>
public sealed class CityMapWindow : Window
{
    /// <summary>
    /// The single open window, or null; it is set in ShowFor and cleared when that window closes.
    /// </summary>
    static CityMapWindow _open;
    readonly CityMap _map;
    readonly MapSettings _s;
    readonly TextBox _search = new();
    readonly TextBlock _found = new() { Foreground = CityMapView.Sub, FontSize = 12, Margin = new Thickness(2, 6, 0, 0), TextWrapping = TextWrapping.Wrap };

    public static void ShowFor(MapSettings settings, Window owner)
    {
        // A second request brings the existing window to the front instead of opening a duplicate.
        if (_open is not null) { _open.Activate(); return; }
        var map = CityMap.Instance;
        // With no loaded map, the user only gets a message asking to reinstall, and no window is
        // created.
        if (map is null) { System.Windows.MessageBox.Show("Не удалось загрузить карту города. Переустановите программу.", "TelbeRen"); return; }
        _open = new CityMapWindow(map, settings) { Owner = owner };
        // Detaching the view and clearing the static reference lets the next ShowFor build a fresh
        // window.
        _open.Closed += (_, _) => { _open.View.Detach(); _open = null; };
        _open.Show();
    }

    CityMapWindow(CityMap map, MapSettings settings)
    {
        _map = map; _s = settings;
        Title = "Карта Лути-Бея — TelbeRen";
        Width = 1280; Height = 820; MinWidth = 900; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = CityMapView.Frozen(255, 18, 18, 20);
        if (Application.Current.TryFindResource("UiFont") is FontFamily f) FontFamily = f;

        // The view must exist before Sidebar() runs, because the sidebar wires its events to
        // View.FocusFirst and View.LayerList.
        View = new CityMapView(map, settings, compact: false);
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(Sidebar());
        Grid.SetColumn(View, 1);
        root.Children.Add(View);
        Content = root;

        // Escape first goes to the view: the window closes only when CloseInner reports it had
        // nothing of its own to close.
        KeyDown += (_, e) => { if (e.Key == Key.Escape && !View.CloseInner()) Close(); };
    }

    CityMapView View { get; }

    // ---- левая панель ----
    UIElement Sidebar()
    {
        var wrap = new StackPanel { Margin = new Thickness(16, 16, 12, 16) };

        wrap.Children.Add(new TextBlock { Text = "Лути-Бей", Foreground = CityMapView.TextBrush, FontSize = 20, FontWeight = FontWeights.Bold });
        // The points are split by IsPlace, so places and loot points are counted separately and
        // add up to all points.
        wrap.Children.Add(new TextBlock
        {
            Text = $"{_map.Points.Count(p => p.IsPlace)} мест · {_map.Points.Count(p => !p.IsPlace)} точек лута",
            Foreground = CityMapView.Sub, FontSize = 12, Margin = new Thickness(0, 2, 0, 14)
        });

        _search.Height = 36;
        _search.FontSize = 14;
        _search.Padding = new Thickness(8, 6, 8, 0);
        _search.Background = CityMapView.Field;
        _search.Foreground = CityMapView.TextBrush;
        _search.CaretBrush = CityMapView.TextBrush;
        _search.BorderBrush = CityMapView.Line;
        _search.ToolTip = "Например: сейф, ноутбук, банк. Enter — показать первое найденное";
        var placeholder = new TextBlock
        {
            Text = "Поиск предмета или места…",
            Foreground = CityMapView.Sub, FontSize = 14,
            Margin = new Thickness(11, 9, 0, 0),
            IsHitTestVisible = false
        };
        // The placeholder sits in the same grid cell over the text box and ignores hit tests, so
        // clicks still reach the box. It shows only while the text is empty.
        _search.TextChanged += (_, _) => { placeholder.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; ApplySearch(); };
        // Enter hands off to the view, which moves to the first match of the current search.
        _search.KeyDown += (_, e) => { if (e.Key == Key.Enter) View.FocusFirst(); };
        var box = new Grid();
        box.Children.Add(_search);
        box.Children.Add(placeholder);
        wrap.Children.Add(box);

        wrap.Children.Add(_found);

        // быстрые кнопки
        var quick = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        quick.Children.Add(LinkButton("Показать всё", () => SetAll(true)));
        quick.Children.Add(LinkButton("Скрыть всё", () => SetAll(false)));
        wrap.Children.Add(quick);

        // Each layer toggle in the list calls ApplySearch, so the match counts follow the enabled
        // layers.
        wrap.Children.Add(View.LayerList(ApplySearch));

        wrap.Children.Add(new TextBlock
        {
            Text = "Включённые слои видны и на карте поверх игры.",
            Foreground = CityMapView.Sub,
            FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 18, 0, 0)
        });

        var border = new Border
        {
            Background = CityMapView.Panel,
            BorderBrush = CityMapView.Line,
            BorderThickness = new Thickness(0, 0, 1, 0)
        };
        border.Child = new ScrollViewer { Content = wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return border;
    }

    static System.Windows.Controls.Button LinkButton(string text, Action click)
    {
        var b = new System.Windows.Controls.Button
        {
            Content = text,
            Foreground = CityMapView.Link,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 0, 14, 0),
            Padding = new Thickness(2),
            FontSize = 12.5
        };
        b.Click += (_, _) => click();
        return b;
    }

    void SetAll(bool on)
    {
        // Layers is stored as a comma-joined list of layer keys, so keys "a" and "b" become "a,b".
        // Hiding everything stores an empty string.
        _s.Layers = on ? string.Join(",", _map.Layers.Select(l => l.Key)) : "";
        ApplySearch(); // метки включённых слоёв сразу видны на карте
    }

    void ApplySearch()
    {
        // The view searches with the raw text and returns matches in enabled layers plus matches
        // hidden in disabled ones.
        var (found, elsewhere) = View.Search(_search.Text);
        // Whitespace-only input clears the status line. For example, 3 found and 2 elsewhere
        // reports 3 on the map and 2 more in disabled layers.
        _found.Text = _search.Text.Trim().Length == 0 ? ""
            : (found == 0 && elsewhere == 0) ? "Ничего не найдено"
            : $"Найдено на карте: {found}" + (elsewhere > 0 ? $" (ещё {elsewhere} в выключенных слоях)" : "");
    }
}
