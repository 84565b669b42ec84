/*
 * Reads a discount either as an amount in the ParaBirimi currency or as a percentage. The radio
 * button handlers switch IndirimTutarMi and the label text, and amount is the default mode. OK
 * parses the number, rejects negatives and percentages above 100, and stores Deger before closing
 * with DialogResult true.
 */
using System;
using System.Windows;

namespace ElroVio.Views
{
    public partial class IndirimEkleWindow : Window
    {
        public double Deger { get; private set; }
        public bool IndirimTutarMi { get; private set; } = true;

        public IndirimEkleWindow()
        {
            InitializeComponent();
            var pb = ElroVio.Data.SablonTemplateHelper.ParaBirimi;
            // pb is read once here, so the label shows the currency as it was when the dialog
            // opened.
            RbTutar.Checked += (_, _) => { IndirimTutarMi = true; TxtLabel.Text = $"İndirim tutarı ({pb}):"; };
            RbYuzde.Checked += (_, _) => { IndirimTutarMi = false; TxtLabel.Text = "İndirim yüzdesi (%):"; };
            TxtLabel.Text = $"İndirim tutarı ({pb}):";
            TxtValue.Focus();
        }

        private void BtnIptal_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnTamam_Click(object sender, RoutedEventArgs e)
        {
            // Turning commas into dots lets "12,5" parse as 12.5 under the invariant culture.
            if (!double.TryParse(TxtValue.Text?.Replace(",", ".").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val) || val < 0)
            {
                MessageBox.Show("Geçerli bir sayı girin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!IndirimTutarMi && (val < 0 || val > 100))
            {
                MessageBox.Show("Yüzde 0–100 arasında olmalıdır.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Deger = val;
            DialogResult = true;
            Close();
        }
    }
}
