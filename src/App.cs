#pragma warning disable CS1591
#nullable enable

using System;
using System.Threading.Tasks;
using System.Windows;
using TelbeRen.Core;
using TelbeRen.Services;

namespace TelbeRen {
    
    
    /// <summary>
    /// App
    /// </summary>
    public class App : global::System.Windows.Application {
        // Защита от второго запуска: вместо этого просто открываем уже запущенный экземпляр.
        const string MutexName   = "TelbeRen.SingleInstance";
        const string ShowEventName = "TelbeRen.ShowWindow";

        global::System.Threading.Mutex? _mutex;
        global::System.Threading.EventWaitHandle? _showEvent;

        Services.TrayService? _tray;
        Views.MainWindow? _main;
        Window? _gate;
        bool _switching;
        bool _contentLoaded;

        public static AppHost Host { get; private set; } = null!;
        public static ProfileService Profiles { get; private set; } = null!;
        public static AccountService Account { get; private set; } = null!;
        public static UpdateService Updates { get; private set; } = null!;

        protected override async void OnStartup(StartupEventArgs e)
        {
            _mutex = new global::System.Threading.Mutex(true, MutexName, out bool firstInstance);
            if (!firstInstance)
            {
                try
                {
                    global::System.Threading.EventWaitHandle.OpenExisting(ShowEventName).Set();
                }
                catch (global::System.Threading.WaitHandleCannotBeOpenedException) { }
                Shutdown();
                return;
            }

            _showEvent = new global::System.Threading.EventWaitHandle(false, global::System.Threading.EventResetMode.AutoReset, ShowEventName);
            new global::System.Threading.Thread(() =>
            {
                while (_showEvent.WaitOne())
                    Dispatcher.BeginInvoke(new Action(ShowMain));
            })
            { IsBackground = true }.Start();

            base.OnStartup(e);

            // Любая ошибка в имени профиля, путях и т.п. не должна выдавать стек вызовов студии.
            DispatcherUnhandledException += (_, ex) =>
            {
                MessageBox.Show(ex.Exception.Message, "TelbeRen — ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                ex.Handled = true;
            };

            AppDomain.CurrentDomain.ProcessExit += (_, _) => SafeCleanup();
            AppDomain.CurrentDomain.UnhandledException += (_, _) =>
            {
                try { Host?.RestoreSystem(); } catch { }
            };

            _quiet = Array.IndexOf(e.Args, "--autostart") >= 0;

            Profiles = new ProfileService();
            AutostartService.Sync();

            Account = new AccountService();
            Updates = new UpdateService();
            Host = new AppHost(Profiles);
            _tray = new Services.TrayService(this);
            Host.Notice += (title, text) => _tray?.Notify(title, text);

            // Обязательное обновление — закрываем приложение до любого входа.
            if (Updates.IsConfigured)
            {
                var first = await Updates.CheckAsync();
                if (first?.Mandatory == true)
                {
                    MessageBox.Show(
                        "Вышла обязательная версия " + first.Version + ". TelbeRen обновится и перезапустится.\n\n" + first.Notes,
                        "TelbeRen — обновление", MessageBoxButton.OK, MessageBoxImage.Information);
                    if (await Updates.DownloadAndInstallAsync(first)) ExitApp();
                    else { MessageBox.Show(Updates.Status, "TelbeRen", MessageBoxButton.OK, MessageBoxImage.Warning); ExitApp(); }
                    return;
                }
            }

            FreeAccess.Load();
            if (!FreeAccess.IsActive && Account.IsOnline)
                await FreeAccess.CheckServerAsync();

            if (FreeAccess.IsActive)
            {
                Account.TryRestore();
                StartSession();
            }
            else if (Account.IsOnline)
            {
                await StartOnlineAsync();
            }
            else if (Profiles.TryAutoLogin())
            {
                StartSession();
            }
            else
            {
                ShowLogin();
            }
            _quiet = false;
            if (!_cleaned) StartUpdateTimer();
        }

        async System.Threading.Tasks.Task StartOnlineAsync()
        {
            if (!Account.TryRestore())
            {
                ShowLogin();
                return;
            }
            switch (await Account.RefreshAsync())
            {
                case LicenseCheck.NeedLogin:
                    ShowLogin(Account.LastError);
                    break;
                case LicenseCheck.Unavailable:
                    ShowLogin("Нет связи с сервером TelbeRen, а сохранённая проверка подписки истекла. Подключитесь к интернету.");
                    break;
                default:
                    AfterLogin();
                    break;
            }
        }

        void AfterLogin()
        {
            if (!Account.IsOnline)
            {
                StartSession(); // офлайн-режим
                return;
            }
            // Без активной подписки вместо главного окна показывается окно подписки.
            if (Account.IsActive) StartSession();
            else ShowSubscription();
        }

        public void ShowLogin(string? message = null)
        {
            if (_quiet) { ExitApp(); return; }
            var win = new Views.LoginWindow(Profiles, Account, message);
            win.LoggedIn += () => { SwitchGate(); AfterLogin(); };
            SetGate(win);
        }

        void ShowSubscription(string? message = null)
        {
            if (_quiet) { ExitApp(); return; }
            var win = new Views.SubscriptionWindow(Account, message);
            win.SubscriptionActivated += () => { SwitchGate(); StartSession(); };
            win.LoggedOut += () => { SwitchGate(); ShowLogin(); };
            SetGate(win);
        }

        void SetGate(Window w)
        {
            _gate = w;
            w.Closed += (_, _) =>
            {
                if (ReferenceEquals(_gate, w)) _gate = null;
                if (!_switching && _main is null) ExitApp();
            };
            w.Show();
            w.Activate();
        }

        void SwitchGate()
        {
            _switching = true;
            try { _gate?.Close(); }
            finally { _switching = false; }
            _gate = null;
        }

        void StartSession()
        {
            // Файлы аккаунта подключаем до открытия главного окна: иначе стартовая вкладка увидит
            // прошлый состав файлов какого-нибудь предыдущего пользователя.
            if (Account.IsOnline)
            {
                // Бесплатный доступ без аккаунта получает папку «free».
                if (FreeAccess.IsActive && string.IsNullOrEmpty(Account.AccountId))
                    Profiles.OpenAccount("free", "TelbeRen");
                else
                    Profiles.OpenAccount(Account.AccountId!, Account.Login!);
            }
            Host.BeginSession();
            _tray?.Attach(Host);
            _main = new Views.MainWindow(Host);
            if (!_quiet) _main.Show();
            if (Account.IsOnline && !FreeAccess.IsActive) StartLicenseTimer();
        }

        void EndSession()
        {
            _licenseTimer?.Stop();
            _main?.CloseForReal();
            _main = null;
            _tray?.Detach();
            Host.EndSession();
        }

        public async void Logout()
        {
            if (Account.License?.IsPerpetual == true &&
                System.Windows.MessageBox.Show(
                    "У вас вечный доступ, который работает без сервера. Если выйти из аккаунта, войти снова " +
                    "получится, только пока сервер TelbeRen работает.\n\nВсё равно выйти?",
                    "TelbeRen", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
                != System.Windows.MessageBoxResult.Yes)
                return;
            EndSession();
            if (Account.IsOnline)
            {
                Profiles.Close();
                await Account.LogoutAsync();
            }
            else Profiles.Logout();
            if (FreeAccess.IsActive) { StartSession(); return; }
            ShowLogin();
        }

        void StartLicenseTimer()
        {
            _licenseTimer ??= new global::System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(1)
            };
            _licenseTimer.Tick -= OnLicenseTick;
            _licenseTimer.Tick += OnLicenseTick;
            _lastLicenseCheck = DateTime.UtcNow;
            _licenseTimer.Start();
        }

        static readonly TimeSpan LicenseServerInterval = TimeSpan.FromMinutes(10);

        async void OnLicenseTick(object? sender, EventArgs e)
        {
            if (_licenseChecking || _main == null) return;
            if (Account.IsActive && DateTime.UtcNow - _lastLicenseCheck < LicenseServerInterval) return;
            _licenseChecking = true;
            LicenseCheck result;
            try
            {
                if (await FreeAccess.CheckServerAsync())
                {
                    _licenseTimer?.Stop();
                    return;
                }
                result = await Account.RefreshAsync();
            }
            finally { _licenseChecking = false; }
            _lastLicenseCheck = DateTime.UtcNow;
            if (_main == null) return;
            if (result == LicenseCheck.NeedLogin)
            {
                EndSession();
                Profiles.Close();
                ShowLogin(Account.LastError ?? "Войдите снова");
            }
            else if (result == LicenseCheck.Unavailable || !Account.IsActive)
            {
                EndSession();
                Profiles.Close();
                ShowSubscription(result == LicenseCheck.Unavailable
                    ? "Не удалось проверить подписку: нет связи с сервером. Подключитесь к интернету и нажмите «Проверить снова»."
                    : "Срок подписки закончился. Продлите её, чтобы продолжить.");
            }
        }

        void StartUpdateTimer()
        {
            if (!Updates.IsConfigured) return;
            _updateTimer = new global::System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(3) };
            _updateTimer.Tick += async (_, _) =>
            {
                if (Host.S.General.AutoUpdate) await Updates.CheckAsync();
            };
            _updateTimer.Start();
        }

        public async Task InstallUpdateAsync()
        {
            var manifest = Updates.Available;
            if (manifest == null) return;
            if (await Updates.DownloadAndInstallAsync(manifest)) ExitApp();
            else MessageBox.Show(Updates.Status, "TelbeRen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        global::System.Windows.Threading.DispatcherTimer? _licenseTimer, _updateTimer;
        bool _quiet;
        DateTime _lastLicenseCheck;
        bool _licenseChecking;

        public void ShowMain()
        {
            if (_main == null) { _gate?.Activate(); return; }
            _main.Show();
            if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
            _main.Activate();
        }

        public void HintTray() => _tray?.HintOnce();

        public void ExitApp()
        {
            SafeCleanup();
            Shutdown();
        }

        bool _cleaned;

        void SafeCleanup()
        {
            if (_cleaned) return;
            _cleaned = true;
            try { _tray?.Dispose(); } catch (Exception) { }
            try { Host?.Dispose(); } catch (Exception) { }
            try { Profiles?.FlushSettings(); } catch (Exception) { }
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.34.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            global::System.Uri resourceLocater = new global::System.Uri("/TelbeRen;component/app.xaml", global::System.UriKind.Relative);
            global::System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.34.0")]
        [global::System.STAThreadAttribute()]
        public static void Main() {
            TelbeRen.App app = new TelbeRen.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

#pragma warning restore CS1591
