/*
 * Dialog for editing an existing tax rate. Once loaded, it fills the name and rate boxes from the
 * given TaxRateInfo. Saving validates both fields and exposes ResultName and ResultRate to the
 * caller.
 */
using System.Globalization;
using System.Windows;
using ElroVio.Data;

namespace ElroVio.Views;

public partial class VergiOraniDuzenleWindow : Window
{
    public string ResultName => TxtName.Text?.Trim() ?? "";
    /// <summary>
    /// This is assigned only after validation passes, so it holds a checked rate only when
    /// DialogResult is true.
    /// </summary>
    public double ResultRate { get; private set; }

    public VergiOraniDuzenleWindow(TaxRateInfo vergi)
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            TxtName.Text = vergi.Name;
            // The invariant culture writes a dot separator, which the save parser reads back
            // unchanged.
            TxtRate.Text = vergi.Rate.ToString(CultureInfo.InvariantCulture);
        };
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
            MessageBox.Show("Vergi oranı adı girin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Commas become dots before invariant parsing, so "18,5" gives 18.5. Values outside 0–100
        // inclusive, such as 120, are rejected.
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
