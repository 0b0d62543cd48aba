/*
 * The launcher's own settings, edited by the settings screens and kept in the settings file by
 * LocalSettingsService. Each property starts at the value a first run uses.
 */
namespace DralaTra.Models;

public sealed class AppSettings
{
    /// <summary>
    /// The folder that holds steamcmd.exe and the PalServer folder; by default the launcher's own
    /// folder.
    /// </summary>
    public string ServerInstallPath { get; set; } = AppContext.BaseDirectory;
    public string PalworldWorkshopRootPath { get; set; } = string.Empty;
    public bool CommunityServerEnabled { get; set; }

    public bool AutoRestartOnCrashEnabled { get; set; }
    public int AutoRestartMaxAttempts { get; set; } = 3;
    public int AutoRestartWindowMinutes { get; set; } = 10;
    public int AutoRestartCooldownSeconds { get; set; } = 10;
    public int AutoRestartCheckIntervalSeconds { get; set; } = 30;

    public bool ScheduledRestartEnabled { get; set; }
    public int ScheduledRestartHour { get; set; } = 4;
    public int ScheduledRestartMinute { get; set; }

    public bool AutoUpdateCheckEnabled { get; set; }
    public int AutoUpdateCheckIntervalMinutes { get; set; } = 30;
    public bool AutoUpdateForceUpdateOnDetected { get; set; }
    public bool AutoUpdateBroadcastEnabled { get; set; } = true;
    public int AutoUpdateShutdownDelayMinutes { get; set; } = 5;

    public bool DiscordMonitorEnabled { get; set; }
    public int DiscordMonitorIntervalMinutes { get; set; } = 5;
    /// <summary>
    /// Held in memory as plain text; the settings file only ever holds it encrypted.
    /// </summary>
    public string DiscordWebhookUrl { get; set; } = string.Empty;

    public bool WebUiEnabled { get; set; }
    public string WebUiBindAddress { get; set; } = "0.0.0.0";
    public int WebUiPort { get; set; } = 8080;
    public string WebUiAdminPassword { get; set; } = string.Empty;
}
