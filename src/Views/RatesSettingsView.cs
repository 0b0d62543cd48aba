/*
 * Edits the game server's configuration file through a table-driven form and writes the whole form
 * back about 650 ms after the last change. The static field table decides the cards, their order,
 * and each input's type and range. Build turns it into inputs stored by key. LoadSettings fills
 * every input from the file under a loading flag. SaveSettings reloads the file, sets each input's
 * value onto it and saves, reporting the result in the status line and through the notify
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DralaTra.Models;
using DralaTra.Services;

namespace DralaTra.Views;

public sealed class RatesSettingsView : UserControl
{
    /// <summary>
    /// Each entry gives category, file key, label, input kind, minimum, maximum, step and integer
    /// flag; minimum, maximum and step are used only for Number entries.
    /// </summary>
    private static readonly RateFieldDefinition[] Fields =
    [
        new("서버 기본", "ServerName", "서버명", FieldKind.Text, 0, 0, 1, false),
        new("서버 기본", "ServerDescription", "서버 설명", FieldKind.Text, 0, 0, 1, false),
        new("서버 기본", "AdminPassword", "관리자 비밀번호", FieldKind.Text, 0, 0, 1, false),
        new("서버 기본", "ServerPassword", "서버 비밀번호", FieldKind.Text, 0, 0, 1, false),
        new("서버 기본", "ServerPlayerMaxNum", "최대 접속 인원", FieldKind.Number, 1, 64, 1, true),
        new("서버 기본", "PublicIP", "공인 IP", FieldKind.Text, 0, 0, 1, false),
        new("서버 기본", "PublicPort", "공인 포트", FieldKind.Number, 1, 65535, 1, true),
        new("서버 기본", "RCONEnabled", "RCON 활성화", FieldKind.Toggle, 0, 0, 1, false),
        new("서버 기본", "RCONPort", "RCON 포트", FieldKind.Number, 1, 65535, 1, true),

        new("게임 배율", "DayTimeSpeedRate", "낮 시간 속도", FieldKind.Number, 0.1, 10, 0.1, false),
        new("게임 배율", "NightTimeSpeedRate", "밤 시간 속도", FieldKind.Number, 0.1, 10, 0.1, false),
        new("게임 배율", "ExpRate", "경험치 배율", FieldKind.Number, 0.1, 20, 0.1, false),
        new("게임 배율", "PalCaptureRate", "포획 배율", FieldKind.Number, 0.1, 20, 0.1, false),
        new("게임 배율", "PalSpawnNumRate", "팰 출현 배율", FieldKind.Number, 0.1, 10, 0.1, false),

        new("전투 배율", "PlayerDamageRateAttack", "플레이어 공격", FieldKind.Number, 0.1, 10, 0.1, false),
        new("전투 배율", "PlayerDamageRateDefense", "플레이어 방어", FieldKind.Number, 0.1, 10, 0.1, false),
        new("전투 배율", "PalDamageRateAttack", "팰 공격", FieldKind.Number, 0.1, 10, 0.1, false),
        new("전투 배율", "PalDamageRateDefense", "팰 방어", FieldKind.Number, 0.1, 10, 0.1, false),

        new("자원/드롭", "CollectionDropRate", "채집 드롭", FieldKind.Number, 0.1, 10, 0.1, false),
        new("자원/드롭", "CollectionObjectHpRate", "채집 오브젝트 HP", FieldKind.Number, 0.1, 10, 0.1, false),
        new("자원/드롭", "CollectionObjectRespawnSpeedRate", "채집 리스폰", FieldKind.Number, 0.1, 10, 0.1, false),
        new("자원/드롭", "EnemyDropItemRate", "적 드롭", FieldKind.Number, 0.1, 10, 0.1, false),

        new("기타", "DeathPenalty", "사망 패널티", FieldKind.Text, 0, 0, 1, false),
        new("기타", "bIsPvP", "PvP", FieldKind.Toggle, 0, 0, 1, false),
        new("기타", "bEnableInvaderEnemy", "침입 이벤트", FieldKind.Toggle, 0, 0, 1, false),
        new("기타", "bEnableNonLoginPenalty", "비로그인 패널티", FieldKind.Toggle, 0, 0, 1, false),
        new("기타", "bEnableFastTravel", "빠른 이동", FieldKind.Toggle, 0, 0, 1, false),
        new("기타", "bIsStartLocationSelectByMap", "시작 위치 선택", FieldKind.Toggle, 0, 0, 1, false),
    ];

    private readonly PalworldServerService _serverService;
    private readonly PalworldSettingsEditorService _editor;
    private readonly Func<ServerRuntimeState> _getState;
    private readonly Action<string> _notify;
    /// <summary>
    /// Case-insensitive, so keys that differ only by case share one entry. The last input created
    /// replaces earlier ones here, while every created element stays on screen.
    /// </summary>
    private readonly Dictionary<string, ISettingInput> _inputs = new(StringComparer.OrdinalIgnoreCase);
    private readonly TextBlock _statusText = UiFactory.CreateValueText();
    /// <summary>
    /// Quiet period of 650 ms after the last change before the file is written.
    /// </summary>
    private readonly DispatcherTimer _autoSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(650) };
    private bool _isLoading;

    public RatesSettingsView(
        PalworldServerService serverService,
        PalworldSettingsEditorService editor,
        Func<ServerRuntimeState> getState,
        Action<string> notify)
    {
        _serverService = serverService;
        _editor = editor;
        _getState = getState;
        _notify = notify;
        _autoSaveTimer.Tick += (_, _) => SaveSettings();
        Content = Build();
        LoadSettings();
    }

    private UIElement Build()
    {
        var root = UiFactory.CreateRoot(
            "배율 설정",
            "값을 입력하거나 막대바를 드래그하면 자동으로 설정 파일에 반영됩니다.");

        var stack = (StackPanel)((ScrollViewer)root.Child).Content;
        // The status line sits above the cards and shows the loaded, pending, saved or error
        // state.
        stack.Children.Add(_statusText);

        // GroupBy keeps the order in which categories first appear, so the cards follow the table
        // from server basics down to miscellaneous.
        foreach (var group in Fields.GroupBy(static f => f.Category))
        {
            var elements = new List<UIElement>();

            foreach (var field in group)
            {
                var input = CreateInput(field);
                input.ValueChanged += (_, _) => ScheduleAutoSave();
                _inputs[field.Key] = input;
                elements.Add(input.Element);
            }

            stack.Children.Add(UiFactory.CreateCard(group.Key, "세이브 버튼 없이 변경 후 잠시 멈추면 자동 적용됩니다.", elements));
        }

        stack.Children.Add(UiFactory.CreateButtonRow(
            UiFactory.CreateGhostButton("다시 불러오기", LoadSettings)));

        return root;
    }

    /// <summary>
    /// Any kind other than Number or Toggle, including Text, gets a text input.
    /// </summary>
    private static ISettingInput CreateInput(RateFieldDefinition field) => field.Kind switch
    {
        FieldKind.Number => new NumericSettingControl(field.Label, field.Min, field.Max, field.Step, field.IsInteger),
        FieldKind.Toggle => new ToggleSettingControl(field.Label),
        _ => new TextSettingControl(field.Label)
    };

    private void LoadSettings()
    {
        try
        {
            _isLoading = true;
            // If Load throws, the inputs keep their earlier values and only the status line
            // changes.
            var settings = _editor.Load(_serverService.GetSettingsFilePath());

            foreach (var field in Fields)
            {
                // Keys missing from the file load as an empty string.
                _inputs[field.Key].Value = settings.Get(field.Key, "");
            }

            _statusText.Text = "설정 파일을 불러왔습니다.";
            _statusText.Foreground = UiFactory.CyanBrush;
        }
        catch (Exception exception)
        {
            _statusText.Text = exception.Message;
            _statusText.Foreground = Brushes.LightPink;
        }
        finally
        {
            // The flag is cleared in finally, so later edits still schedule saves even when
            // loading throws.
            _isLoading = false;
        }
    }

    private void ScheduleAutoSave()
    {
        if (_isLoading) return;

        _statusText.Text = "변경 사항 자동 적용 대기 중...";
        _statusText.Foreground = UiFactory.YellowBrush;
        // Restarting on each change means keystrokes less than 650 ms apart produce one write, 650
        // ms after the last keystroke.
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    private void SaveSettings()
    {
        _autoSaveTimer.Stop();

        try
        {
            // The file is read again just before writing, so only keys held in _inputs are
            // replaced and everything else comes from the file's current contents.
            var settings = _editor.Load(_serverService.GetSettingsFilePath());

            foreach (var pair in _inputs)
            {
                // Every input is written on each save, not only the inputs that changed.
                settings.Set(pair.Key, pair.Value.Value);
            }

            _editor.Save(_serverService.GetSettingsFilePath(), settings);
            // The extra sentence is added only while the server state is Running.
            var restartNote = _getState() == ServerRuntimeState.Running ? " 서버 재시작 후 적용되는 항목이 있을 수 있습니다." : string.Empty;
            _notify("설정이 자동 적용되었습니다." + restartNote);
            // Shows local time of day as hours, minutes and seconds.
            _statusText.Text = $"자동 적용 완료: {DateTime.Now:HH:mm:ss}";
            _statusText.Foreground = UiFactory.GreenBrush;
        }
        catch (Exception exception)
        {
            // The timer is already stopped, so a failed write is not retried until another change
            // schedules a save.
            _notify("설정 자동 적용 실패: " + exception.Message);
            _statusText.Text = exception.Message;
            _statusText.Foreground = Brushes.LightPink;
        }
    }
}
