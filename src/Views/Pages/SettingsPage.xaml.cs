/*
 * Settings page for the account, hotkey bindings, updates, autostart and game folder. The
 * constructor fills every section once. It then registers weak PropertyChanged handlers with an
 * empty property name, so any change on the account service, the update service or the crosshair,
 * map or overlay settings redraws that section. Button handlers write straight into host settings
 * or call the services, and they rely on those change events to refresh the display.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using TelbeRen.Core;
using TelbeRen.Services;

namespace TelbeRen.Views.Pages;

public partial class SettingsPage : UserControl
{
    private readonly AppHost _host;
    private AccountService Account => App.Account;
    private UpdateService Updates => App.Updates;

    public SettingsPage(AppHost host)
    {
        _host = host;
        InitializeComponent();
        DataContext = host;

        UpdatePath();
        UpdateAccount();
        UpdateBinds();
        UpdateUpdates();
        AutostartToggle.IsChecked = AutostartService.IsEnabled;
        PropertyChangedEventManager.AddHandler(Account, (_, _) => UpdateAccount(), "");
        PropertyChangedEventManager.AddHandler(Updates, (_, _) => UpdateUpdates(), "");
        // AdsKey lives on the crosshair settings, so its changes also arrive through this
        // subscription.
        foreach (var s in new System.ComponentModel.INotifyPropertyChanged[] { host.S.Crosshair, host.S.Map, host.S.Overlay })
            PropertyChangedEventManager.AddHandler(s, (_, _) => UpdateBinds(), "");
    }

    // ---------- аккаунт и подписка ----------

    private void UpdateAccount()
    {
        // Offline mode shows the local profile name and hides the subscription panel.
        if (Account.IsOnline)
        {
            AccountName.Text = Account.Login;
            AccountSub.Text = Account.Email;
            SubscriptionPanel.Visibility = Visibility.Visible;
            SubscriptionText.Text = Account.StatusText;
            // Renew is offered only when the account supplies a site URL.
            RenewButton.Visibility = string.IsNullOrEmpty(Account.SiteUrl)
                ? Visibility.Collapsed : Visibility.Visible;
        }
        else
        {
            AccountName.Text = _host.ProfileName;
            AccountSub.Text = "Локальный профиль на этом компьютере";
            SubscriptionPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void Renew_Click(object sender, RoutedEventArgs e) => LoginWindow.OpenUrl(Account.SiteUrl);

    private async void Redeem_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(KeyBox.Text)) return;
        // Disabling the button blocks a second submit while the request runs. The finally block
        // enables it again even if RedeemAsync throws.
        RedeemButton.IsEnabled = false;
        try
        {
            var error = await Account.RedeemAsync(KeyBox.Text.Trim());
            // A null result means success. StatusText is read after the await, so it already shows
            // the new subscription state.
            KeyResult.Text = error ?? $"Ключ активирован! {Account.StatusText}";
            KeyResult.Foreground = (System.Windows.Media.Brush)FindResource(error == null ? "Green" : "Red");
            KeyResult.Visibility = Visibility.Visible;
            // On failure the key stays in the box so it can be corrected.
            if (error == null) KeyBox.Clear();
        }
        finally { RedeemButton.IsEnabled = true; }
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
        => ((App)Application.Current).Logout();

    // ---------- бинды ----------

    private void UpdateBinds()
    {
        // During a key capture the bind buttons are left as they are, so a settings change raised
        // mid-capture does not redraw them.
        if (_host.IsCapturingKey) return;
        BindHelper.Show(CrosshairKey, _host.S.Crosshair.ToggleKey);
        BindHelper.Show(AdsKey, _host.S.Crosshair.AdsKey);
        BindHelper.Show(MapKey, _host.S.Map.Hotkey);
        BindHelper.Show(OverlayKey, _host.S.Overlay.Hotkey);
        CheckConflicts();
    }

    /// <summary>Предупреждает, если одна клавиша назначена на несколько действий.</summary>
    private void CheckConflicts()
    {
        // Only the toggle, map and overlay keys are compared here.
        var keys = new[]
        {
            _host.S.Crosshair.ToggleKey, _host.S.Map.Hotkey, _host.S.Overlay.Hotkey,
        };
        var conflict = false;
        // Compares each pair once. Zero means unbound, so unbound keys never conflict. For
        // example, {5, 0, 5} conflicts on pair (0, 2), while {0, 0, 7} does not.
        for (var i = 0; i < keys.Length; i++)
            for (var j = i + 1; j < keys.Length; j++)
                conflict |= keys[i] != 0 && keys[i] == keys[j];

        BindHint.Text = conflict
            ? "⚠ Одна клавиша назначена на несколько действий — они сработают одновременно."
            : "Нажмите на кнопку, затем нужную клавишу или кнопку мыши. Esc — отмена, Backspace — убрать бинд.";
        BindHint.Foreground = (System.Windows.Media.Brush)FindResource(conflict ? "Orange" : "SubText");
    }

    /// <summary>
    /// Capture gets a getter and a setter, so one helper serves every binding.
    /// </summary>
    private async void CrosshairKey_Click(object sender, RoutedEventArgs e)
        => await BindHelper.Capture(_host, CrosshairKey, () => _host.S.Crosshair.ToggleKey, vk => _host.S.Crosshair.ToggleKey = vk);

    private async void AdsKey_Click(object sender, RoutedEventArgs e)
        => await BindHelper.Capture(_host, AdsKey, () => _host.S.Crosshair.AdsKey, vk => _host.S.Crosshair.AdsKey = vk);

    private async void MapKey_Click(object sender, RoutedEventArgs e)
        => await BindHelper.Capture(_host, MapKey, () => _host.S.Map.Hotkey, vk => _host.S.Map.Hotkey = vk);

    private async void OverlayKey_Click(object sender, RoutedEventArgs e)
        => await BindHelper.Capture(_host, OverlayKey, () => _host.S.Overlay.Hotkey, vk => _host.S.Overlay.Hotkey = vk);

    // ---------- обновления ----------

    private void UpdateUpdates()
    {
        VersionText.Text = $"TelbeRen {Updates.CurrentVersion}";
        // An unconfigured server takes priority. Otherwise the latest status is shown, or a prompt
        // to check if there is none yet.
        UpdateStatus.Text = !Updates.IsConfigured
            ? "Сервер обновлений ещё не подключён"
            : string.IsNullOrEmpty(Updates.Status) ? "Нажмите «Проверить»" : Updates.Status;

        CheckButton.IsEnabled = Updates.IsConfigured && !Updates.IsBusy;
        InstallButton.Visibility = Updates.HasUpdate ? Visibility.Visible : Visibility.Collapsed;
        InstallButton.IsEnabled = !Updates.IsBusy;
        // The bar appears only once a busy operation reports progress above zero.
        UpdateProgress.Visibility = Updates.IsBusy && Updates.Progress > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateProgress.Value = Updates.Progress;
    }

    private async void Check_Click(object sender, RoutedEventArgs e) => await Updates.CheckAsync();

    private async void Install_Click(object sender, RoutedEventArgs e)
        => await ((App)Application.Current).InstallUpdateAsync();

    private void Autostart_Click(object sender, RoutedEventArgs e)
    {
        AutostartService.SetEnabled(AutostartToggle.IsChecked == true);
        // Reads the state back, so the toggle shows what was actually applied.
        AutostartToggle.IsChecked = AutostartService.IsEnabled;
    }

    private void UpdatePath()
    {
        var path = _host.S.General.GamePath;
        PathText.Text = string.IsNullOrEmpty(path) ? "Не найдена — установите игру в Steam" : path;
    }

    private void Detect_Click(object sender, RoutedEventArgs e)
    {
        // When detection finds nothing the path becomes empty, and UpdatePath then shows the
        // not-found text.
        _host.S.General.GamePath = GameService.DetectGamePath() ?? "";
        UpdatePath();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        var path = _host.S.General.GamePath;
        // Nothing happens when the folder is missing. The path is quoted so that spaces survive.
        if (System.IO.Directory.Exists(path))
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
    }
}
