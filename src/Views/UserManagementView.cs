/*
 * Builds a player-management panel entirely in code, and the constructor starts a first refresh
 * right after building the layout. RefreshPlayersAsync clears the list, asks the REST service for
 * players and builds one row per player. The shared _selectedPlayer field is set by clicking a row
 * or checking its radio button, and every refresh resets it. Kick and ban follow one path: confirm
 * in a message box, check that _getState reports Running and that the player has a user ID, call
 * the service, then wait briefly and refresh. Errors from these steps are shown in the status
 * text, the output box and the _notify callback instead of escaping to the caller.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DralaTra.Models;
using DralaTra.Services;

namespace DralaTra.Views;

public sealed class UserManagementView : UserControl
{
    private readonly PalworldRestApiService _restApiService;
    /// <summary>
    /// Called at each action rather than cached, so the running check reflects the server state
    /// when the button is pressed.
    /// </summary>
    private readonly Func<ServerRuntimeState> _getState;
    /// <summary>
    /// Receives a short message for each refresh, kick or ban outcome; what happens to it is up to
    /// the caller.
    /// </summary>
    private readonly Action<string> _notify;
    private readonly StackPanel _playersPanel = new();
    private readonly TextBlock _statusText = UiFactory.CreateValueText();
    private readonly TextBox _apiOutputBox = UiFactory.CreateTerminalOutput();
    /// <summary>
    /// Set by row clicks and radio checks, and cleared at the start of every refresh, so a
    /// selection never refers to a row from an earlier list; the toolbar kick and ban buttons act
    /// on it.
    /// </summary>
    private PalworldRestPlayer? _selectedPlayer;
    /// <summary>
    /// Blocks overlapping refreshes; a call made while one is in progress returns at once and is
    /// not queued.
    /// </summary>
    private bool _isRefreshing;

    public UserManagementView(PalworldRestApiService restApiService, Func<ServerRuntimeState> getState, Action<string> notify)
    {
        _restApiService = restApiService;
        _getState = getState;
        _notify = notify;

        Content = Build();

        // The task is discarded because RefreshPlayersAsync catches its own exceptions; if the
        // server is not running, the list shows that error instead of players.
        _ = RefreshPlayersAsync();
    }

    private UIElement Build()
    {
        var root = UiFactory.CreateRoot(
            "유저관리",
            "Palworld 공식 REST API로 현재 접속자를 조회하고 선택한 사용자를 강퇴하거나 추방합니다.");

        var stack = UiFactory.GetRootStack(root);

        stack.Children.Add(UiFactory.CreateCard(
            "접속 유저 목록",
            "서버에서 제공하는 실시간 접속 정보를 불러옵니다.",
            UiFactory.CreateButtonRow(
                UiFactory.UseCompactButtonText(UiFactory.CreateActionButton("목록 새로고침", () => _ = RefreshPlayersAsync())),
                UiFactory.UseCompactButtonText(UiFactory.CreateGhostButton("선택 유저 강퇴", () => _ = KickSelectedPlayerAsync())),
                UiFactory.UseCompactButtonText(UiFactory.CreateGhostButton("선택 유저 추방", () => _ = BanSelectedPlayerAsync()))),
            UiFactory.CreateInfoRow("상태", _statusText),
            CreatePlayerListSurface()));

        _apiOutputBox.MinHeight = 120;

        stack.Children.Add(UiFactory.CreateTerminalCard(
            "REST API 조회 상태",
            "마지막 접속자 조회 결과를 표시합니다.",
            _apiOutputBox));

        return root;
    }

    private Border CreatePlayerListSurface()
    {
        var border = new Border
        {
            MinHeight = 230,
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(12),
            Background = UiFactory.NeutralSoftBrush,
            BorderBrush = UiFactory.BorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7)
        };

        // Only _playersPanel is cleared and refilled on refresh; the border and scroller are built
        // once.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _playersPanel
        };

        border.Child = scroll;
        return border;
    }

    private async Task RefreshPlayersAsync()
    {
        if (_isRefreshing)
        {
            return;
        }

        _isRefreshing = true;

        try
        {
            // This throws before the list is cleared, and the catch block then replaces the rows
            // with the error message.
            EnsureServerRunning();
            // Clearing the selection along with the rows means the toolbar buttons ask for a
            // selection again until the operator picks from the new list.
            _selectedPlayer = null;
            _playersPanel.Children.Clear();
            _statusText.Text = "접속 유저를 조회하는 중입니다...";

            var players = await _restApiService.GetPlayersAsync();

            // The endpoint text is a fixed label written here, not read from the service's
            // request.
            _apiOutputBox.Text =
                $"[REST API] GET /v1/api/players{Environment.NewLine}" +
                $"조회 시각: {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}" +
                $"현재 접속자: {players.Count}명";

            // An empty list returns early without calling _notify, so only a refresh that finds
            // players sends a notification.
            if (players.Count == 0)
            {
                _statusText.Text = "현재 접속 중인 유저가 없습니다.";
                _playersPanel.Children.Add(CreateEmptyRow("현재 접속 중인 유저가 없습니다."));
                return;
            }

            foreach (var player in players)
            {
                _playersPanel.Children.Add(CreatePlayerRow(player));
            }

            _statusText.Text = $"{players.Count}명의 유저가 접속 중입니다.";
            _notify("REST API에서 접속 유저 목록을 새로고침했습니다.");
        }
        catch (Exception ex)
        {
            _statusText.Text = "유저 목록을 불러오지 못했습니다.";
            // Clears again so that a failure partway through the row-building loop leaves no
            // partial list behind.
            _playersPanel.Children.Clear();
            _playersPanel.Children.Add(CreateEmptyRow(ex.Message));
            _apiOutputBox.Text = "[REST API 오류]" + Environment.NewLine + ex.Message;
            _notify("유저 목록 조회 실패: " + ex.Message);
        }
        finally
        {
            // Resets the guard even when the refresh fails, so later refreshes are not blocked.
            _isRefreshing = false;
        }
    }

    private Border CreatePlayerRow(PalworldRestPlayer player)
    {
        // Every row shares this group name, so checking one radio unchecks all the others in the
        // panel.
        var radio = new RadioButton
        {
            GroupName = "ConnectedPlayers",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };

        var nameText = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(player.Name) ? "이름 없음" : player.Name,
            FontFamily = UiFactory.BoldFont,
            FontSize = 16,
            Foreground = UiFactory.TextPrimaryBrush,
            VerticalAlignment = VerticalAlignment.Center
        };

        var detailText = new TextBlock
        {
            Text = BuildPlayerDetail(player),
            FontFamily = UiFactory.MediumFont,
            FontSize = 13,
            Foreground = UiFactory.MutedBrush,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        // The row buttons act on the captured player directly and skip _selectedPlayer, so kicking
        // from a row needs no prior selection.
        var kickButton = UiFactory.CreateTinyButton("강퇴", () => _ = KickPlayerAsync(player));
        kickButton.HorizontalAlignment = HorizontalAlignment.Right;
        kickButton.Margin = new Thickness(10, 0, 0, 0);
        ((TextBlock)kickButton.Content).Foreground = UiFactory.RedBrush;
        kickButton.Background = new SolidColorBrush(Color.FromRgb(255, 241, 241));
        kickButton.BorderBrush = UiFactory.RedBrush;

        var banButton = UiFactory.CreateTinyButton("추방", () => _ = BanPlayerAsync(player));
        banButton.HorizontalAlignment = HorizontalAlignment.Right;
        banButton.Margin = new Thickness(6, 0, 0, 0);
        ((TextBlock)banButton.Content).Foreground = UiFactory.RedBrush;
        banButton.Background = new SolidColorBrush(Color.FromRgb(255, 241, 241));
        banButton.BorderBrush = UiFactory.RedBrush;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The fixed 275-unit detail column keeps the buttons lined up across rows; longer detail
        // text is cut with an ellipsis.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(275) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(radio);

        Grid.SetColumn(nameText, 1);
        grid.Children.Add(nameText);

        Grid.SetColumn(detailText, 2);
        grid.Children.Add(detailText);

        Grid.SetColumn(kickButton, 3);
        grid.Children.Add(kickButton);

        Grid.SetColumn(banButton, 4);
        grid.Children.Add(banButton);

        var row = new Border
        {
            Height = 52,
            Padding = new Thickness(12, 0, 10, 0),
            Margin = new Thickness(0, 0, 0, 8),
            Background = UiFactory.CardBrush,
            BorderBrush = UiFactory.BorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Child = grid
        };

        // Select updates the status text. Setting IsChecked there also raises Checked, which
        // assigns the same player again.
        row.MouseLeftButtonDown += (_, _) => Select(player, radio, nameText.Text);

        // This handler only records the player and leaves the status text unchanged.
        radio.Checked += (_, _) =>
        {
            _selectedPlayer = player;
        };

        return row;
    }

    private void Select(PalworldRestPlayer player, RadioButton radio, string displayName)
    {
        _selectedPlayer = player;
        radio.IsChecked = true;
        _statusText.Text = "선택됨: " + displayName;
    }

    private static string BuildPlayerDetail(PalworldRestPlayer player)
    {
        // Prefers AccountName and falls back to UserId. For example, with an empty AccountName,
        // UserId "u123", Level 12 and Ping 47.6, this gives "u123 · Lv.12 · 48ms". Math.Round
        // rounds halves to even, so 48.5 shows as 48ms.
        var id = string.IsNullOrWhiteSpace(player.AccountName) ? player.UserId : player.AccountName;
        return $"{id} · Lv.{player.Level} · {Math.Round(player.Ping)}ms";
    }

    /// <summary>
    /// Used both for the empty-list message and for exception messages; wrapping keeps long error
    /// text inside the row width.
    /// </summary>
    private static Border CreateEmptyRow(string text)
    {
        var border = new Border
        {
            Height = 74,
            Padding = new Thickness(16),
            Background = UiFactory.CardBrush,
            BorderBrush = UiFactory.BorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Child = new TextBlock
            {
                Text = text,
                FontFamily = UiFactory.MediumFont,
                FontSize = 15,
                Foreground = UiFactory.MutedBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            }
        };

        return border;
    }

    private async Task KickSelectedPlayerAsync()
    {
        // Only the selection is checked here; the server state and user ID are checked in
        // KickPlayerAsync after the operator confirms.
        if (_selectedPlayer == null)
        {
            MessageBox.Show("강퇴할 유저를 먼저 선택해주세요.", "유저관리", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await KickPlayerAsync(_selectedPlayer);
    }

    private async Task BanSelectedPlayerAsync()
    {
        if (_selectedPlayer == null)
        {
            MessageBox.Show("추방할 유저를 먼저 선택해주세요.", "유저관리", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await BanPlayerAsync(_selectedPlayer);
    }

    private async Task KickPlayerAsync(PalworldRestPlayer player)
    {
        // Falls back to UserId for the prompt, unlike the row label, which shows a placeholder
        // when the name is blank.
        var displayName = string.IsNullOrWhiteSpace(player.Name) ? player.UserId : player.Name;

        var result = MessageBox.Show(
            displayName + " 유저를 서버에서 강퇴할까요?",
            "유저 강퇴",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the dialog, cancels without changing the
        // status text.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Checked after confirmation, so a server that stopped while the dialog was open is
            // still caught.
            EnsureServerRunning();
            EnsureUserId(player);

            await _restApiService.KickPlayerAsync(player.UserId, "관리자에 의해 서버에서 강퇴되었습니다.");

            _statusText.Text = displayName + " 유저를 강퇴했습니다.";
            _notify(displayName + " 유저 강퇴 완료");

            // Waits 500 ms before refreshing. If another refresh is already running, the
            // _isRefreshing guard drops this one and the list keeps the kicked player until the
            // next refresh.
            await Task.Delay(500);
            await RefreshPlayersAsync();
        }
        catch (Exception ex)
        {
            _statusText.Text = "강퇴 요청을 처리하지 못했습니다.";
            // Overwrites the last refresh log with the raw message only; the player list is left
            // as it was.
            _apiOutputBox.Text = ex.Message;
            _notify("유저 강퇴 실패: " + ex.Message);
        }
    }

    private async Task BanPlayerAsync(PalworldRestPlayer player)
    {
        // Differs from the kick path only in the extra warning line in the prompt, the message
        // texts and the service method called.
        var displayName = string.IsNullOrWhiteSpace(player.Name) ? player.UserId : player.Name;

        var result = MessageBox.Show(
            displayName + " 유저를 서버에서 추방할까요?" + Environment.NewLine + Environment.NewLine +
            "추방은 일반 강퇴보다 강한 조치입니다.",
            "유저 추방",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            EnsureServerRunning();
            EnsureUserId(player);

            await _restApiService.BanPlayerAsync(player.UserId, "관리자에 의해 서버에서 추방되었습니다.");

            _statusText.Text = displayName + " 유저를 추방했습니다.";
            _notify(displayName + " 유저 추방 완료");

            await Task.Delay(500);
            await RefreshPlayersAsync();
        }
        catch (Exception ex)
        {
            _statusText.Text = "추방 요청을 처리하지 못했습니다.";
            _apiOutputBox.Text = ex.Message;
            _notify("유저 추방 실패: " + ex.Message);
        }
    }

    private void EnsureServerRunning()
    {
        // Compares against Running only, so any other state value blocks both the list query and
        // the kick and ban calls.
        if (_getState() != ServerRuntimeState.Running)
        {
            throw new InvalidOperationException("서버가 실행 중일 때만 접속 유저 정보를 조회할 수 있습니다.");
        }
    }

    private static void EnsureUserId(PalworldRestPlayer player)
    {
        // Rejects IDs that are empty or only whitespace, because both service calls identify the
        // player by UserId alone.
        if (string.IsNullOrWhiteSpace(player.UserId))
        {
            throw new InvalidOperationException("선택한 유저의 플랫폼 ID를 확인할 수 없습니다.");
        }
    }
}
