using ElroVio.Data;
using ElroVio.Services;
using Xunit;

namespace ElroVio.Tests;

/// <summary>Raporlar: tarih aralığına göre özet, borç/alacak, satış ve teklif liderleri, fişler; yerel ve uzak aynı.</summary>
public class RaporTests
{
    [Fact]
    public async Task Bes_bolum_araliktaki_kayitlari_sayar_disaridakini_birakir_uzak_ayni_rakamlari_verir()
    {
        var bugun = DateTime.Today;
        var dun = bugun.AddDays(-1);
        var onceBugun = ReportHelper.HesaplaGenelRapor(bugun, bugun);
        var onceDun = ReportHelper.HesaplaGenelRapor(dun, dun);

        var musteri = TedarikciHelper.Add("Rapor Müşterisi", null, null);
        var tedarikci = TedarikciHelper.Add("Rapor Tedarikçisi", null, null, "Tedarikçi");
        var urun = ProductHelper.GetById(ProductHelper.Add(StokTests.Urun("RAPOR-URUN", 500000)))!;
        var satis = SatisTests.Sat(musteri, "Rapor Müşterisi", 0, (urun, 300000, 1, Array.Empty<string>()));
        CariEkstreHelper.Save(musteri, null, "TAHSILAT", 120000, "Nakit", null);
        var teklif = TeklifHelper.Add(musteri, "Rapor Müşterisi");
        TeklifHelper.AddLine(teklif, urun.Id, 700000, 1);
        var borc = CariEkstreHelper.SaveAndReturnId(tedarikci, null, "BORC_ARTIR", 500, null, null);
        CariEkstreHelper.Save(tedarikci, (int)borc, "BORC_AZALT", 200, "Nakit", null);

        var ozet = ReportHelper.HesaplaGenelRapor(bugun, bugun);
        Assert.Equal(1, ozet.SatisAdet - onceBugun.SatisAdet);
        Assert.Equal(300000, ozet.ToplamSatisTutar - onceBugun.ToplamSatisTutar, 2);
        Assert.Equal(1, ozet.TeklifAdet - onceBugun.TeklifAdet);
        Assert.Equal(700000, ozet.ToplamTeklifTutar - onceBugun.ToplamTeklifTutar, 2);
        var sonraDun = ReportHelper.HesaplaGenelRapor(dun, dun);
        Assert.Equal((onceDun.SatisAdet, onceDun.ToplamSatisTutar, onceDun.TeklifAdet, onceDun.ToplamTeklifTutar, onceDun.ToplamAlacak, onceDun.ToplamBorc),
            (sonraDun.SatisAdet, sonraDun.ToplamSatisTutar, sonraDun.TeklifAdet, sonraDun.ToplamTeklifTutar, sonraDun.ToplamAlacak, sonraDun.ToplamBorc));

        var (_, satirlar) = BorcAlacakRaporHelper.Hesapla(bugun, bugun);
        Assert.Equal(180000, satirlar.Single(s => s.CariId == musteri).AlacakKalan, 2);
        Assert.Equal(300, satirlar.Single(s => s.CariId == tedarikci).BorcKalan, 2);
        Assert.DoesNotContain(BorcAlacakRaporHelper.Hesapla(dun, dun).Satirlar, s => s.CariId == musteri || s.CariId == tedarikci);

        var satisPanel = SatisRaporHelper.HesaplaSolPanel(bugun, bugun);
        Assert.Equal(300000, satisPanel.Urunler.Single(u => u.ProductId == urun.Id).SatilanMiktar);
        Assert.Equal(300000, satisPanel.Cariler.Single(c => c.CariId == musteri).ToplamTutar, 2);
        Assert.DoesNotContain(SatisRaporHelper.HesaplaSolPanel(dun, dun).Urunler, u => u.ProductId == urun.Id);

        var teklifPanel = TeklifRaporHelper.HesaplaSolPanel(bugun, bugun);
        Assert.Equal(700000, teklifPanel.Urunler.Single(u => u.ProductId == urun.Id).SatilanMiktar);
        Assert.DoesNotContain(TeklifRaporHelper.HesaplaSolPanel(dun, dun).Urunler, u => u.ProductId == urun.Id);

        Assert.Contains(SatisSepetRaporHelper.GetSepetler(bugun, bugun), s => s.LogId == satis);
        Assert.DoesNotContain(SatisSepetRaporHelper.GetSepetler(dun, dun), s => s.LogId == satis);

        var adres = await TestSunucusu.AdresAsync();
        await TestSunucusu.TokenAsync("raporcu", "Patron");
        try
        {
            Assert.True((await RemoteClientLoginService.TryLoginAsync(adres, "raporcu", "sifre-1234")).ok);
            Assert.Equal(ozet, (await RemoteApiService.GetGenelRaporAsync(bugun, bugun)).result);
            var uzakBorc = (await RemoteApiService.GetBorcAlacakRaporuAsync(bugun, bugun)).satirlar!;
            Assert.Equal(satirlar.Select(s => (s.CariId, s.AlacakKalan, s.BorcKalan, s.AlacakEnEski?.Date)),
                uzakBorc.Select(s => (s.CariId, s.AlacakKalan, s.BorcKalan, s.AlacakEnEski?.Date)));
            var uzakSatis = (await RemoteApiService.GetSatisRaporSolPanelAsync(bugun, bugun)).result!;
            Assert.Equal(satisPanel.Urunler.Select(u => (u.ProductId, u.SatilanMiktar, u.Ciro)), uzakSatis.Urunler.Select(u => (u.ProductId, u.SatilanMiktar, u.Ciro)));
            var uzakTeklif = (await RemoteApiService.GetTeklifRaporSolPanelAsync(bugun, bugun)).data!;
            Assert.Equal(teklifPanel.Cariler.Select(c => (c.Unvan, c.ToplamTutar)), uzakTeklif.Cariler.Select(c => (c.Unvan, c.ToplamTutar)));
            var uzakFisler = (await RemoteApiService.GetSalesCartsAsync(bugun, bugun)).data!;
            Assert.Equal(300000, uzakFisler.Single(s => s.LogId == satis).GenelToplam);
        }
        finally { UzakIstemciTests.YerelModaDon(); }
    }
}
