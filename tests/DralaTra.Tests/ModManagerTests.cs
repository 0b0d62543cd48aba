/*
 * Tests the Workshop mod pipeline end to end on temporary folders. ModSetup installs a server and
 * writes six Workshop items. PalworldModManagerService is tested for listing, applying with
 * dependency checks, deactivating, removing, updating and converting a WorkshopRootDir setup.
 * Ue4ssWorkshopInstallerService is walked through each of its install states. Further tests cover
 * WorkshopInfoJsonParser error texts, Workshop search and thumbnail caching over a routed
 * HttpMessageHandler, and the diagnostics text and error log. Most tests reload the snapshot after
 * each change, because the manager works from the snapshot it is given.
 */
using System.Net;
using DralaTra.Models;
using DralaTra.Services;

namespace DralaTra.Tests;

public sealed class ModManagerTests
{
    [Fact]
    public async Task LoadListsTheWorkshopModsWithTheirStates()
    {
        using var mods = await ModSetup.CreateAsync();

        var snapshot = await mods.Manager.LoadAsync();

        Assert.Equal(mods.WorkshopRoot, snapshot.WorkshopRootPath);
        Assert.Equal(Ue4ssInstallState.WorkshopDownloaded, snapshot.Ue4ssStatus.State);
        Assert.True(snapshot.Ue4ssStatus.CanInstallToServer);
        Assert.False(snapshot.HasWorkshopRootConflict);
        var byId = snapshot.Mods.ToDictionary(mod => mod.WorkshopId);
        // All six items are found, including the UE4SS item and both duplicates.
        Assert.Equal(new[] { "1001", "2001", "2002", "2003", "2004", "2005" }, byId.Keys.Order());
        Assert.True(byId["2001"].IsServerCompatible);
        Assert.Equal(new[] { "LibB" }, byId["2001"].Dependencies);
        Assert.True(byId["2003"].IsClientOnly);
        // "Dup" and "dup" are flagged as duplicates of each other, so package names are compared
        // ignoring case.
        Assert.True(byId["2004"].HasDuplicatePackageName && byId["2005"].HasDuplicatePackageName);
        Assert.False(byId["2001"].HasDuplicatePackageName);
        // Each mod's server copy is expected under Mods/Workshop/<workshop id> in the server
        // folder.
        Assert.Equal(Path.Combine(mods.Setup.Server.GetServerFolderPath(), "Mods", "Workshop", "2001"), byId["2001"].ServerCopyPath);
    }

    [Fact]
    public async Task Ue4ssIsInstalledThenDeployedByTheServerAndNeedsApplyWhileModsAreOff()
    {
        using var mods = await ModSetup.CreateAsync();
        var installer = mods.Ue4ssInstaller;
        await installer.InstallOrRepairAsync(mods.WorkshopRoot);
        // Installing copies UE4SS, but its state stays RestartRequired until the server has run
        // and deployed it.
        Assert.Equal(Ue4ssInstallState.RestartRequired, installer.GetStatus(mods.WorkshopRoot).State);

        await mods.Setup.Server.StartAsync();
        // Installing again while the server runs is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallOrRepairAsync(mods.WorkshopRoot));
        var manifest = installer.GetStatus(mods.WorkshopRoot).ManagedManifestPath;
        // The manifest is written once the server has deployed the files, so the test waits for it
        // before stopping.
        await ServerSetup.WaitUntilAsync(() => File.Exists(manifest));
        await mods.Setup.Server.StopAsync();
        Assert.Equal(Ue4ssInstallState.Ready, installer.GetStatus(mods.WorkshopRoot).State);

        var settings = mods.PalModSettings.Load(installer.GetPalModSettingsPath());
        mods.PalModSettings.SetGlobalEnabled(settings, false);
        await mods.PalModSettings.SaveAsync(settings, false);
        // With global mod enabling switched off and saved, a deployed UE4SS reports that settings
        // still need applying.
        Assert.Equal(Ue4ssInstallState.ReadyNeedsApply, installer.GetStatus(mods.WorkshopRoot).State);

        // Each following step changes one thing on top of the previous one. Here the Workshop copy
        // moves to 3.1 while the server holds 3.0, which gives UpdateAvailable.
        File.WriteAllText(Path.Combine(mods.WorkshopRoot, "1001", "Info.json"), ModSetup.Info("UE4SS", "3.1", ue4ss: true));
        Assert.Equal(Ue4ssInstallState.UpdateAvailable, installer.GetStatus(mods.WorkshopRoot).State);
        // Deleting Info.json from the server's copy marks the installation Broken.
        File.Delete(Path.Combine(installer.GetStatus(mods.WorkshopRoot).ServerWorkshopPath, "Info.json"));
        Assert.Equal(Ue4ssInstallState.Broken, installer.GetStatus(mods.WorkshopRoot).State);
        // A Workshop UE4SS item not marked IsServer is reported as Incompatible.
        File.WriteAllText(Path.Combine(mods.WorkshopRoot, "1001", "Info.json"), ModSetup.Info("UE4SS", "3.1", ue4ss: true, server: false));
        Assert.Equal(Ue4ssInstallState.Incompatible, installer.GetStatus(mods.WorkshopRoot).State);
        // An Info.json with a UE4SS rule but no PackageName makes the package invalid.
        File.WriteAllText(Path.Combine(mods.WorkshopRoot, "1001", "Info.json"), "{\"InstallRule\":[{\"Type\":\"UE4SS\"}]}");
        Assert.Equal(Ue4ssInstallState.InvalidPackage, installer.GetStatus(mods.WorkshopRoot).State);
        Directory.Delete(Path.Combine(mods.WorkshopRoot, "1001"), recursive: true);
        Assert.Equal(Ue4ssInstallState.WorkshopNotFound, installer.GetStatus(mods.WorkshopRoot).State);
        // An installer whose install path holds no server reports ServerNotInstalled for any
        // Workshop root.
        Assert.Equal(Ue4ssInstallState.ServerNotInstalled, new ModSetup.Empty().Installer.GetStatus(mods.WorkshopRoot).State);
    }

    [Fact]
    public async Task ApplyCopiesTheModActivatesItAndLeavesABackupOnlyOnceItsDependencyIsActive()
    {
        using var mods = await ModSetup.CreateAsync();
        await mods.Ue4ssInstaller.InstallOrRepairAsync(mods.WorkshopRoot);
        var snapshot = await mods.Manager.LoadAsync();
        var modA = snapshot.Mods.Single(mod => mod.WorkshopId == "2001");

        // ModA depends on LibB, which is not active yet, so applying ModA is refused and the
        // message names LibB.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => mods.Manager.ApplyAsync(modA, snapshot));
        Assert.Equal("먼저 활성화해야 하는 의존 MOD가 있습니다: LibB", refused.Message);

        await mods.Manager.ApplyAsync(snapshot.Mods.Single(mod => mod.WorkshopId == "2002"), snapshot);
        // The snapshot is reloaded after LibB is applied; the old snapshot would still show LibB
        // inactive and refuse ModA again.
        snapshot = await mods.Manager.LoadAsync();
        var result = await mods.Manager.ApplyAsync(snapshot.Mods.Single(mod => mod.WorkshopId == "2001"), snapshot);

        var serverFolder = mods.Setup.Server.GetServerFolderPath();
        Assert.True(result.IsSuccess);
        // The payload written by AddItem is copied unchanged into the server's Mods/Workshop/2001
        // folder.
        Assert.Equal("payload-ModA", File.ReadAllText(Path.Combine(serverFolder, "Mods", "Workshop", "2001", "Scripts", "main.lua")));
        var settings = mods.PalModSettings.Load(mods.Manager.GetPalModSettingsPath());
        // The active packages list in order UE4SS, LibB, ModA, matching the order in which they
        // were activated.
        Assert.Equal(new[] { "UE4SS", "LibB", "ModA" }, mods.PalModSettings.GetActivePackageNames(settings));
        Assert.Contains("bGlobalEnableMod=true", settings.Lines);
        // Applying leaves two backups: a copy of PalModSettings.ini in the result's backup folder,
        // and a timestamped .bak file beside the original.
        Assert.True(File.Exists(Path.Combine(result.BackupPath, "PalModSettings.ini")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(serverFolder, "Mods"), "PalModSettings.ini.bak.*"));
        var applied = (await mods.Manager.LoadAsync()).Mods.Single(mod => mod.WorkshopId == "2001");
        // The mod is copied and active but not deployed; deployment only happens when the server
        // starts again.
        Assert.True(applied.IsCopiedToServer && applied.IsActive && !applied.IsDeployed);
        Assert.Equal("활성화됨 / 서버 재시작 필요", applied.StatusText);

        // Raising the Workshop version to 1.1 against the copied 1.0 makes the mod show as
        // updatable, and UpdateAsync clears that.
        File.WriteAllText(Path.Combine(mods.WorkshopRoot, "2001", "Info.json"), ModSetup.Info("ModA", "1.1", dependencies: "[\"LibB\"]"));
        snapshot = await mods.Manager.LoadAsync();
        var outdated = snapshot.Mods.Single(mod => mod.WorkshopId == "2001");
        Assert.Equal((true, "업데이트 가능"), (outdated.IsUpdateAvailable, outdated.StatusText));
        await mods.Manager.UpdateAsync(outdated, snapshot);
        Assert.False((await mods.Manager.LoadAsync()).Mods.Single(mod => mod.WorkshopId == "2001").IsUpdateAvailable);
    }

    [Fact]
    public async Task AMissingDependencyAClientOnlyModAndARunningServerAreRefused()
    {
        using var mods = await ModSetup.CreateAsync();
        await mods.Ue4ssInstaller.InstallOrRepairAsync(mods.WorkshopRoot);
        // A dependency that matches no known package is reported as unverifiable rather than as
        // inactive.
        File.WriteAllText(Path.Combine(mods.WorkshopRoot, "2001", "Info.json"), ModSetup.Info("ModA", "1.0", dependencies: "[\"Nowhere\"]"));
        var snapshot = await mods.Manager.LoadAsync();

        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => mods.Manager.ApplyAsync(snapshot.Mods.Single(mod => mod.WorkshopId == "2001"), snapshot));
        Assert.Equal("설치 여부를 확인할 수 없는 의존 MOD가 있습니다: Nowhere", missing.Message);
        var clientOnly = await Assert.ThrowsAsync<InvalidOperationException>(() => mods.Manager.ApplyAsync(snapshot.Mods.Single(mod => mod.WorkshopId == "2003"), snapshot));
        Assert.Contains("클라이언트 전용", clientOnly.Message);

        await mods.Setup.Server.StartAsync();
        // While the server runs, even a mod with no dependencies is refused.
        var running = await Assert.ThrowsAsync<InvalidOperationException>(() => mods.Manager.ApplyAsync(snapshot.Mods.Single(mod => mod.WorkshopId == "2002"), snapshot));
        Assert.Equal("게임서버 실행 중에는 MOD 파일을 변경할 수 없습니다.", running.Message);
    }

    [Fact]
    public async Task DeactivateKeepsTheCopyAndRemoveDeletesIt()
    {
        using var mods = await ModSetup.CreateAsync();
        await mods.Ue4ssInstaller.InstallOrRepairAsync(mods.WorkshopRoot);
        var snapshot = await mods.Manager.LoadAsync();
        await mods.Manager.ApplyAsync(snapshot.Mods.Single(mod => mod.WorkshopId == "2002"), snapshot);
        snapshot = await mods.Manager.LoadAsync();
        var libB = snapshot.Mods.Single(mod => mod.WorkshopId == "2002");

        await mods.Manager.DeactivateAsync(libB, snapshot);
        snapshot = await mods.Manager.LoadAsync();
        libB = snapshot.Mods.Single(mod => mod.WorkshopId == "2002");
        Assert.True(libB.IsCopiedToServer);
        // Deactivating leaves the server copy in place and only drops the mod from the active
        // list.
        Assert.False(libB.IsActive);

        await mods.Manager.ActivateAsync(libB, snapshot);
        snapshot = await mods.Manager.LoadAsync();
        await mods.Manager.RemoveAsync(snapshot.Mods.Single(mod => mod.WorkshopId == "2002"), snapshot);

        snapshot = await mods.Manager.LoadAsync();
        libB = snapshot.Mods.Single(mod => mod.WorkshopId == "2002");
        Assert.False(libB.IsCopiedToServer || libB.IsActive);
        // No folder starting with "2002" remains, so removal leaves no renamed leftover copy
        // behind.
        Assert.Empty(Directory.GetDirectories(Path.Combine(mods.Setup.Server.GetServerFolderPath(), "Mods", "Workshop"), "2002*"));
        // The Workshop source folder is left untouched.
        Assert.True(Directory.Exists(Path.Combine(mods.WorkshopRoot, "2002")));
    }

    [Fact]
    public async Task ConvertingAWorkshopRootDirSetupCommentsTheLineOutAndKeepsABackup()
    {
        using var mods = await ModSetup.CreateAsync();
        var path = mods.Manager.GetPalModSettingsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file has a UTF-8 BOM, CRLF line endings, a comment line and a second section, so the
        // conversion has to keep all of them.
        File.WriteAllText(path, "\uFEFF[PalModSettings]\r\nbGlobalEnableMod=true\r\n; note\r\nWorkshopRootDir=D:\\Steam\\content\r\n[Other]\r\nKey=1\r\n");
        var snapshot = await mods.Manager.LoadAsync();
        Assert.True(snapshot.HasWorkshopRootConflict);
        Assert.Equal("D:\\Steam\\content", snapshot.WorkshopRootSetting);

        await mods.Manager.ConvertToSelectedManagementAsync(snapshot.PalModSettingsPath);

        // Only the WorkshopRootDir line changes: it gains a "# " prefix. The BOM, the CRLFs and
        // the other lines stay byte-for-byte the same.
        Assert.Equal("\uFEFF[PalModSettings]\r\nbGlobalEnableMod=true\r\n; note\r\n# WorkshopRootDir=D:\\Steam\\content\r\n[Other]\r\nKey=1\r\n", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        // Conversion leaves exactly one .bak copy beside the settings file.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "PalModSettings.ini.bak.*"));
        Assert.False((await mods.Manager.LoadAsync()).HasWorkshopRootConflict);

        var document = mods.PalModSettings.Load(path);
        mods.PalModSettings.AddActivePackage(document, "ModA");
        mods.PalModSettings.AddActivePackage(document, "moda");
        // The added line lands at index 4: after the commented-out line, inside [PalModSettings]
        // and before [Other]. The first spelling, "ModA", is kept.
        Assert.Equal("ModA", document.Lines[4].Split('=')[1]);
        // Adding "moda" after "ModA" is treated as a duplicate ignoring case, so only one active
        // package remains.
        Assert.Single(mods.PalModSettings.GetActivePackageNames(document));
    }

    [Fact]
    public void InfoJsonProblemsAreNamedInTheItem()
    {
        using var folder = new TempFolder();
        var parser = new WorkshopInfoJsonParser();
        // Creates an item folder and writes Info.json only when JSON is given, so a null argument
        // tests a missing file.
        string Item(string name, string? json)
        {
            Directory.CreateDirectory(folder.Combine(name));
            if (json is not null)
            {
                File.WriteAllText(folder.Combine(name, "Info.json"), json);
            }

            return folder.Combine(name);
        }

        Assert.Equal("Info.json 파일이 없습니다.", parser.Parse("1", Item("none", null)).ErrorText);
        Assert.StartsWith("Info.json을 읽을 수 없습니다", parser.Parse("2", Item("bad", "{ nope")).ErrorText);
        // The lower-case "modname" key still supplies the display name; the missing PackageName
        // then sets the error.
        var blank = parser.Parse("3", Item("blank", "{\"modname\":\"Blank\",\"IsServer\":true}"));
        Assert.Equal(("Blank", "Info.json에 PackageName이 없습니다."), (blank.DisplayName, blank.ErrorText));
        var odd = parser.Parse("4", Item("odd", "{\"PACKAGENAME\":\"Odd\",\"Dependencies\":\"LibB\",\"InstallRule\":[{\"Type\":\"Lua\"},{\"Type\":\"Shader\"}]}"));
        // With no ModName the name stays the folder name "odd". ErrorText is empty because
        // PackageName is found despite its upper-case key. The string Dependencies value is
        // flagged as unresolved, and the missing IsServer makes the item client-only.
        Assert.Equal(("odd", "", true, true), (odd.DisplayName, odd.ErrorText, odd.HasUnresolvedDependencies, odd.IsClientOnly));
        // Lua parses, and the unknown Shader becomes Unknown.
        Assert.Equal(new[] { WorkshopModDeploymentType.Lua, WorkshopModDeploymentType.Unknown }, odd.DeploymentTypes);
    }

    [Fact]
    public async Task SearchAndThumbnailsComeFromTheServedReplies()
    {
        using var cache = new TempFolder();
        // One handler serves every host: the search page, the details API, and the image
        // downloads, which succeed only for /a.jpg.
        var handler = new ReplyHandler(request => request.RequestUri!.Host switch
        {
            "steamcommunity.com" => new HttpResponseMessage { Content = new StringContent("<a href=\"https://steamcommunity.com/sharedfiles/filedetails/?id=30000002\">b</a><a href=\"https://steamcommunity.com/sharedfiles/filedetails/?id=30000001\">a</a>") },
            "api.steampowered.com" => ReplyHandler.Json("""
                {"response": {"publishedfiledetails": [
                  {"result": 1, "consumer_app_id": 1623730, "publishedfileid": "30000001", "title": "Alpha", "preview_url": "https://images.example/a.jpg", "file_size": "2048", "tags": [{"tag": "Server"}]},
                  {"result": 1, "consumer_app_id": 1623730, "publishedfileid": "30000002", "title": "Beta", "preview_url": "https://images.example/missing.jpg"},
                  {"result": 1, "consumer_app_id": 999, "publishedfileid": "30000003", "title": "Other game"}
                ]}}
                """),
            _ when request.RequestUri.AbsolutePath == "/a.jpg" => new HttpResponseMessage { Content = new ByteArrayContent([1, 2, 3]) },
            _ => new HttpResponseMessage(HttpStatusCode.NotFound)
        });

        var results = await new SteamWorkshopSearchService(new HttpClient(handler)).SearchAsync("alpha");
        // Results follow the order of the links on the search page (30000002 before 30000001). The
        // third details entry, whose consumer_app_id does not match the others, is left out.
        Assert.Equal(new[] { "Beta", "Alpha" }, results.Select(item => item.Title));
        // file_size arrives as the string "2048" and must be parsed into a number.
        Assert.Equal((2048L, "Server"), (results[1].FileSize, results[1].Tags.Single()));

        var thumbnails = new SteamWorkshopThumbnailService(new HttpClient(handler), cache.Path);
        var paths = await thumbnails.GetThumbnailPathsAsync(["30000001", "30000002"]);
        // Beta's image request gets a 404, so only Alpha gets a cached thumbnail.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Assert.Single(paths).Value));

        var offline = new SteamWorkshopThumbnailService(new HttpClient(new ReplyHandler(_ => throw new HttpRequestException("offline"))), cache.Path);
        // With every request failing, the second service returns the paths already in the shared
        // cache folder.
        Assert.Equal(paths, await offline.GetThumbnailPathsAsync(["30000001", "30000002"]));
    }

    [Fact]
    public async Task DiagnosticsAndTheLogDescribeTheState()
    {
        using var mods = await ModSetup.CreateAsync();
        var snapshot = await mods.Manager.LoadAsync();

        var text = new ModDiagnosticsService().Build(snapshot, "마지막 실패");
        Assert.Contains("Workshop 경로: " + mods.WorkshopRoot, text);
        Assert.Contains("UE4SS 상태: WorkshopDownloaded", text);
        Assert.Contains("- 2001 | ModA | 1.0 |", text);
        Assert.Contains("마지막 오류: 마지막 실패", text);

        // Applying this snapshot item throws, and the failure must be written to the mod manager
        // log.
        await Assert.ThrowsAsync<InvalidOperationException>(() => mods.Manager.ApplyAsync(snapshot.Mods[1], snapshot));
        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(mods.Log.LogFolderPath, "mod-manager-*.log")));
        // The pattern is anchored at the start of the log, so the failure must be its first entry,
        // with a timestamp and an [ERROR] tag.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[ERROR\] MOD 적용 실패: UE4SS", log);
    }

    /// <summary>
    /// A server installed through the SteamCMD stand-in and a Workshop root with a UE4SS item,
    /// ModA (needing LibB), LibB, a client-only mod and two mods sharing a package name.
    /// </summary>
    private sealed class ModSetup : IDisposable
    {
        /// <summary>
        /// Separate temporary folders keep the Workshop tree and the logs apart; both are deleted
        /// in Dispose.
        /// </summary>
        private readonly TempFolder _workshop = new();
        private readonly TempFolder _logs = new();

        private ModSetup()
        {
            WorkshopRoot = _workshop.Combine("1623730");
            // Setup and PalModSettings are already usable here, because property initializers run
            // before the constructor body.
            Setup.Settings.PalworldWorkshopRootPath = WorkshopRoot;
            Log = new ModManagerLogService(_logs.Path);
            var parser = new WorkshopInfoJsonParser();
            Ue4ssInstaller = new Ue4ssWorkshopInstallerService(Setup.Server, parser, PalModSettings, new ModFileDeploymentService(), new ModRuntimeManifestService(_workshop.Combine("none.json")));
            Manager = new PalworldModManagerService(
                Setup.Server,
                new PalworldWorkshopDiscoveryService(Setup.Settings, new SteamLibraryDiscoveryService(), parser),
                parser,
                PalModSettings,
                Setup.Editor,
                new ModSafetyBackupService(),
                new ModFileDeploymentService(),
                Ue4ssInstaller,
                Log);
        }

        public ServerSetup Setup { get; } = new();
        public string WorkshopRoot { get; }
        public PalModSettingsService PalModSettings { get; } = new();
        public Ue4ssWorkshopInstallerService Ue4ssInstaller { get; }
        public PalworldModManagerService Manager { get; }
        public ModManagerLogService Log { get; }

        /// <summary>
        /// The server is installed before the items are written, so each test starts from an
        /// installed server with all six items in place.
        /// </summary>
        public static async Task<ModSetup> CreateAsync()
        {
            var mods = new ModSetup();
            await mods.Setup.InstallAsync();
            mods.AddItem("1001", Info("UE4SS", "3.0", ue4ss: true));
            mods.AddItem("2001", Info("ModA", "1.0", dependencies: "[\"LibB\"]"));
            mods.AddItem("2002", Info("LibB", "1.0"));
            mods.AddItem("2003", Info("ClientMod", "1.0", server: false));
            mods.AddItem("2004", Info("Dup", "1.0"));
            mods.AddItem("2005", Info("dup", "2.0"));
            return mods;
        }

        /// <summary>
        /// The $$ raw string treats single braces as literal JSON, and {{ }} marks the
        /// interpolations. The dependencies text is inserted as raw JSON. The ue4ss flag switches
        /// the install rule type between UE4SS and Lua.
        /// </summary>
        public static string Info(string package, string version, bool ue4ss = false, bool server = true, string dependencies = "[]") =>
            $$"""{"ModName": "{{package}} 모드", "PackageName": "{{package}}", "Version": "{{version}}", "IsServer": {{(server ? "true" : "false")}}, "Dependencies": {{dependencies}}, "InstallRule": [{"Type": "{{(ue4ss ? "UE4SS" : "Lua")}}"}]}""";

        public void Dispose()
        {
            // Setup is disposed before the two folders it may have written into.
            Setup.Dispose();
            _workshop.Dispose();
            _logs.Dispose();
        }

        private void AddItem(string id, string info)
        {
            Directory.CreateDirectory(Path.Combine(WorkshopRoot, id, "Scripts"));
            File.WriteAllText(Path.Combine(WorkshopRoot, id, "Info.json"), info);
            // Splitting the Info JSON on quotes puts the PackageName value at index 7: for "ModA"
            // the parts run {, ModName, :, ModA 모드, ",", PackageName, :, ModA. The payload is
            // therefore "payload-ModA".
            File.WriteAllText(Path.Combine(WorkshopRoot, id, "Scripts", "main.lua"), "payload-" + info.Split('"')[7]);
        }

        /// <summary>
        /// An installer whose install folder holds no server.
        /// </summary>
        public sealed class Empty
        {
            public Ue4ssWorkshopInstallerService Installer { get; } = CreateInstaller();

            private static Ue4ssWorkshopInstallerService CreateInstaller()
            {
                // The install path points at a temporary folder where no server is installed.
                var server = new PalworldServerService(new AppSettings { ServerInstallPath = Path.Combine(Path.GetTempPath(), "dralatra-no-server") }, new PalworldSettingsEditorService());
                return new Ue4ssWorkshopInstallerService(server, new WorkshopInfoJsonParser(), new PalModSettingsService(), new ModFileDeploymentService(), new ModRuntimeManifestService());
            }
        }
    }
}
