using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TelbeRen.Core;
using TelbeRen.Services;

namespace TelbeRen.Views;

public partial class LoginWindow : Window
{
	private readonly ProfileService _profiles;
	private readonly AccountService _account;
	// True while the online registration fields (login, e-mail, password) are shown.
	private bool _registering;

	public LoginWindow(ProfileService profiles, AccountService account, string? message)
	{
		_profiles = profiles;
		_account = account;
		InitializeComponent();
		if (!string.IsNullOrEmpty(message))
		{
			MessageText.Text = message;
			MessageText.Visibility = Visibility.Visible;
		}
		if (account.IsOnline)
		{
			TitleText.Text = "Вход в аккаунт TelbeRen";
			NameLabel.Text = "Логин";
			RegisterButton.Content = "Регистрация";
		}
		else
		{
			NameBox.Text = profiles.RememberedName ?? "";
			RememberBox.IsChecked = profiles.RememberedName != null;
		}
	}

	private void ShowError(string? text)
	{
		ErrorText.Text = text ?? "";
		ErrorText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
	}

	// Both button rows are disabled while a request runs, so nothing is sent twice.
	private void SetBusy(bool busy) => LoginPanel.IsEnabled = RegisterPanel.IsEnabled = !busy;

	private bool Remember => RememberBox.IsChecked == true;

	private bool Blank()
	{
		if (!string.IsNullOrWhiteSpace(NameBox.Text) && PasswordBox.Password.Length > 0) return false;
		ShowError(_account.IsOnline ? "Введите логин и пароль" : "Введите ник и пароль");
		return true;
	}

	// Local profiles: null from ProfileService means the profile is open.
	private void Finish(string? error)
	{
		ShowError(error);
		if (error == null) LoggedIn?.Invoke();
	}

	private async void Login_Click(object sender, RoutedEventArgs e)
	{
		if (Blank()) return;
		if (!_account.IsOnline) { Finish(_profiles.Login(NameBox.Text, PasswordBox.Password, Remember)); return; }
		SetBusy(true);
		try { await SignInOnline(NameBox.Text.Trim()); }
		finally { SetBusy(false); }
	}

	private async Task SignInOnline(string login)
	{
		var error = await _account.LoginAsync(login, PasswordBox.Password, Remember);
		ShowError(error);
		// The server asks for Telegram confirmation through VerifyUrl.
		VerifyButton.Visibility = string.IsNullOrEmpty(_account.VerifyUrl) ? Visibility.Collapsed : Visibility.Visible;
		if (error == null) LoggedIn?.Invoke();
	}

	private async void Register_Click(object sender, RoutedEventArgs e)
	{
		if (!_account.IsOnline)
		{
			if (Blank()) return;
			Finish(_profiles.Register(NameBox.Text, PasswordBox.Password, Remember));
			return;
		}
		SetBusy(true);
		try
		{
			// "open" allows registering right here; any other answer sends the user to the site.
			if (await _account.RegistrationModeAsync() == "open")
			{
				_registering = true;
				ShowError(null);
				VerifyButton.Visibility = Visibility.Collapsed;
				EmailPanel.Visibility = RegisterPanel.Visibility = Visibility.Visible;
				LoginPanel.Visibility = Visibility.Collapsed;
			}
			else
			{
				ShowError("Регистрация проходит на сайте через Telegram");
				ShowSite();
			}
		}
		finally { SetBusy(false); }
	}

	private async void Create_Click(object sender, RoutedEventArgs e)
	{
		if (string.IsNullOrWhiteSpace(NameBox.Text) || string.IsNullOrWhiteSpace(EmailBox.Text) || PasswordBox.Password.Length == 0)
		{
			ShowError("Введите логин, e-mail и пароль");
			return;
		}
		var login = NameBox.Text.Trim();
		SetBusy(true);
		try
		{
			var error = await _account.RegisterAsync(login, EmailBox.Text.Trim(), PasswordBox.Password);
			if (error != null)
			{
				ShowError(error);
				// The server may answer that registration goes through the site first.
				if (!string.IsNullOrEmpty(_account.RegisterUrl)) ShowSite();
				return;
			}
			// The new account signs in with the same login and password.
			await SignInOnline(login);
		}
		finally { SetBusy(false); }
	}

	private void Back_Click(object sender, RoutedEventArgs e)
	{
		_registering = false;
		ShowError(null);
		EmailPanel.Visibility = RegisterPanel.Visibility = SiteButton.Visibility = Visibility.Collapsed;
		LoginPanel.Visibility = Visibility.Visible;
	}

	private string SiteAddress => string.IsNullOrEmpty(_account.RegisterUrl) ? _account.SiteUrl : _account.RegisterUrl;

	private void ShowSite() =>
		SiteButton.Visibility = string.IsNullOrEmpty(SiteAddress) ? Visibility.Collapsed : Visibility.Visible;

	private void Site_Click(object sender, RoutedEventArgs e) => OpenUrl(SiteAddress);

	private void Verify_Click(object sender, RoutedEventArgs e) => OpenUrl(_account.VerifyUrl ?? "");

	private void Password_KeyDown(object sender, KeyEventArgs e)
	{
		// Enter reuses the click handler of the visible form, but not while a request runs.
		if (e.Key != Key.Enter || !LoginPanel.IsEnabled) return;
		if (_registering) Create_Click(sender, e);
		else Login_Click(sender, e);
	}

	/// <summary>Открывает адрес в браузере по умолчанию; пустой адрес ничего не делает.</summary>
	public static void OpenUrl(string url)
	{
		if (string.IsNullOrEmpty(url)) return;
		Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
	}

	private void Close_Click(object sender, RoutedEventArgs e) => Close();
	private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

	private void Drag(object sender, MouseButtonEventArgs e)
	{
		if (e.ButtonState == MouseButtonState.Pressed) DragMove();
	}

	public event Action? LoggedIn;
}
