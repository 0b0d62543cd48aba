/*
 * Tracks the UE4SS mod loader, which the server takes from the Workshop like any other mod: the
 * loader item is found in the Workshop root, copied into the server's Mods/Workshop folder, listed
 * as active in PalModSettings.ini, and deployed by the server at its next start. GetStatus reports
 * how far along that path the loader is; InstallOrRepairAsync takes it to the end.
 */
using System.IO;
using DralaTra.Models;

namespace DralaTra.Services;

/// <summary>
/// Status is worked out from disk and settings on each call; the class keeps no state of its own
/// besides the services it uses.
/// </summary>
public sealed class Ue4ssWorkshopInstallerService
{
    private readonly PalworldServerService _serverService;
    private readonly WorkshopInfoJsonParser _parser;
    private readonly PalModSettingsService _palModSettings;
    private readonly ModFileDeploymentService _deploymentService;
    private readonly ModRuntimeManifestService _manifestService;

    public Ue4ssWorkshopInstallerService(
        PalworldServerService serverService,
        WorkshopInfoJsonParser parser,
        PalModSettingsService palModSettings,
        ModFileDeploymentService deploymentService,
        ModRuntimeManifestService manifestService)
    {
        _serverService = serverService;
        _parser = parser;
        _palModSettings = palModSettings;
        _deploymentService = deploymentService;
        _manifestService = manifestService;
    }

    /// <summary>
    /// GetStatus and InstallOrRepairAsync both use this path, so the activation they write and
    /// check is the same file.
    /// </summary>
    public string GetPalModSettingsPath() => Path.Combine(_serverService.GetServerFolderPath(), "Mods", "PalModSettings.ini");

    /// <summary>
    /// Files of the old layout, where UE4SS was copied by hand next to the server binary.
    /// </summary>
    public IReadOnlyList<string> FindLegacyInstallationTraces()
    {
        var binaries = Path.Combine(_serverService.GetServerFolderPath(), "Pal", "Binaries", "Win64");
        // Only these three files in Pal/Binaries/Win64 are looked for; the result is empty when
        // none exists, and GetStatus does not use it.
        return new[] { "UE4SS.dll", "UE4SS-settings.ini", "xinput1_3.dll" }
            .Select(name => Path.Combine(binaries, name))
            .Where(File.Exists)
            .ToArray();
    }

    /// <summary>
    /// The first state that holds wins, in the order the checks are written.
    /// </summary>
    public Ue4ssStatus GetStatus(string workshopRootPath)
    {
        var serverFolder = _serverService.GetServerFolderPath();
        if (!_serverService.IsServerInstalled())
        {
            return new Ue4ssStatus { State = Ue4ssInstallState.ServerNotInstalled, Message = "Palworld Dedicated Server를 먼저 설치해주세요." };
        }

        // A blank or missing Workshop root also returns null here and so reports WorkshopNotFound.
        var item = FindUe4ssItem(workshopRootPath);
        if (item is null)
        {
            return new Ue4ssStatus { State = Ue4ssInstallState.WorkshopNotFound, Message = "Workshop에서 UE4SS 항목을 찾지 못했습니다. UE4SS를 먼저 구독해주세요." };
        }

        var serverWorkshopPath = Path.Combine(serverFolder, "Mods", "Workshop", item.WorkshopId);
        // The ManagedMods manifest appears only once the server has deployed the package; its
        // absence is what later means a restart is still needed.
        var managedManifestPath = Path.Combine(serverFolder, "Mods", "ManagedMods", item.PackageName, "InstallManifest.json");
        // Only WorkshopDownloaded, ServerCopyReady, UpdateAvailable and Broken allow installing
        // from the status, and only RestartRequired sets RequiresRestart.
        Ue4ssStatus Status(Ue4ssInstallState state, string message) => new()
        {
            WorkshopId = item.WorkshopId,
            PackageName = item.PackageName,
            Version = item.Version,
            SourcePath = item.SourceFolderPath,
            ServerWorkshopPath = serverWorkshopPath,
            ManagedManifestPath = managedManifestPath,
            NativeInstallPath = Path.Combine(serverFolder, "Pal", "Binaries", "Win64", "ue4ss"),
            State = state,
            CanInstallToServer = state is Ue4ssInstallState.WorkshopDownloaded or Ue4ssInstallState.ServerCopyReady
                or Ue4ssInstallState.UpdateAvailable or Ue4ssInstallState.Broken,
            RequiresRestart = state == Ue4ssInstallState.RestartRequired,
            Message = message
        };

        if (!string.IsNullOrWhiteSpace(item.ErrorText) || string.IsNullOrWhiteSpace(item.PackageName))
        {
            return Status(Ue4ssInstallState.InvalidPackage, "UE4SS 패키지 정보를 읽을 수 없습니다. " + item.ErrorText);
        }

        if (!item.IsServerCompatible)
        {
            return Status(Ue4ssInstallState.Incompatible, "이 UE4SS 항목은 서버용이 아닙니다.");
        }

        var serverInfoPath = Path.Combine(serverWorkshopPath, "Info.json");
        // A server copy folder without Info.json is Broken; this must come before the
        // folder-missing check, which would otherwise never see it.
        if (Directory.Exists(serverWorkshopPath) && !File.Exists(serverInfoPath))
        {
            return Status(Ue4ssInstallState.Broken, "서버의 UE4SS 복사본이 손상되었습니다. 다시 설치해주세요.");
        }

        if (!Directory.Exists(serverWorkshopPath))
        {
            return Status(Ue4ssInstallState.WorkshopDownloaded, "UE4SS가 다운로드되었습니다. 서버에 설치해주세요.");
        }

        // Any difference counts, older or newer: server copy 1.2 against Workshop 1.3 gives
        // UpdateAvailable, while "1.3" and "1.3" in another letter case match.
        if (!string.Equals(_parser.Parse(item.WorkshopId, serverWorkshopPath).Version, item.Version, StringComparison.OrdinalIgnoreCase))
        {
            return Status(Ue4ssInstallState.UpdateAvailable, "새 UE4SS 버전이 있습니다. 서버에 다시 설치해주세요.");
        }

        var settingsPath = GetPalModSettingsPath();
        // A missing ini leaves settings null, which the next check treats as not activated.
        var settings = File.Exists(settingsPath) ? _palModSettings.Load(settingsPath) : null;
        if (settings is null || !_palModSettings.GetActivePackageNames(settings).Contains(item.PackageName, StringComparer.OrdinalIgnoreCase))
        {
            return Status(Ue4ssInstallState.ServerCopyReady, "UE4SS가 서버에 복사되었지만 활성화되지 않았습니다. 설치를 완료해주세요.");
        }

        if (!File.Exists(managedManifestPath))
        {
            return Status(Ue4ssInstallState.RestartRequired, "UE4SS 설치가 준비되었습니다. 서버를 시작하면 배포됩니다.");
        }

        // The flag must parse as true: "True" or "true" reach Ready, while "1", a missing key or
        // "False" give ReadyNeedsApply.
        if (!bool.TryParse(PalModSettingsService.FindValue(settings, "bGlobalEnableMod"), out var globalEnabled) || !globalEnabled)
        {
            return Status(Ue4ssInstallState.ReadyNeedsApply, "UE4SS가 배포되었습니다. 다음 MOD 적용 시 MOD 사용이 켜집니다.");
        }

        return Status(Ue4ssInstallState.Ready, "UE4SS가 정상적으로 배포되었습니다.");
    }

    public async Task<ModOperationResult> InstallOrRepairAsync(string workshopRootPath)
    {
        // A running server is refused before any status is read or file touched.
        if (_serverService.IsServerRunning())
        {
            throw new InvalidOperationException("게임서버 실행 중에는 UE4SS를 설치할 수 없습니다.");
        }

        var status = GetStatus(workshopRootPath);
        // Only these four states stop the install; every other state, Ready included, goes on to
        // copy and activate again.
        if (status.State is Ue4ssInstallState.ServerNotInstalled or Ue4ssInstallState.WorkshopNotFound
            or Ue4ssInstallState.InvalidPackage or Ue4ssInstallState.Incompatible)
        {
            throw new InvalidOperationException(status.Message);
        }

        // The check accepts a staged copy only when its parsed package name equals the one found
        // in the Workshop.
        await _deploymentService.ReplaceDirectoryAsync(
            status.SourcePath,
            status.ServerWorkshopPath,
            _serverService.GetServerFolderPath(),
            staging => _parser.Parse(status.WorkshopId, staging).PackageName.Equals(status.PackageName, StringComparison.OrdinalIgnoreCase));

        var settingsPath = GetPalModSettingsPath();
        if (!File.Exists(settingsPath))
        {
            // A minimal file is created first so Load always has something to read.
            await _palModSettings.CreateMinimalAsync(settingsPath);
        }

        var settings = _palModSettings.Load(settingsPath);
        // These two settings are exactly what GetStatus checks, so afterwards it reports
        // RestartRequired until the ManagedMods manifest exists, then Ready.
        _palModSettings.SetGlobalEnabled(settings, true);
        _palModSettings.AddActivePackage(settings, status.PackageName);
        await _palModSettings.SaveAsync(settings, true);
        return ModOperationResult.Success("UE4SS를 서버에 설치했습니다. 서버를 시작하면 배포됩니다.", requiresRestart: true);
    }

    /// <summary>
    /// The manifest's Workshop id names the item when it is known; otherwise the item whose
    /// package name is the manifest's, or whose install rule is UE4SS.
    /// </summary>
    private WorkshopModItem? FindUe4ssItem(string workshopRootPath)
    {
        if (string.IsNullOrWhiteSpace(workshopRootPath) || !Directory.Exists(workshopRootPath))
        {
            return null;
        }

        var manifest = _manifestService.Load().Ue4ss;
        // When the manifest names a Workshop id whose folder exists, that folder is parsed
        // directly, even without an Info.json; its problems then surface as InvalidPackage.
        if (!string.IsNullOrWhiteSpace(manifest.WorkshopId) && Directory.Exists(Path.Combine(workshopRootPath, manifest.WorkshopId)))
        {
            return _parser.Parse(manifest.WorkshopId, Path.Combine(workshopRootPath, manifest.WorkshopId));
        }

        // Otherwise folders are scanned in case-insensitive name order, so the same item wins each
        // time when several would match.
        return Directory.EnumerateDirectories(workshopRootPath)
            .Where(folder => File.Exists(Path.Combine(folder, "Info.json")))
            .OrderBy(folder => folder, StringComparer.OrdinalIgnoreCase)
            .Select(folder => _parser.Parse(Path.GetFileName(folder), folder))
            .FirstOrDefault(item => item.PackageName.Equals(manifest.PackageName, StringComparison.OrdinalIgnoreCase)
                                    || item.DeploymentTypes.Contains(WorkshopModDeploymentType.Ue4ss));
    }
}
