/*
 * Round-trips AppSettings through LocalSettingsService: values changed and saved to a path in a
 * folder that does not exist yet come back on a fresh Load. A missing file and a file holding
 * invalid JSON both load as defaults, and the broken file is not overwritten.
 */
using DralaTra.Models;
using DralaTra.Services;

namespace DralaTra.Tests;

public sealed class LocalSettingsTests
{
    [Fact]
    public async Task ChangedSettingsSurviveASaveAndLoad()
    {
        using var folder = new TempFolder();
        // The "nested" folder does not exist yet, so SaveAsync must create it.
        var path = folder.Combine("nested", "settings.json");
        var service = new LocalSettingsService(path);
        var settings = service.Load();
        settings.ServerInstallPath = folder.Path;
        settings.CommunityServerEnabled = true;
        settings.AutoRestartMaxAttempts = 7;
        settings.ScheduledRestartHour = 23;
        settings.WebUiPort = 9090;
        settings.WebUiAdminPassword = "pw";

        await service.SaveAsync(settings);
        var loaded = new LocalSettingsService(path).Load();

        Assert.Equal(folder.Path, loaded.ServerInstallPath);
        Assert.True(loaded.CommunityServerEnabled);
        Assert.Equal(7, loaded.AutoRestartMaxAttempts);
        Assert.Equal(23, loaded.ScheduledRestartHour);
        Assert.Equal(9090, loaded.WebUiPort);
        Assert.Equal("pw", loaded.WebUiAdminPassword);
        Assert.Equal(string.Empty, loaded.DiscordWebhookUrl);
        // The webhook URL is never written to the file, and it loads back as empty.
        Assert.DoesNotContain("DiscordWebhookUrl", File.ReadAllText(path));
        // Exactly one file remains in the folder, so a save leaves no temporary or backup file
        // beside the settings.
        Assert.Single(Directory.GetFiles(folder.Combine("nested")));
    }

    [Fact]
    public void AMissingOrUnreadableFileGivesTheDefaults()
    {
        using var folder = new TempFolder();
        var missing = new LocalSettingsService(folder.Combine("settings.json")).Load();
        File.WriteAllText(folder.Combine("broken.json"), "{ not json");
        var broken = new LocalSettingsService(folder.Combine("broken.json")).Load();

        foreach (var settings in new[] { missing, broken })
        {
            // The default install path is the application's base directory.
            Assert.Equal(AppContext.BaseDirectory, settings.ServerInstallPath);
            Assert.Equal(3, settings.AutoRestartMaxAttempts);
            Assert.Equal(30, settings.AutoUpdateCheckIntervalMinutes);
            Assert.True(settings.AutoUpdateBroadcastEnabled);
            Assert.Equal("0.0.0.0", settings.WebUiBindAddress);
            Assert.Equal(8080, settings.WebUiPort);
        }

        // Load on an unreadable file leaves it byte-for-byte unchanged.
        Assert.Equal("{ not json", File.ReadAllText(folder.Combine("broken.json")));
    }
}
