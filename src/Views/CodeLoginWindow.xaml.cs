/*
 * A login dialog that connects to a remote server using an address or share code, a username and a
 * password. On load it fills in the saved address and username if remembering is enabled;
 * otherwise it falls back to the last code stored in a text file under local application data.
 * Login starts from the connect button or a bare Enter key. On success it records the login mode,
 * saves the code, saves or clears the remembered credentials depending on the checkbox, and closes
 * with DialogResult true. The password can be switched between a masked box and a plain-text box,
 * and _passwordRevealed decides which one holds the current value.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ElroVio.Data;
using ElroVio.Services;

namespace ElroVio.Views
{
    public partial class CodeLoginWindow : Window
    {
        /// <summary>
        /// True while the plain-text box is visible; GetPasswordInput reads from that box only in
        /// this state.
        /// </summary>
        private bool _passwordRevealed;

        public CodeLoginWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => LoadSavedFields();
        }

        /// <summary>
        /// A per-user file holding only the last trimmed address or code, with no credentials.
        /// </summary>
        private static string CodeLoginConfigPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "M-Storage", "code_login.txt");

        /// <summary>
        /// Şifre alanının açık veya gizli modda güncel değeri.
        /// Açık moda geçince <see cref="TxtPasswordPlain"/> düzenlenebilir; kullanıcı birlikte yazabilir.
        /// </summary>
        private string GetPasswordInput()
        {
            return _passwordRevealed ? (TxtPasswordPlain.Text ?? "") : TxtPassword.Password;
        }

        private void BtnTogglePassword_Click(object sender, RoutedEventArgs e)
        {
            // The value is copied across on every switch, so whatever was typed in either mode is
            // kept.
            _passwordRevealed = !_passwordRevealed;
            if (_passwordRevealed)
            {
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
            // Only Enter with no modifier keys triggers a login; marking the event handled stops
            // the key from being processed further.
            if (e.Key != Key.Return || Keyboard.Modifiers != ModifierKeys.None)
                return;
            e.Handled = true;
            _ = ConnectAsync();
        }

        private void LoadSavedFields()
        {
            // Any failure while reading stored data is ignored, leaving the fields as they were; a
            // remembered password is not loaded here.
            try
            {
                if (RemoteLoginCredentialsStore.IsRememberEnabled())
                {
                    var addr = RemoteLoginCredentialsStore.GetSavedAddress();
                    var user = RemoteLoginCredentialsStore.GetSavedUsername();
                    if (!string.IsNullOrEmpty(addr))
                        TxtServerAddress.Text = addr;
                    if (!string.IsNullOrEmpty(user))
                        TxtUsername.Text = user;
                    ChkRememberMe.IsChecked = true;
                }
                else if (File.Exists(CodeLoginConfigPath))
                {
                    var code = File.ReadAllText(CodeLoginConfigPath).Trim();
                    if (!string.IsNullOrEmpty(code))
                        TxtServerAddress.Text = code;
                    ChkRememberMe.IsChecked = false;
                }
            }
            catch { }
        }

        private static void SaveCode(string code)
        {
            try
            {
                // A blank code is not written, so the previous file contents remain.
                if (string.IsNullOrWhiteSpace(code)) return;
                var dir = Path.GetDirectoryName(CodeLoginConfigPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(CodeLoginConfigPath, code.Trim());
                }
            }
            catch { }
        }

        private void ChkRememberMe_Changed(object sender, RoutedEventArgs e)
        {
            // Unchecking clears the stored credentials immediately, even if no login follows.
            if (ChkRememberMe.IsChecked != true)
                RemoteLoginCredentialsStore.Clear();
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            _ = ConnectAsync();
        }

        private async Task ConnectAsync()
        {
            var input = TxtServerAddress.Text?.Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                MessageBox.Show("Lütfen sunucu adresini veya paylaşım kodunu girin.", "M-Storage",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var password = GetPasswordInput();
            if (string.IsNullOrWhiteSpace(TxtUsername.Text) || string.IsNullOrWhiteSpace(password))
            {
                MessageBox.Show("Lütfen kullanıcı adı ve şifre girin.", "M-Storage",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // ConfigureAwait(true) keeps the continuation on the UI thread, which is needed
            // because the code after the await touches controls and closes the window.
            var (ok, err) = await RemoteClientLoginService.TryLoginAsync(input, TxtUsername.Text.Trim(), password).ConfigureAwait(true);
            if (ok)
            {
                SettingsHelper.Set("login_last_mode", "code");
                SaveCode(input);
                // The remembered entry is written only after a successful login, so failed
                // attempts never overwrite it.
                if (ChkRememberMe.IsChecked == true)
                    RemoteLoginCredentialsStore.SaveRemembered(input, TxtUsername.Text.Trim(), password);
                else
                    RemoteLoginCredentialsStore.Clear();

                DialogResult = true;
                Close();
            }
            else
            {
                // Shows the service's error text when it gives one, otherwise a generic failure
                // message.
                MessageBox.Show(string.IsNullOrWhiteSpace(err) ? "Giriş başarısız." : err, "M-Storage",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
