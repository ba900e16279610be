/*
 * Writes timestamped log lines to a new UTF-8 file for each StudioLog instance and passes every
 * line to subscribers of Written.
 */
using System.IO;
using System.Text;

namespace LedMatrixArtNetStudio.Core;
public sealed class StudioLog : IDisposable
{
    private readonly StreamWriter writer;
    private readonly object gate = new();
    public event Action<string>? Written;
    public StudioLog()
    {
        var dir = Path.Combine(ProjectStorage.Root, "Logs");
        Directory.CreateDirectory(dir);
        // Process.Id alone could collide after a quick restart; a fresh identity avoids
        // append-sharing one log with another process (or a concurrent test run).
        writer = new StreamWriter(Path.Combine(dir, $"studio-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}-{Guid.NewGuid():N}.log"), true, new UTF8Encoding(false)) { AutoFlush = true };
    }
    public void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        // The lock keeps lines from concurrent callers whole and keeps Dispose from overlapping a
        // write.
        lock (gate) writer.WriteLine(line);
        // Raised outside the lock on the caller's thread, with exactly the text that was written
        // to the file.
        Written?.Invoke(line);
    }
    public void Dispose() { lock (gate) writer.Dispose(); }
}
