/*
 * Shows the account's login and subscription status and lets the user redeem a key, recheck, open
 * the purchase site or log out. Results are reported through the SubscriptionActivated and
 * LoggedOut events rather than by closing the window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using TelbeRen.Services;

namespace TelbeRen.Views;

public partial class SubscriptionWindow : Window
{
	private readonly AccountService _account;

	public SubscriptionWindow(AccountService account, string? message = null)
	{
		_account = account;
		InitializeComponent();
		if (message != null) MessageText.Text = message;
		// Buy is disabled when no site URL is set.
		BuyButton.IsEnabled = !string.IsNullOrEmpty(account.SiteUrl);
		Refresh();
	}

	private void Refresh()
	{
		LoginText.Text = _account.Login;
		StatusText.Text = _account.StatusText;
	}

	private void ShowError(string? text)
	{
		ErrorText.Text = text ?? "";
		// A null or empty text clears the error and hides it.
		ErrorText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
	}

	private void Buy_Click(object sender, RoutedEventArgs e) =>
		LoginWindow.OpenUrl(_account.SiteUrl);

	private async void Redeem_Click(object sender, RoutedEventArgs e)
	{
		// An empty key is rejected locally without a request, and the button stays disabled until
		// the request finishes so the key is not sent twice.
		if (string.IsNullOrWhiteSpace(KeyBox.Text)) { ShowError("Введите ключ"); return; }
		RedeemButton.IsEnabled = false;
		try
		{
			var error = await _account.RedeemAsync(KeyBox.Text.Trim());
			ShowError(error);
			Refresh();
			// A null error means success, but activation is raised only if the account is also
			// active afterwards.
			if (error == null && _account.IsActive) SubscriptionActivated?.Invoke();
		}
		finally { RedeemButton.IsEnabled = true; }
	}

	private void Key_KeyDown(object sender, KeyEventArgs e)
	{
		// Enter runs the same path as the Redeem button.
		if (e.Key == Key.Enter) Redeem_Click(sender, e);
	}

	private async void Recheck_Click(object sender, RoutedEventArgs e)
	{
		var check = await _account.RefreshAsync();
		Refresh();
		// NeedLogin raises LoggedOut; otherwise an active account raises activation, and the error
		// text tells Unavailable apart from a still inactive subscription.
		if (check == LicenseCheck.NeedLogin) { LoggedOut?.Invoke(); return; }
		if (_account.IsActive) SubscriptionActivated?.Invoke();
		else ShowError(check == LicenseCheck.Unavailable ? "Нет связи с сервером" : "Подписка всё ещё не активна");
	}

	private async void Logout_Click(object sender, RoutedEventArgs e)
	{
		await _account.LogoutAsync();
		LoggedOut?.Invoke();
	}

	private void Close_Click(object sender, RoutedEventArgs e) => Close();
	private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

	private void Drag(object sender, MouseButtonEventArgs e)
	{
		// DragMove is called only while the button is pressed.
		if (e.ButtonState == MouseButtonState.Pressed) DragMove();
	}

	public event Action? SubscriptionActivated;
	public event Action? LoggedOut;
}
