/*
 * Drives ServerAutomationService by handing its check methods explicit timestamps rather than the
 * clock, against a server that ServerSetup starts with a REST API reporting no players. Three
 * behaviours are covered: crash recovery with its restart limit, the once-a-day scheduled restart,
 * and detecting, announcing and installing an update. CrashAsync makes the server stop
 * unexpectedly through the REST shutdown call and waits until the server service reports
 * HasCrashed, so each recovery check sees a real crash.
 */
using DralaTra.Models;
using DralaTra.Services;

namespace DralaTra.Tests;

public sealed class AutomationTests
{
    /// <summary>
    /// A fixed base time makes the window, cooldown and schedule checks deterministic; each call
    /// passes an offset from it.
    /// </summary>
    private static readonly DateTime Noon = new(2026, 12, 18, 12, 0, 0);

    [Fact]
    public async Task ACrashIsRestartedButNotPastTheMaximumWithinTheWindow()
    {
        using var setup = new ServerSetup();
        await setup.StartWithRestAsync("[]");
        setup.Settings.AutoRestartOnCrashEnabled = true;
        setup.Settings.AutoRestartMaxAttempts = 2;
        setup.Settings.AutoRestartCooldownSeconds = 0;
        var automation = new ServerAutomationService(setup.Settings, setup.Server, setup.SteamCmd, setup.RestApi);

        await CrashAsync(setup);
        await automation.CheckCrashRecoveryAsync(Noon);
        Assert.Equal(ServerRuntimeState.Running, setup.Server.State);
        // After one recovery the status counts one of the two allowed restarts within the recent
        // window.
        Assert.Equal("감시 중 · 최근 10분 재시작 1/2회", automation.GetWatchdogStatus());

        await CrashAsync(setup);
        // Even with a cooldown of 0, the test expects a check 10 seconds after the first restart
        // to leave the server stopped, and a check at 40 seconds to restart it.
        await automation.CheckCrashRecoveryAsync(Noon.AddSeconds(10));
        Assert.Equal(ServerRuntimeState.Stopped, setup.Server.State);
        await automation.CheckCrashRecoveryAsync(Noon.AddSeconds(40));
        Assert.Equal(ServerRuntimeState.Running, setup.Server.State);

        await CrashAsync(setup);
        await automation.CheckCrashRecoveryAsync(Noon.AddSeconds(80));
        // After the third crash, neither the check at 80 seconds nor the one at 20 minutes brings
        // the server back: once the limit is reached it stays reached.
        await automation.CheckCrashRecoveryAsync(Noon.AddMinutes(20));
        Assert.Equal(ServerRuntimeState.Stopped, setup.Server.State);
        Assert.StartsWith("재시작 한도 도달", automation.GetWatchdogStatus());
    }

    [Fact]
    public async Task TheDailyRestartHappensOnceAtItsTime()
    {
        using var setup = new ServerSetup();
        await setup.StartWithRestAsync("[]");
        setup.Settings.ScheduledRestartEnabled = true;
        var automation = new ServerAutomationService(setup.Settings, setup.Server, setup.SteamCmd, setup.RestApi);
        var launchLog = Path.Combine(setup.Server.GetServerFolderPath(), "launch.log");
        var today = Noon.Date;

        // One line in launch.log means one launch so far. The test expects 03:59 to do nothing and
        // 04:00 to trigger the restart.
        await automation.CheckScheduledRestartAsync(today.AddHours(3).AddMinutes(59));
        Assert.Single(File.ReadAllLines(launchLog));
        await automation.CheckScheduledRestartAsync(today.AddHours(4));
        // The restart completes asynchronously, so the test waits for the second launch line
        // rather than asserting at once.
        await ServerSetup.WaitUntilAsync(() => File.ReadAllLines(launchLog).Length == 2);
        await automation.CheckScheduledRestartAsync(today.AddHours(4).AddMinutes(5));
        // Checks later the same day, at 04:05 and 23:00, must not restart again; the line count
        // stays at two.
        await automation.CheckScheduledRestartAsync(today.AddHours(23));

        Assert.Equal(ServerRuntimeState.Running, setup.Server.State);
        Assert.Equal(2, File.ReadAllLines(launchLog).Length);
        Assert.StartsWith("다음 재시작: ", automation.GetScheduledRestartStatus());
    }

    [Fact]
    public async Task ADetectedUpdateIsAnnouncedInstalledAndTheServerStartedAgain()
    {
        using var setup = new ServerSetup();
        try
        {
            // The build id seen at start is 100, and the change to 101 right after makes the next
            // update check see a newer build.
            Environment.SetEnvironmentVariable("STEAMCMD_STANDIN_BUILDID", "100");
            await setup.StartWithRestAsync("[]");
            Environment.SetEnvironmentVariable("STEAMCMD_STANDIN_BUILDID", "101");
            setup.Settings.AutoUpdateCheckEnabled = true;
            setup.Settings.AutoUpdateForceUpdateOnDetected = true;
            // A shutdown delay of 0 is why the announcement text names 0 minutes.
            setup.Settings.AutoUpdateShutdownDelayMinutes = 0;
            var automation = new ServerAutomationService(setup.Settings, setup.Server, setup.SteamCmd, setup.RestApi);

            await automation.CheckForUpdatesAsync(Noon);

            var serverFolder = setup.Server.GetServerFolderPath();
            Assert.Equal("서버 업데이트가 감지되었습니다. 0분 후 업데이트를 위해 서버가 종료됩니다.", File.ReadAllText(Path.Combine(serverFolder, "announcements.log")).Trim());
            // Once the update is installed, a fresh check must report nothing left to install.
            Assert.False((await setup.SteamCmd.CheckForUpdateAsync()).IsUpdateRequired);
            Assert.Equal(ServerRuntimeState.Running, setup.Server.State);
            await ServerSetup.WaitUntilAsync(() => File.ReadAllLines(Path.Combine(serverFolder, "launch.log")).Length == 2);
            Assert.EndsWith("업데이트 완료: 101", automation.GetAutoUpdateStatus());
        }
        finally
        {
            // Environment variables are process-wide, so the value is cleared even if an assert
            // fails, keeping other tests unaffected.
            Environment.SetEnvironmentVariable("STEAMCMD_STANDIN_BUILDID", null);
        }
    }

    private static async Task CrashAsync(ServerSetup setup)
    {
        // The REST endpoint may not answer yet right after start, so the shutdown call is retried
        // until it stops throwing HttpRequestException.
        await ServerSetup.WaitUntilAsync(async () =>
        {
            try
            {
                await setup.RestApi.ShutdownAsync(0, "crash");
                return true;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        });
        // The shutdown returns before the process is gone, so the test waits for the crash flag
        // before any recovery check.
        await ServerSetup.WaitUntilAsync(() => setup.Server.HasCrashed);
    }
}
