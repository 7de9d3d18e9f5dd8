/*
 * Keeps the signed-in account and its license for the app. Login, registration, key redemption and
 * refresh calls go to the TelbeRen API over one HttpClient, and each license token the server
 * returns must pass Accept and Validate before it becomes the cached payload. The session, account
 * fields and raw token live in one Stored object. Save encrypts that object with Windows DPAPI for
 * the current user into account.dat, but only when the user chose to be remembered or a saved file
 * was restored. TryRestore lets IsActive, StatusText and RefreshAsync work from the cached token
 * without the network, and ClearLocal drops everything on logout or an expired session.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using TelbeRen.Core;
using TelbeRen.Shared;

namespace TelbeRen.Services
{
    /// <summary>Вход по логину, состояние лицензии, кэширование рядом с профилями.</summary>
    public sealed class AccountService : ObservableObject
    {
        /// <summary>
        /// Web defaults give camelCase, case-insensitive matching for API bodies; Save and
        /// TryRestore serialize Stored without these options, so the file uses default naming on
        /// both sides.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; changing it makes any existing
        /// account.dat fail to decrypt, which TryRestore treats as no saved account.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TelbeRen.account.v1");
        private static string StorePath => System.IO.Path.Combine(ProfileService.Root, "account.dat");

        private readonly HttpClient _http;
        /// <summary>
        /// Whole persisted state; it is replaced as a unit on login, restore failure and logout
        /// rather than cleared field by field.
        /// </summary>
        private Stored _s = new();
        /// <summary>
        /// Verified payload of _s.License; null means no valid license, so IsActive, IsLifetime and
        /// Until report nothing.
        /// </summary>
        private LicensePayload? _license;
        /// <summary>
        /// Site link from the last accepted server response; SiteUrl uses it only when the config
        /// has none.
        /// </summary>
        private string? _siteUrl;
        /// <summary>
        /// Gate for Save: taken from the login checkbox, or set to true after a successful restore.
        /// </summary>
        private bool _persist;

        public AccountService()
        {
            // Without an online config the client still needs an absolute base address, so
            // localhost is used; the trailing slash makes relative paths such as api/auth/login
            // append after ApiUrl's path instead of replacing its last segment.
            _http = new HttpClient
            {
                BaseAddress = new Uri(ServiceConfig.IsOnline ? ServiceConfig.ApiUrl + "/" : "http://localhost/"),
                Timeout = TimeSpan.FromSeconds(12)
            };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd($"TelbeRen/{ServiceConfig.AppVersion}");
        }

        public bool IsOnline => ServiceConfig.IsOnline;
        public bool HasSession => !string.IsNullOrEmpty(_s.Session);
        public string Login => _s.Login ?? "";
        public string Email => _s.Email ?? "";
        public string AccountId => _s.AccountId ?? "";
        public LicensePayload? License => _license;
        /// <summary>
        /// Both the license's own validity check and its Offline deadline, in Unix seconds, must
        /// pass, so a cached license stops counting once Offline has passed even if its paid period
        /// has not ended.
        /// </summary>
        public bool IsActive => _license != null && _license.IsActiveAt(DateTimeOffset.UtcNow)
            && DateTimeOffset.UtcNow.ToUnixTimeSeconds() <= _license.Offline;
        public bool IsLifetime => _license?.IsLifetime == true;
        /// <summary>
        /// Until is held in Unix seconds; null covers both no license and a license without an end.
        /// </summary>
        public DateTimeOffset? Until => _license?.Until is long u ? DateTimeOffset.FromUnixTimeSeconds(u) : null;

        /// <summary>Обратный отсчёт до конца активных дней — пересчитывается по часам, без обращения к серверу.</summary>
        public string StatusText
        {
            get
            {
                // Free access takes precedence over every license state.
                if (FreeAccess.IsActive) return "Бесплатно навсегда";
                if (_license == null) return "Не выполнен вход";
                if (_license.IsLifetime) return "Навсегда";
                // Only a subscription whose end is still in the future gets a countdown; an
                // expired one, or any non-lifetime plan of another kind, falls through to the
                // inactive text.
                if (_license.Plan == "subscription" && Until is { } until && until > DateTimeOffset.UtcNow)
                {
                    var left = until - DateTimeOffset.UtcNow;
                    var date = until.ToLocalTime().ToString("dd.MM.yyyy");
                    if (left.TotalDays >= 1)
                        return $"Осталось {DaysText((int)Math.Ceiling(left.TotalDays - 1e-6))} · до {date}";
                    if (left.TotalHours < 1)
                        return $"Осталось {Math.Max(1, (int)Math.Ceiling(left.TotalMinutes))} мин · до {until.ToLocalTime():HH:mm}";
                    return $"Осталось меньше суток · до {until.ToLocalTime():dd.MM HH:mm}";
                }
                return "Подписка не активна";
            }
        }
        /// <summary>Публичные ссылки приходят с лицензией; если задана в конфиге — берётся оттуда.</summary>
        public string SiteUrl => !string.IsNullOrEmpty(ServiceConfig.SiteUrl) ? ServiceConfig.SiteUrl : (_siteUrl ?? "");

        private static string DaysText(int d)
        {
            // Russian plural choice: last two digits 11–14 always take дней, otherwise the last
            // digit decides; 21 gives день, 3 gives дня, 112 gives дней.
            var n = d % 100;
            var s = d % 10;
            var word = n is >= 11 and <= 14 ? "дней" : s == 1 ? "день" : s is >= 2 and <= 4 ? "дня" : "дней";
            return $"{d} {word}";
        }

        /// <summary>Восстановить состояние аккаунта с диска без обращения к серверу.</summary>
        public bool TryRestore()
        {
            try
            {
                if (!File.Exists(StorePath)) return false;
                // Decrypts under the current Windows user; a file made by another user fails with
                // CryptographicException and lands in the catch below.
                var raw = ProtectedData.Unprotect(File.ReadAllBytes(StorePath), Entropy, DataProtectionScope.CurrentUser);
                _s = JsonSerializer.Deserialize<Stored>(raw) ?? new Stored();
                // An existing file means the user opted to be remembered, so later refreshes keep
                // saving.
                _persist = true;
                // The stored token is re-verified offline against the public key and this device.
                // If it fails, _license stays null while the session can still be used by
                // RefreshAsync.
                _license = Validate(_s.License);
                Raise();
                return HasSession;
            }
            catch (Exception ex) when (ex is IOException or CryptographicException or JsonException or UnauthorizedAccessException)
            {
                // Any unreadable file is treated as if nothing were saved.
                _s = new Stored();
                return false;
            }
        }

        private void Save()
        {
            if (!_persist) return;   // без галочки "Запомнить" данные на диск не уходят
            try
            {
                Directory.CreateDirectory(ProfileService.Root);
                var blob = JsonSerializer.SerializeToUtf8Bytes(_s);
                // Overwrites the whole file each time; write errors are swallowed, and the state
                // then lives only in memory.
                File.WriteAllBytes(StorePath, ProtectedData.Protect(blob, Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException) { }
        }

        private LicensePayload? Validate(string? token)
        {
            // With no public key configured nothing can be verified, so every token is rejected.
            if (ServiceConfig.PublicKey == null) return null;
            var p = SignedToken.Verify<LicensePayload>(token, ServiceConfig.PublicKey);
            // The payload must be bound to this machine's Hwid.Value, so a token or account.dat
            // carried over from another device fails here.
            if (p == null || p.Hwid != Hwid.Value) return null;
            if (!string.IsNullOrEmpty(_s.AccountId) && p.Sub != _s.AccountId) return null; // лицензия от другого аккаунта
            return p;
        }

        /// <summary>
        /// Set by LoginAsync when the server asks for Telegram confirmation; cleared at the start
        /// of every login.
        /// </summary>
        public string? VerifyUrl { get; private set; }

        public async Task<string?> LoginAsync(string login, string password, bool remember)
        {
            VerifyUrl = null;
            try
            {
                // Sends the device id and application version with the credentials; the returned
                // token is later checked against the same Hwid.Value in Validate.
                var res = await _http.PostAsJsonAsync("api/auth/login",
                    new { login, password, hwid = Hwid.Value, version = ServiceConfig.AppVersion.ToString() });
                // A 403 can carry a tg_verify request with a link, or just its own message; if the
                // body is not usable JSON, the generic ErrorText path below handles it.
                if (res.StatusCode == HttpStatusCode.Forbidden)
                {
                    try
                    {
                        var f = await res.Content.ReadFromJsonAsync<ErrorDto>(Json);
                        if (f?.Error == "tg_verify" && !string.IsNullOrEmpty(f.VerifyUrl))
                        {
                            VerifyUrl = f.VerifyUrl;
                            return f.Message ?? "Подтвердите аккаунт в Telegram";
                        }
                        if (!string.IsNullOrWhiteSpace(f?.Message)) return f.Message;
                    }
                    catch (Exception ex) when (ex is JsonException or NotSupportedException) { /* нет тела — ниже общий текст */ }
                }
                if (!res.IsSuccessStatusCode) return await ErrorText(res);

                var data = await res.Content.ReadFromJsonAsync<LicenseResponse>(Json);
                // A reply without a session is rejected before any state changes.
                if (data?.Session == null) return "Сервер вернул неполный ответ";

                // Previous account state is discarded before Accept fills in the account fields
                // and license.
                _s = new Stored { Session = data.Session };
                _persist = remember;
                // Accept writes account id, login and email before checking the token, so on this
                // path those fields and the new session are already in _s.
                if (!Accept(data)) return "Лицензия не прошла проверку подписи — обновите программу";
                // Logging in without remember also deletes any file left from an earlier
                // remembered login.
                if (remember) Save(); else TryDeleteStore();
                return null;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
            { return "Нет связи с сервером TelbeRen. Проверьте интернет и попробуйте ещё раз."; }
        }

        /// <summary>Куда вести кабинет, если регистрация только через Telegram сайта.</summary>
        public string? RegisterUrl { get; private set; }

        /// <summary>Режим регистрации с сервера: "off" — только на сайте через Telegram, "open" — прямая.</summary>
        public async Task<string?> RegistrationModeAsync()
        {
            try
            {
                // Reads telegram.mode from the public content; a failed request, missing key or
                // non-string value yields null.
                using var res = await _http.GetAsync("api/web/content");
                if (!res.IsSuccessStatusCode) return null;
                using var doc = await JsonDocument.ParseAsync(await res.Content.ReadAsStreamAsync());
                return doc.RootElement.TryGetProperty("telegram", out var tg) &&
                       tg.TryGetProperty("mode", out var m) ? m.GetString() : null;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or InvalidOperationException)
            { return null; }
        }

        /// <summary>null при успехе; иначе понятное сообщение для окна.</summary>
        public async Task<string?> RegisterAsync(string login, string email, string password)
        {
            RegisterUrl = null;
            try
            {
                var res = await _http.PostAsJsonAsync("api/auth/register",
                    new { login, email, password, termsAccepted = true });
                if (res.StatusCode == HttpStatusCode.Forbidden)
                {
                    try
                    {
                        var f = await res.Content.ReadFromJsonAsync<ErrorDto>(Json);
                        // tg_first means direct registration is closed; RegisterUrl can still be
                        // null if the body has no url.
                        if (f?.Error == "tg_first")
                        {
                            RegisterUrl = f.Url;
                            return f.Message ?? "Регистрация — через Telegram на сайте";
                        }
                        if (!string.IsNullOrWhiteSpace(f?.Message)) return f.Message;
                    }
                    catch (Exception ex) when (ex is JsonException or NotSupportedException) { /* нет тела — ниже общий текст */ }
                }
                // A successful registration does not sign in; no session or license is stored
                // here.
                return res.IsSuccessStatusCode ? null : await ErrorText(res);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or NotSupportedException)
            { return "Нет связи с сервером TelbeRen."; }
        }

        /// <summary>Проверить сохранённый сеанс: актуальная лицензия, бан или просроченный сеанс.</summary>
        public async Task<LicenseCheck> RefreshAsync(CancellationToken ct = default)
        {
            // With no session there is nothing to ask the server, so the answer rests on the
            // cached license alone; IsActive already requires it to be non-null.
            if (!HasSession)
            {
                return _license != null && IsActive ? LicenseCheck.Ok : LicenseCheck.Unavailable;
            }
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"api/licenses/me?hwid={Uri.EscapeDataString(Hwid.Value)}");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _s.Session);
                var res = await _http.SendAsync(req, ct);
                // A 403 reports Banned but keeps local state; only a 401 wipes the session and the
                // file.
                if (res.StatusCode == HttpStatusCode.Forbidden) return LicenseCheck.Banned;
                if (res.StatusCode == HttpStatusCode.Unauthorized)
                {
                    ClearLocal();
                    return LicenseCheck.NeedLogin;
                }
                // Other error statuses parse no license; LastError keeps the server's reason and
                // the result is Offline, without the deadline check that Fallback applies.
                var data = res.IsSuccessStatusCode ? await res.Content.ReadFromJsonAsync<LicenseResponse>(Json, ct) : null;
                LastError = res.IsSuccessStatusCode ? null : await ErrorText(res);
                if (data == null || !Accept(data)) return LicenseCheck.Offline;
                // Save is still gated by _persist, so a session that was not remembered is
                // refreshed in memory only.
                Save();
                // The server answered: an ended subscription is read from IsActive by the callers.
                return LicenseCheck.Ok;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            { return Fallback(); }
        }

        /// <summary>К серверу не достучались — пользуемся кэшем, если лицензии ещё не вышел срок.</summary>
        private LicenseCheck Fallback()
        {
            LastError = "Нет связи с сервером";
            // Returns Offline while now is at or before the cached Offline second, otherwise
            // Unavailable; with Offline = 1000, now = 1000 gives Offline and now = 1001 gives
            // Unavailable.
            return _license != null && DateTimeOffset.UtcNow.ToUnixTimeSeconds() <= _license.Offline
                ? LicenseCheck.Offline : LicenseCheck.Unavailable;
        }

        /// <summary>Почему отказали в последнем обращении к серверу.</summary>
        public string? LastError { get; private set; }

        public async Task<string?> RedeemAsync(string code)
        {
            if (!HasSession) return "Сначала войдите в аккаунт";
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, "api/keys/redeem");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _s.Session);
                // The device id goes with the code, and Accept checks that the returned license
                // matches it.
                req.Content = JsonContent.Create(new { code, hwid = Hwid.Value });
                var res = await _http.SendAsync(req);
                if (!res.IsSuccessStatusCode) return await ErrorText(res);
                var data = await res.Content.ReadFromJsonAsync<LicenseResponse>(Json);
                if (data == null || !Accept(data)) return "Сервер вернул неверную лицензию";
                Save();
                return null;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
            { return "Нет связи с сервером TelbeRen."; }
        }

        public async Task LogoutAsync()
        {
            if (HasSession)
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Post, "api/auth/logout");
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _s.Session);
                    // The logout call is capped at 4 seconds, so a slow server cannot hold up the
                    // local sign-out below.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                    await _http.SendAsync(req, cts.Token);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { /* выходим локально в любом случае */ }
            }
            // Runs after success, failure or timeout alike, and also when there was no session.
            ClearLocal();
        }

        private void ClearLocal()
        {
            _s = new Stored();
            _license = null;
            TryDeleteStore();
            Raise();
        }

        private static void TryDeleteStore()
        {
            // A missing file is not an error; lock or permission failures leave the file in place.
            try { if (File.Exists(StorePath)) File.Delete(StorePath); }
            catch (IOException) { /* файл занят другим процессом */ }
            catch (UnauthorizedAccessException) { /* нет прав на удаление */ }
        }

        /// <summary>Принять ответ сервера: лицензия сохраняется только после проверки подписи.</summary>
        private bool Accept(LicenseResponse data)
        {
            // Account fields are copied before the token check, so they change even when Accept
            // returns false.
            _s.AccountId = data.Account.Id;
            _s.Login = data.Account.Login;
            _s.Email = data.Account.Email;
            var license = Validate(data.License);
            if (license == null) return false;   // подпись или привязка к устройству не сошлись
            // The raw token is kept for Save and for re-validation in TryRestore; the parsed
            // payload goes to _license.
            _s.License = data.License;
            _license = license;
            _siteUrl = data.SiteUrl;
            Raise();
            return true;
        }

        private static async Task<string> ErrorText(HttpResponseMessage res)
        {
            // Rate limiting gets a fixed message without reading the body.
            if (res.StatusCode == HttpStatusCode.TooManyRequests) return "Слишком много попыток. Подождите минуту.";
            try
            {
                var e = await res.Content.ReadFromJsonAsync<ErrorDto>(Json);
                if (!string.IsNullOrWhiteSpace(e?.Message)) return e.Message;
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException) { /* ошибка без JSON-тела */ }
            // Used when there is no readable message; for example, a 502 with an HTML body becomes
            // Ошибка сервера (502).
            return $"Ошибка сервера ({(int)res.StatusCode})";
        }

        /// <summary>
        /// An empty property name tells bindings that every property may have changed, so one call
        /// refreshes derived values such as IsActive and StatusText.
        /// </summary>
        private void Raise() => OnPropertyChanged(string.Empty);

        /// <summary>
        /// Shape written to account.dat; properties are matched by name when it is read back.
        /// </summary>
        private sealed class Stored
        {
            /// <summary>Сеанс с сервера; все запросы за аккаунтом идут с ним.</summary>
            public string? Session { get; set; }
            /// <summary>
            /// Signed license token as received from the server, not the parsed payload.
            /// </summary>
            public string? License { get; set; }
            public string? AccountId { get; set; }
            public string? Login { get; set; }
            public string? Email { get; set; }
        }

        /// <summary>
        /// Shared error body; VerifyUrl is read only in the login 403 case and Url only in the
        /// register 403 case.
        /// </summary>
        private sealed record ErrorDto(string? Error, string? Message, string? VerifyUrl = null, string? Url = null);
        private sealed record AccountDto(string Id, string Login, string Email);
        private sealed record SubscriptionDto(bool Active, bool Lifetime, DateTimeOffset? Until);
        /// <summary>
        /// License and Account feed Accept. Session is required only by LoginAsync, while refresh
        /// and redeem replies leave the existing session in place.
        /// </summary>
        private sealed record LicenseResponse(string License, AccountDto Account, SubscriptionDto Subscription, string? SiteUrl, string? Session);
    }

    /// <summary>Итог проверки лицензии на сервере.</summary>
    public enum LicenseCheck { Ok, Offline, Unavailable, NeedLogin, Banned }
}
