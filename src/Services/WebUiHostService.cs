/*
 * Serves a small web page about the server on the port chosen in the WebUI screen, using ASP.NET
 * Core's Kestrel. The page asks for the admin password through Basic auth and shows the server
 * state and, while it runs, the online players from the REST API. EnsureStartedOrStoppedAsync
 * brings the host in line with the settings: started, restarted on a new port, or stopped.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using DralaTra.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DralaTra.Services;

/// <summary>
/// Holds at most one running web application, together with the bind address and port it was
/// started with, so later calls can tell whether the settings have moved away from what is actually
/// listening.
/// </summary>
public sealed class WebUiHostService
{
    private readonly AppSettings _settings;
    private readonly PalworldServerService _serverService;
    private readonly PalworldRestApiService _restApiService;
    /// <summary>
    /// Lets only one caller at a time stop or start the host, so two overlapping calls cannot both
    /// build an app or dispose one the other is still using.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null means no host is running; IsRunning and Url both read this field.
    /// </summary>
    private WebApplication? _app;
    private string _runningAddress = string.Empty;
    /// <summary>
    /// These two fields are the values the current host was bound with; EnsureStartedOrStoppedAsync
    /// compares them with the settings to decide whether to restart.
    /// </summary>
    private int _runningPort;

    public WebUiHostService(AppSettings settings, PalworldServerService serverService, PalworldRestApiService restApiService)
    {
        _settings = settings;
        _serverService = serverService;
        _restApiService = restApiService;
    }

    public bool IsRunning => _app is not null;

    /// <summary>
    /// While running, the URL shows the port actually bound, not the setting. For example, with a
    /// host on 8080 and the setting already changed to 9090, the URL still names 8080 until the
    /// host is reconciled.
    /// </summary>
    public string Url => $"http://localhost:{(IsRunning ? _runningPort : _settings.WebUiPort)}/";

    public async Task EnsureStartedOrStoppedAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // A running host is torn down when the UI is disabled or when the port or bind address
            // no longer match. If the UI is still enabled, execution falls through to the start
            // code below, which is how a port change becomes a restart.
            if (_app is not null && (!_settings.WebUiEnabled || _runningPort != _settings.WebUiPort || _runningAddress != _settings.WebUiBindAddress))
            {
                await _app.StopAsync();
                await _app.DisposeAsync();
                _app = null;
            }

            // Reaching here with a live app means it already matches the settings, so nothing is
            // rebuilt.
            if (_app is not null || !_settings.WebUiEnabled)
            {
                return;
            }

            var builder = WebApplication.CreateSlimBuilder();
            // Clearing the logging providers keeps the embedded Kestrel host from writing its own
            // log output.
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://{_settings.WebUiBindAddress}:{_settings.WebUiPort}");
            var app = builder.Build();
            // The cast selects the MapGet overload that takes a RequestDelegate, so ServePageAsync
            // gets the raw HttpContext and writes the response itself. Only the root path is
            // mapped.
            app.MapGet("/", (RequestDelegate)ServePageAsync);
            await app.StartAsync();
            // The fields are set only after StartAsync returns, so a start that throws leaves _app
            // null and the next call tries again.
            _app = app;
            _runningAddress = _settings.WebUiBindAddress;
            _runningPort = _settings.WebUiPort;
        }
        finally
        {
            // Releasing in finally keeps an exception from StopAsync or StartAsync from leaving
            // the gate held forever.
            _gate.Release();
        }
    }

    public void OpenInBrowser()
    {
        // UseShellExecute hands the URL to the operating system, which opens it in the default
        // browser instead of trying to run it as a program.
        Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true });
    }

    private async Task ServePageAsync(HttpContext context)
    {
        if (!IsAuthorized(context.Request))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            // The WWW-Authenticate header makes browsers show a login prompt. The charset
            // parameter asks them to send UTF-8 credentials, matching the UTF-8 decoding in
            // IsAuthorized.
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"WebUI\", charset=\"UTF-8\"";
            return;
        }

        // The state is read once so the status line and the player section below are based on the
        // same value.
        var state = _serverService.State;
        var html = new StringBuilder()
            .Append("<!DOCTYPE html><html lang=\"ko\"><head><meta charset=\"utf-8\"><title>서버 상태</title></head><body>")
            .Append("<h1>서버 상태</h1><p>상태: ").Append(WebUtility.HtmlEncode(state.ToString())).Append("</p>");
        if (state == ServerRuntimeState.Running)
        {
            try
            {
                // The players are materialized into an array so the count in the heading and the
                // list items come from the same snapshot.
                var players = (await _restApiService.GetPlayersAsync())
                    .Select(player => new WebUiPlayerInfo(player.Name, player.PlayerId))
                    .ToArray();
                html.Append("<h2>접속 유저 ").Append(players.Length).Append("명</h2><ul>");
                foreach (var player in players)
                {
                    // Player names and ids are HTML-encoded like every other inserted value, so
                    // markup in a name shows as text.
                    html.Append("<li>").Append(WebUtility.HtmlEncode(player.Name))
                        .Append(" (").Append(WebUtility.HtmlEncode(player.PlayerId)).Append(")</li>");
                }

                html.Append("</ul>");
            }
            catch (Exception ex)
            {
                // A failing REST call does not fail the request. The page is still served with the
                // server state and the encoded error message.
                html.Append("<p>접속 유저를 불러오지 못했습니다: ").Append(WebUtility.HtmlEncode(ex.Message)).Append("</p>");
            }
        }

        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.WriteAsync(html.Append("</body></html>").ToString());
    }

    /// <summary>
    /// Any user name is accepted; the password must equal the admin password, and a blank admin
    /// password lets nobody in.
    /// </summary>
    private bool IsAuthorized(HttpRequest request)
    {
        // A missing header becomes an empty string here, which then fails the "Basic " prefix
        // check.
        var header = request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(_settings.WebUiAdminPassword) || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // Slicing from index 6 skips the "Basic " prefix. A base64 value that does not decode
            // throws FormatException, which is caught below. For example, "Basic dXNlcjpwdw=="
            // decodes to "user:pw".
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
            var separator = credentials.IndexOf(':');
            // The split is at the first colon, and the user name before it is ignored. The
            // password may itself contain colons: "admin:a:b" yields "a:b". Credentials without
            // any colon are rejected.
            return separator >= 0 && credentials[(separator + 1)..] == _settings.WebUiAdminPassword;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
