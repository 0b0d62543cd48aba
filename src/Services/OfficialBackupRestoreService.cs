/*
 * Lists the game's own world save backups and restores one into its world folder. Every path is
 * derived from the server folder reported by the server service. RestoreAsync runs in a fixed
 * order: it refuses while the server runs, validates the chosen folder, resolves the target world,
 * zips that world into the safety folder, and only then copies the backup over it. Because the zip
 * is written before any world file is touched, the state before the restore stays in the archive
 * if the copy fails partway.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using DralaTra.Models;

namespace DralaTra.Services;

public sealed class OfficialBackupRestoreService
{
	private readonly PalworldServerService _serverService;

	public OfficialBackupRestoreService(PalworldServerService serverService)
	{
		_serverService = serverService;
	}

	/// <summary>
	/// Recomputed on every access, so it follows any change in the server folder.
	/// </summary>
	public string SavedFolderPath => Path.Combine(_serverService.GetServerFolderPath(), "Pal", "Saved");

	public string SaveGamesFolderPath => Path.Combine(SavedFolderPath, "SaveGames");

	/// <summary>
	/// Sits beside the "0" world root rather than inside it, so safety archives never show up in
	/// FindOfficialBackups.
	/// </summary>
	public string SafetyBackupFolderPath => Path.Combine(SaveGamesFolderPath, "_T2PalWorldSafetyBackups");

	public IReadOnlyList<OfficialBackupArchive> FindOfficialBackups()
	{
		var worldRootFolderPath = Path.Combine(SaveGamesFolderPath, "0");
		if (!Directory.Exists(worldRootFolderPath))
		{
			return [];
		}

		// Each subfolder of "0" is treated as a world. Backups from all worlds are merged and
		// sorted newest first.
		return Directory.EnumerateDirectories(worldRootFolderPath)
			.SelectMany(FindWorldBackups)
			.OrderByDescending(archive => archive.LastWriteTime)
			.ToList();
	}

	/// <summary>
	/// Cancellation is observed only before the safety zip and between copy steps; the zip itself
	/// runs to completion.
	/// </summary>
	public async Task<BackupRestoreResult> RestoreAsync(string backupFolderPath, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();

		if (_serverService.IsServerRunning())
		{
			throw new InvalidOperationException("서버 실행 중에는 복구할 수 없습니다. 서버를 먼저 중지해주세요.");
		}

		if (!Directory.Exists(backupFolderPath))
		{
			throw new DirectoryNotFoundException("선택한 백업 폴더를 찾을 수 없습니다: " + backupFolderPath);
		}

		if (!ContainsWorldSaveFiles(backupFolderPath))
		{
			throw new InvalidOperationException("선택한 백업 폴더에서 월드 저장 파일을 찾을 수 없습니다.");
		}

		// The target is resolved first so that the safety zip covers exactly the folder about to
		// be overwritten.
		var worldFolderPath = FindWorldFolderForBackup(backupFolderPath);
		var safetyBackupPath = CreateSafetyBackup(worldFolderPath);
		await ReplaceWorldPayloadAsync(backupFolderPath, worldFolderPath, cancellationToken);

		return new BackupRestoreResult
		{
			RestoredFrom = backupFolderPath,
			SafetyBackupPath = safetyBackupPath,
			WorldFolderPath = worldFolderPath,
		};
	}

	public string? TryFindCurrentWorldFolderPath()
	{
		try
		{
			return FindCurrentWorldFolderPath();
		}
		catch
		{
			return null;
		}
	}

	private IEnumerable<OfficialBackupArchive> FindWorldBackups(string worldFolderPath)
	{
		// Trimming the trailing separator keeps GetFileName from returning an empty world id.
		var worldId = Path.GetFileName(worldFolderPath.TrimEnd(Path.DirectorySeparatorChar));
		var worldBackupFolderPath = Path.Combine(worldFolderPath, "backup", "world");

		if (!Directory.Exists(worldBackupFolderPath))
		{
			return [];
		}

		// Only folders with save markers are listed. Each entry's size walks its whole tree, and
		// that happens when the caller's ToList enumerates it.
		return Directory.EnumerateDirectories(worldBackupFolderPath)
			.Where(ContainsWorldSaveFiles)
			.Select(path => new DirectoryInfo(path))
			.Select(directory => new OfficialBackupArchive
			{
				FilePath = directory.FullName,
				WorldId = worldId,
				LastWriteTime = directory.LastWriteTime,
				Length = GetDirectorySize(directory.FullName),
				IsDirectory = true,
			});
	}

	/// <summary>
	/// Expects the layout &lt;world&gt;/backup/world/&lt;backup&gt;. For example,
	/// .../0/ABC/backup/world/X maps to .../0/ABC. Any other location falls back to the most
	/// recently written current world.
	/// </summary>
	private string FindWorldFolderForBackup(string backupFolderPath)
	{
		var backupFolder = new DirectoryInfo(backupFolderPath);
		var levelFolder = backupFolder.Parent;
		var backupRootFolder = levelFolder?.Parent;
		var worldFolder = backupRootFolder?.Parent;

		if (levelFolder is not null
			&& backupRootFolder is not null
			&& worldFolder is not null
			&& levelFolder.Name.Equals("world", StringComparison.OrdinalIgnoreCase)
			&& backupRootFolder.Name.Equals("backup", StringComparison.OrdinalIgnoreCase)
			&& Directory.Exists(worldFolder.FullName))
		{
			return worldFolder.FullName;
		}

		return FindCurrentWorldFolderPath();
	}

	/// <summary>
	/// Folders named "backup" and folders without save markers are skipped. The newest by last
	/// write time wins, and the method throws when none qualify; TryFindCurrentWorldFolderPath
	/// turns that into null.
	/// </summary>
	private string FindCurrentWorldFolderPath()
	{
		var worldRootFolderPath = Path.Combine(SaveGamesFolderPath, "0");
		if (!Directory.Exists(worldRootFolderPath))
		{
			throw new DirectoryNotFoundException("월드 저장 루트 폴더를 찾을 수 없습니다: " + worldRootFolderPath);
		}

		var worldFolders = Directory.EnumerateDirectories(worldRootFolderPath)
			.Where(path => !Path.GetFileName(path).Equals("backup", StringComparison.OrdinalIgnoreCase))
			.Where(ContainsWorldSaveFiles)
			.Select(path => new DirectoryInfo(path))
			.OrderByDescending(directory => directory.LastWriteTime)
			.ToList();

		if (worldFolders.Count == 0)
		{
			throw new DirectoryNotFoundException("월드 저장 폴더를 찾을 수 없습니다: " + worldRootFolderPath);
		}

		return worldFolders[0].FullName;
	}

	private string CreateSafetyBackup(string worldFolderPath)
	{
		Directory.CreateDirectory(SafetyBackupFolderPath);

		var worldId = Path.GetFileName(worldFolderPath.TrimEnd(Path.DirectorySeparatorChar));
		// The timestamp only resolves to the second, so the archive name is unique only per world
		// and second.
		var archivePath = Path.Combine(SafetyBackupFolderPath, $"SafetyBackup_{worldId}_{DateTime.Now:yyyyMMdd_HHmmss}.zip");

		// With includeBaseDirectory set, every entry sits under the world folder's name inside the
		// zip.
		ZipFile.CreateFromDirectory(worldFolderPath, archivePath, CompressionLevel.Optimal, includeBaseDirectory: true);

		return archivePath;
	}

	/// <summary>
	/// Merges rather than mirrors. Each top-level subfolder of the backup replaces its namesake,
	/// top-level files are overwritten, and world files absent from the backup are left in place.
	/// </summary>
	private static async Task ReplaceWorldPayloadAsync(string backupFolderPath, string worldFolderPath, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();

		Directory.CreateDirectory(worldFolderPath);

		foreach (var entryPath in Directory.EnumerateDirectories(backupFolderPath))
		{
			cancellationToken.ThrowIfCancellationRequested();

			var targetPath = Path.Combine(worldFolderPath, Path.GetFileName(entryPath));
			// If the delete fails, copying proceeds over whatever remains, and File.Create
			// truncates each file it rewrites.
			TryDeleteDirectory(targetPath);
			await CopyDirectoryAsync(entryPath, targetPath, cancellationToken);
		}

		foreach (var filePath in Directory.EnumerateFiles(backupFolderPath))
		{
			cancellationToken.ThrowIfCancellationRequested();

			var targetFilePath = Path.Combine(worldFolderPath, Path.GetFileName(filePath));
			File.Copy(filePath, targetFilePath, overwrite: true);
			// File.Copy is synchronous, so yielding lets the awaiting context run between files.
			await Task.Yield();
		}
	}

	internal static async Task CopyDirectoryAsync(string sourceDirectory, string targetDirectory, CancellationToken cancellationToken)
	{
		Directory.CreateDirectory(targetDirectory);

		// Creates the whole folder tree first, so empty subfolders are reproduced too.
		foreach (var directoryPath in Directory.EnumerateDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
		{
			cancellationToken.ThrowIfCancellationRequested();

			var relativePath = Path.GetRelativePath(sourceDirectory, directoryPath);
			Directory.CreateDirectory(Path.Combine(targetDirectory, relativePath));
		}

		foreach (var filePath in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
		{
			cancellationToken.ThrowIfCancellationRequested();

			var relativePath = Path.GetRelativePath(sourceDirectory, filePath);
			var targetFilePath = Path.Combine(targetDirectory, relativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath)!);

			await using var source = File.OpenRead(filePath);
			await using var destination = File.Create(targetFilePath);
			await source.CopyToAsync(destination, cancellationToken);
		}
	}

	private static bool ContainsWorldSaveFiles(string directory)
	{
		if (!Directory.Exists(directory))
		{
			return false;
		}

		// Any one marker is enough, so a folder holding only a Players subfolder qualifies.
		return File.Exists(Path.Combine(directory, "Level.sav"))
			|| File.Exists(Path.Combine(directory, "LevelMeta.sav"))
			|| Directory.Exists(Path.Combine(directory, "Players"));
	}

	/// <summary>
	/// An unreadable tree reports size 0 rather than breaking the backup listing.
	/// </summary>
	private static long GetDirectorySize(string directory)
	{
		try
		{
			return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
				.Sum(file => new FileInfo(file).Length);
		}
		catch
		{
			return 0;
		}
	}

	private static void TryDeleteDirectory(string path)
	{
		try
		{
			if (Directory.Exists(path))
			{
				Directory.Delete(path, recursive: true);
			}
		}
		catch
		{
			// 일부 파일은 Windows에서 잠김 상태일 수 있으므로 원본 파일 복사는 계속 시도합니다.
		}
	}
}
