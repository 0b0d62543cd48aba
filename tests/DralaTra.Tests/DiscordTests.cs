/*
 * Tests DiscordMonitorService against a local HttpListener standing in for the webhook, reading
 * each posted JSON body and replying with a chosen status code. The test checks the status
 * messages for a missing URL, a successful send and an HTTP 500. A second test checks that
 * ServerAddressService reads the public IPv4 address from a canned reply.
 */
using System.Net;
using DralaTra.Services;

namespace DralaTra.Tests;

public sealed class DiscordTests
{
    [Fact]
    public async Task TheStatusBoardCarriesTheServerAndAFailingSendReportsIt()
    {
        using var setup = new ServerSetup();
        await setup.StartWithRestAsync(ServerSetup.Players(("Alice", "steam_1"), ("Bob", "steam_2")));
        var port = ServerSetup.FreePort();
        // A free port keeps parallel runs from clashing; the prefix must end in a slash for
        // HttpListener to accept it.
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/webhook/");
        listener.Start();
        setup.Settings.DiscordMonitorEnabled = true;
        var monitor = new DiscordMonitorService(setup.Settings, setup.Server, setup.RestApi);
        var statuses = new List<string>();
        // The handler locks because StatusChanged may be raised off the test thread while the test
        // reads the list.
        monitor.StatusChanged += (_, status) => { lock (statuses) statuses.Add(status); };

        await monitor.StartAsync();
        // With an empty webhook URL, StartAsync does not start the monitor and reports exactly one
        // status message.
        Assert.False(monitor.IsRunning);
        Assert.Equal("Webhook URL이 비어 있어 상태판을 전송하지 않습니다.", statuses.Single());

        setup.Settings.DiscordWebhookUrl = $"http://127.0.0.1:{port}/webhook/";
        await monitor.StartAsync();
        // The first post is answered with 204, and its body is kept for the embed checks below.
        var body = await ReplyAsync(listener, HttpStatusCode.NoContent);
        await ServerSetup.WaitUntilAsync(() => { lock (statuses) return statuses.Count == 2; });

        Assert.StartsWith("Discord 상태판 전송 완료: ", statuses[1]);
        using var message = System.Text.Json.JsonDocument.Parse(body);
        var embed = message.RootElement.GetProperty("embeds")[0];
        Assert.Equal("Test World", embed.GetProperty("title").GetString());
        var fields = embed.GetProperty("fields").EnumerateArray().ToDictionary(field => field.GetProperty("name").GetString()!, field => field.GetProperty("value").GetString());
        // The player field shows the two online players from ServerSetup.Players over the expected
        // total.
        Assert.Equal("2/32", fields["접속자"]);
        Assert.Equal("Alice, Bob", fields["접속 유저"]);

        await monitor.RestartAsync();
        await ReplyAsync(listener, HttpStatusCode.InternalServerError);
        // Four statuses are expected: the empty-URL message, the first success, and two more after
        // the restart, the last of which is the failure.
        await ServerSetup.WaitUntilAsync(() => { lock (statuses) return statuses.Count == 4; });
        await monitor.StopAsync();

        // The failure message carries the numeric code and the reason phrase of the 500 reply.
        Assert.Equal("Discord 상태판 전송 실패: Discord 응답 HTTP 500 Internal Server Error", statuses[3]);
        Assert.False(monitor.IsRunning);
    }

    [Fact]
    public async Task ThePublicAddressIsReadFromTheServedReply()
    {
        // The reply ends in a newline, which the service must trim off.
        var handler = new ReplyHandler(_ => new HttpResponseMessage { Content = new StringContent("203.0.113.7\n") });

        Assert.Equal("203.0.113.7", await new ServerAddressService(new HttpClient(handler)).GetPublicIPv4Async());
        // Exactly one request is expected, and it goes to the ipify endpoint.
        Assert.Equal("https://api.ipify.org/", handler.Requests.Single().RequestUri!.ToString());
    }

    private static async Task<string> ReplyAsync(HttpListener listener, HttpStatusCode status)
    {
        // The 20-second limit turns a send that never arrives into a test failure rather than a
        // hang.
        var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(20));
        using var reader = new StreamReader(context.Request.InputStream);
        var body = await reader.ReadToEndAsync();
        context.Response.StatusCode = (int)status;
        context.Response.Close();
        return body;
    }
}
