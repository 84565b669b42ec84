/*
 * Rename dialog for a category. The current name is put into the text box when the window loads,
 * and ResultName reads the box's trimmed text live. Save refuses a blank or whitespace-only name;
 * otherwise it closes with DialogResult true.
 */
using System.Windows;
using ElroVio.Data;

namespace ElroVio.Views
{
    public partial class KategoriDuzenleWindow : Window
    {
        public string? ResultName => TxtName.Text?.Trim();

        public KategoriDuzenleWindow(CategoryInfo kategori)
        {
            InitializeComponent();
            Loaded += (_, _) => TxtName.Text = kategori.Name;
        }

        private void BtnIptal_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnKaydet_Click(object sender, RoutedEventArgs e)
        {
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
