/*
 * Locates the game's automatic world backups and restores one over the live world. The constructor
 * resolves the server directory once, derives every other path from it, and publishes the launcher
 * backup root to BackupMetadata. FindOfficialBackups lists candidate folders newest first.
 * RestoreAsync copies the chosen folder to staging, validates the copy there, zips the current
 * world, then deletes the world folder and moves the staged copy into its place, so the live world
 * is untouched until the copy passes validation and the zip exists.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using DralaTra.Models;

namespace DralaTra.Services;

public sealed class OfficialBackupRestoreService
{
    private static readonly JsonSerializerOptions BackupJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public string ServerWorkingDirectory { get; }
    public string SavedFolderPath { get; }
    public string SaveGamesFolderPath { get; }
    public string RestoreStagingFolderPath { get; }
    public string SafetyBackupsFolderPath { get; }
    public string OfficialBackupsFolderPath { get; }

    public OfficialBackupRestoreService()
    {
        ServerWorkingDirectory = ResolveServerWorkingDirectory();
        SavedFolderPath = Path.Combine(ServerWorkingDirectory, "AlroMexSavedata", "Backups");
        SaveGamesFolderPath = Path.Combine(ServerWorkingDirectory, "Pal", "Saved", "SaveGames");
        RestoreStagingFolderPath = Path.Combine(ServerWorkingDirectory, "AlroMexSavedata", "RestoreStaging");
        SafetyBackupsFolderPath = Path.Combine(ServerWorkingDirectory, "AlroMexSavedata", "SafetyBackups");
        OfficialBackupsFolderPath = Path.Combine(SaveGamesFolderPath, "0");
        // Shared static state: other code reads this root from BackupMetadata, and each new
        // instance overwrites it.
        BackupMetadata.BackupRootFolderPath = SavedFolderPath;
    }

    public IReadOnlyList<OfficialBackupArchive> FindOfficialBackups()
    {
        if (!Directory.Exists(OfficialBackupsFolderPath))
        {
            return Array.Empty<OfficialBackupArchive>();
        }

        // Only folders named backup directly inside each world folder are considered.
        // CreateOfficialBackupArchive drops any whose parent name is not a GUID, and the rest are
        // sorted newest first by DateTime.
        return Directory.EnumerateDirectories(OfficialBackupsFolderPath)
            .SelectMany(worldDirectory => Directory.EnumerateDirectories(worldDirectory, "backup", SearchOption.TopDirectoryOnly))
            .Select(CreateOfficialBackupArchive)
            .Where(info => info != null)
            .Cast<OfficialBackupArchive>()
            .OrderByDescending(info => info.DateTime)
            .ToArray();
    }

    /// <summary>
    /// All work runs synchronously on the calling thread, and the returned task is already
    /// complete. Cancellation is honoured up to the point where the old world folder is deleted.
    /// </summary>
    public Task<BackupRestoreResult> RestoreAsync(string backupFolderPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(backupFolderPath) || !Directory.Exists(backupFolderPath))
        {
            throw new FileNotFoundException("복구할 공식 백업 폴더를 찾을 수 없습니다.", backupFolderPath);
        }

        var archive = CreateOfficialBackupArchive(backupFolderPath);
        if (archive == null)
        {
            throw new InvalidDataException("선택한 폴더는 공식 world 백업 폴더가 아닙니다.");
        }

        var destinationWorldFolder = Path.Combine(SaveGamesFolderPath, "0", archive.WorldId);
        // Staging names add a GUID, so repeated restores never share a folder. The zip name has
        // only second resolution; if that file already exists, CreateFromDirectory throws before
        // the world is touched.
        var tempFolder = Path.Combine(RestoreStagingFolderPath, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        var safetyZipPath = Path.Combine(SafetyBackupsFolderPath, $"{DateTime.Now:yyyyMMdd-HHmmss}_before-restore-{archive.WorldId}.zip");

        try
        {
            Directory.CreateDirectory(RestoreStagingFolderPath);
            Directory.CreateDirectory(SafetyBackupsFolderPath);
            // For folders listed by FindOfficialBackups, the source lies inside the destination
            // world folder, so it must be copied out before that folder is deleted.
            CopyDirectory(archive.FolderPath, tempFolder, cancellationToken);
            ValidateRestoredWorld(tempFolder);

            if (Directory.Exists(destinationWorldFolder))
            {
                ZipFile.CreateFromDirectory(
                    destinationWorldFolder,
                    safetyZipPath,
                    CompressionLevel.SmallestSize,
                    includeBaseDirectory: false);
            }

            // Last cancellation point; after it the old world is deleted and replaced.
            if (cancellationToken.IsCancellationRequested)
            {
                TryDeleteDirectory(tempFolder);
                cancellationToken.ThrowIfCancellationRequested();
            }

            if (Directory.Exists(destinationWorldFolder))
            {
                Directory.Delete(destinationWorldFolder, recursive: true);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destinationWorldFolder)!);
            MoveDirectory(tempFolder, destinationWorldFolder);
            // When there was no world to zip, the safety-backup field carries a message instead of
            // a path.
            var result = new BackupRestoreResult(
                archive.FilePath,
                File.Exists(safetyZipPath) ? safetyZipPath : "기존 월드 폴더가 없어 safety backup은 만들지 않았습니다.",
                destinationWorldFolder);
            return Task.FromResult(result);
        }
        catch (Exception ex)
        {
            TryDeleteDirectory(tempFolder);
            // Callers can read these two Data entries to report where the zip and the world are;
            // the zip entry is empty when no zip was written.
            ex.Data["SafetyBackupPath"] = File.Exists(safetyZipPath) ? safetyZipPath : "";
            ex.Data["WorldFolderPath"] = destinationWorldFolder;
            throw;
        }
    }

    private static OfficialBackupArchive? CreateOfficialBackupArchive(string folderPath)
    {
        var folder = new DirectoryInfo(folderPath);
        // A folder qualifies when its name matches OfficialBackupFolderName, ignoring case, and
        // its parent's name parses as a GUID; that parent name becomes the world id. Listing does
        // not require Level.sav, and the counts cover only top-level .sav files in Players and
        // Pets.
        if (!string.Equals(folder.Name, BackupMetadata.OfficialBackupFolderName, StringComparison.OrdinalIgnoreCase) ||
            folder.Parent is null || !Guid.TryParse(folder.Parent.Name, out _))
        {
            return null;
        }

        var playerData = new DirectoryInfo(Path.Combine(folderPath, "Players"));
        var petData = new DirectoryInfo(Path.Combine(folderPath, "Pets"));
        var playerFiles = playerData.Exists ? playerData.GetFiles("*.sav", SearchOption.TopDirectoryOnly).Length : 0;
        var petFileCount = petData.Exists ? petData.GetFiles("*.sav", SearchOption.TopDirectoryOnly).Length : 0;
        var levelFile = Path.Combine(folderPath, "Level.sav");
        return new OfficialBackupArchive(
            folder.FullName,
            folder.Name,
            folder.LastWriteTime,
            playerFiles,
            petFileCount,
            File.Exists(levelFile),
            folder.Parent.Name);
    }

    private string ResolveServerWorkingDirectory()
    {
        // Resolution order: PalworldInstallPath from serversettings.json beside the executable,
        // with environment variables expanded. Next comes the executable folder if it holds
        // PalServer.exe, then its parent if that does, and otherwise the executable folder anyway.
        var configuredPath = GetConfiguredServerWorkingDirectory();
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(configuredPath.Trim()));
        }

        var currentExecutableFolder = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (File.Exists(Path.Combine(currentExecutableFolder, "PalServer.exe")))
        {
            return currentExecutableFolder;
        }

        var siblingFolder = Path.GetFullPath(Path.Combine(currentExecutableFolder, ".."));
        if (File.Exists(Path.Combine(siblingFolder, "PalServer.exe")))
        {
            return siblingFolder;
        }

        return currentExecutableFolder;
    }

    private string GetConfiguredServerWorkingDirectory()
    {
        // Any read or parse error yields an empty string, which falls back to detection.
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "serversettings.json");
            if (!File.Exists(path))
            {
                return "";
            }
            using var document = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
            return document.RootElement.TryGetProperty("PalworldInstallPath", out var value)
                && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? ""
                : "";
        }
        catch
        {
            return "";
        }
    }

    private static void CopyDirectory(string source, string destination, CancellationToken cancellationToken)
    {
        // Only files are copied, so empty subfolders are not recreated; existing targets are
        // overwritten, and cancellation is checked once per file.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    private static void MoveDirectory(string source, string destination)
    {
        // Directory.Move throws IOException for cross-volume moves or an existing target; the
        // copy-then-delete fallback covers that case.
        try { Directory.Move(source, destination); }
        catch (IOException)
        {
            CopyDirectory(source, destination, CancellationToken.None);
            Directory.Delete(source, recursive: true);
        }
    }

    private static void ValidateRestoredWorld(string worldFolder)
    {
        // Runs on the staged copy: a world needs Level.sav and at least one .sav file in Players.
        if (!File.Exists(Path.Combine(worldFolder, "Level.sav")))
        {
            throw new InvalidDataException("백업에 Level.sav가 없어 복구 대상으로 사용할 수 없습니다.");
        }
        var players = Path.Combine(worldFolder, "Players");
        if (!Directory.Exists(players) || !Directory.EnumerateFiles(players, "*.sav").Any())
        {
            throw new InvalidDataException("백업에 Players 데이터가 없어 복구 대상으로 사용할 수 없습니다.");
        }
    }

    private static void TryDeleteDirectory(string folder)
    {
        // Errors are swallowed so that cleanup inside a catch block never replaces the original
        // exception.
        try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        catch { }
    }
}
