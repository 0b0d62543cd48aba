/*
 * Covers installing and updating the server through SteamCmdService, Workshop downloads, and
 * starting and stopping PalworldServerService. SteamCmdService and PalworldServerService share one
 * AppSettings, so a change to setup.Settings reaches the next start. Environment variables steer
 * the steamcmd.exe under stubs; because they are process-wide, each is reset in finally.
 */
using DralaTra.Models;
using DralaTra.Services;

namespace DralaTra.Tests;

public sealed class ServerAndSteamCmdTests
{
    [Fact]
    public async Task InstallPutsTheServerWhereItIsFoundAndSeedsTheSettingsFile()
    {
        using var setup = new ServerSetup();
        // A fresh folder holds no server yet.
        Assert.Equal(ServerRuntimeState.NotInstalled, setup.Server.State);

        var result = await setup.Server.RunUpdateAsync(() => setup.SteamCmd.InstallOrUpdateServerAsync());

        Assert.True(result.IsSuccess);
        // FindPalServerExe is expected to locate the executable inside the PalServer subfolder of
        // the install path.
        Assert.Equal(setup.Folder.Combine("PalServer", "PalServer.exe"), SteamCmdService.FindPalServerExe(setup.Folder.Path));
        Assert.True(setup.Server.IsServerInstalled());
        Assert.Equal(ServerRuntimeState.Stopped, setup.Server.State);

        // The real server leaves the file empty at first; the defaults are copied over it.
        var settingsPath = Path.Combine(setup.Server.GetServerFolderPath(), "Pal", "Saved", "Config", "WindowsServer", "PalWorldSettings.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        File.WriteAllText(settingsPath, "");
        // Asking for the settings path is what triggers the defaults copy, which the next line
        // checks on the file itself.
        Assert.Equal(settingsPath, setup.Server.GetSettingsFilePath());
        Assert.True(PalworldSettingsEditorService.ContainsOptionSettings(File.ReadAllText(settingsPath)));
        var summary = setup.Server.GetSettingsSummary();
        // The summary reads those copied defaults: server name, public port 8211 and 32 players.
        Assert.Equal("Default Palworld Server", summary.ServerName);
        Assert.Equal(8211, summary.PublicPort);
        Assert.Equal(32, summary.MaxPlayers);
    }

    [Fact]
    public async Task UpdateCheckComparesTheInstalledBuildWithTheLatest()
    {
        using var setup = new ServerSetup();
        try
        {
            // STEAMCMD_STANDIN_BUILDID sets the latest build reported; before install there is no
            // local build, so an update is required.
            Environment.SetEnvironmentVariable("STEAMCMD_STANDIN_BUILDID", "100");
            Assert.True((await setup.SteamCmd.CheckForUpdateAsync()).IsUpdateRequired);
            await setup.InstallAsync();

            var current = await setup.SteamCmd.CheckForUpdateAsync();
            Assert.False(current.IsUpdateRequired);
            // After install, the local build equals the latest one, 100.
            Assert.Equal("100", current.LocalBuildId);

            Environment.SetEnvironmentVariable("STEAMCMD_STANDIN_BUILDID", "101");
            var newer = await setup.SteamCmd.CheckForUpdateAsync();
            // Raising the latest build to 101 gives the record with update required, local 100 and
            // latest 101.
            Assert.Equal(new UpdateCheckResult(true, "100", "101"), newer);
        }
        finally
        {
            Environment.SetEnvironmentVariable("STEAMCMD_STANDIN_BUILDID", null);
        }
    }

    [Fact]
    public async Task WorkshopDownloadLandsWhereTheResultSaysOrExplainsTheFailure()
    {
        using var setup = new ServerSetup();
        using var source = new TempFolder();
        // The source holds item 3001 with its Info.json; item 3002 is absent on purpose for the
        // second download.
        Directory.CreateDirectory(source.Combine("3001"));
        File.WriteAllText(source.Combine("3001", "Info.json"), "{\"PackageName\":\"MyMod\"}");
        try
        {
            Environment.SetEnvironmentVariable("STEAMCMD_STANDIN_WORKSHOP", source.Path);
            var progress = new List<string>();
            // SyncProgress reports on the calling thread, unlike Progress<T>, which posts to a
            // context, so every line is already in the list when the await returns.
            var result = await setup.SteamCmd.DownloadPalworldWorkshopItemAsync("3001", new SteamWorkshopCredentials("user", "pw", ""), new SyncProgress(progress.Add));

            Assert.True(result.IsSuccess, result.ErrorText);
            // The root is expected under steamapps/workshop/content in the install folder, and
            // ItemPath below it holds the copied files.
            Assert.Equal(setup.Folder.Combine("steamapps", "workshop", "content", "1623730"), result.WorkshopRootPath);
            Assert.True(File.Exists(Path.Combine(result.ItemPath, "Info.json")));
            Assert.Contains(progress, line => line.StartsWith("Success. Downloaded item 3001"));

            var missing = await setup.SteamCmd.DownloadPalworldWorkshopItemAsync("3002", new SteamWorkshopCredentials("user", "pw", ""));
            Assert.False(missing.IsSuccess);
            Assert.Contains("Workshop 항목을 찾을 수 없거나", missing.ErrorText);

            // An empty password is expected to produce the login error text, not a missing-item
            // error.
            var badLogin = await setup.SteamCmd.DownloadPalworldWorkshopItemAsync("3001", new SteamWorkshopCredentials("user", "", ""));
            Assert.False(badLogin.IsSuccess);
            Assert.Equal("Steam 계정 또는 비밀번호가 올바르지 않습니다.", badLogin.ErrorText);
        }
        finally
        {
            Environment.SetEnvironmentVariable("STEAMCMD_STANDIN_WORKSHOP", null);
        }
    }

    [Fact]
    public async Task MissingSteamCmdIsReportedInKorean()
    {
        using var folder = new TempFolder();
        // This folder has no steamcmd.exe link, and PATH is pointed at it, so no SteamCMD can be
        // found anywhere.
        var steamCmd = new SteamCmdService(new AppSettings { ServerInstallPath = folder.Path });
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            Environment.SetEnvironmentVariable("PATH", folder.Path);
            // A missing SteamCMD is expected to throw rather than come back as a failed result.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => steamCmd.InstallOrUpdateServerAsync());
            Assert.Contains("SteamCMD를 찾을 수 없습니다", error.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task StartRunsTheServerWithPublicLobbyOnlyWhenAskedAndStopEndsIt()
    {
        using var setup = new ServerSetup();
        // Starting before install is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => setup.Server.StartAsync());
        await setup.InstallAsync();
        var launchLog = Path.Combine(setup.Server.GetServerFolderPath(), "launch.log");
        var states = new List<ServerRuntimeState>();
        // The handler records every state change in order for the check at the end.
        setup.Server.StateChanged += (_, _) => states.Add(setup.Server.State);

        await setup.Server.StartAsync();
        Assert.Equal(ServerRuntimeState.Running, setup.Server.State);
        Assert.True(setup.Server.IsServerRunning());
        // A second start while running is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => setup.Server.StartAsync());
        // Waiting for launch.log makes sure the arguments were recorded before the process is
        // stopped.
        await ServerSetup.WaitUntilAsync(() => File.Exists(launchLog));
        // StopAsync is given a shutdown callback here and none on the second run; both are
        // expected to end the process without marking a crash.
        await setup.Server.StopAsync(() => setup.RestApi.ShutdownAsync(0, "bye"));
        Assert.False(setup.Server.IsServerRunning());
        Assert.False(setup.Server.HasCrashed);

        // With CommunityServerEnabled set, the next launch is expected to add -publiclobby.
        setup.Settings.CommunityServerEnabled = true;
        await setup.Server.StartAsync();
        await ServerSetup.WaitUntilAsync(() => File.ReadAllLines(launchLog).Length == 2);
        await setup.Server.StopAsync();

        // One line per launch: empty for the first, then -publiclobby.
        Assert.Equal(new[] { "", "-publiclobby" }, File.ReadAllLines(launchLog));
        // Only the first start and stop cycle is compared; the second cycle appends more states
        // after these four.
        Assert.Equal(
            new[] { ServerRuntimeState.Starting, ServerRuntimeState.Running, ServerRuntimeState.Stopping, ServerRuntimeState.Stopped },
            states.Take(4));
        Assert.Equal(ServerRuntimeState.Stopped, setup.Server.State);
    }

    [Fact]
    public async Task AnExitThatStopDidNotAskForCountsAsACrash()
    {
        using var setup = new ServerSetup();
        await setup.StartWithRestAsync("[]");

        // The shutdown goes through REST, not StopAsync, so the service did not ask for the exit
        // and is expected to flag it as a crash.
        await setup.RestApi.ShutdownAsync(0, "crash");

        await ServerSetup.WaitUntilAsync(() => setup.Server.State == ServerRuntimeState.Stopped);
        Assert.True(setup.Server.HasCrashed);
    }

    /// <summary>
    /// Passes each report straight to the given action on the calling thread.
    /// </summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
