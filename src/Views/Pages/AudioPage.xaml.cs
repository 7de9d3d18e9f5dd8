/*
 * Shows the equalizer bands for the audio mode: in custom mode the live, editable bands from the
 * settings, and otherwise a read-only copy built from the preset gains, with a button that
 * switches to custom mode.
 */
using System.Collections.ObjectModel;

using System.Windows;
using TelbeRen.Audio;
using TelbeRen.Core;

namespace TelbeRen.Views.Pages;

public partial class AudioPage
{
	private readonly AppHost _host;
	private readonly AudioPageModel _model;

	public AudioPage(AppHost host)
	{
		_host = host;
		InitializeComponent();
		_model = new AudioPageModel(host);
		DataContext = _model;
		// Sync reruns only when the audio Mode property changes.
		host.S.Audio.PropertyChanged += OnAudioChanged;
		Sync();
	}

	private void OnAudioChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(AudioSettings.Mode)) Sync();
	}

	private void Sync()
	{
		var audio = _host.S.Audio;
		var custom = audio.Mode == AudioMode.Custom;
		if (custom)
		{
			// The settings' own collection is bound, so edits go straight into the settings.
			EqItems.ItemsSource = audio.Bands;
		}
		else
		{
			var gains = DspParams.PresetGains(audio.Mode);
			var shown = new ObservableCollection<EqBand>();
			for (var i = 0; i < gains.Length; i++)
				shown.Add(new EqBand { Frequency = AudioSettings.Frequencies[i], Gain = gains[i] });
			EqItems.ItemsSource = shown;
		}
		StepSlider.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
		EditEqButton.Visibility = custom ? Visibility.Collapsed : Visibility.Visible;
		_model.Refresh();
	}

	private void EditEq_Click(object sender, RoutedEventArgs e)
	{
		_host.ApplyAudioPresetToBands(_host.S.Audio.Mode);
		// StepBoost is set per mode (Steps 100, StepsAndShots 75, Comfort 40, others unchanged)
		// after the preset is copied into the bands.
		_host.S.Audio.StepBoost = _host.S.Audio.Mode switch
		{
			AudioMode.Steps => 100,
			AudioMode.StepsAndShots => 75,
			AudioMode.Comfort => 40,
			_ => _host.S.Audio.StepBoost
		};
		// Mode is set last, so the resulting Sync binds the bands that were just filled.
		_host.S.Audio.Mode = AudioMode.Custom;
	}
}
