namespace Kerosine.Core;

/// <summary>The client's own log: in memory only, time-stamped, the oldest lines dropped first.</summary>
public static class AppLog
{
    private const int MaxLines = 500;
    private static readonly Queue<string> Lines = new();

    public static void Add(string line)
    {
        lock (Lines)
        {
            Lines.Enqueue($"{DateTime.Now:HH:mm:ss} {line}");
            while (Lines.Count > MaxLines) Lines.Dequeue();
        }
    }

    public static string[] Snapshot() { lock (Lines) return Lines.ToArray(); }

    public static void Clear() { lock (Lines) Lines.Clear(); }
}
