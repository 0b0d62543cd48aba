/*
 * Data carriers for workshop mod management: download and discovery results, a snapshot of mod and
 * Ue4ssStatus state, view data for each row of the mod list, and the raw lines of the mod settings
 * file. Results report failure through IsSuccess or ErrorText. The snapshot gathers in one object
 * everything the mod screen needs to build WorkshopModRowViewModel rows.
 */
namespace DralaTra.Models;

public sealed record SteamWorkshopDownloadResult
{
    public bool IsSuccess { get; init; }
    public string WorkshopId { get; init; } = string.Empty;
    public string WorkshopRootPath { get; init; } = string.Empty;
    public string ItemPath { get; init; } = string.Empty;
    public string Output { get; init; } = string.Empty;
    public string ErrorText { get; init; } = string.Empty;
}

public sealed class WorkshopDiscoveryResult
{
    public string WorkshopRootPath { get; init; } = string.Empty;
    public IReadOnlyList<string> DiscoveredWorkshopRoots { get; init; } = Array.Empty<string>();
    public IReadOnlyList<WorkshopModItem> Mods { get; init; } = Array.Empty<WorkshopModItem>();
    public string ErrorText { get; init; } = string.Empty;
}

public sealed class ModManagementSnapshot
{
    public string WorkshopRootPath { get; init; } = string.Empty;
    public string PalModSettingsPath { get; init; } = string.Empty;
    public bool HasWorkshopRootConflict { get; init; }
    public bool AllowClientMod { get; init; }
    public IReadOnlyList<WorkshopModItem> Mods { get; init; } = Array.Empty<WorkshopModItem>();
    public IReadOnlyList<string> ActivePackageNames { get; init; } = Array.Empty<string>();
    public Ue4ssStatus Ue4ssStatus { get; init; } = new();
    public string WorkshopRootSetting { get; init; } = string.Empty;
    public IReadOnlyList<string> LegacyUe4ssFiles { get; init; } = Array.Empty<string>();
    public string ErrorText { get; init; } = string.Empty;
}

public sealed class Ue4ssStatus
{
    public string WorkshopId { get; init; } = string.Empty;
    public string PackageName { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string SourcePath { get; init; } = string.Empty;
    public string ServerWorkshopPath { get; init; } = string.Empty;
    public string ManagedManifestPath { get; init; } = string.Empty;
    public string NativeInstallPath { get; init; } = string.Empty;
    public Ue4ssInstallState State { get; init; }
    public bool CanInstallToServer { get; init; }
    public bool RequiresRestart { get; init; }
    public string Message { get; init; } = string.Empty;

    public bool IsReady => State == Ue4ssInstallState.Ready;
    /// <summary>
    /// Mods may be applied while the loader is Ready, ReadyNeedsApply or RestartRequired; every
    /// other state blocks applying. IsReady is stricter and accepts only Ready.
    /// </summary>
    public bool CanApplyMods => State is Ue4ssInstallState.Ready or Ue4ssInstallState.ReadyNeedsApply or Ue4ssInstallState.RestartRequired;
}

public sealed class ModOperationResult
{
    public bool IsSuccess { get; init; }
    public string Message { get; init; } = string.Empty;
    public bool RequiresRestart { get; init; }
    public string BackupPath { get; init; } = string.Empty;

    /// <summary>
    /// Only success has a factory. A result built with a bare initializer keeps IsSuccess and
    /// RequiresRestart false, whereas here RequiresRestart defaults to true and backupPath defaults
    /// to empty.
    /// </summary>
    public static ModOperationResult Success(string message, bool requiresRestart = true, string backupPath = "")
    {
        return new ModOperationResult
        {
            IsSuccess = true,
            RequiresRestart = requiresRestart,
            Message = message,
            BackupPath = backupPath
        };
    }
}

public sealed class ModManagementUiState
{
    /// <summary>
    /// This is a getter-only collection, so views bound to it keep the same instance, and rows
    /// change by editing its contents rather than by assigning a new collection.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<WorkshopModRowViewModel> Mods { get; } = new();
    public string SearchText { get; set; } = string.Empty;
    /// <summary>
    /// Starts on a fixed label, so any filter comparison has to use exactly the same text.
    /// </summary>
    public string SelectedFilter { get; set; } = "전체";
    public bool IsBusy { get; set; }
}

public sealed class WorkshopModRowViewModel
{
    public required WorkshopModItem Source { get; init; }
    public string ThumbnailPath { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string MetadataText { get; init; } = string.Empty;
    public string DetailText { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;
    /// <summary>
    /// A free-form string that starts as neutral; nothing here limits it to known kinds.
    /// </summary>
    public string StatusKind { get; init; } = "neutral";
    public string PrimaryActionText { get; init; } = string.Empty;
    /// <summary>
    /// Holds the command to run, kept apart from PrimaryActionText, which is only the text the
    /// button shows.
    /// </summary>
    public string PrimaryAction { get; init; } = string.Empty;
    public bool HasError { get; init; }
    public bool IsPrimaryEnabled { get; init; }
    public bool CanRemove { get; init; }
    public bool CanOpenServerFolder { get; init; }
    public bool CanWrite { get; init; }
    public bool IsBusy { get; init; }
    public string LockReason { get; init; } = string.Empty;
}

public sealed class PalModSettingsDocument
{
    public string FilePath { get; init; } = string.Empty;
    /// <summary>
    /// Holds the file as separate lines, while NewLine and HasUtf8Bom keep its separator and
    /// byte-order mark so they can be written back the same way.
    /// </summary>
    public List<string> Lines { get; init; } = new();
    public string NewLine { get; init; } = Environment.NewLine;
    public bool HasUtf8Bom { get; init; }
}
