/*
 * Defines the keys that name company fields from the settings for display on invoices. TumAlanlar
 * pairs each key with a Turkish label so that a selection list can offer them.
 */
namespace ElroVio.Data;

/// <summary>Ayarlardaki firma alanlarının faturalardaki gösterimi için sabitler ve seçim listesi.</summary>
public static class FirmaBilgisiAlani
{
    public const string Bos = "";
    public const string FirmaAdi = "FirmaAdi";
    public const string YetkiliKisi = "YetkiliKisi";
    public const string Telefon = "Telefon";
    public const string Adres = "Adres";
    public const string VergiDairesi = "VergiDairesi";
    public const string VergiNo = "VergiNo";
    public const string Eposta = "Eposta";
    public const string Web = "Web";
    public const string Fax = "Fax";
    public const string Il = "Il";
    public const string Ilce = "Ilce";
    public const string ParaBirimi = "ParaBirimi";

    /// <summary>
    /// Value is the key that is stored or compared; Display is the text shown to the user.
    /// </summary>
    public record Item(string Value, string Display);

    /// <summary>
    /// Entries appear in the list in this order: the blank choice comes first, followed by the
    /// twelve field keys.
    /// </summary>
    public static readonly Item[] TumAlanlar =
    [
        new(Bos, "— Boş —"),
        new(FirmaAdi, "Firma adı"),
        new(YetkiliKisi, "Yetkili kişi"),
        new(Telefon, "Telefon"),
        new(Adres, "Adres"),
        new(VergiDairesi, "Vergi dairesi"),
        new(VergiNo, "Vergi no"),
        new(Eposta, "E-posta"),
        new(Web, "Web"),
        new(Fax, "Fax"),
        new(Il, "İl"),
        new(Ilce, "İlçe"),
        new(ParaBirimi, "Para birimi")
    ];
}
