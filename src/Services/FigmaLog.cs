using System.IO;

namespace PrineVio.Services;

/// <summary>
/// Static logger for the Figma sub-app. Writes to AppData\PrineVio\app.log
/// with a 2 MB rotation. No external dependencies.
/// </summary>
public static class FigmaLog
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PrineVio");
    public static readonly string LogPath = Path.Combine(Dir, "app.log");
    public static readonly string PrevLogPath = Path.Combine(Dir, "app.log.1");

    /// <summary>
    /// 2 MB threshold; rotation keeps one previous file, so disk use stays near 4 MB plus one final
    /// write.
    /// </summary>
    private const long RotateAtBytes = 2 * 1024 * 1024;
    private static readonly object _gate = new();

    /// <summary>
    /// Fires on the writing thread after every log write, with the
    /// fully-formatted line (`[timestamp] LEVEL msg`).
    /// </summary>
    public static event Action<string>? LineAdded;

    public static void Info(string msg)  => Write("INFO ", msg);
    public static void Warn(string msg)  => Write("WARN ", msg);
    public static void Error(string msg, Exception? ex = null) => Write("ERROR", msg, ex);

    public static void Scope(string scope, string msg)             => Info($"[{scope}] {msg}");

    private static void Write(string level, string msg, Exception? ex = null)
    {
        string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        string line = ex is null
            ? $"[{ts}] {level} {msg}"
            : $"[{ts}] {level} {msg}\n{ex}";

        try
        {
            // The lock serialises the rotate check and append so two threads cannot both move the
            // file or interleave lines.
            lock (_gate)
            {
                Directory.CreateDirectory(Dir);
                try
                {
                    var fi = new FileInfo(LogPath);
                    // Rotation happens before the write, so the current file may exceed the limit
                    // by one line.
                    if (fi.Exists && fi.Length > RotateAtBytes)
                    {
                        try { if (File.Exists(PrevLogPath)) File.Delete(PrevLogPath); } catch { }
                        // If the move fails, appending continues to the oversized file instead of
                        // losing the line.
                        try { File.Move(LogPath, PrevLogPath); } catch { }
                    }
                }
                catch { }
                File.AppendAllText(LogPath, line + Environment.NewLine, System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never throw — it would shadow the original error.
        }

        // Raised outside the lock and even when the file write failed, so a live view still gets
        // the line; subscriber exceptions are swallowed.
        try { LineAdded?.Invoke(line); } catch { }
    }
}
