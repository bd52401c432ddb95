using DorteRia.Shared;

namespace DorteRia.App;

/// <summary>
/// Appends timestamped lines to a log file in the data directory. Logging is a diagnosis aid, so a
/// failure to write is swallowed rather than allowed to take down the caller.
/// </summary>
public static class CrashLog
{
    private static readonly object Gate = new();

    private static string LogPath => Path.Combine(DorteRiaConstants.DataDirectory, "crash.log");

    public static void Write(string message) => Append(message);

    public static void Write(string message, Exception exception) => Append(message + ": " + exception);

    private static void Append(string text)
    {
        try
        {
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{Environment.ProcessId}] {text}{Environment.NewLine}";
            // The watchdog and the app can write at the same time; the lock covers this process and
            // a failed append from a clash is simply lost.
            lock (Gate)
            {
                Directory.CreateDirectory(DorteRiaConstants.DataDirectory);
                File.AppendAllText(LogPath, line);
            }
        }
        catch
        {
            // Never throws.
        }
    }
}
