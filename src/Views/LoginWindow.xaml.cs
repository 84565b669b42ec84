/*
 * Routes the user from this entry window into MainWindow by one of several paths: an automatic
 * reconnect when the window loads, a licensed server login, a trial session or a code-based remote
 * login. The login paths set AppState where needed, then show a new MainWindow and close this
 * window. Installing a license file and exporting a device request are side actions that keep this
 * window open.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using ElroVio.Data;
using ElroVio.License;
using ElroVio.Services;

namespace ElroVio.Views
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            TxtAppVersion.Text = "v" + AppBuildInfo.DisplayVersion;
            // The button's visibility is read again after a license is installed, so it reflects
            // the newly stored license.
            RefreshCodeLoginVisibility();
            // The automatic attempt waits for Loaded because a constructor can't await, and the
            // attempt may close this window.
            Loaded += LoginWindow_Loaded;
        }

        private void RefreshCodeLoginVisibility()
        {
            BtnCodeLogin.Visibility = LicensePolicy.Current.CanUseRemoteClientLogin
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        private async void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the attempt
            // needs because it creates and closes windows.
            await TryStartupAutoLoginAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Açılışta son başarılı giriş modu + "beni hatırla" ile otomatik bağlan.
        /// </summary>
        private async Task TryStartupAutoLoginAsync()
        {
            try
            {
                // A missing setting becomes an empty string, which matches neither mode, so no
                // automatic login is tried.
                string lastMode = SettingsHelper.Get("login_last_mode") ?? "";

                if (lastMode == "server"
                    && AutoLoginCredentialsStore.IsRememberEnabled())
                {
                    // Server auto-login needs a valid license; without one the user stays on this
                    // window to choose manually.
                    if (!LicenseValidator.TryValidate(out var license, out _))
                        return;
                    if (AutoLoginCredentialsStore.TryAutoLogin(license))
                    {
                        AppState.IsTrialMode = false;
                        var main = new MainWindow();
                        main.Show();
                        Close();
                    }
                    // Returning here stops a failed server attempt from falling through to the
                    // code-mode check.
                    return;
                }

                if (lastMode == "code"
                    && RemoteLoginCredentialsStore.IsRememberEnabled())
                {
                    // Code mode applies the same policy check that hides the code-login button.
                    if (!LicensePolicy.Current.CanUseRemoteClientLogin)
                        return;
                    // The token is None, so this connection attempt can't be cancelled from here.
                    bool ok = await RemoteLoginCredentialsStore.TryAutoConnectAsync(CancellationToken.None).ConfigureAwait(true);
                    if (ok)
                    {
                        AppState.IsTrialMode = false;
                        var main = new MainWindow();
                        main.Show();
                        Close();
                    }
                }
            }
            catch
            {
                /* sessiz: kullanıcı elle giriş yapabilir */
            }
        }

        /// <summary>
        /// With a valid license, stored credentials are tried first and the server login dialog
        /// second; without a license, the trial status decides whether a trial session starts.
        /// </summary>
        private void BtnServerLogin_Click(object sender, RoutedEventArgs e)
        {
            if (LicenseValidator.TryValidate(out var license, out _))
            {
                if (AutoLoginCredentialsStore.TryAutoLogin(license))
                {
                    AppState.IsTrialMode = false;
                    var main = new MainWindow();
                    main.Show();
                    Close();
                    return;
                }
                var loginWin = new ServerLoginWindow(license) { Owner = this };
                // This window is hidden while the dialog is open and shown again if the dialog
                // doesn't return true.
                Hide();
                if (loginWin.ShowDialog() == true)
                {
                    AppState.IsTrialMode = false;
                    var main = new MainWindow();
                    main.Show();
                    Close();
                }
                else
                    Show();
                return;
            }

            // Trial status is looked up by this device's id; the second element of the result is
            // ignored.
            var (trialAllowed, _) = TrialStateStore.GetTrialStatus(DeviceId.Get());
            if (!trialAllowed)
            {
                // When the trial has ended, the user can go straight to license installation;
                // either way no session starts.
                if (MessageBox.Show("Deneme süresi doldu. Devam etmek için lisans dosyası (.lic) yükleyin.\n\nŞimdi lisans yüklemek ister misiniz?", "M-Storage", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    TryInstallLicenseFromDialog();
                return;
            }

            AppState.IsTrialMode = true;
            // The same id and name are passed to LogLogin below.
            AppState.CurrentUserId = -2;
            AppState.CurrentUsername = "Deneme";
            try
            {
                // A logging failure is swallowed so that it can't stop the trial session from
                // opening.
                LogHelper.LogLogin(-2, "Deneme", null, null);
            }
            catch
            {
            }
            var mainWindow = new MainWindow();
            mainWindow.Show();
            Close();
        }

        private void BtnCodeLogin_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other login paths, this handler doesn't change AppState itself before
            // opening MainWindow.
            var codeLoginWin = new CodeLoginWindow { Owner = this };
            Hide();
            if (codeLoginWin.ShowDialog() == true)
            {
                var mainWindow = new MainWindow();
                mainWindow.Show();
                Close();
            }
            else
                Show();
        }

        private void BtnLisansYukle_Click(object sender, RoutedEventArgs e) => TryInstallLicenseFromDialog();

        private void TryInstallLicenseFromDialog()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Lisans dosyası|*.lic|Tüm dosyalar|*.*",
                DefaultExt = "lic",
                Title = "Lisans dosyası seçin"
            };
            // A cancelled file dialog leaves the license and the button's visibility unchanged.
            if (dlg.ShowDialog() != true) return;
            if (!LicenseValidator.TryInstallLicenseFromFile(dlg.FileName, out var error))
            {
                // The validator's own error text is shown, and nothing else is refreshed.
                MessageBox.Show(error, "Lisans doğrulanamadı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            RefreshCodeLoginVisibility();
            MessageBox.Show("Lisans doğrulandı ve kaydedildi:\n\n" + LicenseValidator.LicensePath + "\n\nŞimdi «Sunucu girişi» ile devam edebilirsiniz.",
                "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnCihazExport_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "Cihaz talebi dosyası|cihaz_talebi.dat",
                DefaultExt = "dat",
                FileName = "cihaz_talebi.dat"
            };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Any exception from building or writing the request is reported in a message
                    // box instead of propagating.
                    string content = LicenseValidator.ExportDeviceRequest();
                    File.WriteAllText(dlg.FileName, content);
                    MessageBox.Show("Cihaz bilgisi dışa aktarıldı.\n\nBu dosyayı lisans almak için gönderin.",
                        "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Dosya yazılamadı: " + ex.Message, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
    }
}
