/*
 * Shows a read-only detail view of one quote (teklif), identified by the id passed to the
 * constructor and loaded once the window's Loaded event fires. In remote-client mode the quote,
 * its lines, tax rates and product list come from RemoteApiService; otherwise they come from the
 * local helper classes, and the product list stays empty. Each line gets a KDV rate through its
 * product's tax-rate id and becomes a numbered grid row. HesaplaOzet then builds the totals, and
 * ApplyOzetMetinleri writes them out. ApplyOzetMetinleri depends on ShowKdvDahil having already
 * been set from the loaded quote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElroVio.Data;
using ElroVio.Services;
using ElroVio.ViewModels;

namespace ElroVio.Views
{
    public partial class TeklifDetayWindow : Window
    {
        /// <summary>
        /// Defaults to false until YukleAsync copies the quote's KdvDahil flag into it, so summary
        /// text rendered before loading finishes treats prices as KDV-exclusive.
        /// </summary>
        public static readonly DependencyProperty ShowKdvDahilProperty =
            DependencyProperty.Register(
                nameof(ShowKdvDahil),
                typeof(bool),
                typeof(TeklifDetayWindow),
                new PropertyMetadata(false));

        public bool ShowKdvDahil
        {
            get => (bool)GetValue(ShowKdvDahilProperty);
            set => SetValue(ShowKdvDahilProperty, value);
        }

        private readonly long _quoteId;

        public TeklifDetayWindow(long quoteId)
        {
            _quoteId = quoteId;
            InitializeComponent();
            Title = $"Teklif detayı — #{quoteId}";
            // The async lambda has no catch of its own; YukleAsync catches every exception itself,
            // shows a message and closes the window, so nothing escapes the handler.
            Loaded += async (_, _) => await YukleAsync();
        }

        /// <summary>
        /// Loads the data, fills every field, and closes the window after a warning when the quote
        /// is missing or a load fails.
        /// </summary>
        private async Task YukleAsync()
        {
            try
            {
                // Starts empty so that in local mode GetKdvOrani always falls back to
                // ProductHelper.GetById for each line.
                List<ProductInfo> urunListe = new();
                TeklifInfo? q;
                List<TeklifLineInfo> lines;
                Dictionary<long, double> taxRateById;

                if (AppState.IsRemoteClient)
                {
                    var (okP, dataP, lines0) = await RemoteApiService.GetTeklifAsync(_quoteId);
                    if (!okP || dataP == null)
                    {
                        MessageBox.Show("Teklif yüklenemedi.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                        Close();
                        return;
                    }

                    q = dataP;
                    lines = lines0 ?? new List<TeklifLineInfo>();
                    var (okT, taxRows) = await RemoteApiService.GetTaxRatesAsync();
                    // A failed tax-rate call yields an empty map, which makes every line's KDV
                    // rate 0 instead of aborting the load.
                    taxRateById = okT && taxRows != null
                        ? taxRows.ToDictionary(t => t.Id, t => t.Rate)
                        : new Dictionary<long, double>();

                    var (okU, pList) = await RemoteApiService.GetProductsListAsync();
                    urunListe = okU && pList != null ? pList : new List<ProductInfo>();
                }
                else
                {
                    q = TeklifHelper.GetById(_quoteId);
                    if (q == null)
                    {
                        MessageBox.Show("Teklif bulunamadı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                        Close();
                        return;
                    }

                    lines = TeklifHelper.GetLines(_quoteId);
                    taxRateById = TaxRateHelper.GetAll().ToDictionary(t => t.Id, t => t.Rate);
                }

                TxtTeklifNo.Text = q.Id.ToString(CultureInfo.InvariantCulture);
                TxtMusteri.Text = string.IsNullOrWhiteSpace(q.MusteriDisplay) ? "—" : q.MusteriDisplay;
                TxtTarih.Text = FormatTarih(q.CreatedAt);
                TxtDurum.Text = string.IsNullOrWhiteSpace(q.Durum) ? "—" : q.Durum;
                ApplyDurumBadge(q.Durum);

                // The payment panel appears only when the trimmed status is exactly "Tamamlandı"
                // (ordinal, case-sensitive) and a payment type is stored. Code 0 shows "Peşin", 1
                // shows "Vadeli", and any other value shows "—".
                if (string.Equals(q.Durum?.Trim(), "Tamamlandı", StringComparison.Ordinal) && q.TamamlanmaOdemeTuru.HasValue)
                {
                    PanelTamamlanmaOdeme.Visibility = Visibility.Visible;
                    TxtTamamlanmaOdeme.Text = q.TamamlanmaOdemeTuru switch
                    {
                        0 => "Peşin",
                        1 => "Vadeli",
                        _ => "—"
                    };
                }
                else
                    PanelTamamlanmaOdeme.Visibility = Visibility.Collapsed;

                TxtKdvDahilAciklama.Text = q.KdvDahil
                    ? "Fiyatlar KDV dahil; KDV toplama eklenir."
                    : "Fiyatlar KDV hariç; KDV eklenmez.";
                ShowKdvDahil = q.KdvDahil;

                // A percentage discount wins over an amount discount when both are positive, the
                // same precedence HesaplaOzet uses, so the note matches the computed figures.
                if (q.GenelIndirimYuzde > 0)
                {
                    BorderGenelIndirim.Visibility = Visibility.Visible;
                    TxtGenelIndirim.Text = $"Teklif geneline %{q.GenelIndirimYuzde:N1} indirim uygulanmıştır.";
                }
                else if (q.GenelIndirimTutar > 0)
                {
                    BorderGenelIndirim.Visibility = Visibility.Visible;
                    var cur = SablonTemplateHelper.ParaBirimi;
                    TxtGenelIndirim.Text = $"Teklif geneline {q.GenelIndirimTutar:N2} {cur} tutarında indirim uygulanmıştır.";
                }
                else
                    BorderGenelIndirim.Visibility = Visibility.Collapsed;

                var kalemItems = new List<TeklifKalemRowItem>();
                // Row numbers start at 1 and follow the order of the loaded lines.
                int sira = 1;
                foreach (var l in lines)
                {
                    var kdvOrani = GetKdvOrani(l.ProductId, urunListe, taxRateById);
                    kalemItems.Add(TeklifKalemRowItem.FromLine(l, kdvOrani, sira++));
                }

                DgKalemler.ItemsSource = kalemItems;
                bool hasKalem = kalemItems.Count > 0;
                DgKalemler.Visibility = hasKalem ? Visibility.Visible : Visibility.Collapsed;
                TxtKalemYok.Visibility = hasKalem ? Visibility.Collapsed : Visibility.Visible;

                var ozet = HesaplaOzet(kalemItems, q.KdvDahil, q.GenelIndirimTutar, q.GenelIndirimYuzde);
                ApplyOzetMetinleri(ozet);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Detay yüklenirken hata: " + ex.Message, "M-Storage", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        /// <summary>
        /// Picks badge colours by substring, checked in order, and the first match wins. A status
        /// containing both "Onay" and "Red" gets the "Onay" colours. A status matching none,
        /// including null or empty, keeps the initial defaults.
        /// </summary>
        private void ApplyDurumBadge(string? durum)
        {
            var d = (durum ?? "").Trim();
            var bg = new SolidColorBrush(Color.FromRgb(241, 245, 249));
            var fg = new SolidColorBrush(Color.FromRgb(38, 38, 38));

            if (d.Contains("Onay", StringComparison.OrdinalIgnoreCase))
            {
                bg = new SolidColorBrush(Color.FromRgb(209, 250, 229));
                fg = new SolidColorBrush(Color.FromRgb(6, 83, 52));
            }
            else if (d.Contains("Red", StringComparison.OrdinalIgnoreCase))
            {
                bg = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                fg = new SolidColorBrush(Color.FromRgb(153, 27, 27));
            }
            else if (d.Contains("Tamam", StringComparison.OrdinalIgnoreCase))
            {
                bg = new SolidColorBrush(Color.FromRgb(219, 234, 254));
                fg = new SolidColorBrush(Color.FromRgb(30, 64, 175));
            }
            else if (d.Contains("Taslak", StringComparison.OrdinalIgnoreCase))
            {
                bg = new SolidColorBrush(Color.FromRgb(241, 245, 249));
                fg = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            }

            BadgeDurum.Background = bg;
            TxtDurum.Foreground = fg;
        }

        /// <summary>
        /// Returns "—" for blank input. A parsable value is shown in tr-TR day.month.year
        /// hour:minute form, and an unparsable value is returned unchanged.
        /// </summary>
        private static string FormatTarih(string? createdAt)
        {
            if (string.IsNullOrWhiteSpace(createdAt))
                return "—";
            // A null provider means the current culture governs parsing; RoundtripKind keeps any
            // UTC or offset kind from the text rather than forcing local time.
            if (DateTime.TryParse(
                    createdAt,
                    null,
                    DateTimeStyles.RoundtripKind,
                    out var dt))
            {
                return dt.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR"));
            }

            return createdAt;
        }

        /// <summary>
        /// Looks up the product first in the supplied list, then through ProductHelper. The rate is
        /// returned only when the product has a positive tax-rate id present in the map; any other
        /// case yields 0.
        /// </summary>
        private static double GetKdvOrani(
            long productId,
            List<ProductInfo> products,
            Dictionary<long, double> taxRateById)
        {
            var urun = products.FirstOrDefault(x => x.Id == productId) ?? ProductHelper.GetById(productId);
            if (urun?.VergiOraniId is long vid && vid > 0 && taxRateById.TryGetValue(vid, out var orani))
                return Math.Max(0d, orani);
            return 0d;
        }

        /// <summary>
        /// The grand total includes KDV only for KDV-inclusive quotes. The discount is capped at
        /// the grand total, so the discounted total never drops below zero. Example: subtotal 1000,
        /// KDV 200, inclusive, 10% discount gives a grand total of 1200, a discount of 120 and a
        /// discounted total of 1080. A fixed 1500 discount would instead be capped to 1200, leaving
        /// 0.
        /// </summary>
        private static TeklifOzetBilgi HesaplaOzet(
            IReadOnlyList<TeklifKalemRowItem> kalemler,
            bool kdvDahil,
            double genelIndirimTutar,
            double genelIndirimYuzde)
        {
            var ara = kalemler.Sum(k => k.SatirToplam);
            var kdv = kalemler.Sum(k => k.KdvTutar);
            var genel = kdvDahil ? ara + kdv : ara;

            double indirimMiktari = 0;
            if (genelIndirimYuzde > 0)
                indirimMiktari = Math.Min(genel * genelIndirimYuzde / 100.0, genel);
            else if (genelIndirimTutar > 0)
                indirimMiktari = Math.Min(genelIndirimTutar, genel);

            var indirimliToplam = genel - indirimMiktari;

            // Discount and discounted total are null when no discount applies, which
            // ApplyOzetMetinleri uses to show the grand total in their place.
            return new TeklifOzetBilgi(
                ara,
                kdv,
                genel,
                indirimMiktari > 0 ? indirimMiktari : null,
                indirimMiktari > 0 ? indirimliToplam : null,
                true);
        }

        private void ApplyOzetMetinleri(TeklifOzetBilgi o)
        {
            var cur = SablonTemplateHelper.ParaBirimi;
            TxtAraToplam.Text = $"{o.AraToplam:N2} {cur}";

            // For KDV-exclusive quotes the KDV line is forced to zero even if lines carry KDV
            // amounts. The grand total then equals the subtotal, because HesaplaOzet left KDV out
            // of it.
            if (ShowKdvDahil)
            {
                TxtKdvToplam.Text = $"{o.KdvToplam:N2} {cur}";
                TxtGenelToplam.Text = $"{o.GenelToplam:N2} {cur}";
            }
            else
            {
                // Written as fixed text, not formatted with N2, so it always uses a comma decimal
                // regardless of the current culture.
                TxtKdvToplam.Text = "0,00 " + cur;
                TxtGenelToplam.Text = $"{o.GenelToplam:N2} {cur}";
            }

            if (o.IndirimMiktari is > 0)
            {
                TxtIndirimMiktari.Text = $"{o.IndirimMiktari:N2} {cur}";
                // Falls back to the grand total if the discounted total is unexpectedly null
                // despite a positive discount.
                TxtIndirimliToplam.Text = $"{o.IndirimliToplam?.ToString("N2") ?? $"{o.GenelToplam:N2}"} {cur}";
            }
            else
            {
                TxtIndirimMiktari.Text = "0,00 " + cur;
                TxtIndirimliToplam.Text = $"{o.GenelToplam:N2} {cur}";
            }
        }

        private void BtnKapat_Click(object sender, RoutedEventArgs e) => Close();
    }
}
