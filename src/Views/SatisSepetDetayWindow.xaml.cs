/*
 * Shows one SatisSepetDto read-only: header and summary fields come straight from it, and each
 * line becomes a grid row with formatted amounts, a resolved tax rate and a thumbnail. The
 * constructor stores the record and fills everything at once. Tax rates are read once into a
 * dictionary that BuildSatirRow passes to ResolveKdv for every line.
 */
using System.IO;
using System.Windows;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ElroVio.Data;

namespace ElroVio.Views;

public partial class SatisSepetDetayWindow : Window
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private readonly SatisSepetDto _sepet;

    private sealed class SatirRow
    {
        public int Sira { get; init; }
        public string Barkod { get; init; } = "";
        public string UrunAdi { get; init; } = "";
        public string UrunToolTip { get; init; } = "";
        public ImageSource? Gorsel { get; init; }
        public string MiktarMetin { get; init; } = "";
        public string BirimFiyatMetin { get; init; } = "";
        public string KdvOraniMetin { get; init; } = "";
        public string IndirimYuzdeMetin { get; init; } = "";
        public string SatirToplamMetin { get; init; } = "";
    }

    public SatisSepetDetayWindow(SatisSepetDto sepet)
    {
        InitializeComponent();
        _sepet = sepet;
        Yukle();
    }

    private void Yukle()
    {
        var sym = SablonTemplateHelper.ParaSembol;
        TxtBaslikOdeme.Text = NormalizeOdeme(_sepet.OdemeTuru);
        // KdvDahil has three states; true, false and null each get their own label.
        TxtBaslikKdvFiyat.Text = _sepet.KdvDahil == true ? "Dahil" : (_sepet.KdvDahil == false ? "Hariç" : "—");

        TxtMetaTarih.Text = _sepet.CreatedAt.ToString("dd.MM.yyyy HH:mm", Tr);
        TxtMetaLog.Text = "#" + _sepet.LogId;
        TxtMetaKullanici.Text = string.IsNullOrWhiteSpace(_sepet.Username) ? "—" : _sepet.Username.Trim();
        TxtMetaMusteri.Text = string.IsNullOrWhiteSpace(_sepet.MusteriAdi) ? "—" : _sepet.MusteriAdi.Trim();

        // Totals use N2 in tr-TR plus the currency symbol, so 1234.5 shows as 1.234,50 followed by
        // the symbol.
        TxtOzetAraToplam.Text = _sepet.AraToplam.ToString("N2", Tr) + " " + sym;
        TxtOzetKdv.Text = _sepet.KdvTutari.ToString("N2", Tr) + " " + sym;
        TxtOzetGenel.Text = _sepet.GenelToplam.ToString("N2", Tr) + " " + sym;
        TxtOzetIndirim.Text = _sepet.IndirimMiktari.ToString("N2", Tr) + " " + sym;
        TxtOzetIndirimli.Text = _sepet.IndirimliToplam.ToString("N2", Tr) + " " + sym;

        // Built once per window; ToDictionary throws if two tax entries share an Id.
        var taxById = TaxRateHelper.GetAll().ToDictionary(t => t.Id, t => t);
        var satirlar = _sepet.Satirlar.Select((l, i) => BuildSatirRow(l, i, taxById, sym)).ToList();
        DgSatirlar.ItemsSource = satirlar;
    }

    private SatirRow BuildSatirRow(SatisSepetLineDto l, int i, Dictionary<long, TaxRateInfo> taxById, string sym)
    {
        // Looked up per line and may be null, leaving image and tax to whatever the line itself
        // holds.
        var product = ProductHelper.GetById(l.ProductId);
        var kdv = ResolveKdv(l, product, taxById);
        // The line's own image path wins; the product's image is used only when the line has none.
        var gorselYol = !string.IsNullOrWhiteSpace(l.ImagePathRelative) ? l.ImagePathRelative : product?.ImagePath;
        var toolParts = new List<string> { l.UrunAdi };
        if (!string.IsNullOrWhiteSpace(l.SeriOzeti))
            toolParts.Add("Seri: " + l.SeriOzeti);

        return new SatirRow
        {
            Sira = i + 1,
            Barkod = l.Barkod,
            UrunAdi = l.UrunAdi,
            UrunToolTip = string.Join("\n", toolParts),
            MiktarMetin = l.Miktar.ToString("N2", Tr),
            BirimFiyatMetin = l.BirimFiyat.HasValue ? l.BirimFiyat.Value.ToString("N2", Tr) + " " + sym : "—",
            KdvOraniMetin = kdv.HasValue ? kdv.Value.ToString("N1", Tr) : "—",
            IndirimYuzdeMetin = l.IndirimYuzde.HasValue ? l.IndirimYuzde.Value.ToString("N0", Tr) : "—",
            SatirToplamMetin = l.SatirToplam.ToString("N2", Tr) + " " + sym,
            Gorsel = YukleUrunGorseli(gorselYol)
        };
    }

    private static double? ResolveKdv(SatisSepetLineDto l, ProductInfo? p, Dictionary<long, TaxRateInfo> taxById)
    {
        // A rate stored on the line wins over the product's tax setting; with neither, or an Id
        // missing from the table, the result is null and shows as —.
        if (l.KdvOrani.HasValue)
            return l.KdvOrani.Value;
        if (p?.VergiOraniId is long tid && taxById.TryGetValue(tid, out var tax))
            return tax.Rate;
        return null;
    }

    private static ImageSource? YukleUrunGorseli(string? relativePath)
    {
        try
        {
            var full = DatabaseContext.ResolveProductImagePath(relativePath);
            if (string.IsNullOrEmpty(full) || !File.Exists(full))
                return null;

            // Decoding at 96 px wide keeps thumbnails small, OnLoad reads the file fully during
            // EndInit so it isn't held open, and Freeze makes the image usable across threads.
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(full, UriKind.Absolute);
            bmp.DecodePixelWidth = 96;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            // Any failure in path resolution or decoding leaves the row without an image instead
            // of breaking the window.
            return null;
        }
    }

    /// <summary>
    /// Folds payment text like SatisIptalRow.FromDto does, so the header matches the list's payment
    /// column; unmatched text is returned trimmed.
    /// </summary>
    private static string NormalizeOdeme(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw == "—")
            return "—";
        var s = raw.Trim();
        if (s.Contains("Vadeli", StringComparison.OrdinalIgnoreCase))
            return "Vadeli";
        if (s.Contains("Peşin", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("Nakit", StringComparison.OrdinalIgnoreCase))
            return "Peşin";
        return s;
    }
}
