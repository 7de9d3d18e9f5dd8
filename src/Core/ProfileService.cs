/*
 * Keeps local profiles and the settings of the profile that is open, under the roaming
 * application-data folder. The constructor loads profiles.json. Register, Login, TryAutoLogin and
 * OpenAccount each end in Open, which loads that profile's settings.json, migrates and wires it,
 * and routes its Changed callback into a delayed save. Logout and Close flush settings before
 * clearing Current. Passwords are kept as salted PBKDF2 hashes. A remembered login stores the hash
 * encrypted with Windows DPAPI for the current user, using the profile id as extra entropy.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TelbeRen.Core;

public sealed class ProfileService
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelbeRen");

    /// <summary>
    /// Enums are written by name rather than by number.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    static string ProfilesPath => Path.Combine(Root, "profiles.json");

    private ProfilesFile _file = new();
    public IReadOnlyList<ProfileRecord> Profiles => _file.Profiles;
    public ProfileRecord? Current { get; private set; }
    public AppSettings Settings { get; private set; } = new();

    public ProfileService()
    {
        Directory.CreateDirectory(Root);
        try
        {
            if (File.Exists(ProfilesPath))
                _file = JsonSerializer.Deserialize<ProfilesFile>(File.ReadAllText(ProfilesPath), Json) ?? new();
        }
        catch
        {
            // A missing or unreadable profiles.json gives an empty list in memory. The file on
            // disk stays as it is until SaveProfiles overwrites it.
            _file = new ProfilesFile();
        }
    }

    /* ── вход и регистрация (локальные профили) ────────────── */

    /// <summary>Имя запомненного профиля.</summary>
    public string? RememberedName =>
        _file.Profiles.FirstOrDefault(p => p.Id == _file.RememberedId)?.Name;

    public bool TryAutoLogin()
    {
        var p = _file.Profiles.FirstOrDefault(x => x.Id == _file.RememberedId);
        // Auto-login needs a remembered id that still matches a profile, plus a stored token.
        if (p == null || string.IsNullOrEmpty(_file.RememberedToken)) return false;
        try
        {
            // токен хранится зашифрованным под учётную запись Windows
            var clear = ProtectedData.Unprotect(Convert.FromBase64String(_file.RememberedToken),
                Encoding.UTF8.GetBytes(p.Id), DataProtectionScope.CurrentUser);
            // The decrypted token must equal the current stored hash, so a changed password, a
            // different profile id or a different Windows account makes it fail. Decoding and
            // decryption errors also return false.
            if (Encoding.UTF8.GetString(clear) != p.Hash) return false;
        }
        catch { return false; }
        Open(p);
        return true;
    }

    /// <summary>Создаёт профиль. Возвращает текст ошибки или null при успехе.</summary>
    public string? Register(string name, string password, bool remember)
    {
        name = name.Trim();
        if (name.Length < 3) return "Ник должен быть не короче 3 символов";
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "Ник содержит недопустимые символы";
        if (password.Length < 4) return "Пароль должен быть не короче 4 символов";
        // Names are compared case-insensitively, so "Player" blocks "player". Login matches names
        // the same way.
        if (_file.Profiles.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            return "Профиль с таким ником уже есть";

        var salt = RandomNumberGenerator.GetBytes(16);
        var profile = new ProfileRecord { Name = name, Salt = Convert.ToBase64String(salt),
            Hash = HashPassword(password, salt) };
        _file.Profiles.Add(profile);
        // The remember state is set before SaveProfiles so the new profile and its token are
        // written in a single save.
        SetRemember(profile, remember);
        SaveProfiles();
        Open(profile);
        return null;
    }

    public string? Login(string name, string password, bool remember)
    {
        var p = _file.Profiles.FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (p == null) return "Профиль не найден";
        var hash = HashPassword(password, Convert.FromBase64String(p.Salt));
        // FixedTimeEquals compares in a time that does not depend on where the two hashes first
        // differ.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(hash),
            Encoding.ASCII.GetBytes(p.Hash)))
            return "Неверный пароль";
        SetRemember(p, remember);
        SaveProfiles();
        Open(p);
        return null;
    }

    public void Logout()
    {
        FlushSettings();
        // Clearing both fields stops auto-login on the next start, whichever profile was
        // remembered.
        _file.RememberedId = null;
        _file.RememberedToken = null;
        SaveProfiles();
        Current = null;
    }

    /// <summary>Вход в аккаунт по его ID.</summary>
    public void OpenAccount(string accountId, string login)
    {
        // The id becomes a folder name through ProfileDir, so blanks and characters invalid in
        // file names are refused. The record is not added to Profiles or saved, so it exists only
        // as Current.
        if (string.IsNullOrWhiteSpace(accountId) || accountId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("Неверный ID аккаунта", nameof(accountId));
        Open(new ProfileRecord { Id = "acc-" + accountId, Name = login });
    }

    public void Close()
    {
        FlushSettings();
        Current = null;
    }

    void SetRemember(ProfileRecord p, bool remember)
    {
        if (remember)
        {
            _file.RememberedId = p.Id;
            _file.RememberedToken = Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(p.Hash), Encoding.UTF8.GetBytes(p.Id), DataProtectionScope.CurrentUser));
        }
        else if (_file.RememberedId == p.Id || _file.RememberedId == null)
        {
            _file.RememberedId = null;
            _file.RememberedToken = null;
        }
    }

    /// <summary>
    /// 32 bytes of PBKDF2-SHA256 with 100000 iterations, Base64-encoded into a 44-character string.
    /// </summary>
    private static string HashPassword(string password, byte[] salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password),
            salt, 100000, HashAlgorithmName.SHA256, 32));

    private void SaveProfiles() => WriteAtomic(ProfilesPath, JsonSerializer.Serialize(_file, Json));

    /* ── настройки активного профиля ─────────────────────────────────────── */

    public string ProfileDir => Path.Combine(Root, "profiles", Current!.Id);
    private string SettingsPath => Path.Combine(ProfileDir, "settings.json");

    /// <summary>
    /// Current is set first because ProfileDir and SettingsPath read it. Any read or parse failure
    /// falls back to default settings. Migrate runs before Changed is assigned, so its changes do
    /// not start a save on their own.
    /// </summary>
    private void Open(ProfileRecord p)
    {
        Current = p;
        Directory.CreateDirectory(ProfileDir);
        AppSettings s;
        try
        {
            s = File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), Json) ?? new()
                : new();
        }
        catch { s = new(); }
        s.Migrate();
        s.Wire();
        s.Changed = ScheduleSave;
        Settings = s;
    }

    // сохранение с задержкой: Changed срабатывает на каждое движение ползунка
    private System.Threading.Timer? _saveTimer;
    /// <summary>
    /// One timer is reused and re-armed as a one-shot 600 ms after each change. A burst of slider
    /// moves therefore saves once, 600 ms after the last move.
    /// </summary>
    private void ScheduleSave()
    {
        _saveTimer ??= new System.Threading.Timer(_ => FlushSettings());
        _saveTimer.Change(600, Timeout.Infinite);
    }

    public void FlushSettings()
    {
        // Nothing is written when no profile is open.
        if (Current == null) return;
        try
        {
            string text;
            // Only serialization runs under the lock on Settings; the file write happens after the
            // lock is released.
            lock (Settings) text = JsonSerializer.Serialize(Settings, Json);
            WriteAtomic(SettingsPath, text);
        }
        catch { }
    }

    /// <summary>
    /// The text goes to a .tmp file beside the target first, so a failure while writing leaves the
    /// previous file as it was.
    /// </summary>
    private static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, true);
    }
}
