namespace Uncharted.Launcher;

/// <summary>The launcher's log file: every start step and fault, one line each.</summary>
public static class Log
{
    private static readonly object gate = new();

    /// <summary>Set by the start before the window is made; nothing is written until then.</summary>
    public static string? FilePath { get; set; }

    public static void Write(string text)
    {
        // Callers write from any thread and from inside catch blocks, so this locks and never throws.
        try
        {
            if (FilePath is not { } file) return;
            lock (gate) File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
        }
        catch { }
    }
}
