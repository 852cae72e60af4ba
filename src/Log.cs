using System.IO;

namespace Metis;

/// <summary>
/// Appends one timestamped line per call to metis.log in Store.Data; calls from several threads are
/// serialized.
/// </summary>
public static class Log
{
    static readonly object gate = new();
    public static void Info(string message) => Write("INFO", message);
    public static void Error(string message) => Write("ERROR", message);
    static void Write(string level, string message)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Store.Data);
            File.AppendAllText(Path.Combine(Store.Data, "metis.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
        }
    }
}
