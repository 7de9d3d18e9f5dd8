using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using TelbeRen.Core;

namespace TelbeRen.Views.Pages;

/// <summary>
/// Редактор прицела и библиотека пресетов. Вся логика — в CrosshairEditor; страница только
/// привязывает его, открывает диалоги файлов и показывает ошибки библиотеки в Status.
/// </summary>
public partial class CrosshairPage : UserControl
{
    /// <summary>Value equals ConverterParameter; only a checked radio button writes back.</summary>
    public static IValueConverter Is { get; } = new IsConverter();
    /// <summary>The two bound values are equal, e.g. an item's Id and the editor's SelectedId.</summary>
    public static IMultiValueConverter SameId { get; } = new SameConverter();

    private readonly AppHost _host;
    private readonly CrosshairEditor _editor;

    public CrosshairPage(AppHost host)
    {
        _host = host;
        _editor = new CrosshairEditor(host.S.Crosshair, host.Presets, host);
        InitializeComponent();
        DataContext = _editor;

        // NumberBox.Label is a plain property, so the circle's "Размер" caption is set here.
        LengthBox.Label = _editor.LengthLabel;
        _editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CrosshairEditor.LengthLabel)) LengthBox.Label = _editor.LengthLabel;
        };
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // A text box that can undo its own typing handles Ctrl+Z first; otherwise it reaches here.
        if (e.Handled || Keyboard.Modifiers != ModifierKeys.Control) return;
        if (e.Key == Key.Z) { _editor.Undo(); e.Handled = true; }
        else if (e.Key == Key.Y) { _editor.Redo(); e.Handled = true; }
    }

    /// <summary>
    /// Runs a library action. A bad name, a bad file or a disk error is shown in Status instead of
    /// crashing; after a successful change other views are told the presets changed.
    /// </summary>
    private void Run(Action action, bool changesLibrary = true)
    {
        try
        {
            action();
            if (changesLibrary) _host.NotifyPresetsChanged();
        }
        catch (Exception ex) when (CrosshairPresetLibrary.IsFileError(ex)) { _editor.Status = ex.Message; }
    }

    private static CrosshairPreset PresetOf(object sender) => (CrosshairPreset)((FrameworkElement)sender).DataContext;

    private void Preset_Click(object sender, MouseButtonEventArgs e)
    {
        Focus(); // Ctrl+Z после выбора пресета доходит до страницы
        _editor.Apply(PresetOf(sender));
    }
    private void Delete_Click(object sender, RoutedEventArgs e) => Run(() => _editor.Delete(PresetOf(sender)));
    private void Move_Click(object sender, RoutedEventArgs e)
        => Run(() => _editor.MoveOfficial(PresetOf(sender), int.Parse((string)((Button)sender).Tag, CultureInfo.InvariantCulture)));

    private void Save_Click(object sender, RoutedEventArgs e) => Run(_editor.Save);
    private void SaveCopy_Click(object sender, RoutedEventArgs e) => Run(_editor.SaveCopy);
    private void PublishNew_Click(object sender, RoutedEventArgs e) => Run(_editor.PublishNew);
    private void PublishUpdate_Click(object sender, RoutedEventArgs e) => Run(_editor.PublishUpdate);
    private void Reset_Click(object sender, RoutedEventArgs e) => _editor.Reset();
    private void Undo_Click(object sender, RoutedEventArgs e) => _editor.Undo();
    private void Redo_Click(object sender, RoutedEventArgs e) => _editor.Redo();

    private const string FileFilter = "Пресеты прицела (*.json)|*.json|Все файлы (*.*)|*.*";

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = FileFilter };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        Run(() =>
        {
            var added = _editor.Library.ImportPersonal(dialog.FileName);
            _editor.RefreshLibrary();
            _editor.Status = added > 0 ? $"Импортировано пресетов: {added}" : "Новых пресетов в файле нет";
        });
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var s = _host.S.Crosshair;
        var file = string.Concat(s.DraftName.Split(Path.GetInvalidFileNameChars())).Trim();
        var dialog = new SaveFileDialog { Filter = FileFilter, DefaultExt = ".json", FileName = file.Length > 0 ? file : "crosshair" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        Run(() =>
        {
            CrosshairPresetLibrary.ExportPreset(dialog.FileName, s.DraftName, CrosshairDesign.Capture(s));
            _editor.Status = $"Сохранено в {Path.GetFileName(dialog.FileName)}";
        }, changesLibrary: false);
    }

    private sealed class IsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Equals(value, parameter);
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? parameter : Binding.DoNothing;
    }

    private sealed class SameConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            => values.Length == 2 && values[0] is string a && Equals(a, values[1]);
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
