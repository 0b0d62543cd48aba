/*
 * Shows an update prompt drawn entirely by a cropped embedded image, with invisible hotspot
 * buttons laid over it. ApplyMode picks the image and crop rectangle and places the hotspots by
 * margin in the crop's pixel coordinates. SetPopupImage sizes the surface to the crop and caps the
 * Viewbox at it so those margins line up, and the DownOnly Viewbox shrinks the whole picture
 * uniformly when the window is smaller. The primary hotspot returns true; close and secondary
 * return false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DralaTra;

public partial class UpdateCheckDialog : Window
{
    private const string LatestPopupImage = "pack://application:,,,/Assets/UI/popups/update/popup_update_latest.png";
    private const string RequiredPopupImage = "pack://application:,,,/Assets/UI/popups/update/popup_update_required.png";

    public UpdateCheckDialog(UpdateDialogMode mode)
    {
        InitializeComponent();
        ApplyMode(mode);
        Loaded += UpdateCheckDialog_Loaded;
    }

    private void UpdateCheckDialog_Loaded(object sender, RoutedEventArgs e)
    {
        // Without an owner the XAML size is kept; with one, the translucent window covers the
        // owner's bounds exactly.
        if (Owner is null)
        {
            return;
        }

        Width = Owner.ActualWidth;
        Height = Owner.ActualHeight;
        Left = Owner.Left;
        Top = Owner.Top;
    }

    private void ApplyMode(UpdateDialogMode mode)
    {
        if (mode == UpdateDialogMode.UpToDate)
        {
            SetPopupImage(LatestPopupImage, new Int32Rect(134, 153, 1405, 626));
            CloseButton.Visibility = Visibility.Collapsed;
            SecondaryButton.Visibility = Visibility.Collapsed;
            PrimaryButton.Width = 360;
            PrimaryButton.Height = 94;
            PrimaryButton.Margin = new Thickness(522, 487, 0, 0);
            return;
        }

        // Any mode other than UpToDate gets the Required layout with all three hotspots.
        SetPopupImage(RequiredPopupImage, new Int32Rect(170, 105, 1332, 718));
        CloseButton.Visibility = Visibility.Visible;
        SecondaryButton.Visibility = Visibility.Visible;
        PrimaryButton.Width = 310;
        PrimaryButton.Height = 118;
        PrimaryButton.Margin = new Thickness(920, 529, 0, 0);
        SecondaryButton.Width = 320;
        SecondaryButton.Height = 118;
        SecondaryButton.Margin = new Thickness(564, 529, 0, 0);
        CloseButton.Margin = new Thickness(1240, 27, 0, 0);
    }

    private void SetPopupImage(string imageUri, Int32Rect cropRect)
    {
        var bitmap = new BitmapImage(new Uri(imageUri, UriKind.Absolute));
        PopupImage.Source = new CroppedBitmap(bitmap, cropRect);
        PopupSurface.Width = cropRect.Width;
        PopupSurface.Height = cropRect.Height;
        PopupViewbox.MaxWidth = cropRect.Width;
        PopupViewbox.MaxHeight = cropRect.Height;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult throws unless the window was opened with ShowDialog.
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
