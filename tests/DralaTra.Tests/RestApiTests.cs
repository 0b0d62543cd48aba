/*
 * Drives PalworldRestApiService against a server installed and started through ServerSetup. It
 * checks the player list and that kick and ban remove players, that a password changed after start
 * gives HTTP 401, and the error thrown when the REST API is not turned on.
 */
using DralaTra.Services;

namespace DralaTra.Tests;

public sealed class RestApiTests
{
    [Fact]
    public async Task PlayersAreListedAndKickAndBanRemoveThem()
    {
        using var setup = new ServerSetup();
        // ServerSetup.Players numbers players by position, so Bob at index 1 gets playerId P1,
        // account name bob and level 11.
        await setup.StartWithRestAsync(ServerSetup.Players(("Alice", "steam_1"), ("Bob", "steam_2"), ("Carol", "steam_3")));

        var players = await setup.RestApi.GetPlayersAsync();
        Assert.Equal(new[] { "Alice", "Bob", "Carol" }, players.Select(player => player.Name));
        Assert.Equal(new PalworldRestPlayer { Name = "Bob", AccountName = "bob", PlayerId = "P1", UserId = "steam_2", Level = 11, Ping = 12.5 }, players[1]);

        await setup.RestApi.KickPlayerAsync("steam_1", "kicked");
        await setup.RestApi.BanPlayerAsync("steam_3", "banned");

        Assert.Equal(new[] { "Bob" }, (await setup.RestApi.GetPlayersAsync()).Select(player => player.Name));
        // Only the banned user id is expected in banlist.txt; the kicked player leaves no entry.
        Assert.Equal(new[] { "steam_3" }, File.ReadAllLines(Path.Combine(setup.Server.GetServerFolderPath(), "banlist.txt")));
    }

    [Fact]
    public async Task AWrongAdminPasswordIsAnHttpError()
    {
        using var setup = new ServerSetup();
        await setup.StartWithRestAsync("[]");
        var path = setup.Server.GetSettingsFilePath();
        // The client is expected to read the new password from the file while the running server
        // still holds the one it started with, hence the 401.
        var document = setup.Editor.LoadDocument(path);
        document.Set("AdminPassword", "changed-after-start");
        setup.Editor.SaveDocument(path, document);

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => setup.RestApi.GetPlayersAsync());
        Assert.Contains("HTTP 401", error.Message);
    }

    [Fact]
    public async Task RestTurnedOffGivesTheKoreanErrorTheScreenShows()
    {
        using var setup = new ServerSetup();
        // Installed only, so the settings file never had RESTAPIEnabled set.
        await setup.InstallAsync();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => setup.RestApi.GetPlayersAsync());
        Assert.StartsWith("REST API가 꺼져 있습니다.", error.Message);
    }
}
