/*
 * Edit dialog for a unit's name and symbol. The caller reads the trimmed ResultName and
 * ResultSymbol after DialogResult comes back true.
 */
using System.Windows;
using ElroVio.Data;

namespace ElroVio.Views
{
    public partial class UnitDuzenleWindow : Window
    {
        public string? ResultName => TxtName.Text?.Trim();
        public string? ResultSymbol => TxtSymbol.Text?.Trim();

        public UnitDuzenleWindow(UnitInfo birim)
        {
            InitializeComponent();
            // The text boxes are filled with the current values once the window loads.
            Loaded += (_, _) =>
            {
                TxtName.Text = birim.Name;
                TxtSymbol.Text = birim.Symbol;
            };
        }

        private void BtnIptal_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnKaydet_Click(object sender, RoutedEventArgs e)
        {
            // Only the name is required; a blank symbol is accepted.
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageBox.Show("Birim adı girin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
            Close();
        }
    }
}
