/*
 * Shows who is signed in and offers sign-out, choosing English or Vietnamese labels from the
 * session's language tag.
 */
using System.Windows;

namespace CytaBex.App;

public partial class MainWindow : Window
{
    private readonly LauncherSessionContext _session;

    public MainWindow(LauncherSessionContext session, LauncherApiClient api)
    {
        InitializeComponent();
        _session = session;
        SignedInText.Text = T("Signed in as ", "Đã đăng nhập với tên ") + session.Username;
        SignOutButton.Content = T("Sign out", "Đăng xuất");
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        LoginWindow.ClearRememberMe();
        var loginWindow = new LoginWindow();
        Application.Current.MainWindow = loginWindow;
        // The login window is shown before this one closes, so the application always has an open
        // window.
        loginWindow.Show();
        Close();
    }

    private string T(string en, string vi)
    {
        // Only the exact tag "vi" selects Vietnamese; any other value, including an empty one,
        // gives English.
        return _session.PreferredLanguageTag == "vi" ? vi : en;
    }
}
