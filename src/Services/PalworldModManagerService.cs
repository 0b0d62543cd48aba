/*
 * Manages the server-side copies of workshop mods and the mod settings file that lists which of
 * them are active. LoadAsync builds a snapshot from workshop discovery, the settings file and the
 * server folders. Every write operation takes that snapshot and checks its flags, so the snapshot
 * should come from a recent LoadAsync. Each write checks preconditions, takes a backup, then
 * changes files and settings, and restores on failure where it can. Mod operations share one
 * permit that fails fast when busy; ConvertToSelectedManagementAsync waits for the same permit,
 * and EnableClientModsAsync does not take it.
 */
using System.IO;
using DralaTra.Models;

namespace DralaTra.Services;

public sealed class PalworldModManagerService
{
    private readonly PalworldServerService _serverService;
    private readonly PalworldWorkshopDiscoveryService _workshopDiscovery;
    private readonly WorkshopInfoJsonParser _infoParser;
    private readonly PalModSettingsService _palModSettings;
    private readonly PalworldSettingsEditorService _worldSettingsEditor;
    private readonly ModSafetyBackupService _backupService;
    private readonly ModFileDeploymentService _deploymentService;
    private readonly Ue4ssWorkshopInstallerService _ue4ssInstaller;
    private readonly ModManagerLogService _log;
    /// <summary>
    /// One permit shared by every mod operation. IsOperationInProgress reads its CurrentCount.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);

    public PalworldModManagerService(
        PalworldServerService serverService,
        PalworldWorkshopDiscoveryService workshopDiscovery,
        WorkshopInfoJsonParser infoParser,
        PalModSettingsService palModSettings,
        PalworldSettingsEditorService worldSettingsEditor,
        ModSafetyBackupService backupService,
        ModFileDeploymentService deploymentService,
        Ue4ssWorkshopInstallerService ue4ssInstaller,
        ModManagerLogService log)
    {
        _serverService = serverService;
        _workshopDiscovery = workshopDiscovery;
        _infoParser = infoParser;
        _palModSettings = palModSettings;
        _worldSettingsEditor = worldSettingsEditor;
        _backupService = backupService;
        _deploymentService = deploymentService;
        _ue4ssInstaller = ue4ssInstaller;
        _log = log;
    }

    /// <summary>
    /// True only while some caller holds the permit. The value is a momentary reading and can
    /// change right after it is read.
    /// </summary>
    public bool IsOperationInProgress => _operationLock.CurrentCount == 0;

    /// <summary>
    /// A missing settings file is not an error: no packages are active and there is no root
    /// conflict. An IO, access or InvalidOperationException while reading the file gives a partial
    /// snapshot instead. Any other exception propagates.
    /// </summary>
    public async Task<ModManagementSnapshot> LoadAsync(CancellationToken cancellationToken = default)
    {
        var discovery = await _workshopDiscovery.DiscoverAsync(cancellationToken);
        var settingsPath = GetPalModSettingsPath();
        var activePackageNames = Array.Empty<string>();
        var workshopRootSetting = string.Empty;
        var hasSettings = File.Exists(settingsPath);

        if (hasSettings)
        {
            try
            {
                var settings = _palModSettings.Load(settingsPath);
                activePackageNames = _palModSettings.GetActivePackageNames(settings).ToArray();
                // A blank WorkshopRootDir means there is no conflict. Any non-whitespace value
                // sets HasWorkshopRootConflict below, and that flag blocks every write operation.
                workshopRootSetting = _palModSettings.GetWorkshopRootDir(settings) ?? string.Empty;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Mods are returned as raw discovery items, not enriched. ActivePackageNames,
                // HasWorkshopRootConflict and AllowClientMod keep their defaults.
                return new ModManagementSnapshot
                {
                    WorkshopRootPath = discovery.WorkshopRootPath,
                    PalModSettingsPath = settingsPath,
                    Mods = discovery.Mods,
                    Ue4ssStatus = _ue4ssInstaller.GetStatus(discovery.WorkshopRootPath),
                    ErrorText = "PalModSettings.ini를 읽을 수 없습니다: " + ex.Message
                };
            }
        }

        // Case-insensitive, so an entry "MyMod" in the settings marks a discovered "mymod" as
        // active.
        var activeSet = activePackageNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var mods = discovery.Mods.Select(mod => EnrichModState(mod, activeSet)).ToArray();
        var ue4ssStatus = _ue4ssInstaller.GetStatus(discovery.WorkshopRootPath);

        return new ModManagementSnapshot
        {
            WorkshopRootPath = discovery.WorkshopRootPath,
            PalModSettingsPath = settingsPath,
            Mods = mods,
            ActivePackageNames = activePackageNames,
            Ue4ssStatus = ue4ssStatus,
            HasWorkshopRootConflict = !string.IsNullOrWhiteSpace(workshopRootSetting),
            WorkshopRootSetting = workshopRootSetting,
            AllowClientMod = ReadAllowClientMod(),
            LegacyUe4ssFiles = _ue4ssInstaller.FindLegacyInstallationTraces(),
            ErrorText = discovery.ErrorText
        };
    }

    /// <summary>
    /// Apply and Update run the same core. The label only names the backup and shapes the success
    /// message.
    /// </summary>
    public Task<ModOperationResult> ApplyAsync(WorkshopModItem mod, ModManagementSnapshot snapshot, CancellationToken cancellationToken = default)
        => ExecuteLockedAsync("MOD 적용", () => ApplyOrUpdateCoreAsync(mod, snapshot, "MOD 적용", cancellationToken), cancellationToken);

    public Task<ModOperationResult> UpdateAsync(WorkshopModItem mod, ModManagementSnapshot snapshot, CancellationToken cancellationToken = default)
        => ExecuteLockedAsync("MOD 업데이트", () => ApplyOrUpdateCoreAsync(mod, snapshot, "MOD 업데이트", cancellationToken), cancellationToken);

    /// <summary>
    /// Requires an existing server copy and active dependencies. The backup is taken before the
    /// settings are edited. The global enable flag is set each time, so activating one mod also
    /// turns on mod loading.
    /// </summary>
    public Task<ModOperationResult> ActivateAsync(WorkshopModItem mod, ModManagementSnapshot snapshot, CancellationToken cancellationToken = default)
        => ExecuteLockedAsync("MOD 활성화", async () =>
        {
            ValidateWritePreconditions(mod, snapshot, requireServerCopy: true);
            ValidateDependencies(mod, snapshot);
            var settings = LoadRequiredSettings(snapshot.PalModSettingsPath);
            var backupPath = await _backupService.CreateAsync(_serverService, "MOD_Activate", mod.WorkshopId, mod.PackageName, cancellationToken);
            _palModSettings.SetGlobalEnabled(settings, true);
            _palModSettings.AddActivePackage(settings, mod.PackageName);
            await _palModSettings.SaveAsync(settings, true, cancellationToken);
            return ModOperationResult.Success(mod.DisplayName + " MOD를 활성화했습니다. 서버 재시작 후 적용됩니다.", true, backupPath);
        }, cancellationToken);

    /// <summary>
    /// Checks no dependencies, so a mod other active mods rely on can still be deactivated. Files
    /// stay in place, and the global enable flag is left untouched.
    /// </summary>
    public Task<ModOperationResult> DeactivateAsync(WorkshopModItem mod, ModManagementSnapshot snapshot, CancellationToken cancellationToken = default)
        => ExecuteLockedAsync("MOD 비활성화", async () =>
        {
            ValidateWritePreconditions(mod, snapshot, requireServerCopy: true);
            var settings = LoadRequiredSettings(snapshot.PalModSettingsPath);
            var backupPath = await _backupService.CreateAsync(_serverService, "MOD_Deactivate", mod.WorkshopId, mod.PackageName, cancellationToken);
            _palModSettings.RemoveActivePackage(settings, mod.PackageName);
            await _palModSettings.SaveAsync(settings, true, cancellationToken);
            return ModOperationResult.Success(mod.DisplayName + " MOD를 비활성화했습니다. 서버 재시작 후 적용됩니다.", true, backupPath);
        }, cancellationToken);

    /// <summary>
    /// The folder is first renamed to a unique sibling rather than deleted. If the settings save
    /// then fails, it can be moved back. Deletion happens only after the save succeeds.
    /// </summary>
    public Task<ModOperationResult> RemoveAsync(WorkshopModItem mod, ModManagementSnapshot snapshot, CancellationToken cancellationToken = default)
        => ExecuteLockedAsync("MOD 제거", async () =>
        {
            ValidateWritePreconditions(mod, snapshot, requireServerCopy: true);
            var settings = LoadRequiredSettings(snapshot.PalModSettingsPath);
            var backupPath = await _backupService.CreateAsync(_serverService, "MOD_Remove", mod.WorkshopId, mod.PackageName, cancellationToken);
            var target = GetServerWorkshopPath(mod.WorkshopId);
            // The containment check runs before any directory is moved.
            ModFileDeploymentService.EnsurePathInsideRoot(target, _serverService.GetServerFolderPath());
            // The "N" format gives 32 hex digits without hyphens. Repeated removals of the same id
            // therefore never collide on the renamed path.
            var removedPath = target + ".t2-removed-" + Guid.NewGuid().ToString("N");
            if (Directory.Exists(target))
            {
                Directory.Move(target, removedPath);
            }
            try
            {
                _palModSettings.RemoveActivePackage(settings, mod.PackageName);
                await _palModSettings.SaveAsync(settings, true, cancellationToken);
                // The settings are already saved by this point, so only the renamed folder is left
                // to clear.
                ModFileDeploymentService.TryDeleteDirectory(removedPath);
            }
            catch
            {
                // Moves back only if the renamed folder exists and nothing has reappeared at the
                // target, because Directory.Move fails when the destination exists. If the target
                // was absent to begin with, nothing was renamed and nothing is restored.
                if (Directory.Exists(removedPath) && !Directory.Exists(target))
                {
                    Directory.Move(removedPath, target);
                }
                throw;
            }
            return ModOperationResult.Success(mod.DisplayName + " MOD 서버 복사본을 제거했습니다. Steam Workshop 원본은 유지됩니다.", true, backupPath);
        }, cancellationToken);

    /// <summary>
    /// Unlike ExecuteLockedAsync, this waits for a running operation to finish instead of failing.
    /// It writes only a success line to the log.
    /// </summary>
    public async Task ConvertToSelectedManagementAsync(string settingsPath, CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken);
        try
        {
            EnsureServerStopped();
            var settings = _palModSettings.Load(settingsPath);
            _palModSettings.RemoveWorkshopRootDirWithBackup(settings);
            await _palModSettings.SaveAsync(settings, true, cancellationToken);
            _log.Info("WorkshopRootDir 설정을 주석 처리하고 T2 선택 관리 모드로 전환했습니다.");
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Takes no operation permit. Its only guard is the server-running check.
    /// </summary>
    public async Task EnableClientModsAsync(CancellationToken cancellationToken = default)
    {
        EnsureServerStopped();
        var settingsPath = _serverService.GetSettingsFilePath();
        var document = await _worldSettingsEditor.LoadAsync(settingsPath, cancellationToken);
        document.Set("bAllowClientMod", "True");
        await _worldSettingsEditor.SaveAsync(settingsPath, document, cancellationToken);
        _log.Info("bAllowClientMod=True 설정을 적용했습니다.");
    }

    /// <summary>
    /// For a server folder S this yields S/Mods/PalModSettings.ini.
    /// </summary>
    public string GetPalModSettingsPath()
        => Path.Combine(_serverService.GetServerFolderPath(), "Mods", "PalModSettings.ini");

    /// <summary>
    /// requireServerCopy is false because this call creates or overwrites the server copy.
    /// </summary>
    private async Task<ModOperationResult> ApplyOrUpdateCoreAsync(WorkshopModItem mod, ModManagementSnapshot snapshot, string operation, CancellationToken cancellationToken)
    {
        ValidateWritePreconditions(mod, snapshot, requireServerCopy: false);
        ValidateDependencies(mod, snapshot);
        var settings = LoadRequiredSettings(snapshot.PalModSettingsPath);
        // The label becomes the backup tag with spaces turned into underscores, for example "MOD
        // 적용" becomes "MOD_적용".
        var backupPath = await _backupService.CreateAsync(_serverService, operation.Replace(' ', '_'), mod.WorkshopId, mod.PackageName, cancellationToken);
        var target = GetServerWorkshopPath(mod.WorkshopId);
        try
        {
            // The server folder is passed as the root that bounds the target. The lambda is handed
            // a directory and decides whether its contents are accepted.
            await _deploymentService.ReplaceDirectoryAsync(
                mod.SourceFolderPath,
                target,
                _serverService.GetServerFolderPath(),
                staging =>
                {
                    var info = _infoParser.Parse(mod.WorkshopId, staging);
                    // Rejects a copy that is not server-compatible or whose package name differs,
                    // ignoring case, from the snapshot's. One example is a workshop item whose
                    // package name changed after LoadAsync.
                    return info.IsServerCompatible && info.PackageName.Equals(mod.PackageName, StringComparison.OrdinalIgnoreCase);
                },
                cancellationToken);
            // Reloaded after the files are replaced instead of reusing the instance from the
            // precondition load.
            settings = _palModSettings.Load(snapshot.PalModSettingsPath);
            _palModSettings.SetGlobalEnabled(settings, true);
            _palModSettings.AddActivePackage(settings, mod.PackageName);
            await _palModSettings.SaveAsync(settings, true, cancellationToken);
        }
        catch
        {
            // Any failure, including a failed settings save or a cancellation, puts the workshop
            // copy back from the backup. The settings file is not restored here.
            await RestoreWorkshopCopyAsync(target, backupPath, mod, CancellationToken.None);
            throw;
        }
        return ModOperationResult.Success(mod.DisplayName + " " + operation + "이 완료되었습니다. 서버 재시작 후 적용됩니다.", true, backupPath);
    }

    /// <summary>
    /// Mods without a package name come back unchanged, since activation and manifests are keyed by
    /// that name.
    /// </summary>
    private WorkshopModItem EnrichModState(WorkshopModItem mod, IReadOnlySet<string> activePackages)
    {
        if (string.IsNullOrWhiteSpace(mod.PackageName))
        {
            return mod;
        }
        var serverPath = GetServerWorkshopPath(mod.WorkshopId);
        // A server copy counts only when its Info.json exists. An empty or partial folder does
        // not.
        var isCopied = File.Exists(Path.Combine(serverPath, "Info.json"));
        var serverMod = isCopied ? _infoParser.Parse(mod.WorkshopId, serverPath) : null;
        var isActive = activePackages.Contains(mod.PackageName);
        // Deployment is detected by S/Mods/ManagedMods/<PackageName>/InstallManifest.json.
        var managedManifestPath = Path.Combine(_serverService.GetServerFolderPath(), "Mods", "ManagedMods", mod.PackageName, "InstallManifest.json");
        var isDeployed = File.Exists(managedManifestPath);
        // Any difference counts, with no ordering. For example, "1.2" against "1.10" is flagged,
        // and so is a server copy that is newer.
        var isUpdateAvailable = isCopied
            && serverMod is not null
            && !string.Equals(mod.Version, serverMod.Version, StringComparison.OrdinalIgnoreCase);
        // Precedence: update, then active and deployed, then active, then copied. For example, a
        // copied, active and deployed mod with equal versions gets the deployed status. The same
        // mod with differing versions shows the update status instead.
        var status = isUpdateAvailable ? "업데이트 가능" : isActive && isDeployed ? "적용됨 / 배포 확인" : isActive ? "활성화됨 / 서버 재시작 필요" : isCopied ? "서버 복사됨 / 비활성" : mod.StatusText;
        var error = mod.ErrorText;
        // Setting ErrorText here makes ValidateWritePreconditions refuse every write on this mod
        // until the copies agree.
        if (isCopied && serverMod is not null && !serverMod.PackageName.Equals(mod.PackageName, StringComparison.OrdinalIgnoreCase))
        {
            error = "Workshop 원본과 서버 복사본의 PackageName이 일치하지 않습니다.";
        }
        return mod with
        {
            IsCopiedToServer = isCopied,
            IsActive = isActive,
            IsDeployed = isDeployed,
            IsUpdateAvailable = isUpdateAvailable,
            ServerCopyPath = serverPath,
            ManagedManifestPath = managedManifestPath,
            StatusText = status,
            ErrorText = error
        };
    }

    /// <summary>
    /// Checks run in order, and the first failure is the one thrown. The checks use the snapshot,
    /// except the server state and install checks, which are read live.
    /// </summary>
    private void ValidateWritePreconditions(WorkshopModItem mod, ModManagementSnapshot snapshot, bool requireServerCopy)
    {
        EnsureServerStopped();
        if (!_serverService.IsServerInstalled())
        {
            throw new InvalidOperationException("Palworld Dedicated Server를 먼저 설치해주세요.");
        }
        if (snapshot.HasWorkshopRootConflict)
        {
            throw new InvalidOperationException("WorkshopRootDir 충돌을 먼저 해결해주세요.");
        }
        if (!snapshot.Ue4ssStatus.CanApplyMods)
        {
            throw new InvalidOperationException("UE4SS가 정상 배포된 후 MOD 작업을 진행할 수 있습니다.");
        }
        if (!mod.IsServerCompatible || mod.HasDuplicatePackageName || !string.IsNullOrWhiteSpace(mod.ErrorText))
        {
            // The thrown message is the mod's ErrorText when set; otherwise it is the fixed
            // client-only text.
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(mod.ErrorText) ? "해당 모드는 클라이언트 전용으로 서버에서 사용할 수 없습니다." : mod.ErrorText);
        }
        if (requireServerCopy && !mod.IsCopiedToServer)
        {
            throw new InvalidOperationException("서버에 복사된 MOD가 아닙니다.");
        }
    }

    /// <summary>
    /// Each dependency entry is matched against the snapshot's mods by package name or workshop id,
    /// ignoring case, and the first match wins. Missing dependencies are reported before inactive
    /// ones.
    /// </summary>
    private static void ValidateDependencies(WorkshopModItem mod, ModManagementSnapshot snapshot)
    {
        if (mod.HasUnresolvedDependencies)
        {
            throw new InvalidOperationException("MOD 의존성 구조를 자동으로 해석할 수 없습니다. Workshop 설명을 확인해주세요.");
        }

        var missing = new List<string>();
        var inactive = new List<string>();
        foreach (var dependency in mod.Dependencies)
        {
            var dependencyMod = snapshot.Mods.FirstOrDefault(item =>
                item.PackageName.Equals(dependency, StringComparison.OrdinalIgnoreCase)
                || item.WorkshopId.Equals(dependency, StringComparison.OrdinalIgnoreCase));
            // A match with a blank package name counts as missing, because activation is tracked
            // by package name.
            if (dependencyMod is null || string.IsNullOrWhiteSpace(dependencyMod.PackageName))
            {
                missing.Add(dependency);
            }
            else if (!snapshot.ActivePackageNames.Contains(dependencyMod.PackageName, StringComparer.OrdinalIgnoreCase))
            {
                inactive.Add(dependencyMod.PackageName);
            }
        }
        if (missing.Count > 0)
        {
            throw new InvalidOperationException("설치 여부를 확인할 수 없는 의존 MOD가 있습니다: " + string.Join(", ", missing));
        }
        if (inactive.Count > 0)
        {
            // Deduplicated because an id entry and a name entry can resolve to the same mod. For
            // example, ["123", "LibA"] both pointing at an inactive LibA list it once.
            throw new InvalidOperationException("먼저 활성화해야 하는 의존 MOD가 있습니다: " + string.Join(", ", inactive.Distinct(StringComparer.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Re-reads the file at write time. A WorkshopRootDir set after the snapshot was taken is still
    /// refused.
    /// </summary>
    private PalModSettingsDocument LoadRequiredSettings(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("PalModSettings.ini가 없습니다. 서버를 한 번 실행하거나 최소 설정 파일 생성을 확인해주세요.", path);
        }
        var settings = _palModSettings.Load(path);
        if (!string.IsNullOrWhiteSpace(_palModSettings.GetWorkshopRootDir(settings)))
        {
            throw new InvalidOperationException("WorkshopRootDir 직접 경로 모드가 설정되어 있습니다.");
        }
        return settings;
    }

    /// <summary>
    /// Every failure maps to false: a missing file, a read error, or an absent key through the
    /// default.
    /// </summary>
    private bool ReadAllowClientMod()
    {
        try
        {
            var settingsPath = _serverService.GetSettingsFilePath();
            if (!File.Exists(settingsPath))
            {
                return false;
            }
            return PalworldSettingsEditorService.GetBool(_worldSettingsEditor.Load(settingsPath), "bAllowClientMod", false);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the state only at the moment of the call.
    /// </summary>
    private void EnsureServerStopped()
    {
        if (_serverService.IsServerRunning())
        {
            throw new InvalidOperationException("게임서버 실행 중에는 MOD 파일을 변경할 수 없습니다.");
        }
    }

    /// <summary>
    /// Workshop id "123" maps to S/Mods/Workshop/123.
    /// </summary>
    private string GetServerWorkshopPath(string workshopId)
        => Path.Combine(_serverService.GetServerFolderPath(), "Mods", "Workshop", workshopId);

    /// <summary>
    /// The backup holds Workshop/&lt;id&gt; only if a server copy existed before the operation. In
    /// that case it is put back, and the staged copy is accepted only if it contains Info.json.
    /// Otherwise the new copy is deleted, returning to the state before the apply.
    /// </summary>
    private async Task RestoreWorkshopCopyAsync(string target, string backupPath, WorkshopModItem mod, CancellationToken cancellationToken)
    {
        var backupCopy = Path.Combine(backupPath, "Workshop", mod.WorkshopId);
        if (Directory.Exists(backupCopy))
        {
            await _deploymentService.ReplaceDirectoryAsync(
                backupCopy,
                target,
                _serverService.GetServerFolderPath(),
                staging => File.Exists(Path.Combine(staging, "Info.json")),
                cancellationToken);
        }
        else
        {
            ModFileDeploymentService.TryDeleteDirectory(target);
        }
    }

    /// <summary>
    /// WaitAsync(0) returns false at once when the permit is held, so a second request fails
    /// instead of queuing. An already-cancelled token throws instead.
    /// </summary>
    private async Task<ModOperationResult> ExecuteLockedAsync(string operationName, Func<Task<ModOperationResult>> operation, CancellationToken cancellationToken)
    {
        if (!await _operationLock.WaitAsync(0, cancellationToken))
        {
            throw new InvalidOperationException("다른 MOD 작업이 진행 중입니다.");
        }
        // The try starts only after the permit is acquired. The busy path at the throw above
        // therefore never releases a permit it does not hold.
        try
        {
            var result = await operation();
            _log.Info(operationName + " 완료: " + result.Message);
            return result;
        }
        catch (Exception ex)
        {
            _log.Error(operationName + " 실패: " + ex.Message);
            // The failure is logged, then rethrown with its original stack.
            throw;
        }
        finally
        {
            _operationLock.Release();
        }
    }
}
