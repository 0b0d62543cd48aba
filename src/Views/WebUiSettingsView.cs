using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DralaTra.Models;
using DralaTra.Services;

namespace DralaTra.Views;

public sealed class WebUiSettingsView : UserControl
{
    private readonly AppSettings _settings;
    private readonly LocalSettingsService _settingsService;
    private readonly WebUiHostService _webUiHost;
    private readonly Action<string> _notify;
    /// <summary>
    /// DispatcherTimer repeats every interval, so SaveAndApplyAsync stops it first to keep one
    /// burst of changes to one save.
    /// </summary>
    private readonly DispatcherTimer _autoApplyTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly ToggleSettingControl _enabledToggle = new("WebUI 활성화");
    private readonly TextBox _bindAddressBox = UiFactory.CreateTextBox(true);
    private readonly NumericSettingControl _portControl = new("Port", 1, 65535, 1, true);
    private readonly PasswordBox _adminPasswordBox = UiFactory.CreatePasswordBox();
    private readonly TextBlock _statusText = UiFactory.CreateValueText();
    /// <summary>
    /// True while LoadSettings fills the controls, so the change events raised by that filling
    /// don't schedule a save.
    /// </summary>
    private bool _isLoading;

    public WebUiSettingsView(AppSettings settings, LocalSettingsService settingsService, WebUiHostService webUiHost, Action<string> notify)
    {
        _settings = settings;
        _settingsService = settingsService;
        _webUiHost = webUiHost;
        _notify = notify;
        // Handlers are attached before LoadSettings runs, which is why LoadSettings needs the
        // _isLoading guard; the password box schedules only on focus loss, not per keystroke.
        _autoApplyTimer.Tick += async (_, _) => await SaveAndApplyAsync();
        _enabledToggle.ValueChanged += (_, _) => ScheduleAutoApply();
        _portControl.ValueChanged += (_, _) => ScheduleAutoApply();
        _adminPasswordBox.LostFocus += (_, _) => ScheduleAutoApply();

        Content = Build();
        LoadSettings();
    }

    private UIElement Build()
    {
        var root = UiFactory.CreateRoot("WebUI", "0.0.0.0으로 열고 관리자 접속 패스워드로 보호합니다.");
        // Assumes CreateRoot returns a container whose Child is a ScrollViewer holding a
        // StackPanel; any other shape throws InvalidCastException here.
        var panel = ((StackPanel)((ScrollViewer)root.Child).Content).Children;

        panel.Add(UiFactory.CreateCard("WebUI 제어판", "ON/OFF, 포트, 패스워드를 변경하면 자동으로 적용됩니다.",
            _enabledToggle.Element,
            UiFactory.CreateField("Bind Address", _bindAddressBox),
            _portControl.Element,
            UiFactory.CreateField("관리자 접속 패스워드", _adminPasswordBox),
            UiFactory.CreateButtonRow(UiFactory.CreateGhostButton("브라우저에서 열기", OpenBrowser)),
            _statusText,
            new TextBlock
            {
                Text = "0.0.0.0은 같은 네트워크의 다른 장치에서도 접근할 수 있습니다. 외부 공유 전에는 방화벽과 관리자 패스워드를 꼭 확인하세요.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = UiFactory.MutedBrush,
                Margin = new Thickness(0, 12, 0, 0),
                FontFamily = UiFactory.MediumFont
            }));
        return root;
    }

    private void LoadSettings()
    {
        _isLoading = true;
        _settings.WebUiBindAddress = "0.0.0.0";
        _enabledToggle.IsChecked = _settings.WebUiEnabled;
        _bindAddressBox.Text = "0.0.0.0";
        _portControl.Value = _settings.WebUiPort;
        _adminPasswordBox.Password = _settings.WebUiAdminPassword;
        RefreshStatus();
        _isLoading = false;
    }

    private void ScheduleAutoApply()
    {
        if (_isLoading)
            return;

        // Stop then Start resets the interval, so the save fires 500 ms after the last change.
        _autoApplyTimer.Stop();
        _autoApplyTimer.Start();
    }

    private async Task SaveAndApplyAsync()
    {
        _autoApplyTimer.Stop();
        // Value comes from the text box without clamping, so a typed 70000 reaches this check and
        // is rejected with a notification; the cast drops fractions, so 80.7 becomes 80.
        var port = (int)_portControl.Value;
        if (port is < 1 or > 65535)
        {
            _notify("WebUI Port는 1~65535 사이여야 합니다.");
            return;
        }

        _settings.WebUiEnabled = _enabledToggle.IsChecked;
        _settings.WebUiBindAddress = "0.0.0.0";
        _settings.WebUiPort = port;
        _settings.WebUiAdminPassword = _adminPasswordBox.Password;

        // The save runs before the host is started or stopped, and RefreshStatus runs last so the
        // status line shows the host state after the change, or after a failure such as a port in
        // use, which is shown as a notification.
        try
        {
            await _settingsService.SaveAsync(_settings);
            await _webUiHost.EnsureStartedOrStoppedAsync();
            RefreshStatus();
            _notify("WebUI 설정이 자동 적용되었습니다.");
        }
        catch (Exception ex)
        {
            RefreshStatus();
            _notify("WebUI 설정 적용 실패: " + ex.Message);
        }
    }

    private void OpenBrowser()
    {
        try
        {
            // Opening is refused while the host is stopped, and any exception from the host is
            // shown as a notification.
            if (!_webUiHost.IsRunning)
            {
                _notify("WebUI가 실행 중이 아닙니다. WebUI를 ON으로 변경해주세요.");
                return;
            }

            _webUiHost.OpenInBrowser();
        }
        catch (Exception ex)
        {
            _notify("WebUI 열기 실패: " + ex.Message);
        }
    }

    private void RefreshStatus()
    {
        _statusText.Text = _webUiHost.IsRunning
            ? "실행 중  " + _webUiHost.Url
            : "중지됨";
        _statusText.Margin = new Thickness(0, 10, 0, 0);
        _statusText.Foreground = _webUiHost.IsRunning
            ? UiFactory.GreenBrush
            : UiFactory.RedBrush;
    }
}
