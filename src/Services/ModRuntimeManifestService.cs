/*
 * Reads mod-runtime-manifest.json, shipped beside the program, which names the UE4SS loader's
 * Workshop item.
 */
using System.IO;
using System.Text.Json;
using DralaTra.Models;

namespace DralaTra.Services;

public sealed class ModRuntimeManifestService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _manifestPath;

    public ModRuntimeManifestService(string? manifestPath = null)
    {
        _manifestPath = manifestPath ?? Path.Combine(AppContext.BaseDirectory, "mod-runtime-manifest.json");
    }

    /// <summary>
    /// A missing file gives the defaults: package UE4SS and no Workshop id.
    /// </summary>
    public ModRuntimeManifest Load()
    {
        return File.Exists(_manifestPath)
            ? JsonSerializer.Deserialize<ModRuntimeManifest>(File.ReadAllText(_manifestPath), JsonOptions) ?? new ModRuntimeManifest()
            : new ModRuntimeManifest();
    }
}
