using ElroVio.Data;
using ElroVio.Services;
using Xunit;

namespace ElroVio.Tests;

/// <summary>İşlem günlüğü: yazılan kayıtlar, değişiklik özeti, süzme, sayfalama; yerel ve uzak.</summary>
public class LogTests
{
    private static void Kullaniciyla(string ad, Action is_)
    {
        AppState.CurrentUserId = -1;
        AppState.CurrentUsername = ad;
        try { is_(); }
        finally
        {
            AppState.CurrentUserId = null;
            AppState.CurrentUsername = null;
        }
    }

    private static ActivityLogInfo Son(string varlik, string islem, string ad) => LogHelper.GetLogs(actionType: islem, entityType: varlik, searchText: ad, take: 1).Single();

    [Fact]
    public void Urun_birim_vergi_degisikligi_eski_ve_yeni_degeri_ozetler()
    {
        Kullaniciyla("logcu", () =>
        {
            var id = ProductHelper.Add(StokTests.Urun("LOG-URUN") with { Marka = "Eski Marka" });
            Assert.Equal("logcu", Son("PRODUCT", "CREATE", "LOG-URUN").Username);
            // No category, unit, supplier or tax rate: an edit of the price names only the price.
            ProductHelper.Update(id, StokTests.Urun("LOG-URUN") with { Marka = "Eski Marka", SatisFiyati = 25 });
            Assert.Equal("satis_fiyati: 20 → 25", Son("PRODUCT", "UPDATE", "LOG-URUN").ChangesSummary);
            ProductHelper.Delete(id);
            Assert.Equal("logcu", Son("PRODUCT", "DELETE", "LOG-URUN").Username);

            UnitHelper.Add("Koli", "kl");
            var birim = UnitHelper.GetAll().Single(u => u.Name == "Koli");
            UnitHelper.Update(birim.Id, "Kutu", "kl");
            var birimOzeti = Son("UNIT", "UPDATE", "Koli").ChangesSummary!;
            Assert.Contains("Koli", birimOzeti);
            Assert.Contains("Kutu", birimOzeti);
            Assert.DoesNotContain("symbol", birimOzeti);

            TaxRateHelper.Add("ÖTV", 10);
            var vergi = TaxRateHelper.GetAll().Single(t => t.Name == "ÖTV");
            TaxRateHelper.Update(vergi.Id, "ÖTV", 15);
            var vergiOzeti = Son("TAX_RATE", "UPDATE", "ÖTV").ChangesSummary!;
            Assert.Contains("10", vergiOzeti);
            Assert.Contains("15", vergiOzeti);
            Assert.DoesNotContain("name", vergiOzeti);
        });
    }

    [Fact]
    public void GetLogs_suzer_sayfalar_ve_GetLogById_detayi_verir()
    {
        for (var i = 0; i < 5; i++)
            LogHelper.LogCustom(-1, "sayfaci", "EXPORT", "SETTINGS", i, $"kayıt {i}", $"sayfa denemesi {i}");
        LogHelper.LogCustom(77, "baskasi", "EXPORT", "SETTINGS", 9, "başka", "sayfa denemesi başka");

        var hepsi = LogHelper.GetLogs(actionType: "EXPORT", searchText: "sayfa denemesi", take: 100);
        Assert.Equal(6, hepsi.Count);
        Assert.Equal(6, LogHelper.GetLogCount(null, "EXPORT", null, null, null, null, "sayfa denemesi"));
        var ilk = LogHelper.GetLogs(actionType: "EXPORT", searchText: "sayfa denemesi", skip: 0, take: 4);
        var ikinci = LogHelper.GetLogs(actionType: "EXPORT", searchText: "sayfa denemesi", skip: 4, take: 4);
        Assert.Equal((4, 2), (ilk.Count, ikinci.Count));
        Assert.Empty(ilk.Select(l => l.Id).Intersect(ikinci.Select(l => l.Id)));
        Assert.Equal("baskasi", LogHelper.GetLogs(userId: 77, actionType: "EXPORT", searchText: "sayfa denemesi").Single().Username);
        Assert.Empty(LogHelper.GetLogs(actionType: "EXPORT", entityType: "PRODUCT", searchText: "sayfa denemesi"));
        Assert.Empty(LogHelper.GetLogs(actionType: "EXPORT", searchText: "sayfa denemesi", startDate: DateTime.Today.AddDays(1)));
        Assert.Equal(6, LogHelper.GetLogs(actionType: "EXPORT", searchText: "sayfa denemesi", startDate: DateTime.Today, endDate: DateTime.Today.AddDays(1)).Count);

        var detay = LogHelper.GetLogById(hepsi[0].Id)!;
        Assert.Equal((hepsi[0].Id, "EXPORT", "SETTINGS"), (detay.Id, detay.ActionType, detay.EntityType));
        Assert.Contains("sayfa denemesi", detay.Description);
    }

    [Fact]
    public async Task Uzak_admin_listeler_ve_acar_yetkisiz_rol_reddedilir()
    {
        var adres = await TestSunucusu.AdresAsync();
        await TestSunucusu.TokenAsync("logadmin", "Admin");
        await TestSunucusu.TokenAsync("logdepo", "Depo");
        LogHelper.LogCustom(-1, "uzaklog", "EXPORT", "SETTINGS", 1, "uzak", "uzak log denemesi");
        try
        {
            Assert.True((await RemoteClientLoginService.TryLoginAsync(adres, "logadmin", "sifre-1234")).ok);
            var (ok, liste, toplam) = await RemoteApiService.GetLogsAsync(actionType: "EXPORT", search: "uzak log denemesi");
            Assert.True(ok);
            Assert.Equal(1, toplam);
            var detay = await RemoteApiService.GetLogByIdAsync(liste!.Single().Id);
            Assert.Equal(("uzaklog", "uzak log denemesi"), (detay!.Username, detay.Description));
        }
        finally { UzakIstemciTests.YerelModaDon(); }

        try
        {
            Assert.True((await RemoteClientLoginService.TryLoginAsync(adres, "logdepo", "sifre-1234")).ok);
            Assert.False((await RemoteApiService.GetLogsAsync()).ok);
        }
        finally { UzakIstemciTests.YerelModaDon(); }
    }
}
