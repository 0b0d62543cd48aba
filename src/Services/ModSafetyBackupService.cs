/*
 * Takes a copy of what a mod operation is about to change: the mod settings file, the mod's server
 * copy and its deployed files, as they are at that moment, in a new folder under Mods/T2Backups.
 */
using System.IO;

namespace DralaTra.Services;

public sealed class ModSafetyBackupService
{
    /// <summary>
    /// Returns the new folder; parts that do not exist yet are simply not in it.
    /// </summary>
    public async Task<string> CreateAsync(
        PalworldServerService server,
        string tag,
        string workshopId,
        string packageName,
        CancellationToken cancellationToken = default)
    {
        var modsFolder = Path.Combine(server.GetServerFolderPath(), "Mods");
        var backupPath = Path.Combine(modsFolder, "T2Backups", $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{tag}_{workshopId}");
        Directory.CreateDirectory(backupPath);

        var settingsPath = Path.Combine(modsFolder, "PalModSettings.ini");
        if (File.Exists(settingsPath))
        {
            File.Copy(settingsPath, Path.Combine(backupPath, "PalModSettings.ini"));
        }

        foreach (var part in new[] { Path.Combine("Workshop", workshopId), Path.Combine("ManagedMods", packageName) })
        {
            var source = Path.Combine(modsFolder, part);
            if (!string.IsNullOrWhiteSpace(Path.GetFileName(part)) && Directory.Exists(source))
            {
                await OfficialBackupRestoreService.CopyDirectoryAsync(source, Path.Combine(backupPath, part), cancellationToken);
            }
        }

        return backupPath;
    }
}
