/*
 * Connects a status-board settings page to the shared AppSettings and the monitor service. Edits
 * to the webhook box or the interval slider restart a 650 ms debounce timer. When that timer
 * fires, or whenever the toggle changes, ApplyAsync passes the enabled flag, webhook text and
 * interval to the injected save routine and then updates the status line. The _loading and
 * _applying flags stop updates made from code, and overlapping saves, from starting another apply.
 * Status messages from the monitor service are moved onto the UI thread and coloured by keyword.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DralaTra.Models;
using DralaTra.Services;

namespace DralaTra.Views;

public sealed class DiscordIntegrationView : UserControl
{
    private readonly AppSettings _settings;
    private readonly DiscordMonitorService _monitorService;
    /// <summary>
    /// Save routine that takes the enabled flag, the webhook URL and the interval in minutes. Any
    /// exception it throws is shown in the status line and passed to _notify.
    /// </summary>
    private readonly Func<bool, string, int, Task> _applySettingsAsync;
    private readonly Action<string> _notify;
    private readonly ToggleButton _enabledToggle = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
    private readonly PasswordBox _webhookBox = UiFactory.CreatePasswordBox();
    /// <summary>
    /// Whole-number steps from 1 to 180, so the (int) casts elsewhere never drop a fraction.
    /// </summary>
    private readonly Slider _intervalSlider = new()
    {
        Minimum = 1,
        Maximum = 180,
        TickFrequency = 1,
        IsSnapToTickEnabled = true,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = UiFactory.CyanBrush,
        Background = UiFactory.DividerBrush
    };
    private readonly TextBlock _intervalValue = UiFactory.CreateValueText();
    private readonly TextBlock _statusText = UiFactory.CreateValueText();
    /// <summary>
    /// Debounce timer. Each keystroke or slider step restarts the 650 ms wait, so a save runs only
    /// after input pauses.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _autoApplyTimer = new() { Interval = TimeSpan.FromMilliseconds(650) };
    /// <summary>
    /// True while control values are set from code, so their change handlers neither schedule nor
    /// run a save.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while a save is awaited, so repeated triggers are ignored and never overlap.
    /// </summary>
    private bool _applying;

    public DiscordIntegrationView(AppSettings settings, DiscordMonitorService monitorService, Func<bool, string, int, Task> applySettingsAsync, Action<string> notify)
    {
        _settings = settings;
        _monitorService = monitorService;
        _applySettingsAsync = applySettingsAsync;
        _notify = notify;

        var root = UiFactory.CreateRoot("디스코드연동", "Palworld 서버 상태판을 Discord Webhook으로 정해진 간격마다 전송합니다.");
        // Depends on CreateRoot's layout: a ScrollViewer that holds a StackPanel, where the cards
        // are added in order.
        var stack = (StackPanel)((ScrollViewer)root.Child).Content;

        _enabledToggle.SetResourceReference(StyleProperty, "NativeOnOffToggleStyle");
        _intervalSlider.SetResourceReference(StyleProperty, "ProSliderStyle");
        // Toggle changes save at once, without the debounce.
        _enabledToggle.Checked += async (_, _) => await ApplyAsync();
        _enabledToggle.Unchecked += async (_, _) => await ApplyAsync();
        _intervalSlider.ValueChanged += (_, _) =>
        {
            _intervalValue.Text = $"{(int)_intervalSlider.Value}분";
            ScheduleAutoApply();
        };
        _webhookBox.PasswordChanged += (_, _) => ScheduleAutoApply();
        _autoApplyTimer.Tick += async (_, _) =>
        {
            // While a save is awaited the timer keeps running, so an edit made meanwhile is
            // applied on a later tick.
            if (_applying)
            {
                return;
            }

            // Stopping first makes each pause in input produce exactly one apply.
            _autoApplyTimer.Stop();
            await ApplyAsync();
        };

        stack.Children.Add(UiFactory.CreateCard("연동 설정", "Webhook URL은 현재 Windows 사용자 계정으로 암호화하여 저장합니다.",
            UiFactory.CreateField("디스코드 연동 사용", _enabledToggle),
            UiFactory.CreateField("Webhook URL", _webhookBox),
            CreateIntervalField(),
            UiFactory.CreateButtonRow(
                UiFactory.UseCompactButtonText(UiFactory.CreateActionButton("지금 상태판 전송", () => SendNowAsync())),
                UiFactory.UseCompactButtonText(UiFactory.CreateGhostButton("연동 중지", () => DisableAsync())))));

        _statusText.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(UiFactory.CreateCard("연동 상태", "런처 내부 모니터와 Discord 전송 상태를 표시합니다.",
            UiFactory.CreateInfoRow("상태", _statusText)));

        Content = root;
        // Unsubscribing on Unloaded stops the service from holding this view and from updating
        // detached controls.
        Unloaded += (_, _) => _monitorService.StatusChanged -= MonitorService_StatusChanged;
        _monitorService.StatusChanged += MonitorService_StatusChanged;
        // Runs after every handler is attached, so _loading is what keeps these first assignments
        // from triggering saves.
        LoadSettings();
    }

    private Grid CreateIntervalField()
    {
        var intervalGrid = new Grid();
        intervalGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        intervalGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        intervalGrid.Children.Add(_intervalSlider);
        _intervalValue.HorizontalAlignment = HorizontalAlignment.Right;
        _intervalValue.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_intervalValue, 1);
        intervalGrid.Children.Add(_intervalValue);
        return UiFactory.CreateField("전송 간격", intervalGrid);
    }

    private void LoadSettings()
    {
        _loading = true;
        try
        {
            _enabledToggle.IsChecked = _settings.DiscordMonitorEnabled;
            _webhookBox.Password = _monitorService.GetWebhookUrl();
            // Out-of-range stored values are pulled into the slider range; for example, 0 becomes
            // 1 and 500 becomes 180.
            _intervalSlider.Value = Math.Clamp(_settings.DiscordMonitorIntervalMinutes, 1, 180);
            _intervalValue.Text = $"{(int)_intervalSlider.Value}분";
            _statusText.Text = _monitorService.IsRunning
                ? "Discord 상태판 전송 실행 중"
                : _settings.DiscordMonitorEnabled ? "서버 시작 후 자동 실행 대기 중" : "디스코드 연동 중지됨";
        }
        finally
        {
            _loading = false;
        }
    }

    private void ScheduleAutoApply()
    {
        if (_loading)
        {
            return;
        }

        // Stop followed by Start resets the countdown to the full 650 ms.
        _autoApplyTimer.Stop();
        _autoApplyTimer.Start();
    }

    /// <summary>
    /// Returns false only when the save routine throws.
    /// </summary>
    private async Task<bool> ApplyAsync()
    {
        if (_loading || _applying)
        {
            return true;
        }

        // Cancels any pending debounced save, because this apply reads the current value of every
        // control anyway.
        _autoApplyTimer.Stop();
        _applying = true;
        try
        {
            var enabled = _enabledToggle.IsChecked == true;
            await _applySettingsAsync(enabled, _webhookBox.Password, (int)_intervalSlider.Value);
            _statusText.Text = enabled
                ? _monitorService.IsRunning
                    ? "Discord 상태판 전송 실행 중"
                    : "설정 저장 완료, 서버 시작 후 자동 실행됩니다."
                : "디스코드 연동 중지됨";
            _statusText.Foreground = enabled ? UiFactory.GreenBrush : UiFactory.MutedBrush;
            return true;
        }
        catch (Exception ex)
        {
            // Puts the toggle back to the stored setting while _loading is set, so its Checked or
            // Unchecked handler does not enter ApplyAsync again.
            _loading = true;
            _enabledToggle.IsChecked = _settings.DiscordMonitorEnabled;
            _loading = false;
            _statusText.Text = ex.Message;
            _statusText.Foreground = UiFactory.RedBrush;
            _notify(ex.Message);
            return false;
        }
        finally
        {
            _applying = false;
        }
    }

    private async Task SendNowAsync()
    {
        if (_enabledToggle.IsChecked != true)
        {
            _notify("디스코드 연동을 먼저 켜주세요.");
            return;
        }

        // Saves the current field values before the monitor restart is requested, and requests
        // none when that save fails.
        if (!await ApplyAsync())
        {
            return;
        }

        try
        {
            await _monitorService.RestartAsync();
            _statusText.Text = "상태판 즉시 전송을 요청했습니다.";
        }
        catch (Exception ex)
        {
            _statusText.Text = ex.Message;
            _statusText.Foreground = UiFactory.RedBrush;
            _notify(ex.Message);
        }
    }

    private async Task DisableAsync()
    {
        // If the toggle was on, setting it to false fires Unchecked, whose ApplyAsync sets
        // _applying, so the call below returns at once. If it was already off, no event fires and
        // the call below does the save.
        _enabledToggle.IsChecked = false;
        await ApplyAsync();
    }

    private void MonitorService_StatusChanged(object? sender, string message)
    {
        // The event may arrive on any thread. InvokeAsync queues the update on the UI dispatcher
        // and does not wait for it.
        _ = Dispatcher.InvokeAsync(() =>
        {
            _statusText.Text = message;
            // Red when the message contains the failure or error keyword, otherwise cyan.
            _statusText.Foreground = message.Contains("실패", StringComparison.OrdinalIgnoreCase) ||
                                     message.Contains("오류", StringComparison.OrdinalIgnoreCase)
                ? UiFactory.RedBrush
                : UiFactory.CyanBrush;
        });
    }
}
