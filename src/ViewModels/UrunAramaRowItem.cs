using ElroVio.Data;

namespace ElroVio.ViewModels;

/// <summary>Ürün arama sonuçlarında (satış ekranı, teklif ürün seçimi) bir satır.</summary>
public sealed class UrunAramaRowItem : SecilebilirSatir
{
    public ProductInfo Product { get; }
    public string Barkod => Product.Barkod;
    public string Marka => Product.Marka;
    public string Model => Product.Model;
    public string? Aciklama => Product.Aciklama;

    public UrunAramaRowItem(ProductInfo p) => Product = p;
}
