using System;
using System.IO;

namespace TorroVo;

/// <summary>
/// AppConfig.LogFile'a zaman damgalı satır ekler. Yazılamasa da başlatıcı durmaz.
/// </summary>
public static class Logger
{
    private static readonly object Gate = new();

    public static void Init()
    {
        try { Directory.CreateDirectory(AppConfig.InstallDir); } catch { /* günlük olmadan da çalışır */ }
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    /// <summary>
    /// Appending the exception writes its ToString output, stack trace included.
    /// </summary>
    public static void Error(string message, Exception? ex = null) => Write("ERROR", ex is null ? message : message + ": " + ex);

    private static void Write(string level, string message)
    {
        try
        {
            // The lock keeps concurrent callers from interleaving lines, and any IO failure is
            // swallowed so logging can never stop the launcher.
            lock (Gate)
                File.AppendAllText(AppConfig.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
        }
        catch { /* günlük yazılamasa da sorun değil */ }
    }
}
