/*
 * Checks the update server for a newer version and downloads every file into a temporary staging
 * folder, checking each file's SHA-256. It then writes a batch script that waits for this process
 * to exit, copies staging over the app folder and restarts the exe. CheckAsync yields a manifest
 * that is verified and holds only safe paths. DownloadAndInstallAsync takes a manifest and returns
 * true once the script is launched; the process must then exit for the script to continue. Status,
 * IsBusy, Progress and Available are observable for binding. Expected failures become Status text
 * instead of exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelbeRen.Core;
using TelbeRen.Shared;

namespace TelbeRen.Services;

/// Обновление: подписанный манифест, скачивание во временную папку,
/// SHA-256 каждого файла, затем helper-скрипт заменяет рабочую папку после выхода.
public sealed class UpdateService : ObservableObject
{
    /// <summary>
    /// One client serves both the check and all file downloads. The long timeout leaves room for
    /// large files.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private string _status = "";
    private UpdateManifest? _available;
    private bool _busy;
    private double _progress;

    public UpdateService()
    {
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"TelbeRen/{ServiceConfig.AppVersion}");
    }

    public bool IsConfigured => ServiceConfig.IsOnline;
    public string CurrentVersion => ServiceConfig.AppVersion.ToString();
    /// <summary>
    /// HasUpdate and AvailableText are computed from _available, so the setter raises change
    /// notifications for both as well.
    /// </summary>
    public UpdateManifest? Available { get => _available; private set { Set(ref _available, value); OnPropertyChanged(nameof(HasUpdate)); OnPropertyChanged(nameof(AvailableText)); } }
    public bool HasUpdate => _available is not null;
    public string AvailableText => _available is null ? "" : "Доступна версия " + _available.Version;
    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool IsBusy { get => _busy; private set => Set(ref _busy, value); }
    public double Progress { get => _progress; private set => Set(ref _progress, value); }

    /// Возвращает доступный манифест или null, если обновлений нет / сервер не настроен.
    public async Task<UpdateManifest?> CheckAsync()
    {
        // No request is made when the service is offline.
        if (!IsConfigured) { Status = "Сервер обновлений не настроен"; return null; }
        try
        {
            IsBusy = true;
            Status = "Проверяю обновления…";
            var res = await _http.GetAsync(ServiceConfig.ApiUrl + "/api/update/latest?channel=" + Uri.EscapeDataString(ServiceConfig.UpdateChannel));
            // 204 No Content is the server's way of saying there is nothing newer on this channel.
            if (res.StatusCode == System.Net.HttpStatusCode.NoContent) { Available = null; Status = "Установлена последняя версия"; return null; }
            res.EnsureSuccessStatusCode();

            var signed = await res.Content.ReadFromJsonAsync<SignedManifestFile>(new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // Подпись манифеста: подменить сервер недостаточно.
            var m = SignedToken.Verify<UpdateManifest>(signed?.Token, ServiceConfig.PublicKey);
            if (m is null) { Status = "Обновление не прошло проверку подписи"; return null; }
            // A version that does not parse, or one that is not newer, counts as no update. For
            // example, remote 1.4.0 against local 1.4.0 gives remote <= AppVersion.
            if (!Version.TryParse(m.Version, out var remote) || remote <= ServiceConfig.AppVersion)
            { Available = null; Status = "Установлена последняя версия"; return null; }
            // SafeRelative throws InvalidDataException, which the catch below handles. A single
            // bad path rejects the whole manifest before Available is set.
            foreach (var f in m.Files) SafeRelative(f.Path);   // отсекаем ../ до скачивания
            Available = m;
            Status = "Доступна версия " + m.Version;
            return m;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                  or InvalidDataException or NotSupportedException)
        {
            Status = "Не удалось проверить обновления";
            return null;
        }
        finally { IsBusy = false; }
    }

    /// Скачивает файлы в staging, проверяет SHA-256, запускает установку. true — готово, нужен рестарт.
    public async Task<bool> DownloadAndInstallAsync(UpdateManifest m)
    {
        // The staging folder is named by version, and an existing one is deleted first so
        // leftovers from an earlier attempt at the same version are not copied over the app.
        var staging = Path.Combine(Path.GetTempPath(), "TelbeRen-update-" + m.Version);
        try
        {
            IsBusy = true;
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);

            // Each file counts as at least 1 byte, so total is never zero. Sizes 0 and 100 give a
            // total of 101.
            long total = m.Files.Sum(f => Math.Max(1, f.Size));
            long done = 0;
            foreach (var f in m.Files)
            {
                // The path is checked again here because this method accepts any manifest, not
                // only one returned by CheckAsync.
                var rel = SafeRelative(f.Path);
                var dest = Path.Combine(staging, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                Status = "Скачиваю " + rel + "…";

                // url относительный (/api/...) или полный — полный берём как есть, относительный клеим к ApiUrl.
                var url = Uri.TryCreate(f.Url, UriKind.Absolute, out var abs)
                          && (abs.Scheme == Uri.UriSchemeHttps || abs.Scheme == Uri.UriSchemeHttp)
                    ? abs.ToString()
                    : ServiceConfig.ApiUrl + "/" + f.Url.TrimStart('/');

                // ResponseHeadersRead streams the body to disk instead of buffering the whole file
                // in memory.
                using var res = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                res.EnsureSuccessStatusCode();
                await using var src = await res.Content.ReadAsStreamAsync();
                // The write stream is closed at the end of this block, so the file is complete
                // before it is reopened for hashing.
                await using (var dst = File.Create(dest))
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = await src.ReadAsync(buf)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n));
                        done += n;
                        // Downloaded bytes can exceed the declared sizes, so progress is clamped
                        // to 1.0.
                        Progress = Math.Min(1.0, done / (double)total);
                    }
                }
                // Контрольная сумма — обязательна: не ставим обрезанный/подменённый файл.
                await using (var chk = File.OpenRead(dest))
                {
                    // The comparison ignores case, so the server may send the hash in upper or
                    // lower case.
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(chk)).ToLowerInvariant();
                    if (!string.Equals(hash, f.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Файл " + rel + " повреждён при загрузке");
                }
            }

            Status = "Устанавливаю…";
            // If the elevation prompt is declined, Process.Start throws Win32Exception, and the
            // catch turns that into a failure status.
            StartInstaller(staging);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                  or InvalidDataException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // On failure the staging folder stays on disk; the next attempt for that version
            // deletes it first.
            Status = "Обновление не удалось: " + ex.Message;
            return false;
        }
        finally { IsBusy = false; }
    }

    /// Helper-скрипт ждёт выхода процесса, копирует staging поверх папки и перезапускает exe.
    /// Если папка не writable — robocopy тихо отказывает, поэтому повышаем через runas.
    private static void StartInstaller(string staging)
    {
        // A trailing backslash just before a closing quote would break the quoted robocopy
        // argument, so it is trimmed.
        var dir = AppContext.BaseDirectory.TrimEnd('\\');
        var exe = Environment.ProcessPath ?? Path.Combine(dir, "TelbeRen.exe");
        var pid = Environment.ProcessId;
        var script = Path.Combine(Path.GetTempPath(), $"telberen-update-{pid}.cmd");

        // %~f0 в конце самоудаляет скрипт.
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        // The script is written as UTF-8 without a BOM (a BOM would come before @echo off), and
        // the code page is switched so non-ASCII paths are read correctly.
        sb.AppendLine("chcp 65001 >nul");
        sb.AppendLine(":wait");
        // While tasklist still lists this PID, the script waits one second and checks again.
        sb.AppendLine($"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)");
        // /E copies subfolders, including empty ones. /R:5 /W:1 retry files that are still locked
        // five times, one second apart. The remaining switches silence the output.
        sb.AppendLine($"robocopy \"{staging}\" \"{dir}\" /E /R:5 /W:1 /NFL /NDL /NJH /NJS /NP >nul");
        sb.AppendLine($"start \"\" \"{exe}\" --updated");
        sb.AppendLine($"rmdir /S /Q \"{staging}\"");
        sb.AppendLine("del \"%~f0\"");
        File.WriteAllText(script, sb.ToString(), new UTF8Encoding(false));

        var psi = new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
        {
            CreateNoWindow = true,
            UseShellExecute = true,      // Verb runas требует UseShellExecute = true (иначе Win32Exception)
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // Elevation is requested only when the write probe fails.
        if (!CanWrite(dir)) psi.Verb = "runas";
        Process.Start(psi);
    }

    private static bool CanWrite(string dir)
    {
        try
        {
            var p = Path.Combine(dir, ".telberen-write-test");
            File.WriteAllText(p, "");
            File.Delete(p);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// Путь из манифеста — только внутри staging; защита от path traversal с сервера.
    private static string SafeRelative(string path)
    {
        // Slashes are normalized so the checks below see one separator; a null path becomes empty
        // and is rejected.
        var p = (path ?? "").Replace('/', '\\');
        // Empty paths are rejected, as are rooted ones, any ".." segment (for example "a/../b")
        // and any colon, which covers drive letters and stream names.
        if (p.Length == 0 || Path.IsPathRooted(p) || p.Split('\\').Contains("..") || p.Contains(':'))
            throw new InvalidDataException("Недопустимый путь в обновлении: " + path);
        return p;
    }
}
