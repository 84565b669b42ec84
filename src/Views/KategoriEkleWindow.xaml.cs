/*
 * A modal dialog that asks for a category name. Ekle refuses blank input with a warning, otherwise
 * closes with DialogResult true; İptal closes with false. Callers read the trimmed name from
 * ResultName afterwards.
 */
using System.Windows;

namespace ElroVio.Views
{
    public partial class KategoriEkleWindow : Window
    {
        public string ResultName => TxtName.Text?.Trim();

        public KategoriEkleWindow()
        {
            InitializeComponent();
        }

        private void BtnIptal_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnEkle_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input counts as empty, so ResultName is never blank when the dialog
            // returns true.
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageBox.Show("Kategori adı girin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
            Close();
        }
    }
}
