/*
 * The shipped mod-runtime-manifest.json: which Workshop item is the UE4SS mod loader.
 */
namespace DralaTra.Models;

public sealed class ModRuntimeManifest
{
    public Ue4ssRuntimeEntry Ue4ss { get; init; } = new();
}

public sealed class Ue4ssRuntimeEntry
{
    /// <summary>
    /// May be empty; the installer then finds the loader by PackageName or by its UE4SS install
    /// rule.
    /// </summary>
    public string WorkshopId { get; init; } = string.Empty;
    public string PackageName { get; init; } = "UE4SS";
}
