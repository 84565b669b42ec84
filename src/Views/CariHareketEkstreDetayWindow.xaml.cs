/*
 * Builds a read-only detail window for one sale record of a cari account. The window has an upper
 * grid of the ledger entries tied to that sale and a lower grid of the sale's basket lines with
 * their kdv rate and discount. All data is read and formatted once in the constructor. Each row
 * becomes a record of ready-made strings, so the grids bind to text rather than numbers. The lower
 * grid, its heading and a "no lines" text switch visibility depending on whether a basket with at
 * least one line was passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using ElroVio.Data;

namespace ElroVio.Views
{
    /// <summary>Borç kaydı: satıştaki kalemlere kdv / indirim bilgisinin dökümü; kapatan tahsilatlar listesi.</summary>
    public partial class CariHareketEkstreDetayWindow : Window
    {
        /// <summary>
        /// Shared Turkish culture for all number and date formatting, so "N2" turns 1234.5 into
        /// "1.234,50".
        /// </summary>
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        public CariHareketEkstreDetayWindow(long cariId, int saleLogId, string satisOzeti, SatisSepetDto? sepet)
        {
            InitializeComponent();
            Title = $"Tahsilatlar — Satış #{saleLogId}";
            TxtBaslik.Text = $"Satış kaydı #{saleLogId}";
            TxtAlt.Text = satisOzeti;

            var para = SablonTemplateHelper.ParaBirimi;
            // Only entries for this cari and this sale log are listed. Amounts get the currency
            // code appended, while the line grid uses the currency symbol.
            var ekstre = CariEkstreHelper.ListForSaleLog(cariId, saleLogId);
            var grid = ekstre.Select(x => new EkstreDgRow
                {
                    Tarih = FormatDt(x.CreatedAt),
                    Tip = CariEkstreHelper.TipDisplay(x.HareketTipi),
                    Miktar = x.Miktar.ToString("N2", Tr) + " " + para,
                    Odeme = string.IsNullOrWhiteSpace(x.OdemeTipi) ? "—" : x.OdemeTipi!,
                    Aciklama = string.IsNullOrWhiteSpace(x.Aciklama) ? "—" : x.Aciklama!,
                })
                .ToList();
            DgEkstre.ItemsSource = grid;
            // An empty ledger list does not hide the grid. A note is appended to the summary text
            // instead.
            if (grid.Count == 0)
                TxtAlt.Text += " Bu satışa bağlı tahsilat kaydı yok.";

            // A null basket and an empty basket both take the else branch and show the "no lines"
            // text.
            if (sepet != null && sepet.Satirlar.Count > 0)
            {
                var sym = SablonTemplateHelper.ParaSembol;
                // Tax rates are loaded once and keyed by Id, so each line can look its rate up
                // without another fetch. ToDictionary throws if two rates share an Id.
                var taxById = TaxRateHelper.GetAll().ToDictionary(t => t.Id, t => t);
                // The select index is zero-based, so Sira starts the visible numbering at 1.
                var rows = sepet.Satirlar.Select((l, i) =>
                {
                    // The product may be missing, and ResolveKdv accepts a null product.
                    var p = ProductHelper.GetById(l.ProductId);
                    var kdv = ResolveKdv(l, p, taxById);
                    return new KalemDgRow
                    {
                        Sira = i + 1,
                        Barkod = l.Barkod,
                        UrunAdi = l.UrunAdi,
                        MiktarMetin = l.Miktar.ToString("N2", Tr),
                        BirimFiyatMetin = l.BirimFiyat.HasValue ? $"{l.BirimFiyat.Value.ToString("N2", Tr)} {sym}" : "—",
                        KdvOraniMetin = kdv.HasValue ? $"{kdv.Value.ToString("N1", Tr)}" : "—",
                        IndirimYuzdeMetin = l.IndirimYuzde.HasValue ? $"{l.IndirimYuzde.Value.ToString("N0", Tr)}" : "—",
                        SatirToplamMetin = $"{l.SatirToplam.ToString("N2", Tr)} {sym}",
                    };
                }).ToList();
                DgKalemler.ItemsSource = rows;
                TxtKalemYok.Visibility = Visibility.Collapsed;
                TxtKalemBaslik.Visibility = Visibility.Visible;
                DgKalemler.Visibility = Visibility.Visible;
            }
            else
            {
                // An empty array replaces any earlier items, so the hidden grid holds no stale
                // rows.
                DgKalemler.ItemsSource = Array.Empty<KalemDgRow>();
                DgKalemler.Visibility = Visibility.Collapsed;
                TxtKalemBaslik.Visibility = Visibility.Collapsed;
                TxtKalemYok.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The rate stored on the line wins. Otherwise the product's VergiOraniId is looked up in
        /// the preloaded rates, and null (shown as "—") is returned when neither yields a value.
        /// Example: line rate null, product VergiOraniId 3 mapped to Rate 20, returns 20, displayed
        /// as "20,0".
        /// </summary>
        private static double? ResolveKdv(SatisSepetLineDto l, ProductInfo? p, Dictionary<long, TaxRateInfo> taxById)
        {
            if (l.KdvOrani.HasValue)
                return l.KdvOrani.Value;
            var vid = p?.VergiOraniId;
            if (vid.HasValue && taxById.TryGetValue(vid.Value, out var tr))
                return tr.Rate;
            return null;
        }

        /// <summary>
        /// A blank input gives "—". Text that DateTime.TryParse accepts is reformatted as
        /// dd.MM.yyyy HH:mm. Anything else is shown unchanged rather than dropped.
        /// </summary>
        private static string FormatDt(string? sqliteDt)
        {
            if (string.IsNullOrWhiteSpace(sqliteDt))
                return "—";
            return DateTime.TryParse(sqliteDt, out var d) ? d.ToString("dd.MM.yyyy HH:mm", Tr) : sqliteDt;
        }

        /// <summary>
        /// Display-only row for the ledger grid. Its init-only string properties are filled in the
        /// constructor's projection.
        /// </summary>
        private sealed class EkstreDgRow
        {
            public string Tarih { get; init; } = "";
            public string Tip { get; init; } = "";
            public string Miktar { get; init; } = "";
            public string Odeme { get; init; } = "";
            public string Aciklama { get; init; } = "";
        }

        /// <summary>
        /// Display-only row for the basket line grid. Every value except Sira is preformatted text.
        /// </summary>
        private sealed class KalemDgRow
        {
            public int Sira { get; init; }
            public string Barkod { get; init; } = "";
            public string UrunAdi { get; init; } = "";
            public string MiktarMetin { get; init; } = "";
            public string BirimFiyatMetin { get; init; } = "";
            public string KdvOraniMetin { get; init; } = "";
            public string IndirimYuzdeMetin { get; init; } = "";
            public string SatirToplamMetin { get; init; } = "";
        }
    }
}
