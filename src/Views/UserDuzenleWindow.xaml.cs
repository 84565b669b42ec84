/*
 * Edits an existing user in a modal dialog. The constructor stores the UserInfo, and the Loaded
 * handler copies its fields into the controls. After a true DialogResult, the caller reads the
 * edited values through the read-only properties, which read the controls directly.
 */
using System;
using System.Windows;
using ElroVio.Data;

namespace ElroVio.Views
{
    public partial class UserDuzenleWindow : Window
    {
        public UserInfo User { get; }
        /// <summary>
        /// Blank or whitespace-only input gives null, so no new password is reported.
        /// </summary>
        public string? NewPassword => string.IsNullOrWhiteSpace(TxtPassword.Password) ? null : TxtPassword.Password;
        public string Role => (CmbRol.SelectedItem as string) ?? "Kullanıcı";
        public string? Ad => TxtAd.Text?.Trim();
        public string? Soyad => TxtSoyad.Text?.Trim();
        public string? Telefon => TxtTelefon.Text?.Trim();

        public UserDuzenleWindow(UserInfo user)
        {
            User = user;
            InitializeComponent();
            Loaded += (_, _) =>
            {
                TxtUsername.Text = user.Username;
                TxtAd.Text = user.Ad ?? "";
                TxtSoyad.Text = user.Soyad ?? "";
                TxtTelefon.Text = user.Telefon ?? "";
                CmbRol.ItemsSource = new[] { "Admin", "Patron", "Depo", "Muhasebe", "Kullanıcı" };
                // A role that is not in the fixed list, or is null, falls back to index 4, the
                // last entry.
                var idx = Array.IndexOf((CmbRol.ItemsSource as string[]) ?? Array.Empty<string>(), user.Role);
                CmbRol.SelectedIndex = idx >= 0 ? idx : 4;
            };
        }

        private void BtnIptal_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnKaydet_Click(object sender, RoutedEventArgs e)
        {
            // Both checks run only when a non-blank password was typed. A mismatch is reported
            // before length, and the length counts spaces, so " ab " passes.
            if (!string.IsNullOrWhiteSpace(TxtPassword.Password) && TxtPassword.Password != TxtPasswordTekrar.Password)
            {
                MessageBox.Show("Şifreler eşleşmiyor.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!string.IsNullOrWhiteSpace(TxtPassword.Password) && TxtPassword.Password.Length < 4)
            {
                MessageBox.Show("Şifre en az 4 karakter olmalıdır.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }
    }
}
