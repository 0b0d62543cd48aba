/*
 * Describes one world backup found on disk and turns it into a single list line.
 * BackupRestoreResult carries the paths that a restore produced.
 */
using System.IO;

namespace DralaTra.Models;

public sealed class OfficialBackupArchive
{
    public string FilePath { get; init; } = string.Empty;
    public string WorldId { get; init; } = string.Empty;
    public bool IsDirectory { get; init; } = true;
    public DateTime LastWriteTime { get; init; }
    public long Length { get; init; }

    public string FileName => Path.GetFileName(FilePath);

    public string DisplayText =>
        $"{LastWriteTime:yyyy-MM-dd HH:mm:ss}  |  {FormatSize(Length)}  |  {WorldId}  |  {FileName}";

    /// <summary>
    /// Picks the largest binary unit reached and shows at most two decimals: 1,572,864 bytes gives
    /// 1.5 MB, while anything under 1 MB, including zero, is shown in KB.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        const long oneGb = 1024L * 1024L * 1024L;
        const long oneMb = 1024L * 1024L;

        if (bytes >= oneGb)
        {
            return $"{bytes / 1024d / 1024d / 1024d:0.##} GB";
        }

        if (bytes >= oneMb)
        {
            return $"{bytes / 1024d / 1024d:0.##} MB";
        }

        return $"{bytes / 1024d:0.##} KB";
    }

    /// <summary>
    /// Lets list controls show the backup without needing a template.
    /// </summary>
    public override string ToString()
    {
        return DisplayText;
    }
}

public sealed class BackupRestoreResult
{
    public string RestoredFrom { get; init; } = string.Empty;
    public string SafetyBackupPath { get; init; } = string.Empty;
    public string WorldFolderPath { get; init; } = string.Empty;
}
