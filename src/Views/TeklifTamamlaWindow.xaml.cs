/*
 * Shows a confirmation for turning a quote into a sale, naming the quote number and the customer.
 * The buttons only set DialogResult for the caller to read.
 */
using System.Windows;

namespace ElroVio.Views;

public partial class TeklifTamamlaWindow : Window
{
    public TeklifTamamlaWindow(string musteriAdi, long teklifId, string? cariKodu)
    {
        InitializeComponent();
        // With cariKodu "C01" and name "Acme" the target reads "C01 | Acme"; a blank code leaves
        // just the name.
        var hedef = string.IsNullOrWhiteSpace(cariKodu)
            ? musteriAdi
            : cariKodu.Trim() + " | " + musteriAdi;
        TxtAlt.Text =
            "Teklif satışa dönüştürülür. Ödeme türü (peşin / vadeli) seçilmez.\n\n" +
            $"Teklif #{teklifId} — {hedef}";
    }

    private void BtnIptal_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void BtnKaydet_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
