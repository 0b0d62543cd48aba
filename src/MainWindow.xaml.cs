/*
 * The main window: it creates the launcher's services once from the saved settings, shows the
 * server state with the install / start / stop, update and PRO buttons in its header, switches
 * between the screens from the left navigation, and shows every screen's notices in the status
 * line at the bottom. The Discord monitor follows the server state, and the WebUI host and the
 * automation start with the window. Closing the window leaves the dedicated server running.
 */
using System.Windows;
using System.Windows.Controls;
using DralaTra.Models;
using DralaTra.Services;
using DralaTra.Views;

namespace DralaTra;

public partial class MainWindow : Window
{
    private static readonly string[] Pages = ["대시보드", "배율 설정", "고급 설정", "백업 관리", "MOD 관리", "유저관리", "디스코드연동", "WebUI"];

    private readonly LocalSettingsService _settingsService = new();
    private readonly AppSettings _settings;
    private readonly AppConfiguration _configuration;
    private readonly PalworldSettingsEditorService _editor = new();
    private readonly PalworldServerService _server;
    private readonly SteamCmdService _steamCmd;
    private readonly PalworldRestApiService _restApi;
    private readonly OfficialBackupRestoreService _backupService;
    private readonly PalModSettingsService _palModSettings = new();
    private readonly ModRuntimeManifestService _manifestService = new();
    private readonly ModManagerLogService _modLog = new();
    private readonly ModDiagnosticsService _diagnostics = new();
    private readonly PalworldWorkshopDiscoveryService _workshopDiscovery;
    private readonly Ue4ssWorkshopInstallerService _ue4ssInstaller;
    private readonly PalworldModManagerService _modManager;
    private readonly DiscordMonitorService _discordMonitor;
    private readonly WebUiHostService _webUiHost;
    private readonly ServerAutomationService _automation;
    private readonly StatusCheckService _statusCheck = new();
    private readonly NoticeFeedService _noticeFeed = new();
    private readonly NotionService _notion = new();
    private readonly ProActivationService _proActivation;
    private readonly ServerAddressService _addresses = new();
    private PalWorldRatesSettingsView? _ratesView;

    public MainWindow()
    {
        _settings = _settingsService.Load();
        _configuration = _settingsService.LoadConfiguration();
        _server = new PalworldServerService(_settings, _editor);
        _steamCmd = new SteamCmdService(_settings);
        _restApi = new PalworldRestApiService(_server, _editor);
        _backupService = new OfficialBackupRestoreService(_server);
        var infoParser = new WorkshopInfoJsonParser();
        var deployment = new ModFileDeploymentService();
        _workshopDiscovery = new PalworldWorkshopDiscoveryService(_settings, new SteamLibraryDiscoveryService(), infoParser);
        _ue4ssInstaller = new Ue4ssWorkshopInstallerService(_server, infoParser, _palModSettings, deployment, _manifestService);
        _modManager = new PalworldModManagerService(_server, _workshopDiscovery, infoParser, _palModSettings, _editor, new ModSafetyBackupService(), deployment, _ue4ssInstaller, _modLog);
        _discordMonitor = new DiscordMonitorService(_settings, _server, _restApi);
        _webUiHost = new WebUiHostService(_settings, _server, _restApi);
        _automation = new ServerAutomationService(_settings, _server, _steamCmd, _restApi);
        _proActivation = new ProActivationService(_configuration);

        InitializeComponent();
        foreach (var page in Pages)
        {
            var button = UiFactory.CreateGhostButton(page, () => ShowPage(page));
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Margin = new Thickness(0, 0, 0, 8);
            NavigationPanel.Children.Add(button);
        }

        _server.StateChanged += (_, _) => Dispatcher.InvokeAsync(OnServerStateChanged);
        Loaded += async (_, _) =>
        {
            ShowPage(Pages[0]);
            OnServerStateChanged();
            _automation.Start();
            try
            {
                await _webUiHost.EnsureStartedOrStoppedAsync();
            }
            catch (Exception ex)
            {
                Notify("WebUI 시작 실패: " + ex.Message);
            }
        };
    }

    private void Notify(string message)
    {
        Dispatcher.InvokeAsync(() => StatusLine.Text = $"{DateTime.Now:HH:mm:ss}  {message}");
    }

    private void ShowPage(string page)
    {
        // The rates page saves its last edits before another page replaces it.
        _ratesView?.FlushPendingChanges();
        _ratesView = null;
        PageHost.Content = page switch
        {
            "대시보드" => CreateDashboard(),
            "배율 설정" => _ratesView = new PalWorldRatesSettingsView(_server, _editor, () => _server.State, Notify),
            "고급 설정" => new AdvancedSettingsView(_settings, _settingsService, _server, _editor, () => _server.State,
                _automation.GetWatchdogStatus, _automation.GetScheduledRestartStatus, _automation.GetAutoUpdateStatus, Notify),
            "백업 관리" => new BackupManagementView(_backupService, _server, Notify),
            "MOD 관리" => new ModManagementView(_settings, _steamCmd, _server, _workshopDiscovery, _manifestService, _ue4ssInstaller,
                _palModSettings, _modManager, _modLog, _diagnostics, _settingsService, Notify),
            "유저관리" => new UserManagementView(_restApi, () => _server.State, Notify),
            "디스코드연동" => new DiscordIntegrationView(_settings, _discordMonitor, ApplyDiscordSettingsAsync, Notify),
            _ => new WebUiSettingsView(_settings, _settingsService, _webUiHost, Notify)
        };
    }

    private async void OnServerStateChanged()
    {
        var state = _server.State;
        ServerStateText.Text = state switch
        {
            ServerRuntimeState.NotInstalled => "미설치",
            ServerRuntimeState.Stopped => "중지됨",
            ServerRuntimeState.Starting => "시작 중",
            ServerRuntimeState.Running => "실행 중",
            ServerRuntimeState.Stopping => "중지 중",
            ServerRuntimeState.Updating => "설치/업데이트 중",
            _ => "오류"
        };
        ServerButton.Content = state switch
        {
            ServerRuntimeState.NotInstalled => "서버 설치",
            ServerRuntimeState.Running => "서버 중지",
            _ => "서버 시작"
        };
        ServerButton.IsEnabled = state is ServerRuntimeState.NotInstalled or ServerRuntimeState.Stopped or ServerRuntimeState.Running or ServerRuntimeState.Error;
        UpdateButton.IsEnabled = state != ServerRuntimeState.Updating;

        try
        {
            if (state == ServerRuntimeState.Running && _settings.DiscordMonitorEnabled)
            {
                await _discordMonitor.StartAsync();
            }
            else if (state is ServerRuntimeState.Stopped or ServerRuntimeState.Error or ServerRuntimeState.NotInstalled)
            {
                await _discordMonitor.StopAsync();
            }
        }
        catch (Exception ex)
        {
            Notify("디스코드 연동 오류: " + ex.Message);
        }
    }

    private Task RequestShutdownAsync() => _restApi.ShutdownAsync(5, "관리자가 서버를 종료합니다.");

    private async void ServerButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            switch (_server.State)
            {
                case ServerRuntimeState.NotInstalled:
                    await InstallOrUpdateServerAsync();
                    break;
                case ServerRuntimeState.Running:
                    await _server.StopAsync(RequestShutdownAsync);
                    Notify("서버를 중지했습니다.");
                    break;
                default:
                    await _server.StartAsync();
                    Notify("서버를 시작했습니다.");
                    break;
            }
        }
        catch (Exception ex)
        {
            Notify(ex.Message);
        }
    }

    private async Task InstallOrUpdateServerAsync()
    {
        var progress = new Progress<string>(line => Notify("SteamCMD: " + line));
        var result = await _server.RunUpdateAsync(() => _steamCmd.InstallOrUpdateServerAsync(progress));
        Notify(result.IsSuccess
            ? "서버 설치/업데이트가 완료되었습니다."
            : $"서버 설치/업데이트 실패 (종료 코드 {result.ExitCode})");
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Notify("서버 업데이트를 확인하는 중...");
            var result = await _steamCmd.CheckForUpdateAsync();
            var dialog = new UpdateCheckDialog(result.IsUpdateRequired ? UpdateDialogMode.UpdateRequired : UpdateDialogMode.UpToDate) { Owner = this };
            if (dialog.ShowDialog() != true || !result.IsUpdateRequired)
            {
                return;
            }

            var wasRunning = _server.IsServerRunning();
            if (wasRunning)
            {
                await _server.StopAsync(RequestShutdownAsync);
            }

            await InstallOrUpdateServerAsync();
            if (wasRunning)
            {
                await _server.StartAsync();
            }
        }
        catch (Exception ex)
        {
            Notify("업데이트 실패: " + ex.Message);
        }
    }

    private async void ProButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new ProActivationWindow { Owner = this };
        if (window.ShowDialog() != true)
        {
            return;
        }

        var result = await _proActivation.ActivateAsync(window.ActivationKey);
        MessageBox.Show(this, result.Message, "PRO 기능 활성화", MessageBoxButton.OK, result.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Saves the Discord settings, then runs the monitor only while it is enabled and the server
    /// runs; a changed URL or interval restarts a running monitor.
    /// </summary>
    private async Task ApplyDiscordSettingsAsync(bool enabled, string webhookUrl, int intervalMinutes)
    {
        var changed = _settings.DiscordWebhookUrl != webhookUrl.Trim() || _settings.DiscordMonitorIntervalMinutes != intervalMinutes;
        _settings.DiscordMonitorEnabled = enabled;
        _settings.DiscordWebhookUrl = webhookUrl.Trim();
        _settings.DiscordMonitorIntervalMinutes = intervalMinutes;
        await _settingsService.SaveAsync(_settings);

        if (!enabled || _server.State != ServerRuntimeState.Running)
        {
            await _discordMonitor.StopAsync();
        }
        else if (!_discordMonitor.IsRunning)
        {
            await _discordMonitor.StartAsync();
        }
        else if (changed)
        {
            await _discordMonitor.RestartAsync();
        }
    }

    private UIElement CreateDashboard()
    {
        var dashboard = new DashboardView();
        dashboard.CopyPublicServerIpButton.Click += async (_, _) => await CopyServerAddressAsync(isPublic: true);
        dashboard.CopyPrivateServerIpButton.Click += async (_, _) => await CopyServerAddressAsync(isPublic: false);
        var checks = new StackPanel();
        var notices = new StackPanel();
        var cards = new StackPanel { Margin = new Thickness(24, 0, 24, 24) };
        cards.Children.Add(UiFactory.CreateCard("상태 점검", "서버 실행에 필요한 구성 요소를 확인합니다.", checks));
        cards.Children.Add(UiFactory.CreateCard("공지사항", "최신 공지를 확인합니다.", notices));
        var page = new StackPanel();
        page.Children.Add(dashboard);
        page.Children.Add(cards);
        _ = LoadStatusChecksAsync(checks);
        _ = LoadNoticesAsync(notices);
        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = page };
    }

    private async Task CopyServerAddressAsync(bool isPublic)
    {
        try
        {
            var summary = _server.GetSettingsSummary();
            var ip = !isPublic ? _addresses.GetPrivateIPv4()
                : string.IsNullOrWhiteSpace(summary.PublicIp) ? await _addresses.GetPublicIPv4Async()
                : summary.PublicIp;
            if (string.IsNullOrWhiteSpace(ip))
            {
                Notify("IP 주소를 확인하지 못했습니다.");
                return;
            }

            var address = $"{ip}:{summary.PublicPort}";
            Clipboard.SetText(address);
            Notify((isPublic ? "공인" : "내부") + " IP 주소를 복사했습니다: " + address);
        }
        catch (Exception ex)
        {
            Notify("IP 주소 복사 실패: " + ex.Message);
        }
    }

    private async Task LoadStatusChecksAsync(StackPanel panel)
    {
        int port;
        try
        {
            port = _server.GetSettingsSummary().PublicPort;
        }
        catch (Exception)
        {
            port = 8211;
        }

        foreach (var check in await _statusCheck.CheckAsync(_settings.ServerInstallPath, port, false, _server.IsServerRunning()))
        {
            var value = UiFactory.CreateValueText();
            value.Text = check.DisplayState;
            value.Foreground = check.IsHealthy ? UiFactory.GreenBrush : UiFactory.YellowBrush;
            panel.Children.Add(UiFactory.CreateInfoRow(check.Name, value));
        }
    }

    private async Task LoadNoticesAsync(StackPanel panel)
    {
        try
        {
            var notices = NotionService.HasNotionConfiguration(_configuration)
                ? await _notion.GetLatestNoticesAsync(_configuration)
                : await _noticeFeed.LoadAsync();
            foreach (var notice in notices)
            {
                var button = UiFactory.CreateGhostButton($"[{notice.DateText}] {notice.Title}", () => new NoticeDetailWindow(notice) { Owner = this }.ShowDialog());
                button.Margin = new Thickness(0, 0, 0, 8);
                panel.Children.Add(button);
            }

            if (notices.Count == 0)
            {
                panel.Children.Add(new TextBlock { Text = "등록된 공지사항이 없습니다.", Foreground = UiFactory.MutedBrush });
            }
        }
        catch (Exception ex)
        {
            panel.Children.Add(new TextBlock { Text = "공지사항을 불러오지 못했습니다: " + ex.Message, Foreground = UiFactory.MutedBrush, TextWrapping = TextWrapping.Wrap });
        }
    }
}
