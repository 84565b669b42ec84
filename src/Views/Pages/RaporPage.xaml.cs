/*
 * Builds every report for one date range and binds the results to a text summary and eight grids.
 * The range defaults to the last 30 days including today, and a load runs when the page is shown
 * and again on each refresh click. The remote client fetches each report from the server one after
 * another; a local client computes the same reports with helpers. Both paths yield the same value
 * types, and the binding code below is shared. Any exception aborts the whole refresh with one
 * message box, and grids that were already bound keep their earlier data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElroVio.Data;
using ElroVio.Services;

namespace ElroVio.Views.Pages
{
    /// <summary>
    /// Raporlar: tek tarih aralığı için özet, cari borç/alacak, satış ve teklif liderleri, satış
    /// fişleri. Yerelde rapor yardımcıları, uzak istemcide aynı raporların sunucu çağrıları.
    /// </summary>
    public partial class RaporPage : UserControl
    {
        public RaporPage()
        {
            InitializeComponent();
            // Today minus 29 days through today spans 30 calendar days, counting both ends.
            DpBaslangic.SelectedDate = DateTime.Today.AddDays(-29);
            DpBitis.SelectedDate = DateTime.Today;
            Loaded += (_, _) => _ = YenileAsync();
        }

        private async void BtnYenile_Click(object sender, RoutedEventArgs e) => await YenileAsync();

        private async Task YenileAsync()
        {
            // .Date drops any time part. A cleared picker yields null, which is passed to every
            // report as an open bound.
            var bas = DpBaslangic.SelectedDate?.Date;
            var bit = DpBitis.SelectedDate?.Date;
            try
            {
                GenelRaporOzet? ozet;
                IReadOnlyList<BorcAlacakSatir>? borcAlacak;
                SatisRaporSolPanelDto? satis, teklif;
                List<SatisSepetDto>? sepetler;
                if (AppState.IsRemoteClient)
                {
                    // Each remote call returns a tuple, and only the payload member is kept. A
                    // failed call contributes its payload as it came back, and the null checks
                    // below handle that.
                    ozet = (await RemoteApiService.GetGenelRaporAsync(bas, bit)).result;
                    borcAlacak = (await RemoteApiService.GetBorcAlacakRaporuAsync(bas, bit)).satirlar;
                    satis = (await RemoteApiService.GetSatisRaporSolPanelAsync(bas, bit)).result;
                    teklif = (await RemoteApiService.GetTeklifRaporSolPanelAsync(bas, bit)).data;
                    sepetler = (await RemoteApiService.GetSalesCartsAsync(bas, bit)).data;
                }
                else
                {
                    ozet = ReportHelper.HesaplaGenelRapor(bas, bit);
                    borcAlacak = BorcAlacakRaporHelper.Hesapla(bas, bit).Satirlar;
                    satis = SatisRaporHelper.HesaplaSolPanel(bas, bit);
                    teklif = TeklifRaporHelper.HesaplaSolPanel(bas, bit);
                    sepetler = SatisSepetRaporHelper.GetSepetler(bas, bit);
                }

                // A null summary shows a fixed message. Null grid sources clear their grids
                // instead of keeping older rows.
                TxtOzet.Text = ozet == null ? "Özet alınamadı." : OzetMetni(ozet);
                DgBorcAlacak.ItemsSource = borcAlacak;
                DgSatisKullanicilar.ItemsSource = satis?.Kullanicilar;
                DgSatisUrunler.ItemsSource = satis?.Urunler;
                DgSatisCariler.ItemsSource = satis?.Cariler;
                DgTeklifKullanicilar.ItemsSource = teklif?.Kullanicilar;
                DgTeklifUrunler.ItemsSource = teklif?.Urunler;
                DgTeklifCariler.ItemsSource = teklif?.Cariler;
                DgSepetler.ItemsSource = sepetler;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Rapor hazırlanırken hata: " + ex.Message, "M-Storage - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static string OzetMetni(GenelRaporOzet o)
        {
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            var para = SablonTemplateHelper.ParaBirimi;
            // The format gives an explicit sign and at most one decimal: 12.34 becomes "+12,3" and
            // -5 becomes "-5" in tr-TR, while exactly 0 becomes "0". With no previous-period value
            // the text is left out.
            string Degisim(double? d) => d.HasValue ? $" ({d.Value.ToString("+0.#;-0.#;0", tr)}% önceki döneme göre)" : "";
            return $"Teklif: {o.TeklifAdet} adet, {o.ToplamTeklifTutar.ToString("N2", tr)} {para}{Degisim(o.TeklifOncekiYuzdeDegisim)}   " +
                   $"Satış: {o.SatisAdet} adet, {o.ToplamSatisTutar.ToString("N2", tr)} {para}{Degisim(o.SatisOncekiYuzdeDegisim)}   " +
                   $"Dönüşüm: %{o.TeklifDonusumYuzde.ToString("N1", tr)}\n" +
                   $"Alacak: {o.ToplamAlacak.ToString("N2", tr)} {para}   Borç: {o.ToplamBorc.ToString("N2", tr)} {para}   " +
                   $"Stok değeri: {o.StokDegeriSatis.ToString("N2", tr)} {para}   Cari: {o.CariSayisi}   Kritik stok: {o.KritikStok}";
        }

        /// <summary>
        /// Only a double-click on a selected sales receipt opens its detail window, modal and owned
        /// by the hosting window.
        /// </summary>
        private void DgSepetler_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DgSepetler.SelectedItem is SatisSepetDto sepet)
                new SatisSepetDetayWindow(sepet) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
    }
}
