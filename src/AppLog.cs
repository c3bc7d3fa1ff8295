using System.IO;

namespace SoldeRio;

/// <summary>
/// Timestamped lines in SoldeRio.log in the user's local application data folder. Callers include
/// the mixer's timer thread, so writes are serialized; a failed write is dropped.
/// </summary>
internal static class AppLog
{
    private static readonly object _sync = new();

    public static void Write(string category, string message)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldeRio");
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{category}] {message}{Environment.NewLine}";
            lock (_sync)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "SoldeRio.log"), line);
            }
        }
        catch (Exception)
        {
            // Logging must never disturb a call or the audio timer.
        }
    }

    public static void WriteException(string category, Exception exception) =>
        Write(category, exception.ToString());
}
