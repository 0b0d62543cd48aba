/*
 * Drives the mod management screen: it loads a snapshot of downloaded Workshop mods and loader
 * state from the mod manager, then renders it into the row view models bound to the list and into
 * the three-step setup panel. Two list modes share one row collection. The local mode filters
 * downloaded mods by the search box, and the remote mode shows Steam search results that can be
 * downloaded through SteamCMD. Every write (apply, update, activate, deactivate, remove, loader
 * install, conflict conversion) runs under an in-progress flag, then reloads the snapshot. The
 * _refreshing and _operationInProgress flags keep reloads, searches and writes from overlapping
 * and decide which buttons and rows are enabled.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DralaTra.Models;
using DralaTra.Services;

namespace DralaTra.Views;

public partial class ModManagementView : UserControl
{
    /// <summary>
    /// Opened by OpenWorkshop from the header button and from the empty-state panel when its action
    /// is OpenWorkshop.
    /// </summary>
    private const string WorkshopUrl = "https://steamcommunity.com/app/1623730/workshop/";

    private readonly AppSettings _settings;
    private readonly SteamCmdService _steamCmdService;
    /// <summary>
    /// The search and thumbnail services are created here rather than injected, so each view
    /// instance has its own.
    /// </summary>
    private readonly SteamWorkshopSearchService _workshopSearchService = new();
    private readonly SteamWorkshopThumbnailService _thumbnailService = new();
    private readonly PalworldServerService _serverService;
    private readonly PalworldWorkshopDiscoveryService _workshopDiscovery;
    private readonly ModRuntimeManifestService _manifestService;
    private readonly Ue4ssWorkshopInstallerService _ue4ssInstaller;
    private readonly PalModSettingsService _palModSettings;
    private readonly PalworldModManagerService _modManager;
    private readonly ModManagerLogService _log;
    private readonly ModDiagnosticsService _diagnostics;
    private readonly LocalSettingsService _settingsService;
    /// <summary>
    /// Bound as DataContext; its Mods collection is the ItemsSource of the list, and every render
    /// clears and refills it.
    /// </summary>
    private readonly ModManagementUiState _uiState = new();
    private readonly Action<string> _notify;

    /// <summary>
    /// Mirrors the latest snapshot's root path, mods and error text; rendering and folder actions
    /// read this rather than _snapshot.
    /// </summary>
    private WorkshopDiscoveryResult _lastDiscovery = new();
    private ModManagementSnapshot _snapshot = new();
    private Ue4ssStatus _ue4ssStatus = new();
    /// <summary>
    /// Workshop ID to local thumbnail file, matched ordinally; replaced wholesale after each load
    /// or search, so rows with no entry get an empty path.
    /// </summary>
    private IReadOnlyDictionary<string, string> _thumbnailPaths = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Results of the last Steam search, shown only while _showSearchResults is true; reset to
    /// empty on failure or after a loader install.
    /// </summary>
    private IReadOnlyList<SteamWorkshopSearchItem> _searchResults = Array.Empty<SteamWorkshopSearchItem>();
    /// <summary>
    /// Set by both RefreshAsync and SearchSteamWorkshopAsync, so a reload and a search never run at
    /// the same time, and it disables the setup button while set.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set for any write operation or download; it locks every row through GetWriteLockReason and
    /// disables the search buttons until cleared.
    /// </summary>
    private bool _operationInProgress;
    /// <summary>
    /// Stays false until InitializeComponent and DataContext are done, so RenderMods and the
    /// TextChanged handler do nothing before the named controls and bindings exist.
    /// </summary>
    private bool _viewReady;
    private bool _showSearchResults;
    /// <summary>
    /// Workshop ID of the row being downloaded or changed; that row shows a busy label and is
    /// disabled. Empty means no row is busy.
    /// </summary>
    private string _busyWorkshopId = string.Empty;
    /// <summary>
    /// Chosen by UpdateSetupStatus and dispatched by SetupPrimaryActionButton_Click, so the
    /// button's text and behavior always come from the same decision.
    /// </summary>
    private SetupAction _setupAction = SetupAction.Refresh;
    /// <summary>
    /// Latest error message, passed to the diagnostics builder when copying diagnostics; cleared
    /// only by a successful refresh.
    /// </summary>
    private string _lastError = string.Empty;
    private EmptyStateAction _emptyStateAction = EmptyStateAction.OpenWorkshop;

    public ModManagementView(
        AppSettings settings,
        SteamCmdService steamCmdService,
        PalworldServerService serverService,
        PalworldWorkshopDiscoveryService workshopDiscovery,
        ModRuntimeManifestService manifestService,
        Ue4ssWorkshopInstallerService ue4ssInstaller,
        PalModSettingsService palModSettings,
        PalworldModManagerService modManager,
        ModManagerLogService log,
        ModDiagnosticsService diagnostics,
        LocalSettingsService settingsService,
        Action<string> notify)
    {
        _settings = settings;
        _steamCmdService = steamCmdService;
        _serverService = serverService;
        _workshopDiscovery = workshopDiscovery;
        _manifestService = manifestService;
        _ue4ssInstaller = ue4ssInstaller;
        _palModSettings = palModSettings;
        _modManager = modManager;
        _log = log;
        _diagnostics = diagnostics;
        _settingsService = settingsService;
        _notify = notify;
        // InitializeComponent must run before the DataContext is set and before _viewReady is
        // raised, because both the bindings and the render code touch controls it creates.
        InitializeComponent();
        DataContext = _uiState;
        _viewReady = true;
        // Loaded fires each time the control enters the visual tree, so the list is reloaded
        // whenever the view is shown again.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Re-entrancy guard: a second call during a refresh or a search returns at once instead of
        // queuing another load.
        if (_refreshing)
        {
            return;
        }

        try
        {
            _refreshing = true;
            SetLoadingState(true);
            var snapshot = await _modManager.LoadAsync();
            _snapshot = snapshot;
            // Copies the snapshot into the discovery result so the render and folder code read a
            // single source for mods, root path and error.
            _lastDiscovery = new WorkshopDiscoveryResult
            {
                WorkshopRootPath = _snapshot.WorkshopRootPath,
                Mods = _snapshot.Mods,
                ErrorText = _snapshot.ErrorText
            };
            _lastError = string.Empty;
            UpdateSetupStatus();
            // First render uses the previous thumbnail map so rows appear before thumbnails are
            // fetched; the second render below attaches the new thumbnails.
            RenderMods();
            _thumbnailPaths = await _thumbnailService.GetThumbnailPathsAsync(
                _snapshot.Mods.Select(mod => mod.WorkshopId));
            RenderMods();
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            _log.Error($"목록 새로고침 실패: {ex.Message}");
            SummaryText.Text = "Workshop 목록을 확인하지 못했습니다.";
            // On failure the rows from the last good load stay on screen; the empty-state panel
            // with auto-detect and folder-pick buttons appears only when nothing is listed.
            if (_uiState.Mods.Count == 0)
            {
                ShowEmptyState(
                    "Workshop 폴더를 확인하지 못했습니다.",
                    "자동 탐색을 다시 실행하거나 Workshop 경로를 직접 선택해주세요.",
                    EmptyStateAction.AutoDetect,
                    showSecondary: true);
            }
            _notify($"MOD 목록 확인 실패: {ex.Message}");
        }
        finally
        {
            // Cleared before SetLoadingState so the setup button's enabled state, which reads
            // _refreshing, is computed with the flag already off.
            _refreshing = false;
            SetLoadingState(false);
        }
    }

    private void SetLoadingState(bool isLoading)
    {
        _uiState.IsBusy = isLoading;
        SetupProgressBar.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        ListLoadingProgress.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        ListLoadingText.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        // Search and back-to-list buttons stay off while any load or write runs, even after
        // loading ends, if an operation still holds _operationInProgress.
        SteamSearchButton.IsEnabled = !isLoading && !_operationInProgress;
        DownloadedModsButton.IsEnabled = !isLoading && !_operationInProgress;
        UpdateSetupPrimaryActionEnabled();
    }

    private void UpdateSetupStatus()
    {
        // Builds all three steps, the detail fields and the primary action from the current
        // snapshot; it does not reload anything.
        _ue4ssStatus = _snapshot.Ue4ssStatus;
        var workshopConfigured = !string.IsNullOrWhiteSpace(_snapshot.WorkshopRootPath);
        var hasConflict = _snapshot.HasWorkshopRootConflict;
        var installed = _ue4ssStatus.IsReady;
        var canApply = _ue4ssStatus.CanApplyMods;
        // The ready step needs all three conditions: a workshop root, a loader that can apply
        // mods, and no root conflict.
        var ready = workshopConfigured && canApply && !hasConflict;

        // Step colour priority: installed or RestartRequired is complete; otherwise a loader that
        // can still apply mods is a warning; Broken, InvalidPackage or Incompatible is an error;
        // anything else asks for action.
        SetSetupStep(
            Ue4ssStepCircle,
            Ue4ssStepGlyph,
            Ue4ssStepStatusText,
            GetUe4ssStateText(_ue4ssStatus.State),
            installed || _ue4ssStatus.State == Ue4ssInstallState.RestartRequired
                ? SetupStepState.Complete
                : canApply
                    ? SetupStepState.Warning
                    : IsUe4ssError(_ue4ssStatus.State)
                        ? SetupStepState.Error
                        : SetupStepState.Action);
        SetSetupStep(
            WorkshopStepCircle,
            WorkshopStepGlyph,
            WorkshopStepStatusText,
            workshopConfigured ? "경로 확인됨" : "경로 확인 필요",
            workshopConfigured ? SetupStepState.Complete : SetupStepState.Action);
        var readyStepText = ready ? "적용 가능" : hasConflict ? "설정 충돌" : "준비 중";
        SetSetupStep(
            ReadyStepCircle,
            ReadyStepGlyph,
            ReadyStepStatusText,
            readyStepText,
            ready ? SetupStepState.Complete : hasConflict ? SetupStepState.Error : SetupStepState.Warning);

        Ue4ssVersionValue.Text = EmptyAsDash(_ue4ssStatus.Version);
        Ue4ssPackageValue.Text = EmptyAsDash(_ue4ssStatus.PackageName);
        WorkshopPathValue.Text = EmptyAsDash(_snapshot.WorkshopRootPath);
        // Shows the native install path when that folder exists on disk, else the server workshop
        // path.
        Ue4ssInstallPathValue.Text = EmptyAsDash(
            Directory.Exists(_ue4ssStatus.NativeInstallPath)
                ? _ue4ssStatus.NativeInstallPath
                : _ue4ssStatus.ServerWorkshopPath);
        SetupTechnicalStatusValue.Text = BuildTechnicalStatus();

        // Primary action priority: a missing workshop path comes first, then a root conflict, then
        // a loader that cannot apply mods, then leftover manual install files, and only then the
        // completed state.
        if (!workshopConfigured)
        {
            SetSetupPrimaryAction(
                SetupAction.AutoDetectWorkshop,
                "Workshop 경로 찾기",
                "Steam Workshop 경로를 먼저 확인해주세요.");
            return;
        }

        if (hasConflict)
        {
            SetSetupPrimaryAction(
                SetupAction.ResolveConflict,
                "충돌 해결",
                "Workshop 직접 연결 설정이 감지되었습니다.");
            return;
        }

        if (!canApply)
        {
            // When the loader's Workshop item is not found, the only step offered is opening its
            // Workshop page to subscribe, because there is nothing to install from yet.
            if (_ue4ssStatus.State == Ue4ssInstallState.WorkshopNotFound)
            {
                SetSetupPrimaryAction(
                    SetupAction.OpenUe4ssWorkshop,
                    "UE4SS 설치하기",
                    "UE4SS Workshop 항목을 먼저 구독해주세요.");
                return;
            }

            if (CanInstallOrRepairUe4ss())
            {
                SetSetupPrimaryAction(SetupAction.InstallUe4ss, "UE4SS 설치", _ue4ssStatus.Message);
                return;
            }

            // States that are neither installable nor missing, or an install blocked by a running
            // server, fall back to a refresh.
            SetSetupPrimaryAction(SetupAction.Refresh, "배포 상태 확인", _ue4ssStatus.Message);
            return;
        }

        // Leftover manual install files only change the hint to a refresh prompt; they do not
        // block applying mods, since canApply already passed.
        if (_snapshot.LegacyUe4ssFiles.Count > 0)
        {
            SetSetupPrimaryAction(
                SetupAction.Refresh,
                "상태 새로고침",
                "기존 수동 UE4SS 설치 흔적이 감지되었습니다.");
            return;
        }

        // RequiresRestart only changes the hint; either way the step is complete and mods can be
        // applied.
        SetSetupPrimaryAction(
            SetupAction.Completed,
            "UE4SS설치완료",
            _ue4ssStatus.RequiresRestart
                ? "MOD를 미리 적용할 수 있습니다. 다음 서버 시작 시 UE4SS와 함께 반영됩니다."
                : "MOD를 서버에 적용할 준비가 완료되었습니다.");
    }

    private void SetSetupPrimaryAction(SetupAction action, string buttonText, string hintText)
    {
        _setupAction = action;
        SetupPrimaryActionButton.Content = buttonText;

        var completed = action == SetupAction.Completed;
        SetupPrimaryActionButton.Background = (Brush)FindResource(
            completed ? "ModSuccess" : "ModPrimary");
        // The completed state turns off hit testing and focus rather than IsEnabled, so the button
        // keeps its success background while ignoring clicks and keyboard.
        SetupPrimaryActionButton.IsHitTestVisible = !completed;
        SetupPrimaryActionButton.Focusable = !completed;
        SetupPrimaryActionButton.Cursor = completed ? Cursors.Arrow : Cursors.Hand;
        UpdateSetupPrimaryActionEnabled();

        SetupHintText.Text = string.IsNullOrWhiteSpace(hintText)
            ? "설정 상태를 확인해주세요."
            : hintText;
        SetupHintText.ToolTip = SetupHintText.Text;
    }

    /// <summary>
    /// Runs after every loading change as well as after each action change, so the install button
    /// is checked against the server state again each time.
    /// </summary>
    private void UpdateSetupPrimaryActionEnabled()
    {
        var enabled = !_refreshing && !_operationInProgress;
        if (_setupAction == SetupAction.InstallUe4ss)
        {
            // InstallUe4ss also needs CanInstallOrRepairUe4ss; for example, if the server starts
            // while the state is Broken, the next loading change disables the button.
            enabled = enabled && CanInstallOrRepairUe4ss();
        }

        SetupPrimaryActionButton.IsEnabled = enabled;
    }

    private bool CanInstallOrRepairUe4ss()
    {
        // Queries the server's running state on every call, so the result can change between
        // renders without a reload.
        return !_serverService.IsServerRunning() &&
               _ue4ssStatus.State is Ue4ssInstallState.WorkshopDownloaded or
                   Ue4ssInstallState.ServerCopyReady or
                   Ue4ssInstallState.Ready or
                   Ue4ssInstallState.UpdateAvailable or
                   Ue4ssInstallState.Broken;
    }

    private string BuildTechnicalStatus()
    {
        // Two fixed parts are always present, joined with a middle dot; for example, with client
        // mods allowed, no conflict and leftover files found, the result has three parts.
        var parts = new List<string>
        {
            _snapshot.AllowClientMod ? "클라이언트 MOD 허용 ON" : "클라이언트 MOD 허용 OFF",
            _snapshot.HasWorkshopRootConflict ? "직접 연결 설정 감지" : "직접 연결 충돌 없음"
        };

        if (_snapshot.LegacyUe4ssFiles.Count > 0)
        {
            parts.Add("수동 UE4SS 흔적 감지");
        }

        return string.Join(" · ", parts);
    }

    private void SetSetupStep(
        Border circle,
        TextBlock glyph,
        TextBlock status,
        string statusText,
        SetupStepState state)
    {
        // Maps each step state to background and foreground resource keys and a glyph; any other
        // state falls back to the neutral and muted brushes with no glyph.
        var (background, foreground, glyphText) = state switch
        {
            SetupStepState.Complete => ("ModSuccessSoft", "ModSuccess", "\uE73E"),
            SetupStepState.Action => ("ModPrimarySoft", "ModPrimary", "\uE72A"),
            SetupStepState.Warning => ("ModWarningSoft", "ModWarning", "\uE7BA"),
            SetupStepState.Error => ("ModDangerSoft", "ModDanger", "\uEA39"),
            _ => ("ModNeutralSoft", "ModTextMuted", string.Empty)
        };

        // Resources are looked up by key from the UserControl resources, so the keys here must
        // match the brush names declared in the XAML.
        circle.Background = (Brush)FindResource(background);
        glyph.Foreground = (Brush)FindResource(foreground);
        glyph.FontFamily = new FontFamily("Segoe MDL2 Assets");
        glyph.Text = glyphText;
        status.Text = statusText;
    }

    private void RenderMods()
    {
        if (!_viewReady)
        {
            return;
        }

        // In search mode the local filter is skipped entirely and the remote result set is redrawn
        // instead.
        if (_showSearchResults)
        {
            RenderSearchResults();
            return;
        }

        // The trimmed search text is saved into the UI state and used both for filtering and for
        // choosing the empty-state message.
        _uiState.SearchText = SearchBox.Text.Trim();

        var visibleMods = _lastDiscovery.Mods
            .Where(mod => MatchesSearch(mod, _uiState.SearchText))
            .ToArray();

        // Counts run over all downloaded mods, not the filtered ones; for example, 5 downloads
        // with 2 copied and 1 of those active count as applied 2.
        var appliedCount = _lastDiscovery.Mods.Count(mod => mod.IsActive || mod.IsCopiedToServer);
        var serverCount = _lastDiscovery.Mods.Count(mod => mod.IsServerCompatible);
        var clientCount = _lastDiscovery.Mods.Count(mod => mod.IsClientOnly);
        SummaryText.Text = $"다운로드 {_lastDiscovery.Mods.Count}개 · 서버용 {serverCount}개 · 클라이언트용 {clientCount}개 · 적용 {appliedCount}개";
        _uiState.Mods.Clear();
        foreach (var mod in visibleMods)
        {
            _uiState.Mods.Add(CreateRowViewModel(mod));
        }

        // Empty-state priority: any search text offers to reset the filter; otherwise a missing
        // root or a discovery error offers auto-detect plus folder pick; otherwise nothing is
        // downloaded yet.
        if (visibleMods.Length > 0)
        {
            HideEmptyState();
        }
        else if (!string.IsNullOrWhiteSpace(_uiState.SearchText))
        {
            ShowEmptyState(
                "검색 결과가 없습니다.",
                "검색어를 지우거나 Steam 검색을 실행해주세요.",
                EmptyStateAction.ResetFilter);
        }
        else if (string.IsNullOrWhiteSpace(_lastDiscovery.WorkshopRootPath) || !string.IsNullOrWhiteSpace(_lastDiscovery.ErrorText))
        {
            ShowEmptyState(
                "Workshop 폴더를 확인하지 못했습니다.",
                "자동 탐색을 다시 실행하거나 Workshop 경로를 직접 선택해주세요.",
                EmptyStateAction.AutoDetect,
                showSecondary: true);
        }
        else
        {
            ShowEmptyState(
                "다운로드한 Steam Workshop MOD가 없습니다.",
                "위 검색창에서 MOD를 찾아 다운로드해주세요.",
                EmptyStateAction.OpenWorkshop);
        }
    }

    private void RenderSearchResults()
    {
        SummaryText.Text =
            $"Steam 검색 결과 {_searchResults.Count}개 · 다운로드 후 서버 호환성을 확인합니다.";
        _uiState.Mods.Clear();
        foreach (var item in _searchResults)
        {
            _uiState.Mods.Add(CreateSearchRowViewModel(item));
        }

        if (_searchResults.Count > 0)
        {
            HideEmptyState();
            return;
        }

        // An empty remote result offers to open the Workshop instead of resetting the filter,
        // since the local filter is not in play here.
        ShowEmptyState(
            "검색 결과가 없습니다.",
            "다른 MOD 이름이나 Workshop ID로 다시 검색해주세요.",
            EmptyStateAction.OpenWorkshop);
    }

    private WorkshopModRowViewModel CreateSearchRowViewModel(
        SteamWorkshopSearchItem item
    )
    {
        // Compared ordinally against the downloaded list, so a result already on disk becomes a
        // "show" action rather than a second download.
        var alreadyDownloaded = _lastDiscovery.Mods.Any(mod =>
            mod.WorkshopId.Equals(item.WorkshopId, StringComparison.Ordinal)
        );
        // Wraps the search hit in a minimal WorkshopModItem marked as a remote result, so the
        // shared row template and click handler can treat it like a local mod.
        var searchResultMod = new WorkshopModItem
        {
            WorkshopId = item.WorkshopId,
            DisplayName = item.Title,
            Description = item.Description,
            IsRemoteSearchResult = true
        };
        // Example: an ID, a size of 1536 bytes and four tags give the ID, "1.5 KB" and the first
        // three tags joined with slashes.
        var metadata = new List<string> { $"Workshop ID {item.WorkshopId}" };
        if (item.FileSize > 0)
        {
            metadata.Add(FormatFileSize(item.FileSize));
        }
        if (item.Tags.Count > 0)
        {
            metadata.Add(string.Join(" / ", item.Tags.Take(3)));
        }

        // Search rows never get a write lock; only the row being downloaded is disabled, and
        // CanWrite stays false for all of them.
        var isBusy = string.Equals(_busyWorkshopId, item.WorkshopId, StringComparison.Ordinal);
        return new WorkshopModRowViewModel
        {
            Source = searchResultMod,
            ThumbnailPath = _thumbnailPaths.GetValueOrDefault(item.WorkshopId, string.Empty),
            DisplayName = item.Title,
            MetadataText = string.Join(" · ", metadata),
            DetailText = string.IsNullOrWhiteSpace(item.Description)
                ? "다운로드 후 서버 호환성을 확인합니다."
                : item.Description,
            StatusText = alreadyDownloaded ? "다운로드됨" : "호환성 미확인",
            StatusKind = alreadyDownloaded ? "success" : "neutral",
            PrimaryActionText = isBusy ? "다운로드 중" : alreadyDownloaded ? "목록에서 보기" : "다운로드",
            PrimaryAction = alreadyDownloaded ? "show" : "download",
            IsPrimaryEnabled = !isBusy,
            LockReason = string.Empty,
            CanWrite = false,
            IsBusy = isBusy
        };
    }

    private async Task SearchSteamWorkshopAsync()
    {
        // The empty check runs before the busy check, so a blank search still shows the prompt
        // while another job is running.
        var search = SearchBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(search))
        {
            MessageBox.Show(
                Window.GetWindow(this),
                "검색할 MOD 이름이나 Workshop ID를 입력해주세요.",
                "Steam Workshop 검색",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            SearchBox.Focus();
            return;
        }

        if (_refreshing || _operationInProgress)
        {
            return;
        }

        try
        {
            _refreshing = true;
            // Switched to search mode before the request, so a failed search still leaves the list
            // in search mode with an empty result panel.
            _showSearchResults = true;
            ListLoadingText.Text = "Steam Workshop에서 MOD를 검색하는 중...";
            SetLoadingState(true);
            _searchResults = await _workshopSearchService.SearchAsync(search);
            // Thumbnails for the results are fetched before rendering, so the rows appear once,
            // with images.
            _thumbnailPaths = await _thumbnailService.GetThumbnailPathsAsync(
                _searchResults.Select(item => item.WorkshopId));
            RenderSearchResults();
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            // A failure clears the results and redraws, so stale results from an earlier search do
            // not stay listed.
            _searchResults = Array.Empty<SteamWorkshopSearchItem>();
            RenderSearchResults();
            _log.Error($"Steam Workshop 검색 실패: {ex.Message}");
            MessageBox.Show(
                Window.GetWindow(this),
                "Steam Workshop 검색에 실패했습니다. 인터넷 연결을 확인한 후 다시 시도해주세요.",
                "Steam Workshop 검색",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        finally
        {
            // Reuses the _refreshing flag so a reload cannot start while the search is pending.
            _refreshing = false;
            SetLoadingState(false);
        }
    }

    private async Task DownloadWorkshopItemAsync(WorkshopModItem remoteMod)
    {
        var window = Window.GetWindow(this);
        // Credentials are collected first; cancelling the dialog leaves all state untouched and
        // nothing is downloaded.
        var credentialsWindow = new SteamWorkshopCredentialsWindow { Owner = window };
        if (credentialsWindow.ShowDialog() != true)
        {
            return;
        }

        try
        {
            _operationInProgress = true;
            _busyWorkshopId = remoteMod.WorkshopId;
            // Redraws the search rows so the chosen row shows its busy label and is disabled while
            // SteamCMD runs.
            RenderSearchResults();
            ListLoadingText.Text = "SteamCMD에서 MOD를 다운로드하는 중...";
            SetLoadingState(true);
            // Progress<T> posts its callback through the UI context it was created on, so updating
            // the TextBlock here is allowed; the reported text itself is ignored.
            var progress = new Progress<string>(_ =>
            {
                ListLoadingText.Text = "SteamCMD에서 MOD를 다운로드하는 중...";
            });

            var result = await _steamCmdService.DownloadPalworldWorkshopItemAsync(
                remoteMod.WorkshopId,
                credentialsWindow.Credentials,
                progress);
            // A failed result returns from inside the try, so the finally block still clears the
            // busy state and redraws.
            if (!result.IsSuccess)
            {
                _log.Error($"Workshop 다운로드 실패: WorkshopId={remoteMod.WorkshopId}");
                MessageBox.Show(
                    window,
                    result.ErrorText,
                    "MOD 다운로드 실패",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Stores the root path reported by SteamCMD and saves the settings before the reload
            // below.
            _settings.PalworldWorkshopRootPath = result.WorkshopRootPath;
            await _settingsService.SaveAsync(_settings);
            _showSearchResults = false;
            SearchBox.Clear();
            // This refresh runs while _operationInProgress is still set, so its rows are locked;
            // the RenderMods in the finally block redraws them once the flag is cleared.
            await RefreshAsync();

            var downloadedMod = _lastDiscovery.Mods.FirstOrDefault(mod =>
                mod.WorkshopId.Equals(remoteMod.WorkshopId, StringComparison.Ordinal)
            );
            // The message is chosen from the reloaded mod: not found, server compatible, client
            // only, or its error text; for example, a mod that is neither server nor client with
            // an error gets the error appended.
            var resultMessage = downloadedMod is null
                ? "다운로드는 완료되었지만 MOD 정보를 확인하지 못했습니다."
                : downloadedMod.IsServerCompatible
                    ? "다운로드가 완료되었습니다.\n서버용 MOD로 확인되어 서버에 적용할 수 있습니다."
                    : downloadedMod.IsClientOnly
                        ? "다운로드가 완료되었습니다.\n클라이언트 전용 MOD이므로 서버에는 적용할 수 없습니다."
                        : !string.IsNullOrEmpty(downloadedMod.ErrorText)
                            ? $"다운로드는 완료되었지만 서버 호환성을 확인할 수 없습니다.\n{downloadedMod.ErrorText}"
                            : "다운로드는 완료되었지만 MOD 정보를 확인하지 못했습니다.";
            _log.Info($"Workshop 다운로드 완료: WorkshopId={remoteMod.WorkshopId}");
            // The notification gets a one-line version of the same message with line breaks
            // replaced by spaces.
            _notify(resultMessage.Replace("\n", " "));
            MessageBox.Show(
                window,
                resultMessage,
                "MOD 다운로드 완료",
                MessageBoxButton.OK,
                downloadedMod is not null && downloadedMod.IsServerCompatible
                    ? MessageBoxImage.Information
                    : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            _log.Error($"Workshop 다운로드 실패: WorkshopId={remoteMod.WorkshopId}, {ex.Message}");
            MessageBox.Show(
                window,
                ex.Message,
                "MOD 다운로드 실패",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        finally
        {
            _operationInProgress = false;
            _busyWorkshopId = string.Empty;
            SetLoadingState(false);
            RenderMods();
        }
    }

    private void ShowDownloadedMod(string workshopId)
    {
        _showSearchResults = false;
        // Putting the ID in the search box switches the local filter to it; matching is by
        // substring, so other IDs that contain it are also listed.
        SearchBox.Text = workshopId;
        SearchBox.CaretIndex = SearchBox.Text.Length;
        RenderMods();
    }

    /// <summary>
    /// Binary units with at most one decimal: 1023 gives "1023 B", 1536 gives "1.5 KB", 2621440
    /// gives "2.5 MB"; the decimal separator follows the current culture.
    /// </summary>
    private static string FormatFileSize(long fileSize)
    {
        if (fileSize < 1024)
        {
            return $"{fileSize} B";
        }
        if (fileSize < 1024 * 1024)
        {
            return $"{fileSize / 1024.0:0.#} KB";
        }
        return $"{fileSize / (1024.0 * 1024.0):0.#} MB";
    }

    private WorkshopModRowViewModel CreateRowViewModel(WorkshopModItem mod)
    {
        // An empty lock reason means the row is writable; any text both disables the primary
        // button and becomes its tooltip.
        var lockReason = GetWriteLockReason(mod);
        var isLocked = !string.IsNullOrWhiteSpace(lockReason);
        // Unlike the search rows, the busy match here ignores case.
        var isBusy = string.Equals(_busyWorkshopId, mod.WorkshopId, StringComparison.OrdinalIgnoreCase);
        var primaryAction = GetPrimaryAction(mod);
        // GetPrimaryAction only returns the four named actions, so the fallback label is only a
        // guard.
        var primaryText = primaryAction switch
        {
            "apply" => "적용",
            "update" => "업데이트",
            "activate" => "활성화",
            "deactivate" => "비활성화",
            _ => "확인"
        };
        if (isBusy)
        {
            primaryText = "처리 중";
        }

        var displayName = string.IsNullOrWhiteSpace(mod.DisplayName) ? "이름 없는 MOD" : mod.DisplayName.Trim();
        // Detail text priority: error text, then description, then status text, then a fixed "no
        // description" line when all are blank.
        var description = !string.IsNullOrWhiteSpace(mod.ErrorText)
            ? mod.ErrorText
            : !string.IsNullOrWhiteSpace(mod.Description)
                ? mod.Description
                : mod.StatusText;

        return new WorkshopModRowViewModel
        {
            Source = mod,
            ThumbnailPath = _thumbnailPaths.GetValueOrDefault(mod.WorkshopId, string.Empty),
            DisplayName = displayName,
            MetadataText = $"{EmptyAsDash(mod.PackageName)} · {EmptyAsDash(mod.Version)} · {FormatDeploymentTypes(mod.DeploymentTypes)}",
            DetailText = string.IsNullOrWhiteSpace(description) ? "추가 설명이 없습니다." : description,
            HasError = !string.IsNullOrWhiteSpace(mod.ErrorText),
            StatusText = GetModStateText(mod),
            StatusKind = GetModStateKind(mod),
            PrimaryActionText = primaryText,
            PrimaryAction = primaryAction,
            IsPrimaryEnabled = !isLocked && !isBusy,
            LockReason = isLocked ? lockReason : string.Empty,
            CanRemove = mod.IsCopiedToServer,
            CanOpenServerFolder = Directory.Exists(mod.ServerCopyPath),
            CanWrite = !isLocked && !isBusy,
            IsBusy = isBusy
        };
    }

    private void ShowEmptyState(
        string title,
        string description,
        EmptyStateAction action,
        bool showSecondary = false)
    {
        // The chosen action is kept so EmptyPrimaryButton_Click can dispatch it; the button label
        // is derived from the same value.
        _emptyStateAction = action;
        EmptyStateTitle.Text = title;
        EmptyStateDescription.Text = description;
        EmptyPrimaryButton.Content = action switch
        {
            EmptyStateAction.AutoDetect => "자동 탐색",
            EmptyStateAction.ResetFilter => "필터 초기화",
            _ => "창작마당 열기"
        };
        EmptySecondaryButton.Visibility = showSecondary ? Visibility.Visible : Visibility.Collapsed;
        EmptyStatePanel.Visibility = Visibility.Visible;
        // The empty panel and the list share one grid cell, so exactly one of them is visible at a
        // time.
        ModListScroll.Visibility = Visibility.Collapsed;
    }

    private void HideEmptyState()
    {
        EmptyStatePanel.Visibility = Visibility.Collapsed;
        ModListScroll.Visibility = Visibility.Visible;
    }

    private async Task InstallOrRepairUe4ssAsync()
    {
        // Checked again here, because the setup button's enabled state can be out of date by the
        // time it is clicked.
        if (_serverService.IsServerRunning())
        {
            MessageBox.Show("게임서버 실행 중에는 UE4SS를 설치하거나 복구할 수 없습니다.", "MOD 작업 잠금", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show("UE4SS를 서버에 설치하시겠습니까?\n\n주의: 비공식 구성요소로 인해 서버 충돌 또는 데이터 유실이 발생할 수 있습니다.", "UE4SS 설치", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        var installationCompleted = false;
        try
        {
            _operationInProgress = true;
            SetLoadingState(true);
            SetupHintText.Text = "UE4SS 서버 복사 및 설정을 적용하고 있습니다.";
            // A minimal settings file is created first when none exists at the installer's
            // settings path, and only then is the install run.
            var settingsPath = _ue4ssInstaller.GetPalModSettingsPath();
            if (!File.Exists(settingsPath))
            {
                await _palModSettings.CreateMinimalAsync(settingsPath);
            }

            var result = await _ue4ssInstaller.InstallOrRepairAsync(_lastDiscovery.WorkshopRootPath);
            _notify(result.Message);
            // Leaves search mode and clears the query, so the reload after install shows the full
            // downloaded list.
            _showSearchResults = false;
            _searchResults = Array.Empty<SteamWorkshopSearchItem>();
            SearchBox.Clear();
            installationCompleted = true;
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            _log.Error($"UE4SS 설치 실패: {ex.Message}");
            _notify($"UE4SS 설치 실패: {ex.Message}");
            MessageBox.Show(ex.Message, "UE4SS 설치 실패", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            _operationInProgress = false;
            SetLoadingState(false);
            // Redraws the setup panel from the old snapshot to clear the busy state even on
            // failure; the fresh state only comes from the refresh below.
            UpdateSetupStatus();
        }

        // The refresh runs after the finally block so it loads with _operationInProgress already
        // cleared and the rows render unlocked.
        if (installationCompleted)
        {
            await RefreshAsync();
        }
    }

    private async Task RunModOperationAsync(WorkshopModItem mod, string operation)
    {
        // Rechecked on entry because menu items such as remove are not tied to the lock; a locked
        // mod is silently ignored.
        var lockReason = GetWriteLockReason(mod);
        if (!string.IsNullOrWhiteSpace(lockReason))
        {
            return;
        }

        if (operation == "apply")
        {
            var confirm = MessageBox.Show(
                Window.GetWindow(this),
                "MOD 사용 전 데이터 유실과 호환성 위험을 확인했습니다.\n이 MOD를 서버에 설치하시겠습니까?",
                "MOD 설치 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }
        }

        if (operation == "deactivate")
        {
            var confirm = MessageBox.Show(Window.GetWindow(this), $"{mod.DisplayName} MOD를 비활성화하시겠습니까?\n다음 서버 시작부터 적용되지 않습니다.", "MOD 비활성화 확인", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Applies only to apply and activate; declining leaves the server setting as is and the
        // operation still goes ahead.
        if (operation is "apply" or "activate" && !_snapshot.AllowClientMod)
        {
            var confirmClient = MessageBox.Show(
                "이 서버는 현재 클라이언트 MOD 사용자의 접속을 허용하지 않습니다.\nbAllowClientMod를 True로 변경할까요?\n\n거절해도 MOD 적용은 계속할 수 있습니다.",
                "클라이언트 MOD 접속 설정",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirmClient == MessageBoxResult.Yes)
            {
                await _modManager.EnableClientModsAsync();
            }
        }

        // Remove is confirmed last, after any client-mod prompt, which only the apply and activate
        // paths can show.
        if (operation == "remove")
        {
            var confirm = MessageBox.Show($"{mod.DisplayName} 서버 복사본을 제거하시겠습니까?\nSteam Workshop 원본은 삭제하지 않습니다.", "MOD 제거 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }
        }

        try
        {
            _operationInProgress = true;
            _busyWorkshopId = mod.WorkshopId;
            // Redrawing with both flags set locks every row and marks this one busy while the
            // manager works.
            RenderMods();
            // The operation string comes from GetPrimaryAction or the remove menu; any other value
            // throws and is reported through the same catch as a failed operation.
            var result = operation switch
            {
                "apply" => await _modManager.ApplyAsync(mod, _snapshot),
                "update" => await _modManager.UpdateAsync(mod, _snapshot),
                "activate" => await _modManager.ActivateAsync(mod, _snapshot),
                "deactivate" => await _modManager.DeactivateAsync(mod, _snapshot),
                "remove" => await _modManager.RemoveAsync(mod, _snapshot),
                _ => throw new InvalidOperationException("알 수 없는 MOD 작업입니다.")
            };
            _notify(result.Message);
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            _notify($"MOD 작업 실패: {ex.Message}");
            MessageBox.Show(ex.Message, "MOD 작업 실패", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            _operationInProgress = false;
            _busyWorkshopId = string.Empty;
            // The snapshot is always reloaded after a write, success or failure, so the rows
            // reflect the server's actual state.
            await RefreshAsync();
        }
    }

    private async Task ConvertWorkshopModeAsync()
    {
        // Runs only when the snapshot reports a root conflict; otherwise the button click does
        // nothing.
        if (!_snapshot.HasWorkshopRootConflict)
        {
            return;
        }

        var confirm = MessageBox.Show("WorkshopRootDir 설정을 주석 처리하고 T2 선택 관리 모드로 전환하시겠습니까?\nPalModSettings.ini는 먼저 백업되며 Steam Workshop 원본은 변경하지 않습니다.", "T2 선택 관리 모드 전환", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            _operationInProgress = true;
            SetLoadingState(true);
            await _modManager.ConvertToSelectedManagementAsync(_snapshot.PalModSettingsPath);
            _notify("T2 선택 관리 모드로 전환했습니다.");
            // Reloads inside the try, so a failed conversion skips the refresh and only sends a
            // notification, with no message box.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            _notify($"관리 모드 전환 실패: {ex.Message}");
        }
        finally
        {
            _operationInProgress = false;
            SetLoadingState(false);
            // The refresh above rendered its rows while the flag was still set; this redraws them
            // unlocked.
            RenderMods();
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins: mod problems, running server, another
    /// operation (here or in the manager), a root conflict, then loader readiness. For example, a
    /// compatible mod while the server runs gets the server message even when the loader is
    /// missing.
    /// </summary>
    private string GetWriteLockReason(WorkshopModItem mod)
    {
        if (!mod.IsServerCompatible || mod.HasDuplicatePackageName || !string.IsNullOrWhiteSpace(mod.ErrorText))
        {
            // Incompatible mods, duplicate package names and mods with errors share this branch;
            // the mod's own error text is preferred over the generic message.
            return string.IsNullOrWhiteSpace(mod.ErrorText)
                ? "Dedicated Server에 적용할 수 없는 MOD입니다."
                : mod.ErrorText;
        }

        if (_serverService.IsServerRunning())
        {
            return "게임서버 실행 중에는 변경할 수 없습니다.";
        }

        if (_operationInProgress || _modManager.IsOperationInProgress)
        {
            return "다른 MOD 작업이 진행 중입니다.";
        }

        if (_snapshot.HasWorkshopRootConflict)
        {
            return "Workshop 직접 연결 설정을 먼저 해제해주세요.";
        }

        return _snapshot.Ue4ssStatus.CanApplyMods ? string.Empty : "UE4SS 설치가 필요합니다.";
    }

    private async Task AutoDetectAsync()
    {
        // Clears the stored root path, saves the settings and reloads; RefreshAsync handles its
        // own errors, so the notification below is sent even when nothing is found.
        _settings.PalworldWorkshopRootPath = string.Empty;
        await _settingsService.SaveAsync(_settings);
        await RefreshAsync();
        _notify("Steam Workshop 경로를 자동으로 탐색했습니다.");
    }

    private async Task SelectFolderAsync()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Palworld Workshop content\\1623730 폴더를 선택해주세요.",
            Multiselect = false,
            InitialDirectory = Directory.Exists(_settings.PalworldWorkshopRootPath)
                ? _settings.PalworldWorkshopRootPath
                : string.Empty
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The folder is checked by the discovery service before anything is saved, so an invalid
        // pick leaves the settings unchanged.
        if (!_workshopDiscovery.IsValidWorkshopRoot(dialog.FolderName))
        {
            MessageBox.Show("선택한 폴더에서 Palworld Workshop Info.json을 찾지 못했습니다.", "Workshop 경로 확인", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Normalised to a full path before saving.
        _settings.PalworldWorkshopRootPath = Path.GetFullPath(dialog.FolderName);
        await _settingsService.SaveAsync(_settings);
        await RefreshAsync();
        _notify("Palworld Workshop 경로를 저장했습니다.");
    }

    private void CopyDiagnostics()
    {
        // Clipboard access can throw when another process holds the clipboard, so failures are
        // caught and reported rather than left to escape the click handler.
        try
        {
            // Combines the current snapshot with the last error message recorded by this view.
            Clipboard.SetText(_diagnostics.Build(_snapshot, _lastError));
            _notify("MOD 진단 정보를 클립보드에 복사했습니다.");
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            _notify($"진단 정보 복사 실패: {ex.Message}");
        }
    }

    private void CopyModDiagnostics(WorkshopModItem mod)
    {
        // Raw field values are written line by line, without dash substitution, so empty fields
        // appear blank in the copied text.
        var builder = new StringBuilder();
        builder.AppendLine($"MOD: {mod.DisplayName}");
        builder.AppendLine($"Workshop ID: {mod.WorkshopId}");
        builder.AppendLine($"PackageName: {mod.PackageName}");
        builder.AppendLine($"Version: {mod.Version}");
        builder.AppendLine($"Deployment: {FormatDeploymentTypes(mod.DeploymentTypes)}");
        builder.AppendLine($"Server compatible: {mod.IsServerCompatible}");
        builder.AppendLine($"Copied: {mod.IsCopiedToServer}");
        builder.AppendLine($"Active: {mod.IsActive}");
        builder.AppendLine($"Update available: {mod.IsUpdateAvailable}");
        builder.AppendLine($"Status: {mod.StatusText}");
        builder.AppendLine($"Error: {mod.ErrorText}");
        Clipboard.SetText(builder.ToString());
        _notify($"{mod.DisplayName} 진단 정보를 복사했습니다.");
    }

    private void ShowModDetails(WorkshopModItem mod)
    {
        var details = $"이름: {mod.DisplayName}\n" +
                      $"Workshop ID: {mod.WorkshopId}\n" +
                      $"PackageName: {EmptyAsDash(mod.PackageName)}\n" +
                      $"버전: {EmptyAsDash(mod.Version)}\n" +
                      $"유형: {FormatDeploymentTypes(mod.DeploymentTypes)}\n" +
                      $"서버 지원: {(mod.IsServerCompatible ? "지원" : "미지원")}\n" +
                      $"원본 경로: {mod.SourceFolderPath}\n" +
                      $"상태: {mod.StatusText}";
        // The reason line is added only when the mod carries error text.
        if (!string.IsNullOrWhiteSpace(mod.ErrorText))
        {
            details += $"\n적용 불가 사유: {mod.ErrorText}";
        }

        MessageBox.Show(details, "MOD 상세 정보", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenUe4ssInstallFolder()
    {
        // Opens the same path shown in the detail panel: the native install folder if it exists,
        // else the server workshop path.
        OpenFolder(
            Directory.Exists(_ue4ssStatus.NativeInstallPath)
                ? _ue4ssStatus.NativeInstallPath
                : _ue4ssStatus.ServerWorkshopPath);
    }

    private void OpenWorkshopFolder()
    {
        // Does nothing when no root is known; OpenFolder also ignores a path that does not exist.
        if (!string.IsNullOrWhiteSpace(_lastDiscovery.WorkshopRootPath))
        {
            OpenFolder(_lastDiscovery.WorkshopRootPath);
        }
    }

    private void OpenLogFolder()
    {
        // The folder is created first so OpenFolder's existence check passes on first use.
        Directory.CreateDirectory(_log.LogFolderPath);
        OpenFolder(_log.LogFolderPath);
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // In search mode the header refresh re-runs the Steam search with the current text instead
        // of reloading local mods.
        if (_showSearchResults)
        {
            await SearchSteamWorkshopAsync();
            return;
        }

        await RefreshAsync();
    }
    private void OpenWorkshopButton_Click(object sender, RoutedEventArgs e) => OpenWorkshop();

    private async void SetupPrimaryActionButton_Click(object sender, RoutedEventArgs e)
    {
        // Dispatches whatever UpdateSetupStatus chose last; Completed does nothing, and Refresh
        // falls to the default branch.
        switch (_setupAction)
        {
            case SetupAction.AutoDetectWorkshop:
                await AutoDetectAsync();
                break;
            case SetupAction.OpenUe4ssWorkshop:
                // The loader's Workshop ID is read from the manifest on each click.
                OpenUe4ssWorkshop(_manifestService.Load());
                break;
            case SetupAction.InstallUe4ss:
                await InstallOrRepairUe4ssAsync();
                break;
            case SetupAction.ResolveConflict:
                await ConvertWorkshopModeAsync();
                break;
            case SetupAction.Completed:
                break;
            default:
                await RefreshAsync();
                break;
        }
    }
    private void SetupMoreButton_Click(object sender, RoutedEventArgs e)
    {
        // A left click opens the button's context menu; setting PlacementTarget first anchors the
        // menu to the button.
        if (sender is Button button && button.ContextMenu is not null)
        {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
        }
    }
    private void OpenUe4ssWorkshopMenu_Click(object sender, RoutedEventArgs e) => OpenUe4ssWorkshop(_manifestService.Load());
    private void OpenUe4ssFolderMenu_Click(object sender, RoutedEventArgs e) => OpenUe4ssInstallFolder();
    private void OpenWorkshopFolderMenu_Click(object sender, RoutedEventArgs e) => OpenWorkshopFolder();
    private async void SelectWorkshopFolderMenu_Click(object sender, RoutedEventArgs e) => await SelectFolderAsync();
    private void CopyDiagnosticsMenu_Click(object sender, RoutedEventArgs e) => CopyDiagnostics();
    private void OpenLogFolderMenu_Click(object sender, RoutedEventArgs e) => OpenLogFolder();
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_viewReady)
        {
            return;
        }

        SearchWatermark.Visibility = string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Typing filters the local list live; in search mode the shown results only change on
        // Enter or the search button.
        if (!_showSearchResults)
        {
            RenderMods();
        }
    }

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marked handled so Enter does nothing more in the text box before the search starts.
        e.Handled = true;
        await SearchSteamWorkshopAsync();
    }

    private async void SteamSearchButton_Click(object sender, RoutedEventArgs e)
    {
        await SearchSteamWorkshopAsync();
    }

    private void DownloadedModsButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns to the local list; any text still in the search box keeps filtering it.
        _showSearchResults = false;
        RenderMods();
    }

    private async void EmptyPrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        switch (_emptyStateAction)
        {
            case EmptyStateAction.AutoDetect:
                await AutoDetectAsync();
                break;
            case EmptyStateAction.ResetFilter:
                // Clearing the box fires TextChanged, and the explicit RenderMods after leaving
                // search mode ensures the list is redrawn either way.
                SearchBox.Clear();
                _showSearchResults = false;
                RenderMods();
                break;
            default:
                OpenWorkshop();
                break;
        }
    }

    private async void EmptySecondaryButton_Click(object sender, RoutedEventArgs e) => await SelectFolderAsync();
    private async void ModPrimaryAction_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the row view model from the template; other senders are
        // ignored.
        if (sender is not Button { DataContext: WorkshopModRowViewModel row })
        {
            return;
        }

        // Search rows carry "download" or "show"; local rows carry one of the write operations
        // from GetPrimaryAction.
        if (row.PrimaryAction == "download")
        {
            await DownloadWorkshopItemAsync(row.Source);
        }
        else if (row.PrimaryAction == "show")
        {
            ShowDownloadedMod(row.Source.WorkshopId);
        }
        else
        {
            await RunModOperationAsync(row.Source, row.PrimaryAction);
        }
    }
    private void ModMoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            OpenRowMenu(button);
        }
    }

    private void OpenRowMenu(Button source)
    {
        // Walks up the visual tree from the button to the row border tagged "ModRow", so the same
        // context menu serves right-click and the more button.
        DependencyObject? current = source;
        while (current is not null)
        {
            if (current is Border { Tag: "ModRow", ContextMenu: { } menu })
            {
                // With the button as PlacementTarget, the menu appears there and its items inherit
                // the button's DataContext, which is the row view model that GetRow reads.
                menu.PlacementTarget = source;
                menu.IsOpen = true;
                return;
            }

            current = VisualTreeHelper.GetParent(current);
        }
    }
    /// <summary>
    /// The Workshop ID is escaped before being put into the URL query.
    /// </summary>
    private void ModWorkshopPageMenu_Click(object sender, RoutedEventArgs e) { if (GetRow(sender) is { } row) OpenExternal($"https://steamcommunity.com/sharedfiles/filedetails/?id={Uri.EscapeDataString(row.Source.WorkshopId)}"); }
    /// <summary>
    /// Source may be null-checked here because search rows carry a minimal item; an empty copy path
    /// opens nothing.
    /// </summary>
    private void ModServerFolderMenu_Click(object sender, RoutedEventArgs e) { if (GetRow(sender) is { } row && row.Source?.ServerCopyPath is { Length: > 0 }) OpenFolder(row.Source.ServerCopyPath); }
    private void ModDetailsMenu_Click(object sender, RoutedEventArgs e) { if (GetRow(sender) is { } row) ShowModDetails(row.Source); }
    private void ModDiagnosticsMenu_Click(object sender, RoutedEventArgs e) { if (GetRow(sender) is { } row) CopyModDiagnostics(row.Source); }
    private async void ModRemoveMenu_Click(object sender, RoutedEventArgs e) { if (GetRow(sender) is { } row) await RunModOperationAsync(row.Source, "remove"); }
    /// <summary>
    /// Resolves the row view model from the menu item's inherited DataContext; returns null for any
    /// other sender.
    /// </summary>
    private static WorkshopModRowViewModel? GetRow(object sender) => sender is FrameworkElement { DataContext: WorkshopModRowViewModel row } ? row : null;

    private static string GetPrimaryAction(WorkshopModItem mod)
    {
        // Example: not copied gives apply; copied with an update gives update; copied and active
        // gives deactivate; copied and inactive gives activate.
        if (!mod.IsCopiedToServer) return "apply";
        if (mod.IsUpdateAvailable) return "update";
        return mod.IsActive ? "deactivate" : "activate";
    }

    private static string GetModStateText(WorkshopModItem mod)
    {
        // Client-only comes first, so a client-only mod with an error still shows the client
        // label; update availability outranks active.
        if (mod.IsClientOnly) return "클라이언트용";
        if (!string.IsNullOrWhiteSpace(mod.ErrorText)) return "적용 불가";
        if (!mod.IsServerCompatible) return "서버 미지원";
        if (mod.IsUpdateAvailable) return "업데이트 가능";
        if (mod.IsActive) return "적용 중";
        return mod.IsCopiedToServer ? "비활성" : "서버용";
    }

    private static string GetModStateKind(WorkshopModItem mod)
    {
        // Kinds match the DataTrigger values in the row template; neutral has no trigger and keeps
        // the default muted style.
        if (mod.IsClientOnly) return "warning";
        if (!string.IsNullOrWhiteSpace(mod.ErrorText)) return "danger";
        if (!mod.IsServerCompatible) return "warning";
        if (mod.IsUpdateAvailable) return "primary";
        return mod.IsActive ? "success" : "neutral";
    }

    private static bool IsUe4ssError(Ue4ssInstallState state) =>
        state is Ue4ssInstallState.Broken or Ue4ssInstallState.InvalidPackage or Ue4ssInstallState.Incompatible;

    /// <summary>
    /// Blank search matches everything. Display names match case-insensitively by the current
    /// culture; package names and IDs use ordinal ignore-case substring matching.
    /// </summary>
    private static bool MatchesSearch(WorkshopModItem mod, string search)
    {
        return string.IsNullOrWhiteSpace(search) ||
               mod.DisplayName.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
               mod.PackageName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               mod.WorkshopId.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatDeploymentTypes(IReadOnlyList<WorkshopModDeploymentType> types)
    {
        // An empty list shows a dash; otherwise enum names are joined with slashes.
        return types.Count == 0 ? "-" : string.Join(" / ", types.Select(type => type.ToString()));
    }

    private static string GetUe4ssStateText(Ue4ssInstallState state)
    {
        return state switch
        {
            Ue4ssInstallState.ServerNotInstalled => "서버 미설치",
            Ue4ssInstallState.WorkshopNotFound => "설치되지 않음",
            Ue4ssInstallState.WorkshopDownloaded => "다운로드 완료",
            Ue4ssInstallState.ServerCopyReady => "서버 복사 준비",
            Ue4ssInstallState.RestartRequired => "설치 준비 완료",
            Ue4ssInstallState.Ready => "정상 설치됨",
            Ue4ssInstallState.UpdateAvailable => "업데이트 가능",
            Ue4ssInstallState.Broken => "설치 손상",
            Ue4ssInstallState.InvalidPackage => "패키지 오류",
            Ue4ssInstallState.Incompatible => "서버 미지원",
            _ => state.ToString()
        };
    }

    private static void OpenWorkshop() => OpenExternal(WorkshopUrl);

    private static void OpenUe4ssWorkshop(ModRuntimeManifest manifest) =>
        OpenExternal($"https://steamcommunity.com/sharedfiles/filedetails/?id={Uri.EscapeDataString(manifest.Ue4ss.WorkshopId)}");

    private static void OpenFolder(string path)
    {
        if (Directory.Exists(path))
        {
            // UseShellExecute lets the shell open the folder in the file manager; nothing happens
            // when the path does not exist.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
    }

    private static void OpenExternal(string url)
    {
        // UseShellExecute is needed for a URL, which opens in the default browser; unlike
        // OpenFolder there is no existence check.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }

    /// <summary>
    /// Whitespace-only values also become a dash.
    /// </summary>
    private static string EmptyAsDash(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value;

    /// <summary>
    /// Action behind the empty-state primary button, kept in _emptyStateAction; OpenWorkshop is the
    /// fallback label and behavior.
    /// </summary>
    private enum EmptyStateAction
    {
        OpenWorkshop,
        AutoDetect,
        ResetFilter
    }

    /// <summary>
    /// Action behind the setup panel's primary button; Refresh also covers every case the click
    /// handler does not name.
    /// </summary>
    private enum SetupAction
    {
        Refresh,
        AutoDetectWorkshop,
        OpenUe4ssWorkshop,
        InstallUe4ss,
        ResolveConflict,
        Completed
    }

    /// <summary>
    /// Colour and glyph choice for a setup step in SetSetupStep; Neutral takes the switch's default
    /// muted styling.
    /// </summary>
    private enum SetupStepState
    {
        Neutral,
        Complete,
        Action,
        Warning,
        Error
    }
}
