/*
 * Modal key-entry dialog: the caller reads ActivationKey, the trimmed PasswordBox text, after
 * ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Input;

namespace DralaTra;

public partial class ProActivationWindow : Window
{
    public ProActivationWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => ActivationKeyPasswordBox.Focus();
    }

    public string ActivationKey => ActivationKeyPasswordBox.Password.Trim();

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only input keeps the dialog open, so a true result always comes with
        // a non-empty key.
        if (string.IsNullOrWhiteSpace(ActivationKey))
        {
            MessageBox.Show(this, "PRO 활성화 키를 입력해주세요.", "PRO 기능 활성화", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Setting DialogResult makes ShowDialog return true.
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
