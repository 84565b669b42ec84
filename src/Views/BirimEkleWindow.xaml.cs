/*
 * Modal dialog that collects a name and symbol; callers read ResultName and ResultSymbol after
 * ShowDialog returns true, which happens only once a non-blank name is entered.
 */
using System.Windows;

namespace ElroVio.Views
{
    public partial class BirimEkleWindow : Window
    {
        /// <summary>
        /// Trimmed on each read, so callers never see surrounding whitespace.
        /// </summary>
        public string ResultName => TxtName.Text?.Trim();
        public string ResultSymbol => TxtSymbol.Text?.Trim();

        public BirimEkleWindow()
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
            // Only the name is checked, so a blank symbol still closes with true and ResultSymbol
            // can be empty.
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
