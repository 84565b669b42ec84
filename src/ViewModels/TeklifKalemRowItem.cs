/*
 * Holds one sales-cart or quote line for binding. Quantity and unit price are editable and raise
 * change notifications, while every total is recomputed from them on each read rather than stored.
 * TutarlarDegisti re-announces each dependent amount and text so bound cells refresh after an
 * edit. Instances come only from FromLine (a stored quote line) or FromProduct (a product picked
 * into the cart); both fill the backing fields directly, so building a row fires no notifications.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ElroVio.Data;
using ElroVio.Views;

namespace ElroVio.ViewModels;

/// <summary>
/// Satış sepeti ve teklif kalemlerinde bir satır. Tutarlar <see cref="TeklifLineInfo"/> ile aynı
/// formüllerle hesaplanır; Miktar veya BirimFiyat değişince bağlı tutarlar da bildirilir.
/// </summary>
public sealed class TeklifKalemRowItem : SecilebilirSatir
{
    private int _siraNo;
    private double _miktar;
    private double _birimFiyat;
    private ImageSource? _gorsel;

    public long ProductId { get; private init; }
    public long QuoteId { get; private init; }
    public string Barkod { get; private init; } = "";
    public string UrunAdi { get; private init; } = "";
    public string? BirimAdi { get; private init; }
    public string? ImagePath { get; private init; }
    public string? Aciklama { get; private init; }
    public double IndirimYuzde { get; private init; }
    public double KdvOrani { get; private init; }
    public List<string> SeriNumaralari { get; private init; } = new();

    public int SiraNo
    {
        get => _siraNo;
        // The equality check keeps a re-assignment of the same number from raising a change event.
        set { if (_siraNo != value) { _siraNo = value; OnPropertyChanged(); } }
    }

    public double Miktar
    {
        get => _miktar;
        set { if (_miktar != value) { _miktar = value; OnPropertyChanged(); TutarlarDegisti(); } }
    }

    public double BirimFiyat
    {
        get => _birimFiyat;
        // BirimFiyatStr is notified here because only the price feeds it; the totals are announced
        // through TutarlarDegisti.
        set { if (_birimFiyat != value) { _birimFiyat = value; OnPropertyChanged(); OnPropertyChanged(nameof(BirimFiyatStr)); TutarlarDegisti(); } }
    }

    /// <summary>
    /// The totals form one chain. For Miktar 2, BirimFiyat 50, IndirimYuzde 10 and KdvOrani 20:
    /// AraToplam 100, IndirimTutar 10, SatirToplam 90, KdvTutar 18, ToplamKdvli 108. VAT is applied
    /// after the discount.
    /// </summary>
    public double AraToplam => Miktar * BirimFiyat;
    public double IndirimTutar => AraToplam * (IndirimYuzde / 100.0);
    public double SatirToplam => AraToplam - IndirimTutar;
    public double KdvTutar => SatirToplam * (KdvOrani / 100.0);
    public double ToplamKdvli => SatirToplam + KdvTutar;

    /// <summary>Ürün görseli; TeklifKalemDisplay ile aynı yoldan (yerel dosya ya da sunucu) yüklenir.</summary>
    public ImageSource? Gorsel => _gorsel ??= new TeklifKalemDisplay(SiraNo, Barkod, UrunAdi, "", "", "", "", ProductId, ImagePath ?? "").Gorsel;

    // Teklif detay penceresinin gösterim metinleri
    public string ProductName => UrunAdi;
    public string AciklamaOrDash => string.IsNullOrWhiteSpace(Aciklama) ? "—" : Aciklama;
    /// <summary>
    /// The unit name is appended only when it is present, for example "3,00 kg" or just "3,00". The
    /// number format follows the current culture.
    /// </summary>
    public string Quantity => string.IsNullOrWhiteSpace(BirimAdi) ? $"{Miktar:N2}" : $"{Miktar:N2} {BirimAdi}";
    public string BirimFiyatStr => $"{BirimFiyat:N2} {SablonTemplateHelper.ParaBirimi}";
    public string IndirimYuzdeStr => $"%{IndirimYuzde:N1}";
    /// <summary>
    /// The discount column collapses when there is no positive discount.
    /// </summary>
    public Visibility IndirimYuzdeVisibility => IndirimYuzde > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string SatirToplamWithCur => $"{SatirToplam:N2} {SablonTemplateHelper.ParaBirimi}";

    /// <summary>
    /// This must list every property derived from Miktar or BirimFiyat. A new computed property
    /// that is left out here will show stale values after an edit.
    /// </summary>
    private void TutarlarDegisti()
    {
        OnPropertyChanged(nameof(AraToplam));
        OnPropertyChanged(nameof(IndirimTutar));
        OnPropertyChanged(nameof(SatirToplam));
        OnPropertyChanged(nameof(KdvTutar));
        OnPropertyChanged(nameof(ToplamKdvli));
        OnPropertyChanged(nameof(Quantity));
        OnPropertyChanged(nameof(SatirToplamWithCur));
    }

    /// <summary>
    /// The VAT rate comes from the caller, not from the line. Aciklama and SeriNumaralari stay at
    /// their defaults, so AciklamaOrDash shows "—".
    /// </summary>
    public static TeklifKalemRowItem FromLine(TeklifLineInfo line, double kdvOrani, int siraNo) => new()
    {
        ProductId = line.ProductId,
        QuoteId = line.QuoteId,
        Barkod = line.Barkod ?? "",
        UrunAdi = line.UrunAdi ?? "",
        BirimAdi = line.BirimAdi,
        ImagePath = line.ImagePath,
        IndirimYuzde = line.IndirimYuzde,
        KdvOrani = kdvOrani,
        _siraNo = siraNo,
        _miktar = line.Miktar,
        _birimFiyat = line.BirimFiyat
    };

    /// <summary>
    /// UrunAdi joins only the non-blank parts of Marka and Model: Marka "A" with a blank Model
    /// gives "A". A null serial number list becomes a new empty list, and quoteId 0 marks a line
    /// that is not yet tied to a quote.
    /// </summary>
    public static TeklifKalemRowItem FromProduct(ProductInfo p, double miktar, double birimFiyat, double kdvOrani, int siraNo,
        List<string>? seriNumaralari = null, double indirimYuzde = 0, long quoteId = 0) => new()
    {
        ProductId = p.Id,
        QuoteId = quoteId,
        Barkod = p.Barkod ?? "",
        UrunAdi = string.Join(" ", new[] { p.Marka, p.Model }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim(),
        BirimAdi = p.BirimAdi,
        ImagePath = p.ImagePath,
        Aciklama = p.Aciklama,
        IndirimYuzde = indirimYuzde,
        KdvOrani = kdvOrani,
        SeriNumaralari = seriNumaralari ?? new List<string>(),
        _siraNo = siraNo,
        _miktar = miktar,
        _birimFiyat = birimFiyat
    };
}
