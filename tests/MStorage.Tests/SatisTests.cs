/*
 * Exercises selling through the helpers the sale page uses: stock drops per line, and a SALE log
 * entry stores the basket that reports and cancellation read back. Sepet builds the basket body,
 * and Sat runs a whole local sale with it, returning the log id that identifies the sale. The
 * remote test sells through RemoteApiService. After returning to local mode, it checks the same
 * database directly.
 */
using ElroVio.Data;
using ElroVio.Services;
using Xunit;

namespace ElroVio.Tests;

/// <summary>Satış: stok düşümü, satış kaydı (SALE), iptal ve hızlı seçim; yerel ve uzak.</summary>
public class SatisTests
{
    /// <summary>Satış sayfasının kaydettiği sepet gövdesi (SatisPage.LogSatisVeyaIade ile aynı alanlar).</summary>
    internal static object Sepet(long? cariId, string musteri, double genelIndirimYuzde, params (ProductInfo p, double miktar, double fiyat, string[] seriler)[] satirlar)
    {
        // The subtotal is quantity times price summed over the lines, and the discount is a
        // percentage of it: 2×100 + 2×50 = 300, and 10% takes 30, leaving 270.
        var ara = satirlar.Sum(s => s.miktar * s.fiyat);
        var indirim = ara * genelIndirimYuzde / 100;
        // Line discounts and VAT stay zero, so genel_toplam equals the subtotal and only the
        // basket-wide discount lowers the final total.
        return new
        {
            cari_id = cariId,
            musteri_adi = musteri,
            odeme_turu = "Vadeli",
            kdv_dahil = false,
            satir_sayisi = satirlar.Length,
            satirlar = satirlar.Select(s => new
            {
                product_id = s.p.Id,
                barkod = s.p.Barkod,
                urun_adi = s.p.Marka + " " + s.p.Model,
                miktar = s.miktar,
                birim_fiyat = s.fiyat,
                indirim_yuzde = 0,
                satir_toplam = s.miktar * s.fiyat,
                seri_numaralari = s.seriler
            }).ToList(),
            ara_toplam = ara,
            kdv_tutari = 0,
            genel_toplam = ara,
            indirim_miktari = indirim,
            indirimli_toplam = ara - indirim
        };
    }

    /// <summary>Yerel satış: her satır için StokSatis, sonra SALE kaydı; kaydın id'si satış id'sidir.</summary>
    internal static int Sat(long? cariId, string musteri, double genelIndirimYuzde, params (ProductInfo p, double miktar, double fiyat, string[] seriler)[] satirlar)
    {
        // Stock is taken before the log is written. An empty serial array is passed as null, and
        // each StokSatis must succeed before any log exists.
        foreach (var s in satirlar)
            Assert.True(ProductHelper.StokSatis(s.p.Id, s.miktar, s.seriler.Length > 0 ? s.seriler.ToList() : null));
        // The basket object passed here is what GetSepetByLogId later reads back.
        LogHelper.LogCreate(-1, "kasiyer", "SALE", null, $"{musteri} ({satirlar.Length} kalem)", Sepet(cariId, musteri, genelIndirimYuzde, satirlar), "Satış tamamlandı");
        // The newest SALE row; created_at has whole seconds, so the id orders sales made together.
        using var conn = DatabaseContext.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MAX(id) FROM activity_logs WHERE entity_type = 'SALE'";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    [Fact]
    public void Iki_urunlu_indirimli_satis_stogu_ve_serileri_duser_kayit_toplamlari_dogru()
    {
        var a = ProductHelper.GetById(ProductHelper.Add(StokTests.Urun("SAT-A", 5)))!;
        var b = ProductHelper.GetById(ProductHelper.Add(StokTests.Urun("SAT-B", 3, "B-1", "B-2", "B-3")))!;
        var logId = Sat(null, "Perakende", 10, (a, 2, 100, Array.Empty<string>()), (b, 2, 50, new[] { "B-1", "B-3" }));

        // From 5 in stock, 2 are sold, leaving 3. Product b goes from 3 to 1 and keeps only the
        // serial that was not sold.
        Assert.Equal(3, ProductHelper.GetById(a.Id)!.Miktar);
        var bSonra = ProductHelper.GetById(b.Id)!;
        Assert.Equal(1, bSonra.Miktar);
        Assert.Equal(new[] { "B-2" }, bSonra.SeriNumaralari);

        var sepet = SatisSepetRaporHelper.GetSepetByLogId(logId)!;
        Assert.Equal(("Perakende", "Vadeli", 2), (sepet.MusteriAdi, sepet.OdemeTuru, sepet.Satirlar.Count));
        Assert.Equal((300d, 30d, 270d), (sepet.GenelToplam, sepet.IndirimMiktari, sepet.IndirimliToplam));
        Assert.Contains(SatisSepetRaporHelper.GetSepetler(null, null), s => s.LogId == logId);
    }

    [Fact]
    public void Iptal_stok_ve_seriyi_geri_koyar_bagli_tahsilati_ve_kaydi_siler()
    {
        var cari = TedarikciHelper.Add("İptal Müşterisi", null, null);
        var p = ProductHelper.GetById(ProductHelper.Add(StokTests.Urun("IPT-1", 2, "I-1", "I-2")))!;
        var logId = Sat(cari, "İptal Müşterisi", 0, (p, 1, 80, new[] { "I-1" }));
        // A collection of 80 is tied to the sale's log id, and the cancellation must remove it
        // together with the sale.
        var tahsilat = CariEkstreHelper.SaveAndReturnId(cari, logId, "TAHSILAT", 80, "Nakit", null);

        var (ok, hata) = SatisIptalHelper.IptalEt(logId);
        Assert.True(ok, hata);
        var geri = ProductHelper.GetById(p.Id)!;
        Assert.Equal(2, geri.Miktar);
        // The serials are ordered before comparing, because the returned serial may come back in
        // any position.
        Assert.Equal(new[] { "I-1", "I-2" }, geri.SeriNumaralari.OrderBy(x => x));
        Assert.Null(CariEkstreHelper.GetById(cari, tahsilat));
        Assert.Null(SatisSepetRaporHelper.GetSepetByLogId(logId));
        // The sale record is gone, so a second cancellation of the same id fails.
        Assert.False(SatisIptalHelper.IptalEt(logId).success);

        // A later line that cannot be returned (its product was deleted) stops the cancellation,
        // and a retry returns the earlier line's stock no second time.
        var a = ProductHelper.GetById(ProductHelper.Add(StokTests.Urun("IPT-A", 5)))!;
        var b = ProductHelper.GetById(ProductHelper.Add(StokTests.Urun("IPT-B", 1, "IB-1")))!;
        var yarim = Sat(null, "Perakende", 0, (a, 2, 10, Array.Empty<string>()), (b, 1, 10, new[] { "IB-1" }));
        Assert.True(ProductHelper.Delete(b.Id));
        Assert.False(SatisIptalHelper.IptalEt(yarim).success);
        Assert.False(SatisIptalHelper.IptalEt(yarim).success);
        // 5 stocked less 2 sold is 3, and a is still 3 after both failed attempts, so neither
        // attempt left a's two units returned.
        Assert.Equal(3, ProductHelper.GetById(a.Id)!.Miktar);
    }

    [Fact]
    public void Hizli_secim_en_cok_kullanilani_one_alir()
    {
        var cari = TedarikciHelper.Add("Sık Müşteri", null, null);
        var p = ProductHelper.GetById(ProductHelper.Add(StokTests.Urun("SIK-1", 100000)))!;
        // Twenty sales of a million units each rank this customer and product ahead of what other
        // tests in the shared database have sold.
        for (var i = 0; i < 20; i++)
            Sat(cari, "Sık Müşteri", 0, (p, 1_000_000, 1, Array.Empty<string>()));
        var (cariler, urunler) = SatisHizliSecimHelper.EnCokKullanilan(3);
        Assert.Equal(cari, cariler[0]);
        Assert.Equal(p.Id, urunler[0]);
    }

    [Fact]
    public async Task Uzak_satis_ana_sunucunun_stogunu_dusurur_ve_fislerinde_gorunur()
    {
        var adres = await TestSunucusu.AdresAsync();
        await TestSunucusu.TokenAsync("uzakkasiyer", "Kullanıcı");
        var p = ProductHelper.GetById(ProductHelper.Add(StokTests.Urun("UZAK-SAT", 4, "US-1", "US-2")))!;
        try
        {
            // The login puts the client in remote mode, and the finally block returns it to local
            // mode so later tests run locally.
            Assert.True((await RemoteClientLoginService.TryLoginAsync(adres, "uzakkasiyer", "sifre-1234")).ok);
            // The sale page's product list carries the serials that its picker offers.
            var (listeOk, liste) = await RemoteApiService.GetProductsListAsync(light: false);
            Assert.True(listeOk);
            var uzakUrun = Assert.Single(liste!, x => x.Id == p.Id);
            Assert.Equal(new[] { "US-1", "US-2" }, uzakUrun.SeriNumaralari.OrderBy(x => x));
            // Stock and the sale log are two separate remote calls, made in the order Sat uses
            // locally: stock first, then the basket.
            Assert.True((await RemoteApiService.StokSatisAsync(p.Id, 1, new List<string> { "US-2" })).ok);
            Assert.True(await RemoteApiService.LogSatisAsync(Sepet(null, "Uzak Müşteri", 0, (p, 1, 40, new[] { "US-2" })), iade: false));

            var (ok, fisler) = await RemoteApiService.GetSatisSepetlerAsync(DateTime.Today, DateTime.Today);
            Assert.True(ok);
            var fis = Assert.Single(fisler!, f => f.MusteriAdi == "Uzak Müşteri");
            // The receipt is recorded under the remotely logged-in user.
            Assert.Equal("uzakkasiyer", fis.Username);
        }
        finally { UzakIstemciTests.YerelModaDon(); }

        // After the switch back to local mode, 4 less 1 is 3 and US-1 is the serial left, so the
        // remote sale changed the database the local helpers read.
        var sonra = ProductHelper.GetById(p.Id)!;
        Assert.Equal(3, sonra.Miktar);
        Assert.Equal(new[] { "US-1" }, sonra.SeriNumaralari);
        Assert.Contains(SatisSepetRaporHelper.GetSepetler(null, null), s => s.MusteriAdi == "Uzak Müşteri");
    }
}
