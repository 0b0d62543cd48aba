/*
 * Shows one NoticeItem in a borderless popup. The constructor loads the XAML, then ApplyNotice
 * copies the notice into the header badge, date, title and scrollable body, and fills blank fields
 * with defaults. The badge colour comes from an exact match on the trimmed level text. The link
 * button appears only when the link parses as an absolute http or https URI, and the click handler
 * checks the link again before handing it to the shell.
 */
using System.Windows;
using System.Windows.Input;
using DralaTra.Models;

namespace DralaTra;

public partial class NoticeDetailWindow : Window
{
    private readonly NoticeItem _notice;

    public NoticeDetailWindow(NoticeItem notice)
    {
        InitializeComponent();
        _notice = notice;
        ApplyNotice();
    }

    private void ApplyNotice()
    {
        TitleTextBlock.Text = _notice.Title;
        DateTextBlock.Text = string.IsNullOrWhiteSpace(_notice.DateText) ? DateTime.Today.ToString("yyyy-MM-dd") : _notice.DateText;
        BodyTextBlock.Text = string.IsNullOrWhiteSpace(_notice.Body) ? "자세한 내용이 없습니다." : _notice.Body.Trim();

        var level = string.IsNullOrWhiteSpace(_notice.Level) ? "공지" : _notice.Level.Trim();
        LevelTextBlock.Text = level;
        LevelBadge.Background = new System.Windows.Media.SolidColorBrush(GetLevelColor(level));
        LinkButton.Visibility = GetWebLink(_notice.Link) is null
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Returns null for null, blank, relative or non-web links such as file or mailto, so one test
    /// drives both the button's visibility and what may be opened.
    /// </summary>
    private static Uri? GetWebLink(string? link) =>
        Uri.TryCreate(link?.Trim(), UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : null;

    private static System.Windows.Media.Color GetLevelColor(string level) =>
        level switch
        {
            "중요" or "긴급" or "필독" => System.Windows.Media.Color.FromRgb(239, 68, 68),
            "점검" or "작업" => System.Windows.Media.Color.FromRgb(245, 158, 11),
            "패치" or "업데이트" => System.Windows.Media.Color.FromRgb(20, 107, 255),
            "이벤트" => System.Windows.Media.Color.FromRgb(139, 92, 246),
            _ => System.Windows.Media.Color.FromRgb(30, 41, 59)
        };

    private void TitleArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the check.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void LinkButton_Click(object sender, RoutedEventArgs e)
    {
        var link = GetWebLink(_notice.Link);
        if (link is null)
        {
            return;
        }

        try
        {
            // With UseShellExecute the URI opens in the default browser; any failure is shown to
            // the user rather than rethrown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = link.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "링크를 열 수 없습니다.\n\n" + ex.Message,
                "공지사항",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) =>
        Close();
}
