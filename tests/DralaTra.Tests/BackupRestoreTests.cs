/*
 * Exercises OfficialBackupRestoreService against a save folder laid out on disk: backups are
 * listed newest first, and restoring one first zips the current world as a safety copy and then
 * copies the backup's files over it. A second test checks that restore is refused while the server
 * runs, before any safety folder is created.
 */
using System.IO.Compression;
using DralaTra.Services;

namespace DralaTra.Tests;

public sealed class BackupRestoreTests
{
    [Fact]
    public async Task BackupsAreListedNewestFirstAndRestoredAfterASafetyZip()
    {
        using var setup = new ServerSetup();
        await setup.InstallAsync();
        var service = new OfficialBackupRestoreService(setup.Server);
        // This is the layout the service is expected to search: SaveGames, then the folder "0",
        // then the world id.
        var world = Path.Combine(service.SaveGamesFolderPath, "0", "WORLD1");
        WriteSave(world, "current");
        File.WriteAllText(Path.Combine(world, "Extra.sav"), "kept");
        var older = Path.Combine(world, "backup", "world", "2026.12.01-10.00.00");
        var newer = Path.Combine(world, "backup", "world", "2026.12.02-10.00.00");
        WriteSave(older, "older");
        WriteSave(newer, "newer");
        // A backup folder with no save files is created too; the assert expects it to be left out
        // of the list.
        Directory.CreateDirectory(Path.Combine(world, "backup", "world", "empty"));
        Directory.SetLastWriteTime(older, new DateTime(2026, 12, 1, 10, 0, 0));
        // Times are set explicitly so the order depends on last-write time: the 12-02 folder must
        // come before the 12-01 one.
        Directory.SetLastWriteTime(newer, new DateTime(2026, 12, 2, 10, 0, 0));

        var backups = service.FindOfficialBackups();

        Assert.Equal(new[] { newer, older }, backups.Select(backup => backup.FilePath));
        Assert.Equal("WORLD1", backups[0].WorldId);

        // backups[1] is the older backup, because the list is newest first.
        var result = await service.RestoreAsync(backups[1].FilePath);

        Assert.Equal(world, result.WorldFolderPath);
        Assert.Equal("older", File.ReadAllText(Path.Combine(world, "Level.sav")));
        Assert.Equal("older", File.ReadAllText(Path.Combine(world, "Players", "0001.sav")));
        // A file that exists only in the live world survives, so restore overwrites matching files
        // rather than clearing the folder.
        Assert.Equal("kept", File.ReadAllText(Path.Combine(world, "Extra.sav")));
        using var zip = ZipFile.OpenRead(result.SafetyBackupPath);
        // Entries in the safety zip are prefixed with the world id, and they hold the pre-restore
        // "current" content.
        using var reader = new StreamReader(zip.GetEntry("WORLD1/Level.sav")!.Open());
        Assert.Equal("current", reader.ReadToEnd());
    }

    [Fact]
    public async Task RestoreIsRefusedWhileTheServerRuns()
    {
        using var setup = new ServerSetup();
        await setup.InstallAsync();
        var service = new OfficialBackupRestoreService(setup.Server);
        var backup = Path.Combine(service.SaveGamesFolderPath, "0", "WORLD1", "backup", "world", "b1");
        WriteSave(backup, "backup");
        await setup.Server.StartAsync();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.RestoreAsync(backup));

        Assert.Contains("서버 실행 중에는 복구할 수 없습니다", error.Message);
        // The refusal happens before any safety backup is written, so the folder is never created.
        Assert.False(Directory.Exists(service.SafetyBackupFolderPath));
    }

    private static void WriteSave(string folder, string text)
    {
        Directory.CreateDirectory(Path.Combine(folder, "Players"));
        File.WriteAllText(Path.Combine(folder, "Level.sav"), text);
        File.WriteAllText(Path.Combine(folder, "Players", "0001.sav"), text);
    }
}
