/*
 * Collects a Steam user name, password and optional Guard code; a modal caller reads Credentials
 * once ShowDialog returns true.
 */
using System.Windows;
using DralaTra.Models;

namespace DralaTra;

public partial class SteamWorkshopCredentialsWindow : Window
{
    /// <summary>
    /// Holds three empty strings until a valid submit, so it is never null.
    /// </summary>
    public SteamWorkshopCredentials Credentials { get; private set; } = new("", "", "");

    public SteamWorkshopCredentialsWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => UserNameTextBox.Focus();
    }

    private void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        var userName = UserNameTextBox.Text.Trim();
        var password = PasswordInput.Password;
        var guardCode = GuardCodeTextBox.Text.Trim();

        // User name and password are required, and the password is kept untrimmed; the Guard code
        // may be empty. Setting DialogResult then closes the dialog.
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
        {
            MessageBox.Show(this, "Steam 계정과 비밀번호를 입력해주세요.", "Steam 계정 인증", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Credentials = new SteamWorkshopCredentials(userName, password, guardCode);
        DialogResult = true;
    }
}
