/*
 * Edits the app's own settings for public listing, crash auto-recovery, daily restart and update
 * checks, and saves them shortly after the operator stops changing a control. Each of the four
 * sections has its own ValueChanged wiring, 500 ms debounce timer and save method. Every save
 * copies only that section's control values into the shared AppSettings object, then persists the
 * whole object. The constructor wires timers and handlers, builds the layout, then loads values
 * under a loading flag so filling the controls never schedules a save. After each save the
 * section's status text is refreshed from its callback and a notice is sent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DralaTra.Models;
using DralaTra.Services;

namespace DralaTra.Views;

public sealed class AdvancedSettingsView : UserControl
{
    /// <summary>
    /// Shared settings object that every save method changes in place and passes whole to
    /// SaveAsync, so a save in one section also writes the last saved values of the other sections.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly LocalSettingsService _settingsService;
    private readonly PalworldServerService _serverService;
    private readonly PalworldSettingsEditorService _settingsEditor;
    private readonly Func<ServerRuntimeState> _getState;
    /// <summary>
    /// The status callbacks are read once when settings load and again after their section saves;
    /// the status rows are not refreshed at any other time.
    /// </summary>
    private readonly Func<string> _getWatchdogStatus;
    private readonly Func<string> _getScheduledRestartStatus;
    private readonly Func<string> _getAutoUpdateStatus;
    private readonly Action<string> _notify;
    /// <summary>
    /// True while LoadSettings fills the controls; the Schedule methods return early while it is
    /// set, so loading values never starts a timer.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Each section has its own timer, so a change in one section neither delays nor triggers
    /// another section's save; 500 ms is the quiet period after the last change.
    /// </summary>
    private readonly DispatcherTimer _crashAutoSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer _communityAutoSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer _scheduledRestartAutoSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer _autoUpdateAutoSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly ToggleSettingControl _communityServerToggle = new("Community 서버 공개");

    private readonly ToggleSettingControl _autoRestartToggle = new("서버 자동 복구");
    /// <summary>
    /// Arguments follow the order used by the rates view's CreateInput: label, minimum, maximum,
    /// step and integer flag, so this range is 1 to 10 in steps of 1.
    /// </summary>
    private readonly NumericSettingControl _maxAttemptsControl = new("최대 재시작 횟수", 1, 10, 1, true);
    private readonly NumericSettingControl _windowMinutesControl = new("재시작 횟수 제한 시간(분)", 1, 60, 1, true);
    private readonly NumericSettingControl _cooldownSecondsControl = new("재기동 대기(초)", 1, 120, 1, true);
    /// <summary>
    /// Ranges from 30 to 1800 seconds in steps of 30; the save separately clamps this value to at
    /// least 5.
    /// </summary>
    private readonly NumericSettingControl _checkIntervalSecondsControl = new("프로세스 확인 주기(초)", 30, 1800, 30, true);

    private readonly ToggleSettingControl _scheduledRestartToggle = new("정기 서버 재시작");
    private readonly TimePickerSettingControl _scheduledRestartTimeControl = new("재시작 시각");

    private readonly ToggleSettingControl _autoUpdateCheckToggle = new("자동 업데이트 감지");
    private readonly NumericSettingControl _autoUpdateIntervalControl = new("체크 주기(분)", 5, 1440, 5, true);
    private readonly ToggleSettingControl _autoUpdateForceToggle = new("감지 시 서버 종료 후 강제 업데이트");
    private readonly ToggleSettingControl _autoUpdateBroadcastToggle = new("업데이트 감지 시 게임 내 공지");
    /// <summary>
    /// A zero delay is allowed by this range and kept by the save's Math.Max(0, ...).
    /// </summary>
    private readonly NumericSettingControl _autoUpdateShutdownDelayControl = new("서버 종료 대기(분)", 0, 120, 1, true);
    private readonly TextBlock _watchdogStatusText = UiFactory.CreateValueText();
    private readonly TextBlock _communityServerStatusText = UiFactory.CreateValueText();
    private readonly TextBlock _scheduledRestartStatusText = UiFactory.CreateValueText();
    private readonly TextBlock _autoUpdateStatusText = UiFactory.CreateValueText();

    public AdvancedSettingsView(
        AppSettings settings,
        LocalSettingsService settingsService,
        PalworldServerService serverService,
        PalworldSettingsEditorService settingsEditor,
        Func<ServerRuntimeState> getState,
        Func<string> getWatchdogStatus,
        Func<string> getScheduledRestartStatus,
        Func<string> getAutoUpdateStatus,
        Action<string> notify)
    {
        _settings = settings;
        _settingsService = settingsService;
        _serverService = serverService;
        _settingsEditor = settingsEditor;
        _getState = getState;
        _getWatchdogStatus = getWatchdogStatus;
        _getScheduledRestartStatus = getScheduledRestartStatus;
        _getAutoUpdateStatus = getAutoUpdateStatus;
        _notify = notify;
        // The Tick handlers are async lambdas, so a save's await hands control back to the
        // dispatcher; each save stops its timer before its first await so the timer does not fire
        // again meanwhile.
        _communityAutoSaveTimer.Tick += async (_, _) => await SaveCommunitySettingsAsync();
        _crashAutoSaveTimer.Tick += async (_, _) => await SaveCrashSettingsAsync();
        _scheduledRestartAutoSaveTimer.Tick += async (_, _) => await SaveScheduledRestartSettingsAsync();
        _autoUpdateAutoSaveTimer.Tick += async (_, _) => await SaveAutoUpdateSettingsAsync();

        // Handlers are attached before LoadSettings runs, which is why LoadSettings has to raise
        // the loading flag while it sets values.
        WireAutoSave();

        // The controls already exist as field initializers, so Build only places them into cards
        // and LoadSettings afterwards fills the same instances that are on screen.
        Content = Build();
        LoadSettings();
    }

    private UIElement Build()
    {
        var root = UiFactory.CreateRoot("고급 설정", "서버 자동 복구, 정기 재시작, 자동 업데이트를 관리합니다.");
        // Relies on CreateRoot returning a Border whose child is a ScrollViewer holding a
        // StackPanel; any other shape makes these casts throw InvalidCastException.
        var stack = (StackPanel)((ScrollViewer)root.Child).Content;

        stack.Children.Add(UiFactory.CreateCard(
            "Community 서버 공개",
            "ON이면 서버 시작 시 -publiclobby 옵션을 적용해 Community 서버 목록에 공개합니다.",
            [
                _communityServerToggle.Element,
                UiFactory.CreateInfoRow("적용 상태", _communityServerStatusText)
            ]));

        stack.Children.Add(UiFactory.CreateCard(
            "서버 자동 복구",
            "서버가 비정상 종료되었을 때 자동으로 다시 시작하는 기능입니다.",
            [
                _autoRestartToggle.Element,
                _maxAttemptsControl.Element,
                _windowMinutesControl.Element,
                _cooldownSecondsControl.Element,
                _checkIntervalSecondsControl.Element,
                UiFactory.CreateInfoRow("현재 감시 상태", _watchdogStatusText)
            ]));

        stack.Children.Add(UiFactory.CreateCard(
            "정기 서버 재시작",
            "매일 지정한 시각에 실행 중인 서버 엔진을 한 번 재시작합니다.",
            [
                _scheduledRestartToggle.Element,
                _scheduledRestartTimeControl.Element,
                UiFactory.CreateInfoRow("정기 재시작 상태", _scheduledRestartStatusText)
            ]));

        stack.Children.Add(UiFactory.CreateCard(
            "자동 업데이트 감지",
            "새 서버 버전을 주기적으로 확인하고 필요하면 공지 후 업데이트를 진행합니다.",
            [
                _autoUpdateCheckToggle.Element,
                _autoUpdateIntervalControl.Element,
                _autoUpdateBroadcastToggle.Element,
                _autoUpdateForceToggle.Element,
                _autoUpdateShutdownDelayControl.Element,
                UiFactory.CreateInfoRow("현재 업데이트 감시", _autoUpdateStatusText)
            ]));

        return root;
    }

    private void WireAutoSave()
    {
        // Every control in a section restarts the same section timer, so adjusting several values
        // in a row leads to a single save.
        _communityServerToggle.ValueChanged += (_, _) => ScheduleCommunityAutoSave();

        _autoRestartToggle.ValueChanged += (_, _) => ScheduleCrashAutoSave();
        _maxAttemptsControl.ValueChanged += (_, _) => ScheduleCrashAutoSave();
        _windowMinutesControl.ValueChanged += (_, _) => ScheduleCrashAutoSave();
        _cooldownSecondsControl.ValueChanged += (_, _) => ScheduleCrashAutoSave();
        _checkIntervalSecondsControl.ValueChanged += (_, _) => ScheduleCrashAutoSave();

        _scheduledRestartToggle.ValueChanged += (_, _) => ScheduleScheduledRestartAutoSave();
        _scheduledRestartTimeControl.ValueChanged += (_, _) => ScheduleScheduledRestartAutoSave();

        _autoUpdateCheckToggle.ValueChanged += (_, _) => ScheduleAutoUpdateAutoSave();
        _autoUpdateIntervalControl.ValueChanged += (_, _) => ScheduleAutoUpdateAutoSave();
        _autoUpdateForceToggle.ValueChanged += (_, _) => ScheduleAutoUpdateAutoSave();
        _autoUpdateBroadcastToggle.ValueChanged += (_, _) => ScheduleAutoUpdateAutoSave();
        _autoUpdateShutdownDelayControl.ValueChanged += (_, _) => ScheduleAutoUpdateAutoSave();
    }

    private void LoadSettings()
    {
        // Setting IsChecked, Value, Hour and Minute below may raise ValueChanged; the flag stops
        // those events from scheduling saves.
        _isLoading = true;

        _communityServerToggle.IsChecked = _settings.CommunityServerEnabled;
        // Reads the toggle rather than _settings, so it has to run after the toggle is set.
        UpdateCommunityServerStatus();

        _autoRestartToggle.IsChecked = _settings.AutoRestartOnCrashEnabled;
        _maxAttemptsControl.Value = _settings.AutoRestartMaxAttempts;
        _windowMinutesControl.Value = _settings.AutoRestartWindowMinutes;
        _cooldownSecondsControl.Value = _settings.AutoRestartCooldownSeconds;
        _checkIntervalSecondsControl.Value = _settings.AutoRestartCheckIntervalSeconds;

        _scheduledRestartToggle.IsChecked = _settings.ScheduledRestartEnabled;
        _scheduledRestartTimeControl.Hour = _settings.ScheduledRestartHour;
        _scheduledRestartTimeControl.Minute = _settings.ScheduledRestartMinute;

        _autoUpdateCheckToggle.IsChecked = _settings.AutoUpdateCheckEnabled;
        _autoUpdateIntervalControl.Value = _settings.AutoUpdateCheckIntervalMinutes;
        _autoUpdateForceToggle.IsChecked = _settings.AutoUpdateForceUpdateOnDetected;
        _autoUpdateBroadcastToggle.IsChecked = _settings.AutoUpdateBroadcastEnabled;
        _autoUpdateShutdownDelayControl.Value = _settings.AutoUpdateShutdownDelayMinutes;

        _watchdogStatusText.Text = _getWatchdogStatus();
        _scheduledRestartStatusText.Text = _getScheduledRestartStatus();
        _autoUpdateStatusText.Text = _getAutoUpdateStatus();

        _isLoading = false;
    }

    private void ScheduleCrashAutoSave()
    {
        if (_isLoading) return;
        // Stop then Start restarts the full interval. For example, changes at 0 ms, 300 ms and 700
        // ms produce one save at about 1200 ms.
        _crashAutoSaveTimer.Stop();
        _crashAutoSaveTimer.Start();
    }

    private void ScheduleAutoUpdateAutoSave()
    {
        if (_isLoading) return;
        _autoUpdateAutoSaveTimer.Stop();
        _autoUpdateAutoSaveTimer.Start();
    }

    private void ScheduleCommunityAutoSave()
    {
        if (_isLoading) return;
        _communityAutoSaveTimer.Stop();
        _communityAutoSaveTimer.Start();
    }

    private void ScheduleScheduledRestartAutoSave()
    {
        if (_isLoading) return;
        _scheduledRestartAutoSaveTimer.Stop();
        _scheduledRestartAutoSaveTimer.Start();
    }

    private async Task SaveCrashSettingsAsync()
    {
        // DispatcherTimer keeps repeating until it is stopped; stopping it here makes each burst
        // of changes save once.
        _crashAutoSaveTimer.Stop();

        _settings.AutoRestartOnCrashEnabled = _autoRestartToggle.IsChecked;
        // The cast to int truncates toward zero before the floor is applied, so 0.7 becomes 0 and
        // Math.Max then raises it to 1.
        _settings.AutoRestartMaxAttempts = Math.Max(1, (int)_maxAttemptsControl.Value);
        _settings.AutoRestartWindowMinutes = Math.Max(1, (int)_windowMinutesControl.Value);
        _settings.AutoRestartCooldownSeconds = Math.Max(1, (int)_cooldownSecondsControl.Value);
        // The floor here is 5 seconds, below the control's minimum of 30, so it only matters if
        // the control returns a smaller value.
        _settings.AutoRestartCheckIntervalSeconds = Math.Max(5, (int)_checkIntervalSecondsControl.Value);

        // The status text and notice change only after SaveAsync completes; if it throws, neither
        // line runs.
        await _settingsService.SaveAsync(_settings);
        _watchdogStatusText.Text = _getWatchdogStatus();
        _notify("서버 자동 복구 설정이 자동 적용되었습니다.");
    }

    private async Task SaveCommunitySettingsAsync()
    {
        _communityAutoSaveTimer.Stop();

        // The value is only stored here; as the notice says, it takes effect from the next server
        // start.
        _settings.CommunityServerEnabled = _communityServerToggle.IsChecked;
        await _settingsService.SaveAsync(_settings);
        UpdateCommunityServerStatus();

        _notify(_settings.CommunityServerEnabled
            ? "Community 서버 공개가 켜졌습니다. 다음 서버 시작부터 -publiclobby 옵션이 적용됩니다."
            : "Community 서버 공개가 꺼졌습니다. 다음 서버 시작부터 -publiclobby 옵션이 제외됩니다.");
    }

    private void UpdateCommunityServerStatus()
    {
        _communityServerStatusText.Text = _communityServerToggle.IsChecked
            ? "ON / 다음 서버 시작부터 -publiclobby 적용"
            : "OFF / 비공개 서버로 시작";
    }

    private async Task SaveScheduledRestartSettingsAsync()
    {
        _scheduledRestartAutoSaveTimer.Stop();

        _settings.ScheduledRestartEnabled = _scheduledRestartToggle.IsChecked;
        // Hour and minute are copied exactly as the picker reports them, with no clamping in this
        // method.
        _settings.ScheduledRestartHour = _scheduledRestartTimeControl.Hour;
        _settings.ScheduledRestartMinute = _scheduledRestartTimeControl.Minute;

        await _settingsService.SaveAsync(_settings);
        _scheduledRestartStatusText.Text = _getScheduledRestartStatus();
        _notify("정기 서버 재시작 설정이 자동 적용되었습니다.");
    }

    private async Task SaveAutoUpdateSettingsAsync()
    {
        _autoUpdateAutoSaveTimer.Stop();

        _settings.AutoUpdateCheckEnabled = _autoUpdateCheckToggle.IsChecked;
        // A floor of 5 minutes matches the control's minimum. The shutdown delay below is floored
        // at 0, which keeps a zero delay.
        _settings.AutoUpdateCheckIntervalMinutes = Math.Max(5, (int)_autoUpdateIntervalControl.Value);
        _settings.AutoUpdateForceUpdateOnDetected = _autoUpdateForceToggle.IsChecked;
        _settings.AutoUpdateBroadcastEnabled = _autoUpdateBroadcastToggle.IsChecked;
        _settings.AutoUpdateShutdownDelayMinutes = Math.Max(0, (int)_autoUpdateShutdownDelayControl.Value);

        await _settingsService.SaveAsync(_settings);
        _autoUpdateStatusText.Text = _getAutoUpdateStatus();
        _notify("자동 업데이트 감지 설정이 자동 적용되었습니다.");
    }
}
