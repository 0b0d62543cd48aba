/*
 * Builds a screen that turns the recommended setting definitions into cards grouped by category,
 * with one tile per setting whose input type follows the definition's type. Every input reports
 * edits through ValueChanged, which marks its key dirty and restarts a 650 ms timer. When the
 * timer fires, or the control unloads, the settings file is re-read, only the dirty keys are
 * written into it, and the file is saved. LoadSettings sets _isLoading while it fills the inputs
 * from the file, so those assignments do not schedule saves. After a save, the runtime state picks
 * the restart hint, and any risky value in the file adds a load warning to the notification.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DralaTra.Models;
using DralaTra.Services;

namespace DralaTra.Views;

/// <summary>
/// 팰월드 주요 배율과 환경 설정 화면
/// </summary>
public sealed class PalWorldRatesSettingsView : UserControl
{
    /// <summary>
    /// Lookup is case-insensitive, and a category missing from this table falls back to the default
    /// text in GetGroupDescription.
    /// </summary>
    private static readonly Dictionary<string, string> GroupDescriptions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["서버 기본"] = "서버 이름, 접속 인원, 공개 포트처럼 접속에 직접 영향을 주는 값입니다.",
            ["배율"] = "경험치, 포획률, 낮/밤 속도, 알 부화 시간처럼 플레이 템포를 조정합니다.",
            ["전투"] = "플레이어와 팰의 피해량, PvP, 사망 패널티 등 전투 규칙을 조정합니다.",
            ["생존/이동"] = "포만감, 스태미나, 빠른 이동 등 플레이 편의와 생존 규칙을 조정합니다.",
            ["거점/길드"] = "거점 수, 작업 팰 수, 길드 인원, 글로벌 팰박스 규칙을 관리합니다.",
            ["운영"] = "자동 저장, 채팅 제한, 드롭 아이템 수, 입장/퇴장 메시지를 관리합니다.",
            ["RCON / REST"] = "원격 관리 API와 명령어 접속 포트를 관리합니다.",
            ["고급/실험"] = "랜덤라이저처럼 월드 상태에 큰 영향을 줄 수 있는 실험 옵션입니다."
        };

    private readonly PalworldServerService _serverService;
    private readonly PalworldSettingsEditorService _editor;
    private readonly Func<ServerRuntimeState> _getState;
    private readonly Action<string> _notify;
    /// <summary>
    /// Build adds one entry per definition key, and LoadSettings and SaveSettings index it directly
    /// with the same keys. Two definition keys that differ only in case would share one entry, and
    /// the later one wins.
    /// </summary>
    private readonly Dictionary<string, IRateSettingInput> _inputs =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys edited since the last successful save. Only these are written back, so settings the
    /// user did not touch keep whatever value the file holds at save time.
    /// </summary>
    private readonly HashSet<string> _dirtyKeys =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each edit restarts this timer, so a burst of edits such as a slider drag produces a single
    /// save 650 ms after the last change instead of one write per step.
    /// </summary>
    private readonly DispatcherTimer _autoSaveTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(650)
    };
    private readonly TextBlock _statusText = UiFactory.CreateValueText();
    /// <summary>
    /// True only while LoadSettings pushes file values into the inputs, so that the ValueChanged
    /// events those assignments raise are ignored by ScheduleAutoSave.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Set by edits and by failed saves, and cleared by a successful load or save. SaveSettings and
    /// FlushPendingChanges do nothing while it is false.
    /// </summary>
    private bool _hasPendingChanges;

    public PalWorldRatesSettingsView(
        PalworldServerService serverService,
        PalworldSettingsEditorService editor,
        Func<ServerRuntimeState> getState,
        Action<string> notify)
    {
        _serverService = serverService;
        _editor = editor;
        _getState = getState;
        _notify = notify;
        // DispatcherTimer ticks on the UI thread, so SaveSettings can read the controls directly.
        _autoSaveTimer.Tick += (_, _) => SaveSettings();
        // Build must run before LoadSettings because LoadSettings writes into the inputs that
        // Build registers in _inputs.
        Content = Build();
        LoadSettings();
        // Saving on Unloaded keeps edits made in the last 650 ms from being lost when the screen
        // is left before the timer fires.
        Unloaded += (_, _) => FlushPendingChanges();
    }

    private UIElement Build()
    {
        var root = UiFactory.CreateRoot(
            "배율 설정",
            "웹패널의 PalWorldSettings.ini 상세 설정 UI를 기준으로 주요 배율과 환경 값을 카드형으로 조정합니다.");
        // The casts expect the root's child to be a ScrollViewer wrapping a StackPanel, and they
        // throw InvalidCastException if it is shaped differently.
        var stack = (StackPanel)((ScrollViewer)root.Child).Content;
        stack.Children.Add(CreateStatusBar());

        // GroupBy keeps categories in the order they first appear, and definitions inside a group
        // keep their list order, so card and tile order follow the definition list.
        foreach (var group in PalWorldSettingsDefinitionProvider.RecommendedDefinitions.GroupBy(d => d.Category))
        {
            var grid = new UniformGrid
            {
                Columns = 3,
                Margin = new Thickness(0, 4, 0, 0)
            };

            foreach (var definition in group)
            {
                var input = CreateInput(definition);
                // The closure captures this input so the dirty set records exactly the key that
                // changed.
                input.ValueChanged += (_, _) => ScheduleAutoSave(input.Key);
                _inputs[definition.Key] = input;
                grid.Children.Add(input.Element);
            }

            stack.Children.Add(
                CreateOptionGroup(group.Key, GetGroupDescription(group.Key), grid));
        }

        stack.Children.Add(UiFactory.CreateButtonRow(
            UiFactory.UseCompactButtonText(
                UiFactory.CreateGhostButton("파일에서 다시 읽기", LoadSettings))));

        return root;
    }

    private Border CreateStatusBar()
    {
        _statusText.Margin = new Thickness(0);
        var bar = new Border
        {
            Background = UiFactory.PrimarySoftBrush,
            BorderBrush = UiFactory.BorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 16),
            Child = _statusText
        };
        return bar;
    }

    private static Border CreateOptionGroup(
        string title,
        string subtitle,
        UIElement content)
    {
        return UiFactory.CreateCard(title, subtitle, content);
    }

    private static string GetGroupDescription(string group)
    {
        return GroupDescriptions.TryGetValue(group, out var description)
            ? description
            : "표시하지 않는 옵션은 삭제하지 않고 원본 설정 파일에 그대로 보존합니다.";
    }

    private static IRateSettingInput CreateInput(
        PalWorldSettingDefinition definition)
    {
        // Any other type value, including ones added later, falls back to a free-text box.
        return definition.Type switch
        {
            PalWorldSettingType.Integer => new RateNumericInput(definition, true),
            PalWorldSettingType.Float => new RateNumericInput(definition, false),
            PalWorldSettingType.Boolean => new RateToggleInput(definition),
            PalWorldSettingType.Enum => new RateSelectInput(definition),
            _ => new RateTextInput(definition)
        };
    }

    /// <summary>
    /// Wraps a control in a tile that shows the name and description. Subclasses forward their
    /// control's change events to RaiseValueChanged and convert between the control state and the
    /// string stored in the file.
    /// </summary>
    private abstract class RateInputBase : IRateSettingInput
    {
        protected RateInputBase(
            PalWorldSettingDefinition definition,
            UIElement control)
        {
            Key = definition.Key;
            // This runs before the subclass fields are assigned, so the tile may use only the
            // definition and the control passed in.
            Element = CreateTile(definition, control);
        }

        public event EventHandler? ValueChanged;
        public string Key { get; }
        public UIElement Element { get; }
        public abstract string Value { get; set; }

        protected void RaiseValueChanged()
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        protected static Border CreateTile(
            PalWorldSettingDefinition definition,
            UIElement control)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = definition.DisplayName,
                FontSize = 14,
                FontWeight = FontWeights.Black,
                FontFamily = UiFactory.BoldFont,
                Foreground = UiFactory.TextPrimaryBrush,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            panel.Children.Add(new TextBlock
            {
                Text = definition.Description,
                Margin = new Thickness(0, 5, 0, 10),
                MinHeight = 36,
                FontSize = 12,
                LineHeight = 17,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = UiFactory.MediumFont,
                Foreground = UiFactory.TextSecondaryBrush
            });
            panel.Children.Add(control);

            return new Border
            {
                Background = UiFactory.NeutralSoftBrush,
                BorderBrush = UiFactory.BorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(13),
                Margin = new Thickness(0, 0, 12, 12),
                MinHeight = 148,
                Child = panel
            };
        }
    }

    private sealed class RateTextInput : RateInputBase
    {
        private readonly TextBox _textBox;

        public RateTextInput(PalWorldSettingDefinition definition)
            : this(definition, UiFactory.CreateTextBox(false))
        {
        }

        /// <summary>
        /// This private constructor lets the single TextBox made by the public constructor reach
        /// both the base tile and the _textBox field.
        /// </summary>
        private RateTextInput(
            PalWorldSettingDefinition definition,
            TextBox textBox)
            : base(definition, textBox)
        {
            _textBox = textBox;
            PalWorldRatesSettingsView.ApplyInputColors(_textBox);
            // Every keystroke raises ValueChanged, and the view's timer handles debouncing.
            _textBox.TextChanged += (_, _) => RaiseValueChanged();
        }

        public override string Value
        {
            get => _textBox.Text;
            set => _textBox.Text = value;
        }
    }

    private sealed class RateSelectInput : RateInputBase
    {
        private readonly ComboBox _comboBox;

        public RateSelectInput(PalWorldSettingDefinition definition)
            : this(definition, CreateComboBox())
        {
        }

        private RateSelectInput(
            PalWorldSettingDefinition definition,
            ComboBox comboBox)
            : base(definition, comboBox)
        {
            _comboBox = comboBox;
            // A null EnumValues leaves the list empty, so Value then reads as an empty string.
            foreach (var value in definition.EnumValues ?? Array.Empty<string>())
                _comboBox.Items.Add(value);
            _comboBox.SelectionChanged += (_, _) => RaiseValueChanged();
        }

        public override string Value
        {
            // Returns an empty string when nothing is selected.
            get => _comboBox.SelectedItem?.ToString() ?? string.Empty;
            // Selection is matched against the string items added in the constructor, so the file
            // text must equal one of EnumValues to be selected.
            set => _comboBox.SelectedItem = value;
        }

        private static ComboBox CreateComboBox()
        {
            return new ComboBox
            {
                Height = 36,
                Padding = new Thickness(8, 3, 8, 3),
                FontFamily = UiFactory.MediumFont,
                FontSize = 14,
                Foreground = UiFactory.TextPrimaryBrush,
                Background = UiFactory.CardBrush,
                BorderBrush = UiFactory.BorderBrush
            };
        }
    }

    private sealed class RateToggleInput : RateInputBase
    {
        private readonly ToggleButton _toggle;

        public RateToggleInput(PalWorldSettingDefinition definition)
            : this(definition, CreateToggle())
        {
        }

        private RateToggleInput(
            PalWorldSettingDefinition definition,
            ToggleButton toggle)
            : base(definition, toggle)
        {
            _toggle = toggle;
            // The style is looked up in resources by key at runtime.
            _toggle.SetResourceReference(
                FrameworkElement.StyleProperty, "NativeOnOffToggleStyle");
            _toggle.Checked += (_, _) => RaiseValueChanged();
            _toggle.Unchecked += (_, _) => RaiseValueChanged();
        }

        public override string Value
        {
            // Writes "True" or "False" as the stored text, and a null IsChecked counts as False.
            get => _toggle.IsChecked == true ? "True" : "False";
            // bool.TryParse ignores case, so "true" checks the toggle, while text it rejects, such
            // as "1" or an empty string, leaves it unchecked.
            set => _toggle.IsChecked = bool.TryParse(value, out var flag) && flag;
        }

        private static ToggleButton CreateToggle()
        {
            var toggle = new ToggleButton
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            return toggle;
        }
    }

    /// <summary>
    /// Keeps a slider and a text box in step. _syncing stops each programmatic update from echoing
    /// back into the other control, and it lets each user edit raise ValueChanged exactly once.
    /// </summary>
    private sealed class RateNumericInput : RateInputBase
    {
        private readonly PalWorldSettingDefinition _definition;
        private readonly bool _isInteger;
        private readonly Slider _slider;
        private readonly TextBox _textBox;
        private bool _syncing;

        public RateNumericInput(
            PalWorldSettingDefinition definition, bool isInteger)
            : this(
                definition,
                isInteger,
                CreateSlider(definition, isInteger),
                UiFactory.CreateTextBox(false))
        {
        }

        private RateNumericInput(
            PalWorldSettingDefinition definition,
            bool isInteger,
            Slider slider,
            TextBox textBox)
            : base(definition, CreateNumericControl(slider, textBox))
        {
            _definition = definition;
            _isInteger = isInteger;
            _slider = slider;
            _textBox = textBox;
            PalWorldRatesSettingsView.ApplyInputColors(_textBox);
            _textBox.Width = 82;
            _textBox.HorizontalContentAlignment = HorizontalAlignment.Center;

            _textBox.TextChanged += (_, _) =>
            {
                // For example, typing "2.5" moves the slider under _syncing, so the slider handler
                // stays quiet and only this handler raises. Text that does not parse yet, such as
                // "-", raises nothing.
                SyncSliderFromText();
                if (!_syncing && double.TryParse(
                    _textBox.Text,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out _)) RaiseValueChanged();
            };

            // Leaving the box clamps and rounds the text through SetValue, which raises nothing
            // itself, so this explicit raise always marks the key dirty, even when the value did
            // not change.
            _textBox.LostFocus += (_, _) =>
            {
                ClampText();
                RaiseValueChanged();
            };

            _slider.ValueChanged += (_, _) =>
            {
                SyncTextFromSlider();
                if (!_syncing) RaiseValueChanged();
            };
        }

        public override string Value
        {
            get
            {
                // The getter does not clamp, so typed text such as "50" on a 0..10 setting is
                // saved as typed unless focus was lost first. Non-numeric text throws, and
                // SaveSettings catches that, shows the message and keeps the changes pending. For
                // integer settings FormatNumber rounds, so "2.6" is saved as "3".
                if (!double.TryParse(_textBox.Text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var number))
                    throw new InvalidOperationException(
                        $"{_definition.DisplayName} 값을 올바른 숫자로 입력해주세요.");
                return FormatNumber(number);
            }
            set
            {
                // File text that parses is clamped and rounded by SetValue. Other text is shown as
                // is and leaves the slider where it was.
                if (double.TryParse(value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var number))
                    SetValue(number);
                else
                    _textBox.Text = value;
            }
        }

        private static Grid CreateNumericControl(Slider slider, TextBox textBox)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            grid.Children.Add(slider);
            Grid.SetColumn(textBox, 1);
            grid.Children.Add(textBox);
            return grid;
        }

        /// <summary>
        /// Falls back to Min, or 0, when the text does not parse, so ClampText replaces unreadable
        /// text with the minimum.
        /// </summary>
        private double CurrentValue
        {
            get => double.TryParse(
                _textBox.Text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value)
                    ? value
                    : _definition.Min ?? 0;
        }

        private static Slider CreateSlider(
            PalWorldSettingDefinition definition, bool isInteger)
        {
            // When the definition leaves them open, bounds default to 0..10 with a step of 0.1.
            // LargeChange is then Math.Max(0.1, 10 / 8) = 1.25. Only integer sliders snap to
            // ticks, while float sliders move freely and FormatNumber trims their values.
            var min = definition.Min ?? 0;
            var max = definition.Max ?? 10;
            var step = definition.Step ?? 0.1;
            var slider = new Slider
            {
                Minimum = min,
                Maximum = max,
                SmallChange = step,
                LargeChange = Math.Max(step, (max - min) / 8),
                TickFrequency = step,
                IsSnapToTickEnabled = isInteger,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Foreground = UiFactory.CyanBrush,
                Background = UiFactory.DividerBrush
            };
            slider.SetResourceReference(FrameworkElement.StyleProperty, "ProSliderStyle");
            return slider;
        }

        /// <summary>
        /// Clamps first and then rounds integers with Math.Round's to-even rule, so 12.6 on 0..10
        /// becomes 10 and 2.5 becomes 2. Both controls are updated under _syncing, so no
        /// ValueChanged is raised here.
        /// </summary>
        private void SetValue(double value)
        {
            var min = _definition.Min ?? 0;
            var max = _definition.Max ?? 10;
            var safe = Math.Clamp(value, min, max);
            if (_isInteger) safe = Math.Round(safe);
            _syncing = true;
            _slider.Value = safe;
            _textBox.Text = FormatNumber(safe);
            _syncing = false;
        }

        private void SyncSliderFromText()
        {
            if (_syncing) return;
            if (!double.TryParse(
                    _textBox.Text,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var value)) return;
            _syncing = true;
            // Only the slider is clamped. The text keeps what the user typed.
            _slider.Value = Math.Clamp(value, _slider.Minimum, _slider.Maximum);
            _syncing = false;
        }

        private void SyncTextFromSlider()
        {
            if (_syncing) return;
            _syncing = true;
            _textBox.Text = FormatNumber(_slider.Value);
            _syncing = false;
        }

        private void ClampText()
        {
            SetValue(CurrentValue);
        }

        /// <summary>
        /// "0.##" keeps at most two decimals and drops trailing zeros, so 1.234 becomes "1.23" and
        /// 2.0 becomes "2". Both forms use the invariant culture so the file always gets a dot as
        /// the decimal separator.
        /// </summary>
        private string FormatNumber(double value)
        {
            return _isInteger
                ? ((int)Math.Round(value)).ToString(
                    CultureInfo.InvariantCulture)
                : value.ToString(
                    "0.##", CultureInfo.InvariantCulture);
        }
    }

    private void LoadSettings()
    {
        try
        {
            _isLoading = true;
            // Stopping the timer keeps a queued save from running after the reload. The reload
            // discards those pending edits when it clears the dirty set below.
            _autoSaveTimer.Stop();
            var path = _serverService.GetSettingsFilePath();
            var document = _editor.LoadDocument(path);
            foreach (var definition in PalWorldSettingsDefinitionProvider.RecommendedDefinitions)
                _inputs[definition.Key].Value =
                    document.Get(definition.Key, definition.DefaultValue);

            _statusText.Text = $"설정 파일을 불러왔습니다. 경로: {path}";
            _statusText.Foreground = UiFactory.CyanBrush;
            _dirtyKeys.Clear();
            _hasPendingChanges = false;
        }
        catch (Exception exception)
        {
            // On failure the dirty set and pending flag stay as they were, and the inputs may be
            // only partly filled.
            _statusText.Text = exception.Message;
            _statusText.Foreground = UiFactory.RedBrush;
        }
        finally
        {
            // Cleared in finally so later edits are not ignored after a failed load.
            _isLoading = false;
        }
    }

    private void ScheduleAutoSave(string key)
    {
        if (_isLoading)
            return;

        _statusText.Text = "변경 사항 자동 적용 대기 중...";
        _statusText.Foreground = UiFactory.YellowBrush;
        _dirtyKeys.Add(key);
        _hasPendingChanges = true;
        // Stopping and starting the timer restarts the full 650 ms interval from this edit.
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    /// <summary>
    /// Saves right away instead of waiting for the timer, and does nothing when no change is
    /// pending.
    /// </summary>
    public void FlushPendingChanges()
    {
        if (_hasPendingChanges)
            SaveSettings();
    }

    private void SaveSettings()
    {
        // Stopping the timer first keeps a flush and a timer tick from saving the same changes
        // twice.
        _autoSaveTimer.Stop();
        if (!_hasPendingChanges)
            return;

        try
        {
            var path = _serverService.GetSettingsFilePath();
            // The file is re-read on every save so that entries this screen does not show, or did
            // not change, keep their current contents on disk.
            var document = _editor.LoadDocument(path);
            // The keys are copied to an array so that only the keys actually written are removed
            // from the dirty set after SaveDocument succeeds.
            var changedKeys = _dirtyKeys.ToArray();
            foreach (var key in changedKeys)
                document.Set(key, _inputs[key].Value);

            _editor.SaveDocument(path, document);
            foreach (var key in changedKeys)
                _dirtyKeys.Remove(key);
            _hasPendingChanges = false;

            // Checks every recommended key in the saved document, not only the keys that changed.
            var risky = GetRiskyWarning(document);
            var restart = _getState() == ServerRuntimeState.Running
                ? " 일부 설정은 서버 재시작 후 적용됩니다."
                : " 저장 후 서버 재시작이 필요할 수 있습니다.";
            _notify("설정이 자동 저장되었습니다." + restart + risky);
            _statusText.Text = $"자동 저장 완료: {DateTime.Now:HH:mm:ss}.{restart}";
            _statusText.Foreground = UiFactory.GreenBrush;
        }
        catch (Exception exception)
        {
            // The timer was stopped at the start of SaveSettings, so the next save attempt comes
            // only from a later edit or from FlushPendingChanges.
            _hasPendingChanges = true;
            _notify("설정 저장 실패: " + exception.Message);
            _statusText.Text = exception.Message;
            _statusText.Foreground = UiFactory.RedBrush;
        }
    }

    /// <summary>
    /// Returns on the first risky key and asks IsRiskyValue about an empty string for keys missing
    /// from the document.
    /// </summary>
    private static string GetRiskyWarning(PalWorldSettingsDocument document)
    {
        foreach (var definition in PalWorldSettingsDefinitionProvider.RecommendedDefinitions)
        {
            if (PalworldSettingsEditorService.IsRiskyValue(
                    definition.Key, document.Get(definition.Key, "")))
            {
                return " 값을 너무 높거나 낮게 설정하면 서버 부하가 증가할 수 있습니다.";
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Shared by the text and numeric inputs so their boxes match the card colours.
    /// </summary>
    private static void ApplyInputColors(TextBox textBox)
    {
        textBox.Background = UiFactory.CardBrush;
        textBox.BorderBrush = UiFactory.BorderBrush;
        textBox.Foreground = UiFactory.TextPrimaryBrush;
    }

    /// <summary>
    /// Contract the view relies on: Key indexes _inputs and the dirty set, Element is the tile, and
    /// Value is the text stored in the file. Setting Value may raise ValueChanged, which is ignored
    /// while _isLoading is true.
    /// </summary>
    private interface IRateSettingInput
    {
        event EventHandler ValueChanged;
        String Key { get; }
        UIElement Element { get; }
        string Value { get; set; }
    }
}
