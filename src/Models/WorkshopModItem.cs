/*
 * One Workshop mod as the mod screen lists it: what its Info.json says, where its copies are, and
 * the state flags that the mod manager works out. The manager copies it with `with` to add state.
 */
namespace DralaTra.Models;

public sealed record WorkshopModItem
{
    public string WorkshopId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string PackageName { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string SourceFolderPath { get; init; } = string.Empty;
    public string ServerCopyPath { get; init; } = string.Empty;
    public string ManagedManifestPath { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;
    /// <summary>
    /// Non-empty when the mod cannot be used as it is; every write on the mod is refused then.
    /// </summary>
    public string ErrorText { get; init; } = string.Empty;
    /// <summary>
    /// Package names (or Workshop ids) of the mods this one needs.
    /// </summary>
    public IReadOnlyList<string> Dependencies { get; init; } = Array.Empty<string>();
    public IReadOnlyList<WorkshopModDeploymentType> DeploymentTypes { get; init; } = Array.Empty<WorkshopModDeploymentType>();
    public bool IsServerCompatible { get; init; }
    public bool IsClientOnly { get; init; }
    public bool HasDuplicatePackageName { get; init; }
    /// <summary>
    /// Set when Info.json names dependencies in a form that cannot be read as package names.
    /// </summary>
    public bool HasUnresolvedDependencies { get; init; }
    public bool IsCopiedToServer { get; init; }
    public bool IsActive { get; init; }
    public bool IsDeployed { get; init; }
    public bool IsUpdateAvailable { get; init; }
    public bool IsRemoteSearchResult { get; init; }
}
