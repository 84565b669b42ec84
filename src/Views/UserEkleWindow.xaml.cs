/*
 * Modal dialog that gathers a new user's login name, password, role and contact fields. The add
 * button validates the input, and on success the caller reads the read-only properties after
 * ShowDialog returns true. The role list is filled on Loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace ElroVio.Views;

public partial class UserEkleWindow : Window
{
    public string Username => TxtUsername.Text?.Trim() ?? "";
    public string Password => TxtPassword.Password;
    /// <summary>
    /// With no selection, the role falls back to "Kullanıcı", the same entry the Loaded handler
    /// preselects at index 4.
    /// </summary>
    public string Role => (CmbRol.SelectedItem as string) ?? "Kullanıcı";
    public string Ad => TxtAd.Text?.Trim() ?? "";
    public string Soyad => TxtSoyad.Text?.Trim() ?? "";
    public string Telefon => TxtTelefon.Text?.Trim() ?? "";

    public UserEkleWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            CmbRol.ItemsSource = new[] { "Admin", "Patron", "Depo", "Muhasebe", "Kullanıcı" };
            CmbRol.SelectedIndex = 4;
        };
    }

    private void BtnIptal_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnEkle_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order and stop at the first failure, leaving the window open. The raw text
        // is tested, so a whitespace-only username is rejected.
        if (string.IsNullOrWhiteSpace(TxtUsername.Text))
        {
            MessageBox.Show("Kullanıcı adı girin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(TxtPassword.Password))
        {
            MessageBox.Show("Şifre girin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (TxtPassword.Password != TxtPasswordTekrar.Password)
        {
            MessageBox.Show("Şifreler eşleşmiyor.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // This runs after the match check, so "abc" typed twice passes matching and is rejected
        // here for being 3 characters long.
        if (TxtPassword.Password.Length < 4)
        {
            MessageBox.Show("Şifre en az 4 karakter olmalıdır.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
        Close();
    }
}
