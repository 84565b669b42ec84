/*
 * Runs the server login dialog: on load it restores a remembered username, then on Enter or the
 * login button it checks the typed credentials, first against the license passed in and then
 * against the user store. A successful login records the user in AppState, writes a login log
 * entry, saves or clears the remembered credentials and closes the dialog with DialogResult true.
 * The password lives in one of two controls, a masked box or a plain text box, and
 * _passwordRevealed selects which one is shown and read.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ElroVio.Data;
using ElroVio.License;
using ElroVio.Services;

namespace ElroVio.Views;

public partial class ServerLoginWindow : Window
{
    private readonly LicenseInfo _license;
    /// <summary>
    /// True while the plain text box is shown; GetPasswordInput reads whichever control this flag
    /// selects.
    /// </summary>
    private bool _passwordRevealed;

    public ServerLoginWindow(LicenseInfo license)
    {
        InitializeComponent();
        _license = license;
        Loaded += (_, _) =>
        {
            if (AutoLoginCredentialsStore.IsRememberEnabled())
            {
                var u = AutoLoginCredentialsStore.GetSavedUsername();
                if (!string.IsNullOrEmpty(u))
                    TxtUsername.Text = u;
                ChkRememberMe.IsChecked = true;
            }
            else
                ChkRememberMe.IsChecked = false;
        };
    }

    private void ChkRememberMe_Changed(object sender, RoutedEventArgs e)
    {
        // Unchecking wipes stored credentials at once, before any login attempt.
        if (ChkRememberMe.IsChecked != true)
            AutoLoginCredentialsStore.Clear();
    }

    private string GetPasswordInput()
    {
        if (_passwordRevealed)
            return TxtPasswordPlain.Text ?? "";
        return TxtPassword.Password ?? "";
    }

    private void BtnTogglePassword_Click(object sender, RoutedEventArgs e)
    {
        _passwordRevealed = !_passwordRevealed;
        if (_passwordRevealed)
        {
            // Copying the value across keeps typed text when switching views; the reverse copy
            // below does the same when hiding.
            TxtPasswordPlain.Text = TxtPassword.Password;
            TxtPassword.Visibility = Visibility.Collapsed;
            TxtPasswordPlain.Visibility = Visibility.Visible;
            TxtPwdToggleGlyph.Text = "\uF790";
            BtnTogglePassword.ToolTip = "Şifreyi gizle";
        }
        else
        {
            TxtPassword.Password = TxtPasswordPlain.Text ?? "";
            TxtPasswordPlain.Visibility = Visibility.Collapsed;
            TxtPassword.Visibility = Visibility.Visible;
            TxtPwdToggleGlyph.Text = "\uE890";
            BtnTogglePassword.ToolTip = "Şifreyi göster";
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Only a bare Enter logs in, so Shift+Enter and similar combinations reach the focused
        // control unchanged.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        // Marking the preview event handled stops the Enter key from also reaching the focused
        // control.
        e.Handled = true;
        TryLogin();
    }

    private void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        TryLogin();
    }

    private void TryLogin()
    {
        var username = TxtUsername.Text?.Trim() ?? "";
        var password = GetPasswordInput();
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            MessageBox.Show("Kullanıcı adı ve şifre girin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var okLicense = LicenseValidator.ValidateCredentials(_license, username, password);
        // Short-circuits, so the user store is queried only when the license check fails.
        var okDb = okLicense || UserHelper.Validate(username, password);
        if (!okLicense && !okDb)
        {
            MessageBox.Show(
                "Kullanıcı adı veya şifre hatalı.\n\nLisanslı kullanımda: license.lic dosyasındaki kullanıcı adı ve şifreyi girin (lisansı veren taraftaki bilgiler). Ayrı bir veritabanı kullanıcısı kullanıyorsanız, o hesabın şifresi geçerlidir; yeni PostgreSQL veritabanı ilk açılışta yalnızca lisans kullanıcısı otomatik oluşturulabilir.",
                "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Kullanıcı ID'sini al (lisans kullanıcısı için -1, veritabanı kullanıcısı için gerçek ID)
        var user = UserHelper.GetByUsername(username);
        // A null result means a license user with no stored record, which gets the placeholder id
        // -1.
        if (user != null)
        {
            AppState.CurrentUserId = (int)user.Id;
            AppState.CurrentUsername = user.Username;
        }
        else
        {
            // Lisans kullanıcısı veritabanında yoksa (ilk giriş), geçici ID
            AppState.CurrentUserId = -1;
            AppState.CurrentUsername = username;
        }

        // Login log kaydı oluştur
        try
        {
            // CurrentUserId is nullable, so -1 covers the case where it was left unset.
            LogHelper.LogLogin(AppState.CurrentUserId ?? -1, AppState.CurrentUsername ?? username, null, null);
        }
        catch
        {
            // Log hatası login'i engellemesin
        }

        // The remember choice is applied only after a successful login, and the password is stored
        // together with the username.
        if (ChkRememberMe.IsChecked == true)
            AutoLoginCredentialsStore.SaveRemembered(username, password);
        else
            AutoLoginCredentialsStore.Clear();

        SettingsHelper.Set("login_last_mode", "server");
        // Setting DialogResult reports success to the ShowDialog caller.
        DialogResult = true;
        Close();
    }
}
