/*
 * Loads records from SatisSepetRaporHelper.GetSepetler into _tum, then shows them in a grid
 * narrowed by the search box and ordered by the sort combo. Selected rows can be opened in a
 * detail dialog or passed to SatisIptalHelper.IptalEt. Refresh and both outcomes of IptalEt go
 * through YenileListe, which reloads _tum and then calls UygulaFiltre. Search and sort changes
 * call only UygulaFiltre, which rebuilds the grid from _tum without reloading. On a remote client
 * nothing is loaded and cancelling is refused.
 */
using System.Linq;
using System.Windows;
using System.Globalization;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows.Input;
using ElroVio.Data;
using ElroVio.Services;

namespace ElroVio.Views;

public partial class SatisIptalWindow : Window
{
    /// <summary>
    /// Fixed culture so dates and amounts don't depend on machine settings; 1234.5 with N2 becomes
    /// 1.234,50.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private DispatcherTimer? _aramaDebounce;
    /// <summary>
    /// True while Loaded fills the sort combo, so the selection change raised by setting
    /// SelectedIndex doesn't filter before YenileListe has run.
    /// </summary>
    private bool _yukleniyor;

    /// <summary>
    /// Grid row with every text field preformatted once; CreatedAt and Tutar keep raw values so
    /// sorting isn't done on text.
    /// </summary>
    private sealed class SatisIptalRow
    {
        public int LogId { get; init; }
        public DateTime CreatedAt { get; init; }
        public string TarihMetin { get; init; } = "";
        public string Musteri { get; init; } = "";
        public string Kullanici { get; init; } = "";
        public string Odeme { get; init; } = "";
        public string KalemMetin { get; init; } = "";
        public string TutarMetin { get; init; } = "";
        public double Tutar { get; init; }

        public static SatisIptalRow FromDto(SatisSepetDto s)
        {
            // Payment text is trimmed and folded: blank or — stays —, anything containing Vadeli
            // becomes Vadeli, anything containing Peşin or equal to Nakit ignoring case becomes
            // Peşin, and other text is kept trimmed.
            var od = (s.OdemeTuru ?? "").Trim();
            if (string.IsNullOrWhiteSpace(od) || od == "—")
                od = "—";
            else if (od.Contains("Vadeli", StringComparison.OrdinalIgnoreCase))
                od = "Vadeli";
            else if (od.Contains("Peşin", StringComparison.OrdinalIgnoreCase) ||
                     od.Equals("Nakit", StringComparison.OrdinalIgnoreCase))
                od = "Peşin";

            return new SatisIptalRow
            {
                LogId = s.LogId,
                CreatedAt = s.CreatedAt,
                Tutar = s.IndirimliToplam,
                TarihMetin = s.CreatedAt.ToString("dd.MM.yyyy HH:mm", Tr),
                Musteri = string.IsNullOrWhiteSpace(s.MusteriAdi) ? "—" : s.MusteriAdi.Trim(),
                Kullanici = string.IsNullOrWhiteSpace(s.Username) ? "—" : s.Username.Trim(),
                Odeme = od,
                KalemMetin = s.ToplamUrunAdedi.ToString(Tr),
                TutarMetin = s.IndirimliToplam.ToString("N2", Tr) + " " + SablonTemplateHelper.ParaSembol
            };
        }
    }

    private List<SatisIptalRow> _tum = new();

    public SatisIptalWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            _yukleniyor = true;
            // These labels are also the sort keys: UygulaFiltre switches on the same strings, so a
            // label edited only here silently falls back to newest-first.
            CmbSirala.ItemsSource = new[]
            {
                "Tarih (yeni → eski)",
                "Tarih (eski → yeni)",
                "Tutar (yüksek → düşük)",
                "Tutar (düşük → yüksek)",
                "Müşteri (A → Z)"
            };
            CmbSirala.SelectedIndex = 0;
            _yukleniyor = false;
            YenileListe();
        };
    }

    private void YenileListe()
    {
        // Remote clients get an empty grid and a footer notice; BtnIptalEt_Click checks the same
        // flag before cancelling.
        if (AppState.IsRemoteClient)
        {
            _tum = new List<SatisIptalRow>();
            DgSatislar.ItemsSource = null;
            TxtAltBilgi.Text = "Satış iptali yalnızca yerel (sunucu) veritabanında kullanılabilir.";
            return;
        }

        var liste = SatisSepetRaporHelper.GetSepetler(null, null, 20000);
        _tum = liste.Select(SatisIptalRow.FromDto).ToList();
        UygulaFiltre();
    }

    private void UygulaFiltre()
    {
        IEnumerable<SatisIptalRow> q = _tum;

        var arama = (TxtArama.Text ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(arama))
        {
            // Case-insensitive substring match over customer, user, payment label, formatted date
            // text and id digits; a query of 12 matches LogId 412 and any row whose date text
            // contains 12.
            q = q.Where(r =>
                ContainsCI(r.Musteri, arama) ||
                ContainsCI(r.Kullanici, arama) ||
                ContainsCI(r.Odeme, arama) ||
                ContainsCI(r.TarihMetin, arama) ||
                r.LogId.ToString(Tr).Contains(arama, StringComparison.OrdinalIgnoreCase));
        }

        // A null selection or an unknown label takes the default arm, newest first.
        var sirala = CmbSirala.SelectedItem as string ?? "Tarih (yeni → eski)";
        q = sirala switch
        {
            "Tarih (eski → yeni)" => q.OrderBy(r => r.CreatedAt),
            "Tutar (yüksek → düşük)" => q.OrderByDescending(r => r.Tutar),
            "Tutar (düşük → yüksek)" => q.OrderBy(r => r.Tutar),
            "Müşteri (A → Z)" => q.OrderBy(r => r.Musteri, StringComparer.CurrentCultureIgnoreCase),
            _ => q.OrderByDescending(r => r.CreatedAt)
        };

        var liste = q.ToList();
        DgSatislar.ItemsSource = liste;
        TxtAltBilgi.Text = $"{liste.Count} satış listeleniyor. İptal edilen satışta stok geri alınır ve kayıt silinir.";
    }

    private static bool ContainsCI(string? haystack, string needle)
        => !string.IsNullOrEmpty(haystack) &&
           haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    private void Filtre_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_yukleniyor || !IsLoaded) return;
        UygulaFiltre();
    }

    private void TxtArama_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each keystroke discards the pending timer and starts a new 250 ms one, so the filter
        // runs once typing pauses; the tick stops its timer so it fires once.
        _aramaDebounce?.Stop();
        _aramaDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _aramaDebounce.Tick += (_, _) =>
        {
            _aramaDebounce?.Stop();
            UygulaFiltre();
        };
        _aramaDebounce.Start();
    }

    private void BtnYenile_Click(object sender, RoutedEventArgs e) => YenileListe();

    private void BtnDetay_Click(object sender, RoutedEventArgs e) => AcDetay();

    private void DgSatislar_MouseDoubleClick(object sender, MouseButtonEventArgs e) => AcDetay();

    private void AcDetay()
    {
        if (DgSatislar.SelectedItem is not SatisIptalRow row)
        {
            MessageBox.Show("Detay için bir satış seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The full record is fetched again by LogId because the row holds only display text; a
        // null result, such as for a record gone since the last load, shows a warning.
        var sepet = SatisSepetRaporHelper.GetSepetByLogId(row.LogId);
        if (sepet == null)
        {
            MessageBox.Show("Satış kaydı bulunamadı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        new SatisSepetDetayWindow(sepet) { Owner = this }.ShowDialog();
    }

    private void BtnIptalEt_Click(object sender, RoutedEventArgs e)
    {
        if (AppState.IsRemoteClient)
        {
            MessageBox.Show("Satış iptali yalnızca yerel veritabanında kullanılabilir.", "M-Storage",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (DgSatislar.SelectedItem is not SatisIptalRow row)
        {
            MessageBox.Show("İptal etmek için bir satış seçin.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var onay = MessageBox.Show(
            $"Bu satış kalıcı olarak iptal edilecek.\n\n" +
            $"#{row.LogId} · {row.Musteri}\n{row.TarihMetin} · {row.TutarMetin}\n\n" +
            "Stok geri alınacak ve satış kaydı silinecek. Emin misiniz?",
            "Satış iptal",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (onay != MessageBoxResult.Yes)
            return;

        // IptalEt returns a success flag and an optional message; on failure a null message falls
        // back to a generic text.
        var (ok, msg) = SatisIptalHelper.IptalEt(row.LogId);
        if (!ok)
        {
            MessageBox.Show(msg ?? "İptal edilemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Error);
            // Reloading even on failure keeps the grid in line with whatever the store now holds.
            YenileListe();
            return;
        }

        MessageBox.Show("Satış iptal edildi. Stok geri alındı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
        YenileListe();
    }

    private void BtnKapat_Click(object sender, RoutedEventArgs e) => Close();
}
