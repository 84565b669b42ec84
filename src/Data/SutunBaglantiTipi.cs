/*
 * Defines the allowed link types for commercial-document Excel columns. Each type is a string
 * constant, and TumTipler pairs every stored value with a display label.
 */
namespace ElroVio.Data;

/// <summary>Ticari belge Excel sütun bağlantı tipi — mümkün olan değerler.</summary>
public static class SutunBaglantiTipi
{
    /// <summary>Bağlantı yok.</summary>
    public const string Yok = "";

    /// <summary>Stok / Görsel</summary>
    public const string Stok_Gorsel = "Stok_Gorsel";
    /// <summary>Stok / Barkod</summary>
    public const string Stok_Barkod = "Stok_Barkod";
    /// <summary>Stok / Marka</summary>
    public const string Stok_Marka = "Stok_Marka";
    /// <summary>Stok / Model</summary>
    public const string Stok_Model = "Stok_Model";
    /// <summary>Stok / Açıklama</summary>
    public const string Stok_Aciklama = "Stok_Aciklama";
    /// <summary>Stok / Miktar</summary>
    public const string Stok_Miktar = "Stok_Miktar";
    /// <summary>Stok / Birim</summary>
    public const string Stok_Birim = "Stok_Birim";
    /// <summary>Stok / Fiyat</summary>
    public const string Stok_Fiyat = "Stok_Fiyat";
    /// <summary>Stok / Toplam</summary>
    public const string Stok_Toplam = "Stok_Toplam";
    /// <summary>Para birimi</summary>
    public const string ParaBirimi = "ParaBirimi";
    /// <summary>Serbest metin</summary>
    public const string SerbestMetin = "SerbestMetin";

    /// <summary>
    /// Label order follows this array. The first entry uses the same value as Yok, and every other
    /// Value is one of the constants above.
    /// </summary>
    public static readonly Item[] TumTipler =
    [
        new("", "— Yok —"),
        new(Stok_Gorsel, "Stok - Görsel"),
        new(Stok_Barkod, "Stok - Barkod"),
        new(Stok_Marka, "Stok - Marka"),
        new(Stok_Model, "Stok - Model"),
        new(Stok_Aciklama, "Stok - Açıklama"),
        new(Stok_Miktar, "Stok - Miktar"),
        new(Stok_Birim, "Stok - Birim"),
        new(Stok_Fiyat, "Stok - Fiyat"),
        new(Stok_Toplam, "Stok - Toplam"),
        new(ParaBirimi, "Para Birimi"),
        new(SerbestMetin, "Serbest Metin"),
    ];

    /// <summary>
    /// Value holds the stored constant and Display its label text.
    /// </summary>
    public record Item(string Value, string Display);
}
