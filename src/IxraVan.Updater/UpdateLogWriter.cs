/*
 * Appends timestamped, levelled lines to a log file and trims older logs that sit beside it. The
 * constructor resolves the full path, creates the folder and opens the file for appending. It then
 * deletes other files that share the prefix. Info and Error both go through Write, and Dispose
 * closes the stream.
 */
namespace IxraVan.PublicUpdater;

internal sealed class UpdateLogWriter : IDisposable
{
    /// <summary>
    /// Opened once in the constructor with AutoFlush on, so each line reaches the file as it is
    /// written; Dispose closes it.
    /// </summary>
    private readonly StreamWriter _writer;

    public UpdateLogWriter(string logPath, string filePrefix = "ixravan-updater", int maxRetainedFiles = 5)
    {
        LogPath = Path.GetFullPath(logPath);
        string? directoryPath = Path.GetDirectoryName(LogPath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        _writer = new StreamWriter(LogPath, append: true, System.Text.Encoding.UTF8)
        {
            AutoFlush = true
        };

        // Cleanup runs after the file is open and excludes it by full path, so the current log is
        // never deleted.
        CleanupOldLogs(directoryPath, filePrefix, LogPath, maxRetainedFiles);
    }

    public string LogPath { get; }

    public void Info(string message)
    {
        Write("INFO", message);
    }

    public void Error(string message)
    {
        Write("ERROR", message);
    }

    public void Dispose()
    {
        _writer.Dispose();
    }

    private void Write(string level, string message)
    {
        // Each line starts with local time to the millisecond and its UTC offset, then the level
        // tag.
        _writer.WriteLine($"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] [{level}] {message}");
    }

    private static void CleanupOldLogs(string? directoryPath, string? filePrefix, string currentLogPath, int maxRetainedFiles)
    {
        // A limit below 1, or a path with no folder part, turns cleanup off entirely.
        if (maxRetainedFiles < 1 || string.IsNullOrWhiteSpace(directoryPath))
        {
            return;
        }

        try
        {
            string safePrefix = string.IsNullOrWhiteSpace(filePrefix) ? "ixravan-updater" : filePrefix;
            DirectoryInfo directory = new(directoryPath);
            // Other matching files are sorted by name, descending and ignoring case. The first
            // maxRetainedFiles - 1 are kept so that, with the current log, the total stays at the
            // limit: with 5, four are kept and the rest are deleted.
            FileInfo[] staleFiles = directory.GetFiles($"{safePrefix}-*.log", SearchOption.TopDirectoryOnly)
                .Where(file => !PathsEqual(file.FullName, currentLogPath))
                .OrderByDescending(file => file.Name, StringComparer.OrdinalIgnoreCase)
                .Skip(Math.Max(0, maxRetainedFiles - 1))
                .ToArray();

            foreach (FileInfo staleFile in staleFiles)
            {
                // Each delete fails on its own, so one locked file does not stop the others from
                // being removed.
                try
                {
                    staleFile.Delete();
                }
                catch
                {
                    // Best effort cleanup only.
                }
            }
        }
        catch
        {
            // Best effort cleanup only.
        }
    }

    private static bool PathsEqual(string? left, string? right)
    {
        // Both sides are made absolute and compared ignoring case, so relative or differently
        // cased spellings of one path match.
        return string.Equals(
            Path.GetFullPath(left ?? string.Empty),
            Path.GetFullPath(right ?? string.Empty),
            StringComparison.OrdinalIgnoreCase);
    }
}
