/*
 * Builds a sorted, de-duplicated list of workshop content folders for one app id.
 * FindWorkshopRoots tries the caller's chosen folder first. It then tries each Steam install found
 * in the registry or under Program Files (x86), and each extra library listed in that install's
 * libraryfolders.vdf. Every candidate passes through AddWorkshopRoot, which keeps it when it is
 * already a content folder or otherwise looks for steamapps/workshop/content/<app id> beneath it.
 * Filesystem, registry and parsing failures are swallowed, so a bad entry only drops that
 * candidate.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DralaTra.Services;

/// <summary>
/// Locates Steam workshop content roots from every common Steam install
/// and additional libraries. It accepts either a parent folder or the exact
/// app-id folder.
/// </summary>
public sealed partial class SteamLibraryDiscoveryService
{
    [GeneratedRegex("\"path\"\\s+\"(?<path>[^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex ModernLibraryPathRegex();

    /// <summary>
    /// Matches the older file form, where a quoted numeric key maps directly to a quoted path; only
    /// paths that start with a drive letter are captured.
    /// </summary>
    [GeneratedRegex(@"""\d+""\s+""(?<path>[A-Za-z]:\\[^""]+)""")]
    private static partial Regex LegacyLibraryPathRegex();

    public IReadOnlyList<string> FindWorkshopRoots(string workshopAppId, string? manuallySelectedRoot = null)
    {
        // The case-insensitive set collapses one folder reached through the manual choice, several
        // registry keys and the library list, including spellings that differ only in case.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddWorkshopRoot(roots, manuallySelectedRoot, workshopAppId);

        foreach (var installPath in FindSteamInstallPaths())
        {
            AddWorkshopRoot(roots, installPath, workshopAppId);
            foreach (var libraryPath in ReadAdditionalLibraryPaths(installPath))
                AddWorkshopRoot(roots, libraryPath, workshopAppId);
        }

        return roots.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Returns true when the folder exists and is either named after the app id or has a child
    /// folder holding Info.json. Unlike AddWorkshopRoot, it never probes a nested steamapps path,
    /// so a bare Steam install folder is rejected.
    /// </summary>
    public bool IsValidWorkshopRoot(string path, string workshopAppId)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return false;

        try
        {
            // Trailing separators are trimmed because GetFileName would otherwise yield no last
            // folder name for a path ending in a separator, and the name check would fail.
            var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            if (string.Equals(Path.GetFileName(normalized), workshopAppId, StringComparison.OrdinalIgnoreCase))
                return true;

            return Directory.EnumerateDirectories(normalized)
                .Any(directory => File.Exists(Path.Combine(directory, "Info.json")));
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or IOException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    private static IEnumerable<string> FindSteamInstallPaths()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (OperatingSystem.IsWindows())
        {
            AddRegistryPath(paths, Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath");
            AddRegistryPath(paths, Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
            AddRegistryPath(paths, Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath");
        }

        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (!string.IsNullOrWhiteSpace(programFilesX86))
            paths.Add(Path.Combine(programFilesX86, "Steam"));

        return paths.Where(Directory.Exists);
    }

    private static void AddRegistryPath(
        ISet<string> paths,
        RegistryKey registryRoot,
        string subKey,
        string valueName)
    {
        try
        {
            using var key = registryRoot.OpenSubKey(subKey);
            if (key?.GetValue(valueName) is string value && !string.IsNullOrWhiteSpace(value))
                paths.Add(value.Replace('/', Path.DirectorySeparatorChar));
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            // A missing or inaccessible Steam key is not fatal. The user can always
            // choose a specific workshop root manually.
        }
    }

    private static IEnumerable<string> ReadAdditionalLibraryPaths(string steamPath)
    {
        var vdfPath = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdfPath))
            return [];

        try
        {
            var text = File.ReadAllText(vdfPath);
            // Both patterns scan the whole file and Distinct removes paths found twice. The file
            // stores backslashes doubled, so each doubled pair is turned back into a single
            // backslash before the path is used.
            return ModernLibraryPathRegex().Matches(text)
                .Concat(LegacyLibraryPathRegex().Matches(text))
                .Select(match => match.Groups["path"].Value.Replace(@"\\", @"\"))
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Adds the candidate itself when it is a content folder, otherwise the nested content folder
    /// if it exists. For example, a library D:\SteamLibrary with app id 123 adds
    /// D:\SteamLibrary\steamapps\workshop\content\123, while a folder named 123 is added as-is.
    /// </summary>
    private static void AddWorkshopRoot(ISet<string> roots, string? candidate, string workshopAppId)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            return;

        try
        {
            // Forward slashes are converted first. GetFullPath then resolves relative input and
            // rejects malformed paths with exceptions that the catch below absorbs.
            var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate.Replace('/', Path.DirectorySeparatorChar)));

            if (Directory.Exists(normalized))
            {
                var directName = Path.GetFileName(normalized);
                if (directName.Equals(workshopAppId, StringComparison.OrdinalIgnoreCase) ||
                    ContainsWorkshopItems(normalized))
                {
                    roots.Add(normalized);
                    // Returning here stops a folder already accepted as content from also being
                    // probed for a nested steamapps path.
                    return;
                }
            }

            var nested = Path.Combine(normalized, "steamapps", "workshop", "content", workshopAppId);
            if (Directory.Exists(nested))
                roots.Add(Path.GetFullPath(nested));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Ignore invalid library entries and continue with the remainder.
        }
    }

    /// <summary>
    /// Checks only one level down and stops at the first child folder that contains Info.json.
    /// </summary>
    private static bool ContainsWorkshopItems(string path)
    {
        try
        {
            return Directory.EnumerateDirectories(path)
                .Any(directory => File.Exists(Path.Combine(directory, "Info.json")));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
