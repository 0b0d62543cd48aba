/*
 * Appends the mod screen's operations and failures to a daily log file, one timestamped line each.
 */
using System.IO;

namespace DralaTra.Services;

public sealed class ModManagerLogService
{
    private readonly object _writeLock = new();

    public ModManagerLogService(string? logFolderPath = null)
    {
        LogFolderPath = logFolderPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DralaTra",
            "Logs");
    }

    public string LogFolderPath { get; }

    public void Info(string message) => Write("INFO", message);

    public void Error(string message) => Write("ERROR", message);

    /// <summary>
    /// A log that cannot be written never fails the operation it describes.
    /// </summary>
    private void Write(string level, string message)
    {
        lock (_writeLock)
        {
            try
            {
                Directory.CreateDirectory(LogFolderPath);
                File.AppendAllText(
                    Path.Combine(LogFolderPath, $"mod-manager-{DateTime.Now:yyyyMMdd}.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
