/*
 * Reads and writes the launcher's settings file as indented JSON and reads appconfig.json beside
 * the program. A save goes to a temporary file that then replaces the old one, so a failed write
 * never leaves half a file. The Discord webhook URL is never written as plain text: it is stored
 * encrypted for the current Windows user under DiscordWebhookUrlProtected.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DralaTra.Models;

namespace DralaTra.Services;

public sealed class LocalSettingsService
{
    private const string ProtectedWebhookKey = "DiscordWebhookUrlProtected";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _settingsFilePath;

    public LocalSettingsService(string? settingsFilePath = null)
    {
        _settingsFilePath = settingsFilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DralaTra",
            "settings.json");
    }

    /// <summary>
    /// A missing or unreadable file gives the defaults; an unreadable file is left on disk as it
    /// is, so nothing is lost until the next save.
    /// </summary>
    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsFilePath))
            {
                return new AppSettings();
            }

            var node = JsonNode.Parse(File.ReadAllText(_settingsFilePath))?.AsObject();
            var settings = node?.Deserialize<AppSettings>(JsonOptions) ?? new AppSettings();
            var protectedUrl = node?[ProtectedWebhookKey]?.GetValue<string>();
            settings.DiscordWebhookUrl = string.IsNullOrEmpty(protectedUrl) ? string.Empty : Unprotect(protectedUrl);
            return settings;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException or CryptographicException)
        {
            return new AppSettings();
        }
    }

    public async Task SaveAsync(AppSettings settings)
    {
        var node = JsonSerializer.SerializeToNode(settings, JsonOptions)!.AsObject();
        node.Remove(nameof(AppSettings.DiscordWebhookUrl));
        // An empty URL stores nothing, so no DPAPI call is made for it.
        if (!string.IsNullOrEmpty(settings.DiscordWebhookUrl))
        {
            node[ProtectedWebhookKey] = Protect(settings.DiscordWebhookUrl);
        }

        var folder = Path.GetDirectoryName(Path.GetFullPath(_settingsFilePath))!;
        Directory.CreateDirectory(folder);
        var tempPath = Path.Combine(folder, $".{Path.GetFileName(_settingsFilePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(tempPath, node.ToJsonString(JsonOptions));
            File.Move(tempPath, _settingsFilePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    /// <summary>
    /// appconfig.json ships beside the program; a missing file gives empty values.
    /// </summary>
    public AppConfiguration LoadConfiguration()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appconfig.json");
        if (!File.Exists(path))
        {
            return new AppConfiguration();
        }

        return JsonSerializer.Deserialize<AppConfiguration>(File.ReadAllText(path), JsonOptions) ?? new AppConfiguration();
    }

#pragma warning disable CA1416 // DPAPI exists on Windows only; the launcher runs there.
    private static string Protect(string value) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    private static string Unprotect(string value) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
#pragma warning restore CA1416
}
