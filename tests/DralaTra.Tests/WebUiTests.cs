/*
 * Runs WebUiHostService beside a started server and checks Basic authentication, the page content,
 * and that the host stops when turned off. The host reads the shared AppSettings, so changes made
 * after it starts are expected to apply to the next request.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using DralaTra.Services;

namespace DralaTra.Tests;

public sealed class WebUiTests
{
    [Fact]
    public async Task ThePageWantsTheAdminPasswordListsThePlayersAndStopsWhenTurnedOff()
    {
        using var setup = new ServerSetup();
        await setup.StartWithRestAsync(ServerSetup.Players(("Alice", "steam_1")));
        // The Web UI settings change after the server is running; the host reads them when it is
        // started below.
        setup.Settings.WebUiEnabled = true;
        setup.Settings.WebUiBindAddress = "127.0.0.1";
        setup.Settings.WebUiPort = ServerSetup.FreePort();
        var host = new WebUiHostService(setup.Settings, setup.Server, setup.RestApi);
        using var client = new HttpClient();

        // EnsureStartedOrStoppedAsync starts or stops the host to match WebUiEnabled, here turning
        // it on.
        await host.EnsureStartedOrStoppedAsync();
        Assert.True(host.IsRunning);
        // The URL is expected to name localhost even though the bind address is 127.0.0.1.
        Assert.Equal($"http://localhost:{setup.Settings.WebUiPort}/", host.Url);

        var anonymous = await client.GetAsync(host.Url);
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal("Basic", anonymous.Headers.WwwAuthenticate.Single().Scheme);
        // With no admin password set yet, any password is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync(client, host.Url, "wrong")).StatusCode);

        // The password is set after the host has started, and the very next request already
        // honours it.
        setup.Settings.WebUiAdminPassword = "pw";
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync(client, host.Url, "wrong")).StatusCode);
        var page = await GetAsync(client, host.Url, "pw");
        var html = await page.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("상태: Running", html);
        // Each player is expected as name followed by playerId, which is P0 for the first entry of
        // ServerSetup.Players.
        Assert.Contains("<li>Alice (P0)</li>", html);

        setup.Settings.WebUiEnabled = false;
        await host.EnsureStartedOrStoppedAsync();
        Assert.False(host.IsRunning);
        // Once the host is off, nothing is listening on the port, so the connection itself fails.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync($"http://127.0.0.1:{setup.Settings.WebUiPort}/"));
    }

    private static Task<HttpResponseMessage> GetAsync(HttpClient client, string url, string password)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Basic credentials are the Base64 of "admin:" plus the password, so the user name is
        // fixed as admin.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + password)));
        return client.SendAsync(request);
    }
}
