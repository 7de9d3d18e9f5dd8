/*
 * Exposes the settings and the host's audio status to the audio page, and provides a helper that
 * captures the next key press into a binding button.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using TelbeRen.Core;
using TelbeRen.Services;

namespace TelbeRen.Views.Pages;

public sealed class AudioPageModel : ObservableObject
{
	private readonly AppHost _host;

	public AudioPageModel(AppHost host)
	{
		_host = host;
		host.PropertyChanged += (_, e) =>
		{
			// Forwarded when AudioStatus changes or when the host signals that all properties
			// changed.
			if (e.PropertyName is nameof(AppHost.AudioStatus) or "") OnPropertyChanged(nameof(AudioStatus));
		};
	}

	public AppSettings S => _host.S;
	public string AudioStatus => _host.AudioStatus;
	public bool IsCustomEq => _host.S.Audio.Mode == AudioMode.Custom;

	/// <summary>
	/// IsCustomEq is computed, so it raises no change on its own; the page calls this after each
	/// mode change.
	/// </summary>
	public void Refresh()
	{
		OnPropertyChanged(nameof(IsCustomEq));
	}
}

internal static class BindHelper
{
	/// <summary>Ловит следующую нажатую клавишу и назначает её.</summary>
	public static async Task Capture(AppHost host, Button button, Func<int> current, Action<int> assign)
	{
		// A second call while capturing cancels the pending capture instead of starting another.
		if (host.IsCapturingKey)
		{
			host.Input.CancelCapture();
			return;
		}
		host.IsCapturingKey = true;
		button.Content = "Нажмите клавишу…";
		try
		{
			var vk = await host.Input.CaptureNextKeyAsync();
			if (vk != null) assign(vk.Value);
		}
		finally
		{
			// The label is restored from current() even when nothing was assigned, and the capture
			// flag stays set for 300 ms afterwards.
			button.Content = InputService.KeyName(current());
			await Task.Delay(300);
			host.IsCapturingKey = false;
		}
	}

	public static void Show(Button button, int vk) => button.Content = InputService.KeyName(vk);
}
