/*
 * Makes units searchable by name and symbol, and suppliers by code, title, short name and phone.
 * Other item types never match a non-empty search.
 */
namespace ElroVio.Views;

/// <summary>Birim ve tedarikçi seçicileri için arama metnini hazırlar.</summary>
internal static class UrunSeciciAramalari
{
    public static void Ayarla(AramaliSecici birim, AramaliSecici tedarikci)
    {
        birim.AramaMetni = o => o is Data.UnitInfo u ? u.Name + " " + u.Symbol : "";
        tedarikci.AramaMetni = o => o is Data.TedarikciInfo t ? $"{t.CariKodu} {t.Unvan} {t.KisaAd} {t.Telefon}" : "";
    }
}
