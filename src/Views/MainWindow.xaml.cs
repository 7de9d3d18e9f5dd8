/*
 * Hosts the app's main shell. Radio-button navigation swaps pages into PageHost, and each page is
 * created on first use and cached by button name. The constructor clamps the window size to the
 * work area and hooks the window procedure once a handle exists. It also subscribes to update and
 * account changes so the banner and subscription line stay current. Closing only hides the window
 * to the tray unless CloseForReal has set _reallyClose first. In the maximized state the rounded
 * look is dropped, and at the Win32 level the maximized size is limited to the monitor's work
 * area.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using TelbeRen.Core;
using TelbeRen.Native;
using TelbeRen.Services;
using TelbeRen.Shared;
using TelbeRen.Views.Pages;

namespace TelbeRen.Views;

public partial class MainWindow : Window
{
	/// <summary>
	/// Pages keyed by their navigation button's Name; each is created once and reused, so its state
	/// survives switching away and back.
	/// </summary>
	private readonly Dictionary<string, UserControl> _pages = new();
	private readonly AppHost _host;
	/// <summary>
	/// Set only by CloseForReal; while it is false, OnClosing cancels every close.
	/// </summary>
	private bool _reallyClose;

	public MainWindow(AppHost host)
	{
		_host = host;
		InitializeComponent();
		DataContext = host;
		// Minimums and size are clamped to the work area: on a 1280x680 work area, a designed
		// 1400x800 window opens at 1280x680, and its minimums can no longer exceed that.
		var work = SystemParameters.WorkArea;
		MinWidth = Math.Min(MinWidth, work.Width);
		MinHeight = Math.Min(MinHeight, work.Height);
		Width = Math.Min(Width, work.Width);
		Height = Math.Min(Height, work.Height);
		// NavHome is not in ShowPage's switch, so it falls through to HomePage; calling ShowPage
		// here is needed because Nav_Checked ignores events while PageHost is still null.
		ShowPage(NavHome.Name);
		// The hook needs a window handle, which exists only from SourceInitialized onward.
		SourceInitialized += (_, _) =>
			HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
		StateChanged += (_, _) => ApplyStateLook();
		if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
		// An empty property name means every property change on these objects refreshes the
		// status, and the weak-event manager keeps them from holding the window alive.
		PropertyChangedEventManager.AddHandler(App.Updates, (_, _) => RefreshStatus(), "");
		PropertyChangedEventManager.AddHandler(App.Account, (_, _) => RefreshStatus(), "");
		RefreshStatus();
		Loaded += async (_, _) =>
		{
			// Checks for updates on load only when updates are configured, auto-update is on and
			// no update is already known.
			if (App.Updates.IsConfigured && host.S.General.AutoUpdate
				&& !App.Updates.HasUpdate)
				await App.Updates.CheckAsync();
		};
	}

	private void RefreshStatus()
	{
		UpdateBanner.Visibility = App.Updates.HasUpdate ? Visibility.Visible : Visibility.Collapsed;
		// While a download has progress above zero, P0 shows it as a percentage, e.g. 0.42 becomes
		// about 42 %; otherwise the available-version text is shown.
		UpdateText.Text = App.Updates.IsBusy && App.Updates.Progress > 0
			? $"Скачиваю обновление… {App.Updates.Progress:P0}"
			: App.Updates.AvailableText + " — обновить";
		SubscriptionLine.Text = App.Account.IsOnline ? App.Account.StatusText : "";
		SubscriptionLine.Visibility = App.Account.IsOnline ? Visibility.Visible : Visibility.Collapsed;
	}

	private async void Update_Click(object sender, RoutedEventArgs e)
	{
		var m = App.Updates.Available;
		// Ignored when no update is known or one is already in progress; installation continues
		// only after a Yes answer.
		if (m == null || App.Updates.IsBusy) return;
		var text = $"Установить TelbeRen {m.Version}? Программа перезапустится.";
		if (!string.IsNullOrWhiteSpace(m.Notes)) text += "\n\nЧто нового:\n" + m.Notes;
		if (MessageBox.Show(this, text, "TelbeRen — обновление",
			MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
			return;
		await ((App)Application.Current).InstallUpdateAsync();
	}

	public void Navigate(string navName)
	{
		// Checking the button raises Nav_Checked, which shows the page; a name that finds no
		// RadioButton does nothing.
		if (FindName(navName) is RadioButton rb) rb.IsChecked = true;
	}

	private void Nav_Checked(object sender, RoutedEventArgs e)
	{
		if (PageHost == null) return;
		if (sender is RadioButton rb) ShowPage(rb.Name);
	}

	private void ShowPage(string name)
	{
		if (!_pages.TryGetValue(name, out var page))
		{
			page = name switch
			{
				"NavCrosshair" => new CrosshairPage(_host),
				"NavResolution" => new ResolutionPage(_host),
				"NavColor" => new ColorPage(_host),
				"NavAudio" => new AudioPage(_host),
				"NavOverlay" => new OverlayPage(_host),
				"NavMap" => new MapPage(_host),
				"NavSettings" => new SettingsPage(_host),
				_ => new HomePage(_host, this)
			};
			_pages[name] = page;
		}
		PageHost.Content = page;
		// The crosshair page gets narrower side margins than every other page.
		PageHost.Margin = name == "NavCrosshair"
			? new Thickness(24, 0, 24, 22)
			: new Thickness(50, 0, 34, 30);
	}

	/// <summary>Полное закрытие программы (кнопка выхода / из трея).</summary>
	public void CloseForReal()
	{
		// The flag must be set before Close so that OnClosing lets this close through.
		_reallyClose = true;
		Close();
	}

	protected override void OnClosing(CancelEventArgs e)
	{
		if (!_reallyClose)
		{
			// Крестик прячет окно в трей, игра работает дальше.
			e.Cancel = true;
			Hide();
			((App)Application.Current).HintTray();
		}
		// The base call still runs after cancelling, so Closing handlers see the cancelled args.
		base.OnClosing(e);
	}

	private void Close_Click(object sender, RoutedEventArgs e) => Close();
	private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
	private void Max_Click(object sender, RoutedEventArgs e) => ToggleMaximize();

	private void ToggleMaximize() =>
		WindowState = WindowState == WindowState.Maximized
			? WindowState.Normal : WindowState.Maximized;

	/// <summary>Скруглённые углы без рамки плохо смотрятся на полном экране: во весь экран они отключаются.</summary>
	private void ApplyStateLook()
	{
		var maximized = WindowState == WindowState.Maximized;
		// A 14-unit margin and 18-unit corners in the normal state; zero when maximized, so the
		// border fills the work area.
		RootBorder.Margin = new Thickness(maximized ? 0 : 14);
		RootBorder.CornerRadius = new CornerRadius(maximized ? 0 : 18);
		MaxIcon.Text = maximized ? "\uE923" : "\uE922";
		MaxButton.ToolTip = maximized ? "Свернуть в окно" : "Развернуть";
	}

	private void Drag(object sender, MouseButtonEventArgs e)
	{
		// Presses that start on a Button are skipped so title-bar buttons still click, and a
		// double-click toggles maximize instead of dragging.
		if (e.ButtonState != MouseButtonState.Pressed || e.OriginalSource is Button) return;
		if (e.ClickCount == 2) { ToggleMaximize(); return; }
		if (WindowState == WindowState.Maximized)
		{
			// Потянули «полноэкранное» окно — вынимаем в обычное там же, под курсором.
			var pos = e.GetPosition(this);
			// Keeps the cursor at the same relative spot: grabbing at X=960 of a 1920-wide window
			// gives 0.5, so a 1000-wide restore puts Left 500 left of the cursor.
			var ratio = ActualWidth > 0 ? pos.X / ActualWidth : 0.5;
			var cursor = PointToScreen(pos);
			// PointToScreen returns device pixels; they are converted to the device-independent
			// units that Left and Top use.
			if (PresentationSource.FromVisual(this)?.CompositionTarget is { } target)
				cursor = target.TransformFromDevice.Transform(cursor);
			// RestoreBounds is read before the state changes to Normal.
			var restore = RestoreBounds;
			WindowState = WindowState.Normal;
			Left = cursor.X - restore.Width * ratio;
			// The vertical offset is capped at 40 so the restored window's top stays near the
			// cursor.
			Top = cursor.Y - Math.Min(pos.Y, 40);
		}
		// DragMove throws InvalidOperationException if the primary button is already released;
		// that case is ignored.
		try { DragMove(); } catch (InvalidOperationException) { }
	}

	/// <summary>Максимизированное без рамки окно иначе перекрывает панель задач.</summary>
	private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
	{
		// For the message whose lParam points to a MINMAXINFO, the maximized rectangle is set to
		// the work area relative to the monitor origin; e.g. a 48-pixel taskbar on the left gives
		// ptMaxPosition.X = 48 and a width 48 smaller.
		if (msg == 0x0024)
		{
			var monitor = Win32.MonitorFromWindow(hwnd, Win32.MONITOR_DEFAULTTONEAREST);
			if (monitor != nint.Zero)
			{
				var info = Win32.GetMonitor(monitor);
				var mm = Marshal.PtrToStructure<Win32.MINMAXINFO>(lParam);
				mm.ptMaxPosition.X = info.rcWork.Left - info.rcMonitor.Left;
				mm.ptMaxPosition.Y = info.rcWork.Top - info.rcMonitor.Top;
				mm.ptMaxSize.X = info.rcWork.Width;
				mm.ptMaxSize.Y = info.rcWork.Height;
				Marshal.StructureToPtr(mm, lParam, false);
			}
		}
		// Zero is returned and handled is left false, so default processing continues with the
		// rewritten structure.
		return nint.Zero;
	}
}
