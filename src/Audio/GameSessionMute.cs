using System.IO;
using NAudio.CoreAudioApi;
using TelbeRen.Core;

namespace TelbeRen.Audio;

/// <summary>
/// Заглушает и возвращает аудиосессии игры на устройстве вывода по умолчанию. Windows помнит
/// выключенный звук приложения между запусками, поэтому на время заглушения лежит файл-признак:
/// если программа упадёт, следующий запуск вернёт игре звук.
/// </summary>
public static class GameSessionMute
{
    // Файл-признак: звук игры заглушён программой.
    private const string MutedMarkerName = "game-audio-muted";

    private static string MutedMarker => Path.Combine(ProfileService.Root, MutedMarkerName);

    /// Остался ли звук игры заглушённым (признак снимается, только когда звук реально вернули).
    public static bool WasLeftMuted => File.Exists(MutedMarker);

    /// <summary>Заглушить или вернуть все сессии процесса pid. Возвращает, нашлась ли хоть одна.
    /// Ошибки Core Audio уходят вызывающему.</summary>
    public static bool Set(bool mute, int pid)
    {
        if (pid == 0) return false; // игры нет; сессия с id 0 — системные звуки
        using var enumerator = new MMDeviceEnumerator();
        if (!enumerator.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var device) || device == null)
            return false;
        using (device)
        {
            var manager = device.AudioSessionManager;
            manager.RefreshSessions();
            using var sessions = manager.Sessions;
            bool found = false;
            for (int i = 0; i < sessions.Count; i++)
            {
                using var session = sessions[i];
                if (session.GetProcessID != (uint)pid) continue;
                // Признак пишется до заглушения: падение между ними не оставит игру без звука незаметно.
                if (mute && !found) Mark(true);
                found = true;
                session.SimpleAudioVolume.Mute = mute;
            }
            if (found && !mute) Mark(false);
            return found;
        }
    }

    private static void Mark(bool muted)
    {
        try
        {
            if (muted)
            {
                Directory.CreateDirectory(ProfileService.Root);
                // Empty file, because only its existence is read.
                File.WriteAllText(MutedMarker, "");
            }
            else if (File.Exists(MutedMarker))
                File.Delete(MutedMarker);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Флажок не критичен.
        }
    }
}
