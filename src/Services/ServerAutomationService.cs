/*
 * Acts on the automation settings of the advanced settings screen: it restarts the server after a
 * crash, restarts it once a day at the set time, and checks SteamCMD for server updates, announcing
 * them in game and, when asked, stopping, updating and starting the server again. Start runs one
 * background loop that calls the three checks with the current time every few seconds; each check
 * reads the settings afresh, so a saved change applies at the next tick.
 */
using DralaTra.Models;

namespace DralaTra.Services;

public sealed class ServerAutomationService
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(5);

    private readonly AppSettings _settings;
    private readonly PalworldServerService _serverService;
    private readonly SteamCmdService _steamCmdService;
    private readonly PalworldRestApiService _restApiService;
    private readonly List<DateTime> _crashRestarts = new();
    private DateTime _lastCrashCheck = DateTime.MinValue;
    private bool _crashRecoveryGaveUp;
    private DateTime? _lastScheduledCheck;
    private DateTime? _lastUpdateCheck;
    private string _lastUpdateText = string.Empty;
    private Task? _loop;

    public ServerAutomationService(AppSettings settings, PalworldServerService serverService, SteamCmdService steamCmdService, PalworldRestApiService restApiService)
    {
        _settings = settings;
        _serverService = serverService;
        _steamCmdService = steamCmdService;
        _restApiService = restApiService;
    }

    public void Start()
    {
        _loop ??= Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TickInterval);
            while (await timer.WaitForNextTickAsync())
            {
                var now = DateTime.Now;
                foreach (var check in new Func<DateTime, Task>[] { CheckCrashRecoveryAsync, CheckScheduledRestartAsync, CheckForUpdatesAsync })
                {
                    try
                    {
                        await check(now);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("자동화 작업 실패: " + ex.Message);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Restarts a crashed server at most AutoRestartMaxAttempts times within the last
    /// AutoRestartWindowMinutes; at the limit it gives up until the server is started by hand,
    /// which clears the crash.
    /// </summary>
    public async Task CheckCrashRecoveryAsync(DateTime now)
    {
        if (!_serverService.HasCrashed)
        {
            _crashRecoveryGaveUp = false;
            return;
        }

        if (!_settings.AutoRestartOnCrashEnabled || _crashRecoveryGaveUp
            || now - _lastCrashCheck < TimeSpan.FromSeconds(_settings.AutoRestartCheckIntervalSeconds))
        {
            return;
        }

        _lastCrashCheck = now;
        _crashRestarts.RemoveAll(restart => now - restart >= TimeSpan.FromMinutes(_settings.AutoRestartWindowMinutes));
        if (_crashRestarts.Count >= _settings.AutoRestartMaxAttempts)
        {
            _crashRecoveryGaveUp = true;
            return;
        }

        await Task.Delay(TimeSpan.FromSeconds(_settings.AutoRestartCooldownSeconds));
        _crashRestarts.Add(now);
        await _serverService.StartAsync();
    }

    /// <summary>
    /// Fires on the first tick at or after the set time, that is when the previous tick was still
    /// before it, so it happens once a day and not when the launcher opens later in the day.
    /// </summary>
    public async Task CheckScheduledRestartAsync(DateTime now)
    {
        var previous = _lastScheduledCheck;
        _lastScheduledCheck = now;
        if (!_settings.ScheduledRestartEnabled || previous is null || _serverService.State != ServerRuntimeState.Running)
        {
            return;
        }

        var due = now.Date.AddHours(_settings.ScheduledRestartHour).AddMinutes(_settings.ScheduledRestartMinute);
        if (previous.Value < due && now >= due)
        {
            await _serverService.StopAsync(() => _restApiService.ShutdownAsync(5, "정기 재시작을 위해 서버를 종료합니다."));
            await _serverService.StartAsync();
        }
    }

    public async Task CheckForUpdatesAsync(DateTime now)
    {
        if (!_settings.AutoUpdateCheckEnabled
            || (_lastUpdateCheck is { } last && now - last < TimeSpan.FromMinutes(_settings.AutoUpdateCheckIntervalMinutes)))
        {
            return;
        }

        _lastUpdateCheck = now;
        UpdateCheckResult result;
        try
        {
            result = await _steamCmdService.CheckForUpdateAsync();
        }
        catch (Exception ex)
        {
            _lastUpdateText = "확인 실패: " + ex.Message;
            throw;
        }

        _lastUpdateText = result.IsUpdateRequired
            ? $"업데이트 감지: {result.LocalBuildId} → {result.LatestBuildId}"
            : $"최신 버전 (빌드 {result.LocalBuildId})";
        if (!result.IsUpdateRequired)
        {
            return;
        }

        var wasRunning = _serverService.IsServerRunning();
        var force = _settings.AutoUpdateForceUpdateOnDetected;
        var delayMinutes = _settings.AutoUpdateShutdownDelayMinutes;
        if (_settings.AutoUpdateBroadcastEnabled && wasRunning)
        {
            await _restApiService.AnnounceAsync(force
                ? $"서버 업데이트가 감지되었습니다. {delayMinutes}분 후 업데이트를 위해 서버가 종료됩니다."
                : "서버 업데이트가 감지되었습니다. 곧 서버 업데이트가 진행될 예정입니다.");
        }

        if (!force)
        {
            return;
        }

        await Task.Delay(TimeSpan.FromMinutes(delayMinutes));
        if (_serverService.IsServerRunning())
        {
            await _serverService.StopAsync(() => _restApiService.ShutdownAsync(5, "업데이트를 위해 서버를 종료합니다."));
        }

        await _serverService.RunUpdateAsync(() => _steamCmdService.InstallOrUpdateServerAsync());
        _lastUpdateText = $"업데이트 완료: {result.LatestBuildId}";
        if (wasRunning)
        {
            await _serverService.StartAsync();
        }
    }

    public string GetWatchdogStatus()
    {
        if (!_settings.AutoRestartOnCrashEnabled)
        {
            return "꺼짐";
        }

        var window = TimeSpan.FromMinutes(_settings.AutoRestartWindowMinutes);
        var recent = _crashRestarts.Count(restart => DateTime.Now - restart < window);
        return _crashRecoveryGaveUp
            ? $"재시작 한도 도달 ({_settings.AutoRestartMaxAttempts}회 / {_settings.AutoRestartWindowMinutes}분): 서버를 직접 시작하면 다시 감시합니다."
            : $"감시 중 · 최근 {_settings.AutoRestartWindowMinutes}분 재시작 {recent}/{_settings.AutoRestartMaxAttempts}회";
    }

    public string GetScheduledRestartStatus()
    {
        if (!_settings.ScheduledRestartEnabled)
        {
            return "꺼짐";
        }

        var now = DateTime.Now;
        var next = now.Date.AddHours(_settings.ScheduledRestartHour).AddMinutes(_settings.ScheduledRestartMinute);
        return $"다음 재시작: {(next > now ? next : next.AddDays(1)):yyyy-MM-dd HH:mm}";
    }

    public string GetAutoUpdateStatus()
    {
        if (!_settings.AutoUpdateCheckEnabled)
        {
            return "꺼짐";
        }

        return _lastUpdateCheck is { } last
            ? $"마지막 확인 {last:yyyy-MM-dd HH:mm} · {_lastUpdateText}"
            : $"감시 중 · {_settings.AutoUpdateCheckIntervalMinutes}분마다 확인";
    }
}
