/*
 * Builds the backup page in code: a single-selection list of OfficialBackupArchive items, buttons
 * to refresh, open the launcher backup folder and restore, and a status line. The constructor
 * stores the services and the notify callback, installs the item template and container style,
 * builds the card and fills the list once. A restore is refused while the server runs and needs
 * the user's confirmation. It is then handed to OfficialBackupRestoreService.RestoreAsync, and the
 * outcome is reported both in the status line and through the notify callback.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using DralaTra.Models;
using DralaTra.Services;

namespace DralaTra.Views;

public sealed class BackupManagementView : UserControl
{
    private readonly OfficialBackupRestoreService _backupService;
    private readonly PalworldServerService _serverService;
    /// <summary>
    /// Host-supplied callback for short user-facing messages; it is called for refusals, for
    /// success and for failure.
    /// </summary>
    private readonly Action<string> _notify;
    private readonly ListBox _backupList;
    private readonly TextBlock _statusText;
    private readonly TextBlock _pathText;

    public BackupManagementView(
        OfficialBackupRestoreService backupService,
        PalworldServerService serverService,
        Action<string> notify)
    {
        _backupService = backupService;
        _serverService = serverService;
        _notify = notify;
        // The list is created before ConfigureBackupList and Build, which both expect it to exist.
        _backupList = new ListBox
        {
            MinHeight = 330,
            Background = UiFactory.NeutralSoftBrush,
            Foreground = UiFactory.TextPrimaryBrush,
            BorderBrush = UiFactory.BorderBrush,
            BorderThickness = new Thickness(1),
            FontFamily = UiFactory.MediumFont,
            SelectionMode = SelectionMode.Single,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        _statusText = UiFactory.CreateValueText();
        _pathText = UiFactory.CreateValueText();

        ConfigureBackupList();
        Content = Build();
        // The list is loaded once here; after that, only the refresh button rescans the disk.
        RefreshBackups();
    }

    private void ConfigureBackupList()
    {
        // The radio button mirrors the ListBoxItem's IsSelected through a RelativeSource binding
        // and is neither hit-testable nor focusable. Clicks therefore fall through to the item,
        // and selection stays with the ListBox. Each row's text comes from the item's DisplayText.
        _backupList.ItemTemplate = (DataTemplate)XamlReader.Parse(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\r\n" +
            "              xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">\r\n" +
            "    <Grid Margin=\"4,2\">\r\n" +
            "        <Grid.ColumnDefinitions>\r\n" +
            "            <ColumnDefinition Width=\"30\" />\r\n" +
            "            <ColumnDefinition Width=\"*\" />\r\n" +
            "        </Grid.ColumnDefinitions>\r\n" +
            "        <RadioButton IsChecked=\"{Binding IsSelected, RelativeSource={RelativeSource AncestorType={x:Type ListBoxItem}}}\"\r\n" +
            "                     IsHitTestVisible=\"False\"\r\n" +
            "                     Focusable=\"False\"\r\n" +
            "                     VerticalAlignment=\"Center\"\r\n" +
            "                     HorizontalAlignment=\"Center\"\r\n" +
            "                     Foreground=\"#146BFF\"\n" +
            "                     BorderBrush=\"#146BFF\" />\n" +
            "        <TextBlock Grid.Column=\"1\"\r\n" +
            "                   Text=\"{Binding DisplayText}\"\r\n" +
            "                   FontSize=\"14\"\r\n" +
            "                   FontWeight=\"SemiBold\"\r\n" +
            "                   Foreground=\"#111827\"\n" +
            "                   TextWrapping=\"Wrap\"\r\n" +
            "                   VerticalAlignment=\"Center\" />\r\n" +
            "    </Grid>\r\n" +
            "</DataTemplate>");

        // Replacing the item template removes the default selection highlight. The hover and
        // selected triggers set the Root border's own colours, and the selected trigger is listed
        // last so it wins when both apply.
        _backupList.ItemContainerStyle = (Style)XamlReader.Parse(
            "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\r\n" +
            "       xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n" +
            "       TargetType=\"{x:Type ListBoxItem}\">\r\n" +
            "    <Setter Property=\"Margin\" Value=\"6,4\" />\r\n" +
            "    <Setter Property=\"Padding\" Value=\"8,7\" />\r\n" +
            "    <Setter Property=\"Foreground\" Value=\"#111827\" />\n" +
            "    <Setter Property=\"Background\" Value=\"#FFFFFF\" />\n" +
            "    <Setter Property=\"BorderBrush\" Value=\"#DDE7F5\" />\n" +
            "    <Setter Property=\"BorderThickness\" Value=\"1\" />\r\n" +
            "    <Setter Property=\"HorizontalContentAlignment\" Value=\"Stretch\" />\r\n" +
            "    <Setter Property=\"Template\">\r\n" +
            "        <Setter.Value>\r\n" +
            "            <ControlTemplate TargetType=\"{x:Type ListBoxItem}\">\r\n" +
            "                <Border x:Name=\"Root\"\r\n" +
            "                        Background=\"{TemplateBinding Background}\"\r\n" +
            "                        BorderBrush=\"{TemplateBinding BorderBrush}\"\r\n" +
            "                        BorderThickness=\"{TemplateBinding BorderThickness}\"\r\n" +
            "                        CornerRadius=\"8\"\r\n" +
            "                        Padding=\"8,7\">\r\n" +
            "                    <ContentPresenter HorizontalAlignment=\"{TemplateBinding HorizontalContentAlignment}\"\r\n" +
            "                                      VerticalAlignment=\"Center\" />\r\n" +
            "                </Border>\r\n" +
            "                <ControlTemplate.Triggers>\r\n" +
            "                    <Trigger Property=\"IsMouseOver\" Value=\"True\">\r\n" +
            "                        <Setter TargetName=\"Root\" Property=\"Background\" Value=\"#F5F8FC\" />\n" +
            "                        <Setter TargetName=\"Root\" Property=\"BorderBrush\" Value=\"#BFD5FF\" />\n" +
            "                    </Trigger>\r\n" +
            "                    <Trigger Property=\"IsSelected\" Value=\"True\">\r\n" +
            "                        <Setter TargetName=\"Root\" Property=\"Background\" Value=\"#EEF5FF\" />\n" +
            "                        <Setter TargetName=\"Root\" Property=\"BorderBrush\" Value=\"#146BFF\" />\n" +
            "                    </Trigger>\r\n" +
            "                </ControlTemplate.Triggers>\r\n" +
            "            </ControlTemplate>\r\n" +
            "        </Setter.Value>\r\n" +
            "    </Setter>\r\n" +
            "</Style>");
    }

    private UIElement Build()
    {
        var root = UiFactory.CreateRoot("백업 관리", "Palworld가 공식으로 생성한 자동 백업 폴더를 탐색하고 안전하게 복구합니다.");
        // Relies on the root's Child being a ScrollViewer that wraps a StackPanel; any other shape
        // makes these casts throw.
        var panel = (StackPanel)((ScrollViewer)root.Child).Content;

        var refresh = UiFactory.UseCompactButtonText(UiFactory.CreateGhostButton("목록 새로고침", RefreshBackups));
        var savedFolder = UiFactory.UseCompactButtonText(UiFactory.CreateGhostButton("백업 폴더 열기", OpenSavedFolder));
        // The restore button starts RestoreSelectedAsync without awaiting it; restore errors are
        // caught inside that method and shown in the status line.
        panel.Children.Add(UiFactory.CreateCard(
            "공식 자동 백업 폴더",
            "런처가 주기적으로 백업을 만들지는 않습니다. Palworld가 생성한 backup\\world 폴더만 표시합니다.",
            _backupList,
            UiFactory.CreateButtonRow(
                refresh,
                savedFolder,
                UiFactory.UseCompactButtonText(UiFactory.CreateActionButton("선택 백업 복구", () => _ = RestoreSelectedAsync()))),
            _statusText));
        return root;
    }

    private void RefreshBackups()
    {
        try
        {
            var items = _backupService.FindOfficialBackups();
            // Assigning a new array replaces the items, so any previous selection is cleared.
            _backupList.ItemsSource = items;
            _statusText.Text = items.Count == 0
                ? "공식 자동 백업 폴더를 찾지 못했습니다."
                : $"{items.Count}개의 공식 백업 폴더를 찾았습니다.";
            // An empty result shows yellow and a found list cyan; a scan error is shown in red in
            // place of the count.
            _statusText.Foreground = items.Count == 0 ? UiFactory.YellowBrush : UiFactory.CyanBrush;
        }
        catch (Exception ex)
        {
            _statusText.Text = ex.Message;
            _statusText.Foreground = UiFactory.RedBrush;
        }
    }

    private async Task RestoreSelectedAsync()
    {
        // Checks run in order: a selection, a stopped server, then the user's Yes. Each refusal
        // returns before anything on disk changes.
        if (_backupList.SelectedItem is not OfficialBackupArchive backup)
        {
            _notify("복구할 백업 폴더를 먼저 선택해주세요.");
            return;
        }

        if (_serverService.IsServerRunning())
        {
            _notify("서버 실행 중에는 복구할 수 없습니다. 서버를 먼저 중지해주세요.");
            return;
        }

        var confirm = MessageBox.Show(
            $"선택한 백업을 복구할까요?\n\n월드 ID: {backup.WorldId}\n백업: {backup.FileName}\n\n복구 전 현재 월드 폴더는 safety backup ZIP으로 보관됩니다.",
            "백업 복구 확인",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            _statusText.Text = "복구 진행 중...";
            _statusText.Foreground = UiFactory.YellowBrush;
            // Passes FilePath; the service rebuilds the archive from that path and rejects it if
            // it has gone or no longer qualifies.
            var result = await _backupService.RestoreAsync(backup.FilePath);
            // The server is not restarted here; the message asks the user to start it manually.
            _statusText.Text = $"복구 완료\n월드 폴더: {result.WorldFolderPath}\nSafety backup: {result.SafetyBackupPath}\n서버를 수동으로 다시 시작해주세요.";
            _statusText.Foreground = UiFactory.GreenBrush;
            _notify("백업 복구가 완료되었습니다. 서버를 수동으로 다시 시작해주세요.");
        }
        catch (Exception ex)
        {
            // Only the exception message is shown.
            _statusText.Text = ex.Message;
            _statusText.Foreground = UiFactory.RedBrush;
            _notify("백업 복구 실패: " + ex.Message);
        }
    }

    private void OpenSavedFolder()
    {
        try
        {
            // Creates the folder first so the shell always has something to open. This is the
            // server's Pal\Saved folder, which holds the SaveGames tree that the list scans.
            Directory.CreateDirectory(_backupService.SavedFolderPath);
            Process.Start(new ProcessStartInfo { FileName = _backupService.SavedFolderPath, UseShellExecute = true });
        }
        catch (Exception ex) { _notify("백업 폴더 열기 실패: " + ex.Message); }
    }

    private void OpenOfficialBackupSearchFolder()
    {
        try
        {
            var folder = Path.Combine(_backupService.SaveGamesFolderPath, "0");
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex) { _notify("공식 백업 탐색 위치 열기 실패: " + ex.Message); }
    }
}
