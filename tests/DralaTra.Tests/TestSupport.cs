/*
 * Shared set-up for the tests: temporary folders, the stand-ins in stubs/, a server installed
 * through the SteamCMD stand-in, free loopback ports and an HttpMessageHandler that serves replies
 * written by the test.
 */
using System.Net;
using System.Net.Sockets;
using DralaTra.Models;
using DralaTra.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DralaTra.Tests;

/// <summary>
/// Gives a unique temporary directory named with the dralatra- prefix. Dispose deletes it
/// recursively and ignores IOException, so files still held open do not fail a test at cleanup.
/// </summary>
internal sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        Path = Directory.CreateTempSubdirectory("dralatra-").FullName;
    }

    public string Path { get; }

    /// <summary>
    /// Puts the folder path first, so Combine("PalServer", "PalServer.exe") points inside this
    /// folder.
    /// </summary>
    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        try
        {
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>
/// An HttpMessageHandler that answers each request with the test's reply function instead of the
/// network.
/// </summary>
internal sealed class ReplyHandler(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The request is recorded before reply runs, so a reply that throws still leaves its
        // request in the list.
        Requests.Add(request);
        return Task.FromResult(reply(request));
    }

    /// <summary>
    /// Builds a UTF-8 application/json response, with status 200 unless another is given.
    /// </summary>
    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
}

/// <summary>
/// An install folder with the SteamCMD stand-in linked in, as the launcher expects steamcmd.exe
/// beside the server.
/// </summary>
internal sealed class ServerSetup : IDisposable
{
    /// <summary>
    /// Folder and Editor are set by their initializers before this body runs, so Folder.Path is
    /// ready here. All three services share this Settings instance and Editor, so changes made by a
    /// test reach all of them.
    /// </summary>
    public ServerSetup()
    {
        Settings = new AppSettings { ServerInstallPath = Folder.Path };
        File.CreateSymbolicLink(Folder.Combine("steamcmd.exe"), System.IO.Path.Combine(StubsPath, "steamcmd.exe"));
        Server = new PalworldServerService(Settings, Editor);
        SteamCmd = new SteamCmdService(Settings);
        RestApi = new PalworldRestApiService(Server, Editor);
    }

    /// <summary>
    /// Found once, on first use; it throws if no stubs folder is found.
    /// </summary>
    public static string StubsPath { get; } = FindStubs();

    public TempFolder Folder { get; } = new();
    public AppSettings Settings { get; }
    public PalworldSettingsEditorService Editor { get; } = new();
    public PalworldServerService Server { get; }
    public SteamCmdService SteamCmd { get; }
    public PalworldRestApiService RestApi { get; }
    /// <summary>
    /// Set only by StartWithRestAsync and left at zero otherwise.
    /// </summary>
    public int RestPort { get; private set; }

    public async Task InstallAsync()
    {
        var result = await SteamCmd.InstallOrUpdateServerAsync();
        // The assertion message carries SteamCMD output and error so that a failed install
        // explains itself.
        Assert.True(result.IsSuccess, result.Output + result.Error);
    }

    /// <summary>
    /// Installs the server, turns its REST API on at a free port, writes its players and starts it,
    /// waiting until the REST API answers.
    /// </summary>
    public async Task StartWithRestAsync(string playersJson, string adminPassword = "secret")
    {
        await InstallAsync();
        RestPort = FreePort();
        var path = Server.GetSettingsFilePath();
        var document = Editor.LoadDocument(path);
        document.Set("RESTAPIEnabled", "True");
        document.Set("RESTAPIPort", RestPort.ToString());
        document.Set("AdminPassword", adminPassword);
        document.Set("ServerName", "Test World");
        Editor.SaveDocument(path, document);
        // The player list is written before the start, so it is in place when the server comes up.
        File.WriteAllText(System.IO.Path.Combine(Server.GetServerFolderPath(), "players.json"), playersJson);
        await Server.StartAsync();
        // Only HttpRequestException means the server is not ready yet; any other exception ends
        // the wait and fails the test.
        await WaitUntilAsync(async () =>
        {
            try
            {
                await RestApi.GetPlayersAsync();
                return true;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        });
    }

    /// <summary>
    /// Builds the players JSON from position: for ("Bob", "steam_2") at index 1 it gives playerId
    /// P1, accountName bob and level 11.
    /// </summary>
    public static string Players(params (string Name, string UserId)[] players) =>
        System.Text.Json.JsonSerializer.Serialize(players.Select((player, index) => new
        {
            name = player.Name,
            accountName = player.Name.ToLowerInvariant(),
            playerId = $"P{index}",
            userId = player.UserId,
            ip = "127.0.0.1",
            ping = 12.5,
            location_x = 0,
            location_y = 0,
            level = 10 + index,
            building_count = 0
        }));

    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port, which is read and then released when
    /// the listener is disposed. Another process may take it before the caller uses it.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Polls every 100 ms and fails the test once the deadline has passed with the condition still
    /// false. The condition always runs at least once.
    /// </summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the condition.");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Wraps a synchronous condition for the polling overload above.
    /// </summary>
    public static Task WaitUntilAsync(Func<bool> condition, int seconds = 15) =>
        WaitUntilAsync(() => Task.FromResult(condition()), seconds);

    public void Dispose()
    {
        // The running server is stopped first so that its process no longer holds files in the
        // folder that is deleted next.
        if (Server.IsServerRunning())
        {
            Server.StopAsync().GetAwaiter().GetResult();
        }

        Folder.Dispose();
    }

    /// <summary>
    /// Walks up from the test binaries' folder to the file-system root, taking the first stubs
    /// folder that holds PalServer.exe.
    /// </summary>
    private static string FindStubs()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            var candidate = System.IO.Path.Combine(folder.FullName, "stubs");
            if (File.Exists(System.IO.Path.Combine(candidate, "PalServer.exe")))
            {
                return candidate;
            }
        }

        throw new DirectoryNotFoundException("stubs folder not found");
    }
}
