/*
 * Covers customer and supplier accounts: code assignment, updates, deletion with linked quotes,
 * and statement movements. The tests check how receivable and debt balances follow from approved
 * quotes, collections and payments. Each test creates its own accounts and reads them back through
 * the local helpers. The remote test logs in as a user with the Muhasebe role and then checks the
 * server's changes in the local helpers' data, so the test server works on that same data.
 */
using ElroVio.Data;
using ElroVio.Services;
using Xunit;

namespace ElroVio.Tests;

/// <summary>Cari hesaplar: kayıt, ekstre hareketleri, alacak ve borç; yerel ve uzak.</summary>
public class CariTests
{
    /// <summary>
    /// This finds an account by id in the full list view and throws if it is missing.
    /// </summary>
    private static CariDisplayInfo Liste(long id) => TedarikciHelper.GetAllForList().Single(c => c.Id == id);

    [Fact]
    public void Ekle_sonraki_kodu_verir_duzenleme_alanlari_korur_silme_teklifi_ayirir()
    {
        var a = TedarikciHelper.Add("Kod Bir", null, null);
        var b = TedarikciHelper.Add("Kod İki", null, null);
        // The code is "CARI" plus the zero-padded id: id 7 gives CARI0007. The next line checks
        // that two consecutive adds get consecutive numbers.
        Assert.Equal($"CARI{b:0000}", Liste(b).CariKodu);
        Assert.Equal(int.Parse(Liste(a).CariKodu![4..]) + 1, int.Parse(Liste(b).CariKodu![4..]));

        Assert.True(TedarikciHelper.Update(b, "Kod İki Ltd", "Adres", "555", "Tedarikçi", "Kİ", "a@b.c", "not", "EUR"));
        var c = Liste(b);
        Assert.Equal(("Kod İki Ltd", "Adres", "555", "Tedarikçi", "Kİ", "a@b.c", "not", "EUR"),
            (c.Unvan, c.Adres, c.Telefon, c.CariTipi, c.KisaAd, c.Email, c.Notlar, c.ParaBirimi));

        var teklif = TeklifHelper.Add(b, "Kod İki Ltd");
        // Deleting an account keeps its quote but clears the link, so CariId becomes null.
        Assert.True(TedarikciHelper.Delete(b));
        Assert.Null(TedarikciHelper.GetById(b));
        Assert.Null(TeklifHelper.GetById(teklif)!.CariId);
    }

    [Fact]
    public void Tahsilat_acik_alacagi_dusurur_hareket_duzenlenir_ve_silinir()
    {
        var cari = TedarikciHelper.Add("Alacaklı Müşteri", null, null);
        var urun = ProductHelper.Add(StokTests.Urun("CARI-URUN", 10));
        var teklif = TeklifHelper.Add(cari, "Alacaklı Müşteri");
        TeklifHelper.AddLine(teklif, urun, 2, 50);
        // Approving the quote is what creates the receivable: 2 × 50 = 100.
        Assert.True(TeklifHelper.UpdateDurum(teklif, "Onaylandı", null, out var hata, out _), hata);
        Assert.Equal(100, CariAlacakHesap.KalanAlacak(cari));

        var tahsilat = CariEkstreHelper.SaveAndReturnId(cari, null, "TAHSILAT", 40, "Nakit", "ilk ödeme");
        // A collection of 40 reduces the remaining receivable from 100 to 60.
        Assert.Equal(60, CariAlacakHesap.KalanAlacak(cari));

        Assert.True(CariEkstreHelper.Update(cari, tahsilat, 70, "Havale", "düzeltildi"));
        var hareket = CariEkstreHelper.GetById(cari, tahsilat)!;
        Assert.Equal((70d, "Havale", "düzeltildi"), (hareket.Miktar, hareket.OdemeTipi, hareket.Aciklama));
        // Editing the collection to 70 recomputes the remainder as 100 − 70 = 30 instead of
        // subtracting twice.
        Assert.Equal(30, CariAlacakHesap.KalanAlacak(cari));

        Assert.True(CariEkstreHelper.Delete(cari, tahsilat));
        Assert.Null(CariEkstreHelper.GetById(cari, tahsilat));
        // After the collection is deleted, the full 100 is open again.
        Assert.Equal(100, CariAlacakHesap.KalanAlacak(cari));
    }

    [Fact]
    public void Tedarikci_borcu_kismi_odemeyle_kalani_birakir()
    {
        var cari = TedarikciHelper.Add("Borçlu Olduğumuz", null, null, "Tedarikçi");
        var borc = CariEkstreHelper.SaveAndReturnId(cari, null, "BORC_ARTIR", 300, null, "fatura");
        // The payment is linked to the debt's id, so it counts against that specific debt.
        CariEkstreHelper.Save(cari, (int)borc, "BORC_AZALT", 120, "Nakit", "kısmi");
        // The tuple holds the total debt, the total paid and the remainder: 300 − 120 = 180. The
        // open slices and the amount left for that debt agree with it.
        Assert.Equal((300d, 120d, 180d), CariEkstreHelper.GetBorcTotals(cari));
        Assert.Equal(180, CariEkstreHelper.GetManuelBorcAcikDilimler(cari).Sum(d => d.Kalan));
        Assert.Equal(180, CariEkstreHelper.GetKalanBorcOdeIcin(cari, (int)borc));
    }

    [Fact]
    public async Task Uzak_sayfali_arama_ekle_duzenle_notlar_ve_para_birimi_korunur_sil()
    {
        var adres = await TestSunucusu.AdresAsync();
        await TestSunucusu.TokenAsync("carici", "Muhasebe");
        try
        {
            Assert.True((await RemoteClientLoginService.TryLoginAsync(adres, "carici", "sifre-1234")).ok);
            Assert.True((await RemoteApiService.AddCariAsync("Uzak Tedarik A.Ş.", "Adr", "444", "Tedarikçi", "UT", "u@t.c", "ilk not", "USD")).Success);
            // The search text matches only this account, so the total count is 1 and the page
            // holds a single row.
            var (ok, sayfa, toplam) = await RemoteApiService.GetCarilerPagedAsync(0, 50, "Uzak Tedarik");
            Assert.True(ok);
            Assert.Equal(1, toplam);
            var c = sayfa!.Single();
            Assert.Equal(("ilk not", "USD"), (c.Notlar, c.ParaBirimi));

            // Only the phone number changes; notes and currency are sent back unchanged and must
            // stay as they were.
            Assert.True(await RemoteApiService.UpdateCariAsync(c.Id, "Uzak Tedarik A.Ş.", c.Adres, "445", c.CariTipi, c.KisaAd, c.Email, c.Notlar, c.ParaBirimi));
            var yerel = Liste(c.Id);
            Assert.Equal(("445", "ilk not", "USD"), (yerel.Telefon, yerel.Notlar, yerel.ParaBirimi));

            Assert.True(await RemoteApiService.DeleteCariAsync(c.Id));
            Assert.Null(TedarikciHelper.GetById(c.Id));
        }
        finally { UzakIstemciTests.YerelModaDon(); }
    }
}
