/*
 * Reads a Workshop item's Info.json into a WorkshopModItem: its name, package name, version,
 * description, dependencies, install rules and whether it is made for the dedicated server.
 * Property names are matched ignoring case. A missing file, bad JSON or a blank PackageName is not
 * thrown: the item comes back with a Korean ErrorText naming the problem.
 */
using System.IO;
using System.Text.Json;
using DralaTra.Models;

namespace DralaTra.Services;

/// <summary>
/// Keeps no state between calls; each Parse reads one item folder on its own.
/// </summary>
public sealed class WorkshopInfoJsonParser
{
    public WorkshopModItem Parse(string workshopId, string folderPath)
    {
        // The display name defaults to the folder's last segment. Trailing separators are trimmed
        // first, because Path.GetFileName would otherwise return an empty name, so a path ending
        // in "2001\" gives "2001".
        var item = new WorkshopModItem
        {
            WorkshopId = workshopId,
            DisplayName = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            SourceFolderPath = folderPath
        };
        var infoPath = Path.Combine(folderPath, "Info.json");
        if (!File.Exists(infoPath))
        {
            // Each failure path returns a copy of the partly filled item with only ErrorText set,
            // so callers still see the id, folder and fallback name.
            return item with { ErrorText = "Info.json 파일이 없습니다." };
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(infoPath));
            var root = document.RootElement;
            // A root that is an array or a scalar is rejected before any property lookup, because
            // TryGetProperty can only enumerate objects.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return item with { ErrorText = "Info.json 형식이 올바르지 않습니다." };
            }

            var modName = ReadString(root, "ModName");
            var packageName = ReadString(root, "PackageName");
            // Only a JSON literal true counts. A missing property, "true" as a string, or 1 all
            // give false, which makes the item client-only.
            var isServer = TryGetProperty(root, "IsServer", out var isServerElement) && isServerElement.ValueKind == JsonValueKind.True;
            var (dependencies, unresolved) = ReadDependencies(root);
            item = item with
            {
                DisplayName = string.IsNullOrWhiteSpace(modName) ? item.DisplayName : modName,
                PackageName = packageName,
                Version = ReadString(root, "Version"),
                Description = ReadString(root, "Description"),
                Dependencies = dependencies,
                HasUnresolvedDependencies = unresolved,
                DeploymentTypes = ReadDeploymentTypes(root),
                IsServerCompatible = isServer,
                IsClientOnly = !isServer
            };
            // A blank PackageName still returns every other field that was read, plus the error
            // text.
            return string.IsNullOrWhiteSpace(packageName)
                ? item with { ErrorText = "Info.json에 PackageName이 없습니다." }
                : item;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return item with { ErrorText = "Info.json을 읽을 수 없습니다: " + ex.Message };
        }
    }

    /// <summary>
    /// An absent list means no dependencies; a list that is not an array of strings cannot be
    /// resolved and is reported through the flag.
    /// </summary>
    private static (IReadOnlyList<string> Dependencies, bool Unresolved) ReadDependencies(JsonElement root)
    {
        // A missing or null Dependencies property means the item has no dependencies, and it is
        // not flagged.
        if (!TryGetProperty(root, "Dependencies", out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return (Array.Empty<string>(), false);
        }

        // Anything else that is not a pure string array is flagged. For example, "LibB" as a plain
        // string or ["LibB", 3] both give an empty list with Unresolved set.
        if (element.ValueKind != JsonValueKind.Array || element.EnumerateArray().Any(entry => entry.ValueKind != JsonValueKind.String))
        {
            return (Array.Empty<string>(), true);
        }

        // Entries are trimmed and blanks dropped, so ["LibB", " ", ""] becomes ["LibB"]. Duplicate
        // entries are kept.
        return (element.EnumerateArray()
            .Select(entry => entry.GetString()!.Trim())
            .Where(name => name.Length > 0)
            .ToArray(), false);
    }

    private static IReadOnlyList<WorkshopModDeploymentType> ReadDeploymentTypes(JsonElement root)
    {
        if (!TryGetProperty(root, "InstallRule", out var rules) || rules.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<WorkshopModDeploymentType>();
        }

        // Non-object rules are skipped. Types that do not parse map to Unknown, and Distinct
        // collapses repeats, so the types Lua, Shader and Foo give [Lua, Unknown].
        return rules.EnumerateArray()
            .Where(rule => rule.ValueKind == JsonValueKind.Object)
            .Select(rule => Enum.TryParse<WorkshopModDeploymentType>(ReadString(rule, "Type"), ignoreCase: true, out var type)
                ? type
                : WorkshopModDeploymentType.Unknown)
            .Distinct()
            .ToArray();
    }

    private static string ReadString(JsonElement element, string name)
    {
        // A missing or non-string property reads as an empty string, never null. String values
        // come back trimmed.
        return TryGetProperty(element, name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : string.Empty;
    }

    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        // This is a linear, case-insensitive scan, and the first match in document order wins.
        // Callers pass only object elements, because EnumerateObject fails on any other kind.
        foreach (var property in element.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
