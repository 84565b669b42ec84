/*
 * Lists users and drives add, edit and delete through dialogs. Each action goes to the server on a
 * remote client and to the local helper otherwise. Edit and delete share a guard that rejects an
 * empty selection and the license owner's row. Every completed action refreshes the whole grid,
 * even after a failure, so the grid shows what the store holds rather than what was attempted. A
 * dialog closed without confirmation skips both the store call and the refresh.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElroVio.Data;
using ElroVio.Services;

namespace ElroVio.Views.Pages
{
    /// <summary>
    /// Kullanıcılar: liste, ekle (UserEkleWindow), düzenle (UserDuzenleWindow), sil. Yerelde
    /// UserHelper, uzak istemcide RemoteApiService. Lisans sahibinin satırı (Id -1) salt okunurdur.
    /// </summary>
    public partial class UsersPage : UserControl
    {
        public UsersPage()
        {
            InitializeComponent();
            Loaded += (_, _) => _ = YenileAsync();
        }

        private async Task YenileAsync()
        {
            try
            {
                List<UserInfo> list;
                if (AppState.IsRemoteClient)
                {
                    // A failed or empty remote answer shows an empty grid with no message; only an
                    // exception reports an error.
                    var (ok, users) = await RemoteApiService.GetUsersAsync();
                    list = ok && users != null ? users : new List<UserInfo>();
                }
                else
                {
                    list = UserHelper.GetAll();
                }
                DgKullanicilar.ItemsSource = list;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kullanıcılar yüklenirken hata: " + ex.Message, "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                // After a load error the grid is emptied so that stale rows cannot be edited or
                // deleted.
                DgKullanicilar.ItemsSource = new List<UserInfo>();
            }
        }

        /// <summary>Seçili, düzenlenebilir kullanıcı; yoksa ya da lisans satırıysa uyarıp null döner.</summary>
        private UserInfo? SeciliDuzenlenebilir(string islem)
        {
            // The caller passes islem to build the prompt, for example "Silmek için bir kullanıcı
            // seçin."
            if (DgKullanicilar.SelectedItem is not UserInfo user)
            {
                MessageBox.Show($"{islem} için bir kullanıcı seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            // Both checks block the license owner's row: the flag and any non-positive Id, such as
            // -1.
            if (user.IsLicenseUser || user.Id <= 0)
            {
                MessageBox.Show("Lisans kullanıcısı düzenlenemez veya silinemez.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            return user;
        }

        private async void BtnYeni_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new UserEkleWindow { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            bool ok;
            string? err = null;
            // Only the remote path can fill err. A local failure falls back to the generic
            // message, which suggests a duplicate username.
            if (AppState.IsRemoteClient)
                (ok, err) = await RemoteApiService.AddUserAsync(dlg.Username, dlg.Password, dlg.Role, dlg.Ad, dlg.Soyad, dlg.Telefon);
            else
                ok = UserHelper.Add(dlg.Username, dlg.Password, dlg.Role, dlg.Ad, dlg.Soyad, dlg.Telefon);
            if (!ok)
                MessageBox.Show(err ?? "Kullanıcı eklenemedi (bu kullanıcı adı zaten olabilir).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            await YenileAsync();
        }

        private async void BtnDuzenle_Click(object sender, RoutedEventArgs e) => await DuzenleAsync();

        /// <summary>
        /// A double-click follows the same guarded edit path as the button.
        /// </summary>
        private async void DgKullanicilar_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await DuzenleAsync();

        private async Task DuzenleAsync()
        {
            var user = SeciliDuzenlenebilir("Düzenlemek");
            if (user == null) return;
            var dlg = new UserDuzenleWindow(user) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            // A dialog with no new password sends an empty string; how an empty password is
            // handled is left to the helper or server.
            var ok = AppState.IsRemoteClient
                ? await RemoteApiService.UpdateUserAsync(user.Id, dlg.NewPassword ?? "", dlg.Role, dlg.Ad, dlg.Soyad, dlg.Telefon)
                : UserHelper.Update(user.Id, dlg.NewPassword ?? "", dlg.Role, dlg.Ad, dlg.Soyad, dlg.Telefon);
            if (!ok)
                MessageBox.Show("Kullanıcı güncellenemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            await YenileAsync();
        }

        private async void BtnSil_Click(object sender, RoutedEventArgs e)
        {
            var user = SeciliDuzenlenebilir("Silmek");
            if (user == null) return;
            // Deletion asks for confirmation with the username; any answer other than Yes cancels
            // it before the store is touched.
            if (MessageBox.Show($"\"{user.Username}\" silinsin mi?", "M-Storage - Sil", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            var ok = AppState.IsRemoteClient ? await RemoteApiService.DeleteUserAsync(user.Id) : UserHelper.Delete(user.Id);
            if (!ok)
                MessageBox.Show("Kullanıcı silinemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            await YenileAsync();
        }
    }
}
