/*
 * Dialog for adding a tax rate. The add button checks that a name is present and that the rate
 * parses within 0–100. It then sets ResultRate and closes with DialogResult true so the caller can
 * read both results.
 */
using System.Globalization;
using System.Windows;

namespace ElroVio.Views;

public partial class VergiOraniEkleWindow : Window
{
    public string ResultName => TxtName.Text?.Trim() ?? "";
    public double ResultRate { get; private set; }

    public VergiOraniEkleWindow()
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
        if (string.IsNullOrWhiteSpace(TxtName.Text))
        {
            MessageBox.Show("Vergi oranı adı girin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A comma decimal such as "8,5" becomes "8.5" before invariant-culture parsing, so either
        // separator is accepted.
        if (!double.TryParse(TxtRate.Text?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var rate) || rate < 0 || rate > 100)
        {
            MessageBox.Show("Geçerli bir oran girin (0-100).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ResultRate = rate;
        DialogResult = true;
        Close();
    }
}
